namespace Terminal.Entities
{
    /// <summary>
    /// Представляет настройки для печати
    /// </summary>
    public class PrintSettings
    {
        /// <summary>
        /// Кол-во отступов перед чеком
        /// </summary>
        public int BlanksCount { get; set; }

        /// <summary>
        /// Вертикальное расстояние между заголовком чека и телом
        /// </summary>
        public int VerticalIndention { get; set; }

        /// <summary>
        /// Размер шрифта в действия печати в текстовом режиме
        /// </summary>
        public FontSize FontSizeForTextMode { get; set; }

        /// <summary>
        /// Размер шрифта в действия печати в графическом режиме
        /// </summary>
        public int FontSizeForGraphicMode { get; set; }

        /// <summary>
        /// Имя шрифта которым будет печататься чек
        /// </summary>
        public string FontName { get; set; }

        /// <summary>
        /// Максимальное кол-во символов в строке
        /// </summary>
        public int MaxLetterInLine { get; set; }

        /// <summary>
        /// Кодировка символов
        /// </summary>
        public int Encoding { get; set; }

        /// <summary>
        /// Ширина ленты
        /// </summary>
        public PaperWidth PaperWidth { get; set; }

        /// <summary>
        /// Смещение по оси Х
        /// </summary>
        public int OffsetX { get; set; }

        /// <summary>
        /// Печатать без разрешения оператора
        /// </summary>
        public bool PrintWithoutAllowing { get; set; }

        /// <summary>
        /// Режим печати
        /// </summary>
        public PrintMode PrintMode { get; set; }

        /// <summary>
        /// Расстояние между строк
        /// </summary>
        public int IntervalBetweenLines { get; set; }

        /// <summary>
        /// Defaults cover only paper width, graphic font size, line interval and line length; every
        /// other field stays at its type default (0, null or the first enum value).
        /// </summary>
        public PrintSettings()
        {
            PaperWidth             = PaperWidth.Paper80;
            FontSizeForGraphicMode = 14;
            IntervalBetweenLines   = 3;
            // Graphic mode font size 14 and a 40-character line are the starting values before any
            // stored settings overwrite them.
            MaxLetterInLine        = 40;
        }

        /// <summary>
        /// Lists every field in declaration order, so logged settings can be compared field by
        /// field; FontName prints as empty when null.
        /// </summary>
        public override string ToString()
        {
            return string.Format(
                "[PrintSettings: BlanksCount - {0}, VerticalIndention - {1}, FontName - {2}, FontSizeForTextMode - {3}, " +
                "FontSizeForGraphicMode - {4}, MaxLetterInLine - {5}, Encoding - {6}, PaperWidth - {7}, " +
                "OffsetX - {8}, PrintWithoutAllowing - {9}, PrintMode - {10}, " +
                "IntervalBetweenLines - {11}]", BlanksCount, VerticalIndention, FontName, FontSizeForTextMode,
                FontSizeForGraphicMode, MaxLetterInLine, Encoding, PaperWidth,
                OffsetX, PrintWithoutAllowing, PrintMode,
                IntervalBetweenLines);
        }
    }
}
