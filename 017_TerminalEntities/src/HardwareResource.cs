using System;
using ProtoBuf;

namespace Terminal.Entities
{
    /// <summary>
    /// Объект содержит информацию об аппаратной части
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class HardwareResource
    {
        /// <summary>
        /// Загрузка процессора в процентах
        /// </summary>
        [ProtoMember(1)]
        public byte LoadProccessor { get; set; }

        /// <summary>
        /// Размер используемой памяти в мегабайт
        /// </summary>
        [ProtoMember(2)]
        public short UsedMemory { get; set; }

        /// <summary>
        /// Размер свободной памяти в мегабайт
        /// </summary>
        [ProtoMember(3)]
        public short FreeMemory { get; set; }

        /// <summary>
        /// Температура CPU
        /// </summary>
        [ProtoMember(4)]
        public string TemperatureCPU { get; set; }

        /// <summary>
        /// Температура материнской платы
        /// </summary>
        [ProtoMember(5)]
        public string TemperatureMB { get; set; }

        /// <summary>
        /// Температура жесткого диска
        /// </summary>
        [ProtoMember(6)]
        public string TemperatureHD { get; set; }
    }
}
