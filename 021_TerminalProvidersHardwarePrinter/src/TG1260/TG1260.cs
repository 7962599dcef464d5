/*
 * Drives a text-mode serial printer whose port stays open between calls. InitPrinter opens the
 * port once, marks it initialized, resets the printer and reads a six-byte status reply that
 * GetStatus maps to a PrinterStatus. A malformed reply clears the flag, so the next InitPrinter
 * reopens the port. Print and PrintBarCodeCheques check status first, then send settings, text,
 * bar codes and cut commands with pauses between writes. Both then poll the printer for up to 7 s
 * through WaitWhilePrinted. Every printing method except PrintPart runs under one lock.
 */
using System;
using Terminal.Entities;
using Terminal.Service.Loging;
using System.Diagnostics;
using System.Collections.Generic;
using System.Text;
using Terminal.Service;

namespace Terminal.Providers.Hardware.Printer.TG1260
{
    /// <summary>
    /// Fixed command sequences plus builders for bar-code and margin commands. In the bar-code
    /// builders the fourth byte counts the bytes that follow it.
    /// </summary>
    internal static class Commands
    {
        internal static readonly byte[] CutsPaper = { 0x1B, 0x69 };
        internal static readonly byte[] CutsPaperAndMovingBack = { 0x1C, 0xC0, 0x34 };
        internal static readonly byte[] Dispense = { 0x1D, 0x65, 0x03, 0x1E };
        internal static readonly byte[] Ejection = { 0x1D, 0x65, 0x05 };
        internal static readonly byte[] HRIFontTypeA = { 0x1D, 0x66, 0x00 };
        internal static readonly byte[] HRIFontTypeB = { 0x1D, 0x66, 0x01 };
        internal static readonly byte[] Initialize = { 0x1B, 0x40 };
        internal static readonly byte[] OffLineStatusTransmission = { 0x10, 0x04, 0x14 };
        internal static readonly byte[] PaperRollSensorStatus = { 0x10, 0x04, 0x04 };
        internal static readonly byte[] PrintAndLineFeed = { 0x0A };
        internal static readonly byte[] PrintStatus = { 0x10, 0x04, 0x11 };
        internal static readonly byte[] SelectNormalPrintMode = { 0x1B, 0x21, 0x02 };
        internal static readonly byte[] SelectSmallPrintMode = { 0x1B, 0x21, 0x01 };
        internal static readonly byte[] SelectCyrilicCodePage = { 0x1B, 0x74, 0x2E };
        internal static readonly byte[] SelectHighDensity = { 0x1B, 0xC1, 0x01 };
        internal static readonly byte[] SelectHighSpeed = { 0x1B, 0x78, 0x00 };
        internal static readonly byte[] Tab = { 0x09 };
        internal static readonly byte[] TransmitPrinterId = { 0x1D, 0x49, 0x02 };
        internal static readonly byte[] TransmitPrinterStatus = { 0x1B, 0x76 };
        internal static readonly byte[] ClearPrintDataBuffer = { 0x18 };
        internal static readonly byte[] MinCharSize = { 0x1D, 0x21, 0x00 };
        internal static readonly byte[] TransmitPaperStatus = new byte[] { 0x1B, 0x76 };

        /// <summary>
        /// The count byte is textBytes.Length + 2, covering 0x7B 0x42 and the text, so 10 text
        /// bytes give 12; the byte cast wraps past 253 text bytes.
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeB(byte[] textBytes)
        {
            var result = new List<byte> {0x1D, 0x6B, 0x49, (byte) (textBytes.Length + 2), 0x7B, 0x42};
            result.AddRange(textBytes);

            return result.ToArray();
        }

        internal static byte[] PrintBarCodeInCode128TypeC(string text)
        {
            // The count is one data byte per digit pair, two prefix bytes and three more for an
            // odd trailing digit. "12345" gives 2 + 2 + 3 = 7, matching 0x7B 0x43, 12, 34, 0x7B
            // 0x42, '5'; "1234" gives 4.
            var result = new List<byte> {0x1D, 0x6B, 0x49, (byte) ((text.Length/2) + 2 + (text.Length%2)*3), 0x7B, 0x43};

            // With an odd length the last digit is sent after a switch to code set B and counted
            // in the length byte; any non-digit pair makes Convert.ToByte throw.
            for (int i = 0; i < (text.Length - 1); i += 2)
            {
                // Each pair is parsed as a decimal number, so "07" is sent as the byte 7 rather
                // than as two character codes.
                result.Add(Convert.ToByte(text.Substring(i, 2)));
            }
            if (text.Length%2 == 1)
            {
                result.AddRange(new byte[] {0x7B, 0x42, (byte) text[text.Length - 1]});
            }

            return result.ToArray();
        }

        internal static byte[] SetBarCodeHeight(byte height)
        {
            return new byte[] {0x1d, 0x68, height};
        }

        /// <summary>
        /// The enum member's numeric value is sent unchanged as the third byte.
        /// </summary>
        internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition position)
        {
            return new byte[] {0x1d, 0x48, (byte) position};
        }

        internal static byte[] SetBarCodeWidth(byte width)
        {
            return new byte[] {0x1d, 0x77, width};
        }

      
        public static byte[] SetLeftMargin(byte nl, byte nh)
        {
            return new byte[] { 0x1d, 0x4c, nl, nh };
        }
    }

    public class TG1260 : Printer, IBarCodePrinter
    {
        /// <summary>
        /// Set once InitPrinter has opened the port. It is cleared when a status reply is malformed
        /// or initialization throws, so the next InitPrinter rebuilds the parameters and reopens.
        /// The printing methods do not check it.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// Built only while _initialized is false, then reused by later InitPrinter calls.
        /// </summary>
        private SerialPortParameters _portParameters;

        public override PrintMode SupportedPrintModes
        {
            get { return PrintMode.Text; }
        }

        private readonly object _printerOperations = new object();

        public TG1260()
        { 
             _supportedPortTypes.Add(PortType.RS232); 
        }

        private void DoCommand(byte[] data)
        {
            WritePort(data);
            System.Threading.Thread.Sleep(100);
        }

        private void DoCommand(byte[] data, int timeout)
        {
            WritePort(data);
            System.Threading.Thread.Sleep(timeout);
        }

        public override string GetPrinterName()
        {
            return "Custom TG1260-S-A";
        }

        /// <summary>
        /// Passes print = false, so error bits with no specific mapping report InitError rather
        /// than Success.
        /// </summary>
        public override PrinterStatus GetStatus()
        {
            return GetStatus(false);
        }

        private PrinterStatus GetStatus(bool print)
        {
            // After a 200 ms pause the reply must be exactly 6 bytes starting 0x10 0x0F; otherwise
            // the result is NoHardware and _initialized is cleared.
            WritePort(Commands.OffLineStatusTransmission);
            System.Threading.Thread.Sleep(200);

            byte[] readBytes = ReadPort();

            if (readBytes.Length != 6 || readBytes[0] != 0x10 || readBytes[1] != 0x0F)
            {
                _initialized = false;
                return PrinterStatus.NoHardware;
            }

            // BitArray bit 0 is the lowest bit, and bit 0 is checked before bit 2. So 0x05 gives
            // NoPaper and 0x04 gives PaperNearEnd, which returns before bytes 3 to 5 are read;
            // other bits fall through.
            if (readBytes[2] != 0x00)
            {
                var bits = new System.Collections.BitArray(new[] { readBytes[2] });

                if (bits[0]) return PrinterStatus.NoPaper;
                if (bits[2]) return PrinterStatus.PaperNearEnd;
            }
            // Byte 3 bits 0 to 3 and byte 4 bit 6 map to specific errors, checked in that order.
            // Anything else, a nonzero byte 5 alone included, yields Success when print is true
            // and InitError otherwise. For example, 10 0F 00 00 00 01 counts as Success during
            // printing.
            if (!(readBytes[3] == 0x00 && readBytes[4] == 0x00 && readBytes[5] == 0x00))
            {
                if (readBytes[3] != 0x00)
                {
                    var bits = new System.Collections.BitArray(new[] { readBytes[3] });

                    if (bits[0]) return PrinterStatus.PrintHeadError;
                    if (bits[1]) return PrinterStatus.PrinterOpenedCover;
                    if (bits[2]) return PrinterStatus.PaperJamed;
                    if (bits[3]) return PrinterStatus.PaperJamed;
                }
                if (readBytes[4] != 0x00)
                {
                    var bits = new System.Collections.BitArray(new[] { readBytes[4] });

                    if (bits[6]) return PrinterStatus.PaperJamed;
                }
                return print ? PrinterStatus.Success : PrinterStatus.InitError;
            }
            return PrinterStatus.Success;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);
            var status = PrinterStatus.InitError;

            lock (_printerOperations)
            {
                try
                {
                    // Later calls reuse the open port and only resend the reset commands and
                    // status query.
                    if (!_initialized)
                    {
                        _portParameters = new SerialPortParameters(portName, _portSpeed);
                        
                        CreateOpenedPort(_portParameters);
                        _initialized = true;
                    }
                    // With PrintWithoutAllowing, Success is returned once the port is open,
                    // without resetting or querying the printer.
                    if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

                    // Buffer clear and Initialize each pause 100 ms, plus another 100 ms before
                    // the status query whose result is returned.
                    DoCommand(Commands.ClearPrintDataBuffer, 100);
                    DoCommand(Commands.Initialize, 100);
                    System.Threading.Thread.Sleep(100);

                    //получим статус принтера
                    status = GetStatus(false); 
                }
                catch(Exception ex)
                {
                    // Clearing the flag makes the next call build new parameters and open the port
                    // again.
                    _initialized = false;
                    Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", ex.Message);
                    status = PrinterStatus.InitError;
                }
                
            }
            return status;
        }

        private static string PrepareString(string msg)
        {
            return msg.Replace('ё', 'е');
        }

        /// <summary>
        /// Uses the port InitPrinter left open; nothing here opens it.
        /// </summary>
        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        { 
            var status = PrinterStatus.PrintError;
            
            lock (_printerOperations)
            {
                try
                {
                    DoCommand(Commands.ClearPrintDataBuffer, 100);
                    DoCommand(Commands.Initialize, 100);
                    if (!Settings.PrintWithoutAllowing)
                    {
                        //получим статус принтера
                        status = GetStatus(true);
                        Logs.Printer.Info("Статус принтера перед печатью {0}", status);
                        // Only Success and PaperNearEnd go on. Any other status returns from
                        // inside the lock with nothing printed, skipping the final log and 2 s
                        // pause.
                        if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
                        {
                            return status;
                        }
                    }
                    else
                        status = PrinterStatus.Success;
                    System.Threading.Thread.Sleep(100);
                    // Each setting write is followed by 100 ms, and SelectCyrilicCodePage is the
                    // last one before the text.
                    WritePort(new byte[] {0x1B, 0x33, 0x14});
                    System.Threading.Thread.Sleep(100);
                    WritePort(Commands.MinCharSize);
                    System.Threading.Thread.Sleep(100);
                    WritePort(new byte[] { 0x1b, 0x78, 0x02 });
                    System.Threading.Thread.Sleep(100);
                    
                    WritePort(Commands.SelectSmallPrintMode);
                    System.Threading.Thread.Sleep(100);
                    WritePort(new byte[] { 0x1D, 0x50, 0x96, 0x96 });
                    System.Threading.Thread.Sleep(100);
                    WritePort(Commands.SelectCyrilicCodePage);
                    System.Threading.Thread.Sleep(100);
                    // A newline is appended before encoding and a separate PrintAndLineFeed
                    // follows, then CutsPaperAndMovingBack.
                    WritePort(ConvertString(cheque.Text + "\n"));
                    System.Threading.Thread.Sleep(100);
                    WritePort(Commands.PrintAndLineFeed);
                    System.Threading.Thread.Sleep(100);
                    WritePort(Commands.CutsPaperAndMovingBack);
                    System.Threading.Thread.Sleep(100);
                    //Ждем окончания печати 7 секунд
                    WaitWhilePrinted(7000);
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0} \nтрассировка стека {1}", ex.Message, ex.StackTrace);
                    status = PrinterStatus.PrintError;
                }
            }

            // Status here is Success, PaperNearEnd carried over from the pre-print check, or
            // PrintError from the catch.
            Logs.Printer.Info("Статус принтера {0}", status);
            System.Threading.Thread.Sleep(2000);
            return status;
        }

        /// <summary>
        /// Settings.Encoding 0 selects code page 1251; any other value is used as the code page
        /// number itself.
        /// </summary>
        protected override byte[] ConvertString(string original)
        {
            return Encoding.GetEncoding(Settings.Encoding == 0 ? 1251 : Settings.Encoding).GetBytes(original);
        }
 
        /// <summary>
        /// Pauses 300 ms after Initialize, 100 ms after each of the five setup writes and 1000 ms
        /// after the bar code. The value must split into digit pairs with an optional last digit,
        /// or PrintBarCodeInCode128TypeC throws.
        /// </summary>
        protected override void PrintBarCode(string value)
        {
            lock (_printerOperations)
            {
                DoCommand(Commands.Initialize, 300);
                DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
                DoCommand(Commands.HRIFontTypeA);
                DoCommand(Commands.SetBarCodeHeight(25));
                DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
                DoCommand(Commands.SetBarCodeWidth(2));
                DoCommand(Commands.PrintBarCodeInCode128TypeC(value), 1000);
            }
        }

        /// <summary>
        /// Returns the pre-print status unless it is Success or PaperNearEnd. Otherwise it returns
        /// the status read after WaitWhilePrinted, or PrintError if any step throws.
        /// </summary>
        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            var status = PrinterStatus.PrintError;
            lock (_printerOperations)
            {
                try
                {
                    DoCommand(Commands.Initialize, 300);
                    PrinterStatus result = GetStatus(true);
                    if (result != PrinterStatus.Success && result != PrinterStatus.PaperNearEnd)
                        return result;
                    //вывод отрывного чека
                    DoCommand(Commands.Ejection);
                    DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                                  ? Commands.SelectSmallPrintMode
                                  : Commands.SelectNormalPrintMode);

                    DoCommand(Commands.HRIFontTypeA);
                    DoCommand(Commands.SetBarCodeHeight(barCodeHeight));
                    // Bar codes here use NoPrint for the text position, with height and width
                    // taken from the arguments.
                    DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.NoPrint));
                    DoCommand(Commands.SetBarCodeWidth(barCodeWidth));
                    foreach (OrderCheque orderCheque in orderCheques)
                    {
                        DoCommand(ConvertString(orderCheque.Text));
                        DoCommand(Commands.PrintAndLineFeed);
                        // Only non-empty Barcode values print. A non-digit pair makes
                        // Convert.ToByte throw, and the whole call then reports PrintError.
                        if (!string.IsNullOrEmpty(orderCheque.Barcode))
                            DoCommand(Commands.PrintBarCodeInCode128TypeC(orderCheque.Barcode));
                        DoCommand(Commands.PrintAndLineFeed);
                    }

                    // Only the receipt gets ё replaced with е; order texts are encoded as given.
                    DoCommand(ConvertString(PrepareString(receipt)));
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.CutsPaper);
                    DoCommand(Commands.Dispense);
                    WaitWhilePrinted(7000);

                    status = GetStatus(true);
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", ex.Message);
                    status = PrinterStatus.PrintError;
                }
            }
            return status;
        }

        /// <summary>
        /// Runs without the lock, pausing 300 ms after Initialize and 100 ms after each other
        /// write.
        /// </summary>
        protected override void PrintPart(string value)
        {
            DoCommand(Commands.Initialize, 300);
            DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                          ? Commands.SelectSmallPrintMode
                          : Commands.SelectNormalPrintMode);
            DoCommand(ConvertString(value));
            DoCommand(Commands.PrintAndLineFeed);
        }

        /// <summary>
        /// Polls PrintStatus about every 300 ms and returns as soon as a read comes back empty. Any
        /// non-empty reply keeps polling until maxTimeout, so a printer that always answers costs
        /// the full 7 s. Elapsed time is checked only at the loop top, so the wait can run one
        /// iteration past maxTimeout.
        /// </summary>
        private void WaitWhilePrinted(int maxTimeout)
        {
            var stopWatch = new Stopwatch();
            stopWatch.Start();
            while (stopWatch.ElapsedMilliseconds < maxTimeout)
            {
                WritePort(Commands.PrintStatus);
                System.Threading.Thread.Sleep(300);
                byte[] readBytes = ReadPort();
                //если терминал ничего не вернул (пустой массив байт), то это означает, что он не инициализирован
                if (readBytes.Length == 0) return;
            }
        }
    }
}
