using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>Measurement only: logs melee swing spacing and streak damage rates.</summary>
    internal static class SwingLog
    {
        /// <summary>A gap longer than a slow regular swing opens a new streak.</summary>
        private const float StreakGap = 3f;
        /// <summary>
        /// -1 marks that no swing has been seen yet.
        /// </summary>
        private static float last = -1f;
        private static float streakStart, streakDamage;
        private static int streakSwings;

        public static void Register()
        {
            var harmony = new Harmony("rentenex.quamenix.swinglog");
            harmony.Patch(AccessTools.Method(typeof(HandItem_Melee), nameof(HandItem_Melee.StartUse)),
                postfix: new HarmonyMethod(typeof(SwingLog), nameof(StartUsePostfix)));
        }

        /// <summary>Logs the swing, the gap since the last, and the streak so far; raw (pre-multiplier, pre-enemy-resist) damage, so per-weapon figures are comparable.</summary>
        private static void StartUsePostfix(HandItem_Melee __instance, bool charged)
        {
            if (__instance == null) return;
            float now = Time.time;
            // The first swing gets an infinite gap, so it always opens a streak.
            float gap = last < 0 ? float.PositiveInfinity : now - last;
            last = now;
            float raw = charged ? __instance.chargeAttackDamage : __instance.damage;
            // A pause over StreakGap (3 s) resets the start time, swing count and damage total.
            if (gap > StreakGap) { streakStart = now; streakSwings = 0; streakDamage = 0; }
            streakSwings++;
            streakDamage += raw;
            float span = now - streakStart;
            // Rates run over the intervals between swings, so the last swing's damage is left out.
            // Three swings over 1.2 s give 2 / 1.2 ≈ 1.67 swings/s.
            string enemyPace = streakSwings > 1 && span > 0
                ? $", streak {streakSwings} swings in {span:0.##} s: {(streakSwings - 1) / span:0.##} swings/s, {(streakDamage - raw) / span:0.##} raw dmg/s"
                : ", streak start";
            ArenaPlugin.Log.LogInfo($"Swing: {(charged ? "charged" : "plain")} {__instance.name} ({raw:0.##} raw), "
                + (float.IsInfinity(gap) ? "first" : $"{gap:0.###} s since last") + enemyPace);
        }
    }
}
