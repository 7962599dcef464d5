namespace Terminal.Entities {
    /// <summary>
    /// The catalogue of recipients with templates; Hash can tell whether the catalogue changed.
    /// </summary>
    public class RecipientList {
        /// <summary>
        /// Все получатели
        /// </summary>
        public RecipientData[] Recipients { get; set; }
        
        /// <summary>
        /// Результат операции
        /// </summary>
        public PaymentStatus Result { get; set; }
        
        /// <summary>
        /// Время на сервере
        /// </summary>
        public string Time { get; set; }
        
        /// <summary>
        /// Обнавление иконок
        /// </summary>
        public int DayUpdate { get; set; }
        
        public Localization[] Template { get; set; }

        public string Hash { get; set; }
    }
}
