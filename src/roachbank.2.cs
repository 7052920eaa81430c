using UnityEngine;

namespace QuameNix
{
    // Sets the roach money: the run's starting amount when a run begins,
    // nothing in the lobby. Off this map nothing is touched.
    internal static class RoachBank
    {
        const string Mode = "WKMap_quamenix";
        /// <summary>
        /// True only when a game manager exists and the base game mode is this map's mode.
        /// </summary>
        internal static bool Active =>
            CL_GameManager.gMan != null && CL_GameManager.GetBaseGamemode()?.name == Mode;

        public static void Restore(bool run)
        {
            // Leaves the roach count alone on any other map.
            if (!Active)
                return;
            int roaches = run
                ? Campaign.StartRoaches
                : 0;
            // The lobby sets 0 so money can't carry from one run into the next.
            CL_GameManager.SetRoaches(roaches, false);
            ArenaPlugin.Log.LogInfo($"Roach money: {roaches}{(run ? $" ({Campaign.DifficultyName} run start)" : " (lobby)")}");
        }
    }
}
