// Stand-in for the engine's physics: colliders, Rigidbody, joints, Physics queries and RaycastHit.
// Queries are real geometry against the enabled colliders on active objects, honouring layer masks
// and trigger handling: boxes are oriented boxes, spheres and capsules are exact, a mesh collider
// counts as its world bounds, a wheel as a sphere (it finds ground by a ray down its suspension). There is no simulation: a Rigidbody keeps what
// is set on it, applies impulses and velocity changes to its velocity at once and records every
// force and torque added (AppliedForces) for a caller to read back.
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum CollisionDetectionMode { Discrete, Continuous, ContinuousDynamic, ContinuousSpeculative }
    [Flags]
    public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }

    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
        public Collider collider;
        /// <summary>
        /// Here this is always the collider's transform; Unity gives the transform of the attached
        /// Rigidbody when there is one.
        /// </summary>
        public Transform transform => collider != null ? collider.transform : null;
    }

    public class PhysicMaterial : Object { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public PhysicMaterial sharedMaterial { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(true);

        // World-space axis-aligned bounds of the shape.
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
        public Vector3 ClosestPoint(Vector3 p) => Shape.Of(this).Closest(p);
        public bool Raycast(Ray ray, out RaycastHit hit, float maxDistance) =>
            Shape.Of(this).Ray(ray.origin, ray.direction, maxDistance, 0f, out hit) && (hit.collider = this) != null;

        internal static Bounds BoxBounds(Transform t, Vector3 center, Vector3 size)
        {
            var b = new Bounds(t.TransformPoint(center), Vector3.zero);
            var e = size * 0.5f;
            for (int i = 0; i < 8; i++)
                b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) == 0 ? -e.x : e.x, (i & 2) == 0 ? -e.y : e.y, (i & 4) == 0 ? -e.z : e.z)));
            return b;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public override Bounds bounds => BoxBounds(transform, center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        internal float WorldRadius { get { var s = transform.lossyScale; return radius * MathF.Max(MathF.Abs(s.x), MathF.Max(MathF.Abs(s.y), MathF.Abs(s.z))); } }
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * WorldRadius));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        internal void World(out Vector3 a, out Vector3 b, out float r)
        {
            var s = transform.lossyScale;
            float sa = MathF.Abs(s[direction]), s1 = MathF.Abs(s[(direction + 1) % 3]), s2 = MathF.Abs(s[(direction + 2) % 3]);
            r = radius * MathF.Max(s1, s2);
            var axis = Vector3.zero; axis[direction] = 1f;
            var tip = transform.TransformPoint(center + axis * (height * 0.5f)) - transform.TransformPoint(center);
            float half = MathF.Max(0f, height * 0.5f * sa - r);
            var c = transform.TransformPoint(center);
            var d = tip.sqrMagnitude > 0 ? tip.normalized * half : Vector3.zero;
            a = c - d; b = c + d;
        }
        public override Bounds bounds { get { World(out var a, out var b, out var r); var bb = new Bounds(a, Vector3.one * 2f * r); bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r)); return bb; } }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        public bool convex { get; set; }
        /// <summary>
        /// Queries treat a mesh collider as the box of its mesh bounds placed by the transform,
        /// convex or not. Unity tests the mesh's triangles or its convex hull, so hits and overlaps
        /// here can be found in empty space inside those bounds.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                var mesh = sharedMesh ?? GetComponent<MeshFilter>()?.sharedMesh;
                return mesh != null ? BoxBounds(transform, mesh.bounds.center, mesh.bounds.size) : base.bounds;
            }
        }
    }

    public class WheelCollider : Collider
    {
        public float radius { get; set; } = 0.5f;
        public float suspensionDistance { get; set; } = 0.3f;
        public Vector3 center { get; set; }
        public override Bounds bounds => new(transform.TransformPoint(center), Vector3.one * (2f * radius));

        // The wheel hangs from its centre along -up by the suspension; it is grounded when a ray
        // down that far (plus its radius) meets a collider of another body.
        bool Ground(out RaycastHit hit)
        {
            var own = attachedRigidbody;
            var origin = transform.TransformPoint(center);
            foreach (var h in Physics.RaycastAll(origin, -transform.up, suspensionDistance + radius, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
                if (h.collider != this && (own == null || h.collider.attachedRigidbody != own)) { hit = h; return true; }
            hit = default;
            return false;
        }
        /// <summary>
        /// Unity updates this during the physics step from suspension contact, while this stub
        /// casts a ray each time it is read. A collider moved since the last step is therefore seen
        /// as grounded or not right away.
        /// </summary>
        public bool isGrounded => enabled && gameObject.activeInHierarchy && Ground(out _);
        public void GetWorldPose(out Vector3 pos, out Quaternion quat)
        {
            var origin = transform.TransformPoint(center);
            pos = Ground(out var hit) ? origin - transform.up * (hit.distance - radius) : origin - transform.up * suspensionDistance;
            // The rotation here is always the transform's own, without the wheel's spin or
            // steering that Unity includes in the pose.
            quat = transform.rotation;
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public float mass { get; set; } = 1f;
        public float drag { get; set; }
        public float angularDrag { get; set; } = 0.05f;
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public bool detectCollisions { get; set; } = true;
        public float maxAngularVelocity { get; set; } = 7f;
        public int solverIterations { get; set; } = 6;
        public int solverVelocityIterations { get; set; } = 1;
        public Vector3 centerOfMass { get; set; }
        public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        public Quaternion inertiaTensorRotation { get; set; } = Quaternion.identity;
        public RigidbodyConstraints constraints { get; set; }
        public RigidbodyInterpolation interpolation { get; set; }
        public CollisionDetectionMode collisionDetectionMode { get; set; }
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        internal bool Sleeping;

        public readonly List<(string Kind, Vector3 Value, Vector3 Point, ForceMode Mode)> AppliedForces = new();

        public void AddForce(Vector3 force) => AddForce(force, ForceMode.Force);
        public void AddForce(Vector3 force, ForceMode mode) => Apply("Force", force, worldCenterOfMass, mode);
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode) => Apply("ForceAtPosition", force, position, mode);
        public void AddTorque(Vector3 torque, ForceMode mode)
        {
            AppliedForces.Add(("Torque", torque, Vector3.zero, mode));
            if (isKinematic) return;
            // An angular impulse is divided by mass here, where Unity uses the inertia tensor.
            // With mass 2 and torque (0,4,0) as Impulse, angularVelocity gains (0,2,0).
            if (mode == ForceMode.Impulse) angularVelocity += torque / MathF.Max(mass, 1e-6f);
            else if (mode == ForceMode.VelocityChange) angularVelocity += torque;
        }
        public void AddExplosionForce(float force, Vector3 at, float radius)
        {
            var d = worldCenterOfMass - at;
            Apply("Explosion", d.normalized * (radius > 0 ? force * (1f - Mathf.Clamp01(d.magnitude / radius)) : force), at, ForceMode.Force);
        }

        /// <summary>
        /// Only Impulse and VelocityChange change velocity here. Force and Acceleration are only
        /// recorded in AppliedForces, where Unity would add them over the next physics step. A
        /// kinematic body still records the call but keeps its velocity.
        /// </summary>
        void Apply(string kind, Vector3 force, Vector3 point, ForceMode mode)
        {
            AppliedForces.Add((kind, force, point, mode));
            if (isKinematic) return;
            Sleeping = false;
            if (mode == ForceMode.Impulse) velocity += force / MathF.Max(mass, 1e-6f);
            else if (mode == ForceMode.VelocityChange) velocity += force;
        }

        // Sweeps each of the body's colliders as a sphere of its smallest half extent along the
        // direction; hits on the body's own colliders are left out.
        public Il2CppStructArray<RaycastHit> SweepTestAll(Vector3 direction, float maxDistance, QueryTriggerInteraction q)
        {
            var own = GetComponentsInChildren<Collider>(true).Where(c => c.attachedRigidbody == this).ToList();
            var hits = new List<RaycastHit>();
            foreach (var c in own)
            {
                var b = c.bounds;
                float r = MathF.Min(b.extents.x, MathF.Min(b.extents.y, b.extents.z));
                foreach (var h in Physics.SphereCastAll(b.center, r, direction, maxDistance, Physics.AllLayers, q))
                    if (!own.Contains(h.collider)) hits.Add(h);
            }
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public void Sleep() { Sleeping = true; velocity = Vector3.zero; angularVelocity = Vector3.zero; }
        public void WakeUp() => Sleeping = false;
    }

    public class Joint : Component
    {
        public Rigidbody connectedBody { get; set; }
        public Vector3 anchor { get; set; }
        public Vector3 connectedAnchor { get; set; }
        public bool autoConfigureConnectedAnchor { get; set; } = true;
        public bool enableCollision { get; set; }
        public float connectedMassScale { get; set; } = 1f;
    }

    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public struct SoftJointLimit { public float limit, bounciness, contactDistance; }

    public class HingeJoint : Joint
    {
        public Vector3 axis { get; set; } = Vector3.right;
        // Rotation of the body about the axis relative to its connected body (or the world), degrees.
        public float angle
        {
            get
            {
                var rel = Quaternion.Inverse(connectedBody != null ? connectedBody.rotation : Quaternion.identity) * transform.rotation;
                // Zero here means the body's rotation matches its connected body, or the world.
                // Unity measures the hinge angle from the pose the bodies had when the joint was
                // set up.
                float a = Mathf.DeltaAngle(0f, 2f * MathF.Atan2(Vector3.Dot(new Vector3(rel.x, rel.y, rel.z), axis.normalized), rel.w) * Mathf.Rad2Deg);
                return a;
            }
        }
    }
    public class ConfigurableJoint : Joint
    {
        public ConfigurableJointMotion xMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion { get; set; } = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion { get; set; } = ConfigurableJointMotion.Free;
        public SoftJointLimit linearLimit { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int AllLayers = ~0;
        public static Vector3 gravity { get; set; } = new(0f, -9.81f, 0f);
        public static bool queriesHitTriggers { get; set; } = true;
        static readonly HashSet<(Collider, Collider)> IgnoredPairs = new();
        static readonly HashSet<(int, int)> IgnoredLayers = new();

        public static void IgnoreCollision(Collider a, Collider b, bool ignore)
        {
            if (ignore) { IgnoredPairs.Add((a, b)); IgnoredPairs.Add((b, a)); } else { IgnoredPairs.Remove((a, b)); IgnoredPairs.Remove((b, a)); }
        }
        public static bool GetIgnoreCollision(Collider a, Collider b) => IgnoredPairs.Contains((a, b));
        public static void IgnoreLayerCollision(int a, int b, bool ignore)
        {
            if (ignore) { IgnoredLayers.Add((a, b)); IgnoredLayers.Add((b, a)); } else { IgnoredLayers.Remove((a, b)); IgnoredLayers.Remove((b, a)); }
        }
        public static bool GetIgnoreLayerCollision(int a, int b) => IgnoredLayers.Contains((a, b));

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.LiveObjects().OfType<Collider>().Where(c => c.enabled && c.gameObject.activeInHierarchy
                && (mask & (1 << c.gameObject.layer)) != 0
                && (!c.isTrigger || q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers)));

        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-12f) return hits;
            var dir = direction.normalized;
            foreach (var c in Candidates(mask, q))
                if (Shape.Of(c).Ray(origin, dir, maxDistance, radius, out var hit)) { hit.collider = c; hits.Add(hit); }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, 0f, maxDistance, layerMask, q);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        /// <summary>
        /// Unity gives RaycastAll results in no set order; this stub returns them sorted nearest
        /// first. The NonAlloc forms keep that order, so a short results array holds the nearest
        /// hits.
        /// </summary>
        public static Il2CppStructArray<RaycastHit> RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, q).ToArray();
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(results, Cast(origin, direction, 0f, maxDistance, layerMask, q));
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Linecast(start, end, out _, layerMask, q);
        public static bool Linecast(Vector3 start, Vector3 end, out RaycastHit hitInfo, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Raycast(start, end - start, out hitInfo, (end - start).magnitude, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, direction, radius, maxDistance, layerMask, q);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static Il2CppStructArray<RaycastHit> SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, radius, maxDistance, layerMask, q).ToArray();
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, Il2CppStructArray<RaycastHit> results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(results, Cast(origin, direction, radius, maxDistance, layerMask, q));

        static int Fill<T>(Il2CppArrayBase<T> results, List<T> found)
        {
            int n = Math.Min(results.Length, found.Count);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        static List<Collider> Overlap(Func<Shape, bool> test, int mask, QueryTriggerInteraction q) =>
            Candidates(mask, q).Where(c => test(Shape.Of(c))).ToList();

        public static Il2CppReferenceArray<Collider> OverlapSphere(Vector3 p, float r, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(s => s.Distance(p) <= r, layerMask, q).ToArray();
        public static int OverlapSphereNonAlloc(Vector3 p, float r, Il2CppReferenceArray<Collider> results, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(results, Overlap(s => s.Distance(p) <= r, layerMask, q));
        public static bool CheckSphere(Vector3 p, float r, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(s => s.Distance(p) <= r, layerMask, q).Count > 0;
        public static Il2CppReferenceArray<Collider> OverlapCapsule(Vector3 a, Vector3 b, float r, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(s => s.SegmentDistance(a, b) <= r, layerMask, q).ToArray();
        public static Il2CppReferenceArray<Collider> OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(s => s.OverlapsBox(center, halfExtents, Norm(orientation)), layerMask, q).ToArray();
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Il2CppReferenceArray<Collider> results, Quaternion orientation = default, int layerMask = AllLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Fill(results, Overlap(s => s.OverlapsBox(center, halfExtents, Norm(orientation)), layerMask, q));
        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation = default, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) =>
            Overlap(s => s.OverlapsBox(center, halfExtents, Norm(orientation)), layerMask, q).Count > 0;
        static Quaternion Norm(Quaternion q) => q.x == 0 && q.y == 0 && q.z == 0 && q.w == 0 ? Quaternion.identity : q.normalized;
    }

    // A collider's shape in world space: an oriented box (box, mesh bounds), or a capsule (sphere
    // when both ends meet). Rays may be swept with a radius (sphere casts).
    internal sealed class Shape
    {
        Vector3 _center, _half, _a, _b; Quaternion _rot; float _r; bool _box;

        internal static Shape Of(Collider c)
        {
            var t = c.transform;
            switch (c)
            {
                case BoxCollider box:
                    var s = t.lossyScale;
                    return new Shape { _box = true, _center = t.TransformPoint(box.center), _rot = t.rotation, _half = Abs(Vector3.Scale(box.size, s)) * 0.5f };
                case SphereCollider sphere:
                    var p = t.TransformPoint(sphere.center);
                    return new Shape { _a = p, _b = p, _r = sphere.WorldRadius };
                case CapsuleCollider capsule:
                    capsule.World(out var a, out var b, out var r);
                    return new Shape { _a = a, _b = b, _r = r };
                default:
                    var bb = c.bounds;
                    return new Shape { _box = true, _center = bb.center, _rot = Quaternion.identity, _half = bb.extents };
            }
        }
        static Vector3 Abs(Vector3 v) => new(MathF.Abs(v.x), MathF.Abs(v.y), MathF.Abs(v.z));

        Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(_rot) * (p - _center);
        Vector3 ToWorld(Vector3 p) => _center + _rot * p;

        internal Vector3 Closest(Vector3 p)
        {
            if (_box)
            {
                var l = ToLocal(p);
                return ToWorld(new Vector3(Math.Clamp(l.x, -_half.x, _half.x), Math.Clamp(l.y, -_half.y, _half.y), Math.Clamp(l.z, -_half.z, _half.z)));
            }
            var s = ClosestOnSegment(_a, _b, p);
            var d = p - s;
            return d.magnitude <= _r ? p : s + d.normalized * _r;
        }

        internal float Distance(Vector3 p) => (Closest(p) - p).magnitude;

        internal float SegmentDistance(Vector3 a, Vector3 b)
        {
            if (!_box) { SegmentSegment(a, b, _a, _b, out var p, out var q); return MathF.Max(0f, (p - q).magnitude - _r); }
            // Refine the closest point of the segment to the box by ternary search (the distance is convex).
            float lo = 0, hi = 1;
            for (int i = 0; i < 40; i++)
            {
                float m1 = lo + (hi - lo) / 3, m2 = hi - (hi - lo) / 3;
                if (Distance(Vector3.LerpUnclamped(a, b, m1)) <= Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            return Distance(Vector3.LerpUnclamped(a, b, (lo + hi) * 0.5f));
        }

        internal bool OverlapsBox(Vector3 center, Vector3 half, Quaternion rot)
        {
            var query = new Shape { _box = true, _center = center, _half = half, _rot = rot };
            if (!_box)
            {
                var p = _a; var q = _b;
                return query.SegmentDistance(p, q) <= _r;
            }
            // Separating axis test between two oriented boxes.
            var axesA = new[] { _rot * Vector3.right, _rot * Vector3.up, _rot * Vector3.forward };
            var axesB = new[] { rot * Vector3.right, rot * Vector3.up, rot * Vector3.forward };
            var axes = new List<Vector3>(axesA.Concat(axesB));
            foreach (var u in axesA) foreach (var v in axesB) { var c = Vector3.Cross(u, v); if (c.sqrMagnitude > 1e-8f) axes.Add(c.normalized); }
            var d = center - _center;
            foreach (var ax in axes)
            {
                float ra = _half.x * MathF.Abs(Vector3.Dot(axesA[0], ax)) + _half.y * MathF.Abs(Vector3.Dot(axesA[1], ax)) + _half.z * MathF.Abs(Vector3.Dot(axesA[2], ax));
                float rb = half.x * MathF.Abs(Vector3.Dot(axesB[0], ax)) + half.y * MathF.Abs(Vector3.Dot(axesB[1], ax)) + half.z * MathF.Abs(Vector3.Dot(axesB[2], ax));
                if (MathF.Abs(Vector3.Dot(d, ax)) > ra + rb) return false;
            }
            return true;
        }

        // First contact of a ray (radius 0) or swept sphere from origin along unit dir; no hit when
        // the ray starts inside the shape.
        internal bool Ray(Vector3 origin, Vector3 dir, float maxDistance, float radius, out RaycastHit hit)
        {
            hit = default;
            float t; Vector3 n;
            if (_box)
            {
                var o = ToLocal(origin); var d = Quaternion.Inverse(_rot) * dir;
                // A sphere cast against a box tests the box grown by the radius on every axis,
                // with square edges and corners. Unity rounds them, so near an edge this stub
                // reports a hit earlier than Unity, or one that Unity would miss.
                var h = _half + Vector3.one * radius;
                float tmin = float.NegativeInfinity, tmax = float.PositiveInfinity; int axis = -1;
                for (int i = 0; i < 3; i++)
                {
                    if (MathF.Abs(d[i]) < 1e-12f) { if (o[i] < -h[i] || o[i] > h[i]) return false; continue; }
                    float t1 = (-h[i] - o[i]) / d[i], t2 = (h[i] - o[i]) / d[i];
                    if (t1 > t2) (t1, t2) = (t2, t1);
                    if (t1 > tmin) { tmin = t1; axis = i; }
                    tmax = MathF.Min(tmax, t2);
                }
                if (axis < 0 || tmin > tmax || tmin < 0) return false;
                t = tmin;
                // The ray enters through the face that looks against it.
                var ln = Vector3.zero; ln[axis] = d[axis] > 0 ? -1f : 1f;
                n = _rot * ln;
            }
            else
            {
                float r = _r + radius;
                if (!RayCapsule(origin, dir, _a, _b, r, out t)) return false;
                var c = origin + dir * t;
                n = (c - ClosestOnSegment(_a, _b, c)).normalized;
            }
            if (t > maxDistance) return false;
            hit.distance = t;
            hit.normal = n;
            hit.point = origin + dir * t - n * radius;
            return true;
        }

        static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            var ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        static void SegmentSegment(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = Vector3.Dot(d1, d1), e = Vector3.Dot(d2, d2), f = Vector3.Dot(d2, r), s, t;
            if (a < 1e-12f && e < 1e-12f) { c1 = p1; c2 = p2; return; }
            if (a < 1e-12f) { s = 0; t = Mathf.Clamp01(f / e); }
            else
            {
                float c = Vector3.Dot(d1, r);
                if (e < 1e-12f) { t = 0; s = Mathf.Clamp01(-c / a); }
                else
                {
                    float b = Vector3.Dot(d1, d2), den = a * e - b * b;
                    s = den > 1e-12f ? Mathf.Clamp01((b * f - c * e) / den) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0) { t = 0; s = Mathf.Clamp01(-c / a); } else if (t > 1) { t = 1; s = Mathf.Clamp01((b - c) / a); }
                }
            }
            c1 = p1 + d1 * s; c2 = p2 + d2 * t;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            var m = o - c; float b = Vector3.Dot(m, d), cc = Vector3.Dot(m, m) - r * r;
            t = 0;
            if (cc <= 0) return false;
            float disc = b * b - cc;
            if (b > 0 || disc < 0) return false;
            t = -b - MathF.Sqrt(disc);
            return true;
        }

        static bool RayCapsule(Vector3 o, Vector3 d, Vector3 a, Vector3 b, float r, out float t)
        {
            t = float.PositiveInfinity;
            var ab = b - a; float len = ab.magnitude;
            if ((o - ClosestOnSegment(a, b, o)).sqrMagnitude <= r * r) return false;
            if (RaySphere(o, d, a, r, out var ts)) t = ts;
            if (RaySphere(o, d, b, r, out ts)) t = MathF.Min(t, ts);
            if (len > 1e-6f)
            {
                // Infinite cylinder around the axis, kept where the contact lies between the ends.
                var u = ab / len; var m = o - a;
                var dp = d - u * Vector3.Dot(d, u); var mp = m - u * Vector3.Dot(m, u);
                float qa = Vector3.Dot(dp, dp), qb = 2f * Vector3.Dot(dp, mp), qc = Vector3.Dot(mp, mp) - r * r;
                float disc = qb * qb - 4f * qa * qc;
                if (qa > 1e-12f && disc >= 0)
                {
                    float tc = (-qb - MathF.Sqrt(disc)) / (2f * qa);
                    float along = Vector3.Dot(m + d * tc, u);
                    if (tc >= 0 && along >= 0 && along <= len) t = MathF.Min(t, tc);
                }
            }
            return !float.IsPositiveInfinity(t);
        }
    }
}
