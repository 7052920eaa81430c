// Stand-in for the game: one gamemode setting's row on the gamemode screen (title, on/off).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class UI_GamemodeSetting : MonoBehaviour
{
    public TMP_Text titleText;
    public GamemodeSetting setting;
    public UI_GamemodeScreen_Panel panel;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(GamemodeSetting setting, UI_GamemodeScreen_Panel panel)
    {
        this.setting = setting;
        this.panel = panel;
        if (titleText != null && setting != null) { titleText.text = setting.title; titleText.color = setting.color; }
    }

    /// <summary>Turns the setting on or off for the panel's gamemode (saved in the stats).</summary>
    public void SetState(bool on)
    {
        var mode = panel != null ? panel.GetGamemode() : null;
        if (mode != null && setting != null && StatManager.saveData != null) StatManager.saveData.SetSetting(mode.gamemodeName, setting.id, on);
    }
}
