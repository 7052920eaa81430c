using BepInEx;
using HarmonyLib;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix
{
    // Named rooms built from an existing level: each is added to the game's level list under its own name, and
    // its setup hook runs on a loaded copy once it has had a moment to start.
    internal static class LevelPresets
    {
        /// <summary>
        /// Keyed by preset name: the source level to copy and the setup run on each loaded copy of
        /// it.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, (string level, System.Action<M_Level> setup)> Presets =
            new System.Collections.Generic.Dictionary<string, (string, System.Action<M_Level>)>();
        // Presets added with inRun: false: loadable by name, but not picked up in a run.
        private static readonly System.Collections.Generic.HashSet<string> notInRun = new System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// The asset manager's private database list; null here makes AddToGame and Remove do
        /// nothing.
        /// </summary>
        private static readonly System.Reflection.FieldInfo databases = AccessTools.Field(typeof(CL_AssetManager), "databases");

        // The preset being tested and its room.
        private static string testing;
        /// <summary>
        /// A destroyed Unity object compares equal to null, so Testing and Tick see the room go
        /// without being told.
        /// </summary>
        private static M_Level testLevel;

        // Add your own rooms from another plugin. level names the room to build (see the map's level list),
        // setup receives each copy once it has started so it can tweak it, inRun: false keeps it
        // out of the usual run. Adding a name that already exists replaces it.
        internal static void Add(string name, string level, System.Action<M_Level> setup, bool inRun = true)
        {
            // Re-adding a name keeps any level-list entry already copied for it, so a new source
            // level only takes effect once that entry is removed.
            Presets[name] = (level, setup);
            if (inRun) notInRun.Remove(name); else notInRun.Add(name);
        }

        // Drops a preset and takes its entry out of the game's level lists.
        internal static void Remove(string name)
        {
            Presets.Remove(name);
            notInRun.Remove(name);
            // Forget it as a requested preset too, or the next tick could still match rooms to a
            // name that no longer has a setup.
            asked.Remove(name);
            var dbs = databases?.GetValue(null) as List<CL_AssetManager.WKDatabaseHolder>;
            if (dbs != null) foreach (var holder in dbs) holder?.database?.levelAssets?.RemoveAll(x => x != null && x.id == name);
        }

        // True if a room is registered under that name.
        internal static bool Has(string name) => Presets.ContainsKey(name);

        // The room names a level command accepts, for the console's tab completion.
        internal static IEnumerable<string> Names => Presets.Keys;

        // True if the name is a run room we've added, or it isn't ours at all (a base game room).
        internal static bool InRun(string name) => !notInRun.Contains(name);

        // Adds every preset missing from the game's level list, as a copy of its source level's entry under
        // the preset's name, so loadlevels <name> builds it.
        private static void AddToGame()
        {
            var dbs = databases?.GetValue(null) as List<CL_AssetManager.WKDatabaseHolder>;
            if (dbs == null) return;
            foreach (var p in Presets)
            {
                // Skipped once any database holds an entry with this id, so the one-second poll
                // adds each preset once.
                if (CL_AssetManager.GetLevelAsset(p.Key, "") != null) continue; // already in the game's list
                foreach (var holder in dbs)
                {
                    var assets = holder?.database?.levelAssets;
                    var src = assets?.FirstOrDefault(x => x != null && x.id == p.Value.level);
                    if (src == null) continue;
                    // A shallow copy: the new entry shares every referenced object with the
                    // source, only the id is its own.
                    var copy = (M_Level.LevelAssetHolder)AccessTools.Method(typeof(object), "MemberwiseClone").Invoke(src, null);
                    copy.id = p.Key;
                    assets.Add(copy);
                    ArenaPlugin.Log.LogInfo($"Preset {p.Key} = {p.Value.level} (loadlevels {p.Key})");
                    break;
                }
            }
        }

        // The preset being tested while its room still stands, otherwise null.
        internal static string Testing => testLevel != null ? testing : null;

        // The presets the last level command named.
        private static readonly HashSet<string> asked = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);

        // Rooms waiting for their setup (by instance id): when it runs, which preset, and the room.
        private static readonly Dictionary<int, (float at, string name, M_Level level)> seen = new Dictionary<int, (float, string, M_Level)>();
        // Ones we've already set up.
        private static readonly HashSet<int> done = new HashSet<int>();

        // The room kind a preset's name ends in.
        private static string Kind(string preset)
        {
            // Checked in this order, so a name with none of these endings counts as "small".
            if (preset.EndsWith("_boss")) return "boss";
            if (preset.EndsWith("_mini")) return "miniboss";
            if (preset.EndsWith("_big")) return "big";
            return "small";
        }

        /// <summary>
        /// Queues a room for setup Wait seconds from now. An unknown preset or a null room is
        /// ignored, and a second call for the same room only moves its time.
        /// </summary>
        internal static void SetupLater(M_Level l, string name)
        {
            if (l == null || !Presets.ContainsKey(name)) return;
            // Keyed by instance id, so a room already waiting is not queued twice.
            seen[l.GetInstanceID()] = (Time.time + Wait, name, l);
        }

        // The level and setup registered under a name.
        internal static (string level, System.Action<M_Level> setup) Get(string name) => Presets[name];
        /// <summary>
        /// Game time, so a paused game does not count toward the wait.
        /// </summary>
        private const float Wait = 1.5f;       // how long a room we spot waits before its setup runs
        /// <summary>
        /// Unscaled time, so the scan keeps its one-second pace while the game is paused.
        /// </summary>
        private static float nextLook;
        public static void Register(Harmony h)
        {
            // A level command records which presets it named, for the tick below.
            h.Patch(AccessTools.Method(typeof(CL_GameManager), "LoadLevels"),
                prefix: new HarmonyMethod(typeof(LevelPresets), nameof(LoadLevelsPrefix)));
        }

        private static void LoadLevelsPrefix(string[] args)
        {
            asked.Clear();
            // Any command replaces the previous set, and names it doesn't know are dropped, so a
            // command with no presets clears it.
            foreach (var a in args ?? new string[0]) if (Presets.ContainsKey(a)) asked.Add(a);
        }

        // Run from our frame ticker. Keeps the presets in the game's level list, spots loaded rooms built from a
        // preset (run rooms, or ones named in a level command in the level tester) and runs their setup once
        // they've had time to start. A room that isn't a run room becomes the test room, with its own mass.
        public static void Tick()
        {
            // While a test room stands, this also drives the run-room ticks and the mass each
            // frame.
            if (testLevel != null)
            {
                // while a room's being tested, its mass runs here
                RunLevels.Tick();
                Mass.Tick();
            }
            else if (testing != null) { testing = null; RunLevels.EndTest(); Mass.Reset(); }   // the test room is gone: stop
            if (Time.unscaledTime >= nextLook)
            {
                nextLook = Time.unscaledTime + 1f;
                AddToGame();
                var tester = CL_GameManager.gamemode != null && CL_GameManager.gamemode.name.Contains("Level_Tester");
                // Scans the scene only when there is something to match: a run preset, or presets
                // named while in the level tester.
                if (Presets.Keys.Any(k => !notInRun.Contains(k)) || (tester && asked.Count > 0))
                {
                    foreach (var l in Object.FindObjectsByType<M_Level>(FindObjectsSortMode.None))
                    {
                        var id = l.GetInstanceID();
                        if (!done.Contains(id) && !seen.ContainsKey(id))
                        {
                            // a run room built from a preset, or one named in a level command while testing
                            foreach (var e in Presets)
                            {
                                // A run copy is named "run_" plus its source level; in the tester
                                // the copy starts with the source level name. The first preset
                                // that matches claims the room.
                                if ((!notInRun.Contains(e.Key) && l.name.StartsWith("run_" + e.Value.level))
                                    || (tester && asked.Contains(e.Key) && l.name.StartsWith(e.Value.level)))
                                {
                                    seen[id] = (Time.time + Wait, e.Key, l); break;
                                }
                            }
                        }
                    }
                }
            }
            if (seen.Count == 0) return;
            // Copied to a list first because entries are removed from seen inside the loop.
            foreach (var s in seen.Where(x => Time.time >= x.Value.at).ToList())
            {
                // Marked done before setup, so a setup that throws is not retried every frame.
                seen.Remove(s.Key); done.Add(s.Key);
                var l = s.Value.level;
                if (l == null) continue;   // gone already — nothing to set up
                ArenaPlugin.Log.LogInfo($"Preset {s.Value.name}: setting up {l.name}");
                // The room's setup runs before it becomes the test room and gets its mass.
                Presets[s.Value.name].setup(l);
                if (!l.name.StartsWith("run_"))   // not a run room: it's the test room
                {
                    testing = s.Value.name;
                    testLevel = l;
                    // When RunLevels takes the room, it runs the mass itself; otherwise a mass is
                    // started here with no end time.
                    if (!RunLevels.Test(l, testing))
                    {
                        // Lifespans are keyed by level name without Unity's "(Clone)" suffix.
                        var roomName = l.name.Replace("(Clone)", "");
                        var kind = Kind(testing);
                        Mass.Enter(l.GetLevelEntrance(), l.GetLevelExit(), Lifespans.Get(roomName, kind, testing), float.PositiveInfinity, Lifespans.Hold(roomName, kind, testing));
                    }
                }
            }
        }
    }
}
