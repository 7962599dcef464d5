using System;
using System.Collections.Generic;

namespace Terminal.Entities
{
    /// <summary>
    /// Описывает справочник для кэшироваяни словарей на клиенсте
    /// </summary>
    [Serializable]
    public class Dictionary
    {
        /// <summary>
        /// Результат получения словарей
        /// </summary>
        public PaymentStatus Result { get; set; }

        /// <summary>
        /// Разделы
        /// </summary>
        public IEnumerable<Section> Sections { get; set; }

        /// <summary>
        /// Операторы
        /// </summary>
        public IEnumerable<Operator> Operators { get; set; }

        /// <summary>
        /// Услуги
        /// </summary>
        public IEnumerable<Service> Services { get; set; }

        /// <summary>
        /// Справочник реквизитов
        /// </summary>
        public IEnumerable<Item> Items { get; set; }

        /// <summary>
        /// Шаблоны
        /// </summary>
        public IEnumerable<TemplateGroup> Groups { get; set; }
        
        /// <summary>
        /// Изменения в справочнике реквизитов
        /// </summary>
        public ChangeItems[] ChangeItems { get; set; }

        /// <summary>
        /// Хэш по серверу
        /// </summary>
        public string Hash { get; set; }
    }
}
