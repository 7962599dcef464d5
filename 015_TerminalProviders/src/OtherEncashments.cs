/*
 * Pairs a request that carries a numeric request id with a response holding an array of encashment
 * components.
 */
using Terminal.Entities;

namespace Terminal.Providers
{
    public class OtherEncashmentsRequest : BaseRequest
    {
        /// <summary>
        /// Passes the fixed string GetOtherEncashment to the base constructor.
        /// </summary>
        public OtherEncashmentsRequest(uint requestId) : base("GetOtherEncashment")
        {
            this.RequestId = requestId;
        }
        public uint RequestId { get; set; }
    }

    public class OtherEncashmentsResponce : BaseResponce
    {
        public OtherEncashmentComponents[] Tickets { get; set; }
    }
}
