/*
 * Carries a command's answer, which is its id, state, message and type. Protobuf field numbers 1
 * to 4 fix the wire order, so renumbering breaks reading older data.
 */
using System;
using ProtoBuf;

namespace Terminal.Entities 
{
    [Serializable]
    [ProtoContract]
    public class CommandAnswer {

		[ProtoMember(1)]
        public uint CommandId {get;set;}
		
        [ProtoMember(2)]
        public CommandState State {get;set;}

        [ProtoMember(3)]
        public string Message {get;set;}
        
        [ProtoMember(4)]
        public string Type {get;set;}

        public CommandAnswer() {

        }
    }
}
