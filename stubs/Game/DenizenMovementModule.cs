// Stand-in for the game: the base of a creature's movement module (moves the body toward a goal).
using System;
using UnityEngine;

[Serializable]
public class DenizenMovementModule
{
    public float moveSpeed = 3f;
    [NonSerialized] protected DEN_BasicDenizen owner;

    public virtual void Initialize(DEN_BasicDenizen d) { owner = d; }

    // A fresh copy for a new body (a prefab's module is not shared with its clones).
    public virtual DenizenMovementModule Copy() => (DenizenMovementModule)MemberwiseClone();

    // Plain movement: straight toward the goal at moveSpeed, no physics.
    public virtual void Move(Vector3 goal, float dt)
    {
        if (owner == null) return;
        var t = owner.transform;
        t.position = Vector3.MoveTowards(t.position, goal, moveSpeed * dt);
    }

    public virtual void Stop() { }
}
