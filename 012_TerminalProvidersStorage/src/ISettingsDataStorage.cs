namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Stores and loads whole objects, which are chosen by their type rather than by a key.
    /// </summary>
    public interface ISettingsDataStorage
    {
        /// <summary>
        /// Сохранить объект
        /// </summary>
        /// <typeparam name="T">Тип объекта</typeparam>
        /// <param name="data">Объект, который необходимо сохранить</param>
        void Store<T>(T data);

        /// <summary>
        /// Загрузить объект
        /// </summary>
        /// <typeparam name="T">Тип объекта</typeparam>
        T Load<T>();

        /// <summary>
        /// Удаление записи
        /// </summary>
        /// <param name="key">Ключ записи в таблице БД</param>
        void Remove(string key);

        /// <summary>
        /// Очистить таблицу
        /// </summary>
        void RemoveAll();
    }
}
