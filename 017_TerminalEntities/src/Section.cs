/*
 * A catalogue section with an id, a status and localized names. It returns the name for a language
 * and renders itself as an SQL values tuple with its own JSON embedded.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;

namespace Terminal.Entities
{
    public class Section {
        public ushort Id { get; set; }

        public List<Localization> Names { get; set; }

        public ItemStatus Status { get; set; }

        /// <summary>
        /// Returns null when no name exists for the language, and a single space when that name's
        /// value is null.
        /// </summary>
        public string Name(string lang) {
            var Title = Names.FirstOrDefault(x => x.Language == lang);
            if (Title == null) return null;
            return Title.Value == null ? " " : Title.Value;
        }

        /// <summary>
        /// Null name values are first replaced by empty strings on the object itself, so the JSON
        /// stores "" rather than null. Single quotes in the JSON are doubled to fit inside the
        /// quoted literal.
        /// </summary>
        public string ToValue() {
            for (byte j = 0; j < Names.Count; j++) {
                if (Names[j].Value == null) Names[j].Value = "";
                else Names[j].Value = Names[j].Value;
            }
            return String.Format("({0}, {1}, '{2}')", Id, (byte)Status, JsonConvert.SerializeObject(this).Replace("'", "''"));
        }
    }
}
