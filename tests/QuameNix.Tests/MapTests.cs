// The map-loader replacement: the arena's own map loads, and a map command answers.
using System.Linq;
using QuameNix.Example;
using WKMapLoader;
using Xunit;

namespace QuameNix.Tests
{
    public class MapTests
    {
        [Fact]
        public void LoadsTheArenaMap()
        {
            Boot.Fresh();
            Assert.Equal("WKMap_quamenix", CL_GameManager.GetBaseGamemode()?.name);
            Assert.Equal(new[] { "lobby", "pc", "stand", "mob" }, MapApi.Parts.Select(p => p.Name));
            Assert.Equal(new[] { "M1_Silos_SafeArea_Endless_01" }, MapApi.Parts[0].Args("arenalobby"));
        }

        [Fact]
        public void MapCommandAnswers()
        {
            Boot.Fresh();
            Host.Type("roomlabels");
            Assert.True(Boot.Said("[Say] "), Boot.All());
        }
    }
}
