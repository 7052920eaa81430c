// Stand-in for the game: the gamemode screen's panel for one gamemode (its settings list).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class UI_GamemodeScreen_Panel : MonoBehaviour
{
    public M_Gamemode gamemode;
    public Transform settingsParent;
    public readonly List<UI_GamemodeSetting> settingRows = new List<UI_GamemodeSetting>();

    public M_Gamemode GetGamemode() => gamemode;

    // The menu fills each panel when it first shows.
    public void Start() { FillSettings(); }

    public void Initialize(M_Gamemode mode)
    {
        gamemode = mode;
        FillSettings();
    }

    /// <summary>One row per setting of the gamemode.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FillSettings()
    {
        foreach (var r in settingRows) if (r != null) Destroy(r.gameObject);
        settingRows.Clear();
        if (gamemode == null || !gamemode.useGamemodeSettings || gamemode.gamemodeSettings == null) return;
        foreach (var s in gamemode.gamemodeSettings)
        {
            if (s == null) continue;
            var go = new GameObject("Setting_" + s.id, typeof(RectTransform));
            go.transform.SetParent(settingsParent != null ? settingsParent : transform, false);
            var title = new GameObject("Title", typeof(RectTransform));
            title.transform.SetParent(go.transform, false);
            var row = go.AddComponent<UI_GamemodeSetting>();
            row.titleText = title.AddComponent<TextMeshProUGUI>();
            row.Initialize(s, this);
            settingRows.Add(row);
        }
    }
}
