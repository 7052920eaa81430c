/*
 * Turns a scaled-up barnacle into a boss with three stages, chosen by OnHurt from her health: One,
 * Roots and Swat. Harmony patches installed by Patch send the game's tentacle, damage, explosion
 * and update calls to static prefixes and postfixes. These find her instance through the static
 * owners and mothers maps, and pass teen barnacles to MotherTeen first. Each frame
 * LateUpdatePostfix runs After, which calls Moods, RootsTick and SwatTick, then fits tentacles,
 * applies poison on touch and lays brood. FindTargetPrefix replaces the game's own target choice
 * with AimTongue. Non-blast hits are replaced by one fixed hammer hit tagged Melee, and blasts are
 * topped up to their surface strength by BlastFix. Setup, called from Spawn, must run first,
 * because it fills the maps the patches look her up in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// A Mother Barnacle: a scaled-up barnacle with extra tentacles that hunts the player,
    /// lays brood where her tentacles land, rages at set health, roots her tentacles to
    /// shielding teens at half health and swats barrels at a quarter.
    /// </summary>
    internal class MotherBarnacle : MonoBehaviour
    {
        /// <summary>
        /// Id is also the key given to Save when she dies, so it marks this boss as beaten; Title
        /// names the spawned object and labels the logs and the health bar.
        /// </summary>
        public const string Id = "arenaboss_barnacle_mother";
        public const string Title = "Mother Barnacle";
        /// <summary>
        /// Both she and her brood are spawned from this prefab; Spawn rescales it to the requested
        /// diameter.
        /// </summary>
        public const string BasePrefab = "Denizen_Barnacle_Small";

        internal const float DefaultDiameter = 6f;
        /// <summary>
        /// Health and HammerHits set the melee scaling built in Setup: a hammer hit on her becomes
        /// 100 / 4000 = 0.025 HP once the arena_physical multiplier applies, so 4000 hammer hits
        /// empty her.
        /// </summary>
        private const float Health = 100f;
        private const float HammerHits = 4000f;
        private const float Blasts = 12f;              // barrels

        /// <summary>
        /// Ordinary tentacles are reset to this health in Setup, at every stage change and when a
        /// root is cut.
        /// </summary>
        private const float TongueHealth = 5f;
        private const float RebarBlast = 0.5f;
        /// <summary>
        /// Total tentacles after GrowTongues. The last LadderRoots of them (indices 2, 3, 4) become
        /// roots in the Roots stage, and the first Swatters (0 and 1) fetch barrels in the Swat
        /// stage.
        /// </summary>
        private const int Tongues = 5;
        /// <summary>
        /// Range is both the tentacle scan distance and the aim range; Reach doubles it to 72 m in
        /// the Swat stage.
        /// </summary>
        private const float Range = 36f;
        /// <summary>
        /// Lead is read twice: as seconds of player velocity added to aimed shots, and as the
        /// smallest dot product with her forward that a random wander direction may have.
        /// </summary>
        private const float Lead = 0.3f;                // s, ahead of a moving player

        /// <summary>
        /// A touching tentacle deals PoisonDamage to the player at most once per PoisonEvery
        /// seconds.
        /// </summary>
        private const float PoisonDamage = 0.25f;
        private const float PoisonEvery = 1f;
        /// <summary>
        /// World thickness in metres that FitTentacle gives every tentacle each frame.
        /// </summary>
        private const float TentacleThickness = 3f;
        private const float TouchRadius = 0.35f;    // m around a tentacle

        private const int MaxBrood = 3;                 // down at the start
        private const float BroodGap = 2f;              // m between what she lays
        private const float BroodEvery = 2f;

        private const float RootsLine = 0.5f;           // points at which the roots start
        private const float SwatLine = 0.25f;           // points at which the barrel swat starts

        /// <summary>
        /// Rage timing in seconds: a 3 s warning, then 10 s of rage with 0.5 s between shots. After
        /// any warning or rage window closes, the next timed rage comes 12.5 s later. Each stage
        /// change makes her unhurtable for RampTime.
        /// </summary>
        private const float RageWarn = 3f;
        private const float RageTime = 10f;
        private const float RageGap = 0.5f;
        private const float RageEvery = 12.5f;
        /// <summary>
        /// In calm, only the first three tentacles (indices 0 to 2) form the hunting pool.
        /// </summary>
        private const int CalmHunters = 3;
        private const float CalmSlow = 2f;
        private const float RageMiss = 1f;
        /// <summary>
        /// During rage, reach speed is multiplied by RageSpeed; retract speed gets RageRetract
        /// during rage and also whenever the pool is in use.
        /// </summary>
        private const float RageSpeed = 1.5f;
        private const float RageRetract = 2f;
        private const float RampTime = 3f;

        /// <summary>
        /// Three roots. Each root tentacle is held at 15 HP while it guards its teen; teens are
        /// half her diameter and grow back 60 s after dying.
        /// </summary>
        private const int LadderRoots = 3;
        private const float RootHealth = 15f;
        private const float TeenSize = 0.5f;
        private const float TeenEvery = 60f;
        /// <summary>
        /// Brightness a root tentacle's tint reaches at full whiteness in Flash.
        /// </summary>
        private const float RootBright = 3f;
        /// <summary>
        /// In the Swat stage ShotGap splits ChaseCycle across the hunters, and CMiss caps how long
        /// a missed shot may stay stuck.
        /// </summary>
        private const float ChaseCycle = 3f;
        private const float CMiss = 1f;

        /// <summary>
        /// Barrel swat tuning: barrels within 10 m of the player qualify. A grabbed barrel is
        /// pulled at 25 m/s after 1 s and held for 1.5 s. It is then thrown at the player's
        /// position from 0.25 s earlier, timed to arrive in 0.45 s at 15 to 70 m/s, with 2 s
        /// between swats.
        /// </summary>
        private const int Swatters = 2;
        private const float SwatNear = 10f;
        private const float SwatWait = 1f;
        private const float SwatPull = 25f;
        private const float SwatGap = 2f;
        private const float FlightTime = 0.45f;
        private const float MinThrow = 15f;
        private const float MaxThrow = 70f;
        private const float HoldTime = 1.5f;
        private const float ThrowLag = 0.25f;
        /// <summary>
        /// SwatShot is how fast the swatter's tip chases the barrel. SwatTouch is how close to her
        /// surface a pulled barrel must come. BlowTouch is the contact radius of a thrown barrel.
        /// </summary>
        private const float SwatShot = 40f;
        private const float SwatTouch = 1.2f;
        private const float BlowTouch = 0.8f;
        /// <summary>
        /// A swat-stage tentacle holding the player lets go after PinTime; while it holds, a slow
        /// buff of PinSlow is applied. ArmAt is how far from her surface a thrown barrel must be
        /// before contact can set it off.
        /// </summary>
        private const float PinTime = 3f;
        private const float PinSlow = 1f;
        private const float ArmAt = 7f;

        /// <summary>
        /// ShotSpeed moves the tip of an unlatched steered shot; ScareMiss pushes the scare shot
        /// sideways off the player.
        /// </summary>
        private const float ShotSpeed = 80f;
        private const float ScareMiss = 1.2f;           // m off, to miss on purpose
        /// <summary>
        /// PropPull scales pull strength on props outside hard mode. BarrelClear is the capsule
        /// radius that rules out wander shots passing near a barrel. MaxHold is the grab limit in
        /// rage, calm and swat. Ahead is how many pooled tentacles must be home or idle. FlashRate
        /// is in flashes per second.
        /// </summary>
        private const float PropPull = 1.2f;
        private const float BarrelClear = 1.5f;
        private const int MaxHold = 3;
        private const int Ahead = 2;
        private const float FlashRate = 4f;

        /// <summary>
        /// The game barnacle she drives; null only when Setup found no tentacle module.
        /// </summary>
        private DEN_Barnacle den;
        private Barnacle_Tongue_Interface_Module_Basic tongues;
        private float diameter;
        private float nextPoison;
        private float nextBrood;
        private bool announcedDeath;
        private bool scareShot;
        /// <summary>
        /// Advances only forward, from One to Roots to Swat, through OnHurt and StartStage.
        /// </summary>
        private Stage stage;
        /// <summary>
        /// Set once at least Holds tentacles hold the player and cleared when none do; while set,
        /// new grabs, new aimed shots, recalls and timed rages are held back.
        /// </summary>
        private bool held;
        /// <summary>
        /// Absolute Time.time stamps, read by Warning, Raging and Ramping; 0 closes a window.
        /// </summary>
        private float warnEnd;
        private float rageEnd;
        private float rampEnd;
        /// <summary>
        /// Earliest time the next aimed shot may leave; AimTongue moves it on by ShotGap after each
        /// shot.
        /// </summary>
        private float nextShot;
        /// <summary>
        /// Whether the previous Moods call saw a warning or rage, so the end of a window can be
        /// found and the next timed rage scheduled.
        /// </summary>
        private bool wasRaging;
        /// <summary>
        /// Tentacle speeds captured after Setup's tuning; Moods derives the live values from these
        /// every frame, so the rage multipliers never pile up.
        /// </summary>
        private float baseSpeed;
        private float baseRetractSpeed;
        private float baseRetractTime;

        private const string RebarTag = "arena_rebar";
        /// <summary>
        /// Static, so the first rebar hit is logged once per process, not once per boss.
        /// </summary>
        private static bool rebarSeen;
        /// <summary>
        /// Her health just before the current explosion, written by ExplodePrefix and read by
        /// ExplodePostfix.
        /// </summary>
        private float healthBefore;
        /// <summary>
        /// A blast within this many metres of her surface is treated as if at distance zero in
        /// BlastFix, so it counts at full strength.
        /// </summary>
        private const float BarrelTouch = 0.75f;

        /// <summary>
        /// Barrel swat state machine: the phase, the tentacle and barrel involved, and swatAt, the
        /// time the current phase began. swatTurn alternates between the two swatters.
        /// </summary>
        private Swat swat;
        private Barnacle_Tongue_Basic swatTongue;
        private CL_Prop swatBarrel;
        private float swatAt;
        private int swatTurn;

        private const string PinId = "arena_pin_slow";
        /// <summary>
        /// Body rotation saved when shaking starts, so Shake wobbles around it instead of drifting.
        /// </summary>
        private Quaternion geoRest;
        private bool shook;
        /// <summary>
        /// tintsRead makes Flash gather materials only once; flashing records whether the last
        /// paint was a flash, so one more paint can clear it.
        /// </summary>
        private bool tintsRead;
        private bool flashing;

        /// <summary>
        /// One aim record per tentacle, added in Setup; other methods index it directly, so each
        /// tentacle in the module needs an entry.
        /// </summary>
        private readonly Dictionary<Barnacle_Tongue_Basic, Aim> aims = new Dictionary<Barnacle_Tongue_Basic, Aim>();
        private readonly List<GameObject> brood = new List<GameObject>();
        /// <summary>
        /// One flag per entry of RageLines, set when that line has fired; StartStage sets them all,
        /// so stage-One rage lines never fire later.
        /// </summary>
        private readonly bool[] raged = new bool[RageLines.Length];
        /// <summary>
        /// Time of the next timed rage; -1 means none is scheduled.
        /// </summary>
        private float nextRage = -1f;
        /// <summary>
        /// Fixed at LadderRoots entries; StartStage replaces each entry with a fresh Root when the
        /// Roots stage begins.
        /// </summary>
        private readonly Root[] roots = Enumerable.Range(0, LadderRoots).Select(_ => new Root()).ToArray();
        private float lastSwat = -99f;
        /// <summary>
        /// Thrown barrels: the barrel, when it was thrown, and the velocity SwatTick forces on it
        /// every frame.
        /// </summary>
        private readonly List<(CL_Prop, float, Vector3)> flying = new List<(CL_Prop, float, Vector3)>();
        /// <summary>
        /// Player centre samples for the last 2 s, read by YouAgo to aim throws at where the player
        /// was.
        /// </summary>
        private readonly Queue<(float, Vector3)> trail = new Queue<(float, Vector3)>();
        /// <summary>
        /// Each tinted colour: material, property name, original colour, and the index of the
        /// tentacle that owns it, or -1 for the body.
        /// </summary>
        private readonly List<(Material, string, Color, int)> tints = new List<(Material, string, Color, int)>();
        /// <summary>
        /// Signature of the last painted look; -1 forces the first paint.
        /// </summary>
        private int painted = -1;
        /// <summary>
        /// Original main texture per material, swapped for plain white while shielded and put back
        /// afterwards.
        /// </summary>
        private readonly Dictionary<Material, (string, Texture)> skins = new Dictionary<Material, (string, Texture)>();
        /// <summary>
        /// Last shield count sent to the health bar; -1 forces the first update.
        /// </summary>
        private int barShields = -1;

        /// <summary>
        /// A hit carrying either tag counts as a blast: it skips the hammer-hit rewrite and gets
        /// the explosive multiplier.
        /// </summary>
        private static readonly List<string> ExplosionTags = new List<string> { "explosion", "explosive" };
        /// <summary>
        /// Fractions of max health at which stage-One rage starts, here 75 HP of 100; other code
        /// reads raged[0] directly.
        /// </summary>
        private static readonly float[] RageLines = { 0.75f };
        /// <summary>
        /// ShieldGrey paints fully shielded parts. HalfShield has channels above 1, so multiplying
        /// by it brightens the body while some shields remain.
        /// </summary>
        internal static readonly Color ShieldGrey = new Color(0.9f, 0.9f, 0.93f, 1f);
        internal static readonly Color HalfShield = new Color(2.2f, 2.2f, 2.3f, 1f);

        /// <summary>
        /// Harmony patches receive only the game's objects, so these static maps lead from a
        /// tentacle or a barnacle back to its MotherBarnacle.
        /// </summary>
        private static readonly Dictionary<Barnacle_Tongue_Basic, MotherBarnacle> owners =
            new Dictionary<Barnacle_Tongue_Basic, MotherBarnacle>();
        private static readonly Dictionary<DEN_Barnacle, MotherBarnacle> mothers =
            new Dictionary<DEN_Barnacle, MotherBarnacle>();
        /// <summary>
        /// UT_Damage components, registered by SetTongueHealth, whose non-blast hits become one
        /// hammer hit.
        /// </summary>
        private static readonly HashSet<UT_Damage> counted = new HashSet<UT_Damage>();
        /// <summary>
        /// Cached hammer damage; -1 until first read.
        /// </summary>
        private static float plainHit = -1f;
        /// <summary>
        /// Colliders that Hitbox turned off, per tentacle, so exactly those are turned back on.
        /// </summary>
        private static readonly Dictionary<Barnacle_Tongue_Basic, List<Collider>> hitboxOff =
            new Dictionary<Barnacle_Tongue_Basic, List<Collider>>();
        /// <summary>
        /// Cached largest barrel blast: -1 means not searched yet, 0 means nothing was found.
        /// </summary>
        private static float blast = -1f;
        /// <summary>
        /// Teen health before the current explosion, cleared and refilled by ExplodePrefix.
        /// </summary>
        private static readonly Dictionary<DEN_Barnacle, float> blastBefore =
            new Dictionary<DEN_Barnacle, float>();
        private static readonly Perf.Section PerfMother = Perf.Make("*mother barnacle (tongues, after update)");

        /// <summary>
        /// By-name accessors into private fields of the game's tentacle and barnacle classes;
        /// assigning through them writes the game object's field in place.
        /// </summary>
        internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, bool> targetFound = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, bool>("targetFound");
        internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, bool> wanderTarget = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, bool>("wanderTarget");
        internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> aimPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("aimPoint");
        private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> aimTarget = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("aimTarget");
        private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> reachVelocity = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("reachVelocity");
        private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Barnacle_Tongue_Core.TongueState> state = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Barnacle_Tongue_Core.TongueState>("state");
        internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> reachTime = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("reachTime");
        internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> retractTime = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("retractTime");
        private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> pullStrength = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("pullStrength");
        private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, float> reelTimer = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, float>("reelTimer");
        private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, GameEntity> grabbedEntity = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, GameEntity>("grabbedEntity");
        private static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> grabbedLocal = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("grabbedLocalPosition");
        private static readonly AccessTools.FieldRef<DEN_Barnacle, bool> eating = AccessTools.FieldRefAccess<DEN_Barnacle, bool>("eating");
        internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> reachPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("reachPoint");
        internal static readonly AccessTools.FieldRef<Barnacle_Tongue_Basic, Vector3> targetPoint = AccessTools.FieldRefAccess<Barnacle_Tongue_Basic, Vector3>("targetPoint");

        /// <summary>
        /// Transforms of every barnacle's tentacles, rebuilt at most every half second by Tentacle;
        /// tentaclesAt holds the last rebuild time.
        /// </summary>
        private static readonly HashSet<Transform> tentacles = new HashSet<Transform>();
        private static float tentaclesAt = -1f;
        /// <summary>
        /// Colour property names tried on each material; each one present is tinted.
        /// </summary>
        private static readonly string[] ColorProps = { "_Color", "_BaseColor", "_MainColor", "_Tint" };

        internal float Diameter { get { return diameter; } }
        /// <summary>
        /// Warning covers the first RageWarn seconds after StartRage; Raging is the rest of the
        /// window up to rageEnd.
        /// </summary>
        private bool Warning { get { return Time.time < warnEnd; } }
        private bool Raging { get { return !Warning && Time.time < rageEnd; } }
        private bool Ramping { get { return Time.time < rampEnd; } }
        /// <summary>
        /// Swat stage doubles the range: 36 m becomes 72 m.
        /// </summary>
        private float Reach { get { return stage == Stage.Swat ? Range * 2f : Range; } }
        /// <summary>
        /// Roots stage after every root has been cut: she falls back to the calm and timed-rage
        /// pattern.
        /// </summary>
        private bool BAgain { get { return stage == Stage.Roots && Shields == 0; } }
        /// <summary>
        /// Calm needs either stage One after the first rage line has fired, or Roots with all
        /// shields down, and no warning or rage under way.
        /// </summary>
        private bool Calm { get { return (stage == Stage.One && raged[0] || BAgain) && !Warning && !Raging; } }
        /// <summary>
        /// Cap on tentacles aimed at the player at once: all 5 in rage, 3 in calm, 1 in plain stage
        /// One, and 0 otherwise, for example in the Swat stage.
        /// </summary>
        private int Hunters { get { return Raging ? Tongues : Calm ? CalmHunters : stage == Stage.One ? 1 : 0; } }
        /// <summary>
        /// When pooled, only InPool tentacles hunt and the rest may wander. Pooling holds during
        /// rage, calm and the later stages, but never during a ramp.
        /// </summary>
        private bool Pooled { get { return (Raging || Calm || stage != Stage.One) && !Ramping; } }
        /// <summary>
        /// Most tentacles that may hold the player before further grabs are refused: 3 in rage,
        /// calm or Swat, 1 otherwise.
        /// </summary>
        private int Holds { get { return Raging || Calm ? MaxHold : stage == Stage.Swat ? MaxHold : 1; } }
        private float ShotGap
        {
            get
            {
                if (Raging) return RageGap;
                if (Calm) return 1f;
                // Outside rage and calm there is no gap in stage One; in Swat, 3 s is split across
                // the hunters.
                return stage == Stage.Swat ? ChaseCycle / Hunters : 0f;
            }
        }
        private float MissHold
        {
            get
            {
                if (Raging || Calm) return RageMiss;
                // Time a missed shot may stay stuck. float.MaxValue leaves the game's reach time
                // as it is, because Moods takes the smaller value.
                return stage == Stage.Swat ? CMiss : float.MaxValue;
            }
        }
        /// <summary>
        /// Whether her teens should come back: only in the Roots stage while she lives.
        /// </summary>
        internal bool Respawns { get { return stage == Stage.Roots && den != null && !den.dead; } }
        /// <summary>
        /// Roots not yet cut; 0 outside the Roots stage, so DamagePrefix lets damage through there.
        /// </summary>
        private int Shields { get { return stage == Stage.Roots ? roots.Count(r => !r.cut) : 0; } }

        /// <summary>
        /// Maps a tentacle index to its root slot. With 5 tentacles and 3 roots the offset is 2:
        /// tentacle 2 is root 0 and tentacle 4 is root 2, while tentacles 0 and 1 give negatives,
        /// meaning not a root. Outside the Roots stage the result is always -1.
        /// </summary>
        private int RootOf(int i)
        {
            if (stage != Stage.Roots) return -1;
            return i - (Tongues - roots.Length);
        }

        /// <summary>
        /// A root counts as locked while uncut and either its first teen hasn't grown yet or that
        /// teen is alive. During a dead teen's countdown it is unlocked, so the cut can be made.
        /// </summary>
        private bool Locked(int i)
        {
            int r = RootOf(i);
            return r >= 0 && !roots[r].cut && (!roots[r].hadTeen || roots[r].teen != null && !roots[r].teen.dead);
        }

        /// <summary>
        /// All tentacles are in the pool during rage; in calm, only the first CalmHunters.
        /// </summary>
        private bool InPool(int i) { return Raging || Calm && i < CalmHunters; }

        // ---------------------------------------------------------------------------------
        // Setup
        // ---------------------------------------------------------------------------------

        /// <summary>Spawns one on a surface, standing <paramref name="diameter"/> metres across.</summary>
        public static GameObject Spawn(Vector3 at, Vector3 normal, float diameter, Transform parent)
        {
            // Returns null without spawning when the base prefab can't be found.
            GameObject prefab = Spawner.Prefab(BasePrefab);
            if (prefab == null) return null;
            // The fixed upward rotation lets Spawner.Width measure the prefab before it is turned
            // to the surface.
            GameObject go = Instantiate(prefab, at, Quaternion.LookRotation(Vector3.up), parent);
            go.name = Title;
            go.SetActive(true);
            float width = Spawner.Width(go);
            // Scale comes from the measured width, with a 5 cm floor so a tiny or zero width can't
            // blow up the scale. For example, a 1.5 m wide barnacle asked to be 6 m across is
            // scaled by 4.
            float scale = diameter / Mathf.Max(width, 0.05f);
            // Faces along the surface normal. When the normal is nearly vertical, world forward is
            // used as the up hint, because an up hint parallel to the facing gives no usable
            // rotation.
            go.transform.rotation = Quaternion.LookRotation(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up);
            go.transform.localScale *= scale;
            go.AddComponent<MotherBarnacle>().Setup(diameter);
            ArenaPlugin.Log.LogInfo($"{Title}: {diameter:0.##} m across (barnacle {width:0.##} m, x{scale:0.##}) at {at}");
            return go;
        }

        private void Setup(float d)
        {
            diameter = d;
            den = GetComponent<DEN_Barnacle>();
            // Without a basic tentacle module there is nothing to steer, so she stays unregistered
            // and every patch treats her as a plain barnacle.
            tongues = den?.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
            if (den == null || tongues == null)
            {
                ArenaPlugin.Log.LogWarning("Mother Barnacle: the barnacle has no tongues to steer.");
                return;
            }
            // From here on, the damage and update patches recognise this barnacle as her.
            mothers[den] = this;

            den.maxHealth = den.health = Health;
            // Builds her two arena multipliers and puts them ahead of the prefab's own effects.
            // Blasts are scaled so 12 full barrel blasts kill her. Melee is scaled so a hammer hit
            // deals 0.025 HP, which DamagePrefix relies on when it rewrites hits.
            var effects = new List<Damageable.DamageEffect>
            {
                new Damageable.DamageEffect
                {
                    id = "arena_explosive",
                    requiredTags = new List<string>(ExplosionTags),
                    damageMultiplier = BlastMultiplier(),
                    damageEvent = new UnityEngine.Events.UnityEvent(),
                },
                new Damageable.DamageEffect
                {
                    id = "arena_physical",
                    requiredTags = new List<string> { "Melee" },
                    damageMultiplier = Health / HammerHits / HammerDamage(),
                    damageEvent = new UnityEngine.Events.UnityEvent(),
                },
            };
            if (den.damageEffects != null)
                effects.AddRange(den.damageEffects.Where(x => x != null));
            den.damageEffects = effects;
            ArenaPlugin.Log.LogInfo($"{Title}: {Health} HP, hammer hit {Health / HammerHits:0.##}; her multipliers: "
                + (den.damageEffects == null || den.damageEffects.Count == 0 ? "none"
                    : string.Join(", ", den.damageEffects.Select(x =>
                        $"[{string.Join(" ", x.requiredTags ?? new List<string>())}] x{x.damageMultiplier}"))));
            // dropOnDamage is turned off; attackDistance grows with her size, 6 / 2 + 1.5 = 4.5 m
            // for the default diameter.
            den.dropOnDamage = false;
            den.attackDistance = d / 2f + 1.5f;

            ArenaPlugin.Log.LogInfo($"{Title}: base tongues {tongues.tongues.Count}, speed {tongues.tongueSpeed}, " +
                $"retract speed {tongues.tongueRetractSpeed}, pull {tongues.pullStrength}, scan {tongues.scanDistance}, " +
                $"reach {tongues.tongueReachTimeMin}-{tongues.tongueReachTimeMax} s, retract {tongues.tongueRetractTime} s");
            // Retunes the module before the base speeds are captured, so Moods works from these
            // values.
            tongues.scanDistance = Range;
            tongues.tongueSpeed *= 1.1313599f;
            tongues.tongueRetractSpeed *= 1.6f;
            tongues.tongueReachTimeMin = 3f;
            tongues.tongueReachTimeMax = 6f;
            tongues.tongueRetractTime = 1.5f;
            baseSpeed = tongues.tongueSpeed;
            baseRetractSpeed = tongues.tongueRetractSpeed;
            baseRetractTime = tongues.tongueRetractTime;

            // OnHurt checks the stage and rage lines after each hit.
            den._OnDamage += OnHurt;
            // Tentacles are grown before the loop, so the new ones also get their health, their
            // owner entry and an Aim record.
            GrowTongues(tongues, Tongues, transform, Title);
            foreach (Barnacle_Tongue_Basic t in tongues.tongues)
            {
                if (t?.tongue == null) continue;
                SetTongueHealth(t, TongueHealth);
                owners[t] = this;
                aims[t] = new Aim();
            }
            // Registers her on the health bar; ShieldBar later restyles it.
            HpBars.Track(den, Title, true, null);

            // Her body without the tentacles.
            List<Transform> roots = tongues.tongues.Where(t => t?.tongue != null).Select(t => t.tongue).ToList();
            // This local list of tentacle transforms shadows the roots field; the log lists only
            // colliders outside any tentacle.
            ArenaPlugin.Log.LogInfo("Mother Barnacle: body hitbox: " + string.Join(", ",
                GetComponentsInChildren<Collider>()
                    .Where(c => c != null && !roots.Any(t => c.transform.IsChildOf(t)))
                    .Select(c => $"{c.name} {c.GetType().Name} {c.bounds.size}")));
        }

        /// <summary>Copies extra tentacles off the barnacle's own ones, evenly round it, up to <paramref name="n"/>.</summary>
        internal static void GrowTongues(Barnacle_Tongue_Interface_Module_Basic tongues, int n, Transform body, string who)
        {
            // Extra tentacles copy the first tentacle that has a transform; when none does, the
            // loop adds nothing.
            Barnacle_Tongue_Basic proto = tongues.tongues.FirstOrDefault(t => t?.tongue != null);
            // MemberwiseClone makes a shallow copy of the tentacle object, so every field still
            // points at the prototype's objects until it is replaced below.
            MethodInfo clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            // Starts from the current count, so existing tentacles are kept and only the shortfall
            // up to n is added.
            for (int i = tongues.tongues.Count; proto != null && i < n; i++)
            {
                try
                {
                    GameObject go = Instantiate(proto.tongue.gameObject, proto.tongue.parent);
                    // Spreads copies evenly about her facing axis: with n = 5, copies 1 to 4 sit
                    // 72°, 144°, 216° and 288° round from the prototype.
                    go.transform.rotation = Quaternion.AngleAxis(360f * i / n, body.forward) * proto.tongue.rotation;
                    Barnacle_Tongue_Basic copy = (Barnacle_Tongue_Basic)clone.Invoke(proto, null);
                    copy.tongue = go.transform;
                    // The copy gets its own damage component, particles and transform. Otherwise
                    // hits, effects and movement would still go to the prototype.
                    copy.tongueDamage = new List<UT_Damage> { go.transform.GetChild(0).GetComponent<UT_Damage>() };
                    copy.goopParticle = go.GetComponentInChildren<ParticleSystem>();
                    copy.aimEye = null;
                    tongues.tongues.Add(copy);
                }
                catch (Exception e)
                {
                    ArenaPlugin.Log.LogWarning($"{who}: extra tentacle {i}: {e.Message}");
                    // One failed copy stops further copies, so indices stay consistent with the
                    // tentacles that exist.
                    break;
                }
            }
            // Every tentacle, old or new, aims for the player and gets a damage list if it had
            // none.
            foreach (Barnacle_Tongue_Basic t in tongues.tongues)
            {
                if (t?.tongue == null) continue;
                t.aimForPlayer = true;
                t.onlyAimForEntity = false;
                if (t.tongueDamage == null || t.tongueDamage.Count == 0)
                    t.tongueDamage = new List<UT_Damage> { t.tongue.GetChild(0).GetComponent<UT_Damage>() };
            }
        }

        /// <summary>
        /// Resets health and registers each damage component in counted, so TongueDamagePrefix
        /// rewrites its hits.
        /// </summary>
        internal static void SetTongueHealth(Barnacle_Tongue_Basic t, float hp)
        {
            foreach (UT_Damage d in t.tongueDamage)
            {
                if (d == null) continue;
                d.maxHealth = d.health = hp;
                counted.Add(d);
            }
        }

        // ---------------------------------------------------------------------------------
        // Damage
        // ---------------------------------------------------------------------------------

        private static float PlainHit { get { return plainHit > 0f ? plainHit : (plainHit = HammerDamage()); } }

        /// <summary>
        /// Blasts are recognised by tag, so any damage tagged with an explosion tag counts,
        /// whatever its source.
        /// </summary>
        private static bool Blast(Damageable.DamageInfo info) { return info.HasTagInList(ExplosionTags); }
        private static bool Rebar(Damageable.DamageInfo info) { return info.HasTag(RebarTag); }

        /// <summary>
        /// Tags a rebar projectile's hit once, for the rebar and piercing tags. A projectile counts
        /// as rebar if it is a Projectile_ReturnRebar or its name contains "rebar".
        /// </summary>
        private static void RebarTagPrefix(Projectile __instance, Damageable.DamageInfo damageInfo)
        {
            if (damageInfo == null || __instance == null) return;
            if (!(__instance is Projectile_ReturnRebar) && __instance.name.IndexOf("rebar", StringComparison.OrdinalIgnoreCase) < 0) return;
            if (damageInfo.tags == null) damageInfo.tags = new List<string>();
            // Both Projectile.OnDamage and Projectile_ReturnRebar.OnDamage are patched, so the tag
            // check keeps one hit from being tagged twice.
            if (damageInfo.tags.Contains(RebarTag)) return;
            damageInfo.tags.Add(RebarTag);
            if (!damageInfo.tags.Contains("arena_piercing")) damageInfo.tags.Add("arena_piercing");
            if (!rebarSeen)
            {
                rebarSeen = true;
                ArenaPlugin.Log.LogInfo("Mother Barnacle: rebar hit seen (" + __instance.name + "): tagged piercing");
            }
        }

        // A tentacle takes a plain hammer hit from anything but a blast.
        private static void TongueDamagePrefix(UT_Damage __instance, Damageable.DamageInfo info, out float __state)
        {
            // __state of -1 tells the postfix nothing was changed.
            __state = -1f;
            // Only registered tentacle damage components are rewritten; a blast keeps its own
            // amount.
            if (info == null || !counted.Contains(__instance) || Blast(info)) return;
            __state = info.amount;
            info.amount = PlainHit;
        }

        private static void TongueDamagePostfix(Damageable.DamageInfo info, float __state)
        {
            // Puts the original amount back after the game's Damage returns, so the caller's
            // DamageInfo is as it was.
            if (info != null && __state >= 0f) info.amount = __state;
        }

        /// <summary>
        /// Turns a tentacle's colliders off or back on. Only colliders that were enabled are turned
        /// off, and only those same ones are turned back on.
        /// </summary>
        internal static void Hitbox(Barnacle_Tongue_Basic t, bool on)
        {
            if (t?.tongue == null) return;
            bool off = hitboxOff.TryGetValue(t, out List<Collider> cols);
            // Nothing to do when the request matches the current state: on and not off, or off and
            // already off.
            if (on == !off) return;
            if (!on)
            {
                cols = t.tongue.GetComponentsInChildren<Collider>().Where(c => c.enabled).ToList();
                foreach (Collider c in cols) c.enabled = false;
                hitboxOff[t] = cols;
                return;
            }
            foreach (Collider c in cols)
                if (c != null) c.enabled = true;
            hitboxOff.Remove(t);
        }

        /// <summary>
        /// Sets the tentacle's first child to the given world thickness by dividing by its parent's
        /// lossy scale. Thickness 3 under a parent scaled 4 gives a local scale of 0.75. Returns
        /// the z scale read before the change, used as the length, or 0 when the child is missing
        /// or inactive.
        /// </summary>
        internal static float FitTentacle(Barnacle_Tongue_Basic t, float thickness, out Transform vis)
        {
            vis = null;
            if (t?.tongue == null || t.tongue.childCount == 0) return 0f;
            vis = t.tongue.GetChild(0);
            if (!vis.gameObject.activeInHierarchy)
            {
                vis = null;
                return 0f;
            }
            float length = vis.localScale.z;
            Vector3 parentScale = vis.parent.lossyScale;
            vis.localScale = new Vector3(thickness / parentScale.x, thickness / parentScale.y, length / parentScale.z);
            return length;
        }

        internal static float HammerDamage()
        {
            // Takes the first melee item whose name contains "Hammer" and not "Ban".
            HandItem_Melee hammer = Resources.FindObjectsOfTypeAll<HandItem_Melee>()
                .FirstOrDefault(h => h != null && h.name.Contains("Hammer") && !h.name.Contains("Ban"));
            // Falls back to 1 when no hammer is found or its damage is not positive; the negated
            // comparison also rejects NaN.
            if (hammer == null || !(hammer.damage > 0f)) return 1f;
            return hammer.damage;
        }

        private static float BlastMultiplier()
        {
            float barrel = BarrelBlast();
            if (barrel <= 0f)
            {
                ArenaPlugin.Log.LogWarning("Mother Barnacle: no barrel explosion found, explosions x1.");
                return 1f;
            }
            // Spreads her health over Blasts full barrel blasts. For example, a barrel blast of 50
            // gives 100 / 12 / 50 ≈ 0.167, so one full blast takes about 8.33 HP.
            float mult = Health / Blasts / barrel;
            ArenaPlugin.Log.LogInfo($"{Title}: a barrel blast does {barrel:0.##} at most -> explosions x{mult:0.###} ({Health / Blasts:0.#} a full blast)");
            return mult;
        }

        internal static float BarrelBlast()
        {
            // The search runs once; a result of 0 means nothing was found and is cached as well.
            if (blast >= 0f) return blast;
            blast = 0f;
            GameObject barrel = Spawner.Prefab("Prop_Barrel_Explosive");
            if (barrel == null) return blast;
            List<UT_Explosion> found = new List<UT_Explosion>(barrel.GetComponentsInChildren<UT_Explosion>(true));
            // Explosions may sit on objects a barrel only refers to, so every field of every
            // component is read. Any GameObject or Component found outside the barrel's own
            // hierarchy is searched for UT_Explosion too.
            foreach (Component c in barrel.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                {
                    object value = null;
                    // A field that throws on read is skipped.
                    try { value = f.GetValue(c); }
                    catch { }
                    GameObject go = value as GameObject;
                    if (!(value is GameObject)) go = (value as Component)?.gameObject;
                    if (go != null && !go.transform.IsChildOf(barrel.transform))
                        found.AddRange(go.GetComponentsInChildren<UT_Explosion>(true));
                }
            }
            foreach (UT_Explosion x in found.Distinct())
            {
                foreach (UT_Explosion.ExplosionEffect e in x.effects ?? new List<UT_Explosion.ExplosionEffect>())
                {
                    if (e != null)
                        blast = Mathf.Max(blast, e.damage * (e.damageCurve?.Evaluate(0f) ?? 1f) * x.damageMult);
                }
            }
            ArenaPlugin.Log.LogInfo("Mother Barnacle: barrel explosions found: " + string.Join(", ", found.Distinct().Select(x => x.name)));
            return blast;
        }

        /// <summary>
        /// Runs after the game's Damage, even when DamagePrefix skipped it. It records her death,
        /// logs the hit, then puts back the amount and removes a Melee tag that DamagePrefix added.
        /// </summary>
        private static void DamagePostfix(DEN_Barnacle __instance, Damageable.DamageInfo info, (float, bool) __state)
        {
            if (info == null || !mothers.TryGetValue(__instance, out MotherBarnacle mine)) return;
            if (__instance.dead) mine.Died();
            ArenaPlugin.Log.LogInfo($"{Title} hit: {info.amount:0.##} ({info.type}; {string.Join(" ", info.tags ?? new List<string>())}) -> {__instance.health:0.#}/{__instance.maxHealth:0} HP");
            if (__state.Item1 >= 0f) info.amount = __state.Item1;
            if (__state.Item2) info.tags.Remove("Melee");
        }

        private static bool DamagePrefix(DEN_Barnacle __instance, Damageable.DamageInfo info, ref bool __result, out (float, bool) __state)
        {
            // __state holds the original amount (-1 for unchanged) and whether Melee was added.
            __state = (-1f, false);
            if (info != null && mothers.ContainsKey(__instance) && !Blast(info))
            {
                __state.Item1 = info.amount;
                // A non-blast hit on her becomes one hammer hit. A rebar hit instead gets a fixed
                // amount divided by the arena_physical multiplier, so the two cancel once the
                // multiplier applies.
                info.amount = Rebar(info) ? 4.1666665f / (Health / HammerHits / HammerDamage()) : PlainHit;
                if (info.tags == null) info.tags = new List<string>();
                // The Melee tag makes arena_physical match. It is added only when missing, and the
                // postfix removes only what was added here.
                if (!info.tags.Contains("Melee"))
                {
                    info.tags.Add("Melee");
                    __state.Item2 = true;
                }
            }
            // A shielded teen takes no damage; __result false reports the hit as not dealt.
            if (MotherTeen.Shielded(__instance))
            {
                __result = false;
                return false;
            }
            // She is unhurtable while ramping after a stage change and while any root shield
            // stands; otherwise the game's Damage runs.
            if (!mothers.TryGetValue(__instance, out MotherBarnacle mine) || mine == null || !mine.Ramping && mine.Shields == 0)
                return true;
            __result = false;
            return false;
        }

        private void OnHurt(Damageable.DamageInfo info)
        {
            if (den == null) return;
            float max = den.maxHealth;
            // Health is clamped to the stage line, so one big hit can't skip a stage. For example,
            // a hit from 55 to 20 HP stops at 50 and starts Roots; the Swat stage needs a later
            // hit.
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
            // Rage lines only fire in stage One, each once, as tracked by raged.
            if (stage != Stage.One) return;
            for (int i = 0; i < RageLines.Length; i++)
            {
                if (raged[i] || den.health > max * RageLines[i]) continue;
                raged[i] = true;
                StartRage();
            }
        }

        private void StartRage()
        {
            // A stage ramp takes priority, so no rage starts during one.
            if (Ramping) return;
            warnEnd = Time.time + RageWarn;
            rageEnd = warnEnd + RageTime;
            // The first aimed shot waits for the warning to end, and that charge's first shot is
            // the scare shot.
            nextShot = warnEnd;
            scareShot = true;
            // Everything held is dropped and every tentacle pulled back, so the rage opens from
            // rest.
            den.ReleaseGrapple();
            foreach (Barnacle_Tongue_Basic t in tongues.tongues)
                if (t?.tongue != null)
                    t.Retract();
            ArenaPlugin.Log.LogInfo($"{Title}: enraged at {den.health:0.#}/{den.maxHealth:0} HP (shooting in {RageWarn} s)");
        }

        private void StartStage(Stage s)
        {
            // Marks all rage lines fired and cancels timed rages; in Roots, a timed rage returns
            // only after the last root is cut.
            for (int i = 0; i < raged.Length; i++) raged[i] = true;
            nextRage = -1f;
            foreach (Root r in roots) DropSign(ref r.sign);
            stage = s;
            warnEnd = rageEnd = 0f;
            // Three seconds of ramp: no damage, no aiming, and the first shot waits until it ends.
            rampEnd = Time.time + RampTime;
            nextShot = rampEnd;
            held = false;
            // Applies the new stage's reach, which doubles in Swat.
            tongues.scanDistance = Reach;
            DropSwat();
            den.ReleaseGrapple();
            foreach (Barnacle_Tongue_Basic t in tongues.tongues)
            {
                if (t?.tongue == null) continue;
                t.Retract();
                SetTongueHealth(t, TongueHealth);
                // Clears shot flags, so a tentacle left over as a root or scare shot isn't treated
                // as one in the new stage.
                Aim a = aims[t];
                a.root = a.atYou = a.scare = false;
            }
            if (s == Stage.Roots)
            {
                // Ladders always returns at least roots.Length spots, so each slot gets a fresh
                // Root and its tentacle goes up to RootHealth.
                List<(Vector3, Vector3)> spots = Ladders();
                for (int i = 0; i < roots.Length; i++)
                {
                    roots[i] = new Root { spot = spots[i].Item1, normal = spots[i].Item2 };
                    SetTongueHealth(tongues.tongues[Tongues - roots.Length + i], RootHealth);
                }
            }
            den.clipHandler?.PlaySound("barnacle:burp");
            ArenaPlugin.Log.LogInfo($"{Title}: pattern {(s == Stage.Roots ? "C (roots)" : "D (barrel swat)")} at {den.health:0.#}/{den.maxHealth:0} HP (unhurt for {RampTime} s)");
        }

        /// <summary>
        /// Records her health and every teen's health before an explosion, so the postfix can see
        /// what the game dealt.
        /// </summary>
        private static void ExplodePrefix()
        {
            foreach (MotherBarnacle m in mothers.Values)
                if (m != null && m.den != null)
                    m.healthBefore = m.den.health;
            blastBefore.Clear();
            foreach (DEN_Barnacle d in MotherTeen.All)
                if (d != null)
                    blastBefore[d] = d.health;
        }

        private static void ExplodePostfix(UT_Explosion __instance)
        {
            // Copies of the collections are iterated, because BlastFix deals damage, which can
            // kill and remove entries.
            foreach (MotherBarnacle m in mothers.Values.ToList())
                if (m != null && m.den != null)
                    BlastFix(__instance, m.den, m.diameter, m.healthBefore, Title);
            foreach (DEN_Barnacle d in MotherTeen.All.ToList())
                if (d != null && blastBefore.TryGetValue(d, out float before))
                    BlastFix(__instance, d, Spawner.Width(d.gameObject), before, "Teen Barnacle");
        }

        /// <summary>Tops a blast up to what it would deal at her surface, not her middle.</summary>
        private static void BlastFix(UT_Explosion x, DEN_Barnacle b, float size, float before, string who)
        {
            // Dead or shielded targets get no top-up, and anything beyond maxDistance plus the
            // target's size from her middle is skipped.
            if (b.dead || MotherTeen.Shielded(b)) return;
            Vector3 at = x.transform.position;
            float middle = Vector3.Distance(at, b.transform.position);
            if (middle > x.maxDistance + size) return;
            float dist = SurfaceDistance(b, at);
            // The game measures from her middle; this measures from her nearest collider.
            if (dist <= BarrelTouch) dist = 0f;
            ObjectTagger tagger = b.GetComponentInChildren<ObjectTagger>();
            // Uses the first effect whose hitTags match her tagger, or the first effect at all
            // when she has no tagger or the effect has no hitTags.
            UT_Explosion.ExplosionEffect effect = x.effects?.FirstOrDefault(e =>
                e != null && (tagger == null || e.hitTags == null || tagger.HasTagInList(e.hitTags.ToArray())));
            float dealt = before - b.health;
            string what = $"blast '{x.name}' {dist:0.#} m from the body ({middle:0.#} m from the middle), reaches {(effect != null ? effect.distance : 0f):0.#} m, game dealt {dealt:0.##}";
            if (effect == null || effect.distance <= 0f || dist > effect.distance)
            {
                ArenaPlugin.Log.LogInfo(who + ": " + what + ": out of reach");
                return;
            }
            // What the blast should do at her surface distance, from the effect's falloff curve.
            float raw = effect.damage * (effect.damageCurve?.Evaluate(dist / effect.distance) ?? 1f) * x.damageMult;
            float mult = (b.damageEffects?.FirstOrDefault(e => e?.id == "arena_explosive")?.damageMultiplier).GetValueOrDefault(1f);
            // The shortfall after her explosive multiplier. For example, raw 50 × 0.167 ≈ 8.33,
            // and if the game dealt 3, about 5.33 is missing. It is sent as 5.33 / 0.167 ≈ 32, so
            // the multiplier brings it back to 5.33.
            float missing = raw * mult - dealt;
            if (missing <= 0.01f)
            {
                ArenaPlugin.Log.LogInfo(who + ": " + what + ": full hit by the game");
                return;
            }
            ArenaPlugin.Log.LogInfo($"{who}: {what}: adds {missing:0.##}");
            // Uses the explosion's own tags, or the explosion tags when it has none, so the extra
            // hit is treated as a blast.
            b.Damage(Damageable.DamageInfo.CreateDamageInfo(missing / mult, x.damageType, x.damageTags ?? ExplosionTags, null));
        }

        /// <summary>
        /// Distance to the nearest enabled body collider, measured to its axis-aligned bounds and
        /// ignoring tentacles. Never more than the distance to her middle.
        /// </summary>
        internal static float SurfaceDistance(DEN_Barnacle b, Vector3 p)
        {
            float best = Vector3.Distance(p, b.transform.position);
            Barnacle_Tongue_Interface_Module_Basic module = b.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
            List<Transform> arms = module?.tongues?.Where(t => t?.tongue != null).Select(t => t.tongue).ToList()
                ?? new List<Transform>();
            foreach (Collider c in b.GetComponentsInChildren<Collider>())
            {
                if (c == null || !c.enabled || arms.Any(t => c.transform.IsChildOf(t))) continue;
                best = Mathf.Min(best, Vector3.Distance(p, c.bounds.ClosestPoint(p)));
            }
            return best;
        }

        /// <summary>
        /// Same health and multiplier setup as Setup, for another barnacle. Earlier arena_ effects
        /// are dropped, so calling it again replaces them instead of stacking them.
        /// </summary>
        internal static void SetToughness(DEN_Barnacle b, float health, float blasts, float hits)
        {
            b.maxHealth = b.health = health;
            float barrel = BarrelBlast();
            var effects = new List<Damageable.DamageEffect>
            {
                new Damageable.DamageEffect
                {
                    id = "arena_explosive",
                    requiredTags = new List<string>(ExplosionTags),
                    damageMultiplier = barrel > 0f ? health / blasts / barrel : 1f,
                    damageEvent = new UnityEngine.Events.UnityEvent(),
                },
                new Damageable.DamageEffect
                {
                    id = "arena_physical",
                    requiredTags = new List<string> { "Melee" },
                    damageMultiplier = health / hits / HammerDamage(),
                    damageEvent = new UnityEngine.Events.UnityEvent(),
                },
            };
            if (b.damageEffects != null)
                effects.AddRange(b.damageEffects.Where(x => x != null && !(x.id ?? "").StartsWith("arena_")));
            b.damageEffects = effects;
        }

        /// <summary>
        /// Removes her from the static lookups, so patches stop steering her tentacles, and
        /// destroys her countdown signs.
        /// </summary>
        private void OnDestroy()
        {
            if (den != null) mothers.Remove(den);
            foreach (Barnacle_Tongue_Basic t in aims.Keys) owners.Remove(t);
            foreach (Root r in roots) DropSign(ref r.sign);
        }

        // ---------------------------------------------------------------------------------
        // Patches
        // ---------------------------------------------------------------------------------

        public static void Patch(Harmony harmony)
        {
            // FindTarget, ScanForHitEntity, PullTarget and KillTongue patches steer tentacles.
            // Damage, Explode, UT_Damage and CL_Prop patches reshape damage. LateUpdate drives
            // each frame.
            harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "FindTarget"),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "FindTargetPrefix"));
            harmony.Patch(AccessTools.Method(typeof(DEN_Barnacle), "Damage"),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "DamagePrefix"),
                postfix: new HarmonyMethod(typeof(MotherBarnacle), "DamagePostfix"));
            harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "ScanForHitEntity"),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "ScanPrefix"));
            harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "PullTarget"),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "PullPrefix"),
                postfix: new HarmonyMethod(typeof(MotherBarnacle), "PullPostfix"));
            harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Interface_Module_Basic), "HurtHeld"),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "HurtHeldPrefix"));
            harmony.Patch(AccessTools.Method(typeof(UT_Explosion), "Explode"),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "ExplodePrefix"),
                postfix: new HarmonyMethod(typeof(MotherBarnacle), "ExplodePostfix"));
            harmony.Patch(AccessTools.Method(typeof(DEN_Barnacle), "LateUpdate"),
                postfix: new HarmonyMethod(typeof(MotherBarnacle), "LateUpdatePostfix"));
            harmony.Patch(AccessTools.Method(typeof(Barnacle_Tongue_Basic), "KillTongue"),
                postfix: new HarmonyMethod(typeof(MotherBarnacle), "KillTonguePostfix"));
            harmony.Patch(AccessTools.Method(typeof(UT_Damage), "Damage", new[] { typeof(Damageable.DamageInfo) }),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "TongueDamagePrefix"),
                postfix: new HarmonyMethod(typeof(MotherBarnacle), "TongueDamagePostfix"));
            harmony.Patch(AccessTools.Method(typeof(CL_Prop), "Damage"),
                prefix: new HarmonyMethod(typeof(MotherBarnacle), "BarrelDamagePrefix"));
            // OnDamage is patched on both the base and the rebar projectile class, each by its own
            // declaration.
            foreach (Type type in new[] { typeof(Projectile), typeof(Projectile_ReturnRebar) })
                harmony.Patch(AccessTools.DeclaredMethod(type, "OnDamage"),
                    prefix: new HarmonyMethod(typeof(MotherBarnacle), "RebarTagPrefix"));
        }

        // Prefix on the game's tongue behaviour: her own decisions instead of what the game would pick.
        private static bool FindTargetPrefix(Barnacle_Tongue_Basic __instance)
        {
            // Teen tentacles are aimed by MotherTeen; her tentacles by AimTongue. Both skip the
            // game's own choice.
            if (MotherTeen.Owns(__instance)) { MotherTeen.Aim(__instance); return false; }
            MotherBarnacle mine;
            if (!owners.TryGetValue(__instance, out mine) || mine == null) return true;
            using (PerfMother.Time())
            try { mine.AimTongue(__instance); }
            catch (Exception e) { ArenaPlugin.Log.LogWarning($"Mother Barnacle aim: {e.Message}"); }
            return false;
        }

        private static void LateUpdatePostfix(DEN_Barnacle __instance)
        {
            // MotherTeen.Tick returns true for teens, which are handled there.
            if (MotherTeen.Tick(__instance)) return;
            if (!mothers.TryGetValue(__instance, out MotherBarnacle mine) || mine == null) return;
            using (PerfMother.Time())
            try { mine.After(); }
            catch (Exception e) { ArenaPlugin.Log.LogWarning($"Mother Barnacle: {e.Message}"); }
        }

        // A barrel she holds or has nearly reeled in cannot be set off early.
        private static bool BarrelDamagePrefix(CL_Prop __instance, ref bool __result)
        {
            foreach (MotherBarnacle m in mothers.Values)
            {
                if (m == null || m.swatBarrel != __instance) continue;
                // A held barrel, or one pulled for more than SwatWait, ignores damage, so it
                // reaches her or the player intact.
                if (m.swat == Swat.Holding || m.swat == Swat.Pulling && Time.time >= m.swatAt + SwatWait)
                {
                    __result = false;
                    return false;
                }
            }
            return true;
        }

        private static void KillTonguePostfix(Barnacle_Tongue_Basic __instance)
        {
            // Every killed tentacle is reported to MotherTeen; only her latched roots go further.
            MotherTeen.Cut(__instance);
            if (!owners.TryGetValue(__instance, out MotherBarnacle mine) || mine == null) return;
            int r = mine.RootOf(mine.tongues.tongues.IndexOf(__instance));
            // Counts as a cut only for a root slot not cut before whose tentacle is latched as a
            // root; a tentacle cut on its way out doesn't count.
            if (r < 0 || r >= mine.roots.Length || mine.roots[r].cut || !mine.aims[__instance].root) return;
            mine.roots[r].cut = true;
            DropSign(ref mine.roots[r].sign);
            mine.aims[__instance].root = false;
            SetTongueHealth(__instance, TongueHealth);
            int left = mine.Shields;
            ArenaPlugin.Log.LogInfo($"{Title}: ladder root {r} cut; its teen won't grow back, {left} shield(s) left");
            BigText.Show(left > 0 ? "SHIELD CRACKED" : "SHIELD DOWN!", 70, left > 0 ? "dddde8" : "ffffff");
            // The last cut starts a rage straight away; BAgain then gives calm and timed rages.
            if (left == 0) mine.StartRage();
            mine.den.clipHandler?.PlaySound("barnacle:hurt");
        }

        private static bool ScanPrefix(Barnacle_Tongue_Basic __instance)
        {
            // Teen and baby tentacles decide their own grabs in MotherTeen.
            if (MotherTeen.Owns(__instance)) return MotherTeen.Grabs(__instance);
            if (MotherTeen.IsBaby(__instance)) return MotherTeen.BabyGrabs(__instance);
            if (!owners.TryGetValue(__instance, out MotherBarnacle mine) || mine == null) return true;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || __instance.tongue == null) return true;
            Aim aim = mine.aims[__instance];
            // Scare shots, roots and the swat-stage swatters never grab anything.
            if (aim.scare || aim.root || mine.stage == Stage.Swat && mine.tongues.tongues.IndexOf(__instance) < Swatters) return false;
            // Grabs only when the line from the tentacle base to its tip first meets the player.
            if (!Physics.Linecast(__instance.tongue.position, __instance.GetReachPosition(), out RaycastHit hit, mine.tongues.playerMask))
                return true;
            if (hit.collider.GetComponent<GameEntity>() != player) return true;
            int holding = mine.tongues.tongues.Count(x => !ReferenceEquals(x, __instance) && x != null && x.GetGrabbed() == player);
            // No grab while she already holds the player or is ramping. For example, in stage One
            // Holds is 1, so once one tentacle holds, the others can't grab.
            return !mine.held && !mine.Ramping && holding < mine.Holds;
        }

        private static void PullPrefix(Barnacle_Tongue_Basic __instance, out Vector2 __state)
        {
            // __state.x of -1 tells the postfix nothing was changed.
            __state = new Vector2(-1f, 0f);
            owners.TryGetValue(__instance, out MotherBarnacle mine);
            Barnacle_Tongue_Interface_Module_Basic module = mine != null ? mine.tongues : MotherTeen.Module(__instance);
            if (module == null) return;
            // In Swat a held player is pinned, not reeled: the reel timer is reset to 1 every
            // pull.
            if (mine != null && mine.stage == Stage.Swat && __instance.GetGrabbed() == ENT_Player.playerObject)
            {
                reelTimer(__instance) = 1f;
                return;
            }
            if (!(__instance.GetGrabbed() is CL_Prop)) return;
            // Pull strength and reel rate live on the module shared by all tentacles, so they are
            // saved here and restored in the postfix after this one pull.
            __state = new Vector2(module.pullStrength, module.tongueReelIncreaseRate);
            bool hard = CL_GameManager.IsHardmode();
            // Props are pulled 1.2 times harder in normal mode; hard mode pulls at 0.8 times and
            // reels at 0.375 times.
            module.pullStrength *= hard ? 0.8f : PropPull;
            if (hard) module.tongueReelIncreaseRate *= 0.375f;
        }

        private static void PullPostfix(Barnacle_Tongue_Basic __instance, Vector2 __state)
        {
            if (__state.x < 0f) return;
            owners.TryGetValue(__instance, out MotherBarnacle mine);
            Barnacle_Tongue_Interface_Module_Basic module = mine != null ? mine.tongues : MotherTeen.Module(__instance);
            if (module == null) return;
            module.pullStrength = __state.x;
            module.tongueReelIncreaseRate = __state.y;
        }

        /// <summary>
        /// Takes over the game's bite for her and her teens, and always skips the original. Only
        /// the first tentacle with a grabbed entity that is not skipped below acts each call.
        /// </summary>
        private static bool HurtHeldPrefix(Barnacle_Tongue_Interface_Module_Basic __instance)
        {
            DEN_Barnacle barnacle = __instance.GetBarnacle();
            if (barnacle == null || !mothers.ContainsKey(barnacle) && !MotherTeen.IsTeen(barnacle)) return true;
            mothers.TryGetValue(barnacle, out MotherBarnacle mine);
            foreach (Barnacle_Tongue_Basic t in __instance.tongues)
            {
                GameEntity held = t?.GetGrabbed();
                if (held == null) continue;
                // A tentacle holding its own barnacle just lets go.
                if (held == barnacle)
                {
                    t.Retract();
                    break;
                }
                // In Swat, held props are left alone, since SwatTick handles the barrel.
                if (mine != null && mine.stage == Stage.Swat && held is CL_Prop) continue;
                if (!t.CanBite()) continue;
                ObjectTagger tagger = held.GetTagger();
                // Entities with a vomit tag, or with no max health, are spat out instead of
                // bitten.
                if (barnacle.vomitTags != null && tagger != null && tagger.HasTagInList(barnacle.vomitTags.ToArray()) || held.maxHealth == 0f)
                {
                    t.Retract();
                    barnacle.Vomit();
                    break;
                }
                Damageable.DamageInfo bite = Damageable.DamageInfo.CreateDamageInfo(barnacle.damage, "barnacle");
                bite.sourceEntity = barnacle;
                bite.position = barnacle.transform.position;
                if (held.Damage(bite)) barnacle.SetHasVomited(false);
                // eating is set on her even when the bite dealt nothing.
                eating(barnacle) = true;
                break;
            }
            return false;
        }

        // ---------------------------------------------------------------------------------
        // Tentacles
        // ---------------------------------------------------------------------------------

        private void AimTongue(Barnacle_Tongue_Basic t)
        {
            int i = tongues.tongues.IndexOf(t);
            // Tentacles wait during a ramp or warning. In Swat the swatters wait for SwatTick, and
            // in Roots uncut roots wait for RootsTick.
            if (Ramping || Warning || stage == Stage.Swat && i < Swatters || RootOf(i) >= 0 && !roots[RootOf(i)].cut)
            {
                Wait(t);
                return;
            }
            Aim a = aims[t];
            // Clears the last shot's flags; the aim point is set anew below.
            a.spawned = false; a.atYou = false; a.scare = false; a.root = false;
            Vector3 from = t.tongue.position;
            // Counts other tentacles already out at the player; when pooled, only pool members
            // count.
            int out_ = aims.Count(x => !ReferenceEquals(x.Key, t) && x.Value.atYou
                && state(x.Key) != Barnacle_Tongue_Core.TongueState.Idle
                && (!Pooled || InPool(tongues.tongues.IndexOf(x.Key))));
            float reach = Reach;
            Vector3 dir = Vector3.zero;
            bool atYou = false;
            ENT_Player player = ENT_Player.playerObject;
            Vector3 you = Vector3.zero;
            // Whether this tentacle may hunt: always when not pooled, otherwise only in the pool.
            bool interest = !Pooled || InPool(i);

            if (!held & interest && out_ < Hunters && player != null && !player.dead && player.cCon != null)
            {
                // The player's target is the centre of the character controller.
                you = player.transform.TransformPoint(player.cCon.center);
                // Aims at where the player will be Lead seconds ahead. For example, running at 5
                // m/s moves the target 1.5 m.
                Vector3 away = you + player.cCon.velocity * Lead - from;
                // Shoots only within reach, within 85° of her facing, and when Sees finds a clear
                // line.
                if (away.magnitude < reach && Vector3.Angle(transform.forward, away) < 85f && Sees(player, from, you))
                {
                    // While the shot gap runs, a tentacle with a valid target waits instead of
                    // wandering.
                    if (Time.time < nextShot) { Wait(t); return; }
                    if (Raging && scareShot)
                    {
                        // One shot a charge aims to miss, wide of the player.
                        scareShot = false;
                        a.scare = true;
                        // Side is perpendicular to the aim and to up; for a vertical aim, world
                        // forward is used, since the cross with up vanishes.
                        Vector3 side = Vector3.Cross(away, Vector3.up);
                        if (side.sqrMagnitude < 1e-4f) side = Vector3.Cross(away, Vector3.forward);
                        away += side.normalized * ScareMiss * (UnityEngine.Random.value < 0.5f ? -1f : 1f);
                    }
                    dir = away.normalized;
                    atYou = true;
                    // The gap restarts on each shot: 0.5 s in rage, 1 s in calm, none in plain
                    // stage One.
                    nextShot = Time.time + ShotGap;
                }
            }
            // A pooled tentacle with no shot waits. In calm or Swat, non-pool tentacles may still
            // wander.
            if (!atYou && Pooled && (!Calm && stage != Stage.Swat || interest))
            {
                Wait(t);
                return;
            }

            RaycastHit hit = default(RaycastHit);
            bool landed;
            if (atYou)
            {
                // A missed player shot may hit nothing; it then flies to full reach.
                landed = FirstHit(from, dir, reach, tongues.hitMask, null, out hit);
            }
            else
            {
                landed = false;
                // Wander: up to 8 random directions with a dot of at least 0.3 with her facing,
                // roughly within 72° of it. Hits that pass within BarrelClear of a barrel are
                // rejected.
                for (int tries = 0; tries < 8 && !landed; tries++)
                {
                    Vector3 random;
                    do random = UnityEngine.Random.onUnitSphere;
                    while (Vector3.Dot(random, transform.forward) < Lead);
                    dir = random;
                    landed = FirstHit(from, dir, reach, tongues.hitMask, null, out hit) && !PastBarrel(from, hit.point);
                }
            }

            if (landed)
            {
                a.point = hit.point;
                a.normal = hit.normal;
                // Only a hit on something that is not a game entity counts as a surface, where
                // brood may be laid.
                a.surface = hit.collider.GetComponentInParent<GameEntity>() == null;
            }
            else if (atYou)
            {
                a.point = from + dir * reach;
                a.surface = false;
            }
            else { Wait(t); return; }

            a.atYou = atYou;
            a.shot = Time.time;
            // Writing the private fields and setting Aiming starts the shot as if the game had
            // found this target itself.
            targetFound(t) = true;
            wanderTarget(t) = false;
            aimPoint(t) = a.point;
            aimTarget(t) = atYou ? you : a.point;
            // Adds an upward kick to the reach velocity, scaled from the module's tongueGravity.
            reachVelocity(t) += Vector3.up * tongues.tongueGravity * 10f;
            state(t) = Barnacle_Tongue_Core.TongueState.Aiming;
        }

        private void Recall(Barnacle_Tongue_Basic t) { t.Retract(); }

        /// <summary>
        /// True when a live prop named with "Barrel" lies within BarrelClear of the segment; all
        /// layers are checked and triggers ignored.
        /// </summary>
        internal static bool PastBarrel(Vector3 a, Vector3 b)
        {
            return Physics.OverlapCapsule(a, b, BarrelClear, -1, QueryTriggerInteraction.Ignore).Any(c =>
            {
                if (c == null) return false;
                CL_Prop prop = c.GetComponentInParent<CL_Prop>();
                return prop != null && !prop.dead && prop.name.Contains("Barrel");
            });
        }

        /// <summary>
        /// Holds a steered shot on course: until latched, the tip moves to the aim point at
        /// ShotSpeed, and a reach time of 999 keeps it out.
        /// </summary>
        private void Steer(Barnacle_Tongue_Basic t, Aim aim, Barnacle_Tongue_Core.TongueState s)
        {
            if (s != Barnacle_Tongue_Core.TongueState.Reaching) return;
            if (!t.HasLatched())
                reachPoint(t) = Vector3.MoveTowards(reachPoint(t), aim.point, ShotSpeed * Time.deltaTime);
            reachTime(t) = 999f;
        }

        /// <summary>
        /// Sends a tentacle straight to a point through the game's Extend, flagged as a surface hit
        /// and optionally as a root.
        /// </summary>
        private void Fire(Barnacle_Tongue_Basic t, Vector3 point, Vector3 normal, bool root = false)
        {
            Aim a = aims[t];
            a.point = point; a.normal = normal; a.surface = true;
            a.root = root;
            a.spawned = a.atYou = a.scare = false;
            a.shot = Time.time;
            targetFound(t) = true;
            wanderTarget(t) = false;
            aimPoint(t) = point;
            t.Extend();
            reachTime(t) = 999f;
        }

        // ---------------------------------------------------------------------------------
        // Roots
        // ---------------------------------------------------------------------------------

        private void RootsTick()
        {
            // Each root slot uses tentacle Tongues - roots.Length + i, so slot 0 is tentacle 2.
            if (stage != Stage.Roots) return;
            for (int i = 0; i < roots.Length; i++)
            {
                Root root = roots[i];
                Barnacle_Tongue_Basic t = tongues.tongues[Tongues - roots.Length + i];
                if (t?.tongue == null) continue;
                Aim aim = aims[t];
                // Seconds left before the dead teen regrows; the sign shows only while it counts
                // down on a placed, uncut root.
                float left = root.teenDied + TeenEvery - Time.time;
                bool counting = !root.cut && root.placed && root.hadTeen
                    && (root.teen == null || root.teen.dead) && left > 0f;
                Countdown(ref root.sign, aim.point + aim.normal * 2f,
                    counting ? $"teen in {Mathf.CeilToInt(left)}s" : null, 0.5f, transform.parent);
                if (root.cut) continue;
                // While locked, the root is refilled to RootHealth every frame, so damage can't
                // build up between frames.
                if (Locked(Tongues - roots.Length + i)) SetTongueHealth(t, RootHealth);

                Barnacle_Tongue_Core.TongueState s = t.GetState();
                // A root back at rest is sent out again to its spot, unless ramping, and loses its
                // placed mark until it latches.
                if (s == Barnacle_Tongue_Core.TongueState.Aiming)
                {
                    root.placed = false;
                    aim.root = false;
                    if (Ramping) continue;
                    Vector3 from = t.tongue.position;
                    Vector3 to = root.spot - from;
                    // Aims past the spot by 3 m and takes the first surface the ray meets, or the
                    // spot itself if nothing is hit.
                    if (FirstHit(from, to.normalized, to.magnitude + 3f, tongues.hitMask, null, out RaycastHit hit))
                        Fire(t, hit.point, hit.normal, true);
                    else
                        Fire(t, root.spot, root.normal, true);
                }
                else if (aim.root)
                {
                    Steer(t, aim, s);
                    // The root counts as placed only once it has latched; teens grow only on
                    // placed roots.
                    if (s == Barnacle_Tongue_Core.TongueState.Reaching && t.HasLatched()) root.placed = true;
                    if (!root.placed) continue;
                    if (root.teen != null && !root.teen.dead) continue;
                    // A teen that just died starts its 60 s regrowth countdown here.
                    if (root.teen != null)
                    {
                        root.teen = null;
                        root.teenDied = Time.time;
                        ArenaPlugin.Log.LogInfo($"{Title}: teen {i} died, back in {TeenEvery} s unless its root is cut");
                        WKMapLoader.MapApi.Say("Teen down! Cut its root before it grows back.");
                    }
                    // The first teen grows at once; later ones after TeenEvery from the last
                    // death.
                    if (!root.hadTeen || Time.time >= root.teenDied + TeenEvery)
                    {
                        GameObject teen = MotherTeen.Spawn(this, aim.point, aim.normal, -transform.forward, diameter * TeenSize, transform.parent);
                        root.teen = teen?.GetComponent<GameEntity>();
                        root.hadTeen = true;
                        root.teenDied = Time.time;
                    }
                }
            }
        }

        /// <summary>
        /// Shows, moves and relabels a sign, making it on first use under the given parent; null
        /// text hides it without destroying it.
        /// </summary>
        internal static void Countdown(ref GallerySign sign, Vector3 at, string text, float size, Transform parent)
        {
            if (text == null)
            {
                if (sign != null) sign.gameObject.SetActive(false);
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

        /// <summary>
        /// Destroys the sign and clears the reference, so Countdown makes a fresh one next time.
        /// </summary>
        internal static void DropSign(ref GallerySign sign)
        {
            if (sign != null) Destroy(sign.gameObject);
            sign = null;
        }

        /// <summary>Where the roots go: the tallest ladder columns around and below her, spread
        /// apart, then evenly round her on the walls for any that are missing.</summary>
        private List<(Vector3, Vector3)> Ladders()
        {
            // Up is away from her facing, so heights and ring directions are measured around her
            // own axis, whatever her rotation.
            Vector3 up = -transform.forward;
            Vector3 me = transform.position;
            Transform parent = transform.parent;
            List<(Vector3, float, float)> columns = new List<(Vector3, float, float)>();
            foreach (Collider c in parent != null ? parent.GetComponentsInChildren<Collider>(true) : FindObjectsOfType<Collider>())
            {
                // Only colliders under the parent with "ladder" somewhere in their path up to the
                // parent count, excluding her own.
                if (c == null || c.transform.IsChildOf(transform) || !Named(c.transform, parent, "ladder")) continue;
                Bounds b = c.bounds;
                Vector3 off = Vector3.ProjectOnPlane(b.center - me, up);
                float height = Vector3.Dot(b.center - me, up);
                // Half the collider's extent along up, from its axis-aligned bounds.
                float half = Mathf.Abs(up.x) * b.extents.x + Mathf.Abs(up.y) * b.extents.y + Mathf.Abs(up.z) * b.extents.z;
                // Colliders within 2.5 m of each other across the plane merge into one column,
                // spanning from its lowest bottom to its highest top.
                int at = columns.FindIndex(x => Vector3.Distance(x.Item1, off) < 2.5f);
                if (at < 0) columns.Add((off, height - half, height + half));
                else columns[at] = (columns[at].Item1, Mathf.Min(columns[at].Item2, height - half), Mathf.Max(columns[at].Item3, height + half));
            }
            ArenaPlugin.Log.LogInfo("Mother Barnacle: ladder columns: " + (columns.Count == 0 ? "none"
                : string.Join(", ", columns.Select(x => $"{x.Item1.magnitude:0.#} m out, {x.Item2:0.#}..{x.Item3:0.#} m"))));

            // A usable column tops out less than 1 m above her, spans at least 4 m, and stands
            // beyond her radius. Taller columns come first.
            List<(Vector3, float, float)> usable = columns
                .Where(x => x.Item3 < 1f && x.Item3 - x.Item2 >= 4f && x.Item1.magnitude > diameter / 2f)
                .OrderByDescending(x => x.Item3 - x.Item2).ToList();
            List<(Vector3, float, float)> picked = new List<(Vector3, float, float)>();
            // Picked columns must be at least 90° apart around her (360 / 3 × 0.75).
            float apart = 360f / roots.Length * 0.75f;
            foreach ((Vector3, float, float) c in usable)
                if (picked.Count < roots.Length && picked.All(x => Vector3.Angle(x.Item1, c.Item1) >= apart))
                    picked.Add(c);

            List<(Vector3, Vector3)> spots = picked
                .Select(x => (me + x.Item1 + up * ((x.Item2 + x.Item3) / 2f), -x.Item1.normalized)).ToList();
            // Missing spots are found at a height halfway down the drop below her. For example, a
            // 20 m drop under a 6 m barnacle puts it 10 + 3 = 13 m below her centre; with no floor
            // hit, 12 m.
            float floor = Physics.Raycast(me - up * (diameter / 2f + 0.5f), -up, out RaycastHit down, 80f, tongues.hitMask, QueryTriggerInteraction.Ignore)
                ? down.distance / 2f + diameter / 2f : 12f;
            Vector3 first = spots.Count > 0 ? Vector3.ProjectOnPlane(spots[0].Item1 - me, up).normalized
                : Quaternion.AngleAxis(UnityEngine.Random.value * 360f, up) * Vector3.ProjectOnPlane(Vector3.forward, up).normalized;
            if (first.sqrMagnitude < 0.01f) first = Vector3.ProjectOnPlane(Vector3.right, up).normalized;
            List<Vector3> even = Enumerable.Range(0, roots.Length)
                .Select(j => Quaternion.AngleAxis(360f / roots.Length * j, up) * first).ToList();
            // Even directions start from the first picked column. Those clear of picked columns
            // come first, then all of them again, so the loop below always has a direction.
            List<Vector3> ways = even.Where(w => picked.All(x => Vector3.Angle(x.Item1, w) >= apart)).Concat(even).ToList();
            for (int s = 0; spots.Count < roots.Length; s++)
            {
                Vector3 way = ways[s % ways.Count];
                Vector3 start = me - up * floor;
                // Casts out from that height; with no wall within 60 m, the spot is 10 m out along
                // that direction.
                Vector3 spot = Physics.Raycast(start, way, out RaycastHit wall, 60f, tongues.hitMask, QueryTriggerInteraction.Ignore)
                    ? wall.point : start + way * 10f;
                spots.Add((spot, -way));
            }
            ArenaPlugin.Log.LogInfo($"{Title}: roots go to {string.Join(", ", spots.Select(x => x.Item1.ToString()))} ({picked.Count} on ladders)");
            return spots;
        }

        /// <summary>
        /// Walks from t up to top, excluding top, and looks for the word in any name, ignoring
        /// case.
        /// </summary>
        private static bool Named(Transform t, Transform top, string word)
        {
            for (; t != null && t != top; t = t.parent)
                if (t.name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            return false;
        }

        // ---------------------------------------------------------------------------------
        // Barrel swat
        // ---------------------------------------------------------------------------------

        private static bool Gone(CL_Prop b) { return b == null || b.dead || !b.gameObject.activeInHierarchy; }
        /// <summary>
        /// A barrel counts as lit at 1 HP or less, or when it carries a fire effect.
        /// </summary>
        private static bool Lit(CL_Prop b) { return b.health <= 1f || b.HasEffect("fire"); }

        private void SwatTick()
        {
            // Thrown barrels fly even after she dies: each frame their velocity is forced and
            // their spin stopped.
            for (int i = flying.Count - 1; i >= 0; i--)
            {
                (CL_Prop barrel, float thrown, Vector3 velocity) = flying[i];
                if (Gone(barrel))
                {
                    flying.RemoveAt(i);
                    continue;
                }
                Rigidbody body = barrel.GetComponent<Rigidbody>();
                if (body != null && !body.isKinematic)
                {
                    body.linearVelocity = velocity;
                    body.angularVelocity = Vector3.zero;
                }
                float age = Time.time - thrown;
                Vector3 at = barrel.transform.position;
                // Contact only counts more than ArmAt from her surface or within 2 m of the
                // player, so a barrel can't go off on leaving her. The capsule runs from last
                // frame's position to the current one.
                Collider hit = SurfaceDistance(den, at) > ArmAt || NearYou(at, 2f) ? Touching(barrel, at - velocity * Time.deltaTime) : null;
                // A barrel that has flown for more than 6 s blows anyway.
                if (hit != null || age > 6f)
                {
                    ArenaPlugin.Log.LogInfo($"{Title}: thrown barrel blows {SurfaceDistance(den, at):0.#} m from her on "
                        + (hit != null ? "'" + hit.name + "'" : "its timer"));
                    flying.RemoveAt(i);
                    Blow(barrel);
                }
            }
            if (stage != Stage.Swat || Ramping || den.dead) return;
            RecordYou();
            switch (swat)
            {
                case Swat.None:
                {
                    // A new swat waits SwatGap after the last one ends.
                    if (Time.time < lastSwat + SwatGap) return;
                    CL_Prop barrel = PickBarrel();
                    if (barrel == null) return;
                    // Tries the two swatters in turn from swatTurn; only one at rest can go, and
                    // swatTurn moves past it for the next swat.
                    for (int p = 0; p < Swatters; p++)
                    {
                        Barnacle_Tongue_Basic t = tongues.tongues[(swatTurn + p) % Swatters];
                        if (t?.tongue == null || t.GetState() != Barnacle_Tongue_Core.TongueState.Aiming) continue;
                        swatTurn = (swatTurn + p + 1) % Swatters;
                        swatTongue = t;
                        swatBarrel = barrel;
                        Fire(t, barrel.transform.position, Vector3.up, false);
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
                        // A grab that didn't reach within 3 s retries after 0.5 s, not the full 2
                        // s gap.
                        lastSwat = Time.time - SwatGap + 0.5f;
                        return;
                    }
                    Vector3 at = swatBarrel.transform.position;
                    targetPoint(swatTongue) = at;
                    // The tip chases the barrel at SwatShot, even if it rolls; within 0.7 m it is
                    // grabbed.
                    reachPoint(swatTongue) = Vector3.MoveTowards(reachPoint(swatTongue), at, SwatShot * Time.deltaTime);
                    reachTime(swatTongue) = 999f;
                    if (Vector3.Distance(reachPoint(swatTongue), at) > 0.7f) return;
                    // The grab is written straight into the tentacle. Zero pull strength leaves
                    // the game's reeling still, so the manual pull below moves the barrel.
                    grabbedEntity(swatTongue) = swatBarrel;
                    grabbedLocal(swatTongue) = Vector3.zero;
                    pullStrength(swatTongue) = 0f;
                    reelTimer(swatTongue) = 1f;
                    state(swatTongue) = Barnacle_Tongue_Core.TongueState.Reeling;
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
                    // The barrel rests on the tentacle for SwatWait before the pull; after that it
                    // can no longer be damaged.
                    if (Time.time < swatAt + SwatWait) return;
                    Rigidbody body = swatBarrel.GetComponent<Rigidbody>();
                    if (body != null && !body.isKinematic)
                    {
                        body.linearVelocity = (swatTongue.tongue.position - body.position).normalized * SwatPull;
                        body.angularVelocity *= 0.5f;
                    }
                    // Pulls until within SwatTouch of her surface, or for at most 4 s of pulling.
                    if (SurfaceDistance(den, swatBarrel.transform.position) > SwatTouch && Time.time < swatAt + SwatWait + 4f) return;
                    CL_Prop barrel = swatBarrel;
                    swatTongue.Retract();
                    // A barrel lit on the way in blows up beside her.
                    if (Lit(barrel))
                    {
                        swatBarrel = null;
                        swat = Swat.None;
                        lastSwat = Time.time;
                        ArenaPlugin.Log.LogInfo("Mother Barnacle: a lit barrel reached her");
                        Blow(barrel);
                        return;
                    }
                    // An unlit barrel is set to 1 HP, so any later damage sets it off, then held.
                    barrel.health = 1f;
                    swat = Swat.Holding;
                    swatAt = Time.time;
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
                    Rigidbody body = swatBarrel.GetComponent<Rigidbody>();
                    if (body != null && !body.isKinematic)
                    {
                        body.linearVelocity = Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }
                    ENT_Player player = ENT_Player.playerObject;
                    // Throws after HoldTime once the player is alive and the swat gap has passed.
                    if (Time.time < lastSwat + SwatGap || Time.time < swatAt + HoldTime || player == null || player.dead || player.cCon == null) return;
                    Vector3 to = YouAgo(ThrowLag) - swatBarrel.transform.position;
                    // Speed covers the distance in FlightTime, within the throw range. For
                    // example, 18 m gives 40 m/s; 5 m gives 11.1, raised to 15; 40 m gives 88.9,
                    // cut to 70.
                    Vector3 velocity = to.normalized * Mathf.Clamp(to.magnitude / FlightTime, MinThrow, MaxThrow);
                    // Gravity is off for the flight, so the forced straight velocity holds.
                    if (body != null) body.useGravity = false;
                    flying.Add((swatBarrel, Time.time, velocity));
                    ArenaPlugin.Log.LogInfo($"{Title}: throws '{swatBarrel.name}' at you, {to.magnitude:0.#} m at {velocity.magnitude:0.#} m/s");
                    swatBarrel = null;
                    swat = Swat.None;
                    lastSwat = Time.time;
                    return;
                }
            }
        }

        private CL_Prop PickBarrel()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.dead) return null;
            // Candidates are live barrels within SwatNear of the player that aren't flying and lie
            // within her reach.
            List<CL_Prop> near = Physics.OverlapSphere(player.transform.position, SwatNear, -1, QueryTriggerInteraction.Ignore)
                .Select(c => c.GetComponentInParent<CL_Prop>())
                .Where(b => b != null && !Gone(b) && b.name.Contains("Barrel")
                    && !flying.Any(f => f.Item1 == b)
                    && Vector3.Distance(b.transform.position, transform.position) < Reach)
                .Distinct().ToList();
            // Drops barrels whose line from tentacle 0 is blocked, ignoring the barrel's own
            // colliders and stopping 1 m short of it.
            near.RemoveAll(b =>
            {
                Vector3 from = tongues.tongues[0].tongue.position;
                Vector3 to = b.transform.position - from;
                return to.magnitude > 1f && FirstHit(from, to.normalized, to.magnitude - 1f, tongues.hitMask, b.transform, out RaycastHit _);
            });
            return near.Count != 0 ? near[UnityEngine.Random.Range(0, near.Count)] : null;
        }

        /// <summary>
        /// Adds a sample each swat frame and drops samples more than 2 s old.
        /// </summary>
        private void RecordYou()
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.cCon == null) return;
            trail.Enqueue((Time.time, player.transform.TransformPoint(player.cCon.center)));
            while (trail.Count > 0 && trail.Peek().Item1 < Time.time - 2f) trail.Dequeue();
        }

        /// <summary>
        /// Returns the newest sample at least ago seconds old. For example, samples at 0.5, 0.3 and
        /// 0.1 s ago give the 0.3 s one for ago 0.25. With none old enough it gives the oldest, and
        /// with none at all the player's current centre.
        /// </summary>
        private Vector3 YouAgo(float ago)
        {
            Vector3 at = trail.Count > 0 ? trail.Peek().Item2 : Vector3.zero;
            foreach ((float when, Vector3 where) in trail)
            {
                if (when > Time.time - ago) break;
                at = where;
            }
            if (trail.Count == 0)
            {
                ENT_Player player = ENT_Player.playerObject;
                at = player.transform.TransformPoint(player.cCon.center);
            }
            return at;
        }

        private static bool NearYou(Vector3 at, float d)
        {
            ENT_Player player = ENT_Player.playerObject;
            return player != null && player.cCon != null
                && Vector3.Distance(player.transform.TransformPoint(player.cCon.center), at) < d;
        }

        /// <summary>
        /// First collider in the capsule that isn't the barrel, part of her, part of any barnacle
        /// whose DEN_Barnacle is hers, or any tentacle.
        /// </summary>
        private Collider Touching(CL_Prop b, Vector3 from)
        {
            return Physics.OverlapCapsule(from, b.transform.position, BlowTouch, -1, QueryTriggerInteraction.Ignore)
                .FirstOrDefault(c => c != null && !c.transform.IsChildOf(b.transform) && !c.transform.IsChildOf(transform)
                    && c.GetComponentInParent<DEN_Barnacle>() != den && !Tentacle(c.transform));
        }

        private static bool Tentacle(Transform t)
        {
            // The cache of all barnacles' tentacles is rebuilt at most twice a second, instead of
            // searching every call.
            if (Time.time > tentaclesAt + 0.5f)
            {
                tentaclesAt = Time.time;
                tentacles.Clear();
                foreach (Barnacle_Tongue_Interface_Module_Basic m in FindObjectsOfType<DEN_Barnacle>()
                    .Select(b => b.tongueInterface as Barnacle_Tongue_Interface_Module_Basic))
                {
                    if (m?.tongues == null) continue;
                    foreach (Barnacle_Tongue_Basic x in m.tongues)
                        if (x?.tongue != null) tentacles.Add(x.tongue);
                }
            }
            // Walks up from t, so any child of a tentacle counts too.
            for (; t != null; t = t.parent)
                if (tentacles.Contains(t)) return true;
            return false;
        }

        private static void Blow(CL_Prop b)
        {
            if (Gone(b)) return;
            // Kills the barrel as an explosion with more than its max health; the extra tag is
            // passed to the game's Kill.
            b.Kill("explosion", Damageable.DamageInfo.CreateDamageInfo(b.maxHealth + 1f, "explosion",
                new List<string> { "SkipPropDelayedKill" }, null));
        }

        private void DropSwat()
        {
            // A swatter already at rest is left alone; otherwise it is pulled back.
            if (swatTongue != null && swatTongue.GetState() != Barnacle_Tongue_Core.TongueState.Aiming)
                swatTongue.Retract();
            swatTongue = null;
            swatBarrel = null;
            swat = Swat.None;
        }

        private void Wait(Barnacle_Tongue_Basic t) { Hold(t); }

        /// <summary>
        /// Keeps a tentacle home: no target, aim point at its own base.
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

        /// <summary>The nearest hit that is neither part of <paramref name="self"/> nor of <paramref name="skip"/>.</summary>
        internal static bool FirstHit(Transform self, Vector3 from, Vector3 dir, float dist, int mask, Transform skip, out RaycastHit hit)
        {
            // RaycastAll returns hits in no set order, so they are sorted by distance before the
            // first match is taken.
            foreach (RaycastHit h in Physics.RaycastAll(from, dir, dist, mask, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
            {
                if (h.collider.transform.IsChildOf(self)) continue;
                if (skip != null && h.collider.transform.IsChildOf(skip)) continue;
                hit = h;
                return true;
            }
            hit = default(RaycastHit);
            return false;
        }

        private bool Sees(ENT_Player p, Vector3 from, Vector3 you)
        {
            Vector3 to = you - from;
            // Sees the player if nothing is in the way or the first thing hit belongs to the
            // player.
            if (!FirstHit(from, to.normalized, to.magnitude, tongues.hitMask | tongues.playerMask, null, out RaycastHit hit)) return true;
            return hit.collider.transform.IsChildOf(p.transform);
        }

        // ---------------------------------------------------------------------------------
        // Per frame
        // ---------------------------------------------------------------------------------

        private void After()
        {
            ENT_Player player = ENT_Player.playerObject;
            bool touched = false;
            // Moods and RootsTick run only while she lives; SwatTick always runs, so barrels
            // already thrown still resolve.
            if (!den.dead)
            {
                Moods(player);
                RootsTick();
            }
            SwatTick();
            foreach (Barnacle_Tongue_Basic t in tongues.tongues)
            {
                // Colliders go off on a tentacle holding a prop, or on the swatter while it has a
                // barrel; otherwise they are on.
                Hitbox(t, !(t?.GetGrabbed() is CL_Prop) && (!ReferenceEquals(t, swatTongue) || swatBarrel == null));
                float length = FitTentacle(t, TentacleThickness, out Transform vis);
                if (vis == null || den.dead || player == null || player.dead) continue;
                Aim a = aims[t];
                // Touch counts when the tentacle holds the player, or when a non-root tentacle
                // longer than 0.3 m passes near the player.
                if (t.GetGrabbed() == player) touched = true;
                else if (!a.root && length > 0.3f && Touches(player, vis.position, vis.position + vis.forward * length)) touched = true;
                // Brood is laid in stage One, in calm and in Swat, once per shot, where a tentacle
                // latches to a surface while holding nothing.
                if (stage == Stage.One || Calm || stage == Stage.Swat)
                {
                    if (!a.spawned && a.surface && t.GetState() == Barnacle_Tongue_Core.TongueState.Reaching
                        && t.HasLatched() && t.GetGrabbed() == null)
                    {
                        a.spawned = true;
                        Brood(a.point, a.normal);
                    }
                }
            }
            // Poison is dealt at most once per PoisonEvery, however many tentacles touch.
            if (touched && Time.time >= nextPoison)
            {
                nextPoison = Time.time + PoisonEvery;
                player.Damage(Damageable.DamageInfo.CreateDamageInfo(PoisonDamage, "poison"));
            }
            // Died runs each frame once she is dead; its flag makes it act once.
            if (den.dead) Died();
        }

        private void Moods(ENT_Player p)
        {
            bool raging = Raging;
            // Live speeds are set from the base values every frame: faster reach in rage, faster
            // retract in rage or while pooled, and no retract delay in rage.
            tongues.tongueSpeed = raging ? baseSpeed * RageSpeed : baseSpeed;
            tongues.tongueRetractSpeed = raging || Pooled ? baseRetractSpeed * RageRetract : baseRetractSpeed;
            tongues.tongueRetractTime = raging ? 0f : baseRetractTime;
            float missHold = MissHold;
            bool pooled = Pooled;
            int holding = 0, home = 0, idle = 0;
            bool pinned = false;
            Barnacle_Tongue_Basic oldest = null;
            for (int i = 0; i < tongues.tongues.Count; i++)
            {
                Barnacle_Tongue_Basic t = tongues.tongues[i];
                if (t?.tongue == null) continue;
                if (p != null && t.GetGrabbed() == p) holding++;
                Aim a = aims[t];
                // In Swat, a tentacle holding the player lets go after PinTime; while it holds,
                // the player is slowed. a.pinned of 0 means not timing.
                if (stage == Stage.Swat && p != null && t.GetGrabbed() == p)
                {
                    if (a.pinned <= 0f) a.pinned = Time.time;
                    else if (Time.time > a.pinned + PinTime)
                    {
                        t.Retract();
                        a.pinned = 0f;
                    }
                    else pinned = true;
                }
                else a.pinned = 0f;

                // Pool tentacles at rest during rage or pooling get no retract delay, so they fire
                // again at once.
                if ((raging || pooled && InPool(i)) && t.GetState() == Barnacle_Tongue_Core.TongueState.Aiming)
                    retractTime(t) = 0f;

                // Stuck: a shot at the player that latched somewhere without grabbing.
                bool stuck = a.atYou && t.GetState() == Barnacle_Tongue_Core.TongueState.Reaching && t.HasLatched() && t.GetGrabbed() == null;
                // In the pool, a shot stuck on a surface stays out. Otherwise a surface shot may
                // stay for up to tongueReachTimeMax and a missed shot for up to MissHold.
                if (stuck & pooled && a.surface && InPool(i)) reachTime(t) = 999f;
                else if (stuck) reachTime(t) = Mathf.Min(reachTime(t), a.surface ? tongues.tongueReachTimeMax : missHold);

                if (pooled && InPool(i))
                {
                    if (t.GetState() == Barnacle_Tongue_Core.TongueState.Aiming) home++;
                    if (t.GetState() == Barnacle_Tongue_Core.TongueState.Idle) idle++;
                    if (stuck && (oldest == null || a.shot < aims[oldest].shot)) oldest = t;
                }
            }
            // When fewer than Ahead pool tentacles are home or idle, the oldest stuck one is
            // pulled back, so shots keep coming while the player is in reach.
            if (pooled && !held && home + idle < Ahead && oldest != null && p != null && !p.dead
                && Vector3.Distance(p.transform.position, transform.position) < Reach)
                Recall(oldest);

            // Once enough tentacles hold the player, held is set and a rage ends early; it clears
            // when none hold.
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
            else if (holding == 0) held = false;
            PinSlowdown(pinned);

            bool angry = Warning | raging;
            // When a warning or rage ends, the next timed rage is scheduled RageEvery seconds
            // later.
            if (wasRaging && !angry) nextRage = Time.time + RageEvery;
            wasRaging = angry;
            // Timed rages only come in stage One or after every root is cut, and never while
            // ramping, held or already angry.
            if ((stage == Stage.One || BAgain) && nextRage > 0f && !angry && !Ramping && !held && Time.time >= nextRage)
                StartRage();

            ShieldBar();
            // During a ramp or warning she shakes and flashes quickly at 8 per second; in rage she
            // blinks; otherwise the flash is cleared.
            bool bracing = Ramping || Warning;
            Shake(bracing);
            if (bracing)
            {
                Flash(true, 8f, false);
                return;
            }
            Flash(raging, FlashRate, raging);
        }

        /// <summary>
        /// Adds the pin slow once when needed and removes it when not, so the buff is never
        /// stacked.
        /// </summary>
        private static void PinSlowdown(bool on)
        {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || player.curBuffs == null) return;
            bool has = player.curBuffs.HasBuffContainer(PinId);
            if (on && !has)
            {
                player.curBuffs.AddBuff(new BuffContainer
                {
                    id = PinId,
                    desc = "",
                    loseOverTime = false,
                    buffs = new List<BuffContainer.Buff> { new BuffContainer.Buff { id = "addSlow", maxAmount = PinSlow, amount = PinSlow } },
                });
                return;
            }
            if (!on & has) player.curBuffs.RemoveBuffContainer(PinId);
        }

        private void Shake(bool on)
        {
            if (den.geo == null) return;
            // The rest rotation is saved only when shaking starts, so every frame wobbles about
            // the same pose.
            if (on && !shook) geoRest = den.geo.localRotation;
            shook = on;
            if (!on) return;
            float speed = 20f;
            Vector3 noise = new Vector3(
                Mathf.PerlinNoise(Time.time * speed, 0.3f),
                Mathf.PerlinNoise(-Time.time * speed, 0.7f),
                Mathf.PerlinNoise(Time.time * speed, 1.1f)) - Vector3.one * 0.5f;
            // Noise in -0.5..0.5 per axis, scaled by 5, gives at most 2.5° of wobble.
            den.geo.localRotation = geoRest * Quaternion.Euler(noise * 5f);
        }

        private void Flash(bool on, float rate = FlashRate, bool blink = false)
        {
            // Packs the shield count and each root's whiteness in tenths into one number, base 11.
            // For example, 2 shields with whiteness 1, 0.5 and 0 give ((2·11+10)·11+5)·11+0 =
            // 3927.
            int shields = Shields;
            int look = shields;
            for (int i = 0; i < roots.Length; i++)
                look = look * 11 + Mathf.RoundToInt(Whiteness(Tongues - roots.Length + i) * 10f);
            // Skips repainting when there is no flash now or before and the look hasn't changed.
            if (!on && !flashing && look == painted) return;
            painted = look;
            if (!tintsRead)
            {
                tintsRead = true;
                foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
                {
                    if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                    // Owner is the index of the tentacle the renderer sits under, or -1 for the
                    // body.
                    int owner = tongues.tongues.FindIndex(x => x?.tongue != null && r.transform.IsChildOf(x.tongue));
                    foreach (Material m in r.materials)
                    {
                        foreach (string prop in ColorProps)
                            if (m != null && m.HasProperty(prop))
                                tints.Add((m, prop, m.GetColor(prop), owner));
                        string tex = m == null ? null : new[] { "_MainTex", "_BaseMap", "_MainTexture" }.FirstOrDefault(p => m.HasProperty(p));
                        if (tex != null && !skins.ContainsKey(m)) skins[m] = (tex, m.GetTexture(tex));
                    }
                }
                ArenaPlugin.Log.LogInfo($"{Title}: flash tints {tints.Count} colour(s): "
                    + string.Join(", ", tints.Select(t => t.Item1.shader.name + "." + t.Item2).Distinct()));
            }
            flashing = on;
            float wave = Mathf.Sin(Time.time * rate * 2f * Mathf.PI);
            // Red weight: a square wave when blinking, a smooth 0..1 pulse otherwise, and 0 when
            // off.
            float red = !on ? 0f : blink ? (wave > 0f ? 1f : 0f) : 0.5f + 0.5f * wave;
            foreach ((Material mat, string prop, Color original, int owner) in tints)
            {
                if (mat == null) continue;
                float white = owner < 0 ? 0f : Whiteness(owner);
                // The body counts as fully shielded only with all roots standing; a tentacle only
                // at whiteness 1.
                bool shielded = owner < 0 ? shields >= roots.Length : white >= 1f;
                float bright = Mathf.Lerp(1f, RootBright, white);
                // Fully shielded parts turn grey with their texture set to white. A partly
                // shielded body is brightened by HalfShield. A partly white root is scaled up to
                // RootBright.
                Color baseColor = shielded ? new Color(ShieldGrey.r, ShieldGrey.g, ShieldGrey.b, original.a)
                    : owner < 0 && shields > 0 ? new Color(original.r * HalfShield.r, original.g * HalfShield.g, original.b * HalfShield.b, original.a)
                    : white > 0f ? new Color(original.r * bright, original.g * bright, original.b * bright, original.a)
                    : original;
                if (skins.TryGetValue(mat, out (string, Texture) skin))
                    mat.SetTexture(skin.Item1, shielded ? Texture2D.whiteTexture : skin.Item2);
                mat.SetColor(prop, Color.Lerp(baseColor, new Color(1f, 0.05f, 0.05f, original.a), red));
            }
        }

        /// <summary>
        /// A root's whiteness follows its teen's health, rounded up to tenths: 43% gives 0.5. It is
        /// 1 with no teen yet, and 0 when not locked.
        /// </summary>
        private float Whiteness(int i)
        {
            if (!Locked(i)) return 0f;
            GameEntity teen = roots[RootOf(i)].teen;
            if (teen == null || teen.dead || teen.maxHealth <= 0f) return 1f;
            return Mathf.Ceil(Mathf.Clamp01(teen.health / teen.maxHealth) * 10f) / 10f;
        }

        private void ShieldBar()
        {
            int shields = Shields;
            // The health bar is restyled only when the shield count changes.
            if (shields == barShields) return;
            barShields = shields;
            if (shields > 0)
            {
                HpBars.Style(den, ShieldGrey, shields, roots.Length, null);
                return;
            }
            HpBars.Style(den, null, -1, 0, null);
        }

        private void Died()
        {
            // Runs once; it closes every window, drops the swat and slow, and clears the signs and
            // flash.
            if (announcedDeath) return;
            announcedDeath = true;
            warnEnd = rageEnd = rampEnd = 0f;
            DropSwat();
            PinSlowdown(false);
            foreach (Root r in roots) DropSign(ref r.sign);
            Flash(false, FlashRate, false);
            BigText.Show("VICTORY!!", 90, null);
            ArenaPlugin.Log.LogInfo("Mother Barnacle: dead");
            Save.BossBeaten(Id);
            // Weapon lockers open only on her first defeat this run.
            if (Save.FirstThisRun(Id)) WeaponLockers.BossDown(transform.position);
        }

        /// <summary>
        /// Widens the player's capsule by TouchRadius and tests 13 evenly spaced points along the
        /// tentacle segment against it.
        /// </summary>
        private static bool Touches(ENT_Player p, Vector3 a, Vector3 b)
        {
            CharacterController cc = p.cCon;
            Vector3 center = p.transform.TransformPoint(cc.center);
            Vector3 up = p.transform.up;
            float half = Mathf.Max(0f, cc.height / 2f - cc.radius);
            float radius = cc.radius + TouchRadius;
            Vector3 bottom = center - up * half;
            Vector3 top = center + up * half;
            for (int i = 0; i <= 12; i++)
            {
                Vector3 point = Vector3.Lerp(a, b, i / 12f);
                if ((point - Closest(bottom, top, point)).sqrMagnitude < radius * radius) return true;
            }
            return false;
        }

        /// <summary>
        /// Nearest point on segment a–b to q; a segment shorter than 1 mm counts as the point a.
        /// </summary>
        private static Vector3 Closest(Vector3 a, Vector3 b, Vector3 q)
        {
            Vector3 ab = b - a;
            float len = ab.sqrMagnitude;
            if (len < 1e-06f) return a;
            return a + ab * Mathf.Clamp01(Vector3.Dot(q - a, ab) / len);
        }

        // ---------------------------------------------------------------------------------
        // Brood
        // ---------------------------------------------------------------------------------

        private void Brood(Vector3 at, Vector3 normal)
        {
            // Up to 3 brood before the first rage in stage One, 2 otherwise; the count comes from
            // live children only.
            int max = stage == Stage.One && !raged[0] ? MaxBrood : 2;
            if (Children >= max || Time.time < nextBrood) return;
            // No brood within 1 m of her rim, within BroodGap of another child, or before
            // BroodEvery has passed.
            if (Vector3.Distance(at, transform.position) < diameter / 2f + 1f) return;
            if (brood.Any(b => Vector3.Distance(b.transform.position, at) < BroodGap)) return;
            GameObject child = Spawner.Spawn(BasePrefab, at, normal, transform.parent, false);
            if (child == null) return;
            // Moves the child along the surface plane so its body, not its pivot, sits on the hit
            // point.
            CenterOn(child, at, normal);
            Adopt(child);
            nextBrood = Time.time + BroodEvery;
        }

        internal static void CenterOn(GameObject go, Vector3 at, Vector3 normal)
        {
            Bounds body = default(Bounds);
            bool any = false;
            foreach (Renderer r in go.GetComponentsInChildren<Renderer>())
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                // Tentacle and tongue renderers are left out, so only the body's bounds are used.
                if (r.name.Contains("Tentacle") || r.name.Contains("Tongue")) continue;
                if (any) body.Encapsulate(r.bounds);
                else
                {
                    body = r.bounds;
                    any = true;
                }
            }
            if (any) go.transform.position += Vector3.ProjectOnPlane(at - body.center, normal);
        }

        internal int Children
        {
            get
            {
                // Reading the count also removes children that are destroyed, dead or without a
                // GameEntity.
                brood.RemoveAll(b => b == null || (b.GetComponent<GameEntity>()?.dead ?? true));
                return brood.Count;
            }
        }

        /// <summary>
        /// Links the child back to her through MotherChild, adding the component if missing, and
        /// records it once.
        /// </summary>
        internal void Adopt(GameObject child)
        {
            (child.GetComponent<MotherChild>() ?? child.AddComponent<MotherChild>()).mother = this;
            if (!brood.Contains(child)) brood.Add(child);
        }

        internal static MotherBarnacle Nearest(Vector3 at)
        {
            // Searches every MotherBarnacle in the scene; returns null when there is none.
            return FindObjectsOfType<MotherBarnacle>().OrderBy(m => Vector3.Distance(m.transform.position, at)).FirstOrDefault();
        }

        public MotherBarnacle() { }

        /// <summary>
        /// Per-tentacle shot record. surface means the hit wasn't on a game entity, spawned means
        /// brood was already laid this shot, shot is the launch time, and pinned is when it began
        /// holding the player (0 for none).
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
        /// Per-root state: the target spot, whether it is latched and cut, its teen, whether one
        /// has grown yet, its countdown sign and when its teen last died or spawned.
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

        /// <summary>
        /// Barrel swat phases, advanced in order by SwatTick; DropSwat returns to None.
        /// </summary>
        private enum Swat
        {
            None = 0,
            Reaching = 1,
            Pulling = 2,
            Holding = 3,
        }
    }
}
