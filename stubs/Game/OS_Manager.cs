// Stand-in for the game: a computer's operating system (desktop icons, app windows, messages, control).
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class OS_Manager : MonoBehaviour
{
    public static OS_Manager activeComputer;

    public OS_Computer_Interface worldInterface;
    public UT_AudioClipHandler audioClipHandler;
    public Message_Manager messageManager;
    public UT_CameraTakeover cameraControl;
    public bool canControl = true;
    public bool interactable = true;
    public readonly List<OS_File> desktop = new List<OS_File>();
    public readonly List<OS_Window> windows = new List<OS_Window>();
    private bool booted;

    public static OS_Manager GetCurrentOS() => activeComputer;

    public void Awake()
    {
        if (worldInterface == null) worldInterface = GetComponentInParent<OS_Computer_Interface>();
        if (audioClipHandler == null) audioClipHandler = GetComponent<UT_AudioClipHandler>() ?? gameObject.AddComponent<UT_AudioClipHandler>();
        if (messageManager == null) messageManager = GetComponent<Message_Manager>() ?? gameObject.AddComponent<Message_Manager>();
        if (cameraControl == null) cameraControl = GetComponent<UT_CameraTakeover>() ?? gameObject.AddComponent<UT_CameraTakeover>();
    }

    public void OnDestroy() { if (activeComputer == this) activeComputer = null; }

    /// <summary>The player starts using this computer: it becomes the active one and shows its desktop.</summary>
    public void Activate()
    {
        activeComputer = this;
        canControl = true;
        cameraControl?.TakeoverCamera();
        if (!booted) Boot();
    }

    /// <summary>Lays out the desktop: one icon per file of the computer's disk.</summary>
    public void Boot()
    {
        booted = true;
        foreach (var f in desktop) if (f != null) Destroy(f.gameObject);
        desktop.Clear();
        var files = worldInterface?.desktopData?.GetFiles() ?? Enumerable.Empty<OS_Filesystem.FileInfo>();
        foreach (var info in files)
        {
            if (info == null) continue;
            var go = new GameObject("File_" + info.name, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var text = new GameObject("Name", typeof(RectTransform));
            text.transform.SetParent(go.transform, false);
            var f = go.AddComponent<OS_File>();
            f.nameText = text.AddComponent<TMPro.TextMeshProUGUI>();
            var plate = new GameObject("Backplate", typeof(RectTransform));
            plate.transform.SetParent(go.transform, false);
            f.nameTextBackplate = (RectTransform)plate.transform;
            f.Initialize(info, this);
            desktop.Add(f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Deactivate()
    {
        canControl = false;
        cameraControl?.EndTakeover();
        if (activeComputer == this) activeComputer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInteractable(bool b) { interactable = b; }

    /// <summary>Opens an app: a live copy of its window on this screen.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public OS_Window CreateAppWindow(OS_Window windowAsset, string id)
    {
        if (windowAsset == null) return null;
        var w = Instantiate(windowAsset, transform);
        w.name = windowAsset.name;
        w.gameObject.SetActive(true);
        w.Initialize(this, id);
        windows.Add(w);
        return w;
    }

    public void CloseWindow(OS_Window w) { windows.Remove(w); }

    /// <summary>What double-clicking a file does: apps open their window, texts show their text.</summary>
    public void OpenFile(OS_Filesystem.FileInfo file)
    {
        var info = file?.fileDataAsset != null && file.fileDataAsset.fileInfo != null ? file.fileDataAsset.fileInfo : file;
        if (info == null) return;
        switch (info.type)
        {
            case OS_Filesystem.FileInfo.fileType.App: CreateAppWindow(info.windowAsset, info.name); break;
            case OS_Filesystem.FileInfo.fileType.Txt: messageManager.CreateMessage(new Message_Manager.Message_Packet { message = info.data, closeText = "Close" }); break;
            default: break;
        }
    }

    /// <summary>Opens the desktop file with this name (what a click on its icon does).</summary>
    public OS_Window OpenFile(string fileName)
    {
        var f = desktop.FirstOrDefault(x => x.fileInfo != null && x.fileInfo.name == fileName);
        if (f == null) return null;
        int before = windows.Count;
        f.Open();
        return windows.Count > before ? windows[windows.Count - 1] : null;
    }
}
