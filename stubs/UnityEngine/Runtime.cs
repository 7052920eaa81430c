// Stand-in for the Unity engine: the player loop behind the scenes (object registry, lifecycle messages, coroutines, Invoke, Destroy, Instantiate).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// Keeps one static registry of every live object, root transform, behaviour and coroutine, and
    /// drives them through Step, which runs one frame in this order: Start for behaviours not yet
    /// started, FixedUpdate and fixed-phase coroutines, a second Start pass, Update, due Invokes,
    /// frame coroutines, LateUpdate, optional OnGUI, end-of-frame coroutines, then queued destroys.
    /// Lifecycle messages are found by reflection among parameterless methods and cached per type,
    /// and an exception thrown by one is logged rather than passed on. Destroyed objects are only
    /// flagged at first, and are swept from the lists once more than 256 have died and they make up
    /// over half the registry. Cloner first builds the clone's GameObject and component tree, then
    /// copies fields while mapping every source reference to its clone, and sends activation
    /// messages only after the copy has been placed in the scene. Reset clears all scene state
    /// between runs but spares prefabs and assets.
    /// </summary>
    internal static class Runtime
    {
        internal static List<Object> s_All = new List<Object>();
        static int s_DeadCount;
        internal static List<Transform> s_Roots = new List<Transform>();
        internal static List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        static MonoBehaviour[] s_Sorted; static bool s_SortDirty = true;
        internal static List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<float, Object>> s_TimedDestroy = new List<KeyValuePair<float, Object>>();
        internal static bool s_Cloning;
        internal static bool s_InEndOfFrame, s_InFixed;
        public static bool s_CallOnGUI;

        internal class InvokeEntry { public string method; public float at; public float rate; }

        // ---- registry ----
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static void Register(Object o) { s_All.Add(o); if (o is Collider c) s_Colliders.Add(c); if (s_MakingAssets) s_Assets.Add(o); }
        internal static bool s_MakingAssets;
        static readonly HashSet<Object> s_Assets = new HashSet<Object>();
        // Spared by Reset: a live asset, or a GameObject/component under a prefab root.
        static bool Spared(Object o)
        {
            if (o.m_Destroyed) return false;
            if (s_Assets.Contains(o)) return true;
            GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
            return (object)go != null && go.m_Transform.root.m_GameObject.m_IsPrefab;
        }
        static void Unregister(Object o)
        {
            o.m_Destroyed = true;
            if (++s_DeadCount > 256 && s_DeadCount > s_All.Count / 2)
            {
                s_All.RemoveAll(x => x.m_Destroyed);
                s_Behaviours.RemoveAll(x => x.m_Destroyed);
                s_Colliders.RemoveAll(x => x.m_Destroyed);
                s_DeadCount = 0; s_SortDirty = true;
            }
        }
        internal static void AddRoot(Transform t) { if (!s_Cloning && !s_Roots.Contains(t)) s_Roots.Add(t); }
        internal static void RemoveRoot(Transform t) => s_Roots.Remove(t);
        internal static int RootIndex(Transform t) => s_Roots.IndexOf(t);
        internal static IEnumerable<Transform> SceneRoots() => s_Roots.Where(t => !t.m_Destroyed && !t.m_GameObject.m_IsPrefab).ToArray();

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (var o in s_All.ToArray())
            {
                if (o.m_Destroyed || !type.IsInstanceOfType(o)) continue;
                GameObject go = o as GameObject ?? (o as Component)?.m_GameObject;
                if ((object)go != null)
                {
                    if (go.m_Transform.root.m_GameObject.m_IsPrefab) continue;
                    if (!includeInactive && !go.activeInHierarchy) continue;
                }
                yield return o;
            }
        }
        internal static IEnumerable<Object> AllObjects(Type type) => s_All.Where(o => !o.m_Destroyed && type.IsInstanceOfType(o)).ToArray();

        // ---- messages ----
        static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo FindMessage(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length == 0 && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            s_Methods[(type, name)] = m;
            return m;
        }
        internal static bool Has(object o, string name) => FindMessage(o.GetType(), name) != null;
        internal static object Call(object target, string name)
        {
            var m = FindMessage(target.GetType(), name);
            if (m == null) return null;
            try { return m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, target as Object); }
            catch (Exception e) { Debug.LogException(e, target as Object); }
            return null;
        }
        internal static object CallByName(MonoBehaviour mb, string name, object arg)
        {
            for (var t = mb.GetType(); t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != name || m.IsGenericMethodDefinition) continue;
                    var ps = m.GetParameters();
                    object[] args;
                    if (ps.Length == 0) args = null;
                    else if (ps.Length == 1 && (arg == null ? !ps[0].ParameterType.IsValueType : ps[0].ParameterType.IsInstanceOfType(arg))) args = new[] { arg };
                    else continue;
                    try { return m.Invoke(mb, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); return null; }
                }
            }
            return null;
        }

        static void DoAwake(MonoBehaviour mb)
        {
            if (mb.m_Awoken) return;
            mb.m_Awoken = true;
            Call(mb, "Awake");
        }
        static void DoEnable(MonoBehaviour mb)
        {
            if (mb.m_OnEnableCalled || mb.m_Destroyed) return;
            mb.m_OnEnableCalled = true;
            Call(mb, "OnEnable");
        }
        static void DoDisable(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Call(mb, "OnDisable");
        }
        internal static void CallScriptableAwake(ScriptableObject so) { Call(so, "Awake"); Call(so, "OnEnable"); }

        // ---- components ----
        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
            {
                Debug.LogError("AddComponent asking for invalid type " + type);
                return null;
            }
            if (type == typeof(Transform)) return go.m_Transform;
            if (type == typeof(RectTransform)) return MakeRectTransform(go);
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (rt != null && !rt.IsAbstract && (rt == typeof(RectTransform) ? !(go.m_Transform is RectTransform) : (object)go.GetComponent(rt) == null)) AddComponent(go, rt);
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(go, c);
            if (c is MonoBehaviour mb && go.activeInHierarchy)
            {
                DoAwake(mb);
                if (mb.m_Enabled && !mb.m_Destroyed && go.activeInHierarchy) DoEnable(mb);
            }
            return c;
        }
        internal static void Attach(GameObject go, Component c)
        {
            c.m_GameObject = go;
            go.m_Components.Add(c);
            if (c is MonoBehaviour mb) { s_Behaviours.Add(mb); s_SortDirty = true; }
        }
        static RectTransform MakeRectTransform(GameObject go)
        {
            if (go.m_Transform is RectTransform r) return r;
            var old = go.m_Transform;
            var rt = new RectTransform { m_LocalPosition = old.m_LocalPosition, m_LocalRotation = old.m_LocalRotation, m_LocalScale = old.m_LocalScale, m_Parent = old.m_Parent };
            rt.m_GameObject = go;
            rt.m_Children.AddRange(old.m_Children);
            foreach (var ch in rt.m_Children) ch.m_Parent = rt;
            if ((object)old.m_Parent != null) { int i = old.m_Parent.m_Children.IndexOf(old); old.m_Parent.m_Children[i] = rt; }
            else { int i = s_Roots.IndexOf(old); if (i >= 0) s_Roots[i] = rt; }
            go.m_Components[go.m_Components.IndexOf(old)] = rt;
            go.m_Transform = rt;
            Unregister(old);
            return rt;
        }

        internal static void ActivityChanged(GameObject go, bool nowActive) => Visit(go, nowActive, true);
        static void Visit(GameObject go, bool nowActive, bool root)
        {
            if (!root && !go.m_ActiveSelf) return;
            foreach (var c in go.m_Components.ToArray())
            {
                if (!(c is MonoBehaviour mb) || mb.m_Destroyed) continue;
                if (nowActive)
                {
                    DoAwake(mb);
                    if (mb.m_Enabled && go.activeInHierarchy) DoEnable(mb);
                }
                else
                {
                    DoDisable(mb);
                    foreach (var co in mb.m_Coroutines.ToArray()) StopCoroutine(co);
                }
            }
            foreach (var ch in go.m_Transform.m_Children.ToArray()) Visit(ch.m_GameObject, nowActive, false);
        }
        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if ((object)mb.m_GameObject == null || !mb.m_GameObject.activeInHierarchy || mb.m_Destroyed) return;
            DoAwake(mb);
            if (mb.m_Enabled) DoEnable(mb); else DoDisable(mb);
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object o, float t)
        {
            if (t > 0f) { s_TimedDestroy.Add(new KeyValuePair<float, Object>(Time.time + t, o)); return; }
            if (o.m_DestroyPending) return;
            o.m_DestroyPending = true;
            s_PendingDestroy.Add(o);
        }
        internal static void DestroyNow(Object o)
        {
            if (!Object.IsAlive(o)) return;
            if (o is GameObject go) DestroyGameObject(go, true);
            else if (o is Component c)
            {
                if (c is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
                DestroyComponent(c);
                c.m_GameObject?.m_Components.Remove(c);
            }
            else
            {
                if (o is ScriptableObject) { Call(o, "OnDisable"); Call(o, "OnDestroy"); }
                Unregister(o);
            }
        }
        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is MonoBehaviour mb)
            {
                DoDisable(mb);
                foreach (var co in mb.m_Coroutines.ToArray()) StopCoroutine(co);
                mb.m_Invokes.Clear();
                if (mb.m_Awoken) Call(mb, "OnDestroy");
            }
            Unregister(c);
        }
        static void DestroyGameObject(GameObject go, bool top)
        {
            if (go.m_Destroyed) return;
            if (top && go.activeInHierarchy) Visit(go, false, true);
            foreach (var c in go.m_Components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
            foreach (var ch in go.m_Transform.m_Children.ToArray()) DestroyGameObject(ch.m_GameObject, false);
            var t = go.m_Transform;
            if (top)
            {
                if ((object)t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
                else s_Roots.Remove(t);
            }
            Unregister(t);
            Unregister(go);
        }
        internal static void FlushDestroy()
        {
            float now = Time.time;
            for (int i = s_TimedDestroy.Count - 1; i >= 0; i--)
                if (s_TimedDestroy[i].Key <= now) { ScheduleDestroy(s_TimedDestroy[i].Value, 0f); s_TimedDestroy.RemoveAt(i); }
            int guard = 0;
            while (s_PendingDestroy.Count > 0 && guard++ < 100)
            {
                var list = s_PendingDestroy.ToArray(); s_PendingDestroy.Clear();
                foreach (var o in list) { o.m_DestroyPending = false; DestroyNow(o); }
            }
        }

        // ---- coroutines ----
        internal enum Wait { None, Frame, Seconds, Coroutine, EndOfFrame, Fixed }
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, string methodName)
        {
            var c = new Coroutine { m_Owner = owner, m_Root = routine, m_MethodName = methodName };
            c.m_Stack.Push(routine);
            owner.m_Coroutines.Add(c);
            s_Coroutines.Add(c);
            Advance(c);
            return c;
        }
        internal static void StopCoroutine(Coroutine c)
        {
            if (c.m_Done) return;
            c.m_Done = true;
            c.m_Owner?.m_Coroutines.Remove(c);
            s_Coroutines.Remove(c);
        }
        static void Advance(Coroutine c)
        {
            int guard = 0;
            while (!c.m_Done)
            {
                if (++guard > 100000) { Debug.LogError("Coroutine runs without yielding"); StopCoroutine(c); return; }
                var top = c.m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, c.m_Owner); StopCoroutine(c); return; }
                if (!moved)
                {
                    c.m_Stack.Pop();
                    if (c.m_Stack.Count == 0) { StopCoroutine(c); return; }
                    continue;
                }
                object y = top.Current;
                c.m_WaitFrame = Time.frameCount + 1;
                switch (y)
                {
                    case null: c.m_Wait = Wait.Frame; return;
                    case WaitForSeconds w: c.m_Wait = Wait.Seconds; c.m_WaitTime = Time.time + w.m_Seconds; return;
                    case WaitForEndOfFrame _: c.m_Wait = Wait.EndOfFrame; c.m_WaitFrame = s_InEndOfFrame ? Time.frameCount + 1 : Time.frameCount; return;
                    case WaitForFixedUpdate _: c.m_Wait = Wait.Fixed; c.m_WaitFrame = s_InFixed ? Time.frameCount + 1 : Time.frameCount; return;
                    case Coroutine other: if (other.m_Done) continue; c.m_Wait = Wait.Coroutine; c.m_WaitOn = other; return;
                    case IEnumerator nested: c.m_Stack.Push(nested); continue;
                    // Yielding an AsyncOperation resumes after one frame whether or not the
                    // operation has finished, unlike Unity, which waits until the operation is
                    // done.
                    case AsyncOperation op: if (op.isDone) { c.m_Wait = Wait.Frame; return; } c.m_Wait = Wait.Frame; return;
                    default: c.m_Wait = Wait.Frame; return;
                }
            }
        }
        static void RunCoroutines(Wait phase)
        {
            if (s_Coroutines.Count == 0) return;
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                var owner = c.m_Owner;
                if (!Object.IsAlive(owner) || !owner.m_GameObject.activeInHierarchy) { StopCoroutine(c); continue; }
                bool ready;
                switch (c.m_Wait)
                {
                    case Wait.Frame: ready = phase == Wait.Frame && Time.frameCount >= c.m_WaitFrame; break;
                    case Wait.Seconds: ready = phase == Wait.Frame && Time.frameCount >= c.m_WaitFrame && Time.time >= c.m_WaitTime; break;
                    case Wait.Coroutine: ready = phase == Wait.Frame && c.m_WaitOn.m_Done; break;
                    case Wait.EndOfFrame: ready = phase == Wait.EndOfFrame && Time.frameCount >= c.m_WaitFrame; break;
                    case Wait.Fixed: ready = phase == Wait.Fixed && Time.frameCount >= c.m_WaitFrame; break;
                    default: ready = phase == Wait.Frame; break;
                }
                if (ready) { c.m_Wait = Wait.None; Advance(c); }
            }
        }

        // ---- frame ----
        static MonoBehaviour[] Sorted()
        {
            if (s_SortDirty)
            {
                s_Behaviours.RemoveAll(b => b.m_Destroyed);
                s_Sorted = s_Behaviours.Select((b, i) => (b, i)).OrderBy(p => Order(p.b.GetType())).ThenBy(p => p.i).Select(p => p.b).ToArray();
                s_SortDirty = false;
            }
            return s_Sorted;
        }
        static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        static int Order(Type t)
        {
            if (!s_Order.TryGetValue(t, out int o))
            {
                var a = (DefaultExecutionOrder)t.GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault();
                s_Order[t] = o = a?.order ?? 0;
            }
            return o;
        }
        static void RunStarts()
        {
            // Start gets at most four passes per call, so a chain of behaviours that each enable
            // or add another during Start can leave the last ones unstarted until the next call,
            // whereas Unity calls Start on every enabled behaviour before its first Update.
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (var mb in Sorted())
                {
                    if (mb.m_Started || !mb.isActiveAndEnabled) continue;
                    mb.m_Started = true; any = true;
                    if (Call(mb, "Start") is IEnumerator e && mb.isActiveAndEnabled) StartCoroutine(mb, e, "Start");
                }
                if (!any) break;
            }
        }
        static void RunMessage(string name)
        {
            foreach (var mb in Sorted())
                if (mb.m_Started && mb.isActiveAndEnabled && FindMessage(mb.GetType(), name) != null) Call(mb, name);
        }
        static void RunInvokes()
        {
            foreach (var mb in Sorted())
            {
                if (mb.m_Invokes.Count == 0 || mb.m_Destroyed || !mb.m_GameObject.activeInHierarchy) continue;
                foreach (var inv in mb.m_Invokes.ToArray())
                {
                    if (inv.at > Time.time || !mb.m_Invokes.Contains(inv)) continue;
                    if (inv.rate > 0f) inv.at += inv.rate; else mb.m_Invokes.Remove(inv);
                    CallByName(mb, inv.method, null);
                    if (mb.m_Destroyed) break;
                }
            }
        }

        internal static void Step(float dt)
        {
            Time.BeginFrame(dt);
            RunStarts();
            s_InFixed = true;
            // FixedUpdate runs exactly once per Step whatever dt is, while Unity runs it zero or
            // more times per frame according to the fixed timestep.
            RunMessage("FixedUpdate");
            RunCoroutines(Wait.Fixed);
            s_InFixed = false;
            RunStarts();
            RunMessage("Update");
            RunInvokes();
            RunCoroutines(Wait.Frame);
            RunMessage("LateUpdate");
            // OnGUI runs at most once per Step and only when s_CallOnGUI is set, whereas Unity
            // calls it on every enabled behaviour that has it, once or more per frame for each GUI
            // event.
            if (s_CallOnGUI) RunMessage("OnGUI");
            s_InEndOfFrame = true;
            RunCoroutines(Wait.EndOfFrame);
            s_InEndOfFrame = false;
            FlushDestroy();
            Input.EndFrame();
        }

        internal static void Quit()
        {
            Application.s_Quitting = true;
            foreach (var mb in Sorted()) if (!mb.m_Destroyed && (object)mb.m_GameObject != null && !mb.m_GameObject.m_Transform.root.m_GameObject.m_IsPrefab) Call(mb, "OnApplicationQuit");
            Application.RaiseQuitting();
        }

        internal static void Reset()
        {
            foreach (var t in s_Roots.ToArray()) if (!t.m_Destroyed && !t.m_GameObject.m_IsPrefab) DestroyGameObject(t.m_GameObject, true);
            var kept = new HashSet<Object>(s_All.Where(Spared));
            foreach (var o in s_All.ToArray()) if (!kept.Contains(o)) o.m_Destroyed = true;
            s_All.RemoveAll(o => !kept.Contains(o)); s_Colliders.RemoveAll(o => !kept.Contains(o)); s_Roots.RemoveAll(o => !kept.Contains(o));
            s_Behaviours.RemoveAll(o => !kept.Contains(o)); s_Assets.RemoveWhere(o => !kept.Contains(o)); s_Coroutines.Clear();
            s_MakingAssets = false;
            s_PendingDestroy.Clear(); s_TimedDestroy.Clear();
            s_Sorted = null; s_SortDirty = true; s_DeadCount = 0;
            Time.Reset();
            Input.ResetAll();
            SceneManagement.SceneManager.ResetState();
            Application.s_Quitting = false;
        }
    }

    // ---- Instantiate ----
    internal static class Cloner
    {
        internal static Object Clone(Object original, Transform parent, bool setPose, Vector3 pos, Quaternion rot, bool worldStays)
        {
            if ((object)original == null || original.m_Destroyed) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.m_GameObject;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            if (original is Material mat) return new Material(mat) { name = mat.name + "(Clone)" };
            if ((object)srcGo == null)
            {
                var copy = (Object)New(original.GetType());
                map[original] = copy;
                CopyFields(original, copy, typeof(Object), map, 0);
                copy.name = original.name + "(Clone)";
                copy.hideFlags = original.hideFlags;
                if (copy is ScriptableObject so) Runtime.CallScriptableAwake(so);
                return copy;
            }
            GameObject clone;
            Runtime.s_Cloning = true;
            try
            {
                clone = CloneTree(srcGo, map);
                foreach (var kv in map.ToArray())
                    if (kv.Key is Component sc && !(sc is Transform && !(sc is RectTransform))) CopyComponent(sc, (Component)kv.Value, map);
            }
            finally { Runtime.s_Cloning = false; }
            clone.name = srcGo.name + "(Clone)";
            var ct = clone.m_Transform; var st = srcGo.m_Transform;
            if ((object)parent != null)
            {
                ct.m_Parent = parent; parent.m_Children.Add(ct);
                if (setPose) { ct.position = pos; ct.rotation = rot; }
                else if (worldStays)
                {
                    ct.position = st.position; ct.rotation = st.rotation;
                    Vector3 ws = st.lossyScale, ps = parent.lossyScale;
                    ct.m_LocalScale = new Vector3(ps.x == 0 ? 0 : ws.x / ps.x, ps.y == 0 ? 0 : ws.y / ps.y, ps.z == 0 ? 0 : ws.z / ps.z);
                }
            }
            else
            {
                Runtime.s_Roots.Add(ct);
                if (setPose) { ct.m_LocalPosition = pos; ct.m_LocalRotation = rot; }
                else { ct.m_LocalPosition = st.position; ct.m_LocalRotation = st.rotation; }
            }
            if (clone.activeInHierarchy) Runtime.ActivityChanged(clone, true);
            return (Object)map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<object, object> map)
        {
            var go = new GameObject(src.name, src.m_Transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_ActiveSelf = src.m_ActiveSelf; go.layer = src.layer; go.tag = src.tag; go.isStatic = src.isStatic; go.hideFlags = src.hideFlags;
            map[src] = go; map[src.m_Transform] = go.m_Transform;
            var st = src.m_Transform; var ct = go.m_Transform;
            ct.m_LocalPosition = st.m_LocalPosition; ct.m_LocalRotation = st.m_LocalRotation; ct.m_LocalScale = st.m_LocalScale;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var nc = (Component)New(c.GetType());
                Runtime.Attach(go, nc);
                map[c] = nc;
            }
            foreach (var ch in st.m_Children)
            {
                if (ch.m_Destroyed) continue;
                var cg = CloneTree(ch.m_GameObject, map);
                cg.m_Transform.m_Parent = ct; ct.m_Children.Add(cg.m_Transform);
            }
            return go;
        }

        static object New(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { var o = FormatterServices.GetUninitializedObject(t); if (o is Object uo) { Runtime.Register(uo); } return o; }
        }

        static void CopyComponent(Component src, Component dst, Dictionary<object, object> map)
        {
            if (src is Behaviour sb) ((Behaviour)dst).m_Enabled = sb.m_Enabled;
            dst.hideFlags = src.hideFlags;
            if (src is RectTransform) { CopyDeclared(typeof(RectTransform), src, dst, map, 0); return; }
            CopyFields(src, dst, typeof(Component), map, 0);
        }

        static readonly HashSet<Type> s_Stop = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(ScriptableObject), typeof(Transform), typeof(object) };
        static void CopyFields(object src, object dst, Type stop, Dictionary<object, object> map, int depth)
        {
            for (var t = src.GetType(); t != null && !s_Stop.Contains(t); t = t.BaseType) CopyDeclared(t, src, dst, map, depth);
        }
        static void CopyDeclared(Type t, object src, object dst, Dictionary<object, object> map, int depth)
        {
            foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                // Every instance field not marked NonSerialized is copied, private ones included,
                // whereas Unity's Instantiate copies only serialized fields and leaves a private
                // field without SerializeField at its initial value.
                if (f.IsNotSerialized || f.IsLiteral) continue;
                object v = f.GetValue(src);
                if (TryCopy(v, f.FieldType, map, depth, out object nv)) f.SetValue(dst, nv);
            }
        }
        static bool IsSystem(Type t) { var n = t.Namespace ?? ""; return n == "System" || n.StartsWith("System."); }

        static bool TryCopy(object v, Type ft, Dictionary<object, object> map, int depth, out object result)
        {
            result = v;
            if (v == null) return true;
            if (v is Object uo) { if (map.TryGetValue(uo, out var m)) result = m; return true; }
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is decimal) return true;
            if (v is Delegate) return false;
            if (depth > 8) return true;
            if (t.IsValueType)
            {
                if (IsSystem(t) || t.Namespace == "UnityEngine") return true;
                object box = v; CopyFields(v, box, typeof(object), map, depth + 1); result = box; return true;
            }
            if (map.TryGetValue(v, out var done)) { result = done; return true; }
            if (v is Array arr)
            {
                var na = Array.CreateInstance(t.GetElementType(), arr.Length);
                map[v] = na;
                for (int i = 0; i < arr.Length; i++) { if (TryCopy(arr.GetValue(i), t.GetElementType(), map, depth + 1, out var e)) na.SetValue(e, i); }
                result = na; return true;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var nl = (IList)Activator.CreateInstance(t);
                map[v] = nl;
                var et = t.GetGenericArguments()[0];
                foreach (var e in (IList)v) { TryCopy(e, et, map, depth + 1, out var ne); nl.Add(ne); }
                result = nl; return true;
            }
            if (IsSystem(t) || v is IEnumerable) return false;
            string asm = t.Assembly.GetName().Name;
            // A class that is not marked Serializable and comes from another assembly keeps the
            // same shared reference in the clone, while Unity does not serialize such a field and
            // the clone gets no copy of its object.
            if (!t.IsSerializable && asm != "Assembly-CSharp" && asm != "QuameNix" && t.Assembly != typeof(Object).Assembly) return true;
            object copy;
            try { copy = New(t); } catch { return true; }
            map[v] = copy;
            CopyFields(v, copy, typeof(object), map, depth + 1);
            result = copy; return true;
        }

        sealed class ReferenceEqualityComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceEqualityComparer Instance = new ReferenceEqualityComparer();
            public new bool Equals(object x, object y) => ReferenceEquals(x, y);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }
}
