/*
 * Spawns short-lived poison patches that fade out and, while the player's capsule touches any of
 * them, slow the player and deal damage at intervals. Make creates each patch and adds it to a
 * shared static list. Each patch's Update ages and fades it, and the first patch to update in a
 * frame runs the shared Tick. Tick tests the player once against every listed patch, so
 * overlapping patches do not stack slow or damage. OnDestroy unregisters the patch and lifts the
 * slow once the list is empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuameNix
{
    internal class PoisonPatch : MonoBehaviour
    {
        private const float Size = 1f;
        private const float Life = 3f;
        private const float Damage = 0.25f;   // per tick, while inside
        private const float Every = 1f;
        private const string SlowId = "arena_poison_slow";
        private static readonly Color Purple = new Color(0.55f, 0.1f, 0.85f, 0.7f);

        private static readonly List<PoisonPatch> all = new List<PoisonPatch>();
        /// <summary>
        /// Shared by all patches, so the player takes at most one hit per Every seconds in total,
        /// not one per patch.
        /// </summary>
        private static float nextHurt;
        /// <summary>
        /// Holds the frame number of the last Tick, so later patches updating in the same frame
        /// skip it.
        /// </summary>
        private static int ticked;

        public static void Make(Vector3 at, Vector3 normal, Transform parent)
        {
            var shader = Shader.Find("Sprites/Default");
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "Poison Patch";
            // With no collider the patch does not block movement, and overlap is computed by hand
            // in Tick instead.
            Object.Destroy(go.GetComponent<Collider>());
            go.transform.SetParent(parent, true);
            go.transform.position = at;
            go.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
            go.transform.localScale = new Vector3(Size, Size * 0.5f, Size);
            var p = go.AddComponent<PoisonPatch>();
            p.born = Time.time;
            if (shader != null)
            {
                var r = go.GetComponent<Renderer>();
                var m = new Material(shader) { color = Purple };
                p.mat = m;
                r.material = m;
            }
            all.Add(p);
        }

        private float born;
        private Material mat;

        private void Update()
        {
            var age = Time.time - born;
            if (age >= Life) { Object.Destroy(gameObject); return; }
            // Alpha fades linearly with age: at 1.5s of 3s it is 0.7 × 0.5 = 0.35.
            if (mat != null) mat.color = new Color(Purple.r, Purple.g, Purple.b, Purple.a * (1f - age / Life));
            if (Time.frameCount != ticked) { ticked = Time.frameCount; Tick(); }
        }

        private void OnDestroy()
        {
            all.Remove(this);
            if (mat != null) Object.Destroy(mat);
            if (all.Count == 0) Slow(false);
        }

        // One player, checked against all patches — so you can't stack double damage
        // by standing where two overlap.
        private static void Tick()
        {
            var player = ENT_Player.playerObject;
            if (player == null || player.dead || player.cCon == null) { Slow(false); return; }

            var cc = player.cCon;
            var center = player.transform.TransformPoint(cc.center);
            var u = player.transform.up;
            // Treats the capsule as a segment along the player's up axis. For example, height 2
            // and radius 0.5 give halfLen 0.5, a one-unit segment centred on the controller.
            var halfLen = Mathf.Max(0f, cc.height / 2f - cc.radius);
            var pMin = center - u * halfLen;
            var pDir = center + u * halfLen - pMin;

            var inside = false;
            foreach (var pp in all)
            {
                if (pp == null) continue;
                var at = pp.transform.position;
                // Finds the point on the segment closest to the patch centre. The 1e-6 floor
                // avoids dividing by zero when halfLen is 0, and closest is then pMin.
                var closest = pMin + pDir * Mathf.Clamp01(Vector3.Dot(at - pMin, pDir) / Mathf.Max(pDir.sqrMagnitude, 1e-6f));
                // The player counts as inside when within the patch radius plus the capsule
                // radius, for example 0.5 + 0.5 = 1 unit.
                if (Vector3.Distance(at, closest) < Size / 2 + cc.radius) { inside = true; break; }
            }

            Slow(inside);
            if (inside && Time.time >= nextHurt)
            {
                nextHurt = Time.time + Every;
                player.Damage(Damageable.DamageInfo.CreateDamageInfo(Damage, "poison"));
            }
        }

        // Slow lives on the player (effects are on the entity), and only while standing in it.
        private static void Slow(bool on)
        {
            var player = ENT_Player.playerObject;
            if (player == null || player.curBuffs == null) return;
            // Checking first keeps the buff from being added twice or removed when it is absent.
            var has = player.curBuffs.HasBuffContainer(SlowId);
            if (on && !has)
                player.curBuffs.AddBuff(new BuffContainer
                {
                    id = SlowId,
                    desc = "",
                    loseOverTime = false,
                    buffs = new List<BuffContainer.Buff> { new BuffContainer.Buff { id = "addSlow", maxAmount = 1f, amount = 1f } },
                });
            else if (!on && has)
                player.curBuffs.RemoveBuffContainer(SlowId);
        }
    }
}
