// Stand-in for the game: the player's inventory (two hands, bag, pockets and pouches).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Inventory : MonoBehaviour
{
    [Serializable]
    public class ItemHand
    {
        public Item currentItem;
        public ENT_Player.Hand hand;
    }

    [Serializable]
    public class Pouch
    {
        [Serializable]
        public class PouchSaveData { public List<Item> items = new List<Item>(); }

        public List<Item> pouchItems = new List<Item>();
        public Bag_Pouch pouchVisual;
        public int capacity = 4;
        public Vector3 position;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool CanAddItemToPouch(Item item) => item != null && item.pouchable && pouchItems.Count < capacity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddItemToPouch(Item item, bool playSound = true)
        {
            if (item == null || pouchItems.Contains(item)) return;
            pouchItems.Add(item);
            UpdatePouch();
        }

        public Item RemoveItemFromPouch()
        {
            if (pouchItems.Count == 0) return null;
            var i = pouchItems[pouchItems.Count - 1];
            pouchItems.RemoveAt(pouchItems.Count - 1);
            UpdatePouch();
            return i;
        }

        public Vector3 GetCorrectedPosition() => position;
        public void UpdatePouch() { }
    }

    public class Pocket : MonoBehaviour
    {
        public Pouch pouch = new Pouch { capacity = 1 };
        public int targetHandID;
        public bool HasItem() => pouch != null && pouch.pouchItems.Count > 0;
    }

    public static Inventory instance;

    public ItemHand[] itemHands = new ItemHand[0];
    public List<Pocket> pockets = new List<Pocket>();
    public List<Item> bagItems = new List<Item>();
    public List<Pouch> extraPouches = new List<Pouch>();
    public bool showingInventory;
    public float minDistance = 0.1f;
    public int maxExtraPouches = 3;
    public float encumberance;
    private UT_AudioClipHandler aud;

    public static bool IsShowingInventory() => instance != null && instance.showingInventory;

    public void Awake()
    {
        instance = this;
        aud = GetComponent<UT_AudioClipHandler>() ?? gameObject.AddComponent<UT_AudioClipHandler>();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Binds the two hands to the player's (the game does this when the player starts).</summary>
    public void Setup(ENT_Player player)
    {
        int n = player?.hands?.Length ?? 2;
        itemHands = new ItemHand[n];
        for (int h = 0; h < n; h++) itemHands[h] = new ItemHand { hand = player?.hands?[h] };
        foreach (var p in pockets) if (p != null) Destroy(p);
        pockets.Clear();
        for (int h = 0; h < n; h++)
        {
            var p = gameObject.AddComponent<Pocket>();
            p.targetHandID = h;
            pockets.Add(p);
        }
    }

    public void AddItemToHand(Item i, int hand)
    {
        if (hand < 0 || hand >= itemHands.Length) return;
        var h = itemHands[hand].hand ?? new ENT_Player.Hand { id = hand };
        h.id = hand;
        itemHands[hand].hand = h;
        AddItemToHand(i, h);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemToHand(Item i, ENT_Player.Hand playerHand)
    {
        if (i == null || playerHand == null) return;
        int id = playerHand.id;
        if (id < 0 || id >= itemHands.Length) return;
        if (itemHands[id].currentItem != null && itemHands[id].currentItem != i) MoveItemFromHandToInventoryScreen(id);
        bagItems.Remove(i);
        itemHands[id].currentItem = i;
        itemHands[id].hand = playerHand;
        var hi = i.GetHandItem();
        if (hi != null)
        {
            var holder = playerHand.GetPlayer() != null ? playerHand.GetPlayer().camTransform : null;
            if (holder != null) hi.transform.SetParent(holder, false);
            hi.Initialize(i, playerHand);
        }
        CalculateEncumberance(false);
    }

    public void AddItemToInventoryCenter(Item item) => AddItemToInventoryScreen(Vector3.zero, item, true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemToInventoryScreen(Vector3 position, Item item, bool playSound, bool fromWorld = false, bool bounce = false)
    {
        if (item == null || bagItems.Contains(item)) return;
        bagItems.Add(item);
        CalculateEncumberance(false);
    }

    public void DestroyItemInHand(int hand)
    {
        if (hand < 0 || hand >= itemHands.Length) return;
        var i = itemHands[hand].currentItem;
        itemHands[hand].currentItem = null;
        i?.Destroy(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItemFromHand(Vector3 position, int h, bool throwItem = false, bool playSound = true, bool force = false)
    {
        if (h < 0 || h >= itemHands.Length) return false;
        var i = itemHands[h].currentItem;
        if (i == null) return false;
        var hi = i.GetHandItem();
        if (!force && hi != null && !hi.CanDrop(throwItem)) return false;
        itemHands[h].currentItem = null;
        i.ClearHandItem();
        DropItemIntoWorld(i, position);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemIntoWorld(Item item, Vector3 position, bool playSound = true)
    {
        if (item == null) return;
        bagItems.Remove(item);
        var o = item.GetDropObject(true);
        o.transform.position = position;
        o.gameObject.SetActive(true);
        CalculateEncumberance(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwapHands()
    {
        if (itemHands.Length < 2) return;
        var a = itemHands[0].currentItem;
        itemHands[0].currentItem = itemHands[1].currentItem;
        itemHands[1].currentItem = a;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryPocketItemInHand(int handID)
    {
        if (handID < 0 || handID >= pockets.Count) return;
        var pocket = pockets[handID];
        int h = pocket.targetHandID;
        var held = itemHands[h].currentItem;
        if (held != null && pocket.pouch.CanAddItemToPouch(held))
        {
            itemHands[h].currentItem = null;
            held.ClearHandItem();
            pocket.pouch.AddItemToPouch(held, true);
        }
        else if (held == null && pocket.HasItem())
            AddItemToHand(pocket.pouch.RemoveItemFromPouch(), itemHands[h].hand ?? new ENT_Player.Hand { id = h });
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadPouches()
    {
        foreach (var p in extraPouches) p.UpdatePouch();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float CalculateItemWeight(Item item) => item == null ? 0f : 1f;

    public float GetInventoryWeight() => GetItems(true, true, true).Sum(i => CalculateItemWeight(i));

    public List<Item> GetItems(bool includeHands = true, bool includePouches = true, bool includePockets = true)
    {
        var list = new List<Item>(bagItems);
        if (includeHands) list.AddRange(itemHands.Where(h => h.currentItem != null).Select(h => h.currentItem));
        if (includePouches) foreach (var p in extraPouches) list.AddRange(p.pouchItems);
        if (includePockets) foreach (var p in pockets) if (p != null) list.AddRange(p.pouch.pouchItems);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MoveItemFromHandToInventoryScreen(int handID)
    {
        if (handID < 0 || handID >= itemHands.Length) return;
        var i = itemHands[handID].currentItem;
        if (i == null) return;
        itemHands[handID].currentItem = null;
        i.ClearHandItem();
        AddItemToInventoryScreen(Vector3.zero, i, true);
    }

    public void AddExtraPouch()
    {
        if (extraPouches.Count >= maxExtraPouches) return;
        extraPouches.Add(new Pouch());
    }

    public void CalculateEncumberance(bool updateVisuals = false) { encumberance = GetInventoryWeight(); }

    /// <summary>Empties hands, bag, pockets and pouches (the game's "clear" command).</summary>
    public void ClearInventory()
    {
        foreach (var h in itemHands) { h.currentItem?.Destroy(true); h.currentItem = null; }
        bagItems.Clear();
        foreach (var p in pockets) if (p != null) p.pouch.pouchItems.Clear();
        foreach (var p in extraPouches) p.pouchItems.Clear();
        CalculateEncumberance(false);
    }
}
