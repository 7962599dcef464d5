/*
 * A server command that asks the POS terminal for an operation's status through the static
 * OnExecuted handler. It passes receipt, cheque and a needPay flag taken from Params. The
 * handler's answer becomes RuntimeMessage, and its prefix decides the final state; with no
 * subscriber the command is NotSupported.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;

namespace Terminal.Providers.Network
{
    /// <summary>
    /// Статус операции на POS-терминале (CommandType 50): Params "receipt", "cheque", "needPay".
    /// Ответ POS-терминала даёт подписчик OnExecuted (Mediator.Common), он же уходит в RuntimeMessage.
    /// </summary>
    [Serializable]
    public class GetOperationStatusCommand : ICommand
    {
        public static event Func<string, string, bool, string> OnExecuted;

        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public TimeSpan Timeout => TimeSpan.FromMinutes(3);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedLockScreen => false;
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Network.CommandType.GetOperationStatus;

        public void Execute()
        {
            if (OnExecuted == null)
            {
                State = CommandState.NotSupported;
                return;
            }
            string receipt = null, cheque = null, needPay = null;
            if (Params != null)
            {
                Params.TryGetValue("receipt", out receipt);
                Params.TryGetValue("cheque", out cheque);
                Params.TryGetValue("needPay", out needPay);
            }
            // needPay is true only for the exact lowercase string "true"; "True", "1" or a missing
            // key all give false.
            RuntimeMessage = OnExecuted(receipt, cheque, needPay == "true");
            // An answer starting with "error" finishes the command as ErrorAndFinish. Any other
            // answer, including null, counts as Success.
            State = RuntimeMessage != null && RuntimeMessage.StartsWith("error") ? CommandState.ErrorAndFinish : CommandState.Success;
        }
    }
}
