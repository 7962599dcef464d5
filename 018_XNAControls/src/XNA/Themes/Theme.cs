/*
 * Loads a color theme at startup and serves it as a process-wide singleton. The static constructor
 * builds Instance. Its private constructor reads theme.bin from the working directory, first
 * copying Content/Themes/theme1.bin there if the file is missing. The file holds Base64 text of
 * UTF-8 JSON, which ProxyTheme deserializes. Those values are copied into Theme's properties, most
 * of them get-only, and into dictionaries keyed by button, label and panel purpose that the getter
 * methods index. GetBgColor separately reads any theme file and returns only its two layer colors.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using static Terminal.Service.Loging.Logs;

namespace XNA.Themes
{
    public class Theme
    {
        /// <summary>
        /// Both button maps link each button purpose to its three state colors.
        /// </summary>
        private Dictionary<ButtonPurpose, ButtonColorState> _buttonsBackgrounds;
        private Dictionary<ButtonPurpose, ButtonColorState> _buttonsText;
        private Dictionary<LabelPurpose, Color> _labelsColor;
        private Dictionary<PanelPurpose, Color> _panelsColor;

        /// <summary>
        /// Name, BgColorAuthPanelForPhoneAsking and BgColorPanelDiiaInfo have setters and can
        /// change at run time; the get-only colors are fixed once the constructor finishes.
        /// </summary>
        public ThemeName Name { get; set; }
        public Color BgColorBottomLayer { get; }
        public Color BgColorCheckBox { get; }
        public Color BgColorDisplay { get; }
        public Color BgColorTopLayer { get; }
        public Color BgColorMessageBox { get; }
        public Color BgColorAuthPanelForPhoneAsking { get; set; }
        public Color BgColorPanelDark { get; }
        public Color BgColorPanelLight { get; }
        public Color BgColorPanelNavigation { get; }
        public Color BgColorPanelDiiaInfo { get; set; }
        public Color CheckColorCheckBox { get; }
        public Color DisplayWithTitleEmptyBg { get; }
        public Color DisplayWithTitleFullBg { get; }
        public Color DisplayWithTitleText { get; }
        public Color FrameColorCheckBox { get; }
        public Color IconColor { get; }
        public Color ListBoxBackColor { get; }
        public Color ListBoxSelectedItemColor { get; }
        public Color ListBoxSeparatorColor { get; }
        public Color Logo { get; }
        public Color PinPadTextColor { get; }
        public Color ProgressBarPipeColor { get; }
        public Color ProgressBarThumbColor { get; }
        public Color ScrollBarGuideColor { get; }
        public Color ScrollBarThumbReleasedColor { get; }
        public Color ScrollBarThumbPressedColor { get; }
        public Color Smile { get; }
        public Color TextColorCheckBox { get; }
        public Color TextColorDisplay { get; }
        public Color TitleBg { get; }
        public Color ToolTipBg { get; }
        public Color FrameForPoint { get; }
        public Color BgColorPanelPhoneNumber { get; }

        /// <summary>
        /// Set once by the static constructor; it stays null if loading failed.
        /// </summary>
        public static Theme Instance { get; }

        /// <summary>
        /// Catching here means a loading failure is logged as a warning and leaves Instance null,
        /// instead of making the type initializer throw on first use of Theme.
        /// </summary>
        static Theme()
        {
            try
            {
                Instance = new Theme();
            }
            catch (Exception ex)
            {
                AppError.Warning(ex.ToString());
            }
        }

        private Color InvertColor(Color color)
        {
            // Replaces each channel c with 255 - c and keeps alpha, so (255, 128, 0) becomes (0,
            // 127, 255).
            color.R = (byte)(255 - color.R);
            color.G = (byte)(255 - color.G);
            color.B = (byte)(255 - color.B);
            return color;
        }

        private Theme()
        {
            // The default is copied only when theme.bin is absent, so an existing theme.bin is
            // always the one loaded.
            if (!File.Exists("theme.bin"))
                File.Copy("Content/Themes/theme1.bin", "theme.bin", true);

            string themeBase64;
            // Reads the whole file as text; FromBinary throws FormatException if it is not Base64,
            // and the static constructor logs that.
            using (StreamReader r = new StreamReader("theme.bin"))
            {
                themeBase64 = r.ReadToEnd();
            }

            ProxyTheme theme = ProxyTheme.FromBinary(themeBase64);
            // Every value is copied from the deserialized proxy because Theme's get-only
            // properties can be assigned only here, in the constructor.
            Name = theme.Name;
            BgColorTopLayer = theme.BgColorTopLayer;
            BgColorBottomLayer = theme.BgColorBottomLayer;
            BgColorMessageBox = theme.BgColorMessageBox;
            BgColorAuthPanelForPhoneAsking = theme.BgColorAuthPanelForPhoneAsking;
            BgColorPanelDark = theme.BgColorPanelDark;
            BgColorPanelLight = theme.BgColorPanelLight;
            BgColorPanelNavigation = theme.BgColorPanelNavigation;
            BgColorPanelDiiaInfo = theme.BgColorPanelDiiaInfo;
            BgColorDisplay = theme.BgColorDisplay;
            BgColorCheckBox = theme.BgColorCheckBox;
            CheckColorCheckBox = theme.CheckColorCheckBox;
            DisplayWithTitleText = theme.DisplayWithTitleText;
            DisplayWithTitleFullBg = theme.DisplayWithTitleFullBg;
            DisplayWithTitleEmptyBg = theme.DisplayWithTitleEmptyBg;
            FrameColorCheckBox = theme.FrameColorCheckBox;
            IconColor = theme.IconColor;
            ListBoxBackColor = theme.ListBoxBackColor;
            ListBoxSelectedItemColor = theme.ListBoxSelectedItemColor;
            ListBoxSeparatorColor = theme.ListBoxSeparatorColor;
            PinPadTextColor = theme.PinPadTextColor;
            ProgressBarPipeColor = theme.ProgressBarPipeColor;
            ProgressBarThumbColor = theme.ProgressBarThumbColor;
            ScrollBarThumbPressedColor = theme.ScrollBarThumbPressedColor;
            ScrollBarThumbReleasedColor = theme.ScrollBarThumbReleasedColor;
            ScrollBarGuideColor = theme.ScrollBarGuideColor;
            Logo = theme.Logo;
            Smile = theme.Smile;
            TextColorCheckBox = theme.TextColorCheckBox;
            TextColorDisplay = theme.TextColorDisplay;
            TitleBg = theme.TitleBg;
            ToolTipBg = theme.ToolTipBg;
            FrameForPoint = theme.FrameForPoint;
            BgColorPanelPhoneNumber = theme.BgColorPanelPhoneNumber;
            _buttonsBackgrounds = theme.ButtonsBg;
            _buttonsText = theme.ButtonsText;
            _labelsColor = theme.LabelsColor;
            _panelsColor = theme.PanelsColor;
        }

        /// <summary>
        /// Each getter indexes a dictionary loaded from the theme file, so a purpose missing from
        /// the file throws KeyNotFoundException. The two Usual getters default to
        /// ButtonPurpose.Forward.
        /// </summary>
        public Color GetUsualButtonBg(ButtonPurpose buttonPurpose = ButtonPurpose.Forward)
        {
            return _buttonsBackgrounds[buttonPurpose].UsualColor;
        }

        public Color GetPressedButtonBg(ButtonPurpose buttonPurpose)
        {
            return _buttonsBackgrounds[buttonPurpose].PressedColor;
        }

        public Color GetDisabledButtonBg(ButtonPurpose buttonPurpose)
        {
            return _buttonsBackgrounds[buttonPurpose].DisabledColor;
        }

        public Color GetUsualButtonText(ButtonPurpose buttonPurpose = ButtonPurpose.Forward)
        {
            return _buttonsText[buttonPurpose].UsualColor;
        }

        public Color GetPressedButtonText(ButtonPurpose buttonPurpose)
        {
            return _buttonsText[buttonPurpose].PressedColor;
        }

        public Color GetDisabledButtonText(ButtonPurpose buttonPurpose)
        {
            return _buttonsText[buttonPurpose].DisabledColor;
        }

        public Color GetLabelColor(LabelPurpose labelPurpose)
        {
            return _labelsColor[labelPurpose];
        }

        /// <summary>
        /// Returns the bottom layer first and the top layer second, read from the file at path
        /// without changing this instance. The file uses the same Base64-wrapped JSON as theme.bin.
        /// </summary>
        public Color[] GetBgColor(string path)
        {
            ProxyTheme theme = ProxyTheme.FromBinary(File.ReadAllText(path));
            return new Color[] { theme.BgColorBottomLayer, theme.BgColorTopLayer };
        }

        /// <summary>
        /// Settable mirror of Theme's data that Json.NET fills by property name. Properties missing
        /// from the JSON keep their defaults: transparent black for a Color and null for a
        /// dictionary.
        /// </summary>
        private class ProxyTheme
        {
            public ThemeName Name { get; set; }
            public Color BgColorBottomLayer { get; set; }
            public Color BgColorTopLayer { get; set; }
            public Color BgColorMessageBox { get; set; }
            public Color BgColorAuthPanelForPhoneAsking { get; set; }
            public Color BgColorPanelDark { get; set; }
            public Color BgColorPanelLight { get; set; }
            public Color BgColorPanelNavigation { get; set; }
            public Color BgColorPanelDiiaInfo { get; set; }
            public Color BgColorDisplay { get; set; }
            public Color BgColorCheckBox { get; set; }
            public Color CheckColorCheckBox { get; set; }
            public Color DisplayWithTitleEmptyBg { get; set; }
            public Color DisplayWithTitleFullBg { get; set; }
            public Color DisplayWithTitleText { get; set; }
            public Color FrameColorCheckBox { get; set; }
            public Color IconColor { get; set; }
            public Color ListBoxBackColor { get; set; }
            public Color ListBoxSelectedItemColor { get; set; }
            public Color ListBoxSeparatorColor { get; set; }
            public Color Logo { get; set; }
            public Color PinPadTextColor { get; set; }
            public Color ProgressBarPipeColor { get; set; }
            public Color ProgressBarThumbColor { get; set; }
            public Color ScrollBarGuideColor { get; set; }
            public Color ScrollBarThumbReleasedColor { get; set; }
            public Color ScrollBarThumbPressedColor { get; set; }
            public Color Smile { get; set; }
            public Color TextColorCheckBox { get; set; }
            public Color TextColorDisplay { get; set; }
            public Color TitleBg { get; set; }
            public Color ToolTipBg { get; set; }
            public Color FrameForPoint { get; set; }
            public Color BgColorPanelPhoneNumber { get; set; }
            public Dictionary<ButtonPurpose, ButtonColorState> ButtonsBg { get; set; }
            public Dictionary<ButtonPurpose, ButtonColorState> ButtonsText { get; set; }
            public Dictionary<LabelPurpose, Color> LabelsColor { get; set; }
            public Dictionary<PanelPurpose, Color> PanelsColor { get; set; }

            public static ProxyTheme FromBinary(string text)
            {
                // Decodes the Base64 text to bytes, reads them as UTF-8 and parses the result as
                // JSON; for example, "e30=" becomes "{}".
                string cvText = Encoding.UTF8.GetString(Convert.FromBase64String(text));
                return JsonConvert.DeserializeObject<ProxyTheme>(cvText);
            }

            public static ProxyTheme FromJson(string text)
            {
                // Parses plain JSON without the Base64 layer.
                return JsonConvert.DeserializeObject<ProxyTheme>(text);
            }
        }
    }

    /// <summary>
    /// Holds the colors for one button purpose, one per state: usual, pressed and disabled.
    /// </summary>
    public class ButtonColorState
    {
        public Color UsualColor { get; set; }
        public Color PressedColor { get; set; }
        public Color DisabledColor { get; set; }
    }
    
}
