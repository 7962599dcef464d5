/*
 * Builds and runs the payment screen where a customer enters the details a payment item asks for,
 * one panel per input field. Initialize lays the fields out in rows of two or three, seeds each
 * display from saved idents or from the field's mask, and focuses the first text field. A
 * display's Tag holds its field's index, which links it to that field and to the same slot in
 * Commons.Details. Keyboard clicks edit the focused display, and the forward button checks every
 * field and writes the values into AdditionalIdents before sending them on. Initialize must run
 * before Update and Draw, and Remove must run when leaving so the focus handler is not added
 * twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Entities;
using Terminal.Logic.Payments;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Single-instance screen whose layout is rebuilt on each Initialize from PaymentProvider.Item,
    /// with the shared keyboards and buttons made once in the constructor.
    /// </summary>
    class EnterDetailsUnited : Screen
    {
        private Label _title;
        private Label _tariffInfo;
        private Label _tariffPrice;
        /// <summary>
        /// One panel and one display per input field, filled in field order, so a display's
        /// position in _displays matches its Tag.
        /// </summary>
        private List<Panel> _panels;
        private List<Display> _displays;
        private ButtonZoomable _backButton;
        private ButtonZoomable _forwardButton;
        private KeyboardBig _keyboard;
        private KeyboardFull _keyboardFull;
        /// <summary>
        /// The keyboard or keypad shown now; Update and Draw skip it while it is null.
        /// </summary>
        private Control _inputPanel;
        private ToolTip _toolTip;
        /// <summary>
        /// Set in Initialize for parking items and read by Draw to show the tariff labels.
        /// </summary>
        private bool _isParking;

        /// <summary>
        /// Set once by the static constructor; callers reach the screen through this property.
        /// </summary>
        public static EnterDetailsUnited Instance { get; }

        static EnterDetailsUnited()
        {
            // A failure while building the screen is logged as fatal and rethrown, so it surfaces
            // wherever the type is first used.
            try
            {
                Instance = new EnterDetailsUnited();
            }
            catch (Exception error)
            {
                Logs.AppError.Fatal(error.ToString());
                throw;
            }
        }

        public EnterDetailsUnited() : base(InterfacePage.Payment)
        {
            // Top of the tariff labels: the title bar's Y plus half the space left over after one
            // line of OpenSans26, which centers the text vertically in the bar.
            var tsy = PanelsHelper.Title.Rect.Y + (PanelsHelper.Title.Rect.Height - (int)Fonts.OpenSans26.MeasureString("A").Y) / 2;

            this._tariffPrice = new Label(0, tsy, Theme.Instance.GetLabelColor(LabelPurpose.Footer), Fonts.OpenSansBold26);
            this._tariffPrice.SetText("~{0} грн./год", ApplicationConfig.Instance.Point.Price);
            // Moves the price label so its right edge sits 20 pixels from the window's right edge,
            // measured on the text just set.
            this._tariffPrice.Offset(GraphicInstance.Window.Width - (int)this._tariffPrice.Font.MeasureString(this._tariffPrice.GetTextValue()).X - 20, 0);

            // The "Тариф:" caption ends 10 pixels before the price label's left edge, because its
            // width is measured in the same font it is drawn with.
            this._tariffInfo = new Label(this._tariffPrice.Rect.X - (int)Fonts.OpenSans26.MeasureString("Тариф:").X - 10, tsy, Theme.Instance.GetLabelColor(LabelPurpose.Footer), Fonts.OpenSans26);
            this._tariffInfo.SetText("~Тариф:");


            //кнопка назад
            this._backButton = new ButtonZoomable(30, 860, 320, 91);
            this._backButton.Font = Fonts.OpenSansBold20;
            this._backButton.SetText("~НАЗАД");
            this._backButton.SetSecondaryText("~До списку операторів");
            var image = new Image(20, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow"))
            {
                Angle = -90f,
                Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.ButtonLeft2)
            };
            this._backButton.SetImage(image, ButtonZoomable.ImageAlign.Left);
            // Back navigation chooses its target page in ToHome, based on the basket state.
            this._backButton.OnClickAsync += ToHome;

            //кнопка вперед
            this._forwardButton = new ButtonZoomable(931, 860, 320, 91);
            this._forwardButton.Font = Fonts.OpenSansBold20;
            image = new Image(20, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow"))
            {
                Angle = 90f,
                Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.ButtonLeft2)
            };
            this._forwardButton.SetImage(image, ButtonZoomable.ImageAlign.Right);
            this._forwardButton.OnClickAsync += ButtonForwardClick;

            // One tooltip is reused for every validation message that ButtonForwardClick shows.
            this._toolTip = new ToolTip();

            this._panels = new List<Panel>();
            this._displays = new List<Display>(5);

            this._keyboard = new KeyboardBig(430);
            // Both shared keyboards send their clicks to KeyboardClick, which edits whichever
            // display has focus.
            this._keyboard.OnClick += this.KeyboardClick;

            this._keyboardFull = new KeyboardFull(410, "");
            this._keyboardFull.OnClick += this.KeyboardClick;
        }

        /// <summary>
        /// Rebuilds the screen for the current item and returns false when the page was switched
        /// away instead.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            byte detailsFields = (byte)PaymentProvider.Item.InputFields.Count();

            // An item with exactly one input field is sent to the MobileOperators page and this
            // screen is not shown.
            if (detailsFields == 1)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.MobileOperators);
                return false;
            }

            // The back button's subtitle matches the second branch of ToHome: an open, empty
            // basket with a cheque goes back to the basket.
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0 && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
                _backButton.SetSecondaryText("~До кошика платежів");
            else
                _backButton.SetSecondaryText("~До списку операторів");

            SharedElements.UpdateLabelProviderDescription();

            // Focus is cleared so the loop below can give it to the first text field it builds.
            Control.FocusedTextEditor = null;
            // GetTitle also returns the font for the title, and that font is used to center the
            // title vertically in the title bar.
            string title = SharedElements.GetTitle(PaymentProvider.Item, out var font);
            var startY = PanelsHelper.Title.Rect.Y + (PanelsHelper.Title.Rect.Height - (int)font.MeasureString(ControlUtils.GetTextForKeyAndDefaultLang(title)).Y) / 2;
            this._title = new Label(30, startY, Theme.Instance.GetLabelColor(LabelPurpose.Title), font);
            this._title.SetText(title);

            if (PaymentProvider.Item.Types.Contains((short)ItemType.Parking) || PaymentProvider.Item.Types.Contains((short)ItemType.ParkingMdl))
            {
                this._isParking = true;
                // The price is read again from the configuration each time a parking item opens.
                this._tariffPrice.SetText("~{0} грн./год", ApplicationConfig.Instance.Point.Price);
            }
            else
                this._isParking = false;

            this._panels.Clear();
            int panelWidth = 0;

            int i = 0;
            this._displays.Clear();
            // Initialize adds this handler each time it runs, and Remove takes it away; the two
            // calls must stay paired or focus changes would run the handler more than once.
            Control.OnFocusedTextEditor += this.OnFocusedTextEditor;

            byte index = 0;
            byte inRow = 0;
            // Lays out the fields in rows: i is the row, inRow is the position within the row, and
            // panelWidth is the width of the current row.
            while (index < PaymentProvider.Item.InputFields.Count())
            {
                var inputField = PaymentProvider.Item.InputFields.ElementAt(index);

                // A row is full once its panels reach a width of 1120; for a window 1280 wide,
                // two-per-row panels of 600 break after two and three-per-row panels of 393 break
                // after three (3 × 393 = 1179).
                if (inRow * panelWidth >= 1120)
                {
                    inRow = 0;
                    i++;
                }

                if (inRow == 0)
                {
                    // The width of a new row depends on how many fields remain. Remainders 0 and 2
                    // give two per row, 3 gives three per row, and 1 keeps the previous width. For
                    // 7 fields: 7%4=3 gives a row of three, 4%4=0 a row of two, 2%4=2 a row of
                    // two.
                    switch ((detailsFields - index) % 4)
                    {
                        case 0:
                        case 2:
                            panelWidth = (GraphicInstance.Window.Width - 2 * 30 - 20) / 2;
                            break;
                        case 3:
                            panelWidth = (GraphicInstance.Window.Width - 2 * 30 - 2 * 20) / 3;
                            break;
                    }
                }

                // Per-item, per-field language key for the caption; CreateKeyboard rebuilds the
                // same key from the payment's ItemId.
                var langTitle = "~~InputFieldsName_" + PaymentProvider.Item.Id + "_" + inputField.Order;
                Commons.TryAddToLang(langTitle, inputField.FieldNames);

                // Panels start 30 pixels from the left with 20 pixel gaps; rows start at Y 220 and
                // are 200 apart, with panels 156 high.
                var panel = new Panel(30 + (panelWidth + 20) * inRow, 220 + 200 * i, panelWidth, 156, PanelType.Panel313R15);
                panel.Color = Theme.Instance.BgColorBottomLayer;

                var label = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Footer), Fonts.OpenSans16);

                Display display;

                switch (inputField.KeyboardType)
                {
                    // Counter field: a value display between two buttons. The 352 is the width of
                    // the group: 100 + 20 + 112 + 20 + 100.
                    case InputType.NumberSelector:
                        {
                            var btnPlus = new ButtonZoomable(((panelWidth - 352) / 2), 60, 100, 76, ButtonZoomableRadius.R15);
                            var rplus = LoaderTextureFont.GetRectangle("IconMinus");
                            var xplus = (btnPlus.Rect.Width - rplus.Width) / 2;
                            var yplus = (btnPlus.Rect.Height - rplus.Height) / 2;
                            var iplus = new Image(xplus, yplus, LoaderTextureFont.Atlas, rplus) { Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.ButtonLeft2) };
                            btnPlus.Controls.Add(iplus);


                            // The Tag stores the field index, so focus and keyboard handling can
                            // find the field's InputField.
                            display = new Display(btnPlus.Rect.X + 120, 60, 112, 76, 255, LoaderTextureFont.RoundedRect313Radius15)
                            {
                                TextAlign = Align.Center,
                                Font = Fonts.OpenSansBold26,
                                Tag = index
                            };

                            // This button, btnPlus, lowers the value by one and stops at 1; the
                            // text is parsed as a UInt16.
                            btnPlus.OnClickAsync += new Action<Control>((x) =>
                            {
                                var v = Convert.ToUInt16(display.Text);
                                if (v > 1)
                                    display.Text = (v - 1).ToString();
                            });

                            var btnMinus = new ButtonZoomable(display.Rect.Right + 20, 60, 100, 76, ButtonZoomableRadius.R15);
                            var rminus = LoaderTextureFont.GetRectangle("IconPlus");
                            var xminus = (btnMinus.Rect.Width - rminus.Width) / 2;
                            var yminus = (btnMinus.Rect.Height - rminus.Height) / 2;
                            var iminus = new Image(xminus, yminus, LoaderTextureFont.Atlas, rminus) { Color = Theme.Instance.GetUsualButtonText(ButtonPurpose.ButtonLeft2) };
                            btnMinus.Controls.Add(iminus);

                            // btnMinus raises the value by one with no upper check here.
                            btnMinus.OnClickAsync += new Action<Control>((x) =>
                            {
                                var v = Convert.ToUInt16(display.Text);
                                display.Text = (v + 1).ToString();
                            });

                            // On a return to the screen, the saved ident at the same index becomes
                            // the value, and nothing is added to Commons.Details.
                            if (PaymentProvider.CurrentPayment.AdditionalIdents != null && PaymentProvider.CurrentPayment.AdditionalIdents.Count > 0)
                            {
                                display.Text = PaymentProvider.CurrentPayment.AdditionalIdents[index];
                            }
                            else
                            {
                                var pattern = inputField.Pattern;
                                if (!string.IsNullOrEmpty(pattern))
                                {
                                    // Starts the counter at the first number from 0 to 254 whose
                                    // text matches the field's pattern; if none match, the display
                                    // keeps the text it already has.
                                    for (byte valuePattern = 0; valuePattern < 255; valuePattern ++)
                                        if (Regex.IsMatch(valuePattern.ToString(), pattern))
                                        {
                                            display.Text = valuePattern.ToString();
                                            break;
                                        }
                                }
                                else
                                {
                                    // With no pattern, the counter starts at 1.
                                    pattern = "^[1-9]$";
                                    display.Text = "1";
                                }

                                // Only on a first visit does each field add its starting text to
                                // Commons.Details, which keeps Details in field order.
                                Commons.Details.Add(display.Text);
                            }

                            panel.Controls.AddRange(new Control[] { label, display, btnPlus, btnMinus });
                        }
                        break;

                    default:
                        {
                            // Text field: the display fills the panel less 20 pixels on each side.
                            display = new Display(20, 60, panelWidth - 40, 76, 255, LoaderTextureFont.RoundedRect313Radius15)
                            {
                                TextAlign = Align.Center,
                                Font = Fonts.OpenSansBold26
                            };

                            switch (inputField.FieldType)
                            {
                                case DetailType.PhoneNumber:
                                    display.Font = Fonts.OpenSansBold30;
                                    break;
                                case DetailType.Number:
                                    display.Font = Fonts.OpenSansBold24;
                                    break;
                                default:
                                    display.Font = Fonts.OpenSansBold26;
                                    break;
                            }

                            display.Tag = index;
                            // Fields with a mask edit fixed slots, so the cursor and cursor moving
                            // are on only for unmasked fields.
                            display.UseCursor = display.EnableMoving = string.IsNullOrEmpty(inputField.Mask);

                            if (PaymentProvider.CurrentPayment.AdditionalIdents != null && PaymentProvider.CurrentPayment.AdditionalIdents.Count > 0)
                            {
                                // A masked field is refilled by merging the saved ident back into
                                // its mask.
                                if (!string.IsNullOrEmpty(inputField.Mask))
                                    display.Text = this.FillIdent(index);
                                else
                                    display.Text = PaymentProvider.CurrentPayment.AdditionalIdents[index];
                            }
                            else
                            {
                                // A masked field starts out showing its mask; '*' slots are filled
                                // as the user types.
                                if (!string.IsNullOrEmpty(inputField.Mask))
                                    display.Text = inputField.Mask;

                                Commons.Details.Add(display.Text);
                            }

                            // A gray frame 3 pixels larger than the display on every side marks
                            // the focused field. OnFocusedTextEditor finds it as the Panel among
                            // the display's siblings.
                            var tindicator = new Panel(display.Rect.X - 3, display.Rect.Y - 3, display.Rect.Width + 6, display.Rect.Height + 6, PanelType.Panel313R15)
                            {
                                Color = Color.FromNonPremultiplied(150, 150, 150, 150)
                            };

                            panel.Controls.AddRange(new Control[] { label, tindicator, display });

                            // The first text field built gets focus and its keyboard, and later
                            // fields start with their frame hidden.
                            if (Control.FocusedTextEditor == null)
                            {
                                Control.FocusedTextEditor = display;
                                this.CreateKeyboard(inputField, display);
                            }
                            else
                                tindicator.Visibled = false;
                        }
                        break;
                }

                // MaxLength is set only when it is positive, and is cast to byte.
                if (inputField.MaxLength > 0)
                    display.MaxLength = (byte)inputField.MaxLength;

                this._displays.Add(display);

                // Each time the caption text is set, the formatter centers it over the panel, with
                // its middle 30 pixels below the panel's top.
                label.SetSpecialFormatter((arg) => 
                {
                    var text = ControlHelper.TextCentering(arg, Fonts.OpenSans16, out var size);
                    label.SetPosition(panel.Rect.X + (panelWidth - (int)size.X) / 2, panel.Rect.Y + 30 - (int)(size.Y / 2));
                    return text;
                });
                label.SetText(langTitle);

                this._panels.Add(panel);

                inRow ++;
                index ++;
            }

            // Items with no "pay" button get the default forward texts; otherwise the item's own
            // localized button text is used and the subtitle is empty.
            if (PaymentProvider.Item.Buttons == null || PaymentProvider.Item.Buttons.FirstOrDefault(x => x.Type == "pay") == null)
            {
                this._forwardButton.SetText("~ДО СПЛАТИ");
                this._forwardButton.SetSecondaryText("~Перейти до внесення грошей");
            }
            else
            {
                this._forwardButton.SetText("~~ItemButtons_" + PaymentProvider.Item.Id + "_pay");
                this._forwardButton.SetSecondaryText("");
            }

            return true;
        }

        /// <summary>
        /// Runs on every focus change: moves the focus frame from the old display to the new one
        /// and shows the keyboard for the new display's field.
        /// </summary>
        private void OnFocusedTextEditor(ITextEditor actived, ITextEditor disactived)
        {
            // Focus on editors that are not Displays, or on Displays with no Tag, is ignored.
            if (actived == null || !(actived is Display))
                return;

            var display = actived as Display;

            var stag = display.Tag;
            if (stag == null)
                return;

            if (disactived != null && disactived is Display)
            {
                var olddisplay = disactived as Display;
                if (olddisplay.Parent != null)
                {
                    // SingleOrDefault expects at most one Panel among the siblings; a second Panel
                    // child would make it throw.
                    var oldpanel = olddisplay.Parent.Controls.SingleOrDefault(x => x is Panel) as Panel;
                    if (oldpanel != null)
                        oldpanel.Visibled = false;
                }
            }

            if (display.Parent != null)
            {
                var panel = display.Parent.Controls.SingleOrDefault(x => x is Panel) as Panel;
                if (panel != null)
                    panel.Visibled = true;
            }

            // The Tag was boxed as a byte in Initialize, so it must be unboxed as a byte.
            byte i = (byte)stag;
            var inputField = PaymentProvider.Item.InputFields.ElementAt(i);
            this.CreateKeyboard(inputField, display);
        }

        /// <summary>
        /// Rebuilds a masked field's text from a saved ident. Each mask '*' takes the next ident
        /// character. An ident character that differs from a literal mask character is kept for the
        /// next mask position. For example, mask "(***)**-**" and ident "1234567" give
        /// "(123)45-67", and an ident that already holds the literals, such as "(123)45-67", gives
        /// the same result.
        /// </summary>
        private string FillIdent(byte i)
        {
            var mask = PaymentProvider.Item.InputFields.ElementAt(i).Mask;
            var ident = PaymentProvider.CurrentPayment.AdditionalIdents[i];

            for (byte j = 0, c = 0; j < ident.Length; j++)
            {
                if (mask[c] == '*')
                {
                    mask = mask.Remove(c, 1).Insert(c, ident[j].ToString());
                }
                else if (ident[j] != mask[c])
                {
                    j--;
                }

                c++;
            }

            return mask;
        }

        /// <summary>
        /// Hides the input panel shown before, refreshes the field's caption, and shows the input
        /// method for the field's KeyboardType.
        /// </summary>
        private void CreateKeyboard(InputField inputField, Display display)
        {
            if (this._inputPanel != null)
                this._inputPanel.Visibled = false;

            // The caption key is removed and added again for every language, falling back to the
            // default language's name when the field has no name in a language.
            var langTitle = "~~InputFieldsName_" + PaymentProvider.CurrentPayment.ItemId + "_" + inputField.Order;
            ControlUtils.RemoveRecordByKey(langTitle);

            foreach (var lang in ControlUtils.GetAllLanguages())
            {
                ControlUtils.AddRecordToLang(lang, langTitle, inputField.FieldNames.FirstOrDefault(x => x.Language == lang) == null ? inputField.FieldName(ControlUtils.DefaultLang) : inputField.FieldName(lang));
            }

            switch (inputField.KeyboardType)
            {
                // A new keypad is made each time, centered horizontally at Y 400, with the field's
                // extra characters.
                case InputType.Number:
                    {
                        var keyb = new NumPad((GraphicInstance.Window.Width - 485) / 2, 400, false, inputField.AdditionalChars);
                        // With more than three fields, a larger display placed 255 pixels above
                        // the keypad mirrors the focused field. After each click the text is
                        // copied to it from the focused display.
                        if (PaymentProvider.Item.InputFields.Count() > 3)
                        {
                            var disp = new Display(0, -255, 485, 100, 255, null)
                            {
                                Font = Fonts.OpenSansBold39,
                            };
                            disp.UseCursor = disp.EnableMoving = string.IsNullOrEmpty(inputField.Mask);

                            disp.Text = display.Text;

                            if (inputField.MaxLength > 0)
                                disp.MaxLength = (byte)inputField.MaxLength;

                            keyb.Controls.Add(disp);
                            keyb.OnClick += (arg1, arg2) =>
                            {
                                this.KeyboardClick(arg1, arg2);
                                var s = Control.FocusedTextEditor as Display;
                                disp.Text = s.Text;
                            };
                        }
                        else
                        {
                            keyb.OnClick += this.KeyboardClick;
                        }

                        this._inputPanel = keyb;
                        this._inputPanel.Visibled = true;
                    }

                    break;

                case InputType.Default:
                    {
                        // With fewer than four fields, the shared on-screen keyboard is set to the
                        // field's language and typing style, both cast to keyboard enums.
                        // Otherwise a global full keyboard opens, and its callback writes the
                        // result into the display.
                        if (PaymentProvider.Item.InputFields.Count() < 4)
                        {
                            this._keyboard.Language = (KeyboardLanguage)inputField.InputLang;
                            this._keyboard.CapsLock = (KeyboardCapsLock)inputField.TypingStyle;
                            this._keyboard.InputType = KeyboardInputType.Название_услуги;

                            this._inputPanel = this._keyboard;
                            this._inputPanel.Visibled = true;
                        }
                        else
                        {
                            GlobalInputWithDisplay.ActivateFullKeyboard((obj) => { display.Text = obj.ToString(); }, display.Text,
                                    inputField.Mask, langTitle, inputField.KeyboardType, inputField.TypingStyle, inputField.InputLang);
                        }
                    }

                    break;

                case InputType.Flats:
                    {
                        if (PaymentProvider.Item.InputFields.Count() < 4)
                        {
                            this._keyboardFull.Language = (KeyboardLanguage)inputField.InputLang;
                            this._keyboardFull.CapsLock = (KeyboardCapsLock)inputField.TypingStyle;
                            this._keyboardFull.InputType = KeyboardInputType.Название_услуги;
                            // Only the first extra character is passed to the full keyboard.
                            if (inputField.AdditionalChars != null && inputField.AdditionalChars.Length > 0)
                                this._keyboardFull.AdditionalSymbol = inputField.AdditionalChars[0];

                            this._inputPanel = this._keyboardFull;
                            this._inputPanel.Visibled = true;
                        }
                        else
                        {
                            GlobalInputWithDisplay.ActivateFullKeyboard((obj) => { display.Text = obj.ToString(); }, display.Text,
                                    inputField.Mask, langTitle, inputField.KeyboardType, inputField.TypingStyle, inputField.InputLang);
                        }
                    }

                    break;

                // Any other keyboard type, such as NumberSelector, hides the input panel and shows
                // no keyboard.
                default:
                    if (this._inputPanel != null)
                        this._inputPanel.Visibled = false;

                    break;

            }
        }

        /// <summary>
        /// Removes the focus handler that Initialize added and clears focus, so no editor stays
        /// focused on the next screen.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            Control.OnFocusedTextEditor -= this.OnFocusedTextEditor;
            Control.FocusedTextEditor = null;
        }

        /// <summary>
        /// Applies a keyboard symbol to the focused display. For masked fields it also keeps
        /// Commons.Details at the same index, which holds the real characters while the display
        /// shows '*' in '?' slots.
        /// </summary>
        void KeyboardClick(string unit, string symbol)
        {
            // Empty symbols and clicks with no focused editor are ignored.
            if (Control.FocusedTextEditor == null || string.IsNullOrEmpty(symbol))
                return;

            var display = Control.FocusedTextEditor as Display;

            byte i = (byte)display.Tag;

            var inputField = PaymentProvider.Item.InputFields.ElementAt(i);

            // Counters change only through their own buttons, so keyboard symbols do not reach
            // them.
            if (inputField.KeyboardType == InputType.NumberSelector)
                return;

            switch (symbol)
            {
                case "del":
                    {
                        if (!string.IsNullOrEmpty(inputField.Mask))
                        {
                            // When the display equals the mask with '?' shown as '*', there is
                            // nothing left to delete.
                            if (display.Text == inputField.Mask.Replace('?', '*'))
                                return;

                            // While a personal-payment session is open, delete on a field with
                            // hidden '?' slots clears the whole field instead of one character.
                            if (PersonalPaymentLogic.IsOpenedSession && inputField.Mask.Contains('?'))
                            {
                                display.Text = inputField.Mask.Replace('?', '*');
                                Commons.Details[i] = display.Text;
                                return;
                            }

                            // Scans back from the end, skips slots that are still '*' in Details,
                            // and clears the last filled '*' or '?' slot. For example, with mask
                            // "***-**", Details "123-4*" becomes "123-**", and literal characters
                            // are never cleared.
                            for (int j = inputField.Mask.Length - 1; j >= 0; j--)
                            {
                                if (Commons.Details[i][j] == '*')
                                    continue;

                                if (inputField.Mask[j] == '*' || inputField.Mask[j] == '?')
                                {
                                    Commons.Details[i] = Commons.Details[i].Remove(j, 1).Insert(j, "*");
                                    display.Text = display.Text.Remove(j, 1).Insert(j, "*");
                                    break;
                                }
                            }
                        }
                        else
                            Control.FocusedTextEditor.Backspace();
                    }

                    break;

                case "reset":
                    // Reset puts the field back to empty, or to its mask with hidden slots shown
                    // as '*', and copies that into Details.
                    display.Text = string.IsNullOrEmpty(inputField.Mask) ? "" : inputField.Mask.Replace('?', '*');
                    Commons.Details[i] = display.Text;
                    break;

                default:
                    {
                        if (!string.IsNullOrEmpty(inputField.Mask))
                        {
                            // Masked input fills the first '*' left in Details; when none is left,
                            // the symbol is dropped.
                            var index = (sbyte)Commons.Details[i].IndexOf('*');
                            if (index == -1)
                                return;

                            Commons.Details[i] = Commons.Details[i].Remove(index, 1).Insert(index, symbol);
                            var str = display.Text.Remove(index, 1);
                            // A '?' slot shows '*' on screen, and only Details keeps the character
                            // typed.
                            if (PaymentProvider.Item.InputFields.ElementAt(i).Mask[index] == '?')
                                display.Text = str.Insert(index, "*");
                            else
                                display.Text = str.Insert(index, symbol);
                        }
                        else
                            display.InsertText(symbol);
                    }

                    break;
            }
        }

        /// <summary>
        /// Goes to the residue menu when the open basket has nominals, to the basket question page
        /// when the basket is empty with a cheque, and otherwise to the subscriber data page.
        /// </summary>
        private void ToHome(Control control)
        {
            if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count > 0)
                InterfaceSettings.SetCurentPage(ScreenManager.ResidueMenu);
            else if (PaymentLogicBasket.IsOpenedBasket && PaymentLogicBasket.GetBasket().Nominals.Count == 0 && !string.IsNullOrEmpty(PaymentProvider.CurrentPayment.Cheque))
                InterfaceSettings.SetCurentPage(InterfacePage.QuestionPaymentDetailsBasket);
            else
                InterfaceSettings.SetCurentPage(InterfacePage.SubscriberDataPayment);
        }

        /// <summary>
        /// Checks every field in display order and collects the values into AdditionalIdents, then
        /// stamps the payment and sends it to CheckContract.
        /// </summary>
        private void ButtonForwardClick(Control control)
        {
            // The list is cleared first. If a check fails, the method returns, and the list holds
            // only the values of earlier fields until the next click clears it again.
            PaymentProvider.CurrentPayment.AdditionalIdents.Clear();

            for (byte i = 0; i < this._displays.Count; i++)
            {
                var stag = this._displays[i].Tag;

                byte j = (byte)stag;
                var inputField = PaymentProvider.Item.InputFields.ElementAt(j);
                // A mask with hidden '?' slots shows '*' for typed characters, so its real text is
                // taken from Details.
                var value = !string.IsNullOrEmpty(inputField.Mask) && inputField.Mask.Contains('?') ? Commons.Details[j] : this._displays[i].Text;

                string text;
                if (inputField.IsRequired)
                {
                    // A required masked field that still has a '*' slot stops the whole submit and
                    // shows a tooltip over that display.
                    if (!string.IsNullOrEmpty(inputField.Mask) && value.Contains("*"))
                    {
                        this._toolTip.Show(this._displays[i].Rect, "~Поле є обов'язковим", 6000);
                        return;
                    }

                    if (inputField.MinLength > 0 && inputField.MinLength > value.Length)
                    {
                        this._toolTip.Show(this._displays[i].Rect, "~Не менше {0} символів", 6000, inputField.MinLength);
                        return;
                    }

                    // Masked values lose their parentheses and dashes, so "(050)123-45-67" is
                    // stored as "0501234567".
                    if (!string.IsNullOrEmpty(inputField.Mask))
                        text = value.Replace("(", "").Replace(")", "").Replace("-", "");
                    else
                        text = value;

                    PaymentProvider.CurrentPayment.AdditionalIdents.Add(text);
                }
                else
                {
                    // An optional field that is unfinished, with '*' left in its mask or fewer
                    // than MinLength characters, is stored as an empty string so the list keeps
                    // one entry per field.
                    if (!string.IsNullOrEmpty(inputField.Mask) && this._displays[i].Text.Contains("*") || (inputField.MinLength > 0 && inputField.MinLength > this._displays[i].Text.Length))
                        PaymentProvider.CurrentPayment.AdditionalIdents.Add(string.Empty);
                    else
                    {
                        if (!string.IsNullOrEmpty(inputField.Mask))
                            text = this._displays[i].Text.Replace("(", "").Replace(")", "").Replace("-", "");
                        else
                            text = this._displays[i].Text;

                        PaymentProvider.CurrentPayment.AdditionalIdents.Add(text);
                    }
                }

                // A parking item's counter value is also kept in the payment's Tag.
                if (inputField.KeyboardType == InputType.NumberSelector && PaymentProvider.Item.Types.Contains((short)ItemType.Parking))
                    PaymentProvider.CurrentPayment.Tag = _displays[i].Text;


                // Details is indexed by display position i here, which equals the field index j
                // because displays were added in field order.
                Commons.Details[i] = value;
            }

            PaymentProvider.CurrentPayment.Created = DateTime.Now;

            new CheckContract().SendData();
        }

        /// <summary>
        /// Passes input checks to each field panel, both navigation buttons, and the current
        /// keyboard if there is one.
        /// </summary>
        internal override void Update(GameTime gameTime)
        {
            for (byte i = 0; i < this._panels.Count; i++)
                this._panels[i].ClickInControl();

            this._backButton.ClickInControl();
            this._forwardButton.ClickInControl();
            this._inputPanel?.ClickInControl();
        }

        /// <summary>
        /// Draws back to front: the title bar, the tariff only for parking items, the fields, the
        /// buttons, the keyboard, and the tooltip last so it sits on top.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            this._title.Draw(GraphicInstance.SpriteBatch);

            if (this._isParking)
            {
                this._tariffInfo.Draw(GraphicInstance.SpriteBatch);
                this._tariffPrice.Draw(GraphicInstance.SpriteBatch);
            }

            for (int i = 0; i < this._panels.Count; i++)
                this._panels[i].Draw(GraphicInstance.SpriteBatch);

            this._backButton.Draw(GraphicInstance.SpriteBatch);
            this._forwardButton.Draw(GraphicInstance.SpriteBatch);
            this._inputPanel?.Draw(GraphicInstance.SpriteBatch);
            this._toolTip.Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Appends the given requisites to AdditionalIdents. Because the list is then not empty,
        /// the next Initialize seeds each field from the entry at its index.
        /// </summary>
        internal void SetPersonalPayment(string[] requisites)
        {
            foreach (var requisite in requisites)
                PaymentProvider.CurrentPayment.AdditionalIdents.Add(requisite);
        }
    }
}
