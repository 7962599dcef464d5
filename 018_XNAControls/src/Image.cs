/*
 * Draws one source region of a texture into Rect, with tint, flip, rotation and zoom all pivoting
 * on the rectangle's centre, and then calls the base Control drawing. Moving it also moves its
 * child controls by the same delta.
 */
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

        private float _zoom = 1f;

        public Color Color = Color.White;
        public SpriteEffects SpriteEffects { get; set; }
        /// <summary>Угол поворота в градусах вокруг центра картинки.</summary>
        public float Angle { get; set; }

        /// <summary>
        /// The atlas region's own size becomes the displayed size, so the region is drawn 1:1.
        /// </summary>
        public Image(int x, int y, Texture2D textureAtlas, Rectangle rect) : this(x, y, rect.Width, rect.Height, textureAtlas, rect) { }

        public Image(int x, int y, int width, int height, Texture2D texture, Rectangle source)
        {
            Rect = new Rectangle(x, y, width, height);
            _texture = texture;
            _source = source;
        }

        public Vector2 GetPosition() => new Vector2(Rect.X, Rect.Y);

        /// <summary>Масштаб рисования относительно центра (1 - исходный размер).</summary>
        public void Zoom(float zoom) => _zoom = zoom;

        // Вложенные контролы двигаются вместе с картинкой.
        public override void SetPosition(int x, int y) => Offset(x - Rect.X, y - Rect.Y);

        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            for (int i = 0; i < Controls.Count; i++)
                Controls[i].Offset(x, y);
        }

        public override Control Clone()
        {
            // MemberwiseClone would leave the copy sharing the original's Controls list; a new
            // MyList owned by the clone keeps the two child lists apart.
            var image = (Image)MemberwiseClone();
            image.Controls = new MyList(image);
            return image;
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            if (_texture != null)
            {
                var origin = new Vector2(_source.Width / 2f, _source.Height / 2f);
                // With the origin at the source centre and dest placed at Rect's centre, zoom and
                // rotation pivot on the middle; e.g. Rect (100,100,200,50) with zoom 2 gives dest
                // (200,125,400,100), which covers x 0..400 and y 75..175.
                var dest = new Rectangle(Rect.X + Rect.Width / 2, Rect.Y + Rect.Height / 2, (int)(Rect.Width * _zoom), (int)(Rect.Height * _zoom));
                spriteBatch.Draw(_texture, dest, _source, Color, MathHelper.ToRadians(Angle), origin, SpriteEffects, 0);
            }
            base.Draw(spriteBatch);
        }
    }
}
