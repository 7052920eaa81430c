/*
 * Shows big bold text in the highscore header and tells boss-room presets by their name.
 */
using WKMapLoader;

namespace QuameNix;

/// <summary>Large text in the highscore header.</summary>
internal static class BigText
{
    private const int Size = 90;

    public static void Show(string text, int size = Size, string color = null)
    {
        // color is a hex value without the leading #, which is added here.
        string body = color != null ? "<color=#" + color + ">" + text + "</color>" : text;
        try
        {
            CL_UIManager.instance?.highscoreHeader?.ShowText($"<size={size}><b>{body}</b></size>");
        }
        catch (System.Exception e)
        {
            ArenaPlugin.Log.LogWarning("Big text failed: " + e.Message);
        }
    }

    /// <summary>
    /// For example, "pipes_boss" is a boss room.
    /// </summary>
    public static bool IsBossRoom(string preset) => preset != null && preset.EndsWith("_boss");
}
