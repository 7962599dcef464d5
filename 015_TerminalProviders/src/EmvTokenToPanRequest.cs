/*
 * Request that passes "GetNfcPanByToken" to BaseRequest with an encashment guid and an Nfc map.
 */
using Newtonsoft.Json;
using System.Collections.Generic;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class EmvTokenToPanRequest : BaseRequest
    {
        public ulong EncashmentGuid { get; set; }
        public Dictionary<string, object> Nfc { get; set; }

        public EmvTokenToPanRequest(ulong encashmentGuid, string token)
            : base("GetNfcPanByToken")
        {
            EncashmentGuid = encashmentGuid;
            // The map is created with capacity 2, but the constructor stores only the token, under
            // the key "Token".
            Nfc = new Dictionary<string, object>(2);
            Nfc.Add("Token", token);
        }
    }
}
