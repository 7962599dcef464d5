/*
 * SpriteBatch extensions that build rectangles, lines and arcs from one shared 1x1 white texture,
 * which is tinted by the colour and stretched by the destination or scale. Outlines are four
 * filled strips, and arcs are chains of lines.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// Простые фигуры (прямоугольники, линии, дуги), нарисованные растянутым белым пикселем.
    /// </summary>
    public static class Primitives2D
    {
        private static Texture2D _pixel;

        private static Texture2D Pixel(SpriteBatch spriteBatch)
        {
            // The pixel is created on first use from that batch's graphics device and then reused
            // by every later call.
            if (_pixel == null)
            {
                _pixel = new Texture2D(spriteBatch.GraphicsDevice, 1, 1);
                _pixel.SetData(new[] { Color.White });
            }
            return _pixel;
        }

        public static void FillRectangle(this SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            spriteBatch.Draw(Pixel(spriteBatch), rect, color);
        }

        public static void FillRectangle(this SpriteBatch spriteBatch, int x, int y, int width, int height, Color color)
        {
            FillRectangle(spriteBatch, new Rectangle(x, y, width, height), color);
        }

        public static void DrawRectangle(this SpriteBatch spriteBatch, Rectangle rect, Color color)
        {
            FillRectangle(spriteBatch, new Rectangle(rect.X, rect.Y, rect.Width, 1), color);
            // Bottom - 1 and Right - 1 keep the edges inside rect; e.g. rect (0,0,10,5) draws rows
            // 0 and 4 and columns 0 and 9.
            FillRectangle(spriteBatch, new Rectangle(rect.X, rect.Bottom - 1, rect.Width, 1), color);
            FillRectangle(spriteBatch, new Rectangle(rect.X, rect.Y, 1, rect.Height), color);
            FillRectangle(spriteBatch, new Rectangle(rect.Right - 1, rect.Y, 1, rect.Height), color);
        }

        public static void DrawLine(this SpriteBatch spriteBatch, Vector2 from, Vector2 to, Color color, float thickness = 1f)
        {
            var delta = to - from;
            // The pixel is rotated to the segment's angle and scaled to length by thickness;
            // origin (0, 0.5) pins the start at from and centres the thickness on the line.
            spriteBatch.Draw(Pixel(spriteBatch), from, null, color, (float)Math.Atan2(delta.Y, delta.X), new Vector2(0, 0.5f),
                new Vector2(delta.Length(), thickness), SpriteEffects.None, 0);
        }

        public static void DrawLine(this SpriteBatch spriteBatch, float x1, float y1, float x2, float y2, Color color, float thickness = 1f)
        {
            DrawLine(spriteBatch, new Vector2(x1, y1), new Vector2(x2, y2), color, thickness);
        }

        /// <summary>
        /// Дуга из sides отрезков от угла startingAngle длиной radians (в радианах).
        /// </summary>
        public static void DrawArc(this SpriteBatch spriteBatch, Vector2 center, float radius, int sides, float startingAngle, float radians, Color color, float thickness)
        {
            // The sweep is split evenly; e.g. π/2 with 4 sides draws chords every π/8 from
            // startingAngle, and sides of 0 or less draws nothing because the loop never runs.
            float step = radians / sides;
            var prev = center + radius * new Vector2((float)Math.Cos(startingAngle), (float)Math.Sin(startingAngle));
            for (int i = 1; i <= sides; i++)
            {
                float a = startingAngle + step * i;
                var next = center + radius * new Vector2((float)Math.Cos(a), (float)Math.Sin(a));
                DrawLine(spriteBatch, prev, next, color, thickness);
                // Each end point becomes the next start, so the chords join without gaps.
                prev = next;
            }
        }
    }
}
