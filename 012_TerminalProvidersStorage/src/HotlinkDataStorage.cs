/*
 * Keeps shortcut entries in the Hotlinks table. Each row holds a type byte, an item id and an
 * optional image, alongside a table Id column. Store appends rows, Load reads them all back, and
 * GetLast picks the row with the highest table Id. Entries are removed either by item id and type
 * or by table Id.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Mono.Data.Sqlite;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public class HotlinkDataStorage : IDataStorage<Hotlink, long>
    {
        private readonly SQLiteDbProvider _databaseProvider;

        public HotlinkDataStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        public int Count()
        {
            string sql = string.Format("SELECT Count(*) FROM Hotlinks");
            return Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
        }

        public void Store(Hotlink data)
        {
			// Type and item id are formatted into the SQL text; the image goes in as a parameter,
			// written as an empty string when null.
			string sql = string.Format("INSERT INTO Hotlinks (Type, ItemId, Image) VALUES({0}, {1}, @param1)", (byte)data.Type, data.Id);
			SqliteParameter parameter = new SqliteParameter("@param1", data.Image ?? string.Empty);
			long result = _databaseProvider.UpdateInsert(sql, parameter);
			if (result > 0)
				Logs.DataBase.Info("В таблицу <Hotlinks> добавлено строку {0}", data.Id);
		}

        public void Store(Hotlink data, long ident)
        {
        }
		public IEnumerable<Hotlink> Load()
		{
			DataTable table = this._databaseProvider.GetTable("SELECT * FROM Hotlinks");
			List<Hotlink> list = new List<Hotlink>();
			foreach (System.Data.DataRow row in table.Rows)
			{
				Hotlink hotlink = new Hotlink();
				hotlink.Id = 0;
				hotlink.Type = (HotlinkType)Convert.ToByte(row["Type"]);
				// Convert.ToUInt16 throws OverflowException for an ItemId outside 0 to 65535.
				hotlink.Id = Convert.ToUInt16(row["ItemId"]);
				// NULL or empty images leave Image unset, so an image stored as null reads back
				// without one.
				if (!(row["Image"] is DBNull) && !string.IsNullOrEmpty(row["Image"].ToString()))
					hotlink.Image = row["Image"].ToString();
				list.Add(hotlink);
			}
			Logs.DataBase.Info("Из таблицы <Hotlinks> получено {0} записей", table.Rows.Count);
			return list;
		}

		public IEnumerable<long> LoadKeys()
        {
            return null;
        }

        public Hotlink Load(long ident)
        {
            return null;
        }

        public void Remove(Hotlink data)
        {
            // Matches the shortcut by its item Id and type, not by the table row Id column.
            long result = this._databaseProvider.UpdateInsert("DELETE FROM Hotlinks WHERE ItemId = @ItemId AND Type = @Type",
                new SqliteParameter("@ItemId", data.Id), new SqliteParameter("@Type", (byte)data.Type));
            Logs.DataBase.Info("Из таблицы <Hotlinks> удалено {0} записей по идентификатору {1}", result, data.Id);
        }

        public void Remove(long ident)
        {
			// Here ident is the table row Id, the column GetLast orders by, not the ItemId that
			// the other Remove matches.
			long result = this._databaseProvider.DeleteQuery("DELETE FROM Hotlinks WHERE Id = " + ident.ToString());
			Logs.DataBase.Info("Из таблицы <Hotlinks> удалено {0} записей по идентификатору {1}", result, ident);
        }

        public Hotlink GetLast()
        {
            // The subquery picks the row with the largest table Id; an empty table returns no rows
            // and leads to the exception below.
            DataTable table = _databaseProvider.GetTable("SELECT * FROM Hotlinks WHERE Id = (SELECT max(Id) FROM Hotlinks)");
            if (table.Rows.Count == 0)
                throw new ObjectNotFoundException("Нет ни одной записи в таблице <Hotlinks>");

            Hotlink hotlink = new Hotlink();
			// Only item id and type are filled in; Image stays unset on the returned object.
			hotlink.Id = Convert.ToUInt16(table.Rows[0]["ItemId"]);
            hotlink.Type = (HotlinkType) Convert.ToByte(table.Rows[0]["Type"]);
			
            Logs.DataBase.Info("Из таблицы <HotLinks> получена последняя запись c табличным идентификатором {0}", hotlink.Id);
            return hotlink;
        }

        public void RemoveAll()
        {
			string sql = "DELETE FROM Hotlinks";
			// The deleted count is not checked, so the message is logged even when the table was
			// already empty.
			_databaseProvider.DeleteQuery(sql);
			Logs.DataBase.Info("В таблице <Hotlinks> удалены все строки");
		}
    }
}
