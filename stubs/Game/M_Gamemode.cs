// Stand-in for the game: a gamemode asset (its regions, settings, start items, rules).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class M_Gamemode : ScriptableObject
{
    public enum GameType { Standard, Speedrun, Deathrun, RunRando }

    [Serializable]
    public class SpawnItem { public string itemid; public int amount = 1; }

    public string gamemodeName = "";
    public GameType modeType = GameType.Standard;
    public int levelsToGenerate = 0;
    public bool isEndless;
    public bool allowIronKnuckle = true;
    public bool allowHardmode = true;
    public bool allowLeaderboardScoring = true;
    public bool useGamemodeSettings;
    public List<GamemodeSetting> gamemodeSettings = new List<GamemodeSetting>();
    public List<SpawnItem> startItems = new List<SpawnItem>();
    public List<M_Level.LevelAssetHolder> playlistLevelAssets = new List<M_Level.LevelAssetHolder>();
    public List<M_Region> regions = new List<M_Region>();
    public List<string> modeTags = new List<string>();
    public float gooSpeedMult = 1f;
    public float gooSpeedIncreaseMult = 1f;
    [NonSerialized] public bool finished;

    /// <summary>A setting is active when the save data has it on for this gamemode.</summary>
    public bool HasActiveSetting(string id)
    {
        if (id == "ironknuckle" && !allowIronKnuckle) return false;
        if (id == "hardmode" && !allowHardmode) return false;
        return StatManager.saveData != null && StatManager.saveData.GetSetting(gamemodeName, id);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsIronKnuckle() => HasActiveSetting("ironknuckle");

    /// <summary>The run is won: scores are kept (on the leaderboard if allowed) and stats saved.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Finish()
    {
        finished = true;
        CommandConsole.Log("Gamemode finished: " + gamemodeName + (allowLeaderboardScoring ? " (scored)" : " (not scored)"));
        StatManager.SaveStats();
    }
}
