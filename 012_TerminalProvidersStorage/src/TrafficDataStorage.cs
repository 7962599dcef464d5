/*
 * Reads, counts and deletes traffic records kept in the SQLite table Traffics through a shared
 * SQLiteDbProvider. The constructor first makes sure the table exists; LoadForDay, LoadForMonth
 * and GetLast then fill a new Traffic through GetFromTable, which copies only the first two
 * columns of a single-row result. Most methods catch exceptions and log a warning, returning a
 * default Traffic or doing nothing, while Count and Remove by key let errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class TrafficDataStorage : IDataStorage<Traffic, uint>
    {
        private SQLiteDbProvider _databaseProvider;

        public TrafficDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
            // Creating the table here lets later queries run against Traffics; a failure is only
            // logged, so construction still succeeds.
            CreateTableTraffics();
        }
    
        public Traffic LoadForDay()
        {
            var result = new Traffic();

            try
            {
                // Date is matched as text by its yyyy-MM-dd prefix for the current local day; with
                // no matching rows SUM yields NULL, which GetFromTable turns into 0.
                var command =
                    $"SELECT Sum(Input), Sum(Output) from Traffics where Date LIKE '{DateTime.Now.ToString("yyyy-MM-dd")}%'";

                GetFromTable(command, result);
            }
            catch (Exception e)
            {
                Logs.DataBase.Warning(e.ToString());
            }

            return result;
        }

        public Traffic LoadForMonth()
        {
            var result = new Traffic();

            try
            {
                // Same prefix match on yyyy-MM, so the sums cover the current local month.
                var command = $"SELECT Sum(Input), Sum(Output) from Traffics where Date LIKE '{DateTime.Now.ToString("yyyy-MM")}%'";

                GetFromTable(command, result);
            }
            catch (Exception e)
            {
                Logs.DataBase.Warning(e.ToString());
            }

            return result;
        }

        public int Count()
        {
            var command = $"SELECT Count(*) FROM Traffics";

            // No try block here, so a database error reaches the caller.
            var result = _databaseProvider.ScalarQuery(command);

            return Convert.ToInt32(result);

        }


        /// <summary>
        /// Получить последнюю запись о трафике.
        /// </summary>
        public Traffic GetLast()
        {
            var result = new Traffic();

            try
            {
                // Highest Id is the newest row; Id and Date are selected but only Input and Output
                // are read, and an empty table leaves the result at its defaults.
                var command = "SELECT Input, Output, Id, Date FROM Traffics ORDER BY Id DESC LIMIT 1;";


                GetFromTable(command, result);
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }

            return result;
        }


        private void GetFromTable(string command, Traffic traffic)
        {
            var table = _databaseProvider.GetTable(command);

            // Any result other than exactly one row leaves traffic untouched, so callers get a
            // freshly constructed Traffic.
            if (table.Rows.Count == 1)
            {
                var input = table.Rows[0][0];
                var output = table.Rows[0][1];
              
                // NULL, as from SUM over no rows, becomes 0 instead of failing in Convert.
                traffic.Input = input is DBNull ? 0 : Convert.ToUInt64(input);
                traffic.Output = output is DBNull ? 0 : Convert.ToUInt64(output);
            }
        }
        

        public IEnumerable<Traffic> Load()
        {
            throw new NotImplementedException("До этого времени не было необходимости в этом методе");
        }


        public void Remove(uint ident)
        {
            var command = $"DELETE FROM Traffics WHERE Id = {ident}";

            var result = _databaseProvider.DeleteQuery(command);

            Logs.DataBase.Info("Из таблицы <Traffics> удалено {0} записей по идентификатору {1}", result, ident);
        }

        public void RemoveObsolete()
        {
            try
            {
                // Deletes rows whose Date does not start with the current yyyy-MM; a NULL Date
                // makes NOT LIKE evaluate to NULL, so such rows are kept.
                var command = $"DELETE FROM Traffics WHERE Date NOT LIKE '{DateTime.Now.ToString("yyyy-MM")}%'";

                _databaseProvider.DeleteQuery(command);
            }
            catch (Exception e)
            {
                Logs.AppError.Warning("Произошла ошибка при удалении записей за прошлый месяц в Traffics {0}", e.ToString());
            }
        }

        public void RemoveAll()
        {
            try
            {
                var command = "DELETE FROM Traffics";

                // Failures are logged, not thrown; on success the number of deleted rows is
                // logged.
                var result = _databaseProvider.DeleteQuery(command);

                Logs.DataBase.Info("Из таблицы <Traffics> удалено записей: {0}", result);
            }
            catch (Exception e)
            {
                Logs.AppError.Warning("Невозможно очистить таблицу Traffics. {0}", e.ToString());
            }
        }


        public void Store(Traffic data)
        {

        }

        public void Store(Traffic data, uint ident)
        {
        }

        public Traffic Load(uint ident)
        {
            return null;
        }

        public IEnumerable<uint> LoadKeys()
        {
            return null;
        }

        public void Remove(Traffic data)
        {
        }


        private bool IsCreatedTableTraffic()
        {
            return false;
        }

        private void CreateTableTraffics()
        {
            try
            {
                bool isCreati = false;

                var request = "SELECT name FROM sqlite_master WHERE type='table' AND name='Traffics';";

                // ScalarQuery returns the table name when Traffics is listed in sqlite_master; any
                // other result leads to creation.
                var result = _databaseProvider.ScalarQuery(request);

                if (result is string)
                {
                    string tableName = result as string;
                    isCreati = tableName == "Traffics";
                }

                if (!isCreati)
                {
                    // IF NOT EXISTS keeps the statement from failing if the table already exists;
                    // Id autoincrements, so ordering by Id in GetLast follows insertion order.
                    var command = new[]
                    {
                        "CREATE TABLE IF NOT EXISTS Traffics" +
                        "(Id integer primary key autoincrement," +
                        "Input integer  default 0, Output integer default 0," +
                        "Date datetime default null);"
                    };

                    Logs.DataBase.Info("Создание таблицы Traffics в базе данных Settings");
                    _databaseProvider.UpdateDB(command);

                    IsCreatedTableTraffic();
                }
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }
    }
}
