/*
 * Enemy holds a fixed table of denizen kinds and refills ammo-using guns each call. ExitDoor.Shut
 * picks the silo door nearest an exit and always places a blocker through Lobby.Plug. If that door
 * has a close clip, Shut plays the clip forwards; otherwise it passes a red wall material to the
 * plug. Open removes the blocker and replays the clip backwards, so it only makes sense after Shut
 * on the same instance. Both animations run as coroutines on Lobby.Runner and do nothing when it
 * is null.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using WKMapLoader;

namespace QuameNix
{
    // The enemy kinds, with their prefab ids and points.
    internal static class Enemy
    {
        internal class Kind
        {
            public string name, id;
            public bool flier;
            public int points;
            public GameObject prefab;
            public bool looked;
        }

        internal static readonly Kind[] Known = new[]
        {
            new Kind { name = "Moth Whelp", id = "Denizen_Moth",                flier = true, points = 30 },
            new Kind { name = "Bloodbug", id = "Denizen_Bloodbug",              flier = true, points = 25 },
            new Kind { name = "Spitter Bloodbug", id = "Denizen_Bloodbug_Spitter", flier = true, points = 30 },
            new Kind { name = "Gasbag", id = "Denizen_Gasbag",                  flier = true, points = 10 },
            new Kind { name = "Security Drone", id = "Denizen_Drone",           flier = true, points = 20 },
            new Kind { name = "Grub Aunt", id = "Denizen_Grub_Aunt",            points = 10 },
            new Kind { name = "Hopper Roach", id = "Denizen_HopperRoach",       points = 20 }
        };

        // Keeps every gun that uses ammo topped up; the guns are looked up once a second.
        static HandItem_Shoot[] guns = new HandItem_Shoot[0];
        static float nextGunLook;
        internal static void TopUpAmmo()
        {
            // The full scene search runs at most once a second. Between searches the cached array
            // may hold destroyed guns, which the null check below skips.
            if (Time.time >= nextGunLook) { nextGunLook = Time.time + 1f; guns = UnityEngine.Object.FindObjectsOfType<HandItem_Shoot>(); }
            foreach (var g in guns)
            {
                if (g == null || !g.useAmmo || g.item == null) continue;
                // A missing or non-numeric ammo string leaves ammo at 0, so such a gun is
                // recharged.
                int ammo; int.TryParse(g.item.GetFirstDataStringByType("ammo"), out ammo);
                if (ammo < g.GetMaxAmmo()) g.Recharge();
            }
        }
    }

    // Shuts a lobby exit: the nearest silo door is closed through its own close clip, or a red
    // wall blocks the way when no such door or clip is there.
    internal class ExitDoor
    {
        const float DoorNear = 10f;
        static readonly Color Wall = new Color(0.45f, 0.02f, 0.02f, 0.45f);
        static Material wallMat;
        Animator anim;
        AnimationClip close;
        GameObject plug;

        public static ExitDoor Shut(Transform exit, IEnumerable<GameObject> levels, string what, float size)
        {
            var d = new ExitDoor();
            // Transforms are searched under every non-null level, inactive ones included. Only
            // names starting with SiloDoor within 10 m count, and the closest one wins.
            var door = levels.Where(l => l != null).SelectMany(l => l.GetComponentsInChildren<Transform>(true))
                .Where(t => t.name.StartsWith("SiloDoor") && Vector3.Distance(t.position, exit.position) < DoorNear)
                .OrderBy(t => Vector3.Distance(t.position, exit.position)).FirstOrDefault();
            if (door != null)
            {
                d.anim = door.GetComponentInChildren<Animator>(true);
                // This takes the first clip whose name contains "close" in any case, and is null
                // when there is no animator or controller.
                d.close = d.anim?.runtimeAnimatorController?.animationClips
                    .FirstOrDefault(c => c.name.ToLowerInvariant().Contains("close"));
            }
            // The plug is made either way, so the exit is solid while the door is still animating.
            d.plug = Lobby.Plug(exit, what, Lobby.SolidLayer, size, d.close != null ? null : RedWall());
            if (d.close != null)
            {
                if (!door.gameObject.activeSelf) door.gameObject.SetActive(true);
                door.GetComponent<AudioSource>()?.Play();
                Lobby.Runner?.StartCoroutine(d.Play(true));
                ArenaPlugin.Log.LogInfo($"Exit door: '{door.name}' shut ({Vector3.Distance(door.position, exit.position):0.#} m from the exit)");
            }
            else
                ArenaPlugin.Log.LogInfo($"Exit door: no closable door at {exit.position}" + (door != null ? $" ('{door.name}' has no close clip)" : "") + ", red wall instead");
            return d;
        }

        public void Open()
        {
            if (plug != null) UnityEngine.Object.Destroy(plug);
            plug = null;
            // the blocker goes at once; the door opens by playing its close clip backwards
            if (close != null && anim != null) Lobby.Runner?.StartCoroutine(Play(false));
        }

        // The clip is sampled by hand, forwards to shut and backwards to open.
        IEnumerator Play(bool shut)
        {
            for (float t = 0; t < close.length; t += Time.deltaTime)
            {
                if (anim == null) yield break;
                Sample(shut ? t : close.length - t);
                yield return null;
            }
            // The loop stops with t below the clip length, so this pins the exact end pose. For a
            // 1 s clip at 0.3 s frames, the samples are 0, 0.3, 0.6 and 0.9, then 1.
            Sample(shut ? close.length : 0f);
        }

        void Sample(float t)
        {
            if (anim == null) return;
            // The animator stays off so its own state cannot overwrite the sampled pose.
            anim.enabled = false;
            close.SampleAnimation(anim.gameObject, Mathf.Clamp(t, 0f, close.length));
        }

        static Material RedWall()
        {
            // When the shader is not found this returns null, and each later call tries again.
            if (wallMat != null) return wallMat;
            var shader = Shader.Find("Sprites/Default");
            if (shader != null) wallMat = new Material(shader) { color = Wall };
            return wallMat;
        }
    }
}
