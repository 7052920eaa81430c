// Stand-in for the game: the inventory bag's look (its colour).
using System.Runtime.CompilerServices;
using UnityEngine;

public class Bag_Handler : MonoBehaviour
{
    public Color bagColor = Color.white;
    public SpriteRenderer bagSprite;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBagColor(Color c)
    {
        bagColor = c;
        if (bagSprite != null) bagSprite.color = c;
    }
}
