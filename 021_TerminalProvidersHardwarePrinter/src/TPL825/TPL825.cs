/*
 * Drives another receipt printer over a serial port. Unlike TG2480, the port is opened once in
 * InitPrinter and then kept open; _initialized marks this and is cleared on any failure, so the
 * next InitPrinter rebuilds and reopens the port. Status comes from two queries: GetStatus(bool)
 * checks the offline status byte and then delegates to GetPaperStatus, which reads the paper roll
 * sensor. Port names containing "/dev/usb/lp" skip both queries and report Success. Command
 * sequences hold _printerOperations, except PrintPart.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.TPL825
{
    public class TPL825 : Printer, IBarCodePrinter
    {
        private readonly object _printerOperations = new object();
        /// <summary>
        /// Set once the port has been opened, and cleared when initialization fails, so that
        /// InitPrinter reopens the port.
        /// </summary>
        private bool _initialized;
        private SerialPortParameters _portParameters;
        /// <summary>
        /// Default pause after each command and before reading a reply.
        /// </summary>
        private const int CommandExecutionTimeout = 100;
        /// <summary>
        /// Used both as the wait limit in PrintBarCodeCheques and as the pause after Print.
        /// </summary>
        private const int PrintWaitingTimeout = 2000;

        public TPL825()
        {
            _supportedPortTypes.Add(PortType.Com);
        }

        public override PrintMode SupportedPrintModes => PrintMode.Text;

        private void DoCommand(byte[] data)
        {
            WritePort(data);
            Thread.Sleep(CommandExecutionTimeout);
        }

        private void DoCommand(byte[] data, int timeout)
        {
            WritePort(data);
            Thread.Sleep(timeout);
        }

        /// <summary>
        /// Maps the roll sensor byte to a status by padding its binary form to 8 characters, so
        /// character k is bit 7-k. Example: 0x05 ("00000101") gives Success, 0x04 gives
        /// PaperNearEnd (bit 0 clear) and 0x01 gives NoPaper (bit 2 clear).
        /// </summary>
        private PrinterStatus GetPaperStatus(bool print)
        {
            if (Port.Contains("/dev/usb/lp")) return PrinterStatus.Success;
            WritePort(Commands.PaperRollSensorStatus);
            Thread.Sleep(CommandExecutionTimeout);
            var roolSensorStatus = ReadPort();
            // Any reply that is not exactly one byte is reported as NoHardware.
            if (roolSensorStatus.Length != 1) return PrinterStatus.NoHardware;
            var status1 = Convert.ToString(roolSensorStatus[0], 2).PadLeft(8, '0');
            var status2 = roolSensorStatus.Length > 1
                ? Convert.ToString(roolSensorStatus[1], 2).PadLeft(8, '0')
                : "00000000";
            // NoPaper is checked before PaperNearEnd, so a byte with bits 0 and 2 both clear
            // reports NoPaper.
            if (status1[5] == '0') return PrinterStatus.NoPaper;
            if (status1[7] == '0') return PrinterStatus.PaperNearEnd;
            if (status2[6] == '1') return PrinterStatus.PrintError;
            if (status1[2] == '1') return PrinterStatus.PrintError;
            return PrinterStatus.Success;
        }

        public override string GetPrinterName()
        {
            return "Custom TPL82.5";
        }

        /// <summary>
        /// Returns Success with no port traffic when PrintWithoutAllowing is set. Otherwise it
        /// reads only the paper sensor, not the offline status, and maps any exception to
        /// UnexpectedError.
        /// </summary>
        public override PrinterStatus GetStatus()
        {
            if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;
            PrinterStatus status;
            lock (_printerOperations)
            {
                try
                {
                    status = GetPaperStatus(false);
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при получении статуса. {0}",
                        ex.Message);
                    status = PrinterStatus.UnexpectedError;
                }
            }

            return status;
        }

        /// <summary>
        /// In the offline byte, 0x20 means NoPaper. 0x40 means InitError during initialization or
        /// PrintError when print is true. For example, 0x60 reports NoPaper because that bit is
        /// checked first. A byte with neither bit falls through to the paper sensor check.
        /// </summary>
        private PrinterStatus GetStatus(bool print)
        {
            if (Port.Contains("/dev/usb/lp")) return PrinterStatus.Success;
            WritePort(Commands.OffLineStatusTransmission);
            Thread.Sleep(CommandExecutionTimeout);
            var data = ReadPort();
            if (data.Length != 1) return PrinterStatus.NoHardware;
            if ((data[0] & 0x20) != 0) return PrinterStatus.NoPaper;
            if ((data[0] & 0x40) != 0)
            {
                if (!print) return PrinterStatus.InitError;
                return PrinterStatus.PrintError;
            }
            var result = GetPaperStatus(print);
            return result;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);
            PrinterStatus status;
            lock (_printerOperations)
            {
                try
                {
                    // The port is created and opened only on the first call, or after a failure
                    // has cleared the flag.
                    if (!_initialized)
                    {
                        _portParameters = new SerialPortParameters(portName, _portSpeed, 300);
                        CreateOpenedPort(_portParameters);
                        _initialized = true;
                    }

                    // Returns Success without the identity check; the port stays open for later
                    // operations.
                    if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;
                    WritePort(Commands.Initialize);
                    Thread.Sleep(200);
                    // The printer must answer its ID request with exactly one byte equal to 'r'.
                    // Any other answer marks it as missing.
                    WritePort(Commands.TransmitPrinterId);
                    Thread.Sleep(CommandExecutionTimeout);
                    var data = ReadPort();
                    if (data.Length != 1)
                    {
                        // Clearing the flag makes the next InitPrinter create new parameters and
                        // reopen the port.
                        _initialized = false;
                        return PrinterStatus.NoHardware;
                    }
                    if (data[0] != Convert.ToByte('r'))
                    {
                        _initialized = false;
                        return PrinterStatus.NoHardware;
                    }
                    status = GetStatus(false);
                }
                catch (Exception ex)
                {
                    _initialized = false;
                    Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", ex.ToString());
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
        /// Checks the full status unless the port is a /dev/usb/lp device or PrintWithoutAllowing
        /// is set. It then prints the text in small mode, cuts, dispenses, ejects, and waits up to
        /// 20 s. The paper sensor gives the final status.
        /// </summary>
        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            var status = PrinterStatus.Success;
            lock (_printerOperations)
            {
                try
                {
                    if (!Port.Contains("/dev/usb/lp"))
                    {
                        if (!Settings.PrintWithoutAllowing)
                        {
                            WritePort(Commands.Initialize);
                            Thread.Sleep(300);
                            var printerStatus = GetStatus(true);
                            if (printerStatus != PrinterStatus.Success &&
                                printerStatus != PrinterStatus.PaperNearEnd)
                            {
                                // Returning here releases the lock and also skips the 2 s pause at
                                // the end.
                                return printerStatus;
                            }
                        }
                    }

                    // The change stays in Settings, so later PrintBarCode and PrintPart calls also
                    // select small print mode.
                    Settings.FontSizeForTextMode = FontSize.Small;
                    // The caller's cheque object is changed in place.
                    cheque.Text = PrepareString(cheque.Text);
                    Thread.Sleep(CommandExecutionTimeout);
                    WritePort(Commands.SelectSmallPrintMode);
                    Thread.Sleep(CommandExecutionTimeout);
                    // Four CRLF pairs feed blank lines after the text before the cut.
                    WritePort(ConvertString(cheque.Text + "\r\n\r\n\r\n\r\n"));
                    Thread.Sleep(500);
                    WritePort(Commands.PrintAndLineFeed);
                    Thread.Sleep(200);
                    WritePort(Commands.CutsPaper);
                    Thread.Sleep(CommandExecutionTimeout);
                    WritePort(Commands.Dispense);
                    Thread.Sleep(CommandExecutionTimeout);
                    WritePort(Commands.Ejection);
                    WaitWhilePrinted(20000);

                    // The result comes from the paper sensor, so PaperNearEnd can be reported
                    // after a successful print.
                    if (!Settings.PrintWithoutAllowing)
                        status = GetPaperStatus(true);
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", ex.Message);
                    status = PrinterStatus.UnexpectedError;
                }
            }

            // The 2 s pause runs after the lock is released, on every path that reaches here,
            // including after an exception.
            Thread.Sleep(PrintWaitingTimeout);
            return status;
        }

        /// <summary>
        /// Prints a single barcode with the readable text below and no status check. Exceptions are
        /// not caught here.
        /// </summary>
        protected override void PrintBarCode(string value)
        {
            lock (_printerOperations)
            {
                DoCommand(Commands.Initialize, 300);
                DoCommand(
                    Settings.FontSizeForTextMode == FontSize.Small
                        ? Commands.SelectSmallPrintMode
                        : Commands.SelectNormalPrintMode);
                DoCommand(Commands.HRIFontTypeA);
                DoCommand(Commands.SetBarCodeHeight(25));
                DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
                DoCommand(Commands.SetBarCodeWidth(2));
                DoCommand(Commands.PrintBarCodeInCode128TypeC(value), 1000);
            }
        }

        /// <summary>
        /// Same sequence as the TG2480 version, but it uses the port left open by InitPrinter and
        /// the default 100 ms pause after each command. It waits only up to 2000 ms for printing to
        /// finish.
        /// </summary>
        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth,
            byte barCodeHeight)
        {
            PrinterStatus printerSataus;
            lock (_printerOperations)
            {
                try
                {
                    DoCommand(Commands.Initialize, 300);
                    var currentStatus = GetStatus(true);
                    if (currentStatus != PrinterStatus.Success && currentStatus != PrinterStatus.PaperNearEnd)
                    {
                        // The lock is released on return; the port stays open.
                        return currentStatus;
                    }

                    DoCommand(Commands.Ejection);
                    DoCommand(
                        Settings.FontSizeForTextMode == FontSize.Small
                            ? Commands.SelectSmallPrintMode
                            : Commands.SelectNormalPrintMode);
                    DoCommand(Commands.HRIFontTypeA);
                    DoCommand(Commands.SetBarCodeHeight(barCodeHeight));
                    DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.NoPrint));
                    DoCommand(Commands.SetBarCodeWidth(barCodeWidth));
                    foreach (var cheque in orderCheques)
                    {
                        DoCommand(ConvertString(cheque.Text));
                        DoCommand(Commands.PrintAndLineFeed);
                        if (!string.IsNullOrEmpty(cheque.Barcode))
                            DoCommand(Commands.PrintBarCodeInCode128TypeC(cheque.Barcode));
                        DoCommand(Commands.PrintAndLineFeed);
                    }

                    DoCommand(ConvertString(PrepareString(receipt)));
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.CutsPaper);
                    DoCommand(Commands.Dispense);
                    WaitWhilePrinted(PrintWaitingTimeout);
                    Thread.Sleep(CommandExecutionTimeout);
                    // The final result comes from the paper sensor only.
                    printerSataus = GetPaperStatus(true);
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", ex.Message);
                    printerSataus = PrinterStatus.PrintError;
                }
            }

            return printerSataus;
        }

        /// <summary>
        /// Runs without the lock and without a status check. Each part re-initializes the printer
        /// and selects the print mode again before its text.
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
        /// Polls PrintStatus while bit 0x04 of the first reply byte is set, until maxTimeout
        /// passes. For example, 0x04 keeps waiting and 0x00 stops. Any exception, including one
        /// from reading data[0] of an empty reply, ends the wait silently.
        /// </summary>
        private void WaitWhilePrinted(int maxTimeout)
        {
            try
            {
                WritePort(Commands.PrintStatus);
                Thread.Sleep(CommandExecutionTimeout);
                var data = ReadPort();
                Logs.Printer.Debug(data.ToHexString(0, 0));
                var startTime = DateTime.Now;
                while ((data[0] & 0x04) != 0 && (DateTime.Now - startTime).TotalMilliseconds < maxTimeout)
                {
                    WritePort(Commands.PrintStatus);
                    Thread.Sleep(CommandExecutionTimeout);
                    data = ReadPort();
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
