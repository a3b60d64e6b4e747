using UnityEngine;

namespace DalvoRo.Modules;

/// <summary>
/// Frame-coherent time and phase scheduling shared by every Milsim module.
///
/// Unity time is read once per frame, modules can stagger their maintenance
/// by cadence, and Resync refreshes the times without advancing the frame.
/// </summary>
internal static class GalriBexClock
{
    internal static float Now { get; private set; }
    internal static float Unscaled { get; private set; }
    internal static float Delta { get; private set; }
    internal static float UnscaledDelta { get; private set; }

    internal static int Frame { get; private set; }

    /// <summary>
    /// Call this once per frame before modules read it. Frame counts Tick calls, not Unity's frame
    /// count, and Resync never advances it.
    /// </summary>
    internal static void Tick()
    {
        Now = Time.time;
        Unscaled = Time.unscaledTime;
        Delta = Time.deltaTime;
        UnscaledDelta = Time.unscaledDeltaTime;
        Frame++;
    }

    internal static void Resync()
    {
        Now = Time.time;
        Unscaled = Time.unscaledTime;
        Delta = Time.deltaTime;
        UnscaledDelta = Time.unscaledDeltaTime;
    }

    /// <summary>True on exactly one frame per cadence window.</summary>
    internal static bool Phase(int every, int phase)
    {
        // A cadence of 0 or 1 fires on every frame.
        if (every <= 1)
            return true;

        // The phase is taken modulo the cadence, so every 4 with phase 1 or phase 5 fires on
        // frames 1, 5, 9 and so on.
        return Frame % every == phase % every;
    }
}
