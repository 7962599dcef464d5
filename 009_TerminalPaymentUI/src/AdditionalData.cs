/*
 * Screen where the user fills in the additional account fields for the current payment, then sends
 * the payment on to its next stage. Initialize takes the account descriptions. CreateDisplays
 * builds one block per account, with optional instruction text and a tappable display for each
 * input or extended field, prefills the displays from answers already stored in the payment, and
 * stacks the blocks in one large panel. Tapping a display opens the shared on-screen keyboard
 * through EditData. Its callback stores the text and schedules VerifyForNextStep, which Draw runs
 * at the end of a frame to rebuild the pulsing "!" markers on missing required fields. The pay
 * button checks required fields, packs the display texts back into AdditionalAccountSend entries
 * by each display's Tag address, merges them into the payment by ID and starts the next payment
 * stage.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using Terminal.Entities;
using Terminal.Service.Loging;
using Terminal.Logic.Payments;
using MyControls = XNA.Controls;
using Color = Microsoft.Xna.Framework.Color;
using Image = XNA.Controls.Image;
using System.Collections.Generic;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Each display's Tag holds an int array of indices into _accounts, and every method that reads
    /// or validates a display goes through that address. With two entries it is {account, field};
    /// with three it is {account, field, extended field}.
    /// </summary>
    public class AdditionalData : Screen
    {
        
        #region Singleton stack

        public static AdditionalData Instance { get; }

        /// <summary>
        /// The one instance is built here. If construction throws, the error is logged as fatal and
        /// rethrown, so the type initializer fails and the screen is never usable.
        /// </summary>
        static AdditionalData()
        {
            try
            {
                Instance = new AdditionalData();
            }
            catch (Exception ex)
            {
                Logs.AppError.Fatal(ex.ToString());
                throw;
            }
        }
        
        #endregion
        
        /// <summary>
        /// True only when all three logo textures loaded in Initialize; Draw then draws the
        /// three-part logo instead of the NoLogo atlas rectangle.
        /// </summary>
        private bool _isImg;

        private Texture2D _textureItem1;
        private Texture2D _textureItem2;
        private Texture2D _textureItem3;
        /// <summary>
        /// Source rectangle in the texture atlas, used by Draw when _isImg is false.
        /// </summary>
        private Rectangle _noLogo;
        
        /// <summary>
        /// Width of the outer panel and of each account block, and the row limit in
        /// PlacementDisplays; full-width displays are 1130 = 1170 - 2 * 20.
        /// </summary>
        private const int panelWidth = 1170;
        /// <summary>
        /// Gap used both horizontally and vertically between displays, rows and blocks.
        /// </summary>
        private const int widthSpace = 20;
        private const int heightDisplayWithTitle = 61;
        /// <summary>
        /// Added to the outer panel height after its vertical position is worked out, leaving room
        /// at the bottom for the instruction label.
        /// </summary>
        private const int buttonHeight = 65;

        
        /// <summary>
        /// Drawn and click-tested each frame in list order. Initialize adds the outer panel first
        /// and the two buttons after it, so the buttons are drawn on top.
        /// </summary>
        private readonly List<MyControls.Control> _controls;
        private readonly MyControls.ButtonZoomable _buttonToPay;
        private readonly MyControls.ButtonZoomable _buttonToHome;

        /// <summary>
        /// Alpha of the exclamation icons, moved by _step each frame to make them pulse.
        /// </summary>
        private short _density;
        private short _step;
        private MyControls.Label _labelInstruction;
        /// <summary>
        /// Every editable display in creation order; ButtonPayClick relies on this order when
        /// joining extended field texts.
        /// </summary>
        private readonly List<MyControls.DisplayWithTitle> _displays;
        /// <summary>
        /// Top-left positions of the "!" icons for required fields that are still missing, rebuilt
        /// by VerifyForNextStep.
        /// </summary>
        private readonly List<Vector2> _vectorsDestExclamanation;
        private List<AdditionalAccount> _accounts;
        /// <summary>
        /// Account answers taken from the current payment; used to prefill displays and merged with
        /// new answers in ButtonPayClick.
        /// </summary>
        private List<AdditionalAccountSend> _result;
        /// <summary>
        /// Set by the keyboard callback and invoked once at the end of Draw, so validation runs
        /// after that frame's icon loop has finished.
        /// </summary>
        private Action _syncDelegate;

        /// <summary>
        /// Only the two buttons are built here and kept across visits; everything else is rebuilt
        /// in Initialize.
        /// </summary>
        public AdditionalData() : base(InterfacePage.PaymentAdditionalData)
        {
            _controls = new List<MyControls.Control>();
            _displays = new List<MyControls.DisplayWithTitle>(5);
            _vectorsDestExclamanation = new List<Vector2>();
            
            //
            // BackButton
            //
            var img = SharedElements.Arrow;
            // The arrow sits near the left edge of the back button and is rotated 270 degrees; the
            // pay button's arrow is placed at x = 258 and rotated 90 degrees.
            img.SetPosition(30, 30);
            img.Angle = 270f;

            _buttonToHome = new MyControls.ButtonZoomable(30, 860, 320, 90, MyControls.ButtonZoomableRadius.All20)
            {
                PressedBackColor = XNA.Themes.Theme.Instance.GetUsualButtonBg(XNA.Themes.ButtonPurpose.Transparent),
                UsualBackColor = XNA.Themes.Theme.Instance.GetUsualButtonBg(XNA.Themes.ButtonPurpose.Transparent),
                PressedTextColor = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.Transparent),
                UsualTextColor = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.Transparent),
                Font = MyControls.Fonts.OpenSansBold18,
                Unit = "AdditionalData",
                Name = "Back",
            };
            img.Color = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.Transparent);
            _buttonToHome.SetText("~НАЗАД");
            _buttonToHome.SetSecondaryText("~ввод реквізитів");
            _buttonToHome.Controls.Add(img);
            _buttonToHome.HoldTimeBeforeNext = true;
            _buttonToHome.OnClickAsync += ButtonBackClick;

            //
            // NextButton
            //
            var img2 = SharedElements.Arrow;
            img2.SetPosition(258, 30);
            img2.Angle = 90f;
            _buttonToPay = new MyControls.ButtonZoomable(930, 860, 320, 90,
                MyControls.ButtonZoomableRadius.All20)
            {
                PressedBackColor = XNA.Themes.Theme.Instance.GetUsualButtonBg(XNA.Themes.ButtonPurpose.InformationalMouse),
                UsualBackColor = XNA.Themes.Theme.Instance.GetUsualButtonBg(XNA.Themes.ButtonPurpose.InformationalMouse),
                UsualTextColor = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.InformationalMouse),
                Font = MyControls.Fonts.OpenSansBold18,
                Unit = "AdditionalData",
                Name = "Pay",
            };
            img2.Color = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.InformationalMouse);
            _buttonToPay.SetText("~ДО СПЛАТИ");
            _buttonToPay.SetSecondaryText("~До внесення грошей");
            _buttonToPay.HoldTimeBeforeNext = true;
            _buttonToPay.Controls.Add(img2);
            _buttonToPay.OnClickAsync += ButtonPayClick;
        }

        /// <summary>
        /// Expects parameter to be an AdditionalAccount array. The three lists are cleared first so
        /// displays and markers from a previous visit do not stay. The buttons are added after
        /// CreateDisplays, so they follow the outer panel in _controls. Always returns true.
        /// </summary>
        internal override bool Initialize(object parameter)
        {
            _accounts = (parameter as AdditionalAccount[]).ToList();
            _result = PaymentProvider.CurrentPayment.AdditionalAccounts;
            _displays.Clear();
            _controls.Clear();
            _vectorsDestExclamanation.Clear();
            
            CreateDisplays();
            _controls.Add(_buttonToHome);
            _controls.Add(_buttonToPay);
            

            try
            {
                // Texture names are the item's image name with suffix 1, 2 or 3. _isImg is set
                // only after all three load, and any exception switches the screen to the single
                // NoLogo image.
                _textureItem1 = MyControls.LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 1);
                _textureItem2 = MyControls.LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 2);
                _textureItem3 = MyControls.LoaderTextureFont.GetTexture(PaymentProvider.Item.Image + 3);
                _isImg = true;
            }
            catch (Exception)
            {
                _noLogo = MyControls.LoaderTextureFont.GetRectangle("NoLogo");
                _isImg = false;
            }
            return true;
        }
        
        
        /// <summary>
        /// Builds each account block top to bottom, tracking the y position inside the block
        /// (height) and the block's total height (heightSummaryBlock). For example, one account
        /// with no text and two plain fields gives 20 + 61 + 20 + 61 = 162. The order counter runs
        /// across all accounts and names every display.
        /// </summary>
        private void CreateDisplays()
        {
            var panels = new List<MyControls.Panel>();
            var blockElements = new List<MyControls.Control>();
            int heightSummary = 0;
            short order = 0;
            for (short j = 0; j < _accounts.Count; j++)
            {
                AdditionalAccount additionalAccount = _accounts[j];
                
                int height = 0;
                int heightSummaryBlock = 0;
                
                blockElements.Clear();

                var inputFields = additionalAccount.AccountFields;
                    
                // The block height gets its leading gap here, while the y position gets its gap
                // after the optional instruction, so each counts the 20 once.
                heightSummaryBlock += widthSpace;

                //  instruction
                if (additionalAccount.Text?.Length > 0)
                {
                    int hInst = 0;
                    // The key holds the account ID and its index j, so two accounts with the same
                    // ID still get separate text entries.
                    string key = "~~AdditionalAccountsTextGet_" + _accounts[j].ID + "_" + j;

                    Commons.TryAddToLang(key, additionalAccount.Text, true);
                    
                    var instructionArea =
                        CreateInstructionArea(ref hInst, 1000, key, MyControls.Fonts.OpenSansBold14);
                    instructionArea.SetPosition(25, height);
                    // Each instruction takes its measured height plus 10 pixels of spacing.
                    height += 10 + hInst;
                    heightSummaryBlock += 10 + hInst;

                    blockElements.Add(instructionArea);
                }

                height += widthSpace;
                if (inputFields != null && inputFields.Length != 0)
                {
                    for (short i = 0; i < inputFields.Length; i++)
                    {
                        
                        // Instruction
                        if (inputFields[i].Instructions != null && inputFields[i].Instructions.Count == 3)
                        {
                            int hInst = 0;
                            string key = "~~GottenInputFieldsInstruction_" + _accounts[j].ID + "_" + inputFields[i].Order;
                            
                            Commons.TryAddToLang(key, inputFields[i].Instructions, true);
                            
                            var instructionArea = CreateInstructionArea(ref hInst, 1000, key, MyControls.Fonts.OpenSansBold14);
                            instructionArea.SetPosition(25, height);
                            height += 10 + hInst;
                            heightSummaryBlock += 10 + hInst;

                            blockElements.Add(instructionArea);
                        }

                        AdditionalAccountSend acc = null;

                        // Earlier answers for the same account ID, if the payment already has any;
                        // used only to prefill.
                        if (_result.Any())
                            acc = _result.FirstOrDefault(x => x.ID == _accounts[j].ID);

                        // EditableFields
                        if (inputFields[i].ExtendedFields != null && inputFields[i].ExtendedFields.Count > 0)
                        {
                            var fields = inputFields[i].ExtendedFields;
                            var resultDisplays = new List<MyControls.DisplayWithTitle>();
                            string[] resultText = null;
                            // Stored extended values are '§'-joined, and they are used only when
                            // the split gives exactly one piece per field; otherwise the displays
                            // start empty.
                            if (acc != null && !string.IsNullOrEmpty(acc.Accounts[i]))
                                resultText = acc.Accounts[i].Split('§');
                            for (short k = 0; k < fields.Count; k++)
                            {
                                int widthDisplay = 555;
                                //width = (pixel - 3 * 20)/ 2 = 555
                                if (!(fields.Count % 2 == 0 || k != fields.Count - 1) || fields.Count == 1) widthDisplay = 1130;
                                // Created at (0, 0); PlacementDisplays sets the real positions
                                // below.
                                var display = CreateDisplayWithTitle(0, 0, widthDisplay, heightDisplayWithTitle,
                                    "~~GottenInputFieldsName_" + _accounts[j].ID + "_" + inputFields[i].Order + "_ExtendedFields_" + fields[k].Order, order);
                                display.Tag = new int[] {j, i, k};
                                if (resultText != null && resultText.Length == fields.Count) display.Text = resultText[k];
                                resultDisplays.Add(display);
                                order++;
                            }

                            // Returns the height of all rows it laid out, which moves both the y
                            // position and the block height on.
                            int addedHeight = PlacementDisplays(resultDisplays, height);
                            heightSummaryBlock += addedHeight;
                            height += addedHeight;
                            blockElements.AddRange(resultDisplays);
                            _displays.AddRange(resultDisplays);
                        }
                        else
                        {
                            // A plain field gets one full-width display at x = 20 on its own row.
                            var display = CreateDisplayWithTitle(widthSpace, height, 1130, heightDisplayWithTitle,
                                "~~GottenInputFieldsName_" + _accounts[j].ID + "_" + inputFields[i].Order, order);
                            display.Tag = new int[] {j, i};
                            height += heightDisplayWithTitle;
                            heightSummaryBlock += heightDisplayWithTitle;
                            // A gap follows every plain field except the last one of the account.
                            if (inputFields.Length - 1 != i)
                            {
                                height += widthSpace;
                                heightSummaryBlock += widthSpace;
                            }

                            if (acc != null && !string.IsNullOrEmpty(acc.Accounts[i]))
                                display.Text = acc.Accounts[i];
                            
                            _displays.Add(display);
                            blockElements.Add(display);
                            order++;
                        }
                    }
                }
                
                var block = CreatePanelBlock(blockElements, panelWidth, heightSummaryBlock);
                panels.Add(block);
                heightSummary += heightSummaryBlock;
            }

            // Three extra gaps are added. The mask rectangle built from this is used only for its
            // height, which places the instruction label. Continuing the example: 162 + 60 = 222,
            // then + 65 = 287 for the outer panel height.
            heightSummary += widthSpace * 3;
            int yPos = (1024 - heightSummary - 224) / 2;
            heightSummary += buttonHeight;
            var mask = new Rectangle(30, yPos, panelWidth, heightSummary);
            // The outer panel always sits at (55, 250); yPos only affects the unused position of
            // mask.
            var panelBig = new MyControls.Panel(55, 250, panelWidth, heightSummary,
                MyControls.PanelType.WithBackgroundColor, MyControls.ButtonZoomableRadius.All40)
            {
                Color = XNA.Themes.Theme.Instance.BgColorPanelDark
            };
            
            // Blocks are stacked from y = 20, each placed directly below the previous one by its
            // own height.
            var heightCellStart = widthSpace;
            for (int i = 0; i < panels.Count; i++)
            {
                var panel = panels[i];
                panel.SetPosition(0, heightCellStart);
                heightCellStart += panel.Rect.Height;
                panelBig.Controls.Add(panel);
            }

            // The label sits 50 pixels above the panel's bottom edge, inside the space reserved by
            // buttonHeight; in the example it is at y = 237.
            _labelInstruction = new MyControls.Label(50, mask.Height - 50,
                XNA.Themes.Theme.Instance.GetLabelColor(XNA.Themes.LabelPurpose.TitleMain),
                MyControls.Fonts.OpenSansBold16);
            _labelInstruction.SetText("~Поля вводу позначені знаком \"!\" є обов'язковими для заповнення");
            panelBig.Controls.Add(_labelInstruction);
            _labelInstruction.Visibled = false;
            // Running the check once here puts markers on empty required fields as soon as the
            // screen opens.
            VerifyForNextStep();
            _controls.Add(panelBig);
            
            // The pulse restarts fully transparent and fading in on each visit.
            _step = 8;
            _density = 0;
        }

        /// <summary>
        /// Leaving the screen resets the shared keyboard so it does not stay active on the next
        /// page.
        /// </summary>
        internal override void Remove(InterfacePage nextPage)
        {
            GlobalInputWithDisplay.Reset();
        }

        /// <summary>
        /// Draws the shared header elements first, then this screen's controls, then the logo, and
        /// the markers last, so the markers appear above the displays.
        /// </summary>
        internal override void Draw(GameTime gameTime)
        {
            PanelsHelper.Title.Draw(MyControls.GraphicInstance.SpriteBatch);
            PanelsHelper.Navigation.Draw(MyControls.GraphicInstance.SpriteBatch);
            SharedElements.LabelSelectedProviderTitle.Draw(MyControls.GraphicInstance.SpriteBatch);
            SharedElements.LabelSelectedProviderDescription.Draw(MyControls.GraphicInstance.SpriteBatch);
                
            for (byte i = 0; i < _controls.Count; i++)
                _controls[i].Draw(MyControls.GraphicInstance.SpriteBatch);
            
            if (_isImg)
            {
                MyControls.GraphicInstance.SpriteBatch.Draw(
                    MyControls.LoaderTextureFont.Atlas,
                    SharedElements.LogoBackGroundDest,
                    SharedElements.LogoBackGroundSource,
                    Color.White);
                MyControls.GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                MyControls.GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                MyControls.GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
                MyControls.GraphicInstance.SpriteBatch.Draw(MyControls.LoaderTextureFont.Atlas,
                    new Vector2(SharedElements.RectDestLogo[0].X, SharedElements.RectDestLogo[0].Y), _noLogo, Color.White);
            
            // All markers share one alpha, _density, so they pulse together in an orange tint.
            for (byte i = 0; i < _vectorsDestExclamanation.Count; i++)
            {
                MyControls.GraphicInstance.SpriteBatch.Draw(
                    MyControls.LoaderTextureFont.Atlas,
                    _vectorsDestExclamanation[i],
                    MyControls.LoaderTextureFont.GetRectangle("IconExclamanation"),
                    Color.FromNonPremultiplied(255, 89, 0, _density));
            }
            
            // Alpha rises in steps of 8 from 0 to 248 and falls back to 0. The equality checks
            // work because both ends are multiples of 8 and each run starts at 0 with a step of 8.
            _density += _step;
            if (_density == 248) _step = -8;
            else if (_density == 0) _step = 8;
            _syncDelegate?.Invoke();
        }

        internal override void Update(GameTime gameTime)
        {
            // While the keyboard takes the input, no clicks reach the screen's own controls.
            if(GlobalInputWithDisplay.Update()) return;
            
            for (byte i = 0; i < _controls.Count; i++)
                _controls[i].ClickInControl();
        }
        
        /// <summary>
        /// Wraps the given controls in a transparent panel. If that throws, the error is logged as
        /// a warning and null is returned.
        /// </summary>
        private MyControls.Panel CreatePanelBlock(List<MyControls.Control> controls, int width, int height)
        {
            try
            {
                var panel = new MyControls.Panel(0, 0, width, height,
                    MyControls.PanelType.WithBackgroundColor, MyControls.ButtonZoomableRadius.All40)
                {
                    Color = Color.Transparent
                };
                foreach (var control in controls)
                    panel.Controls.Add(control);
                return panel;
            }
            catch (Exception ex)
            {
                Logs.AppError.Warning(ex.ToString());
                return null;
            }
        }

        /// <summary>
        /// Returns a transparent panel holding a label for textKey, and its height through
        /// heightInstruction; an empty key returns null and leaves heightInstruction unchanged.
        /// </summary>
        private MyControls.Panel CreateInstructionArea(ref int heightInstruction, int width, string textKey,
            SpriteFont textFont)
        {
            if (string.IsNullOrEmpty(textKey)) return null;
            
            int heightText = 0;

            // Every language value for the key is wrapped to the width and measured, so the panel
            // is tall enough for the tallest translation.
            foreach (var line in MyControls.ControlUtils.GetAllValuesByKey(textKey))
            {
                string text = MyControls.ControlHelper.TextBlockLeftAlign(line, width, textFont);
                int heightLine = (int) textFont.MeasureString(text).Y;
                if (heightLine > heightText) heightText = heightLine;
            }
            

            var instructionLabel = new MyControls.Label(0, 0, Color.White, textFont);
            // The formatter wraps whichever language is current each time the text is formatted,
            // using the same width and font as the measurement above.
            instructionLabel.SetSpecialFormatter(arg =>
                MyControls.ControlHelper.TextBlockLeftAlign(MyControls.ControlUtils.GetTextForKeyAndCurrentLang(arg), width, textFont));
            instructionLabel.SetText(textKey);

            int height = heightText;

            var panel = new MyControls.Panel(0, 0, width, height,
                MyControls.PanelType.WithBackgroundColor, MyControls.ButtonZoomableRadius.All40);
            heightInstruction = height;
            panel.Controls.Add(instructionLabel);
            panel.Color = Color.Transparent;

            return panel;
        }
        
        /// <summary>
        /// Lays displays out in rows from x = 20 and returns rows * tallest-in-row plus a gap
        /// between rows. With three displays of 555, 555 and 1130 width, row one holds the first
        /// two, the third falls into row two, and the result is 61 + 20 + 61 = 142.
        /// </summary>
        private int PlacementDisplays(List<MyControls.DisplayWithTitle> result, int posStart)
        {
            int summaryHeightNeed = 0;
            for (int i = 0; i < result.Count;)
            {
                int xStart = widthSpace;
                int maxHeight = result[i].Rect.Height;
                // With an odd count, the last display always takes a row by itself.
                if (result.Count % 2 != 0 && i == result.Count - 1)
                {
                    result[i].SetPosition(xStart, posStart);
                    i++;
                }
                else
                {
                    while (result.Count > i)
                    {
                        result[i].SetPosition(xStart, posStart);
                        if (result[i].Rect.Height > maxHeight) maxHeight = result[i].Rect.Height;
                        xStart += result[i].Rect.Width + widthSpace;
                        // The check comes after SetPosition and before i++, so the display that
                        // spills past 1170 is not counted in this row and is placed again at x =
                        // 20 in the next row. Two 555-wide displays end at exactly 1170 and still
                        // share one row.
                        if (xStart > panelWidth) break;
                        i++;
                    }
                }

                summaryHeightNeed += maxHeight;
                // No gap is added after the last row.
                if(result.Count <= i) break;
                summaryHeightNeed += widthSpace;
                posStart += maxHeight + widthSpace;
            }
    
            return summaryHeightNeed;
        }
        
        /// <summary>
        /// Builds a tappable display titled by the given text key and named by its running order
        /// number. The edit icon sits 43 pixels from the right edge, and the matching right padding
        /// keeps the text clear of it.
        /// </summary>
        private MyControls.DisplayWithTitle CreateDisplayWithTitle(int xPos, int yPos, int width, int height, string inputFieldTitleKey, short order)
        {
            var display = new MyControls.DisplayWithTitle(xPos, yPos, width, height, MyControls.LoaderTextureFont.RoundedRect313Radius15)
            {
                Unit = "AdditionalData",
                Name = order.ToString(),
                TextAlign = MyControls.Align.ToLeft,
                TitleFont = MyControls.Fonts.OpenSansBold16,
                Font = MyControls.Fonts.OpenSansBold15
            };
            
            display.BackColor = Color.FromNonPremultiplied(0, 0, 0, 50);
            display.TitleColor = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.PrimaryText);
            display.TextColor = XNA.Themes.Theme.Instance.GetLabelColor(XNA.Themes.LabelPurpose.PrimaryText);
            display.TransparencyTitleText = 1F;
            display.SetTitle(inputFieldTitleKey);
            var image = new Image(display.Rect.Width - 43, 17, MyControls.LoaderTextureFont.Atlas,
                MyControls.LoaderTextureFont.GetRectangle("IconEdit"));
            display.Controls.Add(image);
            display.PaddingRight = 43;
            // Each display's click handler opens the keyboard for that same display.
            display.OnClickSync += control => EditData(display);
            return display;
        }

        /// <summary>
        /// Resolves the display's Tag to its input field and opens the full keyboard with the
        /// current text, the field's mask, keyboard type and maximum length, and the display title
        /// as the prompt. A Tag of any other length does nothing.
        /// </summary>
        private void EditData(MyControls.DisplayWithTitle display)
        {
            int[] adrr = display.Tag as int[];
            InputField inputField;
            if (adrr.Length == 2) inputField = _accounts[adrr[0]].AccountFields[adrr[1]];
            else if (adrr.Length == 3) inputField = _accounts[adrr[0]].AccountFields[adrr[1]].ExtendedFields[adrr[2]];
            else return;
            
            string mess = display.GetTitle();
            string mask = inputField.Mask;
            InputType inputType = inputField.KeyboardType;
            ushort maxLength = inputField.MaxLength;
           
            GlobalInputWithDisplay.ActivateFullKeyboard(x =>
                {
                    string str = x.ToString(); 
                    // For fields without a mask, asterisks are stripped from the entered text before
                    // it is shown and stored.
                    display.Text = string.IsNullOrEmpty(mask) ? str.Replace("*", "") : str;
                    // Validation is not run here; it is deferred to the end of the next Draw
                    // through _syncDelegate.
                    _syncDelegate = VerifyForNextStep;
                }
                , display.Text,
                mask, mess, inputType, TypingStyles.Default, InputLang.Any, null, maxLength);
        }
        
        /// <summary>
        /// Rebuilds the "!" markers for required fields. Without a mask, a field is missing when
        /// empty or shorter than MinLength, so with MinLength 5 the text "123" gets a marker. With
        /// a mask, a field is missing when empty or still containing '*'.
        /// </summary>
        private void VerifyForNextStep()
        {
            _syncDelegate = null;
            _vectorsDestExclamanation.Clear();
            foreach (var display in _displays)
            {
                int[] adrr = display.Tag as int[];
                InputField inputField;
                if (adrr.Length == 2) inputField = _accounts[adrr[0]].AccountFields[adrr[1]];
                else if (adrr.Length == 3) inputField = _accounts[adrr[0]].AccountFields[adrr[1]].ExtendedFields[adrr[2]];
                else return;
                
                if (inputField.IsRequired)
                {
                    string mask = inputField.Mask;
                    if ((string.IsNullOrEmpty(mask) && (string.IsNullOrEmpty(display.Text) || display.Text.Length < inputField.MinLength))
                        || (!string.IsNullOrEmpty(mask) && (display.Text.Contains("*") || string.IsNullOrEmpty(display.Text))))
                        _vectorsDestExclamanation.Add(new Vector2(display.Rect.Right - 70, display.Rect.Top + 13));
                }
            }

            // The label is only ever made visible here; it is hidden again only when
            // CreateDisplays rebuilds the screen.
            if (_vectorsDestExclamanation.Any())
                _labelInstruction.Visibled = true;
        }
        
        /// <summary>
        /// Uses the same rule as VerifyForNextStep, but stops at the first missing required field.
        /// ShowWarning shows one message box for it, and the method returns false.
        /// </summary>
        private bool VerifyRequired()
        {
            foreach (var display in _displays)
            {
                int[] adrr = display.Tag as int[];
                if (adrr.Length == 2)
                {
                    InputField inputField = _accounts[adrr[0]].AccountFields[adrr[1]];
                    if (inputField.IsRequired)
                    {
                        string mask = inputField.Mask;
                        if (ShowWarning(mask, display.Text, inputField.MinLength))
                            return false;
                    }
                }
                else if (adrr.Length == 3)
                {
                    InputField inputField = _accounts[adrr[0]].AccountFields[adrr[1]].ExtendedFields[adrr[2]];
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
        /// Returns true, after showing the missing-data message box, when the text fails the same
        /// mask and MinLength rule used for the markers.
        /// </summary>
        private bool ShowWarning(string mask, string text, ushort minLen)
        {
            if ((string.IsNullOrEmpty(mask) && (string.IsNullOrEmpty(text) || text.Length < minLen))
                || (!string.IsNullOrEmpty(mask) && (text.Contains("*") || string.IsNullOrEmpty(text))))
            {
                MyControls.MessageBox.Show(SharedElements.MessageBoxTitle, "~Відсутні обов'язкові дані"); 
                return true;
            }

            return false;
        }
        
        
        /// <summary>
        /// Resets the exact amount calculation, then returns to the numeric keyboard page if the
        /// item's Types contain 7, otherwise to the main fields page.
        /// </summary>
        private void ButtonBackClick(MyControls.Control control)
        {
            CalcExactlyAmount.Reset();
            
            InterfaceSettings.SetCurentPage(PaymentProvider.Item.Types.Contains((short)7) ? InterfacePage.PaymentNumericKeyboard :  InterfacePage.PaymentMainFields);
        }

        /// <summary>
        /// Validation runs only when markers exist, so it relies on the markers being current. An
        /// answer entry is then built for each account and merged into the payment, which moves to
        /// the next stage.
        /// </summary>
        private void ButtonPayClick(MyControls.Control control)
        {

            if (_vectorsDestExclamanation.Any())
            {
                if (!VerifyRequired()) return;
            }
            
            // One send entry per account in _accounts order, so a Tag's first index points
            // straight at it. Accounts has one slot per field, or zero slots when AccountFields is
            // null.
            AdditionalAccountSend[] Result = new AdditionalAccountSend[_accounts.Count];
            for (byte count = 0; count < _accounts.Count; count++)
            {
                AdditionalAccount acc = _accounts[count];
                Result[count] = new AdditionalAccountSend();
                Result[count].Id = acc.Id;
                Result[count].ID = acc.ID;
                Result[count].Type = acc.Type;
                Result[count].Cheques = acc.Condition?.Cheques;
                Result[count].Accounts = new string[acc.AccountFields?.Length ?? 0];
            }
            
            foreach (MyControls.DisplayWithTitle display in _displays)
            {
                // A display that was never filled is stored as an empty string instead of null.
                if (display.Text == null) display.Text = "";
                int[] adrr = display.Tag as int[];
                if (adrr.Length == 2) Result[adrr[0]].Accounts[adrr[1]] = display.Text;
                else if (adrr.Length == 3)
                {
                    // Extended field texts are joined with '§' in display creation order, which is
                    // their k order, so CreateDisplays can split them back on a later visit; "A",
                    // "B", "C" become "A§B§C".
                    if (Result[adrr[0]].Accounts[adrr[1]] == null)
                        Result[adrr[0]].Accounts[adrr[1]] = display.Text;
                    else Result[adrr[0]].Accounts[adrr[1]] += "§" + display.Text;
                }
            }

            foreach (var additionalAccount in Result)
            {
                // Accounts are merged by ID. An entry of the same ID is replaced, and a new ID is
                // appended. Entries already in the payment for other IDs are kept.
                if (_result.All(x => x.ID != additionalAccount.ID))
                    _result.Add(additionalAccount);
                else
                {
                    int idx = _result.FindIndex(x => x.ID == additionalAccount.ID);
                    _result[idx] = additionalAccount;
                }
            }
            
            // The merged list is written back, and a new PaymentLogic is built over the updated
            // payment.
            PaymentProvider.CurrentPayment.AdditionalAccounts = _result;
            PaymentProvider.PaymentLogic = new PaymentLogic(PaymentProvider.CurrentPayment);
            // If the item's Types contain 3, the screen switches to the waiting page, pauses 100
            // ms and asks about the exact amount there; otherwise the validator is started
            // directly.
            if (PaymentProvider.Item.Types.Contains((short)3))
            {
                InterfaceSettings.SetCurentPage(InterfacePage.PaymentWaiting);
                Thread.Sleep(100);
                Waiting.Instance.AskAboutExactlyAmount();
            }
            else Engine.Equipment.Instance.StartValidator();
        }
    }
}
