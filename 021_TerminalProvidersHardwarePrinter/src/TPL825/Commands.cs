/*
 * Assembles the byte sequences for the TPL825 printer. Fixed commands are static arrays that the
 * static constructor fills once. The barcode and setting methods copy a fixed prefix and append
 * caller values. Barcode commands carry their own count byte, so the data that follows must match
 * the count written ahead of it.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.TPL825
{
   internal static class Commands
   {
      internal static readonly byte[] CutsPaper;
      internal static readonly byte[] Dispense;
      internal static readonly byte[] Ejection;
      internal static readonly byte[] HRIFontTypeA;
      internal static readonly byte[] HRIFontTypeB;
      internal static readonly byte[] Initialize;
      internal static readonly byte[] OffLineStatusTransmission;
      internal static readonly byte[] PaperRollSensorStatus;
      internal static readonly byte[] PrintAndLineFeed;
      internal static readonly byte[] PrintStatus;
      internal static readonly byte[] SelectNormalPrintMode;
      internal static readonly byte[] SelectSmallPrintMode;
      internal static readonly byte[] Tab;
      internal static readonly byte[] TransmitPrinterId;


      /// <summary>
      /// Runs once, before the first use of any member. The arrays are shared by all callers, and
      /// readonly protects only the reference, so writing into an array changes every later use of
      /// it.
      /// </summary>
      static Commands()
      {
         CutsPaper = new byte[] { 27, 105 };
         Dispense = new byte[] { 29, 101, 2, 0x1E };
         Ejection = new byte[] { 29, 101, 5 };
         Initialize = new byte[] { 27, 64 };
         OffLineStatusTransmission = new byte[] { 29, 118 };
         PaperRollSensorStatus = new byte[] { 29, 118 };
         PrintAndLineFeed = new byte[] { 10 };
         PrintStatus = new byte[] { 16, 4, 17 };
         SelectNormalPrintMode = new byte[] { 27, 33, 2 };
         SelectSmallPrintMode = new byte[] { 27, 33, 1 };
         Tab = new byte[] { 9 };
         TransmitPrinterId = new byte[] { 29, 73, 1 };
         HRIFontTypeA = new byte[] { 29, 102, 0 };
         HRIFontTypeB = new byte[] { 29, 102, 1 };
      }


      internal static byte[] PrintBarCodeInCode128TypeB(byte[] textBytes)
      {
         List<byte> res = new List<byte>();
         res.Add(29);
         res.Add(107);
         res.Add(73);
         // The count covers the two code set bytes added next plus the data, so 10 text bytes give
         // 12. The byte cast keeps only the low 8 bits, so 254 text bytes would give 0.
         res.Add((byte)(textBytes.Length + 2));
         res.Add(123);
         res.Add(66);

         res.AddRange(textBytes);
         return res.ToArray();
      }

      internal static byte[] PrintBarCodeInCode128TypeC(string text)
      {
         List<byte> res = new List<byte>();
         res.Add(29);
         res.Add(107);
         res.Add(73);
         // Pairs of digits are packed into one byte each, so "123456" sends 12, 34 and 56 with a
         // length of 5. With an odd length the last digit is sent in code set B, and any pair that
         // is not a number makes Convert.ToByte throw.
         res.Add((byte)((text.Length / 2) + 2 + (text.Length % 2 == 1 ? 3 : 0)));
         res.Add(123);
         res.Add(67);
         // The bound Length - 1 stops before a lone last digit, which the odd-length branch then
         // sends. Empty text sends only the prefix with a count of 2.
         for (int i = 0; i < text.Length - 1; i += 2)
         {
            res.Add(Convert.ToByte(text.Substring(i, 2)));
         }
         if (text.Length % 2 == 1)
         {
            res.Add(123);
            res.Add(66);
            // The digit goes out as its character code, so '7' becomes 55.
            res.Add((byte)text[text.Length - 1]);
         }
         return res.ToArray();
      }

      internal static byte[] SetBarCodeHeight(byte height)
      {
         return new byte[] { 29, 104, height };
      }

      /// <summary>
      /// This sends the position value after the 29, 72 prefix.
      /// </summary>
      internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition position)
      {
         // The enum's underlying number is cast straight to a byte, so values outside 0 to 255 are
         // truncated.
         return new byte[] { 29, 72, (byte)position };
      }

      internal static byte[] SetBarCodeWidth(byte width)
      {
         return new byte[] { 29, 119, width };
      }

      public static byte[] SetLeftMargin(byte nl, byte nh)
      {
         return new byte[] { 29, 76, nl, nh };
      }


   }


}
