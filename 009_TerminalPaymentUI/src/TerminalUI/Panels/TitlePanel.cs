/*
 * Builds and drives the terminal's header and footer strip: the logo, navigation buttons, point
 * number, support contacts, clock, session countdown, network indicator and download progress bar.
 * The static constructor creates one instance, and its constructor lays out every control and
 * subscribes to static events from the download service, basket logic, personal-cabinet logic and
 * connection monitor, so those handlers stay bound for the life of the process. The host calls
 * ChangeScreen on each page change to pick which buttons and countdown are shown, Update every
 * frame to route clicks, and Draw every frame to render. A background loop refreshes the clock and
 * countdown text every second, and event handlers rewrite the network colour and progress bar that
 * Draw reads.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Graphics;
using XNA.Controls;
using Terminal.Engine;
using Terminal.Entities;
using Microsoft.Xna.Framework;
using Terminal.Payment.UI;
using Terminal.Payment.API;
using XNA.Themes;
using Terminal.Logic.Payments;
using Terminal.Payment.UI.Panels;
using System.Threading;
using Terminal.Providers.Network;
using Terminal.Service.Settings;
using Terminal.Service.Loging;
using static Terminal.Service.Loging.Logs;
using Terminal.Providers.Storage;

namespace TerminalUI.Panels
{
	public class TitlePanel
	{
		public static TitlePanel Instance { get; }

		static TitlePanel()
		{
			// Runs once, before first access, so the event subscriptions made in the private
			// constructor are attached exactly once.
			Instance = new TitlePanel();
		}

		readonly ButtonZoomable _butShoppingCart, _butPersonalCabinet, _butPrintTicket,_butInfo,_butLang, _indexUpper;
		readonly Button _buttonReturnToSelectServiceForResidue;
		readonly Rectangle[] _rectsFrameSource, _rectsFrameDest1, _rectsFrameDest2;
		readonly Rectangle _rectSourcePoint, _rectDestPoint,_rectSourceLogo;
		readonly Vector2 _vectorDestLogo;
		readonly Label _labelPointId, _labelCompany, _labelSupportWorkingTime,_labelSuportPhones, _label1, _labelCompanyUrl, _labelDate, _labelTime, _labelSupportNumbers, _labelResidue, _timeExpiring;
		readonly Image _timer, _bag, _celebrateAdditional;
		/// <summary>
		/// Exists only between a "start" and a "done" download notification; null otherwise, which
		/// is why Draw and the handler test it before use.
		/// </summary>
		ProgressBarLinear _progressBar;
		/// <summary>
		/// Written by the two connection handlers and read by Draw for the small status dot;
		/// Transparent hides the dot.
		/// </summary>
		Color _colorNetworkPoint;
		/// <summary>
		/// Set by ChangeScreen per page; Draw uses it to show the countdown icon, text and its
		/// second frame.
		/// </summary>
		bool _needTimer;

		/// <summary>
		/// Контрол отображения титульной панели устройства.
		/// </summary>
		private TitlePanel()
		{
			_rectDestPoint = new Rectangle(11, 991, 10, 10);
			_rectSourcePoint = LoaderTextureFont.GetRectangle("Point");
			// A failure of type ObjectNotFoundException from the settings load or the atlas lookup
			// drops to the default logo key at (32, 20).
			try
			{
				var mode = Theme.Instance.Name;
				// The White theme and every other theme pick different atlas keys, and within each
				// the key also depends on the bank name stored in the work-scheme settings.
				switch (mode)
				{
					case ThemeName.White:
						string bankSource = TotalStorage.Instance.SettingsData.Load<WorkScheme>().Bank == "City24" ? "Oferta" : "Bank24Black";
						_rectSourceLogo = LoaderTextureFont.GetRectangle(bankSource);
						_vectorDestLogo = new Vector2(32, bankSource == "Logo" ? 20 : 18);
						break;
					default:
						bankSource = TotalStorage.Instance.SettingsData.Load<WorkScheme>().Bank == "City24" ? "Logo" : "Bank24White";
						_rectSourceLogo = LoaderTextureFont.GetRectangle(bankSource);
						_vectorDestLogo = new Vector2(32, bankSource == "Logo" ? 20 : 18);
						break;
				}
			}
			catch(ObjectNotFoundException)
			{
				_rectSourceLogo = LoaderTextureFont.GetRectangle("Logo");
				_vectorDestLogo = new Vector2(32, 20);
			}
			
			_colorNetworkPoint = Color.Transparent;



			// Round badge over the cart button that shows how many payments are in the basket;
			// hidden until VerifyBasketAnimation finds an open basket with no residue and no
			// nominals.
			_indexUpper = new ButtonZoomable(369, 10, 30, 30, ButtonZoomableRadius.FullRadius)
			{
				PressedBackColor = Theme.Instance.GetDisabledButtonBg(ButtonPurpose.CallToAction),
				UsualBackColor = Theme.Instance.GetDisabledButtonBg(ButtonPurpose.CallToAction),
				Font = Fonts.OpenSans10,
				PressedTextColor = Theme.Instance.GetDisabledButtonText(ButtonPurpose.CallToAction),
				UsualTextColor = Theme.Instance.GetDisabledButtonText(ButtonPurpose.CallToAction),
				Visibled = false
			};

			
		




			// Invisible hit area placed over the bag icon; Update only routes clicks to it while
			// the bag is visible.
			_buttonReturnToSelectServiceForResidue = new Button(260, 24, 40, 40, new Rectangle(0, 0, 0, 0))
																 {
																	 Unit = nameof(TitlePanel),
																	 Name = "SelectServiceForResidue"
																 };

			_buttonReturnToSelectServiceForResidue.OnClickAsync += control => InterfaceSettings.SetCurentPage(InterfacePage.Restovers, null);

			// Two one-pixel-wide strips, one light and one dark, cloned into every header button
			// as edge highlights; each button gets its own clone rather than sharing one instance.
			Image ImageUpRight = new Image(42, 0,1, 36, LoaderTextureFont.Atlas, LoaderTextureFont.Brush)
			{
				Color = Color.FromNonPremultiplied(255, 255, 255, 30),
			};

			Image ImageDownLeft = new Image(43, 0,1, 36, LoaderTextureFont.Atlas, LoaderTextureFont.Brush)
			{
				Color = Color.FromNonPremultiplied(0, 0,0, 30),
			};

			//Кнопка "Корзина платежей"
			Image imagesf = new Image(11, 10, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconShoppingCart"));
			_butShoppingCart = new ButtonZoomable(358, 29, 217, 36, ButtonZoomableRadius.MidleRadius)
							   {
								   Unit = nameof(TitlePanel),
								   Name = "ShoppingCart"
							   };
			// Each button holds an icon plus the two edge strips; the spaces inside the button
			// text leave room for the icon drawn at the left.
			_butShoppingCart.Controls.Add(imagesf);
			_butShoppingCart.Controls.Add(ImageUpRight.Clone());
			_butShoppingCart.Controls.Add(ImageDownLeft.Clone());
			_butShoppingCart.Align = Align.Left;
			_butShoppingCart.SetText("~           КОШИК ПЛАТЕЖІВ");
			_butShoppingCart.OnClickAsync += ToBasket;

			//Кнопка "Личный кабинет"
			_butPersonalCabinet = new ButtonZoomable(585, 29, 222, 36, ButtonZoomableRadius.MidleRadius) 
								  {
									  Unit = nameof(TitlePanel),
									  Name = "PersonalCab"
								  };
			Image image3 = new Image(11, 5, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconHuman"));
			_butPersonalCabinet.Controls.Add(image3);
			_butPersonalCabinet.Controls.Add(ImageUpRight.Clone());
			_butPersonalCabinet.Controls.Add(ImageDownLeft.Clone());
			_butPersonalCabinet.Align = Align.Left;
			_butPersonalCabinet.SetText("~         ОСОБИСТИЙ КАБІНЕТ");
			_butPersonalCabinet.OnClickAsync += ToEnterAcount;

			//Кнопка "Печать квитанции"
			_butPrintTicket = new ButtonZoomable(817, 29, 202, 36, ButtonZoomableRadius.MidleRadius)
							  {
								  Unit = nameof(TitlePanel),
								  Name = "PrintTicket"
							  };
			Image image4 = new Image(12, 8, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconPrinterSmall"));
			_butPrintTicket.Controls.Add(image4);
			_butPrintTicket.Controls.Add(ImageUpRight.Clone());
			_butPrintTicket.Controls.Add(ImageDownLeft.Clone());
			_butPrintTicket.Align = Align.Left;
			_butPrintTicket.SetText("~           ДРУК КВИТАНЦІЇ");
			_butPrintTicket.OnClickAsync += ToPrintCheque;

			//Кнопка "Оферта"
			_butInfo = new ButtonZoomable(864, 29, 155, 36, ButtonZoomableRadius.MidleRadius)
						   {
							   Unit = nameof(TitlePanel),
							   Name = "Info"
						   };
			Image image1 = new Image(16, 6, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconInfo"));
			_butInfo.Controls.Add(image1);
			_butInfo.Controls.Add(ImageUpRight.Clone());
			_butInfo.Controls.Add(ImageDownLeft.Clone());
			_butInfo.Align = Align.Left;
			_butInfo.SetText("~        ОФЕРТА");
			_butInfo.OnClickAsync += control => PanelTermsOfServices.Instance.Show();

			_butLang = new ButtonZoomable(1029, 29, 88, 36, ButtonZoomableRadius.MidleRadius)
						   {
							   Unit = nameof(TitlePanel),
							   Name = "Lang",
							   Align = Align.Left
						   };
            var button = new Image(10, 6, 24, 24, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconGlobe"));
            _butLang.Controls.Add(button);
			_butLang.Controls.Add(ImageUpRight.Clone());
			_butLang.Controls.Add(ImageDownLeft.Clone());
			_butLang.SetText("~Current language");
			// Cycles to the language after the current one in the list. With languages A, B, C and
			// C current, the loop ends without a match and falls back to the default; a current
			// language missing from the list also falls back.
			_butLang.OnClickAsync += control =>
			{
				bool need = false;
				foreach (var lang in ControlUtils.GetAllLanguages())
				{
					if (need)
					{
						ControlUtils.GlobalLang = lang;
						return;
					}
					if (lang == ControlUtils.GlobalLang) need = true;
				}
				ControlUtils.GlobalLang = ControlUtils.DefaultLang;
			};

			// The chained assignments give the header buttons one shared font and theme colours;
			// the info button is included only in the background colours.
			_butLang.Font = _butPrintTicket.Font = _butPersonalCabinet.Font = _butShoppingCart.Font = Fonts.OpenSansSemiBold11;
			_butLang.UsualTextColor = _butPrintTicket.UsualTextColor = _butPersonalCabinet.UsualTextColor = _butShoppingCart.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Information);
			_butLang.PressedTextColor= _butPrintTicket.PressedTextColor = _butPersonalCabinet.PressedTextColor = _butShoppingCart.PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.Information);
			_butLang.UsualBackColor = _butPrintTicket.UsualBackColor = _butPersonalCabinet.UsualBackColor = _butShoppingCart.UsualBackColor = _butInfo.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Information);
			_butLang.PressedBackColor = _butPrintTicket.PressedBackColor = _butPersonalCabinet.PressedBackColor = _butShoppingCart.PressedBackColor = _butInfo.PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Information);
			
			_butShoppingCart.CapsLockStyle = _butPersonalCabinet.CapsLockStyle = _butPrintTicket.CapsLockStyle = _butLang.CapsLockStyle = true;

			// The rounded frame texture and both target areas are split into 3x3 pieces with
			// 5-pixel corners, so Draw can stretch the frame without distorting its corners.
			_rectsFrameSource = ControlHelper.SpliteRect3x3(LoaderTextureFont.GetRectangle("RoundedFrame5"), 5);
			int x = 1127, y = 29, w = 120, h = 36;// у дочернего элемента
			_rectsFrameDest1 = ControlHelper.SpliteRect3x3(new Rectangle(x, y, w, h), 5);
			_rectsFrameDest2 = ControlHelper.SpliteRect3x3(new Rectangle(300, 29, 92, 36), 5);
			var sdp = "№ " + ApplicationConfig.Instance.Point.DisplayPointId;
			// Longer point labels get the smaller font: a nine-character label such as "№ " plus a
			// seven-character id still uses size 16, ten or more use 15.
			SpriteFont spriteFont = sdp.Length <= 9 ? Fonts.OpenSansBold16 : Fonts.OpenSansBold15;
			// Centres the label inside the frame area. For a text 80 pixels wide, x = (120 - 80) /
			// 2 + 1127 = 1147; y centres the height of a digit within the 36-pixel frame, starting
			// at 29.
			int labelPointIdY = (h - (int)spriteFont.MeasureString("1").Y) / 2 + y;
			_labelPointId = new Label((int)((w - spriteFont.MeasureString(sdp).X) / 2) + x, labelPointIdY, Theme.Instance.GetLabelColor(LabelPurpose.Information), spriteFont);
			_labelPointId.SetText(sdp);

			_labelCompany = new Label(31, 984, Theme.Instance.GetLabelColor(LabelPurpose.Default), Fonts.OpenSansBold12);
			_labelCompany.SetText("~ТОВ \"ФК \"ЗРАЗОК\"");

			_labelSupportWorkingTime = new Label(283, 984, Theme.Instance.GetLabelColor(LabelPurpose.Help), Fonts.OpenSans12);
			_labelSupportWorkingTime.SetText("~Служба підтримки (з 8:00 до 20:00)");

            // Placeholder transparent label so Draw always has a non-null phone label even when no
            // processing contacts are configured.
            _labelSuportPhones = new Label(0,0,Color.Transparent, Fonts.OpenSansBold12);
            // The constant call-centre label is created only when that setting has a value, so
            // later code and Draw must tolerate it being null.
            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ConstantCallcenter))
                _labelSupportNumbers = new Label(608, 982, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSansBold14);
            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ProcessingCallcenter))
            {
                // The processing contacts are a comma-separated list; one, two, or three to four
                // entries pick different layouts below.
                var multipleContacts = ApplicationConfig.Instance.Point.ProcessingCallcenter.Split(',');

                if (multipleContacts.Length == 1)
                {
                    // When a constant number is also configured, it is shown first, then the
                    // connector word 20 pixels to its right, then the phone label 20 pixels
                    // further, each measured from the previous label's right edge.
                    if(!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ConstantCallcenter))
                    {
                        _labelSupportNumbers.SetText(ApplicationConfig.Instance.Point.ConstantCallcenter);
                        _label1 = new Label(_labelSupportNumbers.Rect.Right + 20, 984, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSans12);
                        _label1.SetText("~або");
                        _labelSuportPhones = new Label(_label1.Rect.Right + 20, 984, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSansBold12);
                    }
                    else
                        _labelSuportPhones = new Label(628, 984, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSansBold12); 
                    _labelSuportPhones.SetText(multipleContacts[0]);
                    // Spaces are removed from the contact before the Viber setting is searched for
                    // in it, so a spaced-out number still matches; the icon sits 5 pixels past the
                    // label's width.
                    if (!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.Viber) && multipleContacts[0].Replace(" ", "").Contains(ApplicationConfig.Instance.Point.Viber))
                    {
                        var image = new Image(_labelSuportPhones.Rect.Width + 5, 0, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconViber")) { Color = Color.White };
                        _labelSuportPhones.Controls.Add(image);
                    }
                }
                else if (multipleContacts.Length == 2)
                {
                    if (!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.ConstantCallcenter))
                    {
                        _labelSupportNumbers.SetText(ApplicationConfig.Instance.Point.ConstantCallcenter);
                        _label1 = new Label(_labelSupportNumbers.Rect.Right + 20, 984, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSans12);
                        _label1.SetText("~або");
                        // Two contacts are drawn as two lines, so the label starts at 974 instead
                        // of 984 to keep both rows within the footer.
                        _labelSuportPhones = new Label(_label1.Rect.Right + 20, 974, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSansBold12);
                    }
                    else
                        _labelSuportPhones = new Label(628, 974, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSansBold12); 
                    _labelSuportPhones.SetText(multipleContacts[0] + "\n" + multipleContacts[1]);
                    if (!string.IsNullOrEmpty(ApplicationConfig.Instance.Point.Viber))
                    {

                        if (multipleContacts[0].Replace(" ", "").Contains(ApplicationConfig.Instance.Point.Viber))
                        {
                            var image = new Image(_labelSuportPhones.Rect.Width + 5, 0, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconViber"));
                            _labelSuportPhones.Controls.Add(image);
                        }
                        else if (multipleContacts[1].Replace(" ", "").Contains(ApplicationConfig.Instance.Point.Viber))
                        {
                            var image = new Image(_labelSuportPhones.Rect.Width + 5, _labelSuportPhones.Rect.Height / 2, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconViber"));
                            _labelSuportPhones.Controls.Add(image);
                        }
                            
                    }
                }
                else
                {
                    // Three or four contacts are laid out as two rows of two, the label raised by
                    // half a glyph height so the block centres on the footer line.
                    _labelSuportPhones = new Label(608, 984 - (int)(Fonts.OpenSansBold12.MeasureString("A").Y / 2), Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSansBold12);
                    if (multipleContacts.Length == 3)
                        _labelSuportPhones.SetText(multipleContacts[0] + "              " + multipleContacts[1] + "\n" + multipleContacts[2]);
                    else if (multipleContacts.Length == 4)
                        _labelSuportPhones.SetText(multipleContacts[0] + "              " + multipleContacts[1] + "\n" + multipleContacts[2] + "              " + multipleContacts[3]);
                    _label1 = new Label((int)Fonts.OpenSansBold12.MeasureString(multipleContacts[0] + "   ").X, 984, Theme.Instance.GetLabelColor(LabelPurpose.CallCenter), Fonts.OpenSans12);
                    _label1.SetText("~або");
                }
			}
			// Download progress and basket closing are tracked whether or not a processing
			// call-centre number is configured.
			ServiceServer.CommonDownloadProcess += DownloadingProcess;


			// When the basket closes, the cart button is disabled and the bag and badge hidden; a
			// background task re-enables the cart after 3 seconds, and the funds type is cleared.
			PaymentLogicBasket.BasketClosed += () =>
			{
				_butShoppingCart.Enabled = _bag.Visibled = _indexUpper.Visibled = false;
				Task.Run(() =>
				{
					Thread.Sleep(3000);
					_butShoppingCart.Enabled = true;
				});
				Commons.FundsType = null;
			};
			

			_labelCompanyUrl = new Label(960, 984, Theme.Instance.GetLabelColor(LabelPurpose.Link), Fonts.OpenSansBold12);
			_labelCompanyUrl.SetText("http://company.example/");

			_labelDate = new Label(1185, 975, Theme.Instance.GetLabelColor(LabelPurpose.TimeDateInfo), Fonts.OpenSans12);
			_labelTime = new Label(1195, 995, Theme.Instance.GetLabelColor(LabelPurpose.TimeDateInfo), Fonts.OpenSans12);
			// Starts the endless clock loop on a thread-pool thread; it keeps running for the life
			// of the process.
			Task.Run(new Action(UpdateTime));

			// The personal-cabinet button text switches between its enter and exit captions as
			// sessions open and close.
			PersonalPaymentLogic.SessionOpened += () => 
			{ 
				_butPersonalCabinet.SetText("~          ВИЙТИ З КАБІНЕТУ"); 
			};
			PersonalPaymentLogic.SessionClosed += () => 
			{ 
				_butPersonalCabinet.SetText("~         ОСОБИСТИЙ КАБІНЕТ"); 
			};

			_timer = new Image(318, 37, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconTimer"));
			// Shows the session countdown; its text comes from UpdateTime and is cleared on every
			// page change.
			_timeExpiring = new Label(342, 30, Theme.Instance.GetLabelColor(LabelPurpose.Caption), Fonts.OpenSansBold18);

			_bag = new Image(260, 29, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Bag"))
			{
				Visibled = false
			};

			// Child of the bag image, so its position is relative to the bag and it shows the
			// basket residue next to it.
			_labelResidue = new Label(30,0, Theme.Instance.GetLabelColor(LabelPurpose.Residue), Fonts.OpenSans12);
			
			_bag.Controls.Add(_labelResidue);






			// && binds tighter than ||, so the first test covers a window spanning the end and
			// start of the year, and the atlas check applies to both halves; the first matching
			// window wins and the decoration stays null otherwise.
			if ((DateTime.Now.Month == 12 && DateTime.Now.Day > 14 || DateTime.Now.Month == 1 && DateTime.Now.Day < 16) && LoaderTextureFont.ExistsRectangle("NewYear"))
				_celebrateAdditional = new Image(10, 40, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("NewYear"));
			else if (DateTime.Now.Month == 8 && DateTime.Now.Day > 22 && DateTime.Now.Day < 25 && LoaderTextureFont.ExistsRectangle("IndependenceDay"))
				_celebrateAdditional = new Image(10, 10, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IndependenceDay"));
			else if (DateTime.Now.Month == 3 && DateTime.Now.Day > 5 && DateTime.Now.Day < 9 && LoaderTextureFont.ExistsRectangle("Spring"))
				_celebrateAdditional = new Image(10, 10, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Spring"));
			else if (DateTime.Now.Year == 2021 && DateTime.Now.Month == 5 && DateTime.Now.Day >= 1 && DateTime.Now.Day < 10 && LoaderTextureFont.ExistsRectangle("Spring"))
				_celebrateAdditional = new Image(10, 15, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Spring"));
			else if (DateTime.Now.Month == 10 && DateTime.Now.Day > 12 && DateTime.Now.Day < 15 && LoaderTextureFont.ExistsRectangle("Mace"))
				_celebrateAdditional = new Image(200, 35, 60, 38, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Mace"));

			// Both connection events write the status-dot colour, so whichever event arrives last
			// decides what Draw shows.
			SupportConnection.OnInternetConnection += SupportConnection_OnInternetConnection;
			SupportConnection.OnGetPing += SupportConnection_OnGetPing;
		}



		////////////////////////////////////////////////////////////////////////////////////////////		ПУБЛИЧНЫЕ МЕТОДЫ
		internal void ChangeScreen(InterfacePage page)
		{

			// Условия для включения кнопки справки
			_butInfo.Visibled = page == InterfacePage.FillFunds || page == InterfacePage.SelectedService || page == InterfacePage.Failed;

			// Условия для включения таймера
			switch (page)
			{
				// Each page group fixes whether the countdown shows and whether the header buttons
				// are hidden; any page not listed keeps the buttons as they are and turns the
				// countdown on.
				case InterfacePage.WaitNominal:
				case InterfacePage.Active:
					_needTimer = false;
					HideButtons();
					break;
				case InterfacePage.IdentificationFunds:
				case InterfacePage.FillFunds:
				case InterfacePage.WaitPrintCheque:
				case InterfacePage.RegisterCard:
				case InterfacePage.ConfirmationByPaymentCard:
				case InterfacePage.ConfirmationBySMS:
				case InterfacePage.SelectedService:
					_needTimer = true;
					HideButtons();
					break;
				case InterfacePage.SpecialNotification:
					_needTimer = false;
					HideButtons();
					break;
				case InterfacePage.PrintCheque:
				case InterfacePage.Cheque:
				case InterfacePage.WaitPrintReceipt:
				case InterfacePage.CorrectionPhone:
				case InterfacePage.Failed:
				case InterfacePage.Restovers:
				case InterfacePage.FailPayment:
					_needTimer = true;
					HideButtons();
					break;
				case InterfacePage.WaitingPayment:
				case InterfacePage.WaitEnd:
					_needTimer = false;
					// The print button is set visible and then immediately hidden again by
					// HideButtons, so on these pages it ends up hidden.
					_butPrintTicket.Visibled = true;
					HideButtons();
					break;
				case InterfacePage.Services:
				case InterfacePage.Search:
					// On the catalogue pages the three buttons show only when no basket is open or
					// the open basket has no residue left; VerifyBasketAnimation then adjusts the
					// cart, bag and badge.
					_butPrintTicket.Visibled = _butShoppingCart.Visibled = _butPersonalCabinet.Visibled = !PaymentLogicBasket.IsOpenedBasket || PaymentLogicBasket.Residue <= 0;
					VerifyBasketAnimation();
					_needTimer = false;
					break;
				case InterfacePage.Basket:
					HideButtons();
					_needTimer = true;
					break;
				default:
					_needTimer = true;
					break;
			}

			// Clears the countdown so a stale value never appears on the new page; UpdateTime
			// refills it within a second.
			_timeExpiring.SetText("");
		}

		void HideButtons()
        {
			_butPrintTicket.Visibled = _butShoppingCart.Visibled = _butPersonalCabinet.Visibled = false;
		}

		/// <summary>
		/// Проверить корзину
		/// </summary>
		private void VerifyBasketAnimation()
		{
			if (PaymentLogicBasket.IsOpenedBasket)
			{
				if (PaymentLogicBasket.Residue > 0)
				{
					string text = PaymentLogicBasket.Residue.ToCurrencyString();
					// Keeps the residue within the bag: a text of "12345" becomes "1234+".
					if (text.Length > 4) text = text.Substring(0, 4) + "+";

					_labelResidue.SetText(text);
					_bag.Visibled = true;
					// The return button ignores taps for the first 2 seconds after the bag appears
					// and is re-enabled by a background task; an exception there is only logged.
					_buttonReturnToSelectServiceForResidue.Enabled = false;
					_butShoppingCart.Visibled = false;
					Task.Run(() =>
					{
						try
						{
							Thread.Sleep(2000);
							_buttonReturnToSelectServiceForResidue.Enabled = true;
						}catch(Exception ex) { AppError.Warning(ex.ToString()); }
					});
					_indexUpper.Visibled = false;
				}
				else if(PaymentLogicBasket.GetBasket().Nominals.Count == 0)
				{
					_indexUpper.SetText(Terminal.Payment.UI.Basket.Instance.CountPaymentsInBasket.ToString());
					_indexUpper.Visibled = true;
					if(InterfaceSettings.CurentPage == InterfacePage.Services) _butShoppingCart.Visibled = true;
				}
			}
			else
			{
				// Without an open basket, the bag and badge are hidden and all three buttons
				// return on the Services page.
				_bag.Visibled = _indexUpper.Visibled = false;
				if (InterfaceSettings.CurentPage == InterfacePage.Services)
                {
					_butShoppingCart.Visibled = _butPrintTicket.Visibled = _butPersonalCabinet.Visibled = true;
				}
			}
		}

		/// <summary>
		/// Runs forever on a background thread, writing the clock, date and countdown once a
		/// second; other exceptions are logged and the loop continues, but a thread abort ends it.
		/// </summary>
		void UpdateTime()
		{
			while (true)
			{
				try
				{
					DateTime now = DateTime.Now;
					byte min = (byte)(now.TimeOfDay.Minutes);
					byte sec = (byte)(now.TimeOfDay.Seconds);
					// Minutes and seconds are zero-padded, hours are not: 9 hours, 5 minutes, 7
					// seconds gives "9:05:07".
					if (min < 10)
					{
						if (sec < 10) _labelTime.SetText(now.TimeOfDay.Hours + ":0" + min + ":0" + sec);
						else _labelTime.SetText(now.TimeOfDay.Hours + ":0" + min + ":" + sec);
					}
					else
					{
						if (sec < 10) _labelTime.SetText(now.TimeOfDay.Hours + ":" + min + ":0" + sec);
						else _labelTime.SetText(now.TimeOfDay.Hours + ":" + min + ":" + sec);
					}
					_labelDate.SetText(now.ToString("dd.MM.yyyy"));
					// Values of 999 and above are not written, so the label keeps its previous
					// text.
					if (Commons.CurentTime < 999) _timeExpiring.SetText(Commons.CurentTime.ToString());
					Thread.Sleep(1000);
				}
				catch (ThreadAbortException ex)
				{
					AppError.Warning(ex.ToShortString());
					break;
				}catch (Exception ex)
				{
					AppError.Warning(ex.ToString());
				}
			}
		}

		internal void BasketSessionClosed()
		{
			VerifyBasketAnimation();
		}

		public void ResetLang()
		{
			ControlUtils.GlobalLang = ControlUtils.DefaultLang;
		}

		/// <summary>
		/// Called once per frame; each button checks for a click itself, and the residue return
		/// area is checked only while the bag is shown.
		/// </summary>
		public void Update()
		{
			_butInfo.ClickInControl();
			_butLang.ClickInControl();
			_butPrintTicket.ClickInControl();
			_butShoppingCart.ClickInControl();
			_butPersonalCabinet.ClickInControl();
			if (_bag.Visibled) _buttonReturnToSelectServiceForResidue.ClickInControl();
		}

		public void Draw()
		{
			// The logo and seasonal decoration are left out on the SpecialNotification page;
			// everything else is drawn on every page.
			if (InterfaceSettings.CurentPage != InterfacePage.SpecialNotification)
			{
				GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _vectorDestLogo, _rectSourceLogo, Theme.Instance.Logo);
				_celebrateAdditional?.Draw(GraphicInstance.SpriteBatch);
			}
		
			GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestPoint, _rectSourcePoint, _colorNetworkPoint);

			_butShoppingCart.Draw(GraphicInstance.SpriteBatch);
			_butPersonalCabinet.Draw(GraphicInstance.SpriteBatch);
			_butPrintTicket.Draw(GraphicInstance.SpriteBatch);
			_butInfo.Draw(GraphicInstance.SpriteBatch);
			_butLang.Draw(GraphicInstance.SpriteBatch);
			
			_labelPointId.Draw(GraphicInstance.SpriteBatch);
			_labelCompany.Draw(GraphicInstance.SpriteBatch);
			_labelSupportWorkingTime.Draw(GraphicInstance.SpriteBatch);
			_labelSuportPhones.Draw(GraphicInstance.SpriteBatch);
			_label1?.Draw(GraphicInstance.SpriteBatch);
			_labelCompanyUrl.Draw(GraphicInstance.SpriteBatch);
			_labelDate.Draw(GraphicInstance.SpriteBatch);
			_labelTime.Draw(GraphicInstance.SpriteBatch);

			// Контакт для обработки программного обеспечения
			_labelSupportNumbers?.Draw(GraphicInstance.SpriteBatch);

			// Draws the nine frame pieces around the point number, and the second, translucent
			// frame around the countdown only when the countdown is needed.
			for (byte i = 0; i < 9; i++)
			{
				GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsFrameDest1[i], _rectsFrameSource[i], Theme.Instance.FrameForPoint);
				if (_needTimer)
					GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _rectsFrameDest2[i], _rectsFrameSource[i], Color.FromNonPremultiplied(255, 255, 255, 80));
			}
			if (_needTimer)
			{
				_timer.Draw(GraphicInstance.SpriteBatch);
				_timeExpiring.Draw(GraphicInstance.SpriteBatch);
			}


			// On the Services page the badge and bag blink: they are drawn only while the
			// millisecond counter's remainder modulo 1000 exceeds 600, about 400 ms of each
			// second.
			if (InterfaceSettings.CurentPage == InterfacePage.Services && GraphicInstance.TotalMilliseconds % 1000 > 600)
			{
				_indexUpper.Draw(GraphicInstance.SpriteBatch);
				_bag.Draw();
			}

			// Drawn last so the download progress bar overlays the footer.
			_progressBar?.Draw();
		}
		///////////////////////////////////////////////////////////////////////////////////////////////		ОБРАБОТЧИКИ СОБЫТИЙ
		
		private void ToBasket(Control btn)
		{
			InterfaceSettings.SetCurentPage(InterfacePage.Basket, null);
			// Clears the badge text once the user opens the basket.
			_indexUpper.SetText("");
		}
		private void ToPrintCheque(Control btn)
		{
			InterfaceSettings.SetCurentPage(InterfacePage.PrintLaterCheque, null);
		}
		/// <summary>
		/// Toggles the cabinet: opens the sign-in flow when no session is open, otherwise closes
		/// the current session.
		/// </summary>
		private void ToEnterAcount(Control control)
		{			
			if (!PersonalPaymentLogic.IsOpenedSession)
				AuthorizationAPI.Instance.EnterPersonalCabinet();
			else
				PersonalPaymentLogic.CloseSession();

		}
		/// <summary>
		/// Driven by the download service: "start" creates a full-width bar whose maximum is the
		/// given position, "pos" moves it only while below that maximum, other texts set the value
		/// unconditionally, and "done" hides the bar, waits one second and drops it.
		/// </summary>
		private void DownloadingProcess(string text, int minutes, int seconds, int position)
		{
			switch (text)
			{
				case "start":
					_progressBar = new ProgressBarLinear(0, 970, 1280, 3) { MaxStep = position };
					break;
				case "done":
					if (_progressBar != null) _progressBar.Visibled = false;
					Thread.Sleep(1000);
					_progressBar = null;
					break;
				case "pos":
					if (_progressBar != null && position < _progressBar.MaxStep) _progressBar.Value = position;
					break;
				default:
					if (_progressBar != null) _progressBar.Value = position;
					break;
			}
		}
		private void SupportConnection_OnInternetConnection(ConnectionStates state)
		{
			// A full connection hides the dot; any other state shows it white.
			_colorNetworkPoint = state == ConnectionStates.Full ? Color.Transparent : Color.White;
		}
		/// <summary>
		/// Maps ping to a green-to-red colour: 0 gives white, under 600 pure green; 1000 gives red
		/// (1000-600)/5 = 80 with full green; 2000 gives full red with green (3150-2000)/5 = 230;
		/// 3150 and above is pure red.
		/// </summary>
		private void SupportConnection_OnGetPing(long ping)
		{
			if (ping < 600) _colorNetworkPoint = ping == 0 ? Color.White : new Color(0, 255, 0);
			else if (ping < 1875) _colorNetworkPoint = new Color((int)((ping - 600) / 5), 255, 0);
			else if(ping < 3150) _colorNetworkPoint = new Color(255, (int)((3150 - ping) / 5), 0);
			else _colorNetworkPoint = new Color(255, 0, 0);
		}
	}
}
