using System;
using XNA.Themes;
using Xunit;

namespace Terminal.Tests
{
    public class UiTests
    {
        // The kiosk's theme (Content/Themes/theme1.bin) must give a colour for every purpose the
        // screens ask for, aliases included: a missing key throws while the screens are built.
        [Fact]
        public void ShippedThemeColoursEveryPurpose()
        {
            var theme = Theme.Instance;
            Assert.NotNull(theme);
            foreach (ButtonPurpose p in Enum.GetValues(typeof(ButtonPurpose)))
                Assert.NotEqual(theme.GetUsualButtonBg(p), theme.GetUsualButtonText(p));
            foreach (LabelPurpose p in Enum.GetValues(typeof(LabelPurpose)))
                Assert.NotEqual(0, theme.GetLabelColor(p).A);
            Assert.NotEqual(theme.BgColorBottomLayer, theme.GetLabelColor(LabelPurpose.AppLoadingLabel));
        }

        // Pango markup (the QR panel's server text) is laid out through GtkSharp's Cairo/Pango on .NET 10.
        [Fact]
        public void PangoMarkupIsDrawnIntoThePixelBuffer()
        {
            int width = 300, height = 100;
            byte[] data = PangoExtention.PangoTextFormatter.WriteTextToPNG("<b>Сума</b> 100 грн", "Sans 17", ref width, ref height);
            Assert.Equal(300 * 100 * 4, data.Length);
            Assert.InRange(width, 1, 300);
            Assert.Contains(data, b => b != 0);
        }
    }
}
