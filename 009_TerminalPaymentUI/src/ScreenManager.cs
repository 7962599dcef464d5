/*
 * Runs the kiosk's screen switching, drawing and one-second timer loop. ChangeScreen only stores a
 * deferred call, and Draw runs it at the end of a frame. ActivateScreenByName then checks lock,
 * validator and balance state, may redirect to OutOfService or CommunicationOffline, swaps
 * ActiveScreen, loads promo textures and reports the change over ClientMQ on a background thread.
 * Timer_Elapsed runs on its own thread from Init. It counts down Commons.CurentTime and
 * Commons.SessionTime, shows expiry dialogs, hands unfinished payments to AddToDeposite or closes
 * the basket, and on "arch" systems reboots when Draw stops advancing. Initialize must run before
 * a promo texture is loaded, because it creates TextureCreator.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Entities;
using Terminal.Engine;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.ManagerApplication;
using Terminal.Mediator;
using Terminal.Payment.UI.Panels;
using Terminal.Providers;
using Terminal.Providers.Hardware;
using Terminal.Providers.Hardware.BillValidator;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    internal static class ScreenManager {
        /// <summary>
        /// Screens keyed by page; ActivateScreenByName ignores any page not registered here, and
        /// the timer only acts on expiry once more than one screen exists.
        /// </summary>
        private static Dictionary<InterfacePage, Screen> _screens = new Dictionary<InterfacePage, Screen>();
        /// <summary>
        /// Set when the timer has already tried AddToDeposite for the active screen, so it is tried
        /// only once per screen; cleared on every screen activation.
        /// </summary>
        private static bool _deposited;
        /// <summary>
        /// True only until the first POS log deposit pass runs, so only that pass asks
        /// DepositedSendingPosLogs to check for errors.
        /// </summary>
        private static bool _checkErrorPosLogs = true;

        /// <summary>
        /// Counts Draw calls; the timer thread compares it with _lastLoopDrawing to detect a frozen
        /// render loop.
        /// </summary>
        private static uint _currentLoopDrawing;
        private static uint _lastLoopDrawing;
        /// <summary>
        /// Number of timer passes, used with modulo 120 to schedule the watchdog and thread-pool
        /// checks.
        /// </summary>
        private static uint _loopTimer;

        /// <summary>
        /// Frames seen by CalculateFPS; timing covers frames 10 through 71.
        /// </summary>
        private static uint _frames;

        /// <summary>
        /// Pending screen switch set by ChangeScreen and run at the end of Draw; a later
        /// ChangeScreen in the same frame replaces an earlier one.
        /// </summary>
        private static Action _delegateChangeScreen;

        internal static Screen ActiveScreen;

        /// <summary>
        /// Promo textures for the active page, kept parallel with _rectangles so index i of each
        /// describes one image.
        /// </summary>
        private static List<Texture2D> _textures;
        private static List<Rectangle> _rectangles;

        /// <summary>
        /// Swapped between CalculateFPS and the empty CalculateFPSMock, so measuring happens only
        /// after StartCalculatingFPS and stops once a result is computed.
        /// </summary>
        private static Action<GameTime> _calculateFPS;

        /// <summary>
        /// Screen-change events waiting to be sent; several sender threads may enqueue, and
        /// SendOnChangeScreen drains them one at a time.
        /// </summary>
        private static ConcurrentQueue<EventType> _eventTypesQueue;

        /// <summary>
        /// Count of consecutive failed Draw calls; reset to 0 after any successful draw.
        /// </summary>
        private static byte _error;
        
        static ScreenManager()
        {
            try
            {
                _textures = new List<Texture2D>();
                _rectangles = new List<Rectangle>();
                _eventTypesQueue = new ConcurrentQueue<EventType>();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        internal static bool NeedResetBasket { get; private set; }

        internal static int CountScreens => _screens.Count;

        internal static event Action TimeExpired;

        internal static TextureCreator TextureCreator { get; private set; }

        /// <summary>
        /// Throws if the page is already registered, as Dictionary.Add does for duplicate keys.
        /// </summary>
        internal static void AddScreen(InterfacePage page, Screen screen) {
            _screens.Add(page, screen);
        }

        internal static void RemoveScreen(InterfacePage page) {
            _screens[page] = null;
            _screens.Remove(page);
        }

        /// <summary>
        /// Only records the switch; it happens later on the draw thread when Draw invokes
        /// _delegateChangeScreen.
        /// </summary>
        internal static void ChangeScreen(InterfacePage page, object obj) {
            _delegateChangeScreen = () => ActivateScreenByName(page, obj);
        }

        /// <summary>
        /// Records the page, then on a background thread queues event type 601 plus the page's enum
        /// value (a page with value 3 gives 604) unless the page is MoneyBackBill, ServiceMenu or
        /// PayerLogin.
        /// </summary>
        private static void SendEventForChangeScreen(InterfacePage page) {
            InterfaceSettings.CurentPage = page;
            new Thread(() => {
                try {
                    if (page != InterfacePage.MoneyBackBill && page != InterfacePage.ServiceMenu && page != InterfacePage.PayerLogin) {
                        _eventTypesQueue.Enqueue((EventType)(601 + (int)page));
                        SendOnChangeScreen();
                    }
                }
                catch (ThreadAbortException threadAbortException) {
                    Logs.AppError.Warning(threadAbortException.ToShortString());
                }
                catch (Exception exception) {
                    Logs.AppError.Warning(exception.ToString());
                }
            }) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_131"}.Start();
        }

        /// <summary>
        /// Synchronized, so only one thread drains the queue at a time; other sender threads wait
        /// on the lock and usually find the queue already empty.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private static void SendOnChangeScreen() {
            while (!_eventTypesQueue.IsEmpty) {
                EventType eventType;
                if (_eventTypesQueue.TryDequeue(out eventType)) {
                    ClientMQ.Instance.Send(EventCreator.Dealer2, eventType, null);
                    // Spaces successive sends 1.5 seconds apart, so a burst of screen changes is
                    // reported slowly rather than all at once.
                    Thread.Sleep(1500);
                }
            }
        }

        /// <summary>
        /// Runs from Draw; clearing the delegate first means a ChangeScreen issued during this call
        /// schedules a new switch for the next frame instead of being lost.
        /// </summary>
        private static void ActivateScreenByName(InterfacePage page, object obj) {
            _delegateChangeScreen = null;
            MessageBox.CloseAll();

            // With only one screen registered, these dialogs are left alone.
            if (_screens.Count > 1) {
                if (PayerAuthorization.Instance.Visibled)
                    PayerAuthorization.Instance.Close();
                if (MbAboutChargingAmount.Instance.Visibled)
                    MbAboutChargingAmount.Instance.Close();
            }
               

            PanelTermsOfServices.Instance.Visibled = false;

            // A point locked from the portal forces OutOfService for any page except the three
            // pages that must stay reachable while locked; the redirect goes back through
            // SetCurentPage, so the requested page is dropped.
            if (ApplicationConfig.Instance != null && ApplicationConfig.Instance.Point != null &&
                ApplicationConfig.Instance.Point.Locked && page != InterfacePage.ServiceMenu &&
                page != InterfacePage.OutOfService && page != InterfacePage.CommunicationOffline) {
                var dict = new Dictionary<string, object>(1) {
                    {"privateDescription", "Сервіс призупинено командою з порталу"}
                };
                InterfaceSettings.SetCurentPage(InterfacePage.OutOfService, dict);
                return;
            }

            if (!_screens.ContainsKey(page)) return;

            if (page == InterfacePage.MainMenu) {
                MainMenuScreen.Instance.CreateAdditionalTexture?.Invoke();

                // Main menu is refused when the cassette is not in position or the validator
                // status is bad, there is no POS terminal to pay by card instead, and no open
                // basket already holds inserted bills.
                if (((Equipment.Instance.Validator != null && Equipment.Instance.Validator.GetCassetteStatus() != CasseteStatus.InPosition) || Commons.IsBadStatusValidator) &&
                    (!PaymentLogicBasket.IsOpenedBasket || PaymentLogicBasket.GetBasket().Nominals.Count == 0) &&
                    Equipment.Instance.PosTerminal == null) {
                    Logs.BillValidator.Debug("Об'єкт валідатора створений: " + (Equipment.Instance.Validator != null ? "ТАК" : "НІ"));
                    if (Equipment.Instance.Validator != null) {
                        Logs.BillValidator.Debug("Статус касети: " + Equipment.Instance.Validator.GetCassetteStatus());
                        Logs.BillValidator.Debug("Статус валідатора: " + (Commons.IsBadStatusValidator ? "проблемний" : "робочий"));
                    }
                    var dict = new Dictionary<string, object>(1) {
                        {"privateDescription", "Неполадки з валідатором"}
                    };
                    InterfaceSettings.SetCurentPage(InterfacePage.OutOfService, dict);
                    return;
                }

                // Each visit to the main menu starts a fresh payment object and kicks off the
                // background sending of deposited payments.
                PaymentProvider.CurrentPayment = new Entities.Payment();

                StartDepositionPayments(true);

                if (VerifyBalance.FinanceBlocked) {
                    InterfaceSettings.SetCurentPage(InterfacePage.CommunicationOffline, null);
                    return;
                }

                // The full-cassette check applies only when arriving from the loading screen, so a
                // cassette that fills during use does not block the menu here.
                if (Commons.LastValidatorStatus == CasseteStatus.Full && ActiveScreen is AppLoading && Equipment.Instance.PosTerminal == null) {
                    var dict = new Dictionary<string, object>(1) {
                        {"privateDescription", "Касета валідатора переповнена"}
                    };
                    InterfaceSettings.SetCurentPage(InterfacePage.OutOfService, dict);
                    return;
                }
            }
            else if (page != InterfacePage.OutOfService && page != InterfacePage.ServiceMenu && page != InterfacePage.CommunicationOffline && page != InterfacePage.MoneyBackBill) {
                // Any ordinary page restarts the page countdown at Commons.MaxTime; the listed
                // service and error pages keep the running countdown.
                Commons.CurentTime = Commons.MaxTime;
            }

            // CommunicationOffline always gets its fixed description, replacing whatever argument
            // the caller passed.
            if (page == InterfacePage.CommunicationOffline) {
                var dict = new Dictionary<string, object>(1) {
                    {"privateDescription", "Недостатній баланс дилера"}
                };
                obj = dict;
            }

            // If the screen refuses initialization, the switch stops here and the previous screen
            // stays active; the main-menu side effects above have already run.
            if (!_screens[page].Initialize(obj))  return;

            // Promos whose AfterPage matches the screen being left are shown on the way out,
            // before the page's own promo textures are cleared.
            if (ActiveScreen != null) {
                ActiveScreen.Remove(page);
                _textures.Clear();
                _rectangles.Clear();
                if (Commons.Promo != null && PaymentProvider.Item != null) {
                    var list = new List<PromoInfo>();
                    foreach (PromoInfo p in Commons.Promo) {
                        if (p.ItemId.Contains(PaymentProvider.Item.Id) && (ushort)p.AfterPage == (int)ActiveScreen.PageType)
                            list.Add(p);
                    }
                    if (list.Count > 0) Commons.ShowPromo(list);
                }
            }

            _deposited = false;
            ActiveScreen = _screens[page];

            // Loads this page's promo images and keeps each one with its rectangle at the same
            // list index; images that fail to load are skipped.
            if (Commons.Promo != null && PaymentProvider.Item != null) {
                foreach (PromoInfo promo in Commons.Promo) {
                    if (promo.ItemId.Contains(PaymentProvider.Item.Id) && promo.Page == (int)InterfaceSettings.CurentPage) {
                        Texture2D image = TextureCreator.LoadTexture(promo.Image);
                        if (image != null) {                           
                            _textures.Add(image);
                            _rectangles.Add(new Rectangle(promo.X, promo.Y, promo.Width, promo.Height));
                        }
                    }
                }
            }

            // A basket closed while on another page is reset only here, on a task, two seconds
            // after the main menu becomes active.
            if (page == InterfacePage.MainMenu && NeedResetBasket) {
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() => {
                    try {
                        Thread.CurrentThread.SetName(threadName + "/t_132");
                        Thread.Sleep(2000);
                        NeedResetBasket = false;
                        PaymentLogicBasket.ResetBasket();
                        TerminalUI.Panels.TitlePanel.Instance.BasketSessionClosed();
                        if (!PersonalPaymentLogic.IsOpenedSession) Commons.SessionTime = 0;
                    } catch (Exception e) {
                        Logs.AppError.Warning(e.ToString());
                    }
                });
            }

            // Pending billing notifications are handled on a background thread, so the draw thread
            // does not wait for them.
            if (Terminal.Providers.Processing.Galmevo.BillingProtocol.Notifications.Any()) {
                new Thread(() => {
                    try {
                        Commons.CheckNotifications();
                    } catch (Exception ex) {
                        Logs.AppError.Warning(ex.ToString());
                    }
                }){ IsBackground = true, Name = Thread.CurrentThread.Name + "/t_133"}.Start();
            }
            TerminalUI.Panels.TitlePanel.Instance.ChangeScreen(page);
            SendEventForChangeScreen(page);
        }

        /// <summary>
        /// Sets up texture loading, switches FPS measurement off, keeps AppConfig.Locale following
        /// the UI language and starts the page countdown at 1800000.
        /// </summary>
        internal static void Initialize() {
            TextureCreator = new TextureCreator("Advertisement");

            _calculateFPS = CalculateFPSMock;
            PinPad.Instance.OnAllowAccess += PinPad_OnAllowAccess;
            AppConfig.Locale = ControlUtils.DefaultLang;
            ControlUtils.OnChangeLanguage += (lang) => {
                AppConfig.Locale = lang.ToLower();
            };

            ExecuteDepositedPaymentsBasket exDBask = ExecuteDepositedPaymentsBasket.Instance;
            ExecuteDepositedPayments exDPayment = ExecuteDepositedPayments.Instance;
            
            Commons.CurentTime = 1800000;
        }

        /// <summary>
        /// A granted PIN pad access unblocks a terminal on OutOfService or CommunicationOffline
        /// pages, saves the unlocked point, then opens cassette service if the validator still has
        /// a problem, otherwise the main menu. Other pages ignore it.
        /// </summary>
        internal static void PinPad_OnAllowAccess() {
            switch (InterfaceSettings.CurentPage) {
                case InterfacePage.OutOfService:
                case InterfacePage.CommunicationOffline:
                    VerifyBalance.FinanceBlocked = false;
                    ApplicationConfig.Instance.Point.Locked = false;
                    TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.Point);
                    if (Commons.IsBadStatusValidator || (Equipment.Instance.Validator != null && Equipment.Instance.Validator.GetCassetteStatus() != CasseteStatus.InPosition))
                        InterfaceSettings.SetCurentPage(ApplicationConfig.Instance.OtherSettings.UseStrongIncass ? InterfacePage.StartMaintenanceCassette : InterfacePage.IncasseteValidator, null);
                    else InterfaceSettings.SetCurentPage(InterfacePage.MainMenu, null);
                    break;
            }
        }

        /// <summary>
        /// Starts the endless timer loop on a background thread and subscribes to basket closing;
        /// calling it twice would start two loops and subscribe twice.
        /// </summary>
        internal static void Init() {
            new Thread(() => {
                try {
                    Logs.Main.Info("Запустили таймер перехода на главную страницу");
                    Timer_Elapsed();
                }
                catch (ThreadAbortException threadAbortException) {
                    Logs.AppError.Warning(threadAbortException.ToShortString());
                }
                catch (Exception exception) {
                    Logs.AppError.Warning(exception.ToString());
                }
            }){ IsBackground = true, Name = Thread.CurrentThread.Name + "/t_134" }.Start();

            PaymentLogicBasket.BasketClosed += HandleBasketClosed;
        }

        internal static InterfacePage ResidueMenu { get; set; }
        internal static InterfacePage PreviousPage { get; set; }
        private static Stopwatch _stopwatch;

        /// <summary>
        /// Enables one FPS measurement; the next Draw calls start feeding CalculateFPS.
        /// </summary>
        internal static void StartCalculatingFPS() {
            _stopwatch = new Stopwatch();
            _calculateFPS = CalculateFPS;
        }

        /// <summary>
        /// If the basket closes on a page other than the listed ones, it sets NeedResetBasket and
        /// sends the UI to the main menu; the actual reset then waits for that screen's activation.
        /// On the listed pages it resets at once.
        /// </summary>
        private static void HandleBasketClosed() {
            BillingProtocol.DiiaId = 0;
            Commons.FundsType = null;
            if (!PersonalPaymentLogic.IsOpenedSession)
                Commons.SessionTime = 0;
            Basket.Instance.ClearPanels();
            if (InterfaceSettings.CurentPage != InterfacePage.MainMenu &&
                InterfaceSettings.CurentPage != InterfacePage.Basket &&
                InterfaceSettings.CurentPage != InterfacePage.Exit &&
                InterfaceSettings.CurentPage != InterfacePage.TerminalZenromexError &&
            InterfaceSettings.CurentPage != InterfacePage.MoneyBackBill) {
                NeedResetBasket = true;
                InterfaceSettings.SetCurentPage(InterfacePage.MainMenu, null);
            }
            else {
                NeedResetBasket = false;
                PaymentLogicBasket.ResetBasket();
                TerminalUI.Panels.TitlePanel.Instance.BasketSessionClosed();
            }
        }

        /// <summary>
        /// Times frames 10 to 71, 61 frames in all. For example, 1000 ms elapsed gives 1000 / (1000
        /// / 61) = 61 FPS, stored as a ushort. It then switches back to the mock, so this runs once
        /// per StartCalculatingFPS.
        /// </summary>
        private static void CalculateFPS(GameTime gameTime)
        {
            _frames++;
            if (_frames == 10u)
                _stopwatch.Start();

            if (_frames > 70u) {
                _stopwatch.Stop();
                _calculateFPS = CalculateFPSMock;
                try {
                    GraphicInstance.FPS = (ushort)(1000f / (_stopwatch.ElapsedMilliseconds / (_frames - 10f)));
                    if (ClientMQ.Instance != null) {
                        // Gathers screen and GPU details off the draw thread and sends them with
                        // the FPS and loading time.
                        Task.Run(() => {
                            // получаем информацию о буферезации экрана и на выходе получаем текущее разрешение
                            var resolution = "1280x1024";
                            string _;
                            Helper.SystemCommand("xrandr", null, null, true, false,
                                (sender, e) => {
                                    if (!string.IsNullOrEmpty(e.Data)) {
                                        if (e.Data.Contains(" current ")) {
                                            var delimIndex = e.Data.IndexOf("current", StringComparison.InvariantCultureIgnoreCase);
                                            // From a line like "current 1920 x 1080, maximum ..."
                                            // the split gives "current","1920","x","1080,", and
                                            // joining items 1 to 3 without the comma yields
                                            // "1920x1080". "1280x1024" remains if no such line
                                            // appears.
                                            resolution = string.Join("", e.Data.Substring(delimIndex).Split(' '), 1, 3).Replace(",", "");
                                        }
                                    }
                                }, out _, true);
                            try {
                                // инмормация о графическом процессоре
                                string vga = string.Empty;

                                Helper.SystemCommand("/bin/bash", "-c \"lspci | grep VGA\"", null, true, false, (sender, e) => {
                                    if (!string.IsNullOrEmpty(e.Data)) {
                                        // The offset 27 skips the 26-character label "VGA
                                        // compatible controller:" and the space after it; lines
                                        // without the label are appended whole.
                                        var delimIndex = e.Data.IndexOf("VGA compatible controller:", StringComparison.InvariantCultureIgnoreCase);
                                        if (delimIndex > 0)
                                            vga = vga + e.Data.Substring(delimIndex + 27) + " ";
                                        else
                                            vga = vga + e.Data + " ";
                                    }
                                }, out _, true);
                                ClientMQ.Instance.Send(EventCreator.Dealer, EventType.ResolutionAndFPS, vga + " " + resolution + " (FPS: " + GraphicInstance.FPS + "); Час завантаження: " + Commons.LoadingTime + " сек.");
                            }
                            catch (Exception ex) {
                                Logs.AppError.Warning("Не удалось получить информацию о видео карте {0}", ex.Message + Environment.NewLine + ex.StackTrace);
                            }
                        });
                    }
                }
                catch (Exception) {
                }
            }
        }

        private static void CalculateFPSMock(GameTime gameTime) {
        }

        /// <summary>
        /// The active screen gets input only when no terms panel is open and either the service
        /// menu is showing or GlobalInputWithDisplay.Update returns false.
        /// </summary>
        internal static void Update(GameTime gameTime) {
            if (ActiveScreen != null) {
                TerminalUI.Panels.TitlePanel.Instance.Update();
                Popup.Instance.ClickInControl();
                if (InterfaceSettings.CurentPage == InterfacePage.ServiceMenu || !GlobalInputWithDisplay.Update()) {
                    if (PanelTermsOfServices.Instance.Visibled)
                        PanelTermsOfServices.Instance.ClickInControl();
                    else ActiveScreen.Update(gameTime);
                }
            }
        }
   
        /// <summary>
        /// Drawing order sets the layering: background, active screen, promo images, input overlay,
        /// title, terms and authorization panels, then preloader, message boxes and popup on top.
        /// </summary>
        internal static void Draw(GameTime gameTime) {
            if (ActiveScreen != null) {
                try {                    
                    GraphicInstance.Device.Clear(Theme.Instance.BgColorBottomLayer);
                    // Everything is drawn in base coordinates and scaled to the real display by
                    // Common.Instance.ResolutionScale.
                    GraphicInstance.SpriteBatch.Begin(samplerState: null,
                                                      transformMatrix: Matrix.CreateScale(Common.Instance.ResolutionScale[0], Common.Instance.ResolutionScale[1], 1));
                    if (InterfaceSettings.CurentPage != InterfacePage.AppLoading)
                        GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, GraphicInstance.Window, LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);

                    ActiveScreen.Draw(gameTime);

                    for (int i = 0; i < _textures.Count; i++)
                        GraphicInstance.SpriteBatch.Draw(_textures[i], _rectangles[i], Color.White);

                    if (InterfaceSettings.CurentPage != InterfacePage.ServiceMenu)
                        GlobalInputWithDisplay.Draw();
                    
                    if (InterfaceSettings.CurentPage != InterfacePage.AppLoading)
                        TerminalUI.Panels.TitlePanel.Instance.Draw();

                    if (InterfaceSettings.CurentPage != InterfacePage.ServiceMenu) {
                        PanelTermsOfServices.Instance.Draw();
                        PayerAuthorization.Instance.Draw();
                    }

                    Preloader.Instance.Draw(GraphicInstance.SpriteBatch);
                    MessageBox.Draw(GraphicInstance.SpriteBatch);
                    Popup.Instance.Draw(GraphicInstance.SpriteBatch);

                    _error = 0;
                } catch (Exception ex) {
                    // Six failed frames in a row restart the application; one good frame resets
                    // the count.
                    if (++_error >= 6)
                        Manager.Restart(0);
                    Logs.AppError.Warning(ex.ToString());
                }
                finally {
                    // End runs even after a failure, so the next frame's Begin is not called on an
                    // unfinished batch.
                    GraphicInstance.SpriteBatch.End();
                }
            }

            // Counting, FPS measurement and any deferred screen switch happen even when no screen
            // is active, so the first screen can be activated from here.
            _currentLoopDrawing++;
            _calculateFPS(gameTime);
            _delegateChangeScreen?.Invoke();
        }

        /// <summary>
        /// One pass per second: the top-up sleep fills any pass shorter than 1000 ms, including
        /// passes cut short by continue, which skip the Sleep(996) below.
        /// </summary>
        private static void Timer_Elapsed()
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            while (true) {
                var worktime = stopwatch.ElapsedMilliseconds;
                if (worktime < 1000)
                    Thread.Sleep(1000 - (int)worktime);
                stopwatch.Restart();

                // The page countdown is frozen while loading and exiting; the session countdown is
                // frozen on the longer list of payment and service pages below.
                if (InterfaceSettings.CurentPage != InterfacePage.AppLoading && InterfaceSettings.CurentPage != InterfacePage.Exit)
                    Commons.CurentTime--;
                if (InterfaceSettings.CurentPage != InterfacePage.TerminalZenromexSuccess &&
                    InterfaceSettings.CurentPage != InterfacePage.TerminalZenromexError &&
                    InterfaceSettings.CurentPage != InterfacePage.RequestingPayerIdentification &&
                    InterfaceSettings.CurentPage != InterfacePage.AppLoading &&
                    InterfaceSettings.CurentPage != InterfacePage.MoneyBackBill &&
                    InterfaceSettings.CurentPage != InterfacePage.Print &&
                    InterfaceSettings.CurentPage != InterfacePage.Basket &&
                    InterfaceSettings.CurentPage != InterfacePage.SelectResidueMenu &&
                    InterfaceSettings.CurentPage != InterfacePage.Exit &&
                    InterfaceSettings.CurentPage != InterfacePage.NoPayService) {
                    Commons.SessionTime--;
                }

                // When the session ends, an open basket is handed to AddToDeposite once; if that
                // takes over, the rest of the pass is skipped, otherwise the basket is closed.
                if (Commons.SessionTime == 0 && _screens.Count > 1) {
                    if (!_deposited) {
                        if (PaymentLogicBasket.IsOpenedBasket) {
                            _deposited = true;
                            Basket.Instance.ClearPanels();
                            Questionnaire.Instance.Requests = null;
                            if (ScreenManager.AddToDeposite())
                                continue;
                            else {
                                PaymentLogicBasket.CloseBasket(false);
                            }
                        }
                        if (PersonalPaymentLogic.IsOpenedSession)
                            PersonalPaymentLogic.CloseSession();
                    }
                }

                // At 15 seconds of session left, a 15-second dialog offers more time: index 0 sets
                // the session to 40, any other choice runs Exit.
                if (Commons.SessionTime == 15 && InterfaceSettings.CurentPage != InterfacePage.TerminalZenromexSuccess &&
                    InterfaceSettings.CurentPage != InterfacePage.TerminalZenromexError &&
                    InterfaceSettings.CurentPage != InterfacePage.RequestingPayerIdentification &&
                    InterfaceSettings.CurentPage != InterfacePage.Basket &&
                    InterfaceSettings.CurentPage != InterfacePage.MoneyBackBill &&
                    InterfaceSettings.CurentPage != InterfacePage.StartMaintenanceCassette &&
                    InterfaceSettings.CurentPage != InterfacePage.OutOfService &&
                    InterfaceSettings.CurentPage != InterfacePage.CommunicationOffline) {
                    MessageBox.ShowTimeExpiring(15000, index => {
                        if (index == 0)
                            Commons.SessionTime = 40;
                        else Exit();
                    }, PaymentLogicBasket.Residue > 0);
                }
                else if (Commons.CurentTime == 15 &&
                    ((ApplicationConfig.Instance.OtherSettings.ShowMbExpiredTimeOnMoneyPages && (InterfaceSettings.CurentPage == InterfacePage.TerminalZenromexSuccess || InterfaceSettings.CurentPage == InterfacePage.TerminalZenromexError || InterfaceSettings.CurentPage == InterfacePage.RequestingPayerIdentification)) ||
                     (ApplicationConfig.Instance.OtherSettings.ShowMbExpiredTimeOnEditDetailsPages && (InterfaceSettings.CurentPage == InterfacePage.Contacts || InterfaceSettings.CurentPage == InterfacePage.AlterIdentification || InterfaceSettings.CurentPage == InterfacePage.AskForContact)))) {
                    MessageBox.ShowTimeExpiring(15000, index => {
                        if (index == 0) {
                            if (InterfaceSettings.CurentPage == InterfacePage.Contacts || InterfaceSettings.CurentPage == InterfacePage.AlterIdentification || InterfaceSettings.CurentPage == InterfacePage.AskForContact)
                                Commons.CurentTime = 60;
                            else Commons.CurentTime = 90;
                        }
                        else Commons.CurentTime = 5;
                    }, false);
                }
               
                // Page timeout: the active screen's unfinished payment is handed to AddToDeposite
                // first, and a pass that hands it over ends there.
                if (Commons.CurentTime == 0 && _screens.Count > 1) {
                    EnterData.Instance.CurrentRequisite = 0;
                    if (!_deposited) {
                        _deposited = true;
                        Questionnaire.Instance.Requests = null;
                        if (ScreenManager.AddToDeposite())
                            continue;
                    }

                    // Pushed far from zero so the timeout branch does not fire again before the
                    // next activation sets a fresh countdown.
                    Commons.CurentTime = 1999999999;

                    ControlUtils.GlobalLang = ControlUtils.DefaultLang;
                    TerminalUI.Panels.TitlePanel.Instance.ResetLang();
                    if (PaymentLogicBasket.IsOpenedBasket) {
                        PaymentLogicBasket.CloseBasket(false);
                        Basket.Instance.ClearPanels();
                    }
                    if (PersonalPaymentLogic.IsOpenedSession && InterfaceSettings.CurentPage != InterfacePage.Basket)
                        PersonalPaymentLogic.CloseSession();
                    // Returns to the main menu unless already on its root section with no history;
                    // the identifier is kept only while a confirm code exists.
                    if (InterfaceSettings.CurentPage != InterfacePage.MainMenu || MainMenuScreen.Instance.SectionID != 0 || MainMenuScreen.Instance.StoryLength > 0) {
                        MainMenuScreen.Instance.SectionID = 0;
                        if (String.IsNullOrEmpty(PersonalPaymentLogic.ConfirmCode))
                            PersonalPaymentLogic.Ident = 0;
                        InterfaceSettings.SetCurentPage(InterfacePage.MainMenu, true);
                    }
                }
                else {
                    // At 4 seconds left the input overlay closes, and TimeExpired is raised on
                    // payment pages, or on other pages outside Basket when the open basket holds
                    // bills.
                    if (Commons.CurentTime == 4) {
                        GlobalInputWithDisplay.Close();
                        if (ActiveScreen.PageType == InterfacePage.TerminalZenromexSuccess || ActiveScreen.PageType == InterfacePage.TerminalZenromexError ||
                            ActiveScreen.PageType == InterfacePage.RequestingPayerIdentification) {
                            CalcExactlyAmount.ShownCalculator = false;
                            ThrowTimeExpired();
                        }
                        else if (ActiveScreen.PageType != InterfacePage.Basket && PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                            ThrowTimeExpired();
                    }
                }

                if (InterfaceSettings.CurentPage != InterfacePage.ServiceMenu)
                    Common.Instance.DequeueClickButton();

                Thread.Sleep(996);
                _loopTimer++;
                // Watchdog on "arch" systems: at each pass where _loopTimer % 120 is 100 the draw
                // count is saved, and 20 passes later, at a multiple of 120, an unchanged count
                // means Draw stopped, so the terminal reports it and reboots.
                if (ApplicationConfig.Instance.OS.ToLower().Contains("arch")) {
                    if (_loopTimer % 120 == 0) {
                        if (_currentLoopDrawing == _lastLoopDrawing) {
                            ClientMQ.Instance.Send(EventCreator.Dealer, EventType.Frezze, "Програма не перемальовується");
                            Logs.Main.Info("Перезагружаем терминал из-за того что программа не перерисовывается");
                            Helper.SyscallSystem("reboot");
                        }
                    }
                    else
                    {
                        if (_loopTimer % 120 == 100) _lastLoopDrawing = _currentLoopDrawing;
                        // The application ping runs on every pass except the ones at a multiple of
                        // 120.
                        Manager.PingApp();
                    }
                }

                // Every 120 passes outside the service menu, fewer than 10 free worker or I/O pool
                // threads queues a restart command.
                if (InterfaceSettings.CurentPage != InterfacePage.ServiceMenu && ApplicationConfig.Instance.OS.ToLower().Contains("arch") && _loopTimer % 120 == 0) {
                    ThreadPool.GetMaxThreads(out int workerThreadsMax, out int _);
                    ThreadPool.GetAvailableThreads(out int availableWorker, out int __);
                    if (availableWorker < 10 || __ < 10) {
                        Logs.Main.Info("Max Threads - {0}, AvailableThread - {1}", workerThreadsMax, availableWorker);
                        ClientMQ.AddCommandRestart("отсутствия потоков в пуле");
                    }
                }
            }
        }

        /// <summary>
        /// Raises TimeExpired on a pool task, so handlers cannot stall the timer loop; exceptions
        /// from handlers are only logged.
        /// </summary>
        private static void ThrowTimeExpired() {
            if (TimeExpired != null) {
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() => {
                    try {
                        Thread.CurrentThread.SetName(threadName + "/t_135");
                        TimeExpired();
                    } catch (Exception e) {
                        Logs.AppError.Warning(e.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Returns true when it has taken over finishing the payment, telling the timer to skip the
        /// rest of its pass; false means there was nothing to finish on this page.
        /// </summary>
        internal static bool AddToDeposite() {
            if (ActiveScreen == null)
                return false;

            switch (InterfaceSettings.CurentPage) {
                case InterfacePage.MainMenu:
                case InterfacePage.Contacts:
                case InterfacePage.PayerLogin:
                    return DoSendPaymentWithoutResidue();
                case InterfacePage.NoPayService:
                    // With a phone number on file, paying for that number runs on a background
                    // thread and falls back to paying the basket if it fails; true is returned
                    // before the outcome is known.
                    if (SelectResidue.Instance.PhoneNumberExists()) {
                        new Thread(() => {
                            try {
                                Action<bool> action = null;
                                action = (paySuccessfull => {
                                    action = null;
                                    if (!paySuccessfull) DoSendPaymentWithoutResidue();
                                });
                                SelectResidue.Instance.PayForMyNumber(action);
                            } catch (Exception ex) {
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }){IsBackground = true, Name = Thread.CurrentThread.Name + "/t_223"}.Start();
                        return true;
                    }
                    else {
                        return DoSendPaymentWithoutResidue();
                    }
                case InterfacePage.SelectResidueMenu:
                    // Nothing paid and no open basket means nothing to finish; otherwise the
                    // basket page is opened once the basket is transferred and the payment closed,
                    // else Commons.WaitPay(11).
                    if (PaymentProvider.CurrentPayment.TotalAmount <= 0 && !PaymentLogicBasket.IsOpenedBasket)
                        return false;
                    else {
                        if (PaymentLogicBasket.IsBasketTransfered && PaymentProvider.PaymentLogic.IsPaymentClosed) {
                            if (PaymentLogicBasket.IsOpenedBasket)
                                InterfaceSettings.SetCurentPage(InterfacePage.Basket, PaymentLogicBasket.GetBasket());
                            else InterfaceSettings.SetCurentPage(InterfacePage.Basket, null);
                        }
                        else Commons.WaitPay(11);
                        return true;
                    }
                case InterfacePage.Print:
                    Questionnaire.Instance.Requests = null;
                    ToPrint();
                    return true;
                case InterfacePage.CheckResponse:
                    // Only acquiring status 20 leads on to printing.
                    if (PaymentProvider.CurrentPayment.AcquiringStatus == 20)
                    {
                        ToPrint();
                        return true;
                    }
                    else return false;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Acts only on an open basket that has payments and inserted bills, distributing the money
        /// first if that has not been done, then paying and moving on to print.
        /// </summary>
        private static bool DoSendPaymentWithoutResidue() {
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Payments.Length != 0 && PaymentLogicBasket.GetBasket().Nominals.Count > 0) {
                Basket.Instance.ClearPanels();
                if (!PaymentLogicBasket.GetBasket().IsDistributed)
                    PaymentLogicBasket.DistributeMoney(PaymentLogicBasket.GetBasket());
                Commons.PayBasket(false);
                ToPrint();
                return true;
            }
            return false;
        }

        /// <summary>
        /// With no questionnaire requests, Commons.WaitPay(16) is used; with requests, the Print
        /// page is shown instead.
        /// </summary>
        private static void ToPrint() {
            if (Questionnaire.Instance.Requests == null)
                Commons.WaitPay(16);
            else InterfaceSettings.SetCurentPage(InterfacePage.Print, null);
        }

        /// <summary>
        /// Runs only while the support connection is up; POS logs go first and only when a POS
        /// terminal exists, then the deposited-item executors are started in a fixed order.
        /// </summary>
        private static void StartDepositionPayments(bool withDepositedSendingPosLog) {
            if (SupportConnection.State == ConnectionStates.Connected) {
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() => {
                    try {
                        Thread.CurrentThread.SetName(threadName + "/t_136");
                        if (Equipment.Instance.PosTerminal != null && withDepositedSendingPosLog)
                        {
                            DepositedSending.Instance.DepositedSendingPosLogs(_checkErrorPosLogs);
                            _checkErrorPosLogs = false;
                        }

                        ExecuteDepositedPaymentsBasket.Instance.Start();
                        ExecuteDepositionIncassation.Instance.Start();
                        ExecuteDepositedPosEncashment.Instance.Start();
                        ExecuteDepositedPayments.Instance.Start();
                        ExecuteDepositionTask.Instance.Start();
                    }
                    catch (ThreadAbortException threadAbortException) {
                        Logs.AppError.Warning(threadAbortException.ToShortString());
                    }
                    catch (Exception exception) {
                        NetworkCommons.SendBug(exception, true);
                    }
                });
            }
        }

        /// <summary>
        /// Session-expiry exit: a basket holding bills is paid and sent to printing; otherwise the
        /// basket and session are closed and the main menu opens with NeedResetBasket set, so the
        /// reset happens on activation.
        /// </summary>
        private static void Exit() {
            Basket.Instance.ClearPanels();
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0) {
                PaymentsInBasket items = PaymentLogicBasket.GetBasket().Clone();
                if (!PaymentLogicBasket.GetBasket().IsDistributed)
                    PaymentLogicBasket.DistributeMoney(PaymentLogicBasket.GetBasket());
                Commons.PayBasket(false);
                ToPrint();
            }
            else {
                Thread.Sleep(1000);
                NeedResetBasket = true;
                PaymentLogicBasket.CloseBasket(false);
                PersonalPaymentLogic.CloseSession();
                InterfaceSettings.SetCurentPage(InterfacePage.MainMenu, null);
            }
        }
    }
}
