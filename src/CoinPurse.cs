using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuameNix
{
    // A pouch for roach coins only, up to five items. Five golds merge into a platinum and three
    // platinums into a ruby. Pouch weight is per ITEM, not per coin, so merging lets it hold more.
    internal static class CoinPurse
    {
        public const string Id = "arena_coin_purse";
        const int Capacity = 5;
        const int GoldPerPlatinum = 5;
        const int PlatinumPerRuby = 3;
        static readonly Color Tint = new Color(0.98f, 0.76f, 0.25f);

        /// <summary>
        /// Set while merging, because Merge calls AddItemToPouch on this same pouch and would
        /// otherwise re-enter the postfix.
        /// </summary>
        static bool merging;
        /// <summary>
        /// -1 means no purse; it is set only by Give and reset by Clear, so a pouch added later by
        /// the game is not taken for ours.
        /// </summary>
        static int at = -1;          // index of our pouch in Inventory.extraPouches
        /// <summary>
        /// Written on every pouch item after a merge; the front item gets 1 and the rest 0, so only
        /// one item's weight counts.
        /// </summary>
        static readonly AccessTools.FieldRef<Item, float> weight = AccessTools.FieldRefAccess<Item, float>("currentWeightMult");
        /// <summary>
        /// The last refused prefab name, so a run of refusals of one item logs only once.
        /// </summary>
        static string refused;

        public static void Register()
        {
            var harmony = new Harmony("rentenex.quamenix.coinpurse");
            harmony.Patch(AccessTools.Method(typeof(Inventory.Pouch), nameof(Inventory.Pouch.CanAddItemToPouch)),
                prefix: new HarmonyMethod(typeof(CoinPurse), nameof(CanAddPrefix)));
            harmony.Patch(AccessTools.Method(typeof(Inventory.Pouch), nameof(Inventory.Pouch.AddItemToPouch)),
                postfix: new HarmonyMethod(typeof(CoinPurse), nameof(AddPostfix)));
            harmony.Patch(AccessTools.Method(typeof(Bag_Handler), nameof(Bag_Handler.SetBagColor)),
                postfix: new HarmonyMethod(typeof(CoinPurse), nameof(ColorPostfix)));
        }

        public static void Give()
        {
            var inv = Inventory.instance;
            var before = inv.extraPouches.Count;
            // AddExtraPouch adds nothing when the inventory is full, so the count before and after
            // shows whether a new pouch came.
            inv.AddExtraPouch();
            if (inv.extraPouches.Count == before)
            {
                ArenaPlugin.Log.LogWarning("Coin purse: no room for another pouch (4 max)");
                at = -1;
                return;
            }
            // The new pouch is the last one in the list.
            at = inv.extraPouches.Count - 1;
            ArenaPlugin.Log.LogInfo($"Coin purse: pouch {at}");
        }

        /// <summary>arenaitem arena_coin_purse: one purse, said in the console; none without a game or
        /// while one is held.</summary>
        public static void GiveByCommand()
        {
            var inv = Inventory.instance;
            if (CL_GameManager.gMan == null || inv == null) { CommandConsole.Log("Coin purse: not in a game."); return; }
            // at is set only by Give, so the pouch at that index is the purse given before.
            if (at >= 0 && at < inv.extraPouches.Count) { CommandConsole.Log("Coin purse: you already have one."); return; }
            Give();
            CommandConsole.Log(at >= 0 ? "Coin purse: given. It holds roach coins only, up to five."
                : "Coin purse: no room for another pouch (4 max).");
        }

        public static void Clear() { at = -1; }

        static bool IsPurse(Inventory.Pouch p)
        {
            var inv = Inventory.instance;
            // Matched by reference as well as index, so if the list shifts and another pouch takes
            // that slot, it is not treated as the purse.
            return at >= 0 && inv != null && at < inv.extraPouches.Count && ReferenceEquals(inv.extraPouches[at], p);
        }

        // The three coin kinds, lowest first, matched on the prefab name.
        static string Coin(Item i)
        {
            if (i == null || i.prefabName == null) return null;
            foreach (var c in new[] { "Denizen_Roach_Gold", "Denizen_Roach_Platinum", "Denizen_Roach_Flying_Ruby" })
                if (string.Equals(i.prefabName, c, StringComparison.OrdinalIgnoreCase)) return c;
            return null;
        }

        static bool CanAddPrefix(Inventory.Pouch __instance, Item item, ref bool __result)
        {
            // Any other pouch falls through to the game's own check.
            if (!IsPurse(__instance)) return true;
            // ours takes coins only, up to five items
            __result = item != null && Coin(item) != null && !__instance.pouchItems.Contains(item) && __instance.pouchItems.Count < Capacity;
            // Returning false skips the game's check, so __result alone decides for our pouch.
            if (item != null && Coin(item) == null && item.prefabName != refused)
                ArenaPlugin.Log.LogInfo("Coin purse: refused " + (refused = item.prefabName));
            return false;
        }

        static void AddPostfix(Inventory.Pouch __instance)
        {
            // Only additions to our pouch trigger merging, and the merge's own additions are
            // ignored.
            if (merging || !IsPurse(__instance)) return;
            merging = true;
            try
            {
                // merges until nothing is left to merge
                while (Merge(__instance, "Denizen_Roach_Gold", GoldPerPlatinum, "Denizen_Roach_Platinum")
                    || Merge(__instance, "Denizen_Roach_Platinum", PlatinumPerRuby, "Denizen_Roach_Flying_Ruby")) { }
            }
            catch (Exception e) { ArenaPlugin.Log.LogWarning("Coin purse: " + e.Message); }
            finally { merging = false; }
        }

        static bool Merge(Inventory.Pouch p, string from, int n, string to)
        {
            // Take(n) keeps any extra coins of that kind; with 7 golds, 5 merge and 2 stay.
            var coins = p.pouchItems.Where(i => Coin(i) == from).Take(n).ToList();
            // Too few of this kind is not an error; the merge loop just stops.
            if (coins.Count < n) return false;
            var obj = Spawner.Prefab(to)?.GetComponentInChildren<Item_Object>(true);
            // The new coin is built before any old coins go, so a missing prefab leaves the pouch
            // as it was.
            if (obj == null)
            {
                ArenaPlugin.Log.LogWarning($"Coin purse: no '{to}' item");
                return false;
            }
            foreach (var c in coins) c.Destroy(true);
            var item = obj.itemData.GetClone();
            // The new coin goes in front; only the front item's drop object is shown and carries weight.
            Inventory.instance.AddItemToInventoryScreen(p.GetCorrectedPosition(), item, true);
            p.AddItemToPouch(item, true);
            // AddItemToPouch appends, so the new coin is moved to the front.
            p.pouchItems.Remove(item);
            p.pouchItems.Insert(0, item);
            // Runs over every item, not just the new coin, because the front item changes with
            // each merge.
            for (int i = 0; i < p.pouchItems.Count; i++)
            {
                p.pouchItems[i].GetDropObject(true).gameObject.SetActive(i == 0);
                weight(p.pouchItems[i]) = i == 0 ? 1f : 0f;
            }
            p.UpdatePouch();
            // Weights were changed directly, so encumbrance is worked out again.
            Inventory.instance.CalculateEncumberance(true);
            ArenaPlugin.Log.LogInfo($"Coin purse: {n} {from} -> {to}");
            return true;
        }

        static void ColorPostfix(Color c)
        {
            var inv = Inventory.instance;
            // The purse may not exist, or the list may have shrunk.
            if (inv == null || at < 0 || at >= inv.extraPouches.Count) return;
            var v = inv.extraPouches[at].pouchVisual;
            if (v == null) return;
            // every sprite of the pouch gets the purse tint, except the fill
            foreach (var r in v.GetComponentsInChildren<SpriteRenderer>(true))
                if (r.name != FillName) r.color = c * Tint;
            // the fill is added once
            if (v.pouchSpriteRenderer != null && v.pouchSpriteRenderer.transform.Find(FillName) == null)
                Fill(v.pouchSpriteRenderer);
        }

        /// <summary>
        /// The fill is found by this name, so it must be unique under the ring.
        /// </summary>
        const string FillName = "arena_purse_fill";
        const float FillAlpha = 0.12f;

        const float FillSize = 0.56f;   // a disc this big sits in the pouch's clear middle
        const float FillBehind = 0.05f; // just behind the ring's sprite plane

        static Sprite disc;

        // A soft disc inside the ring, tinted like the purse; the gradient is just a fade at the edge.
        static void Fill(SpriteRenderer ring)
        {
            // The disc sprite is built once and shared by every fill.
            if (disc == null)
            {
                var tex = new Texture2D(64, 64, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                for (int y = 0; y < 64; y++)
                    for (int x = 0; x < 64; x++)
                    {
                        // Distance from the centre, where 0 is the middle and 1 the inscribed edge
                        // of the 64px square.
                        float d = new Vector2(x + 0.5f - 32, y + 0.5f - 32).magnitude / 32f;
                        // (1-d)*32 gives alpha 1 for d up to about 0.97, fading to 0 at d=1, which
                        // leaves about a one-pixel soft edge.
                        tex.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01((1f - d) * 64f / 2f)));
                    }
                tex.Apply();
                disc = Sprite.Create(tex, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64);
            }
            var fill = new GameObject(FillName) { layer = ring.gameObject.layer };
            fill.transform.SetParent(ring.transform, false);
            // the local scale makes its world size: disc = FillSize of the ring's own sprite
            // extent, so the fill lands at the same fraction of its ring
            float diameter = ring.sprite != null
                ? Mathf.Min(ring.sprite.bounds.size.x, ring.sprite.bounds.size.y) * FillSize : FillSize;
            // With no ring sprite, the fill is FillSize world units wide, 0.56.
            fill.transform.localScale = Vector3.one * diameter;
            // Moves along the ring's forward axis, so it sits behind whatever way the ring faces.
            fill.transform.position += ring.transform.forward * FillBehind;
            var sr = fill.AddComponent<SpriteRenderer>();
            sr.sprite = disc;
            // Own material, so it never recolours anything else on the sprite renderer
            sr.material = new Material(ring.sharedMaterial) { renderQueue = Mathf.Max(0, ring.sharedMaterial.renderQueue - 10) };
            sr.sortingLayerID = ring.sortingLayerID;
            // The lowest sorting order, so within the ring's layer it always sits behind.
            sr.sortingOrder = -32768;
            sr.color = new Color(Tint.r, Tint.g, Tint.b, FillAlpha);
            ArenaPlugin.Log.LogInfo($"Coin purse: fill {diameter:0.###} (ring sprite {ring.sprite?.bounds.size}, scale {ring.transform.lossyScale}, "
                + $"queue {ring.sharedMaterial.renderQueue}, order {ring.sortingOrder}, renderers ["
                + string.Join(", ", ring.GetComponentInParent<Bag_Pouch>().GetComponentsInChildren<Renderer>(true)
                    .Select(x => x.name + ":" + x.GetType().Name)) + "])");
        }
    }
}
