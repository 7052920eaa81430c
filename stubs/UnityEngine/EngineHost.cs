// Stand-in for the Unity engine: the host-facing frame driver (not Unity API; used by the example and tests).
namespace UnityEngine
{
    public static class EngineHost
    {
        // One frame: Time, Start, FixedUpdate, Update, Invokes, coroutines, LateUpdate, end-of-frame, pending Destroy.
        public static void Step(float deltaTime) => Runtime.Step(deltaTime);
        // OnApplicationQuit on every live MonoBehaviour, then Application.quitting.
        public static void Quit() => Runtime.Quit();
        // Destroys all objects and clears scene state, time and input; prefab assets (MakePrefab) and the objects made
        // while MakingAssets was on are spared, as a game's assets outlive a restart of its scenes. Random starts
        // from its first seed again, so a boot's rolls don't hang on what ran before it.
        public static void Reset() { Runtime.Reset(); Random.InitState(12345); }
        // While true, every new object is an asset that Reset spares.
        public static bool MakingAssets { get => Runtime.s_MakingAssets; set => Runtime.s_MakingAssets = value; }
        // Marks a root GameObject as a prefab asset: it has no scene (scene.IsValid() is false), never runs,
        // is not found by Find/FindObjectsOfType/Physics; Instantiate gives a live scene copy.
        public static GameObject MakePrefab(GameObject go)
        {
            if ((object)go.transform.parent != null) go.transform.SetParent(null, true);
            bool was = go.activeInHierarchy;
            go.m_IsPrefab = true;
            if (was) Runtime.ActivityChanged(go, false);
            return go;
        }
        // Calls OnGUI in Step when true (off by default).
        public static bool CallOnGUI { get => Runtime.s_CallOnGUI; set => Runtime.s_CallOnGUI = value; }
    }
}
