/*
 * A singleton modal alert: an 800×640 panel centered in the window holding two red icons, a
 * message label and a close button. Show puts the text into the label and makes the alert visible
 * without waiting. The close button hides it. Every hide goes through Visibled, which resumes the
 * equipment validator if one exists. While visible, Draw dims the screen before drawing the panel,
 * and only then does the alert claim clicks. SetPosition and Offset are empty, so the layout stays
 * where the constructor placed it.
 */
using Microsoft.Xna.Framework;
using Terminal.Entities;
using XNA.Controls;
using XNA.Themes;
using Terminal.Engine;

namespace Terminal.Payment.UI.Panels
{
    public sealed class MbAboutBasketLimitation : Control
    {
        private const int WIDTH = 800;
        private const int HEIGHT = 640;
        private Panel _panel;
        private readonly Label _label;
        private bool _visibled;

        /// <summary>
        /// Only hiding has a side effect, and it applies to every hide, including the one at the
        /// end of the constructor; setting true just stores the flag.
        /// </summary>
        public sealed override bool Visibled
        {
            get => _visibled;
            set
            {
                _visibled = value;
                
                if (!_visibled)
                    Equipment.Instance.Validator?.Resume();
            }
        }

        internal static MbAboutBasketLimitation Instance { get; }

        static MbAboutBasketLimitation()
        {
            Instance = new MbAboutBasketLimitation();
        }

        private MbAboutBasketLimitation()
        {
            // The panel is centered in the window; with a 1280-pixel-wide window, X is (1280 -
            // 800) / 2 = 240.
            _panel = new Panel((GraphicInstance.Window.Width - WIDTH) / 2,
                (GraphicInstance.Window.Height - HEIGHT) / 2, 
                WIDTH, HEIGHT, 
                PanelType.Alert, ButtonZoomableRadius.Five);

            var image1 = new Image(30, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconInfoRoundedHalfTranspared"));
            image1.Angle = 180f;
            image1.Color = Color.Red;

            // The copy keeps the rotation and red tint, and its right edge sits at 770, which
            // mirrors the original's 30-pixel left offset against the 800 width.
            var imageClone = (Image)image1.Clone();
            imageClone.SetPosition(770 - imageClone.Rect.Width, 30);

            _label = new Label(20, 30, Theme.Instance.GetLabelColor(LabelPurpose.NotificationText), Fonts.OpenSansSemiBold26);
            // Runs on each SetText. The text is wrapped to 700 px at size 26, and if the block is
            // taller than HEIGHT minus twice (icon height + 60), it is rewrapped to 740 px at size
            // 18. With a 40-pixel icon the limit is 640 - 200 = 440.
            _label.SetSpecialFormatter(s =>
            {
                var str = ControlHelper.TextBlockLeftAlign(s, 700, Fonts.OpenSansSemiBold26);
                if (Fonts.OpenSansSemiBold26.MeasureString(str).Y > HEIGHT - (image1.Rect.Height + 60) * 2)
                {
                    str = ControlHelper.TextBlockLeftAlign(s, 740, Fonts.OpenSansSemiBold18);
                    // The font must be assigned before TextCentering below, which measures with
                    // _label.Font. The else branch restores size 26 so a short message after a
                    // long one is not left small.
                    _label.Font = Fonts.OpenSansSemiBold18;
                }
                else
                    _label.Font = Fonts.OpenSansSemiBold26;
                
                var size = new Vector2();
                str = ControlHelper.TextCentering(str, _label.Font, out size);
                // Positions are absolute, so the panel origin is added. A 400×100 block in a panel
                // at X 240 lands at X = (800 - 400) / 2 + 240 = 440.
                _label.SetPosition((WIDTH - (int)size.X) / 2 + _panel.Rect.X, (HEIGHT - (int)size.Y) / 2 + _panel.Rect.Y);
                return str;
            });

            var button = new ButtonZoomable((_panel.Rect.Width - 320) / 2, 530, 300, 90, ButtonZoomableRadius.Fifteen)
            {
                Font = Fonts.OpenSansBold20,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.General),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.General),
                Unit = "MbAboutBasketLimit",
                Name = "Close",
                WithShadow = true,
                ShadowDensity = 1f,
            };
            button.SetText("~ЗАКРИТИ");
            button.OnClickAsync += OnClick;

            _panel.Controls.Add(image1);
            _panel.Controls.Add(imageClone);
            _panel.Controls.Add(_label);
            _panel.Controls.Add(button);

            // Setting this through the property means construction already calls Resume on the
            // validator.
            Visibled = false;
        }

        internal void Show(string text)
        {
            _label.SetText(text);
            Visibled = true;
        }

        public override void SetPosition(int x, int y)
        {
        }

        public override void Offset(int x, int y)
        {
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override bool ClickInControl()
        {
            // A hidden alert never claims a click; while visible, the result is whatever the
            // panel's hit test reports.
            return Visibled && _panel.ClickInControl();
        }

        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            if (!Visibled)
                return;
            // The dimming is drawn first so the panel sits on top of it.
            ControlUtils.DrawDisabledBG();
            _panel.Draw();
        }
        
        private void OnClick(Control control)
        {
            // Hiding through the property resumes the validator as the alert closes.
            Visibled = false;
        }
    }
}
