// Stand-in for the game: a flying basic creature (flier movement).
using UnityEngine;

public class DEN_BasicDenizen_Flier : DEN_BasicDenizen
{
    public DEN_BasicDenizen_Flier()
    {
        movementModule = new DenizenMovement_BasicFlier();
    }
}
