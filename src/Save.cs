/*
 * Keeps the mod's progress in a key = value text file under BepInEx's config folder, and keeps
 * small settings in a second file beside it. Register must run first: it loads the save into the
 * static fields and patches GameEntity.Kill with Harmony, so each denizen the player kills raises
 * Kills. A kill only marks the save dirty, and Tick, called each frame, writes it once the delay
 * has passed, while Flush and a first boss win write it at once. Every write rebuilds the whole
 * file from memory and puts back lines the loader didn't recognise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    // Save this mod writes itself, in its own file, beside BepInEx's config

    // never the game's cloud save: that one is someone's whole campaign
    internal static class Save
    {
        // killing a lot fast writes once a few seconds after, and at the end of the run
        private const float KillWriteDelay = 5f;
        /// <summary>
        /// Set by Changed(false) and cleared by Write; dirtySince is stamped only when dirty turns
        /// on, so kills at 10s, 12s and 14s give one write at 15s, not at 19s.
        /// </summary>
        private static bool dirty;
        private static float dirtySince;

        /// <summary>
        /// In-memory copies of the file's lists; the sets drop duplicate ids, while Trinkets keeps
        /// order and duplicates.
        /// </summary>
        public static readonly HashSet<string> Bosses = new HashSet<string>();
        public static readonly HashSet<string> Unlocked = new HashSet<string>();
        public static readonly HashSet<string> Seen = new HashSet<string>();
        public static string Difficulty = "";
        public static string Hand = "";
        public static readonly HashSet<string> Support = new HashSet<string>();
        public static readonly List<string> Trinkets = new List<string>();
        public static int Kills;
        /// <summary>
        /// Raw lines Load couldn't place, written back unchanged at the end of every Write so they
        /// outlive a rewrite.
        /// </summary>
        private static readonly List<string> unknown = new List<string>();

        // this run's deaths, by template: the first of each counts towards kills
        private static readonly Dictionary<string, int> runDeaths = new Dictionary<string, int>();

        private static string File_ => Path.Combine(Paths.ConfigPath, "arena_save.txt");

        /// <summary>
        /// Load adds to the existing collections rather than replacing them.
        /// </summary>
        public static void Register()
        {
            Load();
            var harmony = new Harmony("jsmith.quamenix.save");
            // The prefix passes the entity's dead flag to the postfix through __state, so the
            // postfix can tell a real death from a Kill call on a corpse.
            harmony.Patch(original: AccessTools.Method(typeof(GameEntity), "Kill",
                    new[] { typeof(string), typeof(Damageable.DamageInfo) }),
                prefix: new HarmonyMethod(typeof(Save), nameof(KillPrefix)),
                postfix: new HarmonyMethod(typeof(Save), nameof(KillPostfix)));
            ArenaConsole.Add("arenareset", a =>
            {
                // Only the exact single argument "confirm" resets; any other input, none included,
                // just prints the help.
                if (a.Length == 1 && a[0] == "confirm")
                {
                    Campaign.ResetProgress();
                    CommandConsole.Log("All Gauntlet Knuckle progress reset.");
                    return;
                }
                CommandConsole.Log("Wipes all Gauntlet Knuckle progress: kills, bosses beaten, " +
                                   "unlocks, found items, lobby picks. Type arenareset confirm.");
            }, "confirm: reset all of the mod's progress, as on a new save");
        }

        // only kills whose damage came from the player count
        private static void KillPrefix(GameEntity __instance, out bool __state) => __state = __instance.dead;

        private static void KillPostfix(GameEntity __instance, Damageable.DamageInfo damageInfo, bool __state)
        {
            if (__state) return; // already dead: nothing died
            if (!(__instance is Denizen)) return; // a cow or a nancy fights back when hurt, killing one is no merit
            // A null damageInfo also returns here through the null-conditional.
            if (damageInfo?.sourceEntity == null || damageInfo.sourceEntity != ENT_Player.GetPlayer()) return;
            Kills++;
            // Deferred write: many kills in a burst cost one disk write, done by Tick.
            Changed(false);
            Campaign.CheckUnlocks();
        }

        /// <summary>
        /// Clearing the counts makes FirstThisRun return true again for every template in the next
        /// run.
        /// </summary>
        public static void NewRun() => runDeaths.Clear();

        // the first of each kind a run kills, by template: thirty chickens a run are
        // thirty chickens killed, but only the first is 'one more killed'
        public static bool FirstThisRun(string id)
        {
            // An absent id leaves before at 0: the first "chicken" stores 1 and returns true, the
            // second stores 2, logs "(2)" and returns false.
            runDeaths.TryGetValue(id, out int before);
            runDeaths[id] = before + 1;
            if (before > 0) ArenaPlugin.Log.LogInfo($"Save: {id} again this run ({before + 1}), no reward");
            return before == 0;
        }

        public static void BossBeaten(string id)
        {
            // Add returns false for a boss already beaten, so a repeat costs no write and no
            // unlock check.
            if (!Bosses.Add(id)) return;
            ArenaPlugin.Log.LogInfo("Save: boss beaten for the first time: " + id);
            Changed();
            Campaign.CheckUnlocks();
        }

        /// <summary>
        /// With now true the write is immediate and also clears any pending deferred write.
        /// </summary>
        public static void Changed(bool now = true)
        {
            if (now)
            {
                Write();
                return;
            }
            if (!dirty) dirtySince = Time.unscaledTime;
            dirty = true;
        }

        // called every frame
        public static void Tick()
        {
            // Unscaled time, so pausing or slowing the game doesn't stretch the delay.
            if (dirty && Time.unscaledTime - dirtySince >= KillWriteDelay) Write();
        }

        // leaving the mode: the last kills of a run should not be lost to the delay
        public static void Flush()
        {
            if (dirty) Write();
        }

        private static void Load()
        {
            // No file leaves every field at its default.
            if (!File.Exists(File_))
            {
                ArenaPlugin.Log.LogInfo("Save: none yet, starting fresh");
                return;
            }
            try
            {
                foreach (string raw in File.ReadAllLines(File_))
                {
                    string line = raw.Trim();
                    int eq = line.IndexOf('=');
                    // Blank and # lines are dropped; a line with no '=' is kept as unknown.
                    if (line.Length == 0 || line.StartsWith("#") || eq < 0)
                    {
                        if (line.Length > 0 && !line.StartsWith("#")) unknown.Add(raw);
                        continue;
                    }
                    // Keys are trimmed and matched case-insensitively; values are trimmed but keep
                    // their case.
                    string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                    string value = line.Substring(eq + 1).Trim();
                    switch (key)
                    {
                        case "version": continue; // room to change this file's shape one day
                        case "money": continue;   // the pickup was removed: old saves brought it along
                        // An unparsable count sets Kills to 0, since TryParse writes its out value
                        // even on failure.
                        case "kills": int.TryParse(value, out Kills); break;
                        // A list key seen twice merges both lines, a single-value key keeps its
                        // last line, and a second trinkets line appends.
                        case "bosses": Bosses.UnionWith(List(value)); break;
                        case "unlocked": Unlocked.UnionWith(List(value)); break;
                        case "seen": Seen.UnionWith(List(value)); break;
                        case "difficulty": Difficulty = value; break;
                        case "hand": Hand = value; break;
                        case "support": Support.UnionWith(List(value)); break;
                        case "trinkets": Trinkets.AddRange(List(value)); break;
                        default: unknown.Add(raw); break; // our own file, so something a later version did
                    }
                }
                ArenaPlugin.Log.LogInfo($"Save: kills {Kills}, bosses [{string.Join(", ", Bosses)}]," +
                                        $" unlocked [{string.Join(", ", Unlocked)}]");
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogError("Save: couldn't read " + File_ + ": " + e.Message);
            }
        }

        /// <summary>
        /// "a, ,b," gives a and b; an empty value gives nothing.
        /// </summary>
        private static IEnumerable<string> List(string v)
            => v.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        private static void Write()
        {
            // Cleared first, so a Tick or Flush right after this call doesn't write again until
            // the next change.
            dirty = false;
            var lines = new List<string>
            {
                "# Gauntlet Knuckle save",
                "version = 1",
                "",
                "# creatures killed, all runs together",
                $"kills = {Kills}",
                "# bosses beaten at least once",
                "bosses = " + string.Join(", ", Bosses.OrderBy(s => s)),
                "# unlocks earned (never taken back)",
                "unlocked = " + string.Join(", ", Unlocked.OrderBy(s => s)),
                "# new items picked up at least once",
                "seen = " + string.Join(", ", Seen.OrderBy(s => s)),
                "",
                "# last lobby picks",
                "difficulty = " + Difficulty,
                "hand = " + Hand,
                "support = " + string.Join(", ", Support.OrderBy(s => s)),
                "trinkets = " + string.Join(", ", Trinkets),
            };
            if (unknown.Count > 0)
            {
                lines.Add("");
                lines.AddRange(unknown);
            }
            try
            {
                // The full content goes to a temporary file first, so the real file is only ever
                // swapped whole, never left half-written; Move is used only when there is no file
                // yet to replace.
                string tmp = File_ + ".tmp";
                File.WriteAllLines(tmp, lines);
                // the previous file survives as a .bak, so a save cannot be lost to a crash here
                if (File.Exists(File_)) File.Replace(tmp, File_, File_ + ".bak");
                else File.Move(tmp, File_);
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogError("Save: couldn't write " + File_ + ": " + e.Message);
            }
        }
    }

    // small settings of our own, kept beside the save: one file, key = value.
    // A missing key keeps the caller's default
    internal static class Settings
    {
        /// <summary>
        /// Filled once on the first Get or Set and never re-read, so edits made to the file while
        /// the game runs aren't seen.
        /// </summary>
        private static Dictionary<string, string> values;
        private static string File_ => Path.Combine(Paths.ConfigPath, "arena_settings.txt");

        private static Dictionary<string, string> All()
        {
            if (values != null) return values;
            values = new Dictionary<string, string>();
            try
            {
                if (File.Exists(File_))
                    foreach (string raw in File.ReadAllLines(File_))
                    {
                        // A line needs a key before '=' and must not be a comment; a key repeated
                        // later in the file wins.
                        int eq = raw.IndexOf('=');
                        if (eq > 0 && !raw.TrimStart().StartsWith("#"))
                            values[raw.Substring(0, eq).Trim().ToLowerInvariant()] = raw.Substring(eq + 1).Trim();
                    }
            }
            catch (Exception e)
            {
                // The cache stays set even after a read error, so the file is not retried.
                ArenaPlugin.Log.LogWarning("Settings: reading " + File_ + ": " + e.Message);
            }
            return values;
        }

        /// <summary>
        /// Invariant culture, so "0.5" parses on any locale; "1,5" fails and returns def.
        /// </summary>
        public static float Get(string key, float def)
            => All().TryGetValue(key, out string v) && float.TryParse(v,
                   System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : def;

        /// <summary>
        /// bool.TryParse takes true or false in any case; anything else returns def.
        /// </summary>
        public static bool Get(string key, bool def)
            => All().TryGetValue(key, out string v) && bool.TryParse(v, out bool b) ? b : def;

        /// <summary>
        /// Invariant culture, so the value is written with a dot and reads back through Get.
        /// </summary>
        public static void Set(string key, float v)
            => Set(key, v.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public static void Set(string key, bool v) => Set(key, v ? "true" : "false");

        private static void Set(string key, string v)
        {
            // Keys read from the file are lowercased, but Get and Set use theirs as given.
            All()[key] = v;
            try
            {
                // Rewrites the file straight from the cache, sorted by key under one header, so
                // comments made by hand are not kept.
                File.WriteAllLines(File_, new[] { "# Gauntlet Knuckle console settings (set in game). Delete a line for its default." }
                    .Concat(values.OrderBy(k => k.Key).Select(k => k.Key + " = " + k.Value)));
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning("Settings: saving " + File_ + ": " + e.Message);
            }
        }
    }
}
