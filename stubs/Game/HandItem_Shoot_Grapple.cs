// Stand-in for the game: the grappling gun: shoots a piton on a wire and pulls the player to where it holds.
using System.Runtime.CompilerServices;
using UnityEngine;

public class HandItem_Shoot_Grapple : HandItem_Shoot
{
    public AudioSource grappleAudio;
    public float pullForce = 20f;
    private bool hooked;
    private Vector3 hookPoint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void StartShoot()
    {
        if (hooked) return;
        base.StartShoot();
    }

    // Fires the piton: where the camera's line meets something within range, it holds.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Shoot()
    {
        if (useAmmo) ammoDown();
        if (clipHandler != null) clipHandler.PlaySound("item:shoot");
        var p = ENT_Player.playerObject;
        var from = p != null && p.camTransform != null ? p.camTransform : transform;
        float range = maxProjectileRange + (p != null ? p.curBuffs.GetBuff(rangeBuff) : 0f);
        if (Physics.Raycast(from.position, from.forward, out var hit, range, aimMask, QueryTriggerInteraction.Ignore))
        {
            hooked = true;
            hookPoint = hit.point;
            if (clipHandler != null) clipHandler.PlaySound("grapple:latch");
            if (anim != null) anim.SetBool("Grappling", true);
        }
    }

    private void ammoDown() { var a = GetAmmo(); if (a > 0) SetAmmoTo(a - 1); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Update()
    {
        base.Update();
        if (!hooked || hand == null) return;
        var p = hand.GetPlayer() ?? ENT_Player.playerObject;
        if (p == null) return;
        if (!InputManager.GetButton(hand.fireButton).Pressed || Vector3.Distance(p.transform.position, hookPoint) < 1f)
        {
            LetGo();
            return;
        }
        p.AddForce((hookPoint - p.transform.position).normalized * pullForce * Time.deltaTime, "grapple");
    }

    private void LetGo()
    {
        hooked = false;
        if (clipHandler != null) clipHandler.PlaySound("grapple:letgo");
        if (anim != null) anim.SetBool("Grappling", false);
        Recharge();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDrop()
    {
        if (hooked) LetGo();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnDisable()
    {
        if (hooked) { hooked = false; Recharge(); }
    }
}
