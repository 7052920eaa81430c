// Stand-in for the game: a facility asset (a set of upgrades sold at a terminal).
using System;
using System.Collections.Generic;
using UnityEngine;

public class Facility : ScriptableObject
{
    public static Action onPurchaseUpgrade;

    public string id;
    public List<FacilityUpgrade> upgrades = new List<FacilityUpgrade>();
    public List<Facility> subFacilities = new List<Facility>();

    public List<FacilityUpgrade> GetUpgrades()
    {
        var all = new List<FacilityUpgrade>(upgrades ?? new List<FacilityUpgrade>());
        if (subFacilities != null) foreach (var s in subFacilities) if (s != null) all.AddRange(s.GetUpgrades());
        return all;
    }
}
