/*
 * Builds and drives the Teen Barnacle that comes with the Barnacle Mother. Spawn scales a small
 * barnacle prefab up to the asked size and adds this component, whose Setup registers the barnacle
 * and its tongues in static tables, grows the roots and tints the meshes. Each frame the
 * barnacle's update is routed through Tick, which runs After: a root the game starts shooting gets
 * its own wall point from Shoot, is pulled to that point while retracted, and once latched buds a
 * small barnacle whose tongues AddBaby records. Cut stops a root's regrowth, and OnDestroy takes
 * the teen back out of the shared tables.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix
{
    // A Teen Barnacle that comes with the Barnacle Mother: a big barnacle on the wall
    // with three roots. Roots that are shot grow their babies back while it is alive;
    // a cut one stays dead.
    internal class MotherTeen : MonoBehaviour
    {
        public const string Title = "Teen Barnacle";

        /// <summary>
        /// Health, Blasts and HammerHits go to SetToughness; RootHealth goes to each tongue.
        /// </summary>
        private const float Health = 100;
        private const float Blasts = 2;
        private const float HammerHits = 100;
        private const float RootHealth = 5;
        private const int Roots = 3;
        private const float Thickness = 1.5f;
        /// <summary>
        /// Both the tongues' scan distance and the length of the rays Shoot casts.
        /// </summary>
        private const float Reach = 14;
        private const float MinOut = 2;
        private const float Apart = 2.5f;
        private const float ShotSpeed = 40;
        /// <summary>
        /// Seconds between a baby dying and the next one budding on the same root.
        /// </summary>
        private const float BabyEvery = 60;

        private const string PurpleHex = "b366ff";
        private static readonly Color Purple = new Color(0.70f, 0.40f, 1.00f);
        private const float BodyTint = 0.30f;
        private const float RootTint = 0.70f;

        private MotherBarnacle mother;
        private DEN_Barnacle den;
        private Barnacle_Tongue_Interface_Module_Basic tongues;
        private float size;
        /// <summary>
        /// Per-teen state, keyed by each of this barnacle's tongues that has a transform.
        /// </summary>
        private readonly Dictionary<Barnacle_Tongue_Basic, Root> roots = new Dictionary<Barnacle_Tongue_Basic, Root>();
        /// <summary>
        /// Shared by every teen: owners maps a tongue back to its teen for Cut, teens maps a
        /// barnacle to its component for Tick.
        /// </summary>
        private static readonly Dictionary<Barnacle_Tongue_Basic, MotherTeen> owners = new Dictionary<Barnacle_Tongue_Basic, MotherTeen>();
        private static readonly Dictionary<DEN_Barnacle, MotherTeen> teens = new Dictionary<DEN_Barnacle, MotherTeen>();

        // The babies' tongues, each with the tongue module it belongs to.
        private static readonly Dictionary<Barnacle_Tongue_Basic, Barnacle_Tongue_Interface_Module_Basic> babyTongues = new Dictionary<Barnacle_Tongue_Basic, Barnacle_Tongue_Interface_Module_Basic>();

        /// <summary>
        /// A live view of the registered barnacles, not a copy.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<DEN_Barnacle> All => teens.Keys;

        internal static bool Owns(Barnacle_Tongue_Basic t) { return t != null && owners.ContainsKey(t); }

        // Is this tongue one of a baby's?
        internal static bool IsBaby(Barnacle_Tongue_Basic t) { return t != null && babyTongues.ContainsKey(t); }

        internal static bool BabyGrabs(Barnacle_Tongue_Basic t)
        {
            // The tongue must already be in babyTongues (check with IsBaby), or the indexer
            // throws; this returns false when the stored module is null or the tongue has no
            // transform.
            if (!(babyTongues[t] is Barnacle_Tongue_Interface_Module_Basic m) || !t.tongue) return false;
            // The tongue counts as grabbing when the line to its reach point hits nothing on the
            // player mask, or when the first thing it hits belongs to a player.
            if (!Physics.Linecast(t.tongue.position, t.GetReachPosition(), out RaycastHit h, m.playerMask)) return true;
            return h.collider.GetComponentInParent<ENT_Player>() != null;
        }

        // Notes a baby's tongues, dropping those of babies that are gone.
        private static void AddBaby(GameObject go)
        {
            var teen = go ? go.GetComponentInChildren<DEN_Barnacle>() : null;
            // Returns early, with nothing recorded, for a null object or a barnacle with no basic
            // tongue module.
            if (!(teen?.tongueInterface is Barnacle_Tongue_Interface_Module_Basic m) || m.tongues == null) return;
            var stale = new List<Barnacle_Tongue_Basic>();
            foreach (var kv in babyTongues)
                if (kv.Value == null || kv.Key?.tongue == null) stale.Add(kv.Key);
            foreach (var k in stale) babyTongues.Remove(k);
            foreach (var t in m.tongues) if (t != null) babyTongues[t] = m;
        }

        // Puts a Teen Barnacle on the wall at the given point, at the size asked for.
        public static GameObject Spawn(MotherBarnacle mother, Vector3 at, Vector3 normal, Vector3 up, float size, Transform parent)
        {
            var prefab = Spawner.Prefab("Denizen_Barnacle_Small");
            if (prefab == null) return null;
            var go = Spawner.Spawn(prefab, at, normal, parent, false);
            if (go == null) return null;
            go.name = Title;
            // Scaled up from the small barnacle.
            float scale = size / Mathf.Max(Spawner.Width(go), 0.05f);
            go.transform.localScale *= scale;
            MotherBarnacle.CenterOn(go, at, normal);
            go.AddComponent<MotherTeen>().Setup(mother, size);
            ArenaPlugin.Log.LogInfo($"{Title}: {size:0.#} m across at {at}");
            return go;
        }

        private void Setup(MotherBarnacle m, float s)
        {
            mother = m;
            size = s;
            den = GetComponent<DEN_Barnacle>();
            tongues = den?.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
            // Without registration, Tick returns false for this barnacle, so it runs as a plain
            // one.
            if (den == null || tongues == null) { ArenaPlugin.Log.LogWarning($"{Title}: the barnacle has no tongues."); return; }
            teens[den] = this;
            MotherBarnacle.SetToughness(den, Health, Blasts, HammerHits);
            // Long enough to reach the wall.
            tongues.scanDistance = Reach;
            MotherBarnacle.GrowTongues(tongues, Roots, transform, Title);
            int n = 0;
            foreach (var t in tongues.tongues)
            {
                if (t?.tongue == null) continue;
                owners[t] = this;
                // only the first three roots bud; any past those start out cut
                roots[t] = new Root { cut = n++ >= Roots };
                MotherBarnacle.SetTongueHealth(t, RootHealth);
            }
            HpBars.Track(den, Title, false, PurpleHex);
            HpBars.Style(den, Purple);
            // a little purple in the barnacle's whole colour, a bit more in its roots
            foreach (var r in GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // A renderer belongs to a root when it sits anywhere under a tongue's transform.
                bool inRoot = tongues.tongues.Any(x => x?.tongue != null && r.transform.IsChildOf(x.tongue));
                foreach (var mat in r.materials)
                    foreach (var p in new[] { "_Color", "_BaseColor", "_MainColor", "_Tint" })
                        if (mat != null && mat.HasProperty(p))
                        {
                            var c = mat.GetColor(p);
                            // The colour moves toward purple and keeps its alpha; white goes to
                            // (0.91, 0.82, 1) on the body and (0.79, 0.58, 1) on a root.
                            mat.SetColor(p, Color.Lerp(c, new Color(Purple.r, Purple.g, Purple.b, c.a), inRoot ? RootTint : BodyTint));
                        }
            }
        }

        private void OnDestroy()
        {
            // Clears the shared tables so they no longer point at this destroyed teen.
            if (den != null) teens.Remove(den);
            foreach (var t in roots.Keys) owners.Remove(t);
            foreach (var r in roots.Values) MotherBarnacle.DropSign(ref r.sign);
        }

        // Runs the teen's own update for a barnacle; false if it is not a teen.
        internal static bool Tick(DEN_Barnacle b)
        {
            // False for any barnacle that is not a teen, so the caller can handle it normally; an
            // exception is logged and still returns true.
            if (b == null || !teens.TryGetValue(b, out var teen) || teen == null) return false;
            try { teen.After(); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"{Title}: {e.Message}"); }
            return true;
        }

        // A root cut off: its bud will not grow back.
        internal static void Cut(Barnacle_Tongue_Basic t)
        {
            if (t == null || !owners.TryGetValue(t, out var teen) || teen == null) return;
            var r = teen.roots[t];
            // Only a root that was shot and is not yet cut changes; cutting a root that never
            // picked a wall point does nothing.
            if (r.cut || !r.shot) return;
            r.cut = true;
            MotherBarnacle.DropSign(ref r.sign);
            ArenaPlugin.Log.LogInfo($"{Title}: a root cut; its baby won't grow back");
        }

        private void After()
        {
            foreach (var kv in roots)
            {
                var root = kv.Key;
                var r = kv.Value;

                MotherBarnacle.FitTentacle(root, Thickness, out _);

                // The countdown over a root whose baby is gone.
                float cool = r.babyDied + BabyEvery - Time.time;
                bool bud = !den.dead && !r.cut && r.shot && r.hadBaby
                    && (r.baby == null || r.baby.dead)
                    && mother != null && mother.Respawns && cool > 0;
                MotherBarnacle.Countdown(ref r.sign, r.point + r.normal * 1.2f,
                    bud ? $"baby in {Mathf.CeilToInt(cool)}s" : null, BodyTint, transform.parent);

                // The countdown above still updates for a dead barnacle or cut root, but nothing
                // shoots or buds.
                if (den.dead || r.cut) continue;
                var st = root.GetState();
                // When the game starts shooting, Shoot replaces its target; if none of its tries
                // succeeds, shot stays false and the root neither pulls nor buds.
                if (st == Barnacle_Tongue_Core.TongueState.Shooting) { r.shot = false; Shoot(root, r); }
                else if (r.shot && st == Barnacle_Tongue_Core.TongueState.Retracted)
                {
                    MotherBarnacle.reachTime.Invoke(root) = 999;
                    // Until it latches, the reach point moves 40 m/s toward the wall point, about
                    // 0.67 m per frame at 60 fps.
                    if (!root.HasLatched()) MotherBarnacle.reachPoint.Invoke(root) =
                        Vector3.MoveTowards(MotherBarnacle.reachPoint.Invoke(root), r.point, ShotSpeed * Time.deltaTime);
                    else if (r.baby == null || r.baby.dead)
                    {
                        // A baby that died starts the wait for the next one.
                        if (r.baby != null) { r.baby = null; r.babyDied = Time.time; }
                        // The first baby buds at once; later ones wait 60 s from babyDied, which
                        // is the death time or, if the spawn failed, the time of that try.
                        if (mother != null && mother.Respawns && (!r.hadBaby || Time.time >= r.babyDied + BabyEvery))
                        {
                            // A small barnacle at the root's tip.
                            var baby = Spawner.Spawn("Denizen_Barnacle_Small", r.point, r.normal, transform.parent, false);
                            if (baby != null) MotherBarnacle.CenterOn(baby, r.point, r.normal);
                            // Null when the spawn failed, so the next pass treats the root as
                            // having no baby.
                            r.baby = baby?.GetComponentInChildren<GameEntity>();
                            AddBaby(baby);
                            r.hadBaby = true;
                            r.babyDied = Time.time;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Up to 16 random tries, each ray re-rolled until it lies within about 78° of the
        /// barnacle's forward (dot ≥ 0.2); a try is skipped if it misses, hits an entity, lands
        /// closer than size/2 + 2 to the centre (5 m for a 6 m teen) or within 2.5 m of another
        /// shot root.
        /// </summary>
        private void Shoot(Barnacle_Tongue_Basic t, Root r)
        {
            var from = t.tongue.position;
            // A random spot in reach in front of it, so it can go into a hole in the wall.
            for (int i = 0; i < 16; i++)
            {
                Vector3 dir = Random.onUnitSphere;
                while (Vector3.Dot(dir, transform.forward) < 0.2f) dir = Random.onUnitSphere;
                if (!MotherBarnacle.FirstHit(transform, from, dir, Reach, tongues.hitMask, null, out RaycastHit hit)) continue;
                if (hit.collider.GetComponentInParent<GameEntity>() != null) continue;
                if (Vector3.Distance(hit.point, transform.position) < size / 2 + MinOut) continue;
                // Not where another root already is.
                if (roots.Values.Any(o => o != r && o.shot && Vector3.Distance(o.point, hit.point) < Apart)) continue;
                // Success stores the wall point, aims the tongue at it and extends it.
                r.point = hit.point; r.normal = hit.normal;
                r.shot = true;
                MotherBarnacle.targetFound.Invoke(t) = true;
                MotherBarnacle.wanderTarget.Invoke(t) = false;
                MotherBarnacle.aimPoint.Invoke(t) = hit.point;
                t.Extend();
                MotherBarnacle.reachTime.Invoke(t) = 999;
                return;
            }
        }

        /// <summary>
        /// One root's state: its wall point and normal, whether it was shot or cut, the current
        /// baby, and babyDied, the time of the last bud or death.
        /// </summary>
        private class Root
        {
            public Vector3 point, normal;
            public bool shot;
            public bool cut;
            public bool hadBaby;
            public GameEntity baby;
            public float babyDied;
            public GallerySign sign;
        }
    }
}
