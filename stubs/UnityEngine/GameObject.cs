// Stand-in for the Unity engine: GameObject (components, activity, Find, tags, layers, scene).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }

    public sealed class GameObject : Object
    {
        internal Transform m_Transform;
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        internal bool m_DontDestroy;
        internal bool m_IsPrefab;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool isStatic { get; set; }

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            t.m_GameObject = this;
            m_Transform = t;
            m_Components.Add(t);
            Runtime.AddRoot(t);
            foreach (var c in components) if (c != typeof(Transform) && c != typeof(RectTransform)) AddComponent(c);
        }

        public GameObject gameObject => this;
        public Transform transform => m_Transform;
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Destroyed || !m_ActiveSelf) return false;
                var p = m_Transform.m_Parent;
                return (object)p == null ? !m_IsPrefab : p.m_GameObject.activeInHierarchy;
            }
        }
        [Obsolete] public bool active { get => activeInHierarchy; set => SetActive(value); }
        public Scene scene
        {
            get
            {
                var root = m_Transform.root.m_GameObject;
                if (root.m_IsPrefab || m_Destroyed) return default;
                return root.m_DontDestroy ? SceneManager.s_DontDestroyScene : SceneManager.GetActiveScene();
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Runtime.ActivityChanged(this, now);
        }

        /// <summary>
        /// Tags are compared only as plain strings here. Unity reports an error when the tag is not
        /// defined.
        /// </summary>
        public bool CompareTag(string tag) => this.tag == tag;

        // ---- components ----
        public Component AddComponent(Type componentType) => Runtime.AddComponent(this, componentType);
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (IsAlive(c) && c.GetType().Name == type) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return IsAlive(component); }

        public Component[] GetComponents(Type type) => m_Components.Where(c => IsAlive(c) && type.IsInstanceOfType(c)).ToArray();
        public T[] GetComponents<T>() => m_Components.Where(c => IsAlive(c) && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return null;
            foreach (var c in m_Components) if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            foreach (var ch in m_Transform.m_Children.ToArray())
            {
                var r = ch.m_GameObject.GetComponentInChildren(type, includeInactive);
                if ((object)r != null) return r;
            }
            return null;
        }
        public T GetComponentInChildren<T>() => (T)(object)GetComponentInChildren(typeof(T), false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);

        public Component[] GetComponentsInChildren(Type type) => GetComponentsInChildren(type, false);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive)
        {
            var list = new List<Component>();
            CollectChildren(type, includeInactive, list);
            return list.ToArray();
        }
        void CollectChildren(Type type, bool includeInactive, List<Component> list)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components) if (IsAlive(c) && type.IsInstanceOfType(c)) list.Add(c);
            foreach (var ch in m_Transform.m_Children.ToArray()) ch.m_GameObject.CollectChildren(type, includeInactive, list);
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren(typeof(T), false).Cast<T>().ToArray();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }

        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                var g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g.m_Components) if (IsAlive(c) && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }
        public T GetComponentInParent<T>() => (T)(object)GetComponentInParent(typeof(T), false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component[] GetComponentsInParent(Type type, bool includeInactive = false)
        {
            var list = new List<Component>();
            for (var t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                var g = t.m_GameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                foreach (var c in g.m_Components) if (IsAlive(c) && type.IsInstanceOfType(c)) list.Add(c);
            }
            return list.ToArray();
        }
        public T[] GetComponentsInParent<T>() => GetComponentsInParent(typeof(T), false).Cast<T>().ToArray();
        public T[] GetComponentsInParent<T>(bool includeInactive) => GetComponentsInParent(typeof(T), includeInactive).Cast<T>().ToArray();

        // ---- messages ----
        public void SendMessage(string methodName) => SendMessage(methodName, null, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, object value) => SendMessage(methodName, value, SendMessageOptions.RequireReceiver);
        public void SendMessage(string methodName, SendMessageOptions options) => SendMessage(methodName, null, options);
        /// <summary>
        /// The options argument is ignored. A missing receiver is silently skipped, even with
        /// RequireReceiver, where Unity logs an error.
        /// </summary>
        public void SendMessage(string methodName, object value, SendMessageOptions options)
        {
            foreach (var c in m_Components.ToArray()) if (c is MonoBehaviour mb && IsAlive(mb)) Runtime.CallByName(mb, methodName, value);
        }
        /// <summary>
        /// As in SendMessage, the options argument is ignored, so a message with no receiver passes
        /// without the error Unity gives for RequireReceiver.
        /// </summary>
        public void BroadcastMessage(string methodName, object parameter = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            foreach (var c in GetComponentsInChildren<MonoBehaviour>(true)) Runtime.CallByName(c, methodName, parameter);
        }
        public void SendMessageUpwards(string methodName, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver)
        {
            for (var t = m_Transform; (object)t != null; t = t.m_Parent) t.m_GameObject.SendMessage(methodName, value, options);
        }

        // ---- static ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            bool path = name.Contains("/");
            string n = name.TrimStart('/');
            foreach (var root in Runtime.SceneRoots())
            {
                if (!root.m_GameObject.activeInHierarchy) continue;
                if (path)
                {
                    int i = n.IndexOf('/');
                    string first = i < 0 ? n : n.Substring(0, i);
                    if (root.name != first) continue;
                    if (i < 0) return root.m_GameObject;
                    var t = root.Find(n.Substring(i + 1));
                    if ((object)t != null && t.m_GameObject.activeInHierarchy) return t.m_GameObject;
                }
                else
                {
                    var g = FindDeep(root, n);
                    if ((object)g != null) return g;
                }
            }
            return null;
        }
        static GameObject FindDeep(Transform t, string name)
        {
            if (!t.m_GameObject.activeInHierarchy) return null;
            if (t.name == name) return t.m_GameObject;
            foreach (var c in t.m_Children.ToArray()) { var r = FindDeep(c, name); if ((object)r != null) return r; }
            return null;
        }
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// An undefined tag just gives an empty array here, whereas Unity throws a UnityException
        /// for a tag that is not defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Runtime.FindObjects(typeof(GameObject), false).Cast<GameObject>().Where(g => g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // The mesh is an empty Mesh that only carries the primitive's name, with no vertices.
            // Unity's primitives come with real geometry and a default material.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString() };
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a BoxCollider here, sized flat to match them. Unity gives
                // these two primitives a MeshCollider.
                case PrimitiveType.Plane: go.AddComponent<BoxCollider>().size = new Vector3(10, 0, 10); break;
                case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(1, 1, 0); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }
}
