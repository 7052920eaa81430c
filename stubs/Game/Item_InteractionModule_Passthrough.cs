// Stand-in for the game: an interaction module that lets the hand grab through the held item.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Item_InteractionModule_Passthrough : Item_InteractionModule
{
    public string interactionTag = "";
    public Sprite interactionSprite;
    public string interactData = "";
    public bool canFocusFastInteract = true;
    public ENT_Player.InteractType interactionType = ENT_Player.InteractType.NONE;
    public List<string> requiredTags = new List<string>();
    public bool allowGrabMemory = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CanInteractWithInteractable(Interaction interaction)
    {
        if (interaction == null) return false;
        if (requiredTags == null || requiredTags.Count == 0) return true;
        var item = interaction.curhand != null ? interaction.curhand.GetHandItem() : null;
        if (item == null || item.item == null) return false;
        foreach (var t in requiredTags) if (item.item.HasTag(t)) return true;
        return false;
    }
}
