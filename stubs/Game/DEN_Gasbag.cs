// Stand-in for the game: the gasbag, a floating creature that drifts to the player and bursts.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Once the player comes within sightDistance, the gasbag stays alerted and flies straight at them.
/// Within explodeDistance it calls Kill, which damages a player inside explodeRadius, spawns
/// destroyObject and destroys itself.
/// </summary>
[RequireComponent(typeof(Rigidbody), typeof(ObjectTagger))]
public class DEN_Gasbag : Denizen
{
    public float speed = 2f;
    public float sightDistance = 20f;
    public float explodeDistance = 1.5f;
    public float explodeRadius = 3f;
    public float explodeDamage = 3f;
    public GameObject destroyObject;
    private bool alerted;

    public override void Awake()
    {
        base.Awake();
        GetComponent<ObjectTagger>()?.AddTag("denizen");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        alerted = false;
    }

    private void Update()
    {
        if (dead || disableAI) return;
        var p = ENT_Player.playerObject;
        if (p == null || p.dead) return;
        float dist = Vector3.Distance(transform.position, p.transform.position);
        if (dist > sightDistance && !alerted) return;
        if (!alerted) { alerted = true; clipHandler?.PlaySound("gasbag:alert"); }
        target = p.transform;
        transform.position = Vector3.MoveTowards(transform.position, p.transform.position, speed * Time.deltaTime);
        if (dist <= explodeDistance) Kill("explosion");
    }

    // Bursts: hurts the player within reach, leaves its death puff, and is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo damageInfo = null)
    {
        if (dead) return;
        base.Kill(type, damageInfo);
        var p = ENT_Player.playerObject;
        if (p != null && !p.dead && Vector3.Distance(transform.position, p.transform.position) <= explodeRadius)
        {
            var info = Damageable.DamageInfo.CreateDamageInfo(explodeDamage, "explosion");
            info.position = transform.position;
            info.sourceEntity = this;
            p.Damage(info);
        }
        if (destroyObject != null) Instantiate(destroyObject, transform.position, transform.rotation, transform.parent);
        Destroy(gameObject);
    }
}
