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

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        none = None,
        Unknown = None,
        Undefined = None,
        Cash = Bill,
        cash = Bill,
        OnlyCash = Bill,
        Cashless = Card,
        noncash = Card,
        POS = Card,
        Pos = Card,
        OnlyPos = Card,
        Any = All,
        Common = All,
        doesntmatter = All,
        EMoney = 11,
        Mobile = 12,
        Msisdn = Mobile,
        Qiwi = 13,
        UsualOrEmoney = 14,
        telegraphBonus = 15,
        NotPermitted = 16,
    }
}
