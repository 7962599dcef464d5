/*
 * Settings for an internet top-up payment: whether it is allowed, its type, the phone, the minimum
 * threshold, the amount, the day, the operator and whether it is completed.
 */
using Terminal.Entities;

namespace Terminal.Entities {
    public class PaymentInternet
    {
        public bool Allow { get; set; }
        public TypePay Type { get; set; }
        public string Phone { get; set; }
        public float MinTreshold { get; set; }
        public int AmountPay { get; set; }
        public int Day { get; set; }
        public bool IsComplitted { get; set; }
        public int OperatorID { get; set; }
    }
}
