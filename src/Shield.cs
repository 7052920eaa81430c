/*
 * Harmony patches on player damage and knockback decide whether an attack from the front, passing
 * through a box before the camera, is parried or blocked by a guarding shield hand. Shared static
 * state (tier, durability, recharge timer, fed points) records the shield's condition. Blocking
 * goes through Spend, which wears durability and starts the timer, and Tick, called every frame,
 * steps the curl frames, destroys eaten items and refills when the timer runs out. Dropping a
 * point-worth item onto the shield in the inventory runs PlacePrefix, then PlacePostfix, then
 * Feed. The item is cloned from the hammer in Build, behind Ensure, which the asset and spawn
 * hooks call before the item is needed; Register must run once to install the patches, the console
 * command and the driver object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using WKMapLoader;

namespace QuameNix
{
    // The arena's shield item, built from the hammer. While a shield hand guards, hits from in
    // front are parried or blocked; blocking wears durability, which comes back on a timer. Items
    // dropped onto it in the inventory shorten the timer or, when full, feed it toward the next tier.
    // Console: arenashield.
    internal static class Shield
    {
        /// <summary>
        /// Id is used as the prefab name, the item tag, the entity prefab ID and the asset name
        /// AssetPrefix watches for; Is tests items by this tag.
        /// </summary>
        public const string Id = "shield";
        /// <summary>
        /// The name under which Ensure hands the shield's asset database to CL_AssetManager.
        /// </summary>
        private const string DatabaseId = "arena_shield_items";

        /// <summary>
        /// Tiers run from 1 to MaxTier; TierCost has one entry for each of the MaxTier - 1 steps
        /// up.
        /// </summary>
        internal const int MaxTier = 4;
        internal const float PerPair = 2.5f; // durability per tier
        /// <summary>
        /// Seconds from the first wear until Tick refills. Spend and Tick set it only when it is
        /// not already running.
        /// </summary>
        internal const float RechargeTime = 60f;
        internal const float PointSeconds = 10f; // a point eaten is ten seconds off the timer
        /// <summary>
        /// The starting values match Reset: tier 1 at full durability.
        /// </summary>
        internal static int Tier { get; private set; } = 1;
        internal static float Durability { get; private set; } = PerPair;
        /// <summary>
        /// Tier times PerPair gives 2.5 at tier 1, 7.5 at tier 3 and 10 at tier 4.
        /// </summary>
        internal static float MaxDurability { get { return Tier * PerPair; } }
        /// <summary>
        /// Zero while full or idle; it counts down from RechargeTime while the shield is worn.
        /// </summary>
        internal static float Timer { get; private set; }
        /// <summary>
        /// Points held toward the next tier. They grow only while durability is full, and any
        /// excess is carried over after a tier up.
        /// </summary>
        internal static int Fed { get; private set; }
        /// <summary>
        /// At zero durability DamagePrefix lets every hit through, and Tick steps Frame toward
        /// Closed.
        /// </summary>
        internal static bool Curled { get { return Durability <= 0f; } }
        private static readonly int[] TierCost = { 10, 20, 30 }; // points to each tier up
        /// <summary>
        /// TierCost is indexed by Tier - 1, so tier 1 costs 10 and tier 3 costs 30. At the top tier
        /// it returns 0, so Status shows fed x/0.
        /// </summary>
        internal static int NextCost { get { return Tier >= MaxTier ? 0 : TierCost[Tier - 1]; } }

        // Damage types that pass the shield.
        private static readonly HashSet<string> NotBlocked = new HashSet<string>
        {
            "falling",
            "poison",
            "nastywater",
            "steam",
            "heat",
            "mass-tendril",
            "teeth",
            "phage",
            "nonlethal"
        };

        private const float PierceLeft = 0.4f;  // the share of a piercing hit that skips the shield below the top tier
        /// <summary>
        /// Worked through in DamagePrefix: a heavy hit on a tier-1 shield spends 1.3 times its
        /// damage.
        /// </summary>
        private const float HeavyExtra = 1.3f;  // a heavy hit wears a tier-1 shield harder
        private const int SilverTier = 2;       // from here heavy hits wear normally
        private const int GoldTier = 4;         // from here piercing hits are fully held
        /// <summary>
        /// Time.frameCount of the last parry. It starts at -1, so ParriedNow is false before any
        /// parry.
        /// </summary>
        private static int parryFrame = -1;
        internal static float FedAt = -9f; // Time.time of the last item eaten
        internal static float RefusedAt = -9f; // Time.time of the last item refused
        /// <summary>
        /// True only in the frame of the parry, so ForcePrefix can zero knockback that arrives
        /// later in that same frame.
        /// </summary>
        internal static bool ParriedNow { get { return Time.frameCount == parryFrame; } }

        /// <summary>
        /// IsShot adds half the source's x scale to this: a source of scale 2 counts as melee
        /// within 4 m.
        /// </summary>
        private const float MeleeReach = 3f;
        private const float BraceKnockback = 0.25f; // held: the player's own force through the shield, scaled down
        private const float ParryPush = 7f;    // horizontal push off the parry
        private const float ParryUp = 2.5f;    // and a little up
        private const float ParryStun = 0.8f;  // basic denizens only
        /// <summary>
        /// The damage HitBack deals. That hit is tagged arena_heavy and player.
        /// </summary>
        private const float ParryDamage = 3f;
        internal const float ParryBounce = 2.5f;

        // The box in front of the camera that the shield covers.
        private const float BoxForward = 0.35f; // the plane's distance in front of the camera
        private const float BoxWidth = 0.6f;    // the plate's full width
        private const float BoxTop = 0.2f;      // the top, above the eye
        private const float BoxHeight = 1.5f;   // from the top down
        /// <summary>
        /// InBox casts its lines from this point, 0.4 below the camera, not from the camera itself.
        /// </summary>
        private const float ChestBelowEye = 0.4f;

        /// <summary>
        /// How far below the drop spot Drop's ray looks for a floor. DropOverFloor then lifts the
        /// item above the point that was hit.
        /// </summary>
        private const float DropReach = 40f;
        private const float DropOverFloor = 0.5f;
        /// <summary>
        /// Set as the item's inventoryScale in Build.
        /// </summary>
        private const float BagScale = 1.5f;
        private const float FeedReach = 0.6f; // share of the inventory's minDistance an item must come to the shield to be eaten

        /// <summary>
        /// The pose values are read from Settings, with these defaults, when the class loads. The
        /// pose command overwrites them and saves them.
        /// </summary>
        internal static float LowY = Settings.Get("shield.low_y", 0.05f);
        internal static float UpX = Settings.Get("shield.up_x", 0.2f);
        internal static float UpY = Settings.Get("shield.up_y", 0.35f);
        internal static float UpScale = Settings.Get("shield.up_scale", 1.2f);
        internal static float CurlY = Settings.Get("shield.curl_y", 0.1f);

        // The point where the line from below the eye to the source crosses the shield's plane,
        // and whether it lies inside the box.
        internal static bool InBox(Transform cam, Vector3 from, out Vector3 point)
        {
            // Left at default when the function returns false for a source behind you.
            point = default;
            Vector3 eye = cam.position + Vector3.down * ChestBelowEye;
            Vector3 heading = (from - eye).normalized;
            // toward is the cosine between the heading and the camera's forward. Near zero or
            // below, the line meets the plane far off or behind the eye, so the hit is refused.
            float toward = Vector3.Dot(heading, cam.forward);
            if (toward <= 0.01f)
            {
                return false; // behind you
            }
            // Ray-plane intersection: the forward distance from the eye to the plane, divided by
            // toward, is the ray length. With a level camera and a source straight ahead, toward
            // is 1 and the point lies 0.35 ahead of the eye.
            point = eye + heading * (Vector3.Dot(cam.position + cam.forward * BoxForward - eye, cam.forward) / toward);

            // Side and height are measured from the camera, not the eye. The box spans 0.3 either
            // side and runs from 0.2 above the camera to 1.3 below it.
            Vector3 local = point - cam.position;
            float side = Vector3.Dot(local, cam.right);
            float height = Vector3.Dot(local, cam.up);
            return Mathf.Abs(side) <= BoxWidth / 2f && height <= BoxTop && height >= BoxTop - BoxHeight;
        }

        // The four corners of the box in camera space, for the debug lines.
        internal static void BoxCorners(out Vector3[] corners)
        {
            // The bottom is 0.2 - 1.5 = -1.3. These are the same bounds InBox tests, placed at the
            // plane's depth z = BoxForward.
            float l = -BoxWidth / 2f, r = BoxWidth / 2f, bottom = BoxTop - BoxHeight;
            corners = new[]
            {
                new Vector3(l, bottom, BoxForward),
                new Vector3(r, bottom, BoxForward),
                new Vector3(r, BoxTop, BoxForward),
                new Vector3(l, BoxTop, BoxForward)
            };
        }

        internal static bool DebugOn { get; private set; }
        /// <summary>
        /// A hit counts as heavy for the tags arena_heavy or explosion, for a boss, or for a hopper
        /// ball with x scale of at least 3. HitBack tags its own strike arena_heavy.
        /// </summary>
        private static bool HeavyHit(Damageable.DamageInfo info, GameEntity src)
        {
            return info.HasTag("arena_heavy") || info.HasTag("explosion")
                || (src != null && (HpBars.IsBoss(src) || (HopperBall.Is(src) && src.transform.lossyScale.x >= 3f)));
        }

        // A source farther from your body than its own size reaches: a shot rather than a body in contact.
        private static bool IsShot(GameEntity src, Vector3 from, ENT_Player you)
        {
            // A null source always counts as a shot, so Push and HitBack skip sourceless
            // projectiles. Example: a scale-2 source at 3.5 m is within its 4 m limit and counts
            // as melee.
            return src == null || Vector3.Distance(from, you.transform.position) > MeleeReach + src.transform.lossyScale.x * 0.5f;
        }

        private static void Push(GameEntity src, ENT_Player you)
        {
            // Bosses, hopper balls, the dead and anything at shot range are never pushed.
            if (src == null || HpBars.IsBoss(src) || HopperBall.Is(src) || src.dead)
            {
                return;
            }
            if (IsShot(src, src.transform.position, you))
            {
                return;
            }
            // The push is divided by size, with a floor of 1. A scale-2 source gets 3.5 sideways
            // and 1.25 up.
            float size = Mathf.Max(1f, src.transform.lossyScale.x);
            Vector3 away = Vector3.ProjectOnPlane(src.transform.position - you.transform.position, Vector3.up).normalized;
            Rigidbody rb = src.GetComponent<Rigidbody>();
            if (rb != null && !rb.isKinematic)
            {
                // Velocity is replaced, not added to, and only on non-kinematic bodies.
                rb.linearVelocity = away * (ParryPush / size) + Vector3.up * (ParryUp / size);
            }
            // The stun runs as a coroutine on Lobby.Runner, so there is no stun without a runner
            // or on an inactive denizen.
            if (src is DEN_BasicDenizen d && d.active && Lobby.Runner != null)
            {
                Lobby.Runner.StartCoroutine(Stun(d));
            }
        }

        private static IEnumerator Stun(DEN_BasicDenizen d)
        {
            // The denizen is switched off for ParryStun seconds. It is switched back on only if it
            // still exists and is not dead.
            d.active = false;
            yield return new WaitForSeconds(ParryStun);
            if (d != null && !d.dead)
            {
                d.active = true;
            }
        }

        // The parry's own strike back at the attacker.
        private static void HitBack(GameEntity src, ENT_Player you, Vector3 at)
        {
            // The same reach test as Push, so only attackers in melee range are struck back.
            if (src == null || src.dead || IsShot(src, src.transform.position, you))
            {
                return;
            }
            Damageable.DamageInfo info = Damageable.DamageInfo.CreateDamageInfo(ParryDamage, "Melee", new List<string>{ "arena_heavy", "player" }, you);
            info.position = at;
            info.sourceObject = you.gameObject;
            src.Damage(info);
        }

        // ENT_Player.Damage: a guarding shield hand parries or blocks what comes through the box.
        private static bool DamagePrefix(ENT_Player __instance, Damageable.DamageInfo info, ref bool __result)
        {
            // Returning true runs the original Damage with info as it now is. Returning false
            // skips it, and __result false reports no damage taken.
            if (info == null || info.amount <= 0f || Hands.Count == 0 || Curled)
            {
                return true;
            }
            // A null type is treated as empty. Any type containing "mass" also passes, beyond the
            // listed set.
            string type = (info.type ?? "").ToLowerInvariant();
            if (NotBlocked.Contains(type) || type.Contains("mass"))
            {
                return true;
            }
            GameEntity src = info.sourceEntity;
            // Damage the player deals to itself is never blocked.
            if (src == __instance)
            {
                return true;
            }
            // Without a source entity, only hits whose sourceObject carries a Projectile go on to
            // the shield; other sourceless damage passes.
            if (src == null && info.sourceObject?.GetComponent<Projectile>() == null)
            {
                return true;
            }
            // The attacker's position is used only as the direction tested against the box.
            Vector3 from = src != null ? src.transform.position : info.sourceObject.transform.position;
            Camera cam = __instance.cam;
            if (cam == null)
            {
                return true;
            }
            // The first guarding hand whose test passes decides the hit. InBox depends only on the
            // camera and the source, so a miss for one hand is a miss for all of them.
            foreach (ShieldHand hand in Hands)
            {
                if (hand == null || !hand.Guarding)
                {
                    continue;
                }
                if (!InBox(cam.transform, from, out Vector3 at))
                {
                    ArenaPlugin.Log.LogInfo($"Shield: went past, {src?.name ?? info.type} from {cam.transform.InverseTransformPoint(from)} of your view");
                    continue;
                }
                // On a parry nothing gets through. Setting parryFrame lets ForcePrefix cancel this
                // frame's knockback, and the attacker is pushed and struck back.
                if (hand.TryParry())
                {
                    parryFrame = Time.frameCount;
                    hand.Clank(at);
                    CL_CameraControl.Shake.Invoke(0.03f);
                    hand.Shake(0.04f);
                    Push(src, __instance);
                    HitBack(src, __instance, at);
                    ArenaPlugin.Log.LogInfo("Shield: parried " + (src?.name ?? info.type));
                    __result = false;
                    return false;
                }
                bool heavy = HeavyHit(info, src);
                // A piercing tag counts unless the source is a hopper or a hopper ball.
                bool piercing = info.HasTag("piercing") && (src == null || (!(src is DEN_Hopper) && !HopperBall.Is(src)));
                float amount = info.amount;
                float extra = heavy && Tier < SilverTier ? HeavyExtra : 1f;
                // Example at tier 1, durability 2.5, a heavy normal hit of 2: Spend(2.6) holds
                // 2.5, taken = 2.5 / 1.3 ≈ 1.92, and 0.08 goes through. Below GoldTier, 40% of a
                // piercing hit always passes.
                float taken = Spend((piercing && Tier < GoldTier ? amount * 0.6f : amount) * extra) / extra;
                float through = amount - taken;
                hand.Knock();
                hand.Shake(heavy ? 0.1f : 0.06f);
                hand.Clank(at);
                CL_CameraControl.Shake.Invoke(heavy ? 0.06f : 0.03f);
                ArenaPlugin.Log.LogInfo($"Shield: blocked {src?.name ?? info.type} ({amount:0.##} dmg, {(heavy ? "heavy " : "")}{(piercing ? "piercing" : "normal")}), took {taken:0.##}, {through:0.##} through, {Durability:0.##}/{MaxDurability:0.##} left");
                // The remainder is written back into info so the original Damage applies only that
                // much. The small threshold drops rounding leftovers.
                if (through > 0.001f)
                {
                    info.amount = through;
                    return true;
                }
                __result = false;
                return false;
            }
            // No guarding hand covered the hit, so it lands in full.
            return true;
        }

        // AddForce(v, source): no knockback the frame of a parry, less while braced.
        private static void ForcePrefix(ref Vector3 v, string source)
        {
            // Only knockback from hazards, denizens and projectiles is changed.
            if (source != "hazard" && source != "denizen" && source != "projectile")
            {
                return;
            }
            if (ParriedNow)
            {
                v = Vector3.zero;
                return;
            }
            // While any hand is braced, knockback falls to 25%.
            if (Hands.Any(h => h != null && h.Braced))
            {
                v = v * BraceKnockback;
            }
        }

        // Points per item eaten: an empty can, rebar, piton, hammer or gun is 1, a higher tier or a firearm 3.
        internal static int Points(Item i)
        {
            // The shield itself, the other arena tools, artifacts and required items are worth 0,
            // so they are never eaten.
            if (i == null || Is(i) || Knuckles.Is(i) || ArenaHammer.Is(i) || Grapple.Is(i)
                || i.HasTag("artifact") || i.HasTag("required"))
            {
                return 0;
            }
            // The eaten beans can is matched by prefab name before any tag checks.
            if (i.prefabName == EmptyCan)
            {
                return 1;
            }
            if (!i.HasTag("rebar") && !i.HasTag("piton") && !i.HasTag("hammer") && !i.HasTag("gun"))
            {
                return 0;
            }
            // Example: a tier2 rebar is worth 3 and a plain piton 1.
            return i.HasTag("tier2") || i.HasTag("tier3") || i.HasTag("firearm") ? 3 : 1;
        }

        // MoveItemFromHandToInventoryScreen: the item being moved, kept for the postfix.
        private static Item placing;
        private static void PlacePrefix(Inventory __instance, int handID)
        {
            // Read before the original runs and passed to the postfix through the static field.
            // Outside the inventory screen it is null, which Points scores as 0.
            placing = __instance.showingInventory ? __instance.itemHands[handID].currentItem : null;
        }

        private static void PlacePostfix(Inventory __instance)
        {
            // Cleared at once, so a later call can never pick up a stale item.
            Item i = placing; placing = null;
            int pts = Points(i);
            if (pts <= 0)
            {
                return;
            }
            // The first shield found among the bag items is the feeding target.
            Item bag = __instance.bagItems.FirstOrDefault(Is);
            if (bag == null)
            {
                return; // no shield in the inventory
            }
            // The test compares the local positions of the two drop objects. With a minDistance of
            // 0.5, the item must land under 0.3 from the shield.
            Transform pick = i.GetDropObject(true).transform;
            Transform spot = bag.GetDropObject(true).transform;
            // Only an item placed onto the shield is eaten.
            if (Vector3.Distance(pick.localPosition, spot.localPosition) >= __instance.minDistance * FeedReach)
            {
                return;
            }
            // Feed refuses only at the top tier with full durability; the player then hears the
            // too-big sound.
            if (!Feed(pts))
            {
                RefusedAt = Time.time;
                Sound(__instance)?.PlaySound("inventory:inventory-toobig");
                return;
            }
            // The item is queued, not destroyed here; Tick destroys it on its next run.
            FedAt = Time.time;
            eaten.Add(i);
            // A failure to play the sound is logged and does not undo the feeding.
            try
            {
                AudioClip clip = EatClip();
                if (clip != null)
                {
                    AudioManager.PlaySound(clip, __instance.transform.position, 1f, 1f, 0f, false, 1f, null, "");
                }
                else
                {
                    Sound(__instance)?.PlaySound("inventory:inventory-swap");
                }
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning("Shield: " + e.Message);
            }
        }

        private const string EmptyCan = "Item_Beans_Eaten";
        private static AudioClip eatClip;

        // The game's eating sound, looked up once; the inventory's own sound when none is found.
        private static AudioClip EatClip()
        {
            // The clip is cached once found. While none is found it stays null, and every call
            // searches all loaded clips again.
            if (eatClip != null)
            {
                return eatClip;
            }
            AudioClip[] all = Resources.FindObjectsOfTypeAll<AudioClip>();
            // The brick clip is preferred, then the generic one.
            eatClip = all.FirstOrDefault(c => c != null && c.name == "player_perk_eat_brick")
                ?? all.FirstOrDefault(c => c != null && c.name == "player_perk_eat_generic");
            ArenaPlugin.Log.LogInfo("Shield: eat sound " + (eatClip != null ? eatClip.name : "not found, the inventory's own instead"));
            return eatClip;
        }

        /// <summary>
        /// prefab is built once by Build and reused for drops and gifts; database wraps it for the
        /// asset manager.
        /// </summary>
        private static Item_Object prefab;
        private static WKAssetDatabase database;
        /// <summary>
        /// Items fed since the last Tick, waiting to be destroyed.
        /// </summary>
        private static readonly List<Item> eaten = new List<Item>();
        /// <summary>
        /// Reads Inventory's private aud field; Sound(inventory) returns that audio handler.
        /// </summary>
        private static readonly AccessTools.FieldRef<Inventory, UT_AudioClipHandler> Sound = AccessTools.FieldRefAccess<Inventory, UT_AudioClipHandler>("aud");
        /// <summary>
        /// The hands DamagePrefix, ForcePrefix, Refill, Feed and the debug command go through. Null
        /// entries are skipped everywhere.
        /// </summary>
        internal static readonly List<ShieldHand> Hands = new List<ShieldHand>();

        public static void Register()
        {
            HarmonyLib.Harmony harmony = new HarmonyLib.Harmony("rentenex.quamenix.shield");

            // The asset lookup and item spawn hooks call Ensure so the shield exists before
            // anything asks for it by name.
            harmony.Patch(
                original: AccessTools.Method(typeof(CL_AssetManager), nameof(CL_AssetManager.GetAssetGameObject), null, null),
                prefix: new HarmonyMethod(typeof(Shield), nameof(AssetPrefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(CL_GameManager), "SpawnItem", null, null),
                prefix: new HarmonyMethod(typeof(Shield), nameof(SpawnItemPrefix)));

            harmony.Patch(
                original: AccessTools.Method(typeof(ENT_Player), nameof(ENT_Player.Damage), new[] { typeof(Damageable.DamageInfo) }, null),
                prefix: new HarmonyMethod(typeof(Shield), nameof(DamagePrefix)));

            // Both AddForce overloads share ForcePrefix. Harmony binds its parameters v and source
            // by name, so both originals must use those names.
            harmony.Patch(
                original: AccessTools.Method(typeof(ENT_Player), nameof(ENT_Player.AddForce), new[] { typeof(Vector3), typeof(string) }, null),
                prefix: new HarmonyMethod(typeof(Shield), nameof(ForcePrefix)));
            harmony.Patch(
                original: AccessTools.Method(typeof(ENT_Player), nameof(ENT_Player.AddForce), new[] { typeof(Vector3), typeof(float), typeof(string), typeof(float) }, null),
                prefix: new HarmonyMethod(typeof(Shield), nameof(ForcePrefix)));

            harmony.Patch(
                original: AccessTools.Method(typeof(Inventory), nameof(Inventory.MoveItemFromHandToInventoryScreen), null, null),
                prefix: new HarmonyMethod(typeof(Shield), nameof(PlacePrefix)),
                postfix: new HarmonyMethod(typeof(Shield), nameof(PlacePostfix)));

            // Each map reset calls Ensure, which adds the database to the asset manager again.
            WKMapLoader.MapApi.MapReset += delegate { Ensure(); };
            ArenaConsole.Add("arenashield", Command,
                "debug | set <durability> | tier <1-4> | feed <pts> | refill | reset | lock (as if never found) | drop (the boss's drop, 3 m ahead)" +
                " | pose <lowY> <upX> <upY> <upScale> <curlY>: test the shield", null);

            // The driver object survives scene loads.
            GameObject driver = new GameObject("arena_shield_driver");
            UnityEngine.Object.DontDestroyOnLoad(driver);
            driver.AddComponent<ShieldDriver>();
        }

        public static bool Is(Item i) { return i != null && i.HasTag(Id); }

        // A new run: the shield back to its start.
        public static void Reset()
        {
            // Tier is set first, so MaxDurability is already the tier-1 value of 2.5 when
            // durability is filled.
            Tier = 1;
            Durability = MaxDurability;
            Timer = 0f;
            Fed = 0;
        }

        // The boss's loot, dropped onto the floor under the given spot; nothing when you already have one.
        public static void Drop(Vector3 at, Transform parent)
        {
            if (!Ensure())
            {
                return;
            }
            // No drop while the inventory already reports a shield among its items.
            if (Inventory.instance != null && Inventory.instance.GetItems(true, true, true).Any(Is))
            {
                ArenaPlugin.Log.LogInfo("Shield: no drop, you have one");
                return;
            }
            // The ray goes straight down up to 40 m, hitting every layer and ignoring triggers.
            // The item lands 0.5 above the hit, or at the given spot if no floor is found.
            Vector3 pos = Physics.Raycast(at, Vector3.down, out RaycastHit hit, DropReach, ~0, QueryTriggerInteraction.Ignore)
                ? hit.point + Vector3.up * DropOverFloor : at;
            GameObject go = UnityEngine.Object.Instantiate(prefab.gameObject, pos, Quaternion.identity, parent);
            // The copy is switched on whatever the prefab's own active state.
            go.SetActive(true);
            ItemBeacon.On(go.GetComponent<Item_Object>(), Id, parent);
            ArenaPlugin.Log.LogInfo($"Shield: dropped at {pos} (the ball died at {at})");
        }

        // The shield into a free hand, or into the inventory when the hand refuses it.
        public static void Give()
        {
            if (!Ensure() || Inventory.instance == null)
            {
                ArenaPlugin.Log.LogWarning("Run start: couldn't make the shield.");
                return;
            }
            // A fresh clone of the item data, so each gift is its own item.
            Item item = prefab.itemData.GetClone(null, false);
            // FindIndex gives -1 when every hand is full; that is clamped to 0, so hand 0 is
            // tried.
            int free = Array.FindIndex(Inventory.instance.itemHands, h => h.currentItem == null);
            try
            {
                // If the hand throws, the item goes onto the inventory screen at (0, 0, 1).
                Inventory.instance.AddItemToHand(item, Mathf.Max(free, 0));
            }
            catch (Exception e)
            {
                ArenaPlugin.Log.LogWarning("Shield: " + e.Message + ", into the inventory instead");
                Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), item, true, false, true);
            }
        }

        // Every frame: the curl frame steps, eaten items go, and the recharge timer runs.
        internal static void Tick()
        {
            // One frame step per 0.1 s, so going from Open to Closed takes two steps, about 0.2 s.
            frameTimer -= Time.deltaTime;
            int goal = Curled ? Closed : Open;
            if (Frame != goal && frameTimer <= 0f)
            {
                Frame += goal > Frame ? 1 : -1;
                frameTimer = FrameTime;
            }
            // With Lunge.Infinite set, any wear is undone each frame.
            if (Lunge.Infinite && Durability < MaxDurability)
            {
                Refill();
            }
            // Each eaten item is destroyed in its own try, so one failure does not stop the rest.
            foreach (Item i in eaten)
            {
                try
                {
                    i.Destroy(true);
                }
                catch (Exception e)
                {
                    ArenaPlugin.Log.LogWarning("Shield: eating " + i?.itemName + ": " + e.Message);
                }
            }
            eaten.Clear();
            // Full durability holds the timer at zero.
            if (Durability >= MaxDurability)
            {
                Timer = 0f;
                return;
            }
            // Starts the timer if it is not already running, for example after the set command
            // cleared it.
            if (Timer <= 0f)
            {
                Timer = RechargeTime;
            }
            // When the timer runs out, all durability comes back at once, however much was lost.
            Timer -= Time.deltaTime;
            if (Timer <= 0f)
            {
                Refill();
            }
        }

        private static void Refill()
        {
            // Read before refilling, so the uncurl shake plays only when the shield really was
            // curled.
            bool wasCurled = Curled;
            Durability = MaxDurability;
            Timer = 0f;
            if (wasCurled)
            {
                foreach (ShieldHand h in Hands)
                {
                    if (h != null)
                    {
                        h.Shake(0.05f);
                    }
                }
            }
            ArenaPlugin.Log.LogInfo($"Shield: back to {Durability:0.##} durability{(wasCurled ? ", uncurls" : "")}");
        }

        // Takes up to amount off the durability and returns what it held.
        private static float Spend(float amount)
        {
            // In infinite mode the whole amount is held and nothing is worn.
            if (Lunge.Infinite)
            {
                return amount;
            }
            // What is held is capped by the durability left. With 2.5 left and 4 asked, it holds
            // 2.5 and durability goes to 0.
            float held = Mathf.Min(Durability, amount);
            Durability = Mathf.Max(0f, Durability - amount);
            // The first wear starts the timer; later hits do not restart a timer that is already
            // running.
            if (Timer <= 0f)
            {
                Timer = RechargeTime;
            }
            if (Curled)
            {
                ArenaPlugin.Log.LogInfo("Shield: out of durability, curls up");
            }
            return held;
        }

        // Whether the open inventory holds something the shield would eat right now.
        internal static bool Hungry(Inventory inv)
        {
            // True only with the inventory open, the shield able to use points (worn, or below the
            // top tier), and a hand holding an item worth points.
            if (inv != null && inv.showingInventory && (Durability < MaxDurability || Tier < MaxTier))
            {
                return inv.itemHands.Any(h => Points(h.currentItem) > 0);
            }
            return false;
        }

        // Points eaten: off the timer while worn, toward the next tier while full; false when full at the top tier.
        internal static bool Feed(int pts)
        {
            if (Durability < MaxDurability)
            {
                // Each point takes 10 s off: 3 points on a 60 s timer leave 30. A timer already at
                // zero goes negative and refills at once.
                Timer -= pts * PointSeconds;
                ArenaPlugin.Log.LogInfo($"Shield: ate {pts} pts, {Mathf.Max(0f, Timer):0} s left");
                if (Timer <= 0f)
                {
                    Refill();
                }
                return true;
            }
            if (Tier >= MaxTier)
            {
                return false;
            }
            // At full durability below the top tier, points are stored toward the next tier
            // instead.
            Fed += pts;
            ArenaPlugin.Log.LogInfo($"Shield: ate {pts} pts, {Fed}/{NextCost} to the next charge");
            if (Fed >= NextCost)
            {
                // The excess carries over: at tier 1 with 8 stored, eating 3 gives tier 2 with 1
                // left and durability 5. Each call goes up at most one tier, so feeding 40 at tier
                // 1 leaves 30 stored at tier 2.
                Fed -= NextCost;
                Tier++;
                Durability = MaxDurability;
                foreach (ShieldHand h in Hands)
                {
                    if (h != null)
                    {
                        h.Shake(0.08f);
                    }
                }
                ArenaPlugin.Log.LogInfo($"Shield: up to tier {Tier}, {Durability:0.##} durability");
            }
            return true;
        }

        internal static void SetTier(int n)
        {
            // Out-of-range tiers are clamped to 1..4. Durability is filled, and stored points and
            // the timer are cleared.
            Tier = Mathf.Clamp(n, 1, MaxTier);
            Durability = MaxDurability;
            Fed = 0;
            Timer = 0f;
        }

        private static void Command(string[] args)
        {
            CultureInfo ic = CultureInfo.InvariantCulture;
            // F parses with the invariant culture and throws FormatException on bad text; the pose
            // branch catches it.
            float F(int k)
            {
                return float.Parse(args[k], ic);
            }
            // The verb is matched case-insensitively; with no arguments it is empty and falls
            // through to the usage line.
            string verb = args.Length != 0 ? args[0].ToLowerInvariant() : "";
            int n = 0;
            // n is filled only for a whole-number second argument, which tier and feed require.
            bool hasN = args.Length > 1 && int.TryParse(args[1], out n);
            if (verb == "debug")
            {
                DebugOn = !DebugOn;
                foreach (ShieldHand h in Hands)
                {
                    if (h != null)
                    {
                        h.ShowBox(DebugOn);
                    }
                }
            }
            else if (verb == "set" && args.Length > 1 && float.TryParse(args[1], NumberStyles.Float, ic, out float value))
            {
                // The new value is clamped to the current maximum and the timer is stopped. If
                // durability is below full, Tick restarts the timer on its next run.
                Durability = Mathf.Clamp(value, 0f, MaxDurability);
                Timer = 0f;
            }
            else if (verb == "tier" && hasN)
            {
                SetTier(n);
            }
            else if (verb == "feed" && hasN)
            {
                if (!Feed(n))
                {
                    CommandConsole.Log("It can't use that: tier 4 and full.");
                }
            }
            else if (verb == "refill")
            {
                Refill();
            }
            else if (verb == "reset")
            {
                Reset();
            }
            else if (verb == "lock")
            {
                Campaign.Forget(Id);
                CommandConsole.Log("Shield locked, as if never found.");
            }
            else if (verb == "drop")
            {
                ENT_Player player = ENT_Player.playerObject;
                if (player == null)
                {
                    CommandConsole.Log("Not in a game.");
                }
                else
                {
                    // The spot is 3 m ahead and 1 m up; Drop then casts down to the floor from
                    // there.
                    Drop(player.transform.position + player.transform.forward * 3f + Vector3.up, null);
                }
            }
            else if (verb == "pose" && args.Length == 6)
            {
                try
                {
                    // All five values are parsed and assigned before any is saved. A parse failure
                    // leaves earlier values changed in memory but none saved.
                    LowY = F(1);
                    UpX = F(2);
                    UpY = F(3);
                    UpScale = F(4);
                    CurlY = F(5);
                    Settings.Set("shield.low_y", LowY);
                    Settings.Set("shield.up_x", UpX);
                    Settings.Set("shield.up_y", UpY);
                    Settings.Set("shield.up_scale", UpScale);
                    Settings.Set("shield.curl_y", CurlY);
                }
                catch (FormatException)
                {
                    CommandConsole.Log("arenashield pose <lowY> <upX> <upY> <upScale> <curlY>");
                }
            }
            else
            {
                CommandConsole.Log("arenashield debug | set <durability> | tier <1-4> | feed <pts> | refill | reset | lock | drop | pose <lowY> <upX> <upY> <upScale> <curlY>");
            }
            // The status line follows every command, the usage line included.
            CommandConsole.Log(Status());
        }

        internal static string Status()
        {
            // The timer is shown as 0 or more, never negative.
            return $"Shield: tier {Tier}, {Durability:0.##}/{MaxDurability:0.##} durability, timer {Mathf.Max(0f, Timer):0.#} s, fed {Fed}/{NextCost}";
        }

        // Before a campaign spawner spawns an item, so the shield is there to be found.
        private static void SpawnItemPrefix()
        {
            // Safe to call each spawn: after the first success Ensure only re-adds the database.
            Ensure();
        }

        /// <summary>
        /// True only while Ensure runs; the finally block clears it even when building fails.
        /// </summary>
        private static bool building;

        /// <summary>
        /// Tick moves Frame one step per FrameTime toward Closed while curled, and toward Open
        /// otherwise.
        /// </summary>
        private const float FrameTime = 0.1f; // seconds per step of the curl frames
        private static float frameTimer;
        internal static int Frame { get; private set; } // 0 open, 1 mid, 2 closed: steps toward closed while curled
        internal const int Open = 0, Mid = 1, Closed = 2;

        // Idempotent: called from the earliest hooks and right before any use.
        public static bool Ensure()
        {
            if (building)
            {
                // re-entered from our own calls inside Build: hand back what exists so far
                return prefab != null;
            }
            building = true;
            try
            {
                // Build runs until it succeeds. If it finds no hammer, prefab stays null and the
                // next call tries again.
                if (prefab == null)
                {
                    Build();
                }
                if (prefab != null && database == null)
                {
                    database = ArenaItems.NewDatabase(DatabaseId, prefab.gameObject);
                }
                // The database is added to the asset manager on every call, not only when first
                // made.
                if (database != null)
                {
                    CL_AssetManager.AddNewDatabase(DatabaseId, database);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so callers see only the false return.
                ArenaPlugin.Log.LogError($"Shield: making the item: {e}");
            }
            finally
            {
                building = false;
            }
            return prefab != null;
        }

        // The hammer's object and item data cloned, with the shield's own hand item and look.
        private static void Build()
        {
            // The hammer must exist with a hand item asset, since the shield's hand item is made
            // from it.
            Item_Object hammer = CL_AssetManager.GetAssetGameObject("Item_Hammer", "")?.GetComponent<Item_Object>();
            if (hammer == null || hammer.itemData.handItemAsset == null)
            {
                ArenaPlugin.Log.LogWarning("Shield: no hammer to make it from.");
                return;
            }

            // A copy of the hammer object is made under ArenaItems.Holder.
            Item_Object go = UnityEngine.Object.Instantiate(hammer, ArenaItems.Holder);
            go.name = Id;

            Item item = hammer.itemData.GetClone(hammer.itemData, false);
            item.prefabName = Id;
            item.itemName = "Hopper Shield";
            item.itemTag = Id;
            // The hammer's tags are replaced by the shield tag alone, so Points treats the shield
            // as Is and scores it 0.
            item.itemTags = new List<string> { Id };
            item.allowCosmetics = false;
            item.cosmeticMesh = false;
            // Both flags are set true in one statement.
            item.pocketable = item.pouchable = true;
            item.inventoryScale = BagScale;
            if (ShieldArt.Icon() is Sprite icon)
            {
                item.normalSprite = icon;
            }
            item.handItemAsset = ShieldHand.MakeAsset(hammer.itemData.handItemAsset);
            // The object and the item data refer to each other.
            item.itemAsset = go;
            go.itemData = item;

            GameEntity entity = go.GetComponent<GameEntity>();
            if (entity != null)
            {
                entity.entityPrefabID = Id;
            }

            ShieldLook.Dress(go);

            // prefab is assigned last, so a Build that throws earlier leaves it null for Ensure to
            // retry.
            prefab = go;
            ArenaPlugin.Log.LogInfo($"Shield: made {Id} (hammer's object and hand item, hand item {item.handItemAsset?.name})");
        }

        private static void AssetPrefix(string name)
        {
            // Only a lookup of the shield's own name triggers Ensure. The prefix returns nothing,
            // so the original lookup then runs with the database already added.
            if (name == Id)
            {
                Ensure();
            }
        }
    }
}
