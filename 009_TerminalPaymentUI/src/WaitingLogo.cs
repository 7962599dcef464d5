/*
 * Draws a waiting animation made of the big logo, cut into two parts, and an arc around it,
 * advancing one step per Draw call. In the Word phase the arc stays still while the right part
 * slides 2 px per frame away from the left part; once the gap passes 20 it reverses and the Circle
 * phase starts. In the Circle phase the arc grows to a full circle by 4 degrees a frame and
 * shrinks back. Then the Word phase slides the right part back, snaps it next to the left part and
 * pauses 60 frames before repeating.
 */
using Microsoft.Xna.Framework.Graphics;
using XNA.Controls;
using Microsoft.Xna.Framework;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    public class WaitingLogo
    {
        #region Constructor
        public WaitingLogo()
        {

            _arcCenter = new Vector2(85, 85);

            // The logo is split at x = 138: the left part keeps the first 138 px and the right
            // part the rest, drawn just after it.
            _logoSourceSis = LoaderTextureFont.GetRectangle("LogoBig");
            _logoSourceSis.Width = 138;


            _logoSourceTema = LoaderTextureFont.GetRectangle("LogoBig");
            _logoSourceTema.X += 138;
            _logoSourceTema.Width -= 138;

            _logoDestinationSis = new Vector2((_arcCenter.X * 2 - _logoSourceSis.Width) / 2, (_arcCenter.Y * 2 - 10 - _logoSourceSis.Height) / 2);
            _logoDestinationTema = _logoDestinationSis;
            _logoDestinationTema.X += _logoSourceSis.Width;

            // The final layout centers the whole logo on the window; the arc center is 85 right of
            // and 42 below that corner, and the left part is indented by (170 - 138) / 2 = 16.
            int centrW = (GraphicInstance.Window.Width - LoaderTextureFont.GetRectangle("LogoBig").Width) / 2;
            int centrH = (GraphicInstance.Window.Height - _logoSourceSis.Height) / 2;


            _arcCenter.X = centrW + 85;
            _arcCenter.Y = centrH + 42;
            _logoDestinationSis = new Vector2((170 - _logoSourceSis.Width) / 2 + centrW, centrH);


            Reset();
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Restarts the Word phase with a 100-degree arc from 40 degrees and the right part 1 px
        /// after the left part.
        /// </summary>
        public void Reset()
        {
            _deltaWord = 2;
            _deltaArcStart = -4;
            _deltaArcLength = 4;
            _arcStart = 40;
            _arcLength = 100;
            _nowMoving = NowMoving.Word;

            _logoDestinationTema = _logoDestinationSis;
            _logoDestinationTema.X += _logoSourceSis.Width + 1;
        }
        public void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }
        public void Draw(SpriteBatch spriteBatch)
        {
            switch (_nowMoving)
            {
                case NowMoving.Word:
                    DrawArc(spriteBatch);
                    MoveWord(spriteBatch);
                    break;
                case NowMoving.Circle:
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _logoDestinationSis, _logoSourceSis, Theme.Instance.Logo);
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _logoDestinationTema, _logoSourceTema, Theme.Instance.Logo);

                    MoveCircle2(spriteBatch);
                    break;
            }
        }
        #endregion

        #region Private Methods
        private void MoveWord(SpriteBatch spriteBatch)
        {
            // Past a 20 px gap the slide reverses and the Circle phase takes over; starting from a
            // 1 px gap at 2 px per frame, that takes 10 frames.
            if (_logoDestinationTema.X > _logoDestinationSis.X + _logoSourceSis.Width + 20)
            {
                _deltaWord = -2;
                _nowMoving = NowMoving.Circle;
            }
            else if (_logoDestinationTema.X < _logoDestinationSis.X + _logoSourceSis.Width)
            {//при переключении с одной надписи на другую, смещаем их друг относительно друга, чтоб небыло бликов
                _logoDestinationTema.X = _logoDestinationSis.X + _logoSourceSis.Width + 1;
                _deltaWord = 2;
                _pauseTime = 60;
            }
            spriteBatch.Draw(LoaderTextureFont.Atlas, _logoDestinationSis, _logoSourceSis, Theme.Instance.Logo);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _logoDestinationTema, _logoSourceTema, Theme.Instance.Logo);

            // While the pause counts down, the right part stays still.
            if (_pauseTime > 0)
                _pauseTime--;
            else
                _logoDestinationTema.X += _deltaWord;
        }
        /// <summary>
        /// Turns the arc by 4 degrees per call, wrapping below 0, and returns to the Word phase
        /// when the start angle is back at 40.
        /// </summary>
        private void MoveCircle(SpriteBatch spriteBatch)
        {
            _arcStart -= 4;
            if (_arcStart < 0) _arcStart += 360;
            if ((int)_arcStart == 40)
                _nowMoving = NowMoving.Word;
            DrawArc(spriteBatch);
        }
        /// <summary>
        /// Start falls and length grows by 4 together, so the arc's far end stays fixed while it
        /// extends to 360, which takes 65 frames from 100. Then it shrinks from a start of 40 until
        /// it is under 100, which restores the Word settings.
        /// </summary>
        private void MoveCircle2(SpriteBatch spriteBatch)
        {
            if (_arcLength >= 360)
            {
                _arcStart = 40;
                _arcLength = 360;
                _deltaArcStart = 0;
                _deltaArcLength = -4;
            }
            else if (_arcLength < 100)
            {
                _arcLength = 100;
                _deltaArcStart = -4;
                _deltaArcLength = 4;
                _nowMoving = NowMoving.Word;
            }
            DrawArc(spriteBatch);
            _arcStart += _deltaArcStart;
            _arcLength += _deltaArcLength;
            if (_arcStart < 0) _arcStart += 360;
        }

        /// <summary>
        /// Angles are kept in degrees and converted here; an 8 px arc at radius 85 is edged by 1 px
        /// arcs at alpha 150 (radii 77, 86) and alpha 50 (radii 76, 87).
        /// </summary>
        private void DrawArc(SpriteBatch spriteBatch)
        {
            float arcStart = MathHelper.ToRadians(_arcStart);
            float arcLength = MathHelper.ToRadians(_arcLength);
            Color color = Theme.Instance.Smile;

            Primitives2D.DrawArc(spriteBatch, _arcCenter, 85, 360, arcStart, arcLength, color, 8);
            color = new Color(color.R, color.G, color.B, (byte)150);
            Primitives2D.DrawArc(spriteBatch, _arcCenter, 77, 360, arcStart, arcLength, color, 1);
            Primitives2D.DrawArc(spriteBatch, _arcCenter, 86, 360, arcStart, arcLength, color, 1);
            color = new Color(color.R, color.G, color.B, (byte)50);
            Primitives2D.DrawArc(spriteBatch, _arcCenter, 76, 360, arcStart, arcLength, color, 1);
            Primitives2D.DrawArc(spriteBatch, _arcCenter, 87, 360, arcStart, arcLength, color, 1);
        }
        #endregion

        #region Fields
        private float _deltaWord,_arcStart,_arcLength,_deltaArcStart,_deltaArcLength;
        private Rectangle _logoSourceSis, _logoSourceTema;
        private Vector2 _logoDestinationSis, _logoDestinationTema;
        /// <summary>
        /// Frames left before the right part starts moving again.
        /// </summary>
        private int _pauseTime = 0;
        private Vector2 _arcCenter;
        private NowMoving _nowMoving;
        #endregion

        #region Properties
        #endregion

        #region Nested
        private enum NowMoving: byte
        {
            Word, Circle
        }
        #endregion
    }
}
