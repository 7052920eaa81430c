// Stand-in for the game: the base of every living thing (health, Damage, Kill).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GameEntity : MonoBehaviour
{
    public static List<GameEntity> entities = new List<GameEntity>();

    public string entityPrefabID;
    public float health = 10f;
    public float maxHealth = 10f;
    public bool dead;
    public GameObject gibAsset;
    public Action<GameEntity> _OnDeath;
    public Action<Damageable.DamageInfo> _OnDamage;
    public List<Damageable.DamageEffect> damageEffects = new List<Damageable.DamageEffect>();
    protected Vector3 force;

    public virtual void Awake() { if (!entities.Contains(this)) entities.Add(this); }
    public virtual void OnDestroy() { entities.Remove(this); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual Damageable.DamageInfo ProcessDamageInfo(Damageable.DamageInfo info) => info;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual bool Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return false;
        info = ProcessDamageInfo(info);
        float mult = 1f;
        if (damageEffects != null)
            foreach (var e in damageEffects)
                if (e != null && e.HasTag(info.tags)) { mult = e.damageMultiplier; e.damageEvent?.Invoke(); break; }
        health -= info.amount * mult;
        _OnDamage?.Invoke(info);
        if (health <= 0f) Kill(info.type, info);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Kill(string type, Damageable.DamageInfo damageInfo = null)
    {
        if (dead) return;
        dead = true;
        health = 0f;
        _OnDeath?.Invoke(this);
    }

    public virtual void AddForce(Vector3 v, string source = "") { force += v; }
    public virtual void SetForce(Vector3 v) { force = v; }
    public virtual bool IsInWater() => false;
    public virtual ObjectTagger GetTagger() => GetComponent<ObjectTagger>();
}
