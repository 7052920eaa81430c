// Stand-in for the game: a timer raising an event when it runs out.
using UnityEngine;
using UnityEngine.Events;

public class UT_Timer : MonoBehaviour
{
    public float time = 10f;
    public bool startOnAwake;
    public UnityEvent endEvent = new UnityEvent();
    private float left;
    private bool running;

    private void Start() { if (startOnAwake) StartTimer(); }

    public void StartTimer() { left = time; running = true; }
    public void Stop() { running = false; }
    public bool IsRunning() => running;
    public float GetTimeLeft() => running ? left : 0f;

    private void Update()
    {
        if (!running) return;
        left -= Time.deltaTime;
        if (left > 0f) return;
        running = false;
        endEvent.Invoke();
    }
}
