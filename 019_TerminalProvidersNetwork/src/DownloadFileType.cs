/*
 * There are two kinds of download, implicitly numbered from 0: Patch, then File.
 */
namespace Terminal.Providers.Network
{
    public enum DownloadFileType
    {
        Patch,
        File
    }
}
