/*
 * Keeps Wish records, an integer Id with a Body text, in the Wishes table of a SQLite database
 * through the injected SQLiteDbProvider. The single-record methods check, insert, update, load or
 * delete by Id. Store(Wish) checks whether the Id exists, then either calls the Id-based Store to
 * update the row or inserts a new Body. UpdateAllWishes replaces the whole table: it truncates it
 * and inserts the texts in parameterized batches of up to 100 rows. Load, LoadKeys and Load(int)
 * read rows back, and GetLast is not supported.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Terminal.Entities;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Хранилище wish
    /// </summary>
    public class WishesDataStorage : IDataStorage<Wish, int>
    {
        /// <summary>
        /// Set once in the constructor and used by every query in the class.
        /// </summary>
        private SQLiteDbProvider _databaseProvider;
        public WishesDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        public int Count()
        {
            string query = $"SELECT Count(*) FROM Wishes";
            return Convert.ToInt32(_databaseProvider.ScalarQuery(query));
        }

        /// <summary>
        /// Вставить или обновить запись wish
        /// </summary>
        /// <param name="data"></param>
        /// <remarks>
        /// Если запись не найдена, то запись будет добавлена.
        /// </remarks>
        public void Store(Wish data)
        {
            string query;
            // The Id is placed in the SQL text directly; a count above zero means the row exists
            // and its Body is overwritten.
            query = $"SELECT Count(*) FROM Wishes WHERE Id = {data.Id}";
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(query)) > 0)
                Store(data, data.Id);
            else
            {
                // data.Id is not part of this insert, so the new row's Id is not taken from the
                // Wish.
                query = $"INSERT INTO Wishes (Body) VALUES(@param0)";
                string[] names = new string[] {"@param0"};
                object[] values = new object[] {data.Text};
                long insertResult = _databaseProvider.UpdateInsertQuery(query, names, values);
                Terminal.Service.Loging.Logs.DataBase.Info(
                    $"В таблицу <Wishes> вставлено {insertResult} строк");
            }
            return;
        }

        /// <summary>
        /// Вставить или обновить запись wish
        /// </summary>
        /// <param name="data"></param>
        /// <param name="ident"></param>
        public void Store(Wish data, int ident)
        {
            string query;
            // The row to change is picked by ident, not by data.Id. If no row has that Id, nothing
            // changes and 0 is logged.
            query = $"UPDATE Wishes SET Body = @param0 WHERE Id = {ident}";
            string[] names = new string[] {"@param0"};
            object[] values = new object[] {data.Text};
            long updResult = _databaseProvider.UpdateInsertQuery(query, names, values);
            Terminal.Service.Loging.Logs.DataBase.Info($"Изменено {updResult} записей в таблице Wishes");
        }

        /// <summary>
        /// Обновить все wishes в хранилище
        /// </summary>
        /// <param name="wishes"></param>
        public void UpdateAllWishes(Wish[] wishes)
        {
            // An empty array returns here before anything is touched, so the table keeps its
            // old rows.
            if (wishes.Length == 0)
                return;
            try
            {
                // Truncation comes only after the empty check, so a non-empty array replaces all
                // rows. If truncation throws, the method returns and nothing is inserted.
                _databaseProvider.TruncateTable("Wishes");
                Terminal.Service.Loging.Logs.DataBase.Info("Сброшена таблица <Wishes> ");
            }
            catch (Exception e)
            {
                return;
            }

            long insertResult;
            StringBuilder buf = new StringBuilder(10000);
            List<string> names = new List<string>(100);
            List<object> values = new List<object>(100);
            buf.Append("INSERT INTO Wishes (Body) VALUES ");
            buf.Append("(");
            buf.Append("@param0");
            buf.Append(")");
            names.Add("@param0");
            // Wish 0 opens the first statement, letting the loop begin at index 1 and put a comma
            // before each later row.
            values.Add(wishes[0].Text);
            for (int i = 1; i < wishes.Length; i++)
            {
                // Every 100th index sends the current statement and opens a new one with this
                // wish. For 250 wishes, indices 0–99 and 100–199 are sent here and 200–249 by the
                // final call. The names keep the array index, so the third batch binds @param200
                // to @param249.
                if (i % 100 == 0)
                {
                    insertResult =
                        _databaseProvider.UpdateInsertQuery(buf.ToString(), names.ToArray(), values.ToArray());
                    if (insertResult > 0)
                        Terminal.Service.Loging.Logs.DataBase.Info($"В таблицу <Wishes> вставлено строк {insertResult}");
                    buf.Clear();
                    names.Clear();
                    values.Clear();
                    buf.Append("INSERT INTO Wishes (Body) VALUES ");
                    buf.Append("(");
                    buf.Append("@param" + i);
                    buf.Append(")");
                    names.Add("@param" + i);
                    values.Add(wishes[i].Text);
                    continue;
                }

                buf.Append(",");
                buf.Append("(");
                buf.Append("@param" + i);
                buf.Append(")");
                names.Add("@param" + i);
                values.Add(wishes[i].Text);
            }

            // Sends the remaining rows; for 100 wishes or fewer this is the only insert.
            insertResult = _databaseProvider.UpdateInsertQuery(buf.ToString(), names.ToArray(), values.ToArray());
            if (insertResult > 0)
                Terminal.Service.Loging.Logs.DataBase.Info($"В таблицу <Wishes> вставлено строк {insertResult}");
        }

        /// <summary>
        /// Загрузить массив wishes из хранилища
        /// </summary>
        /// <returns></returns>
        public IEnumerable<Wish> Load()
        {
            string query;
            query = $"SELECT * FROM Wishes";
            DataTable envelopes = _databaseProvider.GetTable(query);
            List<Wish> data = new List<Wish>();
            foreach (DataRow row in envelopes.Rows)
            {
                Wish temp = new Wish();
                // Column 0 holds the Id and column 1 the Body; every row becomes one Wish, in the
                // order the query returns them.
                temp.Id = Convert.ToInt32(row[0]);
                temp.Text = row[1].ToString();
                data.Add(temp);
            }

            return data;
        }

        public IEnumerable<int> LoadKeys()
        {
            string query;
            query = $"SELECT Id FROM Wishes";
            DataTable envelopes = _databaseProvider.GetTable(query);
            List<int> data = new List<int>();
            foreach (DataRow row in envelopes.Rows)
            {
                // Only the Id column is read, so the list has one key per stored row.
                data.Add(Convert.ToInt32(row[0]));
            }

            return data;
        }

        /// <summary>
        /// Загрузить wish по идентификатору
        /// </summary>
        /// <param name="ident"></param>
        /// <returns></returns>
        public Wish Load(int ident)
        {
            string query;
            Terminal.Service.Loging.Logs.DataBase.Info($"Ищем wish по Id {ident}");
            query = string.Format("SELECT Body FROM Wishes WHERE Id = {0}", ident);
            Wish temp = new Wish();
            temp.Id = ident;
            // When ScalarQuery returns null, the Wish is still returned with the requested Id and
            // an empty Text, never null.
            object body = _databaseProvider.ScalarQuery(query);
            if (body != null)
            {
                temp.Text = body.ToString();
                Terminal.Service.Loging.Logs.DataBase.Info($"Из таблицы <Wishes> извлечено запись {temp.Text}");
                return temp;
            }

            temp.Text = "";
            return temp;
        }

        public void Remove(Wish data)
        {
            // Deletes by the Wish's Id alone; its Text is not compared.
            Remove(data.Id);
        }

        /// <summary>
        /// Удалить запись wish
        /// </summary>
        /// <param name="ident"></param>
        public void Remove(int ident)
        {
            string query;
            // The count of deleted rows is logged even when it is 0, as when the Id is absent.
            query = $"DELETE FROM Wishes WHERE Id = {ident}";
            long insertResult = _databaseProvider.DeleteQuery(query);
            Terminal.Service.Loging.Logs.DataBase.Info($"Из таблицы <Wishes> удалено {insertResult} записей");
        }

        public void RemoveAll()
        {
            string query;
            // Clears rows with DELETE rather than the TruncateTable call used by UpdateAllWishes.
            query = $"DELETE FROM Wishes";
            long insertResult = _databaseProvider.DeleteQuery(query);
            Terminal.Service.Loging.Logs.DataBase.Info($"Из таблицы <Wishes> удалено {insertResult} записей");
        }

        public Wish GetLast() { throw new NotImplementedException("Method WishesDataStorage.GetLast does not implemented"); }
    }
}
