/*
 * Builds a modal form that collects additional payment requisites. The constructor lays out one
 * transparent panel per AdditionalAccount, with instruction labels and a titled display per input
 * field, or a wrapped row group for extended fields, and fills in saved values matched by account
 * ID. Each display's Tag, {account, field} or {account, field, extended field}, lets EditData,
 * VerifyRequired, VerifyForNextStep and GetData reach the matching InputField and result slot.
 * After each edit, VerifyForNextStep runs on the next Draw and refreshes the pulsing "!" markers
 * on required fields that are still incomplete. The button validates and raises Confirm, and the
 * caller then reads GetData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Terminal.Payment.UI
{
    public class AttachmentPaymentsDialog : Control
    {
        private readonly ButtonZoomable _butOk;
        private readonly Label _labelInstruction;
        /// <summary>
        /// Holds every display in creation order across all accounts. GetData and both checks walk
        /// this list, so its order also sets the '§' join order of extended values.
        /// </summary>
        private readonly List<DisplayWithTitle> _displays;
        /// <summary>
        /// Screen positions of the "!" icons for required fields that currently fail the check.
        /// When this list is not empty, the OK button must validate before confirming.
        /// </summary>
        private readonly List<Vector2> _vectorsDestExclamanation;
        private readonly List<AdditionalAccount> _accounts;
        /// <summary>
        /// The caller's list of saved values. The constructor reads it to prefill the displays, and
        /// GetData updates it in place.
        /// </summary>
        private readonly List<AdditionalAccountSend> _result;
        /// <summary>
        /// Work queued for the next Draw. The keyboard callback sets it to VerifyForNextStep, which
        /// clears it, so it runs once per edit.
        /// </summary>
        private Action _syncDelegate;
        /// <summary>
        /// Alpha of the "!" icons, changed by _step on each Draw so it moves between 0 and 248.
        /// </summary>
        private int _density;
        private int _step;

        /// <summary>
        /// Layout constants in pixels. widthSpace serves as the outer margin and also as the gap
        /// between rows and columns.
        /// </summary>
        private const int panelWidth = 1170;
        private const int widthSpace = 20;
        private const int heightDisplayWithTitle = 61;
        private const int buttonHeight = 65;

        public event Action Confirm;

        public AttachmentPaymentsDialog(List<AdditionalAccount> accounts, List<AdditionalAccountSend> values)
        {
            _accounts = accounts;
            _result = values;

            // Панели дополнительных счетов
            _displays = new List<DisplayWithTitle>();
            # region Create

            var panelAccounts = new List<Panel>();
            var controlsAccount = new List<Control>();
            _vectorsDestExclamanation = new List<Vector2>();
            int heightAllPanels = 0;
            // Running count across every display in the dialog, used as each display's Name.
            short idAccount = 0;

            for (short i = 0; i < accounts.Count; i++)
            {
                AdditionalAccount account = accounts[i];
                int y = 0;
                int heightPanel = 0;
                // controlsAccount is reused for each account. CreatePanelBlock adds its items to
                // the new panel before the next Clear.
                controlsAccount.Clear();
                InputField[] inputFields = account.AccountFields;

                #region Text instruction

                // The panel height starts with a top margin while y starts at 0. After the Fill
                // spacing below, both hold the same value, so y is the top of the next control
                // inside the panel.
                heightPanel += widthSpace;

                if (account.Text != null && account.Text.Length > 0)
                {
                    int heightInstuction = 0;
                    // The account text is registered under a key built from the account ID and its
                    // index, so the label can look it up through the language tables.
                    var key = "~~AdditionalAccountsTextGet_" + accounts[i].ID + "_" + i;
                    Commons.TryAddToLang(key, account.Text, true);
                    var instruction = CreateInstructionArea(ref heightInstuction, 1000, key, Fonts.OpenSansBold14);
                    instruction.SetPosition(25, y);
                    y += 10 + heightInstuction;
                    heightPanel += 10 + heightInstuction;
                    controlsAccount.Add(instruction);
                }

                #endregion
                #region Fill

                y += widthSpace;

                if (inputFields != null && inputFields.Length > 0)
                {
                    for (short g = 0; g < inputFields.Length; g++)
                    {
                        #region AdditionalData

                        // A field instruction appears only when exactly three texts are present.
                        // Its key uses the field's Order rather than its index.
                        if (inputFields[g].Instructions != null && inputFields[g].Instructions.Count == 3)
                        {
                            int heightInstruction = 0;
                            var keyInstruction = "~~GottenInputFieldsInstruction_" + accounts[i].ID + "_" + inputFields[g].Order;
                            Commons.TryAddToLang(keyInstruction, inputFields[g].Instructions, true);
                            var instruction = CreateInstructionArea(ref heightInstruction, 1000, keyInstruction, Fonts.OpenSansBold14);
                            instruction.SetPosition(25, y);
                            y += 10 + heightInstruction;
                            heightPanel += 10 + heightInstruction;
                            controlsAccount.Add(instruction);
                        }

                        AdditionalAccountSend result = null;

                        // Saved values for this account are matched by ID. result.Accounts is
                        // indexed by field position g, the same way GetData fills it.
                        if (values.Any())
                            result = values.FirstOrDefault(x => x.ID == accounts[i].ID);

                        if (inputFields[g].ExtendedFields != null && inputFields[g].ExtendedFields.Count > 0)
                        {
                            List<InputField> inputFieldsO = inputFields[g].ExtendedFields;
                            List<DisplayWithTitle> results = new List<DisplayWithTitle>();

                            string[] accountsValue = null;
                            // An extended group is saved as one string joined with '§' (see
                            // GetData). It is split back here and used only when the part count
                            // equals the current number of extended fields; otherwise the displays
                            // start empty.
                            if (result != null && !string.IsNullOrEmpty(result.Accounts[g]))
                                accountsValue = result.Accounts[g].Split('§');

                            for (short j = 0; j < inputFieldsO.Count; j++)
                            {
                                // Extended displays are half-width (555) so that two fit in a row.
                                // The last display of an odd count, or a lone one, spans the full
                                // 1130 (panelWidth - 40). With three fields the widths are 555,
                                // 555 and 1130.
                                int w = 555;
                                if ((inputFieldsO.Count % 2 != 0) && (((j == inputFieldsO.Count - 1))) || inputFieldsO.Count == 1)
                                    w = panelWidth - 40;

                                // The position is left at 0,0 here because PlacementDisplays sets
                                // it below.
                                var displayEx = CreateDisplayWithTitle(0, 0, w, heightDisplayWithTitle,
                                    "~~GottenInputFieldsName_" + accounts[i].ID + "_" + inputFields[g].Order + "_ExtendedFields_" + inputFieldsO[j].Order, idAccount);
                                displayEx.Tag = new int[] { i, g, j };
                                if (accountsValue != null && accountsValue.Length == inputFieldsO.Count)
                                    displayEx.Text = accountsValue[j];
                                results.Add(displayEx);
                                idAccount++;
                            }

                            // PlacementDisplays positions the group starting at y and returns the
                            // total height the group uses.
                            int heightPanelAdd = PlacementDisplays(results, y);

                            heightPanel += heightPanelAdd;
                            y += heightPanelAdd;

                            controlsAccount.AddRange(results);
                            _displays.AddRange(results);
                        }
                        else
                        {
                            // A plain field gets one full-width display at the left margin.
                            var display = CreateDisplayWithTitle(widthSpace, y, panelWidth - 40, heightDisplayWithTitle,
                                "~~GottenInputFieldsName_" + accounts[i].ID + "_" + inputFields[g].Order, idAccount);
                            display.Tag = new int[] { i, g };
                            y += heightDisplayWithTitle;
                            heightPanel += heightDisplayWithTitle;

                            // A gap follows every field except the last, so the panel ends flush
                            // with its last display.
                            if (inputFields.Length - 1 != g)
                            {
                                y += widthSpace;
                                heightPanel += widthSpace;
                            }

                            if (result != null && !string.IsNullOrEmpty(result.Accounts[g]))
                                display.Text = result.Accounts[g];

                            _displays.Add(display);
                            controlsAccount.Add(display);
                            idAccount++;
                        }
                        #endregion
                    }
                }

                #endregion
                var panelAdditionalAccount = CreatePanelBlock(controlsAccount, panelWidth, heightPanel);
                panelAccounts.Add(panelAdditionalAccount);

                heightAllPanels += heightPanel;
            }

            #endregion

            // Основной блок

            heightAllPanels += 60;
            // y2 is half of what remains after the accumulated height and 224 pixels are taken
            // from 1024. The button height is added only afterwards. Example: one panel 101 high
            // gives 161, so y2 = (1024 - 161 - 224) / 2 = 319, and the final height is 226.
            int y2 = (1024 - heightAllPanels - 224) / 2;
            heightAllPanels += buttonHeight;
            Rect = new Rectangle(30, y2, panelWidth, heightAllPanels);

            //filling
            var panel = new Panel(0, 0, panelWidth, heightAllPanels, PanelType.RoundedRect80Radius15, ButtonZoomableRadius.Radius15);
            panel.Color = Theme.Instance.BgColorPanelDark;
            // Account panels are stacked from the top margin downward, each one placed at the
            // bottom of the one before it.
            int localStartPosY = widthSpace;

            for (int i = 0; i < panelAccounts.Count; i++)
            {
                Panel P = panelAccounts[i];
                P.SetPosition(0, localStartPosY);
                localStartPosY += P.Rect.Height;
                panel.Controls.Add(P);
            }

            // The required-fields hint sits near the bottom of the dialog and stays hidden until
            // VerifyForNextStep finds a missing value.
            _labelInstruction = new Label(50, Rect.Height - 50, Theme.Instance.GetLabelColor(LabelPurpose.Small), Fonts.OpenSansBold16);
            _labelInstruction.SetText("~Поля вводу позначені знаком \"!\" є обов'язковими для заповнення");
            panel.Controls.Add(_labelInstruction);
            _labelInstruction.Visibled = false;

            _butOk = new ButtonZoomable(Rect.Width - 220 - widthSpace, Rect.Height - buttonHeight - widthSpace, 220, buttonHeight, ButtonZoomableRadius.Radius15);
            _butOk.Font = Fonts.OpenSansBold18;
            _butOk.SetText("~ЗБЕРЕГТИ");
            _butOk.Unit = "AttachmentPaymentDialog";

            _butOk.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.RedDialog);
            _butOk.PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.RedDialog);
            _butOk.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.RedDialog);
            _butOk.PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.RedDialog);
            // A click runs OnClickOk, which checks the required fields before raising Confirm.
            _butOk.OnClickAsync += OnClickOk;

            Controls.Add(panel);
            // This call must come after _labelInstruction is created, because it may make the
            // label visible. It places the initial markers for prefilled values that are empty or
            // incomplete.
            VerifyForNextStep();
            Controls.Add(_butOk);

            // The marker fade starts fully transparent and rises by 8 per frame.
            _step = 8;
            _density = 0;
        }

        /// <summary>
        /// Rebuilds every account's values from the displays and puts each one into the caller's
        /// list, replacing any entry with the same ID or adding it if none matches.
        /// </summary>
        public List<AdditionalAccountSend> GetData()
        {
            // One result per account, in _accounts order, so the first index of a Tag selects the
            // slot.
            AdditionalAccountSend[] results = new AdditionalAccountSend[_accounts.Count];

            for (byte i = 0; i < _accounts.Count; i++)
            {
                var account = _accounts[i];
                results[i] = new AdditionalAccountSend();
                results[i].Id = account.Id;
                results[i].ID = account.ID;
                results[i].Type = account.Type;
                results[i].Cheques = account.Condition?.Cheques;
                // Accounts has one slot per top-level field. Extended fields share the slot of
                // their parent field.
                results[i].Accounts = new string[account.AccountFields?.Length ?? 0];
            }

            foreach (var display in _displays)
            {
                // Null text becomes empty so that every field slot gets written and the join below
                // never appends null. This also changes the display's own text.
                if (display.Text == null)
                    display.Text = "";

                int[] data = display.Tag as int[];
                if (data.Length == 2)
                    results[data[0]].Accounts[data[1]] = display.Text;
                else if (data.Length == 3)
                {
                    // The first extended value is stored as is, and later ones are appended after
                    // '§'. Example: values "12" and "AB" give "12§AB". An empty first value gives
                    // "§AB", because "" is not null.
                    if (results[data[0]].Accounts[data[1]] == null)
                        results[data[0]].Accounts[data[1]] = display.Text;
                    else
                        results[data[0]].Accounts[data[1]] += '§' + display.Text;
                }
            }

            foreach (var additionalAccount in results)
            {
                // Results are merged into the caller's list by ID. A new ID is appended; an
                // existing one is replaced at its current index, so its position is kept.
                if (_result.All(x => x.ID != additionalAccount.ID))
                {
                    _result.Add(additionalAccount);
                    continue;
                }

                int index = _result.FindIndex(x => x.ID == additionalAccount.ID);
                _result[index] = additionalAccount;
            }

            return _result;
        }

        // Диалог стоит на своём месте экрана: двигать его нечего.
        public override void SetPosition(int x, int y) { }

        public override void Offset(int x, int y) { }

        /// <summary>
        /// A visible, enabled dialog always reports the click as handled, so nothing beneath it
        /// receives it. Children get the click only when GlobalInputWithDisplay.Update() returns
        /// false.
        /// </summary>
        public override bool ClickInControl()
        {
            if (!Visibled || !Enabled) return false;
            else
                if (!GlobalInputWithDisplay.Update())
                    base.ClickInControl();
            return true;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Draws the disabled-screen backdrop, then the dialog, then each "!" icon in orange at the
        /// current alpha.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            ControlUtils.DrawDisabledBG();
            base.Draw(spriteBatch);
            for (byte i = 0; i < _vectorsDestExclamanation.Count; i++)
            {
                spriteBatch.Draw(LoaderTextureFont.Atlas, _vectorsDestExclamanation[i], LoaderTextureFont.GetRectangle("IconExclamanation"), Color.FromNonPremultiplied(255, 89, 0, _density));
            }

            // Alpha runs 0, 8, … 248 and back down by 8. Because it moves from 0 in steps of 8, it
            // hits 248 and 0 exactly, and the direction flips at those points.
            _density += _step;

            if (_density == 248) _step = -8;
            else if (_density == 0) _step = 8;

            // Runs the VerifyForNextStep call that was queued after an edit; that method clears
            // _syncDelegate itself.
            _syncDelegate?.Invoke();
        }

        private void OnClickOk(Control control)
        {
            try
            {
                // With no markers, every required field has already passed VerifyForNextStep, so
                // validation is skipped. Otherwise VerifyRequired shows a message and stops at the
                // first failing field.
                if (_vectorsDestExclamanation.Any())
                    if (!VerifyRequired())
                        return;

                Confirm?.Invoke();
            }
            catch (Exception e)
            {
                // Exceptions from validation or from Confirm handlers are logged rather than
                // rethrown, and the dialog stays open.
                Logs.AppError.Error(e.ToString());
            }
        }

        /// <summary>
        /// Walks the displays in order and runs ShowWarning for each required InputField reached
        /// through the Tag. It returns false at the first failure, so only one message box appears.
        /// </summary>
        private bool VerifyRequired()
        {
            foreach (var display in _displays)
            {
                int[] data = display.Tag as int[];
                if (data.Length == 2)
                {
                    InputField field = _accounts[data[0]].AccountFields[data[1]];
                    if (field.IsRequired)
                    {
                        string mask = field.Mask;
                        if (ShowWarning(mask, display.Text, field.MinLength))
                            return false;
                    }
                }
                else if (data.Length == 3)
                {
                    InputField field = _accounts[data[0]].AccountFields[data[1]].ExtendedFields[data[2]];
                    if (field.IsRequired)
                    {
                        string mask = field.Mask;
                        if (ShowWarning(mask, display.Text, field.MinLength))
                            return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Finds the InputField from the Tag, returning for any other Tag shape. It then opens the
        /// full on-screen keyboard prefilled with the current text, mask, title, keyboard type and
        /// maximum length.
        /// </summary>
        private void EditData(DisplayWithTitle display)
        {
            int[] data = display.Tag as int[];
            InputField field;
            if (data.Length == 2)
                field = _accounts[data[0]].AccountFields[data[1]];
            else if (data.Length == 3)
                field = _accounts[data[0]].AccountFields[data[1]].ExtendedFields[data[2]];
            else
                return;

            string title = display.GetTitle();
            string mask = field.Mask;
            InputType keyboardType = field.KeyboardType;
            ushort maxLen = field.MaxLength;

            GlobalInputWithDisplay.ActivateFullKeyboard(
                x =>
                {
                    string text = x.ToString();
                    // For fields without a mask, the "*" characters are removed from the typed text before it is stored.
                    display.Text = string.IsNullOrEmpty(mask) ? text.Replace("*", "") : text;
                    // Verification does not run inside the callback; it is queued for the next
                    // Draw.
                    _syncDelegate = VerifyForNextStep;
                }
                , display.Text, mask, title, keyboardType, TypingStyles.Normal, InputLang.OnlyNumeric, null, maxLen);
        }

        /// <summary>
        /// Показать предупреждения о незаполненных полях реквизитов
        /// </summary>
        private bool ShowWarning(string mask, string text, ushort minLen)
        {
            // A field fails when it has no mask and is empty or shorter than minLen, or when it
            // has a mask and is empty or still contains '*'. Example: no mask, minLen 5 and text
            // "123" fails; a mask with text "12**" fails. Returns true after showing the message
            // so the caller can stop.
            if (string.IsNullOrEmpty(mask) && (string.IsNullOrEmpty(text) || text.Length < minLen) || 
                (!string.IsNullOrEmpty(mask) && (text.Contains("*") || string.IsNullOrEmpty(text))))
            {
                MessageBox.Show(SharedElements.MessageBoxTitle, "~Відсутні обов'язкові дані", MessageBoxButtons.Ok, null, 10000);
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Создание инструкций
        /// </summary>
        private Label CreateInstructionArea(ref int heightInstruction, int width, string textKey, SpriteFont textFont)
        {
            // For an empty key the method returns null and leaves the caller's height unchanged.
            if (string.IsNullOrEmpty(textKey)) return null;

            heightInstruction = 0;
            var keys = ControlUtils.GetAllValuesByKey(textKey);

            // Every value stored for the key is wrapped to the given width and measured. The
            // tallest one sets the reserved height, so the label fits whichever value is shown.
            foreach (string key in keys)
            {
                var formatText = ControlHelper.TextBlockLeftAlign(key, width, textFont);
                int height = (int)textFont.MeasureString(formatText).Y;
                if (height > heightInstruction) heightInstruction = height;
            }

            Label instruction = new Label(0, 0, Color.White, textFont);
            // The formatter looks up the key's text in the current language and wraps it when the
            // label is displayed.
            instruction.SetSpecialFormatter(arg => ControlHelper.TextBlockLeftAlign(ControlUtils.GetTextForKeyAndCurrentLang(arg), width, textFont));
            instruction.SetText(textKey);
            return instruction;
        }

        /// <summary>
        /// Создание панели из переданных контролов
        /// </summary>
        private Panel CreatePanelBlock(List<Control> controls, int width, int height)
        {
            // Any exception here is logged as a warning, and the method returns null.
            try
            {
                Panel panel = new Panel(0, 0, width, height, PanelType.RoundedRect80Radius15, ButtonZoomableRadius.Radius15);
                panel.Color = Color.Transparent;

                foreach (Control c in controls)
                {
                    panel.Controls.Add(c);
                }

                return panel;
            }
            catch (Exception e)
            {
                Logs.AppError.Warning(e.ToString());
                return null;
            }
        }

        /// <summary>
        /// Создает инпут
        /// </summary>
        /// <param name="xPos">Расположение по оси Х</param>
        /// <param name="yPos">Расположение по оси Y</param>
        /// <param name="width">Ширина</param>
        /// <param name="height">Высота</param>
        /// <param name="inputFieldTitleKey">Имя инпута</param>
        /// <param name="order">Порядковый номер</param>
        private DisplayWithTitle CreateDisplayWithTitle(int xPos, int yPos, int width, int height, string inputFieldTitleKey, short order)
        {
            DisplayWithTitle display = new DisplayWithTitle(xPos, yPos, width, height, LoaderTextureFont.RoundedRect313Radius15)
            {
                Unit = "AdditionalData",
                Name = order.ToString(),
                TextAlign = Align.Left,
                TitleFont = Fonts.OpenSansBold16,
                Font = Fonts.OpenSansBold15,
            };

            display.BackColor = Color.FromNonPremultiplied(0, 0, 0, 50);
            display.TitleColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.MetalSmall);
            display.TextColor = Theme.Instance.GetLabelColor(LabelPurpose.Display);
            display.TransparencyTitleText = 1;

            display.SetTitle(inputFieldTitleKey);
            // The edit icon sits 43 pixels from the display's right edge, and PaddingRight of 43
            // keeps the text out of that strip.
            Image image = new Image(display.Rect.Width - 43, 17, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconEdit"));
            display.Controls.Add(image);
            display.PaddingRight = 43;
            // Clicking a display opens the keyboard for the field its Tag points to.
            display.OnClickSync += control => EditData(display);
            return display;
        }

        /// <summary>
        /// Размещает лейблы на панели
        /// </summary>
        private int PlacementDisplays(List<DisplayWithTitle> result, int posStart)
        {
            int heightAll = 0;

            // Lays displays out in rows starting at posStart and returns the height used. A row
            // fills left to right, advancing x by width plus widthSpace. The display that pushes x
            // past panelWidth ends the row without advancing i, so it is placed again at the start
            // of the next row. The last display of an odd count gets a row of its own. The list
            // must not be empty, since result[0] is read first.
            for (int i = 0; ;)
            {
                int localStartPosX = widthSpace;
                int maxHeight = result[i].Rect.Height;
                // Example with displays 555, 555 and 1130 wide, each 61 high. Row one puts display
                // 0 at 20 and display 1 at 595, and x reaches 1170 without passing it. Display 2
                // pushes x past 1170 and ends the row. Row two puts display 2 at 20. Height = 61 +
                // 20 + 61 = 142.
                if (result.Count % 2 != 0 && i == result.Count - 1)
                {
                    result[i].SetPosition(localStartPosX, posStart);
                    i++;
                }
                else
                {
                    while (true)
                    {
                        if (!(result.Count > i))
                        {
                            break;
                        }

                        result[i].SetPosition(localStartPosX, posStart);

                        if (result[i].Rect.Height > maxHeight) maxHeight = result[i].Rect.Height;

                        localStartPosX += result[i].Rect.Width + widthSpace;

                        if (localStartPosX > panelWidth)
                        {
                            break;
                        }

                        i++;
                    }
                }

                // Each row adds the height of its tallest display. A gap is added only when
                // another row follows.
                heightAll += maxHeight;

                if (!(result.Count > i))
                {
                    break;
                }

                heightAll += widthSpace;
                posStart += maxHeight + widthSpace;
            }

            return heightAll;
        }

        /// <summary>
        /// Clears the queued call and all markers. It then adds a marker for each required display
        /// that fails the same test as ShowWarning, without showing any message.
        /// </summary>
        private void VerifyForNextStep()
        {
            _syncDelegate = null;
            _vectorsDestExclamanation.Clear();
            foreach (var display in _displays)
            {
                int[] data = display.Tag as int[];
                InputField field;
                if (data.Length == 2)
                    field = _accounts[data[0]].AccountFields[data[1]];
                else if (data.Length == 3)
                    field = _accounts[data[0]].AccountFields[data[1]].ExtendedFields[data[2]];
                else
                    return;

                if (field.IsRequired)
                {
                    string mask = field.Mask;
                    if (string.IsNullOrEmpty(mask) && (string.IsNullOrEmpty(display.Text) || display.Text.Length < field.MinLength) ||
                        (!string.IsNullOrEmpty(mask) && (display.Text.Contains("*") || string.IsNullOrEmpty(display.Text))))
                        _vectorsDestExclamanation.Add(new Vector2(display.Rect.Right - 70, display.Rect.Top + 13));
                }
            }

            // The hint label is turned on when at least one marker exists.
            if (_vectorsDestExclamanation.Any()) _labelInstruction.Visibled = true;
        }
    }
}
