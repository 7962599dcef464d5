/*
 * Builds a touch numeric keypad from twelve buttons in a 3×4 grid. Each press is reported through
 * OnClick with the unit name "Numpad" and a command string: a digit, "cancel", "reset", "del" or
 * one of the caller's extra characters. The constructor decides what the bottom-left and
 * bottom-right keys do, based on the pin-pad flag and the extra characters. With two or more extra
 * characters, the bottom-left key shows "..." and toggles a pop-up of symbol buttons placed to the
 * left of the grid. Button_Click handles all other presses and closes that pop-up before raising
 * the event. Moving, drawing and hit-testing go to the grid buttons and, when it exists, to the
 * pop-up.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Linq;
using XNA.Themes;

namespace XNA.Controls
{
    public class NumPad : InputBoard
    {
        /// <summary>
        /// Atlas texture name given to each of the twelve grid buttons.
        /// </summary>
        private const string _buttonTextureName = "ButtonNumpad";
        /// <summary>
        /// Gap in pixels between neighbouring grid keys, both across and down. The constructor's
        /// "width - 20" and "height - 30" reserve two such gaps for three columns and three gaps
        /// for four rows.
        /// </summary>
        private const byte _distBetwBtn = 10;

        /// <summary>
        /// The twelve grid keys in row-major order. Indices 0–8 are digits 1–9, 9 is the
        /// bottom-left function key, 10 is "0", and 11 is the bottom-right key (reset on a pin pad,
        /// backspace otherwise).
        /// </summary>
        private Button[] _buttons;
        /// <summary>
        /// Pop-up symbol buttons. This stays null unless two or more extra characters were given
        /// outside pin-pad mode, so every use is guarded by a null check.
        /// </summary>
        private Button[] _buttonsAdditionalSymbols;
        /// <summary>
        /// Kept so Clone can rebuild the same layout. It is null when no extra characters were
        /// passed and in pin-pad mode.
        /// </summary>
        private string[] _additionalChars;

        /// <summary>
        /// Kept so Clone can pass the same mode to the constructor.
        /// </summary>
        private bool _forPinPad;

        public override SpriteFont Font
        {
            // Applies the font to the twelve grid keys only; the pop-up buttons keep the smaller
            // font set in CreatePanelAdditionalSymbols. Because of the null check, a call made
            // before the grid exists does nothing.
            set
            {
                if (_buttons != null && _buttons.Length > 0)
                {
                    for (byte i = 0; i < _buttons.Length; i++)
                        _buttons[i].Font = value;
                }
            }
        }

        /// <summary>
        /// Событие кнопки нажатия <c>string</c> - уникальное имя компонента, инициировавшего событие. <c>string</c> - команда
        /// </summary>
        public override event Action<string, string> OnClick;

        /// <summary>
        /// Uses a 485×450 default, which gives each key a size of 155×105 (see the other
        /// constructor).
        /// </summary>
        public NumPad(int x, int y, bool forPinPad = false, string[] additionalChars = null) : this(x, y, 485, 450, forPinPad, additionalChars)
        {

        }

        public NumPad(int x, int y, int width, int height, bool forPinPad = false, string[] additionalChars = null)
        {
            _forPinPad = forPinPad;
            Rect = new Rectangle(x, y, width, height);

            _buttons = new Button[12];

            // Key size after subtracting the gaps. With 485×450, w = (485 − 20) / 3 = 155 and h =
            // (450 − 30) / 4 = 105. The third column then ends at 2 × 165 + 155 = 485 and the
            // fourth row at 3 × 115 + 105 = 450, exactly filling Rect.
            int w = (width - 20) / 3;
            int h = (height - 30) / 4;

            for (byte i = 0; i < _buttons.Length; i++)
            {
                // The column is i % 3 and the row is i / 3. For i = 4 at the default size, the key
                // sits at (X + 165, Y + 115).
                _buttons[i] = new Button(i % 3 * (w + _distBetwBtn) + Rect.X, i / 3 * (h + _distBetwBtn) + Rect.Y, w, h, _buttonTextureName);
                _buttons[i].Unit = "Numpad";

                // цифровые кнопки
                if (i < 9)
                {
                    // The text is copied into a per-iteration local because the loop variable i is
                    // shared across iterations. A delegate that captured i would see its final
                    // value 12 when clicked.
                    string command = (i + 1).ToString();
                    _buttons[i].OnClickSync += delegate { Button_Click(command); };
                    _buttons[i].SetText((i + 1).ToString());
                    _buttons[i].Name = (i + 1).ToString();
                    _buttons[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
                    _buttons[i].TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadDigit);
                    _buttons[i].PressedColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.NumpadDigit);
                }

                if (i == 9)
                {
                    // In pin-pad mode this key sends "cancel" and shows a cross icon instead of
                    // text.
                    if (forPinPad)
                    {
                        _buttons[i].OnClickSync += delegate { Button_Click("cancel"); };
                        _buttons[i].Name = "Cancel";

                        // добавляем изображение крестика
                        Rectangle rect = LoaderTextureFont.GetRectangle("IconError");
                        // The icon is a square half the key's height, centred in the key. For a
                        // 155×105 key, min = 52, x1 = (155 − 52) / 2 = 51 and y1 = (105 − 52) / 2
                        // = 26.
                        int min = h / 2;
                        int x1 = (w - min) / 2;
                        int y1 = (h - min) / 2;

                        _buttons[i].Controls.Add(new Image(x1, y1, min, min, LoaderTextureFont.Atlas, rect));
                        _buttons[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
                        _buttons[i].PressedColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.NumpadFunctional);
                    }
                    else
                    {
                        // добавить два символа
                        if (additionalChars == null || additionalChars.Length == 0)
                        {
                            _buttons[i].OnClickSync += delegate { Button_Click("reset"); };
                            _buttons[i].SetText("C");
                            _buttons[i].Name = "Reset";
                            _buttons[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
                            _buttons[i].PressedColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.NumpadFunctional);
                        }
                        // добавить 1-4 символа
                        else
                        {
                            // This is the only place the field is assigned, so in pin-pad mode
                            // _additionalChars stays null even if characters were passed.
                            _additionalChars = additionalChars;

                            // A single extra character goes straight onto this key and is sent as
                            // the command itself, with no pop-up.
                            if (additionalChars.Length == 1)
                            {
                                _buttons[i].OnClickSync += delegate { Button_Click(additionalChars[0]); };
                                _buttons[i].SetText(additionalChars[0]);
                                _buttons[i].Name = additionalChars[0];
                                _buttons[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
                            }
                            else
                            {
                                // Each press flips the pop-up's visibility, read from its first
                                // button. The array is filled by CreatePanelAdditionalSymbols a
                                // few lines below, before any click can arrive.
                                _buttons[i].OnClickSync += delegate { ShowAdditionalSymbols(!_buttonsAdditionalSymbols[0].Visibled); };
                                _buttons[i].SetText("...");
                                _buttons[i].Name = "...";
                                _buttons[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
                                _buttons[i].PressedColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.NumpadFunctional);
                                // Built at this point because _buttons[9] already exists, and
                                // ShowAdditionalSymbols at the end of that method recolours this
                                // key.
                                CreatePanelAdditionalSymbols(additionalChars);
                            }
                        }
                    }

                    // The text colour for key 9 is set here once, covering all of its variants.
                    _buttons[i].TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadFunctional);
                }

                if (i == 10)
                {
                    _buttons[i].OnClickSync += delegate { Button_Click("0"); };
                    _buttons[i].SetText("0");
                    _buttons[i].Name = "0";
                    _buttons[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
                    _buttons[i].PressedColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.NumpadDigit);
                    _buttons[i].TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadDigit);
                }

                // Bottom-right key: on a pin pad it sends "reset" and shows the letter C;
                // otherwise it sends "del" and shows a backspace icon.
                if (i == 11)
                {
                    if (_forPinPad)
                    {
                        _buttons[i].OnClickSync += delegate { Button_Click("reset"); };
                        _buttons[i].SetText("C");
                        _buttons[i].Name = "Reset";
                    }
                    else
                    {
                        _buttons[i].OnClickSync += delegate { Button_Click("del"); };
                        _buttons[i].Name = "Backspace";

                        Rectangle rect = LoaderTextureFont.GetRectangle("BackspaceBig");
                        // The icon is half the key in each direction and centred. For a 155×105
                        // key, w1 = 77, h1 = 52, x1 = 77 − 38 = 39 and y1 = 52 − 26 = 26.
                        int h1 = _buttons[i].Rect.Height / 2;
                        int w1 = _buttons[i].Rect.Width / 2;
                        int x1 = w / 2 - w1 / 2;
                        int y1 = h / 2 - h1 / 2;

                        Image img = new Image(x1, y1, w1, h1, LoaderTextureFont.Atlas, rect);
                        img.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadFunctional);
                        _buttons[i].Controls.Add(img);
                    }

                    _buttons[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
                    _buttons[i].PressedColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.NumpadFunctional);
                    _buttons[i].TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadFunctional);
                }
            }

            // Set last because the Font setter walks _buttons, and all twelve keys exist only from
            // this point.
            Font = Fonts.OpenSansBold47;
        }

        /// <summary>
        /// Enables or disables every key whose caption contains symbol as a substring, so "1" would
        /// also match a caption such as "10". Key 11 is always skipped, and key 9 is skipped while
        /// it shows "C" or "...". Because &amp;&amp; binds tighter than ||, the test reads (i == 9
        /// and caption C or ...) or i == 11.
        /// </summary>
        public void EnableKeys(string symbol, bool enable)
        {
            for(int i = 0; i < _buttons.Length; i++)
            {
                if (i == 9 && (_buttons[i].GetText() == "C" || _buttons[i].GetText() == "..." ) || i == 11)
                    continue;

                if (_buttons[i].GetText().Contains(symbol))
                    _buttons[i].Enabled = enable;
            }
        }

        /// <summary>
        /// Включить символы
        /// </summary>
        /// <param name="symbols">Если <paramref name="symbols"/> - null, то включить все клавиши, кроме последней. Если <paramref name="symbols"/> - содержит, то станут активными или неактивными те клавиши, чьи надписи совпадают с элементами <paramref name="symbols"/>, остальные - сделать неактивными/активными</param>
        public override void EnableKeys(string[] symbols = null)
        {
            // With no symbols, every key except key 11 is enabled, including key 9 whatever it
            // shows.
            if (symbols == null || symbols.Length == 0)
            {
                for (int i = 0; i < _buttons.Length; i++)
                {
                    if (i == 11)
                        continue;

                    _buttons[i].Enabled = true;
                }
            }
            else
            {
                // Matching here is by exact caption. For symbols {"1", "2"}, keys 1 and 2 become
                // enabled and the other digits and 0 are disabled. Key 11, and key 9 while it
                // shows "C" or "...", keep their current state.
                for (int i = 0; i < _buttons.Length; i++)
                {
                    if (i == 9 && (_buttons[i].GetText() == "C" || _buttons[i].GetText() == "...") || i == 11)
                        continue;

                    if (symbols.Contains(_buttons[i].GetText()))
                        _buttons[i].Enabled = true;
                    else
                        _buttons[i].Enabled = false;
                }
            }
        }

        public override void Draw()
        {
            // Uses the shared sprite batch from GraphicInstance.
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            // Grid keys are drawn first, then the pop-up buttons, so the pop-up is drawn after the
            // grid.
            for (byte i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].Draw(spriteBatch);
            }

            if (_buttonsAdditionalSymbols != null)
            {
                for (byte b = 0; b < _buttonsAdditionalSymbols.Length; b++)
                {
                    _buttonsAdditionalSymbols[b].Draw(GraphicInstance.SpriteBatch);
                }
            }
        }

        /// <summary>
        /// Stops at the first button that reports the click; grid keys are tested before the
        /// pop-up.
        /// </summary>
        public override bool ClickInControl()
        {
            foreach (Button b in _buttons)
            {
                if (b.ClickInControl()) return true;
            }


            if (_buttonsAdditionalSymbols != null)
            {
                for (byte b = 0; b < _buttonsAdditionalSymbols.Length; b++)
                {
                    if (_buttonsAdditionalSymbols[b].ClickInControl()) return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Buttons are shifted by the difference from the current Rect, so Rect must be updated
        /// only after them. Updating it first would make every delta zero.
        /// </summary>
        public override void SetPosition(int x, int y)
        {
            for (int i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].Offset(x - Rect.X, y - Rect.Y);
            }

            if (_buttonsAdditionalSymbols != null)
            {
                for (byte b = 0; b < _buttonsAdditionalSymbols.Length; b++)
                {
                    _buttonsAdditionalSymbols[b].Offset(x - Rect.X, y - Rect.Y);
                }
            }

            Rect.X = x;
            Rect.Y = y;
        }

        /// <summary>
        /// Unlike SetPosition, the delta is given directly, so the order of updating Rect and the
        /// buttons does not matter.
        /// </summary>
        public override void Offset(int x, int y)
        {
            Rect.X += x;
            Rect.Y += y;

            for (int i = 0; i < _buttons.Length; i++)
            {
                _buttons[i].Offset(x, y);
            }

            if (_buttonsAdditionalSymbols != null)
            {
                for (byte b = 0; b < _buttonsAdditionalSymbols.Length; b++)
                {
                    _buttonsAdditionalSymbols[b].Offset(x, y);
                }
            }
        }

        /// <summary>
        /// Every press except the "..." toggle ends here. An open pop-up is closed first, so
        /// choosing a symbol or pressing any grid key hides it. The event's first argument is
        /// always "Numpad".
        /// </summary>
        private void Button_Click(string command)
        {
            if (_buttonsAdditionalSymbols != null && _buttonsAdditionalSymbols[0].Visibled)
                ShowAdditionalSymbols(false);

            OnClick?.Invoke("Numpad", command);
        }

        /// <summary>
        /// Lays out the pop-up to the left of the grid, with its bottom edge level with the grid's
        /// bottom and a 10 px gap before Rect.X. The switch places buttons for two, three or four
        /// symbols.
        /// </summary>
        private void CreatePanelAdditionalSymbols(string[] symbols)
        {
            _buttonsAdditionalSymbols = new Button[symbols.Length];

            Rectangle rect1 = LoaderTextureFont.GetRectangle("BackgroundForButton");
            Rectangle rect2 = LoaderTextureFont.GetRectangle("BackgroundForButtonPanel");

            // Atlas slices: rS and rL are the left and right 91 px ends of the first image, and rM
            // is a 50 px piece starting 30 px in. rSA–rSD are four 91×91 windows of the second
            // image, offset by 0 or 39 px in each direction.
            Rectangle rS = new Rectangle(rect1.X, rect1.Y, 91, 91);
            Rectangle rM = new Rectangle(rect1.X + 30, rect1.Y, 50, 91);
            Rectangle rL = new Rectangle(rect1.X + rect1.Width - 91, rect1.Y, 91, 91);

            Rectangle rSA = new Rectangle(rect2.X, rect2.Y, 91, 91);
            Rectangle rSB = new Rectangle(rect2.X + 39, rect2.Y, 91, 91);
            Rectangle rSC = new Rectangle(rect2.X, rect2.Y + 39, 91, 91);
            Rectangle rSD = new Rectangle(rect2.X + 39, rect2.Y + 39, 91, 91);

            Image line;

            
            switch (symbols.Length)
            {
                case 2:
                    // Two buttons side by side: 192 − 91 = 101 and 101 − 91 = 10, so they touch
                    // each other and end 10 px left of the grid.
                    _buttonsAdditionalSymbols[0] = new Button(Rect.X - 192, Rect.Y + Rect.Height - 91, 91, 91, rS);
                    _buttonsAdditionalSymbols[1] = new Button(Rect.X - 101, Rect.Y + Rect.Height - 91, 91, 91, rL);

                    // A 2 px divider pair: a faint light line on the right edge (x = 89) of the
                    // left button and a faint dark one on the left edge (x = 0) of the right
                    // button.
                    line = new Image(89, 1, 2, 90, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(255, 255, 255, 30);
                    _buttonsAdditionalSymbols[0].Controls.Add(line);

                    line = new Image(0, 1, 2, 90, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(0, 0, 0, 30);
                    _buttonsAdditionalSymbols[1].Controls.Add(line);
                    break;
                case 3:
                    _buttonsAdditionalSymbols[0] = new Button(Rect.X - 283, Rect.Y + Rect.Height - 91, 91, 91, rS);
                    _buttonsAdditionalSymbols[1] = new Button(Rect.X - 192, Rect.Y + Rect.Height - 91, 91, 91, rM);
                    _buttonsAdditionalSymbols[2] = new Button(Rect.X - 101, Rect.Y + Rect.Height - 91, 91, 91, rL);

                    line = new Image(89, 1, 2, 90, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(255, 255, 255, 30);
                    // The middle button receives both dividers. Clone gives each button its own
                    // Image, so no two buttons share one instance.
                    _buttonsAdditionalSymbols[0].Controls.Add(line.Clone());
                    _buttonsAdditionalSymbols[1].Controls.Add(line);

                    line = new Image(0, 1, 2, 90, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(0, 0, 0, 30);
                    _buttonsAdditionalSymbols[1].Controls.Add(line.Clone());
                    _buttonsAdditionalSymbols[2].Controls.Add(line);
                    break;
                case 4:
                    // Four symbols form a 2×2 block: the top row starts 182 px above the grid's
                    // bottom and the bottom row 91 px above it.
                    _buttonsAdditionalSymbols[0] = new Button(Rect.X - 192, Rect.Y + Rect.Height - 182, 91, 91, rSA);
                    _buttonsAdditionalSymbols[1] = new Button(Rect.X - 101, Rect.Y + Rect.Height - 182, 91, 91, rSB);
                    _buttonsAdditionalSymbols[2] = new Button(Rect.X - 192, Rect.Y + Rect.Height - 91, 91, 91, rSC);
                    _buttonsAdditionalSymbols[3] = new Button(Rect.X - 101, Rect.Y + Rect.Height - 91, 91, 91, rSD);

                    line = new Image(89, 1, 2, 90, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(255, 255, 255, 30);
                    _buttonsAdditionalSymbols[0].Controls.Add(line.Clone());
                    _buttonsAdditionalSymbols[2].Controls.Add(line);

                    line = new Image(0, 1, 2, 90, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(0, 0, 0, 30);
                    _buttonsAdditionalSymbols[1].Controls.Add(line.Clone());
                    _buttonsAdditionalSymbols[3].Controls.Add(line);

                    // Horizontal dividers between the two rows: light lines at the bottom of the
                    // top buttons and dark lines at the top of the bottom buttons.
                    line = new Image(1, 89, 89, 2, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(255, 255, 255, 30);
                    _buttonsAdditionalSymbols[0].Controls.Add(line);

                    line = new Image(2, 89, 89, 2, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(255, 255, 255, 30);
                    _buttonsAdditionalSymbols[1].Controls.Add(line);

                    line = new Image(1, 0, 89, 2, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(0, 0, 0, 30);
                    _buttonsAdditionalSymbols[2].Controls.Add(line);

                    line = new Image(2, 0, 89, 2, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
                    line.Color = Color.FromNonPremultiplied(0, 0, 0, 30);
                    _buttonsAdditionalSymbols[3].Controls.Add(line);
                    break;
            }

            for (byte i = 0; i < _buttonsAdditionalSymbols.Length; i++)
            {
                // A per-iteration copy, so each delegate sends its own symbol rather than the loop
                // variable's final value.
                string com = symbols[i];

                _buttonsAdditionalSymbols[i].Font = Fonts.OpenSansSemiBold28;
                _buttonsAdditionalSymbols[i].SetText(symbols[i]);
                _buttonsAdditionalSymbols[i].Unit = "Numpad";
                _buttonsAdditionalSymbols[i].Name = com;
                _buttonsAdditionalSymbols[i].BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
                _buttonsAdditionalSymbols[i].PressedColor =  Color.Transparent;
                _buttonsAdditionalSymbols[i].TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadDigit);
                _buttonsAdditionalSymbols[i].OnClickSync += delegate { Button_Click(com); };
            }

            // The pop-up starts hidden.
            ShowAdditionalSymbols(false);
        }

        /// <summary>
        /// While the pop-up is open, key 9 also gets the pressed background, so the "..." key looks
        /// held down.
        /// </summary>
        private void ShowAdditionalSymbols(bool show)
        {
            for (byte i = 0; i < _buttonsAdditionalSymbols.Length; i++)
            {
                _buttonsAdditionalSymbols[i].Visibled = show;
            }

            _buttons[9].BackColor = show ? Theme.Instance.GetPressedButtonBg(ButtonPurpose.NumpadFunctional) : Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
        }

        public override Control Clone()
        {
            // Rebuilds the keypad through the constructor with the same flags and characters, then
            // copies the per-key visual properties that may have changed after construction.
            NumPad n = new NumPad(Rect.X, Rect.Y, Rect.Width, Rect.Height, _forPinPad, _additionalChars);
            n.Enabled = Enabled;

            for (byte i = 0; i < _buttons.Length; i++)
            {
                n._buttons[i].BackColor = _buttons[i].BackColor;
                n._buttons[i].FocusedText = _buttons[i].FocusedText;
                n._buttons[i].TextColor = _buttons[i].TextColor;
                n._buttons[i].Font = _buttons[i].Font;
            }

            // The clone keeps the pop-up buttons its constructor built; its OnClick subscribers
            // are replaced by the original's.
            n.OnClick = OnClick;
            n.Visibled = Visibled;

            return n;
        }
    }
}
