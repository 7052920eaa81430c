/*
 * Adds an optional Silos-campaign gamemode setting through Harmony patches and, while it is
 * active, stages boss fights from a Tick that is called every frame. Look scans the current
 * branch's level list four times a second. It furnishes the Silo-to-Pipeworks interlude after a
 * short delay, spawns a Bloodbug Mother mini-boss in the level before the first Silos safe area,
 * and queues the Waste Pond for its Big Hopper Ball. Only one Fight exists at a time. While its
 * boss lives, FightTick sends the player back below the exit and MassPostfix keeps the death floor
 * from rising. When the boss dies, its brood is killed, the exit opens and the floor cap is
 * lifted. A counter marks the patched progress calls, and inside them IsIronKnuckle reports true.
 * Finish suppresses leaderboard scoring. All state is static, and Reset clears it when the setting
 * turns off.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>
    /// Gamemode setting for the Silos campaign: the interlude into the Pipeworks is furnished as a boss room,
    /// the level before the first Silos safe area gets a Bloodbug Mother mini-boss and the Waste Pond gets the
    /// Big Hopper Ball. While a boss lives the exit stays shut and the death floor is held back.
    /// </summary>
    internal static class BossMode
    {
        /// <summary>
        /// Used as both the asset name and id of the setting; On, FillSettingsPrefix,
        /// InitializePostfix and IronKnucklePostfix all match on it.
        /// </summary>
        public const string SettingId = "evtalor_bosses";
        private const string Title = "Boss Battles";
        private const string Description = "Bosses, nothing carries over";
        /// <summary>
        /// Compared against M_Region names, both to pick which gamemodes get the setting and which
        /// levels may hold the mini-boss.
        /// </summary>
        private const string SilosRegion = "Region_Silos_Campaign";
        /// <summary>
        /// When LevelPresets has this id registered, its action furnishes the boss room instead of
        /// BossRoom.Furnish.
        /// </summary>
        private const string BossPreset = "arena_silos_boss";

        /// <summary>
        /// Seconds, on Time.time, between the boss room first qualifying in Look and being
        /// furnished.
        /// </summary>
        private const float SetupWait = 1.5f;
        /// <summary>
        /// Passed to ExitDoor.Shut as the plug size, and used by StartMini as the farthest the
        /// floor hit may be from the halfway point.
        /// </summary>
        private const float ExitPlugSize = 6f;

        private static readonly Color Orange = new Color(1f, 0.55f, 0.15f, 1f);

        /// <summary>The 16x16 white skull the setting icon is drawn from (top row first).</summary>
        private static readonly string[] Skull = new string[]
        {
            "..#....##....#..",
            "..##..####..##..",
            "..############..",
            "..############..",
            "................",
            "....########....",
            "...##########...",
            "..############..",
            "..##..####..##..",
            "..#....##....#..",
            "..##..####..##..",
            "..#####..#####..",
            "...##########...",
            "....#.#..#.#....",
            "....########....",
            "................",
        };

        /// <summary>
        /// Built once by Setting(), and the same instance is added to every qualifying gamemode.
        /// </summary>
        private static GamemodeSetting setting;
        /// <summary>
        /// Nesting depth of the patched progress calls: PersistIn adds one and the PersistOut
        /// finalizer takes one away, so nested calls stay balanced.
        /// </summary>
        private static int persist;
        private static Sprite icon;

        /// <summary>Highest the death floor may rise while a fight is on; NaN when it is free.</summary>
        private static float massTop = float.NaN;

        /// <summary>
        /// The single running fight, or null. Tick runs FightTick when it is set and only tries the
        /// ball room when it is null.
        /// </summary>
        private static Fight fight;

        /// <summary>
        /// Kept on unscaled time, so the Look throttle does not depend on the time scale.
        /// </summary>
        private static float nextLook;

        /// <summary>Levels already set up, and boss rooms waiting to be furnished.</summary>
        private static readonly HashSet<M_Level> handled = new HashSet<M_Level>();
        /// <summary>
        /// Maps a boss room to the Time.time at which it gets furnished; the entry is removed once
        /// SetUp runs.
        /// </summary>
        private static readonly Dictionary<M_Level, float> setupAt = new Dictionary<M_Level, float>();

        /// <summary>The Waste Pond level waiting for its Big Hopper Ball.</summary>
        private static M_Level ballRoom;
        /// <summary>
        /// -1 until the player is first seen out of the entrance pipe, then the Time.time of that
        /// moment, which starts the BallWait countdown.
        /// </summary>
        private static float ballOutAt = -1f;
        /// <summary>
        /// Throttles BallTick to one try every 0.25 s.
        /// </summary>
        private static float nextBallTry;

        /// <summary>The bosses already fought this run.</summary>
        private static readonly HashSet<GameEntity> fought = new HashSet<GameEntity>();

        /// <summary>
        /// The game manager seen last; when it differs from CL_GameManager.gMan, Tick treats it as
        /// a new run.
        /// </summary>
        private static CL_GameManager runOf;

        /// <summary>How long to keep trying to place the Big Hopper Ball before giving up.</summary>
        private const float BallWait = 20f;
        /// <summary>
        /// When above zero, the Time.time at which the death-floor cap is lifted after a ball
        /// fight.
        /// </summary>
        private static float massFreeAt;

        /// <summary>
        /// Must be given the mod's Harmony instance before any of the hooks below take effect; Tick
        /// is driven separately.
        /// </summary>
        public static void Register(Harmony h)
        {
            // A prefix, so the setting is already in the mode's list when FillSettings runs.
            h.Patch(AccessTools.Method(typeof(UI_GamemodeScreen_Panel), nameof(UI_GamemodeScreen_Panel.FillSettings)),
                prefix: new HarmonyMethod(typeof(BossMode), nameof(FillSettingsPrefix)));

            h.Patch(AccessTools.Method(typeof(UI_GamemodeSetting), nameof(UI_GamemodeSetting.Initialize)),
                postfix: new HarmonyMethod(typeof(BossMode), nameof(InitializePostfix)));

            // The prefix saves the leaderboard flag in __state and the postfix puts it back.
            h.Patch(AccessTools.Method(typeof(M_Gamemode), nameof(M_Gamemode.Finish)),
                prefix: new HarmonyMethod(typeof(BossMode), nameof(FinishPrefix)),
                postfix: new HarmonyMethod(typeof(BossMode), nameof(FinishPostfix)));

            // Runs after every death floor Update, so it can undo any rise made during that frame.
            h.Patch(AccessTools.Method(typeof(DEN_DeathFloor), nameof(DEN_DeathFloor.Update)),
                postfix: new HarmonyMethod(typeof(BossMode), nameof(MassPostfix)));

            // Makes sure the Pipeworks campaign contains the Waste Pond.
            h.Patch(AccessTools.Method(typeof(M_Region), nameof(M_Region.GetLevels)),
                postfix: new HarmonyMethod(typeof(BossMode), nameof(GuaranteeWaste)));

            // Inside the progress calls below a boss run counts as Iron Knuckle, so nothing carries over.
            h.Patch(AccessTools.Method(typeof(M_Gamemode), nameof(M_Gamemode.IsIronKnuckle)),
                postfix: new HarmonyMethod(typeof(BossMode), nameof(IronKnucklePostfix)));

            // Tracks when a progress-saving or -loading call is running.
            foreach (MethodInfo persisted in new[]
            {
                AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.AddRoaches)),
                AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.GrabSavedRoaches)),
                AccessTools.Method(typeof(StatManager), nameof(StatManager.SaveStats)),
                AccessTools.Method(typeof(FacilityUpgrade), nameof(FacilityUpgrade.IsOwned)),
                AccessTools.Method(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.ReloadTrinkets)),
                AccessTools.Method(typeof(UI_TrinketPicker), nameof(UI_TrinketPicker.PopulateTrinkets)),
            })
                h.Patch(persisted,
                    prefix: new HarmonyMethod(typeof(BossMode), nameof(PersistIn)),
                    finalizer: new HarmonyMethod(typeof(BossMode), nameof(PersistOut)));
        }

        /// <summary>
        /// False without a game manager or save data, or while RoachBank is active; otherwise true
        /// when the base gamemode has this setting active.
        /// </summary>
        internal static bool On
        {
            get
            {
                if (CL_GameManager.gMan == null || RoachBank.Active || StatManager.saveData == null)
                    return false;

                M_Gamemode mode = CL_GameManager.GetBaseGamemode();
                return mode != null && mode.HasActiveSetting(SettingId);
            }
        }

        private static void PersistIn()
        {
            persist++;
        }

        /// <summary>
        /// As a Harmony finalizer this runs whether or not the original threw, and returning
        /// __exception rethrows it unchanged.
        /// </summary>
        private static Exception PersistOut(Exception __exception)
        {
            persist--;
            return __exception;
        }

        /// <summary>
        /// Can only turn false into true, and only while a tracked progress call is running. The
        /// check uses __instance's own settings rather than the base gamemode.
        /// </summary>
        private static void IronKnucklePostfix(M_Gamemode __instance, ref bool __result)
        {
            if (!__result && persist > 0 && !RoachBank.Active && StatManager.saveData != null &&
                __instance.HasActiveSetting(SettingId))
                __result = true;
        }

        // ---------- population ----------

        private static GamemodeSetting Setting()
        {
            // Built lazily and cached.
            if (setting != null)
                return setting;

            ProgressionUnlock unlock = ScriptableObject.CreateInstance<ProgressionUnlock>();
            unlock.unlockRequirements = new List<ProgressionUnlock.UnlockRequirement>();
            unlock.unlockHint = "";

            setting = ScriptableObject.CreateInstance<GamemodeSetting>();
            setting.name = SettingId;
            setting.id = SettingId;
            setting.title = Title;
            setting.description = Description;
            setting.color = Orange;
            setting.unlock = unlock;
            setting.exclusiveSettings = new List<string>();
            setting.nameAppend = "bossbattles";
            setting.leaderboardAppendID = "lakisbosses";
            setting.allowDownstream = false;
            return setting;
        }

        /// <summary>Adds the boss setting to any mode with settings that plays the Silos campaign.</summary>
        private static void FillSettingsPrefix(UI_GamemodeScreen_Panel __instance)
        {
            M_Gamemode mode = __instance.GetGamemode();
            if (mode == null || !mode.useGamemodeSettings || mode.gamemodeSettings == null || mode.regions == null)
                return;

            // Only modes whose regions include the Silos campaign get the setting.
            if (!mode.regions.Any(r => r != null && r.name == SilosRegion))
                return;

            // Prevents a second copy when the panel is filled again for the same mode.
            if (mode.gamemodeSettings.Any(s => s != null && s.id == SettingId))
                return;

            mode.gamemodeSettings.Add(Setting());
        }

        private static void InitializePostfix(UI_GamemodeSetting __instance, GamemodeSetting setting)
        {
            if (setting == null || setting.id != SettingId || __instance.titleText == null)
                return;

            // Initialize can run more than once on the same row; an existing BossIcon child means
            // the icon is already there.
            if (__instance.titleText.transform.Find("BossIcon") != null)
                return;

            GameObject go = new GameObject("BossIcon", typeof(RectTransform), typeof(Image));
            RectTransform rt = (RectTransform)go.transform;
            rt.SetParent(__instance.titleText.transform, false);

            // With pivot and anchors on the title's left middle, anchoredPosition.x is measured
            // from the title's left edge, so the icon sits just after the text.
            rt.pivot = new Vector2(0f, 0.5f);
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 0.5f);
            // For example, a font size of 24 gives a 28.8 px icon with an 11.52 px gap, and a font
            // size of 10 gives 12, which is clamped up to 16.
            float size = Mathf.Clamp(__instance.titleText.fontSize * 1.2f, 16f, 40f);
            rt.sizeDelta = new Vector2(size, size);
            rt.anchoredPosition = new Vector2(__instance.titleText.preferredWidth + size * 0.4f, 0f);

            Image image = go.GetComponent<Image>();
            image.sprite = Icon();
            // Keeps the icon from catching pointer clicks meant for the setting row.
            image.raycastTarget = false;
            go.AddComponent<IconTint>().Set(image, __instance.titleText);
        }

        /// <summary>The skull icon, drawn white so it can be tinted.</summary>
        private static Sprite Icon()
        {
            if (icon != null)
                return icon;

            const int size = 16;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
            };
            // Texture y runs bottom up, so Skull's first row is written to y = 15. Rows shorter
            // than 16 characters leave their missing pixels clear.
            for (int row = 0; row < size; row++)
                for (int col = 0; col < size; col++)
                    tex.SetPixel(col, size - 1 - row, col < Skull[row].Length && Skull[row][col] == '#' ? Color.white : Color.clear);

            tex.Apply();
            // 16 pixels per unit makes the sprite one unit across, pivoted at its centre.
            icon = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return icon;
        }

        /// <summary>A boss run never scores on the leaderboard.</summary>
        private static void FinishPrefix(M_Gamemode __instance, out bool __state)
        {
            __state = __instance.allowLeaderboardScoring;
            if (On)
                __instance.allowLeaderboardScoring = false;
        }

        /// <summary>
        /// Restores the saved flag whether or not the setting was on, so the gamemode asset is not
        /// left changed.
        /// </summary>
        private static void FinishPostfix(M_Gamemode __instance, bool __state)
            => __instance.allowLeaderboardScoring = __state;

        // ---------- bosses ----------

        public static void Tick()
        {
            // When the setting is off, any leftover fight or pending room state is cleared before
            // returning.
            if (!On)
            {
                if (fight != null || handled.Count > 0 || setupAt.Count > 0)
                    Reset();
                return;
            }

            // A new game manager instance counts as a new run for the weapon lockers and Save.
            if (CL_GameManager.gMan != runOf)
            {
                runOf = CL_GameManager.gMan;
                WeaponLockers.NewRun();
                Save.NewRun();
            }

            if (fight != null)
                FightTick();

            // In the Waste Pond the Big Hopper Ball is the fight.
            if (ballRoom != null && fight == null)
                BallTick();

            // After a ball fight the cap stays for 30 s, then the death floor is free to rise.
            if (massFreeAt > 0f && Time.time >= massFreeAt)
            {
                massFreeAt = 0f;
                massTop = float.NaN;
                ArenaPlugin.Log.LogInfo("Boss Battles: the mass goes on");
            }

            // Look runs at most four times a second, while the fight and ball checks above run
            // every frame.
            if (Time.unscaledTime < nextLook)
                return;
            nextLook = Time.unscaledTime + 0.25f;

            // Exceptions from Look are logged by message only, and Tick carries on next frame.
            try
            {
                Look();
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning(Title + ": " + e.Message);
            }
        }

        /// <summary>
        /// Opens the door of a running fight first, so the exit is not left shut. Neither fought
        /// nor runOf is cleared.
        /// </summary>
        private static void Reset()
        {
            if (fight != null)
                fight.door?.Open();
            fight = null;
            massTop = float.NaN;
            ballRoom = null;
            ballOutAt = -1f;
            massFreeAt = 0f;
            handled.Clear();
            setupAt.Clear();
        }

        private static void Look()
        {
            WorldLoader.BranchInfo branch = WorldLoader.instance?.currentBranch;
            if (branch?.levelTracker == null || branch.currentLevel == null)
                return;

            List<WorldLoader.LevelInfo> levels = branch.levelTracker;
            // IndexOf gives -1 when the current level is not in the tracker. Then only index 0 can
            // pass the boss-room test.
            int where = levels.IndexOf(branch.currentLevel);
            M_Level standing = branch.currentLevel.GetLevel();

            for (int i = 0; i < levels.Count; i++)
            {
                M_Level level = levels[i]?.GetLevel();
                if (level == null || handled.Contains(level))
                    continue;

                // A boss room qualifies once it is at most one level ahead of the player. For
                // example, with where = 3, a boss room at index 4 starts its timer, while one at
                // index 5 waits. This branch is checked first, so a boss room is never treated as
                // a mini or ball room.
                if (IsBossRoom(level) && i <= where + 1)
                {
                    // The boss room is furnished a short while after it is first seen.
                    if (!setupAt.ContainsKey(level))
                        setupAt[level] = Time.time + SetupWait;
                    else if (Time.time >= setupAt[level])
                    {
                        setupAt.Remove(level);
                        handled.Add(level);
                        SetUp(level);
                    }
                }
                else if (fight == null && level == standing && IsMiniRoom(levels, i))
                {
                    handled.Add(level);
                    StartMini(level);
                }
                else if (fight == null && ballRoom == null && level == standing &&
                    level.name.StartsWith("M2_Pipeworks_Waste_01"))
                {
                    // The Waste Pond: the Big Hopper Ball is spawned once the player is out of the pipe.
                    handled.Add(level);
                    ballRoom = level;
                    ballOutAt = -1f;
                }
            }

            // In the furnished boss room: the Mother Barnacle is the boss.
            if (fight == null && standing != null && IsBossRoom(standing) && handled.Contains(standing))
            {
                // Takes the first MotherBarnacle under the level.
                MotherBarnacle mother = standing.GetComponentInChildren<MotherBarnacle>();
                GameEntity entity = mother != null ? mother.GetComponent<GameEntity>() : null;
                if (entity != null && !entity.dead && !fought.Contains(entity))
                {
                    fought.Add(entity);
                    Begin(standing, entity, mini: false);
                }
            }
        }

        /// <summary>The interlude leading from the Silos into the Pipeworks.</summary>
        private static bool IsBossRoom(M_Level level)
            => level.name.StartsWith("Campaign_Interlude_Silo_To_Pipeworks_01");

        /// <summary>A Silos level that is not a safe area and comes right before the first Silos safe area.</summary>
        private static bool IsMiniRoom(List<WorldLoader.LevelInfo> levels, int i)
        {
            M_Level level = levels[i].GetLevel();
            if (Safe(level) || level.region == null || level.region.name != SilosRegion)
                return false;
            if (i + 1 >= levels.Count)
                return false;
            M_Level next = levels[i + 1]?.GetLevel();
            if (next == null || !Safe(next) || next.region == null || next.region.name != SilosRegion)
                return false;
            for (int j = 0; j < i; j++)
            {
                M_Level earlier = levels[j]?.GetLevel();
                if (earlier != null && Safe(earlier) && earlier.region != null && earlier.region.name == SilosRegion)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// A level counts as safe by its flag or by having "SafeArea" in its name.
        /// </summary>
        private static bool Safe(M_Level l) => l.safeArea || l.name.Contains("SafeArea");

        private static void SetUp(M_Level l)
        {
            // A registered arena_silos_boss preset furnishes the room; BossRoom does otherwise.
            if (LevelPresets.Has(BossPreset))
                LevelPresets.Get(BossPreset).Item2.Invoke(l);
            else
                BossRoom.Furnish(l);

            ArenaPlugin.Log.LogInfo(Title + ": boss room " + l.name + " set up" +
                (LevelPresets.Has(BossPreset) ? " as " + BossPreset : " by BossRoom"));
        }

        /// <summary>Spawns a Bloodbug Mother halfway through the level as the mini-boss.</summary>
        private static void StartMini(M_Level l)
        {
            Transform entrance = l.GetLevelEntrance();
            Transform exit = l.GetLevelExit();
            if (entrance == null || exit == null)
                return;

            // Halfway between entrance and exit, on the floor below if there is one close enough.
            Vector3 half = Vector3.Lerp(entrance.position, exit.position, 0.5f);
            Vector3 at = half;
            Vector3 up = Vector3.up;
            // Casts 40 units down against every layer, ignoring triggers, to stand the Mother on
            // the floor with the floor's normal.
            if (Physics.Raycast(half, Vector3.down, out RaycastHit hit, 40f, ~0,
                QueryTriggerInteraction.Ignore))
            {
                at = hit.point;
                up = hit.normal;
            }
            // For example, with the halfway point at y = 10 and a hit at y = 2, the distance of 8
            // exceeds 6, so the Mother spawns at y = 8 facing up. A hit at y = 6 is within range
            // and is used.
            if (Vector3.Distance(at, half) > ExitPlugSize)
            {
                at = half - Vector3.up * (ExitPlugSize / 3f);
                up = Vector3.up;
            }

            // Parented to the level's transform.
            GameObject mother = BloodbugMother.Spawn(at, up, l.transform);
            GameEntity entity = mother != null ? mother.GetComponent<GameEntity>() : null;
            // With no entity there is no fight. The level is already handled, so no retry follows.
            if (entity == null)
            {
                ArenaPlugin.Log.LogWarning(Title + ": no mini-boss (no Bloodbug in the game)");
                return;
            }
            Begin(l, entity, mini: true);
        }

        // ---------- waste pond (the game's Big Hopper Ball fight) ----------

        /// <summary>
        /// Adds M2_Pipeworks_Waste_01 to the Pipeworks campaign when it is missing: right after the last
        /// Drainage level, else at the second slot.
        /// </summary>
        private static void GuaranteeWaste(M_Region __instance, List<M_Level.LevelAssetHolder> __result)
        {
            // Acts only for the Pipeworks campaign while the setting is on, and never adds a
            // second Waste Pond.
            if (__result == null || __instance.name != "Region_Pipeworks_Campaign" || !On ||
                __result.Any(x => x?.id == "M2_Pipeworks_Waste_01"))
                return;

            M_Level.LevelAssetHolder waste = PipeWaves.WasteHolder(__instance);
            if (waste == null)
            {
                ArenaPlugin.Log.LogWarning(Title + ": no M2_Pipeworks_Waste_01 to add");
                return;
            }

            // FindLastIndex gives -1 with no Drainage level, so at becomes 0 and the level goes to
            // slot 1, or slot 0 in an empty list. With Drainage levels at 2 and 3, it goes in at
            // 4.
            int at = __result.FindLastIndex(x => x != null && x.id != null && x.id.Contains("Drainage")) + 1;
            __result.Insert(at > 0 ? at : Math.Min(1, __result.Count), waste);
            ArenaPlugin.Log.LogInfo(string.Format("{0}: {1} added at {2} of the Pipeworks' {3} levels",
                Title, "M2_Pipeworks_Waste_01", at, __result.Count));
        }

        /// <summary>
        /// Once the player is out of the entrance pipe, tries to drop the Big Hopper Ball into the level;
        /// gives up when it finds no place within BallWait seconds.
        /// </summary>
        private static void BallTick()
        {
            // Does nothing unless the player is standing in the ball room.
            if (WorldLoader.instance?.currentBranch?.currentLevel?.GetLevel() != ballRoom)
                return;
            if (Time.time < nextBallTry)
                return;
            nextBallTry = Time.time + 0.25f;

            // The BallWait countdown starts only once the player has left the entrance pipe.
            if (ballOutAt < 0f)
            {
                Transform entrance = ballRoom.GetLevelEntrance();
                if (entrance == null || !RunLevels.OutOfPipe(entrance.position))
                    return;
                ballOutAt = Time.time;
            }

            // SpawnDrop yields null when it finds no place, and the try repeats every 0.25 s. For
            // example, if the player came out at t = 100, the first failure at or after t = 120
            // gives up.
            GameObject ball = SplitBall.SpawnDrop(ballRoom.transform, false);
            if (ball == null)
            {
                if (Time.time - ballOutAt < BallWait)
                    return;
                ArenaPlugin.Log.LogWarning(Title + ": no place for the Big Hopper Ball in " + ballRoom.name);
                ballRoom = null;
                return;
            }

            Shield.Reset();
            M_Level level = ballRoom;
            // ballRoom is cleared before the fight starts, so BallTick stops.
            ballRoom = null;

            Begin(level, SplitBall.Boss(ball), mini: true);
            // Set after Begin, which creates the Fight. It makes FightTick delay the cap's release
            // instead of lifting it at once.
            fight.ball = true;
        }

        private static void Begin(M_Level l, GameEntity boss, bool mini)
        {
            Transform exitPoint = l.GetLevelExit();

            Fight f = new Fight
            {
                level = l,
                boss = boss,
                mini = mini,
                exit = exitPoint,
            };

            ENT_Player player = ENT_Player.playerObject;
            // The player's position when the fight starts is the first safe point, or the entrance
            // when there is no player.
            f.heldAt = player != null ? player.transform.position : l.GetLevelEntrance().position;

            // The door covers this level and the next one's object; the second entry is null when
            // there is no next level.
            if (exitPoint != null)
                f.door = ExitDoor.Shut(exitPoint,
                    new GameObject[] { l.gameObject, NextLevel(l)?.gameObject }, "boss_exit", ExitPlugSize);

            fight = f;
            // Caps the death floor at its height when the fight starts. With no death floor the
            // cap stays NaN and the floor is not held back.
            massTop = DEN_DeathFloor.instance != null ? DEN_DeathFloor.instance.transform.position.y : float.NaN;

            // A null colour leaves the main boss banner in BigText's own colour.
            BigText.Show(mini ? "MINI-BOSS" : "BOSS BATTLE", mini ? 70 : 90, mini ? "ff8c26" : null);
            ArenaPlugin.Log.LogInfo(Title + ": " + boss.name + " fight in " + l.name +
                "; the mass waits at " + massTop.ToString("0.#"));
        }

        /// <summary>
        /// Null when there is no tracker, the level is not in it, or it is the last one.
        /// </summary>
        private static M_Level NextLevel(M_Level l)
        {
            List<WorldLoader.LevelInfo> levels = WorldLoader.instance?.currentBranch?.levelTracker;
            if (levels == null)
                return null;
            int i = levels.FindIndex(x => x?.GetLevel() == l);
            return i >= 0 && i + 1 < levels.Count ? levels[i + 1].GetLevel() : null;
        }

        private static void FightTick()
        {
            Fight f = fight;
            // A destroyed level compares equal to null in Unity, so the fight ends through Reset,
            // which opens the door.
            if (f.level == null)
            {
                Reset();
                return;
            }

            // A destroyed boss (null) counts as defeated, the same as a dead one.
            if (f.boss != null && !f.boss.dead)
            {
                // While the boss lives the player is kept below the exit.
                ENT_Player player = ENT_Player.playerObject;
                if (player == null || player.dead || f.exit == null)
                    return;

                // A spot at least 0.5 below the exit becomes the new safe point; anything higher
                // sends the player back to the last safe point. For example, with the exit at y =
                // 20, y = 19.4 is saved and y = 19.6 is sent back. Noclip positions are always
                // saved.
                if (player.noclip || player.transform.position.y < f.exit.position.y - 0.5f)
                    f.heldAt = player.transform.position;
                else
                {
                    player.Teleport(f.heldAt, player.transform.rotation, false);
                    WKMapLoader.MapApi.Say("Beat the boss first!");
                }
                return;
            }

            // The fight is over: the mini-boss's Bloodbugs, or the boss room's barnacles, die with it.
            int gone = 0;
            // This scene-wide scan runs only once, on the tick the fight ends.
            foreach (GameEntity e in UnityEngine.Object.FindObjectsOfType<GameEntity>())
            {
                if (e == null || e.dead || e == f.boss)
                    continue;
                // Mini fights, including the ball fight, kill every BloodbugChild in the scene.
                // The main fight kills only barnacles under the boss level.
                if (f.mini
                    ? e.GetComponent<BloodbugChild>() != null
                    : e is DEN_Barnacle && e.transform.IsChildOf(f.level.transform))
                {
                    e.Kill("");
                    gone++;
                }
            }

            f.door?.Open();
            fight = null;
            // A ball fight keeps the cap for 30 s more through massFreeAt; other fights free the
            // floor at once.
            if (f.ball)
                massFreeAt = Time.time + 30f;
            else
                massTop = float.NaN;

            if (f.mini)
                BigText.Show("MINI-BOSS DEFEATED", 70, "33dd55");

            ArenaPlugin.Log.LogInfo(Title + ": " + (f.mini ? "mini-boss" : "boss") + " down, " + gone +
                " of her brood killed with her; exit open, the mass goes on");
        }

        // ---------- the mass holds ----------

        /// <summary>Keeps the death floor from rising above massTop while a fight is on.</summary>
        private static void MassPostfix(DEN_DeathFloor __instance)
        {
            // NaN means no cap, and only the DEN_DeathFloor.instance singleton is held.
            if (float.IsNaN(massTop) || __instance != DEN_DeathFloor.instance)
                return;

            Vector3 p = __instance.transform.position;
            // Only ever lowers the floor; a floor already below the cap is left alone.
            if (p.y > massTop)
            {
                p.y = massTop;
                __instance.transform.position = p;
            }
        }

        /// <summary>
        /// One running boss fight: heldAt is the last position where the player was allowed to be,
        /// and exit is the height they are kept below.
        /// </summary>
        private class Fight
        {
            public M_Level level;
            public GameEntity boss;
            public bool mini;
            public bool ball;
            public ExitDoor door;
            public Transform exit;
            public Vector3 heldAt;
        }

        /// <summary>Tints the icon with the title's color.</summary>
        private class IconTint : MonoBehaviour
        {
            private Image img;
            private TMP_Text title;

            public void Set(Image i, TMP_Text t)
            {
                img = i;
                title = t;
            }

            /// <summary>
            /// Runs in LateUpdate, after every Update in the frame, so the icon picks up any colour
            /// change the title received in that frame.
            /// </summary>
            private void LateUpdate()
            {
                if (img != null && title != null)
                    img.color = title.color;
            }
        }
    }
}
