using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Newtonsoft.Json;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Payment.API;
using Terminal.Providers;
using Terminal.Providers.Hardware.BillValidator.VirtualValidator;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Label = XNA.Controls.Label;
using Keys = Microsoft.Xna.Framework.Input.Keys;

namespace Terminal.Payment.UI
{
    internal class EnterMoneyForExactlyAmount : Screen
    {
        private readonly Label _labelPosTermActivated;
        private readonly Label[] _labelsAmount;
        private readonly List<Control> _controls = new List<Control>();
        private readonly Rectangle _rectSourceValidator = LoaderTextureFont.GetRectangle("ValidatorAcceptor");
        private readonly Rectangle _rectSourcePos = LoaderTextureFont.GetRectangle("PosTerminal");
        private readonly Rectangle _rectSourceNote = LoaderTextureFont.GetRectangle("Note");
        private readonly Rectangle[] _rectValidatorDest;
        private readonly Vector2 _vectorValidator = new Vector2(955, 533);
        private readonly Vector2 _vectorPos = new Vector2(1005, 471);
        private readonly Vector2 _vectorNote = new Vector2(964, 545);
        private readonly ButtonZoomable _buttonToPay;
        private readonly ButtonZoomable _buttonToHome;
        private readonly ButtonZoomable _buttonExactAmt;
        private readonly ButtonZoomable _buttonPos;
        private readonly ButtonZoomable _buttonAddToBasket;
        private readonly Button _butAssistance;
        private readonly Panel _panelTotal;
        private ButtonZoomable _buttonEMoney;
        private Button _buttonInstruction;
        private Rectangle _noLogo;
        private Texture2D _textureItem1, _textureItem2, _textureItem3;
        private ListBoxTexture _listBoxTexture;
        private Panel _panelPermanentFee;
        private Thread _startingValidatorThread;
        private bool _amountIsEnough;
        private bool _isImg;
        private bool _messageAboutValidatorFailureShowed;
        private decimal _minAmount;
        private decimal _maxAmount;
        private bool _keyPressed;
        private bool _moneyPaid_in;
        private PayType _payType;
        private string _profile;
        private int _panelPermanentFeeHeight;
        private Image _qrCode;
        private Action _actionCreateTextureBox;

        internal static EnterMoneyForExactlyAmount Instance { get; }

        /// <summary>
        /// A failed construction is logged before rethrowing, because the screen is otherwise
        /// unusable.
        /// </summary>
        static EnterMoneyForExactlyAmount()
        {
            try
            {
                Instance = new EnterMoneyForExactlyAmount();
            }
            catch (Exception ex)
            {
                Logs.AppError.Error(ex.ToString());
                throw;
            }
        }

        private EnterMoneyForExactlyAmount() : base(InterfacePage.EnterMoneyForExactlyAmount)
        {
            #region elements

            _rectValidatorDest = ControlHelper.SpliteRect313Destination(new Rectangle(935, 493, 310, 100), 20);

            _panelTotal = new Panel(560, 493, 345, 320, PanelType.Rounded, ButtonZoomableRadius.All)
            {Color = Color.FromNonPremultiplied(0, 0, 0, 100)};

            // One space width separates captions from values at build time. Relayouts use two
            // spaces.
            int diffBtwBillCreditedAmount = (int) Fonts.OpenSansSemiBold16.MeasureString(" ").X;
            _labelsAmount = new Label[3];
            _labelsAmount[0] = new Label(25, 22, Theme.Instance.GetLabelColor(LabelPurpose.Main1), Fonts.OpenSansSemiBold16);
            _labelsAmount[0].SetText("~Треба внести:\nВнесена сума:\nДо зарахуван.:\nКомісія:");
            _labelsAmount[0].LineSpacing = 1.5;
            _labelsAmount[1] = new Label(diffBtwBillCreditedAmount + _labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width, 22,
                Theme.Instance.GetLabelColor(LabelPurpose.Main2), Fonts.OpenSansBold16);
            _labelsAmount[1].SetText("0\n0\n0\n0");
            _labelsAmount[1].LineSpacing = 1.5;
            _labelsAmount[2] = new Label(280, 22, Theme.Instance.GetLabelColor(LabelPurpose.Main1), Fonts.OpenSansSemiBold16);
            _labelsAmount[2].SetText("~грн.\nгрн.\nгрн.\nгрн.");
            _labelsAmount[2].LineSpacing = 1.5;

            _panelTotal.Controls.Add(_labelsAmount[0]);
            _panelTotal.Controls.Add(_labelsAmount[1]);
            _panelTotal.Controls.Add(_labelsAmount[2]);

            _labelPosTermActivated = new Label(300, 880,
                Theme.Instance.GetLabelColor(LabelPurpose.Main2), Fonts.OpenSansSemiBold22);
            _labelPosTermActivated.SetText("~POS-термінал готовий прийняти вашу карту");

            var arrowToPaymentDetail = SharedElements.Arrow;
            arrowToPaymentDetail.SetPosition(30, 30);
            arrowToPaymentDetail.Angle = 270;

            _buttonToHome = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.UpperLeftCorner20);
            _buttonToHome.SetText("~НАЗАД");
            _buttonToHome.UsualBackColor = _buttonToHome.PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Second);
            _buttonToHome.UsualTextColor = _buttonToHome.PressedTextColor =
                arrowToPaymentDetail.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Second);
            _buttonToHome.Font = Fonts.OpenSansBold18;
            _buttonToHome.Unit = "EnterMoneyExact";
            _buttonToHome.Name = "Back";
            _buttonToHome.Controls.Add(arrowToPaymentDetail);
            _buttonToHome.HoldTimeBeforeNext = true;
            _buttonToHome.OnClickAsync += ButtonClick;
            _buttonToHome.SetSecondaryText("~ввод реквізитів");

            var arrowToPayment = SharedElements.Arrow;
            arrowToPayment.SetPosition(258, 30);
            arrowToPayment.Angle = 90;

            _buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.UpperLeftCorner20);
            _buttonToPay.SetText("~СПЛАТИТИ");
            _buttonToPay.UsualBackColor = _buttonToPay.PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Third);
            _buttonToPay.UsualTextColor = _buttonToPay.PressedTextColor =
                arrowToPayment.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Third);
            _buttonToPay.Font = Fonts.OpenSansBold18;
            _buttonToPay.Unit = "EnterMoneyExact";
            _buttonToPay.Name = "Pay";
            _buttonToPay.HoldTimeBeforeNext = true;
            _buttonToPay.Controls.Add(arrowToPayment);
            _buttonToPay.OnClickAsync += ButtonClick;

            var icon1 = new Image(10, 10, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconWallet"));

            _buttonExactAmt = new ButtonZoomable(20, 210, 305, 90, ButtonZoomableRadius.UpperLeftCorner20);
            _buttonExactAmt.SetText("~Змінити точну");
            _buttonExactAmt.SetSecondaryText("~суму платежу");
            _buttonExactAmt.UsualBackColor = _buttonExactAmt.PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Third);
            _buttonExactAmt.UsualTextColor = _buttonExactAmt.PressedTextColor =
                icon1.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Third);
            _buttonExactAmt.Align = Align.center;
            _buttonExactAmt.Controls.Add(icon1);
            _buttonExactAmt.Font = Fonts.OpenSans18;
            _buttonExactAmt.SecondaryFont = Fonts.OpenSans18;
            _buttonExactAmt.Unit = "EnterMoneyExact";
            _buttonExactAmt.Name = "ExactlyAmount";
            _buttonExactAmt.HoldTimeBeforeNext = true;
            _buttonExactAmt.OnClickAsync += ButtonClick;
            _panelTotal.Controls.Add(_buttonExactAmt);

            var icon2 = new Image(10, 19, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconBankingCard"));

            _buttonPos = new ButtonZoomable(380, 860, 244, 90, ButtonZoomableRadius.UpperLeftCorner20)
            {
                PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Third),
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Third),
                PressedTextColor = icon2.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Third),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Third),
                Align = Align.center,
                Controls = { icon2 },
                Font = Fonts.OpenSansBold18,
                Unit = "EnterMoneyExact",
                Name = "Pos",
                HoldTimeBeforeNext = true
            };
            _buttonPos.SetText("~СПЛАТИТИ\nКАРТКОЮ");
            _buttonPos.OnClickAsync += ButtonClick;

            var icon3 = new Image(19, 19, LoaderTextureFont.Atlas,
                LoaderTextureFont.GetRectangle("IconShoppingCartBig"));

            _buttonAddToBasket = new ButtonZoomable(655, 860, 244, 90, ButtonZoomableRadius.UpperLeftCorner20)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.AddToBasket),
                PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.AddToBasket),
                PressedTextColor = icon2.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Third),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Third),
                Align = Align.center,
                Controls = { icon3 },
                Font = Fonts.OpenSansBold18,
                Unit = InterfacePage.EnterMoney.ToString(),
                Name = "AddToBasket",
                HoldTimeBeforeNext = true,
            };
            _buttonAddToBasket.SetText("~ДОДАТИ\nВ КОШИК");
            _buttonAddToBasket.OnClickAsync += ButtonClick;

            _butAssistance = new Button(0, 0, 250, 92, new Rectangle(630, 1000, 1, 1))
            {
                BackColor = Color.Transparent,
                Unit = "EnterMoneyExact",
                Name = "Assistance",
                PressedColor = Color.Gray * 0.3f,
            };
            // Marks that the customer asked for assistance. The flag is copied into the payment
            // package.
            _butAssistance.OnClickAsync += (obj) => { PaymentProvider.CurrentPayment.Assistance = 1; };
            #endregion

            ControlUtils.OnChangeLanguage += OnChangeLanguage;
        }

        /// <summary>
        /// Realigns the value and unit columns after the text width changes. For example, if the
        /// caption column is 200 px wide at x 25 and two spaces are 10 px, values start at x 235.
        /// </summary>
        private void OnChangeLanguage(string lang)
        {
            int diffBtwBillCreditedAmount = (int) _labelsAmount[0].Font.MeasureString("  ").X;

            _labelsAmount[1].Offset(diffBtwBillCreditedAmount + _labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width -
                                    _labelsAmount[1].Rect.X, 0);

            _labelsAmount[2].Offset(diffBtwBillCreditedAmount * 2 + _labelsAmount[1].Rect.X + _labelsAmount[1].Rect.Width -
                                    _labelsAmount[2].Rect.X, 0);
        }

        internal override bool Initialize(object parameter)
        {
            _keyPressed = false;
            _controls.Clear();
            _qrCode = null;
            #region bild controles

            _controls.Clear();
            if (PaymentProvider.CurrentPayment.DisplayData != null &&
                PaymentProvider.CurrentPayment.DisplayData.ContainsKey("QrCodeTitle"))
            {
                Label qrCodeTitle = null;
                SharedElements.CreateLabelAndQrCodeForEnterMoney(ref qrCodeTitle, ref _qrCode);
                if (_qrCode != null)
                {
                    _controls.Add(_qrCode);
                    if (qrCodeTitle != null)
                        _controls.Add(qrCodeTitle);
                }
            }

            // Earlier cheques are cleared, and the desired amount is taken from the calculator on
            // each entry.
            PrintCheque.Instance.ClearCheques();
            PaymentProvider.CurrentPayment.DesiredAmount = CalcExactlyAmount.CreditedAmount;

            //Error in validator
            _messageAboutValidatorFailureShowed = false;

            //Buttons
            var posMerchant = ApplicationConfig.Instance.PosMerchants?.SingleOrDefault(x => x.Mcc == PaymentProvider.Item.Mcc);
            // The card button appears only when the item's MCC has a POS merchant with a cliche, a
            // terminal is present, and both Pos and Mcc are non-zero. The cliche becomes the
            // profile passed to the terminal.
            if (posMerchant != null && posMerchant.Cliche != null && Equipment.Instance.PosTerminal != null &&
                PaymentProvider.Item.Pos != 0 && PaymentProvider.Item.Mcc != 0)
            {
                _profile = posMerchant.Cliche;
                _buttonPos.Visibled = true;
            }
            else
            {
                _profile = null;
                _buttonPos.Visibled = false;
            }

            _buttonToPay.Visibled = true;
            _buttonToPay.Enabled = false;

            _buttonToHome.Visibled = true;

            _buttonExactAmt.Visibled = PaymentProvider.CurrentPayment.PaymentsBundle == null ||
                                       PaymentProvider.CurrentPayment.PaymentsBundle.IsModifyPayAmount;

            //"Платеж электронными деньгами"
            _buttonEMoney = null;
            _labelPosTermActivated.Visibled = false;

            // The e-wallet button is built per visit. Its size and place depend on whether the
            // card button also shows.
            if (PaymentProvider.Item.EMoney > 0)
            {
                if (_buttonPos.Visibled)
                {
                    _buttonEMoney = new ButtonZoomable(654, 860, 244, 90, ButtonZoomableRadius.UpperLeftCorner20);
                    var icon = new Image(10, 15, LoaderTextureFont.Atlas,
                        LoaderTextureFont.GetRectangle("IconAlfaMoney"));

                    _buttonEMoney.Controls.Add(icon);
                    _buttonEMoney.Font = Fonts.OpenSansBold14;
                    _buttonEMoney.Align = Align.left;
                    _buttonEMoney.SetText("~              СПЛАТИТИ\n              e-ГАМАНЦЕМ");
                }
                else
                {
                    _buttonEMoney = new ButtonZoomable(480, 860, 320, 90, ButtonZoomableRadius.UpperLeftCorner20);
                    var icon = new Image(25, 18, LoaderTextureFont.Atlas,
                        LoaderTextureFont.GetRectangle("IconAlfaMoney"));
                    _buttonEMoney.Controls.Add(icon);
                    _buttonEMoney.Font = Fonts.OpenSansBold17;
                    _buttonEMoney.Align = Align.center;
                    _buttonEMoney.SetText("~СПЛАТИТИ\ne-ГАМАНЦЕМ");
                }

                _buttonEMoney.PressedBackColor =
                    _buttonEMoney.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Third);
                _buttonEMoney.PressedTextColor =
                    _buttonEMoney.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Third);
                _buttonEMoney.Unit = "EnterMoneyExact";
                _buttonEMoney.Name = "EMoney";
                _buttonEMoney.HoldTimeBeforeNext = true;
                _buttonEMoney.OnClickAsync += ButtonClick;

                _controls.Add(_buttonEMoney);

                _buttonEMoney.Visibled = true;
            }

            _payType = PayType.Cash;

            PaymentProvider.CurrentPayment.Type = !PersonalPaymentLogic.IsOpenedSession
                ? PaymentType.BillsFromTu
                : PaymentType.BillsFromPersonalCabinet;

            _isImg = false;
            _buttonToHome.Enabled = true;


            if (PaymentProvider.CurrentPayment.PaymentsBundle == null)
            {
                // For a single payment the exact amount is locked for taxes or when DisplayData
                // sets IsModifyPayAmount to "false". A bundle uses its own flag.
                if (PaymentProvider.Item.Types.Contains((short) PaydeskItemType.Taxes) ||
                    (PaymentProvider.CurrentPayment.DisplayData != null &&
                     PaymentProvider.CurrentPayment.DisplayData.ContainsKey("IsModifyPayAmount") &&
                     PaymentProvider.CurrentPayment.DisplayData["IsModifyPayAmount"] == "false"))
                    _buttonExactAmt.Enabled = false;
                else _buttonExactAmt.Enabled = true;
            }
            else
                _buttonExactAmt.Enabled = PaymentProvider.CurrentPayment.PaymentsBundle.IsModifyPayAmount;

            // Resets the screen timer to 90 s. Card payment raises it to 300 s.
            Commons.CurentTime = 90; //recalc for use pos
            _amountIsEnough = false;
            CalcExactlyAmount.ShownCalculator = false;


            #region determine the filling of the basket

            string actionBack;

            if (PaymentLogicBasket.IsOpenedBasket)
            {
                _buttonToPay.Enabled = false;
                actionBack = "~до кошика платежів";
                _buttonAddToBasket.Visibled = false;
            }
            else
            {
                _buttonAddToBasket.Visibled = true;
                if (!PaymentProvider.CurrentPayment.DisplayData.ContainsKey("pay_amount"))
                {
                    actionBack = ScreenManager.PreviousPage == InterfacePage.MainMenu
                        ? "~до головного меню"
                        : "~скасувати точну суму";
                }
                else
                {
                    actionBack = PaymentProvider.CurrentPayment.AdditionalAccountsGet.Any()
                        ? "~ввод додаткових даних"
                        : "~ввод реквізитів";
                }
            }

            #endregion

            #region illustration acceptance of payment

            try
            {
                // The three logo textures are named Image+1..3. If any one fails to load, the
                // NoLogo sprite is drawn instead.
                _textureItem1 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 1);
                _textureItem2 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 2);
                _textureItem3 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 3);
                _isImg = true;
            }
            catch (Exception)
            {
                _noLogo = LoaderTextureFont.GetRectangle("NoLogo");
                _isImg = false;
            }

            #endregion

            decimal totAmountForDisplay = CalcExactlyAmount.TotalAmount;
            if (Equipment.Instance.CoinAcceptor == null || !Equipment.Instance.CoinAcceptor.IsInitialized)
            {
                // With no working coin acceptor only whole notes can be paid, so a fractional
                // total is rounded up to the next unit. For example, 101.25 is shown as 102.
                if (totAmountForDisplay - (int) totAmountForDisplay > 0)
                    totAmountForDisplay = (int) totAmountForDisplay + 1;
            }

            //Panel amount
            _labelsAmount[0].SetText("~Треба внести:\nВнесена сума:\nДо зарахуван.:\nКомісія:");
            _labelsAmount[1].SetText($"{totAmountForDisplay.ToCurrencyString()}\n0\n0\n0");
            _labelsAmount[2].SetText("~грн.\nгрн.\nгрн.\nгрн.");

            //Text in Back button
            _buttonToHome.SetSecondaryText(actionBack);

            //Info about minAmount maxAmount
            var permamentInfo = SharedElements.CreateInfoAboutMinMaxAmount(out _minAmount, out _maxAmount);
            Panel infoPanel = null;
            var infoTitle = "~ІНФОРМАЦІЯ / ДЕТАЛІ";
            // The number of '{' placeholders in the info text picks the CreatePanel overload. Two
            // means both min and max. With one, min is used when positive, otherwise max.
            if (permamentInfo.Count(x => x == '{') == 2)
                infoPanel = PanelsHelper.CreatePanel(infoTitle, permamentInfo, PanelBackground.Dark,
                    Terminal.Payment.UI.PanelIcon.Info, Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500,
                    111, _minAmount, _maxAmount);
            else if (!permamentInfo.Contains('{'))
                infoPanel = PanelsHelper.CreatePanel(infoTitle, permamentInfo, PanelBackground.Dark,
                    Terminal.Payment.UI.PanelIcon.Info, Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500,
                    111);
            else
            {
                if (permamentInfo.Count(x => x == '{') == 1)
                {
                    if (_minAmount > 0)
                        infoPanel = PanelsHelper.CreatePanel(infoTitle, permamentInfo, PanelBackground.Dark,
                            Terminal.Payment.UI.PanelIcon.Info, Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500,
                            111, _minAmount);
                    else if (_maxAmount > 0)
                        infoPanel = PanelsHelper.CreatePanel(infoTitle, permamentInfo, PanelBackground.Dark,
                            Terminal.Payment.UI.PanelIcon.Info, Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500,
                            111, _maxAmount);
                }
            }

            if (infoPanel != null)
            {
                infoPanel.WithShadow = true;

                _buttonInstruction = new Button(30, 220,
                    infoPanel.Rect.Width, infoPanel.Rect.Height, Rectangle.Empty)
                {
                    Unit = "EnterMoneyExact",
                    Name = "Show Payment Details"
                };
                _buttonInstruction.Controls.Add(infoPanel);
                _buttonInstruction.OnClickAsync += (obj) => ExtendedPaymentDetails.Instance.Show(PaymentProvider.CurrentPayment);
            }
            
            // The fee panel fills the space between the info panel and y = 640.
            _panelPermanentFeeHeight = 640 - infoPanel.Rect.Y - infoPanel.Rect.Height;

            //Information
            SharedElements.PanelAboutReturnNotes.SetPosition(30, 700);

            //commission
            SharedElements.BuildFeeTextForPanel();
            _panelPermanentFee = PanelsHelper.CreatePanel("~КОМІСІЯ", "~~feeRules", PanelBackground.Dark,
                Terminal.Payment.UI.PanelIcon.Percent, Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500,
                _panelPermanentFeeHeight);

            _panelPermanentFee.SetPosition(30, infoPanel.Rect.Y + infoPanel.Rect.Height + 30);

            _panelPermanentFee.WithShadow = true;
            _controls.Add(_panelPermanentFee);

            _controls.Add(_panelTotal);
            _controls.Add(_labelPosTermActivated);
            _controls.Add(SharedElements.LabelSelectedProviderTitle);

            if (SharedElements.LabelSelectedProviderDescription == null)
                SharedElements.UpdateLabelProviderDescription();

            _controls.Add(SharedElements.LabelSelectedProviderDescription);

            _listBoxTexture = SharedElements.CreateInfoAboutClient();
            if (_listBoxTexture != null)
                _controls.Add(_listBoxTexture);

            _controls.Add(_buttonToPay);
            _controls.Add(_buttonExactAmt);
            _controls.Add(_buttonToHome);
            _controls.Add(_buttonPos);
            _controls.Add(_buttonAddToBasket);
            _controls.Add(_butAssistance);

            if (PaymentProvider.Item.EMoney > 0)
                _controls.Add(_buttonEMoney);

            // If the validator is down but a terminal exists, cash mode is switched to card
            // automatically for this item's MCC.
            if (!Commons.IsValidatorWorkingState() && Equipment.Instance.PosTerminal != null &&
                (Commons.FundsType == "cash" || string.IsNullOrEmpty(Commons.FundsType)))
            {
                //switched on POS in direct mode

                Commons.FundsType = "pos";
                Commons.MccForPayWayViaPos = PaymentProvider.Item.Mcc;
            }

            ModeWayPayment();

            ScreenManager.TimeExpired += ScreenManager_TimeExpired;
            _moneyPaid_in = false;
            CalcExactlyAmount.OnCalculatorClosed += CalcExactlyAmount_OnCalculatorClosed;

            // The validator is stopped when payment is card-only or fixed to card. It is also
            // stopped when authorization is needed with a zero non-auth limit and no confirm code
            // yet.
            if (Commons.FundsType == "pos" || PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.POS ||
                (PaymentProvider.CurrentPayment.NeedAuth && PaymentProvider.CurrentPayment.NonAuthLimit == 0 &&
                 PaymentProvider.CurrentPayment.ConfirmCode == null))
                Equipment.Instance.StopValidator();

            #endregion

            return true;
        }

        /// <summary>
        /// On screen timeout with money already inserted, the validator stops and the deposited sum
        /// is paid as an ordinary payment. This happens only if this screen is still current.
        /// </summary>
        private void ScreenManager_TimeExpired()
        {
            if (_moneyPaid_in)
            {
                _buttonToPay.Enabled = false;
                Equipment.Instance.StopValidator();// Останавливаем купюроприемник перед переходом на страницу оплаты
                if (InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForExactlyAmount)
                {
                    PaymentProvider.CurrentPayment.Type = PersonalPaymentLogic.IsOpenedSession
                        ? PaymentType.BillsFromPersonalCabinetPatch
                        : PaymentType.BillsFromTuPatch;
                    Commons.PayOrdinaryPayment(false);
                }
            }
        }

        private void CalcExactlyAmount_OnCalculatorClosed()
        {
            string total;
            if (CalcExactlyAmount.ForPayType != PayTypeInCalc.Note)
                total = CalcExactlyAmount.TotalAmount.ToCurrencyString();
            else
            {
                total = Equipment.Instance.CoinAcceptor != null && Equipment.Instance.CoinAcceptor.IsInitialized
                    ? CalcExactlyAmount.TotalAmount.ToCurrencyString()
                    : RoundInt(CalcExactlyAmount.TotalAmount);
            }

            _labelsAmount[1].SetText(
                $"{total}\n{PaymentProvider.CurrentPayment.TotalAmount.ToCurrencyString()}" +
                $"\n{PaymentProvider.CurrentPayment.AmountToCredited.ToCurrencyString()}" +
                $"\n{PaymentProvider.CurrentPayment.CommissionAmount.ToCurrencyString()}");

            // Keeps the desired amount in step with a newly entered exact amount.
            PaymentProvider.CurrentPayment.DesiredAmount = CalcExactlyAmount.CreditedAmount;
            OnChangeLanguage(ControlUtils.GlobalLang);
        }

        internal override void Remove(InterfacePage nextPage)
        {
            CalcExactlyAmount.OnCalculatorClosed -= CalcExactlyAmount_OnCalculatorClosed;
            ScreenManager.TimeExpired -= ScreenManager_TimeExpired;
            // Unless the next page is one of the questionnaire pages, the back target is reset to
            // the main menu.
            if (!InterfaceSettings.IsEqualsNextPage(InterfacePage.QuestionnaireKeyboardAccept) &&
                !InterfaceSettings.IsEqualsNextPage(InterfacePage.QuestionnaireAccept))
                ScreenManager.PreviousPage = InterfacePage.MainMenu;
            // The validator keeps running only when moving to the EnterMoney page.
            if (!InterfaceSettings.IsEqualsNextPage(InterfacePage.EnterMoney))
                Equipment.Instance.StopValidator(); // Останавливаем купюроприемник перед переходом на страницу оплаты
        }

        internal override void Update(GameTime gameTime)
        {
            if (ExtendedPaymentDetails.Instance.Visibled)
            {
                ExtendedPaymentDetails.Instance.ClickInControl();
            }
            else
            {
                var kstate = Keyboard.GetState();

                // Only with the virtual validator, the numpad inserts test notes. _keyPressed
                // allows one note per press and clears when all keys are up.
                if (Equipment.Instance.Validator is VirtualValidator && !_keyPressed)
                {
                    if (kstate.IsKeyDown(Keys.NumPad1)) EmulateNominal(1);
                    else if (kstate.IsKeyDown(Keys.NumPad2)) EmulateNominal(2);
                    else if (kstate.IsKeyDown(Keys.NumPad3)) EmulateNominal(5);
                    else if (kstate.IsKeyDown(Keys.NumPad4)) EmulateNominal(10);
                    else if (kstate.IsKeyDown(Keys.NumPad5)) EmulateNominal(20);
                    else if (kstate.IsKeyDown(Keys.NumPad6)) EmulateNominal(50);
                    else if (kstate.IsKeyDown(Keys.NumPad7)) EmulateNominal(100);
                    else if (kstate.IsKeyDown(Keys.NumPad8)) EmulateNominal(200);
                    else if (kstate.IsKeyDown(Keys.NumPad9)) EmulateNominal(500);
                }
                else
                {
                    if (!kstate.GetPressedKeys().Any())
                        _keyPressed = false;
                }

                // While a banknote is in transit, input and the calculator are not processed.
                if (Commons.IsMoveBanknote) return;

                CalcExactlyAmount.Update();

                // An open calculator takes all clicks away from the screen controls.
                if (!CalcExactlyAmount.ShownCalculator)
                {
                    //Gui control
                    for (int index = 0; index < _controls.Count; ++index)
                    {
                        _controls[index].ClickInControl();
                    }
                }

                _buttonInstruction?.ClickInControl();
            }
        }

        internal override void Draw(GameTime gameTime)
        {
            // Runs a pending action once on the draw call, then clears it.
            if (_actionCreateTextureBox != null)
            {
                _actionCreateTextureBox();
                _actionCreateTextureBox = null;
            }

            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

            // The validator graphic and notes panel show only in cash mode. Otherwise the terminal
            // image is drawn.
            if (_payType == PayType.Cash)
            {
                for (byte i = 0; i < 7; i++)
                {
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas,
                        _rectValidatorDest[i], LoaderTextureFont.RoundedRect313Radius20[i],
                        _panelTotal.Color);
                }

                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorValidator, _rectSourceValidator,
                    Color.White);

                if (_qrCode != null)
                {
                    // With a QR code shown, only the bottom 30% of the note sprite is drawn, at
                    // 76% width and inset 12%, leaving room for the code.
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Rectangle(
                            (int) _vectorNote.X + (int) (_rectSourceNote.Width * .12),
                            (int) _vectorNote.Y, (int) (_rectSourceNote.Width * .76), (int) (_rectSourceNote.Height * .3)),
                        new Rectangle(_rectSourceNote.X, _rectSourceNote.Y + (int) (_rectSourceNote.Height * .7),
                            _rectSourceNote.Width, (int) (_rectSourceNote.Height * .3)), Color.White);
                }
                else GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorNote, _rectSourceNote, Color.White);

                SharedElements.PanelAboutReturnNotes.Draw(GraphicInstance.SpriteBatch);
            }
            else GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorPos, _rectSourcePos, Color.White);

            if (_isImg)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, SharedElements.LogoBackGroundDest,
                    SharedElements.LogoBackGroundSource, Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas,
                    new Vector2(SharedElements.RectDestLogo[0].X, SharedElements.RectDestLogo[0].Y), _noLogo,
                    Color.White);

            //Gui controls
            for (int index = 0; index < _controls.Count; ++index)
            {
                _controls[index].Draw(GraphicInstance.SpriteBatch);
            }

            _buttonInstruction?.Draw(GraphicInstance.SpriteBatch);

            // The calculator is drawn only when no message box or details overlay is up.
            if (!MessageBox.ExistsAny() && !ExtendedPaymentDetails.Instance.Visibled)
                CalcExactlyAmount.Draw();
            else ExtendedPaymentDetails.Instance.Draw();
        }

        #region Methods

        private void EmulateNominal(int nominal)
        {
            var threadName = Thread.CurrentThread.Name;
            // Runs the deposit off the update thread. Errors are dropped.
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName($"{threadName}/t_112");
                    ReceiveMoney(nominal, MoneyType.Cash);
                }
                catch
                {
                    // ignored
                }
            });
            _keyPressed = true;
        }

        internal bool DefinedBanknote(decimal nominal)
        {
            // Outside note mode (card or e-wallet) any inserted banknote is returned. Clearing
            // IsMoveBanknote releases the input lock taken while the note moves.
            if (CalcExactlyAmount.ForPayType != PayTypeInCalc.Note)
            {
                //Return note
                Logs.BillValidator.Info("Возврат банкноты в режиме работы POS терминала");
                Commons.IsMoveBanknote = false;
                return false;
            }


            // Once the due amount is reached, further notes are returned.
            if (_amountIsEnough)
            {
                Commons.IsMoveBanknote = false;
                return false;
            }
            return true;
        }

        internal void RejectBanknote(string cause, MoneyType type)
        {
            var eventType = EventType.BillValidatorRejecting; // 121
            if (type == MoneyType.Coin) eventType = EventType.CoinAcceptorRejecting; //262
            if (string.IsNullOrEmpty(cause))
                ClientMQ.Instance.Send(EventCreator.Этот, eventType, PaymentProvider.CurrentPayment.Cheque);
            else
                ClientMQ.Instance.Send(EventCreator.Этот, eventType,
                    $"{PaymentProvider.CurrentPayment.Cheque} | {cause}");

            // The reject count travels with the payment and is copied into the basket package in
            // Pay().
            PaymentProvider.CurrentPayment.RejectedNotes++;
        }

        internal bool ReceiveMoney(decimal nominal, MoneyType moneyType)
        {
            // Without a cheque the deposit cannot be tied to a payment. The screen goes to the
            // main menu, and if notes were already counted a restart is also requested. The note
            // is refused by returning false.
            if (string.IsNullOrEmpty(PaymentProvider.PaymentLogic.GetCurrentPayment().Cheque))
            {
                if (PaymentProvider.PaymentLogic.GetCurrentPayment().Nominals.Count > 0)
                {
                    InterfaceSettings.SetCurentPage(InterfacePage.MainMenu, null);
                    ClientMQ.AddCommandRestart("потери ChequeId");
                }
                else
                {
                    InterfaceSettings.SetCurentPage(InterfacePage.MainMenu, null);
                }

                return false;
            }

            Commons.CheckQuestionnaire();

            // Handles the first note of this payment. From here on navigation, exact-amount
            // change, card, e-wallet and basket are all blocked, so the cash cannot be moved
            // elsewhere. Only Pay stays available.
            if (PaymentProvider.CurrentPayment.Nominals.Count == 0)
            {
                if (PaymentLogicBasket.IsOpenedBasket)
                {
                    PaymentLogicBasket.ResetBasket();
                    if (!PersonalPaymentLogic.IsOpenedSession)
                        Commons.SessionTime = 0;
                }

                PaymentProvider.CurrentPayment.DesiredAmount = CalcExactlyAmount.CreditedAmount;
                if (PersonalPaymentLogic.IsOpenedSession)
                    PaymentProvider.CurrentPayment.FromPersonalCab = true;
                _buttonToHome.Enabled = false;
                _buttonExactAmt.Enabled = false;
                _buttonToPay.Enabled = true;
                _buttonPos.Visibled = false;
                _buttonAddToBasket.Visibled = false;
                if (_buttonEMoney != null) _buttonEMoney.Visibled = false;

                // In this branch Nominals was empty, so a basket was already reset just above.
                // This repeat also clears the basket panels.
                if (PaymentLogicBasket.IsOpenedBasket)
                {
                    //next payment, there are already payments in the session, but you need to get into a clean screen 
                    PaymentLogicBasket.ResetBasket();
                    if (!PersonalPaymentLogic.IsOpenedSession)
                        Commons.SessionTime = 0;
                    Basket.Instance.ClearPanels();
                }
            }

            PaymentProvider.CurrentPayment.Type = !PersonalPaymentLogic.IsOpenedSession
                ? PaymentType.BillsFromTu
                : PaymentType.BillsFromPersonalCabinet;

            // AddMoneyCash returns the updated payment, and it replaces CurrentPayment. All
            // amounts read below come from that returned object.
            PaymentProvider.CurrentPayment = PaymentProvider.PaymentLogic.AddMoneyCash(nominal, moneyType);
            Logs.Payments.Debug(
                $"Полная сумма: {PaymentProvider.CurrentPayment.TotalAmount}; сумма к зачислению: {PaymentProvider.CurrentPayment.AmountToCredited}; сума комиссии: {PaymentProvider.CurrentPayment.CommissionAmount}");

            // The first deposit that reaches the due total ends input and pays at once. Any excess
            // is handled as an overpayment in Pay().
            if (CalcExactlyAmount.TotalAmount <= PaymentProvider.CurrentPayment.TotalAmount)
            {
                Logs.Payments.Debug(
                    "Полная сумма в калькуляторе {0}, полная сумма в платеже {1}, банкноты {2}",
                    CalcExactlyAmount.TotalAmount,
                    PaymentProvider.CurrentPayment.TotalAmount,
                    string.Join(", ", PaymentProvider.CurrentPayment.Nominals.Select(x => x.Nominal)));

                _amountIsEnough = true;

                _labelsAmount[0].SetText("~Сума достатня\nВнесена сума:\nБуде зарахов.:\nКомісія:");
                _labelsAmount[1].SetText(
                    $"\n{PaymentProvider.CurrentPayment.TotalAmount}" +
                    $"\n{TrimZero(Math.Round(CalcExactlyAmount.CreditedAmount, 2).ToString(ApplicationConfig.Instance.Culture))}" +
                    $"\n{TrimZero(Math.Round(CalcExactlyAmount.CommissionAmount, 2).ToString(ApplicationConfig.Instance.Culture))}");
                _labelsAmount[2].SetText("~\nгрн.\nгрн.\nгрн.");

                OnChangeLanguage(ControlUtils.GlobalLang);

                Pay();
            }
            else
            {
                //Panel amount
                _labelsAmount[0].SetText(
                    "~Ще треба внес.:\n" +
                    "Внесена сума:\n" +
                    "Буде зарахов.:\n" +
                    "Комісія:");
                if (Equipment.Instance.CoinAcceptor != null && Equipment.Instance.CoinAcceptor.IsInitialized)
                {
                    _labelsAmount[1].SetText((CalcExactlyAmount.TotalAmount - PaymentProvider.CurrentPayment.TotalAmount) +
                                            $"\n{PaymentProvider.CurrentPayment.TotalAmount}" +
                                            $"\n{TrimZero(PaymentProvider.CurrentPayment.AmountToCredited.ToString(ApplicationConfig.Instance.Culture))}" +
                                            $"\n{TrimZero(PaymentProvider.CurrentPayment.CommissionAmount.ToString(ApplicationConfig.Instance.Culture))}");
                }
                else
                {
                    _labelsAmount[1].SetText(
                        $"{RoundInt(CalcExactlyAmount.TotalAmount - PaymentProvider.CurrentPayment.TotalAmount)}" +
                        $"\n{PaymentProvider.CurrentPayment.TotalAmount}" +
                        $"\n{TrimZero(Math.Round(PaymentProvider.CurrentPayment.AmountToCredited, 2).ToString(ApplicationConfig.Instance.Culture))}" +
                        $"\n{TrimZero(Math.Round(PaymentProvider.CurrentPayment.CommissionAmount, 2).ToString(ApplicationConfig.Instance.Culture))}");
                }
                OnChangeLanguage(ControlUtils.GlobalLang);
            }

            // Marks that money is in, so a screen timeout pays what was deposited instead of
            // dropping it.
            _moneyPaid_in = true;

            Commons.Details.Clear();
            return true;
        }

        /// <summary>
        /// Strips trailing zeros after a '.' separator and then the bare '.'. For example, "12.50"
        /// gives "12.5" and "12.00" gives "12". Text without '.' is returned unchanged, so a ','
        /// decimal separator is never trimmed.
        /// </summary>
        private string TrimZero(string text)
        {
            if ((text.Contains(".") && text.EndsWith("0", StringComparison.InvariantCultureIgnoreCase)) ||
                text.EndsWith(".", StringComparison.InvariantCultureIgnoreCase))
            {
                return TrimZero(text.Substring(0, text.Length - 1));
            }

            return text;
        }

        private void Pay()
        {
            _buttonToPay.Enabled = false;
            Equipment.Instance.StopValidator();

            Logs.Payments.Info("Проводим платеж {0}", PaymentProvider.CurrentPayment.Cheque);

            // An overpayment does not go through as an ordinary payment. The payment is wrapped in
            // a basket package with status NotFullMoney, and the screen moves to the basket
            // manager so the remainder can be spent.
            if (PaymentProvider.CurrentPayment.TotalAmount > CalcExactlyAmount.TotalAmount)
            {
                var payment = new PaymentsInBasket(TotalStorage.Instance.MoneyEncashmentData.GetLast().Uid)
                {
                    PayerIdent = PaymentProvider.CurrentPayment.PayerIdent,
                    ConfirmCode = PaymentProvider.CurrentPayment.ConfirmCode,
                    CreatedDT = DateTime.Now,
                    RejectedNotes = PaymentProvider.CurrentPayment.RejectedNotes
                };
                payment.Time = payment.CreatedDT.ToString("yyyy-MM-dd HH:mm:ss");
                payment.Nominals = PaymentProvider.CurrentPayment.Nominals;
                payment.Assistance = PaymentProvider.CurrentPayment.Assistance;

                if (!string.IsNullOrEmpty(payment.ConfirmCode))
                {
                    // The authorization time goes onto this payment and is cleared, so the next
                    // payment cannot reuse it.
                    payment.ConfirmCodeTime = BillingProtocol.AuthorizationTime;
                    BillingProtocol.AuthorizationTime = null;
                }

                if (PaymentProvider.CurrentPayment.Fraud.Count > 0)
                    payment.Fraud = PaymentProvider.CurrentPayment.Fraud;

                if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
                {
                    payment.Payments = PaymentProvider.CurrentPayment.PaymentsBundle.Payments;
                    PaymentType codeTypeForBasket = PaymentType.BasketCash;

                    if (PersonalPaymentLogic.IsOpenedSession)
                        codeTypeForBasket = PaymentType.BasketCashPersonalCabinet;

                    // Each payment in the bundle gets the basket payment type and the full
                    // deposited total, not its own share.
                    for (short i = 0; i < payment.Payments.Length; i++)
                    {
                        payment.Payments[i].PaymentType = codeTypeForBasket;
                        payment.Payments[i].TotalAmount = PaymentProvider.CurrentPayment.TotalAmount;
                    }

                    payment.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                    payment.Status = PaymentStatus.NotFullMoney;

                    // запоминаем ident
                    if (PersonalPaymentLogic.IsOpenedSession)
                        payment.Ident = PersonalPaymentLogic.Ident;
                    else if (PaymentProvider.CurrentPayment.Ident != 0)
                        payment.Ident = PaymentProvider.CurrentPayment.Ident;

                    PaymentLogicBasket.OpenBasket(payment);
                    // For a bundle the basket works out the residue from the deposited total. A
                    // single payment sets it directly below.
                    PaymentLogicBasket.CalcResidue(PaymentProvider.CurrentPayment.TotalAmount);
                }
                else
                {
                    payment.Payments = new IPayment[1];
                    payment.Payments[0] = PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment);
                    payment.Payments[0].TotalAmount = CalcExactlyAmount.TotalAmount;
                    payment.Payments[0].CommissionAmount = CalcExactlyAmount.CommissionAmount;
                    payment.Payments[0].PayAmount = CalcExactlyAmount.CreditedAmount;
                    payment.Payments[0].PaymentType = PersonalPaymentLogic.IsOpenedSession
                        ? PaymentType.BillsFromPersonalCabinet
                        : PaymentType.BillsFromTu;
                    payment.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                    payment.Status = PaymentStatus.NotFullMoney;

                    // For this one item id, only the first additional ident is prefixed and the
                    // package Ident is left unset.
                    if (PaymentProvider.CurrentPayment.ItemId == 1132)
                        PaymentProvider.CurrentPayment.AdditionalIdents[0] =
                            $"SMS на {PaymentProvider.CurrentPayment.AdditionalIdents[0]}";
                    // запоминаем ident
                    else if (PersonalPaymentLogic.IsOpenedSession)
                        payment.Ident = PersonalPaymentLogic.Ident;
                    else if (PaymentProvider.CurrentPayment.Ident != 0)
                        payment.Ident = PaymentProvider.CurrentPayment.Ident;

                    // Residue = deposited − due. For example, 200 deposited against 187.50 due
                    // leaves 12.50 for the basket.
                    PaymentLogicBasket.Residue =
                        PaymentProvider.CurrentPayment.TotalAmount - CalcExactlyAmount.TotalAmount;
                    PaymentLogicBasket.OpenBasket(payment);
                }

                Commons.SessionTime = 60;
                // Adds to the residue the amount returned by CheckContract.GetPaymentForCancel.
                PaymentLogicBasket.AppendResidue(CheckContract.GetPaymentForCancel());

                CalcExactlyAmount.Reset();
                InterfaceSettings.SetCurentPage(InterfacePage.BasketManager, null);
            }
            else //pay exact amount
            {
                // An exact amount is sent as the "Patch" variant of the payment type, as on
                // timeout and in e-money.
                PaymentProvider.CurrentPayment.Type = PersonalPaymentLogic.IsOpenedSession
                    ? PaymentType.BillsFromPersonalCabinetPatch
                    : PaymentType.BillsFromTuPatch;
                Commons.PayOrdinaryPayment(true);
            }
        }

        private void ToHome()
        {
            if (PaymentProvider.Item.Types.Contains((short) PaydeskItemType.MoneyToOther))
            {
                CalcExactlyAmount.Reset();
                InterfaceSettings.SetCurentPage(InterfacePage.MainMenu, null);
            }
            else if (PaymentLogicBasket.IsOpenedBasket)
            {
                CalcExactlyAmount.Reset();
                InterfaceSettings.SetCurentPage(InterfacePage.Basket, null);
            }
            else if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("pay_amount") &&
                     !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["pay_amount"]))
            {
                PaymentProvider.CurrentPayment.Cheque = null;
                if (PaymentProvider.Item.Types.Contains((short) PaydeskItemType.MobileTopup))
                    InterfaceSettings.SetCurentPage(InterfacePage.PhoneTopUpSelectAmt, null);
                else if (PaymentProvider.Item.Types.Contains((short) PaydeskItemType.Taxes))
                {
                    CalcExactlyAmount.Reset();
                    InterfaceSettings.SetCurentPage(InterfacePage.FiscServices, null);
                }
                else
                {
                    if (EnterData.Instance.SkipAndVariantsAccount?.Skip != null &&
                        EnterData.Instance.SkipAndVariantsAccount.Skip.Length ==
                        PaymentProvider.Item.InputFields.Count())
                        EnterData.Instance.ToPreviousPayment();
                    else InterfaceSettings.SetCurentPage(InterfacePage.EnterData, null);
                }
            }
            else
            {
                CalcExactlyAmount.Reset();
                InterfaceSettings.SetCurentPage(
                    ScreenManager.PreviousPage == InterfacePage.MainMenu ? InterfacePage.MainMenu : InterfacePage.EnterMoney, null);
            }
        }

        private void VerifyMinAmount()
        {
            // Ignored while a note is in motion or being accepted, or when this screen is not
            // current.
            if (Commons.IsMoveBanknote || EnterMoney.Instance.NoteAccepting || InterfaceSettings.CurentPage != InterfacePage.EnterMoneyForExactlyAmount)
                return;

            // Too little credited shows the minimum. Less than due lets the customer add money or
            // pay anyway (button index 1).
            if (PaymentProvider.CurrentPayment.AmountToCredited < _minAmount)
            {
                MessageBox.Show(SharedElements.MessageBoxTitle,
                    "~Недостатня сума для зарахування.\nТреба як мінімум {0} грн. для зарахування", MessageBoxButtons.Ok,
                    null, 0, _minAmount);
            }
            else if (PaymentProvider.CurrentPayment.TotalAmount < CalcExactlyAmount.TotalAmount)
            {
                MessageBox.Show(SharedElements.MessageBoxTitle, "~Сума не відповідає вказаній раніше",
                    new[] {"~Додати грошей", "~Все одно\nсплатити"}, (index) =>
                    {
                        if (index == 1) Pay();
                    }, 0);
            }
            else
            {
                _buttonToPay.Enabled = false;
                if (!_buttonToPay.Enabled) return;
                Pay();
            }
        }

        private void AddToBasket()
        {
            // Ignored while a note is being moved or accepted, or when this screen is not current.
            if (Commons.IsMoveBanknote || EnterMoney.Instance.NoteAccepting || InterfaceSettings.CurentPage != InterfacePage.EnterMoneyForExactlyAmount)
                return;
            
            _buttonToPay.Enabled = false;

            MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                "~Ви впевнені, що хочете додати цей платіж до кошика?", MessageBoxButtons.Yes, (index) =>
                {
                    if (index == 0)
                    {
                        // Only a payment with no cash inserted can go to the basket. The amounts
                        // come from the calculator, not from deposits.
                        if (!PaymentProvider.CurrentPayment.Nominals.Any())
                        {
                            if (PaymentProvider.CurrentPayment.PayMethodAvailable == PayType.Cashless)
                                Commons.FundsType = null;
                            Equipment.Instance.StopValidator();
                            Basket.Instance.SetReturnToEnterMoneyForOnePayment();
                            Basket.Instance.ClearPanels();
                            EnterData.Instance.ClearAllRecipient();
                            if (PaymentProvider.CurrentPayment.PaymentsBundle == null)
                            {
                                var paymentMerge = PaymentReduced.ConvertFromPayment(PaymentProvider.CurrentPayment);
                                paymentMerge.TotalAmount = CalcExactlyAmount.TotalAmount;
                                paymentMerge.CommissionAmount = CalcExactlyAmount.CommissionAmount;
                                paymentMerge.DesiredAmount = CalcExactlyAmount.CreditedAmount;

                                InterfaceSettings.SetCurentPage(InterfacePage.Basket, paymentMerge);
                            }
                            else InterfaceSettings.SetCurentPage(InterfacePage.Basket, PaymentProvider.CurrentPayment.PaymentsBundle);
                            // Blocks this callback for 1 s after the page switch.
                            Thread.Sleep(1000);
                        }
                    }
                }, 5000);

            _buttonToPay.Enabled = true;
        }

        private static void ShowCalc()
        {
            // Notes are stopped while the calculator is open. After 1 s the moving-note lock is
            // released.
            Equipment.Instance.StopValidator();
            CalcExactlyAmount.ShownCalculator = true;

            Task.Run(() =>
            {
                Thread.Sleep(1000);

                Commons.IsMoveBanknote =
                    false; // если после входящих нажать кнопку выход, то считаем, что купюработа больше не нужна
            });
        }

        /// <summary>
        /// The validator stops first so no note arrives while fees are recalculated for card.
        /// </summary>
        internal void SwitchOnPos()
        {
            Equipment.Instance.StopValidator();
            RecalcAmountsInCalcForVirtualMoney();
        }

        private void UpdatePanelFee()
        {
            SharedElements.ResetFeeText();
            // Replaces the panel at the same list index, so its draw and click order does not
            // change.
            var itemIndex = _controls.IndexOf(_panelPermanentFee);

            SharedElements.BuildFeeTextForPanel();
            _panelPermanentFee = PanelsHelper.CreatePanel("~КОМІСІЯ", "~~feeRules", PanelBackground.Dark,
                Terminal.Payment.UI.PanelIcon.Percent, Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500,
                _panelPermanentFeeHeight);

            // This uses the instruction button's bounds, which Initialize sizes to the info panel.
            _panelPermanentFee.SetPosition(30,
                _buttonInstruction.Rect.Y + _buttonInstruction.Rect.Height + 30);
            _panelPermanentFee.WithShadow = true;
            _controls[itemIndex] = _panelPermanentFee;
        }

        private void MoveToPos()
        {
            if (_profile == null)
            {
                Logs.AppError.Warning(
                    "Не можна оплачувати картою з profile = null. " + Environment.NewLine + "Виклик з " +
                    Environment.StackTrace);
                return;
            }

            // Only one card payment runs at a time. The flag is checked and set under the shared
            // lock, and the finally block of the worker thread clears it again.
            lock (Commons._lockingObjForPos)
            {
                if (Commons.PosActived) return;
                Commons.PosActived = true;
            }

            Equipment.Instance.StopValidator();
            CalcExactlyAmount.ForPayType = PayTypeInCalc.Pos;

            UpdatePanelFee();

            // The terminal call blocks, so it runs on a background thread. Everything this thread
            // changes on screen is undone in the finally block, whatever the outcome.
            new Thread(() =>
            {
                var status = false;
                try
                {
                    try
                    {
                        ClientMQ.Instance.Send(EventCreator.Этот, EventType.StartPosPayment, PaymentProvider.CurrentPayment.Cheque);

                        // visibility control
                        _labelPosTermActivated.Visibled = true;
                        _buttonPos.Visibled = false;
                        _buttonToHome.Visibled = false;
                        _buttonToPay.Visibled = false;
                        _buttonAddToBasket.Visibled = false;
                        _buttonExactAmt.Visibled = false;
                        if (_buttonEMoney != null) _buttonEMoney.Visibled = false;

                        //panel total
                        _payType = PayType.POS;
                        OnChangeLanguage(ControlUtils.GlobalLang);

                        // оплата
                        // save to DB
                        PaymentProvider.CurrentPayment.POS = new Dictionary<string, object>();

                        var receipt = string.Empty;
                        var posError = false;

                        PaymentProvider.CurrentPayment.PosEncashmentGuid =
                            PaymentProvider.PaymentLogic.CurrentPosEncashment(
                                ApplicationConfig.Instance.Dictionaries.GetItem(PaymentProvider.CurrentPayment.ItemId).Mcc).Id;
                        PaymentProvider.CurrentPayment.GroupId = 0;

                        // The payment is stored before the terminal is charged, with the POS
                        // encashment id. On failure the id is reset to 0 and the payment is stored
                        // again.
                        TotalStorage.Instance.PaymentsData.Store(PaymentProvider.CurrentPayment);

                        //Panel amount
                        _labelsAmount[1].SetText(CalcExactlyAmount.TotalAmount.ToCurrencyString() + "\n0\n0\n0");

                        try
                        {
                            // Waits up to 12 × 100 ms = 1.2 s for the validator-start thread from
                            // ModeWayPayment, which sleeps 1000 ms first. If that thread is still
                            // alive it is aborted on .NET Framework (Thread.Abort throws on .NET,
                            // where it ends on its own: it sees PosActived, set above, and does not
                            // start the bill validator). The loop stops at the first live thread
                            // found.
                            for (byte i = 0; i < 12; i++)
                            {
                                if (_startingValidatorThread != null && _startingValidatorThread.IsAlive)
                                {
                                    try
                                    {
#if NETFRAMEWORK
                                        _startingValidatorThread.Abort();
#endif
                                    }
                                    catch (Exception e)
                                    {
                                        Logs.AppError.Warning(e.ToString());
                                    }
                                    break;
                                }

                                Thread.Sleep(100);
                            }

                            // If the pay mode was switched away from POS while waiting, the
                            // terminal is never charged. The finally block still restores the cash
                            // layout.
                            if (CalcExactlyAmount.ForPayType != PayTypeInCalc.Pos) return;

                            Commons.CurentTime = 300;

                            status = Commons.PayViaPos(CalcExactlyAmount.TotalAmount,
                                PaymentProvider.CurrentPayment.POS,
                                out receipt, _profile, PaymentProvider.CurrentPayment.Cheque,
                                PaymentProvider.CurrentPayment.Cheque);
                        }
                        catch (TimeoutException e)
                        {
                            Logs.Payments.Warning("Оплата отменена по таймауту");
                            PaymentProvider.CurrentPayment.POS.Add("OperationStatus", -1);
                            posError = true;
                            ClientMQ.Instance.Send(EventCreator.Этот, EventType.PosPaymentFailed,
                                $"{e.Message} {PaymentProvider.CurrentPayment.Cheque}");
                        }
                        catch (InvalidOperationException e)
                        {
                            Logs.Payments.Warning("Оплата отменена по техническим проблемам");
                            PaymentProvider.CurrentPayment.POS.Add("OperationStatus", -1);
                            posError = true;
                            ClientMQ.Instance.Send(EventCreator.Этот, EventType.PosPaymentError,
                                $"{e.Message} {PaymentProvider.CurrentPayment.Cheque}");
                        }


                        if (status)
                        {
                            if (PaymentLogicBasket.IsOpenedBasket)
                            {
                                PaymentLogicBasket.ResetBasket();
                                Commons.SessionTime = 0;
                            }

                            Logs.Payments.Info("Формируем платеж");

                            // записать в платеж - о том, что оплата инетренет прошла
                            PaymentProvider.CurrentPayment.POS.Add("OperationStatus", 0);
                            PaymentProvider.CurrentPayment.Receipt = receipt;
                            if (CalcExactlyAmount.ForPayType != PayTypeInCalc.Pos)
                                CalcExactlyAmount.ForPayType = PayTypeInCalc.Pos;
                            // The card amount goes into the payment before Pay(). Pay() then sees
                            // TotalAmount equal to the due amount and takes the exact-amount
                            // branch.
                            PaymentProvider.PaymentLogic.AddMoney(CalcExactlyAmount.TotalAmount, PaymentProvider.Item.Mcc, true);
                            Pay();
                            Thread.Sleep(3000);
                            DepositedSending.Instance.DepositedSendingPosLogs(false);
                        }
                        else
                        {
                            Logs.Payments.Debug("Оплата не успешна в точной сумме");
                            PaymentProvider.CurrentPayment.PosEncashmentGuid = 0;
                            TotalStorage.Instance.PaymentsData.Store(PaymentProvider.CurrentPayment);

                            // Gives the customer 90 s back after the card attempt. The attempt
                            // itself ran with a 300 s limit.
                            Commons.CurentTime = 90; //recalk for pover using POS
                            if (posError)
                            {
                                PaymentProvider.CurrentPayment.Receipt = receipt;
                                PaymentProvider.PaymentLogic.Save();
                                DepositedSending.Instance.DepositedSendingPosLogs(false);
                                // If the cheque is not numeric, chequeId stays 0 and the report is
                                // still sent.
                                ulong.TryParse(PaymentProvider.CurrentPayment.Cheque, out var chequeId);

                                var payPackage = new PayPackage(PaymentProvider.CurrentPayment.PayerIdent, PaymentProvider.CurrentPayment.ConfirmCode,
                                    null, chequeId, PaymentProvider.CurrentPayment.AmountToCredited, PaymentProvider.CurrentPayment.CommissionAmount,
                                    PaymentProvider.CurrentPayment.IncassationUid, PaymentProvider.CurrentPayment.PosEncashmentGuid,
                                    (ushort) PaymentProvider.CurrentPayment.RejectedNotes, PaymentProvider.CurrentPayment.Nominals, PaymentProvider.CurrentPayment.Type,
                                    PaymentProvider.CurrentPayment.Ident, PaymentProvider.CurrentPayment.AdditionalAccounts,
                                    PaymentProvider.CurrentPayment.POS,
                                    PaymentProvider.CurrentPayment.MasterPassCardId, 0, PaymentProvider.CurrentPayment.Assistance);
                                // The credentials are masked before the package is turned into
                                // text for the bug report.
                                payPackage.Login = "******";
                                payPackage.Password = "******";
                                payPackage.ClientKey = string.Empty;

                                ErrorTranslatorViaTelegram.Instance.OnBugReportHandler((byte) Components.ManagerApp,
                                    "Операция оплаты картой прервана по таймауту", payPackage.ToString(), (uint) Guid.NewGuid().GetHashCode());
                                MessageBox.Show(SharedElements.MessageBoxTitle,
                                    "~POS термінал не відповідає.\nЯкщо кошти були списані, зверніться в службу підтримки за номером 0800000000");
                            }
                            else
                            {
                                if (receipt.Contains("дмови:"))
                                    Commons.ShowMessageBoxAboutForbidenPosPay(receipt);

                                if (Commons.FundsType != "pos" && PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.POS &&
                                    ((!PaymentProvider.CurrentPayment.NeedAuth || PaymentProvider.CurrentPayment.NonAuthLimit > 0) ||
                                     PaymentProvider.CurrentPayment.ConfirmCode != null))
                                    Equipment.Instance.StartValidator();
                            }

                            PaymentProvider.CurrentPayment.POS = null;

                            // When the funds type was fixed to card from outside, a failed card
                            // payment leaves the screen instead of falling back to cash.
                            if (Commons.FundsType == "pos") // если скидываемый платеж оплачивается картой, отменяем его
                                ToHome();
                        }
                    }
                    catch (Exception ex)
                    {
                        NetworkCommons.SendBug(ex, true, "Ошибка при оплате POS");
                        // The terminal approved but a later step threw. The timer drops to 3 s and
                        // the POS data is cleared, so the session ends soon after the report.
                        if (status)
                        {
                            Task.Run(() =>
                            {
                                try
                                {
                                    ErrorTranslatorViaTelegram.Instance.OnBugReportHandler((byte) Components.ManagerApp,
                                        JsonConvert.SerializeObject(PaymentProvider.PaymentLogic.GetCurrentPayment()), ex.StackTrace,
                                        (uint) Guid.NewGuid().GetHashCode());
                                }
                                catch (Exception e)
                                {
                                    Logs.AppError.Warning(e.ToString());
                                }
                            });
                            
                            Commons.CurentTime = 3;
                            PaymentProvider.CurrentPayment.POS = null;
                            Thread.Sleep(5000);
                        }

                        if (Commons.FundsType == "pos") // если скидываемый платеж оплачивается картой, отменяем его
                            ToHome();
                    }
                }
                finally
                {
                    // Restores the cash-mode state on every exit path: success, failure, exception
                    // or early return.
                    Commons.PosActived = false;
                    _payType = PayType.Cash;

                    _buttonPos.Visibled = true;
                    _buttonToHome.Visibled = true;
                    _buttonToPay.Visibled = true;
                    _buttonAddToBasket.Visibled = true;
                    // After a card attempt the exact-amount button reappears only for a single
                    // payment, never for a bundle.
                    _buttonExactAmt.Visibled = PaymentProvider.CurrentPayment.PaymentsBundle == null;
                    if (_buttonEMoney != null) _buttonEMoney.Visibled = true;

                    _labelPosTermActivated.Visibled = false;

                    CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;

                    // Card fees can differ from cash fees, so the amount due is recomputed for
                    // cash. A bundle adds its cash-rate fee (false) to its desired amount. A
                    // single payment is reverse-calculated from the credited amount at its
                    // creation time.
                    if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
                    {
                        CalcExactlyAmount.TotalAmount = PaymentProvider.CurrentPayment.PaymentsBundle.DesiredAmount +
                                                        PaymentProvider.CurrentPayment.PaymentsBundle.GetCommisionAmountForDesiredAmount(false);
                    }
                    else
                    {
                        var commission =
                            CommissionsLogic.Instance.GetCommissionReverse(CalcExactlyAmount.CreditedAmount,
                                PaymentProvider.CurrentPayment.Created.Ticks);
                        CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                        CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;

                        //Panel amount
                        _labelsAmount[1].SetText(CalcExactlyAmount.TotalAmount.ToCurrencyString() + "\n0\n0\n0");
                    }

                    OnChangeLanguage(ControlUtils.GlobalLang);
                    // The fee panel was built for POS rates in MoveToPos, so it is rebuilt for the
                    // restored cash rates.
                    UpdatePanelFee();
                
                    ClientMQ.Instance.Send(EventCreator.Этот, EventType.StopPosPayment, null);
                }
            }) {IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_113"}.Start();
        }

        private void MoveOnEMoney()
        {
            try
            {
                var dctBill = new Dictionary<uint, float>();

                // The e-wallet call keys the bill by a numeric cheque. A cheque that does not
                // parse as uint is only logged, and nothing is charged.
                if (UInt32.TryParse(PaymentProvider.CurrentPayment.Cheque, out var chequenum))
                {
                    CalcExactlyAmount.ForPayType = PayTypeInCalc.Emoney;
                    dctBill.Add(chequenum, (float) CalcExactlyAmount.TotalAmount);
                    var phonenumber = PersonalPaymentLogic.IsOpenedSession
                        ? PersonalPaymentLogic.Ident.ToString()
                        : string.IsNullOrEmpty(Commons.LastMobileNumber)
                            ? string.Empty
                            : Commons.LastMobileNumber;

                    var eMoneyId = 0;

                    Logs.Payments.Info("Начало оплаты электронными деньгами Альфа-Банк");

                    // The callback records the e-wallet payment in the database with its status
                    // before the final result arrives.
                    Action<int> changedStatus = ChangePaymentStatusSaveDB;

                    // The return page depends on whether the e-wallet was forced from outside.
                    var returnPage = Commons.FundsType == "e-money"
                        ? PaymentLogicBasket.IsOpenedBasket
                            ? InterfacePage.Basket
                            : InterfacePage.EnterData
                        : InterfacePage.EnterMoneyForExactlyAmount;

                    var result =
                        AuthorizationAPI.Instance.PayAlfaBankElectronicMoney(phonenumber, dctBill, returnPage,
                            out var error, ref eMoneyId, changedStatus);

                    Logs.Payments.Info("Результат платежа по кошельку Альфа-Банк {0} {1} {2}",
                        result, eMoneyId, !string.IsNullOrEmpty(error) ? error : string.Empty);

                    // Success needs both a true result and a positive e-wallet id. The id is
                    // copied to every bundle payment.
                    if (result && eMoneyId > 0)
                    {
                        PaymentProvider.CurrentPayment.EMoneyPaymentId = eMoneyId;
                        if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
                        {
                            foreach (PaymentReduced bundlePayment in PaymentProvider.CurrentPayment.PaymentsBundle.Payments)
                            {
                                bundlePayment.EMoneyPaymentId = eMoneyId;
                            }
                        }

                        if (PaymentLogicBasket.IsOpenedBasket)
                        {
                            PaymentLogicBasket.ResetBasket();
                            Commons.SessionTime = 0;
                        }

                        Logs.Payments.Info("Формируем платеж для проведения");

                        PaymentProvider.PaymentLogic.AddMoney(CalcExactlyAmount.TotalAmount, true);

                        PaymentProvider.CurrentPayment.Type = PersonalPaymentLogic.IsOpenedSession
                            ? PaymentType.BillsFromPersonalCabinetPatch
                            : PaymentType.BillsFromTuPatch;

                        var payment = PaymentProvider.CurrentPayment;
                        payment.Status = PaymentStatus.EnoughMoney;
                        TotalStorage.Instance.PaymentsData.Store(payment);

                        Logs.Payments.Info("Проводим платеж {0}", PaymentProvider.CurrentPayment.Cheque);

                        Commons.PayOrdinaryPayment(true);
                    }
                    else
                    {
                        Logs.Payments.Info("Платеж не был проведен. eMoneyPaymentId:{0}. {1}",
                            eMoneyId, !string.IsNullOrEmpty(error) ? error : string.Empty);

                        if (!result && eMoneyId > 0)
                        {
                            if (error != null && error.Length == 3)
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                    "~Списання коштів не було здійснено. {0}", MessageBoxButtons.Ok,
                                    null, 6000, error[0], error[1], error[2]);
                            else
                                MessageBox.ShowModal(SharedElements.MessageBoxTitle,
                                    "~Списання коштів не було здійснено. {0}", MessageBoxButtons.Ok,
                                    null, 6000);
                        }

                        // When this page is no longer current and the e-wallet was not forced, the
                        // payment returns to note mode. The deposit is zeroed, fees are restored
                        // to the note rate, and this screen is reopened unless the main menu is
                        // current.
                        if (InterfaceSettings.CurentPage != InterfacePage.EnterMoneyForExactlyAmount &&
                            Commons.FundsType != "e-money")
                        {
                            CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;
                            PaymentProvider.CurrentPayment.TotalAmount = 0;
                            var commission = CommissionsLogic.Instance.GetCommissionReverse(CalcExactlyAmount.CreditedAmount,
                                    PaymentProvider.CurrentPayment.Created.Ticks);
                            CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                            CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                            SharedElements.ResetFeeText();
                            if (InterfaceSettings.CurentPage != InterfacePage.MainMenu)
                                InterfaceSettings.SetCurentPage(InterfacePage.EnterMoneyForExactlyAmount, null);
                        }
                        else if (Commons.FundsType == "e-money")
                        {
                            // в этот момент нет элементов с пустой корзиной
                            if (!PaymentLogicBasket.IsOpenedBasket)
                            {
                                Commons.FundsType = null; //set up parameters not selected pay
                                CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;
                                PaymentProvider.CurrentPayment.TotalAmount = 0;
                                SharedElements.ResetFeeText();
                                CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), null, null, true,
                                    PaymentProvider.CurrentPayment.ItemId);

                                if (InterfaceSettings.CurentPage != InterfacePage.MainMenu)
                                    InterfaceSettings.SetCurentPage(InterfacePage.EnterData, null);
                            }
                        }
                    }
                }
                else
                {
                    Logs.AppError.Warning(
                        $"Не удалось расспарсить PaymentProvider.CurrentPayment.Cheque {PaymentProvider.CurrentPayment.Cheque} {Environment.StackTrace}");
                }
            }
            catch (Exception ex)
            {
                NetworkCommons.SendBug(ex, true, "Ошибка при оплате EMonay");
            }
        }

        internal void SwitchOnEMoney()
        {
            if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
            {
                // The argument true gives the bundle's cashless fee and false the cash fee.
                // Confirmation is asked only when cashless costs more.
                var oldFee = PaymentProvider.CurrentPayment.PaymentsBundle.GetCommisionAmountForDesiredAmount(false);
                var newFee = PaymentProvider.CurrentPayment.PaymentsBundle.GetCommisionAmountForDesiredAmount(true);

                if (newFee > oldFee)
                {
                    MessageBox.Show(SharedElements.MessageBoxTitle,
                        "~При безготівковій оплаті сума комісії\nскладе {0} грн., замість {1} грн.",
                        MessageBoxButtons.OkCancel,
                        (index) =>
                        {
                            if (index == 0)
                            {
                                // устанавливаем основные коммиссии
                                CalcExactlyAmount.TotalAmount =
                                    PaymentProvider.CurrentPayment.PaymentsBundle.DesiredAmount + newFee;
                                MoveOnEMoney();
                            }
                            else CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;
                        }, 0, newFee, oldFee);
                }
                else
                {
                    CalcExactlyAmount.TotalAmount = PaymentProvider.CurrentPayment.PaymentsBundle.DesiredAmount + newFee;
                    MoveOnEMoney();
                }
            }
            else
            {
                CalcExactlyAmount.ForPayType = PayTypeInCalc.Emoney;
                var commission = CommissionsLogic.Instance.GetCommissionReverse(CalcExactlyAmount.CreditedAmount,
                        PaymentProvider.CurrentPayment.Created.Ticks);
                // добавляем после расчета минимальной комиссии
                if (Math.Abs(CalcExactlyAmount.CommissionAmount - commission.CurrentAmount) > 0)
                {
                    // итоговая коммиссия отличается, предыдущая комиссия больше
                    if (CalcExactlyAmount.CommissionAmount - commission.CurrentAmount < 0)
                    {
                        MessageBox.Show(SharedElements.MessageBoxTitle,
                            "~При безготівковій оплаті сума комісії\nскладе {0} грн., замість {1} грн.",
                            MessageBoxButtons.OkCancel,
                            (index) =>
                            {
                                if (index == 0)
                                {
                                    // устанавливаем основные коммиссии
                                    CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                                    CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                                    MoveOnEMoney();
                                }
                                else CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;
                            }, 0, commission.CurrentAmount, CalcExactlyAmount.CommissionAmount);
                    }
                    else
                    {
                        CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                        CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                        MoveOnEMoney();
                    }
                }
                else
                {
                    CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                    CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                    MoveOnEMoney();
                }
            }
        }

        private void ChangePaymentStatusSaveDB(int eMoneyId)
        {
            Logs.Payments.Info("Формируем платеж для записи в базу данных");

            PaymentProvider.CurrentPayment.EMoneyPaymentId = eMoneyId;
            if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
            {
                foreach (PaymentReduced bundlePayment in PaymentProvider.CurrentPayment.PaymentsBundle.Payments)
                {
                    bundlePayment.EMoneyPaymentId = eMoneyId;
                }
            }

            PaymentProvider.PaymentLogic.AddMoney(CalcExactlyAmount.TotalAmount, false);

            PaymentProvider.CurrentPayment.Type = PersonalPaymentLogic.IsOpenedSession
                ? PaymentType.BillsFromPersonalCabinetPatch
                : PaymentType.BillsFromTuPatch;

            // An id of 0 marks a failed transfer. Any other id means the payment is waiting for
            // confirmation.
            PaymentProvider.CurrentPayment.Status = eMoneyId == 0
                ? PaymentStatus.MoneyToEmoneyError // ошибка перевода
                : PaymentStatus.EnoughMoneyForEmoneyPayment; // все ок, ждем подтверждение

            var payment = PaymentProvider.CurrentPayment;
            TotalStorage.Instance.PaymentsData.Store(payment);
        }

        private void RecalcAmountsInCalcForVirtualMoney()
        {
            if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
            {
                var oldFee = PaymentProvider.CurrentPayment.PaymentsBundle.GetCommisionAmountForDesiredAmount(false);
                var newFee = PaymentProvider.CurrentPayment.PaymentsBundle.GetCommisionAmountForDesiredAmount(true);

                if (newFee > oldFee)
                {
                    MessageBox.Show(SharedElements.MessageBoxTitle,
                            "~При безготівковій оплаті сума комісії\nскладе {0} грн., замість {1} грн.",
                            MessageBoxButtons.OkCancel,
                            (index) =>
                            {
                                if (index == 0)
                                {
                                    // Once the fee is accepted, the card flow continues with the
                                    // cashless total. If declined, note mode returns, and the
                                    // validator restarts only on a money page and under the same
                                    // cash conditions as ModeWayPayment.
                                    CalcExactlyAmount.TotalAmount =
                                        PaymentProvider.CurrentPayment.PaymentsBundle.DesiredAmount + newFee;
                                    MoveToPos();
                                }
                                else
                                {
                                    CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;

                                    if (InterfaceSettings.CurentPage == InterfacePage.EnterMoney ||
                                        InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForExactlyAmount) // страница для внесения денег
                                    {
                                        if (Commons.FundsType != "pos" && PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.POS &&
                                            ((!PaymentProvider.CurrentPayment.NeedAuth || PaymentProvider.CurrentPayment.NonAuthLimit > 0) ||
                                             PaymentProvider.CurrentPayment.ConfirmCode != null))
                                            Equipment.Instance.StartValidator();
                                    }
                                }
                            }, 0, newFee, oldFee);
                }
                else
                {
                    CalcExactlyAmount.TotalAmount = PaymentProvider.CurrentPayment.PaymentsBundle.DesiredAmount + newFee;
                    MoveToPos();
                }
            }
            else
            {
                CalcExactlyAmount.ForPayType = PayTypeInCalc.Pos;
                var commission = CommissionsLogic.Instance.GetCommissionReverse(CalcExactlyAmount.CreditedAmount,
                        PaymentProvider.CurrentPayment.Created.Ticks);
                // добавляем после расчета минимальной комиссии
                if (Math.Abs(CalcExactlyAmount.CommissionAmount - commission.CurrentAmount) > 0)
                {
                    // итоговая коммиссия отличается, предыдущая комиссия больше
                    if (CalcExactlyAmount.CommissionAmount - commission.CurrentAmount < 0)
                    {
                        MessageBox.Show(SharedElements.MessageBoxTitle,
                            "~При безготівковій оплаті сума комісії\nскладе {0} грн., замість {1} грн.",
                            MessageBoxButtons.OkCancel,
                            (index) =>
                            {
                                if (index == 0)
                                {
                                    //set up principal fees
                                    CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                                    CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                                    MoveToPos();
                                }
                                else
                                {
                                    CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;

                                    if (InterfaceSettings.CurentPage == InterfacePage.EnterMoney ||
                                        InterfaceSettings.CurentPage == InterfacePage.EnterMoneyForExactlyAmount) // страница для внесения денег
                                    {
                                        if (Commons.FundsType != "pos" && PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.POS &&
                                            ((!PaymentProvider.CurrentPayment.NeedAuth || PaymentProvider.CurrentPayment.NonAuthLimit > 0) ||
                                             PaymentProvider.CurrentPayment.ConfirmCode != null))
                                            Equipment.Instance.StartValidator();
                                    }
                                }
                            }, 0, commission.CurrentAmount, CalcExactlyAmount.CommissionAmount);
                    }
                    else
                    {
                        CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                        CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                        MoveToPos();
                    }
                }
                else
                {
                    CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                    CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;

                    MoveToPos();
                }
            }
        }

        /// <summary>
        /// Rounds up unless the fraction is under 0.01. For example, 101.25 gives "102" and 101.005
        /// gives "101". The result is a whole number for note-only payment.
        /// </summary>
        private string RoundInt(decimal number)
        {
            var roundInt = (int) number;
            if (number - roundInt >= 0.01m) roundInt += 1;
            return roundInt.ToString();
        }

        /// <summary>
        /// Shown once per visit. The flag is reset in Initialize.
        /// </summary>
        internal void ShowWarningAboutValidatorError()
        {
            if (!_messageAboutValidatorFailureShowed)
            {
                _messageAboutValidatorFailureShowed = true;
                MessageBox.Show(SharedElements.MessageBoxTitle,
                    "~В даний момент банкнотоприймач не працює.\n\nМожлива оплата карткою", MessageBoxButtons.Ok,
                    null, 15000);
            }
        }

        #endregion

        private void ButtonClick(Control control)
        {
            switch (control.Name)
            {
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
                    SwitchOnPos();
                    break;
                case "EMoney":
                    SwitchOnEMoney();
                    break;
            }
        }

        private void ModeWayPayment()
        {
            // A funds type set elsewhere fixes the pay method. The alternative method buttons are
            // hidden and the calculator mode follows it.
            if (!string.IsNullOrEmpty(Commons.FundsType) ||
                (PaymentLogicBasket.IsOpenedBasket && !string.IsNullOrEmpty(Commons.FundsType)))
            {
                //controlled from abroad
                _buttonPos.Visibled = false;
                if (_buttonEMoney != null) _buttonEMoney.Visibled = false;
                if (Commons.FundsType == "pos") CalcExactlyAmount.ForPayType = PayTypeInCalc.Pos;
                if (Commons.FundsType == "e-money") CalcExactlyAmount.ForPayType = PayTypeInCalc.Emoney;
            }

            // Card and e-wallet flows can show a blocking fee dialog or wait on the network, so
            // they run off the calling thread.
            if (CalcExactlyAmount.ForPayType == PayTypeInCalc.Pos)
            {
                new Thread(() =>
                {
                    try
                    {
                        SwitchOnPos();
                    }
                    catch (Exception e)
                    {
                        Logs.AppError.Warning(e.ToString());
                    }
                }) {IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_114"}.Start();
            }
            else if (CalcExactlyAmount.ForPayType == PayTypeInCalc.Emoney)
            {
                new Thread(() =>
                {
                    try
                    {
                        SwitchOnEMoney();
                    }
                    catch (Exception e)
                    {
                        Logs.AppError.Warning(e.ToString());
                    }
                }) {IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_115"}.Start();
            }
            else if (Commons.FundsType != "pos" && PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.POS &&
                     ((!PaymentProvider.CurrentPayment.NeedAuth || PaymentProvider.CurrentPayment.NonAuthLimit > 0) ||
                      PaymentProvider.CurrentPayment.ConfirmCode != null))
            {
                // The validator starts 1 s later on a separate thread and only if no card payment
                // has begun (MoveToPos sets PosActived, and on .NET Framework aborts this thread).
                _startingValidatorThread = new Thread(() =>
                {
                    Thread.Sleep(1000);
                    if (!Commons.PosActived)
                    {
                        Equipment.Instance.StartValidator();
                        CalcExactlyAmount.ForPayType = PayTypeInCalc.Note;
                    }
                }) {IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_204"};
                _startingValidatorThread.Start();
            }
        }
    }
}
