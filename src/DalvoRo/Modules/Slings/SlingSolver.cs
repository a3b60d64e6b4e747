/*
 * Corrects an ordered array of sling node positions in place. Constrain pins both ends and up to
 * two held nodes, then pulls neighbours toward the rest length. Bend pushes nodes two apart to at
 * least 1.9 times that length. Contact rewrites a node's previous position so its implied motion
 * no longer points into a surface.
 */
using UnityEngine;

namespace DalvoRo.Modules.Slings;

// Position-based constraints for the sling's nodes: distance links with pinned ends and held
// nodes, a bend guard that keeps neighbours-but-one apart, and a contact correction that removes
// motion into a surface.
internal static class SlingSolver
{
    /// <summary>
    /// One sequential pass, so later links see earlier corrections. Needs at least two nodes; held
    /// and other pin only when positive and must then be valid indices.
    /// </summary>
    internal static void Constrain(Vector3[] p, Vector3 a, Vector3 b, float rest, int held, Vector3 hand, int other = -1, Vector3 otherHand = default)
    {
        p[0] = a;
        p[^1] = b;
        if (held > 0)
        {
            p[held] = hand;
        }
        if (other > 0)
        {
            p[other] = otherHand;
        }
        for (int i = 0; i < p.Length - 1; i++)
        {
            Vector3 d = p[i + 1] - p[i];
            float len = d.magnitude;
            if (len < 1e-6f)
            {
                continue;
            }
            bool fixedA = i == 0 || i == held || i == other, fixedB = i + 1 == p.Length - 1 || i + 1 == held || i + 1 == other;
            if (fixedA && fixedB)
            {
                continue;
            }
            // Nodes 0.3 m apart with rest 0.2 give a 0.1 m correction: a free pair each move 0.05
            // m inward, and a pinned end leaves its free neighbour to move the full 0.1 m.
            Vector3 c = d * ((len - rest) / len);
            if (fixedA)
            {
                p[i + 1] -= c;
            }
            else if (fixedB)
            {
                p[i] += c;
            }
            else
            {
                p[i] += c * 0.5f;
                p[i + 1] -= c * 0.5f;
            }
        }
    }

    internal static void Bend(Vector3[] p, float rest, int held, int other = -1)
    {
        // Only pushes apart. With rest 0.1, the target is 0.19; at 0.15 apart, two free nodes each
        // move 0.012 m outward, while one free node alone moves 0.024 m.
        float target = rest * 1.9f;
        for (int i = 0; i < p.Length - 2; i++)
        {
            Vector3 d = p[i + 2] - p[i];
            float len = d.magnitude;
            if (len >= target || len < 1e-6f)
            {
                continue;
            }
            bool fixedA = i == 0 || i == held || i == other, fixedB = i + 2 == p.Length - 1 || i + 2 == held || i + 2 == other;
            if (fixedA && fixedB)
            {
                continue;
            }
            Vector3 c = d * ((len - target) / len * (fixedA || fixedB ? 0.6f : 0.3f));
            if (!fixedA)
            {
                p[i] += c;
            }
            if (!fixedB)
            {
                p[i + 2] -= c;
            }
        }
    }

    internal static void Contact(Vector3 current, Vector3 corrected, Vector3 normal, float retained, ref Vector3 previous)
    {
        // Only motion against the normal is removed. Previous is set so the next implied motion
        // from the corrected point is that motion times retained.
        Vector3 motion = current - previous;
        float into = Vector3.Dot(motion, normal);
        if (into < 0f)
        {
            motion -= normal * into;
        }
        previous = corrected - motion * retained;
    }
}
