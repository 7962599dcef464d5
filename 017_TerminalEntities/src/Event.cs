using System;
using Newtonsoft.Json;
using ProtoBuf;

namespace Terminal.Entities 
{
    /// <summary>
    /// Событие от платежного терминала
    /// 
    /// Для Event используем свою сериализацию к строке.
    /// Это нужно для того, чтобы сохранить порядок полей. 
    /// Для каждого конкретного поля определен порядковый номер. 
    ///
    /// Поля которые начинаются с 1 отправляются на сервер или другому клиенту. 
    /// Остальные поля не отправляются.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class Event
    {
        /// <summary>
        /// ID события
        /// </summary>
        [ProtoMember(1)]
        public ulong ID { get; set; }

        /// <summary>
        /// Создатель события
        /// </summary>
        [ProtoMember(2)]
        public EventCreator Creator { get; set; }

        /// <summary>
        /// Тип события
        /// </summary>
        [ProtoMember(3)]
        public EventType Type { get; set; }

        /// <summary>
        /// Дата создания события
        /// </summary>
        [ProtoMember(4)]
        public string Date { get; set; }

        /// <summary>
        /// Доп. Буфер 
        /// 
        /// Может использоваться только определенными подсистемами, 
        /// которые понимают о чем идет речь
        /// </summary>
        [ProtoMember(5)]
        public byte[] Buff { get; set; }

        /// <summary>
        /// Value - тут может быть любой объект записаный в виде строки или JSON
        /// </summary>
        public object Value { get; set; }

        /// <summary>
        /// PointId and MemberId take proto numbers 6 and 7; Value has no number and never travels
        /// in the binary form.
        /// </summary>
        [ProtoMember(6)]
        public ushort PointId { get; set; }

        [ProtoMember(7)]
        public ushort MemberId { get; set; }

        /// <summary>
        /// Shared across all instances and only increased atomically, so two events created in the
        /// same 100 ms still differ.
        /// </summary>
        private static long _count;

        /// <summary>
        /// Объект события
        /// </summary>
        /// <param name="pointId">PointId - уникальный ID (0 - не указан)</param>
        public Event(uint pointId = 0)
        {
            // The ID is set at construction; Clone and deserialisation overwrite it afterwards.
            this.ID = GetId(pointId);
        }

        /// <summary>
        /// Возвращает уникальный ID события
        /// </summary>
        /// <param name="pointId"></param>
        /// <returns>ID события</returns>
        private static ulong GetId(uint pointId)
        {
            // Increment runs before the branch so both ID formats consume a counter value.
            var i = System.Threading.Interlocked.Increment(ref _count);

            ulong id;
            if (pointId != 0)
            {
                // Point ID digits are followed by the count of 100 ms ticks since 2015-01-01 plus
                // the counter; point 12 with 50000 ticks and counter 3 gives 1250003.
                var idString = pointId.ToString() +
                               ((long)Math.Abs(DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalMilliseconds / 100 + i)).ToString();
                // Throws OverflowException once the joined digits exceed the ulong range.
                id = Convert.ToUInt64(idString);
            }
            else
                id = (uint)(ulong)(DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalMilliseconds / 100) + (ulong)i;

            // Without a point, the tick count is truncated to uint before the counter is added, so
            // this form wraps rather than grows without bound.
            return id;
        }

        public override string ToString()
        {
            // Null fields are omitted, so the JSON carries only fields that were set.
            var settings = new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore };
            return JsonConvert.SerializeObject(this, settings);
        }

        public Event Clone()
        {
            // Buff is not copied, so the clone has no buffer; Value is shared, not copied.
            var evt =  new Event
            {
                Creator = this.Creator,
                Date = this.Date,
                ID = this.ID,
                MemberId = this.MemberId,
                PointId = this.PointId,
                Type = this.Type,
                Value = this.Value,
            };

            return evt;
        }
    }
}
