/*
 * Shows a form of editable displays for a list of additional accounts, fills them from previously
 * sent values and returns the entered text as AdditionalAccountSend entries. The constructor lays
 * out one transparent panel block per account: optional account text, per-field instructions, then
 * either one full-width display or a grid of sub-field displays. It stacks the blocks in a dark
 * panel and sizes the dialog from their total height. Each display carries an int[] tag of
 * account, field and optional sub-field indices, which EditData, VerifyForNextStep, VerifyRequired
 * and GetData use to find its InputField and its result slot. After a keyboard edit the
 * required-field check is deferred to the next Draw, which also pulses the exclamation marks; the
 * OK button raises Confirm only once the required fields pass.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Terminal.Entities;
using XNA.Controls;
using XNA.Themes;
using Terminal.Service.Loging;
using System.Linq;

namespace Terminal.Payment.UI
{
    public class AttachmentPaymentsDialogNew : Control
    {
        #region Fields

        /// <summary>
        /// Work queued from the keyboard callback and run once at the end of the next Draw;
        /// VerifyForNextStep clears it.
        /// </summary>
        private Action _syncDelegate;

        readonly ButtonZoomable _butOk;
        readonly Label _labelInstruction;

        /// <summary>
        /// Every display in creation order, with the sub-fields of a field in their own order, so
        /// GetData joins sub-field text in the same order the constructor splits it.
        /// </summary>
        readonly List<DisplayWithTitle> _displays;
        /// <summary>
        /// Positions of exclamation marks for required fields that are still incomplete; rebuilt by
        /// VerifyForNextStep, and when it is non-empty the OK click runs the full check.
        /// </summary>
        readonly List<Vector2> _vectorsDestExclamanation;
        readonly List<AdditionalAccount> _accounts;
        /// <summary>
        /// The list passed in by the caller: it supplies the initial values and GetData writes into
        /// it.
        /// </summary>
        readonly List<AdditionalAccountSend> _result;

        /// <summary>
        /// A full-width display is 1130 = 1170 - 2 * 20, and two half displays of 555 plus a 20 gap
        /// fill the same 1130.
        /// </summary>
        const int panelWidth = 1170;
        const int widthSpace = 20;
        const int heightDisplayWithTitle = 61;
        const int buttonHeight = 65;
        /// <summary>
        /// Alpha of the pulsing exclamation marks and its per-frame change; Draw moves the alpha
        /// between 0 and 248 in steps of 8.
        /// </summary>
        int _density;
        int _step;
        #endregion
        #region Constructor
        /// <summary>
        /// accounts and values must be non-null; a stored value is matched to an account by ID and
        /// then read by field index j, so its Accounts array must have a slot for each field.
        /// </summary>
        public AttachmentPaymentsDialogNew(List<AdditionalAccount> accounts, List<AdditionalAccountSend> values)
        {
            _accounts = accounts;
            _result = values;

            _displays = new List<DisplayWithTitle>();
            List<Panel> panelBlocks = new List<Panel>();
            List<Control> fieldsInOnePanelBlock = new List<Control>();

            _vectorsDestExclamanation = new List<Vector2>();

            // heightAll sums the block heights; queue numbers every display in creation order and
            // becomes its Name.
            int heightAll = 0;
            short queue = 0;
            for (short i = 0; i < accounts.Count; i++)
            {
                AdditionalAccount aa = accounts[i];
                // Both restart per account: height is the y of the next control inside the block
                // and heightPanelBlock is the block's own height, and each gets one 20 gap, before
                // or after the account text.
                int height = 0;
                int heightPanelBlock = 0;
                fieldsInOnePanelBlock.Clear();
                var fields = aa.AccountFields;

                heightPanelBlock += widthSpace;

                if (aa.Text != null && aa.Text.Length > 0)
                {
                    int heightInstruction = 0;
                    // The account text is registered under a language key built from the account
                    // ID and its index, and the label shows it through that key.
                    string key = "~~AdditionalAccountsTextGet_" + accounts[i].ID.ToString() + "_" + i.ToString();
                    Commons.TryAddToLang(key, aa.Text, true);
                    Label labelAreaInstruction = CreateInstructionArea(ref heightInstruction, 1000, key, Fonts.OpenSansBold14);
                    labelAreaInstruction.SetPosition(25, height);
                    height += 10 + heightInstruction;
                    heightPanelBlock += 10 + heightInstruction;
                    fieldsInOnePanelBlock.Add(labelAreaInstruction);
                }

                height += widthSpace;

                if (fields!=null && fields.Length > 0)
                {
                    for (short j = 0; j < fields.Length; j++)
                    {
                        // Only instructions with exactly three entries get a label; other counts
                        // are skipped.
                        if (fields[j].Instructions!=null && fields[j].Instructions.Count == 3)
                        {
                            int heightInstruction = 0;
                            string key = "~~GottenInputFieldsInstruction_" + accounts[i].ID.ToString() + "_" + fields[j].Order.ToString();
                            Commons.TryAddToLang(key, fields[j].Instructions, true);
                            Label labelAreaInstruction = CreateInstructionArea(ref heightInstruction, 1000, key, Fonts.OpenSansBold14);
                            labelAreaInstruction.SetPosition(25, height);
                            height += 10 + heightInstruction;
                            heightPanelBlock += 10 + heightInstruction;
                            fieldsInOnePanelBlock.Add(labelAreaInstruction);
                        }

                        // Previously sent values for this account, looked up by ID; its
                        // Accounts[j] prefills field j.
                        AdditionalAccountSend stored = null;
                        if (values.Any())
                            stored = values.FirstOrDefault(x => x.ID == accounts[i].ID);

                        if (fields[j].ExtendedFields != null && fields[j].ExtendedFields.Count > 0)
                        {
                            List<InputField> extendedFields = fields[j].ExtendedFields;

                            List<DisplayWithTitle> diplaysBlock = new List<DisplayWithTitle>();
                            string[] resultItems = null;
                            // Sub-field values are stored joined with '§' and reused only when the
                            // split count equals the number of sub-fields, e.g. "A§B" fills two
                            // sub-fields but leaves three empty.
                            if (stored != null && !string.IsNullOrEmpty(stored.Accounts[j]))
                                resultItems = stored.Accounts[j].Split('§');
                            for (short z = 0; z < extendedFields.Count; z++)
                            {
                                int display_width = 555;
                                // Sub-fields sit in pairs at half width; a lone sub-field, or the
                                // last of an odd count, takes the full 1130, e.g. three sub-fields
                                // get widths 555, 555, 1130.
                                if (extendedFields.Count % 2 != 0 && z == extendedFields.Count - 1 || extendedFields.Count == 1)
                                    display_width = 1130;
                                DisplayWithTitle displayWithTitle = CreateDisplayWithTitle(0, 0, display_width, heightDisplayWithTitle, "~~GottenInputFieldsName_" + accounts[i].ID.ToString() + "_" + fields[j].Order.ToString() + "_ExtendedFields_" + extendedFields[z].Order.ToString(), queue);
                                // Tag {i, j, z} marks a sub-field; a plain field gets {i, j}.
                                displayWithTitle.Tag = new Int32[] { i, j, z };
                                if (resultItems != null && resultItems.Length == extendedFields.Count)
                                    displayWithTitle.Text = resultItems[z];
                                diplaysBlock.Add(displayWithTitle);

                                queue++;
                            }
                            // Positions the displays from y = height and returns the grid height,
                            // which advances both counters.
                            int heigthExtendedFieldsArea = PlacementDisplays(diplaysBlock, height);

                            heightPanelBlock += heigthExtendedFieldsArea;
                            height += heigthExtendedFieldsArea;

                            fieldsInOnePanelBlock.AddRange(diplaysBlock);
                            _displays.AddRange(diplaysBlock);
                        }
                        else
                        {
                            DisplayWithTitle displayWithTitle = CreateDisplayWithTitle(widthSpace, height, 1130, heightDisplayWithTitle, "~~GottenInputFieldsName_" + accounts[i].ID.ToString() + "_" + fields[j].Order.ToString(), queue);
                            displayWithTitle.Tag = new Int32[] { i, j };

                            height += heightDisplayWithTitle;
                            heightPanelBlock += heightDisplayWithTitle;
                            // A 20 gap follows each plain display except the one for the account's
                            // last field.
                            if (fields.Length - 1 != j)
                            {
                                height += widthSpace;
                                heightPanelBlock += widthSpace;
                            }

                            if (stored != null && !string.IsNullOrEmpty(stored.Accounts[j]))
                                displayWithTitle.Text = stored.Accounts[j];

                            _displays.Add(displayWithTitle);
                            fieldsInOnePanelBlock.Add(displayWithTitle);
                            queue++;
                        }
                    }
                }

                Panel panelBlock = CreatePanelBlock(fieldsInOnePanelBlock, panelWidth, heightPanelBlock);
                panelBlocks.Add(panelBlock);

                heightAll += heightPanelBlock;
            }

            // 60 is added before the vertical centering and the button height after it; e.g.
            // blocks totalling 400 give 460, posY = (1024 - 460 - 224) / 2 = 170, and a dialog
            // height of 525.
            heightAll += 60;
            int posY = (1024 - heightAll - 224) / 2;
            heightAll += buttonHeight;

            Rect = new Rectangle(30, posY, panelWidth, heightAll);


            Panel workingView = new Panel(0, 0, panelWidth, heightAll, XNA.Controls.PanelType.RoundedRect313, ButtonZoomableRadius.R15);
            workingView.Color = Theme.Instance.BgColorPanelDark;


            // Blocks are stacked from y = 20, each at the sum of the heights above it.
            int padding = widthSpace;
            for (int i = 0; i < panelBlocks.Count; i++)
            {
                Panel panelBlock = panelBlocks[i];
                panelBlock.SetPosition(0, padding);
                padding += panelBlock.Rect.Height;
                workingView.Controls.Add(panelBlock);
            }

            // The hint sits 50 above the dialog bottom and starts hidden; VerifyForNextStep shows
            // it when a required field is incomplete.
            _labelInstruction = new Label(50, Rect.Height - 50, Theme.Instance.GetLabelColor(LabelPurpose.ParagraphOnAccept), Fonts.OpenSansBold16);
            _labelInstruction.SetText("~Поля вводу позначені знаком \"!\" є обов'язковими для заповнення");

            workingView.Controls.Add(_labelInstruction);
            _labelInstruction.Visibled = false;

            // The OK button sits in the bottom-right corner with a 20 margin.
            _butOk = new ButtonZoomable(Rect.Width - 220 - widthSpace, Rect.Height - buttonHeight - widthSpace, 220, buttonHeight, ButtonZoomableRadius.R15);
            _butOk.Font = Fonts.OpenSansBold18;
            _butOk.SetText("~ЗБЕРЕГТИ");
            _butOk.Unit = "AttachmentPaymentDialog";
            _butOk.UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Ok);
            _butOk.PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Ok);
            _butOk.UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Ok);
            _butOk.PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.Ok);
            _butOk.OnClickAsync += OnClickOk;

            Controls.Add(workingView);
            // Must run after _labelInstruction exists because the check may make it visible; it
            // sets the initial marks from the prefilled values.
            VerifyForNextStep();
            Controls.Add(_butOk);

            _step = 8;
            _density = 0;


        }
        #endregion

        #region Public Methods

        /// <summary>
        /// Each account gets one entry, and within it one string per field; sub-field values are
        /// joined with '§'. Entries replace existing items in the caller's list by ID, or are
        /// appended when no item has that ID.
        /// </summary>
        public List<AdditionalAccountSend> GetData()
        {
            AdditionalAccountSend[] result = new AdditionalAccountSend[_accounts.Count];
            for (byte i = 0; i < _accounts.Count; i++)
            {
                AdditionalAccount aa = _accounts[i];

                result[i] = new AdditionalAccountSend();
                result[i].Id = aa.Id;
                result[i].ID = aa.ID;
                result[i].Type = aa.Type;
                result[i].Cheques = aa.Condition?.Cheques;

                // One slot per field, null until a display fills it; an account without fields
                // gets an empty array.
                result[i].Accounts = new string[aa.AccountFields?.Length ?? 0];
            }

            foreach (DisplayWithTitle item in _displays)
            {
                // Empty displays become "" rather than null, so a sub-field slot is non-null after
                // its first display and later sub-fields are appended with '§', e.g. "" and "B"
                // give "§B".
                if (item.Text == null)
                    item.Text = "";

                var tags = item.Tag as Int32[];

                if (tags.Length == 2)
                    result[tags[0]].Accounts[tags[1]] = item.Text;
                else if (tags.Length == 3)
                {
                    if (result[tags[0]].Accounts[tags[1]] == null)
                        result[tags[0]].Accounts[tags[1]] = item.Text;
                    else
                        result[tags[0]].Accounts[tags[1]] += "§" + item.Text;
                }
            }
            // The caller's list is updated in place and the same instance is returned.
            foreach (AdditionalAccountSend additionalAccount in result)
            {
                if (_result.All(x => x.ID != additionalAccount.ID))
                    _result.Add(additionalAccount);
                else
                {
                    var id = _result.FindIndex(x => x.ID == additionalAccount.ID);
                    _result[id] = additionalAccount;
                }
            }
            return _result;
        }
        // Диалог стоит на своём месте экрана: двигать его нечего.
        public override void SetPosition(int x, int y) { }

        public override void Offset(int x, int y) { }

        /// <summary>
        /// When the dialog is visible and enabled, the click is reported as handled; it reaches the
        /// child controls only if GlobalInputWithDisplay.Update() returns false.
        /// </summary>
        public override bool ClickInControl()
        {
            if (!Visibled || !Enabled) return false;

            if (!GlobalInputWithDisplay.Update())
                base.ClickInControl();
            return true;
        }
        #endregion

        #region Overrides

        /// <summary>
        /// The full check runs only when the last VerifyForNextStep left marks; with none, Confirm
        /// is raised directly. Exceptions from the check or from the handlers are logged, not
        /// rethrown.
        /// </summary>
        void OnClickOk(Control control)
        {
            try
            {
                if (_vectorsDestExclamanation.Any() && !VerifyRequired()) return;

                Confirm?.Invoke();
            }
            catch (Exception ex)
            {
                Logs.AppError.Error(ex.ToString());
            }
        }
        /// <summary>
        /// Walks displays in creation order and stops at the first required field that fails
        /// ShowWarning, so at most one message is shown per click.
        /// </summary>
        bool VerifyRequired()
        {
            foreach (DisplayWithTitle display in _displays)
            {
                var tags = display.Tag as Int32[];
                if (tags.Length == 2)
                {
                    var inputField = _accounts[tags[0]].AccountFields[tags[1]];
                    if (inputField.IsRequired)
                    {
                        string mask = inputField.Mask;
                        if (ShowWarning(mask, display.Text, inputField.MinLength))
                            return false;
                    }
                }
                else if (tags.Length == 3)
                {
                    var inputField = _accounts[tags[0]].AccountFields[tags[1]].ExtendedFields[tags[2]];
                    if (inputField.IsRequired)
                    {
                        string mask = inputField.Mask;
                        if (ShowWarning(mask, display.Text, inputField.MinLength))
                            return false;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Resolves the InputField from the tag and opens the full keyboard with the display's
        /// current text, mask, title, keyboard type and max length; displays with any other tag
        /// length are ignored.
        /// </summary>
        void EditData(DisplayWithTitle display)
        {
            var tags = display.Tag as Int32[];
            InputField inputField;
            if (tags.Length == 2)
                inputField = _accounts[tags[0]].AccountFields[tags[1]];
            else if (tags.Length == 3)
                inputField = _accounts[tags[0]].AccountFields[tags[1]].ExtendedFields[tags[2]];
            else
                return;

            string title = display.GetTitle();
            string mask = inputField.Mask;
            InputType typeKeyboard = inputField.KeyboardType;
            ushort maxLen = inputField.MaxLength;

            GlobalInputWithDisplay.ActivateFullKeyboard(x =>
            {
                string result = x.ToString();
                // Asterisks are unfilled mask positions and are kept in a masked value, so the check
                // sees them; without a mask they are stripped. The check is scheduled for the next
                // Draw instead of running inside the keyboard callback.
                display.Text = string.IsNullOrEmpty(mask) ? result.Replace("*", "") : result;
                _syncDelegate = VerifyForNextStep;
            },
            display.Text, mask, title, typeKeyboard, TypingStyles.Standart, InputLang.Ukrain, null, maxLen);
        }
        /// <summary>
        /// Without a mask a value is incomplete when empty or shorter than minLen (e.g. minLen 5
        /// and "123"); with a mask, when empty or still holding '*'. In that case the message is
        /// shown and true is returned.
        /// </summary>
        bool ShowWarning(string mask, string text, UInt16 minLen)
        {
            if ((string.IsNullOrEmpty(mask) && (string.IsNullOrEmpty(text) || text.Length < minLen))
                 || (!string.IsNullOrEmpty(mask) && (text.Contains("*") || string.IsNullOrEmpty(text))))
            {
                MessageBox.Show(SharedElements.MessageBoxTitle, "~Відсутні обов'язкові дані", MessageBoxButtons.OK, null, 10000);
                return true;
            }
            else return false;
        }

        /// <summary>
        /// Reserves the height of the tallest wrapped text among every value stored under the key,
        /// while the label wraps the current-language text when it formats, so the block fits
        /// whichever text is shown. Returns null for an empty key and leaves heightInstruction
        /// untouched.
        /// </summary>
        Label CreateInstructionArea(ref int heightInstruction, int width, string textKey, Microsoft.Xna.Framework.Graphics.SpriteFont textFont)
        {
            if (string.IsNullOrEmpty(textKey))
                return null;

            heightInstruction = 0;
            foreach (string text in ControlUtils.GetAllValuesByKey(textKey))
            {
                string textResult = ControlHelper.TextBlockLeftAlign(text, width, textFont);

                int textHeight = (int)textFont.MeasureString(textResult).Y;
                if (textHeight > heightInstruction)
                {
                    heightInstruction = textHeight;
                }
            }
            Label labelAreaInstruction = new Label(0, 0, Microsoft.Xna.Framework.Color.White, textFont);
            labelAreaInstruction.SetSpecialFormatter(arg => ControlHelper.TextBlockLeftAlign(ControlUtils.GetTextForKeyAndCurrentLang(arg), width,  textFont));
            labelAreaInstruction.SetText(textKey);
            return labelAreaInstruction;
        }

        /// <summary>
        /// Puts the controls in a transparent panel of the given size; on an exception it logs a
        /// warning and returns null.
        /// </summary>
        Panel CreatePanelBlock(List<XNA.Controls.Control> controls, int width, int height)
        {
            try
            {
                Panel panelBlock = new Panel(0, 0, width, height, XNA.Controls.PanelType.RoundedRect313, ButtonZoomableRadius.R15);
                panelBlock.Color = Color.Transparent;

                foreach (XNA.Controls.Control control in controls)
                {
                    panelBlock.Controls.Add(control);
                }

                return panelBlock;

            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Name holds the creation order; the edit icon sits 43 from the right edge and
        /// PaddingRight keeps the text out of that strip; a click opens EditData for this display.
        /// </summary>
        DisplayWithTitle CreateDisplayWithTitle(int xPos, int yPos, int width, int height, string inputFieldTitleKey, short order)
        {
            DisplayWithTitle display = new DisplayWithTitle(xPos, yPos, width, height, LoaderTextureFont.RoundedRect313Radius15)
            {
                Unit = "AdditionalData",
                Name = order.ToString(),
                TextAlign = Align.Left,
                TitleFont = Fonts.OpenSansBold16,
                Font = Fonts.OpenSansBold15,
                BackColor = Color.FromNonPremultiplied(0,0,0,50),
                TitleColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Quaternary),
                TextColor = Theme.Instance.GetLabelColor(LabelPurpose.Simple),
                TransparencyTitleText = 1
            };
            display.SetTitle(inputFieldTitleKey);

            Image icon = new Image(display.Rect.Width - 43, 17, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconEdit"));
            display.Controls.Add(icon);
            display.PaddingRight = 43;
            display.OnClickSync += control => EditData(display);
            return display;
        }


        /// <summary>
        /// Lays displays out in rows from x = 20 and returns their total height, with 20 between
        /// rows and none after the last. A display whose placement pushes x past 1170 is placed,
        /// then the break skips the increment, so it is placed again at the start of the next row.
        /// For widths 555, 555, 1130 the rows hold two and one, giving 61 + 20 + 61 = 142.
        /// </summary>
        int PlacementDisplays(List<DisplayWithTitle> result, int posStart)
        {
            int heigthContainerDisplays = 0;
            for (int i1 = 0; i1 < result.Count;)
            {
                int x = widthSpace;
                int heightTopLine = result[i1].Rect.Height;
                // The last display of an odd count always gets a row of its own.
                if ((result.Count % 2 != 0) && i1 == result.Count - 1)
                {
                    result[i1].SetPosition(x, posStart);
                    i1++;
                }
                else
                {
                    for (; i1 < result.Count; i1++)
                    {
                        result[i1].SetPosition(x, posStart);
                        if (result[i1].Rect.Height > heightTopLine)
                            heightTopLine = result[i1].Rect.Height;
                        x += result[i1].Rect.Width + widthSpace;
                        if (x > panelWidth)
                        {
                            break;
                        }
                    }
                }
                heigthContainerDisplays += heightTopLine;
                if (result.Count <= i1)
                    break;
                heigthContainerDisplays += widthSpace;
                posStart += heightTopLine + widthSpace;
            }
            return heigthContainerDisplays;
        }
        /// <summary>
        /// Recomputes the exclamation marks: one per required display that fails the same rule as
        /// ShowWarning, placed 70 left of its right edge and 13 below its top. A tag of unexpected
        /// length ends the scan early.
        /// </summary>
        void VerifyForNextStep()
        {
            _syncDelegate = null;
            _vectorsDestExclamanation.Clear();

            foreach (DisplayWithTitle display in _displays)
            {
                var tags = display.Tag as Int32[];

                InputField inputField;
                if (tags.Length == 2)
                    inputField = _accounts[tags[0]].AccountFields[tags[1]];
                else if (tags.Length == 3)
                    inputField = _accounts[tags[0]].AccountFields[tags[1]].ExtendedFields[tags[2]];
                else
                    return;

                if (inputField.IsRequired)
                {
                    string mask = inputField.Mask;
                    if ((string.IsNullOrEmpty(mask) && (string.IsNullOrEmpty(display.Text) || display.Text.Length < inputField.MinLength))
                        || (!string.IsNullOrEmpty(mask) && (display.Text.Contains("*") || string.IsNullOrEmpty(display.Text))))
                        _vectorsDestExclamanation.Add(new Vector2(display.Rect.Right - 70, display.Rect.Top + 13));
                }
            }
            if (_vectorsDestExclamanation.Any())
                _labelInstruction.Visibled = true;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Draws the dimmed background, then the controls, then the marks on top of them.
        /// </summary>
        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
        
            ControlUtils.DrawDisabledBG();

            base.Draw(spriteBatch);

            for (byte i = 0; i < _vectorsDestExclamanation.Count; i++)
            {
                spriteBatch.Draw(LoaderTextureFont.Atlas, _vectorsDestExclamanation[i], LoaderTextureFont.GetRectangle("IconExclamanation"), Color.FromNonPremultiplied(255, 89, 0, _density));
            }

            // The alpha runs 0, 8, ... 248 and back to 0; the exact equality tests hold because
            // 248 is 31 steps of 8.
            _density += _step;
            if (_density == 248)
                _step = -8;
            else if (_density == 0)
                _step = 8;

            // The deferred check runs after drawing, so marks it adds appear from the next frame.
            _syncDelegate?.Invoke();
        }
        #endregion

        #region Events

        /// <summary>
        /// Raised by OK once the required fields pass, or directly when no marks exist.
        /// </summary>
        public event Action Confirm;
        #endregion
    }
}
