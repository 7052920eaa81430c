// Stand-in for the game: a perk asset the player can hold (stackable).
using UnityEngine;

public class Perk : ScriptableObject
{
    public string id;
    public string title;
    public string description;
    public int stackAmount = 1;
    public int GetStackAmount() => stackAmount;
}
