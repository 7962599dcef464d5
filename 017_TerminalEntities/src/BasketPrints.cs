/*
 * Print data for one cheque and payment of a paid basket.
 */
namespace Terminal.Entities {
    public class BasketPrints {
        public long ChequeId { get; set; }

        public ulong PaymentId { get; set; }

        public DataForPrint[] Print { get; set; }
    }
}
