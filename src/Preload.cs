using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Action = System.Action;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;
using Physics = UnityEngine.Physics;
using RaycastHit = UnityEngine.RaycastHit;
using QueryTriggerInteraction = UnityEngine.QueryTriggerInteraction;
using Vector2 = UnityEngine.Vector2;

namespace QuameNix
{
    // A level is fetched when the game asks the asset manager for it. Starting the fetch early hides that
    // wait; once a fetch here has the level, Get hands it over.
    internal static class Preload
    {
        // Stock levels fetched as soon as the main menu is up.
        static readonly string[] Warm = { "M1_Silos_SafeArea_Endless_01", "T1_Foundations_Start_01", "MX_Playground" };

        /// <summary>
        /// One handle per level id; an id present here is loading or loaded, which is what stops
        /// repeat fetches.
        /// </summary>
        static readonly Dictionary<string, AsyncOperationHandle<GameObject>> loads = new Dictionary<string, AsyncOperationHandle<GameObject>>();

        public static void Register()
        {
            // Every time the main menu loads, start fetching the warm levels.
            SceneManager.sceneLoaded += (s, _) =>
            {
                // Runs on every return to the menu; ids already held are skipped, so only dropped
                // ones are fetched again.
                if (s.name != "Main-Menu") return;
                foreach (var id in Warm) Start(id);
            };
        }

        // Fetches the level the asset manager would, under the id its name takes. No-op while one is
        // going or filled.
        public static void Start(string id)
        {
            if (loads.ContainsKey(id)) return;
            // A throw from the lookup is logged and nothing is added, so a later call tries again.
            try { Start(CL_AssetManager.GetLevelAsset(id, "")); }
            catch (Exception e) { ArenaPlugin.Log.LogWarning($"Preload '{id}': {e.Message}"); }
        }

        // Fetches the level a holder refers to, once per id.
        public static void Start(M_Level.LevelAssetHolder h)
        {
            if (h?.levelAssetReference == null || loads.ContainsKey(h.id)) return;
            loads[h.id] = Addressables.LoadAssetAsync<GameObject>(h.levelAssetReference.RuntimeKey);
        }

        // True when nothing is pending for the holder or its fetch has finished.
        public static bool Ready(M_Level.LevelAssetHolder h)
            => h == null || !loads.TryGetValue(h.id, out var op) || op.IsDone;

        // The level in a holder, loading it now if nothing has yet.
        public static GameObject Get(M_Level.LevelAssetHolder h)
        {
            if (h == null) return null;
            // A level the game already holds is used as is and nothing is fetched.
            var now = h.GetLevel()?.gameObject;
            if (now != null) return now;
            Start(h);
            if (!loads.TryGetValue(h.id, out var op)) return null;
            var t = Stopwatch.StartNew();
            // Blocks until the fetch finishes; waits over 50 ms are logged to show where fetching
            // early fell short.
            var go = op.WaitForCompletion();
            if (t.ElapsedMilliseconds > 50) ArenaPlugin.Log.LogInfo($"Preload: waited {t.ElapsedMilliseconds} ms for {h.id}");
            if (op.Status == AsyncOperationStatus.Succeeded && go != null) return go;
            ArenaPlugin.Log.LogWarning($"Preload: level '{h.id}' failed to load: {op.OperationException?.Message}");
            Addressables.Release(op);                         // so a later call starts a fresh fetch
            loads.Remove(h.id);
            return null;
        }

        // Releases every fetched level that is not in ids, keeping the warm stock levels regardless.
        public static void Keep(IEnumerable<string> ids)
        {
            var keep = new HashSet<string>(ids ?? Enumerable.Empty<string>());
            // ToList copies the keys first so entries can be removed in the loop. Warm levels are
            // never released here.
            foreach (var k in loads.Keys.Where(k => !keep.Contains(k) && !Warm.Contains(k)).ToList())
            {
                if (loads[k].IsValid()) Addressables.Release(loads[k]);
                loads.Remove(k);
            }
        }
    }
}
