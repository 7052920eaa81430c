// Stand-in for the game: a surface the player can grab and hang from.
using UnityEngine;

public class CL_Handhold : MonoBehaviour
{
    public bool canGrab = true;
}
