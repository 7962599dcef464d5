using System;
using System.Linq;
using Terminal.Entities;
using Xunit;

namespace Terminal.Tests
{
    public class EnumTests
    {
        // Pages are reported as EventType 601 + page, and AppLoading opens MenuWindow while the
        // menu screen is registered as MainMenu.
        [Fact]
        public void PagesFitTheUiEventBandAndTheMenuHasOneNumber()
        {
            Assert.All(Enum.GetValues(typeof(InterfacePage)).Cast<InterfacePage>(), p => Assert.True((int)p <= 95, p.ToString()));
            Assert.Equal(InterfacePage.MainMenu, InterfacePage.MenuWindow);
        }

        // Page names stand for the pages their callers mean. ScreenManager's ServiceMenu is the loading page: a locked
        // point still loads, and no keyboard or panel is drawn before the fonts are in; the admin page (ControlMenu)
        // types its technician comments on the global keyboard.
        // TitlePanel.ChangeScreen hides the title buttons on the pages it lists: SendIncass, opened on a cassette removal
        // as WelcomeToEncashment, and the admin page it opens as SettingsWellcome. A balance block on the idle menu
        // (VerifyBalance_BlockPayments) opens SettingItemPrice, the finance-block page the menu opens as CommunicationOffline,
        // not the admin page. After the add-to-cabinet offer (Authorization) the payment goes on to its result.
        [Fact]
        public void PageNamesStandForThePagesTheirCallersMean()
        {
            Assert.Equal(InterfacePage.AppLoading, InterfacePage.ServiceMenu);
            Assert.Equal(InterfacePage.IdentificationFunds, InterfacePage.WelcomeToEncashment);
            Assert.Equal(InterfacePage.RegisterCard, InterfacePage.SettingsWellcome);
            Assert.Equal(InterfacePage.CommunicationOffline, InterfacePage.SettingItemPrice);
            Assert.Equal(InterfacePage.Authorization, InterfacePage.FinishPartOfPayment);
        }

        // ClientMQ sends every code from Log to LogTrasactions at once, so no other event may sit between them.
        [Fact]
        public void OnlyLogEventsLieInTheLogRange()
        {
            var inside = Enum.GetNames(typeof(EventType))
                .Where(n => (int)Enum.Parse(typeof(EventType), n) >= (int)EventType.Log && (int)Enum.Parse(typeof(EventType), n) <= (int)EventType.LogTrasactions);
            Assert.Equal(new[] { "Log", "LogTrasactions" }, inside.OrderBy(n => n));
        }
    }
}
