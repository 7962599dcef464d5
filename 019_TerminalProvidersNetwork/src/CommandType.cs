/*
 * Byte codes that identify remote commands. Each value is given explicitly, so reordering or
 * inserting members never shifts an existing code. The numbering has gaps: no member takes 11 or
 * 32 to 39.
 */
namespace Terminal.Providers.Network
{
    /// <summary>
    /// The byte base type keeps every code within 0 to 255, which matches the byte that
    /// ICommand.CommandType returns.
    /// </summary>
    public enum CommandType : byte
    {
        Reboot = 1,
        Restart = 2,
        StopService = 3,
        StartService = 4,
        LoadOperators = 5,
        LoadHotlinks = 6,
        LoadCommission = 7,
        LoadPointInformation = 8,
        ItemChangeState = 9,
        LoadRecipientInfo = 10,
        UploadLogs = 12,
        Update = 13,
        Shutdown = 14,
        UploadClickButtons = 15,
        LoadingPerformanceComputer = 16,
        UploadClickScreen = 17,
        UploadFile = 18,
        DeleteLogo = 19,
        PrintCheque = 20,
        PartialShutdown = 21,
        LoadKeys = 22,
        SetupPatch = 23,
        UpdateDomains = 24,
        DownloadAdvertisement = 25,
        SetBackground = 26,

        ExecuteCommandLine = 27,

        LoadWishes = 28,

        LoadAdditionalDictionary = 29,
        LoadPaymentsSystems = 30,
        LoadSettings = 31,

        /// <summary>
        /// The numbering jumps from 31 to 40 here, so a new member needs a code chosen with care
        /// rather than the next free number.
        /// </summary>
        SynchronizeTime = 40,

        Advertising = 41, 

        UploadSettings = 42,

        RollbackVersion = 43,

        CancelPaymentViaPosTerminal = 44,

        CleanLogs = 45,
        CalibrateSensor = 46,
        GetScreenShot = 47, 
        LoadCliche = 48,
        CloseDayForPos = 49,
        GetOperationStatus = 50,
        LoadChequeTemplate = 51,
        LoadLanguages = 52,
        /// <summary>
        /// Any new code must stay below 256 to fit the byte base type.
        /// </summary>
        DownloadFile = 53,
    }
}
