using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    // Lunge maneuver: with a full charge and a knuckle in each hand, the perk's jump spends the
    // charge and carries you. Every body in the comet-shaped reach ahead of you counts:
    //   larger ones end the flight: both hands swing at them, the hit grows with the fall, and
    //     you bounce back off them
    //   small ones (under SmallShare of your height) are phased through for a third of the
    //     damage, both hands swing once, and you fly on
    // Bosses never count as small. Kills by plain punches fill the charge.
    internal static class Lunge
    {
        const string PerkId = "Perk_RabbitDNA";
        const float LungeReach = 3;
        const float LanceTip = 0.1f;
        internal const float HitDamage = 10, HitDamage2 = 15, HitDamage3 = 20, PierceShare = 1f / 3f, FallDamage = 1; // per metre fallen at contact
        const float SmallShare = 0.8f, BubbleMargin = 0.2f, TouchGrace = 0.15f;
        const float BounceBack = 8, BounceUp = 6;
        const float SwingWait = 1.5f;
        const float VelPerMs = 0.0057142857f, PunchKillTime = 0.2f, BossBars = 1;
        static readonly AccessTools.FieldRef<HandItem_Melee, bool> chargedHit =
            AccessTools.FieldRefAccess<HandItem_Melee, bool>("isChargedAttack");
        static readonly AccessTools.FieldRef<HandItem_Melee, bool> hasHit =
            AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasHit");
        static readonly AccessTools.FieldRef<HandItem_Melee, RaycastHit> hit =
            AccessTools.FieldRefAccess<HandItem_Melee, RaycastHit>("hit");
        static readonly AccessTools.FieldRef<HandItem_Melee, ObjectTagger> hitTagger =
            AccessTools.FieldRefAccess<HandItem_Melee, ObjectTagger>("hitTagger");

        static float charge;
        static bool infinite;
        static GameEntity punched;   // the last plain punch's target
        static float punchedAt;
        static int grantedStacks;    // the stacks of RabbitDNA that are actually on the player
        static bool granted;         // full charge and a Knuckle in each hand
        static bool flying;          // in the air after the hop
        static float hopAt;
        static Vector3 hopFrom;
        static HandItem_Melee punching;   // the hand whose Hit is aimed at lungeBody
        static Collider lungeBody;
        static float swallowUntil;
        static bool pierceSwung;     // both hands swing once per flight through small bodies
        static int flyFrame = -1;    // Fly runs once a frame, whichever hand asks first

        static readonly HandItem_Melee[] swallow = new HandItem_Melee[2];
        static readonly HashSet<GameEntity> pierced = new HashSet<GameEntity>();
        static readonly List<Collider> passing = new List<Collider>();
        static readonly List<(Denizen who, Collider body, Vector3 at, float dist)> inShield =
            new List<(Denizen who, Collider body, Vector3 at, float dist)>();

        internal static bool Infinite => infinite;
        internal static float Filled => Mathf.Clamp01(charge / Melee.LungeCharge);

        public static void Register()
        {
            ArenaConsole.Add("infinitecharge", a =>
            {
                // With no readable argument, the command toggles the setting.
                infinite = a.Length > 0 && bool.TryParse(a[0], out var v) ? v : !infinite;
                CommandConsole.Log("Infinite Charge set to " + infinite);
            }, "(enabled=toggle): knuckles' lunge is always charged, the shield never runs out", n => n == 0 ? new[] { "true", "false" } : null);

            var h = new Harmony("rentenex.quamenix.lunge");
            h.Patch(AccessTools.Method(typeof(ENT_Player), "Jump"),
                prefix: new HarmonyMethod(typeof(Lunge), nameof(JumpPrefix)));
            h.Patch(AccessTools.Method(typeof(ENT_Player), "Update"),
                postfix: new HarmonyMethod(typeof(Lunge), nameof(KeepStack)));
            h.Patch(AccessTools.Method(typeof(GameEntity), nameof(GameEntity.Kill),
                    new[] { typeof(string), typeof(Damageable.DamageInfo) }),
                prefix: new HarmonyMethod(typeof(Lunge), nameof(KillPrefix)),
                postfix: new HarmonyMethod(typeof(Lunge), nameof(KillPostfix)));
        }

        // a swing started by the lunge: its own hit is swallowed for a while
        internal static bool SwallowHit(HandItem_Melee m)
        {
            int hand = m.hand?.id ?? -1;
            if (hand < 0 || hand > 1 || swallow[hand] != m) return false;
            swallow[hand] = null;
            // The marker is cleared on the first check. The hit is dropped only within SwingWait
            // (1.5 s) of the last lunge swing.
            return Time.time <= swallowUntil;
        }

        public static void Reset()
        {
            charge = 0;
            EndFlight(ENT_Player.playerObject);
            // Stacks come off only when they were granted.
            if (granted) Stack(ENT_Player.playerObject, false);
            swallow[0] = swallow[1] = punching = null;
            lungeBody = null;
        }

        internal static void Punched(GameEntity e, bool lunge)
        {
            punched = lunge ? null : e; // a lunge's own kills don't refill it
            punchedAt = Time.time;
        }

        // ---- charge: kills by plain punches fill it ----

        static float BarsFor(string size) => size switch
        {
            "M" => 1f / 7f, "L" => 0.2f, "XL" => 1f / 3f,
            "XXL" => BossBars, "3XL" => BossBars, "6XL" => BossBars * 2, _ => 1f / 9f
        };
        // a kill fills the charge for the size of what died; a boss fills at least one bar
        static float Worth(GameEntity e, bool boss) => (boss ? Mathf.Max(1, BarsFor(e.name.Split(' ')[0])) : BarsFor(e.name.Split(' ')[0])) * 9;

        static void KillPrefix(GameEntity __instance, out bool[] __state)
            => __state = new[] { __instance.dead, HpBars.IsBoss(__instance) };
        static void KillPostfix(GameEntity __instance, bool[] __state)
        {
            // Only a death within PunchKillTime (0.2 s) of a plain punch on this same Denizen
            // counts; roaches never do.
            if (__state[0] || !__instance.dead || __instance != punched || Time.time - punchedAt > PunchKillTime ||
                !(__instance is Denizen) || __instance is DEN_Roach)
                return;
            punched = null;
            if (charge >= Melee.LungeCharge) return;
            charge = Mathf.Min(Melee.LungeCharge, charge + Worth(__instance, __state[1]));
            // Sums of sevenths and thirds can stop just under the full charge.
            if (charge > Melee.LungeCharge - 0.001f) charge = Melee.LungeCharge; // float creep
            ArenaPlugin.Log.LogInfo($"Lunge: {__instance.name} killed, charge {charge:0.#}/{Melee.LungeCharge}");
            if (charge >= Melee.LungeCharge) BigText.Show("Charged: Crouch+Jump", 45);
        }

        // ---- the full charge: both hands hold a Knuckle, the perk's stacks go on ----

        static HandItem_Melee Knuckle(ENT_Player p, int hand)
        {
            var hi = p.hands[hand].GetHandItem();
            return hi is HandItem_Melee m && Knuckles.Is(hi.item) ? m : null;
        }

        static int Stacks => Upgrades.Has("arena_knuckle_third") ? 3 : Upgrades.Has("arena_knuckle_second") ? 2 : 1;

        static void Stack(ENT_Player p, bool add)
        {
            var had = grantedStacks;
            // The state is cleared before the null check, so a missing player still leaves nothing
            // marked as granted.
            granted = false; grantedStacks = 0;
            if (p == null) return;
            if (!add)
            {
                // Removes exactly as many stacks as were added, no more.
                for (int i = 0; i < had; i++) p.RemovePerk(PerkId, false);
                return;
            }
            var asset = CL_AssetManager.GetPerkAsset(PerkId);
            if (asset == null) { ArenaPlugin.Log.LogWarning("Lunge: no Perk_RabbitDNA"); return; }
            for (int i = 0; i < Stacks; i++)
            {
                int before = p.GetOldPerks().Count;
                p.AddPerk(asset, 1, false);
                if (p.GetOldPerks().Count > before) p.GetOldPerks().RemoveAt(p.GetOldPerks().Count - 1); // no ghost perk to save
                grantedStacks++;
            }
            granted = true;
            ArenaPlugin.Log.LogInfo($"Lunge: full, {PerkId} on, {p.GetPerk(PerkId)?.GetStackAmount()} stack(s)");
        }

        static void KeepStack(ENT_Player __instance)
        {
            if (__instance != ENT_Player.playerObject || (__instance as GameEntity).dead) return;
            if (infinite) charge = Melee.LungeCharge;
            bool want = charge >= Melee.LungeCharge && Knuckle(__instance, 0) != null && Knuckle(__instance, 1) != null;
            // Stacks are also rebuilt while granted when an upgrade changes the stack count.
            if (want == granted && (!granted || grantedStacks == Stacks)) return;
            // The old stacks come off before the new ones go on, so they never pile up.
            if (granted) Stack(__instance, false);
            if (want) Stack(__instance, true);
        }

        /// <summary>
        /// Both hands call Tick each frame; the frame guard makes Fly run once per frame, whichever
        /// hand comes first.
        /// </summary>
        internal static void Tick(HandItem_Melee m) { var p = ENT_Player.playerObject; if (p != null && flying && Time.frameCount != flyFrame) { flyFrame = Time.frameCount; Fly(p); } }

        // ---- the maneuver: Jump spends the charge, the flight looks ahead for bodies ----

        static void JumpPrefix(ENT_Player __instance, bool canJumpBoost)
        {
            if (!granted || !canJumpBoost || !__instance.IsGrounded()) return;
            charge = 0;
            hopAt = Time.time;
            hopFrom = __instance.transform.position;
            // Clears pierce state left from an earlier flight before the new one starts.
            EndFlight(__instance);
            flying = true;
            ArenaPlugin.Log.LogInfo("Lunge: spent on the perk's jump");
        }

        static readonly AccessTools.FieldRef<ENT_Player, Vector3> vel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

        static void Fly(ENT_Player p)
        {
            if ((p as GameEntity).dead || p.cCon == null) { flying = false; return; }
            var v = vel(p);
            if (p.IsHanging()) { EndFlight(p); ArenaPlugin.Log.LogInfo($"Lunge: grabbed on, no hit, {(p.transform.position - hopFrom).magnitude:0.#} m from the hop"); return; }
            if (v.sqrMagnitude > 1e-6f)
            {
                FindInShield(p, v.normalized);
                // inShield is sorted nearest first, so small bodies closer than a large one are
                // pierced before the large one ends the flight.
                foreach (var (who, body, at, _) in inShield)
                {
                    if (Small(p, who)) Pierce(p, who, at);
                    else { EndFlight(p); Land(p, who, body); return; }
                }
            }
            if (Time.time - hopAt < TouchGrace) return; // off the platform: the hop frames prove nothing
            // Any contact of the controller, with a wall or a ceiling as well as the ground, ends
            // the flight.
            if (p.IsGrounded(false) || p.cCon.collisionFlags != CollisionFlags.None) { EndFlight(p); ArenaPlugin.Log.LogInfo($"Lunge: landed, no hit, {(p.transform.position - hopFrom).magnitude:0.#} m from the hop"); }
        }

        // ---- geometry: a bubble round the body that narrows into a lance ahead ----

        static void FindInShield(ENT_Player p, Vector3 dir)
        {
            inShield.Clear();
            var mid = p.cCon.bounds.center;
            var bubble = p.cCon.bounds.extents.y + BubbleMargin;
            // The radius covers both the bubble and the lance tip.
            foreach (var c in Physics.OverlapSphere(mid, Mathf.Max(bubble, LungeReach + LanceTip), ~0, QueryTriggerInteraction.Ignore))
            {
                // Skips the player's own colliders and damage-dealing objects.
                if (c.transform.IsChildOf(p.transform) || c.GetComponent<UT_Damage>() != null) continue;
                var who = EntityOf(c) as Denizen;
                if (who == null || who.dead || who is DEN_Roach || pierced.Contains(who) ||
                    !InComet(c.bounds, mid, dir, bubble, out var at) || !Clear(p, mid, at))
                    continue;
                var dist = (at - mid).sqrMagnitude;
                // One entry per creature, keeping its nearest collider.
                int i = inShield.FindIndex(x => x.who == who);
                if (i < 0) inShield.Add((who, c, at, dist));
                else if (dist < inShield[i].dist) inShield[i] = (who, c, at, dist); // a body's nearest collider
            }
            inShield.Sort((a, b) => a.dist.CompareTo(b.dist));
        }

        static bool InComet(Bounds b, Vector3 mid, Vector3 dir, float bubble, out Vector3 at)
        {
            at = b.ClosestPoint(mid);
            // Inside the bubble only the forward half counts; bodies beside or behind the player
            // are left out.
            if ((at - mid).sqrMagnitude <= bubble * bubble && Vector3.Dot(at - mid, dir) >= 0) return true;
            // Probes the axis at the point nearest the box centre, clamped to 0..LungeReach, and
            // tests the box point closest to it.
            at = b.ClosestPoint(mid + dir * Mathf.Clamp(Vector3.Dot(b.center - mid, dir), 0, LungeReach));
            var along = Vector3.Dot(at - mid, dir);
            // The lance narrows from the bubble radius to LanceTip along the reach. With a bubble
            // of 1.2 and 1.5 of 3 m ahead, a point must lie within Lerp(1.2, 0.1, 0.5) = 0.65 of
            // the axis.
            return along > 0 && along <= LungeReach && Vector3.Distance(at, mid + dir * along) <= Mathf.Lerp(bubble, LanceTip, along / LungeReach);
        }

        // nothing but creatures between the two points
        internal static bool Clear(ENT_Player p, Vector3 from, Vector3 to)
        {
            var d = to - from;
            // The ray stops 0.05 short so that it does not hit the target's own surface; creatures
            // never block it.
            foreach (var rh in Physics.RaycastAll(from, d, Mathf.Max(d.magnitude - 0.05f, 0), ~0, QueryTriggerInteraction.Ignore))
                if (!rh.collider.transform.IsChildOf(p.transform) && rh.collider.GetComponent<UT_Damage>() == null && !(EntityOf(rh.collider) is Denizen))
                    return false;
            return true;
        }

        static GameEntity EntityOf(Collider c) => c.GetComponent<Hitbox>()?.GetGameEntity() ?? c.GetComponentInParent<GameEntity>();

        static bool Small(ENT_Player p, GameEntity e)
        {
            if (HpBars.IsBoss(e)) return false;
            bool any = false;
            var b = default(Bounds);
            foreach (var c in e.GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger) continue;
                if (any) b.Encapsulate(c.bounds);
                else { b = c.bounds; any = true; }
            }
            // A body with no enabled solid collider is never small. For a player 2 m tall, small
            // means under 1.6 m on every axis.
            return any && Mathf.Max(b.size.x, b.size.y, b.size.z) < p.cCon.bounds.size.y * SmallShare;
        }

        // ---- the touch: through small bodies, onto big ones ----

        static void Pierce(ENT_Player p, GameEntity e, Vector3 at)
        {
            pierced.Add(e);
            foreach (var c in e.GetComponentsInChildren<Collider>())
            {
                // The controller passes through the body's colliders. They are kept in passing so
                // that EndFlight can restore the collisions.
                Physics.IgnoreCollision(p.cCon, c);
                passing.Add(c);
            }
            // Both hands swing only once per flight, however many bodies are pierced.
            if (!pierceSwung)
            {
                pierceSwung = true;
                for (int hand = 0; hand < 2; hand++)
                {
                    var m = Knuckle(p, hand);
                    if (m == null) continue;
                    m.StartUse(false);
                    // Marks the swing so that SwallowHit drops its own hit.
                    swallow[hand] = m;
                    swallowUntil = Time.time + SwingWait;
                }
            }
            // With the same numbers, a pierce deals 19 / 3 ≈ 6.33.
            var damage = Damage(p) * PierceShare;
            Hurt(p, e, at, damage);
            CL_CameraControl.Shake.Invoke(0.03f);
            ArenaPlugin.Log.LogInfo($"Lunge: through {e.name}, {damage:0.##} damage, {(e.dead ? "dead" : "alive")}, flies on");
        }

        static float Damage(ENT_Player p)
            => (Upgrades.Has("arena_knuckle_third") ? HitDamage3 : Upgrades.Has("arena_knuckle_second") ? HitDamage2 : HitDamage) + FallDamage * p.GetCurrentFallDistance();

        static void Hurt(ENT_Player p, GameEntity e, Vector3 at, float damage)
        {
            var info = Damageable.DamageInfo.CreateDamageInfo(damage, "Melee", new List<string> { "arena_heavy", "player" }, p);
            info.position = at;
            info.sourceObject = p.gameObject;
            e.Damage(info);
        }

        // a collider of the body that the hands' own hit can land on
        static Collider Striking(GameEntity e, Collider touched)
        {
            bool Struck(Collider c) => c != null && c.enabled && !c.isTrigger &&
                c.GetComponent<Hitbox>()?.GetGameEntity() == e && c.GetComponent<Damageable>() != null &&
                c.GetComponent<ObjectTagger>() != null;
            return Struck(touched) ? touched : e.GetComponentsInChildren<Collider>().FirstOrDefault(Struck);
        }

        static void EndFlight(ENT_Player p)
        {
            flying = pierceSwung = false;
            pierced.Clear();
            if (p != null && p.cCon != null)
                foreach (var c in passing)
                    if (c != null) Physics.IgnoreCollision(p.cCon, c, false);
            passing.Clear();
        }

        static void Land(ENT_Player p, GameEntity e, Collider body)
        {
            var damage = Damage(p);
            var fell = p.GetCurrentFallDistance();
            // The fall is read into the damage first and then reset, so one fall is not counted
            // twice.
            p.ResetFallingHeight();
            var center = body.bounds.center;
            var striking = Striking(e, body);
            if (striking == null) Hurt(p, e, center, damage); // nothing the hands can hit: the damage goes in directly
            for (int hand = 0; hand < 2; hand++)
            {
                var m = Knuckle(p, hand);
                if (m == null) continue;
                m.StartUse(false);
                // If the first hand kills, the second still swings, but with no aimed hit.
                if (!e.dead && striking != null)
                {
                    punching = m;
                    lungeBody = striking;
                    // Each hand deals half. With the second upgrade and a 4 m fall, 15 + 4 = 19 in
                    // total, 9.5 per hand.
                    m.chargeAttackDamage = damage / 2f;
                    // The flag is raised only for this Hit and lowered in finally, so it cannot
                    // stay on for the hand's ordinary swings even if Hit throws.
                    chargedHit(m) = true;
                    try { m.Hit(); }
                    finally { chargedHit(m) = false; }
                }
                swallow[hand] = m;
                swallowUntil = Time.time + SwingWait;
            }
            ArenaPlugin.Log.LogInfo($"Lunge: hit {e.name}, both hands, {damage:0.##} damage between them, fell {fell:0.#} m");
            var away = Vector3.ProjectOnPlane(p.transform.position - center, Vector3.up);
            // When the player is right above the centre, the bounce goes back against the facing
            // direction instead.
            if (away.sqrMagnitude < 0.01f) away = -Vector3.ProjectOnPlane(p.transform.forward, Vector3.up);
            (p as GameEntity).AddForce(Vector3.up, "");
            vel(p) = (away.normalized * BounceBack + Vector3.up * BounceUp) * VelPerMs;
        }

        // the lunge's own swing: its hit is aimed at the body that was touched
        internal static bool IsPunch(HandItem_Melee m)
        {
            // A lunge's aim is used once. The result is true even when the ray misses, and the
            // hand then keeps its own hit data.
            if (punching != m) return false;
            punching = null;
            var cam = Camera.main;
            if (lungeBody != null && cam != null)
            {
                var ray = new Ray(cam.transform.position, lungeBody.bounds.center - cam.transform.position);
                // The hit data is aimed at lungeBody from the camera, within 12 m, so the hand's
                // Hit lands on the touched body.
                if (lungeBody.Raycast(ray, out var rh, 12f))
                {
                    hit(m) = rh;
                    hasHit(m) = true;
                    hitTagger(m) = lungeBody.GetComponent<ObjectTagger>();
                }
            }
            return true;
        }
    }
}
