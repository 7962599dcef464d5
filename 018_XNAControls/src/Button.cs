/*
 * Implements a clickable button drawn as one atlas region, with optional text and child controls,
 * that responds to left-mouse press and release. ClickInControl is polled on input. A press inside
 * the bounds marks the button pressed and shifts it and its content down 2 pixels. The matching
 * release shifts it back and, if the pointer is still inside, raises the click. SetPosText
 * re-places the text whenever the text, font or alignment changes, and the language subscription
 * re-translates the text from its stored key. Click runs the async handlers on a new background
 * thread and the sync handlers on the caller's thread.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;


namespace XNA.Controls
{
    public class Button : Control
    {
        /// <summary>
        /// Absolute screen position of the text; Offset moves it together with Rect, and SetPosText
        /// recomputes it.
        /// </summary>
        private Vector2 _posText;
        private string _text;
        /// <summary>
        /// Localization key of the current text; when set, a language change replaces _text with
        /// the translation for this key.
        /// </summary>
        private string _key;
        /// <summary>
        /// Atlas region drawn stretched over Rect.
        /// </summary>
        private Rectangle _rectSource;
        private bool _isPressed;
        /// <summary>
        /// When true, SetPosText centers the text vertically; SetPosTextY clears it so a fixed Y is
        /// kept.
        /// </summary>
        private bool _autoPosY;
        /// <summary>
        /// Milliseconds since a fixed epoch of the last accepted click, compared against the 300 ms
        /// HoldTimeBeforeNext gap.
        /// </summary>
        private double _lastPressed;
        private Align _align;
        public Color BackColor;
        public Color PressedColor;
        public Color TextColor;

        public Align Align
        {
            get { return _align; }
            set { _align = value; SetPosText(); }
        }

        public override SpriteFont Font
        {
            get { return _font; }
            set
            {
                _font = value;
                SetPosText();
            }
        }

        /// <summary>
        /// When true, a release inside the button reaches Click only if more than 300 ms have
        /// passed since the last accepted click.
        /// </summary>
        public bool HoldTimeBeforeNext { get; set; }

        public Color FocusedText { get; set; }

        /// <summary>
        /// Handlers run on a new background thread for each click; exceptions they throw are logged
        /// as warnings.
        /// </summary>
        public event Action<Control> OnClickAsync;

        /// <summary>
        /// Handlers run on the input thread, right after the async thread has been started.
        /// </summary>
        public event Action<Control> OnClickSync;
        

        private Button() { }

        public Button(int x, int y, int width, int height, string mainView)
            : this(x, y, width, height, LoaderTextureFont.GetRectangle(mainView))
        {

        }

        // Кнопка без своей картинки (рисуются её дочерние контролы)
        public Button(int x, int y, int width, int height) : this(x, y, width, height, "TransparentPixel") { }

        /// <summary>
        /// A width or height of 0 takes that size from the region, e.g. a 120x40 region with width
        /// 0 and height 30 gives a 120x30 button.
        /// </summary>
        public Button(int x, int y, int width, int height, Rectangle region)
        {
            int w = width == 0 ? region.Width : width;
            int h = height == 0 ? region.Height : height;
            Rect = new Rectangle(x, y, w, h);
            TextColor = Color.Black;
            BackColor = Color.WhiteSmoke;
            PressedColor = Color.WhiteSmoke;
            Enabled = true;
            FocusedText = Color.White;
            // Because the gap starts counting at construction, with HoldTimeBeforeNext set a
            // release within 300 ms of creation does not reach Click.
            _lastPressed = DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalMilliseconds;
            _isPressed = false;
            _autoPosY = true;
            _align = Align.Center;
            // The static event holds the button only weakly, so it does not keep it alive after
            // it leaves the screen.
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.Control_OnChangeLanguage(lang));
            _rectSource = region;
            _text = string.Empty;
        }


        public void SetMainView(string view)
        {
            SetMainView(LoaderTextureFont.GetRectangle(view));
        }

        /// <summary>
        /// Keeps the button on its old center: a 100x50 Rect switched to a 60x30 view moves by (20,
        /// 10) and becomes 60x30. The text position is not recomputed.
        /// </summary>
        public void SetMainView(Rectangle view)
        {
            Rect.Offset((Rect.Width - view.Width)/2, (Rect.Height - view.Height)/2);
            Rect.Width = view.Width;
            Rect.Height = view.Height;
            _rectSource = view;
        }


        private void Control_OnChangeLanguage(string lang)
        {
            // Text set without a key keeps its value, but it is re-placed either way.
            if (!string.IsNullOrEmpty(_key)) _text = ControlUtils.GetTextForLangAndKey(lang, _key);
            SetPosText();
        }

        /// <summary>
        /// y is relative to the button's top; the stored value is absolute, so later Offset calls
        /// carry it along.
        /// </summary>
        public void SetPosTextY(int y)
        {
            _autoPosY = false;
            _posText.Y = y + Rect.Y;
        }

        public void SetText(string key)
        {
            _key = key;
            _text = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, key);
            SetPosText();
        }

        public string GetText()
        {
            return _text;
        }

        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            // Children move by the same delta so they keep their place relative to the button.
            for (byte i = 0; i < Controls.Count; i++) Controls[i].Offset(x, y);
            _posText.X += x;
            _posText.Y += y;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            spriteBatch.Draw(LoaderTextureFont.Atlas, Rect, _rectSource, _isPressed ? PressedColor : BackColor);
            if (!string.IsNullOrEmpty(_text)) spriteBatch.DrawString(Font, _text, _posText, TextColor);
            base.Draw(spriteBatch);
            // A disabled button gets a half-transparent gray copy of its region drawn over the
            // text and children.
            if (!Enabled)
                spriteBatch.Draw(LoaderTextureFont.Atlas, Rect, _rectSource,
                    Color.FromNonPremultiplied(128, 128, 128, 128));
        }

        public override bool ClickInControl()
        {
            if (!Enabled || !Visibled) return false;
            // Acts only on the frame the left button changes state, so holding the button down
            // does nothing further.
            if (!InputManager.Instance.MouseState.LeftButtonStateWasChanged) return false;
            var result = false;
            if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
            {
                // A press reported while already pressed counts as handled; a fresh press inside
                // the bounds returns false on that frame.
                if (_isPressed) return true;
                if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                {
                    if (!_isPressed)
                    {
                        _isPressed = true;
                        Offset(0, 2);
                    }
                }
            }
            else
            {
                // A release is handled wherever the pointer is, so the 2-pixel shift is always
                // undone; only a release inside the bounds counts as a click.
                if (_isPressed)
                {
                    Offset(0, -2);
                    _isPressed = false;
                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        // The click event goes out before the HoldTimeBeforeNext check, so it
                        // fires even when Click is skipped.
                        SendClickEvent(Name);
                        if (HoldTimeBeforeNext)
                        {
                            var tmpTime = DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalMilliseconds;
                            if (Math.Abs(tmpTime - _lastPressed) > 300)
                            {
                                Click();
                                _lastPressed = tmpTime;
                                result = true;
                            }
                        }
                        else
                        {
                            Click();
                            result = true;
                        }
                    }
                }
            }
            // True only when Click ran on this release.
            return result;
        }

        private void Click()
        {
            new Thread(() =>
            {
                try
                {
                    OnClickAsync?.Invoke(this);
                }
                catch (Exception ex)
                {
                    Terminal.Service.Loging.Logs.AppError.Warning(ex.ToString());
                }
            })
            {
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_67 " + Name
            }.Start();
            OnClickSync?.Invoke(this);
        }

        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }

        private void SetPosText()
        {
            // Uses the manual Y if one is set, otherwise centers vertically, e.g. Rect.Height 50
            // and text height 20 put the text 15 pixels below Rect.Y.
            var useY = !_autoPosY ? (int)_posText.Y : ((int)(Rect.Height - Font.MeasureString(_text).Y) / 2 + Rect.Y);
            // Empty text leaves _posText as it was.
            if (!string.IsNullOrEmpty(_text))
            {
                switch (_align)
                {
                    case Align.Left:
                        // Left padding is a seventh of the width, e.g. 21 pixels for a 147-wide
                        // button; Right keeps the same padding from the right edge.
                        _posText = new Vector2(Rect.Width / 7 + Rect.X, useY);
                        break;
                    case Align.Right:
                        var len = Font.MeasureString(_text).Length();
                        _posText = new Vector2(Rect.Width - len + Rect.X - Rect.Width / 7, useY);
                        break;
                    case Align.Center:
                        var len2 = Font.MeasureString(_text).X;
                        _posText = new Vector2((Rect.Width - len2) / 2 + Rect.X, useY);
                        break;
                }
            }
        }

        public override Control Clone()
        {
            // Shallow copy: Rect and the text position are copied as values, and the clone starts
            // with the same click handlers and the same reference-type fields as the original.
            return MemberwiseClone() as Button;
        }
    }
}
