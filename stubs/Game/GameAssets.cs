// Stand-in for the game: the game's own asset content, as blank placeholders (entities, items, perks, levels, regions, gamemodes).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;

/// <summary>
/// Builds, once per process, an asset database of placeholder prefabs: creatures, items with their
/// hand items, perks, trinkets, facilities, gamemodes and the levels of three regions. Each level
/// is a walled shaft, plus named props for a few level ids. Level holders are cached by id in
/// levels, so every reference to one id shares a holder. Reset drops that cache together with the
/// database and the cached facility objects.
/// </summary>
public static class GameAssets
{
    public static readonly string[] Entities =
    {
        "Denizen_Barnacle_Small", "Denizen_Bloodbug", "Denizen_Bloodbug_Spitter", "Denizen_Hopper", "Denizen_HopperRoach",
        "Denizen_Drone", "Denizen_Gasbag", "Denizen_EngravedDoor", "Denizen_Roach", "Denizen_Roach_Gold", "Denizen_Roach_Platinum",
        "Denizen_Roach_Flying_Ruby", "Denizen_Shark", "Denizen_Moth", "Denizen_Grub_Aunt", "Prop_Barrel_Explosive",
    };

    public static readonly string[] Items =
    {
        "Item_Hammer", "Item_Rebar", "Item_Artifact_EVAGlove", "Item_GrapplePiton", "Item_Beans", "Item_Beans_Eaten",
        "Item_Handgun", "Item_Handgun_Ammo", "Item_Cleaver", "Item_Bandage", "Item_Piton", "Item_Roach",
    };

    public static readonly string[] Perks = { "Perk_PheromoneGlands", "Perk_RabbitDNA", "Perk_AnomalousBonds" };

    static WKAssetDatabase database;

    /// <summary>Drops every built prefab (GameHost.Reset keeps them: they survive EngineHost.Reset as assets).</summary>
    public static void Reset() { database = null; levels.Clear(); globalFacility = null; facilityWindow = null; }

    static Type Find(string name) => string.IsNullOrEmpty(name) ? null : typeof(GameAssets).Assembly.GetType(name);

    static Component AddByName(GameObject go, Type fallback, params string[] names)
    {
        foreach (var n in names)
        {
            var t = Find(n);
            // Abstract types and types that are not Components are skipped; with no match and a
            // null fallback, the result is null.
            if (t != null && typeof(Component).IsAssignableFrom(t) && !t.IsAbstract) return go.AddComponent(t);
        }
        return fallback != null ? go.AddComponent(fallback) : null;
    }

    static GameObject Blank(string name)
    {
        // A prefab asset: no scene, never runs; Instantiate gives a live copy.
        return EngineHost.MakePrefab(new GameObject(name));
    }

    /// <summary>A creature: the DEN_ type its name points at (Denizen_Roach_Gold -> DEN_Roach_Gold, DEN_Roach), else a plain Denizen.</summary>
    public static GameObject MakeEntity(string name)
    {
        var go = Blank(name);
        var col = go.AddComponent<CapsuleCollider>();
        var parts = name.Split('_');
        var names = new List<string>();
        // For Denizen_Roach_Gold the candidates are DEN_Roach_Gold and then DEN_Roach; a name with
        // no DEN_ type in this assembly falls back to Denizen.
        if (parts[0] == "Denizen")
            for (int n = parts.Length; n > 1; n--) names.Add("DEN_" + string.Join("_", parts.Skip(1).Take(n - 1)));
        else if (parts[0] == "Prop") names.Add("CL_Prop");
        var ge = (GameEntity)AddByName(go, parts[0] == "Denizen" ? typeof(Denizen) : typeof(GameEntity), names.ToArray());
        ge.entityPrefabID = name;
        ge.health = ge.maxHealth = name.Contains("Roach") ? 1f : 10f;
        go.AddComponent<Damageable>();
        // A coin roach (gold, platinum, ruby) is also an item to carry: its item object, named like the creature.
        if (name.StartsWith("Denizen_Roach_"))
        {
            var coin = Child(go, "Item", Vector3.zero).gameObject.AddComponent<Item_Object>();
            coin.itemData = new Item { prefabName = name, itemName = name.Replace("Denizen_", "").Replace('_', ' '), itemTag = "roach", itemAsset = coin };
        }
        return go;
    }

    static string HandItemType(string item)
    {
        switch (item)
        {
            case "Item_Hammer": case "Item_Cleaver": case "Item_Rebar": return "HandItem_Melee";
            case "Item_GrapplePiton": return "HandItem_Shoot_Grapple";
            case "Item_Handgun": return "HandItem_Shoot";
            default: return "HandItem";
        }
    }

    /// <summary>An item: its world object (Item_Object with the item data) and its hand item prefab.</summary>
    public static GameObject MakeItem(string name)
    {
        var go = Blank(name);
        go.AddComponent<BoxCollider>();
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name + "_Mesh" };
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "MAT_" + name };
        var io = go.AddComponent<Item_Object>();
        var hand = Blank(name + "_Hand");
        var hi = (HandItem)AddByName(hand, typeof(HandItem), HandItemType(name));
        // Every hand item animates and plays its sounds (its animator and sound groups).
        hand.AddComponent<Animator>();
        hand.AddComponent<UT_AudioClipHandler>();
        if (hi is HandItem_Shoot_Grapple grapple)
        {
            // Its piton on a wire: the hook's mesh (the wire drawn back to the gun) and the handle to hold.
            var piton = Blank(name + "_Projectile");
            piton.AddComponent<SphereCollider>();
            var pg = piton.AddComponent<Projectile_Grapple>();
            pg.hookMesh = Child(piton, "Hook", Vector3.zero).gameObject;
            pg.hookMesh.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Grapple_Hook" };
            pg.hookMesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "MAT_Grapple_Wire" };
            pg.hookHandleObject = Child(piton, "Handle", Vector3.zero).gameObject;
            grapple.projectile = piton;
        }
        var item = new Item
        {
            prefabName = name,
            itemName = name.Replace("Item_", "").Replace('_', ' '),
            itemTag = name.ToLowerInvariant(),
            itemTags = new List<string>(),
            itemAsset = io,
            handItemAsset = hi,
        };
        if (name == "Item_Hammer") item.itemTags.Add("hammer");
        if (name == "Item_Rebar") item.itemTags.Add("rebar");
        if (name == "Item_GrapplePiton") item.itemTags.Add("piton");
        if (name == "Item_Handgun") { item.itemTags.Add("gun"); item.itemTags.Add("firearm"); item.data.Add(new Item.ItemData { type = "ammo", data = "6" }); }
        if (name == "Item_Artifact_EVAGlove")
        {
            item.itemTags.Add("artifact");
            // The glove grabs and climbs: its hand item carries a grab module; its hand art is three frames of one sheet.
            hi.interactionModules.Add(new Item_InteractionModule_Passthrough
                { interactorName = "Grab", interactionTag = "Handhold", interactionType = ENT_Player.InteractType.GRAB });
            var sheet = new Texture2D(96, 32) { name = "Item_Hands_Artifact_EVAGlove" };
            for (int f = 1; f <= 3; f++)
            {
                var sp = Sprite.Create(sheet, new Rect((f - 1) * 32, 0, 32, 32), new Vector2(0.5f, 0.5f));
                sp.name = "EVA_gloveV2_" + f;
                if (f == 1) item.normalSprite = sp;
            }
        }
        // The hand item's look: its sway, the item's art ("Sprite") with the player's hand over it ("Hand", its "Fingers").
        hand.AddComponent<ViewSway>();
        var art = Child(hand, "Sprite", Vector3.zero).gameObject;
        var artRenderer = art.AddComponent<SpriteRenderer>();
        artRenderer.sprite = item.normalSprite;
        artRenderer.sharedMaterial = new Material(Shader.Find("Sprites/Default")) { name = "MAT_" + name + "_Hand" };
        var palm = Child(art, "Hand", Vector3.zero).gameObject;
        palm.AddComponent<Hand_SpriteController>().spriteRenderer = palm.AddComponent<SpriteRenderer>();
        Child(palm, "Fingers", Vector3.zero).gameObject.AddComponent<SpriteRenderer>();
        io.itemData = item;
        return go;
    }

    /// <summary>A level: an M_Level with an entrance at its foot, an exit `length` above and a floor to stand on.</summary>
    public static GameObject MakeLevel(M_Level.LevelAssetHolder h)
    {
        var go = Blank(h.id);
        var lv = go.AddComponent<M_Level>();
        lv.levelName = h.id;
        lv.region = h.region;
        lv.subregion = h.subregion;
        lv.safeArea = h.id.Contains("SafeArea") || h.id.Contains("Shaft_Intro");
        // Levels shorter than 4 m are stretched to 4; L gives 20 when no length is passed.
        float len = Mathf.Max(4f, h.length);
        lv.levelEntrance = Child(go, "Level_Entrance", new Vector3(0, 0, 0));
        lv.levelExit = Child(go, "Level_Exit", new Vector3(0, len, 0));
        lv.spawnPosition = Child(go, "Spawn_Position", new Vector3(0, 0.1f, 0));
        var floor = Child(go, "Floor", new Vector3(0, -0.25f, 0)).gameObject;
        floor.AddComponent<BoxCollider>().size = new Vector3(20, 0.5f, 20);
        // A shaft: four walls as tall as the level, and a ledge half way up.
        var walls = Child(go, "Walls", Vector3.zero).gameObject;
        foreach (var (n, pos, size) in new[]
        {
            ("Wall_N", new Vector3(0, len / 2, 10.25f), new Vector3(21, len, 0.5f)),
            ("Wall_S", new Vector3(0, len / 2, -10.25f), new Vector3(21, len, 0.5f)),
            ("Wall_E", new Vector3(10.25f, len / 2, 0), new Vector3(0.5f, len, 21)),
            ("Wall_W", new Vector3(-10.25f, len / 2, 0), new Vector3(0.5f, len, 21)),
            ("Ledge", new Vector3(-8f, len / 2, 0), new Vector3(4, 0.5f, 20)),
        })
            Child(walls, n, pos).gameObject.AddComponent<BoxCollider>().size = size;
        // The floor and walls are drawn: a box mesh each, the size of its collider.
        foreach (var box in go.GetComponentsInChildren<BoxCollider>(true))
        {
            box.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Level_Box", bounds = new Bounds(box.center, box.size) };
            box.gameObject.AddComponent<MeshRenderer>();
        }
        LevelContent(go, h.id);
        typeof(M_Level).GetField("currentBoundsLocal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
            ?.SetValue(lv, new Bounds(new Vector3(0, len / 2, 0), new Vector3(20, len, 20)));
        return go;
    }

    static Transform Child(GameObject parent, string name, Vector3 local)
    {
        var c = new GameObject(name);
        c.transform.SetParent(parent.transform, false);
        c.transform.localPosition = local;
        return c.transform;
    }

    /// <summary>A child at a "A/B/C" path, made as needed.</summary>
    static Transform Path(GameObject root, string path, Vector3 local)
    {
        var t = root.transform;
        foreach (var part in path.Split('/'))
        {
            // Existing children are reused, so two calls on one path share the object and the last
            // call's position wins.
            var next = t.Find(part);
            if (next == null) { next = new GameObject(part).transform; next.SetParent(t, false); }
            t = next;
        }
        t.localPosition = local;
        return t;
    }

    // ---- level content: the few named things the plugin looks for in stock levels ----

    static void LevelContent(GameObject level, string id)
    {
        switch (id)
        {
            case "M1_Silos_SafeArea_Endless_01":
                Console(level, "Entities/Prop_UpgradeConsole_Main_Endless", new Vector3(3, 0, 3), "DISK_Desktop_Endless", null, "");
                foreach (var n in new[] { "UPG_ATM", "UPG_T2Vendor", "UPG_Recycler", "UPG_EquipmentLocker", "Prop_CryoRefueler_Endless",
                             "Prop_VendingMachine", "Prop_VendingMachine.01", "Roach_Spawner", "Roach_Spawner.01" })
                    Path(level, "Entities/" + n, new Vector3(-4, 0, 0));
                var bottom = Path(level, "Doors/SiloDoor (2)", new Vector3(0, 0, 0)).gameObject;
                // The hatch's door animates open and shut (its clips: open, close).
                var leaf = Child(bottom, "Door_Leaf", Vector3.zero).gameObject;
                leaf.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "SiloDoor_Leaf" };
                leaf.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "MAT_SiloDoor" };
                leaf.AddComponent<BoxCollider>().size = new Vector3(8, 0.3f, 8);
                var anim = leaf.AddComponent<Animator>();
                anim.runtimeAnimatorController = new RuntimeAnimatorController
                {
                    name = "SiloDoor_Controller",
                    m_Clips = new[] { new AnimationClip { name = "SiloDoor_Open", length = 1.5f }, new AnimationClip { name = "SiloDoor_Close", length = 1.5f } },
                };
                Child(bottom, "FailuretoAscendTrigger", Vector3.zero).gameObject.AddComponent<BoxCollider>().isTrigger = true;
                Child(bottom, "Close Trigger", Vector3.zero).gameObject.AddComponent<BoxCollider>().isTrigger = true;
                break;
            case "MX_Playground":
                Console(level, "New Stuff/Testing/Prop_UpgradeConsole_ScreenAndDisk", new Vector3(2, 0, 2), "DISK_Desktop_Playground", Playground(), "");
                break;
            case "T1_Foundations_Start_01":
                Console(level, "Entities/Props/Prop_UpgradeConsole_Training", new Vector3(2, 0, 2), "DISK_Desktop_Training", Training(), "");
                break;
            case "M3_Habitation_Shaft_Intro":
                Console(level, "Entities/Props/Prop_UpgradeConsole_Main", new Vector3(2, 0, 2), "DISK_Desktop_Station", StationFiles("Facility_Habitation"), "");
                break;
            case "Campaign_Interlude_Silo_To_Pipeworks_01":
                Console(level, "Entities/Props/Prop_UpgradeConsole_Main", new Vector3(2, 0, 2), "DISK_Desktop_Station", StationFiles("Facility_Silos"), "");
                // The Silos boss room's equipment locker (WeaponLockers stocks it).
                Path(level, "Entities/UPG_EquipmentLocker", new Vector3(-4, 0, 2)).gameObject.AddComponent<ENV_EquipmentLocker>();
                SiloShaft(level);
                break;
            case "M1_Silos_SafeArea_01":
                Console(level, "Entities (1)/Prop_UpgradeConsole_Experimental", new Vector3(2, 0, 2), "DISK_Desktop_Experimental", Playground(), "");
                break;
            case "M3_Habitation_Lab_Lobby":
                Console(level, "Level_Main/Entities (1)/Prop_ComputerConsole_Basic.02", new Vector3(2, 0, 2), "DISK_Documents", null, "");
                break;
            case "Training_Level_01":
                ButtonStand(level);
                break;
            case "Campaign_Interlude_Pipeworks_To_Habitation_01":
                Well(level);
                break;
            case "Campaign_Interlude_Abyss_To_Nest_01_SafeArea":
                // The valve wheel the finale copies: a hand wheel (a held lever) on its stand.
                var valve = Path(level, "DoorProps/Valve_01", new Vector3(3, 1.4f, 3));
                Child(valve.gameObject, "Prop_Valve_Handwheel_01", new Vector3(0, 0, 0.1f)).gameObject.AddComponent<CL_HoldLever>();
                break;
        }
    }

    /// <summary>The finale's well: a wide floor walled round 40 m out from its middle (0, 0, -78.56), and the
    /// tether elevator in it: a car moved along a path of six points from the bottom (0 m) to the top (128 m), with its button.</summary>
    static void Well(GameObject level)
    {
        var middle = new Vector3(0, 0, -78.56f);
        var well = Child(level, "Well", middle).gameObject;
        foreach (var (n, pos, size) in new[]
        {
            ("Well_Floor", new Vector3(0, -0.25f, 0), new Vector3(100, 0.5f, 100)),
            ("Well_Wall_E", new Vector3(40, 10, 0), new Vector3(1, 20, 80)), ("Well_Wall_W", new Vector3(-40, 10, 0), new Vector3(1, 20, 80)),
            ("Well_Wall_N", new Vector3(0, 10, 40), new Vector3(80, 20, 1)), ("Well_Wall_S", new Vector3(0, 10, -40), new Vector3(80, 20, 1)),
        })
            Child(well, n, pos).gameObject.AddComponent<BoxCollider>().size = size;
        var root = Child(level, "Tether_Elevator", middle).gameObject;
        var mover = root.AddComponent<UT_PathMover>();
        mover.moveObject = Child(root, "Dragger", Vector3.zero);
        Child(root, "Cable", Vector3.zero);
        Child(root, "Prop_Button_04", new Vector3(1, 1.2f, 0)).gameObject.AddComponent<CL_Button>();
        var path = Child(level, "Tether_Elevator_Path", middle).gameObject;
        // The car's path runs through heights 0, 30, 60.9, 90, 127.5 and 128, each point a child
        // named after its height.
        foreach (var y in new[] { 0f, 30f, 60.9f, 90f, 127.5f, 128f })
            mover.pathPoints.Add(new UT_PathMover.PathPoint { node = Child(path, "Point_" + y, new Vector3(0, y, 0)) });
    }

    /// <summary>The silo boss room's shape (what the boss room command measures): a ceiling at 18 m with a 6 m hole,
    /// the silo door over it, a shaft from the hole down to 13 m, and a 3 m walkway round the walls at 4 m.</summary>
    static void SiloShaft(GameObject level)
    {
        var s = Child(level, "Silo", Vector3.zero).gameObject;
        foreach (var (pos, size) in new[]
        {
            (new Vector3(0, 17.75f, 6.75f), new Vector3(21, 0.5f, 7.5f)), (new Vector3(0, 17.75f, -6.75f), new Vector3(21, 0.5f, 7.5f)),
            (new Vector3(6.75f, 17.75f, 0), new Vector3(7.5f, 0.5f, 6)), (new Vector3(-6.75f, 17.75f, 0), new Vector3(7.5f, 0.5f, 6)),
            (new Vector3(0, 15.5f, 3.25f), new Vector3(7, 5, 0.5f)), (new Vector3(0, 15.5f, -3.25f), new Vector3(7, 5, 0.5f)),
            (new Vector3(3.25f, 15.5f, 0), new Vector3(0.5f, 5, 7)), (new Vector3(-3.25f, 15.5f, 0), new Vector3(0.5f, 5, 7)),
            (new Vector3(0, 4, 8.5f), new Vector3(20, 0.3f, 3)), (new Vector3(0, 4, -8.5f), new Vector3(20, 0.3f, 3)),
            (new Vector3(8.5f, 4, 0), new Vector3(3, 0.3f, 14)), (new Vector3(-8.5f, 4, 0), new Vector3(3, 0.3f, 14)),
        })
            Child(s, "Silo_Part", pos).gameObject.AddComponent<BoxCollider>().size = size;
        var door = Path(level, "Doors/SiloDoor (2)", new Vector3(0, 18, 0)).gameObject;
        door.AddComponent<BoxCollider>().size = new Vector3(6, 0.3f, 6);
    }

    /// <summary>A computer console: the interface with its disk, a screen running its OS, a lever, hand and player spots.</summary>
    static void Console(GameObject level, string path, Vector3 at, string diskName, List<OS_Filesystem.FileInfo> files, string unused)
    {
        var root = Path(level, path, at).gameObject;
        var mf = root.AddComponent<MeshFilter>();
        mf.sharedMesh = new Mesh { name = "Console_Mesh" };
        root.AddComponent<MeshRenderer>();
        root.AddComponent<BoxCollider>();
        var pcGo = Child(root, "Computer", Vector3.zero).gameObject;
        var pc = pcGo.AddComponent<OS_Computer_Interface>();
        pc.computerID = root.name;
        var disk = ScriptableObject.CreateInstance<OS_DiskData>();
        disk.name = diskName; disk.diskName = diskName.Replace("DISK_", "");
        disk.files = files ?? new List<OS_Filesystem.FileInfo> { Note("Readme", "Nothing here.") };
        pc.desktopData = disk;
        pc.playerPosition = Child(pcGo, "PlayerPosition", new Vector3(0, 0, -1.2f));
        pc.handPositions = new[] { Child(pcGo, "HandPosition_L", new Vector3(-0.3f, 1f, -0.4f)), Child(pcGo, "HandPosition_R", new Vector3(0.3f, 1f, -0.4f)) };
        var lever = Child(pcGo, "Lever", new Vector3(0.6f, 1f, -0.3f)).gameObject;
        Child(lever, "Handle", new Vector3(0, 0.1f, 0));
        pc.lever = lever.AddComponent<CL_ToggleButton>();
        var screen = Child(pcGo, "Screen", new Vector3(0, 1.3f, 0)).gameObject;
        var os = screen.AddComponent<OS_Manager>();
        os.worldInterface = pc;
        screen.AddComponent<UT_EventController>();
    }

    static OS_Filesystem.FileInfo Note(string name, string text) => new OS_Filesystem.FileInfo
        { name = name, type = OS_Filesystem.FileInfo.fileType.Txt, data = text, children = new List<OS_Filesystem.FileInfo>() };

    static OS_Filesystem.FileInfo App(string name, OS_Window window, Vector2 pos) => new OS_Filesystem.FileInfo
        { name = name, type = OS_Filesystem.FileInfo.fileType.App, windowAsset = window, position = pos, children = new List<OS_Filesystem.FileInfo>() };

    static OS_Window Window(string name, out GameObject go)
    {
        go = EngineHost.MakePrefab(new GameObject(name, typeof(RectTransform)));
        go.AddComponent<UI.UI_Window>();
        var bar = Child(go, "TitleBar", Vector3.zero).gameObject;
        var tb = bar.AddComponent<UI.UI_TitleBar>();
        tb.titleText = Child(bar, "Title", Vector3.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        var w = go.AddComponent<OS_Window>();
        w.windowName = name;
        return w;
    }

    static Facility globalFacility;

    static Facility GlobalFacility()
    {
        if (globalFacility != null) return globalFacility;
        var f = ScriptableObject.CreateInstance<Facility>();
        f.name = f.id = "Facility_Global";
        var hammer = ScriptableObject.CreateInstance<FacilityUpgrade>();
        hammer.name = hammer.id = "UPG_Global_Hammer_Ornamental"; hammer.cost = 20; hammer.cardName = "Ornamental Hammer"; hammer.description = "A finer hammer.";
        hammer.cardArt = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
        hammer.cardArt.name = "UPG_Global_Hammer_Ornamental";
        var grip = ScriptableObject.CreateInstance<FacilityUpgrade>();
        grip.name = grip.id = "UPG_Global_Grip"; grip.cost = 10; grip.cardName = "Grip"; grip.description = "Hold on longer.";
        f.upgrades = new List<FacilityUpgrade> { hammer, grip };
        return globalFacility = f;
    }

    static OS_Window facilityWindow;

    /// <summary>The facility (upgrades) app's window: tabs, title, card template and the purchase popup.</summary>
    static OS_Window FacilityWindow(string facilityId = "")
    {
        // Only the window with the empty id is cached; each facility id builds a new window on
        // every call.
        if (facilityId == "" && facilityWindow != null) return facilityWindow;
        var w = Window("App_Facility", out var go);
        var holder = go.AddComponent<App_FacilitySlotHolder>();
        holder.facilityID = facilityId;
        holder.globalFacility = GlobalFacility();
        holder.titleText = Child(go, "Page Title", Vector3.zero).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        holder.cardParent = Child(go, "Cards", Vector3.zero);
        var card = EngineHost.MakePrefab(new GameObject("Facility_Card", typeof(RectTransform)));
        var purchased = Child(card, "Purchased", Vector3.zero).gameObject;
        purchased.SetActive(false);
        card.AddComponent<Image>();
        card.AddComponent<App_Facility_Card>().purchasedObject = purchased;
        holder.facilityCardAsset = card;
        var tabs = Child(go, "Tabs", Vector3.zero).gameObject;
        tabs.AddComponent<UI_TabGroup>();
        foreach (var tab in new[] { "Sector Tab", "Global Tab" })
        {
            var b = new GameObject(tab, typeof(RectTransform));
            b.transform.SetParent(tabs.transform, false);
            b.AddComponent<Image>();
            b.AddComponent<Button>();
            var label = new GameObject("Label", typeof(RectTransform));
            label.transform.SetParent(b.transform, false);
            label.AddComponent<Text>().text = tab.Replace(" Tab", "");
        }
        Child(go, "Purchase-Popup", Vector3.zero).gameObject.SetActive(false);
        if (facilityId == "") facilityWindow = w;
        return w;
    }

    static List<OS_Filesystem.FileInfo> StationFiles(string facilityId)
        => new List<OS_Filesystem.FileInfo> { App("Facility", FacilityWindow(facilityId), new Vector2(-110, 0)), Note("Log", "Station log.") };

    static List<OS_Filesystem.FileInfo> Playground()
    {
        var perkWin = Window("App_PerkPage", out var perkGo);
        var page = perkGo.AddComponent<App_PerkPage>();
        page.fulfillmentWindow = Window("App_PerkPage_Fulfillment", out _);
        var programs = new OS_Filesystem.FileInfo
        {
            name = "Programs", type = OS_Filesystem.FileInfo.fileType.Folder, position = new Vector2(110, 0),
            children = new List<OS_Filesystem.FileInfo>
            {
                Note("Manual", "How to use this terminal."), Note("Credits", "Thanks."),
            },
        };
        programs.children[0].position = new Vector2(-100, 60);
        programs.children[1].position = new Vector2(100, -60);
        return new List<OS_Filesystem.FileInfo>
        {
            App("Perks", perkWin, new Vector2(-110, 0)),
            App("Facility", FacilityWindow(), new Vector2(0, 0)),
            programs,
        };
    }

    static List<OS_Filesystem.FileInfo> Training()
    {
        var w = Window("App_TrainingSettings", out var go);
        go.AddComponent<App_TrainingSectorControls>();
        foreach (var n in new[] { "Toggle_Mode_Standard", "Toggle_Mode_Hard" })
        {
            var t = new GameObject(n, typeof(RectTransform));
            t.transform.SetParent(go.transform, false);
            t.AddComponent<Toggle>();
            t.AddComponent<App_TrainingSectorControls_Toggle>().settingID = n;
        }
        return new List<OS_Filesystem.FileInfo> { App("Settings", w, new Vector2(0, 0)) };
    }

    /// <summary>A button stand (mesh L_ButtonStand_01) with three pressable buttons, as the training level has.</summary>
    static void ButtonStand(GameObject level)
    {
        var stand = Child(level, "Prop_ButtonStand", new Vector3(3, 0, 0)).gameObject;
        stand.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "L_ButtonStand_01" };
        stand.AddComponent<MeshRenderer>();
        for (int i = 0; i < 3; i++)
        {
            // The three buttons sit at x = -0.3, 0 and 0.3, one metre up.
            var b = Child(stand, "Button_0" + (i + 1), new Vector3(-0.3f + 0.3f * i, 1f, 0)).gameObject;
            b.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "L_Button_01" };
            b.AddComponent<MeshRenderer>();
            b.AddComponent<CL_Button>();
        }
    }

    // ---- world data ----

    static readonly Dictionary<string, M_Level.LevelAssetHolder> levels = new Dictionary<string, M_Level.LevelAssetHolder>();

    static M_Level.LevelAssetHolder L(string id, float length = 20f)
    {
        if (levels.TryGetValue(id, out var h)) return h;
        h = new M_Level.LevelAssetHolder { id = id, length = length, levelAssetReference = new AssetReference(id) };
        levels[id] = h;
        return h;
    }

    static List<M_Level.LevelAssetHolder> Ls(params string[] ids) => ids.Select(i => L(i)).ToList();

    static M_Subregion Sub(string name, string title, int order, float difficulty, List<M_Level.LevelAssetHolder> start,
        List<M_Subregion.LevelGroup> groups, List<M_Level.LevelAssetHolder> end = null)
    {
        var s = ScriptableObject.CreateInstance<M_Subregion>();
        s.name = name; s.subregionName = title; s.subregionOrder = order; s.difficulty = difficulty;
        s.startLevelReferences = start ?? new List<M_Level.LevelAssetHolder>();
        s.levelGroups = groups;
        s.endLevelReferences = end ?? new List<M_Level.LevelAssetHolder>();
        // A level listed in several subregions keeps the first subregion that claimed it.
        foreach (var h in s.startLevelReferences.Concat(groups.SelectMany(g => g.levelReferences)).Concat(s.endLevelReferences))
            if (h.subregion == null) h.subregion = s;
        return s;
    }

    static M_Subregion.LevelGroup G(string name, int length, params string[] ids)
        => new M_Subregion.LevelGroup { name = name, length = length, levelReferences = Ls(ids) };

    static M_Region Region(string name, string title, int order, params M_Region.SubregionGroup[] groups)
    {
        var r = ScriptableObject.CreateInstance<M_Region>();
        r.name = name; r.regionName = title; r.regionOrder = order;
        r.subregionGroups = groups.ToList();
        foreach (var g in groups) foreach (var s in g.subregions) foreach (var h in s.startLevelReferences.Concat(s.levelGroups.SelectMany(x => x.levelReferences)).Concat(s.endLevelReferences))
            if (h.region == null) h.region = r;
        return r;
    }

    static M_Region.SubregionGroup SG(string name, params M_Subregion[] subs) => new M_Region.SubregionGroup { name = name, subregions = subs.ToList() };

    /// <summary>
    /// Seq("M1_Silos_Air_", 1, 10) gives M1_Silos_Air_01 and M1_Silos_Air_10.
    /// </summary>
    static string[] Seq(string prefix, params int[] n) => n.Select(i => prefix + i.ToString("00")).ToArray();

    /// <summary>The game's own database: placeholder prefabs, the levels of three regions, and a few gamemodes.</summary>
    public static WKAssetDatabase BaseDatabase()
    {
        if (database != null) return database;
        // Built once a process: what is made here is an asset that survives EngineHost.Reset (a host booting again).
        EngineHost.MakingAssets = true;
        // MakingAssets is cleared in finally even if building throws; database then stays null, so
        // the next call builds again.
        try { return database = BuildDatabase(); }
        finally { EngineHost.MakingAssets = false; }
    }

    static WKAssetDatabase BuildDatabase()
    {
        // Clears the level cache so that a rebuild starts from fresh holders.
        levels.Clear();
        var db = ScriptableObject.CreateInstance<WKAssetDatabase>();
        db.name = db.id = "base";
        foreach (var e in Entities) (e.StartsWith("Prop_") ? db.propPrefabs : db.denizenPrefabs).Add(MakeEntity(e));
        // The explosive barrel is both a prop prefab and an entity prefab; First throws if it is
        // dropped from Entities.
        db.entityPrefabs.Add(db.propPrefabs.First(p => p.name == "Prop_Barrel_Explosive"));
        foreach (var i in Items) db.itemPrefabs.Add(MakeItem(i));
        foreach (var p in Perks)
        {
            var perk = ScriptableObject.CreateInstance<Perk>();
            perk.name = perk.id = p; perk.title = p.Replace("Perk_", "");
            db.perkAssets.Add(perk);
        }

        // Trinkets and bindings (picked before a run).
        foreach (var (tid, title, binding, perk) in new[]
        {
            ("Trinket_RabbitFoot", "Rabbit Foot", false, "Perk_RabbitDNA"),
            ("Trinket_Pheromones", "Pheromone Vial", false, "Perk_PheromoneGlands"),
            ("Binding_GlassBones", "Glass Bones", true, ""),
        })
        {
            var t = ScriptableObject.CreateInstance<Trinket>();
            t.name = tid; t.title = title; t.isBinding = binding;
            t.description = binding ? "You break easily. More score." : "A small help.";
            t.icon = Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));
            var pa = db.perkAssets.FirstOrDefault(x => x.id == perk);
            if (pa != null) t.perks.Add(pa);
            db.trinketAssets.Add(t);
        }

        // Silos
        var storage = Sub("Subregion_Silos_Storage", "Storage", 0, 0.2f, Ls("M1_Silos_Storage_01"), new List<M_Subregion.LevelGroup>
            { G("storage", 3, Seq("M1_Silos_Storage_", 1, 2, 3, 4, 5, 6, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17)) });
        var air = Sub("Subregion_Silos_Ventilation", "Ventilation", 1, 0.4f, null, new List<M_Subregion.LevelGroup>
            { G("air", 3, Seq("M1_Silos_Air_", 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11)) });
        var chambers = Sub("Subregion_Silos_Chambers", "Chambers", 1, 0.5f, null, new List<M_Subregion.LevelGroup>
            { G("broken", 3, Seq("M1_Silos_Broken_", 1, 2, 3, 4, 5, 6, 9, 10)) });
        var silosSafe = Sub("Subregion_Silos_Saferoom", "Saferoom", 2, 0f, Ls("M1_Silos_SafeArea_01"), new List<M_Subregion.LevelGroup>(),
            null);
        var silos = Region("Region_Silos_Campaign", "Silos", 0, SG("Silos_Start", storage), SG("Silos_Mid", air, chambers), SG("Silos_SafeArea", silosSafe));
        silos.startLevelReferences = Ls("M1_Silos_Start_01");
        silos.useRegionHeight = true; silos.regionHeight = 300f;

        // Pipeworks
        var pipe = Sub("Region_Pipeworks_Campaign_WASTE", "Waste", 0, 0.6f, Ls("Transition_Silo_To_Pipeworks_01"), new List<M_Subregion.LevelGroup>
        {
            G("drainage", 3, Seq("M2_Pipeworks_Drainage_", 1, 2, 3, 4, 5, 6, 7, 9, 10)),
            G("waste", 1, "M2_Pipeworks_Waste_01"),
            G("organ", 3, Seq("M2_Pipeworks_Organ_", 1, 2, 3, 4, 5, 6)),
            G("organism", 0, Seq("M2_Pipeworks_Organism_", 1, 2, 3, 4, 5, 6)),
        }, Ls("Campaign_Interlude_Pipeworks_To_Habitation_01"));
        var breakroom = Sub("Region_Pipeworks_Breakroom", "Breakroom", 1, 0f, Ls("M2_Pipeworks_SafeArea_01"), new List<M_Subregion.LevelGroup>());
        var pipeworks = Region("Region_Pipeworks_Campaign", "Pipeworks", 1, SG("Pipeworks", pipe), SG("Pipeworks_SafeArea", breakroom));
        pipeworks.startLevelReferences = Ls("Campaign_Interlude_Silo_To_Pipeworks_01");
        pipeworks.transitionLevels.Add(new M_Region.TransitionLevels { fromRegion = silos, levelReferences = Ls("Campaign_Interlude_Silo_To_Pipeworks_01") });
        // Region walks only subregion lists, not startLevelReferences or transitionLevels, so this
        // level's region is set here.
        L("Campaign_Interlude_Silo_To_Pipeworks_01").region = pipeworks;
        silos.nextRegion = pipeworks;

        // Habitation
        var hab = Sub("Subregion_Habitation_Entry", "Entryway", 0, 0.7f, Ls("M3_Habitation_Entryway_01"), new List<M_Subregion.LevelGroup>
            { G("habitation", 2, "M3_Habitation_Pier_03", "M3_Habitation_Lab_Lobby", "M3_Habitation_Shaft_Intro") });
        var habitation = Region("Region_Habitation_Campaign", "Habitation", 2, SG("Habitation", hab));
        habitation.transitionLevels.Add(new M_Region.TransitionLevels { fromRegion = pipeworks, levelReferences = Ls("Campaign_Interlude_Pipeworks_To_Habitation_01") });
        pipeworks.nextRegion = habitation;

        // Loose levels (not in a region's lists).
        foreach (var id in new[] { "M1_Silos_SafeArea_Endless_01", "Campaign_Interlude_Abyss_To_Nest_01_SafeArea", "M1_Silos_Start_01", "T1_Foundations_Start_01", "MX_Playground", "Training_Level_01", "M1_Intro_01", "Campaign_Interlude_Habitation_To_Abyss_01" }) L(id);

        db.regionAssets.AddRange(new[] { silos, pipeworks, habitation });
        db.levelAssets.AddRange(levels.Values);
        // Prefabs are made only after every level id is registered, including the loose ones;
        // MakeLevel then adds the props that LevelContent knows for each id.
        foreach (var h in levels.Values) h.prefab = MakeLevel(h);

        // Gamemodes
        var campaign = Mode("GM_Campaign", "Campaign", M_Gamemode.GameType.Standard, silos, pipeworks, habitation);
        campaign.useGamemodeSettings = true;
        campaign.startItems.Add(new M_Gamemode.SpawnItem { itemid = "Item_Hammer" });
        var endless = Mode("GM_Endless_Silos", "Endless Silos", M_Gamemode.GameType.Standard, silos);
        endless.isEndless = true; endless.allowLeaderboardScoring = true;
        var speed = Mode("GM_Speedrun_Silos", "Silos Speedrun", M_Gamemode.GameType.Speedrun);
        speed.playlistLevelAssets = Ls("M1_Silos_Storage_01", "M1_Silos_Storage_02", "M1_Silos_SafeArea_01");
        speed.levelsToGenerate = 3;
        var tester = Mode("Level_Tester", "Level Tester", M_Gamemode.GameType.Standard);
        tester.allowLeaderboardScoring = false;
        db.gamemodeAssets.AddRange(new[] { campaign, endless, speed, tester });

        db.facilityAssets.Add(GlobalFacility());
        foreach (var fid in new[] { "Facility_Silos", "Facility_Habitation" })
        {
            var f = ScriptableObject.CreateInstance<Facility>();
            f.name = f.id = fid;
            var u = ScriptableObject.CreateInstance<FacilityUpgrade>();
            u.name = u.id = fid.Replace("Facility_", "UPG_") + "_Lift"; u.cost = 15; u.cardName = "Lift"; u.description = "A faster lift.";
            f.upgrades.Add(u);
            db.facilityAssets.Add(f);
        }

        return db;
    }

    static M_Gamemode Mode(string name, string title, M_Gamemode.GameType type, params M_Region[] regions)
    {
        var m = ScriptableObject.CreateInstance<M_Gamemode>();
        m.name = name; m.gamemodeName = title; m.modeType = type;
        m.regions = regions.ToList();
        // Eight levels per region, so the three-region campaign generates 24; a mode with no
        // regions gets 0 unless it is set afterwards, as the speedrun sets 3.
        m.levelsToGenerate = regions.Length * 8;
        return m;
    }
}
