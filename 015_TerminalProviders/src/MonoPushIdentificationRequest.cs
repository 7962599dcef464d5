/*
 * Request that passes "monoPushIdentification" to BaseRequest with a cheque id parsed from text.
 */
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class MonoPushIdentificationRequest : BaseRequest
    {
        public uint ChequeId { get; set; }

        public MonoPushIdentificationRequest(string chequeId)
            : base("monoPushIdentification")
        {
            // Null, non-numeric, negative or too-large text throws; "42" becomes 42.
            ChequeId = uint.Parse(chequeId);
        }
    }
}
