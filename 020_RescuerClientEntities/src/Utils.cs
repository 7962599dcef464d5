/*
 * Helpers for a Linux terminal that run shell scripts and system commands, check whether the
 * network is reachable, and power the machine down, hibernate it or reboot it. SystemCommand is
 * the shared launcher behind time sync, hibernation, shutdown and reboot. PingNative and
 * PingAlternative feed UpNetwork, a watchdog loop that redials a modem link or reboots after
 * repeated failures. SynchronizeTime moves the clock to a configured time and then ends with
 * Hibernate, Reboot or Shutdown unless that time fails to parse. Shutdown and Reboot write a
 * script on a background thread and hand the action to an external rebooter program run under
 * mono.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Service.Logging;

namespace Rescuer.Client.Entities
{
    /// <summary>
    /// Holds no fields; every member is static and reads its settings from AppConfig at the moment
    /// it is called.
    /// </summary>
    public class Utils
    {
        /// <summary>
        /// Clean IP tables list
        /// </summary>
        public static void CleanIpTablesList()
        {
            // Runs on a background thread so the caller is not held up by the ten-second wait; any
            // exception is logged as a warning and does not leave the thread.
            new Thread(() =>
            {
                try
                {
                    var exist = System.IO.File.Exists("/etc/iptables/guiprg/hallown.lst");
                    // When the list file is absent nothing happens, and the firewall script is not
                    // started either.
                    if (!exist)
                        return;

                    // The firewall script is started without waiting for it; the fixed ten-second
                    // sleep is the only gap before the list is read.
                    Process.Start("/home/scripts/setfw.sh");
                    Thread.Sleep(10000);

                    var lines = new System.Collections.Generic.List<string>();
                    var fileChangeFlag = false;
                    using (var standart = new System.IO.StreamReader("/etc/iptables/guiprg/hallown.lst"))
                    {
                        while (true)
                        {
                            var line = standart.ReadLine();
                            if (line == null)
                                break;

                            // Drops repeated lines but keeps the first occurrence and the original
                            // order; for example a, b, a becomes a, b and sets the flag.
                            if (lines.Contains(line))
                                fileChangeFlag = true;
                            else
                                lines.Add(line);
                        }
                    }

                    // The file is rewritten only when a duplicate was found, so a list without
                    // repeats is left untouched.
                    if (fileChangeFlag)
                        using (var standart = new System.IO.StreamWriter("/etc/iptables/guiprg/hallown.lst", false))
                            foreach (var line in lines)
                                standart.WriteLine(line);
                }
                catch (Exception ex)
                {
                    Logs.Warning(ex.ToString());
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs ping.sh through sh in /home/scripts with the host and count. It returns true only
        /// when a stdout line containing "time" parses; otherwise ping and loss stay 0.
        /// </summary>
        public static bool PingNative(string host, int times, out long ping, out byte loss)
        {
            ping = 0;
            loss = 0;
            long parsedPing = 0;
            byte parsedLoss = 0;
            var success = false;
            using (var proc = new Process())
            {
                // Released by the first line that parses or by any stderr text; if neither
                // arrives, WaitOne gives up after ten seconds.
                var autoResetEvent = new AutoResetEvent(false);

                proc.StartInfo.FileName = "sh";
                proc.StartInfo.Arguments = "ping.sh " + host + " " + times.ToString();
                proc.StartInfo.WorkingDirectory = "/home/scripts";
                proc.StartInfo.UseShellExecute = false;
                proc.StartInfo.CreateNoWindow = true;
                proc.StartInfo.RedirectStandardError = true;
                proc.StartInfo.RedirectStandardOutput = true;
                proc.EnableRaisingEvents = true;

                proc.OutputDataReceived += (_, e) =>
                    {
                        // Only lines mentioning "time" are parsed. A failed parse does not release
                        // the wait, so a later line can still succeed before the timeout.
                        if (!string.IsNullOrEmpty(e.Data) && e.Data.Contains("time"))
                        {
                            if (!TryParcePing(e.Data, out parsedPing, out parsedLoss))
                            {
                                Logs.Error("It is failed to parse native ping output: " + e.Data);
                                success = false;
                            }
                            else
                            {
                                success = true;
                                autoResetEvent.Set();
                            }
                        }
                    };

                // Any stderr text counts as failure and ends the wait at once.
                proc.ErrorDataReceived += (_, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        Logs.Warning(e.Data);
                        success = false;
                        autoResetEvent.Set();
                    }
                };
                proc.Start();

                proc.BeginErrorReadLine();
                proc.BeginOutputReadLine();

                // The result of WaitOne is not checked: a timeout leaves success false unless a
                // handler already set it.
                autoResetEvent.WaitOne(10000);
            }

            // The outputs are copied only on success, so callers see 0 and 0 when it fails.
            if (success)
            {
                ping = parsedPing;
                loss = parsedLoss;
            }

            return success;
        }

        /// <summary>
        /// Try parce ping string
        /// </summary>
        /// <param name="data">ping command output line</param>
        /// <param name="ping">time duratation</param>
        /// <param name="loss">loos of ping packet in procents</param>
        /// <returns>true if successfull</returns>
        static bool TryParcePing(string data, out long ping, out byte loss)
        {
            ping = 0;
            loss = 0;
            
            // Expects the first two space-separated tokens to be key=value pairs, time first and
            // loss second; for example "time=23.7 loss=0%" gives ping 23 and loss 0.
            var parts = data.Split(' ');
            if (parts.Length > 1)
            {
                var pingRes = parts[0].Split('=');
                if (pingRes.Length > 1)
                {
                    // The fractional part is cut off by splitting on '.', not rounded, so 23.9
                    // becomes 23.
                    if (!long.TryParse(pingRes[1].Split('.')[0], out ping))
                        return false;
                }
                else
                    return false;

                var lossRes = parts[1].Split('=');
                if (lossRes.Length > 1)
                {
                    // A dotted loss such as 12.5% keeps only 12. Otherwise the text before '%' is
                    // used, so a value that starts with '%' or has none fails, and anything above
                    // 255 fails the byte parse.
                    if (lossRes[1].Contains("."))
                        return byte.TryParse(lossRes[1].Split('.')[0], out loss);
                    else
                    {
                        var index = lossRes[1].IndexOf('%');
                        return index > 0 && byte.TryParse(lossRes[1].Substring(0, index), out loss);
                    }
                }
                else
                    return false;
            }
            else
                return false;
        }

        /// <summary>
        /// Starts a process and, depending on the flags, reads all stdout into result, streams
        /// stdout lines to standardOutput, or waits for exit and puts the exit code into result.
        /// Returns the Process unless needDispose is set or the thread is aborted; on any other
        /// error result holds the exception text.
        /// </summary>
        public static Process SystemCommand(string command, string arguments, string workingDirectory, bool waitForExit, bool readFromStandardOutput, DataReceivedEventHandler standardOutput, out string result, bool needDispose)
        {
            Process startedProcess = null;
            result = string.Empty;
            Process returnedProcess;
            try
            {
                var process = new Process();
                process.StartInfo.FileName = command;
                process.StartInfo.Arguments = arguments;
                // Stdout is redirected only when a handler is given, so readFromStandardOutput
                // needs a non-null standardOutput; without one, reading StandardOutput throws and
                // the catch returns the exception text.
                process.StartInfo.RedirectStandardOutput = standardOutput != null;
                process.StartInfo.RedirectStandardError = true;
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.CreateNoWindow = true;
                if (!string.IsNullOrEmpty(workingDirectory))
                    process.StartInfo.WorkingDirectory = workingDirectory;

                // Exceptions from the caller's handler are logged as warnings so they do not
                // escape the event thread.
                process.OutputDataReceived += (sender, e) =>
                    {
                        try
                        {
                            standardOutput?.Invoke(sender, e);
                        }
                        catch (Exception ex)
                        {
                            Logs.Warning("Ошибка при обработке вывода команды \""
                                + command + " " + arguments + "\"" + ex?.ToString());
                        }
                    };

                // Stderr lines are logged only in the waiting mode, because BeginErrorReadLine is
                // called only there.
                if (waitForExit)
                    process.ErrorDataReceived += (_, e) =>
                    {
                        if (!string.IsNullOrEmpty(e.Data))
                            Logs.Warning("<" + command + " " + arguments + ">: " + e.Data);
                    };

                process.Start();

                if (readFromStandardOutput)
                {
                    // ReadToEnd blocks until the process closes stdout; the stream is then
                    // disposed, so line events are not used in this mode.
                    result = process.StandardOutput.ReadToEnd();
                    process.StandardOutput.Dispose();
                }
                else if (standardOutput != null)
                    process.BeginOutputReadLine();

                // Set before any wait, so the general catch can still return the process that was
                // started.
                startedProcess = process;

                if (waitForExit)
                {
                    process.BeginErrorReadLine();
                    process.WaitForExit();
                    // In the waiting mode the exit code replaces any text read earlier; a clean
                    // exit gives "0".
                    result = process.ExitCode.ToString();
                }
                else
                    //wait for starting process
                    process.WaitForExit(5 * 1000);

                Logs.Info("Выполнилась команда {0} с аргументами {1}", command, arguments);

                //close process otherwise it becomes to defunct runner
                if (needDispose)
                {
                    // The caller then gets null, so the return value is only usable when
                    // needDispose is false.
                    process.Dispose();
                    returnedProcess = null;
                }
                else
                    returnedProcess = startedProcess;
            }
            catch (ThreadAbortException exception)
            {
                // A thread abort returns null and leaves result as it stood, either empty or
                // holding stdout already read.
                Logs.Warning("{0} при выполнении bash/sh команды {1} {2}", exception.Message, command, arguments);
                returnedProcess = null;
            }
            catch (Exception ex)
            {
                Logs.Warning("Ошибка {0} выполнения bash/sh команды {1} {2}", ex.ToString(), command, arguments);
                result = ex.ToString();
                // On other failures the process is returned if it had started, so the caller still
                // owns it.
                returnedProcess = startedProcess;
            }

            return returnedProcess;
        }

        /// <summary>
        /// Watchdog loop that ends only on the modem path after more than five failed checks, on an
        /// unrecognised interface type, or on a thread abort. Every 30 seconds it checks
        /// reachability; counter counts consecutive failures and resets on any success.
        /// </summary>
        internal static async Task UpNetwork()
        {
            var counter = 0;
            while (true)
            {
                try
                {
                    await Task.Delay(30000);

                    // Counts as unreachable only if both ICMP pings and the HTTP check fail;
                    // evaluation stops at the first success, so the HTTP request runs only after
                    // both pings fail.
                    var unreachable = !PingNative("8.8.8.8", 4, out _, out _) && !PingNative("1.1.1.1", 4, out _, out _) && !await PingAlternative();

                    if (unreachable)
                    {
                        counter++;
                        switch (AppConfig.NetworkSettings.Type)
                        {
                            case NetworkTypeInterface.Gsm_CDMA_Modem:
                                // On the sixth consecutive failure (counter 6 > 5) a modem
                                // terminal runs SynchronizeTime instead of another redial, and the
                                // loop ends.
                                if (counter > 5)
                                {
                                    SynchronizeTime();
                                    return;
                                }

                                // Drops every PPP link and then dials the configured connection;
                                // if either command is still running after ten seconds, a reboot
                                // is started. The delays give the link time to go down and come
                                // back.
                                if (!Process.Start("poff", "-a").WaitForExit(10000))
                                {
                                    Logs.Warning("Poff -a command hangs system. Reboot system");
                                    Process.Start("reboot");
                                }

                                await Task.Delay(10000);

                                if (!Process.Start("pon", AppConfig.NetworkSettings.UsedConnection.NameConnection).WaitForExit(10000))
                                {
                                    Logs.Warning("Pon " + AppConfig.NetworkSettings.UsedConnection.NameConnection + " command hangs system. Reboot system");
                                    Process.Start("reboot");
                                }

                                await Task.Delay(20000);
                                break;
                            case NetworkTypeInterface.HiLink:
                            case NetworkTypeInterface.WiFi:
                            case NetworkTypeInterface.PPPoE:
                            case NetworkTypeInterface.Lan:
                                // A reboot starts on the eleventh consecutive failure and again on
                                // each one after, since counter is not reset here.
                                if (counter > 10)
                                {
                                    Logs.Warning("Network is unreachable during 10 minutes. Reboot system");
                                    Process.Start("reboot");
                                }
                                break;
                            default:
                                Logs.Error("Networking interface is unrecognized");
                                return;
                        }
                    }
                    else
                        counter = 0;
                }
                catch (ThreadAbortException)
                {
                    Logs.Warning("Exit via Thread aborting");
                    return;
                }
                catch (Exception e)
                {
                    // Other exceptions are logged and the loop goes on with counter unchanged.
                    Logs.Error(e.ToString());
                }
            }
        }

        /// <summary>
        /// Sends an HTTP GET to AppConfig.UrlForCheckNet with a 15-second timeout. Any exception,
        /// including the WebException that GetResponseAsync throws for an error status, gives
        /// false.
        /// </summary>
        public static async Task<bool> PingAlternative()
        {
            try
            {
                Logs.Info("Check networking using HTTP request");
                var request = (HttpWebRequest)WebRequest.Create(AppConfig.UrlForCheckNet);
                request.UserAgent = "GalmeVo/3.0";
                request.Method = "GET";
                request.ProtocolVersion = HttpVersion.Version10;
                request.Timeout = 15000;
                request.ContentType = "application/json";
                request.Credentials = CredentialCache.DefaultCredentials;
                request.Headers.Add("Accept-Charset", "windows-1251,utf-8;q=0.7,*;q=0.7");
                request.KeepAlive = false;

                var result = await request.GetResponseAsync();
                var readStream = new System.IO.StreamReader(result.GetResponseStream(), Encoding.UTF8);
                
                var resultFromHttpRequest = await readStream.ReadToEndAsync();
                Logs.Warning("Response for network checking using HTTP: " + resultFromHttpRequest);

                readStream.Dispose();
                result.Dispose();

                // Only a short body counts: "170" alone passes, while a 25-character body starting
                // with "170" fails.
                return !string.IsNullOrEmpty(resultFromHttpRequest) && resultFromHttpRequest.Length < 20 && resultFromHttpRequest.StartsWith("170", StringComparison.Ordinal);
            }
            catch (Exception e)
            {
                Logs.Warning("Checking network using HTTP is failed" + e?.ToString());
                Logs.Warning(e.ToString());
            }

            return false;
        }

        /// <summary>
        /// With hibernation enabled it only hibernates for MinutesBeforePowerOn minutes and skips
        /// the clock steps. Otherwise it sets the system clock to today's date at
        /// TimeSynchronizeNeccesary, copies it to the hardware clock, and shuts down.
        /// </summary>
        public static void SynchronizeTime()
        {
            if (AppConfig.OtherSettings.UseHibernationInsteadShutdown)
            {
                Hibernate(AppConfig.Point.MinutesBeforePowerOn.ToString());
                return;
            }

            if (!TimeSpan.TryParse(AppConfig.Point.TimeSynchronizeNeccesary, out var timeKey))
            {
                Logs.Warning("Antistucker is adjusted uncorrected");
                return;
            }

            // Joins today's date to the configured time of day; a setting of "6:30" becomes
            // today's date followed by " 06:30".
            var arguments = DateTime.Now.ToString("yyyy-MM-dd") + " " + timeKey.ToString("hh\\:mm");
            // DateTime.Parse reads that text back, and the date command then gets it as
            // MMddHHmmyyyy, so the system clock jumps to the configured time.
            var wakeupDateTime = DateTime.Parse(arguments);

            //to be able to rewrite date from bios
            SystemCommand("date", wakeupDateTime.ToString("MMddHHmmyyyy"), null, false, false, null, out _, true);
            Logs.Debug("Executed command <date MMddHHmmyyyy>");

            Thread.Sleep(1000);
            // hwclock --systohc copies the new system time into the hardware clock; the one-second
            // sleeps space the commands apart.
            SystemCommand("hwclock", "--systohc", null, false, false, null, out _, true);
            Logs.Debug("Executed command <hwclock --systohc>");

            Thread.Sleep(1000);
            try
            {
                // The extra hwclock call is skipped when AppConfig.IsDellMb is true; if reading
                // that setting throws, the catch runs the command anyway.
                if (!AppConfig.IsDellMb)
                {
                    SystemCommand("hwclock", "--date --set", null, false, false, null, out _, true);
                    Logs.Debug("Executed command <hwclock --date --set>");
                }
            }
            catch (Exception e)
            {
                Logs.Warning(e.ToString());
                SystemCommand("hwclock", "--date --set", null, false, false, null, out _, true);
                Logs.Debug("Executed command <hwclock --date --set>");
            }

            //to be sure that date in BIOS has set
            Thread.Sleep(1000);
            var rtcTime = string.Empty;
            var isAfricaBamako = false;
            try
            {
                // Scans timedatectl output for the "RTC time" line and the Africa/Bamako time
                // zone; the RTC text is taken from five characters past the first colon. Every
                // exception from this call is swallowed.
                SystemCommand("timedatectl", null, null, true, false, (_, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                        if (e.Data.Contains("RTC time"))
                            rtcTime = e.Data.Substring(e.Data.IndexOf(':') + 5);
                        else if (e.Data.Contains("Africa/Bamako"))
                            isAfricaBamako = true;
                }, out _, true).WaitForExit();
            }
            catch
            {
                //ignored
            }

            // Only in that time zone, if the RTC differs from system time by more than a minute,
            // the machine reboots instead of shutting down; an RTC value that fails to parse falls
            // through to Shutdown.
            if (isAfricaBamako)
                if (DateTime.TryParse(rtcTime, out var rtcDateTimeNow))
                    if ((rtcDateTimeNow - DateTime.Now).Duration() > TimeSpan.FromMinutes(1))
                    {
                        Logs.Info("Reboot system due to date in Bios set problem before temporary shutdown");
                        Reboot();
                        return;
                    }

            //hibernate system for a some while
            Shutdown();
            Logs.Info("Time is synchronized to {0}", wakeupDateTime.ToString("yyyy-MM-dd HH:mm"));
        }

        static void Hibernate(string minutes)
        {
            Logs.Info("Switch system to sleep mode for " + minutes + " minutes");
            // needDispose is false and the returned Process is discarded, so this call never
            // blocks beyond SystemCommand's five-second wait.
            SystemCommand("sh", "hyber.sh " + minutes, "/home/scripts", false, false, null, out _, false);
        }

        /// <summary>
        /// Terminal shutdown
        /// <para>Use hibernation (if available) or poweroff command</para>
        /// </summary>
        public static void Shutdown()
        {
            if (AppConfig.OtherSettings.UseHibernationInsteadShutdown)
            {
                Logs.Info("Use hibernation for shutdown");
                var wakeUp = AppConfig.Point.ShutSchedule.WakeUp;
                // The wake time is TimeSynchronizeNeccesary if it parses, otherwise
                // ShutSchedule.WakeUp, both parsed with the ru-RU culture. MinutesBeforePowerOn is
                // added before the sleep length is worked out, so 06:00 plus 30 gives 06:30.
                if (!string.IsNullOrEmpty(AppConfig.Point.TimeSynchronizeNeccesary) && TimeSpan.TryParse(AppConfig.Point.TimeSynchronizeNeccesary, new CultureInfo("ru-RU"), out var hibernateTime)
                        || !string.IsNullOrEmpty(wakeUp) && TimeSpan.TryParse(wakeUp, new CultureInfo("ru-RU"), out hibernateTime))
                {
                    var minutes = CalcMinutesToWakeUpUsingHybernation(hibernateTime.Add(new TimeSpan(0, AppConfig.Point.MinutesBeforePowerOn, 0)));
                    // Sleeps of five minutes or less are skipped, and nothing else is done.
                    if (minutes > 5)
                        Hibernate(minutes.ToString());
                    else
                        Logs.Debug("It is not sense to shutdown system for " + minutes + " minutes");
                }
                else
                    Logs.Debug("Time for shutdown parsing is failed");
                return;
            }

            string way;
            // Any WayShutdown value other than "shutdown" falls back to poweroff. The script gets
            // "shutdown -Ph 0" or a plain "poweroff", while the rebooter program receives just the
            // word.
            if (!string.IsNullOrEmpty(AppConfig.OtherSettings.WayShutdown) && AppConfig.OtherSettings.WayShutdown == "shutdown")
                way = "shutdown";
            else
                way = "poweroff";

            if (way == "poweroff")
                WriteScript(way);
            else
                WriteScript(way + " -Ph 0");

            try
            {
                SystemCommand("mono", Directory.GetCurrentDirectory() + @"/Terminal.Rebooter.exe " + way, Directory.GetCurrentDirectory(), false, false, null, out _, true);
            }
            catch (Exception e)
            {
                Logs.Warning("It is impossible to run shutdowner. " + Environment.NewLine + e.Message);
            }
        }

        internal static void Reboot()
        {
            // Does nothing unless the process runs as root.
            if (Environment.UserName == "root")
            {
                WriteScript("reboot");
                SystemCommand("mono", Directory.GetCurrentDirectory() + @"/Terminal.Rebooter.exe reboot", Directory.GetCurrentDirectory(), false, false, null, out _, true);
            }
        }

        static int CalcMinutesToWakeUpUsingHybernation(TimeSpan wakeUpTime)
        {
            var currentTime = DateTime.Now.TimeOfDay;
            // Minutes until the given time of day, wrapping past midnight and cut to whole
            // minutes. At 23:00 a target of 01:00 gives 1440 - 1380 + 60 = 120, and a target equal
            // to now gives 1440. A target pushed past 24h by the added minutes, such as 24:20,
            // stays greater than the current time and gives 80 at 23:00.
            return wakeUpTime > currentTime
                ? (int)(wakeUpTime - currentTime).TotalMinutes
                : (int)(1440 - currentTime.TotalMinutes + wakeUpTime.TotalMinutes);
        }

        static void WriteScript(string arguments)
        {
            new Thread(() =>
            {
                // Tries up to five times, pausing five seconds after each IOException; a
                // successful write or any other error ends the loop. If /home/scripts is missing,
                // nothing is written and the thread returns.
                byte c = 0;
                while (c < 5)
                {
                    try
                    {
                        if (Directory.Exists("/home/scripts"))
                        {
                            using (var standart = new StreamWriter("/home/scripts/some.sh", false))
                            {
                                standart.WriteLine("#!/usr/bin/sh");
                                standart.WriteLine(arguments);
                                // Writes the current stack trace as a single comment line: it is
                                // split on newlines and joined with " #", so the shell ignores it.
                                standart.WriteLine("# " + string.Join(" #", Environment.StackTrace.Split('\n')));
                            }
                            Logs.Info("Has written script for system reboot or system shutdown");
                        }
                    }
                    catch (System.IO.IOException)
                    {
                        //Issue with script has written
                        Thread.Sleep(5 * 1000);
                        c++;
                        continue;
                    }
                    catch (Exception e)
                    {
                        Logs.Warning(e.ToString());
                    }

                    return;
                }
            }) { IsBackground = true }.Start();
        }
    }
}
