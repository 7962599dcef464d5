/*
 * Resumes a locked point. If the point is not locked, it refuses with a retry. Otherwise it turns
 * the display back on through xset when a stopScreen file exists in WorkDir, clears Locked and
 * stores the point settings. Any exception in these steps ends in NeedTryAgayn with the exception
 * message.
 */
using System.Collections.Generic;
using System.IO;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class StartServiceCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }

        public void Execute()
        {
            if (!ApplicationConfig.Instance.Point.Locked)
            {
                State = CommandState.NeedTryAgayn;
                RuntimeMessage = "Сервіс вже працює";
                return;
            }

            try
            {
                if (File.Exists(ApplicationConfig.Instance.WorkDir + "/stopScreen"))
                {
                    // The display is woken before the lock is cleared; an exception from this call
                    // skips both the unlock and the store.
                    Helper.SystemCommand("xset", "dpms force on", null, false, false, null, out _, true);
                }

                ApplicationConfig.Instance.Point.Locked = false;

                // The store persists the cleared flag, so the point stays unlocked after the
                // settings are reloaded.
                TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.Point);

                State = CommandState.Executed;
            }
            catch (System.Exception ex)
            {
                State = CommandState.NeedTryAgayn;
                RuntimeMessage = ex.Message;
            }
        }

        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Providers.Network.CommandType.StartService;
    }
}
