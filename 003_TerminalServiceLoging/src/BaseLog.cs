using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Terminal.Service.Loging
{
    /// <summary>
    /// Writes one log kind to daily files in one folder, one entry per line. Any thread may call
    /// it, and file writes are serialized by a per-instance lock.
    /// </summary>
    public class BaseLog
    {
        #region Static Fields

        /// <summary>
        /// Code page 1251 is single-byte, so the encoded byte count equals the string length used
        /// in Write.
        /// </summary>
        private static readonly Encoding _encoding1251;

        #endregion
        #region Static

        /// <summary>
        /// Raised after each successful file write with the full formatted line, including its
        /// newline. Handlers run while the instance lock is held.
        /// </summary>
        public static event Action<string> OnWritenLog;

        static BaseLog()
        {
#if NET
            // .NET 10 knows code page 1251 only through this provider.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
#endif
            _encoding1251 = Encoding.GetEncoding(1251);
        }

        #endregion
        #region Fields

        private readonly bool _expanded;
        private readonly object _lockObj;
        /// <summary>
        /// Maps each key to a two-slot array holding the last two distinct messages written under
        /// that key.
        /// </summary>
        private readonly Hashtable _multiRepeatingMessageHash;
        //фаил где храняться логи рассказываем ,объявляем какой то путь
        private readonly string _path;
        /// <summary>
        /// Maps each key to the last message written under that key. Repeats of it are skipped
        /// until the text changes or the key is reset.
        /// </summary>
        private readonly Hashtable _repeatingMessageHash;

        #endregion
        #region Constructors
        //это ссылки на нужный репорт куда нам нужно записать будь это PosTerminal или еше какой то другой

        public BaseLog(LogType type)
            : this(LogTypeDirectory.GetFullDirectory(type), false)
        {
        }

        public BaseLog(LogType type, bool expanded)
            : this(LogTypeDirectory.GetFullDirectory(type), expanded)
        {
        }

        /// <summary>
        /// The path may be relative or absolute. The folder is created on the first write, not
        /// here.
        /// </summary>
        public BaseLog(string path, bool expanded)
        {
            _lockObj = new object();  // нужен для тово что бы во время записи терминал не терял данние
            _multiRepeatingMessageHash = new Hashtable();
            _repeatingMessageHash = new Hashtable();
            _path = path;
            _expanded = expanded;
        }

        #endregion
        #region Methods
        
        /// <summary>
        /// Keeps a sliding window of two. With A then B stored, adding C gives {B, C}. Only the
        /// first add leaves slot 1 null.
        /// </summary>
        private void AddMultiRepeatingMessage(string logMessage, object repeatingMessageKey) //logMessage сообщения в лог , можно сохранить 2 сообщения 
        {
            if (_multiRepeatingMessageHash[repeatingMessageKey] == null)
            {
                _multiRepeatingMessageHash[repeatingMessageKey] = new[] { logMessage, null };
            }
            else
            {
                var messages = (string[]) _multiRepeatingMessageHash[repeatingMessageKey];
                if (messages[1] != null)
                {
                    messages[0] = messages[1];
                }
                messages[1] = logMessage;
            }
        }

        /// <summary>
        /// Fatal and Error both map to Error. Info, Payment and Debug all map to Information.
        /// </summary>
        protected static EventLogEntryType GetEventLogEntryTypeByLogDetail(LogDetail logDetail)
        {
            switch (logDetail) // решает к кокой записи нам относиться
            {
                case LogDetail.Fatal:
                case LogDetail.Error:
                    return EventLogEntryType.Error;
                case LogDetail.Warning:
                    return EventLogEntryType.Warning;
                default:
                    return EventLogEntryType.Information;
            }
        }

        /// <summary>
        /// The date comes from the message timestamp, so a message stamped 23:59:59.900 lands in
        /// that day's file even if it is written after midnight.
        /// </summary>
        private string GetFileName(DateTime dateTime) //каждый день формируется новый файл лога
        {
            return Path.Combine(_path, $"{dateTime:yyyyMMdd}.log");
        }

        /// <summary>
        /// Unnamed threads are shown by their managed thread id, so every line still carries a
        /// thread marker.
        /// </summary>
        private static string GetThreadName() //для многопоточных приложений кокойто отдел кода сработал не так как надо то что произошло
        {
            return string.IsNullOrEmpty(Thread.CurrentThread.Name) ? Thread.CurrentThread.ManagedThreadId.ToString() : Thread.CurrentThread.Name;
        }

        /// <summary>
        /// Returns true if the message matches either of the two last messages stored for the key.
        /// A key with nothing stored always returns false.
        /// </summary>
        private bool IsExist(string logMessage, object repeatingMessageKey) 
        {
            if (_multiRepeatingMessageHash[repeatingMessageKey] != null)
            {
                foreach (var message in ((string[])_multiRepeatingMessageHash[repeatingMessageKey]))
                {
                    if (message != null && message == logMessage)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Clears only the single-message history. Keys used by WriteMultiRepeatingMessage are
        /// kept.
        /// </summary>
        public void ResetRepeatingMessage(object repeatingMessageIndex)
        {
            _repeatingMessageHash.Remove(repeatingMessageIndex);
            //удоляе информацию с хаш таблиць
        }

        public void Write(string logMessage, LogDetail logDetail)
        {
            Write(logMessage, logDetail, DateTime.Now);
        }

        /// <summary>
        /// With no format arguments the message is written as-is, so braces in plain text do not
        /// make string.Format throw.
        /// </summary>
        public void Write(LogDetail logDetail, string message, params object[] formatArgs) // эти параметры(logDetail, message, params object[] formatArgs) походят в вайл 
        {
            Write(formatArgs.Length == 0 ? message : string.Format(message, formatArgs), logDetail);// передаем параметры , если при записи мы используем такой вариант , message : string. format(message, formatArgs ) то записуемм в формат; иначе пишем стандартное сообщения
        }

        public void Write(string logMessage, LogDetail logDetail, DateTime dateTime) // запись в лог сообщения, и подробности о работе лога, и нужно времья тоесть будны мы запишуем логои
        {
            // Directory creation, file append and the event all happen under one lock, so lines
            // from concurrent threads never interleave within one instance.
            lock (_lockObj) // lock нужен для блокировки
            {
                // Starts empty so the catch block can test it even when the failure happens before
                // formatting.
                string userMessage = "";
                try
                {
                    if (!Directory.Exists(_path))
                        Directory.CreateDirectory(_path); //метод который создает новий каталог лога, если адрес не найдено
                    var stringBuilder = new StringBuilder(500);

                    // Produces a line like "[14:05:09:7][Info][12] text". Milliseconds are not
                    // padded, so 7 ms shows as 7, not 007.
                    stringBuilder.Append('[').Append(dateTime.ToString("HH:mm:ss")).Append(':')
                        .Append(dateTime.Millisecond).Append("][").Append(logDetail).Append("][").Append(GetThreadName()).Append("] ")
                        .Append(logMessage)
                        .Append(Environment.NewLine);

                    userMessage = stringBuilder.ToString();
                    // The file is opened and closed on every write, and FileShare.Read lets
                    // viewers read the log while it is being written.
                    using (FileStream file_stream = File.Open(GetFileName(dateTime), FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        file_stream.Write(_encoding1251.GetBytes(userMessage), 0, userMessage.Length);
                        file_stream.Flush(); // метод flush - он записывает любые бфуферизированние данние в файл что бы востанавливать лог
                    }

                    OnWritenLog?.Invoke(userMessage);
                }
                catch (Exception ex) //это блок ктч делаем уведомление исключение
                {
                    // Failures whose line mentions thread abort are dropped. Every other failure
                    // goes to the Windows Application event log with the exception text.
                    if (!userMessage.Contains("Thread was being aborted"))
                        WriteToSystemLog(string.Format("Произошла ошибка {0} при выводе сообщения {1} в лог.", ex, userMessage), EventLogEntryType.Error);
                }
            }
        }

        /// <summary>
        /// Skips a message that equals either of the two last ones for the key, so alternating A,
        /// B, A, B is written only twice.
        /// </summary>
        public void WriteMultiRepeatingMessage(string logMessage, LogDetail logDetail, object repeatingMessageKey)
        {
            if (!IsExist(logMessage, repeatingMessageKey))
            {
                // The message is written before it is recorded, so a failed write is still
                // recorded and will be suppressed next time.
                Write(logMessage, logDetail); //если только записовать то переходим переходим по Write
                AddMultiRepeatingMessage(logMessage, repeatingMessageKey); // если подходит только добавить
            }
        }

        public void WriteRepeatingMessage(string logMessage, LogDetail logDetail, object repeatingMessageKey)
        {
            //как мы замечали мы вызвали вретод с тремя параметрами и четвертим используя DateTime.Now что мы картал записовам, потому что мы работаем только с текущим днем логов
            WriteRepeatingMessage(logMessage, logDetail, repeatingMessageKey, DateTime.Now);
        }

        /// <summary>
        /// Writes only when the text differs from the last one stored for the key. The dateTime
        /// argument is not passed on; Write uses the current time.
        /// </summary>
        public void WriteRepeatingMessage(string logMessage, LogDetail logDetail, object repeatingMessageKey, DateTime dateTime)
        {
            if (_repeatingMessageHash[repeatingMessageKey] == null || (string)_repeatingMessageHash[repeatingMessageKey] != logMessage)
            {
                Write(logMessage, logDetail);
                _repeatingMessageHash[repeatingMessageKey] = logMessage;
            }
        }

        /// <summary>
        /// Any failure here is swallowed, so logging errors never propagate to callers.
        /// </summary>
        public void WriteToSystemLog(string logMessage, EventLogEntryType logEntryType)
        {
            try
            {
                // Truncates to 32766 characters to stay within the event log entry size limit.
                if (logMessage.Length > 32766)
                {
                    logMessage = logMessage.Substring(0, 32766);
                }

                EventLog eventLog = new EventLog("Application", ".", "Application");
                eventLog.WriteEntry(logMessage, logEntryType);
                eventLog.Close();
            }
            catch
            {
            }
        }

        #endregion
    }
}
