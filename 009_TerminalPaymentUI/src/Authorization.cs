/*
 * Shows an input screen where the user either fills a mask of '*' slots on a numeric pad or types
 * free text on an English keyboard, then hands the result on. Initialize reads a parameter
 * dictionary and builds the keyboard, display, title and optional info panels into _controls,
 * which Update and Draw walk every frame. Each key press goes through KeyBoard_OnClick, which
 * edits _display.Text and then re-checks whether Next may be enabled. Next strips brackets and
 * dashes and raises OnClickNext on a pool thread. A background countdown reveals the SMS button,
 * and PanelsHelper builds the shared title and navigation plates and the captioned panels used
 * here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Terminal.Entities;
using Terminal.Providers.Network;
using Terminal.Providers.Processing.Galmevo;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;
using Image = XNA.Controls.Image;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// One instance is built by the static constructor and reused on every visit; Initialize
    /// rebuilds the per-visit controls and state.
    /// </summary>
    internal class Authorization : Screen
    {
        #region Properties, Indexers

        /// <summary>
        /// Set once by the static constructor.
        /// </summary>
        internal static Authorization Instance { get; set; }

        #endregion Properties, Indexers

        #region Fields

        /// <summary>
        /// Controls are hit-tested and drawn in list order, so later entries draw on top; the list
        /// is cleared on each Initialize and when leaving the page.
        /// </summary>
        private readonly List<Control> _controls;
        readonly ButtonZoomable _buttonNext;
        readonly ButtonZoomable _buttonHome;
        readonly ButtonZoomable _buttonSendSms;
        private Display _display;
        Label _labelTitle;
        private Control _keyboard;
        /// <summary>
        /// Countdown thread for the SMS button; Initialize interrupts a running one so only one
        /// countdown can reveal the button.
        /// </summary>
        private Thread _threadForSmsButton;
        /// <summary>
        /// Null means free text; otherwise '*' marks slots the user fills and every other character
        /// stays fixed.
        /// </summary>
        private string _mask;
        /// <summary>
        /// When true, the Next button is left out of _controls and filling the last slot calls Next
        /// directly.
        /// </summary>
        private bool _goNextWithoutButtonPressing;
        /// <summary>
        /// Passed to SendSmsForAuth; 0 when the parameter dictionary has no "session".
        /// </summary>
        private ulong _session;
        private InputType _inputType;
        /// <summary>
        /// Receives the entered text with '(', ')' and '-' removed, invoked from a pool thread.
        /// </summary>
        public Action<string> OnClickNext;
        /// <summary>
        /// Raised with true after a confirmed cancel and with false when the screen is left for
        /// another page.
        /// </summary>
        public Action<bool> OnClickCancel;

        #endregion Fields

        #region Construct

        /// <summary>
        /// A construction failure is logged as fatal and rethrown, so it surfaces as a
        /// type-initializer failure on first use of the class.
        /// </summary>
        static Authorization()
        {
            try
            {
                Instance = new Authorization();
            }
            catch (Exception e)
            {
                Logs.AppError.Fatal(e.ToString());
                throw;
            }
        }

        /// <summary>
        /// The three buttons are built once here; Initialize moves Home and Next for each input
        /// type.
        /// </summary>
        private Authorization()
            : base(InterfacePage.Authorization)
        {
            _buttonHome = new ButtonZoomable(30, 860, 320, 90, ButtonZoomableRadius.R20);
            _buttonHome.SetText("~СКАСУВАТИ");
            _buttonHome.Name = "Отмена";
            _buttonHome.Unit = nameof(Authorization);
            _buttonHome.PressedBackColor = _buttonHome.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Orange);
            _buttonHome.PressedTextColor = _buttonHome.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Orange);
            _buttonHome.HoldTimeBeforeNext = true;
            _buttonHome.Font = Fonts.OpenSansBold18;
            // Only a dialog result of index 0 raises OnClickCancel(true); any other result leaves
            // the screen as it is.
            _buttonHome.OnClickAsync += obj => MessageBox.Show(SharedElements.MessageBoxTitle, "~Ви дійсно хочете скасувати авторизацію?", MessageBoxButtons.YesNo, (byte index) =>
            {
                if (index == 0)
                    OnClickCancel?.Invoke(true);
            }, 15000);

            _buttonSendSms = new ButtonZoomable(480, 860, 320, 90, ButtonZoomableRadius.R20);
            _buttonSendSms.SetText("~Відправити SMS з\nкодом підтвердження");
            _buttonSendSms.Name = "Отправ. SMS";
            _buttonSendSms.Unit = nameof(Authorization);
            _buttonSendSms.PressedBackColor = _buttonSendSms.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Orange);
            _buttonSendSms.PressedTextColor = _buttonSendSms.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Orange);
            _buttonSendSms.Font = Fonts.OpenSansBold18;
            _buttonSendSms.HoldTimeBeforeNext = true;
            _buttonSendSms.OnClickAsync += SendSms;

            _buttonNext = new ButtonZoomable(930, 860, 320, 90, ButtonZoomableRadius.R20);
            _buttonNext.SetText("~ДАЛІ");
            _buttonNext.Name = "Далее";
            _buttonNext.Unit = nameof(Authorization);
            _buttonNext.PressedBackColor = _buttonNext.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Green);
            _buttonNext.PressedTextColor = _buttonNext.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Green);
            _buttonNext.HoldTimeBeforeNext = true;
            _buttonNext.Font = Fonts.OpenSansBold18;
            _buttonNext.OnClickAsync += Next;

            // Placeholder label; Initialize replaces it on every visit.
            _labelTitle = new Label(30, 120, Theme.Instance.GetLabelColor(LabelPurpose.Yellow), Fonts.OpenSansBold20);
            _controls = new List<Control>();
        }

        #endregion Construct

        #region Methods

        /// <summary>
        /// "inputType", "title", "automaticGoNext" and "useSmsButton" are read by indexer and must
        /// be present; every other key is optional. The method returns true in every path that
        /// completes.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            // Clearing first keeps panels and keyboards from an earlier visit from piling up.
            _controls.Clear();

            var args = parameter as Dictionary<string, object>;

            if (args.TryGetValue("mask", out var itmp))
                _mask = (string)itmp;
            else
                _mask = null;

            _inputType = (InputType)args["inputType"];

            string instruction = null;
            if (args.TryGetValue("instruction", out var itmp2))
                instruction = itmp2 as string;
            string information = null;
            if (args.TryGetValue("information", out var itmp3))
                information = itmp3 as string;
            string lableTitle = args["title"].ToString();
            _goNextWithoutButtonPressing = (bool)args["automaticGoNext"];
            if (args.TryGetValue("session", out var itmp4))
                _session = (ulong)itmp4;
            else
                _session = 0;

            int[] titleColor = null;
            if (args.TryGetValue("colorTitle", out var itmp5))
                titleColor = (int[])itmp5;
            int iconTypePanel = -1;
            if (args.TryGetValue("iconTypePanel", out var itmp6))
                iconTypePanel = (int)itmp6;

            _buttonSendSms.Visibled = false;
            // With a mask the display starts as unfilled slots, so Next starts disabled; without a
            // mask it starts enabled until CheckNumber runs after the first key.
            _buttonNext.Enabled = _mask == null;

            // Numeric layout puts the pad and display on the right and leaves the left 660 px
            // column for the instruction and information panels.
            if (_inputType == InputType.Numeric)
            {
                var tmp = new NumPad(765, 355, false);
                tmp.OnClick += KeyBoard_OnClick;
                _keyboard = tmp;

                _buttonHome.SetPosition(30, 860);
                _buttonNext.SetPosition(930, 860);

                _display = new Display(765, 220, 485, 100) { Font = Fonts.OpenSansBold39, Text = _mask };

                Panel panelInstruction = null;
                if (!string.IsNullOrEmpty(instruction))
                {
                    panelInstruction = PanelsHelper.CreatePanel("~ІНСТРУКЦІЯ", instruction, PanelBackground.Dark, PanelIcon.Exlamation, Fonts.OpenSansBold16, Fonts.OpenSansBold14, 660);
                    panelInstruction.SetPosition(30, 220);
                    panelInstruction.WithShadow = true;
                    _controls.Add(panelInstruction);
                }

                if (!string.IsNullOrEmpty(information))
                {
                    var iconTypeTmp = PanelIcon.Info;
                    // A non-negative iconTypePanel is narrowed to a byte and used as the
                    // PanelIcon; -1 keeps the Info icon.
                    if (iconTypePanel > -1)
                        iconTypeTmp = (PanelIcon)(byte)iconTypePanel;
                    var panelInformation = PanelsHelper.CreatePanel("~ІНФОРМАЦІЯ", information, PanelBackground.Dark, iconTypeTmp, Fonts.OpenSansBold16, Fonts.OpenSansBold14, 660);
                    // Information stacks under instruction with a 30 px gap: instruction at y 220
                    // and 200 px tall puts information at 250 + 200 = 450.
                    if (panelInstruction == null)
                        panelInformation.SetPosition(30, 220);
                    else
                        panelInformation.SetPosition(30, 250 + panelInstruction.Rect.Height);
                    panelInformation.WithShadow = true;
                    _controls.Add(panelInformation);
                }
            }
            // English layout has no side panels; the display spans the full width and the buttons
            // move up to y 484, above the big keyboard.
            if (_inputType == InputType.Eng)
            {
                var tmp = new KeyboardBig(550);
                tmp.Language = KeyboardLanguage.Eng;
                tmp.OnClick += KeyBoard_OnClick;
                _keyboard = tmp;

                _buttonHome.SetPosition(30, 484);
                _buttonNext.SetPosition(930, 484);

                _display = new Display(30, 220, 1220, 100) { Font = Fonts.OpenSansBold39, Text = _mask };
            }

            try
            {
                // A supplied phone number is merged into the mask and enables Next at once; merge
                // failures are reported through SendBug and the screen still opens.
                if (args.ContainsKey("phone") && args["phone"] is string[] phone)
                {
                    _display.Text = Commons.CoverByMask(phone[0], _mask);
                    _buttonNext.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                NetworkCommons.SendBug(ex, true, "Помилка об'єднання маски й реквізиту");
            }

            // A new label is created each visit so a per-visit colour applies; the custom colour
            // is used only when exactly three components are given.
            _labelTitle = new Label(30, 120, Theme.Instance.GetLabelColor(LabelPurpose.Yellow), Fonts.OpenSansBold20);
            if (titleColor != null && titleColor.Length == 3)
                _labelTitle = new Label(30, 120, new Color(titleColor[0], titleColor[1], titleColor[2]), Fonts.OpenSansBold20);
            // Titles wider than 1200 px are wrapped, then the label is raised by half of the
            // height beyond one line to stay centred on y 120. Example: a 30 px line wrapped to 90
            // px gives (90 - 30) / 2 = 30, so the label sits at y 90.
            _labelTitle.SetSpecialFormatter(arg =>
            {
                if (_labelTitle.Font.MeasureString(arg).X > 1200)
                    arg = ControlHelper.TextBlockLeftAlign(arg, 1200, _labelTitle.Font);
                else
                    _labelTitle.SetPosition(30, 120);
                _labelTitle.SetPosition(30, 120 - (int)(_labelTitle.Font.MeasureString(arg).Y - _labelTitle.Font.MeasureString("A").Y) / 2);
                return arg;
            });
            _labelTitle.SetText(lableTitle);

            // Order sets the drawing stack; the SMS button is always in the list but stays hidden
            // until the countdown shows it.
            _controls.Add(_keyboard);
            _controls.Add(_display);
            _controls.Add(_labelTitle);
            _controls.Add(_buttonHome);
            if (!_goNextWithoutButtonPressing)
                _controls.Add(_buttonNext);
            _controls.Add(_buttonSendSms);

            // Interrupting makes the old countdown return without revealing the button for the new
            // visit.
            if (_threadForSmsButton != null && _threadForSmsButton.IsAlive)
                _threadForSmsButton.Interrupt();
            if (args["useSmsButton"] is bool useBtn && useBtn)
            {
                _threadForSmsButton = new Thread(ShowSmsButton) { IsBackground = true, Name = Thread.CurrentThread.Name + "/t_183" };
                _threadForSmsButton.Start();
            }

            // Replays a prefilled value as key presses, skipping characters that equal the mask at
            // the same index because those are already shown. Example: mask "0**" and "012" skip
            // '0' and type '1' and '2' into the two slots.
            if (args.TryGetValue("userNumber", out var itmp7) && itmp7 is string uNumber)
            {
                for (byte i = 0; i < uNumber.Length; i++)
                {
                    if(!string.IsNullOrEmpty(_mask) && uNumber[i] == _mask[i])
                        continue;
                    KeyBoard_OnClick(string.Empty, uNumber[i].ToString());
                }
            }

            return true;
        }

        /// <summary>
        /// Reset happens only when moving to a different page; re-entering Authorization keeps the
        /// current text and controls.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            if (nextPage != InterfacePage.Authorization)
            {
                OnClickCancel?.Invoke(false);
                _controls.Clear();
                _buttonNext.Enabled = false;
                _display.Text = "";
            }
        }

        /// <summary>
        /// Waits 14 one-second steps, then shows the SMS button. It runs on the countdown thread
        /// from Initialize and synchronously inside SendSms.
        /// </summary>
        private void ShowSmsButton()
        {
            try
            {
                byte counter = 0;

                while ((counter < 14))
                {
                    try
                    {
                        // Checking the page each second stops the countdown within about a second
                        // of leaving the screen; an interrupt during the sleep ends it at once.
                        Thread.Sleep(1 * 1000);
                        if (InterfaceSettings.CurentPage != InterfacePage.Authorization)
                            return;
                    }
                    catch (ThreadInterruptedException)
                    {
                        return;
                    }

                    counter++;
                }

                _buttonSendSms.Visibled = true;
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
            }
        }

        /// <summary>
        /// Hides the button, sets Commons.CurentTime to 120 and requests an SMS for _session. It
        /// then relabels the button for a resend and blocks in ShowSmsButton for the 14-second wait
        /// before showing it again.
        /// </summary>
        private void SendSms(Control control)
        {
            _buttonSendSms.Visibled = false;
            BillingProtocol bilProt = new BillingProtocol();
            Commons.CurentTime = 120;
            bilProt.SendSmsForAuth(_session);
            _buttonSendSms.SetText("~Відправити SMS\nповторно");
            ShowSmsButton();
        }

        /// <summary>
        /// Handles "reset", "del" and space as commands and treats any other string as text to
        /// enter; every path that does not return early ends in CheckNumber.
        /// </summary>
        private void KeyBoard_OnClick(string unit, string symbol)
        {
            switch (symbol)
            {
                case "reset":
                    // Reset restores the blank mask, with any '?' turned into a '*' slot as well.
                    _display.Text = string.IsNullOrEmpty(_mask) ? "" : _mask.Replace('?', '*');
                    break;
                case "del":
                    try
                    {
                        if (string.IsNullOrEmpty(_mask))
                        {
                            if (_display.Text.Length > 0)
                                _display.Text = _display.Text.Substring(0, _display.Text.Length - 1);
                        }
                        else
                        {
                            // Nothing to delete when no slot has been filled yet.
                            if (_display.Text == _mask)
                                return;
                            if (_display.Text.Length > 0)
                            {
                                // The first empty slot follows the last typed one, so the loop
                                // walks back from it to the nearest mask slot and empties it.
                                // Example: mask "0***" with display "012*" gives index 3, then i =
                                // 2, and the display becomes "01**".
                                var fractionIndex = _display.Text.IndexOf("*", StringComparison.Ordinal);
                                // With every slot filled, the search starts from the end of the
                                // mask.
                                if (fractionIndex == -1)
                                    fractionIndex = _mask.Length;

                                for (int i = fractionIndex - 1; i >= 0; i--)
                                {
                                    if (_mask[i] != '*') continue;

                                    var tempText = _display.Text.Remove(i, 1);
                                    _display.Text = tempText.Insert(i, "*");
                                    break;
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any failure while deleting falls back to the blank mask, or to empty
                        // text without a mask.
                        _display.Text = !string.IsNullOrEmpty(_mask) ? _mask.Replace('?', '*') : "";
                    }
                    break;
                // A mask has no place for spaces, and free text may not start with one.
                case " ":
                    if (!string.IsNullOrEmpty(_mask))
                        break;
                    if (_display.Text.Length > 0)
                        _display.Text += symbol;
                    break;
                default:
                    // Free text appends; masked input fills the next slot.
                    if (string.IsNullOrEmpty(_mask))
                        _display.Text += symbol;
                    else
                        AddSymbol(symbol);
                    break;
            }

            CheckNumber();
        }

        /// <summary>
        /// Replaces the first '*' with the symbol and ignores input once the mask is full.
        /// </summary>
        private void AddSymbol(string symbol)
        {
            var index = (sbyte)_display.Text.IndexOf('*');
            if (index == -1)
                return;
            var tempText = _display.Text.Remove(index, 1);
            _display.Text = tempText.Insert(index, symbol);
            // Auto-advance fires only when the filled slot is the display's final character, so it
            // needs a mask that ends in '*'.
            if (index == _display.Text.Length - 1 && _goNextWithoutButtonPressing)
                Next(null);
        }

        /// <summary>
        /// Next is allowed only when no slot is empty and the text is not empty.
        /// </summary>
        private void CheckNumber()
        {
            if (_display.Text.Contains("*") || _display.Text.Length == 0)
                _buttonNext.Enabled = false;
            else
                _buttonNext.Enabled = true;
        }

        /// <summary>
        /// Disabling the button first blocks repeated taps while the handler runs. Example:
        /// "(067)123-45" is passed on as "06712345".
        /// </summary>
        private void Next(Control control)
        {
            _buttonNext.Enabled = false;
            var number = _display.Text.Replace("(", "");
            number = number.Replace(")", "");
            number = number.Replace("-", "");
            // Running the handler on the pool keeps the screen loop free; failures are logged as
            // warnings and ThreadAbortException is ignored.
            Task.Run(() =>
            {
                try
                {
                    OnClickNext?.Invoke(number);
                }
                catch (ThreadAbortException)
                {
                    //ignored
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });
        }

        /// <summary>
        /// Lets each control check for a click on every frame.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].ClickInControl();
            }
        }

        /// <summary>
        /// The shared title and navigation plates are drawn first so every control appears on top
        /// of them.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);
            for (int i = 0; i < _controls.Count; i++)
            {
                _controls[i].Draw(GraphicInstance.SpriteBatch);
            }
        }

        #endregion Methods
    }

    /// <summary>
    /// The title and navigation plates and the base icons are built once; CreatePanel builds a new
    /// captioned panel on each call.
    /// </summary>
    public static class PanelsHelper
    {
        public static Plate Title { get; }
        public static Plate Navigation { get; }
        private static Image _iconInfo;
        private static Image _iconPercent;
        private static Image _iconBonus;
        private static Image _iconHrivna;

        static PanelsHelper()
        {
            // Each plate stretches a half-size atlas region to twice its size (640x45 to 1280x90),
            // tinted with the top-layer colour at alpha 130.
            Title = new Plate(0, 96, 1280, 90, true) { Color = Theme.Instance.BgColorPanelNavigation };

            var back = new Image(0, 0, 1280, 90, LoaderTextureFont.Atlas, new Rectangle(558, 48, 640, 45))
            {
                Color = Color.FromNonPremultiplied(
                    Theme.Instance.BgColorTopLayer.R,
                    Theme.Instance.BgColorTopLayer.G,
                    Theme.Instance.BgColorTopLayer.B,
                    130)
            };
            Title.Controls.Add(back);

            Navigation = new Plate(0, 840, 1280, 130, true) { Color = Theme.Instance.BgColorPanelNavigation };
            back = new Image(0, 0, 1280, 130, LoaderTextureFont.Atlas, new Rectangle(558, 420, 640, 65))
            {
                Color = Color.FromNonPremultiplied(
                    Theme.Instance.BgColorTopLayer.R,
                    Theme.Instance.BgColorTopLayer.G,
                    Theme.Instance.BgColorTopLayer.B,
                    130)
            };
            Navigation.Controls.Add(back);

            // Icons sit 20 px in from the panel corner; the bonus icon is built per call because
            // its position depends on the panel height.
            _iconInfo = new Image(20, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconInfoRoundedHalfTranspared"));
            _iconPercent = new Image(20, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconPercent"));
            _iconHrivna = new Image(20, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconHrivna"));
        }

        /// <summary>
        /// Sizes the panel to the tallest wrapped text across all languages, so switching language
        /// cannot overflow it. When maxHeight is set and the content is taller, a scrolling list
        /// box with one pre-rendered texture per language is used; otherwise a plain label is used.
        /// </summary>
        public static Panel CreatePanel(string titleKey, string textKey, PanelBackground background, PanelIcon icon, Microsoft.Xna.Framework.Graphics.SpriteFont titleFont, Microsoft.Xna.Framework.Graphics.SpriteFont textFont, int width, int maxHeight = 0, params object[] parameters)
        {
            // A non-zero maxHeight is raised to at least the icon height plus 50.
            if (maxHeight != 0 && maxHeight < _iconInfo.Rect.Height + 40 + 10)
                maxHeight = _iconInfo.Rect.Height + 40 + 10;
            int textHeight = 0;
            int titleHeight = (int)titleFont.MeasureString("A").Y;

            if (textKey == null)
                textKey = string.Empty;
            var color = background == PanelBackground.Dark ? LabelPurpose.PanelTitleDark : LabelPurpose.PanelTitleLight;
            // The title sits to the right of the icon, half a title line from the top.
            var title = new Label(40 + _iconInfo.Rect.Width, titleHeight / 2, Theme.Instance.GetLabelColor(color), titleFont);
            title.SetText(titleKey);
            Panel panel;
            foreach (var language in ControlUtils.GetAllLanguages())
            {
                // Text wraps at the panel width minus 60 and the icon width; placeholders are then
                // filled from parameters.
                var tempStr = ControlHelper.TextBlockLeftAlign(ControlUtils.GetTextForLangAndKey(language, textKey), width - 60 - _iconInfo.Rect.Width, textFont);
                var text = string.Format(tempStr, parameters);
                var height = (int)textFont.MeasureString(text).Y;
                if (height > textHeight)
                    textHeight = height;
            }
            // Content height is the text plus one and a half title lines plus 10 px padding.
            if (maxHeight != 0 && maxHeight < textHeight + titleHeight + titleHeight / 2 + 10)
            {
                panel = new Panel(0, 0, width, maxHeight, PanelType.PanelTexture, ButtonZoomableRadius.R15);
                var listBox = new ListBoxTexture(40 + _iconInfo.Rect.Width, titleHeight + titleHeight / 2, width - 45 - _iconInfo.Rect.Width, maxHeight - titleHeight - titleHeight / 2 - 10);
                var l = width - 25 - _iconInfo.Rect.Width;
                var size = new Microsoft.Xna.Framework.Vector2(l, textHeight);
                var dict = new Dictionary<string, Microsoft.Xna.Framework.Graphics.Texture2D>(3);
                foreach (var language in ControlUtils.GetAllLanguages())
                {
                    var tempStr = ControlHelper.TextBlockLeftAlign(ControlUtils.GetTextForLangAndKey(language, textKey), width - 60 - _iconInfo.Rect.Width, textFont);
                    var temp = string.Format(tempStr, parameters);
                    // One transparent texture per language holds the wrapped text; the creator is
                    // disposed once its canvas has been taken.
                    var textCanvas = new TextureCreator(l, textHeight, Color.Transparent);
                    textCanvas.DrawString(temp, textFont, Theme.Instance.GetLabelColor(color == LabelPurpose.PanelTitleDark ? LabelPurpose.PanelTextDark : LabelPurpose.PanelTextLight), Microsoft.Xna.Framework.Vector2.Zero);
                    dict.Add(language, textCanvas.GetCanvas());
                    textCanvas.Dispose();
                }
                listBox.SetTexture(dict, size);
                panel.Controls.Add(listBox);
            }
            else
            {
                // Height is at least the icon height plus 40. Example: with a 40 px icon, a 20 px
                // title line and 30 px of text, 30 + 20 + 10 + 10 = 70 is below 80, so the panel
                // is 80 px.
                var height = textHeight + titleHeight + titleHeight / 2 + 10 < _iconInfo.Rect.Height + 40
                    ? _iconInfo.Rect.Height + 40
                    : textHeight + titleHeight + titleHeight / 2 + 10;
                panel = new Panel(0, 0, width, height, PanelType.PanelTexture, ButtonZoomableRadius.R15);
                var text = new Label(40 + _iconInfo.Rect.Width, titleHeight + titleHeight / 2, Theme.Instance.GetLabelColor(color == LabelPurpose.PanelTitleDark ? LabelPurpose.PanelTextDark : LabelPurpose.PanelTextLight), textFont);
                // The formatter rewraps whatever text the label receives to the same width as the
                // measured text.
                text.SetSpecialFormatter(arg => ControlHelper.TextBlockLeftAlign(arg, width - 60 - _iconInfo.Rect.Width, textFont));
                text.SetText(textKey, parameters);
                panel.Controls.Add(text);
            }

            Image img;
            switch (icon)
            {
                // The exclamation icon is the info icon turned 180 degrees.
                case PanelIcon.Exlamation:
                    img = (_iconInfo.Clone() as Image);
                    img.Angle = 180f;
                    break;
                case PanelIcon.Info:
                    img = (_iconInfo.Clone() as Image);
                    break;
                case PanelIcon.Percent:
                    img = (_iconPercent.Clone() as Image);
                    break;
                case PanelIcon.Bonus:
                    // The bonus icon is placed at y (height - 70) / 2 for this panel's height.
                    _iconBonus = new Image(20, (panel.Rect.Height - 70) / 2, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Bonus"));
                    img = (_iconBonus.Clone() as Image);
                    break;
                case PanelIcon.Hrivna:
                    img = (_iconHrivna.Clone() as Image);
                    // The NFC image is placed 233 px left of the panel's right edge, at the top.
                    var imgNfc = new Image(panel.Rect.Right - 10 - 223, 0, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("NfcOfferSmall"));
                    panel.Controls.Add(imgNfc);
                    break;
                default:
                    img = (_iconInfo.Clone() as Image);
                    break;
            }

            // On a light background the icon colour is inverted.
            if (background == PanelBackground.Dark)
                panel.Color = Theme.Instance.BgColorPanelDark;
            else
            {
                panel.Color = Theme.Instance.BgColorPanelLight;
                img.Color = ControlHelper.GetInverse(img.Color);
            }

            // Icon and title are added after the text, so they draw over it.
            panel.Controls.Add(img);
            panel.Controls.Add(title);
            return panel;
        }
    }
}
