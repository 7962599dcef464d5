using Terminal.Entities;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Ответы сервера (PaymentStatus) под именами, с которыми их сравнивают экраны администратора.
    /// </summary>
    internal static class ResultCode
    {
        internal const PaymentStatus IncorrectParameters = PaymentStatus.Error;   // PrintLaterCheque's "платіж не знайдений"
    }

    internal static class states
    {
        internal const PaymentStatus IncassationNoExist = PaymentStatus.ErrorIncassNotFound;
    }
}
