using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix;

/// Pipeworks for the gauntlet. Sewers never did the C6 start:
/// room 7 is Forgotten's tank, so Sewers runs M3_Sewers_Entryway ->
/// Forgotten -> the caretaker pool, across every M3_Sewers_* module — the
/// length `hub` is there to tame. Pipeworks is too stubby for
/// that either: three small modules plus M2_Pipeworks_Waste are the whole
/// region, so the gauntlet draws LIVE levels (C3_Fallback_Level is ours
/// alone) — Pipeworks, the link on to Habitation, and one
/// Habitation shaft so even the forced 3-deep run is Pipeworks ->
/// Habitation.
internal static class PipeWaves
{
    /// The smalls reuse the cohort's barrier beats: 3 hp of armour in the
    /// first four rooms, 6 hp in the last two.
    private const float Shield = 6f, LightShield = 3f;

    /// Smalls at least 3 deep — idie needs `hub` from there.
    public static int Cleared;

    /// A gold anchor takes Player.DropRebar's own frank — two, one in each
    /// hand, exactly the item the caretaker's "Friendlier Than You'd Think"
    /// gate asks for.
    private const int RebarCount = 2;
    private const string RebarItem = "Item_Rebar";

    // ---- the Engraved Door --------------------------------------------
    // ML_Pipeworks puts an `Engraved Door` NEXT to each of its four exits
    // and one by the puzzle shaft's far end; its hint ("the engravings
    // there are how to turn the key")/read leads to `denizens` — Of All
    // The Ways It Could Have Ended of Pipeworks, the ONLY trophy of the
    // place (nothing on the engraved keycard's chain goes there). So the
    // gauntlet puts one in: in the smalls, second and fourth a beat, AFTER
    // the waves — any door would spring shut with the fight.
    private const string DoorPrefab = "Denizen_EngravedDoor";
    /// <summary>
    /// Matched with StartsWith, so numbered spawn names count too.
    /// </summary>
    private const string DoorSpot = "LOC_EngraveDoor_Spawn";
    /// <summary>
    /// DoorOut is used twice: as the lowest Lerp fraction along entrance to exit, and as the gap
    /// between the wall and the door. Changing it moves both.
    /// </summary>
    private const float DoorOffYou = 8f, DoorOffWays = 5f, DoorReach = 12f, DoorOut = 0.15f;
    private const int DoorTries = 80;

    public const string Region = "Region_Pipeworks_Campaign";
    public const string WasteLevel = "M2_Pipeworks_Waste_01";
    public const string HabitationEntry = "M3_Habitation_Entryway_01";
    public const string HabitationRest = "M3_Habitation_Shaft_Intro";
    /// <summary>
    /// Three smalls on each side of the waste heap. SmallRooms must keep 2 × this many entries.
    /// </summary>
    public const int SmallPerHalf = 3;

    // ---- composition --------------------------------------------------
    // Pipeworks-native foes only: hopper_ball, bloodbug and gasbag_blue all
    // ride the live M2_Pipeworks_* levels (drainage modules included), so
    // unlike Forgotten's rank's-end waves none of these are guesses.

    private static Waves.Group G(int n, string mob, string size)
        => new(n, mob, size, Armour.Kind.None, -1f);

    /// <summary>
    /// Here hp is the armour's hp. Plain groups in G pass -1 with no armour.
    /// </summary>
    private static Waves.Group Gray(int n, string mob, string size, float hp)
        => new(n, mob, size, Armour.Kind.Gray, hp);

    private static Waves.Group Gold(int n, string mob, string size, float hp)
        => new(n, mob, size, Armour.Kind.Gold, hp);

    public static int BigCount => BigWaves.Length;

    public static void Register()
    {
        Waves.ExtraMobs.Add(new SizedMobs.Mob { id = "gasbag", prefab = "Denizen_Gasbag", title = "Gasbag" });
    }

    /// <summary>
    /// Indexed by the zero-based room w. Six rooms match 2 × SmallPerHalf, and any room past the
    /// end gets a null wave. Rooms 3 and 6 hold a Gold group, so those are the ones that drop
    /// rebars.
    /// </summary>
    private static readonly Waves.Group[][] SmallRooms =
    [
        [G(3, "hopper_ball", "s"), G(3, "bloodbug", "s"), Gray(1, "barnacle", "l", LightShield)],
        [G(2, "hopper_ball", "s"), G(2, "bloodbug", "m"), G(1, "bloodbug", "l"), G(1, "gasbag_blue", "s")],
        [G(2, "hopper_ball", "s"), G(2, "bloodbug", "m"), G(3, "gasbag_blue", "s"), Gold(1, "barnacle", "xl", LightShield)],
        [G(2, "hopper_ball", "l"), G(2, "bloodbug", "m"), Gray(1, "bloodbug", "l", LightShield), G(1, "gasbag_blue", "m")],

        [G(1, "hopper_ball", "3xl"), G(3, "hopper_ball", "s"), G(3, "gasbag_blue", "m"), Gray(1, "barnacle", "l", Shield)],
        [G(1, "hopper_ball", "6xl"), G(2, "bloodbug", "m"), G(3, "gasbag_blue", "m"), Gold(1, "barnacle", "xl", Shield), Gray(1, "barnacle", "l", Shield)],
    ];

    /// The rooms the Engraved Door goes in, outdoors in `Start`: room 2
    /// (index 1) off-way from the entrance and room 4 (index 3) a beat
    /// later, both clears of the rebars (next to you) and the exit
    /// (compass-wise, off-way). "The door there" lands on all three of
    /// ML_Pipeworks' own (self::DoorWall only finds a wallmount the
    /// level's floor meets); any that fails just warns.
    private static readonly HashSet<int> DoorRooms = [1, 3];

    private static readonly Waves.Group[][] BigWaves = [];

    /// ML_Pipeworks' `Engraved Door` spawn sits off all four exits and by
    /// the far end of its puzzle shaft — which the live small rooms can
    /// walk to, same as the sewers' own `door`. `denizens` is its ONLY
    /// trophy (the engraved keycard's chain never goes there).
    private static void Door(GameObject level, Transform entrance, Transform exit)
    {
        var prefab = Spawner.Prefab(DoorPrefab);
        var you = ENT_Player.playerObject;
        if (prefab == null || you == null || level == null)
        {
            ArenaPlugin.Log.LogWarning("PipeWaves: no Denizen_EngravedDoor to put in");
            return;
        }
        Vector3 from = you.transform.position;
        // The level's own spot first, those not well below you ahead,
        // shuffled among themselves.
        Transform spot = level.GetComponentsInChildren<Transform>(true)
            .Where(t => t.name.StartsWith(DoorSpot) && Spot(t.position))
            .OrderBy(t => t.position.y < from.y - 2f ? 1 : 0)
            .ThenBy(_ => UnityEngine.Random.value)
            .FirstOrDefault();
        Vector3 pos;
        Quaternion rot;
        if (spot != null)
        {
            pos = spot.position;
            rot = spot.rotation;
        }
        else if (!DoorWall(entrance.position, exit.position, Spot, out pos, out rot))
        {
            ArenaPlugin.Log.LogWarning("PipeWaves: no place for the Engraved Door");
            return;
        }
        // Parented to the level so it goes away when the level is destroyed.
        var door = UnityEngine.Object.Instantiate(prefab, pos, rot, level.transform);
        door.name = DoorPrefab;
        // Instantiate copies the prefab's active state, so the copy is switched on explicitly.
        door.SetActive(true);
        ArenaPlugin.Log.LogInfo($"PipeWaves: Engraved Door at {pos} ({(spot != null ? "the level's spot" : "a wall")})");

        // Serves both for the level's own spots and as DoorWall's clear test. A place must be at
        // least 8 m from the player, 5 m from the entrance and from the exit, and more than 2
        // above Mass.Top.
        bool Spot(Vector3 at) => Vector3.Distance(at, from) >= DoorOffYou
            && Vector3.Distance(at, entrance.position) >= DoorOffWays
            && Vector3.Distance(at, exit.position) >= DoorOffWays
            && at.y > Mass.Top + 2f;
    }

    /// PipeWorks keeps its `Engraved Door`s by doorways, whose wallmounts
    /// (`E_ML_*_EngraveDoor_Spawn`) its hint/read describe but the module
    /// leaves mostly unfilled; any wall inside reach of the run of the
    /// level stands in, offset to one side along it so you walk past the
    /// writing before the card.
    private static bool DoorWall(Vector3 from, Vector3 to,
        System.Func<Vector3, bool> clear, out Vector3 pos, out Quaternion rot)
    {
        pos = default;
        rot = default;
        for (int tries = 0; tries < DoorTries; tries++)
        {
            Vector2 span = UnityEngine.Random.insideUnitCircle * DoorReach;
            // The fraction lies in [0.15, 0.85], which keeps samples off both ends of the run. The
            // circle then scatters them up to DoorReach (12 m) sideways.
            var near = Vector3.Lerp(from, to, UnityEngine.Random.Range(DoorOut, 0.85f))
                + new Vector3(span.x, 0f, span.y);
            // Skips samples that lie inside geometry.
            if (Physics.CheckSphere(near, 0.4f, -1, QueryTriggerInteraction.Ignore))
                continue;
            // The floor under it...
            if (!World(near, Vector3.down, 25f, out var step) || step.normal.y < 0.8f)
                continue;
            // ...a wall beside that, along the heading...
            Vector3 head = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
            // The ray starts 1.5 m above the floor. A normal with |y| above 0.2 is rejected, so
            // only near-vertical faces count.
            if (!World(step.point + Vector3.up * 1.5f, head, DoorReach, out var wall)
                || Mathf.Abs(wall.normal.y) > 0.2f)
                continue;
            // ...with walking room (doorstop, like Proof's lintel) and
            // floor across both footings.
            var n = new Vector3(wall.normal.x, 0f, wall.normal.z).normalized;
            // The cross product of up and the wall normal is horizontal and runs along the wall,
            // so offsets of ±0.9 step sideways.
            var along = Vector3.Cross(Vector3.up, n);
            // Takes the floor's height with the wall's horizontal position, pushed DoorOut off the
            // wall.
            var at = new Vector3(wall.point.x, step.point.y, wall.point.z) + n * DoorOut;
            if (!clear(at)) continue;
            bool onFloor = true;
            // Nine probes, three across the 1.8 m width and three heights up to 3 m, each cast
            // back toward the wall from 0.5 m out. The wall sits about 0.65 m away, so the 1 m
            // rays reach it only where the wall is flat and unbroken behind the whole door.
            foreach (float s in new[] { -0.9f, 0f, 0.9f })
            {
                foreach (float h in new[] { 0.4f, 1.6f, 3f })
                    if (!World(at + along * s + Vector3.up * h + n * 0.5f, -n, 1f, out _))
                        onFloor = false;
                // Each footing needs floor within 1 m of a point 0.5 m up and 0.5 m out.
                if (!World(at + along * s + n * 0.5f + Vector3.up * 0.5f, Vector3.down, 1f, out _))
                    onFloor = false;
            }
            // The box is centred 1.2 m out and 1.8 m up with half extents 0.9, 1.5, 0.9. It covers
            // roughly 0.3 to 2.1 m in front of the door and 0.3 to 3.3 m high, and must be empty
            // so the door can be walked up to.
            if (!onFloor || Physics.CheckBox(at + n * 1.2f + Vector3.up * 1.8f, new Vector3(0.9f, 1.5f, 0.9f),
                    Quaternion.LookRotation(n), -1, QueryTriggerInteraction.Ignore))
                continue;
            pos = at;
            // The door faces out of the wall along its normal.
            rot = Quaternion.LookRotation(n, Vector3.up);
            return true;
        }
        return false;
    }

    /// <summary>
    /// A hit on a creature or the player counts as no hit at all, not as a pass-through: Raycast
    /// stops at the first collider, so anything standing in the way fails the probe instead of
    /// revealing the wall behind it.
    /// </summary>
    private static bool World(Vector3 from, Vector3 dir, float dist, out RaycastHit hit)
        => Physics.Raycast(from, dir, out hit, dist, -1, QueryTriggerInteraction.Ignore)
           && hit.collider.GetComponentInParent<GameEntity>() == null
           && hit.collider.GetComponentInParent<ENT_Player>() == null;

    public static int Start(int w, GameObject level, Transform entrance, Transform exit)
    {
        // An out-of-range w hands Run a null wave. The Gold check in Run only reads the wave when
        // StartGroups reports groups.
        int groups = Run(w >= 0 && w < SmallRooms.Length ? SmallRooms[w] : null,
            $"pipeworks room {w + 1}", level, entrance, exit);
        // The door is tried in rooms 2 and 4 even when no group started, and only after
        // StartGroups has run.
        if (DoorRooms.Contains(w)) Door(level, entrance, exit);
        return groups;
    }

    public static int StartBig(int w, GameObject level, Transform entrance, Transform exit)
        => Run(w >= 0 && w < BigWaves.Length ? BigWaves[w] : null,
            $"waste heap wave {w + 1}", level, entrance, exit, shut: true);

    private static int Run(Waves.Group[] wave, string what, GameObject level,
        Transform entrance, Transform exit, bool shut = false)
    {
        int groups = Waves.StartGroups(wave, what, level, entrance, exit, shut, true);
        // The golds are real brutes (~12x a hopper_ball): a rebar head apiece,
        // the caretaker's own gate. Put down once any beat of this wave is
        // gold, whether or not it armoured.
        if (groups > 0 && wave.Any(g => g.armour == Armour.Kind.Gold))
            Rebars(level);
        return groups;
    }

    // ---- the rebars ---------------------------------------------------

    /// A couple of `Item_Rebar`s on the floor — Player.DropRebar's own
    /// frank and handling, dropped rather than held because nothing carries
    /// between the walls.
    private static void Rebars(GameObject level)
    {
        var you = ENT_Player.playerObject;
        var prefab = CL_AssetManager.GetAssetGameObject(RebarItem, "");
        if (you == null || prefab == null)
        {
            ArenaPlugin.Log.LogWarning("PipeWaves: no Item_Rebar to put down");
            return;
        }
        for (int i = 0; i < RebarCount; i++)
        {
            // Apart from each other, near the heroes — lying wherever the
            // fight fell reads out a module away from it.
            Vector3 drift = Quaternion.Euler(0f, 360f * i / RebarCount, 0f) *
                            you.transform.forward * 0.8f;
            Vector3 drop = you.transform.position + drift + Vector3.up * 0.5f;
            // The ray starts 0.5 m up and reaches 4 m down. On a miss, the rebar keeps the height
            // 0.5 m above the player's feet.
            if (Physics.Raycast(drop, Vector3.down, out var ground, 4f, -1, QueryTriggerInteraction.Ignore))
                drop = ground.point + Vector3.up * 0.2f;
            // The prefab is authored inactive (as an item in a pickups list).
            var rebar = UnityEngine.Object.Instantiate(prefab, drop,
                Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 90f),
                level.transform);
            rebar.SetActive(true);
        }
        ArenaPlugin.Log.LogInfo($"PipeWaves: {RebarCount} rebars put down for a gold anchor");
    }

    // ---- the hops (forest-mode.md "The hops") -------------------------

    internal enum Kind
    {
        Small,
        Big,
        Exit,
        Safe,
        Link,
    }

    // The holder lands on compass reads on that filter; `d` is the subregion
    // CA_Subregion banners (forest-mode.md "Banners").
    public static List<(M_Level.LevelAssetHolder holder, M_Subregion d, Kind kind)> Plan()
    {
        var plan = new List<(M_Level.LevelAssetHolder holder, M_Subregion, Kind)>();
        // May be null when the region asset is absent. Find then uses its global fallback for
        // every id.
        var region = CL_AssetManager.GetFullCombinedAssetDatabase().regionAssets
            .FirstOrDefault(r => r != null && r.name == Region);

        // Sewers' hop pattern, drainage pool standing in for its pump pool:
        // three smalls, the waste heap at the midpoint, then smalls again
        // from either the organ or the organism pool, then the exit level.
        foreach (string w in Pick(Drainage, SmallPerHalf))
            Add(w, Kind.Small);
        // Waste has one entry, so this is always M2_Pipeworks_Waste_01. First throws on an empty
        // pool.
        Add(Pick(Waste, 1).First(), Kind.Big);
        foreach (string w in Pick(UnityEngine.Random.value < 0.5f ? Organ : Organism, SmallPerHalf))
            Add(w, Kind.Small);
        Add(Pick(ExitLevels, 1).First(), Kind.Exit);

        // Sewers' M3_Sewers_* are all needs_forgotten_running;
        // the live end of this gauntlet is the entryway module, through the
        // link on Entryway's recursive path ("the…over here!"), to a
        // Habitation shaft. First matching holder wins, as everywhere else.
        Add(HabitationEntry, Kind.Link);
        Add(HabitationRest, Kind.Safe);
        return plan;

        // A missing level is logged and skipped, so the plan can come out shorter than ten hops
        // and every later index shifts.
        void Add(string id, Kind k)
        {
            var (holder, subregion) = Find(region, id);
            if (holder == null)
            {
                ArenaPlugin.Log.LogWarning($"PipeWaves: no level '{id}'");
                return;
            }
            plan.Add((holder, subregion, k));
        }
    }

    // Pipeworks' region asset, for Main.DropIn's travel from the flat.
    public static M_Region RegionAsset() => CL_AssetManager.GetFullCombinedAssetDatabase()
        .regionAssets.FirstOrDefault(r => r != null && r.name == Region);

    /// <summary>
    /// Shuffles by a random key and takes n without repeats. A pool shorter than n yields fewer.
    /// The query is lazy, so enumerating it again reshuffles.
    /// </summary>
    private static IEnumerable<string> Pick(string[] pool, int n) => pool.OrderBy(_ => UnityEngine.Random.value).Take(n);

    public static M_Level.LevelAssetHolder WasteHolder(M_Region region)
        => Find(region, WasteLevel).holder;

    // Holders live in regionAssets' subregion groups. M2_Pipeworks
    // is a single subregion (Region_Pipeworks_Campaign_WASTE) with start, waste,
    // heat, organ, organism, puzzle, exits and the Waste->Habitation link.
    private static (M_Level.LevelAssetHolder holder, M_Subregion subregion) Find(M_Region region, string id)
    {
        // The search order is start levels, then level groups, then end levels, and the first
        // matching id wins. A null region or null lists are treated as empty.
        foreach (var group in region?.subregionGroups ?? new List<M_Region.SubregionGroup>())
        foreach (var d in group?.subregions ?? new List<M_Subregion>())
        {
            if (d == null) continue;
            var lists = new List<M_Level.LevelAssetHolder>();
            if (d.startLevelReferences != null) lists.AddRange(d.startLevelReferences);
            foreach (var lg in d.levelGroups ?? new List<M_Subregion.LevelGroup>()) if (lg?.levelReferences != null) lists.AddRange(lg.levelReferences);
            if (d.endLevelReferences != null) lists.AddRange(d.endLevelReferences);
            var hit = lists.FirstOrDefault(x => x != null && x.id == id);
            if (hit != null) return (hit, d);
        }
        // Not found in any subregion: this falls back to the global level asset with a null
        // subregion.
        return (CL_AssetManager.GetLevelAsset(id, ""), null);
    }

    // Pipeworks' own topology, best effort (label/recursive only has
    // Habitation -> Entryway on hand): the Campaign_Ladder_Up_Pipeworks_
    // Campaign_Waste_Habitation_Entryway path recurses entryway -> heat ->
    // organism (and the organ twin) -> puzzle, with the "Human diagram.../
    // ...here!" ladder {HOME}->{DEST} down out of label/recursive — mid-
    // module sprints, no links. Drainage onward is the caretaker's hatch
    // into Sewers. ML_Pipeworks carries a "Sector Key" with its own locked
    // exits (dead ends); not load-bearing for travel.
    private static readonly string[] Drainage = [
        "M2_Pipeworks_Drainage_01", "M2_Pipeworks_Drainage_02", "M2_Pipeworks_Drainage_03", "M2_Pipeworks_Drainage_04",
        "M2_Pipeworks_Drainage_05", "M2_Pipeworks_Drainage_06", "M2_Pipeworks_Drainage_07", "M2_Pipeworks_Drainage_09",
        "M2_Pipeworks_Drainage_10"
        // drainage #8 (the pan you fought the angler's tugboat in) is the
        // Angler's — gated was_forest_visited + needs_alonely_pump_wave_3_
        // started, withdrawn along with the angler's combat rooms.
    ];
    private static readonly string[] Waste = ["M2_Pipeworks_Waste_01"];
    private static readonly string[] Organ = ["M2_Pipeworks_Organ_01", "M2_Pipeworks_Organ_02", "M2_Pipeworks_Organ_03", "M2_Pipeworks_Organ_04", "M2_Pipeworks_Organ_05", "M2_Pipeworks_Organ_06"];
    private static readonly string[] Organism = ["M2_Pipeworks_Organism_01", "M2_Pipeworks_Organism_02", "M2_Pipeworks_Organism_03", "M2_Pipeworks_Organism_04", "M2_Pipeworks_Organism_05",
        "M2_Pipeworks_Organism_06"];
    // The M2->M3 link level idie's holding cell climbs (its
    // needs_pipeworks_waste_2 gate satisfies itself down the waste heap).
    private static readonly string[] ExitLevels = ["Campaign_Interlude_Pipeworks_To_Habitation_01"];
}
