using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    // Debug tooling: one line per StartUse of any HandItem_Melee - plain or charged, and its
    // raw damage - plus a running streak: the time since the streak's first swing, the swing
    // rate, and the raw damage per second from the swings before this one. Gaps longer than
    // StreakGap end the streak.
    internal static class SwingLog
    {
        /// <summary>
        /// A negative value marks that no swing has happened yet.
        /// </summary>
        private static float last = -1f;
        private const float StreakGap = 3f;
        private static float streakStart;
        private static float streakDamage;      // the streak's raw damage, current swing included
        private static int streakSwings;

        public static void Register()
        {
            new Harmony("rentenex.quamenix.swinglog").Patch(
                AccessTools.Method(typeof(HandItem_Melee), nameof(HandItem_Melee.StartUse)),
                postfix: new HarmonyMethod(typeof(SwingLog), nameof(StartUsePostfix)));
        }

        private static void StartUsePostfix(HandItem_Melee __instance, bool charged)
        {
            if (__instance == null) { return; }
            float now = Time.time;
            // The first swing ever gets an infinite gap, so it always starts a streak.
            float gap = last < 0f ? float.PositiveInfinity : now - last;
            last = now;
            float dmg = charged ? __instance.chargeAttackDamage : __instance.damage;
            if (gap > StreakGap) { streakStart = now; streakSwings = 0; streakDamage = 0f; }
            streakSwings++;
            streakDamage += dmg;
            float elapsed = now - streakStart;
            // Elapsed ends at this swing, so the rates leave this swing out. For example, three
            // 10-damage swings at 0, 0.5 and 1.0 s give 2 swings/s and 20 raw dmg/s.
            string tail = streakSwings > 1 && elapsed > 0f
                ? $", streak {streakSwings} swings in {elapsed:0.##} s: {(streakSwings - 1) / elapsed:0.##} swings/s, {(streakDamage - dmg) / elapsed:0.##} raw dmg/s"
                : ", streak start";
            ArenaPlugin.Log.LogInfo($"Swing: {(charged ? "charged" : "plain")} {(__instance as UnityEngine.Object).name} ({dmg:0.##} raw), "
                + (float.IsInfinity(gap) ? "first" : $"{gap:0.###} s since last") + tail);
        }
    }
}
