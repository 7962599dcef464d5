using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{

    /// <summary>
    /// Класс для работы с хранением назначения платежей (значения товаров из аттрибута<value-pr></value-pr>)
    /// </summary>
    public class PaymentPurposeStorage : IDataStorage<PaymentPurpose, long>
    {
        SQLiteDbProvider _databaseProvider;
        public PaymentPurposeStorage(SQLiteDbProvider dbProvider){
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// метод вернет количество значений в таблице purpose
        /// </summary>
        public int Count()
        {
            var query = string.Format(@"SELECT Count(*) FROM PaymentsPurpose");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(query));
        }

        /// <summary>
        /// метод сохранить строку назначения платежа
        /// </summary>
        public void Store(PaymentPurpose data)
        {
            // An existing ItemId turns this call into an update, so calling it twice for one item
            // leaves one row with the latest texts.
            var query = string.Format(@"SELECT Count(*) FROM PaymentsPurpose WHERE ItemId = {0}", data.ItemId);
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(query)) > 0)
            {
                Store(data, data.ItemId);
                return;
            }

            query = @"INSERT INTO PaymentsPurpose (ItemId, Ru, Ua) VALUES (@param0, @param1, @param2)";
            var parameterNames = new[] { "@param0", "@param1", "@param2" };
            var parameterValues = new object[] { data.ItemId, data.Ru, data.Ua };
            var updatedlines = _databaseProvider.UpdateInsertQuery(query, parameterNames, parameterValues);

            if ( updatedlines > 0) Logs.DataBase.Info("В таблицу <PaymentsPurpose> добавлено строку {0}", data.ItemId);
        }
        /// <summary>
        /// метод обновить назначения платежа в базе данных
        /// </summary>
        public void Store(PaymentPurpose data, long ident)
        {
            var query = @"UPDATE PaymentsPurpose SET Ru = @param0, Ua = @param1 WHERE ItemId = @param2";
            var parameterNames = new[] { "@param0", "@param1", "@param2" };
            var parameterValues = new object[] { data.Ru, data.Ua, data.ItemId };
            var updatedlines = _databaseProvider.UpdateInsertQuery(query, parameterNames, parameterValues);

            if (updatedlines > 0)
                Logs.DataBase.Info("В таблице <PaymentsPurpose> обновлено строку {0}", data.ItemId);
        }

        /// <summary>
        /// Сохранение прайслиста назначений платежей
        /// </summary>
        /// <param name="paymentPurposes"></param>
        public void UpdateAllPurposes(PaymentPurpose[] paymentPurposes)
        {
            // An empty list returns before the delete, so the table keeps its current rows
            // rather than being cleared.
            if (paymentPurposes.Length == 0) return;

            // The delete comes before any insert, and it and every batch run in one transaction:
            // if any of them fails, none takes effect and the old rows stay.
            var queries = new List<string> { "DELETE FROM PaymentsPurpose" };
            var queriesNames = new List<string[]> { new string[0] };
            var queriesValues = new List<object[]> { new object[0] };

            // Each batch is one multi-row INSERT. ToValue(i) must write placeholders named
            // @param{i}Ua and @param{i}Ru so they match the names added below.
            var query = new StringBuilder(10_000);
            //подготовим данные
            var parameterNames = new List<string>(800);
            var parameterValues = new List<object>(800);

            query.Append(@"INSERT INTO PaymentsPurpose (ItemId, Ua, Ru) VALUES ");
            query.Append(paymentPurposes[0].ToValue(0));
            parameterNames.Add("@param0Ua");
            parameterValues.Add(paymentPurposes[0].Ua);
            parameterNames.Add("@param0Ru");
            parameterValues.Add(paymentPurposes[0].Ru);

            for (int i = 1; i < paymentPurposes.Length; i++) {
                // A new batch starts at every index that is a multiple of 490. With 1000 items the
                // batches cover 0..489, 490..979 and 980..999, giving 490, 490 and 20 rows.
                if (i % 490 == 0)
                {
                    //каждые 490 строк откладываем накопленный пакет для транзакции
                    queries.Add(query.ToString());
                    queriesNames.Add(parameterNames.ToArray());
                    queriesValues.Add(parameterValues.ToArray());

                    //начинаем новый пакет
                    query.Clear();
                    parameterNames.Clear();
                    parameterValues.Clear();
                    query.Append(@"INSERT INTO PaymentsPurpose (ItemId, Ua, Ru) VALUES ");
                    // The first row of a new batch is written without a leading comma, and its
                    // parameter names keep the global index, so names are unique within the batch.
                    query.Append(paymentPurposes[i].ToValue(i));
                    parameterNames.Add("@param" + i + "Ua");
                    parameterValues.Add(paymentPurposes[i].Ua);
                    parameterNames.Add("@param" + i + "Ru");
                    parameterValues.Add(paymentPurposes[i].Ru);
                    continue;
                }

                query.Append(",");
                query.Append(paymentPurposes[i].ToValue(i));
                parameterNames.Add("@param" + i + "Ua");
                parameterValues.Add(paymentPurposes[i].Ua);
                parameterNames.Add("@param" + i + "Ru");
                parameterValues.Add(paymentPurposes[i].Ru);
            }

            //количество вставляемых строчек в транзакции
            queries.Add(query.ToString());
            queriesNames.Add(parameterNames.ToArray());
            queriesValues.Add(parameterValues.ToArray());
            if (_databaseProvider.UpdateInsertInTransaction(queries.ToArray(), queriesNames, queriesValues))
                Logs.DataBase.Info("Заменена таблица <PaymentsPurpose>, вставлено строк {0}", paymentPurposes.Length);
        }

        /// <summary>
        /// метод получить коллекцию днаных из таблицы purpose
        /// </summary>
        public IEnumerable<PaymentPurpose> Load()
        {
            DataTable table = _databaseProvider.GetTable("SELECT * FROM PaymentsPurpose");
            List<PaymentPurpose> list = new List<PaymentPurpose>();
            PaymentPurpose purpose;

            //добавим по строкам
            foreach (DataRow row in table.Rows) {
                purpose = new PaymentPurpose(Convert.ToInt64(row["ItemId"]), row["Ru"].ToString(), row["Ua"].ToString());
                list.Add(purpose);
            }
            Logs.DataBase.Info("Из таблицы <PaymentsPurpose> ивлечено {0} строк", table.Rows.Count);
            return list;
        }

        /// <summary>
        /// метод получить коллекцию первичных ключей из таублицы purpose
        /// </summary>
        public IEnumerable<long> LoadKeys()
        {
            DataTable table = _databaseProvider.GetTable("SELECT * FROM PaymentsPurpose");
            List<long> indexes = new List<long>();

            //добавим индексы по строкам
            foreach (DataRow row in table.Rows) {
                indexes.Add(Convert.ToInt64(row[0]));
            }
            Logs.DataBase.Info("Из таблицы <PaymentsPurpose> ивлечено {0} строк", table.Rows.Count);
            return indexes;
        }

        /// <summary>
        /// метод получить конкретное из таблицы purpose
        /// </summary>
        public PaymentPurpose Load(long ident)
        {
            // Only the first matching row is returned. Null means no row has this ItemId.
            DataTable table = _databaseProvider.GetTable($"SELECT * FROM PaymentsPurpose WHERE ItemId = {ident}");

            //берем только первый
            foreach (DataRow row in table.Rows) {
                var purpose = new PaymentPurpose(Convert.ToInt64(row["ItemId"]), row["Ru"].ToString(), row["Ua"].ToString());
                return purpose;
            }

            return null;
        }

        /// <summary>
        /// метод удаляет назначение из таблицы
        /// </summary>
        public void Remove(PaymentPurpose data)
        {
            Remove(data.ItemId);
        }
        /// <summary>
        /// Удаление значения таблицы назначений платежей
        /// </summary>
        /// <param name="ident">идентификатор товара</param>
        public void Remove(long ident)
        {
            var query = $@"DELETE FROM PaymentsPurpose WHERE ItemId = {ident}";
            var updatedlines = _databaseProvider.DeleteQuery(query);
            Logs.DataBase.Info("Из таблицы <PaymentsPurpose> удалено {0} записей по идентификатору {1}", updatedlines, ident);
        }

        /// <summary>
        /// метод возвращает последнюю запись
        /// </summary>
        public PaymentPurpose GetLast()
        {
            // The interpolated {0} is the constant zero, so this reads the Ua text of the row with
            // ItemId 0 rather than the newest row.
            var _result = _databaseProvider.ScalarQuery($@"SELECT Ua FROM PaymentsPurpose WHERE ItemId = {0}")?.ToString();
            if (_result == null){
                throw new ObjectNotFoundException($"Нет последней записи в таблице <PaymentsPurpose>");
            }

            Logs.DataBase.Info("Из таблицы <PaymentsPurpose> получена последняя запись с {0}", _result);
            // Only Ua is filled in; ItemId is 0 and Ru is empty.
            return new PaymentPurpose(0, "", _result);
        }

        /// <summary>
        /// Удаление всех значений назначений платежей
        /// </summary>
        public void RemoveAll()
        {
            var query = $@"DELETE FROM PaymentsPurpose";
            var updatedlines = _databaseProvider.DeleteQuery(query);
            Logs.DataBase.Info("В таблице <PaymentsPurpose> удалены все строки");
        }
    }
}
