// Stand-in for the game: a disk (desktop) of a computer: its name, background and files.
using System.Collections.Generic;
using UnityEngine;

public class OS_DiskData : ScriptableObject
{
    public string diskName = "";
    public bool isComputerDesktop = true;
    public Sprite desktopBackground;
    public List<OS_Filesystem.FileInfo> files = new List<OS_Filesystem.FileInfo>();

    public IEnumerable<OS_Filesystem.FileInfo> GetFiles() => files ?? new List<OS_Filesystem.FileInfo>();
}
