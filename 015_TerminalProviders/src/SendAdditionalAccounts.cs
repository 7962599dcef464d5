/*
 * Request that passes "SendAdditionalAccounts" to BaseRequest with a cheque id and an array of
 * AdditionalAccountSend entries; ToString serializes it as indented JSON that omits null and
 * default-valued members.
 */
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class SendAdditionalAccounts : BaseRequest
    {
        //
        // Summary:
        //     Id чека
        public ulong ChequeId { get; set; }

        //
        // Summary:
        //     COntieners AddInfoCheque, IsPartnerCode, ProviderRecipientId, ValueCheque
        public AdditionalAccountSend[] AdditionalAccounts { get; set; }

        public SendAdditionalAccounts(ulong chequeId, AdditionalAccountSend[] additionalAccounts)
            : base("SendAdditionalAccounts")
        {
            ChequeId = chequeId;
            // The caller's array is kept by reference, so later changes to it show up in the
            // serialized output.
            AdditionalAccounts = additionalAccounts;
        }

        public override string ToString()
        {
            // A null AdditionalAccounts array or a ChequeId of 0 is left out of the JSON entirely.
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }
    }
}
