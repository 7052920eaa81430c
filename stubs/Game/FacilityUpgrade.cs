// Stand-in for the game: one upgrade card of a facility.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Owned only if the saved facility data says so.
/// </summary>
public class FacilityUpgrade : ScriptableObject
{
    public string id;
    public int cost;
    public string cardName;
    public string description;
    public Sprite cardArt;
    public FacilityUpgrade prerequisiteUpgrade;
    public string unlockDesc;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOwned(string facilityId)
        => StatManager.saveData != null && StatManager.saveData.GetFacility(facilityId).GetUpgrade(id)?.owned == true;
}
