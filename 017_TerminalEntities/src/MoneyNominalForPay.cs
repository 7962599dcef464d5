/*
 * One accepted money nominal and its MoneyType, with the time it was recorded.
 */
using System;
using Newtonsoft.Json;

namespace Terminal.Entities
{
    [Serializable]
    public class MoneyNominalForPay
    {
        public decimal Nominal { get; set; }
        public MoneyType Type { get; set; }
        public string Time { get; set; }

        /// <summary>
        /// Time is stamped with the local clock as "yyyy-MM-dd HH:mm:ss" at construction.
        /// </summary>
        public MoneyNominalForPay(decimal nominal, MoneyType type)
        {
            Nominal = nominal;
            Type = type;
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
        }
    }
}
