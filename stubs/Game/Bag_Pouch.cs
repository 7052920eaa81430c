// Stand-in for the game: the look of one pouch on the inventory bag.
using UnityEngine;

public class Bag_Pouch : MonoBehaviour
{
    public SpriteRenderer pouchSpriteRenderer;
}
