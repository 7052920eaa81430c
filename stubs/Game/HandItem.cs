// Stand-in for the game: the view-model of an item held in a hand; reads the hand's fire button and uses the item.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HandItem : MonoBehaviour
{
    public Item item;
    public ENT_Player.Hand hand;
    public Animator anim;
    public List<Item_InteractionModule> interactionModules = new List<Item_InteractionModule>();
    public List<Cosmetic_Item> itemCosmetics = new List<Cosmetic_Item>();
    public List<string> useStats = new List<string>();
    protected bool initialized;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Initialize(Item i, ENT_Player.Hand h)
    {
        item = i;
        hand = h;
        if (anim == null) anim = GetComponent<Animator>();
        if (interactionModules == null) interactionModules = new List<Item_InteractionModule>();
        if (itemCosmetics == null) itemCosmetics = new List<Cosmetic_Item>();
        if (useStats == null) useStats = new List<string>();
        initialized = true;
    }

    // The hand's fire button drives the item: press, hold, release.
    public virtual void Update()
    {
        if (!initialized || hand == null || !CanUse()) return;
        var b = InputManager.GetButton(hand.fireButton);
        if (b.Down) Use();
        if (b.Pressed) UseHold();
        if (b.Up) StopUse();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() { }

    protected bool CanUse()
    {
        if (Inventory.IsShowingInventory()) return false;
        var p = hand != null ? hand.GetPlayer() : ENT_Player.playerObject;
        return p == null || (!p.dead && !p.IsLocked());
    }

    public virtual void Use() { }
    public virtual void UseHold() { }
    public virtual void StopUse() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool CanDrop(bool throwItem) => true;

    public virtual void OnTryPocket() { }
    public virtual void OnDrop() { }
}
