using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

/// <summary>
/// Editing levels by hand while the game is running. Placing things is the same console that already places things,
/// <b>arenaedit</b> only says which level is being edited; <b>arenasave</b> writes that level down as a file, and from then on
/// <b>loadlevels &lt;name&gt;</b> loads it. Codesetups are edited in place the same way: the saved edit is applied on top of
/// the setup's own code.
/// </summary>
internal static class LevelEdits
{
    const float Near = 1.5f;
    /// <summary>The preset being edited (<c>arenaedit</c>), or null.</summary>
    static string editing;
    /// <summary>Name of the game level being edited (without the run_ / gallery_ prefix).</summary>
    static string editLevel;
    /// <summary>The instance of that level in the scene; positions in the file are relative to it.</summary>
    static M_Level editL;
    /// <summary>What was in the level when editing started: instance ids of the things, so what was placed afterwards is told from what was there.</summary>
    static HashSet<int> before;
    /// <summary>What was in the level when editing started: its instance id, what it was, and where it was in the world, so a thing that is moved or taken away is found again.</summary>
    static List<(int id, string what, bool item, Vector3 at)> beforeAt;

    /// <summary>Where level edits are written, a file each.</summary>
    static string Folder => Path.Combine(Paths.ConfigPath, "arena_levels");

    internal static bool Editing => editing != null && editL != null;

    /// <summary>Called once, when the plugin is set up.</summary>
    public static void Register()
    {
        LoadAll();
        ArenaConsole.Add("arenaedit", Edit, "<name> | stop: start editing the level you are in (save with arenasave)", null);
        ArenaConsole.Add("arenasave", _ => Save(), "save the level as it is now as a loadlevels preset", null);
        ArenaConsole.Add("arenafreeze", a => Freeze.Set(a.Length > 0 ? a[0] != "off" : !Freeze.On), "[on|off]: stop / start time for the creatures", null);
        ArenaConsole.Add("arenaedits", _ =>
        {
            var names = Names();
            Say(names.Count == 0 ? "No level edits yet." : "Level edits (loadlevels <name>): " + string.Join(", ", names));
        }, "list the saved level edits", null);
        ArenaConsole.Add("arenadelete", Delete, "<name>: delete a saved level edit", i => i == 0 ? Names() : null);
        MapApi.MapReset += Stop;
    }

    internal static void Say(string s)
    {
        CommandConsole.Log(s);
        ArenaPlugin.Log.LogInfo("Level edit: " + s);
    }

    /// <summary>Frame tick: keeps the creatures held while time is stopped, and the ban hammer while editing.</summary>
    public static void Tick()
    {
        Freeze.Tick();
        // the ban hammer only works while a level is being edited
        if (Editing && BanHammer.Pressed()) BanHammer.Hit();
    }

    /// <summary>A codesetup (or the game's own preset) that has not been edited: its levels are rebuilt in code.</summary>
    static bool IsCode(string name) => code.ContainsKey(name) || (LevelPresets.Has(name) && !edited.Contains(name));

    static void Edit(string[] args)
    {
        if (args.Length == 0) { Say("arenaedit <name> | stop"); return; }
        if (args[0] == "stop") { Stop(); Say("Edit ended."); return; }
        var n = args[0].StartsWith("arena_") ? args[0] : "arena_" + args[0];
        var l = Here();
        var lv = l != null ? BaseId(l) : null;
        if (lv is null) { Say("No game level here."); return; }
        editing = n;
        editL = l;
        editLevel = lv;
        // what is here now is what was there to begin with
        var keep = Things().ToList();
        // The ids come from everything in the world, not only from this level. A thing carrying
        // Made was put in by a preset, so it is left out and counts as placed when Save runs.
        before = new HashSet<int>(keep.Where(t => t.GetComponent<Made>() == null).Select(t => t.gameObject.GetInstanceID()));
        // Positions are kept only for things inside the level, since only those can later be
        // written as removed or moved.
        beforeAt = keep.Where(t => t.GetComponent<Made>() == null && Inside(l, t.transform.position))
            .Select(t => (t.gameObject.GetInstanceID(), Id(t, out var item), item, t.transform.position)).ToList();
        var prev = Read(n);
        // Removals from an earlier non-snapshot edit of the same level are carried into this
        // session, because Save writes the whole file again and they would be lost otherwise. A
        // snapshot file or one for a different level starts with none.
        carriedRemoves = prev != null && prev.level == lv && !prev.snapshot ? prev.entries.Where(e => !e.add).ToList() : new();
        Freeze.Set(true);
        Say("Editing " + n + " (" + lv + "), time stopped. Spawn / move things, Delete or middle mouse = ban hammer, then arenasave.");
    }

    /// <summary>
    /// Stopping always starts time again, even when arenafreeze turned it off by hand.
    /// </summary>
    static void Stop() { editing = null; editL = null; Freeze.Set(false); }

    static void Save()
    {
        if (!Editing) { Say("Not editing (arenaedit <name> first)."); return; }
        // An untouched codesetup or game preset gets a diff on top of its code. Anything else,
        // including a preset already edited once, is saved as a full snapshot.
        var snap = !IsCode(editing);
        var s = new Saved { level = editLevel, snapshot = snap };
        var t0 = editL.transform;
        var things = Things().ToList();
        if (snap)
        {
            // a preset made from nothing: every thing that is in the level, however it got there
            foreach (var t in things)
                if (Inside(editL, t.transform.position))
                {
                    var id2 = Id(t, out var item);
                    if (!string.IsNullOrEmpty(id2)) s.entries.Add(Add(t, id2, item));
                }
        }
        else
        {
            // an edit of a code setup: the removals of an earlier edit are kept, then what was placed since editing started
            s.entries.AddRange(carriedRemoves);
            foreach (var t in things)
                if (t.GetComponent<Made>() != null || !before.Contains(t.gameObject.GetInstanceID()))
                    if (Inside(editL, t.transform.position)) { var id2 = Id(t, out var item); if (!string.IsNullOrEmpty(id2)) s.entries.Add(Add(t, id2, item)); }
            // things that were there and are gone, or were moved (a moved thing is taken away and put in again where it is now)
            var nowAtId = things.GroupBy(t => t.gameObject.GetInstanceID()).ToDictionary(g => g.Key, g => g.First());
            foreach (var (iid, what, kind, at) in beforeAt)
            {
                nowAtId.TryGetValue(iid, out var tt);
                // The move threshold is 0.0625 on the squared distance, which is 0.25 units.
                // Creatures (anything holding a Denizen) are never counted as moved, since they
                // wander even while held.
                var moved = tt != null && tt.GetComponentInChildren<Denizen>() == null && (tt.transform.position - at).sqrMagnitude > 0.0625f;
                if (tt == null || moved)
                {
                    // The removal is stored relative to the level at the old world position. Apply
                    // then looks for a thing with the same id within 1.5 units, because 2.25 is
                    // 1.5 squared.
                    s.entries.Add(new Entry { add = false, item = kind, id = what, pos = t0.InverseTransformPoint(at) });
                    // A moved thing is written as a remove at its old place followed by an add at
                    // its new place. The add takes its pose from where the thing stands now.
                    if (moved) s.entries.Add(Add(tt, what, kind));
                }
            }
        }
        Directory.CreateDirectory(Folder);
        var aLines = new List<string> { "# Arena level edit: loadlevels " + editing, "level " + editLevel };
        if (snap) aLines.Add("snapshot");
        aLines.AddRange(s.entries.Select(Write));
        File.WriteAllLines(Path.Combine(Folder, editing + ".txt"), aLines);
        Register(editing, s);
        Say(snap ? $"Saved {editing}: {s.entries.Count} things. Load it with: loadlevels {editing}"
                 : $"Saved {editing} (on top of its code setup): {s.entries.Count(e => e.add)} added, {s.entries.Count(e => !e.add)} taken away. Load it with: loadlevels {editing}");
    }

    static void Delete(string[] args)
    {
        if (args.Length == 0) { Say("arenadelete <name>: " + string.Join(", ", Names())); return; }
        var n = args[0];
        var aFile = Path.Combine(Folder, n + ".txt");
        if (!File.Exists(aFile)) { Say("No level edit '" + n + "'."); return; }
        File.Delete(aFile);
        // an edited codesetup goes back to its code, anything else is removed from the presets
        if (code.TryGetValue(n, out var cc)) LevelPresets.Add(n, cc.name, cc.build, LevelPresets.InRun(n));
        else LevelPresets.Remove(n);
        edited.Remove(n);
        if (editing == n) Stop();
        Say("Deleted " + n + ".");
    }

    static List<string> Names() => !Directory.Exists(Folder) ? new()
        : Directory.GetFiles(Folder, "*.txt").Select(Path.GetFileNameWithoutExtension).OrderBy(n => n).ToList();

    /// <summary>Loads every saved level and puts it with the presets (so <b>loadlevels &lt;name&gt;</b> knows it).</summary>
    static void LoadAll()
    {
        if (!Directory.Exists(Folder)) return;
        foreach (var p in Directory.GetFiles(Folder, "*.txt"))
        {
            var n = Path.GetFileNameWithoutExtension(p);
            var s = Read(n);
            if (s != null) Register(n, s);
        }
    }

    /// <summary>Adds (or replaces) the preset for a level edit: on top of a codesetup, or on a game level's own terms.</summary>
    static void Register(string n, Saved s)
    {
        // the first edit of an existing preset keeps its code, so the edit is applied on top of it
        if (!code.ContainsKey(n) && LevelPresets.Has(n) && !edited.Contains(n)) code[n] = LevelPresets.Get(n);
        edited.Add(n);
        if (code.TryGetValue(n, out var cs))
        {
            // The code setup is built first and the edit is applied after it, so removals can find
            // what the code placed.
            LevelPresets.Add(n, cs.name, l => { cs.build(l); Apply(l, n, s); }, LevelPresets.InRun(n));
        }
        else
            LevelPresets.Add(n, s.level, l => Apply(l, n, s), false);
    }

    /// <summary>Puts the placed things in, and takes the taken things away, when the level is built.</summary>
    static void Apply(M_Level l, string name, Saved s)
    {
        var t0 = l.transform;
        var things = Things().ToList();
        var dropped = 0;
        var made = 0;
        // Barrel spawn marks under this level are cleared before the entries are applied, so each
        // explosive barrel in the file marks itself again.
        BarrelSpawns.ClearIn(t0);
        if (s.snapshot)
        {
            // a snapshot takes everything in the level away and puts down only what is in the file; in a run only what
            // belongs to the level instance itself is taken away
            foreach (var t in things.Where(t => Inside(l, t.transform.position) && (!l.name.StartsWith("run_") || t.transform.IsChildOf(t0))).ToList())
                { UnityEngine.Object.Destroy(t.gameObject); dropped++; }
        }
        else
        {
            foreach (var e in s.entries.Where(x => !x.add))
            {
                var at = t0.TransformPoint(e.pos);
                // Each removal destroys at most one match, and the match is dropped from the list,
                // so two removals of the same id near each other take away two different things.
                var o = things.FirstOrDefault(x => x != null && Id(x, out _) == e.id && (x.transform.position - at).sqrMagnitude < 2.25f);
                if (o != null) { UnityEngine.Object.Destroy(o.gameObject); things.Remove(o); dropped++; }
            }
        }
        var children = new List<GameObject>();
        foreach (var e in s.entries.Where(x => x.add))
        {
            // Child barnacles are spawned first and joined to mothers only after the loop, so it
            // does not matter whether a mother comes before or after them in the file.
            if (e.id == "arenaboss_barnacle_mother_child")
            {
                // a child barnacle is the game's own small barnacle, joined to the nearest mother below
                var cl = Spawner.Prefab("Denizen_Barnacle_Small");
                if (cl != null)
                {
                    var g = UnityEngine.Object.Instantiate(cl, t0.TransformPoint(e.pos), t0.rotation * e.rot, t0);
                    g.AddComponent<Made>().preset = name;
                    children.Add(g);
                    made++;
                }
                continue;
            }
            if (e.id == "arenaboss_barnacle_mother")
            {
                // When no size was saved (0), the mother gets a size of 6.
                var g = MotherBarnacle.Spawn(t0.TransformPoint(e.pos), t0.rotation * e.rot * Vector3.forward, e.size > 0 ? e.size : MotherBarnacle.DefaultDiameter, t0);
                if (g == null) { ArenaPlugin.Log.LogWarning($"Preset {name}: no 'Denizen_Barnacle_Small' in the game."); continue; }
                g.AddComponent<Made>().preset = name;
                made++;
                continue;
            }
            var prefab = e.item ? CL_AssetManager.GetAssetGameObject(e.id, "") : Spawner.Prefab(e.id);
            if (prefab == null) { ArenaPlugin.Log.LogWarning($"Preset {name}: no '{e.id}' in the game."); continue; }
            // a placed thing is put where it was, relative to the level
            var g2 = UnityEngine.Object.Instantiate(prefab, t0.TransformPoint(e.pos), t0.rotation * e.rot, t0);
            g2.AddComponent<Made>().preset = name;
            if (e.id == "Prop_Barrel_Explosive") BarrelSpawns.Mark(name, t0, e.pos, e.rot, g2);
            made++;
        }
        // each child barnacle is joined to the nearest mother
        foreach (var cg in children)
            (MotherBarnacle.Nearest(cg.transform.position))?.Adopt(cg);
        ArenaPlugin.Log.LogInfo($"Preset {name}: {made} put in, {dropped} taken away");
    }

    static string Write(Entry e)
    {
        // The invariant culture and at most three decimals are used so a file reads back the same
        // under any locale, for example 1.23456 is written as 1.235.
        static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        var s = (e.add ? "add" : "remove") + " " + (e.item ? "item" : "entity") + " " + e.id + " " + F(e.pos.x) + " " + F(e.pos.y) + " " + F(e.pos.z);
        // A removal line holds only the id and the position: "remove entity X 1 2 3". An add line
        // also holds the rotation quaternion, and a size only when it is above 0.
        if (!e.add) return s;
        s += " " + F(e.rot.x) + " " + F(e.rot.y) + " " + F(e.rot.z) + " " + F(e.rot.w);
        return e.size > 0 ? s + " " + F(e.size) : s;
    }

    static Saved Read(string name)
    {
        static float P(string v) => float.Parse(v, CultureInfo.InvariantCulture);
        var p = Path.Combine(Folder, name + ".txt");
        if (!File.Exists(p)) return null;
        var s = new Saved();
        foreach (var line in File.ReadAllLines(p))
        {
            var w = line.Trim().Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0 || w[0].StartsWith("#")) continue;
            try
            {
                if (w[0] == "level" && w.Length > 1) s.level = w[1];
                else if (w[0] == "snapshot") s.snapshot = true;
                else if (w[0] == "add" || w[0] == "remove")
                {
                    // Lines with fewer than 6 words are skipped without a warning. A line with 6
                    // to 9 words keeps the identity rotation.
                    if (w.Length < 6) continue;
                    var e = new Entry { add = w[0] == "add", item = w[1] == "item", id = w[2], pos = new Vector3(P(w[3]), P(w[4]), P(w[5])) };
                    if (w.Length >= 10) e.rot = new Quaternion(P(w[6]), P(w[7]), P(w[8]), P(w[9]));
                    if (w.Length >= 11) e.size = P(w[10]);
                    s.entries.Add(e);
                }
            }
            catch (Exception ex) { ArenaPlugin.Log.LogWarning($"Level edit {name}: bad line '{line}': {ex.Message}"); }
        }
        // A file without a level line cannot be placed, so it is not registered at all.
        if (s.level == null) { ArenaPlugin.Log.LogWarning($"Level edit {name}: no 'level' line."); return null; }
        return s;
    }

    /// <summary>Everything in the world worth placing or taking away: the game's items and entities, but never the player or the death floor.</summary>
    internal static IEnumerable<Component> Things() =>
        UnityEngine.Object.FindObjectsOfType<Item_Object>().Cast<Component>().Concat(UnityEngine.Object.FindObjectsOfType<GameEntity>())
            .Where(t => t != null && Outermost(t) && t.GetComponentInParent<ENT_Player>() == null && t is not ENT_Player && t is not DEN_DeathFloor)
            .GroupBy(t => t.gameObject).Select(g => g.First());

    /// <summary>True when the thing is not part of an item or an entity.</summary>
    static bool Outermost(Component t)
    {
        var p = t.transform.parent;
        // Children of an item or entity are not listed as things of their own; only the outermost
        // one is.
        return p == null || (p.GetComponentInParent<Item_Object>() == null && p.GetComponentInParent<GameEntity>() == null);
    }

    static string Id(Component t, out bool item)
    {
        item = t is Item_Object;
        // the arena's barnacles are named by what they are, not by the game object's name
        if (t.GetComponent<MotherBarnacle>() != null) return "arenaboss_barnacle_mother";
        if (t.GetComponent<MotherChild>() != null) return "arenaboss_barnacle_mother_child";
        if (t.GetComponent<MotherTeen>() != null) return null; // not a thing; its life is its mother's
        if (t is Item_Object io && io.itemData != null && !string.IsNullOrEmpty(io.itemData.prefabName)) return io.itemData.prefabName;
        // Game object names such as "Foo (1)(Clone)" come out as "Foo", so copies share one id.
        var n = t.gameObject.name.Replace("(Clone)", "");
        var i = n.IndexOf(" (");
        return (i > 0 ? n[..i] : n).Trim();
    }

    /// <summary>The level the player is standing in, as the game has it.</summary>
    static M_Level Here()
    {
        var p = ENT_Player.playerObject;
        if (p == null) return null;
        try { return WorldLoader.GetClosestLevelToPosition(p.transform.position)?.GetLevel(); } catch { return null; }
    }

    /// <summary>The name of the game level a loaded instance is, without the run_ or gallery_ prefix.</summary>
    static string BaseId(M_Level l)
    {
        var n = l.gameObject.name.Replace("(Clone)", "").Trim();
        // A name such as "run_X" or "gallery_X" becomes "X" before the lookup.
        foreach (var p in new[] { "run_", "gallery_" }) if (n.StartsWith(p)) n = n[p.Length..];
        if (CL_AssetManager.GetLevelAsset(n, "") != null) return n;
        // When the stripped object name is not a level asset, levelName is tried next. If neither
        // is an asset, the stripped name is returned anyway.
        return string.IsNullOrEmpty(l.levelName) || CL_AssetManager.GetLevelAsset(l.levelName, "") == null ? n : l.levelName;
    }

    /// <summary>True when a point is within the bounds of the level's meshes, with a little room.</summary>
    static bool Inside(M_Level l, Vector3 p)
    {
        var b = LevelTools.MeshBounds(l.gameObject);
        // The bounds are grown by 4 on each side, so things standing just at the walls still count
        // as inside.
        b.Expand(4f);
        return b.Contains(p);
    }

    static List<Entry> carriedRemoves = new();
    static readonly Dictionary<string, (string name, Action<M_Level> build)> code = new();
    static readonly HashSet<string> edited = new();

    static Entry Add(Component t, string id, bool item)
    {
        return new Entry { add = true, item = item, id = id,
            pos = editL.transform.InverseTransformPoint(t.transform.position),
            rot = Quaternion.Inverse(editL.transform.rotation) * t.transform.rotation,
            size = t.GetComponent<MotherBarnacle>()?.Diameter ?? 0 };
    }

    class Entry
    {
        public bool add, item;
        public string id;
        public Vector3 pos;
        public float size;
        public Quaternion rot = Quaternion.identity;
    }

    class Saved
    {
        public string level;
        /// <summary>The whole level instead of changes on top of it: when it is applied, everything in the level goes and only what is in the file is put in.</summary>
        public bool snapshot;
        public List<Entry> entries = new();
    }

    /// <summary>Marks what a preset put in.</summary>
    public class Made : MonoBehaviour { public string preset; }
}

/// <summary>Time stops for the creatures, so something placed can be looked at and moved into place.</summary>
internal static class Freeze
{
    public static bool On { get; private set; }
    static readonly List<Behaviour> scripts = new();
    static readonly List<Rigidbody> bodies = new();
    static readonly List<(Animator a, float speed)> anims = new();
    static float next;

    public static void Set(bool on)
    {
        // Holding twice would record already disabled scripts and zero speeds, and restoring would
        // then put back the frozen state.
        if (on == On) return;
        On = on;
        if (on) { Hold(); LevelEdits.Say("Time stopped."); return; }
        // Only what Hold itself changed is restored. Objects destroyed meanwhile are null and are
        // skipped.
        foreach (var b in scripts) if (b != null) b.enabled = true;
        foreach (var b in bodies) if (b != null) b.isKinematic = false;
        foreach (var (a, s) in anims) if (a != null) a.speed = s;
        scripts.Clear(); bodies.Clear(); anims.Clear();
        LevelEdits.Say("Time runs again.");
    }

    public static void Tick()
    {
        if (!On || Time.unscaledTime < next) return;
        // While time is stopped, creatures spawned later are caught within half a second. Unscaled
        // time is used so a time scale of 0 does not stop this.
        next = Time.unscaledTime + 0.5f;
        Hold();
    }

    static void Hold()
    {
        // The pattern reads as `g is (AIGameEntity or DEN_DeathFloor)`, and the player check
        // applies to both kinds.
        foreach (var g in UnityEngine.Object.FindObjectsOfType<GameEntity>().Where(g => g != null && g is AIGameEntity or DEN_DeathFloor && g.GetComponentInParent<ENT_Player>() == null))
        {
            foreach (var m in g.GetComponentsInChildren<MonoBehaviour>())
                if (m != null && m.enabled && m is not LevelEdits.Made) { m.enabled = false; scripts.Add(m); }
            foreach (var b in g.GetComponentsInChildren<Rigidbody>())
                if (b != null && !b.isKinematic) { b.velocity = Vector3.zero; b.angularVelocity = Vector3.zero; b.isKinematic = true; bodies.Add(b); }
            foreach (var a in g.GetComponentsInChildren<Animator>())
                if (a != null && a.speed != 0) { anims.Add((a, a.speed)); a.speed = 0; }
        }
    }
}
