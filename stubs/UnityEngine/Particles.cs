// Stand-in for the Unity engine: ParticleSystem with its modules and ParticleSystemRenderer (plain data; particles are a list that doesn't move).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12, Rectangle = 18 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        internal float m_Duration = 5f, m_GravityModifier, m_SimulationSpeed = 1f, m_RateOverTime = 10f, m_RateOverDistance;
        internal bool m_Loop = true, m_PlayOnAwake = true, m_EmissionEnabled = true, m_ShapeEnabled = true, m_Prewarm;
        internal MinMaxCurve m_StartLifetime = 5f, m_StartSpeed = 5f, m_StartSize = 1f, m_StartRotation = 0f, m_StartDelay = 0f, m_GravityCurve = 0f;
        internal MinMaxGradient m_StartColor = Color.white;
        internal int m_MaxParticles = 1000;
        internal ParticleSystemStopAction m_StopAction;
        internal ParticleSystemSimulationSpace m_SimulationSpace;
        internal ParticleSystemScalingMode m_ScalingMode = ParticleSystemScalingMode.Local;
        internal ParticleSystemShapeType m_ShapeType = ParticleSystemShapeType.Cone;
        internal float m_ShapeRadius = 1f, m_ShapeRadiusThickness = 1f, m_ShapeAngle = 25f, m_ShapeArc = 360f;
        internal Vector3 m_ShapeScale = Vector3.one, m_ShapePosition, m_ShapeRotation;
        internal Burst[] m_Bursts = new Burst[0];
        internal readonly List<Particle> m_Particles = new List<Particle>();
        bool m_Playing = true, m_Paused;
        public bool useAutoRandomSeed { get; set; } = true;
        public uint randomSeed { get; set; }

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ShapeModule shape => new ShapeModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule(this);
        public VelocityOverLifetimeModule velocityOverLifetime => new VelocityOverLifetimeModule(this);
        public NoiseModule noise => new NoiseModule(this);
        public CollisionModule collision => new CollisionModule(this);
        public bool isPlaying => m_Playing && !m_Paused;
        public bool isEmitting => m_Playing;
        public bool isStopped => !m_Playing;
        public bool isPaused => m_Paused;
        public int particleCount => m_Particles.Count;
        public float time { get; set; }
        public float totalTime => time;

        public void Play() => Play(true);
        public void Play(bool withChildren) { m_Playing = true; m_Paused = false; if (withChildren) foreach (var c in Children()) c.Play(false); }
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            m_Playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_Particles.Clear();
            if (withChildren) foreach (var c in Children()) c.Stop(false, stopBehavior);
        }
        public void Pause() => Pause(true);
        /// <summary>
        /// The withChildren flag is ignored in this stub, so only this system pauses, while Unity
        /// also pauses child systems when it is true.
        /// </summary>
        public void Pause(bool withChildren) => m_Paused = true;
        public void Clear() => Clear(true);
        public void Clear(bool withChildren) { m_Particles.Clear(); if (withChildren) foreach (var c in Children()) c.Clear(false); }
        /// <summary>
        /// This only sets time and moves no particles, while Unity advances the simulation by t.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true, bool fixedTimeStep = true) { time = t; }
        public bool IsAlive() => IsAlive(true);
        /// <summary>
        /// Children are never checked here, so a child with live particles does not keep this
        /// system alive, unlike Unity.
        /// </summary>
        public bool IsAlive(bool withChildren) => m_Playing || m_Particles.Count > 0;
        public void Emit(int count)
        {
            for (int i = 0; i < count && m_Particles.Count < m_MaxParticles; i++)
            {
                float life = m_StartLifetime.Sample();
                // The particle starts at the transform position with zero velocity, ignoring shape
                // and startSpeed, while Unity places and launches it from the shape module.
                m_Particles.Add(new Particle { position = transform.position, startLifetime = life, remainingLifetime = life, startSize = m_StartSize.Sample(), startColor = m_StartColor.color });
            }
        }
        /// <summary>
        /// The emit parameters are ignored in this stub, while Unity uses the values they set in
        /// place of the system defaults.
        /// </summary>
        public void Emit(EmitParams emitParams, int count) => Emit(count);
        public int GetParticles(Particle[] particles) { int n = Math.Min(particles.Length, m_Particles.Count); m_Particles.CopyTo(0, particles, 0, n); return n; }
        /// <summary>
        /// The size argument is ignored here, so up to particles.Length particles are copied.
        /// </summary>
        public int GetParticles(Particle[] particles, int size) => GetParticles(particles);
        public void SetParticles(Particle[] particles) => SetParticles(particles, particles.Length);
        public void SetParticles(Particle[] particles, int size) { m_Particles.Clear(); for (int i = 0; i < Math.Min(size, particles.Length); i++) m_Particles.Add(particles[i]); }
        IEnumerable<ParticleSystem> Children()
        {
            foreach (var p in GetComponentsInChildren<ParticleSystem>(true)) if (p != this) yield return p;
        }

        public struct EmitParams { public Vector3 position { get; set; } public Vector3 velocity { get; set; } public float startSize { get; set; } public float startLifetime { get; set; } public Color32 startColor { get; set; } }

        public struct Particle
        {
            public Vector3 position { get; set; }
            public Vector3 velocity { get; set; }
            public float remainingLifetime { get; set; }
            public float startLifetime { get; set; }
            public float startSize { get; set; }
            public Color32 startColor { get; set; }
            public float rotation { get; set; }
            public Vector3 rotation3D { get; set; }
            public uint randomSeed { get; set; }
            /// <summary>
            /// This returns the start colour unchanged, while Unity applies colour over lifetime.
            /// </summary>
            public Color32 GetCurrentColor(ParticleSystem system) => startColor;
            /// <summary>
            /// This returns the start size unchanged, while Unity applies size over lifetime.
            /// </summary>
            public float GetCurrentSize(ParticleSystem system) => startSize;
        }

        public struct Burst
        {
            public float time { get; set; }
            public MinMaxCurve count { get; set; }
            public int cycleCount { get; set; }
            public float repeatInterval { get; set; }
            public float probability { get; set; }
            /// <summary>
            /// The setters of minCount and maxCount do nothing in this stub, while in Unity they
            /// change the burst count.
            /// </summary>
            public short minCount { get => (short)count.constantMin; set { } }
            public short maxCount { get => (short)count.constantMax; set { } }
            public Burst(float _time, short _count) : this(_time, (MinMaxCurve)_count) { }
            public Burst(float _time, short _minCount, short _maxCount) : this(_time, new MinMaxCurve(_minCount, _maxCount)) { }
            public Burst(float _time, MinMaxCurve _count) { time = _time; count = _count; cycleCount = 1; repeatInterval = 0.01f; probability = 1f; }
            public Burst(float _time, MinMaxCurve _count, int _cycleCount, float _repeatInterval) { time = _time; count = _count; cycleCount = _cycleCount; repeatInterval = _repeatInterval; probability = 1f; }
        }

        [Serializable]
        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode { get; set; }
            public float constant { get => constantMax; set { constantMin = constantMax = value; mode = ParticleSystemCurveMode.Constant; } }
            public float constantMin { get; set; }
            public float constantMax { get; set; }
            public float curveMultiplier { get; set; }
            public AnimationCurve curve { get; set; }
            public AnimationCurve curveMin { get; set; }
            public AnimationCurve curveMax { get; set; }
            public MinMaxCurve(float constant) : this() { constantMin = constantMax = constant; mode = ParticleSystemCurveMode.Constant; curveMultiplier = 1f; }
            public MinMaxCurve(float min, float max) : this() { constantMin = min; constantMax = max; mode = ParticleSystemCurveMode.TwoConstants; curveMultiplier = 1f; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) : this() { curveMultiplier = multiplier; this.curve = curve; mode = ParticleSystemCurveMode.Curve; constantMax = multiplier; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
            public float Evaluate(float time) => mode == ParticleSystemCurveMode.Curve && curve != null ? curve.Evaluate(time) * curveMultiplier : constantMax;
            public float Evaluate(float time, float lerpFactor) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, lerpFactor) : Evaluate(time);
            internal float Sample() => mode == ParticleSystemCurveMode.TwoConstants ? Random.Range(constantMin, constantMax) : Evaluate(0f);
        }

        [Serializable]
        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode { get; set; }
            public Color color { get => colorMax; set { colorMin = colorMax = value; mode = ParticleSystemGradientMode.Color; } }
            public Color colorMin { get; set; }
            public Color colorMax { get; set; }
            public Gradient gradient { get; set; }
            public Gradient gradientMin { get; set; }
            public Gradient gradientMax { get; set; }
            public MinMaxGradient(Color color) : this() { colorMin = colorMax = color; mode = ParticleSystemGradientMode.Color; }
            public MinMaxGradient(Color min, Color max) : this() { colorMin = min; colorMax = max; mode = ParticleSystemGradientMode.TwoColors; }
            public MinMaxGradient(Gradient gradient) : this() { this.gradient = gradient; mode = ParticleSystemGradientMode.Gradient; colorMin = colorMax = gradient.Evaluate(0); }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
            public static implicit operator MinMaxGradient(Gradient gradient) => new MinMaxGradient(gradient);
            public Color Evaluate(float time) => gradient != null ? gradient.Evaluate(time) : colorMax;
        }

        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m_Duration; set => s.m_Duration = value; }
            public bool loop { get => s.m_Loop; set => s.m_Loop = value; }
            public bool prewarm { get => s.m_Prewarm; set => s.m_Prewarm = value; }
            public bool playOnAwake { get => s.m_PlayOnAwake; set => s.m_PlayOnAwake = value; }
            public MinMaxCurve startLifetime { get => s.m_StartLifetime; set => s.m_StartLifetime = value; }
            /// <summary>
            /// Setting a multiplier here replaces the whole curve with a constant, while Unity only
            /// scales the existing curve; the same holds for the other multiplier setters.
            /// </summary>
            public float startLifetimeMultiplier { get => s.m_StartLifetime.constantMax; set => s.m_StartLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_StartSpeed; set => s.m_StartSpeed = value; }
            public float startSpeedMultiplier { get => s.m_StartSpeed.constantMax; set => s.m_StartSpeed = value; }
            public MinMaxCurve startSize { get => s.m_StartSize; set => s.m_StartSize = value; }
            public float startSizeMultiplier { get => s.m_StartSize.constantMax; set => s.m_StartSize = value; }
            public MinMaxCurve startRotation { get => s.m_StartRotation; set => s.m_StartRotation = value; }
            public MinMaxCurve startDelay { get => s.m_StartDelay; set => s.m_StartDelay = value; }
            public MinMaxGradient startColor { get => s.m_StartColor; set => s.m_StartColor = value; }
            public MinMaxCurve gravityModifier { get => s.m_GravityCurve; set => s.m_GravityCurve = value; }
            public float gravityModifierMultiplier { get => s.m_GravityCurve.constantMax; set => s.m_GravityCurve = value; }
            public float simulationSpeed { get => s.m_SimulationSpeed; set => s.m_SimulationSpeed = value; }
            public int maxParticles { get => s.m_MaxParticles; set => s.m_MaxParticles = value; }
            public ParticleSystemStopAction stopAction { get => s.m_StopAction; set => s.m_StopAction = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_SimulationSpace; set => s.m_SimulationSpace = value; }
            public ParticleSystemScalingMode scalingMode { get => s.m_ScalingMode; set => s.m_ScalingMode = value; }
            /// <summary>
            /// This value lives only in the module copy and is lost on the next read of main, while
            /// Unity stores it on the system; useUnscaledTime behaves the same way.
            /// </summary>
            public Transform customSimulationSpace { get; set; }
            public bool useUnscaledTime { get; set; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_EmissionEnabled; set => s.m_EmissionEnabled = value; }
            /// <summary>
            /// Only constantMax is stored, so a range or curve collapses to one number, while Unity
            /// keeps the full curve.
            /// </summary>
            public MinMaxCurve rateOverTime { get => s.m_RateOverTime; set => s.m_RateOverTime = value.constantMax; }
            public float rateOverTimeMultiplier { get => s.m_RateOverTime; set => s.m_RateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value.constantMax; }
            public float rateOverDistanceMultiplier { get => s.m_RateOverDistance; set => s.m_RateOverDistance = value; }
            public int burstCount { get => s.m_Bursts.Length; set => Array.Resize(ref s.m_Bursts, value); }
            public void SetBursts(Burst[] bursts) => s.m_Bursts = (Burst[])bursts.Clone();
            public void SetBursts(Burst[] bursts, int size) { s.m_Bursts = new Burst[size]; Array.Copy(bursts, s.m_Bursts, size); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, s.m_Bursts.Length); Array.Copy(s.m_Bursts, bursts, n); return n; }
            public Burst GetBurst(int index) => s.m_Bursts[index];
            public void SetBurst(int index, Burst burst) => s.m_Bursts[index] = burst;
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_ShapeEnabled; set => s.m_ShapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_ShapeType; set => s.m_ShapeType = value; }
            public float radius { get => s.m_ShapeRadius; set => s.m_ShapeRadius = value; }
            public float radiusThickness { get => s.m_ShapeRadiusThickness; set => s.m_ShapeRadiusThickness = value; }
            public float angle { get => s.m_ShapeAngle; set => s.m_ShapeAngle = value; }
            public float arc { get => s.m_ShapeArc; set => s.m_ShapeArc = value; }
            public Vector3 scale { get => s.m_ShapeScale; set => s.m_ShapeScale = value; }
            public Vector3 position { get => s.m_ShapePosition; set => s.m_ShapePosition = value; }
            public Vector3 rotation { get => s.m_ShapeRotation; set => s.m_ShapeRotation = value; }
            /// <summary>
            /// The mesh is kept only in this module copy and is lost on the next read of shape,
            /// unlike Unity.
            /// </summary>
            public Mesh mesh { get; set; }
        }
        /// <summary>
        /// These modules keep no state on the system, so each read returns them disabled with
        /// default values, while Unity keeps the settings.
        /// </summary>
        public struct ColorOverLifetimeModule { internal ColorOverLifetimeModule(ParticleSystem s) { enabled = false; color = Color.white; } public bool enabled { get; set; } public MinMaxGradient color { get; set; } }
        public struct SizeOverLifetimeModule { internal SizeOverLifetimeModule(ParticleSystem s) { enabled = false; size = 1f; } public bool enabled { get; set; } public MinMaxCurve size { get; set; } }
        public struct VelocityOverLifetimeModule { internal VelocityOverLifetimeModule(ParticleSystem s) { enabled = false; x = y = z = 0f; } public bool enabled { get; set; } public MinMaxCurve x { get; set; } public MinMaxCurve y { get; set; } public MinMaxCurve z { get; set; } }
        public struct NoiseModule { internal NoiseModule(ParticleSystem s) { enabled = false; strength = 0f; } public bool enabled { get; set; } public MinMaxCurve strength { get; set; } }
        public struct CollisionModule { internal CollisionModule(ParticleSystem s) { enabled = false; } public bool enabled { get; set; } }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
    }
}
