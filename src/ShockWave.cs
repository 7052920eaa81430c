/*
 * Sends a ring-shaped shockwave outward from a point over the surrounding geometry and stuns the
 * player it sweeps past. When a wave is created, it casts rays in evenly spread directions taken
 * from a cached geodesic grid and keeps the nearest hit on each ray that counts as world. It then
 * joins neighbouring hits into triangles. Each frame the radius grows, and the ring is drawn as
 * strokes where a sphere of that radius crosses those triangles. A grounded or hanging player near
 * the ring is stunned through static state that all waves share, and while that holds, the input
 * postfixes installed by Register swap real input for idle input and a Shaking object shakes the
 * camera and hands.
 */
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace QuameNix;

class ShockWave : MonoBehaviour
{
    private class Grid
    {
        public Vector3[] dirs;
        public int[] tris;

        /// <summary>
        /// Picks the subdivision f whose sphere has 10f²+2 directions, the nearest count to the
        /// request, and caches one grid per f. Example: 4000 rays gives sqrt(399.8) ≈ 20, so f = 20
        /// and there are 4002 directions. Max keeps f at least 1.
        /// </summary>
        public static Grid For(int rays)
        {
            int frequency = Mathf.Max(1, Mathf.RoundToInt(Mathf.Sqrt((rays - 2) / 10f)));
            if (grids.TryGetValue(frequency, out var grid)) return grid;
            return grids[frequency] = new Grid(frequency);
        }

        /// <summary>
        /// Each face's points (i, j) with i + j ≤ f are weighted blends of its three corners,
        /// pushed onto the unit sphere.
        /// </summary>
        private Grid(int f)
        {
            // An icosahedron's twelve vertices, split into twenty triangles and each of those cut into a little grid.
            float g = (1f + Mathf.Sqrt(5f)) * 0.5f;
            Vector3[] v = {
                new(-1, g, 0), new(1, g, 0), new(-1, -g, 0), new(1, -g, 0),
                new(0, -1, g), new(0, 1, g), new(0, -1, -g), new(0, 1, -g),
                new(g, 0, -1), new(g, 0, 1), new(-g, 0, -1), new(-g, 0, 1)};
            int[] faces = {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11, 1, 5, 9, 5, 11, 4, 11, 10, 2,
                10, 7, 6, 7, 1, 8, 3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9, 4, 9, 5, 2, 4,
                11, 6, 2, 10, 8, 6, 7, 9, 8, 1 };

            // Corners shared between neighbouring cells cast just once
            Dictionary<Vector3Int, int> index = new();
            // These capacities are the exact final counts: 10f²+2 directions and three indices for
            // each of the 20f² triangles.
            List<Vector3> dirs = new(10 * f * f + 2);
            List<int> tris = new(60 * f * f);
            // Reused for every face. For grid point (i, j) it holds the index of that point's
            // direction after sharing.
            int[,] mesh = new int[f + 1, f + 1];
            for (int k = 0; k < faces.Length; k += 3)
            {
                Vector3 a = v[faces[k]], b = v[faces[k + 1]], c = v[faces[k + 2]];
                for (int i = 0; i <= f; i++)
                    for (int j = 0; j <= f - i; j++)
                    {
                        Vector3 d = ((a * (f - i - j) + b * i + c * j) / f).normalized;
                        // Points on an edge shared by two faces come out with tiny float
                        // differences, so they are matched by position rounded to 1/5000 rather
                        // than by exact value.
                        Vector3Int key = new(Mathf.RoundToInt(d.x * 5000), Mathf.RoundToInt(d.y * 5000), Mathf.RoundToInt(d.z * 5000));
                        if (!index.TryGetValue(key, out int n)) { n = dirs.Count; index[key] = n; dirs.Add(d); }
                        mesh[i, j] = n;
                    }
                for (int i = 0; i < f; i++)
                    for (int j = 0; j < f - i; j++)
                    {
                        // Each cell adds its upward triangle. The downward one that fits between
                        // two upward ones needs room left on row i. That gives f(f+1)/2 + f(f−1)/2
                        // = f² triangles per face.
                        tris.Add(mesh[i, j]); tris.Add(mesh[i + 1, j]); tris.Add(mesh[i, j + 1]);
                        if (j < f - i - 1) { tris.Add(mesh[i + 1, j]); tris.Add(mesh[i + 1, j + 1]); tris.Add(mesh[i, j + 1]); }
                    }
            }
            this.dirs = dirs.ToArray();
            this.tris = tris.ToArray();
        }
    }

    /// <summary>
    /// A triangle of hit points, indexing at and dist. It stores its corners' nearest and farthest
    /// distance, so Draw can skip it unless the radius lies between them, and their averaged
    /// normal, which sets the stroke's orientation.
    /// </summary>
    private struct Tri
    {
        public int a;
        public int b;
        public int c;
        public float near;
        public float far;
        public Vector3 n;
    }

    private static readonly Dictionary<int, Grid> grids = new();
    /// <summary>
    /// Cache of World's answer per collider. It is cleared at the start of each Cast.
    /// </summary>
    private static readonly Dictionary<Collider, bool> worldOf = new();

    public const float RadiusOfBall = 3f;
    public const float Speed = 16f;
    public const float StunTime = 3f;
    /// <summary>
    /// Added to StunTime, so after a stun ends another second must pass before any wave can catch
    /// the player again.
    /// </summary>
    private const float StunGuard = 1f;
    private const float CatchBand = 1.5f;   // How far from the ring still catches you
    private const int DefaultRays = 4000;
    private const float Width = 0.3f;       // The ring's strokes
    private const float Lift = 0.06f;       // A stroke sits a touch proud of what it lays on
    private const float MaxJump = 1.5f;
    private const float SamePlane = 0.25f;
    private const float SameFacing = 0.9f;
    /// <summary>
    /// Ring alpha at full reach. It fades linearly from 1.
    /// </summary>
    private const float EndAlpha = 0.5f;
    /// <summary>
    /// Minimum number of ray commands per job when the batch is scheduled.
    /// </summary>
    private const int RayBatch = 64;
    private const float CameraShake = 0.02f;
    private const float HandShake = 0.012f;
    private const float ShakeFade = 1f;
    private static readonly Color Colour = new(1f, 0.75f, 0.3f, 1f);
    /// <summary>
    /// The last frame on which blocked buttons report Up. It is set to the catching frame plus one.
    /// </summary>
    private static int releaseFrame = -1;
    /// <summary>
    /// Returned in place of the real input results while input is locked.
    /// </summary>
    private static readonly InputManager.ButtonInput idleButton = new();
    private static readonly InputManager.VectorInput idleVector = new();
    /// <summary>
    /// Holds at most 32 hits for Past. Further hits along a ray are not seen.
    /// </summary>
    private static readonly RaycastHit[] manyHits = new RaycastHit[32];
    /// <summary>
    /// Scratch buffers shared by every wave's Draw. They are cleared and refilled on each call,
    /// then copied into that wave's mesh.
    /// </summary>
    private static readonly List<Vector3> verts = new();
    private static readonly List<Color32> colours = new();
    private static readonly List<int> indices = new();

    private static Material mat;    // One ring, redrawn each frame, doesn't need its own
    private static float noStunUntil;
    private static float stunUntil;
    /// <summary>
    /// The player the current stun was put on. Stunned ends if ENT_Player.playerObject changes.
    /// </summary>
    private static ENT_Player stunned;

    // The game's rebindable controls aren't read through UnityEngine.Input
    public static void Register()
    {
        // The postfixes run after the game computes each input, so they can overwrite the result
        // before callers read it.
        var harmony = new Harmony("rentenex.quamenix.shockwave");
        harmony.Patch(AccessTools.Method(typeof(InputManager), nameof(InputManager.GetButton)),
            postfix: new HarmonyMethod(typeof(ShockWave), nameof(ButtonPostfix)));
        harmony.Patch(AccessTools.Method(typeof(InputManager), nameof(InputManager.GetVector)),
            postfix: new HarmonyMethod(typeof(ShockWave), nameof(VectorPostfix)));
    }
    public static bool Stunned => Time.time < stunUntil && ENT_Player.playerObject != null && ENT_Player.playerObject == stunned && !ENT_Player.playerObject.dead;
    /// <summary>
    /// While the game is paused the lock lifts, so menus still respond during a stun.
    /// </summary>
    private static bool Locked => Stunned && CL_GameManager.gMan != null && !CL_GameManager.gMan.isPaused;

    private static void ButtonPostfix(string name, ref InputManager.ButtonInput __result)
    {
        // Pause, Cancel and UIBackButton always pass through, so the player can still reach and
        // leave the pause menu.
        if (Time.time >= stunUntil || !Locked || name == "Pause" || name == "Cancel" || name == "UIBackButton") return;
        // True on the catching frame and the next one, then false. Anything waiting for a release
        // sees one once.
        idleButton.Up = Time.frameCount <= releaseFrame;
        __result = idleButton;
    }

    private static void VectorPostfix(string name, ref InputManager.VectorInput __result)
    {
        // Navigate passes through so menu navigation keeps working.
        if (Time.time >= stunUntil || !Locked || name == "Navigate") return;
        __result = idleVector;
    }

    /// <summary>
    /// The ball's own colliders never stop the rays. With stunsYou false, the wave starts out
    /// already marked as caught, so CheckYou never stuns.
    /// </summary>
    public static void Start(Vector3 epicentre, float reach, Transform ball, int rays = DefaultRays, bool stunsYou = true)
    {
        var go = new GameObject("arena_shockwave");
        go.AddComponent<MeshFilter>();
        var renderer = go.AddComponent<MeshRenderer>();
        // Made once and shared by every wave. If the shader is missing, the material stays null
        // and the lookup is retried on the next wave.
        if (mat == null)
        {
            var shader = Shader.Find("Sprites/Default");
            if (shader != null) mat = new Material(shader);
        }
        renderer.sharedMaterial = mat;
        renderer.shadowCastingMode = ShadowCastingMode.Off;

        var wave = go.AddComponent<ShockWave>();
        wave.caught = !stunsYou;
        wave.Setup(epicentre, reach, ball, rays);
    }

    // --- The shape, cast now ---
    private Vector3 centre;
    private float reach;
    private float r;                      // The radius the ring is at right now
    private bool caught;
    private Vector3[] at;                 // Where each ray met the ground, relative to centre
    private float[] dist;                 // How far each ray ran
    private Tri[] tris;                   // Its surface, as triangles joining the points it met
    private Mesh mesh;

    private void Setup(Vector3 epicentre, float maxR, Transform ball, int rays)
    {
        centre = epicentre;
        reach = maxR;
        mesh = new Mesh { indexFormat = IndexFormat.UInt32 };    // Room for more than 65535 vertices
        // The mesh is rebuilt every frame.
        mesh.MarkDynamic();
        GetComponent<MeshFilter>().sharedMesh = mesh;

        var cast = Stopwatch.StartNew();
        var grid = Grid.For(rays);
        int n = grid.dirs.Length;
        at = new Vector3[n];
        dist = new float[n];
        var normal = new Vector3[n];
        int hits = Cast(grid.dirs, ball, normal);
        var made = new List<Tri>(grid.tris.Length / 3 / 2);
        // A triangle is kept only if all three rays hit world and every edge passes Connected.
        // Without Connected, strokes would stretch across gaps between separate surfaces.
        for (int i = 0; i < grid.tris.Length; i += 3)
        {
            int a = grid.tris[i], b = grid.tris[i + 1], c = grid.tris[i + 2];
            // dist is still 0 for a ray that hit nothing.
            if (dist[a] <= 0 || dist[b] <= 0 || dist[c] <= 0) continue;
            if (!Connected(a, b, normal) || !Connected(b, c, normal) || !Connected(c, a, normal)) continue;
            made.Add(new Tri { a = a, b = b, c = c, near = Mathf.Min(dist[a], dist[b], dist[c]), far = Mathf.Max(dist[a], dist[b], dist[c]), n = (normal[a] + normal[b] + normal[c]).normalized });
        }
        tris = made.ToArray();
        ArenaPlugin.Log.LogInfo($"Shockwave: {n} rays, {hits} hits, {tris.Length} triangles, reach {reach:0.#} m, {cast.Elapsed.TotalMilliseconds:0.#} ms");
    }

    // All at once, on every layer
    private int Cast(Vector3[] dirs, Transform ball, Vector3[] normals)
    {
        worldOf.Clear();
        // TempJob arrays must be freed soon after use. Complete blocks until every ray is done, so
        // both arrays are disposed before returning.
        var commands = new NativeArray<RaycastCommand>(dirs.Length, Allocator.TempJob);
        var results = new NativeArray<RaycastHit>(dirs.Length, Allocator.TempJob);
        var query = new QueryParameters(Physics.AllLayers, false, QueryTriggerInteraction.Ignore, false);
        for (int i = 0; i < dirs.Length; i++) commands[i] = new RaycastCommand(centre, dirs[i], query, reach);
        RaycastCommand.ScheduleBatch(commands, results, RayBatch).Complete();
        int hits = 0;
        for (int i = 0; i < dirs.Length; i++)
        {
            var h = results[i];
            if (h.collider == null) continue;                    // Straight up into empty sky, nothing to stop it
            // This short-circuits. If the first hit is world, h keeps it; otherwise Past replaces
            // h with the nearest world hit along the same ray.
            if (World(h.collider, ball) || Past(dirs[i], ball, out h))   // Through your own shell it keeps going
            {
                normals[i] = h.normal;
                // The point is lifted by Lift along the normal and stored relative to centre, so
                // dist is its distance from the epicentre.
                at[i] = h.point + h.normal * Lift - centre;
                dist[i] = at[i].magnitude;
                hits++;
            }
        }
        commands.Dispose();
        results.Dispose();
        return hits;
    }

    // What ray 'd' hits if its first hit isn't part of the world
    private bool Past(Vector3 d, Transform ball, out RaycastHit hit)
    {
        hit = default;
        float first = float.MaxValue;
        // Hits from RaycastNonAlloc come in no set order, so the nearest world hit is chosen by
        // comparing distances.
        int found = Physics.RaycastNonAlloc(centre, d, manyHits, reach, Physics.AllLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < found; i++)
        {
            if (manyHits[i].distance >= first) continue;
            if (World(manyHits[i].collider, ball)) { hit = manyHits[i]; first = hit.distance; }
        }
        return first < float.MaxValue;
    }

    /// <summary>
    /// A collider counts as world unless it belongs to the ball, a player, an AI entity, or a
    /// GameEntity other than CL_Prop.
    /// </summary>
    private static bool World(Collider c, Transform ball)
    {
        if (worldOf.TryGetValue(c, out bool world)) return world;
        var entity = c.GetComponentInParent<GameEntity>();
        bool stops = !c.transform.IsChildOf(ball) && c.GetComponentInParent<ENT_Player>() == null && c.GetComponentInParent<AIGameEntity>() == null
            && (entity == null || entity is CL_Prop);
        worldOf[c] = stops;
        return stops;
    }

    // Joined if they're close together. Otherwise, still joined only if it's one flat wall
    private bool Connected(int i, int j, Vector3[] normals)
    {
        // Example: two floor points 3 m apart, both with normal up, have a flat gap, giving 0 <
        // 0.25 along each normal, so they are joined. Across a 0.5 m step they are not joined, and
        // a floor point and a wall point fail the 0.9 facing test.
        var gap = at[j] - at[i];
        if (gap.sqrMagnitude <= CatchBand * CatchBand) return true;
        return Vector3.Dot(normals[i], normals[j]) > SameFacing
            && Mathf.Abs(Vector3.Dot(gap, normals[i])) < SamePlane
            && Mathf.Abs(Vector3.Dot(gap, normals[j])) < SamePlane;
    }

    private void Update()
    {
        r += Speed * Time.deltaTime;
        // The wave lives CatchBand past reach, so a player near the edge of reach can still be
        // caught after the last drawn ring.
        if (r > reach + CatchBand) { Destroy(gameObject); return; }
        Draw();
        CheckYou();
    }

    private void OnDestroy()
    {
        // A mesh created in code is not destroyed along with its GameObject.
        if (mesh != null) Destroy(mesh);
    }

    // --- Drawing ---
    private void Draw()
    {
        // Cleared first, so past reach the ring simply disappears.
        mesh.Clear();
        if (r > reach || tris == null) return;
        verts.Clear(); colours.Clear(); indices.Clear();

        // Each triangle the ring crosses gets a stroke between the two sides it cuts
        var c = Colour; c.a = Mathf.Lerp(1f, EndAlpha, r / reach);
        // Example: at half the reach, alpha is 0.75.
        Color32 colour = c;
        for (int t = 0; t < tris.Length; t++)
        {
            // Only triangles with corners on both sides of the radius carry a stroke.
            if (r <= tris[t].near || r >= tris[t].far) continue;
            int a = tris[t].a, b = tris[t].b, d = tris[t].c;
            bool pa = dist[a] < r, pb = dist[b] < r, pd = dist[d] < r;
            // With a, b, d split two against one, this finds the corner whose inside/outside test
            // differs from the other two. The stroke runs across the two edges leaving it.
            int lone = pa == pb ? d : pa == pd ? b : a;        // The one alone on its side of the ring
            int one = lone == a ? b : a, two = lone == d ? b : d;
            Line(Cut(lone, one), Cut(lone, two), tris[t].n, colour);
        }
        if (verts.Count == 0) return;

        mesh.SetVertices(verts);
        mesh.SetColors(colours);
        mesh.SetTriangles(indices, 0, calculateBounds: false);
        // Every stroke lies within about r of centre, so a cube of side 2(r+1) holds them. Bounds
        // are set by hand because SetTriangles was told not to compute them.
        mesh.bounds = new Bounds(centre, Vector3.one * (r + 1f) * 2f);
    }

    // Where i -> j crosses the ring's radius
    private Vector3 Cut(int i, int j)
    {
        // Solves |near + t·direction|² = r² for the larger root. Example: near (2,0,0), far
        // (6,0,0), r = 4 gives a = 16, b = 8, cc = −12, and t = (16 − 8)/16 = 0.5, which is the
        // point (4,0,0).
        var near = dist[i] < dist[j] ? at[i] : at[j];
        var direction = (dist[i] < dist[j] ? at[j] : at[i]) - near;
        float a = direction.sqrMagnitude;
        float b = Vector3.Dot(near, direction);
        float cc = near.sqrMagnitude - r * r;
        return near + direction * ((Mathf.Sqrt(b * b - a * cc) - b) / a);
    }

    // A stroke, on the surface it's on
    private void Line(Vector3 from, Vector3 to, Vector3 n, Color32 colour)
    {
        // The crossing of the stroke with the normal points sideways within the surface. It is
        // scaled to half of Width on each side, and a near-zero length (a stroke too short, or
        // parallel to the normal) is skipped.
        var across = Vector3.Cross(to - from, n);
        float len = across.magnitude;
        if (len < 1e-4f) return;
        across *= Width * 0.5f / len;
        int k = verts.Count;
        verts.Add(centre + from - across);
        verts.Add(centre + from + across);
        verts.Add(centre + to - across);
        verts.Add(centre + to + across);
        for (int i = 0; i < 4; i++) colours.Add(colour);
        indices.Add(k); indices.Add(k + 1); indices.Add(k + 2);
        // Two triangles that share the k+1 to k+2 diagonal make the quad.
        indices.Add(k + 2); indices.Add(k + 1); indices.Add(k + 3);
    }

    // --- Hitting ---
    private void CheckYou()
    {
        if (caught || Time.time < noStunUntil) return;
        var player = ENT_Player.playerObject;
        // Airborne players are never caught, so jumping clears the ring.
        if (player == null || player.dead || (!player.IsGrounded() && !player.IsHanging())) return;
        float d = Vector3.Distance(player.transform.position, centre);
        // Example: with r = 10, a player 11.2 m out is caught and one 11.6 m out is not.
        if (d > reach || Mathf.Abs(d - r) > CatchBand) return;

        caught = true;
        // A fresh stun is refused until four seconds from now.
        noStunUntil = Time.time + StunTime + StunGuard;
        player.DropHang(0.3f, 0f);
        Melee.CancelCharges();
        stunned = player;
        stunUntil = Time.time + StunTime;
        releaseFrame = Time.frameCount + 1;    // Let go now, so the player has to press again rather than still holding when the stun lifts
        new GameObject("arena_stun_shake").AddComponent<Shaking>();
        CL_CameraControl.Shake(0.1f);
        ArenaPlugin.Log.LogInfo($"Shockwave: caught you {d:0.#} m out");
    }

    // Shakes the camera and hands while stunned, fading over the last second
    private class Shaking : MonoBehaviour
    {
        private void LateUpdate()
        {
            if (!ShockWave.Stunned) { Destroy(gameObject); return; }
            if (CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused) return;
            // t stays at 1 until the last ShakeFade second of the stun, then falls to 0.
            float t = Mathf.Clamp01((stunUntil - Time.time) / ShakeFade);
            CL_CameraControl.Shake?.Invoke(CameraShake * t * 6f * Time.unscaledDeltaTime);

            var player = ENT_Player.playerObject;
            if (player?.hands == null || player.cam == null) return;
            // Hand wobble follows the game's screen-shake setting. It is reapplied each LateUpdate
            // as a random offset in the camera's plane.
            float amp = HandShake * t * SettingsManager.settings.screenShakeMultiplier;
            foreach (var hand in player.hands)
            {
                if (hand?.handModel == null) continue;
                var wobble = Random.insideUnitCircle * amp;
                hand.handModel.position += player.cam.transform.right * wobble.x + player.cam.transform.up * wobble.y;
            }
        }
    }
}
