/*
 * Parses the SET reply, which adds transaction counts and totals to the common fields. The
 * constructor skips a leading 6. Analysis returns with IsValid false when the reply is 6 followed
 * by 4, or when there is no frame byte 2. Otherwise it parses the blocks through its own
 * GetBlockInfo and checks the XOR byte. Unlike the base version, the override accepts only its
 * listed tags, stores most values raw and rejects repeated tags.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal class ResponseSettlement : Response
    {
        /// <summary>
        /// The settlement counts and amounts stay 0 when their tag is absent and hold -1 when a
        /// value does not parse.
        /// </summary>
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
            int index = (this._response[0] == 6) ? 1 : 0;
            this.Analysis(index);
        }

        public override bool IsValid()
        {
            return this._isValid;
        }

        public override string ToString()
        {
            string body = this._strBody;
            try
            {
                int lastSemicolon = body.LastIndexOf(';');
                if (lastSemicolon != body.Length - 1)
                {
                    body = body.Substring(0, lastSemicolon + 1);
                }
                if (body.Contains("RESP"))
                {
                    int respIndex = body.IndexOf("RESP");
                    if (respIndex != 0 && respIndex > 0)
                    {
                        body = body.Substring(respIndex);
                    }
                }
            }
            catch (Exception)
            {
            }
            this._strBody = body;
            return this._strBody;
        }

        private void Analysis(int index)
        {
            // A reply of 6 then 4 has no body, so the constructor returns without throwing and
            // leaves IsValid false.
            if (this._response.Length > 1 && this._response[0] == 6 && this._response[1] == 4)
            {
                return;
            }
            // Unlike the confirm and void replies, a missing frame byte returns quietly. The index
            // check covers a lone {6}, whose frame index would be past the end.
            if (index >= this._response.Length || this._response[index] != 2)
            {
                return;
            }
            this._body = base.GetByteTelo();
            this._strBody = base.ConversionToString(this._body);
            string[] blocks = base.GetBlocksFromTelo(this._strBody);
            if (blocks.Length != 0)
            {
                for (int i = 0; i < blocks.Length; i++)
                {
                    // This call runs the override below, not the base GetBlockInfo.
                    this.GetBlockInfo(blocks[i]);
                }
                // The check spans the bytes after the frame and length bytes, up to but not
                // including the last byte. With index 0 and a 20-byte reply, it XORs positions 3
                // to 18 and compares the result with position 19.
                byte lrc = 0;
                ushort pos = (ushort)(index + 3);
                while (pos < this._response.Length - 1)
                {
                    lrc ^= this._response[pos];
                    pos += 1;
                }
                this._isValid = (lrc == this._response[this._response.Length - 1]);
            }
        }

        protected override void GetBlockInfo(string block)
        {
            try
            {
                string tagName = base.GetTegFromBlock(block);
                string value = base.GetValueFromBlock(block);
                TagResponse tag;
                if (Enum.TryParse<TagResponse>(tagName, true, out tag))
                {
                    switch (tag)
                    {
                        case TagResponse.RESP:
                            this._resp = value;
                            break;
                        case TagResponse.MID:
                            this._mid = base.ConvertToInt(value);
                            if (this._mid == -1)
                            {
                                value = "0";
                            }
                            break;
                        case TagResponse.TID:
                            value = (this._tid = ((!string.IsNullOrEmpty(value)) ? value : "NULL"));
                            break;
                        case TagResponse.BATCH:
                            // BATCH is stored raw here without the base class's "0" substitution,
                            // so "BATCH=" gives -1 in the field and null in the dictionary.
                            this._batch = base.ConvertToInt(value);
                            break;
                        case TagResponse.RC:
                            this._rc = base.ConvertToInt(value);
                            break;
                        case TagResponse.TXNNUM:
                            this._txnnum = base.ConvertToInt(value);
                            break;
                        case TagResponse.CRDNUM:
                            this._crdnum = base.ConvertToInt(value);
                            break;
                        case TagResponse.CRDAMT:
                            this._crdamt = base.ConvertToInt(value);
                            break;
                        case TagResponse.CANNUM:
                            this._cannum = base.ConvertToInt(value);
                            break;
                        case TagResponse.CANAMT:
                            this._canamt = base.ConvertToInt(value);
                            break;
                        case TagResponse.DEBNUM:
                            this._debnum = base.ConvertToInt(value);
                            break;
                        case TagResponse.DEBAMT:
                            this._debamt = base.ConvertToInt(value);
                            break;
                        case TagResponse.RRN:
                            this._rrn = value;
                            break;
                        // Tags outside this list, such as AMOUNT or PAN, throw. The catch logs the
                        // error, and the block is not added.
                        default:
                            throw new BPOSProtocolException("Неизвестный тег согласно протоколу");
                    }
                    // Add rather than overwrite: a repeated tag throws ArgumentException, which is
                    // logged, and the first value is kept.
                    this._dictionaryResponse.Add(tag, value);
                }
            }
            catch (Exception error)
            {
                Logs.PosTerminal.Error(error.ToString());
            }
        }
    }
}
