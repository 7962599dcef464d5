/*
 * Maps the JSON printed by lsblk: a top-level "blockdevices" array whose entries carry name,
 * mountpoint and nested children of the same shape.
 */
using Newtonsoft.Json;

namespace Terminal.Payment.UI
{
    public class LsblkResult
    {
        [JsonProperty(PropertyName = "blockdevices")]
        public BlockDevice[] BlockDevices { get; set; }
    }

    public class BlockDevice
    {
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "mountpoint")]
        public string MountPoint { get; set; }

        [JsonProperty(PropertyName = "children")]
        public BlockDevice[] Children { get; set; }
    }
}
