/*
 * Implements a rounded-rectangle button drawn from seven atlas pieces stretched over seven
 * destination rectangles. It carries a primary and an optional secondary line of text, an optional
 * image and an optional drop shadow. The radius chooses the pieces in the constructor, and Resize
 * rebuilds the destinations. SetPosText lays the text out from scratch and AlignTextToImage then
 * nudges it around the image, so every change to text, font, alignment, image or size calls the
 * two in that order. ClickInControl turns left-button press and release into a pressed state and a
 * click. Click runs either the async handlers on a background thread or, when there are none, the
 * sync handlers.
 */
using System;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XNA.Themes;
using Terminal.Service.Loging;

namespace XNA.Controls
{
    public class ButtonZoomable : Control
    {
        public enum ImageAlign : byte
        {
            Left = 0,
            Right = 1
        }
        
        public Color UsualTextColor;
        public Color PressedTextColor;
        public Color UsualBackColor;
        public Color PressedBackColor;

        private Vector2 _posText;
        private Vector2 _posSecondaryText;
        private string _text;
        private string _key;
        private string _secondaryKey;
        private string _secondaryText;
        /// <summary>
        /// Atlas pieces of the rounded shape, chosen by radius; each is drawn over the destination
        /// with the same index.
        /// </summary>
        private Rectangle[] _rectSources;
        /// <summary>
        /// Absolute screen rectangles for the pieces, split from Rect by the radius enum's numeric
        /// value; Offset moves them and Resize rebuilds them.
        /// </summary>
        private Rectangle[] _rectDests;
        /// <summary>
        /// Three shadow strips below the button, built only for the radius-15 shape.
        /// </summary>
        private Rectangle[] _rectsShadow;
        private bool _isPressed;
        private bool _withShadow;
        /// <summary>
        /// Lowers both text lines by a ninth of a capital letter's height, except in centered
        /// alignment, which does not use the computed Y.
        /// </summary>
        private bool _capsLockStyle;
        private double _lastPressed;
        private Align _align;
        private Image _image;
        /// <summary>
        /// Null until SetImage; decides which side AlignTextToImage moves the text away from.
        /// </summary>
        private ImageAlign? _imageAlign;
        private Color _disabledColor;
        /// <summary>
        /// Switches disabled drawing from gray overlays to drawing the body in DisabledColor.
        /// </summary>
        private bool _disabledColorSet;
        private ButtonZoomableRadius _radius;

        public SpriteFont SecondaryFont { get; set; }

        public Color DisabledColor { get => _disabledColor; set { _disabledColor = value; _disabledColorSet = true; } }

        public bool WithShadow
        {
            get => _withShadow;
            set
            {
                // The strip is 8 pixels wider than the button on each side, starts 14 pixels above
                // its bottom edge and is 35 tall, e.g. a 200x60 button at (100, 50) gets a 216x35
                // strip at (92, 96). It is taken from the current Rect, so Resize rebuilds it and
                // Offset moves it.
                if (value)
                {
                    if (_radius == ButtonZoomableRadius.RoundedRect15)
                    {
                        _rectsShadow = ControlHelper.SpliteRect3x1(
                            new Rectangle(Rect.X - 8, Rect.Y + Rect.Height - 14, Rect.Width + 16, 35), 20);
                        _withShadow = true;
                    }
                    else
                    {
                        Logs.AppError.Warning($"Нельзя применить тень к панели с радиусом скругления отличным от 15");
                        _withShadow = false;
                    }
                }
                else _withShadow = false;
            }
        }

        public bool CapsLockStyle
        {
            set
            {
                // Re-lays the text only on a real change.
                if (_capsLockStyle != value)
                {
                    _capsLockStyle = value;
                    SetPosText();
                    AlignTextToImage();
                }
            }
        }

        public bool HoldTimeBeforeNext { get; set; }

        public bool DisableAfterClick { get; set; }

        /// <summary>
        /// When set, text is drawn after the children instead of under the image and children.
        /// </summary>
        public bool TextOnTopAll;

        /// <summary>
        /// When set, translated primary text wider than Rect.Width - 40 is shortened to fit that
        /// width.
        /// </summary>
        public bool ReduceTextIfOver;

        public Color FocusedText { get; set; }

        public float ShadowDensity;

        /// <summary>
        /// Clone sets and fills the clone's destination array through this property.
        /// </summary>
        protected Rectangle[] Destinations
        {
            get { return _rectDests; }
            set { _rectDests = value; }
        }

        public event Action<Control> OnClickAsync;

        public event Action<Control> OnClickSync;

        /// <summary>
        /// The default colors come from the theme's message-box buttons. The radius both picks the
        /// atlas pieces and, as a number, sizes the corners of the destination split.
        /// </summary>
        public ButtonZoomable(int x, int y, int width, int height, ButtonZoomableRadius radius = ButtonZoomableRadius.RoundedRect15)
        {
            Rect = new Rectangle(x, y, width, height);
            _radius = radius;
            switch (radius)
            {
                case ButtonZoomableRadius.RoundedRect5:
                    _rectSources = LoaderTextureFont.RoundedRect313Radius5;
                    break;
                case ButtonZoomableRadius.RoundedRect10:
                    _rectSources = LoaderTextureFont.RoundedRect313Radius10;
                    break;
                case ButtonZoomableRadius.RoundedRect15:
                    _rectSources = LoaderTextureFont.RoundedRect313Radius15;
                    break;
                case ButtonZoomableRadius.RoundedRect20:
                    _rectSources = LoaderTextureFont.RoundedRect313Radius20;
                    break;
                case ButtonZoomableRadius.RoundedRect25:
                    _rectSources = LoaderTextureFont.RoundedRect313Radius25;
                    break;
                case ButtonZoomableRadius.RoundedRect30:
                    _rectSources = LoaderTextureFont.RoundedRect313Radius30;
                    break;
            }
            _rectDests = ControlHelper.SpliteRect313Destination(Rect, (int)radius);
            UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.MessageBox);
            PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.MessageBox);
            UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.MessageBox);
            PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.MessageBox);
            _isPressed = false;
            _align = Align.Center;
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.Control_OnChangeLanguage(lang));
            SecondaryFont = Fonts.OpenSans13;
            _text = "";
            _secondaryText = "";
            ShadowDensity = 0.5f;
        }

        /// <summary>
        /// Bare constructor for Clone: seven empty pieces, with no theme colors, fonts, texts or
        /// language subscription; the caller fills in the rest.
        /// </summary>
        protected ButtonZoomable(Rectangle rect)
        {
            Rect = rect;
            _rectSources = new Rectangle[7];
            _rectDests = new Rectangle[7];
        }

        private void Control_OnChangeLanguage(string lang)
        {
            // Counts how many keys were re-translated; with neither key set the method returns
            // without re-placing, so literal text keeps its position.
            byte count = 0;
            if (!string.IsNullOrEmpty(_key))
            {
                var tmp = ControlUtils.GetTextForLangAndKey(lang, _key);
                // Example: with Rect.Width 200, text wider than 160 pixels is passed to ReduceText
                // with a limit of 160.
                _text = ReduceTextIfOver && Font.MeasureString(tmp).X > Rect.Width - 40
                    ? ControlHelper.ReduceText(tmp, Font, Rect.Width - 40)
                    : tmp;
                count++;
            }
            if (!string.IsNullOrEmpty(_secondaryKey))
            {
                _secondaryText = ControlUtils.GetTextForLangAndKey(lang, _secondaryKey);
                count++;
            }
            if (count == 0) return;
            SetPosText();
            AlignTextToImage();
        }

        public void SetText(string key)
        {
            // Only strings starting with "~" are treated as keys and stored for re-translation;
            // any other string is shown as given.
            if (key.StartsWith("~", StringComparison.Ordinal))
            {
                _key = key;
                var cleared = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, _key);
                _text = (ReduceTextIfOver && Font.MeasureString(cleared).X > Rect.Width - 40
                    ? ControlHelper.ReduceText(cleared, Font, Rect.Width - 40)
                    : cleared);
            }
            else _text = key;
            SetPosText();
            AlignTextToImage();
        }

        /// <summary>
        /// Unlike SetText, every string given here is looked up as a key.
        /// </summary>
        public void SetSecondaryText(string key)
        {
            _secondaryKey = key;
            _secondaryText = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, _secondaryKey);
            SetPosText();
            AlignTextToImage();
        }

        public string GetText()
        {
            return _text;
        }

        public string GetSecondaryText()
        {
            return _secondaryText;
        }

        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            if (_withShadow)
            {
                for (byte i = 0; i < _rectsShadow.Length; i++)
                {
                    _rectsShadow[i].Offset(x, y);
                }
            }
            // The piece count is fixed at seven here, matching the arrays built by both
            // constructors.
            for (byte i = 0; i < 7; i++) _rectDests[i].Offset(x, y);
            for (byte i = 0; i < Controls.Count; i++) Controls[i].Offset(x, y);
            _posText.X += x;
            _posText.Y += y;
            _posSecondaryText.X += x;
            _posSecondaryText.Y += y;
            // The image moves with the button, since SetImage made its rect absolute.
            _image?.Offset(x, y);
        }

        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }

        public Align Align
        {
            get { return _align; }
            set { _align = value; SetPosText(); AlignTextToImage();}
        }
        
        public override SpriteFont Font
        {
            get { return _font; }
            set
            {
                _font = value;
                SetPosText();
                AlignTextToImage();
            }
        }

        /// <summary>
        /// After the base resize, the pieces and shadow are rebuilt from the new Rect, then the
        /// text is laid out again.
        /// </summary>
        public override void Resize(int deltaWidth, int deltaHeight)
        {
            base.Resize(deltaWidth, deltaHeight);
            _rectDests = ControlHelper.SpliteRect313Destination(Rect, (int) _radius);
            if (WithShadow)
                _rectsShadow = ControlHelper.SpliteRect3x1(new Rectangle(Rect.X - 8, Rect.Y + Rect.Height - 14, Rect.Width + 16, 35), 20);
            SetPosText();
            AlignTextToImage();
        }

        /// <summary>
        /// Shows substitution in place of the real text, shortened if it is wider than the button.
        /// Example: a substitution 260 pixels wide, Rect.Width 200 and a "0" 10 pixels wide give an
        /// overflow of 6 characters, so 9 characters are cut from the end and "..." is appended.
        /// </summary>
        public void HideData(string substitution)
        {
            var len = (int) Font.MeasureString(substitution).X;
            if (len <= Rect.Width)
            {
                // When the substitution fits, right alignment throws NotImplementedException.
                switch (_align)
                {
                    case Align.Center:
                        _posText.X = (Rect.Width - len)/2;
                        break;
                    case Align.Left:
                        _posText.Y = 30;
                        break;
                    default:
                        throw new System.NotImplementedException("Не реализовано выравнивание текста по правому краю");
                }
            }
            else
            {
                var charW = (int) Font.MeasureString("0").X;
                int more = len - Rect.Width;
                var countChars = more/charW;
                substitution = substitution.Substring(0, substitution.Length - countChars - 3) + "...";
            }
            // A substitution starting with "~" is treated as a key by SetText.
            SetText(substitution);
        }

        public void SetImage(Image image, ImageAlign align)
        {
            _image = image;
            // Text is placed after the image is moved; AlignTextToImage reads the image rect
            // after its offset.
            _imageAlign = align;
            // The image rect comes in relative to the button. Left adds the button's origin; Right
            // mirrors the left margin to the right edge, e.g. button X 100 width 200 and image X
            // 10 width 30 give an X offset of 250, so the image spans 260 to 290, 10 pixels inside
            // the right edge.
            switch (align)
            {
                case ImageAlign.Left:
                    _image.Offset(Rect.X, Rect.Y);
                    break;
                case ImageAlign.Right:
                    _image.Offset(Rect.X + (Rect.Width - _image.Rect.X*2 - _image.Rect.Width), Rect.Y);
                    break;
            }
            SetPosText();
            AlignTextToImage();
        }

        /// <summary>
        /// Adjusts the positions SetPosText just produced by adding or subtracting, so each call
        /// must follow a fresh SetPosText; two calls in a row would shift the text twice.
        /// Combinations not listed, such as a left image with right-aligned text, leave the text as
        /// placed.
        /// </summary>
        private void AlignTextToImage()
        {
            if (_image == null) return;
            if (_imageAlign == ImageAlign.Left)
            {
                switch (_align)
                {
                    case Align.Left:
                        // Left-aligned text beside a left image starts after the image plus the
                        // width of two spaces in Font; both lines share that X.
                        _posSecondaryText.X = _posText.X = _image.Rect.X + _image.Rect.Width + Font.MeasureString("  ").X;
                        break;
                    case Align.Center:
                        // Centered text moves away from the image by half the image's width.
                        _posText.X += _image.Rect.Width/2;
                        _posSecondaryText.X += _image.Rect.Width/2;
                        break;
                }
            }
            else if (_imageAlign == ImageAlign.Right)
            {
                switch (_align)
                {
                    case Align.Center:
                        _posText.X -= _image.Rect.Width/2;
                        _posSecondaryText.X -= _image.Rect.Width/2;
                        break;
                    case Align.Right:
                        _posText.X -= _image.Rect.Width;
                        _posSecondaryText.X -= _image.Rect.Width;
                        break;
                }
            }
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            // Body color: pressed color while pressed, otherwise DisabledColor when set and
            // disabled, otherwise the usual color.
            if (_isPressed)
            {
                for (byte i = 0; i < _rectSources.Length; i++)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDests[i], _rectSources[i], PressedBackColor);
                if (!TextOnTopAll) DrawText(spriteBatch, PressedTextColor);
                _image?.Draw(spriteBatch);
            }
            else
            {
                if (_disabledColorSet && !Enabled)
                {
                    for (byte i = 0; i < _rectSources.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDests[i], _rectSources[i], _disabledColor);
                }
                else
                {
                    for (byte i = 0; i < _rectSources.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDests[i], _rectSources[i], UsualBackColor);
                }
                
                if (!TextOnTopAll) DrawText(spriteBatch, UsualTextColor);
                _image?.Draw(spriteBatch);
            }
            // The shadow goes through the shared GraphicInstance batch rather than the spriteBatch
            // argument, after the body and before the children.
            if (_withShadow)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsShadow[0], LoaderTextureFont.Shadow[0], Color.White * ShadowDensity);
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsShadow[1], LoaderTextureFont.Shadow[1], Color.White * ShadowDensity);
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsShadow[2], LoaderTextureFont.Shadow[2], Color.White * ShadowDensity);
            }
            base.Draw(spriteBatch);
            if (TextOnTopAll) DrawText(spriteBatch, _isPressed ? PressedTextColor : UsualTextColor);
            // Without DisabledColor, a disabled button gets two gray overlays, alpha 100 and then
            // 150, over the body, text and children, because both conditions are the same.
            if (!Enabled && !_disabledColorSet)
            {
                for (byte i = 0; i < _rectSources.Length; i++)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDests[i], _rectSources[i], Color.FromNonPremultiplied(50, 50, 50, 100));
            }
            if (!_disabledColorSet && !Enabled)
            {
                for (byte i = 0; i < _rectSources.Length; i++)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDests[i], _rectSources[i], Color.FromNonPremultiplied(50, 50, 50, 150));
            }
        }

        public override bool ClickInControl()
        {
            // Same press and release cycle as Button, but this returns true on a press inside the
            // bounds and on every release inside them, even when HoldTimeBeforeNext skips Click.
            if (!Enabled || !Visibled) return false;
            if (!InputManager.Instance.MouseState.LeftButtonStateWasChanged) return false;
            var result = false;
            if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
            {
                if (_isPressed) return true;
                if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                {
                    result = true;
                    if (!_isPressed)
                    {
                        _isPressed = true;
                        Offset(0, 2);
                    }
                }
            }
            else
            {
                if (_isPressed)
                {
                    Offset(0, -2);
                    _isPressed = false;
                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        result = true;
                        SendClickEvent(Name);
                        if (HoldTimeBeforeNext)
                        {
                            var tmpTime = DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalMilliseconds;
                            if (Math.Abs(tmpTime - _lastPressed) > 300)
                            {
                                Click();
                                _lastPressed = tmpTime;
                            }
                        }
                        else Click();
                    }
                }
            }
            return result;
        }

        private void DrawText(SpriteBatch spriteBatch, Color color)
        {
            if (!string.IsNullOrEmpty(_text))
                spriteBatch.DrawString(Font, _text, _posText, color);
            if (!string.IsNullOrEmpty(_secondaryText))
                spriteBatch.DrawString(SecondaryFont, _secondaryText, _posSecondaryText, color);
        }

        private void Click()
        {
            // When any async handler is attached, only the async handlers run; sync handlers run
            // only when there are none.
            if (OnClickAsync != null)
            {
                new Thread(() =>
                {
                    try
                    {
                        OnClickAsync?.Invoke(this);
                    }
                    catch (System.Exception ex)
                    {
                        Terminal.Service.Loging.Logs.AppError.Warning(ex.ToString());
                    }
                })
                {
                    IsBackground = true,
                    Name = Thread.CurrentThread.Name + "/t_68 " + Name
                }.Start();
            }
            else OnClickSync?.Invoke(this);
        }

        private void SetPosText()
        {
            int useY1, useY2;
            // Two lines are stacked as one block centered vertically, with the second line
            // starting right under the first, e.g. Rect.Height 80 and line heights 24 and 18 give
            // offsets 19 and 43 from Rect.Y.
            if (string.IsNullOrEmpty(_secondaryText))
            {
                useY1 = (int) (Rect.Height - Font.MeasureString(_text).Y)/2 + Rect.Y;
                useY2 = useY1;
            }
            else
            {
                var size1 = Font.MeasureString(_text);
                var size2 = SecondaryFont.MeasureString(_secondaryText);
                useY1 = (int) (Rect.Height - size1.Y - size2.Y)/2 + Rect.Y;
                useY2 = (int) ((Rect.Height + size1.Y - size2.Y)/2f + Rect.Y);
            }
            if (_capsLockStyle)
            {
                useY1 += (int) (Font.MeasureString("A").Y/9F);
                useY2 += (int) (SecondaryFont.MeasureString("A").Y/9F);
            }
            switch (_align)
            {
                case Align.Left:
                    // Left padding is an eleventh of the width capped at 15, e.g. 9 pixels for a
                    // 99-wide button and 15 for any width of 165 or more.
                    _posText = new Vector2((Rect.Width/11 > 15 ? 15 : Rect.Width/11) + Rect.X, useY1);
                    _posSecondaryText = new Vector2(_posText.X, useY2);
                    break;
                case Align.Right:
                    var len = Font.MeasureString(_text).X;
                    var len2 = SecondaryFont.MeasureString(_secondaryText).X;
                    // Right alignment keeps a gap of an eleventh of the width from the right edge,
                    // with no cap.
                    _posText = new Vector2(Rect.Right - len - Rect.Width/11, useY1);
                    _posSecondaryText = new Vector2(Rect.X + Rect.Width - len2 - Rect.Width/11, useY2);
                    break;
                case Align.Center:
                    Vector2 size;
                    // The stored text is replaced by TextCentering's result and the position is
                    // computed from the size it returns, so the caps shift and useY values are not
                    // used here.
                    _text = ControlHelper.TextCentering(_text, Font, out size);
                    // With a single line, the secondary position keeps its old value.
                    if (string.IsNullOrEmpty(_secondaryText))
                        _posText = new Vector2((Rect.Width - size.X)/2 + Rect.X,
                            (int) (Rect.Height - size.Y)/2 + Rect.Y);
                    else
                    {
                        Vector2 size2;
                        _secondaryText = ControlHelper.TextCentering(_secondaryText, SecondaryFont, out size2);
                        _posText = new Vector2((Rect.Width - size.X)/2 + Rect.X,
                            (int) (Rect.Height - size.Y - size2.Y)/2 + Rect.Y);
                        _posSecondaryText = new Vector2((Rect.Width - size2.X)/2 + Rect.X,
                            (Rect.Height + size.Y - size2.Y)/2 + Rect.Y);
                    }
                    break;
            }
        }

        public override Control Clone()
        {
            // Built through the bare constructor. Geometry, text positions, usual colors and the
            // shadow are copied, the shadow into a new array. The Font and Align setters and
            // SetText and SetSecondaryText then re-place and re-translate the texts from the
            // original's keys.
            var zoomClone = new ButtonZoomable(Rect)
            {
                Destinations = new Rectangle[_rectDests.Length],
                _rectSources = new Rectangle[_rectDests.Length],
                _text = "",
                _secondaryText = ""
            };
            for (byte i = 0; i < _rectDests.Length; i++)
            {
                zoomClone.Destinations[i] = _rectDests[i];
                zoomClone._rectSources[i] = _rectSources[i];
            }
            zoomClone._posText = _posText;
            zoomClone._posSecondaryText = _posSecondaryText;
            zoomClone.UsualBackColor = UsualBackColor;
            zoomClone._withShadow = _withShadow;
            zoomClone._rectsShadow = (Rectangle[]) _rectsShadow?.Clone();
            zoomClone.UsualTextColor = UsualTextColor;
            zoomClone.Font = Font;
            zoomClone.SecondaryFont = SecondaryFont;
            zoomClone.Align = _align;
            zoomClone.SetText(_key);
            zoomClone.SetSecondaryText(_secondaryKey);
            // Children are cloned into a new list owned by the clone, and each is placed at its
            // original's absolute position.
            if (Controls.Count > 0)
            {
                zoomClone.Controls = new MyList(zoomClone);
                for (byte i = 0; i < Controls.Count; i++)
                {
                    zoomClone.Controls.Add(Controls[i].Clone());
                    zoomClone.Controls[i].SetPosition(Controls[i].Rect.X, Controls[i].Rect.Y);
                }
            }
            return zoomClone;
        }
    }
}
