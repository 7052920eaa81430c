// Stand-in for the game: a lever or wheel turned while held; reports its angle as a value.
using System;
using UnityEngine;
using UnityEngine.Events;

public class CL_HoldLever : CL_HoldButton
{
    [Serializable]
    public class SnapPoint
    {
        public float angle;
        public AudioClip enterSound;
        public UnityEvent enterEvent = new UnityEvent();
    }

    public SnapPoint[] snapPoints = new SnapPoint[0];
    public float minAngle = 0f;
    public float maxAngle = 90f;
    public float maxDegreesPerSecond = 180f;
    public float smoothing = 8f;
    public float angleOutputLow = 0f;
    public float angleOutputHigh = 1f;
    public bool useSnapping;
    public bool moveToSnapPositionWhenNotHeld;
    public UnityEvent<float> angleOutput = new UnityEvent<float>();
    private float currentAngle;
    private float targetAngle;
    private float lastAngle;
    private float angleVelocity;
    private float accumulatedAngle;

    // Stand-in only: the angle the holding hand turns it toward.
    public void TurnTo(float angle) { targetAngle = Mathf.Clamp(angle, minAngle, maxAngle); }
    public float GetAngle() => currentAngle;

    private void Update()
    {
        if (!IsHeld() && moveToSnapPositionWhenNotHeld && useSnapping && snapPoints != null && snapPoints.Length > 0)
        {
            var best = snapPoints[0];
            foreach (var s in snapPoints) if (s != null && Mathf.Abs(s.angle - currentAngle) < Mathf.Abs(best.angle - currentAngle)) best = s;
            targetAngle = best.angle;
        }
        if (locked) return;
        lastAngle = currentAngle;
        currentAngle = Mathf.MoveTowards(currentAngle, targetAngle, maxDegreesPerSecond * Time.deltaTime);
        float step = currentAngle - lastAngle;
        angleVelocity = Time.deltaTime > 0f ? step / Time.deltaTime : 0f;
        accumulatedAngle += Mathf.Abs(step);
        if (Mathf.Abs(step) > 0f)
        {
            float range = maxAngle - minAngle;
            float t = range != 0f ? (currentAngle - minAngle) / range : 0f;
            angleOutput.Invoke(Mathf.Lerp(angleOutputLow, angleOutputHigh, t));
        }
    }
}
