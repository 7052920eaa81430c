// Stand-in for the game: a level zone that kills what enters it.
using UnityEngine;

public class ENV_KillBubble : MonoBehaviour
{
    public float radius = 2f;

    private void Update()
    {
        foreach (var e in GameEntity.entities.ToArray())
            if (e != null && !e.dead && Vector3.Distance(e.transform.position, transform.position) <= radius)
                e.Kill("killbubble");
    }
}
