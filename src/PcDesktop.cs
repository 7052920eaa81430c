using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QuameNix
{
    // The main computer, with a desktop of its own.
    // Windows are the game's own prefabs, copied off a console that has the app on it.
    internal static class PcDesktop
    {
        private static readonly Dictionary<string, OS_Window> templates = new Dictionary<string, OS_Window>();
        private static GameObject holder;
        private static OS_Window facility;
        private static OS_Filesystem.FileInfo programs;
        private static Sprite icon, openIcon;

        // Added to the x of every top-level icon, so the row sits in the middle of the screen.
        private const float ScreenMiddleShift = -60f;
        private static Vector2 deskCenter = Vector2.zero;

        // The area a folder's icons go in, until the game's own folder is found.
        private static Vector2 folderMin = new Vector2(-280, -90);
        private static Vector2 folderMax = new Vector2(-20, -25);

        private static Vector2 Pos(OS_Filesystem.FileInfo f)
        {
            return f.fileDataAsset != null && !f.overrideDataAssetPosition ? f.fileDataAsset.fileInfo.position : f.position;
        }

        // Where the Nth top-level icon goes, centred on the game's own desk.
        private static Vector2 DeskSlot(int i, int count)
        {
            // Icons are 110 apart and centred on the slot index: with 3 icons, i = 0, 1, 2 land at
            // -110, 0 and +110 before the shift.
            return deskCenter + new Vector2(ScreenMiddleShift + (i - (count - 1) / 2f) * 110, 0);
        }

        // Where the Nth thing in a folder goes: three across a row, filled left to right,
        // top to bottom, inside the area the game's own folder icons take up.
        private static Vector2 FolderSlot(int i)
        {
            const int perRow = 3;
            int c = i % perRow, r = i / perRow;
            // Columns spread across the whole folder width: c = 0, 1, 2 give min, middle and max
            // x.
            float dx = Mathf.Lerp(folderMin.x, folderMax.x, (float)c / (perRow - 1));
            // Row step is the folder area's height, never under 60, so rows do not overlap when
            // the area is flat.
            float dy = folderMax.y - r * Mathf.Max(60, folderMax.y - folderMin.y);
            return new Vector2(dx, dy);
        }

        public static OS_DiskData Make(OS_DiskData original, IEnumerable<string> apps)
        {
            if (!FindFacility())
            {
                ArenaPlugin.Log.LogWarning("gamepc: no game windows to build apps from (needs level MX_Playground).");
                return null;
            }
            FindToggle();

            var disk = ScriptableObject.CreateInstance<OS_DiskData>();
            disk.name = "DISK_Desktop_Ixtelor";
            disk.diskName = "Ixtelor";
            // With no original disk it is not a desktop and has no background.
            disk.isComputerDesktop = original != null && original.isComputerDesktop;
            disk.desktopBackground = original != null ? original.desktopBackground : null;
            disk.files = new List<OS_Filesystem.FileInfo>();
            foreach (var raw in apps)
            {
                // Entries read "app" or "app:game"; with no game given it defaults to "range".
                // Unknown apps are logged and skipped.
                var parts = raw.Split(':');
                string game = parts.Length > 1 ? parts[1] : "range";
                switch (parts[0].ToLowerInvariant())
                {
                    // Every app is its own icon on the desk, with its own window to match it.
                    case "play": disk.files.Add(File("Play", game, Template<PlayApp>("App_IxtelorPlay"))); break;
                    case "start": disk.files.Add(File("Start", game, Template<StartApp>("App_IxtelorStart"))); break;
                    case "trinkets": disk.files.Add(File("Trinkets", game, Template<TrinketApp>("App_IxtelorTrinkets"))); break;
                    case "weapons": disk.files.Add(File("Weapons", game, Template<WeaponsApp>("App_IxtelorWeapons"))); break;
                    case "notes": disk.files.Add(Note("Notes", Briefing)); break;
                    default: ArenaPlugin.Log.LogWarning($"gamepc: unknown app '{raw}'."); break;
                }
            }
            // A row of icons around the middle of the game's own desk.
            for (int i = 0; i < disk.files.Count; i++) disk.files[i].position = DeskSlot(i, disk.files.Count);
            return disk;
        }

        private static void Add(List<OS_Filesystem.FileInfo> files, OS_Filesystem.FileInfo f) { if (f != null) files.Add(f); }

        // A copy of the game's own Programs folder, with its icon, holding the given files.
        private static OS_Filesystem.FileInfo Folder(string name, params OS_Filesystem.FileInfo[] files)
        {
            if (programs == null) { ArenaPlugin.Log.LogWarning("gamepc: no Programs folder to copy."); return null; }
            // A copy, so the game's own folder keeps its children.
            var t = programs.GetCopy();
            t.name = name;
            t.children = new List<OS_Filesystem.FileInfo>();
            foreach (var f in files) Add(t.children, f);
            // Laid out in rows.
            for (int i = 0; i < t.children.Count; i++) t.children[i].position = FolderSlot(i);
            return t;
        }

        private static OS_Filesystem.FileInfo File(string name, string game, OS_Window window)
        {
            return new OS_Filesystem.FileInfo
            {
                name = name,
                type = OS_Filesystem.FileInfo.fileType.App,
                data = $"game:{game}",
                useCustomFiletype = true,
                icon = icon,
                openIcon = openIcon,
                windowAsset = window,
                canMove = true,
                children = new List<OS_Filesystem.FileInfo>()
            };
        }

        // The briefing: a text the game opens when it is clicked, like any other document.
        private static OS_Filesystem.FileInfo Note(string name, string text)
        {
            return new OS_Filesystem.FileInfo
            {
                name = name,
                type = OS_Filesystem.FileInfo.fileType.Txt,
                data = text,
                useCustomFiletype = false,
                canMove = true,
                children = new List<OS_Filesystem.FileInfo>()
            };
        }

        private const string Briefing =
            "The monsters have gone wild. They began congregating in the lower sectors, making it their home. They attack anything on sight.\n\n" +
            "Watch out for the mutant variants that may appear.\n\n" +
            "The exit is blocked off by one of them. She appears to have made a home of the Silos Interlude. The Barnacle Mother, we call her.\n\n" +
            "Good luck out there. Hope to see you alive, whoever you may be.";

        // Copied off the playground computer, which has all of these windows on it.
        private static bool FindFacility()
        {
            if (facility != null) return true;
            var desk = GamePC.Source("playground");
            var files = desk?.GetComponentInChildren<OS_Computer_Interface>(true)?.desktopData?.GetFiles();
            if (files == null) return false;
            foreach (var f in files)
            {
                // A file backed by a data asset takes its info from that asset.
                var info = f.fileDataAsset != null ? f.fileDataAsset.fileInfo : f;
                // The perk page's fulfillment window, for the apps to open.
                var perk = info?.windowAsset != null ? info.windowAsset.GetComponent<App_PerkPage>() : null;
                if (perk != null && perk.fulfillmentWindow != null) PcApp.FulfillmentWindow = perk.fulfillmentWindow;
                if (info?.windowAsset != null && info.windowAsset.GetComponent<App_FacilitySlotHolder>() != null)
                {
                    facility = info.windowAsset;
                    icon = info.icon; openIcon = info.openIcon;
                }
                // The first folder on that desk is taken as its Programs folder.
                if (f.type == OS_Filesystem.FileInfo.fileType.Folder && programs == null)
                {
                    programs = f;
                    // And the area its icons take up.
                    var ps = (f.children ?? new List<OS_Filesystem.FileInfo>()).Select(Pos).ToList();
                    // One icon gives a zero-size area, so the default area is kept unless there
                    // are at least two.
                    if (ps.Count >= 2)
                    {
                        folderMin = new Vector2(ps.Min(v => v.x), ps.Min(v => v.y));
                        folderMax = new Vector2(ps.Max(v => v.x), ps.Max(v => v.y));
                    }
                }
            }
            // And the middle of that desk's icons, so the apps go where it puts its own.
            var ds = files.Select(Pos).ToList();
            // The midpoint of the icons' bounding box, not their average, so one far icon moves it
            // half of its distance.
            if (ds.Count > 0) deskCenter = new Vector2((ds.Min(v => v.x) + ds.Max(v => v.x)) / 2f, (ds.Min(v => v.y) + ds.Max(v => v.y)) / 2f);
            ArenaPlugin.Log.LogInfo($"gamepc desktop: icons around {deskCenter}, folder area {folderMin}..{folderMax}, programs folder {(programs != null ? "found" : "missing")}");
            // Success depends only on the facility window; the folder and icons may still be
            // missing.
            return facility != null;
        }

        // Copied off the training console's tick box.
        private static void FindToggle()
        {
            // Copied once and kept for every later call.
            if (PcApp.ToggleAsset != null) return;
            var desk = GamePC.Source("training");
            var files = desk?.GetComponentInChildren<OS_Computer_Interface>(true)?.desktopData?.GetFiles();
            if (files == null) { ArenaPlugin.Log.LogWarning("gamepc: no training console to copy its tick box from."); return; }
            foreach (var f in files)
            {
                var info = f.fileDataAsset != null ? f.fileDataAsset.fileInfo : f;
                var settings = info?.windowAsset != null ? info.windowAsset.GetComponent<App_TrainingSectorControls>() : null;
                if (!settings) continue;
                // Falls back to the first toggle when the named one is missing.
                var toggle = settings.GetComponentsInChildren<Toggle>(true).FirstOrDefault(t => t.name == "Toggle_Mode_Standard") ?? settings.GetComponentsInChildren<Toggle>(true).FirstOrDefault();
                if (toggle == null) break;
                Holder();
                var go = Object.Instantiate(toggle.gameObject, holder.transform);
                go.name = "IxtelorTickBox";
                // The copy is a real one: drop whatever makes it the game's, so it can be ticked
                // without changing the rules of any drill.
                foreach (var gameToggle in go.GetComponentsInChildren<App_TrainingSectorControls_Toggle>(true))
                    Object.DestroyImmediate(gameToggle);
                var t = go.GetComponent<Toggle>();
                // A fresh event, so the copy keeps none of the original's listeners.
                t.onValueChanged = new Toggle.ToggleEvent();
                t.group = null;
                PcApp.ToggleAsset = t;
                return;
            }
            ArenaPlugin.Log.LogWarning("gamepc: the training console has no tick box to copy.");
        }

        // Inactive and kept across scenes, to hold the copied windows.
        private static void Holder()
        {
            if (holder != null) return;
            holder = new GameObject("IxtelorPcTemplates");
            // Inactive, so the copies under it never run Awake or Update and never show.
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
        }

        // A window is one app, so each app gets its own copy of the computer's window.
        private static OS_Window Template<T>(string name, System.Action<T> setup = null) where T : PcApp
        {
            // One template per name; a destroyed one is rebuilt.
            if (templates.TryGetValue(name, out var have) && have != null) return have;
            Holder();
            var go = Object.Instantiate(facility.gameObject, holder.transform);
            go.name = name;
            var asset = go.GetComponent<App_FacilitySlotHolder>();
            // The card asset is taken before the component holding it is destroyed.
            PcApp.CardAsset = asset.facilityCardAsset;
            Object.DestroyImmediate(asset);
            var old = go.transform.Find("Purchase-Popup");
            if (old != null) Object.DestroyImmediate(old.gameObject);
            // Only listeners whose targets are gone are turned off; any that still have a target
            // keep firing.
            foreach (var b in go.GetComponentsInChildren<Button>(true)) Mute(b.onClick);
            foreach (var tg in go.GetComponentsInChildren<UI_TabGroup>(true)) Mute(tg.EventOnChangeTab);
            var app = go.AddComponent<T>();
            setup?.Invoke(app);
            return templates[name] = go.GetComponent<OS_Window>();
        }

        // Turns off every persistent call whose target is gone; the rest are left as they were.
        private static void Mute(UnityEventBase e)
        {
            if (e == null) return;
            for (int i = 0; i < e.GetPersistentEventCount(); i++)
                if (e.GetPersistentTarget(i) == null) e.SetPersistentListenerState(i, UnityEventCallState.Off);
        }
    }
}
