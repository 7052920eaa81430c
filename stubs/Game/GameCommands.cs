// Stand-in for the game: the game's own console commands (help, spawnentity, spawnitem, give, clear, loadlevels, ...).
using System;
using System.Linq;
using UnityEngine;

public static class GameCommands
{
    public static void AddTo(CommandConsole console)
    {
        Add("help", a =>
        {
            foreach (var n in console.GetCommandNames())
            {
                var c = console.GetCommand(n);
                CommandConsole.Log(n + (string.IsNullOrEmpty(c.description) ? "" : " - " + c.description));
            }
        }, "lists the commands", false);
        Add("spawnentity", a => Need()?.SpawnEntity(a), "<name> [count] ...: spawns creatures in front of you");
        Add("spawnitem", a => Need()?.SpawnItem(a), "<item> [count]: drops items in front of you");
        Add("loadlevels", a => Need()?.LoadLevels(a), "<level> [level ...]: loads these levels, stacked");
        Add("listloadedlevels", a => { if (WorldLoader.instance != null) WorldLoader.instance.ListLoadedLevels(); }, "lists the loaded levels", false);
        Add("give", Give, "<item> [count]: puts items in your hands or inventory");
        Add("clear", a =>
        {
            if (Inventory.instance == null) { CommandConsole.Log("No inventory."); return; }
            Inventory.instance.ClearInventory();
            CommandConsole.Log("Inventory cleared.");
        }, "empties your inventory");
        Add("restart", a => Need()?.RestartScene(), "restarts the game", false);
        Add("noclip", a =>
        {
            var p = ENT_Player.playerObject;
            if (p == null) return;
            p.noclip = a.Length > 0 ? a[0] == "true" || a[0] == "on" || a[0] == "1" : !p.noclip;
            CommandConsole.Log("noclip " + p.noclip);
        }, "[on|off]");
        Add("notarget", a =>
        {
            CL_GameManager.noTarget = a.Length > 0 ? a[0] == "true" || a[0] == "on" || a[0] == "1" : !CL_GameManager.noTarget;
            CommandConsole.Log("notarget " + CL_GameManager.noTarget);
        }, "[on|off]");
        Add("addroaches", a =>
        {
            int n = a.Length > 0 && int.TryParse(a[0], out var x) ? x : 10;
            CL_GameManager.AddRoaches(n);
            CommandConsole.Log("roaches: " + CL_GameManager.GetRoaches());
        }, "[n]");
        Add("kill", a =>
        {
            var p = ENT_Player.playerObject;
            if (p != null) p.Kill("console");
        }, "kills you");
    }

    static void Add(string name, Action<string[]> run, string desc, bool cheat = true)
    {
        var b = CommandConsole.BuildCommand(name, run).Description(desc);
        if (!cheat) b.NotCheat();
    }

    static CL_GameManager Need()
    {
        if (CL_GameManager.gMan == null) CommandConsole.Log("No game running.");
        return CL_GameManager.gMan;
    }

    static void Give(string[] a)
    {
        if (a.Length == 0) { CommandConsole.Log("give <item> [count]"); return; }
        var inv = Inventory.instance;
        if (inv == null) { CommandConsole.Log("No inventory."); return; }
        int count = a.Length > 1 && int.TryParse(a[1], out var c) ? Mathf.Clamp(c, 1, 100) : 1;
        var go = CL_AssetManager.GetAssetGameObject(a[0], "");
        var io = go != null ? go.GetComponent<Item_Object>() : null;
        if (io == null || io.itemData == null) { CommandConsole.Log("No item named " + a[0]); return; }
        for (int k = 0; k < count; k++)
        {
            var item = io.itemData.GetClone(io.itemData);
            int free = Array.FindIndex(inv.itemHands, h => h.currentItem == null);
            if (free >= 0) inv.AddItemToHand(item, free);
            else inv.AddItemToInventoryScreen(Vector3.zero, item, true);
        }
        CommandConsole.Log($"Gave {count} {io.itemData.prefabName}");
    }
}
