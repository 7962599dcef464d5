/*
 * Fills Rect with a solid Color and hosts child controls. Clicks reach the children only while the
 * plate overlaps DirectedRegion, which defaults to the whole window. The four corners of Rect are
 * cached and rebuilt whenever the region is set or the plate moves.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;


namespace XNA.Controls
{
    public class Plate : Control
    {
        /// <summary>
        /// Cached corners of Rect, clockwise from top-left; the right and bottom ones use X + Width
        /// and Y + Height.
        /// </summary>
        private Point[] _regionScope;
        private Rectangle _directedRegion;

        public Color Color;

        /// <summary>
        /// Фиксированный ли размер
        /// </summary>
        public bool FixedSize { get; private set; }

        public Rectangle DirectedRegion
        {
            get { return _directedRegion; }
            set
            {
                // Setting the region also refreshes the corner cache from the current Rect.
                _directedRegion = value;
                _regionScope = new Point[]  { new Point(Rect.X, Rect.Y), new Point(Rect.X + Rect.Width, Rect.Y),
                                              new Point(Rect.X + Rect.Width, Rect.Y + Rect.Height), new Point(Rect.X, Rect.Y + Rect.Height)  };
            }
        }

        public Plate(int x, int y, int width, int height, bool fixedSize) : base()
        {
            FixedSize = fixedSize;

            // Sizes below 15 are raised to 15.
            width = (width < 15) ? 15 : width;
            height = (height < 15) ? 15 : height;

            Rect = new Rectangle(x, y, width, height);
            // Assigned after Rect, so the corner cache is built from the final bounds.
            DirectedRegion = GraphicInstance.Window;
            Color = Color.White;
        }

        /// <summary>
        /// True when any corner lies inside the region. For a plate at (0, 0, 100, 50), the corners
        /// tested are (0, 0), (100, 0), (100, 50) and (0, 50).
        /// </summary>
        private bool RectInDirectedRegion()
        {
            return (DirectedRegion.Contains(_regionScope[0]) || DirectedRegion.Contains(_regionScope[1]) ||
                DirectedRegion.Contains(_regionScope[2]) || DirectedRegion.Contains(_regionScope[3]));
        }

        public override bool ClickInControl()
        {       
            if (RectInDirectedRegion())
                if (base.ClickInControl())
                    return true;

            return false;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            Primitives2D.FillRectangle(spriteBatch, Rect, Color);
            base.Draw(spriteBatch);
        }
        public override void Offset(int x, int y)
        {
            for (ushort i = 0; i < Controls.Count; i++)
                Controls[i].Offset(x, y);

            Rect.Offset(x, y);

            // Corners are rebuilt after Rect moves, so later hit tests use the new position.
            _regionScope = new Point[]  { new Point(Rect.X, Rect.Y), new Point(Rect.X + Rect.Width, Rect.Y),
                                          new Point(Rect.X + Rect.Width, Rect.Y + Rect.Height), new Point(Rect.X, Rect.Y + Rect.Height)  };
        }

        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }
    }
}
