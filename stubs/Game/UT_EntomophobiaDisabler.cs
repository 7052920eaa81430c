// Stand-in for the game: hides bug looks when the player asked for fewer bugs (entomophobia setting).
using UnityEngine;

public class UT_EntomophobiaDisabler : MonoBehaviour
{
    public GameObject[] hideWhenOn = new GameObject[0];
}
