// Stand-in for the game: a subregion of a region (its level groups, start and end levels, length).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class M_Subregion : ScriptableObject
{
    [Serializable]
    public class LevelGroup
    {
        public string name;
        public int length;
        public bool endSubregion;
        public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    }

    public string subregionName;
    public int subregionOrder;
    public bool useLevelCount = true;
    public int subregionMinLength = 2, subregionMaxLength = 4;
    public float subregionHeight = 100f;
    public float difficulty;
    public float chance = 1f;
    public List<string> flagWhitelist = new List<string>();
    public List<string> flagBlacklist = new List<string>();
    public List<M_Level.LevelAssetHolder> startLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<M_Level.LevelAssetHolder> endLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<LevelGroup> levelGroups = new List<LevelGroup>();

    public bool CanSpawn()
    {
        foreach (var f in flagWhitelist ?? new List<string>()) if (!CL_GameManager.HasActiveFlag(f, true)) return false;
        foreach (var f in flagBlacklist ?? new List<string>()) if (CL_GameManager.HasActiveFlag(f, true)) return false;
        return true;
    }

    /// <summary>The levels one pass of this subregion gives: start, drawn groups, end.</summary>
    public List<M_Level.LevelAssetHolder> GetLevels()
    {
        var list = new List<M_Level.LevelAssetHolder>();
        if (startLevelReferences?.Count > 0) list.Add(startLevelReferences[UnityEngine.Random.Range(0, startLevelReferences.Count)]);
        int want = useLevelCount ? UnityEngine.Random.Range(subregionMinLength, subregionMaxLength + 1) : 3;
        foreach (var g in levelGroups ?? new List<LevelGroup>())
        {
            var pool = (g.levelReferences ?? new List<M_Level.LevelAssetHolder>()).Where(h => h != null).OrderBy(_ => UnityEngine.Random.value).ToList();
            int n = g.length > 0 ? Math.Min(g.length, pool.Count) : Math.Min(want, pool.Count);
            list.AddRange(pool.Take(n));
        }
        if (endLevelReferences?.Count > 0) list.Add(endLevelReferences[UnityEngine.Random.Range(0, endLevelReferences.Count)]);
        foreach (var h in list) if (h != null && h.subregion == null) h.subregion = this;
        return list;
    }
}
