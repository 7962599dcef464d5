/*
 * IPos driver for a VeriFone terminal, built on one CommandWrapper instance. Init locates the
 * device port, checks host connectivity with an echo test, and records Address only when the host
 * confirms; Address then serves as the readiness flag every operation checks. Each operation opens
 * its own session with retries, sets parameters, sends one action, and drains responses through
 * ReadResponce before closing the session. ReadResponce and ReadParameters turn the terminal's
 * returned pairs into "name^value" strings in the caller's list, raising OnTransReceiptGotten when
 * a receipt id arrives. No locking is done here beyond CommandWrapper.OpenSession's.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Terminal.Providers.Hardware;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Terminal.Service.Loging;
using System.IO;
using System.Diagnostics;

namespace Terminal.Providers.Hardware.PosTerminal.VeriFone
{
    public class VeriFone:IPos
    {
        /// <summary>
        /// Used both by OpenSession's retry loop and by Init's attempts on the detected port.
        /// </summary>
        private const byte TRYES_TO_OPEN_SESSION = 3;

        /// <summary>
        /// Created in Init. Every other method dereferences it, so Init must run first.
        /// </summary>
        private CommandWrapper _pos;
        private string _logFolder;
        private int _timeout;

        public event Action<string> OnTransReceiptGotten;
        /// <summary>
        /// Set only when the echo test in Init gets RESP_CONFIRM. Every operation throws while it
        /// is null or empty.
        /// </summary>
        public string Address { get; private set; }

        public string GetBankName()
        {
            return "Аваль POS";
        }

        /// <summary>
        /// Tries up to three times and sleeps 5 s after every failed attempt, including the last,
        /// so total failure takes about 15 s. If a session is already open, CommandWrapper throws
        /// InvalidOperationException; that ends the retries at once with a warning and false.
        /// </summary>
        private bool OpenSession(string logPath)
        {
            try
            {
                for (byte i = 0; i < TRYES_TO_OPEN_SESSION; i++)
                {
                    if (_pos.OpenSession(Address, logPath))
                    {
                        return true;
                    }
                    Thread.Sleep(5 * 1000);
                }
            }
            catch(InvalidOperationException)
            {
                Logs.AppError.Warning("Была попытка открыть сесию на POS-терминале, когда сессия была уже открыта ранее");
            }
            return false;
        }

        public bool Init(out string msg, string profile, int timeout, string logFolder)
        {
            string commandOutput = null;
            Logs.PosTerminal.Info("Инициализация устройства от банка Аваль");

            _pos = new CommandWrapper();
            _timeout = timeout;

            _logFolder = logFolder;
            if (!Directory.Exists(_logFolder))
                Directory.CreateDirectory(_logFolder);

            // The wildcard pattern is passed as is, and only the first port returned is used
            // below.
            string[] posPorts = SerialPortsHelper.GetPortsOfConnectedDevice("*?eri?one*");
            
            msg = "Пос термінал ініційовано успішно";
            // No port found. If lsusb still lists a device whose line contains "verifone"
            // (compared in lower case), the method throws instead of returning false, separating
            // "device present but no port" from "device absent".
            if (posPorts == null || !posPorts.Any())
            {
                bool lsusbShowPos = false;
                Helper.SystemCommand("lsusb", null, null, true, false, (obj, args) =>
                {
                    if (!string.IsNullOrEmpty(args.Data) && args.Data.ToLower().Contains("verifone"))
                    {
                        lsusbShowPos = true;
                    }
                }, out commandOutput, true);

                Logs.PosTerminal.Warning("Нет портов");
                if (lsusbShowPos)
                    throw new InvalidOperationException("Нет доступных портов для поиска");
                msg = "Пос термінал не ініційовано";
                return false;
            }
            else
            {
                // Unlike OpenSession, this loop does not sleep between attempts. A session that
                // opens but fails the echo test is closed in finally and the loop tries again, so
                // a failed check can repeat up to three times.
                for (byte i = 0; i < TRYES_TO_OPEN_SESSION; i++)
                {
                    // The log file name is built from year and month without zero padding: month 3
                    // gives "_<year>_3.log" inside the log folder.
                    if (_pos.OpenSession(posPorts[0], _logFolder + "/" + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log"))
                    {
                        try
                        {
                            Logs.PosTerminal.Info("Обнаружили устройство на порту {0}", posPorts[0]);

                            // set config
                            Thread.Sleep(200);
                            // The profile must be set on this session before the echo test.
                            _pos.SetParam(CommandWrapper.POS_PROFILE, profile);
                            Thread.Sleep(200);

                            // get connection status
                            Logs.PosTerminal.Info("Проверка подключения к серверу");
                            if (_pos.SendAction(CommandWrapper.ACTION_HOST_ECHO_TEST))
                            {
                                bool waitConnect = true;
                                // RESP_MESSAGE responses are drained and waiting continues.
                                // RESP_CONFIRM succeeds. Any other code, including a timeout,
                                // falls through the switch to the failure lines and ends the loop.
                                while (waitConnect)
                                {
                                    Thread.Sleep(200);
                                    int responce = _pos.ReceiveAnswer(_timeout);

                                    switch (responce)
                                    {
                                        case CommandWrapper.RESP_CONFIRM:
                                            Address = posPorts[0];
                                            Logs.PosTerminal.Info("Подключение к серверу есть");
                                            return true;
                                        case CommandWrapper.RESP_MESSAGE:
                                            // The message parameters are read only to consume them
                                            // and are then discarded.
                                            List<string> parameters = new List<string>();
                                            ReadParameters(1000, parameters);
                                            continue;
                                        default:
                                            break;
                                    }

                                    msg = "Пос термінал ініційовано, проте відсутній зв'язок з сервером";
                                    Logs.PosTerminal.Info("Подключение к серверу отсутствует");
                                    waitConnect = false;
                                }
                            }
                            else
                            {
                                msg = "Пос термінал ініційовано, проте відсутній зв'язок з сервером";
                                Logs.PosTerminal.Info("Подключение к серверу отсутствует");
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.PosTerminal.Warning(ex.ToString());
                        }
                        finally
                        {
                            // Runs on the successful return as well, so Init never leaves a
                            // session open.
                            _pos.CloseSession();
                        }
                    }
                }
                msg = "Пос термінал не ініційовано";
                return false;
            }
        }

        public string GetSoftwareVersion()
        {
            return "Аваль POS(?)";
        }

        /// <summary>
        /// The amount is in minor units: it is logged as amount / 100F, so 1250 shows as 12.5, and
        /// sent to the terminal unchanged as "1250".
        /// </summary>
        public bool Pay(List<string> parametres, uint amount, string currency, string chequeId, string profile)
        {
            if(string.IsNullOrEmpty(Address)) throw new Exception("Устройство должно быль инициализировано перед использованием");

            Logs.PosTerminal.Info("Пытаемся оплатить картой на сумму {0}", amount / 100F);
            bool success = false;
            // Each cheque gets its own session log file named after chequeId.
            bool sessionOpened = OpenSession(_logFolder + "/" + chequeId + ".log");
            int responce;
            if (sessionOpened)
            {
                try
                {
                    _pos.SetParam(CommandWrapper.POS_AMOUNT, amount.ToString());
                    _pos.SetParam(CommandWrapper.POS_CURRENCY, currency);
                    _pos.SetParam(CommandWrapper.POS_PROFILE, profile);

                    _pos.SendAction(CommandWrapper.ACTION_PAYMENT);

                    // isPay is true, so ReadResponce gives up early, and reports RESP_BREAK, if
                    // the terminal times out before identifying the profile.
                    success = ReadResponce(parametres, _timeout, true, out responce);
                }
                finally
                {
                    _pos.CloseSession();
                }

                // The outcome is uncertain here: the code is not a clear decline, approval or
                // timeout (for example RESP_BREAK, 0 or -1). If a receipt id was collected, the
                // transaction may still exist on the terminal, so its status is looked up.
                if (!success && responce != CommandWrapper.RESP_DECLINE && responce != CommandWrapper.RESP_CONFIRM && responce != CommandWrapper.RESP_TIMEOUT)
                {
                    Logs.PosTerminal.Warning("Операция не успешна. Ищем id транзакции");
                    //получить статус транзакции
                    string transId = string.Empty;
                    foreach (string parameter in parametres)
                    {
                        // Only entries of the form "name^value" can carry the id. Split keeps just
                        // the text between the first and second '^', so a value containing '^'
                        // would be cut short.
                        if (!parameter.Contains('^'))
                            continue;

                        string[] pair = parameter.Split('^');
                        Logs.Payments.Info(parameter);
                        if (pair[0] == CommandWrapper.POS_TRANS_ID)
                        {
                            transId = pair[1];
                            Logs.PosTerminal.Info("Найден id транзакции {0}", transId);
                            break;
                        }
                    }

                    if (!string.IsNullOrEmpty(transId))
                    {
                        // A response of 0 means the native receive call threw. The receipt id is
                        // passed to the caller as the exception message instead of querying status
                        // now.
                        if(responce == 0)
                            throw new InvalidOperationException(transId);

                        Logs.PosTerminal.Info("Делаем до 3 попыток определить статус транзакции");
                        // Each status query opens a new session and appends to the same parametres
                        // list. Only TimeoutException is retried, 5 s apart; the first query that
                        // completes decides the result.
                        for (byte tryes = 0; tryes < 3; tryes++)
                        {
                            Logs.PosTerminal.Info("{0}-я попытка определить статус", tryes + 1);

                            try
                            {
                                success = GetOperationStatus(parametres, transId, 0, _logFolder + "/" + chequeId + ".log");
                                Logs.PosTerminal.Info("Определили статус предыдущей транзакции");
                                return success;
                            }
                            catch (TimeoutException)
                            {
                                Thread.Sleep(5000);
                            }
                        }
                        Logs.PosTerminal.Info("Не удалось определить статус предыдущей транзакции");
                        throw new TimeoutException();
                    }
                    else
                    {
                        Logs.PosTerminal.Info("Id транзакции не найдено");
                    }
                }
                // Reached when no status lookup returned. A terminal timeout is raised as an
                // exception rather than reported as false. If no session could be opened at all,
                // the method returns false.
                if (responce == CommandWrapper.RESP_TIMEOUT)
                    throw new TimeoutException();
            }
            return success;
        }

        /// <summary>
        /// The receipt id and its transaction receipt text from an earlier payment are sent with
        /// ACTION_REVERSAL. The result is true only on RESP_CONFIRM.
        /// </summary>
        public bool ReversalPayment(List<string> parametres, string receipt, string transReceipt, string profile)
        {
            bool success = false;

            if (string.IsNullOrEmpty(Address)) throw new Exception("Устройство должно быль инициализировано перед использованием");

            bool sessionOpened = OpenSession(_logFolder + "/" + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log");
            if (sessionOpened)
            {
                _pos.SetParam(CommandWrapper.POS_TRANS_ID, receipt);
                _pos.SetParam(CommandWrapper.POS_TRANS_RECEIPT, transReceipt);
                _pos.SetParam(CommandWrapper.POS_PROFILE, profile);

                _pos.SendAction(CommandWrapper.ACTION_REVERSAL);

                int responce;
                success = ReadResponce(parametres, _timeout, false, out responce);

                _pos.CloseSession();
                return success;
            }
            else
                return success;
        }

        public bool CloseDay(List<string> parametres, string profile, out string cause)
        {
            cause = string.Empty;
            if (string.IsNullOrEmpty(Address)) throw new Exception("Устройство должно быль инициализировано перед использованием");

            bool success = false;
            bool sessionOpened = OpenSession(_logFolder + "/" + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log");
            if (sessionOpened)
            {
                _pos.SetParam(CommandWrapper.POS_PROFILE, profile);

                _pos.SendAction(CommandWrapper.ACTION_CLOSE_DAY);
                int responce;
                // Day closing is given three times the configured timeout per wait.
                success = ReadResponce(parametres, _timeout * 3, false, out responce);
                if (!success)
                {
                    Logs.PosTerminal.Debug("Закрытие дня. resp={0}", responce);
                    // The failure cause carries the last response code, for example "resp=4" for a
                    // decline.
                    cause = "resp=" + responce;
                }
                _pos.CloseSession();
                return success;
            }
            else
            {
                cause = "Не открыли сессию";
                return success;
            }
        }

        /// <summary>
        /// Used directly and by Pay's recovery loop. It throws TimeoutException both when no
        /// session opens and when the terminal times out, which is the signal Pay's loop retries
        /// on. merchantId is not sent to the terminal.
        /// </summary>
        public bool GetOperationStatus(List<string> parametres, string transId, byte merchantId, string logPath = null)
        {
            bool success = false;
            if (string.IsNullOrEmpty(Address)) throw new Exception("Устройство должно быль инициализировано перед использованием");
            if (logPath == null)
                logPath = _logFolder + "/" + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";
            bool sessionOpened = OpenSession(logPath);
            if (sessionOpened)
            {
                int responce;
                try
                {
                    _pos.SetParam(CommandWrapper.POS_TRANS_ID, transId);
                    _pos.SendAction(CommandWrapper.ACTION_STATUS);
                    success = ReadResponce(parametres, _timeout, false, out responce);
                }
                finally
                {
                    _pos.CloseSession();
                }

                if (responce == CommandWrapper.RESP_TIMEOUT)
                    throw new TimeoutException();
                return success;
            }
            else
                throw new TimeoutException();
        }

        /// <summary>
        /// Asks the terminal for a copy of the last day-close report and splits its printable text
        /// into separate report blocks.
        /// </summary>
        public string[] GetCopyCloseDay()
        {
            if (string.IsNullOrEmpty(Address)) throw new Exception("Устройство должно быль инициализировано перед использованием");

            string sessionLogPath = _logFolder + "/" + "_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";
            bool sessionOpened = OpenSession(sessionLogPath);
            if (sessionOpened)
            {
                _pos.SendAction(CommandWrapper.ACTION_COPY_CLOSE_DAY);

                List<string> parametres = new List<string>(100);
                bool success;
                int responce;
                
                success = ReadResponce(parametres, _timeout, false, out responce);

                _pos.CloseSession();

                if (responce == CommandWrapper.RESP_TIMEOUT)
                    throw new TimeoutException();

                if (success)
                {
                    // Expects at most one returned entry starting with "print"; SingleOrDefault
                    // throws InvalidOperationException if several match.
                    string printStr = parametres.SingleOrDefault(x => x.StartsWith(CommandWrapper.POS_PRINT));
                    if (printStr != null)
                    {
                        string[] printStructure = printStr.Split('^');
                        if (printStructure.Length == 2 && !string.IsNullOrEmpty(printStructure[1]))
                        {
                            // Lines containing "******" act as separators. Text gathered before a
                            // separator is kept only if it exceeds 25 characters, so short
                            // fragments are dropped, and text after the last separator is not
                            // added. For example, "A\nB\n******" gives a block of length 4, which
                            // is discarded.
                            string[] strings = printStructure[1].Split('\n');

                            List<string> list = new List<string>();
                            StringBuilder builder = new StringBuilder(500);
                            for (int i = 0; i < strings.Length; i++)
                            {
                                if (strings[i].Contains("******"))
                                {
                                    if (builder.Length > 25)
                                        list.Add(builder.ToString());
                                    builder.Clear();
                                }
                                else
                                    builder.Append(strings[i]).Append('\n');
                            }
                            return list.ToArray();
                        }
                    }
                }
                // Null when the terminal did not confirm or returned no print text.
                return null;
            }
            else
                throw new InvalidOperationException("Не открыли сессию");
        }

        /// <summary>
        /// read responce from from pos_terminal
        /// </summary>
        /// <param name="parameters"> result list </param>
        /// <param name="timeout"> timeout </param>
        /// <param name="isPay"> if pay-operation. during this operation a LOT of RESP_MESSAGE codes</param>
        /// <param name="responce"> read status (used in pay-operations) </param>
        /// <returns> true, if operation was successful</returns>
        private bool ReadResponce(List<string> parameters, int timeout, bool isPay, out int responce)
        {
            bool readResult = true;
            bool success = false;
            // Preset to RESP_TIMEOUT so the out value is assigned even before the first receive
            // returns.
            responce = CommandWrapper.RESP_TIMEOUT;
            int paramSize;
            // Counts terminal timeouts. The pre-increment check ends reading on the third one.
            byte try_repeat = 0;
            // Set once RESP_IDENTIFIER arrives. Until then a payment timeout is treated as an
            // abort rather than retried.
            bool profileIdentified = false;

            while (readResult)
            {
                responce = _pos.ReceiveAnswer(timeout);
                Logs.PosTerminal.Debug("resp=" + responce);

                switch (responce)
                {
                    // An abort keeps every parameter gathered so far so the caller can still find
                    // a receipt id.
                    case CommandWrapper.RESP_BREAK:
                        ReadParameters(_pos.GetParamMaxLength(), parameters);
                        readResult = false;
                        break;
                    case CommandWrapper.RESP_INPUT:
                        ReadParameters(_pos.GetParamMaxLength(), parameters);
                        break;
                    case CommandWrapper.RESP_CONFIRM:
                        // Clears the list first, including anything the caller put in it, so on
                        // success it holds only the confirmation's parameters.
                        parameters.Clear();
                        paramSize = _pos.GetParamMaxLength();
                        ReadParameters(paramSize, parameters);
                        success = true;
                        readResult = false;
                        break;
                    // A decline keeps the earlier parameters and ends reading with success still
                    // false.
                    case CommandWrapper.RESP_DECLINE:
                        paramSize = _pos.GetParamMaxLength();
                        ReadParameters(paramSize, parameters);
                        readResult = false;
                        break;
                    case CommandWrapper.RESP_MESSAGE:
                        ReadParameters(_pos.GetParamMaxLength(), parameters);
                        break;
                    case CommandWrapper.RESP_TIMEOUT:
                        // For a payment before profile identification, the loop ends at once and
                        // the code is rewritten to RESP_BREAK, which sends Pay into its
                        // status-recovery path instead of throwing TimeoutException.
                        if (isPay && !profileIdentified)
                        {
                            readResult = false;
                            responce = CommandWrapper.RESP_BREAK;
                        }
                        if (++try_repeat > 2)
                            readResult = false;
                        break;
                    case CommandWrapper.RESP_KEEPALIVE:
                        ReadParameters(_pos.GetParamMaxLength(), parameters);
                        break;
                    case CommandWrapper.RESP_IDENTIFIER:
                        profileIdentified = true;
                        ReadParameters(_pos.GetParamMaxLength(), parameters);
                        break;
                    // -1 comes from ReceiveAnswer when the thread is aborted.
                    case -1:
                        readResult = false;
                        break;
                    // Includes 0, which ReceiveAnswer returns when the native call throws.
                    default:
                        Logs.PosTerminal.Debug("Unexpected responce: {0}", responce);
                        readResult = false;
                        break;
                }
            }

            return success;
        }

        /// <summary>
        /// Reads every name/value pair of the current response into the list. Names use a
        /// 20-character buffer and values use twice the given length, so a maximum of 512 gives a
        /// 1024-character buffer.
        /// </summary>
        private void ReadParameters(int length, List<string> parameters)
        {
            string param = string.Empty;
            string val = string.Empty;

            bool getResult = _pos.GetFirstParameter(out param, 20, out val, length * 2);
            Logs.PosTerminal.Debug(param + "=" + val);
            // The first pair is added whenever the read succeeds. Later pairs are added only when
            // their name is non-empty.
            if (getResult)
                parameters.Add(param + "^" + val);

            while (getResult)
            {
                getResult = _pos.GetNextParameter(out param, 20, out val, length * 2);
                if (getResult && !string.IsNullOrEmpty(param))
                {
                    parameters.Add(param + "^" + val);
                    Logs.PosTerminal.Debug(param + "=" + val);
                    if (param == CommandWrapper.POS_TRANS_ID)
                        OnTransReceiptGotten?.Invoke(val);
                }
            }
        }
    }
}
