namespace Terminal.Entities
{
    /// <summary>
    /// Limits on how many payments, how much time and how much money the kiosk may take while
    /// offline.
    /// </summary>
    public class PointOfflineSettings
    {
        /// <summary>
        /// Количество платежей в оффлайне
        /// </summary>
        public int MaxPaymens { get; set; }

        /// <summary>
        /// Время работы в сеннсе
        /// </summary>
        public int MaxTime { get; set; }

        /// <summary>
        /// Максимальная сумма за время оффлайн работы
        /// </summary>
        public decimal MaxAmount { get; set; }
    }
}
