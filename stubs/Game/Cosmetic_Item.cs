// Stand-in for the game: a cosmetic look for an item (skin).
using UnityEngine;

public class Cosmetic_Item : ScriptableObject
{
    public string cosmeticId = "";
    public string itemId = "";
    public Sprite sprite;
    public Material material;
}
