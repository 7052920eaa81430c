using System;
using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// The game's named denizens the arena knows, and the guns kept loaded for fighting them.
    /// </summary>
    internal static class Enemy
    {
        /// <summary>One of the game's named denizens, with his prefab once one is there.</summary>
        internal class Kind
        {
            public string name, id;      // Name, and the 'Denizen_*' id he is spawned by
            public bool flier;
            public int points;
            public GameObject prefab;
            public bool looked;
        }

        /// <summary>Every named one.</summary>
         internal static readonly Kind[] Known =
         {
             new Kind { name = "Moth Whelp", id = "Denizen_Moth", flier = true, points = 30 },
             new Kind { name = "Bloodbug", id = "Denizen_Bloodbug", flier = true, points = 25 },
             new Kind { name = "Spitter Bloodbug", id = "Denizen_Bloodbug_Spitter", flier = true, points = 30 },
             new Kind { name = "Gasbag", id = "Denizen_Gasbag", flier = true, points = 10 },
             new Kind { name = "Security Drone", id = "Denizen_Drone", flier = true, points = 20 },
             new Kind { name = "Grub Aunt", id = "Denizen_Grub_Aunt", points = 10 },
             new Kind { name = "Hopper Roach", id = "Denizen_HopperRoach", points = 20 },
         };

        static float nextGunLook;
        static HandItem_Shoot[] guns = Array.Empty<HandItem_Shoot>();

        /// <summary>
        /// Guns that use ammo are recharged whenever they hold less than their maximum. The guns
        /// are looked up again once a second.
        /// </summary>
        internal static void TopUpAmmo()
        {
            // Searching the scene is costly, so it is done once a second; guns destroyed in
            // between show as null and are skipped.
            if (Time.time >= nextGunLook) { nextGunLook = Time.time + 1f; guns = UnityEngine.Object.FindObjectsOfType<HandItem_Shoot>(); }
            foreach (var h in guns)
            {
                if (h == null || !h.useAmmo || h.item == null) continue;
                // A missing or unparsable ammo string leaves ammo at 0, which counts as below
                // maximum and triggers a recharge.
                int.TryParse(h.item.GetFirstDataStringByType("ammo"), out int ammo);
                // Recharge is called on every pass while the count stays below maximum.
                if (ammo < h.GetMaxAmmo()) h.Recharge();
            }
        }
    }
}
