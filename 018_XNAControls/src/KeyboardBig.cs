/*
 * Builds an on-screen touch keyboard, 1280 by 408 pixels, with three switchable key pages above
 * one fixed bottom row: Latin letters, a Cyrillic page shared by Russian and Ukrainian, and digits
 * with symbols. Each key is a nested KeyboardButton, and its release inside its bounds calls
 * ButtonClick. ButtonClick either handles the mode keys (caps, page toggle, language cycle) itself
 * or raises OnClick with the key text. Three fields are shared state: the language, the caps mode
 * and the letters-or-numbers flag. Draw and ClickInControl read them to choose which page to
 * render and poll, and case and language changes work by rewriting button Text in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using XNA.Themes;

namespace XNA.Controls
{
    public class KeyboardBig : InputBoard
    {
        #region Variables

        /// <summary>
        /// Key cell size in pixels; four rows of 102 give the 408-pixel height set in the
        /// constructor.
        /// </summary>
        private const int _btnWidth = 102;
        private const int _btnHeight = 102;

        /// <summary>
        /// Each page is keyed by the lowercase symbol the key was created with, which can differ
        /// from its displayed Text after caps or a switch to Ukrainian. The three character pages
        /// also hold a "caps" and a "del" entry.
        /// </summary>
        private Dictionary<string, KeyboardButton> _lettersEng;
        private Dictionary<string, KeyboardButton> _lettersRuUkr;
        private Dictionary<string, KeyboardButton> _numbers;
        /// <summary>
        /// The bottom row, drawn and polled under every page; it holds punctuation, space, the page
        /// toggle "numbers" and the "language" key.
        /// </summary>
        private Dictionary<string, KeyboardButton> _generalButtons;

        private KeyboardCapsLock _capsLock;
        private KeyboardLanguage _language;
        /// <summary>
        /// True while a letters page (English or Cyrillic) is shown, false while the numbers page
        /// is shown.
        /// </summary>
        private bool _inputLetters;

        /// <summary>
        /// Created in ComposeLangButton, so that call must come before the TextColor setter, which
        /// writes to this label.
        /// </summary>
        private Label _labelLang;

        #endregion

        #region Properties

        /// <summary>
        /// Setter only; paints every button on all pages, functional keys included, so the
        /// Secondary setters must run afterwards to restyle those keys.
        /// </summary>
        public Color BackColor
        {
            set
            {
                foreach (var c in _lettersEng.Values) c.BackColor = value;
                foreach (var c in _lettersRuUkr.Values) c.BackColor = value;
                foreach (var c in _numbers.Values) c.BackColor = value;
                foreach (var c in _generalButtons.Values) c.BackColor = value;
            }
        }
        public Color BackColorPressed
        {
            set
            {
                foreach (var c in _lettersEng.Values) c.PressedBackColor = value;
                foreach (var c in _lettersRuUkr.Values) c.PressedBackColor = value;
                foreach (var c in _numbers.Values) c.PressedBackColor = value;
                foreach (var c in _generalButtons.Values) c.PressedBackColor = value;
            }
        }
        /// <summary>
        /// Functional keys are the caps and del keys of the three character pages plus the page
        /// toggle and the language key.
        /// </summary>
        public Color SecondaryBackColor
        {
            set
            {
                _lettersEng["caps"].BackColor = value;
                _lettersEng["del"].BackColor = value;
                _lettersRuUkr["caps"].BackColor = value;
                _lettersRuUkr["del"].BackColor = value;
                _numbers["caps"].BackColor = value;
                _numbers["del"].BackColor = value;
                _generalButtons["numbers"].BackColor = value;
                _generalButtons["language"].BackColor = value;
            }
        }
        public Color SecondaryBackColorPressed
        {
            set
            {
                _lettersEng["caps"].PressedBackColor = value;
                _lettersEng["del"].PressedBackColor = value;
                _lettersRuUkr["caps"].PressedBackColor = value;
                _lettersRuUkr["del"].PressedBackColor = value;
                _numbers["caps"].PressedBackColor = value;
                _numbers["del"].PressedBackColor = value;
                _generalButtons["numbers"].PressedBackColor = value;
                _generalButtons["language"].PressedBackColor = value;
            }
        }
        /// <summary>
        /// Besides every button's text, this also recolors the language label beside the globe
        /// icon.
        /// </summary>
        public Color TextColor
        {
            set
            {
                foreach (var c in _lettersEng.Values) c.TextColor = value;
                foreach (var c in _lettersRuUkr.Values) c.TextColor = value;
                foreach (var c in _numbers.Values) c.TextColor = value;
                foreach (var c in _generalButtons.Values) c.TextColor = value;

                _labelLang.Color = value;
            }
        }
        public Color TextColorPressed
        {
            set
            {
                foreach (var c in _lettersEng.Values) c.PressedTextColor = value;
                foreach (var c in _lettersRuUkr.Values) c.PressedTextColor = value;
                foreach (var c in _numbers.Values) c.PressedTextColor = value;
                foreach (var c in _generalButtons.Values) c.PressedTextColor = value;
            }
        }
        public Color SecondaryTextColor
        {
            set
            {
                _lettersEng["caps"].TextColor = value;
                _lettersEng["del"].TextColor = value;
                _lettersRuUkr["caps"].TextColor = value;
                _lettersRuUkr["del"].TextColor = value;
                _numbers["caps"].TextColor = value;
                _numbers["del"].TextColor = value;
                _generalButtons["numbers"].TextColor = value;
                _generalButtons["language"].TextColor = value;
            }
        }
        public Color SecondaryTextColorPressed
        {
            set
            {
                _lettersEng["caps"].PressedTextColor = value;
                _lettersEng["del"].PressedTextColor = value;
                _lettersRuUkr["caps"].PressedTextColor = value;
                _lettersRuUkr["del"].PressedTextColor = value;
                _numbers["caps"].PressedTextColor = value;
                _numbers["del"].PressedTextColor = value;
                _generalButtons["numbers"].PressedTextColor = value;
                _generalButtons["language"].PressedTextColor = value;
            }
        }

        /// <summary>
        /// NumericWithPoint is never stored. It is turned into Eng after switching to the numbers
        /// page, so the getter only returns Eng, Ru or Ukr.
        /// </summary>
        public override KeyboardLanguage Language
        {
            get { return _language; }
            set
            {
                // NumericWithPoint opens the numbers page over the English letters.
                if (value == KeyboardLanguage.NumericWithPoint)
                {
                    // ButtonClick("numbers") toggles the page, so it is called only while letters
                    // are shown; calling it on the numbers page would switch back to letters.
                    if (_inputLetters)
                        ButtonClick("numbers");
                    value = KeyboardLanguage.Eng;
                }
                // Ukrainian reuses the Russian page and relabels three keys. Their dictionary keys
                // stay "ъ", "ы", "э", but clicks send the displayed Ukrainian letter, in the case
                // matching the current caps mode.
                if (value == KeyboardLanguage.Ukr)
                {
                    _lettersRuUkr["ъ"].Text = (_capsLock == KeyboardCapsLock.None) ? "ї" : "Ї";
                    _lettersRuUkr["ы"].Text = (_capsLock == KeyboardCapsLock.None) ? "і" : "І";
                    _lettersRuUkr["э"].Text = (_capsLock == KeyboardCapsLock.None) ? "є" : "Є";
                    
                    // The "ґ" key shows ";" on the numbers page, so it is relabelled only while
                    // letters are shown; ButtonClick("numbers") sets it when the letters page
                    // returns.
                    if (_inputLetters)
                        _generalButtons["ґ"].Text = (_capsLock == KeyboardCapsLock.None) ? "ґ" : "Ґ";

                    _labelLang.SetText("УКР");
                }
                else if (value == KeyboardLanguage.Ru)
                {
                    // Restores the Russian letters on the shared page, again in the case of the
                    // current caps mode.
                    _lettersRuUkr["ъ"].Text = (_capsLock == KeyboardCapsLock.None) ? "ъ" : "Ъ";
                    _lettersRuUkr["ы"].Text = (_capsLock == KeyboardCapsLock.None) ? "ы" : "Ы";
                    _lettersRuUkr["э"].Text = (_capsLock == KeyboardCapsLock.None) ? "э" : "Э";
                    if (_inputLetters)
                        _generalButtons["ґ"].Text = ";";

                    _labelLang.SetText("РУС");
                }
                else
                {
                    // Covers English and the NumericWithPoint case already turned into Eng above;
                    // the extra bottom key reverts to a semicolon.
                    if (_inputLetters)
                        _generalButtons["ґ"].Text = ";";

                    _labelLang.SetText(" EN");
                }

                // Stored last; the branches above read only the incoming value, never the old
                // _language.
                _language = value;
            }
        }
        /// <summary>
        /// Setting this flips the page flag and the toggle's label only; the "ґ" key text is left
        /// as it is.
        /// </summary>
        public KeyboardInputType InputType
        {
            get { return _inputLetters ? KeyboardInputType.Letters : KeyboardInputType.Numbers; }
            set
            {
                if (value == KeyboardInputType.Letters)
                {
                    _inputLetters = true;
                    _generalButtons["numbers"].Text = "123";
                }
                else
                {
                    _inputLetters = false;
                    _generalButtons["numbers"].Text = "abc";
                }
            }
        }
        /// <summary>
        /// Once and Always both show uppercase and differ only in the marker. With Once, the next
        /// character key sends one capital and ButtonClick then reverts to None.
        /// </summary>
        public KeyboardCapsLock CapsLock
        {
            get { return _capsLock; }
            set
            {
                _capsLock = value;
                switch (value)
                {
                    case KeyboardCapsLock.Always:
                        ToUpper();
                        SetCapsLockMarkerVisibled(true);
                        break;
                    case KeyboardCapsLock.Once:
                        ToUpper();
                        SetCapsLockMarkerVisibled(false);
                        break;
                    case KeyboardCapsLock.None:
                        ToLower();
                        SetCapsLockMarkerVisibled(false);
                        break;
                }
            }
        }

        #endregion

        /// <summary>
        /// Raised with "Keyboard" and the key text for character keys only; caps, page toggle and
        /// language are handled internally and do not raise it.
        /// </summary>
        public override event Action<string, string> OnClick;

        #region Constructors

        /// <summary>
        /// positionY is the top edge; the keyboard always starts at x 0 and spans the full
        /// 1280-pixel width.
        /// </summary>
        public KeyboardBig(int positionY)
        {
            Rect = new Rectangle(0, positionY, 1280, 408);

            _language = KeyboardLanguage.Eng;
            _capsLock = KeyboardCapsLock.None;
            _inputLetters = true;

            _lettersEng = new Dictionary<string, KeyboardButton>();
            _lettersRuUkr = new Dictionary<string, KeyboardButton>();
            _numbers = new Dictionary<string, KeyboardButton>();
            _generalButtons = new Dictionary<string, KeyboardButton>();

            // Three rows per page; AddButtons centres each row and adds that page's caps and del
            // keys beside its last row.
            string[][] buttonNames = new string[3][];
            buttonNames[0] = new string[] { "q", "w", "e", "r", "t", "y", "u", "i", "o", "p" };
            buttonNames[1] = new string[] { "a", "s", "d", "f", "g", "h", "j", "k", "l" };
            buttonNames[2] = new string[] { "z", "x", "c", "v", "b", "n", "m" };
            AddButtons(_lettersEng, buttonNames, positionY);
            buttonNames = new string[3][];
            buttonNames[0] = new string[] { "й", "ц", "у", "к", "е", "н", "г", "ш", "щ", "з", "х", "ъ" };
            buttonNames[1] = new string[] { "ф", "ы", "в", "а", "п", "р", "о", "л", "д", "ж", "э" };
            buttonNames[2] = new string[] { "я", "ч", "с", "м", "и", "т", "ь", "б", "ю" };

            AddButtons(_lettersRuUkr, buttonNames, positionY);
            buttonNames = new string[3][];
            buttonNames[0] = new string[] { "`", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "=" };
            buttonNames[1] = new string[] { "!", "?", "#", "№", "$", "%", "&", "*", "(", ")", "[", "]" };
            buttonNames[2] = new string[] { "/", "+", "|", ":", "_", "<", ">", "{", "}" };
            AddButtons(_numbers, buttonNames, positionY);

            // The bottom row sits three key heights (306 px) below the top, as the fourth row.
            int generalPositionY = positionY + 3 * 102;
            // Trace of the bottom row: toggle 86 to 240 (width 154), "@" 240, "-" 342, space 444
            // to 735 (width 291), "," 735, "." 837, "ґ" 939, language 1041 to 1195. That leaves
            // margins of 86 and 85 pixels.
            _generalButtons.Add("numbers", new KeyboardButton(86, generalPositionY, _btnWidth + 52, _btnHeight, (string text) => ButtonClick("numbers")) { Text = "123" });
            _generalButtons.Add("@", new KeyboardButton(86 + _btnWidth + 52, generalPositionY, _btnWidth, _btnHeight, (string text) => ButtonClick("@")) { Text = "@" });
            _generalButtons.Add("-", new KeyboardButton(86 + 2 * _btnWidth + 52, generalPositionY, _btnWidth, _btnHeight, (string text) => ButtonClick("-")) { Text = "-" });
            // Space has no Text, so the callback sends " " itself, and Name is the fallback for
            // SendClickEvent.
            _generalButtons.Add(" ", new KeyboardButton(86 + 3 * _btnWidth + 52, generalPositionY, 291, _btnHeight, (string text) => ButtonClick(" ")) { Name = "space" });
            _generalButtons.Add(",", new KeyboardButton(86 + 3 * _btnWidth + 52 + 291, generalPositionY, _btnWidth, _btnHeight, (string text) => ButtonClick(",")) { Text = "," });
            _generalButtons.Add(".", new KeyboardButton(86 + 4 * _btnWidth + 52 + 291, generalPositionY, _btnWidth, _btnHeight, (string text) => ButtonClick(".")) { Text = "." });
            // This callback forwards the displayed text, so the key emits ";" or "ґ"/"Ґ" depending
            // on page, language and caps.
            _generalButtons.Add("ґ", new KeyboardButton(86 + 5 * _btnWidth + 52 + 291, generalPositionY, _btnWidth, _btnHeight, (string text) => ButtonClick(text)) { Text = ";" });
            _generalButtons.Add("language", new KeyboardButton(86 + 6 * _btnWidth + 52 + 291, generalPositionY, _btnWidth + 52, _btnHeight, (string text) => ButtonClick("language")) { Name = "lang" });

            // Icons are added before the caps marker, so each icon is child 0 and the marker is
            // child 1, which is the index SetCapsLockMarkerVisibled relies on.
            AddImage(_lettersEng["caps"], "Arrow", "caps");
            AddImage(_lettersEng["del"], "BackspaceSmall", "backspace");
            AddImage(_lettersRuUkr["caps"], "Arrow", "caps");
            AddImage(_lettersRuUkr["del"], "BackspaceSmall", "backspace");
            AddImage(_numbers["caps"], "Arrow", "caps");
            AddImage(_numbers["del"], "BackspaceSmall", "backspace");
            ComposeLangButton(_generalButtons["language"], "IconGlobe", "lang");

            //Caps lock marker
            KeyboardButton shift = _lettersEng["caps"];
            // The marker uses half the atlas flag size and sits near the right edge of the caps
            // key. Its position is derived from the English caps key, and every page's caps key
            // has the same 154-pixel width.
            Rectangle flagRect = LoaderTextureFont.GetRectangle("RadioButtonFlag");
            Image marker = new Image(shift.Rect.Width - flagRect.Width - 25, flagRect.Height / 2 + 25, flagRect.Width / 2, flagRect.Height / 2, LoaderTextureFont.Atlas, flagRect) { Visibled = false };
            marker.Color = Theme.Instance.IconColor;
            // Two clones and the original give each page's caps key its own marker; all start
            // hidden until Always mode.
            shift.Controls.Add(marker.Clone());
            _lettersRuUkr["caps"].Controls.Add(marker.Clone());
            _numbers["caps"].Controls.Add(marker);

            // The general colors are applied before the Secondary ones so that the functional keys
            // end up with the functional palette.
            BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
            BackColorPressed = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
            SecondaryBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
            SecondaryBackColorPressed = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
            TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadDigit);
            TextColorPressed = Theme.Instance.GetPressedButtonText(ButtonPurpose.NumpadDigit);
            SecondaryTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadFunctional);
            SecondaryTextColorPressed = Theme.Instance.GetPressedButtonText(ButtonPurpose.NumpadFunctional);
        }

        #endregion

        #region Methods

        /// <summary>
        /// A null or empty array enables every character key; otherwise only keys whose dictionary
        /// key appears in symbols stay enabled.
        /// </summary>
        public override void EnableKeys(string[] symbols = null)
        {
            if ((symbols == null) || (symbols.Length == 0))
            {
                foreach (var item in _generalButtons.Keys)
                {
                    // Only single-character keys are touched, so caps, del, numbers and language
                    // keep their state; the space key " " counts as a character.
                    if (item.Length == 1)
                        _generalButtons[item].Enabled = true;
                }

                foreach (var item in _numbers.Keys)
                {
                    if (item.Length == 1)
                        _numbers[item].Enabled = true;
                }

                foreach (var item in _lettersEng.Keys)
                {
                    if (item.Length == 1)
                        _lettersEng[item].Enabled = true;
                }

                foreach (var item in _lettersRuUkr.Keys)
                {
                    if (item.Length == 1)
                        _lettersRuUkr[item].Enabled = true;
                }
            }
            else
            {
                // Matching uses the dictionary key with exact string equality. "A" does not enable
                // the "a" key, Ukrainian-labelled keys match under their Russian keys, and the
                // extra bottom key matches only "ґ".
                foreach (var item in _generalButtons.Keys)
                {
                    if (item.Length == 1)
                        _generalButtons[item].Enabled = symbols.Contains(item);
                }

                foreach (var item in _numbers.Keys)
                {
                    if (item.Length == 1)
                        _numbers[item].Enabled = symbols.Contains(item);
                }

                foreach (var item in _lettersEng.Keys)
                {
                    if (item.Length == 1)
                        _lettersEng[item].Enabled = symbols.Contains(item);
                }

                foreach (var item in _lettersRuUkr.Keys)
                {
                    if (item.Length == 1)
                        _lettersRuUkr[item].Enabled = symbols.Contains(item);
                }
            }
        }
        /// <summary>
        /// Adds one button per name. Each row is centred on the 1280-pixel width and stacked 102
        /// pixels apart from positionY, and the key name becomes both the dictionary key and the
        /// initial Text. A name repeated within a page makes Dictionary.Add throw.
        /// </summary>
        private void AddButtons(Dictionary<string, KeyboardButton> keyDictionary, string[][] keyNames, int positionY)
        {
            int x = 0;
            int y = 0;

            for (byte i = 0; i < keyNames.Length; i++)
            {
                // Example: a row of 10 starts at (1280 - 1020) / 2 = 130, and a row of 12 at (1280
                // - 1224) / 2 = 28.
                x = ((1280 - 102 * keyNames[i].Length)) / 2;
                y = positionY + i * 102;

                for (byte j = 0; j < keyNames[i].Length; j++)
                    keyDictionary.Add(keyNames[i][j], new KeyboardButton(x + j * _btnWidth, y, _btnWidth, _btnHeight, (string text) => ButtonClick(text)) { Text = keyNames[i][j] });
            }

            // x and y still hold the last row's values, so caps sits one 154-pixel wide key left
            // of that row. For the English row of 7, x is 283, which puts caps at 129 to 283.
            keyDictionary.Add("caps", new KeyboardButton(x - 154, y, _btnWidth + 52, 102, (string text) => ButtonClick("caps")) { Name = "caps" });
            // keyNames[2] is the last row of the three-row layout, so del starts right after it.
            // For English that is 283 + 7 * 102 = 997, ending at 1151.
            keyDictionary.Add("del", new KeyboardButton(x + keyNames[2].Length * 102, y, _btnWidth + 52, 102, (string text) => ButtonClick("del")) { Name = "backspace" });
        }
        /// <summary>
        /// Centres the icon within the button's width and height and sets Name, which
        /// SendClickEvent uses because these keys have empty Text.
        /// </summary>
        private static void AddImage(KeyboardButton button, string imageName, string name)
        {
            Rectangle imageRect = LoaderTextureFont.GetRectangle(imageName);
            Image icon = new Image((button.Rect.Width - imageRect.Width) / 2, (button.Rect.Height - imageRect.Height) / 2, LoaderTextureFont.Atlas, imageRect);
            icon.Color = Theme.Instance.IconColor;
            button.Controls.Add(icon);
            button.Name = name;
        }
        /// <summary>
        /// Splits the language key in two: globe icon on the left at 29 px, a label on the right
        /// half, and two 1-pixel separators at the middle. The label is vertically centred using
        /// the height of "A", like KeyboardButton.Text.
        /// </summary>
        private void ComposeLangButton(KeyboardButton button, string imageName, string name)
        {
            Rectangle imageRect = LoaderTextureFont.GetRectangle(imageName);
            Image icon = new Image(29, (button.Rect.Height - imageRect.Height) / 2, LoaderTextureFont.Atlas, imageRect);
            icon.Color = Theme.Instance.IconColor;
            button.Name = name;
            button.Controls.Add(icon);

            Image separator1 = new Image((button.Rect.Width / 2) - 1, 13, 1, button.Rect.Height - 26, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
            Image separator2 = new Image((button.Rect.Width / 2), 13, 1, button.Rect.Height - 26, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
            // The two adjacent lines differ only in alpha, 60 and 30, giving a soft double-line
            // divider.
            separator1.Color = Color.FromNonPremultiplied(255, 255, 255, 60);
            separator2.Color = Color.FromNonPremultiplied(255, 255, 255, 30);
            button.Controls.Add(separator1);
            button.Controls.Add(separator2);

            _labelLang = new Label((button.Rect.Width / 2) + 10, (int)(button.Rect.Height - Fonts.OpenSans18.MeasureString("A").Y) / 2, Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadDigit), Fonts.OpenSans18);
            _labelLang.SetText(" EN");
            button.Controls.Add(_labelLang);
        }
        /// <summary>
        /// Sets the page flag directly and disables the toggle key, so the user cannot switch pages
        /// until UnlockInputType.
        /// </summary>
        public void LockInputType(KeyboardInputType inputType)
        {
            _inputLetters = (inputType == KeyboardInputType.Letters);
            _generalButtons["numbers"].Enabled = false;
        }
        /// <summary>
        /// Only re-enables the toggle; the current page and caps state are left unchanged.
        /// </summary>
        public void UnlockInputType()
        {
            _generalButtons["numbers"].Enabled = true;
        }

        /// <summary>
        /// Every key callback lands here, with either a fixed id (caps, numbers, language, del,
        /// punctuation) or the key's displayed text.
        /// </summary>
        private void ButtonClick(string button)
        {
            switch (button)
            {
                // Caps cycles None → Once → Always → None; only the first and last steps rewrite
                // the letters.
                case "caps":
                    if (_capsLock == KeyboardCapsLock.None)
                    {
                        ToUpper();
                        _capsLock = KeyboardCapsLock.Once;
                        SetCapsLockMarkerVisibled(false);
                    }
                    else if (_capsLock == KeyboardCapsLock.Once)
                    {
                        _capsLock = KeyboardCapsLock.Always;
                        SetCapsLockMarkerVisibled(true);
                    }
                    else
                    {
                        ToLower();
                        _capsLock = KeyboardCapsLock.None;
                        SetCapsLockMarkerVisibled(false);
                    }
                    break;
                // Switching to numbers always shows ";" on the extra bottom key. Switching back
                // restores "ґ" in the current case only for Ukrainian.
                case "numbers":
                    if (_inputLetters)
                    {
                        _inputLetters = false;
                        _generalButtons["numbers"].Text = "abc";
                        _generalButtons["ґ"].Text = ";";
                    }
                    else
                    {
                        _inputLetters = true;
                        _generalButtons["numbers"].Text = "123";
                        if (_language == KeyboardLanguage.Ukr)
                            _generalButtons["ґ"].Text = (_capsLock == KeyboardCapsLock.None) ? "ґ" : "Ґ";
                        else
                            _generalButtons["ґ"].Text = ";";
                    }
                    break;
                // The cycle goes through the Language setter so the shared Cyrillic page and label
                // are relabelled; Eng → Ru → Ukr → Eng.
                case "language":
                    switch (_language)
                    {
                        case KeyboardLanguage.Eng:
                            Language = KeyboardLanguage.Ru;
                            break;
                        case KeyboardLanguage.Ru:
                            Language = KeyboardLanguage.Ukr;
                            break;
                        case KeyboardLanguage.Ukr:
                            Language = KeyboardLanguage.Eng;
                            break;
                    }
                    break;
                // Every other id, including "del", is passed out unchanged. Letter keys arrive
                // already in the displayed case.
                default:
                    OnClick?.Invoke("Keyboard", button);

                    // One-shot caps is consumed by any emitted key, space and symbols included; no
                    // marker update is needed because Once keeps the marker hidden.
                    if (_capsLock == KeyboardCapsLock.Once)
                    {
                        ToLower();
                        _capsLock = KeyboardCapsLock.None;
                    }
                    break;
            }
        }
        /// <summary>
        /// Child 1 of each caps key is the marker added in the constructor; any exception while
        /// setting it is swallowed.
        /// </summary>
        private void SetCapsLockMarkerVisibled(bool visibled)
        {
            try
            {
                _lettersEng["caps"].Controls[1].Visibled = visibled;
                _lettersRuUkr["caps"].Controls[1].Visibled = visibled;
                _numbers["caps"].Controls[1].Visibled = visibled;
            }
            catch
            { }
        }

        /// <summary>
        /// The numbers page is skipped because its symbols are left as created, and the bottom row
        /// is included so the "ґ" key follows the caps mode.
        /// </summary>
        private void ToLower()
        {
            foreach (var button in _lettersEng.Values)
                button.Text = button.Text.ToLower();
            foreach (var button in _lettersRuUkr.Values)
                button.Text = button.Text.ToLower();
            foreach (var button in _generalButtons.Values)
                button.Text = button.Text.ToLower();
        }
        private void ToUpper()
        {
            foreach (var button in _lettersEng.Values)
                button.Text = button.Text.ToUpper();
            foreach (var button in _lettersRuUkr.Values)
                button.Text = button.Text.ToUpper();
            foreach (var button in _generalButtons.Values)
                button.Text = button.Text.ToUpper();
        }
        /// <summary>
        /// Moves the keyboard bounds and every button on all pages, hidden ones too, so the pages
        /// stay aligned when switched.
        /// </summary>
        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);

            foreach (var b in _lettersEng.Values)
                b.Offset(x, y);

            foreach (var b in _lettersRuUkr.Values)
                b.Offset(x, y);

            foreach (var b in _numbers.Values)
                b.Offset(x, y);

            foreach (var b in _generalButtons.Values)
                b.Offset(x, y);
        }
        /// <summary>
        /// Converts an absolute position into a delta from the current top-left corner.
        /// </summary>
        public override void SetPosition(int x, int y)
        {
            Offset(x - Rect.X, y - Rect.Y);
        }
        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }
        /// <summary>
        /// Renders the page chosen by the letters flag and language, with Ru and Ukr sharing one
        /// page, then always the bottom row.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (_inputLetters)
            {
                if (_language == KeyboardLanguage.Eng)
                {
                    foreach (var button in _lettersEng.Values)
                        button.Draw(spriteBatch);
                }
                else
                {
                    foreach (var button in _lettersRuUkr.Values)
                        button.Draw(spriteBatch);
                }
            }
            else
            {
                foreach (var button in _numbers.Values)
                    button.Draw(spriteBatch);
            }

            foreach (var button in _generalButtons.Values)
                button.Draw(spriteBatch);
        }

        /// <summary>
        /// Polls only on frames where the left button state changed, and only the visible page plus
        /// the bottom row. It returns true at the first button that reports a press or click.
        /// </summary>
        public override bool ClickInControl()
        {
            if (InputManager.Instance.MouseState.LeftButtonStateWasChanged)
            {
                if (_inputLetters)
                {
                    if (_language == KeyboardLanguage.Eng)
                    {
                        foreach (var button in _lettersEng.Values)
                        {
                            if (button.ClickInControl())
                                return true;
                        }
                    }
                    else
                    {
                        foreach (var button in _lettersRuUkr.Values)
                        {
                            if (button.ClickInControl())
                                return true;
                        }
                    }
                }
                else
                {
                    foreach (var button in _numbers.Values)
                    {
                        if (button.ClickInControl())
                            return true;
                    }
                }

                foreach (var button in _generalButtons.Values)
                {
                    if (button.ClickInControl())
                        return true;
                }
            }

            return false;
        }
        #endregion

        #region KeyboardButton

        /// <summary>
        /// A rounded button drawn from three atlas slices. It moves 2 px down while pressed and
        /// fires its callback when the press ends inside its bounds.
        /// </summary>
        private class KeyboardButton : Control
        {
            private const int _holdingTime = 300;
            private const string _btnTextureName = "BottonKB";
            /// <summary>
            /// Corner radius passed to the three-slice split for both the atlas source and the
            /// on-screen rectangle.
            /// </summary>
            private const int _btnTextureRadius = 25;

            private string _text;
            private Vector2 _posText;

            //Visual
            private Rectangle[] _rectTextureSource;
            /// <summary>
            /// Screen rectangles for the three slices, inset 11 px from Rect; they are kept in step
            /// with Rect by Offset.
            /// </summary>
            private Rectangle[] _rectTextureLocation;
            public Color TextColor;
            public Color BackColor;
            public Color PressedBackColor;
            public Color PressedTextColor;

            /// <summary>
            /// Called with the button's current text on a completed click; KeyboardBig routes it to
            /// ButtonClick.
            /// </summary>
            private readonly Action<string> OnClick;

            //Actions
            private bool _isPressed;

            /// <summary>
            /// Setting Text recentres it horizontally and uses the height of "A" for vertical
            /// centring, so every label shares one baseline. Example: a 20-px wide glyph in a
            /// 102-px key is placed at Rect.X + 41.
            /// </summary>
            public string Text
            {
                get => _text;
                set
                {
                    _text = value;

                    float w = Font.MeasureString(_text).X;
                    int h = (int)(Rect.Height - Font.MeasureString("A").Y) / 2 + Rect.Y;
                    _posText = new Vector2((Rect.Width - w) / 2 + Rect.X, h);
                }
            }

            public KeyboardButton(int x, int y, int width, int height, Action<string> onClick)
            {
                Rect = new Rectangle(x, y, width, height);

                TextColor = Color.Black;
                BackColor = Color.White;
                PressedBackColor = Color.Gray;
                PressedTextColor = Color.Black;
                _posText = new Vector2(0, 0);
                Enabled = true;
                Font = Fonts.OpenSans30;

                _isPressed = false;

                var image = LoaderTextureFont.GetRectangle(_btnTextureName);
                _rectTextureSource = ControlHelper.SpliteRect3x1(image, _btnTextureRadius);
                // The 11-px inset leaves an 80 by 80 face in a 102 by 102 cell, giving a 22-pixel
                // gap between neighbouring keys.
                _rectTextureLocation = ControlHelper.SpliteRect3x1(new Rectangle(x + 11, y + 11, width - 22, height - 22), _btnTextureRadius);

                _text = string.Empty;

                Unit = "Keyboard";
                OnClick = onClick;
            }

            /// <summary>
            /// Moves the bounds, slice rectangles, child controls and cached text position
            /// together; the press feedback and keyboard repositioning both go through here.
            /// </summary>
            public override void Offset(int x, int y)
            {
                Rect.Offset(x, y);

                for (byte i = 0; i < _rectTextureLocation.Length; i++)
                    _rectTextureLocation[i].Offset(x, y);

                for (byte i = 0; i < Controls.Count; i++)
                    Controls[i].Offset(x, y);

                _posText.X += x;
                _posText.Y += y;
            }
            public override void SetPosition(int x, int y)
            {
                Offset(x - Rect.X, y - Rect.Y);
            }

            public override void Draw()
            {
                Draw(GraphicInstance.SpriteBatch);
            }
            /// <summary>
            /// Draws slices and text in pressed or normal colors. A half-transparent grey overlay
            /// is drawn last when disabled, tinting everything drawn before it.
            /// </summary>
            public override void Draw(SpriteBatch spriteBatch)
            {
                if (!Visibled)
                    return;

                if (_isPressed)
                {
                    for (byte i = 0; i < _rectTextureSource.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, _rectTextureLocation[i], _rectTextureSource[i], PressedBackColor);

                    if (!string.IsNullOrEmpty(_text))
                        spriteBatch.DrawString(Font, _text, _posText, PressedTextColor);
                }
                else
                {
                    for (byte i = 0; i < _rectTextureSource.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, _rectTextureLocation[i], _rectTextureSource[i], BackColor);

                    if (!string.IsNullOrEmpty(_text))
                        spriteBatch.DrawString(Font, _text, _posText, TextColor);
                }

                base.Draw(spriteBatch);

                if (!Enabled)
                    for (byte i = 0; i < _rectTextureSource.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, _rectTextureLocation[i], _rectTextureSource[i], Color.FromNonPremultiplied(128, 128, 128, 128));
            }
            /// <summary>
            /// Disabled or hidden buttons ignore input. A press inside the bounds latches
            /// _isPressed, and while held the button keeps reporting true.
            /// </summary>
            public override bool ClickInControl()
            {
                if ((!Enabled) || (!Visibled))
                    return false;

                bool isClicked = false;
                
                if (InputManager.Instance.MouseState.LeftButton == ButtonState.Pressed)
                {
                    if (_isPressed)
                    {
                        return true;
                    }

                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        _isPressed = true;

                        // The 2-pixel downward shift is press feedback and must be undone on
                        // release; otherwise the button would drift each click.
                        Offset(0, 2);
                        isClicked = true;
                    }
                }
                else if (_isPressed)
                {
                    _isPressed = false;

                    // The shift is undone before the hit test, so release is checked against the
                    // resting bounds; releasing outside cancels the click.
                    Offset(0, -2);
                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        OnClick(_text);
                        // After the owner callback, a click event is sent with the text, or with
                        // Name for icon keys whose text is empty.
                        SendClickEvent(string.IsNullOrEmpty(_text) ? Name : _text);
                        isClicked = true;
                    }
                }

                return isClicked;
            }
        }
        #endregion
    }
}
