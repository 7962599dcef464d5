// Stand-in for the processing centre: the billing commands BillingProtocol posts (contract in PROTOCOL.md).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace ProcessingServer
{
    public sealed partial class Server
    {
        const int ActionOk = 10, DataIsActual = 11, AuthError = -95, UserAuthError = -96, ContractNotFound = -35,
            InvalidArgument = -93, UnknownError = -200, UnknownCommand = -100, DataNotFound = -50, PushConfirmed = -23, DiiaPending = -21;
        const int LimitInputOfConfirmCodeInvalid = -421, ConfirmCodeTries = 3;

        // Loaders answered from one key of data.json: Command -> (data key, answer field, hashed)
        static readonly Dictionary<string, (string Key, string Field, bool Hashed)> Lists = new Dictionary<string, (string, string, bool)>
        {
            ["LoadTemplates"] = ("Templates", "Templates", false), ["LoadHotlinks"] = ("Hotlinks", "Hotlinks", false),
            ["LoadCommissionSettings"] = ("CommissionSettings", "Collection", false), ["LoadItemsTags"] = ("ItemsTags", "ItemsTags", true),
            ["LoadPaymentPurpose"] = ("PaymentPurpose", "PaymentPurpose", true), ["LoadWishes"] = ("Wishes", "Wishes", true),
            ["LoadPaymentSystems"] = ("PaymentSystems", "PaymentSystems", false), ["LoadScreensavers"] = ("Screensavers", "Screensavers", false),
            ["LoadPromo"] = ("Promo", "Promo", false), ["AdvContent"] = ("Adv", "Adv", false), ["LoadLocalization"] = ("Localizations", "Localizations", true),
            ["TermsOfService"] = ("TermsOfService", "Pages", true), ["DownloadSettings"] = ("Settings", "Settings", false),
            ["TechnicianAction"] = ("TechnicianActions", "TechnicianActions", false), ["EncashmentMessage"] = ("SupportMessages", "Messages", false),
            ["GetOtherEncashment"] = ("OtherEncashments", "Tickets", false),
        };
        // Loaders whose answer is the fields of one object of data.json
        static readonly Dictionary<string, string> Objects = new Dictionary<string, string>
        {
            ["LoadPosMerchant"] = "PosMerchant", ["LoadChequeTemplates"] = "ChequeTemplates", ["LoadParkingTariff"] = "ParkingTariff",
        };
        // Sent data the server only records
        static readonly HashSet<string> Recorded = new HashSet<string>
        {
            "CurrentItems", "PointHardware", "SaveSettings", "PosLog", "TerminalWarning", "Notification", "QuestionnaireResult",
            "SaveSupportStatistic", "StatusEncashmentMessage", "ScreensaversLog", "SendAdditionalAccounts", "DeleteRequisites",
            "UserRequisite", "SavePersonProfile",
        };

        JsonNode Data(string key) { lock (dataLock) return data[key]?.DeepClone(); }

        static string Hash(JsonNode node) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(node?.ToJsonString() ?? ""))).ToLower();

        static void Spread(JsonObject answer, JsonNode source)
        {
            if (source is JsonObject o) foreach (var kv in o.ToList()) answer[kv.Key] = kv.Value?.DeepClone();
        }

        JsonObject Point(JsonObject rq) => (Data("Points") as JsonArray)?.OfType<JsonObject>().FirstOrDefault(p =>
            (string)p["Login"] == (string)rq["Login"] && (string)p["Password"] == (string)rq["Password"]
            && (string.IsNullOrEmpty((string)p["ClientKey"]) || (string)p["ClientKey"] == (string)rq["ClientKey"]));

        JsonObject Item(long id) => (Data("Dictionary")?["Items"] as JsonArray)?.OfType<JsonObject>().FirstOrDefault(i => (long)i["Id"] == id);

        string Billing(string json)
        {
            JsonObject rq;
            try { rq = JsonNode.Parse(json).AsObject(); }
            catch (Exception) { return new JsonObject { ["Result"] = InvalidArgument }.ToJsonString(); }
            string command = (string)rq["Command"];
            var answer = new JsonObject { ["Result"] = ActionOk, ["Time"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") };
            var point = Point(rq);
            if (point == null) answer["Result"] = AuthError;
            else answer["Result"] = Answer(command, rq, point, answer);
            return answer.ToJsonString();
        }

        int Answer(string command, JsonObject rq, JsonObject point, JsonObject a)
        {
            rq["PointId"] = point["Id"]?.DeepClone();
            if (Lists.TryGetValue(command, out var list))
            {
                if (command == "TechnicianAction" && rq["TechnicianActions"] is JsonArray sent && sent.Count > 0)
                {
                    Record(command, rq);
                    lock (dataLock) foreach (var action in sent) ((JsonArray)(data["TechnicianActions"] ??= new JsonArray())).Add(action?.DeepClone());
                }
                var value = Data(list.Key) ?? new JsonArray();
                if (list.Hashed)
                {
                    if ((string)rq["Hash"] == Hash(value)) return DataIsActual;
                    a["Hash"] = Hash(value);
                }
                a[list.Field] = value;
                return ActionOk;
            }
            if (Objects.TryGetValue(command, out var key))
            {
                Spread(a, Data(key));
                return ActionOk;
            }
            if (Recorded.Contains(command))
            {
                Record(command, rq);
                return ActionOk;
            }
            switch (command)
            {
                case "DownloadKeys":
                    var keys = Keys((string)point["Login"]);
                    a["PrivateKey"] = keys.Private;
                    a["PublicKey"] = keys.Public;
                    return ActionOk;
                case "LoadPointInformation":
                    Spread(a, point);
                    a.Remove("Login"); a.Remove("Password"); a.Remove("ClientKey");
                    return ActionOk;
                case "LoadDictionary":
                    if (rq["DictionaryId"] != null && (int)rq["DictionaryId"] != 0)
                    {
                        var dict = (Data("AdditionalDictionaries") as JsonArray)?.OfType<JsonObject>().FirstOrDefault(d => (int)d["DictionaryId"] == (int)rq["DictionaryId"]);
                        if (dict == null) return DataNotFound;
                        if ((string)rq["Hash"] == Hash(dict)) return DataIsActual;
                        Spread(a, dict);
                        a["Hash"] = Hash(dict);
                        return ActionOk;
                    }
                    var dictionary = Data("Dictionary");
                    if ((string)rq["Hash"] == Hash(dictionary)) return DataIsActual;
                    Spread(a, dictionary);
                    a["Hash"] = Hash(dictionary);
                    return ActionOk;
                case "LoadCommission":
                    // the change rules (Residue, 4) bring the whole-sum rules (WholeSumm, 6) SelectResidue reads: the kiosk asks for no other type
                    int type = (int?)rq["CommissionType"] ?? 0;
                    var commissions = new JsonArray((Data("Commissions") as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .Where(c => (int?)c["CommissionType"] == type || type == 4 && (int?)c["CommissionType"] == 6).Select(c => (JsonNode)c.DeepClone()).ToArray());
                    if ((string)rq["Hash"] == Hash(commissions)) return DataIsActual;
                    a["Commissions"] = commissions;
                    a["Hash"] = Hash(commissions);
                    return ActionOk;
                case "LoadRecipient":
                    var wanted = (rq["Items"] as JsonArray)?.Select(x => (long)x).ToList();
                    a["Recipients"] = new JsonArray((Data("Recipients") as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                        .Where(r => wanted == null || wanted.Contains((long)r["ItemId"])).Select(r => (JsonNode)r.DeepClone()).ToArray());
                    a["Hash"] = Hash(a["Recipients"]);
                    return ActionOk;
                case "LoadItem":
                    var item = Item((long)rq["ItemId"]);
                    if (item == null) return DataNotFound;
                    a["Item"] = item.DeepClone();
                    return ActionOk;
                case "CashierAuth":
                    var cashier = (Data("Cashiers") as JsonArray)?.OfType<JsonObject>()
                        .FirstOrDefault(c => (string)c["Login"] == (string)rq["CashierLogin"] && (string)c["Password"] == (string)rq["CashierPassword"]);
                    a["ResultAuth"] = cashier == null ? UserAuthError : ActionOk;
                    if (cashier != null) { a["CashierId"] = cashier["CashierId"]?.DeepClone(); a["FullName"] = cashier["FullName"]?.DeepClone(); a["Login"] = cashier["Login"]?.DeepClone(); }
                    return ActionOk;
                case "PreVerify":
                    var pre = Item((long)rq["ItemId"]);
                    if (pre == null) return ContractNotFound;
                    a["PayMethodAvailable"] = pre["PayMethodAvailable"]?.DeepClone() ?? 1;
                    return ActionOk;
                case "Verify":
                case "VerifyPackage":
                    return Verify(command, rq, a);
                case "PrePayment":
                    var unknown = (rq["ChequeIdsList"] as JsonArray ?? new JsonArray()).OfType<JsonObject>().Where(c => Cheque((string)c["ChequeId"]?.ToString()) == null).ToList();
                    a["Status"] = unknown.Any() ? ContractNotFound : ActionOk;
                    return ActionOk;
                case "Pay":
                    return Pay(rq, a);
                case "PayBasket":
                    var prints = new JsonArray();
                    foreach (var payment in (rq["Payments"] as JsonArray ?? new JsonArray()).OfType<JsonObject>())
                    {
                        var one = new JsonObject();
                        payment["Login"] = rq["Login"]?.DeepClone(); payment["PointId"] = rq["PointId"]?.DeepClone();
                        Pay(payment, one);
                        prints.Add(one);
                    }
                    a["Prints"] = prints;
                    return ActionOk;
                case "Check":
                case "FindPayment":
                    var paid = Records.LastOrDefault(r => (string)r["Kind"] == "Pay" && r["Body"]["ChequeId"]?.ToString() == rq["ChequeId"]?.ToString());
                    // a cheque never paid: FindPayment's readers (the admin list, PrintLaterCheque) take Error as "not found"
                    if (paid == null) return command == "FindPayment" ? UnknownError : DataNotFound;
                    a["Status"] = ActionOk; a["ChequeId"] = rq["ChequeId"]?.DeepClone(); a["PaymentId"] = paid["Body"]["PaymentId"]?.DeepClone();
                    a["AcquiringStatus"] = 20;
                    // FindPayment: the cheque as the text the kiosk shows and prints again
                    a["Cheque"] = command == "FindPayment" ? (JsonNode)$"Квитанція № {rq["ChequeId"]}\nРахунок: {paid["Body"]["Account"]}\nСума: {paid["Body"]["PayAmount"]} грн\nКомісія: {paid["Body"]["CommissionAmount"]} грн" : paid["Body"].DeepClone();
                    return ActionOk;
                case "Encashment":
                case "PosEncashment":
                    Record(command, rq);
                    return ActionOk;
                case "EncashmentApproval":
                    a["EncashmentId"] = NewId();
                    a["Nominals"] = rq["Nominals"]?.DeepClone() ?? new JsonArray();
                    return ActionOk;
                case "Balance":
                    decimal total = Records.Where(r => (string)r["Kind"] == "Pay" && r["Body"]["PointId"]?.ToString() == point["Id"]?.ToString())
                        .Sum(r => (decimal?)r["Body"]["PayAmount"] ?? 0);
                    decimal overdraft = (decimal?)point["Overdraft"] ?? 0;
                    a["TotalBalance"] = ((decimal?)point["Balance"] ?? 0) - total; a["CurrentBalance"] = a["TotalBalance"]?.DeepClone(); a["Overdraft"] = overdraft;
                    return ActionOk;
                case "Game":
                    Record(command, rq);
                    var games = Records.Where(r => (string)r["Kind"] == "Game").Select(r => r["Body"]).ToList();
                    a["Rating"] = new JsonArray(new JsonObject { ["Unit"] = "Sistema", ["MaxScore"] = games.Max(g => (int?)g["Score"] ?? 0), ["GameTime"] = games.Min(g => (int?)g["GameTime"] ?? 0) });
                    a["PlaceRatingSistema"] = games.Count(g => ((int?)g["Score"] ?? 0) > ((int?)rq["Score"] ?? 0)) + 1;
                    a["PlaceRatingPoint"] = a["PlaceRatingSistema"]?.DeepClone();
                    return ActionOk;
                case "PreAuth":
                    string acc = rq["Account"]?.ToString();
                    a["Session"] = NewId(); a["Key"] = rq["Account"]?.DeepClone(); a["Value"] = acc?.Length > 4 ? "***" + acc.Substring(acc.Length - 4) : null;
                    // the session's code, sent to the phone: records.jsonl shows the code a person types in
                    Record("PreAuth", new JsonObject { ["Session"] = a["Session"]?.DeepClone(), ["Account"] = acc, ["ConfirmationCode"] = (NewId() % 10000).ToString("0000") });
                    return ActionOk;
                case "PreAuthSMS":
                    // the session's code again, by SMS
                    Record("PreAuthSMS", new JsonObject { ["Session"] = rq["Session"]?.DeepClone(), ["ConfirmationCode"] = PreAuthOf(rq)?["ConfirmationCode"]?.DeepClone() });
                    return ActionOk;
                case "Auth":
                    // the session's code opens it; a wrong one is refused, and the last of ConfirmCodeTries (the kiosk shows 2, then 1 left) spends the session
                    var preAuth = PreAuthOf(rq);
                    int refused = Records.Count(r => (string)r["Kind"] == "AuthRefused" && r["Body"]["Session"]?.ToString() == rq["Session"]?.ToString());
                    if (refused >= ConfirmCodeTries) return LimitInputOfConfirmCodeInvalid;
                    if (preAuth == null || (string)preAuth["ConfirmationCode"] != rq["ConfirmationCode"]?.ToString())
                    {
                        Record("AuthRefused", new JsonObject { ["Session"] = rq["Session"]?.DeepClone(), ["ConfirmationCode"] = rq["ConfirmationCode"]?.DeepClone() });
                        return refused + 1 >= ConfirmCodeTries ? LimitInputOfConfirmCodeInvalid : AuthError;   // the kiosk's InvalidPassword
                    }
                    // the requisites the session's user saved (UserRequisite), less the deleted ones
                    a["Session"] = rq["Session"]?.DeepClone();
                    string ident = preAuth["Account"]?.ToString();
                    var deleted = Records.Where(r => (string)r["Kind"] == "DeleteRequisites").SelectMany(r => (r["Body"]["RequisiteIds"] as JsonArray ?? new JsonArray()).Select(x => x?.ToString())).ToHashSet();
                    a["PersonalPayment"] = new JsonArray(Records.Where(r => (string)r["Kind"] == "UserRequisite" && ident != null && r["Body"]["Ident"]?.ToString() == ident)
                        .Select(r => r["Body"]["ChequeId"]?.ToString()).Where(id => !deleted.Contains(id)).Distinct().Select(id => (Id: id, Verify: Cheque(id))).Where(x => x.Verify != null)
                        .Select(x => (JsonNode)new JsonObject { ["Id"] = int.Parse(x.Id), ["ItemId"] = x.Verify["ItemId"]?.DeepClone(),
                            ["ItemName"] = Item((long)x.Verify["ItemId"])?["Names"]?[0]?["Value"]?.DeepClone(), ["Requisites"] = new JsonArray(x.Verify["Account"]?.DeepClone()) }).ToArray());
                    return ActionOk;
                case "PayerIdentConfirmRequest":
                    a["ConfirmCode"] = (NewId() % 10000).ToString("0000"); a["ConfirmCodeTimeExpireSeconds"] = 300;
                    // the "call" to the payer: records.jsonl shows the code a person types in
                    Record("PayerCall", new JsonObject { ["PayerIdent"] = rq["PayerIdent"]?.DeepClone(), ["ConfirmCode"] = a["ConfirmCode"]?.DeepClone() });
                    return ActionOk;
                case "LinkMasterPassWallet":
                    a["Cards"] = new JsonArray();
                    return ActionOk;
                case "EMoneyDebit":
                    Record(command, rq);
                    a["EMoneyPaymentId"] = (int?)rq["EMoneyPaymentId"] is int id && id != 0 ? id : (int)(NewId() % int.MaxValue);
                    return ActionOk;
                case "monoPushIdentification":
                    a["MaxPayAmount"] = Item(Cheque(rq["ChequeId"]?.ToString())?["ItemId"] is JsonNode n ? (long)n : 0)?["MaxAmount"]?.DeepClone() ?? 0;
                    a["ConfirmCode"] = (NewId() % 10000).ToString("0000");
                    return PushConfirmed;   // the payer confirmed the bank's push (PaymentStatus.NoFed)
                case "DiiaIdentification":
                    if ((ulong?)rq["DiiaId"] is not ulong d || d == 0)
                    {
                        a["DiiaId"] = NewId();
                        a["Deeplink"] = $"http://127.0.0.1:{Port}/diia/{a["DiiaId"]}";
                        a["SessionLifetime"] = 120;
                        Record("DiiaLink", new JsonObject { ["DiiaId"] = a["DiiaId"]?.DeepClone(), ["Cheques"] = rq["Cheques"]?.DeepClone() });
                        return ActionOk;
                    }
                    // the status: the payer confirms in the app on his phone, here a file virtualDiia beside the data file (taken);
                    // till then DataHasNotYetBeenEntered (the kiosk asks again), then data.json's Diia for the link's cheques
                    // (the confirmation is recorded: a link with no cheque raises the point's next Verify)
                    var link = Records.LastOrDefault(r => (string)r["Kind"] == "DiiaLink" && r["Body"]["DiiaId"]?.ToString() == d.ToString())?["Body"];
                    if (link == null) return DataNotFound;
                    a["DiiaId"] = d;
                    string confirmed = Path.Combine(Dir, "virtualDiia");
                    if (!File.Exists(confirmed)) return DiiaPending;
                    File.Delete(confirmed);
                    Record("DiiaConfirmed", new JsonObject { ["DiiaId"] = d, ["PointId"] = rq["PointId"]?.DeepClone(), ["Cheques"] = link["Cheques"]?.DeepClone() });
                    var diia = Data("Diia");
                    a["Description"] = diia?["Description"]?.DeepClone();
                    a["Cheques"] = new JsonArray((link["Cheques"] as JsonArray ?? new JsonArray()).Select(c => (JsonNode)new JsonObject { ["ChequeId"] = c?.DeepClone(),
                        ["MinPayAmount"] = Item(Cheque(c?.ToString())?["ItemId"] is JsonNode i ? (long)i : 0)?["MinAmount"]?.DeepClone(),
                        ["MaxPayAmount"] = diia?["MaxPayAmount"]?.DeepClone(), ["DayMaxPayAmount"] = diia?["DayMaxPayAmount"]?.DeepClone() }).ToArray());
                    return ActionOk;
                case "FindRecipientInfo":
                case "GetTalon":
                    return DataNotFound;
                case "GetNfcPanByToken":
                    // the tapped card's token -> its PAN (NfcTokens), and the item whose CardsBins hold the PAN's first digits
                    var nfc = (Data("NfcTokens") as JsonArray)?.OfType<JsonObject>().FirstOrDefault(t => (string)t["Token"] == (string)rq["Nfc"]?["Token"]);
                    if (nfc == null) return DataNotFound;
                    a["Pan"] = nfc["Pan"]?.DeepClone();
                    a["ItemId"] = (Data("Dictionary")?["Items"] as JsonArray)?.OfType<JsonObject>()
                        .FirstOrDefault(i => (i["CardsBins"] as JsonArray)?.Any(b => ((string)nfc["Pan"]).StartsWith((string)b)) == true)?["Id"]?.DeepClone();
                    return ActionOk;
            }
            return UnknownCommand;
        }

        // An account is known when data.json lists it for that item (Accounts[] {ItemId, Account, Name, Debt}).
        int Verify(string command, JsonObject rq, JsonObject a)
        {
            long itemId = (long?)rq["ItemId"] ?? 0;
            var item = Item(itemId);
            string account = (rq["Accounts"] as JsonArray)?.FirstOrDefault()?.ToString();
            var known = (Data("Accounts") as JsonArray)?.OfType<JsonObject>().FirstOrDefault(x => (long)x["ItemId"] == itemId && (string)x["Account"] == account);
            if (item == null || known == null) { a["AnswerMessage"] = "Рахунок не знайдено"; return ContractNotFound; }
            string chequeId = NewId().ToString();
            // a payer confirmed in Diia with no cheque (the account page): the point's last confirmation, not yet taken by a Verify
            var diia = Records.LastOrDefault(r => (string)r["Kind"] == "DiiaConfirmed" && r["Body"]["PointId"]?.ToString() == rq["PointId"]?.ToString())?["Body"];
            string diiaId = diia != null && diia["Cheques"] == null && !Records.Any(r => (string)r["Kind"] == "Verify" && r["Body"]["DiiaId"]?.ToString() == diia["DiiaId"]?.ToString())
                ? diia["DiiaId"]?.ToString() : null;
            Record("Verify", new JsonObject { ["ChequeId"] = chequeId, ["ItemId"] = itemId, ["Account"] = account, ["PointId"] = rq["PointId"]?.DeepClone(), ["DiiaId"] = diiaId });
            a["Status"] = ActionOk;
            a["ChequeId"] = chequeId;
            a["Display"] = new JsonObject { ["Name"] = known["Name"]?.DeepClone(), ["Debt"] = known["Debt"]?.DeepClone() };
            if (diiaId != null) a["Display"]["MaxPayAmount"] = Data("Diia")?["MaxPayAmount"]?.DeepClone();   // data.json's Diia maximum
            a["Commissions"] = new JsonArray((Data("Commissions") as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .Where(c => (long?)c["ItemId"] == itemId && (int?)c["CommissionType"] == 1).Select(c => (JsonNode)c.DeepClone()).ToArray());   // the Standard rules
            a["NonAuthLimit"] = (item["NonAuthLimit"] ?? item["MaxAmount"])?.DeepClone();   // over it the payer confirms (the item's NonAuthLimit, else its maximum)
            // an account with PayerPhone and PushProvider is confirmed by a push of the payer's bank
            a["PayerPhone"] = known["PayerPhone"]?.DeepClone(); a["PushProvider"] = known["PushProvider"]?.DeepClone(); a["Auth"] = (bool?)known["Auth"] ?? false;   // Auth: the payer must confirm (CheckContract opens the push page only then)
            // the game and the questionnaire the item offers after payment
            a["Game"] = item["Game"]?.DeepClone(); a["Questionnaire"] = item["Questionnaire"]?.DeepClone();
            if (command == "VerifyPackage") { a["Account"] = new JsonArray(known.DeepClone()); a["Items"] = new JsonArray(item.DeepClone()); }
            return ActionOk;
        }

        // The PreAuth record of the request's Session (its phone and code).
        JsonObject PreAuthOf(JsonObject rq) => Records.LastOrDefault(r => (string)r["Kind"] == "PreAuth" && r["Body"]["Session"]?.ToString() == rq["Session"]?.ToString())?["Body"] as JsonObject;

        JsonObject Cheque(string chequeId) => chequeId == null ? null : Records.LastOrDefault(r => (string)r["Kind"] == "Verify" && (string)r["Body"]["ChequeId"] == chequeId)?["Body"] as JsonObject;

        // Records the payment with the account of the Verify that gave its ChequeId and the amount sent.
        int Pay(JsonObject rq, JsonObject a)
        {
            var cheque = Cheque(rq["ChequeId"]?.ToString());
            if (cheque == null) return ContractNotFound;
            long paymentId = NewId();
            Record("Pay", new JsonObject
            {
                ["ChequeId"] = rq["ChequeId"]?.ToString(), ["PaymentId"] = paymentId, ["ItemId"] = cheque["ItemId"]?.DeepClone(), ["Account"] = cheque["Account"]?.DeepClone(),
                ["PayAmount"] = rq["PayAmount"]?.DeepClone(), ["CommissionAmount"] = rq["CommissionAmount"]?.DeepClone(), ["PaymentType"] = rq["PaymentType"]?.DeepClone(),
                ["EncashmentGuid"] = rq["EncashmentGuid"]?.DeepClone(), ["PointId"] = rq["PointId"]?.DeepClone(),
            });
            a["Status"] = ActionOk; a["ChequeId"] = rq["ChequeId"]?.DeepClone(); a["PaymentId"] = paymentId;
            a["Print"] = new JsonArray(new JsonObject { ["Text"] = "Рахунок", ["Value"] = cheque["Account"]?.DeepClone() },
                new JsonObject { ["Text"] = "Сума", ["Value"] = rq["PayAmount"]?.ToString() });
            return ActionOk;
        }

        // RSA key pair of a registered point, made once and kept in keys/<login>.xml beside the data file.
        (string Private, string Public) Keys(string login)
        {
            string dir = Path.Combine(Dir, "keys");
            string file = Path.Combine(dir, login + ".xml");
            lock (dataLock)
            {
                if (!File.Exists(file))
                {
                    Directory.CreateDirectory(dir);
                    using (var rsa = RSA.Create(2048)) File.WriteAllText(file, rsa.ToXmlString(true));
                }
                using (var rsa = RSA.Create())
                {
                    rsa.FromXmlString(File.ReadAllText(file));
                    return (rsa.ToXmlString(true), rsa.ToXmlString(false));
                }
            }
        }
    }
}
