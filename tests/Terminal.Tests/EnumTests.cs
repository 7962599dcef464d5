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

        // ScreenManager neither draws nor updates the global keyboard on ServiceMenu (the system menu): the admin page
        // (registered as ControlMenu) types its technician comments on that keyboard, so it must not share the number.
        [Fact]
        public void AdminPageIsNotTheServiceMenuWithoutKeyboard()
        {
            Assert.NotEqual(InterfacePage.ServiceMenu, InterfacePage.ControlMenu);
        }

        // TitlePanel.ChangeScreen hides the main menu's title buttons on the pages it lists: SendIncass, opened on a
        // cassette removal as WelcomeToEncashment, and the admin page it opens as SettingsWellcome are two of them.
        [Fact]
        public void TitlePanelHidesItsButtonsOnTheEncashmentAndAdminPages()
        {
            Assert.Equal(InterfacePage.IdentificationFunds, InterfacePage.WelcomeToEncashment);
            Assert.Equal(InterfacePage.RegisterCard, InterfacePage.SettingsWellcome);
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
