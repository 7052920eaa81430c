/*
 * Registers a "bossroom" console command that picks the matching Silo interlude level nearest the
 * player or camera and furnishes it. Build first destroys everything listed in the static made
 * list from an earlier run. It then locates the door's hole with a grid of downward rays and walks
 * down the shaft to find its narrowest width. Mother Barnacle is spawned and sunk below the door.
 * The wall radius and the flat rings under the shaft's rim come next: barrels go on the two
 * best-covered walkway rings and are scattered on the deepest ring, which is taken as the floor.
 * Ground, Free and Put do all placement, so each barrel keeps at least BarrelGap from the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WKMapLoader;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace QuameNix;

/// <summary>
/// Console command that turns the Silos interlude level into a boss room: Mother Barnacle in the silo door's hole,
/// and explosive barrels on the walkway rings and the floor below it.
/// </summary>
internal static class BossRoom
{
    public const string Level = "Campaign_Interlude_Silo_To_Pipeworks_01";
    private const string Barrel = "Prop_Barrel_Explosive";
    /// <summary>
    /// PerWalkway is one barrel per evenly spaced slot; Walkways caps how many rings above the
    /// floor get barrels.
    /// </summary>
    private const int PerWalkway = 5, OnFloor = 5, Walkways = 2;
    /// <summary>
    /// BarrelGap is both the minimum distance between barrels and the minimum depth between two
    /// accepted rings; BarrelHeight is used only to lift the teleported player.
    /// </summary>
    private const float BarrelRadius = 0.4f, BarrelHeight = 1.2f, BarrelGap = 1.6f;
    /// <summary>
    /// Static, so a second run can find and remove the previous boss and barrels before building
    /// again.
    /// </summary>
    private static readonly List<GameObject> made = new();

    public static void Register()
    {
        ArenaConsole.Add("bossroom", _ =>
        {
            // With neither player nor camera, every level sorts at distance 0 and the first match
            // wins.
            Transform you = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : Camera.main?.transform;
            M_Level l = Object.FindObjectsOfType<M_Level>().Where(Is)
                .OrderBy(x => you != null ? Vector3.Distance(x.transform.position, you.position) : 0f).FirstOrDefault();
            if (l == null) { MapApi.Say("No " + Level + " loaded."); return; }
            Furnish(l);
        }, "set up the Silos interlude boss fight (Mother Barnacle + barrels) in the nearest copy ");
    }

    /// <summary>
    /// Accepts both the level's own name and its "run_"-prefixed copy.
    /// </summary>
    private static bool Is(M_Level l) => l != null && (l.name.StartsWith(Level) || l.name.StartsWith("run_" + Level));

    /// <summary>Build the boss room in the given level, logging any failure.</summary>
    public static void Furnish(M_Level l)
    {
        try { Build(l); }
        catch (Exception e) { ArenaPlugin.Log.LogError($"Boss room: {e}"); }
    }

    private static void Build(M_Level l)
    {
        // Destroy takes effect only at the end of the frame, so deactivating first keeps the old
        // objects' colliders out of the raycasts below.
        foreach (GameObject g in made) if (g != null) { g.SetActive(false); Object.Destroy(g); }
        made.Clear();
        // Pushes transform changes to the physics scene so the queries that follow see current
        // positions.
        Physics.SyncTransforms();
        Vector3 up = l.transform.up; Transform parent = l.transform;
        if (!Hole(l, up, out Vector3 door)) { ArenaPlugin.Log.LogWarning("Boss room: couldn't find the silo door's hole."); return; }
        Vector3 probe = door;
        float depth = float.NaN, narrow = float.MaxValue;
        bool found = false;
        // Steps down from 0.3 m in 0.5 m steps while all 16 side rays hit a wall, stopping at the
        // first miss after a hit. Walls found at 0.3, 0.8 and 1.3 m, then a miss at 1.8 m, give
        // depth 1.3.
        for (float d = 0.3f; d < 30f; d += 0.5f)
        {
            // Recentres the probe sideways on the ring's centre but keeps its height, so the next
            // step follows a shaft that is off the door's axis.
            if (Ring(probe - up * d, up, 12f, out float r, out Vector3 m)) { found = true; depth = d; narrow = Mathf.Min(narrow, r); probe = m + up * Vector3.Dot(probe - m, up); }
            else if (found) break;
        }
        // Keeps the door point's height but moves it sideways onto the recentred probe.
        door = probe - up * Vector3.Dot(probe - door, up);
        // Narrowest mean radius 2.4 m gives a 4.8 m width; 6 m is used when no walls were found.
        float width = found ? 2f * narrow : 6f;
        Vector3 rim = found ? probe - up * depth : door;
        ArenaPlugin.Log.LogInfo(found
            ? $"Boss room: door hole at {door}, {width:0.##} m across at its narrowest, {depth:0.#} m deep"
            : $"Boss room: no walls in the door hole at {door}; she gets {width} m.");
        GameObject mother = MotherBarnacle.Spawn(door, -up, width, parent);
        // Lowers her so the top of her body bounds sits 0.1 m below the door point. With a bounds
        // centre 2 m above the door and extents.y 1.5, she moves down 3.6 m.
        if (mother != null) { made.Add(mother); Bounds b = Body(mother); mother.transform.position -= up * (Vector3.Dot(b.center - door, up) + b.extents.y + 0.1f); }

        GameObject barrel = Spawner.Prefab(Barrel);
        if (barrel == null) { ArenaPlugin.Log.LogWarning($"Boss room: no '{Barrel}' in the game."); return; }
        // Measured 3 m below the rim; Wall returns 0 when fewer than half its rays hit.
        float reach = Wall(rim - up * 3f, up);
        if (reach <= 0f) { ArenaPlugin.Log.LogWarning("Boss room: couldn't find the room's wall."); return; }

        // Rings come in order of increasing depth, so the last one is treated as the floor.
        List<(float N, float W)> rings = Rings(rim, up, reach);
        ArenaPlugin.Log.LogInfo($"Boss room: wall {reach:0.#} m from the axis; flat rings at " + string.Join(", ", rings.Select(r => $"{r.Item1:0.#} m ({r.Item2:P0})")) + " under the rim");
        if (rings.Count == 0) return;
        List<Vector3> ours = new();
        (float N, float W) floor = rings.Last();
        // Every ring except the floor is a walkway candidate; the two with the highest coverage
        // are used. A single ring leaves no walkways, only the floor.
        foreach ((float N, float W) ring in rings.Take(rings.Count - 1).OrderByDescending(s => s.W).Take(Walkways).ToList())
        {
            // Each of the five slots sits 72° apart from a random start. Its 9 tries fan out as 0,
            // -5, +5, -10, +10 … ±20°, and the first free spot ends the slot, so a slot holds at
            // most one barrel.
            float spot = Random.value * 360f; int n = 0;
            for (int k = 0; k < PerWalkway; k++)
                for (int q = 0; q < 9; q++)
                {
                    float a = spot + 360f * k / PerWalkway + ((q % 2 == 0 ? 1 : -1) * 5f * ((q + 1) / 2));
                    if (OnRing(rim, up, a, reach, ring.N, ours, out Vector3 at))
                    {
                        made.Add(Put(barrel, at, up, parent));
                        ours.Add(at);
                        n++;
                        break;
                    }
                }
            ArenaPlugin.Log.LogInfo($"Boss room: {n} barrels on the walkway {ring.N:0.#} m under the rim");
        }

        int scattered = 0;
        Vector3 bottom = rim - up * floor.N;
        // Up to 200 tries to get OnFloor barrels; fewer are placed when the floor is crowded.
        for (int t = 0; t < 200 && scattered < OnFloor; t++)
        {
            // The power 1.5 biases the radius toward 1.5 m. With reach 10, a random value of 0.5
            // gives 0.354, so r ≈ 1.5 + 0.354 × 5.5 ≈ 3.4 m.
            float a = Random.value * 360f, r = Mathf.Lerp(1.5f, reach * 0.7f, Mathf.Pow(Random.value, 1.5f));
            // The ray starts 2 m above the floor point; hits more than 0.8 m off the floor height
            // are rejected as ledges or debris.
            if (Ground(bottom + Quaternion.AngleAxis(a, up) * Side(up) * r + up * 2f, up, 4f, out Vector3 at)
                && Mathf.Abs(Vector3.Dot(at - bottom, up)) < .8f
                && Free(at, up, ours))
            {
                made.Add(Put(barrel, at, up, parent));
                ours.Add(at);
                scattered++;
            }
        }
        ArenaPlugin.Log.LogInfo($"Boss room: {scattered} barrels on the floor {floor.N:0.#} m under the rim");

        MapApi.Say($"Boss room: Mother Barnacle in the door hole, {ours.Count} barrels.");
        // The level tester's edit mode: put the player on the floor, facing the middle.
        if (CL_GameManager.gamemode != null && CL_GameManager.gamemode.name.Contains("Level_Tester") && ENT_Player.playerObject != null)
        {
            // Places the player 0.55 × reach from the axis, facing it; a near-zero facing falls
            // back to world forward.
            Vector3 at = bottom + Side(up) * (reach * 0.55f) + up * BarrelHeight, facing = Vector3.ProjectOnPlane(bottom - at, up);
            ENT_Player.playerObject.Teleport(at, Quaternion.LookRotation(facing.sqrMagnitude > .01f ? facing : Vector3.forward, up), false);
        }
    }

    /// <summary>The silo door's hole: a grid of downward rays around the door (ignoring the door's own colliders), the
    /// cells with no floor or floor well below the most common height flooded out from the one nearest the door;
    /// <paramref name="top"/> is the middle of those cells at the floor's height.</summary>
    private static bool Hole(M_Level l, Vector3 up, out Vector3 top)
    {
        top = Vector3.zero;
        // Every transform whose name starts with SiloDoor, including inactive ones.
        List<Transform> doors = l.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith("SiloDoor")).ToList();
        ArenaPlugin.Log.LogInfo("Boss room: doors " + string.Join(", ", doors.Select(d => $"'{d.name}' {d.position}")));
        // Prefers the one named "SiloDoor (2)"; otherwise takes the highest along up.
        Transform door = doors.FirstOrDefault(t => t.name == "SiloDoor (2)") ?? doors.OrderByDescending(t => Vector3.Dot(t.position, up)).FirstOrDefault();
        if (door == null) return false;
        // The door's own colliders are skipped so the rays see what lies under it.
        HashSet<Collider> own = new(door.GetComponentsInChildren<Collider>(true));
        Bounds b = Body(door.gameObject);
        if (b.size == Vector3.zero) b = new Bounds(door.position, Vector3.one);
        // Rays start 1 m above the top of the door's bounds.
        float above = Vector3.Dot(b.center, up) + b.extents.y + 1f;
        // The door centre with its height along up removed; the height is added back as up ×
        // floor.
        Vector3 centre = b.center - up * Vector3.Dot(b.center, up);
        Vector3 sx = Side(up), sz = Vector3.Cross(up, sx);
        Dictionary<(int, int), float> height = new();
        // A 37 × 37 grid at 1 m spacing, spanning ±18 m around the door.
        for (int x = -18; x <= 18; x++)
            for (int z = -18; z <= 18; z++)
            {
                RaycastHit h = Physics.RaycastAll(centre + sx * x + sz * z + up * above, -up, 80f, Physics.AllLayers, QueryTriggerInteraction.Ignore)
                    .Where(hit => !own.Contains(hit.collider)).OrderBy(hit => hit.distance).FirstOrDefault();
                height[(x, z)] = h.collider != null ? Vector3.Dot(h.point, up) : float.NaN;
            }
        List<float> hits = height.Values.Where(v => !float.IsNaN(v)).ToList();
        if (hits.Count == 0) return false;
        // The most common hit height, rounded to 0.5 m: hits at 9.9 and 10.1 both round to 20 and
        // give floor 10.
        float floor = hits.GroupBy(v => Mathf.Round(v * 2f)).OrderByDescending(g => g.Count()).First().Key / 2f;
        // A cell is open when its ray hit nothing or landed more than 3 m below the floor.
        bool Open((int, int) k) => float.IsNaN(height[k]) || height[k] < floor - 3f;
        List<(int, int)> open = height.Keys.Where(Open).ToList();
        if (open.Count == 0) return false;
        (int, int) start = open.OrderBy(k => k.Item1 * k.Item1 + k.Item2 * k.Item2).First();
        HashSet<(int, int)> hole = new() { start };
        Queue<(int, int)> todo = new(hole);
        // A 4-neighbour flood fill, capped near 400 cells so an open area outside the silo can't
        // swallow the grid.
        while (todo.Count > 0 && hole.Count < 400)
        {
            (int x, int y) = todo.Dequeue();
            foreach ((int, int) next in new[] { (x + 1, y), (x - 1, y), (x, y + 1), (x, y - 1) })
                if (height.ContainsKey(next) && Open(next) && hole.Add(next)) todo.Enqueue(next);
        }
        // The average grid offset of the hole's cells, which is its centre in the side plane.
        Vector3 mid = hole.Aggregate(Vector3.zero, (a, k) => a + sx * k.Item1 + sz * k.Item2) / hole.Count;
        top = centre + mid + up * floor;
        ArenaPlugin.Log.LogInfo($"Boss room: '{door.name}' floor at {floor:0.##}, hole {hole.Count} m2 around {top}");
        return true;
    }

    /// <summary>
    /// A unit vector perpendicular to up; forward is used as the reference when up is near
    /// vertical, so the cross product never degenerates.
    /// </summary>
    private static Vector3 Side(Vector3 up) => Vector3.Cross(up, Mathf.Abs(up.y) > .9f ? Vector3.forward : Vector3.up).normalized;

    /// <summary>The ring through <paramref name="p"/> around <paramref name="up"/>'s axis: its radius (inner surface of the room) and the ring's centre.</summary>
    private static bool Ring(Vector3 p, Vector3 up, float max, out float radius, out Vector3 mid)
    {
        radius = 0f; mid = p; List<Vector3> sides = new();
        for (int k = 0; k < 16; k++)
        {
            // 16 rays, 22.5° apart; a single miss fails the whole ring.
            Vector3 d = Quaternion.AngleAxis(22.5f * k, up) * Side(up);
            if (!Physics.Raycast(p, d, out RaycastHit h, max, Physics.AllLayers, QueryTriggerInteraction.Ignore)) return false;
            sides.Add(h.point); radius += h.distance;
        }
        // The radius is the mean hit distance; the centre is the mean of the hit points.
        radius /= 16f; mid = sides.Aggregate(Vector3.zero, (a, b) => a + b) / sides.Count;
        return true;
    }

    /// <summary>
    /// Casts 36 rays 10° apart, up to 40 m, and returns the median distance (r[10] of 20 hits),
    /// which shrugs off rays lost through doorways or caught on props.
    /// </summary>
    private static float Wall(Vector3 p, Vector3 up)
    {
        List<float> r = new();
        for (int k = 0; k < 36; k++)
            if (Physics.Raycast(p, Quaternion.AngleAxis(10f * k, up) * Side(up), out RaycastHit h, 40f, Physics.AllLayers, QueryTriggerInteraction.Ignore)) r.Add(h.distance);
        if (r.Count < 18) return 0f;
        r.Sort();
        return r[r.Count / 2];
    }

    /// <summary>Flat rings under <paramref name="rim"/>: 36 rays down just inside the wall, their floor hits bucketed
    /// by depth; a bucket (with the one below it) hit by at least half the rays, not within <see cref="BarrelGap"/> of
    /// a ring already taken, becomes a ring with its depth and coverage. Stops at the first depth whose wall is missing
    /// or differs from <paramref name="reach"/> by more than 30 %.</summary>
    private static List<(float N, float W)> Rings(Vector3 rim, Vector3 up, float reach)
    {
        Dictionary<int, HashSet<int>> by = new(); // floor bucket -> the rays that raised it
        for (int rid = 0; rid < 36; rid++)
            foreach (RaycastHit h in Physics.RaycastAll(rim - up * .5f + Quaternion.AngleAxis(360f * rid / 36, up) * Side(up) * (reach - 1f), -up, 80f,
                Physics.AllLayers, QueryTriggerInteraction.Ignore))
            {
                if (Vector3.Dot(h.normal, up) < .7f) continue; // too steep to be floor
                // Depth below the rim in 0.75 m buckets: 3.1 m rounds to bucket 4, which is 3 m.
                int k = Mathf.RoundToInt(Vector3.Dot(rim - h.point, up) / 0.75f);
                if (!by.TryGetValue(k, out HashSet<int> rays)) rays = by[k] = new();
                rays.Add(rid);
            }
        List<(float, float)> rings = new();
        foreach (int k in by.Keys.OrderBy(v => v))
        {
            HashSet<int> sides = new(by[k]);
            // Merging the next deeper bucket keeps a floor that straddles a bucket edge from being
            // split in two.
            if (by.TryGetValue(k + 1, out HashSet<int> below)) sides.UnionWith(below);
            float covered = sides.Count / 36f;
            // 20 of 36 rays gives 0.56 and passes.
            if (covered < .5f || rings.Any(r => Mathf.Abs(r.Item1 - k * 0.75f) < BarrelGap)) continue;
            // The wall is checked 1.5 m above the ring; with reach 10 it must measure between 7
            // and 13 m, or the scan ends there.
            float flat = Wall(rim - up * (k * 0.75f - 1.5f), up);
            if (flat <= 0f) break;
            if (Mathf.Abs(flat - reach) > reach * .3f) break;
            rings.Add((k * 0.75f, covered));
        }
        return rings;
    }

    private static bool OnRing(Vector3 rim, Vector3 up, float a, float wall, float depth, List<Vector3> placed, out Vector3 at)
    {
        Vector3 side = Quaternion.AngleAxis(a, up) * Side(up);
        // Tries insets of 1.1, 0.8, 1.5 and 1.9 m from the wall. Each probe starts 1.5 m above the
        // ring and must land within 0.8 m of its depth.
        foreach (float into in new[] { 1.1f, 0.8f, 1.5f, 1.9f })
            if (Ground(rim - up * (depth - 1.5f) + side * (wall - into), up, 3f, out at)
                && Mathf.Abs(Vector3.Dot(rim - at, up) - depth) < .8f
                && Free(at, up, placed))
                return true;
        at = Vector3.zero; return false;
    }

    private static bool Ground(Vector3 from, Vector3 up, float max, out Vector3 at)
    {
        at = Vector3.zero;
        // The hit surface's normal must have a dot product of at least 0.8 with up, which limits
        // it to about 37° from flat.
        if (!Physics.Raycast(from, -up, out RaycastHit h, max, Physics.AllLayers, QueryTriggerInteraction.Ignore) || Vector3.Dot(h.normal, up) < .8f) return false;
        at = h.point; return true;
    }

    private static bool Free(Vector3 at, Vector3 up, List<Vector3> placed)
    {
        foreach (Vector3 p in placed)
            if (Vector3.Distance(p, at) <= BarrelGap) return false;
        // The capsule reaches from 0.1 to 1.3 m above the point, so it clears the ground the
        // barrel stands on but catches walls and props.
        return !Physics.CheckCapsule(at + up * 0.5f, at + up * 0.9000001f, BarrelRadius, Physics.AllLayers, QueryTriggerInteraction.Ignore);
    }

    private static GameObject Put(GameObject prefab, Vector3 at, Vector3 up, Transform parent)
    {
        // Random spin around up, applied after tilting the prefab's up onto the level's up.
        GameObject go = Object.Instantiate(prefab, at, Quaternion.AngleAxis(Random.value * 360f, up) * Quaternion.FromToRotation(Vector3.up, up), parent);
        go.SetActive(true);
        Bounds b = Body(go);
        // Raises the barrel so the bottom of its bounds sits 0.02 m above the hit point.
        if (b.size != Vector3.zero) go.transform.position += up * (Vector3.Dot(at - b.center, up) + b.extents.y + .02f);
        return go;
    }

    private static Bounds Body(GameObject go)
    {
        // Only mesh and skinned renderers count, leaving out any whose names contain Tentacle or
        // Tongue. A zero-size result means nothing was found, and callers test for it.
        List<Renderer> r = go.GetComponentsInChildren<Renderer>(true).Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && !r.name.Contains("Tentacle") && !r.name.Contains("Tongue")).ToList();
        if (r.Count == 0) return new Bounds(go.transform.position, Vector3.zero);
        Bounds b = r[0].bounds; foreach (Renderer x in r.Skip(1)) b.Encapsulate(x.bounds);
        return b;
    }
}
