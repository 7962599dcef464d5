/*
 * Printer settings in two shapes, a flat stored one and one that nests print options in
 * PrintSettings, plus questionnaire request and response records. MigrateToNewType turns the flat
 * shape into the nested one field by field. Both printer constructors create an empty
 * PrintSettings so its members can be set at once.
 */
using System;

namespace Terminal.Entities {
    public class PrinterSettingsForStorage {
        public String Name { get; set; }
        public String Port { get; set; }
        public Int32 VerticalIndention { get; set; }
        public Int32 IncreasingString { get; set; }
        public Int32 SpeedPort { get; set; }
        public Int32 MaxLengthLine { get; set; }
        public Int32 Encoding { get; set; }
        public Boolean PrintWithoutAllowing { get; set; }
        public PrintSettings PrintSettings { get; set; }

        public PrinterSettingsForStorage() {
            PrintSettings = new PrintSettings();
        }

        public override string ToString() {
            // The nested PrintSettings is left out of this text.
            return string.Format("[PrinterSettingsForStorage: Name={0}, Port={1}, VerticalIndention={2}, IncreasingString={3}, SpeedPort={4}, MaxLengthLine={5}, Encoding={6}, PrintWithoutAllowing={7}]", Name, Port, VerticalIndention, IncreasingString, SpeedPort, MaxLengthLine, Encoding, PrintWithoutAllowing);
        }
    }

    public class PrinterSettings {
        public string Name { get; set; }
        public string Port { get; set; }
        public int SpeedPort { get; set; }
        public PrintSettings PrintSettings { get; set; }

        public PrinterSettings() {
            PrintSettings = new PrintSettings();
        }

        /// <summary>
        /// IncreasingString lands in BlanksCount and MaxLengthLine in MaxLetterInLine; the stored
        /// object's own PrintSettings is not copied, and a null argument throws
        /// NullReferenceException.
        /// </summary>
        public static PrinterSettings MigrateToNewType(PrinterSettingsForStorage settingsForStorage) {
            PrinterSettings newSettings = new PrinterSettings();
            newSettings.Name = settingsForStorage.Name;
            newSettings.Port = settingsForStorage.Port;
            newSettings.SpeedPort = settingsForStorage.SpeedPort;
            newSettings.PrintSettings.VerticalIndention = settingsForStorage.VerticalIndention;
            newSettings.PrintSettings.BlanksCount = settingsForStorage.IncreasingString;
            newSettings.PrintSettings.MaxLetterInLine = settingsForStorage.MaxLengthLine;
            newSettings.PrintSettings.Encoding = settingsForStorage.Encoding;
            newSettings.PrintSettings.PrintWithoutAllowing = settingsForStorage.PrintWithoutAllowing;
            return newSettings;
        }

        public override string ToString() {
            // The nested PrintSettings is formatted through its own ToString.
            return string.Format("[PrinterSettings: Name - {0}, Port - {1}, SpeedPort - {2}, {3}]", Name, Port, SpeedPort, PrintSettings);
        }
    }

    public class QuestionnaireRequest {
        public ulong Id { get; set; }
        public string Question { get; set; }
        public QuestionnaireType Type { get; set; }
    }

    [Serializable]
    public class QuestionnaireResponce {
        public ulong Id { get; set; }
        public byte Value { get; set; }

        /// <summary>
        /// The only constructor, so both the id and the one-byte answer are set at creation.
        /// </summary>
        public QuestionnaireResponce(ulong id, byte value) {
            Id = id;
            Value = value;
        }
    }
}
