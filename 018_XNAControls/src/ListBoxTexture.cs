/*
 * Shows a window of a per-language texture that scrolls vertically when the texture is taller than
 * the control. SetTexture and language changes pick the texture and call UpdateTextureRects, which
 * also runs on every scroll bar value change and maps a value from 0 to 1 to the vertical source
 * offset. ClickInControl turns drags inside the control into scroll bar changes, and DisposeX
 * disposes every texture of the dictionary.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;

namespace XNA.Controls
{
    public class ListBoxTexture : Control
    {
        private Rectangle _rectSource;
        private Rectangle _rectDestination;
        private Dictionary<string, Texture2D> _textures;
        private Texture2D _usedTexture;
        private ScrollBar _scrollBar;
        private Vector2 _textureBounds;
        private bool _texturePressed;
        private int _lastSwipeYPosition;

        /// <summary>
        /// Throws KeyNotFoundException if the dictionary has no texture for the current language;
        /// the view starts scrolled to the top.
        /// </summary>
        public void SetTexture(Dictionary<string, Texture2D> textures, Vector2 textureBounds)
        {
            _textures       = textures;
            _usedTexture    = _textures[ControlUtils.GlobalLang];
            _textureBounds  = textureBounds;

            UpdateTextureRects(0);
            _lastSwipeYPosition = 0;
        }
        public Color ScrollGuideColor
        {
            get { return _scrollBar.GuideColor; }
            set { _scrollBar.GuideColor = value; }
        }
        public Color ScrollButtonColor
        {
            get { return _scrollBar.ButtonColor; }
            set { _scrollBar.ButtonColor = value; }
        }
        public Color ScrollButtonPressedColor
        {
            get { return _scrollBar.ButtonPressedColor; }
            set { _scrollBar.ButtonPressedColor = value; }
        }
        public ListBoxTexture(int x, int y, int width, int height)
        {
            // Width and height are raised to at least 30 px.
            if (width < 30) width = 30;
            if (height < 30) height = 30;
            Rect = new Rectangle(x, y, width, height);
            _rectSource = default;
            _rectDestination = new Rectangle(x, y, width, height);

            // A 6 px wide vertical scroll bar along the right edge, hidden until the texture is
            // taller than the control.
            _scrollBar = new ScrollBar(x + width - 6, y, height, true);
            _scrollBar.OnValueChanged += UpdateTextureRects;
            _scrollBar.Visibled = false;

            // The shared event holds this control only weakly, so the language handler does not
            // keep it reachable.
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.ListBoxTexture_OnChangeLanguage(lang));
        }

        private void ListBoxTexture_OnChangeLanguage(string lang)
        {
            if (_textures != null)
            {
                // The new language must be a key of the dictionary; the view scrolls back to the
                // top.
                _usedTexture = _textures[lang];
                UpdateTextureRects(0);
            }
        }

        public override void Offset(Int32 x, Int32 y)
        {
            Rect.Offset(x, y);
            _rectDestination.Offset(x, y);
            _scrollBar.Offset(x, y);
            for (byte i = 0; i < this.Controls.Count; i++)
                this.Controls[i].Offset(x, y);
        }
        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }
        /// <summary>
        /// A texture no taller than the control is shown whole, cut to the control width, and the
        /// scroll value is ignored. Otherwise the value is clamped to 0 to 1 and picks a
        /// control-high slice: texture 300x1000 in a 200x400 control at 0.5 gives source (0, 300,
        /// 200, 400).
        /// </summary>
        private void UpdateTextureRects(float heightPercent)
        {
            // calculates new rectangles for drawn fragment of texture
            if ((int)_textureBounds.Y <= Rect.Height)
            {
                this._rectSource = new Rectangle(0, 0, (int)_textureBounds.X, (int)_textureBounds.Y);
                if ((int)_textureBounds.X > Rect.Width)
                    this._rectSource.Width = Rect.Width;
                _scrollBar.Visibled = false;
            }
            else
            {
                if (heightPercent > 1)
                    heightPercent = 1;
                else if (heightPercent < 0)
                    heightPercent = 0;

                this._rectSource.Width = (int) _textureBounds.X <= Rect.Width ? (int) _textureBounds.X : Rect.Width;

                _rectSource.X = 0;
                _rectSource.Y = (int)((double)((int)_textureBounds.Y - Rect.Height) * heightPercent);
                _rectSource.Height = Rect.Height;
                _scrollBar.Visibled = true;
            }

            // The destination keeps texture size up to the control size, so small textures are not
            // stretched.
            _rectDestination.Width = (int) _textureBounds.X <= Rect.Width ? (int) _textureBounds.X : Rect.Width;
            _rectDestination.Height = (int) _textureBounds.Y <= Rect.Height ? (int) _textureBounds.Y : Rect.Height;
        }
        public override bool ClickInControl()
        {
            if (!Visibled) return false;
            if (!Enabled) return false;
            // The scroll bar gets the click first; textures that fit have nothing to drag.
            if (_scrollBar.ClickInControl())
                return true;
            if (_textureBounds.Y <= Rect.Height) return false;
            Rectangle tmpRect = Rect;
            // The rightmost 6 px belong to the scroll bar and start no drag.
            tmpRect.Width -= 6;

            if (tmpRect.Contains(InputManager.Instance.GetMousePosition()) && InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
            {
                if (_texturePressed)
                {
                    // Dragging up gives a positive distance, turned into a fraction of the scroll
                    // range: 30 px with a range of 600 adds 0.05 to the value.
                    int pressPosition = _lastSwipeYPosition - InputManager.Instance.GetMousePosition().Y;
                    if (pressPosition != 0 && _scrollBar.Visibled)
                        _scrollBar.Value += pressPosition / (_textureBounds.Y - Rect.Height);
                }
                else
                {
                    _texturePressed = true;
                }

                _lastSwipeYPosition = InputManager.Instance.GetMousePosition().Y;
            }
            else
            {
                _texturePressed = false;
            }

            // True from the first pressed frame inside until release or leaving the area.
            return _texturePressed;
        }
        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            spriteBatch.Draw(_usedTexture, _rectDestination, _rectSource, Color.White);
            _scrollBar.Draw(spriteBatch);
            base.Draw(spriteBatch);
            if (!Enabled)
                spriteBatch.Draw(_usedTexture, _rectDestination, _rectSource, Color.FromNonPremultiplied(128, 128, 128, 128));
        }
        /// <summary>
        /// Disposes every texture of the dictionary given to SetTexture, so those textures cannot
        /// be used after this control is disposed.
        /// </summary>
        protected override void DisposeX()
        {
            if (_textures == null) return;
            foreach (var tex in _textures.Values)
                tex.Dispose();
        }
    }
}
