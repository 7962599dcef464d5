/*
 * Holds watchdog type, duration and usage moment, plus a SerialWatchdog kept out of JSON; ToString
 * prints the settings, labelling UsingMoment as TimeUsing.
 */
using Newtonsoft.Json;
using Belsaren.Device.Watchdog;

namespace Terminal.Entities
{
  public class ModemWatchdogManager
  {
    public WatchdogType WT { get; set; }

    public byte Duration { get; set; }

    public byte UsingMoment { get; set; }

    [JsonIgnore]
    public SerialWatchdog Watchdog { get; set; }

    public override string ToString()
    {
      return string.Format("[ModemWatchdogManager: WT={0}, Duration={1}, TimeUsing={2}]", this.WT, this.Duration, this.UsingMoment);
    }
  }
}
