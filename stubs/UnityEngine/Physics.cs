// Stand-in for the Unity engine: colliders with world bounds, Rigidbody and CharacterController as plain data, Physics queries against collider bounds (no simulation).
using System;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Jobs;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity physics types as plain data, with no simulation step. Each collider reports a
    /// world axis-aligned bounding box built from its transform, except SphereCollider, which uses
    /// a world sphere. The static Physics queries test those shapes against the enabled, active
    /// colliders in Runtime.s_Colliders that pass the layer and trigger filters.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    [Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
    [Flags] public enum CollisionFlags { None = 0, Sides = 1, Above = 2, Below = 4, CollidedSides = 1, CollidedAbove = 2, CollidedBelow = 4 }
    public enum PhysicsMaterialCombine { Average = 0, Multiply = 1, Minimum = 2, Maximum = 3 }

    [Serializable]
    public struct LayerMask
    {
        int m_Mask;
        public int value { get => m_Mask; set => m_Mask = value; }
        public static implicit operator int(LayerMask mask) => mask.m_Mask;
        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };
        static readonly string[] s_Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        static readonly Dictionary<string, int> s_Extra = new Dictionary<string, int>();
        public static string LayerToName(int layer)
        {
            if (layer >= 0 && layer < s_Names.Length && layer != 3) return layer == 2 ? "Ignore Raycast" : s_Names[layer];
            foreach (var kv in s_Extra) if (kv.Value == layer) return kv.Key;
            return "";
        }
        public static int NameToLayer(string layerName)
        {
            if (layerName == null) return -1;
            switch (layerName) { case "Default": return 0; case "TransparentFX": return 1; case "Ignore Raycast": return 2; case "Water": return 4; case "UI": return 5; }
            if (s_Extra.TryGetValue(layerName, out int l)) return l;
            return -1;
        }
        // Stand-in only: names a user layer (8..31) so NameToLayer/GetMask find it.
        public static void DefineLayer(int layer, string layerName) => s_Extra[layerName] = layer;
        public static int GetMask(params string[] layerNames)
        {
            int m = 0;
            foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; }
            return m;
        }
    }

    public class PhysicsMaterial : Object
    {
        public PhysicsMaterial() { }
        public PhysicsMaterial(string name) { this.name = name; }
        public float dynamicFriction { get; set; } = 0.6f;
        public float staticFriction { get; set; } = 0.6f;
        public float bounciness { get; set; }
        public PhysicsMaterialCombine frictionCombine { get; set; }
        public PhysicsMaterialCombine bounceCombine { get; set; }
    }

    public struct RaycastHit
    {
        internal Vector3 m_Point, m_Normal;
        internal float m_Distance;
        internal Collider m_Collider;
        internal Vector3 m_Barycentric;
        internal int m_FaceID;
        public Vector3 point { get => m_Point; set => m_Point = value; }
        public Vector3 normal { get => m_Normal; set => m_Normal = value; }
        public float distance { get => m_Distance; set => m_Distance = value; }
        public Vector3 barycentricCoordinate { get => m_Barycentric; set => m_Barycentric = value; }
        public int triangleIndex => m_FaceID;
        public Collider collider => m_Collider;
        public int colliderInstanceID => (object)m_Collider == null ? 0 : m_Collider.GetInstanceID();
        public Transform transform => (object)m_Collider == null ? null : m_Collider.transform;
        public Rigidbody rigidbody => (object)m_Collider == null ? null : m_Collider.attachedRigidbody;
        /// <summary>
        /// Both coordinates are always zero here, unlike Unity, which gives the UV at the hit point
        /// on a MeshCollider.
        /// </summary>
        public Vector2 textureCoord => Vector2.zero;
        public Vector2 lightmapCoord => Vector2.zero;
    }

    public struct ContactPoint
    {
        internal Vector3 m_Point, m_Normal; internal float m_Separation; internal Collider m_This, m_Other;
        public ContactPoint(Vector3 point, Vector3 normal, float separation, Collider thisCollider, Collider otherCollider)
        { m_Point = point; m_Normal = normal; m_Separation = separation; m_This = thisCollider; m_Other = otherCollider; }
        public Vector3 point => m_Point;
        public Vector3 normal => m_Normal;
        public float separation => m_Separation;
        public Collider thisCollider => m_This;
        public Collider otherCollider => m_Other;
        /// <summary>
        /// Always zero here, unlike Unity, which reports the impulse the solver applied at this
        /// contact.
        /// </summary>
        public Vector3 impulse => Vector3.zero;
    }

    // Plain data; the stand-in sends no collision messages by itself. A host may build one and call OnCollisionEnter.
    public class Collision
    {
        public Collision() { }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Vector3 relativeVelocity { get; set; }
        public Vector3 impulse { get; set; }
        public List<ContactPoint> contactList { get; } = new List<ContactPoint>();
        public int contactCount => contactList.Count;
        public ContactPoint[] contacts => contactList.ToArray();
        public ContactPoint GetContact(int index) => contactList[index];
        public int GetContacts(ContactPoint[] contacts) { int n = Math.Min(contacts.Length, contactList.Count); for (int i = 0; i < n; i++) contacts[i] = contactList[i]; return n; }
        public int GetContacts(List<ContactPoint> contacts) { contacts.Clear(); contacts.AddRange(contactList); return contactList.Count; }
    }

    public class ControllerColliderHit
    {
        public ControllerColliderHit() { }
        public CharacterController controller { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider?.attachedRigidbody;
        public GameObject gameObject => collider?.gameObject;
        public Transform transform => collider?.transform;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public Vector3 moveDirection { get; set; }
        public float moveLength { get; set; }
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public float contactOffset { get; set; } = 0.01f;
        public LayerMask excludeLayers { get; set; }
        public LayerMask includeLayers { get; set; }
        public bool providesContacts { get; set; }
        public bool hasModifiableContacts { get; set; }
        PhysicsMaterial m_Material;
        public PhysicsMaterial sharedMaterial { get => m_Material; set => m_Material = value; }
        /// <summary>
        /// When a material is set, this returns that shared object itself, so edits reach every
        /// collider using it. Unity instead returns a per-collider copy.
        /// </summary>
        public PhysicsMaterial material { get => m_Material ?? (m_Material = new PhysicsMaterial("Default (Instance)")); set => m_Material = value; }
        public Rigidbody attachedRigidbody => (object)gameObject == null ? null : gameObject.GetComponentInParent<Rigidbody>(true);
        public Bounds bounds => WorldBounds();

        internal virtual Bounds LocalBox() => new Bounds(Vector3.zero, Vector3.zero);
        internal virtual Bounds WorldBounds()
        {
            var lb = LocalBox(); var t = transform;
            Vector3 c = lb.center, e = lb.extents;
            var b = new Bounds(t.TransformPoint(c), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
        internal virtual bool RayTest(Vector3 o, Vector3 d, float radius, out float t, out Vector3 n)
        {
            var b = bounds; if (radius > 0) b.Expand(radius * 2f);
            return Physics.RayBox(b, o, d, out t, out n);
        }
        internal virtual float SqrDistance(Vector3 p) => bounds.SqrDistance(p);

        /// <summary>
        /// Uses the world bounding box for every shape, so for a sphere or capsule the point can
        /// lie off the surface. Unity uses the collider's own shape.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
        public Vector3 ClosestPointOnBounds(Vector3 position) => bounds.ClosestPoint(position);
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            if (!RayTest(ray.origin, ray.direction, 0f, out float t, out Vector3 n) || t > maxDistance) return false;
            hitInfo = new RaycastHit { m_Point = ray.GetPoint(t), m_Normal = n, m_Distance = t, m_Collider = this };
            return true;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal override Bounds LocalBox() => new Bounds(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * Math.Max(Math.Abs(s.x), Math.Max(Math.Abs(s.y), Math.Abs(s.z))); } }
        internal override Bounds LocalBox() => new Bounds(center, Vector3.one * radius * 2f);
        internal override Bounds WorldBounds() => new Bounds(transform.TransformPoint(center), Vector3.one * WorldRadius * 2f);
        internal override bool RayTest(Vector3 o, Vector3 d, float extra, out float t, out Vector3 n)
        {
            Vector3 c = transform.TransformPoint(center); float r = WorldRadius + extra;
            t = 0; n = Vector3.up;
            Vector3 m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            if (cc < 0f) return false;
            float disc = b * b - cc; if (b > 0f || disc < 0f) return false;
            t = -b - (float)Math.Sqrt(disc);
            n = (o + d * t - c).normalized;
            return true;
        }
        internal override float SqrDistance(Vector3 p) { float d = Math.Max(0f, Vector3.Distance(p, transform.TransformPoint(center)) - WorldRadius); return d * d; }
    }
    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;
        /// <summary>
        /// The capsule is queried as its axis-aligned box, rounded ends included, unlike Unity,
        /// which tests the real capsule.
        /// </summary>
        internal override Bounds LocalBox()
        {
            float h = Math.Max(height, radius * 2f);
            var s = new Vector3(radius * 2f, radius * 2f, radius * 2f); s[direction] = h;
            return new Bounds(center, s);
        }
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        public MeshColliderCookingOptions cookingOptions { get; set; }
        internal override Bounds LocalBox() => sharedMesh != null ? sharedMesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }
    [Flags] public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8, UseFastMidphase = 16 }
    /// <summary>
    /// TerrainCollider and WheelCollider keep the zero-size base box at their transform's position,
    /// unlike Unity, where they have real shapes.
    /// </summary>
    public class TerrainCollider : Collider { }
    public class WheelCollider : Collider { public float radius { get; set; } = 0.5f; }

    public class CharacterController : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float skinWidth { get; set; } = 0.08f;
        public float stepOffset { get; set; } = 0.3f;
        public float slopeLimit { get; set; } = 45f;
        public float minMoveDistance { get; set; } = 0.001f;
        public bool detectCollisions { get; set; } = true;
        public bool enableOverlapRecovery { get; set; } = true;
        public bool isGrounded { get; set; }
        public Vector3 velocity { get; set; }
        public CollisionFlags collisionFlags { get; set; }
        internal override Bounds LocalBox() => new Bounds(center, new Vector3(radius * 2f, Math.Max(height, radius * 2f), radius * 2f));
        /// <summary>
        /// Shifts the transform by the full motion without testing any collider, always returns
        /// CollisionFlags.None and leaves isGrounded untouched. Unity slides along colliders,
        /// honours stepOffset, slopeLimit and minMoveDistance, and sets both from what it touched.
        /// </summary>
        public CollisionFlags Move(Vector3 motion)
        {
            transform.position += motion;
            float dt = Time.deltaTime;
            velocity = dt > 0f ? motion / dt : Vector3.zero;
            collisionFlags = CollisionFlags.None;
            return collisionFlags;
        }
        /// <summary>
        /// Moves by the whole speed vector with no gravity and returns isGrounded as last set by
        /// the caller. Unity ignores the y part of speed and applies gravity.
        /// </summary>
        public bool SimpleMove(Vector3 speed) { Move(speed * Time.deltaTime); return isGrounded; }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public Vector3 velocity { get => linearVelocity; set => linearVelocity = value; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float linearDamping { get; set; }
        public float drag { get => linearDamping; set => linearDamping = value; }
        public float angularDamping { get; set; } = 0.05f;
        public float angularDrag { get => angularDamping; set => angularDamping = value; }
        public bool useGravity { get; set; } = true;
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public RigidbodyConstraints constraints { get; set; }
        public bool freezeRotation
        {
            get => (constraints & RigidbodyConstraints.FreezeRotation) == RigidbodyConstraints.FreezeRotation;
            set => constraints = value ? constraints | RigidbodyConstraints.FreezeRotation : constraints & ~RigidbodyConstraints.FreezeRotation;
        }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public float maxAngularVelocity { get; set; } = 7f;
        public float maxLinearVelocity { get; set; } = 1e16f;
        public float maxDepenetrationVelocity { get; set; } = 1e16f;
        public float sleepThreshold { get; set; } = 0.005f;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public LayerMask excludeLayers { get; set; }
        public LayerMask includeLayers { get; set; }
        public int solverIterations { get; set; } = 6;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        bool m_Sleeping;

        Vector3 Delta(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.VelocityChange: return force;
                case ForceMode.Impulse: return force / Math.Max(mass, 1e-6f);
                case ForceMode.Acceleration: return force * Time.fixedDeltaTime;
                default: return force * Time.fixedDeltaTime / Math.Max(mass, 1e-6f);
            }
        }
        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        /// <summary>
        /// Velocity changes at once and nothing moves the body by it, unlike Unity, which applies
        /// added forces during the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) { if (!isKinematic) { linearVelocity += Delta(force, mode); m_Sleeping = false; } }
        public void AddForce(float x, float y, float z) => AddForce(new Vector3(x, y, z));
        public void AddForce(float x, float y, float z, ForceMode mode) => AddForce(new Vector3(x, y, z), mode);
        public void AddRelativeForce(Vector3 force, ForceMode mode = ForceMode.Force) => AddForce(transform.TransformDirection(force), mode);
        /// <summary>
        /// In Force and Impulse modes torque is divided by mass with inertiaTensor unused, unlike
        /// Unity, which uses the inertia tensor.
        /// </summary>
        public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force) { if (!isKinematic) angularVelocity += Delta(torque, mode); }
        public void AddTorque(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddTorque(new Vector3(x, y, z), mode);
        public void AddRelativeTorque(Vector3 torque, ForceMode mode = ForceMode.Force) => AddTorque(transform.TransformDirection(torque), mode);
        /// <summary>
        /// The position is ignored, so no torque results, unlike Unity, which adds torque when the
        /// point is off the centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) => AddForce(force, mode);
        public void AddExplosionForce(float explosionForce, Vector3 explosionPosition, float explosionRadius, float upwardsModifier = 0f, ForceMode mode = ForceMode.Force)
        {
            Vector3 d = worldCenterOfMass - explosionPosition; float dist = d.magnitude;
            if (explosionRadius > 0 && dist > explosionRadius) return;
            float f = explosionRadius > 0 ? explosionForce * (1f - dist / explosionRadius) : explosionForce;
            AddForce((d.normalized + Vector3.up * upwardsModifier).normalized * f, mode);
        }
        /// <summary>
        /// Sets the transform at once, unlike Unity, which moves the body during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
        public void Move(Vector3 position, Quaternion rotation) { MovePosition(position); MoveRotation(rotation); }
        public Vector3 GetPointVelocity(Vector3 worldPoint) => linearVelocity + Vector3.Cross(angularVelocity, worldPoint - worldCenterOfMass);
        public Vector3 GetRelativePointVelocity(Vector3 relativePoint) => GetPointVelocity(transform.TransformPoint(relativePoint));
        public void Sleep() => m_Sleeping = true;
        public void WakeUp() => m_Sleeping = false;
        public bool IsSleeping() => m_Sleeping;
        public void ResetCenterOfMass() => centerOfMass = Vector3.zero;
        public void ResetInertiaTensor() => inertiaTensor = Vector3.one;
        public Vector3 ClosestPointOnBounds(Vector3 position)
        {
            var cols = GetComponentsInChildren<Collider>();
            if (cols.Length == 0) return position;
            return cols.Select(c => c.ClosestPoint(position)).OrderBy(p => (p - position).sqrMagnitude).First();
        }
        /// <summary>
        /// Casts a single ray from the body's position, which can hit the body's own colliders.
        /// Unity sweeps the body's colliders and skips them.
        /// </summary>
        public bool SweepTest(Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Physics.Raycast(position, direction, out hitInfo, maxDistance, Physics.DefaultRaycastLayers, q);
    }

    public struct QueryParameters
    {
        public int layerMask; public bool hitMultipleFaces; public QueryTriggerInteraction hitTriggers; public bool hitBackfaces;
        public QueryParameters(int layerMask = -5, bool hitMultipleFaces = false, QueryTriggerInteraction hitTriggers = QueryTriggerInteraction.UseGlobal, bool hitBackfaces = false)
        { this.layerMask = layerMask; this.hitMultipleFaces = hitMultipleFaces; this.hitTriggers = hitTriggers; this.hitBackfaces = hitBackfaces; }
        public static QueryParameters Default => new QueryParameters(-5, false, QueryTriggerInteraction.UseGlobal, false);
    }

    public struct RaycastCommand
    {
        public Vector3 from { get; set; }
        public Vector3 direction { get; set; }
        public float distance { get; set; }
        public QueryParameters queryParameters;
        public RaycastCommand(Vector3 from, Vector3 direction, QueryParameters queryParameters, float distance = float.MaxValue)
        { this.from = from; this.direction = direction; this.queryParameters = queryParameters; this.distance = distance; }
        public RaycastCommand(Vector3 from, Vector3 direction, float distance = float.MaxValue, int layerMask = -5, int maxHits = 1)
        { this.from = from; this.direction = direction; this.distance = distance; queryParameters = new QueryParameters(layerMask); }
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn = default(JobHandle))
            => ScheduleBatch(commands, results, minCommandsPerJob, 1, dependsOn);
        /// <summary>
        /// Runs every raycast at once on the calling thread and returns an already complete handle.
        /// Only the nearest hit per command is written, at index i * maxHits, and other slots are
        /// left as they were. Unity schedules a job that fills up to maxHits hits per command.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, int maxHits, JobHandle dependsOn = default(JobHandle))
        {
            for (int i = 0; i < commands.Length; i++)
            {
                var c = commands[i];
                Physics.Raycast(c.from, c.direction, out RaycastHit h, c.distance, c.queryParameters.layerMask, c.queryParameters.hitTriggers);
                results[i * maxHits] = h;
            }
            return default;
        }
    }

    public static class Physics
    {
        public const int IgnoreRaycastLayer = 4;
        public const int DefaultRaycastLayers = -5;
        public const int AllLayers = -1;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        public static bool queriesHitBackfaces { get; set; }
        public static bool autoSyncTransforms { get; set; }
        public static float defaultContactOffset { get; set; } = 0.01f;
        public static float bounceThreshold { get; set; } = 2f;
        public static int defaultSolverIterations { get; set; } = 6;
        static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();
        static readonly bool[,] s_LayerIgnore = new bool[32, 32];

        /// <summary>
        /// SyncTransforms and Simulate do nothing here, unlike Unity, where Simulate advances the
        /// physics scene by step.
        /// </summary>
        public static void SyncTransforms() { }
        public static void Simulate(float step) { }
        public static void IgnoreCollision(Collider collider1, Collider collider2) => IgnoreCollision(collider1, collider2, true);
        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore)
        {
            if ((object)collider1 == null || (object)collider2 == null) return;
            var k = (Math.Min(collider1.GetInstanceID(), collider2.GetInstanceID()), Math.Max(collider1.GetInstanceID(), collider2.GetInstanceID()));
            if (ignore) s_Ignored.Add(k); else s_Ignored.Remove(k);
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => s_Ignored.Contains((Math.Min(a.GetInstanceID(), b.GetInstanceID()), Math.Max(a.GetInstanceID(), b.GetInstanceID())));
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { s_LayerIgnore[layer1, layer2] = ignore; s_LayerIgnore[layer2, layer1] = ignore; }
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => s_LayerIgnore[layer1, layer2];

        internal static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
            foreach (Collider c in Runtime.s_Colliders.ToArray())
            {
                if (c.m_Destroyed || !c.enabled || (c.isTrigger && !triggers) || (object)c.gameObject == null || !c.gameObject.activeInHierarchy) continue;
                if (((1 << c.gameObject.layer) & layerMask) == 0) continue;
                yield return c;
            }
        }
        internal static bool RayBox(Bounds b, Vector3 o, Vector3 d, out float dist, out Vector3 normal)
        {
            dist = 0; normal = Vector3.up;
            float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1; float sign = 0;
            Vector3 mn = b.min, mx = b.max;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f) { if (o[i] < mn[i] || o[i] > mx[i]) return false; continue; }
                float t1 = (mn[i] - o[i]) / d[i], t2 = (mx[i] - o[i]) / d[i]; float s = -1f;
                if (t1 > t2) { float t = t1; t1 = t2; t2 = t; s = 1f; }
                if (t1 > tmin) { tmin = t1; axis = i; sign = s; }
                if (t2 < tmax) tmax = t2;
                if (tmin > tmax) return false;
            }
            if (tmin < 0f || axis < 0) return false; // starts inside or behind
            dist = tmin; normal = Vector3.zero; normal[axis] = sign;
            return true;
        }
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude < 1e-12f) return hits;
            foreach (var c in Candidates(layerMask, q))
            {
                if (!c.RayTest(origin, d, radius, out float t, out Vector3 n) || t > maxDistance) continue;
                Vector3 p = origin + d * t - n * radius;
                hits.Add(new RaycastHit { m_Point = p, m_Normal = n, m_Distance = t, m_Collider = c });
            }
            hits.Sort((a, b) => a.m_Distance.CompareTo(b.m_Distance));
            return hits;
        }

        // Raycast
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Count > 0 ? h[0] : default; return h.Count > 0;
        }
        public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(ray, maxDistance, layerMask, queryTriggerInteraction), results);
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(RaycastAll(origin, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        static int Fill<T>(T[] src, T[] dst) { int n = Math.Min(src.Length, dst.Length); Array.Copy(src, dst, n); return n; }

        // Linecast
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, (end - start).magnitude, layerMask, queryTriggerInteraction);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, queryTriggerInteraction);

        // SphereCast
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var h = Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = h.Count > 0 ? h[0] : default; return h.Count > 0;
        }
        public static bool SphereCast(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(SphereCastAll(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);
        /// <summary>
        /// Approximates the capsule by one sphere at the midpoint, widened by half the point
        /// distance, unlike Unity, which sweeps the real capsule. For example, points 2 apart with
        /// radius 0.5 sweep a sphere of radius 1.5.
        /// </summary>
        public static bool CapsuleCast(Vector3 point1, Vector3 point2, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast((point1 + point2) * 0.5f, radius + (point1 - point2).magnitude * 0.5f, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static RaycastHit[] CapsuleCastAll(Vector3 point1, Vector3 point2, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCastAll((point1 + point2) * 0.5f, radius + (point1 - point2).magnitude * 0.5f, direction, maxDistance, layerMask, queryTriggerInteraction);
        /// <summary>
        /// Orientation is ignored and the box is swept as its enclosing sphere of radius
        /// halfExtents.magnitude, unlike Unity, which sweeps the oriented box.
        /// </summary>
        public static bool BoxCast(Vector3 center, Vector3 halfExtents, Vector3 direction, out RaycastHit hitInfo, Quaternion orientation = default, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => SphereCast(center, halfExtents.magnitude, direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);

        // Overlap
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => c.SqrDistance(position) <= radius * radius).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapSphere(position, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => c.SqrDistance(position) <= radius * radius);
        static Bounds OrientedBox(Vector3 center, Vector3 halfExtents, Quaternion orientation)
        {
            if (orientation.x == 0 && orientation.y == 0 && orientation.z == 0 && orientation.w == 0) orientation = Quaternion.identity;
            var b = new Bounds(center, Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(center + orientation * new Vector3((i & 1) == 0 ? -halfExtents.x : halfExtents.x, (i & 2) == 0 ? -halfExtents.y : halfExtents.y, (i & 4) == 0 ? -halfExtents.z : halfExtents.z));
            return b;
        }
        /// <summary>
        /// Tests collider bounds against the axis-aligned box around the rotated query box, so it
        /// can return colliders that Unity's exact oriented-box test would not.
        /// </summary>
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var box = OrientedBox(center, halfExtents, orientation);
            return Candidates(layerMask, queryTriggerInteraction).Where(c => c.bounds.Intersects(box)).ToArray();
        }
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation = default, int mask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapBox(center, halfExtents, orientation, mask, queryTriggerInteraction), results);
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layermask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapBox(center, halfExtents, orientation, layermask, queryTriggerInteraction).Length > 0;
        static float SegSqrDistance(Collider c, Vector3 a, Vector3 b)
        {
            float best = float.MaxValue;
            for (int i = 0; i <= 8; i++) best = Math.Min(best, c.SqrDistance(Vector3.Lerp(a, b, i / 8f)));
            return best;
        }
        /// <summary>
        /// The segment is sampled at nine evenly spaced points rather than measured exactly as in
        /// Unity, so a thin collider lying between samples can be missed.
        /// </summary>
        public static Collider[] OverlapCapsule(Vector3 point0, Vector3 point1, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Where(c => SegSqrDistance(c, point0, point1) <= radius * radius).ToArray();
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(OverlapCapsule(point0, point1, radius, layerMask, queryTriggerInteraction), results);
        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapCapsule(start, end, radius, layerMask, queryTriggerInteraction).Length > 0;

        /// <summary>
        /// Rotations are ignored and both colliders are compared as axis-aligned bounds shifted to
        /// the given positions, unlike Unity, which uses their shapes and rotations.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if ((object)colliderA == null || (object)colliderB == null) return false;
            Bounds a = colliderA.bounds, b = colliderB.bounds;
            a.center += positionA - colliderA.transform.position;
            b.center += positionB - colliderB.transform.position;
            if (!a.Intersects(b)) return false;
            float best = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                float push1 = b.max[i] - a.min[i], push2 = a.max[i] - b.min[i];
                if (push1 < best) { best = push1; direction = Vector3.zero; direction[i] = 1f; }
                if (push2 < best) { best = push2; direction = Vector3.zero; direction[i] = -1f; }
            }
            distance = best;
            return best > 0f;
        }
        /// <summary>
        /// The position and rotation arguments are ignored and the collider's current placement is
        /// used, unlike Unity, which evaluates the collider as if placed there.
        /// </summary>
        public static Vector3 ClosestPoint(Vector3 point, Collider collider, Vector3 position, Quaternion rotation) => collider.ClosestPoint(point);
    }
}

namespace Unity.Jobs
{
    public struct JobHandle
    {
        public bool IsCompleted => true;
        public void Complete() { }
        public static void ScheduleBatchedJobs() { }
        public static JobHandle CombineDependencies(JobHandle a, JobHandle b) => default;
    }
}

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }
    public enum NativeArrayOptions { UninitializedMemory, ClearMemory }
    public struct NativeArray<T> : IDisposable, IEnumerable<T> where T : struct
    {
        T[] m_Buffer;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) { m_Buffer = new T[length]; }
        public NativeArray(T[] array, Allocator allocator) { m_Buffer = (T[])array.Clone(); }
        public int Length => m_Buffer?.Length ?? 0;
        public bool IsCreated => m_Buffer != null;
        public T this[int index] { get => m_Buffer[index]; set => m_Buffer[index] = value; }
        public void Dispose() { m_Buffer = null; }
        public T[] ToArray() => (T[])m_Buffer.Clone();
        public void CopyFrom(T[] array) => Array.Copy(array, m_Buffer, Math.Min(array.Length, m_Buffer.Length));
        public void CopyTo(T[] array) => Array.Copy(m_Buffer, array, Math.Min(array.Length, m_Buffer.Length));
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)m_Buffer).GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
