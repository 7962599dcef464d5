/*
 * Defines the log levels and log kinds, maps each kind to a subfolder under Logs next to the
 * running assembly, and exposes StandardLog instances for most kinds through the static Logs
 * class. Logs builds its instances once in its static constructor. Each StandardLog owns a BaseLog
 * for its kind's folder. Plain calls are forwarded to that BaseLog's Write, and most Repeating
 * calls go to its per-key deduplication. LogsUtils trims a stack trace text at the first framework
 * frame.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace Terminal.Service.Loging
{
    /// <summary>
    /// Numeric values do not follow the declaration order: Payment is 4, between Warning 3 and Info
    /// 5. BaseLog writes the member name, not the number, into each line.
    /// </summary>
    [Serializable]
    public enum LogDetail
    {
        Fatal = 1,
        Error = 2,
        Warning = 3,
        Info = 5,
        Payment = 4,
        Debug = 6
    }

    /// <summary>
    /// Members without an explicit value count up from the one before. Undefined 1 runs through
    /// Modem 18, then Application restarts at 20 and Coffee ends at 30, which leaves 31 free for
    /// Cleaner.
    /// </summary>
    [Serializable]
    public enum LogType
    {
        Undefined = 1,
        Usual,
        ValidatorPort,
        Updater,
        Watchdog,
        Rescuer,
        SystemLogApplication,
        SystemLogSecurity,
        Printer,
        Debug,
        CardReaders,
        BarCodeScanners,
        CardDispensers,
        Washing,
        Batches,
        SimCardSale,
        RFIDReaders,
        Modem,
        Application = 20,
        Payments,
        DBLogs,
        AMQ,
        Networking,
        AppError,
        BillingError,
        PosTerminal,
        CoinAcceptor,
        Game,
        Coffee,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        BillValidator = ValidatorPort,
        Cleaner = 31,
        Module = 32,
        File = 64,
    }

    public class LogTypeDirectory
    {
        /// <summary>
        /// This is a relative prefix; GetFullDirectory joins it onto the assembly folder.
        /// </summary>
        protected const string SubLogPath = "Logs/";  //обозначаем куда сохраняться логи , строка пусти куда сохранять логи

        /// <summary>
        /// Kinds with no case here (Application, Cleaner, Module and File) leave s empty and
        /// resolve to the Logs/ root itself. BillValidator has the same value as ValidatorPort, so
        /// it lands in BillValidator/.
        /// </summary>
        protected static string GetDirectory(LogType type)
        {
            string s = string.Empty;
            switch (type)
            {
                case LogType.Undefined:
                    s = "Undefine/";  
                    break;
                case LogType.Payments:
                    s = "Payments/";
                    break;
                case LogType.DBLogs:
                    s = "DBLogs/";
                    break;
                case LogType.AMQ:
                    s = "AMQ/";
                    break;
                case LogType.Networking:
                    s = "Networking/";
                    break;
                case LogType.AppError:
                    s = "Error/";
                    break;
                case LogType.BillingError:
                    s = "BillingError/";
                    break;
                case LogType.Usual:
                    s = "Application/";
                    break;
                case LogType.ValidatorPort:
                   s = "BillValidator/";
                    break;
                case LogType.Rescuer:
                    s = "Rescuer/";
                    break;
                // Both system log kinds share one folder, and so they share one daily file per
                // date.
                case LogType.SystemLogApplication:
                case LogType.SystemLogSecurity:
                    s = "SystemLog/";
                    break;
                case LogType.Printer:
                    s = "Printer/";
                    break;
                case LogType.Debug:
                    s = "Debug/";
                    break;
                case LogType.CardReaders:
                    s = "CardReaders/";
                    break;
                case LogType.BarCodeScanners:
                    s = "BarCodeScanners/";
                    break;
                case LogType.CardDispensers:
                    s = "CardDispensers/";
                    break;
                case LogType.Watchdog:
                    s = "Watchdog/";
                    break;
                case LogType.Washing:
                    s = "Washing/";
                    break;
                case LogType.Batches:
                    s = "Batches/";
                    break;
                case LogType.Updater:
                    s = "Updater/";
                    break;
                case LogType.SimCardSale:
                    s = "SimCardSale/";
                    break;
                // The folder name is RFIDReader/, without the plural s of the member name.
                case LogType.RFIDReaders:
                    s = "RFIDReader/";
                    break;
                case LogType.Modem:
                    s = "Modem/";
                    break;
                case LogType.PosTerminal:
                    s = "PosTerminal/";
                    break;
                case LogType.CoinAcceptor:
                    s = "CoinAcceptor/";
                    break;
                case LogType.Game:
                    s = "Game/";
                    break;
                case LogType.Coffee:
                    s = "Coffee/";
                    break;
            }

            return SubLogPath + s;
        }

        /// <summary>
        /// The path is anchored on the folder of the assembly that contains this class rather than
        /// on the current directory, so it does not depend on where the process was started. For
        /// Payments it gives that folder joined with Logs/Payments/.
        /// </summary>
        public static string GetFullDirectory(LogType type)
        {
            //это функция выдаст нам адрес куда записывать лог
            return Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), GetDirectory(type));
        }
    }

    /// <summary>
    /// This is the contract the Logs properties expose. Each level has a plain method and a
    /// Repeating method that takes a deduplication key first.
    /// </summary>
    public abstract class LogBase
    {
        public abstract void Debug(string message, params object[] formatArgs);

        public abstract void DebugRepeating(object repeatingMessageIndex, string message, params object[] formatArgs);

        public abstract void Error(string message, params object[] formatArgs);

        public abstract void ErrorRepeating(object repeatingMessageIndex, string message, params object[] formatArgs);

        public abstract void Expanded(string message, params object[] formatArgs);

        public abstract void Fatal(string message, params object[] formatArgs);

        public abstract void FatalRepeating(object repeatingMessageIndex, string message, params object[] formatArgs);

        public abstract void Info(string message, params object[] formatArgs);

        public abstract void InfoRepeating(object repeatingMessageIndex, string message, params object[] formatArgs);

        public abstract void Payment(string message, params object[] formatArgs);

        public abstract void PaymentRepeating(object repeatingMessageIndex, string message, params object[] formatArgs);

        public abstract void ResetRepeatingMessage(object repeatingMessageKey);

        public abstract void Warning(string message, params object[] formatArgs);

        public abstract void WarningRepeating(object repeatingMessageIndex, string message, params object[] formatArgs);
    }

    public class StandardLog : LogBase
    {
        /// <summary>
        /// The field is static, so every StandardLog shares it. While it is false, its initial
        /// value, Expanded writes nothing and the Repeating methods go through per-key
        /// deduplication.
        /// </summary>
        private static bool _expandedLog = false;

        /// <summary>
        /// This static lock is used only by DebugRepeating. It serializes that method across all
        /// instances but not against BaseLog writes, which use BaseLog's own per-instance lock.
        /// </summary>
        private static object _locking = new object();
        private readonly BaseLog _log;

        internal StandardLog(LogType logType)
        {
            _log = new BaseLog(logType, true);
        }

        public override void Debug(string message, params object[] formatArgs)
        {
            _log.Write(LogDetail.Debug, message, formatArgs);
        }

        /// <summary>
        /// Bypasses _log and ignores the key. Appends the formatted text, with no timestamp, level
        /// or line break, to BillValidator.log, which is resolved against the current directory.
        /// Any failure, including a format error, is swallowed. The byte count equals msg.Length
        /// because code page 1251 is single-byte.
        /// </summary>
        public override void DebugRepeating(object repeatingMessageIndex, string message, params object[] formatArgs)
        {
            lock (_locking)
            {
                try
                {
                    var msg = String.Format(message, formatArgs);

                    using (var fileStream = File.Open("BillValidator.log", FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        fileStream.Write(Encoding.GetEncoding(1251).GetBytes(msg), 0, msg.Length);
                        fileStream.Flush();
                    }
                }
                catch (Exception)
                {
                }
            }
        }

        public override void Error(string message, params object[] formatArgs)
        {
            _log.Write(LogDetail.Error, message, formatArgs);
        }

        /// <summary>
        /// Formats even when formatArgs is empty, so, unlike in Error, literal braces in message
        /// must be doubled, and a FormatException reaches the caller. The key is compared against
        /// the fully formatted text, so a changed argument counts as a new message.
        /// </summary>
        public override void ErrorRepeating(object repeatingMessageIndex, string message, params object[] formatArgs)
        {
            if (_expandedLog)
            {
                Error(message, formatArgs);
            }
            else
            {
                _log.WriteRepeatingMessage(string.Format(message, formatArgs), LogDetail.Error, repeatingMessageIndex);
            }
        }

        /// <summary>
        /// Writes at Debug level only while _expandedLog is true.
        /// </summary>
        public override void Expanded(string message, params object[] formatArgs)
        {
            if (_expandedLog) Debug(message, formatArgs);
        }

        public override void Fatal(string message, params object[] formatArgs)
        {
            _log.Write(LogDetail.Fatal, message, formatArgs);
        }

        public override void FatalRepeating(object repeatingMessageIndex, string message, params object[] formatArgs)
        {
            if (_expandedLog)
            {
                Fatal(message, formatArgs);
            }
            else
            {
                _log.WriteRepeatingMessage(string.Format(message, formatArgs), LogDetail.Fatal, repeatingMessageIndex);
            }
        }

        public override void Info(string message, params object[] formatArgs)
        {
            _log.Write(LogDetail.Info, message, formatArgs);
        }

        public override void InfoRepeating(object repeatingMessageIndex, string message, params object[] formatArgs)
        {
            if (_expandedLog)
            {
                Info(message, formatArgs);
            }
            else
            {
                _log.WriteRepeatingMessage(string.Format(message, formatArgs), LogDetail.Info, repeatingMessageIndex);
            }
        }

        public override void Payment(string message, params object[] formatArgs)
        {
            _log.Write(LogDetail.Payment, message, formatArgs);
        }

        /// <summary>
        /// Follows the same pattern as ErrorRepeating, at Payment level. Keys are tracked per
        /// instance, so the same key used through another Logs property is independent.
        /// </summary>
        public override void PaymentRepeating(object repeatingMessageIndex, string message, params object[] formatArgs)
        {
            if (_expandedLog)
            {
                Payment(message, formatArgs);
            }
            else
            {
                _log.WriteRepeatingMessage(string.Format(message, formatArgs), LogDetail.Payment, repeatingMessageIndex);
            }
        }

        //чистим хаш  таблицу
        public override void ResetRepeatingMessage(object repeatingMessageKey)
        {
            // Clears only the single-message history used by the Repeating methods, so the next
            // message under this key is written even if it is unchanged.
            _log.ResetRepeatingMessage(repeatingMessageKey);
        }

        public override void Warning(string message, params object[] formatArgs)
        {
            _log.Write(LogDetail.Warning, message, formatArgs);
        }

        public override void WarningRepeating(object repeatingMessageIndex, string message, params object[] formatArgs)
        {
            if (_expandedLog)
            {
                Warning(message, formatArgs);
            }
            else
            {
                _log.WriteRepeatingMessage(string.Format(message, formatArgs), LogDetail.Warning, repeatingMessageIndex);
            }
        }
    }

    /// <summary>
    /// The properties are typed LogBase and set only in the static constructor, so callers share
    /// one instance per kind for the life of the process. Kinds such as Undefined, Batches and
    /// SimCardSale have no property.
    /// </summary>
    public static class Logs
    {
        /// <summary>
        /// Creates every log instance once, on first access to Logs. Void is not set here and stays
        /// null.
        /// </summary>
        static Logs()
        {
            Main = new StandardLog(LogType.Usual);
            BillValidator = new StandardLog(LogType.ValidatorPort);
            Printer = new StandardLog(LogType.Printer);
            CardReader = new StandardLog(LogType.CardReaders);
            RfidReader = new StandardLog(LogType.RFIDReaders);
            Washing = new StandardLog(LogType.Washing);
            BarcodeScanner = new StandardLog(LogType.BarCodeScanners);
            CardDispenser = new StandardLog(LogType.CardDispensers);
            Watchdog = new StandardLog(LogType.Watchdog);
            Rescuer = new StandardLog(LogType.Rescuer);
            Debug = new StandardLog(LogType.Debug);
            Modem = new StandardLog(LogType.Modem);
            Updater = new StandardLog(LogType.Updater);
            Payments = new StandardLog(LogType.Payments);
            DataBase = new StandardLog(LogType.DBLogs);
            AMQ = new StandardLog(LogType.AMQ);
            Networking = new StandardLog(LogType.Networking);
            AppError = new StandardLog(LogType.AppError);
            BillingError = new StandardLog(LogType.BillingError);
            PosTerminal = new StandardLog(LogType.PosTerminal);
            CoinAcceptor = new StandardLog(LogType.CoinAcceptor);
            Game = new StandardLog(LogType.Game);
            Coffee = new StandardLog(LogType.Coffee);
        }

        public static LogBase BarcodeScanner { get; private set; }

        public static LogBase BillValidator { get; private set; }

        public static LogBase CardDispenser { get; private set; }

        public static LogBase CardReader { get; private set; }

        public static LogBase Main { get; private set; }
        public static LogBase PosTerminal { get; private set; }

        public static LogBase Payments { get; private set; }

        public static LogBase Printer { get; private set; }

        public static LogBase RfidReader { get; private set; }

        public static LogBase Washing { get; private set; }

        /// <summary>
        /// Any call through this property throws NullReferenceException.
        /// </summary>
        public static LogBase Void { get; private set; }

        public static LogBase Debug { get; private set; }

        public static LogBase Watchdog { get; private set; }

        public static LogBase Rescuer { get; private set; }

        public static LogBase Modem { get; private set; }

        public static LogBase Updater { get; private set; }

        public static LogBase DataBase { get; private set; }

        public static LogBase AMQ { get; private set; }

        public static LogBase Networking { get; private set; }

        public static LogBase AppError { get; private set; }

        public static LogBase BillingError { get; private set; }

        public static LogBase CoinAcceptor { get; private set; }

        public static LogBase Game { get; private set; }

        public static LogBase Coffee { get; private set; }
    }

    public static class LogsUtils
    {
        /// <summary>
        /// Expects text whose first line is a message and whose later lines are frames, as
        /// Exception.ToString gives. Drops everything before the first line break, then cuts at the
        /// earliest framework frame.
        /// </summary>
        public static string CleanStackTrace(string source)
        {
            string[] excludeFromStackTrace = new[] { "at System.", "at Microsoft." };

            // The kept text begins with the line break itself. A source with no line break makes
            // IndexOf return -1, and Substring then throws ArgumentOutOfRangeException.
            string trace = source.Substring(source.IndexOf(Environment.NewLine, StringComparison.Ordinal));

            var matches = new int[excludeFromStackTrace.Length];

            for (var i = 0; i < excludeFromStackTrace.Length; i++)
            {
                matches[i] = trace.IndexOf(excludeFromStackTrace[i], StringComparison.Ordinal);
            }

            // Array.Find returns 0 when neither prefix occurs, which the later test treats as no
            // cut. Otherwise it seeds match with the first positive index, and the loop lowers it
            // to the smallest; for example, matches {120, 60} gives 120, then 60.
            var match = Array.Find(matches, matching => matching > 0);

            foreach (var item in matches)
            {
                if (item > 0 && item < match)
                {
                    match = item;
                }
            }

            // Keeps all text before the first framework frame, including that frame's indentation;
            // application frames that come after it are dropped too. Index 0 cannot occur, because
            // trace starts with the line break.
            if (match > 0)
                trace = trace.Substring(0, match);

            return trace;
        }
    }
}
