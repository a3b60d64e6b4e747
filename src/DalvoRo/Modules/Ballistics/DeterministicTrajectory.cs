/*
 * Integrates a point mass at a fixed 60 Hz step with speed-proportional drag and gravity, so the
 * same inputs always give the same trajectory. Launch turns degrees and a seed into a starting
 * velocity, with +Z forward at zero azimuth. Range flies one shot until it crosses Y = 0.
 * DeterministicRangeTable does the same for elevations 0 to 90 spread over several calls. EventId
 * hashes a platform string and shot number into a nonzero 64-bit value.
 */
using System;
using System.Numerics;

namespace DalvoRo.Modules.Ballistics;

/// <summary>Fixed-step ballistic model with drag and gravity.</summary>
internal static class DeterministicTrajectory
{
    internal const float StepSeconds = 1f / 60f;
    internal const int MaxSteps = 7200;
    /// <summary>
    /// Velocity is divided by 1 + drag·|v|·dt, then gravity is applied, then position moves with
    /// the updated velocity; this order decides the result.
    /// </summary>
    internal static void Step(ref Vector3 position, ref Vector3 velocity, float drag, float gravity = 9.8100004f)
    {
        velocity /= 1f + drag * velocity.Length() * StepSeconds;
        velocity.Y -= gravity * StepSeconds;
        position += velocity * StepSeconds;
    }
    /// <summary>
    /// Noise is called twice even with dispersion 0, and the two calls give different offsets
    /// because each advances the seed.
    /// </summary>
    internal static Vector3 Launch(float speed, float azimuth, float elevation, uint seed, float dispersion)
    {
        float a = (azimuth + Noise(ref seed) * dispersion) * (float)(Math.PI / 180);
        float b = (elevation + Noise(ref seed) * dispersion) * (float)(Math.PI / 180);
        float h = speed * MathF.Cos(b);
        return new Vector3(MathF.Sin(a) * h, MathF.Sin(b) * speed, MathF.Cos(a) * h);
    }
    /// <summary>
    /// Three xor-shifts advance the seed, and the low 24 bits map to about [-1, 1]: 0 gives -1 and
    /// 16777215 gives 1. A zero seed is replaced first, because xor-shifting zero stays zero.
    /// </summary>
    private static float Noise(ref uint x)
    {
        if (x == 0) x = 0x9e3779b9;
        x ^= x << 13; x ^= x >> 17; x ^= x << 5;
        return (x & 0xffffff) / 8388607.5f - 1f;
    }
    /// <summary>
    /// Linear interpolation between the last two steps finds where Y = 0; for example, prev.Y 0.3
    /// and p.Y -0.1 give t 0.75. At elevation 0, the first step already drops below zero, so the
    /// range is 0. With no landing within 7200 steps, it returns 0 and just over 120 seconds.
    /// </summary>
    internal static float Range(float speed, float elevation, float drag, out float seconds)
    {
        Vector3 p = default;
        Vector3 v = Launch(speed, 0, elevation, 1, 0);
        for (int i = 1; i <= MaxSteps; ++i)
        {
            Vector3 prev = p; Step(ref p, ref v, drag);
            if (p.Y <= 0)
            {
                float t = prev.Y / MathF.Max(1e-6f, prev.Y - p.Y);
                seconds = (i - 1 + t) * StepSeconds;
                return prev.Z + (p.Z - prev.Z) * t;
            }
        }
        seconds = 120.00001f;
        return 0;
    }
    internal static ulong EventId(string platform, long shot)
    {
        ulong h = 0xcbf29ce484222325UL;
        foreach (char c in platform) { h ^= c; h *= 0x100000001b3UL; }
        for (int i = 0; i < 8; ++i) { h ^= (byte)(shot >>> (i * 8)); h *= 0x100000001b3UL; }
        return h == 0 ? 1UL : h;
    }
}

/// <summary>
/// Values[k] holds the range at k degrees of elevation. Advance runs at most budget steps per call,
/// and Complete counts the finished entries.
/// </summary>
internal sealed class DeterministicRangeTable
{
    internal readonly float[] Values = new float[91]; internal int Complete { get; private set; }
    private readonly float _speed, _drag; private Vector3 _p, _v; private int _steps;
    internal DeterministicRangeTable(float speed, float drag) { _speed = speed; _drag = drag; _v = DeterministicTrajectory.Launch(speed, 0, 0, 1, 0); }
    internal int Advance(int budget)
    {
        int n = 0;
        while (Complete < 91 && n < budget)
        {
            Vector3 prev = _p; DeterministicTrajectory.Step(ref _p, ref _v, _drag); _steps++; n++;
            // The negated comparison also ends the shot when Y becomes NaN. A shot still airborne
            // at MaxSteps records 0.
            if (!(_p.Y > 0) || _steps >= DeterministicTrajectory.MaxSteps)
            {
                float t = prev.Y / MathF.Max(1e-6f, prev.Y - _p.Y);
                Values[Complete] = _p.Y <= 0 ? prev.Z + (_p.Z - prev.Z) * t : 0; Complete++; _steps = 0; _p = default;
                // The next shot launches at an elevation equal to the new Complete count, in
                // degrees.
                if (Complete < 91) _v = DeterministicTrajectory.Launch(_speed, 0, Complete, 1, 0);
            }
        }
        return n;
    }
}
