using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace QuameNix {
    // A hammer hit throws a shockwave at the surface it struck (striking a denizen, at what that
    // denizen stands or hangs on) and stuns every denizen within 5 m for 3 s, as long as nothing
    // stands between the surface and it:
    //  - a big ball stops (BigBall.Stomped);
    //  - a hopper ball is held (HopperBall.Ball.Stomped);
    //  - a basic denizen loses its AI for the stun (DEN_BasicDenizen.active, given back by a
    //    coroutine).
    // Fliers, and denizens with nothing beside them, throw no shockwave; roaches and bosses aren't
    // stunned.
    internal static class HammerStomp {
        internal const float Radius = 5f;
        internal const float StunTime = 3f;

        // How far past its own bounds a denizen may be from the surface it's on.
        private const float Reach = 0.6f;
        // The shockwave's rays.
        private const int Rays = 1500;
        // Where to look for that surface.
        private static readonly Vector3[] Sides = {
            Vector3.down, Vector3.up, Vector3.left, Vector3.right, Vector3.forward, Vector3.back
        };

        internal static void Try(RaycastHit hit) {
            ENT_Player player = ENT_Player.playerObject;
            if (player == null || hit.collider == null) return;
            GameEntity struck = hit.collider.GetComponent<Hitbox>()?.GetGameEntity()
                ?? hit.collider.GetComponentInParent<GameEntity>();
            if (!Surface(hit, struck, out Vector3 at, out Vector3 normal)) {
                ArenaPlugin.Log.LogInfo($"Stomp: no shockwave, hit {(struck != null ? struck.name : hit.collider.name)}, not on a surface");
                return;
            }
            // Planted a little off the surface.
            ShockWave.Start(at + normal * 0.3f, Radius, player.transform, Rays, false);
            CL_CameraControl.Shake.Invoke(0.08f);
            float until = Time.time + StunTime;
            int stunned = 0;
            // Goes over a copy of the list, so the live list isn't walked while stun calls run.
            foreach (GameEntity e in GameEntity.entities.ToList()) {
                if (e == null || !(e is Denizen) || e is DEN_Roach || e.dead) continue;
                if (HpBars.IsBoss(e)) continue;
                // Half the denizen's x scale is added to the radius, so a big denizen whose centre
                // sits just outside still counts.
                if (Vector3.Distance(at, e.transform.position) > Radius + e.transform.lossyScale.x * 0.5f) continue;
                // Nothing freezes behind a wall from the surface.
                if (!Lunge.Clear(player, at + normal * 0.5f, e.transform.position + Vector3.up * 0.2f)) continue;
                if (Stun(e, until)) stunned++;
            }
            ArenaPlugin.Log.LogInfo($"Stomp: shockwave at {at}, {stunned} stunned");
        }

        // Where the shockwave starts: the hit itself, or, on a denizen, the surface it's on.
        private static bool Surface(RaycastHit hit, GameEntity struck, out Vector3 at, out Vector3 normal) {
            at = hit.point;
            normal = hit.normal;
            if (struck == null) return true;
            // A flier, or a denizen with no surface beside it, gives no shockwave at all.
            return struck is Denizen && !(struck is DEN_BasicDenizen_Flier) && Attached(struck, ref at, ref normal);
        }

        // The nearest collider that's no entity, off any side of the denizen's bounds.
        private static bool Attached(GameEntity e, ref Vector3 at, ref Vector3 normal) {
            bool found = false;
            Bounds bounds = default;
            foreach (Collider c in e.GetComponentsInChildren<Collider>()) {
                if (!c.enabled || c.isTrigger) continue;
                if (found) bounds.Encapsulate(c.bounds);
                else {
                    bounds = c.bounds;
                    found = true;
                }
            }
            if (!found) return false;
            float best = float.MaxValue;
            foreach (Vector3 side in Sides) {
                // Half the bounds along this side, so each ray reaches Reach past the denizen's
                // own surface. Example: extents (0.5, 1, 0.5) looking down cast 1.6 m.
                float half = Mathf.Abs(Vector3.Dot(bounds.extents, side));
                foreach (RaycastHit h in Physics.RaycastAll(bounds.center, side, half + Reach, -1, QueryTriggerInteraction.Ignore)) {
                    // Colliders of any entity, this denizen included, are skipped. The nearest is
                    // counted from the bounds' face, not the centre.
                    if (h.distance - half >= best || h.collider.GetComponentInParent<GameEntity>() != null) continue;
                    best = h.distance - half;
                    at = h.point;
                    normal = h.normal;
                }
            }
            return best != float.MaxValue;
        }

        private static bool Stun(GameEntity e, float until) {
            BigBall ball = e.GetComponent<BigBall>();
            if (ball != null) {
                ball.Stomped(until);
                return true;
            }
            HopperBall.Ball hopper = e.GetComponent<HopperBall.Ball>();
            if (hopper != null) {
                hopper.Stomped(until);
                return true;
            }
            DEN_BasicDenizen denizen = e as DEN_BasicDenizen;
            // A denizen already inactive, under an earlier stun among others, isn't stunned again,
            // and its stun isn't lengthened.
            if (denizen == null || !denizen.active || Lobby.Runner == null) return false;
            HpBars.Stun(denizen, until);
            Lobby.Runner.StartCoroutine(Hold(denizen, until));
            return true;
        }

        // The denizen's AI is off until the stun ends.
        private static IEnumerator Hold(DEN_BasicDenizen d, float until) {
            d.active = false;
            yield return new WaitForSeconds(until - Time.time);
            // The denizen may have been destroyed or killed during the stun, and then it stays as
            // it is.
            if (d != null && !d.dead) d.active = true;
        }
    }
}
