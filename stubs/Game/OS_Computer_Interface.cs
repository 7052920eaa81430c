// Stand-in for the game: a computer console in the world (its id, disk, screen OS, lever and hand spots).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class OS_Computer_Interface : MonoBehaviour
{
    [Serializable]
    public class SystemData
    {
        public bool leverPulled;
        public bool poweredOn = true;
    }

    public string computerID = "";
    public OS_DiskData desktopData;
    public Transform playerPosition;
    public SystemData systemData = new SystemData();
    public CL_ToggleButton lever;
    public Transform[] handPositions = new Transform[0];
    private OS_Manager os;
    private UT_EventController eventController;

    public void Awake()
    {
        if (lever != null) lever.onEvent.AddListener(() => SetLeverState(true));
    }

    public OS_Manager GetComputer()
    {
        if (os == null) os = GetComponentInChildren<OS_Manager>(true);
        return os;
    }

    public UT_EventController GetEventController()
    {
        if (eventController == null) eventController = GetComponentInChildren<UT_EventController>(true);
        return eventController;
    }

    /// <summary>The player uses the console: its OS takes over.</summary>
    public void Interact()
    {
        var c = GetComputer();
        if (c != null) c.Activate();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetLeverState(bool state)
    {
        systemData.leverPulled = state;
    }
}
