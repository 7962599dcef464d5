/*
 * Runs the basket screen of a payment terminal UI, where several payments are collected as panels
 * in one list box, and each panel's Tag holds either a PaymentReduced or a PaymentsBundle.
 * Initialize takes a single payment or a Package6 and turns it into panels. Selecting panels and
 * entering amounts in the big calculator both feed RecalcTotal, which writes the paid-in, credited
 * and commission totals and any basket discount. ToPay collects the selected payments and runs
 * authorization when it is needed. It then either passes a lone payment to the single-payment
 * pages, or checks the whole basket with the server before money entry. The singleton keeps state
 * between frames: _activePanel ties the calculator and dialogs to one panel, _bundle picks the
 * calculation path, and several delegates wait to run in the next Draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Payment.UI.Panels;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// A single screen instance, reached through Instance, serves every visit to the basket page.
    /// Its panels and fields therefore carry over from one Initialize to the next until Exit,
    /// ClearPanels or ToPay clears them.
    /// </summary>
    internal class Basket: Screen
    {
        private readonly Label _labelTitle;
        private readonly Label _labelAdditions;
        /// <summary>
        /// Fixed captions for the three total lines. The values in _labelAmountsValue sit beside
        /// them in the same order: amount to pay in, amount to credit, commission.
        /// </summary>
        private readonly Label _labelAmountsStr;
        /// <summary>
        /// Holds three lines written by RecalcTotal. When the basket discount applies, the first
        /// and third lines each hold the discounted value, two spaces, then the full value that
        /// gets struck through.
        /// </summary>
        private readonly Label _labelAmountsValue;
        /// <summary>
        /// Draw shows this button only when more than one panel is selected. GetCommonStatePanels
        /// switches its caption between the select-all and clear-all texts.
        /// </summary>
        private readonly Button _buttonCheckAllPayments;
        private readonly Plate _plateTitle;
        private readonly ButtonZoomable _buttonToPay;
        private readonly ButtonZoomable _buttonToBack;
        private readonly ButtonZoomable _buttonAdd;
        private readonly ButtonZoomable _buttonSearch;
        /// <summary>
        /// Controls that Update polls for clicks and Draw paints each frame. Initialize fills this
        /// list only when the basket is not yet open. CheckNecessarryAdditionalParams adds or
        /// removes _labelAdditions afterwards.
        /// </summary>
        private readonly List<Control> _controls;
        /// <summary>
        /// Upper and lower amount limits for the payment the calculator is editing. MakeLimitAmount
        /// sets them; the calculator threads clamp to them and CloseCalc rejects values below the
        /// minimum.
        /// </summary>
        private decimal _maxAllowedAmount;
        private decimal _minAllowedAmount;
        /// <summary>
        /// The panel currently edited by the calculator, an attachment dialog or a requisites edit.
        /// While it is set, CreatePanel refills this panel through SetData instead of adding a new
        /// one. ToPay, OnRequestOperator, CloseCalc and CloseAttachments set it back to null.
        /// </summary>
        private PaymentPanel _activePanel;
        /// <summary>
        /// Pixel widths of the undiscounted total and commission strings, measured by RecalcTotal.
        /// UpdateDiscountReflection uses them to place the strike-through lines; a first width of
        /// zero means no lines are drawn.
        /// </summary>
        private int _lengthFirstTotalString;
        private int _lengthSecondTotalString;
        /// <summary>
        /// Set by SetReturnToEnterMoneyForOnePayment and cleared by AddSecondaryTextToButtonBack.
        /// While set, Back can send a single payment straight to payment, SumPayment skips the
        /// empty-amount check, and ToPay does not call AllRight for several payments.
        /// </summary>
        private bool _toAddmoneyForOrdinaryPayment;
        private readonly CalculatorBig _calculator;
        /// <summary>
        /// Dialog opened from a panel's attachment button, either AttachmentPaymentsDialog or
        /// DescriptionDialog. While it is Enabled, Update gives it the input and Draw paints it.
        /// </summary>
        private Control _attachments;
        /// <summary>
        /// Set by Initialize and cleared about 550 ms later by a background task. Update ignores
        /// input meanwhile, so a touch that opened the screen does not also press a basket control.
        /// </summary>
        private bool _blockingTemporary;
        /// <summary>
        /// Written by the search text handler and read by SearchSubmit. It stays true only when the
        /// latest text of at least three characters matched some panel's requisites.
        /// </summary>
        private bool _found;
        /// <summary>
        /// A list clear held back by ClearPanels on the statement-printing page. It runs and is
        /// reset at the start of the next Draw or Initialize.
        /// </summary>
        private Action _delegateClearPanels;
        /// <summary>
        /// Built under _locking on each search keystroke and run once by Draw. It rebuilds the
        /// result list inside the keyboard's extra controls.
        /// </summary>
        private Action _action;
        /// <summary>
        /// Start and end points of the two strike-through lines that Draw paints over the
        /// undiscounted total and commission. Both points at zero give an empty line, which is how
        /// the lines are hidden.
        /// </summary>
        private Vector2[] _vectorsFirstLine = new Vector2[] {Vector2.Zero, Vector2.Zero};
        private Vector2[] _vectorsSecondLine = new Vector2[] {Vector2.Zero, Vector2.Zero};
        /// <summary>
        /// The payment whose copy button opened the count pad. OnClickCopyPadOk makes it the
        /// current payment before asking the server for copies.
        /// </summary>
        private PaymentReduced _lastMultipliedPayment;
        /// <summary>
        /// Background thread that recalculates a bundle's amounts about one second after the last
        /// calculator key. ClickCalc interrupts it and CloseCalc waits for it.
        /// </summary>
        private Thread _threadUpdateCalculatorDisplays;
        /// <summary>
        /// Non-null only while the calculator edits a bundle panel. OnRequestToSetAmount sets or
        /// clears it, and ClickCalc and CloseCalc use it to choose between the bundle path and the
        /// single-payment path.
        /// </summary>
        private PaymentsBundle _bundle;
        /// <summary>
        /// Fake copies of the panels that match the search text. Initialize creates a fresh list on
        /// each entry, and the keyboard close handler empties it.
        /// </summary>
        private List<Control> _foundPaymentsList;
        private readonly object _locking = new object();
        /// <summary>
        /// Cheque id of the payment whose requisites are being edited on another page. GetChequeIds
        /// leaves it out; Initialize resets it.
        /// </summary>
        private string _editedChequeIdForPayment;
        private readonly ListPayments _listBox;
        private readonly CountPad _countPadCopy;
        /// <summary>
        /// Set by OnClickCopyPadOk when the server returns copies. Draw runs it once, which adds
        /// the returned Package6 as new panels, and then clears it.
        /// </summary>
        private Action _delegateAddPayments;

        /// <summary>
        /// Set once by the static constructor.
        /// </summary>
        internal static Basket Instance { get; }

        /// <summary>
        /// Captures the stack trace before construction, so the fatal log shows which first access
        /// started it. The rethrow makes the type initializer fail, and later uses of Basket then
        /// raise TypeInitializationException.
        /// </summary>
        static Basket()
        {
            var st = Environment.StackTrace;
            try
            {
                Instance = new Basket();
            }
            catch (Exception e)
            {
                Logs.AppError.Fatal(st + Environment.NewLine + e);
                throw;
            }
        }

        /// <summary>
        /// Builds and places every control and subscribes to calculator, count pad, session and
        /// limit events. It does not fill _controls; Initialize does that when the basket is first
        /// opened.
        /// </summary>
        private Basket() : base(InterfacePage.Basket)
        {
            SharedElements.PanelForCalc.SetPosition(30, 30);
            _calculator = new CalculatorBig(SharedElements.PanelForCalc);
            _calculator.OnClick += ClickCalc;
            _calculator.OnExit += CloseCalc;

            _controls = new List<Control>();

            var arrow = SharedElements.Arrow;
            arrow.SetPosition(30, 30);
            arrow.Angle = 270;

            // The Name values "Back" and "Pay" are the keys Button_Click switches on, so renaming
            // them changes what a press does.
            _buttonToBack = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.Radius20) { Unit = nameof(Basket), Name = "Back" };
            _buttonToBack.SetText("~ВИХІД");
            _buttonToBack.PressedBackColor = _buttonToBack.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.ToPay);
            arrow.Color = _buttonToBack.PressedTextColor = _buttonToBack.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.ToPay);
            _buttonToBack.Font = Fonts.OpenSansBold18;
            _buttonToBack.SetSecondaryText("~Скинути платежі");
            _buttonToBack.Controls.Add(arrow);
            _buttonToBack.OnClickAsync += Button_Click;

            arrow = SharedElements.Arrow;
            arrow.SetPosition(258, 30);
            arrow.Angle = 90f;

            _buttonToPay = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.Radius20) { Unit = nameof(Basket), Name = "Pay" };
            _buttonToPay.SetText("~СПЛАТИТИ   ");
            _buttonToPay.PressedBackColor = _buttonToPay.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.ToPay);
            arrow.Color = _buttonToPay.PressedTextColor = _buttonToPay.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.ToPay);
            _buttonToPay.Font = Fonts.OpenSansBold18;
            _buttonToPay.SetSecondaryText("~До внесення грошей   ");

            _buttonToPay.Controls.Add(arrow);
            _buttonToPay.OnClickAsync += Button_Click;

            // A decorative inner "+" button drawn inside _buttonAdd. Only the outer button has a
            // click handler.
            var plusAdd = new ButtonZoomable(10, 10, 105, 65, ButtonZoomableRadius.Radius15);
            plusAdd.PressedBackColor = plusAdd.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.CancelWithHistory);
            plusAdd.Font = Fonts.OpenSansBold47;
            plusAdd.SetText("+");

            _buttonAdd = new ButtonZoomable(30, 747, 125, 85, ButtonZoomableRadius.Radius25) { Name = "AddPayment", Unit = nameof(Basket) };
            _buttonAdd.PressedBackColor = _buttonAdd.UsualBackColor = Color.FromNonPremultiplied(0, 0, 0, 127);

            _buttonAdd.Controls.Add(plusAdd);
            // Opens the order search page so another payment can be added. Clearing _activePanel
            // first makes the payment that comes back get a new panel instead of replacing one.
            _buttonAdd.OnClickAsync += OnRequestOperator;


            var pic = new Image(8, 8, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconSearch"));
            var plus = new ButtonZoomable(10, 10, 50, 50, ButtonZoomableRadius.Radius15);
            plusAdd.PressedBackColor = plus.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.CancelWithHistory);
            plus.Font = Fonts.OpenSansBold47;
            plus.Controls.Add(pic);

            // Hidden on each Initialize. CreatePanel shows it once the list holds more than ten
            // items, and SwitchOnSearch hides it again for certain item ids.
            _buttonSearch = new ButtonZoomable(1120, 755, 70, 70, ButtonZoomableRadius.Radius25)
                                { Name = "SearchPayment", Unit = nameof(Basket) };
            _buttonSearch.PressedBackColor = _buttonSearch.UsualBackColor = Color.FromNonPremultiplied(0, 0, 0, 127);

            _buttonSearch.Controls.Add(plus);
            _buttonSearch.OnClickAsync += OnSearch;

            _listBox = new ListPayments(30, 140, 1200, 600, 100);

            _labelTitle = new Label(60, 101, Theme.Instance.GetLabelColor(LabelPurpose.CapForTable), Fonts.OpenSans14);
            // The runs of spaces line the three column captions up over the provider, requisites
            // and amount columns of the list.
            const string text = "Провайдер" + "                                                                  " + "Реквізити" +
                                "                                                            " + "Сума, грн.";
            _labelTitle.SetText("~" + text);

            _labelAdditions = new Label(996, 102, Color.White, Fonts.OpenSans13);
            _labelAdditions.SetText("~Дод. парам.");

            _labelAmountsStr = new Label(455, 863, Theme.Instance.GetLabelColor(LabelPurpose.Rules), Fonts.OpenSans16);

            _labelAmountsStr.SetText("~Сума для внесення, грн.:\nСума до зарахування, грн.:\nСума  комісії, грн.:");

            _labelAmountsValue = new Label(755, 863, Theme.Instance.GetLabelColor(LabelPurpose.Rules), Fonts.OpenSansBold16);

            // Transparent text-only button at the header's right edge. It flips the selection of
            // every panel at once.
            _buttonCheckAllPayments = new Button(1100, 92, 120, 50, new Rectangle()) { Unit = nameof(Basket), Font = Fonts.OpenSans12, PressedColor = Color.Transparent, BackColor = Color.Transparent, TextColor = Color.White };
            _buttonCheckAllPayments.OnClickSync += OnCheckAllPayments;
            _buttonCheckAllPayments.SetText("~Вибрати все");

            // Header strip behind the column titles. The atlas image on it is tinted with the
            // top-layer colour at alpha 130.
            _plateTitle = new Plate(0, 96, 1280, 40, true) { Color = Theme.Instance.BgColorPanelNavigation };

            var img = new Image(0, 0, 1280, 40, LoaderTextureFont.Atlas, new Rectangle(558,48,640,20));
            img.Color = Color.FromNonPremultiplied(Theme.Instance.BgColorTopLayer.R, Theme.Instance.BgColorTopLayer.G, Theme.Instance.BgColorTopLayer.B, 130);

            _plateTitle.Controls.Add(img);

            // Number pad for the copy count. Its confirmation goes to OnClickCopyPadOk.
            _countPadCopy = new CountPad();
            _countPadCopy.OnConfirmed += OnClickCopyPadOk;

            // Opening or closing a personal session recalculates the fees of the panels already in
            // the basket. Authorization limits that change later are applied to the panels by
            // OnLimitsChanged.
            PersonalPaymentLogic.SessionOpened += PersonalPaymentLogic_SessionOpened;
            PersonalPaymentLogic.SessionClosed += PersonalPaymentLogic_SessionClosed;
            PayerAuthorization.Instance.OnLimitsChanged += OnLimitsChanged;
        }

        /// <summary>
        /// Applies new per-cheque limits to PaymentReduced panels matched by ChequeId. Panels with
        /// no matching limit, or with an empty Display, are left as they are. For a matched panel
        /// it updates MaxPayAmount, DayMaxPayAmount and text, and lowers amounts above the new
        /// maximum. Example: MaxPayAmount "500" and a panel amount "800" give payment.DesiredAmount
        /// 500, panel text "500", and the panel is highlighted. Any exception is reported through
        /// NetworkCommons and stops the loop.
        /// </summary>
        private void OnLimitsChanged(ChequeIdsLimit[] limits)
        {
            try
            {
                var panels = _listBox.Items.Where(x => x is PaymentPanel && ((PaymentPanel)x).Tag is PaymentReduced).ToArray();
                var changings = new List<string>(panels.Length);

                foreach (var panel in panels)
                {
                    var p = panel as PaymentPanel;
                    var tag = p.Tag;

                    if (tag is PaymentReduced payment)
                    {
                        // Only the first limit with the same ChequeId is used.
                        var limit = limits.FirstOrDefault(x => x.ChequeId == payment.ChequeId);

                        if (limit?.Display == null || !limit.Display.Any())
                        {
                            continue;
                        }

                        // The new maximum is parsed with NumberStyles.Float and the configured
                        // culture. If the text does not parse, the whole MaxPayAmount step is
                        // skipped, including the lowering of amounts.
                        if (limit.Display.ContainsKey("MaxPayAmount") &&
                            decimal.TryParse(limit.Display["MaxPayAmount"], System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture, out decimal newLimitAmount))
                        {
                            if (payment.DisplayData.ContainsKey("MaxPayAmount"))
                            {
                                payment.DisplayData["MaxPayAmount"] = limit.Display["MaxPayAmount"];
                            }
                            else
                            {
                                payment.DisplayData.Add("MaxPayAmount", limit.Display["MaxPayAmount"]);
                            }

                            // A stored pay_amount above the new maximum is replaced by the raw
                            // maximum text. A pay_amount that does not parse is left untouched.
                            if (payment.DisplayData.ContainsKey("pay_amount") &&
                                decimal.TryParse(payment.DisplayData["pay_amount"], System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture, out var payAmount))
                            {
                                if (payAmount > newLimitAmount)
                                {
                                    payment.DisplayData["pay_amount"] = limit.Display["MaxPayAmount"];
                                }
                            }

                            // The comparison uses the panel's displayed amount string, not the
                            // payment's decimal. The payment then gets the parsed maximum and the
                            // panel gets the raw text.
                            if (decimal.TryParse(p.DesiredAmount, System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture, out var panelPayAmount))
                            {
                                if (panelPayAmount > newLimitAmount)
                                {
                                    payment.DesiredAmount = newLimitAmount;
                                    p.DesiredAmount = limit.Display["MaxPayAmount"];
                                    p.StartHighLight();
                                }
                            }
                        }

                        if (limit.Display.ContainsKey("DayMaxPayAmount"))
                        {
                            if (payment.DisplayData.ContainsKey("DayMaxPayAmount"))
                            {
                                payment.DisplayData["DayMaxPayAmount"] = limit.Display["DayMaxPayAmount"];
                            }
                            else
                            {
                                payment.DisplayData.Add("DayMaxPayAmount", limit.Display["DayMaxPayAmount"]);
                            }
                        }

                        // The limit uses the key "Text", but DisplayData stores it under the
                        // lowercase "text" that AddPayment and AddPackage6 read.
                        if (limit.Display.ContainsKey("Text"))
                        {
                            if (payment.DisplayData.ContainsKey("text"))
                            {
                                payment.DisplayData["text"] = limit.Display["Text"];
                            }
                            else
                            {
                                payment.DisplayData.Add("text", limit.Display["Text"]);
                            }

                            var text = payment.DisplayData.TryGetValue("DayMaxPayAmount", out var DayMaxPayAmount)
                                           ? payment.DisplayData["text"].Replace("{DayMaxPayAmount}", DayMaxPayAmount)
                                           : payment.DisplayData["text"];

                            var sub = CreateSubtitution(payment);

                            // The detail is built from the item of this payment.
                            var detail = GetDetailForPanel(ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId), payment.Requisites);

                            // Replaces the requisites detail shown on the panel with the one just
                            // rebuilt from the payment's item and requisites.
                            p.UpdateButtonDetails(new[] { detail }, null, null, false);
                        }

                        // Sets the same payment object back on the panel.
                        p.Tag = payment;
                    }
                }
            }
            catch (Exception e)
            {
                NetworkCommons.SendBug(e, true, "Помилка отримання з кошика ChequeIds всіх платежів");
            }
        }

        /// <summary>
        /// Called each time the screen is shown. Parameter is null, an IPayment, or a Package6 to
        /// add. It resets per-visit state, opens the basket on first entry, merges payer and
        /// pay-method data into the basket, adds the payment, and recomputes totals. It returns
        /// false only when the setup block between opening the basket and handling the parameter
        /// throws.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _editedChequeIdForPayment = null;
            _delegateAddPayments = null;

            _buttonSearch.Visibled = false;
            _blockingTemporary = true;

            // Runs a list clear held back by ClearPanels before anything else reads the list.
            _delegateClearPanels?.Invoke();

            _delegateClearPanels = null;
            Commons.ForEditRequisites = false;

            // With no panels, RecalcTotal would have nothing to sum, so the label is set straight
            // to three zero lines.
            if (_listBox.Items.Count == 0)
                _labelAmountsValue.SetText("0\n0\n0");

            // On first entry the strike-through state and the control list are rebuilt and the
            // basket is opened. CreatedDT stamped here is the time of day that the commission
            // calls in this screen pass to CommissionsLogic.
            if (!PaymentLogicBasket.IsOpenedBasket)
            {
                _vectorsFirstLine = new Vector2[] {Vector2.Zero, Vector2.Zero};
                _vectorsSecondLine = new Vector2[] {Vector2.Zero, Vector2.Zero};
                _lengthFirstTotalString = 0;

                _controls.Clear();
                _controls.Add(_buttonCheckAllPayments);
                _controls.Add(_buttonToBack);
                _controls.Add(_buttonToPay);
                _controls.Add(_buttonAdd);
                _controls.Add(_buttonSearch);
                _controls.Add(_labelAmountsStr);
                _controls.Add(_labelAmountsValue);
                _controls.Add(_listBox);

                PaymentLogicBasket.OpenBasket();
                PaymentLogicBasket.GetBasket().CreatedDT = DateTime.Now;

                Commons.SessionTime = 40;
            }
            else
                CheckNecessarryAdditionalParams();

            // Fire-and-forget timer that lifts _blockingTemporary. Update reads the flag on the UI
            // thread.
            Task.Run(() =>
                     {
                         try
                         {
                             Thread.Sleep(550);
                             _blockingTemporary = false;
                         }
                         catch (Exception e)
                         {
                             Logs.AppError.Warning(e.ToString());
                         }
                     });

            try
            {
                // A basket ident of 0 counts as unset, so it takes the personal session's ident.
                if (PaymentLogicBasket.GetBasket().Ident == 0)
                    PaymentLogicBasket.GetBasket().Ident = PersonalPaymentLogic.Ident;

                // Pay starts enabled only when the list already has items. AddPayment,
                // AddPaymentBundle and RecalcTotal enable it again.
                _buttonToPay.Enabled = _listBox.Items.Count > 0;
                Commons.CurentTime = 90;

                // Remove unsubscribes this handler. The direct call ignores its argument and only
                // places the strike-through lines.
                ControlUtils.OnChangeLanguage += Control_OnChangeLanguage;
                Control_OnChangeLanguage("EN");
            }
            catch (Exception)
            {
                return false;
            }

            if (parameter != null)
            {
                if (parameter is IPayment payment)
                {
                    // The payer ident and confirm code are copied from the current payment only
                    // when the basket has none. An authorization that the basket already holds is
                    // kept.
                    if (PaymentLogicBasket.GetBasket().PayerIdent == null &&
                        PaymentProvider.CurrentPayment.PayerIdent != null)
                    {
                        PaymentLogicBasket.GetBasket().PayerIdent = PaymentProvider.CurrentPayment.PayerIdent;
                        PaymentLogicBasket.GetBasket().ConfirmCode = PaymentProvider.CurrentPayment.ConfirmCode;
                    }

                    // Merges pay methods: NotPermitted takes any permitted method from the new
                    // payment, and UsualOrEmoney narrows to a more specific one. Example: basket
                    // UsualOrEmoney and payment OnlyCash give OnlyCash. Basket OnlyCash and
                    // payment OnlyPos leave OnlyCash.
                    if (PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.NotPermitted &&
                        PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.NotPermitted)
                        PaymentLogicBasket.GetBasket().PayMethodAvailable =
                            PaymentProvider.CurrentPayment.PayMethodAvailable;
                    else if (PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.UsualOrEmoney &&
                             PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.UsualOrEmoney &&
                             PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.NotPermitted)
                        PaymentLogicBasket.GetBasket().PayMethodAvailable =
                            PaymentProvider.CurrentPayment.PayMethodAvailable;

                    AddPayment(payment);
                }
                else if (parameter is Package6 package)
                {
                    if (PaymentLogicBasket.GetBasket().PayerIdent == null &&
                        PaymentProvider.CurrentPayment.PayerIdent != null)
                    {
                        PaymentLogicBasket.GetBasket().PayerIdent = PaymentProvider.CurrentPayment.PayerIdent;
                        PaymentLogicBasket.GetBasket().ConfirmCode = PaymentProvider.CurrentPayment.ConfirmCode;
                    }

                    if (PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.NotPermitted &&
                        package.PayMethodAvailable != PayType.NotPermitted)
                        PaymentLogicBasket.GetBasket().PayMethodAvailable = package.PayMethodAvailable;
                    else if (PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.UsualOrEmoney &&
                             package.PayMethodAvailable != PayType.UsualOrEmoney &&
                             package.PayMethodAvailable != PayType.NotPermitted)
                        PaymentLogicBasket.GetBasket().PayMethodAvailable = package.PayMethodAvailable;

                    AddPackage6(package);
                }
            }

            RecalcTotal();
            // A new result list for searches started during this visit.
            _foundPaymentsList = new List<Control>(5);

            return true;
        }

        private void OnCheckAllPayments(Control control)
        {
            CheckOrUncheckAll();
        }

        /// <summary>
        /// Returns the panel that will show an item. With no _activePanel, a new panel is built,
        /// wired to the basket handlers and appended. Otherwise the active panel is refilled
        /// through SetData, which keeps its existing handlers and list position. The amount handler
        /// is attached only when allowToChangeAmount is true, and allowToEdit controls whether the
        /// details can be edited.
        /// </summary>
        private PaymentPanel CreatePanel(Item item, string details, PaymentPanelType paymentPanelType,
                                           string checkId, bool allowToChangeAmount, bool allowToEdit)
        {
            string[] urls = null;
            uint interval = 0;

            if (item.ImageGroup != null)
            {
                urls = item.ImageGroup.Images;
                interval = item.ImageGroup.Interval;
            }

            if (_activePanel == null)
            {
                var panel = new PaymentPanel(0, 0, item.Id, item.Image, urls, interval, item.Name("UA"), item.Name("RU"), item.Name("EN"),
                                             new[] { details }, null, item.Types, paymentPanelType, checkId, false) { DisableEditDetails = !allowToEdit };
                panel.OnChangeRequisites += OnChangeRequisites;
                panel.OnShowDetails += OnShowDetails;
                panel.OnCheckChanged += OnCheckChangedPanel;

                if (allowToChangeAmount)
                    panel.OnRequestToSetAmount += OnRequestToSetAmount;

                // "0" marks an amount not yet entered. RecalcTotal skips it and SumPayment rejects
                // it when several panels are selected.
                panel.DesiredAmount = "0";

                _listBox.Add(panel);
                // More than ten items, title rows included, makes the search button worth showing.
                if (_listBox.Items.Count > 10)
                    _buttonSearch.Visibled = true;

                return panel;
            }
            else
            {
                _activePanel.SetData(item.Id, item.Image, urls, interval, item.Name("UA"), item.Name("RU"), item.Name("EN"), new[] { details }, null, item.Types, paymentPanelType, checkId, false);
                _activePanel.DisableEditDetails = !allowToEdit;
                return _activePanel;
            }
        }

        /// <summary>
        /// Converts the panel's payment in the context of the current basket and shows the extended
        /// details view.
        /// </summary>
        private void OnShowDetails(PaymentPanel panel)
        {
            if (panel.Tag is PaymentReduced paymentReduced)
                ExtendedPaymentDetails.Instance.Show(paymentReduced.ConvertToPayment(PaymentLogicBasket.GetBasket()));

            else if (panel.Tag is PaymentsBundle paymentBundle)
                ExtendedPaymentDetails.Instance.Show(paymentBundle.ConvertToPayment(PaymentLogicBasket.GetBasket()));
        }

        private void Control_OnChangeLanguage(string lang)
        {
            UpdateDiscountReflection();
        }

        /// <summary>
        /// Places the two strike-through lines over the undiscounted values, the first line of the
        /// value label and the last. Each line slopes from 4 px above to 5 px below the centre of
        /// its text row, which is one sixth or five sixths of the label height. The first line is
        /// measured back from the label's right edge. The second is measured from the width of the
        /// last row's text.
        /// </summary>
        private void UpdateDiscountReflection()
        {
            if (_labelAmountsValue != null && _lengthFirstTotalString > 0)
            {
                _vectorsFirstLine[0] = new Vector2(_labelAmountsValue.Rect.X + _labelAmountsValue.Rect.Width + 2,
                                     _labelAmountsValue.Rect.Y - 4 + _labelAmountsValue.Rect.Height / 6);
                _vectorsFirstLine[1] = new Vector2(_labelAmountsValue.Rect.X + _labelAmountsValue.Rect.Width - _lengthFirstTotalString,
                                     _labelAmountsValue.Rect.Y + 5 + _labelAmountsValue.Rect.Height / 6);

                // With a discount, the last row reads "discounted  full", so its end is where the
                // full commission finishes.
                string lastStr = _labelAmountsValue.GetTextValue().Split('\n').Last();
                int lengthLastStr = (int)_labelAmountsValue.Font.MeasureString(lastStr).X;

                _vectorsSecondLine[0] = new Vector2(_labelAmountsValue.Rect.X + lengthLastStr + 2,
                                     _labelAmountsValue.Rect.Y - 4+ _labelAmountsValue.Rect.Height / 6 * 5);
                _vectorsSecondLine[1] = new Vector2(_labelAmountsValue.Rect.X + lengthLastStr - _lengthSecondTotalString,
                                     _labelAmountsValue.Rect.Y + 5 + _labelAmountsValue.Rect.Height / 6 * 5); 
            }
            else
            {
                // Without a discount width, both lines collapse to zero points, which Draw paints
                // as nothing.
                _vectorsFirstLine = new Vector2[] {Vector2.Zero, Vector2.Zero};
                _vectorsSecondLine = new Vector2[] {Vector2.Zero, Vector2.Zero};
            }
        }

        private void PersonalPaymentLogic_SessionOpened() => RecalcFeeForPersonalOrSimpleType(PaymentType.PersonalPayment);

        private void PersonalPaymentLogic_SessionClosed() => RecalcFeeForPersonalOrSimpleType(PaymentType.Simple);

        /// <summary>
        /// Switches the payment type of the panels and refreshes their commission and total texts.
        /// It does nothing unless the basket is open and its Nominals list is empty.
        /// </summary>
        private void RecalcFeeForPersonalOrSimpleType(PaymentType paymentType)
        {
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0)
            {
                // The last list item is skipped, per the original note that it is the wallet. Items
                // that are not payment panels, such as group titles, are passed over. The counter
                // is a ushort, so Items.Count - 1 on an empty list is -1 and the loop does not run.
                for (ushort i = 0; i < _listBox.Items.Count - 1; i++) // все кроме кошелька
                {
                    var panel = _listBox.Items[i] as PaymentPanel;
                    if (panel == null)
                        continue;
                    var payment = panel.Tag as IPayment;
                    payment.PaymentType = paymentType;
                    // CalculateAmount returns the credited amount first and the commission second,
                    // as RecalcTotal also reads them.
                    var amounts = payment.CalculateAmount();

                    panel.Comission = amounts[1].ToCurrencyString();
                    panel.TotalAmount = (amounts[0] + amounts[1]).ToCurrencyString();
                }
            }
        }

        /// <summary>
        /// The order matters: the count must be updated before RecalcTotal, because the basket
        /// discount depends on CountPaymentsInBasket.
        /// </summary>
        private void OnCheckChangedPanel(bool obj)
        {
            GetCommonStatePanels();
            CalculateCountPayments();
            RecalcTotal();
        }

        /// <summary>
        /// Selects or clears every payment panel. With no argument, the direction comes from
        /// GetCommonStatePanels: select all if any panel is unselected, otherwise clear all.
        /// OnCheckChangedPanel afterwards recomputes the caption, count and totals.
        /// </summary>
        private void CheckOrUncheckAll(bool? needCheck = null)
        {
            if (needCheck == null)
                needCheck = GetCommonStatePanels(true);

            for (ushort i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel)
                    (_listBox.Items[i] as PaymentPanel).Selected = needCheck.Value;
            }
            OnCheckChangedPanel(true);
        }

        /// <summary>
        /// Returns true when at least one payment panel is unselected. The expression reduces to
        /// notSelected; an empty list gives false. It also sets the check-all caption. Normally,
        /// true shows the select-all text. With alreadyClick the captions are swapped, because the
        /// panels are about to be set to the returned value.
        /// </summary>
        private bool GetCommonStatePanels(bool alreadyClick = false)
        {
            bool selected = false;
            bool notSelected = false;

            for (ushort i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel)
                {
                    if ((_listBox.Items[i] as PaymentPanel).Selected)
                        selected = true;
                    else
                        notSelected = true;
                }

                // The result is settled once both states have been seen.
                if (selected & notSelected)
                    break;
            }

            bool needSet = (selected && notSelected) || (!selected && notSelected);

            if (alreadyClick)
                _buttonCheckAllPayments.SetText(needSet ? "~Зняти все" : "~Вибрати все");
            else
                _buttonCheckAllPayments.SetText(needSet ? "~Вибрати все" : "~Зняти все");

            UpdateDiscountReflection();

            return needSet;
        }

        /// <summary>
        /// Shows the additional-parameters column caption only when some PaymentReduced panel has
        /// extra account definitions. Bundle panels are skipped.
        /// </summary>
        private void CheckNecessarryAdditionalParams()
        {
            bool ok = false;

            for (ushort i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel)
                {
                    var panel = (PaymentPanel)_listBox.Items[i];

                    if (panel.Tag is PaymentsBundle)
                        continue;

                    var tag = (PaymentReduced)panel.Tag;

                    if (tag.AdditionalAccountsGet.Count > 0)
                    {
                        ok = true;
                        break;
                    }
                }
            }

            if (ok)
            {
                if (!_controls.Contains(_labelAdditions))
                    _controls.Add(_labelAdditions);
            }
            else
            {
                if (_controls.Contains(_labelAdditions))
                    _controls.Remove(_labelAdditions);
            }
        }

        /// <summary>
        /// Asks the server for cnt copies of _lastMultipliedPayment as a Package6. A text that does
        /// not parse as a ushort is ignored. While the request runs, a background task refreshes
        /// Commons.SessionTime every second. Success queues AddPackage6 for the next Draw. A
        /// binding error without a server message offers a retry. The preloader is closed in every
        /// case.
        /// </summary>
        private void OnClickCopyPadOk(string text)
        {
            if (ushort.TryParse(text, out var cnt))
            {
                try
                {
                    Preloader.Instance.Show("~Копіювання платежів");

                    var processing = new CheckContract(null);

                    PaymentProvider.CurrentPayment = _lastMultipliedPayment.ConvertToPayment(PaymentLogicBasket.GetBasket());

                    bool isContinue = true;

                    while (isContinue)
                    {
                        // Captured by the keep-alive task and cleared right after the request
                        // returns, which ends that task within about a second.
                        bool processIsRunning = true;

                        Task.Run(() =>
                                 {
                                     try
                                     {
                                         while (processIsRunning)
                                         {
                                             Thread.Sleep(1000);
                                             Commons.SessionTime = 40;
                                         }
                                     }
                                     catch (Exception e)
                                     {
                                         Logs.AppError.Warning(e.ToString());
                                     }
                                 });

                        var response = processing.RunCheckPackage6(out var package6, cnt, 0, Commons.FundsType);

                        processIsRunning = false;
                        // Cleared before the answer is checked, so only a retry chosen in the
                        // binding-error box runs the loop again.
                        isContinue = false;

                        if (response.Answer == CheckIdentAgregateAnswerType.OK)
                        {
                            // Left for the next Draw, so the panels are added on the UI pass.
                            _delegateAddPayments = () => { AddPackage6(package6); };

                            isContinue = false;
                        }
                        else if (string.IsNullOrEmpty(response.AnswerMessage))
                        {
                            isContinue = false;

                            switch (response.Answer)
                            {
                                case CheckIdentAgregateAnswerType.BindingError:
                                    MessageBox.ShowModal(
                                                    SharedElements.MessageBoxTitle,
                                                    "~Не вдалося отримати дані з сервера",
                                                    new[] {"~Спробувати ще", "~Скасувати"},
                                                    index =>
                                                    {
                                                        if (index == 0)
                                                            isContinue = true;
                                                    }, 20000);
                                    // Goes back to the loop test. A choice other than retry leaves
                                    // isContinue false and ends the loop.
                                    continue;

                                default:
                                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Сервіс тимчасово недоступний", MessageBoxButtons.OK, null, 6000);
                                    break;
                            }
                        }
                    }
                }
                finally
                {
                    Preloader.Instance.Close();
                }
            }
        }

        /// <summary>
        /// Puts Back into one-payment mode: its captions change, and Button_Click may send a single
        /// selected payment straight to payment.
        /// </summary>
        internal void SetReturnToEnterMoneyForOnePayment()
        {
            _buttonToBack.SetText("~НАЗАД");
            _buttonToBack.SetSecondaryText("~До внесення грошей");
            _toAddmoneyForOrdinaryPayment = true;
        }

        /// <summary>
        /// Submit closes the search only when the last search text found something. Otherwise a
        /// not-found message is shown and the keyboard stays open.
        /// </summary>
        private void SearchSubmit(object res)
        {
            if (!_found)
            {
                MessageBox.Show(SharedElements.MessageBoxTitle, "~За вашим пошуком платежі не знайдено", MessageBoxButtons.OK, null, 6000);
            }
            else
                KeyboardWithDisplay_OnClosed();
        }

        /// <summary>
        /// Closes the search keyboard, removes its own subscription, clears every panel's Found
        /// flag and drops the fake result panels.
        /// </summary>
        private void KeyboardWithDisplay_OnClosed()
        {
            GlobalInputWithDisplay.OnClosed -= KeyboardWithDisplay_OnClosed;
            GlobalInputWithDisplay.Close();
            for (ushort i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel)
                    (_listBox.Items[i] as PaymentPanel).Found = false;
            }

            _foundPaymentsList.Clear();
        }

        /// <summary>
        /// Matches panels as the search text changes. Texts shorter than three characters do
        /// nothing, and an empty text also clears the results. The text is split on spaces, and
        /// each word of three or more characters is matched case-insensitively against each
        /// requisite string of every panel. A panel matches if any word appears in any requisite.
        /// Example: "abc 12" searches only for "abc", because "12" is too short.
        /// </summary>
        private void KeyboardWithDisplay_OnTextChanged(string text)
        {
            if (text.Length == 0) _foundPaymentsList.Clear();
            if (text.Length < 3) return;

            lock (_locking)
            {
                _found = false;

                // Consecutive spaces give empty words, which the length check skips.
                var splits = text.Trim().Split(' ');

                _foundPaymentsList.Clear();

                for (ushort i = 0; i < _listBox.Items.Count; i++)
                {
                    if (_listBox.Items[i] is PaymentPanel)
                    {
                        var panel = (_listBox.Items[i] as PaymentPanel);

                        // поиск по реквизитам панели
                        bool stop = false;

                        foreach (var it in panel.Requisites)
                        {
                            foreach (var split in splits)
                            {
                                if (split.Length < 3)
                                {
                                    continue;
                                }

                                if (it.ToLower()
                                      .Contains(split.ToLower()))
                                {
                                    stop = true;
                                    break;
                                }
                            }

                            if (stop)
                            {
                                _found = true;
                                break;
                            }
                        }

                        // Only a copy made by CreateFake goes into the result list, so the real
                        // panel stays in the basket list.
                        if (stop)
                            _foundPaymentsList.Add(panel.CreateFake());
                    }
                }

                // Replaced on each keystroke. Draw runs only the latest one, on the UI pass.
                _action = () =>
                          {
                              GlobalInputWithDisplay.AdditionalControls.Clear();

                              if (_foundPaymentsList.Count > 0)
                              {
                                  // The result list is fixed at 1200×300 with 95 px rows, cannot
                                  // be selected, and is scrolled to the top.
                                  var list = new ListBoxUniversal(30, 130, 1200, 300, 95);

                                  list.Selectable = false;

                                  foreach (var i in _foundPaymentsList)
                                  {
                                      if (i is Panel)
                                          list.Add(i);
                                  }

                                  list.MoveThumb(0);

                                  GlobalInputWithDisplay.AdditionalControls.Add(list);
                              }
                          };
            }
        }

        /// <summary>
        /// Each key press stops the pending recalculation thread in its one-second wait
        /// (Thread.Abort throws on .NET), so only the last keystroke's value is worked out.
        /// </summary>
        private void ClickCalc(string unit, string command)
        {
            if (_threadUpdateCalculatorDisplays != null && _threadUpdateCalculatorDisplays.IsAlive)
                _threadUpdateCalculatorDisplays.Interrupt();

            // A single payment is recalculated at once on this thread; a bundle is recalculated on
            // a delayed thread.
            if (_bundle == null)
                CalculationReducedPayment(command);
            else
                CalculationBundle(command);
        }

        /// <summary>
        /// Recalculates a bundle from the calculator's current field. With TotalAmount selected,
        /// the key is applied to the credited field and the amount to pay in is worked out. With
        /// CreditedAmount selected, the key is applied to the pay-in field and the credited amount
        /// is worked out. An empty text clears all three fields. A text ending in "." is shown but
        /// not computed. "*" in UpdateResult marks a field still being computed.
        /// </summary>
        private void CalculationBundle(string command)
        {
            switch (_calculator.SelectedDisplay)
            {
                case SelectedAmount.TotalAmount:
                    string updatedTextTotal = ChangeText(_calculator.CreditedAmount, command);

                    if (updatedTextTotal == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                        return;
                    }

                    else if (updatedTextTotal.EndsWith("."))
                    {
                        _calculator.UpdateResult("*", updatedTextTotal, "*", true);
                        return;
                    }

                    _calculator.UpdateResult("*", updatedTextTotal, "*", false);


                    // After a one-second pause the typed credited amount is clamped to the limits.
                    // The difference from the sum of recommended amounts is then spread over the
                    // bundle. Example: recommended 100 and 50 with typed 200 leave a residue of
                    // 50. If the last payment's maximum is 80, it takes 80 and residue drops to
                    // 20, so the first takes 120.
                    _threadUpdateCalculatorDisplays = new Thread(() =>
                    {
                        try
                        {
                            Thread.Sleep(1000);

                            Logs.Payments.Debug("Число credited перед парсингом {0}", updatedTextTotal);

                            decimal enteredAmount;

                            if (updatedTextTotal.Length > 0)
                            {
                                enteredAmount = decimal.Parse(updatedTextTotal, ApplicationConfig.Instance.Culture);
                                if (enteredAmount > _maxAllowedAmount) enteredAmount = _maxAllowedAmount;
                                if (enteredAmount < _minAllowedAmount) enteredAmount = _minAllowedAmount;
                            }
                            else
                                enteredAmount = _minAllowedAmount;

                            decimal total = 0;
                            decimal fee = 0;
                            // Take with the full length covers every payment, so this is the plain
                            // sum of recommended amounts.
                            decimal residue = enteredAmount - _bundle.Payments.Take(_bundle.Payments.Length).Sum(x => x.RecomendedAmount);

                            // An exact match keeps each payment at its recommended amount; total
                            // and fee are summed from reverse commissions.
                            if (residue == 0)
                            {
                                for (int i = 0; i < _bundle.Payments.Length; i++)
                                {
                                    var commission = CommissionsLogic.Instance.GetCommissionReverse(_bundle.Payments[i].RecomendedAmount,
                                                                                                    PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                    _bundle.Payments[i].DesiredAmount = _bundle.Payments[i].RecomendedAmount;

                                    total += commission.BringedAmount;
                                    fee += commission.CurrentAmount;
                                }
                            }
                            else if (residue > 0)
                            {
                                for (int i = _bundle.Payments.Length - 1;
                                     i >= 0;
                                     i--) // в обратном порядке, потому что первый в слайдеры идет со своими суммами, а не рассчетными
                                {
                                    // A negative residue here sends a system-error event and
                                    // closes the calculator. The loop still runs to the first
                                    // payment.
                                    if (residue < 0)
                                    {
                                        ClientMQ.Instance.Send(EventCreator.Terminal,
                                                               EventType.SystemErrors,
                                                               "Комісії розраховані за внесеною сумою і сумою до зарахування - відрізняються");
                                        _calculator.Reset();
                                        _calculator.Actived = false;
                                    }

                                    // Once the extra is spent, earlier payments keep their
                                    // recommended amounts.
                                    if (residue == 0)
                                    {
                                        var commission = CommissionsLogic.Instance.GetCommissionReverse(_bundle.Payments[i].RecomendedAmount,
                                            PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                        _bundle.Payments[i].DesiredAmount = _bundle.Payments[i].RecomendedAmount;

                                        total += commission.BringedAmount;
                                        fee += commission.CurrentAmount;
                                        continue;
                                    }


                                    var item = ApplicationConfig.Instance.Dictionaries.GetItem(_bundle.Payments[i].ItemId);
                                    // With no MaxPayAmount in DisplayData and no positive item
                                    // maximum, 999999 serves as the cap.
                                    var maxPayAmount = new decimal(999999);

                                    if (_bundle.Payments[i].DisplayData != null && 
                                        _bundle.Payments[i].DisplayData.ContainsKey("MaxPayAmount") &&
                                        !string.IsNullOrEmpty(_bundle.Payments[i].DisplayData["MaxPayAmount"]))
                                    {
                                        maxPayAmount = decimal.Parse(_bundle.Payments[i].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                                    }
                                    else if (item.MaxAmount > 0)
                                    {
                                        maxPayAmount = item.MaxAmount;
                                    }

                                    decimal payingAmount;

                                    if (residue + _bundle.Payments[i].RecomendedAmount > maxPayAmount)
                                    {
                                        residue -= maxPayAmount - _bundle.Payments[i].RecomendedAmount;
                                        payingAmount = maxPayAmount;
                                    }
                                    else
                                    {
                                        payingAmount = _bundle.Payments[i].RecomendedAmount + residue;
                                        residue = 0;
                                    }

                                    var commission2 = CommissionsLogic.Instance.GetCommissionReverse(payingAmount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                    _bundle.Payments[i].DesiredAmount = payingAmount;

                                    total += commission2.BringedAmount;
                                    fee += commission2.CurrentAmount;
                                }
                            }
                            else
                            {
                                // Less than recommended fills payments in order until the typed
                                // amount runs out. Example: recommended 100 and 50 with typed 120
                                // give 100 and 20. Any later payment gets 0.
                                residue = enteredAmount;

                                for (int i = 0; i < _bundle.Payments.Length; i++) // в прямом порядке
                                {
                                    if (residue > 0)
                                    {
                                        decimal payingAmount;

                                        if (_bundle.Payments[i].RecomendedAmount < residue)
                                        {
                                            payingAmount = _bundle.Payments[i].RecomendedAmount;
                                            residue -= payingAmount;
                                        }
                                        else
                                        {
                                            payingAmount = residue;
                                            residue = 0;
                                        }

                                        var commission = CommissionsLogic.Instance.GetCommissionReverse(payingAmount,
                                             PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                        _bundle.Payments[i].DesiredAmount = payingAmount;

                                        total += commission.BringedAmount;
                                        fee += commission.CurrentAmount;
                                    }
                                    else
                                    {
                                        _bundle.Payments[i].DesiredAmount = 0;
                                    }
                                }
                            }

                            // The bundle's amount is the sum of its parts.
                            _bundle.DesiredAmount = _bundle.Payments.Sum(x => x.DesiredAmount);

                            _calculator.UpdateResult(total.ToString(ApplicationConfig.Instance.Culture), 
                                enteredAmount.ToString(ApplicationConfig.Instance.Culture), fee.ToString(ApplicationConfig.Instance.Culture), false);
                        }
                        catch (ThreadInterruptedException)
                        {
                        }
                        catch (Exception e)
                        {
                            Logs.AppError.Warning(e.ToString());
                        }
                    })
                    {IsBackground = true, Name = Thread.CurrentThread.Name + "/t_96"};

                    _threadUpdateCalculatorDisplays.Start();
                    break;

                case SelectedAmount.CreditedAmount:

                    // Here the typed figure is the amount to pay in, so the key edits the
                    // calculator's total field.
                    string updatedTextCredited = ChangeText(_calculator.TotalAmount, command);

                    if (updatedTextCredited == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                    }
                    else if (updatedTextCredited.EndsWith("."))
                    {
                        _calculator.UpdateResult(updatedTextCredited, "*", "*", true);
                    }
                    else
                    {
                        _calculator.UpdateResult(updatedTextCredited, "*", "*", false);

                        _threadUpdateCalculatorDisplays = new Thread(() =>
                        {
                            try
                            {
                                Thread.Sleep(1000);

                                Logs.Payments.Debug("Число total перед парсингом {0}", updatedTextCredited);

                                decimal enteredAmount;

                                if (updatedTextCredited.Length > 0)
                                {
                                    enteredAmount = decimal.Parse(updatedTextCredited,
                                        ApplicationConfig.Instance.Culture);

                                    // Both bundle bounds are in pay-in terms. Each payment's
                                    // minimum and maximum credited amounts go through the reverse
                                    // commission and are summed. totalForPayments holds each
                                    // payment's pay-in at its recommended amount.
                                    decimal bundleMinPayAmount = 0;
                                    decimal bundleMaxPayAmount = 0;
                                    decimal[] totalForPayments = new decimal[_bundle.Payments.Length];

                                    for (int i = 0; i < _bundle.Payments.Length; i++)
                                    {
                                        // A missing maximum falls back to 999999, as on the other
                                        // paths of this screen.
                                        decimal minPayAmount = 0;
                                        decimal maxPayAmount = new decimal(999999);

                                        var item = 
                                            ApplicationConfig.Instance.Dictionaries.GetItem(_bundle.Payments[i].ItemId);

                                        if (_bundle.Payments[i].DisplayData != null && _bundle.Payments[i].DisplayData.ContainsKey("MinPayAmount") &&
                                            !string.IsNullOrEmpty(_bundle.Payments[i].DisplayData["MinPayAmount"]))
                                        {
                                            minPayAmount = decimal.Parse(_bundle.Payments[i].DisplayData["MinPayAmount"], ApplicationConfig.Instance.Culture);
                                        }
                                        else if (item.MinAmount > 0)
                                        {
                                            minPayAmount = item.MinAmount;
                                        }

                                        if (_bundle.Payments[i].DisplayData != null && _bundle.Payments[i].DisplayData.ContainsKey("MaxPayAmount") &&
                                            !string.IsNullOrEmpty(_bundle.Payments[i].DisplayData["MaxPayAmount"]))
                                        {
                                            maxPayAmount = decimal.Parse(_bundle.Payments[i].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                                        }
                                        else if (item.MaxAmount > 0)
                                        {
                                            maxPayAmount = item.MaxAmount;
                                        }

                                        var commission = CommissionsLogic.Instance.GetCommissionReverse(minPayAmount,
                                                                                                        PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                        bundleMinPayAmount += commission.BringedAmount;

                                        commission = CommissionsLogic.Instance.GetCommissionReverse(maxPayAmount,
                                                                                                    PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                        bundleMaxPayAmount += commission.BringedAmount;

                                        commission = CommissionsLogic.Instance.GetCommissionReverse(_bundle.Payments[i].RecomendedAmount,
                                                                                                    PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                        totalForPayments[i] = commission.BringedAmount;
                                    }

                                    // The typed pay-in is clamped to the bundle's pay-in bounds.
                                    if (enteredAmount > bundleMaxPayAmount) enteredAmount = bundleMaxPayAmount;
                                    if (enteredAmount < bundleMinPayAmount) enteredAmount = bundleMinPayAmount;

                                    decimal total = 0;
                                    decimal residue = enteredAmount - totalForPayments.Sum(x => x);
                                    decimal fee = 0;

                                    // With a zero fee the pay-in equals the credited amount, so
                                    // typed 150 against recommended 100 and 50 keeps both
                                    // recommended amounts and gives a fee of 0.
                                    if (residue == 0)
                                    {
                                        for (int i = 0; i < _bundle.Payments.Length; i++)
                                        {
                                            _bundle.Payments[i].DesiredAmount = _bundle.Payments[i].RecomendedAmount;
                                        }

                                        fee = enteredAmount - _bundle.Payments.Take(_bundle.Payments.Length).Sum(x => x.RecomendedAmount);
                                    }
                                    else if (residue > 0)
                                    {
                                        // Extra pay-in is given to the last payments first, each
                                        // up to its credited maximum.
                                        for (var i = _bundle.Payments.Length - 1; i >= 0; i--) // в обратном порядке,    
                                                                                               // потому что первый в слайдеры 
                                                                                               // идет со своими суммами, а не
                                                                                               // рассчетными
                                        {
                                            if (residue < 0)
                                            {
                                                ClientMQ.Instance.Send(EventCreator.Terminal,
                                                                       EventType.SystemErrors,
                                                                       "Комісії розраховані за внесеною сумою і " +
                                                                       "сумою до зарахування - відрізняються"
                                                                      );
                                                _calculator.Reset();
                                                _calculator.Actived = false;
                                            }

                                            if (residue == 0)
                                            {
                                                var commission = CommissionsLogic.Instance.GetCommissionReverse(_bundle.Payments[i].RecomendedAmount,
                                                                                                                PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                                _bundle.Payments[i].DesiredAmount = _bundle.Payments[i].RecomendedAmount;

                                                fee += commission.CurrentAmount;
                                                continue;
                                            }

                                            var item = ApplicationConfig.Instance.Dictionaries.GetItem(_bundle.Payments[i].ItemId);
                                            var maxPayAmount = new decimal(999999);

                                            if (_bundle.Payments[i].DisplayData != null && 
                                                _bundle.Payments[i].DisplayData.ContainsKey("MaxPayAmount") &&
                                                !string.IsNullOrEmpty(_bundle.Payments[i].DisplayData["MaxPayAmount"]))
                                            {
                                                maxPayAmount = decimal.Parse(_bundle.Payments[i].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                                            }
                                            else if (item.MaxAmount > 0)
                                            {
                                                maxPayAmount = item.MaxAmount;
                                            }

                                            // GetCommission works forward from an amount paid in
                                            // to what is credited. If that goes over the payment's
                                            // maximum, the payment is capped and only the paid-in
                                            // cost of the maximum above its recommendation is taken
                                            // from residue.
                                            Commission commission3 = CommissionsLogic.Instance.GetCommission(residue + totalForPayments[i], 
                                                PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                            // Example with a zero fee: pay-in for recommended 50
                                            // plus a residue of 40 credits 90. With a maximum of
                                            // 80, the payment gets 80 and residue drops by 30 to
                                            // 10.
                                            if (commission3.CurrentEnrolment > maxPayAmount)
                                            {
                                                commission3 = CommissionsLogic.Instance.GetCommissionReverse(maxPayAmount,
                                                    PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                             
                                                _bundle.Payments[i].DesiredAmount = maxPayAmount;
                                                residue -= commission3.BringedAmount - totalForPayments[i];
                                            }
                                            else
                                            {
                                                residue = 0;
                                                _bundle.Payments[i].DesiredAmount = commission3.CurrentEnrolment;
                                            }

                                            fee += commission3.CurrentAmount;
                                            total += commission3.BringedAmount;
                                        }
                                    }
                                    else
                                    {
                                        // Less than the recommended pay-in fills payments in
                                        // order. A payment that can only be partly covered takes
                                        // whatever is left.
                                        residue = enteredAmount;

                                        for (int i = 0; i < _bundle.Payments.Length; i++) // в прямом порядке - слайдеры, первый и есть
                                                                                          // распределяемая сумма
                                        {
                                            if (residue == 0)
                                            {
                                                _bundle.Payments[i].DesiredAmount = 0;
                                            }
                                            else
                                            {
                                                Commission commission2 = CommissionsLogic.Instance.GetCommissionReverse(_bundle.Payments[i].RecomendedAmount,
                                                    PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                                // A payment whose recommended pay-in is less than
                                                // what is left is covered in full, and its pay-in is
                                                // subtracted.
                                                if (commission2.BringedAmount < residue)
                                                {
                                                    _bundle.Payments[i].DesiredAmount = _bundle.Payments[i].RecomendedAmount;
                                                    residue -= commission2.BringedAmount;
                                                }
                                                else
                                                {
                                                    // The last partly filled payment has its commission
                                                    // and DesiredAmount computed from what is left.
                                                    commission2 = CommissionsLogic.Instance.GetCommission(residue,
                                                        PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                                    _bundle.Payments[i].DesiredAmount = commission2.CurrentEnrolment;
                                                    residue = 0;
                                                }

                                                fee += commission2.CurrentAmount;
                                            }
                                        }
                                    }

                                    _bundle.DesiredAmount = _bundle.Payments.Sum(x => x.DesiredAmount);

                                    // The total field shows the amount paid in, and the credited
                                    // field that amount less the fee.
                                    _calculator.UpdateResult(enteredAmount.ToString(ApplicationConfig.Instance.Culture), 
                                        (enteredAmount - fee).ToString(ApplicationConfig.Instance.Culture), fee.ToString(ApplicationConfig.Instance.Culture), false);
                                }
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            catch (Exception e)
                            {
                                Logs.AppError.Warning(e.ToString());
                            }
                        }){ IsBackground = true, Name = Thread.CurrentThread.Name + "/t_97" };

                        _threadUpdateCalculatorDisplays.Start();
                    }

                    break;
            }
        }

        /// <summary>
        /// Recalculates one payment on the calling thread. With TotalAmount selected, the key edits
        /// the credited amount and the reverse commission gives the pay-in. With CreditedAmount
        /// selected, the key edits the pay-in and the forward commission gives the credited amount.
        /// A credited amount above _maxAllowedAmount is recomputed from the maximum. No minimum is
        /// applied here; CloseCalc checks it.
        /// </summary>
        private void CalculationReducedPayment(string command)
        { 
            switch (_calculator.SelectedDisplay)
            {
                case SelectedAmount.TotalAmount:
                    string updatedTextTotal = ChangeText(_calculator.CreditedAmount, command);

                    if (updatedTextTotal == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                        return;
                    }

                    else if (updatedTextTotal.EndsWith("."))
                    {
                        _calculator.UpdateResult("*", updatedTextTotal, "*", true);
                        return;
                    }

                    Logs.Payments.Debug("Число credited перед парсингом {0}", updatedTextTotal);

                    var amount = updatedTextTotal.Length > 0 ? decimal.Parse(updatedTextTotal, ApplicationConfig.Instance.Culture) : 0;
                    var commission2 = CommissionsLogic.Instance.GetCommissionReverse(amount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                    // Example: a maximum of 500 and a typed credited 700 show the pay-in, credit
                    // and fee for 500.
                    if (commission2.CurrentEnrolment > _maxAllowedAmount)
                        commission2 = CommissionsLogic.Instance.GetCommissionReverse(_maxAllowedAmount, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);

                    _calculator.UpdateResult(commission2.BringedAmount.ToString(ApplicationConfig.Instance.Culture),
                                             commission2.CurrentEnrolment.ToString(ApplicationConfig.Instance.Culture),
                                             commission2.CurrentAmount.ToString(ApplicationConfig.Instance.Culture), false);
                    return;

                case SelectedAmount.CreditedAmount:
                    string updatedTextCredited = ChangeText(_calculator.TotalAmount, command);

                    if (updatedTextCredited == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                    }

                    else if (updatedTextCredited.EndsWith("."))
                    {
                        _calculator.UpdateResult(updatedTextCredited, "*", "*", true);
                    }

                    else
                    {
                        Logs.Payments.Debug("Число total перед парсингом {0}", updatedTextCredited);

                        var amount2 = updatedTextCredited.Length > 0
                                          ? decimal.Parse(updatedTextCredited, ApplicationConfig.Instance.Culture)
                                          : 0;

                        // The forward commission takes the pay-in and gives the credited amount
                        // and fee.
                        var commission = CommissionsLogic.Instance.GetCommission(amount2,
                                                                                 PaymentLogicBasket.GetBasket()
                                                                                                   .CreatedDT.TimeOfDay
                                                                                                   .Ticks);

                        if (commission.CurrentEnrolment > _maxAllowedAmount)
                        {
                            commission =
                                CommissionsLogic.Instance.GetCommissionReverse(
                                                                               _maxAllowedAmount,
                                                                               PaymentProvider.CurrentPayment.Created
                                                                                              .TimeOfDay.Ticks);
                            // When the cap applies, the typed pay-in is replaced by the pay-in for
                            // the maximum.
                            _calculator.UpdateResult(commission.BringedAmount.ToString(ApplicationConfig.Instance.Culture),
                                                     commission.CurrentEnrolment.ToString(ApplicationConfig.Instance.Culture),
                                                     commission.CurrentAmount.ToString(ApplicationConfig.Instance.Culture), false);
                        }
                        else
                        {
                            _calculator.UpdateResult(amount2.ToString(ApplicationConfig.Instance.Culture),
                                                     commission.CurrentEnrolment.ToString(ApplicationConfig.Instance.Culture),
                                                     commission.CurrentAmount.ToString(ApplicationConfig.Instance.Culture), false);
                        }
                    }

                    break;
            }
        }

        /// <summary>
        /// Dispatches the Back and Pay presses by control Name.
        /// </summary>
        private void Button_Click(Control control)
        {
            switch (control.Name)
            {
                case "Back":
                    // An empty basket is left without asking.
                    if (_listBox.Items.Count <= 0)
                    {
                        Exit();
                    }
                    else if (_toAddmoneyForOrdinaryPayment) 
                    {
                        // проверка корзина, если 1 платеж ,то охота оплатить карточкой - корзину в мусор
                        // если проще добавить платеж чем проверить, пусть будет так 
                        CalculateCountPayments();

                        // CountPaymentsInBasket counts selected panels only. With more than one
                        // selected the basket is dropped; otherwise the single payment goes
                        // straight to payment with the basket reset.
                        if (CountPaymentsInBasket > 1)
                            Exit();
                        else
                            ToPay(true);
                    }
                    else
                    {
                        // In normal mode, leaving with payments in the basket needs confirmation,
                        // and Exit then clears the list.
                        MessageBox.Show(SharedElements.MessageBoxTitle, "~Ви дійсно хочете покинути кошик платежів?",
                                        new[] {"~Вийти", "~Скасувати"},
                                        index =>
                                        {
                                            if (index == 0)
                                                Exit();
                                        });
                    }

                    break;

                case "Pay":
                    // Pay needs at least one selected panel.
                    if (CountSelected() == 0)
                    {
                        MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Не вибрано жодного платежу", MessageBoxButtons.OK, null, 6000);
                        break;
                    }

                    CalculateCountPayments();
                    ToPay(false);
                    break;
            }
        }

        /// <summary>
        /// Turns the selected panels into payments and starts payment. A missing required
        /// additional account or a missing amount stops it early. When cash is used and a payment
        /// needs authorization above its limit, phone authorization runs, and any limit changes
        /// recompute totalAmount. One payment is handed to the single-payment flow. Several
        /// payments are checked with the server and stored in the basket before AllRight.
        /// backWardClicked comes from Back in one-payment mode and also resets the basket.
        /// </summary>
        private void ToPay(bool backWardClicked)
        {
            // Cleared so no later CreatePanel overwrites a panel with a payment coming back from
            // another page.
            _activePanel = null;
            List<IPayment> payments = new List<IPayment>();
            decimal totalAmount = 0;

            for (ushort i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel && (_listBox.Items[i] as PaymentPanel).Selected)
                {
                    IPayment payment = ((PaymentPanel)_listBox.Items[i]).Tag as IPayment;
                    var rp = payment as PaymentReduced;

                    if (rp != null && !VerifyAdditionAccount(rp))
                        return;

                    if (!SumPayment((PaymentPanel)(_listBox.Items[i]), payment, payments, ref totalAmount))
                        return;
                }
            }

            Logs.Payments.Debug("Платежей в корзине: {0}", payments.Count);

            // Example: NeedAuth with NonAuthLimit 1000 and DesiredAmount 1500 needs authorization.
            // So does any NonAuthLimit of 0. In both cases the basket must have no confirm code
            // and cash must be the funds type.
            bool needAuth = payments.Any(x => x.NeedAuth && ((x.NonAuthLimit == 0) || (x.NonAuthLimit < x.DesiredAmount))) 
                // должна ли проводиться авторизация - когда среди платежей в корзине есть требующая авоторизации
                && string.IsNullOrEmpty(PaymentLogicBasket.GetBasket().ConfirmCode) // когда авторизации уже прошли - код не пуст
                && ((PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.OnlyCash && Commons.FundsType == null) || Commons.FundsType == "cash");


            // если наличка еще не выбрана, а различные способы оплаты допускаются (возникает при выборе навтотопов или 
            // мобильных телефонов вместе с обычным платежом), то ищем необходимость авторизации только в платежах оплачиваемых наличкой
            if (PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.UsualOrEmoney && 
                string.IsNullOrEmpty(PaymentLogicBasket.GetBasket().ConfirmCode) &&
                Commons.FundsType == null &&
                payments.Any(x => x.NeedAuth && ((x.NonAuthLimit == 0) || (x.NonAuthLimit < x.DesiredAmount))))
            {
                // Without a POS device, or when the payments do not share one non-zero MCC, cash
                // authorization is required. Otherwise the customer picks cash, which needs
                // authorization, or card.
                if (Engine.Equipment.Instance.PosTerminal == null || !IsAllowedToPayByPos(payments))
                    needAuth = true;
                else
                {
                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Оберіть спосіб оплати", new[] {"~СПЛАТИТИ\nГОТІВКОЮ", "~СПЛАТИТИ\nКАРТКОЮ"},
                                    index =>
                                    {
                                        if (index == 0)
                                        {
                                            needAuth = true;
                                            Commons.FundsType = null;
                                        }
                                        else
                                            Commons.FundsType = "pos";
                                    });
                }
            }
            else
                if (PaymentLogicBasket.GetBasket().PayMethodAvailable == PayType.OnlyPos)
                    Commons.FundsType = "pos";


            if (needAuth)
            {
                var isAuthorized = false;

                if (string.IsNullOrEmpty(PaymentLogicBasket.GetBasket().ConfirmCode))
                {
                    // isAuthorized is set only by the success callback. If it has not run when
                    // StartAuthByPhone returns, payment stops here.
                    Commons.StartAuthByPhone(() => { isAuthorized = true; }, onLimitsChanged: limits =>
                    {
                        // New limits can lower desired amounts, so the expected total is rebuilt
                        // from all collected payments.
                        totalAmount = 0;

                        for (int i = 0; i < payments.Count; i++)
                        {
                            ChequeIdsLimit limit = null;
                            if (payments[i] is PaymentReduced payment)
                            {
                                limit = limits.FirstOrDefault(x => x.ChequeId == payment.ChequeId);
                                if (limit != null)
                                    EditPaymentAfterLimitChanging(limit, payment);
                            }
                            else
                            {
                                if (payments[i] is PaymentsBundle bundle)
                                {
                                    for (int j = 0; j < bundle.Payments.Length; j++)
                                    {
                                        limit = limits.FirstOrDefault(x => x.ChequeId == bundle.Payments[j].ChequeId);
                                        if (limit != null)
                                            EditPaymentAfterLimitChanging(limit, bundle.Payments[j]);
                                    }
                                }
                            }

                            decimal[] amount;
                            // The basket discount applies only with more than two selected
                            // payments and a positive discount setting, as in SumPayment.
                            if (CountPaymentsInBasket > 2 && ApplicationConfig.Instance.PaySettings.DiscountForBasket > 0)
                                amount = payments[i].CalculateAmount(false, ApplicationConfig.Instance.PaySettings.DiscountForBasket);
                            else
                                amount = payments[i].CalculateAmount();

                            totalAmount += amount[0] + amount[1];
                        }
                    });

                    if (!isAuthorized)
                        return;
                }
            }

            // A lone payment leaves the basket flow. It becomes a full Payment with zeroed
            // amounts, the basket's encashment id and ident, and masked details, and becomes the
            // current payment of a new PaymentLogic.
            if (payments.Count == 1)
            {
                var payment = payments[0].ConvertToPayment(PaymentLogicBasket.GetBasket());
                payment.TotalAmount = 0;
                payment.AmountToCredited = 0;
                payment.CommissionAmount = 0;
                payment.IncassationUid = PaymentLogicBasket.GetBasket().EncashmentGuid;

                if (payment.SkipAndVariantsAccount != null)
                    EnterData.Instance.SkipAndVariantsAccount = payment.SkipAndVariantsAccount;

                if (PaymentLogicBasket.GetBasket().Ident != 0)
                    payment.Ident = PaymentLogicBasket.GetBasket().Ident;

                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);

                // Items whose Types lack the value 4 get an empty ident list when none exists.
                if (!item.Types.Contains((short)4))
                {
                    if (payment.AdditionalIdents == null)
                        payment.AdditionalIdents = new List<string>();
                }

                if (payment.PaymentsBundle == null)
                {
                    Commons.Details.Clear();

                    // When every input field has an ident, each ident is shown through its field
                    // mask if it has one. Otherwise only the first ident is shown.
                    if (item.InputFields.Count() == payment.AdditionalIdents.Count)
                    {
                        for (int i = 0; i < item.InputFields.Count(); i++)
                        {
                            Commons.Details.Add(!string.IsNullOrEmpty(item.InputFields.ElementAt(i).Mask)
                                                  ? Commons.CoverByMask(payment.AdditionalIdents[i],
                                                                        item.InputFields.ElementAt(i).Mask)
                                                  : payment.AdditionalIdents[i]);
                        }
                    }
                    else if (payment.AdditionalIdents.Any())
                        Commons.Details.Add(payment.AdditionalIdents[0]);
                }
                else if (!Commons.Details.Any() && !string.IsNullOrEmpty(payment.PaymentsBundle.Account))
                    Commons.Details.Add(payment.PaymentsBundle.Account);

                payment.Type = PersonalPaymentLogic.IsOpenedSession ? PaymentType.Personal : PaymentType.Usual;
                PaymentProvider.PaymentLogic = new Logic.Payments.PaymentLogic(payment);

                PaymentProvider.CurrentPayment = PaymentProvider.PaymentLogic.GetCurrentPayment();
                PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(payments[0].ConvertToPayment(PaymentLogicBasket.GetBasket()).ItemId);

                SharedElements.LabelSelectedProviderDescription = null;

                CommissionsLogic.Instance.SetActualCommissions(PaymentProvider.CurrentPayment.Type, 
                    PaymentProvider.CurrentPayment.Commissions, PaymentProvider.CurrentPayment.AcquiringCommissions, Commons.IsEmoneyFundsType, PaymentProvider.CurrentPayment.ItemId);
                
                SharedElements.ResetFeeText();

                // A set amount is copied into CalcExactlyAmount as credited, pay-in and fee. For a
                // bundle, the fee and pay-in are summed over its non-zero parts.
                if (payments[0].DesiredAmount > 0)
                {
                    if (payments[0] is PaymentReduced)
                    {
                        CalcExactlyAmount.CreditedAmount = payments[0].DesiredAmount;

                        var commission = CommissionsLogic.Instance.GetCommissionReverse(payments[0].DesiredAmount, DateTime.Now.TimeOfDay.Ticks);

                        CalcExactlyAmount.TotalAmount = commission.BringedAmount;
                        CalcExactlyAmount.CommissionAmount = commission.CurrentAmount;
                    }
                    else
                    {
                        PaymentsBundle bundle = payments[0] as PaymentsBundle;

                        decimal total = 0;
                        decimal fee = 0;

                        for (int i = 0; i < bundle.Payments.Length; i++)
                        {
                            if (bundle.Payments[i].DesiredAmount != decimal.Zero)
                            {
                                var commission = CommissionsLogic.Instance.GetCommissionReverse(bundle.Payments[i].DesiredAmount,
                                    PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                total += commission.BringedAmount;
                                fee += commission.CurrentAmount;
                            }
                        }

                        CalcExactlyAmount.CreditedAmount = payments[0].DesiredAmount;
                        CalcExactlyAmount.TotalAmount = total;
                        CalcExactlyAmount.CommissionAmount = fee;
                    }
                }
                else
                {
                    CalcExactlyAmount.CreditedAmount = 0;
                    CalcExactlyAmount.TotalAmount = 0;
                    CalcExactlyAmount.CommissionAmount = 0;
                }
                // Back in one-payment mode resets the basket and clears the panels. The session
                // timer is zeroed unless a personal session is open.
                if (backWardClicked)
                {
                    PaymentLogicBasket.ResetBasket(); // обнуляется после подтверждения

                    if (!PersonalPaymentLogic.IsOpenedSession)
                        Commons.SessionTime = 0;

                    ClearPanels();
                }

                // E-money goes to card writing. A preset amount also goes there, with bill
                // stacking recorded as the previous page. Otherwise bill stacking opens directly.
                if (Commons.FundsType == "e-money")
                    InterfaceSettings.SetCurentPage(InterfacePage.CardForWriting, null);
                else if ((CalcExactlyAmount.CreditedAmount > 0))
                {
                    ScreenManager.PreviousPage = InterfacePage.WaitForBillStacking;
                    InterfaceSettings.SetCurentPage(InterfacePage.CardForWriting, null);
                }
                else
                    InterfaceSettings.SetCurentPage(InterfacePage.WaitForBillStacking, null);
            }
            else 
            {
                int wash = 0;
                // A second washing item stops payment with a message; one is allowed.
                for (short i = 0; i < payments.Count; i++)
                {
                    Item item = ApplicationConfig.Instance.Dictionaries.GetItem(payments[i].ConvertToPayment(PaymentLogicBasket.GetBasket()).ItemId);
                    if (Commons.IsWashing(item.Types))
                        wash++;

                    if(wash > 1)
                    {
                        MessageBox.Show(SharedElements.MessageBoxTitle, "~В кошику дозволено лише одна мийка", MessageBoxButtons.OK, null, 10000);
                        return;
                    }
                }

                // до сюда дошли все остальные платежи - не мойки

                BillingProtocol protocol = new BillingProtocol();

                var prepayments = new List<PrePaymentData>();

                // Only PaymentReduced payments are sent for the pre-check, as cheque id and pay
                // amount pairs; bundles are not included.
                foreach (var payment in payments)
                {
                    if (payment is PaymentReduced rp)
                    {
                        prepayments.Add(new PrePaymentData(rp.ChequeId, payment.PayAmount));
                    }
                }

                // Repeats the basket check until the server answers with Success or the customer
                // cancels.
                while (true)
                {
                    Preloader.Instance.Show("~Перевірка дозволу на оплату");

                    var response = protocol.CheckBasket(Commons.GetAuthData().Item1, Commons.FundsType, prepayments.ToArray());

                    Preloader.Instance.Close();

                    if (response.Result == PaymentStatus.Success)
                    {
                        // A successful answer can still reject the basket; its message is shown in
                        // the limitation box.
                        if (response.Status == PreStatus.LebalIsInvalid)
                        {
                            Payment.UI.Panels.MbAboutBasketLimitation.Instance.Show(response.AnswerMessage);
                            return;
                        }

                        break;
                    }

                    bool exit = false;

                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Через проблеми з мережею не вдалося виконати верифікацію",
                                    new[] {"~СПРОБУВАТИ ЩЕ РАЗ", "~СКАСУВАТИ"}, index => { if(index == 1) exit = true; });
                    
                    if (exit)
                    {
                        return;
                    }
                }

                // The basket now holds the payments in panel order, its creation time as text, and
                // the expected total used for money entry.
                PaymentLogicBasket.GetBasket().Payments = payments.ToArray();
                PaymentLogicBasket.GetBasket().Time = PaymentLogicBasket.GetBasket().CreatedDT.ToString("yyyy-MM-dd HH:mm:ss");
                PaymentLogicBasket.NeccessaryAmount = totalAmount;

                if (!_toAddmoneyForOrdinaryPayment)
                    AllRight();
            }
        }

        /// <summary>
        /// Applies one limit to a payment that has no panel, the same way OnLimitsChanged does: it
        /// updates MaxPayAmount, DayMaxPayAmount and text, and lowers a larger DesiredAmount to the
        /// new maximum.
        /// </summary>
        private void EditPaymentAfterLimitChanging(ChequeIdsLimit limit, PaymentReduced payment)
        {
            
            if (limit.Display.ContainsKey("MaxPayAmount") &&
                decimal.TryParse(limit.Display["MaxPayAmount"], System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture, out var newLimitAmount))
            {
                if (payment.DisplayData.ContainsKey("MaxPayAmount"))
                {
                    payment.DisplayData["MaxPayAmount"] = limit.Display["MaxPayAmount"];
                }
                else
                {
                    payment.DisplayData.Add("MaxPayAmount", limit.Display["MaxPayAmount"]);
                }

                if (payment.DisplayData.ContainsKey("pay_amount") &&
                    decimal.TryParse(payment.DisplayData["pay_amount"], System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture, out var payAmount))
                {
                    if (payAmount > newLimitAmount)
                    {
                        payment.DisplayData["pay_amount"] = limit.Display["MaxPayAmount"];
                    }
                }

                if (payment.DesiredAmount > newLimitAmount)
                {
                    payment.DesiredAmount = newLimitAmount;
                }
            }

            if (limit.Display.ContainsKey("DayMaxPayAmount"))
            {
                if (payment.DisplayData.ContainsKey("DayMaxPayAmount"))
                {
                    payment.DisplayData["DayMaxPayAmount"] = limit.Display["DayMaxPayAmount"];
                }
                else
                {
                    payment.DisplayData.Add("DayMaxPayAmount", limit.Display["DayMaxPayAmount"]);
                }
            }

            if (limit.Display.ContainsKey("Text"))
            {
                if (payment.DisplayData.ContainsKey("text"))
                {
                    payment.DisplayData["text"] = limit.Display["Text"];
                }
                else
                {
                    payment.DisplayData.Add("text", limit.Display["Text"]);
                }

                var text = payment.DisplayData.TryGetValue("DayMaxPayAmount", out var DayMaxPayAmount)
                               ? payment.DisplayData["text"].Replace("{DayMaxPayAmount}", DayMaxPayAmount)
                               : payment.DisplayData["text"];
            }
        }
        
        /// <summary>
        /// Card payment is allowed only when every payment's item has the same non-zero MCC.
        /// Example: MCCs 12 and 12 pass; 12 and 0, or 12 and 15, fail. An empty list passes.
        /// </summary>
        private bool IsAllowedToPayByPos(List<IPayment> payments)
        {
            byte mcc = 0;

            foreach (var payment in payments) // по mcc-коду смотрим с какого кошелька платить
            {
                var rp = payment as PaymentReduced;
                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(rp.ItemId);

                if (item.Mcc == 0)
                    return false;

                if (mcc == 0)
                    mcc = item.Mcc;
                else if (mcc != item.Mcc)
                    return false;
            }

            return true;
        }
    

        /// <summary>
        /// Checks that every extra account required before funds input has been filled. Each such
        /// definition's ID must appear in AdditionalAccounts; otherwise the '!' hint is shown and
        /// false is returned.
        /// </summary>
        private static bool VerifyAdditionAccount(PaymentReduced payment)
        {
            // если обязательной доп инфы перед платежом нет - проверять нечего
            if (!payment.AdditionalAccountsGet.Any(x => x.Condition != null && x.Condition.Display == ExtraData.VisualFormStages.beforeFundsInput &&
                                                       x.AccountFields.Any(y => y.IsRequired)))
                return true;

            if (!payment.AdditionalAccounts.Any())
            {
                ShowMbAboutAdditionAccount();
                return false;
            }

            var  requiredBeforePay = payment.AdditionalAccountsGet.Where(x => x.Condition != null && x.Condition.Display == ExtraData.VisualFormStages.beforeFundsInput &&
                                                                              x.AccountFields.Any(y => y.IsRequired)).ToArray();
            for (byte i = 0; i < requiredBeforePay.Length; i++)
            {
                if (payment.AdditionalAccounts.All(x => x.ID != requiredBeforePay[i].ID))
                {
                    ShowMbAboutAdditionAccount();
                    return false;
                }
            }

            return true;
        }

        private static void ShowMbAboutAdditionAccount()
        {
            // The stack trace is logged at debug level to show which check opened the box.
            Logs.Debug.Debug($"MessageBox from {Environment.StackTrace}");
            MessageBox.Show(SharedElements.MessageBoxTitle,
                            "~До платежів, помічені знаком '!' необхідно ввести додаткові дані", MessageBoxButtons.OK, null,
                            15000);
        }

        /// <summary>
        /// Final step for several payments. Pay is disabled so it cannot start a second time. Card
        /// payments skip the note about leftover money before money entry opens.
        /// </summary>
        private void AllRight() // все данные есть
        {
            _buttonToPay.Enabled = false;



            if (Commons.FundsType == "e-money")
                EnterMoneyForBasket.Instance.SwitchOnEMAlfaBank(null);
            else
            {
                if(Commons.FundsType != "pos")
                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Надлишок грошей Ви зможете відправити на користь будь-якого оператора", MessageBoxButtons.OK, null, 6000);

                InterfaceSettings.SetCurentPage(InterfacePage.EnterMoneyForBasket, null);
            }
        }

        /// <summary>
        /// Adds one selected panel's payment to the list and its pay-in to totalAmount. Outside
        /// one-payment mode, an empty or "0" amount fails unless this is the only selected panel.
        /// The panel text is parsed with the configured culture into DesiredAmount, and the payment
        /// type follows the personal session. Credited plus commission is added, with the basket
        /// discount when it applies.
        /// </summary>
        private bool SumPayment(PaymentPanel panel, IPayment payment, List<IPayment> payments, ref decimal totalAmount)
        {
            if (!_toAddmoneyForOrdinaryPayment)
            {
                if ((string.IsNullOrEmpty(panel.DesiredAmount) || panel.DesiredAmount == "0") && !(CountSelected() == 1))
                {
                    MessageBox.ShowModal(SharedElements.MessageBoxTitle, "~Не для всіх послуг вказана сума поповнення. Вкажіть суму поповнення чи зніміть прапорці з зайвих послуг",
                                    MessageBoxButtons.OK, null, 15000);

                    return false;
                }
            }

            payment.DesiredAmount = decimal.Parse(panel.DesiredAmount, ApplicationConfig.Instance.Culture);
            payment.PaymentType = PersonalPaymentLogic.IsOpenedSession ? PaymentType.PersonalPayment : PaymentType.Simple;

            payments.Add(payment);
            decimal[] amount;
            if (CountPaymentsInBasket > 2 && ApplicationConfig.Instance.PaySettings.DiscountForBasket > 0)
                amount = payment.CalculateAmount(false,  ApplicationConfig.Instance.PaySettings.DiscountForBasket);
            else
                amount = payment.CalculateAmount();

            totalAmount += amount[0] + amount[1];
            return true;
        }

        /// <summary>
        /// True when the basket has no PaymentReduced panel, or when the first one's item has the
        /// same MCC as the new item. An exception is logged and gives false.
        /// </summary>
        internal bool IsMatchedMcc(int newPaymentItemId)
        {
            try
            {
                var control = _listBox.Items.FirstOrDefault(x => x is PaymentPanel && x.Tag is PaymentReduced);

                if (control == null)
                    return true;

                var panel = control as PaymentPanel;
                var itemId = (panel.Tag as PaymentReduced).ItemId;

                return ApplicationConfig.Instance.Dictionaries.GetItem(itemId).Mcc == ApplicationConfig.Instance.Dictionaries.GetItem(newPaymentItemId).Mcc;
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Collects phone numbers from selected PaymentReduced panels. The first panel with
        /// UserPhoneNumber returns that number alone. Otherwise requisites in Phone fields are
        /// gathered if they are 12 characters long, start with 380 and parse as a long. It returns
        /// null when nothing is found or on error.
        /// </summary>
        internal string[] GetMobileNumber()
        {
            try
            {
                var controls = _listBox.Items.Where(x => x is PaymentPanel && x.Tag is PaymentReduced).ToArray();
                var list = new List<string>(2);

                foreach (var ctr in controls)
                {
                    var panel = ctr as PaymentPanel;

                    if (!panel.Selected)
                        continue;

                    var item = ApplicationConfig.Instance.Dictionaries.GetItem(panel.ItemId);

                    if (item == null)
                        continue;

                    var tag = panel.Tag as PaymentReduced;

                    if (tag != null)
                    {
                        if (!string.IsNullOrEmpty(tag.UserPhoneNumber))
                            return new[] {tag.UserPhoneNumber};

                        for (int j = 0; j < item.InputFields.Count(); j++)
                        {
                            if (item.InputFields.ElementAt(j).FieldType == DetailType.Phone &&
                                tag.Requisites.Length > j && tag.Requisites[j].Length == 12 &&
                                tag.Requisites[j].StartsWith("380") && long.TryParse(tag.Requisites[j], out var result))
                                list.Add(tag.Requisites[j]);
                        }
                    }
                }

                return list.Any() ? list.ToArray() : null;
            }
            catch (Exception e)
            {
                NetworkCommons.SendBug(e, true, "Помилка отримання з кошика мобільного номера");
            }

            return null;
        }

        /// <summary>
        /// Cheque ids of every PaymentReduced panel, selected or not, except the one being edited.
        /// On the mobile refill page, the current payment's cheque is added if it is missing. It
        /// returns an empty array, never null.
        /// </summary>
        internal string[] GetChequeIds()
        {
            try
            {
                var controls = _listBox.Items.Where(x => x is PaymentPanel && x.Tag is PaymentReduced).ToArray();
                var list = new List<string>(controls.Length);

                foreach (var ctr in controls)
                {
                    var panel = ctr as PaymentPanel;
                    var tag = panel.Tag as PaymentReduced;

                    if (tag != null)
                        if (tag.ChequeId != _editedChequeIdForPayment)
                        list.Add(tag.ChequeId);
                }

                if (Entities.InterfaceSettings.CurentPage == InterfacePage.MobileRefill)
                {
                    if (!string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque) && !list.Contains(PaymentProvider.CurrentPayment.Cheque))
                    {
                        list.Add(PaymentProvider.CurrentPayment.Cheque);
                    }
                }

                return list.Any() ? list.ToArray() : Array.Empty<string>();
            }
            catch (Exception e)
            {
                NetworkCommons.SendBug(e, true, "Помилка отримання з кошика ChequeIds всіх платежів");
            }

            return Array.Empty<string>();
        }

        /// <summary>
        /// Cheque id and desired amount of every PaymentReduced panel, selected or not.
        /// </summary>
        internal PrePaymentData[] GetPrePaymentData()
        {
            try
            {
                var controls = _listBox.Items.Where(x => x is PaymentPanel && x.Tag is PaymentReduced).ToArray();
                var list = new List<PrePaymentData>(controls.Length);

                foreach (var ctr in controls)
                {
                    var panel = ctr as PaymentPanel;
                    var tag = panel.Tag as PaymentReduced;

                    if (tag != null)
                        list.Add(new PrePaymentData(tag.ChequeId, tag.DesiredAmount));
                }

                return list.Any() ? list.ToArray() : Array.Empty<PrePaymentData>();
            }
            catch (Exception e)
            {
                NetworkCommons.SendBug(e, true, "Помилка отримання з кошика ChequeIds всіх платежів");
            }

            return Array.Empty<PrePaymentData>();
        }


        /// <summary>
        /// Empties the list and closes the basket. PaymentLogicBasket decides the next page.
        /// </summary>
        private void Exit()
        {
            _listBox.Clear();

            PaymentLogicBasket.CloseBasket(false);
        }

        /// <summary>
        /// Commits the calculator's figures to _activePanel. It first waits for a running
        /// recalculation thread, polling every 200 ms behind the preloader and then pausing 2 s
        /// more. A trailing "." or ".0" is trimmed from the pay-in text. A credited amount below
        /// the minimum shows the allowed range and returns with the calculator still open.
        /// Otherwise the panel amounts are set, the calculator is closed, and the count and totals
        /// are refreshed.
        /// </summary>
        private void CloseCalc()
        {
            if (_threadUpdateCalculatorDisplays != null && _threadUpdateCalculatorDisplays.IsAlive)
            {
                try
                {
                    Preloader.Instance.Show();
                    while (_threadUpdateCalculatorDisplays.IsAlive)
                    {
                        Thread.Sleep(200);
                    }

                    Thread.Sleep(2000);
                }
                finally
                {
                    Preloader.Instance.Close();
                }
            }

            if (!string.IsNullOrEmpty(_calculator.TotalAmount))
            {
                // удаляем возможные остатки
                if (_calculator.TotalAmount.EndsWith("."))
                    _calculator.TotalAmount = _calculator.TotalAmount.Substring(0, _calculator.TotalAmount.Length - 1);

                if (_calculator.TotalAmount.EndsWith(".0"))
                    _calculator.TotalAmount = _calculator.TotalAmount.Substring(0, _calculator.TotalAmount.Length - 2);

                // A credited field still marked as pending is worked out again from the trimmed total.
                if (_calculator.CreditedAmount == "*")
                {
                    // "redraw" leaves the text unchanged, so the credited field is recomputed from
                    // the trimmed total. Join waits for a bundle thread; for a single payment the
                    // work is already done.
                    ClickCalc(null, "redraw");
                    _threadUpdateCalculatorDisplays?.Join();
                }

                Logs.Payments.Debug("Число total перед парсингом {0} в CloseCalc", _calculator.TotalAmount);
                var enteredAmount = decimal.Parse(_calculator.CreditedAmount, ApplicationConfig.Instance.Culture);

                if (enteredAmount < _minAllowedAmount)
                {
                    MessageBox.Show(SharedElements.MessageBoxTitle, "~Сума поповнення для даної послуги\nстановить від {0} до {1} грн.", MessageBoxButtons.OK, null, 10000,
                                    _minAllowedAmount.ToString("F"), _maxAllowedAmount.ToString("F"));
                    return;
                }

                // A pay-in of "0" clears the panel's amounts.
                if (_calculator.TotalAmount == "0")
                {
                    _activePanel.TotalAmount = "0";
                    _activePanel.DesiredAmount = "0";
                    _activePanel.Comission = "";
                }
                else
                {
                    PaymentReduced payment = _activePanel.Tag as PaymentReduced;

                    if (_bundle == null)
                    {
                        // For a single payment the credited amount is kept and the pay-in and fee
                        // come from the reverse commission.
                        var commission = CommissionsLogic.Instance.GetCommissionReverse(enteredAmount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                        commission.CurrentEnrolment.ToCurrencyString();

                        _activePanel.DesiredAmount = enteredAmount.ToCurrencyString();
                        _activePanel.Comission = commission.CurrentAmount.ToCurrencyString();

                        var tt = commission.BringedAmount.ToCurrencyString();

                        // If the pay-in changed on an unselected panel, the panel is selected so
                        // the new amount counts.
                        if (tt != _activePanel.TotalAmount && !_activePanel.Selected)
                        {
                            _activePanel.Selected = true;
                            OnCheckChangedPanel(true);
                        }

                        _activePanel.TotalAmount = tt;

                        _calculator.UpdateResult(_activePanel.TotalAmount, _activePanel.DesiredAmount, _activePanel.Comission, false);
                    }
                    else
                    {
                        // For a bundle the strings computed by the thread are copied as they are.
                        _activePanel.TotalAmount = _calculator.TotalAmount;
                        _activePanel.DesiredAmount = _calculator.CreditedAmount;
                        _activePanel.Comission = _calculator.Commission;
                    }
                }
            }
            else
            {
                _activePanel.TotalAmount = "0";
                _activePanel.DesiredAmount = "0";
                _activePanel.Comission = "";
            }

            _calculator.Reset();
            _calculator.Actived = false;
            
            CalculateCountPayments();
            RecalcTotal();

            _activePanel = null;
        }

        /// <summary>
        /// Sums credited amounts and commissions over selected panels whose amount is set. E-money
        /// and POS payments use CalculateAmount(true). The discount applies when it is configured,
        /// more than two panels are selected and the commission is over 0.1. Example: credited 300,
        /// commission 15, discount 20 give "312.00  315.00", "300.00" and "12.00  15.00". Labels
        /// shift left for a discount, more so for totals longer than six characters.
        /// </summary>
        private void RecalcTotal()
        {
            CheckNecessarryAdditionalParams();

            decimal totalAmount = 0;
            decimal comissionAmount = 0;
            decimal amountToBalance = 0;

            for (ushort i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel && (_listBox.Items[i] as PaymentPanel).Selected)
                {
                    PaymentPanel panel = _listBox.Items[i] as PaymentPanel;

                    if (!string.IsNullOrEmpty(panel.DesiredAmount) && panel.DesiredAmount != "0")
                    {
                        IPayment payment = panel.Tag as IPayment;
                        // Each panel's text amount is written back to its payment before the
                        // amounts are calculated.
                        payment.DesiredAmount = decimal.Parse(panel.DesiredAmount, ApplicationConfig.Instance.Culture);

                        decimal[] amounts = null;
                        
                        if (Commons.FundsType == "e-money" || Commons.FundsType == "pos")
                            amounts = payment.CalculateAmount(true);
                        else
                            amounts = payment.CalculateAmount();

                        totalAmount += amounts[0] + amounts[1];
                        comissionAmount += amounts[1];
                        amountToBalance += amounts[0];
                    }
                }
            }

            var totalAmountString = totalAmount.ToCurrencyString();
            var amountToBalanceString = amountToBalance.ToCurrencyString();
            var comissionAmountString = comissionAmount.ToCurrencyString();

            string discountTotalAmountString = string.Empty;
            string discountComissionAmountString = string.Empty;

            StringBuilder stringBuilder = new StringBuilder(20);

            if (ApplicationConfig.Instance.PaySettings.DiscountForBasket > 0 && CountPaymentsInBasket > 2 && comissionAmount > (decimal)0.1)
            {
                // сумма со скидкой
                discountTotalAmountString = (amountToBalance + comissionAmount -
                    comissionAmount * ApplicationConfig.Instance.PaySettings.DiscountForBasket / (new decimal(100))).ToCurrencyString(); // можно полуить как totalAmount - скидка
                discountComissionAmountString = (comissionAmount * (new decimal(100) - 
                    ApplicationConfig.Instance.PaySettings.DiscountForBasket) / (new decimal(100))).ToString("F", ApplicationConfig.Instance.Culture);

                stringBuilder.Append(discountTotalAmountString + "  " + totalAmountString);
                stringBuilder.Append('\n');
                stringBuilder.Append(amountToBalanceString);
                stringBuilder.Append('\n');
                stringBuilder.Append(discountComissionAmountString + "  " + comissionAmountString);

                // Widths of the full totals, which the strike-through lines cover.
                _lengthFirstTotalString = (int)Fonts.OpenSans18.MeasureString(totalAmount.ToCurrencyString()).X;
                _lengthSecondTotalString = (int)Fonts.OpenSans18.MeasureString(comissionAmount.ToCurrencyString()).X;
            }
            else
            {
                _lengthFirstTotalString = 0;
                _lengthSecondTotalString = 0;

                // Only the first line's points are zeroed here; UpdateDiscountReflection below
                // zeroes both when the width is 0.
                _vectorsFirstLine = new Vector2[] {Vector2.Zero, Vector2.Zero};
                stringBuilder.Append(totalAmountString);
                stringBuilder.Append('\n');
                stringBuilder.Append(amountToBalanceString);
                stringBuilder.Append('\n');
                stringBuilder.Append(comissionAmountString);
            }

            _labelAmountsValue.SetText(stringBuilder.ToString());

            if (string.IsNullOrEmpty(discountTotalAmountString))
            {
                _labelAmountsStr.SetPosition(455, 860);
                _labelAmountsValue.SetPosition(775, 860);
            }
            else
            {
                if (totalAmountString.Length > 6)
                {
                    _labelAmountsStr.SetPosition(400, 860);
                    _labelAmountsValue.SetPosition(705, 860);
                }
                else
                {
                    _labelAmountsStr.SetPosition(415, 860);
                    _labelAmountsValue.SetPosition(725, 860);
                }
            }

            if (ApplicationConfig.Instance.PaySettings.DiscountForBasket > 0 && CountPaymentsInBasket > 2 && comissionAmount > (decimal)0.1)
                Control_OnChangeLanguage("EN");

            // Pay is enabled after any recalculation, even with nothing selected. Button_Click
            // checks the selection.
            _buttonToPay.Enabled = true;
            UpdateDiscountReflection();
        }
        

        private void OnRequestOperator(Control control)
        {
            _activePanel = null;
            InterfaceSettings.SetCurentPage(InterfacePage.SearchOrder, true);
        }

        /// <summary>
        /// Picks the one requisite to show on a panel. Items whose Types contain the value 4 show
        /// their Ukrainian name. Otherwise fields with negative Order are skipped, a Phone field's
        /// value is returned at once, and a Secret value has characters 4 to 11 replaced by eight
        /// asterisks. Example: "1234567890123456" becomes "1234********3456". Without a secret, the
        /// first kept value is shown.
        /// </summary>
        private string GetDetailForPanel(Item item, string[] additionalIdents)
        {
            string detailReserve = null;

            if (item.Types.Contains((short)4))
                return item.Name("UA");

            List<string> listDetail = new List<string>();

            for (byte i = 0; i < item.InputFields.Count() && i < additionalIdents.Length; i++)
            {
                if (item.InputFields.ElementAt(i).Order >= 0)
                {
                    if (item.InputFields.ElementAt(i).FieldType == DetailType.Phone)
                        return additionalIdents[i];

                    if (item.InputFields.ElementAt(i).FieldType == DetailType.Secret)
                        detailReserve = additionalIdents[i].Replace(additionalIdents[i].Substring(4, 8), "********");

                    listDetail.Add(additionalIdents[i]);
                }
            }

            return !string.IsNullOrEmpty(detailReserve) ? detailReserve : listDetail[0];
        }

        /// <summary>
        /// Drops idents whose input field has a negative Order. Example: orders 0, -1, 1 with
        /// idents a, b, c give a, c. With no negative order the array is returned unchanged, extra
        /// idents included.
        /// </summary>
        private string[] FilterDetailsFromNegativeOrder(Item item, string[] additionalIdents)
        {
            string[] filtered;

            if (item.InputFields.FirstOrDefault(x => x.Order < 0) != null)
            {
                List<string> list = new List<string>();

                for (byte j = 0; j < item.InputFields.Count() && j < additionalIdents.Length; j++)
                {
                    if (item.InputFields.ElementAt(j).Order >= 0)
                        list.Add(additionalIdents[j]);
                }

                filtered = list.ToArray();
            }
            else filtered = additionalIdents;
            return filtered;
        }

        /// <summary>
        /// Hides the search button when any panel, or any part of a bundle, has item id 9945. It
        /// never shows the button.
        /// </summary>
        private void SwitchOnSearch()
        {
            for (short i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel)
                {
                    PaymentPanel panel = _listBox.Items[i] as PaymentPanel;

                    if (panel.Tag is IPayment)
                    {
                        if (panel.Tag is PaymentReduced)
                        {
                            if ((panel.Tag as PaymentReduced).ItemId == 9945)
                            {
                                _buttonSearch.Visibled = false;
                                return;
                            }
                        }
                        else
                        {
                            PaymentsBundle bundle = panel.Tag as PaymentsBundle;

                            for (byte j = 0; j < bundle.Payments.Length; j++)
                            {
                                if (bundle.Payments[j].ItemId == 9945)
                                {
                                    _buttonSearch.Visibled = false;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds a payment from Initialize. A second payment ends one-payment mode. Bundles go to
        /// AddPaymentBundle. A PaymentReduced with a positive NonAuthLimit is refused when a panel
        /// with the same item and requisites exists. Otherwise a selected panel is built from
        /// PaymentProvider.Item, which must be the payment's item. Commissions are set, and a given
        /// amount fills the panel; without one the calculator opens at once.
        /// </summary>
        private void AddPayment(IPayment paymentX)
        {
            SetIdent();

            if (_toAddmoneyForOrdinaryPayment && _listBox.Items.Count > 0)
                AddSecondaryTextToButtonBack();

            if (paymentX is PaymentsBundle bundle)
            {
                AddPaymentBundle(bundle);
            }
            else
            {
                PaymentReduced payment = paymentX as PaymentReduced;

                // Duplicates are found by item id and requisites joined with ";", the same key
                // DoesExistFamiliarPayment compares.
                if (payment.NonAuthLimit > 0 && DoesExistFamiliarPayment(payment.ItemId, string.Join(";", payment.Requisites), out var pay))
                {
                    MessageBox.Show(SharedElements.MessageBoxTitle,
                                    "Платіж з номером {0} вже доданий в кошик. Ви можете змінити суму створеного платежу",
                                    MessageBoxButtons.OK, null, 10000, payment.Requisites.Any() ? payment.Requisites[0] : "");
                    return;
                }

                payment.PaymentType = PersonalPaymentLogic.IsOpenedSession ? PaymentType.PersonalPayment : PaymentType.Simple;
                _buttonToPay.Enabled = true;

                // For MobileApi items the requisites become the item's names in three languages,
                // which the panel then shows and the search matches.
                if (PaymentProvider.Item.Types.Contains((short)ItemType.MobileApi))
                {
                    payment.Requisites = new[] { PaymentProvider.Item.Name("UA"), PaymentProvider.Item.Name("RU"), PaymentProvider.Item.Name("EN") };
                }

                string text = null;

                if (payment.DisplayData.ContainsKey("text") && !string.IsNullOrEmpty(payment.DisplayData["text"]))
                {
                    text = payment.DisplayData.TryGetValue("DayMaxPayAmount", out var DayMaxPayAmount)
                               ? payment.DisplayData["text"].Replace("{DayMaxPayAmount}", DayMaxPayAmount)
                               : payment.DisplayData["text"];
                }


                var name = PaymentProvider.Item.Name("UA");

                var nameRu = PaymentProvider.Item.Name("RU");
                var nameEn = PaymentProvider.Item.Name("EN");

                if (name == null)
                    name = "";
                if (nameRu == null)
                    nameRu = "";
                if (nameEn == null)
                    nameEn = "";

                var sub = CreateSubtitution(payment);
                var detail = GetDetailForPanel(PaymentProvider.Item, payment.Requisites);

                // Changing the amount is allowed unless DisplayData has IsModifyPayAmount with a
                // value other than "true". A null DisplayData allows it.
                var allow = payment.DisplayData == null ||
                            !payment.DisplayData.ContainsKey("IsModifyPayAmount") ||
                            payment.DisplayData["IsModifyPayAmount"] == "true";

                PaymentPanel panel = CreatePanel(PaymentProvider.Item, detail, PaymentPanelType.Usual, 
                                                           
                                                           payment.ChequeId, allow, true);

                panel.Requisites = payment.Requisites;


                SwitchOnSearch();


                // The attachment button goes first to required extra accounts, then to a
                // description in the current language, and lastly to copying for items that allow
                // multiple payments and added accounts.
                if (AdditionalAccountHelper.GetAdditionalAccountBeforePay(PaymentProvider.CurrentPayment.AdditionalAccountsGet) != null)
                    panel.SwitchOnAttachments(ShowAttachments);
                else if (PaymentProvider.Item.Descriptions != null && PaymentProvider.Item.Descriptions.Count > 0 &&
                    PaymentProvider.Item.Description(ControlUtils.GlobalLang) != null)
                    panel.SwitchOnAttachments(ShowAttachments);
                else if (PaymentProvider.Item.Types.Contains((short)ItemType.MultiplyPay) && PaymentProvider.Item.Types.Contains((short)ItemType.AllowAddAccount))
                    panel.SwitchOnCopy(ShowAttachments);
                else
                {
                    panel.SwitchOffAttachments();
                    panel.SwitchOffCopy();
                }

                panel.Tag = payment;

                panel.Selected = true;

                // Sets the commission rules that the following zero-fee label and CalculateAmount
                // rely on.
                CommissionsLogic.Instance.SetActualCommissions(payment.PaymentType, payment.Commissions,
                    payment.AcquiringCommissions, Commons.IsEmoneyFundsType, payment.ItemId);
                
                // A single commission rule whose absolute and percent parts add up to zero marks
                // the panel as fee-free.
                if (payment.Commissions != null && payment.Commissions.Length == 1 && 
                        (payment.Commissions[0].AbsoluteAmount + payment.Commissions[0].Percent ==0))
                    panel.AddLabel0fee();

                if (payment.DesiredAmount > 0)
                {
                    panel.DesiredAmount = payment.DesiredAmount.ToCurrencyString();

                    var amounts = payment.CalculateAmount();
                    panel.Comission = amounts[1].ToString(ApplicationConfig.Instance.Culture);
                    panel.TotalAmount = (amounts[0] + amounts[1]).ToString(ApplicationConfig.Instance.Culture);
                }
                else
                    OnRequestToSetAmount(panel);
            }



            GetCommonStatePanels();
            CalculateCountPayments();
            RecalcTotal();
        }

        /// <summary>
        /// Adds a Package6 as a title row followed by one panel per item and per bundle. A package
        /// whose non-empty Text equals an existing row's package text is ignored. Bundles whose
        /// first item is unknown are dropped. Items are capped to their maxima, turned into
        /// PaymentReduced, checked for duplicates, and given requisites, amounts and extra
        /// accounts. The list then scrolls to the first new row.
        /// </summary>
        private void AddPackage6(Package6 pack)
        {
            SetIdent();

            if (_toAddmoneyForOrdinaryPayment)
                AddSecondaryTextToButtonBack();

            ushort i = 0;

            // The count before the title row is added, kept as float so the final scroll fraction
            // is not rounded. Example: 4 items before and 10 after give 0.4.
            float zero = _listBox.Items.Count;

            for (i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is Panel)
                {
                    var packg = ((Panel) _listBox.Items[i]).Tag as Package6;

                    if (!string.IsNullOrEmpty(pack.Text) && packg.Text == pack.Text) // первый if нужен для той ситуации когда ничего не добавляется в ответ ,а не показывать юзеру все посланные из массива платежи .
                        return;
                }
            }

            _listBox.AddTitle(pack.Text, pack);

            // Every payment in the package gets the same type, set by whether a personal session
            // is open.
            PaymentType type = PersonalPaymentLogic.IsOpenedSession ? PaymentType.PersonalPayment : PaymentType.Simple;

            PaymentsBundle[] bundles = PaymentsBundle.CreateFromPackage(pack);

            var tempList = new List<PaymentsBundle>();

            for (i = 0; i < bundles.Length; i++)
            {
                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(bundles[i].Payments[0].ItemId);

                if (item != null)
                    tempList.Add(bundles[i]);
            }

            bundles = tempList.ToArray();

            var pos = 0;

            for (i = 0; i < pack.Items.Length; i++)
            {
                Item item = ApplicationConfig.Instance.Dictionaries.GetItem((int) pack.Items[i].ItemId);
                
                if (item == null)
                    continue;

                // Registers the item's names under a translation key so the detail text can be
                // read back in the current language.
                Commons.TryAddToLang("~~ItemName_" + item.Id.ToString(), item.Names, false);

                // The MaxPayAmount cap applies when Display has it.
                // Otherwise the item maximum caps pay_amount when it is set.
                if (pack.Items[i].Display != null &&
                    pack.Items[i].Display.ContainsKey("MaxPayAmount") && !string.IsNullOrEmpty(pack.Items[i].Display["MaxPayAmount"]))
                {
                    // Example: MaxPayAmount "500" with pay_amount "700" sets pay_amount to "500".
                    // Without MaxPayAmount, a positive item maximum caps it the same way.
                    if (decimal.Parse(pack.Items[i].Display["MaxPayAmount"], ApplicationConfig.Instance.Culture) <
                        decimal.Parse(pack.Items[i].Display["pay_amount"], ApplicationConfig.Instance.Culture))
                        pack.Items[i].Display["pay_amount"] = pack.Items[i].Display["MaxPayAmount"];
                }
                else if (item.MaxAmount > 0 && pack.Items[i].Display != null && decimal.Parse(pack.Items[i].Display["pay_amount"], ApplicationConfig.Instance.Culture) > item.MaxAmount)
                    pack.Items[i].Display["pay_amount"] = item.MaxAmount.ToString(ApplicationConfig.Instance.Culture);

                PaymentReduced payment = PaymentReduced.ConvertFromPartialPayment(pack.Items[i], ApplicationConfig.Instance.Culture);
                payment.PaymentType = type;
                payment.NeedAuth = pack.Items[i].Auth;
                payment.NonAuthLimit = pack.NonAuthLimit;

                List<string> reqs = new List<string>();

                string detail;

                // TextBasket, when present, is the whole detail and the only requisite.
                if (pack.Items[i].Display != null && pack.Items[i].Display.ContainsKey("TextBasket") 
                    && !string.IsNullOrEmpty(pack.Items[i].Display["TextBasket"]))
                {
                    detail = pack.Items[i].Display["TextBasket"];
                    reqs.Add(detail);
                    payment.Requisites = reqs.ToArray();
                }
                else
                {
                    detail = ControlUtils.GetTextForKeyAndCurrentLang("~~ItemName_" + item.Id.ToString());
                    reqs.Add(detail);

                    // For these item ids the detail stays the item name and the account requisites
                    // are not added.
                    long[] incomingPayments = { 2638, 2730, 2755, 2756, 2761, 2762, 2763 };

                    if (!incomingPayments.Contains(pack.Items[i].ItemId))
                    {
                        detail = GetDetailForPanel(item, pack.Account);
                        reqs.Add(string.Join(";", FilterDetailsFromNegativeOrder(item, pack.Account)));
                    }

                    // A text is appended after the account values in the payment's requisites and
                    // in the panel's search requisites.
                    if (pack.Items[i].Display.ContainsKey("text") && !string.IsNullOrEmpty(pack.Items[i].Display["text"]))
                    {
                        var list = new List<string>();
                        list.AddRange(pack.Account);
                        // DayMaxPayAmount is substituted only when DisplayData has it.
                        var dayMaxText = payment.DisplayData.TryGetValue("DayMaxPayAmount", out var dayMax)
                                             ? pack.Items[i].Display["text"].Replace("{DayMaxPayAmount}", dayMax)
                                             : pack.Items[i].Display["text"];
                        list.Add(dayMaxText);
                        payment.Requisites = list.ToArray();

                        reqs.Add(dayMaxText);
                    }
                    else
                        payment.Requisites = pack.Account;
                }

                // A duplicate skips this item only; the rest of the package is still added.
                if (payment.NonAuthLimit > 0 && DoesExistFamiliarPayment(payment.ItemId, string.Join(";", payment.Requisites), out var pay))
                {
                    MessageBox.Show(SharedElements.MessageBoxTitle,
                                    "Платіж з номером {0} вже доданий в кошик. Ви можете змінити суму створеного платежу",
                                    MessageBoxButtons.OK, null, 10000, payment.Requisites.Any() ? payment.Requisites[0] : "");
                    continue;
                }

                // Unlike AddPayment, a null DisplayData here does not allow changing the amount.
                var allow = payment.DisplayData != null &&
                            (!payment.DisplayData.ContainsKey("IsModifyPayAmount") ||
                             payment.DisplayData["IsModifyPayAmount"] == "true");

                // Panel type depends on position among all items and bundles; the panel at
                // position total − 1 gets LastBundle.
                PaymentPanel panel = CreatePanel(item, detail, GetPanelType(pos, pack.Items.Length + bundles.Length), pack.Items[i].ChequeId,
                                                 allow, false);

                panel.Requisites = reqs.ToArray();

                SwitchOnSearch();

                // The Display must contain pay_amount; it sets the panel's amount text and is
                // parsed with NumberStyles.Float.
                panel.DesiredAmount = pack.Items[i].Display["pay_amount"];

                CommissionsLogic.Instance.SetActualCommissions(type, 
                    payment.Commissions, payment.AcquiringCommissions, Commons.IsEmoneyFundsType, payment.ItemId);

                var am = decimal.Parse(pack.Items[i].Display["pay_amount"],
                                       System.Globalization.NumberStyles.Float, ApplicationConfig.Instance.Culture);

                if (payment.Commissions != null && payment.Commissions.Length == 1 &&
                    (payment.Commissions[0].AbsoluteAmount + payment.Commissions[0].Percent == 0))
                    panel.AddLabel0fee();

                if (am > 0)
                { 
                    // The pay-in and fee come from the credited pay_amount through the reverse
                    // commission at the basket's creation time.
                    var commission = CommissionsLogic.Instance.GetCommissionReverse(am, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                    panel.TotalAmount = commission.BringedAmount.ToString(ApplicationConfig.Instance.Culture);
                    panel.Comission = commission.CurrentAmount.ToString(ApplicationConfig.Instance.Culture);
                }

                var pack6it = pack.AdditionalAccounts;
                // Keeps the package's extra accounts that have no condition or cheque list, or
                // whose cheque list contains this item's cheque id as a uint.
                var additionalAccounts = pack6it?.Where(
                                                        x => x.Condition == null || x.Condition.Cheques == null ||
                                                             x.Condition.Cheques.Contains(
                                                                                          Convert.ToUInt32(
                                                                                                           pack.Items[i]
                                                                                                               .ChequeId)))
                                                 .ToArray(); // находим допакредиты по сгруппированным кодам ошибки


                bool ok = AdditionalAccountHelper.GetAdditionalAccountBeforePay(additionalAccounts) != null;
                bool itOk = AdditionalAccountHelper.GetAdditionalAccountBeforePay(pack.Items[i].AdditionalAccounts) != null;

                // If the package or the item has an account required before payment, the item's
                // accounts are merged into the payment. The package's accounts are added too
                // whenever the package has one.
                if (ok || itOk)
                {
                    AdditionalAccount.UniteAdditionalAcounts(payment.AdditionalAccountsGet, pack.Items[i].AdditionalAccounts);

                    if (ok && itOk)
                        AdditionalAccount.UniteAdditionalAcounts(payment.AdditionalAccountsGet, additionalAccounts);
                    else if(ok && !itOk)
                        AdditionalAccount.UniteAdditionalAcounts(payment.AdditionalAccountsGet, additionalAccounts);

                    panel.SwitchOnAttachments(ShowAttachments);
                } 
                else if (item.Descriptions != null && item.Description(ControlUtils.GlobalLang) != null)
                    panel.SwitchOnAttachments(ShowAttachments);
                else if (item.Types.Contains((short)ItemType.MultiplyPay) && item.Types.Contains((short) ItemType.AllowAddAccount))
                    panel.SwitchOnCopy(ShowAttachments);
                else 
                    panel.SwitchOffCopy();



                // Package accounts that are not required before payment are still merged, joined
                // with the payment's own when it has any.
                if (!ok && additionalAccounts != null && additionalAccounts.Length > 0)
                {
                    if (payment.AdditionalAccountsGet.Count > 0)
                    {
                        AdditionalAccount[] tempAccounts =
                            additionalAccounts.Concat(payment.AdditionalAccountsGet).ToArray();

                        // чтобы не было повтрений - убрать дубликаты
                        AdditionalAccount.UniteAdditionalAcounts(payment.AdditionalAccountsGet, tempAccounts);
                    }
                    else
                        AdditionalAccount.UniteAdditionalAcounts(payment.AdditionalAccountsGet, additionalAccounts);
                }

                // Panels start selected when the current item allows mobile API paying.
                if (PaymentProvider.Item.Types.Contains((short)ItemType.AllowMobileApiPaying))
                    panel.Selected = true;

                panel.Tag = payment;
                // CreatePanel already subscribes a new panel to this handler, so a new panel gets
                // a second subscription here.
                panel.OnCheckChanged += OnCheckChangedPanel;
                pos++;
            }

            // Bundles follow the single items, continuing the same position count for the panel
            // type.
            for (i = 0; i < bundles.Length; i++)
            {
                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(bundles[i].Payments[0].ItemId);

                if (item == null)
                    continue;

                bundles[i].PaymentType = type;

                List<string> reqs = new List<string>();
                string detail = GetDetailForPanel(item, pack.Account);

                // Without NameBasket, the search requisites are the item name, the detail and the
                // bundle name.
                if (string.IsNullOrEmpty(bundles[i].NameBasket))
                {
                    reqs.Add(item.Name(ControlUtils.GlobalLang));
                    reqs.Add(string.Join(";", new[] { detail }));
                    reqs.Add(bundles[i].Name);
                }
                else
                    reqs.Add(bundles[i].NameBasket);

                PaymentPanel panel = CreatePanel(item, detail, GetPanelType(pos, pack.Items.Length + bundles.Length),
                                                 bundles[i].Payments[0].ChequeId, bundles[i].IsModifyPayAmount, false);

                panel.Requisites = reqs.ToArray();

                SwitchOnSearch();

                // The bundle's own amounts give the credited text, and the pay-in and fee only
                // when something is credited.
                decimal[] amounts = bundles[i].CalculateAmount();
                panel.DesiredAmount = amounts[0].ToCurrencyString();

                if (amounts[0] > 0)
                {
                    panel.TotalAmount = (amounts[0] + amounts[1]).ToCurrencyString();
                    panel.Comission = amounts[1].ToCurrencyString();
                }

                if (!string.IsNullOrEmpty(bundles[i].Description))
                   panel.SwitchOnAttachments(ShowAttachments); 
                else if (item.Types.Contains((short)ItemType.MultiplyPay) && item.Types.Contains((short)ItemType.AllowAddAccount))
                    panel.SwitchOnCopy(ShowAttachments);
                else 
                    panel.SwitchOffCopy();
                
                if (PaymentProvider.Item.Types.Contains((short)ItemType.AllowMobileApiPaying))
                    panel.Selected = true;

                panel.Tag = bundles[i];
                panel.OnCheckChanged += OnCheckChangedPanel;
                pos++;
            }

            // Scrolls so the first row added by this package is in view.
            _listBox.MoveThumb(zero / _listBox.Items.Count);
            GetCommonStatePanels();
            CalculateCountPayments();
            RecalcTotal();
        }

        /// <summary>
        /// Only the last position gets LastBundle. Example: with 3 panels, positions 0 and 1 are
        /// Bundle and position 2 is LastBundle.
        /// </summary>
        private PaymentPanelType GetPanelType(int order, int total)
        {
            var type = PaymentPanelType.Bundle;

            if (order == total - 1)
                return PaymentPanelType.LastBundle;

            return type;
        }

        /// <summary>
        /// Adds a bundle that came as a single payment. Its panel shows the bundle name and starts
        /// selected. The credited amount is the bundle's DesiredAmount, with the commission from
        /// GetCommisionAmountForDesiredAmount.
        /// </summary>
        private void AddPaymentBundle(PaymentsBundle bundle)
        {
            Item item = ApplicationConfig.Instance.Dictionaries.GetItem(bundle.Payments[0].ItemId);

            bundle.PaymentType = PersonalPaymentLogic.IsOpenedSession ? PaymentType.PersonalPayment : PaymentType.Simple;
            _buttonToPay.Enabled = true;

            // For MobileApi items the bundle takes the item's Ukrainian name, which then becomes
            // the panel detail.
            if (PaymentProvider.Item.Types.Contains((short)ItemType.MobileApi))
                bundle.Name = PaymentProvider.Item.Name("UA");

            var name = PaymentProvider.Item.Name("UA");
            var nameRu = PaymentProvider.Item.Name("RU");
            var nameEn = PaymentProvider.Item.Name("EN");

            if (name == null)
                name = "";
            if (nameRu == null)
                nameRu = "";
            if (nameEn == null)
                nameEn = "";

            PaymentPanel panel = CreatePanel(item, bundle.Name, PaymentPanelType.Usual,
                                             bundle.Payments[0].ChequeId, bundle.IsModifyPayAmount, false);
            SwitchOnSearch();

            if (PaymentProvider.Item.Descriptions != null && PaymentProvider.Item.Descriptions.Count > 0 && PaymentProvider.Item.Description(ControlUtils.GlobalLang) != null)
                panel.SwitchOnAttachments(ShowAttachments);
            else
                panel.SwitchOffAttachments();

            panel.Tag = bundle;

            panel.Selected = true;

            var comission = bundle.GetCommisionAmountForDesiredAmount();

            panel.DesiredAmount = bundle.DesiredAmount.ToCurrencyString();
            panel.Comission = comission.ToCurrencyString();
            panel.TotalAmount = (comission + bundle.DesiredAmount).ToCurrencyString();
        }

        /// <summary>
        /// Fills the basket ident only while it is 0: the personal session's ident first, then the
        /// current payment's ident if non-zero.
        /// </summary>
        private void SetIdent()
        {
            if (PaymentLogicBasket.GetBasket().Ident == 0)
            {
                if (PersonalPaymentLogic.IsOpenedSession)
                    PaymentLogicBasket.GetBasket().Ident = PersonalPaymentLogic.Ident;
                else if (PaymentProvider.CurrentPayment.Ident != 0)
                    PaymentLogicBasket.GetBasket().Ident = PaymentProvider.CurrentPayment.Ident;
            }
        }

        /// <summary>
        /// Opens whatever the panel's attachment or copy button offers. For a PaymentReduced that
        /// is, in order: the extra-accounts dialog, the item description with longer timers, or the
        /// copy count pad for items that allow multiple payments. For a bundle with a description
        /// only the timers are extended.
        /// </summary>
        private void ShowAttachments(PaymentPanel panel)
        {
            Console.WriteLine("ShowAttachments");
            if (panel.Tag is PaymentReduced payment)
            {
                var list = AdditionalAccountHelper.GetAdditionalAccountBeforePay(payment.AdditionalAccountsGet);

                if (list != null)
                {
                    _activePanel = panel;
                    _attachments = new AttachmentPaymentsDialog(list.ToList(), payment.AdditionalAccounts);
                    (_attachments as AttachmentPaymentsDialog).Confirm += CloseAttachments;
                }
                else
                {
                    Item item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                    if (item != null && item.Descriptions != null && item.Description(ControlUtils.GlobalLang) != null)
                    {
                        _activePanel = panel;
                        Commons.CurentTime = 180;
                        Commons.SessionTime = 120;
                        _attachments = new DescriptionDialog(item.Id, CloseAttachments);
                    }
                    else if (item.Types.Contains((short)ItemType.MultiplyPay) && item.Types.Contains((short)ItemType.AllowAddAccount))
                    {
                        // The copy request in OnClickCopyPadOk uses this payment.
                        _lastMultipliedPayment = payment;
                        _countPadCopy.Show();
                    }
                }
            }
            else
            {
                var item = panel.Tag as PaymentsBundle;
                if (!string.IsNullOrEmpty(item.Description))
                {
                    Commons.CurentTime = 180;
                    Commons.SessionTime = 120;
                }
            }
        }

        /// <summary>
        /// Closes the attachment dialog. If a panel is active, account data entered in the extras
        /// dialog is stored on its payment, and the panel and dialog references are cleared. With
        /// no active panel the disabled dialog stays referenced.
        /// </summary>
        private void CloseAttachments()
        {
            _attachments.Enabled = false;

            if (_activePanel == null)
                return;

            PaymentReduced payment = _activePanel.Tag as PaymentReduced;

            if (_attachments is AttachmentPaymentsDialog)
                payment.AdditionalAccounts = (_attachments as AttachmentPaymentsDialog).GetData();

            _activePanel.Tag = payment;
            _activePanel = null;
            _attachments = null;
        }

        /// <summary>
        /// Builds masked requisites when any input field mask contains '?'. Dashes and brackets are
        /// removed from each mask, each '?' becomes '*', and every other position copies the
        /// requisite's character. Example: mask "??12" with "5612" gives "**12". Fields without a
        /// mask keep the requisite; with no '?' anywhere the result is null.
        /// </summary>
        private string[] CreateSubtitution(PaymentReduced payment)
        {
            string[] sub = null;

            var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
            if (item.InputFields.FirstOrDefault(x => x.Mask.Contains('?')) != null)
            {
                sub = new string[payment.Requisites.Length];
                StringBuilder stringBuilder = new StringBuilder(20);

                for (byte i = 0; i < item.InputFields.Count(); i++)
                {
                    if (!string.IsNullOrEmpty(item.InputFields.ElementAt(i).Mask))
                    {
                        var mask = item.InputFields.ElementAt(i).Mask.Replace("-", "").Replace("(", "").Replace(")", "");

                        for (byte j = 0; j < mask.Length; j++)
                        {
                            stringBuilder.Append(mask[j] == '?' ? '*' : payment.Requisites[i][j]);
                        }

                        sub[i] = stringBuilder.ToString();
                        stringBuilder.Clear();
                    }
                    else
                        sub[i] = payment.Requisites[i];
                }
            }

            return sub;
        }

        /// <summary>
        /// Sends a panel back for requisites editing. MobileApi items cannot be edited. A fresh
        /// current payment gets the panel's item, cheque and commissions. The panel becomes
        /// _activePanel, so the edited payment refills it on return through CreatePanel. Mobile API
        /// items open the mobile payment page; others open the payment page with the requisites
        /// filled in.
        /// </summary>
        private void OnChangeRequisites(PaymentPanel panel)
        {
            PaymentProvider.Item = ApplicationConfig.Instance.Dictionaries.GetItem(panel.ItemId);

            if (PaymentProvider.Item.Types.Contains((short)ItemType.MobileApi))
                return;

            PaymentProvider.CurrentPayment = new Entities.Payment();

            PaymentProvider.CurrentPayment.ItemId = panel.ItemId;

            if (panel.Tag is PaymentReduced)
            {
                PaymentReduced tag = panel.Tag as PaymentReduced;
                PaymentProvider.CurrentPayment.Cheque = tag.ChequeId;

                CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), 
                    tag.Commissions, tag.AcquiringCommissions, Commons.IsEmoneyFundsType, PaymentProvider.CurrentPayment.ItemId);
                // While this payment is being edited, GetChequeIds leaves its cheque out.
                _editedChequeIdForPayment = tag.ChequeId;
            }
            else if(panel.Tag is PaymentsBundle)
            {
                var temp = (panel.Tag as PaymentsBundle).ConvertToPayment(PaymentLogicBasket.GetBasket());
                PaymentProvider.CurrentPayment.Cheque = temp.Cheque;

                CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), 
                   temp.Commissions, temp.AcquiringCommissions, Commons.IsEmoneyFundsType, PaymentProvider.CurrentPayment.ItemId);
            }
            SharedElements.ResetFeeText();
            PaymentProvider.CurrentPayment.Type = PaymentLogic.GetPaymentType();
            _activePanel = panel;

            if (PaymentProvider.Item.Types.Contains((short)ItemType.MobileApiDirect) ||
                PaymentProvider.Item.Types.Contains((short)ItemType.MobileApiViaCommonProcessing))
            {
                PaymentProvider.CurrentPayment.AdditionalIdents = panel.Requisites.ToList();
                InterfaceSettings.SetCurentPage(InterfacePage.MobilePayment, null);
            }
            else
            {
                PaymentReduced payment = panel.Tag as PaymentReduced;
                EnterData.Instance.SetPersonalPayment(payment.Requisites);
                EnterData.Instance.SkipAndVariantsAccount = payment.ConvertToPayment(PaymentLogicBasket.GetBasket()).SkipAndVariantsAccount;

                InterfaceSettings.SetCurentPage(InterfacePage.Payment, null);
            }
        }

        /// <summary>
        /// Opens the calculator for a panel, unless its payment sets IsModifyPayAmount to "false".
        /// For a bundle the first payment's item and data decide this and the commissions, while
        /// the limits cover the whole bundle. The info panel states the range, a minimum only, a
        /// maximum only, or an unrestricted amount. A second panel shows the fee rules.
        /// </summary>
        private void OnRequestToSetAmount(PaymentPanel panel)
        {
            _bundle = null;

            if (panel.Tag is PaymentReduced)
            {
                PaymentReduced payment = panel.Tag as PaymentReduced;

                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                // The pay-in field can be edited unless the item has DisableTotalAmount. This is
                // set even when the calculator then does not open.
                _calculator.TextBoxTotalEnable = !item.Types.Contains((short)ItemType.DisableTotalAmount);
                
                if (payment.DisplayData != null && payment.DisplayData.ContainsKey("IsModifyPayAmount") && payment.DisplayData["IsModifyPayAmount"] == "false")
                    return;

                _activePanel = panel;

                _calculator.UpdateResult(panel.TotalAmount, !string.IsNullOrEmpty(panel.DesiredAmount) ? panel.DesiredAmount : "", panel.Comission, false);

                var type = PersonalPaymentLogic.IsOpenedSession ? PaymentType.PersonalPayment : PaymentType.Simple;

                CommissionsLogic.Instance.SetActualCommissions(type, payment.Commissions, 
                    payment.AcquiringCommissions, Commons.IsEmoneyFundsType, payment.ItemId);

                SharedElements.ResetFeeText();

                // Sets _minAllowedAmount and _maxAllowedAmount, which the texts below and the
                // calculator's clamping use.
                MakeLimitAmount(payment);

                Panel panel2;

                if (_minAllowedAmount > 0 && _maxAllowedAmount > 0)
                {
                     panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення від {0} до {1} грн.", PanelBackground.Dark, PanelIcon.Exlamation,
                                                       Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0, _minAllowedAmount, _maxAllowedAmount);
                }
                else if (_minAllowedAmount ==0 && _maxAllowedAmount == 0)
                    panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення довільна", PanelBackground.Dark, PanelIcon.Exlamation,
                                                      Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0);
                else if (_minAllowedAmount > 0 && _maxAllowedAmount == 0)
                {
                    panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення від {0}", PanelBackground.Dark, PanelIcon.Exlamation,
                                                      Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0, _minAllowedAmount);
                }
                else
                {
                    panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення до {0}", PanelBackground.Dark, PanelIcon.Exlamation,
                                                      Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0, _maxAllowedAmount);
                }

                panel2.WithShadow = true;

                SharedElements.BuildFeeTextForPanel();

                Panel panel3 = PanelsHelper.CreatePanel("~КОМІСІЯ", "~~feeRules", PanelBackground.Dark, PanelIcon.Percent, Fonts.OpenSansBold16, Fonts.OpenSansBold14, 500, 0);
                panel3.WithShadow = true;
                _calculator.SetPanels(panel2, panel3);

                _calculator.Actived = true;
            }
            else if (panel.Tag is PaymentsBundle)
            {
                _bundle = panel.Tag as PaymentsBundle;
                PaymentReduced payment = _bundle.Payments[0];
                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                _calculator.TextBoxTotalEnable = !item.Types.Contains((short)ItemType.DisableTotalAmount);

                if (payment.DisplayData != null && payment.DisplayData.ContainsKey("IsModifyPayAmount") && payment.DisplayData["IsModifyPayAmount"] == "false") return;

                _activePanel = panel;

                _calculator.UpdateResult(panel.TotalAmount, !string.IsNullOrEmpty(panel.DesiredAmount) ? panel.DesiredAmount : "", panel.Comission, false);

                var type = PersonalPaymentLogic.IsOpenedSession ? PaymentType.PersonalPayment : PaymentType.Simple;
                CommissionsLogic.Instance.SetActualCommissions(type, 
                    payment.Commissions, payment.AcquiringCommissions, Commons.IsEmoneyFundsType, payment.ItemId);

                SharedElements.ResetFeeText();

                MakeLimitAmount(_bundle);

                Panel panel2;

                if (_minAllowedAmount > 0 && _maxAllowedAmount > 0)
                {
                    panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення від {0} до {1} грн.", PanelBackground.Dark, PanelIcon.Exlamation,
                                                      Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0, _minAllowedAmount, _maxAllowedAmount);
                }
                else if (_minAllowedAmount == 0 && _maxAllowedAmount == 0)
                    panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення довільна", PanelBackground.Dark, PanelIcon.Exlamation,
                                                      Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0);
                else if (_minAllowedAmount > 0 && _maxAllowedAmount == 0)
                {
                    panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення від {0}", PanelBackground.Dark, PanelIcon.Exlamation,
                                                      Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0, _minAllowedAmount);
                }
                else
                {
                    panel2 = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення до {0}", PanelBackground.Dark, PanelIcon.Exlamation,
                        Fonts.OpenSansBold16, Fonts.OpenSansBold13, 500, 0, _maxAllowedAmount);
                }

                panel2.WithShadow = true;
                SharedElements.BuildFeeTextForPanel();

                Panel panel3 = PanelsHelper.CreatePanel("~КОМІСІЯ", "~~feeRules", PanelBackground.Dark, PanelIcon.Percent, Fonts.OpenSansBold16, Fonts.OpenSansBold14, 500, 0);
                panel3.WithShadow = true;
                _calculator.SetPanels(panel2, panel3);

                _calculator.Actived = true;
            }
        }

        /// <summary>
        /// Sets the limits for the calculator. For a single payment, the minimum comes from
        /// MinPayAmount or else the item's minimum. The maximum comes from MaxPayAmount, else a
        /// positive item maximum, else 999999. For a bundle, the minimum is the first payment's and
        /// the maximum is the sum of each payment's maximum. Example: maxima 500 and unset give
        /// 1000499. Any other type throws.
        /// </summary>
        private void MakeLimitAmount(IPayment anyPayment)
        {
            if (anyPayment is PaymentReduced payment)
            {   
                _maxAllowedAmount = 999999;
                _minAllowedAmount = 0;
                
                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);


                if(payment.DisplayData != null && payment.DisplayData.ContainsKey("MinPayAmount") && !string.IsNullOrEmpty(payment.DisplayData["MinPayAmount"]))
                {
                    _minAllowedAmount = decimal.Parse(payment.DisplayData["MinPayAmount"], ApplicationConfig.Instance.Culture);
                }
                else
                    _minAllowedAmount = item.MinAmount;

                if (payment.DisplayData != null && payment.DisplayData.ContainsKey("MaxPayAmount") && !string.IsNullOrEmpty(payment.DisplayData["MaxPayAmount"]))
                {
                    _maxAllowedAmount = decimal.Parse(payment.DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                }
                else if (item.MaxAmount > 0)
                {
                    _maxAllowedAmount = item.MaxAmount;
                }
            }
            else if (anyPayment is PaymentsBundle bundle)
            {
                _maxAllowedAmount = 999999;
                _minAllowedAmount = 0;

                for (ushort i = 0; i < bundle.Payments.Length; i++)
                {
                    Item item = ApplicationConfig.Instance.Dictionaries.GetItem(bundle.Payments[i].ItemId);

                    if (i == 0)
                    {
                        if (bundle.Payments[i].DisplayData != null && bundle.Payments[i].DisplayData.ContainsKey("MinPayAmount") && !string.IsNullOrEmpty(bundle.Payments[i].DisplayData["MinPayAmount"]))
                        {
                            _minAllowedAmount = decimal.Parse(bundle.Payments[i].DisplayData["MinPayAmount"], ApplicationConfig.Instance.Culture);
                        }
                        else
                            _minAllowedAmount = item.MinAmount;
                    }

                    decimal maxPayAmount = new decimal(999999);

                    if (bundle.Payments[i].DisplayData != null && bundle.Payments[i].DisplayData.ContainsKey("MaxPayAmount") && !string.IsNullOrEmpty(bundle.Payments[i].DisplayData["MaxPayAmount"]))
                    {
                        maxPayAmount = decimal.Parse(bundle.Payments[i].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                    }
                    else if (item.MaxAmount > 0)
                        maxPayAmount = item.MaxAmount;

                    if (i == 0)
                        _maxAllowedAmount = maxPayAmount;
                    else
                        _maxAllowedAmount += maxPayAmount;
                }
            }
            else throw new InvalidOperationException("Необрабатываемый тип платежа");
        }

        /// <summary>
        /// Restores the normal Back captions and ends one-payment mode.
        /// </summary>
        private void AddSecondaryTextToButtonBack()
        {
            _buttonToBack.SetText("~ВИХІД");
            _buttonToBack.SetSecondaryText("~Скинути платежі");
            _toAddmoneyForOrdinaryPayment = false;
        }

        /// <summary>
        /// Runs when the screen is left. It closes the calculator and any dialog, ends one-payment
        /// mode, and refreshes the selected count. The QR image is kept only for bill stacking and
        /// card writing. It also resets the keyboard and drops the language handler.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            _calculator.Reset();

            if (_toAddmoneyForOrdinaryPayment)
                AddSecondaryTextToButtonBack();

            _calculator.Actived = false;

            if (_attachments != null)
                CloseAttachments();

            if (_listBox.Items.Count == 0)
            {
                _activePanel = null;
                CountPaymentsInBasket = 0;
            }


            CalculateCountPayments();

            if (nextPage != InterfacePage.WaitForBillStacking && nextPage != InterfacePage.CardForWriting)
                SharedElements.DeleteQrCodeImage();

            GlobalInputWithDisplay.Reset();
            ControlUtils.OnChangeLanguage -= Control_OnChangeLanguage;
        }

        /// <summary>
        /// Gives input to one layer per frame, in this order: extended details, the limitation box,
        /// the copy pad, the calculator, the attachment dialog, then the keyboard or the basket
        /// controls. Nothing is handled while input is blocked or the preloader is visible.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (_blockingTemporary || Preloader.Instance.Visibled)
                return;

            if (ExtendedPaymentDetails.Instance.Visibled)
            {
                ExtendedPaymentDetails.Instance.ClickInControl();
            }
            else if (Payment.UI.Panels.MbAboutBasketLimitation.Instance.Visibled)
                Payment.UI.Panels.MbAboutBasketLimitation.Instance.ClickInControl();
            else if (_countPadCopy.Visibled)
            {
                _countPadCopy.ClickInControl();
            }
            else if (_calculator.Actived)
                _calculator.ClickInControl();
            else if (_attachments != null && _attachments.Enabled)
                _attachments.ClickInControl();
            else
            {   
                // если открыта клавиатура - кнопки кошелька не отвечают 
                if (!GlobalInputWithDisplay.Update())
                {
                    for (int i = 0; i < _controls.Count; i++)
                    {
                        _controls[i].ClickInControl();
                    }
                }
            }
        }

        /// <summary>
        /// Paints the basket and then the overlays. A held-back list clear runs first so removed
        /// panels are never painted. The search action and the queued payment additions run during
        /// the pass. The limitation box is painted last, on top.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            _delegateClearPanels?.Invoke();

            _delegateClearPanels = null;

            _plateTitle.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);
            _labelTitle.Draw(GraphicInstance.SpriteBatch);

            try
            {
                for (int i = 0; i < _controls.Count; i++)
                {
                    _controls[i].Draw(GraphicInstance.SpriteBatch);
                }
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }

            Primitives2D.DrawLine(GraphicInstance.SpriteBatch, (int)_vectorsFirstLine[1].X, (int)_vectorsFirstLine[1].Y,
                                  (int)_vectorsFirstLine[0].X, (int)_vectorsFirstLine[0].Y, Color.White, 1.5f);
            Primitives2D.DrawLine(GraphicInstance.SpriteBatch, (int)_vectorsSecondLine[1].X, (int)_vectorsSecondLine[1].Y,
                                  (int)_vectorsSecondLine[0].X, (int)_vectorsSecondLine[0].Y, Color.White, 1.5f);

            // The check-all button is drawn here only with more than one selected panel; Update
            // still polls it through _controls.
            if (CountPaymentsInBasket > 1)
                _buttonCheckAllPayments.Draw(GraphicInstance.SpriteBatch);

            if (_calculator.Actived)
            {
                ControlUtils.DrawDisabledBG();
                _calculator.Draw(GraphicInstance.SpriteBatch);
            }
            else if (_attachments != null && _attachments.Enabled)
                _attachments.Draw(GraphicInstance.SpriteBatch);

            _action?.Invoke();

            _action = null;
            _countPadCopy.Draw(GraphicInstance.SpriteBatch);

            ExtendedPaymentDetails.Instance.Draw(GraphicInstance.SpriteBatch);

            _delegateAddPayments?.Invoke();

            _delegateAddPayments = null;

            Payment.UI.Panels.MbAboutBasketLimitation.Instance.Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Applies one calculator key to an amount text. "redraw" and "del" leave it unchanged, and
        /// "reset" empties it. A space is added only after some text. A "." is added only once and
        /// never first. A digit is refused after ".0" for "0", after two decimals, or when the
        /// calculator's total text is longer than 8 characters. Example: "12.3"+"4" gives "12.34";
        /// "12.34"+"5" stays "12.34".
        /// </summary>
        private string ChangeText(string text, string symbol)
        {
            switch (symbol)
            {
                case "redraw":
                    break;

                case "reset":
                    text = "";
                    break;

                case "del":
                    break;

                case " ":
                    if (text.Length > 0)
                        text += symbol;
                    break;

                case ".":
                    bool flag0 = text.Length > 0 ?  ! text.Contains('.') : false;

                    if(flag0)
                        text += ".";
                    break;

                default:

                    bool flag2 = text.EndsWith(".0") && symbol == "0";

                    if (flag2) 
                        break;

                    if (text.Contains(".") && (( text.Length - text.LastIndexOf('.')) > 2) )
                        break;

                    if(_calculator.TotalAmount.Length <= 8)
                        text += symbol;
                    break;
            }

            return text;
        }

        /// <summary>
        /// Empties the basket list and counters. On the statement printing page the clear is held
        /// back until the next Draw or Initialize, so the panels stay until then. Highlights on
        /// panels still in the list are stopped.
        /// </summary>
        internal void ClearPanels()
        {
            _attachments = null;
            CountPaymentsInBasket = 0;

            if(Entities.InterfaceSettings.CurentPage == InterfacePage.PrintPaymentStatement)
                _delegateClearPanels = _listBox.Clear;
            else
                _listBox.Clear();

            _activePanel = null;

            var panels = _listBox.Items.Where(x => x is PaymentPanel).ToArray();
            var changings = new List<string>(panels.Length);

            foreach (var control in panels)
            {
                (control as PaymentPanel).StopHighLight();
            }
        }

        /// <summary>
        /// Counts selected payment panels. RecalcTotal and SumPayment read this count for the
        /// basket discount, and Draw reads it for the check-all button.
        /// </summary>
        private void CalculateCountPayments()
        {
            CountPaymentsInBasket = 0;
            for (int i = 0; i < _listBox.Items.Count; i++)
            {
                if (_listBox.Items[i] is PaymentPanel && (_listBox.Items[i] as PaymentPanel).Selected)
                    CountPaymentsInBasket++;
            }
        }

        public int CountPaymentsInBasket { get; private set; }

        /// <summary>
        /// Opens the search keyboard. Typing goes to the text handler and closing goes to the close
        /// handler, and the list scrolls to the top.
        /// </summary>
        private void OnSearch(Control obj)
        {
            GlobalInputWithDisplay.ActivateFullKeyboard(SearchSubmit, string.Empty, null, "~Номер платежу", InputType.Requisites, TypingStyles.Classic, InputLang.Rus);
            GlobalInputWithDisplay.AdditionalControls.Clear();
            GlobalInputWithDisplay.OnTextChanged += KeyboardWithDisplay_OnTextChanged;
            GlobalInputWithDisplay.OnClosed += KeyboardWithDisplay_OnClosed;
            _listBox.MoveThumb(0);
        }

        /// <summary>
        /// True when a panel has the same item id and its requisites joined with ";" equal the
        /// given string. That panel's payment is returned as a full Payment in the basket context.
        /// An exception gives false.
        /// </summary>
        public bool DoesExistFamiliarPayment(long itemId, string requisites, out Entities.Payment payment)
        {
            payment = null;

            try
            {
                var control = _listBox.Items.FirstOrDefault(x => x is PaymentPanel && ((PaymentPanel)x).ItemId == itemId && ((PaymentPanel)x).Requisites != null &&
                                                                                     string.Join(";", ((PaymentPanel)x).Requisites) == requisites);
                if (control != null)
                {
                    IPayment pay = ((PaymentPanel) control).Tag as IPayment;

                    if (pay is PaymentReduced payRed)
                        payment = payRed.ConvertToPayment(PaymentLogicBasket.GetBasket());
                    else if (pay is PaymentsBundle payBund)
                        payment = payBund.ConvertToPayment(PaymentLogicBasket.GetBasket());
                }
            }
            catch (Exception)
            {
                return false;
            }

            return payment != null;
        }

        /// <summary>
        /// Counts selected payment panels without changing CountPaymentsInBasket.
        /// </summary>
        private int CountSelected()
        {
            var ff = _listBox.Items.Count<Control>(arg =>
            {
                var tt = (arg as PaymentPanel);

                if (tt != null)
                    return tt.Selected;

                return false;
            });

            return ff;
        }
    }
}
