// Stand-in for the game: moves an object along a path of points (a lift), with events at each point.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class UT_PathMover : MonoBehaviour
{
    [Serializable]
    public class PathPoint
    {
        public Transform node;
        public UnityEvent startEvent = new UnityEvent();
        public UnityEvent endEvent = new UnityEvent();
        public bool stopOnArrival;
        public float waitTime;
    }

    public List<PathPoint> pathPoints = new List<PathPoint>();
    public Transform moveObject;
    public bool active;
    public float speed = 2f;
    public UT_AudioClipHandler clipHandler;
    private int currentPointIndex;
    private float currentLerpTime;
    private float currentWaitTime = -1f;
    private float currentSegmentDistance;
    private bool hasPlayedStartSound;
    private bool isMovingForward = true;
    private Vector3 segmentStartPosition;
    private Quaternion segmentStartRotation = Quaternion.identity;

    public void StartMove()
    {
        if (moveObject == null) moveObject = transform;
        if (pathPoints == null || pathPoints.Count == 0) return;
        if (currentPointIndex < 0 || currentPointIndex >= pathPoints.Count) currentPointIndex = 0;
        if (currentSegmentDistance <= 0f) BeginSegment();
        active = true;
        if (!hasPlayedStartSound)
        {
            hasPlayedStartSound = true;
            pathPoints[currentPointIndex].startEvent?.Invoke();
            if (clipHandler != null) clipHandler.PlaySound("move:start");
        }
    }

    public void Stop() { active = false; }

    private void BeginSegment()
    {
        segmentStartPosition = moveObject.position;
        segmentStartRotation = moveObject.rotation;
        var node = pathPoints[currentPointIndex].node;
        currentSegmentDistance = node != null ? Vector3.Distance(segmentStartPosition, node.position) : 0f;
        currentLerpTime = 0f;
    }

    private void Update()
    {
        if (!active || moveObject == null || pathPoints == null || pathPoints.Count == 0) return;
        if (currentWaitTime > 0f) { currentWaitTime -= Time.deltaTime; return; }
        var p = pathPoints[currentPointIndex];
        if (p.node == null) { Arrive(p); return; }
        currentLerpTime += currentSegmentDistance > 0f ? speed * Time.deltaTime / currentSegmentDistance : 1f;
        float t = Mathf.Clamp01(currentLerpTime);
        moveObject.position = Vector3.Lerp(segmentStartPosition, p.node.position, t);
        moveObject.rotation = Quaternion.Slerp(segmentStartRotation, p.node.rotation, t);
        if (t >= 1f) Arrive(p);
    }

    private void Arrive(PathPoint p)
    {
        p.endEvent?.Invoke();
        int next = currentPointIndex + (isMovingForward ? 1 : -1);
        if (p.stopOnArrival || next < 0 || next >= pathPoints.Count) active = false;
        if (next >= 0 && next < pathPoints.Count)
        {
            currentPointIndex = next;
            currentWaitTime = p.waitTime;
            hasPlayedStartSound = false;
            BeginSegment();
            if (active) { hasPlayedStartSound = true; pathPoints[currentPointIndex].startEvent?.Invoke(); }
        }
    }
}
