/*
 * Builds and runs a climbing "run" of rooms stacked one on top of the next. BuildFirst picks
 * levels from the silo region's subregions and spawns each one so its entrance sits on the
 * previous level's exit. It records them in order in `rooms`. Tick, called each frame, works out
 * which room the player has climbed into and keeps only nearby rooms active. It starts that room's
 * waves, mini-boss or boss watch, and holds the player under the exit until RoomCleared opens the
 * way. All state is static, shared through these fields, and emptied by Clear or Reset. Register
 * must run first so a map reset ends the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using WKMapLoader;

namespace QuameNix
{
    internal static class RunLevels
    {
        /// <summary>
        /// Looked up by name in the combined asset database; without it BuildFirst builds nothing.
        /// </summary>
        const string FirstRegion = "Region_Silos_Campaign";
        /// <summary>
        /// Only the plan uses the kind; in `rooms` it survives as the title: small rooms get a
        /// subregion title, big (mini-boss) rooms null, the rest area SafeTitle and the boss room
        /// BossTitle.
        /// </summary>
        enum Room { Small, Big, Safe, Boss }

        // Per subregion: the small rooms, then the big ones
        static readonly Dictionary<string, (string[] Small, string[] Big)> Sizes =
            new Dictionary<string, (string[], string[])>
            {
                // Keys are matched against M_Subregion.name, and subregions with no entry are
                // skipped. Ids not found among the subregion's level holders are dropped, so a run
                // can have fewer rooms.
                ["Subregion_Silos_Storage"] = (
                    new[] { "M1_Silos_Storage_01", "M1_Silos_Storage_02",
                            "M1_Silos_Storage_04", "M1_Silos_Storage_05",
                            "M1_Silos_Storage_06", "M1_Silos_Storage_08",
                            "M1_Silos_Storage_09", "M1_Silos_Storage_10",
                            "M1_Silos_Storage_12", "M1_Silos_Storage_13",
                            "M1_Silos_Storage_15", "M1_Silos_Storage_16",
                            "M1_Silos_Storage_17" },
                    new[] { "M1_Silos_Storage_03", "M1_Silos_Storage_11",
                            "M1_Silos_Storage_14" }),
                ["Subregion_Silos_Ventilation"] = (
                    new[] { "M1_Silos_Air_01", "M1_Silos_Air_02",
                            "M1_Silos_Air_03", "M1_Silos_Air_10" },
                    new[] { "M1_Silos_Air_04", "M1_Silos_Air_05",
                            "M1_Silos_Air_06", "M1_Silos_Air_07",
                            "M1_Silos_Air_08", "M1_Silos_Air_09",
                            "M1_Silos_Air_11" }),
                ["Subregion_Silos_Chambers"] = (
                    new[] { "M1_Silos_Broken_01", "M1_Silos_Broken_02",
                            "M1_Silos_Broken_03", "M1_Silos_Broken_04",
                            "M1_Silos_Broken_09", "M1_Silos_Broken_10" },
                    new[] { "M1_Silos_Broken_05", "M1_Silos_Broken_06" }),
            };

        // The preset of a one-room test run, if one is on
        static string testPreset;
        /// <summary>
        /// Only one exit door is up at a time; Unplug opens it and forgets it.
        /// </summary>
        static ExitDoor exitDoor;     // the way out of the room: plugged until clear
        /// <summary>
        /// Used both as the size of every door and as the extra height added to a boss room's
        /// search box.
        /// </summary>
        const float ExitPlugSize = 12f;

        /// <summary>
        /// Every level Spawn instantiated. Clear destroys them, Reset only forgets them, and
        /// BuildFirst grows the map bounds over them.
        /// </summary>
        static readonly List<UnityEngine.GameObject> spawned = new List<UnityEngine.GameObject>();
        /// <summary>
        /// Rooms in climbing order. Sized is the wave set a small room fights, or -1; Id feeds
        /// Lifespans and CurrentId.
        /// </summary>
        static readonly List<(UnityEngine.GameObject Level, UnityEngine.Transform Entrance,
                              UnityEngine.Transform Exit, string Title, int Sized, string Id)> rooms =
            new List<(UnityEngine.GameObject, UnityEngine.Transform, UnityEngine.Transform, string, int, string)>();
        /// <summary>
        /// inRoom is the room the player last moved up into and cleared the highest cleared room,
        /// both -1 before the first. switchedAround starts at int.MinValue so the first
        /// SwitchAround never matches it and always runs.
        /// </summary>
        static int inRoom = -1, cleared = -1, switchedAround = int.MinValue;
        /// <summary>
        /// Handles of levels loaded through Addressables, released when the run ends.
        /// </summary>
        static readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.GameObject>>
            handles = new List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<UnityEngine.GameObject>>();
        /// <summary>
        /// True while a Waves fight runs in the current room; Tick checks Waves.Done only while it
        /// is set.
        /// </summary>
        static bool fighting;
        static readonly Perf.Section PerfWaves = Perf.Make("  waves (out-of-room check)");
        static readonly Perf.Section PerfMass = Perf.Make("  mass (move, swallow)");
        // The mini-boss room's wave being fought, -1 when none
        static int miniWave = -1;
        // The room whose boss is being waited on, -1 when none
        static int bossRoom = -1;
        /// <summary>
        /// With 1, at most three rooms are active: the current one and one on each side.
        /// </summary>
        const int Near = 1;   // rooms kept on before and after the one being played
        const string MiniPreset = "arena_silos_mini";
        /// <summary>
        /// The mini preset is bound to this level in Register.
        /// </summary>
        const string MiniLevel = "M1_Silos_Storage_14";
        public const int SmallRooms = 3;
        // The boss room up front, so a run can be tested in one - a dev thing, not a toggle
        static bool bossFirst;
        /// <summary>
        /// Dev toggle like bossFirst: moves the big room, and the rest area after it, to the run's
        /// start.
        /// </summary>
        static bool miniFirst;
        /// <summary>
        /// Taken from the lobby level's parent; spawned levels are moved under it, or to the scene
        /// root when it is null.
        /// </summary>
        static UnityEngine.Transform parent;

        const string BossRegion = "Region_Pipeworks_Campaign";
        const string BossLevel = "Campaign_Interlude_Silo_To_Pipeworks_01";
        const string BossPreset = "arena_silos_boss";
        const string BossTitle = "Region boss - Silos";
        const string MiniBoss = "Mini-BOSS";
        const string Orange = "ffa826";
        const string Green = "4cd964";
        const int MiniBossSize = 65;
        const int ClearedSize = 70;

        /// <summary>
        /// Hooks the run's end onto map resets and adds the test console commands. Also registers
        /// the mini-boss preset, whose setup strips the level.
        /// </summary>
        public static void Register()
        {
            WKMapLoader.MapApi.MapReset += (Action)Reset;
            // With an argument, anything but "off" turns it on; with none, the flag flips.
            ArenaConsole.Add("bossfirst", args => { bossFirst = args.Length > 0 ? args[0].ToLowerInvariant() != "off" : !bossFirst;
                WKMapLoader.MapApi.Say("Boss room first: " + (bossFirst ? "on" : "off") + " (next run)"); },
                "[on|off]: the boss room as the run's first room too, for testing",
                i => i == 0 ? new[] { "on", "off" } : null);
            ArenaConsole.Add("minifirst", args => { miniFirst = args.Length > 0 ? args[0].ToLowerInvariant() != "off" : !miniFirst;
                WKMapLoader.MapApi.Say("Mini-boss room first: " + (miniFirst ? "on" : "off") + " (next run)"); },
                "[on|off]: the mini-boss room as the run's first room, for testing",
                i => i == 0 ? new[] { "on", "off" } : null);
            ArenaConsole.Add("killfodder", _ => Waves.KillFodder(),
                "kills every creature but the room's elites and bosses, for testing", null);
            // The preset's setup calls LevelTools.Strip with true on the level's object.
            LevelPresets.Add(MiniPreset, MiniLevel,
                l => LevelTools.Strip(l.gameObject, true));
        }

        // Builds the whole run on the lobby's exit: the silo rooms, the rest area and the boss room
        public static void BuildFirst() { Clear();
            // Clear runs first, so a previous run's levels are destroyed and its loads released
            // before anything is picked.
            var regions = CL_AssetManager.GetFullCombinedAssetDatabase().regionAssets;
            var region = regions.FirstOrDefault(r => r != null && r.name == FirstRegion);
            if (region == null || region.subregionGroups == null || region.subregionGroups.Count == 0)
            { ArenaPlugin.Log.LogWarning("Run: no region '" + FirstRegion + "'."); return; }
            // The first room is placed on the lobby hatch's exit; with no live hatch nothing is
            // spawned.
            var entrance = LobbyHatch.Current?.Exit;
            parent = LobbyHatch.Current?.Level?.transform.parent;   // anchor grouping, if any
            if (entrance == null) { ArenaPlugin.Log.LogWarning("Run: no live lobby exit to build on."); return; }

            // The region's first group is always the first silo. One other group, not the rest
            // area, is picked at random; Random.Range excludes its upper bound.
            var subregions = new List<M_Subregion> { region.subregionGroups[0].GetSubregion() };
            // Any group whose name contains "safe" in any case is left out here and used as the
            // rest area instead.
            var others = region.subregionGroups.Skip(1)
                .Where(g => g != null && !g.name.ToLowerInvariant().Contains("safe"))
                .ToList();
            if (others.Count > 0)
                subregions.Add(others[UnityEngine.Random.Range(0, others.Count)].GetSubregion());

            // Planned rooms in climbing order, before spawning.
            var plan = new List<(M_Level.LevelAssetHolder H, M_Subregion Sub, Room R)>();
            foreach (var sub in subregions.Where(x => x != null))
            {
                if (!Sizes.TryGetValue(sub.name, out var size))
                { ArenaPlugin.Log.LogWarning("Run: no sizes for " + sub.name + "."); continue; }

                // Every level of the subregion's groups, one holder per id
                var pool = (sub.levelGroups ?? new List<M_Subregion.LevelGroup>())
                    .SelectMany(g => g.levelReferences ?? new List<M_Level.LevelAssetHolder>())
                    .Where(h => h != null)
                    .GroupBy(h => h.id).ToDictionary(g => g.Key, g => g.First());

                // Three small ids are drawn at random per subregion; ids missing from the pool are
                // dropped.
                foreach (var id in Pick(size.Small, 3))
                    if (pool.TryGetValue(id, out var h)) plan.Add((h, sub, Room.Small));
                // Only the first subregion adds a big room and the rest area. With Storage then
                // Ventilation the plan is: 3 Storage smalls, 1 Storage big, rest area, 3
                // Ventilation smalls, boss.
                if (object.ReferenceEquals(sub, subregions[0]))      // the first silo: its big room and the rest area
                {
                    foreach (var id in Pick(size.Big, 1))
                        if (pool.TryGetValue(id, out var b)) plan.Add((b, sub, Room.Big));
                    // SafeArea searches the region's groups, not this subregion's.
                    var safe = SafeArea(region);
                    if (safe.H != null) plan.Add((safe.H, safe.Sub ?? sub, Room.Safe));
                    else ArenaPlugin.Log.LogWarning("Run: no rest area 'M1_Silos_SafeArea_01'.");
                }
            }
            // The boss room, out of the second region's start levels
            var pipeworks = regions.FirstOrDefault(r => r != null && r.name == BossRegion);
            // The boss level comes from the boss region's start levels, matched by id.
            var boss = pipeworks?.startLevelReferences?.FirstOrDefault(h => h != null && h.id == BossLevel);
            if (boss == null) ArenaPlugin.Log.LogWarning("Run: no boss room '" + BossLevel + "'.");
            else
            {
                // The boss room takes the subregion of the last planned room. With an empty plan
                // the default tuple gives a null subregion.
                plan.Add((boss, plan.LastOrDefault().Sub, Room.Boss));
                // The boss is then planned twice, at the front and the end, so the level is
                // spawned twice.
                if (bossFirst) plan.Insert(0, (boss, subregions[0], Room.Boss));   // test one
            }

            // A dev thing: the mini-boss room up front, with the rest area after it
            int firstSmall = plan.FindIndex(x => x.R == Room.Big);
            // Example: big at 3 and rest area at 4 gives taken 2, and the plan becomes big, rest,
            // the three smalls, the rest of the run.
            if (miniFirst && firstSmall > 0)
            {
                int taken = plan.Count > firstSmall + 1 && plan[firstSmall + 1].R == Room.Safe ? 2 : 1;
                var run2 = plan.GetRange(firstSmall, taken); plan.RemoveRange(firstSmall, taken);
                plan.InsertRange(0, run2);
            }
            ArenaPlugin.Log.LogInfo("Run: silos plan: " + string.Join(" > ", plan.Select(x =>
                string.Format("{0} ({1})", x.H.id, x.R))));

            // Wave sets go to small rooms in order, counting only rooms that spawned. Once n
            // reaches Waves.Count, later small rooms get -1 and are cleared on entry.
            int n = 0;   // the next wave set for a small room
            // Per-subregion count of small rooms, for titles such as "Storage 1" to "Storage 3".
            var seen = new Dictionary<M_Subregion, int>();
            foreach (var (h, sub, room) in plan)
            {
                // Each spawn is built on the current entrance, which after a room is that room's
                // exit.
                var l = Spawn(h, entrance, region, sub);
                // No exit to build on, no room
                var m = l == null ? null : l.GetComponent<M_Level>();
                // A level that failed or has no exit is skipped and the next room goes on the same
                // exit. A level that spawned without an exit stays in `spawned`.
                if (m == null || m.GetLevelExit() == null) continue;
                int i = room != Room.Small || n >= Waves.Count ? -1 : n++;    // which wave set it fights
                // TryGetValue leaves per at 0 for a new subregion, so the first small room is
                // numbered 1.
                int per = 0; if (room == Room.Small) { seen.TryGetValue(sub, out per); seen[sub] = ++per; }
                // Without its own entrance, the room counts the exit it was built on as its
                // entrance.
                rooms.Add((l, m.GetLevelEntrance() ?? entrance, m.GetLevelExit(), Title(room, sub, per), i, h.id));
                // The next room is built on this one's exit
                entrance = m.GetLevelExit();
            }
            // Map bounds grow over every spawned level.
            LevelTools.GrowMapBounds(spawned);
            // Only rooms 0 and 1 stay active at the start.
            SwitchAround(0);
            WKMapLoader.MapApi.Say("Run: " + string.Join(" > ", subregions.Where(x => x != null).Select(x => x.subregionName)) + " > Boss room");
        }
        static string Title(Room r, M_Subregion sub, int n)
            => r == Room.Small ? (sub?.subregionName + " " + n)    // "Storage 2", "Ventilation 3"
             : r == Room.Big ? null : r == Room.Safe ? SafeTitle : BossTitle;

        // The preset of the room the player is in, else its level's id
        public static string CurrentId => inRoom < 0 || inRoom >= rooms.Count ? null
            : Preset(inRoom) ?? rooms[inRoom].Id;
        /// <summary>
        /// A one-room test's preset wins. Otherwise only boss rooms get the boss preset, and only
        /// when it is registered.
        /// </summary>
        static string Preset(int i) => testPreset
            ?? (rooms[i].Title == BossTitle && LevelPresets.Has(BossPreset) ? BossPreset : null);
        // A run that is one given level only (climb in to start it), for the mini-boss or boss rooms in isolation
        public static bool Test(M_Level l, string preset)
        {
            bool boss = preset.EndsWith("_boss"), mini = preset.EndsWith("_mini");
            if (l == null || (!boss && !mini) || l.GetLevelExit() == null) return false;
            Reset();
            testPreset = preset;
            rooms.Add((l.gameObject, l.GetLevelEntrance() ?? l.transform, l.GetLevelExit(), boss ? BossTitle : null, -1, l.name.Replace("(Clone)", "")));
            // Marked as prepared so Prepare never sets it up a second time.
            prepared.Add(l.gameObject);
            ArenaPlugin.Log.LogInfo("Run: " + preset + " as a one-room run (climb in to start)");
            return true;
        }
        /// <summary>
        /// Only resets when a one-room test is on.
        /// </summary>
        public static void EndTest() { if (testPreset != null) Reset(); }

        /// <summary>
        /// Passed to Lifespans. Big rooms are null-titled, so they map to "big"; every other title
        /// that is not BossTitle maps to "small".
        /// </summary>
        static string Kind(int i) => rooms[i].Title == null ? "big"
            : rooms[i].Title == BossTitle ? "boss" : "small";
        /// <summary>
        /// True for big (mini-boss) rooms and the boss room. Tick uses it on the next room to cap
        /// Mass at that room's entrance.
        /// </summary>
        static bool IsBoss(int i) => rooms[i].Title == null || rooms[i].Title == BossTitle;

        const string SafeTitle = "Rest area";
        const string SafeLevel = "M1_Silos_SafeArea_01";

        // The rest area: by id out of the safe subregion, else its first level, else the asset by id
        static (M_Level.LevelAssetHolder H, M_Subregion Sub) SafeArea(M_Region region)
        {
            // The first group whose name contains "safe" is the rest area's subregion.
            var safe = region.subregionGroups.FirstOrDefault(g => g != null && g.name.ToLowerInvariant().Contains("safe"))?.GetSubregion();
            // Start levels first, then group levels, then end levels, so a level matching by id is
            // found in that order.
            var pool = new List<M_Level.LevelAssetHolder>();
            if (safe != null)
            {
                if (safe.startLevelReferences != null) pool.AddRange(safe.startLevelReferences);
                foreach (var g in safe.levelGroups ?? new List<M_Subregion.LevelGroup>())
                    if (g?.levelReferences != null) pool.AddRange(g.levelReferences);
                if (safe.endLevelReferences != null) pool.AddRange(safe.endLevelReferences);
            }
            pool.RemoveAll(h => h == null);
            // Falls back to the first pooled level, then to the asset database by id; h2 can still
            // be null.
            var h2 = pool.FirstOrDefault(h => h.id == SafeLevel) ?? pool.FirstOrDefault()
                  ?? CL_AssetManager.GetLevelAsset(SafeLevel, "");
            ArenaPlugin.Log.LogInfo("Run: rest area from " + (safe?.name ?? "no safe subregion") + ": " + (h2?.id ?? "none") + " (of "
                + string.Join(", ", pool.Select(h => h.id)) + ")");
            return (h2, safe);
        }
        /// <summary>
        /// Shuffles by a random key per element and takes n; a pool shorter than n gives all of it.
        /// </summary>
        static IEnumerable<string> Pick(string[] pool, int n)
            => pool.OrderBy(_ => UnityEngine.Random.value).Take(n);

        /// <summary>
        /// Returns the placed level's object, or null when loading or instantiating fails.
        /// </summary>
        static UnityEngine.GameObject Spawn(M_Level.LevelAssetHolder h, UnityEngine.Transform below, M_Region region, M_Subregion sub)
        {
            try
            {
                // A holder with no loaded level is loaded synchronously through its asset
                // reference.
                var src = h.GetLevel()?.gameObject;
                if (src == null && h.levelAssetReference != null)
                {
                    var op = UnityEngine.AddressableAssets.Addressables.LoadAssetAsync<UnityEngine.GameObject>(h.levelAssetReference.RuntimeKey);
                    src = op.WaitForCompletion();
                    // Only successful loads are kept for release.
                    if (op.Status == UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded)
                        handles.Add(op);
                }
                if (src == null) { ArenaPlugin.Log.LogWarning("Run: can't load level '" + h.id + "'."); return null; }

                // Held inactive while it is set up
                var hold = new UnityEngine.GameObject("run_level_hold");
                // Instantiating under an inactive parent keeps the copy inactive, so its
                // components don't wake before it is stripped and placed.
                hold.SetActive(false);
                var go = UnityEngine.Object.Instantiate(src, UnityEngine.Vector3.zero, UnityEngine.Quaternion.identity, hold.transform);
                go.name = "run_" + h.id;
                LevelTools.Strip(go);

                // Entrance onto the previous exit; then into the scene under the anchor's parent
                var m = go.GetComponent<M_Level>();
                var en = m?.GetLevelEntrance();
                if (en != null)
                {
                    // Rotation comes first: the level is turned so its entrance's rotation equals
                    // `below`'s. en.position is read after that, so the shift lands the rotated
                    // entrance on `below`.
                    go.transform.rotation = below.rotation * UnityEngine.Quaternion.Inverse(en.rotation) * go.transform.rotation;
                    go.transform.position += below.position - en.position;
                }
                else go.transform.position = below.position;
                // Keeps the world pose while leaving the holder, which is then destroyed.
                go.transform.SetParent(parent, true);
                UnityEngine.Object.Destroy(hold);

                // Each failure is only logged, so the level is still used.
                try { m?.OnSpawn(region, sub); } catch (Exception e) { ArenaPlugin.Log.LogWarning("Run: " + h.id + " OnSpawn: " + e.Message); }
                try { WorldLoader.instance?.GetHandholdManager()?.LoadHandholds(go); } catch (Exception e) { ArenaPlugin.Log.LogWarning("Run: " + h.id + " handholds: " + e.Message); }

                spawned.Add(go);
                ArenaPlugin.Log.LogInfo(string.Format("Run: {0} at {1}", h.id, go.transform.position));
                return go;
            }
            catch (Exception e) { ArenaPlugin.Log.LogError(string.Format("Run: level '{0}': {1}", h.id, e)); return null; }
        }

        // One tick a frame, whoever asks for it
        static int ticked;
        /// <summary>
        /// Runs once a frame, however many callers ask, by comparing frame counts.
        /// </summary>
        public static void Tick()
        {
            if (UnityEngine.Time.frameCount == ticked) return;
            ticked = UnityEngine.Time.frameCount;
            var p = ENT_Player.playerObject;
            if (p == null || rooms.Count == 0) return;
            float y = p.transform.position.y;
            int k = rooms.Count - 1;
            // The highest room whose entrance the player is above
            while (k >= 0 && (rooms[k].Entrance == null || y < rooms[k].Entrance.position.y + 1.5f)) k--;
            Perf.Scope _sp;
            // The timing scopes are disposed in finally, so an exception still closes them.
            if (fighting) { _sp = PerfWaves.Time(); try { Waves.Tick(); } finally { _sp.Dispose(); } }
            BossTick();
            _sp = PerfMass.Time(); try { Mass.Tick(); } finally { _sp.Dispose(); }
            // A finished wave either leads to the next mini-boss wave or clears a small room.
            if (fighting && Waves.Done) {
                fighting = false;
                if (miniWave >= 0) NextMiniWave(inRoom); else { BigText.Show("ROOM CLEARED", 70, "4cd964"); RoomCleared(inRoom); }
            }
            // While a fight is on, she is held at the threshold
            if ((fighting || miniBoss != null) && Held(p, y)) return;
            // k is -1 below the first entrance, so room 0 is kept on anyway.
            SwitchAround(UnityEngine.Mathf.Max(k, 0));
            // Only climbing changes rooms. Dropping back to a lower room leaves inRoom as it is.
            if (k <= inRoom) return;

            // Into a new one: the way back shuts, then the room's fight starts
            ShutBehind(inRoom, k);
            inRoom = k;
            // The rest area has nothing to fight and is cleared on entry.
            if (rooms[k].Title == SafeTitle) { ArenaPlugin.Log.LogInfo(string.Format("Run: in room {0}/{1}: rest area", k + 1, rooms.Count)); WKMapLoader.MapApi.ShowTitle(SafeTitle); RoomCleared(k); return; }   // nothing to fight
            // When the next room is a mini-boss or boss room, Mass is capped at that room's
            // entrance height, else left unbounded.
            bool boss = k + 1 < rooms.Count && IsBoss(k + 1);
            Mass.Enter(rooms[k].Entrance, rooms[k].Exit,
                Lifespans.Get(rooms[k].Id, Kind(k), Preset(k)),
                boss && rooms[k + 1].Entrance != null ? rooms[k + 1].Entrance.position.y : float.PositiveInfinity,
                Lifespans.Hold(rooms[k].Id, Kind(k), Preset(k)));
            ArenaPlugin.Log.LogInfo(string.Format("Run: in room {0}/{1}: {2}", k + 1, rooms.Count, rooms[k].Title));
            var r = rooms[k];
            if (r.Title != null) WKMapLoader.MapApi.ShowTitle(r.Title);
            if (r.Title == BossTitle && Preset(k) != null) { Prepare(k); BigText.Show("BOSS BATTLE", 90); }
            // A small room with a wave set that starts at least one creature: the exit is shut
            // between this level and the next. The player's spot is kept as the place to hold
            // them.
            if (r.Sized >= 0 && Waves.Start(r.Sized, r.Level, r.Entrance, r.Exit) > 0) { fighting = true; Unplug(); exitDoor = ExitDoor.Shut(r.Exit, new[] { r.Level, k + 1 < rooms.Count ? rooms[k + 1].Level : null }, "run_exit_" + (k + 1), ExitPlugSize); heldAt = p.transform.position; }
            else if (r.Title == BossTitle && Preset(k) != null) { bossRoom = k; bossSeen = false; bossSince = UnityEngine.Time.time; bossBox = Waves.Measure(r.Level, r.Entrance, r.Exit); bossBox.Expand(new UnityEngine.Vector3(0, ExitPlugSize, 0)); }
            else if (r.Title == null)
            {
                Unplug();
                exitDoor = ExitDoor.Shut(r.Exit, new[] { r.Level, k + 1 < rooms.Count ? rooms[k + 1].Level : null }, "run_exit_" + (k + 1), ExitPlugSize);
                heldAt = p.transform.position; miniWave = -1; NextMiniWave(k);     // waves, then the mini-boss
            }
            else RoomCleared(k);
        }

        // The next wave of a mini-boss room, or the Bloodbug Mother once they're down
        static void NextMiniWave(int i)
        {
            var r = rooms[i];
            // Steps on from the current wave; a wave that starts nothing is passed over. The title
            // shows from the second wave, so wave 0 has none.
            while (++miniWave < Waves.MiniCount)
                if (Waves.StartMini(miniWave, r.Level, r.Entrance, r.Exit) != 0)
                {
                    fighting = true;
                    if (miniWave > 0) WKMapLoader.MapApi.ShowTitle("Wave " + (miniWave + 1));
                    return;
                }
            // Once the waves run out, the Mother is spawned. If that fails the room is cleared.
            miniWave = -1;
            if (StartMiniBoss(i)) BigText.Show(MiniBoss, MiniBossSize, Orange);
            else { BigText.Show("ROOM CLEARED", 70, "4cd964"); RoomCleared(i); }
        }

        // The mini-boss of the current room, spawned by us
        static UnityEngine.GameObject miniBoss;
        /// <summary>
        /// Returns false when no Mother could be spawned. Otherwise it hands the room over to
        /// BossTick.
        /// </summary>
        static bool StartMiniBoss(int i)
        {
            var r = rooms[i];
            // On the floor below the room's middle, else a little under it
            var mid = UnityEngine.Vector3.Lerp(r.Entrance.position, r.Exit.position, 0.5f);
            var at = mid; var nrm = UnityEngine.Vector3.up;
            // Casts 40 down from the midpoint. With no hit, `at` stays at the midpoint, whose
            // distance is 0.
            if (UnityEngine.Physics.Raycast(mid, UnityEngine.Vector3.down, out var hit, 40f, ~0, UnityEngine.QueryTriggerInteraction.Ignore))
                { at = hit.point; nrm = hit.normal; }
            // A floor more than 6 below is not used. Example: floor 10 down puts her 2 under the
            // midpoint, standing up.
            if (UnityEngine.Vector3.Distance(at, mid) > 6f) { at = mid - UnityEngine.Vector3.up * 2f; nrm = UnityEngine.Vector3.up; }
            miniBoss = BloodbugMother.Spawn(at, nrm, r.Level.transform);
            if (miniBoss == null) { ArenaPlugin.Log.LogWarning("Run: no mini-boss (no Bloodbug in the game)"); return false; }
            bossRoom = i; bossSeen = false; bossSince = UnityEngine.Time.time;
            Mass.Restart(r.Entrance, r.Exit, Lifespans.Get(null, "miniboss"));
            bossBox = Waves.Measure(r.Level, r.Entrance, r.Exit);                    // what the Mother's death is looked for in
            bossBox.Expand(new UnityEngine.Vector3(0, ExitPlugSize, 0));
            // Shuts the exit if no door is up yet, holding the player where they are or at the
            // entrance.
            if (exitDoor == null)
            { exitDoor = ExitDoor.Shut(r.Exit, new[] { r.Level, i + 1 < rooms.Count ? rooms[i + 1].Level : null }, "run_exit_" + (i + 1), ExitPlugSize); heldAt = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : r.Entrance.position; }
            ArenaPlugin.Log.LogInfo(string.Format("Run: mini-boss {0} in room {1} at {2}", "Bloodbug Mother", i + 1, miniBoss.transform.position));
            return true;
        }

        // The boss is looked for in the measured box of its room
        static bool bossSeen; static float bossSince;
        static UnityEngine.Bounds bossBox;
        const float BossWait = 6f;
        static UnityEngine.Vector3 bossAt;   // the boss's last place, where the loot is put
        /// <summary>
        /// Runs each frame while bossRoom is set. It tracks the boss while alive and ends the room
        /// once it is gone or never came.
        /// </summary>
        static void BossTick()
        {
            if (bossRoom < 0 || bossRoom >= rooms.Count) return;
            var room = rooms[bossRoom];
            // A destroyed level ends the watch without clearing.
            if (room.Level == null) { bossRoom = -1; return; }
            var box = bossBox;
            var mother = miniBoss != null ? miniBoss.GetComponent<GameEntity>() : null;
            // With a mini-boss only the Mother counts; otherwise any living health-bar boss inside
            // the box does.
            if (miniBoss != null ? mother != null && !mother.dead
                : HpBars.Bosses.Any(b => b != null && !b.dead && box.Contains(b.transform.position)))
            {
                bossSeen = true;
                var alive = mother != null && !mother.dead ? mother
                    : HpBars.Bosses.FirstOrDefault(b => b != null && !b.dead && box.Contains(b.transform.position));
                if (alive != null) bossAt = alive.transform.position;
                return;
            }
            // Within 6 seconds of the start, a boss not yet seen may still be coming.
            if (!bossSeen && UnityEngine.Time.time - bossSince < BossWait) return;
            if (!bossSeen) ArenaPlugin.Log.LogWarning(string.Format("Run: no boss turned up in room {0}", bossRoom + 1));
            // What's left in the room, and the Mother's brood, goes with it
            int swept = 0;
            // Sweep: living entities with health in the box, and Mother children anywhere, are
            // killed. The player and anything named with "Roach" are spared.
            foreach (var e in global::UnityEngine.Object.FindObjectsOfType<GameEntity>())
            {
                if (e == null || e.dead || e.maxHealth <= 0 || e is ENT_Player
                    || e.name.Contains("Roach")) continue;
                if (box.Contains(e.transform.position) || e.GetComponent<BloodbugChild>() != null)
                    { e.Kill(""); swept++; }
            }
            ArenaPlugin.Log.LogInfo(string.Format("Run: boss of room {0} down, {1} minions killed with it", bossRoom + 1, swept));
            // Banner and loot only when a boss was seen. The loot goes at its last known place.
            if (bossSeen) BigText.Show(miniBoss != null ? "MINI-BOSS DEFEATED" : "BOSS DEFEATED", 70, "4cd964");
            if (bossSeen) Loot.Boss(bossAt, miniBoss != null, room.Level.transform);
            miniBoss = null;
            Mass.Breach(room.Entrance, room.Exit);
            // bossRoom is cleared before RoomCleared so the next tick doesn't sweep again.
            int done = bossRoom; bossRoom = -1;
            RoomCleared(done);
        }
        // While the room is being fought in, she's held where she last was below its exit
        static UnityEngine.Vector3 heldAt;
        /// <summary>
        /// Returns true when the player was sent back, which makes Tick stop for this frame.
        /// </summary>
        static bool Held(ENT_Player p, float y)
        {
            var exit = rooms[inRoom].Exit;
            if (exit == null) return false;
            // Below 0.5 under the exit the player is free, and that spot becomes the hold point.
            if (y < exit.position.y - 0.5f) { heldAt = p.transform.position; return false; }
            p.Teleport(heldAt, p.transform.rotation, false);
            WKMapLoader.MapApi.Say("Clear the room first!");
            return true;
        }
        // The boss room's preset, set up once, ahead of time
        static void Prepare(int k)
        {
            var r = rooms[k];
            if (r.Title != BossTitle || r.Level == null || !LevelPresets.Has(BossPreset) || !prepared.Add(r.Level)) return;
            LevelPresets.SetupLater(r.Level.GetComponent<M_Level>(), BossPreset);
            ArenaPlugin.Log.LogInfo(string.Format("Run: boss room {0} set up ahead as {1}", k + 1, BossPreset));
        }

        // The way back into every room entered since the last one is shut
        static void ShutBehind(int from, int to)
        {
            // No door is placed below room 0. Example from -1 to 2: doors go between rooms 0-1 and
            // 1-2.
            for (int i = Math.Max(from + 1, 1); i <= to; i++)
            {
                // The door goes on the lower room's exit, else on the upper room's entrance.
                var at = rooms[i - 1].Exit ?? rooms[i].Entrance;
                if (at == null) continue;
                behind.Add(ExitDoor.Shut(at, new[]{ rooms[i-1].Level, rooms[i].Level }, "run_behind_" + i, ExitPlugSize));
                ArenaPlugin.Log.LogInfo(string.Format("Run: way back into room {0} shut", i));
            }
        }
        static readonly List<ExitDoor> behind = new List<ExitDoor>();
        static readonly HashSet<UnityEngine.GameObject> prepared = new HashSet<UnityEngine.GameObject>();
        static void Unplug() { exitDoor?.Open(); exitDoor = null; }

        /// <summary>
        /// Turns on the rooms within Near of c and off all the others, doing nothing when c is
        /// unchanged. Example c=4: rooms 3 to 5 are on.
        /// </summary>
        static void SwitchAround(int c)
        {
            if (c == switchedAround) return;
            switchedAround = c;
            for (int i = 0; i < rooms.Count; i++)
            {
                bool on = Math.Abs(i - c) <= Near;
                if (rooms[i].Level != null && rooms[i].Level.activeSelf != on) rooms[i].Level.SetActive(on);
                if (on) Prepare(i);
            }
            ArenaPlugin.Log.LogInfo(string.Format("Run: rooms {0}-{1} of {2} on", Math.Max(c - Near, 0) + 1, Math.Min(c + Near, rooms.Count - 1) + 1, rooms.Count));
        }

        /// <summary>
        /// Clearing only moves forward: an index at or below the last cleared one, or past the end,
        /// is ignored.
        /// </summary>
        public static void RoomCleared(int i)
        {
            if (i <= cleared || i >= rooms.Count) return;
            cleared = i;
            Unplug();                                   // the way onward opens once the room is cleared
            ArenaPlugin.Log.LogInfo(string.Format("Run: room {0} cleared", i + 1));
            UpArrow.Point(rooms[i].Exit);
        }

        // Ends the current run and destroys its levels
        static void Clear()
        {
            testPreset = null; rooms.Clear(); inRoom = cleared = -1; fighting = false; Waves.Reset(); Mass.Reset(); Unplug(); switchedAround = int.MinValue; prepared.Clear(); behind.Clear(); miniWave = -1; bossRoom = -1; miniBoss = null;
            foreach (var l in spawned) if (l != null) UnityEngine.Object.Destroy(l);
            spawned.Clear();
            foreach (var h in handles) if (h.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(h);
            handles.Clear();
        }
        // Ends the current run when the map resets; its levels are left to the map
        static void Reset()
        {
            testPreset = null; rooms.Clear(); inRoom = cleared = -1; fighting = false; Waves.Reset(); Mass.Reset(); Unplug(); switchedAround = int.MinValue; prepared.Clear(); behind.Clear(); miniWave = -1; bossRoom = -1; miniBoss = null;
            spawned.Clear();
            foreach (var h in handles) if (h.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(h);
            handles.Clear();
        }
    }
}
