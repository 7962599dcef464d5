/*
 * Reply to a basket payment: a status, a time string and print data for each cheque.
 */
namespace Terminal.Entities {
    public class PayBasketResponce {
       public PaymentStatus Result {
           get;
           set;
       }

        public string Time {
            get;
            set;
        }

        public BasketPrints[] Prints { get; set; }
    }
}
