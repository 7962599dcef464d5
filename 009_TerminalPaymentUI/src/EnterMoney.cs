/*
 * Runs the cash-entry step of a single payment. Initialize rebuilds the screen from the current
 * payment and item each time the page opens, Update and Draw run on every frame, and Remove tears
 * down the timer hook and stops the validator. The single Instance subscribes once to
 * bill-validator and coin-acceptor events. Its DefinedBanknote, ReceiveMoney and RejectMoney
 * handlers route each note by the current page, so they also serve the basket, exact-amount and
 * LoadingFinis pages. On this page DefinedBanknote decides whether a note is kept and ReceiveMoney
 * credits it. Pay then either completes an ordinary payment or, when the credited sum passes the
 * maximum, turns the excess into a basket residue.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Providers;
using Terminal.Providers.Hardware;
using Terminal.Providers.Hardware.BillValidator.ID003;
using Terminal.Providers.Hardware.BillValidator.VirtualValidator;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Payment.UI.Panels;
using XNA.Controls;
using XNA.Themes;
using static Terminal.Entities.Extentions;
using static XNA.Controls.Fonts;
using Color = Microsoft.Xna.Framework.Color;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Экран внесения денег, для платежа
    /// </summary>
    internal class EnterMoney : Screen
    {
        #region Fields & ctor
        /// <summary>
        /// Three labels on the totals panel: index 0 holds the captions, 1 the three amounts, 2 the
        /// currency units; OnChangeLanguage keeps 1 and 2 aligned to the right edge of the one
        /// before.
        /// </summary>
        private readonly Label[] _labelsAmount;
        /// <summary>
        /// Controls rebuilt by every Initialize; Update forwards clicks to them and Draw paints
        /// them in list order, so later entries are drawn on top.
        /// </summary>
        private readonly List<Control> _controls;
        private readonly Rectangle _rectSourceValidator;
        private readonly Button _butAssistance;
        private readonly Rectangle _rectSourceNote;
        /// <summary>
        /// Destination pieces of the rounded frame drawn behind the validator picture; Draw paints
        /// the first seven with matching source pieces from the atlas.
        /// </summary>
        private readonly Rectangle[] _rectValidatorDest;
        private readonly Vector2 _vectorValidator;
        private readonly Vector2 _vectorNote;
        private readonly Panel _panelTotal;
        private readonly ButtonZoomable _buttonToPay;
        private readonly ButtonZoomable _buttonToHome;
        private readonly ButtonZoomable _buttonExactAmt;
        private readonly ButtonZoomable _buttonPos;
        private readonly ButtonZoomable _buttonAddToBasket;
        /// <summary>
        /// Client info list box built by SharedElements.CreateInfoAboutClient; it may be null, and
        /// Remove disposes it and sets it back to null.
        /// </summary>
        private ListBoxTexture _listBoxTexture;
        /// <summary>
        /// True when all three item logo textures loaded; Draw then paints them, otherwise it
        /// paints the NoLogo atlas region at the first logo slot.
        /// </summary>
        private bool _isImg;
        private Rectangle _noLogo;
        private Texture2D _textureItem1;
        private Texture2D _textureItem2;
        private Texture2D _textureItem3;
        private Button _buttonInstruction;
        private ButtonZoomable _buttonEMoney;
        private ButtonZoomable _buttonDiia;
        private Panel _panelPermanentFee;
        private QrPanel _qrPanel;

        /// <summary>
        /// Limits read from SharedElements.CreateInfoAboutMinMaxAmount in Initialize; a successful
        /// Diia check can widen them and ChangeSummAfterDiia reads them again.
        /// </summary>
        private decimal _minAmount;
        private decimal _maxAmount;
        /// <summary>
        /// Cash that must be inserted so the credited amount reaches _maxAmount, found by reverse
        /// commission; the over-limit message uses it to show how much may still go in.
        /// </summary>
        private decimal _maxAmountToEnter;
        /// <summary>
        /// Debounce for the virtual-validator numpad keys: set after a key emulates a note, cleared
        /// in Update only once no key at all is held.
        /// </summary>
        private bool _keyPressed;
        /// <summary>
        /// Set after the first credited note on this page; the screen timeout then pays the payment
        /// instead of dropping it.
        /// </summary>
        private bool _moneyPaid_in;
        /// <summary>
        /// Set when the user picks the second button of the over-limit message; DefinedBanknote
        /// then accepts notes past _maxAmount so the excess becomes residue. Reset by Initialize.
        /// </summary>
        private bool _userAgreeForResidue;
        /// <summary>
        /// Work queued for the next Draw call, which runs it once and clears it.
        /// </summary>
        private Action _actionCreateTextureBox;
        /// <summary>
        /// Dialog for additional accounts opened after a successful Diia check; while visible it
        /// receives clicks in place of the screen.
        /// </summary>
        private AttachmentPaymentsDialog _attachments;
        private DiiaStatus _diiaStatus;
        private Image _qrCode;

        internal static EnterMoney Instance { get; }

        /// <summary>
        /// True while ReceiveMoney is processing a note; DefinedBanknote and AddToBasket refuse to
        /// act while it is set.
        /// </summary>
        internal bool NoteAccepting { get; set; }

        /// <summary>
        /// Builds the single instance on first use of the type. A failure is logged as fatal and
        /// rethrown, so the type fails to initialize and every later access to it throws.
        /// </summary>
        static EnterMoney()
        {
            try
            {
                Instance = new EnterMoney();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// Builds the fixed controls once; the event subscriptions at the end are made only here
        /// and stay for the life of the process, so later pages see the same handlers.
        /// </summary>
        private EnterMoney() : base(InterfacePage.EnterMoney)
        {
            _rectValidatorDest = ControlHelper.SpliteRect313Destination(new Rectangle(935, 493, 310, 100), 20);
            _rectSourceValidator = LoaderTextureFont.GetRectangle(LoaderTextureFontElements.ValidatorAcceptor);
            _rectSourceNote = LoaderTextureFont.GetRectangle(LoaderTextureFontElements.Note);
            _vectorValidator = new Vector2(955, 533);
            _vectorNote = new Vector2(964, 545);
            _controls = new List<Control>();

            SpriteFont font = OpenSansSemiBold16;
            // Width of two spaces in the caption font, used as the gap between the label columns.
            int spacing = (int)font.MeasureString("  ").X;
            _labelsAmount = new Label[3];
            _labelsAmount[0] = new Label(25, 15, Theme.Instance.GetLabelColor(LabelPurpose.CounterTitle), font);
            // Each caption takes three lines with blank lines between them, so the amounts label
            // with the same pattern lines up row by row.
            _labelsAmount[0].SetText("~Внесена сума:\n\nДо зарахуван.:\n\nКомісія:");
            _labelsAmount[1] = new Label(spacing + _labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width, 15, Theme.Instance.GetLabelColor(LabelPurpose.CounterBig), OpenSansBold16);
            _labelsAmount[1].SetText($"{0}\n\n{0}\n\n{0}");
            _labelsAmount[2] = new Label(280, 15, Theme.Instance.GetLabelColor(LabelPurpose.CounterTitle), font);
            _labelsAmount[2].SetText("~грн.\n\nгрн.\n\nгрн.");

            _panelTotal = new Panel(560, 493, 345, 320, PanelType.Solid, ButtonZoomableRadius.RoundedRect15)
            {
                Color = new Color(0, 0, 0, 100)
            };
            _panelTotal.Controls.Add(_labelsAmount[0]);
            _panelTotal.Controls.Add(_labelsAmount[1]);
            _panelTotal.Controls.Add(_labelsAmount[2]);

            Image arrowDownGreen = SharedElements.Arrow;
            arrowDownGreen.SetPosition(30, 30);
            arrowDownGreen.Angle = 270f;
            arrowDownGreen.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.RedBig);

            _buttonToHome = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.RedBig),
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.RedBig),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.RedBig),
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.RedBig),
                Font = OpenSansBold18,
                Unit = "EnterMoney",
                Name = "Back"
            };
            _buttonToHome.Controls.Add(arrowDownGreen);
            // Set on every action button here; the setting belongs to ButtonZoomable and its
            // effect is not visible in this class.
            _buttonToHome.HoldTimeBeforeNext = true;
            _buttonToHome.OnClickAsync += ButtonClick;
            _buttonToHome.SetText("~НАЗАД");
            // Initialize replaces this secondary text each time the page opens, choosing between
            // two texts from the payment's additional accounts.
            _buttonToHome.SetSecondaryText("~ввод реквізитів");

            Image arrowUpGreen = SharedElements.Arrow;
            arrowUpGreen.SetPosition(258, 30);
            arrowUpGreen.Angle = 90f;
            arrowUpGreen.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig);

            _buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                Font = OpenSansBold18,
                Unit = "EnterMoney",
                Name = "Pay",
                HoldTimeBeforeNext = true
            };
            _buttonToPay.Controls.Add(arrowUpGreen);
            _buttonToPay.OnClickAsync += ButtonClick;
            _buttonToPay.SetText("~СПЛАТИТИ");

            Image img1 = new Image(10, 10, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle(LoaderTextureFontElements.IconWallet));
            img1.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig);
            _buttonExactAmt = new ButtonZoomable(20, 210, 305, 90, ButtonZoomableRadius.RoundedRect20)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                Font = OpenSans18,
                SecondaryFont = OpenSans18,
                Align = Align.Left,
                Unit = "EnterMoney",
                Name = "ExactlyAmount",
                HoldTimeBeforeNext = true
            };
            _buttonExactAmt.Controls.Add(img1);
            _buttonExactAmt.SetText("~Вказати точну");
            _buttonExactAmt.SetSecondaryText("~суму платежу");
            _buttonExactAmt.OnClickAsync += ButtonClick;

            _panelTotal.Controls.Add(_buttonExactAmt);

            Image img2 = new Image(10, 19, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle(LoaderTextureFontElements.IconBankingCard));
            img2.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig);
            // The card button starts hidden in Initialize and is shown only when a POS terminal
            // and a matching merchant are configured.
            _buttonPos = new ButtonZoomable(381, 860, 244, 90, ButtonZoomableRadius.RoundedRect20)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                Font = OpenSansBold18,
                Align = Align.Left,
                Unit = "EnterMoney",
                Name = "Pos",
                HoldTimeBeforeNext = true
            };
            _buttonPos.Controls.Add(img2);
            _buttonPos.SetText("~СПЛАТИТИ\nКАРТКОЮ");
            _buttonPos.OnClickAsync += ButtonClick;

            Image img3 = new Image(19, 19, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle(LoaderTextureFontElements.IconShoppingCartBig));
            _buttonAddToBasket = new ButtonZoomable(655, 860, 244, 90, ButtonZoomableRadius.RoundedRect20)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.AddPayment),
                PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.AddPayment),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                Font = OpenSansBold18,
                Align = Align.Left,
                Unit = "EnterMoney",
                Name = "AddToBasket",
                HoldTimeBeforeNext = true
            };
            _buttonAddToBasket.Controls.Add(img3);
            _buttonAddToBasket.SetText("~ДОДАТИ\nВ КОШИК");
            _buttonAddToBasket.OnClickAsync += ButtonClick;

            // Invisible button in the top-left corner that sets Assistance to 1 on the current
            // payment; Pay copies that value into the basket package.
            _butAssistance = new Button(0, 0, 250, 92, new Rectangle(630, 1000, 1, 1));
            _butAssistance.BackColor = Color.Transparent;
            _butAssistance.PressedColor = Color.Gray * 0.3f;
            _butAssistance.OnClickAsync += obj => PaymentProvider.CurrentPayment.Assistance = 1;

            // Validator events go to this class for every page; each handler switches on
            // InterfaceSettings.CurentPage to pick the real receiver.
            BillValidatorConfig.ReceiveBanknote += ReceiveMoney;
            BillValidatorConfig.DefinedBanknote += DefinedBanknote;
            BillValidatorConfig.RejectBanknote += RejectMoney;
            // Coin events are hooked only if a coin acceptor exists when the instance is built;
            // one added later gets no handlers.
            if (Equipment.Instance.CoinAcceptor != null)
            {
                MicroCoinConfig.RejectCoinEvent += RejectMoney;
                MicroCoinConfig.ReceiveCoinEvent += ReceiveMoney;
                MicroCoinConfig.ErrorCoinEvent += CoinAcceptorErrorEvent;
            }
            // Language changes realign the amount labels because captions of other widths shift
            // the columns.
            ControlUtils.OnChangeLanguage += OnChangeLanguage;
        }
        #endregion

        /// <summary>
        /// Prepares the page for the current payment. Returns false after redirecting to another
        /// page (exact-amount calculator or error page), true when this page should be shown.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _userAgreeForResidue = false;
            _keyPressed = false;
            _qrCode = null;

            // The control list is rebuilt from scratch; the QR code and its label are added first
            // so every later control draws over them.
            _controls.Clear();
            if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("QrCodeData"))
            {
                Label label = null;
                // Both are filled by reference; the QR code is kept only when one was created, and
                // its label only together with it.
                SharedElements.CreateLabelAndQrCodeForEnterMoney(ref label, ref _qrCode);

                if (_qrCode != null)
                {
                    _controls.Add(_qrCode);
                    if (label != null)
                        _controls.Add(label);
                }
            }

            PaymentProvider.CurrentPayment.DesiredAmount = 0;

            // A calculator total above 0.01 means an exact amount is already chosen, so the page
            // hands over to the exact-amount screen, with the main screen as the page before it.
            if (CalcExactlyAmount.TotalAmount > 0.01m)
            {
                if (Commons.FundsType == FundsTypeInTerminalProperties.PosCode)
                    CalcExactlyAmount.ForPayType = PayTypeInCalc.Pos;

                InterfaceSettings.SetCurentPage(InterfacePage.EnterMoneyForExactlyAmount);
                ScreenManager.PreviousPage = InterfacePage.MainScreen;
                return false;
            }

            // Without a current payment nothing can be credited, so the page reports an unknown
            // error and leaves before any control is built.
            if (PaymentProvider.PaymentLogic.GetCurrentPayment() == null)
            {
                Logs.AppError.Info($"EnterMoney, PaymentProvider.PaymentLogic.GetCurrentPayment = null {Environment.StackTrace}");

                PaymentProvider.CheckAnswer.Answer = CheckIdentAgregateAnswerType.UnknownError;
                ErrorVerify.Instance.PreviousPage = InterfacePage.MainScreen;
                InterfaceSettings.SetCurentPage(InterfacePage.ErrorVerify);
                return false;
            }

            PrintCheque.Instance.ClearCheques();

            ///фильтрация кнопки назад
            _buttonToHome.SetSecondaryText(PaymentProvider.CurrentPayment.AdditionalAccountsGet.Any(x => x.Condition != null && x.Condition.Display == "beforeFundsInput") ? "~ввод додаткових даних" : "~ввод реквізитів");

            //если открыта корзина и можно принимать купюры оставшиеся в конверте, ТО включить валидатор
            if (PaymentLogicBasket.IsOpenedBasket && Commons.FundsType != FundsTypeInTerminalProperties.PosCode && PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.Msisdn
                && (!(PaymentProvider.CurrentPayment.NeedAuth && !(PaymentProvider.CurrentPayment.NonAuthLimit > 0)) || PaymentProvider.CurrentPayment.ConfirmCode != null))
            {
                Equipment.Instance.StartValidator();
            }

            try
            {
                // All three logo textures must load; any exception falls back to the NoLogo atlas
                // region with _isImg false.
                _textureItem1 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 1);
                _textureItem2 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 2);
                _textureItem3 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 3);
                _isImg = true;
            }
            catch (Exception)
            {
                _noLogo = LoaderTextureFont.GetRectangle(LoaderTextureFontElements.NoLogo);
                _isImg = false;
            }

            CalcExactlyAmount.ShownCalculator = false;

            // Zeroes the amounts left from the previous payment, then realigns the columns for the
            // current text widths.
            _labelsAmount[1].SetText($"{0}\n\n{0}\n\n{0}");
            _labelsAmount[2].SetText("~грн.\n\nгрн.\n\nгрн.");
            OnChangeLanguage(ControlUtils.GlobalLang);

            //--> Включение и выключение кнопок управления.
            _buttonToHome.Enabled = true;
            _buttonExactAmt.Enabled = true;
            _buttonPos.Visibled = false;
            _buttonAddToBasket.Visibled = true;
            // Pay stays disabled until the first note arrives; ReceiveMoney enables it.
            _buttonToPay.Enabled = false;

            //--> Добавление всех элементов управления в под коллекцию.
            _controls.Add(_buttonToPay);
            _controls.Add(_buttonToHome);

            _controls.Add(_buttonPos);
            _controls.Add(_buttonAddToBasket);
            _controls.Add(_butAssistance);

            //--> Если есть линии для приема наличных в этой точке и
            //--> фонд имеет доступность Доступен эквайринг для наличных
            //    ТО активировать кнопку для оплаты карточкой
            if (Terminal.Engine.Equipment.Instance.PosTerminal != null && PaymentProvider.Item.Pos != 0 && PaymentProvider.Item.Mcc != 0 &&
                ApplicationConfig.Instance.PosMerchants.FirstOrDefault(x => x.Mcc == PaymentProvider.Item.Mcc) != null)
            {
                _buttonPos.Visibled = true;
            }

            // The e-money button is rebuilt on each visit; its place and width depend on whether
            // the card button is shown, narrow beside it or wide on its own.
            if (PaymentProvider.Item.EMoney > 0)
            {
                if (_buttonPos.Visibled)
                {
                    _buttonEMoney = new ButtonZoomable(654, 860, 244, 90, ButtonZoomableRadius.RoundedRect20)
                    {
                        UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                        PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                        UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                        PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                        Font = OpenSansBold14,
                        Align = Align.Center,
                        Unit = "EnterMoney",
                        Name = "EMoney",
                        HoldTimeBeforeNext = true
                    };
                    Image img4 = new Image(10, 15, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle(LoaderTextureFontElements.IconAlfaMoney));
                    _buttonEMoney.Controls.Add(img4);
                    _buttonEMoney.SetText("~              СПЛАТИТИ\n              e-ГАМАНЦЕМ");
                }
                else
                {
                    _buttonEMoney = new ButtonZoomable(480, 860, 320, 90, ButtonZoomableRadius.RoundedRect20)
                    {
                        UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                        PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GreenBig),
                        UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                        PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.GreenBig),
                        Font = OpenSansBold17,
                        Align = Align.Left,
                        Unit = "EnterMoney",
                        Name = "EMoney",
                        HoldTimeBeforeNext = true
                    };
                    Image img5 = new Image(25, 18, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle(LoaderTextureFontElements.IconAlfaMoney));
                    _buttonEMoney.Controls.Add(img5);
                    _buttonEMoney.SetText("~СПЛАТИТИ\ne-ГАМАНЦЕМ");
                }
                _buttonEMoney.OnClickAsync += ButtonClick;
                _controls.Add(_buttonEMoney);
                _buttonEMoney.Visibled = true;

            }

            _controls.Add(SharedElements.LabelSelectedProviderTitle);
            // The provider description label is created lazily the first time it is needed.
            if (SharedElements.LabelSelectedProviderDescription == null)
                SharedElements.UpdateLabelProviderDescription();
            _controls.Add(SharedElements.LabelSelectedProviderDescription);

            //--> О том, какая сумма валидная, Какая максимальная, какая минимальная.
            Panel panelInfo = PanelsHelper.CreatePanel(
                "~ІНФОРМАЦІЯ / ДЕТАЛІ",
                SharedElements.CreateInfoAboutMinMaxAmount(out _minAmount, out _maxAmount),
                PanelBackground.Dark,
                PanelIcon.Info,
                OpenSansBold16,
                OpenSansBold13,
                500,
                111,
                _minAmount,
                _maxAmount);

            // Reverse commission of the maximum gives the cash needed to credit exactly that
            // maximum; for instance, if it yields BringedAmount 1020 for a 1000 maximum, up to
            // 1020 may be inserted.
            _maxAmountToEnter = CommissionsLogic.Instance.GetCommissionReverse(_maxAmount, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks).BringedAmount;

            panelInfo.WithShadow = true;

            // The info panel sits inside an invisible button so a tap opens the extended payment
            // details; Update and Draw handle this button apart from _controls.
            _buttonInstruction = new Button(30, 220, panelInfo.Rect.Width, panelInfo.Rect.Height)
            {
                Unit = "EnterMoney",
                Name = "Show Payment Details"
            };
            _buttonInstruction.Controls.Add(panelInfo);
            _buttonInstruction.OnClickAsync += obj => ExtendedPaymentDetails.Instance.Show(PaymentProvider.CurrentPayment);

            // Clears any Diia result left from a previous visit.
            _diiaStatus = null;

            int currentHeight;
            // With the Diia button shown, the fee panel is shortened and the return-notes panel
            // moved up to make room. With a 111-high info panel at Y 220, the fee panel is 189
            // high (520-220-111), starts at 361 and ends at 550, and the return-notes panel sits
            // at 580.
            if (PaymentProvider.Item.Diia > 0 && BillingProtocol.DiiaId == 0)
            {
                SharedElements.PanelAboutReturnNotes.SetPosition(30, 580);
                currentHeight = 520 - _buttonInstruction.Rect.Y - _buttonInstruction.Rect.Height;

                _buttonDiia = SharedElements.GetButtonForDiia(ButtonClick);
                _controls.Add(_buttonDiia);
            }
            else
            {
                // Without Diia the same sums give a 309-high fee panel (640-220-111) ending at
                // 670, with the return-notes panel at 700; both layouts keep a 30-pixel gap.
                currentHeight = 640 - _buttonInstruction.Rect.Y - _buttonInstruction.Rect.Height;

                SharedElements.PanelAboutReturnNotes.SetPosition(30, 700);
            }
            // Fills the fee rules text that the "~~feeRules" panel content refers to, so it must
            // run before the panel is created.
            SharedElements.BuildFeeTextForPanel();
            _panelPermanentFee = PanelsHelper.CreatePanel(
                "~КОМІСІЯ",
                "~~feeRules",
                PanelBackground.Dark,
                PanelIcon.Percent,
                OpenSansBold16,
                OpenSansBold13,
                500,
                currentHeight);

            _panelPermanentFee.SetPosition(30, _buttonInstruction.Rect.Y + _buttonInstruction.Rect.Height + 30);
            _panelPermanentFee.WithShadow = true;
            _controls.Add(_panelPermanentFee);
            _controls.Add(_panelTotal);

            //--> О том, как можно выдавать сдачу сдачу в данной точке
            _listBoxTexture = SharedElements.CreateInfoAboutClient();
            if (_listBoxTexture != null)
                _controls.Add(_listBoxTexture);

            //--> При любом действии с купюроприемником (при приеме валидной купюры. При сбое, при возврате купюры обратно пользователю),
            //для активной сессии события время до завершения активности пользователя переводится в начальное состояние, далее идет отсчет снова
            if (PersonalPaymentLogic.IsOpenedSession)
                Commons.SessionTime = 90;
            Commons.CurentTime = 90;
            // Subscribed on every visit and unsubscribed in Remove; without that pairing the
            // handler would run once per past visit.
            ScreenManager.TimeExpired += ScreenManager_TimeExpired;
            _moneyPaid_in = false;

            // The exact-amount button is disabled for items whose types include 9.
            _buttonExactAmt.Enabled = !PaymentProvider.Item.Types.Contains((short)9);

            // Items with type 12 and no exact amount yet open the calculator by themselves, 400 ms
            // later on a pool thread so the page can finish opening; errors there are only logged.
            if (PaymentProvider.Item.Types.Contains((short)12) && CalcExactlyAmount.TotalAmount == 0)
            {
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        // The thread name gets a suffix added to the caller's name, so log lines
                        // can be traced back to this task.
                        Thread.CurrentThread.SetName(threadName + "/t_105");
                        Thread.Sleep(400);
                        ShowCalc();
                    }
                    catch (Exception Ex)
                    {
                        Logs.AppError.Warning(Ex.ToString());
                    }
                });
            }

            // A preset funds type decides the mode; otherwise a non-working validator with a
            // usable POS sends the user to the card calculator; otherwise the validator is stopped
            // for Msisdn payments or when authorization is required with no confirm code and no
            // non-auth limit.
            if (!string.IsNullOrEmpty(Commons.FundsType))
                ModeWayPaymentPos();
            else if (!Commons.IsValidatorWorkingState() && Terminal.Engine.Equipment.Instance.PosTerminal != null && PaymentProvider.Item.Pos == 1 && PaymentProvider.Item.Mcc > 0)
                SwitchOnVirtualMoney(PayTypeInCalc.Pos);
            else if (PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.Msisdn ||
                (PaymentProvider.CurrentPayment.NeedAuth && PaymentProvider.CurrentPayment.ConfirmCode == null && PaymentProvider.CurrentPayment.NonAuthLimit == 0))
                Terminal.Engine.Equipment.Instance.StopValidator();

            return true;
        }

        /// <summary>
        /// Labels are moved by the difference between where they are and where they should be, so
        /// the result does not depend on their current place. With caption label at X 25 and width
        /// 150 and a two-space gap of 10, label 1 lands at 185; label 2 lands 20 past label 1's
        /// right edge.
        /// </summary>
        private void OnChangeLanguage(string lang)
        {
            //--> Суть данного куска в том, что бы выровнять лабелы на панели суммы
            //    т.к. по требованиям о том что до зачисления и комиссия всегда на английском надпись будет по горизонтали растягиваться и искажать внешний вид.
            int spacing = (int)_labelsAmount[0].Font.MeasureString("  ").X;
            _labelsAmount[1].Offset(spacing + _labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width - _labelsAmount[1].Rect.X, 0);
            _labelsAmount[2].Offset(spacing * 2 + _labelsAmount[1].Rect.X + _labelsAmount[1].Rect.Width - _labelsAmount[2].Rect.X, 0);
        }

        /// <summary>
        /// Screen timeout handler. If money is already in, further notes are stopped and the
        /// payment is paid as an ordinary one, but only while this page is still current.
        /// </summary>
        private void ScreenManager_TimeExpired()
        {
            if (_moneyPaid_in)
            {
                _buttonToPay.Enabled = false;
                Equipment.Instance.StopValidator();
                if (InterfaceSettings.CurentPage == InterfacePage.EnterMoney)
                    Commons.PayOrdinaryPayment(false);
            }
        }

        /// <summary>
        /// Handles a rejected note or coin. Clearing IsMoveBanknote lets Update process clicks
        /// again, and the page timer restarts.
        /// </summary>
        private void RejectMoney(string cause, MoneyType type)
        {
            Commons.IsMoveBanknote = false;
            Commons.CurentTime = 90;

            switch (InterfaceSettings.CurentPage)
            {
                case InterfacePage.EnterMoneyForBasket:
                    EnterMoneyForBasket.Instance.RejectBanknote(cause, type);
                    break;
                case InterfacePage.EnterMoneyForExactlyAmount:
                    EnterMoneyForExactlyAmount.Instance.RejectBanknote(cause, type);
                    break;
                case InterfacePage.LoadingFinis:
                    break;
                case InterfacePage.EnterMoney:
                    // On this page the rejection is reported with the cheque and, when given, the
                    // cause after " | ", and the payment's rejected-note count grows by one.
                    EventType eventType = type == MoneyType.Coin ? EventType.CoinBuggy : EventType.BanknoteBuggy;
                    if(string.IsNullOrEmpty(cause))
                        ClientMQ.Instance.Send(EventCreator.UI, eventType, PaymentProvider.CurrentPayment.Cheque);
                    else
                        ClientMQ.Instance.Send(EventCreator.UI, eventType, PaymentProvider.CurrentPayment.Cheque+ " | " + cause);
                    PaymentProvider.CurrentPayment.RejectedNotes++;
                    break;
            }
        }

        /// <summary>
        /// Leaves the page. The validator is kept running only when moving to the exact-amount
        /// page, whose notes still arrive through this class's handlers.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            ScreenManager.TimeExpired -= ScreenManager_TimeExpired;

            if (nextPage != InterfacePage.EnterMoneyForExactlyAmount)
                Terminal.Engine.Equipment.Instance.StopValidator();

            if (_listBoxTexture != null)
            {
                _listBoxTexture.Dispose();
                _listBoxTexture = null;
            }

            // Closing the QR panel also fires its OnClosed handler, which interrupts a Diia
            // polling thread still running.
            _qrPanel?.Close();
            _attachments = null;

            // An ID003 validator is resumed on every exit from the page.
            if (Terminal.Engine.Equipment.Instance.Validator is ID003)
                Terminal.Engine.Equipment.Instance.Validator.Resume();
        }

        /// <summary>
        /// Input is given to the topmost visible layer only: QR panel, then attachment dialog, then
        /// extended details, then the screen itself.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (_qrPanel != null && _qrPanel.Visibled)
            {
                _qrPanel.ClickInControl();

            }
            else if (_attachments != null && _attachments.Visibled)
            {
                _attachments.ClickInControl();
            }
            else if (ExtendedPaymentDetails.Instance.Visibled)
            {
                ExtendedPaymentDetails.Instance.ClickInControl();
            }
            else
            {
                KeyboardState keyState = Keyboard.GetState();
                // With the virtual validator, numpad keys 1 to 9 insert notes of 1, 2, 5, 10, 20,
                // 50, 100, 200 and 500; only one note is emulated per key press because
                // _keyPressed holds until all keys are released.
                if (Terminal.Engine.Equipment.Instance.Validator is VirtualValidator && !_keyPressed)
                {
                    if (keyState.IsKeyDown(Keys.NumPad1))
                        EmulateNominal(1);
                    else if (keyState.IsKeyDown(Keys.NumPad2))
                        EmulateNominal(2);
                    else if (keyState.IsKeyDown(Keys.NumPad3))
                        EmulateNominal(5);
                    else if (keyState.IsKeyDown(Keys.NumPad4))
                        EmulateNominal(10);
                    else if (keyState.IsKeyDown(Keys.NumPad5))
                        EmulateNominal(20);
                    else if (keyState.IsKeyDown(Keys.NumPad6))
                        EmulateNominal(50);
                    else if (keyState.IsKeyDown(Keys.NumPad7))
                        EmulateNominal(100);
                    else if (keyState.IsKeyDown(Keys.NumPad8))
                        EmulateNominal(200);
                    else if (keyState.IsKeyDown(Keys.NumPad9))
                        EmulateNominal(500);
                }
                else if (!keyState.GetPressedKeys().Any())
                    _keyPressed = false;

                // While a note is moving through the validator no control reacts, so Back, Pay or
                // basket actions cannot run halfway through a note.
                if (Commons.IsMoveBanknote)
                    return;

                CalcExactlyAmount.Update();

                // With the calculator open, clicks go to the calculator only; the details button
                // below is still checked.
                if (!CalcExactlyAmount.ShownCalculator)
                {
                    for (int i = 0; i < _controls.Count; i++)
                    {
                        _controls[i].ClickInControl();
                    }
                }

                _buttonInstruction.ClickInControl();
            }
        }

        /// <summary>
        /// Paints in fixed order: title and navigation, return-notes panel, the validator frame and
        /// picture, the controls, the details button, the item logos, and last the overlays and
        /// calculator.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            // Deferred work such as the list box replacement from ChangeSummAfterDiia runs here,
            // once, before anything is drawn.
            _actionCreateTextureBox?.Invoke();
            _actionCreateTextureBox = null;

            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

            SharedElements.PanelAboutReturnNotes.Draw(GraphicInstance.SpriteBatch);

            for (byte i = 0; i < 7; i++)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectValidatorDest[i], LoaderTextureFont.RoundedRect313Radius20[i], _panelTotal.Color);
            }

            GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorValidator, _rectSourceValidator, Color.White);

            // With a QR code shown, only the bottom 30% of the note picture is drawn, at 76% width
            // and moved in by 12%; for a 100-wide source that is 76 wide starting 12 pixels right
            // of _vectorNote.
            if (_qrCode != null)
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas,
                    new Rectangle((int)_vectorNote.X + (int)(_rectSourceNote.Width * 0.12), (int)(_vectorNote.Y),
                    (int)(_rectSourceNote.Width * 0.76), (int)(_rectSourceNote.Height * 0.3)),
                    new Rectangle(_rectSourceNote.X, _rectSourceNote.Y + (int)(_rectSourceNote.Height * 0.7), _rectSourceNote.Width, (int)(_rectSourceNote.Height * 0.3)), Color.White);
            else
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorNote, _rectSourceNote, Color.White);

            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }

            _buttonInstruction.Draw(GraphicInstance.SpriteBatch);

            if (_isImg)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, SharedElements.LogoBackGroundDest, SharedElements.LogoBackGroundSource, Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(SharedElements.RectDestLogo[0].X, SharedElements.RectDestLogo[0].Y), _noLogo, Color.White);

            _qrPanel?.Draw(GraphicInstance.SpriteBatch);

            if (_attachments != null)
                _attachments.Draw(GraphicInstance.SpriteBatch);

            // The calculator is drawn only when no message box exists and the details view is
            // hidden; otherwise the details view is drawn.
            if (!MessageBox.ExistsAny() && !ExtendedPaymentDetails.Instance.Visibled)
                CalcExactlyAmount.Draw();
            else ExtendedPaymentDetails.Instance.Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Sends a fake note straight to ReceiveMoney on a pool thread, so DefinedBanknote's checks
        /// are skipped; any exception in that task is dropped without logging.
        /// </summary>
        private void EmulateNominal(int nominal)
        {
            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_106");
                    ReceiveMoney(nominal, MoneyType.Banknote);
                }
                catch { }
            });

            _keyPressed = true;
        }

        /// <summary>
        /// Called when the validator identifies a note or coin. Returning true keeps it; every path
        /// returning false from this class first clears IsMoveBanknote. Checks run in order: a note
        /// still being credited, an open calculator, an expiring page timer, an open message box,
        /// then page-specific rules.
        /// </summary>
        private bool DefinedBanknote(decimal nominal, MoneyType moneyType)
        {
            if (NoteAccepting)
            {
                Logs.BillValidator.Info("Возвращаем купюру, так как предыдущая уложена, но еще не зачислена");
                Commons.IsMoveBanknote = false;
                return false;
            }

            if (CalcExactlyAmount.ShownCalculator)
            {
                Commons.IsMoveBanknote = false;
                return false;
            }

            if (PersonalPaymentLogic.IsOpenedSession)
                Commons.SessionTime = 90;

            // Under 7 units left on the page timer the note is refused, while the timer is reset
            // so the user can try again.
            if (Commons.CurentTime < 7)
            {
                Commons.CurentTime = 90;
                Logs.BillValidator.Info("Время приема купюр истекает");
                Commons.IsMoveBanknote = false;
                return false;
            }

            Commons.CurentTime = 90;

            if (MessageBox.ExistsAny())
            {
                Logs.BillValidator.Info("Возврат банкноты по причине наличия MessageBox");
                Commons.IsMoveBanknote = false;
                return false;
            }

            // Set only after the shared checks pass; Update ignores clicks until ReceiveMoney,
            // RejectMoney or a refusal below clears it.
            Commons.IsMoveBanknote = true;

            switch (InterfaceSettings.CurentPage)
            {
                case InterfacePage.EnterMoneyForBasket:
                    // Blocked denominations apply to banknotes only. The refusal lowers the
                    // rejected-note count (never below zero), while RejectMoney raises it on this
                    // page, so a filtered note does not count as rejected.
                    if (moneyType == MoneyType.Banknote && SharedElements.BlockedNotes != null && SharedElements.BlockedNotes.Contains(nominal))
                    {
                        if (PaymentLogicBasket.GetBasket().RejectedNotes > 0)
                            PaymentLogicBasket.GetBasket().RejectedNotes--;

                        SharedElements.ShowMessageBlockedBanknote();
                        Logs.BillValidator.Info("Возврат банкноты по фильтрации банкнот");
                        Commons.IsMoveBanknote = false;
                        return false;
                    }
                    return EnterMoneyForBasket.Instance.DefinedBanknote(nominal);

                case InterfacePage.EnterMoneyForExactlyAmount:
                    if (moneyType == MoneyType.Banknote && SharedElements.BlockedNotes != null && SharedElements.BlockedNotes.Contains(nominal))
                    {
                        if (PaymentProvider.CurrentPayment.RejectedNotes > 0)
                            PaymentProvider.CurrentPayment.RejectedNotes--;

                        SharedElements.ShowMessageBlockedBanknote();
                        Logs.BillValidator.Info("Возврат банкноты по фильтрации банкнот");
                        Commons.IsMoveBanknote = false;
                        return false;
                    }
                    return EnterMoneyForExactlyAmount.Instance.DefinedBanknote(nominal);
                case InterfacePage.LoadingFinis:
                    return RepairIncass.DefinedBanknote(nominal);

                case InterfacePage.EnterMoney:
                    if (moneyType == MoneyType.Banknote && SharedElements.BlockedNotes != null && SharedElements.BlockedNotes.Contains(nominal))
                    {
                        if (PaymentProvider.CurrentPayment.RejectedNotes > 0)
                            PaymentProvider.CurrentPayment.RejectedNotes--;

                        SharedElements.ShowMessageBlockedBanknote();
                        Logs.BillValidator.Info("Возврат банкноты по фильтрации банкнот");
                        Commons.IsMoveBanknote = false;
                        return false;
                    }

                    // A payment that lost its cheque cannot take cash. With cash already inside
                    // the terminal goes to the crash page and asks for a restart; with none it
                    // just returns to the main screen.
                    if (string.IsNullOrEmpty(PaymentProvider.PaymentLogic.GetCurrentPayment().Cheque))
                    {
                        if (PaymentProvider.PaymentLogic.GetCurrentPayment().Nominals.Count > 0)
                        {
                            InterfaceSettings.SetCurentPage(InterfacePage.CrashLogizPage);
                            ClientMQ.AddCommandRestart("потери ChequeId");
                        }
                        else
                            InterfaceSettings.SetCurentPage(InterfacePage.MainScreen);

                        Logs.BillValidator.Info("Возврат купюры по причине потери ChequeId");
                        Commons.IsMoveBanknote = false;

                        if (PaymentProvider.CurrentPayment.RejectedNotes > 0)
                            PaymentProvider.CurrentPayment.RejectedNotes--;

                        return false;
                    }

                    // Commission is worked out for the total as it would be with this note, so the
                    // limits below judge the amount after acceptance.
                    Commission commission = CommissionsLogic.Instance.GetCommission(PaymentProvider.CurrentPayment.TotalAmount + nominal, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);
                    // Authorized payers, or payments with no non-auth limit, follow the first
                    // branch; the else branch covers unauthorized payers under a non-auth limit.
                    if (PaymentProvider.CurrentPayment.NonAuthLimit == 0 || Commons.IsAuthorized())
                    {
                        // Over the maximum without the user's consent, a small amount from
                        // CalculateAmount (at most 100.01) is still accepted; otherwise the note
                        // is refused and the message offers to take the excess as residue.
                        if (commission.CurrentEnrolment > _maxAmount && !_userAgreeForResidue)
                        {
                            decimal amount = Commons.CalculateAmount(_maxAmount, PaymentProvider.CurrentPayment, PaymentProvider.CurrentPayment.TotalAmount + nominal);
                            if (amount <= 100.01m)
                                return true;

                            // The figure passed is the cash still allowed, rounded to whole units;
                            // with _maxAmountToEnter 1020 and 500 already inserted it is 520.
                            ShowLimitMaxAmountMessage((int)Math.Round(_maxAmountToEnter - PaymentProvider.CurrentPayment.TotalAmount, 0), _minAmount);
                            Commons.IsMoveBanknote = false;
                            if (PaymentProvider.CurrentPayment.RejectedNotes > 0)
                                PaymentProvider.CurrentPayment.RejectedNotes--;
                            Logs.BillValidator.Info("Повернення зайвої банкноти");
                            return false;
                        }
                        // When the credited amount already equals the maximum exactly, no more
                        // cash is useful: the note is refused and the user is asked to pay.
                        if (_maxAmount == PaymentProvider.CurrentPayment.AmountToCredited)
                        {
                            ShowComplettePayment();
                            Commons.IsMoveBanknote = false;

                            if (PaymentProvider.CurrentPayment.RejectedNotes > 0)
                                PaymentProvider.CurrentPayment.RejectedNotes--;
                            Logs.BillValidator.Info("Повернення зайвої банкноти");
                            return false;
                        }

                        return true;
                    }
                    else
                    {
                        //--> Если мы ожидаем того, что нам прибудет бумага от клиента (о том, что пользователю будет выведенно окно с авторизацией)
                        //    ТО: не принимать банкнуту, послать ее обратно, с причиной о том, что на экране есть окно ошибки.
                        if (Terminal.Payment.UI.Panels.PayerAuthorization.Instance.Visibled)
                        {
                            Commons.IsMoveBanknote = false;
                            if (PaymentProvider.CurrentPayment.RejectedNotes > 0)
                                PaymentProvider.CurrentPayment.RejectedNotes--;
                            Logs.BillValidator.Info("Повернення банкноти під час показу вікна авторизації чи вікна пропозиції авторизуватися");
                            return false;
                        }
                        decimal amountLocal = Commons.CalculateAmount(_maxAmount, PaymentProvider.CurrentPayment, PaymentProvider.CurrentPayment.TotalAmount + nominal);
                        // Accepted when within the maximum, when the user agreed to a residue, or
                        // when CalculateAmount gives at most 100.01; any other note is refused
                        // with the limit message.
                        if (commission.CurrentEnrolment <= _maxAmount || _userAgreeForResidue || amountLocal <= 100.01m)
                            return true;

                        ShowLimitMaxAmountMessage((int)Math.Round(_maxAmountToEnter - PaymentProvider.CurrentPayment.TotalAmount, 0), _minAmount);
                        Commons.IsMoveBanknote = false;
                        if (PaymentProvider.CurrentPayment.RejectedNotes > 0)
                            PaymentProvider.CurrentPayment.RejectedNotes--;
                        Logs.BillValidator.Info("Повернення зайвої банкноти");
                        return false;
                    }
                default:
                    // Any other page does not take cash, so the validator is stopped and the note
                    // refused.
                    Equipment.Instance.StopValidator();
                    Commons.IsMoveBanknote = false;
                    return false;
            }
        }

        /// <summary>
        /// Shows a single-button message whose button calls Pay, and stops the validator so no more
        /// notes come in while it is shown.
        /// </summary>
        private void ShowComplettePayment()
        {
            MessageBox.Show(SharedElements.MessageBoxTitle, "~Ви внесли максимально можливу суму для цього платежу\nНатисніть \"Сплатити\" для проведення платежу",
                new[] { "~СПЛАТИТИ" }, obj =>
                {
                    Pay();
                });

            Equipment.Instance.StopValidator();
        }

        private void ShowLimitMaxAmountMessage(int directAmount, decimal minAmount)
        {
            MessageBox.Show(SharedElements.MessageBoxTitle, "~Внесена сума більше максимально допустимої.\nЩоб зарахувати решту на іншу послугу вставте ще раз купюру в купюроприймач",
                new[] { "~Відмовитись", "~Зарахувати\nрешту" },
                   index =>
                   {
                       // Button index 1 is the second one; agreeing lets the next notes pass the
                       // maximum in DefinedBanknote, and refusing leaves the flag unchanged.
                       if (index == 1)
                           _userAgreeForResidue = true;
                   });
        }

        /// <summary>
        /// Credits an accepted note or coin. NoteAccepting is set for the whole routing step and
        /// cleared together with IsMoveBanknote at the end, after the page handlers return.
        /// </summary>
        private void ReceiveMoney(decimal nominal, MoneyType moneyType)
        {
            // Coins get no DefinedBanknote-style timer reset elsewhere, so both timers are reset
            // here.
            if (moneyType == MoneyType.Coin)
            {
                if (PersonalPaymentLogic.IsOpenedSession)
                    Commons.SessionTime = 90;
                Commons.CurentTime = 90;
            }

            Commons.Details.Clear();
            NoteAccepting = true;
            Logs.Payments.Info("Внесена {0} {1}", moneyType == MoneyType.Banknote ? "купюра" : "монета", nominal);

            EnterData.Instance.ClearPaymentType6();

            Commons.CheckQuestionnaire();
            EventType eventType = EventType.Banknote;
            if (moneyType == MoneyType.Coin)
                eventType = EventType.Coin;

            switch (InterfaceSettings.CurentPage)
            {
                case InterfacePage.EnterMoneyForBasket:
                    EnterMoneyForBasket.Instance.ReceiveMoney(nominal, moneyType);
                    break;

                case InterfacePage.EnterMoneyForExactlyAmount:
                    ClientMQ.Instance.Send(EventCreator.UI, eventType, nominal.ToCurrencyString() + " " + PaymentProvider.CurrentPayment.Cheque);
                    EnterMoneyForExactlyAmount.Instance.ReceiveMoney(nominal, moneyType);
                    break;

                case InterfacePage.LoadingFinis:
                    RepairIncass.ReceiveMoney(nominal, moneyType);
                    break;

                case InterfacePage.EnterMoney:
                    ClientMQ.Instance.Send(EventCreator.UI, eventType, nominal.ToCurrencyString() + " " + PaymentProvider.CurrentPayment.Cheque);
                    // On the first note the page locks into cash mode: leaving, exact amount,
                    // card, e-money, basket and Diia are taken away and Pay becomes available.
                    if (PaymentProvider.CurrentPayment.Nominals.Count == 0)
                    {
                        _buttonToHome.Enabled = false;
                        _buttonExactAmt.Enabled = false;
                        _buttonPos.Visibled = false;
                        if (_buttonEMoney != null)
                            _buttonEMoney.Visibled = false;
                        _buttonToPay.Enabled = true;
                        _buttonAddToBasket.Visibled = false;
                        if(_buttonDiia != null)
                            _buttonDiia.Visibled = false;
                    }

                    // AddMoneyCash returns the payment with the new totals, which replaces the
                    // current payment before the labels read it.
                    PaymentProvider.CurrentPayment = PaymentProvider.PaymentLogic.AddMoneyCash(nominal, moneyType, false);

                    // Amounts are shown as float with the platform's default number formatting,
                    // then the columns are realigned for their new width.
                    _labelsAmount[1].SetText((float)PaymentProvider.CurrentPayment.TotalAmount + "\n\n" + (float)PaymentProvider.CurrentPayment.AmountToCredited + "\n\n" + (float)PaymentProvider.CurrentPayment.CommissionAmount);
                    OnChangeLanguage(ControlUtils.GlobalLang);

                    _moneyPaid_in = true;
                    // An open basket is reset once cash goes to this payment; without a personal
                    // session the session timer is cleared too.
                    if (PaymentLogicBasket.IsOpenedBasket)
                    {
                        PaymentLogicBasket.ResetBasket();
                        if (!PersonalPaymentLogic.IsOpenedSession)
                            Commons.SessionTime = 0;
                    }

                    // If the credited amount passes the maximum (possible after the user agreed to
                    // a residue, or within the small-amount allowance), the payment is paid at
                    // once with Pay disabled first.
                    if (_maxAmount < PaymentProvider.CurrentPayment.AmountToCredited)
                    {
                        _buttonToPay.Enabled = false;
                        Pay();
                    }

                    break;

                default:
                    Logs.BillValidator.Info("Получена свободная купюра номиналом {0}", nominal);
                    // Notes arriving on pages that take no cash are stored through
                    // CheckStrongIncass instead of being lost.
                    var checkIncass = new CheckStrongIncass();
                    checkIncass.StoreFreeBanknote(nominal, moneyType);
                    break;
            }

            NoteAccepting = false;
            Commons.IsMoveBanknote = false;

            // After a banknote the validator state is reported: once on the first note since
            // start, and again when a bad status flagged more than 3 seconds ago can be cleared.
            if (moneyType == MoneyType.Banknote)
            {
                if (!Commons.IsValidatorInitialized)
                {
                    Commons.IsValidatorInitialized = true;
                    ClientMQ.Instance.Send(EventCreator.Engine, EventType.BanknoteAcceptorState, "III");
                }
                else if (Commons.IsBadStatusValidator && (Commons.TimeBecamingBadStatus + 3) < DateTime.Now.TimeOfDay.TotalSeconds)
                {
                    Commons.IsBadStatusValidator = false;
                    ClientMQ.Instance.Send(EventCreator.Engine, EventType.BanknoteAcceptorState, "IV");
                }
            }
        }

        /// <summary>
        /// Pays the current payment. Over the maximum it builds a basket package from the payment,
        /// opens the basket with the excess as residue and goes to the accepted-payment page;
        /// otherwise it pays as an ordinary payment.
        /// </summary>
        private void Pay()
        {
            Terminal.Engine.Equipment.Instance.StopValidator();

            Logs.Payments.Info("Проводим платеж {0}", PaymentProvider.CurrentPayment.Cheque);
            if (_maxAmount < PaymentProvider.CurrentPayment.AmountToCredited)
            {
                // The package is keyed to the latest encashment record and carries over the payer,
                // confirmation, rejected notes, inserted nominals and assistance flag.
                PaymentsInBasket paymentFor = new PaymentsInBasket(TotalStorage.Instance.MoneyEncashmentData.GetLast().Uid)
                {
                    PayerIdent = PaymentProvider.CurrentPayment.PayerIdent,
                    ConfirmCode = PaymentProvider.CurrentPayment.ConfirmCode,
                    CreatedDT = DateTime.Now,
                    RejectedNotes = PaymentProvider.CurrentPayment.RejectedNotes,
                    Nominals = PaymentProvider.CurrentPayment.Nominals,
                    Assistance = PaymentProvider.CurrentPayment.Assistance
                };
                paymentFor.Time = paymentFor.CreatedDT.ToString("yyyy-MM-dd HH:mm:ss");

                // A confirm code takes the authorization time with it, and the shared time is
                // cleared so it is not reused by the next payment.
                if (!string.IsNullOrEmpty(paymentFor.ConfirmCode))
                {
                    paymentFor.ConfirmCodeTime = BillingProtocol.AuthorizationTime;
                    BillingProtocol.AuthorizationTime = null;
                }

                if (PaymentProvider.CurrentPayment.Fraud.Count > 0)
                    paymentFor.Fraud = PaymentProvider.CurrentPayment.Fraud;

                // A bundled payment keeps all its parts; each part gets the full inserted total,
                // and CalcResidue works out the residue from that total after the basket opens.
                if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
                {
                    paymentFor.Payments = PaymentProvider.CurrentPayment.PaymentsBundle.Payments;
                    PaymentType paymentType = PaymentType.Payment;

                    if (PersonalPaymentLogic.IsOpenedSession)
                        paymentType = PaymentType.PersonalPayment;

                    for (short i = 0; i < paymentFor.Payments.Length; i++)
                    {
                        paymentFor.Payments[i].PaymentType = paymentType;
                        paymentFor.Payments[i].TotalAmount = PaymentProvider.CurrentPayment.TotalAmount;
                    }
                    paymentFor.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                    paymentFor.Status = PaymentStatus.UnacceptedState;

                    if (PersonalPaymentLogic.IsOpenedSession)
                        paymentFor.Ident = PersonalPaymentLogic.Ident;
                    else if (PaymentProvider.CurrentPayment.Ident != 0)
                        paymentFor.Ident = PaymentProvider.CurrentPayment.Ident;

                    PaymentLogicBasket.OpenBasket(paymentFor);
                    PaymentLogicBasket.CalcResidue(PaymentProvider.CurrentPayment.TotalAmount);
                }
                else
                {
                    // Reverse commission of the maximum splits the cash: the payment is capped at
                    // _maxAmount and the rest becomes residue. With 1100 inserted and a
                    // BringedAmount of 1020 for the maximum, the residue is 80.
                    Commission commission = CommissionsLogic.Instance.GetCommissionReverse(_maxAmount, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);

                    paymentFor.Payments = new IPayment[1];
                    paymentFor.Payments[0] = PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment);

                    paymentFor.Payments[0].TotalAmount = commission.BringedAmount;
                    paymentFor.Payments[0].CommissionAmount = commission.CurrentAmount;
                    paymentFor.Payments[0].PayAmount = _maxAmount;
                    paymentFor.Payments[0].DesiredAmount = _maxAmount;
                    paymentFor.Payments[0].PaymentType = PersonalPaymentLogic.IsOpenedSession ? PaymentType.PersonalAdvancePayment : PaymentType.AdvancePayment;
                    paymentFor.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                    paymentFor.Status = PaymentStatus.UnacceptedState;

                    // For this item the first additional ident gets a text prefix; in that case no
                    // Ident is copied to the package.
                    if (PaymentProvider.CurrentPayment.ItemId == 1132) //SMS
                        PaymentProvider.CurrentPayment.AdditionalIdents[0] = "SMS на " + PaymentProvider.CurrentPayment.AdditionalIdents[0];
                    else if (PersonalPaymentLogic.IsOpenedSession)
                        paymentFor.Ident = PersonalPaymentLogic.Ident;
                    else if (PaymentProvider.CurrentPayment.Ident != 0)
                        paymentFor.Ident = PaymentProvider.CurrentPayment.Ident;

                    PaymentLogicBasket.Residue = PaymentProvider.CurrentPayment.TotalAmount - commission.BringedAmount;
                    PaymentLogicBasket.OpenBasket(paymentFor);
                }
                // The session timer is set to 60 before the residue from any payment to cancel is
                // added and the accepted-payment page opens.
                Commons.SessionTime = 60;
                PaymentLogicBasket.AppendResidue(CheckContract.GetPaymentForCancel());
                InterfaceSettings.SetCurentPage(InterfacePage.AcceptedPayment);
            }
            else
                Commons.PayOrdinaryPayment(true);
        }

        /// <summary>
        /// Handles Back: disables the button against repeat taps, stops the validator and picks the
        /// page to return to.
        /// </summary>
        private void ToHome()
        {
            _buttonToHome.Enabled = false;
            Terminal.Engine.Equipment.Instance.StopValidator();

            if (PaymentLogicBasket.IsOpenedBasket)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.Basket);
            }
            else if (PaymentProvider.Item.Types.Contains((short)2) && !PaymentProvider.Item.Types.Contains((short)4))
            {
                PaymentProvider.CurrentPayment.Cheque = null;
                if (PaymentProvider.Item.Types.Contains((short)9))
                    InterfaceSettings.SetCurentPage(InterfacePage.EnterAccountNumber);
                else
                {
                    // в случае с пропуском если все поля заполнил пользователь, то переходит к экрану оплаты
                    if (EnterData.Instance.SkipAndVariantsAccount != null && EnterData.Instance.SkipAndVariantsAccount.Skip != null &&
                        EnterData.Instance.SkipAndVariantsAccount.Skip.Length == PaymentProvider.Item.InputFields.Count())
                        EnterData.Instance.ToPreviousPayment();
                    else
                        InterfaceSettings.SetCurentPage(InterfacePage.EnterData);
                }
            }
            else
                InterfaceSettings.SetCurentPage(InterfacePage.MainScreen);
        }

        /// <summary>
        /// Pay button handler. Below the minimum only a message is shown and the payment stays open
        /// for more cash; the Enabled check keeps a second tap from paying twice.
        /// </summary>
        private void VerifyMinAmount()
        {
            if (PaymentProvider.CurrentPayment.AmountToCredited < _minAmount)
            {
                // The minimum is passed as an argument after the timeout 0 and fills the {0} in
                // the text.
                MessageBox.Show(SharedElements.MessageBoxTitle, "~Недостатня сума для зарахування.\nТреба як мінімум {0} грн. для зарахування", new[] { "~Додати грошей" }, null, 0, _minAmount);
                return;
            }

            if (!_buttonToPay.Enabled)
                return;

            _buttonToPay.Enabled = false;
            Pay();
        }

        /// <summary>
        /// Offers to move the payment to the basket. It is refused while a note is moving or being
        /// credited, or when this page is not current; Pay is disabled while the dialog opens.
        /// </summary>
        private void AddToBasket()
        {
            _buttonToPay.Enabled = false;
            if (Commons.IsMoveBanknote || EnterMoney.Instance.NoteAccepting || InterfaceSettings.CurentPage != InterfacePage.EnterMoney)
                return;

            // The modal has a 5000 timeout; index 0 is Yes. The move happens only if no cash has
            // gone into this payment; No re-enables Pay.
            MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Ви впевнені, що хочете додати\nцей платіж до кошика?",
                MessageBoxButtons.YesNo, index =>
                {
                    if (index == 0)
                    {
                        if(!PaymentProvider.CurrentPayment.Nominals.Any())
                        {
                            // An e-money payment clears the preset funds type so the next page
                            // does not return to e-money mode.
                            if (PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.EMoney)
                                Commons.FundsType = null;

                            Terminal.Engine.Equipment.Instance.StopValidator();

                            Basket.Instance.SetReturnToEnterMoneyForOnePayment();
                            Basket.Instance.ClearPanels();
                            EnterData.Instance.ClearAllRecipient();
                            InterfaceSettings.SetCurentPage(InterfacePage.Basket, PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment));
                            Thread.Sleep(1000);
                        }
                    }
                    else
                        _buttonToPay.Enabled = true;
                }, 5000);

            _buttonToPay.Enabled = true;
        }

        /// <summary>
        /// Opens the exact-amount calculator: the calculator returns to this page, no notes are
        /// taken while it is open, and IsMoveBanknote is cleared one second later on a pool thread
        /// so a note in flight at that moment does not keep it set.
        /// </summary>
        private void ShowCalc()
        {
            ScreenManager.PreviousPage = InterfacePage.EnterMoney;

            Terminal.Engine.Equipment.Instance.StopValidator();

            SharedElements.ResetFeeText();

            CalcExactlyAmount.ShownCalculator = true;

            Task.Run(() =>
            {
                Thread.Sleep(1000);

                Commons.IsMoveBanknote = false;
            });
        }

        /// <summary>
        /// Делает активной на сайте вычисления сумм
        /// </summary>
        /// <param name="payType">Указывает какой тип оплаты включить</param>
        private void SwitchOnVirtualMoney(PayTypeInCalc payType)
        {
            CalcExactlyAmount.ForPayType = payType;
            ShowCalc();
        }

        /// <summary>
        /// Shows the validator warning only when no other message box is open, so it never stacks
        /// over another dialog; the 15000 value is the timeout argument.
        /// </summary>
        internal void ShowWarningAboutValidatorError()
        {
            if (!MessageBox.ExistsAny())
            {
                MessageBox.Show(SharedElements.MessageBoxTitle, "~ В даний момент банкнотоприймач\n                         не працює.\n\n           Можлива оплата карткою", MessageBoxButtons.OK, null, 15000);
            }
        }

        /// <summary>
        /// Dispatches every action button by its Name; names with no case, such as the details
        /// button, do nothing here.
        /// </summary>
        private void ButtonClick(Control control)
        {
            switch (control.Name)
            {
                case "Diia":
                    // The Diia check is allowed only before any cash is inserted.
                    if (PaymentProvider.CurrentPayment.Nominals.Count > 0)
                        return;

                    try
                    {
                        // The cheque string is parsed as an unsigned number; a non-numeric cheque
                        // throws out of this case, and the finally block still closes the
                        // preloader.
                        DiiaLink diiaLink = Commons.GetDiiaLink(new[] { Convert.ToUInt32(PaymentProvider.CurrentPayment.Cheque) });
                        DiiaStatus diiaStatus = null;
                        if (diiaLink != null)
                        {
                            // Only a Welcome result with a deeplink starts the QR flow; any other
                            // result with a description is just shown as a message for 6000.
                            if (diiaLink.Result == PaymentStatus.Welcome && !string.IsNullOrEmpty(diiaLink.Deeplink))
                            {
                                // The page timer is stretched past the Diia session lifetime by 20
                                // so the screen does not time out while the user scans.
                                Commons.CurentTime = diiaLink.SessionLifetime + 20;
                                Thread thread = null;
                                string threadName = Thread.CurrentThread.Name;
                                Task.Run(() =>
                                {
                                    try
                                    {
                                        thread = Thread.CurrentThread;
                                        thread.SetName(threadName + "/t_184");

                                        _qrPanel = SharedElements.CreateQrCodePanel(diiaLink.Description);
                                        // Closing the QR panel interrupts the polling thread (Thread.Abort
                                        // throws on .NET); the exception in its wait is caught below. The
                                        // task clears thread when it ends, so a pool thread that has moved
                                        // on is not interrupted.
                                        _qrPanel.OnClosed += () =>
                                        {
                                            if (thread != null && thread.IsAlive)
                                                thread.Interrupt();
                                        };
                                        _qrPanel.Show(diiaLink.Deeplink, diiaLink.SessionLifetime * 1000);

                                        Preloader.Instance.Close(true);

                                        // Waits 10 seconds before polling the transfer status,
                                        // which then blocks until the session lifetime allows.
                                        Thread.Sleep(10000);
                                        diiaStatus = new DiyaActions().GetStatusDocumentsTransfer(diiaLink.SessionLifetime, diiaLink.DiiaId);

                                        Commons.CurentTime = 60;
                                        _qrPanel.Close();
                                        Commons.DiiaStatusResultWorker(diiaStatus);
                                        // On success the limits from the matching cheque can only
                                        // widen: the maximum is raised and the minimum lowered,
                                        // never the reverse.
                                        if (diiaStatus.Result == PaymentStatus.OkStatus)
                                        {
                                            if (diiaStatus.Cheques != null && diiaStatus.Cheques.Any())
                                            {
                                                DiiaStatus.PaymentProperties cheque = diiaStatus.Cheques.FirstOrDefault(x => x.ChequeId.ToString() == PaymentProvider.CurrentPayment.Cheque);
                                                if (cheque != null)
                                                {
                                                    if (cheque.MaxPayAmount > _maxAmount)
                                                        _maxAmount = cheque.MaxPayAmount;
                                                    if (_minAmount > cheque.MinPayAmount)
                                                        _minAmount = cheque.MinPayAmount;
                                                }
                                            }

                                            _diiaStatus = diiaStatus;
                                            _buttonDiia.Visibled = false;
                                            // If additional accounts must be filled before paying,
                                            // the attachment dialog opens and its Confirm
                                            // continues in ClickConfirmAttachments; otherwise the
                                            // amounts are updated at once.
                                            var aa = AdditionalAccountHelper.GetAdditionalAccountBeforePay(PaymentProvider.CurrentPayment.AdditionalAccountsGet);
                                            if (aa != null)
                                            {
                                                _attachments = new AttachmentPaymentsDialog(aa.ToList(), PaymentProvider.CurrentPayment.AdditionalAccounts);
                                                _attachments.Confirm += ClickConfirmAttachments;
                                            }
                                            else ChangeSummAfterDiia(diiaStatus);
                                        }
                                    }
                                    catch (ThreadAbortException) { }
                                    catch (Exception Ex)
                                    {
                                        Logs.AppError.Warning(Ex.ToString());
                                    }
                                    // Runs after the catch blocks, so the OnClosed handler sees no
                                    // thread once the task is done.
                                    thread = null;
                                });
                            }
                            //если получили обычное сообщение
                            else if (!string.IsNullOrEmpty(diiaLink.Description))
                                MessageBox.Show(SharedElements.MessageBoxTitle, $"{diiaLink.Description}", MessageBoxButtons.OK, null, 6000);
                        }
                    }
                    finally
                    {
                        // The preloader is closed on every outcome, including when the Diia call
                        // throws.
                        Preloader.Instance.Close(true);
                    }
                    break;

                case "Back":
                    ToHome();
                    break;

                case "Pay":
                    VerifyMinAmount();
                    break;

                case "AddToBasket":
                    AddToBasket();
                    break;

                case "ExactlyAmount":
                    ShowCalc();
                    break;

                case "Pos":
                    SwitchOnVirtualMoney(PayTypeInCalc.Pos);
                    break;

                case "MasterPass":
                    break;

                case "EMoney":
                    SwitchOnVirtualMoney(PayTypeInCalc.Emoney);
                    break;
            }

        }

        /// <summary>
        /// Applies a funds type chosen before this page: cash hides card and e-money, while POS or
        /// e-money opens the calculator for that pay type straight away.
        /// </summary>
        private void ModeWayPaymentPos()
        {
            switch (Commons.FundsType)
            {
                case FundsTypeInTerminalProperties.CashMachineCode:
                    _buttonPos.Visibled = false;
                    if (_buttonEMoney != null)
                        _buttonEMoney.Visibled = false;
                    break;
                case FundsTypeInTerminalProperties.PosCode:
                    SwitchOnVirtualMoney(PayTypeInCalc.Pos);
                    break;
                case FundsTypeInTerminalProperties.EMoneyCode:
                    SwitchOnVirtualMoney(PayTypeInCalc.Emoney);
                    break;
            }
        }

        /// <summary>
        /// Writes the Diia limits for the current cheque into DisplayData, then rebuilds the info
        /// panel, so _minAmount and _maxAmount are read again from that data and replace the values
        /// widened in ButtonClick.
        /// </summary>
        private void ChangeSummAfterDiia(DiiaStatus diiaStatus)
        {

            // Amounts are stored with dots in place of commas, for example 1500,00 becomes
            // 1500.00, whatever the current culture's separator.
            DiiaStatus.PaymentProperties paymentProperties = diiaStatus.Cheques.SingleOrDefault(x => x.ChequeId.ToString() == PaymentProvider.CurrentPayment.Cheque);
            if (paymentProperties != null)
            {
                if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount"))
                    PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"] = paymentProperties.MaxPayAmount.ToCurrencyString().Replace(',', '.');
                else
                    PaymentProvider.CurrentPayment.DisplayData.Add("MaxPayAmount", paymentProperties.MaxPayAmount.ToCurrencyString().Replace(',', '.'));

                if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MinPayAmount"))
                    PaymentProvider.CurrentPayment.DisplayData["MinPayAmount"] = paymentProperties.MinPayAmount.ToCurrencyString().Replace(',', '.');
                else
                    PaymentProvider.CurrentPayment.DisplayData.Add("MinPayAmount", paymentProperties.MinPayAmount.ToCurrencyString().Replace(',', '.'));

                if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("DayMaxPayAmount"))
                    PaymentProvider.CurrentPayment.DisplayData["DayMaxPayAmount"] = paymentProperties.DayMaxPayAmount.ToCurrencyString().Replace(',', '.');
                else
                    PaymentProvider.CurrentPayment.DisplayData.Add("DayMaxPayAmount", paymentProperties.DayMaxPayAmount.ToCurrencyString().Replace(',', '.'));

                // The client info list box (added by Initialize only for the items that show it) is
                // replaced through a deferred action run in Draw, keeping its position in the control list.
                int index = _controls.FindIndex(x => x is ListBoxTexture);
                if (index >= 0) _actionCreateTextureBox = () => _controls[index] = SharedElements.CreateInfoAboutClient();
            }

            // The new info panel and its button replace _buttonInstruction outright; the old
            // button is no longer drawn or clicked.
            Panel panelInfo = PanelsHelper.CreatePanel(
                "~ІНФОРМАЦІЯ / ДЕТАЛІ",
                SharedElements.CreateInfoAboutMinMaxAmount(out _minAmount, out _maxAmount),
                PanelBackground.Dark,
                PanelIcon.Info,
                OpenSansBold16,
                OpenSansBold13,
                500,
                111,
                _minAmount,
                _maxAmount);

            panelInfo.WithShadow = true;

            Button instruction = new Button(30, 220, panelInfo.Rect.Width, panelInfo.Rect.Height)
            {
                Unit = "EnterMoney",
                Name = "Show Payment Details"
            };
            instruction.Controls.Add(panelInfo);
            instruction.OnClickAsync += obj => ExtendedPaymentDetails.Instance.Show(PaymentProvider.CurrentPayment);
            _buttonInstruction = instruction;
        }

        /// <summary>
        /// Runs when the attachment dialog is confirmed: stores the entered accounts, hides the
        /// Diia button and applies the Diia limits.
        /// </summary>
        private void ClickConfirmAttachments()
        {
            _attachments.Visibled = false;
            PaymentProvider.CurrentPayment.AdditionalAccounts = _attachments.GetData();
            _buttonDiia.Visibled = false;
            ChangeSummAfterDiia(_diiaStatus);

            // The dialog is cleared only after a one-second pause; the handler's thread blocks for
            // that second.
            Thread.Sleep(1000);
            _attachments = null;
        }

        /// <summary>
        /// Coin acceptor failures are reported with the current cheque and logged; the error code
        /// and message arguments are not used.
        /// </summary>
        private void CoinAcceptorErrorEvent(byte b, string message)
        {
            ClientMQ.Instance.Send(EventCreator.UI, EventType.CoinAcceptorBuggy, PaymentProvider.CurrentPayment.Cheque);
            Logs.Payments.Error("Ошибка при приеме монеты");
        }
    }
}
