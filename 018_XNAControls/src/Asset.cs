/*
 * Pairs an asset type with a path string; the constructor sets both, and both stay writable.
 */
namespace XNA.Controls
{
    public class Asset
    {
        public AssetsType AssetType { get; set; }

        public string PathLocation { get; set; }

        public Asset(AssetsType type, string path)
        {
            AssetType = type;
            PathLocation = path;
        }
    }
}
