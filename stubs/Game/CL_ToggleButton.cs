// Stand-in for the game: an on/off button raising an event on each change.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Events;

public class CL_ToggleButton : MonoBehaviour
{
    public bool state;
    public UnityEvent onEvent = new UnityEvent();
    public UnityEvent offEvent = new UnityEvent();

    public bool interactable = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact() { if (interactable) SetState(!state); }

    public void SetInteractable(bool on) { interactable = on; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(bool on)
    {
        SetStateWithoutEvent(on);
        if (on) onEvent.Invoke(); else offEvent.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetStateWithoutEvent(bool on) { state = on; }
}
