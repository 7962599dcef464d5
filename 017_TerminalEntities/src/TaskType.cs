namespace Terminal.Entities
{
    /// <summary>
    /// Типы задачи <see cref="Task"/>
    /// </summary>
    public enum TaskType : byte
    {
        /// <summary>
        /// Другое
        /// </summary>
        Other = 0,
        /// <summary>
        /// Данные для изменения картинок
        /// </summary>
        Image = 1,
        /// <summary>
        /// Данные для изменения текстовок
        /// </summary>
        Payment = 2,
        /// <summary>
        /// Task for a personal payment. It follows Payment (2).
        /// </summary>
        PersonalPayment = 3,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        CheckBill = Other,
        TakeBill = Image,
        DepositToProvider = Payment,
        TakeBillFile = PersonalPayment,
        Default = Other,
        Common = Other,
        Normal = Other,
        New = Other,
        Unknown = Other,
        Parameterless = Other,
        PaymentCreate = Payment,
        BillingProtocol = 4,
        DownloadFileDeposited = 5,
        FreeTypeMethod = 6,
        Identification = 7,
        Now = 8,
        PayConfirmCheck = 9,
        Questionnaire = 10,
        SendItems = 11,
    }
}
