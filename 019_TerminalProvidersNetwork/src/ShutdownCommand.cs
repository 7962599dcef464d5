/*
 * Reports success at once and calls Manager.Shutdown from a background task after a one-second
 * pause, so Execute returns before the shutdown starts.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Providers.Network;
using Terminal.Service.Loging;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class ShutdownCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        /// <summary>
        /// NeedLockScreen is always true for this command, as for PrintChequeCommand and
        /// StopServiceCommand, whose getters return true.
        /// </summary>
        public bool NeedLockScreen => true;

        public void Execute()
        {
            State = CommandState.Executed;
            RuntimeMessage = "Вимкнення";
            string threadName = Thread.CurrentThread.Name;
            Task.Run(() =>
            {
                try
                {
                    Thread.CurrentThread.SetName(threadName + "/t_36");
                    Thread.Sleep(1000);
                    Manager.Shutdown();
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                    // This change happens after Execute has already returned with Executed, so a
                    // caller that reads State right away does not see the failure.
                    State = CommandState.NeedTryAgayn;
                }
            });
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }

        public byte CommandType => (byte)Network.CommandType.Shutdown;
    }
}
