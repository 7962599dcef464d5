/*
 * A payment operator with an image or animation, section id, status and localized names. Name
 * looks a name up by language code, and ToValue fills null names and builds a parameter tuple
 * string.
 */
using System.Collections.Generic;
using System.Linq;

namespace Terminal.Entities
{
    [System.Serializable]
    public class Operator
    {
        public int Id { get; set; }
        public string Image { get; set; }       //Картинка или видео
        public LogoAnimation ImageGroup { get; set; }     //Массив картинок для анимации
        public bool ExistLogoAnimation { get => ImageGroup != null && ImageGroup.Images != null && ImageGroup.Images.Length > 1; }
        public ushort SectionId { get; set; }
        public ItemStatus Status { get; set; }
        public List<Localization> Names { get; set; }

        /// <summary>
        /// Returns null when no name has this language, and a single space when its Value is null.
        /// </summary>
        public string Name(string lang)
        {
            var v = Names.FirstOrDefault(x => x.Language == lang);
            if (v == null)
                return null;
            return v.Value == null ? " " : v.Value;
        }

        public string ToValue(int n)
        {
            for (byte x = 0; x < Names.Count; x++)
            {
				if (Names[x].Value == null)
					Names[x].Value = "";
            }
            return string.Format("({0}, {1}, {2}, {3})", Id, SectionId, (byte)Status, "@param" + n);
        }
    }
}
