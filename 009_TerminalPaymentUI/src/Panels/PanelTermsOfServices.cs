/*
 * A singleton paged viewer for terms pages loaded from local settings storage, with one more page
 * appended when the configured point has AddInfo text. The constructor loads the pages and builds
 * the first one. If loading throws, it schedules a delayed bug report and returns early, so the
 * pages stay null and Show never opens. The Prev and Next buttons change the page index and queue
 * CollectPage in _action. Draw runs that queued action after drawing the frame, so the new page
 * appears on the next frame. CollectPage rebuilds the canvas from the page's labels and images and
 * adds a page counter. Any screen change closes the viewer.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Terminal.Entities;
using Terminal.Providers;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Terminal.Providers.Network;
using Terminal.Providers.Storage;

namespace Terminal.Payment.UI.Panels
{
    public sealed class PanelTermsOfServices : Control
    {
        private const int LEFT_MARGIN = 25;
        private const int TOP_MARGIN = 20;

        /// <summary>
        /// _page is the zero-based current page; _pages holds the last index (length - 1), not the
        /// count.
        /// </summary>
        private byte _page;
        private byte _pages;
        /// <summary>
        /// A pending page rebuild: a button click sets it, and Draw runs it once and clears it.
        /// </summary>
        private Action _action;
        private readonly Color _textColor;
        private readonly Color _titleColor;

        private readonly Panel _canvas;
        private readonly ButtonZoomable _butExit;
        private readonly ButtonZoomable _butPrev;
        private readonly ButtonZoomable _butNext;

        internal OfferPage[] OfferPages
        {
            // Assigning pages re-runs the append, so each assignment adds the location page again
            // onto the given array.
            get => _offerPages;
            // The canvas is not rebuilt here; Show rebuilds it the next time the viewer opens.
            set
            {
                _offerPages = value;
                AddAdditionalPageIfExist();
                // Pages loaded after start (Commons.CheckAdditional) bring their own count
                _pages = (byte)(_offerPages.Length - 1);
            }
        }

        private OfferPage[] _offerPages;

        public static PanelTermsOfServices Instance { get; }

        static PanelTermsOfServices()
        {
            Instance = new PanelTermsOfServices();
        }

        private PanelTermsOfServices()
        {
            Rect = new Rectangle(50, 50, 1180, 924);
            Visibled = false;

            // The canvas holds the current page's content, which is rebuilt for each page, while
            // Controls holds only the three buttons drawn by base.Draw.
            _canvas = new Panel( 50, 50, 1180, 924, PanelType.Alert, ButtonZoomableRadius.TwentyFive)
            {
                Color = Color.White
            };

            _butExit = new ButtonZoomable(960, 838, 200, 66, ButtonZoomableRadius.Twenty) {
                Unit = "Information",
                Font = Fonts.OpenSansBold18,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.General),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.General),
                PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.General),
                PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.General)
            };
            _butExit.SetText("~ВИХІД");
            _butExit.OnClickAsync += Close;

            _butPrev = new ButtonZoomable(20, 838, 200, 66, ButtonZoomableRadius.Twenty) {
                Unit = "Information",
                Font = Fonts.OpenSansBold18,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.General),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.General),
                PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.General),
                PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.General)
            };
            _butPrev.SetText("~НАЗАД");
            _butPrev.OnClickAsync += obj => ButtonClick(false);
            // Hidden at first because viewing starts on page 0.
            _butPrev.Visibled = false;

            _butNext = new ButtonZoomable(325, 838, 200, 66, ButtonZoomableRadius.Twenty) {
                Unit = "Information",
                Font = Fonts.OpenSansBold18,
                UsualBackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.General),
                UsualTextColor = Theme.Instance.GetUsualButtonText(ButtonPurpose.General),
                PressedBackColor = Theme.Instance.GetPressedButtonBg(ButtonPurpose.General),
                PressedTextColor = Theme.Instance.GetPressedButtonText(ButtonPurpose.General)
            };
            _butNext.SetText("~ДАЛІ");
            _butNext.OnClickAsync += obj => ButtonClick(true);

            Controls.Add(_butExit);
            Controls.Add(_butPrev);
            Controls.Add(_butNext);
            
            _titleColor = Theme.Instance.GetLabelColor(LabelPurpose.CenterDarkGreen);
            _textColor = Color.Black;

            _page = 0;

            try
            {
                _offerPages = TotalStorage.Instance.SettingsData.Load<TermsOfServices>().Pages;
            }
            catch (Exception e)
            {
                // The bug report is sent from a background task after 120000 ms. The return skips
                // page setup and the OnChangeScreen subscription, leaving the pages null.
                Task.Run(async () =>
                {
                    await Task.Delay(120000);
                    NetworkCommons.SendBug(e, false, "Відсутня оферта в локальній БД");
                });
                return;
            }
            AddAdditionalPageIfExist();
            // For example, three stored pages plus AddInfo give four pages, so _pages is 3 and the
            // counter reads 1/4.
            _pages = (byte)(_offerPages.Length - 1);
            CollectPage();
            // The page and control arguments are ignored; any screen change just hides the viewer.
            InterfaceSettings.OnChangeScreen += (page, o) => Close(null);
        }

        /// <summary>
        /// A button is visible only when its move stays between 0 and _pages, which keeps _page in
        /// range. The rebuild is deferred to Draw.
        /// </summary>
        private void ButtonClick(bool forward)
        {
            if (forward)
                _page++;
            else
                _page--;
            _butNext.Visibled = _page < _pages;
            _butPrev.Visibled = _page > 0;
            _action = CollectPage;
        }

        /// <summary>
        /// Runs only when a point is configured and its AddInfo is non-empty. The pages are copied
        /// into an array one element longer, and a single-label page with the AddInfo text at 0,0
        /// is appended. The array passed in is left unchanged.
        /// </summary>
        private void AddAdditionalPageIfExist()
        {
            if (ApplicationConfig.Instance.Point != null && !string.IsNullOrEmpty(ApplicationConfig.Instance.Point.AddInfo))
            {
                var newOfferPages = new OfferPage[_offerPages.Length + 1];
                for (byte i = 0; i < _offerPages.Length; i++)
                {
                    newOfferPages[i] = _offerPages[i];
                }

                var page = new OfferPage();
                var lebel = new OfferLabel()
                {
                    X = 0, Y = 0, Font = OfferFont.Normal,
                    Text = ApplicationConfig.Instance.Point.AddInfo,
                    Type = TextType.Information
                };
                page.Labels = new[] { lebel };
                newOfferPages[_offerPages.Length] = page;
                _offerPages = newOfferPages;
            }
        }

        private void CollectPage()
        {
            // Null when loading failed in the constructor.
            if (_offerPages == null)
                return;
            // The previous page's controls are removed before the new ones are added.
            _canvas.Controls.Clear();
            // text
            foreach (var label in _offerPages[_page].Labels)
            {
                Color color = Color.Black;
                // Only Title gets the theme title color. Normal and every other type, including
                // Information used by the AddInfo page, are drawn black.
                switch (label.Type)
                {
                    case TextType.Title:
                        color = _titleColor;
                        break;

                    case TextType.Normal:
                        color = _textColor;
                        break;

                    default:
                        color = _textColor;
                        break;
                }
                // Margins are added to the stored offsets, so a label at 0,0 is placed at 25,20.
                var textLabel1 = new Label(label.X + LEFT_MARGIN, label.Y + TOP_MARGIN, color, ConvertFont(label.Font));
                // A label with null text shows a placeholder instead of failing.
                textLabel1.SetText(label.Text ?? "MISSING TEXT");
                _canvas.Controls.Add(textLabel1);
            }

            if (_offerPages[_page].Images != null)
            {
                // picture
                foreach (var offerImage in _offerPages[_page].Images)
                {
                    // Images are untinted white unless the page gives a color, which
                    // OfferPage.ConvertColor splits into red, green and blue.
                    Color offerImageColor = Color.White;
                    if (!String.IsNullOrEmpty(offerImage.Color))
                    {
                        var (r,g,b) = OfferPage.ConvertColor(offerImage.Color);
                        offerImageColor = new Color(r,g,b);
                    }
                    var canvasImage = new Image(offerImage.X, offerImage.Y, offerImage.Width, offerImage.Height, 
                        LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle(offerImage.Name));
                    canvasImage.Color = offerImageColor;
                    _canvas.Controls.Add(canvasImage);
                }
            }
            var textLabel = new Label(710, 850, Color.Gray, Fonts.OpenSansBold20);
            // The counter is one-based: page index 0 with _pages 2 shows 1/3.
            textLabel.SetText((_page + 1) + "/" + (_pages + 1));
            _canvas.Controls.Add(textLabel);
        }

        internal void Show()
        {
            // The viewer opens only if at least one page exists. The page is rebuilt right away
            // because _page may have changed since the last rebuild. Prev visibility is left as
            // Close set it.
            if (_offerPages != null && _offerPages.Any())
            {
                // Next is offered only when a page follows, also on the first opening.
                _butNext.Visibled = _page < _pages;
                CollectPage();
                Visibled = true;
            }
        }

        /// <summary>
        /// Resets to page 0 with Prev hidden and Next shown if more pages exist. The canvas keeps
        /// the old page until Show rebuilds it.
        /// </summary>
        public void Close(Control control)
        {
            if (!Visibled)
                return;
            Visibled = false;
            _page = 0;
            _butPrev.Visibled = false;
            _butNext.Visibled = _page < _pages;
        }

        public override bool ClickInControl()
        {
            // A hidden or disabled viewer never claims clicks; otherwise the base class hit-test
            // decides.
            if (!Visibled || !Enabled)
                return false;

            return base.ClickInControl();
        }

        public override void Draw(Microsoft.Xna.Framework.Graphics.SpriteBatch spriteBatch)
        {
            if (!Visibled)
            {
                // While hidden, each frame forces the index back to page 0.
                _page = 0;
                return;
            }
            // Drawing order is dimming, page content, then buttons; the queued rebuild runs after
            // them, so a page change shows up on the following frame.
            ControlUtils.DrawDisabledBG();
            _canvas.Draw(GraphicInstance.SpriteBatch);
            base.Draw(GraphicInstance.SpriteBatch);

            if (_action != null)
            {
                _action();
                _action = null;
            }
        }

        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void SetPosition(int x, int y){}

        public override void Offset(int x, int y){}

        private Microsoft.Xna.Framework.Graphics.SpriteFont ConvertFont(OfferFont font)
        {
            // Only Bold12 and Bold16 have their own fonts; every other value, including Normal,
            // falls back to regular size 12.
            switch (font)
            {
                case OfferFont.Bold12:
                    return Fonts.OpenSansBold12;
                case OfferFont.Bold16:
                    return Fonts.OpenSansBold16;
            }
            return Fonts.OpenSans12;
        }
    }
}
