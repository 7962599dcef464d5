/*
 * Draws a clickable tile that shows either a logo split into three textures (one large square with
 * two small squares stacked beside it) or wrapped fallback text, and raises a click callback.
 * Textures are looked up by appending 1, 2 and 3 to an image name. A name that fails to load gets
 * a retry callback registered with LoaderTextureFont. Buttons built with several image names cycle
 * through frames: one static background thread counts seconds into a shared tick, and each
 * button's Draw moves to its next frame once that tick reaches the button's own switch tick.
 * ClickInControl tracks press and release, and Click runs the handler either inline or on a new
 * thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Service.Loging;

using Microsoft.Xna.Framework.Input;

namespace XNA.Controls
{
	public class ProviderButton : Control
	{
        /// <summary>
        /// Raised on a new background thread by Click, and only when no OnClickButtonSync handler
        /// is attached.
        /// </summary>
        public event Action<Control> OnClickButtonAsync;


        /// <summary>
        /// When true, a completed click within 300 ms of the last handled one does not call Click.
        /// </summary>
        public bool HoldTimeBeforeNext { get; set; }
        public Color FocusedText { get; set; }
               
        private static Thread _animationThread;
        /// <summary>
        /// Seconds counted by the shared animation thread and read by every button's Draw.
        /// </summary>
        private static uint _currentGlobalTick;
        private double _lastPressed;
        private Vector2 _posText;
        private string _textUsing;
        private string _alternativeText;
        /// <summary>
        /// Parallel per-frame lists: the same index in _image1, _image2 and _image3 holds the
        /// large, upper-small and lower-small part of one frame.
        /// </summary>
        private List<Texture2D> _image1;
        private List<Texture2D> _image2;
        private List<Texture2D> _image3;
        private uint _animationInterval;
        /// <summary>
        /// Global tick at which this button shows its next frame. It starts at the interval, so the
        /// first switch comes once the global tick reaches that value.
        /// </summary>
        private uint _currentLocalTick;
        private byte _currentIndex;
        private Color _color;
        private Rectangle _rectDestImg1, _rectDestImg2, _rectDestImg3, _rectBgSource;

        /// <summary>
        /// When attached, Click calls it on the calling thread and OnClickButtonAsync is not
        /// raised.
        /// </summary>
        public event Action<Control> OnClickButtonSync;

        /// <summary>
        /// True between a press inside the tile and the next release; while it is true the tile is
        /// shifted 2 pixels down.
        /// </summary>
        private bool _isPressed;
        public ProviderButton(int x, int y, string image, string name, bool isMiniature, string alternativeText)
		{
			Font = Fonts.OpenSans12;
            _image1 = new List<Texture2D>(2);
            _image2 = new List<Texture2D>(2);
            _image3 = new List<Texture2D>(2);
            _alternativeText = alternativeText;
            _rectBgSource = LoaderTextureFont.GetRectangle("BackgroundLogoRect");

			// The miniature tile is 106x70. The full tile is 190x126 and shifted by one pixel,
			// which the -1 in TryLoadImage's rectangles undoes.
			if (isMiniature)
				Rect = new Rectangle(x, y, 106, 70);
			else Rect = new Rectangle(x + 1, y + 1, 190, 126);

			_color = Color.Black;
			if (image == null)
			{
				if (!string.IsNullOrEmpty(alternativeText))
					SetTextInsteadImage(alternativeText);
			}
			else
			if (!TryLoadImage(image, isMiniature,0))
			{
				LoaderTextureFont.AddDelegateForLoadingLogo(image, () =>
				{
					TryLoadImage(image,isMiniature,0);
				});
			}

			Name = name;
			Enabled = true;

			FocusedText = Color.White;
			// Milliseconds since a fixed epoch, the same clock that ClickInControl compares
			// against for the 300 ms hold.
			_lastPressed = DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalMilliseconds;
            _currentIndex = 0;
        }
		
		/// <summary>
		/// Frame 0 is loaded by the chained constructor. This one loads frames 1 onward and sets up
		/// animation only when more than one image name is given.
		/// </summary>
		public ProviderButton(int x, int y, string[] images, uint animationInterval, string name, bool isMiniature, string alternativeText) : 
			this(x, y, images[0], name, isMiniature,alternativeText)
		{
			if (images.Length > 1)
			{
                _animationInterval = animationInterval;
                _currentLocalTick = _animationInterval;
				for (byte i = 1; i < images.Length; i++)
				{
					if (!TryLoadImage(images[i],isMiniature, i))
					{
                        // Copies are taken because the lambda would otherwise capture the shared
                        // loop variable i, which holds its final value by the time the callback
                        // runs.
                        string image = images[i];
                        byte ind = i;
						LoaderTextureFont.AddDelegateForLoadingLogo(image,()=>{
							TryLoadImage(image,isMiniature,ind);
						});
					}
				}
				// The tick thread is static and is started once, by the first animated button.
				// Marking it background keeps it from holding the process open.
				if (_animationThread == null)
				{
					_animationThread = new Thread(() =>
					{
						try
						{
							while (true)
							{
								Thread.Sleep(1000);
								_currentGlobalTick++;
							}
						}catch(ThreadAbortException)
						{

						}
						catch (Exception ex)
						{
							Logs.AppError.Warning(ex.ToString());
						}
					});
					_animationThread.IsBackground = true;
					_animationThread.Name = Thread.CurrentThread.Name + "/t_74";
					_animationThread.Start();

				}
			}
		}	
		
		/// <summary>
		/// Loads the three parts of one frame into the lists at index and recomputes the
		/// destination rectangles from Rect. On failure it switches the tile to fallback text and
		/// returns false.
		/// </summary>
		private bool TryLoadImage(string image, bool isMiniature, byte index)
		{
			try
			{
                // With index 2 and one frame loaded, the parts are appended. With index 0 on empty
                // lists, Count < index is false and the parts are inserted at 0.
                if (_image1.Count < index)
                {
                    _image1.Add(LoaderTextureFont.GetTexture(image + 1));
                    _image2.Add(LoaderTextureFont.GetTexture(image + 2));
                    _image3.Add(LoaderTextureFont.GetTexture(image + 3));
                }
                else
                {

                    _image1.Insert(index,LoaderTextureFont.GetTexture(image + 1));
                    _image2.Insert(index, LoaderTextureFont.GetTexture(image + 2));
                    _image3.Insert(index, LoaderTextureFont.GetTexture(image + 3));
                }

				// Miniature layout is a 70x70 square with two 35x35 squares at its right. Full
				// layout is 128x128 with two 64x64 squares, 192 pixels wide from Rect.X - 1.
				if (isMiniature)
				{
					_rectDestImg1 = new Rectangle(Rect.X, Rect.Y, 70, 70);
					_rectDestImg2 = new Rectangle(Rect.X + 70, Rect.Y, 35, 35);
					_rectDestImg3 = new Rectangle(Rect.X + 70, Rect.Y + 35, 35, 35);
				}
				else
				{
					_rectDestImg1 = new Rectangle(Rect.X - 1, Rect.Y - 1, 128, 128);
					_rectDestImg2 = new Rectangle(Rect.X + 127, Rect.Y - 1, 64, 64);
					_rectDestImg3 = new Rectangle(Rect.X + 127, Rect.Y + 63, 64, 64);
				}
				return true;
			}
			catch (Exception)
			{
                // Falls back to the alternative text, or to the image name itself when none was
                // given.
                SetTextInsteadImage(_alternativeText ?? image);                
			}
			return false;
		}

		private void SetTextInsteadImage(string text)
		{
			// Text that already holds line breaks is shown as given; otherwise ConstructText wraps
			// it to the tile.
			if (text.Contains("\n"))
				SetText(text);
			else
				SetText(ConstructText(text));
			PropertyText(Font, Color.Black);
		}
		
		/// <summary>
		/// Wraps text character by character so each line stays within Rect.Width - 18, and caps
		/// the number of lines at Rect.Height divided by the height of "A". At the cap it appends
		/// "..." and stops; a line height of 20 on the 126-pixel tile, for example, allows 6 lines.
		/// Null or empty text gives "unknown".
		/// </summary>
		private string ConstructText(string text)
		{
			System.Text.StringBuilder builder = new System.Text.StringBuilder(100);
			if (string.IsNullOrEmpty(text))
				return "unknown";
			int lettersInOneStringAlt = (int)Font.MeasureString("A").Y;

			int countStrings = Rect.Height / lettersInOneStringAlt;
			int i = 1;
			foreach (var item in text)
			{
				if (Font.MeasureString(builder.ToString() + item).X > Rect.Width - 18)
				{
					// i counts lines, starting at 1 for the first line.
					if (++i > countStrings)
					{

						builder.Append("...");
						break;
					}
					builder.Append('\n');
				}
				builder.Append(item);
			}
			_textUsing = builder.ToString();
			Vector2 res = Font.MeasureString(_textUsing);
			_posText = new Vector2(Rect.X + 8, (Rect.Y + ((Rect.Height - (int)res.Y) / 2)));

			return builder.ToString();
		}

		public void SetPosText_Y1(int y)
		{
			_posText.Y = y+Rect.Y;
		}
		
		/// <summary>
		/// Text wider than 190 pixels goes to a scrolling child control, and _textUsing is cleared
		/// so Draw does not print it again. Shorter text is drawn directly and placed by
		/// SetPosText.
		/// </summary>
		public void SetText(string text)
		{
			var size = Font.MeasureString(text);
			if (size.X > 190)
			{
				AutoScrolledText autoText = new AutoScrolledText(4, (128 - (int)size.Y) / 2, 184, Color.Transparent, Color.Black);
				autoText.SetText(text, Fonts.OpenSansBold12, 20, 30);
				Controls.Add(autoText);
				_textUsing = "";
			}
			else
			{
				if (text == null)
					return;
				_textUsing = text;

				SetPosText();
			}
		}

		public void PropertyText(SpriteFont font, Color color)
		{
			Font = font;
			_color = color;
			SetPosText();
		}

		public override void Draw()
		{
			Draw(GraphicInstance.SpriteBatch);
        }

		public override void Draw(SpriteBatch spriteBatch)
		{
            spriteBatch.Draw(LoaderTextureFont.Atlas, Rect, _rectBgSource, Color.White);

			// The bounds check keeps _currentIndex valid while later frames still wait for their
			// textures.
			if (_image1.Count>_currentIndex && _image1[_currentIndex] != null)
			{
				spriteBatch.Draw(_image1[_currentIndex], _rectDestImg1, Color.White);
				spriteBatch.Draw(_image2[_currentIndex], _rectDestImg2, Color.White);
				spriteBatch.Draw(_image3[_currentIndex], _rectDestImg3, Color.White);
			}
			else if(!string.IsNullOrEmpty(_textUsing))
				spriteBatch.DrawString(Font, _textUsing, _posText, _color);
            
            base.Draw(spriteBatch);

			// With interval 3 and global tick 10, the next switch is set for tick 13; the index
			// wraps to 0 after the last frame.
			if(_image1.Count>1&&_currentGlobalTick>=_currentLocalTick)
			{
				_currentLocalTick = _currentGlobalTick+_animationInterval;
                _currentIndex++;
				if(_currentIndex>=_image1.Count)
					_currentIndex = 0;
			}
            
        }

		public override bool ClickInControl()
		{
			// Only calls in which the left button changed state are handled, so each press and
			// each release is seen once.
			if (!Enabled || !Visibled || !InputManager.Instance.MouseState.LeftButtonStateWasChanged)
				return false;
            bool returnRes = false;

			if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
			{
				if (_isPressed)
					return true;
				if (Rect.Contains(InputManager.Instance.GetMousePosition()))
				{
					returnRes = true;
					if (!_isPressed)
					{
						_isPressed = true;
						Offset(0, 2);
					}
				}
			}
			else
			{
				if (_isPressed)
				{
					_isPressed = false;
                    Offset(0, -2);
					// The click counts only if the release happens over the tile; releasing
					// elsewhere just restores the offset.
					if (Rect.Contains(InputManager.Instance.GetMousePosition()))
					{

                        returnRes = true;

                        // SendClickEvent gets the Name on every release over the tile, whether or
                        // not the hold-time check lets Click run.
                        SendClickEvent(Name);

						if (HoldTimeBeforeNext && _lastPressed > 0)
						{
							double now = DateTime.Now.Subtract(new DateTime(2010, 1, 1)).TotalMilliseconds;
							if (Math.Abs(now - _lastPressed) > 300)
							{
								Click();
								_lastPressed = now;
							}
						}
						else
                        {
							Click();
							_lastPressed = (int)DateTime.Now.TimeOfDay.TotalMilliseconds;
						}
					}
				}
			}
			return returnRes;
		}
		
		private void Click()
		{
			if (OnClickButtonSync != null)
			{
				OnClickButtonSync(this);
			}
			else
				new Thread(() =>
				{
					try
					{
						OnClickButtonAsync?.Invoke(this);
					}
					catch (Exception ex)
					{
						Logs.AppError.Error(ex.ToString());
					}
				})
				{ IsBackground = true, Name = Thread.CurrentThread.Name + "/t_75 " + this.Name }.Start();
		}
		
		/// <summary>
		/// Moves the tile, the text position, each child control and the image rectangles by the
		/// same delta. The image rectangles move only once images exist, because TryLoadImage sets
		/// them.
		/// </summary>
		public override void Offset(int x, int y)
		{
			Rect.Offset(x, y);
            if (_image1.Count > 0)
			{
				_rectDestImg1.Offset(x, y);
				_rectDestImg2.Offset(x, y);
				_rectDestImg3.Offset(x, y);
			}
			_posText.X += x;
			_posText.Y += y;
			for (byte i = 0; i < Controls.Count; i++)
			{
				Controls[i].Offset(x, y);
			}
		}

		/// <summary>
		/// Turns the absolute target into a delta so that Offset moves everything attached to the
		/// tile.
		/// </summary>
		public override void SetPosition(int x, int y)
		{
			Offset(x - Rect.X, y - Rect.Y);
		}

		private void SetPosText()
		{
			if (!string.IsNullOrEmpty(_textUsing))
				_posText = new Vector2(8 + this.Rect.X, Rect.Y + ((Rect.Height - (int)Font.MeasureString(_textUsing).Y) / 2));
		}

		/// <summary>
		/// Part positions of a full frame: a 128-pixel square, then the small parts at x + 128, at
		/// y and at y + 64.
		/// </summary>
		public static Vector2[] CalcParts(int x, int y)
		{
			Vector2[] vectors = new Vector2[3];
			vectors[0] = new Vector2(x, y);
			vectors[1] = new Vector2(x + 128, y);
			vectors[2] = new Vector2(x + 128, y + 64);
			return vectors;
		}

		/// <summary>
		/// Miniature part rectangles: a 74-pixel square with two 37-pixel squares at its right.
		/// </summary>
		public static Rectangle[] CalcPartsMini(int x, int y)
		{
			Rectangle[] rectangles = new Microsoft.Xna.Framework.Rectangle[3];
			rectangles[0] = new Rectangle(x, y, 74, 74);
			rectangles[1] = new Rectangle(x + 74, y, 37, 37);
			rectangles[2] = new Rectangle(x + 74, y + 37, 37, 37);
			return rectangles;
		}
		
		/// <summary>
		/// Получить текущие текстуры. Возвращает null если картинки нет.order: matrix(0,0),matrix(1,0),matrix(1,1)
		/// </summary>
		public Texture2D[] GetTextures()
		{
			if (_image1.Count == 0)
				return null;
			return new Texture2D[] { _image1[_currentIndex], _image2[_currentIndex], _image3[_currentIndex] };
		}
	}
}
