using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    // Start upgrades are real arena weapons: a pick gives the weapon itself. The handgun also
    // comes with Mags magazines of its ammo.
    internal static class StartWeapons
    {
        public const int Mags = 3;

        public static void Give(Campaign.Unlock u)
        {
            if (u.id == "arena_knuckles") { Knuckles.Give(); return; }   // not an asset
            if (u.id == "arena_hammer") { ArenaHammer.Give(); return; }  // not an asset either
            // Any other unlock id is handed to the give command as an item name.
            MapApi.RunAction("give " + u.id + " 1");
            if (u.id == "Item_Handgun") { GiveMags(); }
        }

        private static void GiveMags()
        {
            // The ammo tag comes from the handgun's hand item. Any missing link in the chain
            // leaves the tag null.
            var handgun = CL_AssetManager.GetAssetGameObject("Item_Handgun", "")?.GetComponent<Item_Object>()?.itemData?.handItemAsset as HandItem_Shoot;
            string tag = handgun != null ? handgun.ammoTag : null;
            // Among the prefabs carrying that tag, a name containing "magazine" comes first, then
            // the shortest name.
            var mag = string.IsNullOrEmpty(tag) ? null
                : CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs
                    .Where(p => p != null && (p.GetComponent<Item_Object>()?.itemData?.HasTag(tag) ?? false))
                    .OrderBy(p => p.name.ToLowerInvariant().Contains("magazine") ? 0 : 1) // prefer the magazine item over a loose bullet
                    .ThenBy(p => p.name.Length)
                    .FirstOrDefault();
            // The handgun itself has already been given. Only the ammo is skipped.
            if (mag == null) { ArenaPlugin.Log.LogWarning("Run start: no magazine for the handgun (ammo tag '" + tag + "')."); return; }
            MapApi.RunAction($"give {mag.name} {Mags}");
        }
    }
}
