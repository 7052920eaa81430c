/*
 * Keeps the run setup that persists through Save: the difficulty, the unlockable weapons and
 * support items, the weapon in hand, the support pick and the chosen trinkets. Each change writes
 * to Save, calls Save.Changed(true) and raises Version. Restore reads the saved difficulty name
 * back into an index and grants any kill or boss unlocks already earned. ApplyDifficulty copies
 * the current choice into the game's own gamemode settings. Hand fills in a default weapon on
 * first read. The trinket list is built on first read of All, and that first build also restores
 * the saved trinket picks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    internal static class Campaign
    {
        /// <summary>
        /// Difficulties, Descriptions and StartRoachCounts are parallel arrays indexed by
        /// Difficulty; index 1 is handled as Iron Knuckle and index 2 as hard mode in
        /// ApplyDifficulty and NoTrinkets.
        /// </summary>
        public static readonly string[] Difficulties = { "Normal", "Iron Knuckle", "Hard" };
        private static readonly string[] Descriptions =
        {
            "Default run. Start with 7 roaches.",
            "No perks, trinkets or roach money.",
            "Stronger enemies, faster mass. Start with 3 roaches.",
        };
        private static readonly int[] StartRoachCounts = { 7, 0, 3 };
        /// <summary>
        /// An index into the three arrays above; Step keeps it within 0..2, and Restore only sets
        /// it from a saved name that matches.
        /// </summary>
        public static int Difficulty;
        public const int HandSize = 1;
        /// <summary>
        /// Raised by one on each change to difficulty, unlocks, hand, support or trinkets, so code
        /// holding an earlier value can tell that the state has moved on.
        /// </summary>
        public static int Version { get; private set; }
        public static string DifficultyName { get { return Difficulties[Difficulty]; } }
        public static string Description { get { return Descriptions[Difficulty]; } }
        public static int StartRoaches { get { return StartRoachCounts[Difficulty]; } }

        private static readonly (string id, int count, string name)[] StartItems =
        {
            ("Item_Beans", 3, "Can of Beans"),
            ("Item_Bandage", 1, "Bandage"),
        };
        /// <summary>
        /// Lists the hand weapons first (brass knuckles count as 2), then the support pick, then
        /// the fixed start items; with the Hammer in hand and the Coin purse as support this gives
        /// "1x Hammer", "1x Coin purse", "3x Can of Beans", "1x Bandage".
        /// </summary>
        public static string[] Items { get { return Hand.Select(u => string.Format("{0}x {1}", u.id == "arena_knuckles" ? 2 : 1, u.name))
            .Concat(Support.Select(u => "1x " + u.name))
            .Concat(StartItems.Select(k => string.Format("{0}x {1}", k.count, k.name))).ToArray(); } }
        /// <summary>
        /// Gives only the fixed start items as id and count; the hand weapon and the support pick
        /// are not included.
        /// </summary>
        public static IEnumerable<(string id, int count)> StartKit
        {
            get { return StartItems.Select(k => (k.id, k.count)); }
        }

        /// <summary>
        /// One unlockable entry; which of boss, kills or found is set decides how it gets unlocked,
        /// and an entry with none of them is available from the start.
        /// </summary>
        internal class Unlock
        {
            public string id, name;
            public string boss;
            public int kills;
            public string how;
            public bool found;
            public bool vanillaItem;
            public bool FromStart { get { return boss == null && kills <= 0 && !found; } }
            /// <summary>
            /// Entries available from the start count as unlocked without ever being stored in
            /// Save.Unlocked.
            /// </summary>
            public bool unlocked { get { return FromStart || Save.Unlocked.Contains(id); } }
            /// <summary>
            /// With kills = 300 and Save.Kills = 120 this gives " (120/300)"; the count is capped
            /// at the target, and the text is empty when there is no kill target.
            /// </summary>
            public string Progress => kills > 0 ? $" ({Mathf.Min(Save.Kills, kills)}/{kills})" : "";
            /// <summary>
            /// Found-type entries never meet this, so CheckUnlocks never grants them; only Touched
            /// unlocks them.
            /// </summary>
            public bool Met { get { return FromStart || (boss != null && Save.Bosses.Contains(boss))
                || (kills > 0 && Save.Kills >= kills); } }
            /// <summary>
            /// Entries with weapon = false are support items, picked through ToggleSupport rather
            /// than the hand.
            /// </summary>
            public bool weapon = true;
        }

        /// <summary>
        /// Order matters: Unlocks[0] is the fallback hand weapon, and Touched and Support both take
        /// the first match.
        /// </summary>
        public static readonly System.Collections.Generic.List<Unlock> Unlocks = new System.Collections.Generic.List<Unlock>
        {
            new Unlock { id = "arena_hammer", name = "Hammer", how = "Yours from the start" },
            new Unlock { id = "arena_knuckles", name = "Brass knuckles", found = true, how = "Found by taking them from the Silos lockers" },
            new Unlock { id = "Item_Cleaver", name = "Cleaver", vanillaItem = true, kills = 300, how = "Unlocked by killing 300 enemies" },
            new Unlock { id = "arena_coin_purse", name = "Coin purse", weapon = false, how = "Yours from the start" },
            new Unlock { id = "shield", name = "Hopper shield", weapon = false, found = true, how = "Found by picking it up" },
        };

        /// <summary>
        /// Adding Length before the modulo keeps a negative step in range: Difficulty 0 with d = -1
        /// gives (0 - 1 + 3) % 3 = 2, Hard; this holds for steps down to -Length.
        /// </summary>
        public static void Step(int d)
        {
            Difficulty = (Difficulty + d + Difficulties.Length) % Difficulties.Length;
            Save.Difficulty = DifficultyName;
            Save.Changed(true);
            Version++;
        }

        /// <summary>
        /// With off set, both game flags are written as false (Normal) while Difficulty stays
        /// unchanged; the allow flags are only ever switched on here, never off.
        /// </summary>
        public static void ApplyDifficulty(bool off = false)
        {
            var gameMode = CL_GameManager.gMan != null ? CL_GameManager.GetBaseGamemode() : null;
            if (gameMode == null || StatManager.saveData == null)
            {
                ArenaPlugin.Log.LogWarning("Campaign: no gamemode to set the difficulty on.");
                return;
            }
            var iron = !off && Difficulty == 1;
            var hard = !off && Difficulty == 2;
            if (iron) gameMode.allowIronKnuckle = true;
            if (hard) gameMode.allowHardmode = true;
            StatManager.saveData.SetSetting(gameMode.gamemodeName, "ironknuckle", iron);
            StatManager.saveData.SetSetting(gameMode.gamemodeName, "hardmode", hard);
            // The log reads the state back through the game's own IsIronKnuckle and IsHardmode
            // rather than echoing the local flags.
            ArenaPlugin.Log.LogInfo(string.Format("Campaign: difficulty {0} on '{1}' (iron knuckle {2}, hard mode {3})",
                off ? "reset to Normal" : DifficultyName, gameMode.gamemodeName,
                    CL_GameManager.IsIronKnuckle(), CL_GameManager.IsHardmode()));
        }

        public static void Touched(Item i)
        {
            // Knuckles are matched through Knuckles.Is, and every other entry by prefab name;
            // entries available from the start are never matched.
            var to = i == null ? null : Unlocks.FirstOrDefault(
                x => !x.FromStart && (x.id == "arena_knuckles" ? Knuckles.Is(i) : i.prefabName == x.id));
            // Vanilla items only count while RunLevels.Active or BossMode.On is set.
            if (to == null || (to.vanillaItem && !RunLevels.Active && !BossMode.On)) return;
            if (to.found && !to.unlocked)
            {
                Save.Unlocked.Add(to.id);
                Version++;
                Save.Changed(true);
            }
            // Add returns false when the id is already in Seen, so the log line and the banner
            // appear only on the first touch.
            if (!Save.Seen.Add(to.id)) return;
            Save.Changed(true);
            ArenaPlugin.Log.LogInfo("Campaign: first touch of " + to.name);
            ItemBanner.Show("NEW", "Item Found");
        }

        /// <summary>
        /// Difficulty and trinket picks are left alone; clearing the cached hand makes the next
        /// Hand read fall back to Unlocks[0].
        /// </summary>
        public static void ResetProgress()
        {
            Save.Kills = 0;
            Save.Bosses.Clear();
            Save.Unlocked.Clear();
            Save.Seen.Clear();
            Save.Support.Clear();
            Save.Hand = "";
            hand.Clear();
            Version++;
            Save.Changed(true);
            ArenaPlugin.Log.LogInfo("Campaign: all progress reset");
        }

        /// <summary>
        /// Kills and bosses stay, so a later CheckUnlocks can grant a kill- or boss-based entry
        /// again.
        /// </summary>
        public static void Forget(string id)
        {
            Save.Unlocked.Remove(id);
            Save.Support.Remove(id);
            Save.Seen.Remove(id);
            Save.Changed(true);
            Version++;
        }

        public static void CheckUnlocks()
        {
            // Entries already unlocked, including those available from the start, are skipped, so
            // each entry is granted and announced once.
            foreach (var u in Unlocks)
            {
                if (u.unlocked || !u.Met) continue;
                Save.Unlocked.Add(u.id);
                Save.Changed(true);
                Version++;
                ArenaPlugin.Log.LogInfo("Campaign: unlocked " + u.name + " (" + u.how + ")");
                // A failing title display is swallowed, so the unlock stays recorded and logged.
                try { MapApi.ShowTitle("Unlocked: " + u.name); } catch { }
            }
        }

        /// <summary>
        /// Cached hand; it holds one entry at most because ToggleHand clears it before adding.
        /// </summary>
        private static readonly List<Unlock> hand = new List<Unlock>();
        public static IReadOnlyList<Unlock> Hand
        {
            get
            {
                if (hand.Count == 0) // pick the last one (or the first) unlocked weapon
                {
                    // The saved Save.Hand id is only used if it names an unlocked weapon;
                    // otherwise the hand falls back to Unlocks[0], the Hammer.
                    var start = Unlocks.FirstOrDefault(u => u.weapon && u.id == Save.Hand && u.unlocked);
                    hand.Add(start ?? Unlocks[0]);
                }
                return hand;
            }
        }
        public static bool InHand(Unlock u) { return Hand.Contains(u); }
        public static void Restore()
        {
            // An unknown saved name gives -1 and leaves the current Difficulty as it is.
            var i = Array.IndexOf(Difficulties, Save.Difficulty);
            if (i >= 0) Difficulty = i;
            CheckUnlocks();  // boss- and kill-based unlocks carry over
        }

        public static string ToggleHand(Unlock u)
        {
            // Reading Hand first fills in the default, so the Contains check below compares
            // against it.
            var _ = Hand; // make sure the default is there
            string msg = null;
            // Picking the weapon already in hand changes nothing and does not empty the hand;
            // Version still rises in every case.
            if (!u.unlocked) msg = "Locked";
            else if (!hand.Contains(u))
            {
                hand.Clear();
                hand.Add(u);
                Save.Hand = u.id;
                Save.Changed(true);
            }
            Version++;
            return msg;
        }

        public static IEnumerable<Unlock> Support
        {
            // Take(1) limits support to one item, and only unlocked non-weapons listed in
            // Save.Support qualify.
            get { return Unlocks.Where(u => !u.weapon && u.unlocked && Save.Support.Contains(u.id)).Take(1); }
        }
        public static bool HasSupport(string id) { return Support.Any(u => u.id == id); }
        public static string ToggleSupport(Unlock u)
        {
            string msg = null;
            if (!u.unlocked) msg = "Locked";
            else
            {
                // The support list is cleared first, so picking a different item replaces the old
                // one and picking the active one again turns it off.
                var on = HasSupport(u.id);
                Save.Support.Clear();
                if (!on) Save.Support.Add(u.id);
                Save.Changed(true);
            }
            Version++;
            return msg;
        }

        /// <summary>
        /// A cached list of trinket assets built by All, next to the player's current picks.
        /// </summary>
        private static List<Trinket> all;
        private static readonly List<Trinket> picked = new List<Trinket>();

        public static List<Trinket> All
        {
            get
            {
                // Unity objects that have been destroyed compare equal to null, so any dead entry
                // forces a rebuild.
                if (all != null && all.All(t => t != null)) return all;
                // Drops coming-soon, untitled and left-out trinkets, keeps one per asset name and
                // sorts them by title.
                all = Resources.FindObjectsOfTypeAll<Trinket>()
                    .Where(t => t != null && !t.comingSoon && !string.IsNullOrWhiteSpace(t.title)
                        && !LeftOut.Contains(t.title))
                    .GroupBy(t => t.name)
                    .Select(g => g.First())   // one per asset
                    .OrderBy(t => t.title)
                    .ToList();
                RestorePicked();
                return all;
            }
        }

        private static bool restored;
        /// <summary>
        /// Bindings are restored first so that Slots counts them; trinkets are then added in save
        /// order while slots last, so two bindings and four saved trinkets give 3 slots and keep
        /// the first three.
        /// </summary>
        private static void RestorePicked()
        {
            // The flag is only set once the list is non-empty, so an empty list is retried on a
            // later rebuild.
            if (restored || all.Count == 0) return;
            restored = true;
            var wanted = Save.Trinkets.Select(n => all.FirstOrDefault(t => t.name == n))
                .Where(t => t != null).ToList();
            picked.AddRange(wanted.Where(t => t.isBinding));
            foreach (var t in wanted.Where(t => !t.isBinding))
                if (SlotsUsed < Slots) picked.Add(t);
            if (picked.Count > 0)
            {
                Version++;
                ArenaPlugin.Log.LogInfo("Campaign: trinkets back: " + string.Join(", ", picked.Select(t => t.title).ToArray()));
            }
        }

        public const string NoTrinketsText = "Trinkets are not available in Iron Knuckle";
        private static readonly string[] LeftOut = { "Contortion Totem" };

        public static IEnumerable<Trinket> Trinkets { get { return All.Where(t => !t.isBinding); } }
        public static IEnumerable<Trinket> Bindings { get { return All.Where(t => t.isBinding); } }
        /// <summary>
        /// Reading All first makes sure the saved picks are restored before picked is returned.
        /// </summary>
        public static IReadOnlyList<Trinket> Picked { get { var _ = All; return picked; } }
        public static bool IsPicked(Trinket t) { return picked.Contains(t); }
        public static bool NoTrinkets { get { return Difficulty == 1; } }

        public static IEnumerable<Trinket> InUse
        {
            // In Iron Knuckle the picked trinkets stay in picked but are left out here, so they
            // apply again after the difficulty changes.
            get { var _ = All; return picked.Where(t => t.isBinding || !NoTrinkets); }
        }

        // one free slot for a trinket, one more for every binding
        public static int SlotsUsed { get { return picked.Count(t => !t.isBinding); } }
        /// <summary>
        /// With two bindings picked there are 1 + 2 = 3 trinket slots.
        /// </summary>
        public static int Slots { get { return 1 + picked.Count(t => t.isBinding); } }

        // the reward, as the game would grade the run
        public static float ScoreMultiplier
        {
            get
            {
                var x = Trinket.CalculateScoreFromTrinkets(InUse.ToList());
                // With bindingValue 0.5 and trinketValue 0.2 the result is 1.5 × 1.2 = 1.8.
                return (1f + x.bindingValue) * (1f + x.trinketValue);
            }
        }

        public static string Toggle(Trinket t)
        {
            string msg = null;
            // Removing a binding can leave fewer slots than trinkets; the loop drops the
            // last-added trinkets until they fit, so with 2 bindings and 3 trinkets, removing a
            // binding leaves 2 slots and drops the third trinket.
            if (picked.Contains(t))
            {
                picked.Remove(t);
                var cut = new List<string>();
                while (SlotsUsed > Slots)
                {
                    var last = picked.Last(x => !x.isBinding);
                    picked.Remove(last);
                    cut.Add(last.title);
                }
                if (cut.Count > 0) msg = "No slot left for: " + string.Join(", ", cut.ToArray());
            }
            else if (!t.isBinding && NoTrinkets) msg = NoTrinketsText;
            else if (!t.isBinding && SlotsUsed >= Slots) msg = "No free slot - tick a binding for another one";
            else picked.Add(t);
            Version++;
            // The save is rewritten from picked on every call, including refused ones.
            Save.Trinkets.Clear();
            Save.Trinkets.AddRange(picked.Select(x => x.name));
            Save.Changed(true);
            return msg;
        }
    }
}
