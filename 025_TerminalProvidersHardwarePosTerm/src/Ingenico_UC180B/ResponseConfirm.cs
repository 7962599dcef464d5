using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    /// <summary>
    /// Reply to a confirmation. It may start with an ACK byte before STX.
    /// </summary>
    internal class ResponseConfirm : Response
    {
        public ResponseConfirm(byte[] response) : base(response)
        {
            // Unreachable for an empty array, because the base constructor has already indexed
            // element 0.
            if (response.Length == 0)
            {
                throw new BPOSProtocolException("Переданый пустые значения");
            }
            this._isValid = false;
            // Skips one leading ACK, so STX is expected at 0 or 1.
            int ind = (int)((this._response[0] == 6) ? 1 : 0);
            this.Analysis(ind);
        }

        public override bool IsValid()
        {
            return this._isValid;
        }

        /// <summary>
        /// Trims trailing bytes after the last ";" and anything before "RESP". A body without ";"
        /// leaves num at -1, so Substring(0,0) returns empty.
        /// </summary>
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
            // Overwrites _strBody, so repeated calls work on the already-trimmed text.
            this._strBody = text;
            return this._strBody;
        }

        private void Analysis(int ind)
        {
            if (this._response[ind] != 2)
            {
                throw new BPOSProtocolException("Неккоректные начальные байты");
            }
            this._body = base.GetByteTelo();
            this._strBody = base.ConversionToString(this._body);
            string[] array = base.GetBlocksFromTelo(this._strBody);
            if (array.Length != 0)
            {
                string[] array2 = array;
                for (int i = 0; i < array2.Length; i++)
                {
                    base.GetBlockInfo(array2[i]);
                }
                // The XOR starts at index 3 plus the ACK offset, so it covers exactly the body
                // with or without an ACK.
                byte b = 0;
                ushort num = (ushort)(3 + ind);
                while ((int)num < this._response.Length - 1)
                {
                    b ^= this._response[(int)num];
                    num += 1;
                }
                this._isValid = (b == this._response[this._response.Length - 1]);
            }
        }
    }
}
