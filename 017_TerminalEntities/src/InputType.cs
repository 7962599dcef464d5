namespace Terminal.Entities
{
    /// <summary>
    /// Тип клавиатуры
    /// </summary>
    public enum InputType : byte
    {
        /// <summary>
        /// Цифровая
        /// </summary>
        Numpad = 0,
        /// <summary>
        /// Буквенная
        /// </summary>
        Keyboard = 1,
        /// <summary>
        /// Спинера
        /// </summary>
        Spin = 2,
        /// <summary>
        /// Полная
        /// </summary>
        Full = 3
    }
}
