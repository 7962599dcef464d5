/*
 * Keeps HardwareInfo records in the Hardwareinfo table. Every typed read goes through LoadAll and
 * then filters or picks in memory rather than in SQL.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Linq;
using System;
using Terminal.Entities;
using Terminal.Service.Loging;
using System.Data;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Stores, reads and clears the table of recorded hardware details.
    /// </summary>
    public class HardwareInfoStorage
    {
		private SQLiteDbProvider _databaseProvider;

		public HardwareInfoStorage(SQLiteDbProvider dbProvider)
		{
			_databaseProvider = dbProvider;
		}

		public IEnumerable<HardwareInfo> LoadAll()
		{
			// Type is stored as a byte and converted back to HardwareType below; every text column
			// is cast directly, so a NULL would throw.
			DataTable table = this._databaseProvider.GetTable("SELECT * FROM Hardwareinfo");
			List<HardwareInfo> list = new List<HardwareInfo>();
			foreach (System.Data.DataRow row in table.Rows)
			{
				list.Add(new HardwareInfo()
				{
					Date = (string)row["Date"],
					Manufacturer = (string)row["Manufacturer"],
					Type = (HardwareType)Convert.ToByte(row["Type"]),
					Value = (string)row["Value"],
					Model = (string)row["Model"],
					Serial = (string)row["Serial"]
				});
			}
			Logs.DataBase.Info("Из таблицы <Hardwareinfo> получено {0} объектов", list.Count);
			return list;
		}

		public IEnumerable<HardwareInfo> Load(HardwareType type)
		{
			// Reads the whole table and filters by type afterwards, so the cost grows with all
			// rows, not only those of the requested type.
			return LoadAll().Where(x => x.Type == type).ToList();
		}

		/// <summary>
		/// Последняя сохраненная запись этого типа (пусто, если записей нет)
		/// </summary>
		public IEnumerable<HardwareInfo> LoadLast(HardwareType type)
		{
			// The last record is the final row of this type in the order the query returned rows,
			// since the select gives no ORDER BY.
			return Load(type).Reverse().Take(1).ToList();
		}

		public void Store(HardwareInfo data)
		{
			// Текстовые столбцы не должны быть NULL: LoadAll читает их прямым приведением к string
			long result = this._databaseProvider.UpdateInsertQuery("INSERT INTO Hardwareinfo (Date, Manufacturer, Type, Value, Model, Serial) VALUES (@param0, @param1, @param2, @param3, @param4, @param5)",
				new[] { "@param0", "@param1", "@param2", "@param3", "@param4", "@param5" },
				new object[] { data.Date ?? "", data.Manufacturer ?? "", (byte)data.Type, data.Value ?? "", data.Model ?? "", data.Serial ?? "" });
			Logs.DataBase.Info("В таблицу <Hardwareinfo> добавлено {0} записей", result);
		}

		public void RemoveAll()
		{
			// Clears every row, whatever its type.
			long result = this._databaseProvider.DeleteQuery("DELETE FROM Hardwareinfo ");
			Logs.DataBase.Info("Из таблицы <Hardwareinfo> удалено {0} записей", result);
		}
	}
}
