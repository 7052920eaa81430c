// Stand-in for the game: a melee weapon in hand: swings (and charged swings), a hit in front of the camera.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class HandItem_Melee : HandItem
{
    [Serializable]
    public class HammerHitEffect
    {
        public string tag = "";
        public GameObject hitEffect;
        public string hitAudioSet = "";
    }

    public bool canCharge = true;
    public float range = 2.5f;
    public float damage = 1f;
    public float chargeAttackDamage = 3f;
    public float minimumChargeAttackTime = 0.6f;
    public float swingDelay = 0.15f;
    public float swingCooldown = 0.5f;
    public string chargeStartAudioName = "charge";
    public string damageType = "Melee";
    public List<string> damageTags = new List<string> { "Melee" };
    public List<HammerHitEffect> hitEffects = new List<HammerHitEffect>();
    public bool banHammer;
    public LayerMask hitMask = ~0;
    public UT_AudioClipHandler aud;

    private float timeSinceLastSwing = 99f;
    private bool isCharging;
    private float chargeStartTime;
    private bool hasHit;
    private bool hasChargedEnough;
    private bool hasPlayedChargeStartAudio;
    private RaycastHit hit;
    private bool isChargedAttack;
    private ObjectTagger hitTagger;
    private bool swinging;
    private float swingTimer;

    public override void Initialize(Item i, ENT_Player.Hand h)
    {
        base.Initialize(i, h);
        if (aud == null) aud = GetComponent<UT_AudioClipHandler>();
    }

    public override void Use()
    {
        if (timeSinceLastSwing < swingCooldown || swinging) return;
        if (canCharge)
        {
            isCharging = true;
            chargeStartTime = Time.time;
            hasChargedEnough = false;
            hasPlayedChargeStartAudio = false;
            if (anim != null) anim.SetBool("Charging", true);
        }
        else StartUse(false);
    }

    public override void StopUse()
    {
        if (!isCharging) return;
        isCharging = false;
        if (anim != null) anim.SetBool("Charging", false);
        StartUse(hasChargedEnough);
    }

    // A swing starts; its hit lands a moment later (Update).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartUse(bool charged)
    {
        isChargedAttack = charged;
        hasHit = false;
        timeSinceLastSwing = 0f;
        swinging = true;
        swingTimer = swingDelay;
        if (anim != null) anim.SetTrigger(charged ? "SwingCharged" : "Swing");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        float dt = Time.deltaTime;
        timeSinceLastSwing += dt;
        if (isCharging)
        {
            float held = Time.time - chargeStartTime;
            if (!hasPlayedChargeStartAudio && held > 0.1f)
            {
                hasPlayedChargeStartAudio = true;
                if (aud != null) aud.PlaySound(chargeStartAudioName);
            }
            if (held >= minimumChargeAttackTime) hasChargedEnough = true;
        }
        if (swinging)
        {
            swingTimer -= dt;
            if (swingTimer <= 0f)
            {
                swinging = false;
                Aim();
                Hit();
            }
        }
    }

    // What the swing meets: a ray from the camera.
    private void Aim()
    {
        var p = ENT_Player.playerObject;
        var from = p != null && p.camTransform != null ? p.camTransform : transform;
        hasHit = Physics.Raycast(from.position, from.forward, out hit, range, hitMask, QueryTriggerInteraction.Ignore);
        hitTagger = hasHit && hit.collider != null ? hit.collider.GetComponentInParent<ObjectTagger>() : null;
    }

    // The swing lands: damage to what was hit, else to the nearest creature in front within reach.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit()
    {
        var p = ENT_Player.playerObject;
        GameEntity target = null;
        Vector3 at = transform.position;
        if (hasHit && hit.collider != null)
        {
            var hb = hit.collider.GetComponent<Hitbox>();
            target = hb != null ? hb.GetGameEntity() : hit.collider.GetComponentInParent<GameEntity>();
            at = hit.point;
        }
        if (target == null && p != null)
        {
            var from = p.camTransform != null ? p.camTransform : p.transform;
            float best = float.MaxValue;
            foreach (var e in GameEntity.entities)
            {
                if (e == null || e.dead || e == p || e is DEN_DeathFloor) continue;
                var to = e.transform.position - from.position;
                float d = to.magnitude;
                if (d > range + 0.5f || d >= best) continue;
                if (d > 0.01f && Vector3.Dot(to / d, from.forward) < 0.3f) continue;
                best = d;
                target = e;
                at = e.transform.position;
            }
        }
        if (target == null || target.dead || target == p) return;
        float amount = isChargedAttack ? chargeAttackDamage : damage;
        var info = Damageable.DamageInfo.CreateDamageInfo(amount, damageType, damageTags, p);
        info.position = at;
        info.sourceObject = gameObject;
        target.Damage(info);
        if (aud != null) aud.PlaySound("hit");
    }
}
