using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

/// <summary>The arena's own items: they always count as unlocked, and they are put back into the
/// asset database whenever the game (re)initialises it.</summary>
internal static class ArenaItems
{
    private static GameObject holder;

    public static void Register()
    {
        var h = new Harmony("rentenex.quamenix.items");

        var isUnlocked = AccessTools.Method(typeof(Item), nameof(Item.IsUnlocked));
        // The postfix sets the result to true for any of the four arena items, whatever the game's
        // own unlock check returned.
        h.Patch(isUnlocked, postfix: new HarmonyMethod(typeof(ArenaItems),
            nameof(UnlockedPostfix)));

        // The asset database is rebuilt when it is (re)initialised, so the items are added again.
        h.Patch(AccessTools.Method(typeof(CL_AssetManager), nameof(CL_AssetManager.InitializeAssetManager)),
            postfix: new HarmonyMethod(typeof(ArenaItems), nameof(EnsureAll)));

        // This covers an asset manager that already exists. Until the manager exists, EnsureAll
        // does nothing and the patch above adds the items later.
        EnsureAll();
    }

    private static void EnsureAll()
    {
        if (CL_AssetManager.instance == null) return;
        Knuckles.Ensure();
        ArenaHammer.Ensure();
        Grapple.Ensure();
        Shield.Ensure();
    }

    private static void UnlockedPostfix(Item __instance, ref bool __result)
    {
        if (Knuckles.Is(__instance) || ArenaHammer.Is(__instance) || Grapple.Is(__instance) || Shield.Is(__instance)) __result = true;
    }

    /// <summary>An inactive parent for cloned prefabs, kept across scene changes.</summary>
    public static Transform Holder
    {
        get
        {
            if (holder == null)
            {
                holder = new GameObject("arena_item_prefabs");
                // Prefabs cloned under this inactive parent stay inactive in the hierarchy, so
                // they don't run or show in the scene.
                holder.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(holder);
            }
            return holder.transform;
        }
    }

    /// <summary>A brand new database that is not unloaded as an unused asset, with an empty list
    /// for every list field left null.</summary>
    public static WKAssetDatabase NewDatabase(string id, GameObject prefab)
    {
        var db = ScriptableObject.CreateInstance<WKAssetDatabase>();
        // This keeps the database from being freed by an unload of unused assets while only this
        // code refers to it.
        db.hideFlags = HideFlags.DontUnloadUnusedAsset;
        // Public list fields still null are filled with empty lists, so the Add below does not
        // throw on a null itemPrefabs.
        foreach (var field in typeof(WKAssetDatabase).GetFields())
            if (field.GetValue(db) == null && typeof(System.Collections.IList).IsAssignableFrom(field.FieldType)
                && field.FieldType.GetConstructor(Type.EmptyTypes) != null)
                field.SetValue(db, Activator.CreateInstance(field.FieldType));
        db.id = id;
        db.itemPrefabs.Add(prefab);
        return db;
    }
}
