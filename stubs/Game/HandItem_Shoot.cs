// Stand-in for the game: a gun in hand: ammo, shooting a projectile, recharging.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HandItem_Shoot : HandItem
{
    public GameObject projectile;
    public LayerMask aimMask = ~0;
    public float maxProjectileRange = 30f;
    public string rangeBuff = "addRange";
    public Transform tetherPosition;
    public UT_AudioClipHandler clipHandler;
    public float shootShake = 0.05f;
    public bool useAmmo = true;
    public string ammoTag = "ammo";
    public int maxAmmo = 1;
    public float shootDamage = 2f;
    private int ammo = 1;

    public override void Initialize(Item i, ENT_Player.Hand h)
    {
        base.Initialize(i, h);
        if (clipHandler == null) clipHandler = GetComponent<UT_AudioClipHandler>();
        int saved;
        if (i != null && int.TryParse(i.GetFirstDataStringByType("ammo"), out saved)) ammo = saved;
    }

    public int GetMaxAmmo() => maxAmmo;
    public int GetAmmo() => ammo;
    protected void SetAmmoTo(int a) { ammo = a; SaveAmmo(); }

    public void Recharge()
    {
        ammo = maxAmmo;
        SaveAmmo();
    }

    protected void SaveAmmo()
    {
        if (item == null) return;
        if (item.data == null) item.data = new System.Collections.Generic.List<Item.ItemData>();
        var d = item.data.Find(x => x != null && x.type == "ammo");
        if (d == null) item.data.Add(d = new Item.ItemData { type = "ammo" });
        d.data = ammo.ToString();
    }

    public override void Use() { StartShoot(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void StartShoot()
    {
        if (useAmmo && ammo <= 0) { if (clipHandler != null) clipHandler.PlaySound("item:empty"); return; }
        Shoot();
    }

    // Fires: ammo down, and the first creature along the camera's line within range is hurt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void Shoot()
    {
        if (useAmmo) { ammo--; SaveAmmo(); }
        if (clipHandler != null) clipHandler.PlaySound("item:shoot");
        var p = ENT_Player.playerObject;
        var from = p != null && p.camTransform != null ? p.camTransform : transform;
        if (Physics.Raycast(from.position, from.forward, out var hit, maxProjectileRange, aimMask, QueryTriggerInteraction.Ignore)
            && hit.collider != null)
        {
            var e = hit.collider.GetComponentInParent<GameEntity>();
            if (e != null && e != p && !e.dead)
            {
                var info = Damageable.DamageInfo.CreateDamageInfo(shootDamage, "gun", new System.Collections.Generic.List<string> { "gun" }, p);
                info.position = hit.point;
                e.Damage(info);
            }
        }
    }
}
