/*
 * Shows the receipt screen after a payment: it turns the finished basket or the single current
 * payment into receipt texts, shows them on screen, prints them and can email them. Initialize
 * calls CreateCheques, which fills one list of texts to show and two print queues: a forced queue
 * that is always printed and an optional queue that is printed automatically or by button. Print
 * and TryPrint drain a queue on background threads, using a flag and one pending call to avoid two
 * runs at once. Draw swaps in the cheque list filled by the timer thread, and animates an optional
 * game offer. Leaving goes through TryExit, which may first ask about closing a personal-account
 * session, and Remove, which reports an unused game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Providers;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Hardware.Printer.StandardPrinter;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Cheque = Terminal.Entities.Cheque;

namespace Terminal.Payment.UI
{
    using Payment = Terminal.Entities.Payment;
    /// <summary>
    /// Singleton screen for the receipt page. Most state is reset in Initialize, but cheque lists
    /// survive between visits until ClearCheques empties them.
    /// </summary>
    internal class PrintCheque : Screen
    {
        #region Fields

        internal static PrintCheque Instance { get; }

        /// <summary>
        /// Builds the single instance when the type is first touched. A failure is logged as fatal
        /// and rethrown, so the type initializer fails and later uses of Instance keep throwing.
        /// </summary>
        static PrintCheque()
        {
            try
            {
                Instance = new PrintCheque();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Receipt texts in display order, one per payment whose ChequesCount is not zero. They are
        /// rotated on screen and joined into the email body.
        /// </summary>
        private readonly List<string> _ticketsForShowing;
        /// <summary>
        /// Optional copies, printed by the print button or by the automatic run when
        /// PrintChequeAlways is set.
        /// </summary>
        private readonly Queue<Cheque> _ticketsForPrint;
        /// <summary>
        /// Copies that are printed even without a button press. They are filled when the item
        /// requires a cheque, or (basket path only) when PrintBasketAlways is set.
        /// </summary>
        private readonly Queue<Cheque> _ticketsForPrintForced;
        /// <summary>
        /// Payments that got receipts. They give the cheque ids for the game and tell Exit whether
        /// to wait after creation.
        /// </summary>
        private List<PaymentReduced> _allPayments;
        /// <summary>
        /// Cheque ids shown in the "you can print at any terminal" text, kept in the same order as
        /// _ticketsForShowing.
        /// </summary>
        private readonly List<string> _builderCh;
        /// <summary>
        /// Controls polled and drawn each frame. Initialize rebuilds it, and the print button is
        /// added only when printing is not automatic.
        /// </summary>
        private readonly List<Control> _controls;
        private readonly Label _labelTitle;
        private readonly Label _labelTitle1;
        private readonly Label _labelTitle2;
        private readonly Label _labelAboutPrint;
        private readonly Label _labelCheckIds;
        private readonly Label _labelQrInfo;
        private readonly ButtonZoomable _buttonPrint;
        private readonly ButtonZoomable _buttonSendEmail;
        private readonly ButtonZoomable _buttonToHome;
        /// <summary>
        /// Visible cheque list. It is swapped with _backGroundCheque so the timer thread never
        /// rebuilds the list being drawn.
        /// </summary>
        private ListBoxUniversal _cheque;
        /// <summary>
        /// Hidden cheque list that FillCheque rebuilds before the swap in Draw.
        /// </summary>
        private ListBoxUniversal _backGroundCheque;
        private readonly Rectangle _rectSourceTree;
        /// <summary>
        /// Destination pieces of the rounded cheque backdrop. Draw uses the first seven.
        /// </summary>
        private readonly Rectangle[] _rectDestCheque;
        private readonly Vector2 _vectorDestTree;
        /// <summary>
        /// Pirate centre as placed in CreateCheques. Draw repositions the pirate relative to it
        /// every frame.
        /// </summary>
        private Vector2 _posPirate;
        /// <summary>
        /// Index of the next cheque to show in rotation. It wraps to zero after the last one.
        /// </summary>
        private byte _counterCheque;
        private System.Timers.Timer _timer;
        /// <summary>
        /// Set once the client has answered the "leave personal account" question, so the question
        /// is not repeated and Remove does not close the session on its own.
        /// </summary>
        private bool _clientAnswered;
        /// <summary>
        /// Stops Print from asking the personal-account question a second time in the same visit.
        /// </summary>
        private bool _messageBoxShown;
        /// <summary>
        /// Tells ClosePersonalSession that the question came from the exit button, so closing the
        /// session must also leave the page.
        /// </summary>
        private bool _isExit;
        /// <summary>
        /// While true, Update ignores input and Draw dims the page. Exit sets it during its wait.
        /// </summary>
        private bool _disabled;
        /// <summary>
        /// True while Print is running. A second request is deferred through _printAfterRequired
        /// instead of running in parallel.
        /// </summary>
        private bool _printing;
        private readonly Button _buttonGame;
        /// <summary>
        /// Whether the game offer replaces the seasonal tree on this visit. CreateCheques decides
        /// this.
        /// </summary>
        private bool _proposeGame;
        private readonly bool _gameEnabled;
        private bool _gameUsed;
        /// <summary>
        /// One-shot swap of the two cheque lists, run at the end of the next Draw.
        /// </summary>
        private Action _actionChangeCheque;
        /// <summary>
        /// A single deferred Print call, run from Print's finally block. A newer request replaces
        /// an older one that is still waiting.
        /// </summary>
        private Action _printAfterRequired;
        private string _wishesUa;
        /// <summary>
        /// POS receipt text from the basket or payment. The email body adds it only when it is
        /// longer than 20 characters.
        /// </summary>
        private string _receiptPos;

        #endregion

        const string _textPaymentCommited = "~ПЛАТІЖ ПРИЙНЯТИЙ";
        const string _textPaymentCanceled = "~ПЛАТІЖ ВІДМІНЕНО";
        const string _textPaymentCommitedAdditional = "~Очікуйте на зарахування коштів";
        const string _textPaymentCanceledAdditional = "~Помилка списання коштів";
        /// <summary>
        /// Milliseconds from a fixed epoch to the moment cheques were created. Exit measures
        /// against it.
        /// </summary>
        double _elapsedTime;
        private GameData _gameData;
        /// <summary>
        /// Cheque ids sent to the game page and with every game-status report.
        /// </summary>
        private uint[] _chequesId;
        /// <summary>
        /// Animation start time, in GraphicInstance.TotalMilliseconds, for the bubble pulse.
        /// </summary>
        private uint _timeCounter;
        /// <summary>
        /// One pre-rendered "play" button image per interface language, created only when the game
        /// is enabled.
        /// </summary>
        private readonly Dictionary<string, Image> _gameButtons;

        /// <summary>
        /// Builds all controls once. Per-payment content is set later by Initialize and
        /// CreateCheques.
        /// </summary>
        private PrintCheque() : base(InterfacePage.PrintCheque)
        {
            _builderCh = new List<string>(10);
            _labelTitle = new Label(30, 119, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSans20);
            _labelTitle.SetText("~ДРУК КВИТАНЦІЇ");
            _labelTitle1 = new Label(37, 218, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSansBold22);
            _labelTitle2 = new Label(37, 260, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSans16);
            _labelQrInfo = new Label(512, 765, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSans13);
            _labelQrInfo.SetText("~       Відскануйте QR код для\n         отримання квитанції");
            // This list and the next have the same geometry and settings, so swapping them in Draw
            // does not move anything on screen.
            _cheque = new ListBoxUniversal(835, 218, 410, 576, 18)
            {
                BackColor = Color.Transparent,
                SeparatorColor = Color.Transparent,
                Selectable = false
            };
            _backGroundCheque = new ListBoxUniversal(835, 218, 410, 576, 18)
            {
                BackColor = Color.Transparent,
                SeparatorColor = Color.Transparent,
                Selectable = false
            };
            _rectDestCheque = ControlHelper.SpliteRect313Destination(new Rectangle(830, 213, 420, 586), 10);
            _vectorDestTree = new Vector2(30f, 340f);
            // Picks a seasonal tree image when today falls in that image's window and the atlas
            // has the region. The checks run in order, and otherwise the plain "Tree" region is
            // used.
            if ((DateTime.Now.Month == 12 && DateTime.Now.Day > 14 || DateTime.Now.Month == 1 && DateTime.Now.Day < 16) &&
                LoaderTextureFont.ExistsRectangle("ChristmasTree"))
            {
                _rectSourceTree = LoaderTextureFont.GetRectangle("ChristmasTree");
            }
            else if (DateTime.Now.Month == 8 && DateTime.Now.Day > 22 && DateTime.Now.Day < 25
                     && LoaderTextureFont.ExistsRectangle("IndependenceTree"))
            {
                _rectSourceTree = LoaderTextureFont.GetRectangle("IndependenceTree");
            }
            else if (DateTime.Now.Month == 3 && DateTime.Now.Day > 5 && DateTime.Now.Day < 9
                     && LoaderTextureFont.ExistsRectangle("SpringTree"))
            {
                _rectSourceTree = LoaderTextureFont.GetRectangle("SpringTree");
            }
            else if (DateTime.Now.Year == 2021 && DateTime.Now.Month == 5 && DateTime.Now.Day >= 1 && DateTime.Now.Day < 10
                     && LoaderTextureFont.ExistsRectangle("EasterTree"))
            {
                _rectSourceTree = LoaderTextureFont.GetRectangle("EasterTree");
            }
            else if (DateTime.Now.Month == 10 && DateTime.Now.Day > 12 && DateTime.Now.Day < 15
                     && LoaderTextureFont.ExistsRectangle("CossackTree"))
            {
                _rectSourceTree = LoaderTextureFont.GetRectangle("CossackTree");
            }
            else
            {
                _rectSourceTree = LoaderTextureFont.GetRectangle("Tree");
            }
            _controls = new List<Control>();
            _labelAboutPrint = new Label(30, 770, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSans16);
            _labelCheckIds = new Label(37, 300, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSans13);

            var homeIcon = new Image(30, 30, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("IconHome"));
            // The home button only runs TryExit. Leaving the page, and any personal-session
            // question, are handled there.
            _buttonToHome = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
            {
                Unit = nameof(PrintCheque),
                Name = "ToHome",
                Font = Fonts.OpenSansBold18,
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Menu),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Menu),
                PressedTextColor = homeIcon.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Menu),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Menu),
            };
            _buttonToHome.OnClickAsync += TryExit;
            _buttonToHome.SetText("~ЗАВЕРШИТИ ОПЕРАЦІЮ");
            _buttonToHome.SetSecondaryText("~Перехід на головну сторінку");

            int posPrint, posEMail;
            // The setting swaps the X positions of the print and email buttons, so either one can
            // take the middle slot (480).
            if (ApplicationConfig.Instance.OtherSettings.ButSendChequeOnMiddle)
            {
                posPrint = 930;
                posEMail = 480;
            }
            else
            {
                posEMail = 930;
                posPrint = 480;
            }

            var printerIcon = new Image(32, 35, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("IconPrinterSmall"));
            _buttonPrint = new ButtonZoomable(posPrint, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
            {
                Unit = nameof(PrintCheque),
                Name = "Печать",
                Font = Fonts.OpenSansBold18,
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.PrintCheque),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.PrintCheque),
                PressedTextColor = printerIcon.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.PrintCheque),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.PrintCheque)
            };
            // The print button runs the optional-queue print, not the forced one.
            _buttonPrint.OnClickAsync += delegate(Control control) { Print(); };
            _buttonPrint.SetText("~ДРУКУВАТИ");

            _buttonPrint.Controls.Add(printerIcon);

            var mailIcon = new Image(270, 33, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("IconMail"));
            _buttonSendEmail = new ButtonZoomable(posEMail, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
            {
                Unit = nameof(PrintCheque),
                Name = "Отправ. на Email",
                Font = Fonts.OpenSansBold18,
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.SendEmail),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.SendEmail),
                PressedTextColor = mailIcon.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.SendEmail),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.SendEmail)
            };
            _buttonSendEmail.OnClickAsync += StartAdditionalPanel;
            _buttonSendEmail.SetText("~ВІДПРАВИТИ НА E-MAIL");

            _ticketsForPrint = new Queue<Cheque>();
            _ticketsForShowing = new List<string>();
            _ticketsForPrintForced = new Queue<Cheque>();
            _allPayments = new List<PaymentReduced>();

            try
            {
                // The game is offered only if the game executable sits in the parent of WorkDir,
                // the point version's second dotted part is not "0", and the atlas has a "Pirate1"
                // region. If any check throws, the warning is logged and _gameEnabled keeps its
                // default of false.
                _gameEnabled = File.Exists(Directory.GetParent(ApplicationConfig.Instance.WorkDir).FullName + "/Game/SisGame.exe") &&
                               ApplicationConfig.Instance.Point.Version.Split('.')[1] != "0" &&
                               LoaderTextureFont.ExistsRectangle("Pirate1");
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }

            if (_gameEnabled)
            {
                // _gameButtons and _buttonGame exist only when the game is enabled. Every later
                // use sits behind _gameEnabled or _proposeGame.
                _gameButtons = new Dictionary<string, Image>(3);
                _buttonGame = new Button(30, 340, 388, 412, LoaderTextureFont.GetRectangle("Comix"));

                _buttonGame.Controls.Add(new Label(0, 0, Color.Transparent, Fonts.ComicSans));

                // Marks the game as used, so Remove sends no "unused" status, and opens the game
                // page with the cheque ids and the rating data.
                _buttonGame.OnClickAsync += control =>
                {
                    _gameUsed = true;
                    var settings = new Dictionary<string, object>(2)
                    {
                        {"cheques", _chequesId},
                        {"rating", _gameData}
                    };
                    InterfaceSettings.SetCurentPage(InterfacePage.GamePage, settings);
                };
            }
            else
            {
                Logs.Main.Info("Не выполнены условия для работы игры");
            }
        }

        /// <summary>
        /// Renders one "play" button texture per interface language: a rounded panel with the
        /// localized caption centered on it. If anything fails, the dictionary is emptied so the
        /// next Initialize, which checks Count == 0, tries again.
        /// </summary>
        private void CreateImages()
        {
            try
            {
                //Panel to TextureCreator
                var panel = new Panel(0, 0, 348, 80, PanelType.FullRounded, ButtonZoomableRadius.RoundedRect15)
                {
                    Color = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Forward)
                };

                foreach (string language in ControlUtils.GetAllLanguages())
                {
                    //TextureCreator
                    var textCreator = new TextureCreator(348, 80, Color.Transparent);
                    textCreator.DrawControl(panel);

                    //Text
                    string str = ControlUtils.GetTextForLangAndKey(language, "~ГРАТИ!");
                    var size = Fonts.OpenSansBold18.MeasureString(str);
                    // Centers the caption in the 348×80 canvas. For example, text measuring 200×30
                    // is drawn at ((348−200)/2, (80−30)/2) = (74, 25).
                    textCreator.DrawString(str, Fonts.OpenSansBold18, Theme.Instance.GetUsualButtonText(ButtonPurpose.Forward),
                        new Vector2((348f - size.X) / 2, (80f - size.Y) / 2));
                    _gameButtons.Add(language, new Image(20, 311, 348, 80, textCreator.GetCanvas(),
                        new Rectangle(0, 0, 348, 80)));

                    //dispose
                    textCreator.Dispose();
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Error(ex.ToString());
                _gameButtons.Clear();
            }
        }

        /// <summary>
        /// Prepares a visit: resets flags and controls, builds cheques if none are left over,
        /// decides whether to print automatically, starts the cheque rotation and sets the buttons.
        /// It always returns true.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _messageBoxShown = false;

            SharedElements.DeleteQrCodeImage();

            // Game images are built on the first visit, or again after CreateImages failed.
            if (_gameEnabled && _gameButtons.Count == 0) CreateImages();
            _gameUsed = false;

            Basket.Instance.ClearPanels();
            MainMenuScreen.Instance.SectionID = 0;
            
            BillingProtocol.DiiaId = 0;
            _cheque.Clear();
            _printing = false;
            _disabled = false;
            _clientAnswered = false;
            _isExit = false;
            // The list is rebuilt on each visit. The print button is added further down only when
            // printing is not automatic.
            _controls.Clear();
            _controls.Add(_labelTitle1);
            _controls.Add(_labelTitle2);
            _controls.Add(_labelTitle);
            _controls.Add(_labelAboutPrint);
            _controls.Add(_buttonToHome);
            _controls.Add(_buttonSendEmail);
            _controls.Add(_labelCheckIds);
            PaymentsInBasket basket = null;
            // Any parameter other than a PaymentsInBasket is ignored, and CreateCheques then falls
            // back to PaymentProvider.CurrentPayment.
            if (parameter != null && parameter is PaymentsInBasket)
            {
                Logs.Printer.Debug($"Задали значение корзины платежей для печати {parameter == null}");
                basket = (PaymentsInBasket) parameter;
            }

            // Cheques left from an earlier visit are reused, so coming back from another page does
            // not rebuild or reprint them. ClearCheques forces a rebuild.
            if (!_ticketsForShowing.Any()) CreateCheques(basket);

            if (_ticketsForShowing.Count > 0)
            {
                string cheques;
                // Shows at most three ids. With ids A, B, C and D the text becomes "A, B, C...".
                if (_builderCh.Count > 3)
                    cheques = string.Join(", ", _builderCh.ToArray(), 0, 3) + "...";
                else
                    cheques = string.Join(", ", _builderCh);

                _labelCheckIds.SetSpecialFormatter(FormatCheckIdsText);
                _labelCheckIds.SetText("~Ви можете роздрукувати квитанцію в будь-якому терміналі ТОВ ФК \"Фенікс\", вказавши\n\n" +
                                       "№ квитанції {0} і\n" +
                                       "№ терміналу {1}",
                    cheques, ApplicationConfig.Instance.Point.DisplayPointId);
            }
            

            // With no printer object, or nothing queued in either queue, the page only explains
            // that printing is impossible and gets the longer 60 value.
            if (Equipment.Instance.Printer == null || (!_ticketsForPrint.Any() && !_ticketsForPrintForced.Any()))
            {
                Commons.CurentTime = 60;

                if (Equipment.Instance.Printer == null)
                {
                    Logs.Debug.Debug("Об'єкт принтера не створений");
                    Commons.SendPrinterStatus(PrinterStatus.UnexpectedError, "при друкуванні");
                    _buttonPrint.Enabled = false;
                }
                else Logs.Debug.Debug("Квитанції для друку відсутні");

                _labelAboutPrint.Font = Fonts.OpenSans18;
                _labelAboutPrint.SetText("~Друк з технічних причин неможливий");
            }
            else
            {
                _buttonPrint.Enabled = true;

                Commons.CurentTime = 25;

                // Manual mode shows the print button for optional copies and prints forced copies
                // at once in the background.
                if (ApplicationConfig.Instance.Point.PrintChequeAlways == false)
                {
                    Logs.Debug.Debug("Кнопка друку додана для відображення");
                    _controls.Add(_buttonPrint); //если не печатаем сразу, показываем кнопку печати
                    PrintForced();
                }
                else
                {
                    Logs.Debug.Debug("Налаштований автоматичний друк всіх квитанцій");

                    // Automatic mode prints the optional queue, waits 2 s, then prints the forced
                    // queue, all on one background thread so the UI thread keeps drawing.
                    if (_ticketsForPrint.Any() || _ticketsForPrintForced.Any())
                    {
                        _labelAboutPrint.Font = Fonts.OpenSans20;
                        _labelAboutPrint.SetText("~Отримайте квитанцію");
                        var thread = new Thread(() =>
                        {
                            Print();
                            Thread.Sleep(2000);
                            PrintForced();
                        }) { Name = Thread.CurrentThread.Name + "/t_186", IsBackground = true};
                        thread.Start();
                    }
                }
            }

            // With nothing to show, this message replaces whatever the printing branch set in
            // _labelAboutPrint.
            if (_ticketsForShowing.Count == 0)
            {
                _labelAboutPrint.Font = Fonts.OpenSans20;
                _labelAboutPrint.SetText("~Платіж зареєстрований");
            }
            else
            {
                // Rotation is needed only for two or more cheques. The timer fires every 3 s on a
                // thread-pool thread.
                if (_ticketsForShowing.Count > 1)
                {
                    _timer = new System.Timers.Timer(3000);
                    _timer.Elapsed += TimerShowCheque_Elapsed;
                    _timer.Start();
                }
                _counterCheque = 0;
                ShowCheque();
            }

            // This final assignment decides whether the print and email buttons are enabled,
            // overriding the earlier settings of _buttonPrint.Enabled.
            _buttonPrint.Enabled = _buttonSendEmail.Enabled = _ticketsForShowing.Count > 0;

            return true;
        }

        /// <summary>
        /// Runs on the timer thread. Exceptions are logged here because nothing else would catch
        /// them.
        /// </summary>
        private void TimerShowCheque_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            try
            {
                ShowCheque();
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }

        /// <summary>
        /// Cleans up when the page is left. It stops the rotation timer, closes an open personal
        /// session if a question is still on screen or was never answered, closes the basket and
        /// resets the input panel.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            _timer?.Stop();
            _timer = null;
            if (PersonalPaymentLogic.IsOpenedSession && (MessageBox.ExistsAny() || _clientAnswered == false))
                PersonalPaymentLogic.CloseSession();
            PaymentLogicBasket.CloseBasket(true);
            GlobalInputWithDisplay.Reset();

            Logs.Printer.Debug($"Обнулили значение корзины платежей для печати ");

            // Reports status 2 when game data came with this payment but the game button was not
            // pressed during this visit.
            if (!_gameUsed && _gameData != null) SendGameStatus(2);
        }

        /// <summary>
        /// Polls clicks on the page controls, the cheque list and, when offered, the game button.
        /// It does nothing while _disabled is set.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (_disabled) return;

            // Page controls get clicks only when GlobalInputWithDisplay.Update returns false.
            // While it returns true, none of them are clicked.
            if(!GlobalInputWithDisplay.Update())
            {
                for (int i = 0; i < _controls.Count; i++)
                {
                    _controls[i].ClickInControl();
                }

                _cheque.ClickInControl();

                if (_proposeGame)
                {
                    _buttonGame.ClickInControl();
                }
            }
        }

        /// <summary>
        /// Draws title and navigation, then the game offer or the tree, the cheque backdrop, the
        /// controls and the cheque list. At the end it applies any pending cheque-list swap.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

            if (_proposeGame)
            {
                _buttonGame.Draw(GraphicInstance.SpriteBatch);

                // Pulses the button once per second. Zoom stays at 1 except between 600 and 900 ms
                // into each second, where it is 1 + ((t−600)/600)². For example, t = 840 gives 1 +
                // 0.4² = 1.16, and the peak is just under 1.25.
                uint ell = GraphicInstance.TotalMilliseconds - _timeCounter;
                uint elltime = ell % 1000;
                float babszoom = 1f;

                if (elltime > 600 && elltime < 900)
                {
                    babszoom = (float)(elltime - 600) / 600;
                    babszoom = 1f + babszoom * babszoom;
                }

                var imagebabl = _buttonGame.Controls[0] as Image;
                imagebabl.Zoom(babszoom);

                // Moves the pirate child up as the zoom grows: Y = centre − 40·zoom + 40 −
                // height/2. At zoom 1.16 it sits 6.4 px higher, truncated to 6 by the int cast.
                var imagepir = _buttonGame.Controls[0].Controls[0] as Image;
                if (babszoom > 1 || imagepir.GetPosition() != _posPirate)
                    imagepir.SetPosition((int)_posPirate.X - imagepir.Rect.Width / 2, (int)(_posPirate.Y - 40 * babszoom + 40) - imagepir.Rect.Height / 2);
            }
            else GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorDestTree, _rectSourceTree, Color.White);

            if (_ticketsForShowing.Count > 0)
            {
                // Draws the seven atlas slices of a radius-10 rounded rectangle that form the
                // panel behind the cheque text.
                for (byte i = 0; i < 7; i++)
                {
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestCheque[i], LoaderTextureFont.RoundedRect313Radius10[i], Theme.Instance.BgColorPanelLight);
                }
            }

            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }

            _cheque.Draw(GraphicInstance.SpriteBatch);

            if (_disabled) ControlUtils.DrawDisabledBG();

            // The swap runs here on the draw thread, after this frame's _cheque.Draw, so the new
            // list first appears on the next frame.
            _actionChangeCheque?.Invoke();
        }

        /// <summary>
        /// Starts printing the forced queue on a background thread. Nothing happens without a
        /// printer or forced copies.
        /// </summary>
        private void PrintForced()
        {
            if (Equipment.Instance.Printer == null || !_ticketsForPrintForced.Any()) return;

            new Thread(() => { try { Print(true); } catch (Exception ex) { Logs.AppError.Warning(ex.ToString()); } }) {IsBackground = true, Name = Thread.CurrentThread.Name + "/t_126"}.Start();
        }

        /// <summary>
        /// Empties all cheque lists and queues, so the next Initialize builds cheques again from
        /// its parameter.
        /// </summary>
        internal void ClearCheques()
        {
            _ticketsForPrint.Clear();
            _ticketsForPrintForced.Clear();
            _ticketsForShowing.Clear();
            _allPayments.Clear();
        }

        /// <summary>
        /// Builds the receipt texts and print queues from the basket or, without one, from
        /// PaymentProvider.CurrentPayment. It also sets the title labels and decides whether to
        /// offer the game.
        /// </summary>
        private void CreateCheques(PaymentsInBasket basket)
        {
            ClearCheques();
            
            _wishesUa = Common.Instance.GetWish();
            _builderCh.Clear();

            _gameData = BillingProtocol.GetGame();

            decimal sumVncom = 0;
            // An empty basket is polled up to 10 times at 300 ms, so this can block for up to 3 s
            // while payments are added to it.
            if (basket != null && basket.Payments.Length == 0)
            {
                for (byte attempt = 0; attempt < 10; attempt++)
                {
                    Thread.Sleep(300);
                    if (basket != null && basket.Payments.Length > 0)
                    {
                        break;
                    }
                }

                if (basket != null && basket.Payments.Length == 0)
                    Logs.Printer.Warning("Есть корзина платежей, но платежей нет в ней");
            }


            if (basket != null && basket.Payments.Length > 0)
            {
                // For the basket, the amount compared with the game threshold is the sum of its
                // inserted nominals.
                sumVncom = basket.Nominals.Sum(x => x.Nominal);
                _receiptPos = basket.Receipt;
                _allPayments = new List<PaymentReduced>(10);
                for (short i = 0; i < basket.Payments.Length; i++)
                {
                    // Payments that are not PaymentReduced are treated as PaymentsBundle, and
                    // their inner payments are added one by one.
                    if (basket.Payments[i] is PaymentReduced)
                    {
                        if ((basket.Payments[i] as PaymentReduced).ItemId == 1080)
                            (basket.Payments[i] as PaymentReduced).Time = basket.CreatedDT;

                        // Keeps a payment only if its item is in the dictionary and its amount
                        // plus commission is positive. An item-1080 payment in the last position
                        // is also dropped.
                        if ((i < basket.Payments.Length - 1 || (basket.Payments[i] as PaymentReduced).ItemId != 1080) &&
                            ApplicationConfig.Instance.Dictionaries.Dictionary.Items.SingleOrDefault(x => x.Id == (basket.Payments[i] as PaymentReduced).ItemId) != null &&
                            basket.Payments[i].PayAmount + basket.Payments[i].CommissionAmount > 0) _allPayments.Add(basket.Payments[i] as PaymentReduced);
                    }
                    else
                    {
                        var bundle = basket.Payments[i] as PaymentsBundle;
                        foreach (var paymentReduced in bundle.Payments)
                        {
                            if (paymentReduced.PayAmount + paymentReduced.CommissionAmount > 0 &&
                                ApplicationConfig.Instance.Dictionaries.Dictionary.Items.SingleOrDefault(x => x.Id == paymentReduced.ItemId) != null)
                                _allPayments.Add(paymentReduced);
                        }
                    }
                }

                for (short i = 0; i < _allPayments.Count; i++)
                {
                    // Items missing from the dictionary default to one copy. ChequesCount 0 means
                    // no copy is printed and nothing is shown.
                    byte chequesCount = 1;
                    var dictonaryItem = ApplicationConfig.Instance.Dictionaries.GetItem(_allPayments[i].ItemId);
                    if (dictonaryItem != null) chequesCount = dictonaryItem.ChequesCount;

                    // The same cheque object is queued ChequesCount times. With a count of 2 on a
                    // required item, the forced queue gets two entries for one shown text.
                    var cheque = ChequeCreator.Instance.CreateChequeForBasket(_allPayments[i], basket, basket.CreatedDT,
                        ref _wishesUa,
                        ControlUtils.DefaultLang, out string text);

                    if (Equipment.Instance.Printer != null)
                    {
                        if (dictonaryItem.PrintCheque == 1)
                        {
                            if (dictonaryItem.IsChequeRequired || ApplicationConfig.Instance.Point.PrintBasketAlways)
                            {
                                for (byte j = 0; j < chequesCount; j++)
                                {
                                    _ticketsForPrintForced.Enqueue(cheque);
                                }
                            }
                            else
                            {
                                for (byte j = 0; j < chequesCount; j++)
                                {
                                    _ticketsForPrint.Enqueue(cheque);
                                }

                                if (chequesCount == 0) Logs.Debug.Debug($"ChequesCount елемента сервісу {dictonaryItem.Id} дорівнює {dictonaryItem.ChequesCount}");
                            }
                        }
                        else Logs.Debug.Debug($"PrintCheque елемента сервісу {dictonaryItem.Id} дорівнює {dictonaryItem.PrintCheque}");
                    }
                    else Logs.Debug.Debug($"Об'єкт принтера не створений");

                    if (chequesCount != 0)
                    {
                        _builderCh.Add(_allPayments[i].ChequeId);
                        _ticketsForShowing.Add(text);
                    }
                }

                // Stamps creation time so Exit can hold the page until about 3 s after it.
                _elapsedTime = DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalMilliseconds;

                // The formatter recenters the label each time its text is set: X = (window width −
                // text width) / 2.
                _labelTitle1.SetSpecialFormatter(arg =>
                {
                    string finalText = ControlHelper.TextCentering(arg, Fonts.OpenSansBold22, out Vector2 size);
                    _labelTitle1.SetPosition((GraphicInstance.Window.Width - (int)size.X) / 2, 218);
                    return finalText;
                });
                _labelTitle1.SetText(_textPaymentCommited);

                _labelTitle2.SetSpecialFormatter(arg =>
                {
                    string finalText = ControlHelper.TextCentering(arg, _labelTitle2.Font, out Vector2 size);
                    _labelTitle2.SetPosition((GraphicInstance.Window.Width - (int)size.X) / 2, 260);
                    return finalText;
                });
                _labelTitle2.SetText(_textPaymentCommitedAdditional);
            }
            else
            {
                // Without a basket, the game threshold is compared with the amount credited plus
                // commission.
                sumVncom = PaymentProvider.CurrentPayment.AmountToCredited + PaymentProvider.CurrentPayment.CommissionAmount;

                // Acquiring status −19 shows the canceled titles. The cheques are still built from
                // the payment's bundle or the single payment below.
                if (PaymentProvider.CurrentPayment.AcquiringStatus == -19)
                {
                    _labelTitle1.SetSpecialFormatter(arg =>
                    {
                        string finalText = ControlHelper.TextCentering(arg, _labelTitle2.Font, out Vector2 size);
                        _labelTitle1.SetPosition((GraphicInstance.Window.Width - (int)size.X) / 2, 218);
                        return finalText;
                    });
                    _labelTitle1.SetText(_textPaymentCanceled);

                    _labelTitle2.SetSpecialFormatter(arg =>
                    {
                        string finalText = ControlHelper.TextCentering(arg, Fonts.OpenSans16, out Vector2 size);
                        _labelTitle2.SetPosition((GraphicInstance.Window.Width - (int)size.X) / 2, 260);
                        return finalText;
                    });
                    _labelTitle2.SetText(_textPaymentCanceledAdditional);
                }
                else
                {
                    decimal minAmount = PaymentProvider.Item.MinAmount;
                    // A non-empty "MinPayAmount" in DisplayData, parsed with the configured
                    // culture, replaces the item's minimum.
                    if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MinPayAmount")
                                                                           && string.IsNullOrEmpty(
                                                                               PaymentProvider.CurrentPayment.DisplayData[
                                                                                   "MinPayAmount"]) == false)
                        minAmount = decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["MinPayAmount"],
                            ApplicationConfig.Instance.Culture);

                    decimal totalSum = 0;
                    if (PaymentProvider.CurrentPayment.PaymentsBundle == null)
                        totalSum = PaymentProvider.CurrentPayment.AmountToCredited;
                    else
                    {
                        foreach (var payment in PaymentProvider.CurrentPayment.PaymentsBundle.Payments)
                        {
                            totalSum += payment.PayAmount;
                        }
                    }

                    // Item 1132 always shows the accepted titles. Any other item shows them only
                    // when the paid total reaches the minimum. Otherwise an insufficient-amount
                    // message is shown, and cheques are still built.
                    if (totalSum >= minAmount || PaymentProvider.Item.Id == 1132)
                    {
                        _labelTitle1.SetSpecialFormatter(arg =>
                        {
                            string finalText = ControlHelper.TextCentering(arg, Fonts.OpenSansBold22, out Vector2 size);
                            _labelTitle1.SetPosition((GraphicInstance.Window.Width - (int)size.X) / 2, 218);
                            return finalText;
                        });
                        _labelTitle1.SetText(_textPaymentCommited);

                        _labelTitle2.SetSpecialFormatter(arg =>
                        {
                            string finalText = ControlHelper.TextCentering(arg, Fonts.OpenSans16, out Vector2 size);
                            _labelTitle2.SetPosition((GraphicInstance.Window.Width - (int)size.X) / 2, 260);
                            return finalText;
                        });
                        _labelTitle2.SetText(_textPaymentCommitedAdditional);
                    }
                    else
                    {
                        _labelTitle1.SetText("");
                        _labelTitle2.SetText("~Сума, що ви внесли, недостатня для здійснення оплати.\n" +
                                              "Зверніться за консультацією в службу підтримки");
                        _labelTitle2.SetPosition(30, 200);
                    }

                    _receiptPos = PaymentProvider.CurrentPayment.Receipt;
                    // A bundled single payment is handled like the basket path, except that the
                    // basket is null, the time comes from the payment, the language is "UA" and
                    // PrintBasketAlways is not consulted.
                    if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
                    {
                        foreach (var paymentReduced in PaymentProvider.CurrentPayment.PaymentsBundle.Payments)
                        {
                            if (paymentReduced.PayAmount + paymentReduced.CommissionAmount > 0 &&
                                ApplicationConfig.Instance.Dictionaries.Dictionary.Items.SingleOrDefault(x => x.Id == paymentReduced.ItemId) != null)
                                _allPayments.Add(paymentReduced);
                        }

                        for (short i = 0; i < _allPayments.Count; i++)
                        {
                            byte chequesCount = 1;
                            var dictonaryItem = ApplicationConfig.Instance.Dictionaries.GetItem(_allPayments[i].ItemId);
                            if (dictonaryItem != null) chequesCount = dictonaryItem.ChequesCount;

                            var cheque = ChequeCreator.Instance.CreateChequeForBasket(_allPayments[i], basket, PaymentProvider.CurrentPayment.Created,
                                ref _wishesUa,
                                "UA", out string text);

                            if (Equipment.Instance.Printer != null)
                            {
                                if (dictonaryItem.PrintCheque == 1)
                                {
                                    if (dictonaryItem.IsChequeRequired)
                                    {
                                        for (byte j = 0; j < chequesCount; j++)
                                        {
                                            _ticketsForPrintForced.Enqueue(cheque);
                                        }
                                    }
                                    else
                                    {
                                        for (byte j = 0; j < chequesCount; j++)
                                        {
                                            _ticketsForPrint.Enqueue(cheque);
                                        }

                                        if (chequesCount == 0) Logs.Debug.Debug($"ChequesCount елемента сервісу {dictonaryItem.Id} дорівнює {dictonaryItem.ChequesCount}");
                                    }
                                }
                                else Logs.Debug.Debug($"PrintCheque елемента сервісу {dictonaryItem.Id} дорівнює {dictonaryItem.PrintCheque}");
                            }
                            else Logs.Debug.Debug($"Об'єкт принтера не створений");

                            if (chequesCount != 0)
                            {
                                _builderCh.Add(_allPayments[i].ChequeId);
                                _ticketsForShowing.Add(text);
                            }
                        }

                        _elapsedTime = DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalMilliseconds;
                    }
                    else
                    {
                        CreateFromOnePayment(PaymentProvider.CurrentPayment);
                    }
                }
            }
            //transfer all payments to a single array to work with game
            _chequesId = _allPayments.Count > 0 ? _allPayments.Select(x => Convert.ToUInt32(x.ChequeId)).ToArray() : new uint[] { Convert.ToUInt32(PaymentProvider.CurrentPayment.Cheque) };

            // The game is proposed only if game data has a condition whose FundsAmountMore does
            // not exceed the paid sum, the frame rate is above 40 and a button image exists for
            // the current language. If the game is disabled, or the condition is met but FPS or
            // the image falls short, status 4 is reported.
            if (_gameEnabled)
            {
                //there are conditions for the game and these conditions have been met
                if (_gameData != null && _gameData.Condition != null && _gameData.Condition.FundsAmountMore <= sumVncom)
                {
                    if (GraphicInstance.FPS > 40 && _gameButtons.ContainsKey(ControlUtils.GlobalLang)) _proposeGame = true;
                    else
                    {
                        _proposeGame = false;
                        SendGameStatus(4);
                    }
                }
                else _proposeGame = false;
            }
            else
            {
                SendGameStatus(4);
            }

            if (_proposeGame) //если активируем игру, формируем контролы
            {
                // rnd.Next(100) returns 0–99, and integer division by 25 maps it to 0–3. For
                // example, 60 / 25 = 2 selects the flipped Pirate2.
                var rnd = new Random(30);
                int num = rnd.Next(100) / 25;

                var babl = new Label(28, 20, Color.Black, Fonts.OpenSansSemiBold20);
                babl.SetText("ЗІГРАЄМО?");
                var babimage = new Image(120, -280, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("Babl"));
                babimage.Controls.Add(babl);
                Image pirimage;

                switch (num)
                {
                    case 0:
                        pirimage = new Image(192, -166, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("Pirate1")) { SpriteEffects = Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally };
                        break;
                    case 1:
                        pirimage = new Image(192, -166, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("Pirate1"));
                        break;
                    case 2:
                        pirimage = new Image(204, -177, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("Pirate2")) { SpriteEffects = Microsoft.Xna.Framework.Graphics.SpriteEffects.FlipHorizontally };
                        break;
                    default:
                        pirimage = new Image(204, -177, textureAtlas: LoaderTextureFont.Atlas, rect: LoaderTextureFont.GetRectangle("Pirate2"));
                        break;
                }

                // The per-language image is cloned, so the pirate and bubble are attached to the
                // copy and the cached image stays clean for later visits.
                _buttonGame.Controls.Clear();
                _buttonGame.Controls.Add(_gameButtons[ControlUtils.GlobalLang].Clone());
                _buttonGame.Controls[0].Controls.Clear();
                _buttonGame.Controls[0].Controls.Add(pirimage);
                _buttonGame.Controls[0].Controls.Add(babimage);
                // Records where the pirate was placed and when the animation starts, before Draw
                // begins moving it.
                _posPirate = pirimage.GetPosition();
                _timeCounter = GraphicInstance.TotalMilliseconds;
            }
        }

        /// <summary>
        /// Builds the receipt for a single non-bundled payment. A payment whose item is missing
        /// from the dictionary gets one shown text but is never queued for printing.
        /// </summary>
        private void CreateFromOnePayment(Payment payment)
        {
            var dictonaryItem = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
            byte chequesCount = 1;
            if (dictonaryItem != null) chequesCount = dictonaryItem.ChequesCount;

            var cheque = ChequeCreator.Instance.CreateChequeOrdinary(payment,
                ref _wishesUa,
                "UA", out string text);

            if (Equipment.Instance.Printer != null)
            {
                if (dictonaryItem != null && dictonaryItem.PrintCheque == 1)
                {
                    if (dictonaryItem.IsChequeRequired)
                    {
                        for (byte j = 0; j < chequesCount; j++)
                        {
                            _ticketsForPrintForced.Enqueue(cheque);
                        }
                    }
                    else
                    {
                        for (byte j = 0; j < chequesCount; j++)
                        {
                            _ticketsForPrint.Enqueue(cheque);
                        }

                        if (chequesCount == 0) Logs.Debug.Debug($"ChequesCount елемента сервісу {dictonaryItem.Id} дорівнює {dictonaryItem.ChequesCount}");
                    }
                }
                else Logs.Debug.Debug($"PrintCheque елемента сервісу {dictonaryItem?.Id} дорівнює {dictonaryItem?.PrintCheque}");
            }
            else Logs.Debug.Debug($"Об'єкт принтера не створений");

            if (chequesCount != 0)
            {
                _builderCh.Add(payment.Cheque);
                _ticketsForShowing.Add(text);
            }

            // Adds the payment in reduced form so _chequesId and the wait in Exit treat it like
            // basket payments.
            _allPayments.Add(PaymentReduced.ConvertFromPayment(payment));
        }

        /// <summary>
        /// Handles the home button. With an open personal session that has not been answered yet,
        /// it asks first: answer 0 closes the session, which then exits because _isExit is set, and
        /// any other answer exits directly.
        /// </summary>
        private void TryExit(Control control)
        {
            _isExit = true;
            if (PersonalPaymentLogic.IsOpenedSession && _clientAnswered == false)
            {
                MessageBox.Show(SharedElements.MessageBoxTitle, "~Вийти з особистого кабінету?",
                    MessageBoxButtons.YesNo,
                    index =>
                    {
                        _clientAnswered = true;
                        if (index == 0)
                            ClosePersonalSession();
                        else
                            Exit();
                    });
                Commons.CurentTime = 15;
            }
            else
                Exit();
        }

        /// <summary>
        /// Prints cheques from the queue until it is empty or a status other than IsReady,
        /// WaitSideLoading or NoSerial comes back. An empty queue returns IsReady.
        /// </summary>
        private static PrinterStatus TryPrint(Queue<Cheque> tickets)
        {
            PrinterStatus status = PrinterStatus.IsReady;
            while (tickets.Any())
            {
                Cheque cheque = null;
                try
                {
                    cheque = tickets.Dequeue();
                    status = Equipment.Instance.Printer.PrintReceipt(cheque);
                    if (status != PrinterStatus.IsReady &&
                        status != PrinterStatus.WaitSideLoading &&
                        status != PrinterStatus.NoSerial)
                    {
                        Logs.Printer.Warning("Прерываем печать квитанций по причине неудовлетворительного статуса печати");
                        // The failed cheque goes to the tail, so with queue [A, B, C] and A
                        // failing, the retry order becomes B, C, A.
                        tickets.Enqueue(cheque);
                        break;
                    }

                    // Each printed cheque sets the page's timeout value back to 25 while the page
                    // is still shown.
                    if (InterfaceSettings.CurentPage == InterfacePage.PrintCheque) Commons.CurentTime = 25;
                }
                catch (Exception ex)
                {
                    NetworkCommons.SendBug(ex);
                    // A cheque whose print threw is kept and the run stops as on a failed status,
                    // so the printer is re-initialised and the cheque printed again.
                    tickets.Enqueue(cheque);
                    status = PrinterStatus.PrintError;
                    break;
                }
            }

            return status;
        }

        /// <summary>
        /// Prints the forced or optional queue. After a failed status it re-initialises the printer
        /// and retries once, reports the outcome, and then sets the timeout or asks about the
        /// personal session. Calls made while a print runs are deferred, not dropped.
        /// </summary>
        private void Print(bool forced = false)
        {
            if (Equipment.Instance.Printer == null) return;

            // Only the latest request is kept. If a forced request and then an optional one arrive
            // during a print, only the optional one runs afterwards.
            if (_printing)
            {
                _printAfterRequired = () =>
                {
                    _printAfterRequired = null;
                    Print(forced);
                };

                return;
            }

            _printing = true;

            try
            {
                if (InterfaceSettings.CurentPage == InterfacePage.PrintCheque)
                {
                    if (!forced)
                    {
                        _buttonPrint.Enabled = false;
                    }

                    if (Equipment.Instance.Printer == null)
                    {
                        _buttonToHome.Enabled = true;
                        return;
                    }

                    // The home button is locked while printing so the page is not left mid-print.
                    // The finally block does not unlock it, so it becomes enabled again only at
                    // the end of the page branch below.
                    if ((Equipment.Instance.Printer is StandardPrinter || _ticketsForPrint.Count > 0))
                    {
                        _buttonToHome.Enabled = false;
                    }
                }

                PrinterStatus status;
                if (forced)
                {
                    status = TryPrint(_ticketsForPrintForced);
                }
                else
                {
                    // An optional print with an empty queue returns right away. The finally block
                    // still clears _printing and runs any deferred call.
                    if (!_ticketsForPrint.Any())
                    {
                        Logs.Printer.Info("Нет необязательных квитанций для печати");
                        return;
                    }

                    status = TryPrint(_ticketsForPrint);
                }

                Logs.Printer.Info($"Состояние принтера {status}");

                Thread.Sleep(100);
                switch (status)
                {
                    case PrinterStatus.IsReady:
                    case PrinterStatus.WaitSideLoading:
                    case PrinterStatus.NoSerial:

                        Commons.SendPrinterStatus(status, "при друкуванні");
                        break;
                    default:
                        // After a failed run, the same queue, which still holds the failed cheque,
                        // is retried once on a re-initialised printer. A status with no named case
                        // is cast directly to EventType for the message.
                        bool init = Commons.InitPrinter();
                        if (init)
                        {
                            var tickets = forced ? _ticketsForPrintForced : _ticketsForPrint;
                            status = TryPrint(tickets);
                            switch (status)
                            {
                                case PrinterStatus.IsReady:
                                    ClientMQ.Instance.Send(EventCreator.Application, EventType.Printer_ReadyToPrint, null);
                                    break;
                                case PrinterStatus.WaitSideLoading:
                                    ClientMQ.Instance.Send(EventCreator.Printer, EventType.Printer_NoPaper, null);
                                    break;
                                case PrinterStatus.NoSerial:
                                    ClientMQ.Instance.Send(EventCreator.Printer, EventType.Printer_NoSerial, "при друкуванні");
                                    break;
                                default:
                                    ClientMQ.Instance.Send(EventCreator.Printer, (EventType)status, "помилка при друкуванні чека");
                                    break;
                            }

                            Commons.SendPrinterStatus(status, "при друкуванні");
                        }
                        else
                        {
                            Commons.SendPrinterStatus(status, "принтер не ініціювався перед друком");
                        }

                        break;
                }

                if (InterfaceSettings.CurentPage == InterfacePage.PrintCheque)
                {
                    // The personal-session question is shown at most once per visit from here. Its
                    // answer only closes the session and does not leave the page.
                    if (PersonalPaymentLogic.IsOpenedSession && _messageBoxShown == false && _clientAnswered == false)
                    {
                        _messageBoxShown = true;
                        MessageBox.Show(SharedElements.MessageBoxTitle, "~Вийти з особистого кабінету?",
                            MessageBoxButtons.YesNo,
                            index =>
                            {
                                _clientAnswered = true;
                                if (index == 0)
                                    ClosePersonalSession();
                            });
                        Commons.CurentTime = 15;
                    }
                    else
                    {
                        // Inside this branch the page check always holds, so a successful print
                        // sets 6 and any other status sets 60.
                        if (status == PrinterStatus.IsReady || status == PrinterStatus.NoSerial)
                            Commons.CurentTime = InterfaceSettings.CurentPage == InterfacePage.PrintCheque ? 6 : 60;
                        else
                            Commons.CurentTime = 60;
                    }

                    _buttonToHome.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
            finally
            {
                // Clearing the flag before running the deferred call lets that call start a real
                // print instead of deferring itself again.
                _printing = false;
                _printAfterRequired?.Invoke();
            }
        }

        /// <summary>
        /// Shows the next cheque in rotation. A single cheque is always index 0, and with three
        /// cheques the order is 0, 1, 2, 0 and so on.
        /// </summary>
        private void ShowCheque()
        {
            if (_ticketsForShowing.Count == 0)
            {
                return;
            }

            if (_ticketsForShowing.Count == 1)
            {
                FillCheque(0);
                return;
            }

            FillCheque(_counterCheque);
            if (++_counterCheque == _ticketsForShowing.Count) _counterCheque = 0;
        }
        /// <summary>
        /// Rebuilds the hidden list with one label per line of the chosen text, then schedules the
        /// swap that Draw performs.
        /// </summary>
        private void FillCheque(int index)
        {
            string[] lines = _ticketsForShowing[index].Split(new char[] { '\n' });
            _backGroundCheque.Clear();
            for (ushort i = 0; i < lines.Length; i++)
            {
                Label label = new Label(0, -1, Color.Black, Fonts.OpenSans10);
                label.SetText(lines[i]);
                _backGroundCheque.Add(label);
            }
            _backGroundCheque.SetUpScroll();
            // The swap action first clears itself, so each fill causes exactly one swap.
            _actionChangeCheque = () => { _actionChangeCheque = null; var shown = _cheque; _cheque = _backGroundCheque; _backGroundCheque = shown; };
        }
        /// <summary>
        /// Активирует панель с полной клавиатурой для ввода ел. почты клиентом
        /// </summary>
        private void StartAdditionalPanel(Control control)
        {
            // The field is prefilled with the session's email, the input is limited to 255
            // characters, and the entered value goes to SendToMail.
            GlobalInputWithDisplay.ActivateFullKeyboard(SendToMail, PersonalPaymentLogic.Email, null, "~ел. пошта",
                InputType.Email, TypingStyles.None, InputLang.Eng, maxLength: 255);
        }
        /// <summary>
        /// Бинд на нижнюю панель с полной клавиатурой.
        /// </summary>
        /// <param name="obj">е-почта получателя</param>
        private void SendToMail(object obj)
        {
            // Sends all shown receipts to the address. It shows a confirmation with the address in
            // place of {0}, may link the address to the personal account, and asks about the
            // personal session if the client has not answered yet.
            Commons.CurentTime = 15;
            string address = (string)obj;
            Logs.Main.Info("Отправляем чек на e-mail");
            GlobalInputWithDisplay.Close();
            // The email subject is the receipt caption in the current interface language.
            string cheque = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, "~КВИТАНЦІЯ");
            MessageBox.Show(SharedElements.MessageBoxTitle,
            "~Квитанція відправлена на\n{0}", MessageBoxButtons.Ok,
            (index) =>
            {
                // After the confirmation, an unanswered open session triggers the exit question.
                // Otherwise the shorter 6 value is set.
                if (PersonalPaymentLogic.IsOpenedSession && _clientAnswered == false)
                {
                    MessageBox.Show(SharedElements.MessageBoxTitle, "~Вийти з особистого кабінету?",
                    MessageBoxButtons.YesNo,
                        index2 =>
                        {
                            _clientAnswered = true;
                            if (index2 == 0)
                                ClosePersonalSession();
                        });
                    Commons.CurentTime = 15;
                }
                else Commons.CurentTime = 6;
            }, 10_000,
            address);

            // Формируем тело письма для отправки
            var message = new StringBuilder(5000);
            // The body joins every shown receipt with a blank line between them. A POS receipt
            // longer than 20 characters is added after them.
            message.Append(string.Join(Environment.NewLine + Environment.NewLine, _ticketsForShowing.ToArray()));

            if (!string.IsNullOrEmpty(_receiptPos) && _receiptPos.Length > 20)
                message.Append(Environment.NewLine + Environment.NewLine + _receiptPos);

            message.Append(Environment.NewLine + Environment.NewLine);
            DepositedSending.Instance.SendEmail(address, cheque, message.ToString());

            ClientMQ.Instance.Send(EventCreator.Application, EventType.Printer_ChequeToEmail, null);

            // The address is linked to the personal account in the background when the client is
            // identified or has a session, and the address differs from the stored one.
            if ((PersonalPaymentLogic.Ident != 0 || PersonalPaymentLogic.IsOpenedSession) &&
                (PersonalPaymentLogic.Email == null || PersonalPaymentLogic.Email != address))
            {
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_127");
                        DepositedSending.Instance.SettingPersonToPersonalCab(address, PersonalPaymentLogic.Ident);
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                });
            }
            
            // Blocks the calling thread for 11 s, just past the 10_000 passed to MessageBox.Show,
            // before checking once more whether the session question is still unanswered.
            Thread.Sleep(11_000);

            if (PersonalPaymentLogic.IsOpenedSession && _clientAnswered == false)
            {
                MessageBox.Show(SharedElements.MessageBoxTitle, "~Вийти з особистого кабінету?",
                    MessageBoxButtons.YesNo,
                    index =>
                    {
                        _clientAnswered = true;
                        if (index == 0)
                            ClosePersonalSession();
                    });
            }
        }

        /// <summary>
        /// Closes the personal session. It leaves the page only when the question came from the
        /// exit button, and otherwise sets the value to 10 and stays.
        /// </summary>
        private void ClosePersonalSession()
        {
            PersonalPaymentLogic.CloseSession();
            if (_isExit) 
                Exit();
            else
                Commons.CurentTime = 10;
        }

        /// <summary>
        /// Goes to the main menu, but first keeps a preloader up until about 3 s have passed since
        /// cheques were created. For example, after 1200 ms it sleeps 1800 ms, with input blocked
        /// by _disabled.
        /// </summary>
        private void Exit()
        {
            if (_allPayments.Count > 0)
            {
                double elapse = DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalMilliseconds - _elapsedTime;
                // Math.Abs also covers a negative difference, so the sleep is always non-negative.
                if (Math.Abs(elapse) <= 3_000)
                {
                    Preloader.Instance.Show();
                    _disabled = true;
                    Thread.Sleep((int) Math.Abs(3_000 - elapse));
                    Preloader.Instance.Close(false);
                }
            }

            InterfaceSettings.SetCurentPage(InterfacePage.MainMenuScreen, true);
        }

        /// <summary>
        /// Reports a game status on a background thread. It tries up to 3 times and stops at the
        /// first Fiscalized answer. If none comes, the call is stored as a deposition task and
        /// queued to run again later.
        /// </summary>
        private void SendGameStatus(int status)
        {
            new Thread(() =>
            {
                try
                {
                    var protocol = new BillingProtocol();
                    for (byte i = 0; i < 3; i++)
                    {
                        var gameResultResponce = protocol.SendGameResult(_chequesId, status, 0, 0, null);
                        var paymentStatus = (PaymentStatus) gameResultResponce.Result;

                        if (paymentStatus == PaymentStatus.Fiscalized) return;
                    }

                    // The stored task holds the same arguments as the direct call, so later
                    // execution sends the same cheque ids and status.
                    var task = DepositionTask.CreateObject<DepositedSending>(DepositedSending.Instance, "DepositedSendingGameResult",
                        new object[] { _chequesId, status, 0, 0, null }, TaskType.FreeTypeMethod, string.Empty);
                    TotalStorage.Instance.TaskData.Store(task);
                    ExecuteDepositionTask.Instance.Enqueue(task);
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }) {IsBackground = true, Name = Thread.CurrentThread.Name + "/t_128"}.Start();
        }

        /// <summary>
        /// Wraps the cheque-id text into a left-aligned block 300 wide, then centers it
        /// horizontally at Y = 300.
        /// </summary>
        private string FormatCheckIdsText(string arg)
        {
            string finalText = ControlHelper.TextCentering(ControlHelper.TextBlockLeftAlign(arg, 300, _labelCheckIds.Font), _labelCheckIds.Font, out Vector2 size);
            _labelCheckIds.SetPosition((int)(GraphicInstance.Window.Width - size.X) / 2, 300);

            return finalText;
        }
    }
}
