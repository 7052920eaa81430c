using UnityEngine;
using WKMapLoader;

namespace QuameNix;

/// <summary>Shows queued scores as a title a short delay after the last one was queued.</summary>
internal static class ScoreTitle
{
    private const float Delay = 2.5f;
    private static string text;
    private static float at;

    public static void After(string score)
    {
        // Every new score pushes the show time back. Scores queued at 10s and 11s show together at
        // 13.5s, joined by three spaces.
        text = text == null ? score : text + "   " + score;
        at = Time.time + Delay;
    }

    public static void Tick()
    {
        if (text == null || Time.time < at) return;
        WKMapLoader.MapApi.ShowTitle(text);
        // Cleared once shown, so each batch shows only once.
        text = null;
    }

    public static void Reset() => text = null;
}
