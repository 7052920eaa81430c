// Stand-in for the game: a way a held item interacts with the world (plain data, held by the hand item).
using System;

[Serializable]
public class Item_InteractionModule
{
    public string interactorName = "";
    public virtual bool CanInteractWithInteractable(Interaction interaction) => interaction != null;
}
