// Stand-in for the game: a counter raising an event when it reaches its target.
using UnityEngine;
using UnityEngine.Events;

public class UT_Counter : MonoBehaviour
{
    public int count;
    public int target = 1;
    public UnityEvent targetEvent = new UnityEvent();

    public void Increment()
    {
        count++;
        if (count == target) targetEvent.Invoke();
    }

    public void Decrement() { count--; }
    public void ResetCount() { count = 0; }
}
