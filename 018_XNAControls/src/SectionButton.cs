/*
 * A button that draws a seven-piece rounded background from a texture atlas, a centred atlas
 * image, optional wrapped and centred text, and an optional shadow strip. Text set with a
 * "~"-prefixed key is looked up for the current language and refreshed on language change. Format
 * wraps it at 80% of the button width and centres it, storing the block size that SetPosText uses
 * to place it. In ClickInControl, a press inside the button shifts every part down 2 pixels.
 * Releasing shifts it back and fires OnClick if the pointer is still inside, with an optional 300
 * ms hold-off. Image and WithShadow compute their positions from Rect at the moment they are set.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XNA.Themes;

namespace XNA.Controls
{
    public class SectionButton : Control
    {
        /// <summary>
        /// The image's vertical centre sits 43 px below the button's top. The text block's vertical
        /// centre sits 100 px below it.
        /// </summary>
        private const int IMAGE_OFFSET_Y = 43;
        private const int TEXT_OFFSET_Y = 100;

        private Vector2 _posText;
        /// <summary>
        /// The size of the formatted text block, written by Format through TextCentering.
        /// SetPosText reads it.
        /// </summary>
        private Vector2 _sizeText;
        private bool _withShadow;


        public Color UsualTextColor;
        public Color PressedTextColor;
        public Color DisabledTextColor;
        public Color UsualBackColor;
        public Color PressedBackColor;
        public Color DisabledBackColor;

        public bool WithShadow
        {
            get => _withShadow;
            set
            {
                // The shadow is placed from the current Rect: 8 px wider on each side, starting 14
                // px above the bottom and 35 px tall, with 8 px end pieces. It is rebuilt on every
                // assignment, even when the value is false.
                _rectsDestShadow = ControlHelper.SpliteRect3x1(new Rectangle(Rect.X - 8, 
                    Rect.Y + Rect.Height - 14, Rect.Width + 16, 35), 8);
                _withShadow = value;
            }
        }

        private string _text;
        private string _key;
        private string _image;
        private Rectangle[] _rectsDestShadow;
        private Rectangle _rectSourceImage;
        private Vector2 _posImage;
        private bool _isPressed;
        private bool _capsLockStyle;
        private double _lastPressed;
        private Align _align;

        /// <summary>
        /// The background is drawn index by index, atlas slice Resources[i] into Destinations[i],
        /// so both arrays must stay in the same order.
        /// </summary>
        protected Rectangle[] Destinations;
        protected Rectangle[] Resources;

        public bool CapsLockStyle
        {
            set
            {
                if (_capsLockStyle == value) return;

                _capsLockStyle = value;
                SetPosText();
            }
        }

        public string Image
        {
            get => _image;
            set
            {
                _image = value;
                _rectSourceImage = LoaderTextureFont.GetRectangle(_image);
                // Centred horizontally and vertically around IMAGE_OFFSET_Y, using integer
                // division. Example: Rect(0, 0, 200, 150) and a 40x30 image give (80, 28).
                _posImage = new Vector2(((Rect.Width - _rectSourceImage.Width) / 2) + Rect.X, IMAGE_OFFSET_Y -
                                                                                             (_rectSourceImage.Height /
                                                                                              2) + Rect.Y);
            }
        }

        public Color ImageColor { get; set; }

        public event Action<Control> OnClick;

        public SectionButton(int x, int y, int width, int height, ButtonZoomableRadius radius)
        {
            Rect = new Rectangle(x, y, width, height);

            // The background slices are chosen from the radius. A value matching no case leaves
            // Resources unassigned.
            switch (radius)
            {
                case ButtonZoomableRadius.RoundedRect5:
                    Resources = LoaderTextureFont.RoundedRect313Radius5;
                    break;
                case ButtonZoomableRadius.RoundedRect20:
                    Resources = LoaderTextureFont.RoundedRect313Radius20;
                    break;
                case ButtonZoomableRadius.RoundedRect25:
                    Resources = LoaderTextureFont.RoundedRect313Radius25;
                    break;
            }

            // The enum's numeric value is used as the corner size for the destination pieces.
            Destinations = ControlHelper.SpliteRect313Destination(Rect, (int)radius);

            // Colours are read from the theme once, when the button is created.
            PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.Section);
            UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Section);
            DisabledTextColor = Theme.Instance.GetDisabledButtonText(ButtonPurpose.Section);
            UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Section);
            PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Section);
            DisabledBackColor = Theme.Instance.GetDisabledButtonBg(ButtonPurpose.Section);
            _isPressed = false;
            _align = Align.Center;
            ImageColor = Color.White;
            // The static event holds this button only weakly, so it does not keep it alive after
            // it leaves the screen.
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.Control_OnChangeLanguage(lang));
        }

        /// <summary>
        /// Derived controls get empty 9-element arrays to fill themselves. Offset still moves only
        /// the first seven destinations.
        /// </summary>
        protected SectionButton(Rectangle rect)
        {
            Rect = rect;
            Resources = new Rectangle[9];
            Destinations = new Rectangle[9];
        }

        private void Control_OnChangeLanguage(string lang)
        {
            // Only "~" keys are re-translated; literal text stays as it was set.
            if (!string.IsNullOrEmpty(_key) && _key.StartsWith("~"))
            {
                _text = Format(ControlUtils.GetTextForLangAndKey(lang, _key));
                SetPosText();
            }
        }

        public bool HoldTimeBeforeNext { get; set; }

        public Color FocusedText { get; set; }

        public void SetPosTextY(int y)
        {
            // The Y offset is relative to the button's top. Any later SetPosText call, from new
            // text, Font, Align, CapsLockStyle or a language change, replaces it.
            _posText.Y = y + Rect.Y;
        }

        public void SetText(string key)
        {
            _key = key;
            // A null or empty key is stored, but the text already shown is left unchanged.
            if (!string.IsNullOrEmpty(key))
            {
                string text;
                // Keys starting with "~" are resolved for the current global language; anything
                // else is shown literally.
                if (_key.StartsWith("~"))
                    text = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, key);
                else
                    text = key;
                _text = Format(text);
                SetPosText();
            }
        }

        private string Format(string text)
        {
            string result;
            var width = Font.MeasureString(text).X;
            
            if (width < (Rect.Width * 0.8))
                result = text;
            // Font must be assigned before any text is set, because wrapping and measuring go
            // through it. The wrap limit is 80% of the width, for example 160 px for a 200 px
            // button.
            result = ControlHelper.TextBlockLeftAlign(text, (int)(Rect.Width * 0.8f), Font);
            // Centring also writes the block size into _sizeText. Format therefore has to run
            // before SetPosText, or the text is placed using the previous size.
            result = ControlHelper.TextCentering(result, Font, out _sizeText);
            return result;
        }

        public string GetText()
        {
            return _text;
        }


        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            _posImage += new Vector2(x, y);
            if (_withShadow)
            {
                // The shadow pieces move only while the shadow is enabled. Enabling it later
                // rebuilds them from the current Rect.
                for (byte i = 0; i < _rectsDestShadow.Length; i++)
                {
                    _rectsDestShadow[i].Offset(x, y);
                }
            }
            // Only seven destinations are moved, matching the seven-piece layout from
            // SpliteRect313Destination.
            for (byte i = 0; i < 7; i++)
                Destinations[i].Offset(x, y);
            for (byte i = 0; i < Controls.Count; i++)
                Controls[i].Offset(x, y);
            _posText += new Vector2(x, y);
        }

        public override void SetPosition(int x, int y)
        {
            // Converts an absolute position into an offset, so the image, text, shadow and
            // children all move with the button.
            Offset(x - Rect.X, y - Rect.Y);
        }

        public Align Align
        {
            get => _align;
            set
            {
                _align = value;
                SetPosText();
            }
        }

        public override SpriteFont Font
        {
            get => _font;
            set
            {
                _font = value;
                // The position is recomputed only when text already exists.
                if (!string.IsNullOrEmpty(_text))
                    SetPosText();
            }
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled)
                return;

            // The pressed look takes priority over the disabled look. The disabled colours apply
            // only when the button is not pressed.
            if (_isPressed)
            {
                for (byte i = 0; i < Resources.Length; i++)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, Destinations[i], Resources[i], PressedBackColor);

                if (!string.IsNullOrEmpty(_text))
                    spriteBatch.DrawString(Font, _text, _posText, PressedTextColor);
            }
            else
            {
                if (Enabled)
                {
                    for (byte i = 0; i < Resources.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, Destinations[i], Resources[i], UsualBackColor);

                    if (!string.IsNullOrEmpty(_text))
                        spriteBatch.DrawString(Font, _text, _posText, UsualTextColor);
                }
                else
                {
                    for (byte i = 0; i < Resources.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, Destinations[i], Resources[i], DisabledBackColor);

                    if (!string.IsNullOrEmpty(_text))
                        spriteBatch.DrawString(Font, _text, _posText, DisabledTextColor);
                }
            }

            // The image is drawn in every state with ImageColor, on top of the background and
            // text.
            spriteBatch.Draw(LoaderTextureFont.Atlas, _posImage, _rectSourceImage, ImageColor);

            if (_withShadow)
            {
                // The shadow is drawn after the button's own content.
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsDestShadow[0], LoaderTextureFont.Shadow[0],
                    Color.Black);
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsDestShadow[1], LoaderTextureFont.Shadow[1],
                    Color.Black);
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsDestShadow[2], LoaderTextureFont.Shadow[2],
                    Color.Black);
            }

            base.Draw(spriteBatch);
        }

        public override bool ClickInControl()
        {
            // Acts only on updates where the left button state changed. Holding or hovering does
            // nothing in between.
            if (!Enabled || !Visibled || !InputManager.Instance.MouseState.LeftButtonStateWasChanged) return false;

            bool sendClickEvent = false;

            if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
            {
                // A press while already pressed reports true without moving the button again.
                if (_isPressed)
                    return true;

                if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                {
                    if (!_isPressed)
                    {
                        _isPressed = true;
                        // The press feedback moves the whole button, including the text, image and
                        // children, down by 2 px.
                        Offset(0, 2);
                    }
                }
            }
            else
            {
                if (_isPressed)
                {
                    // The button is moved back before the hit test, so the release is checked
                    // against the unpressed rectangle.
                    Offset(0, -2);
                    _isPressed = false;

                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        // SendClickEvent runs on every release inside the button. Only OnClick is
                        // held back by the timer.
                        SendClickEvent(Name);

                        if (HoldTimeBeforeNext)
                        {
                            // Milliseconds since a fixed reference point. Only the difference
                            // between two presses matters, and releases within 300 ms of the last
                            // accepted one do not raise OnClick.
                            double current = DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalMilliseconds;

                            if (Math.Abs(current - _lastPressed) > 300)
                            {
                                OnClick?.Invoke(this);
                                _lastPressed = current;
                                sendClickEvent = true;
                            }
                        }
                        else
                        {
                            OnClick?.Invoke(this);
                            sendClickEvent = true;
                        }
                    }
                }
                else
                    _isPressed = false;
            }

            // True only on a release inside the button that took an OnClick branch. A press, or a
            // release ignored by the hold-off, returns false.
            return sendClickEvent;
        }

        private void SetPosText()
        {
            // Centres the text block horizontally and around TEXT_OFFSET_Y vertically. Example:
            // Rect(0, 0, 200, 150) and a 120x40 block give (40, 80).
            _posText = new Vector2(Rect.X + (Rect.Width - _sizeText.X) / 2,
                Rect.Y + TEXT_OFFSET_Y - _sizeText.Y / 2);
        }
    }
}
