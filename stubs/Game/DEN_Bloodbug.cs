// Stand-in for the game: the bloodbug, a flying biter (a basic flier) that hunts what it sees and remembers it a while.
using System;
using System.Collections.Generic;
using UnityEngine;

public class DEN_Bloodbug : DEN_BasicDenizen_Flier
{
    public enum AIStates { idle, hunting, attacking, InvestigateLastSeenPosition }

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
    public string[] targetTags = { "player" };
    public float sightDistance = 20f;
    public float loseTargetTimer = 5f;
    private Target bloodbugTarget = new Target();

    public DEN_Bloodbug()
    {
        // A bite up close and a dash from further away.
        attackModule = new DenizenAttackModule_Basic
        {
            attacks = new List<DenizenAttackModule_Basic.AttackClass>
            {
                new DenizenAttackModule_Basic.AttackClass
                {
                    attackType = DenizenAttackModule_Basic.AttackClass.AttackType.Charge,
                    meleeAttackDistance = 1f, meleeAttackHitDamage = 1f, chargeAttackDistance = 6f, chargeAttackBoost = 8f,
                },
            },
        };
    }

    public override void Awake()
    {
        base.Awake();
        if (bloodbugTarget == null) bloodbugTarget = new Target();
    }

    public bool CanSeeTarget(Transform t, float distance)
        => t != null && Vector3.Distance(transform.position, t.position) <= distance;

    // Its own target record: set when the player is seen (or always), kept while remembered.
    protected override Transform FindTarget()
    {
        float dt = Time.deltaTime;
        var p = ENT_Player.playerObject;
        var bt = bloodbugTarget;
        if (bt.transform == null && p != null && !p.dead
            && !CL_GameManager.noTarget
            && (alwaysTargetPlayer || (CanSeeTarget(p.transform, sightDistance)
                && p.GetTagger() != null && p.GetTagger().HasTagInList(targetTags))))
        {
            bt.transform = p.transform;
            bt.tagger = p.GetTagger();
            bt.entity = p;
            bt.lastSightedTimer = loseTargetTimer;
        }
        var t = bt.transform;
        if (t == null || (bt.entity != null && bt.entity.dead)) { bt.transform = null; aiState = AIStates.idle; return null; }
        bt.isVisible = CanSeeTarget(t, sightDistance);
        if (bt.isVisible) { bt.lastSighted = t.position; bt.lastSightedTimer = Mathf.Max(bt.lastSightedTimer, loseTargetTimer); }
        else bt.lastSightedTimer -= dt;
        if (bt.lastSightedTimer <= 0f && !alwaysTargetPlayer) { bt.transform = null; aiState = AIStates.idle; return null; }
        aiState = bt.isVisible ? AIStates.hunting : AIStates.InvestigateLastSeenPosition;
        return t;
    }
}
