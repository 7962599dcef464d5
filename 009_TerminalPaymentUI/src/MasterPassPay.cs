/*
 * Runs the terminal screen where a customer pays with a card saved in a wallet: picking a card,
 * entering the amount, then confirming the payment through a QR code. SetData supplies the cards
 * and the cancel/confirm callbacks, and Initialize rebuilds the per-visit panels; both must run
 * before the screen is shown. Update and Draw then switch between three modes using the shared
 * flags _needSelectCard, _showCardsList and _qrcodePanelEnable: card selection, amount entry
 * through the shared CalcExactlyAmount calculator, and the QR confirmation overlay. Pay sets the
 * payment data, starts the payment, and polls its status until it leaves the waiting state or the
 * QR overlay is closed.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using QRCoder;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Mediator;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;
using Image = XNA.Controls.Image;
using static XNA.Controls.ControlHelper;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Single screen instance, reached through Instance; all state lives in its fields and survives
    /// between visits until SetData or Initialize overwrites it.
    /// </summary>
    internal class MasterPassPay : Screen
    {
        /// <summary>
        /// Called with true when the user presses Back and with false whenever the screen is
        /// removed, so SetData must have run before either happens.
        /// </summary>
        private Action<bool> _actionCancel;
        private Action _actionConfirm;
        private Card[] _cards;
        private Card _selectedCard;
        private Panel _panelPermanentFee, _panelTotal, _panelInstruction, _panelCardBG;
        private ListBoxTexture _listBoxTexture;
        private ListBoxUniversal _listBoxCards;
        private Color _textColor;
        private Action _delegateShowInfo;
        private Picture _picture;
        /// <summary>
        /// _needSelectCard puts Update and Draw into card-selection mode; _showCardsList tells
        /// whether the card list picture is currently expanded.
        /// </summary>
        private bool _showCardsList, _needSelectCard;
        /// <summary>
        /// QR texture builder queued by Pay's polling loop and run once by the next Draw, so the
        /// texture is created inside the drawing pass rather than in that loop.
        /// </summary>
        private Action _createTextureQR;
        /// <summary>
        /// Three columns of the amount panel: captions, the numbers, and the currency suffixes,
        /// each holding three lines separated by blank lines.
        /// </summary>
        private Label[] _labelsAmount;
        private Label _labelCardNumber, _labelSelectCard, _labelInstructionToCard;
        private List<Control> _controls;
        private bool _isImg;
        private Rectangle _noLogo, _rectSourceCardType, _rectDestBgForCardsList;
        private Rectangle[] _rectDestFrameForButton, _rectSourceFrameForButton;
        private Texture2D _textureItem1, _textureItem2, _textureItem3;
        private ButtonZoomable _buttonToPay, _buttonToHome, _buttontExactlyAmount, _buttonSelectCard;
        private decimal _minAmount, _maxAmount;
        private List<Control> _qrcodeControls;
        private Texture2D _qrcodeTexture;
        private Label _qrcodeTitle;
        private Button _qrcodeClose, _cardListClose;
        /// <summary>
        /// While true, Pay keeps polling the payment status and Update sends input only to the QR
        /// close button.
        /// </summary>
        private bool _qrcodePanelEnable;
        private Vector2 _qrcodelocation, _destCardType;
        private BillingProtocol _paymentProtocolJson = new BillingProtocol();

        internal static MasterPassPay Instance { get; }

        /// <summary>
        /// A failure while building the screen is logged as fatal and rethrown, so the type cannot
        /// be used afterwards.
        /// </summary>
        static MasterPassPay()
        {
            try
            {
                Instance = new MasterPassPay();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        private MasterPassPay() : base(InterfacePage.PayCardMasterPass)
        {
            // Light card panel on the right; the select-card button, the instruction label and the
            // card number label are placed inside it.
            _panelCardBG = new Panel(935, 493, 315, 320, PanelType.Bordered, ButtonZoomableRadius.Radius20);
            _panelCardBG.Color = Color.Linen;

            // These frame pieces are drawn around the select-card button, which sits at 935+15,
            // 493+157 = 950, 650 inside the card panel, matching this rectangle.
            _rectDestFrameForButton = SpliteRect313Destination(new Rectangle(950, 650, 285, 50), 5);

            _rectSourceFrameForButton = SpliteRect313Source(LoaderTextureFont.GetRectangle("RoundedFrame5"), 5);

            _textColor = Theme.Instance.GetLabelColor(LabelPurpose.GrayDark);

            _labelCardNumber = new Label(22, 234, Color.Black, Fonts.OpenSansBold20);

            _labelSelectCard = new Label(0, 0, _textColor, Fonts.OpenSansSemiBold30);
            _labelSelectCard.SetText("~Виберіть карту");

            _labelInstructionToCard = new Label(15, 107, Color.Gray, Fonts.OpenSans14);
            _labelInstructionToCard.SetSpecialFormatter(arg => ControlHelper.TextBlockLeftAlign(arg, 300, _labelInstructionToCard.Font));
            _labelInstructionToCard.SetText("~Виберіть карту зі списку нижче");

            var arrow = SharedElements.Arrow;
            arrow.SetPosition(30, 30);
            arrow.Angle = 270;
            _buttonToHome = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.Radius20);
            _buttonToHome.SetText("~НАЗАД");
            _buttonToHome.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.PrimaryBlue);
            _buttonToHome.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.PrimaryBlue);
            _buttonToHome.Font = Fonts.OpenSansBold18;
            _buttonToHome.Unit = nameof(MasterPassPay);
            _buttonToHome.Name = "Back";
            _buttonToHome.Controls.Add(arrow);
            _buttonToHome.HoldTimeBeforeNext = true;
            _buttonToHome.OnClickAsync += ToHome;

            var arrow2 = SharedElements.Arrow;
            arrow2.SetPosition(258, 30);
            arrow2.Angle = 90;
            _buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.Radius20);
            _buttonToPay.SetText("~СПЛАТИТИ");
            _buttonToPay.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.SuccessGreen);
            _buttonToPay.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.SuccessGreen);
            _buttonToPay.Font = Fonts.OpenSansBold18;
            _buttonToPay.Unit = nameof(MasterPassPay);
            _buttonToPay.Name = "Pay";
            _buttonToPay.Controls.Add(arrow2);
            _buttonToPay.HoldTimeBeforeNext = true;
            _buttonToPay.OnClickAsync += Pay;

            _panelTotal = new Panel(560, 493, 345, 320, PanelType.Bordered, ButtonZoomableRadius.Radius15);
            // Black at alpha 128, which gives a half-transparent dark background behind the
            // totals.
            _panelTotal.Color = new Color(0,0,0,128);

            var wallet = new Image(10, 10, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconWallet"));
            _buttontExactlyAmount = new ButtonZoomable(20, 210, 305, 90, ButtonZoomableRadius.Radius20);
            _buttontExactlyAmount.SetText("~ВКАЗАТИ СУМУ");
            _buttontExactlyAmount.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.SuccessGreen);
            _buttontExactlyAmount.UsualTextColor = wallet.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.SuccessGreen);
            _buttontExactlyAmount.Align = Align.Center;
            _buttontExactlyAmount.Controls.Add(wallet);
            _buttontExactlyAmount.Font = Fonts.OpenSans16;
            _buttontExactlyAmount.Unit = nameof(MasterPassPay);
            _buttontExactlyAmount.Name = "ExactlyAmount";
            _buttontExactlyAmount.HoldTimeBeforeNext = true;
            _buttontExactlyAmount.OnClickAsync += ShowCalc;
            _panelTotal.Controls.Add(_buttontExactlyAmount);

            _buttonSelectCard = new ButtonZoomable(15, 157, 285, 50, ButtonZoomableRadius.Radius5);
            _buttonSelectCard.Font = Fonts.OpenSans13;
            _buttonSelectCard.Align = Align.Left;
            _buttonSelectCard.UsualBackColor = Color.White;
            _buttonSelectCard.UsualTextColor = Color.Gray;
            _buttonSelectCard.PressedBackColor = Color.AliceBlue;
            _buttonSelectCard.Name = "selectCard";
            _buttonSelectCard.Unit = nameof(MasterPassPay);
            _buttonSelectCard.OnClickAsync += ShowCardsList;

            _panelCardBG.Controls.Add(_buttonSelectCard);
            _panelCardBG.Controls.Add(_labelInstructionToCard);
            _panelCardBG.Controls.Add(_labelCardNumber);

            var qrFont = Fonts.OpenSansSemiBold20;
            // Horizontal start that centres the first line of the QR title; labelWidth below is
            // then the window width less twice that margin, which equals the first line's own
            // width.
            var x = (GraphicInstance.Window.Width - qrFont.MeasureString("Для підтвердження платежу відскануйте QR-код стандартним считувачем").X) / 2;
            _qrcodeTitle = new Label((int)x, 200, _textColor, qrFont);
            var labelWidth = GraphicInstance.Window.Width - _qrcodeTitle.Rect.X * 2;
            // Every line of the title is padded with leading spaces so it is centred within that
            // width, as CountSpacesForQrTitle computes.
            _qrcodeTitle.SetSpecialFormatter(arg => CountSpacesForQrTitle(arg, labelWidth, qrFont));
            _qrcodeTitle.SetText("~Для підтвердження платежу відскануйте QR-код стандартним считувачем\nQR-кодів на Вашому смартфоні та пройдіть 3DS перевірку");

            _cardListClose = new Button(1140, 110, 80, 80, "IconClose");
            _cardListClose.Unit = nameof(MasterPassPay);
            _cardListClose.Visibled = false;
            // Closing the list re-applies the current selection through CardOnChanged; the button
            // is only made visible when an index is already selected, so the index is valid here.
            _cardListClose.OnClickSync += control => CardOnChanged(null, _listBoxCards.SelectedIndex);

            _qrcodeClose = new Button(1140, 110, 80, 80, "IconClose");
            _qrcodeClose.Unit = nameof(MasterPassPay);
            _qrcodeClose.Visibled = false;
            _qrcodeClose.OnClickSync += CloseQrcode;
            _qrcodeTexture = null;
            _qrcodeControls = new List<Control>() { _qrcodeTitle, _qrcodeClose };
            _qrcodePanelEnable = false;
            _createTextureQR = null;

            var fontSpace = Fonts.OpenSansSemiBold16;
            var space = (int)fontSpace.MeasureString("  ").X;
            _labelsAmount = new Label[3];
            _labelsAmount[0] = new Label(25, 15, Theme.Instance.GetLabelColor(LabelPurpose.GrayDark), fontSpace);
            _labelsAmount[0].SetText("~Треба внести:\n\nБуде зараховано:\n\nКомісія:");
            // The value column starts two space-widths to the right of the caption column;
            // OnChangeLanguage repeats this after the captions change width.
            _labelsAmount[1] = new Label(space + _labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width, 15, Theme.Instance.GetLabelColor(LabelPurpose.GrayDark), fontSpace);
            _labelsAmount[1].SetText("0\n\n0\n\n0");
            _labelsAmount[2] = new Label(280, 15, Theme.Instance.GetLabelColor(LabelPurpose.GrayDark), fontSpace);
            _labelsAmount[2].SetText("~грн.\n\nгрн.\n\nгрн.");
            _panelTotal.Controls.Add(_labelsAmount[0]);
            _panelTotal.Controls.Add(_labelsAmount[1]);
            _panelTotal.Controls.Add(_labelsAmount[2]);

            _controls = new List<Control>(20);
            // Keeps the value column aligned when the interface language changes caption widths.
            ControlUtils.OnChangeLanguage += OnChangeLanguage;
        }

        /// <summary>
        /// Prepares the screen for each visit: loads logos, builds the information and fee panels,
        /// rebuilds the clickable control list, and decides whether to ask for a card or an amount
        /// first.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _cardListClose.Visibled = false;
            CorrectTextOnButtonExactlyAmount();

            try
            {
                // All three logo parts must load; if any lookup throws, the screen falls back to
                // the single NoLogo atlas region.
                _textureItem1 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + "1");
                _textureItem2 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + "2");
                _textureItem3 = LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + "3");
                _isImg = true;
            }
            catch (Exception)
            {
                _noLogo = LoaderTextureFont.GetRectangle("NoLogo");
                _isImg = false;
            }

            CalcExactlyAmount.ShownCalculator = false;
            _buttonToHome.Enabled = true;
            _buttontExactlyAmount.Enabled = true;

            // Client info list is optional and only added to the controls when it was created;
            // Remove disposes it.
            _listBoxTexture = SharedElements.CreateInfoAboutClient();

            // Also returns the allowed minimum and maximum amounts through the out fields.
            _panelInstruction = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ",
                SharedElements.CreateInfoAboutMinMaxAmount(out _minAmount, out _maxAmount),
                PanelBackground.Dark, PanelIcon.Info, Fonts.OpenSansBold16, Fonts.OpenSans12, 500, 111);
            _panelInstruction.WithShadow = true;
            _panelInstruction.SetPosition(30, 220);

            // Applies only the acquiring commissions (the regular list is passed as null) with the
            // flag set to true; ToHome puts back both lists with the flag false.
            CommissionsLogic.Instance.SetActualCommissions(PaymentProvider.CurrentPayment.Type, null, PaymentProvider.CurrentPayment.AcquiringCommissions, true, PaymentProvider.CurrentPayment.ItemId);
            SharedElements.BuildFeeTextForPanel();

            // The fee panel fills the space from 30 px below the information panel down to y =
            // 810; with the information panel at y 220 and 111 high it starts at 361 and is 449
            // high.
            _panelPermanentFee = PanelsHelper.CreatePanel("~КОМІСІЯ",
                "~~feeRules",
                PanelBackground.Dark, PanelIcon.Percent, Fonts.OpenSansBold16, Fonts.OpenSans12, 500, 810 - (_panelInstruction.Rect.Y + _panelInstruction.Rect.Height + 30));
            _panelPermanentFee.SetPosition(30, _panelInstruction.Rect.Y + _panelInstruction.Rect.Height + 30);
            _panelPermanentFee.WithShadow = true;

            _controls.Clear();
            _controls.Add(_buttonToPay);
            _controls.Add(_buttonToHome);
            _controls.Add(_buttontExactlyAmount);
            if (_listBoxTexture != null)
                _controls.Add(_listBoxTexture);
            _controls.Add(SharedElements.LabelSelectedProviderTitle);
            _controls.Add(SharedElements.LabelSelectedProviderDescription);
            _controls.Add(_panelInstruction);
            _controls.Add(_panelPermanentFee);
            _controls.Add(_panelTotal);
            _controls.Add(_panelCardBG);

            Label labelTextInfo = null,
                labelAccountNumber = null;
            // Account details are prepared only for invoice payments that do not also ask for a
            // balance.
            if (PaymentProvider.Item.Types.Contains((short)ItemType.PayInvoice) &&
                !PaymentProvider.Item.Types.Contains((short)ItemType.AskBalance))
            {
                labelTextInfo = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.CommissionSign), Fonts.OpenSans17);
                labelTextInfo.SetText("~Кошти будуть зараховані на реквізити:");

                labelAccountNumber = new Label(0, 35, Theme.Instance.GetLabelColor(LabelPurpose.GrayDark), Fonts.OpenSansBold47);

                // Details fall back to the payment's additional identifiers when nothing has been
                // collected yet.
                if (Commons.Details.Count == 0)
                    Commons.Details.AddRange(PaymentProvider.CurrentPayment.AdditionalIdents);

                switch (Commons.Details.Count)
                {
                    // Each character of the account at a position where the mask has '?' becomes
                    // '*'; mask "????1234" turns account 98761234 into ****1234.
                    case 1:
                        var mask = PaymentProvider.Item.InputFields.ElementAt(0).Mask;
                        string account = PaymentProvider.CurrentPayment.AdditionalIdents[0];
                        if (!string.IsNullOrEmpty(mask) && mask.Contains("?"))
                            for (byte i = 0; i < mask.Length; i++)
                                if (mask[i]== '?')
                                    account = account.Remove(i, 1).Insert(i, "*");
                        labelAccountNumber.SetText(account);
                        break;
                    // More detail lines get a smaller font: 2 lines use size 30, 3 use 26, 4 use
                    // 22, and five or more use 18 with a trailing ellipsis line.
                    case 2:
                        labelAccountNumber.Font = Fonts.OpenSansBold30;
                        labelAccountNumber.SetText(string.Join("\n", Commons.Details));
                        break;
                    case 3:
                        labelAccountNumber.Font = Fonts.OpenSansBold26;
                        labelAccountNumber.SetText(string.Join("\n", Commons.Details));
                        break;
                    case 4:
                        labelAccountNumber.Font = Fonts.OpenSansBold22;
                        labelAccountNumber.SetText(string.Join("\n", Commons.Details));
                        break;
                    default:
                        labelAccountNumber.Font = Fonts.OpenSansBold18;
                        labelAccountNumber.SetText(string.Join("\n", Commons.Details) + "\n...");
                        break;
                }
            }

            // Both countdown values are restarted for this screen, the session one only when a
            // personal session is open.
            if (PersonalPaymentLogic.IsOpenedSession)
                Commons.SessionTime = 90;

            Commons.CurentTime = 90;

            // Donations of indefinite amount cannot use the amount button.
            if (PaymentProvider.Item.Types.Contains((short)ItemType.DonationIndefinite))
                _buttontExactlyAmount.Enabled = false;
            else
                _buttontExactlyAmount.Enabled = true;

            // Subscribed on every Initialize and removed in Remove; the two calls must stay paired
            // or the handler would run several times per calculator close.
            CalcExactlyAmount.OnCalculatorClosed += CalcExactlyAmount_OnCalculatorClosed;

            _needSelectCard = false;
            // Without a chosen card the screen opens in card-selection mode; Draw then builds the
            // list picture on demand.
            if (_selectedCard == null)
                _needSelectCard = true;
            else
            {
                // A card is known but no amount yet, so the calculator is opened after a 400 ms
                // delay on a pool thread, letting this screen finish appearing first.
                if (CalcExactlyAmount.TotalAmount == 0)
                {
                    var parentThreadName = Thread.CurrentThread.Name;
                    Task.Run(() =>
                    {
                        try
                        {
                            Thread.CurrentThread.SetName(parentThreadName + "/t_123");
                            Thread.Sleep(400);
                            ShowCalc(null);
                        }
                        catch (Exception ex)
                        {
                            Logs.AppError.Warning(ex.ToString());
                        }
                    });
                }
                else
                {
                    // An amount already exists: the total and commission are recalculated
                    // backwards from the credited amount under the acquiring commissions, so the
                    // totals panel matches them.
                    if (PaymentProvider.CurrentPayment.AcquiringCommissions != null && PaymentProvider.CurrentPayment.AcquiringCommissions.Length > 0)
                    {
                        var commission = CommissionsLogic.Instance.GetCommissionSpecialReverse(PaymentProvider.CurrentPayment.AcquiringCommissions, CalcExactlyAmount.CreditedAmount);
                        CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                        CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                    }

                    _buttonToPay.Enabled = true;
                }
            }

            // The value column is refreshed and realigned in both branches, showing zeros when no
            // amount has been entered.
            if (CalcExactlyAmount.TotalAmount == 0)
            {
                _labelsAmount[1].SetText($"0\n\n0\n\n0");
                OnChangeLanguage(ControlUtils.GlobalLang);
            }
            else
            {
                _labelsAmount[1].SetText(CalcExactlyAmount.TotalAmount + "\n\n" + CalcExactlyAmount.CreditedAmount + "\n\n" + CalcExactlyAmount.CommissionAmount);
                OnChangeLanguage(ControlUtils.GlobalLang);
            }

            return true;
        }

        /// <summary>
        /// Leaves the screen: detaches the calculator handler, reports a non-user cancel, sets the
        /// session value to 1, drops any QR state and closes the preloader.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            CalcExactlyAmount.OnCalculatorClosed -= CalcExactlyAmount_OnCalculatorClosed;
            _actionCancel(false);
            Commons.SessionTime = 1;
            _qrcodePanelEnable = false;
            _qrcodeTexture = null;
            Preloader.Instance.Close(true);

            // The client info list is rebuilt by each Initialize, so the old one is disposed here.
            if (_listBoxTexture != null)
            {
                _listBoxTexture.Dispose();
                _listBoxTexture = null;
            }
        }

        /// <summary>
        /// Routes input by mode: the QR close button alone while a QR overlay is active or its
        /// texture exists, the card list and its close button during card selection, otherwise the
        /// calculator and, only when it is hidden, the regular controls.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (!_qrcodePanelEnable && _qrcodeTexture == null)
            {
                if (_needSelectCard)
                {
                    if (_showCardsList)
                        _listBoxCards.ClickInControl();
                    _cardListClose.ClickInControl();
                }
                else
                {
                    CalcExactlyAmount.Update();
                    if (!CalcExactlyAmount.ShownCalculator)
                    {
                        for (int i = 0; i < _controls.Count; i++)
                        {
                            _controls[i].ClickInControl();
                        }
                    }

                }
            }
            else
                _qrcodeClose.ClickInControl();
        }

        /// <summary>
        /// Draws in layers: title, navigation and logos, the regular controls, the select-card
        /// frame and icon, then the mode-specific overlay on top.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            // Deferred action queued by CreatePictures; it runs once at the start of a frame and
            // is cleared.
            if (_delegateShowInfo != null)
            {
                _delegateShowInfo();
                _delegateShowInfo = null;
            }

            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);

            if (_isImg)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, SharedElements.LogoBackGroundDest, SharedElements.LogoBackGroundSource, Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Vector2(SharedElements.RectDestLogo[0].X, SharedElements.RectDestLogo[0].Y), _noLogo, Color.White);
            }

            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }

            // Seven frame pieces are drawn from the arrays built in the constructor, so those
            // arrays must hold at least seven entries.
            for (byte i = 0; i < 7; i++)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestFrameForButton[i], _rectSourceFrameForButton[i], Color.LightGray);
            }

            GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _destCardType, _rectSourceCardType, Color.White);

            // A vertical separator and a small downward V mark at the right end of the select-card
            // frame (x 950 to 1235, y 650 to 700).
            Primitives2D.DrawLine(GraphicInstance.SpriteBatch, 1185, 650, 1185, 700, Color.LightGray, 1);
            Primitives2D.DrawLine(GraphicInstance.SpriteBatch, 1201, 670, 1211, 680, Color.Gray, 2);
            Primitives2D.DrawLine(GraphicInstance.SpriteBatch, 1210, 680, 1220, 670, Color.Gray, 1);

            // Logos are drawn again after the controls so they stay above anything drawn over the
            // logo area.
            if (_isImg)
            {
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }

            if (_needSelectCard)
            {
                if (_showCardsList)
                {
                    ControlUtils.DrawDisabledBG();
                    Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _rectDestBgForCardsList, Theme.Instance.BgColorBottomLayer);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestBgForCardsList, LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);
                    _labelSelectCard.Draw(GraphicInstance.SpriteBatch);
                    _listBoxCards.Draw(GraphicInstance.SpriteBatch);
                }
                else if (_picture != null)
                    _picture.Draw(GraphicInstance.SpriteBatch);
                else
                    CreatePictures();

                _cardListClose.Draw(GraphicInstance.SpriteBatch);
            }
            else
            {
                // The calculator is hidden while any message box is shown.
                if (!MessageBox.ExistsAny())
                    CalcExactlyAmount.Draw();

                if (_qrcodePanelEnable && _qrcodeTexture != null)
                {
                    ControlUtils.DrawDisabledBG();
                    Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, 100, 150, 1080, 724, Theme.Instance.BgColorBottomLayer);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, new Rectangle(100, 150, 1080, 724), LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);
                    // The 15 px border of the QR image is cut away on each side when it is drawn.
                    GraphicInstance.SpriteBatch.Draw(_qrcodeTexture, _qrcodelocation, new Rectangle(15, 15, _qrcodeTexture.Width - 30, _qrcodeTexture.Height - 30), Color.White);
                    for (byte i = 0; i < _qrcodeControls.Count; i++)
                        _qrcodeControls[i].Draw(GraphicInstance.SpriteBatch);
                }

                // Runs the texture creation queued by Pay, once.
                if (_createTextureQR != null)
                {
                    _createTextureQR();
                    _createTextureQR = null;
                }
            }
        }

        /// <summary>
        /// Centres each line of text within labelWidth by padding it with spaces: a 700 px line in
        /// a 1000 px label with 6 px spaces gets round(300 / 2 / 6) = 25 leading spaces; lines as
        /// wide as the label or wider get none.
        /// </summary>
        private string CountSpacesForQrTitle(string text, int labelWidth, SpriteFont font)
        {
            var splittedLines = text.Split('\n');
            var spaces = new int[splittedLines.Length];
            var widthOneSpace = font.MeasureString(" ").X;
            for (int i = 0; i < splittedLines.Length; i++)
            {
                var width = font.MeasureString(splittedLines[i]).X;
                if (width < labelWidth)
                    spaces[i] = (int)Math.Round((labelWidth - width) / 2f / widthOneSpace, MidpointRounding.AwayFromZero);
            }
            var strings = new string[splittedLines.Length];
            for (int i = 0; i < splittedLines.Length; i++)
                strings[i] = new string(' ', spaces[i]) + splittedLines[i];
            return string.Join("\n", strings);
        }

        /// <summary>
        /// Wraps text into lines at most 600 px wide in OpenSans20 by appending words one by one;
        /// each word that would overflow starts a new line, and every word is followed by a space.
        /// </summary>
        private string ReturnString(string input)
        {
            StringBuilder res = new StringBuilder();
            var stringArray = input.Split(' ');
            res.Clear();
            StringBuilder local = new StringBuilder();
            try
            {
                foreach (var str in stringArray)
                {
                    if (Fonts.OpenSans20.MeasureString(local.ToString() + str).X < 600)
                        local.Append(str + " ");
                    else
                    {
                        res.Append(local.ToString());
                        local.Clear();
                        local.Append("\n" + str + " ");
                    }
                }
                if (local.Length > 0) res.Append(local.ToString());
            }
            catch (Exception)
            {
                Logs.AppError.Warning($"Возвратная строка имела недопустимые символы: {input}");
                ClientMQ.Instance.Send(EventCreator.Receipt, EventType.AttentionNotification, $"Зворотній рядок має неприпустимі символи: {input}");
                return string.Empty;
            }

            return res.ToString();
        }

        /// <summary>
        /// Splits input into plain and bold pieces: text before a "&lt;b" tag is plain, text
        /// between the tag's '&gt;' and "&lt;/b&gt;" is bold with a font picked from the tag's
        /// size.
        /// </summary>
        private void ParseBoldFont(string[] results, SpriteFont[] fonts, string input, int posY)
        {
            List<string> splitRes = new List<string>(10);
            List<SpriteFont> splitFonts = new List<SpriteFont>();

            while (true)
            {
                int indOpen = input.IndexOf("<b");

                if (indOpen < 0)
                {
                    // A trailing plain piece is kept only if it is longer than one character.
                    if (input.Length > 1)
                    {
                        splitRes.Add(input);
                        splitFonts.Add(null);
                    }
                    return;
                }

                if (indOpen > 0)
                {
                    splitRes.Add(input.Substring(0, indOpen));
                    splitFonts.Add(null);
                    input = input.Substring(indOpen).Trim();
                }
                else
                {
                    // An opening tag without a matching "</b>" stops parsing; the rest of the
                    // input is dropped.
                    var indClose = input.IndexOf("</b>");
                    if (indClose < 0)
                        return;

                    var sBold = input.Substring(indOpen);
                    // In this branch indOpen is 0, so this is the text from the tag up to "</b>".
                    var sBoldFont = sBold.Substring(indOpen, indClose);

                    var closeTagOpen = sBoldFont.IndexOf('>');
                    // The size is read from the fourth character to the first '>', so a tag with
                    // one character between 'b' and the number, such as <b=20>, yields "20";
                    // unknown sizes fall back to size 16.
                    var size = sBoldFont.Substring(3, closeTagOpen - 3);

                    SpriteFont font;
                    switch (size)
                    {
                        case "13": font = Fonts.OpenSansSemiBold13; break;
                        case "14": font = Fonts.OpenSansSemiBold14; break;
                        case "18": font = Fonts.OpenSansSemiBold18; break;
                        case "20": font = Fonts.OpenSansSemiBold20; break;
                        case "22": font = Fonts.OpenSansSemiBold22; break;
                        case "24": font = Fonts.OpenSansSemiBold24; break;
                        case "26": font = Fonts.OpenSansSemiBold26; break;
                        case "28": font = Fonts.OpenSansSemiBold28; break;
                        case "32": font = Fonts.OpenSansSemiBold33; break;
                        default: font = Fonts.OpenSansSemiBold16; break;
                    }

                    splitRes.Add(sBoldFont.Substring(closeTagOpen + 1, indClose - closeTagOpen - 1));
                    splitFonts.Add(font);
                    input = input.Substring(indClose + 4).Trim();
                }
            }
        }

        /// <summary>
        /// Starts the payment: without an amount it reopens the calculator instead. Otherwise it
        /// shows the wait page, passes the card id, credited amount and commission to the payment
        /// logic, starts the payment, and then polls the status while the QR overlay is enabled.
        /// </summary>
        private void Pay(Control control)
        {
            if (CalcExactlyAmount.TotalAmount == 0)
            {
                ShowCalc(null);
                return;
            }

            var t = new Dictionary<string, object>(1);
            t.Add("title", "~Оплата карткою");
            InterfaceSettings.SetCurentPage(InterfacePage.Wait, t);
            PaymentProvider.PaymentLogic.SetMasterPassData(_selectedCard.Id, CalcExactlyAmount.CreditedAmount, CalcExactlyAmount.CommissionAmount);

            var result = PaymentProvider.PaymentLogic.Pay();

            // When IsDataValid returns false, status 25 is written and the result page is shown
            // without any QR step.
            if (!IsDataValid())
            {
                PaymentProvider.CurrentPayment.AcquiringStatus = 25;
                InterfaceSettings.SetCurentPage(InterfacePage.PayResult);
                return;
            }

            InterfaceSettings.SetCurentPage(InterfacePage.PayCardMasterPass);

            // Timers are extended for the confirmation step; the QR close button stays hidden at
            // first.
            Commons.CurentTime = 180;
            Commons.SessionTime = 225;
            _qrcodeClose.Visibled = false;
            _qrcodePanelEnable = true;
            while (_qrcodePanelEnable)
                switch (PaymentProvider.CurrentPayment.AcquiringStatus)
                {
                    // Status 20 is the only one that keeps the loop going; any other status leads
                    // to the result page.
                    case 20:
                        if (!Preloader.Instance.Visibled)
                            Preloader.Instance.Show();
                        // The close button appears once the timer value drops below 120, that is
                        // 60 below the 180 set above.
                        if (Commons.CurentTime < 120)
                            _qrcodeClose.Visibled = true;
                        if (_qrcodeTexture == null)
                            _createTextureQR = () => ShowQrcode(PaymentProvider.CurrentPayment.AcquiringConfirmUrl);
                        // Polls every 5 s; the status check is skipped if the overlay was closed
                        // during the wait, and CloseQrcode ending the loop is the only other way
                        // out.
                        Thread.Sleep(5000);
                        if (_qrcodePanelEnable)
                            _paymentProtocolJson.MasterPassCheck(PaymentProvider.CurrentPayment);
                        break;
                    default:
                        InterfaceSettings.SetCurentPage(InterfacePage.PayResult);
                        return;
                }

            Preloader.Instance.Close(false);
        }

        /// <summary>
        /// Returns true only when the payment's acquiring status ends up as one of the listed
        /// codes; the status is refreshed up to three times while the payment is in the Payment
        /// state, stopping at the first listed code, and check failures are logged and retried.
        /// </summary>
        private bool IsDataValid()
        {
            bool result = true;

            var errors = new int[] { -19, 20, 25, 26, 28 };

            if (PaymentProvider.CurrentPayment.Status == PaymentStatus.Payment)
            {
                for (int i = 0; i < 3; i++)
                {
                    try
                    {
                        _paymentProtocolJson.MasterPassCheck(PaymentProvider.CurrentPayment);

                        if (errors.Contains(PaymentProvider.CurrentPayment.AcquiringStatus))
                        {
                            result = false;
                            break;
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning($"Ошибка при попытке отправки команды Check:\n{ex}");
                    }
                }
            }

            if (errors.Contains(PaymentProvider.CurrentPayment.AcquiringStatus))
                result = false;

            // No listed code was reached: a warning with the stack trace is logged and false is
            // returned.
            if (result)
            {
                Logs.AppError.Warning($"Ошибка при попытке получения QR-кода. Ссылка подтверждения не была получена.\n{Environment.StackTrace}");
                return false;
            }
            else
                return true;
        }

        /// <summary>
        /// Builds the QR texture for a URL and centres it; an empty or null URL leaves the previous
        /// state untouched.
        /// </summary>
        private void ShowQrcode(string url, string logoPath = null)
        {
            if (string.IsNullOrEmpty(url))
                return;

            PayloadGenerator.Url urlGenerator = new PayloadGenerator.Url(url);
            var rawData = urlGenerator.ToString();

            QRCodeGenerator qrcodeGenerator = new QRCodeGenerator();
            var qrcodeData = qrcodeGenerator.CreateQrCode(rawData, QRCodeGenerator.ECCLevel.Q);
            var qrcodeBase64 = new Base64QRCode(qrcodeData);
            QRCode qrcode = new QRCode(qrcodeData);
            // The image is first rendered at 10 px per module only to learn its size; the module
            // size is then scaled so the final image is about 3500 px wide, for example 3500 / 410
            // ≈ 8.5, which rounds to 9, with at least 1.
            var tempQR = qrcode.GetGraphic(10);
            var pixelPerModule = (int)Math.Round(3500.0 / tempQR.Width);
            byte[] qrCodeAsPngByteArr = Convert.FromBase64String(qrcodeBase64.GetGraphic(pixelPerModule > 0 ? pixelPerModule : 1));
            using (MemoryStream ms = new MemoryStream(qrCodeAsPngByteArr))
            {
                _qrcodeTexture = Texture2D.FromStream(GraphicInstance.Device, ms);
            }

            // Horizontally centred with 15 px added, because Draw cuts 15 px from each side and
            // starts drawing the smaller image at this point.
            _qrcodelocation = new Vector2((GraphicInstance.Window.Width - _qrcodeTexture.Width) / 2 + 15, (GraphicInstance.Window.Height - _qrcodeTexture.Height) / 2);
        }

        /// <summary>
        /// Closing the QR overlay ends Pay's polling loop through _qrcodePanelEnable and moves to
        /// the result page.
        /// </summary>
        private void CloseQrcode(Control control)
        {
            _qrcodePanelEnable = false;
            _qrcodeTexture = null;
            Preloader.Instance.Close(true);
            InterfaceSettings.SetCurentPage(InterfacePage.PayResult);
        }

        /// <summary>
        /// Back button: restores the regular and acquiring commissions, disables itself so it
        /// cannot be pressed twice, and reports a user cancel.
        /// </summary>
        private void ToHome(Control control)
        {
            CommissionsLogic.Instance.SetActualCommissions(PaymentProvider.CurrentPayment.Type, PaymentProvider.CurrentPayment.Commissions, PaymentProvider.CurrentPayment.AcquiringCommissions, false, PaymentProvider.CurrentPayment.ItemId);
            _buttonToHome.Enabled = false;
            _actionCancel(true);
        }

        /// <summary>
        /// Only raises the calculator flag; Update and Draw then show it. Pay and the delayed tasks
        /// also call it from code.
        /// </summary>
        private static void ShowCalc(Control control)
        {
            CalcExactlyAmount.ShownCalculator = true;
        }

        /// <summary>
        /// After the calculator closes, the totals panel, its alignment, the amount button text and
        /// the pay button state are brought up to date.
        /// </summary>
        private void CalcExactlyAmount_OnCalculatorClosed()
        {
            _labelsAmount[1].SetText(CalcExactlyAmount.TotalAmount + "\n\n" + CalcExactlyAmount.CreditedAmount + "\n\n" + CalcExactlyAmount.CommissionAmount);
            OnChangeLanguage(ControlUtils.GlobalLang);
            CorrectTextOnButtonExactlyAmount();
        }

        /// <summary>
        /// Moves the value column so it starts two space-widths after the caption column: captions
        /// at x 25 and 150 wide with 10 px for two spaces put it at 185, so a label at 180 is
        /// shifted by 5.
        /// </summary>
        private void OnChangeLanguage(string lang)
        {
            int space = (int)_labelsAmount[0].Font.MeasureString("  ").X;
            _labelsAmount[1].Offset(space + _labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width - _labelsAmount[1].Rect.X, 0);
        }

        /// <summary>
        /// Handles a pick from the list: refills the card panel only when a different card was
        /// picked, scrolls the list back to the top, enables Pay if an amount exists, and closes
        /// the list.
        /// </summary>
        private void CardOnChanged(object item, int index)
        {
            if (_selectedCard != _cards[index])
                FillCardData(_cards[index]);
            _listBoxCards.MoveThumb(0);
            if (CalcExactlyAmount.TotalAmount > 0)
                _buttonToPay.Enabled = true;
            CloseCardsList();
        }

        /// <summary>
        /// Shows a card in the card panel and makes it the selected card; the Card object itself is
        /// changed, so its shortened name and dashed number stay on it.
        /// </summary>
        private void FillCardData(Card card)
        {
            var cardName = card.Name;
            ReduceText(ref cardName, 200, _buttonSelectCard.Font);
            card.Name = cardName;
            _buttonSelectCard.SetText(cardName);
            if (!card.Number.Contains("-"))
            {
                // Numbers with spaces get dashes instead; others get a dash after every four
                // digits, inserted from the back (12, 8, 4) so earlier positions are not shifted:
                // 4111111111111111 becomes 4111-1111-1111-1111.
                if (card.Number.Contains(" "))
                    card.Number = card.Number.Replace(" ", "-");
                else
                    card.Number = card.Number.Insert(12, "-").Insert(8, "-").Insert(4, "-");
            }
            _labelCardNumber.SetText(card.Number);

            // Numbers starting with 4 or 5 get their brand icon; any other prefix leaves the icon
            // from the previous card.
            if (card.Number.StartsWith("4"))
            {
                _rectSourceCardType = LoaderTextureFont.GetRectangle("IconVisaBlue");
                _destCardType = new Vector2(1145, 505);
            }
            else if (card.Number.StartsWith("5"))
            {
                _rectSourceCardType = LoaderTextureFont.GetRectangle("IconMasterCard2");
                _destCardType = new Vector2(1145, 505);
            }
            _selectedCard = card;
            Common.Instance.SelectedMasterCard = _selectedCard.Number;
        }

        /// <summary>
        /// Leaves text alone when it fits maxLength in the given font; otherwise cuts it at the
        /// first character where it passes maxLength less 20 px measured in OpenSans16 and appends
        /// "...", so a 200 px limit cuts at 180 px.
        /// </summary>
        private void ReduceText(ref string text, int maxLength, SpriteFont font)
        {
            if (font.MeasureString(text).X > maxLength)
            {
                maxLength -= 20;
                StringBuilder tempText = new StringBuilder(50);
                foreach (var c in text)
                {
                    tempText.Append(c);
                    if (Fonts.OpenSans16.MeasureString(tempText.ToString()).X > maxLength)
                    {
                        tempText.Append("...");
                        text = tempText.ToString();
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Supplies the cards and callbacks for the next visit; cards must not be null. One card is
        /// selected at once and the select button is disabled, while several cards build a new list
        /// and clear any selection.
        /// </summary>
        internal void SetData(Card[] cards, Action<bool> actionCancel, Action actionConfirm)
        {
            _cards = cards;
            _actionCancel = actionCancel;
            _actionConfirm = actionConfirm;

            if (_cards != null && _cards.Length == 1)
            {
                FillCardData(_cards[0]);
                _buttonSelectCard.Enabled = false;
            }
            else
            {
                _selectedCard = null;

                // Each card takes an 80 px row, up to eight rows (640 px); the background adds 120
                // px and is centred vertically, so three cards give a 360 px box at y 332 in a
                // 1024 px high window.
                var height = _cards.Length > 8 ? 640 : 80 * _cards.Length;
                _rectDestBgForCardsList = new Rectangle(100, (GraphicInstance.Window.Height - height - 120) / 2,
                    1080, height + 120);
                _listBoxCards = new ListBoxUniversal(140, _rectDestBgForCardsList.Y + 80, 1000, height, 80);
                for (byte i = 0; i < _cards.Length; i++)
                {
                    var plate = new Plate(0, 1, 998, 78, true);
                    plate.Color = Color.Transparent;
                    var panel = new Panel(0, 1, 104, 78, PanelType.Bordered, ButtonZoomableRadius.Radius5);
                    panel.Color = Color.WhiteSmoke;
                    plate.Controls.Add(panel);
                    // Numbers starting with 5 get the MasterCard icon and all others the Visa
                    // icon.
                    if (_cards[i].Number.StartsWith("5"))
                        plate.Controls.Add(new Image(6, 5, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconMasterCard2")));
                    else
                        plate.Controls.Add(new Image(6, 25, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconVisaBlue")));
                    Label label = new Label(120, 20, _textColor, Fonts.OpenSans20);
                    label.SetText(_cards[i].Number);
                    plate.Controls.Add(label);
                    label = new Label(430, 21, _textColor, Fonts.OpenSans18);
                    label.SetText(_cards[i].Name);
                    plate.Controls.Add(label);
                    _listBoxCards.Add(plate);
                }

                _listBoxCards.IndexOnChanged += CardOnChanged;

                _cardListClose.SetPosition(_listBoxCards.Rect.X + _listBoxCards.Rect.Width, _listBoxCards.Rect.Y - 120);
                _labelSelectCard.SetPosition(140, _rectDestBgForCardsList.Y + 10);

                _picture = null;
                _selectedCard = null;
                _buttonSelectCard.Enabled = true;
            }

            // Pay stays disabled until both a card and an amount are known.
            _buttonToPay.Enabled = false;
        }

        /// <summary>
        /// Draws the card list screen once per language into an off-screen texture and wraps those
        /// textures in a Picture; the list is moved to canvas coordinates for this and then moved
        /// back.
        /// </summary>
        private void CreatePictures()
        {
            var xy = new Vector2(_listBoxCards.Rect.X, _listBoxCards.Rect.Y);
            // On the canvas the list goes to 40, 80; with the canvas drawn at x 100 this matches
            // its on-screen place at 140 and the box top plus 80, and the title at 40 plus 100
            // matches the 140 used on screen.
            _listBoxCards.SetPosition(40, 80);

            var textures = new Dictionary<string, Texture2D>();
            foreach (var lang in ControlUtils.GetAllLanguages())
            {
                TextureCreator textureCreator = new TextureCreator(_rectDestBgForCardsList.Width, _rectDestBgForCardsList.Height, Color.Transparent);
                SpriteBatch sb = textureCreator.GetSpriteBatch();
                var rect = new Rectangle(0, 0, _rectDestBgForCardsList.Width, _rectDestBgForCardsList.Height);
                Label label = new Label(40, 10, _textColor, Fonts.OpenSansSemiBold30);
                label.SetText("~Виберіть карту");

                Primitives2D.FillRectangle(sb, new Rectangle(0, 0, _rectDestBgForCardsList.Width, _rectDestBgForCardsList.Height), Theme.Instance.BgColorBottomLayer);
                sb.Draw(LoaderTextureFont.Atlas, new Rectangle(0, 0, _rectDestBgForCardsList.Width, _rectDestBgForCardsList.Height), LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);
                label.Draw(sb);
                _listBoxCards.Draw(sb);

                textures.Add(lang, textureCreator.GetCanvas());
                textureCreator.Dispose();
            }
            _listBoxCards.SetPosition((int)xy.X, (int)xy.Y);
            _picture = new Picture(textures, 40);
            _picture.OnMaximized += OnMaximizedCardsList;
            _picture.OnMinimized += OnMinimizedCardsList;
            // The list is opened on the next frame through the deferred action run at the start of
            // Draw.
            _delegateShowInfo = () => ShowCardsList(null);
        }

        /// <summary>
        /// When the list picture shrinks back, card selection ends; if no amount exists, the
        /// calculator opens after 400 ms.
        /// </summary>
        private void OnMinimizedCardsList()
        {
            _showCardsList = false;
            _needSelectCard = false;
            if (CalcExactlyAmount.TotalAmount == 0)
            {
                var parentThreadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(parentThreadName + "/t_125");
                        Thread.Sleep(400);
                        ShowCalc(null);
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// The close button is offered only when a card is already selected, so the list cannot be
        /// dismissed without a choice.
        /// </summary>
        private void OnMaximizedCardsList()
        {
            _showCardsList = true;
            if (_listBoxCards.SelectedIndex >= 0)
                _cardListClose.Visibled = true;
        }

        /// <summary>
        /// The select-card button and the deferred first display both expand the list picture and
        /// return the screen to card-selection mode.
        /// </summary>
        private void ShowCardsList(Control control)
        {
            _picture.Maximize(1090, 675);
            _needSelectCard = true;
        }

        private void CloseCardsList()
        {
            _showCardsList = false;
            _cardListClose.Visibled = false;
            _picture.Minimize(1090, 675);
        }

        /// <summary>
        /// Sets the amount button to "enter" or "change" by whether a total exists; Pay is disabled
        /// with no total and enabled only when a card is also selected.
        /// </summary>
        private void CorrectTextOnButtonExactlyAmount()
        {
            if (CalcExactlyAmount.TotalAmount == 0)
            {
                _buttontExactlyAmount.SetText("~ВКАЗАТИ СУМУ");
                _buttonToPay.Enabled = false;
            }
            else
            {
                _buttontExactlyAmount.SetText("~ЗМІНИТИ СУМУ");
                if (_selectedCard != null)
                    _buttonToPay.Enabled = true;
            }
        }
    }
}
