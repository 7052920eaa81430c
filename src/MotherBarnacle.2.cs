/*
 * Turns a small barnacle prefab into a scaled boss with five tentacles and runs her through three
 * stages. Harmony patches on the game's barnacle, tongue, explosion and prop methods drive her.
 * Spawn scales the prefab and adds this component. Setup sets her health, damage multipliers and
 * tongue tuning, and registers her in the static maps mothers and owners. The static patch methods
 * use those maps to route each call to the right boss and leave other barnacles unchanged. Tongue
 * aiming goes through AimTongue, each frame's work (timers, roots, barrel swats, touch poison,
 * death) through After, and stage changes through OnHurt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace QuameNix;

/// <summary>
/// An optional boss: the map's own Barnacle, 6 m across, with 5 tongues. Drains 0.25 hp
/// from you per second the moment she touches you; her hammer hit is 0.025.
/// </summary>
internal class MotherBarnacle : MonoBehaviour
{
    /// <summary>
    /// Key passed to Save.BossBeaten in Died.
    /// </summary>
    public const string Id = "arenaboss_barnacle_mother";
    public const string Title = "Mother Barnacle";

    /// <summary>The base barnacle, a registered prefab.</summary>
    public const string BasePrefab = "Denizen_Barnacle_Small";

    internal const float DefaultDiameter = 6f;
    /// <summary>
    /// Setup writes this to both maxHealth and health. The explosive and melee multipliers are
    /// derived from it, so Blasts full barrel blasts or HammerHits hammer swings each empty it.
    /// </summary>
    private const float Health = 100f;
    /// <summary>
    /// Feeds the melee multiplier Health / HammerHits / HammerDamage(). With a hammer that deals
    /// 10, the multiplier is 100 / 4000 / 10 = 0.0025.
    /// </summary>
    private const float HammerHits = 4000f;
    /// <summary>
    /// Feeds BlastMultiplier. If one barrel blast does 50, the multiplier is 100 / 12 / 50 ≈ 0.167,
    /// so each full blast takes about 8.3 HP.
    /// </summary>
    private const float Blasts = 12f;
    private const float TongueHealth = 5f;
    /// <summary>
    /// GrowTongues clones up to this count. In the Roots stage the last roots.Length of them
    /// (indices 3 and 4) become roots, as RootOf computes.
    /// </summary>
    private const int Tongues = 5;
    private const float Range = 36f;
    /// <summary>
    /// Seconds of player velocity added to the aim point. A player running at 10 m/s is aimed at 3
    /// m ahead.
    /// </summary>
    private const float Lead = 0.3f;
    /// <summary>
    /// Damage dealt by After at most once per PoisonEvery seconds, however many tentacles touch at
    /// once.
    /// </summary>
    private const float PoisonDamage = 0.25f;
    private const float PoisonEvery = 1f;
    private const float TentacleThickness = 3f;
    /// <summary>
    /// Added to the player's controller radius in Touches. A 0.5 m radius gives a 0.85 m touch
    /// distance.
    /// </summary>
    private const float TouchRadius = 0.35f;
    private const int MaxBrood = 3;
    private const float BroodGap = 2f;
    private const float BroodEvery = 2f;
    /// <summary>
    /// Fraction of maxHealth. At 100 HP the Roots stage starts at 50 and the Swat stage at 25, and
    /// OnHurt clamps health to the line on the crossing hit.
    /// </summary>
    private const float RootsLine = 0.5f;
    private const float SwatLine = 0.25f;
    /// <summary>
    /// StartRage sets a warning of RageWarn seconds followed by RageTime seconds of rage. Tentacles
    /// fire every RageGap seconds while raging.
    /// </summary>
    private const float RageWarn = 3f;
    private const float RageTime = 10f;
    private const float RageGap = 0.5f;
    /// <summary>
    /// In stage One, the next rage starts this many seconds after the previous one ends.
    /// </summary>
    private const float RageEvery = 12.5f;
    private const int CalmHunters = 3;
    /// <summary>
    /// While Calm, CalmHunters tongues fire every RageGap * CalmSlow = 1 s.
    /// </summary>
    private const float CalmSlow = 2f;
    private const float RageMiss = 1f;
    private const float RageSpeed = 1.5f;
    private const float RageRetract = 2f;
    /// <summary>
    /// Seconds of damage immunity and held tongues after a stage change.
    /// </summary>
    private const float RampTime = 3f;
    private const int Chasers = 3;
    private const int CHolds = 2;
    /// <summary>
    /// ShotGap in Roots and Swat is ChaseCycle / Hunters. With 3 hunters that is 1 s; after one
    /// root is cut it is 3 / 4 = 0.75 s.
    /// </summary>
    private const float ChaseCycle = 3f;
    private const float CMiss = 1f;
    private const float RootHealth = 15f;
    /// <summary>
    /// Teen diameter as a fraction of hers. At 6 m a teen is 3 m across.
    /// </summary>
    private const float TeenSize = 0.5f;
    /// <summary>
    /// Seconds after a teen dies before RootsTick grows a new one on an uncut root.
    /// </summary>
    private const float TeenEvery = 60f;
    /// <summary>
    /// In the Swat stage, tongue indices below this fetch barrels and take no part in hunting or
    /// grabbing.
    /// </summary>
    private const int Swatters = 2;
    private const float SwatNear = 10f;
    /// <summary>
    /// Delay after the forced grab before the barrel is pulled. From then on BarrelDamagePrefix
    /// also blocks damage to it.
    /// </summary>
    private const float SwatWait = 1f;
    private const float SwatPull = 25f;
    private const float SwatGap = 2f;
    private const float ThrowSpeed = 25f;
    /// <summary>
    /// Speed in m/s at which the swat tongue's reach point slides toward the barrel.
    /// </summary>
    private const float SwatShot = 40f;
    /// <summary>
    /// A pulled barrel counts as arrived once it is within this distance of her surface.
    /// </summary>
    private const float SwatTouch = 1.2f;
    private const float BlowTouch = 0.8f;
    private const float PinTime = 3f;
    private const float PinSlow = 1f;
    /// <summary>
    /// A thrown barrel explodes on contact only when it is farther than this from her surface, or
    /// within 2 m of the player. After 6 s it explodes regardless.
    /// </summary>
    private const float ArmAt = 7f;
    private const float ShotSpeed = 80f;
    private const float ScareMiss = 1.2f;
    /// <summary>
    /// Multiplier on the shared pullStrength while a tongue pulls a prop outside hard mode.
    /// </summary>
    private const float PropPull = 1.2f;
    /// <summary>
    /// Radius of the capsule PastBarrel sweeps along a wander shot.
    /// </summary>
    private const float BarrelClear = 1.5f;
    private const int MaxHold = 3;
    /// <summary>
    /// In pooled modes, if fewer than this many pool tongues are idle or retracting, the oldest
    /// waiting one is recalled.
    /// </summary>
    private const int Ahead = 2;
    private const float FlashRate = 4f;
    /// <summary>
    /// Explosions whose surface distance is within this are treated as touching her (distance 0) in
    /// BlastFix.
    /// </summary>
    private const float BarrelTouch = 0.75f;
    /// <summary>
    /// Id of the slow buff PinSlowdown adds and removes on the player.
    /// </summary>
    private const string PinId = "arena_pin_slow";

    /// <summary>
    /// Required tags for the explosive multiplier, and the fallback tags for BlastFix's top-up
    /// damage.
    /// </summary>
    private static readonly List<string> ExplosionTags = new() { "explosion", "explosive" };
    /// <summary>
    /// Health fractions that trigger a rage in stage One. Each slot in raged marks whether its line
    /// has fired.
    /// </summary>
    private static readonly float[] RageLines = { 0.75f };
    private static readonly Color ShieldGrey = new(0.9f, 0.9f, 0.93f, 1f);
    /// <summary>
    /// Components above 1 brighten her body tint while some, but not all, shields stand.
    /// </summary>
    private static readonly Color HalfShield = new(2.2f, 2.2f, 2.3f, 1f);
    /// <summary>
    /// Static maps let the static patch methods find the boss behind a tongue or barnacle. Entries
    /// are added in Setup and removed in OnDestroy.
    /// </summary>
    private static readonly Dictionary<Barnacle_Tongue_Basic, MotherBarnacle> owners = new();
    private static readonly Dictionary<DEN_Barnacle, MotherBarnacle> mothers = new();
    /// <summary>
    /// Cached result of BarrelBlast. -1 means not yet measured; 0 means measured and none found.
    /// </summary>
    private static float blast = -1f;
    /// <summary>
    /// Teen health captured by ExplodePrefix so ExplodePostfix can tell how much the game dealt.
    /// </summary>
    private static readonly Dictionary<DEN_Barnacle, float> blastBefore = new();
    private static readonly Perf.Section PerfMother = Perf.Make("*mother barnacle (tongues, after update)");
    private static readonly string[] ColorProps = { "_Color", "_BaseColor", "_MainColor", "_Tint" };

    /// <summary>
    /// Ref accessors for private tongue and barnacle fields. The code reads and assigns them as
    /// variables, e.g. targetFound(t) = true, to drive the game's tongue logic.
    /// </summary>
    internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, bool> targetFound = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, bool>("targetFound");
    internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, bool> wanderTarget = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, bool>("wanderTarget");
    internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> aimPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("aimPoint");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> aimTarget = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("aimTarget");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> reachVelocity = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("reachVelocity");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Barnacle_Tongue_Core.TongueState> state = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Barnacle_Tongue_Core.TongueState>("state");
    internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> reachTime = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("reachTime");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> retractTime = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("retractTime");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> pullStrength = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("pullStrength");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> reelTimer = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("reelTimer");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, GameEntity> grabbedEntity = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, GameEntity>("grabbedEntity");
    private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> grabbedLocal = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("grabbedLocalPosition");
    private static readonly AccessTools.FieldRef<DEN_Barnacle, bool> eating = AccessTools.FieldRefAccess<DEN_Barnacle, bool>("eating");
    internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> reachPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("reachPoint");
    internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> targetPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("targetPoint");

    private DEN_Barnacle den;
    private Barnacle_Tongue_Interface_Module_Basic tongues;
    private float diameter;
    private float nextPoison;
    private float nextBrood;
    private bool announcedDeath;
    private bool scareShot;
    /// <summary>
    /// Current pattern. It only moves forward, One to Roots to Swat, via StartStage.
    /// </summary>
    private Stage stage;
    /// <summary>
    /// Set when Holds tongues have the player at once; cleared when none do. While set, no new
    /// player shots or grabs are made and stage One rages do not start.
    /// </summary>
    private bool held;
    /// <summary>
    /// Time.time deadlines. The rage window begins at warnEnd, and damage is blocked until rampEnd.
    /// </summary>
    private float warnEnd;
    private float rageEnd;
    private float rampEnd;
    /// <summary>
    /// Earliest time a tongue may shoot at the player again; AimTongue advances it by ShotGap.
    /// </summary>
    private float nextShot;
    /// <summary>
    /// Lets Moods detect the frame a warning or rage ends, to schedule the next rage.
    /// </summary>
    private bool wasRaging;
    /// <summary>
    /// Tongue speeds after Setup's tuning. Moods scales from these each frame, so the changes never
    /// compound.
    /// </summary>
    private float baseSpeed;
    private float baseRetractSpeed;
    private float baseRetractTime;
    /// <summary>
    /// Her health captured by ExplodePrefix for BlastFix.
    /// </summary>
    private float healthBefore;
    /// <summary>
    /// Barrel-swat state machine run by SwatTick. swatAt is when the current step began, and
    /// swatTurn picks which swatter tongue is tried first.
    /// </summary>
    private Swat swat;
    private Barnacle_Tongue_Basic swatTongue;
    private CL_Prop swatBarrel;
    private float swatAt;
    private int swatTurn;
    /// <summary>
    /// Rest rotation of den.geo, captured when shaking starts so the wobble is applied relative to
    /// it.
    /// </summary>
    private Quaternion geoRest;
    private bool shook;
    /// <summary>
    /// tintsRead marks that the material colours were cached. flashing remembers whether the last
    /// paint was red, so Flash repaints once more when it turns off.
    /// </summary>
    private bool tintsRead;
    private bool flashing;

    /// <summary>
    /// Per-tongue aim state, keyed by the same tongue objects registered in owners.
    /// </summary>
    private readonly Dictionary<Barnacle_Tongue_Basic, Aim> aims = new();

    /// <summary>Clones of the small barnacle, each adopted by this one.</summary>
    private readonly List<GameObject> brood = new();

    private readonly bool[] raged = new bool[RageLines.Length];
    /// <summary>
    /// Time of the next scheduled rage; -1 means none is scheduled.
    /// </summary>
    private float nextRage = -1f;

    /// <summary>One embedded tentacle per wall.</summary>
    private readonly Root[] roots = { new(), new() };

    /// <summary>
    /// Starts far in the past so the first swat is not delayed by SwatGap.
    /// </summary>
    private float lastSwat = -99f;
    /// <summary>
    /// Thrown barrels with their launch time and the velocity reapplied every frame until they
    /// blow.
    /// </summary>
    private readonly List<(CL_Prop barrel, float at, Vector3 velocity)> flying = new();
    /// <summary>
    /// Cached material colours. owner is the index of the tongue the renderer belongs to, or -1 for
    /// the body.
    /// </summary>
    private readonly List<(Material material, string prop, Color colour, int owner)> tints = new();
    /// <summary>
    /// Last look key painted by Flash; -1 forces the first paint.
    /// </summary>
    private int painted = -1;
    private readonly Dictionary<Material, (string prop, Texture texture)> skins = new();
    /// <summary>
    /// Shield count last sent to HpBars; -1 forces the first update.
    /// </summary>
    private int barShields = -1;

    internal float Diameter => diameter;

    private bool Warning => Time.time < warnEnd;

    /// <summary>
    /// False during the warning, so with warnEnd = t+3 and rageEnd = t+13 she rages from t+3 to
    /// t+13.
    /// </summary>
    private bool Raging => !Warning && Time.time < rageEnd;

    private bool Ramping => Time.time < rampEnd;

    /// <summary>
    /// Doubled in the Swat stage, to 72 m, so barrels and the player farther out can be reached.
    /// </summary>
    private float Reach => stage == Stage.Swat ? Range * 2f : Range;

    /// <summary>
    /// Stage One after its rage line has fired, between rages: a milder version of rage.
    /// </summary>
    private bool Calm => stage == Stage.One && raged[0] && !Warning && !Raging;

    /// <summary>
    /// Number of tongues that may chase the player at once. In Roots with one cut root this is 3 +
    /// 1 = 4; in plain stage One it is 1.
    /// </summary>
    private int Hunters
    {
        get
        {
            if (Raging)
            {
                return Tongues;
            }

            if (Calm)
            {
                return CalmHunters;
            }

            if (stage == Stage.Roots)
            {
                return Chasers + roots.Count(r => r.cut);
            }

            return stage == Stage.Swat ? Chasers : 1;
        }
    }

    /// <summary>
    /// When true, only the tongues InPool picks shoot, and only at the player. Otherwise any tongue
    /// may wander-shoot at surfaces.
    /// </summary>
    private bool Pooled => (Raging || Calm || stage != Stage.One) && !Ramping;

    /// <summary>
    /// Most tongues that may grab the player at once. ScanPrefix refuses further grabs, and
    /// reaching it sets held.
    /// </summary>
    private int Holds
    {
        get
        {
            if (Raging || Calm)
            {
                return MaxHold;
            }

            if (stage == Stage.Roots)
            {
                return CHolds;
            }

            return stage == Stage.Swat ? MaxHold : 1;
        }
    }

    /// <summary>
    /// Seconds between player shots. In stage One outside rage or calm it is 0, so shots are not
    /// spaced.
    /// </summary>
    private float ShotGap
    {
        get
        {
            if (Raging)
            {
                return RageGap;
            }

            if (Calm)
            {
                return RageGap * CalmSlow;
            }

            return stage == Stage.One ? 0f : ChaseCycle / Hunters;
        }
    }

    /// <summary>
    /// Longest a shot that missed into the air stays out. In plain stage One it is unbounded, so
    /// Moods leaves reachTime unchanged.
    /// </summary>
    private float MissHold
    {
        get
        {
            if (Raging || Calm)
            {
                return RageMiss;
            }

            return stage == Stage.One ? float.MaxValue : CMiss;
        }
    }

    /// <summary>
    /// True while she is alive in the Roots stage.
    /// </summary>
    internal bool Respawns => stage == Stage.Roots && den != null && !den.dead;

    /// <summary>
    /// Number of uncut roots in the Roots stage, 0 otherwise. Any shield makes DamagePrefix block
    /// damage.
    /// </summary>
    private int Shields => stage != Stage.Roots ? 0 : roots.Count(r => !r.cut);

    /// <summary>
    /// Maps a tongue index to its root slot. With 5 tongues and 2 roots, index 3 gives 0 and index
    /// 4 gives 1; lower indices give negatives, meaning not a root.
    /// </summary>
    private int RootOf(int i) => stage != Stage.Roots ? -1 : i - (Tongues - roots.Length);

    /// <summary>
    /// A root tongue stays locked (full RootHealth, grey tint) while its root is uncut and its teen
    /// either has not grown yet or is alive. After the teen dies it unlocks until the next one
    /// grows.
    /// </summary>
    private bool Locked(int i)
    {
        var r = RootOf(i);
        return r >= 0 && !roots[r].cut && (!roots[r].hadTeen || roots[r].teen != null && !roots[r].teen.dead);
    }

    /// <summary>
    /// Decides which tongues hunt when Pooled. In Roots, the check i &lt; Chasers short-circuits
    /// before roots[RootOf(i)], so indices below 3 never reach the negative-index lookup.
    /// </summary>
    private bool InPool(int i)
    {
        if (Raging)
        {
            return true;
        }

        if (Calm && i < CalmHunters)
        {
            return true;
        }

        if (stage == Stage.Roots && (i < Chasers || roots[RootOf(i)].cut))
        {
            return true;
        }

        return stage == Stage.Swat && i >= Swatters;
    }

    /// <summary>
    /// Returns null when the base prefab is not registered. Otherwise returns the scaled, rotated
    /// instance with the component already set up.
    /// </summary>
    public static GameObject Spawn(Vector3 at, Vector3 normal, float diameter, Transform parent)
    {
        var prefab = Spawner.Prefab(BasePrefab);
        if (prefab == null)
        {
            return null;
        }

        var go = Object.Instantiate(prefab, at, Quaternion.LookRotation(Vector3.up), parent);
        go.name = Title;
        go.SetActive(true);
        var width = Spawner.Width(go);
        // Scale factor from the measured width. A 1.5 m wide barnacle asked to be 6 m becomes x4;
        // the Max keeps a near-zero width from blowing up the scale.
        var scale = diameter / Mathf.Max(width, 0.05f);
        // Faces the surface normal. When the normal is nearly vertical, forward is used as the up
        // hint, because LookRotation with a near-parallel up is ill-defined.
        go.transform.rotation = Quaternion.LookRotation(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up);
        go.transform.localScale *= scale;
        go.AddComponent<MotherBarnacle>().Setup(diameter);
        ArenaPlugin.Log.LogInfo($"{Title}: {diameter:0.##} m across (barnacle {width:0.##} m, x{scale:0.##}) at {at}");
        return go;
    }

    /// <summary>
    /// Stops with a warning, leaving her unregistered, when the prefab lacks the basic tongue
    /// module. Every later method assumes den and tongues are set.
    /// </summary>
    private void Setup(float d)
    {
        diameter = d;
        den = GetComponent<DEN_Barnacle>();
        tongues = den?.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
        if (den == null || tongues == null)
        {
            ArenaPlugin.Log.LogWarning("Mother Barnacle: the barnacle has no tongues to steer.");
            return;
        }

        mothers[den] = this;
        den.maxHealth = den.health = Health;
        // The two arena effects scale explosive and melee damage; any effects the prefab already
        // had are appended after them.
        var effects = new List<Damageable.DamageEffect>
        {
            new()
            {
                id = "arena_explosive", requiredTags = new List<string>(ExplosionTags),
                damageMultiplier = BlastMultiplier(), damageEvent = new UnityEngine.Events.UnityEvent(),
            },
            new()
            {
                id = "arena_physical", requiredTags = new List<string> { "Melee" },
                damageMultiplier = Health / HammerHits / HammerDamage(), damageEvent = new UnityEngine.Events.UnityEvent(),
            },
        };
        //Everything she had already.
        if (den.damageEffects != null)
        {
            effects.AddRange(den.damageEffects.Where(x => x != null));
        }
        den.damageEffects = effects;

        ArenaPlugin.Log.LogInfo($"{Title}: {Health} HP, hammer hit {Health / HammerHits:0.##}; her multipliers: " +
                                (den.damageEffects == null || den.damageEffects.Count == 0 ? "none"
                                    : string.Join(", ", den.damageEffects.Select(x => $"[{string.Join(" ", x.requiredTags ?? new List<string>())}] x{x.damageMultiplier}"))));
        den.dropOnDamage = false;
        // Attack distance grows with size: a 6 m body gives 4.5 m.
        den.attackDistance = d / 2f + 1.5f;
        ArenaPlugin.Log.LogInfo($"{Title}: base tongues {tongues.tongues.Count}, speed {tongues.tongueSpeed}, retract speed {tongues.tongueRetractSpeed}, " +
                                $"pull {tongues.pullStrength}, scan {tongues.scanDistance}, reach {tongues.tongueReachTimeMin}-{tongues.tongueReachTimeMax} s, retract {tongues.tongueRetractTime} s");
        // Tongue tuning happens before the base values are captured below, so Moods' rage
        // multipliers apply on top of these tuned values.
        tongues.scanDistance = Range;
        tongues.tongueSpeed *= 1.1313599f;
        tongues.tongueRetractSpeed *= 1.6f;
        tongues.tongueReachTimeMin = 3f;
        tongues.tongueReachTimeMax = 6f;
        tongues.tongueRetractTime = 1.5f;
        baseSpeed = tongues.tongueSpeed;
        baseRetractSpeed = tongues.tongueRetractSpeed;
        baseRetractTime = tongues.tongueRetractTime;
        // OnHurt checks the stage and rage health lines after each hit.
        den._OnDamage += OnHurt;

        GrowTongues(tongues, Tongues, transform, Title);

        // Only tongues present after GrowTongues get health, an owner entry and an Aim. Null
        // entries are skipped, so a later aims lookup on one would fail.
        foreach (var t in tongues.tongues)
        {
            if (t?.tongue == null)
            {
                continue;
            }

            SetTongueHealth(t, TongueHealth);
            owners[t] = this;
            aims[t] = new Aim();
        }

        HpBars.Track(den, Title, true, null);

        // The tongue transforms are listed so the logged body hitbox excludes tentacle colliders.
        var roots = tongues.tongues.Where(t => t?.tongue != null).Select(t => t.tongue).ToList();
        ArenaPlugin.Log.LogInfo(Title + ": body hitbox: " + string.Join(", ", GetComponentsInChildren<Collider>()
                .Where(c => c != null && !roots.Any(t => c.transform.IsChildOf(t)))
                .Select(c => $"{c.name} {c.GetType().Name} {c.bounds.size}")));
    }

    /// <summary>Clones the first tongue until there are n of them, spread around the body.</summary>
    internal static void GrowTongues(Barnacle_Tongue_Interface_Module_Basic tongues, int n, Transform body, string who)
    {
        var first = tongues.tongues.FirstOrDefault(t => t?.tongue != null);
        // Object.MemberwiseClone, called by reflection, makes a shallow copy of the tongue logic
        // object; fields that must not be shared are replaced below.
        var clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);
        for (var i = tongues.tongues.Count; first != null && i < n; i++)
        {
            try
            {
                var go = Object.Instantiate(first.tongue.gameObject, first.tongue.parent);
                // Spreads copies evenly around the body's forward axis. With n = 5, copies 1 to 4
                // turn by 72, 144, 216 and 288 degrees from the first.
                go.transform.rotation = Quaternion.AngleAxis(360f * i / n, body.forward) * first.tongue.rotation;
                var t = (Barnacle_Tongue_Basic)clone.Invoke(first, null);
                t.tongue = go.transform;
                t.tongueDamage = new List<UT_Damage> { go.transform.GetChild(0).GetComponent<UT_Damage>() };
                t.goopParticle = go.GetComponentInChildren<ParticleSystem>();
                t.aimEye = null;
                tongues.tongues.Add(t);
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning($"{who}: extra tentacle {i}: {e.Message}");
                break;
            }
        }

        // Runs for every tongue, including originals, so all aim at the player and each has a
        // damage list from its first child.
        foreach (var t in tongues.tongues)
        {
            if (t?.tongue != null)
            {
                t.aimForPlayer = true;
                t.onlyAimForEntity = false;
                if (t.tongueDamage == null || t.tongueDamage.Count == 0)
                {
                    t.tongueDamage = new List<UT_Damage> { t.tongue.GetChild(0).GetComponent<UT_Damage>() };
                }
            }
        }
    }

    /// <summary>Sets the health of every one of the tongue's UT_Damage.</summary>
    internal static void SetTongueHealth(Barnacle_Tongue_Basic t, float hp)
    {
        foreach (var d in t.tongueDamage)
        {
            if (d != null)
            {
                d.maxHealth = d.health = hp;
            }
        }
    }

    /// <summary>
    /// Gives the tentacle's visible cylinder the given world thickness, keeping its
    /// length; returns that length, or 0 when it has no active visual.
    /// </summary>
    internal static float FitTentacle(Barnacle_Tongue_Basic t, float thickness, out Transform vis)
    {
        vis = null;
        if (t?.tongue == null || t.tongue.childCount == 0)
        {
            return 0f;
        }

        // The first child is taken as the visible cylinder; its local z scale is returned as the
        // length that After uses to build the touch segment.
        vis = t.tongue.GetChild(0);
        if (!vis.gameObject.activeInHierarchy)
        {
            vis = null;
            return 0f;
        }

        var length = vis.localScale.z;
        var parent = vis.parent.lossyScale;
        // Dividing by the parent's world scale gives the stated world thickness: under a parent
        // scaled x4, a 3 m thickness becomes a local scale of 0.75.
        vis.localScale = new Vector3(thickness / parent.x, thickness / parent.y, length / parent.z);
        return length;
    }

    /// <summary>What the hammer does, or 1 when none is found.</summary>
    internal static float HammerDamage()
    {
        // Resources.FindObjectsOfTypeAll also finds items that are not in the scene, so the
        // hammer's damage can be read before one is held.
        var melee = Resources.FindObjectsOfTypeAll<HandItem_Melee>()
            .FirstOrDefault(h => h != null && h.name.Contains("Hammer") && !h.name.Contains("Ban"));
        return melee != null && melee.damage > 0f ? melee.damage : 1f;
    }

    /// <summary>The explosive multiplier that makes Blasts full barrel blasts take her health.</summary>
    private static float BlastMultiplier()
    {
        var barrel = BarrelBlast();
        if (barrel <= 0f)
        {
            ArenaPlugin.Log.LogWarning("Mother Barnacle: no barrel explosion found, explosions x1.");
            return 1f;
        }

        // Example: with a 50-damage barrel, 100 / 12 / 50 ≈ 0.167.
        var need = Health / Blasts / barrel;
        ArenaPlugin.Log.LogInfo($"{Title}: a barrel blast does {barrel:0.##} at most -> explosions x{need:0.###} ({Health / Blasts:0.#} a full blast)");
        return need;
    }

    /// <summary>The damage one barrel explosion does at most, measured over every
    /// explosion the barrel prefab carries or references.</summary>
    internal static float BarrelBlast()
    {
        // Cached after the first call; the 0 written before the search means a failed search is
        // not repeated.
        if (blast >= 0f)
        {
            return blast;
        }

        blast = 0f;
        var prefab = Spawner.Prefab("Prop_Barrel_Explosive");
        if (prefab == null)
        {
            return blast;
        }

        var found = new List<UT_Explosion>(prefab.GetComponentsInChildren<UT_Explosion>(true));
        // Scans every field of every component on the barrel for GameObject or Component
        // references outside the prefab, so explosions the barrel spawns from another prefab are
        // counted too.
        foreach (var root in prefab.GetComponentsInChildren<Component>(true))
        {
            if (root == null)
            {
                continue;
            }

            foreach (var f in root.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
            {
                object v = null;
                // Fields that throw on read are skipped.
                try { v = f.GetValue(root); } catch { }
                var go = (v as GameObject) ?? (v as Component)?.gameObject;
                if (go != null && !go.transform.IsChildOf(prefab.transform))
                {
                    found.AddRange(go.GetComponentsInChildren<UT_Explosion>(true));
                }
            }
        }

        foreach (var e in found.Distinct())
        {
            foreach (var effect in e.effects ?? new List<UT_Explosion.ExplosionEffect>())
            {
                if (effect != null)
                {
                    // Takes the strongest effect at the centre of the blast (curve at 0, or 1 when
                    // there is no curve), scaled by the explosion's damageMult.
                    blast = Mathf.Max(blast, effect.damage * (effect.damageCurve?.Evaluate(0f) ?? 1f) * e.damageMult);
                }
            }
        }

        ArenaPlugin.Log.LogInfo(Title + ": barrel explosions found: " + string.Join(", ", found.Distinct().Select(x => x.name)));
        return blast;
    }

    /// <summary>
    /// Runs after every DEN_Barnacle.Damage but acts only for registered bosses. It catches the
    /// killing blow so Died runs at once.
    /// </summary>
    private static void DamagePostfix(DEN_Barnacle __instance, Damageable.DamageInfo info)
    {
        if (info == null || !mothers.TryGetValue(__instance, out var m))
        {
            return;
        }

        if (__instance.dead)
        {
            m.Died();
        }

        ArenaPlugin.Log.LogInfo(
            $"{Title} hit: {info.amount:0.##} ({info.type}; {string.Join(" ", info.tags ?? new List<string>())}) -> {__instance.health:0.#}/{__instance.maxHealth:0} HP");
    }

    /// <summary>Immune while any shield stands, or while she is starting her next
    /// pattern.</summary>
    private static bool DamagePrefix(DEN_Barnacle __instance, ref bool __result)
    {
        // Returning false skips the game's Damage and reports that nothing was dealt. Unregistered
        // barnacles and unshielded, non-ramping bosses pass through.
        if (!mothers.TryGetValue(__instance, out var m) || m == null || (!m.Ramping && m.Shields == 0))
        {
            return true;
        }

        __result = false;
        return false;
    }

    /// <summary>
    /// Handler for her _OnDamage event. Each hit causes at most one stage change, because each
    /// transition returns.
    /// </summary>
    private void OnHurt(Damageable.DamageInfo info)
    {
        if (den == null)
        {
            return;
        }

        var max = den.maxHealth;
        // Clamping stops one big hit from skipping a stage: at 60 HP a 20-damage hit would leave
        // 40, but health is set to 50 and Roots begins.
        if (stage == Stage.One && den.health <= max * RootsLine)
        {
            den.health = max * RootsLine;
            StartStage(Stage.Roots);
            return;
        }

        if (stage == Stage.Roots && den.health <= max * SwatLine)
        {
            den.health = max * SwatLine;
            StartStage(Stage.Swat);
            return;
        }

        // Rage lines apply only in stage One.
        if (stage != Stage.One)
        {
            return;
        }

        for (var i = 0; i < RageLines.Length; i++)
        {
            // Each line fires once: raged[i] is set before StartRage.
            if (!raged[i] && den.health <= max * RageLines[i])
            {
                raged[i] = true;
                StartRage();
            }
        }
    }

    /// <summary>
    /// Ignored while ramping. Otherwise it opens a RageWarn-second warning, then RageTime seconds
    /// of rage, and pulls every tentacle back.
    /// </summary>
    private void StartRage()
    {
        if (Ramping)
        {
            return;
        }

        warnEnd = Time.time + RageWarn;
        rageEnd = warnEnd + RageTime;
        // No shots during the warning. The first raging shot is a scare shot that AimTongue
        // offsets sideways.
        nextShot = warnEnd;
        scareShot = true;
        den.ReleaseGrapple();
        foreach (var t in tongues.tongues)
        {
            if (t?.tongue != null)
            {
                t.Retract();
            }
        }

        ArenaPlugin.Log.LogInfo(
            $"{Title}: enraged at {den.health:0.#}/{den.maxHealth:0} HP (shooting in {RageWarn} s)");
    }

    /// <summary>
    /// Marks every rage line as used and cancels any scheduled rage, so no stage One rage logic
    /// carries over. It then starts RampTime seconds of immunity before the first shot.
    /// </summary>
    private void StartStage(Stage s)
    {
        for (var i = 0; i < raged.Length; i++)
        {
            raged[i] = true;
        }

        nextRage = -1f;
        foreach (var r in roots)
        {
            DropSign(ref r.sign);
        }

        stage = s;
        warnEnd = rageEnd = 0f;
        rampEnd = Time.time + RampTime;
        nextShot = rampEnd;
        held = false;
        // The scan distance follows Reach, which doubles in the Swat stage.
        tongues.scanDistance = Reach;
        DropSwat();
        den.ReleaseGrapple();
        // Every tongue is retracted and reset to normal tongue health, with its aim flags cleared,
        // so no root or player shot survives the change.
        foreach (var t in tongues.tongues)
        {
            if (t?.tongue != null)
            {
                t.Retract();
                SetTongueHealth(t, TongueHealth);
                var a = aims[t];
                a.root = a.atYou = a.scare = false;
            }
        }

        if (s == Stage.Roots)
        {
            // Ladders returns at least roots.Length spots, because its wall loop fills the list.
            var rungs = Ladders();
            for (var i = 0; i < roots.Length; i++)
            {
                roots[i] = new Root { spot = rungs[i].spot, normal = rungs[i].normal };
                // Root tongues are the last roots.Length indices, matching RootOf, and they get
                // the tougher RootHealth.
                SetTongueHealth(tongues.tongues[Tongues - roots.Length + i], RootHealth);
            }
        }

        den.clipHandler?.PlaySound("barnacle:burp");
        ArenaPlugin.Log.LogInfo(
            $"{Title}: pattern {(s == Stage.Roots ? "C (roots)" : "D (barrel swat)")} at {den.health:0.#}/{den.maxHealth:0} HP (unhurt for {RampTime} s)");
    }

    /// <summary>
    /// Captures her health and each teen's health before the game applies the blast, so the postfix
    /// can measure what was dealt.
    /// </summary>
    private static void ExplodePrefix()
    {
        foreach (var m in mothers.Values)
        {
            if (m != null && m.den != null)
            {
                m.healthBefore = m.den.health;
            }
        }

        blastBefore.Clear();
        foreach (var t in MotherTeen.All)
        {
            if (t != null)
            {
                blastBefore[t] = t.health;
            }
        }
    }

    private static void ExplodePostfix(UT_Explosion __instance)
    {
        // The collections are copied with ToList so the loop is unaffected if they change during
        // the Damage calls BlastFix makes.
        foreach (var m in mothers.Values.ToList())
        {
            if (m != null && m.den != null)
            {
                BlastFix(__instance, m.den, m.diameter, m.healthBefore, Title);
            }
        }

        foreach (var t in MotherTeen.All.ToList())
        {
            if (t != null && blastBefore.TryGetValue(t, out var before))
            {
                BlastFix(__instance, t, Spawner.Width(t.gameObject), before, "Teen Barnacle");
            }
        }
    }

    /// <summary>Tops up what an explosion should have dealt, measured from her surface
    /// rather than her middle.</summary>
    private static void BlastFix(UT_Explosion x, DEN_Barnacle b, float size, float before, string who)
    {
        if (b.dead)
        {
            return;
        }

        var at = x.transform.position;
        var middle = Vector3.Distance(at, b.transform.position);
        // Cheap cull on centre distance before the collider-based surface distance is computed.
        if (middle > x.maxDistance + size)
        {
            return;
        }

        var surface = SurfaceDistance(b, at);
        if (surface <= BarrelTouch)
        {
            surface = 0f;
        }

        var tagger = b.GetComponentInChildren<ObjectTagger>();
        // Picks the first effect whose hitTags match her tagger; any effect qualifies when there
        // is no tagger or no hitTags.
        var effect = x.effects?.FirstOrDefault(e => e != null && (tagger == null || e.hitTags == null || tagger.HasTagInList(e.hitTags.ToArray())));
        var dealt = before - b.health;
        var what = $"blast '{x.name}' {surface:0.#} m from the body ({middle:0.#} m from the middle), reaches {(effect != null ? effect.distance : 0f):0.#} m, game dealt {dealt:0.##}";
        if (effect == null || effect.distance <= 0f || surface > effect.distance)
        {
            ArenaPlugin.Log.LogInfo(who + ": " + what + ": out of reach");
            return;
        }

        // Expected damage at her surface. With damage 100, curve 1 at distance 0, damageMult 1 and
        // the 0.083 multiplier, she should lose about 8.3; if the game dealt 2, missing is about
        // 6.3.
        var full = effect.damage * (effect.damageCurve?.Evaluate(surface / effect.distance) ?? 1f) * x.damageMult;
        var mult = b.damageEffects?.FirstOrDefault(e => e?.id == "arena_explosive")?.damageMultiplier ?? 1f;
        var missing = full * mult - dealt;
        if (missing <= 0.01f)
        {
            ArenaPlugin.Log.LogInfo(who + ": " + what + ": full hit by the game");
            return;
        }

        ArenaPlugin.Log.LogInfo($"{who}: {what}: adds {missing:0.##}");
        // Dividing by the multiplier offsets the one Damage applies again: 6.3 / 0.083 ≈ 76 raw
        // becomes 6.3 after it. The call goes through DamagePrefix, so shields and ramp still
        // block it.
        b.Damage(Damageable.DamageInfo.CreateDamageInfo(missing / mult, x.damageType, x.damageTags ?? ExplosionTags, null));
    }

    /// <summary>
    /// Distance from p to her body: the smaller of the centre distance and the distance to each
    /// enabled non-tentacle collider's axis-aligned bounds. It is 0 when p lies inside any bounds.
    /// </summary>
    internal static float SurfaceDistance(DEN_Barnacle b, Vector3 p)
    {
        var distance = Vector3.Distance(p, b.transform.position);
        var arms = (b.tongueInterface as Barnacle_Tongue_Interface_Module_Basic)?.tongues?
            .Where(t => t?.tongue != null).Select(t => t.tongue).ToList() ?? new List<Transform>();
        foreach (var c in b.GetComponentsInChildren<Collider>())
        {
            if (c != null && c.enabled && !arms.Any(t => c.transform.IsChildOf(t)))
            {
                distance = Mathf.Min(distance, Vector3.Distance(p, c.bounds.ClosestPoint(p)));
            }
        }

        return distance;
    }

    /// <summary>
    /// Same scheme as Setup, with parameters. Earlier arena_ effects are dropped before merging, so
    /// calling it again replaces rather than stacks them. Example: health 30, 3 blasts and a
    /// 50-damage barrel give a multiplier of 0.2.
    /// </summary>
    internal static void SetToughness(DEN_Barnacle b, float health, float blasts, float hits)
    {
        b.maxHealth = b.health = health;
        var barrel = BarrelBlast();
        var effects = new List<Damageable.DamageEffect>
        {
            new()
            {
                id = "arena_explosive", requiredTags = new List<string>(ExplosionTags),
                damageMultiplier = barrel > 0f ? health / blasts / barrel : 1f, damageEvent = new UnityEngine.Events.UnityEvent(),
            },
            new()
            {
                id = "arena_physical", requiredTags = new List<string> { "Melee" },
                damageMultiplier = health / hits / HammerDamage(), damageEvent = new UnityEngine.Events.UnityEvent(),
            },
        };
        if (b.damageEffects != null)
        {
            effects.AddRange(b.damageEffects.Where(x => x != null && !(x.id ?? "").StartsWith("arena_")));
        }

        b.damageEffects = effects;
    }

    /// <summary>
    /// Unregisters her barnacle and every tongue she put in owners, and destroys the root countdown
    /// signs.
    /// </summary>
    private void OnDestroy()
    {
        if (den != null)
        {
            mothers.Remove(den);
        }

        foreach (var t in aims.Keys)
        {
            owners.Remove(t);
        }

        foreach (var r in roots)
        {
            DropSign(ref r.sign);
        }
    }

    /// <summary>
    /// Must be called once before bosses behave differently from plain barnacles. Each patch checks
    /// the static maps, or MotherTeen, and leaves other barnacles to the game.
    /// </summary>
    public static void Patch(Harmony harmony)
    {
        harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "FindTarget"),
            prefix: new HarmonyMethod(typeof(MotherBarnacle), nameof(FindTargetPrefix)));
        harmony.Patch(AccessTools.Method(typeof(DEN_Barnacle), "Damage"),
            prefix: new HarmonyMethod(typeof(MotherBarnacle), nameof(DamagePrefix)),
            postfix: new HarmonyMethod(typeof(MotherBarnacle), nameof(DamagePostfix)));
        harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "ScanForHitEntity"),
            prefix: new HarmonyMethod(typeof(MotherBarnacle), nameof(ScanPrefix)));
        harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "PullTarget"),
            prefix: new HarmonyMethod(typeof(MotherBarnacle), nameof(PullPrefix)),
            postfix: new HarmonyMethod(typeof(MotherBarnacle), nameof(PullPostfix)));
        harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Interface_Module_Basic), "HurtHeld"),
            prefix: new HarmonyMethod(typeof(MotherBarnacle), nameof(HurtHeldPrefix)));
        harmony.Patch(AccessTools.Method(typeof(UT_Explosion), "Explode"),
            prefix: new HarmonyMethod(typeof(MotherBarnacle), nameof(ExplodePrefix)),
            postfix: new HarmonyMethod(typeof(MotherBarnacle), nameof(ExplodePostfix)));
        harmony.Patch(AccessTools.Method(typeof(DEN_Barnacle), "LateUpdate"),
            postfix: new HarmonyMethod(typeof(MotherBarnacle), nameof(LateUpdatePostfix)));
        harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "KillTongue"),
            postfix: new HarmonyMethod(typeof(MotherBarnacle), nameof(KillTonguePostfix)));
        harmony.Patch(AccessTools.Method(typeof(CL_Prop), "Damage"),
            prefix: new HarmonyMethod(typeof(MotherBarnacle), nameof(BarrelDamagePrefix)));
    }

    /// <summary>
    /// Replaces the game's target search. Teen tongues are held still, and boss tongues are aimed
    /// by AimTongue. For a boss tongue the original is skipped even when AimTongue throws.
    /// </summary>
    private static bool FindTargetPrefix(Barnacle_Tongue_Basic __instance)
    {
        if (MotherTeen.Owns(__instance))
        {
            Hold(__instance);
            return false;
        }

        if (!owners.TryGetValue(__instance, out var m) || m == null)
        {
            return true;
        }

        using (PerfMother.Time())
        {
            try
            {
                m.AimTongue(__instance);
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning("Mother Barnacle aim: " + e.Message);
            }
        }

        return false;
    }

    /// <summary>
    /// MotherTeen.Tick returning true means a teen handled the call.
    /// </summary>
    private static void LateUpdatePostfix(DEN_Barnacle __instance)
    {
        if (MotherTeen.Tick(__instance))
        {
            return;
        }

        if (!mothers.TryGetValue(__instance, out var m) || m == null)
        {
            return;
        }

        using (PerfMother.Time())
        {
            try
            {
                m.After();
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning("Mother Barnacle: " + e.Message);
            }
        }
    }

    /// <summary>A barrel she is pulling in or holding can't be set off.</summary>
    private static bool BarrelDamagePrefix(CL_Prop __instance, ref bool __result)
    {
        // Before SwatWait has passed in the Pulling step, the barrel can still be set off by
        // damage.
        foreach (var m in mothers.Values)
        {
            if (m == null || m.swatBarrel != __instance)
            {
                continue;
            }

            if (m.swat == Swat.Holding || m.swat == Swat.Pulling && Time.time >= m.swatAt + SwatWait)
            {
                __result = false;
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A tongue counts as a cut root only if it was on root duty (aim.root). It then becomes a
    /// chaser with normal health, and RootsTick no longer grows a teen there.
    /// </summary>
    private static void KillTonguePostfix(Barnacle_Tongue_Basic __instance)
    {
        MotherTeen.Cut(__instance);
        if (!owners.TryGetValue(__instance, out var m) || m == null)
        {
            return;
        }

        // IndexOf gives -1 for an unknown tongue, which RootOf turns into a negative slot rejected
        // below.
        var r = m.RootOf(m.tongues.tongues.IndexOf(__instance));
        if (r < 0 || r >= m.roots.Length || m.roots[r].cut || !m.aims[__instance].root)
        {
            return;
        }

        m.roots[r].cut = true;
        DropSign(ref m.roots[r].sign);
        m.aims[__instance].root = false;
        SetTongueHealth(__instance, TongueHealth);
        var left = m.Shields;
        ArenaPlugin.Log.LogInfo($"{Title}: ladder root {r} cut; its teen won't grow back, {m.Hunters} chasers now, {left} shield(s) left");
        BigText.Show(left > 0 ? "SHIELD CRACKED" : "SHIELD DOWN!", 70, left > 0 ? "dddde8" : "ffffff");
        m.den.clipHandler?.PlaySound("barnacle:hurt");
    }

    /// <summary>
    /// Returning false stops the tongue grabbing anything this scan. Scare shots, root shots and
    /// Swat-stage swatters never grab.
    /// </summary>
    private static bool ScanPrefix(Barnacle_Tongue_Basic __instance)
    {
        if (MotherTeen.Owns(__instance))
        {
            return false;
        }

        if (MotherTeen.IsBaby(__instance))
        {
            return MotherTeen.BabyGrabs(__instance);
        }

        if (!owners.TryGetValue(__instance, out var m) || m == null)
        {
            return true;
        }

        var p = ENT_Player.playerObject;
        if (p == null || __instance.tongue == null)
        {
            return true;
        }

        var aim = m.aims[__instance];
        if (aim.scare || aim.root || m.stage == Stage.Swat && m.tongues.tongues.IndexOf(__instance) < Swatters)
        {
            return false;
        }

        // Returning true runs the game's own scan. That happens when the tongue's path hits no
        // player-mask collider, or hits something other than the player.
        if (!Physics.Linecast(__instance.tongue.position, __instance.GetReachPosition(), out var hit, m.tongues.playerMask))
        {
            return true;
        }

        if (hit.collider.GetComponent<GameEntity>() != p)
        {
            return true;
        }

        // A player grab needs her not holding, not ramping, and fewer than Holds other tongues on
        // the player. In Roots (Holds 2) a third tongue passes by.
        var holding = m.tongues.tongues.Count(x => x != __instance && x != null && x.GetGrabbed() == p);
        return !m.held && !m.Ramping && holding < m.Holds;
    }

    /// <summary>
    /// __state.x of -1 tells the postfix there is nothing to restore. In the Swat stage, a tongue
    /// holding the player has its reel timer set to 1 and its pull left unchanged.
    /// </summary>
    private static void PullPrefix(Barnacle_Tongue_Basic __instance, out Vector2 __state)
    {
        __state = new Vector2(-1f, 0f);
        if (!owners.TryGetValue(__instance, out var m) || m == null)
        {
            return;
        }

        if (m.stage == Stage.Swat && __instance.GetGrabbed() == ENT_Player.playerObject)
        {
            reelTimer(__instance) = 1f;
            return;
        }

        if (!(__instance.GetGrabbed() is CL_Prop))
        {
            return;
        }

        // pullStrength and the reel rate live on the shared module, so the originals are saved
        // here and restored in PullPostfix. Without that restore, every prop pull would compound
        // the change for all tongues.
        __state = new Vector2(m.tongues.pullStrength, m.tongues.tongueReelIncreaseRate);
        var hard = CL_GameManager.IsHardmode();
        m.tongues.pullStrength *= hard ? 0.8f : PropPull;
        if (hard)
        {
            m.tongues.tongueReelIncreaseRate *= 0.375f;
        }
    }

    private static void PullPostfix(Barnacle_Tongue_Basic __instance, Vector2 __state)
    {
        if (__state.x < 0f || !owners.TryGetValue(__instance, out var m) || m == null)
        {
            return;
        }

        m.tongues.pullStrength = __state.x;
        m.tongues.tongueReelIncreaseRate = __state.y;
    }

    /// <summary>
    /// Replaces the bite loop for bosses. The first tongue holding something decides the outcome
    /// and the loop breaks, so at most one bite or vomit happens per call.
    /// </summary>
    private static bool HurtHeldPrefix(Barnacle_Tongue_Interface_Module_Basic __instance)
    {
        var barnacle = __instance.GetBarnacle();
        if (barnacle == null || !mothers.ContainsKey(barnacle))
        {
            return true;
        }

        foreach (var t in __instance.tongues)
        {
            var grabbed = t?.GetGrabbed();
            if (grabbed == null)
            {
                continue;
            }

            if (grabbed == barnacle)
            {
                t.Retract();
                break;
            }

            // Barrels held in the Swat stage are skipped so they are not bitten.
            if (mothers[barnacle].stage == Stage.Swat && grabbed is CL_Prop)
            {
                continue;
            }

            if (!t.CanBite())
            {
                continue;
            }

            var tagger = grabbed.GetTagger();
            // Entities with a vomit tag, or with no health at all, are spat out instead of bitten.
            if (barnacle.vomitTags != null && tagger != null && tagger.HasTagInList(barnacle.vomitTags.ToArray()) || grabbed.maxHealth == 0f)
            {
                t.Retract();
                barnacle.Vomit();
                break;
            }

            var bite = Damageable.DamageInfo.CreateDamageInfo(barnacle.damage, "barnacle");
            bite.sourceEntity = barnacle;
            bite.position = barnacle.transform.position;
            if (grabbed.Damage(bite))
            {
                barnacle.SetHasVomited(false);
            }

            eating(barnacle) = true;
            break;
        }

        return false;
    }

    /// <summary>
    /// Chooses where a boss tongue shoots: the player when allowed, otherwise a random surface. It
    /// then writes the private tongue fields so the game's reach logic follows that choice.
    /// </summary>
    private void AimTongue(Barnacle_Tongue_Basic t)
    {
        var index = tongues.tongues.IndexOf(t);
        // Tongues wait while she is ramping or warning, when they are Swat-stage swatters, and
        // when they are uncut roots that RootsTick steers.
        if (Ramping || Warning || stage == Stage.Swat && index < Swatters || RootOf(index) >= 0 && !roots[RootOf(index)].cut)
        {
            Wait(t);
            return;
        }

        var aim = aims[t];
        aim.spawned = false;
        aim.atYou = false;
        aim.scare = false;
        aim.root = false;
        var from = t.tongue.position;
        // Counts other tongues already shooting at the player and not retracting; when pooled,
        // only pool members count. This caps simultaneous chasers at Hunters.
        var chasing = aims.Count(a => a.Key != t && a.Value.atYou && state(a.Key) != Barnacle_Tongue_Core.TongueState.Retracting
                                      && (!Pooled || InPool(tongues.tongues.IndexOf(a.Key))));
        var reach = Reach;
        var dir = Vector3.zero;
        var atYou = false;
        var p = ENT_Player.playerObject;
        var you = Vector3.zero;
        var mine = !Pooled || InPool(index);
        if (!held && mine && chasing < Hunters && p != null && !p.dead && p.cCon != null)
        {
            you = p.transform.TransformPoint(p.cCon.center);
            // Predicted target: the controller centre plus Lead seconds of velocity, measured from
            // the tongue base.
            var to = you + p.cCon.velocity * Lead - from;
            // A shot needs the target within reach, within 85 degrees of her facing, and in line
            // of sight.
            if (to.magnitude < reach && Vector3.Angle(transform.forward, to) < 85f && Sees(p, from, you))
            {
                // Waits until ShotGap has passed since the last player shot; this spaces the
                // pool's shots.
                if (Time.time < nextShot)
                {
                    Wait(t);
                    return;
                }

                if (Raging && scareShot)
                {
                    scareShot = false;
                    aim.scare = true;
                    // The scare shot is pushed ScareMiss sideways, to a random side, perpendicular
                    // to the line of fire. If that line is vertical, forward replaces up in the
                    // cross product.
                    var side = Vector3.Cross(to, Vector3.up);
                    if (side.sqrMagnitude < 0.0001f)
                    {
                        side = Vector3.Cross(to, Vector3.forward);
                    }

                    to += side.normalized * ScareMiss * (Random.value < 0.5f ? -1f : 1f);
                }

                dir = to.normalized;
                atYou = true;
                nextShot = Time.time + ShotGap;
            }
        }

        // Pooled tongues without a player shot stay put instead of wandering.
        if (!atYou && Pooled)
        {
            Wait(t);
            return;
        }

        RaycastHit hit;
        bool found;
        if (atYou)
        {
            found = FirstHit(from, dir, reach, tongues.hitMask, null, out hit);
        }
        else
        {
            found = false;
            hit = default;
            // Wander shots pick random directions within about 72 degrees of her facing (dot at
            // least 0.3), for up to 8 tries. A hit is rejected when the path passes near a live
            // barrel.
            for (var tries = 0; tries < 8 && !found; tries++)
            {
                Vector3 random;
                do
                {
                    random = Random.onUnitSphere;
                } while (Vector3.Dot(random, transform.forward) < 0.3f);

                dir = random;
                found = FirstHit(from, dir, reach, tongues.hitMask, null, out hit) && !PastBarrel(from, hit.point);
            }
        }

        if (found)
        {
            aim.point = hit.point;
            aim.normal = hit.normal;
            // surface is true only for hits that are not on a GameEntity. Moods and After use it
            // to tell wall latches from hits on creatures.
            aim.surface = hit.collider.GetComponentInParent<GameEntity>() == null;
        }
        else if (atYou)
        {
            // A player shot that hits nothing still flies out to full reach, aimed at empty air.
            aim.point = from + dir * reach;
            aim.surface = false;
        }
        else
        {
            Wait(t);
            return;
        }

        aim.atYou = atYou;
        aim.shot = Time.time;
        targetFound(t) = true;
        wanderTarget(t) = false;
        aimPoint(t) = aim.point;
        aimTarget(t) = atYou ? you : aim.point;
        // Adds an upward push scaled by the tongue's gravity to the launch velocity, then resets
        // the state to Idle so the game's logic launches from this setup.
        reachVelocity(t) += Vector3.up * tongues.tongueGravity * 10f;
        state(t) = Barnacle_Tongue_Core.TongueState.Idle;
    }

    /// <summary>
    /// Used by Moods to pull back the oldest waiting pool tongue, so a fresh one can fire.
    /// </summary>
    private void Recall(Barnacle_Tongue_Basic t)
    {
        t.Retract();
    }

    private static bool PastBarrel(Vector3 a, Vector3 b)
    {
        // Sweeps a BarrelClear-radius capsule on all layers along the path; any live prop whose
        // name contains Barrel counts.
        return Physics.OverlapCapsule(a, b, BarrelClear, -1, QueryTriggerInteraction.Ignore).Any(c =>
        {
            if (c != null)
            {
                var prop = c.GetComponentInParent<CL_Prop>();
                if (prop != null && !prop.dead)
                {
                    return prop.name.Contains("Barrel");
                }
            }

            return false;
        });
    }

    /// <summary>
    /// While reaching and not yet latched, slides the reach point toward the aim at ShotSpeed.
    /// reachTime is pinned at 999, the same value Fire and the swat code use.
    /// </summary>
    private void Steer(Barnacle_Tongue_Basic t, Aim aim, Barnacle_Tongue_Core.TongueState s)
    {
        if (s != Barnacle_Tongue_Core.TongueState.Reaching)
        {
            return;
        }

        if (!t.HasLatched())
        {
            reachPoint(t) = Vector3.MoveTowards(reachPoint(t), aim.point, ShotSpeed * Time.deltaTime);
        }

        reachTime(t) = 999f;
    }

    /// <summary>
    /// Sends a tongue at a fixed surface point: used for root shots and for swat reaches at a
    /// barrel.
    /// </summary>
    private void Fire(Barnacle_Tongue_Basic t, Vector3 point, Vector3 normal, bool root = false)
    {
        var aim = aims[t];
        aim.point = point;
        aim.normal = normal;
        aim.surface = true;
        aim.root = root;
        aim.spawned = aim.atYou = aim.scare = false;
        aim.shot = Time.time;
        targetFound(t) = true;
        wanderTarget(t) = false;
        aimPoint(t) = point;
        t.Extend();
        reachTime(t) = 999f;
    }

    /// <summary>
    /// Each root tongue cycles through firing at its spot, latching and then growing a teen on the
    /// latch point. Cut roots only keep their countdown sign updated, which is hidden once cut.
    /// </summary>
    private void RootsTick()
    {
        if (stage != Stage.Roots)
        {
            return;
        }

        for (var i = 0; i < roots.Length; i++)
        {
            var root = roots[i];
            var t = tongues.tongues[Tongues - roots.Length + i];
            if (t?.tongue == null)
            {
                continue;
            }

            var aim = aims[t];
            var left = root.teenDied + TeenEvery - Time.time;
            var waiting = !root.cut && root.placed && root.hadTeen && (root.teen == null || root.teen.dead) && left > 0f;
            // Shows a countdown 2 m off the latch point while an uncut, placed root waits to
            // regrow its teen. For example, a teen dead at t = 100 shows 60 and counts down to t =
            // 160.
            Countdown(ref root.sign, aim.point + aim.normal * 2f, waiting ? $"teen in {Mathf.CeilToInt(left)}s" : null, 0.5f, transform.parent);
            if (root.cut)
            {
                continue;
            }

            // Health is reset every frame while locked, so damage to a root only counts once its
            // teen is dead.
            if (Locked(Tongues - roots.Length + i))
            {
                SetTongueHealth(t, RootHealth);
            }

            var s = t.GetState();
            // An idle root is re-fired at its spot. The ray runs 3 m past the spot so it lands on
            // the surface there; if nothing is hit, the spot itself is used. No re-fire happens
            // while ramping.
            if (s == Barnacle_Tongue_Core.TongueState.Idle)
            {
                root.placed = false;
                aim.root = false;
                if (!Ramping)
                {
                    var from = t.tongue.position;
                    var to = root.spot - from;
                    if (FirstHit(from, to.normalized, to.magnitude + 3f, tongues.hitMask, null, out var hit))
                    {
                        Fire(t, hit.point, hit.normal, true);
                    }
                    else
                    {
                        Fire(t, root.spot, root.normal, true);
                    }
                }
            }
            else if (aim.root)
            {
                Steer(t, aim, s);
                if (s == Barnacle_Tongue_Core.TongueState.Reaching && t.HasLatched())
                {
                    root.placed = true;
                }

                // The death time is recorded once per teen, when its entity is first seen gone.
                if (root.placed && (root.teen == null || root.teen.dead))
                {
                    if (root.teen != null)
                    {
                        root.teen = null;
                        root.teenDied = Time.time;
                        ArenaPlugin.Log.LogInfo($"{Title}: teen {i} died, back in {TeenEvery} s unless its root is cut");
                        WKMapLoader.MapApi.Say("Teen down! Cut its root before it grows back.");
                    }

                    // The first teen grows at once. Later ones wait TeenEvery seconds from the
                    // recorded death. teenDied is also set at spawn, which the countdown sign
                    // reads.
                    if (!root.hadTeen || Time.time >= root.teenDied + TeenEvery)
                    {
                        var teen = MotherTeen.Spawn(this, aim.point, aim.normal, -transform.forward, diameter * TeenSize, transform.parent);
                        root.teen = teen?.GetComponent<GameEntity>();
                        root.hadTeen = true;
                        root.teenDied = Time.time;
                    }
                }
            }
        }
    }

    /// <summary>
    /// A null text hides the sign without destroying it. Otherwise the sign is created on first
    /// use, reparented while keeping its world position, and then moved and relabelled.
    /// </summary>
    internal static void Countdown(ref GallerySign sign, Vector3 at, string text, float size, Transform parent)
    {
        if (text == null)
        {
            if (sign != null)
            {
                sign.gameObject.SetActive(false);
            }

            return;
        }

        if (sign == null)
        {
            sign = GallerySign.Make("", at, size, Color.white, null);
            sign.transform.SetParent(parent, true);
        }

        sign.gameObject.SetActive(true);
        sign.transform.position = at;
        sign.SetLabel(text);
    }

    internal static void DropSign(ref GallerySign sign)
    {
        if (sign != null)
        {
            Object.Destroy(sign.gameObject);
        }

        sign = null;
    }

    /// <summary>Where her roots go: the two tallest ladder columns below her, then
    /// walls on either side.</summary>
    private List<(Vector3 spot, Vector3 normal)> Ladders()
    {
        // up is the opposite of her facing, so heights are measured back toward the surface she
        // hangs from; negative values lie in front of her.
        var up = -transform.forward;
        var me = transform.position;
        var parent = transform.parent;
        var columns = new List<(Vector3 off, float low, float high)>();
        foreach (var c in parent != null ? parent.GetComponentsInChildren<Collider>(true) : FindObjectsOfType<Collider>())
        {
            if (c == null || c.transform.IsChildOf(transform) || !Named(c.transform, parent, "ladder"))
            {
                continue;
            }

            var bounds = c.bounds;
            var off = Vector3.ProjectOnPlane(bounds.center - me, up);
            var mid = Vector3.Dot(bounds.center - me, up);
            var half = Mathf.Abs(up.x) * bounds.extents.x + Mathf.Abs(up.y) * bounds.extents.y + Mathf.Abs(up.z) * bounds.extents.z;
            // Colliders within 2.5 m of each other across the plane merge into one column, whose
            // low and high widen to cover them all.
            var i = columns.FindIndex(x => Vector3.Distance(x.off, off) < 2.5f);
            if (i < 0)
            {
                columns.Add((off, mid - half, mid + half));
            }
            else
            {
                columns[i] = (columns[i].off, Mathf.Min(columns[i].low, mid - half), Mathf.Max(columns[i].high, mid + half));
            }
        }

        ArenaPlugin.Log.LogInfo("Mother Barnacle: ladder columns: " + (columns.Count == 0 ? "none"
            : string.Join(", ", columns.Select(x => $"{x.off.magnitude:0.#} m out, {x.low:0.#}..{x.high:0.#} m"))));
        // Usable columns top out below 1 m along up, span at least 4 m, and stand outside her
        // radius. They are sorted tallest first.
        var tall = columns.Where(x => x.high < 1f && x.high - x.low >= 4f && x.off.magnitude > diameter / 2f)
            .OrderByDescending(x => x.high - x.low).ToList();
        var picked = new List<(Vector3 off, float low, float high)>();
        if (tall.Count > 0)
        {
            picked.Add(tall[0]);
            // The second ladder prefers columns at least 90 degrees around from the first, then
            // the tallest. The default tuple FirstOrDefault returns when none remain has a span of
            // 0, so it is rejected.
            var other = tall.Skip(1).OrderByDescending(x => Vector3.Angle(x.off, tall[0].off) >= 90f ? 1 : 0)
                .ThenByDescending(x => x.high - x.low).FirstOrDefault();
            if (other.high - other.low >= 4f)
            {
                picked.Add(other);
            }
        }

        // Each ladder spot is its column's midpoint, with a normal pointing back toward her axis.
        List<(Vector3 spot, Vector3 normal)> spots = picked.Select(x => (me + x.off + up * ((x.low + x.high) / 2f), -x.off.normalized)).ToList();
        // Wall roots go halfway down to the floor below her, plus her radius. A floor 20 m below
        // the ray start with a 6 m body gives 13 m; without a floor, 12 m.
        var drop = Physics.Raycast(me - up * (diameter / 2f + 0.5f), -up, out var floor, 80f, tongues.hitMask, QueryTriggerInteraction.Ignore)
            ? floor.distance / 2f + diameter / 2f
            : 12f;
        // Walls are searched first opposite the first ladder, otherwise in a random direction,
        // then alternate sides; a ray that finds no wall puts the spot 10 m out.
        var side = spots.Count > 0
            ? -Vector3.ProjectOnPlane(spots[0].spot - me, up).normalized
            : Quaternion.AngleAxis(Random.value * 360f, up) * Vector3.ProjectOnPlane(Vector3.forward, up).normalized;
        if (side.sqrMagnitude < 0.01f)
        {
            side = Vector3.ProjectOnPlane(Vector3.right, up).normalized;
        }

        while (spots.Count < roots.Length)
        {
            var from = me - up * drop;
            var to = Physics.Raycast(from, side, out var wall, 60f, tongues.hitMask, QueryTriggerInteraction.Ignore) ? wall.point : from + side * 10f;
            spots.Add((to, -side));
            side = -side;
        }

        ArenaPlugin.Log.LogInfo($"{Title}: roots go to {string.Join(", ", spots.Select(x => x.spot.ToString()))} ({picked.Count} on ladders)");
        return spots;
    }

    /// <summary>
    /// Walks from t up the parent chain, stopping before top, and matches the word ignoring case.
    /// </summary>
    private static bool Named(Transform t, Transform top, string word)
    {
        for (; t != null && t != top; t = t.parent)
        {
            if (t.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool Gone(CL_Prop b) => b == null || b.dead || !b.gameObject.activeInHierarchy;

    /// <summary>
    /// A barrel counts as lit at 1 health or less, or while it burns.
    /// </summary>
    private static bool Lit(CL_Prop b) => b.health <= 1f || b.HasEffect("fire");

    /// <summary>
    /// Thrown barrels are updated first, even outside the Swat stage or after her death, so barrels
    /// already in the air still fly and blow. The swat state machine then runs.
    /// </summary>
    private void SwatTick()
    {
        for (var i = flying.Count - 1; i >= 0; i--)
        {
            var f = flying[i];
            if (Gone(f.barrel))
            {
                flying.RemoveAt(i);
                continue;
            }

            var body = f.barrel.GetComponent<Rigidbody>();
            if (body != null && !body.isKinematic)
            {
                // The throw velocity is reapplied each frame and spin is cleared, so the barrel
                // flies straight at the stored aim.
                body.linearVelocity = f.velocity;
                body.angularVelocity = Vector3.zero;
            }

            var age = Time.time - f.at;
            var at = f.barrel.transform.position;
            if ((SurfaceDistance(den, at) > ArmAt || NearYou(at, 2f)) && Touching(f.barrel) || age > 6f)
            {
                flying.RemoveAt(i);
                Blow(f.barrel);
            }
        }

        if (stage != Stage.Swat || Ramping || den.dead)
        {
            return;
        }

        switch (swat)
        {
            case Swat.None:
            {
                if (Time.time < lastSwat + SwatGap)
                {
                    return;
                }

                var barrel = PickBarrel();
                if (barrel == null)
                {
                    return;
                }

                // Tries the swatter tongues in turn, starting at swatTurn, and takes the first
                // idle one. Example: with swatTurn 0 and tongue 0 idle, swatTurn becomes 1, so
                // tongue 1 is tried first next time.
                for (var n = 0; n < Swatters; n++)
                {
                    var t = tongues.tongues[(swatTurn + n) % Swatters];
                    if (t?.tongue == null || t.GetState() != Barnacle_Tongue_Core.TongueState.Idle)
                    {
                        continue;
                    }

                    swatTurn = (swatTurn + n + 1) % Swatters;
                    swatTongue = t;
                    swatBarrel = barrel;
                    Fire(t, barrel.transform.position, Vector3.up);
                    swat = Swat.Reaching;
                    swatAt = Time.time;
                    ArenaPlugin.Log.LogInfo($"{Title}: goes for '{barrel.name}' {Vector3.Distance(barrel.transform.position, ENT_Player.playerObject.transform.position):0.#} m from you");
                    return;
                }

                return;
            }
            case Swat.Reaching:
            {
                if (Gone(swatBarrel) || Time.time > swatAt + 3f)
                {
                    DropSwat();
                    // A failed reach is retried after 0.5 s instead of a full SwatGap.
                    lastSwat = Time.time - SwatGap + 0.5f;
                    return;
                }

                var spot = swatBarrel.transform.position;
                targetPoint(swatTongue) = spot;
                reachPoint(swatTongue) = Vector3.MoveTowards(reachPoint(swatTongue), spot, SwatShot * Time.deltaTime);
                reachTime(swatTongue) = 999f;
                if (Vector3.Distance(reachPoint(swatTongue), spot) > 0.7f)
                {
                    return;
                }

                // Once the reach point is within 0.7 m, the grab is written straight into the
                // tongue. pullStrength is set to 0 so the game's pull does not fight the scripted
                // pull.
                grabbedEntity(swatTongue) = swatBarrel;
                grabbedLocal(swatTongue) = Vector3.zero;
                pullStrength(swatTongue) = 0f;
                reelTimer(swatTongue) = 1f;
                state(swatTongue) = Barnacle_Tongue_Core.TongueState.Pulling;
                swat = Swat.Pulling;
                swatAt = Time.time;
                return;
            }
            case Swat.Pulling:
            {
                if (Gone(swatBarrel))
                {
                    DropSwat();
                    lastSwat = Time.time;
                    return;
                }

                if (Time.time < swatAt + SwatWait)
                {
                    return;
                }

                var pulled = swatBarrel.GetComponent<Rigidbody>();
                if (pulled != null && !pulled.isKinematic)
                {
                    pulled.linearVelocity = (swatTongue.tongue.position - pulled.position).normalized * SwatPull;
                    pulled.angularVelocity *= 0.5f;
                }

                // Pulling stops when the barrel is within SwatTouch of her surface or 4 s after
                // the pull began, whichever comes first.
                if (SurfaceDistance(den, swatBarrel.transform.position) > SwatTouch && Time.time < swatAt + SwatWait + 4f)
                {
                    return;
                }

                var caught = swatBarrel;
                swatTongue.Retract();
                // A barrel already lit when it arrives explodes against her instead of being held.
                if (Lit(caught))
                {
                    swatBarrel = null;
                    swat = Swat.None;
                    lastSwat = Time.time;
                    ArenaPlugin.Log.LogInfo("Mother Barnacle: a lit barrel reached her");
                    Blow(caught);
                    return;
                }

                // Health 1 keeps a held barrel one hit from lit.
                caught.health = 1f;
                swat = Swat.Holding;
                return;
            }
            case Swat.Holding:
            {
                if (Gone(swatBarrel))
                {
                    DropSwat();
                    lastSwat = Time.time;
                    return;
                }

                var still = swatBarrel.GetComponent<Rigidbody>();
                if (still != null && !still.isKinematic)
                {
                    still.linearVelocity = Vector3.zero;
                    still.angularVelocity = Vector3.zero;
                }

                var p = ENT_Player.playerObject;
                // Throws at most once every SwatGap seconds since the last swat ended, and only at
                // a living player.
                if (Time.time < lastSwat + SwatGap || p == null || p.dead || p.cCon == null)
                {
                    return;
                }

                var velocity = (p.transform.TransformPoint(p.cCon.center) - swatBarrel.transform.position).normalized * ThrowSpeed;
                if (still != null)
                {
                    // Gravity is turned off so the reapplied velocity carries the barrel in a
                    // straight line.
                    still.useGravity = false;
                }

                flying.Add((swatBarrel, Time.time, velocity));
                ArenaPlugin.Log.LogInfo("Mother Barnacle: throws '" + swatBarrel.name + "' at you");
                swatBarrel = null;
                swat = Swat.None;
                lastSwat = Time.time;
                return;
            }
        }
    }

    private CL_Prop PickBarrel()
    {
        var p = ENT_Player.playerObject;
        if (p == null || p.dead)
        {
            return null;
        }

        // Candidates are barrels within SwatNear of the player, not already thrown, and within her
        // Reach.
        var found = Physics.OverlapSphere(p.transform.position, SwatNear, -1, QueryTriggerInteraction.Ignore)
            .Select(c => c.GetComponentInParent<CL_Prop>())
            .Where(b => b != null && !Gone(b) && b.name.Contains("Barrel") && !flying.Any(f => f.barrel == b)
                        && Vector3.Distance(b.transform.position, transform.position) < Reach)
            .Distinct()
            .ToList();
        // A barrel is dropped when something other than her or the barrel blocks the path from
        // tongue 0 to a point 1 m short of it.
        found.RemoveAll(b =>
        {
            var from = tongues.tongues[0].tongue.position;
            var to = b.transform.position - from;
            return to.magnitude > 1f && FirstHit(from, to.normalized, to.magnitude - 1f, tongues.hitMask, b.transform, out _);
        });
        return found.Count == 0 ? null : found[Random.Range(0, found.Count)];
    }

    private static bool NearYou(Vector3 at, float d)
    {
        var p = ENT_Player.playerObject;
        return p != null && p.cCon != null && Vector3.Distance(p.transform.TransformPoint(p.cCon.center), at) < d;
    }

    private bool Touching(CL_Prop b)
    {
        // Contact means any collider within BlowTouch that belongs neither to the barrel nor to
        // her.
        return Physics.OverlapSphere(b.transform.position, BlowTouch, -1, QueryTriggerInteraction.Ignore)
            .Any(c => c != null && !c.transform.IsChildOf(b.transform) && !c.transform.IsChildOf(transform));
    }

    private static void Blow(CL_Prop b)
    {
        if (Gone(b))
        {
            return;
        }

        // Kill is called directly with more than the barrel's full health and the explosion type,
        // without waiting for the barrel's own damage handling.
        b.Kill("explosion", Damageable.DamageInfo.CreateDamageInfo(b.maxHealth + 1f, "explosion", new List<string> { "SkipPropDelayedKill" }, null));
    }

    /// <summary>
    /// Retracts the swat tongue if it is out and clears the swat state. lastSwat is left to the
    /// caller.
    /// </summary>
    private void DropSwat()
    {
        if (swatTongue != null && swatTongue.GetState() != Barnacle_Tongue_Core.TongueState.Idle)
        {
            swatTongue.Retract();
        }

        swatTongue = null;
        swatBarrel = null;
        swat = Swat.None;
    }

    private void Wait(Barnacle_Tongue_Basic t)
    {
        Hold(t);
    }

    /// <summary>
    /// Clears the found target and aims the tongue at its own base, which holds it in place;
    /// MotherTeen-owned tongues use this too.
    /// </summary>
    internal static void Hold(Barnacle_Tongue_Basic t)
    {
        targetFound(t) = false;
        aimPoint(t) = t.tongue.position;
    }

    private bool FirstHit(Vector3 from, Vector3 dir, float dist, int mask, Transform skip, out RaycastHit hit)
    {
        return FirstHit(transform, from, dir, dist, mask, skip, out hit);
    }

    /// <summary>
    /// RaycastAll results are sorted nearest first; the first hit not on self or skip is returned.
    /// </summary>
    internal static bool FirstHit(Transform self, Vector3 from, Vector3 dir, float dist, int mask, Transform skip, out RaycastHit hit)
    {
        foreach (var h in Physics.RaycastAll(from, dir, dist, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
        {
            if (h.collider.transform.IsChildOf(self))
            {
                continue;
            }

            if (skip != null && h.collider.transform.IsChildOf(skip))
            {
                continue;
            }

            hit = h;
            return true;
        }

        hit = default;
        return false;
    }

    /// <summary>
    /// Player-mask colliders are included, so the player's own collider is the expected first hit;
    /// no hit at all also counts as a clear view.
    /// </summary>
    private bool Sees(ENT_Player p, Vector3 from, Vector3 you)
    {
        var to = you - from;
        if (!FirstHit(from, to.normalized, to.magnitude, tongues.hitMask | tongues.playerMask, null, out var hit))
        {
            return true;
        }

        return hit.collider.transform.IsChildOf(p.transform);
    }

    /// <summary>
    /// Per-frame work after the game's LateUpdate. Moods and RootsTick run only while she is alive;
    /// SwatTick always runs so thrown barrels finish.
    /// </summary>
    private void After()
    {
        var p = ENT_Player.playerObject;
        var touched = false;
        if (!den.dead)
        {
            Moods(p);
            RootsTick();
        }

        SwatTick();
        foreach (var t in tongues.tongues)
        {
            // Tentacles are refitted every frame; those without an active visual are skipped.
            var length = FitTentacle(t, TentacleThickness, out var vis);
            if (vis == null || den.dead || p == null || p.dead)
            {
                continue;
            }

            var aim = aims[t];
            if (t.GetGrabbed() == p)
            {
                touched = true;
            }
            else if (!aim.root && length > 0.3f && Touches(p, vis.position, vis.position + vis.forward * length))
            {
                touched = true;
            }

            // In stage One a surface shot that latches without grabbing spawns at most one brood;
            // the spawned flag stops repeats for the same shot.
            if (stage == Stage.One && !aim.spawned && aim.surface && t.GetState() == Barnacle_Tongue_Core.TongueState.Reaching
                && t.HasLatched() && t.GetGrabbed() == null)
            {
                aim.spawned = true;
                Brood(aim.point, aim.normal);
            }
        }

        if (touched && Time.time >= nextPoison)
        {
            nextPoison = Time.time + PoisonEvery;
            p.Damage(Damageable.DamageInfo.CreateDamageInfo(PoisonDamage, "poison"));
        }

        // Died runs each frame while she is dead; announcedDeath keeps it to one announcement.
        if (den.dead)
        {
            Died();
        }
    }

    /// <summary>
    /// Sets speeds for the current mood and handles pinning, hold limits, recalls and rage
    /// scheduling. It then updates the shield bar, the shake and the flash.
    /// </summary>
    private void Moods(ENT_Player p)
    {
        var raging = Raging;
        tongues.tongueSpeed = raging ? baseSpeed * RageSpeed : baseSpeed;
        tongues.tongueRetractSpeed = raging || Pooled ? baseRetractSpeed * RageRetract : baseRetractSpeed;
        tongues.tongueRetractTime = raging ? 0f : baseRetractTime;
        var missHold = MissHold;
        var pooled = Pooled;
        var holding = 0;
        var idle = 0;
        var back = 0;
        var pinned = false;
        Barnacle_Tongue_Basic oldest = null;
        for (var i = 0; i < tongues.tongues.Count; i++)
        {
            var t = tongues.tongues[i];
            if (t?.tongue == null)
            {
                continue;
            }

            if (p != null && t.GetGrabbed() == p)
            {
                holding++;
            }

            var aim = aims[t];
            // In the Swat stage, a tongue holding the player records when the hold began and lets
            // go after PinTime. While pinned, the player is slowed.
            if (stage == Stage.Swat && p != null && t.GetGrabbed() == p)
            {
                if (aim.pinned <= 0f)
                {
                    aim.pinned = Time.time;
                }
                else if (Time.time > aim.pinned + PinTime)
                {
                    t.Retract();
                    aim.pinned = 0f;
                }
                else
                {
                    pinned = true;
                }
            }
            else
            {
                aim.pinned = 0f;
            }

            // Idle tongues that hunt in rage or in the pool get a zero retract time.
            if ((raging || pooled && InPool(i)) && t.GetState() == Barnacle_Tongue_Core.TongueState.Idle)
            {
                retractTime(t) = 0f;
            }

            // waiting means a player shot is latched and holding nothing. Pool tongues latched to
            // a surface stay there indefinitely; others are capped at tongueReachTimeMax on a
            // surface, or at MissHold after an air miss.
            var waiting = aim.atYou && t.GetState() == Barnacle_Tongue_Core.TongueState.Reaching && t.HasLatched() && t.GetGrabbed() == null;
            if (waiting && pooled && aim.surface && InPool(i))
            {
                reachTime(t) = 999f;
            }
            else if (waiting)
            {
                reachTime(t) = Mathf.Min(reachTime(t), aim.surface ? tongues.tongueReachTimeMax : missHold);
            }

            if (pooled && InPool(i))
            {
                if (t.GetState() == Barnacle_Tongue_Core.TongueState.Idle)
                {
                    idle++;
                }

                if (t.GetState() == Barnacle_Tongue_Core.TongueState.Retracting)
                {
                    back++;
                }

                if (waiting && (oldest == null || aim.shot < aims[oldest].shot))
                {
                    oldest = t;
                }
            }
        }

        // Keeps at least Ahead pool tongues free. With fewer idle or retracting and the player
        // within reach, the oldest waiting shot is recalled.
        if (pooled && !held && idle + back < Ahead && oldest != null && p != null && !p.dead
            && Vector3.Distance(p.transform.position, transform.position) < Reach)
        {
            Recall(oldest);
        }

        // Reaching the hold limit ends a rage immediately.
        if (holding >= Holds && !held)
        {
            held = true;
            if (raging)
            {
                rageEnd = 0f;
                raging = false;
            }

            ArenaPlugin.Log.LogInfo($"{Title}: holds you with {holding} tentacles");
        }
        else if (holding == 0)
        {
            held = false;
        }

        PinSlowdown(pinned);
        var angry = Warning || raging;
        // The next rage is scheduled RageEvery seconds after a warning or rage ends, and starts
        // only in stage One when she is not held and not ramping.
        if (wasRaging && !angry)
        {
            nextRage = Time.time + RageEvery;
        }

        wasRaging = angry;
        if (stage == Stage.One && nextRage > 0f && !angry && !Ramping && !held && Time.time >= nextRage)
        {
            StartRage();
        }

        ShieldBar();
        // Bracing (ramp or warning) shakes her and flashes at twice the rate; raging flashes as a
        // hard blink.
        var bracing = Ramping || Warning;
        Shake(bracing);
        if (bracing)
        {
            Flash(true, FlashRate * 2f);
            return;
        }

        Flash(raging, FlashRate, raging);
    }

    /// <summary>
    /// Adds the slow buff once when pinning starts and removes it when pinning ends.
    /// </summary>
    private static void PinSlowdown(bool on)
    {
        var p = ENT_Player.playerObject;
        if (p == null || p.curBuffs == null)
        {
            return;
        }

        var has = p.curBuffs.HasBuffContainer(PinId);
        if (on && !has)
        {
            p.curBuffs.AddBuff(new BuffContainer
            {
                id = PinId,
                desc = "",
                loseOverTime = false,
                buffs = new List<BuffContainer.Buff> { new() { id = "addSlow", maxAmount = PinSlow, amount = PinSlow } },
            });
            return;
        }

        if (!on && has)
        {
            p.curBuffs.RemoveBuffContainer(PinId);
        }
    }

    private void Shake(bool on)
    {
        if (den.geo == null)
        {
            return;
        }

        // The rest rotation is captured on the first frame of shaking.
        if (on && !shook)
        {
            geoRest = den.geo.localRotation;
        }

        shook = on;
        if (!on)
        {
            return;
        }

        var speed = 20f;
        // Each Perlin sample lies between 0 and 1, so after subtracting 0.5 and scaling by 5 the
        // wobble stays within about 2.5 degrees per axis.
        var wobble = new Vector3(Mathf.PerlinNoise(Time.time * speed, 0.3f), Mathf.PerlinNoise(-Time.time * speed, 0.7f),
            Mathf.PerlinNoise(Time.time * speed, 1.1f)) - Vector3.one * 0.5f;
        den.geo.localRotation = geoRest * Quaternion.Euler(wobble * 5f);
    }

    private void Flash(bool on, float rate = FlashRate, bool blink = false)
    {
        var shields = Shields;
        // Look key from the shield count and the lock state of tongues 3 and 4; two shields with
        // both locked gives 2*4 + 1 + 2 = 11. Repainting is skipped when not flashing now or last
        // time and the key is unchanged.
        var look = shields * 4 + (Locked(3) ? 1 : 0) + (Locked(4) ? 2 : 0);
        if (!on && !flashing && look == painted)
        {
            return;
        }

        painted = look;
        // Materials are read once, on the first paint. Their original colours and textures are
        // kept so later paints start from them.
        if (!tintsRead)
        {
            tintsRead = true;
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
                {
                    continue;
                }

                var owner = tongues.tongues.FindIndex(x => x?.tongue != null && r.transform.IsChildOf(x.tongue));
                foreach (var m in r.materials)
                {
                    foreach (var prop in ColorProps)
                    {
                        if (m != null && m.HasProperty(prop))
                        {
                            tints.Add((m, prop, m.GetColor(prop), owner));
                        }
                    }

                    var tex = m == null ? null : new[] { "_MainTex", "_BaseMap", "_MainTexture" }.FirstOrDefault(m.HasProperty);
                    if (tex != null && !skins.ContainsKey(m))
                    {
                        skins[m] = (tex, m.GetTexture(tex));
                    }
                }
            }

            ArenaPlugin.Log.LogInfo($"{Title}: flash tints {tints.Count} colour(s): " +
                                    string.Join(", ", tints.Select(t => t.material.shader.name + "." + t.prop).Distinct()));
        }

        flashing = on;
        var wave = Mathf.Sin(Time.time * rate * 2f * Mathf.PI);
        // red is 0 when off, a square wave when blinking, and otherwise a smooth 0 to 1 pulse. At
        // FlashRate 4 it cycles 4 times a second.
        var red = !on ? 0f : blink ? (wave > 0f ? 1f : 0f) : 0.5f + 0.5f * wave;
        foreach (var tint in tints)
        {
            if (tint.material == null)
            {
                continue;
            }

            // The body goes grey while every shield stands and a tongue goes grey while locked. A
            // partly shielded body is brightened by HalfShield instead. Grey materials have their
            // texture swapped for white so the grey shows.
            var grey = tint.owner < 0 ? shields >= roots.Length : Locked(tint.owner);
            var basis = grey
                ? new Color(ShieldGrey.r, ShieldGrey.g, ShieldGrey.b, tint.colour.a)
                : tint.owner < 0 && shields > 0
                    ? new Color(tint.colour.r * HalfShield.r, tint.colour.g * HalfShield.g, tint.colour.b * HalfShield.b, tint.colour.a)
                    : tint.colour;
            if (skins.TryGetValue(tint.material, out var skin))
            {
                tint.material.SetTexture(skin.prop, grey ? Texture2D.whiteTexture : skin.texture);
            }

            tint.material.SetColor(tint.prop, Color.Lerp(basis, new Color(1f, 0.05f, 0.05f, tint.colour.a), red));
        }
    }

    /// <summary>
    /// Restyles the health bar only when the shield count changes. Shields show as grey segments
    /// out of roots.Length; 0 restores the normal bar.
    /// </summary>
    private void ShieldBar()
    {
        var shields = Shields;
        if (shields == barShields)
        {
            return;
        }

        barShields = shields;
        if (shields > 0)
        {
            HpBars.Style(den, ShieldGrey, shields, roots.Length);
            return;
        }

        HpBars.Style(den, null, -1, 0);
    }

    /// <summary>
    /// Clears timers and swat state, removes the player slow and the signs, and stops the flash
    /// before recording the win.
    /// </summary>
    private void Died()
    {
        if (announcedDeath)
        {
            return;
        }

        announcedDeath = true;
        warnEnd = rageEnd = rampEnd = 0f;
        DropSwat();
        PinSlowdown(false);
        foreach (var r in roots)
        {
            DropSign(ref r.sign);
        }

        Flash(false);
        BigText.Show("VICTORY!!", 90, null);
        ArenaPlugin.Log.LogInfo("Mother Barnacle: dead");
        Save.BossBeaten(Id);
    }

    /// <summary>
    /// Treats the player as a capsule along the controller's axis, widened by TouchRadius. It
    /// samples 13 evenly spaced points along the tentacle segment and reports a touch when any
    /// point is inside.
    /// </summary>
    private static bool Touches(ENT_Player p, Vector3 a, Vector3 b)
    {
        var c = p.cCon;
        var centre = p.transform.TransformPoint(c.center);
        var up = p.transform.up;
        var half = Mathf.Max(0f, c.height / 2f - c.radius);
        var radius = c.radius + TouchRadius;
        var low = centre - up * half;
        var high = centre + up * half;
        for (var i = 0; i <= 12; i++)
        {
            var point = Vector3.Lerp(a, b, i / 12f);
            if ((point - Closest(low, high, point)).sqrMagnitude < radius * radius)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Closest point on segment ab to q. A segment shorter than 0.001 m returns a.
    /// </summary>
    private static Vector3 Closest(Vector3 a, Vector3 b, Vector3 q)
    {
        var ab = b - a;
        var length = ab.sqrMagnitude;
        if (length < 1e-06f)
        {
            return a;
        }

        return a + ab * Mathf.Clamp01(Vector3.Dot(q - a, ab) / length);
    }

    /// <summary>
    /// Spawns a small barnacle at a latch point when her living brood is under MaxBrood and
    /// BroodEvery has passed. The point must be more than 1 m beyond her radius and at least
    /// BroodGap from every current child.
    /// </summary>
    private void Brood(Vector3 at, Vector3 normal)
    {
        if (Children >= MaxBrood || Time.time < nextBrood)
        {
            return;
        }

        if (Vector3.Distance(at, transform.position) < diameter / 2f + 1f)
        {
            return;
        }

        if (brood.Any(b => Vector3.Distance(b.transform.position, at) < BroodGap))
        {
            return;
        }

        var child = Spawner.Spawn(BasePrefab, at, normal, transform.parent, false);
        if (child == null)
        {
            return;
        }

        CenterOn(child, at, normal);
        Adopt(child);
        nextBrood = Time.time + BroodEvery;
    }

    /// <summary>
    /// Shifts go within the surface plane so the union of its non-tentacle mesh bounds is centred
    /// on at; the offset along the normal is unchanged.
    /// </summary>
    internal static void CenterOn(GameObject go, Vector3 at, Vector3 normal)
    {
        var bounds = default(Bounds);
        var any = false;
        foreach (var r in go.GetComponentsInChildren<Renderer>())
        {
            if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
            {
                continue;
            }

            if (r.name.Contains("Tentacle") || r.name.Contains("Tongue"))
            {
                continue;
            }

            if (any)
            {
                bounds.Encapsulate(r.bounds);
            }
            else
            {
                bounds = r.bounds;
                any = true;
            }
        }

        if (any)
        {
            go.transform.position += Vector3.ProjectOnPlane(at - bounds.center, normal);
        }
    }

    /// <summary>
    /// Searches every MotherBarnacle in the scene on each call and returns the closest, or null
    /// when there are none.
    /// </summary>
    internal static MotherBarnacle Nearest(Vector3 at) => FindObjectsOfType<MotherBarnacle>().OrderBy(m => Vector3.Distance(m.transform.position, at)).FirstOrDefault();

    internal int Children
    {
        get
        {
            // Children that were destroyed, are dead, or have no GameEntity are pruned before
            // counting.
            brood.RemoveAll(b => b == null || (b.GetComponent<GameEntity>()?.dead ?? true));
            return brood.Count;
        }
    }

    /// <summary>
    /// Tags the child with its mother and lists it once, even when adopted twice.
    /// </summary>
    internal void Adopt(GameObject child)
    {
        var tag = child.GetComponent<MotherChild>() ?? child.AddComponent<MotherChild>();
        tag.mother = this;
        if (!brood.Contains(child))
        {
            brood.Add(child);
        }
    }

    /// <summary>
    /// Per-tongue shot record. point and normal are the target; surface, atYou, scare and root
    /// describe the shot; spawned marks a brood made; shot is the fire time and pinned the hold
    /// start.
    /// </summary>
    private class Aim
    {
        public Vector3 point;
        public Vector3 normal;
        public bool surface;
        public bool spawned;
        public bool atYou;
        public bool scare;
        public bool root;
        public float shot;
        public float pinned;
    }

    /// <summary>
    /// Per-root state. placed is set on latch; teen and hadTeen track the grown teen; teenDied
    /// starts the regrow timer; sign is the countdown.
    /// </summary>
    private class Root
    {
        public Vector3 spot;
        public Vector3 normal;
        public bool placed;
        public bool cut;
        public GameEntity teen;
        public bool hadTeen;
        public GallerySign sign;
        public float teenDied = -1f;
    }

    private enum Stage
    {
        One = 0,
        Roots = 1,
        Swat = 2,
    }

    private enum Swat
    {
        None = 0,
        Reaching = 1,
        Pulling = 2,
        Holding = 3,
    }
}
