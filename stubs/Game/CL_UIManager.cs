// Stand-in for the game: the HUD manager (canvas, big header text, vignettes, subtitles).
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public class CL_UIManager : MonoBehaviour
{
    public static CL_UIManager instance;
    public Transform canvas;
    public UI_HighscoreHeader highscoreHeader;
    public readonly Dictionary<string, float> vignettes = new Dictionary<string, float>();
    public readonly Dictionary<string, float> vignetteTargets = new Dictionary<string, float>();

    public void Awake()
    {
        instance = this;
        if (canvas == null)
        {
            var c = new GameObject("Game_Canvas", typeof(RectTransform));
            c.transform.SetParent(transform, false);
            c.AddComponent<Canvas>();
            canvas = c.transform;
        }
        if (highscoreHeader == null)
        {
            var h = new GameObject("Highscore_Header", typeof(RectTransform));
            h.transform.SetParent(canvas, false);
            h.AddComponent<TextMeshProUGUI>();
            highscoreHeader = h.AddComponent<UI_HighscoreHeader>();
        }
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void SetVignette(string id, float amount) { vignettes[id] = amount; vignetteTargets[id] = amount; }
    public void SetVignetteTarget(string id, float target) { vignetteTargets[id] = target; }

    public static void ShowSubtitle(string text, string speaker)
    {
        Debug.Log("[Subtitle] " + (string.IsNullOrEmpty(speaker) ? "" : speaker + ": ") + text);
    }
}
