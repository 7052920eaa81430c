// Stand-in for the game: the save manager (disk saves with lives, session saves, loading one back).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_SaveManager : MonoBehaviour
{
    public class SessionSave { public string id; }

    public class SaveState
    {
        public enum SaveType { Session, Disk, Checkpoint }

        public string id;
        public SaveType type;
        public ENT_Player.SaveData playerData = new ENT_Player.SaveData();
        public int amount = 1;
        public float playerTravelDistance;
        public float playerBestTravelDistance;
        public DEN_DeathFloor.SaveData gooData;

        /// <summary>Puts the player back as saved (a coroutine run by the save manager).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator LoadSave(SessionSave sessionSave, bool loadPosition = true)
        {
            var p = ENT_Player.GetPlayer();
            if (p != null) playerData.LoadDataIntoPlayer(p, true, loadPosition, true, type.ToString());
            if (gooData != null && DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.LoadDataFromSave(gooData);
            if (type == SaveType.Disk) { amount--; if (amount <= 0) saveStates.Remove(this); }
            yield break;
        }
    }

    public static CL_SaveManager instance;
    public static List<SaveState> saveStates = new List<SaveState>();

    public void Awake() { instance = this; }
    public void OnDestroy() { if (instance == this) instance = null; }

    public static void ResetAll() { instance = null; saveStates = new List<SaveState>(); }

    public static int GetNumberOfDiskLives() => saveStates.Where(s => s != null && s.type == SaveState.SaveType.Disk).Sum(s => s.amount);

    /// <summary>Records the player (and the death floor) under the id; a disk save adds a life.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SaveState CreateOrUpdateSaveState(string id, SaveState.SaveType type)
    {
        var s = saveStates.FirstOrDefault(x => x != null && x.id == id);
        if (s == null) { s = new SaveState { id = id, type = type, amount = 0 }; saveStates.Add(s); }
        s.type = type;
        if (type == SaveState.SaveType.Disk) s.amount++;
        var p = ENT_Player.GetPlayer();
        var inv = Inventory.instance;
        if (p != null)
        {
            s.playerData.position = p.transform.position;
            s.playerData.perks = p.GetPerks().Select(x => x.id).ToList();
        }
        if (inv != null)
        {
            s.playerData.handInventory = inv.itemHands.Select(h => h.currentItem).ToArray();
            s.playerData.inventory = inv.bagItems.ToArray();
            s.playerData.pocketInventory = inv.pockets.Select(x => new Inventory.Pouch.PouchSaveData { items = new List<Item>(x.pouch.pouchItems) }).ToArray();
            s.playerData.pouchInventory = inv.extraPouches.Select(x => new Inventory.Pouch.PouchSaveData { items = new List<Item>(x.pouchItems) }).ToArray();
        }
        if (DEN_DeathFloor.instance != null) s.gooData = DEN_DeathFloor.instance.GetSaveData();
        return s;
    }

    /// <summary>Loads a save back (what dying with a disk life does): runs its LoadSave coroutine.</summary>
    public static void LoadSaveState(SaveState s, SessionSave session = null)
    {
        if (s == null) return;
        var runner = instance != null ? (MonoBehaviour)instance : CL_GameManager.gMan;
        var e = s.LoadSave(session, true);
        if (runner != null) runner.StartCoroutine(e);
        else while (e.MoveNext()) { }
    }
}
