/*
 * Base for parsing terminal replies. The constructor strips leading 4 bytes and keeps the rest.
 * Subclasses then check the frame byte, cut the body with GetByteTelo, decode it as ASCII and
 * split it into "TAG=value" blocks. Each block goes to GetBlockInfo, which fills typed fields and
 * _dictionaryResponse. Subclasses decide validity by comparing an XOR of the body against the last
 * byte, and callers read the results through the Get members.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{

    internal abstract class Response
    {
        protected string _resp;

        protected int _mid;

        protected uint _amountCop;

        protected string _tid;

        protected string _pan;

        protected string _holder;

        protected DateTime _datetim;

        protected string _eaid;

        protected string _auth;

        protected int _sign;

        protected int _invoic;

        protected int _batch;

        protected string _cardtype;

        protected int _exp;

        protected string _rrn;

        protected bool _isValid;

        protected byte[] _response;

        protected int _countLiquidBytes;

        protected byte[] _body;

        protected string _strBody;

        protected Dictionary<TagResponse, string> _dictionaryResponse;

        /// <summary>
        /// Starts at -1, so a reply without a usable RC tag reads as -1; ConvertToInt also gives -1
        /// for an unparseable value.
        /// </summary>
        protected int _rc = -1;

        public Dictionary<TagResponse, string> GetResultResponse => _dictionaryResponse;

        public int GetInvoice => _invoic;

        public int GetRC => _rc;

        public uint GetAmount => _amountCop;

        public TypeOperation GetRESP()
        {
            // If _resp is missing or not an operation name, the parse fails and the zero value of
            // TypeOperation is returned.
            Enum.TryParse<TypeOperation>(_resp, out TypeOperation r);
            return r;
        }



        public Response(byte[] response)
        {
            // Leading 4 bytes are removed first, so _countLiquidBytes and every index the
            // subclasses use refer to the stripped array.
            _response = Check04(response);
            _countLiquidBytes = _response.Length;
            _dictionaryResponse = new Dictionary<TagResponse, string>();
        }

        protected string[] GetBlocksFromTelo(string telo)
        {
            // Null or empty text gives null, not an empty array.
            if (string.IsNullOrEmpty(telo)) return null;
            string[] data = telo.Split(new char[] { ';' });

            // Pieces without "=" are dropped, such as the check byte left after the last ";". For
            // example, "RESP=PUR;RC=0;x" gives ["RESP=PUR", "RC=0"].
            string[] fullResult = data.Where(str => str.Contains("=")).ToArray();
            return fullResult;
        }

        protected virtual byte[] GetByteTelo()
        {
            byte[] resp = new byte[_countLiquidBytes];
            for (int i = 0; i < _countLiquidBytes; i++)
            {
                resp[i] = _response[i];
            }

            // The first three bytes are dropped: STX and both length bytes in a plain frame, or a
            // leading 6, STX and the high length byte when the reply starts with 6. The last byte
            // (the check byte) stays in the body, which is why blocks without "=" are filtered out
            // and ToString trims after the last ";".
            byte[] body = new byte[_countLiquidBytes - 3];
            int bodyIndex = 0;
            for (int i = 0; i < _countLiquidBytes; i++)
            {
                if (i >= 0 && i <= 2) continue;
                body[bodyIndex] = resp[i];
                bodyIndex++;
            }

            return body;
        }

        protected string ConversionToString(byte[] telorespons)
        {
            string result = string.Empty;
            // An empty array gives an empty string.
            if (telorespons.Length != 0)
            {
                result = Encoding.ASCII.GetString(telorespons);
            }

            return result;
        }

        /// <summary>
        /// Concatenates the arrays in argument order; with no arguments it returns an empty array.
        /// </summary>
        protected byte[] AggregationPart(params byte[][] vs)
        {
            byte[] lq = new byte[0];
            for (int vr = 0; vr < vs.Length; vr++)
            {
                lq = lq.Concat(vs[vr]).ToArray();
            }
            return lq;
        }

        protected string GetValueFromBlock(string str)
        {
            string result = null;
            string[] vs = str.Split(new char[] { '=' });
            // Exactly one "=" is required: "RC=0" gives "0", while "RC=" and "A=B=C" give null.
            if (vs.Length == 2)
            {
                result = vs[1];
                if (vs[1] == string.Empty) result = null;

            }
            return result;
        }

        protected string GetTegFromBlock(string block)
        {
            string result = null;
            string[] vs = block.Split(new char[] { '=' });
            // Split always returns at least one element, so this branch runs for any non-null
            // block.
            if (vs.Length != 0)
            {
                // Names containing RESP or REQ are normalized (RESP checked first), so a tag with
                // a stray byte in front still maps. An example is the low length byte left in the
                // body when a reply starts with 6.
                result = vs[0];
                if (result == string.Empty) result = null;
                else if (result.Contains("RESP")) result = "RESP";
                else if (result.Contains("REQ")) result = "REQ";
            }

            return result;
        }

        protected int ConvertToInt(string str)
        {
            // Null, empty or non-numeric text gives -1, the same result as a literal "-1".
            if (string.IsNullOrEmpty(str)) return -1;
            int lq;
            if (int.TryParse(str, out lq))
            {
                return lq;
            }
            else return -1;
        }

        /// <summary>
        /// Reads count digits at index. It gives 0 when the range runs past the end or the text is
        /// not a number: ("1234", 2) gives 34, ("1234", 3) gives 0.
        /// </summary>
        protected int GetChisloFromStringIndex(string stroka, int index, int count = 2)
        {
            int lq = 0;
            string text = GetPartString(stroka, index, count);
            if (!string.IsNullOrEmpty(text))
            {
                int.TryParse(text, out lq);
            }

            return lq;
        }

        protected DateTime GetDateTimeFromString(string dateTime)
        {
            try
            {
                // Expects two digits each for year, month, day, hour, minute and second, in that
                // order.
                int year = GetChisloFromStringIndex(dateTime, 0, 2);
                int month = GetChisloFromStringIndex(dateTime, 2, 2);
                int day = GetChisloFromStringIndex(dateTime, 4, 2);
                int hour = GetChisloFromStringIndex(dateTime, 6, 2);
                int minute = GetChisloFromStringIndex(dateTime, 8, 2);
                int second = GetChisloFromStringIndex(dateTime, 10, 2);
                // Missing fields come back as 0, so short text produces month 0. The DateTime
                // constructor then throws, and the catch returns DateTime.Now. Null text also ends
                // up in the catch.
                year += 2000;
                DateTime result = new DateTime(year, month, day, hour, minute, second);
                return result;
            }
            catch (Exception)
            {
                return DateTime.Now;
            }
        }

        protected virtual void GetBlockInfo(string block)
        {
            try
            {
                string tagName = GetTegFromBlock(block);
                string value = GetValueFromBlock(block);
                TagResponse tag;
                // The parse ignores case. A null tag name fails it, and the block is skipped
                // without touching the dictionary.
                if (Enum.TryParse(tagName, true, out tag))
                {
                    switch (tag)
                    {
                        case TagResponse.RESP:
                            _resp = value;
                            break;
                        case TagResponse.MID:
                            // For MID, SIGN, INVOICE and BATCH, a value that does not parse leaves
                            // -1 in the field but "0" in the dictionary.
                            _mid = ConvertToInt(value);
                            if (_mid == -1) value = "0";
                            break;
                        case TagResponse.RC:
                            _rc = ConvertToInt(value);
                            break;
                        case TagResponse.AMOUNT:
                            // A negative or unparseable amount becomes 0, and the dictionary then
                            // holds "0". "AMOUNT=1500" gives 1500.
                            int result = ConvertToInt(value);
                            _amountCop = (uint)((result >= 0) ? result : 0);
                            if (_amountCop == 0) value = "0";
                            break;
                        case TagResponse.TID:
                            // Missing text values become "NULL" in both the field and the
                            // dictionary. The same applies to PAN, EAID, AUTH, CARDTYPE and
                            // HOLDER.
                            value = (_tid = ((!string.IsNullOrEmpty(value)) ? value : "NULL"));
                            break;
                        case TagResponse.PAN:
                            value = (_pan = ((!string.IsNullOrEmpty(value)) ? value : "NULL"));
                            break;
                        case TagResponse.DATETIM:
                            // The dictionary gets the normalized 14-digit form rather than the raw
                            // text, or the current time when parsing failed.
                            _datetim = GetDateTimeFromString(value);
                            value = _datetim.ToString("yyyyMMddHHmmss");
                            break;
                        case TagResponse.EAID:
                            value = (_eaid = ((!string.IsNullOrEmpty(value)) ? value : "NULL"));
                            break;
                        case TagResponse.AUTH:
                            value = (_auth = ((!string.IsNullOrEmpty(value)) ? value : "NULL"));
                            break;
                        case TagResponse.SIGN:
                            _sign = ConvertToInt(value);
                            if (_sign == -1) value = "0";
                            break;
                        case TagResponse.INVOICE:
                            _invoic = ConvertToInt(value);
                            if (_invoic == -1) value = "0";
                            break;
                        case TagResponse.BATCH:
                            _batch = ConvertToInt(value);
                            if (_batch == -1)
                            {
                                value = "0";
                            }
                            break;
                        case TagResponse.CARDTYPE:
                            value = (_cardtype = ((!string.IsNullOrEmpty(value)) ? value : "NULL"));
                            break;
                        case TagResponse.HOLDER:
                            value = (_holder = ((!string.IsNullOrEmpty(value)) ? value : "NULL"));
                            break;
                        case TagResponse.EXP:
                            _exp = ConvertToInt(value);
                            break;
                        case TagResponse.RRN:
                            _rrn = value;
                            break;
                        // Tags that parse into TagResponse but have no case here are logged with
                        // their value and are still added to the dictionary below.
                        default:
                            Logs.PosTerminal.Info("Неизвестный тег {0}", value);
                            break;
                    }
                    // A repeated tag overwrites the earlier value.
                    if (_dictionaryResponse.ContainsKey(tag)) _dictionaryResponse[tag] = value;
                    else _dictionaryResponse.Add(tag, value);
                }
            }
            catch (Exception error)
            {
                // Any exception is logged and swallowed, so one bad block does not stop the caller
                // from parsing the rest.
                Logs.PosTerminal.Error(error.ToString());
            }
        }
        /// <summary>
        /// GetTelo, GetStringFromByte, GetBlocks and GetValueTest expose the protected helpers
        /// unchanged.
        /// </summary>
        public byte[] GetTelo()
        {
            return GetByteTelo();
        }

        public string GetStringFromByte(byte[] vs)
        {
            return ConversionToString(vs);
        }
        public string[] GetBlocks(string str)
        {
            return GetBlocksFromTelo(str);
        }
        public string GetValueTest(string str)
        {
            return GetValueFromBlock(str);
        }
        /// <summary>
        /// Subclasses set _isValid while parsing and report it here.
        /// </summary>
        public abstract bool IsValid();

        private string GetPartString(string stroka, int index, int count = 2)
        {
            string result = string.Empty;
            // Returns an empty string when index + count runs past the end of the text.
            if (index + count <= stroka.Length)
                result = stroka.Substring(index, count);
            return result;
        }

        private byte[] GetCleanArray(byte[] resp, int count)
        {
            byte[] _response = new byte[count];

            for (int i = 0; i < count; i++)
            {
                _response[i] = resp[i];
            }
            return _response;
        }
        /// <summary>
        /// For example, {4, 4, 2, ...} becomes {2, ...}. A lone {4} is kept as it is, and the
        /// result is always a fresh copy.
        /// </summary>
        private byte[] Check04(byte[] resp)
        {
            byte[] _response = GetCleanArray(resp, resp.Length);
            if (resp[0] == 4 && resp.Length > 1)
            {
                _response = new byte[resp.Length - 1];
                for (int i = 1; i < resp.Length; i++)
                {
                    _response[i - 1] = resp[i];
                }
                // Recursion repeats the removal while the new first byte is still 4.
                if (_response[0] == 4) return Check04(_response);
                return _response;
            }
            else return _response;
        }
    }
}
