/*
 * Builds the SET request, which carries only the merchant id, for example "REQ=SET;MID=M1;". The
 * base GetRequestByte frames it.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal sealed class RequestSettlement : Request
    {
        public RequestSettlement(string merchantID) : base(TypeOperation.SET)
        {
            // A null or empty merchant is rejected in the constructor, so packet text is always
            // set before framing.
            if (string.IsNullOrEmpty(merchantID))
            {
                throw new BPOSProtocolException("мерчант не может быть пустым или нулевым");
            }
            this._merchant = merchantID;
            this.FormParketData();
        }

        protected override void FormParketData()
        {
            string reqTag = Enum.GetName(typeof(TegRequest), TegRequest.REQ);
            string midTag = Enum.GetName(typeof(TegRequest), TegRequest.MID);
            this._parketData = string.Concat(new string[]
            {
                reqTag,
                "=",
                this._typeOper,
                ";",
                midTag,
                "=",
                this._merchant,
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

        private string _merchant;
    }
}
