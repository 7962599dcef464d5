/*
 * Persists payment baskets. The basket's own row goes into PaymentsGroup, and its member payments
 * go into the Payments table linked by IdGroup. A basket's Body is written from a clone with
 * Payments cleared, so member payments are never stored in it. StoreAllPayments writes each
 * member, converted to a Payment, into Payments with status 21 in one TransformExactlyToBasket
 * call. Load() rebuilds each basket from its header row plus the members found through a private
 * PaymentStorage on the same provider.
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
    public class PaymentsGroupDataStorage : IDataStorage<PaymentsInBasket, ulong>, IStorage<PaymentsInBasket>
    {
        SQLiteDbProvider _databaseProvider;
        PaymentStorage _paymentStorage;
        NumberFormatInfo _provider; //для унификации данных (число записывается в таблицу с разделителем в виде точки)
        JsonSerializerSettings _jsonSettings;
        public PaymentsGroupDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
            // This instance is used only by Load() to read each basket's member payments from the
            // Payments table.
            _paymentStorage = new PaymentStorage(dbProvider);
            // This format forces a dot as the decimal separator for the amounts written in
            // StoreAllPayments.
            _provider = new NumberFormatInfo() {
                NumberDecimalSeparator = ".",
                NumberGroupSeparator = ",",
                NumberGroupSizes = new int[] { 3 },
                NegativeSign = "-",
                NumberDecimalDigits = 2
            }; //для унификации чисел
            _jsonSettings = new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore
            };
        }

        /// <summary>
        /// метод вернет количество корзин в таблице
        /// </summary>
        public int Count()
        {
            var query = $"SELECT Count(*) FROM PaymentsGroup";
            return Convert.ToInt32(_databaseProvider.ScalarQuery(query));
        }

        /// <summary>
        /// метод сохранить корзину платежей
        /// </summary>
        /// <param name="data"></param>
        public void Store(PaymentsInBasket data)
        {
            // Works as an upsert keyed by PackageId: an existing Id goes to the update overload,
            // and any other Id is inserted.
            var query = $@"SELECT Count(*) FROM PaymentsGroup WHERE Id = {data.PackageId}";
            if(Convert.ToInt32(_databaseProvider.ScalarQuery(query)) > 0)
            {
                Store(data, data.PackageId);
            }
            else
            {
                query = @"INSERT INTO PaymentsGroup (Id, Status, Body, Date) VALUES(@param0, @param1, @param2, @param3)";
                var parameterNames = new[] { "@param0", "@param1", "@param2", "@param3" };
                // Payments is cleared on the copy returned by Clone, not on data itself. The
                // members belong in the Payments table, not in the basket body.
                var local = data.Clone();
                local.Payments = null;
                var parameterValues = new object[] { data.PackageId, (int)data.Status, JsonConvert.SerializeObject(local, _jsonSettings), data.CreatedDT.ToString("yyyy-MM-dd HH:mm:ss") };
                var updatedlines = _databaseProvider.UpdateInsertQuery(query, parameterNames, parameterValues);

                if (updatedlines > 0) Logs.DataBase.Info("В таблице <PaymentsGroup> добавлено корзину с идентификатором {0}", data.PackageId);
            }
        }

        /// <summary>
        /// метод обновить корзину в базе данных
        /// </summary>
        public void Store(PaymentsInBasket data, ulong ident)
        {
            // The update changes only Status and Body. The stored Date keeps the value written at
            // insert.
            var query = @"UPDATE PaymentsGroup SET Status = @param0, Body = @param1 WHERE Id = @param2";
            var parameterNames = new[] { "@param0", "@param1", "@param2" };
            var local = data.Clone();
            local.Payments = null;
            var parameterValues = new object[] { (int)data.Status, JsonConvert.SerializeObject(local, _jsonSettings), data.PackageId };
            var updatedlines = _databaseProvider.UpdateInsertQuery(query, parameterNames, parameterValues);

            if (updatedlines > 0)
                Logs.DataBase.Info("В таблице <PaymentsGroup> обновлено строкy {0}", data.PackageId);
        }

        /// <summary>
        /// метод сохранить все платежи как единую транзакцию
        /// </summary>
        /// <param name="basket"></param>
        public void StoreAllPayments(PaymentsInBasket basket)
        {
            var payments = basket.Payments;
            List<string> queryies = new List<string>(payments.Length);
            List<string[]> parameterNames = new List<string[]>(payments.Length);
            List<object[]> parameterValues = new List<object[]>(payments.Length);
            for (short i = 0; i < payments.Length; i++)
            {
                // Each basket entry is turned into a full Payment that carries the basket's data.
                // The cheque then decides between the UPDATE and INSERT branches.
                var payTem = payments[i].ConvertToPayment(basket) as Payment;
                try
                {
                    // The result is ignored. The call serves only as an existence test, since a
                    // missing cheque throws ObjectNotFoundException and selects the insert branch.
                    // Any other exception propagates out of this method.
                    TotalStorage.Instance.PaymentsData.LoadByCheque(payTem.Cheque);
                    // For an existing cheque, only IdGroup, Status (fixed at 21), Body and the
                    // amounts change. Id, ItemId, Date and IncassationId keep their stored values.
                    queryies.Add("UPDATE Payments SET IdGroup = @param0, Status = 21, Body = @param1, AmountToCredite = @param2, Commission = @param3 WHERE Cheque = @param4");
                    parameterNames.Add(new[] { "@param0", "@param1", "@param2", "@param3", "@param4" });
                    // The body is serialized with default settings here, so null members are
                    // written, unlike in PaymentStorage.Store.
                    parameterValues.Add(new object[] {
                      payTem.GroupId,
                      JsonConvert.SerializeObject(payTem),
                      payTem.AmountToCredited.ToString(_provider),
                      payTem.CommissionAmount.ToString(_provider),
                      payTem.Cheque
                });
                }
                catch (ObjectNotFoundException)
                {
                    // New rows are inserted with status 21. As in PaymentStorage.Store, a row that
                    // violates a constraint is skipped by OR IGNORE.
                    queryies.Add("INSERT OR IGNORE INTO Payments (Id, Cheque, ItemId, Status, Body, Date, AmountToCredite, Commission, IncassationId, IdGroup) VALUES(@param0, @param1, @param2, 21, @param3, @param4, @param5, @param6, @param7, @param8)");
                    parameterNames.Add(new[] { "@param0", "@param1", "@param2", "@param3", "@param4", "@param5", "@param6", "@param7", "@param8" });
                    parameterValues.Add(new object[] {
                  payTem.Id,
                  payTem.Cheque,
                  payTem.ItemId,
                  JsonConvert.SerializeObject(payTem),
                  payTem.Created.ToString("yyyy-MM-dd HH:mm:ss"),
                  payTem.AmountToCredited.ToString(_provider),
                  payTem.CommissionAmount.ToString(_provider),
                  payTem.IncassationUid,
                  payTem.GroupId
                });
                }
            }

            // One flag is returned per query. Only queries whose flag exists and is true are
            // logged below, and a shorter array simply leaves the later queries unlogged.
            bool[] valuesBool = _databaseProvider.TransformExactlyToBasket(queryies.ToArray(), parameterNames, parameterValues);
            for(short i = 0; i < queryies.Count; i++)
            {
                if(valuesBool.Length > i && valuesBool[i])
                    Logs.DataBase.Info("В таблице <Payments> выполнено запрос {0}", TotalStorage.Instance.CreateLog(queryies[i], parameterNames[i], parameterValues[i]));
            }
        }

        /// <summary>
        /// метод получить коллекцию данных из таблицы
        /// </summary>
        public IEnumerable<PaymentsInBasket> Load()
        {
            // Only baskets in the Wait, UnprocessedTaxError or UnprocessedTechError statuses are
            // read. Status is selected separately because the column, not the body, holds the
            // current value.
            DataTable table = _databaseProvider.GetTable($"SELECT Status, Body FROM PaymentsGroup WHERE Status IN ({Convert.ToInt32(PaymentStatus.Wait)}, {Convert.ToInt32(PaymentStatus.UnprocessedTaxError)}, {Convert.ToInt32(PaymentStatus.UnprocessedTechError)})");
            List<PaymentsInBasket> list = new List<PaymentsInBasket>();
            
            foreach (DataRow row in table.Rows)
            {
                PaymentsInBasket basket = JsonConvert.DeserializeObject<PaymentsInBasket>(row["Body"].ToString());
                // A basket with no member rows is marked BadBasket, its row is updated, and it is
                // left out of the result.
                var payments = _paymentStorage.LoadForGroup(basket.PackageId).ToArray();
                if (payments.Length == 0) {
                    //некорректная корзина
                    basket.Status = PaymentStatus.BadBasket;
                    Store(basket, basket.PackageId);

                    continue;
                }

                // The Status column overrides any status stored in the JSON body.
                basket.Status = (PaymentStatus)Convert.ToInt32(row["Status"]);
                var tempList = new List<IPayment>(payments.Length);
                for (short i = 0; i < payments.Length; i++)
                {
                    // A payment without a bundle becomes one reduced entry, and a bundled payment
                    // contributes every payment in its bundle. For example, two rows, one of them
                    // bundling three payments, yield four entries.
                    if (payments[i].PaymentsBundle == null) tempList.Add(PaymentReduced.ConvertFromPayment(payments[i]));
                    else tempList.AddRange(payments[i].PaymentsBundle.Payments);
                }
                basket.Payments = tempList.ToArray();
                // CreatedDT is parsed from the Time string kept in the body with DateTime.Parse,
                // which uses the current culture.
                basket.CreatedDT = DateTime.Parse(basket.Time);
                // Older baskets can carry Notes instead of Nominals. Each note becomes a Cash
                // nominal that keeps its time, and Notes is cleared in memory only.
                if (basket.Nominals.Count == 0 && basket.Notes != null && basket.Notes.Count > 0)
                {
                    //данный блок для конвертации старой версии файлов очереди
                    foreach (var note in basket.Notes) {
                        var tempNote = new MoneyNominalForPay((decimal)note.Note, MoneyType.Cash);
                        tempNote.Time = note.Time;
                        basket.Nominals.Add(tempNote);
                    }
                    basket.Notes = null;
                }
                // No try block surrounds this loop, so a body that fails to deserialize or parse
                // ends the whole call.
                list.Add(basket);
            }
            Logs.DataBase.Info("Из таблицы <PaymentsGroup> получено {0} объектов", list.Count);
            return list;
        }

        /// <summary>
        /// получение ключей корзин не поддерживается
        /// </summary>
        public IEnumerable<ulong> LoadKeys()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// метод получить корзину по идентификатору
        /// </summary>
        public PaymentsInBasket Load(ulong ident)
        {
            DataTable table = _databaseProvider.GetTable($"SELECT Status, Body FROM PaymentsGroup WHERE Id = {ident}");
            if (table.Rows.Count == 0)
                throw new ObjectNotFoundException("Корзина платежей " + ident + " не найдена");
            
            // Columns are read by position, following the SELECT: 0 is Status and 1 is Body.
            // Unlike Load(), this overload fills in neither the member payments nor CreatedDT.
            string body = table.Rows[0][1].ToString();
            var retBasket = JsonConvert.DeserializeObject<PaymentsInBasket>(body);
            retBasket.Status = (PaymentStatus)Convert.ToInt32(table.Rows[0][0]);

            return retBasket;
        }

        /// <summary>
        /// метод удаляет корзину
        /// </summary>
        public void Remove(PaymentsInBasket data)
        {
            Remove(data.PackageId);
        }

        /// <summary>
        /// Удаление корзины по ее идентификатору
        /// </summary>
        /// <param name="ident">номер корзинки</param>
        public void Remove(ulong ident)
        {
            // Only the basket's own row is deleted. Payments rows with this IdGroup remain in
            // their table.
            var query = $@"DELETE FROM PaymentsGroup WHERE Id = {ident}";
            var updatedlines = _databaseProvider.DeleteQuery(query);
            Logs.DataBase.Info("Из таблицы <PaymentsGroup> удалено {0} записей по идентификатору {1}", updatedlines, ident);
        }

        /// <summary>
        /// получение последней корзины не поддерживается
        /// </summary>
        public PaymentsInBasket GetLast()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// метод удаляет все корзины
        /// </summary>
        public void RemoveAll()
        {
            // Only PaymentsGroup is emptied. Member rows in Payments are not touched.
            var query = $@"DELETE FROM PaymentsGroup";
            var updatedlines = _databaseProvider.DeleteQuery(query);

            Logs.DataBase.Info("В таблице <PaymentsGroup> удалены все строки");
        }

        public void Remove(ulong id, int state)
        {
            
        }
    }
}
