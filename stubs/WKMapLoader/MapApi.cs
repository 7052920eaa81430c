// A small working replacement for the map-loader mod: the API plugins call (events, titles, commands, tags) and the map loading.
//
// A map is a plain text file, maps/<name>.txt (beside the program) or any path. One part a line:
//
//     name | tags | x y z | rx ry rz | sx sy sz
//
// - name: the part's object name.
// - tags: ";"-separated, each a tag name followed by its arguments, split on spaces ("arenamob hopper m").
//         May be empty.
// - x y z: position; rx ry rz: rotation in degrees (Euler); sx sy sz: scale, or one number for all three.
//   Rotation and scale may be left out (0 0 0 and 1). Numbers use "." as the decimal point.
// Blank lines and lines starting with "#" are skipped.
//
// Loading map NAME: a game is started (GameHost.StartGame) in a gamemode named WKMap_NAME, each part becomes a
// GameObject under a root "WKMap_NAME", each registered tag handler is called with every part that carries
// its tag, and MapReset is raised on the next frame (once the new objects have started). When the game
// reloads its scene (SceneManager.sceneLoaded, any scene but the main menu), the map is built and reset again.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WKMapLoader
{
    public static class MapApi
    {
        /// <summary>Raised when a map has been loaded or reset (after a scene restart).</summary>
        public static event Action MapReset;
        /// <summary>Raised every frame.</summary>
        public static event Action Tick;

        internal static ManualLogSource Log = new ManualLogSource("WKMapLoader");

        static readonly Dictionary<string, List<Action<MapPartInfo>>> tags = new Dictionary<string, List<Action<MapPartInfo>>>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, Action<string[]>> commands = new Dictionary<string, Action<string[]>>();
        static readonly HashSet<string> built = new HashSet<string>();
        static CommandConsole console;
        static bool resetPending;
        static GameObject root;
        static List<Part> parts;

        /// <summary>The loaded map's name, or null.</summary>
        public static string CurrentMap { get; private set; }
        /// <summary>The parts of the loaded map, as the tag handlers got them.</summary>
        public static IReadOnlyList<MapPartInfo> Parts { get; private set; } = new MapPartInfo[0];

        public static void ShowTitle(string text) => Debug.Log("[Title] " + text);

        public static void Say(string text) => Debug.Log("[Say] " + text);

        /// <summary>Adds a command to the game's console (and to every later console instance).</summary>
        public static void RegisterCommand(string name, Action<string[]> run)
        {
            commands[name] = run;
            built.Remove(name);
            BuildCommands();
        }

        /// <summary>Calls handler with every part of a loaded map that carries the tag.</summary>
        public static void RegisterTag(string tag, Action<MapPartInfo> handler)
        {
            if (!tags.TryGetValue(tag, out var list)) tags[tag] = list = new List<Action<MapPartInfo>>();
            list.Add(handler);
        }

        /// <summary>Runs a console line, as if typed ("give <item> <n>", "clear").</summary>
        public static void RunAction(string line) => CommandConsole.Run(line);

        /// <summary>Loads a map by name (maps/NAME.txt) or by path. False when it can't be read.</summary>
        public static bool LoadMap(string nameOrPath)
        {
            var file = Find(nameOrPath);
            if (file == null) { Log.LogError($"No map '{nameOrPath}'."); return false; }
            List<Part> read;
            try { read = File.ReadAllLines(file).Select((l, i) => Parse(l, i + 1)).Where(p => p != null).ToList(); }
            catch (Exception e) { Log.LogError($"Map '{nameOrPath}': {e.Message}"); return false; }

            CurrentMap = Path.GetFileNameWithoutExtension(file);
            parts = read;
            StartGame("WKMap_" + CurrentMap);
            Build();
            Log.LogInfo($"Map '{CurrentMap}' loaded: {parts.Count} parts.");
            return true;
        }

        /// <summary>Forgets every handler, command and the loaded map (for a host that boots again).</summary>
        public static void Clear()
        {
            MapReset = null;
            Tick = null;
            tags.Clear();
            commands.Clear();
            built.Clear();
            console = null;
            CurrentMap = null;
            parts = null;
            root = null;
            Parts = new MapPartInfo[0];
            resetPending = false;
        }

        // ---- driven by MapLoaderPlugin ----

        internal static void Hook()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            SceneManager.sceneLoaded += SceneLoaded;
        }

        // The game reloaded its scene (a restart): the map's objects went with it, so it is built and reset again.
        static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (CurrentMap == null || parts == null || scene.name == GameHost.MenuScene) return;
            Build();
        }

        internal static void Frame()
        {
            BuildCommands();
            if (resetPending) { resetPending = false; Raise(MapReset, "MapReset"); }
            Raise(Tick, "Tick");
        }

        static void Raise(Action e, string what)
        {
            if (e == null) return;
            foreach (Action a in e.GetInvocationList())
            {
                try { a(); }
                catch (Exception x) { Log.LogError($"{what} handler failed: {x}"); }
            }
        }

        static void BuildCommands()
        {
            var now = CommandConsole.instance;
            if (now == null) return;
            if (now != console) { console = now; built.Clear(); }
            foreach (var pair in commands)
            {
                if (!built.Add(pair.Key)) continue;
                var run = pair.Value;
                var name = pair.Key;
                CommandConsole.BuildCommand(name, args =>
                {
                    try { run(args); }
                    catch (Exception e) { Log.LogError($"{name}: {e}"); CommandConsole.Log(name + " failed: " + e.Message); }
                }).NotCheat();
            }
        }

        // ---- the map ----

        class Part
        {
            public string name;
            public List<KeyValuePair<string, string[]>> tags = new List<KeyValuePair<string, string[]>>();
            public Vector3 position, rotation, scale = Vector3.one;
        }

        static string Find(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath)) return null;
            if (File.Exists(nameOrPath)) return Path.GetFullPath(nameOrPath);
            var file = nameOrPath.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? nameOrPath : nameOrPath + ".txt";
            foreach (var dir in new[] { AppContext.BaseDirectory, Directory.GetCurrentDirectory() })
            {
                var p = Path.Combine(dir, "maps", file);
                if (File.Exists(p)) return p;
            }
            return null;
        }

        static Part Parse(string line, int number)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return null;
            var f = line.Split('|').Select(s => s.Trim()).ToArray();
            if (f.Length < 3) throw new FormatException($"line {number}: want name | tags | x y z [| rx ry rz [| sx sy sz]]");
            var part = new Part { name = f[0] };
            foreach (var t in f[1].Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var words = t.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0) part.tags.Add(new KeyValuePair<string, string[]>(words[0], words.Skip(1).ToArray()));
            }
            part.position = Vec(f[2], number, 0);
            if (f.Length > 3 && f[3].Length > 0) part.rotation = Vec(f[3], number, 0);
            if (f.Length > 4 && f[4].Length > 0) part.scale = Vec(f[4], number, 1);
            return part;
        }

        static Vector3 Vec(string s, int number, float single)
        {
            var n = s.Split(new[] { ' ', '\t', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => float.Parse(x, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            if (n.Length == 1) return new Vector3(n[0], n[0], n[0]);
            if (n.Length != 3) throw new FormatException($"line {number}: '{s}' is not x y z");
            return new Vector3(n[0], n[1], n[2]);
        }

        static void StartGame(string mode)
        {
            var gamemode = ScriptableObject.CreateInstance<M_Gamemode>();
            gamemode.name = mode;
            gamemode.gamemodeName = mode;
            gamemode.modeTags.Add("custommap");
            gamemode.allowLeaderboardScoring = false;
            GameHost.StartGame(gamemode);
        }

        static void Build()
        {
            if (root != null) UnityEngine.Object.Destroy(root);
            root = new GameObject("WKMap_" + CurrentMap);
            int solid = LayerMask.NameToLayer("World");
            if (solid < 0) solid = 0;
            var infos = new List<MapPartInfo>();
            foreach (var p in parts)
            {
                var go = new GameObject(p.name);
                go.transform.SetParent(root.transform, false);
                go.transform.position = p.position;
                go.transform.rotation = Quaternion.Euler(p.rotation);
                go.transform.localScale = p.scale;
                var info = new MapPartInfo { GameObject = go, Name = p.name, Scale = p.scale, SolidLayer = solid };
                foreach (var t in p.tags) info.tags[t.Key] = t.Value;
                infos.Add(info);
            }
            Parts = infos;
            foreach (var info in infos)
                foreach (var t in info.tags.Keys.ToList())
                {
                    if (!tags.TryGetValue(t, out var handlers)) continue;
                    foreach (var h in handlers.ToList())
                    {
                        try { h(info); }
                        catch (Exception e) { Log.LogError($"Tag '{t}' on '{info.Name}' failed: {e}"); }
                    }
                }
            if (MapLoaderPlugin.Instance != null) resetPending = true;
            else Raise(MapReset, "MapReset");
        }
    }
}
