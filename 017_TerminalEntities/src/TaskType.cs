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
        PersonalPayment = 3
    }
}
