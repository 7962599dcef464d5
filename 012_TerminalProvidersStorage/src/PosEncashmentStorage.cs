/*
 * Stores POS collection records (PosEncashment) in the SQLite table PosEncashment, one row per Id,
 * with Mcc and Status copied into columns and the whole object kept as a JSON body. Each
 * successful update also mirrors the current collection of an Mcc into a one-line file under
 * WorkDir/ReserveCopies. While current, the collection is written there; when ready, the file is
 * renamed; when moved, it is archived under a timestamped name. LoadCurent reads the current
 * collection from the table and, when it is missing or unreadable, restores it from that file.
 * GetLast builds on LoadCurent and creates and stores a fresh current collection when nothing
 * usable is found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Terminal.Entities;
using Mono.Data.Sqlite;
using System.Data;
using System.Data.SqlTypes;
using Terminal.Service.Loging;
using System.Collections;
using System.Threading;

namespace Terminal.Providers.Storage
{
    public class PosEncashmentStorage : IDataStorage<PosEncashment, ulong>
    {
        private SQLiteDbProvider _databaseProvider;
        /// <summary>
        /// Being static, this lock object is shared by every instance of this storage class, not
        /// only by calls on one instance.
        /// </summary>
        private static readonly object _getLastLocker = new object();

        public PosEncashmentStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        public int Count()
        {
            string sql = string.Format(@"SELECT Count(*) FROM PosEncashment");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
        }

        public int Count(byte mcc, IncassationStatus status)
        {
            // The status is compared as its integer value, the same value Store writes into the
            // Status column.
            string sql = string.Format(@"SELECT Count(*) FROM PosEncashment WHERE Status = {0} AND Mcc = {1}",(int)status, mcc);
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
        }

        public void Store(PosEncashment data)
        {
            // Store acts as an upsert: an existing Id is handed to the update overload, which also
            // maintains the reserve copy files.
            string sql = string.Format(@"SELECT Count(*) FROM PosEncashment WHERE Id = {0}", data.Id);
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) > 0)
            {
                Store(data, data.Id);
                return;
            }

            // The insert is positional, taking columns in the order Id, Mcc, Status, Body. The
            // readers below rely on that order when they read column 0 as the key and column 3 as
            // the JSON. A fresh insert writes no reserve copy file.
            sql = string.Format(@"INSERT INTO PosEncashment VALUES({0},{1},{2},@body)", data.Id, data.Mcc, (int)data.Status);
            long r = _databaseProvider.UpdateInsertQuery(sql, new[] { "@body" }, new object[] { JsonConvert.SerializeObject(data) });
            if (r > 0)
            {
                Logs.DataBase.Info(@"В таблицу <PosEncashment> добавлено строку {0}", data.Id);
            }
        }

        public void Store(PosEncashment data, ulong ident)
        {
            // Only Status and Body change, and the Mcc column keeps its inserted value. The file
            // handling below runs only when a row was actually updated.
            var sql = string.Format(@"UPDATE PosEncashment SET Status = {0}, Body = @body WHERE Id = {1}", (int)data.Status, ident);
            var r = _databaseProvider.UpdateInsertQuery(sql, new[] { "@body" }, new object[] { JsonConvert.SerializeObject(data) });
            if (r > 0)
            {
                try
                {
                    // For a current collection, the file PosEncashment<mcc> is overwritten with
                    // the latest JSON, so it follows the newest saved state of that Mcc's current
                    // collection.
                    if (data.Status == IncassationStatus.Current)
                    {

                        using (StreamWriter sw = new StreamWriter(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (data.Mcc).ToString(), false))
                        {
                            sw.WriteLine(JsonConvert.SerializeObject(data));
                        }


                    }
                    else
                    {
                        // For a moved collection, each backup that holds this same Id, plain or
                        // ready, is renamed to a name led by the local time to the minute. For Mcc
                        // 3 at 14:05 that is '… 14.05_.PosEncashment3'. After the rename
                        // LoadCurent no longer finds it, while a backup holding another Id is left
                        // in place.
                        if (data.Status == IncassationStatus.Moved)
                        {
                            if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (data.Mcc).ToString()))
                            {
                                string pe;
                                try
                                {
                                    using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (data.Mcc).ToString()))
                                    {
                                        // Only the first line is read, which is the single line
                                        // the current branch writes.
                                        pe = sr.ReadLine();
                                    }

                                    var pen = JsonConvert.DeserializeObject<PosEncashment>(pe);


                                    // File.Move throws when the target name already exists, for
                                    // instance a second archive for the same Mcc within one
                                    // minute. The catch below logs that and the file keeps its
                                    // name.
                                    if (data.Id == pen.Id)
                                        File.Move(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (data.Mcc).ToString(), TotalStorage.Instance.WorkDir + "/ReserveCopies/" + DateTime.Now.ToString("yyyy-MM-dd HH.mm") + "_.PosEncashment" + (data.Mcc).ToString());
                                }
                                catch (Exception ex)
                                {
                                    Logs.DataBase.Error(ex.Message);
                                }

                            }
                            if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyPosEncashment" + (data.Mcc).ToString()))
                            {
                                string pe;
                                try
                                {
                                    using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyPosEncashment" + (data.Mcc).ToString()))
                                    {
                                        pe = sr.ReadLine();
                                    }

                                    var pen = JsonConvert.DeserializeObject<PosEncashment>(pe);


                                    if (data.Id == pen.Id)
                                        File.Move(TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyPosEncashment" + (data.Mcc).ToString(), TotalStorage.Instance.WorkDir + "/ReserveCopies/" + DateTime.Now.ToString("yyyy-MM-dd HH.mm") + "_.PosEncashment" + (data.Mcc).ToString());
                                }
                                catch (Exception ex)
                                {
                                    Logs.DataBase.Error(ex.Message);
                                }

                            }

                        }
                        else
                            if (data.Status == IncassationStatus.Ready)
                        {
                            if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (data.Mcc).ToString()))
                            {
                                string pe;
                                try
                                {
                                    using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (data.Mcc).ToString()))
                                    {
                                        pe = sr.ReadLine();
                                    }

                                    var pen = JsonConvert.DeserializeObject<PosEncashment>(pe);


                                    if (data.Id == pen.Id)
                                        File.Move(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (data.Mcc).ToString(), TotalStorage.Instance.WorkDir + "/ReserveCopies/ReadyPosEncashment" + (data.Mcc).ToString());
                                }
                                catch (Exception ex)
                                {
                                    Logs.DataBase.Error(ex.Message);
                                }
                            }
                        }
                    }

                }
                catch (Exception ex)
                {
                    // Any file error is logged and swallowed. The table row is already updated and
                    // the change is still logged below.
                    Logs.DataBase.Error(ex.Message);
                }


                Logs.DataBase.Info("В таблице <PosEncashment> изменена инкассация, объект c табличным идентификатором {0} со статусом {1}", ident, data.Status);
            }

        }

        /// <summary>
        /// Returns every collection sorted by From. GetLast writes From as 'yyyy-MM-dd HH:mm:ss',
        /// and for text in that format, sorting the strings follows time order.
        /// </summary>
        public IEnumerable<PosEncashment> Load()
        {
            var myTable = _databaseProvider.GetTable(string.Format(@"SELECT * FROM PosEncashment"));
            var list = new List<PosEncashment>();
            PosEncashment ram;
            foreach (DataRow record in myTable.Rows)
            {
                ram = JsonConvert.DeserializeObject<PosEncashment>(record[3].ToString());
                list.Add(ram);
            }

            Logs.DataBase.Info("Из таблицы <PosEncashment> получено {0} объектов", list.Count);
            var res = list.OrderBy(x => x.From).ToList();
            return res;
        }

        //на Mcc
        public IEnumerable<PosEncashment> Load(byte mcc)
        {
            // The SQL orders by Id descending, but the list is then re-sorted by From. Because
            // OrderBy is stable, records with equal From keep their descending-Id order.
            var myTable = _databaseProvider.GetTable(string.Format(@"SELECT * FROM PosEncashment WHERE Mcc = "+mcc.ToString() +" ORDER BY Id DESC"));
            var list = new List<PosEncashment>();
            PosEncashment ram;
            foreach (DataRow record in myTable.Rows)
            {
                ram = JsonConvert.DeserializeObject<PosEncashment>(record[3].ToString());
                list.Add(ram);
            }

            Logs.DataBase.Info("Из таблицы <PosEncashment> получено {0} объектов", list.Count);
            var res = list.OrderBy(x => x.From).ToList();
            return res;
        }

        public IEnumerable<ulong> LoadKeys()
        {
            var myTable = _databaseProvider.GetTable("SELECT * FROM PosEncashment");
            var list = new List<ulong>();
            foreach (DataRow record in myTable.Rows)
            {
                list.Add(Convert.ToUInt64(record[0]));
            }

            Logs.DataBase.Info("Из таблицы <PosEncashment> выбрано {0} ключей", list.Count);
            return list;
        }

        public PosEncashment Load(ulong ident)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Returns the current collection for an Mcc or throws ObjectNotFoundException, and never
        /// returns null. It looks in the table first and falls back to the reserve copy file,
        /// inserting the restored object when its Id is not in the table.
        /// </summary>
        public PosEncashment LoadCurent(byte mcc)
        {

            // Only rows whose Status column is 0 match, and when several match only the first one
            // is used.
            var dt = _databaseProvider.GetTable("SELECT * FROM PosEncashment WHERE Status = 0 AND Mcc = "+ mcc.ToString());
            PosEncashment res = null;
            string pe = "";
            if (dt.Rows.Count == 0) 
            {
                

                // With no matching row, the only remaining source is this Mcc's backup file;
                // without it the call throws.
                if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString()))
                {


                    try
                    {
                        using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString()))
                        {
                            pe = sr.ReadLine();
                            Logs.DataBase.Info("Была востановлена инкассация");

                        }

                        // A first line shorter than 10 characters counts as damaged, and the file
                        // is deleted so later calls do not retry it. That throw lands in the catch
                        // below, which logs it and throws a new ObjectNotFoundException. An empty
                        // file yields a null line, so the Length access fails and ends the same
                        // way.
                        if (pe.Length < 10)
                        {
                            Logs.DataBase.Warning("Резервная копия повреждена");
                            File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString());
                            throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current");
                        }
                        res = JsonConvert.DeserializeObject<PosEncashment>(pe);
                        if (res == null)
                        {
                            Logs.DataBase.Warning("Резервная копия повреждена");
                            File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString());
                            throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current");
                        }
                    }
                    catch (Exception e)
                    {
                        Logs.DataBase.Error(e.Message);
                        throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current");
                    }


                    var sql = string.Format(@"SELECT Count(*) FROM PosEncashment WHERE Id = {0}", res.Id);
                    // The restored object is inserted only when its Id is absent from the table,
                    // and Store inserts it with whatever Status the file holds. If that Id is
                    // already present, the backup is not used and the call throws.
                    if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) <= 0)
                    {
                        Store(res);
                        return res;

                    }
                    else
                        throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current");




                }
                else
                    throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current");
            }
                
            // A body that is not valid JSON, or that yields null or Id 0, is treated as broken.
            try { res = JsonConvert.DeserializeObject<PosEncashment>(dt.Rows[0][3].ToString()); }
            catch (JsonException) { res = null; }
            if (res == null || res.Id == 0)
            {
                // The broken row is deleted by its column-0 key when nothing could be read;
                // otherwise it is deleted by the body's Id, which is 0 in this branch.
                Remove(res == null ? Convert.ToUInt64(dt.Rows[0][0]) : res.Id);
                // Same restore as above, except that the existence check below also requires a
                // matching Mcc.
                if (File.Exists(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString()))
                {
                    


                    try
                    {
                        using (StreamReader sr = new StreamReader(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString()))
                        {
                            pe = sr.ReadLine();
                            Logs.DataBase.Info("Была востановлена инкассация");

                        }

                        if (pe.Length < 10)
                        {
                            Logs.DataBase.Warning("Резервная копия Pos{0} повреждена", mcc);
                            File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString());
                            throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current для Мсс=" + mcc.ToString());
                        }
                        res = JsonConvert.DeserializeObject<PosEncashment>(pe);
                        if (res == null)
                        {
                            Logs.DataBase.Warning("Резервная копия повреждена");
                            File.Delete(TotalStorage.Instance.WorkDir + "/ReserveCopies/PosEncashment" + (mcc).ToString());
                            throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current для Mcc=" + mcc.ToString());
                        }
                    }
                    catch (Exception e)
                    {
                        Logs.DataBase.Error(e.Message);
                        throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current для Мсс=" + mcc.ToString());
                    }


                    var sql = string.Format(@"SELECT Count(*) FROM PosEncashment WHERE Id = {0} AND Mcc = {1}", res.Id, mcc);
                    if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) <= 0)
                    {
                        Store(res);
                        return res;

                    }
                    else
                        throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current для Мсс=" + mcc.ToString());




                }
                else
                    throw new ObjectNotFoundException("Нет записей в таблице <PosEncashment> со статусом Current для Мсс=" + mcc.ToString());
            }
            
            // Reached only when the first matching row held a readable body with a nonzero Id.
            Logs.DataBase.Info("Из таблицы <PosEncashment> получена текущая инкассация объект c табличным идентификатором {0} для Mcc = {1}", res.Id, mcc);
            return res;
        }

        public IEnumerable<PosEncashment> LoadReady()
        {
            var stat = IncassationStatus.Ready;
            // Returns the ready collections of every Mcc in table order. The log counts table
            // rows.
            var dt = _databaseProvider.GetTable(string.Format(@"SELECT * FROM PosEncashment WHERE Status = {0}", (int)stat));
            PosEncashment d;
            var res = new List<PosEncashment>();
            foreach (DataRow record in dt.Rows)
            {

                d = JsonConvert.DeserializeObject<PosEncashment>(record[3].ToString());
                    res.Add(d);
                
            }
            Logs.DataBase.Info("Из таблицы <PosEncashment> получено {0} записей", dt.Rows.Count);
            return res;
        }

        public void Remove(PosEncashment data)
        {
            Remove(data.Id);
        }

        public void Remove(ulong ident)
        {
            // Deleting an unknown Id removes nothing and logs a count of 0. Reserve copy files are
            // not touched.
            long r = _databaseProvider.DeleteQuery(string.Format(@"DELETE FROM PosEncashment WHERE Id = {0}", ident));
            Logs.DataBase.Info("Из таблицы <PosEncashment> удалено {0} записей по идентификатору {1}", r, ident);
        }

        public PosEncashment GetLast()
        {
            throw new NotImplementedException("Данный метод не реализован");
        }

        //на Mcc
        public PosEncashment GetLast(byte mcc)
        {

            // All calls share one lock object, so only one caller at a time checks and creates a collection.
            lock (_getLastLocker)
            {

                PosEncashment data;
                try
                {
                    data = LoadCurent(mcc);
                }
                catch (ObjectNotFoundException ex)
                {
                    var res = new PosEncashment();
                    // The Id is the whole number of seconds from a fixed reference date to now.
                    // For example, 300,000,000.7 elapsed seconds gives Id 300000000.
                    res.Id = (ulong)Math.Abs((DateTime.Now.Subtract(new DateTime(2015, 1, 1)).TotalSeconds));
                    // From and To both start five minutes in the past, as text in 'yyyy-MM-dd
                    // HH:mm:ss' format.
                    res.From = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss");
                    res.To = DateTime.Now.AddMinutes(-5).ToString("yyyy-MM-dd HH:mm:ss");
                    res.Status = IncassationStatus.Current;
                    res.Mcc = mcc;
                    data = res;
                    // The Id is new, so Store takes the insert path and no backup file exists
                    // until the collection is next saved as current.
                    Store(data);
                // RemoveAll is called on TotalStorage.Instance.FreeBanknote each time a new
                // collection is started, and only then.
                TotalStorage.Instance.FreeBanknote.RemoveAll();
                    // The two-second pause happens while the lock is held. The next caller that
                    // has to create a collection computes its Id from a seconds count at least two
                    // higher, so it does not get this Id.
                    Thread.Sleep(2000);
                }
                return data;
            }
        }

        public void RemoveAll()
        {
            // Deletes the rows of every Mcc while leaving the reserve copy files on disk, so
            // LoadCurent can still restore a current collection from them.
            var sql = @"DELETE FROM PosEncashment";
            _databaseProvider.DeleteQuery(sql);
            Logs.DataBase.Info("В таблице <PosEncashment> удалены все строки");
        }
    }
}
