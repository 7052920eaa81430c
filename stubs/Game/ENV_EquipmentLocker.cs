// Stand-in for the game: an equipment locker in a level (the arena puts what it holds under it).
using UnityEngine;

public class ENV_EquipmentLocker : MonoBehaviour
{
}
