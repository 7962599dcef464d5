namespace Terminal.Entities
{
    /// <summary>
    /// Описывает количество записей в справообнике
    /// </summary>
    public class DictionaryEntryQuantity
    {
        /// <summary>
        /// Количество записей справочнике реквизитов
        /// </summary>
        public int ItemsQuantity { get; set; }

        /// <summary>
        /// Количество записей справочнике услуг
        /// </summary>
        public int ServiceQuantity { get; set; }

        /// <summary>
        /// Количество записей справочнике операторов
        /// </summary>
        public int OperatorQuantity { get; set; }

        /// <summary>
        /// Количество записей справочнике разделов
        /// </summary>
        public int SectionQuantity { get; set; }

        /// <summary>
        /// Количество записей в правочнике стандартных комиссий
        /// </summary>
        public int CommissionStandartQuantity { get; set; }

        /// <summary>
        /// Количество записей в справочнике комиссий комиссионного вознаграждения
        /// </summary>
        public int CommissionPersonalCommissionQuantity { get; set; }

        /// <summary>
        /// Количество записей в справочнике комиссий по электронным деньгам
        /// </summary>
        public int CommissionEmoneyQuantity { get; set; }

        /// <summary>
        /// Количество записей в справочнике комиссий терминала
        /// </summary>
        public int CommissionResidueQuantity { get; set; }
    }
}
