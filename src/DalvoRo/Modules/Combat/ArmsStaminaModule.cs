/*
 * Models how tired the local player's arms get from holding a gun up, and turns that tiredness
 * into small hand offsets. Each Update first checks the mod, rig, match, seat and medical state.
 * It then finds the held gun, scores how aimed it looks, and debounces that score into an ADS-like
 * flag. While the flag is on, stamina drains at a rate scaled by weapon class, Strength and
 * environmental support; otherwise it recovers after a short delay. Support comes from periodic
 * sphere casts and overlaps around points in a cached per-weapon profile, filtered by dwell timers
 * and smoothed. ApplyLocalArmFatigueModifier later reads the published static values to add sway
 * and tremor to each hand's target pose.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Medical;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using UnityEngine;

namespace DalvoRo.Modules.Combat;

/// <summary>
/// All state is static, so there is one shared model for the local player. Init must run before the
/// preference methods, because they dereference the entries it creates. Update must run once per
/// frame before ApplyLocalArmFatigueModifier, which only reads the State, fatigue, support and
/// current-weapon values that Update leaves behind.
/// </summary>
internal static class ArmsStaminaModule
{
    /// <summary>
    /// PublishDiagnostics sends State as its integer value, Off = 0 through VehicleOrSeated = 9.
    /// Reordering or inserting members changes what the "arms_stamina.state" gauge means. Only
    /// Aiming from ResolveGateState lets a frame go on to resolve a weapon; Fatigued and Exhausted
    /// are set only from stamina levels during ADS.
    /// </summary>
    internal enum ArmsStaminaState
    {
        Off,
        WaitingForRig,
        OutOfMatch,
        NoWeapon,
        WeaponLowered,
        Aiming,
        Fatigued,
        Exhausted,
        MedicalBlocked,
        VehicleOrSeated
    }

    /// <summary>
    /// None is 0, so a default SupportCandidate means "no support". PublishDiagnostics also sends
    /// this value as an integer.
    /// </summary>
    internal enum EnvironmentalSupportType
    {
        None,
        Braced,
        Rested
    }

    /// <summary>
    /// MigrateTuningPrefs compares the stored "ModelVersion" entry with this constant. Raising it
    /// makes the next Init overwrite the stored drain and fatigue coefficients once with the
    /// defaults written in this class.
    /// </summary>
    internal const int ModelVersion = 4;

    /// <summary>
    /// Enabled and Strength are the live values read by Update and the hand modifier. Strength
    /// multiplies both the drain rate and the rendered fatigue effect, and every setter clamps it
    /// to MinStrength..MaxStrength.
    /// </summary>
    internal static bool Enabled = false;
    internal static float Strength = 1f;

    internal const float MinStrength = 0.5f;
    internal const float MaxStrength = 1.5f;

    /// <summary>
    /// Both scalars are reached only at Support01 = 1 and are blended linearly from 1. For example,
    /// Support01 = 0.5 gives a drain scalar of 0.7 and a stability scalar of 0.625.
    /// </summary>
    private const float FullyRestedDrainScalar = 0.4f;
    private const float FullyRestedStabilityScalar = 0.25f;

    /// <summary>
    /// Every probe score below this value counts as no support. SetSupportTarget turns such a
    /// target into None, and SmoothSupport reports None while the smoothed value is still under it.
    /// </summary>
    private const float MinimumSupportScore = 0.18f;
    /// <summary>
    /// Multiplies every Braced score, so a brace with the same closeness and surface terms as a
    /// rest ends up about 22% lower.
    /// </summary>
    private const float SideBraceScale = 0.78f;

    /// <summary>
    /// While entering ADS, dips of the aim score below the enter threshold that last no longer than
    /// this do not restart the entry dwell timer.
    /// </summary>
    private const float AdsCandidateGrace = 0.22f;

    // Fatigue has a separate, deliberately conservative output allowance.
    // Normal breathing and shooting recoil remain unmodified.
    private const float MaxFatiguePositionOffsetMeters = 0.035f;
    /// <summary>
    /// Sets the ceiling for rotationAmplitude. The pitch term can reach this value, yaw can reach
    /// 0.65 of it and roll 0.34 of it.
    /// </summary>
    private const float MaxFatigueRotationDegrees = 3.5f;
    /// <summary>
    /// Sizes both reusable hit buffers. Any hits past 16 in one cast or overlap are not seen.
    /// </summary>
    private const int MaxProbeHits = 16;
    /// <summary>
    /// A hit keeps its full effect for the first 2.35 s and then fades over the last 0.65 s of the
    /// 3 s window. The peak lies between the min and max effect, depending on damage.
    /// </summary>
    private const float HitFatigueDurationSeconds = 3.0f;
    private const float HitFatigueFadeSeconds = 0.65f;
    private const float HitFatigueMinEffect = 0.14f;
    private const float HitFatigueMaxEffect = 0.32f;
    /// <summary>
    /// Fatigue below 0.18 (stamina above 0.82) gives an effect of exactly zero in
    /// CalculateFatigueEffect.
    /// </summary>
    private const float FatigueEffectOnset = 0.18f;
    /// <summary>
    /// Stays null until Init runs; SavePrefs returns early while it is null.
    /// </summary>
    private static MelonPreferences_Category? _prefs;
    private static MelonPreferences_Entry<bool>? _pEnabled;
    private static MelonPreferences_Entry<float>? _pStrength;

    // Internal coefficients used by the constant-rate drain formula, the
    // support probing and the ADS inference.
    private static MelonPreferences_Entry<float>? _pBaseDrainPerSecond;
    private static MelonPreferences_Entry<float>? _pRecoveryRate;
    private static MelonPreferences_Entry<float>? _pRaisedRecoveryRate;
    private static MelonPreferences_Entry<float>? _pRecoveryDelaySeconds;
    private static MelonPreferences_Entry<float>? _pMinimumFatigueEffect;
    private static MelonPreferences_Entry<float>? _pFatigueSwayStrength;
    private static MelonPreferences_Entry<float>? _pTremorStrength;
    private static MelonPreferences_Entry<float>? _pDownwardTendency;
    private static MelonPreferences_Entry<float>? _pSupportProbeRange;
    private static MelonPreferences_Entry<float>? _pSupportEnterDwell;
    private static MelonPreferences_Entry<float>? _pSupportExitGrace;
    private static MelonPreferences_Entry<float>? _pSupportScanHz;
    private static MelonPreferences_Entry<float>? _pAdsEnterThreshold;
    private static MelonPreferences_Entry<float>? _pAdsExitThreshold;
    private static MelonPreferences_Entry<float>? _pAdsEnterDwell;
    private static MelonPreferences_Entry<float>? _pAdsExitDwell;
    /// <summary>
    /// This entry defaults to 0 rather than ModelVersion. A preferences file without it therefore
    /// goes through migration on the first Init, which writes the current defaults and saves the
    /// file.
    /// </summary>
    private static MelonPreferences_Entry<int>? _pModelVersion;

    /// <summary>
    /// These are the published outputs read by other systems and by the status line. Fatigue01 is
    /// always recomputed as 1 - ArmStamina01 after stamina changes, and FatigueEffect01 is the
    /// smoothstep curve of Fatigue01. Stamina starts full.
    /// </summary>
    internal static float Fatigue01 { get; private set; }
    internal static float FatigueEffect01 { get; private set; }
    internal static float AimScore01 { get; private set; }
    internal static float ArmStamina01 { get; private set; } = 1f;
    internal static bool AdsLikeState { get; private set; }
    internal static float Support01 { get; private set; }
    internal static EnvironmentalSupportType SupportType { get; private set; }
    internal static float DrainScalar { get; private set; } = 1f;
    internal static float StabilityScalar { get; private set; } = 1f;
    internal static float WeaponLoadMultiplier { get; private set; } = 1f;
    internal static GalriBexWeaponType ActiveWeaponType { get; private set; } = GalriBexWeaponType.Unknown;
    /// <summary>
    /// Before the first Init or Update, this starts as Off with the "disabled" status text.
    /// </summary>
    internal static ArmsStaminaState State { get; private set; } = ArmsStaminaState.Off;
    internal static string StatusLine { get; private set; } = "Arms stamina disabled";

    // Constant-rate drain is calculated in this module rather than in the
    // weapon classifier. The value below is the starting point for in-game
    // iteration, not an authored balance conclusion. Stamina falls linearly
    // while aiming and recovers once the configured delay since the last
    // aim has passed.
    internal static float BaseDrainPerSecond = 0.075f; // 0 to 1 in ~13.3s at WeaponLoad 1.0.
    /// <summary>
    /// Applies when no gun is raised. At 0.22 per second, empty arms refill in about 4.5 s once the
    /// recovery delay has passed.
    /// </summary>
    internal static float RecoveryRate = 0.22f; // per second when the weapon is not raised.
    /// <summary>
    /// Applies when a gun is held but not in the ADS-like state. At 0.09 per second a full refill
    /// takes about 11.1 s.
    /// </summary>
    internal static float RaisedRecoveryRate = 0.09f;
    /// <summary>
    /// Recovery of either kind waits until this long after the last frame that drained stamina,
    /// measured from _lastAdsAt.
    /// </summary>
    internal static float RecoveryDelaySeconds = 0.25f;

    // Fatigue is classic learned weapon sway plus muscle weakness:
    // amplitude and correction scale rise with arm fatigue, but the basic
    // motion pattern is not replaced by an unrelated shake.
    internal static float MinimumFatigueEffect = 0.04f;
    internal static float FatigueSwayStrength = 0.58f;
    internal static float TremorStrength = 0.16f;
    /// <summary>
    /// Subtracted from the vertical hand offset as DownwardTendency * effect * 0.12, which is
    /// reduced for two hands. At 0.055 and effect 1 with one hand, the pull is 6.6 mm.
    /// </summary>
    internal static float DownwardTendency = 0.055f;

    // Rest is intentionally dwell-based.
    internal static float SupportProbeRange = 0.055f;
    /// <summary>
    /// Raw probe results of one type must hold for SupportEnterDwell seconds before they become the
    /// target. The target is cleared only after no qualifying result for more than SupportExitGrace
    /// seconds. At 20 Hz a probe runs every 0.05 s.
    /// </summary>
    internal static float SupportEnterDwell = 0.14f;
    internal static float SupportExitGrace = 0.18f;
    internal static float SupportScanHz = 20f;

    // ADS is inferred from direction, sustained gun height, and bracing.
    internal static float AdsEnterThreshold = 0.72f;
    /// <summary>
    /// The exit threshold sits below the enter threshold, so a score drifting between them keeps
    /// whichever state is current. LoadPrefs keeps exit at least 0.02 under enter.
    /// </summary>
    internal static float AdsExitThreshold = 0.55f;
    internal static float AdsEnterDwell = 0.14f;
    internal static float AdsExitDwell = 0.12f;

    /// <summary>
    /// Filled once by CacheAimTransformMembers during Init. ResolveAimTransform walks the fields
    /// first and then the properties, in list order, and takes the first live Transform it finds.
    /// </summary>
    private static readonly List<System.Reflection.FieldInfo> AimTransformFields = new();
    private static readonly List<System.Reflection.PropertyInfo> AimTransformProperties = new();
    /// <summary>
    /// Both Il2Cpp buffers are shared by every probe in this class. A probe must finish reading its
    /// hits before the next cast reuses the buffer.
    /// </summary>
    private static readonly Il2CppReferenceArray<Collider> _overlapHits = new(MaxProbeHits);
    private static readonly Il2CppStructArray<RaycastHit> _sphereHits = new(MaxProbeHits);
    /// <summary>
    /// Holds the weapon chosen by the last Update that found one, and becomes default whenever
    /// recovery runs with no raised weapon. HandOwnsCurrentWeapon compares each hand's held root
    /// against it.
    /// </summary>
    private static HeldWeapon _current;
    /// <summary>
    /// Timestamps from GalriBexClock.Now. -1 means an unset start time, and -999 means a last-seen
    /// time far enough back that any grace or delay check has already passed.
    /// </summary>
    private static float _adsCandidateSince = -1f;
    private static float _adsExitCandidateSince = -1f;
    private static float _lastAdsCandidateAt = -999f;
    private static float _lastAdsAt = -999f;
    private static float _lastNonAdsAt;
    /// <summary>
    /// Set on every MedicalBlocked frame. It is cleared, and stamina is refilled, on the first
    /// frame the gate returns Aiming again.
    /// </summary>
    private static bool _resetStaminaAfterMedicalBlock;
    /// <summary>
    /// Expiry time and peak effect of the current hit-fatigue window. -1 means no window is active,
    /// and ResolveHitFatigueEffect clears both once the window has ended.
    /// </summary>
    private static float _hitFatigueUntil = -1f;
    private static float _hitFatigueEffect01;
    /// <summary>
    /// Cached geometry for the current gun. GetOrResolveSupportProfile rebuilds it when the root or
    /// the Gun reference changes.
    /// </summary>
    private static WeaponSupportProfile? _supportProfile;
    private static float _nextSupportScanAt;
    /// <summary>
    /// The _target values are the debounced support goal that SmoothSupport moves toward. The _raw
    /// values track the type and timing of the latest probe results for the dwell logic.
    /// </summary>
    private static float _targetSupport01;
    private static EnvironmentalSupportType _targetSupportType;
    private static EnvironmentalSupportType _rawSupportType;
    private static float _rawSupportSince;
    private static float _lastRawSupportAt = -999f;
    /// <summary>
    /// Holds the support point from the previous probe, used to estimate weapon speed. It is
    /// cleared when support stops being probed or the profile is rebuilt, so the next probe counts
    /// as stationary.
    /// </summary>
    private static Vector3 _lastProbePoint;
    private static bool _hasLastProbePoint;
    /// <summary>
    /// Fatigue band 0..5 from the last UpdateStatus. Starting at -1 makes the first status update
    /// count as a band change.
    /// </summary>
    private static int _lastLoggedBand = -1;
    private static EnvironmentalSupportType _lastReportedSupportType;

    /// <summary>
    /// Each entry is created with the field's current value as its default. Migration runs before
    /// LoadPrefs so that migrated values are the ones loaded. The reflection cache must exist
    /// before any aim score is calculated. The final reset starts with full stamina and a state
    /// that matches Enabled.
    /// </summary>
    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_ArmsStamina");
        _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
        _pStrength = _prefs.CreateEntry("Strength", Strength);

        _pBaseDrainPerSecond = _prefs.CreateEntry("BaseDrainPerSecond", BaseDrainPerSecond);
        _pRecoveryRate = _prefs.CreateEntry("RecoveryRate", RecoveryRate);
        _pRaisedRecoveryRate = _prefs.CreateEntry("RaisedRecoveryRate", RaisedRecoveryRate);
        _pRecoveryDelaySeconds = _prefs.CreateEntry("RecoveryDelaySeconds", RecoveryDelaySeconds);
        _pMinimumFatigueEffect = _prefs.CreateEntry("MinimumFatigueEffect", MinimumFatigueEffect);
        _pFatigueSwayStrength = _prefs.CreateEntry("FatigueSwayStrength", FatigueSwayStrength);
        _pTremorStrength = _prefs.CreateEntry("TremorStrength", TremorStrength);
        _pDownwardTendency = _prefs.CreateEntry("DownwardTendency", DownwardTendency);
        _pSupportProbeRange = _prefs.CreateEntry("SupportProbeRange", SupportProbeRange);
        _pSupportEnterDwell = _prefs.CreateEntry("SupportEnterDwell", SupportEnterDwell);
        _pSupportExitGrace = _prefs.CreateEntry("SupportExitGrace", SupportExitGrace);
        _pSupportScanHz = _prefs.CreateEntry("SupportScanHz", SupportScanHz);
        _pAdsEnterThreshold = _prefs.CreateEntry("AdsEnterThreshold", AdsEnterThreshold);
        _pAdsExitThreshold = _prefs.CreateEntry("AdsExitThreshold", AdsExitThreshold);
        _pAdsEnterDwell = _prefs.CreateEntry("AdsEnterDwell", AdsEnterDwell);
        _pAdsExitDwell = _prefs.CreateEntry("AdsExitDwell", AdsExitDwell);
        _pModelVersion = _prefs.CreateEntry("ModelVersion", 0);

        MigrateTuningPrefs();
        LoadPrefs();
        CacheAimTransformMembers();
        WeaponHandlingDynamicsModule.TryRegisterHandlingHook("arms_stamina");
        ResetRuntime(restoreRested: true);

        MelonLogger.Msg($"[ArmsStamina] Initialized | enabled {Enabled} | strength x{Strength:0.00}");
    }

    /// <summary>
    /// Returns at once if the stored version is current. Otherwise only the drain, recovery and
    /// fatigue entries are overwritten; Enabled, Strength and the support and ADS entries keep
    /// their stored values. The file is saved right away so migration happens once.
    /// </summary>
    private static void MigrateTuningPrefs()
    {
        if (_pModelVersion?.Value >= ModelVersion) return;

        int previousModelVersion = _pModelVersion?.Value ?? 0;

        // Keep the bounded Strength preference, but move the drain and
        // fatigue knobs to the model-v4 default.
        _pBaseDrainPerSecond!.Value = BaseDrainPerSecond;
        _pRecoveryRate!.Value = RecoveryRate;
        _pRaisedRecoveryRate!.Value = RaisedRecoveryRate;
        _pRecoveryDelaySeconds!.Value = RecoveryDelaySeconds;
        _pMinimumFatigueEffect!.Value = MinimumFatigueEffect;
        _pFatigueSwayStrength!.Value = FatigueSwayStrength;
        _pTremorStrength!.Value = TremorStrength;
        _pDownwardTendency!.Value = DownwardTendency;
        _pModelVersion!.Value = ModelVersion;
        _prefs!.SaveToFile(false);

        MelonLogger.Msg($"[ArmsStamina] Migrated tuning from model v{previousModelVersion} to v{ModelVersion}");
    }

    /// <summary>
    /// Only Strength is clamped in the live field; the other coefficients are clamped only in the
    /// stored copies. The live fields keep whatever was assigned until LoadPrefs runs again.
    /// LoadPrefs applies its own ranges, which are narrower for the two ADS thresholds than the
    /// Clamp01 used here.
    /// </summary>
    internal static void SavePrefs()
    {
        if (_prefs == null) return;

        _pEnabled!.Value = Enabled;
        Strength = Mathf.Clamp(Strength, MinStrength, MaxStrength);
        _pStrength!.Value = Strength;

        // Every coefficient is clamped to its supported range before saving.
        _pBaseDrainPerSecond!.Value = Mathf.Clamp(BaseDrainPerSecond, 0f, 0.18f);
        _pRecoveryRate!.Value = Mathf.Clamp(RecoveryRate, 0.02f, 0.35f);
        _pRaisedRecoveryRate!.Value = Mathf.Clamp(RaisedRecoveryRate, 0.01f, 0.18f);
        _pRecoveryDelaySeconds!.Value = Mathf.Clamp(RecoveryDelaySeconds, 0f, 1.2f);
        _pMinimumFatigueEffect!.Value = Mathf.Clamp01(MinimumFatigueEffect);
        _pFatigueSwayStrength!.Value = Mathf.Clamp(FatigueSwayStrength, 0f, 2f);
        _pTremorStrength!.Value = Mathf.Clamp(TremorStrength, 0f, 0.75f);
        _pDownwardTendency!.Value = Mathf.Clamp(DownwardTendency, 0f, 0.2f);
        _pSupportProbeRange!.Value = Mathf.Clamp(SupportProbeRange, 0.015f, 0.09f);
        _pSupportEnterDwell!.Value = Mathf.Clamp(SupportEnterDwell, 0.05f, 0.4f);
        _pSupportExitGrace!.Value = Mathf.Clamp(SupportExitGrace, 0.05f, 0.5f);
        _pSupportScanHz!.Value = Mathf.Clamp(SupportScanHz, 5f, 30f);
        _pAdsEnterThreshold!.Value = Mathf.Clamp01(AdsEnterThreshold);
        _pAdsExitThreshold!.Value = Mathf.Clamp01(AdsExitThreshold);
        _pAdsEnterDwell!.Value = Mathf.Clamp(AdsEnterDwell, 0.05f, 0.4f);
        _pAdsExitDwell!.Value = Mathf.Clamp(AdsExitDwell, 0.05f, 0.4f);
        _pModelVersion!.Value = ModelVersion;
        _prefs.SaveToFile(false);
        // Disabling through SavePrefs also refills stamina and clears all runtime tracking, so
        // re-enabling starts fresh.
        if (!Enabled) ResetRuntime(restoreRested: true);
    }

    /// <summary>
    /// Persists the change at once through SavePrefs, which also resets runtime state when the
    /// value is false.
    /// </summary>
    internal static void SetEnabled(bool value)
    {
        Enabled = value;
        SavePrefs();
        if (!Enabled) ResetRuntime(restoreRested: true);
    }

    internal static void SetStrength(float value)
    {
        Strength = Mathf.Clamp(value, MinStrength, MaxStrength);
        SavePrefs();
    }

    /// <summary>
    /// Changes the live values without writing preferences, so a session rule does not overwrite
    /// the player's saved settings. RestoreLocalRule reloads those saved settings afterwards.
    /// </summary>
    internal static void ApplySessionRule(bool enabled, float strength)
    {
        Enabled = enabled;
        Strength = Mathf.Clamp(strength, MinStrength, MaxStrength);
        if (!Enabled) ResetRuntime(restoreRested: true);
    }

    /// <summary>
    /// Severity maps damage linearly from 4 to 70. Damage of 4 or less gives 0.14, damage of 37
    /// gives 0.23, and 70 or more gives 0.32. A weaker hit never lowers a stronger peak still in
    /// effect, but every hit restarts the full 3 s window.
    /// </summary>
    internal static void TriggerHitFatigue(float normalizedDamage)
    {
        if (!GalriBexRuntime.ModEnabled || !Enabled) return;

        float severity = Mathf.InverseLerp(4f, 70f, Mathf.Max(0f, normalizedDamage));
        _hitFatigueEffect01 = Mathf.Max(
            _hitFatigueEffect01,
            Mathf.Lerp(HitFatigueMinEffect, HitFatigueMaxEffect, severity));
        _hitFatigueUntil = GalriBexClock.Now + HitFatigueDurationSeconds;
        PerformanceDiagnostics.Increment("arms_stamina.hit_fatigue");
    }

    /// <summary>
    /// Reloads the saved settings. Stamina is refilled only if the restored rule is disabled; if it
    /// stays enabled, the current stamina carries over and only the tracking state is reset.
    /// </summary>
    internal static void RestoreLocalRule()
    {
        LoadPrefs();
        ResetRuntime(restoreRested: !Enabled);
    }

    internal static void OnRuntimeSettingsChanged()
    {
        ResetRuntime(restoreRested: true);
    }

    internal static void OnSceneReady()
    {
        ResetRuntime(restoreRested: true);
    }

    /// <summary>
    /// Runs the frame's model in a fixed order: gate, weapon resolution, aim score, ADS debounce,
    /// support, drain or recovery, fatigue effect, status and diagnostics. When disabled, every
    /// frame resets the runtime state to full stamina.
    /// </summary>
    internal static void Update()
    {
        if (!Enabled)
        {
            ResetRuntime(restoreRested: true);
            return;
        }

        ArmsStaminaState gate = ResolveGateState(out PhysicsRig? physicsRig, out RigManager? rig);
        if (gate != ArmsStaminaState.Aiming)
        {
            State = gate;
            // Only Off and WaitingForRig wipe stamina. OutOfMatch, VehicleOrSeated and
            // MedicalBlocked keep the current value and let it recover at the lowered rate.
            bool resetInput = gate is ArmsStaminaState.Off or ArmsStaminaState.WaitingForRig;
            if (gate == ArmsStaminaState.MedicalBlocked) _resetStaminaAfterMedicalBlock = true;
            UpdateNonAimingRecovery(weaponRaised: false, hardReset: resetInput);
            // Passing hasWeapon false clears the support target and probe history, so stale
            // support cannot carry into the next aim.
            UpdateEnvironmentalSupport(hasWeapon: false, weapon: default, aiming: false);
            UpdateStatus(false);
            PublishDiagnostics();
            return;
        }

        // After an exercise-medic recovery, the player should not arrive
        // visibly depleted.
        if (_resetStaminaAfterMedicalBlock)
        {
            ArmStamina01 = 1f;
            _resetStaminaAfterMedicalBlock = false;
        }

        // Resolving the weapon and scoring the aim happen before the ADS debounce, because
        // UpdateAdsState reads AimScore01 from this frame.
        bool hasWeapon = TryResolveHeldWeapon(physicsRig, out HeldWeapon weapon);
        _current = weapon;
        ActiveWeaponType = hasWeapon ? weapon.Type : GalriBexWeaponType.Unknown;
        AimScore01 = hasWeapon ? CalculateAimScore(weapon) : 0f;
        UpdateAdsState(hasWeapon);

        if (!hasWeapon)
        {
            State = ArmsStaminaState.NoWeapon;
            UpdateNonAimingRecovery(weaponRaised: false, hardReset: false);
            UpdateEnvironmentalSupport(hasWeapon: false, weapon: default, aiming: false);
            UpdateStatus(false);
            PublishDiagnostics();
            return;
        }

        // Support is probed only while the debounced ADS flag is on. A raised but lowered weapon
        // gets its support cleared and smoothed back toward zero.
        UpdateEnvironmentalSupport(hasWeapon: true, weapon, AdsLikeState);

        // Limiting the step to 0.05 s caps the drain from a single long frame hitch at 0.05 s
        // worth.
        float dt = Mathf.Clamp(GalriBexClock.Delta, 0f, 0.05f);
        if (AdsLikeState)
        {
            WeaponLoadMultiplier = GetWeaponLoadMultiplier(weapon.Type);
            DrainScalar = Mathf.Lerp(1f, FullyRestedDrainScalar, Support01);
            // A worked example with Strength 1 and no support: a rifle drains 0.075 per second and
            // empties from full in about 13.3 s. A machine gun at 1.35 drains about 0.101 per
            // second, roughly 9.9 s. A fully rested rifle drains 0.03 per second, about 33 s.
            ArmStamina01 = Mathf.Clamp01(ArmStamina01 - (BaseDrainPerSecond * WeaponLoadMultiplier * Strength * DrainScalar * dt));
            _lastAdsAt = GalriBexClock.Now;
            // Stamina at or below 0.08 reports Exhausted, at or below 0.45 reports Fatigued, and
            // anything above reports Aiming.
            State = ArmStamina01 <= 0.08f ? ArmsStaminaState.Exhausted : ArmStamina01 <= 0.45f ? ArmsStaminaState.Fatigued : ArmsStaminaState.Aiming;
        }
        else
        {
            // Holding a gun outside ADS keeps _current and the aim score but recovers at
            // RaisedRecoveryRate rather than RecoveryRate.
            State = ArmsStaminaState.WeaponLowered;
            UpdateNonAimingRecovery(weaponRaised: true, hardReset: false);
        }

        Fatigue01 = 1f - ArmStamina01;
        FatigueEffect01 = CalculateFatigueEffect(Fatigue01);
        // StabilityScalar follows the smoothed support on every path, including the no-weapon and
        // gated paths in UpdateNonAimingRecovery.
        StabilityScalar = Mathf.Lerp(1f, FullyRestedStabilityScalar, Support01);
        UpdateStatus(true);
        PublishDiagnostics();
    }

    /// <summary>
    /// Adds fatigue sway to one hand's target pose in place; gripInput is never changed. It does
    /// nothing when the combined fatigue effect is at or below MinimumFatigueEffect, in the gated
    /// states, or when this hand is not holding the current weapon.
    /// </summary>
    internal static void ApplyLocalArmFatigueModifier(
        PhysHand physHand,
        bool isLeft,
        ref Vector3 targetLocalPos,
        ref Quaternion targetRotation,
        ref float gripInput
    )
    {
        float renderedFatigue = ResolveActiveFatigueEffect();
        // The stronger of stamina fatigue and hit fatigue wins. This first check uses the unscaled
        // value; the check after Strength scaling below can still return early.
        if (!GalriBexRuntime.ModEnabled || !Enabled || renderedFatigue <= MinimumFatigueEffect || State is
            ArmsStaminaState.Off or ArmsStaminaState.WaitingForRig or ArmsStaminaState.OutOfMatch or
            ArmsStaminaState.MedicalBlocked or ArmsStaminaState.VehicleOrSeated) return;

        try
        {
            // Offsets go only to a hand whose attached object resolves to the same root as
            // _current. With a two-handed grip both hands pass and get their own call.
            if (!HandOwnsCurrentWeapon(physHand?.hand)) return;

            HeldWeapon current = _current;

            // Tremor is kept below the main wobble so iron sights remain legible.
            float effect = Mathf.Clamp01(renderedFatigue * Strength);
            if (effect <= MinimumFatigueEffect) return;

            float sideSign = isLeft ? -1f : 1f;
            float timeNow = GalriBexClock.Now;
            // Gives each weapon instance its own phase so that two guns do not sway in step. The
            // C# remainder keeps the sign of the instance ID, so the phase ranges from about -2.98
            // to 2.98 radians.
            float identityPhase = current.Root != null && current.Root
                ? (current.Root.GetInstanceID() % 97) * 0.031f
                : 0f;
            // Uses the same support blend as StabilityScalar. Full support shrinks every amplitude
            // to a quarter, and a two-handed grip takes off a further 28%.
            float supported = Mathf.Lerp(1f, FullyRestedStabilityScalar, Support01);
            float twoHandSupport = current.TwoHanded ? 0.72f : 1f;

            // At effect 0.5, one-handed and unsupported, the amplitude is 0.004 + 0.011 = 0.015 m.
            // Since effect is at most 1, this term peaks at 0.026 m, under the 0.035 cap.
            float positionAmplitude = Mathf.Min(
                MaxFatiguePositionOffsetMeters,
                (0.004f + 0.022f * effect) * supported * twoHandSupport);
            // Peaks at 0.008 m at full effect, which stays under the 0.01575 m cap.
            float fineTremor = Mathf.Min(
                0.01575f,
                0.008f * effect * supported * twoHandSupport);

            // The slow terms at 3.4 to 5.1 rad/s form the main sway, and the 27 and 31 rad/s terms
            // add the fine tremor. sideSign shifts phases between the left and right hands, and
            // the Y axis also carries the constant downward pull.
            Vector3 localOffset = new(
                Mathf.Sin(timeNow * 4.2f + identityPhase + sideSign * 0.9f) * positionAmplitude +
                    Mathf.Sin(timeNow * 31f + identityPhase) * fineTremor,
                Mathf.Cos(timeNow * 3.4f + identityPhase * 0.7f) * positionAmplitude * 0.7f +
                    Mathf.Sin(timeNow * 27f + sideSign) * fineTremor * 0.65f -
                    DownwardTendency * effect * 0.12f * twoHandSupport,
                Mathf.Sin(timeNow * 5.1f + identityPhase * 1.3f) * positionAmplitude * 0.45f);

            // Caps the length of the whole combined offset vector, not each axis separately.
            targetLocalPos += Vector3.ClampMagnitude(localOffset, MaxFatiguePositionOffsetMeters);

            // At effect 0.5, one-handed and unsupported, this gives 0.4 + 1.45 = 1.85°. Fully
            // rested, that shrinks to about 0.46°.
            float rotationAmplitude = Mathf.Min(
                MaxFatigueRotationDegrees,
                (0.4f + 2.9f * effect) * supported * twoHandSupport);
            Quaternion wobble = Quaternion.Euler(
                Mathf.Sin(timeNow * 5.3f + identityPhase + sideSign) * rotationAmplitude,
                Mathf.Sin(timeNow * 6.7f + identityPhase * 0.3f) * rotationAmplitude * 0.65f,
                Mathf.Sin(timeNow * 29f + identityPhase) * rotationAmplitude * 0.34f);
            // Pre-multiplying applies the wobble about the axes of the space that targetRotation
            // is expressed in, not about the hand's own local axes.
            targetRotation = wobble * targetRotation;
        }
        catch
        {
            // A fatigue rendering edge case must never disturb the trigger hand.
        }
    }

    internal static void FixedUpdate()
    {
        // Stamina/fatigue are intentionally smoothed on normal Update.
    }

    internal static string GetStatusLine() => StatusLine;

    /// <summary>
    /// Every value read from preferences is clamped before use. The ADS exit threshold is bounded
    /// by the clamped enter threshold: with enter at 0.55, exit can be at most 0.53.
    /// </summary>
    private static void LoadPrefs()
    {
        Enabled = _pEnabled!.Value;
        Strength = Mathf.Clamp(_pStrength!.Value, MinStrength, MaxStrength);

        BaseDrainPerSecond = Mathf.Clamp(_pBaseDrainPerSecond!.Value, 0f, 0.18f);
        RecoveryRate = Mathf.Clamp(_pRecoveryRate!.Value, 0.02f, 0.35f);
        RaisedRecoveryRate = Mathf.Clamp(_pRaisedRecoveryRate!.Value, 0.01f, 0.18f);
        RecoveryDelaySeconds = Mathf.Clamp(_pRecoveryDelaySeconds!.Value, 0f, 1.2f);
        MinimumFatigueEffect = Mathf.Clamp01(_pMinimumFatigueEffect!.Value);
        FatigueSwayStrength = Mathf.Clamp(_pFatigueSwayStrength!.Value, 0f, 2f);
        TremorStrength = Mathf.Clamp(_pTremorStrength!.Value, 0f, 0.75f);
        DownwardTendency = Mathf.Clamp(_pDownwardTendency!.Value, 0f, 0.2f);
        SupportProbeRange = Mathf.Clamp(_pSupportProbeRange!.Value, 0.015f, 0.09f);
        SupportEnterDwell = Mathf.Clamp(_pSupportEnterDwell!.Value, 0.05f, 0.4f);
        SupportExitGrace = Mathf.Clamp(_pSupportExitGrace!.Value, 0.05f, 0.5f);
        SupportScanHz = Mathf.Clamp(_pSupportScanHz!.Value, 5f, 30f);
        AdsEnterThreshold = Mathf.Clamp(_pAdsEnterThreshold!.Value, 0.55f, 0.95f);
        AdsExitThreshold = Mathf.Clamp(_pAdsExitThreshold!.Value, 0.35f, AdsEnterThreshold - 0.02f);
        AdsEnterDwell = Mathf.Clamp(_pAdsEnterDwell!.Value, 0.05f, 0.4f);
        AdsExitDwell = Mathf.Clamp(_pAdsExitDwell!.Value, 0.05f, 0.4f);
    }

    /// <summary>
    /// The order of checks sets the precedence: Off, then WaitingForRig, OutOfMatch,
    /// VehicleOrSeated, frozen-between-rounds OutOfMatch, and MedicalBlocked. Aiming here only
    /// means every gate passed; Update decides the final state later.
    /// </summary>
    private static ArmsStaminaState ResolveGateState(out PhysicsRig? physicsRig, out RigManager? rig)
    {
        physicsRig = null;
        rig = null;

        if (!GalriBexRuntime.ModEnabled || !Enabled)
            return ArmsStaminaState.Off;

        try
        {
            rig = Player.RigManager;
            physicsRig = Player.PhysicsRig;
        }
        catch
        {
            return ArmsStaminaState.WaitingForRig;
        }

        // Each object is checked with both a plain null test and Unity's implicit bool, which is
        // false for destroyed objects.
        if (rig == null || !rig || physicsRig == null || !physicsRig)
            return ArmsStaminaState.WaitingForRig;

        if (!MilsimModule.SessionActive || MilsimModule.GetLocalTeam() == MilsimTeam.ToBeAssigned)
            return ArmsStaminaState.OutOfMatch;

        if (IsLocalSeated(rig))
            return ArmsStaminaState.VehicleOrSeated;

        // Between rounds, arms should behave like a ready infantry class whether the
        // person is an idle spectator, a recently killed body, or a player archetype.
        if (MilsimModule.PlayersFrozen && !MilsimModule.CanManage)
            return ArmsStaminaState.OutOfMatch;

        MedicalState medical = MedicalModule.LocalState;
        if (medical == MedicalState.Incapacitated || medical == MedicalState.Dead || medical == MedicalState.Respawning)
            return ArmsStaminaState.MedicalBlocked;

        return ArmsStaminaState.Aiming;
    }

    /// <summary>
    /// Counts as seated when the rig has a live active seat. Any exception reads as not seated, so
    /// the remaining gates still apply.
    /// </summary>
    private static bool IsLocalSeated(RigManager rig)
    {
        try
        {
            return rig != null && rig && rig.activeSeat != null && rig.activeSeat;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The aim score is debounced in both directions. For entry, the score must stay at or above
    /// the enter threshold for AdsEnterDwell, allowing gaps of up to AdsCandidateGrace. For exit,
    /// it must stay at or below the exit threshold for AdsExitDwell with no gaps allowed. Example:
    /// the score rises at t = 0, dips from 0.1 to 0.2 s and returns; because the gap is under 0.22
    /// s, the start stays at 0 and ADS turns on at the next qualifying frame.
    /// </summary>
    private static void UpdateAdsState(bool hasWeapon)
    {
        float now = GalriBexClock.Now;

        if (!hasWeapon)
        {
            AdsLikeState = false;
            _adsCandidateSince = -1f;
            _adsExitCandidateSince = -1f;
            _lastAdsCandidateAt = -999f;
            return;
        }

        if (AdsLikeState)
        {
            // Any frame back above the exit threshold clears the exit timer, so an exit needs an
            // unbroken run of low scores.
            if (AimScore01 <= AdsExitThreshold)
            {
                if (_adsExitCandidateSince < 0f) _adsExitCandidateSince = now;
                if (now - _adsExitCandidateSince >= AdsExitDwell)
                {
                    AdsLikeState = false;
                    _adsExitCandidateSince = -1f;
                    _lastNonAdsAt = now;
                }
            }
            else
            {
                _adsExitCandidateSince = -1f;
            }

            return;
        }

        _adsExitCandidateSince = -1f;
        if (AimScore01 >= AdsEnterThreshold)
        {
            // The start time restarts only on the first candidate frame or after a gap longer than
            // the grace period since the last candidate frame.
            if (_adsCandidateSince < 0f || now - _lastAdsCandidateAt > AdsCandidateGrace)
                _adsCandidateSince = now;
            _lastAdsCandidateAt = now;

            if (now - _adsCandidateSince >= AdsEnterDwell)
                AdsLikeState = true;
        }
        else
        {
            // A low frame inside the grace period leaves the candidate timers untouched.
            if (_adsCandidateSince >= 0f && now - _lastAdsCandidateAt <= AdsCandidateGrace)
                return;

            _adsCandidateSince = -1f;
            _lastAdsCandidateAt = -999f;
            _lastNonAdsAt = now;
        }
    }

    /// <summary>
    /// Shared by all non-ADS paths. weaponRaised false also forgets the current weapon and ADS
    /// tracking. A hard reset refills stamina through ResetRuntime. Otherwise stamina recovers by
    /// rate times dt after the recovery delay; during the delay only the fatigue values are
    /// refreshed.
    /// </summary>
    private static void UpdateNonAimingRecovery(bool weaponRaised, bool hardReset)
    {
        if (!weaponRaised)
        {
            _current = default;
            ActiveWeaponType = GalriBexWeaponType.Unknown;
            AimScore01 = 0f;
            AdsLikeState = false;
            _adsCandidateSince = -1f;
            _adsExitCandidateSince = -1f;
        }

        WeaponLoadMultiplier = 1f;
        DrainScalar = 1f;
        StabilityScalar = Mathf.Lerp(1f, FullyRestedStabilityScalar, Support01);
        if (hardReset)
        {
            // ResetRuntime overwrites State with Off or WaitingForRig, so the gate state chosen by
            // Update is saved and put back.
            ArmsStaminaState previousState = State;
            ResetRuntime(restoreRested: true);
            State = previousState;
            return;
        }

        float dt = Mathf.Clamp(GalriBexClock.Delta, 0f, 0.05f);
        if (GalriBexClock.Now - _lastAdsAt < RecoveryDelaySeconds)
        {
            Fatigue01 = 1f - ArmStamina01;
            FatigueEffect01 = CalculateFatigueEffect(Fatigue01);
            return;
        }

        float recovery = weaponRaised ? RaisedRecoveryRate : RecoveryRate;
        ArmStamina01 = Mathf.Clamp01(ArmStamina01 + (recovery * dt));
        Fatigue01 = 1f - ArmStamina01;
        FatigueEffect01 = CalculateFatigueEffect(Fatigue01);
    }

    /// <summary>
    /// Combines both fatigue sources by taking the larger one, never the sum.
    /// </summary>
    private static float ResolveActiveFatigueEffect()
    {
        return Mathf.Max(FatigueEffect01, ResolveHitFatigueEffect());
    }

    /// <summary>
    /// Also clears the stored hit fatigue as a side effect once the window has ended. During the
    /// last 0.65 s the peak is scaled by a smoothstep of the remaining fraction; with 0.325 s left,
    /// t = 0.5 and half the peak remains.
    /// </summary>
    private static float ResolveHitFatigueEffect()
    {
        if (_hitFatigueUntil <= 0f || GalriBexClock.Now >= _hitFatigueUntil)
        {
            _hitFatigueUntil = -1f;
            _hitFatigueEffect01 = 0f;
            return 0f;
        }

        float remaining = Mathf.Max(0f, _hitFatigueUntil - GalriBexClock.Now);
        if (remaining >= HitFatigueFadeSeconds) return _hitFatigueEffect01;

        float t = Mathf.Clamp01(remaining / HitFatigueFadeSeconds);
        return _hitFatigueEffect01 * t * t * (3f - (2f * t));
    }

    /// <summary>
    /// Multipliers are relative to a rifle at 1.0, and unknown types also get 1.0. The value
    /// affects only the drain rate, not the rendered sway.
    /// </summary>
    private static float GetWeaponLoadMultiplier(GalriBexWeaponType type)
    {
        return type switch
        {
            GalriBexWeaponType.Handgun => 0.7f,
            GalriBexWeaponType.SubmachineGun => 0.85f,
            GalriBexWeaponType.Rifle => 1f,
            GalriBexWeaponType.MachineGun => 1.35f,
            GalriBexWeaponType.HeavyRifle => 1.2f,
            GalriBexWeaponType.Shotgun => 1.1f,
            GalriBexWeaponType.SniperRifle => 1.15f,
            GalriBexWeaponType.GrenadeLauncher => 1.2f,
            GalriBexWeaponType.AntiTankLauncher => 1.6f,
            _ => 1f
        };
    }

    /// <summary>
    /// Example: fatigue 0.59 gives raw = (0.59 - 0.18) / 0.82 = 0.5, and smoothstep of 0.5 is 0.5.
    /// Fatigue 0.385 gives raw 0.25 and an effect of about 0.156.
    /// </summary>
    private static float CalculateFatigueEffect(float fatigue)
    {
        // The first 18% is imperceptible. Progression follows a smoothstep
        // curve so there is never a jolt at the onset.
        float raw = Mathf.InverseLerp(FatigueEffectOnset, 1f, Mathf.Clamp01(fatigue));
        return raw * raw * (3f - (2f * raw));
    }

    /// <summary>
    /// Builds a candidate from each hand, passing the other hand's object so a shared root marks it
    /// two-handed. Exceptions count as no weapon.
    /// </summary>
    private static bool TryResolveHeldWeapon(PhysicsRig? physicsRig, out HeldWeapon weapon)
    {
        weapon = default;

        try
        {
            if (physicsRig == null || !physicsRig) return false;
            bool leftHeld = TryBuildHeldWeapon(GetAttachedObject(physicsRig.leftHand), GetAttachedObject(physicsRig.rightHand), out HeldWeapon left);
            bool rightHeld = TryBuildHeldWeapon(GetAttachedObject(physicsRig.rightHand), GetAttachedObject(physicsRig.leftHand), out HeldWeapon right);
            if (!leftHeld && !rightHeld) return false;

            if (leftHeld && rightHeld)
            {
                // Both hands resolve to the same weapon root, so both candidates describe the same
                // gun; the left one is returned.
                bool sameRoot = left.Root != null && left.Root && right.Root != null && right.Root &&
                    left.Root.GetInstanceID() == right.Root.GetInstanceID();
                if (sameRoot)
                {
                    weapon = left;
                    return true;
                }

                // Independent weapons may be in each hand. The one with the
                // higher aim score drives ADS/fatigue; never add unrelated
                // loads together.
                weapon = CalculateAimScore(right) > CalculateAimScore(left) ? right : left;
                return true;
            }

            weapon = leftHeld ? left : right;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for a missing or destroyed hand or for a hand holding nothing.
    /// </summary>
    private static GameObject GetAttachedObject(Hand hand)
    {
        if (hand == null || !hand || !hand.HasAttachedObject()) return null;

        // The attached gameplay GameObject is stored here.
        return hand.m_CurrentAttachedGO;
    }

    /// <summary>
    /// A weapon needs a Gun on or above the attached object. Its identity root is the nearest
    /// Poolee ancestor, or the gun's own GameObject when no root is found. It counts as two-handed
    /// when the other hand's object resolves to the same root.
    /// </summary>
    private static bool TryBuildHeldWeapon(GameObject primary, GameObject secondary, out HeldWeapon weapon)
    {
        weapon = default;
        if (primary == null || !primary) return false;

        Gun gun = primary.GetComponentInParent<Gun>();
        if (gun == null || !gun) return false;

        GameObject root = ResolveRoot(primary);
        if (root == null || !root) root = gun.gameObject;
        bool twoHanded = secondary != null && secondary && ResolveRoot(secondary) == root;
        Rigidbody body = root.GetComponentInChildren<Rigidbody>(true);
        GalriBexWeaponType type = WeaponClassifier.Classify(gun);
        float mass = EstimateWeaponMassKg(type, root);
        weapon = new HeldWeapon(gun, root, body, mass, twoHanded, type);
        return true;
    }

    /// <summary>
    /// Compares pooled roots by instance ID, so gripping any part of the current weapon counts,
    /// while a different object in that hand does not.
    /// </summary>
    private static bool HandOwnsCurrentWeapon(Hand hand)
    {
        if (hand == null || !hand || _current.Root == null || !_current.Root) return false;

        GameObject currentGo = GetAttachedObject(hand);
        if (currentGo == null || !currentGo) return false;

        // Confirm we are altering an actual weapon in this side's hand, not an
        // empty grip or a non-weapon object that happens to be held.
        GameObject root = ResolveRoot(currentGo);
        return root != null && root && root.GetInstanceID() == _current.Root.GetInstanceID();
    }

    /// <summary>
    /// Returns the GameObject of the nearest Poolee at or above source, or source itself when there
    /// is none or the lookup throws.
    /// </summary>
    private static GameObject ResolveRoot(GameObject source)
    {
        try
        {
            Poolee? pool = source != null && source ? source.GetComponentInParent<Poolee>() : null;
            if (pool != null && pool) return pool.gameObject;
        }
        catch
        {
            // ResolveRoot is only a root-identification aid.
        }

        return source;
    }

    /// <summary>
    /// Starts from a typical mass per class. If the weapon has a Rigidbody between 0.4 and 12 kg,
    /// the result moves 35% of the way toward that mass. Example: a rifle with a 4.6 kg body gives
    /// 3.6 + 0.35 * 1.0 = 3.95 kg.
    /// </summary>
    private static float EstimateWeaponMassKg(GalriBexWeaponType type, GameObject root)
    {
        float typical = type switch
        {
            GalriBexWeaponType.Handgun => 1.1f,
            GalriBexWeaponType.SubmachineGun => 2.6f,
            GalriBexWeaponType.Rifle => 3.6f,
            GalriBexWeaponType.MachineGun => 7.2f,
            GalriBexWeaponType.HeavyRifle => 5.0f,
            GalriBexWeaponType.Shotgun => 4.2f,
            GalriBexWeaponType.SniperRifle => 5.5f,
            GalriBexWeaponType.GrenadeLauncher => 5.2f,
            GalriBexWeaponType.AntiTankLauncher => 6.8f,
            _ => 3.2f
        };

        try
        {
            Rigidbody? body = root != null && root ? root.GetComponentInChildren<Rigidbody>(true) : null;
            if (body != null && body && body.mass >= 0.4f && body.mass <= 12f)
                return Mathf.Lerp(typical, body.mass, 0.35f);
        }
        catch
        {
            // Type-based estimate is deliberate fallback.
        }

        return typical;
    }

    /// <summary>
    /// The result is the minimum of three gates: barrel direction, a weighted continuity score, and
    /// a steep-pitch penalty. The continuity weights sum to 1. Example: a two-handed rifle at eye
    /// height, pointing where the head looks, 0.4 m from the head, scores 0.35 + 0.20 + 0.22 * 0.81
    /// + 0.23 ≈ 0.96.
    /// </summary>
    private static float CalculateAimScore(HeldWeapon weapon)
    {
        if (weapon.Gun == null || !weapon.Gun) return 0f;

        Camera camera = GalriBexPlayer.MainCamera;
        Transform? head = camera != null && camera ? camera.transform : Player.Head;
        if (head == null || !head) return 0f;

        Transform? aim = ResolveAimTransform(weapon.Gun);
        Vector3 gunForward = aim != null && aim ? aim.forward : weapon.Gun.transform.forward;
        Vector3 gunPosition = aim != null && aim ? aim.position : weapon.Gun.transform.position;

        Vector3 toPoint = gunPosition - head.position;
        float distance = toPoint.magnitude;
        Vector3 directionToPoint = distance > 0.001f ? toPoint / distance : head.forward;

        // Higher in the player's view is positive only on a small scale. The
        // directional terms remain the primary ADS discriminator.
        float heightScore = Mathf.InverseLerp(head.position.y - 0.64f, head.position.y - 0.18f, gunPosition.y);
        // A barrel-to-view dot product of 0.12 or less scores 0; 0.74 or more scores 1.
        float directionScore = Mathf.InverseLerp(0.12f, 0.74f, Vector3.Dot(gunForward, head.forward));
        float alignmentScore = Mathf.InverseLerp(0.02f, 0.58f, Vector3.Dot(directionToPoint, head.forward));
        // A rifle 0.4 m from the head scores 1 - 0.18/0.93 ≈ 0.81.
        float distanceScore = 1f - Mathf.InverseLerp(0.22f, IsPistolLike(weapon.Type) ? 0.92f : 1.15f, distance);
        float bracingScore = weapon.TwoHanded ? 1f : IsPistolLike(weapon.Type) ? 0.78f : 0.48f;

        // A weapon pointing steeply up or down is rejected so holsters and hip
        // carry do not engage the aim mode.
        float downwardPenalty = 1f - Mathf.InverseLerp(0.56f, 0.86f, Mathf.Abs(Vector3.Dot(gunForward, Vector3.up)));
        float continuity = heightScore * 0.35f + alignmentScore * 0.20f + distanceScore * 0.22f + bracingScore * 0.23f;
        return Mathf.Clamp01(Mathf.Min(directionScore, Mathf.Min(continuity, downwardPenalty)));
    }

    // Probe only a short reflection list of muzzle/barrel/chamber/aim members.
    private static Transform? ResolveAimTransform(Gun gun)
    {
        if (gun == null || !gun) return null;
        for (int i = 0; i < AimTransformFields.Count; i++)
        {
            try
            {
                if (AimTransformFields[i].GetValue(gun) is Transform t && t != null && t)
                    return t;
            }
            catch
            {
            }
        }

        for (int i = 0; i < AimTransformProperties.Count; i++)
        {
            try
            {
                if (AimTransformProperties[i].GetValue(gun) is Transform t && t != null && t)
                    return t;
            }
            catch
            {
            }
        }

        return gun.transform;
    }

    /// <summary>
    /// Scans public and non-public instance members of Gun once, keeping Transform-typed fields and
    /// non-indexed properties whose names pass the name filter.
    /// </summary>
    private static void CacheAimTransformMembers()
    {
        AimTransformFields.Clear();
        AimTransformProperties.Clear();

        foreach (System.Reflection.FieldInfo field in typeof(Gun).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (typeof(Transform).IsAssignableFrom(field.FieldType) && LooksLikeAimTransformMember(field.Name))
                AimTransformFields.Add(field);
        }

        foreach (System.Reflection.PropertyInfo property in typeof(Gun).GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
        {
            if (typeof(Transform).IsAssignableFrom(property.PropertyType) && property.GetIndexParameters().Length == 0 && LooksLikeAimTransformMember(property.Name))
                AimTransformProperties.Add(property);
        }
    }

    /// <summary>
    /// Matching ignores case and accepts substrings, so any member name containing "aim" or
    /// "barrel", for example, qualifies.
    /// </summary>
    private static bool LooksLikeAimTransformMember(string name)
    {
        string lower = (name ?? "").ToLowerInvariant();
        return lower.Contains("muzzle")
            || lower.Contains("firepoint")
            || lower.Contains("fire_point")
            || lower.Contains("barrel")
            || lower.Contains("chamber")
            || lower.Contains("aim");
    }

    /// <summary>
    /// An immutable snapshot of the gun chosen this frame. Its default value has null Gun and Root,
    /// which every consumer treats as no weapon.
    /// </summary>
    private readonly struct HeldWeapon
    {
        internal readonly Gun Gun;
        internal readonly GameObject Root;
        internal readonly Rigidbody Body;
        internal readonly float MassKg;
        internal readonly bool TwoHanded;
        internal readonly GalriBexWeaponType Type;

        internal HeldWeapon(Gun gun, GameObject root, Rigidbody body, float massKg, bool twoHanded, GalriBexWeaponType type)
        {
            Gun = gun;
            Root = root;
            Body = body;
            MassKg = massKg;
            TwoHanded = twoHanded;
            Type = type;
        }
    }

    /// <summary>
    /// Points are stored in the root's local space, so they follow the weapon as it moves without a
    /// rebuild. WeaponColliders lets support checks exclude the weapon's own parts.
    /// </summary>
    private sealed class WeaponSupportProfile
    {
        internal GameObject? Root;
        internal Gun? Gun;
        internal Transform? AimTransform;
        internal Vector3 LocalSupportPoint;
        internal Vector3 LocalMidForwardPoint;
        internal Vector3 LocalMuzzleGuardPoint;
        internal Collider[] WeaponColliders = Array.Empty<Collider>();
        internal float WeaponLength;
        internal GalriBexWeaponType Type;
    }

    /// <summary>
    /// Consider keeps only a strictly higher score, so on a tie the earlier probe wins. The
    /// incoming score is compared before clamping, but the stored score is clamped.
    /// </summary>
    private struct SupportCandidate
    {
        internal EnvironmentalSupportType Type;
        internal float Score;
        internal Collider? Collider;

        internal void Consider(float score, EnvironmentalSupportType type, Collider collider)
        {
            if (score <= Score) return;
            Score = Mathf.Clamp01(score);
            Type = type;
            Collider = collider;
        }
    }

    /// <summary>
    /// Probing is rate-limited to SupportScanHz, while smoothing runs every frame. Between scans
    /// the last target stays in place.
    /// </summary>
    private static void UpdateEnvironmentalSupport(bool hasWeapon, HeldWeapon weapon, bool aiming)
    {
        if (!hasWeapon || !aiming)
        {
            SetSupportTarget(0f, EnvironmentalSupportType.None);
            _hasLastProbePoint = false;
            SmoothSupport();
            return;
        }

        float now = GalriBexClock.Now;
        float interval = 1f / Mathf.Clamp(SupportScanHz, 5f, 30f);
        if (now >= _nextSupportScanAt)
        {
            _nextSupportScanAt = now + interval;
            SupportCandidate raw = ProbeSupport(weapon, interval);
            ApplySupportDwell(raw, now);
        }

        SmoothSupport();
    }

    /// <summary>
    /// Eight probes share one best candidate: two downward rest casts, four sideways brace casts,
    /// and two overlap contacts, with the forward point's probes weighted lower. Handgun results
    /// are scaled by 0.42, so a raw 0.6 becomes 0.252. A fast-moving weapon returns no support.
    /// </summary>
    private static SupportCandidate ProbeSupport(HeldWeapon weapon, float interval)
    {
        SupportCandidate best = default;
        WeaponSupportProfile? profile = GetOrResolveSupportProfile(weapon);
        if (profile == null || profile.Root == null || !profile.Root || profile.Gun == null || !profile.Gun) return best;

        Vector3 supportPoint = profile.SupportPointWorld();
        Vector3 midForwardPoint = profile.MidForwardPointWorld();
        float movementFactor = ProbeMovementFactor(supportPoint, interval);
        if (movementFactor <= 0f) return best;

        Vector3 right = profile.Gun.transform.right;
        float probeDistance = SupportProbeRange;
        // With the default range of 0.055 the radius is about 0.025 m; the radius is always kept
        // between 0.012 and 0.028 m.
        float sphereRadius = Mathf.Clamp(probeDistance * 0.45f, 0.012f, 0.028f);

        // Resting on things: ground, ledge, bumper/barricade, fencing, lockers,
        // crates and handrails are all ordinary contacts in this generic probe.
        ProbeRestDirection(profile, supportPoint + Vector3.up * (probeDistance * 0.45f), Vector3.down, probeDistance * 1.65f, sphereRadius, movementFactor, ref best);
        ProbeRestDirection(profile, midForwardPoint + Vector3.up * (probeDistance * 0.35f), Vector3.down, probeDistance * 1.35f, sphereRadius, movementFactor * 0.82f, ref best);

        // Side/front bracing covers walls and surfaces that cannot physically
        // hold the weapon but can provide a brace against one side of the body.
        ProbeBraceDirection(profile, supportPoint - right * (probeDistance * 0.35f), right, probeDistance * 1.4f, sphereRadius, movementFactor, ref best);
        ProbeBraceDirection(profile, supportPoint + right * (probeDistance * 0.35f), -right, probeDistance * 1.4f, sphereRadius, movementFactor, ref best);
        ProbeBraceDirection(profile, midForwardPoint - right * (probeDistance * 0.25f), right, probeDistance * 1.1f, sphereRadius, movementFactor * 0.76f, ref best);
        ProbeBraceDirection(profile, midForwardPoint + right * (probeDistance * 0.25f), -right, probeDistance * 1.1f, sphereRadius, movementFactor * 0.76f, ref best);
        ProbeNearbyContact(profile, supportPoint, probeDistance, movementFactor, ref best);
        ProbeNearbyContact(profile, midForwardPoint, probeDistance * 0.85f, movementFactor * 0.8f, ref best);

        // Pistols gain little from holding the short barrel against a surface.
        if (IsPistolLike(profile.Type)) best.Score *= 0.42f;
        return best;
    }

    /// <summary>
    /// Speed is the distance since the last probe divided by the nominal scan interval. Up to 0.18
    /// m/s counts fully, and 1.2 m/s or more disables support for that scan. Example: 3 cm in 0.05
    /// s is 0.6 m/s, giving a factor of about 0.59.
    /// </summary>
    private static float ProbeMovementFactor(Vector3 supportPoint, float interval)
    {
        if (!_hasLastProbePoint || interval <= 0.001f)
        {
            _lastProbePoint = supportPoint;
            _hasLastProbePoint = true;
            return 1f;
        }

        float velocity = Vector3.Distance(supportPoint, _lastProbePoint) / interval;
        _lastProbePoint = supportPoint;
        if (velocity >= 1.2f) return 0f;
        return 1f - Mathf.InverseLerp(0.18f, 1.2f, velocity);
    }

    /// <summary>
    /// Scores downward hits on upward-facing surfaces as Rested. A flat, static surface right at
    /// the cast start scores 0.42 + 0.34 + 0.38 = 1.14 before the multipliers, and Consider clamps
    /// that to 1.
    /// </summary>
    private static void ProbeRestDirection(
        WeaponSupportProfile profile,
        Vector3 origin,
        Vector3 direction,
        float distance,
        float radius,
        float movementFactor,
        ref SupportCandidate best)
    {
        int hitCount = Physics.SphereCastNonAlloc(
            origin,
            radius,
            direction,
            _sphereHits,
            distance,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < hitCount && i < _sphereHits.Length; i++)
        {
            RaycastHit hit = _sphereHits[i];
            Collider collider = hit.collider;
            if (!IsSupportCollider(collider, profile, out float objectStability)) continue;

            // Surfaces steeper than about 63° from horizontal are ignored, and surfaces within
            // about 26° of flat get the full top score.
            float normalUp = Vector3.Dot(hit.normal, Vector3.up);
            float topness = Mathf.InverseLerp(0.45f, 0.9f, normalUp);
            if (topness <= 0f) continue;

            float closeness = 1f - Mathf.InverseLerp(radius, distance, hit.distance);
            float muzzlePenalty = MuzzlePenetrationPenalty(profile, collider);
            float score = (0.42f + (closeness * 0.34f) + (topness * 0.38f)) * objectStability * movementFactor * muzzlePenalty;
            best.Consider(score, EnvironmentalSupportType.Rested, collider);
        }
    }

    /// <summary>
    /// Scores sideways hits on wall-like surfaces as Braced. At best the score is (0.28 + 0.32 +
    /// 0.32) * 0.78 ≈ 0.72, so a brace alone never reaches a full rest score.
    /// </summary>
    private static void ProbeBraceDirection(
        WeaponSupportProfile profile,
        Vector3 origin,
        Vector3 direction,
        float distance,
        float radius,
        float movementFactor,
        ref SupportCandidate best)
    {
        int hitCount = Physics.SphereCastNonAlloc(
            origin,
            radius,
            direction,
            _sphereHits,
            distance,
            Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);

        for (int i = 0; i < hitCount && i < _sphereHits.Length; i++)
        {
            RaycastHit hit = _sphereHits[i];
            Collider collider = hit.collider;
            if (!IsSupportCollider(collider, profile, out float objectStability)) continue;

            float verticalness = 1f - Mathf.Abs(Vector3.Dot(hit.normal, Vector3.up));
            float sideness = Mathf.Abs(Vector3.Dot(hit.normal, profile.Gun.transform.right));
            float wallness = Mathf.Clamp01(Mathf.Max(verticalness, sideness));
            // A surface counts as a wall if its normal is either near horizontal or lined up with
            // the gun's right axis.
            if (wallness < 0.38f) continue;

            float closeness = 1f - Mathf.InverseLerp(radius, distance, hit.distance);
            float muzzlePenalty = MuzzlePenetrationPenalty(profile, collider);
            float score = (0.28f + (closeness * 0.32f) + (wallness * 0.32f)) * SideBraceScale * objectStability * movementFactor * muzzlePenalty;
            best.Consider(score, EnvironmentalSupportType.Braced, collider);
        }
    }

    /// <summary>
    /// Catches surfaces already touching the probe point, which a cast starting inside them would
    /// miss. Each overlapping collider is classed by the direction from its closest point to the
    /// probe point: mostly upward scores as Rested (at most 0.96), otherwise as Braced (at most
    /// about 0.59).
    /// </summary>
    private static void ProbeNearbyContact(
        WeaponSupportProfile profile,
        Vector3 point,
        float range,
        float movementFactor,
        ref SupportCandidate best)
    {
        int hitCount = Physics.OverlapSphereNonAlloc(point, range, _overlapHits, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < hitCount && i < _overlapHits.Length; i++)
        {
            Collider collider = _overlapHits[i];
            if (!IsSupportCollider(collider, profile, out float objectStability)) continue;

            Vector3 closest = ClosestPoint(collider, point);
            float distance = Vector3.Distance(point, closest);
            if (distance > range) continue;

            Vector3 contactDirection = point - closest;
            // When the probe point lies inside the collider, the closest point equals the point
            // itself, so the direction is taken from the bounds center instead.
            if (contactDirection.sqrMagnitude < 0.000001f) contactDirection = point - collider.bounds.center;
            if (contactDirection.sqrMagnitude < 0.000001f) continue;
            contactDirection.Normalize();

            float closeness = 1f - Mathf.InverseLerp(0.01f, range, distance);
            float up = Vector3.Dot(contactDirection, Vector3.up);
            float topness = Mathf.InverseLerp(0.48f, 0.88f, up);
            float wallness = Mathf.InverseLerp(0.35f, 0.9f, 1f - Mathf.Abs(up));
            float muzzlePenalty = MuzzlePenetrationPenalty(profile, collider);

            if (topness >= wallness)
            {
                float score = (0.28f + (closeness * 0.36f) + (topness * 0.32f)) * objectStability * movementFactor * muzzlePenalty;
                best.Consider(score, EnvironmentalSupportType.Rested, collider);
            }
            else
            {
                float score = (0.18f + (closeness * 0.32f) + (wallness * 0.26f)) * SideBraceScale * objectStability * movementFactor * muzzlePenalty;
                best.Consider(score, EnvironmentalSupportType.Braced, collider);
            }
        }
    }

    /// <summary>
    /// Example at 20 Hz: Rested results arriving from t = 0 become the target at the scan at 0.15
    /// s, once 0.14 s has passed. A change of type restarts this dwell. After the last qualifying
    /// scan at time T, the target clears at the first scan later than T + 0.18.
    /// </summary>
    private static void ApplySupportDwell(SupportCandidate raw, float now)
    {
        if (raw.Score >= MinimumSupportScore)
        {
            if (raw.Type != _rawSupportType)
            {
                _rawSupportType = raw.Type;
                _rawSupportSince = now;
            }

            _lastRawSupportAt = now;
            if (now - _rawSupportSince >= SupportEnterDwell)
                SetSupportTarget(raw.Score, raw.Type);
        }
        else if (now - _lastRawSupportAt > SupportExitGrace)
        {
            SetSupportTarget(0f, EnvironmentalSupportType.None);
        }
    }

    /// <summary>
    /// Clearing to None also resets the raw type tracking, so the next qualifying result starts a
    /// fresh entry dwell.
    /// </summary>
    private static void SetSupportTarget(float support, EnvironmentalSupportType type)
    {
        support = Mathf.Clamp01(support);
        if (support < MinimumSupportScore) type = EnvironmentalSupportType.None;

        _targetSupport01 = support;
        _targetSupportType = type;
        if (type == EnvironmentalSupportType.None)
        {
            _rawSupportType = EnvironmentalSupportType.None;
            _rawSupportSince = 0f;
        }
    }

    /// <summary>
    /// Rises at 12 per second and falls at 8 per second, so 0 to 1 takes about 0.08 s and 1 to 0
    /// about 0.125 s.
    /// </summary>
    private static void SmoothSupport()
    {
        float dt = Mathf.Clamp(GalriBexClock.Delta, 0f, 0.05f);
        float rate = _targetSupport01 > Support01 ? 12f : 8f;
        Support01 = Mathf.MoveTowards(Support01, _targetSupport01, rate * dt);
        SupportType = Support01 >= MinimumSupportScore ? _targetSupportType : EnvironmentalSupportType.None;

        ReportSupportTransitions();
    }

    /// <summary>
    /// Emits one event per change of the reported type, named by whether support was gained, lost
    /// or changed type, with the smoothed percentage attached.
    /// </summary>
    private static void ReportSupportTransitions()
    {
        if (SupportType == _lastReportedSupportType) return;

        EnvironmentalSupportType previous = _lastReportedSupportType;
        _lastReportedSupportType = SupportType;
        string message = $"{previous} -> {SupportType} | {Support01 * 100f:0}%";
        string eventName = SupportType == EnvironmentalSupportType.None
            ? "support_lost"
            : previous == EnvironmentalSupportType.None ? "support_entered" : "support_type_changed";

        DiagnosticsTelemetry.Event("arms_stamina", eventName, "info", message);
        PerformanceDiagnostics.Trace("arms_stamina", eventName, message);
    }

    /// <summary>
    /// The cache is reused only while both the root and Gun references match the current weapon. A
    /// rebuild also drops the last probe point, so the swap is not read as fast movement.
    /// </summary>
    private static WeaponSupportProfile? GetOrResolveSupportProfile(HeldWeapon weapon)
    {
        if (_supportProfile != null &&
            _supportProfile.Root != null && _supportProfile.Root &&
            ReferenceEquals(_supportProfile.Root, weapon.Root) &&
            ReferenceEquals(_supportProfile.Gun, weapon.Gun))
        {
            return _supportProfile;
        }

        _supportProfile = BuildSupportProfile(weapon);
        _hasLastProbePoint = false;
        return _supportProfile;
    }

    /// <summary>
    /// Measures the weapon along its aim direction from the world bounds of its non-trigger
    /// colliders, then places the support, mid-forward and muzzle-guard points at fixed fractions
    /// of that span. The span is measured in the pose at build time and then stored in root-local
    /// space.
    /// </summary>
    private static WeaponSupportProfile BuildSupportProfile(HeldWeapon weapon)
    {
        var profile = new WeaponSupportProfile
        {
            Root = weapon.Root,
            Gun = weapon.Gun,
            AimTransform = ResolveAimTransform(weapon.Gun),
            Type = weapon.Type
        };

        try
        {
            profile.WeaponColliders = weapon.Root != null && weapon.Root
                ? weapon.Root.GetComponentsInChildren<Collider>(true)
                : Array.Empty<Collider>();
        }
        catch
        {
            profile.WeaponColliders = Array.Empty<Collider>();
        }

        Vector3 forward = profile.AimTransform != null && profile.AimTransform ? profile.AimTransform.forward : weapon.Gun.transform.forward;
        Bounds bounds = default;
        bool hasColliderBounds = false;
        float minForward = float.PositiveInfinity;
        float maxForward = float.NegativeInfinity;

        for (int i = 0; i < profile.WeaponColliders.Length; i++)
        {
            Collider collider = profile.WeaponColliders[i];
            if (collider == null || !collider || collider.isTrigger) continue;

            Bounds worldBounds = collider.bounds;
            if (!hasColliderBounds)
            {
                bounds = worldBounds;
                hasColliderBounds = true;
            }
            else
            {
                bounds.Encapsulate(worldBounds);
            }

            float centerForward = Vector3.Dot(worldBounds.center, forward);
            Vector3 ext = worldBounds.extents;
            // Projects the box's half-extents onto the forward axis, which gives the bounds'
            // half-length along forward.
            float extent = Mathf.Abs(forward.x) * ext.x + Mathf.Abs(forward.y) * ext.y + Mathf.Abs(forward.z) * ext.z;
            minForward = Mathf.Min(minForward, centerForward - extent);
            maxForward = Mathf.Max(maxForward, centerForward + extent);
        }

        Vector3 worldCenter = hasColliderBounds ? bounds.center : weapon.Gun.transform.position;
        // A span under 5 cm means the colliders gave no usable length, so a nominal one is laid
        // around the center instead: 0.32 m for handguns, otherwise 0.78. It
        // is placed 35% behind and 65% ahead, so a rifle with no colliders spans from 0.273 m back
        // to 0.507 m forward.
        if (!hasColliderBounds || !float.IsFinite(minForward) || !float.IsFinite(maxForward) || maxForward <= minForward + 0.05f)
        {
            float fallbackLength = IsPistolLike(weapon.Type) ? 0.32f : 0.78f;
            float center = Vector3.Dot(worldCenter, forward);
            minForward = center - (fallbackLength * 0.35f);
            maxForward = center + (fallbackLength * 0.65f);
        }

        // Recorded for reference only within the range 0.25 to 1.6 m; the point placement below
        // uses the unclamped span.
        profile.WeaponLength = Mathf.Clamp(maxForward - minForward, 0.25f, 1.6f);

        // Support and mid-forward points sit at fixed fractions along the
        // weapon; the muzzle guard point sits near its front end.
        float supportTarget = IsPistolLike(weapon.Type) ? 0.55f : 0.68f;
        float forwardTarget = IsPistolLike(weapon.Type) ? 0.48f : 0.56f;
        float guardTarget = Mathf.Lerp(minForward, maxForward, 0.94f);

        float supportWorldForward = Mathf.Lerp(minForward, maxForward, supportTarget);
        float forwardWorldForward = Mathf.Lerp(minForward, maxForward, forwardTarget);
        float worldCenterForward = Vector3.Dot(worldCenter, forward);
        Vector3 supportWorld = worldCenter + forward * (supportWorldForward - worldCenterForward);
        Vector3 forwardWorld = worldCenter + forward * (forwardWorldForward - worldCenterForward);
        Vector3 guardWorld = worldCenter + forward * (guardTarget - worldCenterForward);

        profile.LocalSupportPoint = weapon.Root.transform.InverseTransformPoint(supportWorld);
        profile.LocalMidForwardPoint = weapon.Root.transform.InverseTransformPoint(forwardWorld);
        profile.LocalMuzzleGuardPoint = weapon.Root.transform.InverseTransformPoint(guardWorld);
        return profile;
    }

    /// <summary>
    /// These extension methods turn the stored local points back into world space using the root's
    /// current transform.
    /// </summary>
    private static Vector3 SupportPointWorld(this WeaponSupportProfile profile)
        => profile.Root!.transform.TransformPoint(profile.LocalSupportPoint);

    private static Vector3 MidForwardPointWorld(this WeaponSupportProfile profile)
        => profile.Root!.transform.TransformPoint(profile.LocalMidForwardPoint);

    private static Vector3 MuzzleGuardPointWorld(this WeaponSupportProfile profile)
        => profile.Root!.transform.TransformPoint(profile.LocalMuzzleGuardPoint);

    /// <summary>
    /// Rejects the weapon's own parts, the player's rig and hands, and other guns. It then rates
    /// stability from the attached Rigidbody: none gives 1, kinematic gives 0.92, 35 kg or more
    /// gives 0.65, and 15 kg or more gives 0.35.
    /// </summary>
    private static bool IsSupportCollider(Collider collider, WeaponSupportProfile profile, out float objectStability)
    {
        objectStability = 0f;
        if (collider == null || !collider || !collider.enabled || collider.isTrigger) return false;

        Transform transform = collider.transform;
        if (transform == null || !transform) return false;

        // Own weapon body/grip/accessories are never an external support.
        if (profile.Root != null && profile.Root && transform.IsChildOf(profile.Root.transform)) return false;
        for (int i = 0; i < profile.WeaponColliders.Length; i++)
            if (ReferenceEquals(collider, profile.WeaponColliders[i])) return false;

        try
        {
            PhysicsRig? player = Player.PhysicsRig;
            if (player != null && player && transform.IsChildOf(player.transform)) return false;
            RigManager? player_rig = Player.RigManager;
            if (player_rig != null && player_rig && transform.IsChildOf(player_rig.transform)) return false;
        }
        catch
        {
        }

        // Do not let hands or body parts count as support.
        try
        {
            if (collider.GetComponentInParent<PhysicsRig>() != null ||
                collider.GetComponentInParent<RigManager>() != null ||
                collider.GetComponentInParent<Hand>() != null)
            {
                return false;
            }

            Gun? otherGun = collider.GetComponentInParent<Gun>();
            if (otherGun != null && otherGun && !ReferenceEquals(otherGun, profile.Gun)) return false;
        }
        catch
        {
        }

        Rigidbody? attached = collider.attachedRigidbody;
        if (attached == null || !attached)
        {
            objectStability = 1f;
            return true;
        }
        if (attached.isKinematic)
        {
            objectStability = 0.92f;
            return true;
        }
        if (attached.mass >= 35f)
        {
            objectStability = 0.65f;
            return true;
        }
        if (attached.mass >= 15f)
        {
            objectStability = 0.35f;
            return true;
        }

        // Light loose props and debris do not provide a steady rest.
        return false;
    }

    /// <summary>
    /// Uses Collider.ClosestPoint only on the collider types it supports, and the bounds box
    /// otherwise or on error. A result within 0.5 mm of the query point, which includes points
    /// inside, is replaced by the bounds answer.
    /// </summary>
    private static Vector3 ClosestPoint(Collider collider, Vector3 point)
    {
        try
        {
            if (!SupportsPreciseClosestPoint(collider))
            {
                return collider.bounds.ClosestPoint(point);
            }

            Vector3 result = collider.ClosestPoint(point);
            if (Vector3.Distance(result, point) <= 0.0005f)
            {
                return collider.bounds.ClosestPoint(point);
            }

            return result;
        }
        catch
        {
            return collider.bounds.ClosestPoint(point);
        }
    }

    /// <summary>
    /// True only for box, sphere and capsule colliders and for convex mesh colliders.
    /// </summary>
    private static bool SupportsPreciseClosestPoint(Collider collider)
    {
        if (collider == null || !collider) return false;
        if (collider.TryCast<BoxCollider>() != null || collider.TryCast<SphereCollider>() != null || collider.TryCast<CapsuleCollider>() != null) return true;
        MeshCollider? mesh = collider.TryCast<MeshCollider>();
        return mesh != null && mesh && mesh.convex;
    }

    /// <summary>
    /// If the muzzle guard point lies inside or within 6 mm of a primitive or convex collider, that
    /// collider's score is multiplied by 0.35. Other collider types are never penalised.
    /// </summary>
    private static float MuzzlePenetrationPenalty(WeaponSupportProfile profile, Collider collider)
    {
        try
        {
            Vector3 muzzle = profile.MuzzleGuardPointWorld();
            if (!collider.bounds.Contains(muzzle) || !SupportsPreciseClosestPoint(collider)) return 1f;
            if (Vector3.Distance(collider.ClosestPoint(muzzle), muzzle) <= 0.006f) return 0.35f;
        }
        catch
        {
        }

        return 1f;
    }

    /// <summary>
    /// Only Handgun counts here; submachine guns get rifle-style scoring, geometry and fallback
    /// length.
    /// </summary>
    private static bool IsPistolLike(GalriBexWeaponType type) => type == GalriBexWeaponType.Handgun;

    /// <summary>
    /// The band is floor(Fatigue01 * 5), which is 0..4, or 5 only at zero stamina. Gate states take
    /// precedence over weapon details. A full line might read "Rifle | ADS | Arms 41% | fatigue 50%
    /// | RESTED 80%".
    /// </summary>
    private static void UpdateStatus(bool hasWeapon)
    {
        int band = Mathf.FloorToInt(Fatigue01 * 5f);
        if (band != _lastLoggedBand)
        {
            _lastLoggedBand = band;
            PerformanceDiagnostics.Increment("arms_stamina.band_changed");
        }

        if (!GalriBexRuntime.ModEnabled || !Enabled)
        {
            StatusLine = "Arms stamina disabled";
            return;
        }

        if (State == ArmsStaminaState.WaitingForRig)
        {
            StatusLine = "Arms stamina waiting for rig";
            return;
        }

        if (State == ArmsStaminaState.OutOfMatch)
        {
            StatusLine = $"Out of match | Arms {ArmStamina01 * 100f:0}%";
            return;
        }

        if (State == ArmsStaminaState.VehicleOrSeated)
        {
            StatusLine = "Vehicle/seated | Arms stamina passive";
            return;
        }

        if (State == ArmsStaminaState.MedicalBlocked)
        {
            StatusLine = $"Medical blocked | Arms {ArmStamina01 * 100f:0}%";
            return;
        }

        if (!hasWeapon)
        {
            StatusLine = $"Arms rested | Arms {ArmStamina01 * 100f:0}%";
            return;
        }

        string support = SupportType == EnvironmentalSupportType.None
            ? ""
            : $" | {SupportType.ToString().ToUpperInvariant()} {Support01 * 100f:0}%";
        float renderedFatigue = ResolveHitFatigueEffect();
        string fatigue = FatigueEffect01 <= 0.01f ? "" : $" | fatigue {FatigueEffect01 * 100f:0}%";
        string hit = renderedFatigue <= 0.01f ? "" : $" | hit {renderedFatigue * 100f:0}%";
        StatusLine = $"{ActiveWeaponType} | {(AdsLikeState ? "ADS" : "LOW")} | Arms {ArmStamina01 * 100f:0}%{fatigue}{hit}{support}";
    }

    /// <summary>
    /// Stamina and aim score are each published under two gauge names with the same value.
    /// </summary>
    private static void PublishDiagnostics()
    {
        PerformanceDiagnostics.Gauge("arms_stamina.value", ArmStamina01);
        PerformanceDiagnostics.Gauge("arms_stamina.stamina", ArmStamina01);
        PerformanceDiagnostics.Gauge("arms_stamina.fatigue", Fatigue01);
        PerformanceDiagnostics.Gauge("arms_stamina.fatigue_effect", FatigueEffect01);
        PerformanceDiagnostics.Gauge("arms_stamina.hit_fatigue_effect", ResolveHitFatigueEffect());
        PerformanceDiagnostics.Gauge("arms_stamina.aim_score", AimScore01);
        PerformanceDiagnostics.Gauge("arms_stamina.aim", AimScore01);
        PerformanceDiagnostics.Gauge("arms_stamina.ads", AdsLikeState ? 1 : 0);
        PerformanceDiagnostics.Gauge("arms_stamina.weapon_load", WeaponLoadMultiplier);
        PerformanceDiagnostics.Gauge("arms_stamina.support", Support01);
        PerformanceDiagnostics.Gauge("arms_stamina.support_type", (int)SupportType);
        PerformanceDiagnostics.Gauge("arms_stamina.drain_scalar", DrainScalar);
        PerformanceDiagnostics.Gauge("arms_stamina.stability_scalar", StabilityScalar);
        PerformanceDiagnostics.Gauge("arms_stamina.state", (int)State);
    }

    /// <summary>
    /// restoreRested false keeps the current stamina but still recomputes the fatigue values from
    /// it. Everything else returns to idle, and the support profile and probe history are dropped.
    /// Callers that need a different State must set it again afterwards.
    /// </summary>
    private static void ResetRuntime(bool restoreRested)
    {
        if (restoreRested) ArmStamina01 = 1f;
        Fatigue01 = 1f - ArmStamina01;
        FatigueEffect01 = CalculateFatigueEffect(Fatigue01);
        AimScore01 = 0f;
        AdsLikeState = false;
        Support01 = 0f;
        SupportType = EnvironmentalSupportType.None;
        DrainScalar = 1f;
        StabilityScalar = 1f;
        WeaponLoadMultiplier = 1f;
        ActiveWeaponType = GalriBexWeaponType.Unknown;
        State = !GalriBexRuntime.ModEnabled || !Enabled ? ArmsStaminaState.Off : ArmsStaminaState.WaitingForRig;
        _adsCandidateSince = -1f;
        _adsExitCandidateSince = -1f;
        _lastAdsCandidateAt = -999f;
        _lastAdsAt = -999f;
        _lastNonAdsAt = GalriBexClock.Now;
        _resetStaminaAfterMedicalBlock = false;
        _hitFatigueUntil = -1f;
        _hitFatigueEffect01 = 0f;
        _targetSupport01 = 0f;
        _targetSupportType = EnvironmentalSupportType.None;
        _rawSupportType = EnvironmentalSupportType.None;
        _rawSupportSince = 0f;
        _lastRawSupportAt = -999f;
        _current = default;
        _supportProfile = null;
        _hasLastProbePoint = false;
        _lastLoggedBand = -1;
        _lastReportedSupportType = EnvironmentalSupportType.None;
        // Unlike the State line above, the text here depends only on Enabled, not on the mod-wide
        // switch.
        StatusLine = Enabled ? "Arms stamina waiting for rig" : "Arms stamina disabled";
    }
}
