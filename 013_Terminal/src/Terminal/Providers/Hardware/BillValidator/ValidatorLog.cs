/*
 * Static logging facade for validator code. Every method forwards to one shared BaseLog created
 * for LogType.BillValidator and fixes the LogDetail level named in the method. The plain methods
 * take a format string and arguments. The Repeating variants pass a key object with the message
 * instead, and ResetRepeatingMessage hands such a key to the log's reset.
 */
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.BillValidator
{
    public class ValidatorLog
    {
        /// <summary>
        /// Created once, when the class is first used, and shared by every call.
        /// </summary>
        private static readonly BaseLog log = new BaseLog(LogType.BillValidator);

        public static void Debug(string message, params object[] args)
        {
            log.Write(LogDetail.Debug, message, args);
        }

        public static void Error(string message, params object[] args)
        {
            log.Write(LogDetail.Error, message, args);
        }

        public static void Fatal(string message, params object[] args)
        {
            log.Write(LogDetail.Fatal, message, args);
        }

        public static void Info(string message, params object[] formatArgs)
        {
            log.Write(LogDetail.Info, message, formatArgs);
        }

        public static void Payment(string message, params object[] args)
        {
            log.Write(LogDetail.Payment, message, args);
        }

        /// <summary>
        /// Takes the same kind of key object that the Repeating methods are given.
        /// </summary>
        public static void ResetRepeatingMessage(object repeatingMessageKey)
        {
            log.ResetRepeatingMessage(repeatingMessageKey);
        }

        public static void Warning(string message, params object[] args)
        {
            log.Write(LogDetail.Warning, message, args);
        }

        /// <summary>
        /// This is the only method here that uses WriteMultiRepeatingMessage rather than
        /// WriteRepeatingMessage.
        /// </summary>
        public static void WriteMultiRepeatingDebug(string logMessage, object repeatingMessageIndex)
        {
            log.WriteMultiRepeatingMessage(logMessage, LogDetail.Debug, repeatingMessageIndex);
        }

        public static void WriteRepeatingDebug(string logMessage, object repeatingMessageIndex)
        {
            log.WriteRepeatingMessage(logMessage, LogDetail.Debug, repeatingMessageIndex);
        }

        public static void WriteRepeatingError(string logMessage, object repeatingMessageIndex)
        {
            log.WriteRepeatingMessage(logMessage, LogDetail.Error, repeatingMessageIndex);
        }

        public static void WriteRepeatingInfo(string logMessage, object repeatingMessageIndex)
        {
            log.WriteRepeatingMessage(logMessage, LogDetail.Info, repeatingMessageIndex);
        }

        public static void WriteRepeatingPayment(string logMessage, object repeatingMessageIndex)
        {
            log.WriteRepeatingMessage(logMessage, LogDetail.Payment, repeatingMessageIndex);
        }
    }
}
