using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix;

/// <summary>
/// The lobby: a level placed at the "arenalobby" map tag, with its vendors and spawners taken
/// out, the console set up to start a run, and a copy of the bottom hatch above it as the way up.
/// </summary>
internal static class Lobby
{
    internal static OS_Computer_Interface Computer;

    static LobbyRunner runner;

    /// <summary>
    /// A runner destroyed with its scene compares equal to null under Unity's rules, so the next
    /// use builds a fresh one rather than returning the dead one.
    /// </summary>
    internal static LobbyRunner Runner => runner != null ? runner
        : runner = new GameObject("arena_runner").AddComponent<LobbyRunner>();
    internal static int SolidLayer;

    const string ConsoleName = "Prop_UpgradeConsole_Main_Endless";
    // The bottom one of the map's doors; the top hatch is copied from it.
    const string BottomDoor = "SiloDoor (2)";
    // Extra turn applied to the level when it is placed.
    const float Turn = -90f;

    /// <summary>The vendors and spawners taken out of the lobby.</summary>
    static readonly string[] Removed =
    {
        "UPG_ATM", "UPG_T2Vendor", "UPG_Recycler", "UPG_EquipmentLocker",
        "Prop_CryoRefueler_Endless", "Prop_VendingMachine", "Prop_VendingMachine.01",
        "Roach_Spawner", "Roach_Spawner.01",
    };

    public static void Register()
    {
        MapApi.RegisterTag("arenalobby", part =>
        {
            var args = part.Args("arenalobby");
            // The solid layer is kept even when the tag carries no level id.
            SolidLayer = part.SolidLayer;
            // Only the first tag argument is read, as the level id; with none, nothing is built.
            if (args.Length > 0) Build(part.GameObject.transform, args[0], part.SolidLayer);
        });

        // This records, before the scene restarts, whether a run was under way, so the next lobby
        // can skip straight into a run.
        new Harmony("rentenex.quamenix.restart").Patch(
            AccessTools.Method(typeof(CL_GameManager), "RestartScene"),
            prefix: new HarmonyMethod(typeof(RunStart), nameof(RunStart.RestartPrefix)));
    }

    static void Build(Transform at, string id, int solidLayer)
    {
        try
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var level = Preload.Get(CL_AssetManager.GetLevelAsset(id));
            if (level == null) { MapApi.Say($"Arena lobby: can't load level '{id}'."); return; }

            // The level is made under an inactive holder, so it does not wake up before it
            // has been cleaned and placed.
            var hold = new GameObject("arena_lobby_hold");
            hold.SetActive(false);
            var lvl = Object.Instantiate(level, Vector3.zero, Quaternion.identity, hold.transform);
            lvl.name = "arena_lobby_" + id;
            var info = lvl.GetComponent<M_Level>();
            // The spawn position is preferred, then the entrance. With no M_Level, the level is
            // placed at the tag's spot without turning or shifting.
            var spot = info != null ? info.spawnPosition != null ? info.spawnPosition : info.levelEntrance : null;
            Clean(lvl);
            // The top hatch is copied while the level is still inactive.
            var topHatch = info != null ? TopDoor(lvl, info) : null;

            // The bottom door's damage triggers are taken out.
            var open = Find(lvl.transform, BottomDoor);
            // Removed at once rather than at frame end, so they are gone before the level wakes.
            if (open != null) foreach (var z in open.GetComponentsInChildren<UT_DamageTrigger>(true)) Object.DestroyImmediate(z);
            SetUpComputer(lvl);

            // Turn the level on the spot it arrived at, then move it onto ours.
            var turn = spot != null ? spot.eulerAngles.y : 0;
            // For turns about y only, the angles add. At a yaw of 90 and a spot yaw of 30, the
            // level ends at -90 + 90 - 30 = -30.
            lvl.transform.rotation = Quaternion.Euler(0, Turn, 0) * at.rotation * Quaternion.Euler(0, -turn, 0);
            lvl.transform.position = at.position;
            // The spot has already moved with the level. If it sits at (14,0,2) and the tag is at
            // (10,0,0), the shift is (-4,0,-2), putting the spot on the tag.
            if (spot != null) lvl.transform.position += at.position - spot.position;
            // Moving under the active tag object is what wakes the level; all the cleaning above
            // ran while it was inactive.
            lvl.transform.SetParent(at, true);

            // The level has already left the holder, so destroying the holder does not take the
            // level with it.
            Object.Destroy(hold);
            // Plugs are made after placement, because they keep the doorway's world position.
            if (info != null) { Plug(info.levelEntrance, "entrance", solidLayer); Plug(info.levelExit, "exit", solidLayer); }
            // The hatch finds the exit plug by name in its Start, so the plug has to exist by
            // then.
            if (topHatch != null) topHatch.AddComponent<LobbyHatch>();

            Campaign.ApplyDifficulty(true);
            RoachBank.Restore(false);
            CoinPurse.Clear();
            Shield.Reset();
            Upgrades.Reset();
            Save.NewRun();
            DiskRespawn.NewRun();

            // Handholds for the placed level.
            try { WorldLoader.instance?.GetHandholdManager()?.LoadHandholds(lvl); }
            catch (System.Exception e) { ArenaPlugin.Log.LogWarning($"Arena lobby handholds: {e.Message}"); }

            ArenaPlugin.Log.LogInfo($"Arena lobby: {id} at {lvl.transform.position} (spot: {spot?.name ?? "none"}), built in {timer.ElapsedMilliseconds} ms");
        }
        catch (System.Exception e)
        {
            ArenaPlugin.Log.LogError($"Arena lobby '{id}': {e}");
            MapApi.Say($"Arena lobby: level '{id}' failed to load.");
        }
    }

    static void Clean(GameObject lvl)
    {
        var gone = lvl.GetComponentsInChildren<Transform>(true)
            .Where(t => Removed.Contains(t.name)).Select(t => t.gameObject).ToList();
        // Destroying a parent also takes listed children with it; those then compare equal to null
        // and are skipped. The logged count still includes them.
        foreach (var g in gone) if (g != null) Object.DestroyImmediate(g);
        ArenaPlugin.Log.LogInfo($"Arena lobby: took out {gone.Count} machines.");
    }

    /// <summary>The console you play: its own id, the arena desktop and a "Play" prompt.</summary>
    static void SetUpComputer(GameObject lvl)
    {
        var at = Find(lvl.transform, ConsoleName);
        var pc = at?.GetComponentInChildren<OS_Computer_Interface>(true);
        if (pc == null) { ArenaPlugin.Log.LogWarning("Arena lobby: no computer in the room."); return; }

        pc.computerID = "ARENA_LOBBY";

        var desk = PcDesktop.Make(pc.desktopData, new[]
        {
            "start:arena", "weapons:arena", "trinkets:arena", "notes:arena",
        });
        // If no desktop could be made, the console keeps the one it had.
        if (desk != null) pc.desktopData = desk;

        var prompt = at.gameObject.AddComponent<NearSign>();
        prompt.text = "Play";
        Computer = pc;
    }

    /// <summary>The run's way up: a copy of the bottom door, moved up by the distance from
    /// the level's entrance to its exit.</summary>
    static GameObject TopDoor(GameObject lvl, M_Level info)
    {
        var open = Find(lvl.transform, BottomDoor);
        if (open == null || info.levelEntrance == null || info.levelExit == null)
        {
            ArenaPlugin.Log.LogWarning("Arena lobby: no door to copy for the top.");
            return null;
        }
        var far = Object.Instantiate(open.gameObject, open.parent);
        far.name = "SiloDoor_Top";
        far.SetActive(true);
        // The copy is raised by the level's own height. With the entrance at y 0 and the exit at y
        // 40, it sits 40 above the bottom door.
        far.transform.position = open.position + (info.levelExit.position - info.levelEntrance.position);
        far.transform.rotation = open.rotation;

        // The copy's own fail and close triggers are taken out.
        foreach (var name in new[] { "FailuretoAscendTrigger", "Close Trigger" })
        {
            // Transform.Find looks only at direct children here.
            var child = far.transform.Find(name);
            if (child != null) Object.DestroyImmediate(child.gameObject);
        }
        return far;
    }

    /// <summary>
    /// Inactive objects are included; the first match by name wins.
    /// </summary>
    static Transform Find(Transform root, string name)
        => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    /// <summary>A solid block over a doorway, invisible unless given a material.</summary>
    internal static GameObject Plug(Transform t, string what, int solidLayer,
        float size = 0, Material look = null)
    {
        if (t == null) return null;
        var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
        // LobbyHatch looks for "arena_lobby_plug_exit" by this name.
        g.name = "arena_lobby_plug_" + what;
        g.layer = solidLayer;
        if (look != null) g.GetComponent<MeshRenderer>().sharedMaterial = look;
        else Object.Destroy(g.GetComponent<MeshRenderer>());
        g.transform.SetParent(t, false);
        g.transform.localPosition = Vector3.zero;
        g.transform.localRotation = Quaternion.identity;
        // The default is an 8 x 8 x 0.3 slab. A size of 3 gives a 3 x 3 x 2 block.
        g.transform.localScale = size > 0 ? new Vector3(size, size, 2f) : new Vector3(PlugSize.x, PlugSize.y, 0.3f);
        // Keeping world placement means the plug no longer moves with the doorway.
        g.transform.SetParent(t.root, true);
        ArenaPlugin.Log.LogInfo($"Arena lobby: closed the {what} at {t.position}, facing {t.forward}");
        return g;
    }

    static readonly Vector2 PlugSize = new(8f, 8f);
}
