// Stand-in for the game: the stats keeper and its save data (gamemode settings, facilities).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatManager : MonoBehaviour
{
    [Serializable]
    public class SaveData
    {
        [Serializable]
        public class Facility
        {
            [Serializable]
            public class Upgrade { public string id; public bool owned; }

            public string id;
            public List<Upgrade> upgrades = new List<Upgrade>();

            public Upgrade GetUpgrade(string upgradeId) => upgrades?.FirstOrDefault(u => u != null && u.id == upgradeId);
            public Upgrade GetOrCreateUpgrade(string upgradeId)
            {
                var u = GetUpgrade(upgradeId);
                if (u != null) return u;
                if (upgrades == null) upgrades = new List<Upgrade>();
                u = new Upgrade { id = upgradeId };
                upgrades.Add(u);
                return u;
            }
        }

        public Dictionary<string, bool> settings = new Dictionary<string, bool>();
        public List<Facility> facilities = new List<Facility>();
        public int saves;

        public void SetSetting(string gamemodeName, string key, bool value) { settings[gamemodeName + ":" + key] = value; }
        public bool GetSetting(string gamemodeName, string key) => settings.TryGetValue(gamemodeName + ":" + key, out var v) && v;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Facility GetFacility(string id)
        {
            var f = facilities.FirstOrDefault(x => x != null && x.id == id);
            if (f == null) { f = new Facility { id = id }; facilities.Add(f); }
            return f;
        }
    }

    public static SaveData saveData;

    public void OnApplicationQuit() { SaveStats(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveStats()
    {
        if (saveData != null) saveData.saves++;
    }
}
