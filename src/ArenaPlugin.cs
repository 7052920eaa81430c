/*
 * Serves as the BepInEx entry point for the arena mod. Awake stores the logger and starts every
 * feature through Part, in the order written, so one that throws is logged and skipped while the
 * rest still start. Update drives the per-frame ticks of several features under a single perf
 * section, while score titles tick from the map loader instead. On quit, the save is flushed.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;

namespace QuameNix;

/// <summary>
/// The dependency line below makes BepInEx load the map loader first, whose MapApi events the parts
/// subscribe to.
/// </summary>
[BepInPlugin("rentenex.quamenix", "Arena", "0.1.0")]
[BepInDependency("rentenex.wkmaploader", "1.1.0")]
public class ArenaPlugin : BaseUnityPlugin
{
    /// <summary>
    /// It is null until Awake runs; other classes log through it.
    /// </summary>
    internal static ManualLogSource Log;

    /// <summary>
    /// One timing covers every tick in Update together.
    /// </summary>
    private static readonly Perf.Section PerfUpdate = Perf.Make("*plugin (console, spawner, presets, edits, corpses, boss mode)");

    void Awake()
    {
        Log = Logger;

        Part("save", Save.Register);
        Part("campaign", Campaign.Restore);
        Part("preload", Preload.Register);
        Part("kits", Kits.Register);
        Part("game pc", GamePC.Register);
        Part("lobby", Lobby.Register);
        Part("run levels", RunLevels.Register);
        Part("mass", Mass.Register);
        Part("item banner", ItemBanner.Register);
        Part("disk respawn", DiskRespawn.Register);
        Part("pipeworks waves", PipeWaves.Register);
        Part("pipeworks finale", PipeFinal.Register);
        Part("gas mist", GasMist.Register);
        Part("blue gasbag", GasbagBlue.Register);
        Part("hopper ball", HopperBall.Register);
        Part("copper hopper", CopperHopper.Register);
        Part("split ball", SplitBall.Register);
        Part("shockwave", ShockWave.Register);
        Part("lifespans", Lifespans.Register);
        Part("gallery", Gallery.Register);
        Part("campaign info", CampaignInfo.Register);
        Part("perk trace", PerkTrace.Register);
        Part("spawner", Spawner.Register);
        Part("arena spawn", ArenaSpawn.Register);
        Part("knuckles", Knuckles.Register);
        Part("arena hammer", ArenaHammer.Register);
        Part("melee", Melee.Register);
        Part("grapple", Grapple.Register);
        Part("shield", Shield.Register);
        // ArenaItems.Register calls Ensure on the knuckles, hammer, grapple and shield, so it
        // follows their own Register calls.
        Part("items", ArenaItems.Register);
        Part("sized mobs", SizedMobs.Register);
        Part("bloodbug mother", BloodbugMother.Register);
        Part("swing log", SwingLog.Register);
        Part("hp bars", HpBars.Register);
        Part("armour", Armour.Register);
        Part("boss room", BossRoom.Register);
        Part("weapon lockers", WeaponLockers.Register);
        // Presets and boss mode get Harmony instances with their own ids.
        Part("level presets", () => LevelPresets.Register(new Harmony("rentenex.quamenix.presets")));
        Part("level edits", LevelEdits.Register);
        Part("perf", Perf.Register);
        Part("aggro", Aggro.Register);
        Part("combo", Combo.Register);
        Part("coin purse", CoinPurse.Register);
        Part("gear upgrades", Upgrades.Register);
        Part("hud", Hud.Register);
        Part("boss mode", () => BossMode.Register(new Harmony("rentenex.quamenix.bossmode")));

        // Score titles: cleared on a map reset, shown from the tick.
        WKMapLoader.MapApi.MapReset += ScoreTitle.Reset;
        // Titles are shown after their delay from the map loader's tick, not from Update.
        WKMapLoader.MapApi.Tick += ScoreTitle.Tick;

        Logger.LogInfo("Arena ready.");
    }

    void Update()
    {
        using (PerfUpdate.Time())
        {
            // The console tick comes first, so commands added during Awake are built before other
            // ticks run.
            ArenaConsole.Tick();
            Save.Tick();
            Spawner.Tick();
            LevelPresets.Tick();
            LevelEdits.Tick();
            Corpses.Tick();
            BossMode.Tick();
        }
    }

    /// <summary>
    /// Writes any pending save data before the game closes.
    /// </summary>
    void OnApplicationQuit() => Save.Flush();

    // One broken piece must not stop the rest from starting.
    static void Part(string name, System.Action register)
    {
        // A part that fails partway keeps whatever it had already registered.
        try { register(); }
        catch (System.Exception e) { Log.LogError($"Arena: '{name}' failed to start: {e}"); }
    }
}
