namespace Terminal.Entities
{
    /// <summary>
    /// Money unit inserted. 0 is not a named kind.
    /// </summary>
    public enum MoneyType
    {
        Note = 1,

        Coin = 2,
    }
}
