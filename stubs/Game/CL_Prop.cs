// Stand-in for the game: a physics prop (barrel, crate) that can be held, hurt and broken.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class CL_Prop : GameEntity
{
    public float holdDistance = 1.5f;
    public bool canInteract = true;
    public List<string> effects = new List<string>();

    public bool HasEffect(string effect) => effects != null && effects.Contains(effect);
    public void AddEffect(string effect) { if (effects != null && !effects.Contains(effect)) effects.Add(effect); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return false;
        return base.Damage(info);
    }

    // Broken: an explosive prop explodes, then the prop goes.
    public override void Kill(string type, Damageable.DamageInfo damageInfo = null)
    {
        if (dead) return;
        base.Kill(type, damageInfo);
        foreach (var x in GetComponentsInChildren<UT_Explosion>(true)) x.Explode();
        Destroy(gameObject);
    }
}
