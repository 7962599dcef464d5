namespace Terminal.Entities
{
    /// <summary>
    /// Request kinds. They are sent as a byte, so at most 256 values fit.
    /// </summary>
    public enum RequestType : byte
    {
        Logs = 0,
        Clicks = 1,
        ListFiles = 2,
        GetFile = 3,
        GetFileInfo = 4,
        File = 5,
        CheckNewVersion = 6,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        VerifyUpdate = CheckNewVersion,
    }
}
