/*
 * Keeps TechnicsAction records, each a uint Id and an action text, in the TechnicsAction table of
 * the provider it is given. Store upserts a single record: it counts rows with the Id, then either
 * updates the row or inserts a new one. UpdateAllTechnicalActions replaces the whole table,
 * sending the new records as multi-row INSERT statements of up to 500 rows each. The read methods
 * rebuild objects by column position, Id first and action text second, which matches the
 * column-less INSERT statements.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class TechnicsActionDataStorage : IDataStorage<TechnicsAction, uint>
    {
        private SQLiteDbProvider _databaseProvider;

        #region Public Methods

        public TechnicsActionDataStorage(SQLiteDbProvider provider)
        {
            _databaseProvider = provider;
        }

        public int Count()
        {
            var sql = "SELECT Count(*) FROM TechnicsAction";
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
        }


        public void Store(TechnicsAction data)
        {
            // A count above zero means the Id exists, so the work is handed to the update overload
            // with the record's own Id.
            String sql = $"SELECT Count(*) FROM TechnicsAction WHERE Id = {data.Id}";
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) > 0)
            {
                Store(data, data.Id);
            }
            else
            {
                // No column list is given, so the values must follow the table's column order: Id,
                // then the action text. Single quotes in the text are doubled for the SQL literal.
                sql = $"INSERT INTO TechnicsAction VALUES({data.Id}, '{data.TechnicianAction?.Replace("'", "''")}')";

                var res = _databaseProvider.UpdateInsert(sql, null);
                if (res > 0)
                    Logs.DataBase.Info("В таблицу <TechnicsAction> добавлено строку {0}", data.Id);
            }
        }

        public void Store(TechnicsAction data, uint ident)
        {
            // Only the action text is changed. The row is picked by ident, which may differ from
            // data.Id.
            var sql = $"UPDATE TechnicsAction SET Action = '{data.TechnicianAction?.Replace("'", "''")}' WHERE Id = {ident}";
            var res = _databaseProvider.UpdateInsert(sql, null);
            if (res > 0)
                Logs.DataBase.Info("В таблице <TechnicsAction> обновлено строкy {0}", ident);
        }
        
        public void UpdateAllTechnicalActions(TechnicsAction[] technicsActions)
        {
            // An empty array returns here before anything is touched, so the stored actions are
            // kept.
            if(technicsActions.Length == 0)
                return;
            // Если новые данные получены, то сбрасываем предыдущие
            try { _databaseProvider.TruncateTable("TechnicsAction");
                Logs.DataBase.Info("Сброшена таблица <TechnicsAction> ");
            } catch (Exception) { return; }

            // The builder is preallocated and reused across batches. The first record is appended
            // without a leading comma.
            var sb = new StringBuilder(10000);
            sb.Append("INSERT INTO TechnicsAction VALUES ");
            
            sb.Append(technicsActions[0].ToValue());
            for (var index = 1; index < technicsActions.Length; index++)
            {

                // Each index divisible by 500 flushes the statement built so far and starts a new
                // one. With 1200 actions, indexes 0–499 go out at index 500, 500–999 go out at
                // index 1000, and 1000–1199 go out after the loop.
                if (index % 500 == 0)
                {
                    var rows = _databaseProvider.UpdateInsert(sb.ToString(), null);
                    if (rows > 0)
                        Logs.DataBase.Info("В таблицу <TechnicsAction> вставлено строк {0}", rows);
                    sb.Clear();
                    sb.Append("INSERT INTO TechnicsAction VALUES ");
                    sb.Append(technicsActions[index].ToValue());
                }
                else
                {
                    sb.Append(",");
                    sb.Append(technicsActions[index].ToValue());
                }
            }
            // The final flush always runs, and it holds at least one record because an empty array
            // returned earlier.
            var rows1 = _databaseProvider.UpdateInsert(sb.ToString(), null);
            if (rows1 > 0)
                Logs.DataBase.Info("В таблицу <TechnicsAction> вставлено строк {0}", rows1);
        }

        public IEnumerable<TechnicsAction> Load()
        {
            var table = _databaseProvider.GetTable("SELECT * FROM TechnicsAction");

            var list = new List<TechnicsAction>();

            foreach (System.Data.DataRow r in table.Rows)
            {
                var technicsAction = new TechnicsAction();
                // Columns are read by position, so a change in column order would swap Id and
                // text.
                technicsAction.Id = Convert.ToUInt32(r[0]);
                technicsAction.TechnicianAction = r[1].ToString();
                list.Add(technicsAction);
            }

            Logs.DataBase.Info("Из таблицы <TechnicsAction> получено {0} объектов", list.Count);
            return list;
        }

        public IEnumerable<uint> LoadKeys()
        {
            throw new NotImplementedException("TechnicsActionDataStorage.LoadKeys is not implemented");
        }

        public TechnicsAction Load(uint ident)
        {
            var sql = $"SELECT Action FROM TechnicsAction WHERE Id = {ident}";

            // A null scalar means no row matched, which leads to ObjectNotFoundException. The
            // returned object carries only the text, and its Id stays at its default value.
            var res = _databaseProvider.ScalarQuery(sql);
            string technicalAction = null;
            if (res != null)
                technicalAction = res.ToString();

            if(technicalAction == null)
            {
                throw new ObjectNotFoundException($"Нет записей в таблице <TechnicsAction> с идентификатором {ident}");
            }

            var technicsAction = new TechnicsAction();
            technicsAction.TechnicianAction = technicalAction;
            Logs.DataBase.Info("Из таблицы <TechnicsAction> получен объект c табличным идентификатором {0}", ident);
            return technicsAction;
        }

        public void Remove(TechnicsAction data)
        {
            Remove(data.Id);
        }

        public void Remove(uint ident)
        {
            // The log line is written even when zero rows were deleted.
            var rows = _databaseProvider.DeleteQuery($"DELETE FROM TechnicsAction WHERE Id = {ident}");
            Logs.DataBase.Info("Из таблицы <TechnicsAction> удалено {0} записей по идентификатору {1}", rows, ident);
        }

        public TechnicsAction GetLast()
        {
            // The subquery picks the highest Id. An empty table still returns a table object, so
            // no exception is thrown, and a TechnicsAction with default values comes back.
            var table = _databaseProvider.GetTable("SELECT Id, Action FROM TechnicsAction WHERE Id = (SELECT max(Id) FROM TechnicsAction)");
            if(table == null)
            {
                throw new ObjectNotFoundException($"Нет записей в таблице <TechnicsAction>");
            }
            var technicsAction = new TechnicsAction();
            foreach (System.Data.DataRow r in table.Rows)
            {
                technicsAction.Id = Convert.ToUInt32(r[0]);
                technicsAction.TechnicianAction = r[1].ToString();
            }
            Logs.DataBase.Info("Из таблицы <TechnicsAction> получено последнюю запись по идентификатору " + technicsAction.Id.ToString());
            return technicsAction;
        }

        public void RemoveAll()
        {
            var sql = "DELETE FROM TechnicsAction";
            // The row count is not checked, so the log reports all rows removed even on an empty
            // table.
            _databaseProvider.DeleteQuery(sql);

                Logs.DataBase.Info("В таблице <TechnicsAction> удалены все строки");
        }

        #endregion
    }
}
