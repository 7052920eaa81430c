// Stand-in for the game: a trigger zone raising events when something enters or leaves it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class UT_TriggerZone : MonoBehaviour
{
    public UnityEvent<Transform> onEnter = new UnityEvent<Transform>();
    public UnityEvent<Transform> onExit = new UnityEvent<Transform>();
    public Vector3 size = Vector3.one * 2f;
    public bool playerOnly = true;
    private readonly HashSet<Transform> inside = new HashSet<Transform>();

    // Plain overlap test of the player (or any entity) against the zone's box.
    private void Update()
    {
        var b = new Bounds(transform.position, size);
        foreach (var e in GameEntity.entities.ToArray())
        {
            if (e == null || (playerOnly && !(e is ENT_Player))) continue;
            var t = e.transform;
            bool now = b.Contains(t.position);
            if (now && inside.Add(t)) onEnter.Invoke(t);
            else if (!now && inside.Remove(t)) onExit.Invoke(t);
        }
    }
}
