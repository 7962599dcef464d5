using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.Hwasung
{
    /// <summary>
    /// Матричный принтер Hwasung
    /// </summary>
    public class Hwasung : Printer, IBarCodePrinter
    {
        #region Константы

        /// <summary>
        /// Таймаут перед выполнением следующей команды на принтере
        /// </summary>
        private const int CommandExecutionTimeout = 100;

        /// <summary>
        /// Таймаут выполнения печати (на печать одного чека выделяется 2 секунды)
        /// </summary>
        private const int PrintWaitingTimeout = 2000;

        #endregion

        #region Внутренние поля

        /// <summary>
        /// Объект для синхронизации работы с принтером
        /// </summary>
        private readonly object _printerOperations = new object();

        /// <summary>
        /// Параметры порта принтера
        /// </summary>
        private SerialPortParameters _portParameters;

        #endregion

        /// <summary>
        /// Only serial ports are offered for this printer.
        /// </summary>
        public Hwasung()
        {
            _supportedPortTypes.Add(PortType.Com);
        }

        /// <summary>
        /// Отправить команду принтеру
        /// </summary>
        /// <param name="data">Данные</param>
        private void DoCommand(byte[] data)
        {
            // The pause after each write gives the printer time to consume the command before the
            // next one arrives.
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
            // Paper query: one reply byte is expected, read after a 200 ms pause.
            WritePort(new byte[] { 0x1D, 0x72, 0x01 });
            Thread.Sleep(200);
            var buffer = ReadPort();

            // No reply, or more than one byte, is reported as NoHardware instead of being parsed.
            if (buffer.Length != 1)
            {
                Logs.Printer.Debug("GetPaperStatus -> buffer.Length != 1");
                return PrinterStatus.NoHardware;
            }

            // 0x09 means no paper, while 0x08 and 0x00 both mean success; every other byte is
            // reported as UnexpectedError.
            if (buffer[0] == 0x09)
                return PrinterStatus.NoPaper;

            if (buffer[0] == 0x08 || buffer[0] == 0x00)
                return PrinterStatus.Success;

            return PrinterStatus.UnexpectedError;
        }

        public override string GetPrinterName()
        {
            return "Hwasung";
        }

        /// <summary>
        /// Получить статус принтера
        /// </summary>
        /// <returns>Состояние принтера</returns>
        public override PrinterStatus GetStatus()
        {
            PrinterStatus status;
            // The lock serialises status queries with print jobs, so that replies are not mixed
            // into another operation's reads.
            lock (_printerOperations)
            {
                try
                {
                    status = GetPaperStatus();
                }
                catch (Exception error)
                {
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
            // One reply byte is expected. Bit 0x20 set means no paper. Bit 0x40 clear passes on to
            // the paper query; bit 0x40 set is an error whose kind depends on print.
            WritePort(Commands.OffLineStatusTransmission);
            Thread.Sleep(200);
            var buffer = ReadPort();

            if (buffer.Length != 1)
                return PrinterStatus.NoHardware;

            // Проверка неуспешность операции.
            if ((buffer[0] & 0x20) != 0x00) return PrinterStatus.NoPaper; // Проверка, что бумага закончилась.

            var result = (buffer[0] & 0x40) == 0x00;
            if (result)
                return GetPaperStatus();

            // The same hardware fault is reported as PrintError during printing and as InitError
            // otherwise.
            return !print ? PrinterStatus.InitError : PrinterStatus.PrintError;
        }

        /// <summary>
        /// Инициализировать принтер
        /// </summary>
        /// <param name="portName">Порт принтера</param>
        /// <returns>Состояние</returns>
        protected override PrinterStatus InitPrinter(string portName)
        {
            // This stays UnexpectedError when the ID reply is a single byte other than 0x20.
            var status = PrinterStatus.UnexpectedError;
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);
            lock (_printerOperations)
            {
                try
                {
                    _portParameters = new SerialPortParameters(portName, _portSpeed);
                    CreateOpenedPort(_portParameters);

                    // With PrintWithoutAllowing set, the port is opened but the device is never
                    // queried.
                    if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

                    WritePort(Commands.Initialize);
                    // Ждем выполнения команды
                    Thread.Sleep(CommandExecutionTimeout);

                    // The reply is read after 200 ms; only a single byte of 0x20 continues on to
                    // the paper check.
                    WritePort(Commands.TransmitPrinterId);
                    Thread.Sleep(200);
                    var buffer = ReadPort();

                    if (buffer.Length != 1)
                    {
                        return PrinterStatus.NoHardware;
                    }

                    if (buffer[0] == 0x20)
                    {
                        status = GetPaperStatus();
                        return status;
                    }
                }
                catch (Exception ex)
                {
                    // Any exception while opening the port or talking to the device becomes
                    // InitError.
                    status = PrinterStatus.InitError;

                    Logs.Printer.Debug("Ошибка инициализации " + ex.Message);
                }
            }
            return status;
        }

        private static string PrepareString(string msg)
        {
            // 'ё' is replaced with 'е', presumably because the target code page may not print it
            // reliably.
            return msg.Replace('ё', 'е');
        }

        private byte[] BuildCommand(string parms)
        {
            var letter = ConvertString(parms);
            // The buffer holds ESC, then the converted text, then LF and a terminating NUL; for 5
            // text bytes it is 8 bytes long.
            var cmd = new byte[letter.Length + 3];
            Array.Copy(letter, 0, cmd, 1, letter.Length);
            cmd[0] = 0x1B; // ESC
            cmd[cmd.Length - 2] = 0x0A;
            cmd[cmd.Length - 1] = 0x00;
            return cmd;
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
                    // The cheque text itself is overwritten, so the caller sees the prepared text
                    // afterwards.
                    cheque.Text = PrepareString(cheque.Text);

                    // Устанавливаем выездной чек
                    #region Параметры из эксперимента

                    WritePort(Commands.SelectCharacterFont);
                    Thread.Sleep(100);
                    // Расстояние строки печати - 18 точек (3mm межстрочный интервал)
                    WritePort(Commands.SetLineSpacing);
                    Thread.Sleep(100);
                    #endregion Параметры из эксперимента

                    // A setting of 0 means the default code page 1251. The eight CRLF pairs feed
                    // the text past the cutter before the cut.
                    WritePort(Encoding.GetEncoding(Settings.Encoding == 0 ? 1251 : Settings.Encoding).
                        GetBytes(cheque.Text + "\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n"));

                    Thread.Sleep(100);

                    WritePort(Commands.PrintAndCarriageReturn);

                    Thread.Sleep(100);

                    // Отрезка чека
                    WritePort(Commands.CutsPaper);


                    // The status reported is the paper state after the cut, not confirmation that
                    // printing finished.
                    status = GetPaperStatus();
                }
                catch (Exception error)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0} \nтрассировка стека {1}", error.Message, error.StackTrace);
                    status = PrinterStatus.PrintError;
                }
            }
            Logs.Printer.Info("Статус принтера {0}", status);
            // Таймаут печати
            Thread.Sleep(PrintWaitingTimeout);
            return status;
        }

        protected override void PrintBarCode(string value)
        {
            lock (_printerOperations)
            {
                // Инициализация режима печати штриф-кодов
                DoCommand(Commands.Initialize, 300);
                // Every setting is re-sent after Initialize, because Initialize resets the print
                // mode.
                DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
                DoCommand(Commands.HRIFontTypeA);
                DoCommand(Commands.SetBarCodeHeight(25));
                DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
                DoCommand(Commands.SetBarCodeWidth(2));

                // The longer one-second pause gives the printer time to render the barcode.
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
                    DoCommand(Commands.Initialize, 300);

                    // Проверка боисправности принтера
                    PrinterStatus tempStatus = GetStatus(true);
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
                    DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.NoPrint));
                    DoCommand(Commands.SetBarCodeWidth(barCodeWidth));


                    // Each order prints its text and then its barcode, if it has one; Barcode must
                    // be a string of decimal digits, as PrintBarCodeInCode128TypeC requires.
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

        /// <summary>
        /// Unlike the other public paths, this method does not take the lock, so concurrent callers
        /// can interleave their bytes.
        /// </summary>
        protected override void PrintPart(string value)
        {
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
            // Делаем запрос на печать
            WritePort(Commands.PrintStatus);

            // Ждем выполнения команды
            Thread.Sleep(CommandExecutionTimeout);

            // If the read returns no bytes, polling continues until a reply arrives or maxTimeout
            // has passed.
            var status = ReadPort();
            Logs.Printer.Debug(status.ToHexString());

            var start = DateTime.Now;

            while (true)
            {
                // Bit 0x04 clear ends the wait; the loop polls every 100 ms until then or until
                // maxTimeout has passed.
                if (status.Length > 0 && (status[0] & 0x04) == 0x00)
                {
                    //Ок, данные на принтер отправлены
                    break;
                }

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

        #endregion

        public override PrintMode SupportedPrintModes
        {
            get { return PrintMode.Text; }
        }
    }
}
