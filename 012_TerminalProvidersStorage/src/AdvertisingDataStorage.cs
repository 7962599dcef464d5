/*
 * Saves advertising content and login settings into a SQLite database through the injected
 * SQLiteDbProvider. Store replaces the whole Files table: it truncates the table, serializes each
 * Content item to JSON and inserts the strings in parameterized multi-row batches of up to 500.
 * SaveLoginPassword writes three key/value rows into the Settings table, inserting each key the
 * first time and updating it on later calls. Only Count, the array Store, RemoveAll and
 * SaveLoginPassword do work; the other interface members throw NotImplementedException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Terminal.Entities;

namespace Terminal.Providers.Storage
{
    public class AdvertisingDataStorage : IDataStorage<Content, long>
    {
        /// <summary>
        /// Set once by the constructor and used by every query method in the class.
        /// </summary>
        private SQLiteDbProvider _databaseProvider;

        public AdvertisingDataStorage(SQLiteDbProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }

        public int Count()
        {
            string query = $"SELECT Count(*) FROM Files";
            // A null scalar is reported as 0 rows rather than converted.
            object result = _databaseProvider.ScalarQuery(query);
            if (result != null)
                return Convert.ToInt32(result);
            return 0;
        }

        public void Store(Content[] content)
        {
            // An empty array returns here before the table is cleared, so the stored content is
            // kept.
            if (content.Length == 0)
                return;
            // Truncating first means that after a call the table holds only this array's items,
            // not a mix with earlier content.
            this.RemoveAll();
            StringBuilder buf = new StringBuilder(1000);
            List<string> names = new List<string>(500);
            List<object> values = new List<object>(500);
            buf.Append("INSERT INTO Files VALUES ");
            buf.Append("(@param0)");
            names.Add("@param0");
            // Item 0 opens the first batch outside the loop, so the loop can start at 1 and put a
            // comma before each later item.
            values.Add(JsonConvert.SerializeObject(content[0]));
            if (content.Length > 1)
            {
                for (int i = 1; i < content.Length; ++i)
                {
                    // Every 500th index sends the rows gathered so far and starts a new statement
                    // with this item. For 1200 items, indices 0–499 and 500–999 are sent here and
                    // 1000–1199 by the final insert, three statements in all. Parameter names keep
                    // the array index, so the second batch binds @param500 to @param999.
                    if (i % 500 == 0)
                    {
                        long insertResultResult =
                            _databaseProvider.UpdateInsertQuery(buf.ToString(), names.ToArray(), values.ToArray());
                        if (insertResultResult > 0)
                            Terminal.Service.Loging.Logs.DataBase.Info($"В таблицу <Files> вставлено строк {insertResultResult}");
                        buf.Clear();
                        names.Clear();
                        values.Clear();
                        buf.Append("INSERT INTO Files VALUES ");
                        buf.Append("(@param" + i + ")");
                        names.Add("@param" + i);
                        values.Add(JsonConvert.SerializeObject(content[i]));
                        continue;
                    }

                    buf.Append(",");
                    buf.Append("(@param" + i + ")");
                    names.Add("@param" + i);
                    values.Add(JsonConvert.SerializeObject(content[i]));
                }
            }

            // Sends the last, possibly partial batch; with 500 items or fewer this is the only
            // insert. Success is logged only when rows were affected.
            long insertResult = _databaseProvider.UpdateInsertQuery(buf.ToString(), names.ToArray(), values.ToArray());
            if (insertResult > 0)
            {
                Terminal.Service.Loging.Logs.DataBase.Info($"В таблицy Files вставлено {insertResult} записей");
                return;
            }
        }

        public void RemoveAll()
        {
            _databaseProvider.TruncateTable("Files");
        }

        public void SaveLoginPassword(string login, string password, string clientKey)
        {
            string query;
            // Each of the three keys runs the same count-then-write step on its own: a count of 0
            // inserts a ('Key', value) row and any other count updates the Value of the existing
            // row, so repeated calls keep one row per key.
            query = $"SELECT Count(*) FROM Settings WHERE `Key` = 'Login'";
            object result = _databaseProvider.ScalarQuery(query);
            if (Convert.ToInt32(result) == 0)
                query = "INSERT INTO Settings VALUES ('Login', @param0)";
            else query = "UPDATE Settings SET `Value` = @param0 WHERE `Key` = 'Login'";
            // The value is bound as a parameter while the key stays a literal in the SQL text.
            _databaseProvider.UpdateInsertQuery(query, new string[] {"@param0"}, new object[] {login});

            query = $"SELECT Count(*) FROM Settings WHERE `Key` = 'Password'";
            result = _databaseProvider.ScalarQuery(query);
            if (Convert.ToInt32(result) == 0)
                query = "INSERT INTO Settings VALUES ('Password', @param0)";
            else query = "UPDATE Settings SET `Value` = @param0 WHERE `Key` = 'Password'";
            _databaseProvider.UpdateInsertQuery(query, new string[] {"@param0"}, new object[] {password});

            query = $"SELECT Count(*) FROM Settings WHERE `Key` = 'ClientKey'";
            result = _databaseProvider.ScalarQuery(query);
            if (Convert.ToInt32(result) == 0)
                query = "INSERT INTO Settings VALUES ('ClientKey', @param0)";
            else query = "UPDATE Settings SET `Value` = @param0 WHERE `Key` = 'ClientKey'";
            _databaseProvider.UpdateInsertQuery(query, new string[] {"@param0"}, new object[] {clientKey});
        }

        /// <summary>
        /// The remaining interface members are not supported by this storage and throw when called.
        /// </summary>
        public void Store(Content data) { throw new NotImplementedException("Method AdvertisingDataStorage.Store(Content data) does not implemented"); }
        public void Store(Content data, long ident) { throw new NotImplementedException("Method AdvertisingDataStorage.Store(Content data, long ident) does not implemented"); }
        public IEnumerable<Content> Load() { throw new NotImplementedException("Method AdvertisingDataStorage.Load does not implemented"); }
        public IEnumerable<long> LoadKeys() { throw new NotImplementedException("Method AdvertisingDataStorage.LoadKeys does not implemented"); }
        public Content Load(long ident) { throw new NotImplementedException("Method AdvertisingDataStorage.Load(long ident) does not implemented"); }
        public void Remove(Content data) { throw new NotImplementedException("Method AdvertisingDataStorage.Remove(Content data) does not implemented"); }
        public void Remove(long ident) { throw new NotImplementedException("Method AdvertisingDataStorage.Remove(long ident) does not implemented"); }
        public Content GetLast() { throw new NotImplementedException("Method AdvertisingDataStorage.GetLast does not implemented"); }
    }
}
