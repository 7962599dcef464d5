/*
 * Runs SQL against one SQLite file, with every call opening its own connection and closing it when
 * done. The connection string's file name picks a database label, and that label is used to
 * restore files and to report errors. Write operations take a shared AutoResetEvent through Lock
 * and release it in finally through Unlock, so calls on one instance run their writes one at a
 * time. ScalarQuery and GetTable read without that lock. Failures are mostly logged by ErrorWork
 * and turned into default results. Some error messages instead trigger a database file copy, the
 * static OnError event, a process kill or a system reboot.
 */
using Mono.Data.Sqlite;
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;
using System.Collections.Generic;
using System.Reflection;

namespace Terminal.Providers.Storage
{
    public class SQLiteDbProvider
    {
        /// <summary>
        /// Static, so it is shared by all instances. It receives the exception message and stack
        /// trace as a two-element array, plus the database label of the provider that raised it.
        /// </summary>
        public static event Action<string[], string> OnError;

        private readonly string _nameDb;
        /// <summary>
        /// Holds the stack trace of the last caller that got the lock, so that a later Lock timeout
        /// can log who was holding it.
        /// </summary>
        private string _lastStackTrace;
        /// <summary>
        /// Starts signalled, so the first Lock passes straight through. Each Lock consumes the
        /// signal and each Unlock restores it, which lets only one waiting caller through at a
        /// time.
        /// </summary>
        private readonly AutoResetEvent _ewh;
        /// <summary>
        /// Holds the whole connection string, which is passed unchanged to every new
        /// SqliteConnection.
        /// </summary>
        private readonly string _pathToDb;

        public SQLiteDbProvider(string connectionString)
        {
            _pathToDb = connectionString;
            // Takes the text between the first ':' and the next ':' of the first ';' segment. For
            // "URI=file:/work/Settings.sqlite;Version=3" that is "/work/Settings.sqlite". A first
            // segment with no ':' throws IndexOutOfRangeException.
            var pathToDb = _pathToDb.Split(';')[0].Split(':')[1];
            // Suffix match, ignoring case. "Advertising2.sqlite" does not end with
            // "Advertising.sqlite", so the two checks cannot both match. Any file that matches
            // none of the names is labelled "Payments".
            if (pathToDb.EndsWith("Dictionaries.sqlite", StringComparison.InvariantCultureIgnoreCase))
                _nameDb = "Dictionaries";
            else if (pathToDb.EndsWith("Settings.sqlite", StringComparison.InvariantCultureIgnoreCase))
                _nameDb = "Settings";
            else if (pathToDb.EndsWith("Advertising.sqlite", StringComparison.InvariantCultureIgnoreCase))
                _nameDb = "Advertising";
            else if (pathToDb.EndsWith("Advertising2.sqlite", StringComparison.InvariantCultureIgnoreCase))
                _nameDb = "Advertising2";
            else _nameDb = "Payments";
            _ewh = new AutoResetEvent(true);
        }

        private SqliteConnection OpenConnection()
        {
            Exception exep = null;
            // Makes up to 5 attempts with a 2000 ms pause after each failure. If every attempt
            // fails, the caller has waited about 10 s before the last exception is rethrown.
            for (byte i = 0; i < 5; i++)
            {
                try
                {
                    var connect = new SqliteConnection(_pathToDb);
                    connect.DefaultTimeout = 15000;
                    connect.Open();
                    return connect;
                }
                catch (Exception e)
                {
                    Logs.DataBase.Error(e.ToString());
                    // On these corruption messages, copies WorkDir/<label>.sqlite over
                    // ../Data/<label>.sqlite and then kills the current process. The loop never
                    // returns from this branch.
                    if (e.ToString().Contains("file is not a database file") || e.Message.Contains("disk image is malformed"))
                    {
                        if (File.Exists(TotalStorage.Instance.WorkDir + "/_temp.sqlite"))
                            File.Delete(TotalStorage.Instance.WorkDir + "/_temp.sqlite");

                        File.Copy(TotalStorage.Instance.WorkDir + "/" + _nameDb + ".sqlite", TotalStorage.Instance.WorkDir + "/_temp.sqlite");
                        Thread.Sleep(1000);
                        // File.Replace puts _temp.sqlite in place of the Data copy and moves the
                        // old Data copy to BackUp with a yy-MM-dd suffix. If a backup with that
                        // day's name already exists, it is overwritten.
                        File.Replace(TotalStorage.Instance.WorkDir + "/_temp.sqlite", TotalStorage.Instance.WorkDir + "/../Data/" + _nameDb + ".sqlite",
                                     TotalStorage.Instance.WorkDir + "/../Data/BackUp/" + _nameDb + "_" + DateTime.Now.ToString("yy-MM-dd") + ".sqlite");
                        Process.GetCurrentProcess().Kill();
                    }

                    exep = e;
                    System.Threading.Thread.Sleep(2000);
                }
            }
            // Reached only after all 5 attempts fail. Callers that open the connection inside
            // their try block log this through ErrorWork. ScalarQuery and GetTable open it before
            // their try, so it reaches their caller.
            throw exep;
        }

        public int UpdateInsert(string sql, params SqliteParameter[] sqliteParameters)
        {
            var rows = 0;
            SqliteConnection connect = null;
            Stopwatch stopwatch = null;

            try
            {
                // The lock is taken first so that the finally block's Unlock always pairs with it.
                // Elapsed time includes the connection retries, because the stopwatch starts
                // before OpenConnection.
                Lock();

                stopwatch = new Stopwatch();
                stopwatch.Start();

                connect = OpenConnection();
                // SetPragma must run on every new connection, because the journal mode set here
                // applies only to that connection.
                SetPragma(connect);
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    cmd.CommandText = sql;

                    if (sqliteParameters != null)
                        cmd.Parameters.AddRange(sqliteParameters);

                    rows = cmd.ExecuteNonQuery();
                }

                // Only statements slower than 5 s are logged, at Debug level. Elapsed time
                // includes the wait for OpenConnection.
                if (stopwatch.Elapsed.TotalSeconds > 5)
                    Logs.DataBase.Debug("Запрос {0} выполнился за {1} мс", sql, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                // Exceptions are not rethrown, so a failure returns 0. A caller cannot tell a
                // failed statement from one that matched no rows.
                ErrorWork(e, sql);
            }
            finally
            {
                connect?.Close();

                Unlock();

                stopwatch?.Stop();
            }

            return rows;
        }

        public int UpdateInsertQuery(string sql, string[] parametresName, object[] parametresValue)
        {
            var rows = 0;
            SqliteConnection connect = null;
            Stopwatch stopwatch = null;
            try
            {
                Lock();

                stopwatch = new Stopwatch();
                stopwatch.Start();

                connect = OpenConnection();
                SetPragma(connect);
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    cmd.CommandText = sql;

                    // Names and values are parallel arrays matched by index. parametresValue must
                    // have at least as many elements as parametresName, or indexing throws and the
                    // statement is not run.
                    var src = new SqliteParameter[parametresName.Length];
                    for (var i = 0; i < src.Length; i++)
                    {
                        src[i] = new SqliteParameter(parametresName[i], parametresValue[i]);
                    }

                    cmd.Parameters.AddRange(src);

                    rows = cmd.ExecuteNonQuery();
                }

                if (stopwatch.Elapsed.TotalSeconds > 5)
                    Logs.DataBase.Debug("Запрос {0} выполнился за {1} мс", sql, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
                // The logged text has the parameter values written into the SQL by CreateLog, so
                // the exact statement can be read from the log.
                ErrorWork(e, CreateLog(sql, parametresName, parametresValue));
            }
            finally
            {
                connect?.Close();
                Unlock();
                stopwatch?.Stop();
            }

            return rows;
        }

        public ulong InsertQueryAndGetId(string sql)
        {
            ulong id = 0;
            SqliteConnection connect = null;
            Stopwatch stopwatch = null;

            try
            {
                Lock();

                stopwatch = new Stopwatch();
                stopwatch.Start();

                connect = OpenConnection();
                SetPragma(connect);
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    cmd.CommandText = sql;
                    cmd.ExecuteNonQuery();

                    // last_insert_rowid is per connection in SQLite, so it has to run on this same
                    // connection right after the insert. If the statement inserted no row, it
                    // returns the earlier rowid from this connection, which is 0 for a fresh one.
                    cmd.CommandText = "select last_insert_rowid()";
                    // On any failure id stays 0. Callers can treat 0 as "no id", because SQLite's
                    // automatic rowids start at 1.
                    id = Convert.ToUInt64(cmd.ExecuteScalar().ToString());
                }

                if (stopwatch.Elapsed.TotalSeconds > 5)
                    Logs.DataBase.Debug("Запрос {0} выполнился за {1} мс", sql, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                ErrorWork(e, sql);
            }
            finally
            {
                connect?.Close();

                Unlock();

                stopwatch?.Stop();
            }

            return id;
        }
        

        public void TruncateTable(string table)
        {
            SqliteConnection connect = null;
            try
            {
                Lock();
                connect = OpenConnection();
                SetPragma(connect);
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    // Deletes every row and then runs VACUUM to shrink the file. The table name is
                    // inserted as plain text.
                    cmd.CommandText = "DELETE FROM " + table;
                    cmd.ExecuteNonQuery();

                    cmd.CommandText = "VACUUM";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                ErrorWork(e, "DELETE FROM " + table);
                // Unlike the other write methods, this one rethrows after logging. The new
                // exception carries only the message, not the original type or stack trace.
                throw new Exception(e.Message);
            }
            finally
            {
                connect?.Close();

                Unlock();
            }
        }

        public long DeleteQuery(string sql)
        {
            var rows = 0;
            SqliteConnection connect = null;
            Stopwatch stopwatch = null;

            try
            {
                Lock();

                stopwatch = new Stopwatch();
                stopwatch.Start();

                connect = OpenConnection();
                SetPragma(connect);
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    cmd.CommandText = sql;
                    rows = cmd.ExecuteNonQuery();
                }

                if (stopwatch.Elapsed.TotalSeconds > 5)
                    Logs.DataBase.Debug("Запрос {0} выполнился за {1} мс", sql, stopwatch.ElapsedMilliseconds);
            }
            catch (Exception e)
            {
                ErrorWork(e, sql);
                // A missing Shows table raises OnError. The Advertising.sqlite next to the current
                // working directory is then copied over ../Data/Advertising.sqlite, replacing it.
                if (e.Message.Contains("no such table: Shows"))
                {
                    OnError?.Invoke(new[] { e.Message, e.StackTrace }, _nameDb);
                    File.Copy(Environment.CurrentDirectory + "/Advertising.sqlite",
                              Environment.CurrentDirectory + "/../Data/Advertising.sqlite", true);
                }
            }
            finally
            {
                connect?.Close();

                Unlock();

                stopwatch?.Stop();
            }

            // ExecuteNonQuery's int count is widened to long. It is 0 after any failure.
            return rows;
        }

        public object ScalarQuery(string sql)
        {
            object result = null;

            // Outside the try, and with no Lock call, so this read does not wait for the write
            // lock. After 5 failed attempts the exception goes to the caller.
            var connect = OpenConnection();
            try
            {
                SetPragma(connect);
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    cmd.CommandText = sql;
                    result = cmd.ExecuteScalar();
                }
            }
            catch (Exception e)
            {
                Logs.DataBase.Error("Ошибка {0} выполнения Sql запроса {1}", e.Message, sql);
                // For this specific error the Advertising database is restored from the assembly's
                // directory rather than WorkDir, and ErrorWork is skipped. result stays null.
                if (e.Message.Contains("TypeInitializationException") && e.ToString().Contains("ShowAdvertisingStorage"))
                {
                    // Drops the last '/'-separated part of the assembly path to get its directory.
                    // For example, "/opt/app/Terminal.dll" becomes "/opt/app".
                    var dataPath = Assembly.GetExecutingAssembly().Location.Split('/');
                    var dir = string.Join("/", dataPath, 0, dataPath.Length - 1);

                    File.Copy(dir + "/Advertising.sqlite", dir + "/Advertising_temp.sqlite");
                    Thread.Sleep(1000);
                    File.Replace(dir + "/Advertising_temp.sqlite", dir + "/../Data/Advertising.sqlite",
                                 dir + "/../Data/BackUp/Advertising_" + DateTime.Now.ToString("yy-MM-dd") + ".sqlite");
                }
                else ErrorWork(e, sql);
            }
            finally
            {
                connect?.Close();
            }

            return result;
        }

        public System.Data.DataTable GetTable(string sql)
        {
            var dt = new DataTable();
            // Like ScalarQuery, it takes no lock and opens the connection outside the try. It also
            // does not call SetPragma, since it only reads.
            var connect = OpenConnection();
            try
            {
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    cmd.CommandText = sql;
                    dt.TableName = "1";
                    var da = new SqliteDataAdapter(cmd);
                    da.Fill(dt);
                }
            }
            catch (Exception e)
            {
                // Returns whatever the table holds after a failure, usually no rows. Callers then
                // see an empty result.
                ErrorWork(e, sql);
            }
            finally
            {
                connect?.Close();
            }

            return dt;
        }

        public void CreateDB(string query)
        {
            // File.Copy without the overwrite flag throws IOException when the target exists. It
            // only succeeds when none of the three Data files is present yet, and copying stops at
            // the first one that exists.
            File.Copy(TotalStorage.Instance.WorkDir + "/Payments.sqlite", TotalStorage.Instance.WorkDir + "/../Data/Payments.sqlite");
            File.Copy(TotalStorage.Instance.WorkDir + "/Dictionaries.sqlite", TotalStorage.Instance.WorkDir + "/../Data/Dictionaries.sqlite");
            File.Copy(TotalStorage.Instance.WorkDir + "/Settings.sqlite", TotalStorage.Instance.WorkDir + "/../Data/Settings.sqlite");
        }

        public void ClearDB()
        {
            SqliteConnection connect = null;
            try
            {
                Lock();
                connect = OpenConnection();
                // Overwrites the Data copy of Advertising.sqlite before clearing tables. The copy
                // does not depend on the connection opened just above.
                File.Copy(Environment.CurrentDirectory + "/Advertising.sqlite", Environment.CurrentDirectory + "/../Data/Advertising.sqlite", true);

                SetPragma(connect);
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    // Lists every table in the file, including SQLite's own sqlite_sequence if
                    // present. Clearing that table resets AUTOINCREMENT counters.
                    cmd.CommandText = "SELECT name FROM sqlite_master WHERE type='table'";
                    var dt = new DataTable();
                    dt.TableName = "1";
                    var da = new SqliteDataAdapter(cmd);
                    da.Fill(dt);

                    foreach (DataRow dataRow in dt.Rows)
                    {
                        // Reuses the same command for each table in turn. Running VACUUM after the
                        // loop then shrinks the emptied file.
                        cmd.CommandText = $"DELETE FROM {dataRow[0]}";
                        cmd.ExecuteNonQuery();
                    }

                    cmd.CommandText = "VACUUM";
                    cmd.ExecuteNonQuery();
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed. The ReserveCopies cleanup below still runs
                // after a failure.
                ErrorWork(e, "SELECT name FROM sqlite_master WHERE type='table'");

            }
            finally
            {
                connect?.Close();
                Unlock();
            }

            // Run after Unlock. Subdirectories are kept.
            if (Directory.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies"))
            {
                foreach (string file in Directory.GetFiles(TotalStorage.Instance.WorkDir + "/ReserveCopies"))
                {
                    File.Delete(file);
                }
            }
        }

        public void UpdateDB(string[] sqls)
        {
            // A null or empty array returns without taking the lock or opening a connection. There
            // is no outer catch, so an OpenConnection failure reaches the caller after the lock is
            // released.
            if (sqls == null || sqls.Length == 0) return;

            SqliteConnection connect = null;

            try
            {
                Lock();

                connect = OpenConnection();
                SetPragma(connect);

                using (var cmd = connect.CreateCommand())
                {
                    // Each statement's failure is logged, and the rest still run.
                    for (int i = 0; i < sqls.Length; i++)
                    {
                        cmd.CommandTimeout = 15000;
                        cmd.CommandText = sqls[i];
                        try
                        {
                            cmd.ExecuteNonQuery();
                        }
                        catch (Exception e)
                        {
                            ErrorWork(e, cmd.CommandText);
                        }
                    }
                }
            }
            finally
            {
                connect?.Close();

                Unlock();
            }
        }

        public bool[] TransformExactlyToBasket(string[] sqls, List<string[]> parametresName, List<object[]> parametresValue)
        {
            // Empty input gives a one-element {false}, the same result as a first statement that
            // changes no rows.
            if (sqls == null || sqls.Length == 0) return new[]{false};

            var result = new List<bool>();
            SqliteConnection connect = null;
            try
            {
                Lock();

                var stopwatch = new Stopwatch();
                stopwatch.Start();

                connect = OpenConnection();
                SetPragma(connect);

                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;

                    for (var i = 0; i < sqls.Length; i++)
                    {
                        cmd.CommandText = sqls[i];

                        // parametresName and parametresValue are indexed by statement and then by
                        // parameter. Each list needs an entry for every element of sqls.
                        var src = new SqliteParameter[parametresName[i].Length];
                        for (int j = 0; j < parametresName[i].Length; j++)
                        {
                            src[j] = new SqliteParameter(parametresName[i][j], parametresValue[i][j]);
                        }

                        cmd.Parameters.AddRange(src);

                        try
                        {
                            int rows = cmd.ExecuteNonQuery();
                            if (rows == 0) Logs.DataBase.Info("{0}; не выполнился", CreateLog(sqls[i], parametresName[i], parametresValue[i]));
                            // The first statement acts as a gate: if it changes no rows, the
                            // method returns {false} at once and runs nothing else. A later
                            // statement with 0 rows only adds false and the loop goes on.
                            if (i == 0 && rows == 0) return new[]{false};
                            result.Add(rows > 0);
                        }
                        catch (Exception e)
                        {
                            ErrorWork(e, cmd.CommandText);
                            // A failing statement ends the loop with the results so far. For
                            // example, rows of 1 and then 0 followed by an exception give {true,
                            // false}. There is no transaction, so the earlier changes stay.
                            return result.ToArray();
                        }
                    }

                    // Timing is logged only when every statement ran. The early returns skip it.
                    stopwatch.Stop();

                    if (stopwatch.Elapsed.TotalSeconds > 5)
                        Logs.DataBase.Debug("Запросы {0} выполнились за {1} мс", string.Join(";", sqls), stopwatch.ElapsedMilliseconds);

                    return result.ToArray();
                }
            }
            finally
            {
                connect?.Close();

                Unlock();
            }
        }

        /// <summary>
        /// Runs the statements in one transaction, each with its own parameters, and returns whether
        /// all of them ran. The connection keeps SQLite's rollback journal (SetPragma is not
        /// called), so a failed statement leaves the tables as they were before the first one.
        /// </summary>
        public bool UpdateInsertInTransaction(string[] sqls, List<string[]> parametresName, List<object[]> parametresValue)
        {
            SqliteConnection connect = null;
            try
            {
                Lock();

                connect = OpenConnection();
                // If anything throws before Commit, disposing the uncommitted transaction rolls it
                // back.
                using (var transaction = connect.BeginTransaction())
                using (var cmd = connect.CreateCommand())
                {
                    cmd.CommandTimeout = 15000;
                    for (var i = 0; i < sqls.Length; i++)
                    {
                        cmd.CommandText = sqls[i];
                        // The command is reused, so the previous statement's parameters have to be
                        // removed first.
                        cmd.Parameters.Clear();
                        for (var j = 0; j < parametresName[i].Length; j++)
                            cmd.Parameters.Add(new SqliteParameter(parametresName[i][j], parametresValue[i][j]));
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                return true;
            }
            catch (Exception e)
            {
                ErrorWork(e, string.Join(";", sqls));
                // Any failure, including a bad parameter index, is logged with all statements
                // joined by ';' and reported as false.
                return false;
            }
            finally
            {
                connect?.Close();

                Unlock();
            }
        }

        private static string CreateLog(string sql, string[] parametresName, object[] parametresValue)
        {
            for (int i = 0; i < parametresName.Length; i++)
            {
                if (parametresValue[i] is string)
                    sql = sql.Replace(parametresName[i], "'" + parametresValue[i] + "'");
                else
                {
                    try
                    {
                        sql = sql.Replace(parametresName[i], parametresValue[i].ToString());
                    }
                    catch (NullReferenceException)
                    {
                        // A null value makes ToString throw. That parameter is left unsubstituted,
                        // and a note naming which item was null is logged instead.
                        var builder = new StringBuilder(100);
                        builder.Append("Итерация: ").Append(i).Append(Environment.NewLine);
                        if (parametresName[i] == null) builder.Append("parametresName[").Append(i).Append("] = NULL").Append(Environment.NewLine);
                        if (parametresValue[i] == null) builder.Append("parametresValue[").Append(i).Append("] = NULL").Append(Environment.NewLine);
                        if (sql == null) builder.Append("sql = NULL").Append(Environment.NewLine);
                        Logs.DataBase.Error(builder.ToString());
                    }
                }
            }

            return sql;
        }

        /// <summary>
        /// Turns off the rollback journal for this connection only, which is why callers repeat it
        /// after each OpenConnection. With no journal, SQLite cannot roll back a statement's
        /// partial changes.
        /// </summary>
        private static void SetPragma(SqliteConnection connection)
        {
            using (var cmd = new SqliteCommand())
            {
                cmd.Connection = connection;
                var sql = "PRAGMA journal_mode = OFF";
                cmd.CommandText = sql;
                cmd.ExecuteNonQuery();
            }
        }

        private void ErrorWork(Exception ex, string sql)
        {
            // This constraint error replaces ../Data/Advertising.sqlite with the
            // Advertising.sqlite in the current working directory. The paths are relative, so they
            // depend on the process's working directory.
            if (ex.Message.Contains("UNIQUE constraint failed: Slides.Image"))
            {
                File.Copy("Advertising.sqlite", "../Data/Advertising.sqlite", true);
                Logs.DataBase.Debug("Заменили БД Advertising.sqlite на более новую версию");
            }

            Logs.DataBase.Error("Ошибка {0} выполнения Sql запроса {1}", ex.ToString(), sql);


            // The else belongs to this whole condition. A malformed-database error with no OnError
            // subscribers therefore falls through to the disk I/O check and is otherwise only
            // logged.
            if ((ex.Message.Contains("database disk image is malformed") || ex.Message.Contains("Unable to open the database file")) && OnError != null)
                OnError.Invoke(new[] { ex.Message, ex.StackTrace }, _nameDb);

            else if (ex.Message.Contains("disk I/O error occurred"))
            {
                Logs.Main.Info("Перезагружаем терминал из-за проблем з БД");
                // Any "disk I/O error occurred" message starts a system reboot, from whichever
                // provider method reported it.
                Process.Start("reboot");
            }
        }

        private void Lock()
        {
            // Waits up to 60 s for the signal. On timeout the method still returns, so the caller
            // goes on without having taken the signal, and its later Unlock sets it again.
            if (!_ewh.WaitOne(60000))
            {
                Logs.DataBase.Error("Превышено время ожидания разрешения доступа к БД. Последнее обращение к БД из " + _lastStackTrace);
                // A reboot is attempted only when running as root. If the main page is not
                // showing, the reboot waits until the screen next changes to the main page.
                if (Environment.UserName == "root")
                {
                    Logs.Main.Info("Перезагружаем терминал из-за проблем с работой с БД");
                    if (InterfaceSettings.CurentPage == InterfacePage.Main)
                        Process.Start("reboot");
                    else
                        InterfaceSettings.OnChangeScreen += (page, parameter) => { if (page == InterfacePage.Main) Process.Start("reboot"); };
                }
            }
            else _lastStackTrace = Environment.StackTrace;
        }
        /// <summary>
        /// Setting the AutoResetEvent releases exactly one waiting Lock call, or leaves it
        /// signalled for the next caller if none is waiting.
        /// </summary>
        private void Unlock() { _ewh.Set(); }
    }
}
