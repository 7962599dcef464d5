/*
 * Shows a single shared modal dialog that tells the user the payment exceeds a maximum amount and
 * offers two choices: a secondary button that runs the decline callback and a primary button that
 * runs the accept callback. Show fills in the texts, makes the dialog visible and blocks its
 * caller on an AutoResetEvent until a button handler or Close sets it, then hides the dialog.
 * Hiding the dialog through Visibled also resumes the equipment validator. The layout is built
 * once in the private constructor, and drawing happens only while the dialog is visible.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Threading;
using System.Threading.Tasks;
using Terminal.Service.Loging;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI.Panels
{
    public sealed class MbAboutIncreaseAmount : Control
    {
        private const int WIDTH = 600;
        private const int HEIGHT = 480;
        private Panel _panel;
        private readonly Image _image2;
        private readonly Label _label;
        private readonly Label _labelTakeNote;
        private readonly ButtonZoomable[] _buttons;
        private Action _authDeclined;
        private Action _authAccept;
        private bool _visibled;
        private readonly AutoResetEvent _autoResetEvent;

        private static void ControlUtils_OnChangeLanguage(string obj)
        {
            Task.Run(() =>
            {
                try
                {
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
            });
        }

        /// <summary>
        /// Created by the static constructor, so every caller works with the same panel, event and
        /// callback fields.
        /// </summary>
        internal static MbAboutIncreaseAmount Instance { get; }
        public override bool Visibled
        {
            get => _visibled;
            // Only the transition to hidden does extra work: it resumes the validator, whether the
            // dialog closed through a button or through Close.
            set
            {
                _visibled = value;
                if (!_visibled)
                    global::Terminal.Engine.Equipment.Instance.Validator?.Resume();
            }
        }
        static MbAboutIncreaseAmount()
        {
            // The static event subscription is added once, after the instance is built.
            Instance = new MbAboutIncreaseAmount();
            ControlUtils.OnChangeLanguage += ControlUtils_OnChangeLanguage;
        }

        private MbAboutIncreaseAmount()
        {
            _autoResetEvent = new AutoResetEvent(false);
            // Centres the 600x480 panel in the window; for example, a 1080-pixel-wide window gives
            // x = (1080 - 600) / 2 = 240.
            _panel = new Panel((GraphicInstance.Window.Width - WIDTH) / 2,
                (GraphicInstance.Window.Height - HEIGHT) / 2, WIDTH, HEIGHT, PanelType.Standard, ButtonZoomableRadius.Radius5);
            var image = new Image(25, 25, 40, 40, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("IconAlert20"))
            {
                Color = Color.Red
            };
            // The cloned alert icon sits beside the note label near the panel bottom, and Show
            // toggles its visibility together with that note.
            _image2 = (Image)image.Clone();
            _image2.SetPosition(35, 428);

            _label = new Label(80, 30, Theme.Instance.GetLabelColor(LabelPurpose.Primary3), Fonts.OpenSansSemiBold22);
            _label.SetSpecialFormatter(s =>
            {
                // Wraps the heading to 500 px and swaps the first button between two sizes. A
                // wrapped (multi-line) heading turns the 120-high button into a 90-high one and
                // moves it down. A single line restores 120. The height checks keep repeated
                // formatting from resizing the button twice.
                var res = ControlHelper.TextBlockLeftAlign(s, 500, _label.Font);
                if ((res.Contains("\n")) && _buttons[0].Rect.Height == 120)
                {
                    _buttons[0].Resize(0, -30);
                    _buttons[0].SetPosition(365, 392);
                }
                else if (!res.Contains("\n") && _buttons[0].Rect.Height == 90)
                {
                    _buttons[0].Resize(0, 30);
                    _buttons[0].SetPosition(365, 362);
                }

                return res;
            });
            _buttons = new ButtonZoomable[2];
            //Add button Decline
            _buttons[0] = new ButtonZoomable(25, 90, 550, 120, ButtonZoomableRadius.Radius15)
            {
                Font = Fonts.OpenSansBold20,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Secondary),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Secondary),
                Unit = "MbAboutIncAmnt",
                Name = "AuthDecline"
            };
            _buttons[0].WithShadow = true;
            _buttons[0].ShadowDensity = 1f;
            _buttons[0].OnClickAsync += control =>
            {
                // The event is set before the decline callback, so Show can return and close the
                // dialog while authDeclined is still running.
                _autoResetEvent.Set();
                _authDeclined?.Invoke();
            };
            //Add button Accept

            _buttons[1] = new ButtonZoomable(25, 230, 550, 160, ButtonZoomableRadius.Radius15)
            {
                Font = Fonts.OpenSansBold20,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.Primary2),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.Primary2),
                Unit = "MbAboutIncAmnt",
                Name = "AuthAccept",
                SecondaryFont = Fonts.OpenSans16
            };
            _buttons[1].SetSecondaryText("~Потрібно буде пройти підтвердження\nза №телефону");
            _buttons[1].WithShadow = true;
            _buttons[1].ShadowDensity = 1f;
            _buttons[1].OnClickAsync += control =>
            {
                // The accept callback runs before the event is set, so Show does not return until
                // authAccept has finished.
                _authAccept?.Invoke();
                _autoResetEvent.Set();
            };
            _labelTakeNote = new Label(80, 400,
                Color.Red,
                Fonts.OpenSansSemiBold20);
            // Wraps the note text to 495 px, slightly narrower than the heading.
            _labelTakeNote.SetSpecialFormatter(s =>
                ControlHelper.TextBlockLeftAlign(s, 495, _labelTakeNote.Font));

            _panel.Controls.Add(image);
            _panel.Controls.Add(_image2);
            _panel.Controls.Add(_label);
            _panel.Controls.Add(_labelTakeNote);
            _panel.Controls.Add(_buttons[0]);
            _panel.Controls.Add(_buttons[1]);
            _labelTakeNote.SetText("~БАНКНОТА ВІДХИЛЕНА, ЗАБЕРІТЬ ЇЇ ДОКИ ВОНА НЕ ВТРАЧЕНА");
            // Goes through the property setter, so construction also resumes the validator if one
            // exists.
            Visibled = false;
        }

        /// <summary>
        /// pay selects the button texts and whether the flashing note and its icon appear.
        /// maxAmount is substituted into the heading and the primary button text. The call blocks
        /// until the dialog is answered or closed.
        /// </summary>
        internal void Show(bool pay,decimal maxAmount, Action authDeclined, Action authAccept)
        {
            // Close and each button set the event, and the Close at the end of Show sets it again,
            // so it is left signalled. Without this reset, the next WaitOne would return
            // immediately.
            _autoResetEvent.Reset();
            _label.SetText("~СУМА ПЛАТЕЖУ БІЛЬШЕ {0} ГРН", maxAmount);
            string button1Text, button2Text;
            if (pay)
            {
                button1Text = "~ЗАКРИТИ";

                button2Text = string.Format(ControlUtils.GetTextForKeyAndCurrentLang("~CПЛАТИТИ БІЛЬШЕ {0} ГРН"),
                    maxAmount);
                // Makes the note fade towards yellow; it is shown only in the pay variant.
                _labelTakeNote.SetLerpColor(Color.Yellow, 10, 0.1f);
                _labelTakeNote.Visibled = true;
                _image2.Visibled = true;
            }
            else
            {
                button1Text = "~ЗМІНИТИ СУМУ";
                button2Text = string.Format(ControlUtils.GetTextForKeyAndCurrentLang("~ХОЧУ СПЛАТИТИ БІЛЬШЕ {0} ГРН"),
                    maxAmount);
                _labelTakeNote.Visibled = false;
                _image2.Visibled = false;
            }
            _buttons[0].SetText(button1Text);
            _buttons[1].SetText(button2Text);
            // The callbacks are stored before the dialog becomes visible, so a click can never
            // invoke the previous call's handlers.
            _authDeclined = authDeclined;
            _authAccept = authAccept;
            Visibled = true;
            // Blocks the calling thread until another path sets the event.
            _autoResetEvent.WaitOne();
            Close();
        }

        internal void Close()
        {
            // Releases a waiting Show before hiding, which lets code outside the dialog dismiss
            // it.
            _autoResetEvent.Set();
            Visibled = false;
        }

        /// <summary>
        /// SetPosition and Offset do nothing, so the panel keeps its centred position.
        /// </summary>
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
            // Reports a hit only while visible, so a hidden dialog never captures clicks.
            return Visibled && _panel.ClickInControl();
        }
        public override void Draw(SpriteBatch spriteBatch)
        {
            if(!Visibled)
                return;
            // Dims the screen behind the panel to mark the dialog as modal.
            ControlUtils.DrawDisabledBG();
            _panel.Draw();
        }
    }
}
