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

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        EightyMm = Paper80,
        Wide = Paper80,
        WIDTH_80 = Paper80,
        Width_80 = Paper80,
        _80mm = Paper80,
        FiftyEightMm = Paper57,
        Narrow = Paper57,
        WIDTH_58 = Paper57,
        Width_57 = Paper57,
        _58mm = Paper57,
        _60mm = Paper57,
    }
}
