/*
 * Routes all modem logging through one static BaseLog, created once with module and file log
 * types, so callers choose a detail level by method name instead of passing LogDetail themselves.
 */
namespace Terminal.Providers.Hardware.Modem
{
    #region Using Directives


    using Terminal.Service.Loging;

    #endregion

    internal static class ModemLog
    {
        #region Static Fields

        private static readonly BaseLog log = new BaseLog(LogType.Module | LogType.File);

        #endregion

        #region Public Methods and Operators

        public static void Debug(string format, params object[] args)
        {
            log.Write(LogDetail.Debug, format, args);
        }

        public static void Error(string format, params object[] args)
        {
            log.Write(LogDetail.Error, format, args);
        }

        public static void Fatal(string logMessage)
        {
            // Fatal takes a finished message with no format arguments, and this BaseLog overload
            // takes the text before the detail level, unlike the format-based calls above.
            log.Write(logMessage, LogDetail.Fatal);
        }

        public static void Info(string format, params object[] args)
        {
            log.Write(LogDetail.Info, format, args);
        }

        public static void ResetRepeatingMessage(object repeatingMessageKey)
        {
            log.ResetRepeatingMessage(repeatingMessageKey);
        }

        public static void Warning(string format, params object[] args)
        {
            log.Write(LogDetail.Warning, format, args);
        }

        public static void WriteRepeatingMessage(
            string logMessage, object repeatingMessageIndex, LogDetail logDetail = LogDetail.Debug)
        {
            // Arguments are reordered for BaseLog as text, detail, then key; the key object is
            // passed through unchanged, as ResetRepeatingMessage does with its key.
            log.WriteRepeatingMessage(logMessage, logDetail, repeatingMessageIndex);
        }

        #endregion
    }
}
