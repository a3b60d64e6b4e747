using System;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    // Measures how fast the rig was moving down when it touched ground again. A hard landing that
    // crosses the safe landing speed becomes damage to both legs, spilling into the pelvis and then
    // the spine for very hard impacts.
    //
    // The safe speed is not fixed: it is interpolated from the unladen value toward a lower one as
    // the loadout grows heavier.
    //
    // Ladders, knockdowns, downed states and the settle window after a scene change suppress the
    // measurement. A failure while reading the rig simply produces no measurement.
    internal static class FallDamageModule
    {
        private const float MinSeverity = 0f;
        /// <summary>
        /// Severity is clamped to 0..2 wherever it is read. At 0 no landing is counted or damaged.
        /// </summary>
        private const float MaxSeverity = 2f;

        // Safe impact speed with no load and at the top of the encumbrance scale.
        private const float UnladenSafeLandingSpeed = 7.0f;
        private const float LadenSafeLandingSpeed = 5.4f;

        // Impact speed at which the landing is treated as fatal, and the chest damage it deals.
        private const float FatalLandingSpeed = 20.0f;
        private const float FatalChestDamage = 140.0f;

        // Converts kinetic energy above the safe-impact speed (0.5·(v² − v0²) joules per kg) into
        // damage. The factor, the shares and the thresholds are tuning values.
        private const float DamagePerJoulePerKg = 2.2f;
        private const float LegShare = 0.45f;
        private const float AbdomenShare = 0.30f;
        private const float AbdomenThreshold = 40.0f;
        private const float ChestShare = 0.25f;
        private const float ChestThreshold = 70.0f;

        // A landing only counts after this many seconds off the ground.
        private const float MinAirborneSeconds = 0.25f;

        // Anything beyond this reading is discarded rather than turned into a fatal landing.
        private const float MaxPlausibleLandingSpeed = 60f;

        // A body falling for `t` seconds cannot have exceeded g·t by much, so an impact past that
        // bound plus tolerance and margin is treated as a corrupt reading rather than a real fall.
        private const float Gravity = 9.81f;
        private const float FreeFallSpeedTolerance = 1.6f;
        private const float FreeFallSpeedMargin = 2f;

        // After a scene load or spawn the velocity can still reflect the old place.
        private const float SettleSeconds = 3f;

        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<bool> _pMatchOnly;
        private static MelonPreferences_Entry<float> _pSeverity;

        internal static bool Enabled = true;
        internal static bool MatchOnly = true;
        internal static float Severity = 1f;

        /// <summary>
        /// A negative value means no airborne phase is being tracked. ResetFall restores it.
        /// </summary>
        private static float _airborneSince = -1f;
        private static float _lastDownSpeed;
        private static float _previousDownSpeed;
        private static float _settleUntil;
        /// <summary>
        /// Once set, Update skips Track until OnSceneReady clears the flag. The warning below is
        /// logged only once per session.
        /// </summary>
        private static bool _grounderUnavailable;
        private static bool _loggedGrounderUnavailable;
        private static int _fallCount;
        private static string _lastFallLine = "No hard landing recorded yet";

        // The first few landings of a session log the ratio of the measured impact to the freefall
        // speed g·t, so the velocity reading can be checked.
        private static int _loggedLandings;
        private const int MaxCalibrationLogs = 8;

        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_FallDamage");
            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            _pMatchOnly = _prefs.CreateEntry("MatchOnly", MatchOnly);
            _pSeverity = _prefs.CreateEntry("Severity", Severity);

            Enabled = _pEnabled.Value;
            MatchOnly = _pMatchOnly.Value;
            // Out-of-range values from the preferences file are clamped here, not rejected.
            Severity = Mathf.Clamp(_pSeverity.Value, MinSeverity, MaxSeverity);

            MelonLogger.Msg(
                $"[FallDamage] Initialized | enabled {Enabled} | match only {MatchOnly} | severity {Severity:0.00}"
            );
        }

        internal static void SavePrefs()
        {
            // Init has not run yet, so there are no entries to write.
            if (_pEnabled == null)
                return;
            _pEnabled.Value = Enabled;
            _pMatchOnly.Value = MatchOnly;
            _pSeverity.Value = Mathf.Clamp(Severity, MinSeverity, MaxSeverity);
            _prefs.SaveToFile();
        }

        internal static bool FallDamageEnabled => Enabled;

        /// <summary>
        /// Turning fall damage off drops any fall being tracked.
        /// </summary>
        internal static void SetFallDamageEnabled(bool enabled)
        {
            Enabled = enabled;
            if (!enabled)
                ResetFall();
            SavePrefs();
        }

        internal static void SetMatchOnly(bool matchOnly)
        {
            MatchOnly = matchOnly;
            SavePrefs();
        }

        internal static void SetSeverity(float severity)
        {
            Severity = Mathf.Clamp(severity, MinSeverity, MaxSeverity);
            SavePrefs();
        }

        internal static void OnSceneReady()
        {
            ResetFall();
            // Readings during the settle window are discarded by ShouldMeasure. A fall that starts
            // inside it is never measured.
            _settleUntil = GalriBexClock.Now + SettleSeconds;
            _grounderUnavailable = false;
        }

        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled)
                ResetFall();
        }

        internal static string GetStatusLine()
        {
            if (!Enabled)
                return "Fall damage disabled";
            if (!MedicalModule.Enabled)
                return "Fall damage needs the medical system enabled";
            if (_grounderUnavailable)
                return "Fall damage inactive: the rig exposes no ground contact";
            if (MatchOnly && !Milsim.MilsimModule.SessionActive)
                return "Fall damage applies during a running milsim game";

            float safe = GetSafeLandingSpeed();
            // Drop height that gives the safe speed, v²/2g. Unladen, 7.0 m/s is about 2.5 m; fully
            // laden, 5.4 m/s is about 1.5 m.
            float safeMetres = (safe * safe) / (2f * Gravity);
            return $"Safe landing up to <b>{safe:0.0} m/s</b> (~{safeMetres:0.0} m) at the current kit "
                + $"| {_fallCount} hard landing(s) | {_lastFallLine}";
        }

        internal static void Update()
        {
            // Every gate resets the fall state. A fall under way when the feature is switched off
            // cannot land once it is switched back on.
            if (
                !GalriBexRuntime.ModEnabled
                || !Enabled
                || !MedicalModule.Enabled
                || _grounderUnavailable
                || (MatchOnly && !Milsim.MilsimModule.SessionActive)
            )
            {
                ResetFall();
                return;
            }

            try
            {
                Track();
            }
            catch (Exception ex)
            {
                // Partial airborne state is discarded so a failed frame cannot be combined with
                // later readings.
                ResetFall();
                PerformanceDiagnostics.Increment("fall.track_failures");
                PerformanceDiagnostics.Trace("fall", "track_failed", ex.Message);
            }
        }

        private static void Track()
        {
            PhysicsRig rig = Player.PhysicsRig;
            // The second test catches a destroyed Unity object that still compares non-null.
            if (rig == null || !rig)
            {
                ResetFall();
                return;
            }

            PhysGrounder grounder = rig.physG;
            if (grounder == null || !grounder)
            {
                _grounderUnavailable = true;
                if (!_loggedGrounderUnavailable)
                {
                    _loggedGrounderUnavailable = true;
                    MelonLogger.Warning("[FallDamage] PhysicsRig exposes no PhysGrounder; fall damage disabled");
                }
                ResetFall();
                return;
            }

            if (!ShouldMeasure(rig))
            {
                ResetFall();
                return;
            }

            // Unity's Y axis points up, so a downward fall is a negative Y component and the downward
            // speed is its magnitude.
            float downSpeed = Mathf.Max(0f, -rig.wholeBodyVelocity.y);
            // An implausible reading cancels the whole fall, not just this frame.
            if (downSpeed > MaxPlausibleLandingSpeed)
            {
                ResetFall();
                return;
            }

            bool grounded = grounder.isGrounded;
            if (!grounded)
            {
                // Only the first airborne frame sets the start time.
                if (_airborneSince < 0f)
                    _airborneSince = GalriBexClock.Now;
                // The last two airborne readings are kept. The reading taken on the grounded frame
                // itself is never used as the impact.
                _previousDownSpeed = _lastDownSpeed;
                _lastDownSpeed = downSpeed;
                return;
            }

            // Grounded with no tracked airborne phase means there is nothing to land.
            if (_airborneSince < 0f)
                return;

            float airborne = GalriBexClock.Now - _airborneSince;

            // The faster of the last two airborne readings is taken as the impact speed.
            float impact = Mathf.Max(_previousDownSpeed, _lastDownSpeed);
            // Reset before the duration check so a short hop is consumed too and does not carry
            // into the next fall.
            ResetFall();

            if (airborne < MinAirborneSeconds)
                return;

            ApplyLanding(impact, airborne);
        }

        private static bool ShouldMeasure(PhysicsRig rig)
        {
            if (GalriBexClock.Now < _settleUntil)
                return false;

            MedicalState state = MedicalModule.LocalProfile.State;
            if (
                state == MedicalState.Incapacitated
                || state == MedicalState.Dead
                || state == MedicalState.Respawning
            )
                return false;

            // A knockdown moves the rig under script control, which would read as a fall.
            if (ExplosionModule.KnockdownActive)
                return false;

            // Climbing a ladder is a legitimate loss of ground.
            if (rig.onLadder > 0)
                return false;

            return true;
        }

        // The speed above which a landing counts as a hard landing, interpolated by how encumbered
        // the loadout is. With the loadout subsystem off this stays at the unladen speed.
        private static float GetSafeLandingSpeed()
        {
            // Example: encumbrance 0.5 gives a safe speed of 7.0 + (5.4 − 7.0)·0.5 = 6.2 m/s.
            float encumbrance = LoadoutWeightModule.Enabled && LoadoutWeightModule.Active
                ? Mathf.Clamp01(LoadoutWeightModule.Encumbrance01)
                : 0f;
            return Mathf.Lerp(UnladenSafeLandingSpeed, LadenSafeLandingSpeed, encumbrance);
        }

        private static void ApplyLanding(float impact, float airborneSeconds)
        {
            float safe = GetSafeLandingSpeed();
            float impactMetres = (impact * impact) / (2f * Gravity);
            PerformanceDiagnostics.Gauge("fall.last_impact_speed", impact);

            // What fraction of freefall the reading implies, logged for the first few landings.
            float freefall = Gravity * airborneSeconds;
            if (_loggedLandings < MaxCalibrationLogs)
            {
                _loggedLandings++;
                // Guards the division for near-zero airborne time.
                float ratio = freefall > 0.01f ? impact / freefall : 0f;
                MelonLogger.Msg(
                    $"[FallDamage] Landing check | impact {impact:0.00} m/s"
                    + $" | airborne {airborneSeconds:0.00}s | g*t {freefall:0.00} | ratio {ratio:0.00} (expect 0.40-1.10)"
                );
            }

            // A reading faster than gravity allows for the time spent airborne is dropped rather than
            // turned into a medical event.
            if (impact > freefall * FreeFallSpeedTolerance + FreeFallSpeedMargin)
            {
                // Example: 0.5 s airborne gives g·t = 4.9 m/s and a bound of 4.9·1.6 + 2 ≈ 9.85
                // m/s. Faster readings end here.
                PerformanceDiagnostics.Increment("fall.rejected_impossible");
                PerformanceDiagnostics.Trace(
                    "fall",
                    "rejected_impossible",
                    $"{impact:0.00} m/s after {airborneSeconds:0.00}s exceeds gravity"
                );
                return;
            }

            // A landing at or below the safe speed is neither counted nor damaged.
            if (impact <= safe)
                return;

            float scale = Mathf.Clamp(Severity, MinSeverity, MaxSeverity);
            if (scale <= 0.001f)
                return;

            // This counts every landing past the safe speed, including those whose damage falls
            // below 1 further down.
            _fallCount++;

            // A fatal landing ignores severity and load. It always sends 140 to the chest, though
            // a severity of 0 still blocks it above.
            if (impact >= FatalLandingSpeed)
            {
                _lastFallLine = $"fatal landing at {impact:0.0} m/s (~{impactMetres:0.0} m)";
                Report(impact, airborneSeconds, FatalChestDamage, true);
                Send(MedicalBodyRegion.Chest, impact, FatalChestDamage, "fatal");
                return;
            }

            // Energy above the safe speed, per kilogram of rig mass.
            float excess = 0.5f * (impact * impact - safe * safe);

            // A heavier loadout scales the damage, capped at double.
            float mass = LoadoutWeightModule.Enabled && LoadoutWeightModule.Active
                ? Mathf.Clamp(LoadoutWeightModule.MassFactor, 1f, 2f)
                : 1f;

            // Example: impact 10, safe 7, mass 1, severity 1. Excess is 0.5·(100 − 49) = 25.5, and
            // total damage is 25.5·2.2 = 56.1.
            float totalDamage = excess * DamagePerJoulePerKg * mass * scale;
            if (totalDamage < 1f)
                return;

            _lastFallLine = $"{impact:0.0} m/s (~{impactMetres:0.0} m) for {totalDamage:0} damage";
            Report(impact, airborneSeconds, totalDamage, false);

            // Each leg gets 45%, so the legs take 90% between them. Pelvis and spine damage come
            // on top, so the total sent can exceed totalDamage. In the example, each leg gets
            // 25.2.
            float legDamage = totalDamage * LegShare;
            Send(MedicalBodyRegion.LeftLeg, impact, legDamage, "left leg");
            Send(MedicalBodyRegion.RightLeg, impact, legDamage, "right leg");

            // Only damage past 40 spills into the pelvis. In the example, (56.1 − 40)·0.3 = 4.8.
            // The spine needs more than 70, so it gets nothing there.
            float pelvis = Mathf.Max(0f, totalDamage - AbdomenThreshold) * AbdomenShare;
            if (pelvis >= 1f)
                Send(MedicalBodyRegion.Abdomen, impact, pelvis, "pelvis");

            float spine = Mathf.Max(0f, totalDamage - ChestThreshold) * ChestShare;
            if (spine >= 1f)
                Send(MedicalBodyRegion.Chest, impact, spine, "spine");
        }

        private static void Send(MedicalBodyRegion region, float impact, float damage, string detail)
        {
            // Every packet's damage is clamped to 0..140, the fatal chest value.
            MedicalModule.ApplyDamage(
                new MedicalDamagePacket(
                    region,
                    impact,
                    Mathf.Clamp(damage, 0f, FatalChestDamage),
                    "Hard landing",
                    "Fall",
                    false,
                    $"channel=fall; impact={impact:0.00}m/s; part={detail}",
                    GalriBexWeaponType.Unknown
                )
            );
        }

        private static void Report(float impact, float airborneSeconds, float damage, bool fatal)
        {
            MelonLogger.Msg(
                $"[FallDamage] Landed at {impact:0.00} m/s after {airborneSeconds:0.00}s"
                + $" | {(fatal ? "fatal" : $"{damage:0} damage")}"
                + $" | kit {LoadoutWeightModule.CurrentMassKg:0.0} kg"
            );
            DiagnosticsTelemetry.Event(
                "medical",
                "fall_damage",
                fatal ? "warn" : "info",
                $"{impact:0.0} m/s | {(fatal ? "fatal" : $"{damage:0} damage")} | {airborneSeconds:0.00}s airborne | {LoadoutWeightModule.CurrentMassKg:0.0} kg"
            );
            PerformanceDiagnostics.Increment("fall.landings");
        }

        private static void ResetFall()
        {
            // Clears the airborne start and both speed readings.
            _airborneSince = -1f;
            _lastDownSpeed = 0f;
            _previousDownSpeed = 0f;
        }
    }
}
