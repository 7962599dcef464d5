namespace Terminal.Providers
{
    /// <summary>
    /// Helpers for turning device byte buffers into text and for stamping a CRC-16 into the tail of
    /// a frame.
    /// </summary>
    public class HexHelper
    {
        /// <summary>
        /// Lowercase hex with no separators; { 0x0A, 0xFF } gives "0aff". An empty array gives an
        /// empty string.
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            string str = "";
            for (int index = 0; index < bytes.Length; ++index)
                str += string.Format("{0:x2}", (object)bytes[index]);
            return str;
        }

        /// <summary>
        /// Uppercase, space-separated and bracketed; { 0x0A, 0xFF } gives "[0A FF]", an empty array
        /// gives "[]", and null gives "[NULL]".
        /// </summary>
        public static string ByteArrayToString(byte[] a)
        {
            if (a == null)
                return "[NULL]";
            string str = string.Empty;
            for (int index = 0; index < a.Length; ++index)
            {
                if (str.Length > 0)
                    str += " ";
                str += a[index].ToString("X2");
            }
            return "[" + str + "]";
        }

        /// <summary>
        /// The last two bytes of data are the checksum slot and are overwritten: the low byte goes
        /// second-to-last and the high byte last. Only the bytes before them are checksummed.
        /// </summary>
        public static void CalcCRC16(byte[] data)
        {
            // Unsigned arithmetic: an array shorter than two bytes wraps this count to a huge
            // value, and the loop then reads past the end and throws.
            uint num1 = (uint)data.Length - 2U;
            uint num2 = 0U;
            uint index1 = 0U;
            // Bits are consumed least-significant first, a reflected CRC-16 with zero initial
            // value and no final XOR.
            while (num1-- > 0U)
            {
                uint num3 = (uint)data[(int)index1];
                ++index1;
                for (int index2 = 0; index2 < 8; ++index2)
                {
                    if (((num2 ^ num3) & 1U) != 0U)
                    {
                        num2 >>= 1;
                        num2 ^= 33800U;
                    }
                    else
                        num2 >>= 1;
                    num3 >>= 1;
                }
            }
            byte num4;
            byte num5 = 0;
            if (num2 < 256U)
            {
                num4 = (byte)num2;
            }
            else
            {
                // The two branches give the same result; for a CRC of 0x1234, the low byte is 0x34
                // and the high byte is 0x12.
                num5 = (byte)((ulong)num2 / 256UL);
                num4 = (byte)((ulong)num2 - (ulong)num5 * 256UL);
            }
            data[data.Length - 2] = num4;
            data[data.Length - 1] = num5;
        }
    }
}
