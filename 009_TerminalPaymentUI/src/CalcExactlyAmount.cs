/*
 * Runs a static on-screen calculator where the customer types either the cash to insert or the
 * amount to credit, and the other amount and the commission are worked out from the commission
 * logic. The static constructor builds the calculator and its close button, and wires key presses
 * to ClickCalc, the exit key to Confirm and the close button to Close. ChangeText applies each key
 * press to the edited display string, which is then recalculated within limits that
 * MakeLimitAmount sets each time ShownCalculator is set true: at once for a single payment, or on
 * a delayed background thread for a payment bundle. Confirm takes the cash display, recomputes the
 * credited amount and fee from it, and stores all three in the shared static strings that the
 * decimal properties and both SetAmount overloads also use. It then moves the flow to the next
 * payment step and raises OnCalculatorClosed, while Draw and Update act only while the calculator
 * is shown.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading;

using XNA.Controls;
using static XNA.Controls.Fonts;
using XNA.Themes;

using Terminal.Entities;
using Terminal.Engine;
using Terminal.Logic.Payments;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// All state is static, so one calculator and one set of stored amounts serve every caller.
    /// Only Reset sets the stored amount strings back to null.
    /// </summary>
    public static class CalcExactlyAmount
    {
        /// <summary>
        /// The single calculator widget. Its TotalAmount and CreditedAmount strings are the live
        /// display texts that ChangeText edits, and its SelectedDisplay decides which text a key
        /// press changes.
        /// </summary>
        private static readonly CalculatorBig _calculator;
        private static readonly Button _buttonClose;

        /// <summary>
        /// Credited-amount limits, recomputed by MakeLimitAmount on every showing. They clamp the
        /// bundle input, cap the single-payment result and fill the message Confirm shows. 999999
        /// is the default when no max is configured.
        /// </summary>
        private static decimal _maxAllowedAmount;//максимальная сумма доступная для пополнения
        /// <summary>
        /// Lower limit. Confirm refuses a credited amount below it, while the single-payment
        /// recalculation does not apply it.
        /// </summary>
        private static decimal _minAllowedAmount;//минимальная сумма доступная для пополнения

        /// <summary>
        /// The three amounts are kept as strings in ApplicationConfig's culture. They are null
        /// after Reset, and Confirm can leave the commission as an empty string.
        /// </summary>
        private static string _totalAmount;//поступившая сумма
        private static string _creditedAmount;//сумма к зачислению
        private static string _commissionAmount;//комиссия

        /// <summary>
        /// Gates Draw and Update. Close clears it directly, without going through the
        /// ShownCalculator setter.
        /// </summary>
        private static bool _shownCalc;//показывать калькулятор или нет
        /// <summary>
        /// Composite format with two slots, which Confirm fills with the rounded min and max
        /// limits.
        /// </summary>
        private static string _messageBoxText;//сообщение ошабки и сообщение информации при подходе к лимиту

        /// <summary>
        /// Only the most recent recalculation thread is kept. ClickCalc interrupts it before the
        /// next key is handled, and Confirm waits for it to end.
        /// </summary>
        private static Thread _threadUpdateCalculatorDisplays;//дополнительный поток для пересчета
        /// <summary>
        /// Marked volatile, so each read sees the latest value written by any thread. It starts as
        /// Note, which the ForPayType setter compares against.
        /// </summary>
        private static volatile PayTypeInCalc _forPayType; //для какого способа оплаты идёт расчёт

        /// <summary>
        /// Runs once before first use. The panel is positioned before the calculator is built on
        /// it, and the close button must follow the calculator because its position is taken from
        /// _calculator.Rect.
        /// </summary>
        static CalcExactlyAmount()
        {
            _forPayType = PayTypeInCalc.Note;

            SharedElements.PanelForCalc.SetPosition(30, 30);
            _calculator = new CalculatorBig(SharedElements.PanelForCalc);
            // Confirm runs when the calculator exits. ClickCalc receives each key as a unit and
            // command string.
            _calculator.OnExit += Confirm;
            _calculator.OnClick += ClickCalc;

            // The 60 by 60 button reaches 30 either side of the calculator's right edge and top
            // edge, so its centre sits on the top-right corner.
            _buttonClose = new Button(_calculator.Rect.X + _calculator.Rect.Width - 30, _calculator.Rect.Y - 30, 60, 60, "IconClose");
            _buttonClose.BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Cancel);
            _buttonClose.OnClickAsync += Close;
            _buttonClose.Unit = "CalcExactlyAmount";
            _buttonClose.Name = "Close";
        }

        /// <summary>
        /// Null reads as 0 because Convert.ToDecimal returns zero for a null string, but an empty
        /// string gets no special case here. The setter writes culture-formatted text, which
        /// ShownCalculator later copies into the calculator display.
        /// </summary>
        internal static decimal TotalAmount
        {
            get { return Convert.ToDecimal(_totalAmount, ApplicationConfig.Instance.Culture); }
            set { _totalAmount = value.ToString(ApplicationConfig.Instance.Culture); }
        }

        /// <summary>
        /// Same conversion rules as TotalAmount. After Confirm's below-minimum branch the backing
        /// string can be empty.
        /// </summary>
        internal static decimal CommissionAmount
        {
            get { return Convert.ToDecimal(_commissionAmount, ApplicationConfig.Instance.Culture); }
            set { _commissionAmount = value.ToString(ApplicationConfig.Instance.Culture); }
        }

        /// <summary>
        /// Unlike the other two properties, an empty string also reads as 0 here. This covers
        /// Confirm storing an empty credited amount when the computed one rounds to "0".
        /// </summary>
        internal static decimal CreditedAmount
        {
            get
            {
                if (String.IsNullOrEmpty(_creditedAmount))
                    return 0;
                return Convert.ToDecimal(_creditedAmount, ApplicationConfig.Instance.Culture);
            }
            set { _creditedAmount = value.ToString(ApplicationConfig.Instance.Culture); }
        }

        /// <summary>
        /// Commissions are reloaded and the total label changed only when the value crosses between
        /// Note and any other type. A change such as Pos to Emoney only stores the new value.
        /// </summary>
        internal static PayTypeInCalc ForPayType
        {
            get { return _forPayType; }
            set
            {
                // Together the two halves mean exactly one of the old and new values is Note. For
                // example, Note to Pos reloads commissions with the non-Note flag true, and Pos to
                // Note reloads them with the flag false.
                if ((_forPayType != PayTypeInCalc.Note && value == PayTypeInCalc.Note) || (_forPayType == PayTypeInCalc.Note && value != PayTypeInCalc.Note))
                {
                    //обновляем комиссии для переводов
                    CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), PaymentProvider.CurrentPayment.Commissions, PaymentProvider.CurrentPayment.AcquiringCommissions,
                        value != PayTypeInCalc.Note, PaymentProvider.Item.Id);

                    // The flag comes from the old value, because the assignment below has not run
                    // yet: Note to Pos passes false, and Pos to Note passes true.
                    _calculator.ChangeTotalLabel(_forPayType != PayTypeInCalc.Note);
                }

                _forPayType = value;
            }
        }

        /// <summary>
        /// Setting true prepares a new showing: it refreshes the limits, builds the info panels,
        /// restores any stored amounts and decides whether the total box may be edited. Setting
        /// false only clears the flag and neither deactivates nor resets the calculator.
        /// </summary>
        internal static bool ShownCalculator
        {
            get { return _shownCalc; }
            set
            {
                if (value)
                {
                    _calculator.Actived = true;

                    // The limits must be fresh before the info panel is built from them.
                    MakeLimitAmount();
                    // The message is chosen by which limits are positive. Given MakeLimitAmount's
                    // 999999 default, the max can be zero only when it comes from MaxPayAmount
                    // data, so the usual messages are the first, with min and max, and the last,
                    // which passes only the max.
                    Panel panel;
                    //формируем информационное сообщение
                    if (_minAllowedAmount > 0 && _maxAllowedAmount > 0)
                        panel = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення від {0} до {1} грн.",
                            PanelBackground.Dark, PanelIcon.Exlamation, OpenSansBold16, OpenSansBold13, 500, 0, _minAllowedAmount, _maxAllowedAmount);
                    else if (_minAllowedAmount == 0 && _maxAllowedAmount == 0)
                        panel = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення довільна",
                            PanelBackground.Dark, PanelIcon.Exlamation, OpenSansBold16, OpenSansBold13, 500, 0);
                    else if (_minAllowedAmount > 0 && _maxAllowedAmount == 0)
                        panel = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення від {0}",
                            PanelBackground.Dark, PanelIcon.Exlamation, OpenSansBold16, OpenSansBold13, 500, 0, _minAllowedAmount);
                    else
                        panel = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", "~Сума поповнення до {0}",
                            PanelBackground.Dark, PanelIcon.Exlamation, OpenSansBold16, OpenSansBold13, 500, 0, _maxAllowedAmount);

                    panel.WithShadow = true;

                    SharedElements.BuildFeeTextForPanel();

                    Panel panelFee = PanelsHelper.CreatePanel("~КОМІСІЯ", "~~feeRules", PanelBackground.Dark, PanelIcon.Percent, OpenSansBold16, OpenSansBold13, 500, 0);
                    panelFee.WithShadow = true;
                    // Both panels are handed over together. The fee panel is created after
                    // BuildFeeTextForPanel has run.
                    _calculator.SetPanels(panel, panelFee);

                    // Stored amounts are copied back only when a total exists, that is after a
                    // SetAmount call or an earlier Confirm. After Reset they are null and the
                    // displays keep their reset state.
                    if (!String.IsNullOrEmpty(_totalAmount))
                    {
                        _calculator.TotalAmount = _totalAmount;
                        _calculator.CreditedAmount = _creditedAmount;
                        _calculator.Commission = _commissionAmount;
                    }
                    // The total box is locked when the item's type list holds DisableTotalAmount.
                    _calculator.TextBoxTotalEnable = !PaymentProvider.Item.Types.Contains((short)ItemType.DisableTotalAmount);
                    // Reassigned on every showing. Confirm fills its two slots with the min and
                    // max.
                    _messageBoxText = "~Сума поповнення для даної послуги\nстановить від {0} до {1} грн.";
                }

                _shownCalc = value;
            }
        }

        /// <summary>
        /// Stores one partial payment's credited amount (pay_amount, capped as described below) and
        /// derives the cash and fee from it. Display is expected to hold pay_amount.
        /// </summary>
        internal static void SetAmount(PartialPayment payment)
        {
            // A per-cheque "MaxPayAmount" caps pay_amount. Without one, the item's MaxAmount caps
            // it when it is set. The capped value is written back into payment.Display.
            if (payment.Display != null && payment.Display.ContainsKey("MaxPayAmount") && !String.IsNullOrEmpty(payment.Display["MaxPayAmount"]))
            {
                // Both sides pass through Round first, which only strips a trailing ".0" or ".00".
                // For example, MaxPayAmount "500" against pay_amount "750.00" compares 500 < 750,
                // so pay_amount becomes "500".
                if (Decimal.Parse(Round(payment.Display["MaxPayAmount"]), ApplicationConfig.Instance.Culture) < Decimal.Parse(Round(payment.Display["pay_amount"]), ApplicationConfig.Instance.Culture))
                    payment.Display["pay_amount"] = payment.Display["MaxPayAmount"];
            }
            else if (PaymentProvider.Item.MaxAmount > 0 && Decimal.Parse(Round(payment.Display["pay_amount"]), ApplicationConfig.Instance.Culture) > PaymentProvider.Item.MaxAmount)
                payment.Display["pay_amount"] = PaymentProvider.Item.MaxAmount.ToString(ApplicationConfig.Instance.Culture);

            // For example "120.00" is stored as "120".
            _creditedAmount = Round(payment.Display["pay_amount"]);

            // The payment's own commission sets become the current ones first.
            // GetCommissionReverse then works back from the credited pay_amount: its BringedAmount
            // becomes the stored total and its CurrentAmount the commission.
            CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), payment.Commissions, payment.AcquiringCommissions, Commons.IsEmoneyFundsType, (Int32)payment.ItemId);
            Commission com = CommissionsLogic.Instance.GetCommissionReverse(decimal.Parse(payment.Display["pay_amount"], ApplicationConfig.Instance.Culture), PaymentProvider.CurrentPayment.Created.Ticks);
            _totalAmount = com.BringedAmount.ToString(ApplicationConfig.Instance.Culture);
            _commissionAmount = com.CurrentAmount.ToString(ApplicationConfig.Instance.Culture);
        }

        /// <summary>
        /// Same derivation for a credited amount given as text, using the current payment's
        /// commission sets and no capping. The stored string is rounded but the unrounded text is
        /// parsed, so "200.0" stores "200" and computes from 200.
        /// </summary>
        internal static void SetAmount(String exactlyAmount)
        {
            _creditedAmount = Round(exactlyAmount);
            Decimal amount = Convert.ToDecimal(exactlyAmount, ApplicationConfig.Instance.Culture);

            CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), PaymentProvider.CurrentPayment.Commissions, PaymentProvider.CurrentPayment.AcquiringCommissions, Commons.IsEmoneyFundsType, PaymentProvider.CurrentPayment.ItemId);
            Commission com = CommissionsLogic.Instance.GetCommissionReverse(amount, PaymentProvider.CurrentPayment.Created.Ticks);

            _totalAmount = com.BringedAmount.ToString(ApplicationConfig.Instance.Culture);
            _commissionAmount = com.CurrentAmount.ToString(ApplicationConfig.Instance.Culture);
        }

        /// <summary>
        /// Every key press arrives here with the calculator's command string.
        /// </summary>
        private static void ClickCalc(String unit, String command)
        {
            // Interrupting the pending recalculation in its wait (Thread.Abort throws on .NET) makes
            // each key restart the one-second delay, so stale results never overwrite newer input.
            if (_threadUpdateCalculatorDisplays != null && _threadUpdateCalculatorDisplays.IsAlive) _threadUpdateCalculatorDisplays.Interrupt();

            // No bundle means a single payment, recalculated synchronously. A bundle is
            // recalculated on a delayed thread.
            if (PaymentProvider.CurrentPayment.PaymentsBundle == null)
                CalculationReducedPayment(command);
            else
                CalculationBundle(command);
        }

        /// <summary>
        /// Bundle mode. The edited text goes to one display at once, "*" placeholders go into the
        /// others, and a background thread recalculates after a one-second pause. Each keypress
        /// interrupts the pending thread, so only the last input within that second is worked out.
        /// </summary>
        private static void CalculationBundle(String command)
        {
            // The thread lambdas below capture these locals. Each call gets its own set, so a
            // newly started thread never shares them with the one it replaced.
            String updatedText;
            Decimal enteredAmount;
            Decimal residue;
            Commission commission;


            // The thread accumulates these from zero on each call.
            Decimal total = 0;//total - сумма коммиссий к оплате и сумму к зачислению
            Decimal fee = 0;//итоговая коммиссия

            PaymentsBundle bundle = PaymentProvider.CurrentPayment.PaymentsBundle;

            // The case names the display that receives the derived value. With TotalAmount
            // selected, the key edits the credited text and cash is derived; with CreditedAmount
            // selected, it edits the cash text. UpdateResult takes cash, credited and fee in that
            // order.
            switch (_calculator.SelectedDisplay)
            {
                case SelectedAmount.TotalAmount:
                    #region TotalAmount

                    updatedText = ChangeText(_calculator.CreditedAmount, command);

                    // An emptied text clears all three displays and starts no thread. ClickCalc
                    // has already interrupted any pending one.
                    if (updatedText == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                        break;
                    }

                    // A text ending in a point is shown as typed and not recalculated. The next
                    // digit starts the calculation.
                    if (updatedText.EndsWith("."))
                    {
                        _calculator.UpdateResult("*", updatedText, "*", true);
                        break;
                    }
                    // Cash and fee show "*" until the delayed thread fills them.
                    _calculator.UpdateResult("*", updatedText, "*", false);
                    _threadUpdateCalculatorDisplays = new Thread(() =>
                    {
                        try
                        {
                            // This one-second pause is the debounce window. A keypress inside it
                            // interrupts this thread through ClickCalc before any work is done.
                            Thread.Sleep(1000);
                            Logs.Payments.Debug("Число credited перед парсингом {0}", updatedText);

                            if (updatedText.Length > 0)
                            {
                                // The credited amount is clamped to the max first and then to the
                                // min, so the min wins when it exceeds the max. With limits 10 and
                                // 1000, for example, 1500 becomes 1000 and 5 becomes 10.
                                enteredAmount = decimal.Parse(updatedText, ApplicationConfig.Instance.Culture);
                                //Проверка MAX суммы
                                if (enteredAmount > _maxAllowedAmount)
                                    enteredAmount = _maxAllowedAmount;

                                //Проверка MIN суммы
                                if (enteredAmount < _minAllowedAmount)
                                    enteredAmount = _minAllowedAmount;
                            }
                            else
                                enteredAmount = _minAllowedAmount;

                            // The residue is the typed credited amount minus the sum of
                            // recommended amounts; Take(Length) covers the whole array. For
                            // example, recommended 100 and 50 with 230 typed leave 80.
                            residue = enteredAmount - (from x in bundle.Payments.Take(bundle.Payments.Length) select x.RecomendedAmount).Sum();

                            // On an exact match each payment gets its recommended amount, and cash
                            // and fee are summed from each one's reverse commission.
                            if (residue == 0)
                            {
                                //раскладываем комиссии
                                for (int i = 0; i < bundle.Payments.Length; i++)
                                {
                                    commission = CommissionsLogic.Instance.GetCommissionReverse(bundle.Payments[i].RecomendedAmount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                    bundle.Payments[i].DesiredAmount = bundle.Payments[i].RecomendedAmount;

                                    total += commission.BringedAmount;
                                    fee += commission.CurrentAmount;
                                }
                            }
                            else if (residue > 0)
                            {
                                // Surplus goes to the last payment first, up to its max, and
                                // whatever does not fit moves one payment back. For example, with
                                // recommended 100 and 50, residue 80 and a last max of 100, the
                                // last gets 100 and the residue drops to 30. The first then gets
                                // 130 and the residue is 0.
                                int max = bundle.Payments.Length - 1;
                                while (max >= 0)
                                {
                                    if (residue < 0)
                                    {
                                        ClientMQ.Instance.Send(EventCreator.Application, EventType.Error, "Комісії розраховані за внесеною сумою і сумою до зарахування - відрізняються");
                                        _calculator.Reset();
                                        _calculator.Actived = false;
                                    }
                                    // Once the surplus is used up, the remaining earlier payments
                                    // get their recommended amounts.
                                    if (residue == 0)
                                    {
                                        commission = CommissionsLogic.Instance.GetCommissionReverse(bundle.Payments[max].RecomendedAmount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                        bundle.Payments[max].DesiredAmount = bundle.Payments[max].RecomendedAmount;
                                        total += commission.BringedAmount;
                                        fee += commission.CurrentAmount;
                                    }
                                    else
                                    {
                                        // The payment's max comes from its MaxPayAmount data, else
                                        // from the item's positive MaxAmount, else 999999.
                                        // MakeLimitAmount uses the same rule.
                                        Item item = ApplicationConfig.Instance.Dictionaries.GetItem(bundle.Payments[max].ItemId);
                                        Decimal currentMax = new Decimal(999999);
                                        if (bundle.Payments[max].DisplayData != null && bundle.Payments[max].DisplayData.ContainsKey("MaxPayAmount") && !String.IsNullOrEmpty(bundle.Payments[max].DisplayData["MaxPayAmount"]))
                                            currentMax = decimal.Parse(bundle.Payments[max].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                                        else if (item.MaxAmount > 0)
                                            currentMax = item.MaxAmount;
                                        Decimal desired;
                                        // If adding the whole residue would pass the max, the
                                        // payment is set to its max. Only the part it absorbed,
                                        // max minus recommended, is taken off the residue.
                                        if (residue + bundle.Payments[max].RecomendedAmount > currentMax)
                                        {
                                            residue = residue - (currentMax - bundle.Payments[max].RecomendedAmount);
                                            desired = currentMax;
                                        }
                                        else
                                        {
                                            desired = bundle.Payments[max].RecomendedAmount + residue;
                                            residue = 0;
                                        }

                                        commission = CommissionsLogic.Instance.GetCommissionReverse(desired, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);

                                        bundle.Payments[max].DesiredAmount = desired;
                                        total += commission.BringedAmount;
                                        fee += commission.CurrentAmount;
                                    }

                                    max--;
                                }
                            }
                            else
                            {
                                residue = enteredAmount;
                                for (int i = 0; i < bundle.Payments.Length; i++)
                                {
                                    if (residue > 0)
                                    {
                                        Decimal desired;
                                        if (bundle.Payments[i].RecomendedAmount < residue)
                                        {
                                            desired = bundle.Payments[i].RecomendedAmount;
                                            residue -= desired;
                                        }
                                        else
                                        {
                                            desired = residue;
                                            residue = 0;
                                        }

                                        commission = CommissionsLogic.Instance.GetCommissionReverse(desired, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                        bundle.Payments[i].DesiredAmount = desired;
                                        total += commission.BringedAmount;
                                        fee += commission.CurrentAmount;
                                    }
                                    else
                                        bundle.Payments[i].DesiredAmount = 0;

                                }
                            }
                            // The displays get the summed cash, the clamped credited amount and
                            // the summed fee, replacing the "*" placeholders.
                            _calculator.UpdateResult(total.ToString(ApplicationConfig.Instance.Culture), enteredAmount.ToString(ApplicationConfig.Instance.Culture), fee.ToString(ApplicationConfig.Instance.Culture), false);
                        }
                        catch (ThreadInterruptedException)
                        {
                        }
                        catch (Exception ex)
                        {
                            // Other failures, such as a parse error, are only logged. The displays
                            // then keep their "*" placeholders, which Confirm cannot parse.
                            Logs.AppError.Warning(ex.ToString());
                        }
                    }) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_139" };
                    // A background thread, so it does not keep the process alive. Its name extends
                    // the calling thread's name.
                    _threadUpdateCalculatorDisplays.Start();
                    #endregion
                    break;

                // Here the key edits the cash text, and the credited amount and fee are derived.
                case SelectedAmount.CreditedAmount:
                    #region CreditedAmount

                    updatedText = ChangeText(_calculator.TotalAmount, command);

                    if (updatedText == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                    }
                    else
                        if (updatedText.EndsWith("."))
                        _calculator.UpdateResult(updatedText, "*", "*", true);
                    else
                    {
                        // The credited and fee displays show "*" until the delayed thread fills
                        // them.
                        _calculator.UpdateResult(updatedText, "*", "*", false);
                        _threadUpdateCalculatorDisplays = new Thread(() =>
                        {
                            try
                            {
                                // Same one-second debounce window as the credited-input path.
                                Thread.Sleep(1000);
                                Logs.Payments.Debug("Число total перед парсингом {0}", updatedText);
                                if (updatedText.Length > 0)
                                {
                                    enteredAmount = decimal.Parse(updatedText, ApplicationConfig.Instance.Culture);//сумма введенная для зачисления
                                    // The limits for cash are worked out per payment as the cash
                                    // needed for its min and its max, then summed. A payment with
                                    // no positive min counts as 0 and one with no positive max as
                                    // 999999 in that sum.
                                    decimal totalMax = 0;
                                    decimal totalMin = 0;
                                    // arrayT[i] is the cash needed for payment i's recommended
                                    // amount, taken from its reverse commission.
                                    decimal[] arrayT = new decimal[bundle.Payments.Length];
                                    for (int i = 0; i < bundle.Payments.Length; i++)
                                    {
                                        decimal min = 0, max = new decimal(999999);
                                        //заносим все минимальные и максимальные суммы доступные для каждой услуги
                                        Item itemForLimit = ApplicationConfig.Instance.Dictionaries.GetItem(bundle.Payments[i].ItemId);
                                        if (bundle.Payments[i].DisplayData != null && bundle.Payments[i].DisplayData.ContainsKey("MinPayAmount") && !String.IsNullOrEmpty(bundle.Payments[i].DisplayData["MinPayAmount"]))
                                            min = decimal.Parse(bundle.Payments[i].DisplayData["MinPayAmount"], ApplicationConfig.Instance.Culture);
                                        else if (itemForLimit.MinAmount > 0)
                                            min = itemForLimit.MinAmount;
                                        if (bundle.Payments[i].DisplayData != null && bundle.Payments[i].DisplayData.ContainsKey("MaxPayAmount") && !String.IsNullOrEmpty(bundle.Payments[i].DisplayData["MaxPayAmount"]))
                                            max = decimal.Parse(bundle.Payments[i].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                                        else if (itemForLimit.MaxAmount > 0)
                                            max = itemForLimit.MaxAmount;
                                        // Each limit is turned into cash through the reverse
                                        // commission before summing, so the clamp below compares
                                        // cash with cash.
                                        commission = CommissionsLogic.Instance.GetCommissionReverse(min, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                        totalMin += commission.BringedAmount;
                                        commission = CommissionsLogic.Instance.GetCommissionReverse(max, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                        totalMax += commission.BringedAmount;

                                        commission = CommissionsLogic.Instance.GetCommissionReverse(bundle.Payments[i].RecomendedAmount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                        arrayT[i] = commission.BringedAmount;
                                    }
                                    //Проверка MAX суммы 
                                    if (enteredAmount > totalMax)
                                        enteredAmount = totalMax;

                                    //Проверка MIN суммы 
                                    if (enteredAmount < totalMin)
                                        enteredAmount = totalMin;

                                    //остаток - остаток от ввода - сумма доступная для последующих переводов
                                    residue = enteredAmount - (from x in arrayT select x).Sum();
                                    fee = 0;
                                    // When the cash exactly covers every recommended amount, each
                                    // payment gets its recommended amount and the fee is the
                                    // remainder. For example, cash 210 against recommended 100 and
                                    // 100 gives a fee of 10.
                                    if (residue == 0)
                                    {
                                        //раскладываем комиссии
                                        for (int i = 0; i < bundle.Payments.Length; i++)
                                        {
                                            bundle.Payments[i].DesiredAmount = bundle.Payments[i].RecomendedAmount;
                                        }
                                        //общая комиссия равна общая сумма - сумма заложенная в переводы
                                        fee = enteredAmount - (from x in bundle.Payments.Take(bundle.Payments.Length) select x.RecomendedAmount).Sum();
                                    }
                                    else if (residue > 0)
                                    {
                                        // The surplus cash is spread from the last payment
                                        // backwards. The forward commission turns the cash into a
                                        // credited amount. If that exceeds the payment's max, the
                                        // payment is capped and the cash spent on it beyond its
                                        // recommended cost is deducted from the residue.
                                        int max1 = bundle.Payments.Length - 1;//счетчик - длинна массива переводов
                                        while (max1 >= 0)
                                        {
                                            if (residue < 0)
                                            {
                                                ClientMQ.Instance.Send(EventCreator.Application, EventType.Error, "Комісії розраховані за внесеною сумою і сумою до зарахування - відрізняються");
                                                _calculator.Reset();
                                                _calculator.Actived = false;
                                            }
                                            // After the surplus is spent, earlier payments get
                                            // their recommended amounts and only their fees are
                                            // added.
                                            if (residue == 0)
                                            {
                                                commission = CommissionsLogic.Instance.GetCommissionReverse(bundle.Payments[max1].RecomendedAmount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                                bundle.Payments[max1].DesiredAmount = bundle.Payments[max1].RecomendedAmount;
                                                fee += commission.CurrentAmount;
                                            }
                                            else
                                            {
                                                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(bundle.Payments[max1].ItemId);
                                                Decimal currentMax = new Decimal(999999);
                                                if (bundle.Payments[max1].DisplayData != null && bundle.Payments[max1].DisplayData.ContainsKey("MaxPayAmount") && !String.IsNullOrEmpty(bundle.Payments[max1].DisplayData["MaxPayAmount"]))
                                                    currentMax = decimal.Parse(bundle.Payments[max1].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                                                else if (item.MaxAmount > 0)
                                                    currentMax = item.MaxAmount;
                                                Decimal desired;//заносится сумма в комиссию
                                                // The forward commission on this payment's
                                                // recommended cash plus the residue gives the
                                                // credited amount (CurrentEnrolment) that this cash
                                                // would buy.
                                                commission = CommissionsLogic.Instance.GetCommission(residue + arrayT[max1], PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                                // Take arrayT 105, residue 50 and a max of 120. If
                                                // 155 cash would credit more than 120, the payment
                                                // is set to 120 and the residue loses the cash
                                                // needed for 120 minus 105. Otherwise the payment
                                                // takes the credited result and the residue is
                                                // spent.
                                                if (commission.CurrentEnrolment > currentMax)
                                                {
                                                    commission = CommissionsLogic.Instance.GetCommissionReverse(currentMax, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                                    desired = currentMax;
                                                    residue -= commission.BringedAmount - arrayT[max1];
                                                }
                                                else
                                                {
                                                    residue = 0;
                                                    desired = commission.CurrentEnrolment;
                                                }

                                                bundle.Payments[max1].DesiredAmount = desired;
                                                fee += commission.CurrentAmount;

                                                total += commission.BringedAmount;
                                            }
                                            max1--;
                                        }
                                    }

                                    else
                                    {
                                        // Cash below the cost of the recommended amounts is filled
                                        // in order. A payment whose cost is below the cash left
                                        // gets its recommended amount; the first that does not
                                        // gets the credited value of the leftover cash; later ones
                                        // get 0. For example, costs 105 and 52.5 with cash 120
                                        // leave 15 after the first, and the second gets what 15
                                        // cash credits.
                                        residue = enteredAmount;
                                        for (int i = 0; i < bundle.Payments.Length; i++)
                                        {
                                            if (residue == 0) { bundle.Payments[i].DesiredAmount = 0; }
                                            else
                                            {
                                                commission = CommissionsLogic.Instance.GetCommissionReverse(bundle.Payments[i].RecomendedAmount, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                                if (commission.BringedAmount < residue)
                                                {
                                                    bundle.Payments[i].DesiredAmount = bundle.Payments[i].RecomendedAmount;
                                                    residue -= commission.BringedAmount;
                                                }
                                                else
                                                {
                                                    commission = CommissionsLogic.Instance.GetCommission(residue, PaymentLogicBasket.GetBasket().CreatedDT.TimeOfDay.Ticks);
                                                    bundle.Payments[i].DesiredAmount = commission.CurrentEnrolment;
                                                    residue = 0;
                                                }
                                                // The fee comes from the last commission computed
                                                // for this payment: the reverse one for a full
                                                // payment, the forward one for the partial payment.
                                                fee += commission.CurrentAmount;
                                            }
                                        }
                                    }
                                    // Cash is clamped to the bundle limits. The clamped value goes
                                    // to the cash display, and that value less the fee to the credited display.
                                    _calculator.UpdateResult(enteredAmount.ToString(ApplicationConfig.Instance.Culture), (enteredAmount - fee).ToString(ApplicationConfig.Instance.Culture), fee.ToString(ApplicationConfig.Instance.Culture), false);
                                }
                            }
                            catch (ThreadInterruptedException)
                            {
                            }
                            catch (Exception ex)
                            {
                                // Failures are only logged, and the "*" placeholders stay.
                                Logs.AppError.Warning(ex.ToString());
                            }
                        }) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_140" };
                        // Started only for a complete cash text. The empty and trailing-point
                        // cases above start no thread.
                        _threadUpdateCalculatorDisplays.Start();
                    }
                    break;
                    #endregion
            }
        }

        /// <summary>
        /// Single-payment recalculation, run synchronously on each key. It caps the credited amount
        /// at the max limit but applies no minimum, which only Confirm checks.
        /// </summary>
        private static void CalculationReducedPayment(String command)
        {
            String updatedText;
            Decimal amound;
            Commission commission;

            switch (_calculator.SelectedDisplay)
            {
                case SelectedAmount.TotalAmount:
                    #region TotalAmount

                    // With TotalAmount selected, the key edits the credited text and the cash is
                    // derived.
                    updatedText = ChangeText(_calculator.CreditedAmount, command);

                    if (updatedText == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                        break;
                    }

                    if (updatedText.EndsWith("."))
                    {
                        _calculator.UpdateResult("*", updatedText, "*", true);
                        break;
                    }

                    Logs.Payments.Debug("Число credited перед парсингом {0}", updatedText);
                    amound = updatedText.Length > 0 ? decimal.Parse(updatedText, ApplicationConfig.Instance.Culture) : 0;

                    // The reverse commission turns the typed credited amount into cash and fee. If
                    // the credited result exceeds the max, everything is recomputed from the max:
                    // with a max of 1000, typing 1200 shows the cash, credited amount and fee for
                    // 1000.
                    commission = CommissionsLogic.Instance.GetCommissionReverse(amound, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);
                    if (commission.CurrentEnrolment > _maxAllowedAmount)
                        commission = CommissionsLogic.Instance.GetCommissionReverse(_maxAllowedAmount, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);

                    // Display order is cash, credited, fee.
                    _calculator.UpdateResult(commission.BringedAmount.ToString(ApplicationConfig.Instance.Culture), commission.CurrentEnrolment.ToString(ApplicationConfig.Instance.Culture), commission.CurrentAmount.ToString(ApplicationConfig.Instance.Culture), false);

                    #endregion
                    break;

                case SelectedAmount.CreditedAmount:
                    #region CreditedAmount

                    // With CreditedAmount selected, the key edits the cash text and the credited
                    // amount is derived.
                    updatedText = ChangeText(_calculator.TotalAmount, command);

                    if (updatedText == "")
                    {
                        _calculator.UpdateResult("", "", "", false);
                    }
                    else
                        if (updatedText.EndsWith("."))
                    {
                        _calculator.UpdateResult(updatedText, "*", "*", true);
                    }
                    else
                    {
                        Logs.Payments.Debug("Число total перед парсингом {0}", updatedText);
                        amound = updatedText.Length > 0 ? decimal.Parse(updatedText, ApplicationConfig.Instance.Culture) : 0;

                        // The forward commission turns the typed cash into the credited amount and
                        // fee.
                        commission = CommissionsLogic.Instance.GetCommission(amound, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);

                        // Cash that would credit more than the max is replaced by the cash needed
                        // for the max, so the cash display is rewritten. Otherwise the cash shown
                        // is the parsed number, so "05" shows as "5".
                        if (commission.CurrentEnrolment > _maxAllowedAmount)
                        {
                            commission = CommissionsLogic.Instance.GetCommissionReverse(_maxAllowedAmount, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);
                            _calculator.UpdateResult(commission.BringedAmount.ToString(ApplicationConfig.Instance.Culture), commission.CurrentEnrolment.ToString(ApplicationConfig.Instance.Culture), commission.CurrentAmount.ToString(ApplicationConfig.Instance.Culture), false);
                        }
                        else
                            _calculator.UpdateResult(amound.ToString(ApplicationConfig.Instance.Culture), commission.CurrentEnrolment.ToString(ApplicationConfig.Instance.Culture), commission.CurrentAmount.ToString(ApplicationConfig.Instance.Culture), false);
                    }
                    #endregion
                    break;
            }
        }


        /// <summary>
        /// Handles the close button, and a Confirm with no cash entered. It resets and hides the
        /// calculator; then, only on the Payment and PartialPayment pages, it restores the pay type
        /// and commissions and moves on. The stored amount strings are left as they are.
        /// </summary>
        private static void Close(Control control)
        {
            _calculator.Reset();
            _shownCalc = false;
            if (InterfaceSettings.CurentPage == InterfacePage.Payment || InterfaceSettings.CurentPage == InterfacePage.PartialPayment)
            {
                // With a funds type set, e-money funds or a non-Note pay type return to Note with
                // the commission sets cleared and go to the payment-method page; any other case
                // may start the validator. Without a funds type, a non-Note pay type with a
                // non-empty cash display goes to the partial-payment page with non-Note
                // commissions, and anything else falls back to Note commissions and may start the
                // validator.
                if (!String.IsNullOrEmpty(Commons.FundsType))
                {
                    if (Commons.IsEmoneyFundsType || _forPayType != PayTypeInCalc.Note)
                    {
                        _forPayType = PayTypeInCalc.Note;

                        // This branch passes null commission sets and a false flag, while the
                        // other branches pass the current payment's sets.
                        Terminal.Entities.CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), null, null, false, PaymentProvider.Item.Id);
                        SharedElements.ResetFeeText();
                        InterfaceSettings.SetCurentPage(InterfacePage.PaymentMethodChange, null);
                    }
                    else
                        if (!Commons.IsMoveBanknote && Commons.FundsType != "pos" &&
                           PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.noncash &&
                          (!(PaymentProvider.CurrentPayment.NeedAuth && PaymentProvider.CurrentPayment.NonAuthLimit <= 0) || PaymentProvider.CurrentPayment.ConfirmCode != null))

                        Equipment.Instance.StartValidator();
                }
                else
                if (_forPayType != PayTypeInCalc.Note && !String.IsNullOrEmpty(_calculator.TotalAmount))
                {
                    //обновляем комиссии для переводов
                    Terminal.Entities.CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), PaymentProvider.CurrentPayment.Commissions, PaymentProvider.CurrentPayment.AcquiringCommissions, true, PaymentProvider.Item.Id);
                    SharedElements.ResetFeeText();

                    InterfaceSettings.SetCurentPage(InterfacePage.PartialPayment, null);
                }
                else

                {
                    _forPayType = PayTypeInCalc.Note;
                    Terminal.Entities.CommissionsLogic.Instance.SetActualCommissions(PaymentLogic.GetPaymentType(), PaymentProvider.CurrentPayment.Commissions, PaymentProvider.CurrentPayment.AcquiringCommissions, false, PaymentProvider.Item.Id);
                    SharedElements.ResetFeeText();

                    // The validator starts only when banknote moving is off, the funds type is not
                    // "pos" and the available pay method is not noncash. In addition, either the
                    // payment must not be one that needs auth with a non-positive non-auth limit,
                    // or it must have a confirm code.
                    if (!Commons.IsMoveBanknote && Commons.FundsType != "pos" &&
                    PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.noncash &&
                   (!(PaymentProvider.CurrentPayment.NeedAuth && PaymentProvider.CurrentPayment.NonAuthLimit <= 0) || PaymentProvider.CurrentPayment.ConfirmCode != null))

                        Equipment.Instance.StartValidator();
                }


                // The half-second pause runs on the calling thread after the page or validator
                // decision, and only on these two pages.
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Runs when the calculator exits. It waits for a pending recalculation, checks the
        /// displays, stores the amounts and routes to the next step. Only on success does it reset
        /// and hide the calculator and raise OnCalculatorClosed.
        /// </summary>
        private static void Confirm()
        {
            //во время выполнения потока где-то возникала ошибка.
            if (_threadUpdateCalculatorDisplays != null && _threadUpdateCalculatorDisplays.IsAlive)
            {
                try
                {
                    // The preloader covers the wait: the thread is polled every 200 ms until it
                    // ends, and then a further 2 s pass. The finally block closes the preloader
                    // even if the wait throws. The wait matters because the thread writes the
                    // displays read below.
                    Preloader.Instance.Show();
                    while (_threadUpdateCalculatorDisplays.IsAlive)
                    {
                        Thread.Sleep(200);
                    }
                    Thread.Sleep(2000);
                }
                finally
                {
                    Preloader.Instance.Close(false);
                }
            }

            // An empty cash display is treated as closing: Close runs, and neither Reset nor
            // OnCalculatorClosed follows.
            if (!String.IsNullOrEmpty(_calculator.TotalAmount))
            {

                // A trailing point is trimmed first and then a trailing ".0", so "12." and "12.0"
                // both become "12". A ".00" ending is left for Round below.
                if (_calculator.TotalAmount.EndsWith(".", StringComparison.Ordinal))
                    _calculator.TotalAmount = _calculator.TotalAmount.Substring(0, _calculator.TotalAmount.Length - 1);
                if (_calculator.TotalAmount.EndsWith(".0", StringComparison.Ordinal))
                    _calculator.TotalAmount = _calculator.TotalAmount.Substring(0, _calculator.TotalAmount.Length - 2);

                Logs.Payments.Debug("Число total перед парсингом {0} в CloseCalc", _calculator.TotalAmount);

                Decimal totalAmount;
                Decimal amount = 0;
                // If either display fails to parse, for example a "*" placeholder left by a failed
                // recalculation, Confirm returns and the calculator stays open. An empty credited
                // display leaves amount at 0.
                if (!Decimal.TryParse(_calculator.TotalAmount, NumberStyles.Number, ApplicationConfig.Instance.Culture, out totalAmount) ||
                    (!String.IsNullOrEmpty(_calculator.CreditedAmount) && !Decimal.TryParse(_calculator.CreditedAmount, NumberStyles.Number, ApplicationConfig.Instance.Culture, out amount)))
                    return;

                // A cash text of "0", or a credited amount below the min, shows the limits message
                // and keeps the calculator open; with min 10, a credited 8 is refused. Defaults
                // are stored only when nothing was stored before.
                if ((_calculator.TotalAmount == "0" || amount < _minAllowedAmount))
                {
                    if (String.IsNullOrEmpty(_totalAmount))
                    {
                        _totalAmount = "0";
                        _creditedAmount = "0";
                        _commissionAmount = "";
                    }
                    // "F" formats with two decimals, which Round strips when they are ".00". For
                    // example, 10 becomes "10.00" and then "10" when the current culture uses a
                    // point.
                    MessageBox.Show(SharedElements.MessageBoxTitle, _messageBoxText, MessageBoxButtons.Ok, null, 10000, Round(_minAllowedAmount.ToString("F")), Round(_maxAllowedAmount.ToString("F")));
                    return;
                }

                // The stored cash comes from the display, but the credited amount and fee are
                // recomputed from it by the forward commission instead of being read from the
                // displays.
                _totalAmount = Round(_calculator.TotalAmount);

                Commission commission = CommissionsLogic.Instance.GetCommission(totalAmount, PaymentProvider.CurrentPayment.Created.TimeOfDay.Ticks);

                String creditedAmount = Round(commission.CurrentEnrolment.ToString(ApplicationConfig.Instance.Culture));
                // A credited result of "0" is stored as empty, which CreditedAmount reads as 0.
                _creditedAmount = creditedAmount == "0" ? "" : creditedAmount;
                Logs.Payments.Debug("Число credited после расчета " + _creditedAmount + " в CloseCalc");

                _commissionAmount = Round(commission.CurrentAmount.ToString(ApplicationConfig.Instance.Culture));

                // On the calculator or partial-payment page, e-money funds or pay type go to the
                // e-money input and Pos to the POS input. Otherwise the validator may start, but
                // never from the calculator page. On any other page, the Emoney pay type goes to
                // the e-money input and everything else to the partial-payment page.
                if (InterfaceSettings.CurentPage == InterfacePage.Calculator || InterfaceSettings.CurentPage == InterfacePage.PartialPayment)
                {
                    if (Commons.FundsType == "e-money" || _forPayType == PayTypeInCalc.Emoney)
                        EnterMoneyForExactlyAmount.Instance.SwitchOnEMoney();
                    else
                    {
                        if (_forPayType == PayTypeInCalc.Pos)
                            EnterMoneyForExactlyAmount.Instance.SwitchOnPos();                            
                        else if (!Commons.IsMoveBanknote && InterfaceSettings.CurentPage != InterfacePage.Calculator && Commons.FundsType != "pos" &&
                                PaymentProvider.CurrentPayment.PayMethodAvailable != PayType.noncash &&
                               (!(PaymentProvider.CurrentPayment.NeedAuth && PaymentProvider.CurrentPayment.NonAuthLimit <= 0) || PaymentProvider.CurrentPayment.ConfirmCode != null)) Equipment.Instance.StartValidator();

                    }
                }
                else if (_forPayType == PayTypeInCalc.Emoney)
                    EnterMoneyForExactlyAmount.Instance.SwitchOnEMoney();
                else
                    InterfaceSettings.SetCurentPage(InterfacePage.PartialPayment, null);
            }
            else
            {
                Close(null);
                return;
            }

            // The calculator is reset here because setting ShownCalculator to false only clears
            // the flag.
            _calculator.Reset();
            ShownCalculator = false;
            if (OnCalculatorClosed != null) OnCalculatorClosed();


        }

        /// <summary>
        /// Strips a trailing ".0" or ".00" by looking for a literal point, so "150.00" and "150.0"
        /// give "150" while "150.50" and "150.10" are unchanged. The case-insensitive compare has
        /// no effect on digits.
        /// </summary>
        private static String Round(String original)
        {
            if (original.EndsWith(".0", StringComparison.InvariantCultureIgnoreCase))
                return original.Substring(0, original.Length - 2);
            if (original.EndsWith(".00", StringComparison.InvariantCultureIgnoreCase))
                return original.Substring(0, original.Length - 3);
            return original;
        }

        /// <summary>
        /// Raised only at the end of a Confirm that stored an amount.
        /// </summary>
        internal static event Action OnCalculatorClosed;

        /// <summary>
        /// Clears the stored amounts to null, so the decimal properties read 0 and ShownCalculator
        /// does not restore them. It also zeroes the current payment's DesiredAmount when there is
        /// a current payment. Limits and pay type are left as they are.
        /// </summary>
        internal static void Reset()
        {
            _totalAmount = null;
            _creditedAmount = null;
            _commissionAmount = null;
            _calculator.Reset();

            if (PaymentProvider.CurrentPayment != null)
                PaymentProvider.CurrentPayment.DesiredAmount = 0;
        }

        /// <summary>
        /// Sets the credited limits for the next showing. A single payment takes its min from
        /// MinPayAmount data, else the item's MinAmount whatever its value, and its max from
        /// MaxPayAmount data, else a positive item MaxAmount, else 999999. A bundle sums the same
        /// per-payment values.
        /// </summary>
        private static void MakeLimitAmount()
        {
            if (PaymentProvider.CurrentPayment.PaymentsBundle == null)
            {
                _maxAllowedAmount = new Decimal(999999);
                _minAllowedAmount = 0;
                if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MinPayAmount") && !String.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["MinPayAmount"]))
                    _minAllowedAmount = decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["MinPayAmount"], ApplicationConfig.Instance.Culture);
                else
                    _minAllowedAmount = PaymentProvider.Item.MinAmount;
                if (PaymentProvider.CurrentPayment.DisplayData != null && PaymentProvider.CurrentPayment.DisplayData.ContainsKey("MaxPayAmount") && !String.IsNullOrEmpty(PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"]))
                    _maxAllowedAmount = decimal.Parse(PaymentProvider.CurrentPayment.DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                else if (PaymentProvider.Item.MaxAmount > 0)
                    _maxAllowedAmount = PaymentProvider.Item.MaxAmount;
            }
            else
            {
                PaymentsBundle bundle = PaymentProvider.CurrentPayment.PaymentsBundle;
                _maxAllowedAmount = new Decimal(999999);
                _minAllowedAmount = 0;
                // For an empty bundle the loop does not run, so the limits stay at 0 and 999999.
                for (ushort i = 0; i < bundle.Payments.Length; i++)
                {
                    Item item = ApplicationConfig.Instance.Dictionaries.GetItem(bundle.Payments[i].ItemId);
                    Decimal min = 0;
                    if (bundle.Payments[i].DisplayData != null && bundle.Payments[i].DisplayData.ContainsKey("MinPayAmount") && !String.IsNullOrEmpty(bundle.Payments[i].DisplayData["MinPayAmount"]))
                        min = decimal.Parse(bundle.Payments[i].DisplayData["MinPayAmount"], ApplicationConfig.Instance.Culture);
                    else
                        min = item.MinAmount;
                    // The minima are added up as the maxima below, since each payment needs its
                    // own. For example, mins 10, 5, 20 give 35.
                    if (i == 0)
                        _minAllowedAmount = min;
                    else
                        _minAllowedAmount += min;

                    Decimal max = new Decimal(999999);
                    if (bundle.Payments[i].DisplayData != null && bundle.Payments[i].DisplayData.ContainsKey("MaxPayAmount") && !String.IsNullOrEmpty(bundle.Payments[i].DisplayData["MaxPayAmount"]))
                        max = decimal.Parse(bundle.Payments[i].DisplayData["MaxPayAmount"], ApplicationConfig.Instance.Culture);
                    else if (item.MaxAmount > 0)
                        max = item.MaxAmount;
                    // The first payment's max replaces the 999999 default and later ones are
                    // added. For example, a max of 500 plus an unset one gives 1000499.
                    if (i == 0)
                        _maxAllowedAmount = max;
                    else
                        _maxAllowedAmount += max;
                }
            }
        }

        /// <summary>
        /// Метод для обработки кнопок калькулятора
        /// </summary>
        private static String ChangeText(String text, String symbol)
        {
            // Applies one key to the given display text. "reset" empties it, "del" returns it
            // unchanged, and "." adds a point only to non-empty text that has none. Any other
            // symbol is appended, subject to the checks below.
            switch (symbol)
            {
                case "reset":
                    text = "";
                    break;
                case "del":
                    break;
                case ".":
                    if (text.Length > 0 && !text.Contains(".")) text += ".";
                    break;
                default:
                    // A digit is refused when it is "0" after ".0", or when the text already has
                    // two decimals. For example, "12.5" takes "3" to give "12.53", but "12.53"
                    // refuses "4" because 5 minus 2 is 3.
                    if (text.EndsWith(".0") && symbol == "0")
                    {
                    }
                    else if (text.Contains(".") && text.Length - text.LastIndexOf('.') > 2)
                    {
                    }
                    else
                    {
                        // The length limit is read from the cash display whichever text is being
                        // edited, and appending stops once that text passes 8 characters.
                        if (_calculator.TotalAmount.Length <= 8)
                            text += symbol;

                    }
                    break;
            }
            return text;
        }

        /// <summary>
        /// Draws only while shown, with the close button drawn after the calculator so it sits on
        /// top.
        /// </summary>
        internal static void Draw()
        {
            if (_shownCalc)
            {
                _calculator.Draw(GraphicInstance.SpriteBatch);
                _buttonClose.Draw(GraphicInstance.SpriteBatch);
            }
        }

        /// <summary>
        /// Clicks are polled only while shown. When hidden, neither the calculator nor the close
        /// button is checked.
        /// </summary>
        internal static void Update()
        {
            if (_shownCalc)
            {
                _calculator.ClickInControl();
                _buttonClose.ClickInControl();
            }
        }
    }
}
