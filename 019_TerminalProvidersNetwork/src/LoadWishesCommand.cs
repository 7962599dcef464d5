/*
 * Command that loads the wishes list and its dictionary hash through the billing protocol, with up
 * to three attempts. After that it replaces all stored wishes, saves the new hash in settings
 * storage and asks for a restart.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class LoadWishesCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.LoadWishes;

        public void Execute()
        {
            BillingProtocol bp = new BillingProtocol();
            byte tries = 0;
            Wish[] wishes = null;
            // Status and hash are passed by ref so the call can return them together with the
            // wishes array.
            PaymentStatus status = (PaymentStatus)(-10011);
            var dictionariesHash = string.Empty;
            while (tries < 3)
            {
                try
                {
                    wishes = bp.LoadWishes(ref status, ref dictionariesHash);
                    // The loop stops as soon as the status is successful or an array came back. An
                    // ObjectNotFoundException counts as a failed attempt; any other exception
                    // leaves Execute.
                    if (status == PaymentStatus.Successful || wishes != null) break;
                    tries++;
                }
                catch (ObjectNotFoundException)
                {
                    tries++;
                }
            }

            // After three failures tries equals 3. A successful status with a null array still
            // ends in Error.
            if (tries == 3 || wishes == null) State = CommandState.Error;
            else
            {
                TotalStorage.Instance.WishesData.UpdateAllWishes(wishes);
                ApplicationConfig.Instance.DictHash.WishesHash = dictionariesHash;
                TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.DictHash);
                State = CommandState.DoneSuccessful;
                // A restart is requested only after the wishes and hash have been stored.
                NeedRestart = true;
            }
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
    }
}
