using Terminal.Entities;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Источник отчёта об ошибке (тип BugReport): 2 - платежное приложение, как в EnterMoneyForBasket
    /// </summary>
    public enum Components : byte
    {
        ManagerApp = 2
    }

    /// <summary>
    /// Уведомления о состоянии терминала (тип BugReport)
    /// </summary>
    public enum NotificationMessages : byte
    {
        NotEnoghtFreeSpaceForHardware = 3
    }

    /// <summary>
    /// События сессии клиента, что экран шлёт серверу мониторинга
    /// </summary>
    public static class MQEvents
    {
        /// <summary>
        /// Клиент продолжил ввод: таймер сессии начат заново
        /// </summary>
        public const EventType SESSION_RESET_TIMER = (EventType)135;
    }

    /// <summary>
    /// Статусы ответа проверки корзины (PrePaymentResponse.Status)
    /// </summary>
    public static class PreStatus
    {
        /// <summary>
        /// Корзина не проходит лимит, AnswerMessage объясняет почему
        /// </summary>
        public const PaymentStatus LebalIsInvalid = PaymentStatus.TransactionLimited;
    }
}
