/*
 * Parses the reply to a PUR request, which may be a single ACK (6), a single NAK (21) or a framed
 * body. Single-byte replies only set IsAck and IsNak. Longer ones go through Analysation, which
 * either parses the blocks and checks the XOR byte like the other responses, or records a NAK
 * found at the frame position. Errors during analysis are logged rather than thrown and leave
 * IsValid false.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal class ResponsePurchase : Response
    {
        public ResponsePurchase(byte[] response) : base(response)
        {
            if (response.Length == 0)
            {
                throw new BPOSProtocolException("Пришел пустой ответ");
            }
            this._isValid = false;
            // Uses the raw length. A lone 6 or 21 is a valid reply; any other single byte is
            // invalid.
            if (response.Length == 1)
            {
                this.IsAck = (response[0] == 6);
                this.IsNak = (response[0] == 21);
                this._isValid = (this.IsAck || this.IsNak);
                return;
            }
            if (response.Length > 1)
            {
                // A leading 6 shifts the frame check to index 1.
                int index = (this._response[0] == 6) ? 1 : 0;
                this.Analysation(index);
            }
        }

        public bool IsAck { get; private set; }

        public bool IsNak { get; private set; }

        public override bool IsValid()
        {
            return this._isValid;
        }

        private void Analysation(int index)
        {
            try
            {
                // Checks the stripped length, so a reply that shrank to one byte after removing 4s
                // is not analysed.
                if (this._countLiquidBytes > 1)
                {
                    if (this._response[index] == 2)
                    {
                        this._body = base.GetByteTelo();
                        this._strBody = base.ConversionToString(this._body);
                        string[] blocks = base.GetBlocksFromTelo(this._strBody);
                        if (blocks.Length != 0)
                        {
                            for (int i = 0; i < blocks.Length; i++)
                            {
                                base.GetBlockInfo(blocks[i]);
                            }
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
                    else if (this._response[index] == 21)
                    {
                        // A NAK in place of STX counts as a valid reply with IsNak set and no
                        // fields parsed.
                        this.IsNak = true;
                        this.IsAck = false;
                        this._isValid = true;
                    }
                    else
                    {
                        // Any other leading byte throws here, but the catch below logs it, so the
                        // constructor returns normally with IsValid false.
                        throw new BPOSProtocolException("неккоректный начальный байт");
                    }
                }
            }
            catch (Exception e)
            {
                // Exceptions from block parsing or the check loop end up here as log entries.
                Logs.PosTerminal.Error(e.ToString());
            }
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
            // Trims after the last ";" and before "RESP", then caches the result. A null body is
            // swallowed and returned as null.
            this._strBody = body;
            return this._strBody;
        }
    }
}
