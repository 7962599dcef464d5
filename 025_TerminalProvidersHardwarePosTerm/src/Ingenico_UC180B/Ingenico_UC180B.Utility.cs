/*
 * Turns the tag dictionary returned by the terminal into the "name^value" strings handed back to
 * the caller and into printable receipt text. ListAddParameters (payments and reversals) and
 * ListSettlement (close day) both call PrintCheck. PrintCheck picks a close-day or payment layout
 * from the RESP tag and appends one block per tag through FormattingCheck, and EndCheckResult adds
 * the payment layout's closing status line. Sums arrive as whole hundredths in strings and are
 * divided by 100 only for display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    public partial class Ingenico_UC180B : IPos
    {
        /// <summary>
        /// Метод возвращает значение суммы в грвнях
        /// </summary>
        private string GetGrnFromStringValue(string val)
        {
            string res = "";
            try
            {
                uint sum;
                // Numeric text is shown divided by 100, so "12345" becomes "123.45 грн.". Text
                // that does not parse as uint is returned unchanged with the kopeck suffix.
                if (uint.TryParse(val, out sum))
                    res = ((decimal)sum / 100) + " грн.";
                else
                    res = val + " коп";
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
                res = val;
            }

            return res;
        }

        /// <summary>
        /// Метод преобразует параметры к стоковой строке
        /// </summary>
        private void ListSettlement(List<string> parametres, Dictionary<TagResponse, string> dictionary)
        {
            // An empty dictionary adds nothing to the parameters; only the file log and the info
            // log record it.
            if (dictionary == null || dictionary.Count == 0)
            {
                Logging(_logPath, @"Нет данных для заполнения параметров", false);
                Logs.PosTerminal.Info(@"ClientProtocol вернул пустой Dictionary<TegResponse, string>");
                return;
            }

            // Sums the debit and credit totals, so DEBAMT "1500" and CRDAMT "500" give 2000;
            // unparsable values are skipped.
            uint returnedValue = 0;

            if (dictionary.ContainsKey(TagResponse.DEBAMT) && dictionary[TagResponse.DEBAMT] != "0")
            {
                uint amount;
                if (uint.TryParse(dictionary[TagResponse.DEBAMT], out amount)) returnedValue += amount;
            }

            if (dictionary.ContainsKey(TagResponse.CRDAMT) && dictionary[TagResponse.CRDAMT] != "0")
            {
                uint amount;
                if (uint.TryParse(dictionary[TagResponse.CRDAMT], out amount)) returnedValue += amount;
            }

            // The report line is added whenever there is data. The amount line follows only when
            // the sum is non-zero.
            parametres.Add(@"report^0");

            if (returnedValue != 0)
                parametres.Add(@"amount" + "^" + returnedValue);

            // The receipt text is appended last as a single print^ parameter, with its line breaks
            // included.
            string printService = PrintCheck(dictionary);
            if (!string.IsNullOrEmpty(printService))
            {
                parametres.Add("print^" + printService);
            }
        }

        /// <summary>
        /// Метод преобразует параметры к стоковой строке
        /// </summary>
        private void ListAddParameters(List<string> vs, Dictionary<TagResponse, string> dictionary)
        {
            // An empty dictionary is an error here. Pay and ReversalPayment catch the exception
            // and log it, so a failed exchange with no tags yields no parameters.
            if (dictionary == null || dictionary.Count == 0)
            {
                throw new ArgumentException(@"Передан пустой словарь Dictionary<TegResponse, string> dictionary");
            }

            if (vs == null) vs = new List<string>();

            // Only the six tags handled by ParameterConversion produce lines, in the dictionary's
            // enumeration order.
            foreach (KeyValuePair<TagResponse, string> keyValue in dictionary)
            {
                string param = ParameterConversion(keyValue.Key, keyValue.Value);
                if (!string.IsNullOrEmpty(param))
                    vs.Add(param);
            }

            // A fixed currency line is added after the tag lines, whatever the reply holds.
            vs.Add("currency^980");

            // A present invoice is emitted twice, as receipt^ from the loop and as trans_rcpt^
            // here, and OnTransReceiptGotten subscribers receive its text.
            if (dictionary.ContainsKey(TagResponse.INVOICE))
            {
                vs.Add("trans_rcpt^" + dictionary[TagResponse.INVOICE]);
                OnTransReceiptGotten?.Invoke(dictionary[TagResponse.INVOICE]);
            }

            string print = PrintCheck(dictionary);
            if (!string.IsNullOrEmpty(print))
                vs.Add("print^" + print);
        }

        /// <summary>
        /// Конвертация параметров из словаря к строке параметра возвращаемого сервером
        /// </summary>
        private string ParameterConversion(TagResponse key, string value)
        {
            // Unlisted tags return the empty string, which callers skip; AUTH "123456" becomes
            // "approval^123456".
            string param = string.Empty;
            try
            {
                switch (key)
                {
                    case TagResponse.AMOUNT:
                        param = "amount" + "^" + value;
                        break;
                    case TagResponse.RRN:
                        param = "rrn" + "^" + value;
                        break;
                    case TagResponse.AUTH:
                        param = "approval" + "^" + value;
                        break;
                    case TagResponse.DATETIM:
                        param = "date_time" + "^" + value;
                        break;
                    case TagResponse.INVOICE:
                        param = "receipt" + "^" + value;
                        break;
                    case TagResponse.BATCH:
                        param = "batch" + "^" + value;
                        break;
                }
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning("Error {0} - {1} {2}", key.ToString(), value, ex.ToString());
            }

            return param;
        }

        /// <summary>
        /// Метод формирует строку с форматированием касового чека по полученным из терминала параметров
        /// </summary>
        private string PrintCheck(Dictionary<TagResponse, string> dict)
        {
            // On an exception, the partly built text is returned and the dictionary is dumped as a
            // warning.
            string res = string.Empty;
            try
            {
                res = @"---квитанцiя-касира-----" + Environment.NewLine;
                res += @"  Райффайзен Банк Аваль" + Environment.NewLine;
                res += @"     ПРИКЛАД ПЛАТІЖ" + Environment.NewLine;
                // The address line comes from the static _address set once by the static
                // constructor.
                if (!string.IsNullOrEmpty(_address)) res += _address + Environment.NewLine;

                if (!IsCloseDayCheck(dict))
                {
                    // Payment layout order is date, holder, operation, merchant name, card number,
                    // card type and amount. Then comes a merchant and terminal line when both MID
                    // and TID exist, then invoice, RRN, approval code and the status line.
                    FormattingCheck(dict, TagResponse.DATETIM, ref res);
                    FormattingCheck(dict, TagResponse.HOLDER, ref res);
                    FormattingCheck(dict, TagResponse.RESP, ref res);
                    FormattingCheck(dict, TagResponse.MID, ref res);

                    FormattingCheck(dict, TagResponse.PAN, ref res);

                    FormattingCheck(dict, TagResponse.CARDTYPE, ref res);

                    FormattingCheck(dict, TagResponse.AMOUNT, ref res);

                    if (dict.ContainsKey(TagResponse.MID) && dict.ContainsKey(TagResponse.TID))
                    {
                        res += string.Format("{0}    Term:{1}", dict[TagResponse.MID], dict[TagResponse.TID]) + Environment.NewLine;
                    }

                    FormattingCheck(dict, TagResponse.INVOICE, ref res);
                    FormattingCheck(dict, TagResponse.RRN, ref res);
                    FormattingCheck(dict, TagResponse.AUTH, ref res);

                    EndCheckResult(dict, ref res);
                }
                else
                {
                    // The close-day layout prints the raw MID line before the merchant name. BATCH
                    // is listed, but FormattingCheck adds nothing for it.
                    res += @"     ЗАКРЫТИЕ ДНЯ" + Environment.NewLine;

                    FormattingCheck(dict, TagResponse.BATCH, ref res);
                    FormattingCheck(dict, TagResponse.DATETIM, ref res);
                    if (dict.ContainsKey(TagResponse.MID)) res += dict[TagResponse.MID] + Environment.NewLine;
                    FormattingCheck(dict, TagResponse.MID, ref res);
                    FormattingCheck(dict, TagResponse.TID, ref res);

                    FormattingCheck(dict, TagResponse.CANAMT, ref res);
                    FormattingCheck(dict, TagResponse.CANNUM, ref res);

                    FormattingCheck(dict, TagResponse.CRDAMT, ref res);
                    FormattingCheck(dict, TagResponse.CRDNUM, ref res);

                    FormattingCheck(dict, TagResponse.DEBAMT, ref res);
                    FormattingCheck(dict, TagResponse.DEBNUM, ref res);

                    FormattingCheck(dict, TagResponse.TXNNUM, ref res);
                }
            }
            catch (Exception ex)
            {
                LogDictionaryException(dict, ex);
            }

            return res;
        }

        /// <summary>
        /// Проверяет этот ли чек, и данные с него необходимы для печати
        /// </summary>
        private bool IsCloseDayCheck(Dictionary<TagResponse, string> dict)
        {
            bool res = false;

            try
            {
                // Only a RESP of exactly "SET" selects the close-day layout; a missing RESP tag
                // gives false.
                if (dict.ContainsKey(TagResponse.RESP))
                {
                    string respAttr = dict[TagResponse.RESP];
                    if (respAttr == "SET") //"SET"
                        res = true;
                }
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
            }

            return res;
        }

        /// <summary>
        /// Метод, формирующий касовый чек
        /// </summary>
        private void FormattingCheck(Dictionary<TagResponse, string> dict, TagResponse teg, ref string res)
        {
            // A tag that is missing, empty or contains NULL anywhere adds nothing; tags without a
            // case, such as RC, add nothing either.
            if (dict.ContainsKey(teg))
            {
                string str = dict[teg];

                if (!string.IsNullOrEmpty(str) && !str.Contains("NULL"))
                {
                    switch (teg)
                    {
                        case TagResponse.RESP:
                            // PUR and CAN get fixed headings; any other operation code is printed
                            // after a prefix.
                            string respPrint = str == "PUR" ? "       СПЛАТА" : str == "CAN" ? "ВІДМІНА ТРАНЗАКЦІЇ" : ("операция: " + str);
                            res += respPrint + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.AMOUNT:
                            uint sum;
                            // A non-numeric amount is dropped; "12345" prints as 123.45, with the
                            // float formatted by the current culture.
                            if (uint.TryParse(str, out sum))
                            {
                                res += @"СУМА:        " + ((float)sum / 100) + " ГРН" + Environment.NewLine + Environment.NewLine;
                            }
                            break;
                        case TagResponse.AUTH:
                            res += "Код авторизацiї:" + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.BATCH:
                            //do nothing
                            break;
                        case TagResponse.DATETIM:
                            res += @"  " + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.EAID:
                            //do nothing
                            break;
                        case TagResponse.EXP:
                            //do nothing
                            break;
                        case TagResponse.HOLDER:
                            res += str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.INVOICE:
                            res += @"Квитанцiя:  " + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.MID:
                            // Unknown merchant IDs give null and produce no line.
                            string commerName = GetNameTorgClishe(str);
                            if (commerName != null) res += commerName + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.PAN:
                            res += " " + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.RRN:
                            res += "Код транз.: " + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.CARDTYPE:
                            res += str + Environment.NewLine + Environment.NewLine;

                            break;
                        case TagResponse.SIGN:
                            //do nothing
                            break;
                        case TagResponse.TID:
                            res += @"Term:" + str + Environment.NewLine + Environment.NewLine;
                            break;

                        case TagResponse.CANAMT:
                            // The three amount totals go through GetGrnFromStringValue; the counts
                            // are printed as received.
                            res += "Сум.oтм.транз. " + GetGrnFromStringValue(str) + Environment.NewLine;
                            break;
                        case TagResponse.CANNUM:
                            res += "Кол.отм.транз. " + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.CRDAMT:
                            res += "Сум.кред.транз. " + GetGrnFromStringValue(str) + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.CRDNUM:
                            res += "Кол.кред.транз. " + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.DEBAMT:
                            res += "Cум.деб.транз. " + GetGrnFromStringValue(str) + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.DEBNUM:
                            res += "Кол.деб.транз. " + str + Environment.NewLine + Environment.NewLine;
                            break;
                        case TagResponse.TXNNUM:
                            res += "Кол.транз. " + str + Environment.NewLine + Environment.NewLine;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Завершение формирования касового чека
        /// </summary>
        private void EndCheckResult(Dictionary<TagResponse, string> dict, ref string res)
        {
            string print = string.Empty;
            // RC "0" or "0000" counts as approved. PUR gets a thanks line and any other RESP a
            // generic success line, while an approved reply without RESP leaves the line empty.
            if (dict.ContainsKey(TagResponse.RC))
            {
                string rc = dict[TagResponse.RC];
                bool isApproved = rc == "0" || rc == "0000";

                if (isApproved && dict.ContainsKey(TagResponse.RESP))
                {
                    print = dict[TagResponse.RESP] == "PUR" ? "   Дякуємо за вiзит!" : "Операція успішна";
                }
                else if (!isApproved)
                {
                    // For declines, RC 116 or 125 with AUTH DECLIN and RC 1000 with a PAN that was
                    // read get specific texts. Anything else shows the code, so RC "1004" gives
                    // the cancelled text followed by 1004.
                    if (rc == "116" && dict.ContainsKey(TagResponse.AUTH) && dict[TagResponse.AUTH] == "DECLIN") print = "Недостатньо коштів на рахунку"; //"Not enough money on account"
                    else if (rc == "125" && dict.ContainsKey(TagResponse.AUTH) && dict[TagResponse.AUTH] == "DECLIN") print = "Термін дії картки вийшов"; //Check is expire
                    else if (rc == "1000" && dict.ContainsKey(TagResponse.PAN) && dict[TagResponse.PAN] != "NULL") print = "Карта відхилена банком"; // "Card rejected by bank"
                    else print = "Операцію скасовано. Код помилки: " + rc;
                }
            }
            else print = "Операцію скасовано"; //Operation canceled

            res += print;
        }

        /// <summary>
        /// Получить имя от списка возможных ТСКлише //tcc
        /// </summary>
        private string GetNameTorgClishe(string mid)
        {
            // Nine listed merchant IDs map to three names in groups of three; any other ID returns
            // null.
            string name = null;
            switch (mid)
            {
                case "6181496":
                case "6182751":
                case "6182766":
                    name = "ZENVIRIX KOMYNALNI PLATEGI";
                    break;
                case "6181498":
                case "6182760":
                case "6182762":
                    name = "ZENVIRIX INTERNET";
                    break;
                case "6181497":
                case "6182752":
                case "6182763":
                    name = "ZENVIRIX MOBILNIY";
                    break;
            }

            return name;
        }
    }
}
