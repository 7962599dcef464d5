using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    /// <summary>
    /// Reply to a cancellation. A one-byte reply is never parsed and stays invalid.
    /// </summary>
    internal class ResponseVoid : Response
    {
        public ResponseVoid(byte[] response) : base(response)
        {
            if (response.Length == 0)
            {
                throw new BPOSProtocolException("Переданый пустые значения");
            }
            this._isValid = false;
            if (response.Length > 1)
            {
                int ind = (int)((this._response[0] == 6) ? 1 : 0);
                this.Analysis(ind);
            }
        }

        public override bool IsValid()
        {
            return this._isValid;
        }

        private void Analysis(int ind)
        {
            // Throws out of the constructor, unlike the sale reply, which logs instead.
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
                byte b = 0;
                ushort num = (ushort)(ind + 3);
                while ((int)num < this._response.Length - 1)
                {
                    b ^= this._response[(int)num];
                    num += 1;
                }
                this._isValid = (b == this._response[this._response.Length - 1]);
            }
        }

        /// <summary>
        /// Replies of 5 bytes or fewer keep their header, so short frames are not cut to a negative
        /// length.
        /// </summary>
        protected override byte[] GetByteTelo()
        {
            byte[] array = new byte[this._countLiquidBytes];
            for (int i = 0; i < this._countLiquidBytes; i++)
            {
                array[i] = this._response[i];
            }
            if (this._countLiquidBytes > 5)
            {
                byte[] array2 = new byte[this._countLiquidBytes - 3];
                int num = 0;
                for (int i = 0; i < this._countLiquidBytes; i++)
                {
                    if (i < 0 || i >= 3)
                    {
                        array2[num] = array[i];
                        num++;
                    }
                }
                return array2;
            }
            return array;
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

        public byte[] GetTeloTest()
        {
            return this._body;
        }
    }
}
