using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using ProtoBuf;


namespace Terminal.Entities
{
    /// <summary>
    /// Payment being built at the kiosk. Members marked JsonIgnore are left out of its JSON form.
    /// </summary>
    [Serializable]
    public class Payment
    {
        /// <summary>
        /// Lists start empty, so code can add without null checks. Created takes local time.
        /// </summary>
        public Payment()
        {
            DisplayData = new Dictionary<string, string>();
            AdditionalIdents = new List<string>();
            AdditionalAccountsGet = new List<AdditionalAccount>(5);
            AdditionalAccounts = new List<AdditionalAccountSend>(5);
            Nominals = new List<MoneyNominalForPay>(20);
            Created = DateTime.Now;
            Fraud = new List<int>(3);
        }

        public string Cheque { get; set; }
        public string Receipt { get; set; }                                                                     // Данные для печати слипа
        public ulong Id { get; set; }
        public string TransactionId { get; set; }               //присваивается если карточный платеж. содержит в себе Id-операции biller + id - события терминала
        public int ItemId { get; set; }
        public ulong Ident { get; set; }
        public List<string> AdditionalIdents { get; set; }
        public decimal TotalAmount { get; set; }
        public decimal AmountToCredited { get; set; }               //Сумма, зачисляемая на счет
        public decimal CommissionAmount { get; set; }               //Сумма комиссии
        public decimal DesiredAmount { get; set; }
        public List<MoneyNominalForPay> Nominals { get; set; }
        [Obsolete("Use Nominals instead")]
        public NoteList Notes { get; set; }
        public PaymentStatus Status { get; set; }
        public PaymentType Type { get; set; }
        public DateTime Created { get; set; }
        public DateTime Complited { get; set; }
        public ulong IncassationUid { get; set; }
        public ulong PosEncashmentGuid { get; set; }          //Для Incass, если пос может брать сдачу, и установлен флаг использования, то сюда кладем его айдишник.
        public int RejectedNotes { get; set; }                //Количество дефектных банкнот, не принятых бумажным акцептором
        public object Tag { get; set; }
        public Dictionary<string, object> POS { get; set; }          //данные, полученные в ходе процесса оплаты TipPosPay - Ответ на вопрос финальная сумма
        public Dictionary<string, string> DisplayData { get; set; }     // Динамические данные, которые будут в  слипе, если есть карта лояльности
        public DataForPrint[] PrintData { get; set; }
        [JsonIgnore]
        public List<AdditionalAccount> AdditionalAccountsGet { get; set; } //Вспомогательные поля, необходимые для платежа. В них вводим данные, после этого переносим в AdditionalAccount. Записываем в БД
        [JsonIgnore]
        public SkipAndAccountsVariants SkipAndVariantsAccount { get; set; }
        public uint PaymentSystemId { get; set; }
        public List<AdditionalAccountSend> AdditionalAccounts { get; set; }
        public ulong GroupId { get; set; }
        public bool FromPersonalCab { get; set; }
        public Commission[] Commissions { get; set; }
        public Commission[] AcquiringCommissions { get; set; }           //комиссии эквайринга, если есть - то существует отображение страницы платежа через пользовательский эквайринг
        public int MasterPassCardId { get; set; }
        public int AcquiringStatus { get; set; }        // Только для транспортировке данных от пользоательского эквайринга в данные платежа DisplayData
        public int AcquiringTransactionId { get; set; }  // Только для транспортировки данных от пользовательского эквайринга в данные платежа DisplayData
        public string AcquiringMerchantId { get; set; }  // Только для транспортировки данных от пользовательского эквайринга в данные платежа DisplayData
        public string AcquiringConfirmUrl { get; set; }
        public PaymentsBundle PaymentsBundle { get; set; }
        [JsonIgnore]
        public string AnswerMessage { get; set; }
        public int EMoneyPaymentId { get; set; }
        public int Assistance { get; set; }
        public string[] HardwareSignal { get; set; }
        public string PayerIdent { get; set; } //На клиенте Bip3000 получаем, на Box создаем. 
        public string ConfirmCode { get; set; } //На клиенте Bip3000 получаем, на Box создаем. Только при FastPayment = true.
        public string AuthorizationTime { get; set; } 
        [JsonIgnore]
        public PayType PayMethodAvailable { get; set; }
        [JsonIgnore]
        public bool NeedAuth { get; set; } //При NeedAuth = true пока не шлем деньги на терминал, запрашивать авторизацию не нужно, чтобы не было задвоения авторизации при зачислениии денег.
        [JsonIgnore]
        public string UserPhoneNumber { get; set; }
        public decimal NonAuthLimit { get; set; }
        public List<int> Fraud { get; set; }
        [JsonIgnore]
        public Identification ClientIdentification { get; set; } // Все, что известно об идентификации пользователя
        [JsonIgnore]
        public string PushProvider { get; set; } //Адрес Push-а для отправки результатов обработки карточного платежа

        /// <summary>
        /// A cheque of "-1" counts as none. Without a cheque or extra idents, the hash comes from
        /// the creation time in whole seconds.
        /// </summary>
        public override int GetHashCode()
        {
            if (Cheque != null && Cheque != "-1")
                return Cheque.GetHashCode();
            if (AdditionalIdents != null && AdditionalIdents.Count > 0)
                return string.Join(";", AdditionalIdents).GetHashCode();

            return ((long)(Created - new DateTime(2016, 1, 1)).TotalSeconds).ToString().GetHashCode();
        }

        public override string ToString()
        {
            var settings = new JsonSerializerSettings();
            settings.NullValueHandling = NullValueHandling.Ignore;
            settings.Formatting = Formatting.Indented;
            return JsonConvert.SerializeObject(this, settings);
        }

        /// <summary>
        /// Builds a basket from the bundle and splits the inserted cash among its payments. Throws
        /// if PaymentsBundle is null.
        /// </summary>
        public PaymentsInBasket ConvertBundleToBasket(uint pointId, bool lastPayment)
        {
            if (PaymentsBundle == null)
                throw new InvalidOperationException("Ссылка на группу платежей не задана");
            var paymentsInBasket = new PaymentsInBasket(IncassationUid);
            paymentsInBasket.PosEncashmentGuid = PosEncashmentGuid;
            paymentsInBasket.CreatedDT = Created;
            paymentsInBasket.Discount = PaymentsBundle.Discount;
            paymentsInBasket.Ident = PaymentsBundle.Ident;
            paymentsInBasket.IsDistributed = true;
            // The same Nominals list is shared with the basket, not copied.
            paymentsInBasket.Nominals = Nominals;
            // Set Nominals before generating the package id and distributing the money.
            paymentsInBasket.GeneratePackageId(pointId);
            paymentsInBasket.POS = POS;
            paymentsInBasket.Receipt = Receipt;
            paymentsInBasket.RejectedNotes = RejectedNotes;
            paymentsInBasket.Fraud = Fraud;
            paymentsInBasket.Time = paymentsInBasket.CreatedDT.ToString("yyyy-MM-dd HH:mm:ss");

            if (paymentsInBasket.Nominals.Count > 0)
            {
                // DistributeMoney reduces totalAmount by reference, leaving what could not be
                // placed.
                var totalAmount = paymentsInBasket.GetTotalAmountOfNotes();
                PaymentsBundle.DistributeMoney(ref totalAmount, paymentsInBasket.PosEncashmentGuid > 0, IncassationUid, lastPayment, 
                    PaymentsBundle.Discount);

                // Money left over after distribution is kept as an extra Residue payment, so the
                // inserted cash is still fully accounted for.
                if (totalAmount > 0)
                {
                    var reminder = new PaymentReduced();
                    reminder.ChequeId = string.Empty;
                    reminder.ItemId = 1080;
                    reminder.PaymentType = PaymentType.Residue;
                    reminder.PayAmount = reminder.TotalAmount = totalAmount;
                    var correctPayments = new List<PaymentReduced>(PaymentsBundle.Payments);
                    correctPayments.Add(reminder);
                    paymentsInBasket.Payments = correctPayments.ToArray();
                }
                else
                    paymentsInBasket.Payments = PaymentsBundle.Payments;
            }
            else if (paymentsInBasket.PosEncashmentGuid > 0)
            {
                var totalAmount = this.TotalAmount;
                PaymentsBundle.DistributeMoney(ref totalAmount, paymentsInBasket.PosEncashmentGuid > 0, IncassationUid, lastPayment, 
                    PaymentsBundle.Discount);
                paymentsInBasket.Payments = PaymentsBundle.Payments;
            }

            return paymentsInBasket;
        }
    }
}
