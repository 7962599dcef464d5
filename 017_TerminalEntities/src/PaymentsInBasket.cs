/*
 * Describes one basket: the inserted notes, the payments they fund, login data, discount, change
 * and bonus. The constructor sets up an empty payments array, a note list and a fraud list, and
 * records the encashment id. Clone copies the basket with shared lists but cloned payments.
 * GetTotalAmountOfNotes sums the inserted nominals. GeneratePackageId derives an id from CreatedDT
 * and stamps it on every payment as GroupId, so CreatedDT must be set before it runs. ToString
 * gives indented JSON that leaves out null values and JsonIgnore properties.
 */
using System;
using System.Collections.Generic;

using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Entities {
    public class PaymentsInBasket {
        /// <summary>
        /// Payments starts as an empty array rather than null, so Clone and GeneratePackageId work
        /// on a new basket.
        /// </summary>
        public PaymentsInBasket(ulong incassationUid) {
            Payments = Array.Empty<IPayment>();
            Nominals = new List<MoneyNominalForPay>(20);
            EncashmentGuid = incassationUid;
            Fraud = new List<int>(3);
        }

        public string Command { get; set; }

        public string Login { get; set; }
        public string Password { get; set; }

        public string ClientKey { get; set; }

        public bool IsDistributed { get; set; }

        public ulong Ident { get; set; }

        public ulong PackageId { get; set; }

        /// <summary> List of Nominal and Serial number for check money notes </summary>
        public List<MoneyNominalForPay> Nominals { get; set; }

        [Obsolete("Notes is deprecated, please use Nominals instead")]
        public NoteList Notes { get; set; }

        /// <summary> POS-machine info </summary>
        public Dictionary<string, object> POS { get; set; }

        public string Receipt { get; set; }

        public int RejectedNotes { get; set; }

        [JsonIgnoreAttribute]
        public PaymentStatus Status { get; set; }

        /// <summary> Incassation package guid.</summary>
        public ulong EncashmentGuid { get; set; }
        public ulong PosEncashmentGuid { get; set; }

        [JsonIgnoreAttribute]
        public DateTime CreatedDT { get; set; }

        public string Time { get; set; }

        /// <summary>
        /// Every element must be non-null when Clone or GeneratePackageId runs, since both call
        /// members on each one.
        /// </summary>
        public IPayment[ ] Payments { get; set; }

        public int Discount { get; set; }

        public uint PackageOrderId { get; set; }

        /// <summary> Сдача, отдавать клиенту </summary>
        public Decimal Change { get; set; }

        /// <summary> Бонус = PaymentsInBasket - Payments - Change - на нужды интернета </summary>
        public Decimal Bonus { get; set; }

        public int EMoneyPaymentId { get; set; }
        public int Assistance { get; set; }
        public string PayerIdent { get; set; }
        public string ConfirmCode { get; set; }
        public string ConfirmCodeTime { get; set; }

        [JsonIgnoreAttribute]
        public PayType PayMethodAvailable { get; set; }

        public List<int> Fraud { get; set; }

        public override string ToString() {
            JsonSerializerSettings jsonSerializerSettings = new JsonSerializerSettings();
            jsonSerializerSettings.NullValueHandling = NullValueHandling.Ignore;
            jsonSerializerSettings.Formatting = Formatting.Indented;
            return JsonConvert.SerializeObject(this, jsonSerializerSettings);
        }

        /// <summary>
        /// Nominals, POS and Fraud are the same instances as in the original. Each payment is
        /// cloned through its own Clone, so the amounts on the copy's payments can change without
        /// touching the original's.
        /// </summary>
        public PaymentsInBasket Clone() {
            // EncashmentGuid goes to the constructor and again to the initializer with the same
            // value, and the constructor's fresh lists are replaced by the shared ones.
            var temp = new PaymentsInBasket(EncashmentGuid) {
                ClientKey = ClientKey,
                Command = Command,
                CreatedDT = CreatedDT,
                Discount = Discount,
                Change = Change,
                Bonus = Bonus,
                PackageOrderId = PackageOrderId,
                Ident = Ident,
                IsDistributed = IsDistributed,
                Login = Login,
                Nominals = Nominals,
                PackageId = PackageId,
                Password = Password,
                RejectedNotes = RejectedNotes,
                Status = Status,
                Time = Time,
                Payments = new IPayment[Payments.Length],
                Receipt = Receipt,
                POS = POS,
                PosEncashmentGuid = PosEncashmentGuid,
                EncashmentGuid=EncashmentGuid,
                EMoneyPaymentId = EMoneyPaymentId,
                Fraud = Fraud,
                Assistance = Assistance,
                PayerIdent = PayerIdent,
                ConfirmCode = ConfirmCode,
                ConfirmCodeTime = ConfirmCodeTime,
                PayMethodAvailable = PayMethodAvailable
            };
            // Fills the new array in the same order; a payment whose Clone result is not an
            // IPayment leaves null in its slot.
            for (var ind = 0; ind < Payments.Length; ind++) {
                temp.Payments[ind] = Payments[ind].Clone() as IPayment;
            }
            return temp;
        }

        /// <summary>
        /// Adds the Nominal of each entry, so an empty list gives 0 and a null Nominals list
        /// throws.
        /// </summary>
        public decimal GetTotalAmountOfNotes() {
            var sum = 0m;
            foreach (var nom in Nominals) {
                sum += nom.Nominal;
            }
            return sum;
        }

        /// <summary>
        ///   PackageId is a number of seconds since 2010-01-01 00:00:00
        /// </summary>
        public void GeneratePackageId(uint pointId) {
            // Takes the seconds between CreatedDT and the fixed reference date, with Math.Abs
            // turning earlier dates positive and the cast dropping fractions. A CreatedDT one day
            // and 30 seconds after the reference gives 86430.
            PackageId = (ulong)Math.Abs(CreatedDT.Subtract(new DateTime(2010, 1, 1)).TotalSeconds);
            // Every payment in the basket gets this id as its GroupId, which ties them to the
            // package.
            foreach (var pay in Payments)
                pay.GroupId = PackageId;
        }
    }
}
