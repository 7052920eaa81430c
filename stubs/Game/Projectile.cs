// Stand-in for the game: a thrown or shot thing that flies straight and hurts the first creature it reaches.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Projectile : MonoBehaviour
{
    public LayerMask hitMask = ~0;
    public float speed = 30f;
    public float damage = 2f;
    public string damageType = "piercing";
    public List<string> damageTags = new List<string> { "piercing" };
    public float hitRadius = 0.5f;
    public float lifeTime = 5f;
    public GameEntity owner;
    private float age;

    protected virtual void Update()
    {
        float dt = Time.deltaTime;
        age += dt;
        if (age > lifeTime) { Destroy(gameObject); return; }
        transform.position += transform.forward * speed * dt;
        foreach (var e in GameEntity.entities)
        {
            if (e == null || e.dead || e == owner || e is DEN_DeathFloor) continue;
            if (Vector3.Distance(e.transform.position, transform.position) > hitRadius) continue;
            var info = Damageable.DamageInfo.CreateDamageInfo(damage, damageType, damageTags, owner);
            info.sourceObject = gameObject;
            info.position = transform.position;
            OnDamage(info);
            e.Damage(info);
            OnHit(e);
            return;
        }
    }

    protected virtual void OnHit(GameEntity e) { Destroy(gameObject); }

    // The damage the projectile is about to deal, before it is dealt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDamage(Damageable.DamageInfo damageInfo)
    {
        if (damageInfo != null && damageInfo.sourceObject == null) damageInfo.sourceObject = gameObject;
    }
}
