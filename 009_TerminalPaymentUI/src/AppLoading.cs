/*
 * Drives the start-up screen: it shows load progress, brings up the network, devices and printer,
 * and then moves to the main menu or to the offline page. Progress and status text reach
 * Loading_Proccess from the worker tasks, from TraceEvent.Process and from StartUp, and it
 * serialises them under one lock. Some messages are tokens ("connected", "ERROR", "restart") that
 * steer the flow rather than add a line of text. The work runs on background tasks, while Update
 * and Draw run on the UI thread. A page change is handed to the UI thread through the _sync
 * delegate, which Draw runs once. Hidden transparent buttons open a debug log with an exit button,
 * and a PIN-protected entry into the configurator.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Mediator;
using Terminal.ManagerApplication;
using Terminal.Provider.Hardware.Monitoring;
using Terminal.Providers;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Timer = System.Timers.Timer;
using Point = Terminal.Entities.Point;

namespace Terminal.Payment.UI
{
    internal partial class AppLoading : Screen
    {
        /// <summary>
        /// The single instance, created by the static constructor; the constructor is private, so
        /// no other instance can exist.
        /// </summary>
        public static AppLoading Instance { get; }
        /// <summary>
        /// If construction throws, the exception is logged as fatal and rethrown, so any later use
        /// of the type fails with a TypeInitializationException.
        /// </summary>
        static AppLoading()
        {
            try
            {
                Instance = new AppLoading();
            }
            catch (Exception er)
            {
                Logs.AppError.Fatal(er.ToString());
                throw;
            }
        }

        private Label _label;
        private Label _labelFPS;

        /// <summary>
        /// Controls that get input in Update and are drawn in Draw; Initialize refills it, and
        /// StopTimer adds the exit button later.
        /// </summary>
        private List<Control> _controls;

        /// <summary>
        /// Debug log of loading messages; hidden until the top-left hidden button is pressed, and
        /// used to pace messages while visible.
        /// </summary>
        private ListBoxUniversal _listBox;

        /// <summary>
        /// Hidden buttons: index 0 exits (enabled only once a countdown starts), 1 shows the log or
        /// stops the countdown, 2 opens the configurator PIN pad.
        /// </summary>
        Button[] _buttons;

        /// <summary>
        /// Set by the first "ERROR" message and never cleared; it suppresses later log lines and
        /// sends ForNext to the offline page.
        /// </summary>
        private bool _isError;

        /// <summary>
        /// One-second countdown timer; "ERROR" and Restart replace it with a new timer wired to
        /// timer_Elapsed.
        /// </summary>
        Timer _timer;
        /// <summary>
        /// Seconds left in the countdown shown by timer_Elapsed; it counts down to 0 and stays
        /// there.
        /// </summary>
        byte _tick = 10;

        /// <summary>
        /// Modem state sent to the message queue by SendModemData when it is not null.
        /// </summary>
        private ModemState[] _modemState;
        private string[] _modems;
        private string[] _modemsPort;
        private string _errorCause;
        /// <summary>
        /// Set true in Initialize; when false, StartConfig skips the stored password and uses the
        /// fallback.
        /// </summary>
        private bool _dataBaseExist;
        /// <summary>
        /// Guards ForNext so that only its first call chooses the next page.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Selects the "will be restarted" wording of the countdown instead of the "goes offline"
        /// wording.
        /// </summary>
        private bool _restartWill;
        /// <summary>
        /// Makes the debug view open only once per screen lifetime.
        /// </summary>
        private bool _debugAlreadyShown;


        /// <summary>
        /// Time of the last shown log message, used to space messages about 1200 ms apart while the
        /// log is visible.
        /// </summary>
        double _totalMilliseconds;

        /// <summary>
        /// Frames drawn since the last FPS update; together with _lastUpdateFps (stopwatch ms) it
        /// gives _fps.
        /// </summary>
        private long _frames;
        private long _lastUpdateFps;
        private long _fps;

        /// <summary>
        /// Static lock that serialises Loading_Proccess across the loading threads; a nested call
        /// on the same thread re-enters it.
        /// </summary>
        private static readonly object _lockingObject = new object();
        private StartUp _startUp;

        /// <summary>
        /// Lets the "connected" step wait while the PIN pad is open; PinPadClosed signals it.
        /// </summary>
        private AutoResetEvent _autoResetEvent;
        /// <summary>
        /// Textures kept by the constructor, without the "Atlas" entry and keys ending in 1, 2 or
        /// 3.
        /// </summary>
        private Dictionary<string, Texture2D> _dic;
        /// <summary>
        /// Page switch queued by a background thread and run once by Draw on the UI thread.
        /// </summary>
        private Action _sync;

        /// <summary>
        /// Builds the controls and progress bar, subscribes to trace messages, and starts asset
        /// loading on a background task.
        /// </summary>
        private AppLoading() : base(InterfacePage.AppLoading)
        {
            var dic = LoaderTextureFont.GetListTextures();
            _dic = new Dictionary<string, Texture2D>();
            foreach (var key in dic.Keys)
            {
                // Skips the "Atlas" entry and every key ending in 1, 2 or 3; the rest go into
                // _dic.
                if (key.EndsWith("1") || key.EndsWith("2") || key.EndsWith("3") || key == "Atlas")
                    continue;
                _dic.Add(key, dic[key]);
            }

            _autoResetEvent = new AutoResetEvent(false);

            _tick = 10;
            _label = new Label(480, 610, Theme.Instance.GetLabelColor(LabelPurpose.AppLoadingLabel), Fonts.OpenSans12);
            _label.SetText("Завантаження програми...");

            // Trace messages raised elsewhere enter the same message pipeline as this screen's own
            // status messages.
            TraceEvent.Process += Loading_Proccess;

            _controls = new List<Control> { };
            _listBox = new ListBoxUniversal(100, 145, 1080, 750, 40)
            {
                Visibled = false
            };
            // All three buttons use the "TransparentPixel" texture, so they act as invisible hot
            // zones at fixed corners.
            _buttons = new Button[3];
            _buttons[0] = new Button(1200, 960, 150, 150, "TransparentPixel")
            {
                Unit = "Apploading",
                Name = "Exit",
            };
            _buttons[0].OnClickAsync += Exit;
            _buttons[0].Enabled = false;

            _buttons[1] = new Button(10, 10, 150, 150, "TransparentPixel")
            {
                Unit = "Apploading",
                Name = "Stop timer",
            };
            _buttons[1].OnClickAsync += StopTimer;

            _buttons[2] = new Button(10, 880, 150, 150, "TransparentPixel")
            {
                Unit = "Apploading",
                Name = "Start config",
            };
            _buttons[2].OnClickAsync += StartConfig;
            _timer = new Timer(1000);

            _labelFPS = new Label(40, 40, Theme.Instance.GetLabelColor(LabelPurpose.AppLoadingLabel), Fonts.OpenSansBold14);

            // The left bar measures device start-up in steps up to 21; InitDevice sets 19, 20 and
            // 21, and StartUp reports the earlier ones through ProgressApiLoadingChange.
            XNA.Controls.ApploadingProgressBar.Instance.LeftMax = 21;
            XNA.Controls.ApploadingProgressBar.Instance.LeftColor = Color.Green;
            XNA.Controls.ApploadingProgressBar.Instance.RightColor = Color.Blue;
            var name = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(name + "/t_90");
                    // Maps the configured loading speed to a rate: 2 and 3 are used as-is, 4 gives
                    // 5, 5 gives 8, and any other value stays 1.
                    byte rate = 1;
                    switch (ApplicationConfig.Instance.OtherSettings.AssetsLoadingSpeed)
                    {
                        case 2:
                        case 3:
                            rate = ApplicationConfig.Instance.OtherSettings.AssetsLoadingSpeed;
                            break;
                        case 4:
                            rate = 5;
                            break;
                        case 5:
                            rate = 8;
                            break;
                    }
                    // The right bar maximum is the count returned by CreateAssets; a current value
                    // of 0 is bumped to 1 so the bar never starts empty.
                    XNA.Controls.ApploadingProgressBar.Instance.RightMax = LoaderTextureFont.CreateAssets(ApplicationConfig.Instance.Images, rate);
                    if (XNA.Controls.ApploadingProgressBar.Instance.RightValue == 0)
                        XNA.Controls.ApploadingProgressBar.Instance.RightValue = 1;
                    // The event reports the remaining level, so the value is max minus remaining;
                    // with max 200 and level 50 the bar shows 150.
                    LoaderTextureFont.StateLoadChanged += (ushort level) =>
                    {
                        XNA.Controls.ApploadingProgressBar.Instance.RightValue = XNA.Controls.ApploadingProgressBar.Instance.RightMax - level;
                    };
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });

            _stopwatch = new Stopwatch();
            _stopwatch.Start();

            _frames = 0;
        }

        /// <summary>
        /// Resets the control list and starts three independent tasks: network/modem start-up, a
        /// pending wizard-file job plus a delayed process check, and logo verification once assets
        /// load. Always returns true.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            Commons.CurentTime = 180 * 1000;
            _controls.Clear();
            // Only the log and configurator buttons, the FPS label and the log take input at
            // first; the exit button is added by StopTimer.
            _controls.Add(_buttons[1]);
            _controls.Add(_buttons[2]);
            _controls.Add(_labelFPS);
            _controls.Add(_listBox);

            Loading_Proccess("Версія: " + ApplicationConfig.Instance.Point.Version);

            // Setting this true here means StartConfig tries the stored password first.
            _dataBaseExist = true;
            NetworkSettings settings;
            try
            {
                settings = TotalStorage.Instance.SettingsData.Load<NetworkSettings>();
            }
            catch (ObjectNotFoundException)
            {
                // With no stored network settings the defaults are Ethernet with modem management
                // on, so the modem search is skipped and Run is called.
                settings = new NetworkSettings
                {
                    DoNotManagerModem = false,
                    Type = NetworkInterface.Ethernet
                };
            }

            var name = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(name + "/91");
                    // Modem search runs only when modems are managed and the stored type is
                    // packet; otherwise StartUp is created straight away via Run.
                    if (settings.DoNotManagerModem == false && settings.Type == NetworkInterface.Packet)
                    {
                        // If the configuration is also packet and a ppp0 interface already exists,
                        // "poff -a" drops it first; errors from that command are ignored.
                        if (ApplicationConfig.Instance.NetworkSettings.Type == NetworkInterface.Packet)
                            if (IsConnection())
                            {
                                try
                                {
                                    Helper.SystemCommand("poff", "-a", null, true, false, null, out _);
                                }
                                catch (Exception)
                                {
                                }
                            }
                        // Waits 3 s before the search. ReceiveModem then gets the modem replies,
                        // and Run is not called on this path.
                        Thread.Sleep(1000 * 3);
                        Loading_Proccess(!ApplicationConfig.Instance.NetworkSettings.Use2modems ? "Пошук модему" : "Пошук модемів");
                        Equipment.Instance.HandlerMessage += ReceiveModem;
                        Equipment.Instance.FindModems(ApplicationConfig.Instance.NetworkSettings.Use2modems);
                    }
                    else
                        Run();
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });

            var name2 = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(name2 + "/t_92");
                    // A "wizzard" file, read as Windows-1251 text, is turned into a stored
                    // DepositedSending task and then deleted, so it is handled once.
                    if (System.IO.File.Exists("wizzard"))
                    {
                        var text = System.IO.File.ReadAllText("wizzard", Encoding.GetEncoding(1251));
                        var task = DepositionTask.CreateObject<Terminal.Logic.LifeCycle.DepositedSending>(Terminal.Logic.LifeCycle.DepositedSending.Instance, @"DepositedSendingWizzartDecline",
                            new object[] { "wizzardDecline", text },
                            TaskType.New);
                        TotalStorage.Instance.TaskData.Store(task);
                        System.IO.File.Delete("wizzard");
                    }

                    // Waits 240 s (40 × 6) before checking the process list.
                    Thread.Sleep(1000 * 40 * 6);
                    var result = "";
                    // If any output line of the ps/grep pipe contains "TerminalClient.exe", the
                    // number read from the ProcessId file is killed with signal 9; text that is
                    // not a number is ignored.
                    Helper.SystemCommand("/bin/bash", "-c \"ps -ax | grep TerminalClient | grep -v grep\"", null, true, false, (object sender, DataReceivedEventArgs e) =>
                    {
                        if (string.IsNullOrEmpty(e.Data))
                            return;
                        if (e.Data.Contains("TerminalClient.exe"))
                        {
                            using (var sr = new System.IO.StreamReader("ProcessId"))
                            {
                                var pid = sr.ReadToEnd();
                                if (long.TryParse(pid, out long lpid))
                                    Helper.SyscallSystem("kill -9 " + lpid);
                            }
                        }
                    }, out result);
                }
                catch (ThreadAbortException ex)
                {
                    Logs.AppError.Warning(ex.ToShortString());
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            });

            // Each time assets finish loading, logo verification starts on its own background
            // thread.
            LoaderTextureFont.AssetsLoaded += () => new Thread(Commons.VerifyLogo) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_150" }.Start();
            return true;
        }
        /// <summary>
        /// Handler for StartUp.Success: it wires the balance-block handler and I/O info, runs
        /// InitDevice on the calling thread, then reports the app version and OS to the message
        /// queue.
        /// </summary>
        private void StartUp_Success()
        {
            Task.Run(Common.DetectAdvertisingSoftware);
            Logic.LifeCycle.VerifyBalance.BlockPayments += Commons.VerifyBalance_BlockPayments;
            Commons.InputOutput = new Logic.LifeCycle.InputOutputInfo();
            InitDevice();
            ClientMQ.Instance.Send(EventCreator.Client, EventType.VersionApp, ApplicationConfig.Instance.Point.Version);
            var mono = " Mono-" + ApplicationConfig.Instance.MonoVersion;
            ClientMQ.Instance.Send(EventCreator.Client, EventType.OsName, ApplicationConfig.Instance.OS + mono);
            // The terminal's point id is written to /home/kioskuser only when a file already
            // exists at that path.
            if (System.IO.File.Exists("/home/kioskuser"))
            {
                using (var sw = new System.IO.StreamWriter("/home/kioskuser", false))
                {
                    sw.WriteLine(ApplicationConfig.Instance.Point.Id);
                }
            }
        }

        /// <summary>
        /// Handler of the hidden top-left button: the first press while the log is hidden opens the
        /// debug view; presses while the log is visible stop the countdown timer.
        /// </summary>
        private void StopTimer(Control control)
        {
            if (_listBox.Visibled)
            {
                if (_timer != null)
                    _timer.Stop();
            }
            else
            {
                if (!_debugAlreadyShown)
                {
                    _totalMilliseconds = DateTime.Now.TimeOfDay.TotalSeconds;
                    _listBox.Visibled = true;
                    XNA.Controls.ApploadingProgressBar.Instance.Visibled = false;
                    _label.Visibled = false;
                    // Adds the exit button to the input/draw list only here, so it stays
                    // unreachable until the debug view is opened.
                    _controls.Add(_buttons[0]);
                    _debugAlreadyShown = true;
                }
            }
        }

        private void Exit(Control control)
        {
            Manager.Restart(0);
        }

        /// <summary>
        /// Opens the PIN pad for the configurator; the button is disabled first so the handlers
        /// below are subscribed only once.
        /// </summary>
        private void StartConfig(Control control)
        {
            _buttons[2].Enabled = false;
            string password;
            // Uses the configuration password from the stored Point record, with the built-in
            // fallback when the record is missing or _dataBaseExist is false.
            if (_dataBaseExist)
                try
                {
                    password = TotalStorage.Instance.SettingsData.Load<Point>().ConfigPassword;
                }
                catch (ObjectNotFoundException)
                {
                    password = "1983";
                }
            else
                password = "1983";

            _listBox.Visibled = false;
            XNA.Controls.ApploadingProgressBar.Instance.Visibled = false;
            XNA.Controls.PinPad.Instance.Show(password, 60000);
            // Both handlers are removed again in Remove when the screen is left.
            XNA.Controls.PinPad.Instance.OnAllowAccess += OnAllowedEnterToConfig;
            XNA.Controls.PinPad.Instance.OnClosed += PinPadClosed;
        }

        private void OnAllowedEnterToConfig()
        {
            Commons.StartConfig();
        }

        /// <summary>
        /// Central sink for status text and control tokens; each call is handled under
        /// _lockingObject, and except for early returns it ends by writing the message to the main
        /// log.
        /// </summary>
        private void Loading_Proccess(string message, params object[] parameters)
        {
            lock (_lockingObject)
            {
                // While the log is visible, a call less than 1200 ms after the previous one sleeps
                // for the rest; 400 ms after the last it sleeps 800 ms. The sleep holds the lock,
                // so other threads queue behind it.
                if (_listBox.Visibled)
                {
                    var diff = DateTime.Now.TimeOfDay.TotalMilliseconds - _totalMilliseconds;
                    if (diff < 1200)
                        Thread.Sleep((int)Math.Abs(1200 - diff));
                    _totalMilliseconds = DateTime.Now.TimeOfDay.TotalMilliseconds;
                }

                switch (message)
                {
                    // Ends loading: it waits for the PIN pad to close, then waits for the fonts
                    // before moving on with ForNext.
                    case "connected":
                        if (XNA.Controls.PinPad.Instance.Visibled)
                            _autoResetEvent.WaitOne();
                        // Polls up to 10 times, 2 s apart (about 20 s), for the font count to
                        // reach 64; if it is still below 64, the program restarts.
                        for (byte i = 0; i < 10; i++)
                        {
                            if (LoaderTextureFont.GetFonts().Count == 64)
                            {
                                break;
                            }
                            Thread.Sleep(2000);
                        }

                        if (LoaderTextureFont.GetFonts().Count < 64)
                        {
                            Logs.Main.Info("Перезагружаем программу по причине незагрузки некоторых шрифтов");
                            Restart();
                            return;
                        }
                        ForNext();
                        break;
                    // Only the first "ERROR" acts; later ones return before logging.
                    case "ERROR":
                        if (!_isError)
                        {
                            _isError = true;
                            // This label is left empty on purpose: the nested call below falls in
                            // the default branch, which skips text once _isError is set, so the
                            // empty label stays last, and timer_Elapsed writes the countdown into
                            // it.
                            var label = new Label(10, 5, Theme.Instance.GetLabelColor(LabelPurpose.Error3Info), Fonts.OpenSans16);
                            _listBox.Add(label);
                            Loading_Proccess("Розв'яжіть проблему самостійно");
                            _timer = new Timer(1000);
                            _timer.Elapsed += timer_Elapsed;
                            _timer.Start();
                            _buttons[0].Enabled = true;
                            XNA.Controls.ApploadingProgressBar.Instance.LeftValue = XNA.Controls.ApploadingProgressBar.Instance.LeftMax;
                            XNA.Controls.ApploadingProgressBar.Instance.RightValue = XNA.Controls.ApploadingProgressBar.Instance.RightMax;
                            // Both bars are filled and the animation is started with false,
                            // because _isError is already true here.
                            XNA.Controls.ApploadingProgressBar.Instance.StartAnimation(!_isError);
                        }
                        else
                            return;
                        break;
                    // Ignored once an error countdown is running, so the offline path is not
                    // replaced by a restart.
                    case "restart":
                        if (_isError)
                            return;
                        Restart();
                        break;
                    // Any other text becomes a log line with the given format parameters, unless
                    // an error has been raised.
                    default:
                        if (_isError)
                            break;
                        var label4 = new Label(10, 5, Theme.Instance.GetLabelColor(LabelPurpose.Error3Info), Fonts.OpenSans16);
                        label4.SetText(message, parameters);
                        _listBox.Add(label4);
                        break;
                }

                Logs.Main.Info("Загрузка программы -> " + message, parameters);
            }
        }

        /// <summary>
        /// Stops asset loading, fills both bars and starts a 10-second countdown. When it ends,
        /// timer_Elapsed calls Manager.Restart because _isError is false.
        /// </summary>
        private void Restart()
        {
            LoaderTextureFont.EmergencyStop();
            XNA.Controls.ApploadingProgressBar.Instance.LeftValue = XNA.Controls.ApploadingProgressBar.Instance.LeftMax;
            XNA.Controls.ApploadingProgressBar.Instance.RightValue = XNA.Controls.ApploadingProgressBar.Instance.RightMax;
            Loading_Proccess("Перезапуск програми");
            XNA.Controls.ApploadingProgressBar.Instance.StartAnimation(false);
            // Empty last label that timer_Elapsed fills with the countdown text; the message just
            // before it is added above it.
            var label3 = new Label(10, 5, Theme.Instance.GetLabelColor(LabelPurpose.Error3Info), Fonts.OpenSans16);
            _listBox.Add(label3);
            _restartWill = true;
            _timer = new Timer(1000);
            _timer.Elapsed += timer_Elapsed;
            _timer.Start();
            _buttons[0].Enabled = true;
        }

        /// <summary>
        /// Picks the next page once: the main menu on success, or the offline page with _errorCause
        /// after an error. The page switch is queued in _sync so that Draw performs it on the UI
        /// thread.
        /// </summary>
        private void ForNext()
        {
            if (_loaded)
                return;
            _loaded = true;
            byte i = 0;
            // Waits for the logo files for up to 250 one-second polls (i runs 0 to 249), then goes
            // on either way.
            while (LoaderTextureFont.FilesLogo == null && i++ < 250)
            {
                Thread.Sleep(1000);
            }
            if (!_isError)
            {
                XNA.Controls.ApploadingProgressBar.Instance.LeftValue = XNA.Controls.ApploadingProgressBar.Instance.LeftMax;
                XNA.Controls.ApploadingProgressBar.Instance.RightValue = XNA.Controls.ApploadingProgressBar.Instance.RightMax;
                XNA.Controls.ApploadingProgressBar.Instance.StartAnimation(true);
                Thread.Sleep(1000 * 2);
                // Runs about 2 s after the success animation starts, on the next Draw.
                _sync = () => InterfaceSettings.SetCurentPage(InterfacePage.MenuWindow);
            }
            else
            {
                var parameters = new Dictionary<string, object>(1)
                {
                    { "privateDescription", _errorCause }
                };
                // The offline page receives the stored error cause under the "privateDescription"
                // key.
                _sync = () => InterfaceSettings.SetCurentPage(InterfacePage.Offline, parameters);
            }
            // FPS calculation for the screen manager starts 5 s after the page switch is queued.
            Thread.Sleep(5000);
            ScreenManager.StartCalculatingFPS();
        }

        /// <summary>
        /// Countdown step, raised once per second: it writes the remaining seconds to the label and
        /// to the last log entry. At 0 it stops the timer and acts; starting from 10, it acts on
        /// the eleventh tick.
        /// </summary>
        void timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // An open PIN pad stops the timer; this tick still updates and decrements, and
            // PinPadClosed starts the timer again.
            if (XNA.Controls.PinPad.Instance.Visibled)
                _timer.Stop();
            if (_restartWill)
                _label.SetText("Програма буде перезапущена через " + _tick + " сек.");
            else
                _label.SetText("Програма перейде в off-line через " + _tick + " сек.");

            // Relies on the last log entry being the empty label added by the "ERROR" branch or by
            // Restart.
            var info = _listBox.Items[_listBox.Items.Count - 1] as Label;
            if (_restartWill)
                info.SetText("Програма буде перезапущена через " + _tick + " сек.");
            else
                info.SetText("Програма перейде в off-line через " + _tick + " сек.");

            if (_tick == 0)
            {
                _timer.Stop();
                var name = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(name + "/t_93");
                        // After an error, ForNext moves to the offline page; otherwise (a Restart
                        // countdown) the program restarts.
                        if (_isError)
                            ForNext();
                        else
                            Manager.Restart(0);
                    }
                    catch (ThreadAbortException ex)
                    {
                        Logs.AppError.Warning(ex.ToShortString());
                    }
                    catch (Exception err)
                    {
                        NetworkCommons.SendBug(err, true, "Критическая ошибка");
                        Manager.ShowError(err.ToString(), true);
                    }
                });

            }

            // The tick count floors at 0, so once it reaches 0 it never wraps.
            if (_tick > 0)
                _tick--;
        }


        /// <summary>
        /// Runs "ifconfig | grep ppp" and returns true when any output line contains "ppp0".
        /// </summary>
        private bool IsConnection()
        {
            bool _pppExist = false;
            string result;
            Helper.SystemCommand("bash", "-c \"ifconfig | grep ppp\"", null, true, false, (object sender, DataReceivedEventArgs args) =>
            {
                if (string.IsNullOrEmpty(args.Data))
                    return;
                if (args.Data.Contains("ppp0"))
                {
                    _pppExist = true;
                }
            }, out result);
            return _pppExist;
        }

        /// <summary>
        /// Sends the modem state to the message queue only when both the state and the queue client
        /// exist.
        /// </summary>
        private void SendModemData()
        {
            if (_modemState != null)
            {
                if (ClientMQ.Instance != null)
                    ClientMQ.Instance.Send(EventCreator.HandlerModem, EventType.InformationAboutModem, _modemState);
            }
        }

        /// <summary>
        /// Called when the screen is left: it stops the stopwatch, timer and PIN pad handlers, sets
        /// the receipt formatter, and starts low-priority background reporting.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            _stopwatch.Stop();
            XNA.Controls.PinPad.Instance.OnAllowAccess -= OnAllowedEnterToConfig;
            XNA.Controls.PinPad.Instance.OnClosed -= PinPadClosed;
            ChequeCreator.Instance.SetCallBackFormattingText(Commons.FormatCheque);
            _timer?.Stop();
            // Failures while sending hardware info are logged and do not stop the additional check
            // that follows.
            new Thread(() =>
            {

                BillingProtocol.SetTimeouts();

                System.Threading.Thread.CurrentThread.Priority = System.Threading.ThreadPriority.BelowNormal;
                try
                {
                    Commons.SendHardwareInfo();
                }
                catch (Exception er)
                {
                    Logs.AppError.Warning(er.ToString());
                }
                try
                {
                    // The additional check runs only when a Point with a non-zero id is
                    // configured.
                    if (Terminal.Service.Settings.ApplicationConfig.Instance.Point != null && Terminal.Service.Settings.ApplicationConfig.Instance.Point.Id != 0)
                        Commons.CheckAdditional();
                }
                catch (ThreadAbortException ex)
                {
                    Logs.AppError.Warning(ex.ToShortString());
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }

            })
            {
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_94"
            }.Start();
        }

        /// <summary>
        /// Restores the progress bar, releases a "connected" step waiting on the PIN pad, and
        /// resumes a countdown that timer_Elapsed stopped.
        /// </summary>
        private void PinPadClosed()
        {

            XNA.Controls.ApploadingProgressBar.Instance.Visibled = true;
            // AutoResetEvent stays set until one waiter passes, so a close that comes before
            // "connected" lets that later wait pass at once.
            _autoResetEvent.Set();
            // Only a timer that exists and is stopped is restarted, so a running countdown is left
            // as it is.
            if (_timer != null && !_timer.Enabled)
                _timer.Start();
        }
        /// <summary>
        /// True while the configurator PIN pad is on screen.
        /// </summary>
        internal bool AuthorizingConfigurator => XNA.Controls.PinPad.Instance.Visibled;

        readonly Stopwatch _stopwatch;

        /// <summary>
        /// The PIN pad is modal: while it is visible, only it gets click handling.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (XNA.Controls.PinPad.Instance.Visibled)
                XNA.Controls.PinPad.Instance.ClickInControl();
            else
            {
                for (int i = 0; i < _controls.Count; i++)
                {
                    _controls[i].ClickInControl();
                }
            }
        }

        /// <summary>
        /// Draws the controls, PIN pad and progress bar, updates the FPS label, and runs any queued
        /// page switch. It also reboots the system when loading has run too long.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            if (string.IsNullOrEmpty(Thread.CurrentThread.Name))
                Thread.CurrentThread.Name = "TerminalUI.exe";
            // Every ~2950 ms fps = 1000 × frames / elapsed ms; 177 frames over 2960 ms gives
            // 177000 / 2960 = 59 after integer division.
            if (_stopwatch.ElapsedMilliseconds - _lastUpdateFps > 2950)
            {
                _fps = 1000L * _frames / (_stopwatch.ElapsedMilliseconds - _lastUpdateFps);
                _labelFPS.SetText(_fps + " FPS\n" + (ushort)Monogame._stopWatch.Elapsed.TotalSeconds + " sec.");
                _lastUpdateFps = _stopwatch.ElapsedMilliseconds;
                _frames = 0;
            }
            else
                _frames++;

            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }

            XNA.Controls.PinPad.Instance.Draw(GraphicInstance.SpriteBatch);

            if (XNA.Controls.ApploadingProgressBar.Instance.Visibled)
            {
                XNA.Controls.ApploadingProgressBar.Instance.Draw();
                _label.Draw(GraphicInstance.SpriteBatch);
            }
            // Runs the queued page switch on the UI thread and clears it, so each queued switch
            // runs once.
            if (_sync != null)
            {
                _sync();
                _sync = null;
            }
            // Watchdog: past 20 minutes (1,200,000 ms) it reports a bug, writes the support script
            // and reboots the system.
            if (XNA.Controls.GraphicInstance.TotalMilliseconds > (20 * 60 * 1000))
            {
                NetworkCommons.SendBug(null, true, $"Програма завантажується надто довго");
                SupportConnection.WriteScript();
                Helper.SystemCommand("reboot", null, null, false, false, null, out _);
            }
        }

        /// <summary>
        /// Creates StartUp with the progress and offline-cause callbacks; StartLoading waits for
        /// this object to exist.
        /// </summary>
        void Run()
        {
            _startUp = new StartUp(ProgressApiLoadingChange, SetOfflineCause);

            _startUp.Success += StartUp_Success;
        }

        /// <summary>
        /// Raises "ERROR" first and then stores the cause; ForNext reads _errorCause only after the
        /// countdown, by which time it is set.
        /// </summary>
        private void SetOfflineCause(string text)
        {
            Loading_Proccess("ERROR");
            _errorCause = text;
        }

        /// <summary>
        /// Blocks the caller, polling every 300 ms, until Run has created StartUp, then lets it
        /// check dictionaries.
        /// </summary>
        internal void StartLoading()
        {
            while (_startUp == null)
            {
                Thread.Sleep(300);
            }

            _startUp.AllowCheckDictionary();
        }

        /// <summary>
        /// Progress callback for the left bar, whose maximum is 21.
        /// </summary>
        private void ProgressApiLoadingChange(int level)
        {
            XNA.Controls.ApploadingProgressBar.Instance.LeftValue = level;
        }

        /// <summary>
        /// Starts the devices in order: NFC reader, POS terminal, car wash, validator, coin
        /// acceptor, coffee machine and printer. It ends in "connected" or in an offline cause; all
        /// errors are caught here.
        /// </summary>
        private void InitDevice()
        {
            try
            {
                Logs.Main.Debug("InitDevice");
                SendModemData();

                if (ApplicationConfig.Instance.NfcReaderSettings.UseNfcReader && !string.IsNullOrEmpty(ApplicationConfig.Instance.NfcReaderSettings.Name))
                {
                    if (Equipment.Instance.InitNfcReader())
                    {
                        Loading_Proccess("Виявлений NFC зчитувач банківських карток " + Equipment.Instance.NfcReader.Name);
                        ClientMQ.Instance?.Send(EventCreator.Reader, EventType.NFCInitBeingPerformed);
                    }
                    else
                        ClientMQ.Instance?.Send(EventCreator.Reader, EventType.NFCInitNotBeingPerformed);
                }


                bool success;
                string msg;
                // When the POS closing time is empty, a default "19:55" is set; the POS terminal
                // is started only if the time parses as a TimeSpan.
                if (ApplicationConfig.Instance.PosSettings.UsePosTerminal == true)
                {
                    if (string.IsNullOrEmpty(ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime))
                    {
                        ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime = "19:55";
                        TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.OtherSettings);
                    }
                    if (TimeSpan.TryParse(ApplicationConfig.Instance.PosSettings.ClosingPosEncashmentTime, out TimeSpan result))
                    {
                        Loading_Proccess("Ініціалізація pos терміналу");
                        Loading_Proccess(Commons.InitPosTerminal(out msg) ? "POS термінал ініційовано" : msg);
                        msg = string.Empty;
                    }
                    else
                        Loading_Proccess("Не вірно вказаний час закриття дня для Pos-терміналу");
                }

                // Car-wash start-up runs only when some dictionary item's Types contains one of
                // the codes 17, 18, 19 or 20.
                if (ApplicationConfig.Instance.Dictionaries.Dictionary.Items.FirstOrDefault(x => x.Types.Contains((short)17) || x.Types.Contains((short)18) || x.Types.Contains((short)19) || x.Types.Contains((short)20)) != null)
                {
                    Loading_Proccess("Ініціалізація автомийки");
                    Loading_Proccess(Commons.InitCarWashing(out msg) ? "Автомийку ініційовано" : msg);
                    msg = string.Empty;
                }

                // Left bar steps 19, 20 and 21 mark validator start, printer start and completion.
                ProgressApiLoadingChange(19);
                Loading_Proccess("Ініціалізація банкнотоприймача");
                // The validator result is kept because it later decides between "connected" and
                // the offline path.
                success = Commons.InitValidator(out msg);
                Loading_Proccess(msg);
                try
                {
                    // A missing coin settings record throws ObjectNotFoundException, which the
                    // empty catch below swallows, so the coin acceptor is skipped silently.
                    var setCoin = TotalStorage.Instance.SettingsData.Load<CoinSettings>();
                    if (setCoin.UseCoinAcceptor)
                    {
                        Loading_Proccess("Пошук монетоприймача", "Поиск монетоприемника", "Coin acceptor searching");
                        var waitHandle = new AutoResetEvent(false);
                        if (Equipment.Instance.FindMicroCoin())
                        {
                            bool success2 = true;

                            // Any coin error raised during the 2 s trial marks the acceptor as not
                            // accepting coins.
                            MicroCoinConfig.ErrorCoinEvent += (arg1, arg2) =>
                            {
                                success2 = false;
                            };

                            MicroCoinConfig.StartCoin();

                            Thread.Sleep(2000);
                            if (success2)
                            {
                                Loading_Proccess("Монетоприймач знайдений", "Монетоприемник найден", "Coin acceptor is found");
                                ClientMQ.Instance.Send(EventCreator.CoinAcceptor, EventType.CoinAcceptorFound);
                            }
                            else
                            {
                                Loading_Proccess("Монетоприймач знайдений, але не приймає монети", "Монетоприемник найден, но не принимает монеты", "Coin acceptor is found but it does not accept coins");
                                ClientMQ.Instance.Send(EventCreator.CoinAcceptor, EventType.CoinAcceptorNotAccept, "Не приймає монети");
                                // The acceptor is cleared from Equipment, so the rest of the
                                // program runs without it.
                                Equipment.Instance.CoinAcceptor = null;
                            }
                            MicroCoinConfig.StopCoin();
                        }
                        else
                        {
                            Loading_Proccess("Монетоприймач не знайдений", "Монетоприемник не найден", "Coin acceptor is not found");
                            ClientMQ.Instance.Send(EventCreator.CoinAcceptor, EventType.CoinAcceptorNotFound);
                        }

                        // Waits up to 30 s on waitHandle and logs a warning when it is not
                        // signalled in that time.
                        var msecd = 30000;

                        if (!waitHandle.WaitOne(msecd))
                            Logs.CoinAcceptor.Warning("Время поиска монетоприемника исчерпано (30 секунд)");
                    }
                }
                catch (ObjectNotFoundException) { }

                if (ApplicationConfig.Instance.OtherSettings.UseCoffee)
                {
                    Loading_Proccess("Ініціалізація кав'ярного автомату");
                    Commons.InitCoffeeCooker(out msg);
                    Loading_Proccess(msg);
                }

                ProgressApiLoadingChange(20);
                Loading_Proccess("Ініціалізація принтера");

                // The printer is initialised on its own thread with a 100 s limit. If it is still
                // running after that, the failure is reported and the background thread is left
                // to end with the program (.NET 10 has no Thread.Abort).
                var _printer = new Thread(new ThreadStart(InitPrinter)) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_95" };
                _printer.Start();
                _printer.Join(100 * 1000);
                if (_printer.IsAlive)
                {
                    Loading_Proccess("Не ініціювали принтер за таймаутом. Можливо принтер чи порт несправні");
                }
                // Without a printer, or with one lacking the BigLetters mode,
                // ApplicationConfig.Instance.Dictionaries.ClearType24() is called.
                if (Equipment.Instance.Printer == null || !Equipment.Instance.Printer.SupportedPrintModes.HasFlag(PrintMode.BigLetters))
                    ApplicationConfig.Instance.Dictionaries.ClearType24();
                Loading_Proccess("Завантаження завершене");
                ProgressApiLoadingChange(21);
                // Loading counts as connected when either the validator started or a POS terminal
                // exists; otherwise the offline cause starts the error countdown that ends on the
                // offline page.
                if (success || Equipment.Instance.PosTerminal != null)
                    Loading_Proccess("connected");
                else
                {
                    SetOfflineCause("Не ініційований валідатор і не ініційований\n(чи відсутній) POS-термінал");
                    Thread.Sleep(3000);
                }
            }
            catch (System.Threading.ThreadAbortException tbEx)
            {
                Logs.AppError.Warning(tbEx.ToShortString());
            }
            catch (Exception ex)
            {
                NetworkCommons.SendBug(ex, true);
            }
        }

        /// <summary>
        /// Loads or migrates the printer settings, checks the port, creates the printer class named
        /// in them, and tries Init up to three times. Every failure path reports incorrect settings
        /// to the message queue and to the log.
        /// </summary>
        private void InitPrinter()
        {
            try
            {
                PrinterSettings printerSettings = null;
                try
                {
                    printerSettings = Terminal.Providers.Storage.TotalStorage.Instance.SettingsData.Load<Terminal.Entities.PrinterSettings>();
                }
                catch (ObjectNotFoundException)
                {
                    try
                    {
                        // With no PrinterSettings record, it converts a PrinterSettingsForStorage
                        // record, resolves the type as
                        // "Terminal.Providers.Hardware.Printer.<Name>.<Name>", stores the result
                        // and sends the settings.
                        printerSettings = PrinterSettings.MigrateToNewType(Terminal.Providers.Storage.TotalStorage.Instance.SettingsData.Load<Terminal.Entities.PrinterSettingsForStorage>());
                        var type = Assembly.GetAssembly(typeof(Printer)).GetType("Terminal.Providers.Hardware.Printer." + printerSettings.Name + "." + printerSettings.Name);
                        if (type == null)
                        {
                            Loading_Proccess("ПОМИЛКА!!! Не вірні налаштування принтера");
                            ClientMQ.Instance.Send(EventCreator.Printer, EventType.SetIncorectSettings);
                            return;
                        }
                        Terminal.Providers.Hardware.Printer.Printer _nPrinter = (Terminal.Providers.Hardware.Printer.Printer)Activator.CreateInstance(type);
                        // A printer that supports BigLetters gets the Bitmap mode; otherwise the
                        // mode is set to all modes the printer supports.
                        printerSettings.PrintSettings.PrintMode = _nPrinter.SupportedPrintModes.HasFlag(PrintMode.BigLetters) ? PrintMode.Bitmap : _nPrinter.SupportedPrintModes;
                        Terminal.Providers.Storage.TotalStorage.Instance.SettingsData.Store(printerSettings);
                        Commons.SendSettings(false);
                    }
                    catch (ObjectNotFoundException)
                    {
                        Loading_Proccess("Нема налаштувань принтера");
                        Loading_Proccess("Не ініціювали принтер. Скористайтесь конфігуратором");
                        ClientMQ.Instance.Send(EventCreator.Printer, EventType.SetIncorectSettings);
                        return;
                    }
                }

                if (printerSettings != null)
                {
                    // An empty port, or one equal to the validator port, is rejected before any
                    // device is opened.
                    if (printerSettings.Port == Commons.ValidatorPort || string.IsNullOrEmpty(printerSettings.Port))
                    {
                        Loading_Proccess("ПОМИЛКА!!! Не вірні налаштування принтера");
                        if (printerSettings.Port == Commons.ValidatorPort)
                            Loading_Proccess("В налаштуваннях принтер і банкнотоприймач розміщені на одному порту");
                        ClientMQ.Instance.Send(EventCreator.Printer, EventType.SetIncorectSettings);
                        return;
                    }
                }

                Logs.Printer.Debug("Принтер - {0}, порт - {1}, baudrate - {2}", printerSettings.Name, printerSettings.Port, printerSettings.SpeedPort);

                // Looks the class up by simple name among the assembly's types; SingleOrDefault
                // throws on duplicate names, and the outer catch logs that as a warning.
                var type2 = Assembly.GetAssembly(typeof(Printer)).GetTypes().SingleOrDefault(x => x.Name == printerSettings.Name);
                if (type2 != null)
                {
                    Terminal.Providers.Hardware.Printer.Printer _printer = (Terminal.Providers.Hardware.Printer.Printer)Activator.CreateInstance(type2);
                    string port = printerSettings.Port;
                    // For any printer except StandardPrinter with a /dev/usb/lp port, the first
                    // lp* device under /dev/usb replaces the configured port. A missing /dev/usb
                    // aborts start-up; if the directory has no lp* device, the configured port is
                    // kept.
                    if (printerSettings.Name != "StandardPrinter" && port.Contains("/dev/usb/lp"))
                    {
                        if (System.IO.Directory.Exists("/dev/usb"))
                        {
                            var files = System.IO.Directory.GetFiles("/dev/usb", "lp*", System.IO.SearchOption.TopDirectoryOnly);
                            if (files.Length != 0)
                                port = files[0];
                        }
                        else
                        {
                            Logs.Printer.Warning(@"Принтер {0} не подключен", printerSettings.Name);
                            Loading_Proccess(@"Не ініціювали принтер. Скористайтесь конфігуратором");
                            ClientMQ.Instance.Send(EventCreator.Printer, EventType.SetIncorectSettings);
                            return;
                        }
                    }
                    _printer.UpdateSettings(printerSettings.PrintSettings);
                    // Up to three attempts; on the third failure (i == 2) it reports and returns.
                    for (byte i = 0; i < 3; i++)
                    {
                        var result = _printer.Init(port, FontSize.small, printerSettings.SpeedPort); ;
                        // A missing or low paper status still counts as started; the status value
                        // is cast to EventType and sent to the message queue.
                        if (result == PrinterStatus.Success || result == PrinterStatus.NoPaper || result == PrinterStatus.PaperNearlyFinished)
                        {
                            Equipment.Instance.Printer = _printer;
                            PrintChequeCommand.Print = Commons.PrintByCommand;
                            ClientMQ.Instance.Send(EventCreator.Printer, (EventType)result);
                            Loading_Proccess("Ініціювали принтер");
                            return;
                        }

                        if (i == 2)
                        {
                            ClientMQ.Instance.Send(EventCreator.Printer, EventType.SetIncorectSettings);
                            Loading_Proccess(@"Не ініціювали принтер. Скористайтесь конфігуратором");
                            return;
                        }
                    }
                }

                // Reached only when no class matches the configured printer name.
                ClientMQ.Instance.Send(EventCreator.Printer, EventType.SetIncorectSettings);
                Logs.Printer.Warning(@"Не инициализировали принтер. {0}", printerSettings.Name);
                Loading_Proccess(@"Не ініціювали принтер. Скористайтесь конфігуратором");
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// Asks whether to reboot because the POS terminal port was not found; the box closes
        /// itself after 10000.
        /// </summary>
        internal static void ShowMessageBoxAboutInitializationProblemPos()
        {
            XNA.Controls.MessageBox.Show(SharedElements.MessageBoxTitle, "~Система не визначила порт pos-терміналу.\n\nВиконати перезавантаження системи?", XNA.Controls.MessageBoxButtons.OKCancel,
                (byte action) =>
                {
                    // The system is rebooted only when the callback receives action 0.
                    if (action == 0)
                        Manager.Reboot();
                }, 10000);
        }
    }

}
