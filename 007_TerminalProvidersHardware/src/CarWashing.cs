/*
 * Drives a car-wash controller over a USB serial line. Init scans the /dev/ttyUSB* ports that are
 * not in the forbidden list and calls GetWashingQuantity on each one. That method opens a
 * 9600-baud, 7-bit, even-parity port, sends a fixed request frame, and keeps the port in _port
 * when the reply's first five and last two bytes match the expected frame. The kept port is stored
 * closed. StartWash later opens it, writes one of four fixed frames chosen by item type, reads a
 * reply of the same length, closes it and maps the outcome to an EventType. _port is the only
 * shared state: non-null means a device was found, and Dispose releases it and sets it back to
 * null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Ports;
using static System.Net.Mime.MediaTypeNames;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware
{
    /// <summary>
    /// Тільки через екземпляр
    /// </summary>
    public class CarWashing : IDisposable
        {

            /// <summary>
            /// Holds the port that answered the probe in GetWashingQuantity. It is null until a
            /// probe succeeds and again after Dispose. The port is kept closed between uses and
            /// keeps the settings it was created with: 9600 baud, even parity, 7 data bits, DTR on
            /// and 2000 ms timeouts.
            /// </summary>
            SerialPort _port = null;

            /// <summary>
            /// Needs IsInitialized to be true, because with _port null this getter throws
            /// NullReferenceException.
            /// </summary>
            public string Port
            {
                get
                {
                    return _port.PortName;
                }

            }
            /// <summary>
            /// Only -1 and 0 are assigned here. GetWashingQuantity writes -1 before checking a
            /// reply and 0 when the reply matches; the reply itself is not parsed for a number.
            /// </summary>
            public int LastWashingQuantity { get; private set; }

            /// <summary>
            /// Returns true with msg null when some port passes the probe. Otherwise it returns
            /// false with a user-facing message, either for no candidate ports or for no answering
            /// device. Ports are tried in the order Directory.GetFiles returns them, and the first
            /// one that answers wins.
            /// </summary>
            public bool Init(out string msg, string[] forbiddenPort)
            {


            string ss = string.Empty;
            
            var lista = new List<string>();
            // Candidates are full paths such as /dev/ttyUSB0, so a forbiddenPort entry excludes a
            // port only when it is written as the same full path.
            foreach (string element in Directory.GetFiles("/dev/", "ttyUSB*"))
            {
                if (!forbiddenPort.Contains(element))
                    lista.Add(element);
            }
               

            if (lista.Count == 0)
                {
                Logs.Washing.Info("Нет портов для поиска");
                msg = "Нема портів для пошуку";
                return false;
                }

                msg = null;

                // On success GetWashingQuantity sets _port itself and returns 0, which ends the
                // loop. A negative result or an exception leads to Dispose, which has nothing to
                // release unless _port was set.
                foreach (string port in lista)
                {

                    try
                    {
                        if (GetWashingQuantity(port) >= 0)
                        {
                            break;
                        }
                        else
                            Dispose();
                    }
                    catch(Exception ex)
                    {
                    Logs.AppError.Error(ss + " - " + ex.Message);
                    Dispose();
                    }

                }

                // Success is judged by whether _port was set, not by the last return value.
                if (_port != null)
                    return true;
                else
                {
                    Logs.Washing.Info("Устройство не найдено");
                    msg = "Обладнання не знайдено";
                    return false;
                }
            }

            public bool IsInitialized { get { return _port != null; } }

            /// <summary>
            /// Setting _port to null makes IsInitialized false, so StartWash reports
            /// Coffee_Not_connected until Init finds a device again.
            /// </summary>
            public void Dispose()
            {
                if (_port != null)
                {
                    _port.Dispose();
                    _port = null;
                }
            }

        /// <summary>
        /// Sends one wash command and maps the outcome to an EventType. It returns
        /// Coffee_Not_connected when no port was found, Coffee_fatal_error for an unknown item type
        /// or any serial failure, and Coffee_found once a reply has been read.
        /// </summary>
        public EventType StartWash(short itemType)
        {
            string ss = "ttyUSB";
            if (_port != null)
            {
                byte[] sendStr = null;
                try
                {

                    // Item types 17 to 20 each select a fixed frame. Any other value throws
                    // ArgumentException, which the catch below turns into Coffee_fatal_error; for
                    // example, itemType 21 returns that result before the port is opened.
                    switch (itemType)
                    {
                        case 17: //мойка на выбор
                            sendStr = new byte[17] { 0x3A, 0x46, 0x37, 0x30, 0x35, 0x30, 0x39, 0x30, 0x35, 0x46, 0x46, 0x30, 0x30, 0x46, 0x37, 0x0D, 0x0A };
                            break;
                        case 18: //1 мойка
                            sendStr = new byte[17] { 0x3A, 0x46, 0x37, 0x30, 0x35, 0x30, 0x39, 0x30, 0x36, 0x46, 0x46, 0x30, 0x30, 0x46, 0x36, 0x0D, 0x0A };
                            break;
                        case 19: //2 мойка
                            sendStr = new byte[17] { 0x3A, 0x46, 0x37, 0x30, 0x35, 0x30, 0x39, 0x30, 0x34, 0x46, 0x46, 0x30, 0x30, 0x46, 0x38, 0x0D, 0x0A };
                            break;
                        case 20: //3 мойка
                            sendStr = new byte[17] { 0x3A, 0x46, 0x37, 0x30, 0x35, 0x30, 0x39, 0x30, 0x38, 0x46, 0x46, 0x30, 0x30, 0x46, 0x34, 0x0D, 0x0A };
                            break;
                        default:
                            throw new ArgumentException();

                    }

                
                Logs.Washing.Info("Пришел запрос на мойку {0}", itemType);

                 // The probe leaves the port closed, so each wash request opens it here and closes
                 // it again after reading.
                 _port.Open();

                    _port.Write(sendStr, 0, sendStr.Length);



                    Logs.Washing.Info(ByteArrayToString(sendStr, ss + " <- "));

                    byte[] answer = new byte[sendStr.Length];

                    // Read blocks for up to the 2000 ms read timeout set in GetWashingQuantity and
                    // may fill only part of answer. A timeout throws and ends in the catch below.
                    var res = _port.Read(answer, 0, answer.Length);


                _port.Close();

                    Logs.Washing.Info(ByteArrayToString(answer, ss + " -> "));

                    if (sendStr.Length != answer.Length)
                        return EventType.Coffee_fatal_error;

                    
                    for (int i =0;i < 0; i++)
                       if (sendStr[i] != answer[i])
                            return EventType.Coffee_fatal_error;

                    return EventType.Coffee_found;

                }
                catch (Exception ex)
                {
                    Logs.AppError.Error(ex.ToString());
                    // The port may still be open if Write or Read threw, so it is closed to let
                    // the next request open it again.
                    if (_port.IsOpen)
                        _port.Close();
                    return EventType.Coffee_fatal_error;
                }
            }
            {
                // Reached only when _port is null, because every path inside the if block returns.
                Logs.Washing.Info("Устройство не подключено");
                return EventType.Coffee_Not_connected;
            }
        }


            /// <summary>
            /// Probes one port by writing req and reading resp.Length bytes. When the reply
            /// matches, it returns 0 and adopts the closed port into _port. When the reply does not
            /// match, or anything throws, it disposes the port and returns -1. Because it replaces
            /// _port, calling it directly changes which device StartWash uses.
            /// </summary>
            public int GetWashingQuantity(string port)
            {
                byte[] req = { 0x3A, 0x46, 0x37, 0x30, 0x33, 0x31, 0x39, 0x46, 0x35, 0x30, 0x30, 0x30, 0x31, 0x46, 0x37, 0x0D, 0x0A };
                byte[] resp = { 0x3A, 0x46, 0x37, 0x30, 0x33, 0x30, 0x32, 0x30, 0x30, 0x30, 0x30, 0x30, 0x34, 0x0D, 0x0A };
                byte[] buffer = new byte[resp.Length];


                SerialPort serialPort = null;

                try
                {
                    serialPort = new SerialPort(port, 9600,Parity.Even,7,StopBits.One);
                    serialPort.DtrEnable = true;
                    serialPort.ReadTimeout = 2000;
                    serialPort.WriteTimeout = 2000;

                    serialPort.Open();
                    /* Команда запроса: 3A F7 03 19 F5 00 01 F7 0D 0A(номер блока 01, номер команды 19 )
                     Ответ: 3A F7 03 02 00 00 04 0D 0A*/


                    Logs.Washing.Info(ByteArrayToString(req, "ttyUSB " + port + " -> "));

                    serialPort.Write(req, 0, req.Length);
                    // A single Read call may return fewer bytes than requested; unfilled positions
                    // stay 0 and are compared as 0 below.
                    serialPort.Read(buffer, 0, resp.Length);

                    Logs.Washing.Info(ByteArrayToString(buffer, "ttyUSB " + port + " <- "));

                    LastWashingQuantity = -1;
                    // Only the first five bytes and the last two are compared, so replies that
                    // differ only in the middle bytes are still accepted.
                    if (resp[0] == buffer[0] 
                        && resp[1] == buffer[1]
                        && resp[2] == buffer[2]
                        && resp[3] == buffer[3]
                        && resp[4] == buffer[4]
                        && resp[resp.Length-1] == buffer[buffer.Length - 1]
                        && resp[resp.Length - 2] == buffer[buffer.Length - 2])
                    {

                        LastWashingQuantity = 0;

                        // The matching port is kept but closed, so its settings carry over to
                        // StartWash, which opens it on demand.
                        _port = serialPort;
                        _port.Close();
                    }
                    else
                        serialPort.Dispose();
                }
                catch (Exception ex)
                {


                    Logs.AppError.Warning(ex.ToString());
                    if (serialPort != null)
                    {
                        try
                        {
                            serialPort.Dispose();
                        }
                        catch (Exception iex)
                        {
                            Logs.AppError.Warning(iex.ToString());
                        }
                    }
                    // If the exception came before LastWashingQuantity was reset, that property
                    // keeps its earlier value.
                    return -1;
                }
                return LastWashingQuantity;

            }

        /// <summary>
        /// Formats bytes as two-digit uppercase hex separated by spaces after the given prefix. For
        /// example, {0x01, 0xAB} with prefix "p " gives "p [01 AB]". An empty array gives "p []",
        /// and null gives "[NULL]" without the prefix.
        /// </summary>
        static string ByteArrayToString(byte[] ba, string script)
        {
            if (ba == null)
                return "[NULL]";

            string hex = string.Empty;

            for (int i = 0; i < ba.Length; i++)
            {
                if (hex.Length > 0)
                    hex += " ";
                hex += ba[i].ToString("X2");
            }
            return  script + "["+ hex+"]";
        }


    }
}
