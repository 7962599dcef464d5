/*
 * Persists DepositionTask objects in the Task table of the SQLite provider it is given. Each task
 * is stored as Base64 text of its binary-serialized form, together with its Id, a retry counter
 * (Tryes), its type byte and its identifier. Store inserts a task, or bumps the counter of a row
 * that already has that Id. Load first runs the aging pass Remove(), then deserializes every
 * remaining row. Because Load, and each re-store of a known Id, run that pass, every call ages all
 * stored tasks by one try.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
	public class TaskDataStorage : IStorage<DepositionTask>
	{
		
		#region Private Properties

		private SQLiteDbProvider _databaseProvider;

		#endregion

		#region Public Methods

		public TaskDataStorage(SQLiteDbProvider dbProvider)
		{
			_databaseProvider = dbProvider;
		}
		
		public void Store(DepositionTask task)
		{
			// Сериализация объекта задачи в массив байт (метод задачи пишется через MethodReference)
			var formatter = new BinaryFormatter { SurrogateSelector = MethodReference.Selector };
			Stream stream = new MemoryStream();
			formatter.Serialize(stream, task);

			// перекидываем в массив байт
			var bytes = new byte[stream.Length];
			// Serialize leaves the stream position at the end, so it is rewound before the whole
			// buffer is copied into the array.
			stream.Seek(0, SeekOrigin.Begin);
			stream.Read(bytes, 0, (int)stream.Length);
			stream.Dispose();
			// Base64 output has no quote characters, so the body can sit inside a single-quoted
			// SQL literal without escaping.
			var serializedTask = Convert.ToBase64String(bytes);

			string sql;
			// Doubling each single quote keeps the identifier inside its SQL string literal. For
			// example, a'b is written as 'a''b'.
			var identificator = task.Identificator?.Replace("'", "''");
			
			// для задач идентификации проверяем, есть ли необходимость в сохранении
			if (task.Type == TaskType.Identification)
			{
				sql = $"SELECT Count(*) FROM Task WHERE Identificator = '{identificator}'";
				// If any row already carries this identifier, the method returns at once. The task
				// is neither inserted nor has its counter raised.
				if (Convert.ToInt32(_databaseProvider.ScalarQuery(sql)) > 0)
					// Пропускаем сохранение
					return;
			}
			
			// Сохраняем задачу в бд
			sql = $"SELECT Count(*) FROM Task WHERE Id = {task.Id}";
			var count = Convert.ToInt32(_databaseProvider.ScalarQuery(sql));

			// Сли есть уже запись, то обновим
			if (count > 0)
			{
				// An existing row keeps its original Body. Only LastDate is set to the current
				// minute of the hour (0–59) and Tryes is raised by one.
				sql = $"UPDATE Task SET LastDate = {DateTime.Now.Minute}, Tryes = Tryes+1 WHERE Id = {task.Id}";

				var res = _databaseProvider.UpdateInsert(sql, null);
				// The aging pass below raises Tryes again on every row, including this one, before
				// deleting the rows that are over the limits.
				if (res > 0)
					Logs.DataBase.Info("В таблице <Task> обновлено строку");
				
				// Удаляем задачи, которым уже не хватит времени
				Remove();
			}
			// Иначе сохраняем новую
			else
			{
				// A new row starts at Tryes 0. TaskType holds the enum's byte value, which the
				// aging pass filters on.
				sql = $"INSERT INTO Task (Id, Body, LastDate, Tryes, TaskType, Identificator) VALUES({task.Id}, '{serializedTask}', {DateTime.Now.Minute}, {0}, {(byte)task.Type}, '{identificator}')";

				var res = _databaseProvider.UpdateInsert(sql, null);
				if (res > 0)
					Logs.DataBase.Info("В таблицу <Task> добавлено строку");
			}
		}

		public IEnumerable<DepositionTask> Load()
		{
			// Aging runs before reading. A task of type 0, 1 or 3 that starts at Tryes 0 reaches
			// 10 on the tenth load and is deleted then.
			Remove();
			
			var table = _databaseProvider.GetTable("SELECT * FROM Task");

			var list = new List<DepositionTask>();
			
			var formatter = new BinaryFormatter();
			
			// A single MemoryStream is reused for every row. Emptying it with SetLength(0) before
			// each write keeps bytes from an earlier row from trailing the current one.
			Stream ms = new MemoryStream();
			foreach (DataRow r in table.Rows)
			{
				try
				{
					// получаем из базы уже сериализованные данные
					var serializedTask = Convert.FromBase64String(r["Body"].ToString());
					// заполняем буффер
					ms.SetLength(0);
					ms.Write(serializedTask, 0, serializedTask.Length);
					ms.Seek(0, SeekOrigin.Begin);
					// читаем уже из буффера десериализумый объект
					list.Add((DepositionTask)formatter.Deserialize(ms));
					// очищаем буффер
					ms.SetLength(0);
					ms.Seek(0, SeekOrigin.Begin);
				}
				catch (ThreadAbortException e) { Logs.AppError.Error(e.ToShortString()); }
				catch (Exception e)
				{
					// A row that fails to decode or deserialize is logged and deleted by its Id,
					// so the next load does not hit it again.
					Logs.AppError.Error(e.ToString());
					try
					{
						// Пытаемся удалить такой элемент
						Remove(Convert.ToUInt64(r["Id"].ToString()));
					}
					catch (OverflowException e1)
					{
						Logs.AppError.Warning("Ошибка {0} заспарсивания числа {1}", e1.ToString(), r["Id"].ToString());
					}
				}
			}

			Logs.DataBase.Info("Из таблицы <Task> получено {0} объектов", list.Count);
			return list;
		}

		public void Remove(string identificator)
		{
			// Deletes every row sharing the identifier, not just one.
			var sql = $"DELETE FROM Task WHERE Identificator = '{identificator?.Replace("'", "''")}'";
			var res = _databaseProvider.DeleteQuery(sql);
			if (res > 0)
				Logs.DataBase.Info("В таблице <Task> удалено строк {0}", res);

		}
		
		public void Remove(ulong Id)
		{
			var sql = $"DELETE FROM Task WHERE Id = {Id}";
			var res = _databaseProvider.DeleteQuery(sql);
			if (res > 0)
				Logs.DataBase.Info("В таблице <Task> удалено строк {0}", res);

		}
		
		/// <summary>
		/// Удаляем задачи, которые невыполнимы
		/// </summary>
		public void Remove()
		{
			// Инкрементируем счетчик попыток обращений к задаче
			var x = $@"UPDATE Task SET LastDate = {DateTime.Now.Minute}, Tryes = Tryes+1";
			// There is no WHERE clause, so every stored task's counter goes up on each call.
			_databaseProvider.UpdateInsert(x, null);

			
			// Если невозможно выполнить более 9 раз, то удаляем
			x = "DELETE FROM Task WHERE Tryes > 9 AND TaskType IN (0,1,3)";
			// Tryes must go past 9, so these types survive 9 passes and are removed on the tenth.
			var res = _databaseProvider.DeleteQuery(x);
			if (res > 0)
				Logs.DataBase.Info("В таблице <Task> удалено {0} невыполнимых задач", res);
			
			
			// Если невозможно выполнить более 200 раз, то удаляем
			x = "DELETE FROM Task WHERE Tryes > 200";
			// Rows of any type are removed once they pass 200 tries.
			res = _databaseProvider.DeleteQuery(x);
			if (res > 0)
				Logs.DataBase.Info("В таблице <Task> удалено {0} невыполнимых задач", res);
		}

		/// <summary>
		/// Удаляем все задачи
		/// </summary>
		public void RemoveAll()
		{
			var sql = $"DELETE FROM Task";
			var res = _databaseProvider.DeleteQuery(sql);
			if (res > 0)
				Logs.DataBase.Info("В таблице <Task> удалено строк {0}", res);
		}

		public void Remove(ulong id, int state)
		{
		}

		public byte UpdateTries(ulong id)
		{
			// Инкрементируем счетчик попыток обращений к задаче
			var x = $@"UPDATE Task SET LastDate = {DateTime.Now.Minute}, Tryes = Tryes+1 WHERE Id = {id}";
			// The counter is raised before it is read, so a row at Tryes 4 returns 5. A missing
			// row gives a null scalar, and the method returns 0.
			_databaseProvider.UpdateInsert(x, null);
			
			// Получим количество попыток
			x = $"SELECT Tryes FROM Task WHERE Id = {id}";
			var res = _databaseProvider.ScalarQuery(x);
			if (res != null)
				return Convert.ToByte(res.ToString());
			return 0;
		}

		#endregion

		#region Public Methods

		public int Count()
		{
			var sql = "SELECT Count(*) FROM Task";
			var res = Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
			return res;
		}
		
		public int CountByType(TaskType type)
		{
			var sql = $"SELECT Count(*) FROM Task WHERE TaskType = {(byte)type}";
			var res = Convert.ToInt32(_databaseProvider.ScalarQuery(sql));
			return res;
		}
		#endregion
	}
}
