namespace Terminal.Logic.Payments
{
    using global::Terminal.Entities;
    using global::Terminal.Providers.Processing;

    /// <summary>
    /// Определяет свойства и методы поддержки обслуживания клиента
    /// </summary>
    public interface IPaymentLogic
    {
        /// <summary>
        /// Выполняет поддержку обслуживания клиента
        /// </summary>
        /// <param name="nominal">Принимаемая сумма</param>
        /// <param name="type">Тип валюты</param>
        /// <param name="deposited">Признак зачисления суммы на счет процессингового центра</param>
        Payment AddMoneyCash(decimal nominal, MoneyType type, bool deposited);

        /// <summary>
        /// Выполняет проверку и добавление кода сдачи.
        /// </summary>
        /// <param name="code">Код сдачи</param>
        decimal CheckAndAddChangeCode(string code);

        /// <summary>
        /// Выполняет проверку введенных данных
        /// </summary>
        /// <param name="payment">Оплата</param>
        /// <param name="checkIds">Идентификаторы проверки</param>
        /// <param name="deposited">Признак зачисления платежа на депозит. Если установлено в true, то деньги про платеже сразу списываются с терминала в пользу процессинга или поставщика услуг, без списывания «в инкассацию».</param>
        /// <param name="recipientInfoId">Идентификатор доп. информации получателя платежа.</param>
        /// <param name="fundsType">Тип расчетов. Выбирается поставщиком услуг. Возможные варианты: «storage» - без фискализации, «ps» - с фискализацией.</param>
        /// <param name="payerIdent">Идентификатор плательщика. Этот параметр может использоваться для определения номера телефона плательщика, который выполнит оплату уже после печати чека.
        /// Параметр не обязателен и решение о необходимости его передачи оставляется на усмотрение поставщика</param>
        CheckIdentAgregateAnswer CheckDetails(Payment payment, string[] checkIds = null, Terminal.Providers.PrePaymentData[] paymentDatas = null, bool deposited = false, int recipientInfoId = 0, string fundsType = null, string payerIdent = null, string confirmCode = null, string userMail = null, string userGuid = null);

        /// <summary>
        /// Выполняет оплату услуги
        /// </summary>
        PaymentAgregateAnswer Pay();

        /// <summary>
        /// Takes the cashier performing the operation and reports the outcome as a PaymentStatus
        /// instead of through an aggregate answer like Pay.
        /// </summary>
        PaymentStatus SendMoneyIncassation(User cashier);

        /// <summary>
        /// Gives the payment the implementation currently holds, such as the one returned by
        /// AddMoneyCash.
        /// </summary>
        Payment GetCurrentPayment();
    }
}
