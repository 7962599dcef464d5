/*
 * Draws a busy indicator at the centre of the window: three arcs turning at different speeds over
 * a rounded background, with optional text to their right. The static constructor creates one
 * shared instance. Show registers the calling thread and Close removes it, and the indicator hides
 * only when no thread is left. Each Show therefore needs a Close from the same thread, or
 * Close(true) to clear them all. Text given as a "~" key is translated, and translated again when
 * the language changes. Any change of text or font resizes and recentres the background.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNA.Themes;

namespace XNA.Controls
{
    /// <summary>
    /// Загрузчик, ожидалка
    /// </summary>
    public sealed class Preloader : Control
    {
        private float _arcStart1;
        private float _arcStart2;
        private float _arcStart3;
        /// <summary>
        /// Every arc spans 100 degrees.
        /// </summary>
        private readonly float _arcLength = MathHelper.ToRadians(100);

        private string _text;
        private string _key;
        private Vector2 _textPosition;
        private Vector2 _arcCenter;

        private Rectangle[] _backgroundSource;
        private Rectangle[] _backgroundDest;

        /// <summary>
        /// Threads that called Show and have not yet called Close. Only the keys matter.
        /// </summary>
        private readonly ConcurrentDictionary<Thread, byte> _threads = new ConcurrentDictionary<Thread, byte>();

        public Color BackgroundColor;

        public Color LogoMainColor, LogoSmileColor1, LogoSmileColor2;

        public Color TextColor;

        public override SpriteFont Font
        {
            get => base.Font;
            set
            {
                base.Font = value;
                // Text width depends on the font, so the layout is recomputed.
                UpdateBackgroundAndLogo();
            }
        }

        public static Preloader Instance { get; }

        static Preloader()
        {
            Instance = new Preloader();
        }

        private Preloader()
        {
            BackgroundColor = Theme.Instance.BgColorPanelDark;
            LogoMainColor = Theme.Instance.Logo;
            LogoSmileColor1 = Theme.Instance.Smile;
            LogoSmileColor2 = ControlHelper.GetInverse(LogoSmileColor1);
            TextColor = Theme.Instance.GetLabelColor(LabelPurpose.Information);
            // Rect must exist before Font is assigned below, because the Font setter reads Rect.Y
            // and Rect.Height.
            Rect = new Rectangle(GraphicInstance.Window.Width / 2 - 50, GraphicInstance.Window.Height / 2 - 50, 100, 100);
            // Source caps are 30 px of the atlas image and screen caps are 50 px. The ends scale
            // evenly while only the middle stretches with the text.
            _backgroundSource = SpliteRect3(LoaderTextureFont.GetRectangle("Ellipse"), 30);
            _backgroundDest = SpliteRect3(Rect, 50);
            _arcStart3 = _arcStart2 = _arcStart1 = 40;
            _arcCenter = new Vector2(GraphicInstance.Window.Width / 2, GraphicInstance.Window.Height / 2);
            _text = "";
            Font = Fonts.OpenSans18;
            _textPosition = _arcCenter;
            Visibled = false;
            // The single instance stays subscribed for the life of the program.
            ControlUtils.OnChangeLanguage += Control_OnChangeLanguage;
        }

        /// <summary>
        /// Splits a rectangle into a left cap, a stretchable middle and a right cap. Example: width
        /// 330 with cornerSize 50 gives parts 50, 230 and 50 wide.
        /// </summary>
        private Rectangle[] SpliteRect3(Rectangle rectSource, int cornerSize)
        {
            var rec = new Rectangle[3];
            rec[0] = new Rectangle(rectSource.X, rectSource.Y, cornerSize, rectSource.Height);
            rec[1] = new Rectangle(rectSource.X + cornerSize, rectSource.Y, rectSource.Width - cornerSize * 2, rectSource.Height);
            rec[2] = new Rectangle(rectSource.X + rectSource.Width - cornerSize, rectSource.Y, cornerSize, rectSource.Height);

            return rec;
        }

        public void Close(bool forced = false)
        {
            if (forced)
            {
                _threads.Clear();
                Visibled = false;
                return;
            }
            // Hides only if this thread was registered and was the last one left.
            if (_threads.TryRemove(Thread.CurrentThread, out _) && !_threads.Any())
                Visibled = false;
        }


        private void UpdateBackgroundAndLogo()
        {
            // Text width plus 30 px of padding. With no text it is 0, which keeps the 100 px
            // square.
            int textWidth = string.IsNullOrEmpty(_text) ? 0 : (int)Font.MeasureString(_text).X + 30;
            Rect = new Rectangle(GraphicInstance.Window.Width / 2 - (50 + textWidth / 2), Rect.Y, 100 + textWidth, Rect.Height);
            _backgroundDest = SpliteRect3(Rect, 50);
            // Example: a 1080-wide window and 170 px of text give textWidth 200. The background
            // then starts at x 390 and is 300 px wide, the arcs centre at 440, and the text starts
            // at 495.
            _arcCenter.X = (GraphicInstance.Window.Width - textWidth) / 2;
            if (!string.IsNullOrEmpty(_text))
                _textPosition = new Vector2(_arcCenter.X + 55, _arcCenter.Y - Font.MeasureString(_text).Y / 2);
        }

        public void Show()
        {
            _threads.TryAdd(Thread.CurrentThread, 0);
            _key = "";
            _text = "";
            UpdateBackgroundAndLogo();
            _arcStart3 = _arcStart2 = _arcStart1 = 40;
            Visibled = true;
        }

        /// <param name="key">ключ из словаря с языком, чтоб получить надпись. если этот параметр пустая строка, то не будет отображен текст</param>
        public void Show(string key)
        {
            _threads.TryAdd(Thread.CurrentThread, 0);
            _key = key;
            if (!string.IsNullOrEmpty(_key))
                _text = _key.StartsWith("~", StringComparison.Ordinal) ? ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, _key) : key;
            else
                _text = "";

            UpdateBackgroundAndLogo();
            _arcStart3 = _arcStart2 = _arcStart1 = 40;
            Visibled = true;
        }

        private void Control_OnChangeLanguage(string lang)
        {
            // Only "~" keys are translated again; literal text stays.
            if (!string.IsNullOrEmpty(_key) && _key.StartsWith("~", StringComparison.Ordinal))
            {
                _text = ControlUtils.GetTextForLangAndKey(lang, _key);
                UpdateBackgroundAndLogo();
            }
        }

        public override void Offset(int x, int y)
        {
            // Horizontal moves are dropped, keeping the background centred; only vertical offsets
            // apply.
            x = 0;
            Rect.Offset(x, y);
            _arcCenter += new Vector2(x, y);
            _textPosition += new Vector2(x, y);
            for (var i = 0; i < _backgroundDest.Length; i++)
                _backgroundDest[i].Offset(x, y);
        }



        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }

        public override bool ClickInControl()
        {
            // Always reports no click.
            return false;
        }

        public override void Draw()
        {
            if (!Visibled)
                return;
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled)
                return;
            for (byte i = 0; i < _backgroundSource.Length; i++)
                spriteBatch.Draw(LoaderTextureFont.Atlas, _backgroundDest[i], _backgroundSource[i], BackgroundColor);
            Primitives2D.DrawArc(spriteBatch, _arcCenter, 42, 90, MathHelper.ToRadians(_arcStart1), _arcLength, LogoSmileColor1, 5);
            Primitives2D.DrawArc(spriteBatch, _arcCenter, 35, 90, MathHelper.ToRadians(_arcStart2), _arcLength, LogoSmileColor2, 5);
            Primitives2D.DrawArc(spriteBatch, _arcCenter, 28, 90, MathHelper.ToRadians(_arcStart3), _arcLength, LogoSmileColor1, 5);
            if (!string.IsNullOrEmpty(_text))
                spriteBatch.DrawString(Font, _text, _textPosition, TextColor);

            // Angles drop by 4, 5 and 6 degrees per drawn frame, so the spin speed follows the
            // frame rate. Adding 360 keeps each angle within 0..360.
            _arcStart1 -= 4;
            _arcStart2 -= 5;
            _arcStart3 -= 6;
            if (_arcStart1 < 0)
                _arcStart1 += 360;
            if (_arcStart2 < 0)
                _arcStart2 += 360;
            if (_arcStart3 < 0)
                _arcStart3 += 360;
        }
    }
}
