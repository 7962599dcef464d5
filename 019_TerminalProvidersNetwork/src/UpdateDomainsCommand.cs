/*
 * A command that calls BillingProtocol.UpdateConfigUrl(false), has a 120-second timeout and
 * reports the UpdateDomains type code; its other members are plain state.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class UpdateDomainsCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }

        public bool NeedLockScreen { get; }

        public void Execute()
        {
            // Finished when the call returns true, Remove otherwise; exceptions from the call are
            // not caught here.
            State = BillingProtocol.UpdateConfigUrl(false) ? CommandState.Finished : CommandState.Remove;
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(120);

        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }

        public byte CommandType => (byte)Providers.Network.CommandType.UpdateDomains;
    }
}
