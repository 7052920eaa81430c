// Stand-in for the game: a window's title bar (namespace UI).
using TMPro;
using UnityEngine;

namespace UI
{
    public class UI_TitleBar : MonoBehaviour
    {
        public string title = "";
        public TMP_Text titleText;

        public void SetTitle(string t)
        {
            title = t ?? "";
            if (titleText != null) titleText.text = title;
        }
    }
}
