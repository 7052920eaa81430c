using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace QuameNix;

// The teen barnacle: a small barnacle whose roots reach out to nearby surfaces and raise a small
// barnacle at each point. It is shielded until its roots are cut; a cut root hunts you.
internal class MotherTeen : MonoBehaviour
{
    public const string Title = "Teen Barnacle";
    const float Health = 100f, Blasts = 2f, HammerHits = 100f;
    const float RootHealth = 5f;
    const int Roots = 3;
    const float Thickness = 1.5f;
    const float Reach = 14f, MinOut = 2f, Apart = 2.5f, ShotSpeed = 40f;
    const float BabyEvery = 60f;
    const float HuntRange = 24f, HuntCycle = 3f, Lead = 0.3f, Slower = 0.85f, Rest = 1.5f, AirMiss = 1f, WanderGap = 2f;
    static readonly Color Purple = new Color(0.7f, 0.4f, 1f, 1f);
    const string PurpleHex = "b366ff";
    // How far the body and the roots are tinted purple.
    const float BodyTint = 0.3f, RootTint = 0.7f;
    MotherBarnacle mother;
    DEN_Barnacle den;
    Barnacle_Tongue_Interface_Module_Basic tongues;
    float size;
    float nextShot;
    float nextWander;
    // One of these per tongue: where it points, whether it is cut, and its baby.
    readonly Dictionary<Barnacle_Tongue_Basic, Root> roots = new Dictionary<Barnacle_Tongue_Basic, Root>();
    static readonly Dictionary<Barnacle_Tongue_Basic, MotherTeen> owners = new Dictionary<Barnacle_Tongue_Basic, MotherTeen>();
    static readonly Dictionary<DEN_Barnacle, MotherTeen> teens = new Dictionary<DEN_Barnacle, MotherTeen>();
    // The tongues of the babies, and the module each of them belongs to.
    static readonly Dictionary<Barnacle_Tongue_Basic, Barnacle_Tongue_Interface_Module_Basic> babyTongues =
        new Dictionary<Barnacle_Tongue_Basic, Barnacle_Tongue_Interface_Module_Basic>();
    readonly List<(Material, string, Color)> body = new List<(Material, string, Color)>();
    readonly Dictionary<Material, (string, Texture)> skins = new Dictionary<Material, (string, Texture)>();
    int painted = -1;

    internal static IEnumerable<DEN_Barnacle> All => teens.Keys;
    internal static bool Owns(Barnacle_Tongue_Basic t) => !(t is null) && owners.ContainsKey(t);

    // The shield count: every root that is neither cut nor spare.
    int Shields => roots.Values.Count(r => !r.cut && !r.spare);
    internal static Barnacle_Tongue_Interface_Module_Basic Module(Barnacle_Tongue_Basic t) =>
        !(t is null) && owners.TryGetValue(t, out MotherTeen m) && m ? m.tongues : null;
    internal static bool IsTeen(DEN_Barnacle b) => b && teens.ContainsKey(b);
    internal static bool Shielded(DEN_Barnacle b) =>
        b && teens.TryGetValue(b, out MotherTeen m) && m && m.Shields > 0;
    internal static bool IsBaby(Barnacle_Tongue_Basic t) => !(t is null) && babyTongues.ContainsKey(t);

    // A baby grabs only when nothing solid lies between its tongue and its reach point, or what
    // lies there is you.
    internal static bool BabyGrabs(Barnacle_Tongue_Basic t)
    {
        // Only for a tongue IsBaby accepts; an unknown tongue throws here.
        Barnacle_Tongue_Interface_Module_Basic m = babyTongues[t];
        if (m == null || !t.tongue) return false;
        // Grabs when the line to the reach point is clear, or when the first thing it hits belongs
        // to the player.
        return !Physics.Linecast(t.tongue.position, t.GetReachPosition(), out RaycastHit h, m.playerMask) ||
               h.collider.GetComponentInParent<ENT_Player>();
    }

    // Forgets the tongues of babies that are gone and remembers the tongues of the new one.
    static void AddBaby(GameObject go)
    {
        Barnacle_Tongue_Interface_Module_Basic m =
            go?.GetComponentInChildren<DEN_Barnacle>()?.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
        if (m?.tongues == null) return;
        // The map is static and outlives barnacles, so dead entries are pruned before new ones are
        // added. They are collected first because a Dictionary cannot be changed while it is
        // enumerated.
        List<Barnacle_Tongue_Basic> dead = new List<Barnacle_Tongue_Basic>();
        foreach (KeyValuePair<Barnacle_Tongue_Basic, Barnacle_Tongue_Interface_Module_Basic> e in babyTongues)
            if (e.Value == null || !e.Key?.tongue) dead.Add(e.Key);
        foreach (Barnacle_Tongue_Basic t in dead) babyTongues.Remove(t);
        foreach (Barnacle_Tongue_Basic t in m.tongues)
            if (!(t is null)) babyTongues[t] = m;
    }

    public static GameObject Spawn(MotherBarnacle mother, Vector3 at, Vector3 normal, Vector3 up,
        float size, Transform parent)
    {
        GameObject prefab = Spawner.Prefab("Denizen_Barnacle_Small");
        if (!prefab) return null;
        GameObject go = Spawner.Spawn(prefab, at, normal, parent);
        if (!go) return null;
        go.name = Title;
        float width = Spawner.Width(go);
        // Scales the prefab so its width matches size. A 0.5 m wide prefab with size 2 is scaled
        // ×4. The 0.05 floor keeps a zero width from blowing up the scale.
        go.transform.localScale *= size / Mathf.Max(width, 0.05f);
        MotherBarnacle.CenterOn(go, at, normal);
        go.AddComponent<MotherTeen>().Setup(mother, size);
        ArenaPlugin.Log.LogInfo($"{Title}: {size:0.#} m across at {at}");
        return go;
    }

    void Setup(MotherBarnacle m, float s)
    {
        mother = m;
        size = s;
        den = GetComponent<DEN_Barnacle>();
        tongues = den?.tongueInterface as Barnacle_Tongue_Interface_Module_Basic;
        if (!den || tongues == null)
        {
            ArenaPlugin.Log.LogWarning($"{Title}: the barnacle has no tongues.");
            return;
        }
        // Registered only after the tongue check, so Tick ignores a barnacle whose setup failed.
        teens[den] = this;

        MotherBarnacle.SetToughness(den, Health, Blasts, HammerHits);
        tongues.scanDistance = HuntRange;
        tongues.tongueSpeed *= Slower;
        tongues.tongueRetractTime = Rest;
        MotherBarnacle.GrowTongues(tongues, Roots, base.transform, Title);
        int i = 0;
        foreach (Barnacle_Tongue_Basic t in tongues.tongues)
        {
            if (!t || !t.tongue) continue;
            owners[t] = this;
            // Tongues past the first Roots start cut and spare, so they never shield, hunt or
            // raise a baby. i only counts tongues that pass the check above, so the first three
            // live tongues are the real roots.
            roots[t] = new Root { cut = i >= Roots, spare = i++ >= Roots };
            MotherBarnacle.SetTongueHealth(t, RootHealth);
        }
        HpBars.Track(den, Title, false, PurpleHex);
        HpBars.Style(den, Purple);

        // Tint the body and the roots purple; the body's paint and textures are kept so the
        // shield can be painted over them.
        bool IsMesh(Renderer r) =>
            r is MeshRenderer || r is SkinnedMeshRenderer;
        foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
        {
            if (!IsMesh(r)) continue;
            // A renderer counts as root when it sits under any tongue's transform.
            bool onRoot = tongues.tongues.Any(x => x && x.tongue && r.transform.IsChildOf(x.tongue));
            foreach (Material mat in r.materials)
            {
                foreach (string p in new[] { "_Color", "_BaseColor", "_MainColor", "_Tint" })
                {
                    if (!mat || !mat.HasProperty(p)) continue;
                    Color c = mat.GetColor(p);
                    Color to = Color.Lerp(c, new Color(Purple.r, Purple.g, Purple.b, c.a), onRoot ? RootTint : BodyTint);
                    mat.SetColor(p, to);
                    // Only body colours are kept for shield painting; roots keep their tint
                    // whatever the shield.
                    if (!onRoot) body.Add((mat, p, to));
                }
                string tex = onRoot || !mat
                    ? null
                    : new[] { "_MainTex", "_BaseMap", "_MainTexture" }.FirstOrDefault(mat.HasProperty);
                if (tex != null && !skins.ContainsKey(mat))
                {
                    skins[mat] = (tex, mat.GetTexture(tex));
                }
            }
        }
    }

    void OnDestroy()
    {
        if (den) teens.Remove(den);
        // The maps are static, so a destroyed teen must take its tongues out of them.
        foreach (var t in roots.Keys) owners.Remove(t);
        foreach (var r in roots.Values) MotherBarnacle.DropSign(ref r.sign);
    }

    /// <summary>Runs a teen's frame. Returns whether the barnacle was one of ours.</summary>
    internal static bool Tick(DEN_Barnacle b)
    {
        if (!b || !teens.TryGetValue(b, out MotherTeen m) || !m) return false;
        // An error is logged rather than thrown, and the barnacle is still reported as ours.
        try { m.After(); }
        catch (Exception e) { ArenaPlugin.Log.LogWarning($"{Title}: {e.Message}"); }
        return true;
    }

    /// <summary>A root that has reached its point is cut: it stops raising babies and hunts you.</summary>
    internal static void Cut(Barnacle_Tongue_Basic t)
    {
        if (t is null || !owners.TryGetValue(t, out MotherTeen m) || !m) return;
        Root r = m.roots[t];
        // A root that never reached its point, or is already cut, is left alone. Spare roots are
        // already cut.
        if (r.cut || !r.shot) return;
        r.cut = true;
        MotherBarnacle.DropSign(ref r.sign);
        MotherBarnacle.SetTongueHealth(t, RootHealth);
        ArenaPlugin.Log.LogInfo($"{Title}: a root cut; its baby won't grow back, it hunts you now");
    }

    /// <summary>Called for a tongue while it aims: a teen's cut root picks its own target.</summary>
    internal static void Aim(Barnacle_Tongue_Basic t)
    {
        // Hold runs for every tongue, before the check for a teen's root.
        MotherBarnacle.Hold(t);
        if (!t?.tongue || !owners.TryGetValue(t, out MotherTeen m) || !m) return;
        try { m.Hunt(t); }
        catch (Exception e) { ArenaPlugin.Log.LogWarning($"{Title} aim: {e.Message}"); }
    }

    /// <summary>A cut root lunges at where you are heading when it can see you; otherwise it
    /// wanders onto a nearby surface now and then.</summary>
    void Hunt(Barnacle_Tongue_Basic t)
    {
        Root r = roots[t];
        // A root still standing aims through After and Shoot, not here.
        if (!den || den.dead || !r.cut || r.spare) return;
        Vector3 from = t.tongue.position;
        ENT_Player player = ENT_Player.playerObject;
        Vector3 goal, dir;
        RaycastHit h;
        if (player && !player.dead && player.cCon)
        {
            Vector3 centre = player.transform.TransformPoint(player.cCon.center);
            // Aims 0.3 s ahead of your movement. Running at 10 m/s moves the goal 3 m in front of
            // you.
            goal = centre + player.cCon.velocity * Lead;
            dir = centre - from;
            // Range and angle are measured to the led goal, but sight is tested to your centre.
            // Only something other than you between root and centre blocks the lunge.
            if ((goal - from).magnitude <= HuntRange && Vector3.Angle(base.transform.forward, goal - from) <= 85f
                && (!MotherBarnacle.FirstHit(base.transform, from, dir.normalized, dir.magnitude,
                        tongues.hitMask | tongues.playerMask, null, out h)
                    || h.collider.transform.IsChildOf(player.transform)))
            {
                // The cooldown is checked only after the player is seen, so a root that sees you
                // waits here rather than wandering off.
                if (Time.time < nextShot) return;
                dir = (goal - from).normalized;
                bool hit = MotherBarnacle.FirstHit(base.transform, from, dir, HuntRange,
                    tongues.hitMask, null, out h);
                // The more cut roots hunt, the sooner the next lunge.
                nextShot = Time.time + HuntCycle / Mathf.Max(1, roots.Values.Count(x => x.cut && !x.spare));
                Send(t, hit ? h.point : from + dir * HuntRange,
                    atYou: true, surface: hit && !h.collider.GetComponentInParent<GameEntity>());
                return;
            }
        }

        if (Time.time < nextWander) return;
        nextWander = Time.time + WanderGap;
        // At most 8 random directions, each kept within the forward cone where the dot product is
        // at least 0.3.
        for (int i = 0; i < 8; i++)
        {
            do goal = Random.onUnitSphere;
            while (Vector3.Dot(goal, base.transform.forward) < 0.3f);
            if (MotherBarnacle.FirstHit(base.transform, from, goal, Reach, tongues.hitMask,
                null, out h) && !h.collider.GetComponentInParent<GameEntity>()
                && !MotherBarnacle.PastBarrel(from, h.point))
            {
                Send(t, h.point, atYou: false, surface: true);
                return;
            }
        }
    }

    void Send(Barnacle_Tongue_Basic t, Vector3 point, bool atYou, bool surface)
    {
        Root r = roots[t];
        r.atYou = atYou;
        r.shotAt = Time.time;
        r.surface = surface;
        // Same aim set-up as Shoot, but without Extend.
        MotherBarnacle.targetFound.Invoke(t) = true;
        MotherBarnacle.wanderTarget.Invoke(t) = false;
        MotherBarnacle.aimPoint.Invoke(t) = point;
    }

    /// <summary>Paints the shield: grey while every root stands, darker while some do, her own
    /// purple once all are cut.</summary>
    void Look()
    {
        int shields = den.dead ? 0 : Shields;
        // painted caches the last shield count, so the body is repainted only when it changes. It
        // starts at -1, so the first frame always paints.
        if (shields == painted) return;
        painted = shields;
        int total = roots.Values.Count(r => !r.spare);
        if (shields > 0) HpBars.Style(den, MotherBarnacle.ShieldGrey, shields, total);
        else HpBars.Style(den, Purple);
        bool full = shields >= total;
        Color grey = MotherBarnacle.ShieldGrey;
        Color half = MotherBarnacle.HalfShield;
        foreach ((Material mat, string prop, Color colour) in body)
        {
            if (!mat) continue;
            // With full shields the body turns flat grey and keeps its alpha. Partial shields
            // darken the stored tint by HalfShield. At zero shields the stored tint comes back.
            Color c = full ? new Color(grey.r, grey.g, grey.b, colour.a)
                : shields > 0 ? new Color(colour.r * half.r, colour.g * half.g, colour.b * half.b, colour.a)
                : colour;
            mat.SetColor(prop, c);
            if (skins.TryGetValue(mat, out (string, Texture) skin))
                mat.SetTexture(skin.Item1, full ? Texture2D.whiteTexture : skin.Item2);
        }
        // The painted check above means this logs only once, when the count first drops to zero.
        if (shields == 0 && total > 0 && !den.dead)
            ArenaPlugin.Log.LogInfo($"{Title}: shield down, it can be hurt now");
    }

    /// <summary>Keeps the cut roots cycling: a lunge at you that latched in the air lets go soon,
    /// and once every cut root is out, the oldest latched one is pulled back while you are near.</summary>
    void Chase()
    {
        if (den.dead) return;
        ENT_Player player = ENT_Player.playerObject;
        int busy = 0;
        Barnacle_Tongue_Basic oldest = null;
        foreach (KeyValuePair<Barnacle_Tongue_Basic, Root> kv in roots)
        {
            Barnacle_Tongue_Basic t = kv.Key;
            Root r = kv.Value;
            if (!r.cut || r.spare || !t?.tongue) continue;
            Barnacle_Tongue_Core.TongueState state = t.GetState();
            if (state == Barnacle_Tongue_Core.TongueState.DORMANT
                || state == Barnacle_Tongue_Core.TongueState.RETRACTING)
            {
                busy++;
            }
            else if (state == Barnacle_Tongue_Core.TongueState.ACTIVE && t.HasLatched() && t.GetGrabbed() == null)
            {
                // A lunge at you that latched in the air may stay out at most AirMiss, 1 s.
                if (r.atYou && !r.surface)
                {
                    MotherBarnacle.reachTime.Invoke(t) = Mathf.Min(MotherBarnacle.reachTime.Invoke(t), AirMiss);
                }
                else
                {
                    // A lunge that struck a surface stays latched until Chase pulls it back.
                    if (r.atYou) MotherBarnacle.reachTime.Invoke(t) = 999f;
                    if (oldest is null || r.shotAt < roots[oldest].shotAt) oldest = t;
                }
            }
        }
        // The oldest latched root is pulled back only when no cut root is dormant or retracting
        // and you are within HuntRange. This frees a root for the next lunge.
        if (busy == 0 && !(oldest is null) && player && !player.dead
            && Vector3.Distance(player.transform.position, base.transform.position) < HuntRange)
        {
            oldest.Retract();
        }
    }

    /// <summary>A cut root may grab you only while no other tongue of this barnacle holds you.</summary>
    internal static bool Grabs(Barnacle_Tongue_Basic t)
    {
        if (!owners.TryGetValue(t, out MotherTeen m) || !m || !m.den || m.den.dead
            || !m.roots[t].cut || m.roots[t].spare) return false;
        ENT_Player player = ENT_Player.playerObject;
        return !player || !m.tongues.tongues.Any(
            x => x != t && x && x.GetGrabbed() == player);
    }

    /// <summary>Each frame: the shield paint, the hunt, and for every standing root its reach,
    /// its countdown sign and the baby at its point.</summary>
    void After()
    {
        Look();
        Chase();
        foreach (KeyValuePair<Barnacle_Tongue_Basic, Root> kv in roots)
        {
            Barnacle_Tongue_Basic t = kv.Key;
            Root r = kv.Value;
            MotherBarnacle.FitTentacle(t, Thickness, out _);
            // A root holding a prop gets no hitbox.
            bool held = t.GetGrabbed() is CL_Prop;
            MotherBarnacle.Hitbox(t, !held);

            // Seconds until the dead baby may grow back; it is negative once BabyEvery has passed.
            float wait = r.babyDied + BabyEvery - Time.time;
            bool warn = !den.dead && !r.cut && r.shot && r.hadBaby
                && (!r.baby || r.baby.dead) && mother && mother.Respawns && wait > 0f;
            // The sign floats 1.2 m off the surface at the root's point and gets no text when
            // there is nothing to warn of.
            MotherBarnacle.Countdown(ref r.sign, r.point + r.normal * 1.2f,
                warn ? $"baby in {Mathf.CeilToInt(wait)}s" : null, 0.3f, transform.parent);
            if (den.dead || r.cut) continue;
            Barnacle_Tongue_Core.TongueState state = t.GetState();
            if (state == Barnacle_Tongue_Core.TongueState.DORMANT)
            {
                // A dormant root picks a new point. If all 16 tries in Shoot fail, shot stays
                // false and it tries again next frame.
                r.shot = false;
                Shoot(t, r);
            }
            else if (r.shot && state == Barnacle_Tongue_Core.TongueState.ACTIVE)
            {
                // A very long reach time keeps the root out at its point.
                MotherBarnacle.reachTime.Invoke(t) = 999f;
                if (!t.HasLatched())
                {
                    // Slides the reach point at ShotSpeed; a 14 m reach is covered in 0.35 s.
                    MotherBarnacle.reachPoint.Invoke(t) = Vector3.MoveTowards(
                        MotherBarnacle.reachPoint.Invoke(t), r.point, ShotSpeed * Time.deltaTime);
                }
                else
                {
                    if (r.baby == null || r.baby.dead)
                    {
                        // The time of death is recorded once, when the baby is first seen dead.
                        if (r.baby != null) { r.baby = null; r.babyDied = Time.time; }
                        if (!mother || !mother.Respawns) continue;
                        // A baby that died grows back only after a while.
                        if (r.hadBaby && Time.time < r.babyDied + BabyEvery) continue;
                        GameObject go = Spawner.Spawn("Denizen_Barnacle_Small", r.point, r.normal, base.transform.parent);
                        if (go) MotherBarnacle.CenterOn(go, r.point, r.normal);
                        r.baby = go ? go.GetComponentInChildren<GameEntity>() : null;
                        AddBaby(go);
                        r.hadBaby = true;
                        r.babyDied = Time.time;
                    }
                }
            }
        }
    }

    /// <summary>Sends a root to a solid point ahead of the barnacle, clear of its body and away
    /// from the other roots' points.</summary>
    void Shoot(Barnacle_Tongue_Basic t, Root r)
    {
        Vector3 from = t.tongue.position;
        for (int tries = 0; tries < 16; tries++)
        {
            Vector3 goal;
            do goal = Random.onUnitSphere;
            while (Vector3.Dot(goal, base.transform.forward) < 0.2f);
            if (!MotherBarnacle.FirstHit(base.transform, from, goal, Reach, tongues.hitMask,
                    null, out RaycastHit h)
                || h.collider.GetComponentInParent<GameEntity>()
                || Vector3.Distance(h.point, base.transform.position) < size / 2f + MinOut)
                { continue; }
            if (MotherBarnacle.PastBarrel(from, h.point))
            { continue; }
            bool close = false;
            foreach (Root o in roots.Values)
            {
                if (o != r && o.shot && Vector3.Distance(o.point, h.point) < Apart) // Method to try to limit overlapping children (and their extensions).
                {
                    close = true;
                    break;
                }
            }
            if (close) { continue; }
            r.point = h.point;
            r.normal = h.normal;
            r.shot = true;
            MotherBarnacle.targetFound.Invoke(t) = true;
            MotherBarnacle.wanderTarget.Invoke(t) = false;
            MotherBarnacle.aimPoint.Invoke(t) = h.point;
            t.Extend();
            MotherBarnacle.reachTime.Invoke(t) = 999f;
            break;
        }
    }

    class Root
    {
        public Vector3 point;
        public Vector3 normal;
        public bool shot;
        public bool cut;
        public bool spare;
        public bool hadBaby;
        public bool atYou;
        public bool surface;
        public GameEntity baby;
        public float babyDied;
        public float shotAt;
        public GallerySign sign;
    }
}
