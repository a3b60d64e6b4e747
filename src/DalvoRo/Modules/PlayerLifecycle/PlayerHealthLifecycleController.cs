/*
 * Keeps the local player's native health in an invincible state while control is requested, and
 * puts back the mortality settings it found once control ends. UpdateControl is meant to be called
 * repeatedly. When the Player_Health instance is replaced, it releases the old one and captures
 * the new one; otherwise it reapplies the hold. While a LabFusion session is active, it also takes
 * over LabFusion's local mortality override and hands it back when the session ends. The second
 * class records peak speeds of recently released pooled items and clamps their velocities for a
 * fixed number of physics steps.
 */
using Il2CppSLZ.Marrow;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow.Pool;
using BoneLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.PlayerLifecycle;

internal static class PlayerHealthLifecycleController
{
    // Preserve the native mortality configuration whenever our controlled Player_Health
    // object is replaced.
    private static Player_Health _controlledHealth;
    /// <summary>
    /// These are the settings captured from _controlledHealth before the hold was applied. They
    /// only mean something while _controlledHealth is non-null, and ReleaseControl writes them
    /// back.
    /// </summary>
    private static Health.HealthMode _previousMode;
    private static bool _previousReloadLevelOnDeath;
    private static bool _previousSlowMoOnDeath;

    // Release any transferable LabFusion override only if this lifecycle set it.
    private static bool? _previousFusionMortalityOverride;
    /// <summary>
    /// This stays set after the first successful capture so later calls do not record the already
    /// forced false value as the previous one.
    /// </summary>
    private static bool _fusionOverrideOwned;

    /// <summary>
    /// Set only at the end of a requested UpdateControl call that found local health, and cleared
    /// by ReleaseControl. A requested call that finds no health leaves it as it was.
    /// </summary>
    internal static bool ControlActive { get; private set; }

    internal static void UpdateControl(bool requested)
    {
        var health = TryGetLocalHealth();
        if (!requested)
        {
            ReleaseControl("lifecycle control disabled");
            return;
        }
        if (!health)
            return;

        // Releasing first restores the old instance's saved settings before CaptureAndApply
        // overwrites the stored values with the new instance's.
        if (_controlledHealth != health)
        {
            ReleaseControl("local health instance changed");
            CaptureAndApply(health);
        }
        else
        {
            // Reapplied on every call, so any change made to the held fields since the last call
            // is overwritten.
            ApplyNativeHold(health);
        }

        if (FusionSyncModule.NetworkActive && !_fusionOverrideOwned)
        {
            try
            {
                _previousFusionMortalityOverride = LabFusion.Player.LocalHealth.MortalityOverride;
                LabFusion.Player.LocalHealth.MortalityOverride = false;
                _fusionOverrideOwned = true;
            }
            catch (Exception e)
            {
                // The ownership flag stays false after a failure, so the next call tries the
                // capture again.
                DiagnosticsTelemetry.Event("lifecycle", "fusion_mortality_hold_failed", "warning", e.Message);
            }
        }
        else if (!FusionSyncModule.NetworkActive && _fusionOverrideOwned)
        {
            // When the network ends, the captured value is restored, errors are ignored, and
            // ownership is cleared so that a later session captures afresh.
            try { LabFusion.Player.LocalHealth.MortalityOverride = _previousFusionMortalityOverride; } catch { }
            _previousFusionMortalityOverride = null;
            _fusionOverrideOwned = false;
        }

        ControlActive = true;
    }

    /// <summary>
    /// Refills native health and asks FusionSyncCompat to refill the LabFusion side. It then
    /// reapplies the hold when this instance is the controlled one, so the invincible settings are
    /// in force after the refill. The result text says whether the LabFusion refill was sent.
    /// </summary>
    internal static bool RestoreFullHealth(out string result)
    {
        var health = TryGetLocalHealth();
        if (!health)
        {
            result = "Native Player_Health not found";
            return false;
        }
        try
        {
            health.SetFullHealth();
            bool sent = FusionSyncCompat.TrySetLocalFullHealth();
            if (ControlActive && _controlledHealth == health)
                ApplyNativeHold(health);
            result = sent ? "Native and LabFusion health restored" : "Native health restored";
            DiagnosticsTelemetry.Event("lifecycle", "health_recovered", "info", result);
            return true;
        }
        catch (Exception e)
        {
            result = "Health recovery failed: " + e.Message;
            DiagnosticsTelemetry.Event("lifecycle", "health_recovery_failed", "error", e.Message);
            return false;
        }
    }

    /// <summary>
    /// True only when the given health is the current rig's health object. A missing rig, a missing
    /// health or any exception gives false.
    /// </summary>
    internal static bool IsLocal(Health health)
    {
        if (health == null)
            return false;
        try
        {
            var rig = Player.RigManager;
            return rig && rig.health && rig.health == health;
        }
        catch
        {
            return false;
        }
    }

    internal static void Reset(string reason)
    {
        ReleaseControl(reason);
    }

    /// <summary>
    /// The capture must run before ApplyNativeHold; otherwise the held values would be stored as
    /// the previous ones.
    /// </summary>
    private static void CaptureAndApply(Player_Health health)
    {
        _controlledHealth = health;
        _previousMode = health.healthMode;
        _previousReloadLevelOnDeath = health.reloadLevelOnDeath;
        _previousSlowMoOnDeath = health.slowMoOnDeath;
        ApplyNativeHold(health);
        DiagnosticsTelemetry.Event(
            "lifecycle",
            "native_mortality_held",
            "info",
            $"previous mode {_previousMode}");
    }

    private static void ApplyNativeHold(Player_Health health)
    {
        health.healthMode = Health.HealthMode.Invincible;
        health.reloadLevelOnDeath = false;
        health.slowMoOnDeath = false;
    }

    /// <summary>
    /// Restores native settings only if the controlled instance still exists, swallowing errors,
    /// and then restores the LabFusion override if it is owned. The event is logged only when
    /// control was active, and all state is cleared on every call.
    /// </summary>
    private static void ReleaseControl(string reason)
    {
        if (_controlledHealth)
        {
            try
            {
                _controlledHealth.healthMode = _previousMode;
                _controlledHealth.reloadLevelOnDeath = _previousReloadLevelOnDeath;
                _controlledHealth.slowMoOnDeath = _previousSlowMoOnDeath;
            }
            catch { }
        }
        if (_fusionOverrideOwned)
        {
            try { LabFusion.Player.LocalHealth.MortalityOverride = _previousFusionMortalityOverride; } catch { }
        }
        if (ControlActive)
        {
            DiagnosticsTelemetry.Event(
                "lifecycle",
                "native_mortality_released",
                "info",
                reason ?? "released");
        }
        _controlledHealth = null;
        _previousFusionMortalityOverride = null;
        _fusionOverrideOwned = false;
        ControlActive = false;
    }

    /// <summary>
    /// Prefers the rig's health cast to Player_Health and falls back to searching the rig's
    /// children. Any exception yields null.
    /// </summary>
    private static Player_Health TryGetLocalHealth()
    {
        try
        {
            var rig = Player.RigManager;
            if (!rig)
                return null;
            var health = rig.health ? rig.health.TryCast<Player_Health>() : null;
            return health ? health : rig.GetComponentInChildren<Player_Health>();
        }
        catch
        {
            return null;
        }
    }
}

/// <summary>
/// Records the peak velocity of a recently released held item and, for a short
/// number of FixedUpdate steps, clamps its linear and angular velocity.
/// </summary>
internal static class PlayerHeldItemStabilizer
{
    /// <summary>
    /// There is one record per tracked root. Clamps counts every linear and angular clamp across
    /// all bodies over the whole window.
    /// </summary>
    private sealed class Entry
    {
        internal GameObject Root;
        internal Il2CppArrayBase<Rigidbody> Bodies;
        internal int StepsLeft;
        internal float PeakVelocity;
        internal int Clamps;
    }

    private static readonly List<Entry> Entries = new List<Entry>();
    /// <summary>
    /// The window is 24 FixedUpdate calls, so its length in seconds depends on the physics
    /// timestep. The ceilings are in m/s and rad/s.
    /// </summary>
    private const int StabilizeSteps = 24;
    private const float VelocityCeiling = 0.35f;
    private const float AngularVelocityCeiling = 1.5f;

    /// <summary>
    /// Resolves the root up to a Poolee that has a SpawnableCrate, ignoring anything else, and
    /// gathers all rigidbodies including inactive ones. Tracking the same root again resets its
    /// window and counters instead of adding a duplicate entry.
    /// </summary>
    internal static void Track(GameObject root)
    {
        if (!root)
            return;
        try
        {
            var poolee = root.GetComponentInParent<Poolee>();
            if (poolee == null || !poolee || !poolee.SpawnableCrate)
                return;
            var normalized = poolee.gameObject;
            var bodies = normalized.GetComponentsInChildren<Rigidbody>(true);
            if (bodies == null || bodies.Length == 0)
                return;

            int index = Entries.FindIndex(entry => entry.Root == normalized);
            var entry = index >= 0 ? Entries[index] : new Entry();
            entry.Root = normalized;
            entry.Bodies = bodies;
            entry.StepsLeft = StabilizeSteps;
            entry.PeakVelocity = 0f;
            entry.Clamps = 0;
            if (index < 0)
                Entries.Add(entry);
        }
        catch (Exception e)
        {
            DiagnosticsTelemetry.Event("lifecycle", "held_item_stabilize_failed", "warning", e.Message);
        }
    }

    internal static void FixedUpdate()
    {
        // Iterates backwards because Finish removes the entry at i.
        for (int i = Entries.Count - 1; i >= 0; i--)
        {
            Entry entry = Entries[i];
            // Entries whose root was destroyed, or whose window is used up, are removed without
            // clamping.
            if (entry == null || !entry.Root || entry.Bodies == null || entry.StepsLeft <= 0)
            {
                Finish(i);
                continue;
            }
            // Decremented before clamping, so an entry clamps on 24 calls and is finished on the
            // 24th.
            entry.StepsLeft--;
            try
            {
                for (int b = 0; b < entry.Bodies.Length; b++)
                {
                    Rigidbody body = entry.Bodies[b];
                    if (!body)
                        continue;
                    // Non-finite velocities are neither recorded nor clamped. The peak is taken
                    // before clamping, so it shows the speed the body actually had.
                    Vector3 velocity = body.velocity;
                    if (IsFinite(velocity))
                    {
                        float magnitude = velocity.magnitude;
                        if (magnitude > entry.PeakVelocity)
                            entry.PeakVelocity = magnitude;
                        if (magnitude > VelocityCeiling)
                        {
                            // For example, (3, 4, 0) m/s has magnitude 5, so the peak becomes 5
                            // and the velocity becomes (0.21, 0.28, 0) in the same direction.
                            body.velocity = velocity.normalized * VelocityCeiling;
                            entry.Clamps++;
                        }
                    }
                    Vector3 angular = body.angularVelocity;
                    // For example, an angular velocity of 3 rad/s about one axis is scaled to 1.5
                    // rad/s about the same axis.
                    if (IsFinite(angular) && angular.magnitude > AngularVelocityCeiling)
                    {
                        body.angularVelocity = angular.normalized * AngularVelocityCeiling;
                        entry.Clamps++;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception drops the entry for the rest of its window.
                DiagnosticsTelemetry.Event("lifecycle", "held_item_stabilize_failed", "warning", e.Message);
                Finish(i);
                continue;
            }
            if (entry.StepsLeft <= 0)
                Finish(i);
        }
    }

    internal static void Clear()
    {
        // Drops every entry without logging its stabilization summary.
        Entries.Clear();
    }

    private static void Finish(int index)
    {
        // Bounds-checked so that an index already removed does not throw. A log line appears only
        // when at least one clamp happened.
        Entry entry = index >= 0 && index < Entries.Count ? Entries[index] : null;
        if (entry != null && entry.Clamps > 0)
        {
            DiagnosticsTelemetry.Event(
                "lifecycle",
                "held_item_release_stabilized",
                "info",
                $"root={entry.Root?.name ?? "unknown"} peak={entry.PeakVelocity:0.###}m/s " +
                    $"clamps={entry.Clamps}");
        }
        if (index >= 0 && index < Entries.Count)
            Entries.RemoveAt(index);
    }

    private static bool IsFinite(Vector3 value)
    {
        return IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);
    }

    private static bool IsFinite(float value)
    {
        return !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
