/*
 * Base for requests to the terminal. A subclass fills _parketData with "TAG=value;" text, and
 * GetRequestByte frames it as STX (2), two length bytes, the ASCII text and an XOR check byte.
 * Subclass constructors set their own fields and then call FormParketData. The base constructor
 * has already set _typeOper by then, and the text uses it.
 */
using System;
using System.Linq;
using System.Text;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    internal abstract class Request
    {
        protected string _typeOper;

        protected string _parketData;

        protected byte[] _send;

        protected byte _stx;

        protected byte[] _ll;

        protected byte _lrc;
        public TypeOperation GetTypeOperation { get; private set; }
        public Request(TypeOperation operation)
        {
            GetTypeOperation = operation;
            // This is the operation name text that follows "REQ=", for example "PUR" for
            // TypeOperation.PUR.
            _typeOper = Enum.GetName(typeof(TypeOperation), operation);
            _send = new byte[0];
            _stx = 2;
        }

        public virtual byte[] GetRequestByte()
        {
            try
            {
                byte[] vs = ConvertStringToByte(_parketData);

                _ll = GetLen(_parketData);
                _lrc = GetLRC(vs);

                // For example, "REQ=SET;MID=M1;" has 15 characters and becomes 2, 0, 15, the 15
                // ASCII bytes and the check byte: a 19-byte frame.
                _send = AggregationPart(new byte[] { _stx }, _ll, vs, new byte[1] { _lrc });
            }
            catch (Exception x)
            {
                // Any failure here, such as null packet data, is rethrown wrapped in
                // BPOSProtocolException.
                throw new BPOSProtocolException("При формировании byte-запроса возникло исключение", x);
            }
            return _send;
        }

        public string GetPacketData()
        {
            return _parketData;
        }

        protected byte[] ConvertStringToByte(string str)
        {
            ASCIIEncoding byEncoding = new ASCIIEncoding();
            return byEncoding.GetBytes(str);
        }

        public static byte[] AggregationPart(params byte[][] vs)
        {
            byte[] lq = new byte[0];
            for (int vr = 0; vr < vs.Length; vr++)
            {
                lq = lq.Concat(vs[vr]).ToArray();
            }
            return lq;
        }

        protected static byte[] GetLen(string msg)
        {
            int lenth = msg.Length;
            // The high length byte is always 0, and the low byte is the character count cast to
            // byte.
            byte b = (byte)lenth;
            return new byte[2] { 0, b };

        }

        protected static byte GetLRC(byte[] packetData)
        {
            // The check byte covers only the body bytes, not STX or the length bytes. It is the
            // XOR of all of them, and 0 for an empty body.
            byte lq = 0;
            for (int vr = 0; vr < packetData.Length; vr++)
            {
                lq ^= packetData[vr];
            }
            return lq;

        }

        protected abstract void FormParketData();
    }
}
