/*
 * Drives a receipt printer over a serial port by writing command byte arrays from Commands,
 * pausing after each one, and reading status replies. InitPrinter, Print, PrintBarCode and
 * PrintBarCodeCheques open the port when _isOpenedPort is false and run their command sequence. In
 * a finally block they clear the flag and call Dispose, so the port stays open for one operation
 * only. _portParameters is set only by InitPrinter, so the other entry points do nothing, or
 * return UnexpectedError, until it has run. GetStatus decodes a six-byte status reply, and
 * WaitWhilePrinted polls until the printer reports that printing is done.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.TG2480
{
    public class TG2480 : Printer, IBarCodePrinter
    {
        /// <summary>
        /// Lock that serialises the port command sequences of one instance, so two operations never
        /// interleave their bytes.
        /// </summary>
        private readonly object _printerOperations = new object();

        /// <summary>
        /// Built once by InitPrinter from the port name and _portSpeed; every later operation
        /// reopens the port from these parameters.
        /// </summary>
        private SerialPortParameters _portParameters;
        /// <summary>
        /// True while an operation holds the port open. GetStatus reads it to decide whether it
        /// must close a port it opened itself.
        /// </summary>
        private bool _isOpenedPort;

        public TG2480()
        {
            _supportedPortTypes.Add(PortType.Com);
        }

        protected override void UpdatePaperWidth()
        {
            // 80 mm paper gives 600 dots per line; any other width gives 424.
            DotsPerLine = Settings.PaperWidth == PaperWidth.EightyMm ? 600 : 424;

            // The horizontal offset applies only to 58 mm paper and is scaled by 7.5, so OffsetX 4
            // becomes 30. Other widths get 0.
            _offsetX = Settings.PaperWidth == PaperWidth.FiftyEightMm ? (int) (7.5f * Settings.OffsetX) : 0;
        }

        public override PrintMode SupportedPrintModes => PrintMode.Text | PrintMode.Bitmap;

        /// <summary>
        /// Writes without a pause; it is used only as the last command of a sequence, where a wait
        /// follows anyway.
        /// </summary>
        private void DoCommand(byte[] data)
        {
            WritePort(data);
        }

        /// <summary>
        /// The sleep gives the printer time to process the command before the next write or before
        /// a reply is read.
        /// </summary>
        private void DoCommand(byte[] data, int timeout)
        {
            WritePort(data);
            Thread.Sleep(timeout);
        }

        public override PrinterStatus GetStatus()
        {
            if (_portParameters == null) return PrinterStatus.UnexpectedError;
            try
            {
                // Opens the port without setting the flag. The finally block therefore closes it
                // only when this call opened it; when Print calls this method, the flag is true
                // and the port stays open.
                if (!_isOpenedPort) CreateOpenedPort(_portParameters);
                DoCommand(Commands.OffLineStatusTransmission, 200);
                var data = ReadPort();
                // Anything other than six bytes starting 0x10, 0x0F is reported as NoHardware.
                if (data.Length != 6 || data[0] != 0x10 || data[1] != 0x0f) return PrinterStatus.NoHardware;

                if (data[2] != 0)
                {
                    // A BitArray built from a byte array puts the least significant bit at index
                    // 0. For example, data[2]=0x05 sets bits[0], so NoPaper is returned before bit
                    // 2 is looked at.
                    var bits = new BitArray(new[] {data[2]});
                    if (bits[0]) return PrinterStatus.NoPaper;
                    if (bits[2]) Logs.Printer.Warning("Бумага заканчивается");
                }

                if (data[3] != 0)
                {
                    // Only bit 2 of the fourth byte ends the check, with PaperJamed; bits 0, 1 and
                    // 3 are only logged.
                    var bits = new BitArray(new[] {data[3]});

                    if (bits[0]) Logs.Printer.Warning("Ошибка печатающей головки");
                    if (bits[1]) Logs.Printer.Warning("Крышка открыта");
                    if (bits[2])
                    {
                        Logs.Printer.Warning("Зажована бумага");
                        return PrinterStatus.PaperJamed;
                    }
                    if (bits[3]) Logs.Printer.Warning("Ошибка мотора, возможно намотана бумага");
                }

                // The fifth and sixth bytes only produce warnings and never change the returned
                // status.
                if (data[4] != 0)
                {
                    var bits = new BitArray(new[] {data[4]});

                    if (bits[0]) Logs.Printer.Warning("Перегрета печатающая головка");
                    if (bits[1]) Logs.Printer.Warning("Нерегулярный выброс");
                    if (bits[3]) Logs.Printer.Warning("Напряжение питания за пределамы нормы");
                }

                if (data[5] != 0)
                {
                    var bits = new BitArray(new[] {data[5]});

                    if (bits[0]) Logs.Printer.Warning("Ошибка отрезчика");
                    if (bits[2]) Logs.Printer.Warning("Ошибка RAM");
                    if (bits[3]) Logs.Printer.Warning("Ошибка EEPROM");
                }
            }
            catch (Exception e)
            {
                // The exception is rethrown after being printed, so callers such as InitPrinter
                // and Print turn it into InitError or PrintError; the finally block still runs
                // first.
                Console.WriteLine(e);
                throw;
            }
            finally
            {
                if (!_isOpenedPort) Dispose();
            }

            // Reached when no byte forced an early return, even if warnings were logged.
            return PrinterStatus.Success;
        }

        /// <summary>
        /// Opens the port, clears the print buffer and initializes the printer, then reports
        /// GetStatus. Parameters are created only when none exist, so a later call with another
        /// port name keeps the first parameters.
        /// </summary>
        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);
            PrinterStatus status;
            lock (_printerOperations)
            {
                try
                {
                    if (_portParameters == null)
                        _portParameters = new SerialPortParameters(portName, _portSpeed);
                    if (!_isOpenedPort)
                    {
                        CreateOpenedPort(_portParameters);
                        // Setting the flag stops the nested GetStatus from closing the port in the
                        // middle of the sequence.
                        _isOpenedPort = true;
                    }
                    // Skips the commands and the status check; the finally block still closes the
                    // port.
                    if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;
                    DoCommand(Commands.ClearPrintDataBuffer, 100);
                    DoCommand(Commands.Initialize, 100);
                    status = GetStatus();
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", ex.ToString());
                    status = PrinterStatus.InitError;
                }
                finally
                {
                    // The port is closed after every initialization; later operations reopen it
                    // from _portParameters.
                    _isOpenedPort = false;
                    Dispose();
                }
            }

            return status;
        }

        private static string PrepareString(string msg)
        {
            // Only lowercase ё is replaced; uppercase Ё passes through unchanged.
            return msg.Replace('ё', 'е');
        }

        /// <summary>
        /// Checks the status first, unless PrintWithoutAllowing is set, and then prints in graphic
        /// or text mode. It waits up to 7 s for the printer to finish and always closes the port
        /// afterwards.
        /// </summary>
        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            if (_portParameters == null) return PrinterStatus.UnexpectedError;
            PrinterStatus status;
            lock (_printerOperations)
            {
                try
                {
                    if (!_isOpenedPort)
                    {
                        CreateOpenedPort(_portParameters);
                        _isOpenedPort = true;
                    }
                    DoCommand(Commands.ClearPrintDataBuffer, 100);
                    DoCommand(Commands.Initialize, 300);
                    if (!Settings.PrintWithoutAllowing)
                    {
                        status = GetStatus();
                        Logs.Printer.Info("Статус принтера перед печатью {0}", status);
                        // A return here still runs the finally block, so the port is closed.
                        if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd) return status;
                    }
                    else
                        status = PrinterStatus.Success;

                    // A cheque that carries an image is printed as a bitmap even when the
                    // configured mode is text.
                    if (Settings.PrintMode == PrintMode.Bitmap || cheque.Image != null)
                        GraphicMode(cheque);
                    else
                        TextMode(cheque.Text);

                    Thread.Sleep(100);
                    // Polls for up to 7000 ms. A timeout does not change the status, which stays
                    // Success.
                    WaitWhilePrinted(7000);
                    Logs.Printer.Debug("завершили друк");
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0} \nтрассировка стека {1}", ex.Message,
                        ex.StackTrace);
                    // Overwrites the earlier status, so any exception during output reports
                    // PrintError.
                    status = PrinterStatus.PrintError;
                }
                finally
                {
                    _isOpenedPort = false;
                    Dispose();
                }
            }

            Logs.Printer.Info("Статус принтера {0}", status);
            return status;
        }

        /// <summary>
        /// Sets spacing, character size, print mode and motion units, then prints the text and
        /// cuts. Each step waits 100 ms, except the cut.
        /// </summary>
        private void TextMode(string cheque)
        {
            cheque = PrepareString(cheque);
            DoCommand(Commands.Ejection, 100);
            DoCommand(Commands.LineSpacing, 100);
            DoCommand(Commands.MinCharSize, 100);
            DoCommand(Commands.SelectSmallPrintMode, 100);
            DoCommand(Commands.MotionUnits, 100);
            // The trailing newline makes the last text line print before the extra line feed.
            DoCommand(ConvertString(cheque + "\n"), 100);
            DoCommand(Commands.PrintAndLineFeed, 100);
            DoCommand(Commands.CutsPaper);
        }

        private void GraphicMode(Terminal.Entities.Cheque cheque)
        {
            Logs.Printer.Info("Графічний друк");
            // The base class renders the cheque text and optional image into one bitmap.
            var bitmap = PrintTextToBmp(cheque.Text, cheque.Image, 20);
            Logs.Printer.Debug("створили картинку");
            // Saves a copy to Cheque.png in the current working directory, replacing the previous
            // file on each graphic print.
            bitmap.Save("Cheque.png");
            PrintImageToPaperByGamWay(bitmap);
            // The bitmap is released only after it has been sent to the printer.
            bitmap.Dispose();
        }

        /// <summary>
        /// Prints a single Code 128 barcode without a status check. Exceptions propagate to the
        /// caller, but the finally block still closes the port.
        /// </summary>
        protected override void PrintBarCode(string value)
        {
            if (_portParameters == null) return;
            try
            {
                if (!_isOpenedPort)
                {
                    CreateOpenedPort(_portParameters);
                    _isOpenedPort = true;
                }
                lock (_printerOperations)
                {
                    DoCommand(Commands.Initialize, 300);
                    DoCommand(
                        Settings.FontSizeForTextMode == FontSize.Small
                            ? Commands.SelectSmallPrintMode
                            : Commands.SelectNormalPrintMode, 100);
                    DoCommand(Commands.HRIFontTypeA, 100);
                    // Height 25 with the readable text below the bars and module width 2; the
                    // barcode then gets a 1000 ms pause to finish.
                    DoCommand(Commands.SetBarCodeHeight(25), 100);
                    DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow), 100);
                    DoCommand(Commands.SetBarCodeWidth(2), 100);
                    DoCommand(Commands.PrintBarCodeInCode128TypeC(value), 1000);
                }
            }
            finally
            {
                _isOpenedPort = false;
                Dispose();
            }
        }

        /// <summary>
        /// Prints a list of order cheques, each with an optional barcode and the readable barcode
        /// text hidden, then the receipt, then a cut and a dispense. The final status comes from a
        /// fresh GetStatus. The port is opened outside the try, so a failure to open propagates
        /// instead of becoming PrintError.
        /// </summary>
        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            if (_portParameters == null) return PrinterStatus.UnexpectedError;
            if (!_isOpenedPort)
            {
                CreateOpenedPort(_portParameters);
                _isOpenedPort = true;
            }
            PrinterStatus printerSataus;
            lock (_printerOperations)
            {
                try
                {
                    DoCommand(Commands.Initialize, 300);
                    var currentStatus = GetStatus();
                    // An early return still passes through the finally block, which closes the
                    // port.
                    if (currentStatus != PrinterStatus.Success && currentStatus != PrinterStatus.PaperNearEnd)
                    {
                        return currentStatus;
                    }
                    DoCommand(Commands.Ejection, 100);
                    DoCommand(
                        Settings.FontSizeForTextMode == FontSize.Small
                            ? Commands.SelectSmallPrintMode
                            : Commands.SelectNormalPrintMode, 100);
                    DoCommand(Commands.HRIFontTypeA, 100);
                    DoCommand(Commands.SetBarCodeHeight(barCodeHeight), 100);
                    DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.NoPrint), 100);
                    DoCommand(Commands.SetBarCodeWidth(barCodeWidth), 100);
                    foreach (var cheque in orderCheques)
                    {
                        // Cheque text is sent as is; only the receipt goes through PrepareString.
                        DoCommand(ConvertString(cheque.Text), 100);
                        DoCommand(Commands.PrintAndLineFeed, 100);
                        // Cheques without a barcode still get both line feeds, so every cheque is
                        // separated by the same spacing.
                        if (!string.IsNullOrEmpty(cheque.Barcode))
                            DoCommand(Commands.PrintBarCodeInCode128TypeC(cheque.Barcode), 100);
                        DoCommand(Commands.PrintAndLineFeed, 100);
                    }
                    DoCommand(ConvertString(PrepareString(receipt)), 100);
                    DoCommand(Commands.PrintAndLineFeed, 100);
                    // The cut and dispense are followed by a wait of up to 7 s and a 100 ms pause
                    // before the last status query.
                    DoCommand(Commands.CutsPaper, 100);
                    DoCommand(Commands.Dispense);
                    WaitWhilePrinted(7000);
                    Thread.Sleep(100);
                    printerSataus = GetStatus();
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", ex.Message);
                    printerSataus = PrinterStatus.PrintError;
                }
                finally
                {
                    _isOpenedPort = false;
                    Dispose();
                }
            }
            return printerSataus;
        }

        /// <summary>
        /// Polls PrintStatus about every 600 ms until the reply is the single byte 0x12, the reply
        /// is empty or null, or maxTimeout passes. With 7000 ms the loop runs about twelve times at
        /// most, and it returns without error in every case.
        /// </summary>
        private void WaitWhilePrinted(int maxTimeout)
        {
            var watcher = new Stopwatch();
            watcher.Start();
            while (watcher.ElapsedMilliseconds < maxTimeout)
            {
                WritePort(Commands.PrintStatus);
                Thread.Sleep(500);
                var answer = ReadPort();
                Thread.Sleep(100);
                if (answer != null && answer.Length != 0)
                {
                    if (answer.Length == 1 && answer[0] == 0x12) return;
                }
                else
                {
                    // No reply at all also ends the wait immediately.
                    return;
                }
            }
        }

        public override string GetPrinterName()
        {
            return "Custom TG2480";
        }
    }
}
