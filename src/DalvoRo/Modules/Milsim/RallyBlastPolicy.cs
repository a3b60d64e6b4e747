using System;
using System.Numerics;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Blast policy: damage applies only inside a smaller sphere around the
/// detonation point than the full effect radius.
/// </summary>
internal static class RallyBlastPolicy {
    /// <summary>
    /// The lethal radius is half the radius, clamped to 1.5 to 4, and never larger than the radius
    /// itself. Examples: 10 gives 4, 6 gives 3, 2 gives 1.5, 1 gives 1. Non-finite or non-positive
    /// input gives 0.
    /// </summary>
    internal static float LethalRadius(float radius) =>
        float.IsFinite(radius) && radius > 0
            ? Math.Min(radius,Math.Clamp(radius*0.5f,1.5f,4f))
            : 0f;
}

/// <summary>Places an effect at the front center of a box collider, in root space.</summary>
internal static class RallySparkPlacement {
    internal static UnityEngine.Vector3 FrontCenter(UnityEngine.Transform root,
                                                    UnityEngine.BoxCollider bag) {
        var bounds=default(UnityEngine.Bounds);
        // All eight corners go through world space into root space, so a rotated or scaled
        // collider still gives correct bounds.
        for(int i=0;i<8;i++) {
            UnityEngine.Vector3 h=bag.size*0.5f;
            UnityEngine.Vector3 corner=bag.center+new UnityEngine.Vector3(
                (i&1)==0?-h.x:h.x,(i&2)==0?-h.y:h.y,(i&4)==0?-h.z:h.z);
            UnityEngine.Vector3 local=root.InverseTransformPoint(
                ((UnityEngine.Component)bag).transform.TransformPoint(corner));
            if(i==0) bounds=new UnityEngine.Bounds(local,UnityEngine.Vector3.zero);
            else bounds.Encapsulate(local);
        }
        // The face with the smallest z in root space is treated as the front. The 0.015 offset
        // puts the effect just outside that face.
        return new UnityEngine.Vector3(bounds.center.x,bounds.center.y,
            bounds.min.z-0.015f);
    }
}
