using ProtoBuf;

namespace Terminal.Entities
{
    [ProtoContract(SkipConstructor = true)]
    public class FailedCheckContract
    {
        /// <summary>
        /// Id поставщика
        /// </summary>
        [ProtoMember(1)]
        public long ItemId { get; set; }

        /// <summary>
        /// Номер против которого была попытка запустить платеж
        /// </summary>
        [ProtoMember(2)]
        public string Account { get; set; }

        /// <summary>
        /// Статус счетчика
        /// </summary>
        [ProtoMember(3)]
        public int Status { get; set; }

        /// <summary>
        /// The only constructor takes arguments, so protobuf-net needs its own setting to create
        /// instances without one.
        /// </summary>
        public FailedCheckContract(long itemId, string account, int status)
        {
            ItemId  = itemId;
            Account = account;
            Status  = status;
        }
    }
}
