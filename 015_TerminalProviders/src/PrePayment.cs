/*
 * Pairs a request carrying a payer identifier, a type and an array of cheque data with a response
 * that returns a payment status and a message.
 */
using Terminal.Entities;

namespace Terminal.Providers
{
    public class PrePaymentRequest : BaseRequest
    {
        public string PayerIdent { get; set; }
        public string Type { get; set; }
        public PrePaymentData[] ChequeIdsList { get; set; }

        /// <summary>
        /// Stores each argument as given; null values and empty arrays are not rejected.
        /// </summary>
        public PrePaymentRequest(string payerIdent, string type, PrePaymentData[] chequeIdsList) : base("PrePayment")
        {
            PayerIdent = payerIdent;
            Type = type;
            ChequeIdsList = chequeIdsList;
        }
    }


    public class PrePaymentResponse : BaseResponce
    {
        public PaymentStatus Status { get; set; }
        public string AnswerMessage { get; set; }
    }
}
