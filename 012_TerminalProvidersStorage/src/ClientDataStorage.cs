/*
 * Store keeps a running visit tally per requisites value in the Clients table. The first visit
 * inserts a row with Count 1, and each later visit adds one to Count and the new amount to
 * TotalAmount. Every query is built as SQL text and run through SQLiteDbProvider, and string
 * values pass through Escape first. Load, LoadKeys and IsClient read the table back, while Remove
 * and RemoveAll delete rows by requisites or all at once.
 */
using System;
using System.Collections.Generic;
using Terminal.Service.Loging;
using Terminal.Entities;
using System.Data;

namespace Terminal.Providers.Storage
{



    /// <summary>
    /// Класс работы с данными клиент-терминал
    /// </summary>
    public class ClientDataStorage
    {
        
        private SQLiteDbProvider _databaseProvider;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dbProvider">Провайдер базы данных</param>
        public ClientDataStorage(SQLiteDbProvider dbProvider)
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
            // Doubling each single quote keeps the value inside its quoted SQL literal, so a'b
            // becomes a''b.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Добавление или замена и обновление клиент-терминал в базе данных
        /// </summary>
        /// <param name="data">Клиент</param>
        public void Store(Client data)
        {
            long count;
            // The Count and LastVisit of the passed client are ignored: a new row starts at Count
            // 1, and LastVisit is always the current local time to the minute. For example,
            // storing a client with TotalAmount 500 twice leaves Count 2 and TotalAmount 1000.
            string sqlStr = String.Format("SELECT Count(*) FROM Clients WHERE Requisites = '{0}'", Escape(data.Requisites)); ;
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(sqlStr)) > 0)
            {
                // An existing row goes to the private overload, which adds to the tally instead of
                // replacing it.
                Store(data, data.Requisites);
            }
            else
            {
                sqlStr = String.Format("INSERT INTO Clients (Requisites, Count, TotalAmount, LastVisit) VALUES('{0}', 1, {1}, '{2}')",
                                            Escape(data.Requisites), data.TotalAmount, DateTime.Now.ToString("yyyy/MM/dd HH:mm"));
                // Only a positive result from UpdateInsert is logged.
                count = _databaseProvider.UpdateInsert(sqlStr);
                if (count > 0)
                    Logs.DataBase.Info("В таблицу <Clients> добавлено строку {0}", data.Requisites);
            }
        }

        /// <summary>
        /// Обновление клиент-терминал в базе данных
        /// <param name="data">Клиент</param>
        /// <param name="ident">Идентификатор</param>
        private void Store(Client data, string ident)
        {
            long count;
            // Count and TotalAmount are incremented inside the UPDATE itself, so the new totals
            // are built on the stored values and not on the fields of the passed client.
            string sqlStr = String.Format("UPDATE Clients SET Count = Count+1, TotalAmount = TotalAmount+{0}, LastVisit = '{1}' WHERE Requisites = '{2}'", data.TotalAmount, DateTime.Now.ToString("yyyy/MM/dd HH:mm"), Escape(ident));
            count = _databaseProvider.UpdateInsert(sqlStr);
            if (count > 0)
                Logs.DataBase.Info("В таблице <Clients> обновлено строкy {0}", ident);
        }

        /// <summary>
        /// Извлечение клиент-терминалов из базы данных
        /// </summary>
        /// <returns>Список клиент-терминалов</returns>
        public IEnumerable<Client> Load()
        {
            var table = _databaseProvider.GetTable("SELECT * FROM Clients");
            List < Client > clients = new List<Client>();
            foreach (DataRow row in table.Rows)
            {
                Client client = new Client();
                // Count and TotalAmount are read back as 32-bit ints, while LastVisit stays the
                // text Store wrote.
                client.Count = Convert.ToInt32(row["Count"]);
                client.LastVisit = row["LastVisit"].ToString();
                client.Requisites = row["Requisites"].ToString();
                client.TotalAmount = Convert.ToInt32(row["TotalAmount"]);
                clients.Add(client);
            }
            // Every row has already been copied into a Client object by this point, so the
            // returned list does not depend on the disposed table.
            table.Dispose();
            Logs.DataBase.Info("Из таблицы <Clients> получено {0} объектов", clients.Count);
            return clients;
        }


        /// <summary>
        /// Проверка на вхождения счета в базу данных
        /// </summary>
        /// <param name="requisite">Счет для оплаты</param>
        /// <returns>Да - булева переменная</returns>
        public bool IsClient(string requisite)
        {

            string sqlStr = String.Format("SELECT Count(*) FROM Clients WHERE Requisites = '{0}'", Escape(requisite));

            long count = Convert.ToInt64(_databaseProvider.ScalarQuery(sqlStr));

            // Any matching row count above zero means a known client; the count itself is not
            // returned.
            if (count > 0) return true;
            return false;
        }


        /// <summary>
        /// Извлечение идентификаторов клиент-терминалов из базы данных
        /// </summary>
        /// <returns>Список идентификаторов клиент-терминалов</returns>
        public IEnumerable<string> LoadKeys()
        {
            var table = _databaseProvider.GetTable("SELECT Requisites FROM Clients");
            List<string> requisites = new List<string>();



            string requisite;
            foreach (DataRow row in table.Rows)
            {
                requisite = row["Requisites"].ToString();
               
                requisites.Add(requisite);
            }

            Logs.DataBase.Info("Из таблицы <Clients> получено {0} объектов", requisites.Count);
            return requisites;
        }

        /// <summary>
        /// Удаление клиент-терминала по реквизитам
        /// </summary>
        /// <param name="requisite">Реквизиты клиента</param>
        public void Remove(string requisite)
        {
            long count = _databaseProvider.DeleteQuery(String.Format("DELETE FROM Clients WHERE Requisites = '{0}'",Escape(requisite)));
            // Unlike Store, the delete is logged even when no row matched, with a count of zero.
            Logs.DataBase.Info("Из таблицы <Clients> удалено {0} записей по идентификатору {1}", count, requisite);
        }

        /// <summary>
        /// Удаление всех клиент-терминалов
        /// </summary>
        public void RemoveAll()
        {
            long count = _databaseProvider.DeleteQuery("DELETE FROM Clients");
            Logs.DataBase.Info("Из таблицы <Clients> удалено {0} записей", count);
        }
    }
}
