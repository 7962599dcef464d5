using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Modem
{
    /// <summary>
    /// Support of Huawei modems 
    /// </summary>
    public class Huawei : GsmModem
    {
        /// <summary>
        /// Set by IsPossibleCreateOpenePort; it may be the base port itself or a separate service
        /// port that the finally blocks close and dispose after each request.
        /// </summary>
        private SerialPort _port;
        /// <summary>
        /// Caches the service port found on the first successful open, so later requests skip the
        /// port search.
        /// </summary>
        private string _servicePortName;

        protected override string DefineModemName()
        {
            // Only the base port's name decides the result; any name outside the /dev/ttyUSB
            // prefix gives "unknown".
            if (_serialPort.PortName.StartsWith("/dev/ttyUSB"))
            {
                ModemLog.Debug("порт содержит USB");
                return "huawei";
            }

            ModemLog.Debug("порт не содержит USB");
            return "unknown";
        }

        protected override void SetFullName(string model)
        {
            // A null or empty model falls back to "huawei", so later model lookups always have a
            // string to split.
            if (!string.IsNullOrEmpty(model))
                _modelName = model;
            else _modelName = "huawei";
        }

        protected override string GetBalanceEx()
        {
            try
            {
                // The platform check matches "Unix" by substring; on any other platform, or with
                // no operator known, the method returns null.
                if (_currentOperator != null && Environment.OSVersion.Platform.ToString().IndexOf("nix", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    ModemLog.Debug("[Huawei] Забираем баланс симкарты");
                    var data = Encoding.ASCII.GetBytes(_currentOperator.GetBalanceServiceNumber());

                    // The ASCII request is packed and sent as hex, and the reply is unpacked the
                    // same way, so both steps must use the same SpecialEncoder scheme.
                    data = SpecialEncoder.PackBytes(data);
                    string command = BuildUssd(data);

                    string ussd = null;

                    // Gives the modem a pause before the port is chosen and the command written.
                    Thread.Sleep(1000);


                    // When no port opens, the finally block still runs and closes a port left over
                    // from an earlier call.
                    if (!IsPossibleCreateOpenePort())
                        return null;

                    // Отправляем USSD с запросом баланса
                    WriteCommand(command);
                    ussd = ReadAnswer();

                    string result = "";

                    // Both the +CUSD line and the final OK must have arrived; a partial or empty
                    // read yields null.
                    if (ussd.Contains("+CUSD:") && ussd.Contains("OK"))
                    {
                        string[] parts = ussd.Split('\n');

                        result = parts.FirstOrDefault(x => x.Contains("+CUSD:"));

                        string[] result_parts = result.Split(',');

                        // The hex payload is the second comma field, so at least three fields are
                        // required before it is read.
                        if (result_parts.Length > 2)
                        {
                            result = result_parts[1].Replace("\"", "");
                            data = SpecialEncoder.ConvertHexToBytes(result);
                            data = SpecialEncoder.UnpackBytes(data);
                            result = Encoding.ASCII.GetString(data);

                            return ParseBalance(result);
                        }

                        return null;
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                ModemLog.Warning("Ошибка получения баланса сим карты {0}", ex.Message + Environment.NewLine + ex.StackTrace);
            }
            finally
            {
                // Only a separately opened service port is closed; the shared base port stays open
                // for the base class.
                if (_port != null && _port != _serialPort)
                {
                    _port.Close();
                    Logs.Modem.Info("Закрыли порт {0}", _port.PortName);
                    _port.Dispose();
                }

            }

            return null;
        }

        protected override string GetPhoneNumberEx()
        {
            try
            {
                // Same platform and operator guard as the balance request.
                if (_currentOperator != null && Environment.OSVersion.Platform.ToString().IndexOf("nix", StringComparison.InvariantCultureIgnoreCase) >= 0)
                {
                    ModemLog.Debug("[Huawei] Забираем номер телефона симкарты");
                    var data = Encoding.ASCII.GetBytes(_currentOperator.GetPhoneNumber());

                    data = SpecialEncoder.PackBytes(data);
                    string command = BuildUssd(data);

                    string ussd = null;

                    Thread.Sleep(1000);


                    if (!IsPossibleCreateOpenePort())
                        return null;

                    // Отправляем USSD с запросом номера телефона
                    WriteCommand(command);
                    ussd = ReadAnswer();

                    string result = "";

                    // This checks "+CUSD" without the colon, but the line search below needs
                    // "+CUSD:", so a reply lacking the colon makes result null and the Split
                    // throws into the catch.
                    if (ussd.Contains("+CUSD") && ussd.Contains("OK"))
                    {
                        string[] parts = ussd.Split('\n');

                        result = parts.FirstOrDefault(x => x.Contains("+CUSD:"));

                        string[] result_parts = result.Split(',');

                        if (result_parts.Length > 2)
                        {
                            result = result_parts[1].Replace("\"", "");
                            data = SpecialEncoder.ConvertHexToBytes(result);

                            // The reply is first read as UCS-2; if the country code 380 is not in
                            // the text, it is treated as packed ASCII and decoded that way
                            // instead.
                            result = Encoding.BigEndianUnicode.GetString(data);

                            // 380
                            if (!result.Contains("380"))
                            {
                                data = SpecialEncoder.UnpackBytes(data);
                                result = Encoding.ASCII.GetString(data);
                            }

                            // Text shorter than 10 characters is taken to be no phone number.
                            if (result.Length < 10)
                                return null;

                            return ParsePhoneNumber(result);
                        }

                        return null;
                    }

                    return null;
                }
            }
            catch (Exception ex)
            {
                ModemLog.Warning("Ошибка получения номера сим карты {0}", ex.Message + Environment.NewLine + ex.StackTrace);
            }
            finally
            {
                if (_port != null && _port != _serialPort)
                {
                    _port.Close();
                    Logs.Modem.Info("Закрыли порт {0}", _port.PortName);
                    _port.Dispose();
                }

            }

            return null;
        }

        private bool IsPossibleCreateOpenePort()
        {
            string portName = _serialPort.PortName;
            // The model key is the last space-separated word of the lower-cased name, e.g. "Huawei
            // E3131" gives "e3131".
            var model = _modelName.ToLower().Trim().Split(' ').Last();
            switch (model)
            {
                // These models are read and written on the base port itself, so no service port is
                // searched for or opened.
                case "e352b":
                case "e352ls-5":
                case "e352s-5":
                case "e353":
                case "e3131":
                    //Прошьем. Но без установки флагов DSR/DTR 
                    _port = _serialPort; // нужно для записи и чтения
                    return true;
                default:
                    string[] usbPorts = null;
                    // With a cached service port name, only that port is tried; otherwise the
                    // ports after the base port are searched.
                    if (string.IsNullOrEmpty(_servicePortName))
                    {
                        try
                        {
                            usbPorts = GetAdditionalPorts();
                        }
                        catch (Exception ex)
                        {
                            ModemLog.Debug("Ошибка нахождения сервисного порта {0}", ex.Message);
                            return false;
                        }
                    }
                    else
                    {
                        usbPorts = new[] {_servicePortName};
                    }

                    switch (model)
                    {
                        // The e372 tries only the first found port, with DTR and RTS raised; a
                        // failed open falls through to return false.
                        case "e372":
                            //сервисный порт, скорость 115200, 8N1, с флагами DTR/RTS
                            SerialPortParameters parameters = new SerialPortParameters(usbPorts[0], 115200, 1000);
                            portName = parameters.PortName;
                            _port = new SerialPort(
                                parameters.PortName, parameters.BaudRate, Parity.None,
                                8, StopBits.One)
                            {
                                ReadTimeout = parameters.ReadTimeout,
                                WriteTimeout = parameters.WriteTimeout,
                                Handshake = parameters.Shake,
                                DtrEnable = true,
                                RtsEnable = true
                            }
                            ;
                            try
                            {
                                _port.Open();
                                // The pause lets the modem settle after opening, and both buffers
                                // are then cleared so stale bytes are not read as the reply.
                                Thread.Sleep(500);
                                _port.DiscardInBuffer();
                                _port.DiscardOutBuffer();
                                _servicePortName = usbPorts[0];
                                return true;
                            }
                            catch (Exception ex)
                            {
                                ModemLog.Debug("Ошибка открытия порта {0} {1}", portName, ex.Message);
                            }

                            break;
                        default:
                            // Candidates are tried from last to first, and the first one that
                            // opens is used and cached.
                            for (int i = usbPorts.Length - 1; i > -1; i--)
                            {
                                SerialPortParameters p =
                                    new SerialPortParameters(usbPorts[i],
                                        115200,
                                        1000);
                                portName = p.PortName;
                                _port = new SerialPort(
                                    p.PortName, p.BaudRate, Parity.None,
                                    8, StopBits.One)
                                {
                                    ReadTimeout = p.ReadTimeout,
                                    WriteTimeout = p.WriteTimeout,
                                    Handshake = p.Shake,
                                }
                                ;

                                switch (model)
                                {
                                    // Only the e171 among these models gets DTR and RTS raised.
                                    case "e171":
                                        _port.DtrEnable = true;
                                        _port.RtsEnable = true;
                                        break;
                                }

                                try
                                {
                                    _port.Open();
                                    Thread.Sleep(500);
                                    _port.DiscardInBuffer();
                                    _port.DiscardOutBuffer();
                                    _servicePortName = usbPorts[i];
                                    return true;
                                }
                                catch (Exception ex)
                                {
                                    ModemLog.Debug("Ошибка открытия порта {0} {1}", portName, ex.Message);
                                    continue;
                                }
                            }

                            break;
                    }
                    break;
            }

            return false;
        }

        /// <summary>
        /// Запись в модем
        /// </summary>
        /// <param name="message"></param>
        private void WriteCommand(string message)
        {
            ModemLog.Info($"-> {_port.PortName}: {"AT" + message}");

            // Every command gets the "AT" prefix and a CRLF ending, so callers pass only the part
            // after "AT".
            var command = Encoding.ASCII.GetBytes("AT" + message + "\r\n");
            try
            {
                // Write failures are only logged; the caller goes on to read, and that read then
                // comes back empty or times out.
                _port.Write(command, 0, command.Length);
            }
            catch(TimeoutException )
            {
                ModemLog.Warning("Запись в порт модема вылетела по таймауту");
            }
            catch (Exception ex)
            {
                ModemLog.Warning("Ошибка записи в порт модема {0}", ex.Message);
            }
        }

        /// <summary>
        /// The timeout only changes the port's ReadTimeout; the overall wait is fixed by the
        /// 10-second join below.
        /// </summary>
        private string ReadAnswer(int timeout = 0)
        {
            if (_port == null)
                return string.Empty;

            int temp = _port.ReadTimeout;
            try
            {
                byte[] bReceived = new byte[4096];
                if (timeout > 0)
                {
                    _port.ReadTimeout = timeout;
                }
                int bReceivedLen = 0;
                var sb = new StringBuilder();
                bool timedOut = false;


                // Reads on a worker thread until a chunk containing "+CUSD:" arrives; a marker
                // split across two reads is never seen, and the wait then runs until the timeout.
                Thread thread = new Thread(() =>
                {
                    while (!timedOut)
                    {
                        Thread.Sleep(1000);

                        try
                        {
                            while (_port.BytesToRead == 0)
                            {
                                if (timedOut) return;
                                Thread.Sleep(500);
                            }

                            // The buffer and length are shared with the worker; a failed read
                            // leaves the previous length, so the same chunk can be appended again.
                            bReceivedLen = _port.Read(bReceived, 0, bReceived.Length);
                        }
                        catch (Exception ex)
                        {
                            ModemLog.Info(ex.Message);
                        }

                        if (bReceivedLen > 0)
                        {
                            byte[] data = new byte[bReceivedLen];
                            Array.Copy(bReceived, data, bReceivedLen);
                            var word = Encoding.ASCII.GetString(data);
                            sb.Append(word);

                            if (word.Contains("+CUSD:"))
                                return;
                        }
                    }
                });

                thread.Name = Thread.CurrentThread.Name + "/t_194";
                thread.IsBackground = true;
                thread.Start();

                // Waits at most 10 seconds in total; after that the worker is stopped (aborted on .NET
                // Framework, on .NET it ends at its next check of timedOut) and an empty string is
                // returned through the TimeoutException handler.
                thread.Join(10000);

                if (thread.IsAlive)
                {
                    timedOut = true;
#if NETFRAMEWORK
                    thread.Abort();
#endif
                    throw new TimeoutException();
                }

                _port.ReadTimeout = temp;
                var result = sb.ToString();

                if (string.IsNullOrEmpty(result))
                {
                    result = "";
                }

                ModemLog.Info("<- {0}: {1}", _port.PortName, result);

                return result;
            }
            catch (TimeoutException  )
            {
                ModemLog.Debug($"<- {_port.PortName}: TimeoutException({_port.ReadTimeout})");
            }
            catch (Exception ex)
            {
                ModemLog.Debug($"Ошибка при чтении из порта {ex}");
            }


            _port.ReadTimeout = temp;

            return string.Empty;
        }

        /// <summary>
        /// Only the listed models get the hex payload in quotes; for the others it is sent bare.
        /// The trailing 15 is the data coding scheme.
        /// </summary>
        private string BuildUssd(byte[] request)
        {
            var model = _modelName.ToLower().Trim().Split(' ').Last();
            switch (model)
            {
                case "e352b":
                case "e352ls-5":
                case "e352s-5":
                case "e369":
                case "e353":
                case "e3131":
                    return string.Format("{0}=1,\"{1}\",15", Commands.SendUSSD, SpecialEncoder.ConvertBytesToHex(request));
                default:
                    return string.Format("{0}=1,{1},15", Commands.SendUSSD, SpecialEncoder.ConvertBytesToHex(request));
            }
        }

        /// <summary>
        /// Get additional service port 
        /// </summary>
        /// <returns></returns>
        private string[] GetAdditionalPorts()
        {
            // Names are ordered as strings, so "USB10" sorts before "USB2"; "the following ports"
            // means following in that order.
            var all = SerialPort.GetPortNames().Where(x => x.Contains("USB")).OrderBy(x => x);

            if (all.Any())
            {
                List<string> founded = null;
                // We need the ports that follow the current port

                foreach (var port in all)
                {
                    // Collection starts after the base port; at most two following ports are
                    // returned.
                    if (port == _serialPort.PortName)
                    {
                        founded = new List<string>();
                    }
                    else if (founded != null)
                    {
                        //Pair
                        founded.Add(port);
                        if (founded.Count == 2)
                            return founded.ToArray();
                    }
                }

                if (founded != null && founded.Any())
                    return founded.ToArray();
            }

            // Thrown when the base port is not among the USB ports or has no port after it.
            throw new Exception("Дополнительный порт не найден");
        }
    }
}
