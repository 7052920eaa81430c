using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace QuameNix {

    // Persistent stuff: kill counter, first-beat bosses, unlocks and the last lobby picks.
    // One small file in BepInEx/config.
    // Format, on purpose a few lines: "version=N", "kills=12", "bosses=squidshadow,...".
    // Writes are rate-limited to every 5s but can be flushed on demand.
    internal static class Save {
        // Bosses beaten at least once.
        public static readonly HashSet<string> Bosses = new HashSet<string>();

        /// <summary>
        /// This is compared against Time.unscaledTime, so the delay still runs while the game's
        /// timescale is paused.
        /// </summary>
        private const float KillWriteDelay = 5f;
        public static int Kills;
        private static bool dirty;
        private static float dirtySince;

        private static string File_ => Path.Combine(Paths.ConfigPath, "arena_save.txt");

        public static void Register() {
            Load();
            Harmony h = new Harmony("rentenex.quamenix.save");
            h.Patch(AccessTools.Method(typeof(GameEntity), "Kill", new System.Type[] { typeof(string), typeof(Damageable.DamageInfo) }),
                prefix: new HarmonyMethod(typeof(Save), nameof(KillPrefix)),
                postfix: new HarmonyMethod(typeof(Save), nameof(KillPostfix)));
        }

        // Kill() can run more than once for one corpse, so count
        // "was alive before, is dead after" instead of every call. Pre/postfix stash that
        // state in the Harmony state parameter instead of a static, so nested kills in
        // the same frame can't overwrite each other.
        private static void KillPrefix(GameEntity __instance, out bool __state) {
            __state = __instance.dead;
        }

        private static void KillPostfix(GameEntity __instance, Damageable.DamageInfo damageInfo, bool __state) {
            // A true state means the entity was already dead before this call, so a repeated
            // Kill() on the same corpse adds nothing.
            if (__state || !(__instance is Denizen)) return;
            // only kills by the player count
            if (damageInfo?.sourceEntity == null || damageInfo.sourceEntity != ENT_Player.GetPlayer()) return;
            Kills++;
            Changed(/*soon*/false);
            Campaign.CheckUnlocks();
        }

        // Fires once per boss; later beats are already saved.
        public static void BossBeaten(string id) {
            // Add returns false for an id already in the set, which makes repeat beats free.
            if (!Bosses.Add(id)) return;
            ArenaPlugin.Log.LogInfo($"Save: boss beaten for the first time: {id}");
            Changed();
            Campaign.CheckUnlocks();
        }

        // Writes at once by default. Kills change every corpse, hence the throttle.
        public static void Changed(bool now = true) {
            if (now) Write();
            else { if (!dirty) dirtySince = Time.unscaledTime; dirty = true; }
        }

        // Writes a pending change once it has waited KillWriteDelay seconds.
        public static void Tick() {
            if (dirty && Time.unscaledTime - dirtySince >= KillWriteDelay) Write();
        }

        /// <summary>
        /// This writes only if a throttled change is pending, so calling it when nothing changed
        /// costs nothing.
        /// </summary>
        public static void Flush() { if (dirty) Write(); }

        private static void Load() {
            // With no file, every field keeps its default and the first Write creates the file.
            if (!File.Exists(File_)) { ArenaPlugin.Log.LogInfo("Save: none yet, starting fresh"); return; }
            try {
                foreach (string line in File.ReadAllLines(File_)) {
                    string s = line.Trim();
                    int eq = s.IndexOf('=');
                    if (s.Length == 0 || s.StartsWith("#") || eq < 0) {
                        // Blank and comment lines are dropped and rewritten from the fixed header.
                        // Lines without '=' are kept and written back at the bottom.
                        if (s.Length > 0 && !s.StartsWith("#")) unknown.Add(line); // someone else's, keep it
                        continue;
                    }
                    // Keys match case-insensitively. Values keep their case.
                    string key = s.Substring(0, eq).Trim().ToLowerInvariant();
                    string val = s.Substring(eq + 1).Trim();
                    switch (key) {
                        case "version": break;
                        case "money": break; // ignored
                        // If the value doesn't parse, TryParse sets Kills to 0.
                        case "kills": int.TryParse(val, out Kills); break;
                        case "bosses": Bosses.UnionWith(List(val)); break;
                        case "unlocked": Unlocked.UnionWith(List(val)); break;
                        case "difficulty": Difficulty = val; break;
                        case "hand": Hand = val; break;
                        case "support": Support.UnionWith(List(val)); break;
                        default: unknown.Add(line); break; // later mods' keys, not ours to drop
                    }
                }
                ArenaPlugin.Log.LogInfo($"Save: kills {Kills}, bosses [{string.Join(", ", Bosses)}], unlocked [{string.Join(", ", Unlocked)}]");
            } catch (System.Exception e) { ArenaPlugin.Log.LogError($"Save: couldn't read {File_}: {e.Message}"); }
        }

        /// <summary>
        /// For example, "a, ,b," gives "a" and "b", and an empty value gives no entries.
        /// </summary>
        private static IEnumerable<string> List(string v) => v.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0);

        // Write only what we know (HashSet order isn't stable), plus any unrecognised keys
        // from other mods at the bottom. Temp-file then
        // Replace, so a crash or full disk can't cost you your save.
        private static void Write() {
            // Cleared before writing, so a failed write is not retried until another change marks
            // the save dirty again.
            dirty = false;
            var o = new List<string> {
                "# Gauntlet Knuckle save",
                "version = 1",
                "",
                "# creatures killed, all runs together",
                $"kills = {Kills}",
                "# bosses beaten at least once",
                "bosses = " + string.Join(", ", Bosses.OrderBy(s => s)),
                "# unlocks earned (never taken back)",
                "unlocked = " + string.Join(", ", Unlocked.OrderBy(s => s)),
                "",
                "# last lobby picks",
                "difficulty = " + Difficulty,
                "hand = " + Hand,
                "support = " + string.Join(", ", Support.OrderBy(s => s)),
            };
            // Unrecognised lines go after a blank line in the order they were read, so repeated
            // saves don't reorder them.
            if (unknown.Count > 0) { o.Add(""); o.AddRange(unknown); }
            try {
                string tmp = File_ + ".tmp";
                File.WriteAllLines(tmp, o);
                // Replace needs an existing target; it keeps the previous save as .bak. On the
                // first save there is nothing to replace, so the temp file is moved into place.
                if (File.Exists(File_)) File.Replace(tmp, File_, File_ + ".bak");
                else File.Move(tmp, File_);
            } catch (System.Exception e) { ArenaPlugin.Log.LogError($"Save: couldn't write {File_}: {e.Message}"); }
        }

        public static readonly HashSet<string> Unlocked = new HashSet<string>();

        // Lobby choices, remembered on the PC.
        public static string Difficulty = "";   // "" = still the first-launch default
        public static string Hand = "";         // which knuckle you fight with
        public static readonly HashSet<string> Support = new HashSet<string>(); // support picks

        private static readonly List<string> unknown = new List<string>(); // lines we didn't recognise, kept verbatim
    }
}
