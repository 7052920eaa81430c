using UnityEngine;

namespace QuameNix
{
    // Remembers when a live Hopper Ball was last punched, so a kill can tell whether it
    // came right after a punch.
    internal class Stagger : MonoBehaviour
    {
        private float lastPunch = -99f;
        private const float JustTime = 0.15f;

        // A hit on a live ball: the mark refreshes, never stacks.
        public static void Punch(GameEntity e)
        {
            if (e == null || e.dead || !HopperBall.Is(e)) { return; }
            // The component is added on the first punch and reused afterwards.
            var m = e.GetComponent<Stagger>();
            if (m == null) { m = e.gameObject.AddComponent<Stagger>(); }
            m.lastPunch = Time.time;
        }

        // Whether the ball was punched within JustTime.
        public static bool JustPunched(GameEntity e)
        {
            var m = e != null ? e.GetComponent<Stagger>() : null;
            // The check is inclusive at 0.15 s. It is false for null or a ball that was never
            // punched.
            return m != null && Time.time - m.lastPunch <= JustTime;
        }
    }
}
