/*
 * Writes the terminal's reply tags and plain text to logs. The tag dictionary and exception dumps
 * go to the shared Logs.PosTerminal logger, while the Logging overloads append timestamped lines
 * to the file path they are given, opening and closing the file on each call. Callers pass
 * _logPath, which each public operation resets to a per-cheque or per-month file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    public partial class Ingenico_UC180B : IPos
    {

        #region TegResponse

        private void LoggingDictionary(string path, Dictionary<TagResponse, string> directory)
        {
            if (directory == null || directory.Count == 0)
                return;

            StringBuilder builder = new StringBuilder(400);
            foreach (var item in directory)
            {
                // Each tag becomes one line made of key, "=", value, two spaces and the tag
                // description; an empty value is shown as NULL.
                string value = string.IsNullOrEmpty(item.Value) ? "NULL" : item.Value;
                builder.Append(item.Key).Append("=").Append(value)
                    .Append("  ").Append(TagDescription.GetInfoTeg(item.Key))
                    .Append(Environment.NewLine);
            }

            Logs.PosTerminal.Info(builder.ToString());
        }

        private void LogDictionaryException(Dictionary<TagResponse, string> dict, Exception ex)
        {
            // Locks the static _locker shared by all instances, so concurrent exception dumps are
            // written one at a time.
            lock (_locker)
            {
                string error = "Error ";
                foreach (var item in dict)
                {
                    error += string.Format("{0}={1} ", item.Key, item.Value);
                }

                error += ex.ToString();
                Logs.PosTerminal.Warning(error);
            }
        }

        private void Logging(string logPath, string log, bool isPay = false)
        {
            // isPay selects a time-only stamp hh:mm:ss taken from TimeOfDay; otherwise the full
            // date and time use the current culture's "G" format.
            string time = isPay ? (DateTime.Now.TimeOfDay).ToString(@"hh\:mm\:ss") : DateTime.Now.ToString("G");
            // The file is opened in append mode on every call and is created if it is missing; a
            // failing path throws to the caller.
            using (StreamWriter writer = new StreamWriter(logPath, true))
            {
                writer.WriteLine(@"[" + time + @"] " + log);
            }
        }

        private void Logging(string logPath, string log, bool isPay, params object[] parameters)
        {
            string time = isPay ? (DateTime.Now.TimeOfDay).ToString(@"hh\:mm\:ss") : DateTime.Now.ToString("G");
            using (StreamWriter writer = new StreamWriter(logPath, true))
            {
                writer.WriteLine(@"[" + time + @"] " + string.Format(log, parameters));
            }
        }

        private void LoggingList(string logPath, List<string> vs, bool isPay = false)
        {
            try
            {
                if (vs != null && vs.Count > 0)
                {
                    // All lines are joined into one entry so they share a single timestamp. Write
                    // failures are logged as warnings and do not propagate.
                    string param = string.Join(Environment.NewLine, vs);
                    Logging(logPath, param, isPay);
                }
            }
            catch (Exception ex)
            {
                Logs.PosTerminal.Warning(ex.ToString());
            }
        }

        #endregion TegResponse
    }
}
