// A small working replacement for the map-loader mod: the plugin object the loader adds; it drives MapApi each frame.
using BepInEx;
using UnityEngine;

namespace WKMapLoader
{
    [BepInPlugin("rentenex.wkmaploader", "WKMapLoader", "1.1.0")]
    public class MapLoaderPlugin : BaseUnityPlugin
    {
        internal static MapLoaderPlugin Instance;

        void Awake()
        {
            Instance = this;
            DontDestroyOnLoad(gameObject);
            MapApi.Log = Logger;
            MapApi.Hook();
        }

        void Update() => MapApi.Frame();

        void OnDestroy() { if (Instance == this) Instance = null; }
    }
}
