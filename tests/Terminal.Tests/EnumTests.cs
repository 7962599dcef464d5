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
