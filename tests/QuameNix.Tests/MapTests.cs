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
            // Labelled where the player stands (the one level loaded), the list holds it.
            Host.Type("loadlevels M1_Silos_Storage_15");
            Host.Type("roomlabel small");
            try
            {
                Host.Type("roomlabels");
                Assert.Contains("M1_Silos_Storage_15: Small (1 wave)", Host.Lines.Last().Replace("[Say] ", "").Split('\n'));
            }
            finally { Host.Type("roomlabel none"); }
        }
    }
}
