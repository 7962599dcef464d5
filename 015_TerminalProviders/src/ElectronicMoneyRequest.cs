/*
 * Request that passes "EMoneyDebit" to BaseRequest with an account, a password, a client-set
 * payment id and per-cheque amounts; the constructor turns a map of cheque id to amount into
 * Cheque entries, and ToString writes indented JSON without nulls or defaults.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class ElectronicMoneyRequest : BaseRequest
    {
        public long Account { get; set; }

        public Cheque[] Cheques { get; set; }

        //
        // Summary:
        //     ИД для связки оплат между собой задается на клиенте
        public int EMoneyPaymentId { get; set; }

        public string PersonPassword { get; set; }

        public ElectronicMoneyRequest(long account = 0L, Dictionary<uint, float> payAmount = null, string personPassword = null, int emoneyPaymentID = 0)
            : base("EMoneyDebit")
        {
            Account = account;
            PersonPassword = personPassword;
            EMoneyPaymentId = emoneyPaymentID;
            if (payAmount != null)
            {
                List<Cheque> list = new List<Cheque>();
                foreach (KeyValuePair<uint, float> item in payAmount)
                {
                    // Only pairs with a nonzero id and an amount above zero are kept, and a NaN
                    // amount fails too: {5: 10.5, 0: 3, 7: 0} leaves only cheque 5 with 10.5.
                    if (item.Key > 0 && item.Value > 0f)
                    {
                        Cheque cheque = new Cheque
                        {
                            ChequeId = item.Key,
                            Amount = item.Value
                        };
                        list.Add(cheque);
                    }
                }
                // If nothing survives, Cheques is null and ToString omits it rather than writing
                // an empty array; a null map leaves it null too.
                Cheques = ((list.Count > 0) ? list.ToArray() : null);
            }
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Formatting = Formatting.Indented,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }
    }
}
