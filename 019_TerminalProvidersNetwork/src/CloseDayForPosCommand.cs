/*
 * A server command that closes the POS day through the static OnExecuted handler. It passes the
 * profile from Params, or null when there are no parameters or no such key, and stores the
 * returned text as RuntimeMessage. With no subscriber the state is NotSupported; otherwise it is
 * Success, whatever text the handler returned.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;

namespace Terminal.Providers.Network
{
    /// <summary>
    /// Закрытие дня на POS-терминале (CommandType 49). Саму работу делает подписчик OnExecuted
    /// (Mediator.Common), он получает профиль мерчанта из Params["profile"] и возвращает ответ терминала.
    /// </summary>
    [Serializable]
    public class CloseDayForPosCommand : ICommand
    {
        public static event Func<string, string> OnExecuted;

        public uint CommandId { get; set; }
        public CommandState State { get; set; }
        public TimeSpan Timeout => TimeSpan.FromMinutes(5);
        public string RuntimeMessage { get; set; }
        public Dictionary<string, string> Params { get; set; }
        public int Tryes { get; set; }
        public bool NeedLockScreen => true;
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }
        public byte CommandType => (byte)Network.CommandType.CloseDayForPos;

        public void Execute()
        {
            if (OnExecuted == null)
            {
                State = CommandState.NotSupported;
                return;
            }
            string profile = null;
            if (Params != null) Params.TryGetValue("profile", out profile);
            // If several handlers are subscribed, all run, and the delegate call returns the last
            // handler's result.
            RuntimeMessage = OnExecuted(profile);
            State = CommandState.Success;
        }
    }
}
