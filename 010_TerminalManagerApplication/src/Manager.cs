using Belsaren.Device.Watchdog;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.ManagerApplication
{
    /// <summary>
    /// Static entry point for process restart, machine reboot, power-off, hibernation, clock sync,
    /// watchdog power-cycling, hang detection and error screens. All state is static and shared by
    /// every caller.
    /// </summary>
    public static class Manager
    {
        /// <summary>
        /// Seconds elapsed since 2015-01-01 at the last PingApp call. Zero means PingApp has never
        /// run, so the hang monitor has not been started yet.
        /// </summary>
        static long _lastPing;
        /// <summary>
        /// Set before the date command runs, so every later SynchronizeTime call that is not a
        /// hibernating power-off returns at once, even when the first attempt failed.
        /// </summary>
        static bool _dateAlreadySynchronized;
        /// <summary>
        /// Filled by the timedatectl output callback, so it is reset before each run and read only
        /// after the process has exited.
        /// </summary>
        static string _rtcTime;
        static bool _isAfricaBamako;

        public static event Action<int> RestartHandler;

        public static void Sleep(int miliseconds)
        {
            System.Threading.Thread.Sleep(miliseconds);
        }

        /// <summary>
        /// The restart flag and disconnect time are recorded before subscribers are told. The
        /// process restart itself is left to whatever handles RestartHandler. With no subscriber,
        /// nothing restarts.
        /// </summary>
        public static void Restart(int forceReboot = 0)
        {
            Logs.Debug.Info("Перезапуск программы из " + Environment.StackTrace);
            RestartOrRebootAccepted = true;
            WriteDisconnectTime();
            if (RestartHandler != null)
                RestartHandler(forceReboot);
        }

        static Action _rebootDelegate;

        public static Action RebootDelegate
        {
            get { return _rebootDelegate; }
            set { _rebootDelegate = value; }
        }

        public static string PidProcess { get; set; }

        public static bool RestartOrRebootAccepted { get; private set; }

        /// <summary>
        /// Does nothing unless the process runs as root. The flag and disconnect time are then not
        /// written, and no reboot happens.
        /// </summary>
        public static void Reboot()
        {
            if (Environment.UserName == "root")
            {
                RestartOrRebootAccepted = true;
                WriteDisconnectTime();
                try
                {
                    // The modem and bill acceptor are power-cycled before the reboot so both come
                    // back in a fresh state. A watchdog failure is only logged and never blocks
                    // the reboot.
                    if (ApplicationConfig.Instance.OtherSettings != null && ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager != null)
                    {
                        BreakModem();
                        BreakValidator();
                    }
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.Message);
                }
                // WriteScript returns before the script file is written, because it uses a
                // background thread. The rebooter process may therefore start while the file is
                // still being written.
                WriteScript("reboot");
                string stderr;
                Helper.SystemCommand("mono", Directory.GetCurrentDirectory() + "/Terminal.Rebooter.exe reboot", Directory.GetCurrentDirectory(), false, false, null, out stderr, true);
            }
        }

        public static void Hibernate(string minutes)
        {
            Logs.Main.Info("Переводим терминал в спящий режим на " + minutes + " минут");
            string stderr;
            Helper.SystemCommand("sh", "hyber.sh " + minutes, "/home/scripts", false, false, null, out stderr, false);
        }

        public static void Shutdown()
        {
            Logs.Main.Info("Терминал будет выключен");
            // Hibernation needs a wake time. The sync time is tried first, then the schedule's
            // wake-up time. Both are parsed with the ru-RU culture, and the power-on lead time is
            // added on top.
            if (ApplicationConfig.Instance.OtherSettings.UseHibernationInsteadShutdown)
            {
                Logs.Main.Info("Используем гибернацию для выключения");
                TimeSpan wakeUpTime;
                if (!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.TimeSynchronizeNeccesary) && TimeSpan.TryParse(ApplicationConfig.Instance.Point.TimeSynchronizeNeccesary, new CultureInfo("ru-RU"), out wakeUpTime) ||
                    (!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ShutSchedule.WakeUp) && TimeSpan.TryParse(ApplicationConfig.Instance.Point.ShutSchedule.WakeUp, new CultureInfo("ru-RU"), out wakeUpTime)))
                {
                    int restTime = CalcMinutesToWakeUpUsingHybernation(wakeUpTime.Add(new TimeSpan(0, ApplicationConfig.Instance.Point.MinutesBeforePowerOn, 0)));
                    // A sleep of 5 minutes or less is skipped, so the terminal stays on.
                    if (restTime > 5)
                        Hibernate(restTime.ToString());
                    else
                        Logs.Main.Debug("Нет смысла выключать терминал на " + restTime + " минут");
                }
                else
                    Logs.Main.Debug("Время включения не расспарсилось");
            }
            else
            {
                string way;
                // Any value other than exactly "shutdown", including null or empty, falls back to
                // poweroff.
                if (!string.IsNullOrEmpty(ApplicationConfig.Instance.OtherSettings.WayShutdown) && ApplicationConfig.Instance.OtherSettings.WayShutdown == "shutdown")
                    way = "shutdown";
                else
                    way = "poweroff";
                if (way == "poweroff")
                    WriteScript(way);
                else
                    WriteScript(way + " -Ph 0");

                try
                {
                    string stderr;
                    Helper.SystemCommand("mono", Directory.GetCurrentDirectory() + "/Terminal.Rebooter.exe " + way, Directory.GetCurrentDirectory(), false, false, null, out stderr, true);
                }
                catch (Exception ex)
                {
                    Logs.Main.Warning("Не возможно запустить выключатель " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns whole minutes until the given time of day, wrapping past midnight. Example: at
        /// 23:00 with a wake time of 06:30, the result is (1440 − 1380) + 390 = 450. The cast
        /// truncates fractional minutes. A wake time of 24h or more, caused by adding the lead
        /// time, simply makes the result longer.
        /// </summary>
        static int CalcMinutesToWakeUpUsingHybernation(TimeSpan wakeUpTime)
        {
            TimeSpan currentTime = DateTime.Now.TimeOfDay;
            int restTime;
            if (wakeUpTime > currentTime)
            {
                restTime = (int)(wakeUpTime - currentTime).TotalMinutes;
                Logs.Main.Debug("Отнимаем от времени " + wakeUpTime + " время " + currentTime);
            }
            else
            {
                restTime = (int)((1440 - currentTime.TotalMinutes) + wakeUpTime.TotalMinutes);
                Logs.Main.Debug("Отнимаем от 1440 время " + currentTime + " и прибавляем время " + wakeUpTime);
            }
            return restTime;
        }
      
        public static void SynchronizeTime(DateTime time, SyncType syncType = SyncType.restart, Action<EventCreator, EventType, object> sendError = null)
        {
            // A power-off while hibernation is enabled skips the clock sync entirely and sleeps
            // for only MinutesBeforePowerOn minutes.
            if (syncType == SyncType.poweroff && ApplicationConfig.Instance.OtherSettings.UseHibernationInsteadShutdown)
            {
                Hibernate(ApplicationConfig.Instance.Point.MinutesBeforePowerOn.ToString());
            }
            else
            {
                if (_dateAlreadySynchronized)
                    return;
                _dateAlreadySynchronized = true;
                string getOutput;
                // date takes MMDDhhmmYYYY. Example: 2024-03-05 14:07 becomes 030514072024. Seconds
                // are dropped.
                Helper.SystemCommand("date", time.ToString("MMddHHmmyyyy"), null, false, false, null, out getOutput, true);
                Logs.Main.Debug("Выполнена команда date MMddHHmmyyyy");
                System.Threading.Thread.Sleep(1000);

                // The hardware clock is only touched when the configured OS name contains "arch"
                // in any letter case.
                if (ApplicationConfig.Instance.OS.ToLower().Contains("arch"))
                {
                    Helper.SystemCommand("hwclock", "--systohc", null, false, false, null, out getOutput, true);
                    Logs.Main.Debug("Выполнена команда hwclock --systohc");
                    System.Threading.Thread.Sleep(1000);
                    try
                    {
                        var hardware = TotalStorage.Instance.HardwareInfo.LoadLast(HardwareType.consoleInfo).ToArray();
                        // The extra hwclock call is skipped for this one console model and when no
                        // hardware record exists. If loading the record throws, the call runs
                        // anyway.
                        if (hardware.Any() && hardware[0].Model != "0WR7PY")
                        {
                            Helper.SystemCommand("hwclock", "--date --set", null, false, false, null, out getOutput, true);
                            Logs.Main.Debug("Выполнена команда hwclock --date --set");
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                        Helper.SystemCommand("hwclock", "--date --set", null, false, false, null, out getOutput, true);
                        Logs.Main.Debug("Выполнена команда hwclock --date --set");
                    }
                    System.Threading.Thread.Sleep(1000);
                    _rtcTime = string.Empty;
                    _isAfricaBamako = false;
                    try
                    {
                        Helper.SystemCommand("timedatectl", null, null, true, false, (sender, e) =>
                        {
                            if (!string.IsNullOrEmpty(e.Data))
                            {
                                // The text after the first colon plus four more characters is
                                // taken as the RTC value. This relies on the exact column layout
                                // of the timedatectl output.
                                if (e.Data.Contains("RTC time"))
                                    _rtcTime = e.Data.Substring(e.Data.IndexOf(':') + 5);
                                else if (e.Data.Contains("Africa/Bamako"))
                                    _isAfricaBamako = true;
                            }
                        }, out getOutput, true).WaitForExit();
                    }
                    catch
                    {
                    }
                    // The RTC drift check runs only when the timezone is Africa/Bamako. An
                    // unparsable RTC value skips the check without any error.
                    if (_isAfricaBamako)
                    {
                        if (DateTime.TryParse(_rtcTime, out DateTime rtcTime))
                            if ((rtcTime - DateTime.Now).Duration() > TimeSpan.FromMinutes(1))
                            {
                                // Drift over one minute before a power-off triggers a reboot
                                // instead, because a wrong BIOS clock would make the scheduled
                                // wake-up fire at the wrong time. For a restart, the drift is only
                                // reported.
                                if (syncType == SyncType.poweroff)
                                {
                                    sendError?.Invoke(EventCreator.Watchdog, EventType.UnknownError, "Відмова в тимчасовому вимкненні. Проблема з установкой дати в BIOS");
                                    Logs.Main.Info("Перезагружаем терминал из-за проблем с установкой даты в BIOS перед временным выключением");
                                    Reboot();
                                    return;
                                }
                                else
                                    sendError?.Invoke(EventCreator.Watchdog, EventType.UnknownError, "Проблема з установкою дати в BIOS");
                            }
                    }
                }
                if (syncType == SyncType.restart)
                {
                    Restart(0);
                }
                else
                {
                    Shutdown();
                }
                // This log line only runs if Restart or Shutdown returns to this point.
                Logs.Main.Info("Синхронизировали время на {0}", time.ToString("yyyy-MM-dd HH:mm"));
            }
        }

        public static void CalibrateTouch()
        {
            try
            {
                string getOutput;
                Helper.SystemCommand("xinput_calibrator_write", null, null, true, false, null, out getOutput, true);
            }
            catch (Exception)
            {
            }
        }

        public static void BreakModem()
        {
            if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager != null)
            {
                if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.WT == WatchdogType.sound)
                {
                    // Port 4 of the sound watchdog is the modem. The 8.5 second wait covers the
                    // power-off, because the sound path takes no configured duration.
                    SoundWatchdog.BreakPort(4);
                    Logs.Networking.Info("Вызвали вачдог для модема");
                    System.Threading.Thread.Sleep(8500);
                }
                else if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Watchdog != null)
                {
                    string response;
                    try
                    {
                        response = ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Watchdog.Disconnect(2, ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Duration);
                    }
                    catch(Exception ex)
                    {
                        response = ex.Message;
                        Logs.AppError.Warning(ex.ToString());
                    }
                    Logs.Networking.Info("Вызвали вачдог для модема. Ответ {0}", response);
                    // The wait is the power-cut duration plus 500 ms, so the modem is powered
                    // again before the caller moves on.
                    System.Threading.Thread.Sleep(ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Duration + 500);
                }
            }
        }

        public static void BreakValidator()
        {
            if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager != null)
            {
                if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.WT == WatchdogType.sound)
                {
                    // Port 3 is the bill acceptor. Unlike the modem, the sound path here does not
                    // wait.
                    SoundWatchdog.BreakPort(3);
                    Logs.BillValidator.Info("Вызвали звуковой вачдог для купюроприемника");
                }
                else if (ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Watchdog != null)
                {
                    try
                    {
                        ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Watchdog.Disconnect(3, ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Duration);
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                    Logs.BillValidator.Info("Вызвали USB вачдог для купюроприемника");
                    System.Threading.Thread.Sleep(ApplicationConfig.Instance.OtherSettings.ModemWatchdogManager.Duration);
                }
            }
        }

        /// <summary>
        /// Must be called regularly from the main loop. The first call starts the monitor, and
        /// every call refreshes the timestamp. Two threads making the first call at the same moment
        /// could start two monitors.
        /// </summary>
        public static void PingApp()
        {
            if (_lastPing == 0)
            {
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                    {
                        RunVerifyPing(threadName);
                    });
            }
            _lastPing = (long)DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalSeconds;
        }

        private static void RunVerifyPing(string threadName)
        {
            try
            {
                if (Environment.UserName != "root")
                    return;
                Thread.CurrentThread.SetName(threadName + "/t_64");
                while (true)
                {
                    System.Threading.Thread.Sleep(60000);
                    // The monitor reboots only after three consecutive minute-long checks find no
                    // ping for over 130 seconds. That is roughly three to five minutes of silence
                    // in total, which tolerates short stalls.
                    if ((long)DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalSeconds > _lastPing + 130)
                    {
                        System.Threading.Thread.Sleep(60000);
                        if ((long)DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalSeconds > _lastPing + 130)
                        {
                            System.Threading.Thread.Sleep(60000);
                            if ((long)DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalSeconds > _lastPing + 130)
                            {
                                Logs.Main.Info("Перезагружаем терминал из-за подозрений на зависание программы");
                                Reboot();
                            }
                        }
                    }
                }
            }
            catch (ThreadAbortException ex)
            {
                Logs.AppError.Warning(ex.ToShortString());
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// The disconnect time is stored only when no LastDisconnect record can be loaded, so the
        /// earliest disconnect is kept. The write gets 5 seconds before the thread is aborted (.NET Framework only), so a
        /// stuck storage layer cannot delay a restart or reboot.
        /// </summary>
        private static void WriteDisconnectTime()
        {
            var thread = new System.Threading.Thread(() =>
            {
                try
                {
                    TotalStorage.Instance.SettingsData.Load<LastDisconnect>();
                }
                catch (Exception)
                {
                    var lastDis = new LastDisconnect();
                    lastDis.Time = (long)DateTime.Now.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
                    TotalStorage.Instance.SettingsData.Store<LastDisconnect>(lastDis);
                }
            })
            {
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_65"
            };
            thread.Start();
            thread.Join(5000);
#if NETFRAMEWORK
            if (thread.IsAlive)
                thread.Abort();
#endif
        }

        /// <summary>
        /// The script file is overwritten, not appended, so only the last requested action remains.
        /// The stack trace is written as a comment to show who asked for it. IO errors are retried
        /// up to 5 times, 5 seconds apart. If /home/scripts is missing, nothing is written.
        /// </summary>
        private static void WriteScript(string arguments)
        {
            var thread = new System.Threading.Thread(() =>
            {
                byte tryNumber = 0;
                while (tryNumber < 5)
                {
                    try
                    {
                        if (Directory.Exists("/home/scripts"))
                        {
                            using (var sw = new StreamWriter("/home/scripts/some.sh", false))
                            {
                                sw.WriteLine("#!/usr/bin/sh");
                                sw.WriteLine(arguments);
                                sw.WriteLine("# " + string.Join(" #", Environment.StackTrace.Split('\n')));
                            }
                            Logs.Main.Info("Записали скрипт для перезагрузки или выключения терминала");
                        }
                        return;
                    }
                    catch (ThreadAbortException)
                    {
                        return;
                    }
                    catch (IOException)
                    {
                        Thread.Sleep(5000);
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                        return;
                    }
                    tryNumber++;
                }
            })
            {
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_66"
            };
            thread.Start();
        }

        /// <summary>
        /// The message goes to lastError.txt in the working directory, with a uk-UA timestamp, so
        /// the separate displayer process can read it.
        /// </summary>
        public static void ShowError(string text, bool restart = false)
        {
            using (var sw = new StreamWriter("lastError.txt", false))
            {
                sw.WriteLine(DateTime.Now.ToString("F", new CultureInfo("uk-UA")));
                sw.Write(text);
            }
            Helper.SyscallSystem("mono Terminal.ErrorDisplayer.exe");
            if (restart)
                Restart(0);
        }
    }

    public enum SyncType : int
    {
        restart = 0,
        poweroff = 1,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Command = restart,
        ByServer = poweroff,
    }

    public enum SpecialWindowHandles
    { 
        HWND_TOP = 0,
        HWND_BOTTOM = 1,
        HWND_TOPMOST = -1,
        HWND_NOTOPMOST = -2,
    }

    // Структура системного времени
    public struct SYSTEMTIME
    {
        [MarshalAs(UnmanagedType.U2)]
        public short Year;
        [MarshalAs(UnmanagedType.U2)]
        public short Month;
        [MarshalAs(UnmanagedType.U2)]
        public short DayOfWeek;
        [MarshalAs(UnmanagedType.U2)]
        public short Day;
        [MarshalAs(UnmanagedType.U2)]
        public short Hour;
        [MarshalAs(UnmanagedType.U2)]
        public short Minute;
        [MarshalAs(UnmanagedType.U2)]
        public short Second;
        [MarshalAs(UnmanagedType.U2)]
        public short Milliseconds;

        /// <summary>
        /// Values are stored in UTC, not local time.
        /// </summary>
        public SYSTEMTIME(DateTime dt)
        {
            dt = dt.ToUniversalTime();
            Year = (short)dt.Year;
            Month = (short)dt.Month;
            DayOfWeek = (short)dt.DayOfWeek;
            Day = (short)dt.Day;
            Hour = (short)dt.Hour;
            Minute = (short)dt.Minute;
            Second = (short)dt.Second;
            Milliseconds = (short)dt.Millisecond;
        }
    }

}
