/*
 * Request that passes "LoadLocalization" to BaseRequest and sets the Hash member it inherits.
 */
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class LoadLocalizationsRequest : BaseRequest
    {
        public LoadLocalizationsRequest(string hash)
            : base("LoadLocalization")
        {
            Hash = hash;
        }
    }
}
