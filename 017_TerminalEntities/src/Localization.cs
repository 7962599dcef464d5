/*
 * Text for one language code, with an optional Address that the constructor leaves null.
 */
namespace Terminal.Entities
{
    public class Localization
    {
        public string Language { get; set; }
        public string Value { get; set; }
        public string Address { get; set; }

        public Localization(string lang, string text)
        {
            Language = lang;
            Value = text;
        }
    }
}
