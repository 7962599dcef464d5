using ProtoBuf;

namespace Terminal.Entities
{
    /// <summary>
    /// Объект содержащий информацию о подключении
    /// </summary>
    [ProtoContract]
    public class ConnectInfo
    {
        /// <summary>
        /// IP-адрес
        /// </summary>
        [ProtoMember(1)]
        public string IP { get; set; }

        /// <summary>
        /// Пинг
        /// </summary>
        [ProtoMember(2)]
        public long Ping { get; set; }

        /// <summary>
        /// Количество секунд, для определения режима Online или Offline.
        /// 
        /// Если значние равно 0 - считаем что соединение Online.
        /// Если значение не равно нулю - считаем что соединение Offline 
        /// и записываем кол-во секунд с момента опрапки сигнала.
        /// </summary>
        [ProtoMember(3)]
        public long DiscTime { get; set; }

        /// <summary>
        /// Количество секунд времени сеанса
        /// </summary>
        [ProtoMember(4)]
        public long ConTime { get; set; }

        /// <summary>
        /// Количество секунд прошедших с момента отключения
        /// </summary>
        [ProtoMember(5)]
        public int DurDisc { get; set; }

        /// <summary>
        /// Имя соединения
        /// </summary>
        [ProtoMember(6)]
        public string ConnectionName { get; set; }

        /// <summary>
        /// Объем входящего трафика
        /// </summary>
        [ProtoMember(7)]
        public string TrafIn { get; set; }

        /// <summary>
        /// Объем исходящего трафика
        /// </summary>
        [ProtoMember(8)]
        public string TrafOut { get; set; }

        /// <summary>
        /// Размер передаваемых пакетов
        /// </summary>
        [ProtoMember(9)]
        public string MTU { get; set; }

        /// <summary>
        /// Процент потерянных пакетов
        /// </summary>
        [ProtoMember(10)]
        public byte Lost { get; set; }
    }
}
