using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Console = WKMapLoader.MapApi;

namespace QuameNix
{
    // The campaign's run settings: difficulty, hand, support items and trinkets. The chosen difficulty is switched on
    // through the Hard / Iron Knuckle gamemode settings.
    internal static class Campaign
    {
        // ----- difficulty -----
        public static readonly string[] Difficulties = { "Normal", "Iron Knuckle", "Hard" };
        /// <summary>
        /// Index into Difficulties, Descriptions and StartRoachCounts, so it must stay 0..2; Step
        /// keeps it there by wrapping, and Restore only sets it to an index the save's name was
        /// found at.
        /// </summary>
        public static int Difficulty;
        public static string DifficultyName => Difficulties[Difficulty];
        private static readonly string[] Descriptions = { "Default run. Start with 7 roaches.",
                                                          "No perks, trinkets or roach money.",
                                                          "Stronger enemies, faster mass. Start with 3 roaches." };
        public static string Description => Descriptions[Difficulty];
        /// <summary>
        /// One entry per difficulty, in the order of Difficulties; the three arrays must be kept
        /// the same length.
        /// </summary>
        private static readonly int[] StartRoachCounts = { 7, 0, 3 };
        public static int StartRoaches => StartRoachCounts[Difficulty];
        // Items every run starts with, besides the hand and the support items.
        private static readonly (string id, int count, string name)[] StartItems =
        {
            ("Item_Beans", 3, "Can of Beans"), ("Item_Bandage", 1, "Bandage"),
        };
        /// <summary>
        /// Brass knuckles are listed as a pair (2x) and every other hand weapon as one; support
        /// items are always one each.
        /// </summary>
        public static string[] Items => Hand.Select(u => $"{(u.id == "arena_knuckles" ? 2 : 1)}x {u.name}")
            .Concat(Support.Select(u => "1x " + u.name))
            .Concat(StartItems.Select(k => $"{k.count}x {k.name}")).ToArray();
        public static IEnumerable<(string id, int count)> StartKit => StartItems.Select(k => (k.id, k.count));
        // Unlocks for the hand and the support items: the Hammer and the coin purse are there from the start, the rest
        // unlock by beating a boss or reaching a kill count. 'how' tells the player how to get it.
        internal class Unlock
        {
            public string id, name, boss; public int kills; public string how;
            /// <summary>
            /// An unlock with neither a boss nor a kill count is free; a kills value of zero or
            /// below counts as no kill requirement.
            /// </summary>
            public bool FromStart => boss == null && kills <= 0;
            public bool unlocked => FromStart || Save.Unlocked.Contains(id);
            /// <summary>
            /// Only says the condition is met; the unlock is recorded in the save by CheckUnlocks,
            /// and 'unlocked' reads the save.
            /// </summary>
            public bool Met => FromStart || (boss != null && Save.Bosses.Contains(boss)) || (kills > 0 && Save.Kills >= kills);
            public bool weapon = true; // in the hand (one carried), or a support item (any number)
        }
        /// <summary>
        /// The Hammer must stay first: the hand falls back to Unlocks[0] when the saved weapon is
        /// missing or locked.
        /// </summary>
        public static readonly List<Unlock> Unlocks = new List<Unlock>
        {
            new Unlock { id = "Item_Hammer",  name = "Hammer",     how = "Yours from the start" },
            new Unlock { id = "arena_knuckles", name = "Brass knuckles", boss = "arenaboss_barnacle_mother", how = "Unlocked by beating the Silos boss" },
            new Unlock { id = "Item_Cleaver", name = "Cleaver",    kills = 300, how = "Unlocked by killing 300 enemies" },
            new Unlock { id = "arena_coin_purse", name = "Coin purse", weapon = false, how = "Yours from the start" },
        };
        /// <summary>
        /// Built lazily by Hand and holds at most one weapon; ToggleHand clears it before adding.
        /// </summary>
        private static readonly List<Unlock> hand = new List<Unlock>();
        /// <summary>
        /// Counter that goes up on each change, so anything showing these settings can tell when to
        /// redraw.
        /// </summary>
        public static int Version { get; private set; }      // bumps whenever anything here changes

        // Switches the chosen difficulty on the base gamemode through its Iron Knuckle and Hard mode settings.
        // With 'off' (or Normal) both settings are switched off.
        public static void ApplyDifficulty(bool off = false)
        {
            // Both the game manager and the save data must exist; otherwise nothing is changed and
            // only a warning is logged.
            var gm = CL_GameManager.gMan != null ? CL_GameManager.GetBaseGamemode() : null;
            if (gm == null || StatManager.saveData == null) { ArenaPlugin.Log.LogWarning("Campaign: no gamemode to set the difficulty on."); return; }
            bool iron = !off && Difficulty == 1, hard = !off && Difficulty == 2;
            // The allow flags are only ever switched on here, never back off; the saved settings
            // below decide what is in force.
            if (iron) gm.allowIronKnuckle = true; if (hard) gm.allowHardmode = true;
            StatManager.saveData.SetSetting(gm.gamemodeName, "ironknuckle", iron);
            StatManager.saveData.SetSetting(gm.gamemodeName, "hardmode", hard);
            ArenaPlugin.Log.LogInfo($"Campaign: difficulty {(off ? "reset to Normal" : DifficultyName)} on '{gm.gamemodeName}' (iron knuckle {CL_GameManager.IsIronKnuckle()}, hard mode {CL_GameManager.IsHardmode()})");
        }
        /// <summary>
        /// Adding Difficulties.Length before the modulo keeps a step of -1 from 0 at a valid index:
        /// (0 - 1 + 3) % 3 = 2.
        /// </summary>
        public static void Step(int d) { Difficulty = (Difficulty + d + Difficulties.Length) % Difficulties.Length; Save.Difficulty = DifficultyName; Save.Changed(true); Version++; }

        // Moves any unlock met since the last look into the save and shows a title for it.
        public static void CheckUnlocks()
        {
            foreach (var u in Unlocks)
            {
                // Skips what is already in the save, so each unlock is added and announced once.
                if (u.unlocked || !u.Met) continue;
                Save.Unlocked.Add(u.id); Save.Changed(true); Version++;
                ArenaPlugin.Log.LogInfo("Campaign: unlocked " + u.name + " (" + u.how + ")");
                // A failing title display is ignored so the unlock is still kept and the loop goes
                // on.
                try { Console.ShowTitle("Unlocked: " + u.name); } catch { }
            }
        }

        // ----- hand / support -----
        // The hand: the saved weapon if it is unlocked, else the Hammer.
        public static IReadOnlyList<Unlock> Hand
        {
            get
            {
                // Falls back to the Hammer when the saved id names no unlock or a locked one; the
                // result is kept until ToggleHand changes it.
                if (hand.Count == 0) { var u = Unlocks.FirstOrDefault(x => x.id == Save.Hand && x.unlocked); hand.Add(u ?? Unlocks[0]); }
                return hand;
            }
        }
        public static bool InHand(Unlock u) => Hand.Contains(u);
        // Restores the difficulty from the save and checks for new unlocks.
        public static void Restore()
        {
            int i = Array.IndexOf(Difficulties, Save.Difficulty);
            // An unknown or missing saved name leaves the current difficulty as it is.
            if (i >= 0) Difficulty = i;
            CheckUnlocks();
        }
        /// <summary>
        /// Reads Hand first so the list is filled from the save before it is compared or cleared.
        /// Picking the weapon already in hand changes nothing, so the hand never goes empty.
        /// </summary>
        public static string ToggleHand(Unlock u) { _ = Hand; string err = null; if (!u.unlocked) err = "Locked: " + u.how + u.Progress;
            else if (!hand.Contains(u)) { hand.Clear(); hand.Add(u); Save.Hand = u.id; Save.Changed(true); } Version++; return err; }
        /// <summary>
        /// Filters the saved ids by unlocks, so a saved id that is a weapon, locked or unknown has
        /// no effect.
        /// </summary>
        public static IEnumerable<Unlock> Support => Unlocks.Where(u => !u.weapon && u.unlocked && Save.Support.Contains(u.id));
        public static bool HasSupport(string id) => Support.Any(u => u.id == id);
        /// <summary>
        /// Remove returns false when the id was absent, so one call both adds and removes.
        /// </summary>
        public static string ToggleSupport(Unlock u) { string err = null; if (!u.unlocked) err = "Locked: " + u.how + u.Progress; else { if (!Save.Support.Remove(u.id)) Save.Support.Add(u.id); Save.Changed(true); } Version++; return err; }

        // ----- trinkets -----
        // Trinkets are the game's Trinket assets, found in its loaded resources.
        // There is one trinket slot, plus one for each binding picked. With the Iron Knuckle difficulty trinkets can't be picked.
        public const string NoTrinketsText = "Trinkets are not available in Iron Knuckle";

        private static List<Trinket> all;
        public static List<Trinket> All
        {
            get
            {
                // Rebuilt when any cached entry compares to null, as destroyed Unity objects do
                // after a scene unload.
                if (all != null && all.All(t => t != null)) return all;
                all = Resources.FindObjectsOfTypeAll<Trinket>()
                    .Where(t => t != null && !t.comingSoon && !string.IsNullOrWhiteSpace(t.title))
                    .GroupBy(t => t.name).Select(g => g.First()).OrderBy(t => t.title).ToList();
                return all;
            }
        }
        public static IEnumerable<Trinket> Trinkets => All.Where(t => !t.isBinding);
        public static IEnumerable<Trinket> Bindings => All.Where(t => t.isBinding);

        private static readonly List<Trinket> picked = new List<Trinket>();
        public static IReadOnlyList<Trinket> Picked => picked;
        public static bool IsPicked(Trinket t) => picked.Contains(t);
        public const int HandSize = 1; // the one trinket slot there is without bindings
        // With no trinkets (the Iron Knuckle difficulty) only the bindings count, even if trinkets are still picked.
        public static bool NoTrinkets => Difficulty == 1; // the Iron Knuckle difficulty
        /// <summary>
        /// Picked trinkets stay in the list under Iron Knuckle but are left out here, so switching
        /// difficulty back restores them.
        /// </summary>
        public static IEnumerable<Trinket> InUse => picked.Where(t => t.isBinding || !NoTrinkets);
        public static int SlotsUsed => picked.Count(t => !t.isBinding);
        public static int Slots => HandSize + picked.Count(t => t.isBinding);

        // The score multiplier of the trinkets in use, from the game's own trinket math: the binding and trinket values
        // multiply with each other.
        public static float ScoreMultiplier
        {
            // Each value is a fraction added to 1 before multiplying: 0.5 for bindings and 0.2 for
            // trinkets gives 1.5 × 1.2 = 1.8.
            get { var c = Trinket.CalculateScoreFromTrinkets(InUse.ToList()); return (1f + c.bindingValue) * (1f + c.trinketValue); }
        }

        public static string Toggle(Trinket t)
        {
            string err = null;
            if (picked.Contains(t))
            {
                picked.Remove(t);
                var over = new List<string>();
                // Dropping a binding removes a slot, so the most recently picked trinkets are
                // taken off until they fit again.
                while (SlotsUsed > Slots) { var x = picked.Last(p => !p.isBinding); picked.Remove(x); over.Add(x.title); }
                if (over.Count > 0) err = "No slot left for: " + string.Join(", ", over);
            }
            else if (!t.isBinding && NoTrinkets) err = NoTrinketsText;
            else if (!t.isBinding && SlotsUsed >= Slots) err = "No free slot - tick a binding for another one";
            else picked.Add(t);
            // Bumped even when the toggle failed, so the error shows on the next redraw.
            Version++;
            return err;
        }
    }
}
