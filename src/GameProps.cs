using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace QuameNix
{
    // game props pulled out of the game's own level assets with the game's own API calls
    internal static class GameProps
    {
        // the levels searched for props, in priority order
        static readonly string[] SourceLevels = { "Training_Level_01", "M3_Habitation_Pier_03" };
        static readonly List<GameObject> sources = new List<GameObject>();
        /// <summary>
        /// These handles are never released, so the level assets stay loaded.
        /// </summary>
        static readonly List<AsyncOperationHandle<GameObject>> handles = new List<AsyncOperationHandle<GameObject>>();
        static readonly Dictionary<string, MeshFilter> cache = new Dictionary<string, MeshFilter>();

        // the mesh, its materials, and the CL_Button on the same object, if any
        public static bool TryGet(string meshName, out Mesh mesh, out Material[] mats, out CL_Button button)
        {
            mesh = null; mats = null; button = null;
            // A cached MeshFilter that has since been destroyed is searched for again.
            if (!cache.TryGetValue(meshName, out var src) || src == null)
            {
                LoadSources();
                // The source levels come first, then any MeshFilter already loaded anywhere.
                src = sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                    .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                  ?? Resources.FindObjectsOfTypeAll<MeshFilter>()
                    .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName);
                // A miss is not cached, so the next call searches again. The levels themselves are
                // not reloaded.
                if (src == null) return false;
                cache[meshName] = src;
            }
            mesh = src.sharedMesh;
            // A prop with no MeshRenderer gets an empty array.
            mats = src.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
            button = src.GetComponent<CL_Button>();
            return true;
        }

        // the mesh in the loaded source levels, preferring one that has a CL_Button
        // somewhere under it
        public static MeshFilter FindTree(string meshName)
        {
            LoadSources();
            return sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                .Where(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                .OrderByDescending(m => m.GetComponentsInChildren<CL_Button>(true).Length > 0).FirstOrDefault();
        }

        // one load per source level, tried once; the handles are kept so the loads stay alive
        static void LoadSources()
        {
            // Marked before loading, so a failed level is never retried.
            if (sourcesTried) return; sourcesTried = true;
            foreach (var name in SourceLevels)
            {
                try
                {
                    var asset = CL_AssetManager.GetLevelAsset(name);
                    if (asset?.levelAssetReference == null) { ArenaPlugin.Log.LogWarning($"Prop source level '{name}' not in the game's database."); continue; }
                    var op = Addressables.LoadAssetAsync<GameObject>(asset.levelAssetReference.RuntimeKey);
                    // Blocks until the level asset has loaded.
                    var go = op.WaitForCompletion();
                    if (op.Status == AsyncOperationStatus.Succeeded && go != null) { handles.Add(op); sources.Add(go); }
                    else ArenaPlugin.Log.LogWarning($"Prop source level '{name}' failed to load: {op.OperationException?.Message}");
                }
                catch (Exception e) { ArenaPlugin.Log.LogWarning($"Prop source level '{name}': {e.Message}"); }
            }
        }
        static bool sourcesTried;
    }
}
