/*
 * Records banknotes in the FreeBanknotes table, each row holding an incass id, a JSON Body, a date
 * and a Status. Status 0 marks open rows: Load returns only those, and RemoveAll closes them by
 * setting Status to 1 instead of deleting them. LoadByIncass ignores Status, so it still reads
 * closed rows. Both readers go through GetList, which rebuilds objects from the Body column.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class FreeBanknoteStorage : IDataStorage<FreeBanknote, ulong>
    {
        private readonly SQLiteDbProvider _databaseProvider;

        public FreeBanknoteStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// Counts every row, open and closed alike.
        /// </summary>
        public int Count()
        {
            string sql = string.Format("SELECT Count(*) FROM FreeBanknotes");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
        }

        public void Store(FreeBanknote data)
        {
            // IncassGuid, the date as yyyy-MM-dd HH:mm:ss and Status are written into the SQL
            // text, and only Body goes in as a parameter. GetList parses Body as FreeBanknote
            // JSON, so data.ToString must produce that JSON for Load to read the row back.
            string sql = string.Format("INSERT INTO FreeBanknotes (IdIncass, Body, Date, Status) VALUES({0}, @param1, '{1}', {2})", data.IncassGuid, data.Date.ToString("yyyy-MM-dd HH:mm:ss"), data.Status);
            SqliteParameter parameter = new SqliteParameter("@param1", data.ToString());
            if (_databaseProvider.UpdateInsert(sql, parameter) > 0)
                Logs.DataBase.Info("Вставили в таблицу FreeBanknotes 1 запись");
        }

        public void Store(FreeBanknote data, ulong ident)
        {
            throw new NotImplementedException("Method FreeBanknoteStorage.Store(FreeBanknote data, ulong ident) does not implemented");
        }

        public IEnumerable<FreeBanknote> Load()
        {
            string sql = "SELECT Body FROM FreeBanknotes WHERE Status = 0";
            return GetList(_databaseProvider.GetTable(sql));
        }

        public IEnumerable<ulong> LoadKeys()
        {
            throw new NotImplementedException("Method FreeBanknoteStorage.LoadKeys does not implemented");
        }

        public FreeBanknote Load(ulong ident)
        {
            throw new NotImplementedException("Method FreeBanknoteStorage.Load(ulong ident) does not implemented");
        }

        public IEnumerable<FreeBanknote> LoadByIncass(ulong ident)
        {
            string sql = string.Format("SELECT Body FROM FreeBanknotes WHERE IdIncass = {0}", ident);
            return GetList(_databaseProvider.GetTable(sql));
        }

        public void Remove(FreeBanknote data)
        {
            throw new NotImplementedException("Method FreeBanknoteStorage.Remove(FreeBanknote data) does not implemented");
        }

        public void Remove(ulong ident)
        {
        }

        public FreeBanknote GetLast()
        {
            throw new NotImplementedException("Method FreeBanknoteStorage.GetLast does not implemented");
        }

        public void RemoveAll()
        {
            Close();
        }

        # region Helpers
        /// <summary>
        /// Reads only the first column of each row, so callers must select Body alone; each Body is
        /// deserialized as JSON into one banknote.
        /// </summary>
        private IEnumerable<FreeBanknote> GetList(DataTable table)
        {
            List<FreeBanknote> result = new List<FreeBanknote>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                result.Add(JsonConvert.DeserializeObject<FreeBanknote>(row[0].ToString()));
            }
            return result;
        }

        private void Close()
        {
            // Only open rows change; rows already closed stay as they are, and the log reports how
            // many were closed.
            string sql = "UPDATE FreeBanknotes SET Status = 1 WHERE Status = 0";
            long result = _databaseProvider.UpdateInsert(sql);
            if (result > 0)
                Logs.DataBase.Info("В таблице FreeBanknotes изменено {0} записей", result);
        }
        # endregion
    }
}
