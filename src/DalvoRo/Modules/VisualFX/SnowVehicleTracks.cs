/*
 * Registers vehicles that RejectObject finds (an Atv body, or a body whose root has
 * WheelColliders) in a table capped at 64 entries, keyed by root rigidbody. Sample, given a head
 * position and the current time, then reads each vehicle's wheel or stay-sensor contacts. It
 * queues ground points to SnowTrails.QueueWheel, spreading them along the path since the last
 * sample. Each Contact keeps its last point and grounded flag between calls, so consecutive
 * samples can be joined. Reset empties both collections.
 */
using Il2Cpp;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace DalvoRo.Modules.VisualFX;

// Vehicle suspension/wheel contact → bounded wheel-ribbon queue. Never data writes.
internal static class SnowVehicleTracks
{
    /// <summary>
    /// Keyed by the root rigidbody's instance ID, so several colliders of one ATV map to a single
    /// entry.
    /// </summary>
    private static readonly Dictionary<int, Vehicle> Vehicles = new();
    /// <summary>
    /// Keys gathered during Sample's loop and removed afterwards, because the dictionary cannot
    /// change while it is being enumerated.
    /// </summary>
    private static readonly List<int> Remove = new();

    /// <summary>
    /// One tracked ground contact, holding either a WheelCollider or, for an ATV with no wheels, a
    /// stay sensor; Last and Grounded carry over between samples.
    /// </summary>
    private sealed class Contact
    {
        internal CollisionStaySensor Sensor;
        internal WheelCollider Wheel;
        internal Vector3 Last;
        internal bool Grounded;
    }

    private sealed class Vehicle
    {
        internal Rigidbody Body;
        internal Contact[] Contacts;
        internal float Next;
    }

    internal static void Reset()
    {
        Vehicles.Clear();
        Remove.Clear();
    }

    /// <summary>
    /// Returns false only when the body has no Atv parent and no WheelCollider under its root. In
    /// every other case it returns true: the object was filtered out, was already registered, hit
    /// the 64-vehicle cap, or was just registered.
    /// </summary>
    internal static bool RejectObject(Collider collider, Rigidbody body)
    {
        Vector3 s = collider.bounds.size;
        // Rejects bodies under 0.08 mass and colliders whose largest bounds side is under 0.08.
        if (body.mass < 0.08f ||
            Mathf.Max(s.x, Mathf.Max(s.y, s.z)) < 0.08f)
            return true;
        // Checks names from the collider up to the body's transform; if the collider is not under
        // the body, the walk continues to the scene root.
        for (Transform t = collider.transform; t; t = t.parent)
        {
            string n = t.name;
            if (n.IndexOf("casing", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("cartridge", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("shellcase", StringComparison.OrdinalIgnoreCase) >= 0 ||
                n.IndexOf("spent", StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
            if (t == body.transform) break;
        }

        Atv atv = body.GetComponentInParent<Atv>();
        // Uses the ATV's mainBody when there is one, so every part of that vehicle resolves to the
        // same ID and root.
        Rigidbody root = atv && atv.mainBody ? atv.mainBody : body;
        int id = root.GetInstanceID();
        if (Vehicles.ContainsKey(id)) return true;
        var wheels = root.GetComponentsInChildren<WheelCollider>(true);
        if (!atv && wheels.Length == 0) return false;
        // Registration stops at 64 vehicles, but the call still returns true.
        if (Vehicles.Count >= 64) return true;
        var contacts = new List<Contact>(wheels.Length + 4);
        foreach (var w in wheels)
            contacts.Add(new Contact { Wheel = w });
        // Stay sensors are used only when the ATV has no WheelColliders; any null sensor is
        // skipped, so an ATV may register with fewer than four contacts.
        if (wheels.Length == 0 && atv)
        {
            CollisionStaySensor[] sensors =
            {
                atv.frontLfStaySensor, atv.frontRtStaySensor,
                atv.backLfStaySensor, atv.backRtStaySensor,
            };
            foreach (var sensor in sensors)
                if (sensor) contacts.Add(new Contact { Sensor = sensor });
        }
        Vehicles[id] = new Vehicle { Body = root, Contacts = contacts.ToArray() };
        return true;
    }

    internal static void Sample(Vector3 head, float now)
    {
        Remove.Clear();
        int totalBudget = 256;
        foreach (var kv in Vehicles)
        {
            Vehicle v = kv.Value;
            // Vehicles that were destroyed, are inactive, or are more than 24 units from head are
            // dropped; the distance is compared squared, against 576.
            if (!v.Body || !v.Body.gameObject.activeInHierarchy ||
                (v.Body.position - head).sqrMagnitude > 24f * 24f)
            {
                Remove.Add(kv.Key);
                continue;
            }
            // Throttles each vehicle to one sample per 0.05 s, about 20 per second.
            if (now < v.Next) continue;
            // The 256-point budget is shared by all vehicles in one call; once it is spent, later
            // vehicles are neither sampled nor distance-checked this time.
            if (totalBudget <= 0) break;
            v.Next = now + 0.05f;
            foreach (var c in v.Contacts)
            {
                Vector3 g = default;
                bool has = false;
                if (c.Wheel && ((Collider)c.Wheel).enabled && c.Wheel.isGrounded)
                {
                    c.Wheel.GetWorldPose(out Vector3 p, out _);
                    has = SnowTrails.WheelGround(
                        p, c.Wheel.radius + 0.08f, v.Body, out g);
                }
                else if (c.Sensor && c.Sensor.isGrounded)
                {
                    g = c.Sensor.pressurePoint;
                    has = SnowTrails.IsSnowGround(c.Sensor._groundedCollider);
                }
                // A contact with no usable ground or with a non-finite point loses Grounded, so
                // its next hit starts fresh instead of bridging the gap.
                if (!has || !float.IsFinite(g.x) ||
                    !float.IsFinite(g.y) || !float.IsFinite(g.z))
                {
                    c.Grounded = false;
                    continue;
                }
                Vector3 d = g - c.Last;
                float horizontal = new Vector2(d.x, d.z).magnitude;
                // Moves under 0.04 horizontally are skipped without updating Last, so small
                // movements add up until they pass the threshold.
                if (c.Grounded && horizontal < 0.04f) continue;
                // Interpolation is used only for a continuous, modest move. For example, a
                // horizontal move of 0.35 gives ceil(3.5) = 4 points. A jump of 3 or more, a
                // vertical change of 0.4 or more, or a first contact gives a single point.
                int count = c.Grounded && horizontal < 3f &&
                            Mathf.Abs(d.y) < 0.4f
                    ? Mathf.Clamp(Mathf.CeilToInt(horizontal / 0.1f), 1, 32)
                    : 1;
                // If the remaining budget cannot cover this contact, it is skipped and marked
                // ungrounded, so a later sample does not interpolate across the skipped stretch.
                if (totalBudget < count)
                {
                    c.Grounded = false;
                    continue;
                }
                totalBudget -= count;
                // Interpolated points face along the movement; a single point uses the body's
                // forward direction.
                Vector3 direction = c.Grounded && count > 1
                    ? d
                    : v.Body.transform.forward;
                // With count 4, points fall at 0.25, 0.5, 0.75 and 1 of the way from Last to g, so
                // the last point lands exactly on g.
                for (int i = 1; i <= count; i++)
                    SnowTrails.QueueWheel((c.Grounded && count > 1)
                            ? Vector3.Lerp(c.Last, g, (float)i / count)
                            : g,
                        direction, now);
                c.Last = g;
                c.Grounded = true;
            }
        }
        foreach (int id in Remove) Vehicles.Remove(id);
    }
}
