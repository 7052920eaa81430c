using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using static QuameNix.SizedMobs;
using UnityEngine;
using static QuameNix.Waves;
using Random = UnityEngine.Random;

namespace QuameNix
{
    /// A second kind of gasbag, built off the game's own `Denizen_Gasbag`:
    /// twice the speed and a sight of 20 metres. Once it sees the player it
    /// stops, shakes for a moment and then flies on a bent curve at the
    /// player's feet, popping on contact or after a few seconds. Its pop
    /// knocks the player away instead of leaving a gas cloud.
    internal static class GasbagBlue
    {
        public const string PrefabName = "Denizen_Gasbag_Blue";
        private const string Base = "Denizen_Gasbag";

        private const float SpeedMult = 2f;
        private const float Sight = 20f;
        private const float Windup = 0.6f;

        /// The launch: from the spot it held to the player's feet in
        /// `CurveTime` seconds, through a bend off to one side, and straight
        /// on after that until `MaxFlight` seconds are up.
        private const float CurveTime = 0.7f;
        private const float LaunchShare = 0.3f;
        private const float MaxFlight = 3f;
        private const float CurveBend = 0.6f;
        private const float CurveEarly = 0.3f;
        private const float CurveTilt = 35f;
        private const float ShakeAmount = 0.06f;

        /// How far its burst reaches, in body radii.
        private const float BurstRadiusMult = 3f;

        /// The knockback of its burst.
        private const float KnockForce = 4f;
        private const float KnockUp = 0.6f;

        /// Its prefab, built once off the gasbag's and kept for the session.
        private static GameObject holder;
        private static GameObject prefab;

        public static void Register()
        {
            ExtraMobs.Add(new Mob {id = "gasbag_blue", prefab = PrefabName,
                                   title = "Blue Gasbag"});
            Spawner.OwnPrefabs[PrefabName] = Prefab;

            var keeper = new GameObject("arena_gasbag_blue_keeper");
            UnityEngine.Object.DontDestroyOnLoad(keeper);
            keeper.AddComponent<Keeper>();
        }

        private static GameObject Prefab()
        {
            if (prefab != null) return prefab;
            var scene = Spawner.Prefab(Base);
            // Null while the base gasbag is not available yet; Keeper tries again later.
            if (scene == null) return null;
            if (holder == null)
            {
                holder = new GameObject("arena_prefabs");
                // The holder stays inactive, so the copy under it never runs its scripts. Its own
                // active flag is still set, so instances made from it start active.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            prefab = UnityEngine.Object.Instantiate(scene, holder.transform);
            prefab.name = PrefabName;
            prefab.SetActive(true);
            var den = prefab.GetComponent<DEN_Gasbag>();
            if (den != null)
            {
                den.speed *= SpeedMult;
                den.sightDistance = Sight;
            }
            prefab.AddComponent<Marker>();
            ArenaPlugin.Log.LogInfo($"Blue gasbag: made from {scene.name} " +
                                    $"(speed {den?.speed:0.##}, sight " +
                                    $"{den?.sightDistance:0.##})");
            return prefab;
        }

        public static bool Is(DEN_Gasbag g) => g != null &&
                                               g.GetComponent<Marker>() != null;

        /// Knocks the player away from where it burst, if within reach, and
        /// shakes the camera.
        public static void Burst(Vector3 at, float bodyRadius, float mult)
        {
            var p = ENT_Player.playerObject;
            if (p == null || p.dead) return;
            var offset = p.transform.position + Vector3.up * 0.5f - at;
            // The reach is three body radii; a 0.5 m body reaches 1.5 m.
            if (offset.magnitude > bodyRadius * BurstRadiusMult) return;
            var from = Vector3.ProjectOnPlane(offset, Vector3.up);
            // Directly above or below, there is no sideways direction, so the push is straight up.
            from = from.sqrMagnitude > 1e-4f ? from.normalized : Vector3.zero;
            // For a purely sideways offset this is (0.4, 0.6) normalised, about (0.55, 0.83), or
            // 56° above the horizontal.
            var dir = (from * (1f - KnockUp) + Vector3.up * KnockUp).normalized;
            p.AddForce(dir * KnockForce * mult, "denizen");
            CL_CameraControl.Shake.Invoke(0.03f * mult);
        }

        private static readonly Color Blue = new Color(0.25f, 0.55f, 1f, 1f);
        private static readonly string[] TintProps = { "_Color", "_BaseColor",
                                                       "_Tint", "_MainColor",
                                                       "_TintColor" };

        /// Tints the gasbag blue and drives its watch, windup and flight.
        internal class Marker : MonoBehaviour
        {
            private enum State { Drift, Windup, Fly, Done }

            private State state;
            private DEN_Gasbag g;
            private Rigidbody rigid;
            private float since;
            private float driftSpeed;
            private float nextLook;
            private float t;
            private Vector3 hold, bend, end, dir;

            private void Start()
            {
                g = GetComponent<DEN_Gasbag>();
                rigid = GetComponent<Rigidbody>();
                // Blue on every renderer but the particle ones.
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                {
                    if (r is ParticleSystemRenderer) continue;
                    if (r.sharedMaterial == null) continue;
                    // The first of TintProps that the material has is used. Materials with none
                    // are left as they are.
                    var prop = TintProps.FirstOrDefault(r.sharedMaterial.HasProperty);
                    if (prop == null) continue;
                    // A property block leaves the shared material, which ordinary gasbags also
                    // use, unchanged.
                    var block = new MaterialPropertyBlock();
                    // Read first so other overrides already on the renderer are kept.
                    r.GetPropertyBlock(block);
                    block.SetColor(prop, Blue);
                    r.SetPropertyBlock(block);
                }
            }

            private void FixedUpdate()
            {
                // Once the gasbag is dead or its parts are gone it is no longer driven.
                if (g == null || rigid == null || g.dead) { state = State.Done; return; }
                since += Time.fixedDeltaTime;

                switch (state)
                {
                    case State.Drift:
                        // Looks for the player ten times a second.
                        if (Time.time < nextLook) return;
                        nextLook = Time.time + 0.1f;
                        if (!Sees(out _)) return;
                        state = State.Windup;
                        since = 0f;
                        hold = transform.position;
                        driftSpeed = g.speed;
                        // The gasbag's own movement is stopped while it winds up and flies. Its
                        // speed is kept so a lost sight can restore it.
                        g.speed = 0f;
                        GetComponent<UT_AudioClipHandler>()?.PlaySound("gasbag:alert");
                        break;

                    case State.Windup:
                        // Zeroed each step so the random offsets don't build up into drift.
                        rigid.linearVelocity = Vector3.zero;
                        rigid.MovePosition(hold + Random.insideUnitSphere *
                                           ShakeAmount *
                                           transform.lossyScale.x);
                        if (since < Windup) return;
                        // Sight is checked again after the windup. If it is lost, it drifts again
                        // at its old speed.
                        if (!Sees(out _))
                        {
                            state = State.Drift;
                            g.speed = driftSpeed;
                            return;
                        }
                        end = Feet();
                        var across = end - hold;
                        // The bend is pushed off to a random side, tilted by
                        // up to `CurveTilt` degrees.
                        var side = Vector3.Cross(Vector3.up, across);
                        // When the player is straight above or below, the cross with up is zero,
                        // so forward is used instead.
                        if (side.sqrMagnitude < 1e-4f)
                            side = Vector3.Cross(Vector3.forward, across);
                        // The side is turned about the flight line by ±35° and then flipped at
                        // random, so either side is equally likely.
                        side = Quaternion.AngleAxis(Random.Range(-CurveTilt, CurveTilt),
                                                    across) * side.normalized *
                               (Random.value < 0.5f ? -1f : 1f);
                        // The bend sits 30% of the way along, pushed sideways by 0.6 of the
                        // distance. For a player 10 m away it is 3 m along and 6 m aside.
                        bend = Vector3.Lerp(hold, end, CurveEarly) +
                               side * across.magnitude * CurveBend;
                        t = 0f;
                        // The shake left the body up to ShakeAmount off `hold`. Snapping it back
                        // keeps the first curve step from jerking.
                        rigid.position = hold;
                        // At launch speed a discrete check could pass through thin colliders in
                        // one step.
                        rigid.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                        state = State.Fly;
                        // `since` restarts here, so MaxFlight counts from launch, not from
                        // sighting.
                        since = 0f;
                        break;

                    case State.Fly:
                        if (t < 1f)
                        {
                            // Along the quadratic Bezier, speeding up as it goes.
                            var f = Mathf.Min(1f, since / CurveTime);
                            // LaunchShare plus CurveTime is 0.3 + 0.7 = 1, so t reaches exactly 1
                            // when f does. CurveTime is also the quadratic factor here, so
                            // changing one without the other stops t landing on 1. At f = 0.5, t =
                            // 0.15 + 0.175 = 0.325.
                            t = LaunchShare * f + CurveTime * f * f;
                            var u = 1f - t;
                            // The velocity is set to reach the next curve point in one physics
                            // step rather than moving the body there. The solver still moves it,
                            // so it can hit things on the way.
                            rigid.linearVelocity = (u * u * hold + 2f * u * t * bend +
                                                    t * t * end - rigid.position) /
                                                   Time.fixedDeltaTime;
                            // At the end of the curve it keeps going straight,
                            // along the curve's last direction.
                            if (t >= 1f)
                                dir = (end - bend).normalized *
                                      (3.4f * (end - bend).magnitude / CurveTime);
                        }
                        else
                        {
                            rigid.linearVelocity = dir;
                        }
                        if (since > MaxFlight) Pop();
                        break;

                    default:
                        break;
                }
            }

            /// Faces the player while it winds up and flies.
            private void LateUpdate()
            {
                if (state != State.Windup && state != State.Fly) return;
                var p = ENT_Player.playerObject;
                if (p == null) return;
                var at = p.transform.position - transform.position;
                if (at.sqrMagnitude < 1e-4f) return;
                transform.rotation = Quaternion.LookRotation(at);
                if (rigid != null)
                {
                    rigid.rotation = transform.rotation;
                    // Otherwise physics could spin it away from the player between frames.
                    rigid.angularVelocity = Vector3.zero;
                }
            }

            /// The bottom of the player's capsule.
            private static Vector3 Feet()
            {
                var p = ENT_Player.playerObject;
                var c = p.GetComponent<CharacterController>();
                if (c == null)
                    return p.transform.position - Vector3.up * 0.8f;
                // The point aimed at is 0.15 m above the capsule's bottom.
                return p.transform.TransformPoint(c.center) -
                       Vector3.up * (c.height * 0.5f - 0.15f);
            }

            private void OnCollisionEnter(Collision c)
            {
                if (state == State.Fly) Pop();
            }

            private void OnCollisionStay(Collision c)
            {
                // A contact already touching before launch raises no new enter event. After 0.05 s
                // in flight it pops the bag anyway.
                if (state == State.Fly && since > 0.05f) Pop();
            }

            private void Pop()
            {
                // Done is set before Kill so collisions during the kill cannot pop it twice.
                state = State.Done;
                // This goes through the patched Kill, so GasMist.KillPrefix runs the knockback
                // burst.
                if (g != null && !g.dead) g.Kill("", null);
            }

            /// A ray back at the player within `Sight`; the first thing hit
            /// that is not its own body decides.
            private bool Sees(out Vector3 at)
            {
                at = Vector3.zero;
                var p = ENT_Player.playerObject;
                if (p == null || p.dead || CL_GameManager.noTarget) return false;
                at = p.transform.position + Vector3.up * 0.5f;
                var from = transform.position;
                var ray = at - from;
                var d = ray.magnitude;
                if (d > Sight) return false;
                // `RaycastAll` hands its hits in no order, so they are sorted
                // nearest first.
                foreach (var h in Physics.RaycastAll(from, ray / d, d,
                                                     ~0, QueryTriggerInteraction.Ignore)
                                          .OrderBy(h => h.distance))
                {
                    if (h.collider.transform.IsChildOf(transform)) continue;
                    // Only the first hit counts: the player means seen, anything else blocks the
                    // view.
                    return h.collider.GetComponentInParent<ENT_Player>() != null;
                }
                // Nothing was hit, so nothing stands in the way.
                return true;
            }
        }

        /// Keeps the prefab in the game's entity list and its by-name
        /// dictionary, putting it back whenever they are rebuilt.
        private class Keeper : MonoBehaviour
        {
            /// <summary>
            /// The dictionary is a private field of the game manager, reached through Harmony.
            /// </summary>
            private static readonly AccessTools.FieldRef<CL_GameManager,
                Dictionary<string, GameEntity>> byName =
                AccessTools.FieldRefAccess<CL_GameManager,
                    Dictionary<string, GameEntity>>("entityPrefabDictionary");

            private float nextTry;

            private void Update()
            {
                var set = CL_GameManager.gMan?.gameEntityPrefabs;
                if (set == null) return;
                // Building the prefab is retried once a second.
                if (prefab == null && Time.unscaledTime < nextTry) return;
                nextTry = Time.unscaledTime + 1f;
                var made = prefab != null ? prefab : Prefab();
                var ge = made != null ? made.GetComponent<GameEntity>() : null;
                if (ge == null) return;
                if (!set.Contains(ge)) set.Add(ge);
                var dict = byName(CL_GameManager.gMan);
                // The key is the lower-cased name, "denizen_gasbag_blue".
                if (dict != null) dict[PrefabName.ToLower()] = ge;
            }
        }
    }

    /// A gasbag's death puff, made into a lingering gas cloud three times the
    /// gasbag's body radius that hurts the player standing in it. The blue
    /// gasbag gets its knockback burst instead.
    internal static class GasMist
    {
        private const float RadiusMult = 3f;

        /// How long the cloud keeps being fed, in seconds.
        private const float Duration = 5f;

        /// The gas particles: size against the cloud's radius, lifetime and
        /// the burst emitted at the start.
        private const float GasSize = 0.8f;
        private const float GasLife = 2.5f;
        private const float GasRate = 10f;
        private const int GasBurst = 25;

        /// The start colour's alpha is raised by this; at the end the
        /// particles left fade within `FadeOut` seconds.
        private const float AlphaBoost = 2.5f;
        private const float FadeOut = 0.8f;

        /// The cloud checks for the player every `Every` seconds and hurts
        /// them once per `HurtEvery` seconds inside.
        private const float Every = 0.1f;
        private const float Damage = 1f;
        private const float HurtEvery = 1f;
        private const string DamageType = "nastywater";

        private static bool logged;

        public static void Register()
        {
            var h = new Harmony("modder.quamenix.gasmist");
            h.Patch(AccessTools.Method(typeof(DEN_Gasbag), "Start"),
                    postfix: new HarmonyMethod(typeof(GasMist), nameof(StartPostfix)));
            var kill = AccessTools.Method(typeof(DEN_Gasbag), "Kill",
                                          new[] {typeof(string), typeof(Damageable.DamageInfo)});
            h.Patch(kill,
                    prefix: new HarmonyMethod(typeof(GasMist), nameof(KillPrefix)),
                    postfix: new HarmonyMethod(typeof(GasMist), nameof(KillPostfix)),
                    finalizer: new HarmonyMethod(typeof(GasMist), nameof(KillFinalizer)));
        }

        /// <summary>
        /// Ungrown gasbags count as 1.
        /// </summary>
        private static float Mult(DEN_Gasbag g) =>
            g.GetComponent<GrownBody>()?.mult ?? 1f;

        /// A grown gasbag's explosion hurts in proportion.
        private static void StartPostfix(DEN_Gasbag __instance)
        {
            __instance.explodeDamage *= Mult(__instance);
        }

        /// Before the kill: the blue gasbag bursts; any other one has its
        /// death puff taken away and noted, so the postfix can spawn it
        /// itself with the gas cloud on it.
        private static void KillPrefix(DEN_Gasbag __instance, out System.Nullable<Death> __state)
        {
            __state = null;
            // Dead or inactive gasbags get no burst or cloud. A second kill therefore leaves no
            // second cloud.
            if (__instance == null || __instance.dead ||
                !__instance.gameObject.activeInHierarchy)
                return;
            // The blue one keeps its destroyObject and leaves no cloud, since __state stays null.
            if (GasbagBlue.Is(__instance))
            {
                GasbagBlue.Burst(__instance.transform.position,
                                 BodyRadius(__instance.gameObject), Mult(__instance));
                return;
            }
            __state = new Death
            {
                puff = __instance.destroyObject,
                at = __instance.transform.position,
                rot = __instance.transform.rotation,
                parent = __instance.transform.parent,
                radius = BodyRadius(__instance.gameObject) * RadiusMult,
                mult = Mult(__instance)
            };
            __instance.destroyObject = null;
        }

        /// Puts the death puff back if the kill threw.
        private static System.Exception KillFinalizer(DEN_Gasbag __instance, System.Nullable<Death> __state,
                                                      System.Exception __exception)
        {
            // Harmony skips the postfix when the original throws, so the puff is restored here
            // instead.
            if (__exception != null && __state.HasValue && __instance != null)
                __instance.destroyObject = __state.Value.puff;
            // The exception is handed back and still propagates.
            return __exception;
        }

        /// Puts the death puff back and spawns it, with the gas cloud on it.
        private static void KillPostfix(DEN_Gasbag __instance, System.Nullable<Death> __state)
        {
            if (!__state.HasValue) return;
            var d = __state.Value;
            if (__instance != null) __instance.destroyObject = d.puff;
            // Position, rotation and parent were noted before the kill, since Kill may change the
            // transform.
            var burst = d.puff != null
                ? UnityEngine.Object.Instantiate(d.puff, d.at, d.rot, d.parent)
                : null;
            if (burst == null)
            {
                if (!logged)
                {
                    logged = true;
                    ArenaPlugin.Log.LogWarning("Gas mist: this gasbag has no death " +
                                               "puff, poison only.");
                }
                burst = new GameObject("arena_gas_mist");
                burst.transform.position = d.at;
            }
            burst.AddComponent<Mist>().Setup(d.radius,
                                             d.radius > 0f ? Damage * d.mult : 0f);
        }

        /// The largest half extent of the visible renderers' bounds, or half
        /// the object's scale if there are none.
        private static float BodyRadius(UnityEngine.GameObject go)
        {
            System.Nullable<UnityEngine.Bounds> box = null;
            foreach (var r in go.GetComponentsInChildren<UnityEngine.Renderer>())
            {
                if (r is UnityEngine.ParticleSystemRenderer || !r.enabled) continue;
                if (box == null) box = r.bounds;
                else
                {
                    var b = box.Value; b.Encapsulate(r.bounds); box = b;
                }
            }
            if (box == null)
                return 0.5f * go.transform.lossyScale.x;
            var e = box.Value.extents;
            // Bounds are in world space. For a 1 × 2 × 1 box, this gives 1.
            return UnityEngine.Mathf.Max(e.x, UnityEngine.Mathf.Max(e.y, e.z));
        }

        /// The gas cloud left where the gasbag blew: it is fed for `Duration`
        /// seconds, hurts the player inside it, then fades and is destroyed.
        private class Mist : UnityEngine.MonoBehaviour
        {
            private float radius, damage, born, next, hurtIn;
            private bool inside, stopped;
            private float nextPuff;
            private UnityEngine.ParticleSystem[] systems;
            // The particle system the cloud is made of: the puff's largest one.
            private UnityEngine.ParticleSystem gas;

            public void Setup(float r, float dmg)
            {
                radius = r;
                damage = dmg;
                born = Time.time;
                systems = GetComponentsInChildren<UnityEngine.ParticleSystem>(true);
                // The puff's own self-destroying scripts would end it early.
                foreach (var mb in GetComponentsInChildren<UnityEngine.MonoBehaviour>(true))
                {
                    if (mb == this) continue;
                    var n = mb.GetType().Name;
                    // Matched by type name only; any script whose name holds one of these words is
                    // turned off.
                    if (n.Contains("Destroy") || n.Contains("Lifetime") || n.Contains("Timer"))
                        mb.enabled = false;
                }
                // Picks the system with the largest start size, or null if there are none.
                gas = systems.OrderByDescending(s => s.main.startSize.constantMax).FirstOrDefault();
                if (gas == null) return;
                // Sizes below are set in local units and divided by the world scale, floored at
                // 0.01. With radius 3 and scale 2, startSize is 1.2, or 2.4 m in the world.
                var ws = Mathf.Max(gas.transform.lossyScale.x, 0.01f);
                var m = gas.main;
                float size = m.startSize.constantMax;
                // Looping, with no stop action, so the system neither ends nor destroys itself
                // while fed.
                m.loop = true;
                m.stopAction = UnityEngine.ParticleSystemStopAction.None;
                // In world space, the particles stay where they were emitted.
                m.simulationSpace = UnityEngine.ParticleSystemSimulationSpace.World;
                m.scalingMode = UnityEngine.ParticleSystemScalingMode.Local;
                m.startLifetime = GasLife;
                m.startSize = radius * GasSize / ws;
                m.maxParticles = UnityEngine.Mathf.Max(m.maxParticles, 200);
                var c = m.startColor.color;
                // For example alpha 0.2 becomes 0.5. A zero alpha is first raised to 0.05, giving
                // 0.125. The result is capped at 1.
                c.a = Mathf.Clamp01(Mathf.Max(c.a, 0.05f) * AlphaBoost);
                m.startColor = c;
                // Emitted by hand from a sphere the size of the cloud.
                var shape = gas.shape;
                shape.enabled = true;
                shape.shapeType = UnityEngine.ParticleSystemShapeType.Sphere;
                // Particles start anywhere within 0.6 of the cloud's radius, through the whole
                // sphere.
                shape.radius = radius * 0.6f / ws;
                shape.radiusThickness = 1f;
                var emission = gas.emission;
                // Automatic emission is off; Update emits one particle per Every.
                emission.enabled = false;
                // Clears and plays this system only, without its children.
                gas.Clear(false);
                gas.Play(false);
                gas.Emit(GasBurst);
                if (!logged)
                {
                    logged = true;
                    ArenaPlugin.Log.LogInfo($"Gas mist: puff '{name}' gas '{gas.name}' size " +
                                            $"{size:0.##} -> {m.startSize.constantMax * ws:0.##} m, " +
                                            $"ball {radius:0.##} m, alpha {c.a:0.##}");
                }
            }

            private void Update()
            {
                float age = Time.time - born;
                if (!stopped && gas != null && Time.time >= nextPuff)
                {
                    // One particle every 0.1 s, about 50 over Duration, on top of the opening 25.
                    nextPuff = Time.time + Every;
                    gas.Emit(1);
                }
                if (age >= Duration && !stopped)
                {
                    stopped = true;
                    // Emission stops, but particles already out live on.
                    foreach (var s in systems) if (s != null) s.Stop(true, UnityEngine.ParticleSystemStopBehavior.StopEmitting);
                    if (gas != null)
                    {
                        // What is left fades within `FadeOut`.
                        var ps = new UnityEngine.ParticleSystem.Particle[gas.particleCount];
                        int n = gas.GetParticles(ps);
                        for (int i = 0; i < n; i++)
                            ps[i].remainingLifetime = Mathf.Min(ps[i].remainingLifetime, FadeOut);
                        gas.SetParticles(ps, n);
                    }
                    // The object goes a second after the last particles have faded.
                    Destroy(gameObject, FadeOut + 1f);
                }
                if (stopped || Time.time < next) return;
                next = Time.time + Every;
                var p = ENT_Player.playerObject;
                if (p == null || p.dead) return;
                // Either the player's position or the point 1 m above it must lie inside the
                // radius.
                var hit = Vector3.Distance(p.transform.position,
                                           transform.position) < radius ||
                          Vector3.Distance(p.transform.position +
                                           Vector3.up, transform.position) < radius;
                // Leaving resets the flag, so coming back in hurts at once.
                if (!hit) { inside = false; return; }
                if (!inside) { inside = true; hurtIn = 0f; }
                // Hurts on entering and then once per `HurtEvery` inside.
                hurtIn -= Every;
                if (hurtIn > 0f) return;
                hurtIn = HurtEvery;
                p.Damage(Damageable.DamageInfo.CreateDamageInfo(damage, DamageType));
            }
        }

        /// What the prefix notes of a dying gasbag for the postfix.
        private struct Death
        {
            public GameObject puff;
            public Vector3 at;
            public Quaternion rot;
            public Transform parent;
            public float radius;
            public float mult;
        }
    }
}
