/*
 * Command that asks the billing protocol for the payment systems list up to three times. On the
 * first successful, non-empty reply it saves the list in settings storage and also puts it into
 * the running configuration. If no attempt qualifies, the command ends in Error with a failure
 * message.
 */
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;
using System;
using System.Collections.Generic;
using Terminal.Providers.Processing.Galmevo;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class LoadPaymentsSystemsCommand : ICommand
    {
        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }

        public void Execute()
        {
            PaymentSystemsPackage systems = null;
            BillingProtocol p = new BillingProtocol();
            for (byte i = 0; i < 3; i++)
            {
                systems = p.LoadPaymentSystems();
                // A successful status with an empty array counts as a failure and leads to another
                // attempt.
                if (systems.Result == PaymentStatus.Successful && systems.PaymentSystems.Length != 0)
                {
                    TotalStorage.Instance.SettingsData.Store(systems.PaymentSystems);
                    ApplicationConfig.Instance.PaymentSystems = systems.PaymentSystems;
                    RuntimeMessage = "Завантажили довідник платіжних систем";
                    State = CommandState.DoneSuccessful;
                    break;
                }
            }
            // State is DoneSuccessful here only when the loop broke after storing the list, so any
            // other outcome is turned into Error.
            if (systems == null || State != CommandState.DoneSuccessful)
            {
                RuntimeMessage = "Не завантажили довідник платіжних систем";
                State = CommandState.Error;
            }
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(0);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Providers.Network.CommandType.LoadPaymentsSystems;
    }
}
