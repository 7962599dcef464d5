using System;
using ProtoBuf;

namespace Terminal.Entities
{
    /// <summary>
    /// Field numbers 1 to 8 fix the binary layout; reusing one breaks older messages.
    /// </summary>
    [Serializable]
    [ProtoContract]
    public class Hardware
    {
        /// <summary>
        /// Экран 
        /// 
        /// 0 - не активен
        /// 99 - активен
        /// </summary>
        [ProtoMember(1)]
        public byte Screen { get; set; }

        /// <summary>
        /// Приемник купюр (валидатор)
        /// </summary>
        [ProtoMember(2)]
        public string VP { get; set; }

        /// <summary>
        /// Приемник металла (монет) (валидатор)
        /// </summary>
        [ProtoMember(3)]
        public string VS { get; set; }

        /// <summary>
        /// Порт валидатора
        /// </summary>
        [ProtoMember(4)]
        public string VPort { get; set; }

        /// <summary>
        /// Модуль печати
        /// </summary>
        [ProtoMember(5)]
        public string PP { get; set; }

        /// <summary>
        /// Порт принтера
        /// </summary>
        [ProtoMember(6)]
        public string PPort { get; set; }

        /// <summary>
        /// Скорость коммуникации с принтером
        /// 
        /// для дефолтного значения 115200
        /// </summary>
        [ProtoMember(7)]
        public int PB { get; set; }

        /// <summary>
        /// FS has proto number 8.
        /// </summary>
        [ProtoMember(8)]
        public string FS { get; set; }
    }
}
