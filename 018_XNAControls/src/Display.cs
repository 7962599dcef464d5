/*
 * Single-line text field drawn as a stretched rounded or elliptical background with an optional
 * clear button, a blinking cursor and an optional mask. Every edit (InsertSymbol, InsertText,
 * Backspace, DeleteSymbol, the Text setter) changes _text under _lockingObject and then calls
 * RefreshPosText. That method picks a fitting font, may break the drawn copy onto a second line,
 * aligns it and calls RefreshCursorPosition to rebuild the cursor rectangle; TextOnChanged fires
 * after the layout is refreshed. ClickInControl turns a press followed by a later call into focus,
 * cursor placement and the click events, and Draw only reads the layout fields these methods leave
 * behind.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using static Terminal.Service.Loging.Logs;
using Thread = System.Threading.Thread;

namespace XNA.Controls
{
    public partial class Display : Control, ITextEditor
    {
        /// <summary>
        /// The text as typed, already cut to MaxLength by every edit path; the cursor position and
        /// click hit-testing are measured against this string, not the drawn copy.
        /// </summary>
        protected string _text;
        /// <summary>
        /// The text as drawn: _text with the line break RefreshPosText inserts when it wraps.
        /// </summary>
        private string _textDrawn;
        /// <summary>
        /// Top-left of the drawn text, set by RefreshPosText from the alignment and moved by
        /// Offset.
        /// </summary>
        protected Vector2 _posText;
        /// <summary>
        /// Static, so a single cursor rectangle is shared by every Display; whichever instance last
        /// ran RefreshCursorPosition with a cursor shown decides where it sits.
        /// </summary>
        protected static Rectangle _cursor;

        /// <summary>
        /// Extra left space in pixels, subtracted from the width available to text and added to the
        /// left and centre positions.
        /// </summary>
        protected int _textIndent;
        private Align _textAlign;
        private Button _butClearAll;
        /// <summary>
        /// Index into _text where the next character goes, from 0 to _text.Length; ushort matches
        /// MaxLength.
        /// </summary>
        protected ushort _cursorPosition;
        protected bool _actived;
        protected bool _useCursor;
        /// <summary>
        /// Guards _text, _cursorPosition and the layout fields; edits, the Text, Font and TextAlign
        /// setters, MoveCursorEnd and click placement all take it.
        /// </summary>
        protected object _lockingObject;
        private string _mask;

        private Rectangle[] _rectSource;
        private Rectangle[] _rectDestinations;
        private bool _isPressed;
        private FontWrapper _fontWrapper;
        protected SpriteFont _fontUsed;
        /// <summary>
        /// Null while the text fits; when RefreshPosText breaks the text it holds the UseCursor
        /// value from before it switched the cursor off, so it can be restored once the text fits
        /// again.
        /// </summary>
        private bool? _useCursorLastValue;

        public Color TextColor;
        public Color BackColor;
        public bool CursorOnlyToEnd;

        public event Action<Control> TextOnChanged;

        public string Mask
        {
            get
            {
                return _mask;
            }
            set
            {
                // Null is stored as an empty string, which Draw treats as no mask.
                if (String.IsNullOrEmpty(value))
                    _mask = "";
                else
                    _mask = value;
            }
        }
        public string Text
        {
            get
            {
                return _text;
            }
            set
            {
                lock (_lockingObject)
                {
                    // Null becomes empty and longer input is cut to MaxLength, so with MaxLength 5
                    // the value "abcdefg" is stored as "abcde".
                    if (value == null)
                        _text = String.Empty;
                    else if (value.Length > MaxLength)
                        _text = value.Substring(0, MaxLength);
                    else
                        _text = value;

                    // A new value always puts the cursor after its last character.
                    _cursorPosition = (ushort) _text.Length;
                    // Layout is skipped while no font wrapper exists.
                    if (_fontWrapper != null) RefreshPosText();
                    TextOnChanged?.Invoke(this);
                }
            }
        }
        public ushort MaxLength { get; set; }
        public override SpriteFont Font
        {
            get
            {
                // Returns the configured font; the font actually drawn is _fontUsed, which
                // RefreshPosText may replace with a different fitted font.
                return _fontWrapper.Font;
            }
            set
            {
                lock (_lockingObject)
                {
                    _fontWrapper = ControlHelper.GetFontWrapper(value);
                    // A new font changes text width and height, so position and cursor are
                    // recomputed under the same lock.
                    RefreshPosText();
                }
            }
        }
        public bool UseResetButton
        {
            get { return  this._butClearAll.Visibled; }
            set { this._butClearAll.Visibled = value; }
        }
        public bool UseCursor
        {
            get
            {
                return _useCursor;
            }
            set
            {
                // Turning the cursor on places it at the end of the text.
                _useCursor = value;
                if (value)
                {
                    _cursorPosition = (ushort) _text.Length;
                    RefreshCursorPosition();
                }
            }
        }
        public Align TextAlign
        {
            get
            {
                return _textAlign;
            }
            set
            {
                lock (_lockingObject)
                {
                    _textAlign = value;
                    // Changing alignment also moves the cursor to the end before the text is
                    // repositioned.
                    _cursorPosition = (ushort) _text.Length;
                    RefreshPosText();
                }
            }
        }
        public bool Actived
        {
            get
            {
                return _actived;
            }
            set
            {
                _actived = value;
                // The cursor rectangle is only rebuilt while active, so it is refreshed whenever
                // the flag changes.
                RefreshCursorPosition();
            }
        }

        public int PaddingRight { get; set; }
        public event Action<Control> OnClickSync;
        public event Action<Control> OnClickAsync;
        public event Action<Control> OnClickReset;
        
        public Display(int x, int y, int width, int height = 60, ushort maxQuantity = 255, Rectangle[] rectSource = null)
        {
            _lockingObject = new object();

            // Heights below 59 are forced to 60 and drawn as a three-piece ellipse with 30 px
            // ends; taller fields use nine-piece rounded rectangles with a radius of 20 or the
            // width of the first supplied source piece.
            if (height < 59)
            {
                Rect = new Rectangle(x, y, width, 60);
                _rectSource = SpliteRect3(LoaderTextureFont.GetRectangle("Ellipse"), 30);
                _rectDestinations = SpliteRect3(Rect, 30);
            }
            else
            {
                Rect = new Rectangle(x, y, width, height);
                if (rectSource == null)
                {
                    _rectDestinations = ControlHelper.SpliteRect313Destination(Rect, 20);
                    _rectSource = LoaderTextureFont.RoundedRect313Radius20;
                }
                else
                {
                    _rectDestinations = ControlHelper.SpliteRect313Destination(Rect, rectSource[0].Width);
                    _rectSource = rectSource;
                }
            }

            
            var rectCrossIcon =  LoaderTextureFont.GetRectangle("IconError");
            // The clear button is right-aligned 12 px inside the field and centred vertically on
            // the height argument.
            _butClearAll = new Button(x + width - rectCrossIcon.Width - 12, y + (height - rectCrossIcon.Height) / 2, rectCrossIcon.Width, rectCrossIcon.Height, rectCrossIcon);
            _butClearAll.Name = "clear display";
            _butClearAll.BackColor = Color.Black;
            _butClearAll.Visibled = false;
            // Clearing goes through the Text setter, so TextOnChanged fires before OnClickReset.
            _butClearAll.OnClickSync += (control) =>
            {
                Text = string.Empty;
                OnClickReset?.Invoke(this);
            };

            _textAlign = Align.Center;
            _cursorPosition = 0;
            _useCursor = false;
            _fontUsed = Fonts.OpenSans18;
            _fontWrapper = ControlHelper.GetFontWrapper(_fontUsed);
            _text = String.Empty;
            _textIndent = 0;
            TextColor = XNA.Themes.Theme.Instance.TextColorDisplay;
            BackColor = XNA.Themes.Theme.Instance.BgColorDisplay;
            UseResetButton = false;
            PaddingRight = 0;
            MaxLength = maxQuantity;
        }

        /// <summary>
        /// Lays out _text: fits a font into the available width, breaks the drawn copy when even
        /// that fails, then sets _posText by alignment and refreshes the cursor.
        /// </summary>
        protected void RefreshPosText()
        {
            // Empty text needs no measuring; only the cursor, which then sits in the middle, is
            // updated.
            if (String.IsNullOrEmpty(_text))
            {
                RefreshCursorPosition();
                return;
            }

            // Line breaks from an earlier layout are removed so the width is measured on one line.
            string textCopy = _text.Replace(Environment.NewLine, "");
            // Width left for text: 20 px each side, the indent, the clear button plus 32 px when
            // shown, and the right padding. Width 400 with no button gives 400 - 20 - 0 - 20 - 0 =
            // 360; with a 32 px button it gives 400 - 20 - 64 = 316.
            int textWidthMax = Rect.Width - 20 - _textIndent - (UseResetButton ? _butClearAll.Rect.Width + 32 : 20) - PaddingRight;
            if (!ControlHelper.GetMatchedFont(textCopy, _fontWrapper.Size, textWidthMax, _fontWrapper.Style, out SpriteFont fontUsed))
            {
                // Shortens the text one character at a time from the end; the first prefix
                // narrower than textWidthMax decides where the line break goes, so the first line
                // is as long as fits.
                for (int i = textCopy.Length; i > 0; )
                {
                    string tmp = textCopy.Substring(0, --i);
                    if (fontUsed.MeasureString(tmp).X < textWidthMax)
                    {
                        textCopy = textCopy.Insert(i, Environment.NewLine);
                        // Only the first break saves UseCursor and hides the cursor; later breaks
                        // leave the saved value alone.
                        if (!_useCursorLastValue.HasValue)
                        {
                            _useCursorLastValue = UseCursor;
                            UseCursor = false;
                        }
                        break;
                    }
                }
            }
            else
            {
                // Once the text fits on one line again, the saved cursor setting is restored and
                // cleared.
                if (_useCursorLastValue.HasValue)
                {
                    UseCursor = _useCursorLastValue.Value;
                    _useCursorLastValue = null;
                }
            }

            lock (_lockingObject)
            {
                // Only the drawn copy takes the inserted newline; _text stays as typed.
                _textDrawn = textCopy;
                _fontUsed = fontUsed;

                float widthText = _fontUsed.MeasureString(_textDrawn).X;
                // Centres vertically: with Rect.Height 60 and a text height of 24 the top is
                // Rect.Y + 18; "A" stands in for the height of empty text.
                int posY = (int) (Rect.Height - _fontUsed.MeasureString(String.IsNullOrEmpty(_textDrawn) ? "A" : _textDrawn).Y) / 2 + Rect.Y;

                int deltaShift;
                switch (_textAlign)
                {
                    case Align.Center:
                        deltaShift = UseResetButton ? _butClearAll.Rect.Width / 2 + 6 : 0;
                        // Centres in the width minus the padding, shifted right by half the indent
                        // and left by half the button plus 6 px when the button is shown. Width
                        // 400, text 100, no button, no indent: X = Rect.X + 150.
                        _posText = new Vector2((Rect.Width - widthText + _textIndent - PaddingRight) / 2 + Rect.X - deltaShift, posY);
                        break;
                    case Align.Right:
                        deltaShift = UseResetButton ? _butClearAll.Rect.Width + 32 : 20;
                        // Right edge of the text sits 20 px inside the field, or the button width
                        // plus 32 px inside when the button is shown, minus the padding.
                        _posText = new Vector2(Rect.X + Rect.Width - widthText - deltaShift - PaddingRight, posY);
                        break;
                    case Align.Left:
                        _posText = new Vector2(Rect.X + 20 + _textIndent, posY);
                        break;
                }

                RefreshCursorPosition();
            }
        }
        /// <summary>
        /// Rebuilds _cursor only while the field is active and uses a cursor; otherwise the last
        /// rectangle stays as it was.
        /// </summary>
        protected virtual void RefreshCursorPosition()
        {
            if (_actived && _useCursor)
            {
                Rectangle rectCursor;
                // With no text the cursor goes to the horizontal middle, or to the middle of the
                // area left of the clear button when the button is shown.
                if (String.IsNullOrEmpty(_text))
                {
                    var posY = (int)(Rect.Height - _fontUsed.MeasureString("A").Y) / 2 + Rect.Y;
                    if (UseResetButton)
                        rectCursor = new Rectangle(Rect.X + (Rect.Width - _butClearAll.Rect.Width - 12)/ 2, posY, 3, (int)_fontUsed.MeasureString("A").Y);
                    else
                        rectCursor = new Rectangle(Rect.X + Rect.Width / 2, posY, 3, (int)_fontUsed.MeasureString("A").Y);
                }
                else
                {
                    // Clamps a position past the end back to the length before measuring the
                    // prefix.
                    if (_cursorPosition > _text.Length)
                        _cursorPosition = (ushort)_text.Length;
                    // The cursor is a 3 px bar just left of the end of the prefix before it, as
                    // tall as the letter "A".
                    rectCursor = new Rectangle((int)(_posText.X + _fontUsed.MeasureString(_text.Substring(0, _cursorPosition)).X) - 1, (int)_posText.Y, 3, (int)_fontUsed.MeasureString("A").Y);
                }
                // Trims 1/16 of the height at top and bottom: a 32 px bar becomes 28 px starting 2
                // px lower.
                _cursor = new Rectangle(rectCursor.X, rectCursor.Y + rectCursor.Height / 16, rectCursor.Width, rectCursor.Height - rectCursor.Height / 8);
            }
        }
        public void InsertSymbol(char text)
        {
            lock (_lockingObject)
            {
                if (_useCursor)
                {
                    // At the end the character is appended; otherwise it is placed between the
                    // text left and right of the cursor.
                    if (_cursorPosition == _text.Length)
                        _text += text.ToString();
                    else
                    {
                        var textLeftToCursor = _text.Substring(0, _cursorPosition);
                        var textRightToCursor = _text.Substring(_cursorPosition, _text.Length - _cursorPosition);
                        _text = textLeftToCursor + text + textRightToCursor;
                    }
                }
                else _text += text.ToString();
                // Input beyond MaxLength is cut from the end, so a full field keeps its text and
                // drops the rest.
                if (_text.Length > MaxLength) _text = _text.Substring(0, MaxLength);
                _cursorPosition++;
                RefreshPosText();
                TextOnChanged?.Invoke(this);
            }
        }
        public void InsertText(string text)
        {
            lock (_lockingObject)
            {
                if (_useCursor)
                {
                    if (_cursorPosition == _text.Length)
                        _text += text;
                    else
                    {
                        var textLeftToCursor = _text.Substring(0, _cursorPosition);
                        var textRightToCursor = _text.Substring(_cursorPosition, _text.Length - _cursorPosition);
                        _text = textLeftToCursor + text + textRightToCursor;
                    }
                }
                else _text += text;
                if (_text.Length > MaxLength) _text = _text.Substring(0, MaxLength);
                // The cursor moves by the inserted length only if it was still inside the new
                // text: "ab" with the cursor at 2 plus "cd" gives "abcd" and cursor 4.
                if (_cursorPosition < _text.Length) _cursorPosition += (ushort) text.Length;
                RefreshPosText();
                TextOnChanged?.Invoke(this);
            }
        }
        /// <summary>
        /// Returns false when there is nothing to remove: cursor at 0 with a cursor, or empty text
        /// without one.
        /// </summary>
        public bool Backspace()
        {
            lock (_lockingObject)
            {
                if (_useCursor)
                {
                    if (_cursorPosition == 0)
                        return false;

                    if (_cursorPosition == _text.Length)
                    {
                        _cursorPosition--;
                        _text = _text.Substring(0, _text.Length - 1);
                    }
                    else
                    {
                        // Removes the character before the cursor: "abc" with the cursor at 1
                        // becomes "bc" with the cursor at 0.
                        _cursorPosition--;
                        var textLeftToCursor = _text.Substring(0, _cursorPosition);
                        var textRightToCursor = _text.Substring(_cursorPosition + 1, _text.Length - _cursorPosition- 1);
                        _text = textLeftToCursor + textRightToCursor;
                    }
                }
                else
                {
                    if (_text.Length == 0)
                        return false;

                    _text = _text.Substring(0, _text.Length - 1);
                }

                // A trailing "\n" is also removed, so one Backspace can remove two characters.
                if (_text.EndsWith("\n"))
                    _text = _text.Substring(0, _text.Length - 1);

                RefreshPosText();
                TextOnChanged?.Invoke(this);
            }
            return true;
        }
        /// <summary>
        /// Removes the character right of the cursor and leaves the cursor where it is; nothing
        /// happens without a cursor or at the end.
        /// </summary>
        public void DeleteSymbol()
        {
            if (!_useCursor) return;
            if (_cursorPosition == _text.Length) return;
            lock (_lockingObject)
            {
                if (_cursorPosition == 0)
                {
                    _text = _text.Substring(1, _text.Length - 1);
                }
                else
                {
                    var textLeftToCursor = _text.Substring(0, _cursorPosition);
                    var textRightToCursor = _text.Substring(_cursorPosition + 1, _text.Length - _cursorPosition - 1);
                    _text = textLeftToCursor + textRightToCursor;
                }
                RefreshPosText();
                TextOnChanged?.Invoke(this);
            }
        }
        public void ClearText()
        {
            // The Text setter already fires TextOnChanged and puts the cursor at 0 for empty text.
            Text = String.Empty;
            _cursorPosition = 0;
        }
        
        public void MoveCursorLeft()
        {
            if (_cursorPosition > 0)
                _cursorPosition--;
            RefreshCursorPosition();
        }
        public void MoveCursorRight()
        {
            if (_cursorPosition < _text.Length)
                _cursorPosition++;
            RefreshCursorPosition();
        }
        public void MoveCursorHome()
        {
            _cursorPosition = 0;
            RefreshCursorPosition();
        }
        public void MoveCursorEnd()
        {
            lock (_lockingObject)
            {
                if (!String.IsNullOrEmpty(_text))
                    _cursorPosition = (ushort) _text.Length;
                else
                    _cursorPosition = 0;
                RefreshCursorPosition();
            }
        }
        /// <summary>
        /// Single-line field, so vertical movement and new lines do nothing.
        /// </summary>
        public void MoveCursorUp() { }
        public void MoveCursorDown() { }
        public void NewLine() { }
        
        /// <summary>
        /// Moves the background pieces, clear button, text position, cursor and children by the
        /// same amount so no layout refresh is needed.
        /// </summary>
        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            for (byte i = 0; i < _rectDestinations.Length; i++)
                _rectDestinations[i].Offset(x, y);
            _butClearAll.Offset(x, y);
            _posText.X += x;
            _posText.Y += y;
            if (UseCursor)
                _cursor.Offset(x, y);
            for (byte i = 0; i < this.Controls.Count; i++)
                this.Controls[i].Offset(x, y);
        }
        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }
        /// <summary>
        /// Returns true when the clear button takes the click, on a new press inside the field, or
        /// when a release places the cursor.
        /// </summary>
        public override bool ClickInControl()
        {
            if (!Enabled) return false;
            if (!Visibled) return false;

            bool result = false;
            if (this._butClearAll.ClickInControl())
                return true;
            if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
            {
                // A press inside the field only records _isPressed; the action happens on a later
                // call.
                if (Rect.Contains(InputManager.Instance.GetMousePosition()) && !_isPressed)
                {
                    _isPressed = true;
                    return true;
                }
            }

            // The next call after the press, with the button still down or not, clears _isPressed;
            // if the mouse is inside, it focuses this field, may move the cursor and raises the
            // click events.
            if (_isPressed)
            {
                _isPressed = false;
                Point mousePos = InputManager.Instance.GetMousePosition();
                if (Rect.Contains(mousePos))
                {
                    FocusedTextEditor = this;
                    if (_useCursor)
                    {
                        lock (_lockingObject)
                        {
                            _cursorPosition = (ushort) _text.Length;
                            if (!CursorOnlyToEnd)
                            {
                                // Picks the first prefix whose end lies right of the mouse and
                                // places the cursor one before it. Text "abc" with 10 px letters
                                // at X 100 and mouse X 115: i = 2 gives 115 - 120 < 0, so the
                                // cursor goes to 1. If no prefix ends past the mouse the cursor
                                // stays at the end.
                                for (ushort i = 0; i <= _text.Length; i++)
                                {
                                    if (mousePos.X - (_posText.X + _fontUsed.MeasureString(_text.Substring(0, i)).X) < 0)
                                    {
                                        _cursorPosition = i - 1 < 0 ? (ushort)0 : (ushort)(i - 1);
                                        break;
                                    }
                                }
                                RefreshCursorPosition();
                                result = true;
                            }
                        }
                    }

                    Click();
                }
            }
            return result;
        }
        /// <summary>
        /// OnClickAsync runs on a new background thread, where exceptions are logged as warnings;
        /// OnClickSync runs afterwards on the calling thread, so the two can overlap.
        /// </summary>
        private void Click()
        {
            if (OnClickAsync != null)
                new Thread(() =>
                {
                    try
                    {
                        OnClickAsync(this);
                    }
                    catch (Exception e)
                    {
                        AppError.Warning(e.ToString());
                    }
                })
                {
                    IsBackground = true,
                    Name = Thread.CurrentThread.Name + "/t_67 " + Name
                }.Start();
            OnClickSync?.Invoke(this);
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            // Each background piece is tinted with BackColor; the source and destination arrays
            // are used pairwise by index.
            for (byte destPosition = 0; destPosition < _rectSource.Length; destPosition++)
                spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestinations[destPosition], _rectSource[destPosition], BackColor);

            _butClearAll.Draw(spriteBatch);
            if (!String.IsNullOrEmpty(Text))
            {
                // A non-empty mask is drawn instead of the text, but only while there is text.
                if (!String.IsNullOrEmpty(_mask))
                    spriteBatch.DrawString(_fontUsed, _mask, _posText, TextColor);
                else
                    spriteBatch.DrawString(_fontUsed, _textDrawn, _posText, TextColor);
            }

            // The cursor blinks on a 333 ms step of GraphicInstance.TotalMilliseconds and is drawn
            // only on odd steps.
            if (Actived && _useCursor && GraphicInstance.TotalMilliseconds / 333 % 2 == 1)
                Primitives2D.FillRectangle(spriteBatch, _cursor, TextColor);

            base.Draw(spriteBatch);
            // A disabled field is covered by the same pieces again in half-transparent grey.
            if (!Enabled)
                for (byte destPosition = 0; destPosition < _rectSource.Length; destPosition++)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestinations[destPosition], _rectSource[destPosition], Color.FromNonPremultiplied(128, 128, 128, 128));
        }
        /// <summary>
        /// Splits a rectangle into left end, middle and right end. Rectangle (0, 0, 200, 60) with
        /// corner 30 gives (0, 0, 30, 60), (30, 0, 140, 60) and (170, 0, 30, 60).
        /// </summary>
        protected Rectangle[] SpliteRect3(Rectangle rectSource, int cornerSize)
        {
            Rectangle[] rectDestination = new Rectangle[3];
            rectDestination[0] = new Rectangle(rectSource.X, rectSource.Y, cornerSize, rectSource.Height);
            rectDestination[1] = new Rectangle(rectSource.X + cornerSize, rectSource.Y, rectSource.Width - cornerSize * 2, rectSource.Height);
            rectDestination[2] = new Rectangle(rectSource.X + rectSource.Width - cornerSize, rectSource.Y, cornerSize, rectSource.Height);
            return rectDestination;
        }

        public override Control Clone()
        {
            // Text is set before Font and TextAlign, whose setters each lay it out again.
            var display = new Display(Rect.X, Rect.Y, Rect.Width, Rect.Height, MaxLength);
            display.Text = Text;
            display.BackColor = BackColor;
            display.TextColor = TextColor;
            display.Enabled = Enabled;
            display.Font = Font;
            display.TextAlign = TextAlign;
            display.UseCursor = UseCursor;
            display.UseResetButton = UseResetButton;
            display.Visibled = Visibled;

            display._cursorPosition = _cursorPosition;
            // The clone keeps its own clear button and a copy of the destination rectangles, so
            // offsetting one display does not move the other.
            display._butClearAll.SetPosition(_butClearAll.Rect.X, _butClearAll.Rect.Y);
            display._rectDestinations = (Rectangle[]) _rectDestinations.Clone();
            // The source array is shared, since only the constructor assigns it.
            display._rectSource = _rectSource;
            display._posText = _posText;
            return display;
        }
    }
}
