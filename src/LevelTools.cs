using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace QuameNix
{
    // Helpers for building your own levels from a copy of an existing map's level.
    internal static class LevelTools
    {
        // Each removed creature leaves a marker (parented like it, at its position and rotation) so the
        // room's spawn spots can still be found. Barnacles leave the "stick" one, everything else "free".
        internal const string SpotStick = "arena_spot_stick", SpotFree = "arena_spot_free";

        // Removes a level copy's creatures, hazards and (unless keepMass) its death floors.
        internal static void Strip(GameObject lvl, bool keepMass = false)
        {
            // the map's creatures: one marker each
            foreach (var c in lvl.GetComponentsInChildren<Denizen>(true)) if (c != null)
            {
                // The marker is placed before the creature is destroyed, since it copies the
                // creature's parent and pose.
                Spot(c.transform, c.GetComponentInChildren<DEN_Barnacle>(true) != null);
                // DestroyImmediate, so later GetComponentsInChildren calls in this pass no longer
                // find what was removed.
                UnityEngine.Object.DestroyImmediate(c.gameObject);
            }
            // death floors
            if (!keepMass)
                foreach (var m in lvl.GetComponentsInChildren<DEN_DeathFloor>(true))
                    if (m != null) UnityEngine.Object.DestroyImmediate(m.gameObject);
            // damage triggers and kill bubbles
            foreach (var d in lvl.GetComponentsInChildren<UT_DamageTrigger>(true)) if (d != null) UnityEngine.Object.DestroyImmediate(d);
            foreach (var k in lvl.GetComponentsInChildren<ENV_KillBubble>(true)) if (k != null) UnityEngine.Object.DestroyImmediate(k);
            // creature wave zones
            foreach (var z in lvl.GetComponentsInChildren<ENV_DenizenWaveZone>(true)) if (z != null) UnityEngine.Object.DestroyImmediate(z);
            // spawners that can spawn a creature: a marker, and the spawner goes; spawners of props stay
            foreach (var s in lvl.GetComponentsInChildren<UT_SpawnEntity>(true)) if (s != null)
            {
                // Spawners with neither a creature object nor a creature among their random
                // choices are left alone.
                if (!IsCreature(s.spawnObject) && (s.randomizeObjects == null || !s.randomizeObjects.Any(IsCreature))) continue;
                // The direct object wins; otherwise the first random choice that is a creature
                // decides the marker kind.
                var pick = IsCreature(s.spawnObject) ? s.spawnObject : s.randomizeObjects.First(IsCreature);
                Spot(s.transform, pick.GetComponentInChildren<DEN_Barnacle>(true) != null);
                // Only the spawner component is removed; its GameObject stays, with anything else
                // on it.
                UnityEngine.Object.DestroyImmediate(s);
            }
        }

        private static void Spot(Transform at, bool stick)
        {
            var g = new GameObject(stick ? SpotStick : SpotFree);
            // worldPositionStays false, then world pose set, so the marker matches the creature
            // whatever its parent's transform.
            g.transform.SetParent(at.parent, false);
            g.transform.SetPositionAndRotation(at.position, at.rotation);
        }

        /// <summary>
        /// Inactive children count, so a disabled creature prefab is still a creature.
        /// </summary>
        private static bool IsCreature(GameObject g) => g != null && g.GetComponentInChildren<Denizen>(true) != null;

        // World-space bounds of a level's rendered meshes (a default box if it has none)
        internal static Bounds MeshBounds(GameObject lvl)
        {
            var any = false;
            var b = new Bounds();
            foreach (var mf in lvl.GetComponentsInChildren<MeshFilter>(true))
            {
                // Only meshes that are drawn: mesh filters with no renderer are skipped.
                if (mf.sharedMesh == null || mf.GetComponent<Renderer>() == null) continue;
                var lb = mf.sharedMesh.bounds;
                var m = mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Each bit of i picks one side of an axis, so i = 0..7 covers all eight
                    // corners of the mesh's local box; transformed corners give a correct world
                    // box under rotation.
                    var p = m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
                    // The first corner starts the bounds, so it isn't stretched toward the origin
                    // by a default empty Bounds.
                    if (!any) { b = new Bounds(p, Vector3.zero); any = true; } else b.Encapsulate(p);
                }
            }
            // A level with no rendered mesh gets a 10 x 6 x 10 box at the world origin.
            return any ? b : new Bounds(Vector3.zero, new Vector3(10, 6, 10));
        }

        // Grows the current level's bounds (M_Level.currentBoundsLocal) to take in the meshes of the
        // given levels, converted into the current level's local space.
        internal static readonly FieldInfo BoundsField =
            typeof(M_Level).GetField("currentBoundsLocal", BindingFlags.Instance | BindingFlags.NonPublic);
        internal static void GrowMapBounds(IEnumerable<GameObject> levels)
        {
            var cur = WorldLoader.instance?.GetCurrentLevel()?.GetLevel();
            // A private field fetched by name; if it isn't there, nothing changes.
            if (cur == null || BoundsField == null) return;
            var b = (Bounds)BoundsField.GetValue(cur);
            var toLocal = cur.transform.worldToLocalMatrix;
            foreach (var lvl in levels)
            {
                if (lvl == null) continue;
                var lb = MeshBounds(lvl);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(toLocal.MultiplyPoint(lb.center + Vector3.Scale(lb.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            }
            // Bounds is a struct, so the grown copy has to be written back.
            BoundsField.SetValue(cur, b);
        }
    }
}
