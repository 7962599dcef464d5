/*
 * Drives a printer that prints cheques as text or as an image, and prints barcode slips. Each job
 * opens the port, checks the device, writes commands paced by DoCommand and closes the port in
 * finally. InitPrinter keeps _portParameters only when the identification reply is one of the
 * bytes in _vkpIdent. When it stays null, Print, PrintBarCodeCheques and GetStatus (unless
 * PrintWithoutAllowing is set) return NoHardware. _isOpenedPort tells GetStatus whether its caller
 * already holds the port open, so GetStatus opens and closes the port only for its own use. Print
 * and PrintBarCodeCheques run under one lock, wait through WaitWhilePrinted and report the paper
 * sensor result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.VKP80
{
    public class VKP80 : Printer, IBarCodePrinter
    {
        #region Поля

        /// <summary>
        /// True only while InitPrinter, Print or PrintBarCodeCheques hold the port open. Their
        /// finally blocks reset it to false.
        /// </summary>
        protected bool _isOpenedPort;
        /// <summary>
        /// Identification replies that InitPrinter accepts. A reply byte outside this set clears
        /// _portParameters.
        /// </summary>
        private readonly byte[] _vkpIdent;
        protected SerialPortParameters _portParameters;
        /// <summary>
        /// Given a value only by UpdatePaperWidth.
        /// </summary>
        protected sealed override int DotsPerLine { get; set; }
        /// <summary>
        /// Shared lock for Print and PrintBarCodeCheques, so two jobs never interleave their writes
        /// on the port.
        /// </summary>
        protected readonly object _printerOperations = new object();

        #endregion

        #region Конструкторы
        public VKP80()
        {
            // Besides the base class's port types, this printer also accepts parallel ports.
            _supportedPortTypes.Add(PortType.PARALLEL);

            _vkpIdent = new byte[] {0x5D, 0x5E, 0x95, 0xB9};
        }
        #endregion

        protected override void UpdatePaperWidth()
        {
            // Example: 57 mm paper with OffsetX 4 gives 424 dots and _offsetX (int)(7.5f * 4) =
            // 30. 80 mm paper gives 600 dots and no offset.
            DotsPerLine = Settings.PaperWidth == PaperWidth.Width_80 ? 600 : 424;
            _offsetX = Settings.PaperWidth == PaperWidth.Width_57 ? (int)(7.5f * Settings.OffsetX) : 0;
        }

        #region IProvider members

        public override PrintMode SupportedPrintModes
        {
            get { return PrintMode.Text | PrintMode.BarCode | PrintMode.Graphic; }
        }

        #endregion

        /// <summary>
        /// Действие команды
        /// </summary>
        private void DoCommand(byte[] data, int timeout = 1 * 100)
        {
            // The default pause is 100 ms. Callers pass 200 or 300 after commands that need
            // longer.
            WritePort(data);

            Thread.Sleep(timeout);
        }

        #region Printer members

        public override string GetPrinterName()
        {
            return "Custom VKP80";
        }

        public override PrinterStatus GetStatus()
        {
            // This check comes before the null check, so GetStatus reports Success even before any
            // initialization.
            if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

            if (_portParameters == null) return PrinterStatus.NoHardware;

            try
            {
                // When no caller holds the port, GetStatus opens it and sends Initialize itself.
                // It leaves _isOpenedPort false, so the finally block closes the port again.
                if (!_isOpenedPort)
                {
                    CreateOpenedPort(_portParameters);
                    DoCommand(Commands.Initialize);
                }

                DoCommand(Commands.FullStatus);

                var result = ReadPort();

                // A valid reply has exactly six bytes and starts with 0x10 0x0F. Anything else,
                // including an empty reply, counts as no hardware.
                if (result.Length != 6 || result[0] != 0x10 || result[1] != 0x0f)
                {
                    return PrinterStatus.NoHardware;
                }

                // Paper sensor
                if (result[2] != 0)
                {
                    // BitArray index 0 is the lowest bit. Example: 0x04 sets only arr[2], which
                    // logs a warning and continues, while 0x05 also sets arr[0] and returns
                    // NoPaper.
                    var arr = new BitArray(new[] {result[2]});

                    if (arr[0])
                    {
                        return PrinterStatus.NoPaper;
                    }
                    if (arr[2])
                    {
                        Logs.Printer.Warning("Бумага заканчивается", new object[0]);
                    }
                }

                // Bits in bytes 3 to 5 are only logged. None of them changes the returned status.
                if (result[3] != 0)
                {
                    var arr = new BitArray(new[] {result[3]});

                    if (arr[0] || arr[1])
                    {
                        Logs.Printer.Warning("Крышка открыта");
                    }
                    if (arr[2]) Logs.Printer.Warning("Ошибка мотора, возможно намотана бумага");
                    if (arr[3]) Logs.Printer.Warning("Ошибка затягивающего мотора");
                }

                if (result[4] != 0)
                {
                    var arr = new BitArray(new[] {result[4]});

                    if (arr[0]) Logs.Printer.Warning("Перегрета печатающая головка");
                    if (arr[1]) Logs.Printer.Warning("Ошибка порта");
                    if (arr[3]) Logs.Printer.Warning("Напряжение питания за пределамы нормы");
                    if (arr[5]) Logs.Printer.Warning("Ошибка принятия команды");
                    if (arr[6]) Logs.Printer.Warning("Застряла бумага");
                }

                if (result[5] != 0)
                {
                    var arr = new BitArray(new[] {result[5]});

                    if (arr[0]) Logs.Printer.Warning("Ошибка отрезчика");
                    if (arr[2]) Logs.Printer.Warning("Ошибка RAM");
                    if (arr[3]) Logs.Printer.Warning("Ошибка EEPROM");
                    if (arr[6]) Logs.Printer.Warning("Ошибка FLASH");
                }

                // Reaching here means the reply was well formed and bit 0 of byte 2 was clear.
                return PrinterStatus.Success;
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при печати. {0}", new object[] {e.ToString()});
                return PrinterStatus.PrintError;
            }
            finally
            {
                // A port opened by a caller stays open for that caller's remaining commands.
                if (!_isOpenedPort)
                    Dispose();
            }
        }

        private PrinterStatus GetPaperStatus()
        {
            DoCommand(Commands.PaperRollSensorStatus);
            var buffer = ReadPort();

            if (buffer.Length != 1) return PrinterStatus.NoHardware;

            // Bits 5 and 6 (mask 0x60) mean near end. Example: 0x72 & 0x60 = 0x60 gives
            // PaperNearEnd, while 0x12 gives Success.
            var result = (buffer[0] & 0x60) != 0 ? PrinterStatus.PaperNearEnd : PrinterStatus.Success;
            return result;
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        protected override PrinterStatus InitPrinter(string portName)
        {
            // The port name must be an existing file path. Otherwise the method returns without
            // logging or opening anything.
            if (!System.IO.File.Exists(portName)) return PrinterStatus.NoHardware;

            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", new object[] {GetPrinterName(), portName});

            PrinterStatus result;

            try
            {
                // Existing parameters are reused; they are created only when null, and any failure
                // below sets them back to null. The port is opened each time, as finally closes it.
                if (_portParameters == null)
                {
                    _portParameters = new SerialPortParameters(portName, _portSpeed);
                }
                CreateOpenedPort(_portParameters);

                // Setting this flag lets the GetStatus call below reuse the open port instead of
                // opening its own.
                _isOpenedPort = true;

                // This returns after the port has been opened, and the finally block closes it.
                if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

                DoCommand(Commands.Initialize);
                // Waits 200 ms so that the identification reply is available for the read below.
                DoCommand(Commands.TransmitPrinterId, 2 * 100);

                var buf = ReadPort();

                if (buf.Length != 1)
                {
                    _portParameters = null;
                    Logs.Printer.Warning("Неудовлетворительный ответ {0} байтов", new object[] {buf.Length});
                    return PrinterStatus.NoHardware;
                }

                // Both rejections clear _portParameters, so later Print and GetStatus calls report
                // NoHardware until a successful initialization.
                if (!_vkpIdent.Contains(buf[0]))
                {
                    _portParameters = null;
                    Logs.Printer.Warning("Неудовлетворительный ответ, 1-й байт {0}", new object[] {buf[0]});
                    return PrinterStatus.NoHardware;
                }

                // The initialization result is the device status read on the same open port.
                result = GetStatus();
            }
            catch (Exception ex)
            {
                _portParameters = null;
                Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", new object[] {ex.ToString()});
                result = PrinterStatus.InitError;
            }
            finally
            {
                // The port is always closed after initialization; each job opens it again.
                Dispose();
                _isOpenedPort = false;
            }

            return result;
        }

        protected static string PrepareString(string msg)
        {
            // Only lowercase ё is replaced; uppercase Ё passes through unchanged.
            return msg.Replace('ё', 'е');
        }

        protected virtual void TextMode(string msg)
        {
            msg = PrepareString(msg);

            // Text mode always selects the small print mode, whatever Settings.FontSizeForTextMode
            // is. It ends with a line feed, a cut and a dispense.
            DoCommand(Commands.Ejection);
            DoCommand(Commands.SelectSmallPrintMode);
            DoCommand(Commands.CPI);
            DoCommand(ConvertString(msg));
            DoCommand(Commands.PrintAndLineFeed);
            DoCommand(Commands.CutsPaper);
            DoCommand(Commands.Dispense);
        }

        protected void GraphicMode(Terminal.Entities.Cheque cheque)
        {
            Logs.Printer.Info("Графічний друк");
            
            var bmp = PrintTextToBmp(cheque.Text, cheque.Image, 1);
            
            Logs.Printer.Debug("створили картинку");
            // The rendered cheque is written to Cheque.png in the current directory before it is
            // printed.
            bmp.Save("Cheque.png");
            PrintImageToPaperByGamWay(bmp);
            bmp.Dispose();
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            // This check runs outside the lock and before the port is opened.
            if (_portParameters == null) return PrinterStatus.NoHardware;

            var result = PrinterStatus.NoPaper;

            lock (_printerOperations)
            {
                try
                {
                    CreateOpenedPort(_portParameters);
                    _isOpenedPort = true;

                    // The buffer is cleared before Initialize, which gets a 300 ms pause.
                    DoCommand(Commands.ClearBuffer);
                    DoCommand(Commands.Initialize, 3 * 100);

                    if (!Settings.PrintWithoutAllowing)
                    {
                        result = GetStatus();

                        // An early return here still closes the port in finally but skips the 2 s
                        // pause after the lock.
                        if (result != PrinterStatus.Success && result != PrinterStatus.PaperNearEnd) return result;
                    }

                    // A cheque with an image is always printed graphically; otherwise
                    // Settings.PrintMode decides.
                    if (Settings.PrintMode == PrintMode.Graphic || cheque.Image != null)
                        GraphicMode(cheque);
                    else
                        TextMode(cheque.Text);

					// Polls the printer for up to 6 s. A timeout or read failure is only logged,
					// and the job continues.
					WaitWhilePrinted(6 * 1000);

                    Logs.Printer.Debug("дочекались завершення друку");

                    // With PrintWithoutAllowing set, this is the only status check, so the initial
                    // NoPaper value is always overwritten.
                    result = GetPaperStatus();
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", new object[] { ex.ToString() });
                    result = PrinterStatus.PrintError;
                }
                finally
                {
                    Dispose();
                    _isOpenedPort = false;
                }
            }

			// Runs after errors as well, but not after either early return.
			Thread.Sleep(2 * 1000);
			return result;
        }

        protected override void PrintBarCode(string value)
        {
        }

        #endregion

        #region IBarCodePrinter members

		public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            PrinterStatus result;

            lock (_printerOperations)
            {
                try
                {
                    // Returning here still runs the finally block, which calls Dispose and clears
                    // _isOpenedPort.
                    if (_portParameters == null) return PrinterStatus.NoHardware;

                    CreateOpenedPort(_portParameters);
                    _isOpenedPort = true;

                    DoCommand(Commands.Initialize);

                    // _isOpenedPort is already true, so GetStatus uses this open port and leaves
                    // it open.
                    var status = GetStatus();
                    if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
                        return status;

                    DoCommand(Commands.Ejection);
                    DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                                  ? Commands.SelectSmallPrintMode
                                  : Commands.SelectNormalPrintMode);
                    DoCommand(Commands.HRIFontTypeA);
                    DoCommand(Commands.SetBarCodeHeight(barCodeHeight));
                    // Barcodes printed by this method carry no human-readable text.
                    DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.NoPrint));
                    DoCommand(Commands.SetBarCodeWidth(barCodeWidth));

                    foreach (var orderCheque in orderCheques)
                    {
                        DoCommand(ConvertString(orderCheque.Text));
                        DoCommand(Commands.PrintAndLineFeed);
                        if (!string.IsNullOrEmpty(orderCheque.Barcode))
                            DoCommand(Commands.PrintBarCodeInCode128TypeC(orderCheque.Barcode));
                        DoCommand(Commands.PrintAndLineFeed);
                    }

                    // Only the receipt has ё replaced; the slip texts above are converted as they
                    // are.
                    DoCommand(ConvertString(PrepareString(receipt)));
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.CutsPaper);
                    DoCommand(Commands.Dispense);

                    WaitWhilePrinted(2 * 1000);

                    result = GetPaperStatus();
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the full exception text.
                    Logs.Printer.Warning("Ошибка при печати. {0}", new object[] { ex.Message });
                    result = PrinterStatus.PrintError;
                }
                finally
                {
                    Dispose();
                    _isOpenedPort = false;
                }
            }

            return result;
        }

        protected override void PrintPart(string value)
        {
            // Opens no port itself; it only writes through DoCommand to the port that is currently
            // open.
            DoCommand(Commands.Initialize, 3 * 100);
            DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                          ? Commands.SelectSmallPrintMode
                          : Commands.SelectNormalPrintMode);
            DoCommand(ConvertString(value));
            DoCommand(Commands.PrintAndLineFeed);
        }

        #endregion

        /// <summary>
        /// Polls print status until bit 2 of the reply's first byte clears or maxTimeout
        /// milliseconds pass. Each poll takes about 600 ms, so 6000 allows about ten polls.
        /// </summary>
        private void WaitWhilePrinted(int maxTimeout)
        {
            try
            {
                WritePort(Commands.PrintStatus);
                Thread.Sleep(1 * 100);
                var buf = ReadPort();
                Logs.Printer.Debug(Extentions.ToHexString(buf, 0, 0));

                var dt = DateTime.Now;
                while ((buf[0] & 4) != 0 && (DateTime.Now - dt).TotalMilliseconds < maxTimeout)
                {
                    WritePort(Commands.PrintStatus);
                    Thread.Sleep(5 * 100);
                    buf = ReadPort();
                    Thread.Sleep(1 * 100);
                }
            }
            catch (Exception ex)
            {
                // Exceptions are only logged, including the index error when the reply is empty.
                // The caller goes on to its paper check either way.
                Logs.Printer.Warning(ex.ToString());
            }
        }
    }
}
