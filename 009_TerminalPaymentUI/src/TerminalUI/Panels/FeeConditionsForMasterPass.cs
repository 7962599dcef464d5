/*
 * Shows a modal panel with the current card-payment commission conditions and asks the user to
 * accept or decline them. ShowInfo rebuilds every control from
 * CommissionsLogic.Instance.ActualCommissions and sizes the panel from the commission count. Draw
 * renders the panel only while the visibility flag is set, and ClickControl passes clicks to the
 * buttons. Button handlers clear the flag before raising OnAccept or OnDecline. ShowInfo must run
 * before ClickControl, because _butAccept is first created there.
 */
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Payment.UI;
using XNA.Controls;
using XNA.Themes;

namespace TerminalUI.Panels
{
    internal class FeeConditionsForMasterPass
    {
        /// <summary>
        /// Raised from the button click handlers, after the panel has already hidden itself.
        /// </summary>
        public event Action OnAccept, OnDecline;

        private Rectangle Rect;
        private List<Control> _controls;
        private ButtonZoomable _butDecline, _butAccept;
        /// <summary>
        /// Gates both Draw and ClickControl. ShowInfo sets it only after all controls are built;
        /// any button click or Close clears it.
        /// </summary>
        private bool _visibled;
        private Image _iconPercent1, _iconPercent2;

        internal FeeConditionsForMasterPass()
        {
            Rectangle rect = LoaderTextureFont.GetRectangle("IconPercent");
            _iconPercent1 = new Image(0, 0, 140, 140, LoaderTextureFont.Atlas, rect);
            _iconPercent1.Color = Theme.Instance.IconColor;
            // Stretches a 35x70 sub-region of the icon's atlas rectangle to 140x280 and draws it
            // at 30% of the icon colour.
            _iconPercent2 = new Image(0, 0, 140, 280, LoaderTextureFont.Atlas, new Rectangle(rect.X, rect.Y, 35, 70));
            _iconPercent2.Color = Theme.Instance.IconColor * 0.3f;
            _controls = new List<Control>(10);
        }

        internal void ShowInfo()
        {
            _controls.Clear();
            // Keeps the panel hidden while its controls are rebuilt.
            _visibled = false;
            Commission[] commissions = CommissionsLogic.Instance.ActualCommissions.ToArray();

            // Each commission adds 40 px of height. With 3 commissions, height is 470 and Y is
            // (1024 - 470) / 2 = 277, which centres the panel vertically. X stays at 200 and width
            // at 880.
            int height = 350 + commissions.Length * 40;
            Rect = new Rectangle(200, (1024 - height) / 2, 880, height);

            // Height is below 390 only with zero commissions. In that case the icon sits at Rect.Y
            // + 210, the bottom of the 350 px panel; otherwise it sits at Rect.Y + 250.
            _iconPercent1.SetPosition(Rect.X + 80, height < 390 ? Rect.Y + height - 140 : Rect.Y + 250);
            _iconPercent2.SetPosition(Rect.X + Rect.Width - 88, Rect.Y + 115);
 
            Label label = new Label(40 + Rect.X, 40 + Rect.Y, Theme.Instance.GetLabelColor(LabelPurpose.Dark), Fonts.OpenSansBold20);
            if (commissions.Length == 0)
            {
                label.SetText("~КОМІСІЯ ПРИ БЕЗГОТІВКОВІЙ ОПЛАТІ ВІДСУТНЯ");
                _controls.Add(label);
                // Cleared so that ClickControl's null-conditional call skips the decline button in
                // this single-button layout.
                _butDecline = null;

                // With no commissions, OK takes the bottom-right slot. In the other branch,
                // decline takes that slot and accept moves 200 px to its left.
                _butAccept = new ButtonZoomable(Rect.X + Rect.Width - 180, Rect.Y + Rect.Height - 105, 148, 70);
                _butAccept.Font = Fonts.OpenSansBold18;
                _butAccept.SetText("OK");
                _butAccept.Name = "Прин. услов. комис.";
                _butAccept.Unit = "FeeConditionsForMP";
                _butAccept.OnClickAsync += (obj) =>
                {
                    _visibled = false;

                    OnAccept?.Invoke();
                };
                _controls.Add(_butAccept);

                _visibled = true;
 
            }
            else
            {
                label.SetText("~КОМІСІЯ ПРИ БЕЗГОТІВКОВІЙ ОПЛАТІ БУДЕ НАСТУПНОЮ:");
                _controls.Add(label);

                _butDecline = new ButtonZoomable(Rect.X + Rect.Width - 180, Rect.Y + Rect.Height - 105, 148, 70);
                _butDecline.Font = Fonts.OpenSansBold18;
                _butDecline.SetText("~НІ");
                _butDecline.Unit = "FeeConditionsForMP";
                _butDecline.Name = "Отклон. усл. комис.";
                _butDecline.OnClickAsync += (obj) =>
                {
                    _visibled = false;
                    OnDecline?.Invoke();
                };

                _butAccept = new ButtonZoomable(Rect.X + Rect.Width - 380, Rect.Y + Rect.Height - 105, 148, 70);
                _butAccept.Font = Fonts.OpenSansBold18;
                _butAccept.SetText("~TAK");
                _butAccept.Name = "Прин. услов. комис.";
                _butAccept.Unit = "FeeConditionsForMP";
                _butAccept.OnClickAsync += (obj) =>
                {
                    _visibled = false;

                    OnAccept?.Invoke();
                };
                _controls.Add(_butAccept);
                _controls.Add(_butDecline);

                // Called before the label with text "~~feeRules" is created.
                Terminal.Payment.UI.SharedElements.BuildFeeTextForPanel();

                label = new Label(40 + Rect.X, 100 + Rect.Y, Theme.Instance.GetLabelColor(LabelPurpose.SimpleBG), Fonts.OpenSans18);
                label.SetText("~~feeRules");
                _controls.Add(label);

                Label label1 = new Label(Rect.X + Rect.Width - 500, Rect.Y + Rect.Height - 180, Theme.Instance.GetLabelColor(LabelPurpose.Hint), Fonts.OpenSansBold28);
                label1.SetText("~Бажаєте продовжити?");
                _controls.Add(label1);
                _visibled = true;
            }
        }

        internal void Draw()
        {
            if (_visibled)
            {
                ControlUtils.DrawDisabledBG();

                Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, Rect, Theme.Instance.BgColorBottomLayer);
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, Rect, LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);

                _iconPercent1.Draw(GraphicInstance.SpriteBatch);
                _iconPercent2.Draw(GraphicInstance.SpriteBatch);

                for (byte i = 0; i < _controls.Count; i++)
                    _controls[i].Draw(GraphicInstance.SpriteBatch);
            }
        }

        /// <summary>
        /// Returns true whenever the panel is visible, even if neither button was hit, so the
        /// caller can treat the click as consumed by the panel.
        /// </summary>
        internal bool ClickControl()
        {
            if (_visibled)
            {
                _butAccept.ClickInControl();
                _butDecline?.ClickInControl();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Hides the panel without raising OnAccept or OnDecline.
        /// </summary>
        internal void Close()
        {
            _visibled = false;
        }
    }
}
