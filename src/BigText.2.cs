using System;
using TMPro;
using UnityEngine;

namespace QuameNix
{
    static class BigText
    {
        const int Size = 90;

        /// <summary>Shows text in the game's centre banner.</summary>
        public static void Show(string text, int size = Size, string color = null)
        {
            // Color is a hex string without the leading hash, placed into a rich text color tag.
            var inner = color != null ? $"<color=#{color}>{text}</color>" : text;
            // Missing UI or header is skipped silently; a throw from the header is only logged.
            try { CL_UIManager.instance?.highscoreHeader?.ShowText($"<size={size}><b>{inner}</b></size>"); }
            catch (Exception ex) { ArenaPlugin.Log.LogWarning($"Big text failed: {ex.Message}"); }
        }

        /// <summary>
        /// Boss rooms are presets whose name ends in "_boss"; null is not one.
        /// </summary>
        public static bool IsBossRoom(string preset) => preset != null && preset.EndsWith("_boss");
    }

    /// <summary>Collects score text and shows it as the map title a short delay after the
    /// last score came in.</summary>
    static class ScoreTitle
    {
        const float Delay = 2.5f;
        static string text;
        static float at;

        public static void After(string score)
        {
            // Scores arriving before the title shows are joined with three spaces, and each one
            // pushes the showing time back by Delay.
            text = text == null ? score : text + "   " + score;
            at = Time.time + Delay;
        }

        public static void Tick()
        {
            if (text != null && Time.time >= at)
            {
                WKMapLoader.MapApi.ShowTitle(text);
                text = null;
            }
        }

        /// <summary>
        /// Drops pending text when the map resets, so a score never shows on the next map.
        /// </summary>
        public static void Reset() => text = null;
    }
}
