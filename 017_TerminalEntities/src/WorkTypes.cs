namespace Terminal.Entities
{
    /// <summary>
    /// Режим работы терминала
    /// </summary>
    public enum WorkTypes
    {
        /// <summary>
        /// Работа с сервером онлайн
        /// </summary>
        Online = 0,
        /// <summary>
        /// Гибридный режим, работа с сервером и с базой как кешем
        /// </summary>
        Hybrid
    }
}
