// Stand-in for the game: the host entry points (not game API): boot to the main menu, start a game, reset.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

public static class GameHost
{
    public const string MenuScene = "Main-Menu";
    public const string GameScene = "Game-Main";

    static GameObject managers;
    static bool hooked, building;
    static M_Gamemode running;
    static readonly List<GameObject> made = new List<GameObject>();

    /// <summary>What the game has running at the main menu: asset manager, console (with the game's commands), stats.</summary>
    public static void Start()
    {
        if (managers == null)
        {
            managers = new GameObject("GameManagers");
            Object.DontDestroyOnLoad(managers);
            managers.AddComponent<CL_AssetManager>();
            managers.AddComponent<StatManager>();
            managers.AddComponent<CommandConsole>();
            managers.AddComponent<CL_UIManager>();
            managers.AddComponent<CL_SaveManager>();
        }
        if (StatManager.saveData == null) StatManager.saveData = new StatManager.SaveData();
        // Addressable keys are the asset names: a level id gives its level prefab, else a named prefab.
        Addressables.Loader = LoadAddressable;
        if (!hooked)
        {
            hooked = true;
            SceneManager.sceneLoaded += OnSceneLoaded;
        }
        SceneManager.LoadScene(MenuScene);
        BuildMenu();
    }

    /// <summary>The main menu's gamemode screen: a panel per gamemode (its settings) and the trinket picker.</summary>
    static void BuildMenu()
    {
        var menu = new GameObject("Menu_GamemodeScreen", typeof(RectTransform));
        foreach (var mode in CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets)
        {
            var p = new GameObject("Panel_" + mode.name, typeof(RectTransform));
            p.transform.SetParent(menu.transform, false);
            p.AddComponent<UI_GamemodeScreen_Panel>().gamemode = mode;
        }
        var picker = new GameObject("TrinketPicker", typeof(RectTransform));
        picker.transform.SetParent(menu.transform, false);
        picker.AddComponent<UI_TrinketPicker>();
    }

    static object LoadAddressable(object key, System.Type type)
    {
        var id = key as string;
        if (string.IsNullOrEmpty(id)) return null;
        object found = CL_AssetManager.GetLevelAsset(id, "")?.GetLevel()?.gameObject;
        if (found == null) found = CL_AssetManager.GetAssetGameObject(id, "");
        if (found is GameObject go && type != typeof(GameObject) && typeof(Component).IsAssignableFrom(type)) found = go.GetComponent(type);
        return found != null && type.IsInstanceOfType(found) ? found : null;
    }

    static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        if (scene.name == MenuScene || running == null || building) return;
        Build(running);
    }

    /// <summary>Starts a game in the gamemode (the base Campaign when null): game manager, world loader, player with hands and inventory, first level.</summary>
    public static void StartGame(M_Gamemode gamemode = null)
    {
        if (managers == null) Start();
        if (gamemode == null) gamemode = CL_AssetManager.GetFullCombinedAssetDatabase().gamemodeAssets.FirstOrDefault();
        // A custom map's mode drives the death floor itself.
        if (gamemode != null && gamemode.name.StartsWith("WKMap_") && !gamemode.modeTags.Contains("custommap")) gamemode.modeTags.Add("custommap");
        running = gamemode;
        Build(gamemode);
    }

    /// <summary>Reloads the game scene and builds the running game again (the game's restart).</summary>
    public static void RestartGame()
    {
        if (running == null) return;
        SceneManager.LoadScene(GameScene);
        if (CL_GameManager.gMan == null) Build(running);
    }

    /// <summary>Back to the main menu: the game's objects go.</summary>
    public static void ReturnToMenu()
    {
        running = null;
        SceneManager.LoadScene(MenuScene);
        BuildMenu();
    }


    static void Build(M_Gamemode gamemode)
    {
        building = true;
        try
        {
            foreach (var o in made) if (o != null) Object.DestroyImmediate(o);
            made.Clear();
            CL_GameManager.gamemode = gamemode;

            var gm = new GameObject("GameManager");
            made.Add(gm);
            gm.AddComponent<CL_GameManager>();
            gm.AddComponent<WorldLoader>();
            CL_GameManager.GrabSavedRoaches();

            // The death floor (the mass), parked far below and idle until something starts it.
            var floor = new GameObject("DeathFloor");
            made.Add(floor);
            floor.transform.position = new Vector3(0, -500, 0);
            floor.AddComponent<DEN_DeathFloor>();

            var player = new GameObject("Player");
            made.Add(player);
            player.transform.position = new Vector3(0, 1, 0);
            var p = player.AddComponent<ENT_Player>();
            var inv = player.AddComponent<Inventory>();
            inv.Setup(p);

            var first = FirstLevels(gamemode);
            if (first.Count > 0) WorldLoader.instance.LoadLevels(first, new Vector3(0, -200, 0));
            foreach (var s in gamemode?.startItems ?? new List<M_Gamemode.SpawnItem>())
                if (!string.IsNullOrEmpty(s?.itemid)) CommandConsole.Run($"give {s.itemid} {Mathf.Max(1, s.amount)}");
            CommandConsole.Log("Game started: " + (gamemode != null ? gamemode.gamemodeName : "?"));
        }
        finally { building = false; }
    }

    static List<M_Level.LevelAssetHolder> FirstLevels(M_Gamemode g)
    {
        var list = new List<M_Level.LevelAssetHolder>();
        if (g == null) return list;
        if (g.modeType == M_Gamemode.GameType.Speedrun || g.modeType == M_Gamemode.GameType.Deathrun)
            list.AddRange(g.playlistLevelAssets.Where(h => h != null).Take(1));
        else if (g.regions?.Count > 0 && g.regions[0] != null)
            list.AddRange(g.regions[0].startLevelReferences.Where(h => h != null).Take(1));
        return list;
    }

    /// <summary>Forgets the game's state (for a host booting again, after EngineHost.Reset).</summary>
    public static void Reset()
    {
        managers = null;
        running = null;
        building = false;
        hooked = false;
        made.Clear();
        CommandConsole.instance = null;
        CommandConsole.history.Clear();
        CL_GameManager.gMan = null;
        CL_GameManager.gamemode = null;
        CL_GameManager.noTarget = false;
        CL_GameManager.activeFlags.Clear();
        ENT_Player.playerObject = null;
        Inventory.instance = null;
        WorldLoader.instance = null;
        GameEntity.entities.Clear();
        StatManager.saveData = null;
        CL_AssetManager.ResetAll();
        // The game's own assets (GameAssets) stay: the same objects from one boot to the next, as the plugin caches them.
        CL_UIManager.instance = null;
        CL_SaveManager.ResetAll();
        InputManager.ClearAll();
    }
}
