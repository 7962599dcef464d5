/*
 * Manages a separate SQLite file, Data/Advertising.sqlite beside the working directory, with a
 * Shows table of advertising show records and a Slides table of screensaver slides. The
 * constructor copies Program/Advertising.sqlite into place when the data copy is absent and then
 * opens its own provider. Public methods build SQL text and run it through private wrappers around
 * that provider, which bind no parameters. String arguments are embedded as literals with single
 * quotes doubled.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Terminal.Entities;
using Terminal.Service.Loging;


namespace Terminal.Providers.Storage
{
    public class ShowAdvertisingStorage 
    {
        private SQLiteDbProvider _dbProvider;
        public ShowAdvertisingStorage()
        {
            // Both paths lead to the same Data folder: dir/../Data and the parent of dir plus
            // /Data. File.Copy throws if the source file or the Data folder is missing.
            string dir = Environment.CurrentDirectory;
            if (!File.Exists(dir + "/../Data/Advertising.sqlite"))
                File.Copy(dir + "/../Program/Advertising.sqlite", dir + "/../Data/Advertising.sqlite");
            // Pooling is on, with at most 30 connections.
            _dbProvider = new SQLiteDbProvider("Uri=file:" + Directory.GetParent(dir).FullName + "/Data/Advertising.sqlite; Pooling=true; Max Pool Size=30");
        }

        public int CountAllShows()
        {
            var sql = "SELECT Count(*) FROM Shows";
            var count = ScalarQuery(sql);
            // A null scalar is reported as zero.
            if (count == null) return 0;
            return Convert.ToInt32(count);
        }


        public int CountSome(string from, string to, uint id)
        {
            // BETWEEN includes both bounds, which are compared with the From column as given, so
            // matches depend on the bounds using the same format as the stored values.
            var sql = $"SELECT Count(*) FROM Shows WHERE `From` BETWEEN '{from?.Replace("'", "''")}' AND '{to?.Replace("'", "''")}' AND Id = {id}";
            var count = ScalarQuery(sql);
            if (count == null) return 0;
            return Convert.ToInt32(count);
        }

        public void Clean()
        {
            var sql = "DELETE FROM Shows";
            DeleteQuery(sql);
        }

        public void Vacuum()
        {
            var sql = "DELETE FROM Shows";
            DeleteQuery(sql);
        }

        public void RemoveById(uint id)
        {
            // SQLite accepts == as equality. The debug line is logged on every call.
            var sql = $"DELETE FROM Shows WHERE Id == {id}";
            Logs.DataBase.Debug("Database provider is Sqlite");
            DeleteQuery(sql);
        }

        /// <summary>
        /// Идентификаторы показов, которые есть в БД
        /// </summary>
        public uint[] AdvertisingShowsIds()
        {
            // DISTINCT gives each show Id once, even when it has several rows.
            var sql = $"SELECT DISTINCT Id From Shows";
            var table = GetTable(sql);
            var list = new List<uint>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(Convert.ToUInt32(row[0]));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Получить все показы
        /// </summary>
        public AdvertisingShowsSchedule[] GetAll()
        {
            var sql = $"SELECT * FROM Shows";
            var table = GetTable(sql);
            var list = new List<AdvertisingShowsSchedule>();
            foreach (DataRow row in table.Rows)
            {
                // SELECT * relies on column order: column 0 is the Id, and columns 1 and 2 are
                // converted to DateTime and reformatted as yyyy-MM-dd HH:mm:ss before reaching the
                // AdvertisingShowsSchedule constructor.
                list.Add(new AdvertisingShowsSchedule(Convert.ToDateTime(row[1]).ToString("yyyy-MM-dd HH:mm:ss"), Convert.ToDateTime(row[2]).ToString("yyyy-MM-dd HH:mm:ss"), Convert.ToUInt32(row[0])));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Получить любые показы по идентификатору
        /// </summary>
        public AdvertisingShowsSchedule[] GetSome(uint id)
        {
            var sql = $"SELECT * From Shows WHERE Id = {id}";
            var table = GetTable(sql);
            var list = new List<AdvertisingShowsSchedule>();
            foreach (DataRow row in table.Rows)
            {
                // Same row mapping as GetAll, limited to one Id; an unknown Id gives an empty
                // array.
                list.Add(new AdvertisingShowsSchedule(Convert.ToDateTime(row[1]).ToString("yyyy-MM-dd HH:mm:ss"), Convert.ToDateTime(row[2]).ToString("yyyy-MM-dd HH:mm:ss"), Convert.ToUInt32(row[0])));
            }
            return list.ToArray();
        }

        /// <summary>
        /// Посчитать количество всех слайдов
        /// </summary>
        public int CountAllSlides()
        {
            var sql = $"SELECT Count(*) From Slides";
            var count = ScalarQuery(sql);
            if (count == null)
                return 0;
            return Convert.ToInt32(count);
        }


        /// <summary>
        /// Обновить слайдшоу
        /// </summary>
        public void UpdateAllSlides(ScreenSaverSlide[] slides)
        {
            // If the truncate fails, the method returns and the existing slides are kept. An empty
            // array leaves the table empty after the truncate.
            try
            {
                TruncateTable("Slides");
                Logs.DataBase.Info("Сброшена таблица <Slides>");
            }
            catch (Exception e)
            {
                return;
            }
            if (slides.Length == 0)
                return;
            StringBuilder insertQuery = new StringBuilder(10000);
            // No column list is given, so each ToValue text has to supply every Slides column in
            // table order.
            insertQuery.Append("INSERT INTO Slides VALUES ");
            insertQuery.Append(slides[0].ToValue());
            long rows = 0;
            for (int i = 1; i < slides.Length; i++)
            {
                // Statements hold at most 500 rows, so 1200 slides are sent as 500, 500 and 200.
                // At each multiple of 500, the batch so far is sent and row i starts the next one.
                if (i % 500 == 0)
                {
                    rows = UpdateInsert(insertQuery.ToString());
                    if (rows > 0)
                        Logs.DataBase.Info("В таблицу <Slides> вставлено строк {0}", rows);
                
                    insertQuery.Clear();
                    insertQuery.Append("INSERT INTO Slides VALUES ");
                    insertQuery.Append(slides[i].ToValue());
                }
                else
                {
                    insertQuery.Append(",");
                    insertQuery.Append(slides[i].ToValue());
                }
            }
            // Sends the last batch, which holds at least the row that started it.
            rows = UpdateInsert(insertQuery.ToString());
            if (rows > 0)
                Logs.DataBase.Info("В таблицу <Slides> вставлено строк {0}", rows);
        }
        /// <summary>
        /// Список всех слайдов
        /// </summary>
        public List<string> GetSlides()
        {
            var sql = $"SELECT Image FROM Slides";
            var table = GetTable(sql);
            var list = new List<string>();
            foreach (DataRow row in table.Rows)
            {
                list.Add(row[0].ToString());
            }
            return list;
        }

        /// <summary>
        /// Список идентификаторов всех слайдов
        /// </summary>
        public List<uint> GetKeys()
        {
            var sql = $"SELECT Id FROM Slides";
            var table = GetTable(sql);
            var list = new List<uint>();
            foreach (DataRow row in table.Rows)
            {
                // Convert.ToUInt32 throws for a negative or too large Id.
                list.Add(Convert.ToUInt32(row[0]));
            }
            return list;
        }

        /// <summary>
        /// Удаление слайда по имени
        /// </summary>
        public void Remove(string fileName)
        {
            // Removes every slide row whose Image equals the given name.
            var sql = "DELETE FROM Slides WHERE Image = '" + fileName?.Replace("'", "''") + "'";
            DeleteQuery(sql);
        }

        #region SQlite

        private long UpdateInsert(string sql)
        {
            // Passes null for the parameters, so the SQL text has to carry all values.
            return _dbProvider.UpdateInsert(sql, null);
        }

        private long DeleteQuery(string sql)
        {
            return _dbProvider.DeleteQuery(sql);
        }

        private object ScalarQuery(string sql)
        {
            return _dbProvider.ScalarQuery(sql);
        }

        private DataTable GetTable(string sql)
        {
            return _dbProvider.GetTable(sql);
        }

        /// <summary>
        /// Public, unlike the other wrappers, so callers can empty any table in this file.
        /// </summary>
        public void TruncateTable(string table)
        {
            _dbProvider.TruncateTable(table);

        }
        #endregion
    }
}
