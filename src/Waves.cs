using System;
using System.Collections.Generic;
using System.Linq;
using DarkMachine.AI;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

/// <summary>
/// Enemy waves for the training room: the small room waves and the mini-boss waves.
/// Mobs are placed away from the player, the highest tier gets elites, and mobs that stay out of the room are killed.
/// Nobody spawns lower than three metres above the mass top.
/// </summary>
internal static class Waves
{
    internal class Group
    {
        public string mob, size;
        public int n;
        public Armour.Kind armour;
        public float armourHp;

        public Group(int n, string mob, string size, Armour.Kind armour = Armour.Kind.None, float armourHp = -1f)
        {
            this.n = n; this.mob = mob; this.size = size; this.armour = armour; this.armourHp = armourHp;
        }
    }

    /// <summary>Extra mob kinds for the boss wave (loaded by the map's DLL).</summary>
    internal static readonly List<SizedMobs.Mob> ExtraMobs = new();
    /// <summary>
    /// Built-in mobs are searched first, so an extra mob that repeats an id is never found.
    /// </summary>
    private static SizedMobs.Mob MobOf(string id) =>
        SizedMobs.Mobs.FirstOrDefault(m => m.id == id) ?? ExtraMobs.FirstOrDefault(m => m.id == id);

    /// <summary>
    /// Keyed by entity; Rescue moves an entry to the replacement.
    /// </summary>
    static readonly Dictionary<GameEntity, int> worth = new();

    /// <summary>Reward for the kill: the worth recorded for the mob, else 1.</summary>
    public static int Worth(GameEntity e) => e != null && worth.TryGetValue(e, out int w) ? w : 1;

    /// <summary>
    /// Starts a wave of groups for a map: optionally marks elites among the highest tier and records
    /// each mob's worth by its size, armour and elite mark.
    /// </summary>
    public static int StartGroups(Group[] wave, string what, GameObject level, Transform entrance, Transform exit, bool withElites, bool withWorth)
    {
        int n = Start(wave, what, level, entrance, exit);
        if (withElites) Elites(n);
        // Runs after Elites, and Start has already set armour, so both the elite mark and armour
        // count in the worth.
        if (withWorth)
            foreach (GameEntity e in alive.Where(x => x != null && kind.ContainsKey(x)))
                worth[e] = WorthOf(e, kind[e].size.mult);
        return n;
    }

    /// <summary>
    /// Size band plus one for armour and one for the elite mark: a mult of 3.5 with armour and the
    /// mark gives 4 + 1 + 1 = 6; a mult of 2.5 with neither gives 2.
    /// </summary>
    static int WorthOf(GameEntity e, float m) =>
        (m >= 6 ? 6 : m >= 3.5f ? 4 : m >= 3 ? 3 : m >= 2 ? 2 : 1) +
        (Armour.Get(e) != Armour.Kind.None ? 1 : 0) + (HpBars.IsElite(e) ? 1 : 0);

    /// <summary>
    /// Spawns the groups at whatever spot the map gives. Spots are (position, normal): a normal of up is the ground,
    /// anything else makes the mob stand on the wall. allElite gives the whole wave the elite mark.
    /// </summary>
    public static int Rain(Group[] wave, string what, GameObject level, Func<string, float, (Vector3 at, Vector3 normal)?> spot,
                           bool allElite, Action<GameEntity> made = null)
    {
        // Rain appends to the current wave's lists without clearing them and does not run Elites;
        // only allElite marks anyone.
        int n = 0;
        foreach (Group g in wave)
        {
            SizedMobs.Mob mob = MobOf(g.mob);
            GameObject prefab = mob != null ? Spawner.Prefab(mob.prefab) : null;
            if (prefab == null) { ArenaPlugin.Log.LogWarning("Waves: no mob '" + g.mob + "'"); continue; }
            // First throws when no size has the group's id, so every size id in the tables must
            // exist.
            SizedMobs.Size size = SizedMobs.Sizes.First(s => s.id == g.size);

            for (int i = 0; i < g.n; i++)
            {
                var place = spot(g.mob, size.mult);
                // A null spot skips only this one mob; the rest of the group still tries.
                if (place == null) { ArenaPlugin.Log.LogWarning("Waves: no place for " + mob.title + " " + size.id + " in " + what); continue; }

                GameObject go = SizedMobs.Make(prefab, mob.title, size, place.Value.at, place.Value.normal, level.transform, false);
                GameEntity e = go != null ? go.GetComponent<GameEntity>() ?? go.GetComponentInChildren<GameEntity>() : null;
                if (e == null) continue;
                alive.Add(e);
                tier[e] = size.mult;
                kind[e] = new Kind { mob = mob, size = size, prefab = prefab, go = go };
                if (g.armour != Armour.Kind.None) Armour.Set(e, g.armour, g.armourHp, -1);
                if (allElite) { elites.Add(e); HpBars.SetElite(e, true); }
                // Comes after armour and the elite mark, so both count.
                worth[e] = WorthOf(e, size.mult);
                made?.Invoke(e);
                n++;
            }
        }
        return n;
    }

    /// <summary>Small waves in the training room, after the module's own.</summary>
    public static int Count => SmallRooms.Length;

    /// <summary>Mini-boss waves on a trainer platform.</summary>
    public static int MiniCount => MiniBossWaves.Length;

    /// <summary>
    /// An index outside the table gives a null wave, which Start turns into 0; Elites then returns
    /// without marking.
    /// </summary>
    public static int Start(int w, GameObject level, Transform entrance, Transform exit) =>
        Elites(Start(w >= 0 && w < SmallRooms.Length ? SmallRooms[w] : null, $"room wave {w + 1}", level, entrance, exit));

    public static int StartMini(int w, GameObject level, Transform entrance, Transform exit) =>
        Elites(Start(w >= 0 && w < MiniBossWaves.Length ? MiniBossWaves[w] : null, $"mini-boss wave {w + 1}", level, entrance, exit));

    /// <summary>Marks a share of the mobs of the highest tier as elites, picked at random, at least one.</summary>
    static int Elites(int n)
    {
        if (n == 0) return 0;
        // Max throws on an empty sequence, hence the guard.
        float top = tier.Count > 0 ? tier.Values.Max() : 0f;
        // Only the highest tier qualifies, but the count is a share of the whole wave: 8 mobs give
        // FloorToInt(2.4) = 2, and 6 mobs give 1 through the minimum. A smaller top tier is taken
        // whole. Exact float equality holds because tier values are copied from the same size
        // entries.
        List<GameEntity> picked = alive.Where(e => e != null && tier.TryGetValue(e, out float m) && m == top)
                                       .OrderBy(_ => UnityEngine.Random.value)
                                       .Take(Mathf.Max(1, Mathf.FloorToInt(n * EliteShare)))
                                       .ToList();
        elites.AddRange(picked);
        foreach (GameEntity e in picked) HpBars.SetElite(e, true);
        ArenaPlugin.Log.LogInfo("Waves: elites " + string.Join(", ", picked.Select(e => e.name)));
        return n;
    }

    /// <summary>Far enough from the player and near enough to the climb.</summary>
    static bool Far(Vector3 p) => Vector3.Distance(p, youAt) >= keepOff && NearClimb(p);

    /// <summary>
    /// With no climb set every point passes. SegmentGap with both ends at p gives the point's
    /// distance to the climb segment.
    /// </summary>
    static bool NearClimb(Vector3 p) =>
        from == null || to == null || SegmentGap(p, p, from.position, to.position) <= ClimbReach;

    static readonly Group[][] SmallRooms =
    {
        // 1: two small hoppers, two small bloodbugs, a medium bloodbug
        new[] { new Group(2, "hopper", "s"), new Group(2, "bloodbug", "s"), new Group(1, "bloodbug", "m") },
        // 2: two medium hoppers, two small bloodbugs, a large barnacle
        new[] { new Group(2, "hopper", "m"), new Group(2, "bloodbug", "s"), new Group(1, "barnacle", "l") },
        // 3: two large hoppers, two small bloodbugs, a small drone, an xl bloodbug
        new[] { new Group(2, "hopper", "l"), new Group(2, "bloodbug", "s"), new Group(1, "drone", "s"), new Group(1, "bloodbug", "xl") },
        // 4: two xl hoppers, two medium bloodbugs, a medium drone, an xl barnacle
        new[] { new Group(2, "hopper", "xl"), new Group(2, "bloodbug", "m"), new Group(1, "drone", "m"), new Group(1, "barnacle", "xl") },
        // 5: three small hoppers, two large bloodbugs, an xxl barnacle
        new[] { new Group(3, "hopper", "s"), new Group(2, "bloodbug", "l"), new Group(1, "barnacle", "xxl") },
        // 6: two xxl hoppers, two medium bloodbugs, a large drone, two xxl bloodbugs, an xxl barnacle
        new[] { new Group(2, "hopper", "xxl"), new Group(2, "bloodbug", "m"), new Group(1, "drone", "l"),
                new Group(2, "bloodbug", "xxl"), new Group(1, "barnacle", "xxl") },
    };

    // Mini-boss waves: hoppers led by an xl hopper; bloodbugs, a drone, a barnacle and an xxl bloodbug
    static readonly Group[][] MiniBossWaves =
    {
        new[] { new Group(3, "hopper", "s"), new Group(2, "bloodbug", "m"), new Group(1, "hopper", "xl") },
        new[] { new Group(3, "bloodbug", "s"), new Group(1, "drone", "m"), new Group(1, "barnacle", "l"), new Group(1, "bloodbug", "xxl") },
    };

    static readonly List<GameEntity> alive = new();
    static readonly List<GameEntity> elites = new();
    static readonly Dictionary<GameEntity, float> tier = new();
    static readonly Dictionary<GameEntity, float> outSince = new();
    static readonly Dictionary<GameEntity, Kind> kind = new();
    static readonly HashSet<Transform> tried = new();
    static readonly Dictionary<GameObject, float> sights = new();
    static readonly Collider[] overlaps = new Collider[16];
    static readonly Dictionary<GameObject, Reach> reaches = new();

    /// <summary>What a spawned mob is: its kind, size, prefab and spawned object.</summary>
    class Kind
    {
        public SizedMobs.Mob mob;
        public SizedMobs.Size size;
        public GameObject prefab;
        public GameObject go;
    }

    /// <summary>A barnacle's tongues in its prefab's axes: where each starts and points, its scan distance, hit mask and whether it reaches into the air.</summary>
    class Reach
    {
        public readonly List<Vector3> from = new();
        public readonly List<Vector3> dir = new();
        public float scan;
        public int mask = -1;
        public bool air;
    }

    const float EliteShare = 0.3f;         // share of the wave that becomes elite

    static Vector3 youAt;                  // where the player stands while spots are picked
    static float keepOff;                  // current distance a spot keeps from the player
    const float ClimbReach = 20f;          // how far from the climb a spot may be

    const float KeepOff = 12f;
    const float KeepOffStep = 3f;          // the distance shrinks by this when no spot is found
    const float OutFor = 10f;              // seconds out of the room before a mob is killed
    const float OutMargin = 1f;
    static Bounds room;
    const float AboveMass = 3f;            // nobody spawns lower than this above the mass top
    static float massTop;                  // set from Mass.Top
    static float minY;                     // lowest height a spot may have
    static GameObject lvl;

    static Transform from, to;             // the climb's entrance and exit

    const float GiantFrom = 5f;            // hopper balls from this size need room in the map
    const string GiantElse = "3xl";        // size used when a giant finds no room
    const int GiantCells = 40;
    const int GiantTries = 4;

    const float RescueAt = 0.5f;           // an elite this close above the mass top is moved up
    const float HighJitter = 3f;           // randomness in the ordering of high spots
    const float WalkTop = 0.2f;            // height bands as shares of the room above minY
    const float FlyTop = 0.8f;
    const float StickLow = 0.5f;

    const int BandSteps = 5;               // steps in which the band widens
    static float bandLo, bandHi;

    const int Ring = 8;                    // directions checked around a perch
    const int ClimbLooks = 5;
    const float PerchShare = 0.5f;
    const float PerchRadius = 0.6f;        // how far out a hopper's paws reach, per unit of size
    const float DropMin = 2f;

    static int curW;                       // current band widening step
    static bool perched;                   // the last placement was a hopper perch
    const float MinReach = 0.3f;
    const float OpenShare = 0.6f;          // share of a tongue's samples that must be open
    const float LineStep = 2f;             // spacing of the samples along a tongue
    const float BodyFits = 0.6f;           // radius of a sample
    const float MaxGap = 8f;               // a tongue must come this close to the climb
    const float BodyCone = 70f;            // the mob must see the way within this angle of its normal
    const int WaySteps = 5;                // points along the climb

    const int MaxJudged = 240;             // barnacle spots judged per placement at most
    static int judged;
    const int Rerolls = 30;

    // a candidate spot and its rating; the best one that failed the checks is kept as the fallback
    class Pick
    {
        public Vector3 at, normal;
        public Transform spot;
        public int good;
        public float near, length, score;
    }
    static Pick fallback;

    const int BoxLooks = 5;                // points along the climb a spot is checked against

    static int Start(Group[] wave, string what, GameObject level, Transform entrance, Transform exit)
    {
        // worth is left alone here, so the worth of earlier waves stays readable until Reset.
        alive.Clear(); elites.Clear(); tier.Clear(); outSince.Clear(); kind.Clear();
        if (wave == null || level == null) return 0;

        room = Measure(level, entrance, exit);
        massTop = Mass.Top;
        minY = massTop + AboveMass;
        // Entrance and exit are read without a null check here and in Measure, so both are
        // required.
        Vector3 you = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : entrance.position;
        lvl = level; from = entrance; to = exit; youAt = you;

        var stick = Spots(level, "arena_spot_stick", you, high: true);
        var free = Spots(level, "arena_spot_free", you, high: false);

        foreach (Group g in wave)
        {
            SizedMobs.Mob mob = MobOf(g.mob);
            if (mob == null) { ArenaPlugin.Log.LogWarning("Waves: no mob '" + g.mob + "'"); continue; }
            SizedMobs.Size size = SizedMobs.Sizes.First(s => s.id == g.size);
            GameObject prefab = Spawner.Prefab(mob.prefab);
            if (prefab == null) { ArenaPlugin.Log.LogWarning("Waves: no '" + mob.prefab + "'"); continue; }
            bool tongues = prefab.GetComponentInChildren<DEN_Barnacle>(true) != null;
            bool hops = mob.id == "hopper";

            for (int i = 0; i < g.n; i++)
            {
                SizedMobs.Size rank = size;
                Vector3 at = default, normal = Vector3.up;           // the ground unless the spot gives a wall
                bool giant = false;
                // a giant without room in the map comes down to a smaller size
                if (mob.id == "hopper_ball" && size.mult >= GiantFrom)
                {
                    giant = PlaceGiant(prefab, size.mult, stick, free, level, entrance, exit, out at);
                    if (!giant)
                    {
                        // GiantElse must be a size id in SizedMobs.Sizes, or First throws.
                        rank = SizedMobs.Sizes.First(s => s.id == GiantElse);
                        ArenaPlugin.Log.LogInfo("Waves: no floor for a " + size.id + " " + mob.title + " in " + what + ": a " + rank.id + " instead");
                    }
                }
                // Bigger mobs start higher: with the mass top at 10 and a mult of 2, this mob may
                // not stand below 15. This is set per mob, after the spot lists were filtered with
                // only the base margin.
                minY = massTop + AboveMass + rank.mult;

                if (!giant && !PlaceAway(tongues, hops, prefab, rank.mult, stick, free, level, entrance, exit, out at, out normal))
                {
                    ArenaPlugin.Log.LogWarning("Waves: no spot for " + mob.title + " " + rank.id); continue;
                }

                GameObject go = SizedMobs.Make(prefab, mob.title, rank, at, normal, level.transform, false);
                if (go != null && hops && perched) Sit(go);          // a hopper on a perch does not wander off it
                GameEntity e = go != null ? go.GetComponent<GameEntity>() ?? go.GetComponentInChildren<GameEntity>() : null;
                // A spawned object without a GameEntity is neither counted, tracked nor killed by
                // Tick, so the returned count can be lower than the groups ask for.
                if (e != null) { alive.Add(e); tier[e] = rank.mult; kind[e] = new Kind { mob = mob, size = rank, prefab = prefab, go = go }; }
                if (e != null && g.armour != Armour.Kind.None) Armour.Set(e, g.armour, g.armourHp, -1);
            }
        }

        ArenaPlugin.Log.LogInfo($"Waves: {what}: {alive.Count} mobs above {massTop + AboveMass:0.#} ({stick.Count} barnacle spots, {free.Count} other spots left)");
        return alive.Count;
    }

    /// <summary>A giant hopper ball: a spot from PlaceAway where the map has room for its mass above the mass top;
    /// several tries, else false so the caller takes a smaller size.</summary>
    static bool PlaceGiant(GameObject prefab, float mult, List<Transform> stick, List<Transform> free,
                           GameObject level, Transform entrance, Transform exit, out Vector3 at)
    {
        at = default;
        float r = 0.5f * mult;                               // of the ball
        minY = massTop + AboveMass + mult;

        for (int i = 0; i < GiantTries; i++)
        {
            if (!PlaceAway(false, false, prefab, mult, stick, free, level, entrance, exit,
                           out Vector3 c, out Vector3 _)) return false;
            // The ball, 0.5 m of radius per unit of size, must not dip below the mass top. A try
            // that fails here may still have used up a free spot.
            if (!RollMap.HasRoom(c, r, GiantCells, out Vector3 mid) || mid.y - r < massTop) continue;

            // The returned position is the feet: with a mult of 5 it lies 1 + 4 * 0.5 = 3 m below
            // the centre of the free space.
            at = mid - Vector3.up * (1 + (mult - 1) * 0.5f);        // the position is the feet
            return true;
        }
        return false;
    }

    /// <summary>
    /// This is true for an empty list: before any wave, or when nothing spawned.
    /// </summary>
    public static bool Done => alive.All(e => e == null || e.dead);
    public static int Left => alive.Count(e => e != null && !e.dead);
    public static List<GameEntity> Living => alive.Where(e => e != null && !e.dead).ToList();

    public static void Reset()
    {
        alive.Clear(); elites.Clear(); tier.Clear(); outSince.Clear(); kind.Clear(); worth.Clear();
        // With lvl cleared, any later Rescue only drops the elite mark.
        lvl = null;
    }

    /// <summary>Kills every living AI mob in the scene and reports the count.</summary>
    public static void KillAll()
    {
        int n = 0;
        // This is scene-wide, so mobs no wave spawned die too. Each Kill is guarded so that one
        // failing mob does not stop the rest.
        foreach (AIGameEntity e in UnityEngine.Object.FindObjectsOfType<AIGameEntity>())
        {
            if (e == null || e.dead) continue;
            try { e.Kill("", Damageable.DamageInfo.CreateDamageInfo(0f, "")); n++; }
            catch (Exception ex) { ArenaPlugin.Log.LogWarning("killall: " + e.name + ": " + ex.Message); }
        }
        MapApi.Say($"Killed {n}");
    }

    // every living mob that is neither an elite nor a boss dies; elites and bosses stay standing
    public static void KillFodder()
    {
        int n = 0;
        foreach (AIGameEntity e in UnityEngine.Object.FindObjectsOfType<AIGameEntity>())
        {
            // Elite and boss marks are read from HpBars, so any mob marked there stays standing.
            if (e == null || e.dead || HpBars.IsElite(e) || HpBars.IsBoss(e)) continue;
            e.Kill("");
            n++;
        }
        // The elite count covers only this class's elites list.
        MapApi.Say($"Killed {n} fodder, {elites.Count(e => e != null && !e.dead)} elites left");
    }

    public static void Tick()
    {
        // elites the mass reaches are moved up
        float tide = Mass.Top;
        // ToList copies the matches first, because Rescue replaces or removes entries of elites
        // while the loop runs. This uses the live mass top, not the one cached at Start.
        foreach (GameEntity e in elites.Where(x => x != null && !x.dead && x.transform.position.y < tide + RescueAt).ToList())
            Rescue(e);

        foreach (GameEntity e in alive)
        {
            if (e == null || e.dead) continue;
            if (room.Contains(e.transform.position)) { outSince.Remove(e); continue; }

            // The first tick outside only starts the clock: a mob out from t = 100 dies on the
            // first tick at or after 110, and coming back resets it.
            if (!outSince.TryGetValue(e, out float since)) { outSince[e] = Time.time; continue; }
            if (Time.time - since < OutFor) continue;
            ArenaPlugin.Log.LogInfo($"Waves: {e.name} out of the room for {OutFor} s at {e.transform.position}: killed");
            // Killed mobs stay in alive and are skipped as dead on later ticks.
            e.Kill("");
        }
    }

    /// <summary>
    /// An elite the mass reaches is moved up: a new one of the same kind and size spawns at a spot above the mass,
    /// away from the player, with the same share of health, armour and worth; without a spot it stops being an elite.
    /// </summary>
    static void Rescue(GameEntity e)
    {
        // After Reset, or for a mob without a Kind record, there is nothing to respawn from.
        if (lvl == null || !kind.TryGetValue(e, out Kind k) || k.prefab == null) { Unelite(e); return; }

        // This uses the live mass top, so the new spot clears the mass as it is now.
        minY = Mass.Top + AboveMass + k.size.mult;
        Vector3 you = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : from.position;
        youAt = you;

        // Barnacles search only stick spots and others only free spots. Both are read afresh, so
        // spots used earlier in the wave can come back.
        var stick = k.prefab.GetComponentInChildren<DEN_Barnacle>(true) != null
            ? Spots(lvl, "arena_spot_stick", you, high: true) : new List<Transform>();
        var free = k.prefab.GetComponentInChildren<DEN_Barnacle>(true) != null
            ? new List<Transform>() : Spots(lvl, "arena_spot_free", you, high: false);

        if (!PlaceAway(k.prefab.GetComponentInChildren<DEN_Barnacle>(true) != null, k.mob.id == "hopper", k.prefab, k.size.mult,
                       stick, free, lvl, from, to,
                       out Vector3 at, out Vector3 normal)) { Unelite(e); return; }

        // The share is taken before the new mob exists; zero max health counts as full.
        float was = e.maxHealth > 0 ? Mathf.Clamp01(e.health / e.maxHealth) : 1f;

        GameObject go = SizedMobs.Make(k.prefab, k.mob.title, k.size, at, normal, lvl.transform, false);
        if (go != null && k.mob.id == "hopper" && perched) Sit(go);   // a hopper on a perch does not wander off it
        GameEntity ne = go != null ? go.GetComponent<GameEntity>() ?? go.GetComponentInChildren<GameEntity>() : null;
        if (ne == null) { if (go != null) UnityEngine.Object.Destroy(go); Unelite(e); return; }

        // For example, 40 of 100 becomes 80 of a new max of 200. The floor of 0.1 keeps it from
        // spawning dead.
        ne.health = Mathf.Max(ne.maxHealth * was, 0.1f);
        HpBars.SetElite(ne, true);
        // Only the armour kind carries over; the hp argument is -1, as in a Group's default.
        if (Armour.Get(e) != Armour.Kind.None) Armour.Set(ne, Armour.Get(e), -1f, -1f);
        if (worth.TryGetValue(e, out int w)) { worth[ne] = w; worth.Remove(e); }
        // e is always in both lists here, because elites only take mobs already in alive and both
        // lists are cleared together; replacing by index keeps their order and counts.
        alive[alive.IndexOf(e)] = ne;
        elites[elites.IndexOf(e)] = ne;
        tier[ne] = tier.TryGetValue(e, out float m) ? m : k.size.mult;
        kind[ne] = new Kind { mob = k.mob, size = k.size, prefab = k.prefab, go = go };
        // The old keys go, so the dictionaries hold no destroyed entity.
        tier.Remove(e); kind.Remove(e); outSince.Remove(e);
        // The whole spawned object is destroyed, not only the entity, which may sit on a child.
        UnityEngine.Object.Destroy(k.go != null ? k.go : e.gameObject);

        ArenaPlugin.Log.LogInfo($"Waves: elite {ne.name} reached the mass: moved up to {at}");
    }

    /// <summary>The elite loses its mark and is left to the mass.</summary>
    static void Unelite(GameEntity e)
    {
        // The mob stays in alive and still counts toward Done and Left.
        elites.Remove(e);
        HpBars.SetElite(e, false);
        ArenaPlugin.Log.LogInfo("Waves: elite " + e.name + " reached the mass, no spot above it: the mass can take it");
    }

    /// <summary>
    /// The room in map space: the bounds of the map's colliders, cut in height to the climb's endpoints
    /// when they span more than 2 m, and grown by 2 m on every side.
    /// </summary>
    internal static Bounds Measure(GameObject level, Transform entrance, Transform exit)
    {
        var cols = level.GetComponentsInChildren<Collider>()
                        .Where(c => !c.isTrigger && c.GetComponentInParent<GameEntity>() == null).ToList();
        // Without colliders, the room is a 20 m cube around the level's position.
        var b = cols.Count > 0 ? cols[0].bounds : new Bounds(level.transform.position, Vector3.one * ClimbReach);
        foreach (var c in cols) b.Encapsulate(c.bounds);

        float low = Mathf.Max(b.min.y, Mathf.Min(entrance.position.y, exit.position.y));
        float high = Mathf.Min(b.max.y, Mathf.Max(entrance.position.y, exit.position.y));
        // The cut stays inside the collider bounds and applies only when the climb rises more than
        // 2 m.
        if (high > low + 2f) b.SetMinMax(new Vector3(b.min.x, low, b.min.z), new Vector3(b.max.x, high, b.max.z));
        // Expand adds to the size, so each face moves out by 1 m: a height of 5 to 40 becomes 4 to
        // 41.
        b.Expand(2f);
        return b;
    }

    /// <summary>
    /// Positions the map planted under the given name: above minY and inside the room, those above the player first.
    /// "high" orders the rest by height with some jitter; otherwise they are shuffled.
    /// </summary>
    static List<Transform> Spots(GameObject level, string name, Vector3 you, bool high) =>
        level.GetComponentsInChildren<Transform>(true)
             .Where(t => t.name == name && t.position.y > minY && room.Contains(t.position))
             .OrderBy(t => t.position.y > you.y ? 0 : 1)
             .ThenBy(t => high ? -(t.position.y + UnityEngine.Random.Range(0f, HighJitter)) : UnityEngine.Random.value)
             .ToList();

    /// <summary>
    /// The height band this kind of mob belongs to, between minY and the room's top: barnacles in the upper half,
    /// walking mobs near the floor, the rest in the middle. widen grows the band on both sides.
    /// </summary>
    static void Band(bool sticks, bool walks, float widen)
    {
        float lo = sticks ? StickLow : walks ? 0f : WalkTop;
        float hi = sticks ? 1f : walks ? WalkTop : FlyTop;
        // The span is at least 2 m. With minY 10 and a room top of 41 it is 30, so walkers get 10
        // to 16, barnacles 25 to 40 and the rest 16 to 34. At the last step widen is 1 and every
        // kind gets the whole span.
        float span = Mathf.Max(room.max.y - 1f, minY + 2f) - minY;
        bandLo = minY + span * Mathf.Max(0f, lo - widen);
        bandHi = minY + span * Mathf.Min(1f, hi + widen);
    }

    /// <summary>Inside the band, give or take the slack.</summary>
    static bool InBand(float y, float slack) => y >= bandLo - slack && y <= bandHi + slack;

    /// <summary>A spot for one mob: the band widens step by step, then the distance to the player shrinks;
    /// at last the best failed candidate is taken unless it is boxed in.</summary>
    static bool PlaceAway(bool sticks, bool walks, GameObject prefab, float mult,
                          List<Transform> stick, List<Transform> free, GameObject level, Transform entrance, Transform exit,
                          out Vector3 at, out Vector3 normal)
    {
        at = default; normal = Vector3.up; fallback = null;
        // judged is reset per mob, not per Place call, so MaxJudged caps barnacle candidates
        // across all widths and distances. tried keeps a rejected free spot from coming back in a
        // wider band.
        judged = 0; perched = false; tried.Clear();

        keepOff = KeepOff;
        // keepOff takes the values 12, 9, 6, 3 and 0, and at 0 any distance passes. Each round
        // tries six band widths, so Place runs at most 30 times.
        while (keepOff >= 0f)
        {
            for (curW = 0; curW <= BandSteps; curW++)
            {
                Band(sticks, walks, curW / (float)BandSteps);
                if (Place(sticks, walks, prefab, mult, stick, free, level, entrance, exit, out at, out normal))
                {
                    // a place behind or inside a wall is none
                    if (Boxed(at + normal * 0.5f, entrance, exit))
                    {
                        ArenaPlugin.Log.LogInfo($"Waves: place at {at} is behind or inside a wall, skipped");
                        // The spot this place came from has already left its list, so it is not
                        // offered again.
                        continue;
                    }
                    if (keepOff < KeepOff || curW > 0)
                        ArenaPlugin.Log.LogInfo($"Waves: no spot {KeepOff} m off you in the band, took one {Vector3.Distance(at, youAt):0.#} m off at {at.y:0.#} (band widened {curW}/{BandSteps})");
                    // perched is set only on this path; the fallback path keeps the false set
                    // above, so a hopper on a fallback floor spot is not made to sit.
                    perched = walks;
                    return true;
                }
            }
            keepOff -= KeepOffStep;
        }

        // no spot passed: take the best candidate that failed the checks
        if (fallback == null) return false;
        at = fallback.at; normal = fallback.normal;
        if (Boxed(at + normal * 0.5f, entrance, exit))
        {
            ArenaPlugin.Log.LogWarning($"Waves: last-resort place at {at} is behind or inside a wall: not spawned");
            return false;
        }
        if (fallback.spot != null) (sticks ? stick : free).Remove(fallback.spot);
        if (sticks)
            ArenaPlugin.Log.LogWarning($"Waves: no barnacle place passed the tentacle check, took the best: {fallback.good} tentacles, {fallback.length:0.#} m of reach in all");
        else
            ArenaPlugin.Log.LogInfo($"Waves: no hopper perch, took a floor spot at {at}");
        return true;
    }

    /// <summary>One try at a spot in the current band: barnacles by their tongues' reach, hoppers by a perch,
    /// the rest at a free spot or a point off the climb.</summary>
    static bool Place(bool sticks, bool walks, GameObject prefab, float mult,
                      List<Transform> stick, List<Transform> free, GameObject level, Transform entrance, Transform exit,
                      out Vector3 at, out Vector3 normal)
    {
        at = default; normal = Vector3.up;
        if (sticks) return PlaceBarnacle(ReachOf(prefab), mult, stick, level, entrance, exit, out at, out normal);
        if (walks) return PlaceHopper(SightOf(prefab) * mult, mult, free, level, entrance, exit, out at, out normal);

        // other mobs: a free spot of the map, else a point sideways off the climb
        for (int i = 0; i < GiantCells; i++)
        {
            Vector3 p;
            int free_i = free.FindIndex(t => Far(t.position) && InBand(t.position.y, 1.5f));
            // The spot leaves the list before the height check below, so a spot under a raised
            // minY is used up even when rejected.
            if (free_i >= 0) { p = free[free_i].position; free.RemoveAt(free_i); }
            else
            {
                Vector3 c = Climb(entrance, exit);
                Vector3 dir = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, Vector3.up).normalized;
                // Only a level wall caps the distance, 1.5 m short of it; a first hit outside the
                // level leaves the full 12 m.
                float max = Ray(c, dir, KeepOff, level, out var wall) ? wall.distance - 1.5f : KeepOff;
                if (max < 1f) continue;
                p = c + dir * UnityEngine.Random.Range(1f, max);
            }
            if (p.y <= minY || !Far(p) || !InBand(p.y, 1.5f)) continue;
            // The mob goes 1 m below the tested point, while the height checks use the point
            // itself.
            at = p - Vector3.up;
            return true;
        }
        return false;
    }

    // how far a mob sees, read from its prefab once
    static float SightOf(GameObject prefab)
    {
        if (sights.TryGetValue(prefab, out float z)) return z;

        AIGameEntity ai = prefab.GetComponentInChildren<AIGameEntity>(true);
        // Without a sight value the mob is given 10 m, OutFor's number. The reading is cached per
        // prefab.
        z = ai?.sight != null && ai.sight.sightDistance > 0 ? ai.sight.sightDistance : OutFor;
        sights[prefab] = z;
        ArenaPlugin.Log.LogInfo($"Waves: {prefab.name} sees {z} m");
        return z;
    }

    /// <summary>
    /// Places one hopper: candidates are free spots of the map dropped to the floor, else points near the climb;
    /// the best perch among them wins.
    /// </summary>
    static bool PlaceHopper(float sight, float mult, List<Transform> free, GameObject level, Transform entrance, Transform exit,
                            out Vector3 at, out Vector3 normal)
    {
        at = default; normal = Vector3.up;
        Pick pick = null;

        for (int reroll = 0; reroll < Rerolls; reroll++)
        {
            // a free spot first, else a point beside the climb dropped to the floor, else a ray from the climb
            Transform give = free.FirstOrDefault(t => !tried.Contains(t) && Far(t.position) && InBand(t.position.y, 1.5f));
            RaycastHit drop;
            if (give != null)
            {
                // The spot is marked as tried even if the drop misses, so it is not drawn again in
                // this PlaceAway.
                tried.Add(give);
                if (!Ray(give.position + Vector3.up * 0.5f, Vector3.down, 15f, level, out drop)) continue;
            }
            else if (reroll % 2 == 0)
            {
                // Even rerolls drop a point beside the climb; odd ones cast from the climb in any
                // direction.
                Vector3 c = Climb(entrance, exit);
                Vector3 dir = Vector3.ProjectOnPlane(UnityEngine.Random.onUnitSphere, Vector3.up).normalized;
                float max = Ray(c, dir, KeepOff, level, out var wall) ? wall.distance - 1 : KeepOff;
                if (max < 1f) continue;
                Vector3 dot = c + dir * UnityEngine.Random.Range(1f, max);
                if (!Ray(dot, Vector3.down, 15f, level, out drop)) continue;
            }
            else
            {
                if (!Ray(Climb(entrance, exit), UnityEngine.Random.onUnitSphere, ClimbReach, level, out drop)) continue;
            }
            // A normal.y above 0.6 keeps slopes under about 53 degrees, since acos(0.6) is about
            // 53.1 degrees.
            if (drop.normal.y <= 0.6f || drop.point.y <= minY || !InBand(drop.point.y, 0.5f) || !Far(drop.point)) continue;     // floors only

            Pick serve = new Pick { at = drop.point, normal = drop.normal, spot = give };
            if (Perch(drop.point, mult, sight, level, entrance, exit, out serve.good, out serve.score))
            {
                // The best score wins. Failed perches feed the fallback, replacing it only in the
                // first band width and only with a higher score.
                if (pick == null || serve.score > pick.score) pick = serve;
            }
            else if (fallback == null || (curW == 0 && serve.score > fallback.score)) fallback = serve;
        }
        if (pick == null) return false;

        at = pick.at; normal = pick.normal;
        if (pick.spot != null) free.Remove(pick.spot);
        ArenaPlugin.Log.LogInfo($"Waves: hopper perch at {at}: {pick.good}/{Ring} sides drop or wall, score {pick.score:0.##}");
        return true;
    }

    /// <summary>
    /// Whether a floor point is a perch for a hopper: around it, each side is a wall, a drop or more floor;
    /// too much floor fails, at least two drops are needed, there must be room to stand and a view of the climb.
    /// </summary>
    static bool Perch(Vector3 p, float mult, float sight, GameObject level, Transform entrance, Transform exit,
                      out int shut, out float score)
    {
        shut = 0; score = 0;
        int drops = 0, floors = 0;
        // With a mult of 2, the paws reach 1.2 m, the side rays start 0.6 m up, the drop probe
        // looks 2.6 m down, and the standing sphere has a radius of 0.6 m at 0.9 m up.
        float hang = PerchRadius * mult;                    // scales with the mob's size
        Vector3 dip = Vector3.up * 0.3f * mult;

        for (int i = 0; i < Ring; i++)
        {
            Vector3 side = Quaternion.Euler(0, 360f * i / Ring, 0) * Vector3.forward;
            // These are raw physics rays with mask -1, so mobs, the player and non-level colliders
            // count as walls or floor here, unlike in Ray.
            if (Physics.Raycast(p + dip, side, hang, -1, QueryTriggerInteraction.Ignore))
            {
                // a wall on this side
                shut++; continue;
            }

            // nothing below the paw on this side: a drop
            if (!Physics.Raycast(p + dip + side * hang, Vector3.down, dip.y + DropMin, -1, QueryTriggerInteraction.Ignore))
            {
                shut++; drops++; continue;
            }

            // more floor on this side
            if (++floors > Ring * PerchShare) return false;
        }

        // More than four floor sides already failed, so shut is at least four from here on.
        if (drops < 2) return false;

        // room to stand, and the climb in sight
        float clear = 0.4f * mult;
        if (Physics.CheckSphere(p + Vector3.up * (clear + 0.1f), clear * 0.75f, -1, QueryTriggerInteraction.Ignore)) return false;
        Vector3 mouth = p + Vector3.up * 0.5f * mult;
        int open = 0;
        for (int i = 0; i < BoxLooks; i++)
        {
            Vector3 off = Vector3.Lerp(entrance.position, exit.position, (i + 0.5f) / BoxLooks) + Vector3.up - mouth;
            // Only level geometry blocks the view, because Ray is false when the first hit lies
            // outside the level.
            if (off.magnitude <= sight && !Ray(mouth, off, off.magnitude, level, out _)) open++;
        }

        // For example, six shut sides and three of five climb points in view give 0.75 * 0.6 =
        // 0.45.
        score = shut / (float)Ring * open / (float)BoxLooks;
        return shut >= Ring * PerchShare && open > 0;
    }

    /// <summary>Sets the wander distance of the mob's AI states to zero so it stays on its perch.</summary>
    static void Sit(GameObject go)
    {
        var den = go.GetComponent<DEN_BasicDenizen>() ?? go.GetComponentInChildren<DEN_BasicDenizen>();
        if (den?.aiStateComponents == null) return;

        var wound = new List<string>();
        foreach (AIStateComponent c in den.aiStateComponents)
        {
            // Traverse finds the field by name, private ones included; components without it are
            // left alone.
            Traverse w = Traverse.Create(c).Field("wanderDistance");
            if (!w.FieldExists()) continue;

            w.SetValue(0f);
            wound.Add(c.GetType().Name);
        }
        ArenaPlugin.Log.LogInfo($"Waves: {go.name} sits on its perch (wander stopped: {(wound.Count > 0 ? string.Join(", ", wound) : "none found")})");
    }

    /// <summary>
    /// A barnacle's tongues, read once from its prefab's tongue module: each tongue's start and direction in the
    /// prefab's axes, the scan distance, the hit mask and whether any tongue reaches for air.
    /// </summary>
    static Reach ReachOf(GameObject prefab)
    {
        if (reaches.TryGetValue(prefab, out Reach r)) return r;

        r = new Reach();
        var module = prefab.GetComponentInChildren<DEN_Barnacle>(true)?.tongueInterface
                     as Barnacle_Tongue_Interface_Module_Basic;
        // Without a tongue module the Reach has no tongues, a scan of 0 and mask -1. PlaceBarnacle
        // then keeps the first candidate that passes the height, room and distance checks.
        if (module != null)
        {
            r.scan = module.scanDistance;
            r.mask = (int)module.hitMask;
            Transform mob = prefab.transform;
            foreach (Barnacle_Tongue_Basic t in module.tongues)
            {
                if (t?.tongue == null) continue;
                // InverseTransformPoint removes the root's scale and Scale puts it back, so
                // offsets keep the prefab's own scale before Tripwires multiplies them by mult.
                r.from.Add(Vector3.Scale(mob.InverseTransformPoint(t.tongue.position), mob.localScale));
                r.dir.Add(mob.InverseTransformDirection(t.tongue.forward));
                r.air |= t.canReachForAir;
            }
        }
        reaches[prefab] = r;
        ArenaPlugin.Log.LogInfo($"Waves: {prefab.name}: {r.from.Count} tentacles, reach {r.scan} m, reach into the air: {r.air}");
        return r;
    }

    /// <summary>
    /// A barnacle's place: stick spots of the map first, else surfaces hit from the climb. A place wins when at least
    /// half its tongues cross the player's way; the best of the rest is kept as the fallback.
    /// </summary>
    static bool PlaceBarnacle(Reach r, float mult, List<Transform> stick, GameObject level, Transform entrance, Transform exit,
                              out Vector3 at, out Vector3 normal)
    {
        at = default; normal = Vector3.up;
        Pick pick = null;
        // looked restarts at 0 on each call, so every band width rescans the stick spots from the
        // start.
        int looked = 0;

        for (int i = 0; i < Rerolls && judged < MaxJudged; i++)
        {
            Transform give = null;
            while (give == null && looked < stick.Count)
            {
                Transform t = stick[looked++];
                if (Far(t.position) && InBand(t.position.y, 1f)) give = t;
            }

            Vector3 p, hit;
            if (give != null) { if (!Surface(give.position, give.forward, level, out p, out hit)) continue; }
            else
            {
                // no stick spot left: a surface hit by a ray from the climb, leaning upwards
                if (!Ray(Climb(entrance, exit), UnityEngine.Random.onUnitSphere + Vector3.up * 0.5f,
                         25f, level, out RaycastHit knock) || knock.distance <= 2f) continue;
                // Hits within 2 m of the climb point were skipped. The upward lean is not
                // normalized here; Ray normalizes it.
                p = knock.point; hit = knock.normal;
            }
            // Barnacles get no band slack here, unlike the 1 m used when picking stick spots.
            if (p.y <= minY || !InBand(p.y, 0f) || !room.Contains(p) || !Far(p)) continue;

            Pick serve = new Pick { at = p, normal = hit, spot = give };
            judged++;
            serve.good = Tripwires(r, mult, p, hit, entrance, exit, out serve.near, out serve.length, out serve.score);

            // At least half the tongues must cross: 3 or 4 tongues need 2. A failing spot replaces
            // the fallback when more of its tongues cross, or, on a tie, when it has more total
            // reach.
            if (r.from.Count == 0 || (serve.good > 0 && serve.good * 2 >= r.from.Count)) { if (pick == null || serve.score > pick.score) pick = serve; }
            else if (fallback == null || serve.good > fallback.good || (serve.good == fallback.good && serve.length > fallback.length))
                fallback = serve;
        }
        if (pick == null) return false;
        at = pick.at; normal = pick.normal;
        if (pick.spot != null) stick.Remove(pick.spot);

        ArenaPlugin.Log.LogInfo($"Waves: barnacle at {at}: {pick.good}/{r.from.Count} tentacles across your way, nearest {pick.near:0.#} m off the climb, score {pick.score:0.#} ({judged} places judged)");
        return true;
    }

    /// <summary>
    /// How many of a barnacle's tongues, placed at the spot, cross the player's way: a tongue counts when it reaches
    /// far enough, comes near the climb, runs mostly through open space and is seen from the way.
    /// The body must also see the way within its cone, else none count.
    /// </summary>
    static int Tripwires(Reach r, float mult, Vector3 at, Vector3 normal,
                         Transform entrance, Transform exit, out float near, out float length, out float score)
    {
        near = float.MaxValue; length = 0; score = 0;
        Quaternion rot = Spawner.StickRotation(normal);     // the mob's rotation at this spot
        // The way points sit 1 m above the entrance, the exit, the player and five evenly spaced
        // climb points.
        var way = new List<Vector3>                         // the entrance, the exit, the player and points along the climb
        {
            entrance.position + Vector3.up,
            exit.position + Vector3.up,
            youAt + Vector3.up
        };
        for (int i = 0; i < WaySteps; i++)
            way.Add(Vector3.Lerp(entrance.position, exit.position, (i + 0.5f) / WaySteps) + Vector3.up);

        int crossing = 0;
        for (int i = 0; i < r.from.Count; i++)
        {
            Vector3 o = at + rot * (r.from[i] * mult);
            Vector3 d = rot * r.dir[i];
            // the tongue ends at the first hit, else at its full reach if it reaches for air
            float reach = FirstHit(o, d, r.scan, r.mask, out float hit) ? hit : (r.air ? r.scan : 0f);
            // Every tongue's reach adds to length, whether it counts or not; the fallback compares
            // by it.
            length += reach;
            // With a scan of 20, a tongue must reach at least 6 m.
            if (reach < r.scan * MinReach) continue;           // too short
            if (SegmentGap(o, o + d * reach, entrance.position, exit.position) > MaxGap) continue;

            float open = Open(o, d, reach);
            if (open < OpenShare) continue;

            if (LineSeen(o, d, reach, way))
            {
                crossing++;
                near = Mathf.Min(near, SegmentGap(o, o + d * reach, entrance.position, exit.position));
                score += reach * open - SegmentGap(o, o + d * reach, entrance.position, exit.position);
            }
        }
        if (crossing == 0) return 0;

        // The body is tested half a size unit out from the surface. A way point counts only within
        // scan range, under 70 degrees from the normal and in clear view.
        Vector3 body = at + normal * 0.5f * mult;
        foreach (Vector3 w in way)
            if ((w - body).magnitude <= r.scan && Vector3.Angle(w - body, normal) < BodyCone && Sees(body, w))
                return crossing;

        // score is cleared here, but near and length keep their values.
        score = 0;
        return 0;
    }

    /// <summary>The share of sample points along a tongue that are open space.</summary>
    static float Open(Vector3 o, Vector3 d, float dist)
    {
        int n = 0, holes = 0;
        // Samples are taken every 2 m, from 2 m up to 1 m short of the end. A 10 m tongue is
        // sampled at 2, 4, 6 and 8 m; a tongue of 3 m or less has no samples and scores 0.
        for (float along = LineStep; along < dist - 1f; along += LineStep)
        {
            n++;
            if (Fits(o + d * along)) holes++;
        }
        return n > 0 ? holes / (float)n : 0;
    }

    /// <summary>No solid collider within the sample radius.</summary>
    static bool Fits(Vector3 p)
    {
        int n = Physics.OverlapSphereNonAlloc(p, BodyFits, overlaps, -1, QueryTriggerInteraction.Ignore);
        // A full buffer may hide further colliders, so it counts as blocked.
        if (n >= overlaps.Length) return false;
        for (int i = 0; i < n; i++) if (Solid(overlaps[i])) return false;
        return true;
    }

    /// <summary>Whether any of three points along a tongue sees any point of the way.</summary>
    static bool LineSeen(Vector3 o, Vector3 d, float dist, List<Vector3> way)
    {
        foreach (float frac in new[] { 0.5f, 0.25f, 0.75f })
        {
            Vector3 tip = o + d * (dist * frac);
            foreach (Vector3 w in way) if (Sees(tip, w)) return true;
        }
        return false;
    }

    /// <summary>
    /// Whether no solid collider lies between two points; backfaces count as hits.
    /// </summary>
    static bool Sees(Vector3 a, Vector3 b)
    {
        bool was = Physics.queriesHitBackfaces;
        // This is a global physics setting, put back in finally even when a query throws.
        Physics.queriesHitBackfaces = true;
        try
        {
            Vector3 way = b - a;
            foreach (RaycastHit h in Physics.RaycastAll(a, way.normalized, way.magnitude, -1, QueryTriggerInteraction.Ignore))
                if (Solid(h.collider)) return false;
            return true;
        }
        finally { Physics.queriesHitBackfaces = was; }
    }

    /// <summary>Static geometry: no rigidbody, no mob and no player.</summary>
    static bool Solid(Collider c) => c.attachedRigidbody == null
        && c.GetComponentInParent<GameEntity>() == null
        && c.GetComponentInParent<ENT_Player>() == null;

    /// <summary>The distance to the first hit along the ray that is neither a mob nor the player, else false.</summary>
    static bool FirstHit(Vector3 from, Vector3 dir, float dist, int mask, out float at)
    {
        Transform me = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null;
        foreach (RaycastHit h in Physics.RaycastAll(from, dir, dist, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            // Unlike Solid, colliders with a rigidbody still stop the tongue here.
            if (h.collider.GetComponentInParent<GameEntity>() != null) continue;
            if (me != null && h.collider.transform.IsChildOf(me)) continue;
            at = h.distance;
            return true;
        }
        at = 0; return false;
    }

    /// <summary>The shortest distance between two line segments.</summary>
    static float SegmentGap(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        Vector3 u = b - a, v = d - c, w = a - c;
        float uu = Vector3.Dot(u, u), vv = Vector3.Dot(v, v), uv = Vector3.Dot(u, v), uw = Vector3.Dot(u, w), vw = Vector3.Dot(v, w);
        float den = uu * vv - uv * uv;
        // Squared lengths under 1e-6 count as a point, and parallel segments fall back to s = 0. s
        // is then recomputed from the clamped t so both points stay on their segments.
        float s = den > 1e-6f ? Mathf.Clamp01((uv * vw - vv * uw) / den) : 0;
        float t = vv > 1e-6f ? Mathf.Clamp01((uv * s + vw) / vv) : 0;
        s = uu > 1e-6f ? Mathf.Clamp01((uv * t - uw) / uu) : 0;
        return Vector3.Distance(a + u * s, c + v * t);
    }

    /// <summary>
    /// The map's surface at a spot: first behind it along its facing, else the nearest hit of six axis rays; false when none.
    /// </summary>
    static bool Surface(Vector3 p, Vector3 forward, GameObject level, out Vector3 at, out Vector3 normal)
    {
        at = p; normal = forward;
        // The probe starts 0.5 m in front of the spot and runs 2 m back, so a surface up to 1.5 m
        // behind the spot is found.
        if (Ray(p + forward * 0.5f, -forward, 2f, level, out var cover))
        {
            at = cover.point; normal = cover.normal;
            return true;
        }

        Vector3[] dirs = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
        RaycastHit best = default;
        bool any = false;
        foreach (Vector3 dir in dirs)
            if (Ray(p, dir, 3f, level, out var h))
                if (!any || h.distance < best.distance) { best = h; any = true; }
        if (any) { at = best.point; normal = best.normal; }
        return any;
    }

    /// <summary>
    /// A random point on the climb between entrance and exit, within the part of it that lies in the current band.
    /// </summary>
    static Vector3 Climb(Transform entrance, Transform exit)
    {
        // Band heights become fractions along the climb, clamped to 0..1. An entrance at 0, an
        // exit at 40 and a band of 10 to 20 give 0.25 to 0.5; a flat climb gives 0 for both.
        float lo = Mathf.InverseLerp(entrance.position.y, exit.position.y, bandLo);
        float hi = Mathf.InverseLerp(entrance.position.y, exit.position.y, bandHi);
        // The swap handles an exit lower than the entrance.
        if (lo > hi) (lo, hi) = (hi, lo);
        // This keeps the point off the last 5% at either end; a band wholly above or below the
        // climb collapses to one end.
        lo = Mathf.Clamp(lo, 0.05f, 0.95f);
        hi = Mathf.Clamp(hi, lo, 0.95f);

        return Vector3.Lerp(entrance.position, exit.position, UnityEngine.Random.Range(lo, hi)) + Vector3.up * 0.5f;
    }

    /// <summary>
    /// Whether a spot is behind or inside a wall as seen from points along the climb: more than half the
    /// lines towards them first meet the front face of solid geometry.
    /// </summary>
    internal static bool Boxed(Vector3 p, Transform entrance, Transform exit)
    {
        var towards = new Vector3[BoxLooks];
        for (int i = 0; i < BoxLooks; i++)
            towards[i] = Vector3.Lerp(entrance.position, exit.position, (i + 0.5f) / BoxLooks) + Vector3.up;
        return Boxed(p, towards);
    }

    internal static bool Boxed(Vector3 p, Vector3[] towards)
    {
        bool was = Physics.queriesHitBackfaces;
        Physics.queriesHitBackfaces = true;
        try
        {
            int shut = 0, count = 0;
            foreach (Vector3 side in towards)
            {
                Vector3 way = side - p;
                float dist = way.magnitude;
                if (dist < 0.5f) continue;                      // the target is on the spot: nothing to count
                count++;

                foreach (RaycastHit h in Physics.RaycastAll(p, way / dist, dist, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                {
                    // rigidbodies and mobs are skipped
                    if (h.rigidbody != null || h.collider.GetComponentInParent<GameEntity>() != null) continue;
                    // nearest solid hit: a backface means the line leaves a surface from inside, which does not shut it
                    if (Vector3.Dot(h.normal, way) >= 0f) break;
                    // A line counts as shut only when its nearest solid hit has a normal pointing
                    // against the line, a face turned towards the spot; a face turned away from the
                    // spot ends the line without counting.
                    shut++;
                    break;
                }
            }
            // At least three of five counted lines must be shut; when every target lies within 0.5
            // m of the spot nothing is counted and the spot is never boxed.
            return count > 0 && shut * 2 > count;
        }
        finally { Physics.queriesHitBackfaces = was; }
    }

    /// <summary>The nearest hit that is not a mob; true only when it belongs to the level.</summary>
    static bool Ray(Vector3 from, Vector3 dir, float dist, GameObject level, out RaycastHit hit)
    {
        foreach (RaycastHit h in Physics.RaycastAll(from, dir.normalized, dist, -1, QueryTriggerInteraction.Ignore)
                                         .OrderBy(h => h.distance))
        {
            if (h.collider.GetComponentInParent<GameEntity>() != null) continue;
            hit = h;
            // hit is filled even when false. A first hit outside the level, the player included,
            // ends the search.
            return h.collider.transform.IsChildOf(level.transform);
        }
        hit = default;
        return false;
    }
}
