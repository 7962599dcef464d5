/*
 * Keeps operators in the SQLite table Operators, one row per operator. Each row has Id, SectionId
 * and Status columns beside a Body column holding the operator serialized with
 * JsonConvert.SerializeObject. It mirrors the item storage: Store inserts or updates depending on
 * whether the Id exists, and UpdateAllOperators replaces the whole table in batches of 490 rows.
 * The Status column changed by ChangeStatus overrides the status from Body only in Load(). Missing
 * records raise the ObjectNotFoundException declared beside the item storage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Terminal.Entities;
using System.Data;
using Terminal.Service.Loging;
using Newtonsoft.Json;

namespace Terminal.Providers.Storage
{
    public class OperatorsDataStorage : IDataStorage<Operator, long>
    {
        /// <summary>
        /// The provider used by every query; it is assigned only in the constructor.
        /// </summary>
        SQLiteDbProvider _databaseProvider;

        public OperatorsDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// Возвращает количество объектов в хранилище
        /// </summary>
        /// <returns>Количество объектов хранилища</returns>
        public int Count()
        {
            string query = string.Format("SELECT Count(*) FROM Operators");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(query));
        }

        /// <summary>
        /// Добавляет объект в хранилище
        /// </summary>
        /// <param name="data">Объект</param>
        public void Store(Operator data)
        {
            // An existing Id goes to the update overload, and only a new Id is inserted. Body is
            // bound as param0, while the other columns are formatted into the SQL.
            string query = string.Format("SELECT Count(*) FROM Operators WHERE Id = {0}", data.Id);
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(query)) > 0)
            {
                Store(data, data.Id);
            }
            else
            {
                query = string.Format("INSERT INTO Operators (Id, SectionId, Status, Body) VALUES({0}, {1}, {2}, @param0)", data.Id, data.SectionId, (int)data.Status);
                string[] paramNames = new string[] { "param0" };
                object[] paramValues = new object[] { JsonConvert.SerializeObject(data) };
                long createResult = _databaseProvider.UpdateInsertQuery(query, paramNames, paramValues);
                // Logs the affected row count rather than the operator Id, and only when the count
                // is positive.
                if (createResult > 0) Logs.DataBase.Info("В таблицу <Operators> добавлено строку {0}", createResult);
            }
        }

        /// <summary>
        /// Обновляет все операторы в хранилище
        /// </summary>
        /// <param name="operators">Массив Operator</param>
        public void UpdateAllOperators(Operator[] operators)
        {
            // A copy of the input, so failed entries can be replaced or removed without changing
            // the caller's array.
            List<Operator> newOperators = new List<Operator>(operators);

            for (short i = 0; i < newOperators.Count; i++)
            {
                // Round trip through JSON with the same serializer used for Body. A
                // deserialization failure swaps in the copy already stored under the same Id, and
                // unlike the item storage the exception is not logged.
                string json = JsonConvert.SerializeObject(newOperators[i]);
                try
                {
                    newOperators[i] = JsonConvert.DeserializeObject<Operator>(json);
                }
                catch (Exception)
                {
                    try
                    {
                        newOperators[i] = Load(newOperators[i].Id);
                    }
                    catch (ObjectNotFoundException)
                    {
                        // Without a stored copy, the operator is reported and removed. The i--
                        // keeps the loop from skipping the next operator, which now sits at index
                        // i.
                        TotalStorage.Instance.SendBugReport(new string[] { "Operator " + newOperators[i].Id.ToString() + " не корректно сформирован", "" }, 7);
                        newOperators.RemoveAt(i);
                        i--;
                    }
                }
            }

            // Returning here before the truncate keeps the existing rows when no operator
            // survived.
            if (newOperators.Count == 0) return;

            try
            {
                // If truncating throws, the method ends without inserting anything.
                _databaseProvider.TruncateTable("Operators");
                Logs.DataBase.Info("Сброшена таблица <Operators> ");
            }
            catch (Exception)
            {
                return;
            }
            operators = newOperators.ToArray();
            StringBuilder sb = new StringBuilder(10000);
            List<string> paramNames = new List<string>(400);
            List<object> paramValues = new List<object>(400);
            // Each INSERT holds at most 490 rows, with each Body bound as @param plus the
            // operator's index, the same index passed to ToValue. Example with 500 operators:
            // indexes 0–489 are written in the flush at i = 490, and 490–499 in the final write.
            sb.Append("INSERT INTO Operators (Id, SectionId, Status, Body) VALUES ");
            // The list is never empty here, since an empty one returns before the truncate.
            sb.Append(operators[0].ToValue(0));
            paramNames.Add("@param0");
            paramValues.Add(JsonConvert.SerializeObject(operators[0]));
            for (int i = 1; i < operators.Length; i++)
            {
                // At each multiple of 490, the statement built so far is written and a new one
                // begins with this operator, without a leading comma.
                if (i % 490 == 0)
                {
                    long writeResult = _databaseProvider.UpdateInsertQuery(sb.ToString(), paramNames.ToArray(), paramValues.ToArray());
                    if (writeResult > 0) Logs.DataBase.Info("В таблицу <Operators> вставлено строк {0}", writeResult);
                    sb.Clear();
                    paramNames.Clear();
                    paramValues.Clear();
                    sb.Append("INSERT INTO Operators (Id, SectionId, Status, Body) VALUES ");
                    sb.Append(operators[i].ToValue(i));
                    paramNames.Add("@param" + i);
                    paramValues.Add(JsonConvert.SerializeObject(operators[i]));
                }
                else
                {
                    sb.Append(",");
                    sb.Append(operators[i].ToValue(i));
                    paramNames.Add("@param" + i);
                    paramValues.Add(JsonConvert.SerializeObject(operators[i]));
                }
            }
            // The final batch holds at least one operator, because each batch starts with one. Its
            // count is logged only when positive.
            long lastResult = _databaseProvider.UpdateInsertQuery(sb.ToString(), paramNames.ToArray(), paramValues.ToArray());
            if(lastResult > 0) Logs.DataBase.Info("В таблицу <Operators> вставлено строк {0}", lastResult);
        }

        /// <summary>
        /// Обновляет объект в хранилище с указанным идентификатором
        /// </summary>
        /// <param name="data">Объект для замены</param>
        /// <param name="ident">Идентификатор объекта для замены</param>
        public void Store(Operator data, long ident)
        {
            // Only the row with Id equal to ident changes, and the Id column is left alone. The
            // log reports the affected row count rather than an Id.
            string query = string.Format("UPDATE Operators SET SectionId = {0}, Status = {1}, Body = @param0 WHERE Id = {2}", data.SectionId, (int)data.Status, ident);
            string[] paramNames = new string[] { "param0" };
            object[] paramValues = new object[] { JsonConvert.SerializeObject(data) };
            long deleteResult = _databaseProvider.UpdateInsertQuery(query, paramNames, paramValues);
            Logs.DataBase.Info("В таблице <Operators> обновлено строку {0}", deleteResult);
        }

        /// <summary>
        /// Возвращает последовательность объектов
        /// </summary>
        /// <returns>Последовательность объектов хранилища</returns>
        public IEnumerable<Operator> Load()
        {
            DataTable reader = _databaseProvider.GetTable("SELECT * FROM Operators");
            List<Operator> operatorList = new List<Operator>();

            foreach (DataRow row in reader.Rows)
            {
                // The Status column overrides the status in Body, since ChangeStatus writes only
                // that column. If the status parse fails, the operator is still kept with its Body
                // status. A JsonReaderException is reported but not logged, and it skips the row.
                string json = row["Body"].ToString();
                Operator oper = null;
                try
                {
                    oper = JsonConvert.DeserializeObject<Operator>(json);
                    oper.Status = (ItemStatus)byte.Parse(row["Status"].ToString());
                }
                catch (JsonReaderException)
                {
                    TotalStorage.Instance.SendBugReport(new string[] { "JSON строка " + json + " не десериализуется в объект", "" }, 7);
                }
                catch (Exception er)
                {
                    Logs.AppError.Warning(er.ToString());
                }
                if (oper != null) operatorList.Add(oper);
            }
            // The count logged is the number of rows read, including rows skipped above.
            Logs.DataBase.Info("Из таблицы <Operators> получено {0} записей", reader.Rows.Count);
            return operatorList;
        }

        public IEnumerable<long> LoadKeys()
        {
            DataTable reader = _databaseProvider.GetTable("SELECT * FROM Operators");
            List<long> operatorList = new List<long>();
            
            foreach (DataRow row in reader.Rows)
            {
                // Unboxing requires the Id column to hold an Int64; another type throws
                // InvalidCastException.
                operatorList.Add((long)row["Id"]);
            }
            Logs.DataBase.Info("Из таблицы <Operators> получено {0} ключей", reader.Rows.Count);
            return operatorList;
        }

        /// <summary>
        /// Возвращает объект с указанным идентификатором
        /// </summary>
        /// <param name="ident">Идентификатор объекта хранилища</param>
        /// <returns>Объект Operator</returns>
        public Operator Load(long ident)
        {
            // No row gives a null scalar and therefore ObjectNotFoundException, which
            // UpdateAllOperators catches to drop a broken operator. The returned status is the one
            // in Body, not the Status column.
            object json = _databaseProvider.ScalarQuery(string.Format("SELECT Body FROM Operators WHERE Id = {0}", ident));
            string body = null;
            if (json != null) body = json.ToString();
            if (body == null)
            {
                throw new ObjectNotFoundException(string.Format("Нет записи с идентификатором {0} в таблице <Operator>", ident));
            }
            Operator oper = JsonConvert.DeserializeObject<Operator>(body);
            Logs.DataBase.Info("Из таблицы <Operators> получена запись c табличным идентификатором {0}", ident);
            return oper;
        }

        /// <summary>
        /// Удаляет объект из хранилища по иденитификатору
        /// </summary>
        /// <param name="data">Объект для удаления</param>
        public void Remove(Operator data)
        {
            Remove(data.Id);
        }

        /// <summary>
        /// Удаляет объекты из хранилища по заданному иденитификатору
        /// </summary>
        /// <param name="ident">Иденитификатор объекта хранилища</param>
        public void Remove(long ident)
        {
            long deleteResult = _databaseProvider.DeleteQuery(string.Format("DELETE FROM Operators WHERE Id = {0}", ident));
            Logs.DataBase.Info("Из таблицы <Operators> удалено {0} записей по идентификатору {1}", deleteResult, ident);
        }

        /// <summary>
        /// Ищет последнюю запись
        /// </summary>
        /// <returns>Последний объект хранилища</returns>
        public Operator GetLast()
        {
            // The last record is the one with the highest Id; an empty table throws
            // ObjectNotFoundException.
            object json = _databaseProvider.ScalarQuery("SELECT Operators.Body FROM Operators WHERE Operators.Id = (SELECT max(Id) FROM Operators)");
            string body = null;
            if (json != null) body = json.ToString();
            if (body == null)
            {
                throw new ObjectNotFoundException("Нет записей в таблице <Operator>");
            }
            Operator oper = JsonConvert.DeserializeObject<Operator>(body);
            Logs.DataBase.Info("Из таблицы <Operators> получена последняя запись с идентификатором {0}", oper.Id);
            return oper;
        }

        /// <summary>
        /// Удаляет все записи
        /// </summary>
        public void RemoveAll()
        {
            string query = "DELETE FROM Operators";
            // The number of deleted rows is not used, and the same message is logged even for an
            // empty table.
            long deleteResult = _databaseProvider.DeleteQuery(query);
            Logs.DataBase.Info("В таблице <Operators> удалены все строки");
        }

        /// <summary>
        /// Обновляет статус
        /// </summary>
        public bool ChangeStatus(ItemStatus status, long ident)
        {
            // Updates only the Status column and leaves Body's status as it was, so only Load()
            // sees the change. Returns true when a row with that Id was updated, and false
            // otherwise.
            string query = string.Format("UPDATE Operators SET Status = {0} WHERE Id = {1}", (int)status, ident);
            long createResult = _databaseProvider.UpdateInsert(query);
            if (createResult > 0)
            {
                Logs.DataBase.Info("В таблице <Operators> обновлено строку {0}", ident);
                return true;
            }
            else
                return false;
        }
    }
}
