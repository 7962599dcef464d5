/*
 * Keeps additional dictionaries in SQLite, with one title row per dictionary in
 * AdditionalDictionaryTitles and one row per entry in AdditionalDictionaryData, where each entry
 * is stored whole as JSON. Store either extends the expiry of a dictionary already held or
 * replaces it by deleting and rebuilding all of its rows. GetObsoleteDictionaries and
 * GetExistingDictionaries report which ids are held or expired. GetDictionary rebuilds the object
 * from both tables. Every statement goes through the shared SQLiteDbProvider, and row counts are
 * written to the database log.
 */
using Mono.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{

    public class AdditionalDictionariesStorage
    {
        private SQLiteDbProvider _databaseProvider;

        public AdditionalDictionariesStorage(SQLiteDbProvider databaseProvider)
        {
            _databaseProvider = databaseProvider;
        }


        public void Store(AdditionalDictionaryWhole dictionary)
        {
            // The short path is taken only when the payment was accepted and a title row with this
            // id already exists. In that case only ExpiredDate and DisplayMethod are rewritten and
            // the stored entries stay as they are. Any other result, or an unknown id, falls
            // through to a full rebuild.
            if (dictionary.Result == PaymentStatus.PaymentAccepted && Convert.ToInt32(_databaseProvider.ScalarQuery("SELECT Count(*) FROM AdditionalDictionaryTitles WHERE Id = " + dictionary.DictionaryId)) > 0)
            {
                // ExpiredDate is local time now plus MinutesCount, cut to whole minutes. For
                // example, MinutesCount 60 at 10:15:40 gives '… 11:15' on that day, a text value
                // that GetObsoleteDictionaries compares as a string.
                Logs.DataBase.Info("В таблицe <AdditionalDictionaryTitles> изменено {0} строк",
                    _databaseProvider.UpdateInsert("UPDATE AdditionalDictionaryTitles SET ExpiredDate = '" + DateTime.Now.AddMinutes(dictionary.MinutesCount).ToString("yyyy-MM-dd HH:mm") + "', DisplayMethod = " + dictionary.DisplayMethod.ToString() + " WHERE Id = " + dictionary.DictionaryId.ToString()));
            }
            else
            {
                // Deleting both the title and its entries first makes the rebuild replace an
                // earlier copy of the same dictionary rather than add to it.
                Remove(dictionary.DictionaryId);
                StringBuilder sql = new StringBuilder(10000);
                List<string> parameters = new List<string>(490);
                List<object> values = new List<object>(490);
                sql.Append("INSERT INTO AdditionalDictionaryData (DictionaryTitleId, Key, ParentKey, Body) VALUES ");

                for (int i = 0; i < dictionary.Fields.Length; i++)
                {
                    // Flushes before appending row i when i is 489, 979, 1469 and so on. The first
                    // statement therefore carries rows 0 to 488 and each later one 490 rows, for
                    // example 489 to 978. With two parameters per row, no statement exceeds 980
                    // parameters, which stays under SQLite's long-standing default limit of 999
                    // host parameters.
                    if (i % 490 == 489)
                    {
                        // Drops the trailing comma left after the last row tuple of the batch.
                        sql.Remove(sql.Length - 1, 1);
                        long rowsCount = _databaseProvider.UpdateInsertQuery(sql.ToString(), parameters.ToArray(), values.ToArray());
                        if (rowsCount > 0)
                            Logs.DataBase.Info("В таблицу <AdditionalDictionaryData> вставлено {0} строк", rowsCount);
                        sql.Clear();
                        parameters.Clear();
                        values.Clear();
                        sql.Append("INSERT INTO AdditionalDictionaryData (DictionaryTitleId, Key, ParentKey, Body) VALUES ");
                    }
                    // Key is written into the SQL text with single quotes doubled, while the
                    // parent key and the JSON body go in as named parameters. Every row gets the
                    // same SelectedParentKey, which is the value GetDictionary filters on when
                    // given a parentKey.
                    sql.Append(string.Format("({0}, '{1}', {2}, {3})", dictionary.DictionaryId, Convert.ToString(dictionary.Fields[i].Key)?.Replace("'", "''"), "@paramA" + i.ToString(), "@paramB" + i.ToString()));
                    sql.Append(",");
                    parameters.Add("@paramA" + i.ToString());
                    values.Add(dictionary.SelectedParentKey);
                    parameters.Add("@paramB" + i.ToString());
                    // The whole record is serialized, and this JSON body is what GetDictionary
                    // deserializes back into a DictionaryRecord.
                    values.Add(JsonConvert.SerializeObject(dictionary.Fields[i]));
                }

                // Removes the trailing comma of the final, possibly partial, batch.
                sql.Remove(sql.Length - 1, 1);
                long count = _databaseProvider.UpdateInsertQuery(sql.ToString(), parameters.ToArray(), values.ToArray());
                Logs.DataBase.Info("В таблицу <AdditionalDictionaryData> вставлено {0} строк", count);
                // The title row is inserted only after all entries, with the same minute-rounded
                // expiry as the update path. A null Hash is stored as an empty string.
                Logs.DataBase.Info("В таблицу <AdditionalDictionaryTitles> вставлено {0} строк",
                    _databaseProvider.UpdateInsertQuery("INSERT INTO AdditionalDictionaryTitles (Id, ParentId, ExpiredDate, DisplayMethod, Hash) VALUES (" +
                    dictionary.DictionaryId.ToString() + ", " + dictionary.ParentDictionaryId.ToString() + ", '" + DateTime.Now.AddMinutes(dictionary.MinutesCount).ToString("yyyy-MM-dd HH:mm") + "', " +
                    dictionary.DisplayMethod.ToString() + ", @hash)", new[] { "@hash" }, new object[] { dictionary.Hash ?? string.Empty }));
            }
            
        }

        /// <summary>
        /// Returns the dictionaries whose ExpiredDate is before now; ids[i] goes with hashes[i].
        /// The comparison is of text against SQLite datetime('now', 'localtime'), matching
        /// ExpiredDate, which is written in local time.
        /// </summary>
        public void GetObsoleteDictionaries(out uint[] ids, out string[] hashes)
        {
            // Because the compare is on text, a title stored as '… 11:15' already counts as
            // obsolete at 11:15:00 of that day. The 'now' string has the same prefix and is
            // longer, so it sorts after the stored value.
            var dt = _databaseProvider.GetTable("SELECT Id, Hash FROM AdditionalDictionaryTitles WHERE datetime('now', 'localtime') > ExpiredDate");
            List<uint> temp1 = new List<uint>();
            List<string> temp2 = new List<string>();
            foreach (DataRow record in dt.Rows)
            {
                temp1.Add(Convert.ToUInt32(record[0]));
                temp2.Add(record[1].ToString());
            }
            dt.Dispose();
            ids = temp1.ToArray();
            hashes = temp2.ToArray();
        }

        public int[] GetExistingDictionaries()
        {
            // Returns every stored title id, expired or not. An empty table gives an empty array.
            var dt = _databaseProvider.GetTable("SELECT Id FROM AdditionalDictionaryTitles");
            List<int> temp1 = new List<int>();
            foreach (DataRow record in dt.Rows)
            {
                temp1.Add(Convert.ToInt32(record[0]));
            }
            dt.Dispose();
            return temp1.ToArray();
        }

        /// <summary>
        /// Builds a dictionary from its title row and its entries, and with parentKey set returns
        /// only entries stored under that parent key. Returns null when either table has nothing
        /// for the id. ExpiredDate is not copied into the result.
        /// </summary>
        public AdditionalDictionaryWhole GetDictionary(int id, string parentKey = null)
        {
            var sql = "SELECT * FROM AdditionalDictionaryTitles WHERE Id = " + id.ToString();
            var dt = _databaseProvider.GetTable(sql);
            if (dt.Rows.Count == 0)
            {
                Logs.DataBase.Info("В таблице <AdditionalDictionaryTitles> отсутствуют данные для справочника {0}", id);
                // Runs a delete for this id even though no title row matched, then reports the
                // dictionary as absent.
                sql = "DELETE FROM AdditionalDictionaryTitles WHERE Id = " + id.ToString();
                _databaseProvider.DeleteQuery(sql);
                return null;
            }
            var wholeDictionary = new AdditionalDictionaryWhole();
            wholeDictionary.DictionaryId = id;
            // Columns are read by position: 1 is ParentId, 3 is DisplayMethod and 4 is Hash,
            // matching the column order of the title insert in Store.
            wholeDictionary.DisplayMethod = Convert.ToByte(dt.Rows[0][3]);
            wholeDictionary.Hash = dt.Rows[0][4].ToString();
            wholeDictionary.ParentDictionaryId = Convert.ToInt32(dt.Rows[0][1]);
            dt.Dispose();

            if (parentKey == null)
                sql = "SELECT * FROM AdditionalDictionaryData WHERE DictionaryTitleId = " + id.ToString();
            else
                sql = "SELECT * FROM AdditionalDictionaryData WHERE DictionaryTitleId = " + id.ToString() + " AND ParentKey = '" + parentKey.Replace("'", "''") + "'";
            dt = _databaseProvider.GetTable(sql);

            if (dt.Rows.Count == 0)
            {
                if (parentKey == null)
                    Logs.DataBase.Info("В таблице <AdditionalDictionaryData> отсутствуют данные для справочника {0}", id);
                else
                    Logs.DataBase.Info("В таблице <AdditionalDictionaryData> отсутствуют данные для справочника {0} для выбраного элемента {1} родительского справочника", id, parentKey);
                // Missing entries give null even though the title row exists, so a caller sees the
                // same result as for a missing title.
                return null;
            }

            List<DictionaryRecord> temp = new List<DictionaryRecord>();
            foreach (DataRow record in dt.Rows)
            {
                // The fourth column is read as the JSON body written by Store, and each row
                // becomes one DictionaryRecord.
                var r = JsonConvert.DeserializeObject<DictionaryRecord>(record[3].ToString());
                temp.Add(r);
            }
            wholeDictionary.Fields = temp.ToArray();
            return wholeDictionary;
        }

        /// <summary>
        /// Runs a caller-built query and returns only the id and the entries. Unlike the public
        /// overload, it fills neither the title fields nor Hash, and it returns null when no rows
        /// come back.
        /// </summary>
        private AdditionalDictionaryWhole GetDictionary(string sql, int id)
        {
            var dt = _databaseProvider.GetTable(sql);
            var li = new List<DictionaryRecord>();
            if (dt.Rows.Count == 0 ) 
            {
                Logs.DataBase.Info("В таблице <AdditionalDictionaryData> отсутствуют данные для справочника {0}", id);
                return null;
            }

            Logs.DataBase.Info("В таблице <AdditionalDictionaryData> получено {0} записей для справочника {1}", dt.Rows.Count, id);
            foreach (DataRow record in dt.Rows)
            {
                var d = JsonConvert.DeserializeObject<DictionaryRecord>(record[3].ToString());
                li.Add(d);
            }
            dt.Dispose();
            AdditionalDictionaryWhole returnedDictionary = new AdditionalDictionaryWhole();
            returnedDictionary.DictionaryId = id;
            returnedDictionary.Fields = li.ToArray();
            return returnedDictionary;
        }

        /// <summary>
        /// Deletes the title first and then its entries, logging each count. An unknown id simply
        /// deletes nothing.
        /// </summary>
        public void Remove(int id)
        {
            Logs.DataBase.Info("Из таблицы <AdditionalDictionaryTitles> удалено {0} записей", _databaseProvider.DeleteQuery("DELETE FROM AdditionalDictionaryTitles WHERE Id = " + id.ToString()));
            Logs.DataBase.Info("Из таблицы <AdditionalDictionaryData> удалено {0} записей", _databaseProvider.DeleteQuery("DELETE FROM AdditionalDictionaryData WHERE DictionaryTitleId = " + id.ToString()));
        }

        public void RemoveAll()
        {
            // Empties both tables with no filter.
            Logs.DataBase.Info("Из таблицы <AdditionalDictionaryTitles> удалено {0} записей", _databaseProvider.DeleteQuery("DELETE FROM AdditionalDictionaryTitles"));
            Logs.DataBase.Info("Из таблицы <AdditionalDictionaryData> удалено {0} записей", _databaseProvider.DeleteQuery("DELETE FROM AdditionalDictionaryData"));
        }
    }
}
