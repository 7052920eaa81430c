using System.Collections.Generic;
using UnityEngine;

namespace QuameNix
{
    // A point where an explosive barrel stands. Once the barrel is gone, a new one comes
    // after a delay, with a countdown sign over the point.
    internal class BarrelSpawns : MonoBehaviour
    {
        /// <summary>
        /// Looked up through Spawner.Prefab when the barrel comes back.
        /// </summary>
        public const string Barrel = "Prop_Barrel_Explosive";

        // Rooms with respawning barrels, each with the height a barrel has to stand under.
        static readonly Dictionary<string, float> Rooms = new Dictionary<string, float>
        {
            { "arena_silos_boss", 30f },
        };

        const float Delay = 30f;
        const float Clear = 0.45f;

        string preset;
        GameObject barrel;
        GallerySign sign;
        /// <summary>
        /// -1 while a barrel stands there and no countdown runs.
        /// </summary>
        float goneAt = -1f;

        // The point is a child of the level, so it moves with it.
        public static void Mark(string preset, Transform level, Vector3 localPos, Quaternion localRot, GameObject barrel)
        {
            // Only the listed rooms, and only points below that room's height in level space.
            if (!Rooms.TryGetValue(preset, out float height) || localPos.y >= height) { return; }
            var mark = new GameObject("arena_barrel_spawn");
            mark.transform.SetParent(level, false);
            mark.transform.localPosition = localPos;
            mark.transform.localRotation = localRot;
            var self = mark.AddComponent<BarrelSpawns>();
            self.preset = preset;
            self.barrel = barrel;
            // A hidden sign above the point, for the countdown
            self.sign = GallerySign.Make("", mark.transform.position + level.up * 1.8f, 0.3f, Color.white, null);
            self.sign.transform.SetParent(mark.transform, true);
            self.sign.gameObject.SetActive(false);
        }

        public static void ClearIn(Transform level)
        {
            // Includes inactive markers; destroying a marker takes its sign with it.
            foreach (var m in level.GetComponentsInChildren<BarrelSpawns>(true)) { Destroy(m.gameObject); }
        }

        void Update()
        {
            if (!Gone(barrel))
            {
                // A barrel that is present cancels any countdown in progress.
                goneAt = -1f;
                Label(null);
                return;
            }
            if (goneAt < 0f) { goneAt = Time.time; }
            // Gone at 100 s, the sign reads 18.0 s at 112 s.
            float wait = goneAt + Delay - Time.time;
            if (wait > 0f) { Label($"respawn {wait:0.0}s"); return; }
            // Something standing on the point makes it wait.
            if (!Free()) { Label("respawn: spot blocked"); return; }
            Spawn();
            Label(null);
        }

        // Destroyed, inactive or dead all count as gone.
        static bool Gone(GameObject b)
        {
            // activeSelf, so a barrel under an inactive parent still counts as present.
            if (b == null || !b.activeSelf) { return true; }
            var e = b.GetComponent<GameEntity>();
            return e != null && e.dead;
        }

        void Spawn()
        {
            var prefab = Spawner.Prefab(Barrel);
            if (prefab == null)
            {
                ArenaPlugin.Log.LogWarning($"Barrel spawn: no '{Barrel}' in the game.");
                // Without the prefab this point stops for good; Update no longer runs.
                enabled = false;
                return;
            }
            // Parented to the level like the point itself, so the new barrel moves with it.
            barrel = Instantiate(prefab, transform.position, transform.rotation, transform.parent);
            barrel.AddComponent<LevelEdits.Made>().preset = preset;
            goneAt = -1f;
        }

        // OverlapSphere at barrel height: an entity, an item or the player in it is in the way.
        bool Free()
        {
            // A 0.45 sphere lifted 0.6 along the level's up covers about 0.15 to 1.05 above the
            // point; walls and floor never block it.
            foreach (var c in Physics.OverlapSphere(transform.position + transform.parent.up * 0.6f, Clear, -1, QueryTriggerInteraction.Ignore))
            {
                if (c.GetComponentInParent<GameEntity>() != null) { return false; }
                if (c.GetComponentInParent<Item_Object>() != null) { return false; }
                if (c.GetComponentInParent<ENT_Player>() != null) { return false; }
            }
            return true;
        }

        void Label(string s)
        {
            if (sign == null) { return; }
            // Toggled only when it changes.
            if (sign.gameObject.activeSelf != (s != null)) { sign.gameObject.SetActive(s != null); }
            if (s != null) { sign.SetLabel(s); }
        }
    }
}
