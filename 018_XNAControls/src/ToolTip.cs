/*
 * Shows a localized message in a rounded box, with an arrow pointing at a given rectangle from
 * above or below. The message fades in, hides after a timer, and can be closed early by a click.
 * Show computes the layout and resolves the text, then starts Activate on a pool thread. Once the
 * fade-in returns, a delay as long as the timer schedules Deactivate. One CancellationTokenSource
 * per Show links these steps: a new Show or a Close cancels it, which keeps a pending or running
 * fade-out from hiding the tooltip. The two faded colors are written by these background threads
 * and read by Draw.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static Terminal.Service.Loging.Logs;
using static Terminal.Entities.Extentions;

namespace XNA.Controls
{

    public class ToolTip : Control
    {
        private Rectangle[] _rectDestinations;
        private Rectangle _arrowSource;
        private Vector2 _arrowDestination;
        private SpriteEffects _arrowEffects;
        private string _text;
        private string _key;
        private Vector2 _textPosition;
        private bool _isPressed;
        private CancellationTokenSource _closingCancTokenSource;
        private Color _backgroundColorCalculated;
        private Color _textColorCalculated;
        public Color BackgroundColor;
        public Color TextColor;
        /// <summary>
        /// Format arguments are kept so that a language change can rebuild _text with the same
        /// values.
        /// </summary>
        private object[] _parameters;

        public ToolTip()
        {
            _arrowSource = LoaderTextureFont.GetRectangle("Label");
            _arrowDestination = new Vector2();
            // Both colors start fully transparent; Draw uses the calculated copies, not these
            // fields.
            BackgroundColor = new Color(Color.LightGray, 0);
            TextColor = new Color(Color.Black, 0);
            Font = Fonts.OpenSans14;
            Visibled = false;
            Rect = new Rectangle();
            _isPressed = false;
            ControlUtils.OnChangeLanguage += new System.Action<string>(Control_OnChangeLanguage);
        }

        public void Show(Vector2 parentVect, string key, params object[] parameters)
        {
            // A point becomes a zero-size rectangle, so the tip is centered on that point and
            // closes after 10 s.
            Show(new Rectangle((int)parentVect.X, (int)parentVect.Y, 0, 0), key, 10000, parameters);
        }

        public void Show(Rectangle parentRect, string key, int timer = 10000, params object[] parameters)
        {
            _key = key;
            _parameters = parameters;
            // If the tooltip is already up, its pending close is cancelled and its faded colors
            // are reset to transparent, so the new fade-in starts from nothing.
            if (Visibled)
            {
                _closingCancTokenSource.Cancel();
                _backgroundColorCalculated = new Color(BackgroundColor, 0);
                _textColorCalculated = new Color(TextColor, 0);
            }
            // The box is sized from what GetAllValuesByKey returns for the key, not from _text. A
            // later language change therefore replaces the text without resizing the box.
            Vector2 size = ControlHelper.TextCentering(ControlUtils.GetAllValuesByKey(key), Font);
            Control_OnChangeLanguage(ControlUtils.GlobalLang);
            Rect.Width = (int)size.X + 30;
            Rect.Height = (int)size.Y + 20;
            // Centers the box over the parent and lifts it 7 px above; a parent at X 100 with
            // width 200 and a 130 px wide box gives X 135. The box is then kept at least 10 px
            // inside the window's left and right edges.
            Rect.X = parentRect.X + (parentRect.Width - Rect.Width) / 2;
            Rect.Y = parentRect.Y - Rect.Height - 7;
            if (Rect.X < 10)
                Rect.X = 10;
            else if (Rect.X + Rect.Width + 10 > GraphicInstance.Window.Width)
                Rect.X = GraphicInstance.Window.Width - Rect.Width - 10;

            bool downArrow;
            // When the box would come within 10 px of the window top, it moves 7 px below the
            // parent. The arrow is then drawn unflipped at the parent's bottom instead of flipped
            // at its top.
            if (Rect.Y < 10)
            {
                downArrow = true;
                Rect.Y = parentRect.Y + parentRect.Height + 7;
            }
            else
                downArrow = false;

            // Splits the box into destination pieces that Draw pairs by index with
            // LoaderTextureFont.RoundedRect313Radius10.
            _rectDestinations = ControlHelper.SpliteRect313Destination(Rect, 10);

            _arrowDestination.X = parentRect.X + (parentRect.Width - _arrowSource.Width) / 2;
            if (downArrow)
            {
                _arrowDestination.Y = parentRect.Y + parentRect.Height - 8;
                _arrowEffects = SpriteEffects.None;
            }
            else
            {
                _arrowDestination.Y = parentRect.Y - 7;
                _arrowEffects = SpriteEffects.FlipVertically;
            }

            _textPosition = new Vector2(Rect.X + 15, Rect.Y + 10);

            _closingCancTokenSource = new CancellationTokenSource();
            CancellationToken closingToken = _closingCancTokenSource.Token;
            // The delay starts only after Activate's fade-in returns, so the tip stays up for the
            // timer plus the fade time. The inner continuation is bound to the captured
            // closingToken rather than the field. Cancelling before the delay ends therefore means
            // Deactivate never runs, and a later Show's new source cannot affect this chain.
            Task.Run(new System.Action(Activate))
                .ContinueWith(_ =>
                Task.Delay(timer).ContinueWith(__ => Deactivate(closingToken),
                closingToken));
        }

        public void Close()
        {
            // Cancelling stops any pending or running fade-out. The colors are reset to
            // transparent so the next Show fades in from zero.
            _closingCancTokenSource.Cancel();
            _backgroundColorCalculated = new Color(BackgroundColor, 0);
            _textColorCalculated = new Color(TextColor, 0);
            Visibled = false;
        }

        private void Activate()
        {
            Thread.CurrentThread.SetName("t_77");
            Visibled = true;
            // Below 40 FPS the fade is skipped and the tip turns opaque at once. Otherwise 84
            // steps of 10 ms raise the level from 3/255 to 252/255, followed by a final opaque
            // write.
            if (GraphicInstance.FPS < 40)
            {
                _backgroundColorCalculated = new Color(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B, (byte)255);
                _textColorCalculated = new Color(TextColor.R, TextColor.G, TextColor.B, (byte)255);
            }
            else
            {
                for (short i = 3; i < 255; i += 3)
                {
                    // Multiplying a Color by a float scales alpha together with red, green and
                    // blue, which gives a premultiplied fade.
                    _backgroundColorCalculated = new Color(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B) * (i / 255f);
                    _textColorCalculated = new Color(TextColor.R, TextColor.G, TextColor.B) * (i / 255f);
                    Thread.Sleep(10);
                }
                _backgroundColorCalculated = new Color(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B, (byte)255);
                _textColorCalculated = new Color(TextColor.R, TextColor.G, TextColor.B, (byte)255);
            }
        }

        private void Deactivate(CancellationToken token)
        {
            try
            {
                Thread.CurrentThread.SetName("t_78");
                // The same FPS rule applies in reverse: 84 steps from 252 down to 3. The token is
                // checked before each step and again before hiding, so a cancelled close leaves a
                // newer Show's visibility and text in place.
                if (GraphicInstance.FPS < 40)
                {
                    _backgroundColorCalculated = new Color(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B, (byte)0);
                    _textColorCalculated = new Color(TextColor.R, TextColor.G, TextColor.B, (byte)0);
                }
                else
                {
                    for (short i = 252; i > 0; i -= 3)
                    {
                        if (token.IsCancellationRequested)
                            return;
                        _backgroundColorCalculated = new Color(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B) * (i / 255f);
                        _textColorCalculated = new Color(TextColor.R, TextColor.G, TextColor.B) * (i / 255f);
                        Thread.Sleep(10);
                    }
                    _backgroundColorCalculated = new Color(BackgroundColor.R, BackgroundColor.G, BackgroundColor.B, (byte)0);
                    _textColorCalculated = new Color(TextColor.R, TextColor.G, TextColor.B, (byte)0);
                }
                if (token.IsCancellationRequested)
                    return;
                Visibled = false;
                // Clearing the text makes Draw skip the string until the next Show or language
                // change sets it again.
                _text = null;
            }
            catch (System.Exception ex)
            {
                // Any exception on this background thread is logged as a warning instead of
                // escaping into the task.
                AppError.Warning(ex.ToString());
            }
        }

        public override void SetPosition(int x, int y)
        {
            // Converts an absolute position into a shift from the current corner and moves every
            // piece through Offset.
            Offset(x - Rect.X, y - Rect.Y);
        }

        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            // Show builds _rectDestinations, so it must have run before Offset is called.
            for (byte i = 0; i < _rectDestinations.Length; i++)
                _rectDestinations[i].Offset(x, y);
            _arrowDestination.X += x;
            _arrowDestination.Y += y;
            _textPosition.X += x;
            _textPosition.Y += y;
        }

        private void Control_OnChangeLanguage(string lang)
        {
            // Without a key, as before the first Show, there is nothing to translate.
            if (string.IsNullOrEmpty(_key))
                return;
            _text = FormatText(ControlUtils.GetTextForLangAndKey(lang, _key), _parameters);
        }

        public override bool ClickInControl()
        {
            if (!Visibled || !Enabled)
                return false;
            // A left press inside the box marks it pressed and consumes the click. The next call
            // without such a press, after release or with the pointer moved out, closes the tip
            // and also consumes the click.
            if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed && Rect.Contains(InputManager.Instance.GetMousePosition()))
            {
                _isPressed = true;
                return true;
            }
            else if (_isPressed)
            {
                _isPressed = false;
                Close();
                return true;
            }
            return false;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled)
                return;
            // Draws one piece per source rectangle in RoundedRect313Radius10, so _rectDestinations
            // needs at least that many entries.
            for (byte i = 0; i < LoaderTextureFont.RoundedRect313Radius10.Length; i++)
                spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestinations[i], LoaderTextureFont.RoundedRect313Radius10[i], _backgroundColorCalculated);
            spriteBatch.Draw(LoaderTextureFont.Atlas, _arrowDestination, _arrowSource, _backgroundColorCalculated, 0, Vector2.Zero, 1f, _arrowEffects, 0f);
            // _text is read once into a local because Deactivate can set it to null on another
            // thread between the check and the draw.
            string text = _text;
            if (text != null)
                spriteBatch.DrawString(Font, text, _textPosition, _textColorCalculated);
        }
    }
}
