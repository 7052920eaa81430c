// Stand-in for the game: a file stored as an asset (its file record).
using UnityEngine;

public class OS_FileData : ScriptableObject
{
    public OS_Filesystem.FileInfo fileInfo = new OS_Filesystem.FileInfo();
}
