// Stand-in for the game: what unlocks a thing (its requirements and a hint).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ProgressionUnlock : ScriptableObject
{
    [Serializable]
    public class UnlockRequirement { public string stat; public float value; }

    public List<UnlockRequirement> unlockRequirements = new List<UnlockRequirement>();
    public string unlockHint;
    public bool IsUnlocked() => true;
}
