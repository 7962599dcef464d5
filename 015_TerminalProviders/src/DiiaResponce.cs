namespace Terminal.Providers
{
    public class DiiaResponce : BaseResponce
    {
        /// <summary>
        /// Copied into the ulong-based DiiaRequest for the follow-up call.
        /// </summary>
        public ulong DiiaId { get; set; }

        //
        // Summary:
        //     Deeplink для перехода в приложение ДІЯ с целью открытия QR-кода для оплаты
        public string Deeplink { get; set; }

        //
        // Summary:
        //     Описание к QR коду
        public string Description { get; set; }

        //
        // Summary:
        //     Таймаут на оплату
        public int Timeout { get; set; }

        //
        // Summary:
        //     Минимальная сумма пополнения
        public decimal MinPayAmount { get; set; }

        //
        // Summary:
        //     Максимальная сумма за одно пополнение
        public decimal MaxPayAmount { get; set; }

        //
        // Summary:
        //     Лимит суммы за 1 сутки
        public decimal DayMaxPayAmount { get; set; }
    }
}
