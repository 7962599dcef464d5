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
        Full = 3,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Numeric = Numpad,
        Number = Numpad,
        NumberPositive = Numpad,
        Phone = Numpad,
        Default = Keyboard,
        Text = Keyboard,
        text = Keyboard,
        Eng = Keyboard,
        StepperValue = Spin,
        NumberSelector = Spin,
        FullKeyboard = Full,
        Requisites = Full,
        MemoKeyboard = 4,
        Grafical = 5,
        HalfGrafical = 6,
        Email = 7,
        Flats = 8,
        OnlyAlphaNumericSpace = 9,
        WebBrowser = 10,
        NormalFieldNasType = 11,
    }
}
