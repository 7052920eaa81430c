// Stand-in for the Unity engine: UnityEngine.Events (UnityEvent, UnityEvent<T...>, UnityAction, persistent calls by reflection).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);

    public enum UnityEventCallState { Off = 0, EditorAndRuntime = 1, RuntimeOnly = 2 }
    public enum PersistentListenerMode { EventDefined, Void, Object, Int, Float, String, Bool }

    [Serializable]
    public class PersistentCall
    {
        public Object m_Target;
        public string m_MethodName;
        public UnityEventCallState m_CallState = UnityEventCallState.RuntimeOnly;
        public PersistentListenerMode m_Mode = PersistentListenerMode.EventDefined;
        public object m_Argument;
    }

    [Serializable]
    public abstract class UnityEventBase
    {
        public List<PersistentCall> m_PersistentCalls = new List<PersistentCall>();
        [NonSerialized] internal List<Delegate> m_Calls = new List<Delegate>();

        public int GetPersistentEventCount() => m_PersistentCalls.Count;
        public Object GetPersistentTarget(int index) => index >= 0 && index < m_PersistentCalls.Count ? m_PersistentCalls[index].m_Target : null;
        public string GetPersistentMethodName(int index) => index >= 0 && index < m_PersistentCalls.Count ? m_PersistentCalls[index].m_MethodName : "";
        public UnityEventCallState GetPersistentListenerState(int index) => m_PersistentCalls[index].m_CallState;
        public void SetPersistentListenerState(int index, UnityEventCallState state) { if (index >= 0 && index < m_PersistentCalls.Count) m_PersistentCalls[index].m_CallState = state; }
        public void RemoveAllListeners() => m_Calls.Clear();
        public override string ToString() => base.ToString() + " " + GetType().FullName;

        // Stand-in only (Unity sets these in the editor): adds a persistent call to target.methodName,
        // called with the event's arguments, or with `argument` if given, or with none.
        public void AddPersistentListener(Object target, string methodName, object argument = null)
            => m_PersistentCalls.Add(new PersistentCall { m_Target = target, m_MethodName = methodName, m_Argument = argument, m_Mode = argument == null ? PersistentListenerMode.EventDefined : PersistentListenerMode.Object });

        internal void AddCall(Delegate d) { if (d != null) m_Calls.Add(d); }
        internal void RemoveCall(Delegate d) { int i = m_Calls.LastIndexOf(d); if (i < 0) i = m_Calls.FindIndex(x => Equals(x, d)); if (i >= 0) m_Calls.RemoveAt(i); }

        protected void InvokeAll(object[] args)
        {
            foreach (var p in m_PersistentCalls.ToArray())
            {
                if (p.m_CallState == UnityEventCallState.Off || !Object.IsAlive(p.m_Target) || string.IsNullOrEmpty(p.m_MethodName)) continue;
                CallPersistent(p, args);
            }
            foreach (var d in m_Calls.ToArray())
            {
                try { d.DynamicInvoke(args); }
                catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            }
        }
        /// <summary>
        /// Unlike Unity, which binds each persistent call to one method by its stored mode and
        /// argument type, this walks from the target's runtime type to its bases. It calls the
        /// first method of that name whose parameters accept the arguments, or else one with no
        /// parameters; if none matches, nothing happens.
        /// </summary>
        static void CallPersistent(PersistentCall p, object[] args)
        {
            object[] use = p.m_Argument != null ? new[] { p.m_Argument } : args;
            for (var t = p.m_Target.GetType(); t != null; t = t.BaseType)
            {
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != p.m_MethodName) continue;
                    var ps = m.GetParameters();
                    object[] a;
                    if (ps.Length == use.Length && Fits(ps, use)) a = use;
                    else if (ps.Length == 0) a = null;
                    else continue;
                    try { m.Invoke(p.m_Target, a); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, p.m_Target); }
                    return;
                }
            }
            // property setters such as set_enabled
        }
        static bool Fits(ParameterInfo[] ps, object[] a)
        {
            for (int i = 0; i < ps.Length; i++)
                if (a[i] == null ? ps[i].ParameterType.IsValueType : !ps[i].ParameterType.IsInstanceOfType(a[i])) return false;
            return true;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void Invoke() => InvokeAll(new object[0]);
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void Invoke(T0 arg0) => InvokeAll(new object[] { arg0 });
    }
    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1) => InvokeAll(new object[] { arg0, arg1 });
    }
    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public UnityEvent() { }
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) => InvokeAll(new object[] { arg0, arg1, arg2 });
    }
}
