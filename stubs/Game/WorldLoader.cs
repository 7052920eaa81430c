// Stand-in for the game: the world loader (the stacked levels of a branch, the current level, handholds).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class WorldLoader : MonoBehaviour
{
    public class LevelInfo
    {
        public string id;
        public M_Level.LevelAssetHolder holder;
        public GameObject levelObject;
        public M_Level GetLevel() => levelObject != null ? levelObject.GetComponent<M_Level>() : null;
    }

    public class BranchInfo
    {
        public List<LevelInfo> levelTracker = new List<LevelInfo>();
        public LevelInfo currentLevel;
    }

    public class HandholdManager
    {
        public int loaded;
        public void LoadHandholds(GameObject level) { if (level != null) loaded++; }
    }

    public static WorldLoader instance;
    public BranchInfo currentBranch = new BranchInfo();
    private readonly HandholdManager handholds = new HandholdManager();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public BranchInfo GetCurrentBranch() => currentBranch;
    public LevelInfo GetCurrentLevel() => currentBranch?.currentLevel;
    public HandholdManager GetHandholdManager() => handholds;

    public static LevelInfo GetClosestLevelToPosition(Vector3 position)
    {
        if (instance == null) return null;
        LevelInfo best = null;
        float bestD = float.MaxValue;
        foreach (var l in instance.currentBranch.levelTracker)
        {
            var lv = l?.GetLevel();
            if (lv == null) continue;
            var b = lv.GetLocalBounds();
            var local = lv.transform.InverseTransformPoint(position);
            float d = b.Contains(local) ? -1f : Vector3.Distance(lv.transform.TransformPoint(b.center), position);
            if (d < bestD) { bestD = d; best = l; }
        }
        return best;
    }

    public void Update()
    {
        var p = ENT_Player.playerObject;
        if (p != null)
        {
            var c = GetClosestLevelToPosition(p.transform.position);
            if (c != null) currentBranch.currentLevel = c;
        }
    }

    /// <summary>Replaces the loaded levels with these, each one's entrance on the previous one's exit.</summary>
    public void LoadLevels(IList<M_Level.LevelAssetHolder> holders, Vector3? start = null)
    {
        foreach (var l in currentBranch.levelTracker) if (l?.levelObject != null) Destroy(l.levelObject);
        currentBranch.levelTracker.Clear();
        currentBranch.currentLevel = null;
        Transform below = null;
        Vector3 at = start ?? Vector3.zero;
        foreach (var h in holders)
        {
            var prefab = h?.GetLevel();
            if (prefab == null) continue;
            var go = Instantiate(prefab.gameObject);
            go.name = prefab.gameObject.name;
            var lv = go.GetComponent<M_Level>();
            var entrance = lv.GetLevelEntrance();
            Vector3 target = below != null ? below.position : at;
            go.transform.position += target - entrance.position;
            go.SetActive(true);
            lv.OnSpawn(h.region, h.subregion);
            handholds.LoadHandholds(go);
            currentBranch.levelTracker.Add(new LevelInfo { id = h.id, holder = h, levelObject = go });
            below = lv.GetLevelExit();
        }
        currentBranch.currentLevel = currentBranch.levelTracker.FirstOrDefault();
        var p = ENT_Player.playerObject;
        var first = currentBranch.currentLevel?.GetLevel();
        if (p != null && first != null)
        {
            var spot = first.spawnPosition != null ? first.spawnPosition : first.GetLevelEntrance();
            p.Teleport(spot.position + Vector3.up, p.transform.rotation, false);
        }
    }

    /// <summary>The game's level listing (console): each loaded level and where it is.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ListLoadedLevels()
    {
        foreach (var l in currentBranch.levelTracker)
        {
            var lv = l?.GetLevel();
            if (lv != null) CommandConsole.Log($"{lv.name.ToLower()} : {lv.transform.position}");
        }
    }
}
