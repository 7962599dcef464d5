/*
 * Maps server command types to customer-facing lock-screen texts. IsExistDisplayMessage tells
 * whether a type has a text, and GetDisplayMessage returns that text or an empty string for any
 * other type. Update and SetupPatch share the same text.
 */
using System.Collections.Generic;

namespace Terminal.Providers.Network
{
    /// <summary>
    /// Тексты для покупателя на экране блокировки, пока выполняется команда сервера.
    /// Команды без текста показывают только служебное описание.
    /// </summary>
    public static class DisplayMessages
    {
        /// <summary>
        /// Texts are returned exactly as stored, including the leading tilde and the \n line break.
        /// Types missing from this table have no text, so callers checking IsExistDisplayMessage
        /// fall back to other output.
        /// </summary>
        private static readonly Dictionary<CommandType, string> Messages = new Dictionary<CommandType, string>
        {
            { CommandType.Reboot, "~ТЕРМІНАЛ ПЕРЕЗАВАНТАЖУЄТЬСЯ\nЗАЧЕКАЙТЕ, БУДЬ ЛАСКА" },
            { CommandType.Restart, "~ТЕРМІНАЛ ПЕРЕЗАПУСКАЄТЬСЯ\nЗАЧЕКАЙТЕ, БУДЬ ЛАСКА" },
            { CommandType.LoadOperators, "~ОНОВЛЕННЯ СПИСКУ ПОСЛУГ\nЗАЧЕКАЙТЕ, БУДЬ ЛАСКА" },
            { CommandType.LoadCommission, "~ОНОВЛЕННЯ КОМІСІЙ\nЗАЧЕКАЙТЕ, БУДЬ ЛАСКА" },
            { CommandType.Update, "~ОНОВЛЕННЯ ПРОГРАМНОГО ЗАБЕЗПЕЧЕННЯ\nЗАЧЕКАЙТЕ, БУДЬ ЛАСКА" },
            { CommandType.SetupPatch, "~ОНОВЛЕННЯ ПРОГРАМНОГО ЗАБЕЗПЕЧЕННЯ\nЗАЧЕКАЙТЕ, БУДЬ ЛАСКА" },
            { CommandType.LoadSettings, "~ОНОВЛЕННЯ НАЛАШТУВАНЬ\nЗАЧЕКАЙТЕ, БУДЬ ЛАСКА" },
        };

        public static bool IsExistDisplayMessage(CommandType type)
        {
            return Messages.ContainsKey(type);
        }

        public static string GetDisplayMessage(CommandType type)
        {
            string message;
            return Messages.TryGetValue(type, out message) ? message : string.Empty;
        }
    }
}
