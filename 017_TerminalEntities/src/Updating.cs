/*
 * Small transfer types for software updates and server replies: update progress, uploaded packets,
 * required and available versions with checksum and length, a typed response value, and a
 * catalogue service entry. Service alone has behaviour. It looks up a localized name, tells
 * whether its logo is animated, and renders a values tuple that ends in a numbered parameter name.
 */
using System;
using System.Linq;

namespace Terminal.Entities
{
    /// <summary> Класс для передачи данных на обновление </summary>
    public class Updating
    {
        public string Version { get; set; }
        public int StreamPosition { get; set; }
        public int Quantity { get; set; }
    }

    /// <summary> Класс для передачи данных на обновление </summary>
    public class Upload
    {
        public byte[] Packet { get; set; }
        public uint Point { get; set; }
        public string Date { get; set; }
        public uint CommandId { get; set; }
    }

    public class NeccessaryVersion {
        public string VersionSoft { get; set; }
        public bool Beta { get; set; }
    }

    public class Response {
        public ResponseType Type { get; set; }

        /// <summary>
        /// Может быть Point, PaymentSystemsList, ProvidersList, Point.UpdateNeccessary, RecipientList
        /// </summary>
        public object Value { get; set; }
    }

    public class Version
    {
        public string VersionSoft { get; set; }
        public int Length { get; set; }
        public string MD5 { get; set; }
    }

    [Serializable]
    public class Service
    {
        public int Id { get; set; }

        public string Image { get; set; }

        public ushort ServiceTypeId { get; set; }

        public ushort ParentServiceId { get; set; }

        public ushort OperatorId { get; set; }

        /// <summary>
        /// Код текущего статуса
        /// </summary>
        public ItemStatus Status { get; set; }

        public ushort SectionId { get; set; }

        public System.Collections.Generic.List<Localization> Names { get; set; }

        public LogoAnimation ImageGroup { get; set; }

        /// <summary>
        /// True only when ImageGroup and its Images exist and hold at least two frames, so a single
        /// image does not count as an animation.
        /// </summary>
        public bool ExistLogoAnimation {
            get {
                return ImageGroup != null && ImageGroup.Images != null && ImageGroup.Images.Length > 1;
            }
        }

        /// <summary>
        /// Works the same way as Section.Name: null for an unknown language, and a single space
        /// when the value is null.
        /// </summary>
        public string Name(string lang) {
            var title = Names.FirstOrDefault(x => x.Language == lang);
            if (title == null) return null;
            return title.Value == null ? " " : title.Value;
        }

        public string ToValue(int n) {
            for (byte j = 0; j < Names.Count; j++) {
                if (Names[j].Value == null) Names[j].Value = "";
            }
            return String.Format("({0}, {1}, {2}, {3}, {4})", Id, SectionId, OperatorId, (byte)Status, "@param" + n);
        }
    }
}
