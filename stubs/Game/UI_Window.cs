// Stand-in for the game: the frame of a UI window (namespace UI) with its title bar.
using UnityEngine;

namespace UI
{
    public class UI_Window : MonoBehaviour
    {
        public UI_TitleBar titleBar;

        public UI_TitleBar GetTitleBar()
        {
            if (titleBar == null) titleBar = GetComponentInChildren<UI_TitleBar>(true) ?? gameObject.AddComponent<UI_TitleBar>();
            return titleBar;
        }
    }
}
