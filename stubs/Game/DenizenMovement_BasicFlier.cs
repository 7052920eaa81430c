// Stand-in for the game: a flying creature's movement (hover height, flight speed, crawling).
using System;
using UnityEngine;

/// <summary>
/// Flies straight at a goal raised by half of hoverDistance, unless crawling.
/// </summary>
[Serializable]
public class DenizenMovement_BasicFlier : DenizenMovementModule
{
    public float hoverDistance = 1.5f;
    public float flySpeed = 4f;
    public float flySpeedClamp = 6f;
    public float noiseIntensity = 0.5f;
    public float surfaceCheckDistance = 1f;
    public float surfaceProbeRadius = 0.3f;
    public bool isCrawling;

    public override void Move(Vector3 goal, float dt)
    {
        if (owner == null) return;
        var t = owner.transform;
        if (!isCrawling) goal += Vector3.up * hoverDistance * 0.5f;
        float speed = Mathf.Min(flySpeed, flySpeedClamp);
        t.position = Vector3.MoveTowards(t.position, goal, speed * dt);
    }
}
