/*
 * Gathers combat and medical events into static state: suppression, hit and heartbeat pulses plus
 * a medical snapshot. Each Update decays the pulses, builds target vignette, saturation, exposure,
 * chroma and colour-filter values, and smooths the current values toward them. Update then hands
 * the resulting frame to the URP post-process backend or the overlay backend. Init must run before
 * SavePrefs, because the preference entries are created there. OnSceneReady and Deactivate clear
 * the backends and reset the dynamics, so nothing visible carries over.
 */
using MelonLoader;
using UnityEngine;

namespace DalvoRo.Modules.VisualFX;

/// <summary>
/// Recoverable combat/medical feedback.  Suppression haze and medical
/// vignette/saturation/exposure/colour driven by the medical snapshot.  Renders through
/// URP post-processing or an overlay fallback; never mutates game data.
/// </summary>
internal static class VisualFXModule
{
    internal enum RenderMode { Auto, PostProcessOnly, OverlayOnly }

    /// <summary>
    /// Runtime switches mirrored from preferences; Init loads them, and SavePrefs writes them back.
    /// </summary>
    internal static bool Enabled = true;
    internal static bool SuppressionVisuals = true;
    internal static float SuppressionIntensity = 1f;
    internal static bool MedicalVisuals = true;
    internal static float MedicalIntensity = 1f;
    internal static RenderMode Mode = RenderMode.Auto;

    internal static string ActiveBackendName { get; private set; } = "none";

    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _pEnabled, _pSuppression, _pMedical;
    private static MelonPreferences_Entry<float> _pSuppressionInt, _pMedicalInt;
    private static MelonPreferences_Entry<int> _pMode;

    // Medical snapshot.
    private static float _bloodLoss01, _bleedRate;
    private static bool _critical, _incapacitated;
    private static float _incapProgress;
    private static bool _dead, _respawning;
    private static bool _medicalValid;

    // Persistent dynamics (decay-driven, unit-clamped).
    private static float _suppressPulse;
    private static float _suppressHeat;
    private static float _hitPulse;
    private static float _hitChroma;
    private static float _heartPulse;
    /// <summary>
    /// Fades toward 1 while dead and back toward 0 otherwise; it is driven inside ComputeFrame, not
    /// DecayPulses.
    /// </summary>
    private static float _deathFade;
    private static float _breathPhase;
    private static float _blinkCountdown;
    private static float _blinkPhase;
    private const float BlinkDuration = 0.85f;

    // Smoothed final state.
    private static float _vig, _sat, _exp, _chrom;
    private static Color _filter = Color.white;
    private static Color _vigColor = new(0.08f, 0f, 0f, 1f);

    private static bool _usingPost;
    private static bool _backendActive;

    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_VisualFX");
        _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
        _pSuppression = _prefs.CreateEntry("SuppressionVisuals", SuppressionVisuals);
        _pSuppressionInt = _prefs.CreateEntry("SuppressionIntensity", SuppressionIntensity);
        _pMedical = _prefs.CreateEntry("MedicalVisuals", MedicalVisuals);
        _pMedicalInt = _prefs.CreateEntry("MedicalIntensity", MedicalIntensity);
        _pMode = _prefs.CreateEntry("RenderMode", (int)Mode);

        Enabled = _pEnabled.Value;
        SuppressionVisuals = _pSuppression.Value;
        SuppressionIntensity = _pSuppressionInt.Value;
        MedicalVisuals = _pMedical.Value;
        MedicalIntensity = _pMedicalInt.Value;
        // Clamps the stored integer to 0–2, so an out-of-range preference value falls back to a
        // valid RenderMode.
        Mode = (RenderMode)Mathf.Clamp(_pMode.Value, 0, 2);

        MelonLogger.Msg("[VisualFX] Module initialized");
    }

    internal static void SavePrefs()
    {
        _pEnabled.Value = Enabled;
        _pSuppression.Value = SuppressionVisuals;
        _pSuppressionInt.Value = SuppressionIntensity;
        _pMedical.Value = MedicalVisuals;
        _pMedicalInt.Value = MedicalIntensity;
        _pMode.Value = (int)Mode;
        _prefs.SaveToFile(false);
    }

    /// <summary>Scene re-acquisition is driven here, event-driven.</summary>
    internal static void OnSceneReady()
    {
        PostProcessFX.OnSceneReady();
        OverlayFX.OnSceneReady();
        // Clears the medical snapshot, so medical effects stay off until SetMedicalFeedback runs
        // again in the new scene.
        ClearMedicalFeedback();
        ResetDynamics();
    }

    internal static void OnRuntimeSettingsChanged()
    {
        // Turns visuals off immediately when the mod is disabled or cinematic mode starts, rather
        // than waiting for the next Update.
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode) Deactivate();
    }

    // ---- event entry points (gated here too, cheap) ----

    internal static void OnSuppressed(float strength)
    {
        if (!Gate() || !SuppressionVisuals) return;
        strength = Mathf.Clamp01(strength);
        // Taking the maximum means a weaker event never shortens a stronger pulse. Heat builds up
        // instead: each full-strength event adds 0.28, so four events bring it to 1.
        _suppressPulse = Mathf.Max(_suppressPulse, strength);
        _suppressHeat = Mathf.Clamp01(_suppressHeat + strength * 0.28f);
    }

    /// <summary>Called only when real damage was applied (hit flash + chroma pulse).</summary>
    internal static void MedicalHit(float strength)
    {
        if (!Gate() || !MedicalVisuals) return;
        strength = Mathf.Clamp01(strength);
        _hitPulse = Mathf.Max(_hitPulse, strength);
        // Chroma always starts at least 0.55 after a hit; a strength of 1 gives 1.0.
        _hitChroma = Mathf.Max(_hitChroma, 0.55f + 0.45f * strength);
    }

    internal static void OnHeartbeat(float intensity)
    {
        if (!Gate() || !MedicalVisuals) return;
        // Intensity is not clamped on its own, but the result is. An intensity of 0 still gives a
        // 0.35 pulse, and 1 gives a full pulse.
        _heartPulse = Mathf.Max(_heartPulse, Mathf.Clamp01(0.35f + 0.65f * intensity));
    }

    internal static void SetMedicalFeedback(
        float bloodLoss01, float bleedRate,
        bool critical, bool incapacitated, float incapProgress01,
        bool dead, bool respawning)
    {
        _bloodLoss01 = Mathf.Clamp01(bloodLoss01);
        _bleedRate = Mathf.Max(0f, bleedRate);
        _critical = critical;
        _incapacitated = incapacitated;
        _incapProgress = Mathf.Clamp01(incapProgress01);
        _dead = dead;
        _respawning = respawning;
        // Marks the snapshot usable; ClearMedicalFeedback resets the flag along with every field.
        _medicalValid = true;
    }

    internal static void ClearMedicalFeedback()
    {
        _bloodLoss01 = 0f; _bleedRate = 0f;
        _critical = false; _incapacitated = false; _incapProgress = 0f;
        _dead = false; _respawning = false; _medicalValid = false;
    }

    // ---- frame loop ----

    internal static void Update()
    {
        // Deactivate only clears the backends if something was shown, so this is cheap on every
        // gated-off frame.
        if (!Gate() || !Enabled) { Deactivate(); return; }

        float dt = GalriBexClock.Delta;
        DecayPulses(dt);
        VisualFXFrame frame = ComputeFrame(dt);
        Render(frame);
    }

    private static bool Gate() => GalriBexRuntime.ModEnabled && !GalriBexRuntime.CinematicMode;

    /// <summary>
    /// Leaves _vigColor and _breathPhase unchanged; they are blended or advanced again by
    /// ComputeFrame.
    /// </summary>
    private static void ResetDynamics()
    {
        _suppressPulse = 0f; _suppressHeat = 0f;
        _hitPulse = 0f; _hitChroma = 0f;
        _heartPulse = 0f; _deathFade = 0f;
        _blinkPhase = 0f; _blinkCountdown = 0f;
        _vig = 0f; _sat = 0f; _exp = 0f; _chrom = 0f;
        _filter = Color.white;
    }

    private static void Deactivate()
    {
        // _backendActive only follows the last frame's AnyActive, so when nothing was visible this
        // returns without clearing the backends.
        if (!_backendActive) return;
        ResetDynamics();
        PostProcessFX.Clear();
        OverlayFX.Clear();
        _backendActive = false;
        ActiveBackendName = "none";
    }

    private static void DecayPulses(float dt)
    {
        // Decay rates per second: a full suppression pulse clears in about 0.59 s, heat in about
        // 4.5 s, a hit flash in about 0.71 s, hit chroma in about 0.29 s and a heartbeat in about
        // 0.38 s.
        _suppressPulse = Mathf.Max(0f, _suppressPulse - dt * 1.7f);
        _suppressHeat = Mathf.Max(0f, _suppressHeat - dt * 0.22f);
        _hitPulse = Mathf.Max(0f, _hitPulse - dt * 1.4f);
        _hitChroma = Mathf.Max(0f, _hitChroma - dt * 3.4f);
        _heartPulse = Mathf.Max(0f, _heartPulse - dt * 2.6f);
    }

    private static VisualFXFrame ComputeFrame(float dt)
    {
        // Values start at neutral each frame and the effects add to them. Saturation and exposure
        // go negative, and all four are clamped after every effect has been applied.
        float vig = 0f, sat = 0f, exp = 0f, chrom = 0f;
        Color filter = Color.white;
        Color vigColor = new(0.06f, 0f, 0f, 1f);

        // --- suppression / thermal-AR ---
        if (SuppressionVisuals)
        {
            float w = SuppressionIntensity;
            // At full pulse and heat with intensity 1, suppression alone adds 0.70 vignette, -24
            // saturation, -0.35 exposure and 0.28 chroma.
            vig += (0.46f * _suppressPulse + 0.24f * _suppressHeat) * w;
            sat += (-24f) * (0.55f * _suppressPulse + 0.45f * _suppressHeat) * w;
            exp += -0.35f * _suppressPulse * w;
            chrom += 0.28f * _suppressPulse * w;
        }

        // --- medical ---
        if (MedicalVisuals && _medicalValid)
        {
            float w = MedicalIntensity;

            // Damage flash.
            if (_hitPulse > 0f)
            {
                // A hit pulse of 1 at intensity 1 gives flash 0.45, which makes the filter (1,
                // 0.55, 0.55), a red tint that fades as the pulse decays.
                float flash = _hitPulse * 0.45f * w;
                filter = new Color(1f, 1f - flash, 1f - flash, 1f);
                vig += 0.34f * _hitPulse * w;
            }

            // Damage chroma pulse.
            chrom += _hitChroma * w;

            // Blood-loss vignette with heartbeat pulse.
            if (_bloodLoss01 > 0.01f)
            {
                // Example: with blood loss 0.5 and a full heartbeat, this adds 0.23 + 1 × (0.16 +
                // 0.17) = 0.56 vignette; exposure falls with the square of the loss, -0.325 here.
                vig += (0.46f * _bloodLoss01 + _heartPulse * (0.16f + 0.34f * _bloodLoss01)) * w;
                sat += -58f * _bloodLoss01 * w;
                exp += -1.3f * _bloodLoss01 * _bloodLoss01 * w;
            }

            // Critical: heavier vignette and cold tint.
            if (_critical)
            {
                vig += 0.2f * w;
                sat += -16f * w;
                // Blends part of the way toward a cool filter (35% at intensity 1), starting from
                // any hit-flash tint.
                filter = Color.Lerp(filter, new Color(0.86f, 0.9f, 0.98f, 1f), 0.35f * w);
            }

            // Incapacitation: slow morphing blackout + sick breathing (NOT a revive screen).
            if (_incapacitated)
            {
                // The breathing cycle runs at 0.16 Hz, one breath about every 6.25 s.
                _breathPhase += dt * (2f * Mathf.PI * 0.16f);
                float breath = 0.5f + 0.5f * Mathf.Sin(_breathPhase);
                float p = _incapProgress;
                // Max sets a floor instead of adding to it. The floor rises from 0.44 at progress
                // 0 to 0.9 at progress 1, plus up to 0.12 of breathing, before intensity scaling.
                vig = Mathf.Max(vig, (Mathf.Lerp(0.44f, 0.9f, p) + 0.12f * breath * (0.4f + 0.6f * p)) * w);
                sat += -Mathf.Lerp(18f, 62f, p) * w;
                exp += -(Mathf.Lerp(0.35f, 1.6f, p) + 0.22f * breath * p) * w;
                chrom += 0.1f * p * w;

                UpdateBlink(dt, p);
                if (_blinkPhase > 0f)
                {
                    // The sine rises and falls over one blink, from 0 at the start through a peak
                    // at the midpoint; stronger progress closes the eyes more, up to fully black
                    // at 1.
                    float b = Mathf.Sin(_blinkPhase * Mathf.PI) * (0.45f + 0.55f * p);
                    vig = Mathf.Max(vig, Mathf.Lerp(vig, 1f, b));
                    exp += -2.4f * b;
                }
            }
            else
            {
                // Leaving incapacitation cancels any blink in progress and zeroes the countdown,
                // so the next incapacitation blinks on its first frame.
                _blinkPhase = 0f;
                _blinkCountdown = 0f;
            }

            // Death: near-black, desaturated diegetic fade.
            float fadeTarget = _dead ? 1f : 0f;
            // The death fade takes 2.2 s to reach full and 0.9 s to clear.
            float fadeRate = _dead ? (1f / 2.2f) : (1f / 0.9f);
            _deathFade = Mathf.MoveTowards(_deathFade, fadeTarget, dt * fadeRate);
            if (_deathFade > 0f)
            {
                // As the fade nears 1, it overrides every earlier effect and pulls toward
                // near-black, fully desaturated and -5.5 exposure.
                vig = Mathf.Lerp(vig, 0.96f, _deathFade);
                sat = Mathf.Lerp(sat, -100f, _deathFade);
                exp = Mathf.Lerp(exp, -5.5f, _deathFade);
                vigColor = Color.Lerp(vigColor, Color.black, _deathFade);
            }
        }
        else
        {
            // Without medical data, any remaining death fade clears in about 0.67 s. It is not
            // applied to the frame, because the lerps only run in the branch above.
            _deathFade = Mathf.MoveTowards(_deathFade, 0f, dt * 1.5f);
        }

        vig = Mathf.Clamp(vig, 0f, 0.98f);
        sat = Mathf.Clamp(sat, -100f, 0f);
        exp = Mathf.Clamp(exp, -6f, 0f);
        chrom = Mathf.Clamp01(chrom);

        // Smooth every value toward the requested state (fast up, slow down).
        _vig = SmoothTo(_vig, vig, dt, 10f, 3.2f);
        _sat = SmoothTo(_sat, sat, dt, 6f, 2.2f, largerIsAttack: false);
        _exp = SmoothTo(_exp, exp, dt, 8f, 2.6f, largerIsAttack: false);
        _chrom = SmoothTo(_chrom, chrom, dt, 18f, 5f);
        // At dt 0.016 this moves the filter about 9% of the way toward its target per frame.
        _filter = Color.Lerp(_filter, filter, 1f - Mathf.Exp(-6f * dt));
        _vigColor = Color.Lerp(_vigColor, vigColor, 1f - Mathf.Exp(-4f * dt));

        // AnyActive turns false only once every smoothed value is close to neutral; it tells
        // Deactivate whether there is anything to clear.
        bool any = _vig > 0.004f || _sat < -0.5f || _exp < -0.01f
            || _chrom > 0.01f || !ApproximatelyWhite(_filter);

        return new VisualFXFrame
        {
            Vignette = _vig,
            VignetteColor = _vigColor,
            Saturation = _sat,
            Exposure = _exp,
            ColorFilter = _filter,
            Chromatic = _chrom,
            AnyActive = any,
        };
    }

    /// <summary>Forced eye blink: closed phase weighted by severity ramp, clamped.</summary>
    private static void UpdateBlink(float dt, float progress01)
    {
        // While a blink runs, its phase advances from near 0 to 1 over BlinkDuration (0.85 s) and
        // then returns to 0. The countdown only runs between blinks, so intervals are counted from
        // the end of a blink.
        if (_blinkPhase > 0f)
        {
            _blinkPhase += dt / BlinkDuration;
            if (_blinkPhase >= 1f) _blinkPhase = 0f;
            return;
        }
        _blinkCountdown -= dt;
        if (_blinkCountdown <= 0f)
        {
            // The gap between blinks shrinks as progress rises: 6–9 s at progress 0 and 2.2–3.8 s
            // at progress 1.
            float min = Mathf.Lerp(6f, 2.2f, progress01);
            float max = Mathf.Lerp(9f, 3.8f, progress01);
            _blinkCountdown = UnityEngine.Random.Range(min, max);
            // Starts slightly above 0, so the next call treats the blink as running.
            _blinkPhase = 0.0001f;
        }
    }

    /// <summary>Fast-attack / slow-release exponential smoothing toward <paramref name="target"/>.</summary>
    private static float SmoothTo(float current, float target, float dt, float attackRate, float releaseRate,
        bool largerIsAttack = true)
    {
        bool attacking = largerIsAttack ? target > current : target < current;
        float rate = attacking ? attackRate : releaseRate;
        // The frame-rate-independent factor 1 - e^(-rate·dt) covers the same fraction per second
        // at any frame rate. At rate 10 and dt 0.016 it moves about 15% of the gap.
        return Mathf.Lerp(current, target, 1f - Mathf.Exp(-rate * dt));
    }

    private static bool ApproximatelyWhite(Color c) =>
        c.r > 0.995f && c.g > 0.995f && c.b > 0.995f;

    private static void Render(VisualFXFrame frame)
    {
        Camera cam = GalriBexPlayer.MainCamera;
        // With no camera, nothing is drawn and the backend state stays as it was.
        if (cam == null) return;

        // Because of short-circuit evaluation, EnsureReady is not called in OverlayOnly mode.
        bool wantPost = Mode != RenderMode.OverlayOnly && PostProcessFX.EnsureReady(cam);
        // PostProcessOnly never falls back to the overlay. It clears the overlay and applies
        // nothing, but still records AnyActive so a later Deactivate can clear both backends.
        if (Mode == RenderMode.PostProcessOnly && !wantPost)
        {
            OverlayFX.Clear();
            ActiveBackendName = "post-process (unavailable)";
            _backendActive = frame.AnyActive;
            return;
        }

        bool usePost = wantPost;
        // Switching backends clears the one being left, so two backends never show effects at
        // once; _usingPost starts false, so the first post-process frame also clears the overlay.
        if (usePost != _usingPost)
        {
            if (usePost) OverlayFX.Clear();
            else PostProcessFX.Clear();
            _usingPost = usePost;
        }

        if (usePost)
        {
            PostProcessFX.Apply(frame);
            ActiveBackendName = "URP post-process";
        }
        else
        {
            OverlayFX.Apply(frame, cam);
            ActiveBackendName = "overlay fallback";
        }
        _backendActive = frame.AnyActive;
    }
}
