/*
 * Public entry point of the terminal driver. Init finds the terminal's serial port and probes it;
 * the payment, close-day and reversal calls then run the exchanges of the device part, log the
 * tags to a file and turn them into the caller's parameter list. The port name kept in Address
 * acts as the gate: every operational call throws while it is empty, so Init must succeed first.
 * Each call also reassigns _logPath, which the device and logging parts write to, so packet traces
 * land in the file of the latest operation.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Hardware.PosTerminal.External;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    public partial class Ingenico_UC180B : IPos
    {
        /// <summary>
        /// _address and _locker are static, shared by every instance, and set up once in the static
        /// constructor.
        /// </summary>
        private static string _address;
        private static object _locker;
        private string _logFolder;
        private string _logPath;
        private SerialPort _port;
        /// <summary>
        /// A fixed probe packet written by Init; any non-empty reply counts as a live terminal.
        /// </summary>
        private byte[] testHandshake = new byte[] { 2, 0, 0, 0, 0 };

        static Ingenico_UC180B()
        {
            _locker = new object();
            _address = "м.Зразкове, вул Прикладна 1";

            // The configured address replaces the built-in default. If reading it throws, the
            // default is restored and an error is logged.
            try
            {
                _address = ApplicationConfig.Instance.Point.Address;
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error("Ошибка получения адреса для чека. Error {0}", ex.ToString());
                _address = "м.Зразкове, вул Прикладна 1";
            }
        }

        /// <summary>
        /// Holds the last failure text set by the device part; later operations overwrite it, and
        /// Pay, CloseDay and ReversalPayment read it for their logs.
        /// </summary>
        public string ErrorInfo { get; private set; }
        /// <summary>
        /// Raised by ListAddParameters with the invoice text whenever a reply carries an INVOICE
        /// tag.
        /// </summary>
        public event Action<string> OnTransReceiptGotten;
        /// <summary>
        /// Port name of the probed terminal; only a successful Init sets it, and each operation
        /// checks it.
        /// </summary>
        public string Address { get; private set; }

        /// <summary>
        /// Работа с посом Ingenico_UC180B
        /// </summary>
        public Ingenico_UC180B()
        {
        }

        public string GetBankName()
        {
            return "Аваль NFC";
        }

        /// <summary>
        /// Метод инициализации устройства
        /// </summary>
        public bool Init(out string msg, string profile, int timeout, string logFolder)
        {
            bool result = false;
            msg = "Пос термінал не ініційовано";

            try
            {
                Logs.PosTerminal.Info("Инициализация устройства NFC от банка Аваль");

                _logFolder = logFolder;
                // The log folder is created if it is missing.
                if (!System.IO.Directory.Exists(_logFolder)) System.IO.Directory.CreateDirectory(_logFolder);

                // The monthly log name uses the year and month numbers without padding, so the
                // fifth month gives a name ending in _5.log.
                _logPath = _logFolder + @"/_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";
                Logging(_logPath, @"Начало инициализация устройства NFC", false);

                // Only the first port matching the device pattern is probed; any other matches are
                // ignored.
                string[] listPort = SerialPortsHelper.GetPortsOfConnectedDevice("*iUC180*");
                if (listPort == null || !listPort.Any())
                {
                    msg = "Нема портів для пошуку";
                    throw new InvalidOperationException("Нет доступных портов для поиска");
                }

                try
                {
                    byte[] responce = new byte[2];

                    OpenPort(listPort[0]);

                    // Writes the probe directly, waits 100 ms, then Read blocks for up to the 2 s
                    // ReadTimeout. A timeout throws and is logged below, leaving Address unset.
                    _port.Write(testHandshake, 0, testHandshake.Length);
                    Thread.Sleep(100);
                    int read = _port.Read(responce, 0, responce.Length);
                    if (read > 0)
                    {
                        Logs.PosTerminal.Info("Подключение к терминалу есть");
                        msg = "Пос термінал ініційовано успішно";
                        Address = _port.PortName;

                        // Returns from inside the try, and the finally still closes the port, so
                        // each later operation reopens it by name.
                        return true;
                    }
                    else
                        Logging(_logPath, "Попытка подключение на порту {0} провалилась", false, listPort[0]);
                }
                catch (Exception ex)
                {
                    Logs.PosTerminal.Error(ex.ToString());
                }
                finally
                {
                    ClosePort();
                }

                Logs.PosTerminal.Info("Подключение к NFC отсутствует");
                Logging(_logPath, "Подключение к NFC отсутствует", false);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
            }

            // Every path that reaches here reports failure.
            msg = "Пос термінал не ініційовано";

            return result;
        }

        /// <summary>
        /// Получение строки параметров перевода
        /// </summary>
        public bool Pay(List<string> parametres, uint amount, string currency, string chequeId, string profile)
        {
            bool result = false;

            // Throws, rather than returning false, when Init has not succeeded.
            if (String.IsNullOrEmpty(Address))
                throw new Exception("Устройство должно быль инициализировано перед использованием");

            try
            {
                // Packet traces for this payment go to a file named after chequeId.
                _logPath = _logFolder + @"/" + chequeId + ".log";

                Dictionary<TagResponse, string> resultChek = new Dictionary<TagResponse, string>();

                string retCode;

                // profile is passed to the purchase as the merchant ID.
                bool successOperation = Purchase(amount, profile, resultChek, out retCode);

                // On success, true also requires RC to be exactly "0".
                if (successOperation)
                    result = resultChek[TagResponse.RC] == "0";
                else
                {
                    // When the purchase was approved with RC "0" but the confirm failed, RC is
                    // replaced by the confirm's code. If no confirm reply came this is "-1", and
                    // the receipt then shows the cancelled text with code -1.
                    if (resultChek.ContainsKey(TagResponse.RC) && resultChek[TagResponse.RC] == "0")
                        resultChek[TagResponse.RC] = retCode;
                    else
                    {
                        // ErrorInfo is whatever the device part last set, which may come from an
                        // earlier call.
                        string info = ErrorInfo;

                        Logging(_logPath, info, true);
                        Logs.PosTerminal.Info(info);
                    }
                }

                LoggingDictionary(_logPath, resultChek);
                // Parameters are built even after a failure. With no tags, ListAddParameters
                // throws and the catch logs it, leaving parametres unchanged.
                ListAddParameters(parametres, resultChek);
                LoggingList(_logPath, parametres, true);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
                Logging(_logPath, ex.ToString(), false);
            }

            return result;
        }

        /// <summary>
        /// Закрытие дня
        /// </summary>
        public bool CloseDay(List<string> parametres, string profile, out string cause)
        {
            if (String.IsNullOrEmpty(Address))
                throw new Exception("Устройство должно быль инициализировано перед использованием");

            cause = null;
            // Close-day messages go to the monthly log file.
            _logPath = _logFolder + @"/_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";

            if (String.IsNullOrEmpty(profile))
            {
                cause = "В функцию закрытия дня передан пустой мерчант";
                Logging(_logPath, cause, false);
                Logs.PosTerminal.Info(cause);
                return false;
            }

            bool result = false;

            try
            {
                Logging(_logPath, "Закрытие дня по мерчанту " + profile, false);

                Dictionary<TagResponse, string> dictionary = new Dictionary<TagResponse, string>();
                // A fresh dictionary is used on each call, since Settlement adds tags with Add.
                result = Settlement(profile, dictionary);

                if (result)
                    Logging(_logPath, "Закрытие дня прошло успешно", false);
                else
                    Logging(_logPath, "Закрытие дня прошло не успешно. Возможная причина: " + ErrorInfo, false);

                LoggingDictionary(_logPath, dictionary);

                // Parameters are built from whatever tags came back, even when Settlement returned
                // false.
                ListSettlement(parametres, dictionary);
                LoggingList(_logPath, parametres, false);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
                Logging(_logPath, ex.ToString(), false);
            }

            return result;
        }

        /// <summary>
        /// Отмены  транзакции
        /// </summary>
        public bool ReversalPayment(List<string> parametres, string receipt, string transReceipt, string profile)
        {
            if (String.IsNullOrEmpty(Address))
                throw new Exception("Устройство должно быль инициализировано перед использованием");

            bool result = false;
            _logPath = _logFolder + @"/_" + DateTime.Now.Year + "_" + DateTime.Now.Month + ".log";

            if (String.IsNullOrEmpty(receipt) || String.IsNullOrEmpty(profile))
            {
                string info = "В функцию отмены транзакции передано пустые параметры - receipt или profile";
                Logging(_logPath, info, false);
                Logs.PosTerminal.Info(info);
                return false;
            }

            try
            {
                Logging(_logPath, "Отмена транзакции по чеку " + receipt, false);
                uint invoice;

                // receipt must parse as uint; otherwise only the file log records the rejection
                // and false is returned.
                if (uint.TryParse(receipt, out invoice))
                {
                    Dictionary<TagResponse, string> resultChequeVoid = new Dictionary<TagResponse, string>();

                    // Void accepts RC "0" or "0000", but this result also requires the text "0".
                    // The && skips the RC lookup when Void returns false.
                    result = Void(invoice, profile, resultChequeVoid) && resultChequeVoid[TagResponse.RC] == "0";

                    string info = result
                      ? "Операция по отмене транзакции прошла успешно"
                      : "Операция по отмене транзакции потерпела неудачу, возможная причина: " + ErrorInfo;

                    Logging(_logPath, info, false);
                    LoggingDictionary(_logPath, resultChequeVoid);

                    // Parameters are built even for a failed cancellation, as long as some tags
                    // came back.
                    ListAddParameters(parametres, resultChequeVoid);
                    LoggingList(_logPath, parametres, false);
                }
                else
                {
                    Logging(_logPath, "receip не является числом. Операция отмены транзакции не выполнено", false);
                }
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
                Logging(_logPath, ex.ToString(), false);
            }

            return result;
        }

        public string[] GetCopyCloseDay()
        {
            // This operation and GetOperationStatus throw NotImplementedException on every call.
            throw new NotImplementedException("В протоколе NFC данная функциональность отсутствует");
        }

        public bool GetOperationStatus(List<string> parametres, string transId, byte merchantId, string logPath = null)
        {
            throw new NotImplementedException("В протоколе NFC данная функциональность отсутствует");
        }

        public string GetSoftwareVersion()
        {
            return "Аваль NFC(?)";
        }
    }
}
