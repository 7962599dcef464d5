/*
 * Runs the serial exchanges with the card terminal behind the public payment, close-day and
 * reversal calls. Each operation opens the port and sends its request packet up to three times
 * until the terminal answers with a lone ACK byte. It then waits for the full reply, validates it,
 * acknowledges it and copies its tags into the caller's dictionary, and the port is closed in a
 * finally block. A purchase adds a second confirm exchange keyed by the invoice number, and a
 * purchase that throws sends an end-of-transaction request. All methods share the _port field
 * created by OpenPort, the ErrorInfo text read by the public callers, and the _logPath file that
 * WritePort and ReadWithWaiting append packet traces to.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;
using Terminal.Providers.Hardware.PosTerminal.External;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    public partial class Ingenico_UC180B : IPos
    {
        #region IPos

        /// <summary>
        /// Осуществить оплату
        /// </summary>
        private bool Purchase(uint amount, string merchantID, Dictionary<TagResponse, string> responseCheck, out string confirmRC, string servid = null)
        {
            // The caller receives "-1" unless the confirm step is reached and IsSuccessConfirm
            // overwrites it with the terminal's RC text.
            confirmRC = "-1"; //не получен ответ от терминала

            try
            {
                // amount is in hundredths and is divided by 100 only for this log line, so 12345
                // appears as 123.45.
                Logs.PosTerminal.Info("PURCHASE: Формирование запроса на считывание с карты средств в размере {0} грн, MID: {1}", ((float)amount / 100), merchantID);

                Request request = new RequestPurchase(amount, merchantID, servid);
                byte[] package = request.GetRequestByte();

                // Opens a new port on the name that Init stored in Address; packet traces from
                // here on go to whatever _logPath the public caller set.
                OpenPort(Address);

                bool isACK = false;
                byte[] readBuff = null;

                // Handshake: up to three sends, each followed by a wait of up to 6 s (60 polls of
                // 100 ms). Only a reply of exactly one ACK byte counts, so an empty read or any
                // other packet causes a resend.
                for (byte i = 0; i < 3; i++)
                {
                    WritePort(package);

                    readBuff = ReadWithWaiting(6);

                    if (readBuff.Length == 1 && readBuff[0] == Packet.ACK)
                    {
                        isACK = true;
                        break;
                    }
                }

                // If no ACK came after three tries, the else branch throws with the last reply in
                // hex; the catch turns that into an EOT request and a false result.
                if (isACK)
                {
                    // This is the longest wait in the exchange, up to 120 s (1200 polls), covering
                    // the time the card read and the reply take after the ACK.
                    readBuff = ReadWithWaiting(120);

                    // A reply whose first byte is 0x04 is treated as an interrupted operation:
                    // false is returned without sending ACK, and the finally still closes the
                    // port.
                    if (readBuff[0] == 0x04)
                    {
                        ErrorInfo = "Операция была прервана";
                        Logs.PosTerminal.Info(ErrorInfo);
                        return false;
                    }

                    // An invalid reply is neither acknowledged nor reported, so the method falls
                    // through and returns false.
                    Response response = new ResponsePurchase(readBuff);

                    if (response.IsValid())
                    {
                        // The terminal's reply is acknowledged before any confirm request is sent.
                        WritePort(new byte[] { Packet.ACK });

                        uint invoice = (uint)response.GetInvoice;

                        // With invoice 0 no tags are copied into responseCheck, and false is
                        // returned with ErrorInfo unchanged.
                        if (invoice != 0)
                        {
                            // Dictionary.Add throws on a key already present, so responseCheck
                            // must arrive empty; Pay passes a new dictionary on each call.
                            foreach (var item in response.GetResultResponse.Keys)
                            {
                                responseCheck.Add(item, response.GetResultResponse[item]);
                            }

                            bool hasRcAndResp = responseCheck.ContainsKey(TagResponse.RC) && responseCheck.ContainsKey(TagResponse.RESP);
                            bool respHasAuth = responseCheck.ContainsKey(TagResponse.AUTH);

                            // Approval needs RESP "PUR" and RC "0000" or "0"; only then is the
                            // confirm request sent for the same invoice number.
                            if (hasRcAndResp && responseCheck[TagResponse.RESP] == "PUR" && (responseCheck[TagResponse.RC] == "0000" || responseCheck[TagResponse.RC] == "0"))
                            {
                                Request requestConfirm = new RequestConfirm(invoice);
                                package = requestConfirm.GetRequestByte();

                                Logs.PosTerminal.Debug("CONFIRM");

                                WritePort(package);

                                // The confirm request gets a single 6 s ACK wait. If no ACK
                                // arrives, control falls to the logging below and the method
                                // returns false.
                                readBuff = ReadWithWaiting(6);

                                if (readBuff.Length == 1 && readBuff[0] == Packet.ACK)
                                {
                                    // Waits up to 70 s for the confirm reply; IsSuccessConfirm
                                    // decides the result and fills confirmRC.
                                    readBuff = ReadWithWaiting(70);
                                    return IsSuccessConfirm(readBuff, out confirmRC);
                                }
                            }
                            else if (hasRcAndResp && responseCheck[TagResponse.RESP] == "PUR")
                            {
                                // Declines are classified by the RC and AUTH pair; for example RC
                                // "116" with AUTH "DECLIN" gives the insufficient-funds message.
                                // Pairs not listed fall to the generic message below.
                                if (responseCheck[TagResponse.RC] == "116" & respHasAuth && responseCheck[TagResponse.AUTH] == "DECLIN")
                                {
                                    ErrorInfo = "Недостаточно средств на счету";
                                }
                                else if (responseCheck[TagResponse.RC] == "110" & respHasAuth && responseCheck[TagResponse.AUTH] == "DECLIN")
                                {
                                    ErrorInfo = "Недействительная карта";
                                }
                                else if (responseCheck[TagResponse.RC] == "125" & respHasAuth && responseCheck[TagResponse.AUTH] == "DECLIN")
                                {
                                    ErrorInfo = "Термін дії картки вийшов";
                                }
                                else if (responseCheck[TagResponse.RC] == "1004" & respHasAuth && responseCheck[TagResponse.AUTH] == "UNCOMP")
                                {
                                    ErrorInfo = "Не удалось связаться с банком";
                                }
                                else if (responseCheck[TagResponse.RC] == "1001" & respHasAuth && responseCheck[TagResponse.AUTH] == "UNKNOW")
                                {
                                    ErrorInfo = "Не удалось считать карту";
                                }
                                else
                                {
                                    // The default message says the card read did not succeed. It
                                    // is replaced by a bank-rejection message when a PAN tag is
                                    // present and is not the text "NULL", i.e. a card number came
                                    // back.
                                    ErrorInfo = "Считывание карты не было успешным, возможно карта не была предоставлена";

                                    if (responseCheck.ContainsKey(TagResponse.PAN) && responseCheck[TagResponse.PAN] != "NULL") ErrorInfo = "Карта была отклонена банком";
                                }
                            }

                            // Reached for any non-approved reply with a non-zero invoice, and also
                            // when an approved purchase got no ACK to its confirm. The tags go to
                            // the protocol log before false is returned.
                            Logs.PosTerminal.Info(ErrorInfo);
                            LoggingProtocol.LoggingCheck(responseCheck);
                        }
                    }
                }
                else throw new BPOSProtocolException("Некорректный ответ: " + readBuff.ToHexString(0, 0));
            }
            catch (Exception ex)
            {
                // RequestEOT runs here while the port is still open, because the finally closes it
                // only after this catch; the no-ACK throw and every other exception end here.
                RequestEOT();
                Logs.PosTerminal.Error(ex.ToString());
            }
            finally
            {
                ClosePort();
            }

            // Only the confirm result returned above can be true; every other path reaches this
            // false.
            return false;
        }

        /// <summary>
        /// Завершить транзакцию
        /// </summary>
        private bool RequestEOT()
        {
            bool result = false;

            try
            {
                // Writes on the port that is already open, without the ACK retry loop and without
                // opening or closing the port itself, so it must be called while _port is open.
                Request request = new RequestEOT();
                byte[] package = request.GetRequestByte();

                Logs.PosTerminal.Info(Environment.NewLine + "Запрос на отмену ожидания карты {0}", request.ToString());

                WritePort(package);

                // Waits up to 10 s. The reply is parsed with ResponsePurchase, and when it is
                // valid its tags are only logged, not returned.
                byte[] readBuff = ReadWithWaiting(10);

                Response response = new ResponsePurchase(readBuff);

                if (response.IsValid())
                {
                    if (response.GetResultResponse != null && response.GetResultResponse.Count > 0)
                        LoggingProtocol.LoggingCheck(response.GetResultResponse);
                    else
                        Logs.PosTerminal.Warning("Отсутствуют данные по чеку");
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so calls from the catch blocks in Purchase
                // and ReadWithWaiting do not raise again.
                Logs.PosTerminal.Error(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// производится подтверждение транзакции
        /// </summary>
        private bool IsSuccessConfirm(byte[] buff, out string confirmRC)
        {
            confirmRC = "-1"; //не получен ответ от терминала

            if (buff == null) return false;

            bool result = false;

            try
            {
                Response response = new ResponseConfirm(buff);

                // An invalid reply leaves the result false and confirmRC at "-1", and the outcome
                // is still logged below.
                if (response.IsValid())
                {
                    LoggingProtocol.LoggingCheck(response.GetResultResponse);

                    if (response.GetResultResponse.ContainsKey(TagResponse.RESP) && response.GetResultResponse.ContainsKey(TagResponse.RC))
                    {
                        confirmRC = response.GetResultResponse[TagResponse.RC];
                        string resp = response.GetResultResponse[TagResponse.RESP];

                        // Success needs both the RESP text "CON" and GetRC equal to 0. confirmRC
                        // carries the RC text as received, whatever the outcome.
                        result = String.Compare(resp, "CON") == 0 && response.GetRC == 0;
                    }
                }

                string info = result ? "Операция прошла успешна" : "Операция провалилась";
                Logs.PosTerminal.Info(info);
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error(ex.ToString());
            }

            return result;
        }

        /// <summary>
        /// Отменить транзакцию
        /// </summary>
        private bool Void(uint invoice, string merchatID, Dictionary<TagResponse, string> responseCheck)
        {
            bool result = false;

            try
            {
                Request request = new RequestVoid(invoice, merchatID);
                byte[] package = request.GetRequestByte();

                Logs.PosTerminal.Info("Запрос на отмену транзакции. Номер чека {0}, мерчант {1}, сформированный запрос {2}", invoice.ToString(), merchatID, request.ToString());

                OpenPort(Address);

                bool isACK = false;

                byte[] readBuff;

                // Uses the same three-try ACK handshake as Purchase. If no ACK arrives, this
                // method returns false without throwing or sending EOT.
                for (byte i = 0; i < 3; i++)
                {
                    WritePort(package);

                    readBuff = ReadWithWaiting(6);

                    if (readBuff.Length == 1 && readBuff[0] == Packet.ACK)
                    {
                        isACK = true;
                        break;
                    }
                }

                if (isACK)
                {
                    // Waits up to 60 s for the cancellation reply.
                    readBuff = ReadWithWaiting(60);

                    Response response = new ResponseVoid(readBuff);

                    if (response.IsValid())
                    {
                        WritePort(new byte[] { Packet.ACK });

                        // Tags are copied before RC is checked, so the caller sees them even when
                        // the cancellation is rejected. responseCheck must start empty because Add
                        // throws on duplicates.
                        foreach (var item in response.GetResultResponse.Keys)
                        {
                            responseCheck.Add(item, response.GetResultResponse[item]);
                        }

                        if (responseCheck.ContainsKey(TagResponse.RC))
                        {
                            bool hasRcAndResp = responseCheck.ContainsKey(TagResponse.RC) && responseCheck.ContainsKey(TagResponse.RESP);

                            // The cancellation counts only with RESP "CAN" and RC "0000" or "0".
                            if (hasRcAndResp && responseCheck[TagResponse.RESP] == "CAN" && (responseCheck[TagResponse.RC] == "0000" || responseCheck[TagResponse.RC] == "0"))
                            {
                                Logs.PosTerminal.Error("Отмена транзакции по номеру чека {0} подверждена", invoice.ToString());
                                result = true;
                            }
                            else
                            {
                                ErrorInfo = "Отмена транзакции по номеру чека " + invoice.ToString() + " не подверждена ";
                                Logs.PosTerminal.Info(ErrorInfo);
                            }
                        }
                    }
                    else
                    {
                        ErrorInfo = "Ответ на запрос отмены транзакции по номеру чека " + invoice.ToString() + " не валидный";
                        Logs.PosTerminal.Info(ErrorInfo);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, such as a duplicate tag or a port failure, sets a generic
                // ErrorInfo; the finally still closes the port.
                ErrorInfo = "Произошло исключение";
                Logs.PosTerminal.Error(ex.ToString());
            }
            finally
            {
                ClosePort();
            }

            return result;
        }

        /// <summary>
        /// Производит закрытие дня
        /// </summary>
        private bool Settlement(string merchantID, Dictionary<TagResponse, string> responseCheck)
        {
            // ErrorInfo is cleared first, so CloseDay does not log a message left over from an
            // earlier operation.
            ErrorInfo = null;
            bool result = false;

            // An empty merchant is rejected before the port is opened, so it never reaches the
            // terminal.
            if (string.IsNullOrEmpty(merchantID))
            {
                Logs.PosTerminal.Warning("merchantID не может быть пустым");
                return result;
            }

            try
            {
                Logs.PosTerminal.Info("Settlement: Запрос на закрытие дня {0}", merchantID);

                Request request = new RequestSettlement(merchantID);
                byte[] package = request.GetRequestByte();

                OpenPort(Address);

                bool isACK = false;

                byte[] readBuff;
                for (byte i = 0; i < 3; i++)
                {
                    WritePort(package);

                    readBuff = ReadWithWaiting(6);

                    if (readBuff.Length == 1 && readBuff[0] == Packet.ACK)
                    {
                        isACK = true;
                        break;
                    }
                }

                if (isACK)
                {
                    // Waits up to 60 s for the settlement reply after the ACK.
                    readBuff = ReadWithWaiting(60);

                    Response response = new ResponseSettlement(readBuff);

                    if (response.IsValid())
                    {
                        WritePort(new byte[] { Packet.ACK });

                        foreach (var item in response.GetResultResponse.Keys)
                        {
                            responseCheck.Add(item, response.GetResultResponse[item]);
                        }

                        // Success only needs at least one tag. An empty parse throws, so the catch
                        // logs it and false is returned.
                        if (responseCheck.Count > 0)
                        {
                            result = true;
                            LoggingProtocol.LoggingCheck(responseCheck);
                        }
                        else
                        {
                            ErrorInfo = "Данные по чеку не были получены, проверьте правильность байтов";
                            throw new BPOSProtocolException(ErrorInfo);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error(ex.ToString());
            }
            finally
            {
                ClosePort();
            }

            return result;
        }

        #endregion IPos

        #region Device

        /// <summary>
        /// Открытие порта
        /// </summary>
        private void OpenPort(string port)
        {
            Logs.PosTerminal.Info("Открываем порт " + port);

            // Each call builds a new SerialPort: 115200 baud, 8 data bits, one stop bit, no
            // handshake, DTR on, and 2 s read and write timeouts, with parity left at its default
            // of none.
            _port = new SerialPort(port)
            {
                BaudRate = 115200,
                DataBits = 8,
                StopBits = StopBits.One,
                DtrEnable = true,
                ReadTimeout = 2000,
                WriteTimeout = 2000,
                Handshake = Handshake.None
            };

            _port.Open();

            // Both buffers are cleared right after opening, so leftover bytes from an earlier
            // exchange are not read as this exchange's reply.
            _port.DiscardInBuffer();
            _port.DiscardOutBuffer();
        }

        /// <summary>
        /// Закрытие порта
        /// </summary>
        private void ClosePort()
        {
            // Relies on _port having been assigned by an earlier OpenPort. Closing is skipped when
            // the port is not open, so this can run in every finally block.
            if (_port.IsOpen)
            {
                Logs.PosTerminal.Info("Закрываем порт " + _port.PortName);
                _port.Close();
            }
        }

        /// <summary>
        /// Запись в порт
        /// </summary>
        private void WritePort(byte[] cmd)
        {
            // Writes the whole packet at once; the 2 s WriteTimeout set in OpenPort applies.
            _port.Write(cmd, 0, cmd.Length);

            Logs.PosTerminal.Debug("REQUEST: {0}", cmd.ToHexString(0, 0));

            // For packets longer than 4 bytes, the file log shows as ASCII the bytes between a
            // 3-byte head and a 1-byte tail; a 20-byte packet logs bytes 3 to 18. Shorter packets,
            // such as the lone ACK, are logged as hex.
            if (cmd.Length > 4)
                Logging(_logPath, "Send packet -> " + Encoding.ASCII.GetString(cmd, 3, cmd.Length - 4), true);
            else
                Logging(_logPath, "Send packet -> " + cmd.ToHexString(0, 0), true);
        }

        /// <summary>
        /// Чтение порта с ожиданием для выборки всех ответных знаков
        /// </summary>
        /// <param name="timeout">Время ожидания в секундах</param>
        private byte[] ReadWithWaiting(short timeout)
        {
            // timeout is in seconds and becomes timeout*10 polls 100 ms apart, so 6 gives 60
            // polls, about 6 s. An empty array is returned if nothing arrives.
            List<byte> result = new List<byte>();
            try
            {
                for (short i = 0; i < timeout * 10; i++)
                {
                    Thread.Sleep(100);

                    // Once any byte is seen, it waits another 100 ms, then drains what is buffered
                    // and returns. Bytes arriving after that window stay in the port buffer for
                    // the next read.
                    if (_port.BytesToRead > 0)
                    {
                        Thread.Sleep(100);
                        while (_port.BytesToRead > 0)
                        {
                            result.Add((byte)_port.ReadByte());
                        }

                        return result.ToArray();
                    }
                }
            }
            catch (ThreadAbortException)
            {
                // On thread abort an EOT request is sent. The runtime raises the abort again after
                // this catch, and the finally still logs what was read.
                RequestEOT();
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Error(ex.ToString());
            }
            finally
            {
                // Every read is logged, including empty ones, using the same ASCII-or-hex rule as
                // WritePort.
                Logs.PosTerminal.Debug("RESPONCE: {0}", result.ToArray().ToHexString(0, 0));

                if (result.Count > 4)
                    Logging(_logPath, "Response packet <- " + Encoding.ASCII.GetString(result.ToArray(), 3, result.Count - 4), true);
                else
                    Logging(_logPath, "Response packet <- " + result.ToArray().ToHexString(0, 0), true);
            }

            return result.ToArray();
        }

        #endregion Device
    }
}
