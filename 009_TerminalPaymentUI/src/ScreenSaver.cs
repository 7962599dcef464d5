/*
 * Runs a full-screen slideshow as a singleton screen. The constructor loads the slide images
 * listed in storage and an optional background image; if no slide loads, Initialize refuses to
 * enter the screen. Draw both renders and advances the show: the current slide drifts and bounces,
 * and once the slide duration passes, a background task moves to the next slide and stores a show
 * record for the slide just shown, unless its file name starts with the fc_slide prefix. After as
 * many shows as there are slides, with a rest time configured, it returns to the menu and asks
 * ScreenSaverAPI to wait. A left mouse press leaves to the menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Класс логика работы скринсейвера
    /// </summary>
    internal class ScreenSaver : Screen
    {
        /// <summary>
        /// Holds a slide's Id (written into show records), its file name (last path segment, tested
        /// for the prefix) and its texture.
        /// </summary>
        private class TextureComplex
        {
            internal uint Id { get; set; }

            internal string Name { get; set; }

            internal Texture2D Texture { get; set; }

            internal TextureComplex(uint id, string name, Texture2D texture)
            {
                Id = id;
                Name = name;
                Texture = texture;
            }
        }

        #region ОБЩИЕ

        /// <summary>
        /// Null when storage returns no slides; empty when every slide failed to load. Initialize
        /// handles both.
        /// </summary>
        private readonly List<TextureComplex> _textures;

        private TextureComplex _currentTexture;

        /// <summary>
        /// Drawn at the origin behind the slide, only when ssbg.png exists and loads.
        /// </summary>
        private readonly Texture2D _backGround;

        /// <summary>
        /// Позиция слайда
        /// </summary>
        private Vector2 _position;

        /// <summary>
        /// Start of the current show record; reset at each slide change and at Initialize.
        /// </summary>
        private DateTime _startShow;

        /// <summary>
        /// Время начала отображения последнего слайда (в миллисекундах)
        /// </summary>
        private uint _timeStartLastSlide;

        /// <summary>
        /// Index of the next slide to take; NextSlide post-increments it and wraps it to 0.
        /// </summary>
        private int _currentTextureIndex;

        /// <summary>
        /// Кол-во отображений, при переходую на заставку
        /// </summary>
        private int _showsCount;

        /// <summary>
        /// Продолжительность отображения слайда, в миллисекундах
        /// </summary>
        private readonly int _slideDuration;

        /// <summary>
        /// Отдых между слайдами, в минутах
        /// </summary>
        private readonly int _screenSaverTimeRest;

        /// <summary>
        /// Drift per frame in pixels; the sign flips at the bounds checked in Draw.
        /// </summary>
        private float _dx, _dy;

        #endregion

        /// <summary>
        /// Единственно допустимый объект данного класса
        /// </summary>
        internal static ScreenSaver Instance { get; }

        /// <summary>
        /// A construction failure is logged as Fatal and leaves Instance null.
        /// </summary>
        static ScreenSaver()
        {
            try
            {
                Instance = new ScreenSaver();
            }
            catch (Exception exc)
            {
                Logs.AppError.Fatal(exc.ToString());
            }
        }

        /// <summary>
        /// Конструктор
        /// </summary>
        private ScreenSaver()
            : base(InterfacePage.ScreenSaver)
        {
            List<Entities.ScreenSaverSlide> alScreenSaverSlides = TotalStorage.Instance.ScreenSaverData.GetSlides();
            if (alScreenSaverSlides.Count > 0)
            {
                _textures = new List<TextureComplex>(10);
                // Each slide loads on its own. A failed one is logged and skipped, so the list can
                // be shorter than the storage list while each Id stays with its own texture.
                for (ushort i = 0; i < alScreenSaverSlides.Count; i++)
                {
                    try
                    {
                        _textures.Add(new TextureComplex(alScreenSaverSlides[i].Id, alScreenSaverSlides[i].Image.Split(Path.DirectorySeparatorChar).Last(), LoaderTextureFont.LoadImage(alScreenSaverSlides[i].Image)));
                    }
                    catch (Exception exc)
                    {
                        Logs.AppError.Warning(exc.ToString());
                    }
                }
                if (_textures.Count > 0)
                {
                    if (File.Exists(ApplicationConfig.Instance.WorkDir + "/ssbg.png"))
                    {
                        try
                        {
                            _backGround = LoaderTextureFont.LoadImage(ApplicationConfig.Instance.WorkDir + "/ssbg.png");
                        }
                        catch (Exception exc)
                        {
                            Logs.AppError.Warning(exc.ToString());
                        }
                    }

                    // Reached only when at least one slide loaded.
                    ScreenSaverAPI.Instance.RestartScreenSaver();
                    _position = Vector2.Zero;
                    _currentTextureIndex = 0;
                    // The config value is in seconds; 10 becomes 10000 ms.
                    _slideDuration = ApplicationConfig.Instance.OtherSettings.SsSlideDuration * 1000;
                    _screenSaverTimeRest = ApplicationConfig.Instance.OtherSettings.SsTimeRest;
                    // Drift starts down and to the right at half a pixel per frame.
                    _dx = _dy = 0.5f;
                }
            }
        }

        /// <summary>
        /// Инициализация экрана
        /// </summary>
        /// <param name="parameter">Опциональный параметр</param>
        internal override bool Initialize(object parameter)
        {
            // With no loaded slides the screen cannot be entered.
            if (_textures == null || _textures.Count == 0) return false;

            Logs.Main.Debug("Старт сринсейвера");
            // The count restarts on each entry, so the rest check in Draw counts shows from this
            // entry on.
            _showsCount = 0;
            _startShow = DateTime.Now;
            // Resumes after the last slide shown in the previous session, wrapping to the first.
            if (_currentTextureIndex == _textures.Count)
                _currentTextureIndex = 0;
            if (_textures.Count == 0)
                return false;
            // NextSlide also resets the slide start time, so the first slide gets its full
            // duration.
            NextSlide();
            return true;
        }

        /// <summary>
        /// Зацикленая операция для обработки действий пользователя
        /// </summary>
        /// <param name="gameTime"></param>
        internal override void Update(GameTime gameTime)
        {
            // Leaving writes a record for the slide on screen, from _startShow to now, on a
            // background task.
            if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.Menu);
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_137");
                        if (!_currentTexture.Name.StartsWith(@"fc_slide"))
                            if (!TotalStorage.Instance.ScreenSaverData.Add(new AdvertisingShowsSchedule(_startShow.ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), _currentTexture.Id)))
                                Logs.DataBase.Error("Не вставилась запись по рекламе");
                    }
                    catch (Exception exc)
                    {
                        Logs.AppError.Warning(exc.ToString());
                    }
                });
            }
        }

        /// <summary>
        /// Перерисовка страницы
        /// </summary>
        /// <param name="gameTime"></param>
        internal override void Draw(GameTime gameTime)
        {
            // Drawn first so the slide covers it.
            if (_backGround != null)
                GraphicInstance.SpriteBatch.Draw(_backGround, Vector2.Zero, Color.White);
            GraphicInstance.SpriteBatch.Draw(_currentTexture.Texture, _position, Color.White);

            // Draw also drives slide changes; the start time is reset here before the task is
            // started, so only one task runs for one change.
            if (GraphicInstance.TotalMilliseconds - _timeStartLastSlide > _slideDuration)
            {
                _timeStartLastSlide = GraphicInstance.TotalMilliseconds;
                string threadName = Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_138");
                        // With three slides, Initialize counts show 1 and the next two changes
                        // count shows 2 and 3; when the third slide's time runs out, the count
                        // equals 3 and the screen goes to the menu. NextSlide still advances
                        // afterwards.
                        if (_showsCount == _textures.Count && _screenSaverTimeRest > 0)
                        {
                            InterfaceSettings.SetCurentPage(InterfacePage.Menu);
                            ScreenSaverAPI.Instance.WaitRest();
                        }
                        DateTime tempStartShow = _startShow;
                        TextureComplex shownTexture = _currentTexture;
                        NextSlide();
                        _startShow = DateTime.Now;
                        // The check and the Id come from the slide saved before NextSlide, the one
                        // that was just shown.
                        if (!shownTexture.Name.StartsWith(@"fc_slide"))
                            if (!TotalStorage.Instance.ScreenSaverData.Add(new AdvertisingShowsSchedule(tempStartShow.ToString("yyyy-MM-dd HH:mm:ss"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), shownTexture.Id)))
                                Logs.DataBase.Error("Не вставилась запись по рекламе");
                    }
                    catch (Exception exc)
                    {
                        Logs.AppError.Warning(exc.ToString());
                    }
                });
            }
            // The drift keeps x about 0 to 280 and y about 0 to 224: once x passes 280, dx becomes
            // -0.5 and the slide moves back.
            _position.X += _dx;
            _position.Y += _dy;
            if ((_position.X > 280) || (_position.X < 0))
                _dx *= -1;
            if ((_position.Y > 224) || (_position.Y < 0))
                _dy *= -1;
        }

        /// <summary>
        /// Метод, срабатывает при закрытии страницы
        /// </summary>
        /// <param name="nextPage">следующая страница интерфейса</param>
        internal override void Remove(InterfacePage nextPage)
        {
            Logs.Main.Debug("Остановка сринсейвера");
        }

        /// <summary>
        /// Wraps the index, restarts the slide timer, takes the slide, advances the index and
        /// counts one show.
        /// </summary>
        private void NextSlide()
        {
            if (!(_currentTextureIndex < _textures.Count))
                _currentTextureIndex = 0;

            _timeStartLastSlide = GraphicInstance.TotalMilliseconds;
            _currentTexture = _textures[_currentTextureIndex++];
            _showsCount++;
        }
    }
}
