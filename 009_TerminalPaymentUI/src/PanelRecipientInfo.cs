/*
 * Builds the full-screen result panel for a recipient lookup: a centred localized message, one
 * provider button per found item that the local dictionary knows, and an optional "fill in
 * details" button. For up to twelve buttons the constructor places each one at a fixed spot; for
 * any other count, zero included, it packs them four per row into panels inside a list box.
 * ClickInControl and Draw both branch the same way on whether the list box exists and on the
 * lookup result. A button tap disables every button, reads the item id back from the button name
 * and hands the matching received account to Commons.SelectFoundService.
 */
using Microsoft.Xna.Framework;
using System;
using System.Linq;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Service.Loging;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    public class PanelRecipientInfo : Control
    {
        private ProviderButton[] _servicesButtons;

        private ButtonZoomable _buttonClose;
        private Label _label1;
        private Label _label2;
        private ListBoxUniversal _listBox;

        /// <summary>
        /// Kept so that clicks and drawing can check Result, and so SelectItem can find the account
        /// for a chosen item.
        /// </summary>
        private FindRecipientInfoResponce _findRecipientInfo;

        /// <summary>
        /// Raised with this panel when the close button is tapped; the owner decides what closing
        /// means.
        /// </summary>
        public Action<Control> OnClosed;
        public PanelRecipientInfo(FindRecipientInfoResponce findRecipientInfo)
        {
            _findRecipientInfo = findRecipientInfo;

            Rect = new Rectangle(140, 72, 1000, 880);

            // Single throws unless the message has exactly one entry for each of UA, RU and EN, so
            // a lookup response lacking any of them fails here.
            var textBlockMessses = new[]
            {
                ControlHelper.TextBlockLeftAlign(findRecipientInfo.Message.Single(x => x.Language == "UA").Value, 900, Fonts.OpenSansSemiBold20),
                ControlHelper.TextBlockLeftAlign(findRecipientInfo.Message.Single(x => x.Language == "RU").Value, 900, Fonts.OpenSansSemiBold20),
                ControlHelper.TextBlockLeftAlign(findRecipientInfo.Message.Single(x => x.Language == "EN").Value, 900, Fonts.OpenSansSemiBold20)
            };//дабы избежать перезода на новую строку в пределах максимальной ширины (900)

            Vector2 size = ControlHelper.TextCentering(
                textBlockMessses,
                Fonts.OpenSansSemiBold20);

            // Registers the localized message under a key so that _label1 can show it by key and
            // follow the current language.
            Commons.TryAddToLang("~~findRecipientInfoMessage", findRecipientInfo.Message, true);
            
            _label1 = new Label(0, 110, Theme.Instance.GetLabelColor(LabelPurpose.NoInternetInfo), Fonts.OpenSansSemiBold20);
            // The formatter runs when the label formats its text and recentres it horizontally
            // each time; for a window 1280 wide and text 900 wide the label moves to x = 190.
            _label1.SetSpecialFormatter((x) => {
                Vector2 sizeinner;
                var arg = ControlHelper.TextCentering(x, Fonts.OpenSansSemiBold20, out sizeinner);
                _label1.SetPosition((int)(GraphicInstance.Window.Width - sizeinner.X) / 2, 110);
                return arg; 
            });

            _label1.SetText("~~findRecipientInfoMessage");

            _label2 = new Label(610, 790, Theme.Instance.GetLabelColor(LabelPurpose.NoInternetInfo), Fonts.OpenSansSemiBold22);
            _label2.SetText("~АБО");

            // Centred horizontally: with a window 1280 wide, x = (1280 − 430) / 2 = 425.
            _buttonClose = new ButtonZoomable((GraphicInstance.Window.Width - 430) / 2, 850, 430, 70, ButtonZoomableRadius.TwentyPixel);
            _buttonClose.UsualBackColor = _buttonClose.PressedBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.LightColor);
            _buttonClose.UsualTextColor = _buttonClose.PressedTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.LightColor);
            _buttonClose.Font = Fonts.OpenSansBold18;
            _buttonClose.SetText("~Заповнити реквізити");
            // Pressed colours equal the usual ones, so the button shows no colour change when
            // tapped.
            _buttonClose.OnClickSync += (obj) =>
            {
                OnClosed?.Invoke(this);
            };

            // Keeps only ids present in the loaded dictionary, in the order the response lists
            // them.
            ushort[] items = findRecipientInfo.Items.Where(x => ApplicationConfig.Instance.Dictionaries.Dictionary.Items.Select(y => y.Id).Contains(x)).ToArray();

            _servicesButtons = new ProviderButton[items.Length];
            for (byte i = 0; i < _servicesButtons.Length; i++)
            {
                Item item = ApplicationConfig.Instance.Dictionaries.GetItem(items[i]);
                // The name "Item <id>" is parsed back by SelectItem, which takes the text after
                // the first space as the id; both sides must keep this format.
                long itemId = items[i];
                // With more than one image the button animates through the group at its interval;
                // otherwise it shows a single image.
                if (item != null && item.ImageGroup != null && item.ImageGroup.Images != null && item.ImageGroup.Images.Length > 1)
                    _servicesButtons[i] = new ProviderButton(0, 0, item.ImageGroup.Images, item.ImageGroup.Interval, "Item " + itemId, false, item.Name("UA"));
                else
                    _servicesButtons[i] = new ProviderButton(0, 0, item == null ? "Item " + itemId : item.Image, "Item " + itemId, false, item.Name("UA"));

                _servicesButtons[i].HoldTimeBeforeNext = true;
                _servicesButtons[i].OnClickButtonSync += SelectItem;
                _servicesButtons[i].Unit = "RecipientInfo";
            }

            // The fixed layouts centre columns on x = 544: two columns at ±167 (377, 711), three
            // at ±334 (210, 878), and four 222 apart (211, 433, 655, 877). Rows sit at 450 for one
            // row, 350/600 for two, and 300/480/660 for three; mixed rows combine these.
            switch (items.Length)
            {
                case 1:
                    _servicesButtons[0].SetPosition(544, 450);
                    break;
                case 2:
                    _servicesButtons[0].SetPosition(377, 450);
                    _servicesButtons[1].SetPosition(711, 450);
                    break;
                case 3:
                    _servicesButtons[0].SetPosition(210, 450);
                    _servicesButtons[1].SetPosition(544, 450);
                    _servicesButtons[2].SetPosition(878, 450);
                    break;
                case 4:
                    _servicesButtons[0].SetPosition(377, 350);
                    _servicesButtons[1].SetPosition(711, 350);

                    _servicesButtons[2].SetPosition(377, 600);
                    _servicesButtons[3].SetPosition(711, 600);
                    break;
                case 5:
                    _servicesButtons[0].SetPosition(210, 350);
                    _servicesButtons[1].SetPosition(544, 350);
                    _servicesButtons[2].SetPosition(878, 350);

                    _servicesButtons[3].SetPosition(377, 600);
                    _servicesButtons[4].SetPosition(711, 600);
                    break;
                case 6:
                    _servicesButtons[0].SetPosition(210, 350);
                    _servicesButtons[1].SetPosition(544, 350);
                    _servicesButtons[2].SetPosition(878, 350);

                    _servicesButtons[3].SetPosition(210, 600);
                    _servicesButtons[4].SetPosition(544, 600);
                    _servicesButtons[5].SetPosition(878, 600);
                    break;
                case 7:
                    _servicesButtons[0].SetPosition(211, 350);
                    _servicesButtons[1].SetPosition(433, 350);
                    _servicesButtons[2].SetPosition(655, 350);
                    _servicesButtons[3].SetPosition(877, 350);

                    _servicesButtons[4].SetPosition(322, 600);
                    _servicesButtons[5].SetPosition(544, 600);
                    _servicesButtons[6].SetPosition(766, 600);
                    break;
                case 8:
                    _servicesButtons[0].SetPosition(211, 350);
                    _servicesButtons[1].SetPosition(433, 350);
                    _servicesButtons[2].SetPosition(655, 350);
                    _servicesButtons[3].SetPosition(877, 350);

                    _servicesButtons[4].SetPosition(211, 600);
                    _servicesButtons[5].SetPosition(433, 600);
                    _servicesButtons[6].SetPosition(655, 600);
                    _servicesButtons[7].SetPosition(877, 600);
                    break;
                case 9:
                    _servicesButtons[0].SetPosition(210, 300);
                    _servicesButtons[1].SetPosition(544, 300);
                    _servicesButtons[2].SetPosition(878, 300);

                    _servicesButtons[3].SetPosition(210, 480);
                    _servicesButtons[4].SetPosition(544, 480);
                    _servicesButtons[5].SetPosition(878, 480);

                    _servicesButtons[6].SetPosition(210, 660);
                    _servicesButtons[7].SetPosition(544, 660);
                    _servicesButtons[8].SetPosition(878, 660);
                    break;
                case 10:
                    _servicesButtons[0].SetPosition(210, 300);
                    _servicesButtons[1].SetPosition(544, 300);
                    _servicesButtons[2].SetPosition(878, 300);

                    _servicesButtons[3].SetPosition(211, 480);
                    _servicesButtons[4].SetPosition(433, 480);
                    _servicesButtons[5].SetPosition(655, 480);
                    _servicesButtons[6].SetPosition(877, 480);

                    _servicesButtons[7].SetPosition(210, 660);
                    _servicesButtons[8].SetPosition(544, 660);
                    _servicesButtons[9].SetPosition(878, 660);
                    break;
                case 11:
                    _servicesButtons[0].SetPosition(211, 300);
                    _servicesButtons[1].SetPosition(433, 300);
                    _servicesButtons[2].SetPosition(655, 300);
                    _servicesButtons[3].SetPosition(877, 300);

                    _servicesButtons[4].SetPosition(210, 480);
                    _servicesButtons[5].SetPosition(544, 480);
                    _servicesButtons[6].SetPosition(878, 480);

                    _servicesButtons[7].SetPosition(211, 660);
                    _servicesButtons[8].SetPosition(433, 660);
                    _servicesButtons[9].SetPosition(655, 660);
                    _servicesButtons[10].SetPosition(877, 660);
                    break;
                case 12:
                    _servicesButtons[0].SetPosition(211, 300);
                    _servicesButtons[1].SetPosition(433, 300);
                    _servicesButtons[2].SetPosition(655, 300);
                    _servicesButtons[3].SetPosition(877, 300);

                    _servicesButtons[4].SetPosition(211, 480);
                    _servicesButtons[5].SetPosition(433, 480);
                    _servicesButtons[6].SetPosition(655, 480);
                    _servicesButtons[7].SetPosition(877, 480);

                    _servicesButtons[8].SetPosition(211, 660);
                    _servicesButtons[9].SetPosition(433, 660);
                    _servicesButtons[10].SetPosition(655, 660);
                    _servicesButtons[11].SetPosition(877, 660);
                    break;
                // Reached for thirteen or more buttons and also for zero, in which case the list
                // box has no panels.
                default:
                    _listBox = new ListBoxUniversal(210, 234, 910, 510, 180);
                    _listBox.BackColor = Color.Transparent;
                    _listBox.SeparatorColor = Color.Transparent;
                    _listBox.EnableMoving = false;
                    _listBox.Selectable = false;
                    _listBox.Unit = "SearchedItemsByEGRPOU";
                    // s advances only inside the inner loop, so each outer pass takes up to four
                    // buttons; 14 buttons give rows of 4, 4, 4 and 2, that is four panels.
                    for (ushort s = 0; s < _servicesButtons.Length; )
                    {
                        Panel panel = new Panel(0, 0, 860, 180, PanelType.Base, ButtonZoomableRadius.FifteenPixel);
                        panel.Color = Color.Transparent;
                        for (byte k = 0; k < 4 && s < _servicesButtons.Length; k++)
                        {
                            // Positions are relative to the row panel: x = 0, 222, 444, 666 and y
                            // = 26 inside a row 180 high.
                            _servicesButtons[s].SetPosition(k * 222, 26);
                            panel.Controls.Add(_servicesButtons[s++]);

                        }
                        _listBox.Add(panel);

                    }

                    // Resets the scroll to the top after all rows are added.
                    _listBox.MoveThumb(0.0f);
                    break;
                    
            }
        }

        /// <summary>
        /// Routes the tap to whichever button container was built, mirroring Draw; it always
        /// returns true so nothing beneath the panel receives it.
        /// </summary>
        public override bool ClickInControl()
        {
            if (_listBox == null)
            {
                for (byte i = 0; i < _servicesButtons.Length; i++)
                {
                    _servicesButtons[i].ClickInControl();
                }
            }
            else
                _listBox.ClickInControl();

            // When no item was found by the recipient info, the close button is hidden and inert.
            if (_findRecipientInfo.Result != Terminal.Entities.PaymentStatus.ItemNotFoundByRecipientInfo)  
                _buttonClose.ClickInControl();

            return true;
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            // Order matters: dimmed background, then the panel's two layers, then the message, so
            // the content paints on top.
            ControlUtils.DrawDisabledBG();

            Primitives2D.FillRectangle(spriteBatch, this.Rect, Theme.Instance.BgColorBottomLayer);
            spriteBatch.Draw(LoaderTextureFont.Atlas, this.Rect, LoaderTextureFont.BackgroundLayer, Theme.Instance.BgColorTopLayer);

            _label1.Draw(spriteBatch);

            if (_listBox == null)
            {
                for (byte i = 0; i < _servicesButtons.Length; i++)
                {
                    _servicesButtons[i].Draw(spriteBatch);
                }
            }
            else
                _listBox.Draw(spriteBatch);

            // Hidden together with its button, the "~АБО" label is shown only when the close
            // option is offered.
            if (_findRecipientInfo.Result != Terminal.Entities.PaymentStatus.ItemNotFoundByRecipientInfo)
            {
                _label2.Draw(spriteBatch);
                _buttonClose.Draw(spriteBatch);
            }
        }

        /// <summary>
        /// Moves Rect and each child in the inherited Controls list by the same delta.
        /// </summary>
        public override void Offset(int x, int y)
        {
            Rect.Offset(x, y);
            for (byte i = 0; i < Controls.Count; i++)
            {
                Controls[i].Offset(x, y);
            }
        }

        /// <summary>
        /// Converts an absolute target into a delta: with Rect at (140, 72), SetPosition(100, 72)
        /// calls Offset(−40, 0).
        /// </summary>
        public override void SetPosition(int x, int y)
        {
            this.Offset(x - Rect.X, y - Rect.Y);
        }

        /// <summary>
        /// Invoked by every provider button; the sender's name carries the item id.
        /// </summary>
        private void SelectItem(Control control)
        {
            // Disabling first blocks further taps on any button while the selection is being
            // handled.
            DisabledButtons();

            ushort itemId = Convert.ToUInt16(control.Name.Split(' ')[1]);

            Logs.Payments.Info("Выбрали Item {0}", itemId);

            // FirstOrDefault passes null when no received account has this item id.
            Commons.SelectFoundService(_findRecipientInfo.AccountsReceived.FirstOrDefault(x => x.ItemId == itemId));
        }

        private void DisabledButtons()
        {
            for (byte i = 0; i < _servicesButtons.Length; i++)
            {
                _servicesButtons[i].Enabled = false;
            }
        }
    }
}
