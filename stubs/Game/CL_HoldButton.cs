// Stand-in for the game: a control the player holds with a hand (the base of levers and wheels).
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

public class CL_HoldButton : MonoBehaviour
{
    public bool canUse = true;
    public UnityEvent holdEvent = new UnityEvent();
    public UnityEvent releaseEvent = new UnityEvent();
    private List<ENT_Player.Hand> hands = new List<ENT_Player.Hand>();
    protected bool locked;

    public virtual void Interact(ENT_Player.Hand hand)
    {
        if (!canUse || locked || hand == null || hands.Contains(hand)) return;
        hands.Add(hand);
        holdEvent.Invoke();
    }

    public virtual void StopInteract(ENT_Player.Hand hand)
    {
        if (hands.Remove(hand)) releaseEvent.Invoke();
    }

    public bool IsHeld() => hands.Count > 0;
    public virtual void SetLocked(bool l) { locked = l; if (l) hands.Clear(); }
}
