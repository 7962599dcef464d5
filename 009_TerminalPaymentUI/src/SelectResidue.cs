/*
 * Lets the customer decide where leftover money in the basket goes: another service, their own
 * mobile number, or the main menu. A single instance is created by the static constructor. The
 * private constructor builds the fixed labels, the card geometry and the optional own-number
 * button once. Initialize rebuilds the list of visible controls on every visit, using the basket
 * residue, the matching whole-sum tariff and the change-item ranges in the dictionaries; Update
 * and Draw both walk that same list. Clicks go to AnyProvider, which fills PaymentProvider's
 * current payment and moves to the next page, while PayForMyNumber, PhoneNumberExists and
 * ResidueOutOfRange are internal entry points around the own-number autopay.
 */
namespace Terminal.Payment.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using XNA.Controls;
    using Microsoft.Xna.Framework;
    using XNA.Themes;
    using Entities;
    using Service.Loging;
    using Service.Settings;
    using Logic.Payments;

    /// <summary>
    ///     Окно выбора сервиса для зачисления сдачи.
    /// </summary>
    internal class SelectResidue : Screen
    {
        #region variables
        /// <summary>
        ///    Позиция элементов по X1.
        /// </summary>
        private const int BUTTON_X_1 = 30;

        /// <summary>
        ///     Позиция элементов по X2.
        /// </summary>
        private const int BUTTON_X_2 = 450;

        /// <summary>
        ///     Позиция элементов по X3.
        /// </summary>
        private const int BUTTON_X_3 = 870;

        /// <summary>
        ///     Позиция элементов по Y. 
        /// </summary>
        private const int BUTTON_Y = 450;

        /// <summary>
        ///     Ширина кнопали
        /// </summary>
        private const int BUTTON_W = 380;

        /// <summary>
        ///     Высота кнопали
        /// </summary>
        private const int BUTTON_H = 230;
        
        /// <summary>
        ///     Номер последней операции.
        /// </summary>
        private ulong currentGroupId;

        /// <summary>
        ///     Заголовок
        /// </summary>
        private Label labelTitle;

        /// <summary>
        ///     Текст описывающий сдачу.
        /// </summary>
        private Label labelResidueDescription;

        /// <summary>
        ///     Размер сдачи.
        /// </summary>
        private Label labelMoney;

        /// <summary>
        ///     Комментарий.
        /// </summary>
        private Label labelDescription;

        /// <summary>
        ///     Названия кнопок
        /// </summary>
        private Label labelNames;

        /// <summary>
        ///     Все контроллы на экране.
        /// </summary>
        private List<Control> controls;

        /// <summary>
        ///     Печать квитанции.
        /// </summary>
        private ButtonZoomable buttonPrint;

        /// <summary>
        ///     Переход к меню платежей.
        /// </summary>
        private ButtonZoomable buttonSelectFromMenu;

        /// <summary>
        ///     Кнопка оплатить мобильный
        /// </summary>
        private Button payMyPhoneButton;

        /// <summary>
        ///     Кнопки сервисов для зачисления сдачи.
        /// </summary>
        private Button[] servicesButtons;

        /// <summary>
        ///     Области первой карточки.
        /// </summary>
        private Rectangle[] recDestBig1;

        /// <summary>
        ///     Области второй карточки.
        /// </summary>
        private Rectangle[] recDestBig2;

        /// <summary>
        ///     Области третьей карточки.
        /// </summary>
        private Rectangle[] recDestBig3;

        /// <summary>
        ///     Области верхней части первой карточки.
        /// </summary>
        private Rectangle[] recDestSmall1;

        /// <summary>
        ///     Области верхней части второй карточки.
        /// </summary>
        private Rectangle[] recDestSmall2;

        /// <summary>
        ///     Области верхней части третьей карточки.
        /// </summary>
        private Rectangle[] recDestSmall3;

        /// <summary>
        ///     Области тени первой карточки.
        /// </summary>
        private Rectangle[] recDestShadow1;

        /// <summary>
        ///     Области тени второй карточки.
        /// </summary>
        private Rectangle[] recDestShadow2;

        /// <summary>
        ///     Области тени третьей карточки.
        /// </summary>
        private Rectangle[] recDestShadow3;

        /// <summary>
        ///     Иконка оператора KS.
        /// </summary>
        private Image imageKS;

        /// <summary>
        ///     Иконка оператора Vodafone.
        /// </summary>
        private Image imageVodafone;

        /// <summary>
        ///     Иконка оператора Lifecell.
        /// </summary>
        private Image imageLifecell;

        /// <summary>
        ///     Иконка MasterCard.
        /// </summary>
        private Image imageMasterCard;

        /// <summary>
        ///     Иконка Visa.
        /// </summary>
        private Image imageVisa;

        /// <summary>
        ///     Иконка прочих сервисов.
        /// </summary>
        private Image imageVariousProvider;

        /// <summary>
        ///     Цвет кнопок.
        /// </summary>
        private Color cardColor;

        /// <summary>
        ///     Опрация автоплатежа по моему номеру.
        /// </summary>
        private Entities.Item myPhoneItem;

        /// <summary>
        ///     Область атласа для фона кнопки моего номера.
        /// </summary>
        private Rectangle phoneNumberButtonCanvas;

        #region матрешка

        /// <summary>
        ///     Произошло в результате ошибка при получении Cписка кнопок.
        /// </summary>
        private bool exceptionHappened;

        /// <summary>
        ///     Последая проверка была за моим номером телефона?
        /// </summary>
        private bool lastVerifyForMyPhone;

        /// <summary>
        ///     Остаток не достаточен ни для чего.
        /// </summary>
        private bool residueIsNotEnough;

        /// <summary>
        ///     Последняя секунда, для которой обновлен текст "Автозачисление через".
        /// </summary>
        private int lastUpdatedRemainedTime;

        /// <summary>
        ///     Найденый мобильный номер.
        /// </summary>
        private string foundMobileNumber;
        #endregion

        #endregion

        #region constructor
        /// <summary>
        ///     Новый
        /// </summary>
        internal static SelectResidue Instance { get; }

        /// <summary>
        ///     Клиент отказался от авторизации.
        /// </summary>
        internal bool ClientRefusedToAuth { get; set; }

        /// <summary>
        ///     Состатический конструктор.
        /// </summary>
        static SelectResidue()
        {
            // Any failure in the private constructor is logged as fatal and rethrown; because it
            // happens in a type initializer, every later use of SelectResidue fails with a
            // TypeInitializationException rather than getting a half-built Instance.
            try
            {
                Instance = new SelectResidue();
            }
            catch (Exception error)
            {
                Logs.AppError.Fatal(error.ToString());
                throw;
            }
        }

        /// <summary>
        ///     Новая форма
        /// </summary>
        private SelectResidue() : base(InterfacePage.SelectResidue)
        {
            // Atlas source area for the own-number button background; it is cut below into a left
            // edge strip, a middle strip that is stretched, and a right edge strip.
            phoneNumberButtonCanvas = new Rectangle(1945, 410, 45, BUTTON_H);
            // Holds the PackageId of the basket last seen by Initialize; starting at 0 makes the
            // first Initialize take the reset branch for any basket whose PackageId is not 0.
            currentGroupId = 0ul;
            // Card colour for the fallback layout; Draw multiplies it by 0.3f, so the cards are
            // painted as translucent black shapes.
            cardColor = Color.Black;
            #region страница
            // The three 380×230 cards sit at X 30, 450 and 870 with 40 px gaps: 30 + 380 + 40 =
            // 450, and 870 + 380 = 1250 leaves a 30 px margin on the 1280-wide layout also used
            // for centring below. Each card is split with radius 20 into the slices that Draw
            // indexes 0 to 6.
            this.recDestBig1 = ControlHelper.SpliteRect313Destination(new Rectangle(BUTTON_X_1, BUTTON_Y, BUTTON_W, BUTTON_H), 20);
            this.recDestBig2 = ControlHelper.SpliteRect313Destination(new Rectangle(BUTTON_X_2, BUTTON_Y, BUTTON_W, BUTTON_H), 20);
            this.recDestBig3 = ControlHelper.SpliteRect313Destination(new Rectangle(BUTTON_X_3, BUTTON_Y, BUTTON_W, BUTTON_H), 20);
            // The same cards cut to 76 px high; Draw paints these over the full cards, so each
            // card's top strip is covered twice and looks darker.
            this.recDestSmall1 = ControlHelper.SpliteRect313Destination(new Rectangle(BUTTON_X_1, BUTTON_Y, BUTTON_W, 76), 20);
            this.recDestSmall2 = ControlHelper.SpliteRect313Destination(new Rectangle(BUTTON_X_2, BUTTON_Y, BUTTON_W, 76), 20);
            this.recDestSmall3 = ControlHelper.SpliteRect313Destination(new Rectangle(BUTTON_X_3, BUTTON_Y, BUTTON_W, 76), 20);

            // The shadow strip starts 8 px left of the card and is 396 px wide (380 + 2 × 8). It
            // begins 14 px above the bottom edge of slice 6, so it tucks under the card, and it is
            // split into three parts with 8 px ends.
            this.recDestShadow1 = ControlHelper.SpliteRect3x1(new Rectangle(BUTTON_X_1 - 8, this.recDestBig1[6].Y + this.recDestBig1[6].Height - 14, 396, 35), 8);
            this.recDestShadow2 = ControlHelper.SpliteRect3x1(new Rectangle(BUTTON_X_2 - 8, this.recDestBig2[6].Y + this.recDestBig2[6].Height - 14, 396, 35), 8);
            this.recDestShadow3 = ControlHelper.SpliteRect3x1(new Rectangle(BUTTON_X_3 - 8, this.recDestBig3[6].Y + this.recDestBig3[6].Height - 14, 396, 35), 8);
            #endregion

            #region элементы
            // Icons at fixed coordinates inside the three fallback cards; only the fallback branch
            // of Initialize adds them to the controls list.
            this.imageKS = new Image(49, 564, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconKS"));
            this.imageVodafone = new Image(165, 562, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconVodafone"));
            this.imageLifecell = new Image(307, 564, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconLifecell"));
            this.imageVisa = new Image(487, 581, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconVisaWhite"));
            this.imageMasterCard = new Image(677, 564, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconMasterCard2"));
            this.imageVariousProvider = new Image(995, 565, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconOtherServices"));

            this.labelTitle = new Label(30, 119, Theme.Instance.GetLabelColor(LabelPurpose.IconSeparator), Fonts.OpenSans20);
            this.labelTitle.SetText("~Вибір сервісу для зарахування решти");

            // Both labels share Y 119. Control_OnChangeLanguage recomputes labelMoney's X so the
            // amount lands inside the run of spaces that Initialize leaves in the description
            // text.
            this.labelResidueDescription = new Label(980, 119, Theme.Instance.GetLabelColor(LabelPurpose.BlackButtonInactive), Fonts.OpenSans22);
            this.labelMoney = new Label(1120, 119, Theme.Instance.GetLabelColor(LabelPurpose.BlackButtonInactive), Fonts.OpenSansBold22);

            // Measures the hint text once only to get the label's starting X; the formatter below
            // recomputes the position on every SetText.
            ControlHelper.TextCentering(ControlUtils.GetTextForLangAndKey(
               ControlUtils.GlobalLang,
               "~Платіж на вибраний сервіс доданий, але ще залишилися кошти.\nВиберіть ще сервіс для решти"), Fonts.OpenSans18, out var descriptionSize);

            this.labelDescription = new Label((1280 - (int)descriptionSize.X) / 2, 200,
                Theme.Instance.GetLabelColor(LabelPurpose.BlackButtonInactive), Fonts.OpenSans18);
            // Re-centres the label every time its text is set, including after a language change;
            // for example, a text 800 px wide moves the label to X = (1280 − 800) / 2 = 240.
            this.labelDescription.SetSpecialFormatter((arg) =>
            {
                string result = ControlHelper.TextCentering(arg, Fonts.OpenSans18, out var textSize);
                this.labelDescription.SetPosition((1280 - (int)textSize.X) / 2, 200);
                return result;
            });
            this.labelDescription.SetText("~Платіж на вибраний сервіс доданий, але ще залишилися кошти.\nВиберіть ще сервіс для решти");

            // Captions for the three fallback cards; the runs of spaces push the second and third
            // captions over the second and third cards, so the spacing depends on the font width.
            this.labelNames = new Label(90, 470, Theme.Instance.GetLabelColor(LabelPurpose.BlackButtonInactive), Fonts.OpenSans16);
            this.labelNames.SetText("~На мобільний телефон                       " +
                "Переказ на будь-яку карту України                       Обрати будь-який сервіс");
            #endregion

            // The own-number button exists only when dictionary item 2931 is found; otherwise
            // payMyPhoneButton stays null, and Initialize never offers it because its condition
            // requires myPhoneItem. PayForMyNumber uses the same item id.
            this.myPhoneItem = ApplicationConfig.Instance.Dictionaries.GetItem(2931);
            if (this.myPhoneItem != null)
            {
                // The button is created at 0,0 and Initialize places it with SetPosition like the
                // other service buttons. AnyProvider switches on its Name "Мій номер", so changing
                // that name breaks routing.
                this.payMyPhoneButton = new Button(0, 0, BUTTON_W, BUTTON_H);
                this.payMyPhoneButton.Name = "Мій номер";
                this.payMyPhoneButton.Unit = nameof(SelectResidue);
                this.payMyPhoneButton.OnClickAsync += AnyProvider;
                // Three-slice background: x1 is 15 px wide at 0, x2 starts at 14 and is 351 px
                // wide, reaching 365, where x3 starts and adds 15 px, giving 380 in total. All
                // three take the GSButton background colour.
                Image x1 = new Image(0, 0, 15, 229, LoaderTextureFont.Atlas, new Rectangle(this.phoneNumberButtonCanvas.X, this.phoneNumberButtonCanvas.Y, 15, BUTTON_H));
                x1.Color = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GSButton);
                Image x2 = new Image(14, 0, 351, 229, LoaderTextureFont.Atlas, new Rectangle(this.phoneNumberButtonCanvas.X + 15, this.phoneNumberButtonCanvas.Y, 15, BUTTON_H));
                x2.Color = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GSButton);
                Image x3 = new Image(365, 0, 15, 229, LoaderTextureFont.Atlas, new Rectangle(this.phoneNumberButtonCanvas.X + BUTTON_X_1, this.phoneNumberButtonCanvas.Y, 15, BUTTON_H));
                x3.Color = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GSButton);
                this.payMyPhoneButton.Controls.Add(x1);
                this.payMyPhoneButton.Controls.Add(x2);
                this.payMyPhoneButton.Controls.Add(x3);

                Label label = new Label(0, 0, Theme.Instance.GetUsualButtonText(ButtonPurpose.GSButton), Fonts.OpenSansSemiBold14);
                // Centres the caption across the 380 px button width, 25 px below the button's
                // top. It uses the button's Rect at the moment SetText is called.
                label.SetSpecialFormatter((arg) =>
                {
                    label.SetPosition((int)(380 - label.Font.MeasureString(arg).X) / 2 + this.payMyPhoneButton.Rect.X, 25 + this.payMyPhoneButton.Rect.Y);
                    return arg;
                });
                this.payMyPhoneButton.Controls.Add(label);
                label.SetText("~На номер телефону");

                Label phoneLabel = new Label(0, 0, Theme.Instance.GetUsualButtonText(ButtonPurpose.GSButton), Fonts.OpenSansBold28);
                // Initialize and Draw find these labels inside the button's Controls by the names
                // "Phone" and "Remain", so the names must stay unique there.
                phoneLabel.Name = "Phone";
                phoneLabel.SetSpecialFormatter((arg) =>
                {
                    // Same centring 115 px below the top; for example, a number 200 px wide on a
                    // button at X 450 goes to (380 − 200) / 2 + 450 = 640.
                    phoneLabel.SetPosition((int)(380 - phoneLabel.Font.MeasureString(arg).X) / 2 + this.payMyPhoneButton.Rect.X, 115 + this.payMyPhoneButton.Rect.Y);
                    return arg;
                });
                this.payMyPhoneButton.Controls.Add(phoneLabel);

                Label timeRemainLabel = new Label(0, 0, Theme.Instance.GetUsualButtonText(ButtonPurpose.GSButton), Fonts.OpenSans14);
                timeRemainLabel.Name = "Remain";
                timeRemainLabel.SetSpecialFormatter((arg) =>
                {
                    // The countdown line, centred the same way 180 px below the button's top.
                    timeRemainLabel.SetPosition((int)(380 - timeRemainLabel.Font.MeasureString(arg).X) / 2 + this.payMyPhoneButton.Rect.X, 180 + this.payMyPhoneButton.Rect.Y);
                    return arg;
                });
                this.payMyPhoneButton.Controls.Add(timeRemainLabel);
            }

            // Print button; tapping it only shows a notice (see Print). Initialize enables it only
            // when a printer is present.
            Image imagePrint = new Image(20, 35, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconPrinterSmall"));
            this.buttonPrint = new ButtonZoomable(255, 860, 360, 90, ButtonZoomableRadius._20);
            this.buttonPrint.Unit = nameof(SelectResidue);
            this.buttonPrint.Name = "Печать";
            this.buttonPrint.Font = Fonts.OpenSansBold18;
            this.buttonPrint.PressedBackColor =
                this.buttonPrint.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GSButton);
            this.buttonPrint.UsualTextColor =
                this.buttonPrint.PressedTextColor =
                    imagePrint.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.GSButton);
            this.buttonPrint.OnClickAsync += Print;
            this.buttonPrint.SetText("~ДРУК\nКВИТАНЦІЇ");
            this.buttonPrint.Align = Align.Inwards;
            this.buttonPrint.Controls.Add(imagePrint);

            Image imageSearch = new Image(28, 28, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconSearch"));
            // Button that leads back to the menu; it shares the AnyProvider handler and is routed
            // by its Name "Вибрати з меню".
            this.buttonSelectFromMenu = new ButtonZoomable(665, 860, 360, 90, ButtonZoomableRadius._20);
            this.buttonSelectFromMenu.Unit = nameof(SelectResidue);
            this.buttonSelectFromMenu.Name = "Вибрати з меню";
            this.buttonSelectFromMenu.Font = Fonts.OpenSansBold18;
            this.buttonSelectFromMenu.PressedBackColor =
                this.buttonSelectFromMenu.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.GSButton);
            this.buttonSelectFromMenu.UsualTextColor =
                this.buttonSelectFromMenu.PressedTextColor =
                    imageSearch.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.GSButton);
            this.buttonSelectFromMenu.OnClickAsync += AnyProvider;
            this.buttonSelectFromMenu.SetText("~ОБРАТИ ІНШУ\nПОСЛУГУ");
            this.buttonSelectFromMenu.Align = Align.OutWards;
            this.buttonSelectFromMenu.Controls.Add(imageSearch);

            // Refilled by every Initialize; Update and Draw iterate it in list order, so it
            // decides what is clickable and what is drawn.
            this.controls = new List<Control>();

            // Subscribed once for the lifetime of the single instance, so the money label is
            // repositioned whenever the language changes.
            ControlUtils.OnChangeLanguage += this.Control_OnChangeLanguage;
        }

        #endregion

        #region methods

        /// <summary>
        ///     Инициализация.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            // Forgets the number found on the previous visit; otherwise Draw and PhoneNumberExists
            // would act on a stale number when none is found this time.
            this.foundMobileNumber = null;
            if (this.payMyPhoneButton != null)
            {
                // Re-enables the own-number button, which DisabledButtons may have switched off on
                // the last click if it was among the service buttons.
                this.payMyPhoneButton.Enabled = true;
            }
            // Clears shared payment input state before a new service is chosen.
            EnterData.Instance.ClearPaymentType6();
            Commons.Details.Clear();
            exceptionHappened = false;
            // Per-basket state resets only when the basket's PackageId changes. Reopening the
            // screen for the same basket keeps residueIsNotEnough and ClientRefusedToAuth, so an
            // own-number attempt that was too small or refused is not offered again.
            if (this.currentGroupId != PaymentLogicBasket.GetBasket().PackageId)
            {
                this.buttonPrint.Enabled = Engine.Equipment.Instance.Printer != null;
                this.residueIsNotEnough = false;
                ClientRefusedToAuth = false;
                this.currentGroupId = PaymentLogicBasket.GetBasket().PackageId;
            }
            // The amount is set first so that labelMoney.Rect.Width reflects this amount when the
            // space mask is sized below.
            this.labelMoney.SetText(PaymentLogicBasket.Residue.ToCurrencyString());

            // Fills the description's {0} with as many spaces as fit the money label's width,
            // leaving a gap where labelMoney is drawn; for example, an amount 110 px wide with a 5
            // px space gives 22 spaces.
            float width = this.labelResidueDescription.Font.MeasureString(" ").X;
            string mask = new string(' ', (int)(this.labelMoney.Rect.Width / width));
            this.labelResidueDescription.SetText("~Залишок: {0} грн.", mask);
            this.controls.Clear();

            // A bool parameter of true adds the centred hint text; null or any other value leaves
            // it out.
            if (parameter != null && parameter is bool && (bool)parameter)
            {
                this.controls.Add(this.labelDescription);
            }
            // Null means no buttons have been built yet; after the try block it selects the
            // fallback layout.
            this.servicesButtons = null;
            // Only the time of day of the basket's creation is compared with the tariff windows
            // below; the date is ignored.
            long created = PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks;
            Commission commission = null;
            try
            {
                // Deferred LINQ query; it is evaluated again each time it is enumerated below.
                var reducedPayments = PaymentLogicBasket.GetBasket().Payments.Where(x => x is PaymentReduced).Select(x => x as PaymentReduced);
                IEnumerable<int> itemIds = reducedPayments.Select(x => x.ItemId);
                // Takes the first whole-sum tariff whose time window strictly contains the
                // creation time and whose amount range covers the residue; a ToAmount of 0 means
                // no upper bound. With no match, First throws, the catch logs a warning, and the
                // fallback layout is used.
                commission = CommissionsLogic.Instance.Tarifs.First((x) =>
                x.CommissionType == CommissionType.WholeSumm
                && created > x.FromTime.TimeOfDay.Ticks 
                && created < x.ToTime.TimeOfDay.Ticks
                && x.FromAmount <= PaymentLogicBasket.Residue
                && (x.ToAmount == 0 || x.ToAmount > PaymentLogicBasket.Residue)
            );

                // Net amount after the tariff: the percentage of the residue and the absolute fee
                // are each subtracted only when positive; for example, a residue of 100 with
                // AbsoluteAmount 5 and no percent gives 95.
                decimal payAmount = PaymentLogicBasket.Residue;
                if (commission.Percent > 0)
                    payAmount -= PaymentLogicBasket.Residue * (commission.Percent / 100);
                if (commission.AbsoluteAmount > 0)
                    payAmount -= commission.AbsoluteAmount;

                // Exactly one change-item range must contain the net amount, with a ToPayAmount of
                // 0 meaning an open upper end; no match or several matches make Single throw and
                // lead to the fallback. For example, ranges [0, 50) and [50, open) give the second
                // one for 95.
                var changeItems = ApplicationConfig.Instance.Dictionaries.Dictionary.ChangeItems.Single(x => x.FromPayAmount <= payAmount
                && (x.ToPayAmount == 0 || x.ToPayAmount > payAmount));

                // Ordered ids of the buttons to show. 999999 is the marker for the own-number
                // button and is added before any service id, so it is always first when present.
                List<int> items = new List<int>();

                // The own-number offer needs a net amount of at most 200 and at least the item's
                // MinAmount, the own-number item present, and no "residue out of range" report for
                // this basket.
                if (payAmount <= 200
                    && !this.residueIsNotEnough
                    && this.myPhoneItem != null
                    && payAmount >= this.myPhoneItem.MinAmount)
                {
                    // The payer identifier on the basket takes priority; only when it is empty is
                    // the number looked for among the basket's paid items.
                    if (!string.IsNullOrEmpty(PaymentLogicBasket.GetBasket().PayerIdent))
                    {
                        this.foundMobileNumber = PaymentLogicBasket.GetBasket().PayerIdent;
                    }
                    else
                    {
                        // Basket items that have a required integer input field with prefixes
                        // defined; these are the items whose requisites are searched for a number.
                        Item[] itemsWithMobileInputField = ApplicationConfig.Instance.Dictionaries.Dictionary.Items
                            .Where(x =>
                                itemIds.Contains(x.Id)
                                && x.InputFields.Any()
                                && x.InputFields.Any(y => y.FieldType == DetailType.Int && y.IsRequired && y.Prefixes != null)
                            ).ToArray();

                        if (itemsWithMobileInputField.Any())
                        {
                            int[] itemIdsWithMobileInputField = itemsWithMobileInputField.Select(x => x.Id).ToArray();
                            // Takes the first reduced payment, in basket order, that belongs to
                            // one of those items.
                            PaymentReduced paymentWithMobileNumbers = reducedPayments.FirstOrDefault(x => itemIdsWithMobileInputField.Contains(x.ItemId));
                            if (paymentWithMobileNumbers != null)
                            {
                                var item = itemsWithMobileInputField.First(x => x.Id == paymentWithMobileNumbers.ItemId);
                                // Requisites are indexed by the field's 1-based Order; for
                                // example, a first Int field with Order 2 is read from
                                // Requisites[1].
                                this.foundMobileNumber = paymentWithMobileNumbers.Requisites[item.InputFields.First(x => x.FieldType == DetailType.Int).Order - 1];
                            }
                        }
                    }

                    // Shows the number through the display mask, starts the autopay countdown at
                    // 30 in both the label and Commons.CurentTime, and queues the own-number
                    // marker; Draw then refreshes the label whenever Commons.CurentTime changes.
                    if (!string.IsNullOrEmpty(this.foundMobileNumber))
                    {
                        ((Label)this.payMyPhoneButton.Controls.First(x => x.Name == "Phone")).SetText(this.foundMobileNumber.CoverByMask("+38* (**) *** ** **"));
                        ((Label)this.payMyPhoneButton.Controls.First(x => x.Name == "Remain")).SetText("~Автозарахування через {0} сек.", BUTTON_X_1);
                        // Setting this equal to Commons.CurentTime keeps Draw from reformatting
                        // the label until the time changes.
                        this.lastUpdatedRemainedTime = BUTTON_X_1;
                        Commons.CurentTime = BUTTON_X_1;
                        items.Add(999999);
                    }

                }

                // Service ids from the matched range follow the marker, and are kept only when the
                // dictionary returns an item for them.
                int[] itemsIds = changeItems.Items.Select(x => x.Id).ToArray();
                foreach (int id in itemsIds)
                {
                    var item = ApplicationConfig.Instance.Dictionaries.GetItem(id);
                    if (item != null)
                    {
                        items.Add(id);
                    }
                }

                // An id of 0 in the range turns on the "choose another service" button.
                if (itemsIds.Contains(0))
                    this.controls.Add(this.buttonSelectFromMenu);

                // At most six buttons, two rows of three; any further ids are dropped.
                this.servicesButtons = new Button[items.Count > 6 ? 6 : items.Count];
                // Index of the own-number button in servicesButtons; because the marker is first
                // in items, it is 0 whenever the button is present.
                byte myPhoneCounter = 0;
                for (byte i = 0; i < this.servicesButtons.Length; i++)
                {
                    // The marker slot reuses the prebuilt own-number button instead of creating a
                    // new one.
                    if (items[i] == 999999)
                    {
                        this.servicesButtons[i] = this.payMyPhoneButton;
                        myPhoneCounter = i;
                        continue;
                    }
                    // Service buttons are named after their item id; AnyProvider parses that name
                    // back to look up the item.
                    this.servicesButtons[i] = new Button(0, 0, BUTTON_W, BUTTON_H);
                    this.servicesButtons[i].Name = items[i].ToString();
                    this.servicesButtons[i].Unit = nameof(SelectResidue);
                    this.servicesButtons[i].HoldTimeBeforeNext = true;
                    this.servicesButtons[i].OnClickSync += AnyProvider;
                    string image = changeItems.Items.FirstOrDefault(x => x.Id == items[i])?.Image;
                    try
                    {
                        // The button face is built from three textures named key + 1, + 2 and + 3:
                        // 256×256 on the left, 124×128 at top right and 124×102 below it. Together
                        // they fill 256 + 124 = 380 by 128 + 102 = 230, the button size.
                        Image image1 = new Image(0, 0, LoaderTextureFont.GetTexture(image + 1), new Rectangle(0, 0, 256, 256));
                        Image image2 = new Image(256, 0, LoaderTextureFont.GetTexture(image + 2), new Rectangle(0, 0, 124, 128));
                        Image image3 = new Image(256, 128, LoaderTextureFont.GetTexture(image + 3), new Rectangle(0, 0, 124, 102));
                        this.servicesButtons[i].Controls.Add(image1);
                        this.servicesButtons[i].Controls.Add(image2);
                        this.servicesButtons[i].Controls.Add(image3);
                        this.servicesButtons[i].BackColor = this.servicesButtons[i].PressedColor = Color.Transparent;
                    }
                    catch (System.Exception)
                    {
                        // If a texture fails to load, the button shows the key as text instead. No
                        // image has been added at that point, because all three are created before
                        // any is added.
                        this.servicesButtons[i].SetText(image);
                        this.servicesButtons[i].Font = Fonts.OpenSans14;
                    }
                }

                // Swaps the own-number button into the top-right slot of the layout chosen below:
                // index 1 for two or four buttons, index 2 for three or more other counts. A
                // single button stays centred at index 0.
                if (this.foundMobileNumber != null)
                {
                    switch (items.Count)
                    {
                        case 0: case 1: break;
                        case 2: case 4:
                            if (myPhoneCounter == 1)
                                break;
                            var tempForMobileSwitch = this.servicesButtons[myPhoneCounter];
                            this.servicesButtons[myPhoneCounter] = this.servicesButtons[1];
                            this.servicesButtons[1] = tempForMobileSwitch;
                            break;
                        default:
                            if (myPhoneCounter == 2)
                                break;
                            var tempForMobileSwitch3 = this.servicesButtons[myPhoneCounter];
                            this.servicesButtons[myPhoneCounter] = this.servicesButtons[2];
                            this.servicesButtons[2] = tempForMobileSwitch3;
                            break;
                    }

                }

                // One button is centred at X 450. Two buttons and the 2×2 grid use X 240 and 660,
                // which is centred because 240 + 380 + 40 + 380 = 1040 leaves 240 on the right of
                // 1280. Five buttons put three on top and two centred below; six or more fill two
                // rows of three at Y 310 and 580. Zero items clears the array so the fallback
                // takes over.
                switch (items.Count)
                {
                    case 0:
                        this.servicesButtons = null;
                        break;
                    case 1:
                        this.servicesButtons[0].SetPosition(BUTTON_X_2, 450);
                        break;
                    case 2:
                        this.servicesButtons[0].SetPosition(240, 450);
                        this.servicesButtons[1].SetPosition(660, 450);
                        break;
                    case 3:
                        this.servicesButtons[0].SetPosition(BUTTON_X_1, 450);
                        this.servicesButtons[1].SetPosition(BUTTON_X_2, 450);
                        this.servicesButtons[2].SetPosition(BUTTON_X_3, 450);
                        break;
                    case 4:
                        this.servicesButtons[0].SetPosition(240, 310);
                        this.servicesButtons[1].SetPosition(660, 310);
                        this.servicesButtons[2].SetPosition(240, 580);
                        this.servicesButtons[3].SetPosition(660, 580);
                        break;
                    case 5:
                        this.servicesButtons[0].SetPosition(BUTTON_X_1, 310);
                        this.servicesButtons[1].SetPosition(BUTTON_X_2, 310);
                        this.servicesButtons[2].SetPosition(BUTTON_X_3, 310);
                        this.servicesButtons[3].SetPosition(240, 580);
                        this.servicesButtons[4].SetPosition(660, 580);
                        break;
                    default:
                        this.servicesButtons[0].SetPosition(BUTTON_X_1, 310);
                        this.servicesButtons[1].SetPosition(BUTTON_X_2, 310);
                        this.servicesButtons[2].SetPosition(BUTTON_X_3, 310);
                        this.servicesButtons[3].SetPosition(BUTTON_X_1, 580);
                        this.servicesButtons[4].SetPosition(BUTTON_X_2, 580);
                        this.servicesButtons[5].SetPosition(BUTTON_X_3, 580);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Lookup errors are logged as warnings and not rethrown; whatever servicesButtons
                // holds at this point is what gets used.
                Logs.AppError.Warning(ex.ToString());
            }
            // Fallback layout: two transparent hit areas over the first two drawn cards, named
            // 2931 and 775 so AnyProvider routes them like any item id, plus the menu button, the
            // card captions and the icons. exceptionHappened makes Draw paint the card shapes
            // under them.
            if (this.servicesButtons == null)
            {
                this.servicesButtons = new Button[2];
                this.servicesButtons[0] = new Button(BUTTON_X_1, 450, BUTTON_W, BUTTON_H, "TransparentPixel");
                this.servicesButtons[0].Name = "2931";
                this.servicesButtons[0].Unit = nameof(SelectResidue);
                this.servicesButtons[0].OnClickAsync += AnyProvider;
                this.servicesButtons[1] = new Button(BUTTON_X_2, 450, BUTTON_W, BUTTON_H, "TransparentPixel");
                this.servicesButtons[1].Name = "775";
                this.servicesButtons[1].Unit = nameof(SelectResidue);
                this.servicesButtons[1].OnClickAsync += AnyProvider;

                // The menu button may already be present when the range held id 0; the check
                // avoids a duplicate entry that would be drawn and clicked twice.
                if (!this.controls.Contains(this.buttonSelectFromMenu))
                    this.controls.Add(this.buttonSelectFromMenu);
                this.controls.Add(this.labelNames);
                this.controls.Add(this.imageKS);
                this.controls.Add(this.imageVisa);
                this.controls.Add(this.imageLifecell);
                this.controls.Add(this.imageVodafone);
                this.controls.Add(this.imageMasterCard);
                this.controls.Add(this.imageVariousProvider);
                exceptionHappened = true;
            }

            // Service buttons go before the print button, so Update and Draw handle them in that
            // order.
            this.controls.AddRange(this.servicesButtons);
            this.controls.Add(this.buttonPrint);

            // The own-number button usually sits in servicesButtons already; it is added here only
            // when the controls list does not hold it yet.
            if (!string.IsNullOrEmpty(foundMobileNumber) && !this.controls.Contains(this.payMyPhoneButton))
            {
                this.controls.Add(this.payMyPhoneButton);
            }

            // Positions the money label for the current language right after the description text
            // was set above.
            Control_OnChangeLanguage(ControlUtils.GlobalLang);
            return true;
        }

        /// <summary>
        /// Places labelMoney just after the first word of the description; with "Залишок: …" it
        /// sits at the label's X plus the width of "Залишок: ", inside the gap of spaces. Text
        /// without spaces makes the whole text count as that word.
        /// </summary>
        private void Control_OnChangeLanguage(string lang)
        {
            string mask = this.labelResidueDescription.GetTextValue().Split(' ')[0];
            this.labelMoney.SetPosition(this.labelResidueDescription.Rect.X + (int)this.labelResidueDescription.Font.MeasureString(mask + " ").X, 119);
        }


        /// <summary>
        /// Only has an effect when the last choice was the own-number button; it then hides that
        /// offer on later Initialize calls for the same basket.
        /// </summary>
        internal void ResidueOutOfRange()
        {
            if (this.lastVerifyForMyPhone)
                this.residueIsNotEnough = true;
        }

        /// <summary>
        /// Shared click handler for service, own-number and menu buttons. It disables the service
        /// buttons first so a second tap cannot start another payment, then starts a fresh Payment
        /// before routing by the control's Name.
        /// </summary>
        private void AnyProvider(Control control)
        {
            this.DisabledButtons();
            PaymentProvider.CurrentPayment = new Payment();

            switch (control.Name)
            {
                case "Вибрати з меню":
                    this.lastVerifyForMyPhone = false;
                    // Leaves through the main page; lastVerifyForMyPhone is false, so a later
                    // ResidueOutOfRange does not block the own-number offer.
                    this.ToMainPage(null);
                    break;
                case "Мій номер":
                    this.lastVerifyForMyPhone = true;
                    this.PayForMyNumber();
                    break;
                default:
                    this.lastVerifyForMyPhone = false;
                    // Names that parse as a ushort are item ids; when the item is missing, the
                    // buttons are re-enabled and the screen stays as it is.
                    if (ushort.TryParse(control.Name, out ushort providerId))
                    {
                        PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(providerId);
                        if (PaymentProvider.Item == null)
                        {
                            foreach (Button button in this.servicesButtons)
                                button.Enabled = true;
                            break;
                        }
                        PaymentProvider.CurrentPayment.ItemId = PaymentProvider.Item.Id;
                        PaymentProvider.CurrentPayment.Created = DateTime.Now;
                        // While a personal session is open, the payment carries the session's
                        // identifier and the card type.
                        if (PersonalPaymentLogic.IsOpenedSession)
                        {
                            PaymentProvider.CurrentPayment.Ident = PersonalPaymentLogic.Ident;
                            PaymentProvider.CurrentPayment.Type = PaymentType.Card;
                        }
                        // Items that accept an account go straight to the contract check, the rest
                        // go to the type selection page; ResidueMenu is then set so later pages
                        // know to return here.
                        if (PaymentProvider.Item.Types.Contains((short)EnterType.Account))
                            new CheckContract().SendData(0);
                        else
                            InterfaceSettings.SetCurentPage(InterfacePage.SelectType2);
                        ScreenManager.ResidueMenu = InterfacePage.SelectResidue;
                    }
                    break;
            }
        }

        /// <summary>
        /// True when a number was found on this visit and the client has not refused authorisation.
        /// </summary>
        internal bool PhoneNumberExists()
        {
            return !string.IsNullOrEmpty(this.foundMobileNumber) && !ClientRefusedToAuth;
        }

        /// <summary>
        /// Pays the residue to the found number using item 2931, and returns at once when no number
        /// was found. It expects PaymentProvider.CurrentPayment to exist already, as AnyProvider
        /// creates it before calling; the optional callback is passed on to CheckContract.
        /// </summary>
        internal void PayForMyNumber(Action<bool> actionForAutopay = null)
        {
            if (string.IsNullOrEmpty(this.foundMobileNumber))
                return;
            ScreenManager.ResidueMenu = InterfacePage.SelectResidue;
            PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(2931);
            PaymentProvider.CurrentPayment.ItemId = PaymentProvider.Item.Id;
            PaymentProvider.CurrentPayment.Created = DateTime.Now;
            PaymentProvider.CurrentPayment.AdditionalIdents = new List<string>() { this.foundMobileNumber };
            if (PersonalPaymentLogic.IsOpenedSession)
            {
                PaymentProvider.CurrentPayment.Ident = PersonalPaymentLogic.Ident;
                PaymentProvider.CurrentPayment.Type = PaymentType.Card;
            }
            new CheckContract(actionForAutopay).SendData(0);
        }

        /// <summary>
        ///     Отключаем кнопки.
        /// </summary>
        private void DisabledButtons()
        {
            // Disables every entry of servicesButtons; in the fallback layout these are the two
            // transparent hit areas. After Initialize the array is never null, because the
            // fallback fills it.
            for (byte i = 0; i < this.servicesButtons.Length; i++)
            {
                this.servicesButtons[i].Enabled = false;
            }
        }

        private void ToMainPage(Control control)
        {
            // ResidueMenu is set to Main before the page switch, so later pages do not send the
            // customer back to this screen.
            ScreenManager.ResidueMenu = InterfacePage.Main;
            InterfaceSettings.SetCurentPage(InterfacePage.Main, true);
        }
        
        /// <summary>
        /// Nothing is released on leaving: the instance keeps its controls and per-basket state
        /// until the next Initialize.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
        }
        
        /// <summary>
        ///     Обработка нажатий на кнопки.
        /// </summary>
        /// <param name="gameTime"></param>
        internal override void Update(GameTime gameTime)
        {
            // Only controls in this list react to taps, so what Initialize adds decides what is
            // clickable.
            for (byte i = 0; i < this.controls.Count; i++)
            {
                this.controls[i].ClickInControl();
            }
        }

        /// <summary>
        /// Draws only the header part: the title panel, the title, the residue text and the amount.
        /// Draw calls it before anything else.
        /// </summary>
        internal void DrawShared()
        {
            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            this.labelMoney.Draw();
            this.labelTitle.Draw();
            this.labelResidueDescription.Draw();
        }

        /// <summary>
        ///     Отрисовка кнопок и прочего.
        /// </summary>
        /// <param name="gameTime"></param>
        internal override void Draw(GameTime gameTime)
        {
            this.DrawShared();
            // Card backgrounds are painted only for the fallback layout, whose buttons are
            // transparent. Each card gets its full shape and its top strip at 30% black, followed
            // by three-part shadows.
            if (exceptionHappened)
            {
                for (byte i = 0; i < 7; i++)
                {
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestBig1[i], LoaderTextureFont.RoundedRect313Radius20[i], this.cardColor * 0.3f);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestBig2[i], LoaderTextureFont.RoundedRect313Radius20[i], this.cardColor * 0.3f);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestBig3[i], LoaderTextureFont.RoundedRect313Radius20[i], this.cardColor * 0.3f);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestSmall1[i], LoaderTextureFont.RoundedRect313Radius20[i], this.cardColor * 0.3f);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestSmall2[i], LoaderTextureFont.RoundedRect313Radius20[i], this.cardColor * 0.3f);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestSmall3[i], LoaderTextureFont.RoundedRect313Radius20[i], this.cardColor * 0.3f);
                }

                for (byte i = 0; i < 3; i++)
                {
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestShadow1[i], LoaderTextureFont.Shadow[i], Color.Black);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestShadow2[i], LoaderTextureFont.Shadow[i], Color.Black);
                    GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, this.recDestShadow3[i], LoaderTextureFont.Shadow[i], Color.Black);
                }
            }
            // Controls are drawn after the cards, so icons, captions and hit areas appear on top
            // of them.
            for (byte i = 0; i < this.controls.Count; i++)
            {
                this.controls[i].Draw(GraphicInstance.SpriteBatch);
            }

            // The countdown text is reformatted only when Commons.CurentTime differs from the
            // value last shown, not on every frame.
            if (!string.IsNullOrEmpty(this.foundMobileNumber) && Commons.CurentTime != this.lastUpdatedRemainedTime)
            {
                this.lastUpdatedRemainedTime = Commons.CurentTime;
                ((Label)this.payMyPhoneButton.Controls.First(x => x.Name == "Remain")).SetText("~Автозарахування через {0} сек.", this.lastUpdatedRemainedTime);
            }
        }


        /// <summary>
        /// Printing is not done here; the button shows a notice that the receipt can be printed
        /// after a service for the change is chosen.
        /// </summary>
        private void Print(Control control)
        {
            MessageBox.Show(SharedElements.MessageBoxTitle, "~Квитанцію можна роздрукувати після вибору сервісу для здачі", MessageBoxButtons.Ok, null, 10_000);
        }

        #endregion
    }
}
