// Stand-in for the game: spawn rules (chance, flags, difficulty) used by levels and spawners.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class SpawnTable : ScriptableObject
{
    [Serializable]
    public class SpawnSettings
    {
        public float spawnChance = 1f;
        public float chanceMultiplier = 1f;
        public bool useProgressionUnlock;
        public string unlockName = "";
        public bool useFlags;
        public List<string> flagWhitelist = new List<string>();
        public List<string> flagBlacklist = new List<string>();
        public bool useDifficulty;
        public float difficultyMin, difficultyMax = 1f;
        public bool useAscent;
        public float ascentMin, ascentMax;
        public bool useStats;
        public string sessionStat = "";
        public bool hardModeOnly;
        public bool checkStatList;
        public IList settingModules = new List<object>();

        public float GetEffectiveSpawnChance()
        {
            if (hardModeOnly && !CL_GameManager.IsHardmode()) return 0f;
            if (useFlags)
            {
                foreach (var f in flagWhitelist) if (!CL_GameManager.HasActiveFlag(f, true)) return 0f;
                foreach (var f in flagBlacklist) if (CL_GameManager.HasActiveFlag(f, true)) return 0f;
            }
            return spawnChance * chanceMultiplier;
        }
    }
}
