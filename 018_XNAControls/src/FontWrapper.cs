/*
 * Groups a sprite font with a size and style; it holds no logic.
 */
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    public class FontWrapper
    {
        public SpriteFont Font { get; set; }
        public int Size { get; set; }
        public FontStyle Style { get; set; }

        public FontWrapper() { }
    }
}
