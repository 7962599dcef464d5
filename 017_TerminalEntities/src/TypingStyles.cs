namespace Terminal.Entities
{
    /// <summary>
    /// Greeting print style. Once removes the Back button, and Always keeps it.
    /// </summary>
    public enum TypingStyles : byte
    {
        /// <summary>
        /// Печатки не будет
        /// </summary>
        None = 0,
        /// <summary>
        /// Печатать всегда с кнопкой "Назад"
        /// </summary>
        Always = 1,
        /// <summary>
        /// Печатать один раз в начале работы, кнопки "Назад" не будет
        /// </summary>
        Once = 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Default = None,
        Normal = None,
        Standart = None,
        Classic = None,
        Manual = 3,
        OneTapOneSymbol = 4,
    }
}
