using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace QuameNix
{
    /// <summary>The game's own built parts, by mesh name. Their meshes, materials and buttons are
    /// taken from shipped levels, which are loaded once on first use. When those levels lack a mesh,
    /// any loaded mesh filter of that name is used.</summary>
    internal static class GameProps
    {
        static readonly string[] SourceLevels = { "Training_Level_01", "M3_Habitation_Pier_03" };
        static readonly List<GameObject> sources = new List<GameObject>();
        static readonly List<AsyncOperationHandle<GameObject>> handles = new List<AsyncOperationHandle<GameObject>>();
        static bool sourcesTried;

        /// <summary>Mesh filters already found, by mesh name.</summary>
        static readonly Dictionary<string, MeshFilter> cache = new Dictionary<string, MeshFilter>();

        public static bool TryGet(string meshName, out Mesh mesh, out Material[] mats, out CL_Button button)
        {
            mesh = null; mats = null; button = null;
            // A cached filter whose object was destroyed compares equal to null under Unity, so it
            // is looked up again.
            if (!cache.TryGetValue(meshName, out var f) || f == null)
            {
                LoadSources();
                // The shipped source levels are searched first; any loaded mesh filter of that
                // name is the fallback.
                f = sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                    .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                    ?? Resources.FindObjectsOfTypeAll<MeshFilter>()
                    .FirstOrDefault(m => m.sharedMesh != null && m.sharedMesh.name == meshName);
                if (f == null)
                    return false;
                cache[meshName] = f;
            }
            mesh = f.sharedMesh;
            // A filter with no renderer gives an empty material array, never null.
            mats = f.GetComponent<MeshRenderer>()?.sharedMaterials ?? new Material[0];
            button = f.GetComponent<CL_Button>();
            return true;
        }

        /// <summary>The shipped mesh filter of that name in the source levels, preferring one
        /// with buttons under it.</summary>
        public static MeshFilter FindTree(string meshName)
        {
            LoadSources();
            return sources.SelectMany(s => s.GetComponentsInChildren<MeshFilter>(true))
                .Where(m => m.sharedMesh != null && m.sharedMesh.name == meshName)
                .OrderByDescending(m => m.GetComponentsInChildren<CL_Button>(true).Length != 0)
                .FirstOrDefault();
        }

        static void LoadSources()
        {
            // Loading is tried only once per session, even when it failed, so a missing level is
            // not retried on every lookup.
            if (sourcesTried)
                return;
            sourcesTried = true;
            foreach (var level in SourceLevels)
            {
                try
                {
                    var asset = CL_AssetManager.GetLevelAsset(level, "");
                    if (asset?.levelAssetReference == null)
                    {
                        ArenaPlugin.Log.LogWarning($"Prop source level '{level}' not in the game's database.");
                        continue;
                    }
                    var h = Addressables.LoadAssetAsync<GameObject>(asset.levelAssetReference.RuntimeKey);
                    // Blocks the main thread until the level asset is loaded, so the mesh lookups
                    // can run at once.
                    var go = h.WaitForCompletion();
                    if (h.Status == AsyncOperationStatus.Succeeded && go != null)
                    {
                        handles.Add(h);  // held for the session, so the part meshes stay in memory
                        sources.Add(go);
                    }
                    else
                        ArenaPlugin.Log.LogWarning($"Prop source level '{level}' failed to load: {h.OperationException?.Message}");
                }
                catch (Exception e) { ArenaPlugin.Log.LogWarning($"Prop source level '{level}': {e.Message}"); }
            }
        }
    }
}
