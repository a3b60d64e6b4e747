/*
 * Feeds a Unity Cloth with sphere-collider pairs that stand in for nearby world colliders, so the
 * cloth can rest against scenery it does not own. The constructor hands the cloth one fixed array
 * once: three ground pairs, then one pair per slot. After that only positions and radii change,
 * and radius zero is the cleared state. Update runs Discover at most once per 0.05 of the caller's
 * clock; Discover ranks overlapping colliders by distance to the cloth and binds the nearest to
 * slots. Every Update call then re-fits each bound slot with Follow and clears any slot whose
 * shape reaches a pin. SetGround toggles the ground pairs and also changes which hits Surface
 * accepts.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace GalriBex.Handheld
{
    public sealed class ClothWorldContacts : IDisposable
    {
        /// <summary>
        /// Number of world colliders bound at once; each gets one pair, so the cloth holds Capacity
        /// + 3 pairs.
        /// </summary>
        private const int Capacity = 13;
        /// <summary>
        /// Binds one source collider to the sphere pair A/B. Sphere, Capsule, Box and Mesh hold the
        /// typed casts, null for other types. Bounded marks a finite collider fitted as a capsule.
        /// When neither Sphere, Capsule nor Bounded is set, Point and Normal, in the source's local
        /// space, describe a surface patch.
        /// </summary>
        private sealed class Slot
        {
            internal Collider Source;
            internal SphereCollider Sphere;
            internal CapsuleCollider Capsule;
            internal BoxCollider Box;
            internal MeshCollider Mesh;
            internal bool Bounded;
            internal SphereCollider A;
            internal SphereCollider B;
            internal Vector3 Point;
            internal Vector3 Normal;
        }

        private readonly Cloth _cloth;
        private readonly Transform _owner;
        private readonly GameObject _root;
        private readonly Slot[] _slots = new Slot[Capacity];
        /// <summary>
        /// Indices 0-2 are the caller's ground pairs and 3 onward map to slots in order; the cloth
        /// receives this array once, so the order must not change.
        /// </summary>
        private readonly ClothSphereColliderPair[] _pairs = new ClothSphereColliderPair[Capacity + 3];
        /// <summary>
        /// Index 0 is the world centre of the cloth vertex bounds, 1 and 2 are the left and right
        /// pins, and 3-6 are four cloth vertices spread along the vertex array.
        /// </summary>
        private readonly Vector3[] _samples = new Vector3[7];
        /// <summary>
        /// Parallel to _distances; both are kept sorted nearest first during Discover and are sized
        /// to the overlap buffer.
        /// </summary>
        private readonly Collider[] _candidates = new Collider[128];
        private readonly float[] _distances = new float[128];
        private readonly Il2CppReferenceArray<Collider> _overlaps = new Il2CppReferenceArray<Collider>(128);
        private float _nextQuery;
        private bool _groundActive;
        public int ActiveCount { get; private set; }
        /// <summary>
        /// Counts overlap queries that filled the 128-entry buffer, where further colliders may
        /// have been left out.
        /// </summary>
        public int SaturatedQueries { get; private set; }

        /// <summary>
        /// Only the first three ground pairs are used, so ground must hold at least three.
        /// SetGround(false) zeroes their radii before the array reaches the cloth.
        /// </summary>
        public ClothWorldContacts(Cloth cloth, Transform owner, ClothSphereColliderPair[] ground)
        {
            _cloth = cloth;
            _owner = owner;
            _root = new GameObject("GalriBex cloth world contacts") { layer = 2 };
            for (int i = 0; i < 3; i++) _pairs[i] = ground[i];
            for (int i = 0; i < Capacity; i++)
            {
                Slot slot = _slots[i] = new Slot { A = MakeSphere(), B = MakeSphere() };
                _pairs[i + 3] = new ClothSphereColliderPair { first = slot.A, second = slot.B };
            }
            SetGround(false);
            _cloth.sphereColliders = _pairs;
        }

        /// <summary>
        /// Each sample is a disabled trigger sphere under _root, so destroying _root removes them
        /// all. It starts at radius zero, the same state Clear returns a slot to.
        /// </summary>
        private SphereCollider MakeSphere()
        {
            SphereCollider collider = new GameObject("Cloth contact sample") { layer = 2 }.AddComponent<SphereCollider>();
            collider.transform.SetParent(_root.transform, false);
            collider.isTrigger = true;
            collider.enabled = false;
            collider.radius = 0f;
            return collider;
        }

        /// <summary>
        /// Writes position and rotation only when they differ from the target, and always leaves
        /// the pin unrotated.
        /// </summary>
        public static void MovePin(Transform pin, Vector3 position)
        {
            if (pin.position != position) pin.position = position;
            if (pin.rotation != Quaternion.identity) pin.rotation = Quaternion.identity;
        }

        /// <summary>
        /// Gives both spheres of every ground pair radius 8 when active and 0 otherwise. While
        /// active, Surface ignores upward-facing static faces, and downward-facing static faces
        /// below both pins.
        /// </summary>
        public void SetGround(bool active)
        {
            _groundActive = active;
            for (int i = 0; i < 3; i++) _pairs[i].first.radius = _pairs[i].second.radius = active ? 8f : 0f;
        }

        /// <summary>
        /// Zeroing _nextQuery makes the next Update run Discover at once for any non-negative time.
        /// </summary>
        public void Reset()
        {
            foreach (Slot slot in _slots) Clear(slot);
            _nextQuery = 0f;
            ActiveCount = 0;
        }

        /// <summary>
        /// The query centre is the pins' midpoint lowered by 0.3 times the owner's x scale; pins at
        /// y = 1 with scale 1 give y = 0.7. Follow runs on every call, so bound pairs track moving
        /// sources between queries.
        /// </summary>
        public void Update(Vector3 left, Vector3 right, float now)
        {
            float scale = _owner.lossyScale.x;
            Vector3 center = (left + right) * 0.5f + Vector3.down * (0.3f * scale);
            if (now >= _nextQuery)
            {
                _nextQuery = now + 0.05f;
                Il2CppStructArray<Vector3> vertices = _cloth.vertices;
                // Reset also zeroes _nextQuery, so an empty cloth is retried on the next call
                // rather than 0.05 later.
                if (vertices.Length == 0) { Reset(); return; }
                Bounds localBounds = new Bounds(vertices[0], Vector3.zero);
                for (int i = 1; i < vertices.Length; i++) localBounds.Encapsulate(vertices[i]);
                _samples[0] = _cloth.transform.TransformPoint(localBounds.center);
                _samples[1] = left;
                _samples[2] = right;
                for (int s = 3; s < _samples.Length; s++)
                    _samples[s] = _cloth.transform.TransformPoint(vertices[(s - 3) * (vertices.Length - 1) / 4]);
                Discover(center);
            }
            ActiveCount = 0;
            foreach (Slot slot in _slots)
            {
                if (!Eligible(slot.Source)) { Clear(slot); continue; }
                Follow(slot);
                // Clear drops the binding entirely; a later Discover may bind the collider again.
                if (ContainsPin(slot, left) || ContainsPin(slot, right)) Clear(slot); else ActiveCount++;
            }
        }

        /// <summary>
        /// Excludes colliders under the owner and under this object's own root, along with triggers
        /// and destroyed, disabled or inactive ones.
        /// </summary>
        private bool Eligible(Collider collider) =>
            collider && collider.enabled && !collider.isTrigger && collider.gameObject.activeInHierarchy &&
            !collider.transform.IsChildOf(_owner) && !collider.transform.IsChildOf(_root.transform);

        private void Discover(Vector3 center)
        {
            // Searches every layer within 1.2 times the owner's x scale and ignores triggers.
            int count = Physics.OverlapSphereNonAlloc(center, 1.2f * _owner.lossyScale.x, _overlaps, -1, QueryTriggerInteraction.Ignore);
            if (count == _overlaps.Length) SaturatedQueries++;
            int candidateCount = 0;
            for (int i = 0; i < count; i++)
            {
                Collider collider = _overlaps[i];
                if (!Eligible(collider)) continue;
                float distance = float.MaxValue;
                // Squared distance from the collider's world bounds to its nearest sample, zero
                // when a sample lies inside.
                foreach (Vector3 sample in _samples) distance = Mathf.Min(distance, collider.bounds.SqrDistance(sample));
                // Already bound colliders rank 0.04 closer so a slightly nearer newcomer does not
                // displace them; one at 0.09 ranks as 0.05, ahead of a new one at 0.06.
                foreach (Slot s in _slots) if (s.Source == collider) { distance -= 0.04f; break; }
                // Insertion sort by distance; the strict comparison keeps overlap order among
                // ties.
                int insert = candidateCount++;
                while (insert > 0 && distance < _distances[insert - 1])
                {
                    _candidates[insert] = _candidates[insert - 1];
                    _distances[insert] = _distances[insert - 1];
                    insert--;
                }
                _candidates[insert] = collider;
                _distances[insert] = distance;
            }
            // Bindings are kept while their collider stays among the nearest candidates.
            foreach (Slot slot in _slots)
            {
                if (!slot.Source) continue;
                bool retained = false;
                // Only the first Capacity candidates count as nearest.
                for (int i = 0; i < Math.Min(candidateCount, Capacity); i++)
                    if (_candidates[i] == slot.Source) retained = true;
                if (!retained) Clear(slot);
            }
            // Walks candidates nearest first: bound colliders may refresh their patch, and new
            // ones take the first free slot until none is left.
            for (int ci = 0; ci < candidateCount; ci++)
            {
                Collider source = _candidates[ci];
                Slot existing = null, free = null;
                foreach (Slot slot in _slots)
                {
                    if (slot.Source == source) existing = slot;
                    if (!slot.Source && free == null) free = slot;
                }
                if (existing != null)
                {
                    // Patch bindings re-anchor when the new hit normal is within about 45 degrees
                    // of the stored one, the query centre sits more than 0.4 in front of the
                    // plane, or the cloth centre has slid more than 0.8 along it (0.64 squared).
                    // Without a hit, a patch is dropped once the query centre is over 1.2 from the
                    // anchor (1.44 squared).
                    if (!existing.Sphere && !existing.Capsule && !existing.Bounded)
                    {
                        Vector3 worldNormal = source.transform.TransformDirection(existing.Normal);
                        Vector3 worldPoint = source.transform.TransformPoint(existing.Point);
                        if (Surface(source, out RaycastHit hit))
                        {
                            if (Vector3.Dot(worldNormal, hit.normal) > 0.7f ||
                                Vector3.Dot(center - worldPoint, worldNormal) > 0.4f ||
                                Vector3.ProjectOnPlane(_samples[0] - worldPoint, worldNormal).sqrMagnitude > 0.64f)
                            {
                                existing.Point = source.transform.InverseTransformPoint(CenterPatch(hit));
                                existing.Normal = source.transform.InverseTransformDirection(hit.normal);
                            }
                        }
                        else if ((center - worldPoint).sqrMagnitude > 1.44f) Clear(existing);
                    }
                    continue;
                }
                if (free == null) break;
                SphereCollider sphere = Cast<SphereCollider>(source);
                CapsuleCollider capsule = Cast<CapsuleCollider>(source);
                BoxCollider box = Cast<BoxCollider>(source);
                MeshCollider mesh = Cast<MeshCollider>(source);
                Bounds bounds = source.bounds; Vector3 size = bounds.size;
                // Finite means the collider has a rigidbody or its world bounds stay under 1 on
                // every side. Large static colliders other than spheres and capsules need a
                // surface hit near the cloth, or they are skipped.
                bool finite = source.attachedRigidbody || Mathf.Max(size.x, Mathf.Max(size.y, size.z)) < 1f;
                if (!sphere && !capsule && !finite && Surface(source, out RaycastHit h))
                {
                    free.Point = source.transform.InverseTransformPoint(CenterPatch(h));
                    free.Normal = source.transform.InverseTransformDirection(h.normal);
                }
                else if (!sphere && !capsule && !finite) continue;
                free.Source = source; free.Sphere = sphere; free.Capsule = capsule; free.Box = box; free.Mesh = mesh; free.Bounded = finite;
                Follow(free);
                if (ContainsPin(free, _samples[1]) || ContainsPin(free, _samples[2])) Clear(free);
            }
        }

        /// <summary>
        /// Patch slots count a pin within 0.1 of the source's bounds (0.01 squared). Other slots
        /// measure the distance from the pin to segment A-B against radius + 0.1; with radius 0.2,
        /// a pin 0.25 from the segment is contained.
        /// </summary>
        private static bool ContainsPin(Slot slot, Vector3 pin)
        {
            if (!slot.Sphere && !slot.Capsule && !slot.Bounded) return slot.Source.bounds.SqrDistance(pin) < 0.01f;
            Vector3 a = slot.A.transform.position, ab = slot.B.transform.position - a;
            // A sphere slot has both ends at one point, so t falls back to 0.
            float t = ab.sqrMagnitude > 1e-10f ? Mathf.Clamp01(Vector3.Dot(pin - a, ab) / ab.sqrMagnitude) : 0f;
            float radius = slot.A.radius + 0.1f;
            return (pin - a - ab * t).sqrMagnitude <= radius * radius;
        }

        /// <summary>
        /// Casts seven rays from each sample: the six axis directions and one toward the source's
        /// bounds centre. The length starts at 0.8 and shrinks to each accepted hit, so best is the
        /// nearest. Hits on faces with the cloth centre less than 0.005 in front are rejected.
        /// </summary>
        private bool Surface(Collider source, out RaycastHit best)
        {
            best = default;
            float nearest = 0.8f; bool found = false;
            foreach (Vector3 origin in _samples)
            for (int i = 0; i < 7; i++)
            {
                // Indices 0-5 give +x, -x, +y, -y, +z, -z.
                Vector3 direction = i == 6 ? (source.bounds.center - origin).normalized :
                    (i < 2 ? Vector3.right : i < 4 ? Vector3.up : Vector3.forward) * (i % 2 == 0 ? 1f : -1f);
                if (!source.Raycast(new Ray(origin, direction), out RaycastHit hit, nearest)) continue;
                if (Vector3.Dot(_samples[0] - hit.point, hit.normal) <= 0.005f) continue;
                if (_groundActive && !source.attachedRigidbody &&
                    (hit.normal.y > 0.75f || (hit.normal.y < -0.75f && hit.point.y < Mathf.Min(_samples[1].y, _samples[2].y)))) continue;
                nearest = hit.distance; best = hit; found = true;
            }
            return found;
        }

        /// <summary>
        /// Moves the anchor to the projection of the cloth centre onto the hit plane, not where the
        /// ray struck.
        /// </summary>
        private Vector3 CenterPatch(RaycastHit hit) =>
            hit.point + Vector3.ProjectOnPlane(_samples[0] - hit.point, hit.normal);

        /// <summary>
        /// TryCast gives null for other collider types, which the slot's type checks rely on.
        /// </summary>
        private static T Cast<T>(Collider source) where T : Collider => source.TryCast<T>();

        /// <summary>
        /// Places A and B in world space around the source; every fitted radius gets a 0.006
        /// margin.
        /// </summary>
        private static void Follow(Slot slot)
        {
            Transform t = slot.Source.transform;
            Vector3 scale = t.lossyScale;
            scale = new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z));
            if (slot.Sphere)
            {
                Vector3 center = t.TransformPoint(slot.Sphere.center);
                slot.A.transform.position = center; slot.B.transform.position = center;
                // Scales the sphere radius by the largest absolute axis scale and puts both ends
                // at its centre.
                float radius = slot.Sphere.radius * Mathf.Max(scale.x, Mathf.Max(scale.y, scale.z)) + 0.006f;
                slot.A.radius = slot.B.radius = radius;
            }
            else if (slot.Capsule)
            {
                int axis = slot.Capsule.direction;
                Vector3 localAxis = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                // Unity capsule height is the full height: two radii plus the cylinder section.
                float radius = slot.Capsule.radius * Mathf.Max(scale[(axis + 1) % 3], scale[(axis + 2) % 3]);
                // Half the height minus the radius, never negative; height 2 and radius 0.5 at
                // scale 1 put the ends 0.5 either side of the centre.
                float offset = Mathf.Max(0f, slot.Capsule.height * scale[axis] * 0.5f - radius);
                Vector3 center = t.TransformPoint(slot.Capsule.center);
                Vector3 direction = t.TransformDirection(localAxis) * offset;
                slot.A.transform.position = center - direction; slot.B.transform.position = center + direction;
                float resolvedRadius = radius + 0.006f; slot.A.radius = slot.B.radius = resolvedRadius;
            }
            else if (slot.Bounded)
            {
                // Boxes use their local centre and size and meshes their mesh's local bounds;
                // anything else uses the world bounds at unit scale. The longest extent becomes
                // the axis and the smaller of the other two the radius, with the ends inset by it.
                // Extents (1, 0.3, 0.2) give radius 0.2 and ends 0.8 either side along x.
                Bounds box = slot.Box ? new Bounds(slot.Box.center, slot.Box.size) :
                    (slot.Mesh && slot.Mesh.sharedMesh ? slot.Mesh.sharedMesh.bounds : default);
                bool world = slot.Box || (slot.Mesh && slot.Mesh.sharedMesh);
                if (!world) { box = slot.Source.bounds; scale = Vector3.one; }
                Vector3 extents = Vector3.Scale(box.extents, scale);
                // Ties favour x, then y.
                int axis = extents.x >= extents.y && extents.x >= extents.z ? 0 : extents.y >= extents.z ? 1 : 2;
                float radius = Mathf.Min(extents[(axis + 1) % 3], extents[(axis + 2) % 3]);
                Vector3 local = axis == 0 ? Vector3.right : axis == 1 ? Vector3.up : Vector3.forward;
                Vector3 center = world ? t.TransformPoint(box.center) : box.center;
                Vector3 direction = (world ? t.TransformDirection(local) : local) * Mathf.Max(0f, extents[axis] - radius);
                slot.A.transform.position = center - direction; slot.B.transform.position = center + direction;
                float resolvedRadius = radius + 0.006f; slot.A.radius = slot.B.radius = resolvedRadius;
            }
            else
            {
                // Two radius-8 spheres centred 7.975 behind the anchor along the normal stick out
                // 0.025 in front of it, so near the anchor they act almost like a flat plane.
                Vector3 normal = t.TransformDirection(slot.Normal).normalized;
                Vector3 center = t.TransformPoint(slot.Point);
                slot.B.transform.position = center - normal * 7.975f;
                slot.A.transform.position = center - normal * 7.975f;
                slot.A.radius = slot.B.radius = 8f;
            }
        }

        private static void Clear(Slot slot)
        {
            // Skips work when the slot is already cleared. Point and Normal are left as they are.
            if (!slot.Source && !slot.Sphere && !slot.Capsule && !slot.Box && slot.A.radius == 0f && slot.B.radius == 0f) return;
            slot.Source = null; slot.Sphere = null; slot.Capsule = null; slot.Box = null; slot.Mesh = null; slot.Bounded = false;
            slot.A.radius = slot.B.radius = 0f;
        }

        public string Describe()
        {
            string samples = "";
            // One bracketed entry per bound slot; no bound slots gives an empty string.
            foreach (Slot slot in _slots) if (slot.Source) samples += $"[{slot.Source.name}: radius={slot.A.radius:F3}, a={slot.A.transform.position:F3}, normal={slot.Normal:F3}] ";
            return samples;
        }
        public void Dispose() { if (_root) UnityEngine.Object.Destroy(_root); }
    }
}
