// Stand-in for the game: what a creature's AI is after, and the tags it scans for.
using System;
using UnityEngine;

namespace DarkMachine.AI
{
    [Serializable]
    public class AITargetComponent
    {
        [Serializable]
        public class TargetInfo
        {
            public Transform targetTransform;
            public float lastSeenTime;
        }

        public TargetInfo target = new TargetInfo();
        public string[] targetScanTags = { "player" };
        public string[] targetIgnoreTags = new string[0];

        public void SetTarget(Transform t)
        {
            if (target == null) target = new TargetInfo();
            target.targetTransform = t;
            target.lastSeenTime = Time.time;
        }

        public void ClearTarget() { if (target != null) target.targetTransform = null; }
    }
}
