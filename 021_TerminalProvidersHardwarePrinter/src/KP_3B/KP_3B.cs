/*
 * Drives a text-only receipt printer by writing fixed byte sequences to a port. InitPrinter opens
 * the port once, records its name, and reads optional cut and trailing-blank settings from a
 * kp3Set file. Print then writes a cheque line by line with fixed pauses, feeds blank lines and
 * cuts the paper. The _initialized flag, _port, _partialCut and _emptyStrings carry state from
 * InitPrinter to Print, so InitPrinter is expected to run first. Print picks its branch by port
 * name: a /dev/usb/lp device may open the port itself and always uses twelve blank lines and a
 * full cut, while any other port uses the configured values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.KP_3B
{
    /// <summary>
    /// Raw byte sequences that Print writes to the port. Its print path sends Print, Reset,
    /// NormalSize and Contrast, then FullCut or PartialCut.
    /// </summary>
    public static class Commands
    {
        internal static byte[] Print = new byte[] { 0x0A };
        internal static byte[] FullCut = new byte[] { 0x1b, 0x69 };
        internal static byte[] PartialCut = new byte[] { 0x1b, 0x6d };
        internal static byte[] NormalSize = new byte[] { 0x1b, 0x54, 0x40 };
        internal static byte[] Bold = new byte[] { 0x01 };
        internal static byte[] Reset = new byte[] { 0x1b, 0x40 };
        internal static byte[] MoveForward = new byte[] { 0x1b, 0x4a, 0x05 };
        internal static byte[] MoveBack = new byte[] { 0x1b, 0x52, 0x06 };
        internal static byte[] Contrast = new byte[] { 0x12, 0x7f, 0x44 };
    }

    public class KP_3B : Printer
    {
        /// <summary>
        /// Set once the port has been opened. InitPrinter and the /dev/usb/lp branch of Print both
        /// check it, so the port is opened once per instance.
        /// </summary>
        private bool _initialized;
        private SerialPortParameters _portParameters;
        private const int OperationTimeout = 300;
        private const int WindowsCyrilicEncode = 1251;
        /// <summary>
        /// Port name saved by InitPrinter, which Print reads to choose its branch. If InitPrinter
        /// never ran, the Contains call in Print throws on null, and the catch turns that into
        /// PrintError.
        /// </summary>
        private string _port;
        /// <summary>
        /// True when kp3Set has a cut= line containing partial. Only the non-/dev/usb/lp branch of
        /// Print honours it.
        /// </summary>
        private bool _partialCut;
        /// <summary>
        /// Block of newlines written after the last cheque line and before the cut. It defaults to
        /// twelve and can be resized by an emptyStrings line in kp3Set.
        /// </summary>
        private string _emptyStrings;

        public override PrintMode SupportedPrintModes => PrintMode.Text;

        /// <summary>
        /// Frames text as one command: a 0x1b byte, the encoded text, then 0x0a and 0x00. For "AB"
        /// the result is five bytes: 0x1b, 'A', 'B', 0x0a, 0x00.
        /// </summary>
        private byte[] BuildCommand(string parms)
        {
            byte[] r = ConvertString(parms);
            byte[] res = new byte[r.Length + 3];

            Array.Copy(r, 0, res, 1, r.Length);
            res[0] = 0x1b;
            res[res.Length - 2] = 0x0a;
            res[res.Length - 1] = 0x00;

            return res;
        }

        protected override byte[] ConvertString(string original)
        {
            // A Settings.Encoding of 0 falls back to code page 1251; any other value is used as a
            // code page number.
            return Encoding.GetEncoding(Settings.Encoding == 0
                    ? WindowsCyrilicEncode
                    : Settings.Encoding)
                .GetBytes(original);
        }

        public override string GetPrinterName()
        {
            return "Юнисистем КП-3В";
        }

        /// <summary>
        /// Wraps the private overload so that any exception is logged and reported as
        /// UnexpectedError instead of propagating to the caller.
        /// </summary>
        public override PrinterStatus GetStatus()
        {
            try
            {
                return GetStatus(false);
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при запросе статуса. {0}", e);
                return PrinterStatus.UnexpectedError;
            }
        }

        private PrinterStatus GetStatus(bool print)
        {          
            return PrinterStatus.NoHardware;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            // The twelve-newline default is set before anything else, so it stands even when the
            // early return or a failure skips the kp3Set read.
            _emptyStrings = "\n\n\n\n\n\n\n\n\n\n\n\n";
            PrinterStatus status = PrinterStatus.NoHardware;
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);

            try
            {
                // The port is opened only on the first call; later calls keep it and only update
                // _port.
                if (!_initialized)
                {
                    _portParameters = new SerialPortParameters(portName, _portSpeed);
                    _portParameters.WriteTimeout = 1000;
                    CreateOpenedPort(_portParameters);

                    _initialized = true;
                }

                _port = portName;

                // With PrintWithoutAllowing set, the method returns Success before the status
                // query and before kp3Set is read. In that case _partialCut keeps its earlier
                // value and _emptyStrings stays at twelve newlines.
                if (Settings.PrintWithoutAllowing)
                    return PrinterStatus.Success;

                status = GetStatus(false);
                // Resetting here means a kp3Set file without a partial cut line yields full cuts,
                // even after an earlier init had turned partial cuts on.
                _partialCut = false;
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", e.ToString());
                return PrinterStatus.InitError;
            }

            // Anything that fails while opening or reading the file is swallowed by the catch
            // below. Settings taken from lines read before the failure keep their effect.
            try
            {
                // kp3Set is a relative path, so it is resolved against the process's current
                // directory.
                if (File.Exists("kp3Set"))
                {
                    Logs.Printer.Info("Есть файл конфигурации");
                    using (StreamReader sr = new StreamReader("kp3Set"))
                    {
                        while (true)
                        {
                            string config = sr.ReadLine();
                            if (config == null)
                            {
                                break;
                            }

                            // A line such as cut=partial turns on partial cuts; any other cut=
                            // line leaves the reset value false.
                            if (config.StartsWith("cut=") && config.Contains("partial"))
                                _partialCut = true;
                            else if (config.StartsWith("emptyStrings"))
                            {
                                // Only a line with exactly one '=' and a value that parses as a
                                // byte (0 to 255) changes the count. For example, emptyStrings=5
                                // gives five newlines, while emptyStrings=300 or emptyStrings=5=6
                                // keeps the current value.
                                string[] array = config.Split('=');
                                if (array.Length == 2)
                                {
                                    if (byte.TryParse(array[1], out byte length))
                                    {
                                        StringBuilder sb = new StringBuilder();
                                        for (byte i = 0; i < length; i++)
                                        {
                                            sb.Append('\n');
                                        }

                                        _emptyStrings = sb.ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                //ignore
            }

            // emptyStrings=0 builds an empty string, which this check turns back into the
            // twelve-newline default.
            if (string.IsNullOrEmpty(_emptyStrings))
            {
                _emptyStrings = "\n\n\n\n\n\n\n\n\n\n\n\n";
            }
            return status;
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            try
            {
                PrinterStatus status;
                // Ports whose names contain /dev/usb/lp take the second branch; every other port
                // uses the state prepared by InitPrinter.
                if (!_port.Contains("/dev/usb/lp"))
                {
                    status = Settings.PrintWithoutAllowing
                        ? PrinterStatus.Success
                        : GetStatus(true);
                    
                    // Only Success and PaperNearEnd print. Any other status writes nothing, but
                    // still goes through the two-second pause and is returned.
                    switch (status)
                    {
                        case PrinterStatus.Success:
                        case PrinterStatus.PaperNearEnd:

                            // Carriage returns become spaces, so "A\r\nB" splits on the newline
                            // into "A " and "B".
                            cheque.Text = cheque.Text.Replace('\r', ' ');
                            string[] lines = cheque.Text.Split('\n');
                            
                            // Reset, size and contrast are sent one at a time, each followed by a
                            // 100 ms pause, before any text goes out.
                            WritePort(Commands.Reset);
                            Thread.Sleep(100);
                            WritePort(Commands.NormalSize);
                            Thread.Sleep(100);
                            WritePort(Commands.Contrast);
                            Thread.Sleep(100);

                            for (int i = 0; i < lines.Length; i++)
                            {
                                // The Print bytes go out ahead of each line, so each feed ends the
                                // previous line. The text is always encoded in code page 1251
                                // regardless of Settings.Encoding, and each text write sits
                                // between two 50 ms pauses.
                                WritePort(Commands.Print);
                                
                                byte[] textArray = Encoding.GetEncoding(WindowsCyrilicEncode).GetBytes(lines[i]);
                                Thread.Sleep(50);
                                WritePort(textArray);
                                Thread.Sleep(50);
                            }

                            // One more Print ends the last cheque line before the blank block is
                            // written.
                            WritePort(Commands.Print);
                            
                            byte[] emptyArray = Encoding.GetEncoding(WindowsCyrilicEncode).GetBytes(_emptyStrings);
                            
                            Thread.Sleep(50);
                            WritePort(emptyArray);

                            Thread.Sleep(100);
                            // The cut follows a 100 ms pause, and _partialCut from kp3Set selects
                            // a partial rather than a full cut.
                            if (!_partialCut)
                                WritePort(Commands.FullCut);
                            else
                                WritePort(Commands.PartialCut);

                            break;
                    }
                }
                else
                {
                    // This branch opens the port itself if it is not yet open, using the name
                    // stored in _port.
                    if (!_initialized)
                    {
                        _portParameters = new SerialPortParameters(_port, _portSpeed);
                        _portParameters.WriteTimeout = 1000;
                        CreateOpenedPort(_portParameters);
                        _initialized = true;
                    }

                    status = Settings.PrintWithoutAllowing
                        ? PrinterStatus.Success
                        : GetStatus(true);

                    switch (status)
                    {
                        case PrinterStatus.Success:
                        case PrinterStatus.PaperNearEnd:
                            
                            cheque.Text = cheque.Text.Replace('\r', ' ');
                            string[] lines = cheque.Text.Split('\n');
                            WritePort(Commands.Reset);
                            Thread.Sleep(100);
                            WritePort(Commands.NormalSize);
                            Thread.Sleep(100);
                            WritePort(Commands.Contrast);
                            Thread.Sleep(100);
                            
                            for (int i = 0; i < lines.Length; i++)
                            {
                                WritePort(Commands.Print);
                                
                                byte[] textArray = Encoding.GetEncoding(WindowsCyrilicEncode).GetBytes(lines[i]);
                                Thread.Sleep(50);
                                WritePort(textArray);
                                Thread.Sleep(50);
                            }

                            WritePort(Commands.Print);
                            Thread.Sleep(100);
                            // Unlike the other branch, this one always feeds twelve newlines and
                            // makes a full cut, ignoring _emptyStrings and _partialCut.
                            byte[] emptyArray = Encoding.GetEncoding(WindowsCyrilicEncode).GetBytes("\n\n\n\n\n\n\n\n\n\n\n\n");
                            WritePort(emptyArray);
                            Thread.Sleep(100);
                            WritePort(Commands.FullCut);

                            break;
                    }
                }
                
                // Two-second pause after both branches, whatever the status, before the caller
                // gets the result.
                Thread.Sleep(2000);

                return status;
            }
            catch (Exception e)
            {
                // Any exception from either branch is logged here and reported as PrintError.
                Logs.Printer.Warning("При попытке печати: " + e, new object[0]);
            }
            return PrinterStatus.PrintError;
        }

        protected override void PrintBarCode(string value)
        {
        }

        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            return PrinterStatus.PrintError;
        }

        protected override void PrintPart(string value)
        {
        }
    }
}
