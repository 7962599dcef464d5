/*
 * A payment row for a scrollable list: a rounded background built from atlas pieces, a provider
 * logo, requisites, amount and checkbox buttons, and an optional additions or copy button.
 * ClickInControl passes clicks to the child buttons, whose handlers raise the public events or
 * callbacks. While the limit highlight is on, a handled click only clears the highlight. Dragging
 * the logo moves the row vertically within fixed bounds when the parent allows moving. SwitchOff*,
 * AddLabel0fee and DeleteLabel0fee only store actions that the next Draw carries out, and Draw
 * also pulses the highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace XNA.Controls {
    public class PaymentPanel : Control {
        /// <summary>
        /// Mouse Y seen at the last drag step; 0 means no drag has started, so CanMove begins a new
        /// one.
        /// </summary>
        int _curentPosMouseY;
        /// <summary>
        /// Row Y recorded when a drag began; a non-zero value tells ClickInControl that a drag has
        /// to be finished.
        /// </summary>
        int _oldPosY;

        private string _checkId;
        /// <summary>
        /// Number of background pieces that Draw and Offset walk in _rectSourcePanel and
        /// _rectDestPanel: 7, 1 or 4, depending on the panel type.
        /// </summary>
        private readonly byte _partsPanelCount;
        public AllowDirectionMoving _position;
        /// <summary>
        /// Upper Y limit used by CanMove: an upward drag must keep Rect.Y above this value.
        /// </summary>
        private readonly int _panelsShift;
        /// <summary>
        /// Four 3-pixel strips just outside Rect (left, top, right, bottom), kept aligned with the
        /// row by Offset.
        /// </summary>
        private readonly Rectangle[] _rectDestFound;
        private Rectangle[] _rectDestPanel;
        private Rectangle[] _rectSourcePanel;
        private ProviderButton _xButton;
        private ButtonZoomable _buttonAdditions;
        private ButtonZoomable _buttonRequisites;
        private ButtonZoomable _buttonAmount;
        private ButtonZoomable _buttonCheckBox;
        private ButtonZoomable _buttonCopy;
        /// <summary>
        /// Pending removal of the copy or additions button, run at the end of Draw. It is a single
        /// slot, so a later SwitchOff call replaces a pending one.
        /// </summary>
        private Action _removeButAdditional;
        private ExtendedCheckBox _checkBox;
        private Rectangle _directedRegion;
        /// <summary>
        /// Corners of Rect, tested against DirectedRegion to decide visibility; Offset rebuilds
        /// them after every move.
        /// </summary>
        private Point[] _regionScope;
        /// <summary>
        /// While true, Draw pulses the amount button's colour, and the next handled click only
        /// clears this flag.
        /// </summary>
        private bool _isHighlightedForLimit = false;
        private static readonly Color _mainButtonsColor = Color.FromNonPremultiplied(0, 0, 0, 127);
        private static readonly Color _highLightForLimit = Color.Red;
        /// <summary>
        /// Pulse phase from 0 to 1; at a step of 0.03 it takes 34 Draw calls to pass 1, after which
        /// the step flips sign.
        /// </summary>
        private float _lerpPosition = 0f;
        private float _lerpStep = 0.03f;
        /// <summary>
        /// One-shot action run and then cleared by the next Draw.
        /// </summary>
        private Action _invokationLabel0fee;
        /// <summary>
        /// Three shared atlas images at x 16, 31 and 46; SwitchOnAttachments adds clones of them to
        /// its button, never the shared instances.
        /// </summary>
        private static Image _image1 = new Image(16, 31, 8, 8, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("RadioButtonFlag"));
        private static Image _image2 = new Image(31, 31, 8, 8, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("RadioButtonFlag"));
        private static Image _image3 = new Image(46, 31, 8, 8, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("RadioButtonFlag"));
        private static Image _imageCopy = new Image(16, 16, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconCopy"));
        public event Action<PaymentPanel> OnChangeRequisites;

        public event Action<PaymentPanel> OnRequestToSetAmount;

        public event Action<bool> OnCheckChanged;
        // Нажатие на реквизиты, когда их нельзя менять (DisableEditDetails): показать подробности.
        public event Action<PaymentPanel> OnShowDetails;
        /// <summary>
        /// Shared by all panels and set through SetTextureFor0fee; it must be set before a Draw
        /// runs an action stored by AddLabel0fee.
        /// </summary>
        public static Texture2D _label0fee;
        public string TotalAmount { get; set; }

        public string[] Requisites { get; set; }

        public string Comission { get; set; }

        public int ItemId { get; set; }

        public bool DisableEditDetails { get; set; }

        public bool Found { get; set; } = false;

        /// <summary>
        /// Reads false and ignores writes while SetData has not yet created the checkbox.
        /// </summary>
        public bool Selected {
            get => _checkBox != null && _checkBox.Checked;
            set {
                if (_checkBox != null)
                    _checkBox.Checked = value;
            }
        }

        /// <summary>
        /// Setting the region also rebuilds _regionScope from the current Rect, so Rect must
        /// already be set.
        /// </summary>
        public Rectangle DirectedRegion {
            get => _directedRegion;
            set {
                _directedRegion = value;
                _regionScope = new Point[] {
                    new Point(Rect.X, Rect.Y),
                    new Point(Rect.X + Rect.Width, Rect.Y),
                    new Point(Rect.X + Rect.Width, Rect.Y + Rect.Height),
                    new Point(Rect.X, Rect.Y + Rect.Height)
                };
            }
        }

        /// <summary>
        /// Order matters: the requisites and amount buttons are created before SetData, because
        /// FormatText reads _buttonRequisites.Font and SetData writes to _buttonAmount.
        /// </summary>
        public PaymentPanel(int x, int y, int itemId, string image, string[] images, uint interval, string nameUA, string nameRU, string nameENG,
            string[] requisites, string description, short[] itemIdTypes, PaymentPanelType panelType, string checkId, bool fromTextBasket, string[] substitution = null) {
            _panelsShift = 125;
            Rect = new Rectangle(x, y, 1170, 100);
            _rectSourcePanel = LoaderTextureFont.RoundedRect313Radius20;
            // Alone draws all 7 rounded-rect pieces inside a 90-pixel area starting 10 pixels
            // lower. Middle stretches piece 3 alone over the whole Rect. End keeps pieces 3 to 6
            // as the bottom of a rounded block.
            switch (panelType) {
                case PaymentPanelType.Alone:
                    _rectDestPanel = ControlHelper.SpliteRect313Destination(new Rectangle(x, y + 10, 1170, 90), 20);
                    _partsPanelCount = 7;
                    break;
                case PaymentPanelType.Middle:
                    _partsPanelCount = 1;
                    _rectSourcePanel = new Rectangle[] { _rectSourcePanel[3] };
                    _rectDestPanel = new Rectangle[] { Rect };
                    break;
                case PaymentPanelType.End:
                    _partsPanelCount = 4;
                    _rectSourcePanel = new Rectangle[] { _rectSourcePanel[3], _rectSourcePanel[4], _rectSourcePanel[5], _rectSourcePanel[6] };
                    _rectDestPanel = ControlHelper.SpliteRect313Destination(Rect, 20);
                    _rectDestPanel = new Rectangle[] {
                        _rectDestPanel[3],
                        _rectDestPanel[4],
                        _rectDestPanel[5],
                        _rectDestPanel[6]
                    };
                    // The first End piece is pulled up to the row's top and made 20 pixels taller,
                    // so it starts at the row's edge.
                    _rectDestPanel[0].Y = Rect.Y;
                    _rectDestPanel[0].Height += 20;
                    break;
            }

            // Besides setting the default region, this builds _regionScope, which
            // RectInDirectedRegion and Offset rely on.
            DirectedRegion = GraphicInstance.Window;

            _rectDestFound = new Rectangle[4];
            _rectDestFound[0] = new Rectangle(x - 3, y, 3, Rect.Height);
            _rectDestFound[1] = new Rectangle(x, y - 3, Rect.Width, 3);
            _rectDestFound[2] = new Rectangle(x + Rect.Width, y, 3, Rect.Height);
            _rectDestFound[3] = new Rectangle(x, y + Rect.Height, Rect.Width, 3);

            _buttonRequisites = new ButtonZoomable(x + 134, y + 20, 682, 70, ButtonZoomableRadius.RoundedRect10) {
                Name = "Details",
                Unit = "PaymentPanel",
                Font = Fonts.OpenSans19,
                Align = Align.Left
            };
            _buttonRequisites.OnClickAsync += Requisites_OnClick;
            _buttonRequisites.UsualBackColor = _mainButtonsColor;
            _buttonRequisites.PressedBackColor = Color.FromNonPremultiplied(255, 255, 255, 127);
            _buttonRequisites.UsualTextColor = Color.White;
            _buttonRequisites.PressedTextColor = Color.Black;

            _buttonAmount = new ButtonZoomable(x + 834, y + 20, 150, 70, ButtonZoomableRadius.RoundedRect10) {
                Name = "Amount",
                Unit = "PaymentPanel",
                Font = Fonts.OpenSans19
            };
            _buttonAmount.OnClickAsync += Amount_OnClick;
            _buttonAmount.UsualBackColor = _mainButtonsColor;
            _buttonAmount.UsualTextColor = Color.White;
            _buttonAmount.PressedBackColor = Color.FromNonPremultiplied(255, 255, 255, 127);
            _buttonAmount.PressedTextColor = Color.Black;

            // SetData creates the logo, the checkbox button and the checkbox, so they exist only
            // after this call.
            SetData(itemId, image, images, interval, nameUA, nameRU, nameENG, requisites, description, itemIdTypes, panelType, checkId, fromTextBasket, substitution);

            // The requisites button, logo and checkbox are not in Controls; Draw, ClickInControl
            // and Offset handle them one by one.
            Controls.Add(_buttonAmount);
            Controls.Add(_buttonCheckBox);
        }

        /// <summary>
        /// Setting a value also enables the logo button, so _xButton must exist; SetData creates it
        /// before assigning "0".
        /// </summary>
        public string DesiredAmount {
            get => _buttonAmount.GetText();
            set {
                _buttonAmount.SetText(value);
                _xButton.Enabled = true;
            }
        }

        /// <summary>
        /// Draw then pulses the amount button towards red until a click on one of the row's buttons
        /// or StopHighLight clears the flag.
        /// </summary>
        public void StartHighLight() {
            _isHighlightedForLimit = true;
        }

        /// <summary>
        /// Clears the flag and restores the amount colour inside Task.Run; any exception is logged
        /// as a warning, not thrown.
        /// </summary>
        public async Task StopHighLight() {
            await Task.Run(() => {
                try {
                    _isHighlightedForLimit = false;
                    _buttonAmount.UsualBackColor = Color.FromNonPremultiplied(0, 0, 0, 127);
                } catch (Exception ex) {
                    Terminal.Service.Loging.Logs.AppError.Warning(ex.ToString());
                }
            });
        }

        /// <summary>
        /// Rebuilds the logo, checkbox button and checkbox at positions taken from the current
        /// Rect, resets the amounts to "0", and renames the buttons after checkId.
        /// </summary>
        public void SetData(int itemId, string image, string[] images, uint interval, string nameUA, string nameRU, string nameENG,
            string[] requisites, string description, short[] itemIdTypes, PaymentPanelType panelType, string checkId, bool fromTextBasket, string[] substitution = null) {
            _checkId = checkId;

            ItemId = itemId;
            if (itemId == 2638)
                _buttonRequisites.Align = Align.Left;

            // With an images array the logo cycles through it at the given interval; otherwise it
            // shows the single image.
            _xButton = images != null ? new ProviderButton(Rect.X + 10, Rect.Y + 20, images, interval, "miniature_" + itemId.ToString(), true, nameUA) : new ProviderButton(Rect.X + 10, Rect.Y + 20, image, "miniature_" + itemId.ToString(), true, nameUA);
             
            _xButton.Name = "LogoProvider";
            _xButton.Unit = "PaymentPanel";

            Comission = "";
            DesiredAmount = "0";
            TotalAmount = "0";

            _buttonRequisites.Name = "details_" + checkId;
            // The substitution text goes to HideData and the real requisites to SetText, both
            // through FormatText, and either call can switch the button to the smaller font.
            if (substitution != null)
                _buttonRequisites.HideData(FormatText(substitution, description, fromTextBasket));
            _buttonRequisites.SetText(FormatText(requisites, description, fromTextBasket));

            // For StripName providers the requisites button is disabled and Requisites holds just
            // the name: nameUA when not empty, otherwise nameRU.
            if (!itemIdTypes.Contains((short)ProviderIdTypes.StripName)) {
                _buttonRequisites.Enabled = true;
                Requisites = requisites;
            } else {
                _buttonRequisites.Enabled = false;
                Requisites = (!string.IsNullOrEmpty(nameUA) ? new string[] { nameUA } : new string[] { nameRU });
            }

            _buttonAmount.Name = "Amount_" + checkId;
            _buttonAmount.Enabled = true;

            _buttonCheckBox = new ButtonZoomable(Rect.X + 1090, Rect.Y + 20, 70, 70, ButtonZoomableRadius.RoundedRect10) { Name = "CheckBox", Unit = "PaymentPanel" };
            _buttonCheckBox.OnClickAsync += OnChecked;
            _buttonCheckBox.UsualBackColor = Color.FromNonPremultiplied(0, 0, 0, 127);
            _buttonCheckBox.PressedBackColor = Color.FromNonPremultiplied(255, 255, 255, 127);

            // The copy and additions buttons are renamed only if an earlier SwitchOnCopy or
            // SwitchOnAttachments created them.
            if(_buttonCopy != null)
                _buttonCopy.Name = "MultiplyPayments_" + checkId;
            if(_buttonAdditions != null)
                _buttonAdditions.Name = "Additions_" + checkId;

            // Placed at +1105, +35, which is inside the 70×70 checkbox button at +1090, +20.
            _checkBox = new ExtendedCheckBox(Rect.X + 10 + 1095, Rect.Y + 35, false);
        }

        /// <summary>
        /// Either clears the highlight or toggles the checkbox, logs the new state and raises
        /// OnCheckChanged with it.
        /// </summary>
        private void OnChecked(Control control) {
            if (_isHighlightedForLimit) {
                _isHighlightedForLimit = false;
                _buttonAmount.UsualBackColor = _mainButtonsColor;
            } else {
                _checkBox.Checked = !_checkBox.Checked;
                Terminal.Service.Loging.Logs.Payments.Info(_checkId + " {0} в корзине", _checkBox.Checked ? "выбран" : "снят");
                OnCheckChanged?.Invoke(_checkBox.Checked);
            }
        }

        /// <summary>
        /// The amount request is raised only for a positive ItemId.
        /// </summary>
        void Amount_OnClick(Control control) {
            if (_isHighlightedForLimit) {
                _isHighlightedForLimit = false;
                _buttonAmount.UsualBackColor = _mainButtonsColor;
            } else if(ItemId > 0)
                OnRequestToSetAmount?.Invoke(this);
        }

        /// <summary>
        /// Creates the button only once while it is in Controls; a later call with a different
        /// callback keeps the first callback.
        /// </summary>
        public void SwitchOnAttachments(Action<PaymentPanel> callback) {
            if (!Controls.Contains(_buttonAdditions)) {
                // Coordinates are relative to the row: Controls.Add below shifts the button by
                // Rect, so it sits inside its row wherever the row is.
                _buttonAdditions = new ButtonZoomable(1002, 20, 70, 70, ButtonZoomableRadius.RoundedRect10);
                _buttonAdditions.Controls.Add(_image1.Clone());
                _buttonAdditions.Controls.Add(_image2.Clone());
                _buttonAdditions.Controls.Add(_image3.Clone());
                _buttonAdditions.Name = "Additions";
                _buttonAdditions.Unit = "PaymentPanel";
                _buttonAdditions.UsualBackColor = Color.FromNonPremultiplied(0, 0, 0, 127);
                _buttonAdditions.PressedBackColor = Color.FromNonPremultiplied(255, 255, 255, 127);
                _buttonAdditions.OnClickSync += (Control obj) => {
                    if (_isHighlightedForLimit) {
                        _isHighlightedForLimit = false;
                        _buttonAmount.UsualBackColor = _mainButtonsColor;
                    } else callback.Invoke(this);
                };
                
                Controls.Add(_buttonAdditions);
            }
        }

        public void SwitchOnCopy(Action<PaymentPanel> callback) {
            if (!Controls.Contains(_buttonCopy)) {
                // Uses the same 1002, 20 slot as the additions button, so both drawn at once would
                // overlap.
                _buttonCopy = new ButtonZoomable(1002, 20, 70, 70, ButtonZoomableRadius.RoundedRect10);
                _buttonCopy.Controls.Add(_imageCopy.Clone());
                _buttonCopy.Unit = "PaymentPanel";
                _buttonCopy.Name = "MultiplyPayments";
                _buttonCopy.UsualBackColor = Color.FromNonPremultiplied(0, 0, 0, 127);
                _buttonCopy.OnClickSync += (Control obj) => {
                    if (_isHighlightedForLimit) {
                        _isHighlightedForLimit = false;
                        _buttonAmount.UsualBackColor = _mainButtonsColor;
                    } else callback.Invoke(this);
                };
            
                Controls.Add(_buttonCopy);
            }
        }

        /// <summary>
        /// The removal runs at the end of the next Draw, after Draw has finished looping over
        /// Controls.
        /// </summary>
        public void SwitchOffCopy() {
            _removeButAdditional = RemoveButtonCopy;
        }

        private void RemoveButtonCopy() {
            // The field is cleared first, so the removal runs once.
            _removeButAdditional = null;
            Controls.Remove(_buttonCopy);
        }

        public void SwitchOffAttachments() {
            _removeButAdditional = RemoveButtonAdditional;
        }

        private void RemoveButtonAdditional() {
            _removeButAdditional = null;
            Controls.Remove(_buttonAdditions);
        }

        /// <summary>
        /// Builds the requisites text from the requisites lines and the description, within about
        /// 650 pixels. The measure is the length of the size vector, so height counts as well as
        /// width. It may also switch the button to OpenSans14.
        /// </summary>
        string FormatText(string[] requisites, string description, bool fromTextBasket) {
            string text;
            List<string> lines = new List<string>(5);

            // A single requisite from the text basket keeps its line breaks; otherwise line breaks
            // become spaces and carriage returns are dropped.
            if (requisites != null)
                foreach (var item in requisites)
                    if(fromTextBasket && requisites.Length == 1)
                        lines.Add(item);
                    else
                        lines.Add(item.Replace('\n', ' ').Replace("\r", string.Empty));

            if(!string.IsNullOrEmpty(description))
                lines.Add(description.Replace('\n', ' ').Replace("\r", string.Empty));

            var sb = new StringBuilder(150);

            var moveOneLine = false;
            // Dense case: one line wider than 650 in the current font, or more than 2 lines once
            // embedded breaks are counted. Example: two requisites plus a description give 3 lines
            // and take this branch. The current font may already be OpenSans14 from an earlier
            // call.
            if (lines.Any(x => _buttonRequisites.Font.MeasureString(x).X > 650) || (lines.Count + lines.Count(x => x.Contains('\n'))) > 2) {
                _buttonRequisites.Font = Fonts.OpenSans14;
                text = string.Join(" | ", lines);
                if (Fonts.OpenSans14.MeasureString(text).Length() > 650) {
                    foreach (var item in text) {
                        sb.Append(item);
                        // Wrapping starts after more than 50 characters; the first overflow breaks
                        // the line, and the second truncates and stops.
                        if (sb.Length > 50 && Fonts.OpenSans14.MeasureString(sb.ToString()).Length() > 650) {
                            if (!moveOneLine) {
                                // The break goes in two characters before the end, so the last two
                                // appended characters move to the next line.
                                sb.Insert(sb.Length - 2, '\n');
                                moveOneLine = true;
                            } else {
                                // The last three characters are replaced with "...", keeping the
                                // length the same.
                                sb = sb.Remove(sb.Length - 3, 3).Append("...");
                                break;
                            }
                        }
                    }
                    text = sb.ToString();
                }
            } else {
                // Exactly two lines: each one too long is wrapped the same way. moveOneLine is
                // shared, so only the first overflow among both lines gets a break and a later one
                // is truncated.
                if (lines.Count == 2) {
                    _buttonRequisites.Font = Fonts.OpenSans14;
                    for (byte i = 0; i < lines.Count; i++)
                    {
                        if(Fonts.OpenSans14.MeasureString(lines[i]).Length() > 650)
                        {
                            sb.Clear();
                            foreach(var item in lines[i])
                            {
                                sb.Append(item);
                                if(sb.Length > 50 && Fonts.OpenSans14.MeasureString(sb.ToString()).Length() > 650)
                                {
                                    if(!moveOneLine)
                                    {
                                        sb.Insert(sb.Length - 2, '\n');
                                        moveOneLine = true;
                                    }
                                    else
                                    {
                                        // This removes only two characters before "...".
                                        sb = sb.Remove(sb.Length - 3, 2).Append("...");
                                        break;
                                    }
                                }
                            }
                            lines[i] = sb.ToString();
                        }
                    }

                    text = string.Join(" | ", lines);
                    // If the joined text is still too long, the two lines are stacked with a line
                    // break instead.
                    if (Fonts.OpenSans14.MeasureString(text).Length() > 650) {
                        text = string.Join("\n", lines);
                    }
                } else {
                    // With no requisites and no description, lines is empty and the text is empty.
                    text = lines.Count > 0 ? lines[0] : string.Empty;
                }
            }

            return text;
        }

        /// <summary>
        /// The highlight comes first, then read-only details open OnShowDetails, then editable
        /// requisites raise OnChangeRequisites for a positive ItemId.
        /// </summary>
        private void Requisites_OnClick(Control control) {
            if (_isHighlightedForLimit) {
                _isHighlightedForLimit = false;
                _buttonAmount.UsualBackColor = _mainButtonsColor;
            } else if (DisableEditDetails)
                OnShowDetails?.Invoke(this);
            else if(ItemId > 0)
                OnChangeRequisites?.Invoke(this);
        }

        public override void Draw() {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Draws only if a corner of the row lies in DirectedRegion. The background goes first,
        /// then Controls, then the requisites, checkbox and logo on top. Pending actions and the
        /// pulse run even when the row is off screen.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch) {
            if (RectInDirectedRegion()) {
                for (byte i = 0; i < _partsPanelCount; i++)
                    spriteBatch.Draw(LoaderTextureFont.Atlas, _rectDestPanel[i], _rectSourcePanel[i], Themes.Theme.Instance.ListBoxBackColor);

                for (byte i = 0; i < Controls.Count; i++)
                    Controls[i].Draw(spriteBatch);

                _buttonRequisites.Draw(spriteBatch);
                _checkBox.Draw(spriteBatch);
                _xButton.Draw(spriteBatch);
            }

            if (_removeButAdditional != null)
                _removeButAdditional();

            if (_invokationLabel0fee != null) {
                _invokationLabel0fee();
                _invokationLabel0fee = null;
            }

            // The amount colour moves 0.03 per frame between the normal and red colours, and the
            // step reverses at 1 and at 0.
            if (_isHighlightedForLimit) {
                _buttonAmount.UsualBackColor = Color.Lerp(_mainButtonsColor, _highLightForLimit, _lerpPosition);
                _lerpPosition += _lerpStep;
                if (_lerpPosition > 1) {
                    _lerpPosition = 1f;
                    _lerpStep *= -1;
                } else if (_lerpPosition < 0) {
                    _lerpPosition = 0f;
                    _lerpStep = Math.Abs(_lerpStep);
                }
            }
        }

        /// <summary>
        /// Handles clicks only for a visible row whose top lies strictly between 115 and 800. It
        /// returns true only when a logo press drags the row.
        /// </summary>
        public override bool ClickInControl() {
            if (RectInDirectedRegion() && Rect.Y > 115 && Rect.Y < 800) {
                for (byte i = 0; i < Controls.Count; i++)
                    Controls[i].ClickInControl();
            
                // With DisableEditDetails set and no OnShowDetails subscriber, the requisites
                // button gets no clicks at all.
                if(!DisableEditDetails || OnShowDetails != null)
                    _buttonRequisites.ClickInControl();

                if (Parent != null)
                    if (Parent.EnableMoving)
                        if (_xButton.ClickInControl()) {
                            CanMove();
                            return true;
                        }

                // Any call without a logo drag resets the tracker, so the next logo press starts a
                // new drag.
                _curentPosMouseY = 0;
                // A drag was in progress. If the mouse is outside the 114×75 logo area at the
                // row's top-left, the row goes back to x 50 and its start Y, and the move is
                // cancelled.
                if (_oldPosY != 0) {
                    if (!new Rectangle(Rect.X, Rect.Y, 114, 75).Contains(new Point(InputManager.Instance.MouseState.X, InputManager.Instance.MouseState.Y))) {
                        SetPosition(50, _oldPosY);
                        CancelMove();
                    }
                    _oldPosY = 0;
                }
            }

            return false;
        }

        /// <summary>
        /// Same text update as SetData, without the StripName check and without changing
        /// Requisites.
        /// </summary>
        public void UpdateButtonDetails(string[] details, string[] substitution, string description, bool fromTextBasket)
        {
            if (substitution != null)
                _buttonRequisites.HideData(FormatText(substitution, description, fromTextBasket));
            _buttonRequisites.SetText(FormatText(details, description, fromTextBasket));
        }

        /// <summary>
        /// A row counts as visible only if at least one of its four corners lies inside the region.
        /// </summary>
        bool RectInDirectedRegion() {
            if (DirectedRegion.Contains(_regionScope[0]) || DirectedRegion.Contains(_regionScope[1]) || DirectedRegion.Contains(_regionScope[2]) || DirectedRegion.Contains(_regionScope[3]))
                return true;
            return false;
        }

        /// <summary>
        /// The first call records the start Y and mouse Y and calls BeginMove; later calls move the
        /// row by the mouse delta since the previous call.
        /// </summary>
        void CanMove() {
            if (_curentPosMouseY == 0) {
                _oldPosY = Rect.Y;
                _curentPosMouseY = InputManager.Instance.MouseState.Y;
                BeginMove();
            } else {
                var offsetY = (InputManager.Instance.MouseState.Y - _curentPosMouseY);

                // An upward move must keep Rect.Y above 125, and a downward one below 770.
                // Example: at Y 130 an upward delta of -10 gives 120, so the row stays put.
                if ((Rect.Y + offsetY > _panelsShift && offsetY < 0) || (Rect.Y + offsetY < 770 && offsetY > 0))
                    Offset(0, offsetY);

                // The tracker updates even when the move was refused, so the refused delta is
                // dropped, not stored up.
                _curentPosMouseY = InputManager.Instance.MouseState.Y;
            }
        }

        /// <summary>
        /// Turns an absolute position into a relative move, so every part moves through Offset.
        /// </summary>
        public override void SetPosition(int x, int y) {
            Offset(x - Rect.X, y - Rect.Y);
        }

        /// <summary>
        /// Every drawn part is shifted, and then the corners are rebuilt so visibility follows the
        /// new Rect.
        /// </summary>
        public override void Offset(int x, int y) {
            Rect.Offset(x, y);

            for (byte i = 0; i < Controls.Count; i++)
                Controls[i].Offset(x, y);

            _buttonRequisites.Offset(x, y);
            _xButton.Offset(x, y);

            for (byte i = 0; i < 4; i++)
                _rectDestFound[i].Offset(x, y);

            for (byte i = 0; i < _partsPanelCount; i++)
                _rectDestPanel[i].Offset(x, y);

            _checkBox.Offset(x, y);

            UpdateRegionScope();
        }

        void UpdateRegionScope() {
            _regionScope = new Point[] {
                    new Point(Rect.X, Rect.Y),
                    new Point(Rect.X + Rect.Width, Rect.Y),
                    new Point(Rect.X + Rect.Width, Rect.Y + Rect.Height),
                    new Point(Rect.X, Rect.Y + Rect.Height)
                };
        }

        /// <summary>
        /// Builds a separate Panel at origin 0,0 that copies this row's look, with buttons 10
        /// pixels higher and the inverse of the theme colour. The copy button is not copied.
        /// </summary>
        public Panel CreateFake() {
            var panel = new Panel(0, 0, 1170, 90, PanelType.RoundedRect15, ButtonZoomableRadius.RoundedRect15) {
                Color = ControlHelper.GetInverse(Themes.Theme.Instance.ListBoxBackColor)
            };

            var textures = _xButton.GetTextures();
            // With textures, the first is drawn large and the second and third as small squares
            // stacked beside it, so at least three textures are read.
            if (textures != null) {
                var image1 = new Image(10, 11, 70, 68, textures[0], new Rectangle(0, 0, 128, 128));
                var image2 = new Image(80, 11, 34, 34, textures[1], new Rectangle(0, 0, 64, 64));
                var image3 = new Image(80, 45, 34, 34, textures[2], new Rectangle(0, 0, 64, 64));

                panel.Controls.Add(image1);
                panel.Controls.Add(image2);
                panel.Controls.Add(image3);
            }

            var details = (ButtonZoomable)_buttonRequisites.Clone();
            details.SetPosition(134, 10);
            panel.Controls.Add(details);

            var amount = (ButtonZoomable)_buttonAmount.Clone();
            amount.SetPosition(834, 10);
            panel.Controls.Add(amount);

            if (_buttonAdditions != null) {
                var additions = (ButtonZoomable)_buttonAdditions.Clone();
                additions.SetPosition(1002, 10);
                panel.Controls.Add(additions);
            }

            var checkBox = new ExtendedCheckBox(1105, 26, false) {
                CheckColor = Color.Black,
                Checked = _checkBox.Checked
            };
            var check = (ButtonZoomable)_buttonCheckBox.Clone();
            check.SetPosition(1090, 10);
            // The copied checkbox button toggles its own checkbox and then runs OnChecked on this
            // row.
            check.OnClickAsync += (Control control) => {
                checkBox.Checked = !checkBox.Checked;
                OnChecked(control);
            };
            panel.Controls.Add(check);

            panel.Controls.Add(checkBox);

            return panel;
        }

        /// <summary>
        /// The badge is built at the next Draw, at 70% of the texture size near the logo's right
        /// edge. Example: an 80-pixel texture gives a 56-pixel image, and the "0%" label starts at
        /// width − 56 + 25.
        /// </summary>
        public void AddLabel0fee() {
            _invokationLabel0fee = () => {
                var image = new Image(_xButton.Rect.Width - 54, 0, (int)(_label0fee.Width * 0.7f), (int)(_label0fee.Height * 0.7f), _label0fee, _label0fee.Bounds);
                image.Color = new Color(212, 84, 83);
                _xButton.Controls.Add(image);

                var text = new Label(_xButton.Rect.Width - (int)(_label0fee.Width * 0.7f) + 25, -2, Themes.Theme.Instance.GetUsualButtonText(Themes.ButtonPurpose.Popular), Fonts.OpenSansSemiBold13);
                text.SetText("0%");
                _xButton.Controls.Add(text);
            };
        }

        public void DeleteLabel0fee() {
            // Clearing removes every child of the logo button, not only the badge.
            _invokationLabel0fee = () => _xButton.Controls.Clear();
        }

        /// <summary>
        /// Static, so one texture serves the badges of all panels.
        /// </summary>
        public static void SetTextureFor0fee(Texture2D texture) {
            _label0fee = texture;
        }
    }
}
