using System.Collections;
using System.Linq;
using UnityEngine;

namespace QuameNix
{
    /// <summary>
    /// What stands between the player and the next room: the level's own silo door, closed where
    /// one sits at the exit, and a plug of its own otherwise.
    /// </summary>
    internal class ExitDoor
    {
        /// <summary>
        /// Dark red at 45% alpha, so the wall stays see-through.
        /// </summary>
        static readonly Color Wall = new Color(0.45f, 0.02f, 0.02f, 0.45f);

        /// <summary>
        /// How close a door has to be to mark the exit.
        /// </summary>
        const float DoorNear = 10f;

        static Material wallMat;

        Animator anim;
        AnimationClip close;
        GameObject plug;

        /// <summary>
        /// Closes the silo door nearest the exit in the given levels, and plugs the exit; where no
        /// door with a close clip is found, the plug is a red wall.
        /// </summary>
        public static ExitDoor Shut(Transform exit, System.Collections.Generic.IEnumerable<GameObject> levels, string what, float size)
        {
            var door = new ExitDoor();

            // Inactive objects are searched too; only transforms named "SiloDoor…" within 10 m
            // count, and the closest one wins.
            var nearest = levels.Where(l => l != null).SelectMany(l => l.GetComponentsInChildren<Transform>(true))
                .Where(t => t.name.StartsWith("SiloDoor") && Vector3.Distance(t.position, exit.position) < DoorNear)
                .OrderBy(t => Vector3.Distance(t.position, exit.position)).FirstOrDefault();

            if (nearest != null)
            {
                door.anim = nearest.GetComponentInChildren<Animator>(true);
                // The first clip whose name contains "close" in any case; with no animator or
                // controller this stays null and the red wall is used.
                door.close = door.anim?.runtimeAnimatorController?.animationClips.FirstOrDefault(c => c.name.ToLowerInvariant().Contains("close"));
            }

            // The plug gets no material when a door closes, and the red wall material otherwise.
            door.plug = Lobby.Plug(exit, what, Lobby.SolidLayer, size, door.close != null ? null : RedWall());

            if (door.close != null)
            {
                // An inactive door is switched on so its closing is seen.
                if (!nearest.gameObject.activeSelf) nearest.gameObject.SetActive(true);
                nearest.GetComponent<AudioSource>()?.Play();
                Lobby.Runner?.StartCoroutine(door.Play(true));
                ArenaPlugin.Log.LogInfo($"Exit door: '{nearest.name}' shut ({Vector3.Distance(nearest.position, exit.position):0.#} m from the exit)");
            }
            else
                ArenaPlugin.Log.LogInfo($"Exit door: no closable door at {exit.position}{(nearest != null ? $" ('{nearest.name}' has no close clip)" : "")}, red wall instead");
            return door;
        }

        public void Open()
        {
            if (plug != null) UnityEngine.Object.Destroy(plug);
            plug = null;
            // The plug goes either way; the clip plays backwards only when a door was closed.
            if (close != null && anim != null) Lobby.Runner?.StartCoroutine(Play(false));
        }

        IEnumerator Play(bool shut)
        {
            for (float t = 0; t < close.length; t += Time.deltaTime)
            {
                if (anim == null) yield break;   // the level it belonged to was cleared
                // Opening walks the same clip from its end back to the start.
                Sample(shut ? t : close.length - t);
                yield return null;
            }
            // The loop stops short of the clip's length, so the final pose is set exactly here.
            Sample(shut ? close.length : 0f);
        }

        /// <summary>
        /// Sampled rather than played, so it stops where it was shut and plays back only when
        /// opened. The animator has to be off first or its own controller writes the pose back
        /// over the top of the sample.
        /// </summary>
        void Sample(float t)
        {
            if (anim == null) return;
            anim.enabled = false;
            close.SampleAnimation(anim.gameObject, Mathf.Clamp(t, 0f, close.length));
        }

        static Material RedWall()
        {
            // One material is made and shared by every wall; if the shader is not found, null is
            // returned.
            if (wallMat == null)
            {
                var shader = Shader.Find("Sprites/Default");
                if (shader != null) wallMat = new Material(shader) { color = Wall };
            }
            return wallMat;
        }
    }
}
