using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

internal static class SizedMobs
{
    internal class Size
    {
        public string id;
        public float mult;
        public string color;
    }

    internal class Mob
    {
        public string id, prefab, title; // prefab = spawner prefab name; title = HP-bar name
    }

    internal static readonly Size[] Sizes =
    {
        new() { id = "s",   mult = 1.0f, color = "ffffff" },   // white
        new() { id = "m",   mult = 1.5f, color = "ffa826" },   // gold
        new() { id = "l",   mult = 2.0f, color = "4cd964" },   // green
        new() { id = "xl",  mult = 2.5f, color = "3fa9f5" },   // blue
        new() { id = "xxl", mult = 3.0f, color = "b061ff" },   // purple
        new() { id = "3xl", mult = 3.5f, color = "ff66cc" },   // pink
        new() { id = "6xl", mult = 6.5f, color = "ff4040" },   // red
    };

    // Map authors use "drone"; the shown name is Security Drone.
    internal static readonly Mob[] Mobs =
    {
        new() { id = "bloodbug", prefab = "Denizen_Bloodbug", title = "Bloodbug" },
        new() { id = "hopper",   prefab = "Denizen_Hopper",   title = "Hopper" },
        new() { id = "barnacle", prefab = "Denizen_Barnacle_Small", title = "Barnacle" },
        new() { id = "drone",    prefab = "Denizen_Drone",    title = "Security Drone" },
    };

    // Every grown barnacle goes in here so its tongue bases can be refit each frame.
    private static readonly HashSet<DEN_Barnacle> grown = new();

    // Walking denizens at size, each with its own body used for the ground check.
    private static readonly Dictionary<DenizenMovementModule, GrownBody> grownWalkers = new();
    /// <summary>
    /// These bind private walker fields by name. A renamed field fails when the class loads.
    /// </summary>
    private static readonly AccessTools.FieldRef<DenizenMovement_SimpleWalker, bool> walkerGrounded = AccessTools.FieldRefAccess<DenizenMovement_SimpleWalker, bool>("isGrounded");
    private static readonly AccessTools.FieldRef<DenizenMovement_SimpleWalker, Vector3> walkerNormal = AccessTools.FieldRefAccess<DenizenMovement_SimpleWalker, Vector3>("groundedNormal");
    private static readonly AccessTools.FieldRef<DenizenMovement_SimpleWalker, bool> walkerJumping = AccessTools.FieldRefAccess<DenizenMovement_SimpleWalker, bool>("jumping");

    // Drone hits scale by the mult of the drone being hit.
    private static float droneMult = 1f;

    private static readonly Perf.Section PerfWalker   = Perf.Make("*sized walkers: ground check");
    private static readonly Perf.Section PerfTentacles = Perf.Make("*sized barnacles: tentacles");
    private static readonly Perf.Section PerfBodies    = Perf.Make("*grown bodies: out of walls");

    public static void Register()
    {
        var h = new Harmony("modder.quamenix.sizedmobs");
        h.Patch(
            original: AccessTools.Method(typeof(DEN_Barnacle), "LateUpdate"),
            postfix: new HarmonyMethod(typeof(SizedMobs), nameof(BarnacleLateUpdatePostfix)));
        h.Patch(
            original: AccessTools.Method(typeof(DenizenMovement_SimpleWalker), "GroundedCheck"),
            postfix: new HarmonyMethod(typeof(SizedMobs), nameof(WalkerGroundedPostfix)));
        // Grabbing heavy bodies and free look while holding a denizen.
        h.Patch(
            original: AccessTools.Method(typeof(ENT_Player), "GrabPropUpdate"),
            prefix:   new HarmonyMethod(typeof(GrownBody), nameof(GrownBody.GrabPrefix)),
            postfix:  new HarmonyMethod(typeof(GrownBody), nameof(GrownBody.GrabPostfix)));
        // The player pushing into a light grown body.
        h.Patch(
            original: AccessTools.Method(typeof(ENT_Player), "OnControllerColliderHit"),
            postfix:  new HarmonyMethod(typeof(GrownBody), nameof(GrownBody.PlayerBumpPostfix)));
        // Drone hits: remember the drone's mult while its collision runs, and scale the damage created meanwhile.
        h.Patch(
            original: AccessTools.Method(typeof(DEN_Drone), "OnCollisionEnter"),
            prefix:   new HarmonyMethod(typeof(SizedMobs), nameof(DroneHitPrefix)),
            finalizer: new HarmonyMethod(typeof(SizedMobs), nameof(DroneHitFinalizer)));
        h.Patch(
            original: AccessTools.Method(typeof(Damageable.DamageInfo), "CreateDamageInfo", new[] { typeof(float), typeof(string) }),
            prefix:   new HarmonyMethod(typeof(SizedMobs), nameof(DroneDamagePrefix)));
        MapApi.RegisterTag("arenamob", part =>
        {
            var args = part.Args("arenamob");
            var mob = args.Length > 0 ? Mobs.FirstOrDefault(x => x.id == args[0].ToLowerInvariant()) : null;
            // With no size given, size s is used. Ids match case-insensitively. An unknown mob or
            // size logs a warning and spawns nothing.
            var size = args.Length > 1 ? Sizes.FirstOrDefault(x => x.id == args[1].ToLowerInvariant()) : Sizes[0];
            if (mob == null || size == null)
            {
                ArenaPlugin.Log.LogWarning($"arenamob: unknown '{string.Join(" ", args)}'");
                return;
            }
            SpawnAtMarker(mob, size, part.GameObject.transform);
        });
    }

    /// <summary>One sized mob where you're looking.</summary>
    internal static GameObject SpawnLooked(GameObject prefab, Size s)
    {
        if (!Spawner.LookPoint(out var hit))
        {
            MapApi.Say("Look at a surface (within 100 m).");
            return null;
        }
        // The random offset lies in the surface plane and is at most mult metres long, so repeated
        // spawns spread out more for bigger sizes.
        var offset = Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, hit.normal) * s.mult;
        return Make(prefab, Title(prefab), s, hit.point + offset, hit.normal, Spawner.Parent(hit.collider.transform), true);
    }

    private static string Title(GameObject prefab) =>
        Mobs.FirstOrDefault(m => m.prefab.Equals(prefab.name, StringComparison.OrdinalIgnoreCase))?.title
        ?? prefab.name.Replace("Denizen_", "").Replace("_", " ").Trim();

    private static void SpawnAtMarker(Mob m, Size s, Transform marker)
    {
        var at = marker.position;
        var normal = Vector3.up;
        // Barnacles sit on the nearest surface within 3 m of the marker.
        var prefab = Spawner.Prefab(m.prefab);
        var barnacleKind = prefab?.GetComponentInChildren<DEN_Barnacle>(true);
        if (barnacleKind != null)
        {
            Vector3[] dirs = { Vector3.up, Vector3.down, Vector3.left, Vector3.right, Vector3.forward, Vector3.back };
            var best = default(RaycastHit);
            var found = false;
            // Six axis rays, all layers, triggers ignored. The nearest hit within 3 m wins.
            foreach (var d in dirs)
                if (Physics.Raycast(at, d, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore)
                    && (!found || hit.distance < best.distance)) { best = hit; found = true; }
            if (!found)
            {
                ArenaPlugin.Log.LogWarning($"arenamob {m.id}: no surface within 3 m of {at}");
                return;
            }
            at = best.point;
            normal = best.normal;
        }
        else
        {
            // Non-barnacles start 1 m below the marker. The lift in Make then adds (mult - 1) / 2,
            // so size l ends 0.5 m below the marker.
            at -= normal;
        }
        Make(prefab, m.title, s, at, normal, marker, false);
    }

    internal static GameObject Make(GameObject prefab, string name, Size s, Vector3 at, Vector3 normal, Transform parent, bool keep)
    {
        var go = Spawner.Spawn(prefab, at, normal, parent, keep);
        if (go == null) return null;
        // For example, size xl on a hopper gives "XL Hopper".
        go.name = $"{s.id.ToUpperInvariant()} {name}";
        // Scale the whole tree; lift everything but barnacles off the surface by the extra size.
        go.transform.localScale *= s.mult;
        var barnacle = go.GetComponent<DEN_Barnacle>();
        if (barnacle == null)
            go.transform.position += normal * (s.mult - 1f) * 0.5f;
        // Grow health with size.
        var entity = go.GetComponent<GameEntity>() ?? go.GetComponentInChildren<GameEntity>();
        // Denizens always get health, even at 0 max health. Other entities only get it when they
        // already have some.
        if (entity is Denizen || (entity != null && entity.maxHealth > 0f))
        {
            // Hopper balls get their health from their own size table.
            entity.maxHealth = HopperBall.Is(entity)
                ? HopperBall.HealthFor(s.mult)
                : (entity.maxHealth > 0 ? entity.maxHealth : 1f) * s.mult;
            entity.health = entity.maxHealth;
        }

        // Barnacles: reach, damage and tongue health grow with size.
        if (barnacle != null)
        {
            barnacle.attackDistance *= s.mult;
            barnacle.damage *= s.mult;
            if (barnacle.tongueInterface is Barnacle_Tongue_Interface_Module_Basic basic)
                foreach (var tongue in basic.tongues)
                {
                    if (tongue?.tongue == null) continue;
                    if (tongue.tongueDamage == null || tongue.tongueDamage.Count == 0)
                        tongue.tongueDamage = new List<UT_Damage> { tongue.tongue.GetChild(0).GetComponent<UT_Damage>() };
                    foreach (var damage in tongue.tongueDamage)
                        if (damage != null) damage.maxHealth = damage.health = damage.maxHealth * s.mult;
                }
            // Size 1 needs no tongue refit, so it stays out of the set.
            if (s.mult != 1f) grown.Add(barnacle);
        }
        else
        {
            // Other denizens: sight, attacks, movement, mass and AI distances.
            ScaleAi(go, entity, s.mult);
        }

        if (entity != null) HpBars.Track(entity, go.name, false, s.color);
        ArenaPlugin.Log.LogInfo($"{go.name}: x{s.mult}, {entity?.maxHealth:0.##} HP at {at}");
        return go;
    }

    /// <summary>Scales a denizen's AI distances, forces and damage by size
    /// (linear -> mult, forces -> sqrt(mult), mass and flight -> mult^3).</summary>
    private static void ScaleAi(GameObject go, GameEntity ent, float m)
    {
        // Forces scale with sqrt(mult). For example, mult 4 doubles jump and leap force.
        var force = Mathf.Sqrt(m);
        if (ent is AIGameEntity ai && ai.sight != null)
            ai.sight.sightDistance *= m;
        // Basic denizen: attacks carry their own geometry/force/damage tables.
        if ((ent as DEN_BasicDenizen)?.attackModule is DenizenAttackModule_Basic basic)
            foreach (var atk in basic.attacks)
            {
                atk.meleeAttackDistance *= m;
                atk.chargeAttackDistance *= m;
                atk.chargeAttackBoost *= force;
                atk.attackLeapForce *= force;
                atk.meleeAttackHitDamage *= m;
            }
        // Denizens that keep melee damage on the entity itself.
        Mul(ent, "meleeAttackHitDamage", m);
        // Movement knobs, where the module has them.
        var move = (ent as DEN_BasicDenizen)?.movementModule;
        if (move != null)
        {
            Mul(move, "jumpForce", force);
            Mul(move, "groundedCheckDistance", m);
            Mul(move, "hoverDistance", m);
            Mul(move, "surfaceCheckDistance", m);
            Mul(move, "surfaceProbeRadius", m);
            // Flight values grow with the cube. For example, mult 2 makes them 8 times larger.
            var cube = m * m * m;
            Mul(move, "flySpeed", cube);
            Mul(move, "flySpeedClamp", cube);
            Mul(move, "noiseIntensity", cube);
        }
        var rb = go.GetComponent<Rigidbody>();
        var origMass = rb ? rb.mass : 0f;
        // For example, mult 2.5 gives 15.6 times the mass.
        if (rb) rb.mass *= m * m * m; // mass grows with volume
        if ((ent as DEN_BasicDenizen)?.aiStateComponents is { } states)
            foreach (var state in states)
            {
                Mul(state, "wanderRaycastOffset", m);
                Mul(state, "huntHoldDistance", m);
                Mul(state, "attackDistance", m);
            }
        // The grown body handles grabbing, pushing and wall contact; walkers also use it for their ground check.
        var body = go.AddComponent<GrownBody>();
        body.mult = m;
        // Only simple walkers get the replacement ground check.
        if (move is DenizenMovement_SimpleWalker) grownWalkers[move] = body;
        ArenaPlugin.Log.LogInfo($"{go.name}: AI x{m}, movement {move?.GetType().Name ?? "none"}, mass {origMass:0.##} -> {rb?.mass:0.##} (you {GrownBody.PlayerMass})");
    }

    // Drone hit damage: note the hit drone's mult for the duration of its collision handler.
    private static void DroneHitPrefix(DEN_Drone __instance)
    {
        // A drone without a GrownBody above it counts as size 1.
        droneMult = __instance.GetComponentInParent<GrownBody>()?.mult ?? 1f;
    }

    private static void DroneHitFinalizer()
    {
        // A finalizer runs even when the collision handler throws, so a drone's mult can never
        // leak into unrelated damage afterwards.
        droneMult = 1f;
    }

    private static void DroneDamagePrefix(ref float amount)
    {
        // Every CreateDamageInfo(float, string) made during a drone's collision is scaled,
        // whatever its source. Outside one, the mult is 1 and nothing changes.
        if (droneMult != 1f) amount *= droneMult;
    }

    /// <summary>Multiplies a float field by name, if the object has one.</summary>
    private static void Mul(object o, string field, float k)
    {
        var trav = Traverse.Create(o).Field(field);
        // Missing or non-float fields are skipped silently, so one list serves every denizen type.
        if (trav.FieldExists() && trav.GetValue() is float v) trav.SetValue(v * k);
    }

    /// <summary>Ground check for grown walkers: when the stock check fails, a sphere cast
    /// from the body's own bounds decides whether the walker stands on something.
    /// Timed separately.</summary>
    private static void WalkerGroundedPostfix(DenizenMovement_SimpleWalker __instance, ref bool __result)
    {
        using (PerfWalker.Time())
            WalkerGrounded(__instance, ref __result);
    }

    private static void WalkerGrounded(DenizenMovement_SimpleWalker __instance, ref bool __result)
    {
        // Only a failed stock check is second-guessed, so the walker's own normal and landing
        // logic stay in charge whenever it succeeds.
        if (__result) return; // base said grounded; its findings stand
        if (!grownWalkers.TryGetValue(__instance, out var body)) return;
        // A destroyed body compares equal to null, so its entry is dropped here. This is the only
        // place walkers leave the map.
        if (body == null) { grownWalkers.Remove(__instance); return; }
        if (!body.Bounds(out var b)) return;
        // The probe radius is 0.2 m per unit of mult, capped at 80% of the narrower horizontal
        // half-extent so the sphere fits inside the body. For example, mult 3 gives 0.6 m unless
        // the body is under 0.75 m half-wide.
        var r = Mathf.Min(0.2f * body.mult, Mathf.Min(b.extents.x, b.extents.z) * 0.8f);
        // The cast starts at the bounds centre, so the sphere's bottom touches the bounds floor
        // after extents.y - r. The check distance is added on top. For example, extents.y 1.5, r
        // 0.6 and check 0.3 give 1.2 m.
        var dist = b.extents.y - r + __instance.groundedCheckDistance;
        if (!Physics.SphereCast(b.center, r, Vector3.down, out var hit, dist, __instance.worldMask, QueryTriggerInteraction.Ignore)) return;
        if (body.InWater()) return; // swimming doesn't count as grounded
        walkerGrounded(__instance) = true;
        // Without grounded rotation the normal stays straight up. Otherwise it tilts toward the
        // hit normal by lookYScaleMult.
        walkerNormal(__instance) = Vector3.Lerp(Vector3.up, hit.normal, __instance.allowGroundedRotation ? __instance.lookYScaleMult : 0f);
        // Land only while jumping and no longer rising, so a walker on its way up is not landed by
        // the first surface the cast grazes.
        if (walkerJumping(__instance) && body.VerticalSpeed() < 0.02f) __instance.Land();
        __result = true;
    }

    /// <summary>Grown barnacles: divides each tongue base's z scale by its parent's
    /// world z scale after the barnacle's own update. Timed separately.</summary>
    private static void BarnacleLateUpdatePostfix(DEN_Barnacle __instance)
    {
        using (PerfTentacles.Time())
            BarnacleLateUpdate(__instance);
    }

    private static void BarnacleLateUpdate(DEN_Barnacle __instance)
    {
        if (!grown.Contains(__instance)) return;
        // A destroyed barnacle can still be found in the set but tests equal to null. When one
        // shows up, every destroyed entry is purged at once.
        if (__instance == null) { grown.RemoveWhere(d => d == null); return; }
        if (__instance.tongueInterface is not Barnacle_Tongue_Interface_Module_Basic basic) return;
        foreach (var tongue in basic.tongues)
        {
            if (tongue?.tongue == null || tongue.tongue.childCount == 0) continue;
            var bat = tongue.tongue.GetChild(0);
            var bs = bat.localScale;
            // Dividing by the parent's world z keeps the base's world length equal to its local z
            // whatever the barnacle's size. For example, parent z 3 and local 1 become local 1/3.
            bat.localScale = new Vector3(bs.x, bs.y, bs.z / bat.parent.lossyScale.z);
        }
    }

    // Body of a grown denizen: heavy grabs, player pushes, ground bounds and pushing kinematic bodies out of walls.
    internal class GrownBody : MonoBehaviour
    {
        public float mult = 1f;
        public const float PlayerMass = 4f;

        private const float RideSpring = 8f;   // m/s of hand catch-up per m of offset
        private const float RideMaxSpeed = 15f;
        private const float VelPerMs = 0.0057142857f;

        private static readonly AccessTools.FieldRef<ENT_Player, Vector3> playerVel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");
        private static readonly AccessTools.FieldRef<ENT_Player, float> camSpeed = AccessTools.FieldRefAccess<ENT_Player, float>("camSpeed");
        private Vector3 heldVel, heldSpin;
        private Rigidbody rigid;
        private Collider[] cols;
        private GameEntity ent;
        private int mask;

        /// <summary>
        /// Heavy means heavier than the player and alive. A dead body is handled as light.
        /// </summary>
        public bool Heavy => rigid != null && rigid.mass > PlayerMass
            && (ent == null || !ent.dead);

        // Holding a heavy body: keep its own velocity through the grab, and pull the player toward the grip instead.
        internal static void GrabPrefix(ENT_Player __instance, int hand, out GrownBody __state)
        {
            __state = null;
            // A hand index outside the array means no grab target.
            var t = __instance.hands != null && hand >= 0 && hand < __instance.hands.Length ? __instance.hands[hand]?.grabTarget : null;
            var h = t != null ? t.GetComponentInParent<GrownBody>() : null;
            if (h == null || !h.Heavy) return;
            // Velocity is saved before the grab update and restored after it, so holding a heavy
            // body does not steer it. The player is moved instead.
            h.heldVel = h.rigid.linearVelocity;
            h.heldSpin = h.rigid.angularVelocity;
            __state = h;
        }

        internal static void GrabPostfix(ENT_Player __instance, int hand, GrownBody __state)
        {
            FreeLook(__instance, hand);
            if (__state == null) return;
            var rb = __state.rigid;
            // Kinematic bodies have no velocity to restore, and they contribute none to the pull.
            if (!rb.isKinematic)
            {
                rb.linearVelocity = __state.heldVel;
                rb.angularVelocity = __state.heldSpin;
            }
            var h = __instance.hands[hand];
            if (h?.grabTarget == null || __instance.camTransform == null) return;
            var grip = h.grabTarget.transform.TransformPoint(h.holdPosition);
            var target = __instance.camTransform.position + __instance.camTransform.forward * h.grabTarget.holdDistance;
            // The pull is the body's own velocity plus 8 m/s per metre between grip and aim point.
            // For example, 1 m of offset gives 8 m/s, clamped to 15 below.
            var v = (rb.isKinematic ? Vector3.zero : rb.linearVelocity) + (grip - target) * RideSpring;
            // Assignment, not +=, so repeated drags can't stack.
            playerVel(__instance) = Vector3.ClampMagnitude(v, RideMaxSpeed) * VelPerMs;
        }

        // Holding a denizen: full camera speed.
        private static void FreeLook(ENT_Player p, int hand)
        {
            var t = p.hands != null && hand >= 0 && hand < p.hands.Length ? p.hands[hand]?.grabTarget : null;
            if (t != null && t.GetComponentInParent<Denizen>() != null) camSpeed(p) = 1f;
        }

        // The player walking into a light grown body pushes it along, scaled by (1 - mass / PlayerMass).
        internal static void PlayerBumpPostfix(ENT_Player __instance, ControllerColliderHit hit)
        {
            var rb = hit.rigidbody;
            if (rb == null || rb.isKinematic || __instance.cCon == null) return;
            var body = rb.GetComponent<GrownBody>();
            if (body == null || body.Heavy) return;
            var dir = Vector3.ProjectOnPlane(hit.moveDirection, Vector3.up).normalized;
            // Push speed is the player's speed along the push, scaled by 1 - mass/4. For example,
            // a 1 kg body gets 75% of it and a 4 kg body gets none.
            var pv = Vector3.Dot(__instance.cCon.velocity, dir) * (1f - rb.mass / PlayerMass);
            var bv = Vector3.Dot(rb.linearVelocity, dir);
            // Only the shortfall is added, so a body already moving faster than the push is left
            // alone.
            if (pv > bv) rb.AddForce(dir * (pv - bv), ForceMode.VelocityChange);
        }

        // A heavy body moving into the player moves the player's controller along.
        private void OnCollisionStay(Collision c)
        {
            var p = ENT_Player.playerObject;
            if (p == null || p.cCon == null || c.collider != p.cCon || !Heavy || rigid.isKinematic) return;
            var dir = Vector3.ProjectOnPlane(p.transform.position - transform.position, Vector3.up).normalized;
            var push = Vector3.Dot(rigid.linearVelocity, dir);
            // Only push away from the body.
            if (push > 0f) p.cCon.Move(dir * push * Time.fixedDeltaTime);
        }

        private void Awake()
        {
            rigid = GetComponent<Rigidbody>();
            ent = GetComponent<GameEntity>();
            // Captured once. Triggers are excluded, and colliders added later are not seen.
            cols = GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
            // Wall push-out only considers the World and Default layers.
            mask = LayerMask.GetMask("World", "Default");
        }

        /// <summary>Whether the body's entity is in water.</summary>
        public bool InWater() => ent != null && ent.IsInWater();

        /// <summary>World-space bounds of all enabled solid colliders.</summary>
        public bool Bounds(out Bounds b)
        {
            b = default;
            var any = false;
            foreach (var c in cols)
            {
                if (c == null || !c.enabled) continue;
                // The first enabled collider seeds the bounds. Encapsulating into a default Bounds
                // would also take in the world origin.
                if (!any) { b = c.bounds; any = true; }
                else b.Encapsulate(c.bounds);
            }
            // False when no solid collider is enabled. Callers then skip their check.
            return any;
        }

        public float VerticalSpeed() => rigid != null ? rigid.linearVelocity.y : 0f;

        private void LateUpdate()
        {
            using (PerfBodies.Time())
                PushOut();
        }

        private void PushOut()
        {
            // Only kinematic bodies are pushed out here; rigidbodies are left to physics.
            if (rigid == null || !rigid.isKinematic) return;
            foreach (var c in cols)
            {
                if (c == null || !c.enabled) continue;
                var b = c.bounds;
                // Ignore our own colliders and other entities.
                foreach (var other in Physics.OverlapBox(b.center, b.extents, Quaternion.identity, mask, QueryTriggerInteraction.Ignore))
                {
                    // Only world geometry pushes back. The body's own colliders and anything under
                    // a GameEntity are ignored.
                    if (cols.Contains(other) || other.GetComponentInParent<GameEntity>() != null) continue;
                    if (!Physics.ComputePenetration(c, c.transform.position, c.transform.rotation,
                        other, other.transform.position, other.transform.rotation, out var dir, out var depth)) continue;
                    // Each overlap is resolved by its full depth in turn, and later checks see the
                    // moved transform.
                    transform.position += dir * depth;
                }
            }
        }
    }
}
