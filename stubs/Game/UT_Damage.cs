// Stand-in for the game: a damageable part (e.g. a barnacle tongue) with its own health.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class UT_Damage : Damageable
{
    public float health = 3f;
    public float maxHealth = 3f;
    public UnityEvent onDeath = new UnityEvent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Damage(Damageable.DamageInfo info)
    {
        if (info == null || health <= 0f) return false;
        health -= info.amount;
        if (health <= 0f) { health = 0f; onDeath?.Invoke(); }
        return true;
    }

    public bool Damage(float amount, string type) => Damage(Damageable.DamageInfo.CreateDamageInfo(amount, type));
}
