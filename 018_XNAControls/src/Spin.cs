/*
 * A bounded integer counter: a display sits centred between a minus and a plus button, and each
 * press steps the number by one within the minimum and maximum. The display text is the number,
 * optionally followed by a space and a units suffix. A suffix key starting with "~" is looked up
 * for the current language and refreshed on each language change. Every step rereads the number
 * from the text before the first space, so that part must stay a plain integer.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using XNA.Controls;
using XNA.Themes;

namespace XNA.Controls
{
    public class Spin : InputBoard
    {
        private Panel _panel;
        private int _minVal;
        private int _maxVal;
        private Display _displayCounter;
        private ButtonZoomable _buttonAdd;
        private ButtonZoomable _buttonMinus;
        private string _unitsKey;

        public Spin(int x, int y, Point wholeSize, Point displaySize, int minVal, int maxVal, SpriteFont displayFont)
        {
            _minVal = minVal;
            _maxVal = maxVal;

            _panel             = new Panel(x, y, wholeSize.X, wholeSize.Y, PanelType.RoundedRect313, ButtonZoomableRadius.RoundedRect15);
            _panel.Color       = Theme.Instance.BgColorBottomLayer;
            // With margin m = (wholeSize.Y - displaySize.Y) / 2, the minus button sits at (m, m)
            // with width (wholeSize.X - displaySize.X) / 2 - 2m. For a 400x100 whole and a 200x80
            // display, the display is at (100, 10), minus at (10, 10) is 80 wide, and plus mirrors
            // it at X = 400 - 10 - 80 = 310.
            _displayCounter    = new Display((wholeSize.X - displaySize.X) / 2, (wholeSize.Y - displaySize.Y) / 2, displaySize.X, displaySize.Y, 255, null);
            _displayCounter.Font = displayFont;
            _displayCounter.UseCursor = false;
            _displayCounter.Text = minVal.ToString();

            _buttonMinus = new ButtonZoomable((wholeSize.Y - displaySize.Y) / 2, (wholeSize.Y - displaySize.Y) / 2, (wholeSize.X - displaySize.X) / 2 - (wholeSize.Y - displaySize.Y), displaySize.Y, ButtonZoomableRadius.RoundedRect15);
            Rectangle imageRect = LoaderTextureFont.GetRectangle("IconMinus");
            // Centres the icon in the button; it is tinted with the message-box button text
            // colour.
            int tx = (_buttonMinus.Rect.Width  - imageRect.Width)  / 2;
            int ty = (_buttonMinus.Rect.Height - imageRect.Height) / 2;
            Image img = new Image(tx, ty, LoaderTextureFont.Atlas, imageRect);
            img.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.MessageBox);
            
            _buttonMinus.Controls.Add(img);
            // Button_Click tells the two buttons apart by these names, so they must stay "minus"
            // and "plus".
            _buttonMinus.Name = "minus";
            _buttonMinus.OnClickAsync += Button_Click;

            _buttonAdd = new ButtonZoomable(wholeSize.X - _buttonMinus.Rect.X - _buttonMinus.Rect.Width, _buttonMinus.Rect.Y, _buttonMinus.Rect.Width, _buttonMinus.Rect.Height, ButtonZoomableRadius.RoundedRect15);
            imageRect = LoaderTextureFont.GetRectangle("IconPlus");
            tx = (_buttonAdd.Rect.Width  - imageRect.Width)  / 2;
            ty = (_buttonAdd.Rect.Height - imageRect.Height) / 2;
            img = new Image(tx, ty, LoaderTextureFont.Atlas, imageRect);
            img.Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.MessageBox);
            _buttonAdd.Controls.Add(img);
            _buttonAdd.Name = "plus";
            _buttonAdd.OnClickAsync += Button_Click;


            _panel.Controls.AddRange(new Control[] { _displayCounter, _buttonMinus, _buttonAdd });
            
        }

        public Display GetDisplay()
        {
            return _displayCounter;
        }

        public override bool ClickInControl()
        {
            
            // Forwards the click to both buttons before the base handling.
            _buttonAdd.ClickInControl();
            _buttonMinus.ClickInControl();

            return base.ClickInControl();
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            _displayCounter.Draw(spriteBatch);
            _buttonAdd.Draw(spriteBatch);
            _buttonMinus.Draw(spriteBatch);
            base.Draw(spriteBatch);
        }

        public override void Offset(int x, int y)
        {
           _buttonAdd.Offset(x, y);
            _buttonMinus.Offset(x, y);
            _displayCounter.Offset(x, y);
        }

        public override void SetPosition(int x, int y)
        {
            _panel.SetPosition(x, y);
        }

        /// <summary>
        /// Subscribes to language changes only when going from no key to a key, and unsubscribes
        /// when the key is cleared, so switching between two keys keeps a single subscription.
        /// Clearing the key leaves the current display text unchanged.
        /// </summary>
        public void AddUnits(string unitKey)
        {
            if (string.IsNullOrEmpty(_unitsKey) && !string.IsNullOrEmpty(unitKey))
                ControlUtils.OnChangeLanguage += OnChangeLanguageHandler;
            else if (string.IsNullOrEmpty(unitKey))
                ControlUtils.OnChangeLanguage -= OnChangeLanguageHandler;
            _unitsKey = unitKey;

            if (!string.IsNullOrEmpty(_unitsKey))
            {
                // Keeps the number and replaces any old suffix. "3 pcs" with key "kg" becomes "3
                // kg".
                var text = _displayCounter.Text.Split(' ')[0];

                if (_unitsKey.StartsWith("~"))
                {
                    _displayCounter.Text = text + ' ' + ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, _unitsKey);
                }
                else {
                    _displayCounter.Text = text + ' ' + _unitsKey;
                }
            }
        }

        private void OnChangeLanguageHandler(string lang)
        {
            if (!string.IsNullOrEmpty(_unitsKey) && _unitsKey.StartsWith("~"))
            {
                _displayCounter.Text = _displayCounter.Text.Split(' ')[0] + ' ' + ControlUtils.GetTextForLangAndKey(lang, _unitsKey);
            }
        }

        /// <summary>
        /// Returns the whole display text, suffix included, such as "3 kg".
        /// </summary>
        public string Value
        {
            get
            {
                return _displayCounter.Text;
            }
        }

        /// <summary>
        /// Convert.ToInt32 needs the text before the first space to be a plain integer, or it
        /// throws.
        /// </summary>
        private void Button_Click(Control command)
        {
            int res = 0;
            switch (command.Name)
            {
                case "plus":
                    res = Convert.ToInt32(_displayCounter.Text.Split(' ')[0]);
                    // Keeps the suffix by cutting off the old number's length. With max 10, "9 kg"
                    // becomes "10 kg"; at 10 the text is left alone.
                    if (res < _maxVal)
                        _displayCounter.Text = (res+1).ToString() + _displayCounter.Text.Substring(_displayCounter.Text.Split(' ')[0].Length);
                    break;
                case "minus":
                    res = Convert.ToInt32(_displayCounter.Text.Split(' ')[0]);
                    if (res > _minVal)
                        _displayCounter.Text = (res-1).ToString() + _displayCounter.Text.Substring(_displayCounter.Text.Split(' ')[0].Length);
                    break;
            }
        }

        private void Calculate(int count)
        {
            if (!string.IsNullOrEmpty(_unitsKey))
            {
                if (_unitsKey.StartsWith("~"))
                {
                    _displayCounter.Text = count.ToString() + ' ' + ControlUtils.GetTextForLangAndKey(ControlUtils.GlobalLang, _unitsKey);
                }
                else {
                    _displayCounter.Text = count.ToString() + ' ' + _unitsKey;
                }
            }
            _displayCounter.Text = count.ToString();
        }

        /// <summary>
        /// Ignores any symbols passed.
        /// </summary>
        public override void EnableKeys(string[] symbols = null)
        {
        }
    }
}
