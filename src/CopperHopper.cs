using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using static QuameNix.SizedMobs;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>
    /// Arena boss: a copper hopper (`arenaboss_copper_hopper`). A grown, green-tinted `Denizen_Hopper` that
    /// walks straight at the player, its shell taking no damage. While it is up, it rains: ceiling spots
    /// around it are marked, and every few seconds 2 or 3 of them turn into hoppers thrown at the player.
    /// A ball hitting it hard enough (ball speed times ball size, 16 or more) flips it: its die clip and
    /// layer play, its shell comes off and it takes damage, for 6 seconds, until it gets back up.
    /// </summary>
    class CopperHopper : MonoBehaviour
    {
        public const string Id = "arenaboss_copper_hopper";
        public const string Title = "Copper Hopper";

        /// <summary>The denizen it is built from.</summary>
        public const string BasePrefab = "Denizen_Hopper";

        // ----- what it is -----
        const float Grow = 7.8f;          // x the hopper
        const float Health = 100f;
        const float RainRadius = 30f;     // how far around it ceiling spots are looked for

        // ----- the rain -----
        const float SheetSpacing = 2.5f;  // the grid's cell
        const float CeilingReach = 60f;   // how long a ray may reach before it counts as none there
        const float CeilingDot = 0.7f;    // normal straight at the floor, to count as a ceiling
        const int RaysPerFrame = 30;      // casting many rays is a few frames, not one lagged one
        const int MaxDroppers = 150;      // at most, ceiling spots it marks
        const float FirstDrop = 3f;       // a few seconds in, then
        const float DropEvery = 3f;       // this often
        const int MinDrop = 2, MaxDrop = 3;
        const int MaxDroppersDown = 12;   // its own down at once, no more than this
        const float RecastWait = 5f;      // before it looks for the ceiling again, once it found none

        // ----- its droppers -----
        const float DropTell = 0.5f;      // a beat before it is thrown
        const float DropSpeed = 30f;      // its launch speed
        const float DropGravity = 3f;     // x gravity, in its aim, so its arc peaks high
        const float DropSight = 10000f;   // what it is told to see: it is thrown at the player, not looking for one

        // ----- the way it moves -----
        const float WalkSpeed = 2.5f;
        const float TurnRate = 60f;       // degrees a second
        const float FlipForce = 16f;      // ball speed x ball size it takes to flip it
        const float FlipTime = 6f;        // how long it lies flipped

        // ----- the show -----
        const float GetUpTell = 1f;       // the last of its flip, shaking, before it is back under way
        const float ShakeMetres = 0.06f;  // its model, in local space: a wind-up, not a jog
        const float BodyMinSpeed = 8f;    // a thrown body's speed
        const float BodyMaxSpeed = 16f;
        const float BodyLife = 3f;
        const float BodyRadius = 0.18f;   // the sphere standing in for it

        // ----- its tint -----
        static readonly Color RustyGreen = new Color(0.42f, 0.72f, 0.55f, 1f); // multiplied into its renderers' colour
        static readonly string[] TintProps = { "_Color", "_BaseColor", "_Tint", "_MainColor", "_TintColor" };

        // ----- its shell -----
        /// <summary>Tags that count as it being a creature: stripped while its shell is on, given back when it flips.</summary>
        static readonly string[] FleshTags = { "Roach", "Creature-Light", "Creature", "Barnacle" };

        class Dropper : MonoBehaviour
        {
            const float LaunchHold = 0.1f; // holds its launch velocity this long, before the extra gravity pulls

            public Vector3 off; // away from its ceiling surface

            DEN_BasicDenizen den;
            Rigidbody rb;
            Vector3 launch;
            /// <summary>
            /// Any negative value means not launched, so FixedUpdate leaves it alone until then.
            /// </summary>
            float launchedAt = -1f; // -1 until it is launched

            IEnumerator Start()
            {
                den = GetComponent<DEN_BasicDenizen>();
                rb = GetComponent<Rigidbody>();
                if (den == null || rb == null)
                {
                    Destroy(this);
                    yield break;
                }
                // held where it hangs, its own AI off, until it is thrown
                rb.isKinematic = true;
                den.active = false;
                // One frame at rest where it hangs before it is aimed.
                yield return null;

                var p = ENT_Player.playerObject;
                // With no living player it is just released to fall and act as a normal denizen.
                if (p == null || p.dead) { Land(); yield break; }

                // told on the spot to hunt the player, seeing it from anywhere
                if (den.sight != null)
                {
                    den.sight.sightDistance = DropSight;
                    den.sight.SetTargetAsVisible(p.transform, 4f);
                }
                den.targetComponent?.SetTarget(p.transform);
                den.target = p.transform;
                den.ChangeState("hunt");
                try { den.clipHandler?.PlaySound(den.barkSoundID); } catch { }
                yield return new WaitForSeconds(DropTell);                            // a beat, to tell

                if (den.dead || p == null || p.dead) { Land(); yield break; }
                // aimed above the player, by how far its stronger gravity pulls it down on the way, so it lands on them
                var spot = transform.position + off * 0.5f;
                // Flight time if it flew straight at its launch speed. At 30 m away that is 30 /
                // 30 = 1 s.
                float t = Vector3.Distance(spot, p.transform.position) / DropSpeed;
                // Aims above the player by the drop its tripled gravity gives over that time. With
                // gravity at 9.81, 1 s gives 0.5 * 9.81 * 3 * 1 * 1, about 14.7 m above them.
                var aim = p.transform.position + Vector3.up * 0.5f * Physics.gravity.magnitude * DropGravity * t * t;
                launch = (aim - spot).normalized * DropSpeed;
                rb.position = spot;               // a little off the ceiling it hung on
                var face = Vector3.ProjectOnPlane(launch, Vector3.up);
                // Straight up or down there is no flat heading, so it falls back to world forward.
                rb.rotation = Quaternion.LookRotation(face.sqrMagnitude > 0.01f ? face : Vector3.forward, // facing where it is going
                                                      Vector3.up);
                rb.isKinematic = false;
                rb.useGravity = true;
                rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                den.active = true;
                // its charge attack, with no delay, forced on the spot, so it comes in attacking
                if (den.attackModule is DenizenAttackModule_Basic attacks)
                {
                    foreach (var attack in attacks.attacks) attack.chargeAttackDelay = 0f;
                    attacks.ForceChargeAttack(true);
                }
                launchedAt = Time.time;
                // Set after isKinematic is cleared, since a kinematic body would not take it.
                rb.linearVelocity = launch;
            }

            void FixedUpdate()
            {
                if (launchedAt < 0f || rb == null) return;
                if (den == null || den.dead) { Destroy(this); return; }

                // For its first 0.1 s the velocity is pinned, so nothing pulls it back into the
                // ceiling it leaves.
                if (Time.time - launchedAt < LaunchHold) { rb.linearVelocity = launch; return; } // a beat at its launch velocity, clear of the ceiling

                // on top of its own gravity, twice more: the 3x gravity its aim asked for
                rb.AddForce(Physics.gravity * 2f, ForceMode.Acceleration);
            }

            /// <summary>
            /// Any contact after launch hands it back to its own AI. Before launch it is kinematic
            /// and hanging, so touches are ignored.
            /// </summary>
            void OnCollisionEnter(Collision c) { if (launchedAt >= 0f) Land(); }

            void Land()
            {
                if (rb != null) rb.isKinematic = false;
                if (den != null) den.active = true;
                Destroy(this);
            }
        }

        DEN_Hopper den;
        Rigidbody rb;
        Collider[] body;                 // its own, found once, asked where its surface is for a ball
        Transform model;
        Vector3 modelRestPos;            // local, where its model stands: the wind-up shake is off this
        /// <summary>
        /// Any negative value means standing. Flipped checks for 0 or more.
        /// </summary>
        float flippedUntil = -1f;        // -1 while it is up
        string walkBool, groundBool;
        bool announcedDeath;

        // ----- the rain: each its own Dropper, killed like any other denizen -----
        static GameObject holder; // inactive parent for the marker model
        static GameObject droppedModel;

        readonly List<GameObject> ceiling = new List<GameObject>();
        readonly List<GameEntity> down = new List<GameEntity>();
        readonly List<(ObjectTagger tagger, string tag)> fleshTags = new List<(ObjectTagger tagger, string tag)>(); // what its shell took off, to put back when it flips
        float nextDrop;
        float nextCast;
        bool casting;
        bool saidNoCeiling;

        public bool Flipped => flippedUntil >= 0f;

        /// <summary>
        /// Adds its spawn command, and patches the hopper's damage so its shell takes no hit while it is up.
        /// </summary>
        public static void Register()
        {
            // Assigned by key, so registering again replaces the command rather than adding a
            // second.
            Spawner.Own[Id] = SpawnLooked;
            new Harmony("rentenex.quamenix.copperhopper").Patch(
                AccessTools.Method(typeof(DEN_Hopper), nameof(DEN_Hopper.Damage), new[] { typeof(Damageable.DamageInfo) }),
                prefix: new HarmonyMethod(typeof(CopperHopper), nameof(DamagePrefix)),
                postfix: new HarmonyMethod(typeof(CopperHopper), nameof(DamagePostfix)));
        }

        static void SpawnLooked()
        {
            if (!Spawner.LookPoint(out var hit)) { MapApi.Say("Look at the floor to call him to (within 100 m)."); return; }
            var go = Spawner.Spawn(BasePrefab, hit.point, hit.normal, Spawner.Parent(hit.collider.transform), true);
            if (go == null) { MapApi.Say($"No '{BasePrefab}' in the game."); return; }
            go.name = Title;
            go.transform.localScale *= Grow;
            // Lifted 7.8 * 0.2 = 1.56 m so the grown body does not start sunk into the floor.
            go.transform.position += Vector3.up * Grow * 0.2f; // the hopper's own footprint, grown
            var mel = go.GetComponent<DEN_BasicDenizen>();
            if (mel != null) mel.active = false; // its own AI stays off
            go.AddComponent<CopperHopper>();
            MapApi.Say($"{Title} is here.");
        }

        void Start()
        {
            den = GetComponent<DEN_Hopper>();
            rb = GetComponent<Rigidbody>();
            if (den == null || rb == null) { ArenaPlugin.Log.LogWarning($"{Title}: the hopper has no DEN_Hopper / Rigidbody"); enabled = false; return; }

            den.active = false;
            // Both set to 100, so it starts at full health.
            den.maxHealth = den.health = Health;

            // its rigidbody, as heavy as its grown size
            rb.isKinematic = false;
            rb.useGravity = true;
            rb.freezeRotation = true;
            // Mass scales with volume. At a grow of 7.8 that is about 474.6 times the hopper's
            // own.
            rb.mass *= Grow * Grow * Grow;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            // Taken once at Start, so colliders enabled later are never checked against balls.
            body = GetComponentsInChildren<Collider>().Where(c => c.enabled && !c.isTrigger).ToArray();
            gameObject.AddComponent<GrownBody>().mult = Grow;

            // its own animator bools taken over: walking is set by this, grounded held on
            walkBool = den.animWalkingBool;
            groundBool = den.animGroundedBool;
            // Blanked on the denizen and kept here, so SetAnim is what sets these bools.
            den.animWalkingBool = "";
            den.animGroundedBool = "";
            if (den.animator != null)
            {
                // Only a child model is shaken. Shaking its own transform would move the rigidbody
                // too.
                model = den.animator.transform != transform ? den.animator.transform : null;
                if (model != null) modelRestPos = model.localPosition; // back to this once the shake stops
                SetAnim(false);
            }

            Tint();
            SetShell(true);
            HpBars.Track(den, Title, true);
            ShowShield(true); // gold: its shell takes no damage until it is flipped

            nextDrop = Time.time + FirstDrop;
            ArenaPlugin.Log.LogInfo($"{Title}: x{Grow}, {den.maxHealth} HP, mass {rb.mass:0.#}, {body.Length} colliders, die layer {den.animDieLayer}, die trigger '{den.animDieTrigger}'");
        }

        void FixedUpdate()
        {
            if (den == null) return;
            if (den.dead) { Died(); return; }
            // Set on every step so nothing else can turn its AI back on.
            den.active = false; // the denizen's own AI stays off; this is what drives it

            var p = ENT_Player.playerObject;
            // Done before the player check, so a ball still flips it while the player is dead or
            // missing.
            CheckBalls(); // against this body's own colliders
            if (p == null || p.dead) { Stand(); return; }

            Rain(p);

            if (Flipped) // held in place, then up, and back under way
            {
                Stand();
                if (Time.time >= flippedUntil) GetUp();
                return;
            }

            Walk(p);
        }

        void LateUpdate()
        {
            if (model == null || den == null || den.dead) return;
            // the shake, in the last beat of its flip, before it gets up
            bool getUp = Flipped && flippedUntil - Time.time < GetUpTell;
            model.localPosition = modelRestPos + (getUp ? Random.insideUnitSphere * ShakeMetres : Vector3.zero);
        }

        void Stand() // stops its sideways speed; gravity still pulls
        {
            var v = rb.linearVelocity;
            // Upward speed is dropped and falling is kept, so a knock cannot lift it off the
            // floor.
            rb.linearVelocity = new Vector3(0f, Mathf.Min(v.y, 0f), 0f);
        }

        void Walk(ENT_Player p) // straight towards the player
        {
            Face(p.transform.position - transform.position);
            var vel = transform.forward * WalkSpeed;                                  // towards where it is facing
            rb.linearVelocity = new Vector3(vel.x, Mathf.Min(rb.linearVelocity.y, 0f), vel.z);
            SetAnim(true);
        }

        void Face(Vector3 d)
        {
            d = Vector3.ProjectOnPlane(d, Vector3.up);
            // Under 0.1 m of flat offset there is no heading to turn to, and LookRotation needs a
            // non-zero vector.
            if (d.sqrMagnitude < 0.01f) return;
            // At a 0.02 s step this is 1.2 degrees per step.
            rb.MoveRotation(Quaternion.RotateTowards(rb.rotation, Quaternion.LookRotation(d, Vector3.up), TurnRate * Time.fixedDeltaTime)); // turned on the body; its model follows
        }

        void SetAnim(bool walking)
        {
            if (den.animator == null) return;
            if (!string.IsNullOrEmpty(walkBool)) den.animator.SetBool(walkBool, walking);
            if (!string.IsNullOrEmpty(groundBool)) den.animator.SetBool(groundBool, true);
        }

        /// <summary>How close <paramref name="from"/> is to its surface, not to its centre, and where that point is.</summary>
        float Distance(Vector3 from, out Vector3 nearest)
        {
            // With no colliders left, dist stays float.MaxValue, so no ball is ever in reach.
            nearest = transform.position;
            var dist = float.MaxValue;
            for (int i = 0; i < body.Length; i++)
            {
                var col = body[i];
                if (col == null) continue;
                var pt = col.ClosestPoint(from);
                var d = Vector3.Distance(from, pt);
                if (d < dist) { dist = d; nearest = pt; }
            }
            return dist;
        }

        // ===== the rain =====

        void Rain(ENT_Player p)
        {
            ceiling.RemoveAll(g => g == null);
            down.RemoveAll(e => e == null || e.dead);

            // Casts only once every spot is gone, one cast at a time, and at least 5 s after the
            // last one.
            if (ceiling.Count == 0 && !casting && Time.time >= nextCast) StartCoroutine(Cast());
            // nextDrop moves on only when a drop goes ahead, so the first spots found drop at once
            // if the wait is already over.
            if (Time.time < nextDrop || ceiling.Count == 0 || down.Count >= MaxDroppersDown) return;
            nextDrop = Time.time + DropEvery;

            var you = p.transform.position;
            // The integer Range excludes its upper bound, so this gives 2 or 3.
            int count = Random.Range(MinDrop, MaxDrop + 1);
            // The line is checked from half a metre below the marker, along its up, which is the
            // ceiling normal. Spots with no clear line to the player are skipped, so fewer than
            // count may drop.
            foreach (var spot in ceiling.OrderBy(_ => Random.value)
                                        .Where(g => Clear(g.transform.position + g.transform.up * 0.5f, you))
                                        .Take(count).ToList()) // random spots with a clear line to the player; ToList, as Drop removes each one from the list
                Drop(spot);
        }

        IEnumerator Cast()
        {
            casting = true;
            var model = DroppedModel();
            var from = transform.position + Vector3.up * Grow * 0.5f; // from its middle, not its feet
            var deck = new List<Vector3>();
            // 30 / 2.5 gives 12 steps each way: a 25 by 25 grid, trimmed below to the circle.
            int steps = Mathf.CeilToInt(RainRadius / SheetSpacing);
            for (int ix = -steps; ix <= steps; ix++)
                for (int iz = -steps; iz <= steps; iz++)
                {
                    var off = new Vector3(ix, 0f, iz) * SheetSpacing;
                    if (off.magnitude <= RainRadius) deck.Add(from + off);
                }
            int rays = 0;
            if (model != null)
                foreach (var spot in deck.OrderBy(_ => Random.value).ToList())
                {
                    if (ceiling.Count >= MaxDroppers) break;
                    // Counts spots, not rays. Each spot may cast two, and every 30th spot waits a
                    // frame.
                    if (++rays % RaysPerFrame == 0) yield return null;
                    // A dot of 0.7 or more keeps normals within about 45.6 degrees of straight
                    // down.
                    if (!Clear(from, spot) || !World(spot, Vector3.up, CeilingReach, out var hit) || Vector3.Dot(hit.normal, Vector3.down) < CeilingDot) continue; // out of reach, nothing above, or not a ceiling
                    var along = Vector3.ProjectOnPlane(Random.onUnitSphere, hit.normal); // its up the surface normal, turned at random
                    // Its up is the ceiling normal, pointing down, and it sits one body radius off
                    // the surface.
                    var marker = Object.Instantiate(model, hit.point + hit.normal * BodyRadius, Quaternion.LookRotation(along.sqrMagnitude > 0.001f ? along : Vector3.forward, hit.normal), Spawner.Parent(hit.collider.transform));
                    marker.SetActive(true);
                    // posed on its first frame, then held still
                    foreach (var anim in marker.GetComponentsInChildren<Animator>(true)) { anim.Update(0f); anim.enabled = false; }
                    ceiling.Add(marker);
                }
            casting = false;
            nextCast = Time.time + RecastWait;
            ArenaPlugin.Log.LogInfo($"{Title}: the sheet marked {ceiling.Count} ceiling spots ({rays} rays)");
            if (ceiling.Count == 0 && !saidNoCeiling) { saidNoCeiling = true; MapApi.Say($"{Title}: no ceiling within {RainRadius} m, no rain."); }
        }

        /// <summary>Turns one marked spot into a real hopper, at the marker's place and turn, which its
        /// Dropper then throws at the player.</summary>
        void Drop(GameObject model)
        {
            var at = model.transform.position;
            // The marker's up was set to the ceiling normal, so it doubles as the direction off
            // the ceiling.
            var normal = model.transform.up;
            var rot = model.transform.rotation;
            var onto = model.transform.parent;
            ceiling.Remove(model);
            Object.Destroy(model);

            var go = Spawner.Spawn(BasePrefab, at, normal, onto, true);
            // The marker is already destroyed, so a failed spawn still uses up the spot.
            if (go == null) return; // the spot is spent either way
            go.transform.SetPositionAndRotation(at, rot); // the marker's own place and turn
            var ent = go.GetComponent<GameEntity>();
            if (ent is DEN_BasicDenizen mel) mel.active = false;
            if (ent != null) down.Add(ent); // tracked, so its death takes them with it
            go.AddComponent<Dropper>().off = normal;
        }

        /// <summary>
        /// True when nothing in the world lies between a and b.
        /// </summary>
        static bool Clear(Vector3 a, Vector3 b) => !World(a, (b - a).normalized, Vector3.Distance(a, b), out _);

        /// <summary>The nearest hit on the world only, triggers ignored, skipping any entity or the player.</summary>
        static bool World(Vector3 from, Vector3 d, float dist, out RaycastHit hit)
        {
            hit = default;
            bool any = false;
            foreach (var h in Physics.RaycastAll(from, d, dist, ~0, QueryTriggerInteraction.Ignore))
            {
                // RaycastAll gives hits in no set order, so the nearest kept hit is tracked by
                // hand.
                if (h.collider == null || (any && h.distance >= hit.distance)) continue;
                if (h.collider.GetComponentInParent<GameEntity>() != null) continue; // a denizen or the player, wherever that collider sits
                if (h.collider.GetComponentInParent<ENT_Player>() != null) continue;
                hit = h;
                any = true;
            }
            return any;
        }

        /// <summary>
        /// A copy of the hopper prefab, kept under an inactive holder, stripped down to its transforms,
        /// renderers, mesh filters and animators: the model each ceiling marker is cloned from.
        /// </summary>
        static GameObject DroppedModel()
        {
            // Built once and shared by every cast.
            if (droppedModel != null) return droppedModel;
            var prefab = Spawner.Prefab(BasePrefab);
            if (prefab == null) return null;
            // Inactive and kept across loads: the copy under it never runs its Awake, and it
            // survives scene changes.
            if (holder == null) { holder = new GameObject("arena_copper_hopper_prefabs"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
            droppedModel = Object.Instantiate(prefab, holder.transform);
            droppedModel.name = "Copper Hopper Dropper";
            // Scripts go first, in reverse, so later components that may require earlier ones are
            // removed before them. Ones that refuse are skipped.
            foreach (var b in droppedModel.GetComponentsInChildren<MonoBehaviour>(true).Reverse()) try { Object.DestroyImmediate(b); } catch { }
            foreach (var c in droppedModel.GetComponentsInChildren<Component>(true).Reverse())
            {
                if (c == null || c is Transform || c is Renderer || c is MeshFilter || c is Animator) continue;
                try { Object.DestroyImmediate(c); } catch { } // colliders, rigidbodies and the like: a marker needs none
            }
            return droppedModel;
        }

        // ===== the shot =====

        void CheckBalls()
        {
            for (int i = GameEntity.entities.Count - 1; i >= 0; i--)
            {
                // Killing a ball can shrink the list by more than one, so the index is checked
                // again before use.
                if (i >= GameEntity.entities.Count) continue;
                var ball = GameEntity.entities[i];
                if (ball == null || ball.dead || !HopperBall.Is(ball)) continue; // only balls
                var brb = ball.GetComponent<Rigidbody>();
                if (brb == null) continue;
                var shellZone = Distance(ball.transform.position, out var nearest);
                // The reach is the ball's radius plus its travel this step, at least 0.3 m. A ball
                // at 20 m/s with a 0.02 s step reaches 20 * 0.02 * 1.5 = 0.6 m ahead.
                if (shellZone > (ball.transform.lossyScale.x * 0.5f) + Mathf.Max(0.3f, brb.linearVelocity.magnitude * Time.fixedDeltaTime * 1.5f)) continue; // touching its surface, or about to this frame
                var dir = (nearest - ball.transform.position).normalized;   // towards its surface
                // Only the part of its velocity aimed at the surface counts, so a grazing or
                // retreating ball gives 0.
                float speed = Mathf.Max(0f, Vector3.Dot(brb.linearVelocity, dir));
                // A ball of size 2 needs 8 m/s straight in to reach 16 and flip it.
                float force = speed * ball.transform.lossyScale.x;
                if (force < FlipForce) continue; // too soft a hit
                ArenaPlugin.Log.LogInfo($"{Title}: ball hit at {speed:0.#} m/s, size {ball.transform.lossyScale.x:0.#}: force {force:0.#} (needs {FlipForce})");
                Explode(ball);
                // A hard ball while it is already flipped still bursts, but the flip timer is not
                // extended.
                if (!Flipped) Flip();
            }
        }

        void Explode(GameEntity ball)
        {
            CL_CameraControl.Shake.Invoke(ShakeMetres);
            ball.health = 0f;
            ball.Kill("");
        }

        /// <summary>
        /// Throws <paramref name="h"/> off as a loose body, away from <paramref name="from"/>: unparented, on the
        /// dying layer, with a small sphere collider and a rigidbody, its animators playing the hopper's die
        /// clip, and gone after a few seconds.
        /// </summary>
        internal static void ThrowBody(Transform h, Vector3 from, DEN_BasicDenizen hopper)
        {
            h.SetParent(null, true);
            var model = h.gameObject;
            var layer = LayerMask.NameToLayer(hopper != null ? hopper.changeLayerOnDeath : "CreaturePassthrough");
            // NameToLayer gives -1 for an unknown name, and then the layer is left as it was.
            if (layer >= 0) model.layer = layer;
            // Divided by scale so the world radius stays 0.18. At a scale of 7.8 that is about
            // 0.023 locally.
            model.AddComponent<SphereCollider>().radius = BodyRadius / Mathf.Max(0.01f, h.lossyScale.x); // the collider's radius is in local space
            var rb = model.AddComponent<Rigidbody>();
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            var dir = h.position - from;
            dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : Random.onUnitSphere;
            // Biased upward and jittered, so bodies arc out rather than skid along the floor.
            dir = (dir + Vector3.up * 0.6f + Random.insideUnitSphere * 0.4f).normalized;
            rb.linearVelocity = dir * Random.Range(BodyMinSpeed, BodyMaxSpeed);
            rb.angularVelocity = Random.onUnitSphere * Random.Range(8f, 20f);
            if (hopper != null)
            {
                // culling off, so its clip keeps running off screen
                foreach (var anim in model.GetComponentsInChildren<Animator>(true))
                {
                    anim.speed = 1f;
                    anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    if (!string.IsNullOrEmpty(hopper.animWalkingBool)) anim.SetBool(hopper.animWalkingBool, false); // its leg cycle off while flying
                    if (hopper.animDieLayer != -1) anim.SetLayerWeight(hopper.animDieLayer, 1f);
                    anim.SetTrigger(hopper.animDieTrigger);
                }
            }
            Object.Destroy(model, BodyLife);
        }

        // ===== its two halves =====

        void SetShell(bool on)
        {
            if (!on) // shell off: the tags it took off go back on
            {
                // Only tags this class removed are restored, and the list is emptied so they are
                // not added twice.
                foreach (var (tagger, tag) in fleshTags) if (tagger != null) tagger.AddTag(tag);
                fleshTags.Clear();
                return;
            }
            // Tags are recorded as they are removed. A second call while already on finds none and
            // records nothing.
            foreach (var t in GetComponentsInChildren<ObjectTagger>(true))
                foreach (var tag in FleshTags)
                    if (t.HasTag(tag)) { fleshTags.Add((t, tag)); t.RemoveTag(tag); }
            ArenaPlugin.Log.LogInfo($"{Title}: shell on, took off {fleshTags.Count} flesh tags");
        }

        void Flip()
        {
            flippedUntil = Time.time + FlipTime;
            // The bar shows the stun until the same moment the flip ends.
            HpBars.Stun(den, flippedUntil);
            SetShell(false);
            ShowShield(false);
            SetAnim(false); // nothing left telling it to walk; its own death layer/trigger is what shows it lying down
            if (den.animator != null)
            {
                if (den.animDieLayer != -1) den.animator.SetLayerWeight(den.animDieLayer, 1f);
                den.animator.SetTrigger(den.animDieTrigger);
            }
            try { den.clipHandler?.PlaySound(den.dieSoundID); } catch { } // the same cue its own death uses
            CL_CameraControl.Shake.Invoke(0.08f);
            BigText.Show("FLIPPED!", 60, "6fbf8f");
            ArenaPlugin.Log.LogInfo($"{Title}: flipped");
        }

        void ShowShield(bool on)
        {
            if (on) HpBars.Style(den, null, 1, 1, Armour.GoldColor);
            else HpBars.Style(den, null, -1, 0);
        }

        void GetUp()
        {
            flippedUntil = -1f;
            SetShell(true);
            ShowShield(true);

            if (den.animator != null)
            {
                // Rebind resets the whole animator, including the die layer's weight and any
                // trigger left set.
                den.animator.Rebind(); // its die layer's weight back to the default
                den.animator.Update(0f);
                SetAnim(false); // back to its stop state until it walks again
            }
            CL_CameraControl.Shake.Invoke(0.05f);
            try { den.clipHandler?.PlaySound(den.barkSoundID); } catch { }
            ArenaPlugin.Log.LogInfo($"{Title}: back on his feet, {den.health:0.#} HP");
        }

        // ===== its tint, on its renderers only: a property block, so the shared material is untouched =====

        void Tint()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                var m = r.sharedMaterial;
                if (m == null) continue;
                var prop = TintProps.FirstOrDefault(m.HasProperty);
                if (prop == null) { ArenaPlugin.Log.LogWarning($"{Title}: shader '{m.shader?.name}' has no colour to tint"); continue; }
                var mpb = new MaterialPropertyBlock();
                // Reads the existing block first so other per-renderer values are kept. The shared
                // material is left as it is.
                r.GetPropertyBlock(mpb);
                // Component-wise multiply: white becomes exactly RustyGreen, and darker colours
                // get darker still.
                mpb.SetColor(prop, m.GetColor(prop) * RustyGreen);
                r.SetPropertyBlock(mpb);
            }
        }

        // ===== its core: only hurt while it is lying down =====

        static bool DamagePrefix(DEN_Hopper __instance, Damageable.DamageInfo info, ref bool __result)
        {
            var core = __instance.GetComponent<CopperHopper>();
            // Returning true runs the hopper's own Damage as normal.
            if (core == null || core.Flipped || __instance.dead) return true; // not it, flipped, or already dead: a normal hit

            // A zero position is taken to mean none was given, so the clank plays at the body
            // instead.
            Armour.Clank(info != null && info.position != Vector3.zero ? info.position : __instance.transform.position);
            ArmourFx.Shine(__instance);
            ArmourFx.Shake(__instance);
            // Returning false skips the original Damage, so the hit reports false and costs no
            // health.
            __result = false; // the hit deals it nothing
            return false;
        }

        /// <summary>
        /// Clears the hurt trigger a hit left set on it, so its hurt clip does not play.
        /// </summary>
        static void DamagePostfix(DEN_Hopper __instance)
        {
            // Harmony runs this even when the prefix skipped the original.
            if (__instance.animator == null || __instance.dead || __instance.GetComponent<CopperHopper>() == null) return;
            __instance.animator.ResetTrigger(__instance.animHurtTrigger);
        }

        void Died()
        {
            // FixedUpdate calls this on every step after death, so the clean-up runs only once.
            if (announcedDeath) return;
            announcedDeath = true;
            ShowShield(false);
            StopAllCoroutines(); // so a rain that was mid-cast cannot rebuild the ceiling under the clean-up below
            ClearCeiling();
            // A drop past the MaxDroppersDown check can add up to 3 while 11 are down, so this may
            // hold 14.
            foreach (var e in down)
                if (e != null && !e.dead) { e.health = 0f; e.Kill(""); } // whatever it dropped, still alive
            down.Clear();
            BigText.Show("VICTORY!!", 90);
            ArenaPlugin.Log.LogInfo($"{Title}: dead");
        }

        /// <summary>
        /// Markers are scene objects of their own and would outlive it.
        /// </summary>
        void OnDestroy() => ClearCeiling();

        void ClearCeiling()
        {
            foreach (var g in ceiling) if (g != null) Object.Destroy(g);
            ceiling.Clear();
        }
    }
}
