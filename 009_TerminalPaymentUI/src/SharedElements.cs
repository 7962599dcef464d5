/*
 * Keeps payment-terminal UI pieces that several screens share, as static state: labels, panels and
 * two buttons built once in the static constructor, a cached QR image and QR panel, and helpers
 * that register per-language texts with ControlUtils under fixed keys and then give labels those
 * keys. The banknote notice comes from validator settings. DefineBlockedNotes merges the blocked
 * lists, derives AcceptedNotes and rebuilds PanelAboutReturnNotes when the blocked set changes,
 * and it runs again on some screen changes. The text builders measure strings in every language
 * and pick the font or wrapping that fits. CreateInfoAboutClient renders its labels once per
 * language into textures by switching ControlUtils.GlobalLang for the duration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using PangoExtention;
using QRCoder;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Providers.Network;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Item = Terminal.Entities.Item;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Элементы, которые могут использоваться в разных терминал фактори
    /// </summary>
    public static class SharedElements
    {
        #region Поля

        /// <summary>
        /// Template image. Callers only ever get clones through Arrow, so they can position their
        /// copy without moving the shared one.
        /// </summary>
        private static readonly Image _arrow;
        /// <summary>
        /// Cache for CreateQrCodeImage. While it is set, later calls return it unchanged whatever
        /// URL or size they pass, until DeleteQrCodeImage clears it.
        /// </summary>
        private static Image _qrCode;
        /// <summary>
        /// Comma-joined blocked nominals from the last DefineBlockedNotes run, or null when nothing
        /// is blocked. DefineBlockedNotes compares against it to decide whether
        /// PanelAboutReturnNotes must be rebuilt.
        /// </summary>
        private static string _blockedNotes;
        /// <summary>
        /// Callback from the most recent GetButtonForDiia call. Both buttons invoke it, so each
        /// call replaces the target for both.
        /// </summary>
        private static Action<Control> _diiaAction;
        /// <summary>
        /// Single shared panel, created on the first CreateQrCodePanel call and reused afterwards.
        /// </summary>
        private static QrPanel _qrPanel;
        internal static readonly ButtonZoomable _buttodDiiaForEnterMoney;
        internal static readonly ButtonZoomable _buttodDiiaForNavigationPanel;
        /// <summary>
        /// Full ordered list of nominals. AcceptedNotes is this list with the blocked values
        /// removed, in the same order.
        /// </summary>
        internal static decimal[] _allNominals;
        #endregion

        #region Свойства

        /// <summary>
        /// Computed from the same anchor (1139, 104) as LogoBackGroundDest, so the logo parts line
        /// up with the logo background.
        /// </summary>
        internal static Rectangle[] RectDestLogo { get; private set; }

        internal static Rectangle LogoBackGroundSource { get; }

        internal static Rectangle LogoBackGroundDest { get; }

        internal static Label LabelSelectedProviderTitle { get; private set; }
        internal static Label LabelSelectedProviderDescription { get; set; }
        internal static Panel PanelAboutReturnNotes { get; private set; }
        internal static Panel PanelForCalc { get; private set; }
        /// <summary>
        /// Each read returns a new clone of _arrow.
        /// </summary>
        internal static Image Arrow
        {
            get => (Image)_arrow.Clone();
        }
        internal static string MessageBoxTitle { get; private set; }

        internal static Texture2D Label0fee { get; set; }

        /// <summary>
        /// Set only when validator settings ask for banknote return. When only undetected notes
        /// exist, this keeps its earlier value.
        /// </summary>
        internal static decimal[] BlockedNotes { get; private set; }

        /// <summary>
        /// Comma-joined nominals the terminal accepts. It is set as a side effect of
        /// UnionBlockedNotes and GetAcceptedNominals, not in DefineBlockedNotes itself.
        /// </summary>
        internal static string AcceptedNotes { get; private set; }
        #endregion

        /// <summary>
        /// Runs once, on first use of the class. It ends with DefineBlockedNotes, which reads
        /// Equipment and validator configuration. An exception there surfaces as a
        /// TypeInitializationException and leaves the whole class unusable.
        /// </summary>
        static SharedElements()
        {
            LabelSelectedProviderTitle = new Label(30, 119, Theme.Instance.GetLabelColor(LabelPurpose.LabelDescription), Fonts.OpenSans22);
            LabelSelectedProviderTitle.SetText("~Вибраний оператор:");
            // Built once with a fixed instruction text and reused by every screen that shows the
            // calculator.
            PanelForCalc = PanelsHelper.CreatePanel("~ІНСТРУКЦІЯ", "~Введіть суму, яку Ви плануєте внести або суму, яка повинна бути зарахована на рахунок, обравши відповідне поле", PanelBackground.Light, PanelIcon.Info, Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0);
            PanelForCalc.WithShadow = true;

            LogoBackGroundSource = LoaderTextureFont.GetRectangle("BackgroundLogoRect");
            LogoBackGroundDest = new Rectangle(1139, 104, 111, 73);
            RectDestLogo = ProviderButton.CalcPartsMini(1139, 104);
            _arrow = new Image(0, 0, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow"));
            MessageBoxTitle = "~УВАГА!";
            Image diiaIcon = new Image(380, 10, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconDiyaWhite"));
            // Two variants of one button share the same look. This one is 500 wide for the
            // enter-money pages, with labels at x 50 and the icon at x 380. The navigation variant
            // below is 400 wide and centred, with labels at x 40 and the icon moved to x 300.
            _buttodDiiaForEnterMoney = new ButtonZoomable(30, 721, 500, 90, ButtonZoomableRadius.Radius_20)
            { Name = "Diia" };
            _buttodDiiaForEnterMoney.PressedBackColor = _buttodDiiaForEnterMoney.UsualBackColor = Color.Black;
            _buttodDiiaForEnterMoney.HoldTimeBeforeNext = true;
            Label l1 = new Label(50, 10, Color.White, Fonts.OpenSansBold18);
            l1.SetText("~СПЛАТИТИ БІЛЬШЕ");
            Label l2 = new Label(50, 49, Color.White, Fonts.OpenSans17);
            l2.SetText("~ЗА ДОПОМОГОЮ");
            _buttodDiiaForEnterMoney.Controls.Add(l1);
            _buttodDiiaForEnterMoney.Controls.Add(l2);
            _buttodDiiaForEnterMoney.HoldTimeBeforeNext = true;
            _buttodDiiaForEnterMoney.Controls.Add(diiaIcon);
            // Both buttons subscribe the same handler, so a click on either is routed through
            // _diiaAction.
            _buttodDiiaForEnterMoney.OnClickAsync += ButtodDiia_OnClickAsync;

            // The icon is cloned so the second button gets its own image at x 300, while the first
            // keeps its image at x 380.
            Image iconVext2 = (Image)diiaIcon.Clone();
            iconVext2.SetPosition(300, 10);

            // Centred horizontally using the window width read at static initialisation. For
            // example, a 1280-wide window gives (1280 - 400) / 2 = 440.
            _buttodDiiaForNavigationPanel = new ButtonZoomable((GraphicInstance.Window.Width - 400) / 2, 860, 400, 90, ButtonZoomableRadius.Radius_20)
            { Name = "Diia" };
            _buttodDiiaForNavigationPanel.PressedBackColor = _buttodDiiaForNavigationPanel.UsualBackColor = Color.Black;
            _buttodDiiaForNavigationPanel.HoldTimeBeforeNext = true;
            Label l1Vers2 = new Label(40, 10, Color.White, Fonts.OpenSansBold18);
            l1Vers2.SetText("~СПЛАТИТИ БІЛЬШЕ");
            Label l2Vers2 = new Label(40, 49, Color.White, Fonts.OpenSans17);
            l2Vers2.SetText("~ЗА ДОПОМОГОЮ");
            _buttodDiiaForNavigationPanel.Controls.Add(l1Vers2);
            _buttodDiiaForNavigationPanel.Controls.Add(l2Vers2);
            _buttodDiiaForNavigationPanel.HoldTimeBeforeNext = true;
            _buttodDiiaForNavigationPanel.Controls.Add(iconVext2);
            _buttodDiiaForNavigationPanel.OnClickAsync += ButtodDiia_OnClickAsync;

            // Seeded with a non-null string so that the first DefineBlockedNotes run sees a change
            // even when it computes null, and therefore builds PanelAboutReturnNotes.
            _blockedNotes = "123";
            _allNominals = new decimal[] {1,2,5,10,20,50,100,200,500,1000};
            DefineBlockedNotes();
        }


        /// <summary>
        /// Works out which nominals the terminal refuses and from that sets BlockedNotes,
        /// AcceptedNotes and the notice panel. The sources are the validator's undetected notes
        /// plus two configured lists: one always blocked, and one blocked only after an encashment
        /// count limit.
        /// </summary>
        private static void DefineBlockedNotes ()
        {
            string newBlockedNotes = null;
            decimal[] undetectedNotes = Array.Empty<decimal>();
            // Without a validator, the undetected list stays empty and only configured lists
            // count.
            if (Equipment.Instance.Validator != null) undetectedNotes = Equipment.Instance.Validator.GetUndetectedNotes();
            ValidatorSettings validatorSettings = new BillValidatorConfig().GetValidatorSettings();
            // The configured lists matter only if at least one return mode is on. Otherwise only
            // undetected notes can block anything.
            if (validatorSettings != null && (validatorSettings.ReturnBanknotes || validatorSettings.ReturnBanknotesAfterLimit))
            {
                // The always-blocked list is ignored when ReturnBanknotes is off, even if it is
                // filled in.
                if (!validatorSettings.ReturnBanknotes) validatorSettings.BlockedBanknote = null;
                // The after-limit list applies only once the current encashment count exceeds
                // Limit. With Limit 100, a count of 100 drops the list and a count of 101 keeps
                // it. The count is read only when ReturnBanknotesAfterLimit is on, because &&
                // short-circuits.
                if (!validatorSettings.ReturnBanknotesAfterLimit || validatorSettings.Limit >= PaymentProvider.PaymentLogic.CurrentMoneyEncashment.GetTotalCount()) validatorSettings.BlockedBanknoteAfterLimit = null;
                // For example, blocked {500} and after-limit {500, 1000} give BlockedNotes {500,
                // 1000} and AcceptedNotes "1,2,5,10,20,50,100,200".
                BlockedNotes = UnionBlockedNotes(validatorSettings.BlockedBanknote, validatorSettings.BlockedBanknoteAfterLimit);
                // Undetected notes are merged on top. This calls UnionBlockedNotes again, which
                // recomputes AcceptedNotes from the merged set.
                if (undetectedNotes.Length != 0) BlockedNotes = UnionBlockedNotes(BlockedNotes, undetectedNotes);
                if (BlockedNotes != null)
                {
                    // Every path that makes newBlockedNotes non-null has already set
                    // AcceptedNotes, which CreatePanelsAboutDeclinedNotes reads.
                    newBlockedNotes = string.Join(",", BlockedNotes);
                    GetAcceptedNominals(BlockedNotes);
                }
            }
            else if (undetectedNotes.Length != 0)
            {
                // In this branch BlockedNotes is not touched, but AcceptedNotes is still derived
                // from the undetected list.
                newBlockedNotes = string.Join(",", undetectedNotes);
                GetAcceptedNominals(undetectedNotes);
            }
            // The screen handler keeps the after-limit rule up to date as the encashment count
            // grows. The PanelAboutReturnNotes == null check stops it from being added again on
            // later runs once the panel exists.
            if (PanelAboutReturnNotes == null && validatorSettings != null && validatorSettings.ReturnBanknotesAfterLimit) InterfaceSettings.OnChangeScreen += InterfaceSettings_OnChangeScreen;
            // The panel is rebuilt only when the comma-joined blocked set changes, so repeated
            // runs with the same result keep the existing panel object.
            if (newBlockedNotes != _blockedNotes)
            {
                _blockedNotes = newBlockedNotes;
                CreatePanelsAboutDeclinedNotes();
            }
        }

        /// <summary>
        /// Re-evaluates blocked notes whenever one of the three money-entry screens is shown, so
        /// the notice reflects the current encashment count.
        /// </summary>
        private static void InterfaceSettings_OnChangeScreen (InterfacePage page, object arg)
        {
            if (page == InterfacePage.EnterMoneyTypeTwo || page == InterfacePage.CalcPayment || page == InterfacePage.TemporaryPayment)
            {
                // The name is captured on the calling thread because inside the delegate
                // CurrentThread is a pool thread. The pool thread is renamed with a suffix so its
                // log lines can be traced to the caller.
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_10");
                        // Runs off the UI thread. Any exception is logged as a warning and not
                        // rethrown, so the screen change goes ahead regardless.
                        DefineBlockedNotes();
                    }
                    catch (Exception exception)
                    {
                        Logs.AppError.Warning(exception.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// count fills the {0} placeholder of the message text.
        /// </summary>
        internal static void ShowMessageBoxAboutMinCharCountInputField (ushort count)
        {
            MessageBox.Show(MessageBoxTitle, "~Кількість символів для даного реквізиту не менше {0}.\nВведіть повний реквізит", MessageBoxButtons.OK, null, 10000, count);
        }

        /// <summary>
        /// Combines two blocked lists and, as a side effect, sets AcceptedNotes for the result.
        /// When both are null it returns null and marks every nominal as accepted.
        /// </summary>
        private static decimal[] UnionBlockedNotes (decimal[] totalBlocked, decimal[] blockedAfterLimit)
        {
            if (totalBlocked == null && blockedAfterLimit == null)
            {
                // The literal matches _allNominals joined with commas.
                AcceptedNotes = "1,2,5,10,20,50,100,200,500,1000";
                return null;
            }
            else if (totalBlocked == null)
            {
                // When only one list is present, that same array is returned as is.
                GetAcceptedNominals(blockedAfterLimit);
                return blockedAfterLimit;
            }
            else if (blockedAfterLimit == null)
            {
                GetAcceptedNominals(totalBlocked);
                return totalBlocked;
            }
            else
            {
                // Union removes duplicates and keeps first-seen order: {500} and {500, 1000} give
                // {500, 1000}.
                decimal[] union = totalBlocked.Union(blockedAfterLimit).ToArray();
                GetAcceptedNominals(union);
                return union;
            }
        }

        /// <summary>
        /// Walks _allNominals in order and keeps those not in notAccepted. For example, {1, 2, 500}
        /// gives "5,10,20,50,100,200,1000". Decimal equality ignores scale, so 500m and 500.00m
        /// match.
        /// </summary>
        private static void GetAcceptedNominals(decimal[] notAccepted)
        {
            var str = new StringBuilder(30);
            for (int i = 0; i < _allNominals.Length; i++)
            {
                decimal nominal = _allNominals[i];
                if (!notAccepted.Contains(nominal)) str.Append(nominal).Append(',');
            }
            // Drops the trailing comma. If every nominal is blocked, the builder is empty and
            // AcceptedNotes becomes an empty string.
            if (str.Length > 0) str.Remove(str.Length - 1, 1);
            AcceptedNotes = str.ToString();
        }

        /// <summary>
        /// Replaces PanelAboutReturnNotes with a new panel each time. Screens that held the old
        /// instance keep showing it until they read the property again.
        /// </summary>
        private static void CreatePanelsAboutDeclinedNotes()
        {
            if (_blockedNotes != null)
            {
                // AcceptedNotes fills the {0} placeholder, listing what is still taken rather than
                // what is refused.
                PanelAboutReturnNotes = PanelsHelper.CreatePanel("~ТЕРМІНАЛ РЕШТИ НЕ ПОВЕРТАЄ!", "~Термінал приймає банкноти, грн.: {0}", PanelBackground.Light, PanelIcon.Exlamation, Fonts.OpenSansBold16, Fonts.OpenSansBold12, 500, 111, AcceptedNotes);
            }
            else
            {
                PanelAboutReturnNotes = PanelsHelper.CreatePanel("~ТЕРМІНАЛ РЕШТИ НЕ ПОВЕРТАЄ!", "~Приймаються всі банкноти", PanelBackground.Light, PanelIcon.Exlamation, Fonts.OpenSansBold16, Fonts.OpenSansBold12, 500, 111);
            }
           
            // Both variants get the same position and shadow, so callers never need to reposition
            // after a rebuild.
            PanelAboutReturnNotes.SetPosition(30, 700);
            PanelAboutReturnNotes.WithShadow = true;
        }


        /// <summary>
        /// Если задана в панеле ставку то строит текст о комиссии
        /// </summary>
        internal static void BuildFeeTextForPanel()
        {
            // The text is built only while the "~~feeRules" key is absent. ResetFeeText removes it
            // to force a rebuild with the commissions current at that time.
            if (!ControlUtils.KeyExists("~~feeRules"))
            {
                // Snapshot of the commissions, taken once and used for every language.
                Commission[] commissions = CommissionsLogic.Instance.ActualCommissions.ToArray();
                StringBuilder stringBuilder = new StringBuilder(300);
                List<string> list = new List<string>();
                // The whole text is rebuilt per language because each fragment is looked up with
                // GetTextForLangAndKey for that language.
                foreach (string lang in ControlUtils.GetAllLanguages())
                {
                    #region Replace value
                    // With no commissions, the text depends on the basket: an open basket with
                    // nominals gets the 10% text, and anything else gets the no-fee text.
                    if (!commissions.Any())
                    {
                        if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0) ControlUtils.AddRecordToLang(lang, "~~feeRules", ControlUtils.GetTextForLangAndKey(lang, "~На будь - яку суму 10 %"));
                        else ControlUtils.AddRecordToLang(lang, "~~feeRules", ControlUtils.GetTextForLangAndKey(lang, "~За дану послугу комісія не стягується"));
                    }
                    else
                    {
                        // Only the first commission's Round is used for the whole rule. Its line
                        // goes into list before the per-range lines.
                        if (commissions[0].Round > 0)
                        {
                            // Whether the currency string contains a dot decides the unit. Without
                            // a dot the value is shown in hryvnias as is; with one it is converted
                            // to kopecks.
                            if (!commissions[0].Round.ToCurrencyString().Contains("."))
                            {
                                string roundAsString1 = commissions[0].Round.ToCurrencyString();
                                list.Add(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~Комісія кратна {0} грн."), roundAsString1));
                            }
                            else
                            {
                                // For example, Round 0.5 gives 50 kopecks. Multiplying by 100 and
                                // truncating to int drops anything finer than one kopeck.
                                int roundAsString = (int)(commissions[0].Round * 100);
                                list.Add(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~Комісія кратна {0} коп."), roundAsString));
                            }
                        }
                        // One line per commission: a range part, then a fee part, then optional
                        // min/max in brackets.
                        for (short i = 0; i < commissions.Length; i++)
                        {
                            var comm = commissions[i];
                            // The upper bound is shown 0.01 lower so ranges read as inclusive. A
                            // commission from 100 to 500 reads "from 100 to 499.99", and the next
                            // range can start at 500.
                            float toAmount = (float)comm.ToAmount;
                            if (comm.ToAmount > 0)
                                toAmount -= 0.01f;
                            // Both bounds zero means the commission applies to any amount.
                            if (comm.FromAmount == 0 && comm.ToAmount == 0)
                                stringBuilder.Append(ControlUtils.GetTextForLangAndKey(lang, "~на будь-яку суму "));
                            else
                            {
                                // Both bounds set gives a from–to range. A lower bound only gives
                                // "from". The remaining case, an upper bound only, gives "to".
                                if (comm.FromAmount > 0 && comm.ToAmount > 0)
                                    stringBuilder.Append(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~від {0} до {1} "), (float)comm.FromAmount, toAmount));
                                else
                                {
                                    if (comm.FromAmount > 0 && comm.ToAmount == 0)
                                        stringBuilder.Append(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~від {0} "), (float)comm.FromAmount));
                                    else
                                        stringBuilder.Append(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~до {0} "), toAmount));
                                }
                            }

                            // Percent only gives "= 2 %". Fixed amount only gives "= 5 грн.". Both
                            // give "= 2% + 5 грн.". Neither gives the "absent" text. Math.Abs
                            // prints negative stored values as positive.
                            if (comm.Percent > 0 && comm.AbsoluteAmount == 0)
                                stringBuilder.Append(string.Format("= {0} %", Math.Abs((float)comm.Percent)));
                            else if (comm.AbsoluteAmount > 0 && comm.Percent == 0)
                                stringBuilder.Append(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~= {0} грн."), Math.Abs((float)comm.AbsoluteAmount)));
                            else if (comm.AbsoluteAmount > 0 && comm.Percent > 0)
                            {
                                //Значит комиссия от суммы + фиксированная
                                stringBuilder.Append("= ").Append(Math.Abs((float)comm.Percent)).Append("% + ")
                                    .Append(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~{0} грн."), Math.Abs((float)comm.AbsoluteAmount)));
                            }
                            else
                                stringBuilder.Append(ControlUtils.GetTextForLangAndKey(lang, "~відсутня"));

                            // The min/max bracket opens with Min when MinAmount > 0. The closing
                            // bracket is written by the Max part, or by the separate ")" when
                            // there is no maximum. For example, min 10 and max 100 give "(Мін. 10
                            // грн. Макс. 100 грн.)".
                            if (comm.MinAmount > 0)
                                stringBuilder.Append(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~(Мін. {0} грн."), (float)comm.MinAmount));
                            if (comm.MaxAmount > 0)
                            {
                                if (comm.MinAmount > 0)
                                    stringBuilder.Append(string.Format(ControlUtils.GetTextForLangAndKey(lang, "~ Макс. {0} грн.)"), (float)comm.MaxAmount));
                                else
                                    stringBuilder.Append(string.Format("~(Макс. {0} грн.)", (float)comm.MaxAmount));
                            }
                            else if (comm.MinAmount > 0)
                                stringBuilder.Append(")");

                            // stringBuilder is cleared after each commission, so every entry in
                            // list holds exactly one range line.
                            list.Add(stringBuilder.ToString());
                            stringBuilder.Clear();
                        }
                        // All lines for this language are joined with newlines. list is then
                        // cleared so the next language starts empty.
                        ControlUtils.AddRecordToLang(lang, "~~feeRules", string.Join("\n", list));
                        list.Clear();
                    }
                    #endregion
                }
            }
        }


        /// <summary>
        /// Removing the key makes the next BuildFeeTextForPanel call rebuild the text.
        /// </summary>
        internal static void ResetFeeText()
        {
            ControlUtils.RemoveRecordByKey("~~feeRules");
        }

        /// <summary>
        /// Builds LabelSelectedProviderDescription for the current provider and picks the largest
        /// font (28, then 22, then 18) at which the name fits beside the "Selected operator" title
        /// in every language. It registers the name per language under a key tied to the item id.
        /// </summary>
        internal static void UpdateLabelProviderDescription()
        {
            string key = "~ItemName_" + PaymentProvider.CurrentPayment.ItemId;
            // The old record is removed first, so the AddRecordToLang calls below register fresh
            // values for this item.
            ControlUtils.RemoveRecordByKey(key);
            SpriteFont spriteFont = Fonts.OpenSansBold28; // шрифт по умолчанию
            Dictionary<string, string> dictionary = new Dictionary<string, string>(ControlUtils.GetAllLanguages().Length);
            foreach (string lang in ControlUtils.GetAllLanguages())
            {
                // When no localisation exists for a language, that language shows the
                // default-language name.
                dictionary.Add(lang, PaymentProvider.Item.Names.FirstOrDefault(x => x.Language == lang) != null
                    ? PaymentProvider.Item.Name(lang)  // Для выбранного языка есть описание
                    : PaymentProvider.Item.Name(ControlUtils.DefaultLang)); // берем описаниние для языка по умолчанию
            }
            bool needDecrFont = false;
            // The title is measured in OpenSans22 because LabelSelectedProviderTitle uses that
            // font. The space left on one line is 1139 minus the title width minus 60.
            int labelSelectedProviderTitleWidth = 60;
            foreach (string lanh in ControlUtils.GetAllLanguages())
            {
                float titleWidth = Fonts.OpenSans22.MeasureString(ControlUtils.GetTextForLangAndKey(lanh, "~Вибраний оператор:")).X;
                // One language that does not fit is enough to change the font for all languages,
                // so every language shares one label font.
                if (1139 - titleWidth - labelSelectedProviderTitleWidth < spriteFont.MeasureString(dictionary[lanh]).X)
                {
                    needDecrFont = true;
                    break;
                }
            }
            int countSpaces = 0;
            if (needDecrFont)
            {
                // Second pass: the same check, now at bold 22.
                spriteFont = Fonts.OpenSansBold22; // шрифт для длинного названия провайдера
                needDecrFont = false;
                foreach (string loc in ControlUtils.GetAllLanguages())
                {
                    float titleWidth = Fonts.OpenSans22.MeasureString(ControlUtils.GetTextForLangAndKey(loc, "~Вибраний оператор:")).X;
                    if (1139 - titleWidth - 60 < spriteFont.MeasureString(dictionary[loc]).X)
                    {
                        needDecrFont = true;
                        break;
                    }
                }
                if (needDecrFont)
                {
                    // At 22 some name still overflows, so every name is wrapped to 845 pixels.
                    // countLines keeps the largest line count across languages.
                    int countLines = 0;
                    foreach (string lang in ControlUtils.GetAllLanguages())
                    {
                        if (dictionary.ContainsKey(lang)) dictionary[lang] = ControlHelper.TextBlockLeftAlign(dictionary[lang], 845, spriteFont);
                        int lengthLinesInString = dictionary[lang].Split('\n').Length;
                        if (lengthLinesInString > countLines) countLines = lengthLinesInString;
                    }
                    // More than two lines at 22 switches to bold 18 and wraps again. The input is
                    // the text already wrapped at 22, so the earlier line breaks remain.
                    if (countLines > 2)
                    {
                        spriteFont = Fonts.OpenSansBold18; // Очень длинное название; ставим самый маленький шрифт
                        foreach (string lang in ControlUtils.GetAllLanguages())
                        {
                            if (dictionary.ContainsKey(lang)) dictionary[lang] = ControlHelper.TextBlockLeftAlign(dictionary[lang], 845, spriteFont);
                        }
                    }
                    // если получившийся текст влезает по высоте в 90 пикселей, добавляем отступ и выводим
                    dictionary = AddSpacesBefore(dictionary, spriteFont, out countSpaces);
                    // The text block is centred vertically in a 90-pixel band starting at y 96.
                    // With a line height of 25 and 3 lines, y = 96 + (90 - 75) / 2 = 103.
                    // countSpaces here holds the row count returned by AddSpacesBefore.
                    LabelSelectedProviderDescription = new Label(275, 96 + (90 - countSpaces  * (int)spriteFont.MeasureString("A").Y) / 2,
                        Theme.Instance.GetLabelColor(LabelPurpose.LabelTitle), spriteFont);
                    foreach (string lang in ControlUtils.GetAllLanguages())
                    {
                        ControlUtils.AddRecordToLang(lang, key, dictionary[lang]);
                    }
                }
                else
                {
                    #region когда названия много дял шрифта 28/22 , но хватает одного шрифта
                    // Centring here assumes a single line, because the name fits unwrapped at 22.
                    dictionary = AddSpacesBefore(dictionary, spriteFont, out countSpaces);
                    foreach (string lang in ControlUtils.GetAllLanguages())
                    {
                        ControlUtils.AddRecordToLang(lang, key, dictionary[lang]);
                    }
                    LabelSelectedProviderDescription = new Label(275, 96 + (90 - (int)spriteFont.MeasureString("A").Y) / 2,
                        Theme.Instance.GetLabelColor(LabelPurpose.LabelTitle), spriteFont);
                    #endregion
                }
            }
            else
            {
                #region когда названия  влезут в шрифт 28/22 
                dictionary = AddSpacesBefore(dictionary, spriteFont, out countSpaces);
                foreach (string lang in ControlUtils.GetAllLanguages())
                {
                    ControlUtils.AddRecordToLang(lang, key, dictionary[lang]);
                }
                // Same single-line centring, at the default bold 28.
                LabelSelectedProviderDescription = new Label(275, 96 + (90 - (int)spriteFont.MeasureString("A").Y) / 2,
                    Theme.Instance.GetLabelColor(LabelPurpose.LabelTitle), spriteFont);
                #endregion
            }
            // The label gets the key, not the text, so switching language shows the matching
            // record.
            LabelSelectedProviderDescription.SetText(key);
        }

        /// <summary>
        /// Метод получает на вход словарь с текстами. Высчетывает длину самой большой строки и все стеоки делает длиной с максимальную. Для того что бы строки выравнивались по центру.
        /// </summary>
        /// <param name="dictionary">Кеширующий словарь с текстами</param>
        /// <param name="font">Шрифт</param>
        /// <returns>Словарь с текстами, котоыре соответвуют требованиям положения строк по центру</returns>
        private static Dictionary<string, string> AddSpacesBefore(Dictionary<string, string> dictionary, SpriteFont font, out int maxCount)
        {
            // Despite the summary, rows are given a leading indent rather than centred. When the
            // localised title, placed at x 30, reaches past x 275 where the description starts,
            // each row of that language is shifted right by enough spaces to clear it.
            maxCount = 0;
            foreach (string lang in ControlUtils.GetAllLanguages())
            {
                if (dictionary.TryGetValue(lang, out string str))
                {
                    // The title is measured per language because its translated width differs. The
                    // indent therefore differs between languages too.
                    int width = (int)Fonts.OpenSans22.MeasureString(ControlUtils.GetTextForLangAndKey(lang, "~Вибраний оператор:")).X;
                    int countSpaces = 0;
                    // For example, a title 300 wide overflows by 300 + 30 - 275 = 55 pixels. With
                    // spaces 8 pixels wide, 55 / 8 = 6.875 gives 6 + 2 = 8 spaces.
                    if (width + 30 > 275)
                    {
                        float count = (width + 30 - 275) / font.MeasureString(" ").X;
                        countSpaces = (int)count + 2;
                    }

                    var builder = new StringBuilder();
                    int count2 = 0;
                    // Every row gets the same indent, and a newline is appended after every row,
                    // including the last, so the stored text always ends with '\n'.
                    foreach (string row in str.Split('\n'))
                    {
                        builder.Append(new string(' ', countSpaces));
                        builder.Append(row);
                        builder.Append('\n');
                        count2++;
                    }
                    // maxCount is the largest row count across languages. Callers use it as the
                    // line count for vertical centring.
                    if (count2 > maxCount) maxCount = count2;

                    dictionary[lang] = builder.ToString();
                }
            }
            // The same dictionary instance is modified in place and returned.
            return dictionary;
        }

        #region Методы возвращают заголовок платежа
        /// <summary>
        /// Метод возвращает заголовок платежа
        /// </summary>
        /// <param name="font">Размер шрифта</param>
        public static string GetTitle(Item item, out SpriteFont font)
        {
            // Returns the fixed key "~~ItemNameForTitle" and picks the font through the out
            // parameter. Names that fit 820 pixels at bold 26 use that font; longer names use bold
            // 20 and are split into lines at dots. A name lookup that throws is treated like a
            // missing name.
            string pr;
            try
            {
                pr = item.Name(ControlUtils.GlobalLang);
            }
            catch
            {
                pr = null;
            }

            // A missing name is logged and measured as an empty string on the next line.
            if (string.IsNullOrEmpty(pr))
            {
                Logs.AppError.Warning("Нет названия елемента для {0} языка {1}", item.Id, ControlUtils.GlobalLang);
                pr = string.Empty;
            }
            const string categoryLabel = "~~ItemNameForTitle";
            // An empty name measures 0 wide, so a missing name always takes this branch.
            if (Fonts.OpenSansBold26.MeasureString(pr).X <= 820)
            {
                font = Fonts.OpenSansBold26;
                Commons.TryAddToLang(categoryLabel, item.Names);
            }
            else
            {
                #region 
                // Long names containing a dot are split into one line per segment. Long names
                // without a dot are stored unchanged and only get the smaller font.
                if (item.Name(ControlUtils.GlobalLang).Contains("."))
                {
                    font = Fonts.OpenSansBold20;
                    ControlUtils.RemoveRecordByKey(categoryLabel);
                    foreach (string lang in ControlUtils.GetAllLanguages())
                    {
                        Localization localization = item.Names.FirstOrDefault(x => x.Language == lang);
                        string input;
                        // A missing or empty localisation falls back to the default-language name.
                        if (localization == null || string.IsNullOrEmpty(localization.Value)) input = item.Names.FirstOrDefault(x => x.Language == ControlUtils.DefaultLang).Value;
                        else input = localization.Value;

                        // Both '.' and '/' split the name. Each piece is trimmed and followed by
                        // ". ", with a newline between pieces. "Оплата. Газ/Київ" becomes "Оплата.
                        // \nГаз. \nКиїв. ".
                        string[] values = input.Split('.', '/');
                        StringBuilder builder = new StringBuilder(100);
                        for (byte t = 0; t < values.Length; t++)
                        {
                            builder.Append(values[t].Trim());
                            builder.Append(". ");
                            if (t < values.Length - 1) builder.Append("\n");
                        }
                        // The key is removed once before the loop, so every language keeps its
                        // record.
                        ControlUtils.AddRecordToLang(lang, categoryLabel, builder.ToString());
                    }
                }
                else
                {
                    font = Fonts.OpenSansBold20;
                    Commons.TryAddToLang(categoryLabel, item.Names);
                }
                #endregion
            }
            // The key is returned on every path. The caller passes it to a label, which looks up
            // the current language's text.
            return categoryLabel;
        }
        #endregion

        /// <summary>
        /// Создает данные для панели дынных о платеже
        /// </summary>
        internal static ListBoxTexture CreateInfoAboutClient()
        {
            // Builds one texture per language for the payment-details panel: a caption, the
            // account details (l2), an optional info block and an optional rendered markup image.
            // The payer identity comes from the open basket if there is one, otherwise from the
            // current payment.
            string payerIdent = PaymentLogicBasket.IsOpenedBasket ? PaymentLogicBasket.GetBasket().PayerIdent : PaymentProvider.CurrentPayment.PayerIdent;
            int widthPanel = 660;
            Label l1 = null;
            Label l2 = null;
            // The caption and details labels are created only for these item types. Without them
            // l1 stays null and the method returns null at the end.
            if ((PaymentProvider.Item.Types.Contains((short)ItemType.SubscriberTerminal) || PaymentProvider.Item.Types.Contains((short)ItemType.TelephonyVSAT))
                && !PaymentProvider.Item.Types.Contains((short)ItemType.PayClient))
            {
                l1 = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.LabelDescription), Fonts.OpenSans17);
                l1.SetText("~Кошти будуть зараховані на реквізити:");
                l2 = new Label(0, 35, Theme.Instance.GetLabelColor(LabelPurpose.LabelTextboxNormalText), Fonts.OpenSansBold39);
                string s = string.Empty;
                #region set l2 Text
                // The bundle account is used when present. A single space stands in so the text is
                // never empty before the payer identity is appended.
                if (PaymentProvider.CurrentPayment.PaymentsBundle != null)
                {
                    s = !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.PaymentsBundle.Account) ? PaymentProvider.CurrentPayment.PaymentsBundle.Account : " ";
                    if (!string.IsNullOrEmpty(PaymentProvider.CurrentPayment.PaymentsBundle.Name))
                    {
                        // The bundle name is added to DisplayData["text"], which changes the
                        // current payment's data. The info block built below then includes it. It
                        // is skipped when the text already equals the name.
                        string name = PaymentProvider.CurrentPayment.PaymentsBundle.Name.Replace("\n", "");
                        if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("text"))
                        {
                            if (PaymentProvider.CurrentPayment.DisplayData["text"] != name)
                            {
                                Dictionary<string, string> displayData = PaymentProvider.CurrentPayment.DisplayData;
                                displayData["text"] += Environment.NewLine + name;
                            }
                        }
                        else PaymentProvider.CurrentPayment.DisplayData.Add("text", name);
                    }
                    if (!string.IsNullOrEmpty(payerIdent)) s = s + "\n" + payerIdent;
                    // The font shrinks with the number of newlines: 0 keeps bold 39, 1 gives 30, 2
                    // gives 26, 3 gives 22, and more give 18. Wrapping is then done with the
                    // chosen font.
                    switch (s.Count(x => x == '\n'))
                    {
                        case 0: break;
                        case 1:
                            l2.Font = Fonts.OpenSansBold30;
                            break;
                        case 2:
                            l2.Font = Fonts.OpenSansBold26;
                            break;
                        case 3:
                            l2.Font = Fonts.OpenSansBold22;
                            break;
                        default:
                            l2.Font = Fonts.OpenSansBold18;
                            break;
                    }
                    s = ControlHelper.TextBlockLeftAlign(s, widthPanel, l2.Font);
                }
                else
                {
                    #region Когда значения для параметров Name нету
                    // Without a bundle, the text comes from DisplayData["Account"], or for deposit
                    // items from the entered details joined with newlines.
                    if ((PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("Account")) || PaymentProvider.Item.Types.Contains((short)ItemType.Deposit))
                    {
                        if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("Account"))
                            s = PaymentProvider.CurrentPayment.DisplayData["Account"];
                        else
                            s = string.Join("\n", Commons.Details);
                        if (!string.IsNullOrEmpty(payerIdent)) s = s + "\n" + payerIdent;
                        switch (s.Count(x => x == '\n'))
                        {
                            case 0: break;
                            case 1:
                                l2.Font = Fonts.OpenSansBold30;
                                break;
                            case 2:
                                l2.Font = Fonts.OpenSansBold26;
                                break;
                            case 3:
                                l2.Font = Fonts.OpenSansBold22;
                                break;
                            default:
                                l2.Font = Fonts.OpenSansBold18;
                                break;
                        }
                        s = ControlHelper.TextBlockLeftAlign(s, widthPanel, l2.Font);
                    }
                    else
                    {
                        #region Если одно поле при платеже
                        // When no details were collected, they are filled from the payment's
                        // additional identifiers. This changes the shared Commons.Details list.
                        if (Commons.Details.Count == 0)
                            Commons.Details.AddRange(PaymentProvider.CurrentPayment.AdditionalIdents);
                        if (Commons.Details.Count == 1)
                        {
                            // Each '?' position in the first field's mask hides the character at
                            // the same index in the value. Mask "12??56" turns "123456" into
                            // "12**56". The value must be at least as long as the last '?' index.
                            string mask = PaymentProvider.Item.InputFields.ElementAt(0).Mask;
                            #region Если задана маска
                            s = Commons.Details[0];
                            if (!string.IsNullOrEmpty(mask) && mask.Contains("?"))
                            {
                                for (byte i = 0; i < mask.Length; i++)
                                {
                                    if (mask[i] == '?')
                                    {
                                        s = s.Remove(i, 1).Insert(i, "*");
                                    }
                                }
                            }
                            #endregion
                            if (!string.IsNullOrEmpty(payerIdent)) s = s + "\n" + payerIdent;
                            s = ControlHelper.TextBlockLeftAlign(s, widthPanel, l2.Font);
                        }
                        #endregion
                        #region Если несколько полей при платеже
                        else if (Commons.Details.Count > 1)
                        {
                            List<string> list = new List<string>(Commons.Details.Count);
                            // The dictionary item is looked up only to find card-number fields for
                            // the fallback formatting below.
                            Item itemForCheckMaskCard = ApplicationConfig.Instance.Dictionaries.GetItem(PaymentProvider.CurrentPayment.ItemId);
                            for (byte i = 0; i < Commons.Details.Count; i++)
                            {
                                // Fields are matched to masks by index, so the item needs at least
                                // as many input fields as there are details.
                                string mask = PaymentProvider.Item.InputFields.ElementAt(i).Mask;
                                s = Commons.Details[i];
                                if (!string.IsNullOrEmpty(mask) && mask.Contains("?"))
                                {
                                    for (byte j = 0; j < mask.Length; j++)
                                    {
                                        if (mask[j] == '?') s = s.Remove(j, 1).Insert(j, "*");
                                    }
                                }
                                else if (itemForCheckMaskCard != null && itemForCheckMaskCard.InputFields.ElementAt(i).FieldType == DetailType.CardNumber)
                                {
                                    // A card number has its dashes removed and is regrouped in
                                    // fours. Inserting at 12, then 8, then 4 keeps the earlier
                                    // positions valid: "1111222233334444" becomes
                                    // "1111-2222-3333-4444". At least 12 characters are needed.
                                    s = s.Replace("-", "");
                                    s = s.Insert(12, "-").Insert(8, "-").Insert(4, "-");
                                }
                                list.Add(ControlHelper.TextBlockLeftAlign(s, widthPanel, l2.Font));
                            }
                            if (!string.IsNullOrEmpty(payerIdent)) list.Add(payerIdent);
                            // This choice by entry count is provisional. The newline-count switch
                            // after the branches sets the font again from the final wrapped text.
                            switch (list.Count)
                            {
                                case 2:
                                    l2.Font = Fonts.OpenSansBold30;
                                    break;
                                case 3:
                                    l2.Font = Fonts.OpenSansBold26;
                                    break;
                                case 4:
                                    l2.Font = Fonts.OpenSansBold22;
                                    break;
                                default:
                                    l2.Font = Fonts.OpenSansBold18;
                                    break;
                            }
                            s = ControlHelper.TextBlockLeftAlign(string.Join("\n", list), widthPanel, l2.Font);
                        }
                        #endregion
                        else if (!string.IsNullOrEmpty(payerIdent)) s = payerIdent;
                    }
                    #endregion
                }
                // Final font choice, applied to every branch, from the newline count of the
                // wrapped text. With no newline, the font set earlier is kept.
                switch (s.Count(x => x == '\n'))
                {
                    case 0: break;
                    case 1:
                        l2.Font = Fonts.OpenSansBold30;
                        break;
                    case 2:
                        l2.Font = Fonts.OpenSansBold26;
                        break;
                    case 3:
                        l2.Font = Fonts.OpenSansBold22;
                        break;
                    default:
                        l2.Font = Fonts.OpenSansBold18;
                        break;
                }
                l2.SetText(s);
                #endregion
            }

            Label panel = null;
            Vector2 ve = Vector2.Zero;
            // Starts as the result object. It is set to null at the end when nothing could be
            // rendered.
            ListBoxTexture bitmap = new ListBoxTexture(560, 213, 690, 250);
            Texture2D qr = null;
            int width = 0;
            int height = 0;
            // DisplayData keys fill per-language text builders for the info block, except
            // "AccountCypher", which is added to l2. Keys not listed are skipped.
            if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.Count > 0)
            {
                Dictionary<string, StringBuilder> dict = new Dictionary<string, StringBuilder>(ControlUtils.GetAllLanguages().Length);
                foreach (string lang in ControlUtils.GetAllLanguages())
                {
                    dict.Add(lang, new StringBuilder(300));
                }
                foreach (KeyValuePair<string, string> param in PaymentProvider.CurrentPayment.DisplayData)
                {
                    switch (param.Key)
                    {
                        case "address":
                            foreach (string lang in ControlUtils.GetAllLanguages())
                                dict[lang].Append(ControlUtils.GetTextForLangAndKey(lang, "~Адреса: ")).Append(param.Value).Append("\n");
                            continue;
                        // A pay_amount of "0" is not shown. When description_amount is present, it
                        // is used as the caption for every language instead of the localised one.
                        case "pay_amount":
                            if (param.Value == "0") continue;
                            if (!string.IsNullOrEmpty(param.Value))
                            {
                                if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("description_amount") && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["description_amount"]))
                                {
                                    string info = PaymentProvider.CurrentPayment.DisplayData["description_amount"] + ": " + param.Value + "\n";
                                    foreach (string lang in ControlUtils.GetAllLanguages())
                                    {
                                        dict[lang].Append(info);
                                    }
                                }
                                else
                                {
                                    foreach (string lang in ControlUtils.GetAllLanguages())
                                    {
                                        dict[lang].Append(ControlUtils.GetTextForLangAndKey(lang, "~Сума поповнення: ")).Append(param.Value).Append("\n");
                                    }
                                }
                            }
                            continue;
                        case "balance":
                            foreach (string lang in ControlUtils.GetAllLanguages())
                                dict[lang].Append(ControlUtils.GetTextForLangAndKey(lang, "~Баланс: ")).Append(param.Value).Append("\n");
                            continue;
                        case "text":
                            string text;
                            // When a daily limit is known, its placeholder is filled in and a
                            // newline is appended. Otherwise the text is used exactly as given.
                            if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("DayMaxPayAmount"))
                                text = param.Value.Replace("{DayMaxPayAmount}", PaymentProvider.CurrentPayment.DisplayData["DayMaxPayAmount"]) + "\n"; 
                            else text = param.Value;
                            
                            #region Обрабатываем PANGO форматирование
                            // Text containing "<span" is treated as Pango markup and rendered into
                            // an RGBA byte image. Plain text is appended to every language
                            // unchanged.
                            if (text.Contains("<span"))
                            {
                                try
                                {
                                    if (text.Contains("'default'"))
                                    {
                                        Color color = Theme.Instance.GetLabelColor(LabelPurpose.LabelTextboxNormalText);
                                        // The 'default' colour token is replaced with the theme's
                                        // text colour, converted by PangoTextFormatter.
                                        text = text.Replace("'default'", "'" + PangoTextFormatter.ConvertColor(color.R, color.G, color.B) + "'");
                                    }
                                    width = 660;
                                    height = 1024;
                                    // width and height go in as the limits 660 by 1024 and come
                                    // back as the rendered size. They are used later to place and
                                    // crop the image.
                                    byte[] data = PangoTextFormatter.WriteTextToPNG(text, "FreeSans 17", ref width, ref height);
                                    // Every 4 bytes become one pixel, in R, G, B, A order.
                                    Color[] tab = new Color[data.Length / 4];
                                    for (int i = 0; i < tab.Length; i++)
                                    {
                                        tab[i] = new Color(data[i * 4], data[i * 4 + 1], data[i * 4 + 2], data[i * 4 + 3]);
                                    }
                                    qr = new Texture2D(GraphicInstance.Device, widthPanel, 1024);
                                    bool alphaFind = false;
                                    foreach (var c in tab)
                                    {
                                        if (c.A > 0) alphaFind = true;
                                    }
                                    // An image with no pixel of alpha above 0 rendered nothing
                                    // visible. It is treated like invalid markup and falls through
                                    // to the plain-text fallback.
                                    if (!alphaFind) throw new ArgumentException();
                                    qr.SetData(tab.ToArray());
                                }
                                catch (ArgumentException ex)
                                {
                                    // On either failure the tags are stripped and the text is
                                    // shown as plain text, so the information is still displayed.
                                    // The two handlers report with different flags and messages.
                                    NetworkCommons.SendBug(ex, false, "Не валідне форматування тексту: " + text);
                                    ClearTagsAndCollectDictionary(text, dict);
                                }
                                catch (Exception ex)
                                {
                                    ClearTagsAndCollectDictionary(text, dict);
                                    NetworkCommons.SendBug(ex, true, "При работе з PangoExtention");
                                }
                            }
                            else
                            {
                                foreach (string lang in ControlUtils.GetAllLanguages())
                                {
                                    dict[lang].Append(text);
                                }
                            }
                            #endregion
                            continue;
                        // Only this key reaches the code after the switch, because the others end
                        // with continue. An l2 is created at y 30 if the item type did not create
                        // one.
                        case "AccountCypher":
                            if (l2 == null) l2 = new Label(0, 30, Theme.Instance.GetLabelColor(LabelPurpose.LabelTextboxNormalText), Fonts.OpenSans30);
                            else l2.Font = Fonts.OpenSans30;
                            break;
                        default:
                            continue;
                    }

                    // The value is wrapped at 30, or at 26 when that takes more than two lines. It
                    // is then appended to l2 on a new line.
                    string temstInLabel3 = ControlHelper.TextBlockLeftAlign(param.Value, widthPanel, Fonts.OpenSans30);
                    if (temstInLabel3.Split('\n').Length > 2)
                    {
                        temstInLabel3 = ControlHelper.TextBlockLeftAlign(param.Value, widthPanel, Fonts.OpenSans26);
                        l2.Font = Fonts.OpenSans26;
                    }
                    l2.SetText(l2.GetTextValue() + "\n" + temstInLabel3);
                }
                // The info block is built only if the default language collected more than one
                // character. The other languages' builders are not checked.
                if (dict[ControlUtils.DefaultLang].Length > 1)
                {
                    if (l2 == null)
                        panel = new Label(0, 35, Theme.Instance.GetLabelColor(LabelPurpose.LabelTextboxNormalText), Fonts.OpenSans15);
                    else
                    {
                        // An l2 wider than the panel gets the largest matching font that fits 660
                        // pixels, so the block placed below it starts at l2's final height.
                        if (l2.Rect.Width > widthPanel)
                        {
                            FontWrapper fw = ControlHelper.GetFontWrapper(l2.Font);
                            ControlHelper.GetMatchedFont(l2.GetTextValue(), fw.Size, widthPanel, fw.Style, out var newFont);
                            l2.Font = newFont;
                        }
                        panel = new Label(0, l2.Rect.Y + l2.Rect.Height, Theme.Instance.GetLabelColor(LabelPurpose.LabelTextboxNormalText), Fonts.OpenSans15);
                    }

                    // The old record is removed so this payment's text replaces it under the same
                    // key.
                    ControlUtils.RemoveRecordByKey("~~infoAboutClient");

                    foreach (string lang in ControlUtils.GetAllLanguages())
                    {
                        string str = dict[lang].ToString();
                        // One trailing newline is trimmed, so the block does not end in an empty
                        // line.
                        if (str.EndsWith("\n", StringComparison.Ordinal)) str = str.Substring(0, str.Length - 1);
                        ControlUtils.AddRecordToLang(lang, "~~infoAboutClient", ControlHelper.TextBlockLeftAlign(
                                     str, widthPanel, panel.Font));
                    }

                    panel.SetText("~~infoAboutClient");
                }
            }
            // The result needs both the caption and l2. An l2 created only by "AccountCypher"
            // still yields null.
            if (l2 != null && l1 != null)
            {
                if (l2.Rect.Width > widthPanel)
                {
                    FontWrapper fw = ControlHelper.GetFontWrapper(l2.Font);
                    ControlHelper.GetMatchedFont(l2.GetTextValue(), fw.Size, widthPanel, fw.Style, out var newFont);
                    l2.Font = newFont;
                }
                // The canvas extent is 680 wide, and as tall as the bottom of the info block, or
                // of l2 when there is none. The rendered markup height is added when a markup
                // image exists. For example, l2 ending at 120 with a 200-high image gives 680 by
                // 320.
                ve = panel == null ? (qr == null ? new Vector2(widthPanel + 20, l2.Rect.Y + l2.Rect.Height) : new Vector2(widthPanel + 20, l2.Rect.Y + l2.Rect.Height + height)) :
                    (qr == null ? new Vector2(widthPanel + 20, panel.Rect.Y + panel.Rect.Height) : new Vector2(widthPanel + 20, panel.Rect.Y + panel.Rect.Height + height));
                string currentLang = ControlUtils.GlobalLang;
                Dictionary<string, Texture2D> dic = new Dictionary<string, Texture2D>(3);
                foreach (string lang in ControlUtils.GetAllLanguages())
                {
                    // Labels show the text for GlobalLang, so it is switched for each language to
                    // render that language's text. It is restored after the loop.
                    ControlUtils.GlobalLang = lang;
                    TextureCreator creator = new TextureCreator(1024, 1024);
                    creator.DrawControl(l1);
                    creator.DrawControl(l2);
                    if (panel != null) creator.DrawControl(panel);
                    // The markup image goes directly under the info block or l2 and is cropped to
                    // the size Pango reported.
                    if (qr != null) creator.Draw(qr, panel != null ? new Vector2(0, panel.Rect.Y + panel.Rect.Height) : new Vector2(0, l2.Rect.Y + l2.Rect.Height), new Rectangle(0, 0, width, height));
                    try
                    {
                        // A language whose canvas fails is reported and left out. The others still
                        // get textures.
                        dic.Add(lang, creator.GetCanvas());
                    }
                    catch (Exception ex)
                    {
                        NetworkCommons.SendBug(ex, false, "В методі CreateInfoAboutClient() для мови " + lang);
                    }
                    creator.Dispose();
                }
                ControlUtils.GlobalLang = currentLang;
                // If no language produced a texture, the method returns null instead of an empty
                // result.
                if (!dic.Any()) bitmap = null;
                else bitmap.SetTexture(dic, ve);
            }
            else bitmap = null;
            return bitmap;
        }

        /// <summary>
        /// Fallback for markup that could not be rendered: tags are stripped and the same text is
        /// appended to every language.
        /// </summary>
        private static void ClearTagsAndCollectDictionary(string source, Dictionary<string, StringBuilder> dictionary)
        {
            source = ClearTags(source);
            foreach (string lang in ControlUtils.GetAllLanguages())
            {
                dictionary[lang].Append(source);
            }
        }

        /// <summary>
        /// Метод очищает строку от тегов
        /// </summary>
        internal static string ClearTags(string source)
        {
            // Drops everything from '<' up to the next '>', both included. "<span
            // color='x'>Hi</span>!" becomes "Hi!". A '>' outside a tag is also dropped, and an
            // unclosed '<' removes the rest of the string.
            bool isTeg = false;
            StringBuilder stringBuilder = new StringBuilder(300);
            string text = source;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '<') isTeg = true;
                else if (c == '>')
                {
                    isTeg = false;
                    continue;
                }
                if (isTeg) continue;
                stringBuilder.Append(c);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// Создает строку для вывода минимальной и максимальной сумм для платежа
        /// </summary>
        internal static string CreateInfoAboutMinMaxAmount(out decimal minAmount, out decimal maxAmount)
        {
            // Limits from DisplayData override the item's limits. They are parsed with the
            // application culture, and text that does not parse throws.
            if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MinPayAmount"))
                minAmount = decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["MinPayAmount"], ApplicationConfig.Instance.Culture);
            else minAmount = PaymentProvider.Item.MinAmount;
            if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount"))
                maxAmount = decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
            else maxAmount = PaymentProvider.Item.MaxAmount;
            string result = "";
            // Returns a format key with {0} and {1} left for the caller. Equal positive limits
            // give the single-amount text; min 10 and max 0 give the "from {0}" text. A negative
            // limit matches no case and returns an empty string.
            if (minAmount > 0 && maxAmount > 0)
                result = minAmount == maxAmount ? "~Сума поповнення {0} грн." : "~Сума поповнення від {0} до {1} грн.";
            else
            {
                if (minAmount == 0 && maxAmount == 0)
                    result = "~Сума поповнення довільна";
                else
                {
                    if (minAmount > 0 && maxAmount == 0)
                        result = "~Сума поповнення від {0}";
                    if (minAmount == 0 && maxAmount > 0)
                        result = "~Сума поповнення до {0}";
                }
            }
            return result;
        }

        internal static void ShowMessageBlockedBanknote()
        {
            // The accepted list comes from AcceptedNotes as last set by DefineBlockedNotes.
            MessageBox.Show(MessageBoxTitle, "~Термінал приймає банкноти, грн.: {0}", MessageBoxButtons.OK, null, 10000, AcceptedNotes);
        }

        /// <summary>
        /// Returns one of the two prebuilt buttons and stores callback as the click target for
        /// both. Enter-money pages get the 500-wide button at the left, and all other pages get the
        /// centred navigation button.
        /// </summary>
        internal static ButtonZoomable GetButtonForDiia(Action<Control> callback)
        {
            _diiaAction = callback;
            // Only the enter-money button records the current page name. The navigation button's
            // Unit is never set here.
            _buttodDiiaForEnterMoney.Unit = InterfaceSettings.CurentPage.ToString();
            switch (InterfaceSettings.CurentPage)
            {
                case InterfacePage.EnterMoney:
                case InterfacePage.EnterMoneySimple:
                    _buttodDiiaForEnterMoney.Visibled = true;
                    return _buttodDiiaForEnterMoney;
                default:
                    _buttodDiiaForNavigationPanel.Visibled = true;
                    return _buttodDiiaForNavigationPanel;
            }
        }

        /// <summary>
        /// Forwards the click to whichever callback GetButtonForDiia stored last. Before any call,
        /// a click does nothing.
        /// </summary>
        private static void ButtodDiia_OnClickAsync(Control control)
        {
            _diiaAction?.Invoke(control);
        }

        internal static QrPanel CreateQrCodePanel(string textFromServer)
        {
            // textFromServer is used only when the panel is first created. Later calls close the
            // existing panel and return it with its original text.
            if (_qrPanel == null)
            {
                string label = "~Інструкція";
                string text = null;
                if (string.IsNullOrEmpty(textFromServer)) text = "~Для можливості оплати на суму більше 5 тис., грн., на добу на одні реквізити відскануйте QR-код за допомогою додатку ДІЯ та підтвердіть відправку документів";
                else text = textFromServer;
                _qrPanel = new QrPanel(label, text, "IconDiyaDark");
            }
            else _qrPanel.Close();
            // The same instance is returned every time after the first call.
            return _qrPanel;
        }

        internal static void ShowMbAboutNoSupportingEmulator()
        {
            MessageBox.Show(MessageBoxTitle, "~Програма не визначає номер картки\nзі смартфону чи визначає невірно", MessageBoxButtons.OK, null, 10000);
        }

        /// <summary>
        /// Logs the missing dictionary and, on a pool thread, shows the message and then goes back
        /// to the main page. Exceptions from either step are logged, not rethrown.
        /// </summary>
        internal static void MissingOfflineDictionary(int dictionaryId)
        {
            // The caller's thread name is captured here because inside the task CurrentThread is
            // the pool thread.
            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_11");
                    Logs.Main.Warning("Осутствует офлайн справочник " + dictionaryId);
                    MessageBox.ShowModal(MessageBoxTitle, "~Програма ще не завантажила довідники\nдля оплати даного сервісу", MessageBoxButtons.OK, null, 10000);
                    // Runs after ShowModal returns, so the page changes only after the message has
                    // been dealt with.
                    InterfaceSettings.SetCurentPage(InterfacePage.Main);
                }
                catch (Exception exception)
                {
                    Logs.AppError.Warning(exception.ToString());
                }
            });
        }

        /// <summary>
        /// Создает картинку QR кода
        /// </summary>
        /// <param name="url">Адрес который будет заролен в QR коде</param>
        /// <param name="pixelsPerPoint"> Пикселей на точку</param>
        internal static Image CreateQrCodeImage(string url, int pixelsPerPoint)
        {
            // Returns the cached image even if url or pixelsPerPoint differ from the call that
            // created it.
            if (_qrCode != null) return _qrCode;

            Texture2D texture2D = null;
            var generator = new QRCodeGenerator();
            // The URL is wrapped in a QRCoder URL payload and encoded with error-correction level
            // L, the lowest, which keeps the code smallest.
            var urlGenerator = new PayloadGenerator.Url(url);
            string urlInString = urlGenerator.ToString();
            QRCodeData data = generator.CreateQrCode(urlInString, QRCodeGenerator.ECCLevel.L);
            var codGenerator = new QRCode(data);
            using (var image = codGenerator.GetGraphic(pixelsPerPoint))
            {
                using (var stream = new MemoryStream())
                {
                    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);
                    // Save leaves the stream at its end, and FromStream reads from the current
                    // position, so the stream must be rewound first.
                    stream.Position = 0;
                    texture2D = Texture2D.FromStream(GraphicInstance.Device, stream);
                    Logs.Main.Debug("Создали текстуру для QR кода");
                }
            }
            // Only a successfully created texture is cached. A null texture is logged and returned
            // as null.
            if (texture2D != null)
            {
                _qrCode = new Image(0, 0, texture2D, new Rectangle(0, 0, texture2D.Width, texture2D.Height));
                return _qrCode;
            }
            Logs.AppError.Warning("Текстура для QR кода NULL");
            return null;
        }

        /// <summary>
        /// Places the optional server title and the QR code in a column centred at x 1090 from y
        /// 640. The ref parameters are written only on success, and exceptions, including a missing
        /// "QrCodeData" key, are logged.
        /// </summary>
        internal static void CreateLabelAndQrCodeForEnterMoney(ref Label labelForQrCode, ref Image qrCode)
        {
            try
            {
                int xCenter = 1090;
                int pixelsPerPoint = 5;
                // A title switches the QR scale from 5 pixels per point to 4, or to 3 when the
                // centred title is taller than 30 pixels, meaning it wrapped onto more lines.
                if (PaymentProvider.CurrentPayment.DisplayData.ContainsKey("QrCodeTitle"))
                {
                    SpriteFont labelFont = Fonts.OpenSansSemiBold14;
                    Vector2 position = Vector2.Zero;
                    // The title is wrapped to 310 pixels and centred. position gives the block
                    // size used to centre the label on x 1090.
                    string textFromServer = ControlHelper.TextCentering(ControlHelper.TextBlockLeftAlign(PaymentProvider.CurrentPayment.DisplayData["QrCodeTitle"], 310, labelFont), labelFont, out position);
                    labelForQrCode = new Label(xCenter - (int)position.X / 2, 640, Theme.Instance.GetLabelColor(LabelPurpose.LabelTextboxNormalText), labelFont);
                    labelForQrCode.SetText(textFromServer);
                    pixelsPerPoint = position.Y > 30 ? 3 : 4; // если текст не умещается в одну строку - то надо уменьшить размер qr кода
                }

                // Because CreateQrCodeImage caches, pixelsPerPoint only affects the first image
                // created after DeleteQrCodeImage.
                qrCode = CreateQrCodeImage(PaymentProvider.CurrentPayment.DisplayData["QrCodeData"], pixelsPerPoint);

                // The QR goes at y 640 without a title, or 10 pixels below the title. A code 150
                // wide sits at x 1090 - 75 = 1015.
                if (labelForQrCode == null) qrCode.SetPosition(1090 - qrCode.Rect.Width / 2, 640);
                else qrCode.SetPosition(1090 - qrCode.Rect.Width / 2, labelForQrCode.Rect.Bottom + 10);
            }
            catch (Exception exception)
            {
                Logs.AppError.Warning(exception.ToString());
            }
        }

        /// <summary>
        /// Disposes the cached image and clears the cache so the next CreateQrCodeImage builds a
        /// new one from its arguments.
        /// </summary>
        internal static void DeleteQrCodeImage()
        {
            if (_qrCode != null)
            {
                _qrCode.Dispose();
                _qrCode = null;
            }
        }
    }
}
