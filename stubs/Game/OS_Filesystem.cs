// Stand-in for the game: the computer's filesystem (file records: apps, texts, folders).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class OS_Filesystem : MonoBehaviour
{
    [Serializable]
    public class FileInfo
    {
        public enum fileType { App, Txt, Folder }

        public string name = "";
        public fileType type = fileType.App;
        public string data = "";
        public bool useCustomFiletype;
        public Sprite icon;
        public Sprite openIcon;
        public OS_Window windowAsset;
        public bool canMove = true;
        public List<FileInfo> children = new List<FileInfo>();
        public Vector2 position;
        public OS_FileData fileDataAsset;
        public bool overrideDataAssetPosition;

        public FileInfo GetCopy()
        {
            var c = (FileInfo)MemberwiseClone();
            c.children = children?.Select(x => x?.GetCopy()).ToList() ?? new List<FileInfo>();
            return c;
        }
    }
}
