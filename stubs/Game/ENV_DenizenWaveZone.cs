// Stand-in for the game: a level zone that releases a wave of creatures.
using System.Collections.Generic;
using UnityEngine;

public class ENV_DenizenWaveZone : MonoBehaviour
{
    public List<GameObject> denizens = new List<GameObject>();
}
