namespace MEI
{
    /// <summary>
    /// The values match the SOLVEREX constants, but this class is public and has no ACK or NAK.
    /// </summary>
    public static class ByteConstants
    {
        public const byte DenominationByte = 0x7F;
        public const byte ETX = 0x03;
        public const byte STX = 0x02;
    }
}
