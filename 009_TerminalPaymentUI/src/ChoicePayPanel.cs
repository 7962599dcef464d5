/*
 * Builds a centered modal panel for choosing a payment method. Cash is always offered, and card
 * and e-wallet buttons are added according to the constructor flags. The constructor counts the
 * buttons, sizes the panel from that count, then places the buttons in equal-width columns in the
 * order card, e-wallet, cash, advancing a shared column index. A payment button hides the panel
 * and passes its Name to OnConfirm, while the close button hides it and raises OnClosed. Show and
 * Close only toggle Visibled, which gates both drawing and click handling.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Providers.Network;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
	public class ChoicePayPanel
	{
		int WIDTH;
		int HEIGHT;
		int _x;
		int _y;
		Rectangle _rect;
		Panel _panel;
		Label _labelInfo;
		ButtonZoomable _buttonPos, _buttonEMoney, _butValid;
		Button _butClose;
		public event Action<string> OnConfirm;
		public event Action OnClosed;
		public bool Visibled { get; protected set; }
		readonly int _widthButt = 244;
		readonly int _heghtButt = 90;

		/// <summary>
		/// The masterpass flag is accepted but not read. Any construction error is reported through
		/// SendBug and then rethrown, so the caller still sees the failure.
		/// </summary>
		public ChoicePayPanel(bool pos, bool emoney, bool masterpass)
		{
			try
			{
				// The count starts at 1 because the cash button is always created.
				byte buttons = 1;

				if (pos) buttons++;
				if (emoney) buttons++;
				bool plusButton = buttons > 3;
				if (buttons == 2)
				{
					WIDTH = 90 + _widthButt * 2;
					HEIGHT = 300;
				}
				else if (buttons == 3)
				{
					// With three buttons, WIDTH is 120 + 244*3 = 852 and HEIGHT is 300. That gives
					// columns 284 wide, with h1 = 100 and h2 = 200.
					WIDTH = 120 + _widthButt * 3;
					HEIGHT = 300;
				}
				else if (buttons == 4)
				{
					WIDTH = 90 + _widthButt * 2;
					HEIGHT = 460;
				}
				// Centers the panel in the window. Child controls are then placed relative to this
				// origin.
				_x = (GraphicInstance.Window.Width - WIDTH) / 2;
				_y = (GraphicInstance.Window.Height - HEIGHT) / 2;
				_rect = new Rectangle(_x, _y, WIDTH, HEIGHT);
				_panel = new Panel(_x, _y, WIDTH, HEIGHT, PanelType.Window, ButtonZoomableRadius.D15);
				_panel.Color = Color.Transparent;
				Color textColor = Theme.Instance.GetLabelColor(LabelPurpose.Additional);
				// In the two- and three-button layouts, the label sits at y = (300/2)/2 - 15 = 60.
				_labelInfo = new Label((WIDTH - 310) / 2, buttons == 4 ? _rect.Height / 3 / 2 : (_rect.Height / 2) / 2 - 15, textColor, Fonts.OpenSansSemiBold22);
				_labelInfo.SetText("~Оберіть спосіб оплати");
				_panel.Controls.Add(_labelInfo);
				int h1 = _rect.Height / 3;
				int h2 = (_rect.Height / 3) * 2;

				// The column width is the panel width divided by the number of buttons in a row.
				int width =  buttons == 4 || buttons == 2 ? _rect.Width / 2 :  buttons == 3 ? _rect.Width / 3 : _rect.Width;
				int position = 0;

				if (pos)
				{
					if (plusButton)
						_buttonPos = new ButtonZoomable((width - _widthButt) / 2 + 5, (h1 - _heghtButt) / 2 + h1, _widthButt, _heghtButt, ButtonZoomableRadius.D20);
					else
					{
						// Centers the button in its column and then nudges it inward. In the
						// three-button case, x = 0 + (284-244)/2 + 10 = 30, which matches the
						// 30-pixel margin the cash button leaves on the right. The y position of
						// (200-90)/2 + 100 = 155 centers the row in the lower two thirds of the
						// panel.
						int posButCenterX = width * position + (width - _widthButt) / 2;
						posButCenterX += buttons == 3 ? 10 : 8;
						position++;
						_buttonPos = new ButtonZoomable(posButCenterX, (h2 - _heghtButt) / 2 + h1, _widthButt, _heghtButt, ButtonZoomableRadius.D20);
					}

					Image imgPos = new Image(10, 19, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconBankingCard"));
					InitButton(_buttonPos, "~СПЛАТИТИ\nКАРТКОЮ", "pos", "WayPay", Align.Center, Fonts.OpenSansBold14, imgPos);
					_buttonPos.OnClickAsync += ButtonClick;
					_panel.Controls.Add(_buttonPos);
				}

				if (emoney)
				{
					if (plusButton)
						_buttonEMoney = new ButtonZoomable((width - _widthButt) / 2 + width - 5, (h1 - _heghtButt) / 2 + h1, _widthButt, _heghtButt, ButtonZoomableRadius.D20);
					else
					{
						// The offset depends on which column this button landed in. It goes inward
						// at the outer edges and gets none in the middle of three.
						int posButCenterX = width * position + (width - _widthButt) / 2;
						if (buttons == 3 && position == 0)
						{
							posButCenterX += 10;
						}
						else if (buttons == 2 && position == 0)
						{
							posButCenterX += 8;
						}
						else if (buttons == 2 && position == 1)
						{
							posButCenterX -= 8;
						}
						position++;
						_buttonEMoney = new ButtonZoomable(posButCenterX, (h2 - _heghtButt) / 2 + h1, _widthButt, _heghtButt, ButtonZoomableRadius.D20);
					}

					Image imgEMoney = new Image(10, 15, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconAlfaMoney"));
					InitButton(_buttonEMoney, "~              СПЛАТИТИ\n              e-ГАМАНЦЕМ", "e-money", "WayPay", Align.Left, Fonts.OpenSansBold14, imgEMoney);
					_buttonEMoney.OnClickAsync += ButtonClick;
					_panel.Controls.Add(_buttonEMoney);

				}

				if (plusButton)
					_butValid = new ButtonZoomable((width - _widthButt) / 2 + width - 5, (h1 - _heghtButt) / 2 + h2 - 30, _widthButt, _heghtButt, ButtonZoomableRadius.D20);
				else
				{
					// Cash always takes the last column. With three buttons, x = 568 + 20 - 10 =
					// 578, so its right edge is at 822, 30 pixels inside the 852-wide panel.
					int posButCenterX = width * position + (width - _widthButt) / 2;
					if (buttons == 2 && position == 1)
					{
						posButCenterX -= 8;
					}
					else if (buttons == 3 && position == 2)
					{
						posButCenterX -= 10;
					}
					_butValid = new ButtonZoomable(posButCenterX, (h2 - _heghtButt) / 2 + h1, _widthButt, _heghtButt, ButtonZoomableRadius.D20);
				}

				Image imgVal = new Image(10, (_heghtButt - 40) / 2, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconCash"));
				InitButton(_butValid, "~СПЛАТИТИ\nГОТІВКОЮ", "cash", "WayPay", Align.Center, Fonts.OpenSansBold14, imgVal);
				_butValid.OnClickAsync += ButtonClick;
				_panel.Controls.Add(_butValid);
				// The negative y and WIDTH - 30 put the 60-pixel close button so that it straddles
				// the panel's top-right corner.
				_butClose = new Button(WIDTH - 30, -30, 60, 60, "IconClose");
				_butClose.BackColor = Theme.Instance.GetLabelColor(LabelPurpose.Error);
				_butClose.OnClickAsync += Closing;
				_butClose.Name = "Close";
				_butClose.Unit = "GlobalInputWithDisplay";
				_panel.Controls.Add(_butClose);
				Logs.Payments.Info("Окно выбора оплаты");
			}
			catch (Exception e)
			{
				NetworkCommons.SendBug(e, true, null);
				throw;
			}
		}

		public void Show()
		{
			Visibled = true;
		}

		public void Close()
		{
			Visibled = false;
		}
		/// <summary>
		/// A hidden panel reports no click, so input passes through to whatever lies beneath it.
		/// </summary>
		public bool ClickInControl()
		{
			if (!Visibled) return false;
			return _panel.ClickInControl();
		}

		public void Draw()
		{
			Draw(GraphicInstance.SpriteBatch);
		}

		/// <summary>
		/// Drawing order matters here. First the dimmed screen, then the bottom color, then the
		/// tinted atlas background, and last the controls on top.
		/// </summary>
		public void Draw(SpriteBatch spriteBatch)
		{
			if (Visibled)
			{
				ControlUtils.DrawDisabledBG();
				spriteBatch.FillRectangle(_rect, Theme.Instance.BgColorBottomLayer);
				spriteBatch.Draw(LoaderTextureFont.Atlas, _rect, LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);
				_panel.Draw(spriteBatch);
			}
		}

		/// <summary>
		/// Gives confirm-button colors to the background, the text and the icon. The Name set here
		/// is the value that ButtonClick later passes to OnConfirm.
		/// </summary>
		private void InitButton(ButtonZoomable button, string textKeyForButton, string name, string init, Align align, SpriteFont fonts, Image image)
		{
			button.PressedBackColor = button.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Confirm);
			if (image != null)
			{
				button.UsualTextColor = button.PressedTextColor = image.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Confirm);
				button.Controls.Add(image);
			}	

			button.Align = align;
			button.Font = fonts;
			if (!string.IsNullOrEmpty(textKeyForButton))
				button.SetText(textKeyForButton);
			button.Unit = init;
			button.Name = name;
			button.HoldTimeBeforeNext = true;
		}

		/// <summary>
		/// Hides the panel before raising OnConfirm, so a handler that shows it again is not undone
		/// afterwards. Exceptions from handlers are logged as warnings and not rethrown.
		/// </summary>
		private void ButtonClick(Control control)
		{
			try
			{
				Close();
				string name = control.Name;
				Logs.Payments.Info("Выбран способ оплаты {0}",name);
				OnConfirm?.Invoke(name);
			}
			catch (Exception ex)
			{
				Logs.AppError.Warning(ex.ToString());
			}
		}
		/// <summary>
		/// Hides the panel and notifies listeners. Errors from OnClosed handlers are logged and not
		/// rethrown.
		/// </summary>
		private void Closing(Control control)
		{
			try
			{
				Visibled = false;
				OnClosed?.Invoke();
			}
			catch (Exception ex)
			{
				Logs.AppError.Error(ex.ToString());
			}
		}
	}
}
