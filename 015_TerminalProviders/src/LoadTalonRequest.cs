/*
 * Request that passes "GetTalon" to BaseRequest and carries only an item id.
 */
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class LoadTalonRequest : BaseRequest
    {
        public int ItemId { get; set; }

        public LoadTalonRequest(int itemId)
            : base("GetTalon")
        {
            ItemId = itemId;
        }
    }
}
