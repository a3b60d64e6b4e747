/*
 * Pure decision helpers for the two sling grab handles: which free hand each unheld handle should
 * follow, and which interior strap point is nearest a position.
 */
namespace DalvoRo.Modules.Slings
{
    internal static class SlingGripPolicy
    {
        /// <summary>
        /// Hands are coded 0 none, 1 left, 2 right. A keeps its previous hand if still free, B
        /// likewise unless A took it, and A picks first. Example: both hands free with no previous
        /// targets gives a=1, b=2.
        /// </summary>
        internal static void Targets(
            bool heldA,
            bool heldB,
            bool leftFree,
            bool rightFree,
            int previousA,
            int previousB,
            out int a,
            out int b)
        {
            bool Free(int hand) => hand == 1 ? leftFree :
                hand == 2 && rightFree;
            a = !heldA && Free(previousA) ? previousA : 0;
            b = !heldB && Free(previousB) && previousB != a ? previousB : 0;
            if (!heldA && a == 0)
            {
                a = leftFree && b != 1
                    ? 1
                    : rightFree && b != 2 ? 2 : 0;
            }

            if (!heldB && b == 0)
            {
                b = leftFree && a != 1
                    ? 1
                    : rightFree && a != 2 ? 2 : 0;
            }
        }

        internal static int NearestNode(
            UnityEngine.Vector3[] points,
            int count,
            UnityEngine.Vector3 at,
            int occupied)
        {
            int index = -1;
            float nearest = float.MaxValue;
            // Skips both end points and the occupied index; returns -1 when no node is left.
            for (int i = 1; i < count - 1; i++)
            {
                if (i == occupied)
                {
                    continue;
                }

                float distance = (points[i] - at).sqrMagnitude;
                if (distance < nearest)
                {
                    nearest = distance;
                    index = i;
                }
            }

            return index;
        }
    }
}
