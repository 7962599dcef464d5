/*
 * Animates a per-language texture between a point and a full-size rectangle centred in the window.
 * Maximize and Minimize only set the start point and the direction; each Draw call advances one
 * step and raises OnMaximized or OnMinimized at the end. The step count is therefore the animation
 * length in Draw calls.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// Картинка на текущем языке, которая за steps кадров разворачивается из точки (x, y)
    /// в полный размер по центру экрана и сворачивается обратно.
    /// </summary>
    public class Picture
    {
        private readonly Dictionary<string, Texture2D> _textures;
        private readonly int _steps;
        private int _step;
        private int _direction;
        private Point _from;

        public event Action OnMaximized;
        public event Action OnMinimized;

        public Picture(Dictionary<string, Texture2D> texturesByLang, int steps)
        {
            _textures = texturesByLang;
            // At least one step, so k in Draw never divides by zero.
            _steps = Math.Max(1, steps);
        }

        public void Maximize(int x, int y)
        {
            _from = new Point(x, y);
            _direction = 1;
        }

        public void Minimize(int x, int y)
        {
            _from = new Point(x, y);
            _direction = -1;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (_direction != 0)
            {
                _step = MathHelper.Clamp(_step + _direction, 0, _steps);
                // The direction resets to 0 at either end, so each event fires once per animation.
                if (_step == _steps && _direction > 0) { _direction = 0; OnMaximized?.Invoke(); }
                else if (_step == 0 && _direction < 0) { _direction = 0; OnMinimized?.Invoke(); }
            }
            if (_step == 0) return;
            // Falls back to the first stored texture when the current language has none; an empty
            // dictionary leaves texture null and nothing is drawn.
            if (!_textures.TryGetValue(ControlUtils.GlobalLang, out var texture))
                foreach (var t in _textures.Values) { texture = t; break; }
            if (texture == null) return;
            float k = _step / (float)_steps;
            var full = new Rectangle((GraphicInstance.Window.Width - texture.Width) / 2, (GraphicInstance.Window.Height - texture.Height) / 2, texture.Width, texture.Height);
            // Position and size interpolate by k; e.g. step 5 of 10 with a 400x300 texture in a
            // 1280x1024 window gives a 200x150 rectangle halfway between _from and (440, 362).
            var dest = new Rectangle((int)MathHelper.Lerp(_from.X, full.X, k), (int)MathHelper.Lerp(_from.Y, full.Y, k), (int)(full.Width * k), (int)(full.Height * k));
            spriteBatch.Draw(texture, dest, Color.White);
        }
    }
}
