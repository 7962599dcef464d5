/*
 * Runs the service login page of the terminal: a login and password form with an on-screen numeric
 * keyboard, then, after a successful server check, three large tiles for going home, sending
 * encashment and opening administration. The single instance is created once and reused;
 * Initialize rebuilds every control each time the page is shown, and Remove drops them. The flag
 * _enable chooses which set of controls Update polls and Draw paints, so only the visible set
 * reacts to taps. Keystrokes arrive through KeyboardOnClick and go to whichever display was last
 * tapped, with the password kept apart from its masked display.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;

using Terminal.Entities;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using Terminal.Providers.Hardware;
using Terminal.Providers.Processing.Galmevo;
using XNA.Controls;
using XNA.Themes;
using User = Terminal.Entities.User;

namespace Terminal.Payment.UI
{
    internal class SendIncass : Screen
    {
        internal static SendIncass Instance { get; private set; }
        /// <summary>
        /// Any failure while building the instance is logged as fatal and rethrown; .NET then wraps
        /// it in a TypeInitializationException on first use of the type, so the page cannot be used
        /// at all.
        /// </summary>
        static SendIncass()
        {
            try
            {
                Instance = new SendIncass();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }

        /// <summary>
        /// The control list is created only here; Initialize clears it on each showing of the page
        /// instead of making a new one.
        /// </summary>
        private SendIncass()
            : base(InterfacePage.SendIncass)
        {
            _controls = new List<Control>();
        }

        private Label _labelLogin;
        private Label _labelPassword;

        private List<Control> _controls;
        private Display[] _displays;
        /// <summary>
        /// The display that receives keyboard input. It stays null until a display is tapped, and
        /// KeyboardOnClick drops every key while it is null.
        /// </summary>
        private Display _displayEntry;
        private KeyboardBig _keyBoard;
        private ButtonZoomable _buttonToHome;
        private ButtonZoomable _buttonToLogin;


        private ButtonZoomable _buttonSendIncass;
        private ButtonZoomable _buttonEnterAdmin;

        /// <summary>
        /// Holds the real password characters while _displays[1] shows only asterisks;
        /// KeyboardOnClick and the reset handler keep the two the same length.
        /// </summary>
        private StringBuilder _stringBuffer;

        /// <summary>
        /// Called each time the page is shown: it resets authorisation and sets _enable to false so
        /// the login form is shown, not the tiles from an earlier session.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _controls.Clear();
            IsAuthorised = false;
            _stringBuffer = new StringBuilder(30);
            _enable = false;

            // The labels act as placeholders drawn over the displays; alpha 128 makes the black
            // text half transparent.
            _labelLogin = new Label(574, 272, Color.FromNonPremultiplied(0, 0, 0, 128), Fonts.OpenSansSemiBold22);

            _labelPassword = new Label(560, 380, Color.FromNonPremultiplied(0, 0, 0, 128), Fonts.OpenSansSemiBold22);
            _labelPassword.SetText(" ПАРОЛЬ");

            // Keys from this keyboard are routed by KeyboardOnClick to the display in
            // _displayEntry.
            _keyBoard = new KeyboardBig(550) { Language = KeyboardLanguage.NumericWithPoint, CapsLock = KeyboardCapsLock.None };
            _keyBoard.OnClick += KeyboardOnClick;

            _buttonToHome = new ButtonZoomable(300, 110, 300, 90, ButtonZoomableRadius.Radius20)
            {
                Name = "ToHome",
                Unit = "SendIncass"
            };
            var imageHome = new Image(30, 31, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconHome"));
            _buttonToHome.SetText("ДОДОМУ");
            // The chained assignment gives the normal text, pressed text and home icon one theme
            // colour.
            _buttonToHome.UsualTextColor = _buttonToHome.PressedTextColor = imageHome.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.HomeTransparent);
            _buttonToHome.PressedBackColor = _buttonToHome.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.HomeTransparent);
            _buttonToHome.Font = Fonts.OpenSansSemiBold20;
            _buttonToHome.Controls.Add(imageHome);
            _buttonToHome.OnClickAsync += ToHome;

            var imageArrow = SharedElements.Arrow;
            // Places the arrow near the right edge of the 300-wide login button and turns it 90
            // degrees.
            imageArrow.SetPosition(238, 30);
            imageArrow.Angle = 90;

            _buttonToLogin = new ButtonZoomable(680, 110, 300, 90, ButtonZoomableRadius.Radius20)
            {
                Unit = "SendIncass",
                Name = "Login",
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.OrderSelected),
                UsualTextColor = imageArrow.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.OrderSelected)
            };
            _buttonToLogin.SetText("УВІЙТИ");
            _buttonToLogin.Font = Fonts.OpenSansSemiBold20;
            _buttonToLogin.Controls.Add(imageArrow);
            _buttonToLogin.OnClickAsync += Authorization;

            // Index 0 is the login and index 1 the password; Update, Draw and KeyboardOnClick all
            // depend on this order.
            _displays = new Display[2];

            _displays[0] = new Display(300, 262, 680, 60, 255, LoaderTextureFont.RoundedRect313Radius20)
            {
                Font = Fonts.OpenSansSemiBold22,
                UseCursor = true,
                UseResetButton = true
            };

            // Prefills the last login that passed authorisation. The login placeholder gets text
            // only when nothing is prefilled, so it never overlaps a stored login.
            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.OtherSettings.LastAdminLogin))
                _displays[0].Text = ApplicationConfig.Instance.OtherSettings.LastAdminLogin;
            else
                _labelLogin.SetText(" ЛОГІН");


            _displays[1] = new Display(300, 369, 680, 60, 255, LoaderTextureFont.RoundedRect313Radius20)
            {
                Font = Fonts.OpenSansSemiBold22,
                UseCursor = true,
                UseResetButton = true
            };
            // the clear button empties the asterisks: the typed password goes with them
            _displays[1].OnClickReset += _ => _stringBuffer.Clear();
            // Always reports success; failures during setup surface as exceptions.
            return true;
        }

        internal override void Remove(InterfacePage nextPage)
        {
            _displays = null;
            _displayEntry = null;

            _labelLogin = null;
            _labelPassword = null;

            _buttonToLogin = null;
            _keyBoard = null;

            IsAuthorised = false;
            User = null;

            // Closes any error popup so it does not stay on screen over the next page.
            Popup.Instance.Close();
        }

        /// <summary>
        /// Polled every frame. While _enable is false only the login form is polled, afterwards
        /// only the tiles, and the home button in both states.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            if (!_enable)
            {
                _keyBoard.ClickInControl();
                _buttonToLogin.ClickInControl();
                if (_displays[0].ClickInControl())
                {
                    // Tapping a display hides its placeholder, makes it the keyboard target and
                    // the focused editor, and closes an error popup left from a failed login.
                    _labelLogin.Visibled = false;
                    _displayEntry = _displays[0];
                    Control.FocusedTextEditor = _displays[0];
                    Popup.Instance.Close();
                }
                if (_displays[1].ClickInControl())
                {
                    // The password placeholder is hidden by emptying its text rather than by
                    // Visibled.
                    _labelPassword.SetText("");
                    _displayEntry = _displays[1];
                    Control.FocusedTextEditor = _displays[1];
                    Popup.Instance.Close();
                }
            }
            else
            {
                _buttonSendIncass.ClickInControl();
                _buttonEnterAdmin.ClickInControl();
            }
            _buttonToHome.ClickInControl();
        }

        /// <summary>
        /// Follows the same branch as Update. The labels are drawn after the displays, so the
        /// placeholders lie on top of them.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {

            if (!_enable)
            {
                _buttonToLogin.Draw(GraphicInstance.SpriteBatch);
                _keyBoard.Draw(GraphicInstance.SpriteBatch);
                _displays[0].Draw(GraphicInstance.SpriteBatch);
                _displays[1].Draw(GraphicInstance.SpriteBatch);
                _labelLogin.Draw(GraphicInstance.SpriteBatch);
                _labelPassword.Draw(GraphicInstance.SpriteBatch);
            }
            else
            {
                _buttonSendIncass.Draw(GraphicInstance.SpriteBatch);
                _buttonEnterAdmin.Draw(GraphicInstance.SpriteBatch);
            }
            _buttonToHome.Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Set to true only by a successful Authorization; ToHome reads it, and Remove and
        /// Initialize reset it.
        /// </summary>
        internal bool IsAuthorised { get; set; }
        internal User User { get; set; }
        
        /// <summary>
        /// After an authorised session, Commons.ShowExistNewVersionSoftWare is called before the
        /// page goes back to the welcome screen.
        /// </summary>
        private void ToHome(Control control)
        {
            if (IsAuthorised)
                Commons.ShowExistNewVersionSoftWare();

            InterfaceSettings.SetCurentPage(InterfacePage.Wellcome, true);
        }

        /// <summary>
        /// Runs as the login button's async click handler. Inputs are disabled during the server
        /// call. On success it builds the three tiles and sets _enable; on failure it shows a popup
        /// chosen by the exception message.
        /// </summary>
        private void Authorization(Control control)
        {
            _displays[0].Enabled = false;
            _displays[1].Enabled = false;
            _buttonToHome.Enabled = false;
            _buttonToLogin.Enabled = false;

            Preloader.Instance.Show("~АВТОРИЗАЦІЯ");

            var bill = new BillingProtocol();
            // The password comes from the buffer, not from the display, because the display holds
            // only asterisks.
            User = new User {Login = _displays[0].Text, Password = _stringBuffer.ToString()};

            var Result = false;
            try
            {
                // The User returned by CashierAuth replaces the one built above; if the call
                // throws, User keeps the typed credentials.
                User = bill.CashierAuth(User);
                // Settings are written only when the login changed, so repeated logins by the same
                // user do not store them again; the next Initialize prefills this value.
                if (ApplicationConfig.Instance.OtherSettings.LastAdminLogin != _displays[0].Text)
                {
                    ApplicationConfig.Instance.OtherSettings.LastAdminLogin = _displays[0].Text;
                    TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.OtherSettings);
                }
                IsAuthorised = true;
                Commons.CurentTime = 120;
                Result = true;
            }
            catch (Exception ex)
            {
                // Matches exact message strings; an exception with any other message only closes
                // the preloader, with no popup.
                switch (ex.Message)
                {
                    case "authError":
                        Popup.Instance.Show("~Пара логін-пароль не знайдена");
                        break;
                    case "connectFailured":
                        Popup.Instance.Show("~     Нема зв'язку з сервером");
                        break;
                    case "problemWithServer":
                        Popup.Instance.Show("~Виникли проблеми на сервері");
                        break;
                    case "permissionDenied":
                        Popup.Instance.Show("~Доступ заборонено");
                        break;
                    case "unknownProblemm":
                        Popup.Instance.Show("~Виникла невідома проблема");
                        break;
                    case "invalid argument":
                        Popup.Instance.Show("~Не вказаний логін чи пароль");
                        break;
                }
            }
            finally
            {
                // In finally so the preloader closes whether authorisation succeeded or failed.
                Preloader.Instance.Close(false);
            }

            if (Result)
            {
                // Replaces the small home button with a large tile. Because the field is
                // reassigned, the re-enable step below acts on this new button.
                _buttonToHome = new ButtonZoomable(30, 400, 380, 228, ButtonZoomableRadius.Radius15)
                {
                    Name = "ToHome",
                    Unit = "SendIncass",
                    PressedBackColor = new Color(0, 0, 0, 80),
                    UsualBackColor = new Color(0, 0, 0, 80),
                    WithShadow = true
                };
                _buttonToHome.OnClickAsync += ToHome;

                // A shared header strip; each tile gets its own Clone of it.
                var panelFon = new Panel(0, 0, 380, 80, PanelType.TopRounded10, ButtonZoomableRadius.Radius15) { Color = Color.FromNonPremultiplied(0, 0, 0, 100) };
                var labelHome = new Label(150, 25, Theme.Instance.GetLabelColor(LabelPurpose.BluePurple), Fonts.OpenSansBold14);
                labelHome.SetText("ДОДОМУ");

                var image = new Image(152, 110, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconHomeBig")) {Color = Theme.Instance.IconColor};
                _buttonToHome.Controls.Add(image);
                _buttonToHome.Controls.Add(panelFon.Clone());
                _buttonToHome.Controls.Add(labelHome);

                // Tiles sit at x 30, 450 and 870: 420 apart and 380 wide, leaving 40-pixel gaps.
                _buttonSendIncass = new ButtonZoomable(450, 400, 380, 228, ButtonZoomableRadius.Radius15)
                {
                    Unit = "SendEncashment",
                    Name = "Send",
                    PressedBackColor = new Color(0, 0, 0, 80),
                    UsualBackColor = new Color(0, 0, 0, 80),
                    WithShadow = true
                };
                _buttonSendIncass.OnClickAsync += SendIncassation;

                image = new Image(152, 110, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconEncashment")) { Color = Theme.Instance.IconColor };
                labelHome = new Label(120, 25, Theme.Instance.GetLabelColor(LabelPurpose.BluePurple), Fonts.OpenSansBold14);
                labelHome.SetText("  ІНКАСАЦІЯ");
                _buttonSendIncass.Controls.Add(image);
                _buttonSendIncass.Controls.Add(panelFon.Clone());
                _buttonSendIncass.Controls.Add(labelHome);

                _buttonEnterAdmin = new ButtonZoomable(870, 400, 380, 228, ButtonZoomableRadius.Radius15)
                {
                    Unit = "SendEncashment",
                    Name = "ToAdmin",
                    PressedBackColor = new Color(0, 0, 0, 80),
                    UsualBackColor = new Color(0, 0, 0, 80),
                    WithShadow = true
                };
                _buttonEnterAdmin.OnClickAsync += EnterAdmin;

                image = new Image(152, 110, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconSettings")) { Color = Theme.Instance.IconColor };
                labelHome = new Label(70, 25, Theme.Instance.GetLabelColor(LabelPurpose.BluePurple), Fonts.OpenSansBold14);
                labelHome.SetText("    АДМІНІСТРУВАННЯ");
                _buttonEnterAdmin.Controls.Add(image);
                _buttonEnterAdmin.Controls.Add(panelFon.Clone());
                _buttonEnterAdmin.Controls.Add(labelHome);
                // From the next frame Update and Draw switch to the tile set.
                _enable = true;
            }
            // Runs on both outcomes, so after a failed login the form can be used again to retry.
            _displays[0].Enabled = true;
            _displays[1].Enabled = true;
            _buttonToHome.Enabled = true;
            _buttonToLogin.Enabled = true;
        }

        /// <summary>
        /// False while the login form is shown, true after successful authorisation; Update and
        /// Draw branch on it.
        /// </summary>
        private bool _enable;

        private void KeyboardOnClick(string unit, string symbol)
        {
            // Redraw notifications from the keyboard carry no character and are ignored.
            if (symbol == "redraw")
                return;

            // Any real key closes an open error popup.
            Popup.Instance.Close();
            if (_displayEntry != null)
            {
                if (_displayEntry == _displays[0])
                {
                    // The login display takes the symbol as typed; "del" removes one character and
                    // only when there is text.
                    if (symbol == "del")
                    {
                        if (_displayEntry.Text.Length > 0)
                            _displayEntry.Backspace();
                    }
                    else
                        _displayEntry.Text = _displayEntry.Text + symbol;
                }
                else
                {
                    // Password edits change the display and the buffer together: typing "1" then
                    // "2" gives display "**" and buffer "12", and "del" leaves "*" and "1".
                    if (symbol == "del")
                    {

                        if (_displayEntry.Text.Length > 0)
                        {
                            _displayEntry.Backspace();
                            if (_stringBuffer.Length > 0)
                                _stringBuffer.Remove(_stringBuffer.Length - 1, 1);
                            else
                                _displayEntry.ClearText();
                        }
                    }
                    else
                    {
                        _displayEntry.Text = _displayEntry.Text + "*";
                        _stringBuffer.Append(symbol);
                    }
                }
            }
        }
        private void EnterAdmin(Control control)
        {
            InterfaceSettings.SetCurentPage(InterfacePage.SettingsWellcome, null);
        }

        /// <summary>
        /// The button is disabled before the call so a second tap cannot send again; it stays
        /// disabled until the next successful Authorization builds a new one.
        /// </summary>
        private void SendIncassation(Control control)
        {
            _buttonSendIncass.Enabled = false;
            Administrator.Instance.SendEncashment(null);
        }
    }
}
