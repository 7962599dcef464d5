/*
 * Request that passes "EncashmentMessage" to BaseRequest and carries only the cashier id given to
 * its constructor.
 */
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers
{
    public class EncashmentMessagesRequest : BaseRequest
    {
        public long CashierId { get; set; }

        public EncashmentMessagesRequest(long cashierId)
            : base("EncashmentMessage")
        {
            CashierId = cashierId;
        }
    }
}
