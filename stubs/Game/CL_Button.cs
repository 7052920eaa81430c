// Stand-in for the game: a pressable world button (event on press, cooldown, press limit, materials).
using UnityEngine;
using UnityEngine.Events;

public class CL_Button : MonoBehaviour
{
    public UnityEvent activeEvent = new UnityEvent();
    public bool active = true;
    public int maxPresses;
    public float pressCooldown = 0.5f;
    public AudioClip pressSound;
    public Material activeMaterial;
    public Material inactiveMaterial;
    public int materialIndex;
    public bool inactiveMaterialOnCooldown;
    private int presses;
    private float lastPress = -999f;

    /// <summary>What the player's use does: fires the event unless inactive, cooling down or used up.</summary>
    public void Interact()
    {
        if (!active) return;
        if (Time.time - lastPress < pressCooldown) return;
        if (maxPresses > 0 && presses >= maxPresses) return;
        presses++;
        lastPress = Time.time;
        activeEvent?.Invoke();
    }

    public void Reset() { presses = 0; lastPress = -999f; }
    public void SetInteractable(bool b) { active = b; }
}
