/*
 * Drives the big hopper balls through their Rigidbody in place of the game's own AI, with one of
 * four brains picked by size or by MakeGiant. Each physics tick FixedUpdate first waits for
 * TakeOver, then lands a ball dropping in, then runs clashes, knock-back landings and the
 * lost-sight check, and hands the tick to the brain for its brain field. Most brain steps only set
 * the flat heading dir and the scalar speed and leave it to Roll to write the velocity. The
 * collision callbacks record the wall that blocked it and any rideable incline, and they do the
 * bounces; the next tick reads those records back. A static list of every ball lets paired balls
 * clash, and a static sprint estimate is shared by every Giant. Register adds a Harmony prefix
 * that strips the upward part of forces on these balls; Attach sets a ball up, MakeGiant may
 * follow it, and DropIn starts a landing.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuameNix;

/// <summary>
/// The 3XL hopper, four brains:
///
/// HEAVY - winds up, turns in towards you and dashes, committing to its line
/// once it is close. A dash that stops against a wall or the floor slams,
/// drifts back and is stunned. If it can't reach you it besieges a wall,
/// following a route over the roll map or backing off and ramming.
///
/// BOUNCER - hops onto you, each hop higher than the last, from the third
/// hop on its landing throws a ring.
///
/// RUNNER - rolls about turning towards you, spins up on the spot once it is
/// fast enough, then dashes, bouncing off walls until it brakes.
///
/// GIANT - wanders the roll map until it can reach you, spins up and dashes
/// at three times your sprint, bouncing off walls, then brakes and is
/// stunned. Three failed tries and it gives up on you for a while.
///
/// The AI module is switched off and the body is driven directly.
/// </summary>
internal class BigBall : MonoBehaviour
{
    enum Brain { Heavy, Bouncer, Runner, Giant }
    enum Run { About, Spin, Dash }
    enum Siege { Off, Pick, Route, Back, Ram, Retreat }
    enum Mode { Wander, Chase, BackUp, Spin, Dash, Brake, Stun }

    const float Radius = 0.5f;
    /// <summary>
    /// Sizes at or above this count as big (see Is); the size is the x of the object's world scale.
    /// </summary>
    const float BigFrom = 3.25f;
    /// <summary>
    /// Attach gives the Heavy brain from this size up; smaller big balls take turns being Bouncer
    /// and Runner.
    /// </summary>
    const float HeavyFrom = 5f;
    const float HeavyThrow = 4f;
    const float BigThrow = 3f;
    const float MoveAccel = 4f;
    const float ChaseRange = 8f;
    const float ChaseLeave = 6f;
    const float ChaseSpeed = 12f;
    const float ChaseAccel = 7f;
    /// <summary>
    /// RoamLook caps each sphere cast for room; Roam accepts the first of RoamTries random headings
    /// with RoamMin of room.
    /// </summary>
    const float RoamLook = 60f;
    const float RoamMin = 15f;
    const int RoamTries = 8;
    const float DashFrom = 8f;
    const float DashTop = 25f;
    const float DashAccel = 11f;
    const float CommitTime = 0.8f;
    const float HeldBrake = 20f;
    const float BackLook = 3f;
    const float Cornered = 2f;
    const float DashAim = 20f;
    const float WindMax = 8f;
    const float DashGrip = 5f;
    const float HeavyCommit = 8f;
    const float MissFly = 1.5f;
    const float DashStun = 3.5f;
    const float DashStunAfter = 1.5f;
    const float EaseBrake = 4f;
    const float SlamRebound = 0.25f;
    const float SlamReboundMax = 6f;
    const float SlamAgain = 2f;
    const float MissMargin = 0.75f;
    const float SlamMinSpeed = 3f;
    const float StopShare = 0.35f;
    const float StopLeft = 1f;
    const float WallUp = 0.5f;
    const float SlamStun = 0.8f;
    const float FloorLook = 0.5f;
    const float HeldBack = 0.5f;
    const float ReachLook = 0.1f;
    const float ReachSettle = 1f;
    const float CastShrink = 0.9f;
    const float WallLook = 30f;
    const float BackOff = 5f;
    const float BackSpeed = 4f;
    const float RamStart = 4f;
    const float LandReach = 80f;
    /// <summary>
    /// Handed to ShockWave.Start for the landing wave; slams and hop rings pass 4000 in the same
    /// place.
    /// </summary>
    const int LandRays = 20000;
    const float AfterStun = 0.5f;
    const float RouteLook = 0.25f;
    const float RouteSpeed = 8f;
    const float GoalSettle = 0.5f;
    /// <summary>
    /// A contact or cast normal with y below this counts as a wall (WorldCast, Blocked, Bounce); at
    /// or above it, NoteLow may take it as an incline to ride.
    /// </summary>
    const float LowNormal = 0.05f;
    const float RideSpeed = 3f;
    /// <summary>
    /// How long a touched incline keeps carrying it after the last contact with it.
    /// </summary>
    const float RideHold = 0.04f;
    const float StuckTime = 1.5f;
    const float StuckMoved = 0.5f;
    const float HopSpeed = 12f;
    const float AirSteer = 10f;
    const float HopUp = 8f;
    const float HopUpMore = 4f;
    const int RingFrom = 3;
    const float RingMore = 3f;
    const float AboutTurn = 60f;
    const float AboutMinTime = 1.5f;
    const float SpinTime = 0.7f;
    const float SpinLock = 0.15f;
    /// <summary>
    /// Degrees per second the shell turns while run is Spin, whatever the body's speed.
    /// </summary>
    const float SpinDeg = 1800f;
    const float DashSpeed = 20f;
    const float DashBrake = 15f;
    const int DashBounces = 5;
    const float DashBounceGap = 0.2f;
    const float DashMaxTime = 12f;
    const float AboutMinSpeed = 4f;
    const float WallBounce = 0.9f;
    const float BounceAir = 0.3f;
    const float ClashDamage = 1f;
    const float ClashMinSpeed = 1f;
    const float ClashCooldown = 0.5f;
    const float ChargeKnock = 4f;
    const float KnockAir = 0.5f;
    const float KnockMinAir = 0.15f;
    const float KnockMaxAir = 2f;
    const float KnockLift = 0.35f;
    const float HitCooldown = 1.2f;
    const float HitBounce = 6f;
    const float HitBounceUp = 5f;
    const float KnockForcePerMetre = 0.5f;
    const float KnockUp = 0.35f;
    const float VelToForce = 10f;
    const float WiggleDeg = 14f;
    const float WiggleHz = 7f;

    const int WanderPoints = 5;
    const float WanderGap = 12f;
    const int WanderRolls = 30;
    const float WanderSpeed = 5f;
    const float WanderAccel = 5f;
    const float WanderWalk = 5f;
    const float WanderRest = 2f;
    const float AggroLook = 1f;
    /// <summary>
    /// CloseRange is R * 2 * this; for size 5, R is 2.5, so the Giant chases directly within 15 m.
    /// </summary>
    const float CloseDiameters = 3f;
    const float DefaultSprint = 9f;
    const float SprintMin = 3f;
    const float SprintMax = 16f;
    const float SprintLearn = 6f;
    const float GiantChaseAccel = 12f;
    const int Tries = 3;
    const float NoAggroTime = 10f;
    const float BackUpDiameters = 1.5f;
    const float BackUpSpeed = 6f;
    const float GiantStuckTime = 1.5f;
    const float SpinFor = 1.5f;
    /// <summary>
    /// Pinball speed as a multiple of the learned sprint: with the default 9 m/s that is 27 m/s.
    /// </summary>
    const float DashShare = 3f;
    const float PinballFor = 10f;
    const float GiantBrake = 30f;
    const float GiantStun = 5f;
    const float BounceGap = 0.2f;
    const float HurtPerHopper = 5f;
    const float BouncePopOut = 1f;
    const float BouncePopFly = 4f;

    /// <summary>
    /// Every live ball, added in Attach and removed in OnDestroy; Clash walks it to find mates.
    /// </summary>
    static readonly List<BigBall> all = new();
    /// <summary>
    /// Flips on each non-Heavy Attach, so the first small big ball is a Bouncer, the next a Runner,
    /// and so on.
    /// </summary>
    static bool nextBouncer = true;
    /// <summary>
    /// Shared by every Giant; WatchSprint moves it towards your observed ground sprint.
    /// </summary>
    static float sprintSeen = DefaultSprint;

    GameEntity ent;
    DEN_BasicDenizen den;
    Rigidbody rb;
    HopperBall.Ball look;
    Transform shell;
    /// <summary>
    /// Each leg keeps its rest rotation and a random phase in 0..10 so the legs don't wiggle in
    /// step.
    /// </summary>
    List<(Transform Leg, Quaternion Base, float Offset)> legs = new();
    /// <summary>
    /// World rotation built up from the rolling, written to the shell each frame.
    /// </summary>
    Quaternion roll = Quaternion.identity;
    Vector3 spinAxis;
    /// <summary>
    /// Unit flat heading; with speed it is all Roll needs to write the velocity.
    /// </summary>
    Vector3 dir = Vector3.forward;
    Vector3 lastVel;
    Brain brain;
    float spinRate, speed;
    /// <summary>
    /// -1 means it isn't counting how long the Bouncer has been still.
    /// </summary>
    float stillSince = -1f;
    /// <summary>
    /// hopInAir is the number of the hop in progress (0 after HopsOver); hopNext numbers the next
    /// one.
    /// </summary>
    int hopInAir, hopNext = 1;
    bool bonked, winding = true, interested = true;
    /// <summary>
    /// closest is the nearest it got to you since committing; the others are Time.time deadlines.
    /// </summary>
    float closest, stunUntil, shakeUntil, airUntil, nextHit, nextClash;
    bool committed, missed;

    bool braking;
    float windTime;
    bool turningIn, chasing, regroup;
    Vector3 backWay;
    bool lookWhenFree;
    Vector3 roamTo;
    float roamUntil;
    int dashBounced, triesGone;
    float nextDashBounce;
    /// <summary>
    /// Starts far in the past so the first slam can't count as a repeat at the same spot.
    /// </summary>
    float lastSlam = -100f;
    bool slamThenHop;
    float straightUntil;

    // A slam drifts the ball back off what it hit, easing to a stop.
    float driftBrake;
    Vector3 drift;

    Vector3 lastSlamAt;
    Run run;
    float runUntil;

    Siege siege;
    Vector3 target, targetOut, backFrom;
    float nextReachLook, backFor, siegeUntil;
    /// <summary>
    /// -1 means no change of reach is pending in WatchReach.
    /// </summary>
    float changeSince = -1f;
    RollMap map;
    RollMap.Cell goal;
    List<RollMap.Cell> route;
    int routeAt;
    float nextRouteLook, goalSince;
    bool atGoal;
    // Where it was a tick ago, so a stop can be read against the way it was going.
    Vector3 rollFrom;

    // The wall that just stopped it, held for the tick it was touched.
    Vector3 blockNormal;
    Collider blocker;
    /// <summary>
    /// blockAt is the time of the tick the record belongs to; blockAgainst is how squarely that
    /// contact faces against dir.
    /// </summary>
    float blockAt, blockAgainst;

    float stopSpeed;
    bool rolled, stopping;

    // A rideable incline it touched a moment ago.
    Vector3 rideNormal;
    float rideUntil;

    Vector3 stuckFrom;
    float stuckSince;

    bool dropping;
    float dropStart;
    float nextSightLook;
    /// <summary>
    /// -1 until LostYou has checked once; that first check counts as a sighting.
    /// </summary>
    float seenAt = -1f;
    /// <summary>
    /// A velocity set by Hurt and written once by the next Update, then cleared.
    /// </summary>
    Vector3? knocked;
    bool knockFlying;
    float knockLandAfter;

    Mode mode;
    float walkUntil, restUntil;
    float noAggroUntil;
    float modeUntil;
    float lastHp, hurtBank;
    readonly List<RollMap.Cell> wanderQueue = new();

    internal static bool Is(float size) => size >= BigFrom;
    float Size { get; set; }
    /// <summary>
    /// Scaled radius: size 5 gives 2.5 m.
    /// </summary>
    float R => Radius * Size;
    internal bool IsGiant => brain == Brain.Giant;
    internal bool Running => shell != null;
    float CloseRange => R * 2 * CloseDiameters;
    float BackUpBy => R * 2 * BackUpDiameters;
    /// <summary>
    /// Heavy and Giant fight alone: they never clash, and their throws use HeavyThrow with your
    /// relative speed added.
    /// </summary>
    bool Solo => brain == Brain.Heavy || brain == Brain.Giant;

    void Land(Vector3 point)
    {
        // Landing ends the drop, so FixedUpdate runs the brains from the next tick.
        dropping = false;
        var p = ENT_Player.playerObject;
        // Flat offset to you, zero without a player.
        var d = p != null ? Flat(p.transform.position - point) : Vector3.zero;
        // Faces you for its first wind-up, or keeps its heading when you are within 0.1 m.
        NewCharge(d.sqrMagnitude > 0.01f ? d.normalized : dir);
        lookWhenFree = regroup = true;
        // The wait grows with distance: landing 32 m away gives 32 / 16 + 3 + 0.5 = 5.5 s.
        stunUntil = Time.time + d.magnitude / SprintMax + 3f + AfterStun;
        HpBars.Stun(ent, stunUntil);
        shakeUntil = Time.time + 0.8f;
        stuckSince = stunUntil;  // it doesn't shove off afterward
        stuckFrom = transform.position;
        CL_CameraControl.Shake.Invoke(0.15f);
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.hurtSoundID); } catch { }
        // The landing wave reaches LandReach, far wider than a slam's 3R ring.
        ShockWave.Start(transform.position, LandReach, transform, LandRays, true);
        BigText.Show("Mini-BOSS", 65, "ffa826");
        ArenaPlugin.Log.LogInfo($"Big ball: landed at {point}, waits {stunUntil - Time.time:0.#} s");
    }

    internal static void Register()
    {
        // Patches DEN_BasicDenizen.AddForce(Vector3, string) with NoLift as its prefix; it acts
        // only once this has been called.
        new Harmony("rentenex.quamenix.bigball").Patch(
            original: AccessTools.Method(typeof(DEN_BasicDenizen), nameof(DEN_BasicDenizen.AddForce),
                new[] { typeof(Vector3), typeof(string) }),
            prefix: new HarmonyMethod(typeof(BigBall), nameof(NoLift)));
    }

    /// <summary>No upward force on a big ball, it would lift off the ground.</summary>
    static void NoLift(DEN_BasicDenizen __instance, ref Vector3 v)
    {
        // The prefix gets the force by ref, so zeroing y changes what the original applies;
        // downward and flat parts pass through, and denizens without a BigBall are untouched.
        if (v.y > 0f && __instance.GetComponent<BigBall>() != null) v.y = 0f;
    }

    internal static BigBall Attach(GameObject go)
    {
        // A second Attach returns the ball already there without reading its size or brain again.
        var existing = go.GetComponent<BigBall>();
        if (existing != null) return existing;
        var b = go.AddComponent<BigBall>();
        // Only the x of the world scale is read as the size.
        b.Size = go.transform.lossyScale.x;
        b.ent = go.GetComponent<GameEntity>();
        b.den = b.ent as DEN_BasicDenizen;
        b.rb = go.GetComponent<Rigidbody>();
        b.look = go.GetComponent<HopperBall.Ball>();
        // Hurt runs on every damage event, so hits wake the Heavy and can knock back the others.
        b.ent._OnDamage += b.Hurt;
        // From HeavyFrom up it is Heavy; MakeGiant can later change any ball to Giant.
        if (b.Size >= HeavyFrom) b.brain = Brain.Heavy;
        else { b.brain = nextBouncer ? Brain.Bouncer : Brain.Runner; nextBouncer = !nextBouncer; }
        // Listed for Clash until OnDestroy removes it.
        all.Add(b);
        ArenaPlugin.Log.LogInfo($"{go.name}: big ball brain {b.brain}");
        return b;
    }

    internal void DropIn()
    {
        // While dropping, FixedUpdate only watches for the floor and the brains don't run.
        dropping = true;
        dropStart = Time.time;
    }

    void OnDestroy() => all.Remove(this);

    void FixedUpdate()
    {
        // ent is null after Died, which stops all of this.
        if (ent == null) return;
        if (ent.dead) { Died(); return; }
        // Nothing moves it until TakeOver has the shell and has switched the AI off.
        if (!TakeOver()) return;
        if (dropping)
        {
            // Lands once it has dropped for over half a second, is falling slower than 1 m/s and
            // has a floor within R + 0.5 under its centre; OnCollisionEnter can also land it on an
            // upward contact.
            if (Time.time - dropStart > 0.5f && Mathf.Abs(rb.linearVelocity.y) < 1f && FloorUnder(out var floor))
                Land(floor.point);
            // lastVel must be kept up while dropping too, since collision handlers read the fall
            // speed from it.
            lastVel = rb.linearVelocity;
            return;
        }
        var p = ENT_Player.playerObject;
        // With no live player nothing is driven and lastVel, rollFrom and rolled keep their old
        // values.
        if (p == null || p.dead) return;
        if (brain == Brain.Giant)
        {
            WatchHurt();
            WatchSprint(p);
        }
        // Clash runs before the brain so the brain sees the bounced velocity.
        Clash();
        // A knocked Runner lands once Update has applied the knock, its minimum air time has
        // passed, it is no longer rising and a floor is under it.
        if (knockFlying && !knocked.HasValue && Time.time >= knockLandAfter && rb.linearVelocity.y <= 0f && FloorUnder(out _))
            KnockLanded();
        var lost = LostYou(p);
        // WatchStopped compares this tick's position with rollFrom and lastVel from the last tick,
        // so it must run before they are overwritten below.
        if (brain == Brain.Heavy && !lost) WatchStopped(p);
        // Until airUntil the body flies on physics alone and no brain overwrites its velocity.
        if (Time.time >= airUntil)
        {
            // Lost or stunned, it stands still but for any slam drift.
            if (lost || Time.time < stunUntil) Hold();
            else
                switch (brain)
                {
                    case Brain.Heavy: Heavy(p); break;
                    case Brain.Bouncer: Bouncer(p); break;
                    case Brain.Runner: Runner(p); break;
                    case Brain.Giant: GiantBrain(p); break;
                }
        }
        // These three are what the next tick's WatchStopped and the collision handlers read as the
        // last tick.
        lastVel = rb.linearVelocity;
        rollFrom = rb.position;
        // rolled is true when the brain had control for this tick; a stop right after a stun or
        // flight isn't read as a slam.
        rolled = Time.time >= stunUntil && Time.time >= airUntil;
    }

    /// <summary>Lost you when it hasn't had a clear line to you for a while.</summary>
    bool LostYou(ENT_Player p)
    {
        // A Giant never counts you as lost this way; it has its own tries and wander.
        if (brain == Brain.Giant) return false;
        // Line of sight is checked every 0.25 s rather than every tick.
        if (Time.time >= nextSightLook)
        {
            nextSightLook = Time.time + 0.25f;
            // The first check counts as a sighting even without a clear line, so the 10 s clock
            // starts at once.
            if (seenAt < 0f || ClearTo(rb.position, p.transform.position)) seenAt = Time.time;
        }
        // Lost after NoAggroTime (10 s) with no clear line, read at 0.25 s steps.
        return Time.time - seenAt >= NoAggroTime;
    }

    /// <summary>Reports once whether it had lost you, and counts you as seen from now.</summary>
    internal bool Alerted()
    {
        // True only after a recorded sighting has gone stale for NoAggroTime; the reset below
        // makes the next call false.
        var alert = seenAt >= 0f && Time.time - seenAt >= NoAggroTime;
        seenAt = Time.time;
        return alert;
    }

    internal void Stomped(float until)
    {
        // A stomp can lengthen a stun but never shorten one already running.
        stunUntil = Mathf.Max(stunUntil, until);
        // The stuck clock starts over when the stun ends, so the stun isn't read as being stuck.
        stuckSince = stunUntil;
        HpBars.Stun(ent, stunUntil);
        ArenaPlugin.Log.LogInfo($"Big ball: stomped, stunned {stunUntil - Time.time:0.#} s");
    }

    /// <summary>Takes the body over once the shell is there and the hopper look is locked.</summary>
    bool TakeOver()
    {
        // Once the shell is found this returns true at once on every later tick.
        if (shell != null) return true;
        // It waits while the hopper look still has control of the body.
        if (look != null && !look.Locked) return false;
        // The shell must be a direct child named "Shell"; without it or a Rigidbody it keeps
        // waiting.
        shell = transform.Find("Shell");
        if (shell == null || rb == null) return false;
        // The look and the denizen AI are switched off so only this component moves the body.
        if (look != null) look.enabled = false;
        if (den != null)
        {
            den.active = false;
            if (ENT_Player.playerObject != null) den.target = ENT_Player.playerObject.transform;
        }
        // A dynamic body with gravity, so falls, bounces and contacts come from physics.
        rb.isKinematic = false;
        rb.useGravity = true;
        // Every direct child of the shell but Core and Plates is treated as a leg.
        foreach (Transform t in shell)
            if (t.name != "Core" && t.name != "Plates")
                legs.Add((t, t.localRotation, Random.Range(0f, 10f)));
        return true;
    }

    /// <summary>Rolls the shell with the ball's motion and wiggles its legs.</summary>
    void LateUpdate()
    {
        // Draws nothing until taken over, and stops when the entity dies.
        if (shell == null || (ent != null && ent.dead)) return;
        var flat = Vector3.ProjectOnPlane(rb.linearVelocity, Vector3.up);
        // Spinning up in place turns the shell about the axis across dir at SpinDeg whatever the
        // body's speed.
        if (run == Run.Spin)
        {
            spinAxis = Vector3.Cross(Vector3.up, dir).normalized;
            spinRate = SpinDeg;
        }
        else if (flat.sqrMagnitude > 0.01f)
        {
            spinAxis = Vector3.Cross(Vector3.up, flat).normalized;
            // Otherwise it rolls without slipping: degrees per second = flat speed / R in radians;
            // 10 m/s with R 2.5 gives 4 rad/s, about 229 degrees per second.
            spinRate = flat.magnitude / R * Mathf.Rad2Deg;
        }
        // The axis stays zero until the first motion, so a new ball doesn't turn.
        if (spinAxis != Vector3.zero)
            roll = Quaternion.AngleAxis(spinRate * Time.deltaTime, spinAxis) * roll;
        shell.rotation = roll;
        // A small random jitter of the shell while shakeUntil runs, after landings and slams.
        shell.localPosition = Time.time < shakeUntil ? Random.insideUnitSphere * 0.04f : Vector3.zero;
        var phase = Time.time * WiggleHz * Mathf.PI * 2;
        // Each leg swings on its rest rotation, one axis at WiggleHz and the other at 1.3 times
        // that with half the swing.
        foreach (var (leg, original, offset) in legs)
            if (leg != null)
                leg.localRotation = original
                                    * Quaternion.Euler(Mathf.Sin(phase + offset) * WiggleDeg, 0f,
                                        Mathf.Cos(phase * 1.3f + offset) * WiggleDeg / 2);
    }

    /// <summary>Stands still but for a slam's drift, letting it fall.</summary>
    void Hold()
    {
        // Zeroing speed means the next drive starts from rest.
        speed = 0;
        // Slam sets driftBrake to rebound / SlamStun, so the drift eases to zero over SlamStun
        // (0.8 s).
        drift = Vector3.MoveTowards(drift, Vector3.zero, driftBrake * Time.fixedDeltaTime);
        // Falling is kept but any upward speed is dropped.
        rb.linearVelocity = drift + Vector3.up * Mathf.Min(rb.linearVelocity.y, 0);
    }

    /// <summary>Carries it along a rideable incline at RideSpeed, or the speed the
    /// ball was going, whichever is faster.</summary>
    void Roll()
    {
        // For RideHold after touching an incline it climbs it instead of being stopped by it.
        if (Time.time < rideUntil)
        {
            // At least RideSpeed, so a slow ball still gets up the slope.
            var s = Mathf.Max(speed, RideSpeed);
            // The climb is s times the slope's tangent (flat / y of the normal), capped at s: on a
            // 30 degree slope, normal y 0.866 and flat 0.5, it rises at 0.58 s; the 0.01 floor
            // keeps the division finite.
            rb.linearVelocity = dir * s
                                + Vector3.up * Mathf.Min(s, s * Flat(rideNormal).magnitude / Mathf.Max(rideNormal.y, 0.01f));
            return;
        }
        // On flat ground the velocity is dir * speed, keeping any fall but no rise.
        rb.linearVelocity = dir * speed + Vector3.up * Mathf.Min(rb.linearVelocity.y, 0);
    }

    static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up);

    void Heavy(ENT_Player p)
    {
        // Bump runs first each tick whatever state follows, so touching it always hurts on its
        // cooldown.
        Bump(p);
        // The roll map is made once, on the first tick with a floor under it, and built over
        // several frames by a coroutine; Siege.Pick waits for it to be Ready.
        if (map == null && FloorUnder(out _))
        {
            map = new RollMap(transform, R);
            StartCoroutine(map.Build());
        }
        var to = Flat(p.transform.position - transform.position);
        var dist = to.magnitude;
        // Without interest or when on top of you it keeps its heading.
        var want = interested && dist > 0.01f ? to / dist : dir;
        // Interest is settled first, reach only while interested, then being stuck can take the
        // tick before any siege or charge.
        WatchAggro(p);
        if (interested) WatchReach(p);
        if (WatchStuck()) return;
        if (siege != Siege.Off)
        {
            Besiege(p);
            return;
        }
        // Braking eases speed down at EaseBrake until it is down to 0.1, then starts a fresh
        // wind-up facing you; from 25 m/s that takes about 6 s.
        if (braking)
        {
            speed = Mathf.MoveTowards(speed, 0, EaseBrake * Time.fixedDeltaTime);
            if (speed <= ReachLook) NewCharge(want);
            Roll();
            return;
        }
        if (winding) { WindUp(want, dist); return; }
        // It commits once within max(HeavyCommit, speed * CommitTime) + R of you: at 25 m/s that
        // is 20 m + R.
        if (!committed && !missed && dist < Mathf.Max(HeavyCommit, speed * CommitTime) + R)
        { committed = true; closest = dist; }
        if (committed)
        {
            closest = Mathf.Min(closest, dist);
            // A miss is read once it is MissMargin further off than its closest point; it then
            // flies straight for MissFly before easing off.
            if (dist > closest + MissMargin) { committed = false; missed = true; straightUntil = Time.time + MissFly; }
        }

        // missed: holds the line it committed to, then eases off
        if (missed && Time.time >= straightUntil) { EaseOff(); Roll(); return; }
        // Before committing it turns in at DashGrip / speed radians per second: 0.5 rad/s at 10
        // m/s, so the faster it goes the wider it turns.
        if (!committed && !missed)
        {
            var turnRate = DashGrip / Mathf.Max(speed, 0.01f);
            dir = Vector3.RotateTowards(dir, want, turnRate * Time.fixedDeltaTime, 0).normalized;
        }
        // It keeps gaining up to DashTop, committed or not, until a slam, a miss or braking ends
        // the dash.
        Gain(DashAccel);
        speed = Mathf.Min(speed, DashTop);
        Roll();
    }

    void WindUp(Vector3 want, float dist)
    {
        // windTime counts the whole wind-up; chasing keeps resetting it below.
        windTime += Time.fixedDeltaTime;
        // Chasing starts within R + ChaseRange and holds until R + ChaseRange + ChaseLeave, so it
        // doesn't flicker at the edge; regroup after a landing, slam or broken plate keeps it out
        // of the chase.
        chasing = interested && !regroup && dist < R + ChaseRange + (chasing ? ChaseLeave : 0f);
        if (chasing) { turningIn = false; windTime = 0f; }
        else if (interested && !turningIn)
        {
            // It turns in once it has backed off RunUp from you or has wound up for WindMax
            // seconds.
            if (dist >= RunUp() || windTime >= WindMax) turningIn = true;
        }

        if (chasing) Steer(want, ChaseSpeed, ChaseAccel);
        else Steer(!interested ? Roam() : turningIn ? want : BackAway(want), DashFrom, MoveAccel);
        Roll();
        // The dash starts only when turning in, interested, and aimed within DashAim degrees of
        // you.
        if (!turningIn || !interested || Vector3.Angle(dir, want) > DashAim) return;
        // It also needs wind-up speed, unless it has wound up for 10 s.
        if (speed < DashFrom - 0.1f && windTime < 10f) return;
        winding = regroup = false;
        // The dash starts at no less than DashFrom.
        speed = Mathf.Max(speed, DashFrom);
        // The bark and the armour shine mark the start of the dash.
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.barkSoundID); } catch { }
        ArmourFx.Shine(ent);
        ArenaPlugin.Log.LogInfo($"Big ball: dashes after {windTime:0.#} s of winding up, at {speed:0.#} m/s");
    }

    void Steer(Vector3 aim, float top, float accel)
    {
        // HeldUp first, so a ball pressed against something starts from its real speed.
        HeldUp();
        // The velocity vector moves towards the target by accel * dt, so turning and changing
        // speed share one budget and a reversal passes through zero.
        var v = Vector3.MoveTowards(dir * speed, aim * top, accel * Time.fixedDeltaTime);
        speed = v.magnitude;
        if (speed > 0.01f)
        {
            dir = v / speed;
            return;
        }
        // At a standstill the heading snaps to aim, which with top 0 just keeps the current
        // heading.
        dir = aim;
    }

    /// <summary>
    /// How far from you it backs off before turning in: 25.5 m plus its radius.
    /// </summary>
    float RunUp() => 25.5f + R;

    internal void PlateBroken()
    {
        // regroup keeps it out of the chase; a winding ball also restarts its wind-up with a new
        // way to back off.
        regroup = true;
        if (!winding) return;
        chasing = turningIn = false;
        windTime = 0;
        roamUntil = 0;
    }

    void Slide(Vector3 normal)
    {
        // The heading is laid along the wall and flattened; if that leaves almost nothing, as when
        // going straight in, it keeps its heading.
        var flat = Flat(Vector3.ProjectOnPlane(dir, normal));
        if (flat.sqrMagnitude > 0.001f) dir = flat.normalized;
        ArenaPlugin.Log.LogInfo($"Big ball: glanced off a wall at {speed:0.#} m/s, goes on");
    }

    /// <summary>Picks the way away from you with the most room, held for a while.</summary>
    Vector3 BackAway(Vector3 want)
    {
        // The chosen way is held for BackLook seconds; roamUntil is shared with Roam and reset by
        // NewCharge, Interested and LoseInterest.
        if (Time.time < roamUntil) return backWay;
        roamUntil = Time.time + BackLook;
        var best = -1f;
        var farthest = 0f;
        // Seven headings from 90 degrees left to 90 right of straight away from you, 30 apart.
        for (var angle = -90; angle <= 90; angle += 30)
        {
            var way = Quaternion.Euler(0f, angle, 0f) * -want;
            var free = WorldCast(way, RoamLook, out var hit) ? hit.distance : RoamLook;
            // Room is weighted by 0.25 plus the cosine off straight away: straight away with 10 m
            // free scores 12.5, while 90 degrees off with 60 m scores 15 and wins.
            var score = free * (0.25f + Vector3.Dot(way, -want));
            farthest = Mathf.Max(farthest, free);
            if (score > best)
            {
                best = score;
                backWay = way;
            }
        }
        // With under Cornered of room every way it stops backing off and turns in.
        if (farthest < Cornered) turningIn = true;
        return backWay;
    }

    /// <summary>Rolls to a point in a random direction with room to go.</summary>
    Vector3 Roam()
    {
        // The current point is kept until it is within R of it or the time runs out.
        var to = Flat(roamTo - transform.position);
        if (Time.time < roamUntil && to.magnitude > R) return to.normalized;
        var best = -1f;
        var way = dir;
        // Up to RoamTries random headings; the first with RoamMin of room ends the search,
        // otherwise the roomiest is kept.
        for (var i = 0; i < RoamTries; i++)
        {
            var w = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward;
            var free = WorldCast(w, RoamLook, out var hit) ? hit.distance : RoamLook;
            if (free > best)
            {
                best = free;
                way = w;
                if (free >= RoamMin) break;
            }
        }
        // The goal is as far as the room found, with time for best / 4 + 1 s: 60 m of room gives
        // 16 s.
        roamTo = transform.position + way * best;
        roamUntil = Time.time + best / 4f + 1f;
        return way;
    }

    void WatchAggro(ENT_Player p)
    {
        // After a landing or a free slam it checks once whether you are still in full sight, and
        // drops interest if not.
        if (lookWhenFree)
        {
            lookWhenFree = false;
            if (interested && !FullSight(p)) LoseInterest();
        }
        // While not interested it looks for you every ReachLook; the same clock is used by
        // WatchReach once interest is back.
        if (interested || Time.time < nextReachLook) return;
        nextReachLook = Time.time + ReachLook;
        if (FullSight(p)) Interested("you're in full sight");
    }

    void LoseInterest()
    {
        // Losing interest also ends any siege and any pending change of reach.
        interested = regroup = chasing = false;
        siege = Siege.Off;
        changeSince = -1f;
        roamUntil = 0f;
        HpBars.Popup(ent, "?", Color.white);
        ArenaPlugin.Log.LogInfo("Big ball: lost you, roams");
    }

    void Interested(string why)
    {
        // Does nothing when already interested, so repeated hits don't restart the wind-up.
        if (interested) return;
        interested = true;
        windTime = 0f;
        turningIn = false;
        roamUntil = 0f;
        HpBars.Popup(ent, "!", Color.white);
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.barkSoundID); } catch { }
        ArenaPlugin.Log.LogInfo("Big ball: after you again, " + why);
    }

    /// <summary>A clear ray to the centre, top, bottom and both sides of your collider.</summary>
    bool FullSight(ENT_Player p)
    {
        // Without a controller the player is taken as a 0.6 by 1.6 by 0.6 box at their position.
        var from = transform.position;
        var b = p.cCon != null ? p.cCon.bounds : new Bounds(p.transform.position, new Vector3(0.6f, 1.6f, 0.6f));
        var c = b.center;
        var to = Flat(c - from);
        // A sideways offset at right angles to the flat line to you, half the box's width.
        var side = Vector3.Cross(Vector3.up, to.sqrMagnitude > 0.01f ? to.normalized : Vector3.forward) * b.extents.x;
        // All five rays must be clear: centre, 0.1 under the top, 0.3 over the bottom and both
        // sides.
        return ClearTo(from, c)
               && ClearTo(from, c + Vector3.up * (b.extents.y - 0.1f))
               && ClearTo(from, c - Vector3.up * (b.extents.y - 0.3f))
               && ClearTo(from, c + side)
               && ClearTo(from, c - side);
    }

    bool ClearTo(Vector3 from, Vector3 to)
    {
        // A ray over all layers, ignoring triggers.
        var d = to - from;
        foreach (var hit in Physics.RaycastAll(from, d.normalized, d.magnitude, -1, QueryTriggerInteraction.Ignore))
        {
            // Its own colliders and any entity or player don't block the line; anything else does.
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.collider.GetComponentInParent<GameEntity>() != null || hit.collider.GetComponentInParent<ENT_Player>() != null) continue;
            return false;
        }
        return true;
    }

    void EaseOff()
    {
        // Clears the dash flags and brakes; Heavy restarts a wind-up when speed is down.
        committed = missed = false;
        braking = true;
    }

    void Gain(float accel = 0f)
    {
        HeldUp();
        // With no accel given it uses the hopper's own acceleration for its size.
        speed += (accel > 0 ? accel : HopperBall.AccelFor(Size)) * Time.fixedDeltaTime;
    }

    /// <summary>Something holding it back bleeds its speed down to what it really moves at.</summary>
    void HeldUp()
    {
        // u is how fast it really moves along dir; under half its speed, outside a ride, speed
        // bleeds towards u at HeldBrake: speed 20 moving at 5 loses 20 m/s every second until the
        // two meet.
        var u = Vector3.Dot(Flat(rb.linearVelocity), dir);
        if (u < speed * HeldBack && Time.time >= rideUntil) speed = Mathf.MoveTowards(speed, Mathf.Max(0, u), HeldBrake * Time.fixedDeltaTime);
    }

    /// <summary>A stop at speed, read over two ticks, slams, unless it stopped against you.</summary>
    void WatchStopped(ENT_Player p)
    {
        // No stop is read when the last tick wasn't driven, when stunned, flying, backing or
        // retreating, or while winding outside a siege; a pending stop is dropped.
        if (!rolled || Time.time < stunUntil || Time.time < airUntil
            || siege == Siege.Back || siege == Siege.Retreat
            || (winding && siege == Siege.Off)) { stopping = false; return; }
        // Moving upward the full velocity is used, otherwise only the flat part.
        var air = lastVel.y > 0;
        var into = air ? lastVel : Flat(lastVel);
        var travelled = air ? rb.position - rollFrom : Flat(rb.position - rollFrom);
        var sp = into.magnitude;
        // went is the speed actually made along the old direction over the last tick.
        var went = sp > 0.01f ? Vector3.Dot(travelled, into / sp) / Time.fixedDeltaTime : 0f;
        // The first tick only marks a stop (at least SlamMinSpeed, under StopShare of it made
        // good); a tick with StopLeft or more made good marks it again instead of slamming.
        if (!stopping || went >= StopLeft)
        {
            // Example at 0.02 s ticks: at 10 m/s moving 0.02 m gives went 1, under 3.5, so a stop
            // is pending; a next tick under 1 m/s slams at 10.
            stopping = sp >= SlamMinSpeed && went < sp * StopShare;
            stopSpeed = sp;
            return;
        }
        stopping = false;
        // onBlock means a contact against the heading was noted within 1.5 ticks.
        var onBlock = Time.time - blockAt <= Time.fixedDeltaTime * 1.5f;
        var topAt = p.cCon != null ? p.cCon.bounds.ClosestPoint(transform.position) : p.transform.position;
        // With no wall noted and you within R + 0.5, it stopped against you and doesn't slam.
        if (!onBlock && Vector3.Distance(topAt, transform.position) <= R + 0.5f) return;
        // Dashing free into a near-upright wall at a glancing angle slides along it instead.
        if (onBlock && !winding && siege == Siege.Off
            && Mathf.Abs(blockNormal.y) < WallUp && HopperBall.Glancing(dir, blockNormal))
        { Slide(blockNormal); return; }
        // The wall's normal is used when near upright, else straight back along the heading.
        Slam(stopSpeed,
            onBlock && Mathf.Abs(blockNormal.y) < WallUp ? blockNormal : -dir,
            onBlock ? blocker : null);
    }

    bool WatchStuck()
    {
        // Braking, backing, retreating and waiting at a route's goal all stand still on purpose,
        // so the stuck clock restarts.
        var pos = transform.position;
        if (braking || siege == Siege.Back || siege == Siege.Retreat
            || (siege == Siege.Route && atGoal))
        { stuckSince = Time.time; stuckFrom = pos; return false; }
        // The check is due every StuckTime, or at once after a repeat slam at the same spot.
        if (!slamThenHop && Time.time - stuckSince < StuckTime) return false;
        var moved = Vector3.Distance(pos, stuckFrom);
        stuckSince = Time.time;
        stuckFrom = pos;
        var again = slamThenHop;
        slamThenHop = false;
        // It backs off when it moved under StuckMoved over the window with a floor under it, or
        // after that repeat slam.
        if (!again && !(moved < StuckMoved && FloorUnder(out _))) return false;
        ArenaPlugin.Log.LogInfo($"Big ball: stuck at {pos}, moved {moved:0.##} m, speed {speed:0.#} m/s, backs off");
        Retreat();
        return true;
    }

    void Retreat()
    {
        // It reverses at BackSpeed for BackOff metres, or BackOff / BackSpeed + 0.5 = 1.75 s at
        // most, then Besiege eases it off.
        speed = BackSpeed;
        dir = -dir;
        committed = missed = braking = false;
        siege = Siege.Retreat;
        backFrom = transform.position;
        backFor = BackOff;
        siegeUntil = Time.time + BackOff / BackSpeed + 0.5f;
        Roll();
    }

    /// <summary>Switches in and out of the siege once reach has held changed for a while.</summary>
    void WatchReach(ENT_Player p)
    {
        // Reach is read every ReachLook, on the clock WatchAggro also uses.
        if (Time.time < nextReachLook) return;
        nextReachLook = Time.time + ReachLook;
        var reach = CanReach(p);
        // If reach already matches the siege state, any pending change is dropped.
        if (reach != (siege != Siege.Off))
        {
            changeSince = -1f;
            return;
        }
        // The first differing reading starts the clock.
        if (changeSince < 0f)
        {
            changeSince = Time.time;
            return;
        }
        // A change takes effect only after holding ReachSettle, so a brief gap doesn't toggle the
        // siege.
        if (Time.time - changeSince < ReachSettle) return;
        changeSince = -1f;
        // Back in reach: the siege ends and a fresh wind-up starts.
        if (reach)
        {
            siege = Siege.Off;
            committed = missed = braking = turningIn = false;
            winding = true;
            windTime = 0f;
            ArenaPlugin.Log.LogInfo("Big ball: it can reach you again");
            return;
        }
        // Out of reach: the siege starts by picking a route or a wall.
        siege = Siege.Pick;
    }

    bool CanReach(ENT_Player p)
    {
        // Your feet above the top of the ball make you unreachable.
        var feet = p.cCon != null ? p.cCon.bounds.min.y : p.transform.position.y;
        if (feet > transform.position.y + R) return false;
        var to = Flat(p.transform.position - transform.position);
        var dist = to.magnitude;
        // Within R counts as reachable; otherwise reachable unless a wall lies between, a cast
        // stopping R short of you.
        return dist <= R || !WorldCast(to / dist, dist - R, out _);
    }

    void Besiege(ENT_Player p)
    {
        switch (siege)
        {
            case Siege.Pick:
                // The roll map is used once ready and the ball stands on one of its cells;
                // otherwise it goes straight to picking a wall.
                if (map != null && map.Ready && map.At(transform.position) != null)
                {
                    siege = Siege.Route;
                    route = null;
                    nextRouteLook = 0f;
                    FollowRoute(p);
                    return;
                }
                PickWall(p);
                return;
            case Siege.Route:
                FollowRoute(p);
                return;
            case Siege.Back:
                // Backs off until far enough or out of time, then rams.
                if (Flat(transform.position - backFrom).magnitude >= backFor || Time.time >= siegeUntil)
                {
                    StartRam();
                    return;
                }
                Roll();
                return;
            case Siege.Retreat:
                // A retreat ends the siege and brakes, which leads to a new wind-up.
                if (Flat(transform.position - backFrom).magnitude >= backFor || Time.time >= siegeUntil)
                {
                    siege = Siege.Off;
                    EaseOff();
                    return;
                }
                Roll();
                return;
            case Siege.Ram:
                // The ram looks just past its own skin: the 0.1R the cast sphere is smaller, this
                // tick's travel and 0.05 m; a hit slams into it.
                if (WorldCast(dir, R * (1 - CastShrink) + speed * Time.fixedDeltaTime + 0.05f, out var hit))
                {
                    Slam(speed, hit.normal, hit.collider);
                    return;
                }
                // A ram that meets nothing in time picks again.
                if (Time.time >= siegeUntil)
                {
                    siege = Siege.Pick;
                    return;
                }
                // The ram gains at the hopper's own acceleration from RamStart.
                Gain();
                Roll();
                return;
        }
    }

    /// <summary>Follows the roll map towards the cell nearest you, then picks a wall there.</summary>
    void FollowRoute(ENT_Player p)
    {
        // The route is looked at every RouteLook.
        if (Time.time >= nextRouteLook)
        {
            nextRouteLook = Time.time + RouteLook;
            var near = map.Nearest(p.transform.position);
            // goalSince restarts whenever your nearest cell changes, so GoalSettle counts from the
            // last change.
            if (near != goal) goalSince = Time.time;
            // A new goal or a dropped route plans again from the cell under it.
            if (near != goal || route == null)
            {
                goal = near;
                route = map.Path(map.At(transform.position), goal);
                routeAt = 0;
                // With no path it turns to a wall instead.
                if (route == null)
                {
                    atGoal = false;
                    PickWall(p);
                    return;
                }
            }
        }
        while (routeAt < route.Count && Flat(route[routeAt].pos - transform.position).magnitude < 1f) routeAt++;
        // At the goal when the route is used up or within 2 m of the goal cell.
        atGoal = routeAt >= route.Count || Flat(goal.pos - transform.position).magnitude <= 2f;
        // At the goal it eases to a stop and, once the goal has held GoalSettle, besieges a wall
        // there.
        if (atGoal)
        {
            speed = Mathf.MoveTowards(speed, 0f, EaseBrake * Time.fixedDeltaTime);
            Roll();
            if (Time.time - goalSince < GoalSettle) return;
            atGoal = false;
            route = null;
            PickWall(p);
            return;
        }
        // Between waypoints it heads straight at the next one at a steady RouteSpeed.
        var to = Flat(route[routeAt].pos - transform.position);
        if (to.sqrMagnitude > 0.01f) dir = to.normalized;
        speed = RouteSpeed;
        Roll();
    }

    /// <summary>The wall between you, or else the nearest one around, to back off from and ram.</summary>
    void PickWall(ENT_Player p)
    {
        var to = Flat(p.transform.position - transform.position);
        var dist = to.magnitude;
        RaycastHit wall = default;
        // First choice is the wall between you, the cast stopping R short of you.
        var found = dist > R && WorldCast(to / dist, dist - R, out wall);
        if (!found)
        {
            var nearest = float.MaxValue;
            // Otherwise the nearest wall within WallLook along eight headings 45 degrees apart.
            for (var i = 0; i < 8; i++)
            {
                if (WorldCast(Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward, WallLook, out var hit) && hit.distance < nearest)
                {
                    wall = hit;
                    nearest = hit.distance;
                    found = true;
                }
            }
        }
        // With no wall anywhere the siege ends.
        if (!found)
        {
            siege = Siege.Off;
            return;
        }
        target = wall.point;
        targetOut = Flat(wall.normal);
        // The wall's outward direction, flat; a floor-like normal falls back to straight back
        // along the heading.
        targetOut = targetOut.sqrMagnitude > 0.001f ? targetOut.normalized : -dir;
        // How much further to back off so it stands BackOff from the surface: 2 m of clearance
        // gives 3.
        var back = BackOff - (Vector3.Dot(transform.position - target, targetOut) - R);
        // Backing is cut short by anything behind it, less the cast's skin.
        if (back > 0f && WorldCast(targetOut, back + R * (1 - CastShrink), out var behind))
            back = Mathf.Min(back, behind.distance - R * (1 - CastShrink));
        ArenaPlugin.Log.LogInfo($"Big ball: can't reach you, besieging the wall at {target}, backing off {Mathf.Max(0f, back):0.#} m");
        // With 0.1 m or less to back off it rams from where it is.
        if (back <= 0.1f)
        {
            StartRam();
            return;
        }
        siege = Siege.Back;
        backFrom = transform.position;
        backFor = back;
        // Backing time is capped at back / BackSpeed + 0.5 s.
        siegeUntil = Time.time + back / BackSpeed + 0.5f;
        dir = targetOut;
        speed = BackSpeed;
        Roll();
    }

    void StartRam()
    {
        var to = Flat(target - transform.position);
        // Aimed at the wall point, or into the wall when standing on it.
        dir = to.sqrMagnitude > 0.01f ? to.normalized : -targetOut;
        speed = RamStart;
        siege = Siege.Ram;
        // The ram is given the distance at RamStart plus a second.
        siegeUntil = Time.time + to.magnitude / RamStart + 1f;
        Roll();
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.barkSoundID); } catch { }
    }

    /// <summary>The nearest wall along d, floors, entities and the player left out.</summary>
    bool WorldCast(Vector3 d, float dist, out RaycastHit hit)
    {
        hit = default;
        var nearest = float.MaxValue;
        // A sphere of 0.9R from its centre, over all layers, ignoring triggers.
        foreach (var h in Physics.SphereCastAll(transform.position, R * CastShrink, d, dist, -1, QueryTriggerInteraction.Ignore))
        {
            // Skipped: hits already touching at the start, any not nearer than the best so far,
            // and floor-like normals; ceilings still count.
            if (h.collider == null || h.distance <= 0f || h.distance >= nearest || h.normal.y >= LowNormal) continue;
            if (h.collider.transform.IsChildOf(transform)) continue;
            // Entities and the player are never walls.
            if (h.collider.GetComponentInParent<GameEntity>() != null || h.collider.GetComponentInParent<ENT_Player>() != null) continue;
            hit = h;
            nearest = h.distance;
        }
        return nearest < float.MaxValue;
    }

    void NewCharge(Vector3 want)
    {
        // Resets every dash flag to a wind-up from rest, facing want.
        speed = 0f;
        committed = missed = braking = false;
        winding = true;
        turningIn = chasing = false;
        windTime = 0f;
        roamUntil = 0f;
        dir = want;
    }

    void Slam(float into, Vector3 normal, Collider what)
    {
        var p = ENT_Player.playerObject;
        // free is a slam from a dash outside any siege.
        var free = !winding && siege == Siege.Off;
        var away = Flat(normal);
        // It rebounds at a quarter of its speed, capped at 6: 20 m/s gives 5, 30 gives 6.
        var rebound = Mathf.Min(into * SlamRebound, SlamReboundMax);
        drift = (away.sqrMagnitude > 0.001f ? away.normalized : -dir) * rebound;
        // The brake makes the drift die out exactly over SlamStun.
        driftBrake = rebound / SlamStun;
        // A slam within SlamAgain + SlamStun (2.8 s) of the last and within R of it, when not
        // ramming, makes WatchStuck back it off at once.
        slamThenHop = siege != Siege.Ram && Time.time - lastSlam < SlamAgain + SlamStun
                      && Vector3.Distance(transform.position, lastSlamAt) < R;
        lastSlam = Time.time;
        lastSlamAt = transform.position;
        stopping = false;
        // The next wind-up faces you.
        NewCharge(p != null ? Flat(p.transform.position - transform.position).normalized : -dir);
        // A siege starts over from picking.
        if (siege != Siege.Off) siege = Siege.Pick;
        var ring = R * 3f;
        var apart = p != null ? Vector3.Distance(p.transform.position, transform.position) : float.MaxValue;
        if (free) lookWhenFree = regroup = true;
        // In a siege the stun is SlamStun; a free slam within 3R of you stuns DashStun, farther
        // off max(DashStun, distance / SprintMax + 4.5): 40 m gives 7 s.
        var stun = !free ? SlamStun : apart <= ring ? DashStun : Mathf.Max(DashStun, apart / SprintMax + 3f + DashStunAfter);
        stunUntil = Time.time + stun;
        shakeUntil = Time.time + 0.8f;
        HpBars.Stun(ent, stunUntil);
        // The stuck clock restarts when the stun ends.
        stuckSince = stunUntil;
        stuckFrom = transform.position;
        CL_CameraControl.Shake.Invoke(0.12f);
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.hurtSoundID); } catch { }
        ShockWave.Start(transform.position, ring, transform, 4000, true);
        ArenaPlugin.Log.LogInfo(
            $"Big ball: slammed {(what != null ? what.name : "nothing it touched")} at {into:0.#} m/s, rebounds at {rebound:0.#} m/s, stunned {stun:0.#} s{(slamThenHop ? ", same spot again" : "")}");
    }

    bool FloorUnder(out RaycastHit floor)
    {
        floor = default;
        var nearest = float.MaxValue;
        // A ray straight down R + FloorLook from its centre.
        foreach (var hit in Physics.RaycastAll(transform.position, Vector3.down, R + FloorLook, -1, QueryTriggerInteraction.Ignore))
        {
            if (hit.collider == null || hit.distance >= nearest) continue;
            // Entities and the player don't count as floor; the nearest other hit does.
            if (hit.collider.GetComponentInParent<GameEntity>() != null || hit.collider.GetComponentInParent<ENT_Player>() != null) continue;
            floor = hit;
            nearest = hit.distance;
        }
        return nearest < float.MaxValue;
    }

    void Bouncer(ENT_Player p)
    {
        // Touching you ends the hop chain and springs it away 6 m/s flat and 5 up.
        if (Bump(p))
        {
            HopsOver();
            var away = Flat(transform.position - p.transform.position);
            rb.linearVelocity = (away.sqrMagnitude > 0.01f ? away.normalized : -dir) * HitBounce + Vector3.up * HitBounceUp;
        }
        // It steers while in a hop unless a ceiling stopped it.
        if (hopInAir > 0 && !bonked) SteerHop(p);
        // Moving at more than 1 m/s it isn't still.
        if (rb.linearVelocity.sqrMagnitude > 1f)
        {
            stillSince = -1f;
            return;
        }
        // Still for over BounceAir, it lands with a ring and hops again if on the floor, or just
        // hops again.
        if (stillSince < 0f) stillSince = Time.time;
        if (Time.time - stillSince <= BounceAir) return;
        stillSince = -1f;
        if (FloorUnder(out _))
        {
            Landed(p);
            return;
        }
        Hop(p);
    }

    /// <summary>Steers a hop in the air so it comes down on you.</summary>
    void SteerHop(ENT_Player p)
    {
        var v = rb.linearVelocity;
        // Once falling onto a floor it stops steering.
        if (v.y <= 0f && FloorUnder(out _)) return;
        var to = Flat(p.transform.position - transform.position);
        // Time left in the air, at least 0.1 s.
        var t = Mathf.Max(0.1f, AirTime(p, v.y));
        var dist = to.magnitude;
        // The flat speed that brings it over you when it comes down, capped at HopSpeed.
        var want = dist > 0.01f ? to / dist * Mathf.Min(HopSpeed, dist / t) : Vector3.zero;
        // The flat velocity moves towards it at AirSteer; the vertical is left alone.
        rb.linearVelocity = Vector3.MoveTowards(Flat(v), want, AirSteer * Time.fixedDeltaTime) + Vector3.up * v.y;
    }

    /// <summary>Time in the air at this upward speed until it comes down level with your feet.</summary>
    float AirTime(ENT_Player p, float up)
    {
        // Solves y + up t - g t^2 / 2 = feet + R for the later root; with no real root the target
        // is above the top of the hop and the time to the top is used.
        var g = Physics.gravity.magnitude;
        var feet = p.cCon != null ? p.cCon.bounds.min.y : p.transform.position.y;
        // Example: up 8, g 9.81, level start: disc 64, t = (8 + 8) / 9.81, about 1.63 s.
        var disc = up * up - 2f * g * (feet + R - transform.position.y);
        return (up + (disc > 0f ? Mathf.Sqrt(disc) : 0f)) / g;
    }

    void HopsOver()
    {
        // The next hop is the first again, with the lowest lift and no ring.
        hopNext = 1;
        hopInAir = 0;
        bonked = false;
    }

    void Landed(ENT_Player p)
    {
        // The ring belongs to the hop just finished.
        var ring = RingOf(hopInAir);
        if (ring > 0f)
        {
            ShockWave.Start(transform.position, ring, transform, 4000, true);
            // Bigger rings shake harder, capped at 0.15.
            CL_CameraControl.Shake.Invoke(Mathf.Min(0.15f, 0.03f + ring * 0.006f));
        }
        // A hop that hit a ceiling restarts the chain.
        if (bonked) HopsOver();
        Hop(p);
    }

    /// <summary>
    /// From the third hop: 3R, plus RingMore for each later hop; with R 1.75 the third is 5.25 m
    /// and the fourth 8.25.
    /// </summary>
    float RingOf(int hop) => hop >= RingFrom ? R * 3f + (hop - RingFrom) * RingMore : 0f;

    void Hop(ENT_Player p)
    {
        // Each hop takes the next number.
        hopInAir = hopNext++;
        // Lift grows with the number: hop 1 at 8 m/s, hop 3 at 16.
        var up = HopUp + (hopInAir - 1) * HopUpMore;
        var g = Physics.gravity.magnitude;
        var to = Flat(p.transform.position - transform.position);
        var t = AirTime(p, up);
        var dist = to.magnitude;
        // Flat speed to land on you, capped at HopSpeed: 10 m off with 1.63 s in the air gives
        // about 6.1 m/s.
        var flat = dist > 0.01f ? to / dist * Mathf.Min(HopSpeed, dist / t) : Vector3.zero;
        rb.linearVelocity = flat + Vector3.up * up;
        ArenaPlugin.Log.LogInfo(
            $"Big ball: hop {hopInAir}, up {up:0.#} m/s, {up * up / (2f * g):0.#} m high, {t:0.#} s in the air, ring {RingOf(hopInAir):0.#} m, from {transform.position.y - p.transform.position.y:0.#} m above you");
    }

    void Runner(ENT_Player p)
    {
        var to = Flat(p.transform.position - transform.position);
        var dist = to.magnitude;
        var want = dist > 0.01f ? to / dist : dir;
        switch (run)
        {
            case Run.About:
                // Touching you bounces it off and ends the tick.
                if (Bump(p))
                {
                    BounceOff(p);
                    return;
                }
                // It never rolls slower than AboutMinSpeed.
                if (speed < AboutMinSpeed) speed = AboutMinSpeed;
                // It turns towards you at a fixed AboutTurn degrees per second; facing you exactly
                // it still turns one way, so it weaves.
                var side = Mathf.Sign(Vector3.SignedAngle(dir, want, Vector3.up));
                dir = (Quaternion.AngleAxis((side == 0f ? 1f : side) * AboutTurn * Time.fixedDeltaTime, Vector3.up) * dir).normalized;
                // Speed keeps growing while it rolls about.
                speed += HopperBall.AccelFor(Size) * Time.fixedDeltaTime;
                Roll();
                // It spins up once AboutMinTime has passed and it has reached the hopper's charge
                // speed.
                if (Time.time >= runUntil && speed >= HopperBall.ChargeFor(Size)) StartSpin();
                return;
            case Run.Spin:
                // Spinning it stands still.
                Hold();
                // It keeps aiming at you until SpinLock before the dash, then the aim is fixed.
                if (Time.time < runUntil - SpinLock) dir = want;
                if (Time.time >= runUntil) StartDash();
                return;
            case Run.Dash:
                if (Bump(p))
                {
                    BounceOff(p);
                    return;
                }
                // After DashMaxTime it brakes even without enough bounces.
                if (Time.time >= runUntil) braking = true;
                if (braking)
                {
                    // Braking at DashBrake down to AboutMinSpeed ends the dash.
                    speed = Mathf.MoveTowards(speed, 0f, DashBrake * Time.fixedDeltaTime);
                    if (speed <= AboutMinSpeed) EndDash();
                }
                Roll();
                return;
        }
    }

    void StartSpin()
    {
        run = Run.Spin;
        // The spin lasts SpinTime.
        runUntil = Time.time + SpinTime;
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.barkSoundID); } catch { }
    }

    void StartDash()
    {
        run = Run.Dash;
        braking = false;
        dashBounced = 0;
        // runUntil here is the dash's longest time.
        runUntil = Time.time + DashMaxTime;
        speed = DashSpeed;
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.barkSoundID); } catch { }
    }

    void EndDash()
    {
        run = Run.About;
        braking = false;
        // runUntil here is the shortest roll before the next spin.
        runUntil = Time.time + AboutMinTime;
    }

    /// <summary>The dash glances along a wall it meets at an angle, or bounces off it.</summary>
    void DashWall(Collision c)
    {
        // Bounces are DashBounceGap apart, so one wall isn't counted on several ticks.
        if (Time.time < nextDashBounce) return;
        // Only near-upright contacts hit at more than 3 m/s by last tick's velocity count; the
        // hardest one is used.
        var most = 3f;
        var found = false;
        ContactPoint hit = default;
        for (var i = 0; i < c.contactCount; i++)
        {
            var pt = c.GetContact(i);
            var into = -Vector3.Dot(lastVel, pt.normal);
            if (Mathf.Abs(pt.normal.y) >= WallUp || into < most) continue;
            most = into;
            hit = pt;
            found = true;
        }
        if (!found) return;
        // A glancing wall turns it along without costing a bounce.
        if (HopperBall.Glancing(dir, hit.normal))
        {
            Slide(hit.normal);
            // lastVel is written too so later reads this tick see the new motion.
            rb.linearVelocity = lastVel = dir * speed + Vector3.up * Mathf.Min(rb.linearVelocity.y, 0f);
            return;
        }
        nextDashBounce = Time.time + DashBounceGap;
        // Otherwise the heading reflects off the flat wall normal at full speed and a bounce is
        // counted.
        dir = Vector3.Reflect(dir, Flat(hit.normal).normalized).normalized;
        rb.linearVelocity = lastVel = dir * speed + Vector3.up * Mathf.Min(rb.linearVelocity.y, 0f);
        CL_CameraControl.Shake.Invoke(0.06f);
        ShockWave.Start(transform.position, R * 3f, transform, 4000, true);
        DashBounced("a wall");
    }

    void DashBounced(string off)
    {
        dashBounced++;
        // After DashBounces bounces it brakes.
        if (dashBounced >= DashBounces) braking = true;
        ArenaPlugin.Log.LogInfo(
            $"Big ball: the Runner's dash bounced off {off}, {dashBounced} of {DashBounces}, at {speed:0.#} m/s");
    }

    /// <summary>Bounces off you, up and away.</summary>
    void BounceOff(ENT_Player p)
    {
        var away = Flat(transform.position - p.transform.position);
        // Away from you, or straight back if on top of you.
        dir = away.sqrMagnitude > 0.01f ? away.normalized : -dir;
        speed = HitBounce;
        EndDash();
        // It flies for BounceAir before the brain drives it again.
        airUntil = Time.time + BounceAir;
        rb.linearVelocity = dir * HitBounce + Vector3.up * HitBounceUp;
    }

    void OnCollisionStay(Collision c)
    {
        if (shell == null || ent == null || ent.dead || c.collider == null) return;
        // The Giant has its own handling, skipped while it drops in.
        if (brain == Brain.Giant) { if (!dropping) GiantTouch(c); return; }
        // Other balls only care about held contacts as Heavy or as a Runner dashing unbraked.
        var dashing = brain == Brain.Runner && run == Run.Dash && !braking;
        if (brain != Brain.Heavy && !dashing) return;
        // The Heavy's block record takes other entities too; only the player is left out there.
        if (brain == Brain.Heavy) NoteBlock(c);
        if (c.collider.GetComponentInParent<GameEntity>() != null || c.collider.GetComponentInParent<ENT_Player>() != null) return;
        if (dashing) { DashWall(c); return; }
        // Only the Heavy gets here, and it rides inclines it holds against.
        NoteLow(c);
    }

    /// <summary>Keeps the contact most against the way it is going, across the tick.</summary>
    void NoteBlock(Collision c)
    {
        // You never count as the wall that stopped it.
        if (c.collider.GetComponentInParent<ENT_Player>() != null) return;
        // A new time value starts a fresh record; contacts of one step compete, and any must face
        // against dir by more than 0.1.
        if (blockAt != Time.time) { blockAt = Time.time; blockAgainst = 0.1f; blocker = null; }
        for (var i = 0; i < c.contactCount; i++)
        {
            var pt = c.GetContact(i);
            // against is the cosine between dir and the reversed normal: 1 for a wall met head on.
            var against = -Vector3.Dot(pt.normal, dir);
            if (against > blockAgainst) { blockAgainst = against; blockNormal = pt.normal; blocker = c.collider; }
        }
    }

    /// <summary>Keeps a rideable incline in mind a moment after the touch. Only normals
    /// pointing back the way it was going.</summary>
    void NoteLow(Collision c)
    {
        for (int i = 0; i < c.contactCount; i++)
        {
            var n = c.GetContact(i).normal;
            // Only upward-facing contacts facing back against dir by more than 0.05 count: a flat
            // floor, normal straight up, has a dot of 0 with a flat dir and is skipped.
            if (n.y < LowNormal || Vector3.Dot(n, dir) > -0.05f) continue;
            rideNormal = n;
            rideUntil = Time.time + RideHold;
        }
    }

    void OnCollisionEnter(Collision c)
    {
        if (shell == null || ent == null || ent.dead || c.contactCount == 0) return;
        if (c.collider == null) return;
        // The Giant's touches go to GiantTouch unless it is still dropping.
        if (brain == Brain.Giant && !dropping) { GiantTouch(c); return; }
        if (brain == Brain.Heavy) NoteBlock(c);
        // Entities and the player don't bounce or slam it here.
        if (c.collider.GetComponentInParent<GameEntity>() != null
            || c.collider.GetComponentInParent<ENT_Player>() != null) return;
        // Only the first contact is read.
        var pt = c.GetContact(0);
        var normal = pt.normal;
        // How fast it met the surface, from last tick's velocity.
        var hit = -Vector3.Dot(lastVel, normal);
        // fromAbove means it came down on top of something.
        var fromAbove = normal.y > 0.5f;

        // While dropping, any brain lands on the first upward contact.
        if (dropping)
        {
            if (fromAbove) Land(pt.point);
            return;
        }

        if (brain == Brain.Heavy)
        {
            // Touching an incline lets it ride up it.
            NoteLow(c);
            if (winding && siege == Siege.Off)
            {
                // Winding up it bounces off a wall and keeps going.
                if (normal.y < LowNormal && normal.y > -0.3f && hit > 0.5f)
                {
                    // Reflected off the flat normal at half speed, with a new roam point picked.
                    dir = Vector3.Reflect(dir, Flat(normal).normalized).normalized;
                    roamUntil = 0f;
                    speed *= 0.5f;
                }
                return;
            }
            // Dashing free at a glancing angle it slides along.
            if (!winding && siege == Siege.Off && normal.y < LowNormal && normal.y > -0.3f && HopperBall.Glancing(dir, normal))
            {
                Slide(normal);
                return;
            }
            // A near-upright wall met at SlamMinSpeed or more slams it, unless stunned, flying, or
            // backing, retreating or routing.
            if (normal.y < LowNormal && normal.y > -0.3f && hit >= SlamMinSpeed && Time.time >= stunUntil && Time.time >= airUntil
                && siege != Siege.Back && siege != Siege.Retreat && siege != Siege.Route)
                Slam(hit, normal, c.collider);
            return;
        }

        // The Bouncer and Runner ignore contacts while stunned.
        if (Time.time < stunUntil) return;

        // A knocked Runner lands on its first upward contact.
        if (knockFlying && !knocked.HasValue && fromAbove) { KnockLanded(); return; }

        var player = ENT_Player.playerObject;
        if (brain == Brain.Bouncer)
        {
            // Coming down hard on top of something ends the hop with its ring and starts the next,
            // while you are alive.
            if (fromAbove && hit > 0.5f && player != null && !player.dead) { Landed(player); return; }
            // Hitting a ceiling stops it dead and marks the hop bonked.
            if (normal.y < -0.5f && hit > 0.5f)
            {
                bonked = true;
                rb.linearVelocity = Vector3.zero;
                ArenaPlugin.Log.LogInfo($"Big ball: hop {hopInAir} bonked a ceiling");
                return;
            }
            // After a bonk a sideways contact leaves only the fall.
            if (bonked) { rb.linearVelocity = Vector3.up * Mathf.Min(rb.linearVelocity.y, 0); return; }
        }
        if (brain == Brain.Runner && run == Run.Dash && !braking)
        { DashWall(c); return; }
        // Touches slower than 0.5 m/s don't bounce it.
        if (hit <= 0.5f) return;
        // It bounces off at 90% of last tick's velocity, mirrored in the normal.
        var rebound = Vector3.Reflect(lastVel, normal) * WallBounce;
        rb.linearVelocity = rebound;
        // A Runner off a side takes the rebound as its heading; a dash ends at AboutMinSpeed, a
        // roll keeps the rebound's flat speed with that floor, and it flies for BounceAir.
        if (brain == Brain.Runner && !fromAbove)
        {
            var flat = Flat(rebound);
            if (flat.sqrMagnitude > 0.01f) dir = flat.normalized;
            speed = Mathf.Max(AboutMinSpeed, run == Run.Dash ? AboutMinSpeed : flat.magnitude);
            if (run == Run.Dash) EndDash();
            airUntil = Time.time + BounceAir;
        }
    }

    /// <summary>Two of the paired balls bounce off each other when they meet closing.</summary>
    void Clash()
    {
        // Heavy and Giant never clash; nor does a ball on its cooldown.
        if (Solo || Time.time < nextClash) return;
        foreach (var mate in all)
        {
            if (mate == this || mate.Solo || mate.shell == null || mate.ent == null || mate.ent.dead) continue;
            // At most one clash per ball per tick, skipping mates on cooldown.
            if (Time.time >= mate.nextClash && ClashWith(mate)) return;
        }
    }

    bool ClashWith(BigBall mate)
    {
        // n points from the mate to this ball.
        var apart = transform.position - mate.transform.position;
        var d = apart.magnitude;
        var reach = R + mate.R;
        // Only when within touching plus 0.2 m, and not at the same point.
        if (d > reach + 0.2f || d < 0.01f) return false;
        var n = apart / d;
        var alongMine = Vector3.Dot(lastVel, n);
        var alongMate = Vector3.Dot(mate.lastVel, n);
        // closing is how fast they close along n: this at -5 and the mate at +3 give 8.
        var closing = alongMate - alongMine;
        if (closing < ClashMinSpeed) return false;
        // Any overlap is split evenly between them.
        if (d < reach)
        {
            var push = n * (reach - d) * 0.5f;
            rb.position += push;
            mate.rb.position -= push;
        }
        // Health is read before the clash damage, for the log.
        var hpMine = ent.health;
        var hpMate = mate.ent.health;
        // Each takes the other's speed along n at 90% in place of its own, keeping its side
        // motion: -5 and +3 become 2.7 and -4.5.
        Clashed(lastVel + n * (alongMate * WallBounce - alongMine));
        mate.Clashed(mate.lastVel + n * (alongMine * WallBounce - alongMate));
        CL_CameraControl.Shake.Invoke(Mathf.Min(0.08f, 0.01f + closing * 0.003f));
        ArenaPlugin.Log.LogInfo(
            $"Big ball: the 3XLs clashed at {closing:0.#} m/s, from {hpMine:0.#} and {hpMate:0.#} HP");
        return true;
    }

    void Clashed(Vector3 v)
    {
        // The cooldown keeps the same pair from clashing again next tick.
        nextClash = Time.time + ClashCooldown;
        rb.linearVelocity = lastVel = v;
        // A Bouncer knocked by a clash starts its hop chain over.
        if (brain == Brain.Bouncer) HopsOver();
        if (brain == Brain.Runner)
        {
            var flat = Flat(v);
            if (flat.sqrMagnitude > 0.01f) dir = flat.normalized;
            speed = flat.magnitude;
            // A Runner dashing unbraked faster than AboutMinSpeed counts the clash as a bounce and
            // keeps dashing; otherwise it goes back to rolling about and flies for BounceAir.
            if (run == Run.Dash && !braking && speed > AboutMinSpeed) DashBounced("the other ball");
            else
            {
                if (run != Run.About) EndDash();
                airUntil = Time.time + BounceAir;
            }
        }
        // Each side takes ClashDamage.
        ent.Damage(Damageable.DamageInfo.CreateDamageInfo(ClashDamage, "impact"));
    }

    /// <summary>A hit wakes the Heavy; a charged hit knocks the Bouncer and the Runner back.</summary>
    void Hurt(Damageable.DamageInfo info)
    {
        // Any damage wakes the Heavy.
        if (brain == Brain.Heavy) Interested("you hit it");
        if (brain != Brain.Bouncer && brain != Brain.Runner) return;
        // Only damage tagged arena_heavy knocks back, and only the Bouncer and the Runner.
        if (info == null || !info.HasTag("arena_heavy") || rb == null) return;
        var p = ENT_Player.playerObject;
        if (p == null) return;
        var away = Flat(transform.position - p.transform.position);
        away = away.sqrMagnitude > 0.01f ? away.normalized : -dir;
        // Away and up: the 0.65/0.35 mix normalised and scaled to 4 gives about 3.5 m/s flat and
        // 1.9 up.
        knocked = (away * 0.65f + Vector3.up * KnockLift).normalized * ChargeKnock;
        // The knock is written by the next Update; the brain stays off for KnockAir.
        airUntil = Time.time + KnockAir;
        // The Runner flies up to KnockMaxAir but can land after KnockMinAir, keeping the flat
        // knock as its speed.
        if (brain == Brain.Runner)
        {
            dir = away;
            speed = Flat(knocked.Value).magnitude;
            airUntil = Time.time + KnockMaxAir;
            knockLandAfter = Time.time + KnockMinAir;
            knockFlying = true;
        }
        // A Runner spinning or dashing goes back to rolling about.
        if (run != Run.About) EndDash();
        if (brain == Brain.Bouncer) HopsOver();
        ArenaPlugin.Log.LogInfo($"Big ball: charged hit, knocked back at {ChargeKnock:0.#} m/s");
    }

    void KnockLanded()
    {
        knockFlying = false;
        // Ending the air time now hands the next tick back to the brain.
        airUntil = Time.time;
    }

    void Update()
    {
        // Writes a pending knock once and clears it.
        if (!knocked.HasValue || rb == null) return;
        rb.linearVelocity = knocked.Value;
        knocked = null;
    }

    /// <summary>Hits and throws you when you touch it, on a cooldown.</summary>
    bool Bump(ENT_Player p)
    {
        // Hits no more than once per HitCooldown.
        if (Time.time < nextHit) return false;
        // The nearest point of your collider to its centre must be within R + 0.15.
        var at = p.cCon != null ? p.cCon.bounds.ClosestPoint(transform.position) : p.transform.position;
        if (Vector3.Distance(at, transform.position) > R + 0.15f) return false;
        nextHit = Time.time + HitCooldown;
        // Any touch resets the Giant's failed tries.
        triesGone = 0;
        var attack = (den?.attackModule as DenizenAttackModule_Basic)?.attacks?.FirstOrDefault();
        // A Bouncer hits with its real speed, the larger of this and last tick; the others with
        // their driven speed.
        var hitSpeed = brain == Brain.Bouncer ? Mathf.Max(rb.linearVelocity.magnitude, lastVel.magnitude) : speed;
        // Hard mode doubles the damage.
        var damage = HopperBall.DamageFor(Size, hitSpeed) * (CL_GameManager.IsHardmode() ? 2f : 1f);
        p.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, "piercing", new List<string> { "piercing" }, ent));
        ArenaPlugin.Log.LogInfo($"Big ball: {name} hit you at {hitSpeed:0.#} m/s: {damage:0.##} dmg");
        var to = Flat(p.transform.position - transform.position);
        if (to.sqrMagnitude < 0.01f) to = dir;
        // You are thrown away from it and up, in the same 0.65/0.35 mix as a knock-back.
        var throwDir = (to.normalized * 0.65f + Vector3.up * KnockUp).normalized;
        // Base force: 2 for a solo ball, 1.5 for a paired one.
        var force = (Solo ? HeavyThrow : BigThrow) * KnockForcePerMetre;
        if (Solo)
        {
            // A solo ball adds how much its own speed along the throw, scaled down by 175, beats
            // yours; never less than nothing.
            var yours = Vector3.Dot(p.GetVelocity(), throwDir) * VelToForce;
            var mine = Vector3.Dot(rb.linearVelocity, throwDir) / 175f * VelToForce;
            force += Mathf.Max(0f, mine - yours);
        }
        p.AddForce(throwDir * force, "denizen");
        ArenaPlugin.Log.LogInfo($"Big ball: throws you with force {force:0.##}");
        CL_CameraControl.Shake.Invoke(0.05f);
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(attack != null ? attack.attackHitSound : null); } catch { }
        return true;
    }

    void Died()
    {
        // With ent null FixedUpdate and the collision handlers return at once; disabling stops the
        // per-frame and per-tick updates.
        ent = null;
        enabled = false;
    }

    internal void MakeGiant()
    {
        // lastHp is the baseline for WatchHurt, so only damage after this counts towards plates.
        brain = Brain.Giant;
        lastHp = ent.health;
        ArenaPlugin.Log.LogInfo($"{name}: big ball brain {brain}");
    }

    void GiantBrain(ENT_Player p)
    {
        // The roll map is made once on the first tick with a floor under it, as for the Heavy.
        if (map == null && FloorUnder(out _))
        {
            map = new RollMap(transform, R);
            StartCoroutine(map.Build());
        }
        var to = Flat(p.transform.position - transform.position);
        var dist = to.magnitude;
        var want = dist > 0.01f ? to / dist : dir;
        switch (mode)
        {
            // Stun mode is only reached once FixedUpdate's stun hold is over; it then decides what
            // to do at once.
            case Mode.Stun:
                GoAfter(p);
                return;
            case Mode.Wander:
                Wander(p, dist);
                return;
            case Mode.Chase:
                Chase(p, want, dist);
                return;
            case Mode.BackUp:
                Bump(p);
                // Backing up ends after BackUpBy, its time, or a wall behind, then it chases
                // again.
                if (Flat(transform.position - backFrom).magnitude >= BackUpBy || Time.time >= modeUntil || Blocked())
                {
                    StartChase();
                    return;
                }
                Roll();
                return;
            // Spinning it stands still aiming at you, then dashes after SpinFor.
            case Mode.Spin:
                Bump(p);
                Hold();
                dir = want;
                if (Time.time >= modeUntil) StartPinball(want);
                return;
            case Mode.Dash:
                Bump(p);
                // The pinball runs for PinballFor, bouncing in GiantTouch, then brakes.
                if (Time.time >= modeUntil) mode = Mode.Brake;
                Roll();
                return;
            case Mode.Brake:
                if (speed > 1f) Bump(p);
                // At GiantBrake from 27 m/s it stops in about 0.9 s, then is stunned.
                speed = Mathf.MoveTowards(speed, 0f, GiantBrake * Time.fixedDeltaTime);
                Roll();
                if (speed <= 0.1f) StartStun();
                return;
        }
    }

    /// <summary>Learns your full sprint speed while you run on the ground.</summary>
    static void WatchSprint(ENT_Player p)
    {
        // Learns only from a full sprint on the ground.
        if (p.cCon == null || !p.IsInFullSprint() || !p.IsGrounded(false)) return;
        var seen = Flat(p.cCon.velocity).magnitude;
        // Under SprintMin is ignored; the estimate moves towards what it saw, capped at SprintMax,
        // by SprintLearn per second.
        if (seen >= SprintMin)
            sprintSeen = Mathf.MoveTowards(sprintSeen, Mathf.Min(seen, SprintMax), SprintLearn * Time.fixedDeltaTime);
    }

    /// <summary>Every HurtPerHopper of damage pops a plate off a bare spot.</summary>
    void WatchHurt()
    {
        // The drop in health since last tick; a rise is not banked but becomes the new baseline.
        var lost = lastHp - ent.health;
        lastHp = ent.health;
        if (lost <= 0f) return;
        hurtBank += lost;
        // Each full HurtPerHopper pops one plate and the rest is kept: 12 damage pops two and
        // banks 2.
        while (hurtBank >= HurtPerHopper)
        {
            GetComponent<BallPlates>()?.PopFromBareSpot();
            hurtBank -= HurtPerHopper;
        }
    }

    void StartWander()
    {
        mode = Mode.Wander;
        // run About lets the shell roll with its motion again.
        run = Run.About;
        route = null;
        restUntil = 0f;
        walkUntil = Time.time + WanderWalk;
        // The stuck clock starts with the wander.
        WatchMoved();
    }

    /// <summary>Walks between spots on the roll map, resting between stretches.</summary>
    void Wander(ENT_Player p, float dist)
    {
        // Once the look finds you, the wander ends for this tick.
        if (LookForYou(p, dist)) return;
        if (speed > 1f) Bump(p);
        // After WanderWalk of walking it rests WanderRest, then walks another WanderWalk.
        if (Time.time >= walkUntil)
        {
            restUntil = Time.time + WanderRest;
            walkUntil = restUntil + WanderWalk;
        }
        // Resting, or with no way to go, it slows to a stop on its heading and the stuck clock
        // restarts.
        if (Time.time < restUntil || !WanderWay(out var way))
        {
            Steer(dir, 0f, WanderAccel);
            Roll();
            WatchMoved();
            return;
        }
        Steer(way, WanderSpeed, WanderAccel);
        Roll();
        // Stuck on the way, it gives up its current spot and plans to the next.
        if (Stuck(out var moved))
        {
            ArenaPlugin.Log.LogInfo($"Giant ball: stuck wandering, moved {moved:0.##} m, drops its spot");
            if (wanderQueue.Count > 0) wanderQueue.RemoveAt(0);
            route = null;
        }
    }

    bool WanderWay(out Vector3 way)
    {
        way = dir;
        // Needs a ready map with at least two cells.
        if (map == null || !map.Ready || map.Count < 2) return false;
        while (wanderQueue.Count < WanderPoints) wanderQueue.Add(NewSpot());
        if (route == null)
        {
            // Off the map it heads for the nearest cell first.
            var here = map.At(transform.position);
            if (here == null)
            {
                var back = Flat(map.Nearest(transform.position).pos - transform.position);
                if (back.sqrMagnitude > 0.01f) way = back.normalized;
                return true;
            }
            route = map.Path(here, wanderQueue[0]);
            routeAt = 0;
            // A spot it can't reach is dropped.
            if (route == null)
            {
                wanderQueue.RemoveAt(0);
                return true;
            }
        }
        while (routeAt < route.Count && Flat(route[routeAt].pos - transform.position).magnitude < 2f) routeAt++;
        // At the end of the route the spot is done.
        if (routeAt >= route.Count)
        {
            wanderQueue.RemoveAt(0);
            route = null;
            return true;
        }
        // It aims one waypoint past the next, cutting corners.
        var to = Flat(route[Mathf.Min(routeAt + 1, route.Count - 1)].pos - transform.position);
        if (to.sqrMagnitude > 0.01f) way = to.normalized;
        return true;
    }

    /// <summary>A random cell at least WanderGap from the last spot, within WanderRolls tries.</summary>
    RollMap.Cell NewSpot()
    {
        // Each spot is measured from the last one queued, so they chain apart.
        var from = wanderQueue.Count > 0 ? wanderQueue[wanderQueue.Count - 1].pos : transform.position;
        var cell = map.RandomCell();
        var tries = 0;
        // Up to WanderRolls rerolls; after that the last cell is kept, however close.
        while (tries < WanderRolls && Flat(cell.pos - from).magnitude < WanderGap)
        {
            cell = map.RandomCell();
            tries++;
        }
        return cell;
    }

    bool LookForYou(ENT_Player p, float dist)
    {
        // No look during a give-up or before AggroLook has passed since the last one.
        if (Time.time < noAggroUntil || Time.time < nextReachLook) return false;
        nextReachLook = Time.time + AggroLook;
        // It goes after you only when you can be reached.
        if (!CanReach(p)) return false;
        HpBars.Popup(ent, "!", Color.white);
        ArenaPlugin.Log.LogInfo($"Giant ball: after you, {dist:0.#} m off");
        // Each new pursuit starts with no failed tries.
        triesGone = 0;
        GoAfter(p);
        return true;
    }

    void GoAfter(ENT_Player p)
    {
        // Within CloseRange it chases directly.
        if (Apart(p) <= CloseRange)
        {
            StartChase();
            return;
        }
        // Farther off but in sight, it spins up for the pinball.
        if (Sees(p))
        {
            StartGiantSpin();
            return;
        }
        // Otherwise it goes back to wandering.
        LostSight();
    }

    bool Sees(ENT_Player p)
    {
        var at = p.cCon != null ? p.cCon.bounds.center : p.transform.position;
        // A clear line from its centre or from 0.8R above it to your centre is enough.
        return SightClear(transform.position, at) || SightClear(transform.position + Vector3.up * R * 0.8f, at);
    }

    bool SightClear(Vector3 from, Vector3 to)
    {
        var d = to - from;
        var dist = d.magnitude;
        // At zero distance the line counts as clear.
        if (dist < 0.01f) return true;
        foreach (var hit in Physics.RaycastAll(from, d / dist, dist, -1, QueryTriggerInteraction.Ignore))
        {
            // Its own colliders, entities and the player don't block sight.
            if (hit.collider == null || hit.collider.transform.IsChildOf(transform)) continue;
            if (hit.collider.GetComponentInParent<GameEntity>() != null || hit.collider.GetComponentInParent<ENT_Player>() != null) continue;
            return false;
        }
        return true;
    }

    void LostSight()
    {
        HpBars.Popup(ent, "?", Color.white);
        ArenaPlugin.Log.LogInfo("Giant ball: can't see you for a pinball, wanders");
        StartWander();
        // The next look waits AggroLook.
        nextReachLook = Time.time + AggroLook;
    }

    float Apart(ENT_Player p) =>
        Vector3.Distance(transform.position, p.cCon != null ? p.cCon.bounds.center : p.transform.position);

    void StartChase()
    {
        mode = Mode.Chase;
        run = Run.About;
        // The stuck clock starts with the chase.
        WatchMoved();
    }

    void Chase(ENT_Player p, Vector3 want, float dist)
    {
        Bump(p);
        // Out of CloseRange it decides again between spin and wander.
        if (Apart(p) > CloseRange)
        {
            GoAfter(p);
            return;
        }
        // It chases at your learned sprint speed.
        Steer(want, sprintSeen, GiantChaseAccel);
        Roll();
        // A wall met head on is a failed try.
        if (Blocked())
        {
            Missed(blocker != null ? blocker.name : "a wall");
            return;
        }
        // Stuck is read once per GiantStuckTime.
        if (!Stuck(out var moved)) return;
        // Stuck farther than R + 1 m from you is a failed try; close to you it only fails when you
        // stand over it.
        if (dist > R + 1f)
        {
            Missed($"stuck, moved {moved:0.##} m");
            return;
        }
        if (p.cCon != null && p.cCon.bounds.min.y > transform.position.y + R) Missed("you're over it");
    }

    /// <summary>Stopped this tick by a wall it met head on.</summary>
    bool Blocked() =>
        Time.time - blockAt <= Time.fixedDeltaTime * 1.5f && blockNormal.y < LowNormal && blockNormal.y > -0.3f
        && !HopperBall.Glancing(dir, blockNormal);

    /// <summary>A failed try backs it up; after Tries of them it gives up on you for a while.</summary>
    void Missed(string what)
    {
        triesGone++;
        ArenaPlugin.Log.LogInfo($"Giant ball: try {triesGone} of {Tries} failed: {what}");
        CL_CameraControl.Shake.Invoke(0.05f);
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.hurtSoundID); } catch { }
        // The third failure gives up on you for NoAggroTime and wanders.
        if (triesGone >= Tries)
        {
            triesGone = 0;
            noAggroUntil = Time.time + NoAggroTime;
            HpBars.Popup(ent, "?", Color.white);
            ArenaPlugin.Log.LogInfo($"Giant ball: gives up on you for {NoAggroTime:0.#} s");
            StartWander();
            return;
        }
        // Otherwise it backs straight off at BackUpSpeed for BackUpBy: with R 2.5 that is 7.5 m,
        // in at most 1.75 s.
        mode = Mode.BackUp;
        dir = -dir;
        speed = BackUpSpeed;
        backFrom = transform.position;
        modeUntil = Time.time + BackUpBy / BackUpSpeed + 0.5f;
        Roll();
    }

    void StartGiantSpin()
    {
        mode = Mode.Spin;
        // run Spin makes the shell spin at SpinDeg while it stands.
        run = Run.Spin;
        speed = 0f;
        modeUntil = Time.time + SpinFor;
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.barkSoundID); } catch { }
        ArenaPlugin.Log.LogInfo("Giant ball: spins up");
    }

    void StartPinball(Vector3 want)
    {
        mode = Mode.Dash;
        run = Run.About;
        dir = want;
        // The learned sprint times DashShare: 27 m/s at the default 9.
        speed = sprintSeen * DashShare;
        modeUntil = Time.time + PinballFor;
        // Clearing the gap lets the first wall bounce at once.
        nextDashBounce = 0f;
        try { (den as AIGameEntity)?.clipHandler?.PlaySound(den.barkSoundID); } catch { }
        ArmourFx.Shine(ent);
        ArenaPlugin.Log.LogInfo($"Giant ball: dashes at {speed:0.#} m/s, your sprint is {sprintSeen:0.#}");
    }

    void StartStun()
    {
        mode = Mode.Stun;
        // FixedUpdate holds it for GiantStun; then Stun mode decides again.
        stunUntil = Time.time + GiantStun;
        shakeUntil = Time.time + 0.8f;
        HpBars.Stun(ent, stunUntil);
        ArenaPlugin.Log.LogInfo($"Giant ball: stops, stunned {GiantStun:0.#} s");
    }

    void GiantTouch(Collision c)
    {
        var other = c.collider.GetComponentInParent<GameEntity>();
        // The player and entities are ignored, except props, which act as walls.
        if (c.collider.GetComponentInParent<ENT_Player>() != null || (other != null && !(other is CL_Prop))) return;
        NoteLow(c);
        NoteBlock(c);
        // Only the pinball and its braking bounce off walls.
        if (mode == Mode.Dash || mode == Mode.Brake) Bounce(c);
    }

    /// <summary>The pinball bounces off walls, throwing a hopper out if a plate is off.</summary>
    void Bounce(Collision c)
    {
        // Bounces are BounceGap apart.
        if (Time.time < nextDashBounce) return;
        // Near-upright contacts facing against its heading by more than 0.05 count; the most
        // head-on one is used, at any speed.
        var most = 0.05f;
        var found = false;
        ContactPoint hit = default;
        for (var i = 0; i < c.contactCount; i++)
        {
            var pt = c.GetContact(i);
            var into = -Vector3.Dot(dir, pt.normal);
            if (pt.normal.y >= LowNormal || pt.normal.y <= -0.3f || into < most) continue;
            most = into;
            hit = pt;
            found = true;
        }
        if (!found) return;
        nextDashBounce = Time.time + BounceGap;
        // Reflected off the flat normal, keeping its speed.
        dir = Vector3.Reflect(dir, Flat(hit.normal).normalized).normalized;
        rb.linearVelocity = lastVel = dir * speed + Vector3.up * Mathf.Min(rb.linearVelocity.y, 0f);
        CL_CameraControl.ShakeAtPosition.Invoke(hit.point, 0.06f, 0.2f);
        ShockWave.Start(transform.position, R * 3f, transform, 4000, true);
        ArenaPlugin.Log.LogInfo($"Giant ball: bounced off {c.collider.name} at {speed:0.#} m/s");
        // With a plate off, a hopper pops out 1 m from the wall, thrown along the normal plus up
        // at BouncePopFly.
        if (GetComponent<BallPlates>()?.AnyOff ?? false)
            GetComponent<SplitBall>()?.PopHopper(hit.point + hit.normal * BouncePopOut, (hit.normal + Vector3.up) * BouncePopFly);
    }

    void WatchMoved()
    {
        // Restarts the stuck window from here.
        stuckSince = Time.time;
        stuckFrom = transform.position;
    }

    bool Stuck(out float moved)
    {
        moved = 0f;
        // Reads once per GiantStuckTime window and starts a new window either way; stuck means
        // under StuckMoved moved.
        if (Time.time - stuckSince < GiantStuckTime) return false;
        moved = Vector3.Distance(transform.position, stuckFrom);
        WatchMoved();
        return moved < StuckMoved;
    }
}
