using Terminal.Entities;


namespace Terminal.Entities
{
    /// <summary>
    /// Создать чек
    /// </summary>
    /// <param name="payment">Обработанный платеж</param>
    /// <param name="wish">Пожелание</param>
    /// <param name="lang">Язык</param>
    /// <param name="forShowing">Строка для отображения чека</param>
    public delegate Cheque PaymentLogic_CreatorCheque(Payment payment, ref string wish, string lang, out string forShowing);
}
