/*
 * Keeps BONELAB slow motion off and Unity time at normal speed while both Enabled and the runtime
 * mod switch are on; otherwise it turns the game's slow-motion flag back on. Init records the
 * physics step and applies, OnSceneReady re-applies, and Update re-applies whenever the clock
 * reaches _nextAssertAt.
 */
using System;
using MelonLoader;
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace DalvoRo.Modules.Medical;

/// <summary>
/// Disables BONELAB's slow-motion effect while this modding hub operates.
/// </summary>
internal static class SlowMotionSuppressor
{
    /// <summary>
    /// With a zero interval, every Update call re-asserts.
    /// </summary>
    private const float ReassertIntervalSeconds = 0f;

    private static float _nextAssertAt;
    private static bool _loggedOnce;
    private static bool _marrowWarningLogged;

    internal static void Init()
    {
        _nextAssertAt = 0f;
        _loggedOnce = false;
        _marrowWarningLogged = false;
        // Baseline physics step restored later; readings of 0.001 or less fall back to 0.02.
        _normalFixedDeltaTime = UnityEngine.Time.fixedDeltaTime > 0.001f
            ? UnityEngine.Time.fixedDeltaTime
            : 0.02f;
        Apply("init");
    }

    internal static void OnSceneReady()
    {
        // Reset the timer so the very next Update() re-asserts immediately
        // rather than waiting out a leftover interval from the previous scene.
        _nextAssertAt = 0f;
        Apply("scene ready");
    }

    internal static void Update()
    {
        if (GalriBexClock.Now < _nextAssertAt)
            return;

        _nextAssertAt = GalriBexClock.Now + ReassertIntervalSeconds;
        Apply(null);
    }

    private static void Apply(string reason)
    {
        // When disabled, only the game flag is restored; time scale and physics step are left as
        // they are.
        if (!Enabled || !GalriBexRuntime.ModEnabled)
        {
            TrySetBonelabSlowMotion(true);
            return;
        }

        try
        {
            TrySetBonelabSlowMotion(false);
            ForceUnityTimeNormal();
            // The success message is logged once per Init.
            if (!_loggedOnce)
            {
                _loggedOnce = true;
                MelonLogger.Msg("[SlowMotion] BONELAB slow motion disabled; the button is free for the Medical Quick Menu");
                Diagnostics.DiagnosticsTelemetry.Event("medical", "slowmo_disabled", "info", reason ?? "re-asserted");
            }
        }
        catch (Exception ex)
        {
            // Even when the game flag fails, Unity time is still forced back to normal.
            ForceUnityTimeNormal();
            Diagnostics.DiagnosticsTelemetry.Event("medical", "slowmo_disable_failed", "warning", ex.Message);
            MelonLogger.Warning("[SlowMotion] Could not disable slow motion: " + ex.Message);
        }
    }

    private static void TrySetBonelabSlowMotion(bool allowed)
    {
        try
        {
            // The flag is written only when it differs, avoiding repeated writes on each
            // re-assert.
            if (TimeManager.slowMoEnabled != allowed)
                TimeManager.slowMoEnabled = allowed;
        }
        catch (Exception ex)
        {
            // Failure is reported once per Init; later failures are silent.
            if (_marrowWarningLogged)
                return;
            _marrowWarningLogged = true;
            Diagnostics.DiagnosticsTelemetry.Event("medical", "slowmo_marrow_toggle_failed", "warning", ex.Message);
            MelonLogger.Warning("[SlowMotion] BONELAB slow-motion flag unavailable; forcing Unity time directly: " + ex.Message);
        }
    }

    private static void ForceUnityTimeNormal()
    {
        try
        {
            // Approximately avoids rewriting values that already match within float tolerance.
            if (!UnityEngine.Mathf.Approximately(UnityEngine.Time.timeScale, 1f))
                UnityEngine.Time.timeScale = 1f;
            if (_normalFixedDeltaTime > 0.001f && !UnityEngine.Mathf.Approximately(
                    UnityEngine.Time.fixedDeltaTime,
                    _normalFixedDeltaTime))
            {
                UnityEngine.Time.fixedDeltaTime = _normalFixedDeltaTime;
            }
        }
        catch
        {
        }
    }
    /// <summary>
    /// Read on every Apply, so a change takes effect on the next Update call.
    /// </summary>
    internal static bool Enabled = true;

    private static float _normalFixedDeltaTime = 0.02f;
}
