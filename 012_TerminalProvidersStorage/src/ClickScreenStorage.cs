using Terminal.Service.Loging;
using Terminal.Entities;
using System;
using System.Collections.Generic;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Класс для записи и чтения кликов на экранах ввода пользователем реквизитов
    /// </summary>
    public class ClickScreenStorage
    {
        private SQLiteDbProvider _databaseProvider;

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="dbProvider">Провайдер базы данных</param>
        public ClickScreenStorage(SQLiteDbProvider dbProvider)
        {
            _databaseProvider = dbProvider;
        }

        /// <summary>
        /// Экранирует значение для вставки в текст SQL запроса
        /// </summary>
        /// <param name="value">Значение</param>
        /// <returns>Экранированная строка</returns>
        private static string Escape(object value)
        {
            // Only single quotes are doubled, which is what SQL string literals in SQLite need;
            // null becomes an empty string.
            return Convert.ToString(value).Replace("'", "''");
        }

        /// <summary>
        /// Сохраняет клик на экране ввода
        /// </summary>
        /// <param name="clickButton">Клик на кнопке</param>
        public void ClickOnButton(ClickButton clickButton)
        {
            // The date is stored to the second and the millisecond in its own column; for
            // 12:30:15.347 that gives '... 12:30:15' and 347.
            string commandString = String.Format("INSERT INTO ClickButtons (Unit, Ident, Date, Milliseconds) VALUES('{0}', '{1}', '{2}', {3})",
                                                    Escape(clickButton.Unit), Escape(clickButton.Ident), 
                                                    clickButton.Date.ToString("yyyy-MM-dd HH:mm:ss"), clickButton.Date.Millisecond);
            _databaseProvider.UpdateInsert(commandString);          
        }

        /// <summary>
        /// Сохраняет клик на экране ввода
        /// </summary>
        /// <param name="commandString">SQL запрос</param>
        public void ClickOnButton(string commandString)
        {           
            // The text is run as given, so the caller must supply complete, properly quoted SQL.
            _databaseProvider.UpdateInsert(commandString);            
        }


        /// <summary>
        /// Загрузка кликов на кнопках
        /// </summary>
        /// <param name="from">От даты</param>
        /// <param name="to">До даты</param>
        /// <returns>Клики на кнопках</returns>  
        public IEnumerable<ClickButton> LoadClickButtons(string from, string to)
        {
            // from and to are compared as text against Date, so they must use the same yyyy-MM-dd
            // HH:mm:ss layout for the range to work.
            var table = _databaseProvider.GetTable(String.Format("SELECT * FROM ClickButtons WHERE Date BETWEEN '{0}' AND '{1}'", Escape(from), Escape(to)));

            List<ClickButton> buttons = new List<ClickButton>();
            foreach (System.Data.DataRow row in table.Rows)
            {
                // The stored millisecond is added back to rebuild the full click time.
                buttons.Add(new ClickButton(Convert.ToDateTime(row["Date"]).AddMilliseconds(Convert.ToInt32(row["Milliseconds"])), row["Ident"].ToString(), row["Unit"].ToString()));
            }
            Logs.DataBase.Info("Из таблицы <ClickButtons> получено {0} объектов", buttons.Count);
            return buttons;
        }

        /// <summary>
        /// Удаляет клики на кнопках
        /// </summary>
        /// <param name="to">До даты</param>
        public void RemoveClickButton(DateTime to)
        {
            // The comparison is as text, so it depends on Date having been written in the
            // yyyy-MM-dd HH:mm:ss form used by ClickOnButton.
            long count = _databaseProvider.DeleteQuery(String.Format("DELETE FROM ClickButtons WHERE Date < '{0}'", to.ToString("yyyy-MM-dd HH:mm:ss")));
            if (count > 0)
                Logs.DataBase.Info("Из таблицы <ClickButtons> удалено {0} записей", count);
        }

    }
}
