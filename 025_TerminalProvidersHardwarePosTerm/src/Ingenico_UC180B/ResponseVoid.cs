/*
 * Parses the reply to a CAN request. The constructor analyses only raw replies longer than one
 * byte. Analysis requires frame byte 2, parses the blocks with the base GetBlockInfo and sets
 * IsValid from the XOR check. Its own GetByteTelo keeps short replies whole, and GetTeloTest
 * exposes the cut body.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal class ResponseVoid : Response
    {
        public ResponseVoid(byte[] response) : base(response)
        {
            if (response.Length == 0)
            {
                throw new BPOSProtocolException("Переданый пустые значения");
            }
            this._isValid = false;
            // A single-byte reply leaves IsValid false without any parsing.
            if (response.Length > 1)
            {
                int ind = (this._response[0] == 6) ? 1 : 0;
                this.Analysis(ind);
            }
        }

        public override bool IsValid()
        {
            return this._isValid;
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
            if (blocks.Length != 0)
            {
                for (int i = 0; i < blocks.Length; i++)
                {
                    base.GetBlockInfo(blocks[i]);
                }
                byte lrc = 0;
                ushort pos = (ushort)(ind + 3);
                while (pos < this._response.Length - 1)
                {
                    lrc ^= this._response[pos];
                    pos += 1;
                }
                this._isValid = (lrc == this._response[this._response.Length - 1]);
            }
        }

        protected override byte[] GetByteTelo()
        {
            byte[] resp = new byte[this._countLiquidBytes];
            for (int i = 0; i < this._countLiquidBytes; i++)
            {
                resp[i] = this._response[i];
            }
            // Only replies longer than 5 bytes are cut. A 6-byte reply gives a 3-byte body; a
            // 5-byte reply comes back whole, including the frame and length bytes.
            if (this._countLiquidBytes > 5)
            {
                byte[] body = new byte[this._countLiquidBytes - 3];
                int bodyIndex = 0;
                for (int i = 0; i < this._countLiquidBytes; i++)
                {
                    if (i < 0 || i >= 3)
                    {
                        body[bodyIndex] = resp[i];
                        bodyIndex++;
                    }
                }
                return body;
            }
            return resp;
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

        /// <summary>
        /// Returns null when the reply was never analysed.
        /// </summary>
        public byte[] GetTeloTest()
        {
            return this._body;
        }
    }
}
