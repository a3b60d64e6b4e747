/*
 * Scales the local player's native walking speed cap for each movement call and holds the
 * host-controlled movement settings. Settings are loaded from MelonPreferences, can be encoded as
 * base64 JSON for transfer, and change only through ChangeSetting. For each hooked call,
 * ApplyMovement checks that the rig is local, on foot and not in a native traversal state. It then
 * combines the speed multiplier, the weapon stance factor and a grounded factor, and BeginScope
 * writes the scaled maxVelocity through a NativeMovementScope that Restore later undoes.
 * FixedUpdate, OnSceneReady and EnsureRig drop per-rig state when the scene, rig, avatar or
 * physics rig changes.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using GalriBex.Milsim;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using System.Text.Json;
using UnityEngine;
using VTRemap = Il2CppSLZ.Marrow.RemapRig;
using VRig = Il2CppSLZ.Marrow.RigManager;
using VTraversalState = Il2CppSLZ.Marrow.RemapRig.TraversalState;
using VVertState = Il2CppSLZ.Marrow.RemapRig.VertState;
using Obj = UnityEngine.Object;

namespace DalvoRo.Modules.Milsim
{
    internal static class MovementController
    {
        /// <summary>
        /// Wraps one RemapRig so NativeMovementScope can read and write its maxVelocity. Rejected
        /// lasts until Bindings is cleared. InMovement marks an open lease so a nested call on the
        /// same remap does not scale an already scaled cap.
        /// </summary>
        private sealed class Binding : INativeMovementProperties
        {
            internal readonly VTRemap Rig;
            internal bool Rejected;
            internal bool InMovement;
            internal Binding(VTRemap rig) { Rig = rig; }
            public float Velocity { get => Rig.maxVelocity; set => Rig.maxVelocity = value; }
        }
        /// <summary>
        /// Keyed by RemapRig instance id. BeginScope stops adding entries at 32, and remaps beyond
        /// that are left at native speed.
        /// </summary>
        private static readonly Dictionary<int, Binding> Bindings = new();
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<string> _config;
        private static MelonPreferences_Entry<bool> _diagnostics;
        internal static MovementSettings Settings { get; private set; } = new();
        internal static bool Active { get; private set; }
        internal static bool DiagnosticsEnabled;
        internal static string StatusLine { get; private set; } = "Native";
        internal static float MovementScalar => Active ? _appliedMultiplier : 1f;
        internal static bool HookAvailable;
        /// <summary>
        /// Instance ids last seen by EnsureRig. A missing avatar or physics rig is recorded as 0.
        /// </summary>
        private static int _rigId, _avatarId, _physicsRigId;
        private static float _nextLog;
        private static float _speed, _stanceFactor = 1f;
        /// <summary>
        /// Passed from the Harmony prefix to the postfix. A default Scope has Lease.Applied false,
        /// so Restore treats it as nothing to undo.
        /// </summary>
        internal struct Scope
        {
            internal VTRemap Rig;
            internal NativeMovementScope Lease;
            internal int BindingId;
        }
        /// <summary>
        /// These sample fields are written by ApplyMovement, BeginScope and ObserveResult, and are
        /// read only for the status line and telemetry.
        /// </summary>
        private static VTRemap _sampleRemap;
        private static UnityEngine.Vector2 _input;
        private static UnityEngine.Vector2 _solverVelocity, _solverAcceleration;
        private static bool _nativeInputPressed, _callAdapted;
        private static float _nativeCap, _adaptedCap, _appliedMultiplier;

        /// <summary>
        /// Reads MovementParametersJson and falls back to the RealismParametersJson entry when it
        /// is empty. The decoded, validated settings are written back under the first key, so later
        /// loads use it. The Jump hook is installed separately from the movement hook.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_Locomotion");
            _config = _prefs.CreateEntry("MovementParametersJson", "");
            var json = _config.Value;
            if (string.IsNullOrEmpty(json))
                json = _prefs.CreateEntry("RealismParametersJson", "").Value;
            Settings = MovementSettings.Decode(json);
            _config.Value = JsonSerializer.Serialize(Settings);
            _diagnostics = _prefs.CreateEntry("Diagnostics", false);
            DiagnosticsEnabled = _diagnostics.Value;
            _prefs.SaveToFile(false);
            ResetStatus();
            try
            {
                var original = HarmonyLib.AccessTools.Method(typeof(VTRemap), "Jump", Type.EmptyTypes);
            if (original == null) { MelonLogger.Warning("[Movement] Jump hook unavailable"); return; }
                new HarmonyLib.Harmony("GalriBex.Milsim.Movement").Patch(original,
                prefix: new HarmonyLib.HarmonyMethod(typeof(MovementController), nameof(JumpPrefix)));
            }
            catch (Exception ex) { MelonLogger.Warning($"[Movement] Jump hook unavailable: {ex.Message}"); }
        }

        /// <summary>
        /// Pipeline is JSON, then UTF-8 bytes, then base64. DecodeSettings reverses it, and empty
        /// input, input over 8192 characters or bad base64 all give default settings.
        /// </summary>
        internal static string EncodeSettings()
            => Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(Settings)));
        internal static MovementSettings DecodeSettings(string encoded)
        {
            try
            {
                return string.IsNullOrEmpty(encoded) || encoded.Length > 8192
                    ? new MovementSettings()
                    : MovementSettings.Decode(System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(encoded)));
            }
            catch { return new MovementSettings(); }
        }
        /// <summary>
        /// Null gives defaults. Validate clamps host-supplied values, and ResetStatus clears any
        /// Active flag from the previous settings.
        /// </summary>
        internal static void ApplyHostSettings(MovementSettings settings)
        {
            Settings = settings ?? new MovementSettings();
            Settings.Validate(); ResetStatus();
        }
        /// <summary>
        /// Only a manager may change settings, and non-finite values are rejected before anything
        /// changes. Toggles snap at 0.5, so 0.7 stores 1. Speed is clamped by Validate, so 3
        /// becomes 1.25 and is still reported as "Movement updated". Each change is saved and marks
        /// the module dirty.
        /// </summary>
        internal static bool ChangeSetting(string key, float value, out string result)
        {
            if (!MilsimModule.CanManage) { result = "Host controls movement"; return false; }
            if (!float.IsFinite(value)) { result = "Invalid movement speed"; return false; }
            switch (key)
            {
                case "locomotion_speed": Settings.SpeedMultiplier = value; break;
                case "locomotion_weapon_stance": Settings.WeaponStance = value >= .5f ? 1f : 0f; break;
                case "locomotion_standing_grip": Settings.StandingGrip = value >= .5f ? 1f : 0f; break;
                default: result = "Unknown movement setting"; return false;
            }
            Settings.Validate();
            _config.Value = JsonSerializer.Serialize(Settings);
            _prefs.SaveToFile(false);
            MilsimModule.MarkDirty(); result = "Movement updated"; return true;
        }
        internal static float SpeedMultiplier => Settings.SpeedMultiplier;
        internal static bool ReadySpeedEnabled => Settings.WeaponStanceEnabled;
        internal static bool SlopeGripEnabled => Settings.StandingGripEnabled;
        /// <summary>
        /// These wrappers drop the result text and return only success.
        /// </summary>
        internal static bool SetSpeedMultiplier(float value)
            => ChangeSetting("locomotion_speed", value, out _);
        internal static bool SetReadySpeedEnabled(bool value)
            => ChangeSetting("locomotion_weapon_stance", value ? 1f : 0f, out _);
        internal static bool SetSlopeGripEnabled(bool value)
            => ChangeSetting("locomotion_standing_grip", value ? 1f : 0f, out _);
        internal static string GetStatusLine() => StatusLine;
        internal static void SetDiagnostics(bool value)
        {
            DiagnosticsEnabled = value;
            _diagnostics.Value = value;
            _prefs.SaveToFile(false);
        }
        /// <summary>
        /// True while the module freezes the local player, while medical code hard-blocks movement,
        /// or while the player is down unless the lifecycle controller started the recovery. The
        /// movement prefix then skips native movement, and JumpPrefix blocks jumps.
        /// </summary>
        internal static bool SafetyBlocked => MilsimModule.ShouldFreezeLocalPlayer
            || MedicalModule.LocalMovementHardBlocked
            || (PlayerRigLifecycleController.IsDown
                && !PlayerRigLifecycleController.RecoveryStartedByLifecycle);
        /// <summary>
        /// Every condition must hold. Being down excludes the player here even during a
        /// lifecycle-started recovery, as does sitting in a seat or having onLadder above 0.
        /// </summary>
        private static bool OnFoot(VRig rig) => GalriBexRuntime.ModEnabled && HookAvailable && !GalriBexRuntime.CinematicMode && !AccessControlModule.LocalBlocked && !SafetyBlocked
            && !PlayerRigLifecycleController.IsDown
            && rig != null && rig.physicsRig != null && !rig.activeSeat && rig.physicsRig.onLadder <= 0;
        /// <summary>
        /// A remap counts as local if its parent RigManager is the player's rig, if it is the rig's
        /// hepta remap, or if it appears in remapRigs.
        /// </summary>
        internal static bool IsLocal(VTRemap remap, VRig rig)
        {
            if (remap.GetComponentInParent<VRig>() == rig || rig.remapHeptaRig == remap) return true;
            var rigs = rig.remapRigs;
            if (rigs != null)
                for (var i = 0; i < rigs.Length; i++)
                    if (rigs[i] == remap) return true;
            return false;
        }
        /// <summary>
        /// States where the native rig is climbing, on a ladder or moving onto ground. The cap is
        /// left alone in these states so native traversal keeps its own speed.
        /// </summary>
        private static bool NativeTraversal(VTRemap remap)
            => remap.travState == VTraversalState.ONTOGROUND || remap.travState == VTraversalState.PULLINGLADDER
            || remap.travState == VTraversalState.ONLADDER || remap.vertState == VVertState.CLIMBMID
            || remap.vertState == VVertState.CLIMBEND || remap.vertState == VVertState.CLIMBQUICK
            || remap.vertState == VVertState.RESET_TO_TRAV;

        private static void ResetStatus()
        {
            Active = _callAdapted = false; _appliedMultiplier = 1f; StatusLine = "Native";
        }

        /// <summary>
        /// Clears all bindings, including rejected ones, all samples, and the stance and grip
        /// helpers, so a new scene starts from native movement.
        /// </summary>
        internal static void OnSceneReady()
        {
            Bindings.Clear();
            _rigId = _avatarId = _physicsRigId = 0;
            _sampleRemap = null;
            _input = _solverVelocity = _solverAcceleration = default;
            _nativeInputPressed = _callAdapted = false;
            _speed = 0f;
            WeaponStance.Reset();
            StandingGrip.Reset();
            ResetStatus();
        }

        internal static void OnRuntimeSettingsChanged()
        {
            ResetStatus();
        }

        /// <summary>
        /// Any change in the rig, avatar or physics rig id clears Bindings, which also lifts
        /// earlier rejections, and resets status.
        /// </summary>
        private static void EnsureRig(VRig rig)
        {
            int avatar = rig.avatar ? rig.avatar.GetInstanceID() : 0;
            int physics = rig.physicsRig ? rig.physicsRig.GetInstanceID() : 0;
            if (_rigId == rig.GetInstanceID() && _avatarId == avatar && _physicsRigId == physics) return;
            _rigId = rig.GetInstanceID(); _avatarId = avatar; _physicsRigId = physics;
            Bindings.Clear(); ResetStatus();
        }

        /// <summary>
        /// _speed is the horizontal size of body velocity relative to ground velocity. A body at
        /// (3, 0, 4) on still ground gives 5. Standing grip runs only when on foot with the setting
        /// enabled.
        /// </summary>
        internal static void FixedUpdate()
        {
            var rig = BoneLib.Player.RigManager;
            if (rig == null || rig.physicsRig == null) { ResetStatus(); return; }
            EnsureRig(rig);
            var relative = rig.physicsRig.wholeBodyVelocity - rig.physicsRig.groundVelocity;
            _speed = new UnityEngine.Vector2(relative.x, relative.z).magnitude;
            var foot = OnFoot(rig) && rig.remapHeptaRig != null && !NativeTraversal(rig.remapHeptaRig);
            if (!foot) ResetStatus();
            StandingGrip.FixedUpdate(rig, foot && Settings.StandingGripEnabled);
        }

        /// <summary>
        /// Returns a default scope, leaving native speed unchanged, for non-local remaps, off-foot
        /// states, traversal on either the called remap or the hepta remap, and nested calls.
        /// </summary>
        internal static Scope ApplyMovement(VTRemap remap, UnityEngine.Vector2 axis, bool inputPressed, float dt)
        {
            var rig = BoneLib.Player.RigManager;
            if (rig == null || remap == null || !IsLocal(remap, rig)) return default;
            EnsureRig(rig);
            if (!OnFoot(rig)) { ResetStatus(); return default; }
            var body = rig.remapHeptaRig != null ? rig.remapHeptaRig : remap;
            if (NativeTraversal(remap) || NativeTraversal(body)) { ResetStatus(); return default; }
            int bindingId = remap.GetInstanceID();
            // A call on a remap that already holds an open lease gets no second scaling.
            if (Bindings.TryGetValue(bindingId, out var active) && active.InMovement) return default;
            _sampleRemap = remap; _input = axis; _nativeInputPressed = inputPressed;
            // Both caps start at the native maxVelocity. BeginScope replaces _adaptedCap with the
            // cap it actually wrote.
            _nativeCap = _adaptedCap = remap.maxVelocity; _callAdapted = false;
            float multiplier = MovementSettings.Bounded(Settings.SpeedMultiplier);
            // With speed 0.6, stance enabled at SpeedFactor 0.5 and a grounded rig, 0.6 × 0.5 ×
            // 0.97 gives 0.291. A native cap of 4 then becomes 1.164. The stance factor is held
            // within 0.4 to 1.
            _stanceFactor = Settings.WeaponStanceEnabled ? Math.Clamp(WeaponStance.SpeedFactor, .4f, 1f) : 1f;
            // This factor depends only on travState being GROUNDED, not on the StandingGrip
            // setting.
            float standingGrip = remap.travState == VTraversalState.GROUNDED ? .97f : 1f;
            multiplier = MovementSettings.Bounded(multiplier * _stanceFactor * standingGrip);
            // A product of exactly 1 needs no write, so no lease is opened.
            if (multiplier == 1f) { ResetStatus(); return default; }
            return BeginScope(remap, multiplier);
        }

        /// <summary>
        /// Creates a binding on first use and marks it InMovement before writing. If nothing was
        /// written, the flag is cleared at once. A failed write rejects the binding, and the
        /// returned scope then has Lease.Applied false, so Restore skips it.
        /// </summary>
        private static Scope BeginScope(VTRemap remap, float multiplier)
        {
            int bindingId = remap.GetInstanceID();
            if (!Bindings.TryGetValue(bindingId, out var binding))
            {
                if (Bindings.Count >= 32) return default;
                binding = new Binding(remap); Bindings.Add(bindingId, binding);
            }
            if (binding.Rejected || binding.InMovement) { Active = false; return default; }
            binding.InMovement = true;
            var lease = NativeMovementScope.BeginMovement(binding, multiplier);
            var scope = new Scope { Rig = remap, BindingId = bindingId, Lease = lease };
            _appliedMultiplier = multiplier; _adaptedCap = lease.CallVelocityCap;
            bool applied = lease.Applied && !lease.Failed;
            Active = applied;
            _callAdapted = applied;
            if (!lease.Applied) binding.InMovement = false;
            if (lease.Failed) Reject(binding);
            return scope;
        }

        /// <summary>
        /// Lease.Restore clears Applied when the original is back or a conflict is found, and the
        /// finally block then releases InMovement. A conflict or failure rejects the binding, so
        /// later calls on that remap stay native.
        /// </summary>
        internal static void Restore(ref Scope scope)
        {

            if (!scope.Lease.Applied) return;
            try
            {
                if (!scope.Rig) return;
                scope.Lease.Restore();
                if (scope.Lease.Conflict || scope.Lease.Failed)
                {
                    if (Bindings.TryGetValue(scope.BindingId, out var binding)) Reject(binding);
                }
            }
            catch
            { Active = false; PerformanceDiagnostics.Increment("movement.restore_failure", 1); }
            finally
            {
                if (!scope.Lease.Applied && Bindings.TryGetValue(scope.BindingId, out var binding)) binding.InMovement = false;
            }
        }

        /// <summary>
        /// Marks the binding only once, so the warning is logged once per binding.
        /// </summary>
        private static void Reject(Binding binding)
        {
            if (binding.Rejected) return;
            binding.Rejected = true; Active = false;
            MelonLogger.Warning("[Movement] Native property conflict/accessor failure; released this remap until rig replacement");
        }

        /// <summary>
        /// Returning false cancels the native jump for the local rig while it is safety-blocked or
        /// down. Any error lets the jump go ahead.
        /// </summary>
        private static bool JumpPrefix(VTRemap __instance)
        {
            try
            {
                var rig = BoneLib.Player.RigManager;
                if (!GalriBexRuntime.ModEnabled || rig == null || __instance == null || !IsLocal(__instance, rig)) return true;
                return !SafetyBlocked && !PlayerRigLifecycleController.IsDown;
            }
            catch { return true; }
        }

        /// <summary>
        /// Samples only the remap that ApplyMovement last recorded, so calls on other remaps do not
        /// overwrite the diagnostics.
        /// </summary>
        internal static void ObserveResult(VTRemap remap)
        {
            if (!remap || remap != _sampleRemap) return;
            try
            {
                _solverVelocity = remap.GetVelocity();
                _solverAcceleration = remap.GetAcceleration();
            }
            catch { PerformanceDiagnostics.Increment("movement.result_unavailable", 1); }
        }

        /// <summary>
        /// Updates at most every 0.2 seconds of real time. The status line shows the multiplier as
        /// a percentage, so 0.582 shows as about 58 percent, and adds the stance label when stance
        /// scaling is active. Telemetry uses invariant culture and is sent only when diagnostics
        /// are on.
        /// </summary>
        internal static void UpdateDiagnostics()
        {
            if (Time.realtimeSinceStartup < _nextLog) return;
            _nextLog = Time.realtimeSinceStartup + .2f;
            StatusLine = Active
                ? (Settings.WeaponStanceEnabled && WeaponStance.Current != WeaponStance.Stance.None
                    ? $"Native | {_appliedMultiplier:P0} | {WeaponStance.Label} x{_stanceFactor:0.00}"
                    : $"Native | {_appliedMultiplier:P0}")
                : "Native / held";
            if (StandingGrip.Gripping) StatusLine += " | grip";
            if (!DiagnosticsEnabled) return;
            DiagnosticsTelemetry.Event("locomotion", "sample", "info",
                string.Create(System.Globalization.CultureInfo.InvariantCulture, $"mode=native multiplier={_appliedMultiplier:0.000} " +
                    $"stance={WeaponStance.Label} stanceFactor={_stanceFactor:0.000} aim={WeaponStance.AimScore01:0.00} match={MilsimModule.SessionActive} active={Active} " +
                    $"input={_input.x:0.000},{_input.y:0.000} nativeInputPressed={_nativeInputPressed} " +
                    $"nativeCap={_nativeCap:0.000} adaptedCap={_adaptedCap:0.000} callAdapted={_callAdapted} " +
                    $"speed={_speed:0.000} solverVelocity={_solverVelocity.x:0.000},{_solverVelocity.y:0.000} " +
                    $"solverAcceleration={_solverAcceleration.x:0.000},{_solverAcceleration.y:0.000} safety={SafetyBlocked} standingGrip={StandingGrip.Gripping}"));
        }
    }
    /// <summary>
    /// Settings are stored as public properties so JsonSerializer writes them. The internal Enabled
    /// helpers are not serialized.
    /// </summary>
    internal sealed class MovementSettings
    {
        internal const int MaxJsonLength = 32768;
        internal const int CurrentVersion = 5;
        internal const float DefaultSpeed = .6f;
        internal const float MinimumSpeed = .1f;
        internal const float MaximumSpeed = 1.25f;
        public int Version { get; set; } = CurrentVersion;
        public float SpeedMultiplier { get; set; } = DefaultSpeed;
        public float WeaponStance { get; set; } = 1f;
        public float StandingGrip { get; set; } = 1f;
        internal bool WeaponStanceEnabled => WeaponStance >= .5f;
        internal bool StandingGripEnabled => StandingGrip >= .5f;
        /// <summary>
        /// Only finite values below 0.5 turn a toggle off. NaN, infinity or 0.5 and above all store
        /// 1.
        /// </summary>
        internal void Validate()
        {
            Version = CurrentVersion;
            SpeedMultiplier = Bounded(SpeedMultiplier);
            WeaponStance = float.IsFinite(WeaponStance) && WeaponStance < .5f ? 0f : 1f;
            StandingGrip = float.IsFinite(StandingGrip) && StandingGrip < .5f ? 0f : 1f;
        }

        /// <summary>
        /// A missing Version is read as version 1. A non-integer or out-of-range Version gives
        /// defaults. Before version 3 the speed key is WalkMultiplier. Certain listed stored speeds
        /// are replaced by DefaultSpeed, so version 2 with 0.85 loads as 0.6.
        /// </summary>
        internal static MovementSettings Decode(string json)
        {
            if (string.IsNullOrWhiteSpace(json) || json.Length > MaxJsonLength) return new MovementSettings();
            try
            {
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return new MovementSettings();
                int version = 1;
                if (root.TryGetProperty("Version", out var versionValue) &&
                    (!versionValue.TryGetInt32(out version) || version < 1 || version > CurrentVersion)) return new MovementSettings();
                float speed = ReadFloat(root, version >= 3 ? "SpeedMultiplier" : "WalkMultiplier", DefaultSpeed);
                if (version == 1)
                {
                    int revision = 0;
                    if (root.TryGetProperty("SpeedRevision", out var revisionElement) && !revisionElement.TryGetInt32(out revision))
                        return new MovementSettings();
                    float brisk = ReadFloat(root, "BriskMultiplier", 1.1f);
                    if ((revision < 1 && speed == .45f && brisk == .65f) || (revision < 2 && speed == DefaultSpeed && brisk == .8f)) speed = DefaultSpeed;
                }
                // && binds tighter than ||, so this reads as (version ≤ 3 and 0.85) or (version 4
                // and 0.8).
                if (version <= 3 && speed == .85f || version == 4 && speed == .8f) speed = DefaultSpeed;
                float stance = ReadFloat(root, "WeaponStance", 1f);
                float grip = ReadFloat(root, "StandingGrip", 1f);
                var settings = new MovementSettings { SpeedMultiplier = speed, WeaponStance = stance, StandingGrip = grip };
                settings.Validate(); return settings;
            }
            catch (JsonException) { return new MovementSettings(); }
            catch (InvalidOperationException) { return new MovementSettings(); }
            catch (FormatException) { return new MovementSettings(); }
        }

        /// <summary>
        /// Falls back when the property is missing, is not a number, or does not fit a float.
        /// </summary>
        private static float ReadFloat(JsonElement root, string name, float fallback)
        {
            return root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number && element.TryGetSingle(out var value) ? value : fallback;
        }

        /// <summary>
        /// Non-finite values become DefaultSpeed before clamping. NaN gives 0.6, 5 gives 1.25 and 0
        /// gives 0.1.
        /// </summary>
        internal static float Bounded(float value)
            => Math.Clamp(float.IsFinite(value) ? value : DefaultSpeed, MinimumSpeed, MaximumSpeed);

        /// <summary>
        /// NaN signals that no cap should be written. That happens for a non-positive or non-finite
        /// native cap, a multiplier outside 0.1 to 1.25, or a non-positive result. The product is
        /// computed in double, so a cap of 4 with 0.291 gives 1.164.
        /// </summary>
        internal static float NativeCap(float nativeCap, float multiplier)
        {
            if (!float.IsFinite(nativeCap) || nativeCap <= 0f || !float.IsFinite(multiplier)
                || multiplier < MinimumSpeed || multiplier > MaximumSpeed) return float.NaN;
            var adjusted = (float)((double)nativeCap * multiplier);
            return float.IsFinite(adjusted) && adjusted > 0f ? adjusted : float.NaN;
        }
    }
    /// <summary>
    /// Lets NativeMovementScope work on any velocity property, not only a RemapRig.
    /// </summary>
    internal interface INativeMovementProperties
    {
        float Velocity { get; set; }
    }
    /// <summary>
    /// Remembers the value found and the value written. Applied is true only between a successful
    /// write and its restore.
    /// </summary>
    internal struct NativeMovementScope
    {
        private INativeMovementProperties _properties; private float _original, _written;
        internal bool Failed { get; private set; }
        internal bool Conflict { get; private set; }
        internal bool Applied { get; private set; }
        internal float CallVelocityCap => _written;
        /// <summary>
        /// A NaN cap marks Failed without writing. If the write itself throws after Applied is set,
        /// the catch marks Failed and tries to restore the original at once.
        /// </summary>
        internal static NativeMovementScope BeginMovement(INativeMovementProperties properties, float multiplier)
        {
            var scope = new NativeMovementScope { _properties = properties };
            try
            {
                scope._original = properties.Velocity; scope._written = MovementSettings.NativeCap(scope._original, multiplier);
                if (!float.IsFinite(scope._written)) { scope.Failed = true; return scope; }
                scope.Applied = true; properties.Velocity = scope._written;
            }
            catch { scope.Failed = true; scope.Restore(); }
            return scope;
        }

        /// <summary>
        /// Checks the current value first. If it already equals the original there is nothing to
        /// do. If it is neither the original nor the written value, something else changed it, so
        /// the scope records Conflict and leaves it. Otherwise it writes the original back. An
        /// exception sets Failed and leaves Applied true.
        /// </summary>
        internal void Restore()
        {
            if (!Applied) return;
            try
            {
                float current = _properties.Velocity;
                if (current == _original) { Applied = false; return; }
                if (current != _written) { Conflict = true; Applied = false; return; }
                _properties.Velocity = _original; Applied = false;
            }
            catch { Failed = true; }
        }
    }
}
