/*
 * Describes one commission rule for an item: fixed amount, percent, amount and time ranges, min
 * and max bounds, rounding and type, plus running amounts. Clone makes a separate copy, and
 * ToValue packs the ids, a JSON form of the whole object and the numeric type into one tuple
 * string.
 */
using System;
using Newtonsoft.Json;

namespace Terminal.Entities
{
    [Serializable]
    public class Commission
    {
        public ulong Id { get; set; }

        public ushort ItemId { get; set; }

        public decimal AbsoluteAmount { get; set; }

        public decimal Percent { get; set; }

        public decimal FromAmount { get; set; }

        public decimal ToAmount { get; set; }

        public decimal MinAmount { get; set; }

        public decimal MaxAmount { get; set; }

        public DateTime FromTime { get; set; }

        public DateTime ToTime { get; set; }

        public decimal Round { get; set; }

        public CommissionType CommissionType { get; set; }

        public decimal CurrentAmount { get; set; }

        public decimal CurrentEnrolment { get; set; }

        public decimal BringedAmount { get; set; }

        /// <summary>
        /// Builds a new instance and assigns the properties one by one. All of them are value types
        /// or DateTime, so the copy shares no state with the source.
        /// </summary>
        public Commission Clone()
        {
            var newObj = new Commission();
            newObj.Id                 = this.Id;
            newObj.ItemId             = this.ItemId;
            newObj.AbsoluteAmount     = this.AbsoluteAmount;
            newObj.Percent            = this.Percent;
            newObj.FromAmount         = this.FromAmount;
            newObj.ToAmount           = this.ToAmount;
            newObj.MinAmount          = this.MinAmount;
            newObj.MaxAmount          = this.MaxAmount;
            newObj.FromTime           = this.FromTime;
            newObj.ToTime             = this.ToTime;
            newObj.Round              = this.Round;
            newObj.CommissionType     = this.CommissionType;
            newObj.CurrentAmount      = this.CurrentAmount;
            newObj.CurrentEnrolment   = this.CurrentEnrolment;
            return newObj;
        }

        /// <summary>
        /// Yields (Id, ItemId, 'json', type), with the enum cast to its integer value. For example,
        /// Id 5, ItemId 3 and a type whose value is 2 give (5, 3, '{...}', 2).
        /// </summary>
        public string ToValue()
        {
            return string.Format("({0}, {1}, '{2}', {3})", this.Id, this.ItemId, JsonConvert.SerializeObject(this), (int)this.CommissionType);
        }
    }

}
