using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    /// <summary>
    /// End-of-day reply with batch counters. Its GetBlockInfo differs from the base: any tag
    /// outside the handled set throws, and duplicates throw too.
    /// </summary>
    internal class ResponseSettlement : Response
    {
        private int _debamt;

        private int _debnum;

        private int _crdnum;

        private int _crdamt;

        private int _canamt;

        private int _cannum;

        private int _txnnum;

        public ResponseSettlement(byte[] response) : base(response)
        {
            if (response.Length == 0)
            {
                throw new BPOSProtocolException("Переданый пустые значения");
            }
            this._isValid = false;
            int index = (int)((this._response[0] == 6) ? 1 : 0);
            this.Analysis(index);
        }

        public override bool IsValid()
        {
            return this._isValid;
        }

        public override string ToString()
        {
            string text = this._strBody;
            try
            {
                int num = text.LastIndexOf(';');
                if (num != text.Length - 1)
                {
                    string text2 = text.Substring(0, num + 1);
                    text = text2;
                }
                if (text.Contains("RESP"))
                {
                    int num2 = text.IndexOf("RESP");
                    if (num2 != 0 && num2 > 0)
                    {
                        string text2 = text.Substring(num2);
                        text = text2;
                    }
                }
            }
            catch (Exception)
            {
            }
            this._strBody = text;
            return this._strBody;
        }

        private void Analysis(int index)
        {
            // ACK followed by EOT is a short reply without a body, and IsValid stays false. This
            // needs at least 2 bytes.
            if (this._response.Length > 1 && this._response[0] == 6 && this._response[1] == 4)
            {
                return;
            }
            // A missing STX returns silently here, unlike the confirm and void replies, which
            // throw.
            if (index >= this._response.Length || this._response[index] != 2)
            {
                return;
            }
            this._body = base.GetByteTelo();
            this._strBody = base.ConversionToString(this._body);
            string[] array = base.GetBlocksFromTelo(this._strBody);
            if (array.Length != 0)
            {
                string[] array2 = array;
                for (int i = 0; i < array2.Length; i++)
                {
                    // Calls the override on purpose, so this reply's own tag set applies.
                    this.GetBlockInfo(array2[i]);
                }
                byte b = 0;
                ushort num = (ushort)(index + 3);
                while ((int)num < this._response.Length - 1)
                {
                    b ^= this._response[(int)num];
                    num += 1;
                }
                this._isValid = (b == this._response[this._response.Length - 1]);
            }
        }

        /// <summary>
        /// Each block's exception is caught separately, so one bad tag is logged and the remaining
        /// blocks still parse.
        /// </summary>
        protected override void GetBlockInfo(string block)
        {
            try
            {
                string teg = base.GetTegFromBlock(block);
                string chislo = base.GetValueFromBlock(block);
                TagResponse teg2;
                if (Enum.TryParse<TagResponse>(teg, true, out teg2))
                {
                    switch (teg2)
                    {
                        case TagResponse.RESP:
                            this._resp = chislo;
                            break;
                        case TagResponse.MID:
                            this._mid = base.ConvertToInt(chislo);
                            if (this._mid == -1)
                            {
                                chislo = "0";
                            }
                            break;
                        case TagResponse.TID:
                            chislo = (this._tid = ((!string.IsNullOrEmpty(chislo)) ? chislo : "NULL"));
                            break;
                        case TagResponse.BATCH:
                            this._batch = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.RC:
                            this._rc = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.TXNNUM:
                            this._txnnum = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.CRDNUM:
                            this._crdnum = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.CRDAMT:
                            this._crdamt = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.CANNUM:
                            this._cannum = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.CANAMT:
                            this._canamt = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.DEBNUM:
                            this._debnum = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.DEBAMT:
                            this._debamt = base.ConvertToInt(chislo);
                            break;
                        case TagResponse.RRN:
                            this._rrn = chislo;
                            break;
                        default:
                            // A known tag with no case here is rejected and not stored.
                            throw new BPOSProtocolException("Неизвестный тег согласно протоколу");
                    }
                    // Add throws on a duplicate tag. The catch logs it and keeps the first value.
                    this._dictionaryResponse.Add(teg2, chislo);
                }
            }
            catch (Exception error)
            {
                Logs.PosTerminal.Error(error.ToString());
            }
        }
    }
}
