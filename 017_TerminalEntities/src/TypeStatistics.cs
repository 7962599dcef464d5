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
        MenuSistema,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Bill = Validator,
        Banknote = Validator,
        Print = Printer,
    }
}
