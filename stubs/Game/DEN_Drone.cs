// Stand-in for the game: the drone, a flying machine that rams what it hunts.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[RequireComponent(typeof(Rigidbody), typeof(ObjectTagger))]
public class DEN_Drone : Denizen
{
    public enum AIStates { idle, hunting, Investigate, ACTION, ATTACK, attacking }

    [Serializable]
    public class Target
    {
        public Transform transform;
        public ObjectTagger tagger;
        public GameEntity entity;
        public bool isVisible;
        public Vector3 lastSighted;
        public float lastSightedTimer;
    }

    public AIStates aiState = AIStates.idle;
    public bool alwaysTargetPlayer;
    public bool lookForTarget = true;
    public string[] targetTags = { "player" };
    public float loseTargetTimer = 5f;
    public float speed = 5f;
    public float ramDistance = 1f;
    public float ramDamage = 2f;
    public float ramCooldown = 1.5f;
    private Target droneTarget = new Target();
    private float nextRam;

    public override void Awake()
    {
        base.Awake();
        droneTarget = new Target();
        GetComponent<ObjectTagger>()?.AddTag("denizen");
    }

    public Target GetTarget() => droneTarget;

    private void Update()
    {
        if (dead || disableAI) return;
        float dt = Time.deltaTime;
        var p = ENT_Player.playerObject;
        if (droneTarget.transform == null && p != null && !p.dead && (alwaysTargetPlayer || (lookForTarget && sight != null
            && sight.CanSeeTarget(transform.position, p.transform, sight.sightDistance, null, false, true))))
        {
            droneTarget.transform = p.transform;
            droneTarget.tagger = p.GetTagger();
            droneTarget.entity = p;
            droneTarget.lastSightedTimer = loseTargetTimer;
            aiState = AIStates.hunting;
        }
        var t = droneTarget.transform;
        if (t == null) { aiState = AIStates.idle; target = null; return; }
        droneTarget.isVisible = sight == null || sight.CanSeeTarget(transform.position, t, sight.sightDistance);
        if (droneTarget.isVisible) { droneTarget.lastSighted = t.position; droneTarget.lastSightedTimer = loseTargetTimer; }
        else droneTarget.lastSightedTimer -= dt;
        if (droneTarget.lastSightedTimer <= 0f && !alwaysTargetPlayer)
        {
            droneTarget.transform = null;
            aiState = AIStates.idle;
            target = null;
            return;
        }
        target = t;
        transform.position = Vector3.MoveTowards(transform.position, droneTarget.isVisible ? t.position : droneTarget.lastSighted, speed * dt);
        if (Vector3.Distance(transform.position, t.position) <= ramDistance && Time.time >= nextRam)
        {
            nextRam = Time.time + ramCooldown;
            aiState = AIStates.ATTACK;
            OnCollisionEnter(null);
        }
        else aiState = droneTarget.isVisible ? AIStates.ACTION : AIStates.Investigate;
    }

    // A ram: hurts what it struck (with no collision, its target).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnCollisionEnter(Collision collision)
    {
        if (dead) return;
        GameEntity e = null;
        if (collision != null && collision.gameObject != null) e = collision.gameObject.GetComponentInParent<GameEntity>();
        else if (droneTarget.entity != null) e = droneTarget.entity;
        if (e == null || e == this || e.dead) return;
        var info = Damageable.DamageInfo.CreateDamageInfo(ramDamage, "blunt");
        info.sourceEntity = this;
        info.position = transform.position;
        e.Damage(info);
    }
}
