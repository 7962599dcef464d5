/*
 * Packs 7-bit septets into bytes and unpacks them again, eight septets to seven bytes, least
 * significant bits first, and converts bytes to and from two-digit uppercase hex text.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Terminal.Providers.Hardware.Modem
{
    /// <summary>
    /// Упаковка USSD для модемов Huawei: 7-битный алфавит GSM (3GPP 23.038), по 8 символов в 7 байтах,
    /// и запись байтов в hex.
    /// </summary>
    internal static class SpecialEncoder
    {
        public static byte[] PackBytes(byte[] septets)
        {
            // Rounds up to whole bytes. For example, 8 septets are 56 bits and (56 + 7) / 8 gives
            // 7 bytes, while 3 septets are 21 bits and (21 + 7) / 8 gives 3 bytes.
            var packed = new byte[(septets.Length * 7 + 7) / 8];
            for (int i = 0; i < septets.Length; i++)
            {
                int bit = i * 7, value = septets[i] & 0x7F;
                packed[bit / 8] |= (byte)(value << (bit % 8));
                // A septet that starts at bit offset 0 or 1 fits inside one byte. From offset 2
                // upward its high bits spill into the next byte. That byte always exists, because
                // the array holds all 7·n bits.
                if (bit % 8 > 1)
                    packed[bit / 8 + 1] |= (byte)(value >> (8 - bit % 8));
            }
            return packed;
        }

        public static byte[] UnpackBytes(byte[] packed)
        {
            // Each group of seven bits yields one septet, and fewer than seven leftover bits are
            // dropped. So 3 bytes give 24 / 7 = 3 septets, and 7 bytes give 8 septets.
            int count = packed.Length * 8 / 7;
            var septets = new List<byte>(count);
            for (int i = 0; i < count; i++)
            {
                int bit = i * 7;
                int value = packed[bit / 8] >> (bit % 8);
                if (bit % 8 > 1)
                    value |= packed[bit / 8 + 1] << (8 - bit % 8);
                septets.Add((byte)(value & 0x7F));
            }
            // Последний септет из неполного байта - заполнитель.
            if (count * 7 == packed.Length * 8 && septets.Count > 0 && septets[septets.Count - 1] == 0)
                septets.RemoveAt(septets.Count - 1);
            return septets.ToArray();
        }

        public static byte[] ConvertHexToBytes(string hex)
        {
            // Takes two characters per byte, so an odd trailing character is ignored. A pair that
            // is not hex makes Convert.ToByte throw FormatException.
            var bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return bytes;
        }

        public static string ConvertBytesToHex(byte[] bytes)
        {
            var sb = new StringBuilder(bytes.Length * 2);
            foreach (var b in bytes)
                sb.Append(b.ToString("X2"));
            return sb.ToString();
        }
    }
}
