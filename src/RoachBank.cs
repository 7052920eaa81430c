using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    // In this mode the carried roaches are set outright: a run starts with its difficulty's starting
    // amount, and in the lobby nobody carries any.
    internal static class RoachBank
    {
        const string Mode = "WKMap_quamenix";

        /// <summary>
        /// Checks gMan first so the mode is never asked for before a game manager exists.
        /// </summary>
        internal static bool Active => CL_GameManager.gMan != null && CL_GameManager.GetBaseGamemode()?.name == Mode;

        // run: a round is starting, so what it had is replaced by its difficulty's starting amount.
        // Otherwise the round has ended and the lobby is up.
        public static void Restore(bool run)
        {
            if (!Active) return;
            // Set outright rather than added, so roaches from earlier rounds never carry over.
            var carried = run ? Campaign.StartRoaches : 0;
            CL_GameManager.SetRoaches(carried, false);
            ArenaPlugin.Log.LogInfo($"Roach money: {carried}{(run ? $" ({Campaign.DifficultyName} run start)" : " (lobby)")}");
        }
    }
}
