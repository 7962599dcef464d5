using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Diagnostics;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Modem
{
    public abstract class Modem : IDisposable
    {

        protected SerialPort _serialPort;
        private string _serialNumber;
        protected string _modelName;
        private string _imsi;
        private string _firmwareVersion;
        private string _port;
        private static string _operatorName;
        protected ICellOperator _currentOperator;
        private bool _disposed;
        private int _lastSignal;
        private Modem _gsmModem;

        public int PortSpeed { get; set; }

        public string Imei { get; protected set; }

        protected Modem()
        {
        }

        public virtual bool CreateOpenedPort(SerialPortParameters parameters)
        {
            try
            {
                _serialPort = new SerialPort(parameters.PortName, parameters.BaudRate, parameters.Parity, parameters.DataBits, parameters.StopBits)
                {
                    ReadTimeout = parameters.ReadTimeout,
                    WriteTimeout = parameters.WriteTimeout,
                    Handshake = parameters.Shake,
                    RtsEnable = parameters.RtrEnable,
                    DtrEnable = parameters.DtrEnable
                };
                _serialPort.Open();
                // The half-second pause lets the modem settle after Open; the discards then drop
                // any boot or echo bytes so the first command's reply is not mixed with old data.
                Thread.Sleep(500);
                _serialPort.DiscardInBuffer();
                _serialPort.DiscardOutBuffer();

                return true;
            }
            catch (Exception oex)
            {
                ModemLog.Debug("Ошибка открытия порта {0} {1}", parameters.PortName, oex);
                return false;
            }
        }


        #region Модемные функции

        protected void DoCommand(string data)
        {
            // Every command goes through WritePort, which adds the "AT" prefix and CRLF, so
            // callers pass only the part after "AT", for example "+CGMI".
            WritePort(data);
            // The 100 ms pause gives the modem time to start replying before ReadPort takes one
            // buffer's worth; slower commands add their own longer sleeps.
            Thread.Sleep(100);
        }

        /// <summary>
        /// Поиск и проверка работоспособности модема на данном порту.  Инициализация внутренних объектов модема.
        /// </summary>
        /// <param name="port">Порт для проверки</param>
        /// <returns></returns>
        public ModemResult Init(object port)
        {
            //Ищем RS-232 интерфейс модема
            SerialPortParameters parameters;
            // Every port is probed at 115200 baud with a 1000 ms read and write timeout; a modem
            // fixed at another speed will not answer and comes back as NoHardware.
            parameters = new SerialPortParameters(port.ToString(), 115200, 1000);

            return InitModem(parameters);

        }

        protected string ReadPort(int timeout = 0)
        {
            // The old timeout is saved before the null check so the finally-like restore below has
            // a value; when _serialPort is null the 100 is never used because the method returns
            // at once.
            var oldTimeout = _serialPort == null ? 100 : _serialPort.ReadTimeout;

            if (_serialPort == null)
                return string.Empty;

            try
            {
                byte[] readBuffer = new byte[4096];

                //Таймаут операции ожидания данных, которые нужно считать, используется для исключения зависания системы при отсутствии долгого ответа на наш запрос.
                if (timeout > 0)
                {
                    _serialPort.ReadTimeout = timeout;
                }

                // Выполняем чтение из порта модема
                int readCount = 0;
                // Выполняем в отдельном потоке дабы задать таймаут. При использовании SerialPort.ReadTimeout при первом запуске модема есть вероятность его зависания при определении типа и прошивки модема
                // хотя IntelliSence при навещивании на операцию чтения утверждает что "Reads a number of characters from the input buffer while using a specified time-out value."
                var rad = new Thread(() =>
                {
                    try
                    {
                        // One Read call returns whatever bytes are already buffered, so a reply
                        // that arrives in pieces can be cut off; callers make up for this with the
                        // sleeps after DoCommand.
                        readCount = _serialPort.Read(readBuffer, 0, readBuffer.Length);
                    }
                    catch (Exception ex)
                    {
                        ModemLog.Info(ex.Message);
                    }
                });
                rad.IsBackground = true;
                rad.Name = Thread.CurrentThread.Name + "/t_164";
                rad.Start();
                // The worker gets 4000 ms no matter what ReadTimeout or the timeout argument say,
                // so every read blocks the caller for at most about four seconds.
                rad.Join(4000);

                // если чтение не успело пройти, но завершилось по таймауту
                if (rad.IsAlive)
                {
                    // Thread.Abort only works on .NET Framework; on .NET the reader is left to end on
                    // the port's ReadTimeout.
#if NETFRAMEWORK
                    rad.Abort();
#endif
                    throw new TimeoutException();
                }

                // The timeout is restored only on success here; the timeout and error paths
                // restore it again after the catch blocks.
                _serialPort.ReadTimeout = oldTimeout;

                byte[] received = new byte[readCount];
                Array.Copy(readBuffer, received, readCount);


                // ASCII maps every byte above 0x7F to '?', so non-Latin text from the modem only
                // survives when the reply is hex-encoded, as ParsePhoneNumber expects.
                string answer = Encoding.ASCII.GetString(received);


                if (string.IsNullOrEmpty(answer))
                    answer = string.Empty;

                ModemLog.Info("<- {0}: {1}", _serialPort.PortName, answer);

                return answer;
            }
            catch (TimeoutException)
            {
                ModemLog.Debug(string.Format("<- {0}: TimeoutException({1})", _serialPort.PortName, _serialPort.ReadTimeout));
            }
            catch (Exception ex)
            {
                ModemLog.Debug($"Ошибка при чтении из порта {ex}");
            }
            _serialPort.ReadTimeout = oldTimeout;

            return string.Empty;
        }

        protected void CloseSerialPort()
        {
            try
            {
              
                if (_serialPort != null)
                {
                    _port = _serialPort.PortName;
                    ModemLog.Info("Закрываем порт {0} модема ", _port);

                    if (_serialPort.IsOpen)
                        _serialPort.Close();
                    else
                        _serialPort.Dispose();

                    _serialPort = null;
                    ModemLog.Info("Закрыли порт {0}.", _port);
                    Thread.Sleep(500);
                }
            }
            catch (Exception ex)
            {
                Logs.Modem.Warning("Ошибка при закрытии ком-порта {0}: {1}", _serialPort?.PortName, ex);
            }
        }

        /// <summary>
        /// Выяснение производителя и модели модема.
        /// </summary>
        /// <returns>Строка содержащая производителя и модель модема</returns>
        /// <remarks>
        /// В большинстве случаев просто запускаем DoCommand, выполнение завершается успешно. Но компания HUAWEI слепила свой велосипед.
        /// HuaweiE352* не поддерживает указанную ниже команду поэтому возвращаемся к старому K3765 является Huawei K3765
        /// </remarks>
        protected virtual string DefineModemName()
        {
            // The result is cached in _modelName, so the AT queries run only the first time; an
            // empty result is not cached and the queries repeat on the next call.
            if (string.IsNullOrEmpty(_modelName))

            {
                GsmModem gsmModem = null;
                ModemLog.Debug("Забираем производителя и модель модема");
                DoCommand(Commands.Manufacturer); // Команда чтения модели из модема (+CGMM? -> +CGMI - ewse)

                // Анализируем полученный ответ
                var answer = ReadPort();
                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    ModemLog.Debug(
                        "производитель не определен answer.IndexOf('OK', StringComparison.OrdinalIgnoreCase) < 0");
                    return string.Empty;
                }

                // This takes the first line between two CRLFs that holds only letters, digits,
                // spaces, '|', '.', '_' or '-'; with echo on, the echoed command line ends in a
                // bare CR, so the match finds the reply line, for example "\r\nhuawei\r\n" gives
                // "huawei".
                string manufacturer = Regex.Match(answer, @"\r\n([\w|\d| |._-]*)\r\n",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;
                if (string.IsNullOrEmpty(manufacturer))
                {
                    // This fallback handles replies that start with the echoed "AT+CGMI" and where
                    // the regex found nothing, by taking the text after the first LF up to the
                    // next CR.
                    if (answer.StartsWith("AT+CGMI", StringComparison.InvariantCultureIgnoreCase))
                    {
                        var index = answer.IndexOf('\n');
                        if (index > 0)
                        {
                            answer = answer.Substring(index + 1);
                            index = answer.IndexOf('\r');
                            if (index > 0)
                            {
                                manufacturer = answer.Substring(0, index);
                            }
                        }

                        if (string.IsNullOrEmpty(manufacturer))
                        {
                            answer = answer.Replace("\r", "").Replace("\n\n", "\n");
                            var ss = answer.Split('\n');
                            // This assumes at least two lines remain after the CRs are removed; a
                            // one-line reply throws IndexOutOfRange here, and nothing in this
                            // method catches it.
                            manufacturer = ss[1].Trim();
                        }
                    }
                }

                if (!string.IsNullOrEmpty(manufacturer))
                {
                    // Only direct subclasses of GsmModem are tried, in reflection order; the first
                    // one whose DefineModemName result appears in the lowercased manufacturer
                    // wins.
                    IEnumerable<Type> modemTypes = from x in Assembly.GetAssembly(typeof(GsmModem)).GetTypes()
                        where x.BaseType == typeof(GsmModem) && !x.IsAbstract
                        select x;

                    foreach (var modemType in modemTypes)
                    {
                        gsmModem = (GsmModem)Activator.CreateInstance(modemType);
                        // Each candidate shares this object's open port rather than opening its
                        // own, so it must not close or reconfigure it.
                        gsmModem.BasePort = _serialPort;
                        // The match is a plain substring test against the lowercased manufacturer,
                        // so the candidate's DefineModemName must return lowercase text to ever
                        // match.
                        if (manufacturer.ToLower().Contains(gsmModem.DefineModemName()))
                        {
                            _gsmModem = gsmModem;
                            break;
                        }
                    }
                }

                DoCommand(Commands.Model); // Команда чтения модели из модема (+CGMM? -> +CGMI - ewse)

                // Анализируем полученный ответ
                answer = ReadPort();
                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                    return string.Empty;

                var       model = Regex.Match(answer, @"\r\n([\w|\d| |._-]*)\r\n", RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;

                // Если производителем является Huawei и модель E352 то выполняем команду попытки доступа к внутренней структуре модема (i-deal)
                // если доступ разрешен ответом будет COM порт внутреннего интерфейса модема
                if ((manufacturer.ToLower().Contains("huawei")) && model.ToLower() == "e352")
                {
                    Logs.Modem.Info("Забираем внутреннюю модель");
                    DoCommand(Commands.Version);

                    answer = ReadPort();
                    if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                    {
                        _modelName = manufacturer + " " + model;
                    }
                    else
                    {
                        string[] aa = answer.Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                        var found = false;
                        // The loop index is a byte, so a reply of more than 255 lines would wrap
                        // and never end; real Version replies are far shorter.
                        for (byte i = 0; i < aa.Length; i++)
                        {
                            if ((aa[i].ToLower().Contains("intu")) && (aa[i].ToLower().Contains("e352")))
                            {
                                int x = aa[i].ToLower().IndexOf("e352", StringComparison.InvariantCultureIgnoreCase);
                                // The model name is cut from the "e352" position to the end of the
                                // line, so any suffix after it is kept, for example "INTU:
                                // E352Bu-1" gives "E352Bu-1".
                                _modelName = manufacturer + " " + aa[i].Substring(x);
                                found = true;
                                break;
                            }
                        }

                        if (!found) _modelName = manufacturer + " " + model;
                    }
                }
                else _modelName = manufacturer + " " + model;
                ModemLog.Info("Модель {0}", _modelName);
                // gsmModem holds the last candidate tried even when none matched, so SetFullName
                // may be called on an unselected instance.
                if (gsmModem != null) gsmModem.SetFullName(_modelName);
            }
            return _modelName;
        }

        protected virtual void SetFullName(string name)
        {

        }

        /// <summary>
        /// Быстро проверяет, определяли ли мы имя модема. Если да, то возвращает его...
        /// В противном случае идет в модем и определяет его марку/имя
        /// </summary>
        /// <returns></returns>
        public virtual string GetModemName()
        {
            if (!string.IsNullOrEmpty(_modelName))
                return _modelName;

            return DefineModemName();
        }

        /// <summary>
        /// Выяснение версии прошивки модема
        /// </summary>
        /// <returns>Версия прошивки модема</returns>
        public string GetFirmwareVersion()
        {
            // When a vendor subclass was matched, the firmware is not queried at all and an empty
            // string is returned.
            if (_gsmModem != null)
            {
                return "";
            }

            if (string.IsNullOrEmpty(_firmwareVersion))
            {
                ModemLog.Debug("Забираем версию прошивки модема");
                DoCommand(Commands.Firmware);

                var answer = ReadPort();
                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return string.Empty;
                }

                _firmwareVersion = Regex.Match(answer, @"\r\n([\w|\d| |._-]*)\r\n",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;
                ModemLog.Info("Прошивка {0}", _firmwareVersion);
            }

            return _firmwareVersion;
        }

        /// <summary>
        /// Получает IMEI модема
        /// </summary>
        /// <returns>IMEI модема</returns>
        public string GetSerialNumber()
        {
            if (string.IsNullOrEmpty(_serialNumber))
            {
                ModemLog.Debug("[Modem] Забираем IMEI модема");
                DoCommand(Commands.IMEI);

                // Анализируем полученный ответ
                string answer = ReadPort();
                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // On failure the field is set to "undefined", which is not empty, so later
                    // calls return "undefined" without asking again while this call returns empty.
                    _serialNumber = "undefined";
                    return string.Empty;
                }

                // The IMEI is the first run of digits that ends a line.
                _serialNumber = Regex.Match(answer, @"(\d+)\r\n",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;
                ModemLog.Info("IMEI {0}", _serialNumber);
            }
            return _serialNumber;
        }

        /// <summary>
        /// Выяснение IMSI сим-карты модема
        /// </summary>
        /// <returns>IMSI модема</returns>
        public string GetIMSI()
        {
            if (string.IsNullOrEmpty(_imsi))
            {
                ModemLog.Debug("Забираем IMSI модема");
                DoCommand(Commands.IMSI);

                // Анализируем полученный ответ
                string answer = ReadPort();
                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                    return string.Empty;

                // The first digit run anywhere in the reply is taken; with echo on this can be a
                // digit inside the echoed command instead of the IMSI.
                _imsi = Regex.Match(answer, @"(\d+)",
                    RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[1].Value;
                ModemLog.Info("IMSI {0}", _imsi);
            }
            return _imsi;
        }

        /// <summary>
        /// Возвращает Баланс Симкарты
        /// </summary>
        /// <returns></returns>
        public string GetBalance()
        {
            // Balance and phone-number requests go to the matched vendor object when there is one,
            // so its override of the Ex method is used.
            if (_gsmModem != null)
                return _gsmModem.GetBalanceEx();
            ModemLog.Debug("_gsmModem = null");
            return GetBalanceEx();

        }

        /// <summary>
        /// Вернуть текущий баланс сим-карты
        /// </summary>
        protected virtual string GetBalanceEx()
        {
            if (_currentOperator != null)
            {
                ModemLog.Debug("Забираем баланс модема");
                // This is a USSD request with result code presentation on (1) and data coding
                // scheme 15; the code to dial comes from the operator object.
                var cmd = $"{Commands.SendUSSD}=1,{_currentOperator.GetBalanceServiceNumber()},15";
                DoCommand(cmd);
                // The six-second wait covers the network round trip of the USSD reply; ReadPort
                // then takes only what has arrived by then.
                Thread.Sleep(6000); // Ответ приходит в течении 2-х секунд. Для старта сети - нужно больше времени.
                var answer = ReadPort();

                var data = answer.Split('\n');

                // At least three lines are needed, meaning the echo, the OK and the +CUSD line;
                // otherwise null is returned.
                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0 || data.Length < 3)
                    return null;

                string buf = "";

                for (int i = 0; i < data.Length; i++)
                {
                    data[i] = data[i].ToLower();
                    // The longest line holding one of the balance keywords wins; the check runs on
                    // the lowercased line, so the keywords must be lowercase.
                    if (data[i].Length > buf.Length && (data[i].Contains("balans") || data[i].Contains("rahun") || data[i].Contains("баланс, рахун") || data[i].Contains("рахун")))
                        buf = data[i];
                }

                if (buf.Length > 6)
                {
                    try
                    {
                        // The USSD text is the first quoted part of the +CUSD line; a line with no
                        // quote throws here and falls to the catch, which returns null.
                        string response = buf.Split('"')[1];
                        return ParseBalance(response);
                    }
                    catch (Exception ex)
                    {
                        Logs.Modem.Error(ex.ToString());
                    }
                }
            }
            else
                ModemLog.Info("Найден модем с неизвестным оператором");

            return null;
        }

        /// <summary>
        /// Вернуть номер телефона сим-карты
        /// </summary>
        /// <returns>Номер телефона</returns>
        public string GetPhoneNumber()
        {
            // The fixed three-second pause comes before every phone-number request, on top of the
            // six seconds spent inside the Ex method.
            Thread.Sleep(3000);
            if (_gsmModem != null)
                return _gsmModem.GetPhoneNumberEx();
            ModemLog.Debug("_gsmModem = null");
            return GetPhoneNumberEx();
        }

        /// <summary>
        /// Вернуть номер телефона сим-карты
        /// </summary>
        /// <returns>Номер телефона</returns>
        protected virtual string GetPhoneNumberEx()
        { if (_currentOperator != null)
            {
                ModemLog.Debug("Забираем номер телефона симкарты");

                var cmd = $"{Commands.SendUSSD}=1,{_currentOperator.GetPhoneNumber()},15";
                DoCommand(cmd);
                Thread.Sleep(6000); // Даем модему 
                var answer = ReadPort();

                var data = answer.Split('\n');

                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0 || data.Length < 3)
                    return null;

                // The first +CUSD line is used; it is not checked for being a reply to this
                // request.
                var response = data.FirstOrDefault(x => x.Contains("+CUSD:"));
                if (response != null)
                    if (response.Length > 6)
                        try
                        {
                            var number = response.Split('"')[1];
                            return ParsePhoneNumber(number);
                        }
                        catch (Exception ex)
                        {
                            Logs.Modem.Error(ex.ToString());
                        }
            }
            else
                ModemLog.Info("Найден модем с неизвестным оператором");

            return null;
        }

        /// <summary>
        /// Вернуть UID (номер) подключенного оператора сети.
        /// </summary>
        /// <returns>Номер оператора сети в соответствии с кодировкой UIDs</returns>
        /// <remarks>
        /// Вообще есть команда выяснения подключенного оператора сети AT+COPS?
        /// Ответ будет +COPS: <number>,<format>,"<oper>" - где <number> - номер оператора. Да-да ДА! это даже написано в описании
        /// однако по факту может возвратить: нет связи, код операными, имя операными или вообще пустой ответ
        /// Для того чтобы всегда получать одинаковый ответ необходимо выполнить команду AT+COPS=0,2 - которая говорит модему
        /// вести себя смартфонам по указанному протоколу. после этого повторяем команду AT+COPS? и получаем что то напоминающее правду.
        /// </remarks>
        public int GetOperatorUID()
        {
            // _operatorName is static, so all Modem instances share it, and with two modems the
            // last call wins.
            _operatorName = "";
            try
            {
                ModemLog.Debug("Забор значения текущего оператора связи");
                // "=0,2" sets automatic selection with numeric operator format, so +COPS? returns
                // the MCC and MNC as digits; the regex at the query below depends on that.
                DoCommand(Commands.OperatorUID + "=0,2");
                Thread.Sleep(500);
                var answer = ReadPort();

                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    // If numeric format is refused, this tries alphanumeric format ("=0,0"); the
                    // name is then passed to int.Parse, which throws for a non-numeric name, and
                    // the outer catch returns 0.
                    DoCommand(Commands.OperatorUID + "=0,0");
                    Thread.Sleep(500);
                    answer = ReadPort();
                    //если что-то накосячили то например GT3131u в ответ на COPS=0,0 ничего не выдает
                    if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        DoCommand(Commands.OperatorUID + "?");
                        Thread.Sleep(500);
                        answer = ReadPort();
                        if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            var data = answer.Split('\n');
                            _operatorName = data.FirstOrDefault(x => x.Contains("+COPS:"));
                            // FirstOrDefault can return null when no line holds "+COPS:", and the
                            // Split then throws; the outer catch turns that into 0.
                            var name = _operatorName.Split(',');
                            if (name.Length > 2)
                            {
                                _operatorName = name[2].Replace("\"", "");
                                ModemLog.Debug("Найден оператор {0}", _operatorName);
                                return int.Parse(_operatorName);
                            }else
                                _operatorName = "";
                        }

                    }
                    return 0;
                }

                DoCommand(Commands.OperatorUID + "?");
                Thread.Sleep(500);
                answer = ReadPort();
                if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return 0;
                }

                // Group 4 is the quoted numeric operator, for example '+COPS: 0,2,"25501",2' gives
                // 25501.
                var UID = Regex.Match(answer, "(\\+COPS: )?(\\d*),(\\d*),\"(\\d*)\"",
               RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[4].Value;



                try
                {
                    return int.Parse(UID);
                }
                catch (Exception e)
                {
                    ModemLog.Debug("Не верный ответ на команду {0} {1} ", Commands.OperatorUID, e);
                }
            }
            catch (Exception)
            {
            }

            return 0;
        }

        /// <summary>
        /// Возвращает оператора сети по его UID (номеру)
        /// </summary>
        protected virtual ICellOperator GetOperator()
        {
            int UID = GetOperatorUID();
            // When the IMSI does not begin with the network's code, which can happen when roaming
            // or on a failed query giving 0, the first five IMSI digits are used as the code
            // instead.
            if (string.IsNullOrEmpty(_imsi) == false && _imsi.StartsWith(UID.ToString()) == false)
            {
                try
                {
                    // Five digits assume a two-digit MNC; for a three-digit MNC this takes only
                    // part of it.
                    UID = int.Parse(_imsi.Substring(0, 5));
                }
                catch (Exception)
                {
                }
            }

            if (UID > 0)
            {
                ModemLog.Debug("Есть значение оператора {0}", UID);
                // Every concrete class in the assembly that implements ICellOperator is built with
                // its parameterless constructor and asked for its codes.
                var opTypes = from x in Assembly.GetAssembly(typeof(ICellOperator)).GetTypes()
                    where x.GetInterface(typeof(ICellOperator).Name) != null && !x.IsAbstract
                    select x;

                foreach (var opType in opTypes)
                {
                    var op = (ICellOperator)Activator.CreateInstance(opType);
                    // Array.BinarySearch needs GetOperatorUIDs to return an ascending array; an
                    // unsorted array can miss a code that is present.
                    if (Array.BinarySearch(op.GetOperatorUIDs(), UID) >= 0)
                    {
                        ModemLog.Debug("Оператор {0}", op.GetOperatorName());
                        // The operator is stored in both objects because balance and phone
                        // requests may run on either one.
                        if (_gsmModem != null) _gsmModem._currentOperator = op;
                        _currentOperator = op; //должна хранится ссылка на интерфейс чтобы получать номер и баланс
                        return op;
                    }
                }
            }
            return null;
        }

        public ICellOperator Operator => _currentOperator;

        /// <summary>
        /// Writes a command to the serial port
        /// </summary>
        /// <param name="message">Text for printing on serial port</param>
        protected void WritePort(string message)
        {
            if (_serialPort != null)
            {
                ModemLog.Info($"-> {Port}: AT{message}");
                // модему должна предшествовать команда AT поэтому добавляем её
                var buffer = Encoding.ASCII.GetBytes("AT" + message + "\r\n");
                // байтовый массив записываем в порт   

                try
                {
                    _serialPort.Write(buffer, 0, buffer.Length);
                }
                catch (TimeoutException)
                {
                    ModemLog.Warning("Запись в порт модема вылетела по таймауту");
                }
                catch (Exception ex)
                {
                    ModemLog.Warning("Ошибка записи в порт модема {0}", ex.Message);
                }
            }
        }

        /// <summary>
        /// Инициализация модема. Выполнение начальных команд
        /// </summary>
        /// <returns>Возвращает результат операции: был ли модем найден и вакантен</returns>
        protected virtual ModemResult InitModem(SerialPortParameters parameters)
        {
            if (CreateOpenedPort(parameters) == false)
                return ModemResult.Error;

            // Выполняем команду инициализации модема
            DoCommand(Commands.Initialize);
            Thread.Sleep(400);

            // Анализируем полученный ответ
            var answer = ReadPort();
            // Only a reply containing OK to the init command counts as a modem; all other queries
            // below are for detail and do not change the result, which is always Ok from here on.
            if (answer.IndexOf("OK", StringComparison.InvariantCultureIgnoreCase) >= 0)
            {

                // тестируем модем на работоспособность
                var pinStatus = GetPinStatus();

                // получаем доп информацию о модеме
                DefineModemName();
                GetFirmwareVersion();
                Imei = GetSerialNumber();
                GetIMSI();
                if (_gsmModem != null)
                {
                    ModemLog.Debug("_gsmModem");
                    // The vendor object shares this port and runs its own GetOperator; the base
                    // then copies the operator it chose.
                    _currentOperator = _gsmModem.GetOperator();
                }
                else
                {
                    ModemLog.Debug("!_gsmModem");
                    GetOperator();
                }

                return ModemResult.Ok;
            }
            return ModemResult.NoHardware;
        }

        #endregion

        #region Статус модема

        /// <summary>
        /// Выяснение состояния SIM-карты в модеме
        /// </summary>
        /// <returns>Статус карты: готова; требует PIN-кода; требует PUK-кода; нет карты (необнаружена); 
        /// модем требует время для инициализации (не может разговаривать)</returns>
        public ModemResult GetPinStatus()
        {
            ModemLog.Debug("Забираем статус сим карты");
            DoCommand(Commands.Pin + "?");
            var answer = ReadPort();
            if (string.IsNullOrEmpty(answer))
            {
                ModemLog.Debug("Ошибка получения данных от модема");
                return ModemResult.Error;
            }

            if (answer.IndexOf("OK", StringComparison.OrdinalIgnoreCase) == -1)
            {
                return ModemResult.Error;
            }
            // The status is the text after "+CPIN: " up to a blank line, for example "+CPIN:
            // READY\r\n\r\nOK" gives "READY"; any other text, including "SIM PIN2", counts as
            // NoSimCard.
            string status = Regex.Match(answer, @"(\+CPIN: )?([\w| ]*)\r\n\r\n",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[2].Value;

            switch (status)
            {
                case "READY":
                    ModemLog.Info("Модем готов к работе", answer);
                    return ModemResult.SimReady;
                case "SIM PIN":
                    ModemLog.Info("Необходимо ввести PIN код", answer);
                    return ModemResult.WaitForPinCode;
                case "SIM PUK":
                    ModemLog.Info("Необходимо ввести PUK код", answer);
                    return ModemResult.WaitForPukCode;
            }
            return ModemResult.NoSimCard;
        }

        #endregion

        #region Уровень качества сигнала

        public NetworkRegistrationStatus GetNetworkRegistration()
        {
            ModemLog.Debug("Забираем статус сети");

            DoCommand(Commands.NetworkRegistration + "=2");
            string answer = ReadPort();
            // ReadPort returns string.Empty and never null, so this check never fires and a failed
            // "=2" still goes on to the query.
            if (answer == null)
                return NetworkRegistrationStatus.NotRegister;

            DoCommand(Commands.NetworkRegistration + "?");
            answer = ReadPort();
            GroupCollection groups = Regex.Match(answer, @"(\+CREG: )?(\d),(\d),?""?([\d|\w]*)""?,?""?([\d|\w]*)""?",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups;

            try
            {
                // Group 3 is the <stat> value of the +CREG reply, the registration status.
                int networkRegistration = int.Parse(groups[3].Value);
                return (NetworkRegistrationStatus)networkRegistration;
            }
            catch (Exception e)
            {
                ModemLog.Debug("Не верный ответ на команду {0} {1}", Commands.NetworkRegistration, e);
            }
            return NetworkRegistrationStatus.NotRegister;
        }

        /// <summary>
        /// Определяет уровень сигнала в стандарте CSQ
        /// </summary>
        /// <returns></returns>
        public int GetNetworkSignal()
        {
            ModemLog.Debug("Забираем статус сети");
            DoCommand(Commands.SignalLevel);
            Thread.Sleep(500);
            string answer = ReadPort();

            // Group 2 is the CSQ rssi value from 0 to 31, or 99 for unknown, and not dBm; dBm is
            // -113 + 2 × rssi, for example 15 gives -83 dBm.
            string level = Regex.Match(answer, @"(\+CSQ: )?(\d*),(\d*)",
                RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.Singleline).Groups[2].Value;
            try
            {
                int signal = int.Parse(level);
                // -113  dbm signal level = 0;
                // -51 --- excellent
                // -60 to -71 --- good
                //-72 to -82 --- fair
                //-83 to -93 --- weak
                //-94 to -101 --- extemely weak
                //-102 and less is no reception.]
                _lastSignal = signal;
                return _lastSignal;
            }
            catch (Exception e)
            {
                ModemLog.Debug("Не верный ответ на команду {0} {1} ", Commands.SignalLevel, e);
            }
            return 0;
        }

        #endregion //Уровень качества сигнала

        #region Поиск модема

        /// <summary>
        /// Поиск модема (ов) в системе...
        /// </summary>
        /// <returns></returns>
        public static Modem[] Find(bool is2modems)
        {
            List<Modem> mdms = null;

            mdms = new List<Modem>();
            ModemLog.Info("Поиск модема");
            IEnumerable<Type> modemTypes = from x in Assembly.GetAssembly(typeof(Modem)).GetTypes()
                                           where x.BaseType == typeof(Modem) && !x.IsAbstract
                                           select x;

            // Ports are sorted by name, so on Windows "COM10" is probed before "COM2".
            string[] ports = SerialPort.GetPortNames().OrderBy(x => x).ToArray();

            if (Environment.OSVersion.Platform.ToString().IndexOf("nix", StringComparison.InvariantCultureIgnoreCase) != -1)
            {
                if (File.Exists("/home/scripts/get_gts_port.sh"))
                {
                    string a = null;
                    // The script prints the touch-screen device path; GetGT saves it so that port
                    // is skipped below and never sent AT commands.
                    Helper.SystemCommand("sh", "get_gts_port.sh", "/home/scripts", true, false, GetGT, out a, true);
                    Thread.Sleep(1000);
                }

                var orderedPorts = new List<string>();
                // On Linux, USB serial ports come first so plugged-in modems are found before the
                // built-in ports.
                orderedPorts.AddRange(ports.Where(x => x.Contains("USB")).OrderBy(x => x));
                orderedPorts.AddRange(ports.Where(x => !x.Contains("USB")));

                if (File.Exists("/dev/ttyACM0") && !orderedPorts.Contains("/dev/ttyACM0")) orderedPorts.Add("/dev/ttyACM0");

                if (File.Exists("/dev/ttyACM1") && !orderedPorts.Contains("/dev/ttyACM1")) orderedPorts.Add("/dev/ttyACM1");

                if (File.Exists("/dev/ttyACM2") && !orderedPorts.Contains("/dev/ttyACM2")) orderedPorts.Add("/dev/ttyACM2");

                ports = orderedPorts.ToArray();
            }

            ModemLog.Info("Порты  - {0}", string.Join(";", ports));

            // На Linux первые два порта зарезервированы!!! сразу после них /dev/ttyACM0, но с определенного момента /dev/ttyD принудительно попадает в ports     
            foreach (string port in ports)
            {
                // Substring(0, 9) throws for a port name shorter than nine characters, and that
                // ends the whole search; on Linux the built-in /dev/ttyS and /dev/ttyD ports with
                // names over ten characters are skipped.
                if ((Environment.OSVersion.Platform.ToString().IndexOf("nix", StringComparison.InvariantCultureIgnoreCase) >= 0) && (port.Substring(0, 9) == "/dev/ttyD" ||
                     port.Substring(0, 9) == "/dev/ttyS") && port.Length > 10)
                {
                    continue;
                }

                if (port == _general_touch_port)
                {
                    continue;
                }

                foreach (Type modemType in modemTypes)
                {
                    var mdm = (Modem)Activator.CreateInstance(modemType);

                    ModemLog.Info("Попытка определить модем на порту {0}", port);
                    ModemResult initResult = ModemResult.NoHardware;
                    // Создаем отдельный поток для каждой попытки определения модема чтобы задать таймаут на чтение 
                    Thread rad = new Thread(obj => { initResult = mdm.Init(port); });
                    rad.IsBackground = true;
                    rad.Name = Thread.CurrentThread.Name + "/t_165";
                    rad.Start(port);
                    rad.Join(15000);
                    if (rad.IsAlive)
                    {
#if NETFRAMEWORK
                        rad.Abort();
#endif
                        continue;
                    }

                    // Any result other than NoHardware or Error counts as found, since InitModem
                    // returns only Ok, Error or NoHardware.
                    if (initResult != ModemResult.NoHardware && initResult != ModemResult.Error)
                    {
                        if (mdm.Operator != null)
                        {
                            ModemLog.Info("Найден модем {1} на порту {0} оператор {2}", port, mdm.DefineModemName(), mdm.Operator.GetOperatorName());
                        }
                        else
                        {
                            ModemLog.Info("Найден модем {1} на порту {0} оператор {2}", port, mdm.DefineModemName(), "Неизвестный");

                        }

                        if (is2modems == false)
                            return new[] { mdm };

                        // В режиме is2modems если 2 модема разные то добавляем
                        if (mdms.Count > 0)
                        {
                            // A second modem is kept only if its IMEI differs, so two ports of the
                            // same device are not counted twice.
                            if (mdms[0].GetSerialNumber() != mdm.GetSerialNumber()) mdms.Add(mdm);
                        }
                        else
                            mdms.Add(mdm);

                        if (mdms.Count > 1)
                            return mdms.ToArray();
                        else break;

                    }

                    // Reached only for a failed probe; found modems keep their port open for the
                    // caller.
                    mdm.CloseSerialPort();
                }
            }

            // Without is2modems the method returns on the first hit, so reaching here means
            // nothing was found; with is2modems, finding one modem is enough to return it.
            if (is2modems == false || mdms.Count == 0)
            {
                ModemLog.Error("Модем не найден ни на одном порту");
                throw new DriveNotFoundException("Модем  не найден");
            }

            ModemLog.Info("Найдено модемов {0}", mdms.Count);
            return mdms.ToArray();
        }

        /// <summary>
        /// The default is a single space so it matches no real port name until GetGT sets it.
        /// </summary>
        static string _general_touch_port = " ";

        private static void GetGT(object sender, DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
            {
                if (e.Data.StartsWith("/dev/")) _general_touch_port = e.Data;
            }
        }

        #endregion

        public string Port
        {
            get
            {
                if (_serialPort != null) return _serialPort.PortName;
                return string.Empty;
            }
        }

        /// <summary>
        /// Распознает номер телефона в ответе оператора.
        /// </summary>
        /// <param name="text">Текст ответа оператора</param>
        /// <returns>Номер телефона</returns>
        protected string ParsePhoneNumber(string text)
        {
            // The number is expected as plain text with the 380 country prefix, twelve digits in
            // all; if that is absent the text is taken as UCS-2 hex and decoded big-endian, four
            // hex digits per character.
            var pos = text.IndexOf("380");
            if (pos < 0)
            {
                // An odd-length text gives null here, and BigEndianUnicode.GetString then throws;
                // the caller's catch logs it and returns null.
                byte[] result = ConvertHexToBytes(text);
                text = Encoding.BigEndianUnicode.GetString(result);
                Logs.Modem.Info("Распарсенный ответ от оператора {0}", text);

                pos = text.IndexOf("380");
                if (pos >= 0)
                    text = text.Substring(pos, 12);
                return text;
            }
            else
                text = text.Substring(pos, 12);
            return text;
        }

        /// <summary>
        /// Распознает текст сообщения с забалансирующей суммой.
        /// </summary>
        /// <param name="text">Текст пришедшей SMS</param>
        /// <returns>Разобранную сумму сообщения</returns>
        protected string ParseBalance(string text)
        {
            if (text.Length < 6)
                return null;

            Logs.Modem.Debug("Парсим баланс " + text);
            try
            {
                var res = new StringBuilder(100);
                bool digitFound = false;
                char lastChar = ' ';

                foreach (var symbol in text)
                {
                    int val;
                    // Digits are copied and the first '.' or ',' after a digit becomes '.'; a '-'
                    // just before the first digit gives a sign, for example "Balans: -12,50 grn"
                    // gives "-12.50".
                    if (int.TryParse(symbol.ToString(), out val))
                    {
                        if ((digitFound == false) && (lastChar == '-'))
                            res.Append('-');

                        digitFound = true;
                        res.Append(val);
                        continue;
                    }

                    // Reading stops at the first character that is neither a digit nor a separator
                    // once digits have started, so only the first number in the text is taken.
                    if (digitFound)
                    {
                        if ((symbol == '.' || symbol == ',') & digitFound)
                            res.Append('.');
                        else
                            break;

                    }
                    else
                        lastChar = symbol;
                }

                var balance = res.ToString();

                // A twelve-digit result starting with 380 is a phone number, not an amount, so it
                // is rejected.
                if (balance.Length == 12 && balance.StartsWith("380"))
                    return null;

                return balance;
            }
            catch (Exception ex)
            {
                ModemLog.Debug("Ошибка распарсирования баланса симкарты {0}", ex.Message + "\n" + ex.StackTrace);
            }
            return null;
        }

        #region IDisposable

        public void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing && _serialPort != null)
                {
                    if (_serialPort.IsOpen)
                    {
                        ModemLog.Debug("Закрыли COM порт");
                        _serialPort.Close();
                    }
                    else
                        _serialPort.Dispose();

                    Thread.Sleep(500);
                }

                _disposed = true;
                // SuppressFinalize is called from here on the first call, even with disposing
                // false, since no finalizer is declared.
                GC.SuppressFinalize(this);
            }
        }

        #endregion

        public static byte[] ConvertHexToBytes(string hexString)
        {
            // An odd length gives null rather than an exception; a non-hex pair makes byte.Parse
            // throw a FormatException.
            if (hexString.Length % 2 != 0)
            {
                return null;
            }

            int arraylength = hexString.Length / 2;
            byte[] array = new byte[arraylength];
            for (int i = 0; i < array.Length; i++)
            {
                string hex = hexString.Substring(i * 2, 2);
                array[i] = byte.Parse(hex, System.Globalization.NumberStyles.HexNumber);
            }

            return array;
        }

        public static void FindQualcomModem(out string port, out string name)
        {
            StringBuilder builder = new StringBuilder(300);
            using (var process = new Process())
            {
                // This runs the external wvdialconf tool, which must be on the PATH; Start throws
                // if it is missing.
                process.StartInfo.FileName = "wvdialconf";
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.RedirectStandardOutput = true;
                process.OutputDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        builder.Append(e.Data);
                        builder.Append(Environment.NewLine);
                    }
                };
                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        builder.Append(e.Data);
                        builder.Append(Environment.NewLine);
                    }
                };
                process.Start();
                process.BeginErrorReadLine();
                process.BeginOutputReadLine();
                // WaitForExit with no argument waits until the tool ends and has no timeout.
                process.WaitForExit();
            }

            port = null;
            name = null;

            if (builder.Length < 5)
                return;

            var buff = builder.ToString();
            var data = buff.Split('\n');

            for (int i = 0; i < data.Length; i++)
            {
                if (!String.IsNullOrEmpty(data[i]))
                {
                    if (name == null && data[i].Contains("Modem Identifier:"))
                    {
                        var arg = data[i].Split(':');
                        // The name is the fourth part of a line split on ':', so a line with any
                        // other number of colons gives no name.
                        if (arg.Length == 4)
                            name = arg[3];
                    }

                    if (port == null && data[i].Contains("Found a modem on"))
                    {
                        var y = data[i].IndexOf("/dev");
                        // The port is the text from "/dev" to the end with all dots removed, which
                        // takes off the trailing period of the tool's message.
                        port = data[i].Substring(y).Replace(".", "");
                        if (name != null)
                            return;
                    }
                }
            }
        }


        public void Dispose()
        {
            Dispose(true);
        }
    }
}
