// Stand-in for the game: an item's data (name, tags, sprites, its world object and hand item).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Item
{
    [Serializable]
    public class ItemData { public string type; public string data; }

    public string prefabName;
    public string itemName;
    public string itemTag;
    public List<string> itemTags = new List<string>();
    public List<ItemData> data = new List<ItemData>();
    public bool allowCosmetics = true;
    public bool cosmeticMesh;
    public bool pocketable = true;
    public bool pouchable = true;
    public float inventoryScale = 1f;
    public Sprite normalSprite;
    public Item_Object itemAsset;
    public HandItem handItemAsset;
    private float currentWeightMult = 1f;
    [NonSerialized] private Item_Object dropObject;
    [NonSerialized] private HandItem handItem;

    public bool HasTag(string tag) => tag != null && (itemTag == tag || (itemTags != null && itemTags.Contains(tag)));

    public string GetFirstDataStringByType(string type)
    {
        if (data != null) foreach (var d in data) if (d.type == type) return d.data;
        return "";
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsUnlocked() => true;

    public Item GetClone(Item source = null, bool copyData = true)
    {
        var c = (Item)MemberwiseClone();
        c.itemTags = itemTags != null ? new List<string>(itemTags) : new List<string>();
        c.data = data != null ? new List<ItemData>(data) : new List<ItemData>();
        c.dropObject = null;
        c.handItem = null;
        return c;
    }

    public HandItem GetHandItem()
    {
        if (handItem == null && handItemAsset != null)
        {
            handItem = UnityEngine.Object.Instantiate(handItemAsset);
            handItem.gameObject.SetActive(true);
        }
        return handItem;
    }

    internal void ClearHandItem()
    {
        if (handItem != null) UnityEngine.Object.Destroy(handItem.gameObject);
        handItem = null;
    }

    public Item_Object GetDropObject(bool create = true)
    {
        if (dropObject == null && create)
        {
            GameObject go = itemAsset != null ? UnityEngine.Object.Instantiate(itemAsset.gameObject) : new GameObject(prefabName ?? "Item");
            go.name = prefabName ?? go.name;
            dropObject = go.GetComponent<Item_Object>() ?? go.AddComponent<Item_Object>();
            dropObject.itemData = this;
        }
        return dropObject;
    }

    public void ClearDropObject() { dropObject = null; }

    public void Destroy(bool destroyObjects = true)
    {
        if (destroyObjects && dropObject != null) UnityEngine.Object.Destroy(dropObject.gameObject);
        dropObject = null;
        ClearHandItem();
        // A destroyed item is gone from the inventory too: hands, bag, pockets and pouches.
        var inv = Inventory.instance;
        if (inv == null) return;
        foreach (var h in inv.itemHands) if (h.currentItem == this) h.currentItem = null;
        inv.bagItems.Remove(this);
        foreach (var p in inv.pockets) if (p != null) p.pouch.pouchItems.Remove(this);
        foreach (var p in inv.extraPouches) p.pouchItems.Remove(this);
    }
}
