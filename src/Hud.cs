/*
 * Register adds a console command that toggles or sets the static flag, and creates a persistent
 * object whose Runner applies it every frame, after regular updates, as the alpha of a CanvasGroup
 * on the UI manager's canvas. The group is found or added lazily.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace QuameNix
{
    // The "hud" console command hides the game's canvas, so a recording of the run has none of it.
    // Pausing or opening the console shows it again.
    internal static class Hud
    {
        public static bool Shown = true;

        private static CanvasGroup group;

        public static void Register()
        {
            ArenaConsole.Add("hud", args => {
                var word = args.Length == 0 ? null : args[0].ToLowerInvariant();
                // With no argument the flag flips; any word but false, off or 0 (case-insensitive)
                // shows, so "hud maybe" shows.
                Shown = word == null ? !Shown : word != "false" && word != "off" && word != "0";
                ArenaPlugin.Log.LogInfo("HUD " + (Shown ? "shown" : "hidden"));
            }, "[true|false]: show or hide everything on screen (for recording)",
            argument => argument == 0 ? new[] { "true", "false" } : null);

            var holder = new GameObject("arena_hud");
            Object.DontDestroyOnLoad(holder);
            holder.AddComponent<Runner>();
        }

        private class Runner : MonoBehaviour
        {
            private void LateUpdate()
            {
                var ui = CL_UIManager.instance;
                if (ui == null || ui.canvas == null) return;

                // The cached group is fetched again when the manager points at a different canvas.
                if (group == null || group.transform != ui.canvas)
                {
                    group = ui.canvas.GetComponent<CanvasGroup>();
                    if (group == null) group = ui.canvas.gameObject.AddComponent<CanvasGroup>();
                }

                var paused = CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused;
                group.alpha = Shown || paused || CommandConsole.IsConsoleVisible() ? 1 : 0;
            }
        }
    }
}
