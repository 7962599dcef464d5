/*
 * A singleton blocking chooser between two top-up amount ranges around a maximum amount. Show
 * closes the preloader, writes the amount into both button captions, stores one callback per
 * button, makes the chooser visible and then blocks the calling thread on an AutoResetEvent. A
 * button click hides the chooser, runs that button's callback and sets the event, which lets Show
 * return and call Close. An external Close also releases a waiting Show. Every hide resumes the
 * equipment validator if one exists.
 */
using System;
using Microsoft.Xna.Framework;
using System.Threading;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI.Panels
{
    public sealed class MbAboutChargingAmount : Control
    {
        private readonly Label _label;
        private readonly ButtonZoomable[] _buttons;
        private Action _actionToNonAuthAmount;
        private Action _actionMoreNonAuthAmount;
        private bool _visibled;
        /// <summary>
        /// Starts unsignaled and gates Show's return. Being auto-reset, one Set releases one
        /// WaitOne.
        /// </summary>
        private readonly AutoResetEvent _autoResetEvent;


        public sealed override bool Visibled
        {
            get => _visibled;
            set
            {
                _visibled = value;
                
                if (!_visibled)
                    Engine.Equipment.Instance.Validator?.Resume();
            }
        }

        internal static MbAboutChargingAmount Instance { get; }

        static MbAboutChargingAmount()
        {
            Instance = new MbAboutChargingAmount();
        }

        private MbAboutChargingAmount()
        {
            _autoResetEvent = new AutoResetEvent(false);

            _label = new Label(80, 400, Theme.Instance.GetLabelColor(LabelPurpose.ChargeOrWarning), Fonts.OpenSansSemiBold43);
            _label.SetSpecialFormatter(s =>
            {
                // The caption is recentered horizontally at Y 400 on each SetText; text 600 pixels
                // wide in a 1280-pixel window starts at X 340.
                _label.SetPosition((GraphicInstance.Window.Width - (int)_label.Font.MeasureString(s).X) / 2, 400);
                return s;
            });

            _buttons = new ButtonZoomable[2];
            _buttons[0]  = new ButtonZoomable(230, 600, 320, 90, ButtonZoomableRadius.Fifteen)
            {
                Font = Fonts.OpenSansBold18,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.FastChoice),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.FastChoice),
                Unit = "MbAboutChargAmnt",
                Name = "WithoutAuth"
            };
            // Order matters: the chooser is hidden (resuming the validator) before the callback
            // runs, and the event is set last, so Show returns only after the callback has
            // finished.
            _buttons[0].OnClickAsync += 
                control =>
                {
                    Visibled = false;
                    _actionToNonAuthAmount?.Invoke();
                    _autoResetEvent.Set();
                };

            _buttons[1]  = new ButtonZoomable(730, 600, 320, 90, ButtonZoomableRadius.Fifteen)
            {
                Font = Fonts.OpenSansBold18,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.FastChoice),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.FastChoice),
                Unit = "MbAboutChargAmnt",
                Name = "WithAuth"
            };
            _buttons[1].OnClickAsync +=
                control =>
                {
                    Visibled = false;
                    _actionMoreNonAuthAmount?.Invoke();
                    _autoResetEvent.Set();
                };

            _label.SetText("~ОБЕРІТЬ СУМУ ПОПОВНЕННЯ");
            Visibled = false;
        }

        /// <summary>
        /// Blocks the caller until a button is clicked or Close is called.
        /// </summary>
        internal void Show(decimal maxAmount, Action toNonAuthAmount, Action moreNonAuthAmount)
        {
            Preloader.Instance.Close(true);
            // Close at the end of every Show leaves the event signaled, so without this reset a
            // second Show would return at once.
            _autoResetEvent.Reset();
            
            // Both captions come from localized templates with the amount inserted; a maxAmount of
            // 500 puts 500 into the "До {0} грн." and "Більше {0} грн." texts.
            var to = string.Format(ControlUtils.GetTextForKeyAndCurrentLang("~До {0} грн."), maxAmount);
            var more = string.Format(ControlUtils.GetTextForKeyAndCurrentLang("~Більше {0} грн."), maxAmount);
            _buttons[0].SetText(to);
            _buttons[1].SetText(more);
            _actionToNonAuthAmount = toNonAuthAmount;
            _actionMoreNonAuthAmount = moreNonAuthAmount;
            
            Visibled = true;
            _autoResetEvent.WaitOne();
            // This sets the event again and hides the chooser a second time, which calls Resume
            // again.
            Close();
        }

        internal void Close()
        {
            _autoResetEvent.Set();
            Visibled = false;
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

        /// <summary>
        /// While visible, the chooser claims every click, even one outside both buttons. Both
        /// buttons are hit-tested on each click.
        /// </summary>
        public override bool ClickInControl()
        {
            if (!Visibled)
                return false;

            _buttons[0].ClickInControl();
            _buttons[1].ClickInControl();
            return true;
        }

        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            // Nothing here dims the background; only the caption and the two buttons are drawn.
            if (!Visibled)
                return;
            
            _label.Draw(spriteBatch);
            _buttons[0].Draw(spriteBatch);
            _buttons[1].Draw(spriteBatch);
        }
    }
}
