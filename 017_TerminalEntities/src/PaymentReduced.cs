/*
 * Holds one terminal payment in compact form and splits inserted cash into the credited amount and
 * the fee. Three converters map it to and from the fuller Payment and PartialPayment types, and
 * Clone copies it field by field. DistributeMoney and the CalculateAmount overloads first ask
 * CommissionsLogic.Instance for a reverse commission on DesiredAmount. They fall back to a forward
 * commission on the cash actually available. The overloads that take amount by ref subtract
 * whatever they take from the running balance passed in, so one balance can flow through several
 * payments in turn. Properties marked JsonIgnore are left out when Newtonsoft.Json serializes the
 * object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Entities {
    public class PaymentReduced : IPayment {
        /// <summary>
        /// Starts with zero amounts, empty account lists with room for five entries, and Time read
        /// from the local clock, so a new payment counts as created now.
        /// </summary>
        public PaymentReduced() {
            TotalAmount = decimal.Zero;
            PayAmount = decimal.Zero;
            CommissionAmount = decimal.Zero;
            AdditionalAccountsGet = new List<AdditionalAccount>(5);
            AdditionalAccounts = new List<AdditionalAccountSend>(5);
            Time = DateTime.Now;
        }

        [JsonIgnore]
        public decimal RecomendedAmount { get; set; }

        [JsonIgnore]
        public SkipAndAccountsVariants SkipAndVariantsAccount { get; set; }

        public string Data { get; set; }
        /// <summary>
        /// Residue selects the debt rules in DistributeMoney: the discount is ignored and a
        /// leftover cent is absorbed.
        /// </summary>
        public PaymentType PaymentType {
            get;
            set;
        }

        [JsonIgnore]
        public string[] Requisites { get; set; }

        [JsonIgnore]
        public string TransactionId { get; set; }

        /// <summary>
        /// Mapped to Payment.Cheque in both directions and written into every amount log line.
        /// </summary>
        public string ChequeId { get; set; }

        public ulong Id { get; set; }

        /// <summary> Source amount.
        /// Именно эта сумма поступает в терминал.</summary>
        [JsonIgnore]
        public decimal TotalAmount { get; set; }

        /// <summary> Amount to pay.
        /// Именно эта сумма идет в счет платежа.</summary>
        public decimal PayAmount { get; set; }

        /// <summary> Amount to fee.
        /// Именно эта сумма идет в счет комиссии.</summary>
        public decimal CommissionAmount { get; set; }

        /// <summary>
        /// Время создания платежа
        /// </summary>
        public DateTime Time { get; set; }

        /// <summary>
        /// Время завершения платежа
        /// </summary>
        public DateTime Complited { get; set; }

        /// <summary>
        /// The amount the payer wants credited, which the commission methods feed to
        /// GetCommissionReverse; ConvertFromPartialPayment fills it from the display value
        /// pay_amount, and the parameterless CalculateAmount treats zero or less as an empty
        /// payment.
        /// </summary>
        public decimal DesiredAmount {
            get;set;
        }

        /// <summary>
        /// The service key passed to every commission lookup.
        /// </summary>
        [JsonIgnore]
        public int ItemId { get; set; }

        /// <summary> [Обратная совместимость 606 провайдер] Идентификатор корзины. Так же используется при сочетании ссылок при печати олигатных квитанций[/] </summary>
        [JsonIgnore]
        public ulong GroupId { get; set; }

        /// <summary>[Обратная совместимость 606 провайдер]Дополнительная информация, когда сервер создает платежи</summary>
        [JsonIgnore]
        public object Tag { get; set; }

        /// <summary>[Обратная совместимость 606 провайдер]Дополнительные средства для вывода в квитанции</summary>
        [JsonIgnore]
        public List<AdditionalAccount> AdditionalAccountsGet { get; set; }

        /// <summary>[Обратная совместимость 606 провайдер]Идентификатор системы приема платежа</summary>
        [JsonIgnore]
        public uint PaymentSystemId { get; set; }

        /// <summary>Дополнительные средства для вывода в квитанции</summary>
        public List<AdditionalAccountSend> AdditionalAccounts { get; set; }


        /// <summary>[Обратная совместимость 606 провайдер]</summary>
        [JsonIgnore]
        public Commission[] Commissions { get; set; }

        /// <summary>[Обратная совместимость 606 провайдер]</summary>
        [JsonIgnore]
        public Commission[] AcquiringCommissions { get; set; }

        /// <summary> Данные для вывода на дисплей пользователя. Ключ на статистику </summary>
        public Dictionary<string, object> POS { get; set; }

        /// <summary>
        /// Display strings keyed by name; for a partial payment this is the same dictionary that
        /// pay_amount is read from.
        /// </summary>
        public Dictionary<string, string> DisplayData { get; set; }

        /// <summary> Данные для печати, в том числе и баркоды </summary>
        public DataForPrint[] PrintData { get; set; }

        public int EMoneyPaymentId { get; set; }

        [JsonIgnore]
        public bool NeedAuth { get; set; }

        [JsonIgnore]
        public string UserPhoneNumber { get; set; }

        public decimal NonAuthLimit { get; set; }


        /// <summary>
        /// AmountToCredited becomes PayAmount and Created becomes Time, while TotalAmount,
        /// Complited, Data, RecomendedAmount and POS are not set, so TotalAmount stays zero from
        /// the constructor. The account lists, commission arrays, display and print data are the
        /// same instances as in the source. payment.AdditionalIdents must be non-null, because
        /// ToArray is called on it.
        /// </summary>
        public static PaymentReduced ConvertFromPayment(Payment payment) {
            return new PaymentReduced() {
                Id = payment.Id,
                DesiredAmount = payment.DesiredAmount,
                PayAmount = payment.AmountToCredited,
                CommissionAmount = payment.CommissionAmount,
                ChequeId = payment.Cheque,
                Requisites = payment.AdditionalIdents.ToArray(),
                TransactionId = payment.TransactionId,
                ItemId = payment.ItemId,
                GroupId = payment.GroupId,
                PaymentType = payment.Type,
                Tag = payment.Tag,
                AdditionalAccountsGet = payment.AdditionalAccountsGet,
                AdditionalAccounts = payment.AdditionalAccounts,
                PaymentSystemId = payment.PaymentSystemId,
                Commissions = payment.Commissions,
                AcquiringCommissions = payment.AcquiringCommissions,
                Time = payment.Created,
                DisplayData = payment.DisplayData,
                PrintData = payment.PrintData,
                EMoneyPaymentId = payment.EMoneyPaymentId,
                SkipAndVariantsAccount = payment.SkipAndVariantsAccount,
                NeedAuth = payment.NeedAuth,
                NonAuthLimit = payment.NonAuthLimit,
                UserPhoneNumber = payment.UserPhoneNumber
            };
        }

        /// <summary>
        /// Builds a payment from a partial payment that carries only identifiers, commission
        /// tables, display and print data; every amount except DesiredAmount stays zero.
        /// </summary>
        public static PaymentReduced ConvertFromPartialPayment(PartialPayment partial, CultureInfo cultureInfo) {
            var payment = new PaymentReduced {
                ItemId = partial.ItemId,
                ChequeId = partial.ChequeId,
                PaymentSystemId = partial.PaymentSystemId,
                Commissions = partial.Commissions,
                AcquiringCommissions = partial.AcquiringCommissions
            };
            // DesiredAmount is set only when Display exists and holds a non-empty pay_amount. The
            // text is parsed with the given culture, so under a culture with a comma separator
            // "150,50" gives 150.50. Text that does not parse throws FormatException.
            if (partial.Display != null && partial.Display.ContainsKey("pay_amount") && !string.IsNullOrEmpty(partial.Display["pay_amount"])) {
                payment.DesiredAmount = decimal.Parse(partial.Display["pay_amount"], cultureInfo);
            }
            // Assigned after the parse; the partial payment's dictionary and print array are
            // shared, not copied.
            payment.DisplayData = partial.Display;
            payment.PrintData = partial.Print;
            return payment;
        }

        /// <summary>
        /// Maps back to a full Payment and adds PayerIdent, ConfirmCode and PayMethodAvailable from
        /// the basket, so basket must not be null. Unlike ConvertFromPayment, this direction
        /// carries TotalAmount and Complited.
        /// </summary>
        public Payment ConvertToPayment(PaymentsInBasket basket) {
            var temp = new Payment {
                Id = Id,
                Cheque = ChequeId,
                TransactionId = TransactionId,
                ItemId = ItemId,
                TotalAmount = TotalAmount,
                DesiredAmount = DesiredAmount,
                AmountToCredited = PayAmount,
                CommissionAmount = CommissionAmount,
                GroupId = GroupId,
                Type = PaymentType,
                Tag = Tag,
                AdditionalAccountsGet = AdditionalAccountsGet,
                AdditionalAccounts = AdditionalAccounts,
                PaymentSystemId = PaymentSystemId,
                Commissions = Commissions,
                AcquiringCommissions = AcquiringCommissions,
                Created = Time,
                Complited = Complited,
                DisplayData= DisplayData,
                PrintData =PrintData,
                EMoneyPaymentId = EMoneyPaymentId,
                SkipAndVariantsAccount = SkipAndVariantsAccount,
                PayerIdent = basket.PayerIdent,
                ConfirmCode = basket.ConfirmCode,
                PayMethodAvailable = basket.PayMethodAvailable,
                NeedAuth = NeedAuth,
                NonAuthLimit = NonAuthLimit,
                UserPhoneNumber = UserPhoneNumber            };
            // When Requisites is null, AdditionalIdents keeps whatever Payment starts it with;
            // otherwise it receives a new list built from the array.
            if (Requisites != null) temp.AdditionalIdents = Requisites.ToList();
            return temp;
        }

        /// <summary>
        /// Makes a shallow copy and returns it as object, which PaymentsInBasket.Clone casts back
        /// to IPayment. Lists, arrays, dictionaries and Tag are shared with the original, and POS
        /// and PaymentSystemId stay at their defaults.
        /// </summary>
        public object Clone() {
            // The fresh lists and current Time that the constructor sets are overwritten below by
            // the original's values.
            var result = new PaymentReduced();
            result.ChequeId = ChequeId;
            result.Id = Id;
            result.CommissionAmount = CommissionAmount;
            result.DesiredAmount = DesiredAmount;
            result.RecomendedAmount = RecomendedAmount;
            result.Data = Data;
            result.GroupId = GroupId;
            result.ItemId = ItemId;
            result.PayAmount = PayAmount;
            result.PaymentType = PaymentType;
            result.Requisites = Requisites;
            result.Tag = Tag;
            result.TotalAmount = TotalAmount;
            result.TransactionId = TransactionId;
            result.AdditionalAccountsGet = AdditionalAccountsGet;
            result.AdditionalAccounts = AdditionalAccounts;
            result.Commissions = Commissions;
            result.AcquiringCommissions = AcquiringCommissions;
            result.Time = Time;
            result.Complited = Complited;
            result.DisplayData = DisplayData;
            result.PrintData = PrintData;
            result.EMoneyPaymentId = EMoneyPaymentId;
            result.SkipAndVariantsAccount = SkipAndVariantsAccount;
            result.NeedAuth = NeedAuth;
            result.NonAuthLimit = NonAuthLimit;
            result.UserPhoneNumber = UserPhoneNumber;
            return result;
        }

        /// <summary> Разделит сумму которая приходит на пополнения комиссии и исходя из сумм выбрать соответствующую
        /// Если осталась после выбора определенного яблока сдача, используется эта функция для распределения чужой суммы в определенный платеж </summary>

        public bool DistributeMoney(ref decimal amount, bool emoney, ulong encashmentId, bool lastPayment = false, int discount = 0) {
            // Zero or negative cash returns false at once and leaves both amount and the stored
            // amounts untouched.
            if (amount <= decimal.Zero) return false;
            // Residue payments ignore the caller's discount, so it is forced to zero before any
            // commission lookup.
            if (PaymentType == PaymentType.Residue) discount = 0; // дисконт для выбора комиссии
            // Starts true because amount is already known to be positive; it turns false only when
            // the cash cannot cover what DesiredAmount requires.
            bool result = !(amount <= decimal.Zero);
            // Asks what must be inserted to credit DesiredAmount in full: BringedAmount is the
            // cash needed, CurrentEnrolment the credited part and CurrentAmount the fee. The
            // lookup uses AcquiringCommissions for e-money and Commissions otherwise, and passes
            // the payment's creation time of day.
            Commission calcComission = CommissionsLogic.Instance.GetCommissionReverse(ItemId, DesiredAmount, Time.TimeOfDay.Ticks, PaymentType, emoney, emoney ? AcquiringCommissions : Commissions, (decimal)discount);
            //Если нет кредита хватит просто на комиссию (возможно придет Complete)
            //Также если последний платеж то сказано положить в платеж всё

            if (calcComission.BringedAmount > amount || (lastPayment && amount > calcComission.CurrentEnrolment + calcComission.CurrentAmount)) {
                // Reached in two cases: the cash is short of BringedAmount, or this is the last
                // payment and the cash exceeds credit plus fee. Only the shortfall case makes the
                // method report false.
                if ((calcComission.BringedAmount > amount)) result = false;
                // Recomputes forward from all the cash there is, so a short payment takes what
                // exists and a last payment absorbs the surplus. Example: if the reverse lookup
                // gives 100 credited, 5 fee and 105 needed, then 120 in cash keeps 100 and 5 and
                // leaves 15. With lastPayment set, the split is recomputed from the whole 120
                // instead. With 80 in cash, the split is recomputed from 80 and the method returns
                // false.
                calcComission = CommissionsLogic.Instance.GetCommission(ItemId, amount, Time.TimeOfDay.Ticks, PaymentType, emoney, emoney ? AcquiringCommissions : Commissions, (decimal)discount);
            }

            // The chosen split is stored on the payment itself and overwrites any earlier
            // PayAmount and CommissionAmount.
            PayAmount = calcComission.CurrentEnrolment;
            CommissionAmount = calcComission.CurrentAmount;

            TotalAmount = CommissionAmount + PayAmount;

            // The caller's balance drops by what this payment took, ready for the next payment.
            amount = amount - TotalAmount;

            //for debt it is always precise payment, a remainder of 0.01 is added to the commission or to the payment
            if (amount == 0.01M && PaymentType == PaymentType.Residue) {
                // A forward lookup on the current PayAmount decides where the cent goes: if that
                // service charges a positive fee, the cent goes to CommissionAmount, otherwise to
                // PayAmount.
                Commission tempCalcComission = CommissionsLogic.Instance.GetCommission(ItemId, PayAmount, Time.TimeOfDay.Ticks, PaymentType.Residue, emoney, emoney ? AcquiringCommissions : Commissions, (decimal)discount);
                if (tempCalcComission.CurrentAmount > 0)
                    CommissionAmount += 0.01M;
                else {
                    PayAmount += 0.01M;
                }
                // TotalAmount and the caller's balance are kept in step, so the balance ends at
                // exactly zero.
                TotalAmount += 0.01M;
                amount -= 0.01M;
            }
            
            return result;
        }

        
        /// <summary> Если PayAmount and CommissionAmount не выбрано - выберет что - то </summary>
        public decimal[] CalculateAmount(ref decimal amount, bool emoney, int discount = 0) {
            // Returns the pair {credited, fee} without storing it on the payment. Zero or negative
            // cash gives {0, 0} and leaves amount unchanged.
            decimal[] result = new decimal[2];
            if (amount <= 0) return result;

            // A PayAmount of zero means no split has been chosen yet. The reverse lookup on
            // DesiredAmount is used unless it needs more cash than is available, in which case the
            // forward lookup on the available cash replaces it. The discount is passed as given,
            // even for Residue.
            if (PayAmount == 0) {
                Commission calcComission = CommissionsLogic.Instance.GetCommissionReverse(ItemId, DesiredAmount, Time.TimeOfDay.Ticks, PaymentType, emoney, emoney ? AcquiringCommissions : Commissions, (decimal)discount);
                if (calcComission.BringedAmount > amount) calcComission = CommissionsLogic.Instance.GetCommission(ItemId, amount, Time.TimeOfDay.Ticks, PaymentType, emoney, emoney ? AcquiringCommissions : Commissions, (decimal)discount);
                result[0] = calcComission.CurrentEnrolment;
                result[1] = calcComission.CurrentAmount;
            }
            else {
                // A split that was already chosen is returned as it stands, even if it exceeds the
                // cash.
                result[0] = PayAmount;
                result[1] = CommissionAmount;
            }

            Logs.Payments.Debug("Source: {0}, CheckId: {1}, PayAmount: {2}, FeeAmount: {3}, Discount: {4}", amount, ChequeId, result[0], result[1], discount);

            // Subtracts the returned pair from the balance; when a stored split is larger than the
            // cash, the balance goes below zero.
            amount = amount - (result[0] + result[1]);

            return result;
        }

        /// <summary>
        /// Reports the split with no cash limit: a stored PayAmount comes first, otherwise the
        /// reverse lookup on DesiredAmount, and {0, 0} when DesiredAmount is zero or less. Nothing
        /// on the payment changes.
        /// </summary>
        public decimal[] CalculateAmount(bool emoney = false, int discount = 0) {
            decimal[] result = new decimal[2];

            if (PayAmount == 0) {
                if (DesiredAmount > 0) {
                    Commission calcComission = CommissionsLogic.Instance.GetCommissionReverse(ItemId, DesiredAmount, Time.TimeOfDay.Ticks, PaymentType, emoney, emoney ? AcquiringCommissions : Commissions, (decimal)discount);
                    result[0] = calcComission.CurrentEnrolment;
                    result[1] = calcComission.CurrentAmount;

                    Logs.Debug.Debug("Fee: " + JsonConvert.SerializeObject(calcComission));
                }
                else Logs.Debug.Debug("Платеж: " + ChequeId + " пустой");
            }
            else {
                result[0] = PayAmount;
                result[1] = CommissionAmount;
            }

            Logs.Payments.Debug("CheckId: {0}, PayAmount: {1}, FeeAmount: {2}, Discount: {3}", ChequeId, result[0], result[1], discount);
            // Writes the full call stack to the debug log on every call, which shows the caller
            // that requested the amounts.
            Logs.Debug.Debug("PayAmount: " + result[0] + ", StackTrace: " + Environment.StackTrace);

            return result;
        }
    }
}
