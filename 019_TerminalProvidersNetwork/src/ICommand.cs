/*
 * Contract for a remote command that can be executed, carrying an id, a state, parameters, a retry
 * count and flags for restart, reboot and screen lock.
 */
using Terminal.Entities;
using System.Collections.Generic;

namespace Terminal.Providers.Network
{
    public interface ICommand
    {
        uint CommandId { get; set; }
        CommandState State { get; set; }
        void Execute();
        System.TimeSpan Timeout { get; }
        string RuntimeMessage { get; set; }
        Dictionary<string, string> Params { get; set; }
        int Tryes { get; set; }
        bool NeedRestart { get; set; }
        bool NeedReboot { get; set; }
        bool NeedLockScreen { get; }
        /// <summary>
        /// This is a raw byte, the same width as the base type of the CommandType enum.
        /// </summary>
        byte CommandType { get; }
    }
}
