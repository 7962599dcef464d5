/*
 * A modal pad for entering a number of copies, at most 50. The constructor centres a fixed 450×670
 * panel in the window and fills it with a prompt label, a display, a numeric keypad, an OK button
 * and a close button. Show makes the pad visible with an empty display, and keypad presses edit
 * the display under ClickNumPad's rules. OK hides the pad and passes the display text to
 * OnConfirmed; the close button only hides it. While the pad is visible, Draw dims the whole
 * window before drawing the panel.
 */
using System;
using Terminal.Service.Loging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNA.Themes;

namespace XNA.Controls
{
    /// <summary>
    /// Пад для установки колличества копий для печати
    /// </summary>
    public sealed class CountPad : Control
    {
        /// <summary>
        /// Receives the display text as typed, which is empty if OK is pressed before any digit.
        /// </summary>
        public event Action<string> OnConfirmed;

        private const int WIDTH = 450;
        private const int HEIGHT = 670;

        private int _x;
        private int _y;
        private Label _labelText;
        private Panel _panel;
        private Display _display;
        private ButtonZoomable _buttonOk;
        private Button _buttonClose;
        private NumPad _numPad;

        public CountPad()
        {
            Visibled = false;
            // Centred once here. Offset and SetPosition do nothing, so the pad never moves.
            _x = (GraphicInstance.Window.Width - WIDTH) / 2;
            _y = (GraphicInstance.Window.Height - HEIGHT) / 2;
            Rect = new Rectangle(_x, _y, WIDTH, HEIGHT);
            _labelText = new Label(32, 27, Theme.Instance.GetLabelColor(LabelPurpose.TextDarkPanel), Fonts.OpenSans14);
            _labelText.SetText("~Введіть кількість копій");
            _display = new Display(32, 73, 386, 76, 255, null);
            _display.Font = Fonts.OpenSansBold30;
            _buttonOk = new ButtonZoomable(32, 556, 386, 82, ButtonZoomableRadius.RoundedRect15);
            _buttonOk.SetText("OK");
            _buttonOk.Font = Fonts.OpenSansBold18;
            _buttonOk.OnClickAsync += Confirm;
            _numPad = new NumPad(32, 159, 388, 387, false, null);
            _numPad.Font = Fonts.OpenSansBold43;
            _numPad.OnClick += ClickNumPad;
            _buttonClose = new Button(420, -30, 60, 60, "IconClose");
            _buttonClose.BackColor = Theme.Instance.GetLabelColor(LabelPurpose.ExpiringTime);
            _buttonClose.OnClickAsync += ClosingCountPad;
            _buttonClose.Unit = "KeyboardWithDisplay";
            _panel = new Panel(_x, _y, WIDTH, HEIGHT, PanelType.SolidRounded, ButtonZoomableRadius.RoundedRect15);
            _panel.Color = Theme.Instance.BgColorBottomLayer;
            _panel.WithShadow = true;
            _panel.Controls.Add(_labelText);
            _panel.Controls.Add(_display);
            _panel.Controls.Add(_numPad);
            _panel.Controls.Add(_buttonOk);
            _panel.Controls.Add(_buttonClose);
        }


        public void Show()
        {
            Visibled = true;
            _display.Text = string.Empty;
        }

        public override void Offset(int x, int y)
        {
            
        }

        public override void SetPosition(int x, int y)
        {
            
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled)
                return;
            // Dimming is drawn first so that the panel sits above it.
            ControlUtils.DrawDisabledBG();
            _panel.Draw(spriteBatch);
        }

        /// <summary>
        /// A hidden pad takes no clicks. A shown pad returns whatever the panel returns.
        /// </summary>
        public override bool ClickInControl()
        {
            if (!Visibled)
                return false;
            return _panel.ClickInControl();
        }

        private void ClickNumPad(string obj, string symbol)
        {
            var str = _display.Text;
            // A leading zero is ignored, so the number never starts with 0.
            if (str.Length == 0 && symbol == "0")
                return;
            switch (symbol)
            {
                // Removes the last digit, if any.
                case "del":
                    if (str.Length > 0)
                    {
                        if (str.Length <= 2)
                        {
                            var newStr = str.Substring(0, str.Length - 1);
                            _display.Text = newStr;
                        }
                    }

                    return;
                case "reset":
                    _display.Text = string.Empty;
                    return;
                // A digit is appended only while the display holds fewer than two characters, and
                // values above 50 become "50". Example: "7" then "5" gives "75", which is shown as
                // "50"; "5" then "0" gives "50"; a third digit is ignored.
                default:
                {
                    if (str.Length >= 0)
                    {
                        if (str.Length < 2)
                        {
                            str += symbol;
                            if (short.TryParse(str, out var n))
                            {
                                if (n > 50)
                                {
                                    str = "50";
                                }
                            }

                            _display.Text = str;
                        }
                    }

                    return;
                }
            }
        }

        private void ClosingCountPad(Control control)
        {
            Visibled = false;
        }

        private void Confirm(Control control)
        {
            // The pad is hidden before the event is raised. An exception from a subscriber is
            // logged rather than passed back to the button.
            Visibled = false;
            try
            {
                OnConfirmed?.Invoke(_display.Text);
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
            }
        }
    }
}
