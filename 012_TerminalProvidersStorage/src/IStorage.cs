using System.Collections.Generic;

namespace Terminal.Providers.Storage
{
    /// <summary>
    /// Storage for items such as screensaver slides, which are addressed by ulong ids.
    /// </summary>
    public interface IStorage<T>
    {
        IEnumerable<T> Load();

        /// <summary>
        /// Удалить данные из хранилища
        /// </summary>
        /// <param name="id">id слайда</param>
        void Remove(ulong id);

        /// <summary>
        /// Удалить данные из хранилища
        /// </summary>
        /// <param name="id">id слайда</param>
        /// <param name="state">статус слайда</param>
        void Remove(ulong id, int state);

        /// <summary>
        /// Сохранить данные
        /// </summary>
        /// <param name="item">Данные</param>
        void Store(T item);


    }
}
