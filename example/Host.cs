// The host's part: starts the game stand-in, the map-loader replacement and the plugin as the loader does,
// runs frames, types console lines and quits. Program.Main and the tests both use it.
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using Object = UnityEngine.Object;
using UnityEngine;
using UnityEngine.SceneManagement;
using WKMapLoader;

namespace QuameNix.Example
{
    public static class Host
    {
        /// <summary>Every log line since the last Boot: plugin log, console output, titles, says.</summary>
        public static List<string> Lines { get; } = new List<string>();

        /// <summary>Starts everything afresh and returns the plugin. A map name or path, or null for none.</summary>
        public static ArenaPlugin Boot(string configDir = null, string map = "quamenix")
        {
            // A second boot in the same process starts from a clean slate: no patches, objects or handlers left.
            new Harmony("quamenix.example.host").UnpatchAll();
            MapApi.Clear();
            EngineHost.Reset();
            GameHost.Reset();
            lock (Lines) Lines.Clear();
            Application.logMessageReceived -= OnLog;
            Application.logMessageReceived += OnLog;

            configDir ??= Path.Combine(Path.GetTempPath(), "quamenix-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(configDir);
            Paths.ConfigPath = configDir;

            GameHost.Start();
            // The loader's way: the plugins are components of one object that outlives scene loads, added
            // (Awake runs) dependency first; then the game shows its main menu.
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent<MapLoaderPlugin>();
            var plugin = manager.AddComponent<ArenaPlugin>();
            SceneManager.LoadScene(GameHost.MenuScene);
            if (map != null) MapApi.LoadMap(map);
            Frames(1);
            return plugin;
        }

        /// <summary>Runs n frames of dt seconds each.</summary>
        public static void Frames(int n, float dt = 1 / 60f)
        {
            for (int i = 0; i < n; i++) EngineHost.Step(dt);
        }

        /// <summary>A line typed into the game's console.</summary>
        public static void Type(string line) => CommandConsole.Run(line);

        /// <summary>Quits as the game does (OnApplicationQuit everywhere), so the save is flushed.</summary>
        public static void Quit() => EngineHost.Quit();

        static void OnLog(string condition, string stackTrace, LogType type)
        {
            var line = type == LogType.Exception && !string.IsNullOrEmpty(stackTrace) ? condition + "\n" + stackTrace : condition;
            lock (Lines) Lines.Add(line);
        }
    }
}
