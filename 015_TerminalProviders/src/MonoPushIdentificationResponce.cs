namespace Terminal.Providers
{
    public class MonoPushIdentificationResponce : BaseResponce
    {
        //
        // Summary:
        //     Лимит суммы за 1 сутки
        public decimal MaxPayAmount { get; set; }

        //
        // Summary:
        //     Дополнительные идентификационные данные, которые можно будет отобразить клиенту
        //     в окне идентификации
        public string DisplayInfo { get; set; }

        //
        // Summary:
        //     Код подтверждения. Если не пуст, его нужно вывести на SMS-принтер, чтобы клиент
        //     выполнил оплату в своем приложении Monобанка.
        //     Если код подтверждения не пришел в ответ на monoPushIdentification (кроме ошибки
        //     ConfirmCodeNotFound, но раза в 5-10 секунд будет приходить результат monoGetResult
        //     со статусом Payment.
        public string ConfirmCode { get; set; }
    }
}
