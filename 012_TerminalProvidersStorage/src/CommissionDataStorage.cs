using System;
using System.Collections.Generic;
using Terminal.Service.Loging;
using Terminal.Entities;
using System.Data;
using Newtonsoft.Json;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Класс предоставляет функционал для работы с базой данных по правилам расчета размера комиссии
    /// </summary>
    public class CommissionDataStorage : IDataStorage<Commission, ulong>
    {
        private SQLiteDbProvider _databaseProvider;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dbProvider">Провайдер базы данных</param>
        public CommissionDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// Экранирует значение для вставки в текст SQL запроса
        /// </summary>
        /// <param name="value">Значение</param>
        /// <returns>Экранированная строка</returns>
        private static string Escape(object value)
        {
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Выборка количество записей в таблице
        /// </summary>
        /// <returns>Количество записей в таблице</returns>
        public int Count(CommissionType commissionType)
        {
            string sqlStr = String.Format("SELECT Count(*) FROM Commissions WHERE Type = " + (int)commissionType);
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sqlStr));
        }

        /// <summary>
        /// Выборка количество записей в таблице
        /// </summary>
        /// <returns>Количество записей в таблице</returns>
        public int Count()
        {
            string sqlStr = String.Format("SELECT Count(*) FROM Commissions");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sqlStr));
        }

        /// <summary>
        /// Добавление или замена комиссии в базе данных
        /// </summary>
        /// <param name="data">Данные комиссии</param>
        public void Store(Commission data)
        {
            long count;
            // Only rows with this exact Id and ItemId count as existing; a match on Id alone is
            // treated as new and inserted.
            string sqlStr = String.Format("SELECT Count(*) FROM Commissions WHERE Id = {0} AND ItemID = {1}", data.Id, data.ItemId); ;
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sqlStr)) > 0)
            {
                // The update matches on Id only, so it rewrites every row with this Id, whatever
                // its ItemId.
                Store(data, data.Id);
            }
            else
            {
                sqlStr = String.Format("INSERT INTO Commissions (Id, ItemId, Body) VALUES({0}, {1}, '{2}')",
                                            data.Id, data.ItemId, Escape(JsonConvert.SerializeObject(data)));
                count = _databaseProvider.UpdateInsert(sqlStr);
                if (count > 0)
                    Logs.DataBase.Info("В таблицу <Commissions> добавлено строку {0}", data.Id);
            }
        }

        /// <summary>
        /// Замена комиссии в базе данных
        /// <param name="data">Данные комиссии</param>
        /// <param name="ident">Идентификатор комиссии</param>
        public void Store(Commission data, ulong ident)
        {
            long count;           
            string sqlStr = String.Format("UPDATE Commissions SET ItemId = {0}, Body = '{1}' WHERE Id = {2}",
                                        data.ItemId, Escape(JsonConvert.SerializeObject(data)), ident);
            count = _databaseProvider.UpdateInsert(sqlStr);
            if (count > 0)
                Logs.DataBase.Info("В таблице <Commissions> обновлено строкy {0}", ident);
        }

        /// <summary>
        /// Навыборочное обновление ставок комиссии в базе данных
        /// </summary>
        /// <param name="commissions">Данные комиссии</param>
        /// <param name="commissionType">Тип комиссии</param>
        public void UpdateAllCommissions(Commission[] commissions, CommissionType commissionType)
        {
            if (commissions.Length == 0)
                return;
            try
            {
                // If the old rules of this type cannot be deleted, the new ones are not written at
                // all, so nothing is duplicated.
                Remove(commissionType);
            }
            catch (Exception)
            {
                return;
            }
            long count;
            System.Text.StringBuilder commandText = new System.Text.StringBuilder();
            commandText.Clear();
            // Starting at 10000 characters is only a starting size; the builder grows as needed.
            commandText.Capacity = 10000;
            commandText.Append("INSERT INTO Commissions (Id, ItemId, Body, Type) VALUES ");
            // The array is never empty here, since an empty one returns before the delete.
            commandText.Append(commissions[0].ToValue());
            for (int i = 1; i < commissions.Length; i++)
            {
                // Rows are sent in batches of up to 490 values per INSERT to stay under SQLite's
                // limit on rows in one VALUES list; for 1000 rules the batches hold 490, 490 and
                // 20 rows.
                if (i % 490 == 0)
                {
                    count = _databaseProvider.UpdateInsert(commandText.ToString());
                    if (count > 0)
                        Logs.DataBase.Info("В таблицу <Commissions> вставлено строк {0}", count);
                    commandText.Clear();
                    commandText.Append("INSERT INTO Commissions (Id, ItemId, Body, Type) VALUES ");
                    commandText.Append(commissions[i].ToValue());
                    continue;
                }
                commandText.Append(",");
                commandText.Append(commissions[i].ToValue());
            }
            count = _databaseProvider.UpdateInsert(commandText.ToString());
            if (count > 0)
                Logs.DataBase.Info("В таблицу <Commissions> вставлено строк {0}", count);
        }

        /// <summary>
        /// Проверяет есть ли устаревшая таблица
        /// </summary>
        /// <returns>true - устаревшая таблица</returns>
        public bool IsOldTable()
        {
            string sqlStr = "SELECT Body FROM Commissions WHERE Type = 1 LIMIT 1";
            object result = _databaseProvider.ScalarQuery(sqlStr);
            // A table with no Type = 1 rows counts as old, which includes an empty table.
            return result == null;
        }

        /// <summary>
        /// Извлечение комиссии из базы данных
        /// </summary>
        /// <returns>Список комиссий</returns>
        public IEnumerable<Commission> Load()
        {
            var table = _databaseProvider.GetTable("SELECT * FROM Commissions");
            List<Commission> commissions = new List<Commission>();
            try
            {
                foreach (DataRow row in table.Rows)
                {
                    // JSON in the Body column is the only source of the rule; the other columns
                    // are not read back.
                    Commission commission = JsonConvert.DeserializeObject<Commission>(row["Body"].ToString());
                    commissions.Add(commission);
                }
            }
            catch (JsonReaderException)
            {
                // One row with bad JSON deletes all rules, while rules already read are still
                // returned.
                RemoveAll();
            }           
            Logs.DataBase.Info("Из таблицы <Commissions> получено {0} объектов", commissions.Count);
            return commissions;
        }


        /// <summary>
        /// Извлечение идентификаторов комиссии из базы данных
        /// </summary>
        /// <returns>Список идентификаторов комиссий</returns>
        public IEnumerable<ulong> LoadKeys()
        {
            var table = _databaseProvider.GetTable("SELECT * FROM Commissions");
            List<ulong> key = new List<ulong>();
            foreach (DataRow row in table.Rows)
            {
                // A direct cast throws unless the provider returns Id as a ulong.
                key.Add((ulong)row["Id"]);
            }
            Logs.DataBase.Info("Из таблицы <Commissions> выбрано {0} ключей", key.Count);
            return key;
        }

        /// <summary>
        /// Извлечение правил расчета комиссии из базы данных по идентификатору
        /// </summary>
        /// <param name="ident">Идентификатор правила расчета комиссии</param>
        /// <returns>Комиссия</returns>
        public Commission Load(ulong ident)
        {
            // With several rows for the same Id, only the first row returned is used.
            var value = _databaseProvider.ScalarQuery(String.Format("SELECT Body FROM Commissions WHERE Id = {0}", ident));
            string bodyStr = null;
            if (value != null)
                bodyStr = value.ToString();

            if (bodyStr == null)
            {
                throw new ObjectNotFoundException(String.Format("Нет записей в таблице <Commission> с идентификатором {0}", ident));
            }

            Commission commission = JsonConvert.DeserializeObject<Commission>(bodyStr);
            Logs.DataBase.Info("Из таблицы <Commissions> получен объект c табличным идентификатором {0}", commission.Id);
            return commission;
        }


        /// <summary>
        /// Удаление правил расчета комиссии по номеру
        /// </summary>
        /// <param name="data">Правило расчета комиссии</param>
        public void Remove(Commission data)
        {
            Remove(data.Id);
        }


        /// <summary>
        /// Удаление правил расчета комиссии по номеру
        /// </summary>
        /// <param name="ident">Номер в таблице</param>
        public void Remove(ulong ident)
        {
            long count = _databaseProvider.DeleteQuery(String.Format("DELETE FROM Commissions WHERE Id = {0}",ident));
            Logs.DataBase.Info("Из таблицы <Commissions> удалено {0} записей по идентификатору {1}", count,ident);
        }

        /// <summary>
        /// Выборка правил расчета комиссии из базы данных
        /// </summary>
        /// <returns>Последнее правило расчета комиссии</returns>
        public Commission GetLast()
        {
            // Takes the rule with the highest Id, not the most recently written one.
            var value = _databaseProvider.ScalarQuery("SELECT Body FROM Commissions WHERE Id = (SELECT max(Id) FROM Commissions)");
            string bodyStr = null;
            if (value != null)
                bodyStr = value.ToString();

            if (bodyStr == null)
            {
                throw new ObjectNotFoundException("Нет записей в таблице <Commission>");
            }

            Commission commission = JsonConvert.DeserializeObject<Commission>(bodyStr);
            Logs.DataBase.Info("Из таблицы <Commissions> получено последнюю запись по идентификатору {0}", commission.Id);
            return commission;
        }

        /// <summary>
        /// Удаляет записи в таблице с правилами расчета комиссии
        /// </summary>
        public void RemoveAll()
        {
            string sqlStr = "DELETE FROM Commissions";
            _databaseProvider.DeleteQuery(sqlStr);
            Logs.DataBase.Info("В таблице <Commissions> удалены все строки");
            
        }
        /// <summary>
        /// Удаление комиссии из базы данных по типу
        /// <param name="commissionType">Тип комиссии</param>
        /// </summary>
        void Remove(CommissionType commissionType)
        {
            string sqlStr = "DELETE FROM Commissions WHERE Type = " + (int)commissionType;
            _databaseProvider.DeleteQuery(sqlStr);
            Logs.DataBase.Info("В таблице <Commissions> удалены правила по типу " + commissionType.ToString());
        }
    }
}
