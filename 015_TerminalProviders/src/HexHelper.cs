/*
 * Turns byte arrays into hex text and writes a 16-bit checksum into a buffer's last two bytes. The
 * checksum routine works in place and leaves every byte before those two unchanged.
 */
namespace Terminal.Providers
{
    public class HexHelper
    {
        /// <summary>
        /// Two lowercase digits per byte with no separator, so {0x0A, 0xFF} gives "0aff" and an
        /// empty array gives an empty string.
        /// </summary>
        public static string ToString(byte[] bytes)
        {
            string str = "";
            for (int index = 0; index < bytes.Length; ++index)
                str += string.Format("{0:x2}", bytes[index]);
            return str;
        }

        /// <summary>
        /// Uppercase pairs separated by spaces inside brackets: {0x0A, 0xFF} gives "[0A FF]", an
        /// empty array "[]" and null "[NULL]".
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
        /// Reflected CRC with polynomial 0x8408 (33800) and start value 0, computed over every byte
        /// except the last two, which receive the result.
        /// </summary>
        public static void CalcCRC16(byte[] data)
        {
            uint remaining = (uint)data.Length - 2U;
            uint crc = 0U;
            uint position = 0U;
            while (remaining-- > 0U)
            {
                uint current = data[position];
                ++position;
                for (int bit = 0; bit < 8; ++bit)
                {
                    if (((crc ^ current) & 1U) != 0U)
                    {
                        crc >>= 1;
                        crc ^= 33800U;
                    }
                    else
                        crc >>= 1;
                    current >>= 1;
                }
            }
            byte low;
            byte high = 0;
            // The shifts keep crc within 16 bits, so this splits it low byte first: 0x1234 stores
            // 0x34 and then 0x12.
            if (crc < 256U)
            {
                low = (byte)crc;
            }
            else
            {
                high = (byte)(crc / 256U);
                low = (byte)(crc - high * 256U);
            }
            data[data.Length - 2] = low;
            data[data.Length - 1] = high;
        }
    }
}
