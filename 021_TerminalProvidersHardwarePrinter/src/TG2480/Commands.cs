using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer.TG2480
{
    /// <summary>
    /// Raw byte sequences for the printer's command set. Values are decimal unless written in hex.
    /// </summary>
    internal static class Commands
    {
        internal static readonly byte[] CutsPaper = {27, 105};

        internal static readonly byte[] LineSpacing = {27, 51, 20};

        internal static readonly byte[] SpeedQuality = {27, 120, 2};

        /// <summary>
        /// Set the horizontal and vertical motion units
        /// pL, pH - define the horizontal motion unit (x) [mm]
        /// qL, qH - define the vertical motion unit (y [mm]
        /// default: x = y = 0.125 mm (1/203 inch)
        /// </summary>
        internal static readonly byte[] MotionUnits = {29, 80, 150, 150};

        /// <summary>
        /// 3 sec motor beep
        /// </summary>
        internal static readonly byte[] Dispense = {29, 101, 3, 30};

        /// <summary>
        /// Paper Ejection
        /// </summary>
        internal static readonly byte[] Ejection = {29, 101, 5};

        /// <summary>
        /// Select HRI character font
        /// n = 00H Font A
        /// HRI means the human readable interpretation.
        /// </summary>
        internal static readonly byte[] HRIFontTypeA = {29, 102, 0};

        /// <summary>
        /// Select HRI character font
        /// n = 01H Font B(9*17)
        /// HRI means the human readable interpretation.
        /// </summary>
        internal static readonly byte[] HRIFontTypeB = {29, 102, 1};

        /// <summary>
        /// ESC @: resets the printer's settings to their defaults.
        /// </summary>
        internal static readonly byte[] Initialize = {27, 64};

        /// <summary>
        /// Standard response - Printer general status
        /// <![CDATA[========================================================]]>
        /// 1-nd byte - printer model 10H
        /// 2-nd byte - response identifier 0FH
        /// 3-st byte - OFF-LINE cause description:
        ///             0x00 code processing     - 000.XX00
        ///             0x01 XOFF<>XON tranmitted- 000.XX01
        ///             0x02 Paper feed          - 000.XX10
        ///             0x09 No remnant paper    - 000.XX11
        /// 4-th byte - status of printing parameters and head state information
        ///             0x00 head is normal      - XXXX.00XX
        ///             0x08 head is hot         - XXXX.10XX
        ///             0x10 head is open        - XXXX.01XX
        ///             0x15 paper jam           - XXXX.1001
        ///             0x20 motor is error      - XXXX.00XX
        /// 5-th byte - information on the printer's internal status and power supply voltage conditions
        ///             0x08 no paper            - XXXX.1XXX
        ///             0x40 fuerte window       - XXXX.XX01
        ///             0x80 illegal voltage fall- XXXX.XX10
        /// 6-th byte - status of errors
        ///             0x01 cutter is error     - XXXX.XXX1
        ///             0x04 check RAM tians.sum - XXXX.1XXX
        ///             0x08 check ROM tians.sum - XXXX.XXX1
        /// <![CDATA[========================================================]]>
        /// </summary>
        internal static readonly byte[] OffLineStatusTransmission = {0x10, 4, 20};

        /// <summary>
        /// The reply is one status byte; TPL825 decodes it bit by bit.
        /// </summary>
        internal static readonly byte[] PaperRollSensorStatus = {0x10, 4, 4};

        internal static readonly byte[] PrintAndLineFeed = {10};

        /// <summary>
        /// TPL825 treats bit 0x04 of the reply as busy. TG2480 treats a single 0x12 byte as
        /// finished.
        /// </summary>
        internal static readonly byte[] PrintStatus = {0x10, 4, 17};

        internal static readonly byte[] SelectNormalPrintMode = {27, 33, 2};

        internal static readonly byte[] SelectSmallPrintMode = {27, 33, 1};

        internal static readonly byte[] Tab = {9};

        /// <summary>
        /// Model code!!!
        /// </summary>
        internal static readonly byte[] TransmitPrinterId = {29, 73, 1};

        /// <summary>
        /// Standard response - Printer general status
        /// 17 = 1001 0001
        /// 19 = 1001 0011
        /// 16 = 1001 0000
        /// <![CDATA[=========================000========================]]>
        /// 0 - must always be 0
        /// 0a - paper roll(0) or sheet(1)
        /// 01 - non-vol memory state
        /// 00 - in data input state
        /// <![CDATA[=======================00==============1==========]]>
        /// 00 - in data input state
        /// 1 - after RVC Close
        /// <![CDATA[=====0=0========1========0=================0==1===]]>
        /// 0 - must always be 0
        /// 0a - Paper has not run out
        /// 1 - Paper has run out
        /// 0 - must always be 0
        /// 0 - Paper detected
        /// 0 - must always be 0
        /// 0 - must always be 0
        /// 1 - Paper NOT detected
        /// <![CDATA[====0===================0===0===================0===]]>
        /// 0 - must always be 0
        /// 0 - must always be 0
        /// 0 - must always be 0
        /// 0 - must always be 0
        /// </summary>
        internal static readonly byte[] TransmitPrinterStatus = {27, 118};

        /// <summary>
        /// Standard response - Printer general status:
        /// 0 01 0 0 00 0 0 00=32 - paper has not runout
        /// 0-must always be 0
        /// 01 paper roll(0) or sheet(1)
        /// 0-must always be 0
        /// 0-must always be 0
        /// 00 in data input state
        /// 0-must always be 0
        /// <br/>
        /// 0 01 1 0 00 0 0 00= 96
        /// 0-must always be 0
        /// 01 paper roll(0) or sheet(1)
        /// 1-after RVC Close
        /// 0-must always be 0
        /// 0-must always be 0
        /// 00 in data input state
        /// 0-must always be 0
        /// <br/>
        /// 0 00 0 0 00 0 1 00= 04 - paper has runout
        /// 0-must always be 0
        /// 0-must always be 0
        /// 0-must always be 0
        /// 0-must always be 0
        /// 0-paper detected
        /// 1-paper NOT detected
        /// 0-must always be 0
        /// 0-must always be 0
        /// </summary>
        internal static readonly byte[] TransmitPaperStatus = {27, 118};

        #region Print commands

        internal static readonly byte[] ClearPrintDataBuffer = {24};

        internal static readonly byte[] MinCharSize = {29, 33, 0};

        /// <summary>
        /// GS k with length prefix. The length byte counts the two set-selection bytes {123, 66}
        /// plus the data. For example, 10 data bytes give a length of 12. The length is cast to a
        /// byte, so it only fits up to 253 data bytes.
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeB(byte[] textBytes)
        {
            var commands = new List<byte>();
            commands.Add(29);
            commands.Add(107);
            commands.Add(73);
            commands.Add((byte) (textBytes.Length + 2));
            commands.Add(123);
            commands.Add(66);
            commands.AddRange(textBytes);
            return commands.ToArray();
        }

        /// <summary>
        /// Code 128 type C bar code
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeC(string text)
        {
            var commands = new List<byte>();
            commands.Add(29);
            commands.Add(107);
            commands.Add(73);
            // The +2 accounts for the {123, 67} set C selector bytes that come before the data; an
            // odd last digit is sent after a switch to set B, {123, 66}, and adds 3.
            commands.Add((byte) (text.Length/2 + 2 + (text.Length%2)*3));
            commands.Add(123);
            commands.Add(67);
            for (var i = 0; i < text.Length - 1; i += 2)
            {
                commands.Add(Convert.ToByte(text.Substring(i, 2)));
            }
            if (text.Length%2 == 1)
            {
                commands.Add(123);
                commands.Add(66);
                commands.Add((byte) text[text.Length - 1]);
            }
            return commands.ToArray();
        }

        /// <summary>
        /// Set Barcode Height
        /// height - Height of barcode, default is 162 => 20.25 mm
        /// </summary>
        internal static byte[] SetBarCodeHeight(byte height)
        {
            return new byte[] {29, 104, height};
        }

        /// <summary>
        /// Set Barcode Text Position
        /// </summary>
        internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition position)
        {
            // The enum's numeric value is sent unchanged as the parameter byte.
            return new byte[] {29, 72, (byte) position};
        }

        /// <summary>
        /// Set Barcode Width
        /// width - width of barcode
        /// 1    model, CODE128=1,  CODE25=0.1 mm
        /// 2    model, CODE128=2,  CODE25=0.2 mm
        /// 3    model, CODE128=3,  CODE25=0.25 mm
        /// 4    model, CODE128=4,  CODE25=0.32 mm
        /// 5    model, CODE128=5,  CODE25=0.38 mm
        /// 6    model, CODE128=6,  CODE25=0.5 mm
        /// </summary>
        internal static byte[] SetBarCodeWidth(byte width)
        {
            return new[] {(byte) 29, (byte) 119, width};
        }

        /// <summary>
        /// This command sets the beginning of a printing line.
        /// The distance between the left edge of the printing area and the beginning of the printing line is (nL +
        /// nH x 256) x 0.125 mm
        /// nL, nH : any number, but the initial value = 0
        /// <br/>
        /// The (nL vs nH) setting is valid only in the standard mode.
        /// For settings in the page mode, see the GS $ command.
        /// </summary>
        public static byte[] SetLeftMargin(byte nl, byte nh)
        {
            // Example: nl = 80, nh = 0 gives 80 × 0.125 = 10 mm. nl = 0, nh = 1 gives 256 × 0.125
            // = 32 mm.
            return new byte[] {29, 76, nl, nh};
        }

        #endregion
    }
}
