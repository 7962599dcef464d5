/*
 * Modem status snapshot of signal, balance, operator, model, phone number and IMEI. Protobuf-net
 * maps the properties to field numbers 1 to 6, which must stay fixed for encoded data to read
 * back.
 */
using ProtoBuf;
using System;

namespace Terminal.Entities
{
    [Serializable]
    [ProtoContract]
    public class ModemState
    {
        [ProtoMember(1)]
        public byte Signal { get; set; }

        [ProtoMember(2)]
        public string Balance { get; set; }

        [ProtoMember(3)]
        public string Operator { get; set; }

        [ProtoMember(4)]
        public string Model { get; set; }

        [ProtoMember(5)]
        public string PhoneNumber { get; set; }

        [ProtoMember(6)]
        public string IMEI { get; set; }
    }
}
