namespace Terminal.Providers.Hardware.BillValidator
{
    /// <summary>
    /// Values start at 1, so a zero byte selects no protocol.
    /// </summary>
    public enum ValidatorProtocol : byte
    {
        ID003 = 0x01,
        CCNet = 0x02,
        MEI = 0x03,
        SOLVEREX = 0x04,

        // Имена протоколов, под которыми их различает экран приема денег
        Cashcode_Jcm = ID003,
        Cashcode = CCNet,
        Mei = MEI,
        DongleSolverex = SOLVEREX
    }
}
