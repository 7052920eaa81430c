// Stand-in for the game: an asset database (lists of prefabs, levels, regions, gamemodes) the asset manager combines.
using System.Collections.Generic;
using UnityEngine;

public class WKAssetDatabase : ScriptableObject
{
    public string id;
    public List<GameObject> entityPrefabs = new List<GameObject>();
    public List<GameObject> denizenPrefabs = new List<GameObject>();
    public List<GameObject> itemPrefabs = new List<GameObject>();
    public List<GameObject> propPrefabs = new List<GameObject>();
    public List<M_Level.LevelAssetHolder> levelAssets = new List<M_Level.LevelAssetHolder>();
    public List<M_Region> regionAssets = new List<M_Region>();
    public List<M_Gamemode> gamemodeAssets = new List<M_Gamemode>();
    public List<Perk> perkAssets = new List<Perk>();
    public List<Facility> facilityAssets = new List<Facility>();
    public List<Trinket> trinketAssets = new List<Trinket>();
}
