/*
 * Picks out the additional requisites whose Condition.Display names the stage at which they are
 * collected: "beforeFundsInput" for the before-payment method and "afterPay" for the after-payment
 * one. Both methods return null, never an empty array, when the input is null, is empty or has no
 * match, so callers only need to test for null.
 */
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Выбор дополнительных реквизитов по стадии получения
    /// </summary>
    public static class AdditionalAccountHelper
    {
        public static AdditionalAccount[] GetAdditionalAccountBeforePay(IEnumerable<AdditionalAccount> additionals)
        {
            if (additionals == null || !additionals.Any())
                return null;

            AdditionalAccount[] accounts = additionals
                .Where(a => a.Condition != null && !string.IsNullOrEmpty(a.Condition.Display) && a.Condition.Display == "beforeFundsInput")
                .ToArray();

            return accounts.Any() ? accounts : null;
        }

        public static AdditionalAccount[] GetRequiredAdditionalAccountAfterPay(IEnumerable<AdditionalAccount> additionals)
        {
            if (additionals == null || !additionals.Any())
                return null;

            AdditionalAccount[] accounts = additionals
                .Where(arg => arg.Condition != null && !string.IsNullOrEmpty(arg.Condition.Display) && arg.Condition.Display == "afterPay")
                .ToArray();

            return accounts.Any() ? accounts : null;
        }
    }
}
