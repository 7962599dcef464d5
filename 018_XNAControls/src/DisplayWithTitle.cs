/*
 * Extends Display with a title string drawn to the left of the control's own text. The title is
 * either set directly or resolved from a localization key. Every path that changes the title text
 * or font does two things under _lockingObject: it recomputes _textIndent, which is the title
 * width plus 20 px, and it calls RefreshPosText so the base text starts after the title. It then
 * recomputes the title's own position. Language changes, click resets, moves and alignment changes
 * all feed back into that position refresh. Both Draw overloads paint the base first and the title
 * on top, faded by TransparencyTitleText.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    public class DisplayWithTitle : Display
    {
        private Vector2 _titlePosition = Vector2.Zero;
        private string _titleText = string.Empty;
        /// <summary>
        /// Localization key stored by SetTitle; while it is non-empty, each language change
        /// replaces _titleText with its translation.
        /// </summary>
        private string _titleKey;
        private SpriteFont _titleFont;
        public int DictionaryId { get; set; }
        public string SelectedKey { get; set; }
        public float TransparencyTitleText { get; set; }
        /// <summary>
        /// Hides the base property so that every alignment change also recomputes the title
        /// position.
        /// </summary>
        public new Align TextAlign
        {
            get { return base.TextAlign; }
            set
            {
                base.TextAlign = value;
                RefreshPosTitle();
            }
        }
        public string TitleText
        {
            get { return _titleText; }
            set
            {
                if (value == null)
                    value = string.Empty;
                // Null becomes empty, and the title is shortened with ReduceText to fit half the
                // control width, which leaves the other half for the text.
                _titleText = ReduceText(value, Font, Rect.Width / 2);
                lock (_lockingObject)
                {
                    // An empty title gives zero indent; otherwise the indent is the measured width
                    // plus 20 px, so a 90 px title makes the text start 110 px in.
                    _textIndent = string.IsNullOrEmpty(_titleText) ? 0 : (int)_titleFont.MeasureString(_titleText).X + 20;
                    RefreshPosText();
                }
                RefreshPosTitle();
            }
        }
        public SpriteFont TitleFont
        {
            get
            {
                return _titleFont;
            }
            set
            {
                // A null font is ignored and the previous font is kept.
                if (value != null)
                {
                    _titleFont = value;
                    lock (_lockingObject)
                    {
                        _textIndent = string.IsNullOrEmpty(_titleText) ? 0 : (int)_titleFont.MeasureString(_titleText).X + 20;
                        RefreshPosText();
                    }
                    RefreshPosTitle();
                }
            }
        }
        public Color TitleColor;

        public DisplayWithTitle(int x, int y, int width, int height = 60, Rectangle[] rectSource = null)
            : base(x, y, width, height, 255, rectSource)
        {
            _titleText = string.Empty;
            _titleFont = _font;
            TitleColor = TextColor;
            // A click reset can move or reshape the control, so the title is placed again.
            OnClickReset += new Action<Control>(control => RefreshPosTitle());
            // The static event holds this control only weakly, so it does not keep it alive
            // after it leaves the screen.
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.Control_OnChangeLanguage(lang));
            // The title is drawn at 47% of TitleColor by default; multiplying a Color by a float
            // scales all four channels.
            TransparencyTitleText = 0.47f;
        }

        private void RefreshPosTitle()
        {
            if (!string.IsNullOrEmpty(_titleText))
            {
                // Centers the title vertically and puts it 20 px from the left edge; with
                // Rect.Height 60 and a 24 px tall title, y is Rect.Y + 18. An empty title keeps
                // the old position, which Draw never uses in that case.
                int y = (int)((Rect.Height - _titleFont.MeasureString(_titleText).Y) / 2) + Rect.Y;
                _titlePosition = new Vector2(Rect.X + 20, y);
            }
        }

        public void SetTitle(string titleKey)
        {
            _titleKey = titleKey;
            // Resolves the key at once against the current global language instead of waiting for
            // the next language change.
            Control_OnChangeLanguage(ControlUtils.GlobalLang);
        }

        public string GetTitle()
        {
            // Returns the key, not the displayed translation.
            return _titleKey;
        }

        private void Control_OnChangeLanguage(string lang)
        {
            if (!string.IsNullOrEmpty(_titleKey))
            {
                _titleText = ReduceText(ControlUtils.GetTextForLangAndKey(lang, _titleKey), Font, Rect.Width / 2);
                lock (_lockingObject)
                {
                    _textIndent = string.IsNullOrEmpty(_titleText) ? 0 : (int)_titleFont.MeasureString(_titleText).X + 20;
                    RefreshPosText();
                }
                RefreshPosTitle();
            }
        }

        protected override void RefreshCursorPosition()
        {
            if (_actived && _useCursor)
            {
                Rectangle cursorPos;
                // With no text, the cursor sits 20 px past the title indent and is centered using
                // the height of "A". Otherwise it is placed at _posText plus the width of the text
                // before _cursorPosition, one pixel to the left.
                if (string.IsNullOrEmpty(_text))
                {
                    int cursorY = (int)((Rect.Height - _fontUsed.MeasureString("A").Y) / 2) + Rect.Y;
                    cursorPos = new Rectangle(Rect.X + _textIndent + 20, cursorY, 3, (int)_fontUsed.MeasureString("A").Y);
                }
                else
                {
                    cursorPos = new Rectangle((int)(_posText.X + _fontUsed.MeasureString(_text.Substring(0, (int)_cursorPosition)).X) - 1,
                    (int)_posText.Y, 3, (int)_fontUsed.MeasureString("A").Y);
                }
                // Trims one sixteenth of the height from the top and from the bottom; a 32 px
                // cursor becomes 28 px tall and starts 2 px lower.
                _cursor = new Rectangle(cursorPos.X, cursorPos.Y + cursorPos.Height / 16, cursorPos.Width, cursorPos.Height - cursorPos.Height / 8);
            }
        }

        public override void Offset(int x, int y)
        {
            base.Offset(x, y);
            // base.Offset moves the text, but _titlePosition is kept separately and must be
            // shifted as well.
            _titlePosition.X += x;
            _titlePosition.Y += y;
        }

        public override void Draw()
        {
            base.Draw(GraphicInstance.SpriteBatch);
            // The title is drawn after the base so that it lies over whatever the base paints.
            if (!string.IsNullOrEmpty(_titleText))
                GraphicInstance.SpriteBatch.DrawString(_titleFont, _titleText, _titlePosition, TitleColor * TransparencyTitleText);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            base.Draw(spriteBatch);
            if (!string.IsNullOrEmpty(_titleText))
                spriteBatch.DrawString(_titleFont, _titleText, _titlePosition, TitleColor * TransparencyTitleText);
        }
    }
}
