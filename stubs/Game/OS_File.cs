// Stand-in for the game: a file icon on a computer's desktop (opens its app window).
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class OS_File : MonoBehaviour
{
    public OS_Filesystem.FileInfo fileInfo;
    public TMP_Text nameText;
    public RectTransform nameTextBackplate;
    private OS_Manager os;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize(OS_Filesystem.FileInfo info, OS_Manager osMan)
    {
        fileInfo = info;
        os = osMan;
        if (nameText != null) nameText.text = info?.name ?? "";
    }

    /// <summary>Double click: opens the file's window (an app, or a text).</summary>
    public void Open() { if (os != null && fileInfo != null) os.OpenFile(fileInfo); }
}
