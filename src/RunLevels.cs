/*
 * Builds and runs a climbing run made of stacked levels. MakePlan picks small, big, rest, boss and
 * Pipeworks rooms, PlanAhead starts preloading them, and the Build coroutine spawns each level
 * with its entrance on the previous room's exit, recording it in rooms. Tick runs at most once per
 * frame. It finds the room the player has climbed into, keeps nearby levels on and the rest off,
 * and on entering a room starts its waves, mini-boss, boss watch or Pipeworks handling, holding
 * the player below the exit until the room is cleared. The static fields carry this state between
 * calls, and Clear or Reset return it to empty. When the player nears the end of the chain, Extend
 * appends further campaign levels.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;

namespace QuameNix
{
    internal static class RunLevels
    {
        /// <summary>
        /// Every level instance Spawn created, so Clear can destroy them and GrowMapBounds can
        /// cover them all.
        /// </summary>
        private readonly static List<GameObject> spawned = new List<GameObject>();
        /// <summary>
        /// One entry per built room, in climbing order. Log messages number rooms from one. A null
        /// title marks the big (mini-boss) room, BossTitle marks the boss room, and wave is a wave
        /// index or -1 for none.
        /// </summary>
        private readonly static List<(GameObject level, Transform entrance, Transform exit, string title, int wave, string id)> rooms = new List<(GameObject level, Transform entrance, Transform exit, string title, int wave, string id)>();
        /// <summary>
        /// Index of the room the player was last counted as entering, -1 before the first. Tick
        /// only ever raises it; JumpTick and BackTo set it directly.
        /// </summary>
        private static int inRoom = -1;
        /// <summary>
        /// Highest room index cleared so far. RoomCleared ignores anything at or below it, so
        /// clearing only moves forward.
        /// </summary>
        private static int cleared = -1;
        /// <summary>
        /// Room index SwitchAround last applied. int.MinValue forces the next call to reapply
        /// whatever the index.
        /// </summary>
        private static int switchedAround = int.MinValue;
        /// <summary>
        /// True while a wave set from Waves or PipeWaves is live in the current room.
        /// </summary>
        private static bool fighting;
        /// <summary>
        /// Rooms within this many indexes of the current one stay active in SwitchAround.
        /// </summary>
        private const int Near = 1;
        /// <summary>
        /// The Pipeworks-to-Habitation level stays on while the player is exactly this many rooms
        /// past it.
        /// </summary>
        private const int KeepElevator = 2;

        /// <summary>
        /// Region whose subregion groups feed MakePlan and Build.
        /// </summary>
        private const string FirstRegion = "Region_Silos_Campaign";
        // when you're this many rooms near the end, the next campaign levels are put on
        private const int ExtendWhen = 3;
        /// <summary>
        /// Title for unstripped levels whose subregion is unknown.
        /// </summary>
        private const string VanillaTitle = "Habitation";

        /// <summary>
        /// Level ids per subregion name, split into the pool for small rooms and the pool for the
        /// single big room. MakePlan skips any subregion not listed here, with a warning.
        /// </summary>
        private readonly static Dictionary<string, (string[] regular, string[] big)> Sizes = new Dictionary<string, (string[] regular, string[] big)>
        {
            ["Subregion_Silos_Storage"] = (new[] { "M1_Silos_Storage_01", "M1_Silos_Storage_02", "M1_Silos_Storage_04", "M1_Silos_Storage_05", "M1_Silos_Storage_06", "M1_Silos_Storage_08", "M1_Silos_Storage_09", "M1_Silos_Storage_10", "M1_Silos_Storage_12", "M1_Silos_Storage_13", "M1_Silos_Storage_15", "M1_Silos_Storage_16", "M1_Silos_Storage_17" },
                                           new[] { "M1_Silos_Storage_03", "M1_Silos_Storage_11", "M1_Silos_Storage_14" }),
            ["Subregion_Silos_Ventilation"] = (new[] { "M1_Silos_Air_01", "M1_Silos_Air_02", "M1_Silos_Air_03", "M1_Silos_Air_10" },
                                               new[] { "M1_Silos_Air_04", "M1_Silos_Air_05", "M1_Silos_Air_06", "M1_Silos_Air_07", "M1_Silos_Air_08", "M1_Silos_Air_09", "M1_Silos_Air_11" }),
            ["Subregion_Silos_Chambers"] = (new[] { "M1_Silos_Broken_01", "M1_Silos_Broken_02", "M1_Silos_Broken_03", "M1_Silos_Broken_04", "M1_Silos_Broken_09", "M1_Silos_Broken_10" },
                                            new[] { "M1_Silos_Broken_05", "M1_Silos_Broken_06" }),
        };

        /// <summary>
        /// How many regular levels each listed subregion contributes as small rooms.
        /// </summary>
        public const int SmallRooms = 3;
        /// <summary>
        /// Region whose start levels hold the boss level; NextCampaignLevels also counts onward
        /// from it when nothing was appended yet.
        /// </summary>
        private const string BossRegion = "Region_Pipeworks_Campaign";
        private const string BossLevel = "Campaign_Interlude_Silo_To_Pipeworks_01";
        /// <summary>
        /// Preset SavedSetup applies to boss-titled rooms, but only once LevelPresets has it
        /// registered.
        /// </summary>
        private const string BossPreset = "arena_silos_boss";
        private const string BossTitle = "Region boss - Silos";
        /// <summary>
        /// Register adds this preset and BallPreset. Test runs FinalPreset as a PipeExit room and
        /// BallPreset as a PipeBig room.
        /// </summary>
        private const string FinalPreset = "arena_underworks_boss";
        private const string BallPreset = "arena_pipeworks_mini";

        /// <summary>
        /// Testing toggles set from the console. Build reads them, so they take effect on the next
        /// run.
        /// </summary>
        private static bool bossFirst;
        private static bool miniFirst;
        private static bool pipeFirst;
        /// <summary>
        /// Room kind by room index, for Pipeworks and vanilla rooms only. Rooms missing from the
        /// map are Silos rooms, and Kind, Tick, ShutBehind and NextBoss branch on whether an index
        /// is present.
        /// </summary>
        private readonly static Dictionary<int, Room> pipe = new Dictionary<int, Room>();
        private const string PipeLink = "Transition_Silo_To_Pipeworks_01";
        /// <summary>
        /// Set when a Pipe room's waves start. The player is not held below the exit, and climbing
        /// on abandons the fight.
        /// </summary>
        private static bool openRoom;
        private const string PipeLinkTitle = "Pipeworks";
        private const string PipeExitTitle = "Pipeworks exit";
        private const string MiniPreset = "arena_silos_mini";
        private const string MiniLevel = "M1_Silos_Storage_14";
        private const string MiniBoss = "Mini-BOSS";
        private const string Orange = "ffa826";
        private const string Green = "4cd964";
        private const int MiniBossSize = 65;
        private const int ClearedSize = 70;
        private const string SafeLevel = "M1_Silos_SafeArea_01";
        private const string SafeTitle = "Rest area";

        /// <summary>
        /// Non-null during a one-room test run started by Test. It makes InRun false and overrides
        /// every room's preset.
        /// </summary>
        private static string testPreset;

        /// <summary>
        /// Plan made early by PlanAhead for the next run. Build takes it and resets it to default,
        /// and replans if it is empty.
        /// </summary>
        private static (M_Region region, List<M_Subregion> subs,
                        List<(M_Level.LevelAssetHolder holder, M_Subregion sub, Room room)> plan) ahead;
        /// <summary>
        /// Parent for spawned levels and their LOD copies, taken from the lobby level's parent.
        /// </summary>
        private static Transform parent;
        /// <summary>
        /// Keeps ExtendCheck from starting a second Extend while one is running.
        /// </summary>
        private static bool extending;
        /// <summary>
        /// Set once NextCampaignLevels has nothing more to give, which stops further extension.
        /// </summary>
        private static bool campaignOver;
        /// <summary>
        /// Campaign region whose levels were appended last.
        /// </summary>
        private static M_Region lastCampaign;
        /// <summary>
        /// Generation counter. EndExtending raises it, so a running Extend sees a different value
        /// and stops.
        /// </summary>
        private static int extendRun;
        /// <summary>
        /// Size passed to ExitDoor.Shut. Room boxes are also grown upward by this much so things
        /// just above the exit still count as inside.
        /// </summary>
        private const float ExitPlugSize = 12f;
        /// <summary>
        /// Door shut over the current room's exit while the player is held; Unplug opens it and
        /// forgets it.
        /// </summary>
        private static ExitDoor exitDoor;
        /// <summary>
        /// Frame number of the last Tick, so repeat calls in one frame do nothing.
        /// </summary>
        private static int ticked;

        /// <summary>
        /// Local bounds cached per level for ClosestVanilla, dropped by EndExtending.
        /// </summary>
        private readonly static Dictionary<GameObject, Bounds> levelBounds = new Dictionary<GameObject, Bounds>();
        /// <summary>
        /// Per level, its instance of M_Level.lodAsset. SwitchAround shows it while the level
        /// itself is off.
        /// </summary>
        private readonly static Dictionary<GameObject, GameObject> lods = new Dictionary<GameObject, GameObject>();
        private readonly static Perf.Section PerfWaves = Perf.Make("  waves (out-of-room check)");
        private readonly static Perf.Section PerfMass = Perf.Make("  mass (move, swallow)");

        // --- the Split Ball ---
        private static GameObject splitFamily;
        /// <summary>
        /// -1 until the player is out of the pipe, then the time of the first spawn attempt, and 0
        /// once a Split Ball family has spawned. SplitTick reads 0 as a win.
        /// </summary>
        private static float splitTried;
        /// <summary>
        /// Earliest time of the next Split Ball spawn attempt.
        /// </summary>
        private static float splitNextTry;
        private const float SplitWait = 5f;
        private const float SplitTryEvery = 0.25f;

        /// <summary>
        /// Delay handed to Mass.ReleaseIn after the Split Ball is beaten.
        /// </summary>
        internal const float LootTime = 30f;
        /// <summary>
        /// OutOfPipe limits: the player must be at least PipeMinWalk from the way in, and beyond
        /// PipeMaxWalk counts as out without ray checks.
        /// </summary>
        private const float PipeMinWalk = 2f;
        private const float PipeMaxWalk = 30f;
        /// <summary>
        /// Ray length and how many of the eight directions must be clear within it.
        /// </summary>
        private const float PipeOpen = 6f;
        private const int PipeOpenWays = 4;
        /// <summary>
        /// Index of the current big-pipe wave, -1 when no big-pipe sequence is running.
        /// </summary>
        private static int pipeWave = -1;
        /// <summary>
        /// Room whose Split Ball phase SplitTick is running, -1 when none.
        /// </summary>
        private static int splitRoom = -1;
        private const float PassBy = 1.5f; // metres past the next level's entrance - it counts as reached
        /// <summary>
        /// Room indexes whose way back gets shut once the player is PassBy past their entrance
        /// door.
        /// </summary>
        private static readonly List<int> toShut = new List<int>();
        /// <summary>
        /// Levels that have already had their preset set up, so Prepare acts once per level. Test
        /// adds its own level here.
        /// </summary>
        private readonly static HashSet<GameObject> prepared = new HashSet<GameObject>();
        /// <summary>
        /// Doors shut behind the player, each with its room index, so BackTo can reopen the ones
        /// past a restored room.
        /// </summary>
        private readonly static List<(int left, ExitDoor door)> behind = new List<(int left, ExitDoor door)>();
        // --- the Bloodbug Mother mini-boss room ---
        private static int miniWave = -1;
        /// <summary>
        /// Room whose boss or mini-boss BossTick is watching, -1 when none.
        /// </summary>
        private static int bossRoom = -1;
        private static GameObject miniBoss;
        /// <summary>
        /// Whether a live boss has been seen, and when the watch began. After BossWait with no boss
        /// seen, the room is cleared anyway.
        /// </summary>
        private static bool bossSeen;
        private static float bossSince;
        /// <summary>
        /// Room box grown by ExitPlugSize both up and down. Bosses are looked for in it and minions
        /// are killed in it.
        /// </summary>
        private static Bounds bossBox;
        private const float BossWait = 6f;
        /// <summary>
        /// Last known boss position, used as the loot drop point.
        /// </summary>
        private static Vector3 bossAt;
        /// <summary>
        /// Room box extended upward only. A mini-boss outside it for LeashTime is put back at
        /// leashTo.
        /// </summary>
        private static Bounds leashBox;
        private static Vector3 leashTo;
        private const float LeashTime = 2f;
        /// <summary>
        /// Time the mini-boss left leashBox, -1 while it is inside.
        /// </summary>
        private static float outSince = -1f;

        /// <summary>
        /// Pending nextboss target, -1 when none. While it is set, Tick only runs JumpTick.
        /// </summary>
        private static int jumpTo = -1;
        private static float jumpAt;
        /// <summary>
        /// Wait before the teleport when the target room was not prepared yet.
        /// </summary>
        private const float JumpSetup = 2f;
        /// <summary>
        /// Last player position below the held exit; Held teleports the player back here.
        /// </summary>
        private static Vector3 heldAt;

        /// <summary>
        /// The order is relied on: Build puts every kind from Pipe upward, including Vanilla, into
        /// the pipe map.
        /// </summary>
        private enum Room
        {
            Small = 0,
            Big = 1,
            Safe = 2,
            Boss = 3,
            Pipe = 4,
            PipeBig = 5,
            PipeExit = 6,
            PipeLink = 7,
            Vanilla = 8,
        }

        /// <summary>
        /// Called once to hook the map reset, replace the level listing command, and add console
        /// commands and presets. Each on/off command sets the flag to on for any argument but
        /// "off", and flips it when given no argument.
        /// </summary>
        public static void Register()
        {
            WKMapLoader.MapApi.MapReset += Reset;
            // The prefix returns false, so the game's own ListLoadedLevels never runs.
            new Harmony("rentenex.quamenix.runlevels").Patch(AccessTools.Method(typeof(WorldLoader), "ListLoadedLevels"),
                new HarmonyMethod(typeof(RunLevels), nameof(ListLevelsPrefix)));
            ArenaConsole.Add("bossfirst", args =>
            {
                bossFirst = args.Length != 0 ? args[0].ToLowerInvariant() != "off" : !bossFirst;
                WKMapLoader.MapApi.Say("Boss room first: " + (bossFirst ? "on" : "off") + " (next run)");
            }, "[on|off]: the boss room as the run's first room too, for testing", i => i == 0 ? new[] { "on", "off" } : null);
            ArenaConsole.Add("minifirst", args =>
            {
                miniFirst = args.Length != 0 ? args[0].ToLowerInvariant() != "off" : !miniFirst;
                WKMapLoader.MapApi.Say("Mini-boss room first: " + (miniFirst ? "on" : "off") + " (next run)");
            }, "[on|off]: the mini-boss room as the run's first room, for testing", i => i == 0 ? new[] { "on", "off" } : null);
            ArenaConsole.Add("pipefirst", args =>
            {
                pipeFirst = args.Length != 0 ? args[0].ToLowerInvariant() != "off" : !pipeFirst;
                WKMapLoader.MapApi.Say("Pipeworks first: " + (pipeFirst ? "on" : "off") + " (next run)");
            }, "[on|off]: the run starts at the Pipeworks (Drainage 1), for testing", i => i == 0 ? new[] { "on", "off" } : null);
            ArenaConsole.Add("nextboss", _ => NextBoss(), "teleports you into the next boss or mini-boss room of the run, for testing", null);
            ArenaConsole.Add("killfodder", _ => Waves.KillFodder(), "kills every creature but the room's elites and bosses, for testing", null);
            ArenaConsole.Add("killall", _ => Waves.KillAll(), "kills every creature on the map, bosses too, for testing", null);
            // Test presets. Each strips its level's contents when set up.
            LevelPresets.Add(MiniPreset, MiniLevel, l => LevelTools.Strip(l.gameObject, true), false);
            LevelPresets.Add(BallPreset, "M2_Pipeworks_Waste_01", l => LevelTools.Strip(l.gameObject, true), false);
            LevelPresets.Add(FinalPreset, "Campaign_Interlude_Pipeworks_To_Habitation_01", l => LevelTools.Strip(l.gameObject, true), false);
        }

        /// <summary>
        /// Fills subs with the first subregion group's subregion plus one random group that is not
        /// a rest area. Each listed subregion gives SmallRooms random regular levels; the first
        /// also gives one big level and the rest area. The boss level follows, then the PipeWaves
        /// rooms. With two subregions that reads small×3, big, safe, small×3, boss, then Pipeworks.
        /// Picked ids missing from a subregion are skipped, so the plan can come out shorter.
        /// </summary>
        private static List<(M_Level.LevelAssetHolder holder, M_Subregion sub, Room room)> MakePlan(M_Region region, List<M_Subregion> subs)
        {
            var regions = CL_AssetManager.GetFullCombinedAssetDatabase().regionAssets;
            // The first group always supplies subs[0], which later checks compare against.
            subs.Add(region.subregionGroups[0].GetSubregion(true));
            // Groups with "safe" in the name are left out here; SafeArea adds the rest area on its
            // own.
            var others = region.subregionGroups.Skip(1).Where(g => g != null && !g.name.ToLowerInvariant().Contains("safe")).ToList();
            if (others.Count > 0)
                subs.Add(others[UnityEngine.Random.Range(0, others.Count)].GetSubregion(true));
            var plan = new List<(M_Level.LevelAssetHolder holder, M_Subregion sub, Room room)>();
            foreach (var sub in subs.Where(x => x != null))
            {
                if (!Sizes.TryGetValue(sub.name, out var size))
                {
                    ArenaPlugin.Log.LogWarning($"Run: no sizes for {sub.name}.");
                    continue;
                }
                // Deduplicates by id, keeping the first holder, so each id Pick returns maps to
                // exactly one holder.
                var levels = (sub.levelGroups ?? new List<M_Subregion.LevelGroup>())
                    .SelectMany(g => g.levelReferences ?? new List<M_Level.LevelAssetHolder>())
                    .Where(h => h != null)
                    .GroupBy(h => h.id)
                    .ToDictionary(g => g.Key, g => g.First());
                foreach (var id in Pick(size.regular, SmallRooms))
                    if (levels.TryGetValue(id, out var level)) plan.Add((level, sub, Room.Small));
                // Only the first subregion gets the big room and the rest area.
                if (sub != subs[0]) continue;
                foreach (var id in Pick(size.big, 1))
                    if (levels.TryGetValue(id, out var level)) plan.Add((level, sub, Room.Big));
                var (safe, safeSub) = SafeArea(region);
                if (safe != null) plan.Add((safe, safeSub ?? sub, Room.Safe));
                else ArenaPlugin.Log.LogWarning($"Run: no rest area '{SafeLevel}'.");
            }
            var boss = regions.FirstOrDefault(r => r != null && r.name == BossRegion)?.startLevelReferences?
                .FirstOrDefault(h => h != null && h.id == BossLevel);
            if (boss == null) ArenaPlugin.Log.LogWarning($"Run: no boss room '{BossLevel}'.");
            else plan.Add((boss, plan.LastOrDefault().sub, Room.Boss));
            // Maps PipeWaves kinds onto room kinds. Any other kind becomes PipeExit.
            foreach (var (holder, sub, kind) in PipeWaves.Plan())
            {
                Room room;
                switch (kind)
                {
                    case PipeWaves.Kind.Link: room = Room.Vanilla; break;
                    case PipeWaves.Kind.Safe: room = Room.Safe; break;
                    case PipeWaves.Kind.Big: room = Room.PipeBig; break;
                    case PipeWaves.Kind.Small: room = Room.Pipe; break;
                    default: room = Room.PipeExit; break;
                }
                plan.Add((holder, sub, room));
            }
            return plan;
        }

        private static M_Region Region()
            => CL_AssetManager.GetFullCombinedAssetDatabase().regionAssets.FirstOrDefault(r => r != null && r.name == FirstRegion);

        /// <summary>
        /// Makes the next run's plan ahead of time and starts preloading every level in it, plus
        /// one extra safe-area level that Preload is also told to keep. If anything throws, ahead
        /// is reset so Build plans again.
        /// </summary>
        public static void PlanAhead()
        {
            try
            {
                var region = Region();
                if (region == null || region.subregionGroups == null || region.subregionGroups.Count == 0) return;
                var subs = new List<M_Subregion>();
                var plan = MakePlan(region, subs);
                ahead = (region, subs, plan);
                Preload.Keep(plan.Select(x => x.holder.id).Append("Campaign_Interlude_Abyss_To_Nest_01_SafeArea"));
                foreach (var x in plan) Preload.Start(x.holder);
                Preload.Start("Campaign_Interlude_Abyss_To_Nest_01_SafeArea");
                ArenaPlugin.Log.LogInfo("Run: next run loading ahead: " + string.Join(", ", plan.Select(x => x.holder.id).Distinct()));
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning("Run: plan ahead: " + e.Message);
                ahead = default;
            }
        }

        /// <summary>
        /// Lists the game's loaded branch levels and then the run's rooms as name and position,
        /// with "(clone)" stripped from names.
        /// </summary>
        private static bool ListLevelsPrefix(WorldLoader __instance)
        {
            void line(string name, Transform t) => CommandConsole.Log($"{name.ToLower().Replace("(clone)", "")} : {t.position.ToString()}");
            foreach (var level in __instance.GetCurrentBranch()?.levelTracker ?? new List<WorldLoader.LevelInfo>())
                if (level?.GetLevel() != null) line(level.GetLevel().name, level.GetLevel().transform);
            foreach (var r in rooms)
                if (r.level != null) line(r.id, r.level.transform);
            return false;
        }

        /// <summary>
        /// True while Build is spawning. Tick does nothing during that time.
        /// </summary>
        public static bool Building { get; private set; }

        /// <summary>
        /// Coroutine that replaces any current run. It clears the old one, takes the ahead plan or
        /// makes a new one, and applies the testing toggles. It then spawns one level per frame as
        /// each finishes preloading, chaining each entrance onto the previous exit, starting from
        /// the live lobby exit.
        /// </summary>
        public static IEnumerator Build()
        {
            Clear();
            var watch = Stopwatch.StartNew();
            // Uses the region PlanAhead found, or looks it up again.
            var region = ahead.region ?? Region();
            if (region == null || region.subregionGroups == null || region.subregionGroups.Count == 0) { ArenaPlugin.Log.LogWarning($"Run: no region '{FirstRegion}'."); yield break; }
            var below = LobbyHatch.Current?.Exit;
            parent = LobbyHatch.Current?.Level?.transform.parent;
            if (below == null) { ArenaPlugin.Log.LogWarning($"Run: no live lobby exit to build on."); yield break; }
            var subs = ahead.subs; var plan = ahead.plan; ahead = default;
            if (plan == null) { subs = new List<M_Subregion>(); plan = MakePlan(region, subs); }
            // bossFirst inserts a second copy of the boss entry at the front; the original boss
            // room stays later in the run.
            var bossRoom_ = plan.FirstOrDefault(x => x.room == Room.Boss);
            if (bossFirst && bossRoom_.holder != null)
                plan.Insert(0, (bossRoom_.holder, subs[0], Room.Boss));
            var miniRoom = plan.FindIndex(x => x.room == Room.Big);
            // miniFirst moves the big room to the front, together with the rest area when that
            // comes right after it. With big at 3 and safe at 4, take is 2 and the run starts big,
            // safe, small…. At index 0 nothing moves.
            if (miniFirst && miniRoom > 0)
            {
                int take = plan.Count > miniRoom + 1 && plan[miniRoom + 1].room == Room.Safe ? 2 : 1;
                var goes = plan.GetRange(miniRoom, take); plan.RemoveRange(miniRoom, take); plan.InsertRange(0, goes);
            }
            // pipeFirst drops every room before the first Pipe room and puts the PipeLink level in
            // front. With the first Pipe room at 9, rooms 0-8 go.
            var pipeRoom = plan.FindIndex(x => x.room == Room.Pipe);
            if (pipeFirst && pipeRoom > 0) { plan.RemoveRange(0, pipeRoom);
                var start = CL_AssetManager.GetLevelAsset(PipeLink, "");
                if (start != null) plan.Insert(0, (start, null, Room.PipeLink));
                else ArenaPlugin.Log.LogWarning($"Run: no '{PipeLink}' to start the Pipeworks on"); }
            ArenaPlugin.Log.LogInfo("Run: silos plan: " + string.Join(" > ", plan.Select(x => $"{x.holder.id} ({x.room})")));
            Building = true;
            int waves = 0, pipeWaves = 0;
            // Resets the Pipeworks cleared count for the new run.
            PipeWaves.Cleared = 0;
            var counts = new Dictionary<M_Subregion, int>();
            foreach (var (holder, sub, room) in plan)
            {
                while (!Preload.Ready(holder)) yield return null;
                // Stops building when the exit to build on has been destroyed while waiting for a
                // preload.
                if (below == null) { Building = false; yield break; }
                // Vanilla rooms keep their contents; all others are stripped.
                var level = Spawn(holder, below, region, sub, strip: room != Room.Vanilla);
                var mLevel = level != null ? level.GetComponent<M_Level>() : null;
                // Levels without an M_Level or an exit are skipped and never enter rooms. below is
                // unchanged, so the next level attaches to the same exit.
                if (mLevel == null || mLevel.GetLevelExit() == null) continue;
                // Small rooms take consecutive Silos wave indexes until Waves.Count runs out, and
                // later small rooms get -1 and no waves. Pipe rooms count on their own counter,
                // and every other room gets -1.
                var wave = room == Room.Small && waves < Waves.Count ? waves++
                         : room == Room.Pipe ? pipeWaves++ : -1;
                int n = 0;
                // Numbers small and Pipe rooms per subregion for their titles. TryGetValue writes
                // the stored count into n (0 when absent), and the tuple's n plus one is stored,
                // so the third small room of a subregion is titled with 3.
                if (room == Room.Small || room == Room.Pipe)
                    if (sub != null) counts[sub] = n = (counts.TryGetValue(sub, out n), n).n + 1;
                // Keyed by the index this room is about to take in rooms.
                if (room >= Room.Pipe) pipe[rooms.Count] = room;
                rooms.Add((level, mLevel.GetLevelEntrance() ?? below, mLevel.GetLevelExit(), Title(room, sub, n), wave, holder.id));
                below = mLevel.GetLevelExit();
                yield return null;
            }
            LevelTools.GrowMapBounds(spawned);
            Building = false;
            // Leaves only the rooms around the first one active.
            SwitchAround(0);
            ArenaPlugin.Log.LogInfo($"Run: {rooms.Count} rooms built in {watch.ElapsedMilliseconds} ms");
            WKMapLoader.MapApi.Say("Run: " + string.Join(" > ", subs.Where(x => x != null).Select(x => x.subregionName)) + " > Boss room");
        }

        /// <summary>
        /// Lowest index of a Vanilla room, or rooms.Count when there is none. Rooms from there on
        /// are located by position bounds; rooms below it are located by height.
        /// </summary>
        private static int VanillaStart()
        {
            int first = rooms.Count;
            foreach (var p in pipe)
                if (p.Value == Room.Vanilla && p.Key < first) first = p.Key;
            return first;
        }

        /// <summary>
        /// Searches outward from inRoom, clamped to between top and the last room, in the order
        /// start, start+1, start-1, start+2, and so on. It returns the first room whose bounds
        /// contain the point, or else the room at the smallest squared distance, where the strict
        /// comparison keeps the one checked first on ties.
        /// </summary>
        private static int ClosestVanilla(Vector3 at, int top)
        {
            int start = Mathf.Clamp(inRoom, top, rooms.Count - 1);
            int best = start;
            float bestDistance = float.PositiveInfinity;
            for (int d = 0; d < rooms.Count; d++)
            {
                foreach (int i in new[] { start + d, start - d })
                {
                    if (i < top || i >= rooms.Count) continue;
                    // At distance zero both candidates are the start room, so the second is
                    // skipped.
                    if (d == 0 && i != start) continue;
                    var level = rooms[i].level;
                    if (level == null) continue;
                    if (!levelBounds.TryGetValue(level, out var box))
                    {
                        var mLevel = level.GetComponent<M_Level>();
                        if (mLevel == null) continue;
                        levelBounds[level] = box = mLevel.GetLocalBounds();
                    }
                    // Bounds are in the level's local space, so the point is moved into it first.
                    var local = level.transform.InverseTransformPoint(at);
                    if (box.Contains(local)) return i;
                    float distance = box.SqrDistance(local);
                    if (distance < bestDistance) { bestDistance = distance; best = i; }
                }
            }
            return best;
        }

        /// <summary>
        /// Stops any running Extend by raising extendRun, destroys the LOD copies, empties the
        /// caches, and allows extension again.
        /// </summary>
        private static void EndExtending()
        {
            extendRun++;
            foreach (var lod in lods.Values)
                if (lod != null) UnityEngine.Object.Destroy(lod);
            lods.Clear();
            levelBounds.Clear();
            extending = campaignOver = false;
            lastCampaign = null;
        }

        /// <summary>
        /// Starts Extend once the player's room is within ExtendWhen of the last room. With 20
        /// rooms that is index 17 or higher. It only does so when the chain holds the
        /// Pipeworks-to-Habitation level, outside tests, and when no extension is running or
        /// finished.
        /// </summary>
        private static void ExtendCheck(int i)
        {
            if (extending || campaignOver || Testing || i < rooms.Count - ExtendWhen
                || !rooms.Any(r => r.id == "Campaign_Interlude_Pipeworks_To_Habitation_01")) return;
            extending = true;
            Lobby.Runner.StartCoroutine(Extend());
        }

        /// <summary>
        /// Takes the region after lastCampaign in the campaign's list and returns its levels, minus
        /// those already in rooms and any "_To_Habitation" id, then advances lastCampaign. It
        /// returns null when there is no next region or anything throws.
        /// </summary>
        private static List<M_Level.LevelAssetHolder> NextCampaignLevels()
        {
            try
            {
                var regions = CampaignInfo.Find("Campaign")?.regions?.Where(r => r != null).ToList();
                if (regions == null) return null;
                if (lastCampaign == null) lastCampaign = regions.FirstOrDefault(r => r.name == BossRegion);
                int at = regions.IndexOf(lastCampaign);
                if (at < 0 || at + 1 >= regions.Count) return null;
                var next = regions[at + 1];
                var done = new HashSet<string>(rooms.Select(r => r.id));
                var levels = next.GetLevels(lastCampaign, null)
                    .Where(h => h != null && !done.Contains(h.id) && !h.id.Contains("_To_Habitation")).ToList();
                lastCampaign = next;
                ArenaPlugin.Log.LogInfo("Run: next from the campaign, " + next.name + ": " + string.Join(", ", levels.Select(h => h.id)));
                return levels;
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning($"Run: campaign levels: {e}");
                return null;
            }
        }

        /// <summary>
        /// Coroutine that preloads all the next campaign levels and then spawns each one onto the
        /// current last room's exit as an unstripped Vanilla room. Each new level is left inactive.
        /// </summary>
        private static IEnumerator Extend()
        {
            // If EndExtending runs meanwhile, extendRun changes and the coroutine quits without
            // adding more rooms.
            int run = extendRun;
            var levels = NextCampaignLevels();
            if (levels == null) { campaignOver = true; extending = false; yield break; }
            foreach (var h in levels) Preload.Start(h);
            foreach (var h in levels)
            {
                while (!Preload.Ready(h))
                {
                    yield return null;
                    if (run != extendRun) yield break;
                }
                if (run != extendRun || rooms.Count == 0) yield break;
                var below = rooms[rooms.Count - 1].exit;
                // A destroyed last exit ends the whole extension, whereas a bad level is only
                // skipped.
                if (below == null) break;
                var level = Spawn(h, below, h.region ?? lastCampaign, h.subregion, false);
                var mLevel = level != null ? level.GetComponent<M_Level>() : null;
                if (mLevel == null || mLevel.GetLevelExit() == null) continue;
                pipe[rooms.Count] = Room.Vanilla;
                rooms.Add((level, mLevel.GetLevelEntrance() ?? below, mLevel.GetLevelExit(), Title(Room.Vanilla, h.subregion, 0), -1, h.id));
                level.SetActive(false);
                yield return null;
            }
            if (run != extendRun) yield break;
            LevelTools.GrowMapBounds(spawned);
            // Forces the next SwitchAround to reapply, which turns the new levels on or off by
            // distance.
            switchedAround = int.MinValue;
            extending = false;
        }

        /// <summary>
        /// The big room gets a null title, which IsBoss, Kind and Tick read as the mini-boss room.
        /// The default case covers Boss.
        /// </summary>
        private static string Title(Room room, M_Subregion sub, int n)
        {
            switch (room)
            {
                case Room.Small:
                case Room.Pipe:
                    return $"{sub?.subregionName} {n}";
                case Room.PipeBig:
                    return sub?.subregionName ?? "Waste Heap";
                case Room.PipeExit:
                    return PipeExitTitle;
                case Room.PipeLink:
                    return PipeLinkTitle;
                case Room.Vanilla:
                    return sub?.subregionName ?? VanillaTitle;
                case Room.Big:
                    return null;
                case Room.Safe:
                    return SafeTitle;
                default:
                    return BossTitle;
            }
        }

        public static bool InRun => rooms.Count > 0 && testPreset == null;

        public static bool Active => Building || rooms.Any(r => r.level != null);

        public static int RoomIndex => inRoom;

        /// <summary>
        /// The room's preset name when one applies, otherwise its asset id; null outside the rooms.
        /// </summary>
        public static string CurrentId
            => inRoom < 0 || inRoom >= rooms.Count ? null : Preset(inRoom) ?? rooms[inRoom].id;

        /// <summary>
        /// During a test, the test preset overrides every room's own setup.
        /// </summary>
        private static string Preset(int i) => testPreset ?? SavedSetup(i);

        /// <summary>
        /// Only boss-titled rooms get BossPreset, and only when LevelPresets has it registered.
        /// </summary>
        private static string SavedSetup(int i)
        {
            var preset = rooms[i].title == BossTitle ? BossPreset : null;
            return preset == null || !LevelPresets.Has(preset) ? null : preset;
        }

        internal static bool Testing => testPreset != null;

        /// <summary>
        /// Turns an existing level into a one-room run for presets ending in "_boss" or "_mini", or
        /// for FinalPreset, after resetting the run and upgrades. A mini preset gets a null title,
        /// making the room the big mini-boss room. The level is not added to spawned, so no later
        /// Clear destroys it.
        /// </summary>
        public static bool Test(M_Level l, string preset)
        {
            bool boss = preset.EndsWith("_boss");
            bool mini = preset.EndsWith("_mini");
            bool final = preset == FinalPreset;
            if (l == null || !boss && !mini && !final || l.GetLevelExit() == null) return false;
            Reset();
            Upgrades.Reset();
            testPreset = preset;
            rooms.Add((l.gameObject, l.GetLevelEntrance() ?? l.transform, l.GetLevelExit(),
                final ? PipeExitTitle : boss ? BossTitle : null, -1, l.name.Replace("(Clone)", "")));
            // Marked prepared so Prepare does not set it up a second time.
            prepared.Add(l.gameObject);
            // As PipeBig, entering runs the big-pipe waves and the Split Ball.
            if (preset == BallPreset) pipe[0] = Room.PipeBig;
            if (final)
            {
                pipe[0] = Room.PipeExit;
                PipeFinal.Setup(l.gameObject);
            }
            ArenaPlugin.Log.LogInfo("Run: " + preset + " as a one-room run (climb in to start)");
            return true;
        }

        public static void EndTest()
        {
            if (testPreset == null) return;
            Reset();
        }

        /// <summary>
        /// Label passed to Lifespans: "pipebig" or "pipe" for Pipeworks rooms, "big" for a null
        /// title, "boss" for BossTitle, and "small" for everything else, the rest area included.
        /// </summary>
        private static string Kind(int i)
        {
            if (pipe.TryGetValue(i, out var room)) return room == Room.PipeBig ? "pipebig" : "pipe";
            if (rooms[i].title == null) return "big";
            return rooms[i].title == BossTitle ? "boss" : "small";
        }

        /// <summary>
        /// True for the big (mini-boss) room and the boss room.
        /// </summary>
        private static bool IsBoss(int i) => rooms[i].title == null || rooms[i].title == BossTitle;

        /// <summary>
        /// Gathers the start, group and end levels of the first subregion group with "safe" in its
        /// name. It prefers SafeLevel, then the first level found, then an asset lookup of
        /// SafeLevel by id. The returned sub may be null.
        /// </summary>
        private static (M_Level.LevelAssetHolder holder, M_Subregion sub) SafeArea(M_Region region)
        {
            var sub = region.subregionGroups.FirstOrDefault(g => g != null && g.name.ToLowerInvariant().Contains("safe"))?.GetSubregion(true);
            var all = new List<M_Level.LevelAssetHolder>();
            if (sub != null)
            {
                if (sub.startLevelReferences != null) all.AddRange(sub.startLevelReferences);
                foreach (var g in sub.levelGroups ?? new List<M_Subregion.LevelGroup>())
                    if (g?.levelReferences != null) all.AddRange(g.levelReferences);
                if (sub.endLevelReferences != null) all.AddRange(sub.endLevelReferences);
            }
            all.RemoveAll(h => h == null);
            var safe = all.FirstOrDefault(h => h.id == SafeLevel) ?? all.FirstOrDefault() ?? CL_AssetManager.GetLevelAsset(SafeLevel, "");
            ArenaPlugin.Log.LogInfo($"Run: rest area from {sub?.name ?? "no safe subregion"}: {safe?.id ?? "none"} (of {string.Join(", ", all.Select(h => h.id))})");
            return (safe, sub);
        }

        /// <summary>
        /// Shuffles by sorting on a random key and takes the first n, or fewer when the pool is
        /// smaller.
        /// </summary>
        private static IEnumerable<string> Pick(string[] pool, int n) => pool.OrderBy(_ => UnityEngine.Random.value).Take(n);

        /// <summary>
        /// Instantiates the preloaded level under an inactive holder, so it stays inactive in the
        /// hierarchy while it is stripped and placed. It then reparents it under parent, keeping
        /// its world pose, and runs OnSpawn and handhold loading, where failures are only logged.
        /// Returns null on any other failure.
        /// </summary>
        private static GameObject Spawn(M_Level.LevelAssetHolder h, Transform below, M_Region region, M_Subregion sub, bool strip = true)
        {
            try
            {
                var watch = Stopwatch.StartNew();
                var asset = Preload.Get(h);
                if (asset == null)
                {
                    ArenaPlugin.Log.LogWarning("Run: can't load level '" + h.id + "'.");
                    return null;
                }
                var hold = new GameObject("run_level_hold");
                hold.SetActive(false);
                var level = UnityEngine.Object.Instantiate(asset, Vector3.zero, Quaternion.identity, hold.transform);
                level.name = "run_" + h.id;
                if (strip) LevelTools.Strip(level, false);
                var mLevel = level.GetComponent<M_Level>();
                var entrance = mLevel?.GetLevelEntrance();
                if (entrance != null)
                {
                    // Rotates so the entrance's world rotation equals below's. The move follows
                    // the rotation because the entrance position changes when the level turns.
                    level.transform.rotation = below.rotation * Quaternion.Inverse(entrance.rotation) * level.transform.rotation;
                    level.transform.position += below.position - entrance.position;
                }
                else level.transform.position = below.position;
                if (h.id == "Campaign_Interlude_Pipeworks_To_Habitation_01") PipeFinal.Setup(level);
                if (h.id == "M3_Habitation_Entryway_01") PipeFinal.SetupEntry(level);
                level.transform.SetParent(parent, true);
                if (mLevel != null && mLevel.lodAsset != null)
                {
                    // The LOD copy shares the level's pose and starts off; SwitchAround shows it
                    // while the level is off.
                    var lod = UnityEngine.Object.Instantiate(mLevel.lodAsset, level.transform.position, level.transform.rotation, parent);
                    lod.transform.localScale = level.transform.localScale;
                    lod.SetActive(false);
                    lods[level] = lod;
                }
                UnityEngine.Object.Destroy(hold);
                try { mLevel?.OnSpawn(region, sub); }
                catch (Exception e) { ArenaPlugin.Log.LogWarning("Run: " + h.id + " OnSpawn: " + e.Message); }
                try { WorldLoader.instance?.GetHandholdManager()?.LoadHandholds(level); }
                catch (Exception e) { ArenaPlugin.Log.LogWarning("Run: " + h.id + " handholds: " + e.Message); }
                spawned.Add(level);
                ArenaPlugin.Log.LogInfo($"Run: {h.id} at {level.transform.position} ({watch.ElapsedMilliseconds} ms)");
                return level;
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogError($"Run: level '{h.id}': {e}");
                return null;
            }
        }

        /// <summary>
        /// Main per-frame step: locates the player's room, runs the fight and boss logic, holds the
        /// player below an uncleared exit, switches levels, and enters a new room when the player
        /// climbs into one.
        /// </summary>
        public static void Tick()
        {
            if (Time.frameCount == ticked) return;
            ticked = Time.frameCount;
            var player = ENT_Player.playerObject;
            if (player == null || rooms.Count == 0 || Building) return;
            // A pending nextboss jump takes over until it fires.
            if (jumpTo >= 0) { JumpTick(player); return; }
            float y = player.transform.position.y;
            // Finds the highest room below the vanilla start whose entrance the player is at least
            // PassBy above. A PipeExit room also counts when PipeFinal says the player is inside.
            // With entrances at 0, 20 and 40 and the player at y 22, room 2 fails and room 1
            // passes; with none passing, at ends at -1.
            int vanilla = VanillaStart();
            int at = vanilla - 1;
            while (at >= 0 && (rooms[at].entrance == null
                   || y < rooms[at].entrance.position.y + PassBy
                      && !(pipe.TryGetValue(at, out var exitKind) && exitKind == Room.PipeExit && PipeFinal.Inside(player.transform.position))))
                at--;
            // Once the player is in or above the vanilla start, the room is chosen by position
            // bounds instead of height.
            if (vanilla < rooms.Count
                && (inRoom >= vanilla || rooms[vanilla].entrance != null && y >= rooms[vanilla].entrance.position.y + PassBy))
                at = ClosestVanilla(player.transform.position, vanilla);
            if (fighting)
                using (PerfWaves.Time()) Waves.Tick();
            BossTick();
            SplitTick();
            // PipeFinal is told whether the current room is the PipeExit room; a true result
            // clears it.
            if (PipeFinal.Tick(pipe.TryGetValue(inRoom, out var current) && current == Room.PipeExit)) RoomCleared(inRoom);
            using (PerfMass.Time()) Mass.Tick();
            if (player.noclip) NoclipSkip(y);
            // When a wave set ends, a running mini or big-pipe sequence moves on to its next wave;
            // otherwise the room counts as cleared.
            if (fighting && Waves.Done)
            {
                fighting = false;
                if (miniWave >= 0) NextMiniWave(inRoom);
                else if (pipeWave >= 0) NextPipeWave(inRoom);
                else
                {
                    BigText.Show("ROOM CLEARED", ClearedSize, Green);
                    if (pipe.ContainsKey(inRoom)) PipeWaves.Cleared++;
                    openRoom = false;
                    RoomCleared(inRoom);
                }
            }
            // During a held fight, a mini-boss, or the Split Ball phase, a player above the exit
            // is teleported back and the rest of this tick is skipped. Open Pipe fights do not
            // hold.
            if ((fighting && !openRoom || miniBoss != null || splitRoom >= 0) && !player.noclip && Held(player, y)) return;
            SwitchAround(Mathf.Max(at, 0));
            ExtendCheck(at);
            ShutPassed(player);
            // Only climbing to a higher room enters it; going back down leaves inRoom as it is.
            if (at <= inRoom) return;
            // Climbing out of an open room abandons its fight. Only the flags drop here; Waves
            // itself is not reset.
            if (fighting && openRoom)
            {
                ArenaPlugin.Log.LogInfo($"Run: room {inRoom + 1} skipped, {Waves.Left} mobs left in it");
                fighting = openRoom = false;
            }
            // Every room passed on the way up is queued for its way back to be shut.
            ShutBehind(inRoom, at);
            inRoom = at;
            var room = rooms[at];
            if (room.id == BossLevel) WeaponLockers.Enter(room.level);
            // A rest area counts as cleared on arrival.
            if (room.title == SafeTitle)
            {
                ArenaPlugin.Log.LogInfo($"Run: in room {at + 1}/{rooms.Count}: rest area");
                WKMapLoader.MapApi.ShowTitle(SafeTitle);
                RoomCleared(at);
                return;
            }
            // When the next room is a boss room, Mass gets that room's entrance height as its
            // limit; otherwise the limit is infinite.
            bool bossNext = at + 1 < rooms.Count && IsBoss(at + 1);
            // Pipeworks kinds switch Mass to its vanilla mode, Vanilla rooms let it go, and Silos
            // rooms restart it with lifespans looked up by id, kind and preset.
            if (pipe.TryGetValue(at, out var pipeKind))
            {
                if (pipeKind != Room.Vanilla) Mass.Vanilla();
                else Mass.LetGo();
            }
            else
                Mass.Enter(room.entrance, room.exit, Lifespans.Get(room.id, Kind(at), Preset(at)),
                    bossNext && rooms[at + 1].entrance != null ? rooms[at + 1].entrance.position.y : float.PositiveInfinity,
                    Lifespans.Hold(room.id, Kind(at), Preset(at)));
            ArenaPlugin.Log.LogInfo($"Run: in room {at + 1}/{rooms.Count}: {room.title}");
            if (room.title != null) WKMapLoader.MapApi.ShowTitle(room.title);
            if (room.title == BossTitle && Preset(at) != null)
            {
                Prepare(at);
                BigText.Show("BOSS BATTLE", 90, null);
            }
            // Pipeworks rooms are handled by PipeEnter and skip the Silos paths below.
            if (pipe.TryGetValue(at, out var enterKind))
            {
                PipeEnter(at, enterKind);
                return;
            }
            // A small room whose waves spawn something starts a held fight. The exit is shut, with
            // this level and the next one passed to the door.
            if (room.wave >= 0 && Waves.Start(room.wave, room.level, room.entrance, room.exit) > 0)
            {
                fighting = true;
                Unplug();
                exitDoor = ExitDoor.Shut(room.exit, new GameObject[] { room.level, at + 1 < rooms.Count ? rooms[at + 1].level : null }, "run_exit_" + (at + 1), ExitPlugSize);
                heldAt = player.transform.position;
                return;
            }
            // A boss room with a preset starts the BossTick watch over its grown box.
            if (room.title == BossTitle && Preset(at) != null)
            {
                bossRoom = at;
                bossSeen = false;
                bossSince = Time.time;
                bossBox = Waves.Measure(room.level, room.entrance, room.exit);
                bossBox.Expand(new Vector3(0f, ExitPlugSize, 0f));
                return;
            }
            // The big room shuts its exit and runs the mini waves from the first one; miniWave is
            // set to -1 because NextMiniWave increments it before use.
            if (room.title == null)
            {
                Unplug();
                exitDoor = ExitDoor.Shut(room.exit, new GameObject[] { room.level, at + 1 < rooms.Count ? rooms[at + 1].level : null }, "run_exit_" + (at + 1), ExitPlugSize);
                heldAt = player.transform.position;
                miniWave = -1;
                NextMiniWave(at);
                return;
            }
            // Any room with nothing to fight is cleared at once, including a small room whose
            // waves spawned nothing.
            RoomCleared(at);
        }

        /// <summary>
        /// A Pipe room with waves starts an open fight. PipeBig shuts its exit and runs the big
        /// waves and then the Split Ball. PipeExit hands over to PipeFinal when Begin accepts the
        /// level. Anything else, or a Pipe room whose waves spawn nothing, is cleared.
        /// </summary>
        private static void PipeEnter(int i, Room kind)
        {
            var room = rooms[i];
            if (kind == Room.Pipe && room.wave >= 0 && PipeWaves.Start(room.wave, room.level, room.entrance, room.exit) > 0)
            {
                fighting = openRoom = true;
                return;
            }
            if (kind == Room.PipeBig)
            {
                Unplug();
                exitDoor = ExitDoor.Shut(room.exit, new GameObject[] { room.level, i + 1 < rooms.Count ? rooms[i + 1].level : null }, "run_exit_" + (i + 1), ExitPlugSize);
                heldAt = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : room.entrance.position;
                pipeWave = -1;
                NextPipeWave(i);
                return;
            }
            if (kind == Room.PipeExit && PipeFinal.Begin(room.level)) return;
            RoomCleared(i);
        }

        /// <summary>
        /// Moves to the next big-pipe wave, skipping waves that spawn nothing. After the last one
        /// it starts the Split Ball phase, which waits for the player to leave the pipe, and stops
        /// Mass.
        /// </summary>
        private static void NextPipeWave(int i)
        {
            var room = rooms[i];
            while (++pipeWave < PipeWaves.BigCount)
            {
                if (PipeWaves.StartBig(pipeWave, room.level, room.entrance, room.exit) != 0)
                {
                    fighting = true;
                    if (pipeWave > 0) WKMapLoader.MapApi.ShowTitle($"Wave {pipeWave + 1}");
                    return;
                }
            }
            pipeWave = -1;
            splitRoom = i;
            splitFamily = null;
            splitTried = -1f;
            Mass.Stop();
        }

        /// <summary>
        /// Within PipeMinWalk of the way in, the player is still in the pipe. Between the limits,
        /// eight rays at 45° steps from one metre up count the directions clear for PipeOpen, and
        /// at least PipeOpenWays must be clear. Beyond PipeMaxWalk, the player is out with no rays
        /// cast. At 10 m with 5 clear, that is out; with 3 clear, it is not.
        /// </summary>
        internal static bool OutOfPipe(Vector3 entrance)
        {
            var player = ENT_Player.playerObject;
            if (player == null) return false;
            float away = Vector3.Distance(player.transform.position, entrance);
            if (away < PipeMinWalk) return false;
            int open = 0;
            if (away < PipeMaxWalk)
                for (int i = 0; i < 8; i++)
                    if (!Physics.Raycast(player.transform.position + Vector3.up, Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, PipeOpen, -1, QueryTriggerInteraction.Ignore))
                        open++;
            if (away < PipeMaxWalk && open < PipeOpenWays) return false;
            ArenaPlugin.Log.LogInfo($"Run: out of the pipe, {away:0.#} m from the way in, {open} of 8 ways open");
            return true;
        }

        /// <summary>
        /// First waits for the player to leave the pipe and retries the Split Ball spawn every
        /// SplitTryEvery for up to SplitWait. It then waits for the spawned family to be gone, and
        /// finally clears the room as won, or as empty when nothing could spawn.
        /// </summary>
        private static void SplitTick()
        {
            if (splitRoom < 0 || splitRoom >= rooms.Count) return;
            var room = rooms[splitRoom];
            if (room.level == null) { splitRoom = -1; return; }
            if (splitTried < 0f || splitFamily == null && Time.time - splitTried < SplitWait)
            {
                // Nothing happens while the way back into this room is still queued to shut.
                if (toShut.Contains(splitRoom)) return;
                if (splitTried < 0f)
                {
                    if (!OutOfPipe(room.entrance.position)) return;
                    splitTried = Time.time;
                }
                if (Time.time < splitNextTry) return;
                splitNextTry = Time.time + SplitTryEvery;
                splitFamily = SplitBall.SpawnDrop(room.level.transform, true);
                if (splitFamily != null) splitTried = 0f;
                return;
            }
            // Once the family is gone, splitTried being 0 means it did spawn, so the room was won.
            if (splitFamily != null) return;
            bool won = splitTried == 0f;
            if (!won) ArenaPlugin.Log.LogWarning($"Run: no place for the Split Ball in room {splitRoom + 1}");
            BigText.Show(won ? "MINI-BOSS DEFEATED" : "ROOM CLEARED", ClearedSize, Green);
            // Loot drops only the first time this room is beaten in the run.
            if (won && Save.FirstThisRun("room_" + splitRoom))
                Loot.Boss(SplitBall.LastDeath, true, room.level.transform);
            if (won) Mass.ReleaseIn(LootTime);
            else Mass.Release();
            PipeWaves.Cleared++;
            int done = splitRoom;
            splitRoom = -1;
            RoomCleared(done);
        }

        /// <summary>
        /// Same pattern as NextPipeWave for the big Silos room: after the last wave that spawns,
        /// the Bloodbug Mother follows, or the room is cleared when she cannot spawn.
        /// </summary>
        private static void NextMiniWave(int i)
        {
            var room = rooms[i];
            while (++miniWave < Waves.MiniCount)
            {
                if (Waves.StartMini(miniWave, room.level, room.entrance, room.exit) != 0)
                {
                    fighting = true;
                    if (miniWave > 0) WKMapLoader.MapApi.ShowTitle($"Wave {miniWave + 1}");
                    return;
                }
            }
            miniWave = -1;
            if (StartMiniBoss(i))
            {
                BigText.Show(MiniBoss, MiniBossSize, Orange);
                return;
            }
            BigText.Show("ROOM CLEARED", ClearedSize, Green);
            RoomCleared(i);
        }

        /// <summary>
        /// Places the mini-boss on the floor found by a 40 m ray down from halfway between entrance
        /// and exit. A floor more than 6 m below that point is replaced by a spot 2 m under it,
        /// upright; with no hit, the midpoint itself is used. It then sets up the boss watch, the
        /// leash and a Mass restart, and shuts the exit only when no door is shut yet.
        /// </summary>
        private static bool StartMiniBoss(int i)
        {
            var room = rooms[i];
            var middle = Vector3.Lerp(room.entrance.position, room.exit.position, 0.5f);
            var spot = middle;
            var up = Vector3.up;
            if (Physics.Raycast(middle, Vector3.down, out var hit, 40f, -1, QueryTriggerInteraction.Ignore))
            {
                spot = hit.point;
                up = hit.normal;
            }
            if (Vector3.Distance(spot, middle) > 6f)
            {
                spot = middle - Vector3.up * 2f;
                up = Vector3.up;
            }
            miniBoss = BloodbugMother.Spawn(spot, up, room.level.transform);
            if (miniBoss == null)
            {
                ArenaPlugin.Log.LogWarning("Run: no mini-boss (no Bloodbug in the game)");
                return false;
            }
            bossRoom = i;
            bossSeen = false;
            bossSince = Time.time;
            Mass.Restart(room.entrance, room.exit, Lifespans.Get(null, "miniboss", null));
            bossBox = Waves.Measure(room.level, room.entrance, room.exit);
            bossBox.Expand(new Vector3(0f, ExitPlugSize, 0f));
            leashBox = Waves.Measure(room.level, room.entrance, room.exit);
            // The leash box is extended upward only, whereas bossBox grows both ways.
            leashBox.SetMinMax(leashBox.min, leashBox.max + Vector3.up * ExitPlugSize);
            leashTo = middle;
            outSince = -1f;
            if (exitDoor == null)
            {
                exitDoor = ExitDoor.Shut(room.exit, new GameObject[] { room.level, i + 1 < rooms.Count ? rooms[i + 1].level : null }, "run_exit_" + (i + 1), ExitPlugSize);
                heldAt = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : room.entrance.position;
            }
            ArenaPlugin.Log.LogInfo($"Run: mini-boss Bloodbug Mother in room {i + 1} at {miniBoss.transform.position}");
            return true;
        }

        /// <summary>
        /// A mini-boss counts as alive while its entity is not dead; otherwise any living HpBars
        /// boss inside bossBox counts. After BossWait with nothing seen, or once the boss dies, it
        /// kills what is left in the box, shows the banner and loot only if a boss was seen,
        /// releases Mass and clears the room.
        /// </summary>
        private static void BossTick()
        {
            if (bossRoom < 0 || bossRoom >= rooms.Count) return;
            var room = rooms[bossRoom];
            if (room.level == null) { bossRoom = -1; return; }
            var box = bossBox;
            var mini = miniBoss != null ? miniBoss.GetComponent<GameEntity>() : null;
            bool alive = miniBoss != null
                ? mini != null && !mini.dead
                : HpBars.Bosses.Any(b => b != null && !b.dead && box.Contains(b.transform.position));
            if (alive)
            {
                bossSeen = true;
                var boss = mini ?? HpBars.Bosses.FirstOrDefault(x => x != null && !x.dead && box.Contains(x.transform.position));
                if (boss != null) bossAt = boss.transform.position;
                if (mini != null) Leash(mini);
                return;
            }
            if (!bossSeen && Time.time - bossSince < BossWait) return;
            if (!bossSeen) ArenaPlugin.Log.LogWarning($"Run: no boss turned up in room {bossRoom + 1}");
            int killed = KillIn(box);
            ArenaPlugin.Log.LogInfo($"Run: boss of room {bossRoom + 1} down, {killed} minions killed with it");
            if (bossSeen) BigText.Show(miniBoss != null ? "MINI-BOSS DEFEATED" : "BOSS DEFEATED", ClearedSize, Green);
            if (bossSeen && Save.FirstThisRun("room_" + bossRoom))
                Loot.Boss(bossAt, miniBoss != null, room.level.transform);
            // Nulled only after the banner and loot have used it to tell a mini-boss from a boss.
            miniBoss = null;
            Mass.Release();
            int done = bossRoom;
            bossRoom = -1;
            RoomCleared(done);
        }

        /// <summary>
        /// A mini-boss outside leashBox for LeashTime seconds in a row is put back; going back in
        /// resets the timer.
        /// </summary>
        private static void Leash(GameEntity mini)
        {
            if (leashBox.Contains(mini.transform.position)) { outSince = -1f; return; }
            if (outSince < 0f) { outSince = Time.time; return; }
            if (Time.time - outSince < LeashTime) return;
            outSince = -1f;
            BloodbugMother.PutBack(miniBoss, leashTo);
        }

        /// <summary>
        /// Kills living Denizens with positive max health inside the box, along with every
        /// BloodbugChild wherever it is. Names containing "Roach" are skipped. A kill that throws
        /// is logged and not counted.
        /// </summary>
        private static int KillIn(Bounds box)
        {
            int killed = 0;
            foreach (var d in UnityEngine.Object.FindObjectsOfType<Denizen>())
            {
                if (d == null || d.dead || d.maxHealth <= 0f || d.name.Contains("Roach")) continue;
                if (!box.Contains(d.transform.position) && d.GetComponent<BloodbugChild>() == null) continue;
                try
                {
                    d.Kill("");
                    killed++;
                }
                catch (Exception e)
                {
                    ArenaPlugin.Log.LogWarning("Run: couldn't kill " + d.name + ": " + e.Message);
                }
            }
            return killed;
        }

        /// <summary>
        /// A noclipping player more than 1 m above an uncleared room's exit ends that room's fight
        /// and clears it.
        /// </summary>
        private static void NoclipSkip(float y)
        {
            if (inRoom < 0 || inRoom <= cleared) return;
            var room = rooms[inRoom];
            if (room.exit == null || room.level == null || y < room.exit.position.y + 1f) return;
            int killed = EndFight(inRoom);
            ArenaPlugin.Log.LogInfo($"Run: noclip past room {inRoom + 1}, {killed} creatures killed");
            BigText.Show("ROOM CLEARED", ClearedSize, Green);
            RoomCleared(inRoom);
        }

        /// <summary>
        /// Kills what is left in the room's grown box and drops every fight, wave, boss and Split
        /// Ball state; Mass is released only when the Split Ball phase was running. It neither
        /// opens the exit nor marks the room cleared, which callers handle.
        /// </summary>
        private static int EndFight(int i)
        {
            var room = rooms[i];
            var box = Waves.Measure(room.level, room.entrance, room.exit);
            box.Expand(new Vector3(0f, ExitPlugSize, 0f));
            int killed = KillIn(box);
            Waves.Reset();
            fighting = openRoom = false;
            miniWave = pipeWave = -1;
            miniBoss = null;
            bossRoom = -1;
            if (splitRoom >= 0)
            {
                SplitBall.EndFamily(splitFamily);
                splitRoom = -1;
                Mass.Release();
            }
            return killed;
        }

        /// <summary>
        /// Looks above the current room for the next boss or mini-boss room, or a PipeBig or
        /// PipeExit room. It ends the current fight and marks it cleared, turns on the target and
        /// the room before it, and schedules JumpTick, which waits JumpSetup unless the target was
        /// already prepared.
        /// </summary>
        private static void NextBoss()
        {
            if (!InRun || Building)
            {
                WKMapLoader.MapApi.Say("Not in a run");
                return;
            }
            if (jumpTo >= 0) return;
            int next = inRoom + 1;
            while (next < rooms.Count && !IsBoss(next)
                   && !(pipe.TryGetValue(next, out var kind) && (kind == Room.PipeBig || kind == Room.PipeExit)))
                next++;
            if (next >= rooms.Count || rooms[next].entrance == null || rooms[next].level == null)
            {
                WKMapLoader.MapApi.Say("No boss room ahead");
                return;
            }
            if (inRoom >= 0 && inRoom > cleared && rooms[inRoom].level != null)
            {
                EndFight(inRoom);
                cleared = inRoom;
            }
            Unplug();
            toShut.Clear();
            // Read before Prepare runs below, so an unprepared room still gets the setup wait.
            jumpAt = Time.time + (prepared.Contains(rooms[next].level) ? 0f : JumpSetup);
            jumpTo = next;
            if (next > 0 && rooms[next - 1].level != null) rooms[next - 1].level.SetActive(true);
            rooms[next].level.SetActive(true);
            Prepare(next);
            ArenaPlugin.Log.LogInfo($"Run: nextboss to room {next + 1}/{rooms.Count}");
        }

        /// <summary>
        /// Teleports the player 2.5 m through the door into the target room, with the door's
        /// forward flipped to point toward the room's exit, and at least 1.6 m above the room's
        /// entrance. Setting inRoom one below lets the next Tick enter the room normally. Death
        /// cancels the jump.
        /// </summary>
        private static void JumpTick(ENT_Player p)
        {
            int to = jumpTo;
            if (p.dead) { jumpTo = -1; return; }
            if (Time.time < jumpAt) return;
            jumpTo = -1;
            var door = to > 0 && rooms[to - 1].exit != null ? rooms[to - 1].exit : rooms[to].entrance;
            var way = (rooms[to].exit != null ? rooms[to].exit.position : door.position + Vector3.up) - door.position;
            var spot = door.position + (Vector3.Dot(way, door.forward) >= 0f ? door.forward : -door.forward) * 2.5f;
            spot.y = Mathf.Max(spot.y, rooms[to].entrance.position.y + 1.6f);
            inRoom = to - 1;
            cleared = Mathf.Max(cleared, to - 1);
            p.DropHang(0.3f, 0f, false, "drop", false);
            p.Teleport(spot, p.transform.rotation, false);
        }

        /// <summary>
        /// Below half a metre under the exit, the position is remembered and the player is free.
        /// Higher up, the player goes back to that position. With the exit at 30, y 29.4 is free
        /// and 29.6 is held.
        /// </summary>
        private static bool Held(ENT_Player p, float y)
        {
            var exit = rooms[inRoom].exit;
            if (exit == null) return false;
            if (y < exit.position.y - 0.5f)
            {
                heldAt = p.transform.position;
                return false;
            }
            p.Teleport(heldAt, p.transform.rotation, false);
            WKMapLoader.MapApi.Say("Clear the room first!");
            return true;
        }

        /// <summary>
        /// Sets up only boss rooms with a registered preset, once per level, because prepared.Add
        /// returns false for a repeat.
        /// </summary>
        private static void Prepare(int k)
        {
            var room = rooms[k];
            var preset = SavedSetup(k);
            if (preset == null || room.level == null || !prepared.Add(room.level)) return;
            LevelPresets.SetupLater(room.level.GetComponent<M_Level>(), preset);
            ArenaPlugin.Log.LogInfo($"Run: room {k + 1} set up ahead as {preset}");
        }

        /// <summary>
        /// Queues rooms from max(from+1, 1) up to and including to, skipping repeats and Vanilla
        /// rooms. From -1 to 2 that queues 1 and 2.
        /// </summary>
        private static void ShutBehind(int from, int to)
        {
            for (int i = Mathf.Max(from + 1, 1); i <= to; i++)
            {
                if (toShut.Contains(i)) continue;
                if (!pipe.TryGetValue(i, out var kind) || kind != Room.Vanilla) toShut.Add(i);
            }
        }

        /// <summary>
        /// The door into room k is the previous room's exit or k's own entrance. Its forward is
        /// flipped to point toward k's exit. Once the player is PassBy past its plane, the door is
        /// shut and remembered in behind; queued rooms beyond the current rooms are dropped.
        /// </summary>
        private static void ShutPassed(ENT_Player p)
        {
            for (int i = toShut.Count - 1; i >= 0; i--)
            {
                int k = toShut[i];
                var door = k >= rooms.Count ? null : rooms[k - 1].exit ?? rooms[k].entrance;
                if (door == null)
                {
                    toShut.RemoveAt(i);
                    continue;
                }
                var forward = Vector3.Dot((rooms[k].exit != null ? rooms[k].exit.position : door.position + Vector3.up) - door.position, door.forward) >= 0f
                    ? door.forward : -door.forward;
                if (Vector3.Dot(p.transform.position - door.position, forward) < PassBy) continue;
                toShut.RemoveAt(i);
                behind.Add((k, ExitDoor.Shut(door, new GameObject[] { rooms[k - 1].level, rooms[k].level }, "run_behind_" + k, ExitPlugSize)));
                ArenaPlugin.Log.LogInfo($"Run: way back into room {k} shut (you're past it)");
            }
        }

        private static void Unplug()
        {
            exitDoor?.Open();
            exitDoor = null;
        }

        private static bool LoadsAdjacent(int m) => m >= 0 && m < rooms.Count && rooms[m].level != null
            && (rooms[m].level.GetComponent<M_Level>()?.loadAdjacent ?? false);

        /// <summary>
        /// A room is on if it is within Near of at, if it is the Pipeworks-to-Habitation level
        /// exactly KeepElevator below at, or if it is two away and the room between loads adjacent
        /// levels. At 5, rooms 4-6 are on, with 3 or 7 added when 4 or 6 loads adjacent. LOD copies
        /// show for rooms that are off.
        /// </summary>
        private static void SwitchAround(int at)
        {
            if (at == switchedAround) return;
            switchedAround = at;
            for (int i = 0; i < rooms.Count; i++)
            {
                bool on = Mathf.Abs(i - at) <= Near
                          || rooms[i].id == "Campaign_Interlude_Pipeworks_To_Habitation_01" && at == i + KeepElevator
                          || Mathf.Abs(i - at) == 2 && LoadsAdjacent((i + at) / 2);
                var level = rooms[i].level;
                if (level != null && level.activeSelf != on) level.SetActive(on);
                if (level != null && lods.TryGetValue(level, out var lod) && lod != null) lod.SetActive(!on);
                if (on) Prepare(i);
            }
            ArenaPlugin.Log.LogInfo($"Run: rooms {Mathf.Max(at - 1, 0) + 1}-{Mathf.Min(at + 1, rooms.Count - 1) + 1} of {rooms.Count} on");
        }

        /// <summary>
        /// Puts the run back at room k. It ends the current fight, reopens the exit and the shut
        /// doors of later rooms, and drops their queued shuts. It then marks k as both current and
        /// cleared, so later rooms fight again, and forces SwitchAround to reapply.
        /// </summary>
        internal static void BackTo(int k)
        {
            if (k < 0 || k >= rooms.Count) return;
            jumpTo = -1;
            if (inRoom >= 0 && inRoom < rooms.Count && rooms[inRoom].level != null) EndFight(inRoom);
            Unplug();
            toShut.RemoveAll(x => x > k);
            for (int i = behind.Count - 1; i >= 0; i--)
            {
                if (behind[i].left > k)
                {
                    behind[i].door?.Open();
                    behind.RemoveAt(i);
                }
            }
            inRoom = k;
            cleared = k;
            switchedAround = int.MinValue;
            Mass.Release();
            UpArrow.Point(rooms[k].exit);
            ArenaPlugin.Log.LogInfo($"Run: back in room {k + 1} (disk), rooms {k + 2}-{rooms.Count} start over");
        }

        /// <summary>
        /// Clearing only moves forward. It opens the held exit and points the arrow at the room's
        /// exit.
        /// </summary>
        public static void RoomCleared(int i)
        {
            if (i <= cleared || i >= rooms.Count) return;
            cleared = i;
            Unplug();
            ArenaPlugin.Log.LogInfo($"Run: room {i + 1} cleared");
            UpArrow.Point(rooms[i].exit);
        }

        /// <summary>
        /// Ends the current run completely and destroys every spawned level; Build calls it first.
        /// </summary>
        private static void Clear()
        {
            PipeFinal.Reset();
            EndExtending();
            testPreset = null;
            rooms.Clear();
            jumpTo = cleared = inRoom = -1;
            fighting = false;
            Waves.Reset();
            Mass.Reset();
            Unplug();
            switchedAround = int.MinValue;
            prepared.Clear();
            behind.Clear();
            toShut.Clear();
            miniWave = pipeWave = -1;
            pipe.Clear();
            openRoom = false;
            bossRoom = -1;
            miniBoss = null;
            SplitBall.EndFamily(splitFamily);
            splitRoom = -1;
            foreach (var level in spawned)
                if (level != null) UnityEngine.Object.Destroy(level);
            spawned.Clear();
        }

        /// <summary>
        /// Runs on map reset and from Test and EndTest. Unlike Clear, it forgets the spawned levels
        /// without destroying them, and it also drops Building, the plan ahead and Preload's keep
        /// list.
        /// </summary>
        private static void Reset()
        {
            PipeFinal.Reset();
            EndExtending();
            testPreset = null;
            rooms.Clear();
            jumpTo = cleared = inRoom = -1;
            fighting = false;
            Waves.Reset();
            Mass.Reset();
            Unplug();
            switchedAround = int.MinValue;
            prepared.Clear();
            behind.Clear();
            toShut.Clear();
            miniWave = pipeWave = -1;
            pipe.Clear();
            openRoom = false;
            bossRoom = -1;
            miniBoss = null;
            SplitBall.EndFamily(splitFamily);
            splitRoom = -1;
            spawned.Clear();
            Building = false;
            ahead = default;
            Preload.Keep(null);
        }
    }
}
