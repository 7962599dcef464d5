/*
 * Builds the CON request, whose text carries only the invoice number: invoice 5 gives
 * "REQ=CON;INVOICE=5;". The base GetRequestByte frames it.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal sealed class RequestConfirm : Request
    {
        public RequestConfirm(uint invoice) : base(TypeOperation.CON)
        {
            // A zero invoice is rejected before any packet text is formed, so a built instance
            // always has text.
            if (invoice == 0U)
            {
                throw new BPOSProtocolException("номер черка не может быть нулевым");
            }
            this._invoice = invoice.ToString();
            this.FormParketData();
        }

        protected override void FormParketData()
        {
            string reqTag = Enum.GetName(typeof(TegRequest), TegRequest.REQ);
            string invoiceTag = Enum.GetName(typeof(TegRequest), TegRequest.INVOICE);
            this._parketData = string.Concat(new string[]
            {
                reqTag,
                "=",
                this._typeOper,
                ";",
                invoiceTag,
                "=",
                this._invoice,
                ";"
            });
        }

        public override string ToString()
        {
            // Returns empty text rather than null.
            string text = this._parketData;
            if (text == null)
            {
                text = "";
            }
            return text;
        }

        private string _invoice;
    }
}
