/*
 * Draws a rounded text box from seven atlas pieces and reports clicks on it. Without FixedSize the
 * box widens to keep 20 pixels on either side of its text; with FixedSize the text is wrapped to
 * Rect.Width - 40 instead. Text is centred. A blinking "_" caret is drawn when animation is
 * allowed and the box is focused and enabled, and its timing comes from _clock, which advances in
 * ClickInControl rather than in Draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Threading;
using static Terminal.Entities.Extentions;

namespace XNA.Controls
{	
	public class TextBox : Control
	{
        private ButtonState _lastState;

        public event System.Action<Control> OnClick;
        private Vector2 _vectorText;
		private Microsoft.Xna.Framework.Rectangle[] _rectDest;
		private string _text, _nameKey;
		private string _textName = "";
		/// <summary>
		/// Counts ClickInControl calls, twice per call while enabled, to time the caret blink.
		/// </summary>
		private long _clock;
        private bool _fixedSize;

		/// <summary>
		/// Switching the mode rewraps the current text or removes its line breaks with nothing in
		/// their place, then repositions it.
		/// </summary>
		public bool FixedSize
		{
			get
			{
				return _fixedSize;
			}
			set
			{
				if (_fixedSize != value)
				{
					_fixedSize = value;
					if (!string.IsNullOrEmpty(_text))
					{
						if (_fixedSize)
							_text = ControlHelper.TextBlockLeftAlign(_text, Rect.Width - 40, Font);
						else _text = _text.Replace("\n", "");
						SetPosText();
					}
				}
			}
		}

		public Color TextColor;
		public Color BackColor;

		/// <summary>
		/// A width or height below 30 is raised to 30.
		/// </summary>
		public TextBox(int x, int y, int width, int height, SpriteFont font):base()
		{
			if (width < 30)
				width = 30;
			if (height < 30)
				height = 30;

			Rect = new Microsoft.Xna.Framework.Rectangle(x, y, width, height);
			// Splits Rect into seven destination pieces for corner radius 10, matched by index
			// with RoundedRect313Radius10 in Draw.
			_rectDest = ControlHelper.SpliteRect313Destination(Rect, 10);
			Font = font;
			_text = "";
			_vectorText = new Vector2(Rect.Width / 2 + x, (int)(31 - Font.MeasureString("A").Y / 2f) + y);
			TextColor = Color.Black;
			BackColor = Color.White;
		}


		/// <summary>
		/// Stores the key and the text looked up for it in the current global language.
		/// </summary>
		public void SetName(string key)
		{
			_nameKey = key;
			_textName = ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, key);
		}

		public bool IsFocused
		{
			get;
			set;
		}

		public override bool Enabled { get; set; }

        public string Text
		{
			// A fixed-size box keeps its text wrapped, each break in place of a space the value had.
			get { return _fixedSize ? _text.Replace('\n', ' ') : _text; }
			set
			{
				if (_fixedSize)
				{
					// Line breaks in the value become spaces before rewrapping, so the only breaks
					// left are those the wrap makes.
					_text = ControlHelper.TextBlockLeftAlign(value.Replace('\n', ' '), Rect.Width - 40, Font);
				}
				else
				{
					_text = value;
				}
				SetPosText();
			}
		}

		/// <summary>
		/// Only ever grows the box: text 80 pixels wide in a 100-pixel box sets the width to 120
		/// and rebuilds the pieces, while narrower text leaves the width alone. The text is then
		/// centred; empty text puts the position at the box centre for the caret.
		/// </summary>
		private void SetPosText()
		{
			if (!string.IsNullOrEmpty(_text))
			{
				int width = (int)Font.MeasureString(_text).X;

				if (!_fixedSize)
				{
					if (width + 40 > Rect.Width)
					{

						Rect.Width = width + 40;
						_rectDest = ControlHelper.SpliteRect313Destination(Rect, 10);
					}
					else if (width < Rect.Width)
					{
						Rect.Width = width + 40 < Rect.Width ? Rect.Width : width + 40;
					}
				}

				_vectorText = new Vector2((Rect.Width - width) / 2 + Rect.X, (int)(Rect.Height - Font.MeasureString(_text).Y) / 2 + Rect.Y);
			}
			else
				_vectorText = new Vector2(Rect.Width / 2 + Rect.X, (int)(Rect.Height - Font.MeasureString("A").Y) / 2 + Rect.Y);
		}

		public override void Draw()
		{
			Draw(GraphicInstance.SpriteBatch);
		}

		public bool WithShadow;

		public override void Draw(SpriteBatch spriteBatch)
		{
			for (byte i = 0; i < 7; i++)
			{
				spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDest[i], LoaderTextureFont.RoundedRect313Radius10[i], BackColor);
			}

			if (AllowAnimation && IsFocused && Enabled)
			{
				if (_clock == 4294967294)
					_clock = 0;
				// The caret shows when _clock modulo 60 is above 30, so it is visible for 29 of
				// every 60 counts.
				if (_clock % 60 > 30)
					spriteBatch.DrawString(Font, _text + "_", _vectorText, TextColor);
				else spriteBatch.DrawString(Font, _text, _vectorText, TextColor);
			}
			else
				if (!string.IsNullOrEmpty(_text))
				spriteBatch.DrawString(Font, _text, _vectorText, TextColor);

			// A disabled box gets a translucent grey layer over the same seven pieces.
			if (!Enabled)
			{
				for (byte i = 0; i < 7; i++)
				{
					spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDest[i], LoaderTextureFont.RoundedRect313Radius10[i], Color.FromNonPremultiplied(50, 50, 50, 100));
				}
			}
		}
		public override bool ClickInControl()
		{
			_clock++;
			bool returnRes = false;
			if (!Enabled)
				return false;
			_clock++;
			if (Rect.Contains(InputManager.Instance.GetMousePosition()))
			{
				// A click is a release over the box right after a press. _lastState holds the
				// previous call's button state and is not updated while the box is disabled.
				if (InputManager.Instance.MouseState.LeftButton == ButtonState.Released && _lastState == ButtonState.Pressed)
				{
					OnClick?.Invoke(this);
					Thread.Sleep(300);
					returnRes = true;
				}
			}
			_lastState = InputManager.Instance.MouseState.LeftButton;
			return returnRes;
		}

		public override void SetPosition(int x, int y)
		{
			Offset(x - Rect.X, y - Rect.Y);
		}

		public bool AllowAnimation { get; set; }

		/// <summary>
		/// The pieces are rebuilt from the moved Rect and the text is repositioned, because neither
		/// is stored relative to Rect.
		/// </summary>
		public override void Offset(int x, int y)
		{
			Rect.Offset(x, y);
			_rectDest = ControlHelper.SpliteRect313Destination(Rect, 10);
			SetPosText();
		}

		/// <summary>
		/// Rebuilds the pieces but leaves the text position unchanged.
		/// </summary>
		public override void Resize(int deltaWidth, int deltaHeight)
		{
			Rect.Width += deltaWidth;
			Rect.Height += deltaHeight;
			_rectDest = ControlHelper.SpliteRect313Destination(Rect, 10);
		}
	}
}
