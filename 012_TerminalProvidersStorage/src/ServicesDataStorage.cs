/*
 * Keeps Service objects in the SQLite table Services, with Id, SectionId, OperatorId and Status as
 * columns and the full object as JSON in Body. Store is an upsert that counts the rows with the Id
 * before choosing INSERT or UPDATE. UpdateAllServices first checks every incoming service with a
 * JSON round trip, replacing a failed one with its stored copy or dropping it. Only then does it
 * truncate the table and refill it in batches. Load() sets each object's Status from the Status
 * column, so a ChangeStatus call shows up there but not in Load(ident) or GetLast, which return
 * Body as stored.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    using Service = Terminal.Entities.Service;

    public class ServicesDataStorage : IDataStorage<Service, long>
    {
        private SQLiteDbProvider _databaseProvider;

        public ServicesDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }


        public int Count()
        {
            var sql = string.Format("SELECT Count(*) FROM Services");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
        }


        public void Store(Service data)
        {
            // A count above zero means the Id exists, so the update overload runs with data.Id as
            // the key.
            var sql = string.Format("SELECT Count(*) FROM Services WHERE Id = {0}", data.Id);
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) > 0)
            {
                Store(data, data.Id);
                return;
            }
            sql = string.Format("INSERT INTO Services (Id, SectionId, OperatorId, Status, Body) VALUES({0}, {1}, {2}, {3}, @param0)",
                data.Id, data.SectionId, data.OperatorId, (int)data.Status);
            long rowsInserted = _databaseProvider.UpdateInsertQuery(sql, new[] {"@param0"}, new object[] {JsonConvert.SerializeObject(data)});
            if (rowsInserted > 0)
                Logs.DataBase.Info("В таблицу <Servises> добавлено строку {0}", data.Id);
        }

        public void Store(Service data, long ident)
        {
            // The row is chosen by ident; the SectionId, OperatorId and Status columns are
            // rewritten together with Body so they match the JSON.
            var sql = string.Format("UPDATE Services SET SectionId = {0}, OperatorId = {1}, Status = {2}, Body = @param0 WHERE Id = {3}",
               data.SectionId, data.OperatorId, (int)data.Status, ident);
            _databaseProvider.UpdateInsertQuery(sql, new[] {"@param0"}, new object[] {JsonConvert.SerializeObject(data)});
            Logs.DataBase.Info("В таблице <Services> обновлено строку {0}", ident);
        }

        public void UpdateAllServices(Service[] services)
        {
            List<Service> correctList = new List<Service>(services);
            // Each service is serialized and read back, and only a failure in deserialization is
            // handled. The fallback is the copy already stored under the same Id. When there is
            // none, a report is sent and the entry is removed, and i-- makes the next pass look at
            // the item that moved into this index.
            for (short i = 0; i < correctList.Count; i++)
            {
                string js = JsonConvert.SerializeObject(correctList[i]);
                try
                {
                    correctList[i] = JsonConvert.DeserializeObject<Service>(js);
                }
                catch (Exception ex)
                {
                    try
                    {
                        correctList[i] = Load(correctList[i].Id);
                    }
                    catch (ObjectNotFoundException ex1)
                    {
                        TotalStorage.Instance.SendBugReport(new[] {"Service " + correctList[i].Id + " не корректно сформирован", ""}, 7);
                        correctList.RemoveAt(i);
                        i--;
                    }
                }
            }
             
            
            // When no service survives, the method returns before truncating, so the existing rows
            // stay.
            if (correctList.Count == 0)
                return;
            try
            {
                _databaseProvider.TruncateTable("Services");
                Logs.DataBase.Info("Сброшена таблица <Services>");
            }
            catch (Exception e)
            {
                return;
            }
            // Rows are sent in batches of at most 490. Each row i is bound to its own parameter
            // @param{i} holding its JSON, and ToValue(i) gets that same i. For 1000 services the
            // batches are rows 0–489, 490–979 and 980–999, that is 490, 490 and 20 rows; parameter
            // numbering keeps running across batches rather than restarting.
            StringBuilder query = new StringBuilder(10000);
            List<string> parameters = new List<string>(400);
            List<object> values = new List<object>(400);
            query.Append("INSERT INTO Services (Id, SectionId, OperatorId, Status, Body) VALUES ");
            // The insert below reads correctList, so any replacement or removal made above
            // reaches the table.
            query.Append(correctList[0].ToValue(0));
            parameters.Add("@param0");
            values.Add(JsonConvert.SerializeObject(correctList[0]));
            for (int i = 1; i < correctList.Count; i++)
            {
                // At each multiple of 490, the statement built so far is sent and a new one is
                // started with row i as its first tuple.
                if (i % 490 == 0)
                {
                    long rowsInserted = _databaseProvider.UpdateInsertQuery(query.ToString(), parameters.ToArray(), values.ToArray());
                    if (rowsInserted > 0)
                        Logs.DataBase.Info("В таблицу <Services> вставлено строк {0}", rowsInserted);
                    
                    query.Clear();
                    parameters.Clear();
                    values.Clear();
                    query.Append("INSERT INTO Services (Id, SectionId, OperatorId, Status, Body) VALUES ");
                    query.Append(correctList[i].ToValue(i));
                    parameters.Add("@param" + i);
                    values.Add(JsonConvert.SerializeObject(correctList[i]));
                }
                else
                {
                    query.Append(",");
                    query.Append(correctList[i].ToValue(i));
                    parameters.Add("@param" + i);
                    values.Add(JsonConvert.SerializeObject(correctList[i]));
                }
            }
            // Sends the last batch; it always holds at least one row because correctList is not
            // empty here.
            long rowsInserted1 = _databaseProvider.UpdateInsertQuery(query.ToString(), parameters.ToArray(), values.ToArray());
            if (rowsInserted1 > 0)
                Logs.DataBase.Info("В таблицу <Services> вставлено строк {0}", rowsInserted1);
        }

        public IEnumerable<Service> Load()
        {
            var sql = "SELECT * FROM Services";
            var query = _databaseProvider.GetTable(sql);
            var services = new List<Service> { };

            foreach (DataRow service in query.Rows)
            {
                var js = service["Body"].ToString();
                Service s = null;
                try
                {
                     s = JsonConvert.DeserializeObject<Service>(js);
                     // The Status from the column overrides the one in Body; byte.Parse accepts
                     // only 0 to 255.
                     s.Status = (ItemStatus)byte.Parse(service["Status"].ToString());
                }
                catch (JsonReaderException ex)
                {
                    Logs.BillingError.Warning("JSON строка {0} не десериализуется в объект", js);
                    TotalStorage.Instance.SendBugReport(new []{"JSON строка " + js +" не десериализуется в объект", ""}, 7);
                }
                    if (s != null)
                        services.Add(s);
            }
            // The count logged is of rows read, including any that were skipped.
            Logs.DataBase.Info("Из таблицы <Services> получено {0} записей", query.Rows.Count);
            return services;
        }

        public IEnumerable<long> LoadKeys()
        {
            var sql = "SELECT * FROM Services";
            DataTable query = _databaseProvider.GetTable(sql);
            var sections = new List<long>();

            foreach (DataRow section in query.Rows)
            {
                // The cast needs Id boxed as a long; otherwise it throws InvalidCastException.
                sections.Add((long)section["Id"]);
            }
            Logs.DataBase.Info("Из таблицы <Services> получено {0} ключей", query.Rows.Count);
            return sections;
        }

      
        public Service Load(long ident)
        {
            var obj = _databaseProvider.ScalarQuery(string.Format("SELECT Body FROM Services WHERE Id = {0}", ident));
            string s = null;
            if (obj != null)
                s = obj.ToString();
            if (s == null)
            {
                throw new ObjectNotFoundException(string.Format("Нет записи с идентификатором {0} в таблице <Service>", ident));
            }
            // Unlike Load(), the Status column is not applied here; the object is exactly as
            // stored in Body.
            Service service = JsonConvert.DeserializeObject<Service>(s);
            Logs.DataBase.Info("Из таблицы <Services> получен объект c табличным идентификатором {0}", ident);
            return service;
        }

        public void Remove(Service data)
        {
            Remove(data.Id);
        }

        public void Remove(long ident)
        {
            var rowsUpdated = _databaseProvider.DeleteQuery(String.Format("DELETE FROM Services WHERE Id = {0}", ident));
            Logs.DataBase.Info("Из таблицы <Services> удалено {0} записей по идентификатору {1}", rowsUpdated, ident);
        }

        public Service GetLast()
        {
            // Returns the row with the highest Id; no log line is written, unlike Load(ident).
            var obj = _databaseProvider.ScalarQuery("SELECT Body FROM Services WHERE Id = (SELECT max(Id) FROM Services)");
            string s = null;
            if (obj != null)
                s = obj.ToString();
            if (s == null)
                throw new ObjectNotFoundException("Нет записей в таблице <Service>");
            Service operators = JsonConvert.DeserializeObject<Service>(s);
            return operators;
        }

        public void RemoveAll()
        {
            var query = "DELETE FROM Services";
            _databaseProvider.DeleteQuery(query);
            Logs.DataBase.Info("В таблице <Services> удалены все строки");
        }


        /// <summary>
        /// Обновить статус услуги
        /// </summary>
        public bool ChangeStatus(ItemStatus status, long ident)
        {
            // Changes only the Status column, so Body keeps the old status. Returns true when the
            // provider reports at least one row updated, so an unknown ident gives false.
            var sql = string.Format("UPDATE Services SET Status = {0} WHERE Id = {1}", (int)status, ident);
            long rowsUpdated = _databaseProvider.UpdateInsert(sql);
            if (rowsUpdated > 0)
            {
                Logs.DataBase.Info("В таблице <Services> обновлено строку {0}", ident);
                return true;
            }
            else return false;
        }
    }
}
