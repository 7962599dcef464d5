/*
 * Downloads the recipient list through BillingProtocol, retrying three times on
 * ObjectNotFoundException. A non-empty list without BadSignature is stamped with today's day of
 * month and persisted. It is then installed in ApplicationConfig's dictionaries, and its hash is
 * recorded and stored. A BadSignature reply ends the command as Executed without storing anything,
 * while an empty list asks for another try.
 */
using System;
using System.Linq;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [System.Serializable]
    public class LoadRecipientInfoCommand : ICommand
    {
        public uint CommandId { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.LoadRecipientInfo;
        public CommandState State { get; set; }
        public void Execute()
        {
            BillingProtocol protocol = new BillingProtocol();
            RecipientList recipients = null;
            byte tr = 0;

            while (tr < 3)
            {
                try
                {
                    recipients = protocol.LoadRecipientList(null);
                }
                catch (ObjectNotFoundException)
                {
                    tr++;
                    continue;
                }

                break;
            }

            // tr reaches 3 only when every attempt threw; otherwise recipients holds the reply of
            // the attempt that returned.
            if (tr == 3)
            {
                State = CommandState.NeedTryAgayn;
            }
            else
            {
                // BadSignature is checked first, so such a reply counts as finished rather than
                // retried, and the stored list is left untouched.
                if (recipients.Result == PaymentStatus.BadSignature)
                {
                    State = CommandState.Executed;
                }
                else if(recipients.Recipients.Any())
                {
                    State = CommandState.Executed;

                    if (recipients.Result != PaymentStatus.BadSignature)
                    {
                        // DayUpdate holds only the day of month, e.g. 17 on the seventeenth, not a
                        // full date.
                        recipients.DayUpdate = DateTime.Now.Day;

                        TotalStorage.Instance.SettingsData.Store(recipients);

                        ApplicationConfig.Instance.Dictionaries.Recipient = recipients;

                        // The hash goes into DictHash, and that object is stored separately after
                        // the list itself, so storage holds both the list and its matching hash.
                        ApplicationConfig.Instance.DictHash.RecipientsHash = recipients.Hash;

                        TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
                    }
                }
                else
                    State = CommandState.NeedTryAgayn;
            }
        }
        public System.TimeSpan Timeout => System.TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public System.Collections.Generic.Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
