namespace Terminal.Entities
{
    /// <summary>
    /// Money unit inserted. 0 is not a named kind.
    /// </summary>
    public enum MoneyType
    {
        Note = 1,

        Coin = 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Banknote = Note,
        Банкнота = Note,
        Cash = Note,
        Монета = Coin,
        Electron = 3,
    }
}
