// Plugin start: the loader's way (through the example's Host.Boot) starts every part; Update ticks them; the
// console gets every command, again in a new console instance; quit flushes the save.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuameNix.Example;
using UnityEngine;
using Xunit;

namespace QuameNix.Tests
{
    public class StartTests
    {
        internal static string SaveLine(string dir, string key)
            => File.ReadAllLines(Path.Combine(dir, "arena_save.txt")).FirstOrDefault(l => l.StartsWith(key + " ="));

        /// <summary>Spawns n hoppers through the game's console and returns them.</summary>
        internal static Denizen[] Mobs(int n)
        {
            Host.Type("spawnentity Denizen_Hopper " + n);
            return Object.FindObjectsOfType<Denizen>().Where(d => !d.dead).Take(n).ToArray();
        }

        internal static void Kill(GameEntity e, GameEntity by) => e.Kill("", new Damageable.DamageInfo { sourceEntity = by });

        [Fact]
        public void PluginStartsEveryPart()
        {
            Boot.Fresh();
            Assert.True(Boot.Said("Arena ready."), Boot.All());
            Assert.False(Boot.Said("failed to start"), Boot.All());
        }

        [Fact]
        public void UpdateWritesKillsLaterAndQuitFlushes()
        {
            var dir = Boot.Fresh();
            Host.Type("arenareset confirm");
            var m = Mobs(2);
            Kill(m[0], ENT_Player.GetPlayer());
            Host.Frames(60);
            Assert.Equal("kills = 0", SaveLine(dir, "kills")); // a kill is written a few seconds later
            Host.Frames(300);
            Assert.Equal("kills = 1", SaveLine(dir, "kills"));
            Kill(m[1], ENT_Player.GetPlayer());
            Host.Quit();
            Assert.Equal("kills = 2", SaveLine(dir, "kills"));
        }

        [Fact]
        public void EveryCommandIsBuiltAgainIntoANewConsole()
        {
            Boot.Fresh();
            var names = Regex.Matches(Boot.All(), "console: added '([^']+)'").Select(x => x.Groups[1].Value).Distinct().ToList();
            Assert.Contains("arenareset", names);
            Object.DestroyImmediate(CommandConsole.instance);
            new GameObject("Console2").AddComponent<CommandConsole>();
            Host.Frames(1);
            var c = CommandConsole.instance;
            Assert.All(names, n => Assert.False(string.IsNullOrEmpty(c.GetCommand(n)?.description), n));
            Assert.Equal(new[] { "true", "false" }, CommandConsole.Complete("hud", 0));
            Assert.NotNull(c.GetCommand("campaigndump")); // a map-loader command
            Host.Type("arenaperf off");
            Assert.True(Boot.Said("Lag meter off"), Boot.All());
        }

        [Fact]
        public void FailingCommandIsReportedNotThrown()
        {
            Boot.Fresh(map: null);
            Host.Type("playwarning"); // needs a game running: at the main menu it throws
            Assert.True(Boot.Said("[Console] playwarning failed:"), Boot.All());
        }
    }
}
