// Stand-in for the game: the hopper, a small jumping creature.
using System.Runtime.CompilerServices;
using UnityEngine;

public class DEN_Hopper : DEN_BasicDenizen
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return false;
        if (animator != null && !string.IsNullOrEmpty(animHurtTrigger)) animator.SetTrigger(animHurtTrigger);
        return base.Damage(info);
    }
}
