/*
 * Implements commands that a terminal runs on request: time synchronization, downloading settings
 * from the billing server and saving them locally, driving a separate advertising process over
 * TCP, and raising a settings-changed event. Each command's Execute reads its Params dictionary
 * and reports its outcome through State and RuntimeMessage; some also set NeedRestart.
 * AdvertisingCommand first picks the advertising host (loopback if a matching process runs
 * locally, otherwise a configured or pinged LAN host) and makes sure a remote folder is mounted.
 * It then sends a one-word text command and checks the reply. After update commands,
 * AdvertisingStateControler.Run polls that host in the background and forwards its state lines as
 * ClientMQ events.
 */
using System;
using System.Configuration;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;

namespace Terminal.Providers.Network
{
	[Serializable]
	public class SynchronizeTimeCommand : ICommand
	{
		public uint CommandId { get; set; }

		public CommandState State { get; set; }

		public bool NeedLockScreen => false;

		/// <summary>
		/// Waits on LockerWaiting, then reads "date" as the target time and "current" as the
		/// reference moment. A missing key throws from the dictionary indexer, and an unparsable
		/// value throws from DateTime.Parse; both happen before any task starts. The time is set to
		/// dt plus the seconds elapsed since gettingDate. For example, if gettingDate is 10:00:00
		/// and the task runs at 10:00:05, the clock is set to dt + 5 s.
		/// </summary>
		public void Execute()
		{
			LockerWaiting.Wait();
			DateTime dt = DateTime.Parse(Params["date"]);
			DateTime gettingDate = DateTime.Parse(Params["current"]);
			// The caller's thread name is captured here so the background task can be named after
			// it.
			string name = System.Threading.Thread.CurrentThread.Name;
			System.Threading.Tasks.Task.Run(() =>
			{
				try
				{
					System.Threading.Thread.CurrentThread.SetName(name + "/t_" + 37);
					// The 5 s delay runs before the elapsed time is measured, so the delay itself
					// is included in the correction added to dt.
					Thread.Sleep(5000);
					Manager.SynchronizeTime(dt.AddSeconds((DateTime.Now - gettingDate).TotalSeconds), SyncType.Command, ClientMQ.Instance.Send);
				}
				catch (Exception ex)
				{
					Logs.AppError.Warning(ex.ToString());
				}
			});
			// Execute blocks for 30 s so the 5 s delayed sync normally finishes before the command
			// reports completion. This stays inside the 60 s Timeout.
			Thread.Sleep(30000);
			State = CommandState.Complite;
			NeedRestart = true;
		}

		public TimeSpan Timeout => TimeSpan.FromSeconds(60.0);

		public string RuntimeMessage { get; set; }

		public System.Collections.Generic.Dictionary<string, string> Params { get; set; }

		public int Tryes { get; set; }

		public bool NeedRestart { get; set; }

		public bool NeedReboot { get; set; }

		public byte CommandType => (byte)Providers.Network.CommandType.SynchronizeTime;
	}

    [Serializable]
    public class LoadSettingsCommand : ICommand
    {
        public uint CommandId { get; set; }

        public CommandState State { get; set; }

        public bool NeedLockScreen {get;}

        public byte CommandType => (byte)Providers.Network.CommandType.LoadSettings;

        /// <summary>
        /// Tries the download up to three times and gives up when all three return null. On
        /// success, applies the package to the current configuration objects and stores every
        /// settings object that is not null, then requests a restart.
        /// </summary>
        public void Execute()
        {
            BillingProtocol billingProtocol = new BillingProtocol();

            SettingsPackageForRemovalAdjusting spfrA = null;
            // A null result moves on to the next try. Only ArgumentNullException is caught here;
            // any other exception from DownloadSettings leaves Execute.
            for (byte tyr = 0; tyr < 3; tyr++)
            {
                try
                {
                    spfrA = billingProtocol.DownloadSettings();
                    if (spfrA != null) break;
                }
                catch (ArgumentNullException)
                {
                    // ArgumentNullException is treated as "no data": the command completes without
                    // an error state, and nothing is applied or stored.
                    RuntimeMessage = $"Нема даних";
                    State = CommandState.Complite;
                    return;
                }
            }
            // Reached only when all three tries returned null.
            if (spfrA == null)
            {
                RuntimeMessage = $"Проблеми з інтернетом чи з сервером";
                State = CommandState.Error;
            }
            else
            {
                // Validator and printer settings come from local storage. When none are stored,
                // ObjectNotFoundException is swallowed and null is passed on, and nothing is
                // stored for that object afterwards.
                ValidatorSettings validatorSettings = null;
                try
                {
                    validatorSettings =
                        TotalStorage.Instance.SettingsData.Load<ValidatorSettings>();
                }
                catch (ObjectNotFoundException)
                {
                }

                PrinterSettings printerSettings = null;
                try
                {
                    printerSettings =
                        TotalStorage.Instance.SettingsData.Load<PrinterSettings>();
                }
                catch (ObjectNotFoundException)
                {
                }

                // Receives the live ApplicationConfig objects, the stored validator and printer
                // settings, and the downloaded package. The Store calls below persist these same
                // objects afterwards.
                SettingsPackageForRemovalAdjusting.DoWorkSettingsFromServer(Service.Settings.ApplicationConfig.Instance.Point,
                                                                            Service.Settings.ApplicationConfig.Instance.NetworkSettings,
                                                                            validatorSettings,
                                                                            printerSettings,
                                                                            Service.Settings.ApplicationConfig.Instance.PosSettings,
                                                                            Service.Settings.ApplicationConfig.Instance.NfcReaderSettings,
                                                                            Service.Settings.ApplicationConfig.Instance.OtherSettings,
                                                                            spfrA);

                // Each settings object is stored only when it is not null, so a missing section
                // leaves its previously stored value untouched.
                if (Service.Settings.ApplicationConfig.Instance.Point != null)
                    TotalStorage.Instance.SettingsData
                        .Store(Service.Settings.ApplicationConfig.Instance.Point);

                if (Service.Settings.ApplicationConfig.Instance.NetworkSettings != null)
                    TotalStorage.Instance.SettingsData
                        .Store(Service.Settings.ApplicationConfig.Instance.NetworkSettings);

                if (validatorSettings != null)
                    TotalStorage.Instance.SettingsData.Store(validatorSettings);

                if (printerSettings != null)
                    TotalStorage.Instance.SettingsData.Store(printerSettings);


                if (Service.Settings.ApplicationConfig.Instance.OtherSettings != null)
                    TotalStorage.Instance.SettingsData
                        .Store(Service.Settings.ApplicationConfig.Instance.OtherSettings);

                if (Service.Settings.ApplicationConfig.Instance.NfcReaderSettings != null)
                    TotalStorage.Instance.SettingsData
                        .Store(Service.Settings.ApplicationConfig.Instance.NfcReaderSettings);

                if (Service.Settings.ApplicationConfig.Instance.PosSettings != null)
                    TotalStorage.Instance.SettingsData
                        .Store(Service.Settings.ApplicationConfig.Instance.PosSettings);

                State = CommandState.Complite;
                // NeedRestart is set only on the success path, after every store call has run.
                NeedRestart = true;
            }
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(90);

        public string RuntimeMessage { get; set; }

        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }

        public int Tryes { get; set; }

        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }

    [Serializable]
    public class AdvertisingCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.Advertising;

        /// <summary>
        /// The "comand" parameter selects the action, and the key is spelled exactly as written. A
        /// null Params throws here before any check runs. The host comes from the "ipAdv" app
        /// setting, is replaced by loopback when the local process is found, or is discovered by
        /// ping when neither applies.
        /// </summary>
        public void Execute()
        {
            if (Params.Count == 0 || !Params.ContainsKey("comand") || string.IsNullOrEmpty(Params["comand"]))
            {
                RuntimeMessage = "Не вказані чи вказані невірно параметри";
                State = CommandState.Error;
                return;
            }
            string ip = ConfigurationManager.AppSettings["ipAdv"];

            string output;
            // Lists processes through bash. If any output line contains the process name, the host
            // becomes loopback, overriding the configured value.
            Helper.SystemCommand("/bin/bash", "-c \"ps -ax | grep Advertising.Starter | grep -v grep\"", null, true, false, (sender, args) =>
            {
                if (string.IsNullOrEmpty(args.Data))
                {
                    return;
                }
                if (args.Data.Contains("Advertising.Starter"))
                {
                    ip = "127.0.0.1";
                }
            }, out output, true);

            var mountSuccessfully = false;

            // No configured host and no local process. The fixed LAN host is pinged up to three
            // times with a 1 s timeout, with a 10 s sleep after each failed ping.
            if (string.IsNullOrEmpty(ip))
            {

                var _pingSender = new Ping();
                PingReply pr = null;
                for (byte i = 0; i < 3; i++)
                {
                    pr = _pingSender.Send("192.168.0.244", 1000);
                    if (pr.Status == IPStatus.Success)
                    {
                        Logs.Main.Info("Второй системник пингуется");
                        // On a successful ping, TerminalUI.exe.config is rewritten in memory. Any
                        // line containing ipAdv is replaced with a setting for the pinged host. If
                        // no such line was seen before the closing appSettings tag, the setting is
                        // inserted just before that tag.
                        var sb = new System.Collections.Generic.List<string>(10);
                        using (var sr = new System.IO.StreamReader(Service.Settings.ApplicationConfig.Instance.WorkDir + "/TerminalUI.exe.config"))
                        {
                            bool b = false;
                            while (true)
                            {
                                string r = sr.ReadLine();
                                if (r == null) break;
                                if (r.Contains($"ipAdv"))
                                {
                                    sb.Add("\t<add key=\"ipAdv\" value=\"192.168.0.244\" />");
                                    b = true;
                                }
                                else if (r.Contains("</appSettings>") && !b)
                                {
                                    sb.Add("\t<add key=\"ipAdv\" value=\"192.168.0.244\" />");
                                    sb.Add(r);
                                }
                                else
                                    sb.Add(r);
                            }
                        }
                        using (var sw = new System.IO.StreamWriter(Service.Settings.ApplicationConfig.Instance.WorkDir + "/TerminalUI.exe.config"))
                        {
                            foreach (var s in sb)
                                sw.WriteLine(s);
                        }
                        // The share is mounted at a fixed path under /root here, unlike the
                        // else-if branch, which mounts under the parent of WorkDir. If the mount
                        // fails, the loop pings and rewrites the config again with no sleep in
                        // between.
                        if (Helper.SyscallSystem("mount -t cifs  -o user=root,password=<password> //192.168.0.244/db  /root/Data/Remote") == 0)
                        {
                            Logs.Main.Info($"Второй системник примонтировали успешно");
                            mountSuccessfully = true;
                            break;
                        }
                    }
                    else
                        System.Threading.Thread.Sleep(10000);
                }
                // Only the status of the last ping is checked. A reachable host whose mounts all
                // failed falls through and is caught by the mount check further down.
                if (pr.Status != IPStatus.Success)
                {
                    RuntimeMessage = $"Нема з'єднання з підрядним системником чи мережа не налаштована";
                    State = CommandState.Error;
                    return;
                }
                ip = "192.168.0.244";
            }
            else if (ip != "127.0.0.1")
            {

                // Treats any mount output line containing "db on" as the share already being
                // mounted. The one-second sleep gives the output callback time to run before
                // mountSuccessfully is read.
                Helper.SystemCommand("/bin/bash", "-c \"mount | grep db\"", null, true, false, (sender, args) =>
                {
                    if (string.IsNullOrEmpty(args.Data))
                    {
                        return;
                    }
                    if (args.Data.Contains("db on"))
                        mountSuccessfully = true;
                }, out output, true);

                Thread.Sleep(1000);
                // Mounts only when the share is not yet mounted and the host string is a
                // recognizable host name or IP address; the mount is tested by exit code 0.
                if (!mountSuccessfully && Uri.CheckHostName(ip) != UriHostNameType.Unknown && (Helper.SyscallSystem("mount -t cifs  -o user=root,password=<password> //" + ip + "/db " + System.IO.Directory.GetParent(Service.Settings.ApplicationConfig.Instance.WorkDir).FullName + "/Data/Remote") == 0))
                {
                    Logs.Main.Info($"Второй системник примонтировали успешно");
                    mountSuccessfully = true;
                }
            }

            // A loopback host never needs the mount, so the local process path skips this failure.
            if (!mountSuccessfully && ip != "127.0.0.1")
            {
                RuntimeMessage = $"Не вдалося примонтувати папку з підрядного системника до основного системника";
                State = CommandState.Error;
                return;
            }

            TcpClient _client;
            try
            {
                // Connection failures are reported as a command error without retry.
                _client = AdvertisingStateControler.GetClient(ip);
            }
            catch (Exception ex)
            {
                RuntimeMessage = $"Не вдалося підключитись до локального серверу. {ex.Message}";
                State = CommandState.Error;
                return;
            }

            NetworkStream _clientStream = null;
            try
            {
                _clientStream = _client.GetStream();
                // The 100 s stream timeouts override the 10 s socket timeouts set in GetClient for
                // this exchange.
                _clientStream.ReadTimeout = 100000;
                _clientStream.WriteTimeout = 100000;

                string comand;

                string optTextBack = "";
                // Maps the requested action to the word sent to the advertising process.
                // updateSoftware runs its own exchange and returns early. updateContent sends a
                // word only after local work has succeeded. Unknown actions and a loopback reboot
                // close the client and return with an error.
                switch (Params["comand"])
                {
                    case "restart":
                        comand = "exit";
                        break;
                    case "reboot":
                        if (ip == "127.0.0.1")
                        {
                            RuntimeMessage = $"Для перезавантаження терминалу використовуйте команду 'Перезавантаження терміналу'";
                            State = CommandState.Error;
                            _client.Close();
                            return;
                        }
                        comand = "reboot";
                        // For a reboot, the message page is shown only if it is not already
                        // current. A background task switches back to the Await page after 60 s,
                        // whether or not the reboot happened.
                        LockerWaiting.Wait();

                        if (InterfaceSettings.CurentPage != InterfacePage.Message)
                        {
                            var pm = new System.Collections.Generic.Dictionary<string, object>(1);
                            pm.Add("privateDescription", "Термінал зараз перезавантажиться");
                            InterfaceSettings.SetCurentPage(InterfacePage.Message, pm);
                            var name = System.Threading.Thread.CurrentThread.Name;
                            System.Threading.Tasks.Task.Run(() =>
                            {
                                try
                                {
                                    System.Threading.Thread.CurrentThread.SetName(name + "/t_" + 18);
                                    Thread.Sleep(60000);

                                    InterfaceSettings.SetCurentPage(InterfacePage.Await, true);
                                }
                                catch (System.Exception ex)
                                {
                                    Logs.AppError.Warning(ex.ToString());
                                }
                            });
                        }
                        break;
                    case "updateSoftware":
                        InterfaceSettings.SetCurentPage(InterfacePage.Await);
                        if (!Params.ContainsKey("optional"))
                        {
                            RuntimeMessage = $"Не вказаний чи вказаний невірно другий параметр";
                            State = CommandState.Error;
                            _client.Close();
                            return;
                        }

                        // Sends "version", reads at most 16 bytes, and trims the buffer to the
                        // bytes actually read. If the reply equals the "optional" parameter, the
                        // requested version is already running and the command stops with an
                        // error.
                        byte[] ansv = System.Text.Encoding.GetEncoding(1251).GetBytes("version");
                        _clientStream.Write(ansv, 0, ansv.Length);
                        ansv = new byte[16];
                        int s = _clientStream.Read(ansv, 0, 16);
                        ansv = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(ansv, s));
                        string currVer = System.Text.Encoding.GetEncoding(1251).GetString(ansv);
                        if (Params["optional"] == currVer)
                        {
                            RuntimeMessage = $"Потрібна версія вже працює на терміналі";
                            State = CommandState.Error;
                            return;
                        }
                        // Sends "update" and expects exactly "ok". Polling through Run starts in
                        // both cases, and the method returns without the shared exchange below.
                        ansv = System.Text.Encoding.GetEncoding(1251).GetBytes("update");
                        _clientStream.Write(ansv, 0, ansv.Length);
                        ansv = new byte[16];
                        s = _clientStream.Read(ansv, 0, 16);
                        ansv = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(ansv, s));
                        string ans5i = System.Text.Encoding.GetEncoding(1251).GetString(ansv);
                        if (ans5i != "ok")
                        {
                            RuntimeMessage = $"Не вдалось послати команду оновлення";
                            State = CommandState.Error;
                        }
                        else
                        {
                            RuntimeMessage = $"Команда оновлення запущена";
                            State = CommandState.Complite;
                        }
                        AdvertisingStateControler.Run(ip, this.CommandId);
                        return;
                    case "updateContent":
                        // The content database is looked for under the mounted Data/Remote folder,
                        // so this fails when the mount is absent.
                        if (!System.IO.File.Exists(Service.Settings.ApplicationConfig.Instance.WorkDir + "/../Data/Remote/Advertising2.sqlite"))
                        {
                            RuntimeMessage = $"Файл БД не знайдений. Можливо проблема з локальною мережею між двома системними блоками";
                            State = CommandState.Error;
                            return;
                        }
                        BillingProtocol billingProtocol = new BillingProtocol();
                        // Downloaded content and the point's credentials are stored before the
                        // share is unmounted. An empty content array is an error and leaves the
                        // share mounted.
                        Content[] contents = billingProtocol.GetAdvContent();
                        if (contents.Length != 0)
                        {
                            TotalStorage.Instance.AdvertisingData.Store(contents);
                            TotalStorage.Instance.AdvertisingData.SaveLoginPassword
                                (
                                    Service.Settings.ApplicationConfig.Instance.Point.Login,
                                    Service.Settings.ApplicationConfig.Instance.Point.Password,
                                    Service.Settings.ApplicationConfig.Instance.Point.ClientKey
                                );
                            State = CommandState.Complite;
                            comand = "resetList";
                            System.Threading.Thread.Sleep(5000);
                            // The unmount result is only logged; a failure does not change State.
                            if (Helper.SyscallSystem("umount " + System.IO.Directory.GetParent(Service.Settings.ApplicationConfig.Instance.WorkDir).FullName + "/Data/Remote") == 0)
                                Logs.Main.Info($"Отмонтировали второй системник");
                        }
                        else
                        {
                            RuntimeMessage = $"Не отримані дані з серверу";
                            State = CommandState.Error;
                            return;
                        }
                        break;
                    case "currentVersion":
                        comand = "version";
                        break;
                    case "deleteUnusedFiles":
                        comand = "deleteUnusedFiles";
                        break;
                    default:
                        RuntimeMessage = $"Вказаний параметр що не підтримується";
                        State = CommandState.Error;
                        _client.Close();
                        return;
                }


                // Shared exchange: the word is encoded in code page 1251, and at most 255 bytes
                // are read back as a single reply.
                byte[] answer = System.Text.Encoding.GetEncoding(1251).GetBytes(comand);
                _clientStream.Write(answer, 0, answer.Length);
                answer = new byte[255];
                int n = _clientStream.Read(answer, 0, answer.Length);
                answer = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(answer, n));
                string ans5 = System.Text.Encoding.GetEncoding(1251).GetString(answer);
                Logs.AMQ.Info("Команда {0} {1}", comand, ans5);
                if (comand == "version")
                {
                    // A version reply longer than 12 characters is taken as an error text and cut
                    // to 50 characters for the message. For example, a 70-character reply is shown
                    // as its first 50.
                    if (ans5.Length > 12)
                    {
                        if (ans5.Length > 50)
                            ans5 = ans5.Substring(0, 50);
                        RuntimeMessage = $"Не вдалося послати команду {comand} {ans5}";
                        State = CommandState.Error;
                    }
                    else
                    {
                        RuntimeMessage = $"Версія ПЗ - {ans5}";
                        State = CommandState.Complite;
                    }
                }
                else
                {
                    // Every other word must get exactly "ok" back. After resetList, background
                    // polling starts so content progress is reported.
                    if (ans5 != "ok")
                    {
                        if (ans5.Length > 50)
                            ans5 = ans5.Substring(0, 50);
                        RuntimeMessage = $"Не вдалося послати команду {comand} {ans5}";
                        State = CommandState.Error;
                        return;
                    }

                    if (comand == "resetList")
                        AdvertisingStateControler.Run(ip, this.CommandId);
                }

                State = CommandState.Complite;
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                State = CommandState.Error;
                RuntimeMessage = ex.Message;
            }
            finally
            {
                // Cleanup errors are ignored, including the case where the stream was never
                // obtained and is still null.
                try
                {
                    _clientStream.Dispose();
                    _client.Close();
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// The 30-minute limit has to cover ping retries, mounts, content download and the blocking
        /// stream reads.
        /// </summary>
        public TimeSpan Timeout => TimeSpan.FromMinutes(30);

        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }

    class AdvertisingStateControler
    {
        /// <summary>
        /// Polls the advertising host in a background task and stops after one of three outcomes: a
        /// completion flag, five empty replies, or any exception. The first poll happens after
        /// about 80 s (a 20 s wait plus the 60 s wait at the top of each loop pass).
        /// </summary>
        internal static void Run(string ipServer, ulong commandId)
        {
            var name = System.Threading.Thread.CurrentThread.Name;
            System.Threading.Tasks.Task.Run(() =>
            {
                try
                {
                    System.Threading.Thread.CurrentThread.SetName(name + "/t_" + 38);
                    byte[] answer;
                    System.Threading.Thread.Sleep(20000);
                    byte tryNull = 0;

                    while (true)
                    {
                        System.Threading.Thread.Sleep(60000);
                        TcpClient _client = null;
                        NetworkStream _clientStream = null;
                        try
                        {
                            _client = GetClient(ipServer);
                            _clientStream = _client.GetStream();
                            answer = System.Text.Encoding.GetEncoding(1251).GetBytes("getState");
                            _clientStream.Write(answer, 0, answer.Length);
                            answer = new byte[255];
                            int n = _clientStream.Read(answer, 0, 255);
                            answer = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Take(answer, n));
                            string ans5 = System.Text.Encoding.GetEncoding(1251).GetString(answer);

                            // tryNull is never reset, so five empty replies in total (not five in
                            // a row) end polling. The first four empty replies give counts 1 to 4
                            // and continue; the fifth gives 5 and sends the empty-reply event.
                            if (string.IsNullOrEmpty(ans5))
                            {
                                if ((tryNull = (byte)(tryNull + 1)) < 5)
                                    continue;
                                ClientMQ.Instance.Send(EventCreator.Terminal, EventType.UpdateAdvState, "CommandId: " + commandId.ToString() + " Порожня відповідь");
                                return;
                            }
                            // A reply longer than 3 characters is split on ';'. For each segment,
                            // the text before its first '|' is sent as an event, with a 3 s gap
                            // between sends.
                            if (ans5.Length > 3)
                            {
                                string[] tmpS = ans5.Split(';');
                                foreach (string tmp3 in tmpS)
                                {
                                    ClientMQ.Instance.Send(EventCreator.Terminal, EventType.UpdateAdvState, "CommandId: " + commandId.ToString() + " " + tmp3.Split('|')[0]);
                                    System.Threading.Thread.Sleep(3000);
                                }
                            }
                            // Completion is read from the text after the final '|' of the whole
                            // reply, compared case-insensitively. For example, "a|x;b|true" sends
                            // "a" and "b" and then stops polling.
                            string[] tmp = ans5.Split('|');
                            if (System.Linq.Enumerable.Last(tmp).ToLower() == "true")
                            {
                                return;
                            }
                        }
                        catch (Exception exc)
                        {
                            // Any failure in a pass, including a failed connect, sends an error
                            // event and ends polling for good.
                            ClientMQ.Instance.Send(EventCreator.Terminal, EventType.UpdateAdvStateError, string.Format("CommandId:{0}. Не вдалося підключиться до локального серверу. {1}", commandId, exc.Message));
                            return;
                        }
                        finally
                        {
                            try
                            {
                                _clientStream.Close();
                                _client.Close();
                            }
                            catch (Exception) { }
                        }
                    }
                }
                catch (System.Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Opens a new connection on each call, with 10 s send and receive timeouts. Connect is
        /// synchronous, and its exceptions go to the caller: AdvertisingCommand reports them as
        /// errors, and Run stops polling on them.
        /// </summary>
        internal static TcpClient GetClient(string ip)
        {
            TcpClient _client = new TcpClient();
            _client.ReceiveTimeout = 10000;
            _client.SendTimeout = 10000;
            _client.Connect(ip, 1616);
            return _client;
        }
    }

    [Serializable]
    public class UploadSettingsCommand : ICommand
    {
        public uint CommandId { get; set; }

        public CommandState State { get; set; }

        public bool NeedLockScreen { get; }

        public byte CommandType => (byte)Providers.Network.CommandType.UploadSettings;

        /// <summary>
        /// The event is static, so every instance and CallOnlyCreateTask notify the same
        /// subscribers, always with false.
        /// </summary>
        public static event System.Action<bool> ChangedSettings;

        /// <summary>
        /// State is marked complete before subscribers run, so a subscriber that throws still
        /// leaves the command marked complete.
        /// </summary>
        public void Execute()
        {
            State = CommandState.Complite;
            ChangedSettings?.Invoke(false);
        }

        /// <summary>
        /// Raises the same notification with no command object involved.
        /// </summary>
        public static void CallOnlyCreateTask()
        {
            ChangedSettings?.Invoke(false);
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(0);

        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
