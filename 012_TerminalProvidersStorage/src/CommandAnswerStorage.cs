/*
 * Command answers are persisted in the Answer table, one row per CommandId, holding the whole
 * CommandAnswer serialized with BinaryFormatter and Base64-encoded in Body, plus its state as an
 * integer Status. Store inserts an answer the first time its CommandId is seen. After that it
 * overwrites the row only when the new state's number is higher, so a stored status can only rise.
 * Load rebuilds every readable row into an answer, taking State from the Status column. The Remove
 * methods delete by id, by id and exact status, or all rows.
 */
using System;
using System.Collections.Generic;
using Terminal.Service.Loging;
using Terminal.Entities;
using System.Data;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Класс предоставляет функционал для работы с базой данных SQLite3 для команд устройства и хост-системы
    /// </summary>
    public class CommandAnswerStorage : IStorage<CommandAnswer>
    {
        private SQLiteDbProvider _databaseProvider;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dbProvider">Провайдер базы данных</param>
        public CommandAnswerStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// Извлечение команд устройства из базы данных
        /// </summary>
        /// <returns>Список команд устройства</returns>
        public IEnumerable<CommandAnswer> Load()
        {
            string commandStr = "SELECT * FROM Answer";
            var table = _databaseProvider.GetTable(commandStr);
            List<CommandAnswer> commands = new List<CommandAnswer>();


            BinaryFormatter binaryFormatter = new BinaryFormatter();
            // One formatter and one stream serve all rows. The stream is emptied after each row,
            // so the next body is written from offset 0 and Deserialize, which reads from the
            // rewound start, sees only that row's bytes.
            Stream buffer = new MemoryStream();
            foreach (System.Data.DataRow row in table.Rows)
            {
                try
                {
                    var bytes = Convert.FromBase64String(row["Body"].ToString());
                    buffer.Write(bytes, 0, bytes.Length);
                    // Write leaves the position at the end of the data, so the stream must be
                    // rewound before Deserialize can read it.
                    buffer.Seek(0, System.IO.SeekOrigin.Begin);
                    CommandAnswer command = (CommandAnswer)binaryFormatter.Deserialize(buffer);
                    // State comes from the Status column and replaces whatever state the
                    // deserialized body carried.
                    command.State = (CommandState)int.Parse(row["Status"].ToString());
                    commands.Add(command);
                    buffer.SetLength(0);
                    buffer.Seek(0, System.IO.SeekOrigin.Begin);
                }
                catch (Exception ex)
                {
                    // An unreadable row is logged and deleted alone; the other answers stay in the
                    // table and loading carries on.
                    Logs.DataBase.Info("В таблице <Answer> не удалось прочитать ответ: {0}", ex.Message);
                    Remove(Convert.ToUInt64(row["CommandId"]));
                    // The stream is reset on failure as well, so that bytes left by the bad row
                    // are not mixed into the next one.
                    buffer.SetLength(0);
                    buffer.Seek(0, System.IO.SeekOrigin.Begin);
                }
            }
            buffer.Dispose();
            Logs.DataBase.Info("Из таблицы <Answer> извлечено {0} ответов", commands.Count);
            return commands;
        }

        /// <summary>
        /// Сохранение команды до выполнения
        /// </summary>
        /// <param name="commandAnswer">Ответ на команду устройства</param>
        public void Store(CommandAnswer commandAnswer)
        {
            // Serialization runs before the existence check, so it happens even when no row ends
            // up written.
            string sqlStr = String.Format("SELECT Count(*) FROM Answer WHERE CommandId = {0}", commandAnswer.CommandId);
            BinaryFormatter binaryFormatter = new BinaryFormatter();
            Stream buffer = new MemoryStream();
            binaryFormatter.Serialize(buffer, commandAnswer);
            byte[] bytes = new byte[buffer.Length];
            buffer.Seek(0, System.IO.SeekOrigin.Begin);
            buffer.Read(bytes, 0, (int)buffer.Length);
            buffer.Dispose();
            // Base64 text uses only letters, digits, '+', '/' and '=', so it can go into the
            // quoted SQL literal without escaping.
            string bufferStr = Convert.ToBase64String(bytes);

            if (Convert.ToInt64(_databaseProvider.ScalarQuery(sqlStr)) > 0)
            {
                // The update runs only if the stored Status is lower than the new one. For
                // example, a stored 1 and a new 3 rewrite the row, while a stored 3 and a new 1,
                // or equal values, leave it unchanged and log nothing.
                sqlStr = String.Format("SELECT Count(*) FROM Answer WHERE CommandId = {0} AND Status < {1}", commandAnswer.CommandId, (int)commandAnswer.State);
                if (Convert.ToInt64(_databaseProvider.ScalarQuery(sqlStr)) > 0)
                {
                    sqlStr = String.Format("UPDATE Answer SET Body = '{0}', Status = {1} WHERE CommandId = {2}", bufferStr, (int)commandAnswer.State, commandAnswer.CommandId);
                    long result = _databaseProvider.UpdateInsert(sqlStr);
                    if (result > 0)
                        Logs.DataBase.Info("В таблице <Answer> изменена строка с идентификатором {0}", commandAnswer.CommandId);
                }
            }
            else
            {
                // A CommandId not yet in the table is inserted whatever its state.
                sqlStr = String.Format("INSERT INTO Answer (CommandId, Body, Status) VALUES({0}, '{1}', {2})", commandAnswer.CommandId, bufferStr, (int)commandAnswer.State);
                long result = _databaseProvider.UpdateInsert(sqlStr);
                if (result > 0)
                    Logs.DataBase.Info("В таблицу <Answer> вставлена строка с идентификатором {0}", commandAnswer.CommandId);
            }
        }

        /// <summary>
        /// Удаление команды из базы данных
        /// </summary>
        /// <param name="ident">Идентификатор команды устройства</param>
        public void Remove(ulong ident)
        {
            string sqlStr = String.Format("DELETE FROM Answer WHERE CommandId = {0}", ident);
            long result = _databaseProvider.DeleteQuery(sqlStr);
            // Both outcomes are logged, so deleting an id that is not stored still leaves a log
            // line.
            if (result > 0)
                Logs.DataBase.Info("Из таблицы <Answer> удалено ответ с идентификатором {0}", ident);
            else
                Logs.DataBase.Info("В таблице Answer не удалено ответ с идентификатором {0}", ident);
        }

        /// <summary>
        /// Удаление команды из базы данных
        /// </summary>
        /// <param name="ident">Идентификатор команды устройства</param>
        /// <param name="state">Состояние ответа на команду устройства</param>
        public void Remove(ulong ident, int state)
        {
            // Only a row whose Status equals state is removed; an answer that has moved to another
            // status stays in the table.
            string sqlStr = String.Format("DELETE FROM Answer WHERE CommandId = {0} AND Status = {1}", ident, state);
            long result = _databaseProvider.DeleteQuery(sqlStr);
            if (result > 0)
                Logs.DataBase.Info("Из таблицы <Answer> удалено ответ с идентификатором {0}", ident);
            else
                Logs.DataBase.Info("В таблице Answer не удалено ответ с идентификатором {0}", ident);
        }

        /// <summary>
        /// Удаляет записи в таблице с ответами на команды устройства
        /// </summary>
        public void RemoveAll()
        {
            string sqlStr = String.Format("DELETE FROM Answer");
            long result = _databaseProvider.DeleteQuery(sqlStr);
            Logs.DataBase.Info("В таблице <Answer> удалено {0} ответов", result);
        }
    }
}
