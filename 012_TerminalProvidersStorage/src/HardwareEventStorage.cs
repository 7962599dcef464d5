/*
 * Backs HardwareEvent objects with the HardwareEvents table through the shared SQLiteDbProvider,
 * keeping Type as a byte and Date and Value as text.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System;
using Terminal.Entities;
using Terminal.Service.Loging;
using System.Data;
using System.Security.Cryptography;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Stores and reads recorded hardware events and deletes them by hardware type.
    /// </summary>
    public class HardwareEventStorage
    {
		private SQLiteDbProvider _databaseProvider;

		public HardwareEventStorage(SQLiteDbProvider dbProvider)
		{
			_databaseProvider = dbProvider;
		}

		public IEnumerable<HardwareEvent> LoadAll()
		{
			DataTable table = this._databaseProvider.GetTable("SELECT * FROM HardwareEvents");
			List<HardwareEvent> list = new List<HardwareEvent>();
			foreach (System.Data.DataRow row in table.Rows)
			{
				HardwareEvent hardwareEvent = new HardwareEvent();
				// Direct casts to string throw on a NULL column; Store avoids that by writing
				// empty strings for null Date and Value.
				hardwareEvent.Date = (string)row["Date"];
				// Type is read back as a byte and cast to HardwareType, mirroring the byte that
				// Store writes.
				hardwareEvent.Type = (HardwareType)Convert.ToByte(row["Type"]);
				hardwareEvent.Value = (string)row["Value"];
				list.Add(hardwareEvent);
			}
			Logs.DataBase.Info("Из таблицы <HardwareEvents> получено {0} объектов", list.Count);
			return list;
		}

		public void Store(HardwareEvent data)
		{
			long result = this._databaseProvider.UpdateInsertQuery("INSERT INTO HardwareEvents (Date, Type, Value) VALUES (@param0, @param1, @param2)",
				new[] { "@param0", "@param1", "@param2" }, new object[] { data.Date ?? "", (byte)data.Type, data.Value ?? "" });
			Logs.DataBase.Info("В таблицу <HardwareEvents> добавлено {0} записей", result);
		}

		public void Remove(HardwareType type)
		{
			// Deletes every event of the given type in one statement, with the type's byte value
			// formatted into the SQL text.
			long result = this._databaseProvider.DeleteQuery($"DELETE FROM HardwareEvents WHERE Type = {(byte)type}");
			Logs.DataBase.Info("Из таблицы <HardwareEvents> удалено {0} записей по по типу {1}", result, type);
		}

	}
}
