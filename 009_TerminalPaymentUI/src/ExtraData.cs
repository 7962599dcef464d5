namespace Terminal.Payment.UI
{
    /// <summary>
    /// Значения Condition.Display дополнительных счетов: на каком шаге формы их показывать.
    /// </summary>
    internal static class ExtraData
    {
        internal static class VisualFormStages
        {
            internal const string beforeFundsInput = nameof(beforeFundsInput);
        }
    }
}
