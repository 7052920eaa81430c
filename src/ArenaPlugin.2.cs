/*
 * Starts each arena feature when the plugin wakes and drives the per-frame ticks. Awake runs each
 * registration through Part, so one feature failing to start is logged and the rest still start.
 * Update ticks the console, save, spawner, level presets, level edits and corpses in that order,
 * all timed under one perf section. The save is flushed when the application quits.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace QuameNix
{
    [BepInPlugin(GUID, "Arena", "0.1.0")]
    [BepInDependency("rentenex.wkmaploader", "1.1.0")]
    public class ArenaPlugin : BaseUnityPlugin
    {
        const string GUID = "rentenex.quamenix";

        /// <summary>
        /// Stays null until Awake assigns it, so nothing may log through it earlier.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;

        static readonly Perf.Section PerfUpdate = Perf.Make("*plugin (console, spawner, presets, edits, corpses)");

        void Awake()
        {
            Log = Logger;
            Part("save", Save.Register);
            Part("campaign", Campaign.Restore);
            Part("kits", Kits.Register);
            Part("game pc", GamePC.Register);
            Part("lobby", Lobby.Register);
            Part("run levels", RunLevels.Register);
            Part("lifespans", Lifespans.Register);
            Part("gallery", Gallery.Register);
            Part("campaign info", CampaignInfo.Register);
            Part("perk trace", PerkTrace.Register);
            Part("spawner", Spawner.Register);
            Part("knuckles", Knuckles.Register);
            Part("sized mobs", SizedMobs.Register);
            Part("bloodbug mother", BloodbugMother.Register);
            Part("swing log", SwingLog.Register);
            Part("hp bars", HpBars.Register);
            Part("boss room", BossRoom.Register);
            // Level presets get their own Harmony instance, with an id derived from the plugin
            // GUID.
            Part("level presets", () => LevelPresets.Register(new Harmony(GUID + ".presets")));
            Part("level edits", LevelEdits.Register);
            Part("perf", Perf.Register);
            Part("aggro", Aggro.Register);
            Part("combo", Combo.Register);
            Part("coin purse", CoinPurse.Register);
            WKMapLoader.MapApi.MapReset += ScoreTitle.Reset;
            WKMapLoader.MapApi.Tick += ScoreTitle.Tick;
            Logger.LogInfo("Arena ready.");
        }

        void Update()
        {
            using (PerfUpdate.Time())
            {
                ArenaConsole.Tick();
                Save.Tick();
                Spawner.Tick();
                LevelPresets.Tick();
                LevelEdits.Tick();
                Corpses.Tick();
            }
        }

        void OnApplicationQuit()
        {
            Save.Flush();
        }

        /// <summary>
        /// Catches any exception from a feature's registration and logs it with the feature name,
        /// so startup goes on.
        /// </summary>
        static void Part(string name, Action register)
        {
            try { register(); }
            catch (Exception e) { Log.LogError($"Arena: '{name}' failed to start: {e}"); }
        }
    }
}
