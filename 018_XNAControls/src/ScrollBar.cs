/*
 * A 6-pixel-thick bar, vertical or horizontal, whose Value in 0..1 places a 60-pixel thumb along
 * its length. ClickInControl reads the mouse from InputManager on each call. While the left button
 * is held, it turns the pointer position into Value, which raises OnValueChanged, and Draw places
 * the thumb from the stored value. The _pressed flag keeps a drag going after the pointer leaves
 * the hit area and selects the pressed thumb colour.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XNA.Themes;

namespace XNA.Controls
{
    /// <summary>
    /// Полоса прокрутки: направляющая шириной 6 px и ползунок; Value от 0 до 1.
    /// </summary>
    public class ScrollBar : Control
    {
        private const int Thickness = 6;
        private const int ThumbLength = 60;
        private readonly bool _vertical;
        private float _value;
        private bool _pressed;

        public Color GuideColor = Theme.Instance.ScrollBarGuideColor;
        public Color ButtonColor = Theme.Instance.ScrollBarThumbReleasedColor;
        public Color ButtonPressedColor = Theme.Instance.ScrollBarThumbPressedColor;

        public event Action<float> OnValueChanged;

        public ScrollBar(int x, int y, int length, bool vertical)
        {
            _vertical = vertical;
            Rect = vertical ? new Rectangle(x, y, Thickness, length) : new Rectangle(x, y, length, Thickness);
        }

        public float Value
        {
            get => _value;
            set
            {
                // Out-of-range input is clamped, and a value equal to the current one raises no
                // event, so subscribers only hear real moves.
                var v = MathHelper.Clamp(value, 0, 1);
                if (v == _value) return;
                _value = v;
                OnValueChanged?.Invoke(_value);
            }
        }

        /// <summary>Ползунок в начало без события.</summary>
        public void SetUpScrollBar() => _value = 0;

        private Rectangle Thumb
        {
            get
            {
                // travel is how far the thumb's start can move. A length of 300 gives 240, so
                // Value 0.5 puts the thumb at offset 120.
                int travel = (_vertical ? Rect.Height : Rect.Width) - ThumbLength;
                int pos = (int)(travel * _value);
                return _vertical ? new Rectangle(Rect.X, Rect.Y + pos, Thickness, ThumbLength) : new Rectangle(Rect.X + pos, Rect.Y, ThumbLength, Thickness);
            }
        }

        public override bool ClickInControl()
        {
            if (!Visibled || !Enabled) return false;
            var mouse = InputManager.Instance.MouseState;
            // The hit area is widened by 15 px on each side along X, so the thin bar is easier to
            // hit.
            var hit = new Rectangle(Rect.X - 15, Rect.Y, Rect.Width + 30, Rect.Height);
            // Once a press has started, the drag keeps following the pointer even outside the hit
            // area until the button is released.
            if (mouse.LeftButton == ButtonState.Pressed && (_pressed || hit.Contains(mouse.X, mouse.Y)))
            {
                _pressed = true;
                float travel = (_vertical ? Rect.Height : Rect.Width) - ThumbLength;
                // The pointer offset is shifted back by half the thumb so the thumb centres under
                // it. With length 300 and the pointer 150 px in, the value is (150-30)/240 = 0.5;
                // positions near the ends clamp to 0 or 1.
                float pos = (_vertical ? mouse.Y - Rect.Y : mouse.X - Rect.X) - ThumbLength / 2f;
                // A bar no longer than the thumb has no travel and snaps to 0.
                Value = travel > 0 ? pos / travel : 0;
                return true;
            }
            // Any call without the left button down ends the drag, which also switches the thumb
            // back to the released colour.
            _pressed = false;
            return false;
        }

        public override void SetPosition(int x, int y)
        {
            Rect.X = x;
            Rect.Y = y;
        }

        public override void Offset(int x, int y) => Rect.Offset(x, y);

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            spriteBatch.FillRectangle(Rect, GuideColor);
            spriteBatch.FillRectangle(Thumb, _pressed ? ButtonPressedColor : ButtonColor);
        }
    }
}
