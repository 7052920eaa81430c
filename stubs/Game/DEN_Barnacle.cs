// Stand-in for the game: the barnacle, a ceiling creature that catches things with its tongues and bites them.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[RequireComponent(typeof(ObjectTagger))]
public class DEN_Barnacle : Denizen
{
    public Barnacle_Tongue_Interface_Module tongueInterface = new Barnacle_Tongue_Interface_Module_Basic();
    public float attackDistance = 1.5f;
    public float damage = 2f;
    public bool dropOnDamage = true;
    public List<string> vomitTags = new List<string>();
    public Transform geo;
    public int defaultTongues = 1;
    private bool eating;
    private bool hasVomited;

    public override void Awake()
    {
        base.Awake();
        if (geo == null) geo = transform;
        GetComponent<ObjectTagger>()?.AddTag("denizen");
        if (tongueInterface is Barnacle_Tongue_Interface_Module_Basic basic)
        {
            // Tongues pointing into another body (a prefab's) are found again in this one by path; none: one is made.
            foreach (var t in basic.tongues)
            {
                if (t == null || t.tongue == null || t.tongue.IsChildOf(transform)) continue;
                t.tongue = FindSame(t.tongue);
                t.tongueDamage = new List<UT_Damage>();
                if (t.tongue != null && t.tongue.childCount > 0)
                    t.tongueDamage.Add(t.tongue.GetChild(0).GetComponent<UT_Damage>());
            }
            basic.tongues.RemoveAll(t => t == null || t.tongue == null);
            for (int i = basic.tongues.Count; i < defaultTongues; i++) basic.tongues.Add(MakeTongue(i));
        }
        tongueInterface?.Initialize(this);
    }

    private Transform FindSame(Transform other)
    {
        var path = new List<string>();
        for (var x = other; x != null && x.parent != null; x = x.parent) path.Insert(0, x.name);
        for (int start = 0; start < path.Count; start++)
        {
            var found = transform.Find(string.Join("/", path.GetRange(start, path.Count - start)));
            if (found != null) return found;
        }
        return null;
    }

    private Barnacle_Tongue_Basic MakeTongue(int i)
    {
        var root = new GameObject("Tongue" + i);
        root.transform.SetParent(transform, false);
        root.transform.localPosition = Vector3.zero;
        root.transform.localRotation = Quaternion.LookRotation(Vector3.down);
        var tip = new GameObject("TongueBase");
        tip.transform.SetParent(root.transform, false);
        var dmg = tip.AddComponent<UT_Damage>();
        return new Barnacle_Tongue_Basic { tongue = root.transform, tongueDamage = new List<UT_Damage> { dmg } };
    }

    private void Update()
    {
        if (dead || disableAI) return;
        tongueInterface?.Tick(Time.deltaTime);
    }

    // After the tongues moved: the eating state settles.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        if (eating && tongueInterface is Barnacle_Tongue_Interface_Module_Basic basic)
        {
            bool holding = false;
            foreach (var t in basic.tongues) if (t != null && t.GetGrabbed() != null) holding = true;
            if (!holding) eating = false;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool Damage(Damageable.DamageInfo info)
    {
        if (dead || info == null) return false;
        if (dropOnDamage) ReleaseGrapple();
        clipHandler?.PlaySound("barnacle:hurt");
        return base.Damage(info);
    }

    public override void Kill(string type, Damageable.DamageInfo damageInfo = null)
    {
        if (dead) return;
        ReleaseGrapple();
        base.Kill(type, damageInfo);
    }

    public void ReleaseGrapple()
    {
        tongueInterface?.ReleaseAll();
        eating = false;
    }

    public void Vomit()
    {
        hasVomited = true;
        eating = false;
        clipHandler?.PlaySound("barnacle:burp");
    }

    public void SetHasVomited(bool v) { hasVomited = v; }
    internal void SetEating(bool e) { eating = e; }
    public bool IsEating() => eating;
}
