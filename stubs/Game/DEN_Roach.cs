// Stand-in for the game: the roach, a small harmless creature worth coins when killed.
using System.Runtime.CompilerServices;
using UnityEngine;

[RequireComponent(typeof(Rigidbody), typeof(ObjectTagger))]
public class DEN_Roach : Denizen
{
    public bool active = true;
    public bool canSquish = true;
    public LayerMask worldMask = ~0;
    public float floorOffset = 0.05f;
    public int roachValue = 1;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo info = null)
    {
        if (dead) return;
        base.Kill(type, info);
    }
}
