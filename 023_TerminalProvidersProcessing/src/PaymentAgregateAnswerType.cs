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
        ServiceUnavalible = 3
        
    }
}
