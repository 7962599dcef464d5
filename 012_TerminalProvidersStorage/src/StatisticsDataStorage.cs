/*
 * Stores and reads per-type, per-date counters in the Statistics table through a shared
 * SQLiteDbProvider. Store checks whether a row exists and then either inserts it or adds the given
 * values to the existing row. Increment bumps one counter on today's row. All SQL is built as
 * text, and date strings go through Escape. Provider failures reach this class as zero row counts,
 * null scalars or empty tables, so they show up here as "no row" results.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class StatisticsDataStorage
    {
        private SQLiteDbProvider _databaseProvider;

        public StatisticsDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// Сохранение статистики
        /// </summary>
        /// <param name="data">Статистика для модификации</param>
        public void Store(Statistic data)
        {
            var sql = $"SELECT Count(*) FROM Statistics WHERE Type = {(byte)data.Type} AND Date = '{Escape(data.Date)}'";
            // ScalarQuery returns null on failure, and Convert.ToInt32(null) is 0, so an error
            // here leads to an insert attempt. The check and the following write are separate
            // provider calls, each taking the lock on its own.
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) > 0)
            {
                // Adds to the stored counters rather than replacing them. For example, a stored
                // ValueInside of 5 plus data.ValueInside of 3 becomes 8.
                Update(data);
                return;
            }

            sql = "INSERT INTO Statistics (Type, ValueInside, ValueOutside, Date) " +
                  $"VALUES({(byte)data.Type}, {data.ValueInside}, {data.ValueOutside}, '{Escape(data.Date)}')";
            var rows = _databaseProvider.UpdateInsert(sql);
            if (rows > 0)
                Logs.DataBase.Info("В таблицу <Statistics> добавлено строку {0}", data.Type);
        }

        public void Update(Statistic data)
        {
            var sql =
                $"UPDATE Statistics SET ValueInside = ValueInside+{data.ValueInside}, ValueOutside = ValueOutside+{data.ValueOutside} " +
                $"WHERE Type = {(byte)data.Type} AND Date = '{Escape(data.Date)}'";
            var rows = _databaseProvider.UpdateInsert(sql);
            if (rows > 0)
                Logs.DataBase.Info("В таблице <Statistics> обновлено строку {0}", data.Type);
        }

        /// <summary>
        /// Получение всей статистики
        /// </summary>
        /// <returns>Результат выоплнения запроса</returns>
        public IEnumerable<Statistic> Load()
        {
            // GetTable returns an empty table on error, so this yields an empty list. A Type value
            // above 255 makes Convert.ToByte throw.
            DataTable dt = _databaseProvider.GetTable("SELECT * FROM Statistics");

            var stat = new List<Statistic>();
            foreach (DataRow row in dt.Rows)
            {
                var inf = new Statistic();

                inf.Type = (TypeStatistics) Convert.ToByte(row["Type"]);
                inf.ValueInside = Convert.ToInt32(row["ValueInside"]);
                inf.ValueOutside = Convert.ToInt32(row["ValueOutside"]);
                inf.Date = row["Date"].ToString();

                stat.Add(inf);
            }

            Logs.DataBase.Info("Из таблицы <Statistics> ивлечено {0} строк", dt.Rows.Count);

            return stat;
        }

        /// <summary>
        /// Получение одного вида статистики
        /// </summary>
        /// <param name="type">тип статистики</param>
        /// <returns>Результат выоплнения запроса</returns>
        public IEnumerable<Statistic> Load(TypeStatistics type)
        {
            DataTable dt = _databaseProvider.GetTable($"SELECT * FROM Statistics WHERE Type = {(byte)type}");

            var stat = new List<Statistic>();
            foreach (DataRow row in dt.Rows)
            {
                var inf = new Statistic();

                inf.Type = (TypeStatistics)Convert.ToByte(row["Type"]);
                inf.ValueInside = Convert.ToInt32(row["ValueInside"]);
                inf.ValueOutside = Convert.ToInt32(row["ValueOutside"]);
                inf.Date = row["Date"].ToString();

                stat.Add(inf);
            }

            Logs.DataBase.Info("Из таблицы <Statistics> ивлечено {0} строк", dt.Rows.Count);

            return stat;
        }

        /// <summary>
        /// Увеличить на 1 кол-во приема или не приема купюр/монет 
        /// </summary>
        /// <param name="take">Принятие куюры/монеты</param>
        /// <returns>Результат выоплнения запроса</returns>
        public bool Increment(bool take)
        {
            var sql = string.Empty;
            long rows = 0;

            if (take)
            {
                // Matches Type 1 only, with today's yyyyMMdd digits written as a numeric literal
                // without quotes. It only updates an existing row: if today has none, nothing is
                // inserted and the method returns false.
                sql = $"UPDATE Statistics SET ValueInside = ValueInside+1 WHERE Type = 1 AND Date = {DateTime.Now.ToString("yyyyMMdd")}";
                rows = _databaseProvider.UpdateInsert(sql);
                if (rows > 0)
                    Logs.DataBase.Info("В таблице <Statistics> обновлено поле принятия купюры");
            }
            else
            {
                sql = $"UPDATE Statistics SET ValueOutside = ValueOutside+1 WHERE Type = 1 AND Date = {DateTime.Now.ToString("yyyyMMdd")}";
                rows = _databaseProvider.UpdateInsert(sql);
                if (rows > 0)
                    Logs.DataBase.Info("В таблице <Statistics> обновлено поле непринятия купюры");
            }

            return rows > 0;
        }

        /// <summary>
        /// Удалить статистику
        /// </summary>
        /// <param name="data">Идентификатор</param>
        public void Remove(Statistic data)
        {
            // DeleteQuery returns 0 on failure, and the count is logged either way.
            long rows = _databaseProvider.DeleteQuery($"DELETE FROM Statistics WHERE Type = {(byte)data.Type} AND Date = '{Escape(data.Date)}'");
            Logs.DataBase.Info("Из таблицы <Statistics> удалено {0} записей по идентификатору {1}", rows, data.Type);
        }

        /// <summary>
        /// Удалить статистику
        /// </summary>
        /// <param name="type">Идентификатор</param>
        public void RemoveType(TypeStatistics type)
        {
            long rows = _databaseProvider.DeleteQuery($"DELETE FROM Statistics WHERE Type = {(byte)type}");
            Logs.DataBase.Info("Из таблицы <Statistics> удалено {0} записей по идентификатору {1}", rows, type);
        }

        private static string Escape(string value)
        {
            // Null becomes an empty string, and each single quote is doubled. For example, "a'b"
            // becomes "a''b", which keeps the value inside its SQL quotes.
            return (value ?? string.Empty).Replace("'", "''");
        }
    }
}
