/*
 * Drives a card payment terminal over a serial port using a framed text protocol. Each operation
 * opens the port, sends a request framed as STX, text, ETX and an XOR checksum, and waits for a
 * single ACK byte. It then reads framed replies, ACKs each one, and parses its '|'-separated
 * fields into a PosData. Finally it sends a type-13 confirmation and closes the port. Init must
 * succeed first, because it stores the working port in Address, which every later call opens. Log
 * lines go to a per-operation file whose path each public method sets before any port I/O.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using Terminal.Service.Loging;
using Terminal.Providers.Hardware.PosTerminal.Concord;
using System.Diagnostics;
using Terminal.Providers;
using Terminal.Entities;

namespace Terminal.Providers.Hardware.PosTerminal
{
    /// <summary>
    /// Implements IPos for one terminal. The instance keeps per-call state in _port and _logPath,
    /// so its operations are not meant to overlap.
    /// </summary>
    public class SSI : IPos
    {
        /// <summary>
        /// Field separator inside request and reply bodies. Parsing turns it into '|' so that
        /// string splitting can find fields.
        /// </summary>
        const byte FS = 0x1C;
        /// <summary>
        /// Number of echo attempts Init makes, with a 3-second pause after each failed one.
        /// </summary>
        const byte TRYES_TO_OPEN_SESSION = 3;
        
        /// <summary>
        /// Путь до папки с логами pos-терминала
        /// </summary>
        private string _logFolder;
        /// <summary>
        /// Путь до лог-файла 
        /// </summary>
        private string _logPath;
        /// <summary>
        /// Таймаут на ответ от терминала
        /// </summary>
        private int _timeout;

        /// <summary>
        /// Порт pos-терминала
        /// </summary>
        private SerialPort _port;

        /// <summary>
        /// Кодировка для обмена с устройством
        /// </summary>
        private Encoding _encoding1251;
        /// <summary>
        /// Порт устройства
        /// </summary>
        public string Address { get; private set; }
        /// <summary>
        /// Static, so every SSI instance in the process serialises its log-file writes through this
        /// one lock.
        /// </summary>
        private static readonly object _locker = new object();

        public event Action<string> OnTransReceiptGotten;

        /// <summary>
        /// Название банка работы с Pos-терминалом
        /// </summary>
        /// <returns></returns>
        public string GetBankName()
        {
            return "Конкорд";
        }
        /// <summary>
        /// Инициализация Pos-терминала, поиск порта для Pos-терминала
        /// </summary>
        /// <param name="msg">Возвращается по ссылке сообщение об успешной/нет инициализации</param>
        /// <param name="profile">Текущий профиль</param>
        /// <param name="timeout">Таймаут на ожидание ответа от Pos-терминала, в секундах</param>
        /// <returns>Статус инициализации</returns>
        public bool Init(out string msg, string profile, int timeout, string logFolder)
        {
            string strSError = null;
            Logs.PosTerminal.Info("Инициализация устройства от банка Конкорд");
            // Read counts this value down in steps of 100, one step per 100 ms pause, so this is
            // the budget each Read call gets.
            _timeout = timeout * 2;
            _logFolder = logFolder;
            // WriteLog appends to files in this folder, so it must exist before any operation
            // runs.
            if (!Directory.Exists(_logFolder))
                Directory.CreateDirectory(_logFolder);
            _encoding1251 = Encoding.GetEncoding(1251);
            msg = "Пос термінал ініційовано успішно";
            // Получаем список портов, к которым поключен Pos-терминал

            string[] portsHintWithDevice = SerialPortsHelper.GetPortsOfConnectedDevice("*XXX*");
            // With no matching port, lsusb decides whether this is a hard error or a plain failure
            // of the retry loop below.
            if (portsHintWithDevice == null || !portsHintWithDevice.Any())
            {
                msg = "Нема портів для пошуку";
                var lsusbShowPos = false;

                // The callback runs once for each output line, and a case-insensitive match on the
                // vendor text sets the flag.
                Helper.SystemCommand("lsusb", null, null, true, false, delegate (object obj, DataReceivedEventArgs args)
                {
                    if (!string.IsNullOrEmpty(args.Data) && args.Data.ToLower().Contains("verifone"))
                    {
                        lsusbShowPos = true;
                    }

                }, out strSError);

                // The method throws only when the USB listing shows the device but no serial port
                // was found. Otherwise it carries on.
                if (lsusbShowPos)
                    throw new InvalidOperationException("Нет доступных портов для поиска");
                
            }

            // Monthly log file, e.g. folder "/_" + year + "_3.log" in month 3, because the month
            // is not zero-padded.
            _logPath = _logFolder + "/_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";
            byte curTry = 0;

            // Each attempt opens, echo-tests and closes the port. A failed reply code or any
            // exception just moves on to the next attempt.
            while (curTry < TRYES_TO_OPEN_SESSION)
            {
                try
                {
                    OpenPort(portsHintWithDevice[0]);
                    // Builds the same "ECH10." header that AddHead("ECH", 10) would produce.
                    var buff = new List<byte>(300);
                    buff.AddRange(_encoding1251.GetBytes("ECH"));
                    buff.Add((byte)('1'));
                    buff.Add((byte)('0'));
                    buff.Add((byte)('.'));
                    WriteLog("SEND ECH 10");
                    Send(buff);
                    // The first full message after the ACK is read, ACKed and discarded.
                    // ResultContinousOperation then reads on until the ECH reply.
                    Read();
                    var currentParams = new List<string>();
                    var result = ResultContinousOperation(currentParams);
                    if (result)
                    {
                        Logs.PosTerminal.Info("Подключение к серверу есть");
                        Address = portsHintWithDevice[0];
                        // Leaving here skips curTry++, so curTry stays below the limit and the
                        // check after the loop reports success. The finally block still closes the
                        // port.
                        break;
                    }
                }
                catch (Exception e)
                {
                    Logs.PosTerminal.Warning(e.ToString());
                }
                finally
                {
                    ClosePort();
                }
                Thread.Sleep(3000);
                curTry++;
            }
            // The loop reaches this count only when all three attempts failed.
            if (curTry >= TRYES_TO_OPEN_SESSION)
            {
                msg = "Пос термінал не ініційовано";
                return false;
            }

            return true;
        }
        /// <summary>
        /// Получаем версии прошивок для Pos-терминала
        /// </summary>
        /// <returns></returns>
        public string GetSoftwareVersion()
        {
            // Reuses Address from a successful Init. The log path is recomputed so a call in a new
            // month writes to that month's file.
            _logPath = _logFolder + "/_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";
            try
            {
                OpenPort(Address);
                var buff = new List<byte>(300);
                buff.AddRange(_encoding1251.GetBytes("GNS"));
                buff.Add((byte)('1'));
                buff.Add((byte)('0'));
                buff.Add((byte)('.'));
                WriteLog("SEND GNS 10");
                Send(buff);
                // Read returns the body with STX, ETX and the checksum already stripped, starting
                // with the three-letter action.
                buff = Read();
                var builder = new StringBuilder(50);
                // Turns each byte into its cp1251 character, with the separator rendered as '|'.
                for (short i = 0; i < buff.Count; i++)
                {
                    builder.Append(buff[i] == FS ? "|" : _encoding1251.GetString(new[] { buff[i] }));
                }
                // The version is the text between the first '.' and the next '|', trimmed. For
                // example "GNS11. ABC |…" yields "ABC".
                var strVersion = builder.ToString().Split('.')[1].Split('|')[0].Trim();

                // Strips the action and the message type from the builder. The results are not
                // used for the returned version.
                var trans_action = UnpackTransactionAction(builder);
                UnpackTransactionMessageType(trans_action, ref builder);

                return strVersion;
            }
            catch (Exception e)
            {
                Logs.PosTerminal.Warning(e.ToString());
                // On any failure the exception message is returned in place of the version, so
                // callers cannot tell the two apart by type.
                return e.Message;
            }
            finally
            {
                ClosePort();
            }
        }

        /// <summary>
        /// Закрыть день
        /// </summary>
        /// <param name="parametres">Параметры закрытия дня</param>
        /// <param name="profile">Текущий профиль</param>
        /// <param name="cause">Описание причины закрытия дня</param>
        /// <returns>Статус операции</returns>
        public bool CloseDay(List<string> parametres, string profile, out string cause)
        {
            cause = null;
            _logPath = _logFolder + "/_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";

            OpenPort(Address);
            try
            {
                // Settlement request, header "SLR10.", with no further fields.
                var buff = AddHead("SLR", 10);
                try
                {
                    Send(buff);
                }
                catch (Exception e)
                {
                    WriteLog(e.ToString());
                    // A missing ACK ends the call with false. cause stays null.
                    return false;
                }
                // As in Init, one message is read and dropped before the reply loop.
                Read();
                return ResultContinousOperation(parametres);
            }
            finally
            {
                ClosePort();
            }
        }

        /// <summary>
        /// Оплатить банковской картой
        /// </summary>
        /// <param name="parametres">Возвращаемые параметры в случае успеха</param>
        /// <param name="amount">Сумма</param>
        /// <param name="currency">Валюта</param>
        /// <param name="chequeId">Id чека, который прибавится к названию лог-файла</param>
        /// <param name="profile">Текущий профиль</param>
        /// <returns>Статус операции</returns>
        public bool Pay(List<string> parametres, uint amount, string currency, string chequeId, string profile)
        {
            // Purchase logs go to a file named after the cheque id, not the monthly file.
            _logPath = _logFolder + "/" + chequeId + ".log";

            try
            {
                OpenPort(Address);
                // The purchase body is a fixed sequence of '0'-filled and separator-terminated
                // fields. Its order must match what the terminal expects, so insert nothing
                // between them.
                var buff = AddHead("PUR", 10);
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add(FS);
                buff.Add((byte)('0'));
                buff.Add(FS);
                // Twelve zero-padded digits, e.g. 1500 becomes "000000001500".
                AddAmount(buff, amount);
                WriteLog("SET amount " + amount);
                buff.Add(FS);
                // The cashback field is always twelve zeros.
                AddAmount(buff, 0);// cashback
                buff.Add(FS);
                // The currency field is always written as the three digits 980.
                buff.AddRange(_encoding1251.GetBytes("980"));
                WriteLog("SET currency 980");
                buff.Add(FS);
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add(FS);
                buff.Add(FS);
                buff.Add(FS);
                buff.Add(FS);
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add((byte)('0'));
                buff.Add(FS);
                // A non-numeric profile throws FormatException here. It escapes the method after
                // the finally block closes the port.
                var uintCompany = uint.Parse(profile);
                // needMerchant is false, so the merchant field is always "00" plus a separator.
                // The parsed profile only reaches the log.
                AddMerchant(buff, false, uintCompany);
                WriteLog("SET profile " + uintCompany);
                // An empty host text adds just the separator.
                AddHostText(buff, "");
                buff.Add((byte)('1'));
                buff.Add(FS);
                buff.Add(FS);
                buff.Add((byte)('0'));
                buff.Add(FS);
                buff.Add(FS);
                buff.Add((byte)('0'));
                buff.Add(FS);
                WriteLog("SEND PUR 10");

                try
                {
                    Send(buff);
                }
                catch (Exception e)
                {
                    WriteLog("ERROR: " + e.Message);
                    return false;
                }
                Read();

                // Returns true only when the terminal's type-12 reply carries response code 0.
                // parametres is filled only in that case.
                return ResultContinousOperation(parametres);
            }
            finally
            {
                ClosePort();
            }
        }
        /// <summary>
        /// Отмена транзакции по ссылке
        /// </summary>
        /// <param name="parametres">Возвращаемые параметры</param>
        /// <param name="receipt">Номер чека</param>
        /// <param name="transReceipt">Ссылка транзакции</param>
        /// <param name="profile">Текущий профиль</param>
        /// <returns>Статус операции</returns>
        public bool ReversalPayment(List<string> parametres, string receipt, string transReceipt, string profile)
        {
            // The invoice field is exactly six characters, so longer references are refused before
            // the port is touched.
            if (transReceipt.Length > 6)
            {
                Logs.PosTerminal.Warning("Неверный invoice number");
                return false;
            }
            _logPath = _logFolder + "/_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";

            try
            {
                OpenPort(Address);
                var buff = AddHead("VOD", 10);
                // Left-pads to six digits after stripping leading zeros, e.g. "123" and "000123"
                // both become "000123".
                AddString(buff, transReceipt, 6);
                buff.Add(FS);
                try
                {
                    Send(buff);
                }
                catch (Exception e)
                {
                    WriteLog("ERROR: {0}", e.Message);
                    return false;
                }
                Read();
                return ResultContinousOperation(parametres);
            }
            finally
            {
                ClosePort();
            }
        }

        /// <summary>
        /// Получить копии чеков закрытия дня
        /// </summary>
        /// <returns>Чеки закрытия дня</returns>
        public string[] GetCopyCloseDay()
        {
            // Callers receive NotImplementedException, not an empty result.
            throw new NotImplementedException("В протоколе банка Конкорд данная функциональность отсутствует");
        }

        /// <summary>
        /// Проверка статуса транзакции
        /// </summary>
        /// <param name="parametres">Состояния транзакции</param>
        /// <param name="transId">Id транзакции</param>
        /// <param name="merchantId">Id мерчанта</param>
        /// <param name="logPath">Путь до лог-файла Pos-терминала</param>
        /// <returns>Статус операции</returns>
        public bool GetOperationStatus(List<string> parametres, string transId, byte merchantId, string logPath = null)
        {
            throw new NotImplementedException("В протоколе банка Конкорд данная функциональность отсутствует");
        }

        /// <summary>
        /// Builds an unwrapped header: action, message type in decimal, then '.'. For example
        /// ("PUR", 10) gives "PUR10.".
        /// </summary>
        private List<byte> AddHead(string action, int type)
        {
            var buff = new List<byte>(300);
            buff.AddRange(_encoding1251.GetBytes(action));
            buff.AddRange(_encoding1251.GetBytes(type.ToString()));
            buff.Add((byte)('.'));
            return buff;
        }

        /// <summary>
        /// Frames and writes the request, then polls for the first incoming byte. It throws unless
        /// that byte is ACK (0x06).
        /// </summary>
        private void Send(List<byte> data)
        {
            // Mutates the caller's list, so after Send the list holds the framed bytes.
            WrapMessage(data);
            _port.Write(data.ToArray(), 0, data.Count);
            Logs.PosTerminal.Info("{0} <- {1}", Address, data.ToArray().ToHexString());
            _port.DiscardOutBuffer();
            Thread.Sleep(100);
            byte answer = 0;
            // Up to 40 polls with a 200 ms sleep when nothing is waiting, roughly 8 seconds before
            // giving up. The answer stays 0 then, so the check below throws.
            int k = 40;
            while (k > 0)
            {
                if (_port.BytesToRead == 0)
                {
                    Thread.Sleep(200);
                }
                else
                {
                    var data_str = _port.ReadByte();
                    if (data_str != -1)
                    {
                        answer = (byte)data_str;
                        break;
                    }
                }
                k--;
            }
            Logs.PosTerminal.Info("{0} -> [{1}]", Address, answer.ToString("X2"));

            // ResultContinousOperation compares against this exact message text to decide whether
            // a confirmation failure is swallowed. Changing the text changes that behaviour.
            if (answer != 6)
            {
                throw new Exception("POS-терминал не подтвердил запрос с кассы");
            }
        }

        /// <summary>
        /// Reads one framed message. It waits until more than one byte is buffered, then keeps
        /// reading until the frame ends with ETX and the LRC. Timing out throws TimeoutException.
        /// </summary>
        private List<byte> Read()
        {
            Thread.Sleep(100);
            var buff = new List<byte>(500);
            int timeRemaining = _timeout;
            while (timeRemaining > 0)
            {
                var bytes = _port.BytesToRead;
                // A lone byte is left in the port buffer until a second arrives, unless a frame is
                // already under way. This also guarantees buff.Count is at least 2 for the index
                // below.
                if (bytes > 1 || (bytes > 0 && buff.Count > 0))
                {
                    for (short i = 0; i < bytes; i++)
                    {
                        var sread = _port.ReadByte();
                        buff.Add((byte)sread);
                    }
                    Logs.PosTerminal.Info("{0} -> {1} bytes", Address, buff.Count);
                    // The last byte is the LRC, so ETX is expected second from the end. A message
                    // that arrives in parts is read further until this check passes, and one
                    // still incomplete at the timeout throws.
                    if (buff[buff.Count - 2] == 3)
                    {
                        // Validation failures throw before the ACK below, so a corrupt frame is
                        // never acknowledged.
                        UnwrapMessage(buff);
                        Thread.Sleep(100);
                        // The ACK goes only after a complete, valid frame, and only then is the
                        // body returned.
                        _port.Write(new byte[] { 0x06 }, 0, 1);
                        Logs.PosTerminal.Info(Address + " <- [06]");
                        _port.DiscardOutBuffer();
                        return buff;
                    }

                }
                Thread.Sleep(100);
                timeRemaining -= 100;
            }
            
            // Anything buffered at the timeout means a frame that never ended. An empty buffer
            // means nothing arrived, which raises TimeoutException instead.
            if (buff.Count > 1)
            {
                WriteLog("Unexpected package end");
                throw new Exception(string.Format("неожиданный конец пакета: {0}", buff[buff.Count - 2]));
            }
            WriteLog("Timeout exception");
            throw new TimeoutException("Timeout reading COM!");
        }

        /// <summary>
        /// Produces STX, body, ETX, LRC in place.
        /// </summary>
        private void WrapMessage(List<byte> data)
        {
            data.Insert(0, 0x02);
            data.Add(0x03);
            // With wrap true, the checksum covers everything after STX up to and including the ETX
            // just added.
            data.Add(CalcCtrlSum(data, true));
        }

        /// <summary>
        /// Checks STX, ETX and the checksum, then strips the three framing bytes in place. Each
        /// check failure throws ThreadInterruptedException.
        /// </summary>
        private void UnwrapMessage(List<byte> data)
        {
            if (data[0] != 0x02) 
                throw new ThreadInterruptedException("Начало пакета не определено");
            
            if (data[data.Count - 2] != 0x03) 
                throw new ThreadInterruptedException("Конец пакета не определен");
            
            // With wrap false, the checksum skips the trailing LRC, so it covers the same bytes
            // the sender summed.
            byte checkSum = CalcCtrlSum(data, false);
            byte checkSumFromPacket = data.Last();
            if (checkSum != checkSumFromPacket) 
                throw new ThreadInterruptedException("Контрольная сумма не сошлась");
            
            //Удаляем байт начала и конца пакета
            data.RemoveAt(0);
            // Removes ETX and LRC, leaving the caller's list with the bare body.
            data.RemoveRange(data.Count - 2, 2);

            // ToArray copies, so replacing separators below changes only the logged text and not
            // the returned list.
            var bytes = data.ToArray();

            // Assumes a body of at least three bytes. The first three are the action code.
            string str_ack = _encoding1251.GetString(bytes, 0, 3);
            ReplaceSeparator(bytes, FS);
            if (str_ack == "SMS")
                WriteLog("RECEIVE msg {0} {1}", _encoding1251.GetString(bytes, 3, 2), _encoding1251.GetString(bytes, 6, bytes.Length - 6));
            else if (bytes.Length > 4)
                WriteLog("RECEIVE " + _encoding1251.GetString(bytes, 0, 3) + " " + _encoding1251.GetString(bytes, 3, 2));
        }
        /// <summary>
        /// XOR of every byte from index 1, skipping STX. For example 02 41 42 03 gives
        /// 0x41^0x42^0x03 = 0x00.
        /// </summary>
        private byte CalcCtrlSum(List<byte> data, bool wrap)
        {
            byte ctrl = 0;
            int bufLength = data.Count;
            if (!wrap)
                bufLength--;
            for (int i = 1; i < bufLength; i++)
                ctrl ^= data[i];
            return ctrl;
        }

        /// <summary>
        /// Normalises a numeric string to a fixed width. An empty string becomes all zeros, and a
        /// string longer than cellLength is left as it is.
        /// </summary>
        private void AddString(List<byte> data, string str, byte cellLength)
        {
            while (str.StartsWith("0", StringComparison.OrdinalIgnoreCase))
            {
                str = str.Remove(0, 1);
            }
            while (str.Length < cellLength)
            {
                str = str.Insert(0, "0");
            }
            data.AddRange(_encoding1251.GetBytes(str));
        }

        /// <summary>
        /// Zero-pads the decimal amount to 12 characters. uint.MaxValue has only 10 digits, so it
        /// always fits.
        /// </summary>
        private void AddAmount(List<byte> data, uint amt)
        {
            string str = amt.ToString();
            for (byte j = 0; j < 12 - str.Length; j++)
                data.Add((byte)'0');
            data.AddRange(_encoding1251.GetBytes(str));
        }

        /// <summary>
        /// Writes a two-character merchant field then a separator. With needMerchant, tens and
        /// units digits are written, e.g. 7 becomes "07". Zero is rejected there.
        /// </summary>
        private void AddMerchant(List<byte> data, bool needMerchant, uint merchantId = 0)
        {
            if (needMerchant)
            {
                if (merchantId == 0)
                    throw new InvalidOperationException("merchantId должен быть задан");
                data.Add((byte)(merchantId / 10 + '0'));
                data.Add((byte)(merchantId % 10 + '0'));
            }
            else
            {
                data.Add((byte)('0'));
                data.Add((byte)('0'));
            }
            data.Add(FS);
        }

        /// <summary>
        /// Optional text field. It always ends with the separator, so an empty field stays in
        /// position.
        /// </summary>
        private void AddHostText(List<byte> data, string hostText)
        {
            byte[] buf = _encoding1251.GetBytes(hostText);
            if (buf.Length != 0)
            {
                data.AddRange(buf);
            }
            data.Add(FS);
        }
        /// <summary>
        /// Reads replies until a type-12 answer for a known action arrives. Any other action or
        /// message type loops back to Read, and a Read timeout or exception ends the loop.
        /// </summary>
        private bool ResultContinousOperation(List<string> parametres)
        {
            while (true)
            {
                StringBuilder buildder;
                // The out builder holds the body after the three-letter action, with separators as
                // '|'.
                var posData = UnpackTransactionAction(Read(), out buildder);
                switch (posData.Action)
                {
                    case "PUR":// Покупка
                    case "SLR":// Сверка итогов
                    case "VOD":// Отмена
                        // Consumes the "NN." message-type prefix, so the Unpack…Type12 parsers
                        // start at the response-code field.
                        UnpackTransactionMessageType(posData, ref buildder);
                        switch (posData.MessageType)
                        {
                            case 12:// Сообщение-ответ на'авторизацию
                                switch (posData.Action)
                                {
                                    case "PUR":// Покупка
                                    case "VOD":// Отмена
                                        UnpackPaymentTransactionType12(buildder, posData);
                                        break;
                                    case "SLR":// Сверка итогов
                                        UnpackCloseDayTransactionType12(buildder, posData);
                                        break;
                                }
                                // Type-13 confirmation with the same action, sent before the
                                // result is returned.
                                var buff = AddHead(posData.Action, 13);// Подтверждение
                                try
                                {
                                    Send(buff);
                                }
                                catch (Exception e)
                                {
                                    // For SLR and VOD, any confirmation failure is ignored. For
                                    // PUR, only a missing ACK is ignored, and other errors such as
                                    // port faults propagate.
                                    if (posData.Action != "SLR" && posData.Action != "VOD" &&
                                       e.Message != "POS-терминал не подтвердил запрос с кассы")
                                        throw;
                                }
                                // parametres entries use "key^value" form. On a non-zero response
                                // code nothing is added and the method returns false.
                                if (posData.RspCode == 0)
                                {
                                    parametres.Add("amount^" + posData.TransAmount);
                                    parametres.Add("currency^980");
                                    parametres.Add("receipt^" + posData.EcrReceiptNumber);
                                    parametres.Add("trans_rcpt^" + posData.InvoiceNumber);
                                    parametres.Add("rrn^" + posData.RRN);
                                    parametres.Add("approval^" + posData.ApprovalCode);
                                    parametres.Add("date_time^" + posData.Date);

                                    parametres.Add("print^" + posData.Cheque);
                                    // Settlement slips carry a report number on their Z-RECPT
                                    // line. For example "Z-RECPT: 0012)" yields "report^0012".
                                    if (posData.Cheque.Contains("Z-RECPT"))
                                    {
                                        var parts = posData.Cheque.Split('\n');
                                        for (short s = 0; s < parts.Length; s++)
                                            if (parts[s].Contains("Z-RECPT"))
                                            {
                                                parametres.Add("report^" + parts[s].Split(':')[1].Replace(')', ' ').Trim());
                                                break;
                                            }
                                    }

                                    return true;
                                }

                                return false;
                        }
                        // A message type other than 12 falls out here, and the outer loop reads
                        // the next message.
                        break;
                    case "ECH":// Тестовая транзакция на проверку установленной связи
                        // The echo reply carries only a response code. Confirmation errors are
                        // ignored because the result rests on that code alone.
                        UnpackTransactionMessageType(posData, ref buildder);
                        switch (posData.MessageType)
                        {
                            case 12:
                                UnpackEchoTestTransactionType12(buildder, posData);
                                var buff = AddHead(posData.Action, 13);// Подтверждение
                                try
                                {
                                    Send(buff);
                                }
                                catch
                                {
                                    // ignored
                                }
                                return posData.RspCode == 0;
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Parses the digits before the first '.' as the message type and removes them with the
        /// dot. Without a dot the body is only logged, and MessageType keeps its previous value.
        /// </summary>
        private void UnpackTransactionMessageType(PosData posData, ref StringBuilder builder)
        {
            var index = builder.ToString().IndexOf('.');
            if (index < 0)
            {
                WriteLog(builder.ToString());
                return;
            }
            var strNum = builder.ToString().Substring(0, index);
            long num;
            if (!long.TryParse(strNum, out num)) throw new InvalidOperationException();
            posData.MessageType = (int)num;
            builder.Remove(0, index + 1);
        }

        /// <summary>
        /// Reads only the leading response code. A missing '|' or non-numeric code throws, leaving
        /// RspCode at -1.
        /// </summary>
        private void UnpackEchoTestTransactionType12(StringBuilder builder, PosData posData)
        {
            posData.RspCode = -1;
            var index = builder.ToString().IndexOf('|');
            var v = builder.ToString().Substring(0, index);
            long responce;
            if (!long.TryParse(v, out responce)) throw new InvalidOperationException();
            posData.RspCode = responce;
            WriteLog("resp = " + (responce == 0 ? "OK" : "Not OK"));
        }
        /// <summary>
        /// Turns 0x1E bytes into spaces and collapses runs of blank lines, e.g. "a\n\n\nb" becomes
        /// "a\nb".
        /// </summary>
        private string ReworkReceipt(string source)
        {
            var bytes = _encoding1251.GetBytes(source);
            ReplaceSeparator(bytes, 0x1E);
            source = _encoding1251.GetString(bytes);
            while (source.Contains("\n\n"))
                source = source.Replace("\n\n", "\n");
            return source;
        }
        /// <summary>
        /// Replaces in place. The caller's array is modified.
        /// </summary>
        private void ReplaceSeparator(byte[] buff, byte oldSeparator)
        {
            for (short i = 0; i < buff.Length; i++)
                if (buff[i] == oldSeparator) buff[i] = (byte)' ';
        }
        /// <summary>
        /// Keeps keepStart leading and keepEnd trailing characters and stars the rest. A
        /// 16-character PAN with (6, 4) shows 6 digits, 6 stars, then 4 digits. With (0, 0) or a
        /// short value every character is starred, while null or empty is returned unchanged.
        /// </summary>
        private static string MaskValue(string value, int keepStart, int keepEnd)
        {
            if (string.IsNullOrEmpty(value))
                return value;
            if (value.Length <= keepStart + keepEnd)
                return new string('*', value.Length);
            return value.Substring(0, keepStart) + new string('*', value.Length - keepStart - keepEnd)
                + value.Substring(value.Length - keepEnd);
        }
        /// <summary>
        /// Walks the reply field by field, removing each from the builder as it goes, so the order
        /// of the steps mirrors the wire layout. Fixed-width fields (expiry 4, invoice 6, approval
        /// 6, date 8) have no separator after them.
        /// </summary>
        private void UnpackPaymentTransactionType12(StringBuilder builder, PosData posData)
        {
            posData.RspCode = -1;

            var index = builder.ToString().IndexOf('|');
            var v = builder.ToString().Substring(0, index);
            long responce;
            if (!long.TryParse(v, out responce)) throw new InvalidOperationException();
            posData.RspCode = responce;
            WriteLog("resp = " + (responce == 0 ? "OK" : "Not OK"));
            if (posData.RspCode != 0)
            {
                Logs.PosTerminal.Warning("Операция неуспешна. Код ответа: " + responce);
            }
            // Every field up to the amount is required. A missing '|' makes Substring throw.
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.EcrNumber = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.EcrReceiptNumber = builder.ToString().Substring(0, index);
            WriteLog("receipt = " + posData.EcrReceiptNumber);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            // A non-numeric amount is fatal only for an approved reply. Declined replies default
            // it to 0.
            if (!long.TryParse(v, out responce))
            {
                if (posData.RspCode == 0) throw new InvalidOperationException();
                responce = 0;
            }
            posData.TransAmount = (int)responce;
            WriteLog("amount = " + responce);
            // Only purchases carry a discount field. For VOD the Remove after this block drops the
            // amount field instead.
            if (posData.Action == "PUR")
            {
                builder.Remove(0, index + 1);
                index = builder.ToString().IndexOf('|');
                v = builder.ToString().Substring(0, index);
                if (!long.TryParse(v, out responce))
                {
                    if (posData.RspCode == 0) throw new InvalidOperationException();
                    responce = 0;
                }
                posData.TransDiscount = (int)responce;
            }
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.PAN = builder.ToString().Substring(0, index);
            WriteLog("card_pan = " + MaskValue(posData.PAN, 6, 4));
            builder.Remove(0, index + 1);
            // Expiry is four characters with no separator after it, so the next field starts
            // immediately.
            posData.CardDateExpiring = builder.ToString().Substring(0, 4);
            WriteLog("card_exp = " + MaskValue(posData.CardDateExpiring, 0, 0));
            builder.Remove(0, 4);

            index = builder.ToString().IndexOf('|');
            posData.Track1 = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.Track2 = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            posData.InvoiceNumber = builder.ToString().Substring(0, 6);
            WriteLog("trans_rcpt = " + posData.InvoiceNumber);
            builder.Remove(0, 6);

            // Approval code must be numeric when the reply is approved. Otherwise it becomes 0.
            v = builder.ToString().Substring(0, 6);
            if (!long.TryParse(v, out responce))
            {
                WriteLog("approval = unknown");
                if (posData.RspCode == 0) throw new InvalidOperationException();
                responce = 0;
            }
            posData.ApprovalCode = responce;
            WriteLog("approval = " + responce);
            builder.Remove(0, 6);

            v = builder.ToString().Substring(0, 8);
            var stringBuilder = new StringBuilder(16);
            var month = v.Substring(0, 2);
            var day = v.Substring(2, 2);
            var hour = v.Substring(4, 2);
            var minute = v.Substring(6, 2);
            // MMDDhhmm is reordered as current year, then day, month, hour, minute. For example
            // "03151042" becomes the year followed by "15031042".
            posData.Date = stringBuilder.Append(DateTime.Now.Year).Append(day).Append(month)
                .Append(hour).Append(minute).ToString();
            WriteLog("date_time = " + posData.Date);
            builder.Remove(0, 8);

            index = builder.ToString().IndexOf('|');
            posData.IssuerName = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.MerchantNumber = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            // A composite field sliced by length: proc code chars 0–5, entry mode 6–8, condition
            // 9–10, capture ref 11–14. Parts beyond the field's length stay unset.
            if (v.Length > 5)
                posData.ProcCode = v.Substring(0, 6);
            if (v.Length > 8)
                posData.CardEntryMode = v.Substring(6, 3);
            if (v.Length > 10)
                posData.ConditionCode = v.Substring(9, 2);
            if (v.Length > 14)
                posData.CaptureRef = v.Substring(11, 4);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.RRN = builder.ToString().Substring(0, index);
            WriteLog("rrn = " + posData.RRN);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.CardHolderName = builder.ToString().Substring(0, index);
            WriteLog("card_holder = " + MaskValue(posData.CardHolderName, 0, 0));
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.TerminalId = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.HostData = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            // If separators remain, the first field is the bank name and the cheque is the text
            // after the last '|'. Otherwise the whole remainder is the cheque.
            if (builder.ToString().Contains('|'))
            {
                index = builder.ToString().IndexOf('|');
                posData.BankName = builder.ToString().Substring(0, index);
                WriteLog("bank = " + posData.BankName);
                while (builder.ToString().Contains("|"))
                {
                    index = builder.ToString().IndexOf('|');
                    builder.Remove(0, index + 1);
                }
                posData.Cheque = ReworkReceipt(builder.ToString());
            }
            else
                posData.Cheque = ReworkReceipt(builder.ToString());

            WriteLog("print =\n" + posData.Cheque);
        }

        /// <summary>
        /// Same walk as the payment parser plus the sign and four totals. It returns right after
        /// the response code when that code is non-zero, leaving the other fields unset.
        /// </summary>
        private void UnpackCloseDayTransactionType12(StringBuilder builder, PosData posData)
        {
            posData.RspCode = -1;

            var index = builder.ToString().IndexOf('|');
            var v = builder.ToString().Substring(0, index);
            long responce;
            if (!long.TryParse(v, out responce))
                throw new InvalidOperationException();
            posData.RspCode = responce;
            WriteLog("resp = " + (responce == 0 ? "OK" : "Not OK"));
            
            if (posData.RspCode != 0)
            {
                Logs.PosTerminal.Warning("Операция неуспешна. Код ответа: " + responce);
                return;
            }

            builder.Remove(0, index + 1);
            index = builder.ToString().IndexOf('|');
            posData.EcrNumber = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.EcrReceiptNumber = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            if (!long.TryParse(v, out responce)) throw new InvalidOperationException();
            posData.TransAmount = (int)responce;
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            if (!long.TryParse(v, out responce)) throw new InvalidOperationException();
            posData.TransDiscount = (int)responce;
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.PAN = builder.ToString().Substring(0, index);
            WriteLog("card_pan = " + MaskValue(posData.PAN, 6, 4));
            builder.Remove(0, index + 1);

            posData.CardDateExpiring = builder.ToString().Substring(0, 4);
            WriteLog("card_exp = " + MaskValue(posData.CardDateExpiring, 0, 0));
            builder.Remove(0, 4);

            index = builder.ToString().IndexOf('|');
            posData.Track1 = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.Track2 = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            posData.InvoiceNumber = builder.ToString().Substring(0, 6);
            WriteLog("trans_rcpt = " + posData.InvoiceNumber);
            builder.Remove(0, 6);

            // Unlike in payments, an unreadable approval code is only logged and never fatal here.
            v = builder.ToString().Substring(0, 6);
            if (long.TryParse(v, out responce))
            {
                posData.ApprovalCode = responce;
                WriteLog("approval = " + responce);
            }
            else
                WriteLog("approval = unknown");
            builder.Remove(0, 6);

            v = builder.ToString().Substring(0, 8);
            var stringBuilder = new StringBuilder(16);
            var month = v.Substring(0, 2);
            var day = v.Substring(2, 2);
            var hour = v.Substring(4, 2);
            var minute = v.Substring(6, 2);
            // Settlement dates get a readable form: year-day-month hour:minute.
            posData.Date = stringBuilder.Append(DateTime.Now.Year).Append('-').Append(day).Append('-')
                .Append(month).Append(' ').Append(hour).Append(':').Append(minute).ToString();
            WriteLog("date_time = " + posData.Date);
            builder.Remove(0, 8);

            index = builder.ToString().IndexOf('|');
            posData.IssuerName = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.MerchantNumber = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            if (v.Length > 5)
                posData.ProcCode = v.Substring(0, 6);
            if (v.Length > 8)
                posData.CardEntryMode = v.Substring(6, 3);
            if (v.Length > 10)
                posData.ConditionCode = v.Substring(9, 2);
            if (v.Length > 14)
                posData.CaptureRef = v.Substring(11, 4);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.RRN = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.CardHolderName = builder.ToString().Substring(0, index);
            WriteLog("card_holder = " + MaskValue(posData.CardHolderName, 0, 0));
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            posData.TerminalId = builder.ToString().Substring(0, index);
            builder.Remove(0, index + 1);

            // One-character sign field with no separator after it.
            posData.Sign = builder.ToString().Substring(0, 1);
            builder.Remove(0, 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            // Totals are optional. Unparsable values leave the PosData defaults in place.
            if (long.TryParse(v, out responce))
                posData.TotalSettleAmount = (int)responce;
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            if (long.TryParse(v, out responce))
                posData.TotalSalesCount = (int)responce;
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            if (long.TryParse(v, out responce))
                posData.TotalRefundsCount = (int)responce;
            builder.Remove(0, index + 1);

            index = builder.ToString().IndexOf('|');
            v = builder.ToString().Substring(0, index);
            if (long.TryParse(v, out responce))
                posData.TotalTransactionsCount = (int)responce;
            builder.Remove(0, index + 1);

            if (builder.ToString().Contains('|'))
            {
                index = builder.ToString().IndexOf('|');
                posData.BankName = builder.ToString().Substring(0, index);
                WriteLog("bank = " + posData.BankName);
                while (builder.ToString().Contains("|"))
                {
                    index = builder.ToString().IndexOf('|');
                    builder.Remove(0, index + 1);
                }
                posData.Cheque = ReworkReceipt(builder.ToString());
            }
            else
                posData.Cheque = ReworkReceipt(builder.ToString());

            WriteLog("print =\n" + posData.Cheque);
        }

        /// <summary>
        /// Converts the body to a '|'-separated string and strips the action. The builder is handed
        /// back for the later parsing steps.
        /// </summary>
        private PosData UnpackTransactionAction(List<byte> data, out StringBuilder builder)
        {
            builder = new StringBuilder();
            for (short i = 0; i < data.Count; i++)
            {
                builder.Append(data[i] == FS ? "|" : _encoding1251.GetString(new[] { data[i] }));
            }
            var pos_data = UnpackTransactionAction(builder);
            return pos_data;
        }
        /// <summary>
        /// Takes the first three characters as the action and removes them. It assumes at least
        /// three characters are present.
        /// </summary>
        private PosData UnpackTransactionAction(StringBuilder builder)
        {
            var pos_data = new PosData();
            var action = builder.ToString().Substring(0, 3);
            pos_data.Action = action;
            builder.Remove(0, 3);
            return pos_data;
        }

        /// <summary>
        /// Each call creates a new SerialPort at 9600 baud, even parity, 7 data bits and 1 stop
        /// bit, and clears stale input and output.
        /// </summary>
        private void OpenPort(string port)
        {
            _port = new SerialPort(port, 9600, Parity.Even, 7, StopBits.One);
            _port.Open();
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
            Logs.PosTerminal.Info("Открыли порт {0}", port);
            WriteLog("OPEN {0}", port);
        }
        /// <summary>
        /// Errors while closing are logged, not thrown, so the finally blocks that call this never
        /// mask the operation's own result or exception.
        /// </summary>
        private void ClosePort()
        {
            if (_port != null)
            {
                try
                {
                    _port.Close();
                    _port.Dispose();
                    WriteLog("CLOSE " + Address + "\n");
                }
                catch (Exception e)
                {
                    WriteLog(e.ToString());
                }
            }
        }
        /// <summary>
        /// Formats with string.Format, so braces in text must be placeholders. Each line is
        /// appended with a timestamp, and the file is reopened for every write.
        /// </summary>
        private void WriteLog(string text, params object[] parameters)
        {
            lock (_locker)
            {
                using (StreamWriter logs = new StreamWriter(_logPath, true))
                {
                    logs.WriteLine(DateTime.Now.ToString("G") + " " + string.Format(text, parameters));
                }
            }
        }

        /// <summary>
        /// Writes text verbatim. Single-argument calls with exception text bind here, so braces in
        /// stack traces do not break formatting.
        /// </summary>
        private void WriteLog(string text)
        {
            lock (_locker)
            {
                using (StreamWriter logs = new StreamWriter(_logPath, true))
                {
                    logs.WriteLine(DateTime.Now.ToString("G") + " " + text);
                }
            }
        }
    }
}
