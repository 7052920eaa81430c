/*
 * Makes the arena hammer as a clone of the game's Item_Hammer and keeps it findable. Register
 * hooks asset lookups, item spawning and map resets so that each of them calls Ensure first.
 * Ensure clones the prefab once, wraps it in its own database and adds that database to the asset
 * manager. Give hands a fresh copy of the item to the player.
 */
using HarmonyLib;
using UnityEngine;

namespace QuameNix;

/// <summary>arena_hammer: a copy of the game's hammer with its own id and tag, in its own database,
/// handed out at the start of a run.</summary>
internal static class ArenaHammer
{
    public const string Id = "arena_hammer";
    private const string DatabaseId = "arena_hammer_items";
    private static Item_Object prefab;
    private static WKAssetDatabase database;
    private static bool building;

    public static void Register()
    {
        var h = new Harmony("rentenex.quamenix.hammer");
        h.Patch(AccessTools.Method(typeof(CL_AssetManager), nameof(CL_AssetManager.GetAssetGameObject)),
            prefix: new HarmonyMethod(typeof(ArenaHammer), nameof(AssetPrefix)));
        h.Patch(AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.SpawnItem)),
            prefix: new HarmonyMethod(typeof(ArenaHammer), nameof(SpawnItemPrefix)));
        WKMapLoader.MapApi.MapReset += () => Ensure();
    }

    /// <summary>
    /// The tag added in Build is what marks an item as the arena hammer.
    /// </summary>
    public static bool Is(Item i) => i != null && i.HasTag(Id);

    private static void AssetPrefix(string name)
    {
        if (name == Id) Ensure();
    }

    private static void SpawnItemPrefix() => Ensure();

    public static void Give()
    {
        if (!Ensure() || Inventory.instance == null)
        {
            ArenaPlugin.Log.LogWarning("Run start: couldn't make the hammer.");
            return;
        }
        // Each give clones the item data, so every hammer has its own state.
        Item item = prefab.itemData.GetClone(null, false);
        try { Inventory.instance.AddItemToHand(item, 0); }
        catch (System.Exception e)
        {
            ArenaPlugin.Log.LogWarning("Arena hammer: " + e.Message + ", into the inventory instead");
            // Used when the hand cannot take the item.
            Inventory.instance.AddItemToInventoryScreen(new Vector3(0f, 0f, 1f), item, true, false, true);
        }
    }

    public static bool Ensure()
    {
        // Build calls GetAssetGameObject, whose prefix calls Ensure again; this flag ends that
        // recursion with the current state.
        if (building) return prefab != null;
        building = true;
        try
        {
            if (prefab == null) Build();
            if (prefab != null && database == null)
                database = ArenaItems.NewDatabase(DatabaseId, prefab.gameObject);
            // The database is added on every call, not only when it is first made.
            if (database != null) CL_AssetManager.AddNewDatabase(DatabaseId, database);
        }
        catch (System.Exception e)
        {
            ArenaPlugin.Log.LogError($"Arena hammer: making the item: {e}");
        }
        finally
        {
            building = false;
        }
        return prefab != null;
    }

    private static void Build()
    {
        Item_Object original = CL_AssetManager.GetAssetGameObject("Item_Hammer", "")?.GetComponent<Item_Object>();
        if (original == null)
        {
            ArenaPlugin.Log.LogWarning("Arena hammer: no hammer to make it from.");
            return;
        }
        // Parented under the inactive holder, so the clone stays out of play.
        Item_Object copy = UnityEngine.Object.Instantiate(original, ArenaItems.Holder);
        copy.name = Id;
        // The copy's data carries its own prefab name and tag and points back at the copy.
        Item data = original.itemData.GetClone(original.itemData, false);
        data.prefabName = Id;
        data.itemTags.Add(Id);
        data.allowCosmetics = false;
        data.itemAsset = copy;
        copy.itemData = data;
        GameEntity entity = copy.GetComponent<GameEntity>();
        if (entity != null) entity.entityPrefabID = Id;
        prefab = copy;
        ArenaPlugin.Log.LogInfo("Arena hammer: made arena_hammer");
    }
}
