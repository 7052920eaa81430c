using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

/// <summary>
/// The Silos lockers: once the Mother Barnacle is down in a run, every equipment locker of her room
/// holds the brass knuckles, lit by a beacon while it still holds them. Taking them is an ordinary
/// pick-up, so the banner hook (ItemBanner, Campaign.Touched) unlocks them.
/// </summary>
internal static class WeaponLockers
{
    /// <summary>The knuckles sit this far above a locker's pivot when it has nothing drawn to centre on.</summary>
    private const float NoShapeLift = 1f;

    /// <summary>The boss room the run entered (RunLevels); null in Boss Battles, or until entered.</summary>
    private static GameObject room;
    /// <summary>Set by BossDown, so a boss room entered later in the same run is stocked on entry.</summary>
    private static bool down;
    /// <summary>The lockers stocked this run, each with the knuckles it was given.</summary>
    private static readonly Dictionary<ENV_EquipmentLocker, Item_Object> stocked = new();

    public static void Register()
    {
        // A map load or reset starts a new lobby and so a new run; Boss Battles calls NewRun itself.
        MapApi.MapReset += NewRun;
    }

    /// <summary>Forgets the room, the fall and the lockers of the last run. What they hold goes with their level.</summary>
    public static void NewRun()
    {
        room = null;
        down = false;
        stocked.Clear();
    }

    /// <summary>RunLevels: the player entered the Silos boss room.</summary>
    public static void Enter(GameObject level)
    {
        if (level == null) return;
        room = level;
        // The boss already fell this run (a second boss room, as with bossfirst): stocked at once.
        if (down) BossDown(level.transform.position);
    }

    /// <summary>The Mother Barnacle's first death in a run, at her position.</summary>
    public static void BossDown(Vector3 at)
    {
        down = true;
        // The room the run entered; in Boss Battles none was, so the level nearest her.
        var where = room;
        if (where == null)
        {
            try { where = WorldLoader.GetClosestLevelToPosition(at)?.GetLevel()?.gameObject; }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Weapon lockers: finding her room: {e.Message}"); }
        }
        if (where == null) { ArenaPlugin.Log.LogWarning($"Weapon lockers: no room around {at}"); return; }
        var lockers = where.GetComponentsInChildren<ENV_EquipmentLocker>(true)
            .Where(l => l != null && !(stocked.TryGetValue(l, out var had) && had != null)).ToList();
        if (lockers.Count == 0) { ArenaPlugin.Log.LogInfo($"Weapon lockers: none to stock in {where.name}"); return; }
        // Asked by name, which builds the knuckles first (Knuckles.AssetPrefix).
        var prefab = Knuckles.Ensure() ? CL_AssetManager.GetAssetGameObject(Knuckles.Prefab, "") : null;
        if (prefab == null || !Knuckles.Is(prefab.GetComponent<Item_Object>()?.itemData))
        {
            ArenaPlugin.Log.LogWarning("Weapon lockers: no knuckles to put in them.");
            return;
        }
        foreach (var locker in lockers)
        {
            // In the middle of what is drawn, as ItemBeacon centres its beam; the pivot raised a
            // metre when nothing is drawn.
            var shown = locker.GetComponentsInChildren<Renderer>();
            var spot = locker.transform.position + locker.transform.up * NoShapeLift;
            if (shown.Length > 0)
            {
                var bounds = shown[0].bounds;
                foreach (var r in shown) bounds.Encapsulate(r.bounds);
                spot = bounds.center;
            }
            // A child of the locker, so it goes with the locker and its level.
            var go = UnityEngine.Object.Instantiate(prefab, spot, locker.transform.rotation, locker.transform);
            // The asset is kept switched off under the prefab holder.
            go.SetActive(true);
            var held = go.GetComponent<Item_Object>();
            stocked[locker] = held;
            // Held until taken: the object gone, or its item among the inventory's.
            ItemBeacon.On(locker, Knuckles.Id, () => held != null && held.gameObject.activeSelf
                && (Inventory.instance == null || !Inventory.instance.GetItems(true, true, true).Contains(held.itemData)));
        }
        ArenaPlugin.Log.LogInfo($"Weapon lockers: the knuckles in {lockers.Count} locker(s) of {where.name}");
    }
}
