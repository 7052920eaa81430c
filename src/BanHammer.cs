using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

namespace QuameNix
{
    // Deletes whatever the camera is aimed at. Middle mouse button, or Delete; aim at a thing and press one.
    internal static class BanHammer
    {
        /// <summary>
        /// Once the Input System throws, it is not tried again; the old Input API is used from then
        /// on.
        /// </summary>
        private static bool newInputFailed;

        public static bool Pressed()
        {
            if (!newInputFailed)
            {
                try
                {
                    var kb = Keyboard.current; var mouse = Mouse.current;
                    return (kb != null && kb[Key.Delete].wasPressedThisFrame) || (mouse != null && mouse.middleButton.wasPressedThisFrame);
                }
                catch (System.Exception) { newInputFailed = true; }
            }
            // Fallback for when the Input System isn't usable; any failure here counts as not
            // pressed.
            try { return Input.GetKeyDown(KeyCode.Delete) || Input.GetMouseButtonDown(2); }
            catch { return false; }
        }

        // Closest hit first: trigger volumes are looked through, a solid surface stops the ray.
        public static void Hit()
        {
            var cam = Camera.main;
            if (cam == null) return;
            // RaycastAll returns hits in no set order, so they are sorted by distance. It reaches
            // 200 units on every layer and includes triggers.
            foreach (var hit in Physics.RaycastAll(cam.transform.position, cam.transform.forward, 200f, ~0, QueryTriggerInteraction.Collide).OrderBy(h => h.distance))
            {
                // Colliders belonging to the player are skipped so the ray can look past them.
                if (hit.collider.GetComponentInParent<ENT_Player>() != null) continue;   // you
                // An item is preferred over the game entity it may sit in.
                var target = (Component)hit.collider.GetComponentInParent<Item_Object>() ?? hit.collider.GetComponentInParent<GameEntity>();
                if (target != null && !(target is DEN_DeathFloor))   // the death floor stays
                {
                    LevelEdits.Say("Ban hammer: " + target.gameObject.name.Replace("(Clone)", "") + " gone.");
                    // Destroy takes effect at the end of the frame, and only the first match is
                    // removed.
                    Object.Destroy(target.gameObject);
                    return;
                }
                if (hit.collider.isTrigger) continue;   // trigger volumes: see through to what's behind
                return;   // a solid surface: stop
            }
        }
    }
}
