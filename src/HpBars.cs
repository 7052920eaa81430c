/*
 * Draws health bars and distance markers for tracked creatures using Unity's immediate-mode GUI.
 * Track finds or creates a creature's Bar record and, on first use, spawns a persistent Runner;
 * Style, SetArmour, Popup, Stun and SetElite then adjust that record. On each Update the Runner
 * calls Look, which drops destroyed creatures and starts a short "!" alert for any creature that
 * has just aggroed. On each repaint, OnGUI draws edge arrows for hunting balls and, while the
 * "hpbars" console toggle is on, a bar or a diamond marker for each record. The static bars list
 * is the state shared by all of these.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix
{
    internal static class HpBars
    {
        /// <summary>
        /// Display state for one tracked creature. The time fields hold absolute Time.time
        /// deadlines, so a mark shows while Time.time is below them.
        /// </summary>
        private class Bar
        {
            /// <summary>
            /// Compared with == null to find destroyed creatures, which relies on Unity's
            /// overloaded equality for destroyed objects.
            /// </summary>
            public GameEntity ent;
            public string name;
            /// <summary>
            /// Hex colour without the leading '#'. It goes straight into a rich-text colour tag,
            /// and ColorOf adds the '#' before parsing it.
            /// </summary>
            public string color;
            /// <summary>
            /// The renderers whose combined bounds size and place the bar. They are rebuilt on
            /// every Track call.
            /// </summary>
            public bool boss, elite; public UnityEngine.Renderer[] parts;
            public Color? fill;             // recolour for a denizen's shield window
            public int shields = -1, maxShields; public Color? shieldColor; // bag of shields: -1 hides the strip; shieldColor, when set, colours filled pips separately (denizens)
            /// <summary>
            /// Once set, alerted is never cleared by this class, so each record raises its "!" at
            /// most once, however often the creature re-aggroes.
            /// </summary>
            public bool alerted; public float alertUntil;
            /// <summary>
            /// Armour.Kind.None means no armour strip and no shield socket.
            /// </summary>
            public Armour.Kind armour;
            public string popup; public Color popupColor; public float popupUntil;
            public float stunUntil;          // holds an enemy's stun mark while it lasts
        }
        /// <summary>
        /// Searched linearly by entity. Track reuses an existing record, so each entity has at most
        /// one.
        /// </summary>
        private static readonly List<Bar> bars = new List<Bar>();
        private static readonly HashSet<GameEntity> known = new HashSet<GameEntity>();
        /// <summary>
        /// Persisted through Settings. It gates only the creature bars; the hunting-ball arrows are
        /// drawn even when it is off.
        /// </summary>
        private static bool on = true;
        private const float PopupTime = 0.8f;
        /// <summary>
        /// Compared against the screen point's z, which is the distance from the camera in world
        /// units. For example, a normal creature at 70 units gets a diamond instead of a bar.
        /// </summary>
        private const float SeeNormal = 60f, SeeBoss = 250f, SeeDiamond = 150f;
        /// <summary>
        /// Seconds the "!" stays up after aggro is first seen.
        /// </summary>
        private const float AlertTime = 3f;
        private static readonly Color WarnColor = new Color(1f, .35f, .15f);
        private static readonly Color StunColor = new Color(1f, .92f, .43f);
        private static readonly Color Gold = new Color(1f, .8f, .15f);
        private static readonly Color ArmouredFill = new Color(.5f, .5f, .53f);

        public static void Register()
        {
            // The stored setting falls back to the current value, so the default is on.
            on = Settings.Get("hpbars.on", on);
            // With no argument the command flips the flag; with an argument, anything other than
            // "off" (in any case) turns bars on. The completer offers on/off for the first
            // argument only.
            ArenaConsole.Add("hpbars", a => { on = a.Length > 0 ? a[0].ToLowerInvariant() != "off" : !on; Settings.Set("hpbars.on", on); WKMapLoader.MapApi.Say("Health bars " + (on ? "on" : "off")); },
                             "[on|off]: creature health bars", i => i == 0 ? new[] { "on", "off" } : null);
        }

        /// <summary>
        /// Safe to call again for the same creature: name, boss, colour and parts are overwritten,
        /// while armour, style, elite, alert and stun state carry over. Passing no name falls back
        /// to the prefab name. Passing boss=false does not undo an earlier Mass.Immune call.
        /// </summary>
        public static void Track(GameEntity ent, string name = null, bool boss = false, string color = null)
        {
            // Live runs before any record exists, so the drawing Runner is always present once
            // anything is tracked.
            if (ent == null) return; Live();
            var bar = bars.FirstOrDefault(b => b.ent == ent);
            if (bar == null) { bar = new Bar { ent = ent }; bars.Add(bar); known.Add(ent); }
            bar.name = name ?? Pretty(ent.gameObject.name);
            bar.boss = boss;
            if (boss) Mass.Immune(ent, true);
            bar.color = color;
            // The whole creature's bounds from its mesh renderers, leaving out tentacles and
            // tongues: long, thin and often dangling far from the body.
            bar.parts = ent.GetComponentsInChildren<Renderer>(true)
                .Where(r => (r is MeshRenderer || r is SkinnedMeshRenderer) && !r.name.Contains("Tentacle") && !r.name.Contains("Tongue")).ToArray();
        }

        /// Boss look: fill recolour and a shield strip whose filled pips take shieldColor.
        public static void Style(GameEntity ent, Color? fill, int shields = -1, int maxShields = 0, Color? shieldColor = null)
        {
            // Unlike SetArmour, Style ignores untracked creatures, so Track must come first. A
            // shields value of -1 hides the pip strip.
            var bar = bars.FirstOrDefault(b => b.ent == ent); if (bar == null) return;
            bar.shieldColor = shieldColor;
            bar.fill = fill;
            bar.shields = shields; bar.maxShields = maxShields;
        }

        internal static void SetArmour(GameEntity ent, Armour.Kind k)
        {
            if (ent == null) return;
            // An untracked creature is tracked under its prettified prefab name first, so the
            // First call below cannot throw.
            if (!bars.Any(b => b.ent == ent)) Track(ent);
            bars.First(b => b.ent == ent).armour = k;
        }
        internal static void Popup(GameEntity ent, string text, Color c)
        {
            // The text appears right of the bar for PopupTime (0.8 s) and is replaced by any later
            // popup.
            var b = bars.FirstOrDefault(x => x.ent == ent); if (b == null) return;
            b.popup = text; b.popupColor = c; b.popupUntil = Time.time + PopupTime;
        }
        /// Rush mode's stun — a yellow sigil beside the bar while it lasts.
        internal static void Stun(GameEntity ent, float until)
        {
            // until is an absolute Time.time value, not a duration.
            var b = bars.FirstOrDefault(x => x.ent == ent); if (b != null) b.stunUntil = until;
        }

        // Shorten prefab names without gutting single words: "Denizen_Shark" -> "Shark",
        // "GrappleBarnacle" -> "GrappleBarnacle". Callers pass a name when they know it.
        private static string Pretty(string n) => n.Replace("(Clone)", "").Replace("Denizen_", "").Replace("_", " ").Trim();

        /// <summary>
        /// Held statically, so every tracked creature shares one Runner.
        /// </summary>
        private static Runner runner;
        /// <summary>
        /// The null check uses Unity's equality, so a destroyed Runner is replaced on the next
        /// Track. DontDestroyOnLoad keeps it alive across scene loads.
        /// </summary>
        private static void Live()
        {
            if (runner != null) return;
            var go = new GameObject("arena_hpbars"); Object.DontDestroyOnLoad(go);
            runner = go.AddComponent<Runner>();
        }

        /// <summary>
        /// Lazily filters the live list and skips destroyed bosses.
        /// </summary>
        internal static IEnumerable<GameEntity> Bosses => bars.Where(b => b.boss && b.ent != null).Select(b => b.ent);

        internal static bool IsBoss(GameEntity e) => bars.Any(b => b.ent == e && b.boss);
        /// <summary>
        /// Immunity is applied even when the creature has no record, but no record is created for
        /// it.
        /// </summary>
        internal static void SetElite(GameEntity e, bool on = true)
        {
            var b = bars.FirstOrDefault(x => x.ent == e);
            if (b != null) b.elite = on;
            Mass.Immune(e, on);
        }
        internal static bool IsElite(GameEntity e) => bars.Any(b => b.ent == e && b.elite);

        /// Whether a creature is currently after the player.
        private static bool Aggro(GameEntity e)
        {
            // No living player means nothing can be aggroed.
            var p = ENT_Player.playerObject; if (p == null || p.dead) return false;
            // Cases are tried top to bottom, so a creature matching an earlier case never reaches
            // the generic AIGameEntity check.
            switch (e)
            {
                case DEN_Drone d: return d.aiState == DEN_Drone.AIStates.ACTION || d.aiState == DEN_Drone.AIStates.ATTACK;
                case DEN_Barnacle b:
                    if (!(b.tongueInterface is Barnacle_Tongue_Interface_Module_Basic t)) return false;
                    if (t.tongues.Any(x => x != null && x.GetGrabbed() == p)) return true;     // the player is already caught
                    // Reach grows with the barnacle's x scale but never shrinks below the base
                    // scan distance. With scanDistance 10, scale 2 gives 20 and scale 0.5 gives
                    // 10.
                    float dist = Vector3.Distance(p.transform.position, b.transform.position),
                          reach = t.scanDistance * Mathf.Max(1f, b.transform.lossyScale.x);
                    return dist < reach;   // within the tongue's scan range
                case DEN_BasicDenizen d when HopperBall.Is(d):
                    return HopperBall.Hunting(d);
                case AIGameEntity ai:
                    // When the creature has a current state, only a state named "hunt" counts;
                    // otherwise it counts only while its target is the player's transform.
                    var st = ai.GetCurrentState()?.name;
                    return st != null ? st == "hunt" : ai.target != null && ai.target == p.transform;
            }
            return false;
        }

        internal static void Look()
        {
            // Pruning comes first, so the loop below and the later draw never touch a destroyed
            // entity.
            bars.RemoveAll(b => b.ent == null);
            known.RemoveWhere(e => e == null);
            foreach (var bar in bars)
            {
                // Only the first aggro of a living creature starts the alert window.
                if (bar.alerted || bar.ent.dead || !Aggro(bar.ent)) continue;
                bar.alerted = true; bar.alertUntil = Time.time + AlertTime;
            }
        }

        /// <summary>
        /// Runs Look each frame and draws in OnGUI, timing both through Perf sections.
        /// </summary>
        private class Runner : MonoBehaviour
        {
            /// <summary>
            /// Built lazily inside OnGUI, because GUI.skin is only usable there. It is shared by
            /// every label, so its font size and colour are reset before each use.
            /// </summary>
            private GUIStyle text;
            private static readonly Perf.Section PerfLook = Perf.Make("*hp bars: look"), PerfDraw = Perf.Make("*hp bars: draw");
            private void Update() { using (PerfLook.Time()) Look(); }
            private void OnGUI() { using (PerfDraw.Time()) Gui(); }

            private static UnityEngine.Texture2D warnArrow;
            /// <summary>
            /// Baked sigil textures are 128×128.
            /// </summary>
            private const int SigilPixels = 128;   // texture size of the baked shapes
            /// <summary>
            /// Both are in the shape's -1..1 space: SigilEdge is the dark rim width and SigilSoft
            /// the antialiasing half-width.
            /// </summary>
            private const float SigilEdge = .08f, SigilSoft = .02f;
            /// <summary>
            /// Outer ring speed in degrees per second; the inner ring turns 1.5 times as fast the
            /// other way.
            /// </summary>
            private const float RingSpin = 35f;

            private void Gui()
            {
                // Drawing only on Repaint stops layout and input events from drawing everything a
                // second time.
                if (!Hud.Shown || Event.current.type != EventType.Repaint) return;
                var cam = Camera.main; if (cam == null) return;
                foreach (var ball in HopperBall.Ball.All)    // an arrow toward every hunting ball out of view
                    if (ball != null && ball.Warning && ball.Hunting) WarnArrow(cam, ball.transform.position);
                if (!on) return;
                text ??= new GUIStyle(GUI.skin.label) { alignment = TextAnchor.LowerCenter, fontStyle = FontStyle.Bold, wordWrap = false, richText = true };
                foreach (var bar in bars) Draw(cam, bar);
            }

            private void Draw(Camera cam, Bar bar)
            {
                var e = bar.ent;
                // A zero maxHealth is skipped, so DrawBar never divides by zero.
                if (e == null || e.dead || e.maxHealth <= 0f || !e.gameObject.activeInHierarchy) return;
                // Fit to the creature's apparent size; a small boss keeps a steady floor.
                var b = new Bounds(e.transform.position, Vector3.zero); bool boundsSet = false;
                for (int i = 0; i < bar.parts.Length; i++)
                {
                    var r = bar.parts[i];
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    if (boundsSet) b.Encapsulate(r.bounds); else { b = r.bounds; boundsSet = true; }
                }
                // The largest dimension, floored at 0.5 units.
                float size = Mathf.Max(.5f, Mathf.Max(b.size.x, b.size.y, b.size.z));
                // Raise the anchor along the creature's own up; a barnacle's is its forward.
                Vector3 dir = e is DEN_Barnacle snag ? snag.transform.forward : Vector3.up;
                // The raise must keep the bar above the topmost corner: projected half-extent along dir, plus 15% of size and 0.3u.
                float raise = Mathf.Abs(dir.x) * b.extents.x + Mathf.Abs(dir.y) * b.extents.y + Mathf.Abs(dir.z) * b.extents.z + .15f * size + .3f;
                float dist = Vector3.Distance(cam.transform.position, b.center);
                // dist × tan(fov/2) is half the view height at that depth. With fov 60° and dist
                // 10 that is 5.77, so raise is capped at about 2.02 units.
                raise = Mathf.Min(raise, dist * Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad) * .35f);   // ...but never more than a fraction of the view's height at that distance
                Vector3 anchor = b.center + dir * raise;
                Vector3 sp = cam.WorldToScreenPoint(anchor);
                // Points behind or almost at the camera are not drawn.
                if (sp.z <= .1f) return;
                // Bosses show their bar from farther away; normals only while aggroed and on a clear line to the anchor or the centre. Otherwise a diamond marks the creature, up to its own range.
                if (bar.boss ? sp.z > SeeBoss : sp.z > SeeNormal || !Aggro(bar.ent) || (Hidden(cam.transform.position, anchor, bar.ent.transform) && Hidden(cam.transform.position, b.center, bar.ent.transform))) { if (sp.z > SeeDiamond) return; float m = Mathf.Clamp(Screen.height * .012f, 9f, 16f); float dy = Screen.height - sp.y; Diamond(sp.x, dy, m, ColorOf(bar), bar.elite); float mark = dy - m; if (bar.armour != Armour.Kind.None && Armour.Holds(bar.ent)) { float ss = m * 1.6f; Shield(sp.x, mark - ss - 3f, ss, ArmourColor(bar.armour)); mark -= ss + 3f; } if (Time.time < bar.stunUntil) { float sg = m * 2.4f; StunSigil(sp.x, mark - sg / 2f - 3f, sg); mark -= sg + 3f; } if (Time.time < bar.alertUntil) Alert(sp.x, mark); return; }
                // DrawBar returns the y that the "!" sits on, which is above every strip it drew.
                float pixels = DrawBar(bar, e, sp, size, cam);
                if (Time.time < bar.alertUntil) Alert(sp.x, pixels);
            }

            private float DrawBar(Bar bar, GameEntity e, Vector3 sp, float size, Camera cam)
            {
                // Pixels per world unit at depth z. With a 1080-pixel screen, z = 10 and fov 60°,
                // that is 1080 / (2 × 10 × 0.577) ≈ 93.5.
                float pxPerUnit = Screen.height / (2f * sp.z * Mathf.Tan(cam.fieldOfView * .5f * Mathf.Deg2Rad));
                // A 2-unit normal creature at that depth gets 2 × 0.9 × 93.5 ≈ 168 px, inside the
                // 70–320 clamp.
                float width = bar.boss ? Mathf.Clamp(size * pxPerUnit, 220f, 760f) : Mathf.Clamp(size * .9f * pxPerUnit, 70f, 320f);
                // For 168 px this gives 9.24 px; the floor is 7 px, or 14 px for a boss.
                float height = Mathf.Max(bar.boss ? 14f : 7f, width * .055f);

                // Screen y counts up from the bottom, GUI y down from the top, hence the flip.
                float x = sp.x - width / 2f, y = Screen.height - sp.y - height / 2f;
                // Clamped so overhealing or negative health never draws outside the track.
                float ratio = Mathf.Clamp01(e.health / e.maxHealth);
                if (bar.elite) Box(x - 4, y - 4, width + 8, height + 8, Gold);     // gold frame behind the bar
                Box(x - 2, y - 2, width + 4, height + 4, new Color(0, 0, 0, .85f)); // backing = border + empty track
                Box(x, y, width, height, new Color(.25f, .05f, .05f, .9f));
                bool hasArmour = bar.armour != Armour.Kind.None;
                bool armoured = hasArmour && Armour.Holds(e);
                // Fill priority: grey while armour holds, then the Style fill, then boss magenta,
                // then red.
                Box(x, y, width * ratio, height, armoured ? ArmouredFill : bar.fill ?? (bar.boss ? new Color(.75f, .1f, .45f, 1f) : new Color(.85f, .12f, .1f)));

                // For a 9.24 px bar this is 12.
                text.fontSize = (int)Mathf.Clamp(height * 1.3f, 11f, 26f);
                if (Time.time < bar.popupUntil) Note(x + width + 8, y + height / 2f, bar.popup, bar.popupColor);
                if (Time.time < bar.stunUntil)   // rush mode's stun mark left of the bar
                {
                    float sg = Mathf.Max(30f, text.fontSize * 2.4f);
                    StunSigil(x - (bar.elite ? 12f : 8f) - sg / 2f, y + height / 2f, sg);
                }

                // Health uses "0.#" formatting, so 45 shows as "45" and 12.5 as "12.5".
                string tail = bar.shields >= 0 && bar.shieldColor == null ? "" : $"   {e.health:0.#} / {e.maxHealth:0.#}";   // plain shield pips replace the health readout
                if (hasArmour)
                {
                    // The armour strip sits 3 px above the bar at 70% of its height. y then moves
                    // above the strip and its socket, so the pips and name stack higher.
                    float ah = Mathf.Max(5f, height * .7f), ay = y - 3f - ah;
                    float k = Armour.Max(e);
                    Box(x - 2, ay - 2, width + 4, ah + 4, new Color(0, 0, 0, .85f));
                    Box(x, ay, width, ah, new Color(.12f, .12f, .13f, .9f));
                    // Guarding k > 0 avoids dividing by zero when the creature has no armour
                    // capacity.
                    if (k > 0f) Box(x, ay, width * Mathf.Clamp01(Armour.Left(e) / k), ah, ArmourColor(bar.armour));
                    float sh = text.fontSize * 1.5f;
                    if (armoured) Shield(sp.x, ay - 4 - sh, sh, ArmourColor(bar.armour));
                    else Shield(sp.x, ay - 4 - sh, sh, false);   // empty socket
                    y = ay - sh - 4;
                    // The armour readout appears only when there are no shield pips, and goes
                    // ahead of the health tail.
                    if (bar.shields < 0) tail = $"   [A {Armour.Left(e):0.#}/{k:0.#}]" + tail;
                }
                if (bar.shields >= 0)   // bag of shields above the bar
                {
                    float sh = text.fontSize * 1.3f;
                    for (int i = 0; i < bar.maxShields; i++)
                    {
                        // Pips are centred on the anchor: with three, the offsets are -1, 0 and 1
                        // pip spacings of 1.4 × sh.
                        float sx = sp.x + (i - (bar.maxShields - 1) / 2f) * sh * 1.4f;
                        if (bar.shieldColor != null) Shield(sx, y - 4 - sh, sh, i < bar.shields ? bar.shieldColor.Value : new Color(.3f, .3f, .32f, .6f));
                        else Shield(sx, y - 4 - sh, sh, i < bar.shields);
                    }
                    y -= sh + 4;
                }
                // Widened by 200 px on each side so the centred name is not clipped on narrow
                // bars. It sits just above whatever was stacked last.
                var rect = new Rect(x - 200, y - text.fontSize * 1.6f - 2, width + 400, text.fontSize * 1.6f);
                // The shadow is drawn first, 1.5 px down-right, without the colour tag, which
                // would otherwise override its black.
                text.normal.textColor = Color.black; GUI.Label(new Rect(rect.x + 1.5f, rect.y + 1.5f, rect.width, rect.height), bar.name + tail, text);
                text.normal.textColor = Color.white;
                GUI.Label(rect, (bar.color != null ? $"<color=#{bar.color}>{bar.name}</color>" : bar.name) + tail, text);
                // Returns a point 0.4 font sizes below the label's top, where the "!" rests.
                return rect.y + rect.height - text.fontSize * 1.2f;
            }

            // Shield badge: filled near-white when whole, dim grey when empty.
            private static void Shield(float cx, float top, float s, bool whole) => Shield(cx, top, s, whole ? new Color(.93f, .93f, .96f) : new Color(.3f, .3f, .32f, .6f));
            /// <summary>
            /// The badge is a rectangle above a square rotated 45° about the rectangle's bottom
            /// centre, which gives a pointed base. The square's side is w × 0.7071, so its diagonal
            /// equals w. The outlines go down first and the face rectangle last, covering the
            /// diamond's upper half.
            /// </summary>
            private static void Shield(float cx, float top, float s, Color face)
            {
                var black = new Color(0f, 0f, 0f, .85f);
                float w = s * .8f, h = s * .55f, d = w * .7071f;
                Box(cx - w / 2 - 2, top - 2, w + 4, h + 2, black);
                var m = GUI.matrix;
                GUIUtility.RotateAroundPivot(45f, new Vector2(cx, top + h));
                Box(cx - d / 2 - 2, top + h - d / 2 - 2, d + 4, d + 4, black);
                Box(cx - d / 2, top + h - d / 2, d, d, face);
                GUI.matrix = m;
                Box(cx - w / 2, top, w, h, face);
            }

            // Off-screen threat: an arrow at the screen edge on the line from the centre,
            // pointing toward it.
            private static void WarnArrow(Camera cam, Vector3 at)
            {
                var sp = cam.WorldToScreenPoint(at);
                // No arrow when the point is in front of the camera and inside the screen.
                if (sp.z > 0 && sp.x >= 0 && sp.x <= Screen.width && sp.y >= 0 && sp.y <= Screen.height) return;
                float ox = Screen.width / 2f, oy = Screen.height / 2f;
                var dir = new Vector2(sp.x - ox, oy - sp.y);
                // Points behind the camera project mirrored, so the direction is flipped.
                if (sp.z <= 0) dir = -dir;
                if (dir.sqrMagnitude < 1f) dir = Vector2.down;
                float s = Mathf.Max(36f, Screen.height * .05f), half = s * .75f;
                // k scales the direction until it meets a rectangle inset by half an arrow from
                // each edge. On a 1920-wide screen with dir (1000, 0), c lands at x = 960 + (960 −
                // half).
                float k = Mathf.Min((ox - half) / Mathf.Max(.01f, Mathf.Abs(dir.x)), (oy - half) / Mathf.Max(.01f, Mathf.Abs(dir.y)));
                var c = new Vector2(ox, oy) + dir * k;

                if (warnArrow == null) warnArrow = Bake(ArrowShape);
                var m = GUI.matrix; GUI.color = WarnColor;
                // The baked arrow points up, so atan2(x, −y) rotates it to the direction; dir (0,
                // −1), which is screen up, gives 0°.
                GUIUtility.RotateAroundPivot(Mathf.Atan2(dir.x, -dir.y) * Mathf.Rad2Deg, c);
                GUI.DrawTexture(new Rect(c.x - s / 2, c.y - s / 2, s, s), warnArrow);
                GUI.matrix = m; GUI.color = Color.white;
            }
            /// <summary>
            /// Signed distance to a triangle pointing toward +y with a flat base at y = −0.6;
            /// negative inside.
            /// </summary>
            private static float ArrowShape(Vector2 p)
                => Mathf.Max(Mathf.Abs(p.x) * .894f + (p.y - .7f) * .447f, -p.y - .6f);

            private static Texture2D stunStar, stunRingIn, stunRingOut; // the sigil: star with two rings spinning opposite ways

            private static void StunSigil(float cx, float cy, float s) // rush mode's mark
            {
                // All three textures are baked once, on first use.
                if (stunStar == null)
                {
                    stunStar = Bake(StarShape);
                    stunRingIn = Bake(p => RingShape(p, .66f, 2f));
                    stunRingOut = Bake(p => RingShape(p, .88f, 3f));
                }
                var r = new Rect(cx - s / 2f, cy - s / 2f, s, s); var m = GUI.matrix;
                GUI.color = StunColor;
                // The outer ring turns at RingSpin while the inner one turns 1.5 times as fast the
                // other way. The star stays still, and GUI.color tints all three yellow.
                GUIUtility.RotateAroundPivot(Time.time * RingSpin % 360f, r.center);
                GUI.DrawTexture(r, stunRingOut);
                GUI.matrix = m;
                GUIUtility.RotateAroundPivot(-Time.time * RingSpin * 1.5f % 360f, r.center);
                GUI.DrawTexture(r, stunRingIn);
                GUI.matrix = m;
                GUI.DrawTexture(r, stunStar);
                GUI.color = Color.white;
            }
            // Bakes a signed-distance shape into a texture: soft alpha at the edge, dark outline inside it.
            private static Texture2D Bake(System.Func<Vector2, float> shape)
            {
                var px = new Color32[SigilPixels * SigilPixels];
                for (int y = 0; y < SigilPixels; y++) for (int x = 0; x < SigilPixels; x++)
                {
                    // Each pixel centre is mapped into -1..1 on both axes before the shape is
                    // sampled.
                    float d = shape(new Vector2(((x + .5f) / SigilPixels) * 2 - 1, ((y + .5f) / SigilPixels) * 2 - 1));
                    // RGB is white only inside the shape, while alpha (k) covers the shape grown
                    // by SigilEdge, so the band between them is opaque black. When drawn,
                    // GUI.color tints only the white interior.
                    byte a = (byte)(255 * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-SigilSoft, SigilSoft, d))));
                    byte k = (byte)(255 * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(SigilEdge - SigilSoft, SigilEdge + SigilSoft, d))));
                    px[y * SigilPixels + x] = new Color32(a, a, a, k);
                }
                // Mipmaps with trilinear filtering keep the sigils smooth when drawn small.
                // HideAndDontSave keeps the texture out of the scene and out of unused-asset
                // unloading.
                var t = new Texture2D(SigilPixels, SigilPixels, TextureFormat.RGBA32, true); t.filterMode = FilterMode.Trilinear;
                t.wrapMode = TextureWrapMode.Clamp; t.hideFlags = HideFlags.HideAndDontSave;
                // Apply(true, true) builds the mipmaps and then drops the CPU-side copy, so the
                // texture can no longer be read back.
                t.SetPixels32(px); t.Apply(true, true);
                return t;
            }
            private static float StarShape(Vector2 p)    // five-pointed star, point up
            {
                var n2 = new Vector2(.809017f, -.587785f);   // 72° fold planes
                var n3 = new Vector2(-n2.x, n2.y);
                p.x = Mathf.Abs(p.x);
                // Mirroring x and reflecting across the two fold planes brings every point into
                // one wedge, so only one edge segment needs measuring.
                for (int i = 0; i < 2; i++) p -= 2 * Mathf.Max(Vector2.Dot(i == 0 ? n2 : n3, p), 0) * (i == 0 ? n2 : n3);
                p.x = Mathf.Abs(p.x);
                p.y -= .44f;
                Vector2 a = .5f * new Vector2(-n2.y, n2.x) - Vector2.up, w = p - a * Mathf.Clamp(Vector2.Dot(p, a) / Vector2.Dot(a, a), 0, .44f);
                float u = p.y * a.x - p.x * a.y;
                float d = w.magnitude;
                return u > 0 ? d : -d;                // negative inside
            }
            private static float RingShape(Vector2 p, float radius, float gaps)   // arcs with round caps
            {
                // along is the arc length from the middle of the nearest of `gaps` equal sectors;
                // a gap opens where that length is under 0.2.
                float dist = p.magnitude, along = Mathf.Abs(Mathf.Repeat(Mathf.Atan2(p.y, p.x) / (2 * Mathf.PI) * gaps, 1) - .5f) / gaps * 2 * Mathf.PI * dist;
                // The ring is a band 0.1 wide around the radius. With gaps = 3 it splits into
                // three arcs.
                return Mathf.Max(Mathf.Abs(dist - radius) - .05f, .2f - along);
            }

            private static Color ColorOf(Bar bar)
            {
                // Diamond colour priority: Style fill, then boss magenta, then the parsed hex
                // colour, then white when there is none or it fails to parse.
                if (bar.fill != null) return bar.fill.Value;
                if (bar.boss) return new Color(.75f, .1f, .45f);
                return bar.color != null && ColorUtility.TryParseHtmlString("#" + bar.color, out var c) ? c : Color.white;
            }
            private static void Diamond(float cx, float cy, float s, Color c, bool elite)
            {
                var m = GUI.matrix;
                GUIUtility.RotateAroundPivot(45f, new Vector2(cx, cy));
                // An elite diamond grows by 30% and gains a 5 px gold frame.
                if (elite) { s *= 1.3f; Box(cx - s / 2 - 5, cy - s / 2 - 5, s + 10, s + 10, Gold); }  // gold frame for elites
                Box(cx - s / 2 - 2, cy - s / 2 - 2, s + 4, s + 4, new Color(0, 0, 0, .85f));
                Box(cx - s / 2, cy - s / 2, s, s, c);
                GUI.matrix = m;
            }
            /// <summary>
            /// Every kind other than Gold maps to the grey colour.
            /// </summary>
            private static Color ArmourColor(Armour.Kind k) => k == Armour.Kind.Gold ? Armour.GoldColor : Armour.GrayColor;
            private void Note(float x, float cy, string s, Color c)
            {
                // The alignment is restored afterwards because the same style also draws the bar
                // labels.
                var al = text.alignment; text.alignment = TextAnchor.MiddleLeft;
                var r = new Rect(x, cy - text.fontSize, 300, text.fontSize * 2);
                text.normal.textColor = Color.black; GUI.Label(new Rect(r.x + 1.5f, r.y + 1.5f, r.width, r.height), s, text);
                text.normal.textColor = c; GUI.Label(r, s, text);
                text.alignment = al;
            }
            private void Alert(float cx, float bottom)
            {
                // This overwrites the shared font size, which DrawBar sets again before its next
                // use.
                text.fontSize = (int)Mathf.Clamp(Screen.height * .035f, 22f, 44f);
                // The "!" box has its bottom edge at the given y.
                var r = new Rect(cx - 50, bottom - text.fontSize * 1.3f, 100, text.fontSize * 1.3f);
                text.normal.textColor = Color.black; GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), "!", text);
                text.normal.textColor = new Color(1f, .85f, .1f);
                GUI.Label(r, "!", text);
            }
            private static void Box(float x, float y, float w, float h, Color c)
            {
                // GUI.color is reset so later GUI calls are not tinted.
                GUI.color = c; GUI.DrawTexture(new Rect(x, y, w, h), Texture2D.whiteTexture); GUI.color = Color.white;
            }

            // Whether anything other than the creature itself or the player blocks the line
            // from the eye to the point; triggers are ignored.
            private static bool Hidden(Vector3 eye, Vector3 at, Transform owner)
            {
                var player = ENT_Player.playerObject != null ? ENT_Player.playerObject.transform : null;
                // Casts on all layers up to the point itself; any hit not belonging to the
                // creature or the player counts as blocking, so hit order does not matter.
                foreach (var hit in Physics.RaycastAll(eye, at - eye, Vector3.Distance(eye, at), -1, QueryTriggerInteraction.Ignore))
                {
                    var t = hit.collider.transform;
                    if (t.IsChildOf(owner)) continue;                       // the creature itself
                    if (player != null && t.IsChildOf(player)) continue;    // the player's own body
                    return true;
                }
                return false;
            }
        }
    }
}
