/*
 * Persists payments in the SQLite Payments table. Each row holds searchable columns plus a Body
 * column with the whole payment as JSON, and every read method rebuilds objects from that Body.
 * Rows are identified two ways: by Cheque (Store, LoadByCheque, RemoveByCheque) and by Id (Load,
 * Remove). IdGroup ties a row to a basket, with 0 meaning none, so single-payment reads such as
 * Load() filter IdGroup = 0 and LoadForGroup returns one basket's members. Dates are written as
 * "yyyy-MM-dd HH:mm:ss" text, so the date filters and ordering work by string comparison.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class PaymentStorage : IDataStorage<Payment, ulong>, IStorage<Payment>
    {
        SQLiteDbProvider _databaseProvider;
        /// <summary>
        /// Decimal amounts go through this format so the stored text always uses a dot. For
        /// example, 1234.5m is written as "1234.5" even when the current culture would produce
        /// "1234,5".
        /// </summary>
        NumberFormatInfo provider; //для унификации данных (число записывается в таблицу с разделителем в виде точки)
        /// <summary>
        /// Omitting nulls keeps Body shorter. Null members are simply absent from the JSON and come
        /// back as their defaults when it is deserialized.
        /// </summary>
        JsonSerializerSettings _jsonSettings;

        public PaymentStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
            provider = new NumberFormatInfo() {
                NumberDecimalSeparator = ".",
                NumberGroupSeparator = ",",
                NumberGroupSizes = new int[] { 3 },
                NegativeSign = "-",
                NumberDecimalDigits = 2
            };
            _jsonSettings = new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// экранирование строкового значения для подстановки в запрос
        /// </summary>
        private static string EscapeSql(string value)
        {
            // Doubling single quotes keeps the value inside a quoted SQL literal, so it's → it''s.
            // A null value returns null, and inside an interpolated string that becomes empty
            // text.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// метод вернет количество платежей в таблице
        /// </summary>
        public int Count()
        {
            var query = $"SELECT Count(*) FROM Payments";
            // Count(*) comes back as a boxed integer, and Convert.ToInt32 narrows it to int.
            return Convert.ToInt32(_databaseProvider.ScalarQuery(query));
        }

        /// <summary>
        /// метод сохранить объект платежа
        /// </summary>
        /// <param name="data"></param>
        public void Store(Payment data)
        {
            // Works as an upsert keyed by Cheque: an existing cheque goes to the update overload,
            // and any other cheque is inserted.
            var query = $@"SELECT Count(*) FROM Payments WHERE Cheque = '{EscapeSql(data.Cheque)}'";
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(query)) > 0)
            {
                Store(data, data.Id);
            }
            else
            {
                // With INSERT OR IGNORE, a row that breaks a table constraint is skipped without
                // an error. UpdateInsertQuery then reports 0 rows and nothing is logged.
                query = @"INSERT OR IGNORE INTO Payments (Id, Cheque, ItemId, Status, Body, Date, AmountToCredite, Commission, IncassationId, IdGroup) VALUES(@param0, @param1, @param2, @param3, @param4, @param5, @param6, @param7, @param8, @param9)";
                var parameterNames = new[] { "@param0", "@param1", "@param2", "@param3", "@param4", "@param5", "@param6", "@param7", "@param8", "@param9" };
                // The values are positional and must stay aligned with the column list and the
                // @param0..@param9 names above. Status is stored as its int value and Body as JSON
                // without nulls.
                var parameterValues = new object[] {
                  data.Id,
                  data.Cheque,
                  data.ItemId,
                  (int)data.Status,
                  JsonConvert.SerializeObject(data, _jsonSettings),
                  data.Created.ToString("yyyy-MM-dd HH:mm:ss"),
                  data.AmountToCredited.ToString(provider),
                  data.CommissionAmount.ToString(provider),
                  data.IncassationUid,
                  data.GroupId
                };

                var updatedlines = _databaseProvider.UpdateInsertQuery(query, parameterNames, parameterValues);
                if (updatedlines > 0) Logs.DataBase.Info("В таблицу <Payments> добавлено строкy {0}", data.Cheque);
            }
        }
        /// <summary>
        /// метод обновить платеж в базе данных
        /// </summary>
        public void Store(Payment data, ulong id)
        {
            // The row is matched by Cheque, and Id can be rewritten here. IncassationId and Cheque
            // keep their stored values. Only Body is passed as a parameter. The other values are
            // formatted into the SQL text, with Cheque escaped and the amounts formatted with the
            // dot format.
            var query = string.Format("UPDATE Payments SET Id = {0}, ItemId = {1}, Status = {2}, Body = @param0, Date = '{3}', AmountToCredite = {4}, Commission = {5}, IdGroup = {6} WHERE Cheque = '{7}'",
                new object[] {
                  data.Id,
                  data.ItemId,
                  (int)data.Status,
                  data.Created.ToString("yyyy-MM-dd HH:mm:ss"),
                  data.AmountToCredited.ToString(provider),
                  data.CommissionAmount.ToString(provider),
                  data.GroupId,
                  EscapeSql(data.Cheque)
                });
            var parameterNames = new[] { "@param0" };
            var parameterValues = new object[] { JsonConvert.SerializeObject(data, _jsonSettings) };

            var updatedlines = _databaseProvider.UpdateInsertQuery(query, parameterNames, parameterValues);

            if (updatedlines > 0)
                Logs.DataBase.Info("В таблице <Payments> обновлено строкy {0}", data.Cheque);
        }

        /// <summary>
        /// метод получить коллекцию данных из таблицы
        /// </summary>
        public IEnumerable<Payment> Load()
        {
            // Only payments in the Wait, UnprocessedTaxError and UnprocessedTechError statuses
            // that belong to no basket (IdGroup = 0) are returned.
            DataTable table = _databaseProvider.GetTable($"SELECT * FROM Payments WHERE Status IN ({Convert.ToInt32(PaymentStatus.Wait)}, {Convert.ToInt32(PaymentStatus.UnprocessedTaxError)}, {Convert.ToInt32(PaymentStatus.UnprocessedTechError)}) AND IdGroup = 0");
            List<Payment> list = new List<Payment>();

            foreach (DataRow row in table.Rows)
            {
                try
                {
                    Payment payment = JsonConvert.DeserializeObject<Payment>(row["Body"].ToString());
                    // An older body can carry Notes instead of Nominals. Each note becomes a Cash
                    // nominal that keeps its time, and Notes is then cleared. The converted object
                    // is only returned, not written back.
                    if (payment.Nominals.Count == 0 && payment.Notes != null && payment.Notes.Count > 0)
                    {
                        //данный блок для конвертации старой версии файлов очереди
                        foreach (var note in payment.Notes) {
                            var tempNote = new MoneyNominalForPay((decimal)note.Note, MoneyType.Cash);
                            tempNote.Time = note.Time;
                            payment.Nominals.Add(tempNote);
                        }
                        payment.Notes = null;
                    }
                    list.Add(payment);
                }
                catch(Exception ex)
                {
                    // A body that fails to deserialize is logged and skipped, so one bad row does
                    // not stop the rest of the load.
                    Logs.DataBase.Warning("Не удалось извлечь из базы платеж {0}. Ошибка {1}", row["Body"], ex);
                }
            }

            Logs.DataBase.Info("Из таблицы <Payments> получено {0} объектов", list.Count);
            return list;
        }
        /// <summary>
        /// метод вернет последний платеж для отмены
        /// </summary>
        public Payment GetCancelForLast()
        {
            // The newest encashment record gives the Uid that the payment must match in the query
            // below.
            var resultLastEncash = TotalStorage.Instance.MoneyEncashmentData.GetLast();
            // Only the newest payment for ItemId 1080 with status 21, outside any basket, is
            // taken. It must belong to the last encashment and be no older than two days. Dates
            // are compared as text in the "yyyy-MM-dd HH:mm:ss" format.
            var queryLast = $@"SELECT * FROM Payments WHERE ItemId = 1080 AND IdGroup = 0 AND Status = 21 AND IncassationId = {resultLastEncash.Uid} AND (Date BETWEEN '{DateTime.Now.AddDays(-2).ToString("yyyy-MM-dd HH:mm:ss")}' AND '{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}') ORDER BY Date DESC LIMIT 1";
            var resultLast = _databaseProvider.GetTable(queryLast);
            // When no row matches or the body fails to parse, the caller gets a new empty Payment,
            // never null.
            Payment payment = new Payment();
            if (resultLast.Rows.Count > 0)
            {
                try
                {
                    payment = JsonConvert.DeserializeObject<Payment>(resultLast.Rows[0]["Body"].ToString());
                }
                catch(Exception) { }
            }

            return payment;
        }

        public IEnumerable<Payment> LoadInDay(DateTime date)
        {
            var strDate = date.ToString("yyyy-MM-dd");
            // The window runs from 00:00:01 to 23:59:59 of the given day. These bounds are
            // compared as text against the stored Date strings.
            var startDate = Convert.ToDateTime(strDate + " 00:00:01");
            var endDate = Convert.ToDateTime(strDate + " 23:59:59");
            string query = String.Format(@"SELECT * FROM Payments WHERE Date BETWEEN '{0}' AND '{1}'", startDate.ToString("yyyy-MM-dd HH:mm:ss"), endDate.ToString("yyyy-MM-dd HH:mm:ss"));

            DataTable table = _databaseProvider.GetTable(query);
            List<Payment> list = new List<Payment>();

            foreach (DataRow row in table.Rows)
            {
                try
                {
                    Payment payment = JsonConvert.DeserializeObject<Payment>(row["Body"].ToString());
                    // The IdGroup column overrides whatever group id the JSON body holds. Rows
                    // that fail to parse are dropped without logging.
                    payment.GroupId = Convert.ToUInt64(row["IdGroup"].ToString());
                    list.Add(payment);
                }
                catch (Exception) { }
            }

            Logs.DataBase.Info("Из таблицы <Payments> получено {0} объектов", list.Count);
            return list;
        }
        /// <summary>
        /// метод получить коллекцию первичных ключей
        /// </summary>
        public IEnumerable<ulong> LoadKeys()
        {
            DataTable table = _databaseProvider.GetTable("SELECT * FROM Payments");
            List<ulong> list = new List<ulong>();

            foreach (DataRow row in table.Rows)
            {
                // Each key comes from the Id column of every row.
                list.Add((ulong)row["Id"]);
            }

            Logs.DataBase.Info("Из таблицы <Payments> выбрано {0} ключей", list.Count);
            return list;
        }

        /// <summary>
        /// метод получить объект из таблицы
        /// </summary>
        public Payment Load(ulong ident)
        {
            // A missing row makes ScalarQuery's result null, and that case becomes
            // ObjectNotFoundException.
            var _result = _databaseProvider.ScalarQuery($@"SELECT Body FROM Payments WHERE Id = {ident}")?.ToString();
            if (_result == null)
            {
                throw new ObjectNotFoundException($"Нет записей в таблице <Payments> с идентификатором {ident}");
            }

            var payment = JsonConvert.DeserializeObject<Payment>(_result);
            Logs.DataBase.Info("Из таблицы <Payments> получен объект c табличным идентификатором {0}", payment.Id);
            return payment;
        }

        /// <summary>
        /// метод получить коллекцию данных из таблицы
        /// </summary>
        public IEnumerable<Payment> LoadForGroup(ulong IdGroup)
        {
            DataTable table = _databaseProvider.GetTable($"SELECT * FROM Payments WHERE IdGroup = {IdGroup}");
            List<Payment> list = new List<Payment>();

            foreach (DataRow row in table.Rows)
            {
                try
                {
                    Payment payment = JsonConvert.DeserializeObject<Payment>(row["Body"].ToString());
                    list.Add(payment);
                }
                catch (Exception ex)
                {
                    Logs.DataBase.Warning("Не удалось извлечь из базы платеж {0}. Ошибка {1}", row["Body"], ex);
                }
            }

            Logs.DataBase.Info("Из таблицы <Payments> получено {0} объектов", list.Count);
            return list;
        }
        /// <summary>
        /// метод получить платеж из базы данных по его Cheque
        /// </summary>
        public Payment LoadByCheque(string cheque)
        {
            // The cheque is escaped before it goes into the quoted literal. A missing cheque
            // throws ObjectNotFoundException, which StoreAllPayments in the basket storage uses as
            // an existence test.
            var _result = _databaseProvider.ScalarQuery($@"SELECT Body FROM Payments WHERE Cheque = '{EscapeSql(cheque)}'")?.ToString();
            if (_result == null)
            {
                throw new ObjectNotFoundException($"Нет записей в таблице <Payments> с идентификатором {cheque}");
            }

            var payment = JsonConvert.DeserializeObject<Payment>(_result);
            Logs.DataBase.Info("Из таблицы <Payments> получен объект c Cheque {0}", payment.Cheque);
            return payment;
        }

        /// <summary>
        /// метод получить последний платеж
        /// </summary>
        /// <returns></returns>
        public Payment GetLast()
        {
            // Only the row with the highest Id is considered. If that row's status is not 25, 27
            // or 100, the method throws even when older rows have those statuses.
            var _result = _databaseProvider.ScalarQuery(@"SELECT Body FROM Payments WHERE Status IN (25, 27, 100) AND Id = (SELECT max(Id) FROM Payments)")?.ToString();
            if (_result == null)
                throw new ObjectNotFoundException("Нет записей в таблице <Payment>");

            var payment = JsonConvert.DeserializeObject<Payment>(_result);

            Logs.DataBase.Info("Из таблицы <Payments> получено последнюю запись по идентификатору {0}", payment.Id);
            return payment;
        }

        /// <summary>
        /// метод удаляет платеж
        /// </summary>
        public void Remove(Payment data)
        {
            Remove(data.Id);
        }

        /// <summary>
        /// метод удаляет данные о платеже по советующему идентификатору
        /// </summary>
        public void Remove(ulong ident)
        {
            // The match is on the Id column, not on Cheque.
            var query = $@"DELETE FROM Payments WHERE Id = {ident}";
            var updatedlines = _databaseProvider.DeleteQuery(query);

            Logs.DataBase.Info("Из таблицы <Payments> удалено {0} записей по идентификатору {1}", updatedlines, ident);
        }

        /// <summary>
        /// метод удаляет данные о платеже по советующему идентификатору
        /// </summary>
        public void RemoveByCheque(string cheque)
        {
            var query = $@"DELETE FROM Payments WHERE Cheque = '{EscapeSql(cheque)}'";
            var updatedlines = _databaseProvider.DeleteQuery(query);

            Logs.DataBase.Info("Из таблицы <Payments> удалено {0} записей по cheque {1}", updatedlines, cheque);
        }

        /// <summary>
        /// метод удаляет данные о платежах созданных до определенной даты
        /// </summary>
        public void Remove(DateTime date)
        {
            // The cutoff is the date's "yyyy-MM-dd" text, so as strings every time on that day
            // sorts after it. Only status-21 rows from earlier days are deleted.
            var query = $@"DELETE FROM Payments WHERE Date < '{date.ToString("yyyy-MM-dd")}' and Status = 21";
            var updatedlines = _databaseProvider.DeleteQuery(query);

            Logs.DataBase.Info("Из таблицы <Payments> удалено {0} записей созданных до {1}", updatedlines, date.ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// метод удаляет все платежи
        /// </summary>
        public void RemoveAll()
        {
            var query = $@"DELETE FROM Payments";
            var updatedlines = _databaseProvider.DeleteQuery(query);

            Logs.DataBase.Info("В таблице <Payments> удалены все строки");
        }

        /// <summary>
        /// метод удаляет платежи с указанным статусом
        /// </summary>
        public void Remove(PaymentStatus status)
        {
            // Every row with the given status is deleted, whatever its group or date.
            var query = $@"DELETE FROM Payments WHERE Status = {(int)status}";
            var updatedlines = _databaseProvider.DeleteQuery(query);

            Logs.DataBase.Info("Из таблицы <Payments> удалено {0} пустых платежей", updatedlines);
        }

        public void Remove(ulong id, int state)
        {
            throw new NotSupportedException();
        }
    }
}
