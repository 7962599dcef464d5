/*
 * Purpose text for an item in two languages, rendered as a values tuple that refers to numbered
 * parameters.
 */
namespace Terminal.Entities
{
    public class PaymentPurpose
    {
        public long ItemId { get; set; }
        public string Ua { get; set; }
        public string Ru { get; set; }

        /// <summary>
        /// Takes the ru text before the ua text, which is the reverse of the property order.
        /// </summary>
        public PaymentPurpose(long itemId, string ru, string ua)
        {
            ItemId = itemId;
            Ru = ru;
            Ua = ua;
        }

        public string ToValue(int n)
        {
            // The texts are not written inline but referenced as parameters, so ItemId 7 with n =
            // 3 gives (7, @param3Ua, @param3Ru).
            return string.Format("({0}, @param{1}Ua, @param{1}Ru)", ItemId, n);
        }
    }
}
