namespace Terminal.Providers
{
    //
    // Summary:
    //     Тип протокола через который ходит клиент
    public enum TypeProtocol
    {
        /// <summary>
        /// Значение enum - 0
        /// </summary>
        TCP = 0,

        /// <summary>
        /// Значение enum - 1
        /// </summary>
        HTTP = 1,
    }
}
