/*
 * A one-byte request that sends ConstantByte.EOT with no framing. It never forms packet data, and
 * its ToString returns "04".
 */
using System;
using System.Runtime.CompilerServices;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal sealed class RequestEOT : Request
    {
        public RequestEOT() : base(TypeOperation.EOT)
        {
        }

        public override byte[] GetRequestByte()
        {
            return new byte[]
            {
                (byte)ConstantByte.EOT
            };
        }

        public override string ToString()
        {
            return BitConverter.ToString(new byte[]
            {
                4
            });
        }

        protected override void FormParketData()
        {
        }
    }
}
