// Stand-in for the game: the asset manager (named prefabs, levels, perks, facilities from its databases).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_AssetManager : MonoBehaviour
{
    public class WKDatabaseHolder
    {
        public string id;
        public WKAssetDatabase database;
    }

    public static CL_AssetManager instance;
    private static List<WKDatabaseHolder> databases = new List<WKDatabaseHolder>();
    private static WKAssetDatabase combined;

    public void Awake()
    {
        instance = this;
        InitializeAssetManager();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Forgets every database (for a host booting again).</summary>
    public static void ResetAll() { instance = null; databases = new List<WKDatabaseHolder>(); combined = null; }

    /// <summary>(Re)builds the databases: the game's own one, made of blank placeholders.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeAssetManager()
    {
        databases = new List<WKDatabaseHolder> { new WKDatabaseHolder { id = "base", database = GameAssets.BaseDatabase() } };
        combined = null;
    }

    public static void AddNewDatabase(string id, WKAssetDatabase database)
    {
        if (database == null) return;
        databases.RemoveAll(d => d.id == id);
        databases.Add(new WKDatabaseHolder { id = id, database = database });
        combined = null;
    }

    static IEnumerable<WKAssetDatabase> All()
    {
        if (databases.Count == 0) databases.Add(new WKDatabaseHolder { id = "base", database = GameAssets.BaseDatabase() });
        return databases.Where(d => d?.database != null).Select(d => d.database);
    }

    /// <summary>Every database's lists joined into one.</summary>
    public static WKAssetDatabase GetFullCombinedAssetDatabase()
    {
        if (combined != null && Fresh()) return combined;
        var c = ScriptableObject.CreateInstance<WKAssetDatabase>();
        c.id = "combined";
        foreach (var d in All())
        {
            Join(c.entityPrefabs, d.entityPrefabs);
            Join(c.denizenPrefabs, d.denizenPrefabs);
            Join(c.itemPrefabs, d.itemPrefabs);
            Join(c.propPrefabs, d.propPrefabs);
            Join(c.levelAssets, d.levelAssets);
            Join(c.regionAssets, d.regionAssets);
            Join(c.gamemodeAssets, d.gamemodeAssets);
            Join(c.perkAssets, d.perkAssets);
            Join(c.facilityAssets, d.facilityAssets);
        }
        combined = c;
        stamp = Stamp();
        return c;
    }

    static int stamp;
    static int Stamp() => All().Sum(d => (d.itemPrefabs?.Count ?? 0) + (d.entityPrefabs?.Count ?? 0) * 7 + (d.levelAssets?.Count ?? 0) * 13 + (d.denizenPrefabs?.Count ?? 0) * 17) + databases.Count * 1000;
    static bool Fresh() => stamp == Stamp();

    static void Join<T>(List<T> into, List<T> from)
    {
        if (from == null) return;
        foreach (var x in from) if (x != null && !into.Contains(x)) into.Add(x);
    }

    /// <summary>A prefab by name, from any database; null when no database has it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static GameObject GetAssetGameObject(string name, string type = "")
    {
        if (string.IsNullOrEmpty(name)) return null;
        var db = GetFullCombinedAssetDatabase();
        foreach (var list in new[] { db.itemPrefabs, db.entityPrefabs, db.denizenPrefabs, db.propPrefabs })
        {
            var found = list.LastOrDefault(g => g != null && string.Equals(g.name, name, StringComparison.OrdinalIgnoreCase));
            if (found != null) return found;
        }
        return null;
    }

    public static M_Level.LevelAssetHolder GetLevelAsset(string id, string region = "")
    {
        if (string.IsNullOrEmpty(id)) return null;
        return GetFullCombinedAssetDatabase().levelAssets.LastOrDefault(h => h != null && string.Equals(h.id, id, StringComparison.OrdinalIgnoreCase));
    }

    public static Perk GetPerkAsset(string id)
        => GetFullCombinedAssetDatabase().perkAssets.FirstOrDefault(p => p != null && p.id == id);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Facility GetFacilityAsset(string id)
        => GetFullCombinedAssetDatabase().facilityAssets.FirstOrDefault(f => f != null && f.id == id);
}
