// Stand-in for the game: the grappling gun's piton on its wire.
using UnityEngine;

public class Projectile_Grapple : Projectile
{
    public GameObject hookMesh;
    public GameObject hookHandleObject;
}
