/*
 * Parses the reply to a CON request. The constructor skips a leading 6 and requires frame byte 2.
 * It then parses the body blocks into the base fields and checks the XOR byte. ToString trims the
 * decoded body and caches the trimmed text.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal class ResponseConfirm : Response
    {
        public ResponseConfirm(byte[] response) : base(response)
        {
            if (response.Length == 0)
            {
                throw new BPOSProtocolException("Переданый пустые значения");
            }
            this._isValid = false;
            // A reply may begin with 6 before STX; index 1 then points at the frame byte.
            int ind = (this._response[0] == 6) ? 1 : 0;
            this.Analysis(ind);
        }

        public override bool IsValid()
        {
            return this._isValid;
        }

        /// <summary>
        /// Trims trailing bytes after the last ";" and anything before "RESP". A body without ";"
        /// leaves lastSemicolon at -1, so Substring(0,0) returns empty.
        /// </summary>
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
            // The trimmed text is written back, so later calls return the same string. If _strBody
            // is null, the exception is swallowed and null is returned.
            this._strBody = body;
            return this._strBody;
        }

        private void Analysis(int ind)
        {
            // A wrong frame byte throws out of the constructor.
            if (this._response[ind] != 2)
            {
                throw new BPOSProtocolException("Неккоректные начальные байты");
            }
            this._body = base.GetByteTelo();
            this._strBody = base.ConversionToString(this._body);
            string[] blocks = base.GetBlocksFromTelo(this._strBody);
            // With no blocks, no check byte is computed and _isValid stays false.
            if (blocks.Length != 0)
            {
                for (int i = 0; i < blocks.Length; i++)
                {
                    base.GetBlockInfo(blocks[i]);
                }
                // The XOR starts at index 3 plus the ACK offset, so it covers exactly the body
                // with or without an ACK.
                byte lrc = 0;
                ushort pos = (ushort)(3 + ind);
                while (pos < this._response.Length - 1)
                {
                    lrc ^= this._response[pos];
                    pos += 1;
                }
                // IsValid is true only when the computed XOR equals the final byte of the stripped
                // reply.
                this._isValid = (lrc == this._response[this._response.Length - 1]);
            }
        }
    }
}
