// Stand-in for the game: the sway and shake of a held item in view.
using UnityEngine;

public class ViewSway : MonoBehaviour
{
    public Vector3 targetOffset;
    public bool changeInitialScale;
    public float scale = 1f;
    private float shake;

    public void Shake(float amount) { shake = Mathf.Max(shake, amount); }
    public float GetShake() => shake;

    private void Update()
    {
        if (shake > 0f) shake = Mathf.Max(0f, shake - Time.deltaTime);
    }
}
