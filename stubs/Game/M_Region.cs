// Stand-in for the game: a region of the world (subregion groups, start and transition levels).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class M_Region : ScriptableObject
{
    [Serializable]
    public class TransitionLevels
    {
        public M_Region fromRegion;
        public M_Region transitionRegion;
        public M_Subregion transitionSubRegion;
        public bool useAllLevels;
        public List<M_Level.LevelAssetHolder> levelReferences = new List<M_Level.LevelAssetHolder>();
    }

    [Serializable]
    public class SubregionGroup
    {
        public string name;
        public List<M_Subregion> subregions = new List<M_Subregion>();

        public M_Subregion GetSubregion(bool checkSpawn = true)
        {
            var pool = (subregions ?? new List<M_Subregion>()).Where(s => s != null && (!checkSpawn || s.CanSpawn())).ToList();
            if (pool.Count == 0) return null;
            float total = pool.Sum(s => Mathf.Max(0.0001f, s.chance));
            float r = UnityEngine.Random.value * total;
            foreach (var s in pool) { r -= Mathf.Max(0.0001f, s.chance); if (r <= 0) return s; }
            return pool[pool.Count - 1];
        }
    }

    public string regionName;
    public int regionOrder;
    public bool useRegionHeight;
    public float regionHeight;
    public bool forceStartLevel;
    public M_Region nextRegion;
    public List<M_Level.LevelAssetHolder> startLevelReferences = new List<M_Level.LevelAssetHolder>();
    public List<TransitionLevels> transitionLevels = new List<TransitionLevels>();
    public List<SubregionGroup> subregionGroups = new List<SubregionGroup>();

    /// <summary>One generated pass of the region: a transition from the previous region (or a start level), then one subregion of each group.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<M_Level.LevelAssetHolder> GetLevels(M_Region previousRegion, M_Subregion startSubregion)
    {
        var list = new List<M_Level.LevelAssetHolder>();
        var tr = previousRegion != null ? transitionLevels?.FirstOrDefault(t => t != null && t.fromRegion == previousRegion) : null;
        if (tr != null && tr.levelReferences?.Count > 0)
        {
            if (tr.useAllLevels) list.AddRange(tr.levelReferences);
            else list.Add(tr.levelReferences[UnityEngine.Random.Range(0, tr.levelReferences.Count)]);
        }
        else if ((previousRegion == null || forceStartLevel) && startLevelReferences?.Count > 0)
            list.Add(startLevelReferences[UnityEngine.Random.Range(0, startLevelReferences.Count)]);
        bool first = true;
        foreach (var g in subregionGroups ?? new List<SubregionGroup>())
        {
            var sub = first && startSubregion != null ? startSubregion : g?.GetSubregion(true);
            first = false;
            if (sub != null) list.AddRange(sub.GetLevels());
        }
        foreach (var h in list) if (h != null && h.region == null) h.region = this;
        return list;
    }
}
