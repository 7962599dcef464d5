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
    }
}
