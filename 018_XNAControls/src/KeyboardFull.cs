/*
 * Builds a full-width on-screen keyboard from KeyboardButton controls held in four dictionaries
 * keyed by key name: English letters, Russian/Ukrainian letters, symbols, and a bottom row that is
 * always shown. Only one of the first three is drawn and hit-tested at a time, chosen by the
 * letters/symbols mode and the language. Every button reports its release to ButtonClick, which
 * handles the caps, mode and language keys itself and forwards any other key as
 * OnClick("Keyboard", text). Caps cycles None, Once, Always, and Once drops back to None after one
 * forwarded key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNA.Themes;

namespace XNA.Controls
{
    /// <summary>
    /// Three distinct states; the other names are aliases, so when assigned to
    /// KeyboardFull.CapsLock, Caps behaves as Always, CapsLockOff as None and UpperCShort as Once.
    /// </summary>
    public enum KeyboardCapsLock : byte
    {
        None,
        Always,
        Once,
        // Другие написания тех же значений, которыми пользуются вызывающие
        Caps = Always,
        CapsLockOff = None,
        UpperCShort = Once
    }

    /// <summary>
    /// Only two distinct values: every alias except Number resolves to Letters, so assigning
    /// General or All to InputType shows the letter layout.
    /// </summary>
    public enum KeyboardInputType : byte
    {
        Letters,
        Numbers,
        // Другие написания тех же значений, которыми пользуются вызывающие
        All = Letters,
        General = Letters,
        HalfGrafical = Letters,
        Number = Numbers,
        Название_услуги = Letters
    }

  

    public class KeyboardFull : InputBoard
    {
        /// <summary>
        /// A single key: a three-slice atlas background with centred text and optional child
        /// images. Pressing inside shifts it down 2 pixels, and releasing over it calls the owner's
        /// callback with the key text, so a click fires on release, not on press.
        /// </summary>
        class KeyboardButton : Control
        {
            private const int _holdingTime = 300;

            private const string _btnTextureName = "BottonKB";
            /// <summary>
            /// Passed to ControlHelper.SpliteRect3x1 for both the atlas source and the on-screen
            /// rectangle, so both slice arrays are built with the same radius.
            /// </summary>
            private const int _btnTextureRadius = 25;

            private string _text;
            private Vector2 _posText;

            /// <summary>
            /// Parallel arrays: Draw pairs source slice i with location slice i. The locations are
            /// absolute screen coordinates and are moved by Offset.
            /// </summary>
            private Rectangle[] _rectTextureSource;
            private Rectangle[] _rectTextureLocation;
            private bool _isPressed;

            public Color TextColor;
            public Color BackColor;
            public Color PressedBackColor;
            public Color PressedTextColor;

            public string Text
            {
                get { return _text; }
                // Recomputes the absolute text position on every set. It is centred horizontally
                // on the measured width and vertically on the height of "A" rather than of the
                // text, so all keys share one baseline. With Rect height 84 and an "A" 42 high, y
                // = (84 - 42) / 2 + Rect.Y = Rect.Y + 21. Font and Rect must already be set.
                set
                {
                    _text = value;
                    float textWidth = Font.MeasureString(_text).X;
                    int y = (int)(Rect.Height - Font.MeasureString("A").Y) / 2 + Rect.Y;
                    _posText = new Vector2(((Rect.Width - textWidth) / 2f) + Rect.X, y);
                }
            }

            /// <summary>
            /// Owner callback, run on release inside the key with the text shown at that moment.
            /// </summary>
            private Action<string> OnClick;

            /// <summary>
            /// The background is inset 11 pixels on each side and 2 at the top and bottom. A 102 x
            /// 84 key therefore draws an 80 x 80 face at (x + 11, y + 2), while Rect keeps the full
            /// size for hit-testing.
            /// </summary>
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

                Rectangle rectSource = LoaderTextureFont.GetRectangle(_btnTextureName);
                _rectTextureSource = ControlHelper.SpliteRect3x1(rectSource, _btnTextureRadius);
                _rectTextureLocation = ControlHelper.SpliteRect3x1(new Rectangle(x + 11, y + 2, width - 22, height - 4), _btnTextureRadius);

                _text = string.Empty;
                Unit = "Keyboard";
                OnClick = onClick;
            }

            /// <summary>
            /// Rect, the slice locations, the text position and every child are kept in screen
            /// coordinates, so all of them must move by the same delta, or that part is drawn away
            /// from the key. ClickInControl uses this for the 2-pixel press shift.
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

            /// <summary>
            /// Turns an absolute target into a delta. A key at X 100 moved to X 150 is offset by
            /// 50, which also carries its text and children along.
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
            /// Draws the face and label in pressed or normal colours, then base.Draw for the
            /// children, so the arrow, globe and marker images sit above the face. A disabled key
            /// gets a half-transparent grey copy of the face drawn last, which also dims the text
            /// and any children inside the face.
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
                {
                    for (byte i = 0; i < _rectTextureSource.Length; i++)
                        spriteBatch.Draw(LoaderTextureFont.Atlas, _rectTextureLocation[i], _rectTextureSource[i], Color.FromNonPremultiplied(128, 128, 128, 128));
                }
            }

            /// <summary>
            /// Press/release state machine on the left mouse button. A press inside sets
            /// _isPressed, shifts the key down 2 and returns true, and while the button is held it
            /// keeps returning true. On release it always undoes the shift. Only if the cursor is
            /// still inside does it call the callback and SendClickEvent, using Name when the text
            /// is empty, so the space key reports "space". Releasing outside cancels the click and
            /// returns false.
            /// </summary>
            public override bool ClickInControl()
            {
                if (!Enabled || !Visibled)
                    return false;

                bool clicked = false;

                if (InputManager.Instance.MouseState.LeftButton == Microsoft.Xna.Framework.Input.ButtonState.Pressed)
                {
                    if (_isPressed)
                        return true;
                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        _isPressed = true;
                        Offset(0, 2);
                        clicked = true;
                    }
                }
                else if (_isPressed)
                {
                    _isPressed = false;
                    Offset(0, -2);

                    if (Rect.Contains(InputManager.Instance.GetMousePosition()))
                    {
                        OnClick(_text);
                        SendClickEvent(string.IsNullOrEmpty(_text) ? Name : _text);
                        clicked = true;
                    }
                }

                return clicked;
            }
        }

        /// <summary>
        /// Key cell size. Each row is centred in the fixed 1280 width, so a row of n keys starts at
        /// x = (1280 - 102 * n) / 2.
        /// </summary>
        private const int _btnWidth = 102;
        private const int _btnHeight = 84;

        /// <summary>
        /// Each letter and symbol dictionary is keyed by the names in its layout table, plus caps
        /// and del. The extra top-row key is stored as addC whatever it displays.
        /// </summary>
        private Dictionary<string, KeyboardButton> _lettersEng;
        private Dictionary<string, KeyboardButton> _lettersRuUkr;
        private Dictionary<string, KeyboardButton> _symbols;

        /// <summary>
        /// Bottom row, keyed by the character a key sends or by the names numbers and language. It
        /// is drawn and hit-tested in every mode.
        /// </summary>
        private Dictionary<string, KeyboardButton> _generalButtons;

        private KeyboardCapsLock _capsLock;
        private KeyboardLanguage _language;

        /// <summary>
        /// True shows the letter set for the current language, false shows the symbol set.
        /// </summary>
        private bool _inputLetters;

        /// <summary>
        /// Created by ComposeLangButton inside the language key. The TextColor and Language setters
        /// write to it, so it must exist before either runs.
        /// </summary>
        private Label _labelLang;

        /// <summary>
        /// Set-only. Paints every key of all four sets, hidden ones included, so switching layout
        /// keeps the colours. It also overwrites the caps, del, numbers and language keys, so
        /// SecondaryBackColor has to be applied after it, as the constructor does.
        /// </summary>
        public Color BackColor { set
            {
                foreach (var item in _lettersEng.Values)
                    item.BackColor = value;
                foreach (var item in _lettersRuUkr.Values)
                    item.BackColor = value;
                foreach (var item in _symbols.Values)
                    item.BackColor = value;
                foreach (var item in _generalButtons.Values)
                    item.BackColor = value;
            }
        }

        public Color BackColorPressed { set
            {
                foreach (var item in _lettersEng.Values)
                    item.PressedBackColor = value;
                foreach (var item in _lettersRuUkr.Values)
                    item.PressedBackColor = value;
                foreach (var item in _symbols.Values)
                    item.PressedBackColor = value;
                foreach (var item in _generalButtons.Values)
                    item.PressedBackColor = value;
            }
        }

        /// <summary>
        /// Colours the function keys: caps and del in each of the three switchable sets, plus
        /// numbers and language in the bottom row. The dictionary indexer throws
        /// KeyNotFoundException if any of those names is missing.
        /// </summary>
        public Color SecondaryBackColor
        {
            set
            {
                _lettersEng["caps"].BackColor = value;
                _lettersEng["del"].BackColor = value;
                _lettersRuUkr["caps"].BackColor = value;
                _lettersRuUkr["del"].BackColor = value;
                _symbols["caps"].BackColor = value;
                _symbols["del"].BackColor = value;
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
                _symbols["caps"].PressedBackColor = value;
                _symbols["del"].PressedBackColor = value;
                _generalButtons["numbers"].PressedBackColor = value;
                _generalButtons["language"].PressedBackColor = value;
            }
        }

        /// <summary>
        /// Like BackColor, this covers all sets. It also sets the language label, which is not a
        /// KeyboardButton and would otherwise keep its initial colour.
        /// </summary>
        public Color TextColor
        {
            set
            {
                foreach (var item in _lettersEng.Values)
                    item.TextColor = value;
                foreach (var item in _lettersRuUkr.Values)
                    item.TextColor = value;
                foreach (var item in _symbols.Values)
                    item.TextColor = value;
                foreach (var item in _generalButtons.Values)
                    item.TextColor = value;

                _labelLang.Color = value;
            }
        }

        public Color TextColorPressed
        {
            set
            {
                foreach (var item in _lettersEng.Values)
                    item.PressedTextColor = value;
                foreach (var item in _lettersRuUkr.Values)
                    item.PressedTextColor = value;
                foreach (var item in _symbols.Values)
                    item.PressedTextColor = value;
                foreach (var item in _generalButtons.Values)
                    item.PressedTextColor = value;
            }
        }

        /// <summary>
        /// Must follow TextColor, for the same reason SecondaryBackColor follows BackColor.
        /// </summary>
        public Color SecondaryTextColor
        {
            set
            {
                _lettersEng["caps"].TextColor = value;
                _lettersEng["del"].TextColor = value;
                _lettersRuUkr["caps"].TextColor = value;
                _lettersRuUkr["del"].TextColor = value;
                _symbols["caps"].TextColor = value;
                _symbols["del"].TextColor = value;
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
                _symbols["caps"].PressedTextColor = value;
                _symbols["del"].PressedTextColor = value;
                _generalButtons["numbers"].PressedTextColor = value;
                _generalButtons["language"].PressedTextColor = value;
            }
        }

        /// <summary>
        /// Ukrainian reuses the Russian letter set, relabelling the keys stored as ъ, ы and э to ї,
        /// і and є. Their dictionary keys do not change, so EnableKeys still matches them by the
        /// Russian names. Case follows _capsLock: any state other than None gives capitals. The
        /// bottom-row ґ key is relabelled only in letter mode, because in symbol mode it shows ;
        /// and ButtonClick restores it when returning to letters.
        /// </summary>
        public override KeyboardLanguage Language {
            get { return _language; }
            set
            {
                if (value == KeyboardLanguage.Ukr)
                {
                    _lettersRuUkr["ъ"].Text = (_capsLock == KeyboardCapsLock.None) ? "ї" : "Ї";
                    _lettersRuUkr["ы"].Text = (_capsLock == KeyboardCapsLock.None) ? "і" : "І";
                    _lettersRuUkr["э"].Text = (_capsLock == KeyboardCapsLock.None) ? "є" : "Є";
                    if (_inputLetters)
                        _generalButtons["ґ"].Text = (_capsLock == KeyboardCapsLock.None) ? "ґ" : "Ґ";

                    _labelLang.SetText("УКР");
                }
                else if (value == KeyboardLanguage.Ru)
                {
                    _lettersRuUkr["ъ"].Text = (_capsLock == KeyboardCapsLock.None) ? "ъ" : "Ъ";
                    _lettersRuUkr["ы"].Text = (_capsLock == KeyboardCapsLock.None) ? "ы" : "Ы";
                    _lettersRuUkr["э"].Text = (_capsLock == KeyboardCapsLock.None) ? "э" : "Э";
                    if (_inputLetters)
                        _generalButtons["ґ"].Text = ";";

                    _labelLang.SetText("РУС");
                }
                else
                {
                    // The Russian set is not drawn in English, and both other branches rewrite its
                    // three shared keys, so it is left as it is here.
                    if (_inputLetters)
                        _generalButtons["ґ"].Text = ";";

                    _labelLang.SetText(" EN");
                }

                // Assigned last; the branches above read _capsLock and _inputLetters, not the
                // previous language.
                _language = value;
            }
        }

        /// <summary>
        /// The mode key shows the mode it switches to: 123 while letters are shown, abc while
        /// symbols are.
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
        /// Assigning applies the case at once. Always and Once both upper-case the letter sets and
        /// the bottom row, but only Always shows the marker on the caps keys. A Once set here is
        /// still cleared by the next forwarded key in ButtonClick, as if it had been reached by
        /// pressing caps.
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

        /// <summary>
        /// Redeclares the base event. Handlers receive ("Keyboard", key text) for every key except
        /// caps, numbers and language.
        /// </summary>
        public override event Action<string, string> OnClick;

        /// <summary>
        /// Lays out a 1280 x 408 panel at positionY. The letter sets start at positionY with four
        /// rows, and the symbol set starts one row lower with three, so every last row sits at
        /// positionY + 252 and the caps and del keys line up. The bottom row follows at positionY +
        /// 336. Order matters: AddImage puts the arrow at Controls[0] of each caps key before the
        /// marker goes to Controls[1], and ComposeLangButton creates _labelLang before TextColor is
        /// set.
        /// </summary>
        public KeyboardFull(int positionY, string additionalChar = "")
        {
            Rect = new Rectangle(0, positionY, 1280, 408);
            _language = KeyboardLanguage.Eng;
            _capsLock = KeyboardCapsLock.None;
            _inputLetters = true;

            _lettersEng = new Dictionary<string, KeyboardButton>();
            _lettersRuUkr = new Dictionary<string, KeyboardButton>();
            _symbols = new Dictionary<string, KeyboardButton>();
            _generalButtons = new Dictionary<string, KeyboardButton>();

            // addC is a placeholder. AddButtons gives that key the additionalChar text, so with
            // the default the key shows no label.
            string[][] letterEng = new string[][] {
                new string[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "addC" },
                new string[] { "q", "w", "e", "r", "t", "y", "u", "i", "o", "p" },
                new string[] { "a", "s", "d", "f", "g", "h", "j", "k", "l" },
                new string[] { "z", "x", "c", "v", "b", "n", "m"}
            };
            AddButtons(_lettersEng, letterEng, positionY, additionalChar);

            string[][] letterRuUkr = new string[][] {
                new string[] { "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "addC" },
                new string[] { "й", "ц", "у", "к", "е", "н", "г", "ш", "щ", "з", "х", "ъ" },
                new string[] { "ф", "ы", "в", "а", "п", "р", "о", "л", "д", "ж", "э" },
                new string[] { "я", "ч", "с", "м", "и", "т", "ь", "б", "ю"}
            };
            AddButtons(_lettersRuUkr, letterRuUkr, positionY, additionalChar);

            string[][] symbols = new string[][] {
                new string[] { "`", "1", "2", "3", "4", "5", "6", "7", "8", "9", "0", "=" },
                new string[] { "!", "?", "#", "№", "$", "%", "&", "*", "(", ")", "[", "]" },
                new string[] { "/", "+", "|", ":", "_", "<", ">", "{", "}" }
            };
            // Shifted one row down, so the three symbol rows end on the same row as the four
            // letter rows.
            AddButtons(_symbols, symbols, positionY + _btnHeight, additionalChar);

            // Four rows of 84 below positionY.
            int y3 = positionY + 336;
            // The bottom row runs without gaps from x 86 to 1195: 154 for numbers, two 102 keys,
            // 291 for space, three 102 keys and 154 for language. Each callback passes a fixed
            // name, so the key sends its own character whatever case its label is in.
            _generalButtons.Add("numbers", new KeyboardButton(86, y3, 154, _btnHeight, (string text) => ButtonClick("numbers")) { Text = "123" });
            _generalButtons.Add("@", new KeyboardButton(240, y3, _btnWidth, _btnHeight, (string text) => ButtonClick("@")) { Text = "@" });
            _generalButtons.Add("-", new KeyboardButton(342, y3, _btnWidth, _btnHeight, (string text) => ButtonClick("-")) { Text = "-" });
            // The space key has no text, only a Name, so its callback passes " " explicitly, while
            // its own click event reports the Name.
            _generalButtons.Add(" ", new KeyboardButton(444, y3, 291, _btnHeight, (string text) => ButtonClick(" ")) { Name = "space" });
            _generalButtons.Add(",", new KeyboardButton(735, y3, _btnWidth, _btnHeight, (string text) => ButtonClick(",")) { Text = "," });
            _generalButtons.Add(".", new KeyboardButton(837, y3, _btnWidth, _btnHeight, (string text) => ButtonClick(".")) { Text = "." });
            // Unlike its neighbours, this key forwards its current text, so it sends whatever it
            // shows: ґ or Ґ in Ukrainian letter mode, ; otherwise.
            _generalButtons.Add("ґ", new KeyboardButton(939, y3, _btnWidth, _btnHeight, (string text) => ButtonClick(text)) { Text = "ґ"});
            _generalButtons.Add("language", new KeyboardButton(1041, y3, 154, _btnHeight, (string text) => ButtonClick("language")) { Name = "lang" });
           
            AddImage(_lettersEng["caps"], "Arrow", "caps");
            AddImage(_lettersEng["del"], "BackspaceSmall", "backspace");

            AddImage(_lettersRuUkr["caps"], "Arrow", "caps");
            AddImage(_lettersRuUkr["del"], "BackspaceSmall", "backspace");

            AddImage(_symbols["caps"], "Arrow", "caps");
            AddImage(_symbols["del"], "BackspaceSmall", "backspace");

            ComposeLangButton(_generalButtons["language"], "IconGlobe", "lang");

            // The caps marker is built once, hidden and at half its atlas size, from the English
            // caps key, whose 154 width all three caps keys share. SetCapsLockMarkerVisibled later
            // finds it at index 1 of each caps key's Controls.
            KeyboardButton capsbtn = _lettersEng["caps"];
            Rectangle flagRect = LoaderTextureFont.GetRectangle("RadioButtonFlag");
            Image flag = new Image(capsbtn.Rect.Width - flagRect.Width - 25, flagRect.Height / 2 + 25, flagRect.Width / 2, flagRect.Height / 2, LoaderTextureFont.Atlas, flagRect) { Visibled = false };

            flag.Color = Theme.Instance.IconColor;

            capsbtn.Controls.Add(flag.Clone());
            _lettersRuUkr["caps"].Controls.Add(flag.Clone());
            _symbols["caps"].Controls.Add(flag);

            // Pressed and normal backgrounds use the same theme colour, so press feedback comes
            // from the 2-pixel shift and the pressed text colour. The secondary setters run after
            // the general ones because the general ones also cover the function keys.
            BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
            BackColorPressed = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadDigit);
            SecondaryBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);
            SecondaryBackColorPressed = Theme.Instance.GetUsualButtonBg(ButtonPurpose.NumpadFunctional);

            TextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadDigit);
            TextColorPressed = Theme.Instance.GetPressedButtonText(ButtonPurpose.NumpadDigit);
            SecondaryTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadFunctional);
            SecondaryTextColorPressed = Theme.Instance.GetPressedButtonText(ButtonPurpose.NumpadFunctional);
        }

        /// <summary>
        /// Relabels the addC key in both letter sets; the symbol set has none. Its dictionary key
        /// stays addC, which is four characters long, so EnableKeys never touches it.
        /// </summary>
        public string AdditionalSymbol
        {
            set
            {
                _lettersEng["addC"].Text = value;
                _lettersRuUkr["addC"].Text = value;
            }
        }

        /// <summary>
        /// Affects only entries whose dictionary key is one character, so caps, del, numbers,
        /// language and addC keep their state. With null or an empty array, every such key is
        /// enabled. Otherwise a key is enabled only if its dictionary key is in symbols. Matching
        /// uses that key, not the label: ї is keyed ъ and capitals are keyed in lower case, so
        /// passing "A" enables nothing. EnableKeys(new[] { "1" }) enables the 1 key in the letter
        /// and symbol sets and disables every other single-character key, space included.
        /// </summary>
        public override void EnableKeys(string[] symbols = null)
        {
            if (symbols == null || symbols.Length == 0)
            {
                foreach (var key in _generalButtons.Keys)
                {
                    if (key.Length == 1)
                        _generalButtons[key].Enabled = true;
                }

                foreach (var key in _symbols.Keys)
                {
                    if (key.Length == 1)
                        _symbols[key].Enabled = true;
                }

                foreach (var key in _lettersEng.Keys)
                {
                    if (key.Length == 1)
                        _lettersEng[key].Enabled = true;
                }

                foreach (var key in _lettersRuUkr.Keys)
                {
                    if (key.Length == 1)
                        _lettersRuUkr[key].Enabled = true;
                }
            }
            else
            {
                foreach (var key in _generalButtons.Keys)
                {
                    if (key.Length == 1)
                        _generalButtons[key].Enabled = symbols.Contains(key);
                }

                foreach (var key in _symbols.Keys)
                {
                    if (key.Length == 1)
                        _symbols[key].Enabled = symbols.Contains(key);
                }

                foreach (var key in _lettersEng.Keys)
                {
                    if (key.Length == 1)
                        _lettersEng[key].Enabled = symbols.Contains(key);
                }

                foreach (var key in _lettersRuUkr.Keys)
                {
                    if (key.Length == 1)
                        _lettersRuUkr[key].Enabled = symbols.Contains(key);
                }
            }
        }

        /// <summary>
        /// Adds a grid row by row, each row centred, then a caps key left of the last row and a del
        /// key right of it, both 154 wide. These use the x and y left over from the last row. For
        /// the English last row of 7 keys, x = (1280 - 714) / 2 = 283, so caps sits at 129 and del
        /// at 997. Dictionary.Add throws on a repeated name, so a table may not repeat a key or
        /// contain caps or del.
        /// </summary>
        private void AddButtons(Dictionary<string, KeyboardButton> keyDictionary, string[][] keyNames, int positionY, string addC)
        {
            int x = 0;
            int y = 0;

            for (byte i = 0; i < keyNames.Length; i++)
            {
                x = (1280 - _btnWidth * keyNames[i].Length) / 2;
                y = positionY + i * _btnHeight;

                for (byte j = 0; j < keyNames[i].Length; j++)
                {
                    KeyboardButton button = new KeyboardButton(x + j * _btnWidth, y, _btnWidth, _btnHeight, (string text) => ButtonClick(text));
                    if (keyNames[i][j] == "addC")
                        button.Text = addC;
                    else
                        button.Text = keyNames[i][j];
                    keyDictionary.Add(keyNames[i][j], button);
                }
            }

            keyDictionary.Add("caps", new KeyboardButton(x - 154, y, 154, _btnHeight, (string text) => ButtonClick("caps")));
            keyDictionary.Add("del", new KeyboardButton(x + keyNames.Last().Length * _btnWidth, y, 154, _btnHeight, (string text) => ButtonClick("del")));
        }

        /// <summary>
        /// Centres the glyph using only the key's size and adds it as the key's first child. It
        /// also sets Name, which the key's click event reports because these keys have no text:
        /// caps and backspace.
        /// </summary>
        private void AddImage(KeyboardButton button, string imageName, string name)
        {
            Rectangle glyphRect = LoaderTextureFont.GetRectangle(imageName);

            Image cursor = new Image((button.Rect.Width - glyphRect.Width) / 2, (button.Rect.Height - glyphRect.Height) / 2, LoaderTextureFont.Atlas, glyphRect);

            cursor.Color = Theme.Instance.IconColor;

            button.Name = name;
            button.Controls.Add(cursor);
        }

        /// <summary>
        /// Builds the language key face: a globe icon 29 pixels in, two 1-pixel brush lines at the
        /// centre with alpha 60 and 30 as a divider, and the language label in the right half. The
        /// label is vertically centred on the height of "A" in OpenSans18. Also assigns _labelLang,
        /// which the Language and TextColor setters write to.
        /// </summary>
        private void ComposeLangButton(KeyboardButton button, string imageName, string name)
        {
            Rectangle flagRect = LoaderTextureFont.GetRectangle(imageName);
            Image flagIcon = new Image(29, (button.Rect.Height - flagRect.Height) / 2, LoaderTextureFont.Atlas, flagRect);
            flagIcon.Color = Theme.Instance.IconColor;
            button.Name = name;
            button.Controls.Add(flagIcon);

            Image line1 = new Image(button.Rect.Width / 2 - 1, 13, 1, button.Rect.Height - 26, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);
            Image line2 = new Image(button.Rect.Width / 2, 13, 1, button.Rect.Height - 26, LoaderTextureFont.Atlas, LoaderTextureFont.Brush);

            line1.Color = Color.FromNonPremultiplied(255, 255, 255, 60);
            line2.Color = Color.FromNonPremultiplied(255, 255, 255, 30);

            button.Controls.Add(line1);
            button.Controls.Add(line2);

            _labelLang = new Label(button.Rect.Width / 2 + 10, (int)(button.Rect.Height - Fonts.OpenSans18.MeasureString("A").Y) / 2, Theme.Instance.GetUsualButtonText(ButtonPurpose.NumpadDigit), Fonts.OpenSans18);
            _labelLang.SetText(" EN");
            button.Controls.Add(_labelLang);
        }

        /// <summary>
        /// Sets the mode directly and disables the mode key so the user cannot switch.
        /// UnlockInputType only re-enables the key and leaves the mode as it is.
        /// </summary>
        public void LockInputType(KeyboardInputType inputType)
        {
            _inputLetters = inputType == KeyboardInputType.Letters;

            _generalButtons["numbers"].Enabled = false;
        }

        public void UnlockInputType()
        {
            _generalButtons["numbers"].Enabled = true;
        }

        /// <summary>
        /// Central handler for every key callback. caps, numbers and language change keyboard state
        /// and are not forwarded; any other name, del included, goes to OnClick.
        /// </summary>
        private void ButtonClick(string button)
        {
            switch (button)
            {
                case "caps": 
                    // Caps cycles None, Once, Always, None. Only the first step upper-cases,
                    // because Once and Always already show capitals, and only Always shows the
                    // marker.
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
                // Returning to letters restores the ґ key: for Ukrainian with the case from
                // _capsLock, for other languages as ;. Switching to symbols always shows ;.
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
                // Cycles Eng, Ru, Ukr through the Language setter, so the relabelling and label
                // text are applied.
                case "language":
                    if (_language == KeyboardLanguage.Eng)
                        Language = KeyboardLanguage.Ru;
                    else if (_language == KeyboardLanguage.Ru)
                        Language = KeyboardLanguage.Ukr;
                    else if(_language == KeyboardLanguage.Ukr)
                        Language = KeyboardLanguage.Eng;
                    break;
                // Forwards the key to OnClick, then ends a one-shot caps: after one capital in
                // Once mode the keys drop back to lower case. The marker needs no change because
                // Once never shows it.
                default:
                    OnClick?.Invoke("Keyboard", button);
                    if (_capsLock == KeyboardCapsLock.Once)
                    {
                        ToLower();
                        _capsLock = KeyboardCapsLock.None;
                    }
                    break;
            }
        }

        /// <summary>
        /// The marker is the second child of each caps key, after the arrow added by AddImage. The
        /// empty catch swallows any failure, so if one lookup throws, that key and the ones after
        /// it keep their previous visibility.
        /// </summary>
        private void SetCapsLockMarkerVisibled(bool visibled)
        {
            try
            {
                _lettersEng["caps"].Controls[1].Visibled = visibled;
                _lettersRuUkr["caps"].Controls[1].Visibled = visibled;
                _symbols["caps"].Controls[1].Visibled = visibled;
            }
            catch { }
        }

        /// <summary>
        /// Changes only the letter sets and the bottom row; the symbol set keeps its labels. Every
        /// assignment goes through the Text setter, so each label is re-centred for its new width.
        /// </summary>
        private void ToLower()
        {
            foreach (var item in _lettersEng.Values)
                item.Text = item.Text.ToLower();

            foreach (var item in _lettersRuUkr.Values)
                item.Text = item.Text.ToLower();

            foreach (var item in _generalButtons.Values)
                item.Text = item.Text.ToLower();
        }

        /// <summary>
        /// Also upper-cases the mode key, so in symbol mode with capitals on it reads ABC instead
        /// of abc.
        /// </summary>
        private void ToUpper()
        {
            foreach (var item in _lettersEng.Values)
                item.Text = item.Text.ToUpper();

            foreach (var item in _lettersRuUkr.Values)
                item.Text = item.Text.ToUpper();

            foreach (var item in _generalButtons.Values)
                item.Text = item.Text.ToUpper();
        }

        /// <summary>
        /// Moves every key of all four sets, hidden ones included, so a later layout switch shows
        /// keys in the right place. The language label moves as a child of its key.
        /// </summary>
        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            foreach (var btn in _lettersEng.Values)
                btn.Offset(x, y);
            foreach (var btn in _lettersRuUkr.Values)
                btn.Offset(x, y);
            foreach (var btn in _symbols.Values)
                btn.Offset(x, y);
            foreach (var btn in _generalButtons.Values)
                btn.Offset(x, y);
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
        /// Draws the active set first, English or Russian/Ukrainian letters in letter mode and
        /// symbols otherwise, then the bottom row on top.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (_inputLetters)
            {
                if (_language == KeyboardLanguage.Eng)
                {
                    foreach (var item in _lettersEng.Values)
                        item.Draw(spriteBatch);
                }
                else
                {
                    foreach (var item in _lettersRuUkr.Values)
                        item.Draw(spriteBatch);
                }
            }
            else
            {
                foreach (var item in _symbols.Values)
                    item.Draw(spriteBatch);
            }

            foreach (var item in _generalButtons.Values)
                item.Draw(spriteBatch);
        }

        /// <summary>
        /// Runs only on a frame where the left button changed state, so keys see just the press and
        /// release edges. It checks the same active set that Draw shows, then the bottom row, and
        /// stops at the first key that reports a click, so keys of hidden sets at the same spots
        /// are never hit.
        /// </summary>
        public override bool ClickInControl()
        {
            if (InputManager.Instance.MouseState.LeftButtonStateWasChanged)
            {
                if (_inputLetters)
                {
                    if (_language == KeyboardLanguage.Eng)
                    {
                        foreach (var item in _lettersEng.Values)
                            if (item.ClickInControl())
                                return true;
                    }
                    else
                    {
                        foreach (var item in _lettersRuUkr.Values)
                            if (item.ClickInControl())
                                return true;
                    }
                }
                else
                {
                    foreach (var item in _symbols.Values)
                        if (item.ClickInControl())
                            return true;
                }
                foreach (var item in _generalButtons.Values)
                    if (item.ClickInControl())
                        return true;
            }
            return false;
        }
    }
}
