/*
 * Draws a 460 by 70 row with three parts. On the left is a 105-pixel block holding either an item
 * caption or three images. In the middle is a translucent panel listing details. On the right is a
 * column with a heading, an amount row and a progress bar. The amount row is four labels that
 * OnChangedLanguage centres inside the 135-pixel column above the bar. It runs again after a
 * language change or a new amount, because label widths depend on their text. Item, Image, Amount
 * and Requisites replace the content. Offset moves every part by the same delta.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using XNA.Themes;

namespace XNA.Controls {
    public class ProgressPanel:Control {
        public ProgressPanel(int x, int y, float maxStep) {
            Rect = new Rectangle(x, y, 460, 70);
            _progressBar = new ProgressBarLinear(x + 325, y + 56, 135, 14);
            _panelDetails = new Panel(x + 116, y, 200, 70, PanelType.AlfaColor, ButtonZoomableRadius.RoundedRect10);
            _panelDetails.Color = new Color(0, 0, 0, 100);
            _label1 = new Label(x + 330, y, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSansSemiBold11);
            _label1.SetText("~До зарахування:");
            _maxAmount = maxStep;
            // The bar counts in hundredths of the amount, so a maxStep of 12.5 gives a MaxStep of
            // 1250.
            MaxStep = (int)Math.Round(maxStep * 100f, 2);
            _labelItem = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSans12);
            _labelsAmount = new Label[4];
            _labelsAmount[0] = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSansBold11);
            _labelsAmount[1] = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSans10);
            _labelsAmount[2] = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Title), Fonts.OpenSansBold11);
            _labelsAmount[3] = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSans10);
            _labelsAmount[0].SetText("0");
            _labelsAmount[1].SetText("~ з ");
            // The "0.##" format drops trailing zeros, so 12.5 shows as "12.5" and 100 shows as
            // "100".
            _labelsAmount[2].SetText("{0:0.##}", _maxAmount);
            _labelsAmount[3].SetText("~ грн.");
            _rectBgSource = LoaderTextureFont.GetRectangle("BackgroundLogoRect");
            _rect = new Rectangle(x, y, 105, 70);
            // Lays out the amount row once now. The subscription repeats the layout whenever the
            // language changes, since translated text changes label widths.
            OnChangedLanguage(ControlUtils.GlobalLang);
            ControlUtils.SubscribeLanguageChange(this, (control, lang) => control.OnChangedLanguage(lang));
        }

        private void OnChangedLanguage(string lang) {
            // The spare width is halved to centre the row. For example, widths 10+20+30+25 = 85
            // give (135-85)/2 = 25 pixels of indent. A row wider than 135 gives a negative indent
            // and starts left of the column.
            int widthStr = (135 - _labelsAmount[0].Rect.Width - _labelsAmount[1].Rect.Width - _labelsAmount[2].Rect.Width - _labelsAmount[3].Rect.Width) / 2;
            _labelsAmount[0].SetPosition(Rect.X + 325 + widthStr, Rect.Y + 25);
            _labelsAmount[1].SetPosition(_labelsAmount[0].Rect.X + _labelsAmount[0].Rect.Width, Rect.Y + 25);
            _labelsAmount[2].SetPosition(_labelsAmount[1].Rect.X + _labelsAmount[1].Rect.Width, Rect.Y + 25);
            _labelsAmount[3].SetPosition(_labelsAmount[2].Rect.X + _labelsAmount[2].Rect.Width, Rect.Y + 25);
        }

        public void Item(string key) {
            string text;
            // A key starting with "~" is resolved in the default language only to measure its
            // height. The label itself still receives the raw key.
            if(key.StartsWith("~"))
                text = ControlUtils.GetTextForLangAndKey(ControlUtils.DefaultLang, key);
            else
                text = key;
            // A new label replaces the previous one. It is placed at the current Rect and centred
            // vertically in the 70-pixel height by the measured text height.
            _labelItem = new Label(Rect.X, Rect.Y + (70 - (int)Fonts.OpenSans12.MeasureString(text).Y) / 2, Color.Black, Fonts.OpenSans12);
            _labelItem.SetText(key);
            _labelItem.SetSpecialFormatter(FormatingString);
        }

        private string FormatingString(string str) {
            // Text under 106 pixels is left as is. Longer text is split at dots and spaces, and
            // the words are added back greedily. Each word goes on the current line with a space
            // while the line stays under 106 pixels, and otherwise starts a new line.
            if(Fonts.OpenSans12.MeasureString(str).X < 106)
                return str;
            string[] outStr = str.Split('.', ' ');
            StringBuilder sb = new StringBuilder();
            sb.Append(outStr[0]);
            for(int i = 1; i < outStr.Length; i++) {
                if(Fonts.OpenSans12.MeasureString(sb +" "+ outStr[i]).X < 106)
                    sb.Append(" " + outStr[i]);
                else
                    sb.Append(Environment.NewLine + outStr[i]);
            }
            return sb.ToString();
        }

        public int MaxStep {
            get => _progressBar.MaxStep;
            set => _progressBar.MaxStep = value;
        }

        /// <summary>
        /// Write-only; it forwards the value straight to the bar.
        /// </summary>
        public int CurrentLevel {
            set => _progressBar.Value = value;
        }

        public string Image {
            set {
                // Loads three textures whose names are the given value followed by 1, 2 and 3.
                _image1 = LoaderTextureFont.GetTexture(value + 1);
                _image2 = LoaderTextureFont.GetTexture(value + 2);
                _image3 = LoaderTextureFont.GetTexture(value + 3);
                // One 70 by 70 image sits on the left, with two 35 by 35 images stacked to its
                // right. Together they fill the 105 by 70 block of _rect.
                _rectDistImg1 = new Rectangle(Rect.X, Rect.Y, 70, 70);
                _rectDistImg2 = new Rectangle(Rect.X + 70, Rect.Y, 35, 35);
                _rectDistImg3 = new Rectangle(Rect.X + 70, Rect.Y + 35, 35, 35);
                _isImageExist = true;
            }
        }
        public string Amount {
            set {
                // Only the first amount label changes, and the row is then centred again for its
                // new width.
                _labelsAmount[0].SetText(value);
                OnChangedLanguage(ControlUtils.GlobalLang);
            }
        }
        public string[] Requisites {
            set {
                StringBuilder string_ = new StringBuilder(100);
                // Each entry is cut to 20 characters plus "..." and the entries are joined with
                // line breaks.
                for(byte i = 0; i < value.Length; i++) {
                    string str = value[i].Length > 20?value[i].Substring(0, 20) + "...":value[i];
                    string_.Append(str);
                    if(value.Length > i + 1) string_.Append('\n');
                }
                string str_ = string_.ToString();
                var strs = str_.Split('\n');
                // With more than three lines, short lines are merged with " | " and output stops
                // after the third line.
                if (strs.Length > 3) {
                    string_.Clear();
                    int d = 0;
                    for (byte c = 0; c < strs.Length; c++) {
                        var str__ = strs[c];
                        if (str__.Length < 21) {
                            for(byte i = (byte)(c + 1); i < strs.Length; i++) {
                                // A following line is merged while the total length plus the three
                                // separator characters stays under 21. For example, "ab" and "cd"
                                // give 2+2+3 = 7 and become "ab | cd".
                                if(str__.Length + strs[i].Length + 3 < 21) {
                                    str__ = str__ + " | " + strs[i];
                                    c = i;
                                    if(str__.Length >= 21) {
                                        c = i;
                                        break;
                                    }
                                }
                                else {
                                    // Steps back one place so that the outer loop's increment
                                    // resumes at the line that did not fit.
                                    c = (byte)(i-1);
                                    break;
                                }
                            }
                            string_.Append(str__);
                        }
                        else {
                            string_.Append(strs[c]);
                        }
                        
                        // d counts the line breaks written. After two breaks, the third line is
                        // the last one.
                        if (d == 2) {
                            break;
                        }
                        if (value.Length > c + 1) {
                            d++;
                            string_.Append('\n');
                        }
                    }
                }
                str_ = string_.ToString();
                // Centres the text block vertically in the 70-pixel panel height.
                int height = (70 - (int)Fonts.OpenSans12.MeasureString(str_).Y) / 2;
                _labelDetails = new Label(5, height, Theme.Instance.GetLabelColor(LabelPurpose.Information), Fonts.OpenSans12);
                _labelDetails.SetText(str_);
                // The panel holds only the newest details label.
                _panelDetails.Controls.Clear();
                _panelDetails.Controls.Add(_labelDetails);
            }
        }

        private bool _isImageExist;
        private float _maxAmount;
        private Label _labelDetails;
        private Label _label1;
        private Label _labelItem;
        private Label[] _labelsAmount;
        private Rectangle _rect;
        private Rectangle _rectBgSource;
        private Rectangle _rectDistImg1;
        private Rectangle _rectDistImg2;
        private Rectangle _rectDistImg3;
        private Panel _panelDetails;
        private Texture2D _image1;
        private Texture2D _image2;
        private Texture2D _image3;

        private ProgressBarLinear _progressBar;

        /// <summary>
        /// The panel never takes input.
        /// </summary>
        public override bool ClickInControl() {
            return false;
        }

        public override void Draw() {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch) {
            _label1.Draw(spriteBatch);
            _labelsAmount[0].Draw(spriteBatch);
            _labelsAmount[1].Draw(spriteBatch);
            _labelsAmount[2].Draw(spriteBatch);
            _labelsAmount[3].Draw(spriteBatch);
            _panelDetails.Draw(spriteBatch);
            _progressBar.Draw(spriteBatch);
            // The left background block is drawn after the other parts, and the caption or images
            // are drawn on top of it.
            spriteBatch.Draw(LoaderTextureFont.Atlas, _rect, _rectBgSource, Color.White);
            // The item caption is shown only until the Image setter has been used.
            if (!_isImageExist)
                _labelItem.Draw(spriteBatch);
            else {
                spriteBatch.Draw(_image1, _rectDistImg1, Color.White);
                spriteBatch.Draw(_image2, _rectDistImg2, Color.White);
                spriteBatch.Draw(_image3, _rectDistImg3, Color.White);
            }
        }

        public override void SetPosition(int x, int y) {
            Offset(x - Rect.X, y - Rect.Y);
        }

        public override void Offset(int x, int y) {
            // The image rectangles are rebuilt from Rect in the Image setter, so they stay aligned
            // whether or not Offset ran earlier.
            _rectDistImg1.Offset(x, y);
            _rectDistImg2.Offset(x, y);
            _rectDistImg3.Offset(x, y);
            _rect.Offset(x, y);
            Rect.Offset(x, y);
            _progressBar.Offset(x, y);
            _panelDetails.Offset(x, y);
            _label1.Offset(x, y);
            _labelItem.Offset(x, y);
            _labelsAmount[0].Offset(x, y);
            _labelsAmount[1].Offset(x, y);
            _labelsAmount[2].Offset(x, y);
            _labelsAmount[3].Offset(x, y);
        }
    }
}
