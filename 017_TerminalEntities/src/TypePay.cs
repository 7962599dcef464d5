namespace Terminal.Entities
{
    /// <summary>
    /// Способ обработки платежа
    /// </summary>
    public enum TypePay
    {
        /// <summary>
        /// Regular is 0 and is the default.
        /// </summary>
        Regular = 0,
        OnTime = 1,
    }
}
