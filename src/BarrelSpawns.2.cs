/*
 * Each respawn point is a component on its own object under the level, created by Mark for barrels
 * in listed rooms. Update watches the linked barrel. While the barrel is gone it counts down on a
 * sign. It then respawns the barrel once a small sphere above the spot holds no entity, item or
 * player. ClearIn removes every respawn point under a level.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuameNix
{
    /// <summary>Respawn points for the explosive barrel in listed rooms. When its barrel is gone, a
    /// spawn point waits, with a countdown sign above it. Once the spot is clear, it puts a fresh
    /// barrel back.</summary>
    internal class BarrelSpawns : MonoBehaviour
    {
        public const string Barrel = "Prop_Barrel_Explosive";
        /// <summary>
        /// Delay is the seconds to wait before respawning. Clear is the radius of the free-space
        /// check.
        /// </summary>
        const float Delay = 30f, Clear = 0.45f;

        /// <summary>Rooms with respawning barrels, and the local height a barrel must be below.</summary>
        static readonly Dictionary<string, float> Rooms = new Dictionary<string, float> { ["arena_silos_boss"] = 30f };

        string preset;
        GameObject barrel;
        GallerySign sign;
        /// <summary>
        /// A value of -1 means the barrel is present and no countdown is running.
        /// </summary>
        float goneAt = -1f;

        public static void Mark(string preset, Transform level, Vector3 localPos, Quaternion localRot, GameObject barrel)
        {
            // Example: a barrel at local y 12 in arena_silos_boss (limit 30) gets a respawn point.
            // One at y 30 or higher, or in an unlisted preset, gets none.
            if (!Rooms.TryGetValue(preset, out var below) || localPos.y >= below)
                return;
            var go = new GameObject("arena_barrel_spawn");
            go.transform.SetParent(level, false);
            go.transform.localPosition = localPos;
            go.transform.localRotation = localRot;
            var spawn = go.AddComponent<BarrelSpawns>();
            spawn.preset = preset;
            spawn.barrel = barrel;
            // The sign sits 1.8 units along the level's up axis and stays hidden until Label gives
            // it text.
            spawn.sign = GallerySign.Make("", go.transform.position + level.up * 1.8f, 0.3f, Color.white, null);
            spawn.sign.transform.SetParent(go.transform, true);
            spawn.sign.gameObject.SetActive(false);
        }

        public static void ClearIn(Transform level)
        {
            foreach (var spawn in level.GetComponentsInChildren<BarrelSpawns>(true))
                Destroy(spawn.gameObject);
        }

        static bool Gone(GameObject b)
        {
            // A destroyed, inactive or dead barrel counts as gone. An active barrel without a
            // GameEntity counts as present.
            if (b == null || !b.activeSelf)
                return true;
            var entity = b.GetComponent<GameEntity>();
            return entity != null && entity.dead;
        }

        void Update()
        {
            if (!Gone(barrel))
            {
                goneAt = -1f;
                Label(null);
                return;
            }
            if (goneAt < 0f)
                goneAt = Time.time;
            // Example: gone at t=100, so at t=112 left is 18 and the sign reads "respawn 18.0s".
            // From t=130 on, the spot is checked.
            var left = goneAt + Delay - Time.time;
            if (left > 0f)
            {
                Label($"respawn {left:0.0}s");
                return;
            }
            // A blocked spot is checked again every frame until it clears.
            if (!Free())
            {
                Label("respawn: spot blocked");
                return;
            }
            Spawn();
            Label(null);
        }

        void Spawn()
        {
            var prefab = Spawner.Prefab(Barrel);
            if (prefab == null)
            {
                ArenaPlugin.Log.LogWarning("Barrel spawn: no 'Prop_Barrel_Explosive' in the game.");
                // Disabling the component stops Update, so the warning is logged only once.
                enabled = false;
                return;
            }
            barrel = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
            barrel.AddComponent<LevelEdits.Made>().preset = preset;
            goneAt = -1f;
        }

        /// <summary>No entity, item or player within reach of the spot.</summary>
        bool Free()
        {
            // The sphere is centred 0.6 above the spot along the level's up axis. It checks all
            // layers and ignores triggers.
            foreach (var c in Physics.OverlapSphere(transform.position + transform.parent.up * 0.6f, Clear, -1, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<GameEntity>() != null || c.GetComponentInParent<Item_Object>() != null
                    || c.GetComponentInParent<ENT_Player>() != null)
                    return false;
            }
            return true;
        }

        void Label(string s)
        {
            if (sign == null)
                return;
            if (sign.gameObject.activeSelf != (s != null))
                sign.gameObject.SetActive(s != null);
            if (s != null)
                sign.SetLabel(s);
        }
    }
}
