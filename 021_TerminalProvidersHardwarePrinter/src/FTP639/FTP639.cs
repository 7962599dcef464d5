/*
 * Drives a serial-port receipt printer by writing the byte sequences from Commands through the
 * base Printer's WritePort and ReadPort, and sleeping after each write, since replies are read
 * after fixed delays rather than awaited. GetStatus, Print, PrintBarCode and PrintBarCodeCheques
 * hold the _printerOperations lock for their whole command sequence; GetPaperStatus and
 * GetStatus(bool) run inside those locks. The _initialized flag is shared state: InitPrinter opens
 * the port only while it is false, and a status read whose reply is not exactly one byte clears
 * it, so the next InitPrinter recreates the port. When Settings.PrintWithoutAllowing is set,
 * status queries are skipped and reported as Success.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.FTP639
{
    /// <summary>
    /// Матричный принтер Fujitsu FTP639
    /// </summary>
    public class FTP639 : Printer, IBarCodePrinter
    {
        #region Внутренние поля

        /// <summary>
        /// Объект для синхронизации работы с принтером
        /// </summary>
        private readonly object _printerOperations = new object();

        /// <summary>
        /// Инициализирован ли принтер
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// Параметры порта принтера
        /// </summary>
        private SerialPortParameters _portParameters;

        #endregion

        /// <summary>
        /// Adds the COM port type to the inherited _supportedPortTypes list; InitPrinter later
        /// opens the port with SerialPortParameters.
        /// </summary>
        public FTP639()
        {
            _supportedPortTypes.Add(PortType.Com);
        }

        /// <summary>
        /// Отправить команду принтеру
        /// </summary>
        /// <param name="data">Данные</param>
        private void DoCommand(byte[] data)
        {
            // Used for commands that produce no reply; the fixed 100 ms pause keeps the next write
            // from arriving before this one is handled.
            WritePort(data);
            // Ждем выполнения команды
            Thread.Sleep(CommandExecutionTimeout);
        }

        /// <summary>
        /// Отправить команду принтеру
        /// </summary>
        /// <param name="data">Данные</param>
        /// <param name="timeout">Время ожидания после выполнения команды</param>
        private void DoCommand(byte[] data, int timeout)
        {
            WritePort(data);
            // Ждем выполнения команды
            Thread.Sleep(timeout);
        }


        /// <summary>
        /// Запрос статуса бумаги
        /// </summary>
        /// <returns>Статус бумаги</returns>
        private PrinterStatus GetPaperStatus()
        {
            // No query is sent in this mode, so the result is Success without touching the port.
            if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;
            WritePort(Commands.PaperRollSensorStatus);
            Thread.Sleep(CommandExecutionTimeout);
            var buffer = ReadPort();

            // Exactly one status byte is expected; no reply within the pause, or extra bytes,
            // counts as missing hardware, and clearing _initialized makes the next InitPrinter
            // recreate the port.
            if (buffer.Length != 1)
            {
                _initialized = false;
                return PrinterStatus.NoHardware;
            }

            // Only the exact value 0x83 means no paper; every other single byte is reported as
            // Success.
            if (buffer[0] == 0x83) // бумага отсутствует
                return PrinterStatus.NoPaper;
            return PrinterStatus.Success;
        }

        public override string GetPrinterName()
        {
            return "Fujitsu FTP639";
        }

        /// <summary>
        /// Получить статус принтера
        /// </summary>
        /// <returns>Состояние принтера</returns>
        public override PrinterStatus GetStatus()
        {
            if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

            PrinterStatus status;
            // The query and its reply stay inside the lock so a print sequence cannot consume this
            // reply or insert bytes between write and read.
            lock (_printerOperations)
            {
                try
                {
                    status = GetPaperStatus();
                }
                catch (Exception error)
                {
                    // Port exceptions are logged and turned into UnexpectedError instead of
                    // reaching the caller.
                    Logs.Printer.Warning("Ошибка при получении статуса. {0}", error.Message);
                    status = PrinterStatus.UnexpectedError;
                }
            }
            return status;
        }

        /// <summary>
        /// Проверить состояние принтера
        /// </summary>
        /// <param name="print">Печатать чеки</param>
        /// <returns>Состояние</returns>
        private PrinterStatus GetStatus(bool print)
        {
            if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

            // Waits 200 ms, twice the usual command pause, before reading the one-byte status.
            WritePort(Commands.OffLineStatusTransmission);
            Thread.Sleep(200);
            var buffer = ReadPort();

            if (buffer.Length != 1)
            {
                _initialized = false;
                return PrinterStatus.NoHardware;
            }

            // Проверка неуспешность операции.
            if ((buffer[0] & 0x20) != 0x00 &&
                !(buffer[0] == 0x6D)) return PrinterStatus.NoPaper; // Проверка, что бумага закончилась.


            // The paper check follows when the byte is 0x3D, 0x6D or 0x41, or has bit 0x40 clear.
            // Example: 0x12 has bits 0x20 and 0x40 clear and goes to GetPaperStatus; 0x41 has bit
            // 0x40 set but is named explicitly, so it also goes there; 0x50 has bit 0x20 clear and
            // bit 0x40 set and falls through to the error below.
            if (!(buffer[0] != 0x3D && (buffer[0] & 0x40) != 0x00 && buffer[0] != 0x6D) ||
                buffer[0] == 0x41) return GetPaperStatus();

            // Any other byte marks the printer uninitialized; the print argument only chooses
            // between PrintError and InitError.
            _initialized = false;
            return print
                       ?
                   PrinterStatus.PrintError
                   :
                   PrinterStatus.InitError;
        }

        /// <summary>
        /// Инициализировать принтер
        /// </summary>
        /// <param name="portName">Порт принтера</param>
        /// <returns>Состояние</returns>
        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);
            PrinterStatus status;
            lock (_printerOperations)
            {
                try
                {
                    if (!_initialized)
                    {
                        // Port speed comes from the base class field _portSpeed; the port is
                        // created only when _initialized is false, so repeated calls reuse the
                        // open port.
                        _portParameters = new SerialPortParameters(portName, _portSpeed);
                        CreateOpenedPort(_portParameters);
                        _initialized = true;
                    }

                    // In this mode the port is opened but the printer is never probed.
                    if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

                    // The reply to ESC @ is checked only for being a single byte, not for its
                    // value; GetStatus(false) does the real state check afterwards.
                    WritePort(Commands.Initialize);
                    Thread.Sleep(200);
                    var buffer = ReadPort();
                    if (buffer.Length != 1)
                    {
                        _initialized = false;
                        return PrinterStatus.NoHardware;
                    }
                    status = GetStatus(false);
                }
                catch (Exception error)
                {
                    // Any exception clears the flag so the next call builds the port again.
                    _initialized = false;
                    Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", error.ToString());
                    status = PrinterStatus.InitError;
                }
            }
            // Success, PaperNearEnd and NoPaper all set AssumedPrinter, so a printer that answers
            // but has no paper still counts as detected; other results leave it unchanged.
            if (status == PrinterStatus.Success ||
                status == PrinterStatus.PaperNearEnd ||
                status == PrinterStatus.NoPaper) Printer.AssumedPrinter = "FTP639";
            return status;
        }

        private static string PrepareString(string msg)
        {
            // Only lowercase ё is replaced; an uppercase Ё passes through unchanged.
            return msg.Replace('ё', 'е');
        }

        /// <summary>
        /// Печатать чек
        /// </summary>
        /// <param name="cheque">Чек для печати</param>
        /// <returns>Состояние принтера</returns>
        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            PrinterStatus status;
            lock (_printerOperations)
            {
                try
                {
                    // ESC @ resets print modes before the text; it is skipped when status checks
                    // are disabled.
                    if (!Settings.PrintWithoutAllowing)
                    {
                        WritePort(Commands.Initialize);
                        Thread.Sleep(300);
                    }

                    // The replacement runs before ToUpper, so ё ends as Е; the result is written
                    // back into the caller's cheque object.
                    cheque.Text = PrepareString(cheque.Text).ToUpper();

                    WritePort(Commands.SelectSmallPrintMode);
                    Thread.Sleep(CommandExecutionTimeout);

                    WritePort(ConvertString(cheque.Text));
                    Thread.Sleep(CommandExecutionTimeout);

                    // Six separate line feeds, each followed by 100 ms, feed blank lines before
                    // the cut.
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.PrintAndLineFeed);
                    DoCommand(Commands.PrintAndLineFeed);

                    // Отрезка чека
                    WritePort(Commands.CutsPaper);
                    Thread.Sleep(CommandExecutionTimeout);

                    // In both modes the ticket is dispensed and the wait carried out, before
                    // the paper is checked.
                    WritePort(Commands.Dispense);
                    Thread.Sleep(CommandExecutionTimeout);

                    // Polls the print status for up to PrintWaitingTimeout (2000 ms) before the
                    // paper is checked.
                    WaitWhilePrinted(PrintWaitingTimeout);

                    status = Settings.PrintWithoutAllowing ? PrinterStatus.Success : GetPaperStatus();
                }
                catch (Exception error)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", error.Message);
                    status = PrinterStatus.PrintError;
                }
            }
            // This 2-second pause happens after the lock is released, so only the caller waits and
            // other threads may reach the printer meanwhile.
            Thread.Sleep(2000);
            return status;
        }

        /// <summary>
        /// Has no try/catch, so a value that is not decimal digits makes PrintBarCodeInCode128TypeC
        /// throw straight to the caller.
        /// </summary>
        protected override void PrintBarCode(string value)
        {
            lock (_printerOperations)
            {
                // Инициализация режима печати штриф-кодов
                DoCommand(Commands.Initialize, 300);
                DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
                DoCommand(Commands.HRIFontTypeA);
                // Height 25 and width 2 are fixed here, with the barcode digits printed below the
                // bars.
                DoCommand(Commands.SetBarCodeHeight(25));
                DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
                DoCommand(Commands.SetBarCodeWidth(2));

                // The longer 1000 ms pause follows the barcode itself, unlike the 100 ms used for
                // setup commands.
                DoCommand(Commands.PrintBarCodeInCode128TypeC(value), 1000);
            }
        }
        /// <summary>
        /// Печатать штриф код
        /// </summary>
        /// <returns></returns>
        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques,
            string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            PrinterStatus status;
            lock (_printerOperations)
            {
                try
                {
                    // ESC @ gets a 300 ms pause before the status query so the reset finishes
                    // first.
                    DoCommand(Commands.Initialize, 300);

                    // Проверка боисправности принтера
                    PrinterStatus tempStatus = GetStatus(true);
                    // Only Success and PaperNearEnd continue; any other status returns at once
                    // with nothing printed, and the lock is released on return.
                    if (tempStatus != PrinterStatus.Success &&
                        tempStatus != PrinterStatus.PaperNearEnd)
                    {
                        return tempStatus;
                    }

                    // 0.Ejection
                    // 1.TicketShown
                    // 2.LowFeedMode
                    // 3.RegularToggled

                    DoCommand(Commands.Ejection);

                    // Pritn settings
                    DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
                    DoCommand(Commands.HRIFontTypeA);
                    DoCommand(Commands.SetBarCodeHeight(barCodeHeight));
                    // Digits under the bars are turned off here, while PrintBarCode prints them
                    // below.
                    DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.NoPrint));
                    DoCommand(Commands.SetBarCodeWidth(barCodeWidth));


                    // A non-empty Barcode must be a string of decimal digits, or the conversion
                    // throws and the result is PrintError.
                    foreach (OrderCheque cheque in orderCheques)
                    {
                        DoCommand(ConvertString(cheque.Text));
                        DoCommand(Commands.PrintAndLineFeed);

                        if (!string.IsNullOrEmpty(cheque.Barcode))
                            DoCommand(Commands.PrintBarCodeInCode128TypeC(cheque.Barcode));
                        DoCommand(Commands.PrintAndLineFeed);
                    }

                    DoCommand(ConvertString(PrepareString(receipt)));
                    DoCommand(Commands.PrintAndLineFeed);

                    // Отрезка чека
                    // 4. SlipStation
                    // 5.Slip Feed Mode
                    DoCommand(Commands.CutsPaper);

                    // 6. PrintTicket
                    DoCommand(Commands.Dispense);

                    #region Ждем выполнения печати

                    // Потом нужно считать принтер на предмет печати
                    WaitWhilePrinted(PrintWaitingTimeout);

                    #endregion Ждем выполнения печати

                    // Дополнительная задержка перед печатью
                    Thread.Sleep(CommandExecutionTimeout);

                    // The final result comes from the paper sensor alone, read after the print
                    // wait.
                    status = GetPaperStatus();
                }
                catch (Exception error)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", error.Message);
                    status = PrinterStatus.PrintError;
                }
            }

            return status;
        }

        protected override void PrintPart(string value)
        {
            // Takes no lock of its own and neither cuts nor dispenses; it only resets, selects the
            // font size from settings and prints one line.
            DoCommand(Commands.Initialize, 300);
            DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
            DoCommand(ConvertString(value));
            DoCommand(Commands.PrintAndLineFeed);
        }

        #region Waiting Until Printer is Free

        /// <summary>
        /// Протокол хвасунга требует, чтобы на чек приходилось 2 секунды на печать.
        /// Опрашиваем принтер на предмет печати.
        /// </summary>
        /// <param name="maxTimeout">Максимальное таймаут</param>
        /// <remarks>
        /// Опрашиваем статус до тех пор, пока не будет получен confirmation(ok) 
        /// о печати конкретного чека или истечения maxTimeout миллисекунд
        /// </remarks>
        private void WaitWhilePrinted(int maxTimeout)
        {
            // An empty reply makes status[0] throw, and the empty catch then ends the wait at
            // once; port errors are swallowed the same way.
            try
            {
                // Делаем запрос на печать
                WritePort(Commands.PrintStatus);

                // Ждем выполнения команды
                Thread.Sleep(CommandExecutionTimeout);

                var status = ReadPort();
                Logs.Printer.Debug(status.ToHexString());

                var start = DateTime.Now;

                while (true)
                {
                    // A clear 0x04 bit in the first reply byte ends the wait early.
                    if ((status[0] & 0x04) == 0x00)
                    {
                        //Ок, данные на принтер отправлены
                        break;
                    }

                    // Time is counted from after the first reply, so with the 2000 ms limit and
                    // 100 ms pauses about 20 further polls run before giving up.
                    if ((DateTime.Now - start).TotalMilliseconds >= maxTimeout)
                    {
                        // Время вышло
                        break;
                    }

                    WritePort(Commands.PrintStatus);
                    Thread.Sleep(CommandExecutionTimeout);
                    status = ReadPort();
                }
            }
            catch (Exception)
            {
            }
        }

        #endregion

        /// <summary>
        /// Таймаут выполнения печати (на печать одного чека выделяется 2 секунды)
        /// </summary>
        private const int PrintWaitingTimeout = 2000;

        /// <summary>
        /// Таймаут перед выполнением следующей команды на принтере
        /// </summary>
        private const int CommandExecutionTimeout = 100;

        /// <summary>
        /// Only text mode is reported, although the class also prints barcodes through
        /// IBarCodePrinter.
        /// </summary>
        public override PrintMode SupportedPrintModes
        {
            get { return PrintMode.Text; }
        }

    }
}
