namespace Terminal.Entities
{
    /// <summary>
    /// Статус инкассации
    /// </summary>
    public enum IncassationStatus
    {
        /// <summary>
        /// Текущая инкассация
        /// </summary>
        Current = 0,
        /// <summary>
        /// Завершенная инкассация
        /// </summary>
        Closed = 1,
        /// <summary>
        /// Инкассация готова к отправке, но ещё не отправлена
        /// </summary>
        ReadyToSend = 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Open = Current,
        New = Current,
        Completed = Closed,
        Success = Closed,
        Ok = Closed,
        Finished = ReadyToSend,
        Ready = ReadyToSend,
        Failed = ReadyToSend,
        RequestSend = ReadyToSend,
        Printed = ReadyToSend,
        Moved = Closed,
    }
}
