/*
 * Draws a panel shape from slices of the texture atlas. The constructor picks the source slices
 * for the chosen corner radius, and Create cuts Rect into matching destination rectangles, keeping
 * only the parts the panel type needs. Draw paints those parts in Color, then an optional shadow
 * strip under the bottom edge, then the child controls. Offset moves Rect, every part, the shadow
 * and the children together, and Resize reruns Create for the new size.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Service.Loging;

namespace XNA.Controls
{
    public class Panel : Control
    {
        /// <summary>
        /// Destination rectangles on screen, one per part; only the first _partsCount entries are
        /// drawn.
        /// </summary>
        private Rectangle[] _rectsDest;
        /// <summary>
        /// Atlas slices index-matched with _rectsDest. This starts as a LoaderTextureFont array and
        /// may be replaced by a shorter copy in Create.
        /// </summary>
        private Rectangle[] _rectsSource;
        /// <summary>
        /// Three destination pieces for the shadow strip. They are always kept and moved, even when
        /// WithShadow is off, so turning the shadow on later draws it in place.
        /// </summary>
        private Rectangle[] _rectsShadow;

        private ButtonZoomableRadius _radius;
        private PanelType _type;
        private static Color _shadowColor = Color.Black;

        /// <summary>
        /// Цвет панели
        /// </summary>
        public Color Color;

        /// <summary>
        /// Number of parts drawn: 7 for FullRounded, 4 for Top, Bottom and ForPaymentList, and 1
        /// for Rectangle.
        /// </summary>
        private int _partsCount;

        private bool _withShadow;
        /// <summary>
        /// включает тень, но работает только с закруглением в 15 px
        /// </summary>
        public bool WithShadow
        {
            get => _withShadow;
            set
            {
                // Any other radius is refused with a warning, and the flag stays false.
                if (value)
                {
                    if (_radius == ButtonZoomableRadius.RoundedRect15)
                        _withShadow = true;
                    else
                    {
                        Logs.AppError.Warning("Нельзя применить тень к панели с радиусом скругления отличным от 15");
                        _withShadow = false;
                    }
                }
                else
                    _withShadow = false;
            }
        }

        /// <summary>
        /// Used by Clone, which fills every field itself instead of running Create.
        /// </summary>
        private Panel() { }

        /// <summary>
        /// Создать панель с закругленными рамками
        /// </summary>
        /// <param name="x">координата по Х верхнего левого угла панели</param>
        /// <param name="y">координата по У верхнего левого угла панели</param>
        /// <param name="width">ширина панели</param>
        /// <param name="height">высота панели</param>
        /// <param name="type">тип панели</param>
        /// <param name="radius">радиус скругления углов</param>
        public Panel(int x, int y, int width, int height, PanelType type = PanelType.FullRounded, ButtonZoomableRadius radius = ButtonZoomableRadius.RoundedRect15) : base()
        {
            _type = type;
            Rect = new Rectangle(x, y, width, height);
            _radius = radius;

            switch (radius)
            {
                case ButtonZoomableRadius.RoundedRect5:
                    _rectsSource = LoaderTextureFont.RoundedRect313Radius5;
                    break;
                case ButtonZoomableRadius.RoundedRect10:
                    _rectsSource = LoaderTextureFont.RoundedRect313Radius10;
                    break;
                case ButtonZoomableRadius.RoundedRect15:
                    _rectsSource = LoaderTextureFont.RoundedRect313Radius15;
                    break;
                case ButtonZoomableRadius.RoundedRect20:
                    _rectsSource = LoaderTextureFont.RoundedRect313Radius20;
                    break;
                case ButtonZoomableRadius.RoundedRect25:
                    _rectsSource = LoaderTextureFont.RoundedRect313Radius25;
                    break;
                case ButtonZoomableRadius.RoundedRect30:
                    _rectsSource = LoaderTextureFont.RoundedRect313Radius30;
                    break;
            }

            Create();
            Color = Color.White;
        }

        private void Create()
        {
            // Seven destination parts. Top keeps parts 0–3 and Bottom keeps parts 3–6, so part 3
            // is the middle band used by both.
            Rectangle[] temp = ControlHelper.SpliteRect313Destination(Rect, (int)_radius);

            switch (_type)
            {
                case PanelType.Bottom:
                    _partsCount = 4;
                    _rectsDest = new Rectangle[4];

                    _rectsDest[0] = temp[3];
                    _rectsDest[1] = temp[4];
                    _rectsDest[2] = temp[5];
                    _rectsDest[3] = temp[6];

                    // The middle band is stretched up by the radius over the dropped top row, so
                    // the top edge is drawn from the middle slice. With radius 15, Y moves up 15
                    // and Height grows by 15.
                    _rectsDest[0].Height += (int)_radius;
                    _rectsDest[0].Y -= (int)_radius;
                    // Source slices are narrowed once to match the four destination parts.
                    if (_rectsSource.Length == 7)
                        _rectsSource = new Rectangle[] { _rectsSource[3], _rectsSource[4], _rectsSource[5], _rectsSource[6] };
                    break;
                case PanelType.FullRounded:
                    _partsCount = 7;
                    _rectsDest = temp;
                    break;
                // A single part covering all of Rect, drawn with the middle slice.
                case PanelType.Rectangle:
                    _partsCount = 1;
                    _rectsDest = new Rectangle[] { Rect };
                    // The length check stops a later Resize from narrowing an already narrowed
                    // array, which would otherwise be indexed at [3] with only one element.
                    if (_rectsSource.Length == 7)
                        _rectsSource = new Rectangle[] { _rectsSource[3] };
                    break;
                case PanelType.ForPaymentList:
                    _partsCount = 4;
                    _rectsDest = new Rectangle[4];

                    // Same parts as Top, then all four are moved 10 px down. The source array
                    // stays at seven, and only its first four slices are drawn.
                    _rectsDest[0] = temp[0];
                    _rectsDest[1] = temp[1];
                    _rectsDest[2] = temp[2];
                    _rectsDest[3] = temp[3];
                    _rectsDest[3].Height += (int)_radius;

                    _rectsDest[0].Y += 10;
                    _rectsDest[1].Y += 10;
                    _rectsDest[2].Y += 10;
                    _rectsDest[3].Y += 10;
                    break;
                case PanelType.Top:
                    _partsCount = 4;
                    _rectsDest = new Rectangle[4];
                    _rectsDest[0] = temp[0];
                    _rectsDest[1] = temp[1];
                    _rectsDest[2] = temp[2];
                    _rectsDest[3] = temp[3];
                    // The middle band grows down by the radius over the dropped bottom row, so the
                    // bottom edge is drawn from the middle slice.
                    _rectsDest[3].Height += (int)_radius;
                    break;
            }

            // The shadow strip is 8 px wider on each side, starts 14 px above the bottom and is 35
            // px tall. For Rect (100, 100, 200, 50) it is (92, 136, 216, 35), split into three
            // pieces.
            _rectsShadow = ControlHelper.SpliteRect3x1(new Rectangle(Rect.X - 8, Rect.Y + Rect.Height - 14, Rect.Width + 16, 35), 20);
        }

        /// <summary>
        /// Очистить панель от дочерних элементов
        /// </summary>
        public void Clear()
        {
            Controls.Clear();
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (Visibled)
            {
                for (byte i = 0; i < _partsCount; i++)
                {
                    // Body parts come first, then the shadow, then the children through base.Draw.
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectsDest[i], _rectsSource[i], Color);
                }

                if (WithShadow)
                {
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectsShadow[0], LoaderTextureFont.Shadow[0], _shadowColor);
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectsShadow[1], LoaderTextureFont.Shadow[1], _shadowColor);
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectsShadow[2], LoaderTextureFont.Shadow[2], _shadowColor);
                }

                base.Draw(spriteBatch);
            }
        }

        public override bool ClickInControl()
        {
            // A hidden or disabled panel reports no click, and its children are not asked.
            if (!Enabled || !Visibled)
                return false;

            return base.ClickInControl();
        }

        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }

        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);

            // Only the drawn parts are moved, matching the loop in Draw.
            for (byte i = 0; i < _partsCount; i++)
            {
                _rectsDest[i].Offset(x, y);
            }

            _rectsShadow[0].Offset(x, y);
            _rectsShadow[1].Offset(x, y);
            _rectsShadow[2].Offset(x, y);

            for (int i = 0; i < Controls.Count; i++)
            {
                Controls[i].Offset(x, y);
            }
        }

        public override Control Clone()
        {
            Panel p = new Panel();
            p.Rect = Rect;
            p._radius = _radius;
            p._type = _type;
            // Source slices are shared by reference; Create only ever replaces this array and
            // never writes into it.
            p._rectsSource = _rectsSource;
            // The shadow array is copied, so each panel moves its own shadow.
            p._rectsShadow = (Rectangle[])_rectsShadow.Clone();
            p._partsCount = _partsCount;

            // Rectangles are structs, so copying the elements gives the clone its own parts to
            // offset.
            p._rectsDest = new Rectangle[_partsCount];
            for (byte i = 0; i < _partsCount; i++)
                p._rectsDest[i] = _rectsDest[i];

            p.Color = Color;
            // Set after _radius, so the setter's radius check sees the copied value.
            p.WithShadow = WithShadow;

            for (byte i = 0; i < Controls.Count; i++)
            {
                // The children are cloned, so offsetting either panel moves only its own children.
                // Add shifts a child by the panel's corner, so each clone is put back where its
                // original is.
                p.Controls.Add(Controls[i].Clone());
                p.Controls[i].SetPosition(Controls[i].Rect.X, Controls[i].Rect.Y);
            }

            return p;
        }

        /// <summary>   изменить размер панели   </summary>
        /// <param name="width">ширина</param>
        /// <param name="height">высота</param>
        public void Resize(int width, int height)
        {
            // Position is kept, and Create rebuilds the parts and shadow for the new size.
            // Children are not moved or resized.
            Rect.Width = width;
            Rect.Height = height;

            Create();
        }
    }

}
