namespace Terminal.Payment.UI
{
    /// <summary>
    /// Способ внесения средств (значения Commons.FundsType, как их пишет код): наличные, карта, э-деньги.
    /// </summary>
    internal static class FundsTypeInTerminalProperties
    {
        internal const string CashMachineCode = "cash";
        internal const string PosCode = "pos";
        internal const string EMoneyCode = "e-money";
    }
}
