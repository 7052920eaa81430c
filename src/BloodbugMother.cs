/*
 * Turns a spawned Bloodbug flier into a grown boss that fights in health steps. Spawn grows the
 * prefab, and Setup then sets her health to a hundred hammer hits, makes her dash slower and
 * harder, and hooks her damage event. After that, Update runs Tick every frame, which drives a
 * phase machine of Fight, Flee, Landed and Shake. Up to four times, as her health crosses another
 * fifth of its maximum, she flees to a landing spot dropping babies, rests, and hunts again. When
 * you hold her she lifts and dashes you until a sudden speed drop counts as a slam, while a
 * Harmony prefix on melee hits and the wall check in FixedUpdate support this.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// One instance lives on each grown Bloodbug; the static set all is how the melee prefix finds
    /// every live mother.
    /// </summary>
    internal class BloodbugMother : MonoBehaviour
    {
        static readonly Perf.Section PerfMother = Perf.Make("*bloodbug mother");

        /// <summary>
        /// Update only times and calls Tick; every per-frame decision is made in Tick and the phase
        /// methods it dispatches to.
        /// </summary>
        void Update() { using var __perf = PerfMother.Time(); Tick(); }

        public const string Id = "arenamini_bloodbug_mother";
        public const string Title = "Bloodbug Mother";
        public const string BasePrefab = "Denizen_Bloodbug";

        /// <summary>
        /// Scale applied to the prefab transform in Spawn and reused in Setup for dash speed and
        /// reach, hover distance, hold distance and mass; for example mass is multiplied by 5 * 4 =
        /// 20.
        /// </summary>
        const float GrowBy = 4;
        const float HammerHits = 100;   // a hammer hits 1/100th of her
        const float CooldownMult = 3, WindUpMult = 2, HitMult = 3; // attacked three times less, ...
        /// <summary>
        /// MinionEvery spaces minion calls while a dash cooldown runs; MinionDelay is added after
        /// the dash wind-up before the first one.
        /// </summary>
        const float MinionEvery = 2.5f, MinionDelay = 1;           // ... but sends more babies than she attacks
        const float BackOff = 10;       // keep this distance from you while she attacks
        /// <summary>
        /// Fight calls a minion only while fewer than this many minions and babies together are
        /// alive.
        /// </summary>
        const int CooldownCap = 2;
        const float FlashRate = 4;      // Hz
        /// <summary>
        /// Fraction of one health step: losing this much during a retreat ends it, and OnHurt never
        /// lets her fall further. With 1000 max HP a step is 200, so half a step is 100.
        /// </summary>
        const float RetreatBreak = 0.5f;
        /// <summary>
        /// Her health is split into Steps equal steps, and each retreat sends Babies babies.
        /// </summary>
        const int Steps = 5, Babies = 6;

        const float RetreatTime = 30;
        const float FleeSpeed = 8;
        const float FleeMaxTime = 12;    // not longer in the air than this
        const float BabyEvery = 0.3f;
        const float SightDistance = 30;
        const float Heavy = 20;
        const float MassClear = 3;
        const float MassRise = 6;

        /// <summary>
        /// float.MaxValue means no minion is due; Fight sets a real time when it sees a new dash
        /// cooldown start.
        /// </summary>
        float nextMinion = float.MaxValue;
        DEN_BasicDenizen_Flier den;
        DenizenMovement_BasicFlier flier;
        DenizenAttackModule_Basic attacks;
        DenizenAttackModule_Basic.AttackClass dash;
        Rigidbody rigid;
        float radius;

        /// <summary>
        /// Starts at Fight, the first enum value.
        /// </summary>
        Phase phase;
        /// <summary>
        /// How many health steps have already led to a retreat; Fight and Shake compare it with the
        /// steps now lost.
        /// </summary>
        int retreats;
        /// <summary>
        /// The last value seen in the attack module's cooldown end time; a rise above it marks a
        /// fresh dash.
        /// </summary>
        float lastCooldown;
        float fleeStart;
        float retreatEnd;
        float nextBaby;
        int babiesLeft;
        /// <summary>
        /// Where Flee heads and Land sets her down, kept a bit off the surface it was found on.
        /// </summary>
        Vector3 landAt;
        Vector3 landNormal = Vector3.up;   // the way the floor under that spot points: up, or the side of a wall she lands on
        bool announcedDeath;
        const float HeldHitAngle = 40;
        float retreatHealth;                // her health when a retreat began
        /// <summary>
        /// The last position FixedUpdate found free of walls; clearSet false makes the next
        /// FixedUpdate only store the current spot.
        /// </summary>
        Vector3 clearAt;
        bool clearSet;
        readonly List<GameObject> minions = new List<GameObject>();
        readonly List<GameObject> babies = new List<GameObject>();
        /// <summary>
        /// Each hunt component with its grown hold distance, so Fight can push the hold out to
        /// BackOff and then put it back.
        /// </summary>
        readonly List<(DarkMachine.AI.AIC_SimpleCreature_Hunt hunt, float base_)> hunts
            = new List<(DarkMachine.AI.AIC_SimpleCreature_Hunt, float)>();
        /// <summary>
        /// The materials' colours are read once, on the first Flash, so each flash can fade back to
        /// the stored colour.
        /// </summary>
        bool tintsRead;
        bool flashing;
        readonly List<(Material, string, Color)> tints = new List<(Material, string, Color)>();
        /// <summary>
        /// Shader colour properties probed on every material; each one present is tinted.
        /// </summary>
        static readonly string[] ColorProps = { "_Color", "_BaseColor", "_MainColor", "_Tint" };
        const float ShakeLiftTime = 1.5f;
        const float LiftSpeed = 20;
        const float DashMaxTime = 5;        // a time limit, not a range
        const float DashMult = 2;          // her dash, from the Bloodbug's chargeAttackBoost
        const float SlamSpeed = 6;
        const float SlamStop = 0.4f;
        /// <summary>
        /// BlockGap is how far you may be from your ride spot before a let-go counts as torn off;
        /// RideHold is the pull gain towards that spot and the fallback dash speed; RideMax clamps
        /// the pull.
        /// </summary>
        const float BlockGap = 1, RideHold = 15, RideMax = 40;
        /// <summary>
        /// LateUpdate multiplies the clamped pull by this before writing it into the player's
        /// velocity field.
        /// </summary>
        const float VelPerMs = 0.0057142857f;

        enum Phase { Fight, Flee, Landed, Shake }
        enum ShakeStep { Lift, Dash }
        ShakeStep step;
        float stepEnd;
        /// <summary>
        /// Replaced in Setup by twice the ungrown charge speed when she has a dash.
        /// </summary>
        float shakeSpeed = 30;
        Vector3 dashDir;
        Vector3 rideOffset;
        Vector3 lastYourVel;
        /// <summary>
        /// Holds the Rigidbody's freezeRotation from before a shake so EndShake can restore it.
        /// </summary>
        bool frozeRotation;

        const float KnockReach = 2.5f;
        const float UngrabTime = 1;

        const float KnockForce = 3.8f;

        const float KnockUpAngle = 75;
        /// <summary>
        /// Zero means no restore is pending; Tick turns grabbing back on once the time passes.
        /// </summary>
        float grabbableAt;    // not yours to grab again until then

        const float FleeLook = 80;
        const float FleeFar = 40;
        const float NotAtYou = 60;
        /// <summary>
        /// Built once by FleeDirs and shared by every mother.
        /// </summary>
        static Vector3[] fleeDirs;
        /// <summary>
        /// True when landAt lies on a surface found by a cast, false when it is a point in open air
        /// she still has to settle under.
        /// </summary>
        bool landOnHit;

        /// <summary>
        /// Private attackCooldownTime of the attack module, read as the time the current cooldown
        /// ends and rewritten in Slammed.
        /// </summary>
        static readonly AccessTools.FieldRef<DenizenAttackModule_Basic, float> cooldownUntil = AccessTools.FieldRefAccess<DenizenAttackModule_Basic, float>("attackCooldownTime");

        /// <summary>
        /// Spawns the base prefab, grows it by GrowBy and lifts it along normal by the new radius
        /// so the larger body starts clear of the surface. Returns null when the spawn fails.
        /// </summary>
        public static GameObject Spawn(Vector3 at, Vector3 normal, Transform parent)
        {
            var go = Spawner.Spawn(BasePrefab, at, normal, parent, true);
            if (go == null) return null;
            go.name = Title;

            // Taken before scaling; it is only passed on to Setup and logged.
            float before = BodyRadius(go);
            go.transform.localScale *= GrowBy;
            float radius = BodyRadius(go);
            go.transform.position += normal * radius;

            go.AddComponent<BloodbugMother>().Setup(before, radius);
            ArenaPlugin.Log.LogInfo(string.Format("{0}: x{1}, body {2:0.##} m across (Bloodbug {3:0.##} m) at {4}",
                                                  Title, GrowBy, 2 * radius, 2 * before, go.transform.position));
            return go;
        }

        /// <summary>
        /// Half the larger horizontal extent of all her solid colliders' combined bounds, or 0.3
        /// times the x scale if she has none. SyncTransforms first makes the bounds follow a scale
        /// change made this frame.
        /// </summary>
        static float BodyRadius(GameObject go)
        {
            Physics.SyncTransforms();
            var b = new Bounds();
            var any = false;
            foreach (var c in go.GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger) continue;
                // A default Bounds sits at the origin, so the first collider seeds b instead of
                // being encapsulated into it.
                if (any) b.Encapsulate(c.bounds);
                else { b = c.bounds; any = true; }
            }
            return any ? Mathf.Max(b.extents.x, b.extents.z) : 0.3f * go.transform.lossyScale.x;
        }

        /// <summary>
        /// Needs both the flier denizen and a Rigidbody; without them the component disables
        /// itself, so Update, FixedUpdate and LateUpdate never run.
        /// </summary>
        void Setup(float before, float r)
        {
            den = GetComponent<DEN_BasicDenizen_Flier>();
            rigid = GetComponent<Rigidbody>();
            if (den == null || rigid == null)
            {
                ArenaPlugin.Log.LogWarning("Bloodbug Mother: not a Bloodbug flier.");
                enabled = false;
                return;
            }
            radius = r;

            // health: a hundred hammer hits, with her multipliers
            float grow = GrowBy;
            float hammer = HammerHit(den);
            // For example, a hammer doing 2 against a 0.5 multiplier lands 1 per hit, so she gets
            // 100 HP.
            den.maxHealth = den.health = HammerHits * hammer;
            ArenaPlugin.Log.LogInfo(string.Format("{0}: a hammer hit does {1:0.##} to her -> {2:0.##} HP; her multipliers: {3}",
                                                  Title, hammer, den.maxHealth,
                                                  den.damageEffects == null || den.damageEffects.Count == 0
                                                      ? "none" : string.Join(", ", den.damageEffects.Where(x => x != null)
                                                          .Select(x => $"[{string.Join(" ", x.requiredTags ?? new List<string>())}] x{x.damageMultiplier}"))));

            attacks = den.attackModule as DenizenAttackModule_Basic;

            // attacked three times less: longer between dashes, longer to wind up, three times the hit
            dash = attacks?.attacks?.FirstOrDefault(a => a != null && a.active && a.attackType == DenizenAttackModule_Basic.AttackClass.AttackType.Charge);
            if (dash != null)
            {
                ArenaPlugin.Log.LogInfo(string.Format("{0}: Bloodbug dash: cooldown {1} s, wait {2} s, wind-up {3} s, ",
                                                      Title, dash.attackCooldown, dash.chargeAttackBeginWait, dash.chargeAttackDelay)
                                       + $"speed {dash.chargeAttackBoost}, reach {dash.chargeAttackDistance} m, hit {dash.meleeAttackHitDamage}, push {dash.meleeAttackHitForce}");
                // Cooldown ×3, wind-up ×2 and hit ×3, so she dashes less often but each dash hurts
                // three times as much.
                dash.attackCooldown *= CooldownMult;
                dash.chargeAttackDelay *= WindUpMult;
                dash.meleeAttackHitDamage *= HitMult;
                // Read before the boost grows: a charge speed of 10 gives a ride dash of 20, while
                // her normal dash becomes 40.
                shakeSpeed = (dash.chargeAttackBoost > 0 ? dash.chargeAttackBoost : RideHold) * DashMult;
                dash.chargeAttackBoost *= grow;
                dash.chargeAttackDistance *= grow;
            }
            else ArenaPlugin.Log.LogWarning("Bloodbug Mother: the Bloodbug has no dash attack.");

            flier = den.movementModule as DenizenMovement_BasicFlier;
            if (flier != null)
            {
                flier.hoverDistance *= grow;
                // Speeds and noise grow by 5 * GrowBy = 20.
                flier.flySpeed *= 5 * grow;
                flier.flySpeedClamp *= 5 * grow;
                flier.noiseIntensity *= 5 * grow;
            }

            ArenaPlugin.Log.LogInfo(string.Format("{0}: mass {1:0.##} -> {2:0.##}", Title, rigid.mass, rigid.mass * 5 * grow));
            rigid.mass *= 5 * grow;
            gameObject.AddComponent<SizedMobs.GrownBody>().mult = grow;

            // Each hunt component holds off GrowBy times farther away. Its attack distance is
            // raised to at least the grown dash reach, so she starts dashes from as far as they
            // can travel.
            if (den.aiStateComponents?.OfType<DarkMachine.AI.AIC_SimpleCreature_Hunt>() is { } hs)
                foreach (var h in hs)
                {
                    ArenaPlugin.Log.LogInfo(string.Format("{0}: hunt holds {1} m -> {2:0.##} m, attacks within {3} m",
                                                          Title, h.huntHoldDistance, h.huntHoldDistance * grow, h.attackDistance));
                    h.huntHoldDistance *= grow;
                    hunts.Add((h, h.huntHoldDistance));
                    h.attackDistance = Mathf.Max(h.attackDistance, dash?.chargeAttackDistance ?? 0);
                }

            if (den.sight != null)
                den.sight.sightDistance = Mathf.Max(den.sight.sightDistance, SightDistance);

            // OnHurt limits how much health she can lose while retreating.
            den._OnDamage += OnHurt;
            HpBars.Track(den, Title, true);
            // Added only after a successful setup, so the melee prefix never sees a half-made
            // mother.
            all.Add(this);
        }

        void OnDestroy() { all.Remove(this); }

        static readonly HashSet<BloodbugMother> all = new HashSet<BloodbugMother>();

        /// <summary>
        /// Patches HandItem_Melee.Hit so every melee hit first passes through MeleeHitPrefix.
        /// </summary>
        public static void Register()
        {
            new Harmony("arenamods.quamenix.bloodbugmother")
                .Patch(AccessTools.Method(typeof(HandItem_Melee), "Hit"),
                       prefix: new HarmonyMethod(typeof(BloodbugMother), nameof(MeleeHitPrefix)));
        }

        /// <summary>
        /// Private fields of the melee item: whether this swing has already hit, and whether it is
        /// a charged attack.
        /// </summary>
        static readonly AccessTools.FieldRef<HandItem_Melee, bool> meleeHasHit = AccessTools.FieldRefAccess<HandItem_Melee, bool>("hasHit");
        static readonly AccessTools.FieldRef<HandItem_Melee, bool> meleeCharged = AccessTools.FieldRefAccess<HandItem_Melee, bool>("isChargedAttack");

        /// <summary>A melee hit while she is held and aimed at hits her through her own damage path.</summary>
        static void MeleeHitPrefix(HandItem_Melee __instance)
        {
            if (__instance == null) return;
            // Skips swings that already hit, the ban hammer, and scenes with no main camera.
            if (meleeHasHit(__instance) || __instance.banHammer || Camera.main == null) return;
            // Only the first held, aimed-at mother takes the hit. The prefix returns void, so the
            // game's own Hit still runs afterwards.
            foreach (var m in all)
                if (m != null && m.den != null && !m.den.dead && m.Held() && m.AimedAt(Camera.main.transform, __instance.range))
                {
                    m.HeldHit(__instance);
                    return;
                }
        }

        /// <summary>
        /// True if any enabled solid collider has its closest point within range plus half a metre
        /// and within HeldHitAngle of the camera's forward. A near-zero vector means the camera is
        /// at or inside the collider, which counts whatever the angle.
        /// </summary>
        bool AimedAt(Transform cam, float range)
        {
            foreach (var c in GetComponentsInChildren<Collider>())
            {
                if (c == null || c.isTrigger || !c.enabled) continue;
                var to = c.ClosestPoint(cam.position) - cam.position;
                if (to.magnitude <= range + 0.5f && (to.sqrMagnitude < 1e-4f || Vector3.Angle(cam.forward, to) < HeldHitAngle)) return true;
            }
            return false;
        }

        /// <summary>The held weapon's own damage and tags, through her own damage path.</summary>
        void HeldHit(HandItem_Melee w)
        {
            var player = ENT_Player.playerObject;
            bool charged = meleeCharged(w);
            // The player's addStrike buff plus either the charged or the plain damage of the
            // weapon.
            var dmg = (player != null ? player.curBuffs.GetBuff("addStrike") : 0) + (charged ? w.chargeAttackDamage : w.damage);
            var info = Damageable.DamageInfo.CreateDamageInfo(dmg, "Melee",
                                                              new List<string>(w.damageTags ?? new List<string>()), player);
            info.tags.Add("player");
            info.position = transform.position;
            if (player != null) { info.sourceEntity = player; info.sourceObject = player.gameObject; }
            den.Damage(info);
            ArenaPlugin.Log.LogInfo(string.Format("{0}: hit while held ({1} {2}, {3:0.##})", Title,
                                                  charged ? "charged" : "plain", w.name, dmg));
        }

        /// <summary>While retreating she loses no more than half a step of her health.</summary>
        void OnHurt(Damageable.DamageInfo info)
        {
            // Works only in Flee and Landed. It sets her health back up to retreatHealth minus
            // half a step whenever it lies below that; for example, with 1000 max and 600 at the
            // start of the retreat, the floor is 500.
            if ((phase != Phase.Flee && phase != Phase.Landed) || den == null) return;
            var drop = retreatHealth - den.maxHealth / Steps * RetreatBreak;
            if (den.health < drop) den.health = drop;
        }

        /// <summary>The damage a hammer hit does to her, with her multipliers.</summary>
        static float HammerHit(GameEntity e)
        {
            // The first loaded melee item whose name has "Hammer" but not "Ban"; its damage is
            // used if positive, otherwise 1.
            var hammer = Resources.FindObjectsOfTypeAll<HandItem_Melee>()
                                  .FirstOrDefault(h => h != null && h.name.Contains("Hammer") && !h.name.Contains("Ban"));
            var dmg = hammer != null && hammer.damage > 0 ? hammer.damage : 1;
            var tags = new List<string> { hammer != null ? hammer.damageType : "Melee", "Melee", "player" };
            if (hammer?.damageTags != null) tags.AddRange(hammer.damageTags);
            // Uses the first damage effect matching any of the tags, with a multiplier of 1 when
            // none does.
            var effect = e.damageEffects?.FirstOrDefault(x => x != null && x.HasTag(tags));
            return dmg * (effect != null ? effect.damageMultiplier : 1);
        }

        /// <summary>
        /// Handles death once, restores grabbing when due, keeps her above the mass, and runs the
        /// current phase. After that, in Flee or Landed, it flashes fast and ends the retreat once
        /// she has lost half a step.
        /// </summary>
        void Tick()
        {
            if (den == null) return;
            if (den.dead)
            {
                Died();
                return;
            }

            // Release sets grabbableAt, and this turns grabbing back on after UngrabTime.
            if (grabbableAt > 0 && Time.time >= grabbableAt) { grabbableAt = 0; SetGrabbable(true); }

            AvoidMass();

            switch (phase)
            {
                case Phase.Fight:
                    Fight();
                    break;
                case Phase.Flee:
                    Flee();
                    break;
                case Phase.Landed:
                    if (Time.time >= retreatEnd) Resume();
                    break;
                case Phase.Shake:
                    Shake();
                    break;
            }

            // Checks the phase left after the dispatch, since Fight and Shake may have just
            // started a retreat or ended one.
            if (phase == Phase.Fight || phase == Phase.Shake) return;
            Flash(true, 8);

            // hurt enough while retreating: back up and attack
            if (retreatHealth - den.health >= den.maxHealth / Steps * RetreatBreak)
            {
                ArenaPlugin.Log.LogInfo(string.Format("{0}: hurt {1:0.#} while retreating, back up",
                                                      Title, retreatHealth - den.health));
                if (phase == Phase.Flee) Land();
                Resume();
            }
        }

        /// <summary>Puts her back on the near side of a wall her move went through.</summary>
        void FixedUpdate()
        {
            if (den == null || den.dead) { clearSet = false; return; }
            var at = rigid.position;
            if (!clearSet) { clearAt = at; clearSet = true; return; }
            var moved = at - clearAt;
            if (moved.sqrMagnitude < 1e-4f) return;
            // No wall means the new spot becomes the clear spot for the next step.
            if (!WallBetween(clearAt, moved, out var wall)) { clearAt = at; return; }
            var back = clearAt + wall.normal * 0.05f;
            rigid.position = back;
            transform.position = back;
            // Only velocity pointing into the wall is removed, and kinematic bodies keep theirs.
            if (!rigid.isKinematic && Vector3.Dot(rigid.linearVelocity, wall.normal) < 0)
                rigid.linearVelocity = Vector3.ProjectOnPlane(rigid.linearVelocity, wall.normal);
            ArenaPlugin.Log.LogInfo(string.Format("{0}: went through {1} ({2:0.##} m, {3}), put back",
                                                  Title, wall.collider.name, moved.magnitude, phase));
        }

        /// <summary>
        /// Puts her back at a point, as when she strays out of her room (RunLevels' leash). The wall
        /// check starts again from there, so the jump back is not read as a pass through a wall.
        /// </summary>
        public static void PutBack(GameObject mini, Vector3 at)
        {
            var me = mini != null ? mini.GetComponent<BloodbugMother>() : null;
            if (me == null || me.den == null || me.den.dead || me.rigid == null) return;
            var from = me.transform.position;
            me.rigid.position = at;
            me.transform.position = at;
            if (!me.rigid.isKinematic) me.rigid.linearVelocity = Vector3.zero;
            // The next FixedUpdate only stores the new spot.
            me.clearSet = false;
            switch (me.phase)
            {
                case Phase.Flee:
                    // Her landing spot was out there: she now settles under the point instead.
                    me.landAt = at;
                    me.landOnHit = false;
                    break;
                case Phase.Landed:
                    // Down again on what lies under the point.
                    me.landOnHit = false;
                    me.Land();
                    break;
                case Phase.Shake:
                    // Whoever held her lets go; she hunts from here.
                    me.Release();
                    me.EndShake();
                    me.Hunt(false);
                    break;
            }
            ArenaPlugin.Log.LogInfo(string.Format("{0}: left the room at {1}, put back at {2} ({3})", Title, from, at, me.phase));
        }

        /// <summary>The nearest wall along the move, leaving out her own colliders and bodies.</summary>
        bool WallBetween(Vector3 from, Vector3 moved, out RaycastHit wall)
        {
            wall = default;
            float dist = float.MaxValue;

            foreach (var h in Physics.RaycastAll(from, moved.normalized, moved.magnitude, FlyMask, QueryTriggerInteraction.Ignore))
            {
                if (h.collider == null || h.rigidbody != null || h.collider.transform.IsChildOf(transform) || h.distance >= dist) continue;
                dist = h.distance;
                wall = h;
            }
            return dist < float.MaxValue;
        }

        /// <summary>The mass under her: rise above it, and take off again if she has landed.</summary>
        void AvoidMass()
        {
            var top = Mass.Top;
            if (transform.position.y - radius - top > MassClear) return;

            // Resume runs first, which makes the body non-kinematic, so the speed step at the end
            // applies to her too.
            if (phase == Phase.Landed)
            {
                ArenaPlugin.Log.LogInfo(string.Format("{0}: the mass is here, up", Title));
                Resume();
            }
            if (phase == Phase.Flee && landAt.y - radius < top + MassClear)
            {
                landAt.y = top + radius + 2 * MassClear;
                landOnHit = false;
            }

            if (rigid.isKinematic) return;
            var v = rigid.linearVelocity;
            if (v.y < 2 * MassClear) rigid.linearVelocity = new Vector3(v.x, 2 * MassClear, v.z);
        }

        /// <summary>
        /// Steps lost, capped at Steps - 1. With 1000 max and 590 HP: 410 / 200 = 2.05, so 2 steps
        /// are due; if retreats is 1, retreat 2 starts. The small epsilon keeps an exact boundary
        /// such as 600 HP from rounding down.
        /// </summary>
        void Fight()
        {
            int due = Mathf.Min(Steps - 1, Mathf.FloorToInt((den.maxHealth - den.health) / (den.maxHealth / Steps) + 1e-4f));
            if (due > retreats)
            {
                retreats = due;
                StartRetreat();
                return;
            }

            // Held by you, she turns from fighting to shaking.
            if (Held())
            {
                StartShake();
                return;
            }

            if (attacks == null) return;

            var until = cooldownUntil(attacks);
            // The cooldown end time jumps when she dashes, so the first minion is set for after
            // the wind-up plus MinionDelay.
            if (until > lastCooldown + 0.01f)
            {
                lastCooldown = until;
                nextMinion = Time.time + (dash?.chargeAttackDelay ?? 1) + MinionDelay;
            }

            // True while the cooldown runs and more than the wind-up plus MinionDelay has passed
            // since lastCooldown minus the dash cooldown. For example, with until at 106, a 6 s
            // cooldown and a 2 s wind-up, she counts as attacking from 103 to 106; in that window
            // she flashes and holds off at least BackOff.
            bool attacking = Time.time < until && Time.time > lastCooldown - (dash?.attackCooldown ?? 0) + (dash?.chargeAttackDelay ?? MinionDelay) + MinionDelay;
            Flash(attacking, FlashRate);
            foreach (var (h, base_) in hunts)
                h.huntHoldDistance = attacking ? Mathf.Max(base_, BackOff) : base_;   // hold off while she winds up

            // Minions come only while a cooldown runs, one every MinionEvery seconds, and only if
            // fewer than CooldownCap minions and babies live.
            if (Time.time >= nextMinion && Time.time < until)
            {
                nextMinion += MinionEvery;
                Alive(minions);
                Alive(babies);
                if (minions.Count + babies.Count < CooldownCap)
                    Call(minions, "Bloodbug", transform.position + Sideways() * (radius + 1));
            }
        }

        /// <summary>
        /// Layers for every wall, landing and ground cast she makes.
        /// </summary>
        static int FlyMask => LayerMask.GetMask("Default", "World");

        /// <summary>
        /// Tints each stored colour towards red by k, which swings between 0 and 1 at rate times
        /// per second. Turning it off after a flash sets k to 0 once, restoring the colours; later
        /// off-calls return at once.
        /// </summary>
        void Flash(bool on, float rate = FlashRate)
        {
            if (!tintsRead)
            {
                tintsRead = true;
                // Renderer.materials hands back instanced copies, so the tint changes only this
                // mother's materials.
                foreach (var r in GetComponentsInChildren<Renderer>(true))
                    if (r is MeshRenderer || r is SkinnedMeshRenderer)
                        foreach (var m in r.materials)
                            foreach (var p in ColorProps)
                                if (m != null && m.HasProperty(p)) tints.Add((m, p, m.GetColor(p)));
                ArenaPlugin.Log.LogInfo(string.Format("{0}: flash tints {1} colour(s): ", Title, tints.Count)
                                       + string.Join(", ", tints.Select(t => ((t.Item1.shader).name + "." + (t.Item2))).Distinct()));
            }
            if (!on && !flashing) return;
            flashing = on;
            float k = on ? .5f + .5f * Mathf.Sin(Time.time * rate * 2 * Mathf.PI) : 0;
            foreach (var (m, p, c) in tints)
                if (m != null)
                    m.SetColor(p, Color.Lerp(c, new Color(1, .05f, .05f, c.a), k));
        }

        /// <summary>
        /// Starts a retreat: sets the flee, rest and baby timers, records her health for the
        /// half-step rule, and stops the dash and the AI. Gravity is turned off so Flee steers her
        /// in the air, then you are knocked off and a landing spot is chosen.
        /// </summary>
        void StartRetreat()
        {
            phase = Phase.Flee;
            fleeStart = Time.time;
            retreatEnd = Time.time + RetreatTime;
            babiesLeft = Babies;
            nextBaby = Time.time + BabyEvery;
            nextMinion = float.MaxValue;
            retreatHealth = den.health;

            attacks?.StopAllAttacks();
            den.animator?.SetBool(dash?.chargeAnimationBool ?? "Charging", false);
            den.active = false;
            if (flier != null) flier.isCrawling = false;

            rigid.isKinematic = false;
            rigid.useGravity = false;           // she rises, not falls
            KnockOff();
            PickLanding();

            ArenaPlugin.Log.LogInfo(string.Format("{0}: retreat {1} at {2:0.#}/{3:0} HP, to {4} ({5:0.#} m away)",
                                                  Title, retreats, den.health, den.maxHealth, landAt,
                                                  Vector3.Distance(transform.position, landAt)));
        }

        /// <summary>
        /// 18 unit directions: the 6 axis directions and the 12 diagonals between pairs of axes.
        /// Built by rotating a start vector in 45° steps around each axis and dropping repeats.
        /// </summary>
        static Vector3[] FleeDirs()
        {
            if (fleeDirs != null) return fleeDirs;
            var dirs = new List<Vector3>();
            foreach (var axis in new[] { Vector3.right, Vector3.up, Vector3.forward })
            {
                var start = Vector3.Cross(axis, axis == Vector3.up ? Vector3.forward : Vector3.up).normalized;
                for (int i = 0; i < 8; i++)
                {
                    var d = Quaternion.AngleAxis(45 * i, axis) * start;
                    // Circles around different axes share their axis points; the 1° test keeps
                    // only one of each.
                    if (!dirs.Any(x => Vector3.Angle(x, d) < 1)) dirs.Add(d.normalized);
                }
            }
            return fleeDirs = dirs.ToArray();
        }

        /// <summary>The freest way away from you: onto the wall it hits, or under its end.</summary>
        void PickLanding()
        {
            var from = transform.position;
            var player = ENT_Player.playerObject;
            var you = player != null ? player.transform.position : from;
            var away = (from - you).normalized;
            float best = float.MinValue, free = 0;
            var dir = Vector3.up;
            var hit = default(RaycastHit);
            bool onHit = false;
            foreach (var d in FleeDirs())
            {
                // With no player, away is a zero vector and the score is just the free distance.
                if (player != null && Vector3.Angle(d, you - from) < NotAtYou) continue;
                bool h = Physics.SphereCast(from, radius * .9f, d, out var cast, FleeLook, FlyMask, QueryTriggerInteraction.Ignore)
                         && !cast.collider.transform.IsChildOf(transform);
                float dist = h ? cast.distance : FleeLook;
                float score = dist * (1 + .3f * Vector3.Dot(d, away));
                if (score <= best) continue;
                best = score;
                free = dist;
                dir = d;
                hit = cast;
                onHit = h;
            }
            landOnHit = onHit;
            if (onHit)
            {
                landNormal = hit.normal;
                landAt = hit.point + hit.normal * radius * .6f;
            }
            else
            {
                landNormal = Vector3.up;
                landAt = from + dir * Mathf.Min(free, FleeFar);
            }
            ArenaPlugin.Log.LogInfo(string.Format("{0}: flees {1} ({2:0.#} m free{3})",
                                                  Title, dir, free, onHit ? "" : ", lands under the end"));
        }

        /// <summary>
        /// On reaching an open-air spot, it casts down and retargets onto the ground found.
        /// Otherwise it lands her on arrival or after FleeMaxTime. On the way her velocity eases
        /// towards FleeSpeed, she turns towards the target horizontally, and babies drop behind her
        /// every BabyEvery seconds until this retreat's are spent.
        /// </summary>
        void Flee()
        {
            var to = landAt - transform.position;
            if (to.magnitude < .6f && !landOnHit
                && Physics.SphereCast(transform.position, radius * .9f, Vector3.down, out var down, NotAtYou, FlyMask, QueryTriggerInteraction.Ignore))
            {
                landAt = down.point + down.normal * radius * .6f;
                landNormal = down.normal;
                landOnHit = true;
                return;
            }
            if (to.magnitude < .6f || Time.time > fleeStart + FleeMaxTime)
            {
                Land();
                return;
            }
            // The velocity changes by at most 30 m/s per second, so she curves rather than
            // snapping to the new heading.
            rigid.linearVelocity = Vector3.MoveTowards(rigid.linearVelocity, to.normalized * FleeSpeed, 30 * Time.deltaTime);
            var flat = Vector3.ProjectOnPlane(to, Vector3.up);
            if (flat.sqrMagnitude > .01f)
                transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(flat), Time.deltaTime * 5);

            if (babiesLeft > 0 && Time.time >= nextBaby)
            {
                nextBaby = Time.time + BabyEvery;
                babiesLeft--;
                Call(babies, "Baby Bloodbug", transform.position - transform.forward * (radius + .5f));
            }
        }

        /// <summary>
        /// Keeps a cast landing spot she has reached. Otherwise it casts 30 m down for ground, or
        /// stays where she is if none is found. She then becomes kinematic, sits on the spot
        /// upright along its normal, crawls, and sends any babies not yet dropped.
        /// </summary>
        void Land()
        {
            phase = Phase.Landed;
            if (!landOnHit || Vector3.Distance(transform.position, landAt) > 1.5f)
            {
                if (Physics.Raycast(transform.position, Vector3.down, out var ground, 30, FlyMask, QueryTriggerInteraction.Ignore))
                {
                    landAt = ground.point + ground.normal * radius * .6f;
                    landNormal = ground.normal;
                }
                else landAt = transform.position;
            }
            rigid.linearVelocity = Vector3.zero;
            rigid.isKinematic = true;
            transform.position = landAt;
            // her forward, over the floor wherever she sits
            var heading = Vector3.ProjectOnPlane(transform.forward, landNormal);
            transform.rotation = Quaternion.LookRotation(
                heading.sqrMagnitude > .01f ? heading : Vector3.ProjectOnPlane(Vector3.forward, landNormal),
                landNormal);
            if (flier != null) flier.isCrawling = true;

            while (babiesLeft > 0)     // the babies not yet sent, around where she lands
            {
                Call(babies, "Baby Bloodbug", transform.position + Sideways() * (radius + 1) + landNormal);
                babiesLeft--;
            }
            ArenaPlugin.Log.LogInfo(string.Format("{0}: landed, flies again in {1:0.#} s", Title, retreatEnd - Time.time));
        }

        /// <summary>
        /// Every return from a retreat goes through Hunt with fromRetreat set, so she pushes off
        /// the surface and knocks you off.
        /// </summary>
        void Resume()
        {
            Hunt(true);
        }

        /// <summary>Flies again and hunts you.</summary>
        void Hunt(bool fromRetreat)
        {
            phase = Phase.Fight;
            rigid.isKinematic = false;
            rigid.useGravity = true;
            if (flier != null) flier.isCrawling = false;
            den.active = true;
            if (fromRetreat)
            {
                rigid.AddForce(landNormal * 4, ForceMode.VelocityChange);
                KnockOff();
            }

            var player = ENT_Player.playerObject;
            if (player != null && !player.dead)
            {
                den.targetComponent?.SetTarget(player.transform);
                den.sight?.SetTargetAsVisible(player.transform, 4);
                den.target = player.transform;
                den.ChangeState("hunt");
            }
            ArenaPlugin.Log.LogInfo("Bloodbug Mother: flying again");
        }

        // -- shaking: held, she rises with you and dashes until you are slammed

        float DashSpeed => shakeSpeed;

        /// <summary>
        /// Starts a shake in the Lift step. It stops the dash and the AI, freezes rotation (storing
        /// the old setting) and records your offset from her as the ride spot, then gives you a
        /// small upward push.
        /// </summary>
        void StartShake()
        {
            phase = Phase.Shake;
            nextMinion = float.MaxValue;
            attacks?.StopAllAttacks();
            den.animator?.SetBool(dash?.chargeAnimationBool ?? "Charging", false);
            den.active = false;
            if (flier != null) flier.isCrawling = false;

            rigid.isKinematic = false;
            rigid.useGravity = false;
            frozeRotation = rigid.freezeRotation;
            rigid.freezeRotation = true;
            rigid.angularVelocity = Vector3.zero;
            step = ShakeStep.Lift;
            stepEnd = Time.time + ShakeLiftTime;
            lastYourVel = Vector3.zero;

            var player = ENT_Player.playerObject;
            if (player != null)
            {
                rideOffset = player.transform.position - transform.position;
                player.AddForce(Vector3.up * 0.6f, "");
            }
            ArenaPlugin.Log.LogInfo("Bloodbug Mother: grabbed, lifting you");
        }

        /// <summary>
        /// Called on every way out of Shake; restores rotation freezing and clears the charge
        /// animation.
        /// </summary>
        void EndShake()
        {
            rigid.freezeRotation = frozeRotation;
            den.animator?.SetBool(dash?.chargeAnimationBool ?? "Charging", false);
        }

        /// <summary>
        /// Each frame it checks, in this order, for a step of health lost, for you gone, and for
        /// her being let go; only then does it lift or dash. Let go while more than BlockGap from
        /// your ride spot counts as being torn off and hurts you.
        /// </summary>
        void Shake()
        {
            var player = ENT_Player.playerObject;

            int due = Mathf.Min(Steps - 1, Mathf.FloorToInt((den.maxHealth - den.health) / (den.maxHealth / Steps) + 1e-4f));
            if (due > retreats) { retreats = due; EndShake(); StartRetreat(); return; }

            if (player == null || player.dead)
            {
                EndShake();
                Hunt(false);
                return;
            }

            if (!Held())
            {
                if (Blocked(player)) { Hurt(player, "tore you off"); Release(); }
                else ArenaPlugin.Log.LogInfo("Bloodbug Mother: let go, hunting again");
                EndShake();
                Hunt(false);
                return;
            }

            Flash(true, 8);
            rigid.angularVelocity = Vector3.zero;
            if (step == ShakeStep.Lift)
            {
                // Rises at LiftSpeed for ShakeLiftTime unless a slam ends it sooner.
                rigid.linearVelocity = Vector3.up * LiftSpeed;

                if (Slammed(player)) return;
                if (Time.time < stepEnd) return;

                // The dash goes in the direction of your offset from her, so you are carried ahead
                // into whatever lies that way.
                var here = player.transform.position - transform.position;
                dashDir = here.sqrMagnitude > .01f
                    ? here.normalized
                    : transform.forward;
                step = ShakeStep.Dash;
                stepEnd = Time.time + DashMaxTime;
                lastYourVel = Vector3.zero;
                den.animator?.SetBool(dash?.chargeAnimationBool ?? "Charging", true);
                ArenaPlugin.Log.LogInfo(string.Format("{0}: dashing at {1:0.#} m/s, way {2}", Title, DashSpeed, dashDir));
            }
            else
            {
                // Dashes at DashSpeed for up to DashMaxTime; if nothing slams you, the shake ends
                // and she hunts.
                rigid.linearVelocity = dashDir * DashSpeed;
                if (Slammed(player)) return;
                if (Time.time >= stepEnd)
                {
                    ArenaPlugin.Log.LogInfo("Bloodbug Mother: dash hit nothing, hunting again");
                    EndShake();
                    Hunt(false);
                }
            }
        }

        bool Blocked(ENT_Player p)
            => Vector3.Distance(p.transform.position, transform.position + rideOffset) > BlockGap;

        /// <summary>Your speed dropped sharply while she carried you: you were slammed into something.</summary>
        bool Slammed(ENT_Player p)
        {
            if (p.cCon == null) return false;
            var now = p.cCon.velocity;
            var was = lastYourVel;
            lastYourVel = now;
            if (was.magnitude < SlamSpeed || now.magnitude > was.magnitude * SlamStop) return false;
            Release();
            Hurt(p, $"slammed you, {was.magnitude:0.#} -> {now.magnitude:0.#} m/s");
            EndShake();
            Hunt(false);
            // Ends the running cooldown now and records it, so her next real dash shows as a new
            // rise in Fight.
            if (attacks != null) cooldownUntil(attacks) = lastCooldown = Time.time;
            return true;
        }

        /// <summary>
        /// Uses her dash hit damage, already tripled in Setup, or 0.9 without a dash; hard mode
        /// doubles it.
        /// </summary>
        void Hurt(ENT_Player p, string how)
        {
            var dmg = (dash != null ? dash.meleeAttackHitDamage : 0.9f) * (CL_GameManager.IsHardmode() ? 2 : 1);
            p.Damage(Damageable.DamageInfo.CreateDamageInfo(dmg, "blunt", new List<string> { "denizen", "impact" }, den));
            ArenaPlugin.Log.LogInfo(string.Format("{0}: {1}, -{2:0.##} HP", Title, how, dmg));
        }

        // While shaking, you are pulled along with her: her velocity plus a hold towards your
        // place on her, clamped.
        void LateUpdate()
        {
            // Writes the player's private velocity field every frame of a non-kinematic shake. For
            // example, with her rising at 20 and you 0.5 m off your ride spot, the pull adds 7.5,
            // and the total is clamped to RideMax.
            if (phase != Phase.Shake || den == null || den.dead || rigid.isKinematic) return;
            var player = ENT_Player.playerObject;
            if (player == null || player.dead) return;

            var pull = rigid.linearVelocity + (transform.position + rideOffset - player.transform.position) * RideHold;
            playerVel(player) = Vector3.ClampMagnitude(pull, RideMax) * VelPerMs;
        }

        static readonly AccessTools.FieldRef<ENT_Player, Vector3> playerVel = AccessTools.FieldRefAccess<ENT_Player, Vector3>("vel");

        /// <summary>
        /// Held means any of your hands grabs or holds something inside her hierarchy.
        /// </summary>
        bool Held()
        {
            var player = ENT_Player.playerObject;
            if (player?.hands == null) return false;
            foreach (var h in player.hands)
                if (h != null && OnHer(h)) return true;
            return false;
        }

        bool OnHer(ENT_Player.Hand h)
            => (h.grabTarget != null && h.grabTarget.transform.IsChildOf(transform))
               || (h.holdTarget != null && h.holdTarget.IsChildOf(transform));

        /// <summary>Throws you off, up and away from her, if you held her or stood close.</summary>
        void KnockOff()
        {
            var player = ENT_Player.playerObject;
            bool held = Release();
            if (player == null || player.dead) return;
            var away = player.transform.position - transform.position;
            if (!held && away.magnitude > radius + KnockReach) return;
            var flat = Vector3.ProjectOnPlane(away, Vector3.up);
            var dir = (flat.sqrMagnitude > .01f ? flat.normalized : -transform.forward);
            var force = Vector3.Slerp(dir, Vector3.up, KnockUpAngle / 90) * KnockForce;
            player.AddForce(force, "denizen");
            ArenaPlugin.Log.LogInfo(string.Format("{0}: bounced you off ({1}), push {2}",
                                                  Title, held ? "held" : "close", force));
        }

        /// <summary>Makes your hands let go of her; she cannot be grabbed again for a moment.</summary>
        /// <returns>whether you were held at all</returns>
        bool Release()
        {
            SetGrabbable(false);
            grabbableAt = Time.time + UngrabTime;
            var player = ENT_Player.playerObject;
            if (player?.hands == null || player.dead) return false;
            bool held = false;
            foreach (var h in player.hands)
                if (h != null && OnHer(h))
                {
                    held = true;
                    player.StopInteraction(h.id, "drop", false);
                }
            return held;
        }

        void SetGrabbable(bool on)
        {
            foreach (var c in GetComponentsInChildren<CL_Prop>(true))
                c.canInteract = on;
        }

        /// <summary>
        /// Spawns another base prefab one metre below the point, under her parent, and marks it
        /// with BloodbugChild (a baby if the list is babies). Adds it to the list and gives it its
        /// own HP bar.
        /// </summary>
        void Call(List<GameObject> list, string name, Vector3 at)
        {
            var go = Spawner.Spawn(BasePrefab, at - Vector3.up, Vector3.up, transform.parent, true);
            if (go == null) return;
            go.name = name;
            var c = go.AddComponent<BloodbugChild>();
            c.mother = this;
            c.baby = list == babies;
            list.Add(go);
            var live = go.GetComponent<GameEntity>();
            if (live != null) HpBars.Track(live, name, false);
        }

        /// <summary>
        /// Drops destroyed objects, dead ones, and any without a GameEntity, since a null dead also
        /// differs from false.
        /// </summary>
        static void Alive(List<GameObject> list) => list.RemoveAll(g => g == null || g.GetComponent<GameEntity>()?.dead != false);

        /// <summary>
        /// A random horizontal unit direction, used to place minions and landed babies beside her.
        /// </summary>
        static Vector3 Sideways()
        {
            var c = UnityEngine.Random.insideUnitCircle.normalized;
            return new Vector3(c.x, 0, c.y);
        }

        /// <summary>
        /// Runs only once after she dies: stops the flash, lets her fall under gravity and shows
        /// the victory text.
        /// </summary>
        void Died()
        {
            if (announcedDeath) return;
            announcedDeath = true;
            Flash(false);
            rigid.isKinematic = false;
            rigid.useGravity = true;
            den.active = true;
            BigText.Show("VICTORY!!", 90, null);
            ArenaPlugin.Log.LogInfo("Bloodbug Mother: dead");
        }
    }
}
