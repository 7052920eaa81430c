// Stand-in for the game: a trinket or binding, a perk picked before a run that changes the score.
using System.Collections.Generic;
using UnityEngine;

public class Trinket : ScriptableObject
{
    public class TrinketScore
    {
        public float trinketValue;
        public float bindingValue;
    }

    public string title = "";
    public string description = "";
    public Sprite icon;
    public bool comingSoon;
    public bool isBinding;
    public float scoreValue = 0.1f;
    public List<Perk> perks = new List<Perk>();

    public string GetDescription() => description;

    // Gives the player the trinket's perks for a run.
    public void Activate(float multiplier)
    {
        var p = ENT_Player.playerObject;
        if (p == null || perks == null) return;
        foreach (var perk in perks) if (perk != null) p.AddPerk(perk, 1, false);
    }

    public static TrinketScore CalculateScoreFromTrinkets(List<Trinket> trinkets)
    {
        var s = new TrinketScore();
        if (trinkets == null) return s;
        foreach (var t in trinkets)
        {
            if (t == null) continue;
            if (t.isBinding) s.bindingValue += t.scoreValue; else s.trinketValue += t.scoreValue;
        }
        return s;
    }
}
