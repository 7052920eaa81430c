using System.Linq;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>Hands out a stage's unlocked weapon, with magazines for the handgun.</summary>
    internal static class StartWeapons
    {
        /// <summary>Magazines given with the handgun.</summary>
        public const int Mags = 3;

        /// <summary>Hands a stage's unlocked weapon; the handgun comes with magazines.</summary>
        public static void Give(Campaign.Unlock u)
        {
            // The knuckles are handed out by the mod itself; every other id goes through the
            // game's give command with a count of 1.
            if (u.id == "arena_knuckles") Knuckles.Give(); else MapApi.RunAction("give " + u.id + " 1");
            // The magazines follow only the handgun, after the gun has been given.
            if (u.id == "Item_Handgun") GiveMags();
        }

        /// <summary>Mags matching the handgun's ammo tag, preferring items named magazine, then the shortest name.</summary>
        private static void GiveMags()
        {
            var gunData = CL_AssetManager.GetAssetGameObject("Item_Handgun", "")
                ?.GetComponent<Item_Object>()?.itemData;
            var proto = gunData?.handItemAsset as HandItem_Shoot;
            string tag = proto != null ? proto.ammoTag : null;
            // Among items carrying the handgun's ammo tag, names containing "magazine" sort first,
            // then shorter names. A missing tag gives no magazine.
            var mag = string.IsNullOrEmpty(tag) ? null :
                System.Linq.Enumerable.FirstOrDefault(
                    System.Linq.Enumerable.ThenBy(System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(CL_AssetManager.GetFullCombinedAssetDatabase().itemPrefabs,
                        p => p != null && p.GetComponent<Item_Object>()?.itemData?.HasTag(tag) == true),
                        p => p.name.ToLowerInvariant().Contains("magazine") ? 0 : 1), p => p.name.Length));
            if (mag == null) { ArenaPlugin.Log.LogWarning($"Run start: no magazine for the handgun (ammo tag '{tag}')."); return; }
            // Mags is 3, so this gives three of the chosen magazine.
            MapApi.RunAction($"give {mag.name} {Mags}");
        }
    }
}
