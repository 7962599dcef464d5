/*
 * Computes payment fees for a terminal from fee rows, each giving an item, a fee type, a
 * time-of-day window, an amount range from FromAmount up to but not including ToAmount, a percent,
 * an absolute part, min and max limits and a rounding step. A single shared instance is made by
 * the static constructor, and Init must set Tarifs before any tariff lookup. SetActualCommissions
 * narrows the rows for one payment, and the two-argument GetCommission and GetCommissionReverse
 * then work from that set. Forward methods split an inserted amount into fee and enrolment;
 * reverse methods start from the amount to credit and work out the fee and the amount to bring. A
 * non-empty table passed by the caller replaces the tariffs, and GetBestCommission picks the
 * forward or reverse path and throws when the result breaks the residue or minimum limits.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Service.Loging;

namespace Terminal.Entities
{
    [Serializable]
    public class CommissionsLogic
    {
        /// <summary>
        /// Full tariff list as handed to Init; SetActualCommissions and both tariff-based
        /// calculations filter it on every call. It is null until Init runs, and the LINQ calls on
        /// it throw ArgumentNullException before then.
        /// </summary>
        public IEnumerable<Commission> Tarifs { get; private set; }

        /// <summary>
        /// Shared instance built once by the static constructor; the setter is public, so other
        /// code can replace it.
        /// </summary>
        public static CommissionsLogic Instance { get; set; }

        static CommissionsLogic()
        {
            Instance = new CommissionsLogic();
        }

        private CommissionsLogic()
        {
            // Item ids whose Combine2_3 payments are charged as Residue in SetActualCommissions;
            // for other items Combine2_3 becomes Personal and Residue becomes Simple.
            _specialItems = new long[] { 775, 1325, 190, 1 };
            // Starts empty, so the two-argument GetCommission and GetCommissionReverse return a
            // zero fee until SetActualCommissions has run.
            ActualCommissions = new Commission[0];
        }

        /// <summary>
        /// Инициализация объекта комиссий
        /// </summary>
        /// <param name="tarifs"></param>
        public void Init(IEnumerable<Commission> tarifs)
        {
            // The reference is stored as given, so later lookups see whatever the caller's
            // collection holds when it is enumerated.
            Tarifs = tarifs;
        }

        private long[] _specialItems;

        /// <summary>
        /// Карта комиссионных групп
        /// </summary>
        public IEnumerable<Commission> ActualCommissions { get; private set; }

        /// <summary>
        /// Установка категории комиссии по времени
        /// </summary>
        /// <param name="paymentType"></param>
        /// <param name="vipFee"></param>
        /// <param name="aquiringFee"></param>
        /// <param name="emoney"></param>
        /// <param name="itemId"></param>
        public void SetActualCommissions(PaymentType paymentType, Commission[] vipFee, Commission[] aquiringFee, bool emoney, int itemId)
        {
            // Logs the item and emoney flag with the cleaned call stack, to show where the fee
            // mode was switched from.
            Logs.Debug.Debug($"Переключення в режим комісії з {LogsUtils.CleanStackTrace(Environment.StackTrace)}ItemId: {itemId}, emoney: {emoney}");

            // Emoney payments ignore paymentType and vipFee: either the caller's acquiring rules
            // or the item's Emoney tariffs are used.
            if (emoney)
            {
                if (aquiringFee != null && aquiringFee.Length != 0)
                {
                    // The loop counter below is a byte, so the length is capped at 255 before the
                    // loop runs.
                    if (aquiringFee.Length > 255)
                        throw new InvalidOperationException("Правил комиссии не должно быть больше 255");

                    // Stretches each rule's window from 00:00:00 to 23:59:59, so the window check
                    // in GetCommission(amount, time) passes for any time before 23:59:59; the
                    // caller's array entries are changed in place.
                    for (byte i = 0; i < aquiringFee.Length; i++)
                    {
                        aquiringFee[i].FromTime = DateTime.Parse("0001-01-01 00:00:00");
                        aquiringFee[i].ToTime = DateTime.Parse("0001-01-01 23:59:59");
                    }

                    // The array is used as given, in its own order, with no item or fee-type
                    // filter.
                    ActualCommissions = aquiringFee;
                }
                else ActualCommissions = Tarifs.Where(
                    x => x.CommissionType == CommissionType.Emoney
                    && x.ItemId == itemId && x.FromTime.TimeOfDay.Ticks <= DateTime.Now.TimeOfDay.Ticks && x.ToTime.TimeOfDay.Ticks >= DateTime.Now.TimeOfDay.Ticks);
            }
            else
            {
                // Non-emoney payments with VIP rules get the same whole-day window and 255 cap as
                // the acquiring rules above.
                if (vipFee != null && vipFee.Length != 0)
                {
                    if (vipFee.Length > 255)
                        throw new InvalidOperationException("Правил комиссии не должно быть больше 255");

                    for (byte i = 0; i < vipFee.Length; i++)
                    {
                        vipFee[i].FromTime = DateTime.Parse("0001-01-01 00:00:00");
                        vipFee[i].ToTime = DateTime.Parse("0001-01-01 23:59:59");
                    }

                    ActualCommissions = vipFee;
                }
                else
                {
                    CommissionType feeType;
                    // Normalises the payment type before the fee type is chosen, so only listed
                    // items can reach the Residue fee type. Example: a Residue payment for item 5,
                    // which is not listed, becomes Simple and so is charged as Standard.
                    if (_specialItems.Contains(itemId))
                    {
                        if (paymentType == PaymentType.Combine2_3) //платежи, по которым можно определить комиссию только по остатку или простому платежу
                            paymentType = PaymentType.Residue;
                    }
                    else
                    {
                        if (paymentType == PaymentType.Combine2_3) //платежи, для всех остальных накапливаемых провайдеров
                            paymentType = PaymentType.Personal;
                        if (paymentType == PaymentType.Residue)
                            paymentType = PaymentType.Simple;
                    }

                    // Personal and the combined types map to Authorized, Residue to Residue, and
                    // Simple or anything else to Standard. Combine2_3 is listed here but has
                    // already been rewritten above.
                    switch (paymentType)
                    {
                        case PaymentType.Personal:
                        case PaymentType.Combine1_3:
                        case PaymentType.Combine2_3:
                        case PaymentType.Combine3_4:
                            feeType = CommissionType.Authorized;
                            break;
                        case PaymentType.Residue:
                            feeType = CommissionType.Residue;
                            break;
                        default:
                            feeType = CommissionType.Standard;
                            break;
                    }
                    // Where is deferred: the filter, including DateTime.Now, runs each time
                    // ActualCommissions is enumerated rather than here. The chosen rows can
                    // therefore change when the clock crosses a window edge. Here both window ends
                    // are inclusive, while GetCommission treats ToTime as exclusive.
                    ActualCommissions = Tarifs.Where(
                        x => x.CommissionType == feeType
                        && x.ItemId == itemId && x.FromTime.TimeOfDay.Ticks <= DateTime.Now.TimeOfDay.Ticks && x.ToTime.TimeOfDay.Ticks >= DateTime.Now.TimeOfDay.Ticks);
                }
            }

            // Joining the ids enumerates ActualCommissions, which runs the deferred filter once
            // for the log.
            Logs.Payments.Debug(
                "Список підібраних комісій для поточного платежу: " +
                string.Join(", ", ActualCommissions.Select(x => x.Id)));
        }

        /// <summary>
        /// Получение комиссии по конечной сумме и времени начала платежа (для стандартных)
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="amount"></param>
        /// <param name="time"></param>
        /// <param name="paymentType"></param>
        /// <param name="emoney"></param>
        /// <param name="specialCommissions"></param>
        /// <param name="discount"></param>
        /// <returns></returns>
        public Commission GetCommission(
            long itemId, 
            decimal amount, 
            long time, 
            PaymentType paymentType,
            bool emoney,
            Commission[] specialCommissions,
            decimal discount = 0m)
        {
            // A non-empty caller table takes precedence over the tariffs, and item, type and time
            // are not checked for it.
            if (specialCommissions != null && specialCommissions.Length > 0)
            {
                return GetCommissionSpecial(specialCommissions, amount, discount);
            }

            // Emoney wins; Personal, Combine1_3 and Combine3_4 give Authorized; Residue gives
            // Residue; anything else, Combine2_3 included, stays Standard. Unlike
            // SetActualCommissions, there is no item-specific rewriting here.
            var comType = CommissionType.Standard;

            if (emoney)
                comType = CommissionType.Emoney;
            else if (paymentType == PaymentType.Personal ||
                paymentType == PaymentType.Combine1_3 ||
                paymentType == PaymentType.Combine3_4)
                comType = CommissionType.Authorized;
            else if (paymentType == PaymentType.Residue)
                comType = CommissionType.Residue;

            Commission fee = null;

            // The first matching row in Tarifs order wins. The amount must satisfy FromAmount ≤
            // amount < ToAmount, with ToAmount 0 meaning no upper bound, and time is compared with
            // time-of-day ticks with ToTime exclusive. Example: with rows 0–1000 and 1000–0, an
            // amount of 1000 picks the second row.
            fee = Tarifs.FirstOrDefault(x => x.ItemId == itemId
                                              && x.FromAmount <= amount
                                              && (x.ToAmount == 0 || x.ToAmount > amount)
                                              && x.CommissionType == comType
                                              && x.FromTime.TimeOfDay.Ticks <= time
                                              && x.ToTime.TimeOfDay.Ticks > time);
            if (fee == null)
            {
                // With no Residue row, the lookup is repeated as a Simple, non-emoney payment, so
                // the Standard tariff applies and the discount drops to 0. Any other miss returns
                // a zero fee with the whole amount enrolled.
                if (comType == CommissionType.Residue)
                    return GetCommission(itemId, amount, time, PaymentType.Simple, false, specialCommissions, 0M);
                else return new Commission
                {
                    CurrentEnrolment = amount,
                    CurrentAmount = 0
                };
            }

            var result = fee.Clone();
            lock (result)
            {
                // The fee starts from Percent and AbsoluteAmount. For example, 1000 at 2% plus 5
                // gives 25. The discount factor (100 - discount) / 100 is applied after rounding.
                if (result.Percent > 0) result.CurrentAmount = amount * result.Percent / 100m;
                if (result.AbsoluteAmount > 0) result.CurrentAmount += result.AbsoluteAmount;
                // Max and Min limits apply only without a discount; with a discount the raw fee is
                // rounded and scaled unclamped. Example: 1000 at 2% plus 5 with MaxAmount 20 gives
                // 20, but with discount 10 it gives 25 × 0.9 = 22.5.
                if (discount == 0)
                {
                    if (result.MaxAmount > 0 && result.CurrentAmount > result.MaxAmount) result.CurrentAmount = result.MaxAmount;
                    if (result.CurrentAmount < result.MinAmount) result.CurrentAmount = result.MinAmount;
                }
                // Round 1 lifts any fractional fee to the next whole unit: 12.30 becomes 13, while
                // 12.00 stays.
                if (result.Round == 1)
                {
                    var remainder = result.CurrentAmount - (int)result.CurrentAmount;
                    if (remainder > 0) result.CurrentAmount = (int)result.CurrentAmount + 1;
                }
                else if (result.Round > 0)
                {
                    // Other Round values work in hundredths: the fee is truncated to whole cents
                    // and raised to the next multiple of the step. Example with Round 0.5: 12.30
                    // gives 1230 % 50 = 30, then 1230 − 30 + 50 = 1250, which is 12.50; 12.50
                    // stays as it is.
                    var intValue = (int)(result.CurrentAmount * 100);
                    var roundValue = (int)(result.Round * 100);
                    var remainder = intValue % roundValue;
                    if (remainder > 0)
                    {
                        intValue -= remainder;
                        intValue += roundValue;
                        result.CurrentAmount = intValue / 100m;
                    }
                }
                // The discount factor is applied here, after rounding, so a rounded fee may
                // no longer sit on a Round multiple.
                if (discount > 0) result.CurrentAmount *= ((100 - discount) / 100);
                // Final rounding to two decimals, with halves away from zero, which matters after
                // the discount factor: 22.505 becomes 22.51.
                result.CurrentAmount = Math.Round(result.CurrentAmount, 2, MidpointRounding.AwayFromZero);
                // A fee that reaches the amount takes all of it. Example: an amount of 3 with
                // MinAmount 5 gives a fee of 3 and an enrolment of 0.
                if (result.CurrentAmount >= amount)
                {
                    result.CurrentEnrolment = 0;
                    result.CurrentAmount = amount;
                }
                else
                    result.CurrentEnrolment = amount - result.CurrentAmount;
            }
            return result;
        }

        /// <summary>
        /// Получение комиссии по внесенной сумме
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public Commission GetCommission(decimal amount, long time)
        {
            // Item and fee type were filtered by SetActualCommissions, so only amount and time are
            // checked here. When ActualCommissions is the deferred tariff query, Count() runs its
            // filter and FirstOrDefault runs it again against the clock at that moment.
            if (ActualCommissions.Count() == 0)
            {
                // An empty set yields a zero fee, with the amount as both the brought and the
                // enrolled amount.
                return new Commission
                {
                    BringedAmount = amount,
                    CurrentEnrolment = amount,
                    CurrentAmount = 0
                };
            }

            Commission fee = null;

            // Same range rules as the tariff path: FromAmount ≤ amount < ToAmount with ToAmount 0
            // unbounded, and time from FromTime up to but not including ToTime.
            fee = ActualCommissions.FirstOrDefault(x => x.FromAmount <= amount
                                                  && (x.ToAmount == 0 || x.ToAmount > amount)
                                                  && x.FromTime.TimeOfDay.Ticks <= time
                                                  && x.ToTime.TimeOfDay.Ticks > time);

            if (fee == null)
            {
                // When no row fits, the candidate ids are logged and a zero fee is returned;
                // unlike the empty case above, BringedAmount keeps its default.
                Logs.Payments.Debug(
                   "Список підібраних комісій для поточного платежу: " +
                   string.Join(", ", ActualCommissions.Select(x => x.Id)));

                return new Commission
                {
                    CurrentEnrolment = amount,
                    CurrentAmount = 0
                };
            }
            var result = fee.Clone();

            lock (result)
            {
                if (result.Percent > 0) result.CurrentAmount = amount * (result.Percent / 100m);
                if (result.AbsoluteAmount > 0) result.CurrentAmount += result.AbsoluteAmount;
                // Here Max and Min always apply and there is no discount step; the other steps
                // match the tariff path. Example: 1000 at 2% plus 5 with MaxAmount 20 gives 20.
                if (result.MaxAmount > 0 && result.CurrentAmount > result.MaxAmount) result.CurrentAmount = result.MaxAmount;
                if (result.CurrentAmount < result.MinAmount) result.CurrentAmount = result.MinAmount;

                if (result.Round == 1)
                {
                    var remainder = result.CurrentAmount - (int)result.CurrentAmount;
                    if (remainder > 0) result.CurrentAmount = (int)result.CurrentAmount + 1;
                }
                else if (result.Round > 0)
                {
                    // Same step rounding as the other paths. Example with Round 0.25: 7.10 gives
                    // 710 % 25 = 10, so the fee becomes 7.25.
                    var intValue = (int)(result.CurrentAmount * 100);
                    var roundValue = (int)(result.Round * 100);
                    var remainder = intValue % roundValue;
                    if (remainder > 0)
                    {
                        intValue -= remainder;
                        intValue += roundValue;
                        result.CurrentAmount = intValue / 100m;
                    }
                }

                result.CurrentAmount = Math.Round(result.CurrentAmount, 2, MidpointRounding.AwayFromZero);
                // A fee at or above the amount takes all of it, and the enrolment becomes 0.
                if (result.CurrentAmount >= amount)
                {
                    result.CurrentEnrolment = 0;
                    result.CurrentAmount = amount;
                }
                else
                {
                    result.CurrentEnrolment = amount - result.CurrentAmount;
                }
            }
            return result;
        }

        /// <summary>
        /// Метод обратного вычисления комиссии, получение комиссии запрошенной суммы на счет (для стандартных)
        /// </summary>
        /// <param name="itemId"></param>
        /// <param name="amount"></param>
        /// <param name="time"></param>
        /// <param name="paymentType"></param>
        /// <param name="emoney"></param>
        /// <param name="specialCommissions"></param>
        /// <param name="discount"></param>
        /// <returns></returns>
        public Commission GetCommissionReverse(
            long itemId,
            decimal amount,
            long time,
            PaymentType paymentType,
            bool emoney,
            Commission[] specialCommissions,
            decimal discount = 0m)
        {
            // A non-empty caller table is used as in GetCommission, with the discount passed
            // through.
            if (specialCommissions != null && specialCommissions.Length > 0)
            {
                return GetCommissionSpecialReverse(specialCommissions, amount, discount);
            }

            // The fee type is chosen exactly as in the forward tariff method.
            var comType = CommissionType.Standard;

            if (emoney)
                comType = CommissionType.Emoney;
            else if (paymentType == PaymentType.Personal ||
                paymentType == PaymentType.Combine1_3 ||
                paymentType == PaymentType.Combine3_4)
                comType = CommissionType.Authorized;
            else if (paymentType == PaymentType.Residue)
                comType = CommissionType.Residue;

            // Rows are filtered by item, type and time only. The amount range is checked later
            // against the computed brought amount, which is not known yet.
            var commissions = Tarifs.Where(x => (long)x.ItemId == itemId
                                                && x.CommissionType == comType
                                                && x.FromTime.TimeOfDay.Ticks <= time
                                                && x.ToTime.TimeOfDay.Ticks > time
            ).ToArray();
            if (commissions == null || commissions.Length == 0)
            {
                // Residue falls back to Simple with no discount, as in the forward method. Any
                // other miss returns a zero fee, with the brought and enrolled amounts both equal
                // to the request.
                if (comType == CommissionType.Residue)
                    return GetCommissionReverse(itemId, amount, time, PaymentType.Simple, false, specialCommissions, 0M);
                else return new Commission()
                {
                    BringedAmount = amount,
                    CurrentEnrolment = amount,
                    CurrentAmount = 0
                };
            }

            // Rows are tried in ascending FromAmount, so the first row whose range contains the
            // resulting brought amount is chosen.
            commissions = commissions.OrderBy(t => t.FromAmount).ToArray();
            var n = commissions.Length;
            for (byte i = 0; i < n; i++)
            {
                var commission = commissions[i].Clone();
                // The requested amount is what reaches the account, and the fee is added on top of
                // it.
                commission.CurrentEnrolment = amount;

                // Inverts the forward formula. Percent only: brought = amount × 100 / (100 −
                // Percent), so 98 at 2% gives 100. Absolute only: amount + AbsoluteAmount. Both:
                // (amount + AbsoluteAmount) / (1 − Percent/100), so 95 with 3 and 2% gives 98 /
                // 0.98 = 100, a fee of 5. The forward path returns the same 100 × 2% + 3 = 5.
                if (commission.Percent > 0 && commission.AbsoluteAmount == 0)
                {
                    // A 100% fee cannot be inverted, so an all-zero result is returned at once.
                    if (commission.Percent == 100)
                        return new Commission() { BringedAmount = 0, CurrentAmount = 0, CurrentEnrolment = 0 };
                    commission.BringedAmount = amount * 100 / (100 - commission.Percent);
                }
                else if (commission.Percent == 0 && commission.AbsoluteAmount > 0)
                    commission.BringedAmount = amount + commission.AbsoluteAmount;
                else 
                    commission.BringedAmount = (amount + commission.AbsoluteAmount) / (1 - commission.Percent / 100m);
                // The fee is the gross-up difference. It is then clamped, rounded and discounted,
                // and unlike the forward tariff path, Max and Min apply even when a discount is
                // given.
                commission.CurrentAmount = commission.BringedAmount - commission.CurrentEnrolment;

                if (commission.MaxAmount > 0 && commission.CurrentAmount > commission.MaxAmount) commission.CurrentAmount = commission.MaxAmount;
                if (commission.CurrentAmount < commission.MinAmount) commission.CurrentAmount = commission.MinAmount;

                if (commission.Round == 1)
                {
                    var remainder = commission.CurrentAmount - (int)commission.CurrentAmount;
                    if (remainder > 0) commission.CurrentAmount = (int)commission.CurrentAmount + 1;
                }
                else if (commission.Round > 0)
                {
                    var intValue = (int)(commission.CurrentAmount * 100);
                    var roundValue = (int)(commission.Round * 100);
                    var remainder = intValue % roundValue;
                    if (remainder > 0)
                    {
                        intValue -= remainder;
                        intValue += roundValue;
                        commission.CurrentAmount = intValue / 100m;
                    }
                }
                if (discount > 0) commission.CurrentAmount *= ((100 - discount) / 100);
                commission.CurrentAmount = Math.Round(commission.CurrentAmount, 2, MidpointRounding.AwayFromZero);

                // The brought amount is rebuilt from the final fee, so the limits, rounding and
                // discount are reflected in it.
                commission.BringedAmount = amount + commission.CurrentAmount;

                // Rows whose lower bound is above the brought amount are skipped. Example with
                // rows 0–100 and 100–0, both at 2%: a request of 98 brings 100, which fails the
                // first row's upper bound, so the second row is used.
                if (commission.FromAmount > commission.BringedAmount)
                    continue;
                if (commission.ToAmount == 0 || commission.ToAmount > commission.BringedAmount)
                    return commission;
            }
            // When no row fits, the fee is zero and the requested amount is both brought and
            // enrolled.
            return new Commission() { BringedAmount = amount, CurrentAmount = 0, CurrentEnrolment = amount };
        }

        /// <summary>
        /// Метод обратного вычисления комиссии, получение комиссии по запрошенной сумме
        /// </summary>
        /// <param name="amount"></param>
        /// <param name="time"></param>
        /// <returns></returns>
        public Commission GetCommissionReverse(decimal amount, long time)
        {
            // Reverse calculation over the set chosen by SetActualCommissions; an empty set
            // returns the requested amount as both brought and enrolled.
            if (!ActualCommissions.Any())
            {
                return new Commission()
                {
                    BringedAmount = amount,
                    CurrentEnrolment = amount,
                    CurrentAmount = 0
                };
            }

            // Sorted by FromAmount, as in the tariff reverse method. ToArray fixes the set once,
            // so a deferred filter runs only here.
            var result = ActualCommissions.OrderBy(t => t.FromAmount).ToArray();

            lock (result)
            {
                for (byte i = 0; i < result.Count(); i++)
                {
                    var commission = result.ElementAt(i).Clone();
                    commission.CurrentEnrolment = amount;

                    // Same gross-up as the tariff reverse method, with no discount step.
                    if (commission.Percent > 0 && commission.AbsoluteAmount == 0)
                    {
                        if (commission.Percent == 100)
                            return new Commission() { BringedAmount = 0, CurrentAmount = 0, CurrentEnrolment = 0 };
                        commission.BringedAmount = amount * 100 / (100 - commission.Percent);
                    }
                    else if (commission.Percent == 0 && commission.AbsoluteAmount > 0)
                        commission.BringedAmount = amount + commission.AbsoluteAmount;
                    else
                    {
                        commission.BringedAmount = (amount + commission.AbsoluteAmount) / (1 - commission.Percent / 100m);
                    }
                    commission.CurrentAmount = commission.BringedAmount - amount;
                    // The limits always apply before rounding.
                    if (commission.MaxAmount > 0 && commission.CurrentAmount > commission.MaxAmount) commission.CurrentAmount = commission.MaxAmount;
                    if (commission.CurrentAmount < commission.MinAmount) commission.CurrentAmount = commission.MinAmount;

                    if (commission.Round == 1)
                    {
                        var remainder = commission.CurrentAmount - (int)commission.CurrentAmount;
                        if (remainder > 0) commission.CurrentAmount = (int)commission.CurrentAmount + 1;
                    }
                    else
                    {
                        if (commission.Round > 0)
                        {
                            var intValue = (int)(commission.CurrentAmount * 100);
                            var roundValue = (int)(commission.Round * 100);
                            var remainder = intValue % roundValue;
                            if (remainder > 0)
                            {
                                intValue -= remainder;
                                intValue += roundValue;
                                commission.CurrentAmount = intValue / 100m;
                            }
                        }
                        // The two-decimal rounding sits only in this branch, because Round 1
                        // already leaves a whole number.
                        commission.CurrentAmount = Math.Round(commission.CurrentAmount, 2, MidpointRounding.AwayFromZero);
                    }

                    // The brought amount is rebuilt from the final fee and then range-checked, as
                    // in the tariff reverse method.
                    commission.BringedAmount = amount + commission.CurrentAmount;

                    if (commission.FromAmount > commission.BringedAmount)
                        continue;
                    if (commission.ToAmount == 0 || commission.ToAmount > commission.BringedAmount)
                        return commission;
                }
            }
            return new Commission() { BringedAmount = amount, CurrentAmount = 0, CurrentEnrolment = amount };
        }

        /// <summary>
        /// Методы получения комиссии по таблице комиссий
        /// </summary>
        /// <param name="commissions"></param>
        /// <param name="enterredAmount"></param>
        /// <param name="discount"></param>
        /// <returns></returns>
        public Commission GetCommissionSpecial(Commission[] commissions, decimal enterredAmount, decimal discount = 0m)
        {
            Commission fee = null;

            // Only the amount range is checked, since the caller's table has no item, type or time
            // filter; the first match in the table's own order wins.
            fee = commissions.FirstOrDefault(x => x.FromAmount <= enterredAmount
                                              && (x.ToAmount == 0 || x.ToAmount > enterredAmount));

            // When no row fits, the fee is zero and the whole amount is enrolled.
            if (fee == null)
                return new Commission
                {
                    CurrentEnrolment = enterredAmount,
                    CurrentAmount = 0
                };

            var result = fee.Clone();

            lock (result)
            {
                if (result.Percent > 0) result.CurrentAmount = enterredAmount * result.Percent / 100m;
                if (result.AbsoluteAmount > 0) result.CurrentAmount += result.AbsoluteAmount;
                // Unlike the forward tariff path, Max and Min apply even when a discount follows.
                // Example: 1000 at 2% plus 5 with MaxAmount 20 and discount 10 gives 20 × 0.9 =
                // 18.
                if (result.MaxAmount > 0 && result.CurrentAmount > result.MaxAmount) result.CurrentAmount = result.MaxAmount;
                if (result.CurrentAmount < result.MinAmount) result.CurrentAmount = result.MinAmount;

                if (result.Round == 1)
                {
                    var remainder = result.CurrentAmount - (int)result.CurrentAmount;
                    if (remainder > 0) result.CurrentAmount = (int)result.CurrentAmount + 1;
                }
                else if (result.Round > 0)
                {
                    var intValue = (int)(result.CurrentAmount * 100);
                    var roundValue = (int)(result.Round * 100);
                    var remainder = intValue % roundValue;
                    if (remainder > 0)
                    {
                        intValue -= remainder;
                        intValue += roundValue;
                        result.CurrentAmount = intValue / 100m;
                    }
                }
                // The discount factor is applied after rounding, as in the tariff
                // path.
                if (discount > 0) result.CurrentAmount *= ((100 - discount) / 100);
                result.CurrentAmount = Math.Round(result.CurrentAmount, 2, MidpointRounding.AwayFromZero);
                // A fee at or above the entered amount takes all of it, and the enrolment becomes
                // 0.
                if (result.CurrentAmount >= enterredAmount)
                {
                    result.CurrentEnrolment = 0;
                    result.CurrentAmount = enterredAmount;
                }
                else
                    result.CurrentEnrolment = enterredAmount - result.CurrentAmount;
            }
            return result;
        }
        /// <summary>
        /// Reverse calculation over a caller's table, with a discount; rows are tried in ascending
        /// FromAmount.
        /// </summary>
        public Commission GetCommissionSpecialReverse(Commission[] commissions, decimal needAmount, decimal discount = 0m)
        {
            // The length is read before sorting; the sorted array has the same count.
            var n = commissions.Length;
            commissions = commissions.OrderBy(t => t.FromAmount).ToArray();
            lock (commissions)
            {
                for (byte i = 0; i < n; i++)
                {
                    var commission = commissions[i].Clone();
                    commission.CurrentEnrolment = needAmount;
                    commission.BringedAmount = needAmount;
                    // The gross-up is built in two parts: first the percent part, needAmount × 100
                    // / (100 − Percent) − needAmount, then AbsoluteAmount on top. Example: 95 at
                    // 2% plus 3 gives about 1.94 + 3 = 4.94, whereas GetCommissionReverse grosses
                    // up the absolute part too and gets 5.
                    if (commission.Percent > 0)
                        commission.BringedAmount += needAmount * 100 / (100 - commission.Percent) - needAmount;
                    if (commission.AbsoluteAmount > 0)
                        commission.BringedAmount += commission.AbsoluteAmount;
                    commission.CurrentAmount = commission.BringedAmount - needAmount;

                    // Clamping, rounding and discount follow the same order as in
                    // GetCommissionSpecial.
                    if (commission.MaxAmount > 0 && commission.CurrentAmount > commission.MaxAmount) commission.CurrentAmount = commission.MaxAmount;
                    if (commission.CurrentAmount < commission.MinAmount) commission.CurrentAmount = commission.MinAmount;

                    if (commission.Round == 1)
                    {
                        var remainder = commission.CurrentAmount - (int)commission.CurrentAmount;
                        if (remainder > 0) commission.CurrentAmount = (int)commission.CurrentAmount + 1;
                    }
                    else if (commission.Round > 0)
                    {
                        var intValue = (int)(commission.CurrentAmount * 100);
                        var roundValue = (int)(commission.Round * 100);
                        var remainder = intValue % roundValue;
                        if (remainder > 0)
                        {
                            intValue -= remainder;
                            intValue += roundValue;
                            commission.CurrentAmount = intValue / 100m;
                        }
                    }
                    if (discount > 0) commission.CurrentAmount *= ((100 - discount) / 100);
                    commission.CurrentAmount = Math.Round(commission.CurrentAmount, 2, MidpointRounding.AwayFromZero);

                    // The brought amount is rebuilt from the final fee.
                    commission.BringedAmount = needAmount + commission.CurrentAmount;

                    // Only the upper bound is checked here. With rows sorted by FromAmount, the
                    // first row whose ToAmount is 0 or above the brought amount is returned.
                    if (commission.ToAmount == 0 || commission.ToAmount > commission.BringedAmount)
                    {
                        return commission;
                    }
                }
                // When no row fits, the fee is zero and the requested amount is both brought and
                // enrolled.
                return new Commission { BringedAmount = needAmount, CurrentAmount = 0, CurrentEnrolment = needAmount };
            }
        }


        /// <summary>
        /// Получение комиссии и наилучшей ставки для оплаты
        /// </summary>
        /// <param name="payAmount"></param>
        /// <param name="itemMinAmount"></param>
        /// <param name="payment"></param>
        /// <param name="isPersonalCab"></param>
        /// <param name="residue"></param>
        /// <param name="action"></param>
        /// <returns></returns>
        public Commission GetBestCommission(decimal payAmount, decimal itemMinAmount, Payment payment, bool isPersonalCab, decimal residue, Action action)
        {
            Commission commission;
            // A positive payAmount is a requested credit, so the fee is computed in reverse;
            // otherwise the whole residue is treated as inserted and split forward. The type is
            // Personal for a personal cabinet and Simple otherwise, emoney is false, and a
            // non-empty payment.Commissions replaces the tariffs.
            if (payAmount > 0)
            {
                Logs.Payments.Info("Запрашиваемая сумма на счет {0}", payAmount);
                // The time of day of the payment's creation selects the tariff window.
                commission = GetCommissionReverse(payment.ItemId, payAmount, payment.Created.TimeOfDay.Ticks, isPersonalCab ? PaymentType.Personal : PaymentType.Simple, false, payment.Commissions);
                Logs.Payments.Debug("Fee 290: enrolment - {0}, fee - {1}, bringed - {2}", commission.CurrentEnrolment, commission.CurrentAmount, commission.BringedAmount);
                // The brought amount must fit within residue; otherwise action runs first and the
                // exception follows.
                if (commission.BringedAmount > residue)
                {
                    action?.Invoke();
                    throw new InvalidOperationException("Requested amount is less than residue amount");
                }
            }
            else
            {
                commission = GetCommission(payment.ItemId, residue, payment.Created.TimeOfDay.Ticks, isPersonalCab ? PaymentType.Personal : PaymentType.Simple, false, payment.Commissions);
                Logs.Payments.Debug("Fee 302: enrolment - {0}, fee - {1}, total - {2}", commission.CurrentEnrolment, commission.CurrentAmount, residue);
                // After the forward split, the enrolled part must reach itemMinAmount; otherwise
                // action runs first and the exception follows.
                if (commission.CurrentEnrolment < itemMinAmount)
                {
                    action?.Invoke();
                    throw new InvalidOperationException("Requested amount is less than residue amount");
                }
            }

            return commission;
        }
    }
}
