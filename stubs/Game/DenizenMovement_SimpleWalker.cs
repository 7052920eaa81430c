// Stand-in for the game: a walking creature's movement (ground check, jumping, landing).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public class DenizenMovement_SimpleWalker : DenizenMovementModule
{
    public float jumpForce = 5f;
    public float groundedCheckDistance = 0.3f;
    public LayerMask worldMask = ~0;
    public bool allowGroundedRotation = true;
    public float lookYScaleMult = 1f;
    private bool isGrounded = true;
    private Vector3 groundedNormal = Vector3.up;
    private bool jumping;

    // The stand-in has no physics: a walker stands on the ground unless it jumped.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GroundedCheck()
    {
        bool grounded = !jumping;
        isGrounded = grounded;
        if (grounded) groundedNormal = Vector3.up;
        return grounded;
    }

    public void Jump() { jumping = true; isGrounded = false; }

    public void Land() { jumping = false; isGrounded = true; }

    public bool IsGrounded() => isGrounded;

    public override void Move(Vector3 goal, float dt)
    {
        GroundedCheck();
        if (owner == null) return;
        var t = owner.transform;
        var flat = new Vector3(goal.x, t.position.y, goal.z);
        t.position = Vector3.MoveTowards(t.position, flat, moveSpeed * dt);
    }
}
