/*
 * Draws a horizontal progress bar by filling all of Rect with the pipe colour, then a left-aligned
 * thumb whose width is the share Value/MaxStep of Rect.Width.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNA.Themes;

namespace XNA.Controls
{
    /// <summary>
    /// Линейный индикатор: заполнена доля Value/MaxStep.
    /// </summary>
    public class ProgressBarLinear : Control
    {
        public int MaxStep { get; set; } = 100;
        public int Value { get; set; }

        public ProgressBarLinear(int x, int y, int width, int height)
        {
            Rect = new Rectangle(x, y, width, height);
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
            spriteBatch.FillRectangle(Rect, Theme.Instance.ProgressBarPipeColor);
            // Value is clamped to 0..MaxStep before the integer division, so the width stays
            // within 0..Rect.Width. For example, Width 200, Value 30 and MaxStep 100 give
            // 200*30/100 = 60 px. A MaxStep of zero or less draws no thumb instead of dividing by
            // zero.
            int width = MaxStep > 0 ? Rect.Width * MathHelper.Clamp(Value, 0, MaxStep) / MaxStep : 0;
            spriteBatch.FillRectangle(new Rectangle(Rect.X, Rect.Y, width, Rect.Height), Theme.Instance.ProgressBarThumbColor);
        }
    }
}
