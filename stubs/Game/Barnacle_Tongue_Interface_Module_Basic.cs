// Stand-in for the game: a barnacle's tongues and their shared settings (speeds, reach times, pull, scan, masks).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class Barnacle_Tongue_Interface_Module_Basic : Barnacle_Tongue_Interface_Module
{
    public List<Barnacle_Tongue_Basic> tongues = new List<Barnacle_Tongue_Basic>();
    public float tongueSpeed = 12f;
    public float tongueRetractSpeed = 8f;
    public float tongueRetractTime = 1f;
    public float tongueReachTimeMin = 1f;
    public float tongueReachTimeMax = 2f;
    public float tongueReelIncreaseRate = 0.5f;
    public float tongueGravity = -0.5f;
    public float pullStrength = 3f;
    public float scanDistance = 8f;
    public float biteInterval = 1f;
    public LayerMask hitMask = ~0;
    public LayerMask playerMask = ~0;
    [NonSerialized] private float biteTimer;

    public override Barnacle_Tongue_Interface_Module Copy()
    {
        var c = (Barnacle_Tongue_Interface_Module_Basic)MemberwiseClone();
        c.tongues = new List<Barnacle_Tongue_Basic>();
        if (tongues != null) foreach (var t in tongues) c.tongues.Add(t?.Copy());
        return c;
    }

    public override void Initialize(DEN_Barnacle b)
    {
        base.Initialize(b);
        if (tongues != null) foreach (var t in tongues) t?.SetModule(this);
    }

    public override void Tick(float dt)
    {
        if (tongues == null) return;
        foreach (var t in tongues.ToArray())
        {
            if (t == null) continue;
            t.SetModule(this);
            t.Tick(dt);
        }
        biteTimer -= dt;
        if (biteTimer <= 0f)
        {
            foreach (var t in tongues)
                if (t != null && t.GetGrabbed() != null && t.CanBite()) { HurtHeld(); biteTimer = biteInterval; break; }
        }
    }

    // Bites one held thing: the barnacle's damage, or spits out what it won't eat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HurtHeld()
    {
        if (barnacle == null || tongues == null) return;
        foreach (var t in tongues)
        {
            var held = t?.GetGrabbed();
            if (held == null) continue;
            if (held == barnacle) { t.Retract(); break; }
            if (!t.CanBite()) continue;
            var tagger = held.GetTagger();
            if (barnacle.vomitTags != null && tagger != null && tagger.HasTagInList(barnacle.vomitTags.ToArray()) || held.maxHealth == 0f)
            {
                t.Retract();
                barnacle.Vomit();
                break;
            }
            var bite = Damageable.DamageInfo.CreateDamageInfo(barnacle.damage, "barnacle");
            bite.sourceEntity = barnacle;
            bite.position = barnacle.transform.position;
            if (held.Damage(bite)) barnacle.SetHasVomited(false);
            barnacle.SetEating(true);
            break;
        }
    }

    public override void ReleaseAll()
    {
        if (tongues != null) foreach (var t in tongues) if (t != null && t.GetGrabbed() != null) t.Retract();
    }
}
