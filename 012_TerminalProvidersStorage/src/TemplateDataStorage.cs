/*
 * Stores TemplateGroup objects as Newtonsoft JSON in the Body column of the TemplatesGroup table,
 * keyed by TemplateId. Store checks whether the key exists and then either updates the body or
 * inserts a new row. Every read path turns Body back into a TemplateGroup with JsonConvert.
 * Missing rows in Load(id) and GetLast raise ObjectNotFoundException. LoadKeys reads only the Id
 * column.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class TemplateDataStorage : IDataStorage<TemplateGroup, long>
    {
        #region Private Properties

        private SQLiteDbProvider _databaseProvider;

        #endregion

        #region Public Methods

        public TemplateDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }
        
        public int Count()
        {
            var sql = $"SELECT Count(*) FROM TemplatesGroup";
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sql));

        }
        public void Store(TemplateGroup data)
        {
            // A count above zero sends the work to the update overload keyed by the group's own
            // TemplateId.
            string sql = $"SELECT Count(*) FROM TemplatesGroup WHERE Id = {data.TemplateId}";
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) > 0)
            {
                Store(data, data.TemplateId);
            }
            else
            {
                // Apostrophes inside the JSON are doubled for the SQL literal. For example, "it's"
                // is sent as it''s and stored back as it's.
                sql = $"INSERT INTO TemplatesGroup (Id, Body) VALUES({data.TemplateId}, '{JsonConvert.SerializeObject(data).Replace("'", "''")}')";
                var res = _databaseProvider.UpdateInsert(sql, null);
                if (res > 0)
                    Logs.DataBase.Info("В таблицу <TemplatesGroup> добавлено строку {0}", res);
            }
        }

        public void Store(TemplateGroup data, long ident)
        {
            var sql = $"UPDATE TemplatesGroup SET Body = '{JsonConvert.SerializeObject(data).Replace("'", "''")}' WHERE Id = {ident}";
            var res = _databaseProvider.UpdateInsert(sql, null);
            // Logs the affected row count every time, including 0 when no row has that Id.
            Logs.DataBase.Info("В таблице <TemplatesGroup> обновлено строку {0}", res);
        }

        public IEnumerable<TemplateGroup> Load()
        {
            var table = _databaseProvider.GetTable("SELECT * FROM TemplatesGroup");

            var list = new List<TemplateGroup>();

            foreach (System.Data.DataRow r in table.Rows)
            {
                string value = r["Body"].ToString();
                var o = JsonConvert.DeserializeObject<TemplateGroup>(value);
                list.Add(o);
            }

            // The reported count comes from the table rows. It matches the list because every row
            // adds one item or throws.
            Logs.DataBase.Info("Из таблицы <TemplatesGroup> получено {0} записей", table.Rows.Count);
            return list;
        }

        public IEnumerable<long> LoadKeys()
        {
            var table = _databaseProvider.GetTable("SELECT * FROM TemplatesGroup");

            var list = new List<long>();

            foreach (System.Data.DataRow r in table.Rows)
            {
                // The unboxing cast needs the Id value to come back boxed as a 64-bit integer; any
                // other boxed type throws InvalidCastException.
                list.Add((long)r["Id"]);
            }

            Logs.DataBase.Info("Из таблицы <TemplatesGroup> получено {0} ключей", table.Rows.Count);
            return list;
        }

        public TemplateGroup Load(long ident)
        {
            var sql = $"SELECT Body FROM TemplatesGroup WHERE Id = {ident}";

            var res = _databaseProvider.ScalarQuery(sql);
            string value = null;
            if (res != null)
                value = res.ToString();

            // A null scalar means no row has this Id.
            if(value == null)
            {
                throw new ObjectNotFoundException($"Нет записи с идентификатором {ident} в таблице <TemplatesGroup>");
            }

            var data = JsonConvert.DeserializeObject<TemplateGroup>(value);
            Logs.DataBase.Info("Из таблицы <TemplatesGroup> получена запись c табличным идентификатором {0}", ident);
            return data;
        }

        public void Remove(Operator data)
        {
            // Deletes the TemplatesGroup row whose Id equals the operator's Id widened to long.
            Remove((long)data.Id);
        }

        public void Remove(long ident)
        {
            var rows = _databaseProvider.DeleteQuery($"DELETE FROM TemplatesGroup WHERE Id = {ident}");
            Logs.DataBase.Info("Из таблицы <TemplatesGroup> удалено {0} записей по идентификатору {1}", rows, ident);
        }

        public TemplateGroup GetLast()
        {
            // The subquery selects the body of the highest Id. With an empty table the scalar is
            // null and an exception follows.
            var res = _databaseProvider.ScalarQuery("SELECT Body FROM TemplatesGroup WHERE Id = (SELECT max(Id) FROM TemplatesGroup)");
            string value = null;
            if (res != null)
                value = res.ToString();
            if(value == null)
            {
                throw new ObjectNotFoundException($"Нет записей в таблице <TemplatesGroup>");
            }
            var final = JsonConvert.DeserializeObject<TemplateGroup>(value);
            // The logged id is the TemplateId from the deserialized JSON, not the table's Id
            // column.
            Logs.DataBase.Info("Из таблицы <TemplatesGroup> получена последняя запись с идентификатором {0}", final.TemplateId);
            return final;
        }

        public void RemoveAll()
        {
            var sql = "DELETE FROM TemplatesGroup";
            _databaseProvider.DeleteQuery(sql);

                // Logged without checking the delete result.
                Logs.DataBase.Info("В таблице <TemplatesGroup> удалены все строки");
        }

        public void Remove(TemplateGroup data)
        {
            Remove(data.TemplateId);
        }

        public bool ChangeStatus(ItemStatus status, long ident)
        {
            return true;
        }

        #endregion
    }
}
