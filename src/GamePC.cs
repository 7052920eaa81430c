/*
 * Copies the game's own consoles into map parts carrying the "arenapc" tag. The first tag argument
 * picks a kind, and any further arguments are passed on as desktop apps. Source loads the kind's
 * level through Addressables once, finds the console by its path and caches it, a failure
 * included. Build instantiates that source under the part while inactive and gives each copy its
 * own computer id. It then turns the copy so the player spot faces along the part's forward and
 * lifts it until its lowest mesh point sits at the part's height.
 */
using System.Collections.Generic;
using System;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using WKMapLoader;

namespace QuameNix
{
    // the game's own upgrade consoles into a map - `arenapc <kind> [app ...]`
    internal static class GamePC
    {
        /// <summary>
        /// Case-insensitive map from kind to the level id and the console's path inside that
        /// level's prefab.
        /// </summary>
        private static readonly Dictionary<string, (string level, string path)> Kinds =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
            {
                ["training"] = ("T1_Foundations_Start_01", "Entities/Props/Prop_UpgradeConsole_Training"),
                ["playground"] = ("MX_Playground", "New Stuff/Testing/Prop_UpgradeConsole_ScreenAndDisk"),
                ["station"] = ("M3_Habitation_Shaft_Intro", "Entities/Props/Prop_UpgradeConsole_Main"),
                ["unstable"] = ("M1_Silos_SafeArea_01", "Entities (1)/Prop_UpgradeConsole_Experimental"),
                ["scanner"] = ("Campaign_Interlude_Habitation_To_Abyss_01",
                    "Exterior/HadalDiver/Call Platform/Research Pod/Prop_ComputerConsole_Basic"),
                ["unlocker"] = ("M1_Intro_01", "Entities/Prop_ComputerConsole_Basic"),
                ["documents"] = ("M3_Habitation_Lab_Lobby", "Level_Main/Entities (1)/Prop_ComputerConsole_Basic.02"),
            };

        /// <summary>
        /// Also holds null for kinds that failed, so they are not retried.
        /// </summary>
        private static readonly Dictionary<string, GameObject> sources = new Dictionary<string, GameObject>();
        private static readonly List<AsyncOperationHandle<GameObject>> handles = new List<AsyncOperationHandle<GameObject>>();
        /// <summary>
        /// Rises with every copy in the session, so names and computer ids don't repeat.
        /// </summary>
        private static int count;

        public static void Register()
        {
            MapApi.RegisterTag("arenapc", part =>
            {
                // Kind defaults to "training"; every later argument names an app.
                string[] args = part.Args("arenapc");
                Build(part.GameObject, args.Length > 0 ? args[0] : "training",
                    args.Skip(1).ToArray());
            });
        }

        private static void Build(GameObject at, string kind, string[] apps)
        {
            GameObject src = Source(kind);
            if (src == null) { ArenaPlugin.Log.LogWarning($"gamepc: console '{kind}' not found."); return; }

            // copy the level's console, inactive while it is set up
            bool was = src.activeSelf;
            src.SetActive(false);
            GameObject copy = UnityEngine.Object.Instantiate(src, at.transform, false);
            src.SetActive(was);
            copy.name = "gamepc_" + kind + "_" + ++count;
            copy.transform.localPosition = Vector3.zero;
            // the part's rotation, plus the console's own rotation relative to its level
            copy.transform.rotation = at.transform.rotation
                * (Quaternion.Inverse(src.transform.root.rotation) * src.transform.rotation);
            // The source's world scale becomes the copy's local scale under the part.
            copy.transform.localScale = src.transform.lossyScale;

            // each copy gets its own computer id
            OS_Computer_Interface pc = copy.GetComponentInChildren<OS_Computer_Interface>(true);
            if (pc != null) pc.computerID = "IXTELOR_PC_" + count;
            if (pc != null && apps.Length > 0)
            {
                // A null result keeps the console's existing desktop data.
                OS_DiskData d = PcDesktop.Make(pc.desktopData, apps);
                if (d != null) pc.desktopData = d;
            }

            // turn it so the player's spot at the console lies along the part's forward
            Transform player = pc?.playerPosition;
            // Both vectors are flattened. FromToRotation turns the copy about the vertical until
            // its player spot lies in the direction of the part's forward; nearly zero vectors
            // skip this.
            if (player != null)
            {
                Vector3 to = Vector3.ProjectOnPlane(player.position - copy.transform.position, Vector3.up);
                Vector3 fwd = Vector3.ProjectOnPlane(at.transform.forward, Vector3.up);
                if (to.sqrMagnitude > 1e-4f && fwd.sqrMagnitude > 1e-4f)
                    copy.transform.rotation = Quaternion.FromToRotation(to.normalized, fwd.normalized)
                        * copy.transform.rotation;
            }
            // sit on the part's level: the model's floor isn't always at its origin,
            // which otherwise leaves it in the air / in the floor
            float lowest = float.MaxValue;
            // Takes the eight corners of each mesh's local bounds into world space and keeps the
            // lowest y.
            foreach (MeshFilter mf in copy.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh m = mf.sharedMesh;
                if (m == null) continue;
                Bounds bd = m.bounds;
                for (int c = 0; c < 8; c++)
                    lowest = Mathf.Min(lowest, mf.transform.TransformPoint(
                        bd.center + Vector3.Scale(bd.extents,
                            new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1,
                                (c & 4) == 0 ? -1 : 1))).y);
            }
            // A part at y = 10 with a lowest corner at 9.6 moves the copy up 0.4; with no meshes
            // the copy is not moved.
            if (lowest < float.MaxValue) copy.transform.position += Vector3.up * (at.transform.position.y - lowest);

            copy.SetActive(true);
            ArenaPlugin.Log.LogInfo($"gamepc: {copy.name} ({pc?.desktopData?.name}) at {copy.transform.position}, id {pc?.computerID}");
        }

        // the level's original console object
        internal static GameObject Source(string kind)
        {
            // A cached null returns here too, so a kind that failed is tried only once.
            if (sources.TryGetValue(kind, out GameObject g)) return g;
            // Storing null first leaves null cached on every early return and on exceptions.
            sources[kind] = null;
            if (!Kinds.TryGetValue(kind, out var k))
            { ArenaPlugin.Log.LogWarning($"gamepc: unknown kind '{kind}' (have: {string.Join(", ", Kinds.Keys)})"); return null; }
            try
            {
                M_Level.LevelAssetHolder lv = CL_AssetManager.GetLevelAsset(k.level, "");
                if (lv?.levelAssetReference == null)
                { ArenaPlugin.Log.LogWarning($"gamepc: level '{k.level}' not in the game's database."); return null; }
                AsyncOperationHandle<GameObject> op = Addressables.LoadAssetAsync<GameObject>(
                    lv.levelAssetReference.RuntimeKey);
                GameObject level = op.WaitForCompletion();
                if (op.Status != AsyncOperationStatus.Succeeded || level == null)
                { ArenaPlugin.Log.LogWarning($"gamepc: level '{k.level}' failed to load."); return null; }
                handles.Add(op);  // kept loaded for the session
                // The path is looked up from the loaded level prefab's root.
                Transform t = level.transform.Find(k.path);
                if (t == null) ArenaPlugin.Log.LogWarning($"gamepc: '{k.path}' not in level '{k.level}'.");
                sources[kind] = t?.gameObject;
            }
            catch (Exception e) { ArenaPlugin.Log.LogWarning($"gamepc: {e.Message}"); }
            return sources[kind];
        }
    }
}
