namespace Terminal.Providers.Hardware.PosTerminal.External
{
    /// <summary>
    /// Управляющие байты пакета, как их называет протокол (те же, что ConstantByte)
    /// </summary>
    public static class Packet
    {
        public const byte ACK = (byte)Ingenico_UC180B.ConstantByte.ACK;
    }
}
