/*
 * Builds the byte sequences the CBM1000 driver writes to the port. Fixed commands are readonly
 * arrays, and parameterised commands are methods that append their argument as the last byte.
 */
using System;
using System.Collections.Generic;
namespace Terminal.Providers.Hardware.Printer.CBM1000;

/// <summary>
/// Определяет набор всех возможных комманд принтера Citisen CBM1000
/// </summary>
static class Commands
{
    internal static byte[] PrintAndFeedNLines(byte n) => [0x1B, 0x64, n];

    /// <summary>
    /// Sends the code-set-C switch, then one byte per digit pair parsed as a decimal number. The
    /// length byte counts the two switch bytes and the pairs, plus three bytes for an odd length.
    /// Example: "12345" gives 2 + 2 + 3 = 7, and the body is 0x7B 0x43 12 34 0x7B 0x42 '5'. The
    /// cast keeps only the low 8 bits of that count.
    /// </summary>
    internal static byte[] PrintBarCodeInCode128TypeC(string barcode)
    {
        //return bar code in code128 type C
        var result = new List<byte>();
        result.Add(0x1D);
        result.Add(0x6B);
        result.Add(0x49);
        result.Add((byte)((barcode.Length / 2) + 2 + (barcode.Length % 2) * 3));
        result.Add(0x7B);
        result.Add(0x43);
        // With an odd length the last digit is sent after a switch to code set B; a non-digit pair
        // makes Convert.ToByte throw.
        for (var i = 0; i < barcode.Length - 1; i += 2)
        {
            result.Add(Convert.ToByte(barcode.Substring(i, 2)));
        }
        if (barcode.Length % 2 == 1)
        {
            result.AddRange([0x7B, 0x42, (byte)barcode[barcode.Length - 1]]);
        }

        return result.ToArray();
    }

    internal static byte[] PrintBarCodeWithSmallFont(bool printWithSmallFont)
    {
        var printWithSmallFontByte = printWithSmallFont ? (byte)0x00 : (byte)0x01;
        return [0x1D, 0x68, printWithSmallFontByte];
    }

    internal static byte[] SetBarCodeHeight(byte height)
    {
        return [0x1D, 0x68, height];
    }

    internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition barCodeTextPosition)
    {
        // The enum value becomes the parameter byte; for example, Bellow gives 2.
        return [0x1D, 0x48, (byte)barCodeTextPosition];
    }

    internal static byte[] SetBarCodeWidth(byte width)
    {
        return [0x1D, 0x77, width];
    }

    internal static readonly byte[] CutsPaper = [0x1B, 0x69];
    internal static readonly byte[] Initialize = [0x1B, 0x40];
    internal static readonly byte[] PaperRollSensorStatus = [0x10, 0x04, 0x04];
    internal static readonly byte[] PrintAndLineFeed = [0x0A];
    internal static readonly byte[] SelectNormalPrintMode = [0x1B, 0x21, 0x02];
    internal static readonly byte[] SelectRusCharacterTable = [0x1B, 0x74, 0x07];
    internal static readonly byte[] SelectSmallPrintMode = [0x1B, 0x21, 0x01];
    internal static readonly byte[] StatusTransmission = [0x10, 0x04, 0x02];
    internal static readonly byte[] TransmitPrinterId = [0x1D, 0x49, 0x01];
    internal static readonly byte[] SelectStandardMode = [0x1B, 0x53];
}
