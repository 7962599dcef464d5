using Terminal.Entities;

namespace Terminal.Providers
{
    public class LocalizationsResponce : BaseResponce
    {
        //
        // Summary:
        //     Хэш, только для локализаци
        public string Hash { get; set; }

        //
        // Summary:
        //     Загружаемый пакет локализаци
        public LanguagePackage[] Localizations { get; set; }
    }
}
