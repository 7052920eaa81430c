// Stand-in for the game: takes over the player's camera for a scripted view, then gives it back.
using System.Runtime.CompilerServices;
using UnityEngine;

public class UT_CameraTakeover : MonoBehaviour
{
    public Transform cameraPoint;
    public bool isTakingOver;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TakeoverCamera() { isTakingOver = true; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EndTakeover() { isTakingOver = false; }
}
