// Stand-in for the game: the game manager of a running game (gamemode, roaches, spawning, levels).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    public static M_Gamemode gamemode;
    public static bool noTarget;
    public static List<string> activeFlags = new List<string>();

    public bool isPaused;
    public List<GameEntity> gameEntityPrefabs = new List<GameEntity>();
    private Dictionary<string, GameEntity> entityPrefabDictionary = new Dictionary<string, GameEntity>();
    private int roaches;
    private static int savedRoaches;
    private Vector3 distanceCheckPosition;
    private float travelDistance, bestTravelDistance;

    public void Awake()
    {
        gMan = this;
        BuildEntityPrefabs();
    }

    public void OnDestroy() { if (gMan == this) gMan = null; }

    /// <summary>Fills the entity prefab list and its by-name (lower case) dictionary from the asset manager.</summary>
    public void BuildEntityPrefabs()
    {
        gameEntityPrefabs.Clear();
        entityPrefabDictionary.Clear();
        var db = CL_AssetManager.GetFullCombinedAssetDatabase();
        foreach (var go in db.entityPrefabs.Concat(db.denizenPrefabs))
        {
            var ge = go != null ? go.GetComponent<GameEntity>() : null;
            if (ge == null || gameEntityPrefabs.Contains(ge)) continue;
            gameEntityPrefabs.Add(ge);
            entityPrefabDictionary[go.name.ToLower()] = ge;
        }
    }

    public static M_Gamemode GetBaseGamemode() => gamemode;
    public static bool IsIronKnuckle() => gamemode != null && gamemode.IsIronKnuckle();
    public static bool IsHardmode() => gamemode != null && gamemode.HasActiveSetting("hardmode");
    public static bool HasActiveFlag(string flag, bool includeSettings = true)
        => activeFlags.Contains(flag) || (includeSettings && gamemode != null && gamemode.HasActiveSetting(flag));

    public static int GetRoaches() => gMan != null ? gMan.roaches : 0;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AddRoaches(int amount)
    {
        if (gMan == null) return;
        gMan.roaches = Mathf.Max(0, gMan.roaches + amount);
    }

    public static void SetRoaches(int amount, bool save = true)
    {
        if (gMan != null) gMan.roaches = Mathf.Max(0, amount);
        if (save) savedRoaches = Mathf.Max(0, amount);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void GrabSavedRoaches()
    {
        // An Iron Knuckle game starts with none: nothing carries over.
        if (gMan != null) gMan.roaches = IsIronKnuckle() ? 0 : savedRoaches;
    }

    public void ResetPlayerDistanceCheckPosition(Vector3 position, float distance, float height, float multiplier, float best)
    {
        distanceCheckPosition = position;
        travelDistance = distance;
        bestTravelDistance = best;
    }

    /// <summary>The game's spawnentity: "name [count] name [count] ...", in front of the player.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnEntity(string[] args)
    {
        if (args == null || args.Length == 0) { CommandConsole.Log("spawnentity <name> [count]"); return; }
        for (int i = 0; i < args.Length; i++)
        {
            string name = args[i];
            int count = 1;
            if (i + 1 < args.Length && int.TryParse(args[i + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)) { count = Mathf.Clamp(c, 1, 100); i++; }
            GameEntity prefab = null;
            if (!entityPrefabDictionary.TryGetValue(name.ToLower(), out prefab) || prefab == null)
                prefab = gameEntityPrefabs.FirstOrDefault(e => e != null && string.Equals(e.name, name, StringComparison.OrdinalIgnoreCase));
            if (prefab == null) { CommandConsole.Log("No entity named " + name); continue; }
            for (int k = 0; k < count; k++)
            {
                var at = SpawnPoint(k);
                var go = Instantiate(prefab.gameObject, at, Quaternion.identity);
                go.name = prefab.name;
                go.SetActive(true);
            }
            CommandConsole.Log($"Spawned {count} {prefab.name}");
        }
    }

    /// <summary>The game's spawnitem: "name [count] name [count] ...", given to the player (a free hand, else the
    /// inventory), or dropped in front when there is no inventory.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItem(string[] args)
    {
        if (args == null || args.Length == 0) { CommandConsole.Log("spawnitem <name> [count]"); return; }
        for (int a = 0; a < args.Length; a++)
        {
            string name = args[a];
            int count = 1;
            if (a + 1 < args.Length && int.TryParse(args[a + 1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var c)) { count = Mathf.Clamp(c, 1, 100); a++; }
            var asset = CL_AssetManager.GetAssetGameObject(name, "");
            var io = asset != null ? asset.GetComponent<Item_Object>() : null;
            if (io == null || io.itemData == null) { CommandConsole.Log("No item named " + name); continue; }
            var inv = Inventory.instance;
            for (int k = 0; k < count; k++)
            {
                var item = io.itemData.GetClone(io.itemData);
                if (inv != null)
                {
                    int free = Array.FindIndex(inv.itemHands, h => h.currentItem == null);
                    if (free >= 0) inv.AddItemToHand(item, free);
                    else inv.AddItemToInventoryScreen(Vector3.zero, item, true);
                }
                else
                {
                    var drop = item.GetDropObject(true);
                    drop.transform.position = SpawnPoint(k);
                    drop.gameObject.SetActive(true);
                }
            }
            CommandConsole.Log($"Spawned {count} {io.itemData.prefabName}");
        }
    }

    /// <summary>The game's loadlevels: replaces the loaded levels with the named ones, stacked.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadLevels(string[] args)
    {
        if (args == null || args.Length == 0) { CommandConsole.Log("loadlevels <level> [level...]"); return; }
        var holders = new List<M_Level.LevelAssetHolder>();
        foreach (var a in args)
        {
            var h = CL_AssetManager.GetLevelAsset(a, "");
            if (h == null) { CommandConsole.Log("No level named " + a); continue; }
            holders.Add(h);
        }
        if (holders.Count == 0) return;
        if (WorldLoader.instance == null) new GameObject("WorldLoader").AddComponent<WorldLoader>();
        WorldLoader.instance.LoadLevels(holders);
        CommandConsole.Log("Loaded levels: " + string.Join(", ", holders.Select(h => h.id)));
    }

    /// <summary>Restarts the running game (the game reloads its scene).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        GameHost.RestartGame();
    }

    Vector3 SpawnPoint(int k)
    {
        var p = ENT_Player.playerObject;
        if (p == null) return new Vector3(k, 0, 2);
        var fwd = p.transform.forward; fwd.y = 0;
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        return p.transform.position + fwd.normalized * (3f + k * 0.5f) + Vector3.up * 0.5f;
    }
}
