namespace Terminal.Entities
{
    /// <summary>
    /// Интерфейс сервера
    /// </summary>
    public enum ServerInterface : byte
    {
        /// <summary>
        /// Рабочий сервер
        /// </summary>
        Working = 1,
        /// <summary>
        /// Тестовый сервер
        /// </summary>
        Testing = 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Default = Working,
        System = Working,
        Test = Testing,
        Dev = Testing,
        NotWork = Testing,
    }
}
