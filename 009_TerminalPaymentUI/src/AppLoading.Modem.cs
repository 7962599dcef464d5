/*
 * Handles the modem search reply during loading. It detaches itself, keeps each modem's name, port
 * and a state snapshot in parallel arrays for SendModemData, logs and shows the result, then
 * resumes loading with Run.
 */
using System.Linq;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Service.Loging;
using Modem = Terminal.Providers.Hardware.Modem.Modem;

namespace Terminal.Payment.UI
{
    internal partial class AppLoading
    {
        /// <summary>
        /// Ответ поиска модемов (Equipment.FindModems): запоминает найденные модемы и их
        /// состояние (для SendModemData) и продолжает загрузку.
        /// </summary>
        private void ReceiveModem(TypeLoading typeLoading, params object[] values)
        {
            if (typeLoading != TypeLoading.Modem)
                return;
            // The handler detaches only on a Modem reply, so replies of other loading types leave
            // it attached.
            Equipment.Instance.HandlerMessage -= ReceiveModem;
            // Null values or no Modem entries give an empty array, so the screen shows the
            // not-found text.
            var modems = values?.OfType<Modem>().ToArray() ?? new Modem[0];
            _modems = modems.Select(x => x.GetModemName()).ToArray();
            _modemsPort = modems.Select(x => x.Port).ToArray();
            _modemState = modems.Select(x => new ModemState
            {
                Model = x.GetModemName(),
                IMEI = x.Imei,
                Signal = (byte)x.GetNetworkSignal(),
                Operator = x.Operator?.GetOperatorName(),
                PhoneNumber = x.GetPhoneNumber()
            }).ToArray();
            Logs.AppError.Info("Модеми: " + string.Join(", ", _modems.Zip(_modemsPort, (n, p) => n + " " + p)));
            Loading_Proccess(modems.Length == 0 ? "Модем не знайдено" : "Модем: " + string.Join(", ", _modems));
            Run();
        }
    }
}
