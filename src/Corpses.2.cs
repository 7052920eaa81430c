/*
 * Tick is meant to be called often and limits itself to one scan every half second. Each scan
 * notes the first time it sees each dead Denizen in diedAt. It then destroys the game object of
 * any entry noted at least Linger seconds earlier. diedAt and next persist between calls, so the
 * timing spans many ticks.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuameNix
{
    // Dead denizens are noted twice a second, and one that has lain dead for a few seconds is
    // removed outright.
    internal static class Corpses
    {
        const float Linger = 4f;
        const float Every = 0.5f;
        static readonly Dictionary<GameEntity, float> diedAt = new Dictionary<GameEntity, float>();
        static float next;

        public static void Tick()
        {
            // next starts at 0, so the first call always scans.
            if (Time.time < next) return;
            next = Time.time + Every;
            var all = GameEntity.entities;
            if (all == null) return;
            foreach (var e in all.ToArray())
                if (e != null && e.dead && e is Denizen && !diedAt.ContainsKey(e)) diedAt[e] = Time.time;
            var gone = new List<GameEntity>();
            foreach (var kv in diedAt)
            {
                // Unity's null check is true for an object already destroyed elsewhere, so such an
                // entry is only dropped from the map.
                if (kv.Key == null) { gone.Add(kv.Key); continue; }
                // Time is measured from when the scan noticed the death, not the death itself. A
                // denizen dying just after a scan is noted up to 0.5 s late and removed 4 to 4.5 s
                // after being noted.
                if (Time.time - kv.Value < Linger) continue;
                GameEntity.Destroy(kv.Key.gameObject);
                gone.Add(kv.Key);
            }
            // Removal waits until after the loop because changing a Dictionary while enumerating
            // it throws.
            foreach (var g in gone) diedAt.Remove(g);
        }
    }
}
