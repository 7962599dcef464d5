/*
 * Builds receipt text for terminal payments by filling a language-specific template from
 * configuration with values taken from the payment, the item dictionary and print data. The
 * single-payment and basket creators follow the same path. They pick the template (falling back to
 * "UA") and seed a components dictionary of placeholder values. PrintData then overlays print-data
 * targets and collects payer text, a per-key switch fills every placeholder that is still empty,
 * and the template lines are rendered, dropping lines whose placeholders all came out empty. The
 * shared singleton's optional callback receives the rendered text for display, parking items get
 * an extra tear-off ticket, and the caller's {Wish} text is inserted once and then cleared. On
 * failure the error is logged and sent through the message queue, and the cheque text is empty.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.Providers;
using Terminal.Providers.Network;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Cheque = Terminal.Entities.Cheque;

namespace Terminal.Mediator
{
    /// <summary>
    /// Singleton whose shared state is the point address read at construction and an optional
    /// display callback; everything else comes from ApplicationConfig.Instance at call time.
    /// </summary>
    public class ChequeCreator
    {
        /// <summary>
        /// Receives the fully rendered cheque body and returns the text to show on screen; how line
        /// lengths are handled is up to whoever registers it.
        /// </summary>
        public delegate string CalculateLengthLine(string text);

        /// <summary>
        /// Created once by the static constructor; the constructor is private, so _address and
        /// _callback are shared by every caller of the cheque methods.
        /// </summary>
        public static ChequeCreator Instance { get; }


        /// <summary>
        /// Runs before the first access to Instance, so ApplicationConfig.Instance must already be
        /// loaded then, because the private constructor reads the point from it.
        /// </summary>
        static ChequeCreator()
        {
            Instance = new ChequeCreator();
        }

        /// <summary>
        /// Reads the point address only once, so later changes to the configured point address do
        /// not reach PointAddress on cheques.
        /// </summary>
        private ChequeCreator()
        {
            // A null Point leaves _address null, and the check below then replaces it with the
            // fixed fallback text.
            if (ApplicationConfig.Instance.Point != null)
                _address = ApplicationConfig.Instance.Point.Address;
            // Both a missing point and an empty address end up with the same hard-coded fallback,
            // so PointAddress is never empty on a cheque.
            if (string.IsNullOrEmpty(_address))
                _address = "м. Прикладне, вул. Зразкова 1/1,";
        }

        /// <summary>
        /// Stays null until SetCallBackFormattingText is called; while it is null, the forShowing
        /// output of both cheque methods stays empty.
        /// </summary>
        private CalculateLengthLine _callback;

        /// <summary>
        /// Replaces any previously registered callback; passing null switches the display text off
        /// again.
        /// </summary>
        public void SetCallBackFormattingText(CalculateLengthLine callBack)
        {
            _callback = callBack;
        }

        /// <summary>
        /// Used only for the PointAddress placeholder; the parking ticket reads Point.Address
        /// directly, so the fallback text does not appear there.
        /// </summary>
        private string _address;

        /// <summary>
        /// Returns the names between braces in order of appearance, duplicates included, or null
        /// when the text has no brace pair. Example: "Sum: {PayAmount} UAH {Sign}" finds '{' at 5
        /// and '}' at 15 and adds "PayAmount". The rest " UAH {Sign}" then yields "Sign", whose
        /// closing brace is the last character, so the loop stops with ["PayAmount", "Sign"].
        /// </summary>
        public static string[] GetKeyWords(string source)
        {
            // Callers test for null before looping, so text without placeholders is treated as a
            // literal line rather than an empty list.
            if (source == null || !source.Contains("{") || !source.Contains("}"))
                return null;

            var result = new List<string>();
            // Each pass takes the first brace pair, records its inner text, and cuts the source
            // just past the closing brace.
            while (source.Contains("{"))
            {
                var start = source.IndexOf('{');
                var finish = source.IndexOf('}');

                // The name is taken verbatim without trimming, so "{ PayAmount }" yields "
                // PayAmount " and will not match a component key.
                result.Add(source.Substring(start + 1, finish - start - 1));

                // Ends early when nothing follows the closing brace; cutting would only leave an
                // empty string.
                if (source.Length == finish + 1)
                    break;

                source = source.Substring(finish + 1);
            }

            return result.ToArray();
        }

        /// <summary>
        /// Builds the cheque for a single payment. Text holds the rendered receipt, and Image is
        /// set when a QrCode placeholder has a value. wish is consumed and cleared when it is used.
        /// forShowing receives the callback's display version. Any exception is reported through
        /// SendError, and the cheque then comes back with empty Text.
        /// </summary>
        public Cheque CreateChequeOrdinary(Payment payment, ref string wish, string lang, out string forShowing)
        {
            var result = new Cheque();
            forShowing = string.Empty;

            // Template chosen by the requested language; when none matches, lang itself is
            // switched to "UA", so item names and payment-system headers below are also taken in
            // UA.
            var template = ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x => x.Language == lang);
            // If no UA template exists either, template stays null and its first use inside the
            // try throws, which ends in the catch with an empty cheque.
            if (template == null)
            {
                lang = "UA";
                template = ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x => x.Language == lang);
            }
            try
            {
                // The item supplies the name, minimum amount, types and input fields used by the
                // steps below.
                var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                // The sign is an MD5 hash over the additional identifiers joined with ";", then
                // ";" and the cheque number, e.g. idents ["123","456"] with cheque "77" hash the
                // text "123;456;77". The bytes come from Encoding.Default, so the machine's
                // default code page affects the result for non-ASCII identifiers.
                var hash =
                    md5.ComputeHash(System.Text.Encoding.Default.GetBytes(string.Join(";", payment.AdditionalIdents) +
                                                                          ";" + payment.Cheque));
                // The hash bytes are turned into text by HexHelper.ToString and placed in the Sign
                // placeholder.
                var sign = HexHelper.ToString(hash);

                // Identifiers with hidden input fields removed; the same array feeds Account, the
                // {0}..{n} slots of recipient and purpose texts, and payer formatting.
                var details = HideBankingCard(payment.AdditionalIdents.ToArray(), item);
                // Seeds the values known before the template is read. Amounts use two decimals in
                // the current culture, e.g. AmountToCredited 100 and CommissionAmount 2.5 give
                // "100.00", "2.50" and TotalAmount "102.50", with the culture's decimal separator.
                // PaymentType starts empty so the switch below fills it, and PaymentId is empty
                // unless Id is positive.
                var components = new Dictionary<string, string>(40)
                {
                    {"PointId", ApplicationConfig.Instance.Point.Id.ToString()},
                    {"DisplayPointId", ApplicationConfig.Instance.Point.DisplayPointId.ToString()},
                    {"PointAddress", _address},
                    {"ChequeId", payment.Cheque},
                    {"CurrentDateTime", payment.Created.ToString("dd-MM-yyyy HH:mm")},
                    {"CurrentDate", payment.Created.ToString("dd.MM.yyyy")},
                    {"CurrentTime", payment.Created.ToString("HH:mm:ss")},
                    {"PsId", payment.TransactionId},
                    {"ItemName", item.Name(lang).Replace('\n', ' ')},
                    {"PayAmount", string.Format("{0:0.00}", payment.AmountToCredited)},
                    {"CommissionAmount", string.Format("{0:0.00}", payment.CommissionAmount)},
                    {"TotalAmount", string.Format("{0:0.00}", payment.AmountToCredited + payment.CommissionAmount)},
                    {"PaymentType", string.Empty},
                    {"Sign", sign},
                    {"PaymentId", payment.Id > 0 ? payment.Id.ToString() : string.Empty},
                    {"Account", string.Join(";", details)}
                };

                // Добавляем ключи по умолчанию
                var templateKeys = GetKeyWords(string.Join("\n", template.Template));
                // Every placeholder named anywhere in the template gets an empty entry if it is
                // not yet present. An empty entry is what lets the loop below reach it and fill it
                // from defaults. Joining the lines with "\n" lets one scan cover the whole
                // template, and existing keys keep their values.
                if (templateKeys != null)
                    for (var i = 0; i < templateKeys.Length; i++)
                    {
                        if (!components.ContainsKey(templateKeys[i]))
                            components.Add(templateKeys[i], string.Empty);
                    }

                // Holds the rendered template lines; the parking ticket is appended to it later.
                var cheque = new StringBuilder(1000);
                // Filled by PrintData from a "Payer" print-data entry and used below as one of the
                // payer fallbacks.
                var payer = string.Empty;
                // With forTicket true, PrintData does not add Account again. That matters because
                // Account is already in the dictionary and a second Add would throw. Each targeted
                // print-data value is written into components, wrapped in the template's format
                // for that target.
                PrintData(components, payment.PrintData, details, lang, ref payer, true);


                // Snapshot of the components, because the loop below assigns into components, and
                // changing a Dictionary while enumerating its own Keys throws
                // InvalidOperationException.
                var processingComponents = new Dictionary<string, string>(30);
                
                foreach (var key in components.Keys)
                {
                    processingComponents.Add(key, components[key]);
                }
                
                // Keys are judged by their value in the snapshot, that is, after PrintData, so a
                // key filled earlier in this loop does not change which later keys are processed.
                foreach (var key in processingComponents.Keys)
                {
                    // Values already set by the seed dictionary or by print data are kept; only
                    // empty ones are derived here.
                    if (!string.IsNullOrEmpty(processingComponents[key])) continue;

                    switch (key)
                    {
                        case "Recipient":
                            // See GetRecipient for the three recipient sources and their order.
                            components[key] = GetRecipient(item, components, template, payment.PrintData, details);
                            break;
                        case "PaymentSystem":
                            // Header of the payment system whose Id matches the payment, in the
                            // chosen language.
                            var paymentSystem =
                                ApplicationConfig.Instance.PaymentSystems.FirstOrDefault(
                                    x => x.Id == payment.PaymentSystemId);
                            if (paymentSystem == null)
                            {
                                // Unknown system: the template default for "PaymentSystem" wins;
                                // otherwise the header of the system with Id 1 in the chosen
                                // language is used.
                                var paymentsystemDefaults = template.Default.FirstOrDefault(x => x.Key == "PaymentSystem");
                                if (paymentsystemDefaults != null)
                                    components[key] = paymentsystemDefaults.Value;
                                else
                                    components[key] = ApplicationConfig.Instance.PaymentSystems.FirstOrDefault(x => x.Id == 1)
                                        .Headers.FirstOrDefault(x => x.Language == lang)
                                        .Value;
                            }
                            else
                                components[key] = paymentSystem.Headers.FirstOrDefault(x => x.Language == lang)
                                    .Value;
                            break;
                        case "PaymentPurpose":
                            string value;
                            // Purpose text from the item's configured purpose with the "{i}" slots
                            // filled from details, or else from the template default; see
                            // GetPaymentPurpose.
                            if (!components.TryGetValue(key, out value) || string.IsNullOrEmpty(value))
                                components[key] = GetPaymentPurpose(components, key, details, template,
                                    payment.ItemId, true);
                            break;
                        case "Status":
                            // Minimum amount comes from the payment's display data, parsed with
                            // the configured culture, when it is present and non-empty; otherwise
                            // the item's MinAmount is used.
                            decimal minAmount;
                            if (payment.DisplayData != null && payment.DisplayData.ContainsKey("MinPayAmount") &&
                                !string.IsNullOrEmpty(payment.DisplayData["MinPayAmount"]))
                                minAmount = decimal.Parse(payment.DisplayData["MinPayAmount"],
                                    ApplicationConfig.Instance.Culture);
                            else
                                minAmount = item.MinAmount;
                            // The warning text is set only when the credited amount is below the
                            // minimum, e.g. minimum 10.00 and credited 5.00. Otherwise Status
                            // stays empty and a line using only {Status} is dropped.
                            if (minAmount > payment.AmountToCredited)
                                components[key] =
                                    "СУМА, ЯКУ ВИ ВНЕСЛИ, НЕДОСТАТНЯ ДЛЯ ЗДІЙСНЕНННЯ ОПЕРАЦІЇ. ЗВЕРНІТЬСЯ ЗА КОНСУЛЬТАЦІЄЮ В СЛУЖБУ ПІДТРИМКИ";
                            break;
                        case "TransactionCode":
                            // The POS values are copied as text only when the POS data carries
                            // that key; otherwise the placeholder stays empty.
                            if (payment.POS != null && payment.POS.ContainsKey("TransactionCode"))
                                components[key] = payment.POS["TransactionCode"].ToString();
                            break;
                        case "TransactionApproval":
                            if (payment.POS != null && payment.POS.ContainsKey("TransactionApproval"))
                                components[key] = payment.POS["TransactionApproval"].ToString();
                            break;
                        case "Card":
                            if (payment.POS != null && payment.POS.ContainsKey("Card"))
                                components[key] = payment.POS["Card"].ToString();
                            break;
                        case "PaymentType":
                        {
                            // Order of precedence is non-empty POS data, then a MasterPass card,
                            // then an e-money payment, then cash. Each branch looks up the
                            // template default with Key "PaymentType" and the matching Type. A
                            // missing default gives a single space, which counts as filled, so a
                            // line containing {PaymentType} is still printed.
                            if (payment.POS != null && payment.POS.Count > 0)
                            {
                                var paymentTypeDefault = template.Default.FirstOrDefault(x => x.Key == key && x.Type == "Pos");
                                components[key] = paymentTypeDefault != null ? paymentTypeDefault.Value : " ";
                            }
                            else if (payment.MasterPassCardId > 0)
                            {
                                var paymentTypeDefault = template.Default.FirstOrDefault(x => x.Key == key && x.Type == "MasterPass");
                                components[key] = paymentTypeDefault != null ? paymentTypeDefault.Value : " ";
                            }
                            else if (payment.EMoneyPaymentId > 0)
                            {
                                var paymentTypeDefault = template.Default.FirstOrDefault(x => x.Key == key && x.Type == "EMoney");
                                components[key] = paymentTypeDefault != null ? paymentTypeDefault.Value : " ";
                            }
                            else
                            {
                                var paymentTypeDefault = template.Default.FirstOrDefault(x => x.Key == key && x.Type == "Cash");
                                components[key] = paymentTypeDefault != null ? paymentTypeDefault.Value : " ";
                            }
                        }

                            break;
                        case "Payer":
                        {
                            // Payer source order: the payment's PayerIdent when there is no POS
                            // data, then the POS card, then payer text collected by PrintData,
                            // then the template default. Each source is wrapped in the template's
                            // Payer target when one exists.
                            var targetFromTemplate = template.Targets.FirstOrDefault(x => x.Target == key);
                            if (!string.IsNullOrEmpty(payment.PayerIdent))
                            {
                                if (payment.POS == null)
                                {
                                    components[key]
                                        = PayerProcessingViaTargetInTemplate(targetFromTemplate, components,
                                            payment.PayerIdent);
                                    // Skips the remaining checks for this key; the payer from
                                    // PayerIdent takes priority over card and print-data text.
                                    continue;
                                }
                            }
                            // With POS data present, PayerIdent is ignored and the card from the
                            // POS dictionary is used when the POS data has one.
                            if (payment.POS != null && payment.POS.TryGetValue("Card", out var card))
                                components[key]
                                    = PayerProcessingViaTargetInTemplate(targetFromTemplate, components,
                                        card.ToString());
                            else if (!string.IsNullOrEmpty(payer))
                                components[key]
                                    = PayerProcessingViaTargetInTemplate(targetFromTemplate, components, payer);
                            else
                            {
                                // Last resort: the template default for Payer, wrapped in the
                                // Payer target when present, with nested placeholders filled
                                // below.
                                var componentsDefaults = template.Default.FirstOrDefault(x => x.Key == key);
                                if (componentsDefaults != null)
                                {
                                    if (targetFromTemplate != null)
                                        components[key] = targetFromTemplate.Value.Replace("{Value}",
                                            componentsDefaults.Value);
                                    else
                                        components[key] = componentsDefaults.Value;

                                    // Nested placeholders take the current component values, so a
                                    // component that this loop has not reached yet is still empty
                                    // at this point and is substituted as empty text.
                                    var keys = GetKeyWords(components[key]);
                                    if (keys != null)
                                    {
                                        for (byte i = 0; i < keys.Length; i++)
                                        {
                                            if (components.ContainsKey(keys[i]))
                                                components[key] =
                                                    components[key].Replace("{" + keys[i] + "}", components[keys[i]]);
                                        }
                                    }
                                }
                            }
                            break;
                        }
                        // Applies only when the template has an AcquirerId target and the first
                        // AcquirerId print-data entry has a value; the value is placed into the
                        // target's {Value}.
                        case "AcquirerId":
                        {
                            var targetFromTemplate = template.Targets.FirstOrDefault(x => x.Target == key);
                            if (targetFromTemplate != null && payment.PrintData != null &&
                                payment.PrintData.Any(x => x.Target == key))
                                if (!string.IsNullOrEmpty(payment.PrintData.First(x => x.Target == key).Value))
                                {
                                    var acquirerValue =
                                        payment.PrintData.First(x => x.Target == key).Value;
                                    components[key] = targetFromTemplate.Value.Replace("{Value}", acquirerValue);
                                }

                            break;
                        }
                        // Any other key takes its template default, wrapped in the key's target
                        // format when one exists. When there is no default, the key stays empty
                        // and lines that depend on it alone are dropped.
                        default:
                        {
                            var targetFromTemplate = template.Targets.FirstOrDefault(x => x.Target == key);
                            var componentsDefaults = template.Default.FirstOrDefault(x => x.Key == key);
                            if (componentsDefaults != null)
                            {
                                if (targetFromTemplate != null)
                                    components[key] =
                                        targetFromTemplate.Value.Replace("{Value}", componentsDefaults.Value);
                                else
                                    components[key] = componentsDefaults.Value;
                                // Defaults may name other placeholders, e.g. a default
                                // "{PointId}/{ChequeId}" becomes "15/77" when those components
                                // hold "15" and "77"; unknown names are left in place.
                                var keys = GetKeyWords(components[key]);
                                if (keys != null)
                                {
                                    for (byte i = 0; i < keys.Length; i++)
                                    {
                                        if (components.ContainsKey(keys[i]))
                                            components[key] =
                                                components[key].Replace("{" + keys[i] + "}", components[keys[i]]);
                                    }
                                }
                            }

                            break;
                        }
                    }
                }

                // Renders each template line. A line with "||" offers alternatives, and a line
                // with {Wish} is copied raw for later substitution. A line with {Empty} adds no
                // text but still gets its newline, giving a blank line. Other lines are filled
                // from components and dropped when every placeholder is empty.
                for (byte i = 0; i < template.Template.Length; i++)
                {
                    var isEmpty = false;
                    if (template.Template[i].Contains("||"))
                    {
                        // Square brackets are stripped and the line is split on "||", e.g. "[Card:
                        // {Card}||Cash]" gives "Card: {Card}" and "Cash".
                        var alter = template.Template[i].Replace("[", string.Empty).Replace("]", string.Empty)
                            .Split(new string[] {"||"}, StringSplitOptions.None);
                        // The key list of the first alternative is indexed without a null check,
                        // so that alternative is expected to name at least one placeholder.
                        var keys = GetKeyWords(alter[0]);
                        var hasCompo = false;
                        var rec = alter[0].Trim();
                        for (byte j = 0; j < keys.Length; j++)
                        {
                            // One non-empty placeholder is enough for the line to count as
                            // present; empty ones are replaced by nothing.
                            if (components.ContainsKey(keys[j]) && !string.IsNullOrEmpty(components[keys[j]]))
                            {
                                hasCompo = true;

                                // A QrCode value turns the whole line into the "<IMAGE>" marker
                                // and sets the cheque's Image from that value; any later
                                // replacements in this line find nothing in the marker.
                                if (keys[j] == "QrCode")
                                {
                                    rec = "<IMAGE>";
                                    result.Image = Common.CreateQr(components[keys[j]], 7);
                                }
                                else
                                    rec = rec.Replace("{" + keys[j] + "}", components[keys[j]]);
                            }
                            else
                                rec = rec.Replace("{" + keys[j] + "}", string.Empty);
                        }

                        if (hasCompo)
                        {
                            // Two passes of collapsing turn runs of up to four newlines into one,
                            // e.g. "\n\n\n" becomes "\n\n" and then "\n"; multi-line values and
                            // empty placeholders otherwise leave blank lines inside the
                            // alternative.
                            rec = rec.Replace("\n\n", "\n").Replace("\n\n", "\n");
                            cheque.Append(rec);
                        }
                        else
                        {
                            // The second alternative is used only when the first had no filled
                            // placeholder; plain text without placeholders (null keys) counts as
                            // present, so "Cash" would be printed as is.
                            keys = GetKeyWords(alter[1]);
                            hasCompo = keys == null;
                            rec = alter[1].Trim();
                            for (byte j = 0; keys != null && j < keys.Length; j++)
                            {
                                if (components.ContainsKey(keys[j]) && !string.IsNullOrEmpty(components[keys[j]]))
                                {
                                    hasCompo = true;

                                    if (keys[j] == "QrCode")
                                    {
                                        rec = "<IMAGE>";
                                        result.Image = Common.CreateQr(components[keys[j]], 7);
                                    }
                                    else
                                        rec = rec.Replace("{" + keys[j] + "}", components[keys[j]]);
                                }
                                else
                                    rec = rec.Replace("{" + keys[j] + "}", string.Empty);
                            }

                            if (hasCompo)
                            {
                                rec = rec.Replace("\n\n", "\n").Replace("\n\n", "\n");
                                cheque.Append(rec);
                            }
                            else
                                isEmpty = true;
                        }
                    }
                    else
                    {
                        // Kept verbatim; {Wish} is replaced or removed only after the display
                        // callback and the parking ticket.
                        if (template.Template[i].Contains("{Wish}"))
                            cheque.Append(template.Template[i]);
                        else if (!template.Template[i].Contains("{Empty}"))
                        {
                            // A line without placeholders is literal text and is appended as is.
                            var keys = GetKeyWords(template.Template[i]);
                            if (keys != null)
                            {
                                var hasCompo = false;
                                var rec = template.Template[i];
                                for (byte j = 0; j < keys.Length; j++)
                                {
                                    if (components.ContainsKey(keys[j]) && !string.IsNullOrEmpty(components[keys[j]]))
                                    {
                                        hasCompo = true;

                                        if (keys[j] == "QrCode")
                                        {
                                            rec = "<IMAGE>";
                                            result.Image = Common.CreateQr(components[keys[j]], 7);
                                        }
                                        else
                                            rec = rec.Replace("{" + keys[j] + "}", components[keys[j]]);
                                    }
                                    else
                                        rec = rec.Replace("{" + keys[j] + "}", string.Empty);
                                }

                                // A line whose placeholders all came out empty is dropped together
                                // with its newline.
                                if (hasCompo)
                                    cheque.Append(rec);
                                else
                                    isEmpty = true;
                            }
                            else
                                cheque.Append(template.Template[i]);
                        }
                    }

                    // A newline follows every kept line except the last, e.g. lines A, B, C with B
                    // dropped give "A\nC".
                    if (i < template.Template.Length - 1 && !isEmpty)
                        cheque.Append('\n');
                }

                // The display version is taken before the parking ticket is added and before wish
                // substitution, and it loses the "{Wish}\n" line.
                if (_callback != null)
                    forShowing = _callback(cheque.ToString()).Replace("{Wish}\n", string.Empty);

                // Если это оплата паркинга, необходимо добавить талончик, который отрывается после получения чека
                if (item.Types.Contains((short) ItemType.Parking) ||
                    item.Types.Contains((short) ItemType.CarParking))
                {
                    // A separator line, then the ticket text; the ticket is an empty string when
                    // building it hits a NullReferenceException.
                    cheque.Append("\n\n---------лінія відриву----------\n\n");
                    cheque.Append(CreateParkingCheque(payment, lang));
                }

                var result_text = cheque.ToString();

                // The wish text is printed on one cheque only: after substitution the caller's
                // variable is cleared through ref, so the next cheque gets none.
                if (!string.IsNullOrEmpty(wish))
                {
                    result_text = result_text.Replace("{Wish}", wish);
                    wish = string.Empty;
                }
                else
                    result_text = result_text.Replace("{Wish}\n", string.Empty);

                result.Text = result_text;
                return result;
            }
            catch (Exception e)
            {
                // Any failure above, including one inside the parking ticket other than a
                // NullReferenceException, is reported here; an Image set before the failure stays
                // on the returned cheque.
                SendError("ItemId " + payment.ItemId + "; " + e);
            }

            result.Text = string.Empty;
            return result;
        }

        /// <summary>
        /// Same flow as CreateChequeOrdinary for one payment inside a basket. The dates come from
        /// basketCreated, the amounts from PayAmount, and the payer identity and card from the
        /// basket. The parking ticket is built from the payment converted with the basket's data.
        /// </summary>
        public Cheque CreateChequeForBasket(PaymentReduced payment, PaymentsInBasket basket, DateTime basketCreated, ref string wish, string lang, out string forShowing)
        {
            var result = new Cheque();
            forShowing = string.Empty;

            // Language fallback works as for a single payment: lang becomes "UA" when no template
            // matches.
            var template = ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x => x.Language == lang);
            if (template == null)
            {
                lang = "UA";
                template = ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x => x.Language == lang);
            }
            try
            {
                var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                var hash =
                    md5.ComputeHash(System.Text.Encoding.Default.GetBytes(string.Join(";", payment.Requisites ?? new string[]{" "}) +
                                                                          ";" + payment.ChequeId));
                var sign = HexHelper.ToString(hash);

                // Without requisites, details is a one-element array holding a space, so Account
                // and the "{0}" slots print a space instead of failing.
                var details = payment.Requisites != null
                    ? HideBankingCard(payment.Requisites, item)
                    : new string[] {" "};
                // Same seed keys as for a single payment, but all three dates come from the
                // basket's creation time rather than the payment's.
                var components = new Dictionary<string, string>(40)
                {
                    {"PointId", ApplicationConfig.Instance.Point.Id.ToString()},
                    {"DisplayPointId", ApplicationConfig.Instance.Point.DisplayPointId.ToString()},
                    {"PointAddress", _address},
                    {"ChequeId", payment.ChequeId},
                    {"CurrentDateTime", basketCreated.ToString("dd-MM-yyyy HH:mm")},
                    {"CurrentDate", basketCreated.ToString("dd.MM.yyyy")},
                    {"CurrentTime", basketCreated.ToString("HH:mm:ss")},
                    {"PsId", payment.TransactionId},
                    {"ItemName", item.Name(lang).Replace('\n', ' ')},
                    {"PayAmount", string.Format("{0:0.00}", payment.PayAmount)},
                    {"CommissionAmount", string.Format("{0:0.00}", payment.CommissionAmount)},
                    {"TotalAmount", string.Format("{0:0.00}", payment.PayAmount + payment.CommissionAmount)},
                    {"Sign", sign},
                    {"Account", string.Join(";", details)},
                    {"PaymentType", string.Empty},
                    {"PaymentId", payment.Id > 0 ? payment.Id.ToString() : string.Empty},
                };

                // Добавляем ключи по умолчанию
                var templateKeys = GetKeyWords(string.Join("\n", template.Template));
                // Every template placeholder not yet present gets an empty entry so the loop below
                // can fill it.
                if (templateKeys != null)
                    for (var i = 0; i < templateKeys.Length; i++)
                    {
                        if (!components.ContainsKey(templateKeys[i]))
                            components.Add(templateKeys[i], string.Empty);
                    }

                var cheque = new StringBuilder(1000);
                var payer = string.Empty;
                // Print data comes from the basket payment itself; payer text found there is a
                // later fallback for the Payer key.
                PrintData(components, payment.PrintData, details, lang, ref payer, true);


                // Copy taken so the loop can assign into components while enumerating the copy's
                // keys.
                var processingComponents = new Dictionary<string, string>(30);

                foreach (var key in components.Keys)
                {
                    processingComponents.Add(key, components[key]);
                }

                foreach (var key in processingComponents.Keys)
                {
                    // Values already set by the seed or by print data are left as they are.
                    if (!string.IsNullOrEmpty(processingComponents[key])) continue;

                    switch (key)
                    {
                        case "Recipient":
                            components[key] = GetRecipient(item, components, template, payment.PrintData, details);
                            break;
                        case "PaymentSystem":
                            var paymentSystem =
                                ApplicationConfig.Instance.PaymentSystems.FirstOrDefault(
                                    x => x.Id == payment.PaymentSystemId);
                            if (paymentSystem == null)
                            {
                                var paymentsystemDefaults = template.Default.FirstOrDefault(x => x.Key == "PaymentSystem");
                                if (paymentsystemDefaults != null)
                                    components[key] = paymentsystemDefaults.Value;
                                else
                                    components[key] = ApplicationConfig.Instance.PaymentSystems.FirstOrDefault(x => x.Id == 1)
                                        .Headers.FirstOrDefault(x => x.Language == lang)
                                        .Value;
                            }
                            else
                                components[key] = paymentSystem.Headers.FirstOrDefault(x => x.Language == lang)
                                    .Value;
                            break;
                        case "PaymentPurpose":
                            string value;
                            if (!components.TryGetValue(key, out value) || string.IsNullOrEmpty(value))
                                components[key] = GetPaymentPurpose(components, key, details, template,
                                    payment.ItemId, true);
                            break;
                        case "Status":
                            decimal minAmount;
                            if (payment.DisplayData != null && payment.DisplayData.ContainsKey("MinPayAmount") &&
                                !string.IsNullOrEmpty(payment.DisplayData["MinPayAmount"]))
                                minAmount = decimal.Parse(payment.DisplayData["MinPayAmount"],
                                    ApplicationConfig.Instance.Culture);
                            else
                                minAmount = item.MinAmount;
                            // The minimum is compared with PayAmount, the basket payment's amount
                            // without commission.
                            if (minAmount > payment.PayAmount)
                                components[key] =
                                    "СУМА, ЯКУ ВИ ВНЕСЛИ, НЕДОСТАТНЯ ДЛЯ ЗДІЙСНЕНННЯ ОПЕРАЦІЇ. ЗВЕРНІТЬСЯ ЗА КОНСУЛЬТАЦІЄЮ В СЛУЖБУ ПІДТРИМКИ";
                            break;
                        case "TransactionCode":
                            if (payment.POS != null && payment.POS.ContainsKey("TransactionCode"))
                                components[key] = payment.POS["TransactionCode"].ToString();
                            break;
                        case "TransactionApproval":
                            if (payment.POS != null && payment.POS.ContainsKey("TransactionApproval"))
                                components[key] = payment.POS["TransactionApproval"].ToString();
                            break;
                        case "Card":
                            if (payment.POS != null && payment.POS.ContainsKey("Card"))
                                components[key] = payment.POS["Card"].ToString();
                            break;
                        // Same precedence as for a single payment but with no MasterPass branch:
                        // non-empty POS data, then e-money, then cash.
                        case "PaymentType":
                        {
                            if (payment.POS != null && payment.POS.Count > 0)
                            {
                                var paymentTypeDefault = template.Default.FirstOrDefault(x => x.Key == key && x.Type == "Pos");
                                components[key] = paymentTypeDefault != null ? paymentTypeDefault.Value : " ";
                            }
                            else if (payment.EMoneyPaymentId > 0)
                            {
                                var paymentTypeDefault = template.Default.FirstOrDefault(x => x.Key == key && x.Type == "EMoney");
                                components[key] = paymentTypeDefault != null ? paymentTypeDefault.Value : " ";
                            }
                            else
                            {
                                var paymentTypeDefault = template.Default.FirstOrDefault(x => x.Key == key && x.Type == "Cash");
                                components[key] = paymentTypeDefault != null ? paymentTypeDefault.Value : " ";
                            }
                        }
                            break;
                        case "Payer":
                        {
                            var targetFromTemplate = template.Targets.FirstOrDefault(x => x.Target == key);
                            // The basket's payer identity is used only when this payment has
                            // NeedAuth set and the basket has no POS data.
                            if (!string.IsNullOrEmpty(basket.PayerIdent) && payment.NeedAuth)
                            {
                                if (basket.POS == null)
                                {
                                    components[key]
                                        = PayerProcessingViaTargetInTemplate(targetFromTemplate, components,
                                            basket.PayerIdent);
                                    continue;
                                }
                            }

                            // The card comes from the basket's POS data, while TransactionCode,
                            // TransactionApproval and Card above read the payment's own POS data.
                            if (basket.POS != null && basket.POS.TryGetValue("Card", out var card))
                                components[key]
                                    = PayerProcessingViaTargetInTemplate(targetFromTemplate, components,
                                        card.ToString());
                            else if (!string.IsNullOrEmpty(payer))
                                components[key]
                                    = PayerProcessingViaTargetInTemplate(targetFromTemplate, components, payer);
                            else
                            {
                                var componentsDefaults = template.Default.FirstOrDefault(x => x.Key == key);
                                if (componentsDefaults != null)
                                {
                                    if (targetFromTemplate != null)
                                        components[key] = targetFromTemplate.Value.Replace("{Value}",
                                            componentsDefaults.Value);
                                    else
                                        components[key] = componentsDefaults.Value;

                                    // Nested placeholders in the payer default take current
                                    // component values, empty for keys not yet reached.
                                    var keys = GetKeyWords(components[key]);
                                    if (keys != null)
                                    {
                                        for (byte i = 0; i < keys.Length; i++)
                                        {
                                            if (components.ContainsKey(keys[i]))
                                                components[key] =
                                                    components[key].Replace("{" + keys[i] + "}", components[keys[i]]);
                                        }
                                    }
                                }
                            }

                            break;
                        }
                        case "AcquirerId":
                        {
                            // The AcquirerId print-data value is placed into the template target's
                            // {Value} when both exist and the value is non-empty.
                            var targetFromTemplate = template.Targets.FirstOrDefault(x => x.Target == key);
                            if (targetFromTemplate != null && payment.PrintData != null &&
                                payment.PrintData.Any(x => x.Target == key))
                                if (!string.IsNullOrEmpty(payment.PrintData.First(x => x.Target == key).Value))
                                {
                                    var acquirerValue =
                                        payment.PrintData.First(x => x.Target == key).Value;
                                    components[key] = targetFromTemplate.Value.Replace("{Value}", acquirerValue);
                                }

                            break;
                        }
                        default:
                        {
                            // Template default for any other key, wrapped in its target format,
                            // with nested placeholders resolved below.
                            var targetFromTemplate = template.Targets.FirstOrDefault(x => x.Target == key);
                            var componentsDefaults = template.Default.FirstOrDefault(x => x.Key == key);
                            if (componentsDefaults != null)
                            {
                                if (targetFromTemplate != null)
                                    components[key] =
                                        targetFromTemplate.Value.Replace("{Value}", componentsDefaults.Value);
                                else
                                    components[key] = componentsDefaults.Value;
                                var keys = GetKeyWords(components[key]);
                                if (keys != null)
                                {
                                    for (byte i = 0; i < keys.Length; i++)
                                    {
                                        if (components.ContainsKey(keys[i]))
                                            components[key] =
                                                components[key].Replace("{" + keys[i] + "}", components[keys[i]]);
                                    }
                                }
                            }

                            break;
                        }
                    }
                }

                // Line rendering is the same as for a single payment: alternatives, raw {Wish}
                // lines, {Empty} blank lines, and dropping of lines whose placeholders are all
                // empty.
                for (byte i = 0; i < template.Template.Length; i++)
                {
                    var isEmpty = false;
                    if (template.Template[i].Contains("||"))
                    {
                        var alter = template.Template[i].Replace("[", string.Empty).Replace("]", string.Empty)
                            .Split(new string[] {"||"}, StringSplitOptions.None);
                        var keys = GetKeyWords(alter[0]);
                        var hasCompo = false;
                        var rec = alter[0].Trim();
                        for (byte j = 0; j < keys.Length; j++)
                        {
                            if (components.ContainsKey(keys[j]) && !string.IsNullOrEmpty(components[keys[j]]))
                            {
                                hasCompo = true;

                                if (keys[j] == "QrCode")
                                {
                                    rec = "<IMAGE>";
                                    result.Image = Common.CreateQr(components[keys[j]], 7);
                                }
                                else
                                    rec = rec.Replace("{" + keys[j] + "}", components[keys[j]]);
                            }
                            else
                                rec = rec.Replace("{" + keys[j] + "}", string.Empty);
                        }

                        if (hasCompo)
                        {
                            // Collapses up to four consecutive newlines into one within the chosen
                            // alternative.
                            rec = rec.Replace("\n\n", "\n").Replace("\n\n", "\n");
                            cheque.Append(rec);
                        }
                        else
                        {
                            keys = GetKeyWords(alter[1]);
                            hasCompo = keys == null;
                            rec = alter[1].Trim();
                            for (byte j = 0; keys != null && j < keys.Length; j++)
                            {
                                if (components.ContainsKey(keys[j]) && !string.IsNullOrEmpty(components[keys[j]]))
                                {
                                    hasCompo = true;

                                    if (keys[j] == "QrCode")
                                    {
                                        rec = "<IMAGE>";
                                        result.Image = Common.CreateQr(components[keys[j]], 7);
                                    }
                                    else
                                        rec = rec.Replace("{" + keys[j] + "}", components[keys[j]]);
                                }
                                else
                                    rec = rec.Replace("{" + keys[j] + "}", string.Empty);
                            }

                            if (hasCompo)
                            {
                                rec = rec.Replace("\n\n", "\n").Replace("\n\n", "\n");
                                cheque.Append(rec);
                            }
                            else
                                isEmpty = true;
                        }
                    }
                    else
                    {
                        if (template.Template[i].Contains("{Wish}"))
                            cheque.Append(template.Template[i]);
                        else if (!template.Template[i].Contains("{Empty}"))
                        {
                            var keys = GetKeyWords(template.Template[i]);
                            // Same as the single-payment branch with the two cases in the opposite
                            // order: literal lines are appended directly.
                            if (keys == null)
                                cheque.Append(template.Template[i]);
                            else
                            {
                                var hasCompo = false;
                                var rec = template.Template[i];
                                for (byte j = 0; j < keys.Length; j++)
                                {
                                    if (components.ContainsKey(keys[j]) && !string.IsNullOrEmpty(components[keys[j]]))
                                    {
                                        hasCompo = true;

                                        if (keys[j] == "QrCode")
                                        {
                                            rec = "<IMAGE>";
                                            result.Image = Common.CreateQr(components[keys[j]], 7);
                                        }
                                        else
                                            rec = rec.Replace("{" + keys[j] + "}", components[keys[j]]);
                                    }
                                    else
                                        rec = rec.Replace("{" + keys[j] + "}", string.Empty);
                                }

                                if (hasCompo)
                                    cheque.Append(rec);
                                else
                                    isEmpty = true;
                            }
                        }
                    }

                    // Newline after each kept line except the last.
                    if (i < template.Template.Length - 1 && !isEmpty)
                        cheque.Append('\n');
                }

                // The display version excludes the parking ticket and the {Wish} line.
                if (_callback != null)
                    forShowing = _callback(cheque.ToString()).Replace("{Wish}\n", string.Empty);

                // Если это оплата паркинга, необходимо добавить талончик, который отрывается после получения чека
                if (item.Types.Contains((short) ItemType.Parking) ||
                    item.Types.Contains((short) ItemType.CarParking))
                {
                    cheque.Append("\n\n---------лінія відриву----------\n\n");
                    // The ticket needs a Payment, so the basket payment is converted using the
                    // basket's data before the ticket is built.
                    cheque.Append(CreateParkingCheque(payment.ConvertToPayment(basket), lang));
                }

                var result_text = cheque.ToString();

                // The wish is used once and cleared through ref; without it the {Wish} line and
                // its newline are removed.
                if (!string.IsNullOrEmpty(wish))
                {
                    result_text = result_text.Replace("{Wish}", wish);
                    wish = string.Empty;
                }
                else
                    result_text = result_text.Replace("{Wish}\n", string.Empty);

                result.Text = result_text;
                return result;
            }
            catch (Exception e)
            {
                // Logs and reports the failure with the item id; the cheque is returned with empty
                // text.
                SendError("ItemId " + payment.ItemId + "; " + e);
            }

            result.Text = string.Empty;
            return result;
        }

        /// <summary>
        /// Returns a new array and leaves the input untouched. Identifiers are filtered only when
        /// some input field has Order -1 and the field count equals the identifier count, so
        /// positions line up. In that case every identifier whose field has a negative Order is
        /// dropped. Example: orders [0,-1,1] with ["A","B","C"] give ["A","C"]; with mismatched
        /// counts nothing is removed.
        /// </summary>
        private string[] HideBankingCard(string[] additionalIdents, Item item)
        {
            var addIdents = new string[additionalIdents.Length];

            for (byte i = 0; i < additionalIdents.Length; i++)
            {
                addIdents[i] = additionalIdents[i];
            }

            // A count mismatch means fields and identifiers cannot be paired by position, so the
            // copy is returned unfiltered.
            if (item.InputFields.Any(x => x.Order == -1) && item.InputFields.Count() == addIdents.Length)
            {
                var tempList = new List<string>(addIdents.Length);

                for (byte i = 0; i < addIdents.Length; i++)
                {
                    if (item.InputFields.ElementAt(i).Order < 0)
                        continue;

                    tempList.Add(addIdents[i]);
                }

                addIdents = tempList.ToArray();
            }

            return addIdents;
        }

        /// <summary>
        /// Wraps the value in the target's format through {Value}, then fills placeholders from
        /// components. Example: target "Payer: {Value} ({PointId})", value "X" and PointId "15"
        /// give "Payer: X (15)". Names with no matching component are left as written, and with no
        /// target the value alone is scanned for placeholders.
        /// </summary>
        public static string PayerProcessingViaTargetInTemplate(DataForPrint targetFromTemplate,
            Dictionary<string, string> components, string value)
        {
            if (targetFromTemplate != null)
                value = targetFromTemplate.Value.Replace("{Value}", value);

            var keys = GetKeyWords(value);
            if (keys != null)
                for (byte i = 0; i < keys.Length; i++)
                {
                    if (components.ContainsKey(keys[i]))
                        value = value.Replace("{" + keys[i] + "}", components[keys[i]]);
                }

            return value;
        }

        /// <summary>
        /// Builds the tear-off parking ticket in Russian for "RU", in English for "EN", and in
        /// Ukrainian for any other language; the three branches differ only in labels and date
        /// culture. A NullReferenceException is logged and yields an empty string. Other exceptions
        /// reach the calling cheque method, whose catch then empties the whole cheque.
        /// </summary>
        private string CreateParkingCheque(Payment payment, string lang)
        {
            switch (lang)
            {
                case "RU":
                    try
                    {
                        var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                        // The ticket sign hashes the identifiers, the cheque number, a fixed
                        // suffix and the creation time in the culture's long "F" format, so the
                        // same payment gets a different sign in each language.
                        var hash =
                            md5.ComputeHash(
                                System.Text.Encoding.Default.GetBytes(string.Join(";", payment.AdditionalIdents) +
                                                                      ";" + payment.Cheque + ";SIGN_SALT_PLACEHOLDER" +
                                                                      payment.Created.ToString("F",
                                                                          new System.Globalization.CultureInfo(
                                                                              "ru-RU"))));
                        var sign = HexHelper.ToString(hash);
                        var cheque = new StringBuilder();
                        cheque.Append("ПАРКОВОЧНЫЙ ТАЛОН\n");
                        cheque.Append(ApplicationConfig.Instance.Point.Address);
                        cheque.Append("\n");
                        cheque.Append(ApplicationConfig.Instance.Point.Place);
                        cheque.Append("\n\nРазместите перед ветровым стеклом\n\n");
                        cheque.Append("Оплачено с ");

                        cheque.Append(payment.Created.ToString("F", new System.Globalization.CultureInfo("ru-RU")));

                        var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                        // Parking items show the credited amount and, when at least three
                        // identifiers exist, the first three as vehicle, sector and place. Any
                        // other item, e.g. car parking, shows an end time instead.
                        if (item.Types.Contains((short) ItemType.Parking))
                        {
                            cheque.Append("\nЗачислено: ");
                            cheque.Append(payment.AmountToCredited);
                            if (payment.AdditionalIdents.Count >= 3)
                            {
                                cheque.Append("\nНомер транспортного средства: ");
                                cheque.Append(payment.AdditionalIdents[0]);
                                cheque.Append("\nНомер сектора: ");
                                cheque.Append(payment.AdditionalIdents[1]);
                                cheque.Append("\nПарковочное место: ");
                                cheque.Append(payment.AdditionalIdents[2]);
                            }
                        }
                        else
                        {
                            cheque.Append("\nпо ");
                            // The end time is the creation time plus Tag hours, with Tag read
                            // through its text; e.g. created 10:00 with Tag 3 gives 13:00 in the
                            // culture's long format.
                            cheque.Append(
                                payment.Created.AddHours(Convert.ToInt32(payment.Tag.ToString())).ToString("F",
                                    new System.Globalization.CultureInfo("ru-RU")));
                        }

                        cheque.Append("\nТерминал N: ");
                        cheque.Append(ApplicationConfig.Instance.Point.Id);
                        cheque.Append("\nКвитанция N: ");
                        cheque.Append(payment.Cheque);
                        // Car parking lists each identifier with the Ukrainian name of the input
                        // field at the same position, skipping fields of keyboard type
                        // NormalFieldNasType; other items print only the first identifier as the
                        // car number.
                        if (item.Types.Contains((short) ItemType.CarParking))
                        {
                            // Each identifier is paired with the input field at the same index, so
                            // the item needs at least as many input fields as the payment has
                            // identifiers.
                            for (byte i = 0; i < payment.AdditionalIdents.Count; i++)
                            {
                                if (item.InputFields.ElementAt(i).KeyboardType != InputType.NormalFieldNasType)
                                {
                                    cheque.Append('\n').Append(item.InputFields.ElementAt(i).FieldName("UA"));
                                    cheque.Append(": ");
                                    cheque.Append(payment.AdditionalIdents[i]);
                                }
                            }
                        }
                        else
                        {
                            cheque.Append("\nАвто N: ");
                            cheque.Append(payment.AdditionalIdents[0]);
                        }

                        // The sign is printed on its own line after the label.
                        cheque.Append("\nПодпись финансового учреждения:\n");
                        cheque.Append(sign);
                        return cheque.ToString();
                    }
                    catch (NullReferenceException e)
                    {
                        // Only null references are caught here; the break then leads to the
                        // empty-string return.
                        SendError("ItemId " + payment.ItemId + "; " + e);
                    }

                    break;
                case "EN":
                    try
                    {
                        var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                        // English branch: the same hash input as above, with the date formatted in
                        // en-US.
                        var hash =
                            md5.ComputeHash(
                                System.Text.Encoding.Default.GetBytes(string.Join(";", payment.AdditionalIdents) +
                                                                      ";" + payment.Cheque + ";SIGN_SALT_PLACEHOLDER" +
                                                                      payment.Created.ToString("F",
                                                                          new System.Globalization.CultureInfo(
                                                                              "en-US"))));
                        var sign = HexHelper.ToString(hash);
                        var cheque = new StringBuilder();
                        cheque.Append("PARKING CHEQUE\n");
                        cheque.Append(ApplicationConfig.Instance.Point.Address);
                        cheque.Append("\n");
                        cheque.Append(ApplicationConfig.Instance.Point.Place);
                        cheque.Append("\n\nPlace under windshield\n\n");
                        cheque.Append("Paid from ");

                        cheque.Append(payment.Created.ToString("F", new System.Globalization.CultureInfo("en-US")));

                        var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                        // Same split as the Russian branch: credited amount and three identifiers
                        // for parking, an end time otherwise.
                        if (item.Types.Contains((short) ItemType.Parking))
                        {
                            cheque.Append("\nEnrolled: ");
                            cheque.Append(payment.AmountToCredited);
                            if (payment.AdditionalIdents.Count >= 3)
                            {
                                cheque.Append("\nVehicle number: ");
                                cheque.Append(payment.AdditionalIdents[0]);
                                cheque.Append("\nSector number: ");
                                cheque.Append(payment.AdditionalIdents[1]);
                                cheque.Append("\nParking place: ");
                                cheque.Append(payment.AdditionalIdents[2]);
                            }
                        }
                        else
                        {
                            cheque.Append("\nto ");
                            cheque.Append(
                                payment.Created.AddHours(Convert.ToInt32(payment.Tag.ToString())).ToString("F",
                                    new System.Globalization.CultureInfo("en-US")));
                        }

                        cheque.Append("\nATM N: ");
                        cheque.Append(ApplicationConfig.Instance.Point.Id);
                        cheque.Append("\nCheque N: ");
                        cheque.Append(payment.Cheque);
                        // Field names stay in Ukrainian even on the English ticket.
                        if (item.Types.Contains((short) ItemType.CarParking))
                        {
                            for (byte i = 0; i < payment.AdditionalIdents.Count; i++)
                            {
                                if (item.InputFields.ElementAt(i).KeyboardType != InputType.NormalFieldNasType)
                                {
                                    cheque.Append('\n').Append(item.InputFields.ElementAt(i).FieldName("UA"));
                                    cheque.Append(": ");
                                    cheque.Append(payment.AdditionalIdents[i]);
                                }
                            }
                        }
                        else
                        {
                            cheque.Append("\nCar N: ");
                            cheque.Append(payment.AdditionalIdents[0]);
                        }

                        cheque.Append("\nSign of financial institution:\n");
                        cheque.Append(sign);
                        return cheque.ToString();
                    }
                    catch (NullReferenceException e)
                    {
                        SendError("ItemId " + payment.ItemId + "; " + e);
                    }

                    break;
                default:
                    try
                    {
                        var md5 = new System.Security.Cryptography.MD5CryptoServiceProvider();
                        // Default branch for any language other than RU and EN, formatting dates
                        // in uk-UA.
                        var hash =
                            md5.ComputeHash(
                                System.Text.Encoding.Default.GetBytes(string.Join(";", payment.AdditionalIdents) +
                                                                      ";" + payment.Cheque + ";SIGN_SALT_PLACEHOLDER" +
                                                                      payment.Created.ToString("F",
                                                                          new System.Globalization.CultureInfo(
                                                                              "uk-UA"))));
                        var sign = HexHelper.ToString(hash);
                        var cheque = new StringBuilder();
                        cheque.Append("ПАРКУВАЛЬНИЙ ТАЛОН\n");
                        cheque.Append(ApplicationConfig.Instance.Point.Address);
                        cheque.Append("\n");
                        cheque.Append(ApplicationConfig.Instance.Point.Place);
                        cheque.Append("\n\nРозташуйте під вітровим склом!\n\n");
                        cheque.Append("Оплачено з ");

                        cheque.Append(payment.Created.ToString("F", new System.Globalization.CultureInfo("uk-UA")));

                        var item = ApplicationConfig.Instance.Dictionaries.GetItem(payment.ItemId);
                        // Same layout as the other branches with Ukrainian labels.
                        if (item.Types.Contains((short) ItemType.Parking))
                        {
                            cheque.Append("\nЗараховано: ");
                            cheque.Append(payment.AmountToCredited);
                            if (payment.AdditionalIdents.Count >= 3)
                            {
                                cheque.Append("\nНомер транспортного засобу: ");
                                cheque.Append(payment.AdditionalIdents[0]);
                                cheque.Append("\nНомер сектора: ");
                                cheque.Append(payment.AdditionalIdents[1]);
                                cheque.Append("\nПаркувальне місце: ");
                                cheque.Append(payment.AdditionalIdents[2]);
                            }
                        }
                        else
                        {
                            cheque.Append("\nпо ");
                            cheque.Append(
                                payment.Created.AddHours(Convert.ToInt32(payment.Tag.ToString())).ToString("F",
                                    new System.Globalization.CultureInfo("uk-UA")));
                        }

                        cheque.Append("\nТермінал N: ");
                        cheque.Append(ApplicationConfig.Instance.Point.Id);
                        cheque.Append("\nКвитанція N: ");
                        cheque.Append(payment.Cheque);
                        // Lists identifiers with the Ukrainian field names, skipping
                        // NormalFieldNasType fields, for car parking.
                        if (item.Types.Contains((short) ItemType.CarParking))
                        {
                            for (byte i = 0; i < payment.AdditionalIdents.Count; i++)
                            {
                                if (item.InputFields.ElementAt(i).KeyboardType != InputType.NormalFieldNasType)
                                {
                                    cheque.Append('\n').Append(item.InputFields.ElementAt(i).FieldName("UA"));
                                    cheque.Append(": ");
                                    cheque.Append(payment.AdditionalIdents[i]);
                                }
                            }
                        }
                        else
                        {
                            cheque.Append("\nАвто N: ");
                            cheque.Append(payment.AdditionalIdents[0]);
                        }

                        cheque.Append("\nПідпис фінансової установи:\n");
                        cheque.Append(sign);
                        return cheque.ToString();
                    }
                    catch (NullReferenceException e)
                    {
                        SendError("ItemId " + payment.ItemId + "; " + e);
                    }

                    break;
            }

            // Reached only after a caught NullReferenceException in one of the branches.
            return string.Empty;
        }

        /// <summary>
        /// Tries three sources in order. First, for items with a Regex input field and a template
        /// Recipient target, the target filled with a value. Second, recipient details present in
        /// components. Third, the dictionary's recipient for the item. A null result from the later
        /// sources becomes an empty string.
        /// </summary>
        public static string GetRecipient(Item item, Dictionary<string, string> components, ChequeTemplate template,
            DataForPrint[] dataForPrints, string[] details)
        {
            string result = null;
            if (item.InputFields.Any(x => x.FieldType == DetailType.Regex))
            {
                var recipient = template.Targets.FirstOrDefault(x => x.Target == "Recipient");
                if (recipient != null)
                {
                    // The value is the print-data Recipient when non-empty; otherwise it is the
                    // first detail of 16 digits starting with 4 or 5, e.g. "4149123412341234"
                    // qualifies but a 15-digit value does not.
                    var recipientValue =
                        dataForPrints != null && dataForPrints.Any(x => x.Target == "Recipient") &&
                        !string.IsNullOrEmpty(dataForPrints.First(x => x.Target == "Recipient").Value)
                            ? dataForPrints.First(x => x.Target == "Recipient").Value
                            : details.FirstOrDefault(x =>
                                x.Length == 16 && (x.StartsWith("4", StringComparison.Ordinal) ||
                                                   x.StartsWith("5", StringComparison.Ordinal)) && long.TryParse(x,
                                    out _));

                    // If neither source yields a value, string.Replace with a null argument
                    // removes "{Value}", leaving only the target's surrounding text.
                    result = recipient.Value.Replace("{Value}", recipientValue);

                    var keys = GetKeyWords(result);
                    if (keys != null)
                    {
                        for (byte i = 0; i < keys.Length; i++)
                        {
                            if (components.ContainsKey(keys[i]))
                                result = result.Replace("{" + keys[i] + "}", components[keys[i]]);
                        }
                    }

                    // A non-empty result ends the search; an empty one falls through to the
                    // component and dictionary sources.
                    if (!string.IsNullOrEmpty(result))
                        return result;
                }
            }

            // Any single non-empty Recipient component is enough to build the recipient from
            // components; fields that are absent stay at RecipientData's defaults.
            if (components.ContainsKey("RecipientCode") && !string.IsNullOrEmpty(components["RecipientCode"]) ||
                components.ContainsKey("RecipientBankName") && !string.IsNullOrEmpty(components["RecipientBankName"]) ||
                components.ContainsKey("RecipientBankCode") && !string.IsNullOrEmpty(components["RecipientBankCode"]) ||
                components.ContainsKey("RecipientAccount") && !string.IsNullOrEmpty(components["RecipientAccount"]) ||
                components.ContainsKey("RecipientName") && !string.IsNullOrEmpty(components["RecipientName"]))
            {
                var recipientData = new RecipientData();
                if (components.ContainsKey("RecipientBankName") && !string.IsNullOrEmpty(components["RecipientBankName"]))
                    recipientData.BankName = components["RecipientBankName"];
                if (components.ContainsKey("RecipientBankCode") && !string.IsNullOrEmpty(components["RecipientBankCode"]))
                    recipientData.BankCode = components["RecipientBankCode"];
                if (components.ContainsKey("RecipientAccount") && !string.IsNullOrEmpty(components["RecipientAccount"]))
                    recipientData.CheckingAccount = components["RecipientAccount"];
                if (components.ContainsKey("RecipientName") && !string.IsNullOrEmpty(components["RecipientName"]))
                    recipientData.CompanyName = components["RecipientName"];
                if (components.ContainsKey("RecipientCode") && !string.IsNullOrEmpty(components["RecipientCode"]))
                    recipientData.RecipientCode = components["RecipientCode"];

                result = BuildRecipient(item.Id, components, details, recipientData);
            }
            else
                result = BuildRecipient(item.Id, components, details,
                    ApplicationConfig.Instance.Dictionaries.GetRecipient(item.Id));

            if (result == null)
                result = "";

            return result;
        }

        /// <summary>
        /// Fills the dictionary's UA recipient template with the company, code, bank, bank code and
        /// account. The slots {0}..{9} are then replaced with details and any other {Name} with a
        /// component value or a fixed missing-data text. Returns null when no recipient data is
        /// given.
        /// </summary>
        public static string BuildRecipient(int itemId, Dictionary<string, string> components, string[] details,
            RecipientData recipientSplitted)
        {
            var result = new StringBuilder(300);

            if (recipientSplitted != null)
            {
                try
                {
                    // First throws when the dictionary has no UA template, and the catch then
                    // writes a fixed five-line recipient block instead.
                    result.Append(ApplicationConfig.Instance.Dictionaries.Recipient.Template
                        .First(x => x.Language == "UA")
                        .Value.Replace("{CompanyName}", recipientSplitted.CompanyName)
                        .Replace("{RecipientCode}", recipientSplitted.RecipientCode)
                        .Replace("{BankName}", recipientSplitted.BankName)
                        .Replace("{Mfo}", recipientSplitted.BankCode)
                        .Replace("{CheckingAccount}", recipientSplitted.CheckingAccount));
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                    result.Append("Отримувач: " + recipientSplitted.CompanyName);
                    result.Append("\nКод отримувача: " + recipientSplitted.RecipientCode);
                    result.Append("\nНайменування банку отримувача: " + recipientSplitted.BankName);
                    result.Append("\nКод банку отримувача: " + recipientSplitted.BankCode);
                    result.Append("\nНомер рахунку отримувача: " + recipientSplitted.CheckingAccount);
                }

                var strResult = result.ToString();
                if (strResult.Contains("{"))
                {
                    try
                    {
                        // Each slot is replaced only when present; a slot index beyond the details
                        // array throws, the catch logs it, and the text is returned with the
                        // substitutions made so far.
                        if (strResult.Contains("{0}"))
                            strResult = strResult.Replace("{0}", details[0]);
                        if (strResult.Contains("{1}"))
                            strResult = strResult.Replace("{1}", details[1]);
                        if (strResult.Contains("{2}"))
                            strResult = strResult.Replace("{2}", details[2]);
                        if (strResult.Contains("{3}"))
                            strResult = strResult.Replace("{3}", details[3]);
                        if (strResult.Contains("{4}"))
                            strResult = strResult.Replace("{4}", details[4]);
                        if (strResult.Contains("{5}"))
                            strResult = strResult.Replace("{5}", details[5]);
                        if (strResult.Contains("{6}"))
                            strResult = strResult.Replace("{6}", details[6]);
                        if (strResult.Contains("{7}"))
                            strResult = strResult.Replace("{7}", details[7]);
                        if (strResult.Contains("{8}"))
                            strResult = strResult.Replace("{8}", details[8]);
                        if (strResult.Contains("{9}"))
                            strResult = strResult.Replace("{9}", details[9]);

                        // Each pass takes the first brace pair and replaces every occurrence of
                        // it. A known key gets its component value, e.g. "{RecipientAccount}"
                        // becomes the account text, and an unknown key gets the missing-data
                        // marker, so the loop ends once no '{' remains.
                        while (strResult.Contains("{"))
                        {
                            var start = strResult.IndexOf('{');
                            var temp = strResult.Substring(start);
                            var end = temp.IndexOf('}');
                            temp = temp.Substring(0, end + 1);
                            var key = temp.Substring(1, temp.Length - 2).Trim();
                            if (components.TryGetValue(key, out var value))
                                strResult = strResult.Replace(temp, value);
                            else
                                strResult = strResult.Replace(temp, "'відсутні дані'");
                        }
                    }
                    catch (Exception e)
                    {
                        Logs.AppError.Warning("Помилка формування отримувача: " + e);
                    }
                }

                return strResult;
            }

            // No recipient data: logged at debug level; GetRecipient turns the null into an empty
            // string.
            Logs.Main.Debug("Нет получателя с локальной БД");
            return null;
        }

        /// <summary>
        /// Prefers the purpose configured for the item, taking its Ua text with details in the
        /// "{i}" slots and prefixing a label when forTicket is set. Otherwise it uses the template
        /// default for currentKey wrapped in its target format, with placeholders filled from
        /// components. It returns an empty string when neither exists.
        /// </summary>
        public static string GetPaymentPurpose(Dictionary<string, string> components, string currentKey, string[] details,
            ChequeTemplate template, int itemId, bool forTicket)
        {
            string result = "";
            var purposeOfPayment = ApplicationConfig.Instance.Dictionaries.GetPaymentPurpose(itemId);
            if (purposeOfPayment != null)
            {
                var purpose = purposeOfPayment.Ua;

                var formatedPurpose = GetFormatedPurpose(purpose, details);

                // The label prefix is added only for tickets; other callers get the bare formatted
                // purpose.
                return forTicket ? "Призначення платежу: " + formatedPurpose : formatedPurpose;
            }


            var targetFromTemplate = template.Targets.FirstOrDefault(x => x.Target == currentKey);
            var componentsDefaults = template.Default.FirstOrDefault(x => x.Key == currentKey);
            if (componentsDefaults != null)
            {
                if (targetFromTemplate != null)
                    result = targetFromTemplate.Value.Replace("{Value}", componentsDefaults.Value);
                else
                    result = componentsDefaults.Value;
                // Nested placeholders in the default take component values; names without a
                // component remain as written.
                var keys = GetKeyWords(result);
                if (keys != null)
                {
                    for (byte i = 0; i < keys.Length; i++)
                    {
                        if (components.ContainsKey(keys[i]))
                            result = result.Replace("{" + keys[i] + "}", components[keys[i]]);
                    }
                }
            }

            if (result == null)
                result = "";

            return result;
        }

        /// <summary>
        /// Replaces "{0}" up to "{n-1}" for n details, e.g. "Account {0}, period {1}" with
        /// ["123","05"] gives "Account 123, period 05"; higher slots are left untouched.
        /// </summary>
        private static string GetFormatedPurpose(string source, string[] details)
        {
            for (byte i = 0; i < details.Length; i++)
            {
                var tag = "{" + i + "}";
                source = source.Replace(tag, details[i]);
            }

            return source;
        }


        /// <summary>
        /// Copies print data into components. A "Payer" entry only sets the payer text. Other
        /// entries with a non-null Target are written under that target, wrapped in the template's
        /// target format when forTicket is set. When forTicket is false, Account is added first,
        /// which requires that components has no Account key yet.
        /// </summary>
        public static void PrintData(Dictionary<string, string> components, DataForPrint[] dataForPrints,
            string[] additionalIdents, string lang, ref string payer, bool forTicket)
        {
            if (!forTicket)
                components.Add("Account", string.Join(";", additionalIdents));

            if (dataForPrints != null && dataForPrints.Length > 0)
            {
                foreach (var data in dataForPrints)
                {
                    // For a payer entry, Text is taken first and a non-empty Value overrides it.
                    // Value slots "{i}" are filled from the identifiers, e.g. "{0} {1}" with
                    // ["A","B"] gives "A B".
                    if (data.Target == "Payer")
                    {
                        if (!string.IsNullOrEmpty(data.Text))
                            payer = data.Text;

                        if (!string.IsNullOrEmpty(data.Value))
                        {
                            var forFormat = data.Value;
                            if (forFormat.Contains("{"))
                            {
                                for (byte i = 0; i < additionalIdents.Length; i++)
                                {
                                    forFormat = forFormat.Replace("{" + i + "}", additionalIdents[i]);
                                }
                            }

                            payer = forFormat;
                        }
                    }
                    else if (data.Target != null)
                    {
                        // The template is looked up again for each entry, falling back to "UA"
                        // when the language has none.
                        var target =
                            ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x => x.Language == lang);
                        if (target == null)
                        {
                            target =
                                ApplicationConfig.Instance.ChequeTemplate.Templates.FirstOrDefault(x =>
                                    x.Language == "UA");
                        }

                        var targetNeed = target.Targets.FirstOrDefault(x => x.Target == data.Target);
                        // A later entry with the same Target overwrites an earlier one, and the
                        // value replaces anything the seed dictionary put there.
                        if (forTicket && targetNeed != null)
                            components[data.Target] = targetNeed.Value.Replace("{Value}", data.Value);
                        else
                            components[data.Target] = data.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Writes the message to the application error log and sends a NoChequeData event for the
        /// POS source with the message appended, so missing cheque data is reported beyond the
        /// local log.
        /// </summary>
        private void SendError(string message)
        {
            Logs.AppError.Warning(message);

            ClientMQ.Instance.Send(EventCreator.Pos, EventType.NoChequeData, $"Нема даних для чека {message}");
        }
    }
}
