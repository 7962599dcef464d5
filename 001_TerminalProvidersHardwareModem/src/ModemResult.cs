using Terminal.Providers.Hardware.Modem;
namespace Terminal.Providers.Hardware.Modem
{
    /// <summary>
    /// The members have no explicit values, so they are numbered 0 to 9 in the order declared;
    /// inserting one shifts every later value.
    /// </summary>
    public enum ModemResult
    {
        /// <summary>
        /// Все рабоает
        /// </summary>
        Ok,

        /// <summary>
        /// Произашли непредвиденный ошибки во время инициализация
        /// </summary>
        Error,

        SimReady,
        WaitForPinCode,
        WaitForPukCode,

        /// <summary>
        /// Модуль не готов флаг на SIM не установлени
        /// </summary>
        NoSimCard,

        /// <summary>
        /// Неправильный пин код
        /// </summary>
        PinCodeError,

        /// <summary>
        /// Нет модема
        /// </summary>
        NoHardware,

        /// <summary>
        /// Модема не зарегестрирован в сиетки
        /// </summary>
        NoNetworkRegistartion,

        /// <summary>
        /// Нет сигнала
        /// </summary>
        NoSignal,

        /// <summary>
        /// Модем без слота для сим-карты
        /// </summary>
        ModemWithoutSim
    }
}
