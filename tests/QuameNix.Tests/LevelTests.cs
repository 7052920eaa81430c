// Levels and rooms: level presets (loadlevels <preset>, test rooms), level edits (arenaedit/arenasave/arenaedits/
// arenadelete/arenafreeze, ban hammer, barrel respawn points), bossroom, gallery and room labels, lifespans.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using QuameNix.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace QuameNix.Tests
{
    /// <summary>
    /// Several tests write files in the directory that Boot.Fresh returns. Presets and lifespans
    /// stay for the whole process even across re-boots, so tests end by deleting the presets or
    /// clearing the lifespans they made.
    /// </summary>
    public class LevelTests
    {
        /// <summary>Starts a game in the game's level tester and lets the presets reach the game's level list.</summary>
        static void Tester()
        {
            // The Level_Tester gamemode is looked up by name in the full asset database, and First
            // throws if it is absent. The 70 frames that follow give the presets time to reach the
            // level list before a test uses them.
            GameHost.StartGame(CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets.First(g => g.name == "Level_Tester"));
            Host.Frames(70);
        }

        /// <summary>The ban hammer's key (Delete), pressed for a frame while aiming ahead.</summary>
        static void Hammer()
        {
            // The key is held for exactly one frame so the hammer sees a single press, and one
            // more frame runs after the release so the key is up before the next step.
            Keyboard.current[Key.Delete].SetPressed(true);
            Host.Frames(1);
            Keyboard.current[Key.Delete].SetPressed(false);
            Host.Frames(1);
        }

        /// <summary>
        /// Names are matched by prefix, so a spawned copy still counts whatever suffix its name
        /// gets; for example, Live("Denizen_Roach") counts every roach.
        /// </summary>
        static int Live(string name) => Object.FindObjectsOfType<GameEntity>().Count(e => e.name.StartsWith(name));

        /// <summary>The plugin's own components of a type (internal to the plugin), by type name.</summary>
        static MonoBehaviour[] Ours(string type) => Object.FindObjectsOfType<MonoBehaviour>().Where(m => m.GetType().Name == type).ToArray();

        [Fact]
        public void LoadlevelsBuildsAPresetThatRunsAsATestRoomUntilItGoes()
        {
            Boot.Fresh();
            Tester();
            foreach (var preset in new[] { "arena_silos_mini", "arena_pipeworks_mini", "arena_underworks_boss" })
                Assert.NotNull(CL_AssetManager.GetLevelAsset(preset, ""));   // in the game's level list
            Host.Type("loadlevels arena_silos_mini");
            Host.Frames(180);
            Assert.True(Boot.Said("Preset arena_silos_mini: setting up M1_Silos_Storage_14"), Boot.All());
            Host.Type("roomlifespan 90");   // with no key: the room being tested
            Assert.True(Boot.Said("arena_silos_mini: full in 90 s"), Boot.All());
            // Loading a plain game level leaves the preset's run room, so a lifespan with no key
            // then has no room to apply to.
            Host.Type("loadlevels M1_Silos_Storage_01");
            Host.Frames(2);
            Host.Type("roomlifespan 80");
            Assert.True(Boot.Said("Not in a run room"), Boot.All());
            Host.Type("roomlifespan clear arena_silos_mini");   // lifespans are read once a process
        }

        [Fact]
        public void LevelEditIsSavedListedAndAppliedAtTheNextStart()
        {
            var dir = Boot.Fresh();
            // No level is loaded yet, so arenaedit refuses.
            Host.Type("arenaedit foo");
            Assert.True(Boot.Said("No game level here."), Boot.All());
            Tester();
            Host.Type("loadlevels arena_silos_mini");
            Host.Frames(180);
            Host.Type("spawnentity Denizen_Roach");   // there before the edit: hammered away
            Host.Type("arenaedit silos_mini");
            // The roach spawned before editing began is hammered away, which is recorded as a
            // "remove entity" line.
            Hammer();
            Assert.True(Boot.Said("Ban hammer: Denizen_Roach gone."), Boot.All());
            // The hopper spawned during editing is recorded as an "add entity" line, and one frame
            // runs before the save.
            Host.Type("spawnentity Denizen_Hopper");
            Host.Frames(1);
            Host.Type("arenasave");
            Host.Type("arenaedit stop");
            Host.Type("arenaedits");
            // The edit named silos_mini is saved as arena_silos_mini.txt under arena_levels, the
            // same name as the preset it was made in.
            var file = Path.Combine(dir, "arena_levels", "arena_silos_mini.txt");
            var lines = File.ReadAllLines(file);
            Assert.Contains(lines, l => l.StartsWith("add entity Denizen_Hopper "));
            Assert.Contains(lines, l => l.StartsWith("remove entity Denizen_Roach "));
            Assert.True(Boot.Said("Level edits (loadlevels <name>): arena_silos_mini"), Boot.All());

            Host.Boot(dir);   // the next start: the saved edit is a preset again, applied when the room is built
            Tester();
            Host.Type("loadlevels arena_silos_mini");
            // A roach spawned before the room is built must be gone by the end, because the saved
            // "remove entity" line is applied when the preset sets up the room.
            Host.Type("spawnentity Denizen_Roach");
            Host.Frames(180);
            Assert.True(Boot.Said("Preset arena_silos_mini: 1 put in, 1 taken away"), Boot.All());
            Assert.Equal(0, Live("Denizen_Roach"));
            Assert.Equal(1, Live("Denizen_Hopper"));
            Host.Type("arenadelete arena_silos_mini");
            Assert.False(File.Exists(file));
            // A second delete finds nothing and reports that no such level edit exists.
            Host.Type("arenadelete arena_silos_mini");
            Assert.True(Boot.Said("No level edit 'arena_silos_mini'."), Boot.All());
        }

        [Fact]
        public void SavedEditsNeedALevelLineAndSkipBadLines()
        {
            // The test uses its own temporary directory, named from the first 8 hex characters of
            // a new GUID, because the edit files have to exist before Host.Boot reads them.
            var dir = Path.Combine(Path.GetTempPath(), "quamenix-test-" + System.Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(Path.Combine(dir, "arena_levels"));
            // A file without a "level" line is rejected and never becomes a level asset.
            File.WriteAllText(Path.Combine(dir, "arena_levels", "arena_nolevel.txt"), "add entity Denizen_Roach 0 1 2\n");
            // The "x" coordinate makes one line bad and reported, while the other line has too few
            // numbers and is skipped without a message, so the preset loads with 0 put in.
            File.WriteAllText(Path.Combine(dir, "arena_levels", "arena_ok.txt"), "level M1_Silos_Storage_02\nadd entity Denizen_Roach x 1 2\nadd entity Denizen_Hopper 0 1\n");
            Host.Boot(dir);
            Host.Frames(70);
            Assert.True(Boot.Said("Level edit arena_nolevel: no 'level' line."), Boot.All());
            Assert.True(Boot.Said("Level edit arena_ok: bad line 'add entity Denizen_Roach x 1 2'"), Boot.All());
            Assert.False(Boot.Said("bad line 'add entity Denizen_Hopper 0 1'"));   // too short: skipped quietly
            Assert.Null(CL_AssetManager.GetLevelAsset("arena_nolevel", ""));
            Assert.NotNull(CL_AssetManager.GetLevelAsset("arena_ok", ""));
            Tester();
            Host.Type("loadlevels arena_ok");
            Host.Frames(180);
            Assert.True(Boot.Said("Preset arena_ok: 0 put in"), Boot.All());
            Host.Type("arenadelete arena_ok");   // presets outlive a re-boot in one process
        }

        [Fact]
        public void BossRoomGetsTheMotherAndBarrels()
        {
            Boot.Fresh();
            Tester();
            Host.Type("bossroom");
            Assert.True(Boot.Said("No Campaign_Interlude_Silo_To_Pipeworks_01 loaded."), Boot.All());
            Host.Type("loadlevels Campaign_Interlude_Silo_To_Pipeworks_01");
            Host.Frames(1);
            Host.Type("bossroom");
            // Each line is matched against the report, and FirstOrDefault yields null when no line
            // matched, which the next assert catches.
            var said = Host.Lines.Select(l => Regex.Match(l, @"Boss room: Mother Barnacle in the door hole, (\d+) barrels\.")).FirstOrDefault(m => m.Success);
            Assert.True(said != null, Boot.All());
            Assert.Single(Ours("MotherBarnacle"));
            Assert.True(Live("Prop_Barrel_Explosive") >= 10);   // two walkways and the floor
            // The count the command reports must equal the barrels that are actually live.
            Assert.Equal(int.Parse(said.Groups[1].Value), Live("Prop_Barrel_Explosive"));
            // Run again, the room is built anew in place of the first, whose props don't stand in the way.
            var rings = Host.Lines.Last(l => l.Contains("Boss room: wall"));
            Host.Type("bossroom");
            Host.Frames(1);
            Assert.Equal(2, Host.Lines.Count(l => l == rings));
            Assert.Single(Ours("MotherBarnacle"));
        }

        [Fact]
        public void BossPresetBarrelsComeBack()
        {
            Boot.Fresh();
            Tester();
            Host.Type("loadlevels Campaign_Interlude_Silo_To_Pipeworks_01");
            Host.Frames(1);
            Host.Type("bossroom");
            // Saving an edit right after bossroom turns the boss room into the preset
            // arena_silos_boss.
            Host.Type("arenaedit silos_boss");
            Host.Type("arenasave");
            Host.Type("arenaedit stop");
            Host.Type("loadlevels arena_silos_boss");
            Host.Frames(180);
            int barrels = Live("Prop_Barrel_Explosive");
            Assert.True(barrels >= 10, Boot.All());
            // Each barrel in the preset gets its own BarrelSpawns respawn point.
            Assert.Equal(barrels, Ours("BarrelSpawns").Length);   // a respawn point each
            // One of the plugin's "Made" components on a barrel is picked, and its object is
            // destroyed.
            var barrel = Ours("Made").First(m => m.name.StartsWith("Prop_Barrel_Explosive"));
            Object.Destroy(barrel.gameObject);
            // Ten 1 s frames put the test 10 s past the loss, so the barrel count is still one
            // short.
            Host.Frames(10, 1f);
            Assert.Equal(barrels - 1, Live("Prop_Barrel_Explosive"));
            Host.Frames(25, 1f);   // 30 s after it went, a new one
            Assert.Equal(barrels, Live("Prop_Barrel_Explosive"));
            Host.Type("arenadelete arena_silos_boss");   // presets outlive a re-boot in one process: boss mode would use it
        }

        [Fact]
        public void FreezeHoldsAndFreesTheCreatures()
        {
            Boot.Fresh();
            Tester();
            Host.Type("spawnentity Denizen_Hopper");
            var hopper = Object.FindObjectsOfType<Denizen>().First(d => d.name.StartsWith("Denizen_Hopper"));
            // The freeze disables each Denizen component and the unfreeze enables it again, both
            // as soon as the command runs, with no frame in between.
            Host.Type("arenafreeze on");
            Assert.False(hopper.enabled);
            Host.Type("arenafreeze off");
            Assert.True(hopper.enabled);
            // Without an arenaedit in progress, arenasave refuses.
            Host.Type("arenasave");
            Assert.True(Boot.Said("Not editing (arenaedit <name> first)."), Boot.All());
        }

        [Fact]
        public void GalleryStacksTheLevelsAndLabelsOne()
        {
            var dir = Boot.Fresh();
            Host.Type("gallery");
            Host.Frames(80);
            Assert.True(Boot.Said("Gallery: 63 levels, one on another."), Boot.All());
            // The label is stored in arena_room_labels.txt as "<level> = Region <kind> - <text>",
            // here for M1_Silos_Start_01.
            Host.Type("roomlabel boss big one");
            Assert.Equal("M1_Silos_Start_01 = Region boss - big one", File.ReadAllText(Path.Combine(dir, "arena_room_labels.txt")).Trim());
            Host.Type("roomlabels");
            Assert.True(Boot.Said("[Say] M1_Silos_Start_01: Region boss - big one"), Boot.All());
            Assert.NotNull(GameObject.Find("arena_gallery"));
            Host.Type("gallery clear");
            // A frame runs before checking, so the gallery root object has time to be destroyed.
            Host.Frames(1);
            Assert.Null(GameObject.Find("arena_gallery"));
        }

        [Fact]
        public void LifespansAreSetHeldListedAndSaved()
        {
            var dir = Boot.Fresh();
            Host.Type("roomlifespan 100 small");
            // A hold alone keeps boss at its 600 s lifespan and appends ", hold 50" to its line in
            // the file.
            Host.Type("roomhold 50 boss");
            Host.Type("roomlifespans");
            var file = File.ReadAllLines(Path.Combine(dir, "arena_lifespans.txt"));
            Assert.Contains("small = 100", file);
            Assert.Contains("boss = 600, hold 50", file);
            Assert.True(Boot.Said("boss: 600 s, held 50 s first"), Boot.All());
            Host.Type("roomlifespan clear small");   // lifespans are read once a process
            Host.Type("roomhold off boss");
        }

        [Fact]
        public void LifespanCommandsRejectBadInputAndClearBack()
        {
            var dir = Boot.Fresh();
            // Text and negative values are both rejected with the same message.
            Host.Type("roomlifespan abc small");
            Assert.True(Boot.Said("'abc' isn't a number of seconds."), Boot.All());
            Host.Type("roomhold -5 boss");
            Assert.True(Boot.Said("'-5' isn't a number of seconds."), Boot.All());
            Host.Type("roomlifespan 30");
            Assert.True(Boot.Said("Not in a run room"), Boot.All());
            Host.Type("roomlifespan 30 big");
            // Clearing a kind sets it back to its default, 240 s for big, and its line stays in
            // the file.
            Host.Type("roomlifespan clear big");
            Assert.True(Boot.Said("big: back to 240 s"), Boot.All());
            // A level name gets its own lifespan and hold, and clearing it removes every line for
            // that level.
            Host.Type("roomlifespan 70 M1_Silos_Air_02");
            Host.Type("roomhold 9 M1_Silos_Air_02");
            Host.Type("roomlifespan clear M1_Silos_Air_02");   // a kind is set back, a level's own lifespan goes
            var file = File.ReadAllLines(Path.Combine(dir, "arena_lifespans.txt"));
            Assert.Contains("big = 240", file);
            Assert.DoesNotContain(file, l => l.StartsWith("M1_Silos_Air_02"));
        }
    }
}
