/*
 * Shows a full-screen description of a payment item, built from per-language text blocks that
 * carry their own positions, colours and fonts, plus a three-part logo or a placeholder.
 * Initialize takes the item either from its argument or from PaymentProvider. It builds labels for
 * each language that has non-empty text, then selects the set for the current language. The
 * language-change handler swaps that set later. Update and Draw poll and paint the two buttons.
 * The back button's visibility is set in Initialize and read in Next, so it also records which way
 * the screen was opened.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;
using Terminal.Payment.UI;
using static Terminal.Service.Loging.Logs;
using XNA.Controls;
using XNA.Themes;

namespace Terminal.Payment.UI
{
    internal class ExtendedInfo : Screen
    {
        #region Fields

        private Label                                  _title;
        /// <summary>
        /// The set currently drawn; it refers to one of the lists in _labelsForLang or to a fresh
        /// empty list.
        /// </summary>
        private List<Label>                            _labels;
        /// <summary>
        /// Label sets keyed by language, rebuilt on each Initialize; only languages with at least
        /// one non-empty text get an entry.
        /// </summary>
        private Dictionary<string, List<Label>> _labelsForLang;
        private ButtonZoomable                         _buttonBack;
        private ButtonZoomable                         _buttonNext;
        private Texture2D _textureItem1;
        private Texture2D _textureItem2;
        private Texture2D _textureItem3;
        private Rectangle _noLogo;
        /// <summary>
        /// True only when all three logo textures loaded; otherwise Draw shows the _noLogo atlas
        /// region.
        /// </summary>
        private bool                    _isImg; 

        #endregion 

        #region Properties

        /// <summary>
        /// The single shared instance, created by the static constructor, since the instance
        /// constructor is private.
        /// </summary>
        public static ExtendedInfo Instance { get; }

        #endregion 

        #region Constructor

        static ExtendedInfo()
        {
            try
            {
                Instance = new ExtendedInfo();
            }
            catch (Exception ex)
            {
                // The error is logged as fatal and rethrown, so type initialization fails and any
                // later use of the class fails too.
                AppError.Fatal(ex.ToString());
                throw;
            }
        }

        private ExtendedInfo() : base(InterfacePage.ExtendedInfo)
        {
            _buttonBack = new ButtonZoomable(30, 858, 320, 91, ButtonZoomableRadius._20) { Unit = "ExtendedInfo", Name = "Back" };
            _buttonBack.SetText("~НАЗАД");

            var imageBack = new Image(20, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow")) { Angle = -90 };
            _buttonBack.SetImage(imageBack, ButtonZoomable.ImageAlign.Left);
            // Back always returns to the EnterData page, whatever item is shown.
            _buttonBack.OnClickAsync += obj => { InterfaceSettings.SetCurentPage(InterfacePage.EnterData); };

            _buttonNext = new ButtonZoomable(930, 858, 320, 91, ButtonZoomableRadius._20) { Unit = "ExtendedInfo", Name = "Next" };
            _buttonNext.SetText("~ПРОДОВЖИТИ");

            var imageNext = new Image(20, 30, LoaderTextureFont.Atlas, LoaderTextureFont.GetRectangle("Arrow")) { Angle = 90 };
            _buttonNext.SetImage(imageNext, ButtonZoomable.ImageAlign.Right);
            _buttonNext.OnClickAsync += Next;

            _labelsForLang = new Dictionary<string, List<Label>>(3);
            // Subscribed once in the constructor rather than in Initialize, so the single instance
            // holds one handler.
            ControlUtils.OnChangeLanguage += Control_OnChangeLanguage;
        }

        #endregion

        #region Methods

        internal sealed override bool Initialize(object parameter)
        {
            SpriteFont titleFont;
            Item item;

            // A non-null parameter must be an Item, or the cast throws. This path hides the back
            // button, and Next reads that to go to the splash screen instead of the payment flow.
            if(parameter != null)
            {
                item = (Item)parameter;
                _buttonBack.Visibled = false;
            }
            else
            {
                item = PaymentProvider.Item;
                _buttonBack.Visibled = true;
                SharedElements.UpdateLabelProviderDescription();
            }
            // Cleared before refilling because Add throws on a language key left over from an
            // earlier call.
            _labelsForLang.Clear();
            string titleStr = SharedElements.GetTitle(item, out titleFont);
            _title = new Label(0, 0, Theme.Instance.GetLabelColor(LabelPurpose.Title), titleFont);
            // The formatter returns the text unchanged and, as a side effect, centres the title
            // vertically in the title panel: with a panel at Y 0, height 100 and text 40 high, y =
            // 0 + (100 - 40) / 2 = 30.
            _title.SetSpecialFormatter(arg =>
            {
                var y = (int)((PanelsHelper.Title.Rect.Y) + (PanelsHelper.Title.Rect.Height - titleFont.MeasureString(arg).Y) / 2);
                _title.SetPosition(30, y);
                return arg;
            });

            _title.SetText(titleStr);
            // If loading any of the three textures (the item's image name with suffix 1, 2 or 3)
            // throws, the placeholder is used; textures loaded before the failure stay assigned
            // but are not drawn.
            try
            {
                _textureItem1 = LoaderTextureFont.GetTexture(item.Image + "1");
                _textureItem2 = LoaderTextureFont.GetTexture(item.Image + "2");
                _textureItem3 = LoaderTextureFont.GetTexture(item.Image + "3");
                _isImg = true;
            }
            catch
            {
                _noLogo = LoaderTextureFont.GetRectangle("NoLogo");
                _isImg = false;
            }

            bool hasText = false;
            foreach(string lang in item.Descriptions.Keys)
            {
                ParamText[] parametres = item.Descriptions[lang];
                // A language counts only if its array holds at least one entry whose Text is
                // non-empty.
                if(parametres != null
                    && parametres.Length > 0
                    && parametres.FirstOrDefault(x => !string.IsNullOrEmpty(x.Text)) != null)
                {
                    hasText = true;
                    _labelsForLang.Add(lang, CreateText(item.Descriptions[lang]));
                }
            }
            // With no usable description in any language, the screen redirects to FaqPayment and
            // reports failure.
            if(!hasText)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.FaqPayment);
                return false;
            }

            // Picks the label set for the current language straight away, so Draw has a list to
            // show.
            Control_OnChangeLanguage(ControlUtils.GlobalLang);
            return true;
        }

        private void Next(Control obj)
        {
            // A hidden back button means the screen was opened with an explicit item, so it leaves
            // to the splash screen.
            if(!_buttonBack.Visibled)
            {
                InterfaceSettings.SetCurentPage(InterfacePage.SplashScreen);
                return;
            }
            // Type codes are tested in this order, so an item carrying several codes takes the
            // first matching branch; the last branch covers items with none of them.
            if(PaymentProvider.Item.Types.Contains((short)4))
            {
                SharedElements.UpdateLabelProviderDescription();
                var checkContract = new CheckContract(null);
                checkContract.SendData(0);
            }
            //monobank
            else if (PaymentProvider.Item.Types.Contains((short)7))
            {
                EnterData.Instance.ShowMonobankOffer();
                InterfaceSettings.SetCurentPage(InterfacePage.MonoOfferScreen);
            }
            else if (PaymentProvider.Item.Types.Contains((short)10) || PaymentProvider.Item.Types.Contains((short)9))
            {
                InterfaceSettings.SetCurentPage(InterfacePage.GasScreen);               
            }
            else
            {
                EnterData.Instance.ShowMonobankOffer();
                InterfaceSettings.SetCurentPage(InterfacePage.FaqPayment);
            }
        }

        internal sealed override void Remove(InterfacePage nextPage)
        {
            // Hides the MonobankNfc control on leaving, unless the interface reports FaqPayment as
            // the current page.
            if(!InterfaceSettings.IsCurrentPageTheSame(InterfacePage.FaqPayment))
                MonobankNfc.Instance.Visibled = false;
        }

        internal sealed override void Update(GameTime gameTime)
        {
            _buttonBack.ClickInControl();
            _buttonNext.ClickInControl();
        }

        internal sealed override void Draw(GameTime gameTime)
        {
            // A translucent white panel (alpha 100 of 255) behind the description area.
            Primitives2D.FillRectangle(GraphicInstance.SpriteBatch, new Rectangle(0, 185, 1280, 655), Color.FromNonPremultiplied(255, 255, 255, 100));
            // Labels are drawn first, so the title panel, logo and navigation painted afterwards
            // lie over them.
            for(byte i = 0; i <_labels.Count; i++)
                _labels[i].Draw(GraphicInstance.SpriteBatch);

            PanelsHelper.Title.Draw(GraphicInstance.SpriteBatch);
            _title.Draw(GraphicInstance.SpriteBatch);

            if(_isImg)
            {
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas, SharedElements.LogoBackGroundDest, SharedElements.LogoBackGroundSource, Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem1, SharedElements.RectDestLogo[0], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem2, SharedElements.RectDestLogo[1], Color.White);
                GraphicInstance.SpriteBatch.Draw(_textureItem3, SharedElements.RectDestLogo[2], Color.White);
            }
            else
            {
                // The placeholder is drawn at the top-left corner of the first logo slot at its
                // own atlas size, not stretched.
                GraphicInstance.SpriteBatch.Draw(LoaderTextureFont.Atlas,
                           new Vector2(SharedElements.RectDestLogo[0].X, SharedElements.RectDestLogo[0].Y),
                           _noLogo, Color.White);
            }

            PanelsHelper.Navigation.Draw(GraphicInstance.SpriteBatch);
            _buttonBack.Draw(GraphicInstance.SpriteBatch);
            _buttonNext.Draw(GraphicInstance.SpriteBatch);
        }

        private List<Label> CreateText(ParamText[] parametres)
        {
            var result = new List<Label>(10);

            for(byte i = 0; i < parametres.Length; i++)
            {
                // A font name missing from the loaded fonts empties the list and stops building,
                // so a language gets all its labels or none. An empty list later makes
                // Control_OnChangeLanguage fall back to another language.
                if(!LoaderTextureFont.GetFonts().ContainsKey(parametres[i].Font))
                {
                    result.Clear();
                    break;
                }
                // Each label takes its position, RGB colour and font from its entry; line spacing
                // is then reduced for every label.
                var label = new Label(parametres[i].X, parametres[i].Y, new Color((int)parametres[i].R, (int)parametres[i].G, (int)parametres[i].B), LoaderTextureFont.GetFonts()[parametres[i].Font]);
                label.SetText(parametres[i].Text);
                label.LineSpacing = 0.8;
                result.Add(label);
            }
            return result;
        }

        private void Control_OnChangeLanguage(string lang)
        {
            // A language with no entry at all starts from an empty set and uses the fallback below.
            {
                _labels = _labelsForLang.ContainsKey(lang) ? _labelsForLang[lang] : new List<Label>();

                // Fallback: the first dictionary entry that has labels. First throws when there is
                // none; that is logged as a warning and the empty set stays.
                if(_labels == null || _labels.Count == 0)
                {
                    try
                    {
                        var labels = _labelsForLang.First(x => x.Value != null && x.Value.Count > 0)
                                                   .Value;
                        if (labels != null && labels.Count > 0)
                            _labels = labels;
                    }
                    catch(Exception ex)
                    {
                        AppError.Warning(ex.ToString());
                    }
                }
            }
        }

        #endregion 
    }
}
