using System.Collections.Generic;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Хранит данные о трафике сетевых соединений
    /// </summary>
    public interface IDataStorage<T, TK>
        where T : class
    {
        /// <summary>
        /// Подсчитывает число записей таблицы
        /// </summary>       
        int Count();

        /// <summary>
        /// Сохранить данные
        /// </summary>
        /// <param name="data">Данные</param>
        void Store(T data);

        /// <summary>
        /// Stores data under a caller-supplied key of type TK.
        /// </summary>
        void Store(T data, TK ident);

        /// <summary>
        /// Загрузить данные
        /// </summary>
        /// <returns>Перечисление данных</returns>
        IEnumerable<T> Load();

        /// <summary>
        /// Получить ключи
        /// </summary>
        /// <returns>Перечисление ключей</returns>
        IEnumerable<TK> LoadKeys();

        /// <summary>
        /// Заполнить данные по ключу
        /// </summary>
        /// <param name="ident">Ключ</param>
        T Load(TK ident);

        /// <summary>
        /// Удалить данные
        /// </summary>
        /// <param name="data">Удаляемы данные</param>
        void Remove(T data);

        /// <summary>
        /// Удалить данные по ключу
        /// </summary>
        /// <param name="ident">Ключ</param>
        void Remove(TK ident);


        /// <summary>
        /// Получить последнюю запись
        /// </summary>
        T GetLast();

        /// <summary>
        /// Очистка хранилища
        /// </summary>
        void RemoveAll();
    }
}
