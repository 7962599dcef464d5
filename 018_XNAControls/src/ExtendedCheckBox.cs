/*
 * Check box with an optional localized label. The box, frame and check mark come from rectangles
 * in the shared texture atlas, and the label is looked up by key for the current language and
 * looked up again when the language changes. A click toggles Checked on mouse release within an
 * area 20 pixels wider than the frame on each side, then raises OnCheckChanged. Drawing positions
 * live in separate fields that Offset shifts together with Rect.
 */
using XNA.Controls;
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace XNA.Controls
{
    public class ExtendedCheckBox : Control
    {
        private string _text;
        private string _key;
        /// <summary>
        /// When true, the label is raised above the box's vertical center; it is read only by the
        /// Font setter.
        /// </summary>
        private bool _alignTextToTop;

        private Rectangle _rectSourceBG;
        private Rectangle _rectSourceFrame;
        private Rectangle _rectSourceChecked;
        private Rectangle _rectDestFrame;
        /// <summary>
        /// Hit area: the frame grown by 20 pixels on every side.
        /// </summary>
        private Rectangle _rectClickable;
        private Vector2 _vectorDist;
        /// <summary>
        /// Label draw position; it is computed in the Font setter from Rect at that time and then
        /// kept in step by Offset.
        /// </summary>
        private Vector2 _vectorDistText;
        /// <summary>
        /// Records a press that happened inside the hit area, so the toggle happens on the
        /// following release.
        /// </summary>
        private bool _isPressed;
        public Color TextColor, BackColor, CheckColor;

        public bool Checked { get; set; }
        public event Action<Control> OnCheckChanged;

        /// <summary>
        /// Setting the font remeasures Rect and places the label one third of a box width to the
        /// right of the box. Vertically it is centered using the height of "A", or with top
        /// alignment raised by a third of the difference. Example: box height 40, text height 25,
        /// giving a centered offset of 7.5 or a top-aligned offset of -5.
        /// </summary>
        public override SpriteFont Font
        {
            get { return _font; }
            set
            {
                _font = value;
                UpdateRect();
                _vectorDistText = new Vector2(Rect.X + _rectSourceBG.Width + _rectSourceBG.Width / 3,
                                              _alignTextToTop ? Rect.Y - (_rectSourceBG.Height - Font.MeasureString("A").Y) / 3f :
                                                       Rect.Y + (_rectSourceBG.Height - Font.MeasureString("A").Y) / 2f);
            }
        }

        public ExtendedCheckBox(int x, int y, bool alignTextToTop = false)
        {
            _text = string.Empty;

            //код изображения чекбокса

            _rectSourceBG = LoaderTextureFont.GetRectangle("CheckBoxContainer");
            _rectSourceFrame = LoaderTextureFont.GetRectangle("CheckBoxFrame");
            _rectSourceChecked = LoaderTextureFont.GetRectangle("CheckBoxFlag");

            // The frame is one pixel larger than the box on each side.
            _rectDestFrame = new Rectangle(x - 1, y - 1, _rectSourceBG.Width + 2, _rectSourceBG.Height + 2);
            _rectClickable = new Rectangle(_rectDestFrame.X - 20, _rectDestFrame.Y - 20, _rectDestFrame.Width + 40, _rectDestFrame.Height + 40);

            Rect = new Rectangle(x, y, _rectSourceBG.Width, _rectSourceBG.Height);


            _vectorDist = new Vector2(x, y);
            _alignTextToTop = alignTextToTop;
            // Assigned after _rectSourceBG, Rect and _alignTextToTop are set, because the Font
            // setter reads all three to place the label.
            Font = Fonts.OpenSans14;
            BackColor = XNA.Themes.Theme.Instance.BgColorCheckBox;
            CheckColor = XNA.Themes.Theme.Instance.CheckColorCheckBox;
            TextColor = XNA.Themes.Theme.Instance.TextColorCheckBox;
            // The handler refreshes the text for the new language.
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.Control_OnChangeLanguage(lang));
        }

        private void Control_OnChangeLanguage(string lang)
        {
            // Without a key the current text is kept, but Rect is still remeasured.
            if (!string.IsNullOrEmpty(_key))
                _text = ControlUtils.GetTextForLangAndKey(lang, _key);
            UpdateRect();
        }

        /// <summary>
        /// Takes a localization key, not display text; a null or empty key leaves the previous text
        /// in place.
        /// </summary>
        public void SetText(string key)
        {
        
            _key = key;
            if (!string.IsNullOrEmpty(_key))
                _text = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, _key);
            UpdateRect();
        }

        /// <summary>
        /// Width is the box, plus a third of the box width as a gap, plus the text width; height is
        /// the larger of the box and text heights.
        /// </summary>
        private void UpdateRect()
        {
            var size = Font.MeasureString(_text);
            Rect = new Rectangle(Rect.X, Rect.Y, _rectSourceBG.Width + _rectSourceBG.Width / 3 + (int)size.X,
                                           size.Y < _rectSourceBG.Height ? _rectSourceBG.Height : (int)size.Y);
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            // The disabled state draws with fixed grey tints and adds the frame; the enabled state
            // uses theme colours and draws no frame.
            if (!Enabled)
            {
                spriteBatch.Draw(LoaderTextureFont.Atlas, _vectorDist, _rectSourceBG, Color.FromNonPremultiplied(200, 200, 200, 255));
                spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestFrame, _rectSourceFrame, Color.FromNonPremultiplied(170, 170, 170, 255));

                if (Checked)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _vectorDist + new Vector2(7, 11), _rectSourceChecked,
                                     Color.FromNonPremultiplied(127, 127, 127, 255));

            }
            else
            {
                spriteBatch.Draw(LoaderTextureFont.Atlas, _vectorDist, _rectSourceBG, BackColor);
                if (Checked)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _vectorDist + new Vector2(7, 11), _rectSourceChecked, CheckColor);
            }

            if (!string.IsNullOrEmpty(_text))
                spriteBatch.DrawString(Font, _text, _vectorDistText, TextColor);


        }


        /// <summary>
        /// Returns true whenever the mouse is inside the hit area, pressed or not, which stops the
        /// parent's loop. Checked flips only on a release that follows a press, and a disabled box
        /// returns false without tracking anything.
        /// </summary>
        public override bool ClickInControl()
        {

            #region ORIGINAL
            if (!Enabled)
                return false;

            if (_rectClickable.Contains(InputManager.Instance.GetMousePosition()))
            {

                if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
                {
                    if (!_isPressed)
                        _isPressed = true;

                }
                else if (_isPressed)
                {
                    Checked = !Checked;
                    _isPressed = false;
                    if (OnCheckChanged != null)
                        OnCheckChanged(this);
                }

                return true;
            }
            #endregion

            return false;
        }

        /// <summary>
        /// Converted to a relative Offset so the cached draw positions and rectangles move together
        /// with Rect.
        /// </summary>
        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }

        public override void Offset(int x, int y)
        {
            _vectorDist.X += x;
            _vectorDist.Y += y;
            _vectorDistText.X += x;
            _vectorDistText.Y += y;
            Rect.Offset(x, y);
            _rectDestFrame.Offset(x, y);
            _rectClickable.Offset(x, y);
        }


    }
}
