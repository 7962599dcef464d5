using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Payment.UI;
using Terminal.Provider.Hardware.Monitoring;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;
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

        // The kiosk's start as AppLoading.Run drives it (StartUp), with the seeded settings against the stand-in: the
        // keys come from the server, the dictionaries are loaded, and after the restart a first start asks for
        // (ApplicationConfig read anew) every check passes: no offline cause, Success.
        [Fact]
        public void StartGetsKeysAndDictionariesFromTheServerAndSucceeds()
        {
            ScratchWorkFolder.Init();
            using var server = ScratchWorkFolder.StartServer();
            var offlineCauses = new List<string>();
            bool success = false;
            var seeded = TotalStorage.Instance.SettingsData.Load<WrapperIP>();
            try
            {
                for (int run = 0; run < 2 && !success; run++)
                {
                    ApplicationConfig.Instance.Init();
                    foreach (var a in server.Addresses())
                        ApplicationConfig.Instance.IP[a.Key] = new IP_address { Domain = a.Value.Domain, Port = a.Value.Port };
                    if (run == 0 && File.Exists(ApplicationConfig.Instance.Keys.Path + "private.key"))
                        File.Delete(ApplicationConfig.Instance.Keys.Path + "private.key");
                    var done = new ManualResetEventSlim();
                    Action<string, object[]> restart = (message, _) => { if (message == "restart") done.Set(); };
                    TraceEvent.Process += restart;
                    var startUp = new StartUp(level => { }, offlineCauses.Add);
                    startUp.Success += () => { success = true; done.Set(); };
                    startUp.AllowCheckDictionary();
                    done.Wait(90000);
                    TraceEvent.Process -= restart;
                }
            }
            finally { TotalStorage.Instance.SettingsData.Store(seeded); ApplicationConfig.Instance.Init(); }   // the start keeps the server's plan
            Assert.Empty(offlineCauses);
            Assert.True(success);
            Assert.True(File.Exists(ApplicationConfig.Instance.Keys.Path + "private.key"));
            Assert.Contains(ApplicationConfig.Instance.Dictionaries.Dictionary.Items, item => item.Name("UA") == "Поповнення рахунку");
        }

        // The out-of-service page's PIN (PinPad.OnAllowAccess -> ScreenManager.PinPad_OnAllowAccess): a point locked
        // from the portal is unlocked and stored, and the kiosk goes to the main menu.
        [Fact]
        public void PinOnTheOutOfServicePageUnlocksThePointAndOpensTheMenu()
        {
            ScratchWorkFolder.Init();
            ApplicationConfig.Instance.Init();
            ApplicationConfig.Instance.Point.Locked = true;
            InterfaceSettings.CurentPage = InterfacePage.OutOfService;
            var pages = new List<InterfacePage>();
            Action<InterfacePage, object> onChange = (page, _) => pages.Add(page);
            InterfaceSettings.OnChangeScreen += onChange;
            try { ScreenManager.PinPad_OnAllowAccess(); }
            finally { InterfaceSettings.OnChangeScreen -= onChange; InterfaceSettings.CurentPage = InterfacePage.AppLoading; }
            Assert.Equal(new[] { InterfacePage.MainMenu }, pages);
            Assert.False(TotalStorage.Instance.SettingsData.Load<Point>().Locked);
        }
    }
}
