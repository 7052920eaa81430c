// Stand-in for the game: an app window on a computer's screen.
using System.Runtime.CompilerServices;
using UnityEngine;

public class OS_Window : MonoBehaviour
{
    public string windowName = "";
    public string windowID = "";
    private OS_Manager os;

    public void Initialize(OS_Manager osMan, string id)
    {
        os = osMan;
        windowID = id ?? "";
        SetWindowName(string.IsNullOrEmpty(windowName) ? name : windowName);
    }

    public OS_Manager GetOS() => os;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetWindowName(string newName)
    {
        windowName = newName ?? "";
        GetComponent<UI.UI_Window>()?.GetTitleBar()?.SetTitle(windowName);
    }

    public void Close()
    {
        os?.CloseWindow(this);
        Destroy(gameObject);
    }
}
