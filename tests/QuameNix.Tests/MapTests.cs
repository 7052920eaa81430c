// The map-loader replacement: loading the arena's map, a tag reaching its part, a map command answering.
using System.IO;
using System.Linq;
using QuameNix.Example;
using UnityEngine;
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
        public void TagHandlerGetsItsPartAndResetFollows()
        {
            var dir = Boot.Fresh(map: null);
            var file = Path.Combine(dir, "tiny.txt");
            File.WriteAllText(file, "# test\nblock | testtag a b; other | 1 2 3 | 0 90 0 | 2\nplain | | 0 0 0\n");
            MapPartInfo got = null;
            int resets = 0;
            MapApi.RegisterTag("testtag", p => got = p);
            MapApi.MapReset += () => resets++;

            Assert.True(MapApi.LoadMap(file));
            Assert.Equal("block", got.Name);
            Assert.Equal(new[] { "a", "b" }, got.Args("testtag"));
            Assert.Empty(got.Args("nope"));
            Assert.Equal(new Vector3(1, 2, 3), got.GameObject.transform.position);
            Assert.Equal(Vector3.one * 2, got.Scale);
            Assert.Equal("WKMap_tiny", CL_GameManager.GetBaseGamemode()?.name);
            Host.Frames(1);
            Assert.Equal(1, resets);
        }

        [Fact]
        public void RestartBuildsTheMapAgain()
        {
            Boot.Fresh();
            int resets = 0;
            MapApi.MapReset += () => resets++;
            var lobby = MapApi.Parts[0].GameObject;
            CL_GameManager.gMan.RestartScene();
            Host.Frames(2);
            Assert.Equal(1, resets);
            Assert.True(lobby == null);
            Assert.True(MapApi.Parts[0].GameObject != null);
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
