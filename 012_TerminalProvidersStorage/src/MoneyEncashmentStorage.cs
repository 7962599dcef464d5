/*
 * Keeps Incassation records in the SQLite table Incassations, with each record's JSON in Body and
 * its Uid and Status in their own columns, and mirrors the record being worked on to reserve-copy
 * files under WorkDir/ReserveCopies. Store either inserts or updates, and the update path renames
 * or archives the reserve files as the status moves through Current, Ready and Closed. Load and
 * LoadCurent rebuild objects from Body but take Uid and Status from the columns. Both write back
 * records whose total count is zero, and Load first migrates their legacy counters through
 * ConvertToNewVersion. GetLast returns the Current record, falls back to the reserve file when the
 * table has none, and otherwise creates a new record, all under one shared lock.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public partial class MoneyEncashmentStorage : IDataStorage<Incassation, ulong>
    {
        /// <summary>
        /// Every query in this class goes through this provider, which the constructor sets once.
        /// </summary>
        SQLiteDbProvider _databaseProvider;
        /// <summary>
        /// Static, so the lock is shared by every instance of this storage and not just one object.
        /// </summary>
        static readonly object _getLastLock = new object();

        public MoneyEncashmentStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        public int Count()
        {
            // Counts rows of every status, not only the current record.
            var requestString = string.Format("SELECT Count(*) FROM Incassations");

            return Convert.ToInt32(_databaseProvider.ScalarQuery(requestString));
        }

        public void Store(Incassation data)
        {
            // An upsert keyed on Uid: an existing row goes to the update overload, which also
            // handles the reserve files; otherwise a new row is inserted, and that path writes no
            // reserve file.
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(string.Format("SELECT Count(*) FROM Incassations WHERE Uid = {0}", data.Uid))) > 0)
                Store(data, data.Uid);
            else
            {
                // Single quotes are doubled so the JSON can sit inside a SQL string literal, for
                // example O'Neil becomes O''Neil; Status is stored as its integer value, which
                // Load casts back.
                var requestString = string.Format("INSERT INTO Incassations (Uid, Status, Body) VALUES({0}, {1}, '{2}')", data.Uid, (int)data.Status, JsonConvert.SerializeObject(data).Replace("'", "''"));
                var res = _databaseProvider.UpdateInsert(requestString, null);
                // The result of UpdateInsert is treated as an affected-row count, so the insert is
                // logged only when a row was written.
                if (res > 0)
                    Logs.DataBase.Info("В таблицу <Incassations> добавлено строку {0}", data.Uid);
            }
        }

        public void Store(Incassation data, ulong ident)
        {
            // The row is found by ident, not data.Uid, and both Status and Body are rewritten from
            // data; every caller in this class passes data.Uid.
            var requestString = string.Format("UPDATE Incassations SET Status = {0}, Body = '{1}' WHERE Uid = {2}", (int)data.Status, JsonConvert.SerializeObject(data).Replace("'", "''"), ident);

            var res = _databaseProvider.UpdateInsert(requestString, null);
            // The reserve-file steps run only when the update matched a row, so an unknown Uid
            // touches no files.
            if (res > 0)
            {
                try
                {
                    Incassation inc;
                    string filestr;

                    if (data.Status == IncassationStatus.Current)
                    {
                        // With append set to false, a Current record overwrites the file with a
                        // single line of JSON, which is the one line LoadCurent reads back.
                        using (StreamWriter sw = new StreamWriter(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation", false))
                        {
                            sw.WriteLine(JsonConvert.SerializeObject(data));
                        }
                    }
                    else if (data.Status == IncassationStatus.Closed)
                    {
                        // On Closed, the Incassation file is archived only if its stored Uid
                        // equals this record's Uid, so a file that belongs to another record stays
                        // in place.
                        if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                        {
                            try
                            {
                                using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                                {
                                    filestr = sr.ReadLine();
                                }

                                inc = JsonConvert.DeserializeObject<Incassation>(filestr);
                                // The archive name is the current time to the minute plus
                                // "_.Incassation". If that name already exists, File.Move throws,
                                // and the catch below logs the error and leaves the file where it
                                // is.
                                if (data.Uid == inc.Uid)
                                    File.Move(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation", TotalStorage.Instance.WorkDir + "/ReserveCopies/" + DateTime.Now.ToString("yyyy-MM-dd HH.mm")+"_.Incassation");
                            }
                            catch (Exception ex)
                            {
                                Logs.DataBase.Error(ex.Message);
                            }
                        }

                        // Handled in its own try, so a failure on the first file does not skip
                        // this one; a record closed after Ready has its ReadyIncassation file
                        // archived here.
                        if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyIncassation"))
                        {
                            try
                            {
                                using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyIncassation"))
                                {
                                    filestr = sr.ReadLine();
                                }

                                inc = JsonConvert.DeserializeObject<Incassation>(filestr);
                                if (data.Uid == inc.Uid)
                                    File.Move(TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyIncassation", TotalStorage.Instance.WorkDir + "/ReserveCopies/" + DateTime.Now.ToString("yyyy-MM-dd HH.mm") + "_.Incassation");
                            }
                            catch (Exception ex)
                            {
                                Logs.DataBase.Error(ex.Message);
                            }
                        }
                    }
                    else if (data.Status == IncassationStatus.Ready)
                    {
                        // On Ready, a matching Incassation file is renamed to ReadyIncassation, so
                        // LoadCurent, which reads only the Incassation file, no longer restores
                        // it.
                        if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                        {
                            try
                            {
                                using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                                {
                                    filestr = sr.ReadLine();
                                }

                                inc = JsonConvert.DeserializeObject<Incassation>(filestr);
                                if (data.Uid == inc.Uid)
                                    File.Move(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation", TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyIncassation");
                            }
                            catch (Exception ex)
                            {
                                Logs.DataBase.Error(ex.Message);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // File errors never leave this method, and the database update already made
                    // stays in place.
                    Logs.DataBase.Error(ex.Message);
                }
                    
                Logs.DataBase.Info("В таблице <Incassations> изменена инкассация, объект c табличным идентификатором {0} со статусом {1}", ident, data.Status);
            }
        }

        public IEnumerable<Incassation> Load()
        {
            var table = _databaseProvider.GetTable(string.Format("SELECT * FROM Incassations"));
            var lst = new List<Incassation>();
            foreach (DataRow row in table.Rows)
            {
                var data = JsonConvert.DeserializeObject<Incassation>(row["Body"].ToString());
                // The Uid and Status columns override the values held in Body, because only the
                // columns are matched by queries and shown in logs.
                data.Uid = ulong.Parse(row["Uid"].ToString());
                data.Status = (IncassationStatus)int.Parse(row["Status"].ToString());

                // A zero total is taken as the legacy layout: the counters are migrated and
                // written back, so such a record is rewritten on every load until its total is
                // nonzero.
                if (data.GetTotalCount() == 0)
                {
                    ConvertToNewVersion(data);
                    Store(data, data.Uid);
                }

                lst.Add(data);
            }
            Logs.DataBase.Info("Из таблицы <Incassations> получено {0} объектов", lst.Count);
            // Records are returned in ascending order of From, whatever order the table gives
            // them.
            return lst.OrderBy(x => x.From).ToList();
        }

        public IEnumerable<ulong> LoadKeys()
        {
            // Whole rows are fetched, but only the Uid column is used.
            var table = _databaseProvider.GetTable("SELECT * FROM Incassations");
            var keysList = new List<ulong>();
            foreach (DataRow row in table.Rows)
            {
                keysList.Add((ulong)(row["Uid"]));
            }
            Logs.DataBase.Info("Из таблицы <Incassations> выбрано {0} ключей", keysList.Count);
            return keysList;
        }

        /// <summary>
        /// Returns the first row whose Status column is 0. If there is none, or the chosen row has
        /// Uid 0, it tries to restore the record from the Incassation reserve file. When nothing
        /// can be restored it throws ObjectNotFoundException, which GetLast catches to start a new
        /// record.
        /// </summary>
        Incassation LoadCurent()
        {
            var table = _databaseProvider.GetTable("SELECT * FROM Incassations WHERE Status = 0");
            Incassation data = null;
            var bodystr = "";
            if (table.Rows.Count == 0)
            {
                if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                        {
                            bodystr = sr.ReadLine();
                            Logs.DataBase.Info("Была востановлена инкассация");
                        }

                        // A line shorter than 10 characters counts as damaged: the file is deleted
                        // and the not-found exception is raised. An empty file makes ReadLine
                        // return null, and that exception is also turned into not-found by the
                        // catch below.
                        if (bodystr.Length < 10)
                        {
                            Logs.DataBase.Warning("Резервная копия повреждена");
                            File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation");
                            throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
                        }

                        data = JsonConvert.DeserializeObject<Incassation>(bodystr);

                        // Unlike the fallback lower down, this restore path does not call
                        // ConvertToNewVersion; a zero-total record is only written back by Uid,
                        // which changes a row only if one with that Uid exists.
                        if (data.GetTotalCount() == 0)
                        {
                            Store(data, data.Uid);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.DataBase.Error(ex.Message);
                        throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
                    }
                    // The restored record is used only if its Uid is absent from the table; if the
                    // row exists under another status, the file is ignored and not-found makes
                    // GetLast create a new record.
                    var requestString = string.Format("SELECT Count(*) FROM Incassations WHERE Uid = {0}", data.Uid);

                    if (Convert.ToInt32(_databaseProvider.ScalarQuery(requestString)) <= 0)
                    {
                        // The Uid is known to be absent, so Store inserts a row carrying the
                        // status the file was saved with.
                        Store(data);
                        return data;
                    }
                    else
                        throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
                }
                else
                    throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
            }

            // Only the first row is used, and any other rows with Status 0 are ignored; their
            // order is whatever the query returns.
            foreach (DataRow row in table.Rows)
            {
                // An unreadable body deletes its row and is handled as a Uid 0 row below.
                try { data = JsonConvert.DeserializeObject<Incassation>(row["Body"].ToString()); }
                catch (JsonException) { Remove(ulong.Parse(row["Uid"].ToString())); data = new Incassation(); break; }
                data.Uid = ulong.Parse(row["Uid"].ToString());
                data.Status = (IncassationStatus)int.Parse(row["Status"].ToString());
                
                if (data.GetTotalCount() == 0)
                {
                    ConvertToNewVersion(data);
                    Store(data, data.Uid);
                }
                break;
            }

            if (data.Uid == 0)
            {
                // Deletes every row with Uid 0 before falling back to the reserve file, so such a
                // row is not returned again next time.
                Remove(data);
                if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                {
                    try
                    {
                        using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                        {
                            bodystr = sr.ReadLine();
                            Logs.DataBase.Info("Была востановлена инкассация");
                        }

                        if (bodystr.Length < 10)
                        {
                            Logs.DataBase.Warning("Резервная копия повреждена");
                            File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation");
                            throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
                        }

                        data = JsonConvert.DeserializeObject<Incassation>(bodystr);

                        if (data.GetTotalCount() == 0)
                        {
                            // This path migrates the legacy counters before writing back, as Load
                            // does.
                            ConvertToNewVersion(data);
                            Store(data, data.Uid);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logs.DataBase.Error(ex.Message);
                        throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
                    }
                    var requestString = string.Format("SELECT Count(*) FROM Incassations WHERE Uid = {0}", data.Uid);

                    if (Convert.ToInt32(_databaseProvider.ScalarQuery(requestString)) <= 0)
                    {
                        Store(data);
                        return data;
                    }
                    else
                        throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
                }
                else
                    throw new ObjectNotFoundException("Нет записей в таблице <Incassations> со статусом Current");
            }

            Logs.DataBase.Info("Из таблицы <Incassations> получена текущая инкассация объект c табличным идентификатором {0}", data.Uid);
            return data;
        }

        public void Remove(Incassation data)
        {
            Remove(data.Uid);
        }

        public void Remove(ulong ident)
        {
            var requestString = string.Format("DELETE FROM Incassations WHERE Uid = {0}", ident);
            // The number of deleted rows is only logged, so an absent Uid gives 0 and no error
            // from this method.
            var result = _databaseProvider.DeleteQuery(requestString);

            Logs.DataBase.Info("Из таблицы <Incassations> удалено {0} записей по идентификатору {1}", result, ident);
        }

        public Incassation GetLast()
        {
            Incassation data;
            // The lock object is shared by all calls, so only one call at a time checks or creates the collection.
            lock(_getLastLock)
            {
                try
                {
                    data = LoadCurent();
                }
                catch (ObjectNotFoundException)
                {
                    // The new Uid is the number of whole seconds since a fixed reference date,
                    // with the fraction dropped by the cast, so 90.7 seconds gives 90. Math.Abs
                    // keeps it positive if the clock is earlier, and checked throws
                    // OverflowException when the value does not fit a ulong.
                    data = new Incassation()
                    {
                        Uid = checked((ulong)Math.Abs((DateTime.Now.Subtract(new DateTime(2015, 1, 1))).TotalSeconds)),
                        From = DateTime.Now,
                        Status = IncassationStatus.Current
                    };
                    // Runs the method that takes a StreamingContext on this newly built object
                    // before it is serialized by Store.
                    data.Deserialized(new System.Runtime.Serialization.StreamingContext());
                    // The Uid is new, so this takes the insert path and no reserve file is written
                    // until a later update.
                    Store(data);

                    // FreeBanknote is cleared only when a new record is created, not when an
                    // existing or restored one is returned.
                    TotalStorage.Instance.FreeBanknote.RemoveAll();
                }
            }

            return data;
        }

        public void RemoveAll()
        {
            // Deletes every row and the Incassation reserve file, but leaves ReadyIncassation and
            // the timestamped archives.
            var requestString = "DELETE FROM Incassations";
            _databaseProvider.DeleteQuery(requestString);
            if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation"))
                File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/Incassation");
            Logs.DataBase.Info("В таблице <Incassations> удалены все строки");
        }

        /// <summary>
        /// Copies the legacy counters Nominal1 to Nominal10 into the Cash entries of Nominals for
        /// 1, 2, 5, 10, 20, 50, 100, 200, 500 and 1000, so Nominal4 = 3 sets the Count of the Cash
        /// 10 entry to 3. Counters of zero or below leave their entries as they are. A counter
        /// above 65535 makes the checked cast throw OverflowException, and a missing entry makes
        /// FirstOrDefault return null, so the assignment throws.
        /// </summary>
        void ConvertToNewVersion(Incassation incassation)
        {
            if (incassation.Nominal1 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 1 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal1);
            if (incassation.Nominal2 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 2 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal2);
            if (incassation.Nominal3 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 5 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal3);
            if (incassation.Nominal4 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 10 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal4);
            if (incassation.Nominal5 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 20 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal5);
            if (incassation.Nominal6 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 50 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal6);
            if (incassation.Nominal7 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 100 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal7);
            if (incassation.Nominal8 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 200 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal8);
            if (incassation.Nominal9 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 500 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal9);
            if (incassation.Nominal10 > 0)
                incassation.Nominals.FirstOrDefault(x => x.Nominal == 1000 && x.Type == MoneyType.Cash).Count = checked((ushort)incassation.Nominal10);    
        }
    }
}
