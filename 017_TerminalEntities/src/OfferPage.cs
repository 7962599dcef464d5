/*
 * Offer page data from the server: positioned text labels with a font and text type, positioned
 * atlas images with an optional colour string, and a helper that turns a hex colour into RGB
 * bytes.
 */
using System;
using System.Globalization;

namespace Terminal.Entities
{
    /// <summary>
    /// Страница оферты (условий обслуживания), как её присылает сервер: надписи и картинки атласа.
    /// </summary>
    public class OfferPage
    {
        public OfferLabel[] Labels { get; set; }
        public OfferImage[] Images { get; set; }

        /// <summary>
        /// Цвет "#RRGGBB" (решётка необязательна) в компоненты.
        /// </summary>
        public static (byte r, byte g, byte b) ConvertColor(string color)
        {
            // A leading '#' is trimmed and the rest is parsed as hex; a non-hex string throws
            // FormatException and null throws NullReferenceException.
            int rgb = int.Parse(color.TrimStart('#'), NumberStyles.HexNumber);
            // Each cast keeps only the low byte after the shift: "#1A2B3C" parses to 0x1A2B3C,
            // giving r = 0x1A, g = 0x2B (the low byte of 0x1A2B) and b = 0x3C, while a short "FFF"
            // gives (0x00, 0x0F, 0xFF).
            return ((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
    }

    public class OfferLabel
    {
        public int X { get; set; }
        public int Y { get; set; }
        public OfferFont Font { get; set; }
        public string Text { get; set; }
        public TextType Type { get; set; }
    }

    public class OfferImage
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        /// <summary>Имя участка атласа.</summary>
        public string Name { get; set; }
        public string Color { get; set; }
    }

    public enum OfferFont
    {
        Normal,
        Bold12,
        Bold16
    }

    public enum TextType
    {
        Title,
        Normal,
        Information
    }
}
