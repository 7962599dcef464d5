namespace Terminal.Entities
{
    /// <summary>
    /// How a payment's amount is determined. Values are stored with payments, so they must not be
    /// renumbered.
    /// </summary>
    public enum PaymentType
    {
        /// <summary>
        /// Простой платеж
        /// </summary>
        Simple = 0,

        /// <summary>
        /// Платеж с фиксированной суммой
        /// </summary>
        ExactlyAmount = 1,

        /// <summary>
        /// Платеж с резиудентной суммой
        /// </summary>
        Residue = 2,

        /// <summary>
        /// Платеж с не фиксированной суммой, которые пользователь вводит в ручную
        /// </summary>
        Personal = 3,

        /// <summary>
        /// Сложный платеж с отдельной комиссией
        /// </summary>
        Complex = 4,

        /// <summary>
        /// комбинированный платеж с резидентной частью
        /// </summary>
        Combine3_4 = 5,

        /// <summary>
        /// комбинированный платеж с фиксированной суммой
        /// </summary>
        Combine1_3 = 6,

        /// <summary>
        /// комбинированный платеж с индивидуальной суммой
        /// </summary>
        Combine2_3 = 7,
    }
}
