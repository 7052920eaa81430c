// Stand-in for the game: the shared part of a barnacle tongue (its states).
using System;

[Serializable]
public class Barnacle_Tongue_Core
{
    // The state names differ between callers; the aliases name the same states (DORMANT: home, ready to reach).
    public enum TongueState
    {
        Idle = 0, Aiming = 1, Reaching = 2, Reeling = 3, Retracting = 4, Pulling = 5,
        DORMANT = Aiming, ACTIVE = Reaching, RETRACTING = Retracting,
        Shooting = Reaching, Retracted = Idle
    }
}
