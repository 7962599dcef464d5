/*
 * A server command that reverses a card payment through the static POS device Pos, using the
 * receipt, transReceipt and profile values from Params. Without a POS or without parameters it
 * reports NotSupported. Otherwise the device's boolean result decides between Success and Error,
 * and the lines the device writes into the answer list become RuntimeMessage, joined by newlines.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;
using Terminal.Providers.Hardware.PosTerminal;

namespace Terminal.Providers.Network
{
    /// <summary>
    /// Отмена оплаты картой на POS-терминале (CommandType 44). Терминал задаёт Equipment при инициализации POS;
    /// Params: "receipt", "transReceipt", "profile".
    /// </summary>
    [Serializable]
    public class CancelPaymentViaPosTerminalCommand : ICommand
    {
        public static IPos Pos { get; set; }

        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public TimeSpan Timeout => TimeSpan.FromMinutes(5);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedLockScreen => true;
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Network.CommandType.CancelPaymentViaPosTerminal;

        public void Execute()
        {
            if (Pos == null || Params == null)
            {
                State = CommandState.NotSupported;
                return;
            }
            // A missing key leaves its variable null, and that null is passed on to
            // ReversalPayment unchanged.
            Params.TryGetValue("receipt", out string receipt);
            Params.TryGetValue("transReceipt", out string transReceipt);
            Params.TryGetValue("profile", out string profile);
            var answer = new List<string>();
            // ReversalPayment fills the answer list; its lines reach RuntimeMessage whether the
            // reversal succeeds or fails.
            State = Pos.ReversalPayment(answer, receipt, transReceipt, profile) ? CommandState.Success : CommandState.Error;
            RuntimeMessage = string.Join("\n", answer);
        }
    }
}
