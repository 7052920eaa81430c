// Stand-in for the game: a creature's melee and charge attacks, with cooldowns.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Each Tick either moves an ongoing charge forward or, once the cooldown has passed, starts the
/// first active attack in list order whose range fits (or a Charge when forceCharge is set). A
/// Charge waits chargeAttackDelay, then dashes at chargeAttackBoost per second and hits on reaching
/// meleeAttackDistance; if it has not reached that distance one second after the wait ends, it
/// gives up. A Melee attack hits at once. Hit clears the charge and sets the cooldown.
/// </summary>
[Serializable]
public class DenizenAttackModule_Basic : DenizenAttackModule
{
    [Serializable]
    public class AttackClass
    {
        public enum AttackType { Melee, Charge }

        public bool active = true;
        public AttackType attackType = AttackType.Melee;
        public float attackCooldown = 1.5f;
        public float meleeAttackDistance = 1.5f;
        public float meleeAttackHitDamage = 1f;
        public float meleeAttackHitForce = 2f;
        public float attackLeapForce = 2f;
        public float chargeAttackBeginWait = 0.2f;
        public float chargeAttackDelay = 0.5f;
        public float chargeAttackBoost = 6f;
        public float chargeAttackDistance = 5f;
        public string chargeAnimationBool = "Charging";
        public string attackTypeTag = "piercing";
        public List<string> attackTaglist = new List<string> { "piercing" };
        public string attackHitSound = "";

        public AttackClass Copy()
        {
            var c = (AttackClass)MemberwiseClone();
            c.attackTaglist = attackTaglist != null ? new List<string>(attackTaglist) : null;
            return c;
        }
    }

    public List<AttackClass> attacks = new List<AttackClass> { new AttackClass() };
    private float attackCooldownTime;
    private AttackClass charging;
    private float chargeStart;
    private bool forceCharge;

    public override DenizenAttackModule Copy()
    {
        var c = (DenizenAttackModule_Basic)MemberwiseClone();
        c.attacks = new List<AttackClass>();
        if (attacks != null) foreach (var a in attacks) c.attacks.Add(a?.Copy());
        return c;
    }

    public void ForceChargeAttack(bool force) { forceCharge = force; }

    public override void StopAllAttacks()
    {
        charging = null;
        forceCharge = false;
        if (owner != null && owner.animator != null) owner.animator.SetBool("Charging", false);
    }

    // Plain attacks: a melee hit when close; a charge (wind-up, then a dash and a hit) when in reach.
    public override void Tick(Transform target, float dt)
    {
        if (owner == null || target == null || attacks == null) return;
        float dist = Vector3.Distance(owner.transform.position, target.position);
        if (charging != null)
        {
            if (Time.time - chargeStart < charging.chargeAttackDelay) return;
            owner.transform.position = Vector3.MoveTowards(owner.transform.position, target.position,
                charging.chargeAttackBoost * dt);
            if (Vector3.Distance(owner.transform.position, target.position) <= charging.meleeAttackDistance)
                Hit(target, charging);
            else if (Time.time - chargeStart > charging.chargeAttackDelay + 1f) charging = null;
            return;
        }
        if (Time.time < attackCooldownTime) return;
        foreach (var a in attacks)
        {
            if (a == null || !a.active) continue;
            if (a.attackType == AttackClass.AttackType.Charge && (forceCharge || dist <= a.chargeAttackDistance))
            {
                charging = a;
                chargeStart = Time.time;
                forceCharge = false;
                if (owner.animator != null) owner.animator.SetBool(a.chargeAnimationBool, true);
                return;
            }
            if (a.attackType == AttackClass.AttackType.Melee && dist <= a.meleeAttackDistance)
            {
                Hit(target, a);
                return;
            }
        }
    }

    private void Hit(Transform target, AttackClass a)
    {
        charging = null;
        attackCooldownTime = Time.time + a.attackCooldown;
        if (owner.animator != null) owner.animator.SetBool(a.chargeAnimationBool, false);
        var e = target.GetComponentInParent<GameEntity>();
        if (e == null || e.dead) return;
        var info = Damageable.DamageInfo.CreateDamageInfo(a.meleeAttackHitDamage, a.attackTypeTag, a.attackTaglist, owner);
        info.position = target.position;
        e.Damage(info);
        e.AddForce((target.position - owner.transform.position).normalized * a.meleeAttackHitForce, "denizen");
    }
}
