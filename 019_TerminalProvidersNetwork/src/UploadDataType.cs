/*
 * There are three kinds of upload, implicitly numbered 0 to 2: Logs, Clicks, File.
 */
namespace Terminal.Providers.Network
{
    public enum UploadDataType
    {
        Logs,
        Clicks,
        File
    }
}
