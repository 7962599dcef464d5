/*
 * Switches the theme by copying Content/Themes/theme<N>.bin over the relative path theme.bin. N
 * must be the single character 1, 2 or 3 from the "theme" parameter. It then deletes ssbg.png in
 * WorkDir if present, requests a restart and raises the static ChangedSettings event.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Terminal.Entities;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class SetBackgroundCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.SetBackground;

        public static event Action ChangedSettings;

        public void Execute()
        {
            if (!Params.ContainsKey("theme"))
            {
                State = CommandState.NeedTryAgayn;

                RuntimeMessage = "Значення Background відсутнє в параметрах команди";

                return;
            }

            string theme = Params["theme"];

            // The length check plus Contains rules out values such as "12" that Contains alone
            // would accept; "4" and "" fail as well.
            if (theme.Length != 1 || !"123".Contains(theme))
            {
                State = CommandState.NeedTryAgayn;

                RuntimeMessage = "Значення theme знаходится за межами можливих значень";

                return;
            }

            // Overwrite is true, so an existing theme.bin is replaced; a missing source file
            // throws out of Execute before the state is set.
            File.Copy("Content/Themes/theme" + Params["theme"] + ".bin", "theme.bin", true);

            if (File.Exists(ApplicationConfig.Instance.WorkDir + "/ssbg.png"))
                File.Delete(ApplicationConfig.Instance.WorkDir + "/ssbg.png");

            State = CommandState.Executed;
            NeedRestart = true;

            ChangedSettings?.Invoke();
        }

        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
