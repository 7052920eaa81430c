using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace QuameNix
{
    // A lifespan per room kind, preset or level id, in seconds: how long the mass takes to fill a room. Changed
    // at runtime (roomlifespan, roomhold; roomlifespans lists them) and kept in a file in BepInEx's config folder.
    // Boss, mini-boss and big rooms can also have a hold: how long the mass waits before it rises.
    internal static class Lifespans
    {
        private static readonly string[] Kinds = { "small", "big", "miniboss", "boss" };
        /// <summary>
        /// Lined up with Kinds by index; an unknown kind falls back to the first entry, 240 s.
        /// </summary>
        private static readonly float[] Starts = { 240f, 240f, 360f, 600f };   // the default lifespan of each kind
        private static System.Collections.Generic.Dictionary<string, float> spans;
        /// <summary>
        /// IndexOf returns -1 for an unknown kind, so "small"'s default is used.
        /// </summary>
        private static float Fallback(string kind) { int i = System.Array.IndexOf(Kinds, kind); return i < 0 ? Starts[0] : Starts[i]; }
        private static string File_ => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, "arena_lifespans.txt");

        public static void Register()
        {
            ArenaConsole.Add("roomlifespan", Set, "<s|clear> [small|big|miniboss|boss|preset|level id]: s for the mass to fill a whole room (the one you're in by default)",
                i => i == 0 ? new[] { "240", "clear" } : i == 1 ? Keys() : null);
            ArenaConsole.Add("roomhold", SetHold, "<s|off> [boss|preset|level id]: s the mass waits under a boss room's entrance before it rises (boss and mini-boss rooms only)",
                i => i == 0 ? new[] { "600", "off" } : i == 1 ? Keys() : null);
            ArenaConsole.Add("roomlifespans", _ => WKMapLoader.MapApi.Say(string.Join("\n",
                All().OrderBy(k => !Kinds.Contains(k.Key) ? 1 : 0).ThenBy(k => k.Key).Select(k => $"{k.Key}: {k.Value:0.#} s" + (holds.TryGetValue(k.Key, out var h) ? $", held {h:0.#} s first" : "")))), "lists the rooms' lifespans", null);
        }

        // Kinds, presets and everything in the saved file, for tab completion
        private static string[] Keys() => Kinds.Concat(LevelPresets.Names).Concat(All().Keys).Distinct().ToArray();

        // Boss, big and mini-boss rooms: how long the mass waits before it rises (a big room falls back to the mini-boss hold)
        public static float Hold(string id, string kind, string preset = null)
        {
            // A kind that isn't held gets no wait, whatever the file holds.
            if (kind != "boss" && kind != "big" && kind != "miniboss") return 0f;   // only these kinds are held
            All();   // loads the file (and the default hold)
            // A preset's hold wins over the level id's, which wins over the kind's; a big room
            // reads the "miniboss" hold.
            var key = preset != null && holds.ContainsKey(preset) ? preset : id != null && holds.ContainsKey(id) ? id : (kind == "big" ? "miniboss" : kind);
            return holds.TryGetValue(key, out var h) ? h : 0f;
        }
        private static void SetHold(string[] args)
        {
            if (args.Length == 0) { WKMapLoader.MapApi.Say("roomhold <s|off> [small|big|miniboss|boss|preset|level id]"); return; }
            // Without a key the current run room is used, then the test preset.
            var key = args.Length > 1 ? args[1] : (RunLevels.CurrentId ?? LevelPresets.Testing);
            if (key == null) { WKMapLoader.MapApi.Say("Not in a run room: give small, big, miniboss, boss, a preset or a level id."); return; }
            var spans = All();
            // "off" or "0" drops the hold; a negative number is rejected below.
            if (args[0].ToLowerInvariant() == "off" || args[0] == "0") { holds.Remove(key); WKMapLoader.MapApi.Say(key + ": the mass rises at once"); }
            else if (float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0f)
            {
                // Save writes only keys that have a lifespan, so a held key without one would be
                // lost.
                if (!spans.ContainsKey(key)) spans[key] = Get(key, key);   // so the hold gets a line in the file
                holds[key] = s;
                WKMapLoader.MapApi.Say($"{key}: the mass waits {s:0.#} s, then fills it in {spans[key]:0.#} s (from the next room; boss and mini-boss rooms only)");
            }
            else { WKMapLoader.MapApi.Say($"'{args[0]}' isn't a number of seconds."); return; }
            Save();
        }

        /// <summary>
        /// A preset's value wins over the level id's, which wins over the kind's, then the built-in
        /// default.
        /// </summary>
        public static float Get(string id, string kind, string preset = null)
        {
            var spans = All();
            if (preset != null && spans.TryGetValue(preset, out var s)) return s;   // each preset can have its own
            if (id != null && spans.TryGetValue(id, out s)) return s;
            return spans.TryGetValue(kind, out s) ? s : Fallback(kind);
        }

        private static void Set(string[] args)
        {
            if (args.Length == 0) { WKMapLoader.MapApi.Say("roomlifespan <s|clear> [small|big|miniboss|boss|preset|level id]"); return; }
            var key = args.Length > 1 ? args[1] : (RunLevels.CurrentId ?? LevelPresets.Testing);
            if (key == null) { WKMapLoader.MapApi.Say("Not in a run room: give small, big, miniboss, boss, a preset or a level id."); return; }
            var spans = All();
            if (args[0].ToLowerInvariant() == "clear")
            {
                // A kind is reset to its default and keeps its hold; any other key loses both.
                if (Kinds.Contains(key)) spans[key] = Fallback(key); else { spans.Remove(key); holds.Remove(key); }   // a preset/id override goes with its hold
                WKMapLoader.MapApi.Say($"{key}: back to {Get(key, key):0.#} s");
            }
            else if (float.TryParse(args[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var s) && s > 0f) { spans[key] = s; WKMapLoader.MapApi.Say($"{key}: full in {s:0.#} s (from the next room)"); }
            else { WKMapLoader.MapApi.Say($"'{args[0]}' isn't a number of seconds."); return; }
            Save();
        }

        private static Dictionary<string, float> All()
        {
            // Loaded once and cached; later edits to the file are not read back.
            if (spans != null) return spans;
            spans = new Dictionary<string, float>();
            bool fresh = !File.Exists(File_);
            // Only a missing file gets the default 600 s mini-boss hold.
            if (fresh) holds["miniboss"] = MiniHold;   // a new file starts with a hold for mini-boss (and big) rooms
            bool filled = false;
            try
            {
                if (File.Exists(File_))
                {
                    foreach (var line in File.ReadAllLines(File_))
                    {
                        int eq = line.IndexOf('=');
                        // A line with no '=' or with nothing before it is skipped.
                        if (eq <= 0) continue;
                        var key = line.Substring(0, eq).Trim();
                        var parts = line.Substring(eq + 1).Split(',');
                        // A lifespan that won't parse is skipped, but that line's hold is still
                        // read.
                        if (float.TryParse(parts[0].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) spans[key] = v;
                        foreach (var p in parts.Skip(1).Select(x => x.Trim()))
                            if (p.StartsWith("hold") && float.TryParse(p.Substring(4).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float h) && h > 0f) holds[key] = h;
                    }
                }
            }
            catch (Exception ex) { ArenaPlugin.Log.LogWarning("Lifespans: reading: " + ex.Message); }
            // From here "filled" marks kinds that had to be filled in, which forces a save.
            filled = false;
            foreach (var k in Kinds) if (!spans.ContainsKey(k)) { spans[k] = Fallback(k); filled = true; }
            if (filled || fresh) Save();
            return spans;
        }
        private static readonly Dictionary<string, float> holds = new Dictionary<string, float>();
        private const float MiniHold = 600f;

        private static void Save()
        {
            var inv = CultureInfo.InvariantCulture;
            // Written with invariant culture so the file's decimals parse with the same culture
            // used when reading.
            try { File.WriteAllLines(File_, spans.Select(k => k.Key + " = " + k.Value.ToString("0.###", inv) + (holds.TryGetValue(k.Key, out var h) ? ", hold " + h.ToString("0.###", inv) : ""))); }
            catch (Exception ex) { ArenaPlugin.Log.LogWarning("Lifespans: saving: " + ex.Message); }
        }
    }
}
