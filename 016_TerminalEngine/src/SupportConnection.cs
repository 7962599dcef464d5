/*
 * Keeps the terminal online by checking the link on a timer that re-arms itself, then redialing
 * pppd connections or escalating to a reboot or shutdown when checks keep failing. The constructor
 * restores stored disconnect and problem records, prepares the reboot script and starts the ping
 * timer. For the WiFiDongle type it also starts a timer that forces a reconnect. Each tick runs
 * VerifyConnectionNow, which uses Ping or the presence of ppp0 to flip the static State, and on
 * failure calls Connect. Connect either escalates after three minutes offline or runs ConnectLinux
 * under a 60-second limit. When attempts run out, Reboot counts them in a stored
 * ProblemWithInternet record and picks a night shutdown, a shutdown to reset the modem, or a
 * reboot. Nearly all state is static, so every instance and the static helpers share it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.ManagerApplication;
using Terminal.Providers;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Providers.Network.AsyncTelemetry;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Timer = System.Timers.Timer;
using NetworkInterface = Terminal.Entities.NetworkInterface;

namespace Terminal.Engine
{
    /// <summary>
    /// Класс для отслеживания статуса интернет соединения
    /// а так же перезапуска соединения и переключения интерфейсов
    /// </summary>
    public class SupportConnection
    {
        #region Events

        /// <summary>
        /// Raised by the State setter only when the value really changes, and carries the new
        /// value.
        /// </summary>
        public static event Action<ConnectionStates> OnInternetConnection;
        /// <summary>
        /// Carries the round trip in milliseconds after each successful check. It is 0 when only
        /// BillingProtocol.PingAlternative confirmed the link.
        /// </summary>
        public static event Action<Int64> OnGetPing;

        #endregion

        #region Constructors

        /// <summary>
        /// hostNames are tried in the given order by Ping, and nameConnnect is the pppd peer name
        /// passed to pon. The constructor may block for 5 seconds when it restores the clock after
        /// a shutdown.
        /// </summary>
        public SupportConnection(string[] hostNames, string nameConnnect, string loginConnect, string passwordConnect)
        {
            // 36-byte echo payload for the managed Ping; packet loss is computed from how much of
            // it comes back.
            _pingBuff = new byte[36];
            _minutesWithoutConnection = new Stopwatch();
            _minutesWithoutConnection.Start();
            _lastPingDate = DateTime.Now.AddMinutes(-3); //По этой дате и времени считаем сколько соединения рвалось. Ставим -3 минуты, чтобы после обновления не отображалось нах. ~40 сек за эти 3 мин. иначе.
            List<string> parsedHostNames;
            // Payload bytes are simply 0 to 35, so only the length of a reply matters for the loss
            // figure.
            for (byte i = 0; i < 36; i++) //Заполняем буфер для пинга
            {
                _pingBuff[i] = i;
            }
            // The script is only managed where /home/scripts exists. WriteScript later fills it
            // with a reboot command. Truncating it at every start means a reboot command written
            // in an earlier run does not remain in it.
            if (Directory.Exists("/home/scripts"))
            {
                if (!File.Exists("/home/scripts/some.sh")) //Создаем файл для перезагрузки
                {
                    try
                    {
                        File.Create("/home/scripts/some.sh");
                        // Gives the new script mode 777 through the chmod utility.
                        using (var p = new Process())
                        {
                            p.StartInfo.FileName = "chmod";
                            p.StartInfo.Arguments = "777 /home/scripts/some.sh";
                            p.Start();
                        }
                    }
                    catch(Exception ex)
                    {
                        // If creating the file or starting chmod throws, the file is removed so
                        // the next start tries again from scratch.
                        File.Delete("/home/scripts/some.sh");
                    }
                }
                else
                {
                    File.Open("/home/scripts/some.sh", FileMode.Truncate).Dispose();// Очищаем файл
                }
            }
            _connectInfo = new ConnectInfo();
            _settingsDataStorage = TotalStorage.Instance.SettingsData;
            _lastDisconnect = new LastDisconnect();
            // A stored LastDisconnect exists only while an outage is open, because
            // RemoveLastDisconnect deletes it once the link is back. Loading it keeps DiscTime at
            // the real start of an outage that spans a restart.
            try
            {
                _connectInfo.DiscTime = _settingsDataStorage.Load<LastDisconnect>().Time;
            }
            catch (Exception)
            {
                // When nothing is stored, Load throws. Now, in Unix seconds, becomes the
                // disconnect time and is persisted, so the first DurDisc is measured from this
                // start.
                _connectInfo.DiscTime = (Int64)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                _lastDisconnect.Time = _connectInfo.DiscTime;
                _settingsDataStorage.Store(_lastDisconnect);
            }
            // With two modems the budget is TriesConnect × 2 × QuantityCycles; for example 3 tries
            // per modem and 2 cycles give 12. The product is cast to byte, so results above 255
            // wrap. Otherwise the budget is 6. ConnectLinux reboots once _try exceeds it.
            if(ApplicationConfig.Instance.NetworkSettings.Use2modems)
                _maxTries = (byte)(ApplicationConfig.Instance.NetworkSettings.TriesConnect * 2 * ApplicationConfig.Instance.NetworkSettings.QuantityCycles);
            else
                _maxTries = 6;
            // Both start at None, so the first Connect call passes the _connState > _lastConState
            // guard and goes on to connect.
            _connState = States.None;
            _lastConState = States.None;
            _nameConnection = nameConnnect;
            // The host list is copied into a new array held in the static _hostNames, which every
            // instance shares.
            parsedHostNames = new List<string>();
            parsedHostNames.AddRange(hostNames);
            _hostNames = parsedHostNames.ToArray();
            try
            {
                // Reboot writes a ProblemWithInternet record, so finding one means the previous
                // run gave up on the network. When no record exists, the ObjectNotFoundException
                // is swallowed below.
                var problem = _settingsDataStorage.Load<ProblemWithInternet>(); // Узнаем была ли проблема до этого с интернетом
                Logs.Networking.Info("Комп был перезагружен из-за интернета. Попыток перезагрузки {0}", problem.Times);
                // With _wasProblem set, the first successful check in Ping deletes the stored
                // record in the background.
                _wasProblem = true; // Вызвали ли мы завершение проблемы интернета
                    // Reboot sets IsShutdowned when it shuts down instead of rebooting. The flag
                    // is cleared and saved at once, so this clock recovery runs only once per such
                    // shutdown.
                    if (problem.IsShutdowned)
                    {
                        problem.IsShutdowned = false;
                        _settingsDataStorage.Store(problem);
                        if (!ApplicationConfig.Instance.OtherSettings.UseHibernationInsteadShutdown)
                        {
                            // The thread name is captured before Task.Run so the background
                            // watchdog can name its own thread after it.
                            string parrentThread = Thread.CurrentThread.Name;
                            Task.Run(() => WaitConnect(parrentThread));
                            Logs.Networking.Info("Восстанавливаем время после временного выключения");
                            // The clock is set to the stored problem time plus
                            // MinutesBeforePowerOn. For example, a problem at 02:10 with 30
                            // minutes gives 02:40.
                            DateTime time = problem.Time.AddMinutes(ApplicationConfig.Instance.Point.MinutesBeforePowerOn);
                            // The ping timer does not exist yet during this sleep, so
                            // WaitConnect's 40-second window starts before any check can run.
                            Thread.Sleep(5000);
                            Manager.SynchronizeTime(time);
                        }
                    }
                
            }
            catch (ObjectNotFoundException) { }
            catch (Exception ex) { Logs.AppError.Warning(ex.ToString()); }
            // DisconnectInterval is in minutes, and 0 means 45 minutes (2 700 000 ms); for example
            // 30 gives 1 800 000 ms. The timer only starts for WiFiDongle without
            // DoNotDisconnectNetwork. ConnectLinux can later restart it with the reserve timeout.
            _timerRestartConnection = new Timer(ApplicationConfig.Instance.Point.DisconnectInterval == 0 ? 2700000 : ApplicationConfig.Instance.Point.DisconnectInterval * 60000); //таймер разрывает умышленно соединение для возможного поиска более быстрого интерфейса
            _timerRestartConnection.Elapsed += TimerRestartConnection_Elapsed;
            if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFiDongle)
            {
                if (!ApplicationConfig.Instance.Point.DoNotDisconnectNetwork)
                {
                    _timerRestartConnection.Start();
                }
            }
            // AutoReset is off because each tick re-arms the timer in RunVerifyAlways's finally
            // block, with an interval chosen from State and _try. Ticks therefore never overlap,
            // and the first check comes after 1 second.
            _timerPing = new Timer(1000);
            _timerPing.AutoReset = false;
            _timerPing.Elapsed += RunVerifyAlways;
            _timerPing.Start();
            // IsSleepTime stays false until this event or the DateIsVerified setter marks the date
            // as trusted.
            VerifyBalance.OnDateVerified += VerifyBalance_OnDateVerified;
            SetMtu();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Converts bytes to megabytes rounded to one decimal: 5 242 880 gives 5 and 1 572 864
        /// gives 1.5, then " Mb" is appended. Every type except WiFiDongle and one other modem type
        /// returns null, so no traffic is reported for them.
        /// </summary>
        private static string ConvertToMegabytes(UInt64 traffic)
        {
            if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFiDongle || ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.ZteMF190)
                return ((float)Math.Round((float)traffic / 1048576f, 1)).ToCurrencyString() + " Mb";
            else
                return null;
        }

        /// <summary>
        /// The MTU is applied only if the setting parses as a ushort (0 to 65535); any other text
        /// leaves interfaces untouched. The callback sees each line of ifconfig output, and a
        /// return value of 1 from SyscallSystem is logged as a change.
        /// </summary>
        private void SetMtu()
        {
            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.NetworkSettings.Mtu)
                  && ushort.TryParse(ApplicationConfig.Instance.NetworkSettings.Mtu, out ushort mtu))
            {
                Helper.SystemCommand("ifconfig", null, null, true, false, (sender, e) =>
                {
                    // Only interface header lines pass this filter. For example, "eth0: flags=..."
                    // yields key[0] = "eth0", while indented detail lines, loopback and ppp0 are
                    // skipped.
                    if (!string.IsNullOrEmpty(e.Data) && !e.Data.StartsWith("  ", StringComparison.Ordinal)
                        && !e.Data.StartsWith("lo:", StringComparison.Ordinal) && !e.Data.StartsWith("ppp0:", StringComparison.Ordinal)
                        && e.Data.Contains(":"))
                    {
                        var key = e.Data.Split(':');
                        if (Helper.SyscallSystem("ifconfig " + key[0] + " mtu " + ApplicationConfig.Instance.NetworkSettings.Mtu) == 1)
                            Logs.Networking.Info("Изменили MTU (" + ApplicationConfig.Instance.NetworkSettings.Mtu + ") для интерфейса " + key[0]);
                        else
                            Logs.Networking.Info("Не изменили MTU (" + ApplicationConfig.Instance.NetworkSettings.Mtu + ") для интерфейса " + key[0]);
                    }
                }, out _, true);
            }
        }

        /// <summary>
        /// Routes through the DateIsVerified setter, which unsubscribes this handler, trims traffic
        /// data and may shut down.
        /// </summary>
        private static void VerifyBalance_OnDateVerified()
        {
            DateIsVerified = true;
        }

        /// <summary>
        /// Runs only after the clock was restored following a shutdown. _timerWorks is set by the
        /// first VerifyConnectionNow, so if no check has started within 40 seconds, the application
        /// is restarted with forceReboot 0.
        /// </summary>
        private static void WaitConnect(string parrentThread)
        {
            try
            {
                Thread.CurrentThread.SetName(parrentThread + "/t_60");
                Thread.Sleep(40000);
                if (!_timerWorks)
                    Manager.Restart(forceReboot: 0);
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// Handler for the forced-reconnect timer. The timer keeps AutoReset at its default, so
        /// this fires every interval until it is stopped or the interval changes.
        /// </summary>
        private void TimerRestartConnection_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                // Waits in 10-second steps until the UI is on Smile, NetworkProblem,
                // SetValueCoinAcceptor or Service, blocking the timer thread meanwhile.
                while (InterfaceSettings.CurentPage != InterfacePage.Smile && InterfaceSettings.CurentPage != InterfacePage.NetworkProblem
                    && InterfaceSettings.CurentPage != InterfacePage.SetValueCoinAcceptor && InterfaceSettings.CurentPage != InterfacePage.Service)
                {
                    Thread.Sleep(10000); //Не сносим коннект, пока устанавливаем купюроприемник, чтоб мошенники не нажимали на кнопку и видели ошибку. Также ждем пока терминал занят подключением.
                }
                // While a command is being processed, the reconnect is postponed by 10 minutes
                // (600 000 ms) rather than skipped.
                if (CommandProcessor.IsWork)
                {
                    _timerRestartConnection.Interval = 600000;
                    return;
                }
                Logs.Networking.Info("Периодическое переподключение");
                // Goes back to the primary connection and its normal interval, undoing the reserve
                // settings ConnectLinux may have set.
                _usedModem = 0;
                _nameConnection = ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection;
                _timerRestartConnection.Interval = ApplicationConfig.Instance.Point.DisconnectInterval == 0 ? 2700000 : ApplicationConfig.Instance.Point.DisconnectInterval * 60000;
                State = ConnectionStates.Off;
                _connectInfo.DiscTime = (Int64)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                DisconnectLinux();
                // Resetting to None lets the next failed check pass Connect's guards and dial
                // again.
                _connState = States.None;

            }
            catch (Exception ex)
            {
                Logs.AppError.Warning("Timer exception {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Метод который инициализирует определения статуса интернет соединения определенное количество раз
        /// </summary>
        private void RunVerifyAlways(Object source, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                VerifyConnectionNow();
            }
            catch (ThreadAbortException ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning("Timer exception {0}", ex.ToString());
            }
            finally
            {
                // While offline the delay grows with the attempt count, 15 s plus 5 s per try; for
                // example _try 3 gives 30 s. While online it is 30 s. The timer is re-armed even
                // after an exception.
                if (State == ConnectionStates.Off)
                    _timerPing.Interval = 15000 + _try * 5000;
                else
                    _timerPing.Interval = 30000;
                _timerPing.Start();
            }
        }
        /// <summary>
        /// Метод который определяет статус интернет соединения
        /// </summary>
        private void VerifyConnectionNow()
        {
            // Marks that a check has run, which WaitConnect reads.
            _timerWorks = true;
            if (InterfaceSettings.CurentPage == InterfacePage.Programming && State == ConnectionStates.On)//Идет прием данных с кассира
                return;
            // PPPexist is true only for WiFiDongle with ppp0 present, so every other type takes
            // the ping-only branch further down.
            if (PPPexist())
            {
                // _cycleVerifyPPP counts checks made while online. With ppp0 up, a real ping is
                // sent on counts 2, 12, 22 and so on. That is roughly every fifth minute at the
                // 30-second interval, or on every tick after a failure, and never while
                // CommandProcessor works.
                if (State == ConnectionStates.On)
                    _cycleVerifyPPP++;
                if ((2 == _cycleVerifyPPP % 10 || _lastPingFailed) && !CommandProcessor.IsWork)//PPP есть, но проверка на пинг нужна.
                {
                    // A failed ping with ppp0 up may show the NetworkProblem page, but only with
                    // BlockWithoutNetwork set and only from Smile or QrPayment. It then records
                    // the disconnect, goes Off and calls Connect(true) so the old link is torn
                    // down first.
                    if (!Ping())
                    {
                        _lastPingFailed = true;
                        Logs.Networking.Info("Пинг не проходит при активном соединении");
                        if (ApplicationConfig.Instance.OtherSettings.BlockWithoutNetwork
                            && InterfaceSettings.CurentPage != InterfacePage.NetworkProblem
                            && (InterfaceSettings.CurentPage == InterfacePage.Smile || InterfaceSettings.CurentPage == InterfacePage.QrPayment))
                        {
                            InterfaceSettings.SetCurentPage(InterfacePage.NetworkProblem, new Dictionary<string, object>(2) { { "privateDescription", "Занадто довго відсутній інтернет\nпри активному з'єднанні"} });
                            ClientMQ.Instance.Send(EventCreator.ControlPanel, EventType.NETWORK_PROBLEM, "через тривалу відсутність інтернету");
                        }
                        if (State == ConnectionStates.On)
                        {
                            UpdateLastDisconnect();
                            State = ConnectionStates.Off;
                            _cycleVerifyPPP = 0;
                        }
                        Connect(true);
                    }
                    else
                    {
                        // A successful ping lifts the network block page, unless the point itself
                        // is locked.
                        if (ApplicationConfig.Instance.OtherSettings.BlockWithoutNetwork
                            && InterfaceSettings.CurentPage == InterfacePage.NetworkProblem
                            && !ApplicationConfig.Instance.Point.Locked)
                            InterfaceSettings.SetCurentPage(InterfacePage.Smile);
                        _lastPingFailed = false;
                    }
                }
                else if (State == ConnectionStates.Off)
                {
                    // ppp0 exists but no ping is due while State is Off. That means a pon just
                    // brought the link up, so it is declared online without pinging.
                    State = ConnectionStates.On;
                    SendStatisticAboutActiveInterface();
                    OnGetPing?.Invoke(_connectInfo.Ping);
                    _connectInfo.ConTime = (Int64)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                    _connState = States.None;
                    RemoveLastDisconnect();
                    Logs.Networking.Info("Интернет появился");
                    _cycleVerifyPPP = 0;
                }
            }
            else
            {
                // No ppp0, or a type other than WiFiDongle. For WiFiDongle, a failed ping takes
                // the Ethernet and Wi-Fi interfaces down and saves their names so they can be
                // brought back later.
                if (!Ping())
                {
                    Logs.Networking.Info("Нет интернета вообще");
                    if (ApplicationConfig.Instance.NetworkSettings.Type != NetworkInterface.WiFiDongle)
                        _lastPingFailed = true;
                    else
                        SwitchInterfaces("down");
                    // Only the first failure of a series, with _try still 0, records the
                    // disconnect and restarts the offline stopwatch that Connect reads.
                    if (_try == 0 && State == ConnectionStates.On)
                    {
                        UpdateLastDisconnect();
                        State = ConnectionStates.Off;
                        _minutesWithoutConnection.Restart();
                    }
                    Connect(false);
                }
                else
                {

                    // On success nothing changes state here; any Off to On transition already
                    // happened inside Ping.
                    if (State == ConnectionStates.On)
                        _cycleVerifyPPP++;
                    _lastPingFailed = false;
                }
            }
            // The counter is reset to 0 on each transition to On and keeps rising afterwards.
            // Connection info is therefore sent once per reconnection, on the third counted check.
            if (3 == _cycleVerifyPPP)
                new Thread(SendConnectionInfo) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_61" }.Start();
        }


        /// <summary>
        /// Reports the kind of active interface only when its name differs from the last one
        /// reported. Names starting with e map to 2 and names starting with w map to 1, so "eth0"
        /// gives 2 and "wlan0" gives 1; ppp0 maps to 0. An unrecognised name is logged and not
        /// remembered, so it is checked again next time.
        /// </summary>
        private void SendStatisticAboutActiveInterface()
        {
            string currentActive = GetActiveInternetInterface().Item3;

            if (!string.IsNullOrEmpty(currentActive) && currentActive != _lastActivedNetworkInterfaces)
            {
                int network = -1;

                if (currentActive.StartsWith("e", StringComparison.Ordinal))
                    network = 2;
                else if (currentActive.StartsWith("w", StringComparison.Ordinal))
                    network = 1;
                else if (currentActive == "ppp0")
                    network = 0;
                else
                    Logs.Networking.Warning("Отриманий незрозумілий активний інтерфейс: " + currentActive);
                
                if (network >= 0)
                {
                    _lastActivedNetworkInterfaces = currentActive;

                    // The report is sent after a 30-second delay on a background thread, using the
                    // network value captured now.
                    new Thread(() =>
                    {
                        try
                        {
                            Thread.Sleep(30000);
                            ClientMQ.Instance.Send(EventCreator.ControlPanel, EventType.ACTIVE_INTERFACE, network);
                        }
                        catch (ThreadAbortException) { }
                        catch (Exception ex) { Logs.AppError.Warning(ex.ToString()); }
                    })
                    { IsBackground = true }.Start();
                }
            }
        }

        /// <summary>
        /// Метод определяет тип необходимого подключения
        /// </summary>
        /// <param name="needDisconnect">Будет соединение разрываться или нет</param>
        private void Connect(Boolean needDisconnect)
        {
            // If _connState compares greater than the value seen on the previous call, an attempt
            // has progressed since then. Only the snapshot is updated, and this call does nothing
            // more.
            if (_connState > _lastConState)
            {
                _lastConState = _connState;
                Logs.Networking.Info("_connState > _lastConState");
                return;
            }
            // Only None or Connected go on. Any other state, such as Connecting set by a running
            // ConnectLinux, skips the call so attempts do not pile up.
            if (_connState == States.None || _connState == States.Connected)
            {
                _lastConState = _connState;
                State = ConnectionStates.Off;
                Logs.Networking.Info("Нет интернета");
                // Other types never dial here; they wait for the link. Elapsed.Minutes is the 0–59
                // minute part of the stopwatch, so 3 min 10 s passes the test. _willReboot limits
                // the escalation to once.
                if (ApplicationConfig.Instance.NetworkSettings.Type != NetworkInterface.WiFiDongle)
                {
                    var elapsed = _minutesWithoutConnection.Elapsed;
                    Logs.Networking.Info("Ожидаем подключение к интернету {0} минут, {1} секунд", elapsed.Minutes, elapsed.Seconds);
                    if (!_willReboot && elapsed.Minutes >= 3)
                    {
                        // One modem type writes the reboot script and goes through Reboot. The
                        // others send INTERNET_PROBLEM and queue a reboot command, or reboot
                        // directly while the Programming page is open.
                        if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.ZteMF190)
                        {
                            WriteScript();
                            Reboot();
                        }
                        else
                        {
                            ClientMQ.Instance?.Send(EventCreator.ControlPanel, EventType.INTERNET_PROBLEM);
                            if (InterfaceSettings.CurentPage != InterfacePage.Programming)
                                ClientMQ.AddCommandReboot("невозможности подключиться к интернету");
                            else
                            {
                                Logs.Main.Info("Перезагружаем терминал из-за проблем с интернетом");
                                ManagerApplication.Manager.Reboot();
                            }
                            _willReboot = true;
                        }
                    }
                }
                else
                {
                    // _try counts dial attempts. ConnectLinux runs on a pool task while this timer
                    // thread waits up to 60 seconds. If it has not returned by then, the script is
                    // written and Reboot runs, with the task still left running.
                    _try++;
                    string parrentThread = Thread.CurrentThread.Name;
                    var taskResult = Task.Run(() => 
                    {
                        ConnectLinux(needDisconnect, parrentThread);                       
                    });
                    if(!taskResult.Wait(60000))
                    {
                        WriteScript();
                        Reboot();
                    }
                    
                }
            }
        }

        /// <summary>
        /// Fires exactly on the try after UsingMoment; for example, UsingMoment 2 fires on _try 3.
        /// It notifies the watchdog channel when ClientMQ is up, and always calls BreakModem.
        /// </summary>
        private void CallWatchdog()
        {
            if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager != null && ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.UsingMoment + 1 == _try)
            {
                if (ClientMQ.Instance != null)
                    ClientMQ.Instance.Send(EventCreator.ModemWatchDog_Zte, EventType.ACT_WATCHDOG);

                ManagerApplication.Manager.BreakModem();
            }
        }

        /// <summary>
        /// needDisconnect arrives boxed and must hold a bool, otherwise the cast throws into the
        /// outer catch, which reboots.
        /// </summary>
        private void ConnectLinux(object needDisconnect, string threadName)
        {
            try
            {
                Thread.CurrentThread.SetName(threadName + "/t_62");
                // Tear-down path: poff all links, then restore any interfaces taken down earlier.
                // If after 5 seconds the HTTP alternative answers, the link counts as connected
                // and no pon is started.
                if ((bool)needDisconnect)
                {
                    DisconnectLinux();
                    if (NetworkInterfaces.Names.Any())
                    {
                        SupportConnection.SwitchInterfaces("up");

                        Thread.Sleep(5000);

                        if (BillingProtocol.PingAlternative())// Есть другой вариант интернета
                        {
                            _connState = States.Connected;
                            return;
                        }
                    }

                    Thread.Sleep(2000);
                }

                CallWatchdog();

                // Once the budget is exceeded, forced reconnects are stopped and the terminal
                // reboots. For example, with _maxTries 6 the seventh try reboots.
                if (_try > _maxTries)
                {
                    Logs.Networking.Info("Останавливаем таймер пингования");
                    _timerRestartConnection.Stop();
                    Reboot();
                    return;
                }
                Logs.Networking.Info("{0} попытка подключения", _try);

                // Two modems alternate in blocks of TriesConnect. checkposition = (_try − 1) mod
                // (2 × TriesConnect). With TriesConnect 3, tries 1–3 give 0–2 and use the primary,
                // tries 4–6 give 3–5 and use the reserve, and try 7 returns to the primary.
                if (ApplicationConfig.Instance.NetworkSettings.Use2modems)
                {
                    var checkposition = (_try - 1) % (ApplicationConfig.Instance.NetworkSettings.TriesConnect * 2); //быстрая паская тройного условия
                    if (checkposition >= ApplicationConfig.Instance.NetworkSettings.TriesConnect)
                    {
                        // On the first switch to the reserve, the forced-reconnect timer restarts
                        // with TimeoutForReserve minutes, so TimerRestartConnection_Elapsed later
                        // brings the primary back.
                        if (_usedModem == 0)
                        {
                            _nameConnection = ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection;
                            _timerRestartConnection.Interval = ApplicationConfig.Instance.NetworkSettings.TimeoutForReserve * 60000;
                            _timerRestartConnection.Stop();
                            _timerRestartConnection.Start(); // Перезапускаем таймер разрыва соединения но уже для резервного интерфейса
                        }
                        _usedModem = 1;
                    }
                    else
                    {
                        _usedModem = 0;
                        _nameConnection = ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection;
                    }
                }
                else if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFiDongle)
                {
                    if (!ApplicationConfig.Instance.Point.DoNotDisconnectNetwork)
                    {
                        _timerRestartConnection.Stop();
                        _timerRestartConnection.Start(); // Обнуляем таймер разрыва интернета умышленно
                    }
                }
                if (InterfaceSettings.CurentPage == InterfacePage.Programming)
                    TraceEvent.SendProcess("Спроба підключитись через " + _nameConnection + ": " + _try.ToString());
                try
                {
                    // Connecting makes Connect skip further calls until pon exits and the state
                    // becomes Connected.
                    _connState = States.Connecting;
                    Logs.Networking.Info("запуск команды pon {0}", _nameConnection);

                    // pon's standard output is decoded as code page 1251 and each line goes to
                    // ErrorConnecting. WaitForExit blocks here, which is why Connect bounds the
                    // task with 60 seconds.
                    using (var p = new Process())
                    {
                        p.StartInfo.FileName = "pon";
                        p.StartInfo.Arguments = _nameConnection;
                        p.StartInfo.RedirectStandardOutput = true;
                        p.OutputDataReceived += ErrorConnecting;
                        p.StartInfo.RedirectStandardError = true;
                        p.StartInfo.StandardOutputEncoding = Encoding.GetEncoding(1251);
                        p.StartInfo.UseShellExecute = false;
                        p.StartInfo.CreateNoWindow = true;
                        p.Start();
                        p.BeginOutputReadLine();
                        p.WaitForExit();
                    }
                    Logs.Networking.Info("команда pon {0} успешно выполнилась", _nameConnection);
                    _connState = States.Connected;
                }
                catch (Exception ex)
                {
                    // If pon cannot be started or waited on, the reboot script is written and the
                    // terminal reboots.
                    WriteScript();
                    Logs.Networking.Info("Не удалось подключиться к интернету. Ошибка {0}", ex.Message);
                    Reboot();
                }
            }
            catch (Exception ex)
            {
                // Any other failure in the sequence, including the bool cast, is treated as a
                // stuck modem: forced reconnects stop and the terminal reboots.
                Logs.Networking.Info("Модем залип. Перезагружаем терминал {0}", ex.ToString());
                _timerRestartConnection.Stop();
                WriteScript();
                Reboot();
            }
        }

        /// <summary>
        /// Every non-empty output line of pon is sent to the control panel as ERROR_CONNECTION and
        /// logged as an error.
        /// </summary>
        private void ErrorConnecting(object sender, DataReceivedEventArgs data)
        {
            if (!string.IsNullOrEmpty(data.Data))
            {
                ClientMQ.Instance?.Send(EventCreator.ControlPanel, EventType.ERROR_CONNECTION, data.Data);
                Logs.Networking.Error("Не возможно подключиться к интернету {0}", data.Data);
            }
        }

        /// <summary>
        /// Always resets to the primary modem index, but on the Programming page the link is left
        /// up.
        /// </summary>
        private void DisconnectLinux()
        {
            _usedModem = 0;
            if (InterfaceSettings.CurentPage == InterfacePage.Programming)
                return;
            Logs.Networking.Info("Разрываем умышлено соединение");
            try
            {
                _connState = States.Disconnecting;
                // poff -a tears down every pppd link. _connState moves through Disconnecting to
                // Disconnected around the call.
                Helper.SystemCommand("poff", "-a", null, true, false, null, out _, true);
                _connState = States.Disconnected;
            }
            catch (Exception ex)
            {
                Logs.Networking.Warning("Не могу отключится от интернета " + ex.Message);
            }
            Logs.Networking.Info("Разорвали успешно соединение");
        }

        /// <summary>
        /// Static teardown that stops the forced-reconnect timer and brings back interfaces still
        /// recorded as taken down.
        /// </summary>
        public static void Dispose()
        {
            if (_timerRestartConnection != null)
                _timerRestartConnection.Stop();
            if (NetworkInterfaces.Names.Any())
                SupportConnection.SwitchInterfaces("up");
        }

        /// <summary>
        /// Replaces the script with a shebang line and a reboot command. The constructor empties it
        /// again on the next start.
        /// </summary>
        public static void WriteScript()
        {
            if (Directory.Exists("/home/scripts"))
            {
                using (var sw = new StreamWriter("/home/scripts/some.sh", false))
                {
                    sw.WriteLine("#!/usr/bin/sh");
                    sw.WriteLine("reboot");
                }
                Logs.Networking.Info("Записали скрипт для перезагрузки терминала");
            }
        }

        /// <summary>
        /// Counts reboots caused by the network in the stored ProblemWithInternet. An existing
        /// record is incremented; if loading fails, a new one starts with Times 1.
        /// </summary>
        private void Reboot()
        {
            ProblemWithInternet problem = null;
            try
            {
                problem = _settingsDataStorage.Load<ProblemWithInternet>();
                problem.Times++;
                problem.Time = DateTime.Now;
            }
            catch (Exception ex)
            {
                Logs.Networking.Warning("Ошибка чтения проблемы интернета из БД {0}", ex.Message);
                problem = new ProblemWithInternet();
                problem.Time = DateTime.Now;
                problem.Times = 1;
            }
            Logs.Networking.Info("Попыток перезагрузки {0}", problem.Times);
            // The record is stored before IsShutdowned is set. The flag reaches storage only in
            // the shutdown branch below, which stores again.
            _settingsDataStorage.Store(problem);
            // From the second consecutive attempt onward, a shutdown is requested to reset the
            // modem instead of a reboot.
            if (problem.Times > 1)
                problem.IsShutdowned = true;
            else if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFiDongle && ApplicationConfig.Instance.NetworkSettings.DoNotManagerModem && !ApplicationConfig.Instance.NetworkSettings.Use2modems)
            {
                // A first attempt on a single dongle that is not managed checks the pppd peer file
                // for a ttyUSB or ttyACM device. It then calls VerifyPort only when exactly one
                // modem is found on such a port.
                bool isDongle = false;
                using (var sr = new StreamReader("/etc/ppp/peers/" + _nameConnection))
                {
                    while (true)
                    {
                        string s = sr.ReadLine();
                        if (s == null)
                            break;
                        if (s.Contains("ttyUSB") || s.Contains("ttyACM"))
                        {
                            isDongle = true;
                            break;
                        }
                    }
                }
                if (isDongle)
                {
                    try
                    {
                        var find = NetworkConfig.Instance.FindModem(false);
                        if (find != null && find.Length == 1)
                        {
                            if (find[0].Port.Contains("ttyUSB") || find[0].Port.Contains("ttyACM"))
                            {
                                NetworkConfig.VerifyPort(find[0].Port, ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection);
                            }
                        }
                    }
                    catch (Exception ex) { Logs.AppError.Warning(ex.ToString()); }
                }
            }
            // A night window takes priority and turns the attempt into a scheduled shutdown. A
            // modem-reset shutdown needs IsShutdowned, NeedShutdowByLock and no watchdog manager.
            // Any other case reboots.
            bool isSleepTime = IsSleepTime();
            if (isSleepTime)
                ClientMQ.AddCommandShutdown("засыпания на ночь");
            else if (problem.IsShutdowned && ApplicationConfig.Instance.Point.NeedShutdowByLock && ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager == null)//Мы выключаем комп для сброса модема
            {
                _settingsDataStorage.Store(problem);
                Logs.Networking.Info("Выключаем комп для сброса модема");
                ClientMQ.AddAnyCommand(CommandType.Shutdown);
            }
            else
            {
                ClientMQ.Instance?.Send(EventCreator.ControlPanel, EventType.INTERNET_PROBLEM);
                Logs.Networking.Info("Не подключились к интернету. Создаем комманду перезагрузки терминала", _maxTries);
                if (InterfaceSettings.CurentPage != InterfacePage.Programming)
                    ClientMQ.AddCommandReboot("невозможности подключиться к интернету");
                else
                {
                    Logs.Main.Info("Перезагружаем терминал из-за проблем с интернетом");
                    ManagerApplication.Manager.Reboot();
                }
            }
            // Set in every branch so Connect does not escalate again for types other than
            // WiFiDongle.
            _willReboot = true;
        }

        /// <summary>
        /// Types other than WiFiDongle are never treated as having ppp0. For WiFiDongle, the
        /// command output is scanned and any line containing ppp0 sets the static flag, so ppp1
        /// alone does not count.
        /// </summary>
        private Boolean PPPexist()
        {
            if (ApplicationConfig.Instance.NetworkSettings.Type != NetworkInterface.WiFiDongle)
                return false;
            _pppExist = false;
            try
            {
                Helper.SystemCommand("bash", "-c \"ifconfig | grep ppp\"", null, true, false, (sender, args) => { if (!string.IsNullOrEmpty(args.Data) && args.Data.Contains("ppp0")) _pppExist = true; }, out _, true);
            }
            catch (ThreadAbortException)
            {
            }
            catch (Exception ex)
            {
                Logs.AppError.Info(ex.ToString());
                // A failing command is reported through SendBug only once per process, and only
                // when ClientMQ exists. The result is whatever the callback set before the
                // failure.
                if (ClientMQ.Instance != null && !_errorGettingIP_sent)
                {
                    _errorGettingIP_sent = true;
                    NetworkCommons.SendBug(ex, true, "Error of getting IP adress");
                }
            }
            return _pppExist;
        }

        public static (string IP, string MTU, string Name) GetActiveInternetInterface()
        {
            string activeIP = null, mtu = null, name = null;
            // Candidates are ppp0 plus every Ethernet and Wi-Fi interface, excluding ppp1.
            var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(x => (x.Name == "ppp0" || x.NetworkInterfaceType == NetworkInterfaceType.Ethernet || x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211));
            interfaces = interfaces.Where(x => x.Name != "ppp1");
            List<System.Net.NetworkInformation.NetworkInterface> upInterfaces = new List<System.Net.NetworkInformation.NetworkInterface>(3);
            StringBuilder logInterfacesInfo = new StringBuilder(100);
            logInterfacesInfo.Append("Свойства сетевых интерфейсов:").Append(Environment.NewLine);
            foreach (var item in interfaces)
            {
                var ipProp = item.GetIPProperties();
                // An interface counts as up only if it has an IPv4 address, not by its
                // OperationalStatus (UnicastAddresses: AnycastAddresses throws on .NET for Linux,
                // on Mono both list the interface's addresses).
                var address = ipProp.UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork);
                if (address != null && address.Address != null)
                    upInterfaces.Add(item);

                logInterfacesInfo.Append("Имя: ").Append(item.Name).Append(", тип: ").Append(item.NetworkInterfaceType.ToString()).Append(", статус: ").Append(item.OperationalStatus.ToString()).Append(Environment.NewLine);
            }
            Logs.Networking.Info(logInterfacesInfo.ToString());
            
            // With one interface up, that interface is chosen. With several, the first of type Ppp
            // wins, otherwise the first in enumeration order. With none, all three results stay
            // null.
            if (upInterfaces.Count > 0)
            {
                System.Net.NetworkInformation.NetworkInterface upInterface;
                if (upInterfaces.Count == 1) upInterface = upInterfaces[0];
                else
                {
                    upInterface = upInterfaces.FirstOrDefault(x => x.NetworkInterfaceType == NetworkInterfaceType.Ppp);
                    if (upInterface == null) upInterface = upInterfaces[0];
                }
                var ipProp = upInterface.GetIPProperties();
                // The chosen interface had an IPv4 address when the list was built, so
                // FirstOrDefault is expected to find one here.
                activeIP = ipProp.UnicastAddresses.FirstOrDefault(x => x.Address.AddressFamily == AddressFamily.InterNetwork).Address.ToString();
                mtu = ipProp.GetIPv4Properties().Mtu.ToString();
                name = upInterface.Name;
                Logs.Networking.Info("В качестве активного выбран " + name);
            }

            return (activeIP, mtu, name);
        }

        /// <summary>
        /// "down" takes down every Ethernet and Wi-Fi interface that is Up and saves their names,
        /// even if ifconfig fails for one. The saved list replaces the old one, so calling "down"
        /// when all are already down saves an empty list. Any other option brings the saved names
        /// back up.
        /// </summary>
        public static void SwitchInterfaces(string option)
        {
            try
            {
                var interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces().Where(x => (x.NetworkInterfaceType == NetworkInterfaceType.Ethernet || x.NetworkInterfaceType == NetworkInterfaceType.Wireless80211));
                interfaces = interfaces.Where(x => x.Name != "ppp1");
                if (option == "down")
                {
                    List<string> tempNames = new List<string>(3);
                    for (byte i = 0; i < interfaces.Count(); i++)
                    {
                        if (interfaces.ElementAt(i).OperationalStatus == OperationalStatus.Up)
                        {
                            Logs.Networking.Debug("Деактивуємо інтерфейс " + interfaces.ElementAt(i).Name);
                            if (Helper.SyscallSystem("ifconfig " + interfaces.ElementAt(i).Name + " " + option) != 0)
                                Logs.Networking.Warning("Не вдалося деактивувати інтерфейс " + interfaces.ElementAt(i).Name);
                            tempNames.Add(interfaces.ElementAt(i).Name);
                        }
                    }
                    NetworkInterfaces.Names = tempNames.ToArray();
                    TotalStorage.Instance.SettingsData.Store(NetworkInterfaces);
                }
                else if (NetworkInterfaces.Names.Any())
                {
                    // The saved list and its stored record are cleared only if every needed
                    // ifconfig returned 0. After a partial failure the names remain for the next
                    // try. Interfaces already Up or no longer present are skipped.
                    bool success = true;
                    for (byte i = 0; i < NetworkInterfaces.Names.Length; i++)
                    {
                        var findInterface = interfaces.FirstOrDefault(x => x.Name == NetworkInterfaces.Names[i]);
                        if (findInterface != null && findInterface.OperationalStatus == OperationalStatus.Down)
                        {
                            Logs.Networking.Debug("Активуємо інтерфейс " + NetworkInterfaces.Names[i]);
                            if (Helper.SyscallSystem("ifconfig " + NetworkInterfaces.Names[i] + " " + option) != 0)
                            {
                                Logs.Networking.Warning("Не вдалося активувати інтерфейс " + NetworkInterfaces.Names[i]);
                                success = false;
                            }
                        }
                    }
                    if (success)
                    {
                        TotalStorage.Instance.SettingsData.Remove(nameof(InactivedNetworkInterfaces));
                        NetworkInterfaces.Names = Array.Empty<string>();
                    }
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }
        }

        private Boolean Ping()
        {
            // Runs under any user other than root skip the network entirely and force State On.
            if (Environment.UserName != "root")//Если отладка
            {
                State = ConnectionStates.On;
                return true;
            }
            else
            {
                // 10000 ms is the ping reported when no host answers.
                _connectInfo.Ping = 10000;
                // Native path: the first host that answers a single probe wins and triggers the
                // Off to On bookkeeping and problem removal. A 3-probe run is then averaged with
                // the first result; for example, 40 and 60 ms give 50, and 0% and 33% loss give
                // 16%.
                if (ApplicationConfig.Instance.NetworkSettings.UseNativePing)
                {
                    long ping1;
                    byte lost1;
                    foreach (string host in _hostNames)
                    {
                        try
                        {
                            if (Helper.PingNative(host, 1, out ping1, out lost1))
                            {
                                if (State == ConnectionStates.Off)
                                {
                                    _connectInfo.ConTime = (Int64)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                                    State = ConnectionStates.On;
                                    SendStatisticAboutActiveInterface();
                                    _minutesWithoutConnection.Stop();
                                    _minutesWithoutConnection.Reset();
                                    RemoveLastDisconnect();
                                    _cycleVerifyPPP = 0;
                                }
                                if (_wasProblem)
                                {
                                    Logs.Networking.Info("Удаляем проблему");
                                    RemoveProblemWithInternet();
                                    _wasProblem = false;
                                }

                                if (Helper.PingNative(host, 3, out long ping2, out byte lost2))
                                {
                                    ping1 = (ping1 + ping2) / 2;
                                    lost1 = (byte)((lost1 + lost2) / 2);
                                }
                                _connectInfo.Ping = ping1;
                                _connectInfo.Lost = lost1;
                                OnGetPing?.Invoke(_connectInfo.Ping);
                                Logs.Networking.Info("пинг {0}, адрес {1}, потери {2}", ping1, host, lost1);
                                _lastPingDate = DateTime.Now;
                                return true;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.Networking.Error(ex.ToString());
                        }
                    }
                }
                else
                {
                    // Managed path: each host gets one echo with a 10-second timeout. On success,
                    // _try is reset, the Off to On bookkeeping runs, and three more echoes follow
                    // 1 second apart. A follow-up that throws counts as 10000 ms with 100% loss.
                    Ping pingSender = new Ping();
                    foreach (string host in _hostNames)
                    {
                        try
                        {
                            PingReply replay = pingSender.Send(host, 10000, _pingBuff);
                            _connectInfo.Ping = 10000;
                            if (replay.Status == IPStatus.Success)
                            {
                                _try = 0;
                                if (State == ConnectionStates.Off)
                                {
                                    _connectInfo.ConTime = (Int64)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                                    State = ConnectionStates.On;
                                    SendStatisticAboutActiveInterface();
                                    _minutesWithoutConnection.Stop();
                                    _minutesWithoutConnection.Reset();
                                    RemoveLastDisconnect();
                                    _cycleVerifyPPP = 0;
                                }
                                if (_wasProblem)
                                {
                                    Logs.Networking.Info("Удаляем проблему");
                                    RemoveProblemWithInternet();
                                    _wasProblem = false;
                                }
                                List<long> pings = new List<long>(4);
                                List<int> lostPings = new List<int>(4);
                                pings.Add(replay.RoundtripTime);
                                // Loss is the share of the 36-byte payload missing from the reply:
                                // a full reply gives 0 and 18 bytes give 50.
                                lostPings.Add((100 * (_pingBuff.Length - replay.Buffer.Length) / _pingBuff.Length));
                                for (byte i = 0; i < 3; i++)
                                {
                                    try
                                    {
                                        replay = pingSender.Send(host, 10000, _pingBuff);
                                        int lost = 100 * (_pingBuff.Length - replay.Buffer.Length) / _pingBuff.Length;
                                        Logs.Networking.Info("пинг {0}, адрес {1}, потери {2}", replay.RoundtripTime, host, lost);
                                        pings.Add(replay.RoundtripTime);
                                        lostPings.Add(lost);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logs.Networking.Warning(ex.Message);
                                        pings.Add(10000);
                                        lostPings.Add(100);
                                    }
                                    Thread.Sleep(1000);
                                }
                                // Integer averages over four samples; for example, 20, 30, 40 and
                                // 10000 ms give 10090 / 4 = 2522.
                                _connectInfo.Ping = pings.Sum() / 4;
                                _connectInfo.Lost = (byte)(lostPings.Sum() / 4);
                                // For WiFiDongle the date is refreshed on every success; for other
                                // types only once more than 180 seconds have passed since the last
                                // refresh.
                                if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFiDongle || (DateTime.Now - _lastPingDate).TotalSeconds > 180)
                                    _lastPingDate = DateTime.Now;
                                OnGetPing?.Invoke(_connectInfo.Ping);
                                return true;
                            }
                            else
                            {
                                Logs.Networking.Info("Статус: " + replay.Status.ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            Logs.Networking.Warning(ex.Message);
                        }
                    }
                }

                // Reached when no host answered on either path. The HTTP check then decides, and
                // success counts as online with ping 0 and loss 0.
                if (BillingProtocol.PingAlternative())
                {
                    if (State == ConnectionStates.Off)
                    {
                        _connectInfo.ConTime = (Int64)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                        State = ConnectionStates.On;
                        SendStatisticAboutActiveInterface();
                        _minutesWithoutConnection.Stop();
                        _minutesWithoutConnection.Reset();
                        RemoveLastDisconnect();
                        _cycleVerifyPPP = 0;
                    }
                    if (_wasProblem)
                    {
                        Logs.Networking.Info("Видаляємо проблему");
                        RemoveProblemWithInternet();
                        _wasProblem = false;
                    }
                    _connectInfo.Ping = 0;
                    _connectInfo.Lost = 0;
                    Logs.Networking.Info("Інтернет є");
                    OnGetPing?.Invoke(_connectInfo.Ping);
                    _lastPingDate = DateTime.Now;
                    return true;
                }
                else
                {
                    Logs.Networking.Info("Не підтвердилась наявність інтернету через HTTP");
                    return false;
                }
            }
        }

        /// <summary>
        /// Storage writes run on background threads so the check thread is not held up; errors are
        /// only logged.
        /// </summary>
        private void RemoveProblemWithInternet()
        {
            new Thread(() =>
            {
                try
                {
                    _settingsDataStorage.Remove(nameof(ProblemWithInternet));
                }
                catch (Exception e) { Logs.AppError.Warning(e.ToString()); }
            })
            { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_225" }.Start();
        }
        private void RemoveLastDisconnect()
        {
            new Thread(() =>
            {
                try
                {
                    _settingsDataStorage.Remove(nameof(LastDisconnect));
                }
                catch (Exception e) { Logs.AppError.Warning(e.ToString()); }
            })
            { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_224" }.Start();
        }
        /// <summary>
        /// Keeps a disconnect time that is already stored, so DurDisc covers the whole outage even
        /// across restarts. Only when none is stored is now saved. It runs in the background, so
        /// DiscTime may change after State has gone Off.
        /// </summary>
        private void UpdateLastDisconnect()
        {
            new Thread(() =>
            {
                try
                {
                    _connectInfo.DiscTime = _settingsDataStorage.Load<LastDisconnect>().Time;
                    return;
                }
                catch (Exception) { }
                _connectInfo.DiscTime = (Int64)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                _lastDisconnect.Time = _connectInfo.DiscTime;
                _settingsDataStorage.Store(_lastDisconnect);
            })
            { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_223" }.Start();
        }
        /// <summary>
        /// IP and MTU are overwritten only when an active interface is found. DurDisc is ConTime −
        /// DiscTime in seconds; for example, a disconnect at 1000 and a connect at 1090 give 90.
        /// </summary>
        private void SendConnectionInfo()
        {
            try
            {
                var activeInterface = SupportConnection.GetActiveInternetInterface();
                string activeIP = activeInterface.IP;
                string mtu = activeInterface.MTU;
                if (activeIP != null)
                    _connectInfo.IP = activeIP;
                if (mtu != null)
                    _connectInfo.MTU = mtu;
                var traffic = TotalStorage.Instance.TrafficData.LoadForMonth();
                _connectInfo.TrafIn = ConvertToMegabytes(traffic.Input);
                _connectInfo.TrafOut = ConvertToMegabytes(traffic.Output);
                _connectInfo.DurDisc = (int)(_connectInfo.ConTime - _connectInfo.DiscTime);
                if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.WiFiDongle)
                {
                    // For WiFiDongle, the reported name follows _usedModem: 0 means the primary
                    // connection and 1 the reserve.
                    switch (_usedModem)
                    {
                        case 0:
                            _connectInfo.ConnectionName = ApplicationConfig.Instance.NetworkSettings.UsedConnection.NameConnection;
                            break;
                        case 1:
                            _connectInfo.ConnectionName = ApplicationConfig.Instance.NetworkSettings.UsedReservedConnection.NameConnection;
                            break;
                    }
                }
                ClientMQ.Instance.Send(EventCreator.ControlPanel, EventType.CON_SUCCESS, _connectInfo);
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }

        #endregion

        #region Properties

        /// <summary>
        /// Static, so every instance and static member sees one shared state.
        /// </summary>
        public static ConnectionStates State
        {
            get => _state;
            set
            {
                // Repeated assignments of the same value do nothing, so subscribers see only real
                // transitions.
                if (_state == value)
                    return;
                _state = value;
                OnInternetConnection?.Invoke(value);
                // _state starts Off and _notFirstConnected is set after the first real change. The
                // first transition to On therefore does not reconnect the telemetry client, but
                // each later one does, provided the point has a non-zero Id.
                if (_state == ConnectionStates.On && _notFirstConnected && ApplicationConfig.Instance.Point != null && ApplicationConfig.Instance.Point.Id != 0)
                {
                    new Thread(() =>
                    {
                        try
                        {
                            AsyncTcpClient.Instance.ConnectFromOuter();
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    })
                    { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_63" }.Start();
                }
                // Every transition updates BillingProtocol.NetworkConnected, including the first.
                BillingProtocol.NetworkConnected = (value == ConnectionStates.On);
                _notFirstConnected = true;
            }
        }

        /// <summary>
        /// Stays false until the date is verified, and for points that work around the clock.
        /// WakeUp is parsed into sleep, while work comes from the per-day schedule or from
        /// Everyday.
        /// </summary>
        private static bool IsSleepTime()
        {
            if (!_dateIsVerified)
                return false;
            if (ApplicationConfig.Instance.Point.No24Hours)
            {
                var sleep = default(TimeSpan);
                bool canCalc = !string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ShutSchedule.WakeUp)
                    && TimeSpan.TryParse(ApplicationConfig.Instance.Point.ShutSchedule.WakeUp, out sleep);
                if (canCalc)
                {
                    if ((ApplicationConfig.Instance.Point.ShutSchedule.Custom && ApplicationConfig.Instance.Point.ShutSchedule.GetTime(DateTime.Now.DayOfWeek, out var work))
                        || (!ApplicationConfig.Instance.Point.ShutSchedule.Custom && TimeSpan.TryParse(ApplicationConfig.Instance.Point.ShutSchedule.Everyday, out work)))
                    {
                        // Compares the time five minutes from now, not wrapped at midnight, so
                        // 23:57 gives 24:02.
                        var time = DateTime.Now.TimeOfDay.Add(TimeSpan.FromMinutes(5));
                        // When sleep < work, the window crosses midnight; for example, sleep 07:00
                        // and work 22:00 match from 22:00 to before 07:00. When sleep > work, the
                        // window lies within one day; for example, work 01:00 and sleep 08:00
                        // match strictly between them. Equal values never match.
                        if (sleep < work)
                        {
                            if (time >= work || time < sleep)
                            {
                                Logs.Networking.Debug("Случай 1 вичисления времени сна");
                                return true;
                            }
                        }
                        else if (sleep > work)
                        {
                            if (time > work && time < sleep)
                            {
                                Logs.Networking.Debug("Случай 2 вичисления времени сна");
                                return true;
                            }
                        }
                    }
                }
            }
            return false;
        }

        #endregion

        #region Fields

        private static ConnectionStates _state = ConnectionStates.Off;
        /// <summary>
        /// Holds the interfaces taken down by SwitchInterfaces("down"), persisted in settings so
        /// they can be brought back up.
        /// </summary>
        public static InactivedNetworkInterfaces NetworkInterfaces = new InactivedNetworkInterfaces();
        private static Timer _timerPing;
        private static Timer _timerRestartConnection;
        private Byte[] _pingBuff;
        /// <summary>
        /// Counts checks made while online; it is reset on every transition to On and by ping
        /// failures while ppp0 exists.
        /// </summary>
        private static int _cycleVerifyPPP;
        /// <summary>
        /// 0 means the primary connection and 1 the reserve.
        /// </summary>
        private static int _usedModem;
        private static bool _pppExist;
        private static bool _errorGettingIP_sent;
        private static bool _wasProblem;
        private static bool _timerWorks;
        private static bool _lastPingFailed;
        private static bool _willReboot;
        private static bool _dateIsVerified;
        // Для проверки на первое соединение
        private static bool _notFirstConnected;
        private Stopwatch _minutesWithoutConnection;
        private DateTime _lastPingDate;
        /// <summary>
        /// A byte count of dial attempts. The managed ping resets it to 0; it drives the retry
        /// delay, the watchdog trigger and the reboot budget.
        /// </summary>
        private static byte _try;
        private static byte _maxTries;
        /// <summary>
        /// Per-instance attempt state, compared against the snapshot _lastConState on each Connect
        /// call.
        /// </summary>
        private States _connState;
        private States _lastConState;
        private ConnectInfo _connectInfo;
        private SettingsDataStorage _settingsDataStorage;
        private static LastDisconnect _lastDisconnect;
        /// <summary>
        /// The pppd peer currently dialed. It is changed by the modem switching and by forced
        /// reconnects, and it names the peer file Reboot reads.
        /// </summary>
        private static string _nameConnection;
        private static string[] _hostNames;
        private static string _lastActivedNetworkInterfaces;
        /// <summary>
        /// Setting it true unsubscribes from VerifyBalance, trims old traffic data and shuts down
        /// at once if already inside the sleep window, unless DoNotDetectWorkingTimeAfterShutdown
        /// is set. Setting it false only stores the flag.
        /// </summary>
        public static bool DateIsVerified
        {
            get => _dateIsVerified;
            set
            {
                _dateIsVerified = value;
                if (_dateIsVerified)
                {
                    VerifyBalance.OnDateVerified -= VerifyBalance_OnDateVerified;
                    TotalStorage.Instance.TrafficData.RemoveObsolete();
                    if (!ApplicationConfig.Instance.Point.ShutSchedule.DoNotDetectWorkingTimeAfterShutdown && IsSleepTime())
                        Manager.Shutdown();
                }
            }
        }
        #endregion
    }
}
