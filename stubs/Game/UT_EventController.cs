// Stand-in for the game: plays a named event (a UnityEvent) of a level object.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class UT_EventController : MonoBehaviour
{
    [Serializable]
    public class NamedEvent
    {
        public string name = "";
        public UnityEvent unityEvent = new UnityEvent();
    }

    public List<NamedEvent> events = new List<NamedEvent>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayEvent(string name)
    {
        if (events == null) return;
        foreach (var e in events) if (e != null && e.name == name) e.unityEvent?.Invoke();
    }
}
