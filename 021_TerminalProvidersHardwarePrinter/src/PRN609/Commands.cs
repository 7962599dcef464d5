using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer.PRN609
{
    /// <summary>
    /// Command bytes for the PRN609 printer, written in hex.
    /// </summary>
    internal static class Commands
    {
        #region CommandLines

        internal static readonly byte[] CutPaper = {0x1B, 0x69};

        /// <summary>
        /// Sends 0x1D followed by the line count as the second byte.
        /// </summary>
        internal static byte[] FeedPaper(byte nLines)
        {
            return new byte[] {0x1D, nLines};
        }

        internal static readonly byte[] FeedForward = {0x0C};

        internal static readonly byte[] Initialize = {0x16};

        internal static readonly byte[] LineFeed = {0x0A};

        internal static readonly byte[] NormalFontSize = {0x02};

        internal static readonly byte[] RequestSoftwareVersion = {0x17};

        internal static readonly byte[] RequestStatus = {0x18};

        /// <summary>
        /// A single zero byte.
        /// </summary>
        internal static readonly byte[] SmallFontSize = new byte[1];

        /// <summary>
        /// Command for print bar code in code128 Type C
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeC(string barcode)
        {
            var commands = new List<byte>();
            commands.Add(0x1B);
            commands.Add(0x6B);
            commands.Add(0x48);
            commands.Add((byte) (barcode.Length/2 + 1 + (barcode.Length%2)*2));
            commands.Add(0x69);
            for (var i = 0; i < barcode.Length - 1; i += 2)
            {
                var real = barcode.Substring(i, 2);
                commands.Add(Convert.ToByte(real));
            }
            // The data are Code 128 symbol values after Start C (0x69): an odd last digit follows
            // Code B (100) as its set B value, the character - 32.
            if (barcode.Length%2 == 1)
            {
                commands.Add(0x64);
                commands.Add((byte) (barcode[barcode.Length - 1] - 32));
            }

            return commands.ToArray();
        }

        /// <summary>
        /// Set barcode height.
        /// </summary>
        internal static byte[] SetBarCodeHeight(byte height)
        {
            return new byte[] {0x1B, 0x68, height};
        }

        /// <summary>
        /// Установить ширину штрихкода за 1 раз.
        /// </summary>
        public static byte[] SetBarCodeWidth(byte width)
        {
            return new byte[] {0x1B, 0x65, width};
        }

        /// <summary>
        /// Set speed (60 characters per 25 mm height).
        /// At this speed the number of characters printed of the font is constant (FA: 60CPL, FB: 80CPL).
        /// </summary>
        internal static byte[] SetMaxSpeed(byte maxSpeed)
        {
            // Only 0x32, 0x4B and 0x64 are accepted; any other value is replaced by 100 (0x64).
            // The sum always fits in a byte: at most 0x6E + 0x64 = 0xD2.
            if (maxSpeed != 0x32 && maxSpeed != 0x4B && maxSpeed != 0x64)
            {
                maxSpeed = 100;
            }
            return new byte[] {0x27, (byte) (0x6E + maxSpeed)};
        }

        #endregion
    }
}
