/*
 * Destroys dead Denizen entities about four seconds after Tick first sees them dead. Tick must be
 * called repeatedly and scans at most every half second, so removal comes 4 to 4.5 seconds after
 * death.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// Dead denizens are removed a few seconds after they die.
    /// </summary>
    internal static class Corpses
    {
        const float Linger = 4f, Every = 0.5f;
        static readonly Dictionary<GameEntity, float> diedAt = new Dictionary<GameEntity, float>();
        static float next;

        public static void Tick()
        {
            if (Time.time < next) return;
            next = Time.time + Every;
            if (GameEntity.entities == null) return;

            foreach (var e in GameEntity.entities.ToArray())
                if (e != null && e.dead && e is Denizen && !diedAt.ContainsKey(e)) diedAt[e] = Time.time;

            // Removals are gathered and applied after the loop because a dictionary cannot change
            // while it is being enumerated.
            var gone = new List<GameEntity>();
            foreach (var kv in diedAt)
            {
                if (kv.Key == null) { gone.Add(kv.Key); continue; }
                if (Time.time - kv.Value < Linger) continue;
                Object.Destroy(kv.Key.gameObject);
                gone.Add(kv.Key);
            }
            foreach (var e in gone) diedAt.Remove(e);
        }
    }
}
