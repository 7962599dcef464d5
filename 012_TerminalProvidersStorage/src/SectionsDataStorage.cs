/*
 * Keeps Section objects in the SQLite table Sections, one row per Id, with Id and Status as plain
 * columns and the whole object serialized to JSON in Body. Every read rebuilds objects from Body
 * alone, so the Status column is only a copy written alongside it. Single-object writes are
 * upserts: Store counts the rows with the Id and then either inserts or hands off to the update
 * overload. UpdateAllSections replaces the whole table by truncating it and sending one multi-row
 * INSERT. All queries share the provider passed to the constructor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class SectionsDataStorage : IDataStorage<Section, long>
    {
        /// <summary>
        /// Provider supplied by the caller; this class never creates or disposes it.
        /// </summary>
        private SQLiteDbProvider _databaseProvider;

        public SectionsDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        public int Count()
        {
            var sql = string.Format("SELECT Count(*) FROM Sections");
            return  Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
        }


        public void Store(Section data)
        {
            // Upsert check: a count above zero means the row exists, so the update overload runs
            // with data.Id as the key.
            var sql = string.Format("SELECT Count(*) FROM Sections WHERE Id = {0}", data.Id);
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) > 0)
            {
                Store(data, data.Id);
                return;
            }
            // Id and Status are formatted into the SQL text, Status as its enum's integer value;
            // only the JSON Body is passed as the bound parameter @param0.
            sql = string.Format("INSERT INTO Sections (Id, Status, Body) VALUES({0}, {1}, @param0)",
                data.Id, (int)data.Status);
            long rowsInserted= _databaseProvider.UpdateInsertQuery(sql, new[] {"@param0"}, new object[] {JsonConvert.SerializeObject(data)});
            if (rowsInserted > 0)
                Logs.DataBase.Info("В таблицу <Sections> добавлено строку: ", data.Id);
        }

        /// <summary>
        /// The row is picked by ident, not by data.Id, while the JSON written to Body still carries
        /// data.Id. The provider's result is not checked, so an ident with no row changes nothing
        /// and the log line is still written.
        /// </summary>
        public void Store(Section data, long ident)
        {
            var sql = string.Format("UPDATE Sections SET Status = {0}, Body = @param0 WHERE Id = {1}",
                (int)data.Status, ident);
            _databaseProvider.UpdateInsertQuery(sql, new[] {"@param0"}, new object[] {JsonConvert.SerializeObject(data)});
            Logs.DataBase.Info("В таблице <Sections> обновлено строку {0}", data.Id);
        }

        public void UpdateAllSections(Section[] sections)
        {
            try
            {
                // Truncation comes first; if it throws, the method returns without inserting and
                // the table is left as the provider left it.
                _databaseProvider.TruncateTable("Sections");
                Logs.DataBase.Info("Сброшена таблица <Sections>");
            }
            catch (Exception e)
            {
                return;
            }
            StringBuilder insertQuery = new StringBuilder(10000);
            insertQuery.Append("INSERT INTO Sections (Id, Status, Body) VALUES ");
            // An empty array leaves the table empty, since there are no rows to insert.
            if (sections.Length == 0)
                return;
            // All rows go into one statement: three sections give VALUES t0,t1,t2, where each t is
            // the text from ToValue. No parameters are bound, so that text has to carry every
            // column value itself.
            insertQuery.Append(sections[0].ToValue());
            for (int i = 1; i < sections.Length; i++)
            {
                
                insertQuery.Append(",");
                insertQuery.Append(sections[i].ToValue());

            }
            long rowsInserted = _databaseProvider.UpdateInsert(insertQuery.ToString(), null);
            if (rowsInserted > 0)
                Logs.DataBase.Info("В таблицу <Sections> вставлено строк {0}", rowsInserted);
        }

        public IEnumerable<Section> Load()
        {
            var sql = "SELECT * FROM Sections";
            DataTable query =  _databaseProvider.GetTable(sql);
            var sections = new List<Section>();
          
            foreach (DataRow section in query.Rows)
            {
                try
                {
                    sections.Add(JsonConvert.DeserializeObject<Section>(section["Body"].ToString()));
                }
                catch (Exception ex)
                {
                    // One Body that fails to deserialize wipes the whole table and returns an
                    // empty result, discarding the sections already read in this call.
                    RemoveAll();
                    return new Section[0];
                }
            }
            Logs.DataBase.Info("Из таблицы <Sections> получено {0} строк", query.Rows.Count);
            return sections;
        }

   
        public IEnumerable<long> LoadKeys()
        {
            var sql = "SELECT * FROM Sections";
            DataTable query = _databaseProvider.GetTable(sql);
            var sections = new List<long>();

            foreach (DataRow section in query.Rows)
            {
                // The cast needs the provider to return Id boxed as a long; any other boxed type
                // throws InvalidCastException.
                sections.Add((long)section["Id"]);
            }
            Logs.DataBase.Info("Из таблицы <Sections> получено {0} ключей", query.Rows.Count);
            return sections;
        }

        public Section Load(long ident)
        {
            var obj = _databaseProvider.ScalarQuery(string.Format("SELECT Body FROM Sections WHERE Id = {0}",ident));
            string s = null;
            if (obj != null)
                s = obj.ToString();
            // A null scalar means there is no row with that Id, and this is reported as
            // ObjectNotFoundException.
            if (s == null)
            {
                throw new ObjectNotFoundException(string.Format("Нет записи {0} в таблице <Section>", ident));
            }
            Section section = JsonConvert.DeserializeObject<Section>(s);
            Logs.DataBase.Info("Из таблицы <Sections> получен объект c табличным идентификатором {0}", ident);

            return section;
        }


        public void Remove(Section data)
        {
            var rowsUpdated = _databaseProvider.DeleteQuery(String.Format("DELETE FROM Sections WHERE Id = {0}", data.Id));
            Logs.DataBase.Info("Из таблицы <Sections> удалено {0} записей по идентификатору {1}", rowsUpdated, data.Id);
        }

        public void Remove(long ident)
        {
            var rowsUpdated = _databaseProvider.DeleteQuery(String.Format("DELETE FROM Sections WHERE Id = {0}", ident));
            Logs.DataBase.Info("Из таблицы <Sections> удалено {0} записей по идентификатору {1}", rowsUpdated, ident);

        }

        public Section GetLast()
        {
            // Picks the row with the highest Id, which is not necessarily the one stored most
            // recently; an empty table yields no row and the exception below.
            var obj = _databaseProvider.ScalarQuery("SELECT Body FROM Sections WHERE Id = (SELECT max (Id) FROM Sections)");
            string s = null;
            if (obj != null)
                s = obj.ToString();
            if (s == null)
            {
                throw new ObjectNotFoundException("Нет записей в таблице <Section>");
            }
            Section operators = JsonConvert.DeserializeObject<Section>(s);
            Logs.DataBase.Info("Из таблицы <Sections> получена последняя запись с идентификатором {0}", operators.Id);
            return operators;
        }

        public void RemoveAll()
        {
            // Plain DELETE of every row; Load calls this when a stored Body cannot be
            // deserialized.
            var query = "DELETE FROM Sections";
            _databaseProvider.DeleteQuery(query);
            Logs.DataBase.Info("В таблице <Sections> удалены все строки");
        }
    }
}
