// Stand-in for the game: one barnacle tongue: aims, reaches out, grabs, reels in, retracts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Barnacle_Tongue_Basic : Barnacle_Tongue_Core
{
    public Transform tongue;
    public List<UT_Damage> tongueDamage = new List<UT_Damage>();
    public ParticleSystem goopParticle;
    public Transform aimEye;
    public bool aimForPlayer = true;
    public bool onlyAimForEntity;
    public bool canReachForAir = true;
    public float grabRadius = 0.6f;

    [NonSerialized] private Barnacle_Tongue_Interface_Module_Basic module;
    private bool targetFound;
    private bool wanderTarget;
    private Vector3 aimPoint;
    private Vector3 aimTarget;
    private Vector3 reachVelocity;
    private TongueState state = TongueState.Idle;
    private float reachTime;
    private float retractTime;
    private float pullStrength;
    private float reelTimer;
    private GameEntity grabbedEntity;
    private Vector3 grabbedLocalPosition;
    private Vector3 reachPoint;
    private Vector3 targetPoint;
    private bool latched;
    private float aimTimer;

    // Callers test a tongue like an engine object: `if (!t)`, `x && x.tongue`.
    public static implicit operator bool(Barnacle_Tongue_Basic t) => !ReferenceEquals(t, null);

    public Barnacle_Tongue_Basic Copy()
    {
        var c = (Barnacle_Tongue_Basic)MemberwiseClone();
        c.tongueDamage = tongueDamage != null ? new List<UT_Damage>(tongueDamage) : new List<UT_Damage>();
        return c;
    }

    internal void SetModule(Barnacle_Tongue_Interface_Module_Basic m) { module = m; }

    public TongueState GetState() => state;
    public GameEntity GetGrabbed() => grabbedEntity;
    public bool HasLatched() => latched;
    public Vector3 GetReachPosition() => state == TongueState.Idle || state == TongueState.Aiming
        ? (tongue != null ? tongue.position : reachPoint) : reachPoint;

    // Bites when what it holds has been reeled up to the barnacle.
    public bool CanBite()
    {
        if (grabbedEntity == null || grabbedEntity.dead || tongue == null) return false;
        if (state != TongueState.Reeling && state != TongueState.Pulling) return false;
        var b = module != null ? module.GetBarnacle() : null;
        float reach = b != null ? b.attackDistance : 1.5f;
        return Vector3.Distance(grabbedEntity.transform.position, tongue.position) <= reach;
    }

    public void Extend()
    {
        if (tongue == null) return;
        state = TongueState.Reaching;
        latched = false;
        reachPoint = tongue.position;
        var dir = aimPoint - tongue.position;
        if (dir.sqrMagnitude < 1e-6f) dir = tongue.forward;
        reachVelocity = dir.normalized * (module != null ? module.tongueSpeed : 10f);
        targetPoint = aimPoint;
        float min = module != null ? module.tongueReachTimeMin : 1f, max = module != null ? module.tongueReachTimeMax : 2f;
        reachTime = UnityEngine.Random.Range(min, max);
    }

    public void Retract()
    {
        grabbedEntity = null;
        latched = false;
        targetFound = false;
        state = TongueState.Retracting;
        reelTimer = 0f;
    }

    internal void Tick(float dt)
    {
        if (tongue == null) return;
        switch (state)
        {
            case TongueState.Idle:
                if (retractTime > 0f) { retractTime -= dt; break; }
                // The pause after a retract is over: the tongue is home (Aiming), looking for something to reach for.
                state = TongueState.Aiming; aimTimer = 0.3f;
                FindTarget();
                break;
            case TongueState.Aiming:
                aimTimer -= dt;
                if (!targetFound) FindTarget();
                if (aimTimer <= 0f && targetFound) Extend();
                break;
            case TongueState.Reaching:
                if (!latched)
                {
                    var next = reachPoint + reachVelocity * dt;
                    if (Vector3.Distance(reachPoint, targetPoint) <= reachVelocity.magnitude * dt) { next = targetPoint; latched = true; }
                    reachPoint = next;
                    reachVelocity += Vector3.up * (module != null ? module.tongueGravity : 0f) * dt;
                }
                if (ScanForHitEntity()) break;
                reachTime -= dt;
                float scan = module != null ? module.scanDistance : 8f;
                if (reachTime <= 0f || Vector3.Distance(reachPoint, tongue.position) > scan * 1.5f) Retract();
                break;
            case TongueState.Reeling:
            case TongueState.Pulling:
                if (grabbedEntity == null || grabbedEntity.dead) { Retract(); break; }
                PullTarget();
                break;
            case TongueState.Retracting:
                float speed = module != null ? module.tongueRetractSpeed : 8f;
                reachPoint = Vector3.MoveTowards(reachPoint, tongue.position, speed * dt);
                if (Vector3.Distance(reachPoint, tongue.position) < 0.05f)
                {
                    state = TongueState.Idle;
                    retractTime = module != null ? module.tongueRetractTime : 1f;
                }
                break;
        }
        if (tongueDamage != null)
            foreach (var d in tongueDamage)
                if (d != null && d.maxHealth > 0f && d.health <= 0f && state != TongueState.Idle) { KillTongue(); d.health = d.maxHealth; break; }
    }

    // Looks for something to reach for: the player within scan distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FindTarget()
    {
        targetFound = false;
        wanderTarget = false;
        if (tongue == null || !aimForPlayer) return;
        var p = ENT_Player.playerObject;
        if (p == null || p.dead) return;
        if (CL_GameManager.noTarget) return;
        float scan = module != null ? module.scanDistance : 8f;
        if (Vector3.Distance(tongue.position, p.transform.position) > scan) return;
        aimTarget = p.transform.position;
        aimPoint = aimTarget;
        targetFound = true;
    }

    // Grabs an entity near the tongue's tip; true when it caught one.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ScanForHitEntity()
    {
        foreach (var e in GameEntity.entities)
        {
            if (e == null || e.dead || (module != null && e == module.GetBarnacle())) continue;
            if (onlyAimForEntity && !(e is ENT_Player)) continue;
            if (Vector3.Distance(e.transform.position, reachPoint) > grabRadius) continue;
            grabbedEntity = e;
            grabbedLocalPosition = e.transform.InverseTransformPoint(reachPoint);
            pullStrength = module != null ? module.pullStrength : 3f;
            reelTimer = 0f;
            state = TongueState.Reeling;
            return true;
        }
        return false;
    }

    // Reels what it holds in toward the barnacle.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PullTarget()
    {
        if (grabbedEntity == null || tongue == null) return;
        float rate = module != null ? module.tongueReelIncreaseRate : 0.5f;
        float strength = module != null ? module.pullStrength : pullStrength;
        reelTimer = Mathf.Min(1f, reelTimer + rate * Time.deltaTime);
        var t = grabbedEntity.transform;
        float reach = module != null && module.GetBarnacle() != null ? module.GetBarnacle().attackDistance : 1.5f;
        if (Vector3.Distance(t.position, tongue.position) > reach * 0.9f)
            t.position = Vector3.MoveTowards(t.position, tongue.position, strength * reelTimer * Time.deltaTime);
        reachPoint = t.TransformPoint(grabbedLocalPosition);
    }

    // The tongue was cut: it lets go and draws back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void KillTongue()
    {
        Retract();
        retractTime = (module != null ? module.tongueRetractTime : 1f) * 3f;
    }
}
