/*
 * Scrolls one line of text horizontally inside a fixed-width strip, like a ticker. SetText only
 * queues the work in _action. The next Draw renders the text into a texture sized to it, sets the
 * control's height from the text and switches _action to MyDraw, so that first Draw draws nothing.
 * Each later Draw copies the visible slice of the texture. Once _offsetInterval milliseconds have
 * passed, it moves the slice one pixel left, wrapping after the text and a gap of _indent pixels
 * have gone by.
 */
using System;
using Terminal.Service.Loging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls
{
    /// <summary>
    /// Бегущая строка
    /// </summary>
    public class AutoScrolledText : 
        /*---*/Control, 
        /*---*/IDisposable
    {
        private Texture2D _runningText;
        private Color _background;
        private Color _foreground;

        private uint _lastTimeChangedPosition;

        //отступ между началом и концом строчки (т.е. проелы)
        private int _indent;

        private int _offsetInterval;
        /// <summary>
        /// Texture column shown at the strip's left edge. It runs from 0 up to the texture width
        /// plus _indent minus one.
        /// </summary>
        private short _currentPosRunningText;
        /// <summary>
        /// Work run by every Draw: first the pending rebuild queued by SetText, then MyDraw.
        /// </summary>
        private Action _action;

        public AutoScrolledText(int x, int y, int width, Color background, Color foreground)
        {
            _background = background;
            _foreground = foreground;

            Rect = new Rectangle(x, y, width, 0);
        }

        ~AutoScrolledText()
        {
            Dispose();
        }

        public void SetText(string text, SpriteFont font, int indent, int offsetInterval)
        {
            // The old texture is disposed inside Draw, not here, and the scroll restarts from
            // column 0.
            _action = delegate
            {
                if (_runningText != null)
                    _runningText.Dispose();
                _indent = indent;
                _offsetInterval = offsetInterval;
                _currentPosRunningText = 0;
                _lastTimeChangedPosition = GraphicInstance.TotalMilliseconds;
                CreateTexture(text, font);
            };
        }

        private void CreateTexture(string text, SpriteFont font)
        {
            var textLen = font.MeasureString(text);
            Rect.Height = (int)textLen.Y;
            var textCreator = new TextureCreator((int)textLen.X, (int)textLen.Y, _background);
            textCreator.DrawString(text, font, _foreground, Vector2.Zero);
            _runningText = textCreator.GetCanvas();
            textCreator.Dispose();
            _action = MyDraw;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            _action();
        }

        private void MyDraw()
        {
            // Width of text left to the right of the current column, capped at the strip width.
            // Example: texture 300, strip 200, gap 50 and column 200 give len 100. Since 100 <
            // 150, the start of the text is also drawn 150 px in and 50 px wide, so the line wraps
            // into view after the gap.
            var len = _runningText.Width - _currentPosRunningText;
            if (len > Rect.Width)
                len = Rect.Width;
            else
            if (len < Rect.Width - _indent)
            {
                GraphicInstance.SpriteBatch.Draw(
                    /*---*/_runningText,
                    /*---*/new Vector2(Rect.X + len + _indent, Rect.Y),
                    /*---*/new Rectangle(0, 0, Rect.Width - _indent - len, _runningText.Height),
                    /*---*/Color.White);
            }
            GraphicInstance.SpriteBatch.Draw(
                /*---*/_runningText,
                /*---*/new Vector2(Rect.X, Rect.Y),
                /*---*/new Rectangle(_currentPosRunningText, 0, len, _runningText.Height),
                /*---*/Color.White);
            // Speed is one pixel per _offsetInterval ms and at most one pixel per frame.
            if (GraphicInstance.TotalMilliseconds - _lastTimeChangedPosition > _offsetInterval)
            {
                _lastTimeChangedPosition = GraphicInstance.TotalMilliseconds;
                if (_runningText.Width + _indent == ++_currentPosRunningText)
                    _currentPosRunningText = 0;
            }
        }


        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
        }

        public override void SetPosition(int x, int y)
        {
            Rect.X = x;
            Rect.Y = y;
        }

        protected override void DisposeX()
        {
            if (_runningText != null)
            {
                // Nulled so that a second call skips the dispose.
                _runningText.Dispose();
                _runningText = null;
            }
        }
    }
}
