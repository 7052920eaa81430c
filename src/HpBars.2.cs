using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using WKMapLoader;

namespace QuameNix
{
    internal static class HpBars
    {
        static readonly List<Bar> bars = new();
        static readonly HashSet<GameEntity> known = new();
        static bool on = true;

        class Bar
        {
            public GameEntity ent; public string name, color; public bool boss, elite; public Renderer[] parts;
            public int shields = -1; public int maxShields; public bool alerted; public float alertUntil;
            public Color? fill;   // null = the usual red / boss pink
        }
        private const float SeeNormal = 60f;   // only when it'd fight
        private const float SeeBoss = 250f;    // tall targets show their bar from range
        private const float SeeDiamond = 150f; // beyond this, nothing

        private const float AlertTime = 3f;

        static readonly Color Gold = new(1f, 0.8f, 0.15f, 1f);

        public static void Register()
        {
            ArenaConsole.Add("hpbars", a =>
            {
                // With no argument the command toggles. Any argument but "off" turns the bars on.
                on = a.Length > 0 ? a[0].ToLowerInvariant() != "off" : !on;
                MapApi.Say("Health bars " + (on ? "on" : "off"));
            }, "[on|off]: creature health bars", i => i == 0 ? new[] { "on", "off" } : null);
        }

        /// <summary>
        /// Show a bar over an entity. Put the root - the creature - not a renderer, and
        /// it won't know how big it is. Tracking the same one again updates its bar.
        /// </summary>
        public static void Track(GameEntity ent, string name = null, bool boss = false, string color = null)
        {
            if (ent == null) return;
            Live();
            // There is one bar per entity. Tracking it again restyles that bar and keeps its alert
            // and shield state.
            var b = bars.FirstOrDefault(b => b.ent == ent);
            if (b == null) { b = new Bar { ent = ent }; bars.Add(b); known.Add(ent); }
            b.name = name ?? Pretty(ent.gameObject.name);
            b.boss = boss;
            if (boss) Mass.Immune(ent, true);
            b.color = color;
            // Renderers are gathered once here, including inactive ones, which are skipped at draw
            // time. Tentacles and tongues are left out of the size.
            b.parts = ent.GetComponentsInChildren<Renderer>(true)
                .Where(r => r is MeshRenderer or SkinnedMeshRenderer
                         && !r.name.Contains("Tentacle") && !r.name.Contains("Tongue")).ToArray();
        }

        /// <summary>Re-style a bar: its fill colour, and shields drawn over it in place of the hp.</summary>
        public static void Style(GameEntity ent, Color? fill, int shields = -1, int maxShields = 0)
        {
            var b = bars.FirstOrDefault(b => b.ent == ent);
            if (b == null) return;
            b.fill = fill; b.shields = shields; b.maxShields = maxShields;
        }

        private static string Pretty(string n) =>
            n.Replace("(Clone)", "").Replace("Denizen_", "").Replace("_", " ").Trim();

        private static void Live()
        {
            // The runner is made once on first use and survives scene loads, so the bars keep
            // drawing across maps.
            if (runner != null) return;
            var go = new GameObject("arena_hpbars");
            UnityEngine.Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        private static Runner runner;

        private class Runner : MonoBehaviour
        {
            static readonly Perf.Section PerfLook = Perf.Make("*hp bars: look");
            static readonly Perf.Section PerfDraw = Perf.Make("*hp bars: draw");
            private GUIStyle text;

            private void Update()
            {
                using var _ = PerfLook.Time();
                Look();
            }

            private void OnGUI()
            {
                using var _ = PerfDraw.Time();
                Gui();
            }

            private void Gui()
            {
                // OnGUI runs several times a frame, once for each event. Drawing only on Repaint
                // keeps the bars from being drawn more than once.
                if (!on || Event.current.type != EventType.Repaint) return;
                var cam = Camera.main;
                if (cam == null) return;
                text ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter,
                                            fontStyle = FontStyle.Bold, wordWrap = false, richText = true };
                foreach (var bar in bars) Draw(cam, bar);
            }

            private void Draw(Camera cam, Bar bar)
            {
                var e = bar.ent;
                if (e == null || e.dead || e.maxHealth <= 0f || !e.gameObject.activeInHierarchy) return;
                // The box starts as a zero-size box at the root, so a creature with no visible
                // part still has a place. The first live renderer replaces it rather than growing
                // from it, so the root point is not included.
                var b = new Bounds(e.transform.position, Vector3.zero); bool any = false;
                foreach (var r in bar.parts)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (any) b.Encapsulate(r.bounds); else { b = r.bounds; any = true; }
                }
                // A floor of 0.5 keeps tiny or partless creatures from getting a zero-size bar.
                float size = Mathf.Max(0.5f, Mathf.Max(b.size.x, b.size.y, b.size.z));

                // It's a wall, spanning the creature, this far out from the middle of it.
                // A barnacle's up follows its base, not gravity - look up it and it's nowhere.
                var up = e is DEN_Barnacle bn ? bn.transform.forward : Vector3.up;
                // This projects the box's half-size onto up, so the bar clears the top whichever
                // way the creature points. With extents (1,2,1), up (0,1,0) and size 4, reach is 2
                // + 0.6 + 0.3 = 2.9.
                float reach = Mathf.Abs(up.x) * b.extents.x + Mathf.Abs(up.y) * b.extents.y
                             + Mathf.Abs(up.z) * b.extents.z + 0.15f * size + 0.3f;

                // And never past the edge of the screen - a tall target's bar follows it up
                // over the top of the view, where it's just a sliver in the corner.
                float dist = Vector3.Distance(cam.transform.position, b.center);
                // The cap is 35% of the half-height of the view at that distance. With a 60° field
                // of view at 20 units, that is 20 × 0.577 × 0.35 ≈ 4.04 units.
                reach = Mathf.Min(reach, dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * 0.35f);

                var wall = b.center + up * reach;
                var p = cam.WorldToScreenPoint(wall);
                // Points behind or almost at the camera project to nonsense, so they draw nothing.
                if (p.z <= 0.1f) return;

                // Near: the bar - bosses from further off than the rest, which show only when
                // they've come for you and are in plain view. Further, and it's a diamond.
                if (bar.boss ? p.z <= SeeBoss
                   : p.z <= SeeNormal && Aggro(e) && !Hidden(cam.transform.position, wall, e.transform))
                {
                    var below = DrawBar(bar, e, p, size, cam);
                    // Over a bar the "!" sits above the name, and over a diamond above its top
                    // corner.
                    if (Time.time < bar.alertUntil) Alert(p.x, below);
                }
                else if (p.z <= SeeDiamond)
                {
                    // The diamond is 1.2% of screen height, held between 9 and 16 px.
                    var s = Mathf.Clamp(Screen.height * 0.012f, 9f, 16f);
                    // Screen points count y up from the bottom, and GUI counts down from the top.
                    var cy = Screen.height - p.y;
                    Diamond(p.x, cy, s, ColorOf(bar), bar.elite);
                    if (Time.time < bar.alertUntil) Alert(p.x, cy - s);
                }
            }

            /// <summary>Draws a health bar with the name above it, and the hp or the shields;
            /// returns where an alert over it goes.</summary>
            private float DrawBar(Bar bar, GameEntity e, Vector3 p, float size, Camera cam)
            {
                // Screen pixels per world unit, at this distance - so the bar scales with the creature.
                var ppu = Screen.height / (2f * p.z * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
                // The clamps keep a bar readable far off and stop it filling the screen close up.
                // Bosses get the wider range.
                var max = bar.boss ? Mathf.Clamp(size * ppu, 220f, 760f) : Mathf.Clamp(size * 0.9f * ppu, 70f, 320f);
                var h = Mathf.Max(bar.boss ? 14f : 7f, max * 0.055f);
                float x = p.x - max / 2f, baseY = Screen.height - p.y - h / 2f;

                // The clamp keeps overhealed or negative health inside the bar.
                float fill = Mathf.Clamp01(e.health / e.maxHealth);
                if (bar.elite) Box(x - 4f, baseY - 4f, max + 8f, h + 8f, Gold);   // and a gold frame round it
                Box(x - 2f, baseY - 2f, max + 4f, h + 4f, new Color(0f, 0f, 0f, 0.85f));
                Box(x, baseY, max, h, new Color(0.25f, 0.05f, 0.05f, 0.9f));
                // The order is back to front: gold frame, black border, dark back, then the fill
                // on top.
                Box(x, baseY, max * fill, h, bar.fill ?? (bar.boss
                    ? new Color(0.75f, 0.1f, 0.45f, 1f)
                    : new Color(0.85f, 0.12f, 0.1f, 1f)));

                // Label size follows bar height, from 11 to 26.
                text.fontSize = (int)Mathf.Clamp(h * 1.3f, 11f, 26f);
                // "12 / 20" belongs on the bar - not over shields, which show for themselves
                string hp = bar.shields >= 0 ? "" : $"   {e.health:0.#} / {e.maxHealth:0.#}";
                if (bar.shields >= 0)
                {
                    // Plates are centred on p.x. With maxShields 3 the offsets are -1, 0 and 1,
                    // times 1.4s.
                    float s = text.fontSize * 1.3f;
                    for (int i = 0; i < bar.maxShields; i++)
                        Shield(p.x + (i - (bar.maxShields - 1) / 2f) * s * 1.4f, baseY - 4f - s,
                               s, i < bar.shields);
                    // This lifts the name above the row of plates.
                    baseY -= s + 4f;
                }

                float ty = baseY - text.fontSize * 1.6f - 2f;
                // The rect is widened 200 px each side so long names are not clipped. Word wrap is
                // off.
                var r = new Rect(x - 200f, ty, max + 400f, text.fontSize * 1.6f);
                text.normal.textColor = Color.black;
                // The black copy, offset and drawn first, is the drop shadow.
                GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), bar.name + hp, text);
                text.normal.textColor = Color.white;
                // The name in its own colour, where one was given
                GUI.Label(r, (bar.color != null ? $"<color=#{bar.color}>{bar.name}</color>" : bar.name) + hp, text);
                // This is just above the bottom of the name line, where an alert's baseline goes.
                return r.y + r.height - text.fontSize * 1.2f;
            }

            /// <summary>
            /// A shield - a square plate with a diamond on it, drawn from boxes, the diamond
            /// rotated. White when there, grey when broken.
            /// </summary>
            private static void Shield(float cx, float top, float s, bool whole)
            {
                var shadow = new Color(0f, 0f, 0f, 0.85f);
                var col = whole ? new Color(0.93f, 0.93f, 0.96f, 1f) : new Color(0.3f, 0.3f, 0.32f, 0.6f);
                float d = s * 0.8f, half = s * 0.55f, e = d * 0.7071f;   // square plate / diamond
                Box(cx - d / 2f - 2f, top - 2f, d + 4f, half + 2f, shadow);

                // RotateAroundPivot changes GUI.matrix for everything drawn after it, so the
                // matrix must be put back before the upright plate is drawn.
                var save = GUI.matrix;
                GUIUtility.RotateAroundPivot(45f, new Vector2(cx, top + half));
                Box(cx - e / 2f - 2f, top + half - e / 2f - 2f, e + 4f, e + 4f, shadow);
                Box(cx - e / 2f, top + half - e / 2f, e, e, col);
                GUI.matrix = save;                                           // back to normal
                Box(cx - d / 2f, top, d, half, col);
            }

            private static Color ColorOf(Bar bar)
            {
                if (bar.fill.HasValue) return bar.fill.Value;
                if (bar.boss) return new Color(0.75f, 0.1f, 0.45f, 1f);
                // bar.color is hex without the "#". If it cannot be parsed, the diamond is white.
                return bar.color != null && ColorUtility.TryParseHtmlString("#" + bar.color, out var c)
                     ? c : Color.white;
            }

            private static void Diamond(float cx, float cy, float s, Color c, bool elite)
            {
                // The frame, border and fill are all drawn inside the one 45° rotation. The matrix
                // is restored afterwards.
                var save = GUI.matrix;
                GUIUtility.RotateAroundPivot(45f, new Vector2(cx, cy));
                // An elite's diamond is enlarged by 1.3 before its gold frame, so the frame and
                // body grow together.
                if (elite) { s *= 1.3f; Box(cx - s / 2f - 5f, cy - s / 2f - 5f, s + 10f, s + 10f, Gold); }
                Box(cx - s / 2f - 2f, cy - s / 2f - 2f, s + 4f, s + 4f, new Color(0f, 0f, 0f, 0.85f));
                Box(cx - s / 2f, cy - s / 2f, s, s, c);
                GUI.matrix = save;
            }

            // A creature that's come for you gets a "!" - over its bar, or its diamond
            private void Alert(float cx, float bottom)
            {
                // The "!" overwrites the shared style's font size and colour. DrawBar sets both
                // again before each use.
                text.fontSize = (int)Mathf.Clamp(Screen.height * 0.035f, 22f, 44f);
                var r = new Rect(cx - 50f, bottom - text.fontSize * 1.3f, 100f, text.fontSize * 1.3f);
                text.normal.textColor = Color.black;
                GUI.Label(new Rect(r.x + 2f, r.y + 2f, r.width, r.height), "!", text);
                text.normal.textColor = new Color(1f, 0.85f, 0.1f, 1f);
                GUI.Label(r, "!", text);
            }

            private static void Box(float x, float y, float w, float h, Color c)
            {
                GUI.color = c;
                GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture);
                // GUI.color tints all later GUI drawing, so it goes back to white after each box.
                GUI.color = Color.white;
            }

            /// <summary>Rock, fence, or floor between us and it? Then its bar stays hidden.</summary>
            private static bool Hidden(Vector3 eye, Vector3 at, Transform owner)
            {
                var player = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null;
                // The hits are not in distance order, so any blocking hit at all hides the bar.
                // The mask ~0 tests every layer, and trigger colliders are ignored.
                foreach (var h in Physics.RaycastAll(eye, at - eye, Vector3.Distance(eye, at), ~0,
                                                     QueryTriggerInteraction.Ignore))
                {
                    var t = h.collider.transform;
                    // The creature's own colliders lie on the ray, because the ray ends at a point
                    // inside or just above it.
                    if (t.IsChildOf(owner)) continue;                    // the creature itself
                    if (player != null && t.IsChildOf(player)) continue; // merging with *you* isn't hiding
                    return true;
                }
                return false;
            }
        }

        // -------------------------------------------------------------------------
        // Who's come for you

        /// <summary>The tracked bosses that still exist.</summary>
        internal static IEnumerable<GameEntity> Bosses => bars.Where(b => b.boss && b.ent != null)
                                                              .Select(b => b.ent);

        internal static bool IsBoss(GameEntity e) => bars.Any(b => b.ent == e && b.boss);

        /// <summary>Make one an elite - or not - and set its immunity to match.</summary>
        internal static void SetElite(GameEntity e, bool on = true)
        {
            var b = bars.FirstOrDefault(x => x.ent == e);
            if (b != null) b.elite = on;
            Mass.Immune(e, on);
        }
        internal static bool IsElite(GameEntity e) => bars.Any(b => b.ent == e && b.elite);

        // Drops the gone, and flags a creature with an alert the first time it comes for you.
        internal static void Look()
        {
            // Destroyed entities compare equal to null under Unity's null check. They must go
            // first, because the loop below reads b.ent.dead.
            bars.RemoveAll(b => b.ent == null);
            known.RemoveWhere(e => e == null);
            foreach (var b in bars)
                if (!b.alerted && !b.ent.dead && Aggro(b.ent))
                    { b.alerted = true; b.alertUntil = Time.time + AlertTime; }
        }

        /// <summary>
        /// Has this creature come for you? Drones by their AI state, barnacles by a grab
        /// or by range, the rest by their current state or their target.
        /// </summary>
        private static bool Aggro(GameEntity e)
        {
            var p = ENT_Player.playerObject;
            // With no player, or a dead one, nothing counts as having come for you.
            if (p == null || p.dead) return false;
            switch (e)
            {
                case DEN_Drone d:
                    return d.aiState == DEN_Drone.AIStates.hunting || d.aiState == DEN_Drone.AIStates.attacking;
                case DEN_Barnacle b:
                    var t = b.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
                    if (t == null) return false;
                    // It has hold of us, or we're near enough for a tongue to reach.
                    return t.tongues.Any(x => x != null && x.GetGrabbed() == p)
                        || Vector3.Distance(p.transform.position, b.transform.position)
                           < t.scanDistance * Mathf.Max(1, b.transform.lossyScale.x);
                // A named state decides outright. Only a creature with no state or state name
                // falls through to its target.
                case AIGameEntity a when a.GetCurrentState()?.name is string s:
                    return s == "hunt";
                case AIGameEntity a:
                    return a.target != null && a.target == p.transform;
                default:
                    return false;
            }
        }
    }
}
