// Stand-in for the game: a level (room) of the world, with its entrance and exit, and the asset holder that names it.
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AddressableAssets;

public class M_Level : MonoBehaviour
{
    /// <summary>A named reference to a level prefab (what the asset databases and regions list).</summary>
    [Serializable]
    public class LevelAssetHolder
    {
        public string id;
        public float length = 20f;
        public bool pauseGeneration;
        public M_Region region;
        public M_Subregion subregion;
        public AssetReference levelAssetReference;
        [NonSerialized] public GameObject prefab;

        public M_Level GetLevel() => prefab != null ? prefab.GetComponent<M_Level>() : null;
    }

    public string levelName;
    public SpawnTable.SpawnSettings spawnSettings = new SpawnTable.SpawnSettings();
    public Transform spawnPosition;
    public Transform levelEntrance;
    public Transform levelExit;
    public GameObject lodAsset;
    public bool loadAdjacent;
    public bool safeArea;
    public M_Region region;
    public M_Subregion subregion;
    private Bounds currentBoundsLocal = new Bounds(new Vector3(0, 5, 0), new Vector3(10, 10, 10));

    public Transform GetLevelEntrance() => levelEntrance != null ? levelEntrance : transform;
    public Transform GetLevelExit() => levelExit != null ? levelExit : transform;
    public Bounds GetLocalBounds() => currentBoundsLocal;

    public void OnSpawn(M_Region region, M_Subregion subregion)
    {
        if (region != null) this.region = region;
        if (subregion != null) this.subregion = subregion;
    }
}
