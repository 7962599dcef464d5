namespace Terminal.Providers.Processing
{
    public enum CheckIdentAgregateAnswerType
    {
        /// <summary>
        /// Shared names with PaymentAgregateAnswerType have different numbers here, so convert
        /// between them by name.
        /// </summary>
        ErrorConnect = -24,
        NetworkIsUnreachable = -22,
        TimeoutException = -23,
        Ok = 0,
        ServiceUnavalible = 1,
        ContracNotFound = 2,
        ContractDenyPay = 3,
        NoCard = 4,
        TransactionLimited = 5
    }
}
