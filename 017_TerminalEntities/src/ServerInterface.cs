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
    }
}
