/*
 * An amount-entry screen with two displays, total and credited, and a numeric pad. Only one
 * display is selected at a time, and the decimal-point key is enabled only while that display has
 * no point yet. Keypresses are raised through OnClick for the caller, which works out the other
 * amounts and returns them through UpdateResult. The selection is kept in step with
 * Control.FocusedTextEditor by the display click handlers, by TextBoxTotalEnable and by Actived.
 * The OK button raises OnExit.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using XNA.Themes;

namespace XNA.Controls
{
    public enum SelectedAmount
    {
        /// <summary>
        /// Credited is 0 and Total is 1, so CreditedAmount equals Total and TotalAmount equals
        /// Credited. Comparing SelectedDisplay against either name of a pair gives the same result,
        /// and a switch cannot list a name together with its alias.
        /// </summary>
        Credited = 0,
        Total,
        // The screens name the amount that is worked out: the total while the credited display
        // is typed into, the credited amount while the total is.
        CreditedAmount = Total,
        TotalAmount = Credited
    }

    public class CalculatorBig : Control
    {
        private ButtonZoomable _butClose;
        private Panel _panel;
        private Panel _panelInstruction;
        private Panel _panelInfo;
        private Panel _panelFee;

        private NumPad _numpad;
        private Display _displayTotal;
        private Display _displayCredit;

        private Display _displaySelected;
        private Label _labelTotal;
        private Label _labelCredit;
        private Label _labelFee;

        private Label _labelFeeValue;
        
        private Color _textColor;

        private bool _textBoxTotalEnable;
        public bool TextBoxTotalEnable
        {
            get
            {
                return _textBoxTotalEnable;
            }
            // Setting false also drops focus from the total display and selects the credited one.
            // Setting true changes nothing else; the total display becomes selectable only on its
            // next click.
            set
            {
                _textBoxTotalEnable = value;
                // select credit area
                if (!value)
                {
                    if (Control.FocusedTextEditor == this._displayTotal)
                        Control.FocusedTextEditor = this._displayCredit;
                    HandleOnClickCredit(null);
                }
            }
        }

        public event Action OnExit;
        public event Action<string, string> OnClick;

        public SelectedAmount SelectedDisplay { get; private set; }

        public string TotalAmount
        {
            get { return _displayTotal.Text; }
            set
            {
                _displayTotal.Text = value;
                // The point key follows whichever display is selected, which need not be the one
                // just written.
                _numpad.EnableKeys(".", !_displaySelected.Text.Contains("."));
            }
        }

        public string CreditedAmount
        {
            get { return _displayCredit.Text; }
            set
            {
                _displayCredit.Text = value;
                _numpad.EnableKeys(".", !_displaySelected.Text.Contains("."));
            }
        }

        public string Commission
        {
            get { return _labelFeeValue.GetTextValue(); }
            set
            {
                _labelFeeValue.SetText(value);
                // Right-aligns the value so it ends at x = 1035; a label 60 pixels wide is placed
                // at X = 975.
                _labelFeeValue.SetPosition((1035 - _labelFeeValue.Rect.Width), _labelFeeValue.Rect.Y);
            }
        }

        public CalculatorBig(Panel panelInstruction)
        {
            _panelInstruction = panelInstruction;
            // Position and size are fixed here; SetPosition and Offset are overridden to do
            // nothing. The panel and pad sit at x = 1000 - 420 = 580.
            this.Rect = new Rectangle(140, 112, 1000, 810);

            this._panel                = new Panel(Rect.Width - 420, 30, 388, 240, PanelType.RoundedRect313, ButtonZoomableRadius.RoundedRect15);
            _panel.Color               = new Color(0, 0, 5, 128); 
            
            this._displayTotal   = new Display(194, 10, 184, 75, 255, LoaderTextureFont.RoundedRect313Radius10);
            _displayTotal.OnClickSync += HandleOnClickTotal;

            this._displayCredit  = new Display(194, 95, 184, 75, 255, LoaderTextureFont.RoundedRect313Radius10);
            _displayCredit.OnClickSync += HandleOnClickCredit;

            _displayCredit.UseCursor = _displayTotal.UseCursor = true;
            _displayTotal.Font = _displayCredit.Font = Fonts.OpenSansBold30;
            _displayCredit.CursorOnlyToEnd = _displayTotal.CursorOnlyToEnd = true;

            // The credited display starts out focused and selected, matching what Actived falls
            // back to.
            Control.FocusedTextEditor = this._displayCredit;
            _displaySelected = _displayCredit;
            SelectedDisplay = SelectedAmount.Credited;

            _textColor = Theme.Instance.GetLabelColor(LabelPurpose.CalcExactlyAmount);
            
            _labelTotal = new Label(605, 65, _textColor, Fonts.OpenSansSemiBold16);
            _labelTotal.SetText("~До внесення:");
            
            _labelCredit = new Label(605, 142, _textColor, Fonts.OpenSansSemiBold16);
            _labelCredit.SetText("~До зарахуван.:");
            
            _labelFee = new Label(605, 219, _textColor, Fonts.OpenSansSemiBold16);
            _labelFee.SetText("~Комісія:                                             грн.");
            
            _labelFeeValue = new Label(1035, 175, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSansBold28);
            _labelFeeValue.SetText("0");

            _panel.Controls.Add(_displayTotal);
            _panel.Controls.Add(_displayCredit);
            _panel.Controls.Add(_labelFeeValue);

            _numpad = new NumPad(Rect.Width - 420, 300, 390, 360, false, new[] { "." });
            // Only "del" touches a display, and it is forwarded only when Backspace reports true.
            // Every other key is forwarded unchanged; this class does not write digits into a
            // display itself.
            _numpad.OnClick += (arg1, arg2) =>
            {
                if (arg2 == "del")
                {
                    if(_displaySelected.Backspace())
                        OnClick?.Invoke(arg1, arg2);
                }
                else
                    OnClick?.Invoke(arg1, arg2);
            };
            
            // Places the button 30 pixels in from the bottom-right corner: X = 1000 - 30 - 244 =
            // 726, Y = 810 - 90 - 30 = 690.
            this._butClose = new ButtonZoomable(Rect.Width - 30 - 244, Rect.Height - 90 - 30, 244, 90, ButtonZoomableRadius.RoundedRect20);
            _butClose.OnClickAsync += obj =>
            {
                OnExit?.Invoke();
            };
            this._butClose.Align = Align.Center;
            this._butClose.UsualTextColor = Color.White;
            this._butClose.Font = Fonts.OpenSansBold24;
            this._butClose.SetText("OK");
            this._butClose.Name = "ОК";
            this._butClose.Unit = "Calculator";
            
            this.Controls.Add(_panel);
            this.Controls.Add(panelInstruction);
            this.Controls.Add(_butClose);
            this.Controls.Add(_labelTotal);
            this.Controls.Add(_labelCredit);
            this.Controls.Add(_labelFee);
            this.Controls.Add(_numpad);
        }

        private bool _actived;
        public bool Actived
        {
            get
            {
                return _actived;
            }
            set
            {
                _actived = value;
                // Re-reads the global focus on activation, since it may have moved while the
                // calculator was hidden. If neither display has focus, the credited one takes it.
                // The point key is not updated here.
                if (_actived)
                {
                    if (Control.FocusedTextEditor == this._displayCredit)
                    {
                        _displaySelected = _displayCredit;
                        SelectedDisplay = SelectedAmount.Credited;
                    }
                    else if (Control.FocusedTextEditor == this._displayTotal)
                    {
                        _displaySelected = _displayTotal;
                        SelectedDisplay = SelectedAmount.Total;
                    }
                    else {
                        Control.FocusedTextEditor = this._displayCredit;
                        _displaySelected = _displayCredit;
                        SelectedDisplay = SelectedAmount.Credited;
                    }
                }
            }
        }

        private void HandleOnClickTotal(Control control)
        {
            // When the total display is disabled, a click on it selects the credited display
            // instead, without moving focus.
            if (_textBoxTotalEnable)
            {
                Control.FocusedTextEditor = this._displayTotal;
                _displaySelected = _displayTotal;
                SelectedDisplay = SelectedAmount.Total;
            }else{
                _displaySelected = _displayCredit;
                SelectedDisplay = SelectedAmount.Credited;
            }
            _numpad.EnableKeys(".", !_displaySelected.Text.Contains("."));
        }
        private void HandleOnClickCredit(Control control)
        {
            _displaySelected = _displayCredit;
            SelectedDisplay = SelectedAmount.Credited;
            _numpad.EnableKeys(".", !_displaySelected.Text.Contains("."));
        }

        /// <summary>
        /// "*" in any argument leaves that value as it is. Values ending in ".00" lose that suffix,
        /// so "12.00" is shown as "12", while "12.50" and "12.0" stay unchanged. lockComa disables
        /// the point key whatever the selected text holds.
        /// </summary>
        public void UpdateResult(string total, string credit, string commission, bool lockComa)
        {
            if(commission != "*")
            {
                _labelFeeValue.SetText(Round(commission));
                _labelFeeValue.SetPosition((1035 - _labelFeeValue.Rect.Width), _labelFeeValue.Rect.Y);
            }
            if (credit != "*") _displayCredit.Text = Round(credit);
            if (total != "*") _displayTotal.Text = Round(total);
            
            _numpad.EnableKeys(".", !lockComa && !_displaySelected.Text.Contains("."));
        }

        /// <summary>
        /// Removes any panels from an earlier call before adding the new ones, so repeated calls do
        /// not stack duplicates. Both arguments must be non-null, because SetPosition is called on
        /// them.
        /// </summary>
        public void SetPanels(Panel panelInfo, Panel panelFee)
        {
        
            if(_panelInfo != null)
                this.Controls.Remove(_panelInfo);
            
            if(_panelFee != null)
                this.Controls.Remove(_panelFee);

            _panelInfo = panelInfo;
            _panelFee = panelFee;

            this.Controls.Add(panelInfo);
            this.Controls.Add(panelFee);
            
            // Stacks the panels under the instruction panel with 30-pixel gaps. If the instruction
            // panel has Y = 100 and Height = 200, info goes to Y = 330; if info is 150 high, fee
            // goes to Y = 510.
            panelInfo.SetPosition(_panelInstruction.Rect.X, _panelInstruction.Rect.Y + _panelInstruction.Rect.Height + 30);
            panelFee.SetPosition(_panelInstruction.Rect.X, panelInfo.Rect.Y + panelInfo.Rect.Height + 30);
        }

        public void ChangeTotalLabel(bool forPos)
        {
            if (forPos)
                _labelTotal.SetText("~До списання:");
            else
                _labelTotal.SetText("~До внесення:");
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            // Order matters: the dimmed screen first, then the bottom colour, then the textured
            // top layer, and the child controls last so they draw over it.
            ControlUtils.DrawDisabledBG();
            Primitives2D.FillRectangle(spriteBatch, Rect, Theme.Instance.BgColorBottomLayer);
            spriteBatch.Draw(LoaderTextureFont.Atlas, Rect,
            LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);
            base.Draw(spriteBatch);
        }

        /// <summary>
        /// Always returns true, whatever the base call returns.
        /// </summary>
        public override bool ClickInControl()
        {
            base.ClickInControl();
            return true;
        }

        public override void SetPosition(int x, int y)
        {
            
        }

        public override void Offset(int x, int y)
        {
            
        }

        /// <summary>
        /// Goes through the property setters, so the point key is re-evaluated and the empty fee
        /// label is right-aligned.
        /// </summary>
        public void Reset()
        {
            TotalAmount = "";
            CreditedAmount = "";
            Commission = "";
        }

        /// <summary>
        /// Strips only an exact ".00" ending. A null argument throws, because EndsWith is called on
        /// it.
        /// </summary>
        private string Round(string original)
        {
            if (original.EndsWith(".00"))
                return original.Remove(original.Length - 3);
            else
                return original;
        }
    }
}
