namespace Terminal.Entities
{
    /// <summary>
    /// Ширина бумаги для печати
    /// </summary>
    public enum PaperWidth
    {
        /// <summary>
        /// 80 мм
        /// </summary>
        Paper80 = 0,
        /// <summary>
        /// 57 мм
        /// </summary>
        Paper57 = 1,
    }
}
