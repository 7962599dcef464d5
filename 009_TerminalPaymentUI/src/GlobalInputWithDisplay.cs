using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Entities;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Terminal.Providers.Network;

namespace Terminal.Payment.UI
{
    internal static class GlobalInputWithDisplay
    {
        #region Fields
        private static Action _invoke;
        public static event Action<string> OnTextChanged;
        public static event Action OnClosed;
        internal static List<Control> AdditionalControls
        {
            get => FullKeyboard.AdditionalControls;
            set => FullKeyboard.AdditionalControls = value;
        }
        private static byte _state;///0 hide 1 keyboard 2 numpad
        #endregion
        public static bool IsShown => _state != 0;

        #region show
        internal static void ActivateFullKeyboard(Action<object> action, string text, string mask, string fieldName, InputType inputType, TypingStyles style, InputLang lang, AdditionalDictionaryWhole dictionaryData = null, ushort maxLength = 255)
        {
            Commons.UpdateTime();
            // A second activation is ignored while an overlay is already shown. It is also ignored
            // when Commons.CurentTime is below 3, so a value under 3 makes both Activate methods
            // do nothing.
            if (_state > 0 || Commons.CurentTime < 3) return;
            Commons.UpdateTime();
            _state = 1;
            FullKeyboard.Activate(action, text, mask, fieldName, inputType, style, lang, dictionaryData, maxLength);
        }
        internal static void ActivateNumpad(Action<object> action, InputField inputField, string existingText, string mask)
        {
            Commons.UpdateTime();
            if (_state > 0 || Commons.CurentTime < 3) return;
            Commons.UpdateTime();
            _state = 2;
            GlobalNumpad.Activate(action, inputField, existingText, mask);
        }
        #endregion
        #region Methods
        internal static bool Update()
        {
            if (_state == 0) return false;
            if (_state == 1) FullKeyboard.Update();
            else if (_state == 2) GlobalNumpad.Update();
            return true;
        }
        public static void Draw()
        {
            if (_state == 0) return;
            if (InterfaceSettings.CurentPage == InterfacePage.BankCard_Mastercard || InterfaceSettings.CurentPage == InterfacePage.Paybox_QiwiWallet) ControlUtils.DrawDisabledBG();
            if (_state == 1) FullKeyboard.Draw();
            else if (_state == 2) GlobalNumpad.Draw();
        }
        internal static void Close()
        {
            if (_state == 1) FullKeyboard.Close(null);
            else if (_state == 2) GlobalNumpad.Close(null);
        }
        public static void Reset()
        {
            if (_state == 1)
            {
                FullKeyboard.Reset();
                _state = 0;
            }
            else if (_state == 2)
            {
                GlobalNumpad.Reset();
                _state = 0;
            }
        }
        #endregion
        #region FullKeyboard
        private static class FullKeyboard
        {

            #region Fields
            private const int _maxInputFieldLength = 160;
            private static Rectangle _keyboardPanelDest = new Rectangle(0, 1024, GraphicInstance.Window.Width, 522);
            private static readonly Rectangle _keyboardPanelTopSource = LoaderTextureFont.GetRectangle("BackgroundTopLayer");
            private static readonly Rectangle _coverPanel = new Rectangle(0, 970, GraphicInstance.Window.Width, 54);
            private static readonly KeyboardBig _keyboard;
            private static readonly FoundDictionaryItemsPanel _panelWithList;
            private static readonly DisplayWithTitle _display;
            private static readonly ButtonZoomable _buttonClose;
            private static readonly ButtonZoomable _buttonApply;
            private static readonly Image _footer;
            internal static List<Control> AdditionalControls { get; set; }
            private static Action<string> _action;
            private static readonly string _regex = @"\w+([-+.']\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*";
            private static string _mask;
            private static int _step;
            private static KeyboardCapsLock _style;
            private static AdditionalDictionaryWhole _dictionaryData;
            private static readonly ToolTip _toolTip;
            private static Thread _threadFindInDictionary;
            #endregion
            #region Constructors
            static FullKeyboard()
            {
                _footer = new Image(0, 970, GraphicInstance.Window.Width, 54, LoaderTextureFont.Atlas, new Rectangle(558, 485, 640, 27))
                {
                    Color = Theme.Instance.BgColorTopLayer
                };
                _keyboardPanelTopSource.X += 200;
                _keyboardPanelTopSource.Width -= 500;
                _keyboardPanelTopSource.Y += 256;
                _keyboardPanelTopSource.Height -= 356;
                _keyboard = new KeyboardBig(1124);
                _keyboard.OnClick += HandleOnClick;
                _display = new DisplayWithTitle(34, 1050, 751, 60)
                {
                    Font = Fonts.OpenSans20,
                    TextAlign = Align.Left,
                    UseCursor = true,
                    UseResetButton = true,
                    TitleFont = Fonts.OpenSans16,
                };
                _display.OnClickReset += DisplayResetClick;
                _display.TextOnChanged += OnDisplayTextChanged;
                _panelWithList = new FoundDictionaryItemsPanel();
                _panelWithList.OnItemSelected += ListBox_OnCnahgeSelectedItem;
                _buttonClose = new ButtonZoomable(806, 1050, 210, 60, ButtonZoomableRadius.All30)
                {
                    Unit = "GlobalKeyboard",
                    Name = "Close",
                    Font = Fonts.OpenSansBold19
                };
                _buttonClose.SetText("~СКАСУВАТИ");
                _buttonClose.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Cancel);
                _buttonClose.PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Cancel);
                _buttonClose.OnClickAsync += Close;
                _buttonApply = new ButtonZoomable(1036, 1050, 210, 60, ButtonZoomableRadius.All30)
                {
                    Unit = "GlobalKeyboard",
                    Name = "Apply",
                    Font = Fonts.OpenSansBold19
                };
                _buttonApply.SetText("~ЗАСТОСУВАТИ");
                _buttonApply.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Apply);
                _buttonApply.PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Apply);
                _buttonApply.OnClickAsync += Submit;
                _toolTip = new ToolTip();
                AdditionalControls = new List<Control>(10);
            }
            #endregion

            #region Activate
            internal static void Activate(Action<object> action, string text, string mask, string fieldName, InputType inputType, TypingStyles style, InputLang lang, AdditionalDictionaryWhole dictionaryData = null, ushort maxLength = 255)
            {
                _action = action;
                if (maxLength == 0) maxLength = 255;
                _display.MaxLength = maxLength;
                _style = (KeyboardCapsLock)style;
                _mask = mask;
                // Dictionary suggestions are used only for fields without a mask. With a mask, the
                // reference list is dropped and the typed text is what gets submitted.
                _dictionaryData = (string.IsNullOrEmpty(_mask)) ? dictionaryData : null;
                _display.SetTitle(fieldName);
                _display.Text = string.Empty;
                _display.UseCursor = _display.EnableMoving = string.IsNullOrEmpty(_mask);
                Control.FocusedTextEditor = _display;

                #region Set text
                if (_dictionaryData != null)
                {
                    if (!string.IsNullOrEmpty(text))
                        _display.Text = text.Replace("\n", string.Empty);
                    // When a reference list is in use, Apply stays disabled until an item is
                    // picked from the list. Submit passes back _display.Tag, which
                    // ListBox_OnCnahgeSelectedItem sets to the picked key, not the visible text.
                    _buttonApply.Enabled = false;
                }
                else
                {
                    if (text == null) text = string.Empty;
                    // A '*' in the text marks an empty mask slot, so text that still holds one is
                    // not complete and Apply stays off.
                    _buttonApply.Enabled = !string.IsNullOrEmpty(text) && !text.Contains("*");
                    if (string.IsNullOrEmpty(text) && !string.IsNullOrEmpty(mask))
                    {
                        _display.Text = mask;
                        _buttonApply.Enabled = false;
                    }
                    else _display.Text = text.Replace("\n", string.Empty);
                        
                }
                #endregion
                #region Set ButtonApply Enabled
                // Whatever text was set above, a masked display with an unfilled slot must not
                // allow Apply.
                if (!string.IsNullOrEmpty(_mask) && _display.Text.Contains('*')) _buttonApply.Enabled = false;
                #endregion
                #region Open
                _step = -24;
                // When frames are slow, the slide runs to the end right away instead of one step
                // per Draw, so a low frame rate does not drag the animation out. At higher rates
                // Draw calls Move each frame until _step is 0.
                if (GraphicInstance.FPS < 20)
                {
                    while (_step != 0)
                    {
                        Move();
                    }
                }
                // The state is set here as well as in ActivateFullKeyboard, so the overlay also
                // counts as shown when this is called directly.
                GlobalInputWithDisplay._state = 1;
                #endregion
                #region Set keyboard Type
                switch (inputType)
                {
                    case InputType.NumberPositive:
                        _keyboard.LockInputType(KeyboardInputType.Number);
                        break;
                    case InputType.Email:
                        _keyboard.UnlockInputType();
                        _keyboard.InputType = KeyboardInputType.General;
                        break;
                    default:
                        _keyboard.UnlockInputType();
                        break;
                }
                _keyboard.CapsLock = (KeyboardCapsLock)style;
                _keyboard.Language = (KeyboardLanguage)lang;
                #endregion
            }

            /// <summary>
            /// Вставка перебраного в словнику значення у поле вводу
            /// </summary>
            private static void ListBox_OnCnahgeSelectedItem(string item)
            {
                // First throws if no record has this key, and Values[0] assumes each record has at
                // least one localization. The exception reaches whatever raised OnItemSelected.
                string selectedElem = _dictionaryData.Fields.First(x => x.Key == item).Values[0].Value;
                _display.Tag = item;
                int maxLength = _maxInputFieldLength;
                // The focused editor's Name is read as an index into the current provider's input
                // fields. When it parses, that field's MaxLength replaces the 160 default, but
                // only if it is set and not below MinLength.
                if (int.TryParse(((Control.FocusedTextEditor as DisplayWithTitle)?.Name), out int index))
                {
                    var field = PaymentProvider.Item.InputFields.ElementAt(index);
                    if (field.MaxLength != 0 && field.MaxLength >= field.MinLength) maxLength = field.MaxLength;
                }
                _display.Text = selectedElem.Length <= maxLength ? selectedElem : selectedElem.Substring(0, maxLength);
                _buttonApply.Enabled = true;
                string threadName = Thread.CurrentThread.Name;
                // The list is hidden after a 200 ms delay on a worker task, so the selection can
                // still be shown before the panel goes away. Errors are only logged.
                Task.Run(() => {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_6");
                        Thread.Sleep(200);
                        _panelWithList.Visibled = false;
                    }
                    catch (ThreadAbortException ex)
                    {
                        Logs.AppError.Warning(ex.ToShortString());
                    }
                    catch (Exception ex)
                    {
                        Logs.AppError.Warning(ex.ToString());
                    }
                });
            }

            /// <summary>
            /// ввод в поле одного символа
            /// </summary>
            private static void HandleOnClick(string arg1, string symbol)
            {
                // Any key press sets Commons.CurentTime to 60.
                Commons.CurentTime = 60;
                try
                {
                    switch (symbol)
                    {
                        case "del":
                            RemoveOneSymbol();
                            break;
                        case "reset":
                            ClearDisplay();
                            break;
                        default:
                            AddSymbol(symbol);
                            break;
                    }
                    OnTextChanged?.Invoke(_display.Text);
                }
                catch (Exception ex)
                {
                    Logs.AppError.Warning(ex.ToString());
                }
            }

            private static void OnDisplayTextChanged(Control control)
            {
                // Suggestions start only after more than two characters. With a reference list,
                // any text change turns Apply off until an item is picked; otherwise Apply just
                // follows whether any text is present.
                if (_dictionaryData != null) _buttonApply.Enabled = false;
                if (_dictionaryData != null && _display.Text.Length > 2) UpdateListBox();
                else
                {
                    _buttonApply.Enabled = _dictionaryData == null && !string.IsNullOrEmpty(_display.Text);
                    _panelWithList.Visibled = false;
                }
            }

            /// <summary>
            /// Ввод одного символа
            /// </summary>
            private static void AddSymbol(string symbol)
            {
                // Without a mask, the symbol goes in at the cursor. With a mask, it fills the
                // first '*' slot, and input is ignored once no slot is left.
                if (string.IsNullOrEmpty(_mask)) _display.InsertText(symbol);
                else
                {
                    if (_display.Text.Contains('*'))
                    {
                        int index = _display.Text.IndexOf('*');
                        _display.Text = _display.Text.Remove(index, 1).Insert(index, symbol);
                    }
                }
                if (_dictionaryData == null)
                {
                    // Apply is on when the text still equals the mask or no slot is left, so
                    // submitting an untouched mask is allowed. Submit then reports it as an empty
                    // string.
                    _buttonApply.Enabled = _buttonApply.Enabled = (_display.Text == _mask) || !_display.Text.Contains('*');
                }
            }

            /// <summary>
            /// Удаление одного символа
            /// </summary>
            private static void RemoveOneSymbol()
            {
                if (string.IsNullOrEmpty(_mask))
                {
                    _display.Backspace();
                    // Once the text is erased, one-shot upper case is turned back on so the next
                    // first letter comes out capitalised again.
                    if (string.IsNullOrEmpty(_display.Text) && _style == KeyboardCapsLock.UpperCShort) _keyboard.CapsLock = KeyboardCapsLock.UpperCShort;
                }
                else
                {
                    if (_display.Text != _mask)
                    {
                        // The loop runs from the last mask position down and resets the first
                        // character that differs from the mask back to '*', so delete clears the
                        // most recently filled slot while literal mask characters stay. It stops
                        // at the first change and only runs when the text differs from the mask.
                        for (byte i = (byte)(_mask.Length - 1); i >= 0; i--)
                        {
                            if (_display.Text[i] == _mask[i]) continue;
                            _display.Text = _display.Text.Remove(i, 1).Insert(i, "*");
                            break;
                        }
                    }
                    _buttonApply.Enabled = _display.Text == _mask || !_display.Text.Contains('*');
                }
            }

            /// <summary>
            /// удаление всего введенного
            /// </summary>
            private static void ClearDisplay()
            {
                _display.Text = string.IsNullOrEmpty(_mask) ? string.Empty : _mask;
                _buttonApply.Enabled = _display.Text == _mask || !_display.Text.Contains('*');
            }

            /// <summary>
            /// Обновление списка значений из словника в момент ввода
            /// </summary>
            private static void UpdateListBox()
            {
                // The length is checked after trimming, so leading or trailing spaces do not start
                // a search.
                if (_display.Text.Trim().Length < 2)
                {
                    _panelWithList.Visibled = false;
                }
                else
                {
                    // Only one search runs at a time. An older search that is still running is
                    // aborted before a new thread starts, and the ThreadAbortException this raises
                    // is caught and logged in FindElementsInDictionary.
                    // (Thread.Abort only works on .NET Framework; on .NET the older search ends on its own.)
#if NETFRAMEWORK
                    if (_threadFindInDictionary != null && _threadFindInDictionary.IsAlive) _threadFindInDictionary.Abort();
#endif
                    _threadFindInDictionary = new Thread(FindElementsInDictionary)
                    {
                        IsBackground = true,
                        Name = Thread.CurrentThread.Name + "/t_188"
                    };
                    _threadFindInDictionary.Start();
                }
            }
            /// <summary>
            /// Поиск совпадения со словнике - должно запускаться в отдельном потоке
            /// </summary>
            private static void FindElementsInDictionary()
            {
                try
                {
                    // The filter is a case-insensitive substring match on any localization, not
                    // only a prefix match.
                    DictionaryRecord[] tags = _dictionaryData.Fields.ToList().FindAll(NameStartWith).ToArray();
                    if (tags.Length == 0)
                    {
                        _panelWithList.Visibled = false;
                        return;
                    }
                    Sort(tags);
                    _panelWithList.SetList(tags);
                }
                catch(ThreadAbortException ex)
                {
                    Logs.AppError.Warning(ex.ToShortString());
                }
                catch (Exception ex)
                {
                    NetworkCommons.SendBug(ex, true);
                }
            }
            private static bool NameStartWith(DictionaryRecord item)
            {
                foreach (Localization localization in item.Values)
                {
                    if (localization.Value != null && localization.Value.ToLower().Contains(_display.Text.Trim().ToLower()))
                        return true;
                }
                return false;
            }
            /// <summary>
            /// This is a bubble sort that repeats passes until nothing swaps. Records are ordered
            /// by the smallest match position given by MinIndexOf, and ties are broken by ordinal
            /// comparison of the strings it returns through ref.
            /// </summary>
            private static void Sort(DictionaryRecord[] tags)
            {
                string val = _display.Text;
                string previousMatch = null;
                string match = null;
                while (true)
                {
                    bool swapped = false;
                    for (int i = 1; i < tags.Length; i++)
                    {
                        int previousPosition = tags[i - 1].MinIndexOf(val, out previousMatch);
                        int position = tags[i].MinIndexOf(val, out match);
                        if (previousPosition > position || (previousPosition == position && string.CompareOrdinal(match, previousMatch) < 0))
                        {
                            DictionaryRecord temp = tags[i - 1];
                            tags[i - 1] = tags[i];
                            tags[i] = temp;
                            swapped = true;
                        }
                    }
                    if (!swapped) break;
                }
            }
            #endregion
            #region Finish

            /// <summary>
            /// снять фокус с ввода, передать текст согласно маске, закрыть клавиатуру
            /// </summary>
            private static void Submit(Control control)
            {
                // On the e-mail page, text that fails the pattern only shows a 10-second tooltip,
                // and the keyboard stays open. The tooltip is not shown again while it is still
                // visible.
                if (InterfaceSettings.CurentPage == InterfacePage.EMail && !Regex.IsMatch(_display.Text, _regex))
                {
                    if (!_toolTip.Visibled) _toolTip.Show(_display.Rect, "~НЕ КОРЕКТНИЙ E-MAIL!!!", 10000);
                }
                else
                {
                    if (_dictionaryData != null) _action?.Invoke(_display.Tag as string);
                    else _action?.Invoke((_display.Text == _mask) ? string.Empty : _display.Text);
                    Close(null);
                }
            }

            private static void DisplayResetClick(Control control)
            {
                // Reset turns the '?' placeholders in the mask into '*' slots, so after this the
                // text no longer equals _mask with '?' in it.
                _display.Text = !string.IsNullOrEmpty(_mask) ? _mask.Replace('?', '*') : "";
            }
            #endregion
            #region GlobalMethods
            internal static void Update()
            {
                _toolTip.ClickInControl();
                _display.ClickInControl();
                _keyboard.ClickInControl();
                _buttonClose.ClickInControl();
                _buttonApply.ClickInControl();
                _panelWithList.ClickInControl();
                if (AdditionalControls != null)
                {
                    for (byte i = 0; i < AdditionalControls.Count; i++)
                        AdditionalControls[i].ClickInControl();
                }
            }

            internal static void Draw()
            {
                GraphicInstance.SpriteBatch.FillRectangle(_keyboardPanelDest, Theme.Instance.BgColorBottomLayer);
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, _keyboardPanelDest, _keyboardPanelTopSource, Theme.Instance.BgColorTopLayer);
                _buttonClose.Draw(GraphicInstance.SpriteBatch);
                _buttonApply.Draw(GraphicInstance.SpriteBatch);
                _panelWithList.Draw(GraphicInstance.SpriteBatch);
                _display.Draw(GraphicInstance.SpriteBatch);
                _toolTip.Draw(GraphicInstance.SpriteBatch);
                _keyboard.Draw(GraphicInstance.SpriteBatch);
                // The bottom strip is drawn again over the sliding panel, and then the footer on
                // top of it, so the footer stays fixed while the keyboard moves behind it.
                GraphicInstance.SpriteBatch.FillRectangle(_coverPanel, Theme.Instance.BgColorBottomLayer);
                _footer.Draw(GraphicInstance.SpriteBatch);
                if(AdditionalControls != null)
                {
                    for (byte i = 0; i < AdditionalControls.Count; i++)
                        AdditionalControls[i].Draw();
                }
                if (_step != 0) Move();
            }
            private static void Move()
            {
                _keyboardPanelDest.Offset(0, _step);
                _keyboard.Offset(0, _step);
                _buttonApply.Offset(0, _step);
                _buttonClose.Offset(0, _step);
                _display.Offset(0, _step);
                // The panel starts at Y 1024 and moves 24 pixels per call. It stops opening once
                // its top reaches 455 or above, and stops closing once it reaches 1025 or below.
                // Only the closing stop runs the pending _invoke, so Dispose runs after the panel
                // has left the screen, not before.
                if (_keyboardPanelDest.Y <= 455) _step = 0;
                // Opening from 1024 in steps of -24 reaches 448 after 24 moves, which passes the
                // 455 check. Closing from 448 in steps of +24 reaches 1024 after 24 moves and 1048
                // after one more, so the panel goes one step past its start before the 1025 check
                // stops it.
                if (_keyboardPanelDest.Y >= 1025)
                {
                    _step = 0;
                    GlobalInputWithDisplay._invoke?.Invoke();
                } 
            }
            internal static void Close(Control control)
            {
                if (GlobalInputWithDisplay._state == 0) return;

                if (_toolTip.Visibled) _toolTip.Close();
                _step = 24;
                // Dispose is deferred until the slide-out completes, so _state stays non-zero
                // while the panel is still moving and the overlay keeps drawing.
                _invoke = Dispose;
                if (OnClosed != null)
                {
                    OnClosed();
                    // OnClosed fires at most once per opening. The handler list is cleared, so
                    // callers must subscribe again for each activation.
                    OnClosed = null;
                }
                if (GraphicInstance.FPS < 20)
                {
                    while (_step != 0)
                    {
                        Move();
                    }
                }
                _panelWithList.Visibled = false;
                _display.ClearText();
            }
            internal static void Reset()
            {
                if (GlobalInputWithDisplay._state == 0) return;
                _step = 24;
                _invoke = Dispose;
                // Reset always finishes the slide right away, whatever the frame rate, so the
                // state is 0 when it returns.
                while (_step != 0)
                {
                    Move();
                }
            }
            private static void Dispose()
            {
                GlobalInputWithDisplay._state = 0;
                OnTextChanged = null;
                GlobalInputWithDisplay._invoke = null;
                _action = null;
            }
            #endregion
        }
        #endregion
        #region GlobalNumpad
        internal static class GlobalNumpad
        {
            #region Fields
            private static Panel _numpad;
            private static ButtonZoomable _butClose;
            private static ButtonZoomable _butApply;
            private static int _step;
            #endregion

            #region Start
            internal static void Activate(Action<object> action, InputField inputField, string existingText, string mask)
            {
                #region Controls
                // The numpad's controls are built again on every activation. The old panel and its
                // handlers are replaced, not reused.
                _butClose = new ButtonZoomable(30, 640, 210, 60, ButtonZoomableRadius.All30) { Unit = "GlobalKeyboard", Name = "Close", Font = Fonts.OpenSansBold19 };
                _butClose.SetText("~СКАСУВАТИ");
                _butClose.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Cancel);
                _butClose.PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Cancel);
                _butClose.OnClickAsync += Close;

                _butApply = new ButtonZoomable(283, 640, 210, 60, ButtonZoomableRadius.All30) { Unit = "GlobalNumpad", Name = "Cancel", Font = Fonts.OpenSansBold19 };
                _butApply.SetText("~ЗАСТОСУВАТИ");
                _butApply.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Apply);
                _butApply.PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Apply);
                var keyboard = new NumPad(20, 140, false, inputField.AdditionalChars);
                var disp = new Display(20, 20, 485, 100)
                {
                    Font = Fonts.OpenSansBold39,
                    UseCursor = string.IsNullOrEmpty(inputField.Mask),
                    EnableMoving = string.IsNullOrEmpty(inputField.Mask)
                };
                Control.FocusedTextEditor = disp;
                // The cast to byte keeps only the low 8 bits of MaxLength. For example, 300
                // becomes 44.
                if (inputField.MaxLength > 0) disp.MaxLength = (byte)inputField.MaxLength;
                if (existingText == null) existingText = string.Empty;
                _butApply.Enabled = !string.IsNullOrEmpty(existingText) && !existingText.Contains("*");
                if (string.IsNullOrEmpty(existingText) && !string.IsNullOrEmpty(mask))
                {
                    disp.Text = mask;
                    _butApply.Enabled = false;
                }
                else disp.Text = existingText.Replace("\n", string.Empty);
                _butApply.OnClickAsync += obj =>
                {
                    // The raw display text is passed back, including an untouched mask, unlike
                    // FullKeyboard.Submit, which turns an untouched mask into an empty string.
                    action?.Invoke(disp.Text);
                    Close(_butApply);
                };
                keyboard.OnClick += (_, arg2) =>
                {
                    NumpadClick(inputField, arg2, disp);
                };
                var panel = new Panel((GraphicInstance.Window.Width - 525) / 2, 1030, 525, 720, PanelType.Full, ButtonZoomableRadius.All15)
                {
                    Color = Color.FromNonPremultiplied(0, 0, 0, 100),
                    WithShadow = true
                };
                panel.Controls.Add(disp);
                panel.Controls.Add(keyboard);
                panel.Controls.Add(_butClose);
                panel.Controls.Add(_butApply);
                _numpad = panel;
                #endregion
                #region Open
                _step = -24;
                GlobalInputWithDisplay._state = 2;
                if (GraphicInstance.FPS < 20)
                {
                    while (_step != 0)
                    {
                        Move();
                    }
                }
                #endregion
            }
            private static void NumpadClick(InputField inputField, string symbol, Display display)
            {
                if (Control.FocusedTextEditor == null || string.IsNullOrEmpty(symbol)) return;
                // Fields typed as Text ignore every numpad key.
                if (inputField.KeyboardType == InputType.Text) return;
                switch (symbol)
                {
                    case "reset":
                        display.Text = string.IsNullOrEmpty(inputField.Mask) ? "" : inputField.Mask.Replace('?', '*');
                        _butApply.Enabled = string.IsNullOrEmpty(inputField.Mask) ? !string.IsNullOrEmpty(display.Text) : !display.Text.Contains('*');
                        return;
                    case "del":
                        if (!string.IsNullOrEmpty(inputField.Mask))
                        {
                            // When every editable slot is already empty, there is nothing to
                            // delete.
                            if (display.Text == inputField.Mask.Replace('?', '*')) return;/// если первый символ нулевой то прекращаем операцию
                            int i = inputField.Mask.Length - 1;
                            while (i >= 0)
                            {
                                if (display.Text[i] == '*')
                                {
                                    i--;
                                    continue;
                                }
                                // Only positions that are '*' or '?' in the mask can be cleared.
                                // Filled characters at literal mask positions are skipped going
                                // left.
                                if (inputField.Mask[i] == '*' || inputField.Mask[i] == '?')
                                {
                                    display.Text = display.Text.Remove(i, 1).Insert(i, "*");
                                    break;
                                }
                                i--;
                            }
                        }
                        else Control.FocusedTextEditor.Backspace();
                        _butApply.Enabled = string.IsNullOrEmpty(inputField.Mask) ? !string.IsNullOrEmpty(display.Text) : !display.Text.Contains('*');
                        return;
                    default:
                        if (!string.IsNullOrEmpty(inputField.Mask))
                        {
                            // The cast to sbyte assumes the mask is shorter than 128 characters.
                            // Keeping -1 as the no-slot result is needed for the check below.
                            sbyte index = (sbyte)display.Text.IndexOf('*');
                            if (index == -1) return;
                            display.Text = display.Text.Remove(index, 1).Insert(index, symbol);
                            _butApply.Enabled = !display.Text.Contains('*');
                        }
                        else
                        {
                            display.InsertText(symbol);
                            _butApply.Enabled = !string.IsNullOrEmpty(display.Text);
                        }
                        break;
                }
                OnTextChanged?.Invoke(display.Text);
            }
            #endregion
            #region GlobalMethods
            internal static void Update()
            {
                _numpad.ClickInControl();
            }
            internal static void Draw()
            {
                _numpad.Draw(GraphicInstance.SpriteBatch);
                if (_step != 0) Move();
            }
            internal static void Close(Control control)
            {
                if (_state == 0) return;
                _step = 24;
                _invoke = Dispose;
                if (OnClosed != null)
                {
                    OnClosed();
                    OnClosed = null;
                }
                if (GraphicInstance.FPS < 20)
                {
                    while (_step != 0)
                    {
                        Move();
                    }
                }
            }
            internal static void Reset()
            {
                if (IsShown == false) return;
                _step = 24;
                _invoke = Dispose;
                while (_step != 0)
                {
                    Move();
                }
            }
            private static void Dispose()
            {
                GlobalInputWithDisplay._state = 0;
                OnTextChanged = null;
                GlobalInputWithDisplay._invoke = null;
            }
            private static void Move()
            {
                _numpad.Offset(0, _step);
                // The panel starts at Y 1030. Opening stops at Y 200 or above, after about 35
                // steps of 24. Closing stops at 1025 or below and then runs the deferred Dispose.
                if (_numpad.Rect.Y <= 200) _step = 0;
                if (_numpad.Rect.Y >= 1025)
                {
                    _step = 0;
                    GlobalInputWithDisplay._invoke?.Invoke();
                }
            }
            #endregion
        }
        #endregion
    }
}
