namespace Terminal.Entities
{
    /// <summary>
    /// Тип статистики для сохранения
    /// </summary>
    public enum TypeStatistics : byte
    {
        /// <summary>
        /// Для купюроприёмника
        /// </summary>
        Validator = 1,
        /// <summary>
        /// Для принтера
        /// </summary>
        Printer,
        /// <summary>
        /// Для трафика
        /// </summary>
        Traphic,
        /// <summary>
        /// Для входов в СМ
        /// </summary>
        MenuSistema
    }
}
