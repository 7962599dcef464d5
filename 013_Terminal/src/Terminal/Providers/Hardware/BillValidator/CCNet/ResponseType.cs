namespace Terminal.Providers.Hardware.BillValidator.CCNet
{
    /// <summary>
    /// Here NAK is 1, not the 0xFF NAK byte in SOLVEREX.ByteConstants.
    /// </summary>
    public enum ResponseType
    {
        ACK,
        NAK,
    }
}
