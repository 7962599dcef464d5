/*
 * A one-byte request that sends Packet.ACK in place of a framed body. It never forms packet data,
 * so GetPacketData returns null, and its ToString returns "05".
 */
using System;
using System.Runtime.CompilerServices;
using Terminal.Providers.Hardware.PosTerminal.External;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal sealed class RequestASK : Request
    {
        public RequestASK() : base(TypeOperation.ASK)
        {

        }

        public override byte[] GetRequestByte()
        {
            return new byte[]
            {
                Packet.ACK
            };
        }

        public override string ToString()
        {
            return BitConverter.ToString(new byte[]
            {
                5
            });
        }

        protected override void FormParketData()
        {
        }
    }
}
