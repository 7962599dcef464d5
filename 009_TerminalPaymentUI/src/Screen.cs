using System;
using Microsoft.Xna.Framework;
using Terminal.Entities;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Интерфейсный класс для экранов.
    /// </summary>
    [Serializable]
    public abstract class Screen
    {
        /// <summary>
        /// Метод обязательной инициализации.
        /// </summary>
        internal abstract bool Initialize(object parameter);

        /// <summary>
        /// Метод обязательного удаления данных с уходом на другой экран.
        /// </summary>
        internal abstract void Remove(InterfacePage nextPage);

        /// <summary>
        /// Метод обязательного обновления экрана.
        /// </summary>
        internal abstract void Update(GameTime gameTime);

        /// <summary>
        /// Метод обязательной прорисовки экрана.
        /// </summary>
        internal abstract void Draw(GameTime gameTime);

        /// <summary>
        /// The page identifier this screen was registered with.
        /// </summary>
        internal InterfacePage PageType { get; }

        /// <summary>
        /// Each derived screen passes its fixed page identifier here.
        /// </summary>
        public Screen(InterfacePage page)
        {
            PageType = page;
        }
    }
}
