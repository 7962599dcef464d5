/*
 * Reads one day's log file of the requested type and sends it to the server as compressed log
 * data. For a plain .log file it can first cut the text down to lines whose timestamps fall in the
 * time-of-day window set by "from" and "to". ParseParams must run first, because it fills the
 * folder, date, window and whole-file flag that Execute and NeedAppendString read.
 * NeedAppendString carries _isBegin from call to call, so it must see the lines in file order. An
 * .lzma archive is used only when no .log exists, and it is sent without time filtering.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Providers.Processing.Galmevo;

namespace Terminal.Providers.Network
{
    [Serializable]
    public class UploadLogsCommand : ICommand
    {
        private string _folder; // папка, в которой распологаються логи
        private TimeSpan _from;
        private TimeSpan _to;
        private DateTime _dateTime; // дата, которая отображается в имени файла
        /// <summary>
        /// Set by the first line inside the window and never cleared in this class. Later lines are
        /// kept until a timestamp falls outside the window.
        /// </summary>
        private bool _isBegin = false;
        /// <summary>
        /// True when both window bounds are midnight to the minute; the .log text is then sent
        /// unfiltered.
        /// </summary>
        private bool _selectWholeFile = false;
        
        public uint  CommandId { get; set; }
        public CommandState State { get; set; }
        public bool NeedLockScreen { get; }
        public byte CommandType => (byte)Providers.Network.CommandType.UploadLogs;
        public Dictionary<string, string> Params { get; set; }

        public void Execute()
        {
            bool exist = false;
            if(ParseParams())
            {
                if (!Directory.Exists(ApplicationConfig.Instance.WorkDir + "/Logs/" + _folder))
                {
                    State = CommandState.Error;
                    RuntimeMessage = "Нема логів такого типу";
                }
                else
                {
                    string logPath = ApplicationConfig.Instance.WorkDir + "/Logs/" + _folder;
                    // The day of "from" picks the file: WorkDir/Logs/<type>/ followed by the
                    // yyyyMMdd name with .log or .lzma.
                    string name = _dateTime.ToString("yyyyMMdd");
                    string file = "";
                    byte[] buffer = null;
                    int bites = 0;
                    if (!File.Exists(logPath + "/" + name + ".log"))
                    {
                        if (!File.Exists(logPath + "/" + name + ".lzma"))
                        {
                            Logs.AMQ.Error("Нет файла логов за {0}",_dateTime.ToString("yyyyMMdd"));
                            RuntimeMessage = "Нема логів за вказаними типом чи датою";
                            // A missing file for the date ends as DoneSuccessful with an
                            // explanatory message, not as an error.
                            State = CommandState.DoneSuccessful;
                            return;
                        }
                        var info = new FileInfo(logPath + "/" + name + ".lzma");
                        
                        Logs.AMQ.Debug("Размер лога {0} байт", info.Length);
                        
                        // On a Radius connection, files over 10,000,000 bytes are refused. For
                        // example, a 15,000,000-byte file is reported as about 14.3 Mb.
                        if (info.Length > 10000000 && ApplicationConfig.Instance.NetworkSettings.Type ==
                                    NetworkInterface.Radius)
                        {
                            RuntimeMessage = $"Розмір лога {info.Length / 1024f / 1024f} Mb. Спрорбуйте завантажити лог через команду <завантажити файл>";
                            State = CommandState.Error;
                            return;
                        }
                        using (Stream stream = new FileStream(logPath + "/" + name + ".lzma", FileMode.Open))
                        {
                            buffer = new byte[stream.Length];
                            bites = stream.Read(buffer, 0, (int)stream.Length);
                            stream.Dispose();
                        }
                        // Ten bytes or fewer counts as no content, so exist stays false and the
                        // command fails with the empty-interval error. A larger archive is
                        // decompressed whole and no window is applied.
                        if (bites > 10)
                        {
                            exist = true;
                            
                            var d = Helper.DecompressFromTarLzma(buffer);
                            file = Encoding.GetEncoding(1251).GetString(d);
                        }
                    }
                    else
                    {
                        var info = new FileInfo(logPath + "/" + name + ".log");
                        if (info.Length > 10000000 && ApplicationConfig.Instance.NetworkSettings.Type ==
                        NetworkInterface.Radius)
                        {
                            RuntimeMessage = $"Розмір лога {info.Length / 1024f / 1024f} Mb. Спрорбуйте завантажити лог через команду <завантажити файл>";
                            State = CommandState.Error;
                            return;
                        }
                        try
                        {
                            file = File.ReadAllText($"{logPath}/{name}.log", Encoding.GetEncoding(1251));
                            bool end = false;
                            StringBuilder str = new StringBuilder(100000);
                            if(!_selectWholeFile)
                            {
                                foreach (var s in file.Split(new[] { '\n' }))
                                {
                                    var order = NeedAppendString(s);
                                    // 0 skips the line, 1 keeps it, and 2 means the window has
                                    // been passed, which ends the scan early.
                                    switch (order)
                                    {
                                        case 0: break;
                                        case 1:
                                            {
                                                exist = true;
                                                str.Append(s + "\n"); break;
                                            }
                                        case 2:
                                            {
                                                Logs.AMQ.Debug("Закончили сбор логов. {0}", str.Length);
                                                end = true; break;
                                            }
                                    }
                                    if (end) break;
                                }
                                Logs.AMQ.Debug("StringBuilder size - {0}", str.Length);
                                // When no lines are kept, the result is DoneSuccessful with the
                                // no-logs message. An empty whole file or archive ends in the
                                // error branch instead.
                                if (str.Length > 0) file = str.ToString(); else { State = CommandState.DoneSuccessful; RuntimeMessage = "Нема логів за вказаними типом чи датою"; return; }
                            }
                            else { if(file.Length > 0) exist = true; }
                        }
                        catch (FileNotFoundException)
                        {
                            Logs.AMQ.Error("Нет файла логов за {0}",_dateTime.ToString("yyyyMMdd"));
                            RuntimeMessage = "Нема логів за вказаними типом чи датою";
                            State = CommandState.DoneSuccessful;
                            return;
                        }
                    }
                    if (exist)
                    {
                        var upload = new Upload()
                        {
                            Packet = Helper.CompressToLzma(Encoding.GetEncoding(1251).GetBytes(file)),
                            Point = ApplicationConfig.Instance.Point.Id,
                            Date = _dateTime.ToString("yyyy-MM-dd"),
                            CommandId = CommandId
                        };

                        var postData = JsonConvert.SerializeObject(upload);

                        try
                        {
                            var response = ServiceServer.Instance.SendDataToServer(postData, UploadDataType.Logs);
                            // Any response other than Successfully becomes an error carrying the
                            // server's value text.
                            if (response.Type == ResponseType.Successfully) State = CommandState.DoneSuccessful;
                            else { State = CommandState.Error; RuntimeMessage = response.Value?.ToString(); }
                        }
                        catch (Exception e)
                        {
                            State = CommandState.Error;
                            RuntimeMessage = e.Message;
                        }
                    }
                    else
                    {
                        State = CommandState.Error;
                        RuntimeMessage = "Немає логів за вказаний проміжок часу";
                    }
                }
            }
            else
            {
                RuntimeMessage = "Неможливо розпарсити параметри";
                State = CommandState.Error;
            }
        }

        public TimeSpan Timeout => TimeSpan.FromSeconds(300);
        public string RuntimeMessage { get; set; }
        public int Tryes { get; set; }
        public bool NeedRestart { get; set; }
        public bool NeedReboot { get; set; }

        private bool ParseParams()
        {
            try
            {
                _folder = Params["type"];
                // A missing key or unparseable text throws inside the try, so ParseParams returns
                // false and Execute reports a parse error. Only the time parts of "from" and "to"
                // bound the window, so a "to" on another day still contributes just its time.
                _dateTime = Convert.ToDateTime(Params["from"]);
                _from = Convert.ToDateTime(Params["from"]).TimeOfDay;
                _to = Convert.ToDateTime(Params["to"]).TimeOfDay;
                // Seconds are ignored, so a window from 00:00:30 to 00:00:59 still selects the
                // whole file.
                if (_from.Hours == 0 && _from.Minutes == 0 && _to.Hours == 0 && _to.Minutes == 0)
                    _selectWholeFile = true;
            }

            catch(Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Treats a line as timestamped when it starts with '[' and the first three colon-separated
        /// parts of its bracket text form an 8-character time. For example, "[12:34:56:789]" yields
        /// "12:34:56".
        /// </summary>
        private int NeedAppendString(string str)
        {
            
            try
            {
                // Inside the window, a line without a bracketed prefix is taken as a continuation
                // of the previous entry and kept.
                if (str != null && (!str.StartsWith("[") || !str.Contains(']')) && _isBegin) return 1;
                
                bool result;
                StringBuilder strBuilder = new StringBuilder();
                char[] chars = str.ToCharArray();
                for (int i = 1; i < chars.Length; i++)
                {
                    if (chars[i] == ']') break;
                    // Reaching the last character without finding ']' means there is no closing
                    // bracket, and the line follows the current in-window state.
                    if (i == chars.Length - 1) return _isBegin ? 1 : 0;
                    strBuilder.Append(chars[i]);
                }

                // Bracket text with fewer than three colon parts makes string.Join throw, and the
                // catch returns 0. So "[INFO] ..." is dropped even inside the window.
                var time = string.Join(":", strBuilder.ToString().Split(':'), 0, 3);
                // Forms such as "12:34:56.789" (12 characters) or "1:02:03" (7) fail here and are
                // handled like untimed lines.
                if (time.Length != 8) return _isBegin ? 1 : 0;
                result = TimeSpan.TryParse(time, out var pcTimeParsed);
                if (result)
                {
                    if (pcTimeParsed >= _from && pcTimeParsed <= _to)
                    {
                        _isBegin = true;
                        return 1;
                    }

                    // After the window has begun, the first parsed timestamp outside it, whether
                    // earlier or later, ends collection.
                    if (_isBegin) 
                    {
                        Logs.AMQ.Info("Конец логов по команде");
                        return 2;
                    }
                }

                if (_isBegin) return 1;
                return 0;
            }
            catch(Exception e)
            {
                Logs.AMQ.Warning(e.ToString());
                return 0;
            }
        }
    }
}
