/*
 * Keeps POS merchant records, a Cliche text plus an Mcc code, in the PosMerchant table of a SQLite
 * database via the injected SQLiteDbProvider. Load reads every row back into PosMerchant objects.
 * Store inserts one merchant with bound parameters, Remove deletes matching rows and RemoveAll
 * deletes all of them. UpdateAllMerchant replaces the table contents by truncating it and
 * inserting each merchant's ToValue() text in multi-row batches of up to 400.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Terminal.Entities;

namespace Terminal.Providers.Storage
{
    public class PosMerchantDataStorage : IDataStorage<PosMerchant, int>
    {
        private SQLiteDbProvider _databaseProvider;

        public PosMerchantDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        public int Count()
        {
            string query = $"SELECT Count(*) FROM PosMerchant";
            // Convert.ToInt32 turns a null scalar into 0, so a missing result reads as no rows.
            return Convert.ToInt32(_databaseProvider.ScalarQuery(query));
        }

        public IEnumerable<PosMerchant> Load()
        {
            string query = $"SELECT * FROM PosMerchant";
            DataTable merch = _databaseProvider.GetTable(query);
            List<PosMerchant> merchants = new List<PosMerchant>(10);
            foreach (DataRow rec in merch.Rows)
            {
                // Column 0 is read as the Cliche text and column 1 as the Mcc. Convert.ToByte
                // requires the Mcc to be in 0..255; a larger value throws OverflowException.
                merchants.Add(new PosMerchant(Convert.ToByte(rec[1]), rec[0].ToString()));
            }

            Terminal.Service.Loging.Logs.DataBase.Debug($"Выгрузили {merchants.Count} записей из таблицы <PosMerchant>");
            return merchants;
        }

        public void Remove(PosMerchant data)
        {
            string query;
            // Both values are written into the SQL text. Single quotes in Cliche are doubled so
            // the literal stays closed, and a null Cliche formats as an empty string, matching
            // rows whose Cliche is ''. Only rows matching both Cliche and Mcc are deleted.
            query = string.Format("DELETE FROM PosMerchant WHERE Cliche = '{0}' AND Mcc = {1}",
                data.Cliche?.Replace("'", "''"), data.Mcc);
            long insRes = _databaseProvider.DeleteQuery(query);
            if (insRes > 0)
                Terminal.Service.Loging.Logs.DataBase.Info($"Из таблицы PosMerchant удалено {insRes} записей");
        }

        public void RemoveAll()
        {
            string query;
            query = string.Format("DELETE FROM PosMerchant");
            long insRes = _databaseProvider.DeleteQuery(query);
            if (insRes > 0)
                Terminal.Service.Loging.Logs.DataBase.Info($"Из таблицы PosMerchant удалено {insRes} записей");
        }

        public void UpdateAllMerchant(PosMerchant[] merchants)
        {
            try
            {
                // Truncation happens before the length check, so an empty array still leaves the
                // table empty. If truncation throws, the method returns without inserting
                // anything.
                _databaseProvider.TruncateTable("PosMerchant");
                Terminal.Service.Loging.Logs.DataBase.Info($"Сброшена таблица <PosMerchant>");
            }
            catch (Exception e)
            {
                return;
            }

            if (merchants.Length == 0)
                return;

            StringBuilder buf = new StringBuilder(10000);
            buf.Append("INSERT INTO PosMerchant (Cliche, Mcc) VALUES ");
            buf.Append(merchants[0].ToValue());
            long insertResult;
            for (int i = 1; i < merchants.Length; ++i)
            {
                // Every 400th index sends the current statement and starts a new one with this
                // merchant; 1000 merchants go out as 400, 400 and 200 rows. No parameters are
                // passed, since each merchant's values come from ToValue() inside the SQL text.
                if (i % 400 == 0)
                {
                    insertResult = _databaseProvider.UpdateInsert(buf.ToString(), null);
                    if (insertResult > 0)
                        Terminal.Service.Loging.Logs.DataBase.Info($"В таблицу <PosMerchant> вставлено строк {insertResult}");
                    buf.Clear();
                    buf.Append("INSERT INTO PosMerchant (Cliche, Mcc) VALUES ");
                    buf.Append(merchants[i].ToValue());
                    continue;
                }

                buf.Append(",");
                buf.Append(merchants[i].ToValue());
            }

            insertResult = _databaseProvider.UpdateInsert(buf.ToString(), null);
            if (insertResult > 0)
                Terminal.Service.Loging.Logs.DataBase.Info($"В таблицу <PosMerchant> вставлено строк {insertResult}");
        }

        public void Store(PosMerchant data)
        {
            string query;
            query = "INSERT INTO PosMerchant (Cliche, Mcc) VALUES (@param0, @param1)";
            string[] names = new string[] {"@param0", "@param1"};
            // Unlike the batch path, this insert binds Cliche and Mcc as parameters.
            object[] values = new object[] {data.Cliche, data.Mcc};
            long insRes = _databaseProvider.UpdateInsertQuery(query, names, values);
            if (insRes > 0)
                Terminal.Service.Loging.Logs.DataBase.Info($"В таблице PosMerchant вставлено {insRes} записей");
        }

        public void Store(PosMerchant data, int ident) { throw new NotImplementedException("Method PosMerchantDataStorage.Store(PosMerchant data, int ident) does not implemented"); }
        public IEnumerable<int> LoadKeys() { throw new NotImplementedException("Method PosMerchantDataStorage.LoadKeys does not implemented"); }
        public PosMerchant Load(int ident) { throw new NotImplementedException("Method PosMerchantDataStorage.Load(int ident) does not implemented"); }
        public void Remove(int ident) { throw new NotImplementedException("Method PosMerchantDataStorage.Remove(int ident) does not implemented"); }
        public PosMerchant GetLast() { throw new NotImplementedException("Method PosMerchantDataStorage.GetLast does not implemented"); }
    }
}
