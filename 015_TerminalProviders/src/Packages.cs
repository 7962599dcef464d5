/*
 * Holds the JSON messages sent to and read from a server. Each request class passes its command
 * name to the BaseRequest constructor, which copies the credentials, client key and locale from
 * the static AppConfig and adds the local time and protocol version 21; the subclass constructor
 * then fills its own members. Requests become text through ToString, by default indented JSON
 * without null members; some classes override it to drop default values too, or to write compact
 * JSON with nulls kept. Replies are parsed with BaseResponce.FromString<T>. AppConfig must be
 * filled before requests are built, since its values are copied at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using System.Collections.Concurrent;
using Terminal.Service.Loging;
using Newtonsoft.Json;

namespace Terminal.Providers
{
    /// <summary>
    /// Every BaseRequest constructor copies these values into the new request, so changing them
    /// later does not affect requests already built. Any value left null is omitted by the default
    /// ToString.
    /// </summary>
    public static class AppConfig
    {
        public static string Login { get; set; }
        public static string Password { get; set; }
        public static string ClientKey { get; set; }
        public static string Locale { get; set; }
    }

    /// <summary>
    /// Envelope shared by every request. Subclass members and these members end up side by side in
    /// one flat JSON object.
    /// </summary>
    public class BaseRequest
    {
        public string Command { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public string ClientKey { get; set; }
        public string Time { get; set; }
        public uint Version { get; set; }
        public string Locale { get; set; }
        public string Hash { get; set; }

        /// <summary>
        /// The hash defaults to null, and the default ToString leaves a null hash out of the JSON,
        /// so only callers that pass a hash send one.
        /// </summary>
        public BaseRequest(string command, string hash = null)
        {
            Command = command;

            this.Login = AppConfig.Login;
            this.Password = AppConfig.Password;
            this.ClientKey = AppConfig.ClientKey;
            // Local clock time with no zone offset, in 24-hour format and at second precision.
            this.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Every request carries protocol version 21; no subclass here changes it.
            this.Version = 21U;
            this.Locale = AppConfig.Locale;
            this.Hash = hash;
        }

        public override string ToString()
        {
            // Only nulls are skipped, so value-type members such as Version or an ItemId of 0 are
            // still written. The output is indented over several lines.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this,new JsonSerializerSettings() { NullValueHandling=NullValueHandling.Ignore, Formatting=Formatting.Indented });
        }
    }

    /// <summary>
    /// Members shared by most replies. ResponseHotlink, ParkingTariffResponce and
    /// PaymentPurposeResponce declare their own Result instead of deriving from this class.
    /// </summary>
    public class BaseResponce
    {
        public PaymentStatus Result { get; set; }
        public string Time { get; set; }

        /// <summary>
        /// T is unconstrained, so this helper can parse any reply class, including those not
        /// derived from BaseResponce. By Newtonsoft defaults, JSON properties with no matching
        /// member are ignored, and members absent from the JSON keep their default values.
        /// </summary>
        public static T FromString<T>(string json)
        {
            return Newtonsoft.Json.JsonConvert.DeserializeObject<T>(json);
        }
    }

    public class PreVerifyRequest : BaseRequest
    {
        public int ItemId { get; set; }

        /// <summary>
        /// Passing null for the hash has the same effect as omitting it, so no hash is sent.
        /// </summary>
        public PreVerifyRequest(int itemId)
            : base("PreVerify", null)
        {
            this.ItemId = itemId;
        }
    }

    public class PreVerifyResponce : BaseResponce
    {
        public PayType PayMethodAvailable { get; set; }
    }

    public class SlideInfoRequest : BaseRequest
    {
        public string ImageName { get; set; }

        public SlideInfoRequest(string imgName)
            : base("ImageInfo")
        {
            ImageName = imgName;
        }
    }

    public class SlideRequest : BaseRequest
    {
        public string ImageName { get; set; }
        public int From { get; set; }

        /// <summary>
        /// The offset comes first in the argument list and the file name second.
        /// </summary>
        public SlideRequest(int from, string fileName)
            : base("Image")
        {
            From = from;
            ImageName = fileName;
        }
    }

    public class LoadScreensaversResponse : BaseResponce
    {
        public ScreenSaverSlide[] Screensavers { get; set; }
    }

    public class ErrorResponce : BaseResponce
    {
        public string Message { get; set; }
    }

    public class SlideInfoResponce : BaseResponce
    {
        public string MD5 { get; set; }
        public uint Size { get; set; }
    }

    public class PromoInfoResponce : BaseResponce
    {
        public PromoInfo[] Promo { get; set; }
    }

    public class AuthRequest : BaseRequest
    {
        public string CashierLogin { get; set; }
        public string CashierPassword { get; set; }

        /// <summary>
        /// The cashier's credentials go in CashierLogin and CashierPassword, next to the Login and
        /// Password copied from AppConfig, so both pairs appear in the same JSON object.
        /// </summary>
        public AuthRequest(string login, string password)
            : base("CashierAuth")
        {
            CashierLogin = login;
            CashierPassword = password;
        }
    }

    public class PaymentRequest : BaseRequest
    {
        public int PointId { get; set; }
        public ulong ChequeId { get; set; }

        public PaymentRequest(int pointId, ulong cheque)
            : base("FindPayment")
        {
            PointId = pointId;
            ChequeId = cheque;
        }
    }

    public class PaymentResponce : BaseResponce 
    { 
        public string Cheque { get; set; }
        public string ParkingTicket { get; set; }
        public DataForPrint[] Targets { get; set; }
    }

    /// <summary>
    /// Because it does not derive from BaseResponce, it has no Time member, and a Time value in the
    /// reply is dropped when parsed.
    /// </summary>
    public class ResponseHotlink
    {
        public PaymentStatus Result { get; set; }
        public Hotlink[] Hotlinks { get; set; }
        public ImgHotlinkInfo[] ConcatenatedImages { get; set; }
    }

    public class ParkingTariffResponce
    {
        public PaymentStatus Result { get; set; }
        public int Price { get; set; }
        public long ParkingId { get; set; }
    }

    public class PaymentPurposeResponce
    {
        public PaymentStatus Result { get; set; }
        public string Hash { get; set; }
        public PaymentPurpose[] PaymentPurpose { get; set; }
    }

    public class PersonalPaymentsRequest : BaseRequest
    {
        public ulong Session { get; set; }
        public string ConfirmationCode { get; set; }
        public byte Type { get; set; }

        /// <summary>
        /// Sent under the command "Auth". This is separate from AuthRequest, which uses
        /// "CashierAuth".
        /// </summary>
        public PersonalPaymentsRequest(ulong session, string confirmationCode, byte type)
            : base("Auth")
        {
            Session = session;
            ConfirmationCode = confirmationCode;
            Type = type;
        }
    }

    public class PersonalPreAuthRequest :BaseRequest
    {
        public ulong Account { get; set; }

        public PersonalPreAuthRequest(ulong account)
            : base("PreAuth")
        {
            Account = account;
        }
    }

    public class PayerIdentConfirmRequest : BaseRequest
    {
        public string PayerIdent { get; set; }
        public int AuthType { get; set; }
        public string[] ChequeIds { get; set; }

        /// <summary>
        /// The command string is the class name itself. chequeIds is kept by reference, not copied,
        /// so edits the caller makes to that array before serialization show up in the JSON.
        /// </summary>
        public PayerIdentConfirmRequest(string payerIdent, int authType, string[] chequeIds)
               : base("PayerIdentConfirmRequest")
        {
            PayerIdent = payerIdent;
            AuthType = authType;
            ChequeIds = chequeIds;            
        }
    }

    public class PayerIdentConfirmResponce : BaseResponce
    {
        public string ConfirmCode { get; set; }
        public string AnswerMessage { get; set; }
        public int ConfirmCodeTimeExpireSeconds { get; set; }
        public ChequeIdsLimit[] ChequeIdsLimits { get; set; }
    }

    public class ChequeIdsLimit
    {
        public string ChequeId { get; set; }
        public Dictionary<string, string> Display { get; set; }
    }

    public class DeletePersonalPaymentsRequest : BaseRequest
    {
        public int[] RequisiteIds { get; set; }

        /// <summary>
        /// The array is kept by reference. A null array is omitted by the default ToString, while
        /// an empty one is sent as [].
        /// </summary>
        public DeletePersonalPaymentsRequest(int[] details)
            : base("DeleteRequisites")
        {
            RequisiteIds = details;
        }
    }

    public class AddMyPaymentRequest : BaseRequest
    {
        public int ChequeId { get; set; }
        public ulong Ident { get; set; }

        public AddMyPaymentRequest(int chequeId, ulong ident)
            : base("UserRequisite")
        {
            ChequeId = chequeId;
            Ident = ident;
        }
    }

    public class LinkMasterPassWallet : BaseRequest
    {
        public ulong Session { get; set; }
        public string ConfirmationCode { get; set; }

        public LinkMasterPassWallet(ulong session, string confirmationCode)
            : base("LinkMasterPassWallet")
        {
            Session = session;
            ConfirmationCode = confirmationCode;
        }
    }

    public class MasterPassCheckRequest : BaseRequest
    {
        public int ChequeId { get; set; }

        public MasterPassCheckRequest(int chequeId)
            : base("Check")
        {
            ChequeId = chequeId;
        }
    }

    public class MasterPassResponce : BaseResponce
    {
        public Card[] Cards { get; set; }
        public string Description { get; set; }
    }

    public class SavePersonProfile : BaseRequest
    {
        public string Email { get; set; }
        public ulong Ident { get; set; }

        public SavePersonProfile(string email, ulong ident)
            : base("SavePersonProfile")
        {
            Email = email;
            Ident = ident;
        }
    }

    public class SendUsedItemsRequest : BaseRequest
    {
        public long[] Items { get; set; }

        public SendUsedItemsRequest(long[] items)
            : base("CurrentItems")
        {
            Items = items;
        }

        /// <summary>
        /// Replaces the base format with compact single-line JSON that keeps null members, so an
        /// unset Hash or Locale is sent as null instead of being dropped.
        /// </summary>
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    public class TemplateOperResponce : BaseResponce
    {
        public TemplateGroup[] Templates { get; set; }
    }

    public class LoadItemRequest : BaseRequest
    {
        public long ItemId { get; set; }

        public LoadItemRequest(long itemId)
            : base("LoadItem")
        {
            ItemId = itemId;
        }
    }

    public class LoadItemResponce : BaseResponce
    {
        public ushort Id { get; set; }
        public short[] Types { get; set; }
        public ushort OperatorId { get; set; }
        public ushort ServiceId { get; set; }
        public string Image { get; set; }
        public decimal MinAmount { get; set; }
        public decimal MaxAmount { get; set; }
        public ItemStatus Status { get; set; }
        public IEnumerable<InputField> InputFields { get; set; }
        public Dictionary<string, ParamText[]> Descriptions { get; set; }
        public List<Localization> Names { get; set; }
    }

    public class LoadDictionaryResponce : BaseResponce
    {
        public Section[] Sections { get; set; }
        public Operator[] Operators { get; set; }
        public Terminal.Entities.Service[] Services { get; set; }

        public Item[] Items { get; set; }
        public TemplateGroup[] Groups { get; set; }
        public ChangeItems[] ChangeItems { get; set; }
        public ImagesInfo[] ConcatenatedImages { get; set; }
        public string Hash { get; set; }
        public string WorkScheme { get; set; }
    }

    public class LoadAdditionalDictionaryRequest : BaseRequest
    {
        public int DictionaryId { get; set; }
        public string ParentDictionaryKey { get; set; }

        /// <summary>
        /// The base constructor gets null and Hash is set afterwards, which ends up the same as
        /// passing the hash to the base. A null hash is then omitted.
        /// </summary>
        public LoadAdditionalDictionaryRequest(int id, string hash, string parentKey)
            : base("LoadDictionary", null)
        {
            DictionaryId = id;
            Hash = hash;
            ParentDictionaryKey = parentKey;
        }
    }

    public class EncashmentApprovalRequest : BaseRequest
    {
        public long CashierId { get; set; }
        public Incassation.MoneyNominalForEncashment[] Nominals { get; set; }
        public ulong EncashmentGuid { get; set; }

        /// <summary>
        /// CashierId and the guid come from the arguments, not from encashment. Nominals is copied
        /// into a new array, so changes to encashment.Nominals after this call are not sent. A null
        /// encashment throws here.
        /// </summary>
        public EncashmentApprovalRequest(long cashierId, ulong guid, Incassation encashment)
            : base("EncashmentApproval")
        {
            CashierId = cashierId;
            EncashmentGuid = guid;
            Nominals = encashment.Nominals.ToArray();
        }
    }

    public class LoadCommissionRequest : BaseRequest
    {
        public CommissionType CommissionType { get; set; }

        /// <summary>
        /// Here the hash goes straight to the base constructor, so a null hash is simply omitted.
        /// </summary>
        public LoadCommissionRequest(CommissionType commissionType, string hash)
            : base("LoadCommission", hash)
        {
            CommissionType = commissionType;
        }
    }

    public class LoadCommissionResponce : BaseResponce
    {
        public Commission[] Commissions { get; set; }
        public string Hash { get; set; }
    }

    public class StatusEncashmentMessageRequest : BaseRequest
    {
        public ulong MessageId { get; set; }
        public byte StatusMessageId { get; set; }
        public long CashierId { get; set; }

        public StatusEncashmentMessageRequest(ulong messageId, long cashierId)
            : base("StatusEncashmentMessage")
        {
            MessageId = messageId;
            // StatusMessageId is always set to 2. The constructor has no parameter for it, though
            // the public setter can change it before serialization.
            StatusMessageId = 2;
            CashierId = cashierId;
        }
    }

    public class EncashmentRequest : BaseRequest
    {
        public long CashierId { get; set; }
        public Incassation.MoneyNominalForEncashment[] Nominals { get; set; }
        public ulong EncashmentGuid { get; set; }
        public string From { get; set; }
        public string To { get; set; }

        /// <summary>
        /// Every member comes from encashment. From and To use the same "yyyy-MM-dd HH:mm:ss"
        /// format as the envelope Time, so both ends of the period are local-time strings at second
        /// precision.
        /// </summary>
        public EncashmentRequest(Incassation encashment)
            : base("Encashment")
        {
            Nominals = encashment.Nominals.ToArray();
            CashierId = encashment.CashierId;
            EncashmentGuid = encashment.Uid;
            From = encashment.From.ToString("yyyy-MM-dd HH:mm:ss");
            To = encashment.To.ToString("yyyy-MM-dd HH:mm:ss");
        }

        public override string ToString()
        {
            // Same settings as BaseRequest.ToString: null members dropped, output indented.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented });
        }
    }

    public class PosEncashmentRequest : BaseRequest
    {
        public uint TerminalAmount { get; set; }
        public uint PosAmount { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public ulong PosEncashmentGuid { get; set; }
        public string ReportId { get; set; }
        public string Cliche { get; set; }

        /// <summary>
        /// From and To are copied as the strings PosEncashment already holds; EncashmentRequest, by
        /// contrast, formats date values itself. The cliche text is supplied separately by the
        /// caller.
        /// </summary>
        public PosEncashmentRequest(PosEncashment encashment, string cliche)
            : base("PosEncashment")
        {
            TerminalAmount = encashment.Amount;
            PosAmount = encashment.PosAmount;
            From = encashment.From;
            To = encashment.To;
            PosEncashmentGuid = encashment.Id;
            ReportId = encashment.ReportId;
            Cliche = cliche;
        }
    }

    public class MailPackage:BaseRequest
    {
        public string Recipient { get; set; }
        public string Subject { get; set; }
        public string Text { get; set; }
        public string Type { get; set; }
        public string Image { get; set; }

        public MailPackage(string email, string subject, string text, string image)
            :base("Notification")
        {
            Recipient = email;
            Subject = subject;
            Text = text;
            // Type is always "Email". The image argument is passed through as given, and a null
            // image is omitted.
            Type = "Email";
            Image = image;
        }
    }

    public class VerifyRequest : BaseRequest
    {
        public int ItemId { get; set; }
        public ulong EncashmentGuid { get; set; }
        public string[] Accounts { get; set; }
        public PaymentType Type { get; set; }
        public ulong Ident { get; set; }
        public Dictionary<string, object> OriginInfo { get; set; }
        public Identification Identification { get; set; }
        public string FundsType { get; set; }
        public string PayerIdent { get; set; }
        public string ConfirmCode { get; set; }
        public string[] ChequeIds { get; set; }

        /// <summary>
        /// accounts is copied into a new array, so a null list throws. checkIds is kept by
        /// reference. The optional string arguments default to null and are then not sent.
        /// </summary>
        public VerifyRequest(int itemId, List<string> accounts, ulong encashmentGuid, PaymentType type, ulong ident, Identification identification, string[] checkIds, int recipientInfoId = 0, string fundsType = null, string payerIdent = null, string confirmCode = null)
            : base("Verify")
        {
            this.ItemId = itemId;
            this.Accounts = accounts.ToArray();
            this.EncashmentGuid = encashmentGuid;
            this.Type = type;
            this.Ident = ident;
            // OriginInfo exists only for a nonzero recipientInfoId: 42 yields {"RecipientInfoId":
            // 42}, while 0 leaves it null, so it is not serialized. The capacity of 3 is only an
            // initial size.
            if (recipientInfoId != 0)
            {
                this.OriginInfo = new Dictionary<string, object>(3);
                this.OriginInfo.Add("RecipientInfoId", recipientInfoId);
            }
            this.Identification = identification;
            this.FundsType = fundsType;
            this.PayerIdent = payerIdent;
            this.ConfirmCode = confirmCode;
            this.ChequeIds = checkIds;
        }
        public override string ToString()
        {
            // Adds DefaultValueHandling.Ignore to the base settings, so members at their default
            // are dropped too: an EncashmentGuid or Ident of 0, or an enum Type whose value is 0,
            // is not sent. Version 21 is always sent.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented, DefaultValueHandling = DefaultValueHandling.Ignore });
        }
    }

    public class VerifyResponce : BaseResponce
    {
        public string ChequeId { get; set; }
        public int PsId { get; set; }
        public PaymentStatus Status { get; set; }
        public string AnswerMessage { get; set; }
        public uint PaymentSystemId { get; set; }
        public Dictionary<string, string> Display { get; set; }
        public DataForPrint[] Print { get; set; }
        public AdditionalAccount[] AdditionalAccounts { get; set; }
        public Commission[] Commissions { get; set; }
        public Commission[] AcquiringCommissions { get; set; }
        public QuestionnaireRequest[] Questionnaire { get; set; }
        public GameData Game { get; set; }
        public byte EncashmentStatus { get; set; }
        public string[] HardwareSignal { get; set; }
        public Notification[] Notifications { get; set; }
        public PayType PayMethodAvailable { get; set; }
        public bool Auth { get; set; }
        public decimal NonAuthLimit { get; set; }
        public string PayerPhone { get; set; }
        public string PushProvider { get; set; }
    }

    /// <summary>
    /// Same members as VerifyRequest, minus ChequeIds and plus Count, under the command
    /// "VerifyPackage"; ItemId is a long here.
    /// </summary>
    public class RequestPackage6 : BaseRequest
    {
        public long ItemId { get; set; }
        public string[] Accounts { get; set; }
        public ulong EncashmentGuid { get; set; }
        public PaymentType Type { get; set; }
        public ulong Ident { get; set; }
        public ushort Count { get; set; }
        /// <summary>
        /// Private, so it is marked for the serializer explicitly; it is omitted while null.
        /// </summary>
        [JsonProperty]
        private Dictionary<string, object> OriginInfo { get; set; }
        public Identification Identification { get; set; }
        public string FundsType { get; set; }
        public string PayerIdent { get; set; }
        public string ConfirmCode { get; set; }


        public RequestPackage6(long itemId, string[] details, ulong encashmentGuid, PaymentType type, ulong ident, Identification identification, int recipientInfoId = 0, ushort count = 0, string fundsType = null, string payerIdent = null, string confirmCode = null)
            : base("VerifyPackage")
        {
            this.EncashmentGuid = encashmentGuid;
            this.ItemId = itemId;
            // details is stored by reference, not copied, whereas VerifyRequest copies its list.
            this.Accounts = details;
            this.Type = type;
            // Overwrites the Time the base constructor already set with a fresh reading. The two
            // normally match; if a second boundary falls between them, the later value is the one
            // sent.
            this.Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Because ToString ignores default values, the default count of 0 is left out of the
            // JSON.
            this.Count = count;
            this.Ident = ident;
            if (recipientInfoId != 0)
            {
                this.OriginInfo = new Dictionary<string, object>(3);
                this.OriginInfo.Add("RecipientInfoId", recipientInfoId);
            }
            this.Identification = identification;
            this.FundsType = fundsType;
            this.PayerIdent = payerIdent;
            this.ConfirmCode = confirmCode;
        }
        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, new JsonSerializerSettings() { NullValueHandling = NullValueHandling.Ignore, Formatting = Formatting.Indented, DefaultValueHandling = DefaultValueHandling.Ignore });
        }
    }

    public class PayPackage : BaseRequest
    {
        public ulong ChequeId { get; set; }
        public decimal PayAmount { get; set; }
        public PaymentType PaymentType { get; set; }
        public decimal CommissionAmount { get; set; }
        public ulong EncashmentGuid { get; set; }
        public ulong PosEncashmentGuid { get; set; }
        public ushort RejectedNotes { get; set; }
        public List<MoneyNominalForPay> Nominals { get; set; }
        public string PayerIdent { get; set; }
        public string ConfirmCode { get; set; }
        public string ConfirmCodeTime { get; set; }
        public decimal Change { get; set; }
        public decimal Bonus { get; set; }
        public ulong PersonLogin { get; set; }
        public uint[] PaymentIdGen { get; set; }
        public uint PackageOrderId { get; set; }
        public ulong Ident { get; set; }
        public AdditionalAccountSend[] AdditionalAccounts { get; set; }
        public Dictionary<string, object> POS { get; set; }
        public int MasterPassCardId { get; set; }
        public int EMoneyPaymentId { get; set; }
        public int[] Fraud { get; set; }
        public int Assistance { get; set; }
        /// <summary>
        /// Uses the base ToString, which drops only nulls, so zero amounts, Change, Bonus and
        /// numeric ids of 0 are still sent.
        /// </summary>
        public PayPackage(string payerIdent, string confirmCode, string confirmCodeTime, ulong chequeId, decimal payAmount, decimal commissionAmount, ulong encashmentGuid, ulong posEncashmentGuid, ushort rejectedNotes, List<MoneyNominalForPay> nominals, PaymentType type, ulong ident, List<AdditionalAccountSend> addAccount, Dictionary<string, object> pos, int masterPassCardId, int eMoneyPaymentId = 0, int assistance = 0, int[] fraud = null)
            : base("Pay")
        {
            PayerIdent = payerIdent;
            ConfirmCode = confirmCode;
            ConfirmCodeTime = confirmCodeTime;
            ChequeId = chequeId;
            PayAmount = payAmount;
            CommissionAmount = commissionAmount;
            EncashmentGuid = encashmentGuid;
            PosEncashmentGuid = posEncashmentGuid;
            RejectedNotes = rejectedNotes;
            // nominals is kept by reference, and a null list is omitted from the JSON.
            Nominals = nominals;
            PaymentType = type;
            Ident = ident;
            // An empty list becomes null, so its key is dropped. addAccount itself must not be
            // null, because Any() throws ArgumentNullException on a null source.
            AdditionalAccounts = addAccount.Any() ? addAccount.ToArray() : null;
            // POS is assigned only when given, so a null argument leaves the member null and it is
            // not sent.
            if (pos != null) POS = pos;
            MasterPassCardId = masterPassCardId;
            EMoneyPaymentId = eMoneyPaymentId;
            Assistance = assistance;
            // An empty fraud array is treated like null: Fraud stays null and is omitted.
            if (fraud != null && fraud.Length != 0) Fraud = fraud;
        }
    }

    public class PayResponce : BaseResponce
    {
        public PaymentStatus Status { get; set; }
        public ulong ChequeId { get; set; }
        public ulong PaymentId { get; set; }
        public string OperatorPayId { get; set; }
        public string OperatorChequeId { get; set; }
        public DataForPrint[] Print { get; set; }
        public ulong PsId { get; set; }
        public int AcquiringStatus { get; set; }
        public string AcquiringConfirmUrl { get; set; }
        public int AcquiringTransactionId { get; set; }
        public string AcquiringMerchantId { get; set; }
    }

    /// <summary>
    /// The ids here are int, unlike the ulong ChequeId, PaymentId and PsId of PayResponce, and
    /// Status is a plain int instead of PaymentStatus.
    /// </summary>
    public class CheckResponse : BaseResponce
    {
        public int Status { get; set; }
        public int ChequeId { get; set; }
        public int PaymentId { get; set; }
        public int PsId { get; set; }
        public string OperatorPayId { get; set; }
        public string OperatorChequeId { get; set; }
        public string PayTime { get; set; }
        public string LastUpdateTime { get; set; }
        public int AcquiringStatus { get; set; }
        public string AcquiringConfirmUrl { get; set; }
        public int AcquiringTransactionId { get; set; }
        public string AcquiringMerchantId { get; set; }
    }

    [Serializable]
    public class BugReport:BaseRequest
    {
        public string Message { get; set; }
        public string StackTrace { get; set; }
        public uint Guid { get; set; }
        public byte Type { get; set; }

        /// <summary>
        /// Sent as the "TerminalWarning" command. Guid here is a uint member, not a System.Guid.
        /// </summary>
        public BugReport(byte type, string message, string stackTrace, uint guid)
            : base("TerminalWarning")
        {
            Type = type;
            Message = message;
            StackTrace = stackTrace;
            Guid = guid;
        }
    }

    public class BaseSettings
    {
        public string TypeName { get; set; }
    }

    public class CommissionSettingsResponce : BaseResponce
    {
        public string[] Collection { get; set; }
    }

    public class HardwarePackage : BaseRequest
    {
        public HardwareType Type { get; set; }
        public string Model { get; set; }
        public string Manufacturer { get; set; }
        public string Serial { get; set; }
        public string Size { get; set; }
        public string VersionHW { get; set; }

        /// <summary>
        /// Copies the hardware description member by member; info.Value is sent under the name
        /// Size.
        /// </summary>
        public HardwarePackage(HardwareInfo info)
            : base("PointHardware")
        {
            Type = info.Type;
            Model = info.Model;
            Manufacturer = info.Manufacturer;
            Serial = info.Serial;
            Size = info.Value;
            VersionHW = info.VersionHW;
        }
    }

    public class ItemsTagsForSearchResponce: BaseResponce
    {
        public string Hash { get; set; }
        public ItemsTag[] ItemsTags { get; set; }
    }

    public class ItemsTag
    {
        public long ItemId { get; set; }
        public string[] Tags { get; set; }
        public byte Rate { get; set; }
    }
    public class PaymentSystemsPackage:BaseResponce
    {
        public PaymentSystem[] PaymentSystems { get; set; }
    }

    public class UploadSettings : BaseRequest
    {
        public string Settings { get; set; }

        /// <summary>
        /// settings is serialized to a JSON string and stored as text, so the outgoing JSON holds
        /// an escaped string in Settings. DownloadedSettings, by contrast, reads Settings back as a
        /// nested object.
        /// </summary>
        public UploadSettings(SettingsPackageForRemovalAdjusting settings):base("SaveSettings")
        {
            Settings = Newtonsoft.Json.JsonConvert.SerializeObject(settings);
        }
    }

    public class DownloadedSettings : BaseResponce
    {
        public SettingsPackageForRemovalAdjusting Settings { get; set; }
    }

    public class QuestionnaireResultRequest : BaseRequest
    {
        public QuestionnaireResponce[] Results { get; set; }

        /// <summary>
        /// results is kept by reference, and a null array is omitted from the JSON.
        /// </summary>
        public QuestionnaireResultRequest(QuestionnaireResponce[] results)
            : base("QuestionnaireResult")
        {
            Results = results;
        }
    }

    public class AdvContentInfoResponce : BaseResponce
    {
        public Content[] Adv { get; set; }
    }

    public class PosLogs: BaseRequest
    {
        public uint ChequeId { get; set; }
        public string Log { get; set; }
        public string Cheque { get; set; }

        /// <summary>
        /// The argument order is log, cheque, then chequeId, which differs from the order of the
        /// members above.
        /// </summary>
        public PosLogs(string log, string cheque, uint chequeId)
            : base("PosLog")
        {
            Log = log;
            Cheque = cheque;
            ChequeId = chequeId;
        }
    }

    public class PreAuthSMS : BaseRequest
    {
        public ulong Session { get; set; }
        public PreAuthSMS(ulong session) : base("PreAuthSMS")
        {
            Session = session;
        }
    }

    public class PosMerchantResponce:BaseResponce
    {
        public int Contragent { get; set; }
        public  PosMerchant[] Cliches {get;set;}
    } 

    public class LoadRecipientRequest : BaseRequest
    {
        public long[] Items { get; set; }
        /// <summary>
        /// There are two ways to request recipients: by hash with Items left null, or by item ids
        /// with no hash. Because this class's ToString keeps nulls, whichever one is unused is
        /// still written as null in compact JSON.
        /// </summary>
        public LoadRecipientRequest(string hash)
            : base("LoadRecipient", hash)
        {
            Items = null;
        }

        public LoadRecipientRequest(long[] items)
            : base("LoadRecipient")
        {
            Items = items;
        }

        public override string ToString()
        {
            return Newtonsoft.Json.JsonConvert.SerializeObject(this);
        }
    }

    public class UploadTrouble: BaseRequest
    {
        public string TroubleType { get; set; }
        public string Description { get; set; }

        public UploadTrouble(string type, string description)
            : base("SaveSupportStatistic")
        {
            TroubleType = type;
            Description = description;
        }
    }

    public class FindRecipientInfoRequest : BaseRequest
    {
        public int ItemId { get; set; }
        public string Account { get; set; }
        public int RecipientInfoId { get; set; }
        public int FieldOrder { get; set; }

        /// <summary>
        /// The detail argument becomes Account. recipientInfoId and fieldOrder are sent even when
        /// 0, since the base ToString drops only nulls.
        /// </summary>
        public FindRecipientInfoRequest(int itemId, string detail, int recipientInfoId, int fieldOrder)
            : base("FindRecipientInfo")
        {
            ItemId = itemId;
            Account = detail;
            RecipientInfoId = recipientInfoId;
            FieldOrder = fieldOrder;
        }
    }
}
