/*
 * Drives the terminal's periodic housekeeping from a one-minute timer: each tick advances a minute
 * counter, and the remainder of that counter picks which jobs run. The jobs include the hourly
 * advertising statistics upload, disk-write and touchscreen checks, restarting the
 * deposited-payment queues, screen resolution tracking, free-space checks, due shell scripts and
 * the daily POS close. The class is a lazily created singleton, and Start must be called with its
 * callbacks before any tick fires. Most slow jobs run on background threads or pool tasks, but the
 * statistics upload and the free-space check run on the timer thread itself.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Mono.Unix.Native;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
namespace Terminal.Logic.LifeCycle
{
    public class CronTab
    {
        /// <summary>
        /// Character length of the serialized statistics JSON at which the current batch is sent
        /// before more slides are added.
        /// </summary>
        private const int _limitSizeStatistics = 60000;
        
        private System.Timers.Timer _timerStat;
        
        /// <summary>
        /// Count of timer ticks since Start, one per minute; every schedule below is a remainder of
        /// this counter, so schedules are relative to start time, not to the wall clock.
        /// </summary>
        private int _minute;
        
        /// <summary>
        /// 0 when no statistics upload is running and 1 while one is; it is swapped with
        /// Interlocked so an upload still retrying does not overlap the next hourly one.
        /// </summary>
        private int _statisticsRunning;
        
        private BillingProtocol _protocolJson;
        
        private static CronTab _instance;
        
        /// <summary>
        /// Last known screen size, compared every five minutes to detect a resolution change.
        /// </summary>
        private Rectangle _bounds;
        
        /// <summary>
        /// True only when POS use is enabled, merchants are configured and the closing time parsed;
        /// it is also cleared for three minutes after a close-day command to suppress repeats.
        /// </summary>
        private bool _usePosTerminal;
        
        private TimeSpan _closingDayTime;
        
        private Func<int> _getFreeSpace;
        
        private Action _sendHardwareResources;
        
        private Action _sendCoffeeTemperature;
        
        public event Action<float, float> OnChangeResolution;
        
        public event Action<byte, string, string, uint> OnHdError;
        
        public static CronTab Instance
        {
            get
            {
                if (_instance == null)
                    _instance = new CronTab();
                return _instance;
            }
        }
        
        private CronTab()
        {
            // Fires every 60 seconds, but only after Start; System.Timers.Timer raises Elapsed on
            // pool threads, so a long tick does not hold back the next one.
            _timerStat = new System.Timers.Timer(60000);
            _timerStat.Elapsed += new ElapsedEventHandler(Timer_Elapsed);
            _protocolJson = new BillingProtocol();
            // Removing any stored disk-check record at startup means ToCheckHD never compares
            // against a date left by an earlier run.
            TotalStorage.Instance.SettingsData.Remove("CheckHD");
            _bounds = ScreenBounds();
            if (ApplicationConfig.Instance.PosSettings.UsePosTerminal)
            {
                if (string.IsNullOrEmpty(ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime))
                {
                    // An empty closing time gets a default, which is written to settings before
                    // the parse below.
                    ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime = "19:55";
                    TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.OtherSettings);
                }
                if (ApplicationConfig.Instance.PosMerchants != null && ApplicationConfig.Instance.PosMerchants.Length > 0 && TimeSpan.TryParse(ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime, out _closingDayTime))
                    _usePosTerminal = true;
                else
                    _usePosTerminal = false;
            }
            _getFreeSpace = null;
        }
        
        /// <summary>
        /// Stores the callbacks and starts the timer; a null free-space callback skips that check,
        /// and the other two callbacks are invoked null-conditionally.
        /// </summary>
        public void Start(Func<int> getFreeSpace, Action sendHardwareResources, Action sendCoffeeTemperature)
        {
            _getFreeSpace = getFreeSpace;
            _sendHardwareResources = sendHardwareResources;
            _sendCoffeeTemperature = sendCoffeeTemperature;
            _timerStat.Start();
        }
        
        // Границы первого экрана по строке xrandr "current 1920 x 1080, ..." (без Windows.Forms);
        // 1280x1024, если xrandr ничего не дал.
        private static Rectangle ScreenBounds()
        {
            var bounds = new Rectangle(0, 0, 1280, 1024);
            Helper.SystemCommand("xrandr", null, null, true, false, (sender, e) =>
            {
                if (e.Data != null && e.Data.Contains(" current "))
                {
                    // Example: "current 1920 x 1080, maximum ..." cut at the comma and split on
                    // spaces gives [current, 1920, x, 1080], so indices 1 and 3 are width and
                    // height.
                    var size = e.Data.Substring(e.Data.IndexOf("current")).Split(',')[0].Split(' ');
                    bounds = new Rectangle(0, 0, int.Parse(size[1]), int.Parse(size[3]));
                }
            }, out _);
            return bounds;
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Example schedule: tick 65 uploads statistics (65 % 60 == 5); tick 10 runs the
                // disk check, the queue restart and the hardware report; tick 12 sends the coffee
                // temperature and runs due scripts (12 % 180 == 12).
                _minute++;
                // The upload runs only when shows are recorded and no other upload holds the flag;
                // the finally block releases the flag even if sending throws.
                if (_minute % 60 == 5 && TotalStorage.Instance.ShowAdvertisingData.CountAllShows() > 0 && Interlocked.CompareExchange(ref _statisticsRunning, 1, 0) == 0)
                {
                    try
                    {
                    // With reporting disabled, the recorded shows are discarded instead of sent.
                    if (ApplicationConfig.Instance.OtherSettings.DontSendReportStat)
                    {
                        TotalStorage.Instance.ShowAdvertisingData.Clean();
                    }
                    else
                    {
                        uint[] idSlidesArray = TotalStorage.Instance.ShowAdvertisingData.AdvertisingShowsIds();
                        AdvertisingStatistics statistics = new AdvertisingStatistics(ApplicationConfig.Instance.Point.Login, ApplicationConfig.Instance.Point.Password, ApplicationConfig.Instance.Point.ClientKey);
                        AdvertisingShowsSchedule[] idLog = TotalStorage.Instance.ShowAdvertisingData.GetAll();
                        bool isStatEntry = false;
                        // Shows are grouped per slide id and appended to one batch; after each
                        // slide the batch is serialized, and once the JSON reaches the size limit
                        // it is sent, those ids are removed from storage and the batch is emptied.
                        for (int i = 0; i < idSlidesArray.Length; i++)
                        {
                            AdvertisingShowsSchedule[] entryLog = idLog.Where(x => x.Id == idSlidesArray[i]).ToArray();
                            if (entryLog.Length == 0)
                                continue;

                            // Marks that the batch holds slides not yet sent, so the remainder
                            // goes out after the loop.
                            isStatEntry = true;
                            AdvertisingEntires ase = new AdvertisingEntires(idSlidesArray[i]);
                            for (int j = 0; j < entryLog.Length; j++)
                            {
                                ase.Add(entryLog[j].From, entryLog[j].To);
                            }

                            statistics.Add(ase);
                            statistics.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            string json = statistics.ToString();
                            if (json.Length < _limitSizeStatistics)
                                continue;

                            SendStatistics(json);
                            RemoveSentShows(statistics);
                            statistics.ClearEntires();
                            isStatEntry = false;
                        }

                        if (isStatEntry)
                        {
                            SendStatistics(statistics.ToString());
                            RemoveSentShows(statistics);
                        }
                    }

                    // Compacts the show storage after either branch.
                    TotalStorage.Instance.ShowAdvertisingData.Vacuum();
                    }
                    finally
                    {
                        Interlocked.Exchange(ref _statisticsRunning, 0);
                    }
                }

                if (_minute % 10 == 0)
                {
                    // The disk check sleeps at least 30 seconds and the screen check another 60,
                    // so they run on a background thread rather than on the timer thread.
                    new Thread(delegate ()
                    {
                        try
                        {
                            ToCheckHD();
                            // The touchscreen check runs only when the configured OS name starts
                            // with "arch", ignoring case.
                            if (!ApplicationConfig.Instance.OS.ToLower().StartsWith("arch", StringComparison.Ordinal))
                                return;
                            //Задержка 60 сек на всякий случай, чтобы Linux и GT_Service приняли настройки экрана.
                            Thread.Sleep(60000);
                            CheckScreen();
                        }
                        catch (Exception exc)
                        {
                            Logs.AppError.Warning(exc.ToString());
                        }
                    })
                    { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_157" }.Start();
                }

                if (_minute % 5 == 0)
                {
                    var tname = Thread.CurrentThread.Name;
                    // The five queues are started one after another on a pool task; if one throws,
                    // the exception is logged and the queues after it are not started on this
                    // tick.
                    Task.Run(() =>
                    {
                        try
                        {
                            Thread.CurrentThread.SetName(tname + "/t_13");
                            ExecuteDepositedPaymentsBasket.Instance.Start();
                            ExecuteDepositionIncassation.Instance.Start();
                            ExecuteDepositedPosEncashment.Instance.Start();
                            ExecuteDepositedPayments.Instance.Start();
                            ExecuteDepositionTask.Instance.Start();

                        }
                        catch (Exception exc)
                        {
                            Logs.AppError.Warning(exc.ToString());
                        }
                    });
                    // Resolution is polled only while the event has a subscriber.
                    if (OnChangeResolution != null)
                    {
                        Rectangle boundsNew = ScreenBounds();
                        // The event fires only when width and height both differ from the stored
                        // size, and only then is the stored size updated.
                        if (boundsNew.Width != _bounds.Width && boundsNew.Height != _bounds.Height)
                        {
                            if (boundsNew.Width == 1280 && boundsNew.Height == 1024)
                                OnChangeResolution(1, 1);
                            else
                                OnChangeResolution((float)boundsNew.Width / 1280f, (float)boundsNew.Height / 1024f);

                            _bounds = boundsNew;
                        }
                    }
                }

                if (_minute % 5 == 2)
                    new Thread(delegate ()
                    {
                        _sendCoffeeTemperature?.Invoke();
                    })
                    { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_158" }.Start();

                if (_getFreeSpace != null && _minute % 15 == 0)
                {
                    int freeSpaceGb = _getFreeSpace();
                    // When free space is below 4 and the screen is not showing advertising or
                    // greetings, a stop-service command with lock set to false is queued.
                    if (freeSpaceGb < 4 && InterfaceSettings.CurentPage != InterfacePage.Advertising && InterfaceSettings.CurentPage != InterfacePage.Greetings)
                    {
                        Dictionary<string, string> _params = new Dictionary<string, string>(1);
                        _params.Add("lock", "false");
                        ClientMQ.AddAnyCommand(CommandType.StopService, _params);
                    }
                }

                if (_minute % 180 == 12)
                    Task.Run(() =>
                    {
                        try
                        {
                            ExecuteScripts();
                        }
                        catch (Exception exc)
                        {
                            Logs.AppError.Warning(exc.ToString());
                        }
                    });

                if (_minute % 60 == 10)
                    new Thread(delegate ()
                    {
                        try
                        {
                            _sendHardwareResources?.Invoke();
                        }
                        catch (Exception exc)
                        {
                            Logs.AppError.Warning(exc.ToString());
                        }
                    })
                    { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_159" }.Start();

                // Matches the closing minute or the minute after it, so a tick that lands late
                // still closes the day; with 19:55, ticks at 19:55 or 19:56 match.
                if (_usePosTerminal && DateTime.Now.Hour == _closingDayTime.Hours & (DateTime.Now.Minute - _closingDayTime.Minutes == 0 || DateTime.Now.Minute - _closingDayTime.Minutes == 1))
                {
                    // The flag is cleared at once so the next tick, which may also match, does not
                    // queue a second close; the background thread restores it after 180 seconds,
                    // when both matching minutes have passed.
                    _usePosTerminal = false;
                    Logs.PosTerminal.Info("Запускаем команду на закрытие дня для Pos-терминала");
                    ClientMQ.AddAnyCommand(CommandType.CloseDayForPos, null);
                    new Thread(delegate ()
                    {
                        Thread.Sleep(180000);
                        _usePosTerminal = true;
                    })
                    { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_160" }.Start();
                }
            }
            catch (Exception exc)
            {
                Logs.AppError.Warning("Timer exception {0}", exc.ToString());
            }
        }
        
        private void ToCheckHD()
        {
            // Writes the current time, waits 30 seconds and reads the record back; if the date
            // read is more than three minutes old, the write did not persist, so an event is sent,
            // the error event is raised and a reboot is queued 20 seconds later.
            CheckHD checkHD = new CheckHD() { Date = DateTime.Now };
            TotalStorage.Instance.SettingsData.Store(checkHD);
            Thread.Sleep(20000 + 10000);
            try
            {
                checkHD = TotalStorage.Instance.SettingsData.Load<CheckHD>();
            }
            catch (ObjectNotFoundException)
            {
                checkHD.Date = DateTime.Now;
            }
            if ((DateTime.Now - checkHD.Date).TotalMinutes > 3.0)
            {
                ClientMQ.Instance.Send(EventCreator.PriveNex, EventType.NotWriteToHD, "Жорсткий диск не зберігає дані");
                OnHdError?.Invoke(1, "Жесткий диск не сохраняет данные", string.Empty, 2);
                Thread.Sleep(20000);
                ClientMQ.AddCommandReboot("отказа записи на диск");
            }
        }
        
        private void CheckScreen()
        {
            if (ApplicationConfig.Instance.OtherSettings != null)
            {
                if (!IsTouchOk())
                {
                    if (!ApplicationConfig.Instance.OtherSettings.DontSendEventAboutTouchError)
                        ClientMQ.Instance.Send(EventCreator.Payment, EventType.TouchError, null);
                    if (ApplicationConfig.Instance.OtherSettings.RebootAfterTouchError)
                        ClientMQ.AddCommandReboot("проблеми з сенсорним склом");
                }
            }
        }
        
        /// <summary>
        /// Returns false only when ps shows no GT_service process and xinput_calibrator prints a
        /// line starting with "No calibratable"; while GT_service runs, the calibrator is not asked
        /// and the result is true.
        /// </summary>
        private bool IsTouchOk()
        {
            bool isTouchOk = true;
            bool isGeneralSerial = false;
            Helper.SystemCommand("/bin/bash", "-c \"ps ax | grep -v grep | grep GT_service\"", null, true, false, delegate (object sender, DataReceivedEventArgs e)
            {
                if (!string.IsNullOrEmpty(e.Data))
                {

                    Logs.Main.Debug("Результат команды ps ax | grep -v grep | grep GT_service: " + e.Data);
                    isGeneralSerial = true;
                }
            }, out string _, true);
            if (!isGeneralSerial)
            {
                Helper.SystemCommand("xinput_calibrator", "--list", null, true, false, delegate (object sender, DataReceivedEventArgs e)
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {

                        Logs.Main.Debug("Результат команды xinput_calibrator --list: " + e.Data);
                        if (e.Data.StartsWith("No calibratable", StringComparison.InvariantCultureIgnoreCase))
                            isTouchOk = false;
                    }
                }, out string _, true);
            }
            return isTouchOk;
        }
        
        private static void ExecuteScripts()
        {
            // Files in the Tasks folder are named by the date they become due; names that do not
            // parse as a date are deleted, and future-dated files wait for a later run.
            string sDir = ApplicationConfig.Instance.WorkDir + "/Tasks";
            if (Directory.Exists(sDir))
            {
                foreach (string sFile in Directory.GetFiles(sDir))
                {
                    FileInfo fi = new FileInfo(sFile);
                    if (DateTime.TryParse(fi.Name, out DateTime dateTask))
                    {
                        if (dateTask > DateTime.Now)
                            continue;
                    }
                    else
                    {
                        File.Delete(sFile);
                        continue;
                    }

                    try
                    {
                        Helper.SetExecutableAtribute(sFile);
                        // Each ' in the path becomes '\'' so the single-quoted path stays one
                        // shell word; success is logged only on exit code 0.
                        if (Stdlib.system("/bin/sh '" + sFile.Replace("'", "'\\''") + "'") == 0)
                            Logs.Main.Debug("Скрипт {0} успешно выполнен", sFile);
                    }
                    catch (Exception e)
                    {
                        Logs.AppError.Error(e.ToString());
                    }
                    // The script file is deleted after one attempt, whatever its outcome.
                    File.Delete(sFile);
                }
            }
        }
        
        private void SendStatistics(string json)
        {
            // Returns on the first success; after 15 failures it returns having slept 75 minutes
            // in total, all of it on the calling timer thread.
            for (byte i = 0; i < 15; i++)
            {
                if (_protocolJson.SendStatisticsAdvertising(json) == PaymentStatus.Success)
                    return;
                Thread.Sleep(300000);
            }
        }
        
        private void RemoveSentShows(AdvertisingStatistics statistics)
        {
            // Each slide id in the sent batch is removed from show storage.
            for (int i = 0; i < statistics.ScreensaversLog.Count; i++)
            {
                TotalStorage.Instance.ShowAdvertisingData.RemoveById(statistics.ScreensaversLog[i].Id);
            }
        }
    }



}
