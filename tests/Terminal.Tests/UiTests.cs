using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Xna.Framework.Graphics;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Payment.UI;
using Terminal.Provider.Hardware.Monitoring;
using Terminal.Providers.Storage;
using Terminal.Service.Settings;
using XNA.Controls;
using XNA.Themes;
using Xunit;
using Color = Microsoft.Xna.Framework.Color;
using Rectangle = Microsoft.Xna.Framework.Rectangle;
using Vector3 = Microsoft.Xna.Framework.Vector3;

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

        // The controls take the kiosk's fonts and atlas, loaded into a window: a blank font and region stand for them.
        internal static SpriteFont StandInFonts()
        {
            var font = new SpriteFont(null, new() { Rectangle.Empty }, new() { Rectangle.Empty }, new() { '*' }, 0, 0, new() { Vector3.Zero }, '*');
            LoaderTextureFont.GetFonts().TryAdd("ComicSans", font);
            ((Dictionary<string, Rectangle>)typeof(LoaderTextureFont).GetField("_rectangles", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).TryAdd("RoundedRect25", Rectangle.Empty);
            return font;
        }

        // Texts laid out by TextBlockLeftAlign (message boxes, instructions) keep the empty line between paragraphs.
        [Fact]
        public void TextBlockKeepsTheEmptyLineBetweenParagraphs()
        {
            Assert.Equal("a\n\nb", ControlHelper.TextBlockLeftAlign("a\n\nb", 500, StandInFonts()));
        }

        // A field too narrow for its text draws it on two lines (the account entry's Display, the technics comment's
        // fixed-size TextBox), and gives back the text as typed: the account number sent, the comment reported.
        [Fact]
        public void WrappedTextIsReadBackAsTyped()
        {
            StandInFonts();
            var wide = new SpriteFont(null, new() { Rectangle.Empty }, new() { Rectangle.Empty }, new() { '*' }, 0, 0, new() { new Vector3(0, 10, 0) }, '*');
            if (LoaderTextureFont.GetFonts().TryAdd("Wide10", wide))   // a sized font that Display fits its text with
                ControlHelper.CreateFontWrapperList();
            var display = new Display(30, 360, 200) { Font = wide, Text = "UA213223130000026007233566001" };
            var comment = new TextBox(550, 2, 200, 58, wide) { FixedSize = true, Text = "replaced the fuse and cleaned the validator" };
            Assert.Equal("UA213223130000026007233566001", display.Text);
            Assert.Equal("replaced the fuse and cleaned the validator", comment.Text);
        }

        // The basket's search moves the list's thumb to the top after the basket was emptied (Basket.OnSearch).
        [Fact]
        public void BasketListMovesItsThumbAfterClear()
        {
            StandInFonts();
            var list = new ListPayments(30, 140, 1200, 200, 100);
            for (int i = 0; i < 3; i++)
                list.Add(new Label(0, 0, Color.White, Fonts.OpenSans12));
            list.Clear();
            list.MoveThumb(0);
            Assert.Empty(list.Items);
        }

        // A screen change closes every message box (ScreenManager -> MessageBox.CloseAll): a caller waiting on a modal box
        // without a timeout goes on.
        [Fact]
        public void CloseAllReleasesAModalMessageBox()
        {
            StandInFonts();
            var modal = Task.Run(() => MessageBox.ShowModal("~Увага", "~Не завантажили довідник"));
            Assert.True(SpinWait.SpinUntil(MessageBox.ExistsAny, 10000));
            MessageBox.CloseAll();
            Assert.True(modal.Wait(10000));
        }

        // The basket's rows (Basket.SwitchOnAttachments on a row already placed in the list): the attachments button is
        // drawn and tapped inside its own row.
        [Fact]
        public void AttachmentsButtonSitsInsideAPlacedBasketRow()
        {
            StandInFonts();
            var row = new PaymentPanel(0, 0, 1, null, null, 0, null, null, null, new[] { "0501234567" }, null, new short[0], PaymentPanelType.Alone, "1", false);
            row.SetPosition(30, 340);
            row.SwitchOnAttachments(_ => { });
            var additions = (ButtonZoomable)typeof(PaymentPanel).GetField("_buttonAdditions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(row);
            Assert.True(row.Rect.Contains(additions.Rect));
        }

        // The money page's payment rows (EnterMoneyForBasket): more than three short requisites are packed once, not repeated.
        [Fact]
        public void ProgressPanelPacksShortRequisitesOnce()
        {
            StandInFonts();
            var panel = new ProgressPanel(50, 240, 100f) { Requisites = new[] { "a", "b", "c", "d", "e" } };
            var details = (Label)typeof(ProgressPanel).GetField("_labelDetails", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(panel);
            Assert.Equal("a | b | c | d | e", details.GetTextValue());
        }

        // Fields built for a screen (EnterDataExtended, the attachment dialogs) are dropped with it: the language event
        // does not keep a titled display and its clear button alive.
        [Fact]
        public void DroppedDisplayWithTitleIsFreed()
        {
            StandInFonts();
            var display = DropDisplayWithTitle();
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();
            Assert.False(display.IsAlive);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        static WeakReference DropDisplayWithTitle() => new WeakReference(new DisplayWithTitle(30, 140, 600));

        // The configurator's PIN pad (AppLoading, Offline): the current hour and minute digits are a wrong entry like
        // any other; only the point's PIN opens the menu.
        [Fact]
        public void PinPadOpensOnlyForTheConfiguredPin()
        {
            StandInFonts();
            var pad = PinPad.Instance;
            var press = typeof(PinPad).GetMethod("ClickOnNumPad", BindingFlags.NonPublic | BindingFlags.Instance);
            var label = typeof(PinPad).GetField("_label", BindingFlags.NonPublic | BindingFlags.Instance);
            bool allowed = false;
            Action allow = () => allowed = true;
            pad.OnAllowAccess += allow;
            try
            {
                pad.Show("9876", 30000);
                string time = DateTime.Now.TimeOfDay.ToString("c");
                foreach (char digit in new[] { time[0], time[3], time[1], time[4] })
                    press.Invoke(pad, new object[] { "Numpad", digit.ToString() });
                Assert.True(SpinWait.SpinUntil(() => ((Label)label.GetValue(pad)).GetTextValue() == "", 10000));
                Assert.False(allowed);
                foreach (char digit in "9876")
                    press.Invoke(pad, new object[] { "Numpad", digit.ToString() });
                Assert.True(SpinWait.SpinUntil(() => allowed, 10000));
            }
            finally { pad.OnAllowAccess -= allow; }
        }

        // A keypad with extra symbols (the entry screens' fields) cloned and moved: the clone's pop-up moves with it,
        // the original's stays by the original.
        [Fact]
        public void ClonedNumPadMovesOnlyItsOwnSymbolPopup()
        {
            StandInFonts();
            var pad = new NumPad(765, 355, false, new[] { "+", "-" });
            var clone = (NumPad)pad.Clone();
            clone.SetPosition(20, 140);
            var popup = typeof(NumPad).GetField("_buttonsAdditionalSymbols", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(765 - 192, ((Button[])popup.GetValue(pad))[0].Rect.X);
            Assert.Equal(20 - 192, ((Button[])popup.GetValue(clone))[0].Rect.X);
        }

        // A main-menu hotlink tile whose image name holds no size (MainMenuScreen.CreateHotlinks) is built as one tile.
        [Fact]
        public void HotlinkTileWithoutASizeInItsNameIsBuilt()
        {
            StandInFonts();
            LoaderTextureFont._delegatesForLoadingMissingLogo ??= new();   // the loader's list of logos still to come
            var tile = new XButtonFlex(452, 200, "item 7", "7", "unknownHotlink", null);
            Assert.Equal(new Rectangle(452, 200, 192, 128), tile.Rect);
        }
    }
}
