/*
 * Spawns numbered waves of sized mobs into a level and polices them while the wave runs. Start
 * clears the shared static state, measures the room, records the player position and the mass
 * height, then asks PlaceAway for a spot for each mob. PlaceAway relaxes the keep-off distance and
 * widens a height band, while Place hands off to barnacle, hopper or generic placement. Spawned
 * mobs are tracked in alive, tier and kind, and a share of the largest size is made elite. Each
 * Tick call lifts elites that sink near the mass to a new spot above it and kills mobs that stay
 * outside the room.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using WKMapLoader;
using Object = UnityEngine.Object;

namespace QuameNix
{
    internal static class Waves
    {
        /// <summary>
        /// Mobs of the current wave. Done and Left read it, and Rescue swaps a respawned copy into
        /// the same index.
        /// </summary>
        static readonly List<GameEntity> alive = new List<GameEntity>();

        /// <summary>
        /// Subset of alive picked by Elites; Tick checks only these against the mass.
        /// </summary>
        static readonly List<GameEntity> elites = new List<GameEntity>();
        /// <summary>
        /// Size multiplier of each spawned entity; Elites picks only among those with the largest
        /// value.
        /// </summary>
        static readonly Dictionary<GameEntity, float> tier = new Dictionary<GameEntity, float>();
        /// <summary>
        /// Elite count is floor(n * 0.3) but at least 1: 10 mobs give 3 elites and 3 mobs give 1.
        /// Fewer are picked if the top size has fewer members.
        /// </summary>
        const float EliteShare = 0.3f;

        /// <summary>
        /// Start accepts wave indices 0 to Count - 1.
        /// </summary>
        public static int Count {get {return SmallRooms.Length;}}

        public static int MiniCount {get {return MiniBossWaves.Length;}}

        /// <summary>
        /// One row per room wave, each group being (count, mob id, size id). Start resolves the ids
        /// with First against SizedMobs.Mobs and SizedMobs.Sizes, so an id with no match throws.
        /// </summary>
        static readonly Group[][] SmallRooms = new[]
        {
            new[] {new Group(3, "hopper", "s"), new Group(2, "bloodbug", "s")},
            new[] {new Group(4, "hopper", "s"), new Group(2, "bloodbug", "m"), new Group(2, "barnacle", "m")},
            new[] {new Group(3, "hopper", "l"), new Group(3, "bloodbug", "m"), new Group(2, "barnacle", "l"), new Group(2, "drone", "s")},
            new[] {new Group(3, "hopper", "xl"), new Group(3, "bloodbug", "l"), new Group(2, "drone", "m"), new Group(2, "barnacle", "l")},
            new[] {new Group(4, "hopper", "l"), new Group(3, "bloodbug", "xl"), new Group(3, "barnacle", "xl")},
            new[] {new Group(4, "hopper", "xl"), new Group(4, "bloodbug", "xl"), new Group(2, "barnacle", "xxl"), new Group(3, "drone", "l")},
        };

        static readonly Group[][] MiniBossWaves = new[]
        {
            new[] {new Group(4, "hopper", "m"), new Group(3, "bloodbug", "s")},
            new[] {new Group(2, "barnacle", "l"), new Group(3, "bloodbug", "l"), new Group(2, "drone", "m")},
        };

        /// <summary>
        /// Count n of one mob id at one size id.
        /// </summary>
        class Group
        {
            public string mob;
            public string size;
            public int n;
            public Group(int n, string mob, string size) {this.n = n; this.mob = mob; this.size = size;}
        }

        /// <summary>
        /// Current minimum distance from youAt that Far demands. PlaceAway lowers it from KeepOff
        /// by KeepOffStep, giving 12, 9, 6, 3 and 0 m.
        /// </summary>
        static float keepOff;

        /// <summary>
        /// Player position taken at wave start or at rescue time, used by Far and by the log lines.
        /// </summary>
        static Vector3 youAt;
        const float KeepOff = 12f;

        const float KeepOffStep = 3f;

        /// <summary>
        /// Time.time at which an entity was first seen outside room; the entry is dropped as soon
        /// as it is back inside.
        /// </summary>
        static readonly Dictionary<GameEntity, float> outSince = new Dictionary<GameEntity, float>();
        /// <summary>
        /// Seconds a mob may stay outside the room before Tick kills it. SightOf also uses it as
        /// the sight distance when a prefab has none.
        /// </summary>
        const float OutFor = 10f;

        /// <summary>
        /// What each entity was spawned from, so Rescue can build a fresh copy of it.
        /// </summary>
        static readonly Dictionary<GameEntity, Kind> kind = new Dictionary<GameEntity, Kind>();
        const float OutMargin = 1f;

        /// <summary>
        /// Room bounds from Measure. Spots, barnacle places and Tick's out-of-room check are all
        /// tested against it.
        /// </summary>
        static Bounds room;
        const float AboveMass = 3f;

        /// <summary>
        /// Mass.Top as read at wave start. Start's floor for placement is 3 m (AboveMass) above it.
        /// </summary>
        static float massTop;

        /// <summary>
        /// Lowest allowed placement height. It is reset before each placement to mass top +
        /// AboveMass + size multiplier, so bigger sizes start higher.
        /// </summary>
        static float minY;
        /// <summary>
        /// Level of the running wave; Reset nulls it, which makes Rescue fall back to Unelite.
        /// </summary>
        static GameObject lvl;

        /// <summary>
        /// Entrance transform kept for Rescue. Its position also stands in for the player when no
        /// player object exists.
        /// </summary>
        static Transform from;

        static Transform to;
        /// <summary>
        /// An elite whose y is less than 0.5 m above Mass.Top gets rescued.
        /// </summary>
        const float RescueAt = 0.5f;

        class Kind
        {
            public SizedMobs.Mob mob;
            public SizedMobs.Size size;
            public GameObject prefab;
            public GameObject go;
        }

        /// <summary>
        /// An index out of range yields a null wave, so Start returns 0 and no elites are picked.
        /// The log label is 1-based.
        /// </summary>
        public static int Start(int w, GameObject level, Transform entrance, Transform exit)
        {
            return Elites(Start(w >= 0 && w < SmallRooms.Length ? SmallRooms[w] : null, $"room wave {w + 1}", level, entrance, exit));
        }

        public static int StartMini(int w, GameObject level, Transform entrance, Transform exit)
        {
            return Elites(Start(w >= 0 && w < MiniBossWaves.Length ? MiniBossWaves[w] : null, $"mini-boss wave {w + 1}", level, entrance, exit));
        }

        /// <summary>
        /// Picks elites at random from the alive mobs that share the largest size multiplier.
        /// Ordering by Random.value shuffles them before Take. The count n is the number spawned,
        /// not the number in the top tier.
        /// </summary>
        static int Elites(int n)
        {
            if (n == 0) return 0;
            var top = tier.Count > 0 ? tier.Values.Max() : 0f;
            var elite = alive.Where(e => e != null && tier.TryGetValue(e, out var t) && t == top)
                .OrderBy(_ => Random.value).Take(Mathf.Max(1, Mathf.FloorToInt(n * EliteShare))).ToList();
            elites.AddRange(elite);
            foreach (var c in elite) HpBars.SetElite(c, true);
            ArenaPlugin.Log.LogInfo("Waves: elites " + string.Join(", ", elite.Select(e => e.name)));
            return n;
        }

        static bool Far(Vector3 p)
        {
            return Vector3.Distance(p, youAt) >= keepOff;
        }

        /// <summary>
        /// Clears every tracking collection before the null check, so an invalid wave leaves Done
        /// true. The stick and free spot lists are built once here and shrink as placements consume
        /// spots, so no two mobs share a marker.
        /// </summary>
        static int Start(Group[] wave, string what, GameObject level, Transform entrance, Transform exit)
        {
            alive.Clear();
            elites.Clear();
            tier.Clear();
            outSince.Clear();
            kind.Clear();
            if (wave == null || level == null) return 0;
            room = Measure(level, entrance, exit);
            // These Spots calls filter with minY = mass top + AboveMass only; the per-mob size is
            // added inside the loop.
            massTop = Mass.Top;
            minY = massTop + AboveMass;
            var you = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : entrance.position;
            lvl = level;
            from = entrance;
            to = exit;
            youAt = you;
            var stick = Spots(level, "arena_spot_stick", you, high: true);
            var free = Spots(level, "arena_spot_free", you, high: false);
            foreach (var g in wave)
            {
                var mob = SizedMobs.Mobs.First(m => m.id == g.mob);
                var size = SizedMobs.Sizes.First(s => s.id == g.size);
                var prefab = Spawner.Prefab(mob.prefab);
                if (prefab == null)
                {
                    ArenaPlugin.Log.LogWarning("Waves: no '" + mob.prefab + "'");
                    continue;
                }

                // Any prefab with a DEN_Barnacle component below it is placed as a sticking mob;
                // hoppers are the only walkers.
                var sticks = prefab.GetComponentInChildren<DEN_Barnacle>(true) != null;
                var walks = mob.id == "hopper";
                for (var n = 0; n < g.n; n++)
                {
                    minY = massTop + AboveMass + size.mult;
                    if (!PlaceAway(sticks, walks, prefab, size.mult, stick, free, level, entrance, exit, out var at, out var normal))
                    {
                        ArenaPlugin.Log.LogWarning("Waves: no spot for " + mob.title + " " + size.id);
                        continue;
                    }

                    // perched is set by PlaceAway only when a hopper got a real perch, so floor
                    // fallbacks keep their wandering.
                    var go = SizedMobs.Make(prefab, mob.title, size, at, normal, level.transform, false);
                    if (go != null && walks && perched) Sit(go);
                    // The entity may sit on the root or a child. If neither has one, the object
                    // stays in the level but is not tracked or counted.
                    var e = go?.GetComponent<GameEntity>() ?? go?.GetComponentInChildren<GameEntity>();
                    if (e != null)
                    {
                        alive.Add(e);
                        tier[e] = size.mult;
                        kind[e] = new Kind {mob = mob, size = size, prefab = prefab, go = go};
                    }
                }
            }

            ArenaPlugin.Log.LogInfo(string.Format("Waves: {0}: {1} mobs above {2:0.#} ({3} barnacle spots, {4} other spots left)", what, alive.Count, massTop + AboveMass, stick.Count, free.Count));
            return alive.Count;
        }

        public static bool Done
        {
            // True on an empty list, so a wave that spawned nothing counts as done.
            get {return alive.All(e => e == null || e.dead);}
        }

        public static int Left
        {
            get {return alive.Count(e => e != null && !e.dead);}
        }

        /// <summary>
        /// Clears the same collections as Start and nulls lvl. Later Rescue calls then only strip
        /// elite status.
        /// </summary>
        public static void Reset()
        {
            alive.Clear();
            elites.Clear();
            tier.Clear();
            outSince.Clear();
            kind.Clear();
            lvl = null;
        }

        /// <summary>
        /// Kills every live AIGameEntity in the scene that HpBars marks neither elite nor boss,
        /// whether or not it belongs to this wave.
        /// </summary>
        public static void KillFodder()
        {
            var n = 0;
            foreach (var e in Object.FindObjectsOfType<AIGameEntity>())
            {
                if (e == null || e.dead || HpBars.IsElite(e) || HpBars.IsBoss(e)) continue;
                e.Kill("");
                n++;
            }

            MapApi.Say("Killed " + n + " fodder, " + elites.Count(e => e != null && !e.dead) + " elites left");
        }

        /// <summary>
        /// Rescues run first and iterate over a copy, since Rescue replaces or removes entries in
        /// elites. The out-of-room pass starts a timer on the first tick outside and kills only
        /// later: a mob that leaves at t = 100 and is still out at t = 110 dies.
        /// </summary>
        public static void Tick()
        {
            var top = Mass.Top;
            foreach (var e in elites.Where(x => x != null && !x.dead && x.transform.position.y < top + RescueAt).ToList()) Rescue(e);
            foreach (var e in alive)
            {
                if (e == null || e.dead) continue;
                if (room.Contains(e.transform.position))
                {
                    outSince.Remove(e);
                    continue;
                }

                if (!outSince.TryGetValue(e, out var since)) {outSince[e] = Time.time; continue;}
                if (Time.time - since < OutFor) continue;
                ArenaPlugin.Log.LogInfo(string.Format("Waves: {0} out of the room for {1} s at {2}: killed", e.name, OutFor, e.transform.position));
                e.Kill("");
            }
        }

        /// <summary>
        /// Free spots already tested within one PlaceAway call. Later band and distance passes skip
        /// them, and PlaceAway clears the set.
        /// </summary>
        static HashSet<Transform> tried = new HashSet<Transform>();

        /// <summary>
        /// Sight distance per prefab, filled by SightOf.
        /// </summary>
        static Dictionary<GameObject, float> sights = new Dictionary<GameObject, float>();

        /// <summary>
        /// Respawns an elite as a fresh copy placed above the current mass and carries over its
        /// health fraction, then destroys the old object. If there is no level, no kind entry, no
        /// spot or no entity on the copy, it only strips elite status. The mob is then no longer in
        /// elites and Tick stops trying each frame.
        /// </summary>
        static void Rescue(GameEntity e)
        {
            if (lvl == null || !kind.TryGetValue(e, out var k) || k.prefab == null) {Unelite(e); return;}
            minY = Mass.Top + AboveMass + k.size.mult;
            var you = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform.position : from.position;
            youAt = you;
            var sticks = k.prefab.GetComponentInChildren<DEN_Barnacle>(true) != null;
            var stick = sticks ? Spots(lvl, "arena_spot_stick", you, high: true) : new List<Transform>();
            var free = sticks ? new List<Transform>() : Spots(lvl, "arena_spot_free", you, high: false);
            if (!PlaceAway(sticks, k.mob.id == "hopper", k.prefab, k.size.mult, stick, free, lvl, from, to, out var at, out var normal)) {Unelite(e); return;}
            // Health is carried as a fraction: 30 of 60 gives 0.5, so a copy with 80 max gets 40.
            // The floor of 0.1 keeps the copy from spawning at zero.
            var health = e.maxHealth > 0f ? Mathf.Clamp01(e.health / e.maxHealth) : 1f;
            var go = SizedMobs.Make(k.prefab, k.mob.title, k.size, at, normal, lvl.transform, false);
            if (go != null && k.mob.id == "hopper" && perched) Sit(go);
            var manAt = go?.GetComponent<GameEntity>() ?? go?.GetComponentInChildren<GameEntity>();
            if (manAt == null)
            {
                if (go != null) Object.Destroy(go);
                Unelite(e);
                return;
            }

            manAt.health = Mathf.Max(manAt.maxHealth * health, 0.1f);
            HpBars.SetElite(manAt, true);
            // The copy takes the old entity's index in alive and elites. Its tier and kind entries
            // are added before the old ones are removed.
            alive[alive.IndexOf(e)] = manAt;
            elites[elites.IndexOf(e)] = manAt;
            tier[manAt] = tier.TryGetValue(e, out var t) ? t : k.size.mult;
            kind[manAt] = new Kind {mob = k.mob, size = k.size, prefab = k.prefab, go = go};
            tier.Remove(e);
            kind.Remove(e);
            outSince.Remove(e);
            Object.Destroy(k.go != null ? k.go : e.gameObject);
            ArenaPlugin.Log.LogInfo(string.Format("Waves: elite {0} reached the mass: moved up to {1}", manAt.name, at));
        }

        static void Unelite(GameEntity e)
        {
            elites.Remove(e);
            HpBars.SetElite(e, false);
            ArenaPlugin.Log.LogInfo(string.Format("Waves: elite {0} reached the mass, no spot above it: the mass can take it", e.name));
        }

        /// <summary>
        /// Bounding box of all solid colliders in the level that are not part of an entity. If
        /// there are none, a 20 m cube at the level origin is used. The height is clipped to the
        /// span between entrance and exit when that span exceeds 2 m. Expand(2) adds 1 m on each
        /// side. Example: box y -5..40 with entrance 0 and exit 30 becomes 0..30, then -1..31.
        /// </summary>
        internal static Bounds Measure(GameObject level, Transform entrance, Transform exit)
        {
            var cols = level.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger && c.GetComponentInParent<GameEntity>() == null).ToList();
            var b = cols.Count > 0 ? cols[0].bounds : new Bounds(level.transform.position, Vector3.one * 20f);
            foreach (var c in cols) b.Encapsulate(c.bounds);
            var lo = Mathf.Max(b.min.y, Mathf.Min(entrance.position.y, exit.position.y));
            var hi = Mathf.Min(b.max.y, Mathf.Max(entrance.position.y, exit.position.y));
            if (hi > lo + 2f) b.SetMinMax(new Vector3(b.min.x, lo, b.min.z), new Vector3(b.max.x, hi, b.max.z));
            b.Expand(2f);
            return b;
        }

        const float HighJitter = 3f;

        /// <summary>
        /// Marker transforms with the given name, including inactive ones, that lie above minY and
        /// inside room. Markers above the player come first. High lists then go tallest first, with
        /// up to 3 m of jitter mixing near-equal heights; other lists are shuffled.
        /// </summary>
        static List<Transform> Spots(GameObject level, string name, Vector3 you, bool high)
        {
            return level.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == name && t.position.y > minY && room.Contains(t.position))
                .OrderBy(t => t.position.y > you.y ? 0 : 1) // above you first
                .ThenBy(t => high ? -(t.position.y + Random.Range(0f, HighJitter)) : Random.value)
                .ToList();
        }

        /// <summary>
        /// Band fractions of the height above minY: hoppers use 0 to 0.2, sticking mobs 0.8 to 1,
        /// all others 0.2 to 0.8.
        /// </summary>
        const float WalkTop = 0.2f;

        const float FlyTop = 0.8f;

        const int BandSteps = 5;

        /// <summary>
        /// Current widening step, read by PlaceHopper to update the fallback only on the unwidened
        /// pass.
        /// </summary>
        static int curW;
        const int Ring = 8;

        const int ClimbLooks = 5;

        static float bandLo;

        static float bandHi;

        /// <summary>
        /// The locals from and to are band fractions, not the static transforms. Height h runs from
        /// minY to 1 m under the room top, but is at least 2 m. Example: minY 10 and room top 51
        /// give h = 40, so a generic mob gets 18..42. Widen 0.2 turns that into 10..50, and widen 1
        /// always spans the full height.
        /// </summary>
        static void Band(bool sticks, bool walks, float widen)
        {
            var from = sticks ? FlyTop : walks ? 0f : WalkTop;
            var to = sticks ? 1f : walks ? WalkTop : FlyTop;
            var h = Mathf.Max(room.max.y - 1f, minY + 2f) - minY;
            bandLo = minY + h * Mathf.Max(0f, from - widen);
            bandHi = minY + h * Mathf.Min(1f, to + widen);
        }

        static bool InBand(float y, float slack)
        {
            return y >= bandLo - slack && y <= bandHi + slack;
        }

        /// <summary>
        /// Up to 30 Place attempts: five keep-off distances, each with six band widths from 0 to 1.
        /// PlaceHopper and PlaceBarnacle record their best rejected candidate in fallback. If
        /// nothing passes, that candidate is used and its spot is consumed. Generic mobs never set
        /// fallback, so for them this returns false.
        /// </summary>
        static bool PlaceAway(bool sticks, bool walks, GameObject prefab, float mult, List<Transform> stick, List<Transform> free, GameObject level, Transform entrance, Transform exit, out Vector3 at, out Vector3 normal)
        {
            at = default;
            normal = Vector3.up;
            fallback = null;
            perched = false;
            tried.Clear();
            keepOff = KeepOff;
            while (keepOff >= 0f)
            {
                // Widen the band step by step, above and below.
                for (curW = 0; curW <= BandSteps; curW++)
                {
                    Band(sticks, walks, curW / (float) BandSteps);
                    if (Place(sticks, walks, prefab, mult, stick, free, level, entrance, exit, out at, out normal))
                    {
                        if (keepOff < KeepOff || curW > 0)
                            ArenaPlugin.Log.LogInfo(string.Format("Waves: no spot {0} m off you in the band, took one {1:0.#} m off at {2:0.#} (band widened {3}/{4})", KeepOff, Vector3.Distance(at, youAt), at.y, curW, BandSteps));
                        perched = walks;
                        return true;
                    }
                }

                keepOff -= KeepOffStep;
            }

            if (fallback == null) return false;
            at = fallback.at;
            normal = fallback.normal;
            if (fallback.spot != null) (sticks ? stick : free).Remove(fallback.spot);
            if (sticks) ArenaPlugin.Log.LogWarning(string.Format("Waves: no barnacle place passed the tentacle check, took the best: {0} tentacles, {1:0.#} m of reach in all", fallback.good, fallback.length));
            else ArenaPlugin.Log.LogInfo(string.Format("Waves: no hopper perch, took a floor spot at {0}", at));
            return true;
        }

        /// <summary>
        /// Sets every wanderDistance field found by reflection on the denizen's AI state components
        /// to 0. Components without that field are skipped.
        /// </summary>
        static void Sit(GameObject go)
        {
            var den = go.GetComponent<DEN_BasicDenizen>() ?? go.GetComponentInChildren<DEN_BasicDenizen>();
            if (den?.aiStateComponents == null) return;
            var n = new List<string>();
            foreach (var c in den.aiStateComponents)
            {
                var t = Traverse.Create(c).Field("wanderDistance");
                if (!t.FieldExists()) continue;
                t.SetValue(0f);
                n.Add(c.GetType().Name);
            }

            ArenaPlugin.Log.LogInfo("Waves: " + go.name + " sits on its perch (wander stopped: " + (n.Count > 0 ? string.Join(", ", n) : "none found") + ")");
        }

        const float PerchShare = 0.5f;

        /// <summary>
        /// Ring radius per size unit in Perch. PlaceHopper also uses it as the minimum normal.y, so
        /// hits on slopes steeper than about 53 degrees are rejected.
        /// </summary>
        const float PerchRadius = 0.6f;

        /// <summary>
        /// Perch needs at least this many of the 8 ring directions to end in a sheer drop.
        /// </summary>
        const float DropMin = 2f;

        /// <summary>
        /// Generic mobs take the first free marker that is far enough and within 1.5 m of the band,
        /// and the marker is removed from the list. When none is left, a point up to 12 m sideways
        /// from the climb is used, stopping 1.5 m short of any wall. The returned position is 1 m
        /// below the chosen point.
        /// </summary>
        static bool Place(bool sticks, bool walks, GameObject prefab, float mult, List<Transform> stick, List<Transform> free, GameObject level, Transform entrance, Transform exit, out Vector3 at, out Vector3 normal)
        {
            at = default;
            normal = Vector3.up;
            if (sticks) return PlaceBarnacle(ReachOf(prefab), mult, stick, level, entrance, exit, out at, out normal);
            if (walks) return PlaceHopper(SightOf(prefab) * mult, mult, free, level, entrance, exit, out at, out normal);
            for (var tries = 0; tries < 40; tries++)
            {
                Vector3 p;
                var i = free.FindIndex(t => Far(t.position) && InBand(t.position.y, 1.5f));
                if (i >= 0)
                {
                    p = free[i].position;
                    free.RemoveAt(i);
                }
                else
                {
                    var onTops = Climb(entrance, exit);
                    var dir = Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up).normalized;
                    // stop short of the wall
                    var dist = Ray(onTops, dir, KeepOff, level, out var wall) ? wall.distance - 1.5f : KeepOff;
                    if (dist < 1f) continue;
                    p = onTops + dir * Random.Range(1f, dist);
                }

                if (p.y <= minY || !Far(p) || !InBand(p.y, 1.5f)) continue;
                at = p - Vector3.up;
                return true;
            }

            return false;
        }

        static bool perched;

        const float MinReach = 0.5f;

        const int Rerolls = 30;

        /// <summary>
        /// Reads the sight distance from the prefab's AIGameEntity, falls back to OutFor (10 m),
        /// and caches the result. Place scales it by the size multiplier.
        /// </summary>
        static float SightOf(GameObject prefab)
        {
            if (sights.TryGetValue(prefab, out var s)) return s;
            var ent = prefab.GetComponentInChildren<AIGameEntity>(true);
            s = ent?.sight != null && ent.sight.sightDistance > 0f ? ent.sight.sightDistance : OutFor;
            sights[prefab] = s;
            ArenaPlugin.Log.LogInfo(string.Format("Waves: {0} sees {1} m", prefab.name, s));
            return s;
        }

        /// <summary>
        /// Each of 30 rerolls finds a floor hit, either under an untried free marker or along rays
        /// from the climb. The hit must face up, lie above minY, be within 0.5 m of the band and be
        /// far from the player. Candidates that pass Perch compete on score. The others may become
        /// the fallback, but only on the unwidened pass. Only the winning marker is removed from
        /// free.
        /// </summary>
        static bool PlaceHopper(float sight, float mult, List<Transform> free, GameObject level, Transform entrance, Transform exit, out Vector3 at, out Vector3 normal)
        {
            at = default;
            normal = Vector3.up;
            Pick best = null;
            for (var tries = 0; tries < Rerolls; tries++)
            {
                // even rolls drop onto the floor beside the climb, odd ones look any way from it
                var spot = free.FirstOrDefault(t => !tried.Contains(t) && Far(t.position) && InBand(t.position.y, 1.5f));
                RaycastHit d;
                if (spot != null)
                {
                    tried.Add(spot);
                    if (!Ray(spot.position + Vector3.up * 0.5f, Vector3.down, 15f, level, out d)) continue;
                }
                else if (tries % 2 == 0)
                {
                    var onTops = Climb(entrance, exit);
                    var dir = Vector3.ProjectOnPlane(Random.onUnitSphere, Vector3.up).normalized;
                    var dist = Ray(onTops, dir, KeepOff, level, out var wall) ? wall.distance - 1f : KeepOff;
                    if (dist < 1f) continue;
                    if (!Ray(onTops + dir * Random.Range(1f, dist), Vector3.down, 15f, level, out d)) continue;
                }
                else
                {
                    if (!Ray(Climb(entrance, exit), Random.onUnitSphere, 20f, level, out d)) continue;
                }

                if (d.normal.y <= PerchRadius || d.point.y <= minY || !InBand(d.point.y, 0.5f) || !Far(d.point)) continue;
                var p = new Pick {at = d.point, normal = d.normal, spot = spot};
                if (Perch(d.point, mult, sight, level, entrance, exit, out p.good, out p.score))
                {
                    if (best == null || p.score > best.score) best = p;
                    continue;
                }

                if (fallback == null || (curW == 0 && p.score > fallback.score)) fallback = p;
            }

            if (best == null) return false;
            at = best.at;
            normal = best.normal;
            if (best.spot != null) free.Remove(best.spot);
            ArenaPlugin.Log.LogInfo(string.Format("Waves: hopper perch at {0}: {1}/{2} sides drop or wall, score {3:0.##}", at, best.good, Ring, best.score));
            return true;
        }

        /// <summary>
        /// Probes 8 directions, 45 degrees apart, at 0.3 * mult height. A short horizontal hit
        /// counts as a wall. A ring point with no ground within 0.3 * mult + 2 m below counts as a
        /// drop, and more than 4 open sides fail at once. Then the head sphere must be clear, at
        /// least one of five climb points must be in sight range with no level geometry in the way,
        /// and at least 2 drops are required. Score is shut/8 times seen/5, so 6 shut sides and 3
        /// seen points give 0.45.
        /// </summary>
        static bool Perch(Vector3 p, float mult, float sight, GameObject level, Transform entrance, Transform exit, out int shut, out float score)
        {
            shut = 0;
            score = 0f;
            var sees = 0;
            var open = 0;
            var lo = PerchRadius * mult;
            var at = Vector3.up * 0.3f * mult;
            for (var i = 0; i < Ring; i++)
            {
                var outward = Quaternion.Euler(0f, 360f * i / Ring, 0f) * Vector3.forward;
                if (Physics.Raycast(p + at, outward, lo, -1, QueryTriggerInteraction.Ignore)) {shut++; continue;} // a wall stands there
                if (!Physics.Raycast(p + at + outward * lo, Vector3.down, at.y + 2f, -1, QueryTriggerInteraction.Ignore)) {shut++; sees++; continue;} // a sheer drop is as good as a wall
                if (++open > 4) return false; // too open all around: no perch here
            }

            if (sees < DropMin) return false;
            var head = 0.4f * mult;
            if (Physics.CheckSphere(p + Vector3.up * (head + 0.1f), head * 0.75f, -1, QueryTriggerInteraction.Ignore)) return false;
            var eye = p + Vector3.up * 0.5f * mult;
            var caught = 0;
            for (var i = 0; i < ClimbLooks; i++)
            {
                // Samples lie at 10, 30, 50, 70 and 90 percent of the entrance-to-exit line, 1 m
                // up.
                var there = Vector3.Lerp(entrance.position, exit.position, (i + 0.5f) / ClimbLooks) + Vector3.up - eye;
                if (there.magnitude > sight || Ray(eye, there, there.magnitude, level, out _)) continue;
                caught++;
            }

            score = shut / (float) Ring * caught / ClimbLooks;
            return shut >= 4 && caught > 0;
        }

        /// <summary>
        /// Candidate place. good holds counted tentacles for barnacles and shut sides for hoppers.
        /// near, length and score rank the candidates.
        /// </summary>
        class Pick
        {
            public Vector3 at;
            public Vector3 normal;
            public Transform spot;
            public int good;
            public float near;
            public float length;
            public float score;
        }

        /// <summary>
        /// Best rejected candidate of the current PlaceAway call, reset at its start.
        /// </summary>
        static Pick fallback;

        /// <summary>
        /// Tentacle layout of a barnacle prefab. Start points and directions are in the root's
        /// frame, scan is the reach and mask the hit layers; mask defaults to all layers.
        /// </summary>
        class Reach
        {
            public float scan;
            public bool air;
            public readonly List<Vector3> from = new List<Vector3>();
            public readonly List<Vector3> dir = new List<Vector3>();
            public int mask = -1;
        }

        static readonly Dictionary<GameObject, Reach> reaches = new Dictionary<GameObject, Reach>();

        /// <summary>
        /// Builds and caches the tentacle layout per prefab. If the tongue module is not
        /// Barnacle_Tongue_Interface_Module_Basic, the layout has no tentacles, and PlaceBarnacle
        /// then accepts any valid place. Start points keep the root's scale but not its position or
        /// rotation.
        /// </summary>
        static Reach ReachOf(GameObject prefab)
        {
            if (reaches.TryGetValue(prefab, out var r)) return r;
            r = new Reach();
            var t = prefab.GetComponentInChildren<DEN_Barnacle>(true)?.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
            if (t != null)
            {
                r.scan = t.scanDistance;
                r.mask = (int) t.hitMask;
                var root = prefab.transform;
                foreach (var tongue in t.tongues)
                {
                    if (tongue?.tongue == null) continue;
                    r.from.Add(Vector3.Scale(root.InverseTransformPoint(tongue.tongue.position), root.localScale));
                    r.dir.Add(root.InverseTransformDirection(tongue.tongue.forward));
                    r.air |= tongue.canReachForAir;
                }
            }

            reaches[prefab] = r;
            ArenaPlugin.Log.LogInfo(string.Format("Waves: {0}: {1} tentacles, reach {2} m, reach into the air: {3}", prefab.name, r.from.Count, r.scan, r.air));
            return r;
        }

        /// <summary>
        /// Walks the stick markers once per call, in list order, through the from index; this local
        /// from is not the static transform. After the markers run out, it casts upward-biased rays
        /// from the climb. A place passes when at least half the tentacles count: 3 tentacles need
        /// 2. Among passing places, the one whose tentacles come closest to the climb wins. The
        /// rest feed fallback by tentacle count, then by total reach.
        /// </summary>
        static bool PlaceBarnacle(Reach r, float mult, List<Transform> stick, GameObject level, Transform entrance, Transform exit, out Vector3 at, out Vector3 normal)
        {
            at = default;
            normal = Vector3.up;
            Pick best = null;
            var from = 0;
            for (var tries = 0; tries < Rerolls; tries++) // reroll until the tentacles line up with the place
            {
                Vector3 p;
                Vector3 n;
                Transform spot = null;
                while (spot == null && from < stick.Count)
                {
                    var cand = stick[from++];
                    if (Far(cand.position) && InBand(cand.position.y, 1f)) spot = cand;
                }

                if (spot != null)
                {
                    if (!Surface(spot.position, spot.forward, level, out p, out n)) continue;
                }
                else if (Ray(Climb(entrance, exit), Random.onUnitSphere + Vector3.up * 0.5f, 25f, level, out var h) && h.distance > 2f)
                {
                    p = h.point;
                    n = h.normal;
                }
                else
                {
                    continue;
                }

                if (p.y <= minY || !InBand(p.y, 0f) || !room.Contains(p) || !Far(p)) continue; // too low, out of the band, outside the room or too close: no
                var c = new Pick {at = p, normal = n, spot = spot};
                c.good = Tripwires(r, mult, p, n, entrance, exit, out c.near, out c.length);
                if (r.from.Count == 0 || c.good * 2 >= r.from.Count)
                {
                    if (best == null || c.near < best.near) best = c; // the one the climb passes closest to
                    continue;
                }

                if (fallback == null || c.good > fallback.good || (c.good == fallback.good && c.length > fallback.length)) fallback = c;
            }

            if (best == null) return false;
            at = best.at;
            normal = best.normal;
            if (best.spot != null) stick.Remove(best.spot);
            ArenaPlugin.Log.LogInfo(string.Format("Waves: barnacle at {0}: {1}/{2} tentacles reach {3:0.#}-{4:0.#} m, {5:0.#} m off the climb", at, best.good, r.from.Count, 0.5f * r.scan, r.scan, best.near));
            return true;
        }

        /// <summary>
        /// Turns each tentacle by the stick rotation for the surface normal and scales its start
        /// point by mult; direction and reach are not scaled. A miss counts as full reach only if
        /// the barnacle can reach into the air, otherwise as 0. A tentacle counts only at half the
        /// reach or more, and only counted ones set near. length sums all of them.
        /// </summary>
        static int Tripwires(Reach r, float mult, Vector3 at, Vector3 normal, Transform entrance, Transform exit, out float near, out float length)
        {
            near = float.MaxValue;
            length = 0f;
            var rot = Spawner.StickRotation(normal);
            var n = 0;
            for (var i = 0; i < r.from.Count; i++)
            {
                var from = at + rot * (r.from[i] * mult);
                var dir = rot * r.dir[i];
                float dist;
                if (FirstHit(from, dir, r.scan, r.mask, out var d)) dist = d;
                else dist = r.air ? r.scan : 0f;
                length += dist;
                if (dist < r.scan * 0.5f) continue; // shorter than half the reach: does not count
                n++;
                near = Mathf.Min(near, SegmentGap(from, from + dir * dist, entrance.position, exit.position));
            }

            return n;
        }

        /// <summary>
        /// Nearest hit on the tentacle's mask that belongs neither to an entity nor to the player.
        /// Unlike Ray, it does not require the hit to be part of the level.
        /// </summary>
        static bool FirstHit(Vector3 from, Vector3 dir, float dist, int mask, out float at)
        {
            var player = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null;
            foreach (var h in Physics.RaycastAll(from, dir, dist, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider.GetComponentInParent<GameEntity>() != null) continue;
                if (player != null && h.collider.transform.IsChildOf(player)) continue;
                at = h.distance;
                return true;
            }

            at = 0f;
            return false;
        }

        /// <summary>
        /// Shortest distance between segments ab and cd. It solves for the parameter on ab, derives
        /// the one on cd, re-solves ab and clamps each to 0..1. Parallel or zero-length segments
        /// fall back to 0. Example: a (0,0,0), b (2,0,0), c (1,1,-1), d (1,1,1) give s = t = 0.5
        /// and a gap of 1.
        /// </summary>
        static float SegmentGap(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
        {
            var u = b - a;
            var v = d - c;
            var w = a - c;
            var aa = Vector3.Dot(u, u);
            var bb = Vector3.Dot(v, v);
            var ab = Vector3.Dot(u, v);
            var ad = Vector3.Dot(u, w);
            var bw = Vector3.Dot(v, w);
            var denom = aa * bb - ab * ab;
            var s = denom > 1e-6f ? Mathf.Clamp01((ab * bw - bb * ad) / denom) : 0f;
            var t = bb > 1e-6f ? Mathf.Clamp01((ab * s + bw) / bb) : 0f;
            s = aa > 1e-6f ? Mathf.Clamp01((ab * t - ad) / aa) : 0f;
            return Vector3.Distance(a + u * s, c + v * t);
        }

        /// <summary>
        /// Snaps a marker to a wall. It first casts back along -forward from 0.5 m in front, then
        /// takes the nearest hit of six axis rays within 3 m. On false, at and normal hold the
        /// marker's own values.
        /// </summary>
        static bool Surface(Vector3 p, Vector3 forward, GameObject level, out Vector3 at, out Vector3 normal)
        {
            at = p;
            normal = forward;
            if (Ray(p + forward * 0.5f, -forward, 2f, level, out var hit))
            {
                at = hit.point;
                normal = hit.normal;
                return true;
            }

            Vector3[] dirs = {Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back};
            var best = new RaycastHit();
            var found = false;
            foreach (var d in dirs)
            {
                if (!Ray(p, d, 3f, level, out var h)) continue;
                if (found && h.distance >= best.distance) continue;
                best = h;
                found = true;
            }

            if (found)
            {
                at = best.point;
                normal = best.normal;
            }

            return found;
        }

        /// <summary>
        /// Random point on the entrance-to-exit line whose height lies in the current band, kept
        /// within 5 to 95 percent of the line and 0.5 m up. InverseLerp clamps, so entrance y 0,
        /// exit y 40 and band 18..42 give fractions 0.45..0.95. A band outside the line's height
        /// range collapses to one end.
        /// </summary>
        static Vector3 Climb(Transform entrance, Transform exit)
        {
            var a = Mathf.InverseLerp(entrance.position.y, exit.position.y, bandLo);
            var b = Mathf.InverseLerp(entrance.position.y, exit.position.y, bandHi);
            if (a > b) {var t = a; a = b; b = t;}
            a = Mathf.Clamp(a, 0.05f, 0.95f);
            b = Mathf.Clamp(b, a, 0.95f);
            return Vector3.Lerp(entrance.position, exit.position, Random.Range(a, b)) + Vector3.up * 0.5f;
        }

        /// <summary>
        /// Direction is normalized, so dist is in metres. Entity hits are skipped. The first other
        /// hit is returned, but the result is true only if it belongs to the level.
        /// </summary>
        static bool Ray(Vector3 from, Vector3 dir, float dist, GameObject level, out RaycastHit hit)
        {
            foreach (var h in Physics.RaycastAll(from, dir.normalized, dist, -1, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider.GetComponentInParent<GameEntity>() != null) continue; // a mob, not the level
                hit = h;
                return h.collider.transform.IsChildOf(level.transform);
            }

            hit = default;
            return false;
        }
    }
}
