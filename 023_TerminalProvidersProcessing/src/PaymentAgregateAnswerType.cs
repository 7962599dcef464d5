using Terminal.Entities;

namespace Terminal.Providers.Processing
{
    public enum PaymentAgregateAnswerType
    {
        Ok = 0,
        ErrorAmount = 1,
        /// <summary>
        /// Here ErrorConnect is 2 and ServiceUnavalible is 3, unlike in
        /// CheckIdentAgregateAnswerType.
        /// </summary>
        ErrorConnect = 2,
        ServiceUnavalible = 3,
        // Другое написание Ok
        Success = Ok,
        // Ответы, которых нет выше
        Busy = 4,
        Cancel = 5,
        Fail = 6,
        Pending = 9,
        // Другие написания Pending: платеж не зачислен и ставится в очередь на досылку
        IsNotSteel = Pending,
        NoCredited = Pending,
        Wait = Pending
    }
}
