/*
 * Talks to a drink vending machine over a USB serial line using one-byte commands and one-byte
 * replies. Find scans /dev/ttyUSB* ports at 19200 baud, keeps the first one that echoes CMD_INIT
 * and then checks its status. CookCoffee sends a sugar byte and a drink byte, each of which must
 * be echoed, and then reads the status. GetStatus and GetTemperature poll the device. Every
 * exchange goes through Write, which waits up to about 7 seconds for reply bytes and reopens the
 * port once after a timeout. The class exposes one shared Instance, and a static AutoResetEvent
 * lets only one of CookCoffee, GetTemperature or a locking GetStatus talk to the port at a time,
 * each pausing 5 seconds after acquiring it.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.IO;
using System.Collections.Generic;
using static System.Net.Mime.MediaTypeNames;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Coffee
{
    /// <summary>
    /// Each command is written as a one-element array, and the device answers with one byte.
    /// </summary>
    public class CommandsHelper
    { 

        /// <summary>
        /// Find identifies the device when it echoes CMD_INIT. CMD_STATUS is answered with one of
        /// the RESP_ codes, and GetTemperature converts the reply byte to CMD_TEMPERATURE.
        /// </summary>
        internal const byte CMD_INIT = 0x4B;
        internal const byte CMD_STATUS = 0x7B;
        internal const byte CMD_TEMPERATURE = 0x7D;

        ///<summary>Мелкий растворимый кофе с сахаром</summary>
        internal const byte CMD_DRINK_1 = 0x30;
        ///<summary>Мелкий растворимый кофе без сахара</summary>
        internal const byte CMD_DRINK_2 = 0x31;
        ///<summary>Крупный растворимый кофе с сахаром</summary>
        internal const byte CMD_DRINK_3 = 0x32;
        ///<summary>Крупный растворимый кофе без сахара</summary>
        internal const byte CMD_DRINK_4 = 0x33;
        ///<summary>Какао с сахаром</summary>
        internal const byte CMD_DRINK_5 = 0x34;
        ///<summary>Какао без сахара</summary>
        internal const byte CMD_DRINK_6 = 0x35;
        ///<summary>Черный чай с сахаром</summary>
        internal const byte CMD_DRINK_7 = 0x36;
        ///<summary>Черный чай без сахара</summary>
        internal const byte CMD_DRINK_8 = 0x37;
        ///<summary>Зеленый чай с сахаром</summary>
        internal const byte CMD_DRINK_9 = 0x38;
        ///<summary>Зеленый чай без сахара</summary>
        internal const byte CMD_DRINK_10 = 0x39;
        ///<summary>Черный чай синий пакет с сахаром </summary>
        internal const byte CMD_DRINK_11 = 0x3A;
        ///<summary>Черный чай синий пакет без сахара </summary>
        internal const byte CMD_DRINK_12 = 0x3B;


        ///<summary>Сахар цикл 1</summary>
        internal const byte CMD_SUGAR_1 = 0x3C;
        ///<summary>Сахар цикл 2</summary>
        internal const byte CMD_SUGAR_2 = 0x3D;
        ///<summary>Сахар цикл 3</summary>
        internal const byte CMD_SUGAR_3 = 0x3E;
        ///<summary>Сахар цикл 0</summary>
        internal const byte CMD_SUGAR_4 = 0x41;
        ///<summary>Сахар цикл 1 - 6 грамм</summary>
        internal const byte CMD_SUGAR_5 = 0x42;


        internal const byte RESP_UNDERFINED = 0x00;

        internal const byte RESP_READY = 0x2D;//готов к приготовлению
        internal const byte RESP_COOKING = 0x2E;  //идет приготовление		
        internal const byte RESP_COMPLETED = 0x2F;  //закончил приготовление
        /// <summary>
        /// The codes from RESP_CUPS_ERROR (0x43) to RESP_TEMPERATURE_ERROR (0x48) are consecutive,
        /// and GetStatus converts any of them to an EventType by its offset from
        /// Coffee_Status_CUPS_ERROR. Inserting or reordering codes in this range therefore shifts
        /// the EventType they produce.
        /// </summary>
        internal const byte RESP_CUPS_ERROR = 0x43;    //пустые стаканы закончились
        internal const byte RESP_OVERFLOWING_BUCKET = 0x44;    //переполнен бак для пустых стаканов
        internal const byte RESP_MISSING_WATER = 0x45;    //нет воды
        internal const byte RESP_OTHER_ERROR = 0x46;    //прочая ошибка
        internal const byte RESP_ALARM = 0x47;    //тревога
        internal const byte RESP_TEMPERATURE_ERROR = 0x48;    //неисправность датчика температуры
        /// <summary>
        /// RESP_LOADING lies outside that range and has its own case in GetStatus.
        /// </summary>
        internal const byte RESP_LOADING = 0x4C;    //идет загрузка
    }

    public class CoffeeCooker : IDisposable
        {

            /// <summary>
            /// Shared by all calls. It starts signalled, so the first caller passes WaitOne at
            /// once. It is not re-entrant: a method that already holds it must call GetStatus with
            /// ignoreIsBusy true, otherwise that call waits forever.
            /// </summary>
            static AutoResetEvent _autoResetEvent = new AutoResetEvent(initialState: true);

            /// <summary>
            /// Replaced by Find and by Write's timeout recovery, and null after Dispose.
            /// </summary>
            public SerialPort _port = null;
            /// <summary>
            /// Set only when a port echoes CMD_INIT in Find; Dispose does not clear it.
            /// </summary>
            public string Port { get; private set; }

        /// <summary>
        /// The static constructor creates the single Instance, and the private constructor prevents
        /// other instances from being created.
        /// </summary>
        static CoffeeCooker()
        { 
            Instance = new CoffeeCooker();
        }
        private CoffeeCooker() { }


        public static CoffeeCooker Instance { get; }



        /// <summary>
        /// Поиск кофейника. Было причины делать статичным т.к. 2 инстанска слишком громоздкий вариант
        /// </summary>
        /// <returns></returns>
        public EventType Find(string[] deniedPorts)
        {
            // Returns Coffee_Status_OTHER_ERROR when no port echoes CMD_INIT or something throws;
            // otherwise it returns the status that GetStatus reports for the found port. Find does
            // not take the AutoResetEvent, so it is not serialized against the other methods.
            EventType status = EventType.Coffee_Status_OTHER_ERROR;
            try
            {


                byte[] ans = null;

                var ports = Directory.GetFiles("/dev/", "ttyUSB*");
                
                foreach (var p in ports)
                {

                    // deniedPorts is matched by full path, such as "/dev/ttyUSB1". A null or empty
                    // array denies nothing.
                    if (deniedPorts != null && deniedPorts.Length > 0 && deniedPorts.Contains(p))
                        continue;

                    // Each attempt overwrites _port. A port that opens but does not echo CMD_INIT
                    // is closed before the next one replaces it.
                    _port = new SerialPort(p, 19200);
                    _port.WriteTimeout = 7000;
                    _port.ReadTimeout = 7000;

                    try
                    {
                        _port.Open();
                        Logs.Coffee.Info("Открыли порт " + p);
                        // Each probed port costs this 3 second wait plus up to about 7 seconds in
                        // Write waiting for a reply.
                        Thread.Sleep(3000); //иначе не отвечает...
                        ans = Write(new byte[1] { CommandsHelper.CMD_INIT });
                    }
                    catch (Exception ex)
                    {
                        // An exception while opening or writing skips the port. Write itself
                        // swallows most errors and returns whatever it read, so a silent port
                        // usually reaches the check below with an empty array instead.
                        Logs.Coffee.Warning(ex.ToString());
                        Logs.Coffee.Info("Закрыли порт " + p);
                        _port.Close();
                        _port.Dispose();
                        continue;
                    }


                    // Only a one-byte echo of CMD_INIT identifies the machine. An empty reply or
                    // any other byte disposes this port before the next one is tried.
                    if (ans.Length == 1 && ans[0] == CommandsHelper.CMD_INIT)
                    {
                        Port = p;
                        break;
                    }
                    Dispose();
                }

                if (string.IsNullOrEmpty(Port))
                {
                    Dispose();
                    return status;
                }

                // ignoreIsBusy true skips the lock and its 5 second wait.
                status = GetStatus(ignoreIsBusy: true);

            }
            catch (Exception ex)
            {
                Logs.Coffee.Warning(ex.ToString());
                status = EventType.Coffee_Status_OTHER_ERROR;
            }
            finally
            {
                // Runs on every path, including the early return, and adds a half-second pause
                // before Find returns.
                Thread.Sleep(500);
            }
            // Ready and Lodading keep the port open for later calls. Any other status closes it,
            // even when the port did answer CMD_INIT.
            if (status != EventType.Coffee_Status_Ready && status != EventType.Coffee_Status_Lodading)
                Dispose();

            return status;
        }

        /// <summary>
        /// Makes a drink with two one-byte commands, sugarSize first and then coffeType. Both are
        /// sent exactly as given; for example, CMD_SUGAR_2 then CMD_DRINK_5 sends 0x3D then 0x34.
        /// Each must be echoed back as a single identical byte. If either echo is missing or
        /// different, the result is Coffee_Status_OTHER_ERROR; otherwise the result is what
        /// GetStatus reports after a 3 second pause.
        /// </summary>
        public EventType CookCoffee(byte sugarSize, byte coffeType)
        {
            // Holds the lock for the whole sequence so that no status or temperature poll slips
            // between the two commands. The finally block releases it even on the early returns.
            _autoResetEvent.WaitOne();
            Thread.Sleep(5000);

            EventType status = EventType.Coffee_Status_OTHER_ERROR;
            try
            {
                //сахар

                byte[] command = new byte[1];
                command[0] = sugarSize;
                byte[] ans = null;
                try
                {
                    ans = Write(command);
                }
                catch (Exception ex)
                {

                    Logs.AppError.Warning(ex.ToString());
                    return EventType.Coffee_Status_OTHER_ERROR;
                }

                // A one second gap separates the sugar command from the drink command.
                Thread.Sleep(1000);

                if (ans.Length == 1 && ans[0] == command[0])
                {

                    command[0] = coffeType;
                    try
                    {
                        ans = Write(command);
                    }
                    catch (Exception ex)
                    {

                        Logs.AppError.Warning(ex.ToString());
                        return EventType.Coffee_Status_OTHER_ERROR;
                    }
                    if (ans.Length == 1 && ans[0] == command[0])
                    {
                        Thread.Sleep(3000);
                        // Passes ignoreIsBusy true because this method already holds the lock. If
                        // the machine reports cooking or completed, GetStatus keeps polling here
                        // until it changes.
                        status = GetStatus(ignoreIsBusy: true);
                    }


                }

            }
            finally
            {
                _autoResetEvent.Set();
            }
            return status;
        }

        /// <summary>
        /// Asks for the status and turns the reply byte into an EventType. With ignoreIsBusy false,
        /// the call waits for the lock and then 5 more seconds; callers that already hold the lock
        /// pass true. Only the first reply byte is examined.
        /// </summary>
        public EventType GetStatus(bool ignoreIsBusy = false)
        {
            try
            {

                if (!ignoreIsBusy)
                {
                    _autoResetEvent.WaitOne();
                    Thread.Sleep(5000);
                }

                Logs.Coffee.Info("Опрашиваем статус");
                byte[] ans = null;
                try
                {
                    ans = Write(new byte[1] { CommandsHelper.CMD_STATUS });

                }
                catch (Exception) { return EventType.Coffee_Status_OTHER_ERROR; }

                // Write returns an empty array when no reply arrives or an error was swallowed,
                // and that case is mapped here to OTHER_ERROR.
                if (ans.Length == 0)
                    return EventType.Coffee_Status_OTHER_ERROR;

                switch (ans[0])
                {
                    case CommandsHelper.RESP_READY:
                        Logs.Coffee.Info("Статус: готов к приготовлению");
                        return EventType.Coffee_Status_Ready;

                    case CommandsHelper.RESP_COOKING:
                    case CommandsHelper.RESP_COMPLETED:
                        Logs.Coffee.Info("Статус: в процессе приготовления или только что приготовил. Будем ждать готовности к новому приготовлению");

                        try
                        {
                            // Polls up to 60 times, about one second apart plus up to 7 seconds
                            // per Write, until a single-byte reply other than cooking or completed
                            // arrives. If the loop runs out, or the reply is RESP_LOADING, neither
                            // branch below matches and the method returns OTHER_ERROR.
                            for (byte i = 0; i < 60; i++)
                            {
                                ans = Write(new byte[1] { CommandsHelper.CMD_STATUS });


                                if (ans.Length == 1 && ans[0] != CommandsHelper.RESP_COMPLETED && ans[0] != CommandsHelper.RESP_COOKING)
                                    break;

                                Thread.Sleep(1000);
                            }

                            if (ans.Length == 1)
                            {
                                if (ans[0] == CommandsHelper.RESP_READY)
                                {
                                    Logs.Coffee.Info("Статус: готов к приготовлению");
                                    return EventType.Coffee_Status_Ready;
                                }
                                else if (ans[0] >= CommandsHelper.RESP_CUPS_ERROR && ans[0] <= CommandsHelper.RESP_TEMPERATURE_ERROR)
                                {

                                // Maps by offset: a reply of 0x45 gives the EventType whose value
                                // is Coffee_Status_CUPS_ERROR plus 2, and 0x48 gives plus 5.
                                EventType eventType = EventType.Coffee_Status_CUPS_ERROR + (ans[0] - CommandsHelper.RESP_CUPS_ERROR);
                                    Logs.Coffee.Info("Статус: ошибка " + eventType.ToString());
                                    return eventType;
                                }
                            }
                        }
                        catch (Exception ex)
                        {

                            // An exception while waiting is logged, and the method falls through
                            // to OTHER_ERROR.
                            Logs.AppError.Warning(ex.ToString());
                        }


                        break;

                        
                    case CommandsHelper.RESP_LOADING:

                    Logs.Coffee.Info("Статус: готов к приготовлению");
                    return EventType.Coffee_Status_Lodading;


                    default:
                        // Applies the same 0x43 to 0x48 mapping when the first reply is an error
                        // code; any other unknown byte gives OTHER_ERROR.
                        if (ans[0] >= CommandsHelper.RESP_CUPS_ERROR && ans[0] <= CommandsHelper.RESP_TEMPERATURE_ERROR)
                            return EventType.Coffee_Status_CUPS_ERROR + (ans[0] - CommandsHelper.RESP_CUPS_ERROR);
                        break;
                }
                return EventType.Coffee_Status_OTHER_ERROR;
            }
            finally
            {
                // Releases the lock only if this call took it.
                if (!ignoreIsBusy)
                    _autoResetEvent.Set();
            }
        }

        /// <summary>
        /// Asks for the temperature under the lock and converts the one-byte reply as 112 minus its
        /// value. For example, a reply of 0x3C (60) gives 52, and any byte above 112 gives a
        /// negative number. A reply of any other length throws, as does a timeout that Write could
        /// not recover from.
        /// </summary>
        public int GetTemperature()
        {
            _autoResetEvent.WaitOne();
            Thread.Sleep(5000);

            try
            {
                Logs.Coffee.Info("Опрашиваем температуру");
                byte[] command = new byte[1];
                command[0] = CommandsHelper.CMD_TEMPERATURE;

                byte[] ans = null;
                try
                {
                    ans = Write(command);
                }
                catch (Exception ex)
                {

                    Logs.AppError.Warning(ex.ToString());
                    throw;
                }
                if (ans.Length == 1)
                {
                    int temp = 112 - ans[0];
                    Logs.Coffee.Info("Температура " + temp.ToString() + " C");

                    return temp;
                }

                throw new Exception("Кофейник должен вернуть 1 байт");
            }
            finally
            {
                _autoResetEvent.Set();
            }
        }


        /// <summary>
        /// Sends the request, then polls every 100 ms, up to 70 times, until at least one byte is
        /// waiting. It then reads while bytes remain, pausing 10 ms between reads and dropping the
        /// values 13 and 10. The bytes read are returned, and the array is empty when nothing
        /// arrived.
        /// </summary>
        public byte[] Write(byte[] request)
        {
            List<byte> receive = new List<byte>(5);

            try
            {
                Logs.Coffee.Debug("SEND: " + request.ToHexString());
                _port.Write(request, 0, request.Length);

                for (byte i = 0; i < 70; i++) //7 секунд ждем // приготовление долгое, грелку греем долго
                {
                    Thread.Sleep(100);
                    if (_port.BytesToRead > 0)
                    {
                        break;
                    }
                }

                // The drain ends the first time BytesToRead is 0, roughly 10 ms after the last
                // byte was read.
                while (_port.BytesToRead > 0)
                {
                    byte res = (byte)_port.ReadByte();
                    if (res != 13 && res != 10)
                        receive.Add(res);
                    Thread.Sleep(10);
                }



            }
            catch (TimeoutException tex)
            {

                Logs.AppError.Warning(tex.ToString());

                // On a timeout, the port is rebuilt with the same name, 19200 baud and 7000 ms
                // timeouts, and the request is sent once more. Bytes gathered before the timeout
                // stay in receive, ahead of the second reply. A second timeout, or an exception
                // from Open here, escapes to the caller, because an exception thrown inside this
                // catch is not handled by the catch below.
                var p = _port.PortName;
                Dispose();
                _port = new SerialPort(p, 19200);
                _port.WriteTimeout = 7000;
                _port.ReadTimeout = 7000;

                _port.Open();
                Logs.Coffee.Info("Открыли порт "+p);
                try
                {
                    Logs.Coffee.Debug("SEND: " + request.ToHexString());
                    _port.Write(request, 0, request.Length);


                    for (byte i = 0; i < 70; i++) //7 секунд ждем // приготовление долгое, грелку греем долго
                    {
                        Thread.Sleep(100);
                        if (_port.BytesToRead > 0)
                        {
                            break;
                        }
                    }


                    while (_port.BytesToRead > 0)
                    {
                        byte res = (byte)_port.ReadByte();
                        if (res != 13 && res != 10)
                            receive.Add(res);
                        Thread.Sleep(10);
                    }
                }
                catch (TimeoutException ttex)
                {
                    Logs.AppError.Warning("Переоткрытие порта не помогло " + ttex.ToString());
                    throw;
                }

            }
            catch (Exception ex)
            {

                // Any other exception is only logged, and the bytes gathered so far are returned.
                Logs.AppError.Warning(ex.ToString());
            }
            Logs.Coffee.Debug("RECEIVE: " + receive.ToArray().ToHexString());
            return receive.ToArray();
        }


        /// <summary>
        /// Closes and releases the port and sets _port to null; it does nothing when _port is
        /// already null.
        /// </summary>
        public void Dispose()
        {
            if (_port != null)
            {
                _port?.Close();
                _port?.Dispose();
            Logs.Coffee.Info("Закрыли порт");
            _port = null;
            }

        }
    }
}
