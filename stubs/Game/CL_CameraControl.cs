// Stand-in for the game: the player camera's effects; shakes are static delegates anyone may call.
using System;
using UnityEngine;

public class CL_CameraControl : MonoBehaviour
{
    public static float lastShake;
    public static Action<float> Shake = amount => { lastShake = Mathf.Max(lastShake, amount); };
    public static Action<Vector3, float, float> ShakeAtPosition = (position, amount, distance) =>
    {
        var p = ENT_Player.playerObject;
        float d = p != null ? Vector3.Distance(p.transform.position, position) : 0f;
        if (distance <= 0f || d <= distance) Shake(amount * (distance > 0f ? 1f - d / distance : 1f));
    };

    private void Update() { lastShake = Mathf.Max(0f, lastShake - Time.deltaTime); }
}
