// Stand-in for the game: a thrown rebar that flies, hurts, then can be picked up again.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile_ReturnRebar : Projectile
{
    public bool returning;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDamage(Damageable.DamageInfo damageInfo)
    {
        if (damageInfo == null) return;
        if (damageInfo.sourceObject == null) damageInfo.sourceObject = gameObject;
        if (damageInfo.tags != null && !damageInfo.tags.Contains("rebar")) damageInfo.tags.Add("rebar");
    }

    protected override void OnHit(GameEntity e) { speed = 0f; returning = true; }
}
