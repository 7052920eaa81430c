// Stand-in for the game: an explosion: hurts every entity within its reach, less with distance.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class UT_Explosion : MonoBehaviour
{
    [Serializable]
    public class ExplosionEffect
    {
        public float damage = 5f;
        public AnimationCurve damageCurve;
        public float distance = 4f;
        public List<string> hitTags = new List<string>();
    }

    public List<ExplosionEffect> effects = new List<ExplosionEffect> { new ExplosionEffect() };
    public float damageMult = 1f;
    public float maxDistance = 4f;
    public string damageType = "explosion";
    public List<string> damageTags = new List<string> { "explosion" };
    public bool explodeOnStart;

    private void Start() { if (explodeOnStart) Explode(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        Vector3 at = transform.position;
        foreach (var e in GameEntity.entities.ToArray())
        {
            if (e == null || e.dead || e is DEN_DeathFloor) continue;
            float d = Vector3.Distance(at, e.transform.position);
            if (d > maxDistance) continue;
            var tagger = e.GetComponentInChildren<ObjectTagger>();
            ExplosionEffect fx = null;
            if (effects != null)
                foreach (var x in effects)
                    if (x != null && (tagger == null || x.hitTags == null || x.hitTags.Count == 0 || tagger.HasTagInList(x.hitTags.ToArray()))) { fx = x; break; }
            if (fx == null || fx.distance <= 0f || d > fx.distance) continue;
            float amount = fx.damage * (fx.damageCurve != null ? fx.damageCurve.Evaluate(d / fx.distance) : 1f - d / fx.distance) * damageMult;
            if (amount <= 0f) continue;
            var info = Damageable.DamageInfo.CreateDamageInfo(amount, damageType, damageTags, null);
            info.position = at;
            info.sourceObject = gameObject;
            e.Damage(info);
        }
    }
}
