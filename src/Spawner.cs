using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>Spawns new things: the bosses, and anything from the game or its asset databases by name.</summary>
    internal static class Spawner
    {
        private static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Everything cleared by clearenemies; it may hold destroyed entries until then.
        /// </summary>
        private static readonly List<GameObject> made = new List<GameObject>();

        // Lower-case id → what it spawns.
        internal static readonly Dictionary<string, Action> Own =
            new Dictionary<string, Action>
            {
                { "arenaboss_barnacle_mother", SpawnMother },
                { "arenamini_bloodbug_mother", SpawnBloodbugMother },
            };

        // Inactive entities named after our own ids, kept in the game's entity list so those ids are accepted.
        private static readonly List<GameEntity> standIns = new List<GameEntity>();

        /// <summary>
        /// Case-insensitive, unlike Own, whose lower-case keys rely on callers lowering the id.
        /// </summary>
        internal static readonly Dictionary<string, Func<GameObject>> OwnPrefabs =
            new Dictionary<string, Func<GameObject>>(StringComparer.OrdinalIgnoreCase);

        public static void Register()
        {
            var h = new Harmony("modder.quamenix.bosses");
            MotherBarnacle.Patch(h);
            h.Patch(AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.SpawnEntity)),
                prefix: new HarmonyMethod(typeof(Spawner), nameof(SpawnEntityPrefix)));

            ArenaConsole.Add("spawnenemy", a =>
                {
                    if (a.Length == 0) { MapApi.Say("spawnenemy <prefab> [n], e.g. Denizen_Barnacle_Small"); return; }
                    // A missing or non-numeric count means 1; anything else is clamped to 1..30.
                    var n = a.Length > 1 && int.TryParse(a[1], out var c) ? Mathf.Clamp(c, 1, 30) : 1;
                    if (!LookPoint(out var hit)) { MapApi.Say("Look at a surface (within 100 m)."); return; }
                    var spawned = 0;
                    for (var i = 0; i < n; i++)
                    {
                        // Spread in a ring so a bunch doesn't stack on the same spot.
                        var at = hit.point + (i == 0 ? Vector3.zero
                            : Vector3.ProjectOnPlane(UnityEngine.Random.insideUnitSphere, hit.normal).normalized * (1f + i * 0.6f));
                        if (Spawn(a[0], at, hit.normal, Parent(hit.collider.transform)) != null) spawned++;
                    }
                    MapApi.Say(spawned > 0 ? $"Spawned {spawned} x {a[0]}." : "No creature '" + a[0] + "' in the game.");
                },
                "<prefab> [n]: spawn game creatures where you look, e.g. Denizen_Barnacle_Small");

            ArenaConsole.Add("clearenemies", _ =>
            {
                // Counted before Destroy, skipping entries already destroyed elsewhere, which
                // compare equal to null.
                var n = made.Count(o => o != null);
                foreach (var o in made) if (o != null) UnityEngine.Object.Destroy(o);
                // Cleared so the list doesn't keep destroyed entries.
                made.Clear();
                MapApi.Say($"Removed {n}.");
            }, "remove the bosses and spawnenemy creatures you spawned");
        }

        public static void Tick()
        {
            var list = CL_GameManager.gMan?.gameEntityPrefabs;
            if (list == null) return;
            if (standIns.Count == 0)
            {
                foreach (var id in Own.Keys)
                {
                    var go = new GameObject(id);
                    // Inactive before AddComponent, so the GameEntity's Awake doesn't run; the
                    // object only has to be found by name.
                    go.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    standIns.Add(go.AddComponent<GameEntity>());
                }
            }
            foreach (var e in standIns)
                if (e != null && !list.Contains(e)) list.Add(e);
        }

        // --- bosses ---------------------------------------------------------------

        /// <summary>
        /// Takes our own ids (each with an optional multiplier) and sized game entities out of the
        /// `spawnentity` arguments and spawns them; whatever is left goes on to the game.
        /// </summary>
        private static bool SpawnEntityPrefix(ref string[] args)
        {
            if (args == null) return true;
            var rest = new List<string>();
            var any = false;
            for (var i = 0; i < args.Length; i++)
            {
                // The sized form is tried first on every word; when it declines, i hasn't moved
                // and the word is checked as one of our ids.
                if (SizedGameEntity(args, ref i)) { any = true; continue; }
                if (!Own.TryGetValue(args[i].ToLowerInvariant(), out var make)) { rest.Add(args[i]); continue; }
                any = true;
                var what = args[i];
                var reps = 0;
                var multi = i + 1 < args.Length && int.TryParse(args[i + 1], out reps);
                // A typed 0 or negative count still spawns one; more than 10 spawns 10.
                var count = multi ? Mathf.Clamp(reps, 1, 10) : 1;
                if (multi) i++;  // its multiplier already belongs to it, not to the next entity
                ArenaPlugin.Log.LogInfo($"spawnentity {what} x{count}");
                for (var k = 0; k < count; k++) make();
            }
            // When nothing here was ours, args stay untouched and the game parses them as typed.
            if (!any) return true;
            args = rest.ToArray();
            // Returning false skips the game's own handler; that only happens when every word was
            // taken here, so a leftover game entity still reaches it with the taken words removed.
            return args.Length != 0;
        }

        /// <summary>
        /// Reads `<prefab> [n] <size> <armour>[:<n>] hp:<n>` starting on the prefab, leaving `i` on the last
        /// word read. False if no size, armour or hp word follows, or the prefab isn't a game entity.
        /// </summary>
        private static bool SizedGameEntity(string[] args, ref int i)
        {
            var j = i + 1;
            var n = 0;
            var multi = j < args.Length && int.TryParse(args[j], out n);
            if (multi) j++;

            SizedMobs.Size size = null;
            var armour = Armour.Kind.None; var bar = -1f; var hp = -1f;
            bool any = false;
            while (j < args.Length)
            {
                var w = args[j].ToLowerInvariant();
                var colon = w.IndexOf(':');
                var key = colon < 0 ? w : w.Substring(0, colon);
                var val = colon < 0 ? null : w.Substring(colon + 1);
                var s = SizedMobs.Sizes.FirstOrDefault(q => q.id == w);
                // -1 means "not given": Num rejects negatives, so no typed value can collide with
                // it.
                var a = Armour.Parse(key); var v = -1f;
                // Each of size, armour and hp is taken once; a repeat or unknown word ends the
                // scan and is left for the caller.
                if (s != null && size == null) size = s;
                else if (a != Armour.Kind.None && armour == Armour.Kind.None && (val == null || Num(val, out v)))
                    { armour = a; bar = v; }
                else if (key == "hp" && val != null && hp < 0 && Num(val, out v)) hp = v;
                else break;
                j++; any = true;
            }
            // A bare prefab, or one with only a count, is left to the game.
            if (!any) return false;
            var prefab = args[i];
            var prefabGO = CL_GameManager.gMan?.gameEntityPrefabs?.FirstOrDefault(e => e != null
                && e.name.Equals(prefab, StringComparison.OrdinalIgnoreCase));
            if (prefabGO == null) return false;
            // `i` lands on the LAST word read: `j` is taken, and the caller's loop increments on that.
            i = j - 1;
            size = size ?? SizedMobs.Sizes[0];
            // The sized form allows up to 30, more than our own ids.
            var count = multi ? Mathf.Clamp(n, 1, 30) : 1;
            ArenaPlugin.Log.LogInfo($"spawnentity {prefab} x{count} size {size.id} armour {armour} {bar} HP {hp}");
            for (var k = 0; k < count; k++) Armour.Set(SizedMobs.SpawnLooked(prefabGO.gameObject, size), armour, bar, hp);
            return true;
        }

        private static bool Num(string s, out float v) =>
            float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v) && v >= 0;

        private static void SpawnMother()
        {
            if (!LookPoint(out var hit)) { MapApi.Say("Look at the ceiling / wall to grow her on (within 100 m)."); return; }

            var where = hit.point;
            var normal = hit.normal;
            var kind = "where you look";
            // On a round chute she's the size of its walls.
            var diameter = MotherBarnacle.DefaultDiameter;
            if (Fit(where, normal, out var centre, out var wall))
            {
                where = centre;
                diameter = wall;
                kind += ", fitted to the chute";
            }
            var go = MotherBarnacle.Spawn(where, normal, diameter, Parent(hit.collider.transform));
            if (go == null) { MapApi.Say("No 'Denizen_Barnacle_Small' in the game."); return; }
            made.Add(go);
            MapApi.Say($"Mother Barnacle: {diameter:0.#} m across ({kind}).");
        }

        private static void SpawnBloodbugMother()
        {
            if (!LookPoint(out var hit)) { MapApi.Say("Look at a surface to call her to (within 100 m)."); return; }
            MapApi.Say(BloodbugMother.Spawn(hit.point, hit.normal, Parent(hit.collider.transform)) != null
                ? "Bloodbug Mother is here." : "No 'Denizen_Bloodbug' in the game.");
        }

        // --- things by name -------------------------------------------------------

        /// <summary>Looks something up: our own prefabs first, then the game's assets.</summary>
        internal static GameObject Prefab(string id)
        {
            // Our own prefabs are built anew on every call and never cached.
            if (OwnPrefabs.TryGetValue(id, out var make)) return make();
            // A cached null or a destroyed object falls through to a fresh lookup.
            if (prefabs.TryGetValue(id, out var found) && found != null) return found;

            try
            {
                found = CL_AssetManager.GetAssetGameObject(id, "");
                if (found == null)
                {
                    var db = CL_AssetManager.GetFullCombinedAssetDatabase();
                    found = db.entityPrefabs.Concat(db.denizenPrefabs)
                        .FirstOrDefault(x => x != null && x.name.Equals(id, StringComparison.OrdinalIgnoreCase));
                }
                if (found == null)
                    found = Resources.FindObjectsOfTypeAll<GameObject>()
                        .FirstOrDefault(x => x.name == id && !x.scene.IsValid());   // a prefab, never a scene object
            }
            catch (Exception e) { ArenaPlugin.Log.LogWarning($"Prefab '{id}': {e.Message}"); }

            // Misses are cached too, as null, and retried on the next call.
            prefabs[id] = found;
            return found;
        }

        internal static GameObject Spawn(string id, Vector3 at, Vector3 normal, Transform parent, bool keep = true)
            => Spawn(Prefab(id), at, normal, parent, keep);

        internal static GameObject Spawn(GameObject prefab, Vector3 at, Vector3 normal, Transform parent, bool keep = true)
        {
            if (prefab == null) return null;
            Quaternion face;
            if (prefab.GetComponentInChildren<DEN_Barnacle>(true) != null)
            {
                // Barnacles hang by themselves, their feet on the normal.
                face = StickRotation(normal);
            }
            else
            {
                // Lifted 1 m off the surface so the body doesn't start inside it.
                at += normal * 1f;
                var toPlayer = Camera.main != null
                    ? Vector3.ProjectOnPlane(Camera.main.transform.position - at, Vector3.up) : Vector3.forward;
                // With the camera straight above, the flattened vector is near zero, and
                // LookRotation needs a real direction.
                face = Quaternion.LookRotation(toPlayer.sqrMagnitude > 0.01f ? toPlayer : Vector3.forward, Vector3.up);
            }
            var go = UnityEngine.Object.Instantiate(prefab, at, face, parent);
            // The prefab may be stored inactive.
            go.SetActive(true);
            if (keep) made.Add(go);
            var d = go.GetComponent<Denizen>() ?? go.GetComponentInChildren<Denizen>();
            if (d != null) HpBars.Track(d, null, false);
            return go;
        }

        /// <summary>Faces along the normal, with an up that isn't parallel to it.</summary>
        internal static Quaternion StickRotation(Vector3 normal)
            => Quaternion.LookRotation(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up);

        /// <summary>Width of a prefab (and what's inside it).</summary>
        internal static float Width(GameObject go)
        {
            var b = default(Bounds); var any = false;
            foreach (var r in go.GetComponentsInChildren<Renderer>())
            {
                // Only meshes count; particles and other renderers would inflate the bounds.
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) continue;
                if (r.name.Contains("Tentacle") || r.name.Contains("Tongue")) continue;   // they're not where it stands
                if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
            }
            // Plan has to cover the horizontal footprint whichever way Unity counts X and Z.
            return any ? Mathf.Max(b.size.x, b.size.z) : 1f;
        }

        // --- where am I pointing, and what shape is it -------------------------------

        /// <summary>What's in the middle of the screen, excluding anything that's us. The ray is cast from the
        /// camera forward.</summary>
        internal static bool LookPoint(out RaycastHit hit)
        {
            hit = default;
            var cam = Camera.main;
            if (cam == null) return false;
            var me = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null;
            foreach (var h in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 100f, ~0, QueryTriggerInteraction.Ignore)
                                    .OrderBy(h => h.distance))
            {
                if (me != null && h.collider.transform.IsChildOf(me)) continue;
                hit = h; return true;
            }
            return false;
        }

        /// <summary>The root a hit belongs to, as a spawn parent, if it isn't scaled.</summary>
        internal static Transform Parent(Transform t)
        {
            var root = t != null ? t.root : null;
            // Parenting to a scaled root would stretch the spawn with it.
            return root != null && Mathf.Abs(root.lossyScale.x - 1f) < 0.01f
                && Mathf.Abs(root.lossyScale.y - 1f) < 0.01f ? root : null;
        }

        /// <summary>
        /// Where the centre of the round wall a spot is on, and how far across it. Rays are cast out in a ring
        /// from just inside the spot, and the centre is moved to the mean of the hits a few times. False if too
        /// few rays hit a wall or the ring is too small.
        /// </summary>
        internal static bool Fit(Vector3 at, Vector3 normal, out Vector3 centre, out float diameter)
        {
            centre = at; diameter = 0f;
            // Up is swapped for forward near vertical normals, so the cross product never
            // collapses to zero.
            var u = Vector3.Cross(normal, Mathf.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            var point = at + normal * 0.75f;          // far enough in for the round wall, not the plate

            var all = new List<float>();
            for (var rounds = 0; rounds < 3; rounds++)
            {
                var ring = new List<Vector3>();
                // Reset each round, so the diameter comes from the last, best-centred ring only.
                all = new List<float>();
                for (var i = 0; i < 24; i++)
                {
                    var dir = Quaternion.AngleAxis(360f * i / 24f, normal) * u;
                    if (!Physics.Raycast(point, dir, out var w, 15f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    ring.Add(w.point); all.Add(w.distance);
                }
                // A round, closed ring: most of the spokes have to answer at all.
                if (ring.Count < 24 * 0.9f) return false;
                // Rounds 0 and 1 recentre, and round 2 only measures.
                if (rounds == 2) break;

                var c = (ring.Aggregate(Vector3.zero, (a, b) => a + b)) / ring.Count;
                // Only the sideways offset is kept, so the probe stays 0.75 m off the surface.
                point = c - normal * Vector3.Dot(c - point, normal);       // back onto the plane it came in on
            }
            // Mean distance to the wall is a radius: a mean of 2.5 m gives 5 m across.
            diameter = 2f * all.Average();
            // Anything under 1.5 m is too narrow to be a chute.
            if (diameter < 1.5f) return false;

            // Drops back onto the surface within 3 m; if nothing is hit, it goes back the 0.75 m
            // it was pushed in.
            centre = Physics.Raycast(point, -normal, out var top, 3f, ~0, QueryTriggerInteraction.Ignore) ? top.point : point - normal * 0.75f;
            ArenaPlugin.Log.LogInfo($"Chute fit: {diameter:0.##} m across (walls {all.Min():0.##}-{all.Max():0.##} m from the centre)");
            return true;
        }

    }
}
