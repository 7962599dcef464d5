using System;
using Newtonsoft.Json;

namespace Terminal.Entities
{
    /// <summary>
    /// Описывает не зачисленные банкноты 
    /// </summary>
    public class FreeBanknote
    {
        /// <summary>
        /// Номинал банкноты
        /// </summary>
        public decimal Nominal { get; set; }

        /// <summary>
        /// Тип банкноты
        /// </summary>
        public MoneyType Type { get; set; }

        /// <summary>
        /// GUID инкасса при котором была обнаружена банкнота
        /// </summary>
        public ulong IncassGuid { get; set; }

        /// <summary>
        /// Дата создания
        /// </summary>
        public DateTime Date { get; set; }

        /// <summary>
        /// Статус банкноты 
        /// 
        /// 0 - не выдана 
        /// 1 - выдана
        /// </summary>
        public byte Status { get; set; }

        /// <summary>
        /// Date is the local creation time and Status starts at 0, meaning not yet issued.
        /// </summary>
        public FreeBanknote(decimal nominal, MoneyType type, ulong incassGuid)
        {
            this.IncassGuid = incassGuid;
            this.Date = DateTime.Now; 
            this.Nominal = nominal;
            this.Type = type;
            this.Status = 0;
        }

        /// <summary>
        /// Uses default settings, so null fields appear in the JSON.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
