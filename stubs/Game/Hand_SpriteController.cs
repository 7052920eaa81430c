// Stand-in for the game: draws the player's hand sprite on a held item.
using UnityEngine;

public class Hand_SpriteController : MonoBehaviour
{
    public SpriteRenderer spriteRenderer;
}
