/*
 * Keeps one payment basket per customer session in static state and moves it from opening, through
 * cash intake, to processing and closing. OpenBasket creates or restores the basket. AddMoneyCash
 * records each inserted note against the basket and the current money encashment. Pay spreads the
 * money over the payments and hands the basket to BillingProtocol.PayBasket. CalcResidue,
 * AppendResidue and CancelReplaceResidue turn leftover money into an extra CellCharging payment.
 * Every member shares _basket, _paymentLogic, _totalAmount and Residue, so OpenBasket or
 * ResetBasket must run before any call that reads _basket.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Processing;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;

namespace Terminal.Logic.Payments
{
    /// <summary>
    /// Every member is static, so the terminal has exactly one basket at a time, and all callers
    /// see the same fields.
    /// </summary>
    public static class PaymentLogicBasket
    {
        /// <summary>
        /// ResetBasket replaces this with a fresh instance, which also gives it the current
        /// encashment and current payment used by the basket.
        /// </summary>
        private static PaymentLogic _paymentLogic;
        /// <summary>
        /// This is null until OpenBasket or ResetBasket runs, because the static constructor never
        /// assigns it.
        /// </summary>
        private static PaymentsInBasket _basket;
        private static readonly BillingProtocol _paymentProtocolJson;
        /// <summary>
        /// Running sum of the notes inserted in this session. AddMoneyCash adds to it,
        /// OpenBasket(basket) rebuilds it from the nominals, and ResetBasket zeroes it.
        /// </summary>
        private static decimal _totalAmount;
        /// <summary>
        /// True when no basket session is open. It starts true, OpenBasket sets it false, and
        /// CloseBasket sets it true again.
        /// </summary>
        public static bool _closedSession;
        /// <summary>
        /// Money left over after every payment has taken its share. CalcResidue sets it, and
        /// CancelReplaceResidue either lowers it or zeroes it.
        /// </summary>
        public static decimal Residue { get; set; }
        public static bool IsOpenedBasket { get; private set; } //корзина открылась?
        public static bool IsBasketTransfered { get; private set; } //корзину отправили на сервер?

        /// <summary>
        /// Fixed once by the static constructor. AddMoneyCash writes the current money encashment
        /// here after every note.
        /// </summary>
        private static readonly IDataStorage<Incassation, ulong> _incassStorage;

        /// <summary>
        /// CloseBasket raises this before it marks the session closed, so handlers still see
        /// _closedSession as false.
        /// </summary>
        public static event Action BasketClosed;

        /// <summary>
        /// Starts with no open session and IsBasketTransfered true, which means there is nothing
        /// pending to send.
        /// </summary>
        static PaymentLogicBasket()
        {
            _incassStorage = TotalStorage.Instance.MoneyEncashmentData;
            IsOpenedBasket = false;
            IsBasketTransfered = true;
            _paymentLogic = new PaymentLogic();
            _totalAmount = 0;
            NeccessaryAmount = 0;
            Residue = 0;
            _closedSession = true;
            _paymentProtocolJson = new BillingProtocol();
        }

        /// <summary>
        /// Amount the customer is expected to insert. AddMoneyCash returns NeccessaryAmount minus
        /// _totalAmount as the remaining sum.
        /// </summary>
        public static decimal NeccessaryAmount { get; set; }

        /// <summary>
        /// Passes the request straight to the current PaymentLogic.CheckDetails, always with the
        /// fourth argument false, and returns its answer unchanged.
        /// </summary>
        public static CheckIdentAgregateAnswer Check(Payment payment, string[] chequeIds, Terminal.Providers.PrePaymentData[] paymentDatas = null, int recipientInfoId = 0, string fundsType = null, string payerIdent = null, string confirmCode = null, string userMail = null, string userGuid = null)
        {
            CheckIdentAgregateAnswer cp = _paymentLogic.CheckDetails(payment, chequeIds, paymentDatas, false, recipientInfoId, fundsType, payerIdent, confirmCode, userMail, userGuid);
            return cp;
        }

        /// <summary>
        /// Needs an open basket; if _basket is still null, this throws.
        /// </summary>
        public static void RejectNote()
        {
            _basket.RejectedNotes++;
        }

        /// <summary>
        /// Builds a reduced view of the current payment held by _paymentLogic.
        /// </summary>
        public static PaymentReduced LastPayment
        {
            get
            {
                // DesiredAmount is overridden only when DisplayData has a non-empty "pay_amount"
                // entry. Otherwise the plain conversion is returned.
                if (_paymentLogic.GetCurrentPayment().DisplayData != null && _paymentLogic.GetCurrentPayment().DisplayData.ContainsKey("pay_amount") && !string.IsNullOrEmpty(_paymentLogic.GetCurrentPayment().DisplayData["pay_amount"]))
                {
                    PaymentReduced paym = PaymentReduced.ConvertFromPayment(_paymentLogic.GetCurrentPayment());
                    string pAm = _paymentLogic.GetCurrentPayment().DisplayData["pay_amount"];
                    // Parsed with the configured culture. A value that does not fit that culture
                    // makes Convert.ToDecimal throw.
                    paym.DesiredAmount = Convert.ToDecimal(pAm, ApplicationConfig.Instance.Culture);
                    return paym;
                }

                return PaymentReduced.ConvertFromPayment(_paymentLogic.GetCurrentPayment());
            }
        }

        /// <summary>
        /// Reads the status of the same current payment that LastPayment converts.
        /// </summary>
        public static PaymentStatus LastPaymentStatus => _paymentLogic.GetCurrentPayment().Status;

        /// <summary>
        /// Records one inserted note and returns progress figures for the screen.
        /// beginingProgressBar is the index of the payment the screen should show as being filled.
        /// </summary>
        public static decimal[] AddMoneyCash(decimal nominal, MoneyType type, out int beginingProgressBar)
        {
            // Serialises note intake, so the basket, the stored encashment and _totalAmount change
            // together for each note.
            lock (typeof(PaymentLogicBasket))
            {
                // The basket is tied to the encashment only once. Later notes keep the first Uid
                // even if CurrentMoneyEncashment changes.
                if (_basket.EncashmentGuid == 0)
                    _basket.EncashmentGuid = _paymentLogic.CurrentMoneyEncashment.Uid;//привязываем корзину к инкассации
                _basket.PosEncashmentGuid = 0;
                _basket.Status = PaymentStatus.AcceptingMoney;
                // On the first note of a basket that has a confirm code, the shared authorization
                // time is moved into the basket and cleared, so it cannot be attached to another
                // basket.
                if (!_basket.Nominals.Any() && !string.IsNullOrEmpty(_basket.ConfirmCode))
                {
                    _basket.ConfirmCodeTime = BillingProtocol.AuthorizationTime;
                    BillingProtocol.AuthorizationTime = null;
                }
                _basket.Nominals.Add(new MoneyNominalForPay(nominal, type));
                //если корзина новая и не сохранялась, сначала надо сохранить, чтобы иметь номер группы для платежей
                if (_basket.PackageId == 0)
                {
                    // The first note creates the package id. The basket must be stored before the
                    // payments get it as their GroupId, and then the payments are stored
                    // separately.
                    _basket.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                    TotalStorage.Instance.PaymentsGroupData.Store(_basket);
                    //Устанавливаем группу всем платежам
                    for (short i = 0; i < _basket.Payments.Length; i++)
                        _basket.Payments[i].GroupId = _basket.PackageId;
                    //Сохраняем только платежи
                    TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(_basket);
                }
                else TotalStorage.Instance.PaymentsGroupData.Store(_basket, _basket.PackageId);
                // The encashment end time moves forward with every note, and the note is added
                // before the encashment is stored.
                _paymentLogic.CurrentMoneyEncashment.To = DateTime.Now;
                _paymentLogic.CurrentMoneyEncashment.AddBanknote(nominal, type);
                if (_incassStorage == null)
                    Logs.Main.Warning("_incassStorage = null!");
                _incassStorage.Store(_paymentLogic.CurrentMoneyEncashment);
                // _totalAmount already includes this note before the discount check and the amount
                // calculation below.
                _totalAmount += nominal;
                // The discount is switched on at most once per basket, and only with three or more
                // payments. Payments.Length > 2 also keeps CheckAmountForDiscount from indexing
                // past the array.
                if (_basket.Discount == 0 && ApplicationConfig.Instance.PaySettings.DiscountForBasket > 0 && _basket.Payments.Length > 2 && CheckAmountForDiscount(_basket, _totalAmount))
                {
                    _basket.Discount = ApplicationConfig.Instance.PaySettings.DiscountForBasket;
                    Logs.Payments.Info("Включили скидку {0}%", _basket.Discount);
                }
                // Defaults to the first payment when the loop reaches no underfunded payment and
                // nothing is left over.
                beginingProgressBar = 0;
                // resSum starts at the full total and is passed by ref, so each CalculateAmount
                // call takes its share and leaves the rest for the next payment.
                decimal resSum = _totalAmount, commissionSum = 0, payingSum = 0;
                for (int i = 0; i < _basket.Payments.Length; i++)
                {
                    // commissionSum adds up element 0 of each result. payingSum keeps only the
                    // value for the last payment examined.
                    decimal[] curCommission = _basket.Payments[i].CalculateAmount(ref resSum, false, _basket.Discount); //вернет пополнение и комиссию на первый платеж
                    commissionSum += curCommission[0];
                    payingSum = curCommission[0];
                    // The first payment whose element 0 falls below its DesiredAmount is where
                    // filling stops, and the progress bar starts there.
                    if (curCommission[0] < _basket.Payments[i].DesiredAmount)
                    {
                        beginingProgressBar = i;
                        break;
                    }
                }
                // Money still left after the loop points the bar at the last payment. This
                // overrides any index chosen by the break.
                if (resSum > 0)
                    beginingProgressBar = _basket.Payments.Length - 1;
                // The array holds total, summed share, total minus that sum, amount still needed,
                // and the last payment's share. With total 150, summed share 140 and
                // NeccessaryAmount 200, it is {150, 140, 10, 50, payingSum}.
                return new[] { _totalAmount, commissionSum, _totalAmount - commissionSum, NeccessaryAmount - _totalAmount, payingSum };
            }
        }

        /// <summary>
        /// Checks whether the money covers the first three payments at the discounted commission.
        /// The caller must ensure the basket has at least three payments.
        /// </summary>
        private static bool CheckAmountForDiscount(PaymentsInBasket basket, decimal totalAmount)
        {
            var discountForBasket = ApplicationConfig.Instance.PaySettings.DiscountForBasket;
            // Looks only at indexes 0 to 2; later payments never count toward the check.
            for (byte i = 0; i < 3; i++)
            {
                if (basket.Payments[i].PaymentType != PaymentType.CellCharging) //В первых трех только не отменные
                {
                    // Only part of the commission is deducted. With a 10% discount and a
                    // commission of 20, 18 is subtracted, followed by the full PayAmount.
                    totalAmount -= basket.Payments[i].CommissionAmount * (100m - discountForBasket) / 100;
                    totalAmount -= basket.Payments[i].PayAmount;//и перевод
                }
            }
            // An exact match (zero left) is enough to qualify.
            if (totalAmount >= 0)
                Logs.Payments.Info("Сумы достаточно для корзины, чтобы сделать скидку");
            return totalAmount >= 0;
        }

        /// <summary>
        /// Вносит деньги в платежи за один раз, если не спросила какая-то ошибка. и закидывает деньги в кассу POS нужного провайдера
        /// </summary>
        /// <param name="chargedAmount">сумма, которую положили в купюроприимник</param>
        /// <param name="basket">корзина</param>
        /// <param name="addToEncashment">true - не чуралась даже одного платежа, можно закидывать в кассу внесения POS</param>
        public static void AddMoney(decimal chargedAmount, PaymentsInBasket basket, bool addToEncashment)
        {
            // Stays null if the lookup below throws, and that null then blocks the money
            // distribution further down.
            PosEncashment posEncashment = null;
            // The basket is detached from any money encashment, here and again after the try
            // block.
            basket.EncashmentGuid = 0; //корзина может начать проводиться по старой инкассации
            try
            {
                // The MCC comes from the first PaymentReduced in the basket. If there is none,
                // Payments[0] is cast to PaymentsBundle and its first inner payment is used.
                IPayment pCurr = basket.Payments.FirstOrDefault(x => x is PaymentReduced);
                if (pCurr != null)
                    posEncashment = _paymentLogic.CurrentPosEncashment(ApplicationConfig.Instance.Dictionaries.GetItem((pCurr as PaymentReduced).ItemId).Mcc);
                else posEncashment = _paymentLogic.CurrentPosEncashment(ApplicationConfig.Instance.Dictionaries.GetItem((basket.Payments[0] as PaymentsBundle).Payments[0].ItemId).Mcc);
                if (addToEncashment)
                {
                    // The POS encashment counts in minor units, so 150.50 becomes 15050. The end
                    // time is refreshed and the record is saved under its own Id.
                    posEncashment.Amount += (uint)(chargedAmount * 100);
                    posEncashment.To = DateTime.Now.ToString(@"yyyy-MM-dd HH:mm:ss");
                    TotalStorage.Instance.PosEncashmentData.Store(posEncashment, posEncashment.Id);
                }
                // Set even when addToEncashment is false, so the basket always points at the POS
                // encashment found for its MCC.
                basket.PosEncashmentGuid = posEncashment.Id;
            }
            catch (Exception ex)
            {
                // Any failure in the lookup or the store is only logged. The method then goes on
                // to reset the status.
                Logs.AppError.Warning(ex.ToString());
            }
            basket.EncashmentGuid = 0;
            basket.Status = PaymentStatus.AcceptingMoney;

            if (addToEncashment)
            { //разнести деньги по платежам и потом сохранить последний платеж
                // Nothing is distributed without a POS encashment, and the basket is not marked
                // distributed.
                if (posEncashment == null)
                {
                    Logs.AppError.Warning("Не определили инкасацию для корзины платежей");
                }
                else
                {
                    // A basket that was never stored gets its package id here, so that every
                    // payment below can get it as GroupId.
                    if (basket.PackageId == 0)
                        basket.GeneratePackageId(ApplicationConfig.Instance.Point.Id);
                    decimal chAmount = chargedAmount;
                    // chAmount shrinks as each payment takes its part, and the POS encashment Id
                    // is passed to every payment.
                    for (short i = 0; i < basket.Payments.Length; i++)
                    {
                        basket.Payments[i].DistributeMoney(ref chAmount, true, posEncashment.Id);
                        basket.Payments[i].GroupId = basket.PackageId;
                    }
                    // The payments are stored first; the basket is stored afterwards with
                    // IsDistributed set.
                    TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(basket);
                    basket.IsDistributed = true;
                    TotalStorage.Instance.PaymentsGroupData.Store(basket);
                }
            }
        }

        /// <summary>
        /// Sends the current basket for processing and maps the resulting status to Success,
        /// Pending or Fail.
        /// </summary>
        public static PaymentAgregateAnswer Pay()
        {
            PaymentAgregateAnswer pay = new PaymentAgregateAnswer();
            // A basket with no cash notes, no POS entries and no EMoneyPaymentId fails at once,
            // and nothing is stored.
            if (_basket.Nominals.Count == 0 && (_basket.POS == null || _basket.POS.Count == 0) && _basket.EMoneyPaymentId == 0)
            {
                pay.Answer = PaymentAgregateAnswerType.Fail;
                return pay;
            }
            // This is the same object as _basket. Only the result of PayBasket may replace this
            // local variable, while _basket keeps the old reference.
            var basketForPayment = _basket;
            basketForPayment.Status = PaymentStatus.Processing;
            // Money is spread over the payments only once. Baskets already marked distributed by
            // AddMoney or CancelReplaceResidue's redistribution skip this step.
            if (!basketForPayment.IsDistributed)
                DistributeMoney(basketForPayment);
            basketForPayment.Status = PaymentStatus.Processing;
            TotalStorage.Instance.PaymentsGroupData.Store(basketForPayment, basketForPayment.PackageId);
            try
            {
                // An exception leaves the basket in Processing, which the switch below reports as
                // Pending.
                basketForPayment = _paymentProtocolJson.PayBasket(basketForPayment);
            }
            catch (Exception ex)
            {
                Logs.Payments.Error("Ошибка в PaymentLogicBasket.Pay {0}", ex.Message);
                basketForPayment.Status = PaymentStatus.Processing;
            }
            // Every status in the first group comes back as Pending and is stored as Processing.
            // Accepted, AcceptedForConfirmation and Paid mean Success, and any other status means
            // Fail.
            switch (basketForPayment.Status)
            {
                case PaymentStatus.ServerError:
                case PaymentStatus.Processing:
                case PaymentStatus.Fiscalization:
                case PaymentStatus.UnknownProvider:
                case PaymentStatus.Paying:
                case PaymentStatus.Timeout:
                case PaymentStatus.NoConnection: // PayBasket без ответа процессинга
                    pay.Answer = PaymentAgregateAnswerType.Pending;
                    basketForPayment.Status = PaymentStatus.Processing;
                    break;
                case PaymentStatus.Accepted:
                case PaymentStatus.AcceptedForConfirmation:
                case PaymentStatus.Paid:
                    pay.Answer = PaymentAgregateAnswerType.Success;
                    break;
                // On failure, every payment is saved as a separate Payment with status
                // ProcessingFailureSupport.
                default:
                    pay.Answer = PaymentAgregateAnswerType.Fail;
                    List<string> myCheques = new List<string>();
                    for (int i = 0; i < basketForPayment.Payments.Length; i++)
                    {
                        Payment payment;
                        if (basketForPayment.Payments[i] is PaymentReduced)
                        {
                            // Only PaymentReduced entries with zero PayAmount and zero
                            // CommissionAmount have their cheque ids collected. Bundles are never
                            // collected.
                            if (basketForPayment.Payments[i].PayAmount == 0 && basketForPayment.Payments[i].CommissionAmount == 0)
                                myCheques.Add((basketForPayment.Payments[i] as PaymentReduced).ChequeId);
                            payment = (basketForPayment.Payments[i] as PaymentReduced).ConvertToPayment(basketForPayment);
                        }
                        else payment = (basketForPayment.Payments[i] as PaymentsBundle).ConvertToPayment(basketForPayment);
                        payment.Status = PaymentStatus.ProcessingFailureSupport;
                        // Store is called with payment.Id, so a payment that already exists is
                        // written again under the same id.
                        TotalStorage.Instance.PaymentsData.Store(payment, payment.Id);   //Возможна регистрация уже сохраненных провалившихся платежей
                    }
                    // The collected ids are sent in one event joined by " | ", for example "A |
                    // B". No event is sent when none were collected.
                    if (myCheques.Count > 0)
                        ClientMQ.Instance.Send(EventCreator.User, EventType.AskForReverseCheque, string.Join(" | ", myCheques.ToArray()));
                    break;
            }
            // Set whatever the outcome, and the final status is stored after that.
            IsBasketTransfered = true;
            Logs.Main.Info("Результат проведения корзины платежей {0} равен {1}", basketForPayment.PackageId, basketForPayment.Status);
            TotalStorage.Instance.PaymentsGroupData.Store(basketForPayment, basketForPayment.PackageId);
            return pay;
        }

        /// <summary>
        /// The argument is a copy, so _totalAmount is not changed. Each payment takes its
        /// calculated share, and whatever is left becomes Residue.
        /// </summary>
        public static void CalcResidue(decimal totalAmount)
        {
            foreach (IPayment p in _basket.Payments)
                p.CalculateAmount(ref totalAmount, false, _basket.Discount);
            // Zero means the money exactly covered the payments. A positive value is what
            // AppendResidue uses as the new payment's DesiredAmount.
            Residue = totalAmount;
        }

        /// <summary>
        /// Returns the live object, so changes made by the caller affect the session basket.
        /// </summary>
        public static PaymentsInBasket GetBasket()
        {
            return _basket;
        }

        /// <summary>
        /// Spreads the cash in the basket's nominals over its payments in order, stores each
        /// touched payment, and zeroes the ones that get nothing.
        /// </summary>
        public static void DistributeMoney(PaymentsInBasket basket)
        {
            // An empty basket is left untouched: IsDistributed stays false and nothing is stored.
            if (basket.Payments.Length == 0)
                return;
            decimal paymentsAllAmount = 0;
            // Only cash nominals are summed here; POS entries add nothing to this amount.
            for (int i = 0; i < basket.Nominals.Count; i++)
            {
                paymentsAllAmount += basket.Nominals[i].Nominal;
            }
            // Counts payments that are not CellCharging, but the amount check uses the session
            // total _totalAmount rather than this basket's own nominal sum.
            if (basket.Discount == 0 && ApplicationConfig.Instance.PaySettings.DiscountForBasket > 0 && basket.Payments.Count(x => x.PaymentType != PaymentType.CellCharging) > 2 && CheckAmountForDiscount(basket, _totalAmount))
            {
                basket.Discount = ApplicationConfig.Instance.PaySettings.DiscountForBasket;
                Logs.Payments.Info("Включили скидку {0}%", basket.Discount);
            }
            decimal paymentsAmount = paymentsAllAmount;
            Logs.Payments.Info("Start DistributeMoney. Внесенная сумма {0}", paymentsAmount);
            for (int i = 0; i < basket.Payments.Length; i++)
            {
                // The last payment gets true for its fourth argument. paymentsAmount shrinks by
                // ref as each payment takes money.
                bool res = basket.Payments[i].DistributeMoney(ref paymentsAmount, false, basket.EncashmentGuid, i == basket.Payments.Length - 1, basket.Discount);
                //Пошло прямое телодвижение в базу, т.к. сохраняем платежи, которые ранне не сохранились
                if (basket.Payments[i] is PaymentReduced)
                    TotalStorage.Instance.PaymentsData.Store((basket.Payments[i] as PaymentReduced).ConvertToPayment(basket));
                else TotalStorage.Instance.PaymentsData.Store((basket.Payments[i] as PaymentsBundle).ConvertToPayment(basket));
                // Stops after the first payment that reports false or leaves nothing over. That
                // payment has already been stored above.
                if (!res || paymentsAmount == 0)
                {
                    if(!res)
                        Logs.Payments.Warning("Деньги неожиданно закончились");
                    // Later payments are zeroed in memory only, or each inner payment for a
                    // bundle. They are saved through the basket store below, not one by one.
                    for (int j = i + 1; j < basket.Payments.Length; j++)
                    {
                        if (basket.Payments[j] is PaymentReduced)
                        {
                            basket.Payments[j].PayAmount = 0;
                            basket.Payments[j].CommissionAmount = 0;
                        }
                        else if (basket.Payments[j] is PaymentsBundle)
                        {
                            PaymentsBundle pb = basket.Payments[j] as PaymentsBundle;
                            for (short x = 0; x < pb.Payments.Length; x++)
                            {
                                pb.Payments[x].PayAmount = 0;
                                pb.Payments[x].CommissionAmount = 0;
                            }
                        }
                    }
                    break;
                }
            }
            // Marked distributed even when the loop stopped early.
            basket.IsDistributed = true;
            TotalStorage.Instance.PaymentsGroupData.Store(basket, basket.PackageId);
            Logs.Payments.Info("Finish DistributeMoney");
        }

        /// <summary>
        /// Ends the basket session. With fromPrintCheque false and money still being accepted, it
        /// returns and leaves the session open.
        /// </summary>
        public static void CloseBasket(bool fromPrintCheque = false)
        {
            LockerWaiting.BasketIsOpen = false;
            // LockerWaiting.BasketIsOpen has already been cleared above, even on this early
            // return.
            if (_closedSession) //редкий случай, ошибка с фискальником, сессия закрылась не по кнопке и по /command.endsession
                return;
            // When the call comes after printing the receipt, the method waits for another thread
            // to move the basket out of AcceptingMoney, which Pay does by setting Processing.
            if (_basket != null && _basket.Status == PaymentStatus.AcceptingMoney)
            {
                if (!fromPrintCheque)
                    return;
                //если нажали на кнопку завершить после чека - ждем, когда корзина перейдет в состояние проводится и закроем сессию, иначе дизайн начнет показа главного меню, после того, как будет закрыта корзина и слот будет виден как на первом шаге
                byte shoot = 0;
                // Polls every 100 ms. The 21st poll pushes shoot past 20, so it throws after about
                // 2.1 seconds.
                while (_basket != null && _basket.Status == PaymentStatus.AcceptingMoney)
                {
                    System.Threading.Thread.Sleep(100);
                    if (++shoot > 20)
                    {
                        Logs.AppError.Error("Корзина платежей не меняет статус на протяжении 2-х секунд в момент передачи на сервер. Закрываем програму");
                        throw new InvalidOperationException("Сессия корзины не может закрыться");
                    }
                }
            }
            // The event fires before the session flags change, and the basket object itself is not
            // cleared.
            BasketClosed?.Invoke();
            _closedSession = true;
            Logs.Payments.Info("Закрыли корзину платежей.");
            CommandProcessor.BasketSessionOpened = false;
        }

        public static void ResetBasket()
        {
            // Clears the open flags but leaves _closedSession and IsBasketTransfered as they were.
            LockerWaiting.BasketIsOpen = false;
            IsOpenedBasket = false;
            // The new basket must take the Uid from the old PaymentLogic before that instance is
            // replaced on the next line.
            _basket = new PaymentsInBasket(_paymentLogic.CurrentMoneyEncashment.Uid);
            _paymentLogic = new PaymentLogic();
            _totalAmount = 0;
            NeccessaryAmount = 0;
            Residue = 0;
            Logs.Payments.Info("Сбросили корзину. {0}", Environment.StackTrace);
        }

        /// <summary>
        /// Starts a session with an empty basket and marks it not yet sent. _totalAmount is not
        /// zeroed here; it keeps whatever ResetBasket or earlier notes left.
        /// </summary>
        public static void OpenBasket()
        {
            _closedSession = false;
            Logs.Payments.Info("Открыли корзину");
            // Tied to the current encashment from the start; AddMoneyCash keeps this Uid because
            // it is no longer 0.
            _basket = new PaymentsInBasket(_paymentLogic.CurrentMoneyEncashment.Uid);
            IsOpenedBasket = true;
            CommandProcessor.BasketSessionOpened = true;
            IsBasketTransfered = false;
            LockerWaiting.BasketIsOpen = true;
        }

        /// <summary>
        /// Restores an existing basket into the session and recomputes _totalAmount from its
        /// nominals, so later notes are added to the old sum.
        /// </summary>
        public static void OpenBasket(PaymentsInBasket basket)
        {
            IsOpenedBasket = true;
            LockerWaiting.BasketIsOpen = true;
            _closedSession = false;
            Logs.Payments.Info("Открыли корзину и вложили платеж");
            _basket = basket;
            // Forcing AcceptingMoney lets later notes and CloseBasket treat the basket as one
            // still taking money.
            _basket.Status = PaymentStatus.AcceptingMoney;
            //Устанавливаем группу всем платежам
            for (short i = 0; i < _basket.Payments.Length; i++)
                _basket.Payments[i].GroupId = _basket.PackageId;
            //Сохраняем только платежи
            TotalStorage.Instance.PaymentsGroupData.StoreAllPayments(_basket);
            TotalStorage.Instance.PaymentsGroupData.Store(_basket);
            // For example, saved nominals of 100 and 50 give a total of 150.
            _totalAmount = 0;
            foreach (MoneyNominalForPay p in _basket.Nominals)
            {
                _totalAmount += p.Nominal;
            }
            CommandProcessor.BasketSessionOpened = true;
            IsBasketTransfered = false;
        }

        /// <summary>
        /// Appends a CellCharging payment for the current Residue. It needs at least one payment in
        /// the basket and should follow CalcResidue.
        /// </summary>
        public static void AppendResidue(Payment payment)
        {
            List<IPayment> tempT = new List<IPayment>();
            tempT.AddRange(_basket.Payments);
            PaymentReduced pr = PaymentReduced.ConvertFromPayment(payment);
            // Makes sure slot 0 exists, because the cheque id of the first basket payment is
            // written there.
            if (pr.Requisites.Length == 0)
                pr.Requisites = new string[1];
            // The whole leftover amount goes into this one payment.
            pr.DesiredAmount = Residue;
            pr.PaymentType = PaymentType.CellCharging;
            // If the first payment is a bundle, the cheque id comes from its first inner payment.
            if (_basket.Payments[0] is PaymentReduced)
                pr.Requisites[0] = (_basket.Payments[0] as PaymentReduced).ChequeId;
            else pr.Requisites[0] = (_basket.Payments[0] as PaymentsBundle).Payments[0].ChequeId;
            pr.GroupId = _basket.PackageId;
            Logs.Payments.Info("Добавили в корзину платеж на отмену с CheckId " + pr.ChequeId);
            tempT.Add(pr);
            _basket.Payments = tempT.ToArray();
            // The extended array replaces the basket's array. Only the new payment is stored; the
            // basket itself is not stored here.
            TotalStorage.Instance.PaymentsData.Store(pr.ConvertToPayment(_basket));
        }

        /// <summary>
        /// Expects the last basket payment to be the PaymentReduced added by AppendResidue. Fills
        /// it with a real payment of the given enrolment and commission, either fully or in part.
        /// </summary>
        public static void CancelReplaceResidue(Payment payment, Commission commission)
        {
            // Cleared so the money is spread again. Both branches below call DistributeMoney,
            // which sets it again.
            _basket.IsDistributed = false;
            Logs.Payments.Info("Pay amount {0}, fee amount {1}", commission.CurrentEnrolment, commission.CurrentAmount);
            // An exact match replaces the residue payment. For example, Residue 50 with enrolment
            // 45 and commission 5 takes this branch.
            if (commission.CurrentEnrolment + commission.CurrentAmount == Residue)
            { //отменяем прошлый платеж и сохраняем с галочкой удаления, добавляем новый на смену с тем же реквизитом
                PaymentReduced pr = PaymentReduced.ConvertFromPayment(payment);
                pr.DesiredAmount = commission.CurrentEnrolment;
                pr.CommissionAmount = commission.CurrentAmount;
                pr.GroupId = _basket.PackageId;
                pr.PaymentType = PaymentType.CellCharging;
                pr.TotalAmount = Residue;

                // The old residue payment is emptied and detached from the group before being
                // saved as Cancel under id 0.
                PaymentReduced prCurrent = (_basket.Payments.Last() as PaymentReduced);
                prCurrent.GroupId = 0;
                prCurrent.CommissionAmount = 0;
                prCurrent.DesiredAmount = prCurrent.PayAmount = 0;
                prCurrent.Requisites[0] = string.Empty;//сохраняем удаленный платеж заново
                Payment prDeleted = prCurrent.ConvertToPayment(_basket);
                prDeleted.Status = PaymentStatus.Cancel;
                // The second argument 0 is used for the emptied entry, while the new payment below
                // is stored without an explicit id.
                TotalStorage.Instance.PaymentsData.Store(prDeleted, 0);
                Payment pr2 = pr.ConvertToPayment(_basket);
                pr2.Status = PaymentStatus.Cancel;
                TotalStorage.Instance.PaymentsData.Store(pr2);

                // The emptied entry is swapped for the new payment, which stays at the end of the
                // array.
                List<IPayment> tempT = new List<IPayment>(_basket.Payments);
                tempT.Remove(prCurrent);
                tempT.Add(pr);

                _basket.Payments = tempT.ToArray();
                DistributeMoney(_basket);
                Logs.Payments.Info("Заменили отмену на реальный сервис {0}", GetBasket().PackageId);
                // Zeroed only after redistribution, because the whole leftover has now been used.
                Residue = 0;
            }
            else
            {
                // A partial payment lowers the leftover. For example, Residue 50 with enrolment 30
                // and commission 2 leaves 18, which becomes the residue payment's DesiredAmount.
                Residue -= commission.CurrentEnrolment + commission.CurrentAmount;
                List<IPayment> tempT = new List<IPayment>(_basket.Payments);
                // The residue payment stays in the basket with the reduced amount and its group
                // restored.
                PaymentReduced prCurrent = (_basket.Payments.Last() as PaymentReduced);
                prCurrent.DesiredAmount = Residue;
                prCurrent.GroupId = _basket.PackageId;
                PaymentReduced prCancel = PaymentReduced.ConvertFromPayment(payment);
                prCancel.GroupId = _basket.PackageId;
                prCancel.DesiredAmount = commission.CurrentEnrolment;
                prCancel.CommissionAmount = commission.CurrentAmount;//если возникает ошибка при проведении платежа, то уходит в касу комиссия, но мы ее закинули когда вносили деньги, поэтому убираем чтобы ее вычли из DesiredAmount
                prCancel.TotalAmount = commission.CurrentEnrolment + commission.CurrentAmount;
                prCancel.PaymentType = PaymentType.CellCharging;

                TotalStorage.Instance.PaymentsData.Store(prCurrent.ConvertToPayment(_basket), 0);
                TotalStorage.Instance.PaymentsData.Store(prCancel.ConvertToPayment(_basket), 0);

                // The new payment goes just before the residue payment, so the residue stays last
                // and AppendResidue's layout is kept.
                tempT.Insert(tempT.Count - 1, prCancel);

                _basket.Payments = tempT.ToArray();
                // Redistribution uses the updated array. Residue is not recalculated here; it
                // keeps the lowered value.
                DistributeMoney(_basket);
                Logs.Payments.Info("Добавили платеж на остаток {0}", GetBasket().PackageId);
            }
        }
    }
}
