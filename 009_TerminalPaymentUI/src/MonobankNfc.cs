/*
 * Builds one hidden modal panel that asks the customer to tap a card or phone, with two choice
 * buttons and a close button. While Visibled is false it ignores input and draws nothing, and
 * every one of its three buttons only sets Visibled back to false. Its position is fixed, because
 * Offset and SetPosition are overridden to do nothing.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Newtonsoft.Json.Linq;
using Terminal.Entities;
using Terminal.Mediator;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    class MonobankNfc : Control
    {
        internal static MonobankNfc Instance { get; set; }
        static MonobankNfc()
        {
            Instance = new MonobankNfc();
        }
        private MonobankNfc()
        {
            // A fixed 980 × 724 panel with its top-left corner at (150, 150).
            Rect = new Rectangle(150, 150, 980, 724);
            var buttonNext = new ButtonZoomable(50, 600, 333, 84, ButtonZoomableRadius.Radius15)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Yellow),
                PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Yellow),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Yellow),
                PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.Yellow),
                Font = Fonts.OpenSansBold20,
            };
            buttonNext.SetText("~СПРОБУВАТИ");
            // This handler, like the handlers of the other two buttons, only hides the panel.
            buttonNext.OnClickAsync += UI_CloseButton_OnClick;
            var buttonToOtherSrojsoba = new ButtonZoomable(597, 600, 333, 84, ButtonZoomableRadius.Radius15)
            {
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Grey),
                PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.Grey),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Grey),
                PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.Grey),
                Font = Fonts.OpenSansBold20,
            };
            buttonToOtherSrojsoba.SetText("~ВВЕСТИ ВРУЧНУ");
            buttonToOtherSrojsoba.OnClickAsync += UI_GoToOtherServices_OnClick;
            var buttonClose = new Button(900, 0, 80, 80, LoaderTextureFont.GetRectangle("CloseSquare"))
            {
                BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Grey),
            };
            buttonClose.OnClickAsync += UI_NoButton_OnClick;
            var logo = new Image(115, 197, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("NfcOfferBig"));
            var labelTitle = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.DarkBlue), Fonts.OpenSansSemiBold28);
            // Centres the title on a 1280-pixel width: x = (1280 − measured width) / 2.
            labelTitle.SetSpecialFormatter((string s) =>
            {
                int textLengthInPixels = (int) labelTitle.Font.MeasureString(s).X;
                labelTitle.SetPosition((1280 - textLengthInPixels) / 2, 180);
                return s;
            });
            var labelDescription = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.DarkBlue), Fonts.OpenSansSemiBold22);
            labelDescription.SetSpecialFormatter((string s) =>
            {
                Vector2 textLength = Vector2.Zero;
                // TextCentering returns the text to show and gives its measured size through the
                // out parameter; that width centres the block at y 260.
                s = ControlHelper.TextCentering(s, labelDescription.Font, out textLength);
                labelDescription.SetPosition((1280 - (int)textLength.X) / 2, 260);
                return s;
            });
            var labelAnnotation = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.DarkBlue), Fonts.OpenSans22);
            labelAnnotation.SetSpecialFormatter((string s) =>
            {
                int textLengthInPixels = (int)labelAnnotation.Font.MeasureString(s).X;
                labelAnnotation.SetPosition((1280 - textLengthInPixels) / 2, 690);
                return s;
            });
            Controls.Add(logo);
            Controls.Add(buttonClose);
            Controls.Add(buttonNext);
            Controls.Add(buttonToOtherSrojsoba);
            Controls.Add(labelTitle);
            Controls.Add(labelDescription);
            Controls.Add(labelAnnotation);
            labelTitle.SetText("~ЩОБ СПЛАТИТИ ДО 29999 ГРН");
            labelDescription.SetText("~Прикладіть Вашу картку чи телефон з\nGoogle або Apple Pay до NFC зчитувача");
            labelAnnotation.SetText("~Ручне введення номеру картки - оплата до 4999 грн.");
            // The panel starts hidden.
            Visibled = false;
        }
        /// <summary>
        /// Left empty so that offsets and moves from a parent never shift the panel or its
        /// children.
        /// </summary>
        public override void Offset(int x, int y)
        {

        }

        public override void SetPosition(int x, int y)
        {

        }

        /// <summary>
        /// Forwards input to the children only while visible, and returns false in both cases.
        /// </summary>
        public override bool ClickInControl()
        {
            if (Visibled)
            {
                for (byte i = 0; i < Controls.Count; i++) Controls[i].ClickInControl();
            }
            return false;
        }

        public override void Draw()
        {
            if (Visibled) Draw(GraphicInstance.SpriteBatch);
        }

        /// <summary>
        /// Draws the dimmed screen, the panel fill and the tinted atlas background layer, then the
        /// children on top.
        /// </summary>
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled) return;
            ControlUtils.DrawDisabledBG();
            Primitives2D.FillRectangle(spriteBatch, Rect, Theme.Instance.BgColorBottomLayer);
            spriteBatch.Draw(LoaderTextureFont.Atlas, Rect, LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);
            base.Draw(spriteBatch);
        }

        private void UI_CloseButton_OnClick(Control control)
        {
            Visibled = false;
        }

        private void UI_GoToOtherServices_OnClick(Control control)
        {
            Visibled = false;
        }

        private void UI_NoButton_OnClick(Control control)
        {
            Visibled = false;
        }
    }
}
