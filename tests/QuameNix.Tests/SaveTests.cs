// The progress save (arena_save.txt), the settings file, the campaign's restore and unlocks, the item banner and
// the campaign dump/roll commands, each run from the start as the example does.
using System.IO;
using System.Linq;
using QuameNix.Example;
using TMPro;
using UnityEngine;
using Xunit;
using static QuameNix.Tests.StartTests;

namespace QuameNix.Tests
{
    /// <summary>
    /// Checks the progress save on disk together with the console log. BootWithSave wipes progress,
    /// writes a given save and boots again so that file is read at start. Count tallies log lines
    /// to prove something happened exactly once. Mobs, Kill and SaveLine come from StartTests
    /// through the static using.
    /// </summary>
    public class SaveTests
    {
        /// <summary>Boots with this save file in a fresh config folder (progress wiped first: it lives on in the process).</summary>
        static string BootWithSave(string save)
        {
            // Boot.Fresh returns the fresh config folder.
            var dir = Boot.Fresh();
            // The wipe must come before the file is written: it writes its own reset values, which
            // would replace the save.
            Host.Type("arenareset confirm");
            File.WriteAllText(Path.Combine(dir, "arena_save.txt"), save);
            // This second boot is the one that reads the written save.
            Host.Boot(dir);
            return dir;
        }

        /// <summary>
        /// Holds the lock on Host.Lines while counting; matches lines containing the text anywhere.
        /// </summary>
        static int Count(string text) { lock (Host.Lines) return Host.Lines.Count(l => l.Contains(text)); }

        [Fact]
        public void PlayerKillsAreSavedAndReadBack()
        {
            var dir = BootWithSave("kills = 41\nlater = kept\n");
            Assert.True(Boot.Said("Save: kills 41"), Boot.All());
            var m = Mobs(2);
            Kill(m[0], m[1]); // killed by another creature: no merit
            Kill(m[1], ENT_Player.GetPlayer());
            Host.Quit();
            // 41 read back plus the one player kill gives 42, and the unknown "later" key survives
            // the rewrite.
            Assert.Equal("kills = 42", SaveLine(dir, "kills"));
            Assert.Contains("later = kept", File.ReadAllLines(Path.Combine(dir, "arena_save.txt")));
        }

        [Fact]
        public void ArenaResetWipesOnlyOnConfirm()
        {
            var dir = BootWithSave("kills = 7\nbosses = arenaboss_barnacle_mother\n");
            Host.Type("arenareset");
            Assert.True(Boot.Said("Type arenareset confirm."), Boot.All());
            Assert.Equal("kills = 7", SaveLine(dir, "kills"));
            // Only the exact lower-case word confirms; "Confirm" leaves the save as it was.
            Host.Type("arenareset Confirm");
            Assert.Equal("kills = 7", SaveLine(dir, "kills"));
            Host.Type("arenareset confirm");
            Assert.Equal("kills = 0", SaveLine(dir, "kills"));
            // An emptied list is written as the key, " = " and nothing after it.
            Assert.Equal("bosses = ", SaveLine(dir, "bosses"));
        }

        [Fact]
        public void FirstKillOfABossIsRewardedOnceARun()
        {
            Boot.Fresh();
            // Two of the same boss die in one run: the first gives the reward, the second logs
            // "(2)" and none.
            Host.Type("arenaentity boss_barnacle_mother 2");
            Host.Type("killall");
            Host.Frames(10);
            Assert.Equal(2, Count("Mother Barnacle: dead"));
            Assert.Equal(1, Count("Save: arenaboss_barnacle_mother again this run (2), no reward"));
            Assert.True(Boot.Said("[Title] <size=90><b>VICTORY!!</b></size>"), Boot.All()); // big text
        }

        [Fact]
        public void CampaignRestoresPicksAndAnnouncesUnlocks()
        {
            // The save starts at 299 kills; the single kill further down is followed by the
            // Cleaver unlock title.
            BootWithSave("kills = 299\ndifficulty = Hard\nunlocked = arena_knuckles\nhand = arena_knuckles\n");
            Host.Frames(5);
            var pc = Object.FindObjectsOfType<OS_Computer_Interface>(true).First(c => c.computerID == "ARENA_LOBBY");
            pc.Interact();
            var w = pc.GetComputer().OpenFile("Start");
            Host.Frames(2);
            var texts = w.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToList();
            Assert.Contains("Hard", texts);
            // The knuckles, unlocked and in hand, are shown as a pair on the Start app.
            Assert.Contains(texts, t => t.Contains("2x Brass knuckles"));
            Kill(Mobs(1)[0], ENT_Player.GetPlayer());
            Assert.True(Boot.Said("[Title] Unlocked: Cleaver"), Boot.All());
        }

        [Fact]
        public void FirstPickUpOfAnUnlockShowsTheBannerOnce()
        {
            var dir = Boot.Fresh();
            // The reset clears the seen list, so this shield pick-up counts as the first touch.
            Host.Type("arenareset confirm");
            Host.Type("arenaitem shield");
            var banner = GameObject.Find("arena_item_banner");
            Assert.NotNull(banner);
            Assert.Contains("Item Found", banner.GetComponent<TMP_Text>().text);
            Assert.Equal("seen = shield", SaveLine(dir, "seen"));
            Host.Type("arenaitem shield");
            Assert.Equal(1, Count("Campaign: first touch of Hopper shield"));
            // The second pick-up logs no new first touch and leaves the same banner object in
            // place.
            Assert.True(banner == GameObject.Find("arena_item_banner"));
        }

        [Fact]
        public void CampaignDumpAndRollWriteTheGamemode()
        {
            Boot.Fresh();
            Host.Type("campaigndump endless");
            Assert.True(Boot.Said("=== Endless Silos (GM_Endless_Silos)"), Boot.All());
            Assert.True(Boot.Said("## REGION Silos (Region_Silos_Campaign)"), Boot.All());
            Host.Type("campaignroll 50");
            Assert.True(Boot.Said("=== 20 sample runs of Campaign"), Boot.All());
            Host.Type("campaignroll nosuchmode");
            // An unknown name lists the gamemodes that exist.
            Assert.True(Boot.Said("[Say] No gamemode 'nosuchmode'. Have: Campaign (GM_Campaign)"), Boot.All());
        }
    }
}
