namespace Terminal.Entities
{
    /// <summary>
    /// Input language. UA is 0, so a default byte value means UA.
    /// </summary>
    public enum InputLang : byte
    {
        UA = 0,
        RU = 1,
        EN = 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Ukrain = UA,
        Rus = RU,
        Eng = EN,
        Any = 3,
        OnlyNumeric = 4,
    }
}
