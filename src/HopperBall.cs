/*
 * Builds an arena enemy: a rolling sphere covered in hopper models that sticks to floors, walls
 * and ceilings, circles the player and charges into them. Register hooks a prefab factory into the
 * spawner and starts a Keeper that feeds the built prefab into the game manager's entity lists.
 * Prefab clones the stock hopper into a hidden entity with one sphere collider, and the Ball
 * component does all runtime work. Each physics step a Ball turns collision normals into a surface
 * normal and drives its Rigidbody along that surface toward, around or into the player, while
 * LateUpdate only animates the visual shell. Balls of one size share a Pack that queues them on
 * orbit rings and lets a limited share charge at once, and small ones may join a PiranhaSwarm
 * instead.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuameNix;

static class HopperBall
{
    public const string PrefabName = "Denizen_Hopper_Ball";
    const string Base = "Denizen_Hopper";
    const float Radius = 0.5f;
    /// <summary>
    /// Shell density: hoppers placed per square metre of sphere surface, capped by MaxHoppers.
    /// </summary>
    const float HoppersPerSqMetre = 4.5f;
    const int MaxHoppers = 150;
    /// <summary>
    /// HopperBack and HopperFeet are world-metre offsets used to seat each shell hopper and size
    /// the core beneath them.
    /// </summary>
    const float HopperBack = 0.126f;
    const float HopperFeet = 0.152f;
    const float TileMetres = 1.6f;
    internal const string CoreName = "Core";
    const float WiggleDeg = 14f;                         // how far each leg swings back and forth, in degrees
    const float WiggleHz = 7f;                           // how fast the legs twitch, in cycles a second
    const float MinSpeed = 4f;
    const float Accel = 10f;
    /// <summary>
    /// Highest point, in metres above a floor-only ball's centre, at which it can still hit the
    /// player.
    /// </summary>
    internal const float LowHit = 0.3f;
    const float FlinchTime = 0.15f;                      // how long a struck hopper pauses
    const float FlinchShake = 0.02f;                     // how far a struck hopper's shell trembles while it flinches
    const float StaggerShake = 0.05f;                    // how far a hopper's shell trembles while it is stunned
    /// <summary>
    /// Balls smaller than this count as swarm size and look for a PiranhaSwarm to join.
    /// </summary>
    const float SwarmBelow = 1.01f;
    internal const float LoseAfter = 10f;                // seconds without sight of you before it gives up
    const float SettleTime = 0.15f;
    const float OrderAccel = 60f;                        // how hard a hopper in line follows the one ahead of it
    /// <summary>
    /// Orbit radius of ring 0 before the ball's own radius is added; further rings are stacked
    /// outside it.
    /// </summary>
    const float CircleRange = 8f;
    const float RingMargin = 0.5f;
    /// <summary>
    /// Two balls collide with each other only if both are at least this size; otherwise
    /// PhaseThrough makes them pass through.
    /// </summary>
    const float KeepContact = 3.49f;
    const float CircleTurn = 120f;
    const float TurnRoom = 1.5f;
    /// <summary>
    /// Speed at which hits reach full damage and knockback, the cap on circling speed, and the
    /// target of the charge burst.
    /// </summary>
    const float FullSpeed = 20f;
    const float ReleaseGap = 0.5f;                       // seconds after one great hopper lets go before the next one may
    const float ArcMargin = 2f;
    const float ArcInward = 0.35f;
    const float ArcTurnRadius = 2f;
    const float GiveUpTime = 4f;                         // seconds a charge may run before it is given up
    const float MissMargin = 0.75f;                      // metres past its closest pass before a charge counts as a miss
    const float OrbitTime = 3f;                          // seconds a great hopper orbits you before it may charge
    const float ConeAngle = 45f;                         // half of the view cone looking for you
    const float ConeWait = 3f;                           // seconds a great hopper holds back waiting to be seen before it charges anyway
    const float WarnTime = 1f;                           // the telegraph before it hits, when it was seen
    const float WarnTimeForced = 1.5f;                   // the telegraph before it hits, when it charges without being seen
    const float WarnFlashEvery = 0.3f;                   // seconds between flashes while it telegraphs
    const float WarnSwell = 0.2f;                        // how far over one the shell swells at its fullest, 20%
    const float ChargeAccel = 40f;
    const float MissFly = 1.5f;
    const float WallStunTime = 2.5f;
    const float WallStunSpeed = 8f;
    const float GlanceAngle = 45f;
    const float WallBounce = 3f;
    const float WallBounceUp = 3.5f;
    const float StunDrag = 3f;                           // how fast a stunned hopper's own slide fades
    const float StepLook = 0.3f;
    const float FloorNormal = 0.7f;
    const float CommitRange = 3f;
    const float AttackSpeed = 10f;
    const float AttackSpeedBig = 3f;
    const float BigSize = 6.5f;
    const float AccelPower = 0.8f;
    const float SlowHit = 1f / 3f;
    const float MinKnockMetres = 1f;
    const float MaxKnockMetres = 5f;
    const float KnockForcePerMetre = 0.5f;
    const float KnockUp = 0.35f;
    const float HeldBack = 0.5f;
    const float HitCooldown = 0.5f;                      // no hit lands more often than once every 0.5 s
    const float BounceBase = 3f;
    const float Restitution = 0.6f;
    const float BounceUp = 0.45f;
    const float HitBounce = 6f;
    const float HitBounceUp = 0.25f;
    const float ClimbTime = 0.15f;
    const float StickSpeed = 2f;
    const float LetGo = 0.1f;
    const float DropReach = 0.6f;
    const float DropTime = 0.3f;
    const float CeilingDot = 0.9f;
    const float WallLook = 20f;                          // metres a hopper raycasts out at each of its 45 degree spokes to find the nearest wall

    const int FlyingBodies = 8;
    const int MaxFlyingBodies = 24;
    const int MaxBurstHoppers = 3;
    const float BurstPop = 5f;
    static GameObject holder, prefab, model;

    /// <summary>
    /// Size breakpoints and their values for DamageFor and HealthFor; each value is interpolated
    /// linearly between the two breakpoints around the size.
    /// </summary>
    static readonly float[] HitSizes = { 1f, 2f, 3.5f, BigSize };
    static readonly float[] MaxHits = { 0.7f, 0.75f, 1.5f, 3f };
    static readonly float[] HpSizes = { 1f, 2f, 3.5f, BigSize };
    static readonly float[] Hps = { 5f, 25f, 50f, 75f };

    /// <summary>
    /// Must run once at load: it lists the mob, points the spawner at the lazy Prefab factory and
    /// creates the persistent Keeper that keeps the game manager's prefab lists filled.
    /// </summary>
    public static void Register()
    {
        Waves.ExtraMobs.Add(new SizedMobs.Mob { id = "hopper_ball", prefab = PrefabName, title = "Hopper Ball" });
        Spawner.OwnPrefabs[PrefabName] = Prefab;
        BigBall.Register();
        var g = new GameObject("arena_hopper_ball_keeper");
        Object.DontDestroyOnLoad(g);
        g.AddComponent<Keeper>();
    }

    /// <summary>
    /// Acceleration shrinks with size: size 1 or less gives 10 m/s², size 2 gives 10 / 2^0.8 ≈ 5.7
    /// m/s².
    /// </summary>
    internal static float AccelFor(float size) => Accel / Mathf.Pow(Mathf.Max(1f, size), AccelPower);

    /// <summary>
    /// Goes linearly from 10 at size 1 down to 3 at size 6.5, clamped outside that range.
    /// </summary>
    internal static float ChargeFor(float size) => Mathf.Lerp(Accel, AttackSpeedBig, Mathf.InverseLerp(1f, BigSize, size));

    /// <summary>
    /// True when the move strikes the surface more than 45 degrees away from head-on, since the
    /// approach cosine is then below sin 45° ≈ 0.71.
    /// </summary>
    internal static bool Glancing(Vector3 way, Vector3 normal) => -Vector3.Dot(way.normalized, normal) < Mathf.Sin(GlanceAngle * Mathf.Deg2Rad);

    /// <summary>
    /// Piecewise linear: sizes at or below 1 get 5, size 1.5 gets halfway from 5 to 25, so 15, and
    /// anything above 6.5 gets 75.
    /// </summary>
    internal static float HealthFor(float size)
    {
        for (var i = 1; i < HpSizes.Length; i++)
            if (size <= HpSizes[i])
                return Mathf.Lerp(Hps[i - 1], Hps[i], Mathf.InverseLerp(HpSizes[i - 1], HpSizes[i], size));
        return Hps[Hps.Length - 1];
    }

    /// <summary>
    /// The size picks a base hit from MaxHits, then speed scales it from one third at 4 m/s up to
    /// the full value at 20 m/s.
    /// </summary>
    internal static float DamageFor(float size, float speed)
    {
        var linear = MaxHits[MaxHits.Length - 1];
        for (var i = 1; i < HitSizes.Length; i++)
            if (size <= HitSizes[i])
            {
                linear = Mathf.Lerp(MaxHits[i - 1], MaxHits[i], Mathf.InverseLerp(HitSizes[i - 1], HitSizes[i], size));
                break;
            }
        // Example: size 2 gives base 0.75; at 12 m/s the speed factor is lerp(1/3, 1, 0.5) ≈ 0.67,
        // so about 0.5 damage.
        return linear * Mathf.Lerp(SlowHit, 1f, Mathf.InverseLerp(MinSpeed, FullSpeed, speed));
    }

    public static bool Is(GameEntity e) => e != null && e.GetComponent<Ball>() != null;

    /// <summary>
    /// Death handler wired up in Ball.Awake; it spawns gibs, flings part of the shell, may release
    /// live hoppers, shakes the camera and destroys the ball.
    /// </summary>
    static void Burst(GameEntity ball)
    {
        // Balls carrying SplitBall skip all of this.
        if (ball == null || ball.GetComponent<SplitBall>() != null) return;
        var pos = ball.transform.position;
        var size = Mathf.Max(LetGo, ball.transform.lossyScale.x);
        var denizen = ball as DEN_BasicDenizen;
        if (ball.gibAsset != null)
            Object.Instantiate(ball.gibAsset, pos, ball.transform.rotation, ball.transform.parent);
        // Flings a random selection of shell hoppers, never the core, 8 per unit of size, capped
        // at 24; a size-2 ball throws 16.
        var shell = ball.transform.Find("Shell");
        if (shell != null)
            foreach (var body in shell.Cast<Transform>().Where(t => t.name != CoreName).OrderBy(_ => Random.value).Take(Mathf.Min(MaxFlyingBodies, Mathf.RoundToInt(FlyingBodies * size))).ToList())
                CopperHopper.ThrowBody(body, pos, denizen);
        // Only above Mass.Top, between 0 and 3 live hoppers come out (Random.Range's integer upper
        // bound is exclusive); with 0 the loop below never divides.
        var hoppers = pos.y > Mass.Top ? Random.Range(0, MaxBurstHoppers + 1) : 0;
        for (var i = 0; i < hoppers; i++)
        {
            // Spreads the hoppers evenly around the vertical axis with up to 60 degrees of random
            // offset, then launches each outward and upward at BurstPop.
            var way = Quaternion.Euler(0f, i * 360f / hoppers + Random.Range(0f, 60f), 0f) * Vector3.forward;
            var hopper = Spawner.Spawn(Base, pos + way * Radius * size * 0.5f - Vector3.up, Vector3.up, ball.transform.parent, true);
            var hopperBody = hopper != null ? hopper.GetComponent<Rigidbody>() : null;
            if (hopperBody != null)
                hopperBody.linearVelocity = (way + Vector3.up) * BurstPop;
        }
        // Shake grows with size: 0.035 at size 1, 0.05 at size 2.
        CL_CameraControl.Shake.Invoke(0.02f + 0.015f * size);
        ArenaPlugin.Log.LogInfo($"{ball.name}: burst, {hoppers} hoppers out");
        Object.Destroy(ball.gameObject);
    }

    public static bool Hunting(GameEntity e) => e != null && e.GetComponent<Ball>() is Ball b && b.Locked;

    public static bool Wake(GameEntity e, ENT_Player p)
    {
        if (e == null || !(e.GetComponent<Ball>() is Ball b)) return false;
        if (!b.enabled)
        {
            var big = e.GetComponent<BigBall>();
            return big != null && big.Alerted();
        }
        if (b.Locked) return false;
        return b.Wake(p);
    }

    /// <summary>
    /// Built once and cached; returns null and retries on the next call while the stock hopper
    /// prefab is not available yet.
    /// </summary>
    static GameObject Prefab()
    {
        if (prefab != null)
            return prefab;
        var stock = Spawner.Prefab(Base);
        if (stock == null)
            return null;
        if (holder == null)
        {
            holder = new GameObject("arena_prefabs");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }
        // The holder is inactive, so these clones run no Awake or Start; model becomes the
        // stripped visual template that BuildShell copies onto the shell.
        model = Object.Instantiate(stock, holder.transform);
        Strip(model);
        model.name = "Hopper Ball Hopper";
        // The second clone becomes the entity itself: its own colliders are disabled and its
        // renderers hidden, leaving one frictionless, non-bouncy sphere collider of radius 0.5 as
        // the physical ball.
        prefab = Object.Instantiate(stock, holder.transform);
        prefab.name = PrefabName;
        prefab.SetActive(true);
        foreach (var c in prefab.GetComponentsInChildren<Collider>(true))
            c.enabled = false;
        var col = prefab.AddComponent<SphereCollider>();
        col.radius = Radius;
        col.material = new PhysicsMaterial("arena_hopper_ball") { dynamicFriction = 0f, staticFriction = 0f, frictionCombine = PhysicsMaterialCombine.Minimum, bounciness = 0f };
        if (prefab.GetComponent<ObjectTagger>() == null)
            ArenaPlugin.Log.LogWarning("Hopper ball: the hopper's root has no ObjectTagger, hits may not land");
        foreach (var r in prefab.GetComponentsInChildren<Renderer>(true))
            r.enabled = false;
        // Health is set for size 1; ObjectTagger's absence is only logged.
        if (prefab.GetComponent<GameEntity>() is GameEntity ge)
            ge.maxHealth = ge.health = HealthFor(1f);
        prefab.AddComponent<Ball>();
        ArenaPlugin.Log.LogInfo($"Hopper ball: made from {stock.name}");
        return prefab;
    }

    /// <summary>
    /// Leaves only what the visual copies need: transforms, renderers, mesh filters, animators and
    /// the entomophobia disabler. Each removal is tried on its own so one refusal does not stop the
    /// rest.
    /// </summary>
    static void Strip(GameObject h)
    {
        // Scripts go first, in reverse of the order returned; the second pass then removes the
        // remaining non-visual components such as colliders and rigidbodies.
        foreach (var b in h.GetComponentsInChildren<MonoBehaviour>(true).Reverse())
            if (!(b is UT_EntomophobiaDisabler))
                try { Object.DestroyImmediate(b); } catch { }
        foreach (var c in h.GetComponentsInChildren<Component>(true).Reverse())
            if (c != null && !(c is Transform) && !(c is Renderer) && !(c is MeshFilter) && !(c is Animator) && !(c is UT_EntomophobiaDisabler))
                try { Object.DestroyImmediate(c); } catch { }
    }

    /// <summary>
    /// Runtime brain of one ball. FixedUpdate runs detection, damage reactions, stuns, homing and
    /// hits in a set order; collision callbacks fill contacts, which the next FixedUpdate consumes
    /// through FindSurface.
    /// </summary>
    internal class Ball : MonoBehaviour
    {
        /// <summary>
        /// Every live ball, pruned of destroyed ones in PhaseThrough and used there to decide which
        /// pairs ignore each other's colliders.
        /// </summary>
        static readonly List<Ball> all = new();
        internal static List<Ball> All => all;

        /// <summary>
        /// Each shell hopper with its resting local rotation and a random phase of 0 to 10 radians
        /// for the wiggle.
        /// </summary>
        readonly List<(Transform leg, Quaternion rest, float phase)> legs = new();
        DEN_BasicDenizen ent;
        Rigidbody rb;
        Transform shell;
        Quaternion roll = Quaternion.identity;
        Vector3 dir = Vector3.forward;
        /// <summary>
        /// n is the current surface normal and dir the travel direction kept tangent to it; most
        /// steering is done in the plane of n.
        /// </summary>
        Vector3 n = Vector3.up;
        /// <summary>
        /// Normals from OnCollisionEnter and OnCollisionStay; cleared after every use so stale
        /// contacts never steer a later step.
        /// </summary>
        readonly List<Vector3> contacts = new();
        Vector3 wallDir;
        bool onSurface;
        float lastTouch, dropUntil, nextWallLook;
        Vector3 spinAxis, climbUp, climbOff;
        float spinRate;
        bool charging, committed;
        Pack pack;
        int ring;
        Collider body;

        public bool Locked { get; private set; }
        /// <summary>
        /// Time marks where -1 means the state is not running: climbing after a hit, last sight of
        /// the player, miss flight, stun, turn wait and warning.
        /// </summary>
        float climbUntil = -1f, seenAt = -1f, missedUntil = -1f, wallStunUntil = -1f, turnSince = -1f, warnUntil = -1f;
        float orbitSide = 1f;
        float size = 1f, hopperGrow = 1f;
        Vector3 orderTo;
        float orderSpeed;
        internal PiranhaSwarm swarm;
        float nextSwarmLook;
        public bool struck;
        float flinchUntil;
        float bounceLogAt, nextSightLook, orbitSince, warnStart, nextFlash, attackStart, attackFrom, closest;
        bool warnForced;
        Vector3? knocked;
        float speed, lastHealth, nextHit;
        Vector3 thrownFrom;
        float thrownAt = -1f;

        /// <summary>
        /// SwarmSize gates PiranhaSwarm.Look; FloorOnly keeps a swarm member on floors unless it is
        /// charging.
        /// </summary>
        internal bool SwarmSize => size < SwarmBelow;
        internal bool Hunting => enabled && Locked && ent != null && !ent.dead;
        internal bool Charging => charging;
        internal bool Staggered => Time.time < wallStunUntil;
        bool FloorOnly => swarm != null && !charging;

        /// <summary>
        /// Switching to a swarm drops pack membership and any charge or warning, and parks the
        /// order at the ball's own position at zero speed until the swarm sends one.
        /// </summary>
        internal void JoinSwarm(PiranhaSwarm s)
        {
            pack?.Leave(this);
            pack = null;
            swarm = s;
            charging = committed = false;
            missedUntil = warnUntil = -1f;
            orderTo = transform.position;
            orderSpeed = 0f;
        }

        internal void Order(Vector3 to, float atSpeed) { orderTo = to; orderSpeed = atSpeed; }
        internal void Bark() { try { ent.clipHandler?.PlaySound(ent.barkSoundID); } catch { } }
        /// <summary>
        /// A swarm-ordered charge skips the warning and starts at full speed at once.
        /// </summary>
        internal void Attack() { StartAttack(0f); speed = Mathf.Max(speed, FullSpeed); }
        float R => Radius * size;
        /// <summary>
        /// Ring distance: 8 m plus the radius, plus one diameter and half a metre per ring; a
        /// size-1 ball orbits ring 0 at 8.5 m and ring 1 at 10 m.
        /// </summary>
        float Orbit => CircleRange + R + ring * (R * 2f + RingMargin);

        /// <summary>
        /// Subscribed in Awake so the burst also runs for a ball killed before its Start.
        /// </summary>
        void Awake()
        {
            var g = GetComponent<GameEntity>();
            if (g != null) g._OnDeath += Burst;
        }

        /// <summary>
        /// Size comes from world scale x, never below 0.1; R, the shell and the pack key all follow
        /// from it.
        /// </summary>
        void Start()
        {
            orbitSide = Random.value < 0.5f ? 1f : -1f;
            ent = GetComponent<DEN_BasicDenizen>();
            rb = GetComponent<Rigidbody>();
            size = Mathf.Max(LetGo, transform.lossyScale.x);
            PhaseThrough();
            if (ent != null) ent.active = false;
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.linearDamping = 0f;
                // Rotation is frozen so the collider never tumbles; LateUpdate rolls only the
                // shell to show motion.
                rb.freezeRotation = true;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                rb.interpolation = RigidbodyInterpolation.Interpolate;
            }
            var placed = BuildShell();
            ArmourFx.Retint(ent);
            // Baseline for Hurt, which treats any later drop in health as a hit.
            lastHealth = ent != null ? ent.health : 0f;
            ArenaPlugin.Log.LogInfo($"{name}: hopper ball r {R:0.##} m, {placed} hoppers x{hopperGrow:0.##}, gravity {Physics.gravity.y:0.##}");
            // Balls big enough for BigBall get that component attached, and FixedUpdate then skips
            // the homing below for them.
            if (BigBall.Is(size))
                BigBall.Attach(gameObject);
        }

        /// <summary>
        /// Pairs where either ball is under KeepContact ignore each other, so only two big balls
        /// can collide. The ball is added to the registry after the loop so it never pairs with
        /// itself.
        /// </summary>
        void PhaseThrough()
        {
            body = GetComponents<SphereCollider>().FirstOrDefault(c => c.enabled);
            all.RemoveAll(b => b == null);
            foreach (var b in all)
                if (body != null && b.body != null && (size < KeepContact || b.size < KeepContact))
                    Physics.IgnoreCollision(body, b.body);
            all.Add(this);
        }

        /// <summary>
        /// Lays hoppers on a Fibonacci sphere in the ball's local space, where the collider radius
        /// is 0.5, and returns the count placed.
        /// </summary>
        int BuildShell()
        {
            if (model == null) return 0;
            shell = new GameObject("Shell").transform;
            shell.SetParent(transform, false);
            // Count follows sphere area: a size-1 ball, R 0.5 m, has about 3.14 m², giving 14
            // hoppers; size 3 gives about 127.
            int wanted = Mathf.RoundToInt(HoppersPerSqMetre * 4f * Mathf.PI * R * R);
            int count = Mathf.Clamp(wanted, 6, MaxHoppers);
            // Past the cap each hopper is grown instead: size 4 wants about 226, gets 150, each
            // scaled by sqrt(226/150) ≈ 1.23.
            hopperGrow = Mathf.Max(1f, Mathf.Sqrt(wanted / (float)MaxHoppers));
            // The golden angle, about 2.4 radians, spreads the hoppers evenly; centre is the local
            // radius of each hopper's origin, HopperBack inside the surface, in units divided by
            // size.
            float golden = Mathf.PI * (3f - Mathf.Sqrt(5f)), centre = Mathf.Max(0.05f, 0.5f - HopperBack * hopperGrow / size);
            // Core radius sits HopperFeet further in, never below 0.05; at size 1 the centre is
            // 0.374 and the core radius 0.222.
            AddCore(Mathf.Max(0.05f, centre - HopperFeet * hopperGrow / size));
            for (int i = 0; i < count; i++)
            {
                // Heights step evenly from near the top to near the bottom, and ring is the
                // horizontal radius of the sphere at that height.
                var height = 1f - (i + 0.5f) / count * 2f;
                var ring = Mathf.Sqrt(1f - height * height);
                var theta = golden * i;
                var outward = new Vector3(Mathf.Cos(theta) * ring, height, Mathf.Sin(theta) * ring);
                var h = Object.Instantiate(model, shell);
                h.SetActive(true);
                // Dividing by size cancels the parent's scale, so every hopper keeps world scale
                // hopperGrow whatever the ball size.
                h.transform.localScale = Vector3.one * hopperGrow / size;
                // Each hopper's up axis points outward, with a random spin about it so neighbours
                // do not line up.
                h.transform.localPosition = outward * centre;
                h.transform.localRotation = Quaternion.FromToRotation(Vector3.up, outward) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                legs.Add((h.transform, h.transform.localRotation, Random.Range(0f, 10f)));
                foreach (var a in h.GetComponentsInChildren<Animator>(true))
                {
                    // Randomised animator speeds keep the hoppers from moving in step; walking is
                    // switched on when the denizen names a walking bool.
                    a.cullingMode = AnimatorCullingMode.CullCompletely;
                    a.speed = Random.Range(1.2f, 1.8f);
                    try
                    {
                        if (!string.IsNullOrEmpty(ent?.animWalkingBool))
                            a.SetBool(ent.animWalkingBool, true);
                    }
                    catch { }
                }
            }
            return count;
        }

        /// <summary>
        /// A sphere inside the shell, textured with the hopper material chosen by the entomophobia
        /// setting.
        /// </summary>
        void AddCore(float radius)
        {
            var core = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            core.name = CoreName;
            var cr = core.GetComponent<Collider>();
            // The collider is disabled at once because Destroy only takes effect at the end of the
            // frame.
            cr.enabled = false;
            Object.Destroy(cr);
            core.transform.SetParent(shell, false);
            core.transform.localScale = Vector3.one * 2f * radius;
            var phobia = SettingsManager.settings != null && SettingsManager.settings.entomophobia;
            // The renderer is the skinned mesh whose name contains "Phobia" exactly when the
            // entomophobia setting is on.
            Renderer source = model.GetComponentsInChildren<SkinnedMeshRenderer>(true).FirstOrDefault(s => s.name.Contains("Phobia") == phobia);
            if (source == null)
            {
                ArenaPlugin.Log.LogWarning("Hopper ball: no hopper material for the core");
                return;
            }
            var renderer = core.GetComponent<Renderer>();
            renderer.sharedMaterial = source.sharedMaterial;
            core.layer = source.gameObject.layer;
            // Tiling follows the core's world circumference in 1.6 m tiles scaled by hopperGrow;
            // at size 1 that is 1.4 m, rounding to 1 tile, never below 1.
            var tiles = Mathf.Max(1, Mathf.RoundToInt(2f * Mathf.PI * radius * size / (TileMetres * hopperGrow)));
            var block = new MaterialPropertyBlock();
            // Set through a property block so the shared hopper material stays unchanged; vertical
            // tiles are half the horizontal count, at least 1.
            block.SetVector("_MainTex_ST", new Vector4(tiles, Mathf.Max(1, Mathf.RoundToInt(tiles * 0.5f)), 0f, 0f));
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Steps run in this order: death, stored knock, damage reaction, stun, detection, lost
        /// sight, then homing, hitting and throw logging. An earlier step returning ends the
        /// physics step for this ball.
        /// </summary>
        void FixedUpdate()
        {
            if (ent == null || ent.dead) { Die(); return; }
            ent.active = false;
            var player = ENT_Player.playerObject;
            if (player == null || player.dead) return;
            // Velocity stored by Hurt on the previous step is set again with one step of gravity
            // added, so the hit bounce holds over two steps.
            if (knocked.HasValue)
            {
                if (rb != null)
                    rb.linearVelocity = knocked.Value + Physics.gravity * Time.fixedDeltaTime;
                knocked = null;
            }
            // Hurt runs before the stun and lock checks so damage is noticed in every state.
            Hurt(player);
            // While stunned, WallStunned only damps the slide; on the first step after the stun it
            // clears the mark and lets homing resume.
            if (wallStunUntil >= 0f && WallStunned()) return;
            if (Staggered)
            {
                contacts.Clear();
                if (rb != null)
                {
                    rb.useGravity = true;
                    rb.linearVelocity = Vector3.up * Mathf.Min(rb.linearVelocity.y, 0f);
                }
                return;
            }
            // An idle ball drops its contacts and only checks line of sight to the player.
            if (!Locked)
            {
                contacts.Clear();
                Watch(player);
                return;
            }
            if (BigBall.Is(size))
                return;
            // LostYou samples sight only four times a second, so giving up can come up to 0.25 s
            // after the 10 s mark.
            if (LostYou(player))
            {
                GiveUp();
                return;
            }
            Home(player, Time.fixedDeltaTime);
            Bump(player);
            Throw(player);
        }

        /// <summary>
        /// Purely visual: rolls, swells, trembles and wiggles the shell; the Rigidbody is not
        /// touched here.
        /// </summary>
        void LateUpdate()
        {
            if (shell == null) return;
            // Rolling without slipping: the axis is perpendicular to the surface normal and the
            // motion, and the rate is speed over radius, so 5 m/s on R 0.5 m is 10 rad/s, about
            // 573 degrees a second. In the air the last spin continues.
            if (onSurface)
            {
                var tangent = rb != null ? Tangent(rb.linearVelocity) : dir * speed;
                var axis = Vector3.Cross(n, tangent);
                if (axis.sqrMagnitude > 0.0001f)
                {
                    spinAxis = axis.normalized;
                    spinRate = tangent.magnitude / R * Mathf.Rad2Deg;
                }
            }
            // A stunned ball stops rolling.
            if (Time.time < wallStunUntil) spinRate = 0f;
            if (spinAxis != Vector3.zero) roll = Quaternion.AngleAxis(spinRate * Time.deltaTime, spinAxis) * roll;
            // The shell's world rotation is set directly because the body's own rotation is
            // frozen.
            shell.rotation = roll;
            // During a warning the shell swells along a half sine over the warning window,
            // reaching 1.2 at its midpoint and 1 at both ends.
            shell.localScale = Vector3.one * (Warning ? 1f + WarnSwell * Mathf.Sin(Mathf.InverseLerp(warnStart, warnUntil, Time.time) * Mathf.PI) : 1f);
            float trembling = Staggered ? StaggerShake : Time.time < flinchUntil ? FlinchShake : 0f;
            shell.localPosition = trembling > 0f ? Random.insideUnitSphere * trembling : Vector3.zero;
            // Each hopper pitches ±14° at 7 Hz and rolls ±7° at 1.3 times that rate, offset by its
            // own phase.
            var time = Time.time * WiggleHz * Mathf.PI * 2f;
            foreach (var (leg, rest, phase) in legs)
                if (leg)
                    leg.localRotation = rest * Quaternion.Euler(
                        Mathf.Sin(time + phase) * WiggleDeg,
                        0f,
                        Mathf.Cos(time * 1.3f + phase) * WiggleDeg * .5f);
        }

        /// <summary>
        /// Returns true once the player has been out of sight for LoseAfter seconds; a clear line
        /// before the first check also counts as a sighting.
        /// </summary>
        bool LostYou(ENT_Player p)
        {
            if (Time.time < nextSightLook) return false;
            nextSightLook = Time.time + 0.25f;
            if (seenAt < 0f || !Blocked(transform.position, p.transform.position))
                seenAt = Time.time;
            return Time.time - seenAt >= LoseAfter;
        }

        /// <summary>
        /// Drops back to idle: clears every attack timer, pack and swarm membership and the target,
        /// and lets the ball fall with gravity from rest.
        /// </summary>
        void GiveUp()
        {
            Locked = false;
            charging = committed = false;
            missedUntil = warnUntil = climbUntil = -1f;
            speed = MinSpeed;
            pack?.Leave(this);      // let go of any orbit spot before forgetting the pack itself
            pack = null;
            swarm = null;
            ent.target = null;
            onSurface = false;
            contacts.Clear();
            if (rb != null)
            {
                rb.useGravity = true;
                rb.linearVelocity = Vector3.zero;
            }
            ArenaPlugin.Log.LogInfo($"{name}: lost you, gives up");
        }

        void Watch(ENT_Player p)
        {
            if (!Blocked(transform.position, p.transform.position)) Wake(p);
        }

        /// <summary>
        /// Refused when the player has Perk_PheromoneGlands or the pacifyroaches flag is active;
        /// otherwise it locks on, heads along the surface toward the player at MinSpeed and barks.
        /// </summary>
        internal bool Wake(ENT_Player p)
        {
            if (p.HasPerk("Perk_PheromoneGlands") || CL_GameManager.HasActiveFlag("pacifyroaches", false))
                return false;
            var to = p.transform.position - transform.position;
            seenAt = Time.time;
            Locked = true;
            charging = false;
            var along = Tangent(to);
            dir = along.sqrMagnitude > .0001f ? along.normalized : Vector3.forward;
            speed = MinSpeed;
            ent.target = p.transform;
            try { ent.clipHandler?.PlaySound(ent.barkSoundID); } catch { }
            return true;
        }

        /// <summary>
        /// Main steering for a locked ball, in priority order: swarm and pack membership, post-hit
        /// climb, charge timeout, drop window, ledge step, wall stun, surface finding, ceiling
        /// drop, then warning, charge, swarm order or circling. The step ends by setting the
        /// velocity along dir.
        /// </summary>
        void Home(ENT_Player p, float dt)
        {
            // Swarm-sized balls look for a swarm every half second; a ball not in a swarm is
            // always put in the pack for its size.
            if (swarm == null && SwarmSize && Time.time >= nextSwarmLook)
            {
                nextSwarmLook = Time.time + 0.5f;
                PiranhaSwarm.Look(this);
            }
            if (swarm == null && pack == null)
            {
                pack = Pack.Of(size);
                pack.Join(this);
            }
            // After a hit the ball rises off the surface until climbUntil, and nothing else steers
            // it meanwhile.
            if (climbUntil >= 0f) { Climb(); return; }
            // A charge ends 4 s after it starts, or MissFly seconds after it has been judged a
            // miss.
            if (charging)
            {
                if (Time.time - attackStart >= GiveUpTime || missedUntil >= 0f && Time.time >= missedUntil) EndAttack();
            }
            // For DropTime after leaving a surface, contacts are thrown away so the ball does not
            // grab the one it just left.
            if (Time.time < dropUntil) { contacts.Clear(); return; }
            if (StepOver()) return;
            // Only a charge past its warning can end in a wall stun.
            if (charging && !Warning && HitWall(p)) return;
            FindSurface();
            if (!onSurface)
            {
                if (rb != null) rb.useGravity = true;
                return;
            }
            // A floor-only ball on a surface steeper than 60 degrees, normal y under 0.5, lets go
            // and falls for DropTime.
            if (FloorOnly && n.y < 0.5f)
            {
                onSurface = false;
                dropUntil = Time.time + DropTime;
                if (rb != null)
                {
                    rb.useGravity = true;
                    rb.linearVelocity = Vector3.zero;
                }
                return;
            }
            // On a surface gravity is off; the velocity below presses the ball into the surface at
            // StickSpeed instead.
            if (rb != null) rb.useGravity = false;
            var to = p.transform.position - transform.position;
            // Drops when on a ceiling (normal within about 26 degrees of straight down), with the
            // player's head within 0.6 m across the ceiling plane and the player on the open side
            // of it.
            if (Vector3.Dot(n, Vector3.down) > CeilingDot && Tangent(Head(p) - transform.position).magnitude < DropReach && Vector3.Dot(to, n) > 0f)
            {
                Drop();
                return;
            }
            // If contacts have slowed the ball below half its intended speed, the intended speed
            // restarts from the real one (at least MinSpeed) instead of pushing on from the higher
            // value.
            var current = rb != null ? Tangent(rb.linearVelocity).magnitude : speed;
            if (current < speed * HeldBack) speed = Mathf.Max(MinSpeed, current);
            var want = Tangent(to);
            // When the player is almost straight out from the surface, under 1 m across it but
            // over 2 m along the normal, the ball heads for the nearest wall.
            if (want.magnitude < 1f && Vector3.Dot(to, n) > 2f) want = NearestWall();
            want = want.sqrMagnitude > .0001f ? want.normalized : dir;
            var dist = to.magnitude;
            // A charge commits once past its warning and within 3 m plus its radius of the player;
            // from then it tracks its closest approach.
            if (charging && !Warning && !committed && dist < CommitRange + R)
            {
                committed = true;
                closest = dist;
            }
            if (committed)
            {
                closest = Mathf.Min(closest, dist);
                // A miss is called once the distance grows 0.75 m past the closest pass; the
                // charge then flies on for MissFly seconds before it ends.
                if (missedUntil < 0f && dist > closest + MissMargin)
                {
                    ArenaPlugin.Log.LogInfo($"{name}: missed you, {closest:0.##} m at its closest (r {R:0.##} m), at {speed:0.#} m/s");
                    missedUntil = Time.time + MissFly;
                }
            }
            // While warning, the ball keeps circling and slows toward MinSpeed; the rate 20 m/s
            // divided by the warning length brings even 20 m/s down to 4 within the window. The
            // armour flashes every 0.3 s.
            if (Warning)
            {
                CircleYou(to, want, dt);
                speed = Mathf.MoveTowards(speed, MinSpeed, FullSpeed / (warnUntil - warnStart) * dt);
                if (Time.time >= nextFlash)
                {
                    nextFlash = Time.time + WarnFlashEvery;
                    ArmourFx.Shine(ent);
                }
                if (Time.time >= warnUntil) EndWarning(dist);
            }
            else if (charging)
            {
                if (!committed) ArcIn(to, want, dt);
                // Below full speed, a pack charge gains 40 m/s², taking 4 m/s to 20 m/s in 0.4 s;
                // above it, and always in a swarm, only the size's acceleration applies, with no
                // cap.
                speed = Mathf.Max(speed, MinSpeed) + (speed < FullSpeed && swarm == null ? ChargeAccel : AccelFor(size)) * dt;
            }
            else
            {
                if (swarm != null)
                {
                    FollowOrder(dt);
                    return;
                }
                CircleYou(to, want, dt);
                // Circling speed grows by the size's acceleration up to FullSpeed.
                speed = Mathf.Min(Mathf.Max(speed, MinSpeed) + AccelFor(size) * dt, FullSpeed);
                TryTurn();
            }
            // Without a Rigidbody the transform is moved directly.
            if (rb != null) rb.linearVelocity = dir * speed - n * StickSpeed;
            else transform.position += dir * speed * dt;
        }

        /// <summary>
        /// Steers straight at the swarm's ordered point; speed heads toward the ordered speed, but
        /// never above the gap over 0.15 s, so a 0.3 m gap caps it at 2 m/s and the ball eases in.
        /// </summary>
        void FollowOrder(float dt)
        {
            var gap = Tangent(orderTo - transform.position);
            var gapDist = gap.magnitude;
            if (gapDist > .01f) dir = gap / gapDist;
            speed = Mathf.MoveTowards(speed, Mathf.Min(orderSpeed, gapDist / ClimbTime), OrderAccel * dt);
            if (rb != null) rb.linearVelocity = dir * speed - n * StickSpeed;
            else transform.position += dir * speed * dt;
        }

        /// <summary>
        /// Turn rate in degrees a second: at least 120, or 1.5 times what the speed needs to follow
        /// a circle of that radius; 20 m/s on an 8.5 m circle gives about 202.
        /// </summary>
        float TurnFor(float radius) => Mathf.Max(CircleTurn, speed / Mathf.Max(1f, radius) * Mathf.Rad2Deg * TurnRoom);

        /// <summary>
        /// Blends sideways motion (side set by orbitSide) with an inward or outward pull scaled by
        /// the distance error: 11.33 m against an ideal 8.5 m gives a full inward pull, so the ball
        /// aims 45 degrees inward.
        /// </summary>
        void CircleYou(Vector3 to, Vector3 want, float dt)
        {
            var along = Tangent(to).magnitude;
            var ideal = Orbit;
            var pull = Vector3.Cross(n, want) * orbitSide + want * Mathf.Clamp((along - ideal) / ideal * 3f, -1f, 1f);
            if (pull.sqrMagnitude > .0001f) dir = Vector3.RotateTowards(dir, pull.normalized, TurnFor(ideal) * Mathf.Deg2Rad * dt, 0f).normalized;
        }

        /// <summary>
        /// Charge path before committing: starting 35% toward the player and 65% sideways, it
        /// straightens linearly to a direct line at 2 m outside commit range. A charge begun inside
        /// that range goes straight.
        /// </summary>
        void ArcIn(Vector3 to, Vector3 want, float dt)
        {
            var reach = CommitRange + R + ArcMargin;
            var along = to.magnitude;
            // Example: from 8.5 m with R 0.5, reach is 5.5 m; at 7 m the blend is halfway, 0.675
            // toward the player.
            var eased = attackFrom > reach ? Mathf.Lerp(ArcInward, 1f, Mathf.InverseLerp(attackFrom, reach, along)) : 1f;
            var pull = Vector3.Cross(n, want) * orbitSide * (1f - eased) + want * eased;
            if (pull.sqrMagnitude > .0001f)
            {
                var route = Tangent(to);
                // The turn rate also allows a 2 m turning circle at the current speed, so fast
                // charges can still bend in.
                dir = Vector3.RotateTowards(dir, pull.normalized, Mathf.Max(TurnFor(route.magnitude), speed / ArcTurnRadius * Mathf.Rad2Deg) * Mathf.Deg2Rad * dt, 0f).normalized;
            }
        }

        internal bool Warning => warnUntil >= 0f;

        /// <summary>
        /// Orbits at least OrbitTime on its ring and waits until the pack lets it go; then, if the
        /// player is not facing it, it holds back up to ConeWait seconds before charging anyway
        /// with the longer forced warning.
        /// </summary>
        void TryTurn()
        {
            if (Time.time - orbitSince < OrbitTime || !pack.MayGo(this)) { turnSince = -1f; return; }
            if (turnSince < 0f) turnSince = Time.time;
            bool seeing = InView();
            if (!seeing && Time.time - turnSince < ConeWait) return;
            pack.Release(this);
            StartAttack(0f);
            warnForced = !seeing;
            warnStart = Time.time;
            warnUntil = warnStart + (warnForced ? WarnTimeForced : WarnTime);
            nextFlash = warnStart + WarnFlashEvery;
            ArmourFx.Shine(ent);
        }

        /// <summary>
        /// Compares only horizontal directions: true when the ball is within 45 degrees of the
        /// camera's flat forward, and also when there is no main camera or either direction is too
        /// short to measure.
        /// </summary>
        bool InView()
        {
            var cam = Camera.main;
            if (cam == null) return true;
            var look = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up);
            var towards = Vector3.ProjectOnPlane(transform.position - cam.transform.position, Vector3.up);
            return look.sqrMagnitude < .0001f || towards.sqrMagnitude < .0001f || Vector3.Angle(look, towards) <= ConeAngle;
        }

        /// <summary>
        /// The charge's timeout and arc start count from the end of the warning, with attackFrom
        /// set to the distance at that moment.
        /// </summary>
        void EndWarning(float dist)
        {
            warnUntil = -1f;
            attackStart = Time.time;
            attackFrom = dist;
            closest = dist;
            ArenaPlugin.Log.LogInfo($"{name}: charges, size {size:0.##}, {(warnForced ? "forced" : "in cone")}, at {speed:0.#} m/s after its warning");
        }

        /// <summary>
        /// Both callers pass 0, so the charge's real start distance is set by EndWarning when there
        /// is a warning.
        /// </summary>
        void StartAttack(float dist)
        {
            charging = true;
            committed = false;
            attackStart = Time.time;
            attackFrom = dist;
            closest = dist;
            try { ent.clipHandler?.PlaySound(ent.barkSoundID); } catch { }
        }

        /// <summary>
        /// Resets to circling speed and hands the ball back to the back of its pack's queue with a
        /// fresh ring.
        /// </summary>
        void EndAttack()
        {
            charging = committed = false;
            missedUntil = warnUntil = -1f;
            speed = MinSpeed;
            pack?.Done(this);
        }

        /// <summary>
        /// Climbs low lips on floors: the ray at centre height must be clear for R + 0.3 m while a
        /// ray from 0.9 R lower hits a face steeper than the floor limit. The ball is then lifted
        /// by one step's travel and moved on flat.
        /// </summary>
        bool StepOver()
        {
            if (rb == null || !onSurface || n.y < FloorNormal || Time.time < dropUntil) return false;
            var ahead = Vector3.ProjectOnPlane(dir, Vector3.up);
            if (ahead.sqrMagnitude < .01f) return false;
            ahead.Normalize();
            var start = transform.position;
            if (Cast(start, ahead, R + StepLook, out _)) return false;
            if (!Cast(start - Vector3.up * (R * CeilingDot), ahead, R + StepLook, out var lip) || lip.normal.y > FloorNormal) return false;
            rb.useGravity = false;
            rb.position = start + Vector3.up * speed * Time.fixedDeltaTime;
            rb.linearVelocity = ahead * speed;
            contacts.Clear();
            lastTouch = Time.time;
            return true;
        }

        internal void Stomped(float until)
        {
            charging = committed = false;
            missedUntil = -1f;
            pack?.Leave(this);
            speed = MinSpeed;
            wallStunUntil = until;
            HpBars.Stun(ent, until);
            ArenaPlugin.Log.LogInfo($"{name}: stomped, stunned {until - Time.time:0.#} s");
        }

        /// <summary>
        /// Stuns only a committed charge that has missed or passed the player. The hit speed is the
        /// part of the velocity going into steep, non-glancing contacts: 20 m/s at 30 degrees off
        /// head-on gives 17.3 m/s, over the 8 m/s needed.
        /// </summary>
        bool HitWall(ENT_Player p)
        {
            var into = 0f;
            if (committed && (missedUntil >= 0f || Vector3.Dot(dir, p.transform.position - transform.position) <= 0f))
                foreach (var c in contacts)
                    if (c.y <= FloorNormal && !Glancing(dir, c))
                        into = Mathf.Max(into, -Vector3.Dot(dir, c) * speed);
            if (into < WallStunSpeed) return false;
            ArenaPlugin.Log.LogInfo($"{name}: wall stun, size {size:0.##}, into it at {into:0.#} m/s ({speed:0.#} m/s)");
            charging = committed = false;
            missedUntil = -1f;
            pack?.Leave(this);
            speed = MinSpeed;
            wallStunUntil = Time.time + WallStunTime;
            var wall = -dir;
            var least = float.MaxValue;
            // The bounce reflects off the contact facing most against the travel direction; with
            // no contacts this stays the reverse of dir.
            foreach (var c in contacts)
            {
                var facing = Vector3.Dot(dir, c);
                if (facing < least)
                {
                    least = facing;
                    wall = c;
                }
            }
            if (rb != null)
            {
                rb.useGravity = true;
                // Thrown back at 3 m/s off the wall plus 3.5 m/s up; the slide is then damped by
                // WallStunned.
                rb.linearVelocity = Vector3.Reflect(dir, wall).normalized * WallBounce + Vector3.up * WallBounceUp;
                bounceLogAt = Time.time + 0.2f;
            }
            HpBars.Stun(ent, wallStunUntil);
            CL_CameraControl.Shake.Invoke(0.04f);
            try { ent.clipHandler?.PlaySound(ent.hurtSoundID); } catch { }
            return true;
        }

        /// <summary>
        /// While the stun lasts, horizontal velocity keeps 1 - 3 × step each step, 0.94 with a 0.02
        /// s step, while vertical velocity is left to gravity. At the end the ball rejoins its pack
        /// unless it is in a swarm.
        /// </summary>
        bool WallStunned()
        {
            contacts.Clear();
            if (Time.time < wallStunUntil)
            {
                if (rb != null)
                {
                    rb.useGravity = true;
                    var v = rb.linearVelocity;
                    if (bounceLogAt > 0f && Time.time >= bounceLogAt)
                    {
                        bounceLogAt = 0f;
                        ArenaPlugin.Log.LogInfo($"{name}: 0.2 s into its bounce, {v.magnitude:0.#} m/s, kinematic {rb.isKinematic}");
                    }
                    var keep = Mathf.Clamp01(1f - StunDrag * Time.fixedDeltaTime);
                    rb.linearVelocity = new Vector3(v.x * keep, v.y, v.z * keep);
                }
                return true;
            }
            wallStunUntil = -1f;
            if (swarm == null) pack?.Join(this);
            return false;
        }

        /// <summary>
        /// Picks the new surface normal from this step's contacts, or, after 0.1 s without any,
        /// tries to follow the surface by raycast; failing both, the ball is airborne.
        /// </summary>
        void FindSurface()
        {
            var pos = transform.position;
            if (contacts.Count > 0 && Time.time >= dropUntil)
            {
                // front is the contact most against the travel direction. A floor-only ball takes
                // the most upward contact; otherwise a contact within 60 degrees of head-on and
                // over 30 degrees from the current normal is a wall ahead to climb, else the
                // contact closest to the current normal wins.
                var front = contacts.OrderBy(c => Vector3.Dot(c, dir)).First();
                var pick = FloorOnly ? contacts.OrderByDescending(c => c.y).First()
                    : Vector3.Dot(front, -dir) > 0.5f && Vector3.Angle(front, n) > 30f ? front
                    : contacts.OrderByDescending(c => Vector3.Dot(c, n)).First();
                SetSurface(pick);
                lastTouch = Time.time;
            }
            else if (onSurface && Time.time - lastTouch > LetGo)
            {
                // First a ray straight into the surface; failing that, a ray from below the ball
                // back along its path finds the face of an edge it rolled over.
                if (Cast(pos, -n, R + 0.4f, out var below))
                    SetSurface(below.normal);
                else if (!FloorOnly && Cast(pos - n * (R + 0.2f), -dir, R * 2f + 0.5f, out var edge))
                {
                    // Wraps around a convex edge: rolling off a ledge along +x, the face found has
                    // normal +x, and (1,-1,0) projected onto it gives straight down the face.
                    var round = Vector3.ProjectOnPlane(dir - n, edge.normal);
                    n = edge.normal;
                    dir = round.sqrMagnitude > .0001f ? round.normalized : Tangent(dir);
                    lastTouch = Time.time;
                }
                else
                    onSurface = false;
            }
            contacts.Clear();
        }

        /// <summary>
        /// On landing it takes the normal and flattens dir onto it, choosing a random tangent if
        /// dir was straight into the surface. Changes under 1 degree are ignored.
        /// </summary>
        void SetSurface(Vector3 newN)
        {
            if (!onSurface)
            {
                n = newN;
                onSurface = true;
                dir = Tangent(dir);
                if (dir.sqrMagnitude < .0001f)
                    dir = Tangent(Random.onUnitSphere).normalized;
                return;
            }
            if (Vector3.Angle(newN, n) < 1f) return;
            // The part of dir going into the new surface is turned along the old normal, so a ball
            // on a floor rolling straight into a wall heads straight up it.
            var turned = Vector3.ProjectOnPlane(dir, newN) + n * Mathf.Max(0f, -Vector3.Dot(dir, newN));
            n = newN;
            dir = turned.sqrMagnitude > .0001f ? turned.normalized : Tangent(dir);
        }

        /// <summary>
        /// Holds climbUp for ClimbTime, then switches to climbOff and blocks surface grabbing for
        /// DropTime.
        /// </summary>
        void Climb()
        {
            contacts.Clear();
            if (Time.time < climbUntil)
            {
                if (rb != null) rb.linearVelocity = climbUp;
                return;
            }
            climbUntil = -1f;
            if (rb != null) rb.linearVelocity = climbOff;
            dropUntil = Time.time + DropTime;
        }

        void Drop()
        {
            onSurface = false;
            dropUntil = Time.time + DropTime;
            if (rb != null)
            {
                rb.useGravity = true;
                rb.linearVelocity = Vector3.zero;
            }
            ArenaPlugin.Log.LogInfo($"{name}: drops off the ceiling at you");
        }

        static Vector3 Head(ENT_Player p) => Camera.main != null ? Camera.main.transform.position : p.transform.position + Vector3.up * 0.6f;

        /// <summary>
        /// Recomputed at most once a second: raycasts 20 m along eight spokes 45 degrees apart in
        /// the surface plane and keeps the direction of the nearest hit, or the current direction
        /// if none hits.
        /// </summary>
        Vector3 NearestWall()
        {
            if (Time.time < nextWallLook) return wallDir;
            nextWallLook = Time.time + 1f;
            var nearest = float.MaxValue;
            // Any fixed axis works as the first spoke as long as it is not along n, hence the
            // switch when n is straight up or down.
            var basis = Tangent(n == Vector3.up || n == Vector3.down ? Vector3.forward : Vector3.up).normalized;
            for (var i = 0; i < 8; i++)
            {
                var spoke = Quaternion.AngleAxis(i * 45f, n) * basis;
                if (Cast(transform.position, spoke, WallLook, out var hit) && hit.distance < nearest)
                {
                    nearest = hit.distance;
                    wallDir = spoke;
                }
            }
            if (nearest == float.MaxValue) wallDir = dir;
            return wallDir;
        }

        void OnCollisionStay(Collision c) => Touch(c);
        void OnCollisionEnter(Collision c) => Touch(c);

        /// <summary>
        /// Player and entity colliders are skipped, so only the world shapes the surface.
        /// </summary>
        void Touch(Collision c)
        {
            if (c.collider == null || c.collider.GetComponentInParent<GameEntity>() != null || c.collider.GetComponentInParent<ENT_Player>() != null)
                return;
            for (var i = 0; i < c.contactCount; i++)
                contacts.Add(c.GetContact(i).normal);
        }

        Vector3 Tangent(Vector3 v) => Vector3.ProjectOnPlane(v, n);

        /// <summary>
        /// Nearest hit along the ray on all layers, ignoring triggers, the ball's own children,
        /// entities and the player.
        /// </summary>
        bool Cast(Vector3 from, Vector3 d, float dist, out RaycastHit hit)
        {
            hit = default;
            var found = false;
            foreach (var h in Physics.RaycastAll(from, d, dist, -1, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.collider.transform.IsChildOf(transform) || h.collider.GetComponentInParent<GameEntity>() != null || h.collider.GetComponentInParent<ENT_Player>() != null)
                    continue;
                if (!found || h.distance < hit.distance)
                {
                    hit = h;
                    found = true;
                }
            }
            return found;
        }

        /// <summary>
        /// Damage is detected by a drop in health since the last step, not by a callback. A hit
        /// while stunned or just punched only makes the shell flinch.
        /// </summary>
        void Hurt(ENT_Player p)
        {
            if (ent.health >= lastHealth)
            {
                lastHealth = ent.health;
                return;
            }
            lastHealth = ent.health;
            // Damage makes an idle ball look for the player, but it only wakes with a clear line
            // of sight.
            if (!Locked) Watch(p);
            if (Time.time < wallStunUntil || Stagger.JustPunched(ent))
            {
                flinchUntil = Time.time + FlinchTime;
                return;
            }
            struck = true;
            // The ball turns away from the player across its surface, abandons any charge and
            // loses its speed.
            var away = Tangent(transform.position - p.transform.position);
            if (away.sqrMagnitude > .0001f) dir = away.normalized;
            if (charging) EndAttack();
            speed = MinSpeed;
            if (ent.dead) return;
            // Lighter gives 1 at mass 1, so the bounce is 6 m/s, three parts away and one part off
            // the surface.
            var mass = rb != null ? rb.mass : 1f;
            var bounce = HitBounce * Lighter(mass);
            climbUntil = -1f;
            if (rb != null)
            {
                rb.useGravity = true;
                rb.linearVelocity = (dir * 0.75f + (onSurface ? n : Vector3.up) * HitBounceUp).normalized * bounce;
                // Stored so FixedUpdate sets this velocity again on the next step.
                knocked = rb.linearVelocity;
            }
            onSurface = false;
            dropUntil = Time.time + DropTime;
        }

        /// <summary>
        /// Hits the player when the closest point of the player's controller bounds is within R +
        /// 0.15 m of the centre, at most once every HitCooldown and only when any swarm allows it.
        /// </summary>
        void Bump(ENT_Player p)
        {
            if (Time.time < nextHit || swarm != null && !swarm.CanHit) return;
            var cc = p.cCon;
            var nearest = cc != null ? cc.bounds.ClosestPoint(transform.position) : p.transform.position;
            if (Vector3.Distance(nearest, transform.position) > R + 0.15f) return;
            // A floor-only ball cannot reach points more than 0.3 m above its centre.
            if (FloorOnly && nearest.y - transform.position.y > LowHit) return;
            if (swarm != null)
            {
                swarm.Hit();
                struck = true;
            }
            var power = Mathf.InverseLerp(MinSpeed, FullSpeed, speed);
            var attack = (ent.attackModule as DenizenAttackModule_Basic)?.attacks?.FirstOrDefault();
            // Hard mode doubles the damage.
            var damage = DamageFor(size, speed) * (CL_GameManager.IsHardmode() ? 2f : 1f);
            p.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, attack?.attackTypeTag ?? "piercing", attack?.attackTaglist ?? new List<string> { "piercing" }, ent));
            var mass = rb != null ? rb.mass : 1f;
            const float playerMass = 4f;
            // The player counts as mass 4; share is min(1, 2m/(m+4)), 0.4 for a mass-1 ball and 1
            // from mass 4 up.
            var share = Mathf.Min(1f, 2f * mass / (mass + playerMass));
            var lighter = Lighter(mass);
            // Throw distance runs from 1 m at slow speed to 5 m at full speed, times share; a
            // mass-1 ball at 20 m/s throws 2 m with force 1.
            var metres = Mathf.Lerp(MinKnockMetres, MaxKnockMetres, power) * share;
            var away = Vector3.ProjectOnPlane(p.transform.position - transform.position, Vector3.up);
            if (away.sqrMagnitude < .01f) away = Vector3.ProjectOnPlane(dir, Vector3.up);
            // The push leans upward: 0.65 parts horizontal away from the ball and 0.35 parts up,
            // normalised.
            var push = (away.normalized * 0.65f + Vector3.up * KnockUp).normalized;
            p.AddForce(push * metres * KnockForcePerMetre, "denizen");
            CL_CameraControl.Shake.Invoke(FlinchShake + 0.04f * power);
            try { ent.clipHandler?.PlaySound(attack?.attackHitSound); } catch { }
            ArenaPlugin.Log.LogInfo($"{name}: hit you at {speed:0.#} m/s, mass {mass:0.#} vs your {playerMass:0.#}: {damage:0.##} dmg, throws you {metres:0.#} m (force {metres * KnockForcePerMetre:0.##}), bounces back at {speed * lighter:0.#} m/s");
            thrownFrom = p.transform.position;
            thrownAt = Time.time;
            var back = Tangent(transform.position - p.transform.position);
            if (back.sqrMagnitude > .0001f) back.Normalize();
            else back = -dir;
            // Rebound: (3 + 0.6 × speed) × Lighter, 2.5 times more when Shield reports a parry; at
            // 20 m/s and mass 1 that is 15 m/s.
            var bounce = (BounceBase + speed * Restitution) * lighter * (Shield.ParriedNow ? 2.5f : 1f);
            if (charging) EndAttack();
            // The ball rises straight off its surface for ClimbTime, then Climb sends it back from
            // the player at 0.55 parts back and 0.45 parts off the surface.
            climbUp = n * bounce;
            climbOff = (back * 0.55f + n * BounceUp).normalized * bounce;
            climbUntil = Time.time + ClimbTime;
            dir = back;
            speed = Mathf.Max(MinSpeed, bounce);
            if (rb != null)
            {
                rb.useGravity = true;
                rb.linearVelocity = climbUp;
            }
            onSurface = false;
            dropUntil = Time.time + DropTime;
            nextHit = Time.time + HitCooldown;
        }

        /// <summary>
        /// Logs how far the last hit carried the player, once they are grounded at least 0.15 s
        /// later or after 2.5 s in the air.
        /// </summary>
        void Throw(ENT_Player p)
        {
            if (thrownAt < 0f) return;
            var flown = Time.time - thrownAt;
            if (flown < 0.15f || !p.IsGrounded(false) && flown < 2.5f) return;
            ArenaPlugin.Log.LogInfo($"{name}: the throw carried you {Vector3.ProjectOnPlane(p.transform.position - thrownFrom, Vector3.up).magnitude:0.##} m in {flown:0.##} s");
            thrownAt = -1f;
        }

        /// <summary>
        /// Disabling the component stops both FixedUpdate and LateUpdate, and the body may now
        /// tumble.
        /// </summary>
        void Die()
        {
            if (rb != null)
            {
                rb.useGravity = true;
                rb.freezeRotation = false;
            }
            Locked = false;
            enabled = false;
        }

        /// <summary>
        /// Rebound scale: 1 at mass 1, 0.625 at mass 4.
        /// </summary>
        static float Lighter(float mass) => 5f / (4f + mass);

        bool Blocked(Vector3 from, Vector3 to) => Cast(from, (to - from).normalized, Vector3.Distance(from, to), out _);

        /// <summary>
        /// Coordinates all locked balls of one size: a queue of circlers in order, the current
        /// attackers, and orbit rings indexed by slot.
        /// </summary>
        class Pack
        {
            /// <summary>
            /// Static, so packs live for the whole session; sizes are keyed in hundredths, so 1.004
            /// and 0.996 share pack 100.
            /// </summary>
            static readonly Dictionary<int, Pack> packs = new();
            readonly List<Ball> queue = new();
            readonly List<Ball> attackers = new();
            /// <summary>
            /// rings[i] holds the ball on ring i; a slot whose ball is null or Gone is free for
            /// reuse.
            /// </summary>
            readonly List<Ball> rings = new();
            float nextRelease;

            public static Pack Of(float size)
            {
                var key = Mathf.RoundToInt(size * 100f);
                if (!packs.TryGetValue(key, out var pack))
                    packs[key] = pack = new Pack();
                return pack;
            }

            public void Join(Ball b)
            {
                queue.Add(b);
                TakeRing(b);
            }

            /// <summary>
            /// Frees the ring only if this ball still holds it.
            /// </summary>
            public void Leave(Ball b)
            {
                queue.Remove(b);
                attackers.Remove(b);
                if (b.ring >= 0 && b.ring < rings.Count && rings[b.ring] == b)
                    rings[b.ring] = null;
            }

            /// <summary>
            /// A finished attacker goes to the back of the queue and takes the lowest free ring.
            /// </summary>
            public void Done(Ball b)
            {
                attackers.Remove(b);
                queue.Add(b);
                TakeRing(b);
            }

            /// <summary>
            /// Takes the first free slot or appends a new outer ring, and restarts the ball's orbit
            /// timer so it circles a full OrbitTime before it may charge.
            /// </summary>
            void TakeRing(Ball b)
            {
                var index = rings.FindIndex(Gone);
                if (index < 0)
                {
                    index = rings.Count;
                    rings.Add(b);
                }
                else
                    rings[index] = b;
                b.ring = index;
                b.orbitSince = Time.time;
                b.turnSince = -1f;
                ArenaPlugin.Log.LogInfo($"{b.name}: circles on ring {index}, {b.Orbit:0.#} m");
            }

            public bool MayGo(Ball b)
            {
                Clean();
                // Only the head of the queue may go, no sooner than 0.5 s after the last release,
                // and only while attacker spots remain.
                if (queue.Count == 0 || queue[0] != b || Time.time < nextRelease)
                    return false;
                return attackers.Count < Spots;
            }

            /// <summary>
            /// About half the pack, rounded up, may charge at once: four circling and none
            /// attacking give (4 + 0 + 1) / 2 = 2 spots.
            /// </summary>
            int Spots => Mathf.Max(1, (queue.Count + attackers.Count + 1) / 2);

            /// <summary>
            /// Moves the queue head, which must be b, to the attackers and frees its ring for the
            /// others.
            /// </summary>
            public void Release(Ball b)
            {
                var spots = Spots;
                queue.RemoveAt(0);
                attackers.Add(b);
                rings[b.ring] = null;
                nextRelease = Time.time + ReleaseGap;
                ArenaPlugin.Log.LogInfo($"{b.name}: attacks, pack of {queue.Count + attackers.Count}, {queue.Count} queued, {attackers.Count} of {spots} spots taken");
            }

            void Clean()
            {
                queue.RemoveAll(Gone);
                attackers.RemoveAll(Gone);
            }

            /// <summary>
            /// Dead, disabled or unlocked balls count as gone, so lost or killed balls drop out of
            /// the queue and free their rings.
            /// </summary>
            static bool Gone(Ball b) => b == null || !b.enabled || !b.Locked || b.ent == null || b.ent.dead;
        }
    }

    /// <summary>
    /// Keeps the built prefab known to the game manager: the entity list gets it and the name
    /// dictionary maps the lowercased prefab name to it.
    /// </summary>
    class Keeper : MonoBehaviour
    {
        /// <summary>
        /// The dictionary is read through a Harmony field reference because it is not a public
        /// member.
        /// </summary>
        static readonly AccessTools.FieldRef<CL_GameManager, Dictionary<string, GameEntity>> byName =
            AccessTools.FieldRefAccess<CL_GameManager, Dictionary<string, GameEntity>>("entityPrefabDictionary");
        float nextTry;

        void Update()
        {
            var list = CL_GameManager.gMan?.gameEntityPrefabs;
            if (list == null) return;
            // Until the prefab exists, building is retried at most once a real-time second; once
            // it exists the check runs every frame.
            if (prefab == null && Time.unscaledTime < nextTry) return;
            nextTry = Time.unscaledTime + 1f;
            var made = prefab != null ? prefab : Prefab();
            var entity = made != null ? made.GetComponent<GameEntity>() : null;
            if (entity == null) return;
            // Adds only if missing, so repeated frames cause no duplicates.
            if (!list.Contains(entity)) list.Add(entity);
            var dictionary = byName(CL_GameManager.gMan);
            if (dictionary != null)
                dictionary[PrefabName.ToLower()] = entity;
        }
    }
}
