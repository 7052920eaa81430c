using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>Arena console spawning: any GAME creature by prefab name, plus bosses and mini-bosses.</summary>
    internal static class Spawner
    {
        /// <summary>Prefabs we instantiate locally, kept so clearenemies can remove them.</summary>
        private static readonly List<GameObject> made = new List<GameObject>();

        /// <summary>Our own commands, matched before the game's spawnentity list.</summary>
        internal static readonly Dictionary<string, System.Action> Own = new Dictionary<string, System.Action>
        {
            ["arenaboss_barnacle_mother"] = () => SpawnMother(),
            ["arenamini_bloodbug_mother"] = () => SpawnBloodbugMother(),
        };

        /// <summary>Patches the game's own spawn routine and registers the commands.</summary>
        public static void Register()
        {
            var harmony = new Harmony("rentenex.quamenix.bosses");
            MotherBarnacle.Patch(harmony);

            // Our ids in a spawnentity request are consumed here; anything else is forwarded unchanged.
            harmony.Patch(AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.SpawnEntity)),
                prefix: new HarmonyMethod(typeof(Spawner), nameof(SpawnEntityPrefix)));

            ArenaConsole.Add("spawnenemy", args =>
            {
                if (args.Length == 0) { MapApi.Say("spawnenemy <prefab> [n], e.g. Denizen_Barnacle_Small"); return; }
                // A count that is missing or not a number gives one creature; any other count is
                // clamped to 1..30.
                var n = args.Length > 1 && int.TryParse(args[1], out int c) ? Mathf.Clamp(c, 1, 30) : 1;
                if (!LookPoint(out RaycastHit hit)) { MapApi.Say("Look at a surface (within 100 m)."); return; }
                int made = 0;
                for (int i = 0; i < n; i++)
                {
                    // The first creature lands on the hit point. Each later one goes on a ring in
                    // the surface plane, of radius 1 + 0.6·i metres, so the third (i = 2) sits 2.2
                    // m out in a random direction.
                    var at = hit.point + (i == 0 ? Vector3.zero : Vector3.ProjectOnPlane(Random.insideUnitSphere, hit.normal).normalized * (1f + i * 0.6f));
                    // Only non-null results are counted, so an unknown prefab name gives zero and
                    // the "no creature" reply.
                    if (Spawn(args[0], at, hit.normal, Parent(hit.collider.transform), true) != null) made++;
                }
                MapApi.Say(made > 0 ? $"Spawned {made} x {args[0]}." : $"No creature '{args[0]}' in the game.");
            }, "<prefab> [n]: spawn game creatures where you look, e.g. Denizen_Barnacle_Small");

            ArenaConsole.Add("clearenemies", _ =>
            {
                // Counted before destruction; entries the game already destroyed compare equal to
                // null and are left out of the total.
                int n = made.Count(g => g != null);
                foreach (var g in made) if (g != null) Object.Destroy(g);
                made.Clear();
                MapApi.Say($"Removed {n}.");
            }, "remove the bosses and spawnenemy creatures you spawned");
        }

        /// <summary>Mirrors our own creatures into the game's creature catalogue so the native 'spawnentity' command accepts them.</summary>
        public static void Tick()
        {
            var list = CL_GameManager.gMan?.gameEntityPrefabs;
            if (list == null) return;
            if (standIns.Count == 0)
                foreach (string id in Own.Keys)
                {
                    var mirror = new GameObject(id); mirror.SetActive(false); Object.DontDestroyOnLoad(mirror);
                    standIns.Add(mirror.AddComponent<GameEntity>());
                }
            // This runs on every tick because the catalogue can be refilled without them; the
            // Contains check stops duplicate entries.
            foreach (var stand in standIns)
                if (stand != null && !list.Contains(stand)) list.Add(stand);
        }

        /// <summary>Our creatures, mirrored into the game's creature catalogue as inert GameEntities.</summary>
        private static readonly List<GameEntity> standIns = new List<GameEntity>();

        /// <summary>The patched routine's prefix. Forwards unchanged, or consumes our ids (with an optional count) and sized requests.</summary>
        private static bool SpawnEntityPrefix(ref string[] args)
        {
            if (args == null) return true;
            var kept = new List<string>();
            bool claimed = false;
            for (int i = 0; i < args.Length; i++)
            {
                // The sized form is tried first. On success it has already moved i past the count
                // and size tokens.
                if (SizedGameEntity(args, ref i)) { claimed = true; continue; }
                // The lookup is lower-cased to match the keys of Own; tokens that are neither
                // sized nor ours go through to the game unchanged.
                if (!Own.TryGetValue(args[i].ToLowerInvariant(), out var spawn)) { kept.Add(args[i]); continue; }
                claimed = true;
                string name = args[i];
                // The count here is clamped to 1..10, a smaller cap than the 30 of spawnenemy.
                int n = i + 1 < args.Length && int.TryParse(args[i + 1], out int c) ? Mathf.Clamp(c, 1, 10) : 1;
                // Any numeric token after our id is taken as its count and skipped, even 0 or a
                // negative number, which still spawns one.
                if (n > 1 || (i + 1 < args.Length && int.TryParse(args[i + 1], out _))) i++;
                ArenaPlugin.Log.LogInfo($"spawnentity {name} x{n}");
                for (int j = 0; j < n; j++) spawn();
            }
            // When no token was ours, the game receives its original arguments untouched.
            if (!claimed) return true;
            args = kept.ToArray();
            // Returning false skips the game's routine when every token was consumed.
            return args.Length > 0; // nothing left for the game to spawn
        }

        /// <summary>spawnentity <prefab> [n] [size], the size one of SizedMobs.Sizes.</summary>
        private static bool SizedGameEntity(string[] args, ref int i)
        {
            int j = i + 1;
            int num = 0;
            // The count is optional, but a valid size token must follow the name, otherwise this
            // form does not apply and i is left unchanged.
            bool count = j < args.Length && int.TryParse(args[j], out num);
            if (count) j++;
            SizedMobs.Size size = j < args.Length
                ? SizedMobs.Sizes.FirstOrDefault(s => s.id == args[j].ToLowerInvariant())
                : null;
            if (size == null) return false;
            string name = args[i];
            var prefab = CL_GameManager.gMan?.gameEntityPrefabs?.FirstOrDefault(e =>
                e != null && e.name.Equals(name, System.StringComparison.OrdinalIgnoreCase));
            // A name missing from the game's catalogue falls back to the other branches rather
            // than being consumed.
            if (prefab == null) return false;
            // i now points at the size token; the caller's loop increment moves past it.
            i = j;
            int n = count ? Mathf.Clamp(num, 1, 30) : 1;
            ArenaPlugin.Log.LogInfo($"spawnentity {name} x{n} size {size.id}");
            for (int k = 0; k < n; k++) SizedMobs.SpawnLooked(prefab.gameObject, size);
            return true;
        }

        /// <summary>The Mother Barnacle where the player looks, fitted to the chute around that point when one is found.</summary>
        private static void SpawnMother()
        {
            if (!LookPoint(out RaycastHit hit)) { MapApi.Say("Look at the ceiling / wall to grow her on (within 100 m)."); return; }
            var at = hit.point; var normal = hit.normal;
            string how = "where you look";
            float diameter = 6f;
            // Without a chute fit she is spawned 6 m across at the raw hit point.
            if (Fit(at, normal, out Vector3 fitted, out float wide)) { at = fitted; diameter = wide; how += ", fitted to the chute"; }
            var go = MotherBarnacle.Spawn(at, normal, diameter, Parent(hit.collider.transform));
            if (go == null) { MapApi.Say("No 'Denizen_Barnacle_Small' in the game."); return; }
            made.Add(go);
            MapApi.Say($"Mother Barnacle: {diameter:0.#} m across ({how}).");
        }

        /// <summary>Bloodbug Mother at the looked-at point on any surface.</summary>
        private static void SpawnBloodbugMother()
        {
            if (!LookPoint(out RaycastHit hit)) { MapApi.Say("Look at a surface to call her to (within 100 m)."); return; }
            MapApi.Say(BloodbugMother.Spawn(hit.point, hit.normal,
                           Parent(hit.collider.transform)) != null
                ? "Bloodbug Mother is here." : "No 'Denizen_Bloodbug' in the game.");
        }

        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        /// <summary>Any game creature or fauna as a template: asset lookup first, then the combined asset database, then loaded assets outside any scene.</summary>
        internal static GameObject Prefab(string id)
        {
            // A cached null does not count as a hit, so a failed lookup is tried again on the next
            // call.
            if (prefabs.TryGetValue(id, out GameObject template) && template != null) return template;
            try
            {
                template = CL_AssetManager.GetAssetGameObject(id, "");
                if (template == null)
                {
                    var db = CL_AssetManager.GetFullCombinedAssetDatabase();
                    template = db.entityPrefabs.Concat(db.denizenPrefabs)
                        .FirstOrDefault(x => x != null && x.name.Equals(id, System.StringComparison.OrdinalIgnoreCase));
                }
                if (template == null)
                    template = Resources.FindObjectsOfTypeAll<GameObject>()
                        .FirstOrDefault(x => x.name == id && !x.scene.IsValid());   // assets not in a scene
            }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Prefab '{id}': {e.Message}"); }
            // Whatever came out, null included, is stored; a lookup exception leaves template at
            // its last value.
            prefabs[id] = template;
            return template;
        }

        /// <summary>Instantiate at a surface: barnacles stick to it, anything else stands a metre off it facing the camera.</summary>
        internal static GameObject Spawn(string id, Vector3 at, Vector3 normal, Transform parent, bool keep) => Spawn(Prefab(id), at, normal, parent, keep);

        internal static GameObject Spawn(GameObject prefab, Vector3 at, Vector3 normal, Transform parent, bool keep)
        {
            if (prefab == null) return null;
            Quaternion rot;
            // Inactive children are searched too, so the barnacle check still works on disabled
            // templates.
            if (prefab.GetComponentInChildren<DEN_Barnacle>(true) != null) rot = StickRotation(normal);
            else { at += normal * 1f; var outward = Camera.main != null ? Vector3.ProjectOnPlane(Camera.main.transform.position - at, Vector3.up) : Vector3.forward; rot = Quaternion.LookRotation(outward.sqrMagnitude > 0.01f ? outward : Vector3.forward, Vector3.up); }
            var go = Object.Instantiate(prefab, at, rot, parent);
            // The clone is forced active so it runs even if the template was stored inactive.
            go.SetActive(true);
            // The clone is recorded so clearenemies can remove it.
            made.Add(go);
            var den = go.GetComponent<Denizen>() ?? go.GetComponentInChildren<Denizen>();
            if (den != null) HpBars.Track(den);
            return go;
        }

        /// <summary>Faces along the surface normal, so a barnacle lies flat on wall, floor or ceiling.</summary>
        internal static Quaternion StickRotation(Vector3 normal) => Quaternion.LookRotation(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up);

        /// <summary>Width: the wide axis of the visible meshes.</summary>
        internal static float Width(GameObject go)
        {
            Bounds b = default; bool first = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // Tentacle and tongue meshes are skipped so that dangling parts do not widen the
                // measured body.
                if (r.name.Contains("Tentacle") || r.name.Contains("Tongue")) continue;
                if (first) b.Encapsulate(r.bounds); else { b = r.bounds; first = true; }
            }
            // A model with no mesh renderers reports a width of 1.
            return first ? Mathf.Max(b.size.x, b.size.z) : 1f;
        }

        /// <summary>What the player is looking at, ignoring their own body.</summary>
        internal static bool LookPoint(out RaycastHit hit)
        {
            hit = default;
            var cam = Camera.main;
            if (cam == null) return false;
            var me = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null;
            // RaycastAll returns hits in no set order; sorting them by distance makes the nearest
            // surface that is not the player win.
            foreach (var h in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 100f, ~0, QueryTriggerInteraction.Ignore).OrderBy(h => h.distance))
                if (me == null || !h.collider.transform.IsChildOf(me)) { hit = h; return true; }
            return false;
        }

        /// <summary>The hit piece's root as parent, only if it is unscaled, so the creature keeps true size.</summary>
        internal static Transform Parent(Transform t)
        {
            var root = t != null ? t.root : null;
            // The root is used only when its x and y scale are both within 0.01 of 1; otherwise
            // the creature is left at scene level.
            return root != null && Mathf.Abs(root.lossyScale.x - 1f) < 0.01f && Mathf.Abs(root.lossyScale.y - 1f) < 0.01f ? root : null;
        }

        /// <summary>Fits a chute around the look point: 24 rays of up to 15 m in the plane 0.75 m off the surface, recentred twice; fails if fewer than nine in ten hit or it is under 1.5 m across.</summary>
        internal static bool Fit(Vector3 at, Vector3 normal, out Vector3 centre, out float diameter)
        {
            centre = at; diameter = 0;
            // u is any direction lying in the surface plane. The reference axis switches for
            // near-horizontal surfaces so the cross product never collapses to zero.
            var u = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            var c = at + normal * 0.75f;
            List<float> dists = null;
            for (int iter = 0; iter < 3; iter++)
            {
                var hits = new List<Vector3>(); dists = new List<float>();
                for (int k = 0; k < 24; k++)
                {
                    var dir = Quaternion.AngleAxis(360f * k / 24f, normal) * u;
                    if (Physics.Raycast(c, dir, out RaycastHit h, 15f, ~0, QueryTriggerInteraction.Ignore)) { hits.Add(h.point); dists.Add(h.distance); }
                }
                // 24 × 0.9 = 21.6, so at least 22 of the 24 rays must hit a wall.
                if (hits.Count < 24 * 0.9f) return false;
                if (iter == 2) break;
                var mean = hits.Aggregate(Vector3.zero, (a, b) => a + b) / hits.Count;
                // The new centre is the mean of the hit points, with its offset along the normal
                // removed, so the ray plane stays 0.75 m off the surface.
                c = mean - normal * Vector3.Dot(mean - c, normal);
            }
            // The diameter is twice the mean wall distance from the last pass: an average of 3 m
            // gives 6 m.
            diameter = 2f * dists.Average();
            if (diameter < 1.5f) return false;
            // Anchor on the wall the player is looking at: project back along the normal to it from the final fit centre.
            centre = Physics.Raycast(c, -normal, out RaycastHit back, 3f, ~0, QueryTriggerInteraction.Ignore) ? back.point : c - normal * 0.75f;
            ArenaPlugin.Log.LogInfo($"Chute fit: {diameter:0.##} m across (walls {dists.Min():0.##}-{dists.Max():0.##} m from the centre)");
            return true;
        }
    }
}
