using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// Картинка: участок текстуры (атласа, логотипа, холста), нарисованный в Rect.
    /// </summary>
    public class Image : Control
    {
        private readonly Texture2D _texture;
        private readonly Rectangle _source;

        public Color Color = Color.White;
        /// <summary>Угол поворота в градусах вокруг центра картинки.</summary>
        public float Angle { get; set; }

        public Image(int x, int y, Texture2D texture, Rectangle source) : this(x, y, source.Width, source.Height, texture, source) { }

        public Image(int x, int y, int width, int height, Texture2D texture, Rectangle source)
        {
            Rect = new Rectangle(x, y, width, height);
            _texture = texture;
            _source = source;
        }

        public Vector2 GetPosition() => new Vector2(Rect.X, Rect.Y);

        public override void SetPosition(int x, int y)
        {
            Rect.X = x;
            Rect.Y = y;
        }

        public override void Offset(int x, int y) => Rect.Offset(x, y);

        public override Control Clone()
        {
            var image = (Image)MemberwiseClone();
            image.Controls = new MyList(image);
            return image;
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled || _texture == null) return;
            if (Angle == 0)
                spriteBatch.Draw(_texture, Rect, _source, Color);
            else
            {
                var origin = new Vector2(_source.Width / 2f, _source.Height / 2f);
                var dest = new Rectangle(Rect.X + Rect.Width / 2, Rect.Y + Rect.Height / 2, Rect.Width, Rect.Height);
                spriteBatch.Draw(_texture, dest, _source, Color, MathHelper.ToRadians(Angle), origin, SpriteEffects.None, 0);
            }
        }
    }
}
