using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    /// <summary>
    /// Where a Disk of Life brings the player back during a run is done here. The save state is
    /// taken as usual; when it is used, the run goes back to the room it was taken in, and the
    /// player comes back there with the arena's kit, unless Anomalous Bonds is held; then the
    /// loadout is their own.
    /// </summary>
    internal static class DiskRespawn
    {
        const string KeepTag = "savewithdisk";
        const string Bonds = "Perk_AnomalousBonds";

        /// <summary>
        /// The camera's local rotation is kept apart from the body's; room is zero-based, so logs
        /// show it plus one.
        /// </summary>
        class Spot { public Vector3 pos; public Quaternion rot, cam; public int room; }

        /// <summary>
        /// Keyed by save state id, and emptied on map reset and on a new run.
        /// </summary>
        static readonly Dictionary<string, Spot> spots = new Dictionary<string, Spot>();

        public static void Register()
        {
            var h = new Harmony("rentenex.quamenix.disk");
            h.Patch(AccessTools.Method(typeof(CL_SaveManager), "CreateOrUpdateSaveState"),
                postfix: new HarmonyMethod(typeof(DiskRespawn), nameof(SavedPostfix)));
            h.Patch(AccessTools.Method(typeof(CL_SaveManager.SaveState), "LoadSave"),
                prefix: new HarmonyMethod(typeof(DiskRespawn), nameof(LoadPrefix)));
            MapApi.MapReset += spots.Clear;
        }

        public static void NewRun() { spots.Clear(); }

        /// <summary>The arena's own kit a life should still have.</summary>
        internal static bool Keeps(Item i) =>
            i != null && (ArenaHammer.Is(i) || Knuckles.Is(i) || Shield.Is(i) || Grapple.Is(i) ||
                          Campaign.Unlocks.Any(u => u.id == i.prefabName));

        /// <summary>
        /// A disk save taken during a run records where the player stood, where he looked and
        /// which room he was in.
        /// </summary>
        static void SavedPostfix(string id, CL_SaveManager.SaveState.SaveType type)
        {
            // Only disk saves taken during a run are recorded; every other save keeps the stock
            // behaviour.
            if (type != CL_SaveManager.SaveState.SaveType.Disk || !RunLevels.InRun) return;
            var p = ENT_Player.playerObject;
            if (p == null) return;
            spots[id] = new Spot
            {
                pos = p.transform.position, rot = p.transform.rotation, cam = p.camTransform.localRotation,
                room = RunLevels.RoomIndex,
            };
            ArenaPlugin.Log.LogInfo(
                $"Disk: saved at {p.transform.position} in room {RunLevels.RoomIndex + 1}");
        }

        /// <summary>
        /// The stock load handles everything but a disk save recorded during the run.
        /// </summary>
        static bool LoadPrefix(CL_SaveManager.SaveState __instance, CL_SaveManager.SessionSave sessionSave,
            ref IEnumerator __result)
        {
            // Returning true runs the stock load: for a session save, a non-disk save, outside a
            // run, or a disk save with no recorded spot.
            if (sessionSave != null || __instance.type != CL_SaveManager.SaveState.SaveType.Disk ||
                !RunLevels.InRun || !spots.TryGetValue(__instance.id, out var spot))
                return true;
            // The replacement coroutine stands in for the stock one, which returning false skips.
            __result = Load(__instance, spot);
            return false;
        }

        /// <summary>
        /// The saved inventory is emptied down to the arena's kit before it is used, unless
        /// Anomalous Bonds is held.
        /// </summary>
        static void Wipe(ENT_Player player, ENT_Player.SaveData d)
        {
            bool bonds = d.HasPerk(Bonds);

            // The arena's kit is tagged so the wipe keeps it; the tags come off again at the end.
            var tagged = new List<Item>();
            void Mark(IEnumerable<Item> items)
            {
                foreach (var i in items)
                    if (Keeps(i) && !i.HasTag(KeepTag)) { i.itemTags.Add(KeepTag); tagged.Add(i); }
            }

            // An empty array stands in for a missing one, so the Concat calls below have something
            // to join.
            if (d.pocketInventory == null) d.pocketInventory = Array.Empty<Inventory.Pouch.PouchSaveData>();
            var hand = d.handInventory ?? new Item[2];
            Mark(d.inventory ?? Array.Empty<Item>());
            Mark(hand);
            foreach (var b in d.pouchInventory.Concat(d.pocketInventory)) Mark(b.items);

            // Hands keep what was held there if it is kept kit, or anything with Anomalous Bonds.
            var kept = new Item[2];
            // Only the first two hand slots are looked at; anything beyond them is dropped.
            for (int i = 0; i < hand.Length && i < 2; i++)
                if (hand[i] != null && (bonds || hand[i].HasTag(KeepTag))) kept[i] = hand[i];

            var type = CL_SaveManager.SaveState.SaveType.Disk;
            for (int b = 0; b < d.pouchInventory.Length; b++)
                d.pouchInventory[b].items = d.ProcessWipeInventory(player, d.pouchInventory[b].items.ToArray(), type, false).ToList();
            for (int b = 0; b < d.pocketInventory.Length; b++)
                d.pocketInventory[b].items = d.ProcessWipeInventory(player, d.pocketInventory[b].items.ToArray(), type, false).ToList();

            // The hands are set after the main inventory is wiped.
            bool hasTool = d.pouchInventory.Concat(d.pocketInventory).Any(p => p.items.Any(i => i.HasTag("hammer")))
                           || kept.Any(i => i != null && i.HasTag("hammer"));
            d.inventory = d.ProcessWipeInventory(player, d.inventory ?? Array.Empty<Item>(), type, !hasTool);
            d.handInventory = kept;

            // With Anomalous Bonds the pouches and pockets keep whatever the stock wipe left.
            if (!bonds)
                foreach (var b in d.pouchInventory.Concat(d.pocketInventory)) b.items.RemoveAll(i => !i.HasTag(KeepTag));

            foreach (var i in tagged) i.itemTags.Remove(KeepTag);
            ArenaPlugin.Log.LogInfo("Disk: kept " + string.Join(", ",
                d.inventory.Concat(kept).Where(i => i != null).Select(i => i.prefabName)) + (bonds ? " (Anomalous Bonds)" : ""));
        }

        static IEnumerator Load(CL_SaveManager.SaveState save, Spot s)
        {
            var player = ENT_Player.GetPlayer();
            var data = save.playerData;

            // A failed wipe is logged and the load goes on with the save data as it then stands.
            try { Wipe(player, data); }
            catch (Exception e) { ArenaPlugin.Log.LogError($"Disk: inventory: {e}"); }
            data.LoadDataIntoPlayer(player, true, false, false, "disk");
            player.UnLock();
            RunLevels.BackTo(s.room);   // the life starts the room it was taken in, wherever the run had got by then
            player.Teleport(s.pos, s.rot, false);
            player.camTransform.localRotation = s.cam;
            // The death floor is parked at y = -50 until its saved state is loaded half a second
            // later.
            if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.transform.position = Vector3.up * -50f;
            CL_GameManager.gMan.ResetPlayerDistanceCheckPosition(player.transform.position,
                save.playerTravelDistance, 0f, 1f, save.playerBestTravelDistance);

            // Denizens the save cannot put back are cleared away instead.
            if (DEN_Teeth.instance != null) DEN_Teeth.instance.Despawn();
            // Called as static methods by reflection; a missing method is skipped and any
            // exception swallowed.
            foreach (var t in new[] { typeof(DEN_Face), typeof(DEN_Hunter) })
                try { AccessTools.Method(t, "Despawn")?.Invoke(null, null); } catch { }

            // The used life is taken off.
            save.amount--;
            // A save with no lives left is removed so it cannot be used again.
            if (save.amount <= 0) CL_SaveManager.saveStates.Remove(save);
            ArenaPlugin.Log.LogInfo($"Disk: back in room {s.room + 1} at {s.pos}, {CL_SaveManager.GetNumberOfDiskLives()} lives left");

            yield return new WaitForSeconds(0.5f);
            if (DEN_DeathFloor.instance != null) DEN_DeathFloor.instance.LoadDataFromSave(save.gooData);
            yield return new WaitForSeconds(2.5f);
            var lives = CL_SaveManager.GetNumberOfDiskLives();
            // For example 1 life shows "1 Life Remaining", 0 shows "No Lives Remaining".
            CL_UIManager.instance.highscoreHeader.ShowText(
                lives <= 0 ? "<size=28>No Lives Remaining.\nGood Luck."
                           : $"<size=28>Life Lost. {lives} {(lives == 1 ? "Life" : "Lives")} Remaining.");
        }
    }
}
