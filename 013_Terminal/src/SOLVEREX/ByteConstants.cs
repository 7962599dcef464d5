/*
 * Internal framing bytes; ACK 0x00 and NAK 0xFF are exact bit complements of each other.
 */
namespace SOLVEREX
{
    internal static class ByteConstants
    {
        public const byte ACK = 0x00;
        public const byte DenominationByte = 0x7F;
        public const byte ETX = 0x03;
        public const byte NAK = 0xFF;
        public const byte STX = 0x02;
    }
}
