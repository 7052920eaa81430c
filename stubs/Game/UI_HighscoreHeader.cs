// Stand-in for the game: the big header text in the middle of the HUD.
using TMPro;
using UnityEngine;

public class UI_HighscoreHeader : MonoBehaviour
{
    public string lastText = "";

    public void ShowText(string text)
    {
        lastText = text ?? "";
        var t = GetComponent<TMP_Text>();
        if (t != null) t.text = lastText;
        Debug.Log("[Title] " + lastText);
    }
}
