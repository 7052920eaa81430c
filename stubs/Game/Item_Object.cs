// Stand-in for the game: an item lying in the world (the object that carries the item data).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Item_Object : MonoBehaviour
{
    public Item itemData;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanPickup() => itemData != null && gameObject.activeInHierarchy;

    /// <summary>Picks the item up into the given hand (what the player's grab does).</summary>
    public bool Pickup(int hand = 0)
    {
        if (!CanPickup() || Inventory.instance == null) return false;
        itemData.ClearDropObject();
        Inventory.instance.AddItemToHand(itemData, hand);
        Destroy(gameObject);
        return true;
    }
}
