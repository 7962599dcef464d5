/*
 * Keeps payment items in the SQLite table Items, one row per item. Each row has Id, OperatorId,
 * ServiceId and Status columns beside a Body column that holds the item's ToString text, which the
 * loaders read back with JsonConvert.DeserializeObject. All queries go through the single
 * SQLiteDbProvider given to the constructor. Store inserts or updates depending on whether a row
 * with the same Id already exists, and UpdateAllItems replaces the whole table in batches.
 * ChangeStatus changes only the Status column, so Load() takes the status from that column rather
 * than from Body. Load(long) and GetLast throw ObjectNotFoundException when no record exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Terminal.Entities;
using System.Data;
using Newtonsoft.Json;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Implements IDataStorage for Item keyed by long. It keeps no state besides the provider, so
    /// every call goes straight to the database.
    /// </summary>
    [Serializable()]
    public class ItemsDataStorage : IDataStorage<Item, long>
    {
        /// <summary>
        /// The provider shared by every query of this storage. It is set once in the constructor
        /// and never reassigned.
        /// </summary>
        SQLiteDbProvider _databaseProvider;

        public ItemsDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// Возвращает количество объектов в хранилище
        /// </summary>
        /// <returns>Количество объектов хранилища</returns>
        public int Count()
        {
            string query = string.Format("SELECT Count(*) FROM Items");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(query));
        }

        /// <summary>
        /// Добавляет объект в хранилище
        /// </summary>
        /// <param name="data">Объект</param>
        public void Store(Item data)
        {
            // A row with the same Id sends the call to the update overload, so Store never inserts
            // a duplicate Id. Only a new Id goes through the localization filling and the INSERT
            // below.
            string query = string.Format("SELECT Count(*) FROM Items WHERE Id = {0}", data.Id);
            if (Convert.ToInt32(_databaseProvider.ScalarQuery(query)) > 0)
            {
                Store(data, data.Id);
            }
            else
            {
                // Before inserting, missing names are filled in: UA copies RU, RU copies UA, and
                // EN gets a single space. Example: an item named only in RU as "Water" gains UA
                // "Water" and EN " ". Names are tested with IsNullOrEmpty, while field names and
                // instructions below are tested only for null, so an empty field name is kept as
                // it is.
                if (string.IsNullOrEmpty(data.Name("UA")))
                {
                    data.Names.Add(new Localization("UA", data.Name("RU")));
                }
                if (string.IsNullOrEmpty(data.Name("RU")))
                {
                    data.Names.Add(new Localization("RU", data.Name("UA")));
                }
                if (string.IsNullOrEmpty(data.Name("EN")))
                {
                    data.Names.Add(new Localization("EN", " "));
                }

                // Descriptions are filled only when the collection exists. They use the same UA/RU
                // copying, add no EN entry, and are added only when the lookup returns null.
                if (data.Descriptions != null)
                {
                    if (data.Description("UA") == null) data.Descriptions.Add("UA", data.Description("RU"));
                    if (data.Description("RU") == null) data.Descriptions.Add("RU", data.Description("UA"));
                }

                // Each input field gets the same treatment for its field name and its input
                // instruction: UA from RU, RU from UA, and EN as a single space.
                for (byte i = 0; i < data.InputFields.Count(); i++)
                {
                    if (data.InputFields.ElementAt(i).FieldName("UA") == null)
                    {
                        data.InputFields.ElementAt(i).FieldNames.Add(new Localization("UA", data.InputFields.ElementAt(i).FieldName("RU")));
                    }

                    if (data.InputFields.ElementAt(i).FieldName("RU") == null)
                    {
                        data.InputFields.ElementAt(i).FieldNames.Add(new Localization("RU", data.InputFields.ElementAt(i).FieldName("UA")));
                    }

                    if (data.InputFields.ElementAt(i).FieldName("EN") == null)
                    {
                        data.InputFields.ElementAt(i).FieldNames.Add(new Localization("EN", " "));
                    }

                    if (data.InputFields.ElementAt(i).InstructionInput("UA") == null)
                    {
                        data.InputFields.ElementAt(i).Instructions.Add(new Localization("UA", data.InputFields.ElementAt(i).InstructionInput("RU")));
                    }

                    if (data.InputFields.ElementAt(i).InstructionInput("RU") == null)
                    {
                        data.InputFields.ElementAt(i).Instructions.Add(new Localization("RU", data.InputFields.ElementAt(i).InstructionInput("UA")));
                    }

                    if (data.InputFields.ElementAt(i).InstructionInput("EN") == null)
                    {
                        data.InputFields.ElementAt(i).Instructions.Add(new Localization("EN", " "));
                    }
                }

                // Id, OperatorId, ServiceId and Status are formatted into the SQL text. The Body
                // text goes in as the bound parameter param0, so quotes inside the item text do
                // not break the statement.
                query = string.Format("INSERT INTO Items (Id, OperatorId, ServiceId, Status, Body) VALUES({0}, {1}, {2}, {3}, @param0)", data.Id, data.OperatorId, data.ServiceId, (int)data.Status);
                string[] paramNames = new string[] { "param0" };
                object[] paramValues = new string[] { data.ToString() };
                long deleteResult = _databaseProvider.UpdateInsertQuery(query, paramNames, paramValues);
                // The result of UpdateInsertQuery is treated as the affected row count. Only a
                // positive count is logged; a zero count passes without a log line.
                if (deleteResult > 0) Logs.DataBase.Info("В таблицу <Items> добавлено строку {0}", data.Id);
            }
        }

        /// <summary>
        /// Обновляет объект в хранилище с указанным идентификатором
        /// </summary>
        /// <param name="data">Объект для замены</param>
        /// <param name="ident">Идентификатор объекта для замены</param>
        public void Store(Item data, long ident)
        {
            // For text inputs, InputLang is set by passing the field's DefaultLanguage name to
            // Enum.Parse. Enum.Parse throws for null or for a name not in InputLang, which happens
            // before the UPDATE runs, so the row is left unchanged.
            for (byte i = 0; i < data.InputFields.Count(); i++)
            {
                if (data.InputFields.ElementAt(i).KeyboardType == InputType.text)
                    data.InputFields.ElementAt(i).InputLang = (InputLang)Enum.Parse(typeof(InputLang), data.InputFields.ElementAt(i).DefaultLanguage);
            }
            // Only the row whose Id equals ident is updated, and the Id column is not rewritten,
            // so data.Id may differ from ident. The log line reports data.Id.
            string query = string.Format("UPDATE Items SET OperatorId = {0}, ServiceId = {1}, Status = {2}, Body = @param0 WHERE Id = {3}", data.OperatorId, data.ServiceId, (int)data.Status, ident);
            string[] paramNames = new string[] { "param0" };
            object[] paramValues = new string[] { data.ToString() };
            long deleteResult = _databaseProvider.UpdateInsertQuery(query, paramNames, paramValues);
            if (deleteResult > 0) Logs.DataBase.Info("В таблице <Items> обновлено строку {0}", data.Id);
        }

        /// <summary>
        /// Обновляет все объекты в хранилище с избежанием дубликатов
        /// </summary>
        /// <param name="items">Массив Item</param>
        public void UpdateAllItems(Item[] items)
        {
            // Works on a copy of the array, so entries can be replaced or removed without touching
            // the caller's array.
            List<Item> newItems = new List<Item>(items);

            for (short i = 0; i < newItems.Count; i++)
            {
                // Each item is checked by a JSON round trip: its ToString text is deserialized
                // into a fresh Item, which replaces the original in the list.
                string json = newItems[i].ToString();
                try
                {
                    newItems[i] = JsonConvert.DeserializeObject<Item>(json);
                    for (byte j = 0; j < newItems[i].InputFields.Count(); j++)
                    {
                        if (newItems[i].InputFields.ElementAt(j).KeyboardType == InputType.text)
                        {
                            newItems[i].InputFields.ElementAt(j).InputLang = (InputLang)Enum.Parse(typeof(InputLang), newItems[i].InputFields.ElementAt(j).DefaultLanguage);
                        }
                    }
                    // Names are normalized by putting a space after every dot and then collapsing
                    // double spaces once. Example: "Ltd.Kyiv" becomes "Ltd. Kyiv", and "Ltd. Kyiv"
                    // becomes "Ltd.  Kyiv" and then "Ltd. Kyiv" again. A null Value throws here
                    // and sends the item to the fallback below.
                    for (byte j = 0; j < newItems[i].Names.Count; j++)
                    {
                        newItems[i].Names[j].Value = newItems[i].Names[j].Value.Replace(".", ". ").Replace("  ", " ");
                    }

                }
                catch (Exception er)
                {
                    // Any failure in the round trip or the normalization falls back to the copy
                    // already stored under the same Id. That copy skips the InputLang and name
                    // steps above.
                    Logs.AppError.Warning(er.ToString());
                    try
                    {
                        newItems[i] = Load(newItems[i].Id);
                    }
                    catch (ObjectNotFoundException)
                    {
                        // With no stored copy, a report is sent and the item is dropped. The i--
                        // makes the loop revisit the index that the next item has moved into.
                        TotalStorage.Instance.SendBugReport(new string[] { "Item " + newItems[i].Id.ToString() + " не корректно сформирован", "" }, 7);
                        newItems.RemoveAt(i);
                        i--;
                    }
                }
            }

            // If no item survived, the method returns before truncating, so the existing table
            // keeps its rows.
            if (newItems.Count == 0) return;

            try
            {
                // If truncating throws, the method returns without inserting anything.
                _databaseProvider.TruncateTable("Items");
                Logs.DataBase.Info("Сброшена таблица <Items>");
            }
            catch (Exception)
            {
                return;
            }
            items = newItems.ToArray();
            // Rows are sent as multi-row INSERT statements of at most 490 rows each. Each row's
            // Body is bound as @param plus its index in the array, the same index passed to
            // ToValue. Example with 1000 items: statements cover indexes 0–489, then 490–979, and
            // the final write after the loop covers 980–999.
            StringBuilder sb = new StringBuilder(10000);
            List<string> paramNames = new List<string>(490);
            List<object> paramValues = new List<object>(490);
            sb.Append("INSERT INTO Items (Id, OperatorId, ServiceId, Status, Body) VALUES ");
            // The list is never empty here, because an empty list returns before the truncate.
            sb.Append(items[0].ToValue(0));
            paramNames.Add("@param0");
            paramValues.Add(items[0].ToString());
            for (int i = 1; i < items.Length; i++)
            {
                // Every 490th index writes the statement built so far and starts a new one with
                // the current item, so no VALUES list begins with a comma.
                if (i % 490 == 0)
                {
                    long writeResult = _databaseProvider.UpdateInsertQuery(sb.ToString(), paramNames.ToArray(), paramValues.ToArray());
                    if (writeResult > 0) Logs.DataBase.Info("В таблицу <Items> вставлено строк {0}", writeResult);
                    sb.Clear();
                    paramNames.Clear();
                    paramValues.Clear();
                    sb.Append("INSERT INTO Items (Id, OperatorId, ServiceId, Status, Body) VALUES ");
                    sb.Append(items[i].ToValue(i));
                    paramNames.Add("@param" + i);
                    paramValues.Add(items[i].ToString());
                }
                else
                {
                    sb.Append(",");
                    sb.Append(items[i].ToValue(i));
                    paramNames.Add("@param" + i);
                    paramValues.Add(items[i].ToString());
                }
            }
            // The last batch is always written here, because each batch starts with at least one
            // item. Unlike the batches above, its count is logged even when it is zero.
            long lastResult = _databaseProvider.UpdateInsertQuery(sb.ToString(), paramNames.ToArray(), paramValues.ToArray());
            Logs.DataBase.Info("В таблицу <Items> вставлено строк {0}", lastResult);
        }

        /// <summary>
        /// Возвращает последовательность объектов
        /// </summary>
        /// <returns>Последовательность объектов хранилища</returns>
        public IEnumerable<Item> Load()
        {
            DataTable reader = _databaseProvider.GetTable("SELECT * FROM Items");
            List<Item> itemList = new List<Item>();

            foreach (DataRow row in reader.Rows)
            {
                // Status comes from the Status column rather than from Body, since ChangeStatus
                // updates only that column. If deserialization succeeds but the status parse
                // throws, the item is still added with the status from Body; only a failed
                // deserialization skips the row.
                string json = row["Body"].ToString();
                Item item = null;
                try
                {
                    item = JsonConvert.DeserializeObject<Item>(json);
                    item.Status = (ItemStatus)byte.Parse(row["Status"].ToString());
                }
                catch (JsonReaderException)
                {
                    Logs.DataBase.Warning("JSON строка {0} не десериализуется в объект", json);
                    TotalStorage.Instance.SendBugReport(new string[] { "JSON строка " + json + " не десериализуется в объект", "" }, 7);
                }
                catch (Exception er)
                {
                    Logs.DataBase.Warning("Ошибка {0} дессериализации {1}", er.Message, json);
                }
                if (item != null) itemList.Add(item);
            }
            // Logs the number of rows read, which also counts rows skipped because deserialization
            // failed.
            Logs.DataBase.Info("Из таблицы <Items> ивлечено {0} строк", reader.Rows.Count);
            return itemList;
        }

        public IEnumerable<long> LoadKeys()
        {
            DataTable reader = _databaseProvider.GetTable("SELECT * FROM Items");
            List<long> itemList = new List<long>();

            foreach (DataRow row in reader.Rows)
            {
                // The unboxing cast needs the Id column to come back as Int64; any other type
                // throws InvalidCastException.
                itemList.Add((long)row["Id"]);
            }
            Logs.DataBase.Info("Из таблицы <Items> извлечено {0} ключей", reader.Rows.Count);
            return itemList;
        }

        /// <summary>
        /// Возвращает объект с указанным идентификатором
        /// </summary>
        /// <param name="ident">Идентификатор объекта хранилища</param>
        /// <returns>Объект Item</returns>
        public Item Load(long ident)
        {
            // A missing row gives a null scalar, which becomes ObjectNotFoundException.
            // UpdateAllItems relies on that exception to decide whether to drop a broken item.
            object json = _databaseProvider.ScalarQuery(string.Format("SELECT Body FROM Items WHERE Id = {0}", ident));
            string body = null;
            // The stored JSON is deserialized as it is, the same way Load() reads it.
            if (json != null) body = json.ToString();
            if (body == null)
            {
                throw new ObjectNotFoundException(string.Format("Нет записи в таблице <Items> по идентификатору {0}", ident));
            }
            // Unlike Load(), the status stays as serialized in Body and is not taken from the
            // Status column, so a change made only through ChangeStatus is not seen here.
            Item item = JsonConvert.DeserializeObject<Item>(body);
            Logs.DataBase.Info("Из таблицы <Items> получен объект c табличным идентификатором {0}", ident);
            return item;
        }

        /// <summary>
        /// Удаляет объект из хранилища по иденитификатору
        /// </summary>
        /// <param name="data">Объект для удаления</param>
        public void Remove(Item data)
        {
            Remove(data.Id);
        }

        /// <summary>
        /// Удаляет объекты из хранилища по заданному иденитификатору
        /// </summary>
        /// <param name="ident">Иденитификатор объекта хранилища</param>
        public void Remove(long ident)
        {
            long deleteResult = _databaseProvider.DeleteQuery(string.Format("DELETE FROM Items WHERE Id = {0}", ident));
            Logs.DataBase.Info("Из таблицы <Items> удалено {0} записей по идентификатору {1}", deleteResult, ident);
        }

        /// <summary>
        /// Ищет последнюю запись
        /// </summary>
        /// <returns>Последний объект хранилища</returns>
        public Item GetLast()
        {
            // The last record is the one with the largest Id. An empty table yields no row and
            // therefore ObjectNotFoundException.
            object json = _databaseProvider.ScalarQuery("SELECT Body FROM Items WHERE Id = (SELECT MAX (Id) FROM Items)");
            string body = null;
            if (json != null) body = json.ToString();
            if (body == null)
            {
                throw new ObjectNotFoundException("Нет записей в таблице <Items>");
            }
            Item item = JsonConvert.DeserializeObject<Item>(body);
            Logs.DataBase.Info("Из таблицы <Items> получена последняя запись c табличным идентификатором {0}", item.Id);
            return item;
        }

        /// <summary>
        /// Удаляет все записи
        /// </summary>
        public void RemoveAll()
        {
            // Deletes every row. The affected count is read, but the log line does not include it.
            string query = "DELETE FROM Items";
            long deleteResult = _databaseProvider.DeleteQuery(query);
            Logs.DataBase.Info("В таблице <Items> удалены все строки");
        }

        /// <summary>
        /// Обновляет статус
        /// </summary>
        public bool ChangeStatus(ItemStatus status, long ident)
        {
            // Changes only the Status column, so Body keeps the old status. As a result Load()
            // reports the new status, while Load(long) and GetLast report the old one. Returns
            // false when no row has that Id.
            string query = string.Format("UPDATE Items SET Status = {0} WHERE Id = {1}", (int)status, ident);
            long createResult = _databaseProvider.UpdateInsert(query);
            if (createResult > 0)
            {
                Logs.DataBase.Info("В таблице <Items> обновлено строку {0}", ident);
                return true;
            }
            else
                return false;
        }
    }

    /// <summary>
    /// Exception for a missing record, carrying a PaymentStatus. The one-argument constructor,
    /// which both storages here use, sets that status to InsufficiantPayment.
    /// </summary>
    public class ObjectNotFoundException : Exception
    {
        public PaymentStatus Status { get; private set; }
        
        public ObjectNotFoundException(string p, PaymentStatus status) : base(p)
        {
            Status = status;
        }

        public ObjectNotFoundException(string p) : base(p)
        {
            Status = PaymentStatus.InsufficiantPayment;
        }
    }
}
