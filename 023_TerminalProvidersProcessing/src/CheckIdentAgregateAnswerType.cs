/*
 * Result codes for an identification or contract check: negative values mean the connection or
 * network failed, zero means success, and positive values are answers from the service, several of
 * which also go by alias names that share one value.
 */
namespace Terminal.Providers.Processing
{
    public enum CheckIdentAgregateAnswerType
    {
        ErrorConnect = -24,
        NetworkIsUnreachable = -22,
        TimeoutException = -23,
        Ok = 0,
        ServiceUnavalible = 1,
        ContracNotFound = 2,
        ContractDenyPay = 3,
        NoCard = 4,
        TransactionLimited = 5,
        // Другие написания тех же ответов
        OK = Ok,
        RegissterSuccess = Ok,
        VerifiedSuccess = Ok,
        CorrectAnketa = Ok,
        Timeout = TimeoutException,
        Unavailable = ServiceUnavalible,
        TEMPORARY_UNAVAILABLE = ServiceUnavalible,
        NotFound = ContracNotFound,
        Lock = ContractDenyPay,
        // Ответы, которых нет выше
        Cancel = 6,
        Choice = 7,
        MultiCurrency = 8,
        ErrorPreRegul = 9,
        Error = 10,
        UnknownError = 11,
        VerifiedUnSuccess = 12,
        VerifiedDublicate = 13,
        WithoutCheckId = 14,
        /// <summary>
        /// No member has the value 15.
        /// </summary>
        BindingError = 16
    }
}
