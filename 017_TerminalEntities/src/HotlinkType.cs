namespace Terminal.Entities
{
    /// <summary>
    /// Target of a hotlink. It is stored as a byte and starts at 1, so 0 is not a named kind.
    /// </summary>
    public enum HotlinkType : byte
    {
        /// <summary>
        /// Ссылка на оператора
        /// </summary>
        Operator = 1,
        /// <summary>
        /// Ссылка на сервис
        /// </summary>
        Service = 2,
        /// <summary>
        /// Ссылка на оплату
        /// </summary>
        Item = 3,
        /// <summary>
        /// Ссылка на TemplateGroup
        /// </summary>
        TemplateGroup = 4,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Group = TemplateGroup,
        UnionOperator = TemplateGroup,
        Animation = 6,
        Payment = 7,
        Tariff = 8,
    }
}
