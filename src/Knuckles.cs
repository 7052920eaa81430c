/*
 * Builds a "brass knuckles" item from the glove artifact's model and the hammer's item data, and
 * registers it in an asset database. It then patches inventory, pouch and hand-item methods with
 * Harmony so the two gloves behave as one pair. Picking one up fills both hands, dropping one
 * destroys its partner, pocketing stores one in each pocket, and hand swaps are blocked. In the
 * hand, the hammer's sprites are hidden under glove sprites taken from the glove texture and its
 * animation clips, tinted by upgrade and haloed by lunge charge. Static flags (building, pairing,
 * pocketing, loadingPouches) stop the patched methods from re-entering one another or applying the
 * pair rules during the code's own moves. Register must run first; Ensure then builds lazily from
 * asset lookups, spawns, map resets and Give.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

internal static class Knuckles
{
    /// <summary>
    /// Tag that Is looks for; Build adds it to the item's tags, so every clone of the prefab data
    /// carries it.
    /// </summary>
    public const string Id = "arena_knuckles";
    /// <summary>
    /// Used as the object name, the item's prefabName and the entity prefab ID; AssetPrefix builds
    /// the item when an asset of this name is requested.
    /// </summary>
    public const string Prefab = "brass_knuckles";
    private const string DatabaseId = "arena_items";
    /// <summary>
    /// Seconds since the last swing, divided by Melee.Haste in LateUpdatePostfix: with haste 2 the
    /// wind-up frame shows until 0.04 s and the punch frame until 0.15 s.
    /// </summary>
    private const float WindUp = 0.08f, Punch = 0.3f;

    /// <summary>
    /// Set only between HandInitPrefix and HandInitPostfix, so CosmeticPostfix affects just the
    /// knuckles being initialised.
    /// </summary>
    private static Item handInit;
    private static Item_Object prefab;
    private static WKAssetDatabase database;
    /// <summary>
    /// Build asks CL_AssetManager for assets, and that call is patched to run Ensure again; this
    /// flag cuts off that recursion.
    /// </summary>
    private static bool building;
    private const string TwinName = "arena_knuckle_twin";

    public static void Register()
    {
        // Prefix/postfix pairs share state through __state or the static fields below, so each
        // patch's partner must stay attached.
        var harmony = new Harmony("modmaker.quamenix.knuckles");
        harmony.Patch(AccessTools.Method(typeof(HandItem), nameof(HandItem.Initialize)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(HandInitPrefix)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(HandInitPostfix)));
        harmony.Patch(AccessTools.Method(typeof(CL_CosmeticManager), nameof(CL_CosmeticManager.GetActiveItemCosmetic)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(CosmeticPostfix)));
        harmony.Patch(AccessTools.Method(typeof(HandItem), nameof(HandItem.LateUpdate)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(LateUpdatePostfix)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.CalculateItemWeight)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(WeightPostfix)));
        harmony.Patch(AccessTools.Method(typeof(Item_Object), nameof(Item_Object.CanPickup)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(CanPickupPostfix)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItemToHand), [typeof(Item), typeof(ENT_Player.Hand)]), prefix: new HarmonyMethod(typeof(Knuckles), nameof(AddToHandPrefix)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(AddToHandPostfix)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.DropItemFromHand)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(DropPrefix)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(DropPostfix)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.SwapHands)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(SwapPrefix)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.TryPocketItemInHand)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(PocketPrefix)));
        harmony.Patch(AccessTools.Method(typeof(Inventory.Pouch), nameof(Inventory.Pouch.CanAddItemToPouch)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(CanPouchPostfix)));
        harmony.Patch(AccessTools.Method(typeof(Inventory.Pouch), nameof(Inventory.Pouch.AddItemToPouch)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(PouchedPostfix)));
        // A finalizer runs even when LoadPouches throws, so loadingPouches cannot stay stuck at
        // true.
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.LoadPouches)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(LoadStart)), finalizer: new HarmonyMethod(typeof(Knuckles), nameof(LoadEnd)));
        // Both inventory-screen and world placement re-show the twin glove that PouchedPostfix
        // hid.
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.AddItemToInventoryScreen)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(ShowBoth)));
        harmony.Patch(AccessTools.Method(typeof(Inventory), nameof(Inventory.DropItemIntoWorld)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(ShowBoth)));
        harmony.Patch(AccessTools.Method(typeof(Item_InteractionModule_Passthrough), nameof(Item_InteractionModule_Passthrough.CanInteractWithInteractable)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(GrabPrefix)));
        harmony.Patch(AccessTools.Method(typeof(HandItem), nameof(HandItem.CanDrop)), postfix: new HarmonyMethod(typeof(Knuckles), nameof(CanDropPostfix)));
        harmony.Patch(AccessTools.Method(typeof(CL_AssetManager), nameof(CL_AssetManager.GetAssetGameObject)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(AssetPrefix)));
        harmony.Patch(AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.SpawnItem)), prefix: new HarmonyMethod(typeof(Knuckles), nameof(SpawnItemPrefix)));
        // Runs on every map reset; the database is created once but re-added each time.
        MapApi.MapReset += () => Ensure();
        MapApi.MapReset += Lunge.Reset;
        Lunge.Register();
        // Restores the glove sprite offset saved by the arenaknuckles offset command.
        nudge = new Vector2(Settings.Get("knuckles.x", 0), Settings.Get("knuckles.y", 0));
        ArenaConsole.Add("arenaknuckles", Tune, "frames <idle> <windup> <punch> | offset <x> <y>: try glove frames (numbers from the log) and nudge them");
    }

    /// <summary>
    /// Null-safe, so callers can pass a hand's currentItem directly.
    /// </summary>
    public static bool Is(Item i) => i != null && i.HasTag(Id);

    /// <summary>
    /// AddItemToHand is patched: with empty hands its prefix lets the call through and its postfix
    /// puts a second clone in hand 1. If the call throws, the single clone goes to the inventory
    /// screen instead.
    /// </summary>
    public static void Give()
    {
        Lunge.Reset();
        if (!Ensure() || Inventory.instance == null)
        {
            ArenaPlugin.Log.LogWarning("Run start: couldn't make the knuckles.");
            return;
        }
        // A fresh clone is needed because the prefab's own data must never be held.
        var clone = prefab.itemData.GetClone();
        try { Inventory.instance.AddItemToHand(clone, 0); }
        catch (Exception e) { ArenaPlugin.Log.LogWarning($"Knuckles: {e.Message}, into the inventory instead"); Inventory.instance.AddItemToInventoryScreen(new Vector3(0, 0, 1), clone, true); }
    }

    private static void AssetPrefix(string name) { if (name == Prefab) Ensure(); }
    private static void SpawnItemPrefix() => Ensure();

    /// <summary>
    /// Returns whether the prefab exists; a call made while already building just reports the
    /// current state. A failed build leaves prefab null, so the next call tries again.
    /// </summary>
    public static bool Ensure()
    {
        if (building) return prefab != null;
        building = true;
        try
        {
            if (prefab == null) Build();
            // The database is created only once the prefab exists, and then only once.
            if (prefab != null && database == null) database = ArenaItems.NewDatabase(DatabaseId, prefab.gameObject);
            if (database != null) CL_AssetManager.AddNewDatabase(DatabaseId, database);
        }
        catch (Exception e) { ArenaPlugin.Log.LogError($"Knuckles: making the item: {e}"); }
        finally { building = false; }
        return prefab != null;
    }

    /// <summary>
    /// Takes the glove's model and icon and the hammer's stats and hand item, so the knuckles swing
    /// like a hammer. If either source is absent it only logs a warning.
    /// </summary>
    private static void Build()
    {
        var hammer = CL_AssetManager.GetAssetGameObject("Item_Hammer", "")?.GetComponent<Item_Object>();
        var glove = GloveObject();
        if (hammer == null || glove == null) { ArenaPlugin.Log.LogWarning($"Knuckles: no {(hammer == null ? "hammer" : "glove")} to make them from."); return; }
        var io = UnityEngine.Object.Instantiate(glove, ArenaItems.Holder);
        io.name = Prefab;
        var data = hammer.itemData.GetClone(hammer.itemData);
        data.prefabName = Prefab;
        data.itemName = "Brass Knuckles";
        data.itemTags.Add(Id);
        data.allowCosmetics = false;
        // Both are enabled here, but CanPouchPostfix still refuses pouches outside PocketPair and
        // save loading.
        data.pocketable = data.pouchable = true;
        data.normalSprite = glove.itemData.normalSprite ?? data.normalSprite;
        // The item asset points back at the new object, so spawned copies come from this prefab.
        data.itemAsset = io;
        data.handItemAsset = hammer.itemData.handItemAsset;
        io.itemData = data;
        var entity = io.GetComponent<GameEntity>();
        if (entity != null) entity.entityPrefabID = Prefab;
        // The twin is added before tinting so the renderer loop below also reaches it and both
        // gloves turn gold.
        AddTwin(io);
        foreach (var renderer in io.GetComponentsInChildren<Renderer>(true))
            foreach (var mat in renderer.materials)
                if (mat.HasProperty("_Color")) mat.color = Gold;
        prefab = io;
        ArenaPlugin.Log.LogInfo($"Knuckles: made {Prefab} (glove model, hammer data, hand item {data.handItemAsset?.name})");
    }

    /// <summary>Two gloves in the case: a second copy, mirrored, just off to the side.</summary>
    private static void AddTwin(Item_Object io)
    {
        var mesh = io.GetComponent<MeshFilter>();
        var source = io.GetComponent<MeshRenderer>();
        if (mesh == null || source == null) { ArenaPlugin.Log.LogWarning("Knuckles: the glove has no mesh to double."); return; }
        // Mesh bounds are in the glove's local space, which is also the space the twin is placed
        // in.
        var bounds = mesh.sharedMesh.bounds;
        var twin = new GameObject(TwinName) { layer = io.gameObject.layer };
        twin.transform.SetParent(io.transform, false);
        var stagger = Vector3.Scale(bounds.size, PairStagger);
        // Mirroring by x scale -1 sends a point at x to -x, so adding 2·centre.x puts the mirrored
        // copy back over the original before staggering. With bounds size (0.2, 0.1, 0.3) and
        // centre x 0.05, stagger is (0.1, 0.05, -0.06) and the twin sits at (0.2, 0.05, -0.06).
        twin.transform.localPosition = new Vector3(2 * bounds.center.x + stagger.x, stagger.y, stagger.z);
        twin.transform.localScale = new Vector3(-1, 1, 1);
        twin.AddComponent<MeshFilter>().sharedMesh = mesh.sharedMesh;
        twin.AddComponent<MeshRenderer>().sharedMaterials = source.sharedMaterials;
        var box = io.GetComponent<BoxCollider>();
        if (box == null) return;
        // Grows the collider to enclose both gloves: with the stagger above, centre moves by
        // (0.05, 0.025, -0.03) and size grows by (0.1, 0.05, 0.06).
        box.center += stagger / 2;
        box.size += new Vector3(Mathf.Abs(stagger.x), Mathf.Abs(stagger.y), Mathf.Abs(stagger.z));
    }

    /// <summary>
    /// Reads Inventory's private "aud" field to play the refusal sound.
    /// </summary>
    private static readonly AccessTools.FieldRef<Inventory, UT_AudioClipHandler> Sound = AccessTools.FieldRefAccess<Inventory, UT_AudioClipHandler>("aud");
    /// <summary>
    /// Seconds between refusals, downward pull distance, pull duration in seconds, and shake
    /// strength.
    /// </summary>
    private const float RefuseWait = 0.4f, RefusePull = 0.5f, RefuseTime = 0.15f, RefuseShake = 0.05f;
    /// <summary>
    /// Starts far in the past so the first refusal is never throttled.
    /// </summary>
    private static float refusedAt = -99;
    /// <summary>
    /// Stagger as fractions of the glove's bounds size on each axis.
    /// </summary>
    private static readonly Vector3 PairStagger = new(0.5f, 0.5f, -0.2f);
    private static readonly Color Gold = new(1f, 0.78f, 0.15f, 1);

    /// <summary>
    /// Throttled to one refusal per 0.4 s. It plays the too-big sound, and each held item with a
    /// ViewSway shakes and dips briefly.
    /// </summary>
    private static void Refuse(Inventory inv)
    {
        if (Time.time - refusedAt < RefuseWait) return;
        refusedAt = Time.time;
        Sound(inv)?.PlaySound("inventory:inventory-toobig");
        foreach (var hand in inv.itemHands)
        {
            var sway = hand.currentItem?.GetHandItem()?.GetComponent<ViewSway>();
            if (sway == null) continue;
            sway.Shake(RefuseShake);
            Lobby.Runner.StartCoroutine(PullBack(sway));
        }
    }

    private static IEnumerator PullBack(ViewSway sway)
    {
        // The offset is captured first so PullBack can restore it after the dip.
        var was = sway.targetOffset;
        sway.targetOffset = was + Vector3.down * RefusePull;
        yield return new WaitForSeconds(RefuseTime);
        // The sway object may be destroyed during the wait; Unity's null check skips the restore
        // then.
        if (sway != null) sway.targetOffset = was;
    }

    /// <summary>
    /// True only if every hand is empty and idle; a hand slot without a player hand counts as idle.
    /// </summary>
    private static bool HandsFree(Inventory inv) => inv.itemHands.All(h => h.currentItem == null && (h.hand == null || h.hand.interactState == ENT_Player.InteractType.NONE));

    private static void CanPickupPostfix(Item_Object __instance, ref bool __result)
    {
        // Only an otherwise allowed pickup is vetoed: knuckles may be picked up only with both
        // hands empty and idle.
        if (!__result || !Is(__instance.itemData) || Inventory.instance == null || HandsFree(Inventory.instance)) return;
        __result = false;
        Refuse(Inventory.instance);
    }

    /// <summary>
    /// Returning false skips the original AddItemToHand. Calls made while pairing pass through
    /// untouched.
    /// </summary>
    private static bool AddToHandPrefix(Inventory __instance, Item i, ENT_Player.Hand playerHand)
    {
        if (pairing || !Is(i)) return true;
        // The hand already wears a knuckle, so this one is dropped from the call, not stacked.
        if (Is(__instance.itemHands[playerHand.id].currentItem)) return false;
        // With both hands empty, the original call proceeds and the postfix adds the partner.
        if (!__instance.itemHands.Any(h => h.currentItem != null)) return true;
        // With any hand busy, the knuckle goes to the inventory instead of a hand.
        __instance.AddItemToInventoryCenter(i);
        return false;
    }

    /// <summary>
    /// Runs only when the knuckle really landed in the hand. It removes any other knuckles from the
    /// pouches, then gives the other hand a fresh clone. pairing stops the prefix from redirecting
    /// that clone and stops this postfix from running again for it.
    /// </summary>
    private static void AddToHandPostfix(Inventory __instance, Item i, ENT_Player.Hand playerHand)
    {
        if (pairing || !Is(i) || __instance.itemHands[playerHand.id].currentItem != i) return;
        pairing = true;
        try
        {
            foreach (var pocket in __instance.pockets)
                foreach (var other in pocket.pouch.pouchItems.Where(x => x != i && Is(x)).ToList())
                {
                    __instance.bagItems.Remove(other);
                    pocket.pouch.pouchItems.Remove(other);
                    other.ClearDropObject();
                }
            // Assumes exactly two hands, ids 0 and 1.
            var otherHand = playerHand.id == 0 ? 1 : 0;
            if (__instance.itemHands[otherHand].currentItem == null) __instance.AddItemToHand(prefab.itemData.GetClone(), otherHand);
        }
        finally { pairing = false; }
    }

    /// <summary>
    /// Remembers what the hand held, because the item is gone from it by the time the postfix runs.
    /// </summary>
    private static void DropPrefix(Inventory __instance, int h, out Item __state) => __state = __instance.itemHands[h].currentItem;

    private static void DropPostfix(Inventory __instance, int h, bool __result, Item __state)
    {
        // Acts only when a drop actually succeeded and emptied a hand that held knuckles; during
        // PocketPair it is skipped so both gloves survive.
        if (pairing || !__result || !Is(__state) || __instance.itemHands[h].currentItem != null) return;
        var other = h == 0 ? 1 : 0;
        // The partner is destroyed, not dropped, so only one pair exists in the world.
        if (Is(__instance.itemHands[other].currentItem)) __instance.DestroyItemInHand(other);
    }

    /// <summary>
    /// Returning false skips the swap whenever either hand holds knuckles.
    /// </summary>
    private static bool SwapPrefix(Inventory __instance) => !__instance.itemHands.Any(h => Is(h.currentItem));

    /// <summary>
    /// A pocket for handID serves the hand at targetHandID. Holding knuckles pockets both. A pocket
    /// whose first item is a knuckle, with its hand empty, draws the knuckle into that hand; the
    /// AddToHand postfix then pulls the partner from the other pouch.
    /// </summary>
    private static bool PocketPrefix(Inventory __instance, int handID)
    {
        var pocket = __instance.pockets[handID];
        var held = __instance.itemHands[pocket.targetHandID].currentItem;
        if (Is(held)) { PocketPair(__instance); return false; }
        // Only the pouch's first item is checked; anything else is handled by the original method.
        if (held != null || !pocket.HasItem() || !Is(pocket.pouch.pouchItems[0])) return true;
        // Taking knuckles out needs both hands free, like picking them up.
        if (!HandsFree(__instance)) { Refuse(__instance); return false; }
        var hand = __instance.itemHands[pocket.targetHandID].hand;
        hand.HideInteractionSprite();
        __instance.AddItemToHand(pocket.pouch.RemoveItemFromPouch(), hand);
        return false;
    }

    private static void PocketPair(Inventory inv)
    {
        // Refuses unless all pockets are empty and every held item can be dropped, so a partial
        // pocketing cannot leave one glove behind.
        if (inv.pockets.Any(p => p.HasItem()) || inv.itemHands.Any(h => h.currentItem != null && !h.currentItem.GetHandItem().CanDrop(true))) { Refuse(inv); return; }
        pairing = true;
        try
        {
            foreach (var pocket in inv.pockets)
            {
                var held = inv.itemHands[pocket.targetHandID].currentItem;
                if (held == null) continue;
                // OnTryPocket is called on each held item first, as the original pocket flow would
                // do.
                held.GetHandItem().OnTryPocket();
                // Tells CanPouchPostfix to accept knuckles into this pouch only.
                pocketing = pocket.pouch;
                // Adds the item only if DropItemFromHand did not already place it in the pouch, so
                // it is never added twice.
                if (inv.DropItemFromHand(pocket.transform.position, pocket.targetHandID, true, false, true) && !pocket.pouch.pouchItems.Contains(held)) pocket.pouch.AddItemToPouch(held, true);
            }
        }
        finally { pairing = false; pocketing = null; }
    }

    /// <summary>
    /// True while this code moves knuckles itself, so the hand, drop and pouch patches leave those
    /// moves alone.
    /// </summary>
    private static bool pairing;

    private static void CanPouchPostfix(Inventory.Pouch __instance, Item item, ref bool __result)
    {
        // Knuckles are kept out of pouches except while saved pouches load or while PocketPair
        // targets this pouch.
        if (__result && Is(item) && !loadingPouches && pocketing != __instance) __result = false;
    }

    private static Inventory.Pouch pocketing;
    private static bool loadingPouches;
    private static void LoadStart() => loadingPouches = true;
    private static Exception LoadEnd(Exception __exception) { loadingPouches = false; return __exception; }

    /// <summary>
    /// One knuckle per pouch is shown as a single glove; the twin is hidden while pouched and shown
    /// again on screen or in the world.
    /// </summary>
    private static void PouchedPostfix(Item item) { if (Is(item)) Twin(item, false); }
    private static void ShowBoth(Item item) { if (Is(item)) Twin(item, true); }

    private static void Twin(Item item, bool show)
    {
        // Does nothing when the item has no drop object or the twin child is absent.
        var io = item.GetDropObject(false);
        var twin = io != null ? io.transform.Find(TwinName) : null;
        if (twin != null) twin.gameObject.SetActive(show);
    }

    private static void WeightPostfix(Inventory __instance, Item item, ref float __result)
    {
        // A pocketed knuckle weighs half, so the pair stored in two pockets weighs as much as one.
        if (Is(item) && __instance.pockets.Any(p => p.pouch.pouchItems.Contains(item))) __result *= 0.5f;
    }

    private static void HandInitPrefix(Item i) { if (Is(i)) handInit = i; }
    /// <summary>
    /// Reads HandItem_Melee's private timeSinceLastSwing to drive the punch frames.
    /// </summary>
    private static readonly AccessTools.FieldRef<HandItem_Melee, float> SinceSwing = AccessTools.FieldRefAccess<HandItem_Melee, float>("timeSinceLastSwing");

    /// <summary>
    /// Turns the knuckles' hammer hand item into a quick puncher: no charging, the hammer's range
    /// and scaled hammer damage. It also gives it copies of the glove's grab modules so the player
    /// can still climb. A second initialise finds those modules present and stops before adding
    /// more.
    /// </summary>
    private static void HandInitPostfix(HandItem __instance)
    {
        handInit = null;
        if (!Is(__instance.item) || __instance is not HandItem_Melee melee) return;
        melee.canCharge = false;
        var owner = ENT_Player.playerObject;
        melee.range = PunchReach(owner);
        var hammer = CL_AssetManager.GetAssetGameObject("Item_Hammer", "")?.GetComponent<Item_Object>()?.itemData.handItemAsset as HandItem_Melee;
        // Damage is left unchanged if the hammer's hand item is not melee.
        if (hammer != null) melee.damage = hammer.damage * Melee.KnuckleDamage;
        if (melee.interactionModules.OfType<Item_InteractionModule_Passthrough>().Any()) return;
        var grabs = GloveObject()?.itemData.handItemAsset?.interactionModules?.OfType<Item_InteractionModule_Passthrough>().ToList();
        if (grabs == null || grabs.Count == 0) { ArenaPlugin.Log.LogWarning("Knuckles: the glove has no grab module, no climbing with them."); return; }
        foreach (var grab in grabs)
            melee.interactionModules.Insert(0, Mark(new Item_InteractionModule_Passthrough
            {
                interactorName = grab.interactorName,
                interactionTag = grab.interactionTag,
                interactionSprite = grab.interactionSprite,
                interactData = grab.interactData,
                canFocusFastInteract = grab.canFocusFastInteract,
                interactionType = grab.interactionType,
                requiredTags = new List<string>(grab.requiredTags ?? []),
                allowGrabMemory = grab.allowGrabMemory
            }));
    }

    /// <summary>
    /// Holds only the copies made here, so GrabPrefix leaves every other grab module untouched.
    /// </summary>
    private static readonly HashSet<Item_InteractionModule> grabs = [];

    private static Item_InteractionModule Mark(Item_InteractionModule g) { grabs.Add(g); return g; }

    /// <summary>
    /// A grab already in progress continues; otherwise a grab is blocked when a creature is in aim,
    /// so the click becomes a punch.
    /// </summary>
    private static bool GrabPrefix(Item_InteractionModule_Passthrough __instance, Interaction interaction, ref bool __result)
    {
        if (!grabs.Contains(__instance)) return true;
        // Matches a current hand whose interact state is not NONE.
        if (interaction?.curhand is { interactState: var state } && state != ENT_Player.InteractType.NONE) return true;
        if (!CreatureInAim()) return true;
        __result = false;
        return false;
    }

    /// <summary>
    /// Caches CreatureInAim's result for one frame, since several modules may ask in the same
    /// frame.
    /// </summary>
    private static int aimFrame = -1;
    private static bool aimed;

    private static float PunchReach(ENT_Player p)
    {
        // The hammer's melee range wins; without it the player's interact distance is used, and 0
        // with no player.
        if (CL_AssetManager.GetAssetGameObject("Item_Hammer", "")?.GetComponent<Item_Object>()?.itemData.handItemAsset is HandItem_Melee hammer) return hammer.range;
        return p == null ? 0 : p.GetInteractDistance();
    }

    /// <summary>
    /// Casts a 0.1-radius sphere from the camera out to reach plus 0.5 and checks only the nearest
    /// hit outside the player. That hit counts if it belongs to a live Denizen or carries a
    /// Damageable.
    /// </summary>
    private static bool CreatureInAim()
    {
        if (Time.frameCount == aimFrame) return aimed;
        aimFrame = Time.frameCount;
        aimed = false;
        var cam = Camera.main;
        var owner = ENT_Player.playerObject;
        if (cam == null || owner == null) return false;
        var reach = PunchReach(owner) + 0.5f;
        foreach (var hit in Physics.SphereCastAll(cam.transform.position, 0.1f, cam.transform.forward, reach, -1, QueryTriggerInteraction.Ignore).OrderBy(x => x.distance))
        {
            // Skips the player's own colliders, which the cast can start inside.
            if (hit.collider.transform.IsChildOf(owner.transform)) continue;
            var entity = hit.collider.GetComponentInParent<GameEntity>();
            // Returns at the first non-player hit, so anything nearer hides what lies behind it.
            return aimed = (entity is Denizen && !entity.dead) || hit.collider.GetComponent<Damageable>() != null;
        }
        return false;
    }

    private static void CanDropPostfix(HandItem __instance, ref bool __result)
    {
        // Blocks dropping knuckles while any hand is interacting, for example while holding a
        // grab.
        if (__result && Is(__instance.item) && Inventory.instance != null && !Inventory.instance.itemHands.All(h => h.hand == null || h.hand.interactState == ENT_Player.InteractType.NONE)) __result = false;
    }

    private static void CosmeticPostfix(string itemid, ref Cosmetic_Item __result)
    {
        // Removes any cosmetic only for the knuckles being initialised, matched by prefab name.
        if (handInit != null && itemid == handInit.prefabName) __result = null;
    }

    /// <summary>
    /// Idle clip length in seconds; Frames sets it to at least 0.05 s.
    /// </summary>
    private static float idleLength = 1;

    /// <summary>
    /// One glove overlay per hand item: the glove sprite, its outline halos and the original
    /// renderers to hide.
    /// </summary>
    private class Look { public SpriteRenderer glove; public SpriteRenderer[] outline; public List<SpriteRenderer> hidden; }
    private static readonly Dictionary<HandItem, Look> looks = [];

    /// <summary>
    /// Each frame it builds the overlay when missing, hides the hammer sprites, and picks the glove
    /// frame. An interaction shows the punch frame; otherwise the time since the swing chooses
    /// wind-up, then punch, then idle. Example idle: 24 loop frames, idleLength 1.5, time 2.0 gives
    /// floor(32) % 24 = frame 8.
    /// </summary>
    private static void LateUpdatePostfix(HandItem __instance)
    {
        if (!Is(__instance.item) || !Frames()) return;
        // A destroyed glove renderer compares equal to null in Unity, so the overlay is rebuilt.
        if (!looks.TryGetValue(__instance, out var drawn) || drawn.glove == null)
        {
            // Drops entries for destroyed hand items before adding a new one.
            foreach (var gone in looks.Keys.Where(k => k == null).ToList()) looks.Remove(gone);
            drawn = MakeLook(__instance);
            if (drawn == null) return;
            looks[__instance] = drawn;
        }
        foreach (var hidden in drawn.hidden)
            if (hidden != null) hidden.enabled = false;
        var haste = Melee.Haste;
        var melee = __instance as HandItem_Melee;
        // 99 for non-melee items puts them past both swing windows.
        var since = melee != null ? SinceSwing(melee) : 99;
        var working = __instance.hand != null && __instance.hand.currentInteract != null;
        drawn.glove.sprite = working ? frames[pick[2]]
            : since < WindUp / haste ? frames[pick[1]]
            : since < Punch / haste ? frames[pick[2]]
            : idleLoop != null ? idleLoop[Mathf.FloorToInt(Time.time / idleLength * idleLoop.Length) % idleLoop.Length]
            : frames[pick[0]];
        drawn.glove.color = Tint();
        // No halos exist when the solid shader was not found.
        if (drawn.outline.Length == 0) return;
        // The larger side of the sprite sets the halo offset scale.
        var side = Mathf.Max(drawn.glove.sprite != null ? drawn.glove.sprite.bounds.size.x : 0, drawn.glove.sprite != null ? drawn.glove.sprite.bounds.size.y : 0);
        for (int i = 0; i < drawn.outline.Length; i++)
        {
            var halo = drawn.outline[i];
            halo.sprite = drawn.glove.sprite;
            halo.flipX = drawn.glove.flipX;
            // Halos are hidden at zero charge and solid while charging. At full charge they fade
            // with the pulse.
            halo.color = new Color(1, 1, 1, shownCharge >= 1 ? Pulse : shownCharge > 0 ? 1 : 0);
            var angle = i * Mathf.PI * 2 / drawn.outline.Length;
            // Eight copies are spaced evenly on a circle. Radius is side × 0.06 × charge while
            // filling; at full charge it pulses between 0.6 and 1.0 of that. Example: side 1 and
            // charge 0.5 give 0.03.
            halo.transform.localPosition = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0) * side * OutlineWidth * (shownCharge >= 1 ? 0.6f + 0.4f * Pulse : shownCharge);
        }
    }

    private static float shownCharge;
    private const float TintFade = 1;
    /// <summary>
    /// Advances the shown charge toward Lunge.Filled at 1 per second and steps the pulse phase. A
    /// pulse takes 1.5 s, or 0.375 s while crouched. Colour is ruby, platinum or gold by upgrade,
    /// brightened toward white up to 25% at full charge.
    /// </summary>
    private static Color Tint()
    {
        // Both hands' overlays call this each frame, and the guard makes the charge and phase
        // advance only once per frame.
        if (Time.frameCount != shareFrame)
        {
            shareFrame = Time.frameCount;
            shownCharge = Mathf.MoveTowards(shownCharge, Lunge.Filled, Time.deltaTime * TintFade);
            var crouched = ENT_Player.playerObject != null && ENT_Player.playerObject.IsCrouching();
            pulsePhase = Mathf.Repeat(pulsePhase + Time.deltaTime * (crouched ? PrimedPulse : 1) * 2 * Mathf.PI / PulseTime, 2 * Mathf.PI);
        }
        var color = Upgrades.Has("arena_knuckle_third") ? Upgrades.Ruby : Upgrades.Has("arena_knuckle_second") ? Upgrades.Platinum : Gold;
        if (shownCharge < 1) return color;
        return Color.Lerp(color, Color.white, PulseBright * Pulse);
    }

    private static float pulsePhase;
    /// <summary>
    /// Ranges from 0 to 1 over one phase cycle.
    /// </summary>
    private static float Pulse => 0.5f + 0.5f * Mathf.Sin(pulsePhase);
    private const float PulseTime = 1.5f, PulseBright = 0.25f, OutlineWidth = 0.06f, PrimedPulse = 4;

    /// <summary>
    /// Puts a new sprite renderer under the hand's sprite, one sorting order above it, placed where
    /// the glove artifact's sprite sits in its own hand item plus the nudge. Outline halos go one
    /// order below it. Returns null when the hand item has no sprite renderer.
    /// </summary>
    private static Look MakeLook(HandItem item)
    {
        var renderers = item.GetComponentsInChildren<SpriteRenderer>(true).ToList();
        // Prefers the renderer driven by Hand_SpriteController, else the first one found.
        var source = renderers.FirstOrDefault(r => r.GetComponent<Hand_SpriteController>() != null) ?? renderers.FirstOrDefault();
        if (source == null) return null;
        var glove = GloveObject()?.itemData.handItemAsset;
        var drawFrom = glove?.GetComponentsInChildren<SpriteRenderer>(true).FirstOrDefault(r => r.sprite != null);
        var drawn = new GameObject("arena_knuckle_glove");
        drawn.layer = source.gameObject.layer;
        drawn.transform.SetParent(source.transform, false);
        var view = drawn.AddComponent<SpriteRenderer>();
        view.sharedMaterial = drawFrom != null ? drawFrom.sharedMaterial : source.sharedMaterial;
        view.sortingLayerID = source.sortingLayerID;
        view.sortingOrder = source.sortingOrder + 1;
        var holder = item.transform;
        if (drawFrom != null)
        {
            var gloveProp = glove.transform;
            // The glove sprite's position is taken into the glove prop's local space, nudged
            // there, then placed in this hand item's space.
            drawn.transform.position = holder.TransformPoint(gloveProp.InverseTransformPoint(drawFrom.transform.position) + (Vector3)nudge);
            drawn.transform.rotation = holder.rotation * (Quaternion.Inverse(gloveProp.rotation) * drawFrom.transform.rotation);
            var fs = drawFrom.transform.lossyScale;
            var gs = gloveProp.lossyScale;
            var hs = holder.lossyScale;
            var rs = source.transform.lossyScale;
            // Keeps the glove sprite's size in the same ratio to this hand item as it has to the
            // glove prop. Example: fs 2, gs 1, hs 0.5, rs 0.25 give local scale 4, world 4 × 0.25
            // = 1 = 2 × 0.5.
            drawn.transform.localScale = new Vector3(fs.x / gs.x * hs.x / rs.x, fs.y / gs.y * hs.y / rs.y, fs.z / gs.z * hs.z / rs.z);
        }
        var halos = new List<SpriteRenderer>();
        // This shader fills the sprite's shape with the renderer's colour, giving the halos their
        // solid silhouette.
        var solid = Shader.Find("GUI/Text Shader");
        if (solid == null)
        {
            ArenaPlugin.Log.LogWarning("Knuckles: no solid shader, no charge outline");
        }
        else
        {
            for (int i = 0; i < 8; i++)
            {
                var halo = new GameObject("arena_knuckle_outline") { layer = drawn.layer };
                halo.transform.SetParent(drawn.transform, false);
                var mark = halo.AddComponent<SpriteRenderer>();
                mark.sharedMaterial = new Material(solid);
                mark.sortingLayerID = view.sortingLayerID;
                mark.sortingOrder = view.sortingOrder - 1;
                halos.Add(mark);
            }
        }
        ArenaPlugin.Log.LogInfo($"Knuckles: glove drawn on {source.name} at {drawn.transform.localPosition} (from {drawFrom?.name ?? "nothing"}, nudge {nudge})");
        // The hidden list was taken before the glove and halos were created, so they are never
        // hidden by it.
        return new Look { glove = view, outline = halos.ToArray(), hidden = renderers };
    }

    /// <summary>
    /// Indices into frames for idle, wind-up and punch.
    /// </summary>
    private static readonly int[] pick = new int[3];

    private static int shareFrame = -1;

    private static Vector2 nudge;
    /// <summary>
    /// Console handler. "frames a b c" sets and saves each valid index and turns off the glove's
    /// idle loop. "offset x y" saves the nudge and destroys the overlays so they rebuild at the new
    /// spot. Every call prints the current settings.
    /// </summary>
    private static void Tune(string[] a)
    {
        // Invariant culture, so "0.5" parses and prints the same on every locale.
        var numbers = CultureInfo.InvariantCulture;
        if (a.Length == 4 && a[0] == "frames" && Frames())
        {
            for (int i = 0; i < 3; i++)
                if (int.TryParse(a[i + 1], out var f) && f >= 0 && f < frames.Length) { pick[i] = f; Settings.Set($"knuckles.frame{i}", f); }
            idleLoop = null;
            Settings.Set("knuckles.ownidle", false);
        }
        else if (a.Length == 3 && a[0] == "offset" && float.TryParse(a[1], NumberStyles.Float, numbers, out var ox) && float.TryParse(a[2], NumberStyles.Float, numbers, out var oy))
        {
            nudge = new Vector2(ox, oy);
            Settings.Set("knuckles.x", ox);
            Settings.Set("knuckles.y", oy);
            foreach (var drawn in looks.Values)
                if (drawn?.glove != null) UnityEngine.Object.Destroy(drawn.glove.gameObject);
            looks.Clear();
        }
        var list = Frames() ? string.Join(", ", frames.Select((s, i) => $"{i} {s.name}")) : "none";
        var idle = idleLoop != null ? "the glove's own idle animation" : $"{pick[0]}";
        CommandConsole.Log($"Knuckles frames: {list}\nidle {idle}, windup {pick[1]}, punch {pick[2]}, offset {nudge.x.ToString(numbers)} {nudge.y.ToString(numbers)}");
        ArenaPlugin.Log.LogInfo($"Knuckles: idle {idle}, windup {pick[1]}, punch {pick[2]}, offset {nudge}");
    }

    private static Item_Object GloveObject() => CL_AssetManager.GetAssetGameObject("Item_Artifact_EVAGlove", "")?.GetComponent<Item_Object>();

    private static Sprite[] frames;
    private static Sprite[] idleLoop;
    private static bool looked;
    private const int Samples = 24;

    /// <summary>
    /// Runs once; later calls only report whether any frames were found. It collects the glove
    /// texture's sprites, deduplicated by name and sorted, and picks default frames. The idle and
    /// grip animations can refine those, and saved settings override them last.
    /// </summary>
    private static bool Frames()
    {
        if (looked) return frames != null;
        looked = true;
        var list = Resources.FindObjectsOfTypeAll<Sprite>()
            .Where(s => s != null && s.texture != null && s.texture.name == "Item_Hands_Artifact_EVAGlove")
            .GroupBy(s => s.name).Select(g => g.First()).OrderBy(s => s.name).ToList();
        // Used only after frames is set. A missing name falls back to an index clamped to the last
        // frame: with two sprites, Find(name, 2) gives 1.
        int Find(string n, int fallback) { var found = Array.FindIndex(frames, s => s.name == n); return found >= 0 ? found : Mathf.Min(fallback, frames.Length - 1); }
        // An empty search is final, since looked stays true, and the hammer sprites stay visible.
        if (list.Count == 0) { ArenaPlugin.Log.LogWarning("Knuckles: no glove sprites found, they'll look like hammers."); return false; }
        frames = list.ToArray();
        pick[0] = Find("EVA_gloveV2_1", 0);
        pick[1] = Find("EVA_gloveV2_2", 1);
        pick[2] = Find("EVA_gloveV2_3", 2);
        var clips = ClipFrames(); // the glove's own animations
        var idle = clips.FirstOrDefault(c => c.Key.ToLowerInvariant().Contains("idle"));
        // The minimum stops LateUpdate from dividing by zero when picking idle frames.
        if (idle.Value.frames != null) { idleLoop = idle.Value.frames; idleLength = Mathf.Max(0.05f, idle.Value.length); }
        var grip = clips.FirstOrDefault(c => c.Key.ToLowerInvariant().Contains("grip")).Value.frames;
        var last = grip?.LastOrDefault();
        // The grip clip's last sampled frame becomes the punch frame.
        if (last != null) pick[2] = Find(last.name, pick[2]);
        ArenaPlugin.Log.LogInfo($"Knuckles: glove frames {string.Join(", ", frames.Select((s, i) => $"{i} {s.name}"))}; idle {(idleLoop != null ? idle.Key : frames[pick[0]].name)}, windup {frames[pick[1]].name}, punch {frames[pick[2]].name}");
        for (int i = 0; i < 3; i++)
        {
            var f = (int)Settings.Get($"knuckles.frame{i}", pick[i]);
            if (f >= 0 && f < frames.Length) pick[i] = f;
        }
        // The idle loop is dropped once the frames command has turned it off.
        if (!Settings.Get("knuckles.ownidle", true)) idleLoop = null;
        return true;
    }

    /// <summary>
    /// Instantiates the glove's hand item under an inactive holder and samples each animation clip
    /// at 24 even times. At each time it records the first glove-texture sprite. A clip is kept
    /// only if every sample found one, and the holder is destroyed afterwards.
    /// </summary>
    private static Dictionary<string, (Sprite[] frames, float length)> ClipFrames()
    {
        var result = new Dictionary<string, (Sprite[] frames, float length)>();
        var hand = GloveObject()?.itemData.handItemAsset;
        if (hand == null) return result;
        var holder = new GameObject("arena_glove_poser");
        // The inactive parent keeps the copy from running its own scripts while it is sampled.
        holder.SetActive(false);
        try
        {
            var drawn = UnityEngine.Object.Instantiate(hand.gameObject, holder.transform);
            var animator = drawn.GetComponentInChildren<Animator>(true);
            var renderers = drawn.GetComponentsInChildren<SpriteRenderer>(true);
            foreach (var clip in animator?.runtimeAnimatorController?.animationClips ?? [])
            {
                if (clip == null || result.ContainsKey(clip.name)) continue;
                var at = new Sprite[Samples];
                for (int i = 0; i < Samples; i++)
                {
                    // Samples from 0 up to 23/24 of the clip: a 1.2 s clip is read at 0, 0.05, …,
                    // 1.15 s.
                    clip.SampleAnimation(animator.gameObject, clip.length * i / Samples);
                    at[i] = renderers.Select(r => r.sprite).FirstOrDefault(x => x != null && x.texture != null && x.texture.name == "Item_Hands_Artifact_EVAGlove");
                }
                if (at.All(x => x != null)) result[clip.name] = (at, clip.length);
            }
        }
        catch (Exception e) { ArenaPlugin.Log.LogWarning($"Knuckles: reading the glove's animations: {e.Message}"); }
        finally { UnityEngine.Object.Destroy(holder); }
        // The log shows each clip's frames with consecutive repeats collapsed.
        ArenaPlugin.Log.LogInfo($"Knuckles: glove animations {string.Join("; ", result.Select(c => $"{c.Key} ({c.Value.length:0.##}s): {string.Join(" > ", c.Value.frames.Where((x, i) => i == 0 || x.name != c.Value.frames[i - 1].name).Select(x => x.name))}"))}");
        return result;
    }
}
