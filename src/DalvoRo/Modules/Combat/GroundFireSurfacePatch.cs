/*
 * Holds one sampled ground patch as an immutable value: its point, both absolute and relative to a
 * fire origin, a surface frame, a size and two scalar parameters.
 */
using UnityEngine;

namespace DalvoRo.Modules.Combat
{
    internal readonly struct GroundFireSurfacePatch
    {
        internal readonly Vector3 Point;
        internal readonly Vector3 Offset;
        internal readonly Vector3 Normal;
        internal readonly Vector3 Tangent;
        internal readonly Vector3 Bitangent;
        internal readonly float Radius;
        internal readonly float Strength;
        internal readonly float Phase;

        internal GroundFireSurfacePatch(Vector3 point, Vector3 origin,
            Vector3 normal, Vector3 tangent, Vector3 bitangent,
            float radius, float strength, float phase)
        {
            Point = point;
            // This offset from the origin is the local frame GroundDecals builds its quads in.
            Offset = point - origin;
            // Near-zero axis vectors fall back to world up, right and forward; longer ones are
            // normalized.
            Normal = normal.sqrMagnitude > 0.0001f
                ? normal.normalized : Vector3.up;
            Tangent = tangent.sqrMagnitude > 0.0001f
                ? tangent.normalized : Vector3.right;
            Bitangent = bitangent.sqrMagnitude > 0.0001f
                ? bitangent.normalized : Vector3.forward;
            // Radius never drops below 0.05, and Strength stays within [0,1].
            Radius = Mathf.Max(0.05f, radius);
            Strength = Mathf.Clamp01(strength);
            Phase = phase;
        }
    }
}
