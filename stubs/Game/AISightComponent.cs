// Stand-in for the game: a creature's eyes: sight distance and remembering a seen target.
using System;
using UnityEngine;

namespace DarkMachine.AI
{
    [Serializable]
    public class AISightComponent
    {
        public float sightDistance = 20f;
        public float memoryTime = 4f;
        [NonSerialized] private Transform visibleTarget;
        [NonSerialized] private float memoryTimer;

        // Plain distance test; no walls block the stand-in's sight.
        public bool CanSeeTarget(Vector3 from, Transform t, float dist, Transform ignore = null, bool ignoreAngle = false, bool useMask = true)
        {
            if (t == null) return false;
            return Vector3.Distance(from, t.position) <= dist;
        }

        public void SetTargetAsVisible(Transform t, float memory)
        {
            visibleTarget = t;
            memoryTimer = memory;
        }

        public Transform GetVisibleTarget() => CanRemember() ? visibleTarget : null;
        public bool CanRemember() => visibleTarget != null && memoryTimer > 0f;
        public void Tick(float dt) { if (memoryTimer > 0f) memoryTimer -= dt; }
    }
}
