using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix
{
    // Twelve steel plates laid over the ball's shell. A hit lands on the nearest plate; a broken
    // plate shows the hoppers under it and pops them out from time to time.
    internal class BallPlates : MonoBehaviour
    {
        /// <summary>
        /// Name of the object under the shell that holds the plate bodies.
        /// </summary>
        internal const string GroupName = "Plates";

        // One plate in each of a dodecahedron's face directions, so the plates are spread evenly.
        const int Count = 12;
        // One plate's HP before the hammer's damage scale.
        const float PlateHp = 6f;
        // Share of a regular hit that a plate takes, without and with punching.
        const float NormalShare = 0.3f;
        const float PunchShare = 0.75f;
        // The shell's radius in its own space.
        const float BallRadius = 0.5f;
        // How far a plate reaches towards its corners, a little short so neighbours leave a seam.
        const float Shrink = 0.97f;
        const float Thick = 0.05f;                            // depth of the rim under the cap
        const int Curve = 4;                                  // rows per pentagon side
        const int PopDust = 90;
        const float SteelGrey = 0.62f;                        // the fallback texture's grey, per channel
        // Which way a plate has to face the camera, and how far away before its HP bar is drawn.
        const float BarFacing = 0.25f;
        const float BarSee = 60f;
        const float BarLook = 0.2f;                           // how often the linecast behind the bars runs

        // A broken plate pops hoppers at once, then one every PopEvery seconds.
        const int PopNow = 3;
        const float PopEvery = 20f;
        /// <summary>
        /// Throw speed scale: a hopper thrown sideways gets (n + up) * 4, about 5.7 units a second.
        /// </summary>
        const float PopFly = 4f;

        // Clip names, looked up on the loaded AudioClips.
        static readonly string[] HitSounds = { "metalBox_hit1", "metalBox_hit2", "metalBox_hit3" };
        static readonly string[] PopSounds = { "metal_ding1", "metal_ding2" };
        // The game's materials tried in order for the plates.
        static readonly string[] Metals =
        {
            "MAT_metal_wall_01",
            "MAT_Big_MetalWall_01",
            "MAT_Metal_Structure_01_Grey_Hotspot",
            "MAT_Metal_Shaft_01",
        };
        /// <summary>
        /// Static, so every ball shares one lookup of clips and one dust material.
        /// </summary>
        static AudioClip[] hitClips;
        static AudioClip[] popClips;
        static Material dustMat;
        // Plain grey texture, for when none of the game's metals could be found.
        static Texture2D steelTex;

        GameEntity ent;
        Transform shell;
        bool built;
        bool inSight;                                         // at least one plate facing the camera
        float plateHp;                                        // one full plate, for the bars
        /// <summary>
        /// Time.time at which NothingBetween next runs; inSight keeps the last answer until then.
        /// </summary>
        float nextSightLook;

        class Plate
        {
            public Vector3 normal;                            // shell-local, where hits are matched to it
            /// <summary>
            /// HP left on this plate; it can go below zero, and a piercing hit leaves it at exactly
            /// 0.
            /// </summary>
            public float left;
            public GameObject body;                           // null once popped
            /// <summary>
            /// Only read once body is null; it is the time of the next timed pop.
            /// </summary>
            public float nextPop;
            public readonly List<GameObject> under = new List<GameObject>();   // the hopper bodies it hides
        }
        readonly List<Plate> plates = new List<Plate>();

        void Awake()
        {
            ent = GetComponent<GameEntity>();
        }

        // Called on damage to an entity; hands the hit to its plates once they are built.
        public static void Process(GameEntity e, Damageable.DamageInfo info)
        {
            // Hits with no damage, and hits on a dead entity, never reach a plate.
            if (e == null || info == null || e.dead || info.amount <= 0f) { return; }
            var plates = e.GetComponent<BallPlates>();
            // Before the plates are built, info is left unchanged.
            if (plates != null && plates.built) { plates.Hit(info); }
        }

        void Update()
        {
            if (built)
            {
                // While the ball is giant, nextPop is not advanced, so any plate already due pops
                // in the first frame after.
                if (ent == null || ent.dead || GetComponent<BigBall>()?.IsGiant == true) { return; }
                foreach (var p in plates)
                {
                    if (p.body != null || Time.time < p.nextPop) { continue; }
                    p.nextPop = Time.time + PopEvery;
                    PopHopper(p);
                }
                return;
            }
            // The shell is looked up every frame until it exists, and the plates are built once
            // after that.
            shell = transform.Find("Shell");
            if (shell == null) { return; }
            built = true;
            Build();
        }

        // Throws a hopper out of a plate's spot, up and outward.
        void PopHopper(Plate p)
        {
            var n = shell.TransformDirection(p.normal);
            var origin = transform.position;
            // Half the x scale is the shell's world radius, plus a 0.5 margin; a scale of 4 gives
            // 2.5. Only x is read.
            float reach = transform.lossyScale.x * BallRadius + 0.5f;
            // Something in the way: straight up instead.
            if (Physics.Linecast(origin, origin + n * reach, -1, QueryTriggerInteraction.Ignore)) { n = Vector3.up; }
            // Without a SplitBall nothing is thrown.
            GetComponent<SplitBall>()?.PopHopper(origin + n * reach, (n + Vector3.up) * PopFly);
        }

        // Pops a hopper from a random spot whose plate is gone.
        internal bool AnyOff => plates.Any(p => p.body == null);
        /// <summary>
        /// Does nothing while every plate is still on.
        /// </summary>
        internal void PopFromBareSpot()
        {
            var free = plates.Where(p => p.body == null).ToList();
            if (free.Count > 0) { PopHopper(free[Random.Range(0, free.Count)]); }
        }

        // The plates go over the shell; the shell's other children hide under the nearest plate
        // until it breaks.
        void Build()
        {
            // The golden ratio. The cyclic permutations of (0, ±1, ±g) are an icosahedron's 12
            // corners, which point at a dodecahedron's 12 face centres, so each direction has five
            // equally near neighbours.
            float g = (1f + Mathf.Sqrt(5f)) / 2f;
            var normals = new List<Vector3>();
            foreach (float y in new[] { -1f, 1f })
            foreach (float zx in new[] { -g, g })
            {
                normals.Add(new Vector3(0f, y, zx).normalized);
                normals.Add(new Vector3(y, zx, 0f).normalized);
                normals.Add(new Vector3(zx, 0f, y).normalized);
            }

            var group = new GameObject(GroupName).transform;
            group.SetParent(shell, false);
            var steel = SteelMaterial();
            // Kept in plateHp so the bars can show a fraction; with a hammer scale of 2, each
            // plate has 12 HP.
            float hp = plateHp = PlateHp * MotherBarnacle.HammerDamage();
            FindSounds();
            foreach (var n in normals)
            {
                var p = new Plate { normal = n, left = hp };
                // Each body needs the whole list to find its five neighbours.
                p.body = MakeBody(group, n, normals, steel);
                plates.Add(p);
            }

            // The group was just parented here, so it is among the children and is skipped; Core
            // is never hidden.
            foreach (Transform t in shell)
            {
                if (t.name == "Core" || t == group) { continue; }
                // A child at the shell's centre normalizes to zero, every dot is 0, and it goes to
                // the first plate.
                var p = Nearest(t.localPosition.normalized);
                p.under.Add(t.gameObject);
                t.gameObject.SetActive(false);
            }
            ArenaPlugin.Log.LogInfo($"{name}: {plates.Count} plates, {hp:0.##} HP each");
        }

        // The first of the game's metals that is loaded, else a copy of the core's material with
        // a plain grey texture.
        Material SteelMaterial()
        {
            // This includes loaded assets that are not in the scene. The order of Metals decides
            // which one wins, and a found material is shared as is, with no copy.
            var all = Resources.FindObjectsOfTypeAll<Material>();
            foreach (var name in Metals)
            {
                var m = all.FirstOrDefault(m => m != null && m.name == name);
                if (m != null)
                {
                    ArenaPlugin.Log.LogInfo($"Plates: wearing {name}, shader {m.shader?.name}");
                    return m;
                }
            }
            ArenaPlugin.Log.LogWarning("Plates: none of the game's metals is loaded, plain steel");
            var r = shell.Find("Core")?.GetComponent<Renderer>();
            // With no core material, null is returned and the plates keep the MeshRenderer's own
            // default.
            if (r == null || r.sharedMaterial == null) { return null; }
            // A copy, so changing the texture leaves the core's material as it was.
            var m2 = new Material(r.sharedMaterial);
            if (steelTex == null)
            {
                // Plain grey, a little uneven.
                steelTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
                for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    // Each pixel lands between 0.57 and 0.67, with blue 3% higher.
                    float v = SteelGrey + Random.Range(-0.05f, 0.05f);
                    steelTex.SetPixel(x, y, new Color(v, v, v * 1.03f));
                }
                steelTex.Apply();
            }
            // Shaders without _MainTex keep their own texture.
            if (m2.HasProperty("_MainTex")) { m2.mainTexture = steelTex; }
            return m2;
        }

        static GameObject MakeBody(Transform group, Vector3 n, List<Vector3> normals, Material steel)
        {
            // The five nearest plates fix the pentagon's corners; they are walked round so every
            // strip connects to its neighbours.
            var near = normals.Where(o => o != n).OrderBy(o => Vector3.Angle(o, n)).Take(5).ToArray();
            // side and other span the plate's tangent plane; all five fans use this same basis so
            // their UVs meet at the seams.
            var side = Vector3.ProjectOnPlane(near[0], n).normalized;
            var other = Vector3.Cross(n, side);
            // Sorted by angle round n, so near[i] and near[i + 1] are always neighbours of each
            // other.
            near = near.OrderBy(o => Mathf.Atan2(Vector3.Dot(o, other), Vector3.Dot(o, side))).ToArray();

            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i < 5; i++)
            {
                // Each corner lies where this plate meets two neighbouring plates: the normalized
                // sum of the three face directions, pulled back towards n by Shrink.
                var a = Corner(n, near[i], near[(i + 1) % 5]);
                var b = Corner(n, near[(i + 1) % 5], near[(i + 2) % 5]);
                Fan(verts, uvs, tris, n, a, b, side, other);
                Rim(verts, uvs, tris, n, a, b);
            }

            var mesh = new Mesh { name = "arena_ball_plate" };
            mesh.SetVertices(verts);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();

            var go = new GameObject("Plate");
            go.transform.SetParent(group, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var mr = go.AddComponent<MeshRenderer>();
            if (steel != null) { mr.sharedMaterial = steel; }
            return go;
        }

        static Vector3 Corner(Vector3 n, Vector3 a, Vector3 b)
        {
            return Vector3.Lerp(n, (n + a + b).normalized, Shrink).normalized;
        }

        // One triangle of the plate, from its centre c to the edge a-b, cut into Curve rows and
        // pushed onto the sphere.
        static void Fan(List<Vector3> verts, List<Vector2> uvs, List<int> tris, Vector3 c,
            Vector3 a, Vector3 b, Vector3 side, Vector3 other)
        {
            int start = verts.Count;
            // Triangular numbering: row r holds r + 1 vertices and starts at r(r + 1)/2, so with
            // Curve 4 a fan has 15 vertices and At(2, 1) is start + 4.
            int At(int row, int col) => start + row * (row + 1) / 2 + col;

            for (int r = 0; r <= Curve; r++)
            for (int col = 0; col <= r; col++)
            {
                float t = (float)r / Curve;
                // Row 0 is the single centre vertex; this avoids a division by zero.
                float f = r == 0 ? 0f : (float)col / r;
                var dir = Vector3.Lerp(c, Vector3.Lerp(a, b, f), t).normalized;
                verts.Add(dir * BallRadius);
                uvs.Add(new Vector2(Vector3.Dot(dir, side), Vector3.Dot(dir, other)) + new Vector2(c.x, c.y));
            }

            // Per row, r + 1 upward and r downward triangles: 16 per fan when Curve is 4.
            for (int r = 0; r < Curve; r++)
            for (int col = 0; col <= r; col++)
            {
                Tri(verts, tris, verts[At(r + 1, col)], At(r, col), At(r + 1, col), At(r + 1, col + 1));
                if (col < r)
                {
                    Tri(verts, tris, verts[At(r, col + 1)], At(r, col), At(r + 1, col + 1), At(r, col + 1));
                }
            }
        }

        // The plate's edge a-b: a strip from the surface down by Thick.
        static void Rim(List<Vector3> verts, List<Vector2> uvs, List<int> tris, Vector3 n, Vector3 a, Vector3 b)
        {
            int start = verts.Count;
            // Curve + 1 columns along a-b give the same points as the fan's outer row, so the rim
            // meets the cap's edge.
            for (int col = 0; col <= Curve; col++)
            {
                var dir = Vector3.Lerp(a, b, (float)col / Curve).normalized;
                verts.Add(dir * BallRadius);
                verts.Add(dir * (BallRadius - Thick));
                uvs.Add(new Vector2(col, 0f) * 0.1f);
                uvs.Add(new Vector2(col, 1f) * 0.1f);
            }
            for (int col = 0; col < Curve; col++)
            {
                int i = start + col * 2;
                // a + b - 2n points from the plate's centre out past this edge, so the rim faces
                // away from the plate.
                Tri(verts, tris, a + b - n * 2f, i, i + 1, i + 3);
                Tri(verts, tris, a + b - n * 2f, i, i + 3, i + 2);
            }
        }

        static void Tri(List<Vector3> verts, List<int> tris, Vector3 outward, int a, int b, int c)
        {
            // Keeps a, b, c when their cross product points along outward; otherwise b and c swap.
            // Every triangle then winds the same way relative to outward.
            bool flip = Vector3.Dot(Vector3.Cross(verts[b] - verts[a], verts[c] - verts[a]), outward) > 0f;
            tris.Add(a);
            tris.Add(flip ? b : c);
            tris.Add(flip ? c : b);
        }

        // One grey bar above a plate, once the line to the boss is clear and a plate faces the
        // camera, so a cap hidden behind the ball does not show through it.
        void OnGUI()
        {
            // OnGUI runs for several events each frame; drawing only on Repaint draws each bar
            // once.
            if (!built || !Hud.Shown || Event.current.type != EventType.Repaint || ent == null
                || ent.dead || !ent.gameObject.activeInHierarchy) { return; }
            var cam = Camera.main;
            if (cam == null) { return; }
            var pos = transform.position;
            var toCam = cam.transform.position - pos;
            if (toCam.magnitude > BarSee) { return; }
            if (Time.time >= nextSightLook)
            {
                nextSightLook = Time.time + BarLook;
                inSight = NothingBetween(cam.transform.position);
            }
            if (!inSight) { return; }
            float r = transform.lossyScale.x * BallRadius;
            foreach (var p in plates)
            {
                if (p.body == null) { continue; }
                var dir = shell.TransformDirection(p.normal);
                // A dot of 0.25 lets a plate's normal be up to about 75.5° from the camera
                // direction.
                if (Vector3.Dot(dir, toCam.normalized) < BarFacing) { continue; }
                var sp = cam.WorldToScreenPoint(pos + dir * r);
                // Points behind or right at the camera are skipped; the next line also divides by
                // z.
                if (sp.z <= 0.1f) { continue; }
                // Pixels per world unit at depth z: at 1080 px height, a 60° FOV and a depth of
                // 10, that is about 93.5.
                float width = Screen.height / (2f * sp.z * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
                // At a 2-unit radius, 1.2 × 93.5 ≈ 112 px, which is clamped to 110.
                float w = Mathf.Clamp(r * 0.6f * width, 28f, 110f);
                float h = Mathf.Max(4f, w * 0.09f);
                float x = sp.x - w / 2f;
                // GUI y counts from the top, screen points from the bottom.
                float y = Screen.height - sp.y - h / 2f;
                Box(x - 1f, y - 1f, w + 2f, h + 2f, new Color(0f, 0f, 0f, 0.85f));
                // Steel bar, emptying with the plate's HP
                Box(x, y, w * Mathf.Clamp01(p.left / plateHp), h, Armour.GrayColor);
            }
        }

        // Ray from the camera to the ball; entities and the player do not block it.
        bool NothingBetween(Vector3 from)
        {
            var to = transform.position - from;
            // Hits come in no order, so any one that is not an entity or the player blocks the
            // view; the ball's own colliders under its GameEntity are skipped too.
            foreach (var hit in Physics.RaycastAll(from, to.normalized, to.magnitude, -1, QueryTriggerInteraction.Ignore))
            {
                if (hit.collider == null) { continue; }
                if (hit.collider.GetComponentInParent<GameEntity>() != null
                    || hit.collider.GetComponentInParent<ENT_Player>() != null) { continue; }
                return false;
            }
            return true;
        }

        static void Box(float x, float y, float w, float h, Color c)
        {
            GUI.color = c;
            GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
            // Reset so later GUI drawing is not tinted.
            GUI.color = Color.white;
        }

        // The clips are taken from the loaded ones, by the names the game gives them.
        static void FindSounds()
        {
            // Found once and shared; if nothing was found, the search runs again at the next
            // Build.
            if (hitClips != null && hitClips.Length > 0 && hitClips[0] != null) { return; }
            var all = Resources.FindObjectsOfTypeAll<AudioClip>();
            // One clip per name, in case the search returns several with the same name.
            hitClips = all.Where(c => c != null && HitSounds.Contains(c.name)).GroupBy(c => c.name).Select(g => g.First()).ToArray();
            popClips = all.Where(c => c != null && PopSounds.Contains(c.name)).GroupBy(c => c.name).Select(g => g.First()).ToArray();
            ArenaPlugin.Log.LogInfo($"Plates: {hitClips.Length} hit sounds, {popClips.Length} pop sounds found");
        }

        // A random one of the clips, or the armour's clank when none was found.
        static void Sound(AudioClip[] clips, Vector3 at)
        {
            if (clips == null || clips.Length == 0 || clips[0] == null) { Armour.Clank(at); return; }
            AudioSource.PlayClipAtPoint(clips[Random.Range(0, clips.Length)], at);
        }

        Plate Nearest(Vector3 localDir)
        {
            return plates.OrderByDescending(p => Vector3.Dot(p.normal, localDir)).First();
        }

        void Hit(Damageable.DamageInfo info)
        {
            var p = Nearest(shell.InverseTransformDirection(HitDirection(info)));
            // A hit on a bare spot changes nothing, and info.amount keeps its damage.
            if (p.body == null) { return; }

            float reg = Armour.Regular(info);
            var cls = Armour.ClassOf(info);
            // Piercing takes the whole plate, heavy hits and explosions count in full, the rest in part
            bool direct = cls == Armour.Class.Heavy || info.HasTag("explosion");
            // With a regular hit of 10, a plate loses 10 to heavy hits and explosions, and
            // otherwise 3, or 7.5 while punching.
            float cost = cls == Armour.Class.Piercing ? p.left
                       : direct ? reg
                       : reg * (Armour.Punching ? PunchShare : NormalShare);
            p.left -= cost;
            // Zeroed, so the plate takes the whole hit while it is on.
            info.amount = 0f;

            // A zero position stands for none, so a real hit at the world origin is treated the
            // same.
            var at = info.position != Vector3.zero ? info.position : p.body.transform.TransformPoint(p.normal * BallRadius);
            Sound(hitClips, at);
            ArenaPlugin.Log.LogInfo($"Plates: {cls} hit {reg:0.##}, plate takes {cost:0.##}, {Mathf.Max(0f, p.left):0.##} left");

            // The small margin catches leftovers from float subtraction.
            if (p.left <= 0.001f) { Pop(p); return; }
            // Only for hits that leave the plate on; Pop shows its own message.
            HpBars.Popup(ent, $"PLATE -{cost:0.##}", Armour.GrayColor);
        }

        Vector3 HitDirection(Damageable.DamageInfo info)
        {
            var from = info.position != Vector3.zero ? info.position - transform.position : Vector3.zero;
            // The hit has to be more than 0.1 units from the centre to give a direction.
            if (from.sqrMagnitude > 0.01f) { return from.normalized; }
            // No position: towards the player, or up.
            var pl = ENT_Player.playerObject;
            from = pl != null ? pl.transform.position - transform.position : Vector3.up;
            return from.sqrMagnitude > 0.01f ? from.normalized : Vector3.up;
        }

        void Pop(Plate p)
        {
            var at = shell.TransformPoint(p.normal * BallRadius);
            Dust(at, transform.lossyScale.x * BallRadius);
            Sound(popClips, at);

            // Destroy only takes effect later in the frame; body is nulled now so every check sees
            // the plate gone at once.
            Destroy(p.body);
            p.body = null;
            foreach (var h in p.under)
            {
                if (h != null) { h.SetActive(true); }
            }
            for (int i = 0; i < PopNow; i++) { PopHopper(p); }
            // The timed pops start PopEvery after the three thrown now.
            p.nextPop = Time.time + PopEvery;

            GetComponent<BigBall>()?.PlateBroken();
            HpBars.Popup(ent, "PLATE BROKEN", Color.white);
            ArmourFx.Shake(ent);
            ArenaPlugin.Log.LogInfo($"Plates: one off, {plates.Count(x => x.body != null)} of {plates.Count} left, {p.under.Count} hoppers show");
        }

        // A burst of grey dust where the plate came off.
        static void Dust(Vector3 at, float wide)
        {
            var go = new GameObject("arena_plate_dust");
            go.transform.position = at;
            var ps = go.AddComponent<ParticleSystem>();
            // A new ParticleSystem is already playing, and its duration can only be set while
            // stopped.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            main.duration = 1f;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.6f, 1.6f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(3f, 12f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.15f, 0.7f);
            main.startColor = new Color(0.55f, 0.55f, 0.58f, 0.9f);
            main.gravityModifier = 0.8f;
            main.stopAction = ParticleSystemStopAction.Destroy;
            var emission = ps.emission;
            emission.rateOverTime = 0f;
            // Only this burst of PopDust particles, because the rate over time is 0.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, PopDust) });
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = wide * 0.4f;

            // A particle renderer with no material shows as nothing
            if (dustMat == null)
            {
                var sh = Shader.Find("Sprites/Default");
                if (sh != null)
                {
                    // Built once and shared by every burst; if the shader is missing, the dust
                    // keeps the renderer's default.
                    dustMat = new Material(sh);
                }
            }
            if (dustMat != null) { go.GetComponent<ParticleSystemRenderer>().sharedMaterial = dustMat; }

            ps.Play();
            CL_CameraControl.ShakeAtPosition.Invoke(at, 0.1f, NormalShare);
        }
    }
}
