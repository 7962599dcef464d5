/*
 * Fetches the point information through BillingProtocol, retrying up to three times when the call
 * throws ObjectNotFoundException. On success it stores the result in the settings storage and asks
 * for a restart. Any other exception is not caught here and leaves Execute.
 */
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class LoadPointInformationCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public void Execute()
        {
            BillingProtocol protocol = new BillingProtocol();
            Point point = null;
            byte tr = 0;

            // tr counts only ObjectNotFoundException failures; a call that returns reaches break
            // with tr below 3, so tr == 3 afterwards means all three attempts threw.
            while (tr < 3)
            {
                try
                {
                    point = protocol.LoadPointInformation();
                }
                catch (ObjectNotFoundException)
                {
                    tr++;
                    continue;
                }

                break;
            }

            if (tr == 3)
            {
                State = CommandState.NeedTryAgayn;
            }
            else
            {
                State = CommandState.Executed;

                // The point is stored before NeedRestart is raised, and State is Executed whenever
                // the call returned, including a null result.
                TotalStorage.Instance.SettingsData.Store(point);

                NeedRestart = true;
            }
        }
        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Providers.Network.CommandType.LoadPointInformation;
    }
}
