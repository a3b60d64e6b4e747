using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.GalriBexUI;
using UnityEngine;

namespace DalvoRo.Modules.Medical;

/// <summary>
/// Derives a plausible local BPM readout from medical state, injuries, and
/// bleeding, plus QRS-shaped sample generation for the operator monitor trace.
/// </summary>
internal static class MedicalVitals
{
    /// <summary>
    /// Returned for every state not listed in GetBpm.
    /// </summary>
    internal const float RestingBpm = 74f;

    internal static float GetBpm(MedicalState state, float bloodLoss, float totalTrauma, bool bleeding)
    {
        switch (state)
        {
            case MedicalState.Dead:
            case MedicalState.Respawning:
                return 0f;

            case MedicalState.Incapacitated:
                // low pulse, circulation still failing
                return Mathf.Max(0f, Mathf.Lerp(34f, 8f, Mathf.Clamp01(bloodLoss / 100f)));

            case MedicalState.Critical:
                // decompensation: extreme tachycardia that shocks out into
                // terminal bradycardia as blood loss collapses the state
                {
                    float tachy = Mathf.Lerp(118f, 152f, Mathf.Clamp01(totalTrauma / 140f));
                    // Collapse starts at 60 blood loss and is complete at 100. Example: trauma 70
                    // and blood 80 give tachy 135, collapse 0.5, so 90.5 BPM.
                    float collapse = Mathf.Clamp01((bloodLoss - 60f) / 40f);
                    return Mathf.Lerp(tachy, 46f, collapse);
                }

            case MedicalState.Injured:
                {
                    float trauma = Mathf.Clamp01(totalTrauma / 90f);
                    float blood = Mathf.Clamp01(bloodLoss / 60f);
                    // The worse of trauma and blood loss drives the rate. Example: trauma 45 (0.5)
                    // and blood 12 (0.2) give 101, or 107 while bleeding.
                    float bpm = Mathf.Lerp(84f, 118f, Mathf.Max(trauma, blood));
                    return bleeding ? bpm + 6f : bpm;
                }

            default:
                return RestingBpm;
        }
    }

    internal static Color BpmColor(float bpm)
    {
        // Uses the same 0.5 flatline threshold as FormatBpm and TraceAmplitude.
        if (bpm <= 0.5f)
            return DashboardTheme.HealthCrit;
        if (bpm < 45f || bpm > 130f)
            return DashboardTheme.HealthCrit;
        if (bpm < 55f || bpm > 105f)
            return DashboardTheme.HealthWarn;
        return DashboardTheme.HealthGood;
    }

    internal static string FormatBpm(float bpm)
        => bpm <= 0.5f ? "-- BPM" : $"{Mathf.RoundToInt(bpm)} BPM";

    /// <summary>
    /// Lead-II-style QRS complex over one cardiac cycle:
    /// P wave, Q, sharp R spike, S, T wave.
    /// </summary>
    internal static float Waveform(float phase)
    {
        // Wraps the phase into [0,1), so a phase that keeps growing, or a negative one, still maps
        // to one cycle.
        phase -= Mathf.Floor(phase);
        // Centers and widths are fractions of a cycle. R peaks at 0.33 with amplitude 1, and Q and
        // S are negative dips on either side.
        float p = Bump(phase, 0.16f, 0.036f) * 0.16f;
        float q = Bump(phase, 0.30f, 0.011f) * -0.13f;
        float r = Bump(phase, 0.33f, 0.013f) * 1.00f;
        float s = Bump(phase, 0.362f, 0.014f) * -0.28f;
        float t = Bump(phase, 0.56f, 0.055f) * 0.24f;
        return p + q + r + s + t;
    }

    /// <summary>
    /// Trace amplitude for a state: full strength when conscious, shrinking
    /// as the state deteriorates, zero at flatline.
    /// </summary>
    internal static float TraceAmplitude(float bpm, MedicalState state)
    {
        if (bpm <= 0.5f)
            return 0f;
        if (state == MedicalState.Incapacitated)
            return 0.35f;
        if (state == MedicalState.Critical)
            return 0.78f;
        return 1f;
    }

    private static float Bump(float phase, float center, float width)
    {
        // A Gaussian bump: 1 at the center and about 0.61 one width away.
        float z = (phase - center) / width;
        return Mathf.Exp(-0.5f * z * z);
    }
}
