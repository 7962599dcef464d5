namespace Terminal.Entities
{
    /// <summary>
    /// All is 10 rather than Bill | Card, so the values cannot be combined as flags.
    /// </summary>
    public enum PayType
    {
        /// <summary>
        /// Ни купюры ни карта
        /// </summary>
        None = 0,

        /// <summary>
        /// Купюра
        /// </summary>
        Bill = 1,

        /// <summary>
        /// Карта
        /// </summary>
        Card = 2,

        /// <summary>
        /// Все
        /// </summary>
        All = 10,
    }
}
