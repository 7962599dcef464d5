/*
 * Describes a payable item: localized names, button overrides, per-language description texts,
 * image or animation, amount limits, allowed card and token prefixes, and the input fields a
 * customer fills in. Name and Description look texts up by language code. ToValue normalizes the
 * names and input fields in place and then builds a parameter tuple string, and ToString gives
 * compact JSON.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System;

namespace Terminal.Entities
{
    [Serializable]
    public class Item
    {
        public int Id { get; set; }
        public byte ChequesCount { get; set; }
        public List<Localization> Names { get; set; }
        public ButtonOverride[] Buttons { get; set; }
        public Dictionary<string, ParamText[]> Descriptions { get; set; }   //Для внутреннего вывода картинки
        public string Image { get; set; }       //Картинка или видео
        public LogoAnimation ImageGroup { get; set; }     //Массив картинок для анимации
        /// <summary>
        /// An animation needs more than one image; a group with only one image counts as none.
        /// </summary>
        public bool ExistLogoAnimation { get => ImageGroup != null && ImageGroup.Images != null && ImageGroup.Images.Length > 1; }
        public short[] Types { get; set; }
        public decimal MinAmount { get; set; }
        public decimal MaxAmount { get; set; }
        public bool IsAlwaysInBasket { get; set; }
        public string InstructionCheque { get; set; }
        public string[] CardsBins { get; set; }         // У номера карты первые 6 цифр сравниваем с этим масивом - если что то есть - значит платеж можно делать только с такой карты
        public string[] TokensBins { get; set; }        // У ключа первые 6 цифр сравниваем с этим масивом - если что то есть - значит платеж можно делать только с такого ключа
        public ushort OperatorId { get; set; }
        public ushort ServiceId { get; set; }      // Нужно только для ДРФО чтобы из понимать по ним
        public ItemStatus Status { get; set; }
        public bool IsChequeRequired { get; set; }
        public int PrintCheque { get; set; }
        public byte Pos { get; set; }
        public byte MasterPass { get; set; }
        public byte EMoney { get; set; }
        public byte Mcc { get; set; }               //Определяет оплачен ли был товар/услуга бюджетными или небюджетными деньгами 
        public IEnumerable<InputField> InputFields { get; set; }
        public byte Diia { get; set; }
        public byte Timeout { get; set; }
        public byte AskPaymentMethod { get; set; }

        /// <summary>
        /// Defaults: one cheque, PrintCheque set to 1 and a Timeout of 20; other numbers start at
        /// zero.
        /// </summary>
        public Item()
        {
            ChequesCount = 1;
            PrintCheque = 1;
            Timeout = 20;
        }

        /// <summary>
        /// Returns null when no name has this language, and an empty string when its Value is null.
        /// </summary>
        public string Name(string lang = "UA")
        {
            var v = Names.FirstOrDefault(x => x.Language == lang);
            if (v == null)
                return null;
            return v.Value == null ? "" : v.Value;
        }

        /// <summary>
        /// Returns null for a missing, null or empty entry, so callers never get an empty array.
        /// </summary>
        public ParamText[] Description(string lang)
        {
            if (Descriptions == null || !Descriptions.ContainsKey(lang) || Descriptions[lang] == null || Descriptions[lang].Length == 0)
                return null;

            return Descriptions[lang];
        }

        public string ToValue(int n)
        {
            for (byte x = 0; x < Names.Count; x++)
            {
                if (Names[x].Value == null)
                    Names[x].Value = "";
            }

            foreach (var item in InputFields ?? Enumerable.Empty<InputField>())
            {
                item.Check();
            }

            return string.Format("({0}, {1}, {2}, {3}, {4})", Id, OperatorId, ServiceId, (byte)Status, "@param" + n);
        }

        /// <summary>
        /// Compact single-line JSON that omits properties whose value is null.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, new JsonSerializerSettings
            {
                Formatting = Formatting.None,
                NullValueHandling = NullValueHandling.Ignore
            });
        }

        public class ButtonOverride
        {
            public string Type { get; set; }
            public List<Localization> ButtonNames { get; set; }

            /// <summary>
            /// XORs the hashes of every button name, so order does not matter and two equal names
            /// cancel each other out.
            /// </summary>
            public override int GetHashCode()
            {
                int x = 0;
                for (byte i = 0; i < ButtonNames.Count; i++)
                {
                    x ^= ButtonNames[i].Value.GetHashCode();
                }
                return x;
            }
        }
    }
}
