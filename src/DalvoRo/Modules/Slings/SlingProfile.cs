/*
 * Finds a rear and a front sling mount for a gun and stores them in the local space of its
 * rigidbody's transform. TryResolve runs TryResolveDetailed first. That path takes transforms
 * named as sling sockets when both exist; otherwise it projects mounts onto the body's solid
 * colliders along the weapon axis found by TryAxis. If that returns false or throws, TryResolve
 * places points along the same axis, offset sideways. Every candidate pair must pass ValidOnBody,
 * collider scans are capped, and reason strings name the step that failed.
 */
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace DalvoRo.Modules.Slings;

// Where a sling attaches to a weapon: authored sockets, mounts projected onto the weapon's solid
// colliders, or a generic trigger/muzzle fallback, plus the bounds checks applied to any points.
internal sealed class SlingProfile
{
    /// <summary>
    /// Local to the rigidbody's transform, so the mounts follow the body as it moves; every
    /// resolution path converts with InverseTransformPoint before storing.
    /// </summary>
    internal Vector3 Rear, Front;
    /// <summary>
    /// Names the path that produced the mounts; the solid-surface path also records the solid and
    /// total collider counts.
    /// </summary>
    internal string Source;

    /// <summary>
    /// Thickness also sets how far SurfaceMount lifts a mount off a collider surface: twice its
    /// value, 0.003 m.
    /// </summary>
    internal const float Width = 0.032f, Thickness = 0.0015f;

    /// <summary>
    /// Rejects NaN and both infinities; every point check in this class builds on it.
    /// </summary>
    internal static bool Finite(float x) => !float.IsNaN(x) && !float.IsInfinity(x);
    internal static bool Finite(Vector3 p) => Finite(p.x) && Finite(p.y) && Finite(p.z);

    // Points must be finite and within a generous bound before they are used at all.
    internal static bool PayloadPoints(Vector3 a, Vector3 b) =>
        Finite(a) && Finite(b) && a.sqrMagnitude <= 4096f * 4096f && b.sqrMagnitude <= 4096f * 4096f;

    // A usable profile: mounts 0.12-1.6 m apart and within reach of the grip.
    internal static bool Valid(Vector3 a, Vector3 b, Vector3 grip) =>
        Finite(a) && Finite(b) && Finite(grip) && (a - b).magnitude >= 0.12f && (a - b).magnitude <= 1.6f && (a - grip).magnitude < 1.2f && (b - grip).magnitude < 1.6f;

    // Only valid while the frame object is still alive.
    internal static bool ValidOnBody(Vector3 a, Vector3 b, Vector3 localGrip, Transform frame) =>
        frame && PayloadPoints(a, b) && Valid(frame.TransformPoint(a), frame.TransformPoint(b), frame.TransformPoint(localGrip));

    // The grip really belongs to this weapon's body.
    internal static bool SameGripBody(Grip grip, Rigidbody body)
    {
        if (!grip || !body)
        {
            return false;
        }
        // When Host is absent or is not an InteractableHost, this yields null and the parent
        // search is tried next.
        InteractableHost host = grip.Host?.TryCast<InteractableHost>();
        if (!host)
        {
            host = grip.GetComponentInParent<InteractableHost>();
        }
        // Only a host whose Rb is this very rigidbody matches, so a grip on another object fails.
        return host && host.Rb == body;
    }

    internal static bool TryResolve(Gun gun, Rigidbody body, out SlingProfile profile, out string reason)
    {
        // Either a false result or an exception from the detailed path leads to the generic
        // fallback below; if the fallback also fails, the caller sees the detailed path's reason
        // and a null profile.
        try
        {
            if (TryResolveDetailed(gun, body, out profile, out reason))
            {
                return true;
            }
        }
        catch
        {
            profile = null;
            reason = "Native mount references unavailable";
        }
        // Generic fallback: mounts along the trigger-to-muzzle axis, offset to the side.
        if (!gun || !body || !gun.triggerGrip)
        {
            return false;
        }
        Vector3 grip = gun.triggerGrip.transform.position;
        if (!Finite(grip) || !TryAxis(gun, body, grip, out Vector3 axis, out float length))
        {
            return false;
        }
        // Span is the axis length clamped to 0.16-1 m. With 0.6 m the rear sits 0.15 m behind the
        // grip and the front 0.42 m ahead, 0.57 m apart. With 0.1 m the span becomes 0.16 m,
        // giving 0.04 m behind and 0.112 m ahead, still above the 0.12 m minimum spacing.
        float span = Mathf.Clamp(length, 0.16f, 1f);
        // The 0.025 m sideways shift is added to both points, so it moves the pair off the axis
        // without changing their spacing.
        Vector3 offset = MountSide(gun, axis) * 0.025f;
        Transform frame = body.transform;
        Vector3 rear = frame.InverseTransformPoint(grip - axis * (span * 0.25f) + offset);
        Vector3 front = frame.InverseTransformPoint(grip + axis * (span * 0.7f) + offset);
        if (!ValidOnBody(rear, front, frame.InverseTransformPoint(grip), frame))
        {
            return false;
        }
        profile = new SlingProfile { Rear = rear, Front = front, Source = "native trigger/muzzle mounts (generic fallback)" };
        reason = "";
        return true;
    }

    private static bool TryResolveDetailed(Gun gun, Rigidbody body, out SlingProfile profile, out string reason)
    {
        profile = null;
        // This default is what the caller gets if the first null checks fail; each later failure
        // overwrites it.
        reason = "Unsupported geometry: muzzle or trigger grip unavailable";
        if (!gun || !body || !gun.triggerGrip)
        {
            return false;
        }
        Transform frame = body.transform;
        Vector3 grip = gun.triggerGrip.transform.position;
        Vector3 localGrip = frame.InverseTransformPoint(grip);
        Transform rearMarker = null, frontMarker = null;
        // Only the first 512 transforms are scanned, inactive ones included. Names are lower-cased
        // with underscores and hyphens removed, so Sling_Rear and rear-sling-mount both match; a
        // later match replaces an earlier one.
        Il2CppArrayBase<Transform> all = body.GetComponentsInChildren<Transform>(true);
        for (int i = 0; i < System.Math.Min(all.Length, 512); i++)
        {
            Transform t = all[i];
            if (t)
            {
                string name = t.name.ToLowerInvariant().Replace("_", "").Replace("-", "");
                if (name == "slingrear" || name == "rearslingmount")
                {
                    rearMarker = t;
                }
                if (name == "slingfront" || name == "frontslingmount")
                {
                    frontMarker = t;
                }
            }
        }
        if (rearMarker && frontMarker)
        {
            // Each socket's nearest Rigidbody, itself or a parent, must be this body, so sockets
            // on a part with its own rigidbody are refused.
            if (rearMarker.GetComponentInParent<Rigidbody>() != body || frontMarker.GetComponentInParent<Rigidbody>() != body)
            {
                reason = "Unsupported geometry: authored sockets are on a different body";
                return false;
            }
            Vector3 rearLocal = frame.InverseTransformPoint(rearMarker.position);
            Vector3 frontLocal = frame.InverseTransformPoint(frontMarker.position);
            if (!ValidOnBody(rearLocal, frontLocal, localGrip, frame))
            {
                reason = "Unsupported geometry: authored socket spacing/reach is unsafe";
                return false;
            }
            profile = new SlingProfile { Rear = rearLocal, Front = frontLocal, Source = "authored sockets" };
            return true;
        }
        if (!Finite(grip) || !TryAxis(gun, body, grip, out Vector3 axis, out float length))
        {
            reason = "Unsupported geometry: muzzle/trigger separation or solid weapon axis unavailable";
            return false;
        }
        Il2CppArrayBase<Collider> colliders = body.GetComponentsInChildren<Collider>(true);
        if (colliders.Length > 512)
        {
            reason = "Unsupported geometry: collider discovery exceeds 512 components";
            return false;
        }
        float minimum = float.PositiveInfinity, maximum = float.NegativeInfinity;
        int solid = 0;
        foreach (Collider source in colliders)
        {
            // Solid colliders are counted before the bounds and distance filters, so the 96 limit
            // covers every solid collider on the body, not just those near the axis.
            if (Solid(source, body) && (++solid) > 96)
            {
                reason = "Unsupported geometry: more than 96 solid host-body colliders";
                return false;
            }
            if (!Solid(source, body) || !LocalBounds(source, out Bounds local))
            {
                continue;
            }
            // Colliders whose bounds centre lies more than 0.35 m from the axis line, measured
            // perpendicular to it, are ignored.
            Vector3 center = source.transform.TransformPoint(local.center), fromGrip = center - grip;
            float along = Vector3.Dot(fromGrip, axis);
            if (!Finite(center) || (fromGrip - axis * along).magnitude > 0.35f)
            {
                continue;
            }
            float sourceMinimum = float.PositiveInfinity, sourceMaximum = float.NegativeInfinity;
            // The eight bounds corners are projected onto the axis, giving this collider's extent
            // as distances from the grip; negative values lie behind it.
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 offset = Vector3.Scale(local.extents, new(((corner & 1) == 0 ? -1f : 1f), ((corner & 2) == 0 ? -1f : 1f), ((corner & 4) == 0 ? -1f : 1f)));
                float value = Vector3.Dot(source.transform.TransformPoint(local.center + offset) - grip, axis);
                if (!Finite(value))
                {
                    continue;
                }
                sourceMinimum = Mathf.Min(sourceMinimum, value);
                sourceMaximum = Mathf.Max(sourceMaximum, value);
            }
            // Colliders lying wholly behind -0.45 m, wholly past 0.12 m beyond the axis length, or
            // spanning over 2.5 m are dropped; the rest are clipped to that window before merging.
            if (sourceMaximum < -0.45f || sourceMinimum > length + 0.12f || sourceMaximum - sourceMinimum > 2.5f)
            {
                continue;
            }
            minimum = Mathf.Min(minimum, Mathf.Max(sourceMinimum, -0.45f));
            maximum = Mathf.Max(maximum, Mathf.Min(sourceMaximum, length + 0.12f));
        }
        // Minimum stays infinite when no collider contributed, and the merged extent must cover at
        // least 0.12 m.
        if (!Finite(minimum) || maximum - minimum < 0.12f)
        {
            reason = $"Unsupported geometry: no separated primitive/convex host solids ({solid}/{colliders.Length})";
            return false;
        }
        Vector3 side = MountSide(gun, axis);
        // Targets just inside the solid extent along the axis, then projected onto the collider surface.
        Vector3 rear = grip + axis * Mathf.Max(minimum + 0.025f, -0.35f);
        // Front target sits 0.025 m inside the extent but no further than 90% of the axis length;
        // the rear is likewise capped at 0.35 m behind the grip. Extent -0.3 to 0.5 with length
        // 0.5 gives rear -0.275 and front 0.45.
        Vector3 front = grip + axis * Mathf.Min(maximum - 0.025f, length * 0.9f);
        // Both targets must find a solid surface within 0.25 m; either failing rejects the whole
        // geometry path.
        if (!SurfaceMount(rear, side, colliders, body, out Vector3 rearSurface) ||
            !SurfaceMount(front, side, colliders, body, out Vector3 frontSurface))
        {
            reason = "Unsupported geometry: receiver/fore-end targets are over 0.25 metres from a solid body";
            return false;
        }
        Vector3 localRear = frame.InverseTransformPoint(rearSurface), localFront = frame.InverseTransformPoint(frontSurface);
        if (!ValidOnBody(localRear, localFront, localGrip, frame))
        {
            reason = "Unsupported geometry: projected solid mounts have unsafe spacing/reach";
            return false;
        }
        profile = new SlingProfile { Rear = localRear, Front = localFront, Source = $"solid surface mounts ({solid}/{colliders.Length})" };
        return true;
    }

    /// <summary>
    /// With a fire point, the axis runs from the grip to it and must be 0.02-2.5 m long. Without
    /// one, each solid collider centred within 1 m of the grip offers its three bounds edges in
    /// world space; the longest edge up to 1.6 m becomes the axis, turned toward that collider, and
    /// must reach 0.12 m.
    /// </summary>
    private static bool TryAxis(Gun gun, Rigidbody body, Vector3 grip, out Vector3 axis, out float length)
    {
        axis = default;
        length = 0f;
        if (gun.firePointTransform)
        {
            axis = gun.firePointTransform.position - grip;
            length = axis.magnitude;
            if (!Finite(axis) || length < 0.02f || length > 2.5f)
            {
                return false;
            }
            axis /= length;
            return true;
        }
        Il2CppArrayBase<Collider> colliders = body.GetComponentsInChildren<Collider>(true);
        for (int i = 0; i < System.Math.Min(colliders.Length, 512); i++)
        {
            Collider source = colliders[i];
            if (!Solid(source, body) || !LocalBounds(source, out Bounds local))
            {
                continue;
            }
            Vector3 center = source.transform.TransformPoint(local.center);
            if (Finite(center) && (center - grip).sqrMagnitude <= 1f)
            {
                for (int axisIndex = 0; axisIndex < 3; axisIndex++)
                {
                    Vector3 offset = Vector3.zero;
                    // The offset spans the full size along one local axis, so the transformed
                    // difference gives that edge's world length and direction, scale included.
                    offset[axisIndex] = local.size[axisIndex];
                    Vector3 direction = source.transform.TransformPoint(local.center + offset) - center;
                    float sample = direction.magnitude;
                    if (!Finite(direction) || sample <= length || sample > 1.6f)
                    {
                        continue;
                    }
                    length = sample;
                    axis = direction / sample;
                    if (Vector3.Dot(axis, center - grip) < 0f)
                    {
                        axis = -axis;
                    }
                }
            }
        }
        return length >= 0.12f;
    }

    private static Vector3 MountSide(Gun gun, Vector3 axis)
    {
        // Uses the fire point's right vector, else the trigger grip's, minus any component along
        // the axis. If less than 0.1 of its length remains, world up is used instead, or world
        // right when the axis is within about 37 degrees of vertical.
        Vector3 side = gun.firePointTransform ? gun.firePointTransform.right : gun.triggerGrip.transform.right;
        Vector3 across = side - axis * Vector3.Dot(side, axis);
        if (!Finite(across) || across.sqrMagnitude < 0.01f)
        {
            side = Mathf.Abs(axis.y) < 0.8f ? Vector3.up : Vector3.right;
            across = side - axis * Vector3.Dot(side, axis);
        }
        return across.normalized;
    }

    private static bool Solid(Collider c, Rigidbody body)
    {
        // Only enabled, non-trigger colliders attached to this body count; mesh colliders also
        // need to be convex with a mesh assigned.
        if (!c || c.isTrigger || !c.enabled || c.attachedRigidbody != body)
        {
            return false;
        }
        MeshCollider mesh = c.TryCast<MeshCollider>();
        return !mesh || (mesh.convex && mesh.sharedMesh);
    }

    internal static bool LocalBounds(Collider c, out Bounds bounds)
    {
        // Bounds are in the collider transform's local space; box is checked before mesh, capsule
        // and sphere, and any other collider type yields false.
        BoxCollider box = c.TryCast<BoxCollider>();
        MeshCollider mesh = c.TryCast<MeshCollider>();
        CapsuleCollider cap = c.TryCast<CapsuleCollider>();
        SphereCollider sphere = c.TryCast<SphereCollider>();
        if (box)
        {
            bounds = new Bounds(box.center, box.size);
        }
        else if (mesh && mesh.sharedMesh)
        {
            bounds = mesh.sharedMesh.bounds;
        }
        else if (cap)
        {
            // A capsule gets its diameter on every axis and its height, at least the diameter,
            // along its direction axis.
            Vector3 size = Vector3.one * (cap.radius * 2f);
            size[cap.direction] = Mathf.Max(cap.height, cap.radius * 2f);
            bounds = new Bounds(cap.center, size);
        }
        else if (sphere)
        {
            bounds = new Bounds(sphere.center, Vector3.one * (sphere.radius * 2f));
        }
        else
        {
            bounds = default;
            return false;
        }
        return Finite(bounds.center) && Finite(bounds.size);
    }

    // Aim from outside the collider along the side direction and take the collider's own surface,
    // choosing the nearest solid within 0.25 m and, on ties, the more outboard point.
    private static bool SurfaceMount(Vector3 target, Vector3 side, Il2CppArrayBase<Collider> colliders, Rigidbody body, out Vector3 point)
    {
        point = default;
        // Distances are compared squared: 0.0625 is 0.25 m squared, so colliders whose closest
        // point lies farther from the target are skipped.
        float best = 0.0625f;
        float otherSide = float.NegativeInfinity;
        bool found = false;
        foreach (Collider collider in colliders)
        {
            if (!Solid(collider, body))
            {
                continue;
            }
            // A target inside the collider is its own closest point, giving distance zero.
            float distance = (collider.ClosestPoint(target) - target).sqrMagnitude;
            if (LocalBounds(collider, out Bounds local))
            {
                Vector3 boundsCenter = collider.transform.TransformPoint(local.center);
                float radius = 0f;
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 offset = Vector3.Scale(local.extents, new((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    radius = Mathf.Max(radius, (collider.transform.TransformPoint(local.center + offset) - boundsCenter).magnitude);
                }
                // The proxy sits along the side direction beyond the collider's reach, the
                // distance to its centre plus the farthest-corner radius plus 0.05 m, so its
                // closest point lies on the outboard face.
                Vector3 proxy = target + side * ((target - boundsCenter).magnitude + radius + 0.05f);
                Vector3 direct = collider.ClosestPoint(proxy) + side * Thickness * 2f;
                if (!Finite(direct) || !Finite(distance) || distance > best)
                {
                    continue;
                }
                float lateral = Vector3.Dot(direct - target, side);
                // Distance is at most best here, so a gap of 1e-6 or more means strictly nearer
                // and wins; within that tolerance, the point farther along the side direction
                // wins.
                if (!found || Mathf.Abs(distance - best) >= 1e-6f || lateral > otherSide)
                {
                    best = distance;
                    otherSide = lateral;
                    point = direct;
                    found = true;
                }
            }
        }
        return found;
    }
}
