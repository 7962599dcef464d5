namespace Terminal.Entities
{
    using System;
    using System.Collections.Generic;
    /// <summary>
    /// Интерфейс для платежей
    /// </summary>
    public interface IPayment
    {
        /// <summary>
        /// POS
        /// </summary>
        Dictionary<string, object> POS { get; set; }
        /// <summary>
        /// Сумма всегда больше 0, эта сумма будет показана оператору
        /// </summary>
        decimal DesiredAmount { get; set; }
        /// <summary>
        /// Сумма является суммой с TotalAmount - CommissionAmount. Может быть 0 если сумма вычисляется на основе агента
        /// </summary>
        decimal TotalAmount { get; set; }
        /// <summary>
        /// Сумма которая будет передана оператору
        /// </summary>
        decimal PayAmount { get; set; }
        /// <summary>
        /// Конечная комиссия для провайдера и терминала
        /// </summary>
        decimal CommissionAmount { get; set; }
        /// <summary>
        /// Комиссии для каждого из провайдеров
        /// </summary>
        Commission[] Commissions { get; set; }
        /// <summary>
        /// Коммисии для терминала
        /// </summary>
        Commission[] AcquiringCommissions { get; set; }
        /// <summary>
        /// Платежи могут быть сгруппированы, например для составного платежа по тарифу,
        /// в котором надо заполнить много полей или для списка договоров ЖКХ
        /// </summary>
        ulong GroupId { get; set; }
        /// <summary>
        /// Уникальный идентификатор для одиночного платежа (не сложного платежа и не части сложного платежа)
        /// </summary>
        ulong Id { get; set; }
        /// <summary>
        /// Время формирования платежа
        /// </summary>
        DateTime Time { get; set; }
        /// <summary>
        /// Время когда платеж завершен
        /// </summary>
        DateTime Complited { get; set; }
        /// <summary>
        /// Распределение резиующей суммы
        /// </summary>
        /// <param name="amount"> Сумма</param>
        /// <param name="emoney"> Для информации о платеже с eMoney</param>
        /// <param name="encashmentId">Идентификатор инкассации</param>
        /// <param name="lastPayment">Последний платеж (с сохранением и печатью)</param>
        /// <param name="discount">Скидка платежа</param>
        bool DistributeMoney(ref decimal amount, bool emoney, ulong encashmentId, bool lastPayment = false, int discount = 0);
        /// <summary>
        /// Калькуляция суммы резидент и изменяет эту сумму
        /// </summary>
        /// <param name="amount">Аргумент и результата резидента</param>
        /// <param name="emoney">Для информации о платеже с eMoney</param>
        decimal[] CalculateAmount(ref decimal amount, bool emoney, int discount = 0);
        /// <summary>
        /// Считает комиссию для платежа
        /// </summary>
        /// <param name="emoney">Для информации о платеже с eMoney</param>
        /// <returns> Массив комиссий в которых первый елемент является комиссией провайдера, который использует нашы терминал, третий терминала, второй является комиссией провайдера который работает не с нашим терминалом  </returns>
        decimal[] CalculateAmount(bool emoney = false, int discount = 0);
        /// <summary>
        /// Тип платежа
        /// </summary>
        PaymentType PaymentType { get; set; }
        /// <summary>
        /// Конвертировать платеж в бд платеж
        /// </summary>
        Payment ConvertToPayment(PaymentsInBasket basket);
        /// <summary>
        /// Нужна авторизация для платежа
        /// </summary>
        bool NeedAuth { get; set; }
        /// <summary>
        ///  Лимит не авторизованных сумм
        /// </summary>
        decimal NonAuthLimit { get; set; }
        /// <summary>
        /// Копи
        /// </summary>
        object Clone();
    }
}
