/*
 * Button control that draws a seven-piece background from the texture atlas and, on top, either a
 * logo texture stretched over its bounds or wrapped text. The constructor takes the size from a
 * "(WxH)" tag in the image name, splits the bounds into background pieces and tries to load the
 * logo. If that fails, it shows the name as text and hands LoaderTextureFont a callback that tries
 * again. ClickInControl is polled with the shared InputManager mouse state. A press inside sinks
 * the button by 2 pixels, and a release inside raises the click event and runs the action on a
 * background thread. Offset and SetPosition move Rect, the background destinations and the text
 * position together.
 */
using System;
using System.Text;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Terminal.Service.Loging;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
namespace XNA.Controls
{
    /// <summary>
    /// Кнопка
    /// </summary>
    public class XButtonFlex : Control
    {
        /// <summary>
        /// _x and _y track the top-left corner and change with every Offset and SetPosition.
        /// _posTextY mirrors _posText.Y so that SetPosText keeps the current text height.
        /// </summary>
        private int _x, _y, _width, _height, _posTextY;
        /// <summary>
        /// Set while the left button is held after a press inside the button; it drives the 2-pixel
        /// sink.
        /// </summary>
        private bool _isPressed;
        /// <summary>
        /// Time of the last accepted click in milliseconds, compared against a 300 ms gap when
        /// HoldTimeBeforeNext is set.
        /// </summary>
        private double _lastPressed;
        private Action OnClickButton;
        /// <summary>
        /// Должна ли кнопка становится в фокус при навдении
        /// </summary>
        public bool InFocus, AllowFocus;
        ///<summary>
        /// Если true - не выполнять функцию пока не пройдет HoldTimeBeforeNext. Доп защита от многократного нажатия подряд
        /// </summary>
        public bool HoldTimeBeforeNext;


        private Vector2 _posText;
        /// <summary>
        /// _key holds the string given to SetText, where a "~" prefix marks a localization key;
        /// _text holds what is drawn.
        /// </summary>
        private string _text, _key;
        /// <summary>
        /// When set, the image is drawn instead of the text.
        /// </summary>
        private Texture2D _image;
        private Color _color;
        /// <summary>
        /// Цвет текста при фокусировании кнопки на ней
        /// </summary>
        public Color FocusedText;

        /// <summary>
        /// Atlas source pieces and matching screen destinations for the background. Draw and the
        /// offset methods use the first seven entries of each array.
        /// </summary>
        private Rectangle[] _rectsBgSources, _rectsImageDest;

        public float Scale { get; set; }

        public bool Zooming { get; set; }

        /// <summary>
        /// Создание кнопки
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        /// <param name="image"> имя если файл, обычный текст если нет</param>
        /// <param name="text"></param>
        /// <param name="name"></param>
        /// <param name="action"></param>
        public XButtonFlex(int x, int y, string image, string text, string name, Action action)
        {
            Font = Fonts.OpenSans12;
            _x = x;
            _y = y;

            // The size comes from "(WxH)" in the image name; a name without it (plain text or
            // null) takes a single 192 x 128 tile.
            var parts = (image != null && image.Contains('(') ? image : "(192x128)").Split(new char[] { '(' })[1].Split(new char[] { ')' })[0].Split(new char[] { 'x' });
            // Each full 192 pixels of width beyond the first loses 14, and widths under 192 gain
            // 14. For example, 384 gives 384 - 14 = 370, and 100 gives 100 + 14 = 114.
            _width = Convert.ToInt32(parts[0]);
            _width -= (_width/192 - 1) * 14;

            _height = Convert.ToInt32(parts[1]);
            // Height works the same way with 128 and 15: 256 gives 241, and the default 128 stays
            // 128.
            _height -= (_height/128 - 1) * 15;
            Rect = new Rectangle(_x, _y, _width, _height);
            // The source comes from the atlas region "BackgroundLogoRect" and the destination from
            // Rect, and both are split with the same value 20.
            _rectsBgSources = ControlHelper.SpliteRect313Source(LoaderTextureFont.GetRectangle("BackgroundLogoRect"), 20);
            _rectsImageDest = ControlHelper.SpliteRect313Destination(Rect, 20);
            if (!string.IsNullOrEmpty(image))
            {
                // If the logo is not available yet, a callback that retries TryLoadImage goes to
                // LoaderTextureFont. Until then the button shows the name as text.
                if (!TryLoadImage(image))
                {
                    LoaderTextureFont.AddDelegateForLoadingLogo(image, () => { TryLoadImage(image); });
                }
            }
            _color = Color.Black;
            Name = name;
            OnClickButton = action;
            Enabled = true;
            FocusedText = Color.White;
            // Starts the click timer at construction time, so with HoldTimeBeforeNext set, a click
            // within 300 ms of construction runs nothing.
            _lastPressed = DateTime.Now.Subtract(new DateTime(2010, 1,1)).TotalMilliseconds;
            Scale = 1f;
            // Keeps translated text current by calling Control_OnChangeLanguage when the language
            // changes.
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.Control_OnChangeLanguage(lang));
        }

        private bool TryLoadImage(string image)
        {
            try
            {
                // Returns true when LoaderTextureFont supplies the texture. Any exception switches
                // the button to a text fallback and returns false.
                _image = LoaderTextureFont.GetTexture(image);
                return true;
            }
            catch (Exception)
            {
                // The fallback is the wrapped name in bold brown. SetPosText_Y1 runs last, so the
                // text top ends up 25 pixels below the button top whatever height ConstructText
                // chose.
                SetText(ConstructText(image));
                PropertyText(Align.Center, Fonts.OpenSansBold12, Color.Brown);
                SetPosText_Y1(25);
            }
            return false;
        }

        private string ConstructText(string text)
        {
            StringBuilder ss = new StringBuilder(50);
            if (string.IsNullOrEmpty(text))
                return "unknown";
            // Spaces and dots both split words, so "Coffee.Shop" is shown as "Coffee Shop " with a
            // trailing space.
            string[] words = text.Split(new char[]{' ', '.'});
            ss.Append(words[0]);
            ss.Append(' ');
            byte count = 1;
            for (int i = 1; i < words.Length; i++)
            {
                // Greedy wrap: if the text so far plus the next word is wider than 130 pixels in
                // OpenSans12, a line break goes in before the word.
                if(Fonts.OpenSans12.MeasureString(ss?.ToString() + words[i]).X > 130f)
                {
                    ss.Append('\n');
                    count++;
                    // Each new line moves the text start up. With two lines, (165 - 40) / 2 = 62,
                    // so the text starts 62 pixels below the top.
                    _posTextY = (165 - 20 * count)/2 + _y;
                    _posText.Y = _posTextY;
                }
                ss.Append(words[i]);
                ss.Append(' ');
            }
            return ss.ToString();
        }

        /// <summary>
        /// Загружает текст когда изменяется локализация
        /// </summary>
        /// <param name="lang"></param>
        private void Control_OnChangeLanguage(string lang)
        {
            // Only "~" keys are translated again; plain text stays as set and is only
            // repositioned.
            if (!string.IsNullOrEmpty(_key))
            {
                if (_key.StartsWith("~"))
                    _text = ControlUtils.GetTextForLangAndKey(lang, _key);
                if (_text != null)
                    SetPosText();
            }
        }

        /// <summary>
        /// Задает кординаты текста
        /// </summary>
        /// <param name="y"></param>
        public void SetPosText_Y1(int y)
        {
            // y is relative to the button top. The absolute value is copied to _posTextY so that
            // later SetPosText calls keep it.
            _posText.Y = y + _y;
            _posTextY = (int) _posText.Y;
        }

        /// <summary>
        /// Устанавливает текст
        /// </summary>
        /// <param name="key"></param>
        public void SetText(string key)
        {
            _key = key;
            // A "~" key is translated into the global language, and any other string is shown as
            // is. key must not be null.
            if (_key.StartsWith("~"))
                _text = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, key);
            else _text = key;
            SetPosText();
        }

        /// <summary>
        /// Задает позицию на кнопке, шрифт, цвет текста
        /// </summary>
        /// <param name="align"></param>
        /// <param name="font"></param>
        /// <param name="color"></param>
        public void PropertyText(Align align, SpriteFont font, Color color)
        {
            // Font and colour are stored, then the text is placed again 15 pixels from the left
            // edge.
            Font = font;
            _color = color;
            SetPosText();
        }

        /// <summary>
        /// Отрисовка кнопки
        /// </summary>
        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Отрисовка кнопки
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            // Background pieces are drawn first so the logo or text lies on top. The logo fills
            // Rect, and while it is set no text is drawn.
            for (byte i = 0; i < 7; i++)
            {
                spriteBatch.Draw(LoaderTextureFont.Atlas, _rectsImageDest[i], _rectsBgSources[i], Color.White);
            }
            if (_image != null)
            {
                spriteBatch.Draw(_image, Rect, Color.White);
            }
            else if (!string.IsNullOrEmpty(_text))
            {
                spriteBatch.DrawString(Font, _text, _posText, _color);
            }
        }
        /// <summary>
        /// Расчет нажатия
        /// </summary>
        /// <returns></returns>
        public override bool ClickInControl()
        {
            // A disabled button ignores the mouse and reports not pressed.
            if (!Enabled) return false;
            //Проверяем только левую кнопку
            if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
            {
                //Если она уже была нажата - пропускаем 
                if (_isPressed) return false;
                //Если мышка в области кнопки, то делаем кнопку нажатой
                if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                {
                    // A press that begins outside and slides in while held also sinks the button
                    // here, because each frame checks the position again.
                    if (!_isPressed)
                    {
                        _isPressed = true;
                        Offset(0, 2);//Смещаем кнопку вниз (так как кнопка нажата)
                    }
                }
            }
            else
            {
                if (_isPressed)
                {
                    // The button is raised before the hit test below, so the release is checked
                    // against its resting bounds.
                    _isPressed = false;
                    Offset(0, -2);//Смещаем кнопку вверх (так как кнопка уже не является нажатой
                    //Проверяем есть ли мышка в области кнопки
                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        if (AllowFocus) InFocus = true;
                        // The click event goes out on every release inside, even when the hold
                        // time then blocks the action.
                        SendClickEvent(Name);
                        //Проверяем, разрешена ли низкая переодитность нажатий
                        if (HoldTimeBeforeNext && _lastPressed > 0)
                        {
                            var time = DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalMilliseconds;
                            // For example, a release 200 ms after the last accepted click runs
                            // nothing and leaves _lastPressed unchanged. A release at 350 ms runs
                            // the action and resets the timer.
                            if (Math.Abs(time - _lastPressed) > 300)
                            {
                                Click();
                                _lastPressed = time;
                            }
                        }
                        else
                        {
                            Click();
                            _lastPressed = (int) DateTime.Now.TimeOfDay.TotalMilliseconds;
                        }
                    }
                }
                else _isPressed = false;
            }
            // After a release this is always false, so true only means the button is being held
            // after a press inside.
            return _isPressed;
        }

        private void Click()
        {
            if (OnClickButton != null)
            {
                // The action runs on a new background thread named from the calling thread and
                // Name, and its exceptions are logged there. The action must not assume it runs on
                // the thread that polls ClickInControl.
                new Thread(() =>
                {
                    try
                    {
                        OnClickButton();
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                }) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_79" + Name }.Start();
            }
        }

        /// <summary>
        /// Смещение кнопки на плоскости 
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public override void Offset(int x, int y)
        {
            _x += x;
            _y += y;
            // Rect, the background pieces and the text move by the same amount so they stay
            // aligned; the 2-pixel press sink relies on this.
            Rect = new Rectangle(Rect.X + x, Rect.Y + y, Rect.Width, Rect.Height);

            for (byte i = 0; i < 7; i++)
            {
                _rectsImageDest[i] = new Rectangle(_rectsImageDest[i].X + x, _rectsImageDest[i].Y + y, _rectsImageDest[i].Width, _rectsImageDest[i].Height);
            }

            _posText.X += x;
            _posText.Y += y;
            _posTextY = (int) _posText.Y;
        }

        /// <summary>
        /// Смещение кнопки на плоскости 
        /// </summary>
        /// <param name="y"></param>
        public Vector2 Offset(int y)
        {
            // Vertical-only move that returns the new top-left as (_x, _y).
            _y += y;
            Rect = new Rectangle(Rect.X, Rect.Y + y, Rect.Width, Rect.Height);
            for (byte i = 0; i < 7; i++)
            {
                _rectsImageDest[i] = new Rectangle(_rectsImageDest[i].X, _rectsImageDest[i].Y + y, _rectsImageDest[i].Width, _rectsImageDest[i].Height);
            }
            _posText.Y += y;
            _posTextY = (int) _posText.Y;
            return new Vector2(_x, _y);
        }
        /// <summary>
        /// Устанавливает заданную позицию кнопки
        /// </summary>
        /// <param name="x"></param>
        /// <param name="y"></param>
        public override void SetPosition(int x, int y)
        {
            // Deltas come from the old _x and _y, which are updated last. For example, moving from
            // (10, 20) to (30, 25) shifts everything by (20, 5).
            _posText.X += x - _x;
            _posText.Y += y - _y;
            _posTextY = (int)_posText.Y;
            Rect = new Rectangle(x, y, Rect.Width, Rect.Height);

            int deltaX = x - _x;
            int deltaY = y - _y;

            for (byte i = 0; i < 7; i++)
            {
                _rectsImageDest[i] = new Rectangle(_rectsImageDest[i].X + deltaX, _rectsImageDest[i].Y + deltaY, 
                    _rectsImageDest[i].Width, _rectsImageDest[i].Height);
            }

            _x = x;
            _y = y;
        }
        /// <summary>
        /// Устанавливает позицию текста
        /// </summary>
        private void SetPosText()
        {
            // Text x is always 15 pixels right of the button's left edge; y comes from _posTextY.
            _posText = new Vector2(15 + _x, _posTextY);
        }

        public static Vector2[] CalcParts(int x, int y)
        {
            // Returns three points offset from (x, y) by (0, 0), (128, 0) and (128, 64). For
            // example, (10, 10) gives (10, 10), (138, 10) and (138, 74).
            Vector2[] parts = new Vector2[3];
            parts[0] = new Vector2(x, y);
            parts[1] = new Vector2(x+128, y);
            parts[2] = new Vector2(x+128, y+64);
            return parts;
        }

    }
}
