// Stand-in for the game: the common walking/flying creature (AI states, movement and attack modules).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using DarkMachine.AI;
using UnityEngine;

[RequireComponent(typeof(Rigidbody), typeof(ObjectTagger))]
public class DEN_BasicDenizen : Denizen
{
    public bool active = true;
    public DenizenMovementModule movementModule = new DenizenMovement_SimpleWalker();
    public DenizenAttackModule attackModule = new DenizenAttackModule_Basic();
    public List<AIStateComponent> aiStateComponents = new List<AIStateComponent>
    {
        new AIC_SimpleCreature_Wander(), new AIC_SimpleCreature_Hunt()
    };
    public Animator animator;
    public string animWalkingBool = "Walking";
    public string animGroundedBool = "Grounded";
    public int animDieLayer = 1;
    public string animDieTrigger = "Die";
    public string animHurtTrigger = "Hurt";
    public string changeLayerOnDeath = "";
    public string barkSoundID = "bark";
    public string hurtSoundID = "hurt";
    public string dieSoundID = "die";
    public float speed = 3f;

    public override void Awake()
    {
        base.Awake();
        movementModule?.Initialize(this);
        attackModule?.Initialize(this);
        if (animator == null) animator = GetComponentInChildren<Animator>();
        GetComponent<ObjectTagger>()?.AddTag("denizen");
        ChangeState("wander");
    }

    public override void ChangeState(string state)
    {
        if (currentState != null && currentState.name == state) return;
        AIStateComponent next = null;
        if (aiStateComponents != null)
            foreach (var s in aiStateComponents) if (s != null && s.name == state) { next = s; break; }
        if (next == null) { base.ChangeState(state); return; }
        currentState?.OnExit(this);
        currentState = next;
        currentState.OnEnter(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void AddForce(Vector3 v, string source = "")
    {
        base.AddForce(v, source);
        if (!dead) transform.position += v * 0.05f;
    }

    public virtual void Update()
    {
        if (dead || !active || disableAI) return;
        float dt = Time.deltaTime;
        sight?.Tick(dt);
        target = FindTarget();
        if (currentState != null)
        {
            var next = currentState.Tick(this, dt);
            if (next != null) ChangeState(next);
        }
        if (target == null) { movementModule?.Stop(); return; }
        var hunt = currentState as AIC_SimpleCreature_Hunt;
        float hold = hunt != null ? hunt.huntHoldDistance : 0f;
        if (Vector3.Distance(transform.position, target.position) > hold)
            movementModule?.Move(target.position, dt);
        attackModule?.Tick(target, dt);
    }

    // The target: the one set on the target component, else the player when seen or remembered.
    protected virtual Transform FindTarget()
    {
        var set = targetComponent?.target?.targetTransform;
        if (set != null) return set;
        var remembered = sight?.GetVisibleTarget();
        if (remembered != null) return remembered;
        var p = ENT_Player.playerObject;
        if (p == null || p.dead || sight == null) return null;
        if (CL_GameManager.noTarget) return null;
        if (sight.CanSeeTarget(transform.position, p.transform, sight.sightDistance)) return p.transform;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Kill(string type, Damageable.DamageInfo damageInfo = null)
    {
        if (dead) return;
        attackModule?.StopAllAttacks();
        if (animator != null && !string.IsNullOrEmpty(animDieTrigger)) animator.SetTrigger(animDieTrigger);
        base.Kill(type, damageInfo);
    }
}
