/*
 * Describes one input field of a form: localized names and instructions, validation limits, mask,
 * keyboard and language settings, and nested extended fields. Text lookups pick the Localization
 * entry whose Language equals the given code. Check rewrites the stored texts in place, turning
 * escaped "\n" sequences into real line breaks and double quotes into spaces. AccountName falls
 * back from the requested language to UA and then RU.
 */
using System.Collections.Generic;
using System.Linq;

namespace Terminal.Entities
{
    public class InputField
    {
        public int Order { get; set; }
        public List<Localization> FieldNames { get; set; }
        public List<Localization> Instructions { get; set; }
        public string Pattern { get; set; }
        public ushort MinLength { get; set; }
        public ushort MaxLength { get; set; }
        public string Mask { get; set; }
        public bool IsRequired { get; set; }
        public DetailType FieldType { get; set; }
        public InputType KeyboardType { get; set; }
        public InputLang InputLang { get; set; }
        public List<Localization> AccountNames { get; set; }
        public List<string> Account { get; set; }
        public bool IsMobile { get; set; }
        public List<InputField> ExtendedFields { get; set; }
        public string[] AdditionalChars { get; set; }
        public IEnumerable<string> Prefixes { get; set; }
        public TypingStyles TypingStyle { get; set; }
        public AdditionalDictionaryForItem Dictionary { get; set; }
        /// <summary>
        /// The getter returns the enum name of InputLang. The setter maps only "UA", "RU" and "EN";
        /// any other string, null included, leaves InputLang unchanged.
        /// </summary>
        public string DefaultLanguage
        {
            get => InputLang.ToString();
            set
            {
                switch (value)
                {
                    case "UA":
                        InputLang = InputLang.UA;
                        break;
                    case "RU":
                        InputLang = InputLang.RU;
                        break;
                    case "EN":
                        InputLang = InputLang.EN;
                        break;
                }
            }
        }

        /// <summary>
        /// Fields count as required unless IsRequired is later set to false.
        /// </summary>
        public InputField()
        {
            IsRequired = true;
        }

        /// <summary>
        /// Returns null when no entry has this language, and a single space when the entry exists
        /// but its Value is null.
        /// </summary>
        public string FieldName(string lang)
        {
            var v = FieldNames.FirstOrDefault(x => x.Language == lang);
            if (v == null) return null;

            return v.Value == null ? " " : v.Value;
        }

        public string InstructionInput(string lang)
        {
            var v = Instructions.FirstOrDefault(x => x.Language == lang);
            if (v == null) return null;

            return v.Value == null ? " " : v.Value;
        }

        /// <summary>
        /// Pairs FieldNames and Instructions by position, so Instructions needs at least as many
        /// entries as FieldNames. Null values become a single space.
        /// </summary>
        public void Check()
        {
            for (byte n = 0; n < FieldNames.Count; n++)
            {
                if (FieldNames[n].Value == null)
                    FieldNames[n].Value = " ";
                else
                    FieldNames[n].Value = FieldNames[n].Value.Replace(@"\n", "\n").Replace('"', ' ');	// Экранированные переносы, строки заменяем на нормальные переносы

                if (Instructions[n].Value == null)
                    Instructions[n].Value = " ";
                else
                    Instructions[n].Value = Instructions[n].Value.Replace(@"\n", "\n").Replace('"', ' ');
            }
        }

        /// <summary>
        /// A missing or empty entry for lang falls back to UA, and a missing or empty UA entry to
        /// RU. For example, lang "EN" with an empty EN value and UA "x" returns "x".
        /// SingleOrDefault throws when two entries share a language.
        /// </summary>
        public string AccountName(string lang)
        {
            var v = AccountNames.SingleOrDefault(x => x.Language == lang);
            if (v == null || string.IsNullOrEmpty(v.Value))
            {
                v = AccountNames.SingleOrDefault(x => x.Language == "UA");
                if (v == null)
                    v = AccountNames.SingleOrDefault(x => x.Language == "RU");
                else if (string.IsNullOrEmpty(v.Value))
                    v = AccountNames.SingleOrDefault(x => x.Language == "RU");
            }
            return v.Value;
        }
    }
}
