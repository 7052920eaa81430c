// Stand-in for the Unity engine: UnityEngine.SceneManagement (one active scene, sceneLoaded events, LoadScene).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    [Serializable]
    public struct Scene : IEquatable<Scene>
    {
        internal int m_Handle;
        internal string m_Name;
        internal int m_BuildIndex;
        public int handle => m_Handle;
        public string name { get => m_Name; set => m_Name = value; }
        public string path => m_Handle == 0 ? null : "Assets/Scenes/" + m_Name + ".unity";
        public int buildIndex => m_Handle == 0 ? -1 : m_BuildIndex;
        public bool isLoaded => m_Handle != 0;
        /// <summary>
        /// Fixed false in this stub. Unity reports whether the scene has unsaved changes.
        /// </summary>
        public bool isDirty => false;
        public int rootCount => GetRootGameObjects().Length;
        public bool IsValid() => m_Handle != 0;
        public GameObject[] GetRootGameObjects()
        {
            if (m_Handle == 0) return new GameObject[0];
            bool ddol = m_Handle == SceneManager.s_DontDestroyScene.m_Handle;
            int h = m_Handle;
            return Runtime.SceneRoots().Select(t => t.gameObject).Where(g => ddol ? g.m_DontDestroy : (!g.m_DontDestroy && h == SceneManager.s_Active.m_Handle)).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }
        public static bool operator ==(Scene a, Scene b) => a.m_Handle == b.m_Handle;
        public static bool operator !=(Scene a, Scene b) => a.m_Handle != b.m_Handle;
        public bool Equals(Scene o) => m_Handle == o.m_Handle;
        public override bool Equals(object o) => o is Scene s && Equals(s);
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        static int s_NextHandle = 2;
        internal static Scene s_Active = new Scene { m_Handle = 2, m_Name = "Main", m_BuildIndex = 0 };
        internal static Scene s_DontDestroyScene = new Scene { m_Handle = 1, m_Name = "DontDestroyOnLoad", m_BuildIndex = -1 };
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        /// <summary>
        /// Always 1 in this stub, even after additive loads. Unity counts every loaded scene.
        /// </summary>
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => s_Active;
        /// <summary>
        /// The index is ignored, so any value gives the active scene.
        /// </summary>
        public static Scene GetSceneAt(int index) => s_Active;
        public static Scene GetSceneByName(string name) => s_Active.name == name ? s_Active : default;
        public static bool SetActiveScene(Scene scene) => scene == s_Active;

        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(int sceneBuildIndex) => LoadScene("Scene" + sceneBuildIndex, LoadSceneMode.Single);
        /// <summary>
        /// Runs synchronously, destroying roots and raising every event inside this call, whereas
        /// Unity completes LoadScene on the next frame. Additive mode creates no scene here and
        /// only raises sceneLoaded for the current active scene.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            var old = s_Active;
            if (mode == LoadSceneMode.Single)
            {
                foreach (var t in Runtime.SceneRoots()) if (!t.gameObject.m_DontDestroy) Runtime.DestroyNow(t.gameObject);
                sceneUnloaded?.Invoke(old);
                s_Active = new Scene { m_Handle = ++s_NextHandle, m_Name = sceneName, m_BuildIndex = 0 };
                Time.s_LevelLoadTime = Time.time;
                activeSceneChanged?.Invoke(old, s_Active);
            }
            sceneLoaded?.Invoke(s_Active, mode);
        }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(int sceneBuildIndex, LoadSceneMode mode = LoadSceneMode.Single) { LoadScene(sceneBuildIndex); return new AsyncOperation(); }
        /// <summary>
        /// Does nothing in this stub: no scene is unloaded and sceneUnloaded is never raised.
        /// </summary>
        public static AsyncOperation UnloadSceneAsync(string sceneName) => new AsyncOperation();
        public static AsyncOperation UnloadSceneAsync(Scene scene) => new AsyncOperation();

        internal static void ResetState()
        {
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null;
            s_Active = new Scene { m_Handle = ++s_NextHandle, m_Name = "Main", m_BuildIndex = 0 };
        }
    }
}
