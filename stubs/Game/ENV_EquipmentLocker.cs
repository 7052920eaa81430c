// Stand-in for the game: an equipment locker in a level (holds items behind a door).
using System.Collections.Generic;
using UnityEngine;

public class ENV_EquipmentLocker : MonoBehaviour
{
    public List<Transform> itemSpots = new List<Transform>();
    public bool open;

    public void Open() { open = true; }
    public void Close() { open = false; }
}
