/*
 * Stores settings as key-value rows in the SQLite table Settings, the key being the simple type
 * name of T and the value its JSON, with DayUpdate set to the day of the month of the write. After
 * a successful write, most keys are also mirrored to a file of the same name under
 * WorkDir/ReserveCopies. Load falls back to that file when the row is missing and then calls Store
 * to write the row again. A value that cannot be deserialized deletes both the row and the file
 * and sends a bug report. It then ends in the same ObjectNotFoundException as a missing setting.
 */
using System;
using System.Threading;
using Terminal.Service.Loging;
using System.IO;
using System.Diagnostics;
using System.Linq;
using Newtonsoft.Json;

namespace Terminal.Providers.Storage
{
    public class SettingsDataStorage : ISettingsDataStorage
    {
        private SQLiteDbProvider _databaseProvider;

        public SettingsDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

     
        public void Store<T>(T data)
        {
            // typeof(T).Name drops the namespace, so two types with the same simple name share one
            // key; an array of ItemsTag gives "ItemsTag[]" and a List<int> gives "List`1".
            var settingName = typeof(T).Name;
            var sql = string.Format("SELECT Count(*) FROM Settings WHERE `Key` = '{0}'", settingName);
            var result = _databaseProvider.ScalarQuery(sql).ToString();
            //есть запись
            if (result != null && Convert.ToInt32(result) > 0)
            {
                // The row exists, so Value, DayUpdate and the key are all bound as parameters.
                sql = "UPDATE Settings SET Value = @param0, DayUpdate = @param1 WHERE `Key` = @param2";
                var keys =  new [] {"@param0", "@param1","@param2"};
                // DateTime.Now.Day stores only a number from 1 to 31, not a full date.
                var values = new object[] {JsonConvert.SerializeObject(data, Formatting.None), DateTime.Now.Day, settingName};
                long rowsInserted = _databaseProvider.UpdateInsertQuery(sql, keys, values);
                if (rowsInserted > 0)
                {
                    try
                    {
                        // No reserve copy is written for these five keys.
                        if (
                            settingName != "RecipientList" &&
                            settingName != "ItemsTag[]" &&
                            settingName != "ChangeItems[]" &&
                            settingName != "DictionariesHash" &&
                            settingName != "CheckHD")
                        {
                            // Copy failures, such as a missing ReserveCopies folder, are caught
                            // and logged; the database write already made is kept.
                            using (var streamWriter = new StreamWriter(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + settingName, false))
                            {
                                // Point is written as Base64 of its UTF-8 JSON, and other keys as
                                // JSON with single quotes changed to backticks. The file is
                                // overwritten each time.
                                if (settingName != "Point")
                                    streamWriter.WriteLine(JsonConvert.SerializeObject(data).Replace('\'', '`'));
                                else
                                    streamWriter.WriteLine(Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data))));
                            }
                            Logs.DataBase.Info("В папке <ReserveCopies> обновлен объект с идентификатором: {0}", settingName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.DataBase.Error("Не удалось сохранить резервную копию {0}", ex.Message);
                    }
                }

            }
            //нет записи
            else
            {
                sql =
                    "INSERT INTO Settings (`Key`, Value, DayUpdate) VALUES(@param0, @param1, @param2)";
                var keys = new[] { "@param0", "@param1", "@param2" };
                var values = new object[] { settingName, JsonConvert.SerializeObject(data), DateTime.Now.Day };
                var rowsInserted = _databaseProvider.UpdateInsertQuery(sql, keys, values);
                if (rowsInserted > 0)
                {
                    try
                    {
                        if (
                            settingName != "RecipientList" &&
                            settingName != "ItemsTag[]" &&
                            settingName != "ChangeItems[]" &&
                            settingName != "DictionariesHash" &&
                            settingName != "CheckHD")
                        {
                            using (var streamWriter = new StreamWriter(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + settingName, false))
                            {
                                // Unlike the update branch, the JSON here is written without the
                                // quote-to-backtick replacement.
                                if (settingName != "Point")
                                    streamWriter.WriteLine(JsonConvert.SerializeObject(data));
                                else
                                    streamWriter.WriteLine(
                                        Convert.ToBase64String(
                                            System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(data))));
                            }
                            Logs.DataBase.Info("В папку <ReserveCopies> вставлен объект с идентификатором: {0}", settingName);
                        }
                        else
                            Logs.DataBase.Info("В таблицу <Settings> вставлен объект с идентификатором: {0}", settingName);
                    }
                    catch (Exception ex)
                    {
                        Logs.DataBase.Error(ex.Message);
                    }
                }
            }
            
        }

        public T Load<T>()
        {
            // The key is derived as in Store, so Load<T> finds what Store<T> wrote for the same T.
            var key = typeof(T).Name;
            var sql = string.Format("SELECT Value FROM Settings WHERE `Key` = '{0}'", key);
            var obj = _databaseProvider.ScalarQuery(sql); 
            string s = null;
            if (obj != null)
                s = obj.ToString();
            bool restoringSetting = false; 
            if (s == null)
            {
                restoringSetting = true;
                // For a missing row, the reserve file is tried and restoringSetting is set, which
                // makes the result be stored again after parsing.
                if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + key))
                {
                    try
                    {
                        using (var file = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + key))
                        {
                            // Only the first line is read. For Point, text without a brace is
                            // taken as Base64 and decoded, so both plain JSON and Base64 files
                            // load.
                            s = file.ReadLine();
                            if (key == "Point" && !s.Contains("{"))
                                s = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(s));
                            Logs.DataBase.Info("Была востановлена настройка {0}", key);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A read error leaves s null, which the empty check below turns into
                        // ObjectNotFoundException.
                        Logs.DataBase.Error(ex.Message);
                    }
                }
                else
                {
                    if(key != "ProblemWithInternet" && key != "ValidatorLastState") //такое всегда будет в начале
                        Logs.AppError.Debug($"Не найден объект с идентификатором {key} в таблице <Settings>");
                    // With neither a row nor a file, the exception message carries the current
                    // stack trace.
                    throw new ObjectNotFoundException(string.Format("Не найден объект с идентификатором {0} в таблице <Settings>" + Environment.NewLine + Environment.StackTrace, key));
                }
            }
            if (string.IsNullOrEmpty(s))
            {
                if(key != "ProblemWithInternet")
                    Logs.DataBase.Warning("Не найден объект с идентификатором {0} в таблице <Settings>", key);
                throw new ObjectNotFoundException(string.Format("Не найден объект с идентификатором {0} в таблице <Settings>" + Environment.NewLine + Environment.StackTrace, key));
            }
            try
            {
                // For this key, the two characters backslash and n are turned into a real newline
                // before parsing.
                if (key == "PaymentSystem[]")
                    s = s.Replace(@"\n", "\n");
                var result = JsonConvert.DeserializeObject<T>(s);
                // A setting rebuilt from its file is written back through Store, which recreates
                // the row and rewrites the file.
                if (restoringSetting)
                    Store(result);
                return result;
            }
            catch (ThreadAbortException)
            {
                // Rethrown first so that an aborted thread does not reach the cleanup below, which
                // would delete the setting.
                throw;
            }
            catch (Exception ex)
            {
                // A value that fails to parse is deleted from both the file and the table, so the
                // next Load reports it missing instead of failing the same way.
                if(File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + key))
                    File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + key);
                Remove(key);
                Logs.DataBase.Warning("Ошибка получения настройки {0} {1} {2}", key, s, ex.ToString());
                // For Point only, a failure whose stack trace mentions System.Array.Copy triggers
                // a logged reboot through Helper.SyscallSystem before the report is sent.
                if (key == "Point" && ex.StackTrace.Contains("at System.Array.Copy"))
                {
                    Logs.Main.Info("Перезагружаем терминал по причине не готовности жесткого диска или ОС");
                    Helper.SyscallSystem("reboot");
                }

                TotalStorage.Instance.SendBugReport(new []{"Не удалось распарсить " + key + " из БД. " + ex.Message, ex.StackTrace}, 1);
                throw new ObjectNotFoundException(string.Format("Не найден объект с идентификатором {0} в таблице <Settings>" + Environment.NewLine + Environment.StackTrace, key));
            }
        }

        /// <summary>
        /// Лучше использовать данный метод вместо метода валидатора, потому что при вызове метода Init поменяется ValidatorLastState
        /// </summary>
        public string LoadValidatorSerial()
        {
            // Reads ValidatorSettings as raw text without deserializing it. The file fallback does
            // not write the row back, and with neither a row nor a file the result is an empty
            // string.
            var sql = "SELECT Value FROM Settings WHERE `Key` = 'ValidatorSettings'";
            string s = null;
            var obj = _databaseProvider.ScalarQuery(sql); 
            if (obj != null)
                s = obj.ToString();
            if (s == null)
            {
                if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + "ValidatorSettings"))
                {
                    try
                    {
                        using (var file = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + "ValidatorSettings"))
                        {
                            s = file.ReadLine();
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.DataBase.Error(ex.Message);
                    }
                }
                else
                {
                    Logs.AppError.Debug(string.Format("Не найден объект с идентификатором {0} в таблице <Settings>" + Environment.NewLine + Environment.StackTrace, "ValidatorSettings"));
                    return string.Empty;
                }
            }

            // Splits on commas and takes the one piece containing Serial (SingleOrDefault throws
            // if more than one does). It then splits that piece on semicolons and returns the
            // second part with quotes and braces removed. Example: the piece "Serial";"A1"} gives
            // A1, and a piece without a semicolon gives an empty string.
            string[] arr = s.Split(',');

            var arrr = arr.SingleOrDefault(x => x.Contains("Serial"));
            if (arrr == null) return string.Empty;

            var serialSet = arrr.Split(';');
            return serialSet.Length == 1 ? string.Empty : serialSet[1].Replace("\"", "").Replace("{", "").Replace("}", "");
        }

      

        public void Remove(string typeName)
        {
            // Single quotes in the key are doubled so the name stays one SQL literal. The reserve
            // file is deleted whether or not a row existed, and the log line is written only when
            // one did.
            var sql = string.Format("DELETE FROM Settings WHERE `Key` = '{0}'", typeName?.Replace("'", "''"));
            var rowsUpdated = _databaseProvider.DeleteQuery(sql);
            if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + typeName)) File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/" + typeName);
            if (rowsUpdated > 0)
                Logs.DataBase.Info("Из таблицы <Settings> удалено {0}", typeName);
        }

        /// <summary>
        /// Deletes every reserve copy in the WorkDir/ReserveCopies folder, including ones for keys
        /// that were never stored.
        /// </summary>
        public void RemoveAll()
        {
            var query = "DELETE FROM Settings";
            _databaseProvider.DeleteQuery(query);
            // Rows are deleted before the files; an exception from File.Delete leaves the method
            // with the table already empty.
            if (Directory.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies"))
                foreach (var file in Directory.GetFiles(TotalStorage.Instance.WorkDir + "/ReserveCopies"))
                {
                    File.Delete(file);
                }
            Logs.DataBase.Info("В таблице <Settings> удалены все строки");
        }

    }
}
