/*
 * Shows an overlay with a QR code built from a URL, a close button and, optionally, an instruction
 * panel with an icon, a title and text. Show turns the URL into a texture through QRCoder (bitmap,
 * then PNG in memory, then Texture2D), puts it into the inner panel through SetImage and makes the
 * control visible. With a positive duration, a background task waits on an AutoResetEvent and
 * calls Close when the wait times out or the event is set. Close hides the control, sets that
 * event and disposes the texture. The close button calls Close and then raises OnClosed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using QRCoder;
using Terminal.Service.Loging;
using XNA.Controls;
using Image = XNA.Controls.Image;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using static Terminal.Entities.Extentions;

namespace Terminal.Payment.UI
{
    /// <summary>
    /// Панель QR-Code
    /// </summary>
    public class QrPanel : Control
    {
        /// <summary>
        /// Fixed overlay size; the constructor and SetImage position the QR image and the
        /// instruction panel against these values.
        /// </summary>
        private const int WIDTH = 1000, HEIGHT = 800;

        /// <summary>
        /// Событие закрытия QR-панели
        /// </summary>
        public event Action OnClosed;

        #region Поля

        /// <summary>
        /// Inner container for the close button, the instruction panel and the current QR image;
        /// Draw and ClickInControl go through it.
        /// </summary>
        private Panel _panel;
        /// <summary>
        /// Stays null when all three constructor arguments are null; SetImage picks the QR position
        /// by checking it.
        /// </summary>
        private Panel _panelInstruction;
        private ButtonZoomable _butClose;
        /// <summary>
        /// Replaced on each Show and disposed by Close.
        /// </summary>
        private Texture2D _qrcodeTexture;
        /// <summary>
        /// Draw renders nothing, not even the dimmed background, while this is null, so a Show
        /// whose texture could not be built leaves the overlay invisible even though Visibled is
        /// true.
        /// </summary>
        private Image _qrCode;
        /// <summary>
        /// Template icon: CreatePanel reads its width for text offsets and adds a clone of it to
        /// the instruction panel.
        /// </summary>
        private Image _iconInfo;
        /// <summary>
        /// Created by each Show with a positive duration; Close sets it so the waiting task ends
        /// early.
        /// </summary>
        private AutoResetEvent _autoResetEvent;

        #endregion

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="titleKey">Ключ человекопонятного донесения информации</param>
        /// <param name="textKey">Ключ человекопонятного донесения информации</param>
        /// <param name="nameLogotip">Название логотипа из атласа логотипов</param>
        public QrPanel(string titleKey, string textKey, string nameLogotip)
        {
            _qrCode = null;
            Visibled = false;
            // Rect matches the inner panel at (140, 112). Offset and SetPosition are empty, so it
            // never moves.
            Rect = new Rectangle(140, 112, WIDTH, HEIGHT);
            _panel = new Panel(140, 112, WIDTH, HEIGHT, PanelType.New, ButtonZoomableRadius.Bounds);
            _panel.Color = Color.Transparent;
            // The button sits at (710, 680) inside the panel and uses the same theme colours
            // pressed and unpressed.
            _butClose = new ButtonZoomable(710, 680, 260, 90, ButtonZoomableRadius.Round)
            {
                UsualBackColor = XNA.Themes.Theme.Instance.GetUsualButtonBg(XNA.Themes.ButtonPurpose.ForNextWindow),
                PressedBackColor = XNA.Themes.Theme.Instance.GetUsualButtonBg(XNA.Themes.ButtonPurpose.ForNextWindow),
                UsualTextColor = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.ForNextWindow),
                PressedTextColor = XNA.Themes.Theme.Instance.GetUsualButtonText(XNA.Themes.ButtonPurpose.ForNextWindow)
            };
            _butClose.SetText("~НЕ ЦІКАВО");
            _butClose.Font = Fonts.OpenSansBold18;
            _butClose.Unit = "QrPanel";
            // Close runs first, so the overlay is already hidden when OnClosed subscribers run;
            // exceptions from subscribers or from disposal are logged as warnings and not
            // rethrown.
            _butClose.OnClickAsync += (control) =>
            {
                Close();
                try
                {
                    OnClosed?.Invoke();
                    _qrcodeTexture.Dispose();
                }
                catch (Exception exc)
                {
                    Logs.AppError.Warning(exc.ToString());
                }
            };

            //Добавление элементов
            _panel.Controls.Add(_butClose);
            // The parameterless constructor passes three nulls, which yields an overlay with no
            // instruction panel.
            if (titleKey == null && textKey == null && nameLogotip == null)
                _panelInstruction = null;
            else
            {
                // Must be set before CreatePanel, which reads _iconInfo.Rect and clones it.
                _iconInfo = new Image(20, 20, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle(nameLogotip));
                _panelInstruction = CreatePanel(titleKey, textKey, 468);
                // The 468-wide panel sits 30 px from the left and is centred vertically; a 200 px
                // high panel gets y = (800 - 200) / 2 = 300.
                _panelInstruction.SetPosition(30, (HEIGHT - _panelInstruction.Rect.Height) / 2);
                _panel.Controls.Add(_panelInstruction);
            }
        }

        public QrPanel() : this(null, null, null)
        {
        }

        /// <summary>
        /// Calls on one instance hold its lock in turn. A call made while the overlay is visible
        /// returns at once, so the QR code and timeout from the first call stay in place.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void Show(string urlQrCode, int duration = 0)
        {
            if (Visibled)
                return;
            if (duration > 0)
            {
                _autoResetEvent = new AutoResetEvent(false);
                string threadName = System.Threading.Thread.CurrentThread.Name;
                Task.Run(() =>
                {
                    try
                    {
                        Thread.CurrentThread.SetName(threadName + "/t_85");
                        // WaitOne returns when duration milliseconds pass or when Close sets the
                        // event; Close is called in either case.
                        _autoResetEvent.WaitOne(duration);
                        Close();
                    }
                    catch (Exception exc)
                    {
                        Logs.AppError.Warning(exc.ToString());
                    }
                });
            }
            // Создаем текстуру для QR-кода
            _qrcodeTexture = CreateTexture2DQrcode(urlQrCode);
            SetImage();
            Visibled = true;
        }

        /// <inheritdoc />
        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        /// <inheritdoc />
        public override void Draw(SpriteBatch spriteBatch)
        {
            if (!Visibled)
                return;

            // Draw order: dim the whole screen, fill Rect with the bottom-layer colour, lay the
            // atlas background tinted with the top-layer colour over it, then draw the panel and
            // its children.
            if (_qrCode != null)
            {
                ControlUtils.DrawDisabledBG();
                Primitives2D.FillRectangle(spriteBatch, Rect, XNA.Themes.Theme.Instance.BgColorBottomLayer);
                spriteBatch.Draw(LoaderTextureFont.Atlas, Rect, LoaderTextureFont.BackgroundLayer, XNA.Themes.Theme.Instance.BgColorTopLayer);
                _panel.Draw(spriteBatch);
            }
        }

        /// <inheritdoc />
        public override bool ClickInControl()
        {
            // While hidden, the control reports no click and nothing reaches the inner panel or
            // the close button.
            if (!Visibled)
                return false;
            return _panel.ClickInControl();
        }

        /// <summary>
        /// NotImplementationMethod
        /// </summary>
        public override void Offset(int x, int y)
        {
        }

        /// <summary>
        /// NotImplementationMethod
        /// </summary>
        public override void SetPosition(int x, int y)
        {
        }

        /// <summary>
        /// Закрывает окно QR-кода при необходимости
        /// </summary>
        internal void Close()
        {
            // Hides first, then releases a pending timeout task, then frees the texture. The Image
            // keeps pointing at the disposed texture, but Draw skips it while hidden, and the next
            // Show replaces it.
            Visibled = false;
            _autoResetEvent?.Set();
            _qrcodeTexture?.Dispose();
        }

        private void SetImage()
        {
            // Removes the previous image so repeated Show calls do not stack images in the panel.
            if (_qrCode != null)
            {
                _panel.Controls.Remove(_qrCode);
                _qrCode = null;
            }
            if (_qrcodeTexture != null)
            {
                // The source rectangle trims 15 px from every edge of the bitmap. With no
                // instruction panel, a 500x500 texture lands at x = (1000 - 500) / 2 = 250 and y =
                // (800 - 500 + 72) / 2 = 186. Beside the instruction panel it lands at x = 1000 -
                // 500 - 5 = 495 and y = (800 - 500 + 30) / 2 = 165.
                if (_panelInstruction == null)
                    _qrCode = new Image((WIDTH - _qrcodeTexture.Width) / 2, (HEIGHT - _qrcodeTexture.Height + 72) / 2, _qrcodeTexture, new Rectangle(15, 15, _qrcodeTexture.Width - 30, _qrcodeTexture.Height - 30));
                else
                    _qrCode = new Image(WIDTH - _qrcodeTexture.Width - 5, (HEIGHT - _qrcodeTexture.Height + 30) / 2, _qrcodeTexture, new Rectangle(15, 15, _qrcodeTexture.Width - 30, _qrcodeTexture.Height - 30));
                _panel.Controls.Add(_qrCode);
            }
        }

        /// <summary>
        /// Returns null for a null or empty URL, and for any failure during generation, which is
        /// logged as a warning. The caller owns the returned texture.
        /// </summary>
        private Texture2D CreateTexture2DQrcode(string url)
        {
            if (string.IsNullOrEmpty(url))
                return null;

            Texture2D texture2Dqrcode;
            // генерируем из полученых данных qrcode-bitmap
            try
            {
                PayloadGenerator.Url payload = new PayloadGenerator.Url(url);
                string payloadCreatedString = payload.ToString();
                QRCodeGenerator qrGenerator = new QRCodeGenerator();
                // Error correction level Q, with UTF-8 forcing and BOM left off and the default
                // ECI mode.
                QRCodeData qrCodeData = qrGenerator.CreateQrCode(payloadCreatedString, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default);
                Base64QRCode qrCode = new Base64QRCode(qrCodeData);
                QRCode code = new QRCode(qrCodeData);
                // Pixels per QR module: 8 for URLs shorter than 79 characters, 7 otherwise.
                using (Bitmap qrCodeAsBitmap = code.GetGraphic(url.Length < 79 ? 8 : 7))
                {
                    using (MemoryStream stream = new MemoryStream())
                    {
                        qrCodeAsBitmap.Save(stream, ImageFormat.Png);
                        // Rewinds to the start of the PNG data so FromStream reads the whole
                        // image.
                        stream.Position = 0;
                        texture2Dqrcode = Texture2D.FromStream(GraphicInstance.Device, stream);
                    }
                }
            }
            catch (Exception exc)
            {
                Logs.AppError.Warning(exc.ToString());
                return null;
            }
            return texture2Dqrcode;
        }

        /// <summary>
        /// Builds the instruction panel. The text height is the tallest wrapped text across all
        /// languages, so the panel size does not depend on the current language. If a nonzero
        /// maxHeight is smaller than the content, the text goes into a ListBoxTexture with one
        /// pre-rendered texture per language; otherwise it goes into a wrapping Label. The
        /// constructor passes no maxHeight, so it takes the Label branch.
        /// </summary>
        private Panel CreatePanel(string titleKey, string textKey, int width, int maxHeight = 0)
        {
            SpriteFont titleFont = Fonts.OpenSansBold16;
            SpriteFont textFont = Fonts.OpenSansBold14;

            // A nonzero maxHeight is raised to at least the icon height plus 50; with a 20 px icon
            // that is 70.
            if (maxHeight != 0)
                if (maxHeight < _iconInfo.Rect.Height + 20 + 20 + 10)
                    maxHeight = _iconInfo.Rect.Height + 20 + 20 + 10;

            // The title is measured only in the default language.
            int titleHeight = (int)titleFont.MeasureString(ControlUtils.GetTextForKeyAndDefaultLang(titleKey)).Y;
            int textHeight = 0;
            foreach (string lang in ControlUtils.GetAllLanguages())
            {
                // The wrap width leaves 40 px on the left, 10 px on the right and the icon width;
                // with width 468 it is 418 minus the icon width.
                string tempText = ControlHelper.TextBlockLeftAlign(ControlUtils.GetTextForLangAndKey(lang, textKey), width - 40 - 10 - _iconInfo.Rect.Width, textFont);
                int tempHeight = (int)textFont.MeasureString(tempText).Y;
                if (tempHeight > textHeight)
                    textHeight = tempHeight;
            }

            // The title starts after the icon column, half a title height from the top.
            Label title = new Label(40 + _iconInfo.Rect.Width, titleHeight / 2, XNA.Themes.Theme.Instance.GetLabelColor(XNA.Themes.LabelPurpose.LineLikeButton), titleFont);
            title.SetText(titleKey);

            Panel panel;
            // Content height is the title, a gap of half a title height, and the text.
            if (maxHeight != 0 && maxHeight < textHeight + titleHeight + titleHeight / 2)
            {
                panel = new Panel(0, 0, width, maxHeight, PanelType.New, ButtonZoomableRadius.Bounds);
                #region Создание задника
                ListBoxTexture lbTexture = new ListBoxTexture(40 + _iconInfo.Rect.Width, titleHeight + titleHeight / 2, width - 45 - _iconInfo.Rect.Width, maxHeight - titleHeight - titleHeight / 2 - 10);
                TextureCreator bg;
                int bgW = width - 25 - _iconInfo.Rect.Width;
                Vector2 bgSize = new Vector2(bgW, textHeight);
                // Keyed by language, one texture each; each TextureCreator is disposed after its
                // canvas is taken.
                Dictionary<string, Texture2D> txDictionary = new Dictionary<string, Texture2D>(3);
                foreach (string lang in ControlUtils.GetAllLanguages())
                {
                    bg = new TextureCreator(bgW, textHeight, Color.Transparent);
                    string tempText = ControlUtils.GetTextForLangAndKey(lang, textKey);
                    bg.DrawString(tempText, textFont, XNA.Themes.Theme.Instance.GetLabelColor(XNA.Themes.LabelPurpose.FloristicOrnament), Vector2.Zero);
                    txDictionary.Add(lang, bg.GetCanvas());
                    bg.Dispose();
                }
                lbTexture.SetTexture(txDictionary, bgSize);
                #endregion
                panel.Controls.Add(lbTexture);
            }
            else
            {
                // Определение высоты панели
                int panelHeight = (textHeight + titleHeight + titleHeight / 2) + 10 < 20 + _iconInfo.Rect.Height + 20 ? 20 + _iconInfo.Rect.Height + 20 : (textHeight + titleHeight + titleHeight / 2) + 10;

                panel = new Panel(0, 0, width, panelHeight, PanelType.New, ButtonZoomableRadius.Bounds);
                Label text = new Label(40 + _iconInfo.Rect.Width, titleHeight + titleHeight / 2, XNA.Themes.Theme.Instance.GetLabelColor(XNA.Themes.LabelPurpose.ForInformation), textFont);
                // Wraps each language's text at the same width used to measure textHeight above.
                text.SetSpecialFormatter(arg => ControlHelper.TextBlockLeftAlign(arg, width - 40 - 10 - _iconInfo.Rect.Width, textFont));
                text.SetText(textKey);
                panel.Controls.Add(text);
            }

            // A clone per panel, placed 20 px from the left and centred vertically.
            Image icon = _iconInfo.Clone() as Image;
            icon.SetPosition(20, (panel.Rect.Height - icon.Rect.Height) / 2);

            panel.Color = XNA.Themes.Theme.Instance.BgColorPanelDiiaInfo;
            panel.Controls.Add(icon);
            panel.Controls.Add(title);

            return panel;
        }
    }
}
