/*
 * Builds the CAN request from an invoice number and a merchant id. For example, invoice 7 and "M1"
 * give "REQ=CAN;INVOICE=7;MID=M1;". Its GetRequestByte frames the text in the same way as the base
 * class: STX, two length bytes, the ASCII body and the XOR check byte.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal sealed class RequestVoid : Request
    {
        public RequestVoid(uint invoice, string merchantID) : base(TypeOperation.CAN)
        {
            // Both checks run before FormParketData, so text is only built from a non-zero invoice
            // and a non-empty merchant.
            if (invoice == 0U)
            {
                throw new BPOSProtocolException("номер чека не может быть нудевым");
            }
            if (string.IsNullOrEmpty(merchantID))
            {
                throw new BPOSProtocolException("мерчант не может быть нулевым");
            }
            this._invoice = invoice.ToString();
            this._mechant = merchantID;
            this.FormParketData();
        }

        public override byte[] GetRequestByte()
        {
            try
            {
                byte[] vs = base.ConvertStringToByte(this._parketData);
                this._ll = Request.GetLen(this._parketData);
                this._lrc = Request.GetLRC(vs);
                // For "REQ=CAN;INVOICE=7;MID=M1;", 25 characters, the length bytes are 0 and 25,
                // and the frame is 1 + 2 + 25 + 1 = 29 bytes.
                this._send = Request.AggregationPart(new byte[][]
                {
                    new byte[]
                    {
                        this._stx
                    },
                    this._ll,
                    vs,
                    new byte[]
                    {
                        this._lrc
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures such as null text come out as BPOSProtocolException with the original
                // as inner exception.
                throw new BPOSProtocolException("При формировании byte-запроса возникло исключение", ex);
            }
            return this._send;
        }

        protected override void FormParketData()
        {
            string reqTag = Enum.GetName(typeof(TegRequest), TegRequest.REQ);
            string invoiceTag = Enum.GetName(typeof(TegRequest), TegRequest.INVOICE);
            string midTag = Enum.GetName(typeof(TegRequest), TegRequest.MID);
            this._parketData = string.Concat(new string[]
            {
                reqTag,
                "=",
                this._typeOper,
                ";",
                invoiceTag,
                "=",
                this._invoice,
                ";",
                midTag,
                "=",
                this._mechant,
                ";"
            });
        }

        public override string ToString()
        {
            string text = this._parketData;
            if (text == null)
            {
                text = "";
            }
            return text;
        }

        private string _invoice;

        private string _mechant;
    }
}
