// Stand-in for the game: an optional setting of a gamemode (shown on the gamemode screen).
using System.Collections.Generic;
using UnityEngine;

public class GamemodeSetting : ScriptableObject
{
    public string id;
    public string title;
    public string description;
    public Color color = Color.white;
    public ProgressionUnlock unlock;
    public List<string> exclusiveSettings = new List<string>();
    public string nameAppend;
    public string leaderboardAppendID;
    public bool allowDownstream;
}
