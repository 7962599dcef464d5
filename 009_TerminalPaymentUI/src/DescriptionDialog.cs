/*
 * Shows a modal description for one dictionary item and, separately, a modal listing the services
 * found for a recipient lookup. DescriptionDialog builds a label set for each language that has
 * description text, picks one set, and draws it over two stacked panels with a close button.
 * PanelRecipientInfo turns the found item ids into provider buttons laid out on a fixed grid, or
 * in a list box past twelve items. Picking a button forwards the matching received account to
 * Commons.SelectFoundService.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Entities;
using Microsoft.Xna.Framework;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using System.Linq;

namespace Terminal.Payment.UI
{
    public class DescriptionDialog : Control
    {
        private Panel _panel1;
        private Panel _panel2;
        private Button _butClose;
        private List<Label> _labels;
        /// <summary>
        /// Label sets keyed by language, filled once in the constructor; a language gets an entry
        /// only when at least one of its entries has non-empty text.
        /// </summary>
        private Dictionary<string, List<Label>> _labelsForLang;
        public DescriptionDialog(int itemId, Action actionClose)
        {

            Item item = ApplicationConfig.Instance.Dictionaries.GetItem(itemId);

            _panel1 = new Panel(50, 150, 1180, 750, PanelType.Dialog, ButtonZoomableRadius.TwentyPixel);
            _panel1.Color = Theme.Instance.BgColorPanelDark;

            // Both panels share the same rectangle; drawn second, this white fill at alpha 100
            // lightens the dark panel beneath it.
            _panel2 = new Panel(50, 150, 1180, 750, PanelType.Dialog, ButtonZoomableRadius.TwentyPixel);
            _panel2.Color = Color.FromNonPremultiplied(255, 255, 255, 100);
           
            _labelsForLang = new Dictionary<string, List<Label>>(3);
            bool addAtLeastOne = false;
            foreach (var lang in item.Descriptions.Keys)
            {
                var desc = item.Descriptions[lang];
                // A language qualifies on text alone, so Visibled can become true even when
                // CreateText later returns an empty list because a font is not loaded.
                if (desc != null && desc.Length > 0 && desc.FirstOrDefault(x=> !String.IsNullOrEmpty(x.Text)) != null)
                {
                    addAtLeastOne = true;
                    _labelsForLang.Add(lang, CreateText(item.Descriptions[lang]));
                }
            }

            Visibled = addAtLeastOne;//не показуваьт панель если нет ни одного описания

            // The button spans x 1200–1260 and y 120–180, so it straddles the panel's top-right
            // corner (the panel reaches x 1230 and starts at y 150).
            _butClose = new Button(1200, 120, 60, 60, "IconClose");
            _butClose.BackColor = Theme.Instance.GetUsualButtonBg(ButtonPurpose.LightColor);
            _butClose.Unit = "GlobalInputWithDisplay";
            _butClose.OnClickAsync += (obj) =>
            {
                actionClose?.Invoke();
            };

            // Picks the initial label set once; if the current language has no labels, the first
            // language that has labels is used.
            Control_OnChangeLanguage(ControlUtils.GlobalLang);


        }
        // Диалог стоит на своём месте экрана: двигать его нечего.
        public override void SetPosition(int x, int y) { }

        public override void Offset(int x, int y) { }

        /// <summary>
        /// Always reports the click as handled, so taps never reach controls beneath the dialog;
        /// while visible, only the close button reacts.
        /// </summary>
        public override bool ClickInControl()
        {
            if (Visibled)
                _butClose.ClickInControl();
            return true;
        }
        public override void Draw()
        {
            Draw(GraphicInstance.SpriteBatch);
        }

        public override void Draw(SpriteBatch spriteBatch)
        {
            if (Visibled)
            {
                ControlUtils.DrawDisabledBG();
                _panel1.Draw(spriteBatch);
                _panel2.Draw(spriteBatch);
                _butClose.Draw(spriteBatch);
                for (byte i = 0; _labels != null && i < _labels.Count; i++)
                    _labels[i].Draw(GraphicInstance.SpriteBatch);
                for (byte i = 0; _labels != null && i < _labels.Count; i++)
                {
                    _labels[i].Draw(spriteBatch);
                }
            }
        }

        /// <summary>
        /// Turns each description entry into a positioned, coloured label; the caller relies on
        /// this to build one list per language.
        /// </summary>
        private List<Label> CreateText(ParamText[] parametres)
        {
            List<Label> labels = new List<Label>(10);

            for (byte i = 0; i < parametres.Length; i++)
            {
                if (!LoaderTextureFont.GetFonts().ContainsKey(parametres[i].Font))// Такой шрифт не загружен
                {
                    // One unknown font voids the whole language rather than showing it partly; the
                    // empty list lets Control_OnChangeLanguage fall back to another language.
                    labels.Clear();
                    break;
                }

                Label l = new Label(parametres[i].X, parametres[i].Y, new Color((int)parametres[i].R, (int)parametres[i].G, (int)parametres[i].B), LoaderTextureFont.GetFonts()[parametres[i].Font]);
                l.SetText(parametres[i].Text);
                l.LineSpacing = 0.8;
                labels.Add(l);
            }

            return labels;
        }
        /// <summary>
        /// If no language has labels, _labels ends up null and the label loops in Draw skip
        /// drawing.
        /// </summary>
        private void Control_OnChangeLanguage(string lang)
        {
            _labels = _labelsForLang.ContainsKey(lang) ? _labelsForLang[lang] : null;
            // A missing or empty set for the current language falls back to the first language
            // that has labels.
            if (_labels == null || _labels.Count == 0)
            {
                var labels = _labelsForLang.FirstOrDefault(x => x.Value != null && x.Value.Count > 0).Value;
                if (labels != null && labels.Count > 0)
                    _labels = labels;

            }

        }
    }
}
