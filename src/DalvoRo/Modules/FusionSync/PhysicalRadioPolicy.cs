/*
 * Stateless radio audio helpers: a distance-to-gain curve and a choice of which radio a listener
 * hears.
 */
using System.Numerics;

namespace DalvoRo.Modules.FusionSync;

// Pure audio model for the integrated attenuation/gate: full level within
// 0.5 m, a smooth non-linear falloff, and an explicit hard cutoff.
internal static class PhysicalRadioPolicy
{
    internal const float MaximumDistanceMeters = 2f, MaximumVolume = 0.7f;

    internal static float Attenuation(float distance)
    {
        // NaN, infinite, negative and distances of 2 m or more all give silence.
        if (!float.IsFinite(distance) || distance < 0f || distance >= MaximumDistanceMeters) return 0f;
        if (distance <= 0.5f) return 1f;
        // Squares the complement of a smoothstep over 0.5–2 m. For example, 1.25 m gives x = 0.5,
        // smoothstep 0.5, linear 0.5, and a result of 0.25. At 2 m the curve reaches 0, matching
        // the cutoff.
        float x = (distance - 0.5f) / 1.5f, linear = 1f - x * x * (3f - 2f * x);
        return linear * linear;
    }

    internal static int SelectReceiver(Endpoint[] endpoints, int count, int listenerIndex, int channel, ulong sender)
    {
        // Channel must be positive, and count must be a valid prefix of the array that contains
        // the listener.
        if (endpoints == null || count < 0 || count > endpoints.Length || listenerIndex < 0 || listenerIndex >= count || channel <= 0) return -1;
        Endpoint listener = endpoints[listenerIndex];
        // A listener on the requested channel, the sender itself, or one with a non-finite head
        // position gets no receiver.
        if (!listener.Eligible || listener.PlatformId == sender || listener.Channel == channel || !Finite(listener.Head)) return -1;
        // Works with squared distances to avoid square roots. Starting at 4 (2 m squared) means
        // only radios strictly inside range qualify.
        int best = -1; float bestDistance = MaximumDistanceMeters * MaximumDistanceMeters;
        for (int i = 0; i < count; i++)
        {
            Endpoint candidate = endpoints[i];
            if (i == listenerIndex || !candidate.Eligible || !candidate.RadioAvailable || candidate.Channel != channel ||
                candidate.PlatformId == 0 || candidate.PlatformId == sender || !Finite(candidate.Radio)) continue;
            float d = Vector3.DistanceSquared(listener.Head, candidate.Radio);
            if (d >= MaximumDistanceMeters * MaximumDistanceMeters) continue;
            // Picks the nearest radio, and on an exact tie the lower PlatformId wins.
            if (d < bestDistance || d == bestDistance && best >= 0 && candidate.PlatformId < endpoints[best].PlatformId) { best = i; bestDistance = d; }
        }
        return best;
    }

    private static bool Finite(Vector3 p) => float.IsFinite(p.X) && float.IsFinite(p.Y) && float.IsFinite(p.Z);
    internal struct Endpoint { internal ulong PlatformId; internal byte SmallId; internal int Channel; internal bool Eligible, RadioAvailable; internal Vector3 Head, Radio; }
}
