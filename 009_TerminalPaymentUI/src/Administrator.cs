/*
 * Runs the collection and administration screen as a single shared instance: a login form comes
 * first, then seven tabs of service data and actions. Authorization sends the typed login and the
 * buffered password to BillingProtocol.CashierAuth, loads support messages, then opens tab 0. Tab
 * changes are deferred: TabClick stores a tab-building method in BetweenRedraw, and the next
 * Update runs it once and clears it. _enable decides whether Update polls the login controls or
 * the tab controls, _selectedIndexTab picks the Draw branch (-1 is the login form), and _repair
 * hands both Update and Draw to RepairIncass. Initialize must run before Update and Draw, because
 * it creates the displays, keyboard, labels and buttons they use, and Remove clears the shared
 * user so the next visit starts at the login form again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Timers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;
using Newtonsoft.Json;
using Terminal.Mediator;
using QRCoder;
using Terminal.Entities;
using Terminal.Logic.LifeCycle;
using Terminal.ManagerApplication;
using Terminal.Payment.UI;
using Terminal.Provider.Hardware.Monitoring;
using Terminal.Providers;
using Terminal.Providers.Hardware.BillValidator;
using static Terminal.Providers.Helper;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Providers.Storage;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Point = Microsoft.Xna.Framework.Point;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Timer = System.Timers.Timer;

// ReSharper disable once CheckNamespace

namespace Terminal.Payment.UI
{
    /// <summary>
    /// инкассация
    /// </summary>
    internal partial class Administrator : Screen
    {
        #region Constructor

        #region constructor

        /// <summary>
        /// Creates Instance once, unless the calling assembly is named UniTest, in which case
        /// Instance stays null. Any failure is logged as fatal and rethrown, so the type
        /// initializer fails and later access to the class throws TypeInitializationException.
        /// </summary>
        static Administrator()
        {
            try
            {
                // ReSharper disable once PossibleNullReferenceException
                if (Assembly.GetCallingAssembly().GetName().Name != "UniTest") Instance = new Administrator();
            }
            catch (Exception exp)
            {
                Logs.AppError.Fatal($"{exp}");
                throw;
            }
        }
        /// <summary>
        /// Конструктор сцены инкассации
        /// </summary>
        private Administrator() : base(InterfacePage.Encashment)
        {
            // _user is static, so this empty user is replaced later by the result of CashierAuth
            // or by the user handed over through SendIncass.
            _user = new User();

            _tooltip = new ToolTip();

            // Content area under the tab row, 279 px shorter than the window and starting at y=95;
            // for a 1080 px tall window it is 801 px high and ends at y=896.
            _background = new Rectangle(0, 95, GraphicInstance.Window.Width, GraphicInstance.Window.Height - 279);
            _controls = new List<Control>();
            _authControls = new List<Control>();
            // Seven tabs laid out left to right: x = 240 + 114*i with width 111, leaving a 3 px
            // gap; the last tab (i=6) starts at 924 and ends at 1035.
            _tabButton = new ButtonZoomable[7];
            for (byte i = 0; i < _tabButton.Length; i++)
            {
                // The loop variable is copied so each click lambda captures its own index;
                // capturing i directly would give every handler the value left when the loop ends.
                var tabIndex = i;
                _tabButton[i] = new ButtonZoomable(240 + 114 * i, 29, 111, 36, ButtonZoomableRadius.Black5) { Unit = "AdminTab", Font = Fonts.OpenSansSemiBold10, UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Information), UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Information) };
                _tabButton[i].OnClickAsync += a => TabClick(tabIndex);
            }
            // The array index of each caption must match the case numbers in TabClick, which map
            // index 0..6 to TabInfo..TabVersionsSoft.
            _tabButton[0].SetText("ВІДОМОСТІ");
            _tabButton[1].SetText("ІНКАСАЦІЇ");
            _tabButton[2].SetText("ПЛАТЕЖІ");
            _tabButton[3].SetText("КЕРУВАННЯ");
            _tabButton[4].SetText("МЕНЮ ТЕХНІКА");
            _tabButton[5].SetText("ФЛЕШКА");
            _tabButton[6].SetText("ВЕРСІЇ ПЗ");


            // Name is set to the same string as the visible caption.
            _tabButton[0].Name = "ВІДОМОСТІ";
            _tabButton[1].Name = "ІНКАСАЦІЇ";
            _tabButton[2].Name = "ПЛАТЕЖІ";
            _tabButton[3].Name = "КЕРУВАННЯ";
            _tabButton[4].Name = "МЕНЮ ТЕХНІКА";
            _tabButton[5].Name = "ФЛЕШКА";
            _tabButton[6].Name = "ВЕРСІЇ ПЗ";
            // Борода, але це єдиний спосіб відмонтувати флешку та кардрідер
            if (Environment.UserName == "root")
            {
                // Only when running as root: a missing /mnt is created, otherwise every existing
                // subdirectory of /mnt is passed to umount through a shell call, one call per
                // directory.
                if (!Directory.Exists("/mnt")) Directory.CreateDirectory("/mnt");
                else foreach (var mountdir in Directory.GetDirectories("/mnt")) SyscallSystem("umount " + mountdir);
            }

            // Subscribed once, here in the private constructor, so each request prints every
            // received collection through PrintIncass; an empty or null status is replaced by a
            // fixed text.
            PrintOtherEncashmentCommand.OnRequestToPtintOtherIncass += (componentsArray) =>
            {
                foreach (OtherEncashmentComponents entity in componentsArray)
                {
                    PrintIncass(entity.Encashment, string.IsNullOrEmpty(entity.Status) ? "закрита дистанційно з порталу" : entity.Status, entity.InstanceQuantity, entity.Address, entity.User, entity.ExternalPointId, entity.InternalPointId);
                }
            };
        }

        /// <inheritdoc />
        /// <summary>
        /// Инициализация сцены
        /// </summary>
        /// <param name="parameter"></param>
        internal override bool Initialize(object parameter)
        {
            // Hardware resource data is built on a background thread, and Initialize does not wait
            // for it, so _resource can still hold its earlier value (or null) while the screen is
            // already drawn. On failure only a warning is logged and _resource is left unchanged.
            new Thread(() =>
            {
                try
                {
                    _resource = GettingHardwareResource.ConstructResource();
                }
                catch (Exception exp)
                {
                    Logs.AppError.Warning($"{exp}");
                    return;
                }
            })
            { IsBackground = true, Name = $"{Thread.CurrentThread.Name}/t_87" }.Start();
            _textColor = Color.White;
            
            _titleColor = new Color(38, 170, 186);

            // Every entry to the screen starts outside repair mode, so Update and Draw use the
            // normal screen path.
            _repair = false;

            _statisticStorage = TotalStorage.Instance.StatisticsData;

            // A disabled tab button marks the active tab, the same convention TabClick uses.
            _tabButton[0].Enabled = false;

            // Cleared so that tab controls built during an earlier visit are neither drawn nor
            // polled before a tab builds its own.
            _controls.Clear();




            // FormEncashment

            _labelLogin = new Label(594, 224, _textColor, Fonts.OpenSansSemiBold22);

            _labelPassword = new Label(580, 331, _textColor, Fonts.OpenSansSemiBold22);
            _labelPassword.SetText(" ПАРОЛЬ");
            #region EncashmentSum

            // The home button starts in the login form position; Init moves it to the bottom left
            // corner once the user is authorised.
            _buttonToHome = new ButtonZoomable(237, 415, 320, 90, ButtonZoomableRadius.Black20);
            _buttonToHome.Name = "Додому";
            Image imageHome = new Image(30, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconHome"));
            _buttonToHome.Unit = "Administrator";
            _buttonToHome.SetText("ДОДОМУ");
            _buttonToHome.Font = Fonts.OpenSansSemiBold19;
            _buttonToHome.PressedTextColor = _buttonToHome.UsualTextColor = imageHome.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.BackButton);
            _buttonToHome.PressedBackColor = _buttonToHome.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.BackButton);
            _buttonToHome.Controls.Add(imageHome);
            _buttonToHome.OnClickAsync += ToHome;


            // Pressing the enter button runs Authorization with the current login text and the
            // buffered password.
            _buttonToEnter = new ButtonZoomable(721, 415, 320, 90, ButtonZoomableRadius.Black20);
            _buttonToEnter.Name = "Войти";
            Image imageArrow = SharedElements.Arrow;
            imageArrow.SetPosition(258, 30);
            imageArrow.Angle = 90;
            _buttonToEnter.Unit = "Administrator";
            _buttonToEnter.SetText("УВІЙТИ");
            _buttonToEnter.Font = Fonts.OpenSansSemiBold22;
            _buttonToEnter.UsualTextColor = imageArrow.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.Cashier);
            _buttonToEnter.PressedBackColor = _buttonToEnter.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Cashier);
            _buttonToEnter.Controls.Add(imageArrow);
            _buttonToEnter.OnClickAsync += Authorization;

            #endregion
            _displays = new Display[2];
            _displays[0] = new Display(237, 200, 804, 60, 255, LoaderTextureFont.RoundedRect313Radius20)
            { Font = Fonts.OpenSansSemiBold22, UseCursor = true };
            // The login is prefilled in this order: the last saved admin login, otherwise the only
            // configured cashier login when exactly one exists; only when neither applies does the
            // placeholder text appear.
            if (!string.IsNullOrEmpty(ApplicationConfig.Instance.OtherSettings.LastAdminLogin))
            {
                _displays[0].Text = ApplicationConfig.Instance.OtherSettings.LastAdminLogin;
            }
            else if (ApplicationConfig.Instance.Point.CashierLogin.Length == 1)
                _displays[0].Text = ApplicationConfig.Instance.Point.CashierLogin[0];
            else _labelLogin.SetText(" ЛОГІН");
            // The password display only ever shows asterisks; the real characters go to
            // _stringBuffer in KeyboardOnClick, and the cursor stays at the end so removing the
            // last character keeps the two in step.
            _displays[1] = new Display(237, 307, 804, 60, 255, LoaderTextureFont.RoundedRect313Radius20)
            { Font = Fonts.OpenSansSemiBold22, UseCursor = true, CursorOnlyToEnd = true };
            _authControls.Clear();
            if (ApplicationConfig.Instance.Point.CashierLogin.Length != 0)
            {
                // With fewer than 4 logins the list grows upward from y=150: for n=2 it starts at
                // y=90 with height 80. With 4 or more it is fixed at y=60 and height 120, the same
                // box as n=3, so longer lists scroll inside it.
                _listBox1 = ApplicationConfig.Instance.Point.CashierLogin.Length < 4
                   ? new ListBoxUniversal(287, 150 - 30 * ApplicationConfig.Instance.Point.CashierLogin.Length, 704,
                        ApplicationConfig.Instance.Point.CashierLogin.Length * 40, 40)
                   : new ListBoxUniversal(287, 60, 704, 4 * 30, 40);

                _listBox1.BackColor = Color.FromNonPremultiplied(0, 0, 0, 150);

                _listBox1.SeparatorColor = _titleColor * 0.4f;
                foreach (string name in ApplicationConfig.Instance.Point.CashierLogin)
                {
                    Label label = new Label(20, 5, _textColor, Fonts.OpenSans16);
                    label.SetText(name);
                    _listBox1.Add(label);
                }

                // Choosing an entry copies its text into the login display; every item added above
                // is a Label, which the cast relies on.
                _listBox1.IndexOnChanged += (control, index) =>
                    {
                        var label = control as Label;
                        _displays[0].Text = label.GetTextValue();
                    };
                // The list is added to the login controls only when cashier logins are configured,
                // and Update checks the same condition before polling it.
                _authControls.Add(_listBox1);
            }

            // The on-screen keyboard sends every key to KeyboardOnClick, which writes into
            // whichever display was last clicked.
            _keyBoard = new KeyboardBig(550) { CapsLock = KeyboardCapsLock.CapsLockOff, Language = KeyboardLanguage.RusEng, InputType = KeyboardInputType.All };
            _keyBoard.OnClick += KeyboardOnClick;
            _authControls.Add(_labelLogin);
            _authControls.Add(_labelPassword);
            _authControls.Add(_buttonToEnter);
            _authControls.AddRange(_displays);
            _authControls.Add(_keyBoard);
            _stringBuffer = new StringBuilder(30);
            // A user already handed over through SendIncass skips the login form: the screen opens
            // directly on tab 0, and TabInfo is called at once instead of through BetweenRedraw.
            // Without such a user the login form is shown and _selectedIndexTab is -1.
            if (SendIncass.Instance.User == null)
            {
                _enable = false;
                _selectedIndexTab = -1;
            }
            else
            {
                _user = SendIncass.Instance.User;
                _selectedIndexTab = 0;
                _enable = true;
                IsAuthorised = true;
                // Commons.CurentTime is set to 120 here and after a successful login in
                // Authorization.
                Commons.CurentTime = 120;
                Init();
                TabInfo();
            }

            // Always reports success; failures of the background resource thread are only logged.
            return true;
        }

        /// <param name="tb">TextBox</param>
        private static void OnPressTextBox(Control tb)
        {
            // Expects the second child of the text box's parent to be an ExtendedCheckBox; the
            // full keyboard opens only while that box is checked, starts from the current text and
            // writes the result back into the same text box.
            var checkBox = tb.Parent.Controls[1] as ExtendedCheckBox;
            if (checkBox.Checked)
                GlobalInputWithDisplay.ActivateFullKeyboard(x =>
                {
                    (tb as TextBox).Text = x.ToString();
                }, (tb as TextBox).Text, null, "Примітки", InputType.OnlyAlphaNumericSpace, TypingStyles.OneTapOneSymbol, InputLang.Eng);
        }
        /// <summary>
        /// Переключить вкладку
        /// </summary>
        /// <param name="numBut"></param>
        private void TabClick(int numBut)
        {



            // All tab buttons are re-enabled, then only the clicked one is disabled, so exactly
            // one button marks the active tab.
            Popup.Instance.Close();
            foreach (ButtonZoomable control in _tabButton)
            {
                control.Enabled = true;
            }

            _tabButton[numBut].Enabled = false;
            // Blocks the calling thread for 200 ms before the tab change is queued.
            Thread.Sleep(200);
            // The tab is only queued here; Update runs the stored method on its next pass. A
            // number outside 0..6 leaves any pending action unchanged.
            switch (numBut)
            {
                case 0:
                    BetweenRedraw = TabInfo;
                    break;
                case 1:
                    BetweenRedraw = TabEncashment;
                    break;
                case 2:
                    BetweenRedraw = TabPayments;
                    break;
                case 3:
                    BetweenRedraw = TabOptions;
                    break;
                case 4:
                    BetweenRedraw = TabTechnicsActions;
                    break;
                case 5:
                    BetweenRedraw = TabFlash;
                    break;
                case 6:
                    BetweenRedraw = TabVersionsSoft;
                    break;
            }
        }
        /// <inheritdoc />
        /// <summary>
        /// Выполнение действий перед уничтожением сцены
        /// </summary>
        /// <param name="nextPage"></param>
        internal override void Remove(InterfacePage nextPage)
        {
            // Clearing the shared SendIncass user makes the next Initialize show the login form
            // again instead of reopening tab 0.
            SendIncass.Instance.User = null;
            _timer?.Stop();
            IsAuthorised = false;
            // Re-enables the active tab's button so no tab appears selected on the next visit;
            // skipped on the login form, where the index is -1.
            if (_selectedIndexTab >= 0) _tabButton[_selectedIndexTab].Enabled = true;
            _messages = null;
            GlobalInputWithDisplay.Reset();
            Popup.Instance.Close();
            Preloader.Instance.Close(true);
            Commons.IncassFromBilling = null;
        }

        /// <inheritdoc />
        /// <summary>
        /// Обновление сцены
        /// </summary>
        /// <param name="gameTime"></param>
        internal override void Update(GameTime gameTime)
        {

            // In repair mode RepairIncass handles the whole update and the method returns before
            // any pending tab change runs, so that change waits until repair mode ends.
            if (_repair)
            {
                RepairIncass.Instance.Update(gameTime);
                return;
            }

            if (BetweenRedraw != null)
            {
                // The deferred tab builder runs exactly once and is cleared after it, so it is not
                // rebuilt every frame.
                BetweenRedraw();
                BetweenRedraw = null;
            }

            if (_enable)
            {
                // While the global input overlay handles this frame, nothing underneath is polled,
                // so a tap cannot reach both the overlay and a control behind it.
                if (GlobalInputWithDisplay.Update()) return;
                for (byte i = 0; i < _tabButton.Count(); i++)
                {
                    _tabButton[i]?.ClickInControl();
                }
                // An exception from any tab control is logged and stops polling of the remaining
                // controls for this frame only; the home button and the tab-specific controls are
                // still polled.
                try
                {
                    foreach (Control control in _controls)
                    {
                        control?.ClickInControl();
                    }
                }
                catch (Exception exp)
                {
                    Logs.AppError.Warning($"{exp}");
                }
                _buttonToHome?.ClickInControl();
                // Only the payments tab (2) has an extra control, the cheque list, polled outside
                // _controls.
                switch (_selectedIndexTab)
                {
                    case 0:

                        break;
                    case 1:

                        break;
                    case 2:

                        _cheque.ClickInControl();
                        break;
                    default:
                        break;
                }

            }
            else
            {
                _keyBoard.ClickInControl();
                _buttonToEnter.ClickInControl();
                // _listBox1 exists only when cashier logins are configured, so it is polled under
                // the same check used when it was created.
                if (ApplicationConfig.Instance.Point.CashierLogin.Length != 0)
                    _listBox1.ClickInControl();
                // Clicking a display clears its placeholder label and makes it the target for
                // keyboard input through _displayEntry.
                if (_displays[0].ClickInControl())
                {
                    _labelLogin.SetText("");
                    Control.FocusedTextEditor = _displays[0];
                    _displayEntry = _displays[0];
                }

                if (_displays[1].ClickInControl())
                {
                    _labelPassword.SetText("");
                    Control.FocusedTextEditor = _displays[1];
                    _displayEntry = _displays[1];
                }

                _buttonToHome.ClickInControl();
            }

        }
        /// <summary>
        /// Отрисовка сцены
        /// </summary>
        /// <param name="gameTime"></param>
        internal override void Draw(GameTime gameTime)
        {
            // The background and navigation panel appear only after login, once a tab index is
            // set.
            if (_selectedIndexTab >= 0)
            {
                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, _background, new Color(0, 55, 70));
                PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);
            }

            // Repair mode draws only RepairIncass; the home button and tabs are hidden while it is
            // active.
            if (_repair)
            {
                RepairIncass.Instance.Draw(gameTime);
            }
            else
            {
                try
                {
                    foreach (Control control in _controls)
                    {
                        control.Draw(GraphicInstance.SpriteBatch);
                    }
                }
                catch (Exception exp)
                {
                    Logs.AppError.Warning($"{exp}");
                }


                switch (_selectedIndexTab)
                {
                    // Login form: the authorization controls are drawn while the user is not
                    // authorised, and the tooltip used for empty login or password warnings is
                    // drawn on top.
                    case -1:
                        if (!_enable)
                        {
                            for (byte j = 0; j < _authControls.Count; j++)
                            {
                                _authControls[j].Draw(GraphicInstance.SpriteBatch);
                            }
                            _buttonToEnter.Draw(GraphicInstance.SpriteBatch);
                        }
                        _tooltip.Draw();
                        break;
                    case 0:
                        // The info tab draws ten row frames that alternate between the two
                        // colours.
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH1, Color.DarkCyan * 0.5f);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH2, Color.DarkSlateGray);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH3, Color.DarkCyan * 0.5f);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH4, Color.DarkSlateGray);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH5, Color.DarkCyan * 0.5f);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH6, Color.DarkSlateGray);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH7, Color.DarkCyan * 0.5f);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH8, Color.DarkSlateGray);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH9, Color.DarkCyan * 0.5f);
                        Primitives2D.DrawRectangle(GraphicInstance.SpriteBatch, _rectLineH10, Color.DarkSlateGray);
                        break;
                    case 1:
                        {
                            // Nine divider lines from x=770 to x=1170, starting at y=230 and 30 px
                            // apart, so the last one is at y=470.
                            if (_onlyNotes)
                            {
                                int offset = 230;
                                for (byte i = 0; i < 9; i++)
                                {
                                    Primitives2D.DrawLine(GraphicInstance.SpriteBatch, 770, offset, 1170, offset, _titleColor * 0.4f);
                                    offset += 30;
                                }
                            }

                        }
                        break;
                    case 2:
                        _cheque.Draw();
                        // _actionChangeCheque runs during Draw on every frame while it is set,
                        // right after the cheque list is drawn.
                        _actionChangeCheque?.Invoke();
                        break;
                    case 3:

                        break;
                    case 4:

                        break;
                    case 6:

                        break;
                }

                // Tab buttons are drawn after the tab content so that they stay on top of it.
                if (_selectedIndexTab >= 0)
                {
                    for (byte id = 0; id < _tabButton.Length; id++)
                    {
                        _tabButton[id].Draw(GraphicInstance.SpriteBatch);
                    }
                }
                _buttonToHome.Draw(GraphicInstance.SpriteBatch);
            }
        }
        /// <summary>
        /// Инициализация расположения элементов
        /// </summary>
        private void Init()
        {

            // Moves the home button from its login form position (237, 415) to the tab layout
            // position (30, 860).
            _buttonToHome.SetPosition(30, 860);
        }

        #endregion
        #endregion

        #region Fields and property

        /// <summary>
        /// Авторизация
        /// </summary>
        private void Authorization(Control control)
        {
            // The password is taken from _stringBuffer, not from the display, which holds only
            // asterisks. An empty login or password shows a tooltip and returns before any server
            // call is made.
            User user = new User();
            user.Login = _displays[0].Text;
            user.Password = _stringBuffer.ToString();
            if (string.IsNullOrEmpty(user.Login))
            {
                _tooltip.Show(_displays[0].Rect, "Введіть логін");
                return;
            }

            if (string.IsNullOrEmpty(user.Password))
            {
                _tooltip.Show(_displays[1].Rect, "Введіть пароль");
                return;
            }

            Preloader.Instance.Show("АВТОРИЗАЦІЯ");

            // Both displays are disabled during the request and enabled again after the preloader
            // closes, whether or not the login succeeded.
            _displays[0].Enabled = false;
            _displays[1].Enabled = false;
            BillingProtocol billing = new BillingProtocol();

            try
            {
                try
                {
                    _user = billing.CashierAuth(user);

                    // The login is saved to settings only when it differs from the stored one, so
                    // a repeated login with the same name does not rewrite settings.
                    if (ApplicationConfig.Instance.OtherSettings.LastAdminLogin != _displays[0].Text)
                    {
                        
                        ApplicationConfig.Instance.OtherSettings.LastAdminLogin = _displays[0].Text;
                        TotalStorage.Instance.SettingsData.Store(ApplicationConfig.Instance.OtherSettings);
                    }
                    
                    Preloader.Instance.Show("ОТРИМАННЯ ПОВІДОМЛЕНЬ");

                    // _enable becomes true only after messages load, so a failure here leaves the
                    // login form active even though _user has already been replaced.
                    GetMessages(_user.CashierId);
                    IsAuthorised = true;
                    Commons.CurentTime = 120;
                    Init();
                    _enable = true;
                    TabClick(0);
                }
                catch (Exception exp)
                {
                    // Server errors are told apart only by the exception message; a message that
                    // matches none of these cases shows no popup and only restores the form.
                    switch (exp.Message)
                    {
                        case "authError":
                            Popup.Instance.Show("Пара логін-пароль не знайдена");
                            break;
                        case "connectFailured":
                            Popup.Instance.Show("Нема зв'язку з сервером");
                            break;
                        case "problemWithServer":
                            Popup.Instance.Show("Виникли проблеми на сервері");
                            break;
                        case "permissionDenied":
                            Popup.Instance.Show("Доступ заборонено");
                            break;
                        case "unknownProblemm":
                            Popup.Instance.Show("Виникла невідома проблема");
                            break;
                    }
                }
            }
            finally
            {
                Preloader.Instance.Close(false);
            }
            _displays[0].Enabled = true;
            _displays[1].Enabled = true;

        }

        private void GetMessages(long cashierId)
        {
            // Replaces _messages with the support messages for this cashier; Remove sets them back
            // to null.
            _messages = new BillingProtocol().GetSupportMessages(cashierId);
        }

        /// <summary>
        /// Сигнал о нажатии кнопки на клавиатуре
        /// </summary>
        /// <param name="unit"></param>
        /// <param name="symbol"></param>
        private void KeyboardOnClick(string unit, string symbol)
        {
            // The keyboard's redraw signal is not a key and is ignored.
            if (symbol == "redraw")
                return;
            Popup.Instance.Close();
            if (_displayEntry != null && _displayEntry.Actived)
            {
                // The login display edits at the cursor (backspace or insert), while the password
                // display is changed only at its end so it stays aligned with _stringBuffer.
                if (_displayEntry == _displays[0])
                {
                    if (symbol == "del")
                    {
                        if (_displayEntry.Text.Length > 0) _displayEntry.Backspace();
                    }
                    else _displayEntry.InsertText(symbol);
                }
                else
                {
                    if (symbol == "del")
                    {
                        if (_displayEntry.Text.Length > 0)
                        {
                            _displayEntry.Text = _displayEntry.Text.Substring(0, _displayEntry.Text.Length - 1);
                            // If the buffer cannot lose a character while the display still shows
                            // one, both are cleared so the masked text and the real password match
                            // again.
                            try
                            {
                                _stringBuffer.Remove(_stringBuffer.Length - 1, 1);
                            }
                            catch (Exception)
                            {
                                _stringBuffer.Clear();
                                _displayEntry.Text = String.Empty;
                            }
                        }
                    }
                    else
                    {
                        // Adds one asterisk per key press, whatever the length of the symbol, and
                        // keeps the real symbol in the buffer.
                        _displayEntry.Text += "*";
                        _stringBuffer.Append(symbol);
                    }

                }
            }

        }


        /// <summary>
        /// Выход в главнео меню
        /// </summary>
        private void ToHome(Control control)
        {
            // The new version notice is shown only when leaving from the tab layout, not from the
            // login form.
            MainMenuScreen.Instance.SectionID = 0;
            if (_selectedIndexTab >= 0) Commons.ShowExistNewVersionSoftWare();
            InterfaceSettings.SetCurentPage(InterfacePage.MainScreen, true);
        }
        private string ConvertToMegabytes(ulong traffic)
        {
            // Bytes to megabytes with one decimal: 5,767,168 / 1,048,576 = 5.5, formatted by
            // ToCurrencyString and followed by " Mb".
            return ((float)Math.Round(traffic / 1048576f, 1)).ToCurrencyString() + " Mb";
        }

        /// <summary>
        /// Set after a successful login or a handed-over user, and cleared in Remove.
        /// </summary>
        internal bool IsAuthorised { get; set; }
        /// <summary>
        /// Set only by the static constructor; it stays null when the calling assembly is UniTest.
        /// </summary>
        internal static Administrator Instance { get; }
        /// <summary>
        /// Пользователь
        /// </summary>
        private static User _user;
        /// <summary>
        /// Действие перед перерисовкой
        /// </summary>
        private Action BetweenRedraw;

        /// <summary>
        /// Активность меню с авторизацией
        /// </summary>
        private bool _enable;

        /// <summary>
        /// Ремонт инкассации
        /// </summary>
        private bool _repair;

        /// <summary>
        /// When true, the collection tab draws its nine divider lines.
        /// </summary>
        private bool _onlyNotes;

        /// <summary>
        /// Controls of the active tab; they are polled in Update and drawn in Draw only after
        /// login.
        /// </summary>
        private readonly List<Control> _controls;
        /// <summary>
        /// Login form controls, drawn while _selectedIndexTab is -1 and _enable is false.
        /// </summary>
        private readonly List<Control> _authControls;

        private ButtonZoomable _buttonSendIncass;
        private ButtonZoomable _buttonToHome,
            _buttonToEnter;
        private readonly ButtonZoomable[] _tabButton;
        /// <summary>
        /// Селектор обрезки
        /// </summary>
        private ButtonZoomable[] _butFilterPayments;
        /// <summary>
        /// -1 means the login form; 0..6 follow the tab order of _tabButton.
        /// </summary>
        private int _selectedIndexTab;

        private Display[] _displays;
        /// <summary>
        /// Display that keyboard input goes to; it stays null until one of the two displays is
        /// clicked.
        /// </summary>
        private Display _displayEntry;
        private KeyboardBig _keyBoard;
        private Panel _panel1;
        private readonly ToolTip _tooltip;

        private Label _labelLogin,
            _labelPassword,
            _labelTotalEncashment,
            _labelIncassBanknotes,
            _labelIncassValue,
            _labelMoneyType;

        /// <summary>
        /// Row frames drawn on the info tab (index 0).
        /// </summary>
        private Rectangle _rectLineH1,
            _rectLineH2,
            _rectLineH3,
            _rectLineH4,
            _rectLineH5,
            _rectLineH6,
            _rectLineH7,
            _rectLineH8,
            _rectLineH9,
            _rectLineH10;

        private readonly Rectangle _background;

        /// <summary>
        /// Таймер запуска процесса инкассации
        /// </summary>
        private Timer _timer;

        /// <summary>
        /// Holds the real password text, while the password display shows one asterisk for each key
        /// press.
        /// </summary>
        private StringBuilder _stringBuffer;

        /// <summary>
        /// Идентификатор выбранной инкассации
        /// </summary>
        private ulong _selectedEncashmentId;

        /// <summary>
        /// Действие перед перерисовкой при выборе чека
        /// </summary>
        private Action _actionChangeCheque;

        /// <summary>
        /// Выбранный фильтр платежей
        /// </summary>
        private byte _selectedPaymentFilter;

        private Color _textColor;
        private Color _titleColor;
        /// <summary>
        ///   Хранилище статистики
        /// </summary>
        private StatisticsDataStorage _statisticStorage;

        /// <summary>
        ///   Cписок завершенных инкассаций
        /// </summary>
        private IEnumerable<Incassation> _incassations;

        /// <summary>
        ///   Cписок платежей
        /// </summary>
        private IEnumerable<Terminal.Entities.Payment> _payments;

        /// <summary>
        ///   Список в меню авторизации
        /// </summary>
        private ListBoxUniversal _listBox1;

        /// <summary>
        ///   Список в вкладке платежей
        /// </summary>
        private ListBoxUniversal _cheque;

        /// <summary>
        ///   Фон списка чеков в вкладке платежей
        /// </summary>
        private ListBoxUniversal _backGroundCheque;

        /// <summary>
        /// Сообщения от клиента
        /// </summary>
        private SupportMessage[] _messages;



        /// <summary>
        /// Filled by the background thread started in Initialize.
        /// </summary>
        private HardwareResource _resource;

        private string _remoteCheque;
        private string _parkingTicket;
        #endregion

    }
}
