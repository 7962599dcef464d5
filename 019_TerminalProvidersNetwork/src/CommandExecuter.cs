/*
 * Carries one remote command as a protobuf message, with tags 1 to 3 for the id, the command type
 * and a string parameter map; ToString renders the whole object as JSON through Newtonsoft.
 */
using System.Collections.Generic;
using ProtoBuf;
using Newtonsoft.Json;


namespace Terminal.Providers.Network
{
     [ProtoContract]
    public class CommandExecuter
    {
         [ProtoMember(1)]
        public uint CommandId
        {
            get;
            set;
        }

         [ProtoMember(2)]
        public CommandType CommandType
        {
            get;
            set;
        }

         [ProtoMember(3)]
        public Dictionary<string, string> Params
        {
            get;
            set;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);            
        }        
    
    }
}
