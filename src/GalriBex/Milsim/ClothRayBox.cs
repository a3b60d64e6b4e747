/*
 * Intersects a ray, given by origin and direction, with an axis-aligned box given by centre and
 * half extents. Each axis narrows the span of ray distances inside its slab, starting from 0 to
 * range. On success entry and exit hold that span; a negative, NaN or infinite range fails at
 * once.
 */
using System;

namespace GalriBex.Milsim
{
    internal static class ClothRayBox
    {
        internal static bool Intersect(float ox, float oy, float oz, float dx, float dy, float dz,
            float cx, float cy, float cz, float ex, float ey, float ez, float range, out float entry, out float exit)
        {
            entry = 0f;
            exit = range;
            if (float.IsNaN(range) || float.IsInfinity(range) || range < 0f)
                return false;
            return Axis(ox, dx, cx - ex, cx + ex, ref entry, ref exit)
                && Axis(oy, dy, cy - ey, cy + ey, ref entry, ref exit)
                && Axis(oz, dz, cz - ez, cz + ez, ref entry, ref exit);
        }

        private static bool Axis(float origin, float direction, float min, float max, ref float entry, ref float exit)
        {
            // A component near zero means the ray runs parallel to this slab, so it is inside only
            // if the origin already is; entry and exit stay unchanged.
            if (Math.Abs(direction) < 1e-7f)
                return origin >= min && origin <= max;
            float first = (min - origin) / direction;
            float second = (max - origin) / direction;
            // A negative direction gives the far plane first, hence the swap.
            if (first > second)
            {
                float swap = first;
                first = second;
                second = swap;
            }
            entry = Math.Max(entry, first);
            exit = Math.Min(exit, second);
            return entry <= exit;
        }
    }
}
