/*
 * A text label that re-resolves its text on every change. A key starting with '~' is translated
 * for the current language, arguments are formatted in, and an optional formatter rewrites the
 * result. The measured size then becomes Rect's width and height, while MaxRect keeps the largest
 * size seen so far. Draw renders the text line by line, with alignment, rotation and an optional
 * timed colour fade.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// Текстовая метка. Ключи, начинающиеся с "~", переводятся через ControlUtils и
    /// обновляются при смене языка; Rect - размер текущего текста.
    /// </summary>
    public class Label : Control
    {
        private string _key = string.Empty;
        private object[] _args = new object[0];
        private string _text = string.Empty;
        private Func<string, string> _formatter;
        private Color _lerpFrom, _lerpTo;
        private uint _lerpStart;
        private int _lerpDuration;

        public Color Color;
        public float Angle { get; set; }
        public double LineSpacing { get; set; } = 1;
        public Align Align { get; set; }
        /// <summary>Ширина, в которой выравнивается текст (0 - без выравнивания).</summary>
        public int MaxWidth { get; set; }
        public Rectangle MaxRect { get; private set; }

        public Label(int x, int y, Color color, SpriteFont font)
        {
            Rect = new Rectangle(x, y, 0, 0);
            MaxRect = Rect;
            Color = color;
            _font = font;
            // Only translated keys are refreshed when the language changes; literal text stays as
            // set.
            ControlUtils.SubscribeLanguageChange(this, (label, lang) => { if (label._key.StartsWith("~", StringComparison.Ordinal)) label.Refresh(); });
        }

        public override SpriteFont Font
        {
            get => _font;
            // Setting the font re-measures the text, so Rect follows the new font.
            set { _font = value; Refresh(); }
        }

        public void SetText(string keyOrText, params object[] args)
        {
            _key = keyOrText ?? string.Empty;
            _args = args ?? new object[0];
            Refresh();
        }

        public void SetSpecialFormatter(Func<string, string> formatter)
        {
            _formatter = formatter;
            Refresh();
        }

        public string GetTextValue() => _text;

        private void Refresh()
        {
            // A formatter may set Font, whose setter calls Refresh again
            if (_refreshing) return;
            // The flag is reset in finally, so an exception from a lookup or formatter does not
            // leave the label unable to refresh again.
            _refreshing = true;
            try { RefreshText(); } finally { _refreshing = false; }
        }

        private bool _refreshing;

        private void RefreshText()
        {
            // The formatter gets the text as shown (translated, arguments put in): callers measure it.
            string text = _key.StartsWith("~", StringComparison.Ordinal) ? ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, _key) : _key;
            // FormatText runs only when arguments were given, and a null translation becomes empty
            // first.
            if (_args.Length > 0) text = FormatText(text ?? string.Empty, _args);
            // A null from the formatter or the lookup ends up as empty, so _text is never null and
            // Measure and Draw can read its Length.
            _text = (_formatter != null ? _formatter(text) : text) ?? string.Empty;
            var size = Measure();
            Rect.Width = (int)size.X;
            Rect.Height = (int)size.Y;
            // MaxRect only grows; e.g. texts measuring 120x30 and then 80x30 leave Rect at 80x30
            // but MaxRect at 120x30.
            MaxRect = new Rectangle(MaxRect.X, MaxRect.Y, Math.Max(MaxRect.Width, Rect.Width), Math.Max(MaxRect.Height, Rect.Height));
        }

        private Vector2 Measure()
        {
            if (_font == null || _text.Length == 0) return Vector2.Zero;
            var lines = _text.Split('\n');
            float w = 0;
            foreach (var line in lines) w = Math.Max(w, _font.MeasureString(line).X);
            // Width is the widest line. Height counts the first line at the full font spacing and
            // each further line at LineSpacing times it; e.g. spacing 20, three lines and
            // LineSpacing 1.5 give 20*(1+2*1.5) = 80.
            return new Vector2(w, (float)(_font.LineSpacing * (1 + (lines.Length - 1) * LineSpacing)));
        }

        public void SetLerpColor(Color to, int durationMs, float start = 0)
        {
            _lerpFrom = Color;
            _lerpTo = to;
            _lerpDuration = durationMs;
            // The fade runs from the current Color, and backdating the start lets it begin
            // partway; e.g. start 0.5 with 1000 ms begins already halfway.
            _lerpStart = GraphicInstance.TotalMilliseconds - (uint)(start * durationMs);
        }

        // Вложенные контролы (значки рядом с текстом) двигаются вместе с меткой.
        public override void SetPosition(int x, int y) => Offset(x - Rect.X, y - Rect.Y);

        public override void Offset(int x, int y)
        {
            var m = MaxRect;
            m.Offset(x, y);
            MaxRect = m;
            Rect.Offset(x, y);
            for (int i = 0; i < Controls.Count; i++)
                Controls[i].Offset(x, y);
        }

        public override Control Clone()
        {
            var label = (Label)MemberwiseClone();
            label.Controls = new MyList(label);
            return label;
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            base.Draw(spriteBatch);
            if (_font == null || _text.Length == 0) return;
            var color = Color;
            if (_lerpDuration > 0)
            {
                // t is the elapsed fraction; it is clamped for the blend but tested unclamped
                // below.
                float t = (GraphicInstance.TotalMilliseconds - _lerpStart) / (float)_lerpDuration;
                color = Color.Lerp(_lerpFrom, _lerpTo, MathHelper.Clamp(t, 0, 1));
                // Once the fade completes, the target becomes Color and the fade is switched off,
                // so later frames draw the plain colour.
                if (t >= 1) { Color = _lerpTo; _lerpDuration = 0; }
            }
            var lines = _text.Split('\n');
            float y = Rect.Y;
            float rotation = MathHelper.ToRadians(Angle);
            for (int i = 0; i < lines.Length; i++)
            {
                float x = Rect.X;
                // Alignment uses MaxWidth when it is set, otherwise the text's own widest line;
                // e.g. Center with width 200 and a 150-wide line shifts that line by 25.
                int width = MaxWidth > 0 ? MaxWidth : Rect.Width;
                float lineWidth = _font.MeasureString(lines[i]).X;
                if (Align == Align.Center) x += (width - lineWidth) / 2;
                else if (Align == Align.Right) x += width - lineWidth;
                // When rotated, each line's offset from Rect's top-left corner is rotated about
                // that corner, so the whole block turns as one.
                var pos = Angle == 0 ? new Vector2(x, y) : new Vector2(Rect.X, Rect.Y) + Vector2.Transform(new Vector2(x - Rect.X, y - Rect.Y), Matrix.CreateRotationZ(rotation));
                spriteBatch.DrawString(_font, lines[i], pos, color, rotation, Vector2.Zero, 1f, SpriteEffects.None, 0);
                // The line step matches Measure: font spacing times LineSpacing.
                y += (float)(_font.LineSpacing * LineSpacing);
            }
        }
    }
}
