// Stand-in for the Unity engine: Animator, Animation, AnimationClip, AnimationCurve, Gradient (plain data; clips don't move anything).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
    public enum AnimatorUpdateMode { Normal, AnimatePhysics, UnscaledTime }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum WrapMode { Once = 1, Loop = 2, PingPong = 4, Default = 0, ClampForever = 8 }

    public class Motion : Object { public float averageDuration => 0f; public bool isLooping => false; }
    public class AnimationClip : Motion
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public WrapMode wrapMode { get; set; }
        public bool legacy { get; set; }
        public bool empty => false;
        public Bounds localBounds { get; set; }
        public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
        public void SampleAnimation(GameObject go, float time) { }
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve) { }
        public void ClearCurves() { }
        public void AddEvent(AnimationEvent evt) { var l = events.ToList(); l.Add(evt); events = l.ToArray(); }
    }
    public class AnimationEvent { public string functionName; public float time; public float floatParameter; public int intParameter; public string stringParameter; public Object objectReferenceParameter; }

    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] m_Clips = new AnimationClip[0];
        public AnimationClip[] animationClips => m_Clips;
    }
    public class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        /// <summary>
        /// Setting an override is ignored here, while in Unity it replaces the clip.
        /// </summary>
        public AnimationClip this[string name] { get => animationClips.FirstOrDefault(c => c.name == name); set { } }
        public AnimationClip this[AnimationClip clip] { get => clip; set { } }
    }

    public struct AnimatorStateInfo
    {
        internal int m_Hash; internal float m_Time, m_Length;
        public int fullPathHash => m_Hash;
        public int shortNameHash => m_Hash;
        public float normalizedTime => m_Time;
        public float length => m_Length;
        public float speed => 1f;
        public bool loop => false;
        public bool IsName(string name) => Animator.StringToHash(name) == m_Hash;
        public bool IsTag(string tag) => false;
    }
    public class AnimatorControllerParameter { public string name; public AnimatorControllerParameterType type; public float defaultFloat; public int defaultInt; public bool defaultBool; public int nameHash => Animator.StringToHash(name); }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, float> m_Floats = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_Ints = new Dictionary<int, int>();
        readonly Dictionary<int, bool> m_Bools = new Dictionary<int, bool>();
        readonly HashSet<int> m_Triggers = new HashSet<int>();
        readonly Dictionary<int, float> m_LayerWeights = new Dictionary<int, float>();
        readonly Dictionary<int, int> m_States = new Dictionary<int, int>();
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool isInitialized => true;
        public bool hasBoundPlayables => runtimeAnimatorController != null;
        public int layerCount => Math.Max(1, m_LayerWeights.Count == 0 ? 1 : m_LayerWeights.Keys.Max() + 1);
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];
        public int parameterCount => 0;
        /// <summary>
        /// This hash is the stub's own, so the ids differ from those Unity computes for the same
        /// names.
        /// </summary>
        public static int StringToHash(string name) { unchecked { int h = 0; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        public void SetFloat(string name, float value) => m_Floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_Floats[id] = value;
        /// <summary>
        /// The damped overload sets the value at once, while Unity moves toward it over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(name, value);
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_Floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => m_Ints[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_Ints[id] = value;
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_Ints.TryGetValue(id, out var v) ? v : 0;
        /// <summary>
        /// Any name is stored here, while Unity warns about and ignores a parameter that the
        /// controller does not define.
        /// </summary>
        public void SetBool(string name, bool value) => m_Bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_Bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_Bools.TryGetValue(id, out var v) && v;
        /// <summary>
        /// A trigger stays set until it is reset, while Unity also clears it when a transition
        /// consumes it.
        /// </summary>
        public void SetTrigger(string name) => m_Triggers.Add(StringToHash(name));
        public void SetTrigger(int id) => m_Triggers.Add(id);
        public void ResetTrigger(string name) => m_Triggers.Remove(StringToHash(name));
        public void ResetTrigger(int id) => m_Triggers.Remove(id);
        // Stand-in only: whether a trigger is set and not reset.
        public bool IsTriggerSet(string name) => m_Triggers.Contains(StringToHash(name));
        public void SetLayerWeight(int layerIndex, float weight) => m_LayerWeights[layerIndex] = weight;
        public float GetLayerWeight(int layerIndex) => m_LayerWeights.TryGetValue(layerIndex, out var w) ? w : (layerIndex == 0 ? 1f : 0f);
        /// <summary>
        /// This always gives -1 here, while Unity gives the index of the layer with that name.
        /// </summary>
        public int GetLayerIndex(string layerName) => -1;
        public string GetLayerName(int layerIndex) => "Base Layer";
        public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => m_States[Math.Max(0, layer)] = StringToHash(stateName);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity) => m_States[Math.Max(0, layer)] = stateNameHash;
        public void PlayInFixedTime(string stateName, int layer = -1, float fixedTime = float.NegativeInfinity) => Play(stateName, layer);
        /// <summary>
        /// Cross-fades switch state at once with no blend, which is why IsInTransition is always
        /// false.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity) => Play(stateName, layer);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration, int layer = -1, float fixedTimeOffset = 0f) => Play(stateName, layer);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { m_Hash = m_States.TryGetValue(layerIndex, out var h) ? h : 0, m_Length = 1f };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public bool HasState(int layerIndex, int stateID) => true;
        public void Rebind() { m_LayerWeights.Clear(); m_Triggers.Clear(); m_States.Clear(); }
        public void Update(float deltaTime) { }
        public void WriteDefaultValues() { }
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
    public enum HumanBodyBones { Hips = 0, Head = 10, LeftHand = 17, RightHand = 18 }
    public class Avatar : Object { public bool isValid => true; public bool isHuman => false; }

    public class AnimationState { public string name; public float time; public float speed = 1f; public float normalizedTime; public float length = 1f; public float weight = 1f; public bool enabled; public WrapMode wrapMode; public AnimationClip clip; }
    public class Animation : Behaviour, System.Collections.IEnumerable
    {
        readonly Dictionary<string, AnimationState> m_States = new Dictionary<string, AnimationState>();
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public WrapMode wrapMode { get; set; }
        public bool isPlaying { get; private set; }
        public AnimationState this[string name] => m_States.TryGetValue(name, out var s) ? s : null;
        public bool Play() { isPlaying = true; return true; }
        /// <summary>
        /// This always returns true, and one flag covers all clips, so Stop(name) and
        /// IsPlaying(name) ignore the name. Unity returns false for a missing clip and tracks each
        /// state on its own.
        /// </summary>
        public bool Play(string animation) { isPlaying = true; return true; }
        public void Stop() => isPlaying = false;
        public void Stop(string name) => isPlaying = false;
        public void CrossFade(string animation, float fadeLength = 0.3f) => Play(animation);
        public bool IsPlaying(string name) => isPlaying;
        public void AddClip(AnimationClip clip, string newName) => m_States[newName] = new AnimationState { name = newName, clip = clip, length = clip?.length ?? 1f };
        public void Sample() { }
        public int GetClipCount() => m_States.Count;
        public System.Collections.IEnumerator GetEnumerator() => m_States.Values.GetEnumerator();
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public float inWeight, outWeight;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0; inWeight = outWeight = 1f / 3f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; inWeight = outWeight = 1f / 3f; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public List<Keyframe> m_Keys = new List<Keyframe>();
        public WrapMode preWrapMode { get; set; }
        public WrapMode postWrapMode { get; set; }
        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) { m_Keys.AddRange(keys); Sort(); }
        void Sort() => m_Keys.Sort((a, b) => a.time.CompareTo(b.time));
        public Keyframe[] keys { get => m_Keys.ToArray(); set { m_Keys = new List<Keyframe>(value); Sort(); } }
        public int length => m_Keys.Count;
        public Keyframe this[int index] => m_Keys[index];
        public int AddKey(float time, float value) => AddKey(new Keyframe(time, value));
        /// <summary>
        /// A key at a time that already has a key is added again here, while Unity returns -1 and
        /// keeps the old key.
        /// </summary>
        public int AddKey(Keyframe key) { m_Keys.Add(key); Sort(); return m_Keys.IndexOf(key); }
        public int MoveKey(int index, Keyframe key) { m_Keys[index] = key; Sort(); return m_Keys.IndexOf(key); }
        public void RemoveKey(int index) => m_Keys.RemoveAt(index);
        public void ClearKeys() => m_Keys.Clear();
        public void SmoothTangents(int index, float weight) { }
        /// <summary>
        /// Times outside the keys clamp to the end values, ignoring preWrapMode and postWrapMode,
        /// and key weights are not used. Unity loops or ping-pongs as the wrap modes are set.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Count == 0) return 0f;
            if (m_Keys.Count == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
            var last = m_Keys[m_Keys.Count - 1];
            if (time >= last.time) return last.value;
            for (int i = 0; i < m_Keys.Count - 1; i++)
            {
                Keyframe a = m_Keys[i], b = m_Keys[i + 1];
                if (time > b.time) continue;
                float dt = b.time - a.time; if (dt <= 0f) return b.value;
                float t = (time - a.time) / dt, t2 = t * t, t3 = t2 * t;
                float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
                if (float.IsInfinity(m0) || float.IsInfinity(m1)) return a.value;
                return (2 * t3 - 3 * t2 + 1) * a.value + (t3 - 2 * t2 + t) * m0 + (-2 * t3 + 3 * t2) * b.value + (t3 - t2) * m1;
            }
            return last.value;
        }
        public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            float s = timeEnd == timeStart ? 0 : (valueEnd - valueStart) / (timeEnd - timeStart);
            return new AnimationCurve(new Keyframe(timeStart, valueStart, 0, s), new Keyframe(timeEnd, valueEnd, s, 0));
        }
        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd) => new AnimationCurve(new Keyframe(timeStart, valueStart, 0, 0), new Keyframe(timeEnd, valueEnd, 0, 0));
        public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => new AnimationCurve(new Keyframe(timeStart, value), new Keyframe(timeEnd, value));
    }

    [Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    [Serializable] public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
    public enum GradientMode { Blend, Fixed, PerceptualBlend }
    [Serializable]
    public class Gradient
    {
        public GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) };
        public GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1, 0), new GradientAlphaKey(1, 1) };
        public GradientMode mode { get; set; }
        public GradientColorKey[] colorKeys { get => m_Color; set => m_Color = value ?? new GradientColorKey[0]; }
        public GradientAlphaKey[] alphaKeys { get => m_Alpha; set => m_Alpha = value ?? new GradientAlphaKey[0]; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
        /// <summary>
        /// The mode is ignored, so Fixed still blends between keys, unlike Unity, which holds each
        /// key's color without blending.
        /// </summary>
        public Color Evaluate(float time)
        {
            Color c = Color.white; float a = 1f;
            if (m_Color.Length > 0)
            {
                var ks = m_Color.OrderBy(k => k.time).ToArray(); c = ks[0].color;
                for (int i = 0; i < ks.Length; i++)
                {
                    if (time <= ks[i].time) { c = i == 0 ? ks[0].color : Color.Lerp(ks[i - 1].color, ks[i].color, Mathf.InverseLerp(ks[i - 1].time, ks[i].time, time)); break; }
                    c = ks[i].color;
                }
            }
            if (m_Alpha.Length > 0)
            {
                var ks = m_Alpha.OrderBy(k => k.time).ToArray(); a = ks[0].alpha;
                for (int i = 0; i < ks.Length; i++)
                {
                    if (time <= ks[i].time) { a = i == 0 ? ks[0].alpha : Mathf.Lerp(ks[i - 1].alpha, ks[i].alpha, Mathf.InverseLerp(ks[i - 1].time, ks[i].time, time)); break; }
                    a = ks[i].alpha;
                }
            }
            c.a = a; return c;
        }
    }
}
