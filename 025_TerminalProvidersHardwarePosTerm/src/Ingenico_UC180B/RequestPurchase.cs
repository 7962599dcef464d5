/*
 * Builds the PUR request from an amount, a merchant id and an optional SERVID value. For example,
 * amount 1500 and merchant "M1" give "REQ=PUR;AMOUNT=1500;MID=M1;". The base GetRequestByte then
 * frames this text with STX, the length bytes and the XOR check byte.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal sealed class RequestPurchase : Request
    {
        public RequestPurchase(uint amount, string merchantID, string servid = null) : base(TypeOperation.PUR)
        {
            // A zero amount, or a null or empty merchant, throws before any text is formed. servid
            // may be null.
            if (amount == 0U)
            {
                throw new BPOSProtocolException("количество не может быть нулевым");
            }
            if (string.IsNullOrEmpty(merchantID))
            {
                throw new BPOSProtocolException("мерчант не может быть нулевым");
            }
            // The amount is sent as the plain decimal digits of the uint, with no separator or
            // scaling.
            this._amount = amount.ToString();
            this._merchID = merchantID;
            this._servid = servid;
            this.FormParketData();
        }

        protected override void FormParketData()
        {
            string reqTag = Enum.GetName(typeof(TegRequest), TegRequest.REQ);
            string amountTag = Enum.GetName(typeof(TegRequest), TegRequest.AMOUNT);
            string midTag = Enum.GetName(typeof(TegRequest), TegRequest.MID);
            // "SERVID=value;" is appended after MID only when servid is non-empty. Otherwise the
            // tag is left out entirely.
            if (!string.IsNullOrEmpty(this._servid))
            {
                string servidTag = Enum.GetName(typeof(TegRequest), TegRequest.SERVID);
                this._parketData = string.Concat(new string[]
                {
                    reqTag,
                    "=",
                    this._typeOper,
                    ";",
                    amountTag,
                    "=",
                    this._amount,
                    ";",
                    midTag,
                    "=",
                    this._merchID,
                    ";",
                    servidTag,
                    "=",
                    this._servid,
                    ";"
                });
                // Returning here keeps the assignment below from replacing the text with the
                // version without SERVID.
                return;
            }
            this._parketData = string.Concat(new string[]
            {
                reqTag,
                "=",
                this._typeOper,
                ";",
                amountTag,
                "=",
                this._amount,
                ";",
                midTag,
                "=",
                this._merchID,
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

        private string _amount;

        private string _merchID;

        private string _servid;
    }
}
