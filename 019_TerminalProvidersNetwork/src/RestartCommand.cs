/*
 * Marks itself executed and raises NeedRestart with a message; whoever reads the flag after
 * Execute returns carries out the restart.
 */
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Providers.Network;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class RestartCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.Restart;

        public void Execute()
        {
            State = CommandState.Executed;

            // NeedReboot stays false, so only the restart flag is raised, the reverse of
            // RebootCommand.
            NeedRestart = true;

            RuntimeMessage = "Перезапуск";
        }

        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
