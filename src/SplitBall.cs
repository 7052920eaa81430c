using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    // Split Ball: a sized Hopper Ball that breaks as it dies. Size 6xl -> 3xl -> l -> s:
    // each death pops two of the next size apart, and dying at size s leaves three vanilla
    // Hoppers instead. The giant variant doesn't split: it has GiantHp, and its first kill
    // of the run drops a shield. "Split Ball" splits; "Ball" doesn't.
    internal class SplitBall : MonoBehaviour
    {
        /// <summary>
        /// Both ids are entries in Spawner.Own: Id runs a splitting family and GiantId a
        /// non-splitting one.
        /// </summary>
        public const string Id = "arenamini_split_ball";
        public const string GiantId = "arenamini_giant_ball";
        public const string Title = "Hopper Ball";
        public const string Vanilla = "Denizen_Hopper";
        private class Gen
        {
            public SizedMobs.Size size;
            public float hp;
        }

        /// <summary>
        /// The index is the generation: 0 is the biggest size, and each death moves one step down.
        /// First() throws while the type initialises if SizedMobs.Sizes lacks any of these ids.
        /// </summary>
        private static readonly Gen[] Gens = new Gen[]
        {
            new Gen { size = SizedMobs.Sizes.First(s => s.id == "6xl"), hp = 75f },
            new Gen { size = SizedMobs.Sizes.First(s => s.id == "3xl"), hp = 50f },
            new Gen { size = SizedMobs.Sizes.First(s => s.id == "l"),   hp = 25f },
            new Gen { size = SizedMobs.Sizes.First(s => s.id == "s"),   hp = 5f },
        };
        /// <summary>
        /// Generations below this index, so 6xl and 3xl.
        /// </summary>
        private const int BrainGens = 2;           // the sizes that get the big ball's behaviour
        private const float GiantHp = 100f;
        private const float Radius = 0.5f;         // unit ball at scale 1
        private const float CastShrink = 0.9f;     // the space-finder casts a slightly smaller sphere
        private const float LowNormal = 0.4f;      // the floor under the spot must face up at least this much
        private const float DropHigh = 25f;        // the highest drop tested
        private const float DropLow = 8f;          // a drop this high is good enough to take at once
        private const int DropTries = 12;          // candidates tested per ring
        private const float DropNearFloor = 3f;    // how close the floor must be to the player's feet
        private const float PopSpeed = 6f;         // the split's sideways pop
        private const float PopUp = 5f;
        private const int HoppersEach = 3;
        private const float HopperPop = 4f;
        private const int MaxPopped = 20;          // oldest of the popped hoppers go first
        private static readonly float[] DropRings = { 8f, 11f, 14f, 18f, 22f }; // widening out around the player

        /// <summary>
        /// Set by every ball death in any family, so it holds the most recent one.
        /// </summary>
        public static Vector3 LastDeath { get; private set; }

        private GameEntity ent;
        private Family family;
        private int gen;
        private float Size => Gens[gen].size.mult;

        private static Vector3 Flat(Vector3 v) => Vector3.ProjectOnPlane(v, Vector3.up);

        public static void Register()
        {
            Spawner.Own[Id] = () => SpawnLooked(true);
            Spawner.Own[GiantId] = () => SpawnLooked(false);
        }

        private static void SpawnLooked(bool splits)
        {
            if (!Spawner.LookPoint(out var hit)) { MapApi.Say("Look at a surface to call it to (within 100 m)."); return; }
            var go = SizedMobs.Make(Spawner.Prefab("Denizen_Hopper_Ball"), Title, Gens[0].size, hit.point, hit.normal, Spawner.Parent(hit.collider.transform), true);
            if (go == null) { MapApi.Say("The hopper ball isn't ready yet: try again in a second."); return; }
            var family = new GameObject("arena_split_ball_family").AddComponent<Family>();
            family.splits = splits;
            var ball = Setup(go, 0, family);
            HpBars.Track(ball.ent, Gens[0].size.id.ToUpperInvariant() + " Hopper Ball", true, Gens[0].size.color);
            MapApi.Say(splits ? "Split the ball!" : "Crack the ball!");
        }

        public static GameObject SpawnDrop(Transform parent, bool splits)
        {
            if (!DropSpot(out var at)) { return null; }
            // Scaled the way the visual is nudged: the whole thing comes down from above the spot.
            Vector3 nudge = Vector3.up * (1f + (Gens[0].size.mult - 1f) * 0.5f);
            var go = SizedMobs.Make(Spawner.Prefab("Denizen_Hopper_Ball"), Title, Gens[0].size, at - nudge, Vector3.up, parent, true);
            if (go == null) { return null; }
            var family = new GameObject("arena_split_ball_family").AddComponent<Family>();
            family.quiet = true;                       // no VICTORY text for the drop
            family.splits = splits;
            var ball = Setup(go, 0, family);
            HpBars.Track(ball.ent, Gens[0].size.id.ToUpperInvariant() + " Hopper Ball", true, Gens[0].size.color);
            BigBall.Attach(go).DropIn();
            // Let it fall.
            var body = go.GetComponent<Rigidbody>();
            if (body != null) { body.isKinematic = false; body.useGravity = true; }
            ArenaPlugin.Log.LogInfo($"Split ball: drops in from {at}");
            return family.gameObject;
        }

        /// <summary>
        /// This is the earliest-added ball still listed, or null once all balls are gone. It
        /// assumes the object carries a Family.
        /// </summary>
        public static GameEntity Boss(GameObject family)
            => family.GetComponent<Family>().balls.FirstOrDefault();

        public static void EndFamily(GameObject family)
        {
            if (family != null) { family.GetComponent<Family>()?.ClearAll(); }
        }

        // A free spot for the ball on rings around the player: clear of props, in sight of
        // the player, over a walkable floor near the player's feet, with room around it. The
        // one with the most headroom above wins; the first with at least DropLow is taken.
        private static bool DropSpot(out Vector3 at)
        {
            at = default;
            ENT_Player player = ENT_Player.playerObject;
            if (player == null) { return false; }
            // r is the ball's world radius and rad the cast radius. For example, a mult of 4 gives
            // r = 2 and rad = 1.8.
            float r = Radius * Gens[0].size.mult, rad = r * CastShrink;
            Vector3 p = player.transform.position;
            // The capsule's bottom: the player's feet.
            float feet = player.cCon != null ? player.cCon.bounds.min.y : p.y;

            float best = 0f;
            foreach (float ring in DropRings)
                for (int i = 0; i < DropTries; i++)
                {
                    Vector3 horiz = Quaternion.Euler(0, UnityEngine.Random.Range(0f, 360f), 0) * Vector3.forward * ring;
                    // The candidate centre sits one radius plus half a unit above the player's
                    // feet.
                    var start = new Vector3(p.x + horiz.x, feet + r + 0.5f, p.z + horiz.z);
                    // The sight ray runs from the player's position and is only as long as the
                    // horizontal distance.
                    if (Busy(start, rad) || RayHits(p, start - p, horiz.magnitude)) { continue; } // blocked, or out of the player's sight
                    // A walkable floor must be right below the start.
                    if (!Sweep(start, rad, Vector3.down, 6f, out var d) || d.normal.y < LowNormal) { continue; }
                    // The thinner cast sphere hits the floor r - rad later than the real ball
                    // would, so the centre is raised by that gap. For example, r 2, rad 1.8 and a
                    // hit at 1.5 put the centre 1.3 below the start.
                    Vector3 center = start + Vector3.down * (d.distance - (r - rad));
                    // center.y - r is the ball's lowest point.
                    if (Mathf.Abs(center.y - r - feet) > DropNearFloor) { continue; }              // not on the floor you're standing on
                    bool room = true;
                    // Eight horizontal rays, 45 degrees apart, each just short of r.
                    for (int k = 0; k < 8 && room; k++)
                        room = !RayHits(center, Quaternion.Euler(0, k * 45f, 0) * Vector3.forward, r * 0.98f); // room all around
                    if (!room) { continue; }
                    float high = DropHigh;
                    // Headroom is the ceiling distance less a 0.5 margin. With no ceiling within
                    // DropHigh it stays DropHigh, which is at least DropLow, so the spot is taken
                    // at once. A ceiling closer than 0.5 gives no positive headroom, and such a
                    // spot never wins.
                    if (Sweep(center, rad, Vector3.up, DropHigh, out var u)) { high = u.distance - 0.5f; }
                    // Only a strictly higher spot replaces the current best, so on a tie the
                    // earlier one stays.
                    if (high <= best) { continue; }
                    best = high;
                    at = center + Vector3.up * high;
                    if (high >= DropLow) { return true; }
                }
            // This is false when no candidate had positive headroom, and then at stays default.
            return best > 0f;
        }

        private static bool World(Collider c) => c != null
            && c.GetComponentInParent<GameEntity>() == null
            && c.GetComponentInParent<ENT_Player>() == null;       // mobs and the player never count

        // Sphere or ray, anything solid in the world counts.
        private static bool Busy(Vector3 at, float r)
        {
            // All layers are tested and triggers are skipped.
            var cols = Physics.OverlapSphere(at, r, ~0, QueryTriggerInteraction.Ignore);
            foreach (var c in cols) { if (World(c)) { return true; } }
            return false;
        }
        private static bool RayHits(Vector3 from, Vector3 d, float dist)
        {
            // RaycastAll rather than Raycast: a mob or the player in front must not hide a wall
            // behind it.
            var hits = Physics.RaycastAll(from, d.normalized, dist, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits) { if (World(h.collider)) { return true; } }
            return false;
        }
        private static bool Sweep(Vector3 from, float r, Vector3 d, float dist, out RaycastHit hit)
        {
            hit = default;
            float best = float.MaxValue;
            // SphereCastAll returns its hits in no set order, so the nearest world hit is searched
            // for.
            var hits = Physics.SphereCastAll(from, r, d, dist, ~0, QueryTriggerInteraction.Ignore);
            foreach (var h in hits)
                if (h.distance > 0f && h.distance < best && World(h.collider)) { hit = h; best = h.distance; } // distance 0: centre already inside a wall
            return best < float.MaxValue;
        }
        // Health by size, the player as target, the big ball's behaviour for the biggest
        // sizes, and the split logic on death.
        private static SplitBall Setup(GameObject go, int gen, Family family)
        {
            var sb = go.AddComponent<SplitBall>();
            sb.gen = gen; sb.family = family;
            sb.ent = go.GetComponent<GameEntity>();
            sb.ent.maxHealth = sb.ent.health = family.splits ? Gens[gen].hp : GiantHp; // 75/50/25/5 for the split run, GiantHp for the giant
            // Every ball is listed here from setup until its death, which removes it.
            family.balls.Add(sb.ent);
            Mass.Immune(sb.ent, true);
            var ball = go.GetComponent<HopperBall.Ball>();
            if (ball != null)
                AccessTools.PropertySetter(typeof(HopperBall.Ball), nameof(HopperBall.Ball.Locked)).Invoke(ball, new object[] { true });
            if (sb.ent is DEN_BasicDenizen brain && ENT_Player.playerObject != null)
                brain.target = ENT_Player.playerObject.transform;
            if (gen < BrainGens) { BigBall.Attach(go); }
            if (gen == 0) { go.AddComponent<BallPlates>(); } // only the first ball
            if (!family.splits) { BigBall.Attach(go).MakeGiant(); }
            return sb;
        }

        // A ball that went from alive to dead is processed once.
        private void FixedUpdate()
        {
            // Died clears ent, so a dead ball is handled once even while its object still exists.
            if (ent != null && ent.dead) { Died(); }
        }

        private void Died()
        {
            var body = ent;
            ent = null; // never process twice (the destroy below can land a frame late)
            Vector3 pos = transform.position;
            LastDeath = pos;
            if (gen == 0)
            {
                // When the first, biggest ball dies, all popped fodder dies with it.
                family.KillFodder();
            }
            if (gen == 0 && !family.splits)
            {
                // A win is recorded on every giant kill, but the shield drops only on the first
                // kill this run.
                Save.BossBeaten(GiantId);
                if (Save.FirstThisRun(GiantId)) { Shield.Drop(pos, transform.parent); }
            }
            if (family.splits)
            {
                // The last size leaves hoppers and every other size splits. The giant does
                // neither.
                if (gen < Gens.Length - 1) { Split(pos); } else { DropHoppers(pos); }
            }
            if (body.gibAsset != null)
                UnityEngine.Object.Instantiate(body.gibAsset, pos, transform.rotation, transform.parent);
            CL_CameraControl.Shake(0.02f + 0.015f * Size); // a camera kick, smaller for smaller balls
            // The ball must leave the list before Destroy: a destroyed ball still listed would
            // read as null in Family.Update, and that ends the run without a win.
            family.balls.Remove(body);
            ArenaPlugin.Log.LogInfo($"Split ball: {Gens[gen].size.id} dead, {family.balls.Count} balls and {family.hoppers.Count} hoppers left");
            Destroy(gameObject);
        }

        // Two of the next size, side by side across the line to the player, popped apart
        // and up.
        private void Split(Vector3 at)
        {
            var next = Gens[gen + 1].size;
            // The offset is half the size drop, applied to each side. For example, going from mult
            // 4 to mult 2 gives 1 unit to each side.
            float lead = Mathf.Max(0f, Size - next.mult) * 0.5f;
            var player = ENT_Player.playerObject;
            Vector3 aim = player != null ? Flat(player.transform.position - at) : Vector3.forward;
            // Cross(up, aim) is horizontal and square to the aim. When the player is nearly
            // straight above or below, the aim is too short, so forward is used instead.
            Vector3 side = Vector3.Cross(Vector3.up, aim.sqrMagnitude > 0.01f ? aim.normalized : Vector3.forward); // left, when aiming up
            Vector3 nudge = Vector3.up * (1f + (next.mult - 1f) * 0.5f);
            // side_i takes the values -1 and +1, which mirrors the two children.
            for (int side_i = -1; side_i <= 1; side_i += 2)
            {
                var go = SizedMobs.Make(Spawner.Prefab("Denizen_Hopper_Ball"), Title, next,
                    at + side * side_i * lead - nudge, Vector3.up, transform.parent, true);
                // A failed spawn only leaves the run one ball short.
                if (go == null) { continue; }
                Setup(go, gen + 1, family);
                var body = go.GetComponent<Rigidbody>();
                if (body != null) { body.isKinematic = false; body.useGravity = true; body.linearVelocity = side * side_i * PopSpeed + Vector3.up * PopUp; }
            }
        }

        internal void PopHopper(Vector3 at, Vector3 fly)
        {
            if (family == null) { return; }
            // Pruning first means the cap below counts live fodder only.
            family.fodder.RemoveAll(h => h == null || h.dead); // killed by the player or blown apart already
            var go = Spawner.Spawn(Vanilla, at - Vector3.up, Vector3.up, transform.parent, true);
            if (go == null) { return; }
            if (go.GetComponent<GameEntity>() is GameEntity h) { family.fodder.Add(h); }
            // The oldest is at index 0. It is dropped from the list even when Kill throws.
            while (family.fodder.Count > MaxPopped)
            {
                // Kill can throw; a failure there must not stop the cap.
                try { family.fodder[0].Kill(""); } catch (Exception ex) { ArenaPlugin.Log.LogWarning($"Split ball: couldn't kill {family.fodder[0].name}: {ex.Message}"); }
                family.fodder.RemoveAt(0);
            }
            // This covers the new hopper's colliders, inactive ones included.
            foreach (var own in GetComponents<Collider>()) // the parent's own colliders
                foreach (var c in go.GetComponentsInChildren<Collider>(true))
                    Physics.IgnoreCollision(own, c); // no kicking our own mobs apart mid-sprout
            var rb = go.GetComponent<Rigidbody>();
            if (rb != null) { rb.linearVelocity = fly; }
        }

        private void DropHoppers(Vector3 at)
        {
            for (int i = 0; i < HoppersEach; i++)
            {
                // The hoppers are spaced 360 / HoppersEach apart, 120 degrees for three, each
                // turned by a random 0 to 60 degrees.
                Vector3 dir = Quaternion.Euler(0, i * 360f / HoppersEach + UnityEngine.Random.Range(0f, 60f), 0) * Vector3.forward;
                var go = Spawner.Spawn(Vanilla, at + dir * 0.3f - Vector3.up, Vector3.up, transform.parent, true);
                if (go == null) { continue; }
                if (go.GetComponent<GameEntity>() is GameEntity h) { family.hoppers.Add(h); } // the win waits on these too
                var rb = go.GetComponent<Rigidbody>();
                if (rb != null) { rb.linearVelocity = dir * HopperPop + Vector3.up * 4f; }
            }
        }

        // One per spawned ball run: its balls, the hoppers the last size leaves, and the
        // popped fodder. The run is won when all balls and hoppers are dead.
        private class Family : MonoBehaviour
        {
            public bool quiet;       // no VICTORY text
            public bool splits;      // split run or giant
            public void KillFodder()
            {
                foreach (var f in fodder) { if (f != null && !f.dead) { try { f.Kill(""); } catch (Exception ex) { ArenaPlugin.Log.LogWarning($"Split ball: couldn't kill {f.name}: {ex.Message}"); } } } // Kill can throw on an entity that's already gone
                fodder.Clear();
            }
            // Drop the whole run: balls, hoppers, fodder and the family's own object.
            public void ClearAll()
            {
                // Destroy is deferred to the end of the frame, so the lists are still valid while
                // this loop walks them.
                foreach (var e in balls.Concat(hoppers).Concat(fodder)) { if (e != null) { Destroy(e.gameObject); } }
                Destroy(gameObject);
            }
            private void Update()
            {
                // This ends the run without VICTORY and kills the fodder. The hoppers are left
                // alone.
                if (balls.Any(b => b == null)) { KillFodder(); Destroy(gameObject); return; } // a ball was destroyed from outside: end the run
                hoppers.RemoveAll(h => h == null || h.dead);
                // A ball is added at setup, so a new family never wins before its first frame.
                if (balls.Count > 0 || hoppers.Count > 0) { return; }
                if (!quiet) { BigText.Show("VICTORY!!", 90, null); }
                ArenaPlugin.Log.LogInfo("Split ball: all dead");
                Destroy(gameObject);
            }
            public readonly List<GameEntity> balls = new List<GameEntity>();
            public readonly List<GameEntity> hoppers = new List<GameEntity>();
            public readonly List<GameEntity> fodder = new List<GameEntity>();
        }
    }
}
