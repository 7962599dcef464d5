/*
 * Builds the byte sequences the PPU700 driver writes. Fixed commands are static arrays, while
 * small helpers place a caller's byte value into a three-byte command or encode a digit string as
 * a barcode command.
 */
using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer.PPU700
{
    internal static class Commands
    {
        internal static readonly byte[] CutsPaper = {27, 105};
        internal static readonly byte[] Initialize = {0x1B, 0x40};
        internal static readonly byte[] PaperRollSensorStatus = {0x10, 0x04, 0x04};
        internal static readonly byte[] PrintAndLineFeed = {0x0A};
        internal static readonly byte[] SelectNormalPrintMode = {27, 33, 2};
        internal static readonly byte[] SelectRusCharacterTable = {27, 0x74, 0x07};
        internal static readonly byte[] SelectSmallPrintMode = {27, 33, 1};
        internal static readonly byte[] StatusTransmission = {0x10, 0x04, 0x02};
        internal static readonly byte[] TransmitPrinterId = {0x1D, 0x49, 0x01};

        /// <summary>
        /// n is placed unchanged as the third byte; PPU700.PrintPart passes 0.
        /// </summary>
        internal static byte[] PrintAndFeedNLines(byte n)
        {
            return new byte[] {27, 100, n};
        }

        /// <summary>
        /// For "12345" the result is 29, 107, 73, then a length of 7, then 123, 67, the pair values
        /// 12 and 34, then 123, 66 and 53 (the character '5'). Exactly seven bytes follow the
        /// length byte. The length is cast to byte without a check, so from 507 digits upward it
        /// wraps.
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeC(string barcode)
        {
            List<byte> res = new List<byte>();
            res.Add(29);
            res.Add(107);
            res.Add(73);
            // The length byte counts the two set-select bytes plus one byte per digit pair, and
            // three more for an odd last digit.
            res.Add((byte) (barcode.Length / 2 + 2 + (barcode.Length % 2) * 3));

            res.Add(123);
            res.Add(67);
            
            // The loop stops before an odd trailing digit, which is sent after it in set B ({B).
            // Convert.ToByte throws on non-digit pairs.
            for (int i = 0; i < barcode.Length - 1; i += 2)
            {
                res.Add(Convert.ToByte(barcode.Substring(i, 2)));
            }
            if (barcode.Length % 2 == 1)
            {
                res.AddRange(new byte[] {123, 66, (byte) barcode[barcode.Length - 1]});
            }

            return res.ToArray();
        }

        /// <summary>
        /// true yields 0 and false yields 1 as the third byte; PPU700 always passes false.
        /// </summary>
        internal static byte[] PrintBarCodeWithSmallFont(bool printWithSmallFont)
        {
            byte n = printWithSmallFont ? (byte) 0 : (byte) 1;

            return new[] {(byte) 29, (byte) 104, n};
        }

        internal static byte[] SetBarCodeHeight(byte height)
        {
            return new[] {(byte) 29, (byte) 104, height};
        }

        /// <summary>
        /// The enum's underlying numeric value is written as the third byte.
        /// </summary>
        internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition barCodeTextPosition)
        {
            return new[] {(byte) 29, (byte) 72, (byte) barCodeTextPosition};
        }

        internal static byte[] SetBarCodeWidth(byte width)
        {
            return new[] {(byte) 29, (byte) 119, width};
        }
    }
}
