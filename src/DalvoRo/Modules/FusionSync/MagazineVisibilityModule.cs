/*
 * Keeps remote players' magazines visible by recording each Magazine's enabled body renderers and
 * switching them back on if they are later disabled. Harmony postfixes on magazine lifecycle
 * methods capture the magazine and force a repair on the next Update. A periodic scan of all
 * magazines acts as a fallback, and its interval backs off while it finds nothing new. While the
 * mod and networking are active, Update first runs the scan on its schedule and then, at most
 * every 0.35 seconds, repairs tracked magazines that are active and remote, dropping destroyed
 * ones. OnSceneReady clears all tracking.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync;

internal static class MagazineVisibilityModule
{
    private const float RepairInterval = 0.35f;
    private const float DiscoveryIntervalFallback = 1.5f;
    /// <summary>
    /// With hooks in place, scanning is only a safety net, so its base interval is longer than the
    /// 1.5 second fallback.
    /// </summary>
    private const float DiscoveryIntervalWithHooks = 5f;
    /// <summary>
    /// Upper limit for the doubling backoff in DiscoverActiveMagazines.
    /// </summary>
    private const float DiscoveryIntervalCeiling = 90f;
    /// <summary>
    /// Once this many entries exist, Capture refuses everything, including retries for magazines
    /// already tracked.
    /// </summary>
    private const int MaxTrackedMagazines = 192;
    private const int MaxCapturesPerDiscovery = 24;
    /// <summary>
    /// Retries allowed for a magazine whose capture found no body renderers.
    /// </summary>
    private const int MaxCaptureAttempts = 3;

    private sealed class TrackedMagazine
    {
        internal Magazine Magazine;
        /// <summary>
        /// An empty array means capture found nothing to guard; Repair then does nothing for this
        /// magazine.
        /// </summary>
        internal Renderer[] BodyRenderers = Array.Empty<Renderer>();
        internal int CaptureAttempts;
    }

    private static readonly Dictionary<int, TrackedMagazine> Tracked = new();
    /// <summary>
    /// Collects dead keys during the loop, because Tracked cannot be modified while it is being
    /// enumerated.
    /// </summary>
    private static readonly List<int> RemoveBuffer = new();
    private static Harmony _harmony;
    /// <summary>
    /// Hooks are attempted once per process, even if the attempt failed.
    /// </summary>
    private static bool _hookAttempted;
    private static bool _lifecycleHooksActive;
    private static float _nextRepairAt;
    private static float _nextDiscoveryAt;
    /// <summary>
    /// Zero until the first reset; Update treats any value of zero or less as unset.
    /// </summary>
    private static float _discoveryInterval;
    private static int _repairLogCount;
    /// <summary>
    /// Start position of the next scan, so that a pass capped at the capture limit continues where
    /// it stopped.
    /// </summary>
    private static int _discoveryResumeIndex;

    internal static void Init()
    {
        RegisterHooks();
        MelonLogger.Msg("[MagazineVisibility] Remote magazine renderer guard initialized");
    }

    internal static void OnSceneReady()
    {
        Tracked.Clear();
        RemoveBuffer.Clear();
        // Zeroed times make both discovery and repair run on the next Update.
        _nextRepairAt = 0f;
        _nextDiscoveryAt = 0f;
        _repairLogCount = 0;
        _discoveryResumeIndex = 0;
        ResetDiscoveryBackoff();
    }

    private static void ResetDiscoveryBackoff()
    {
        _discoveryInterval = _lifecycleHooksActive
            ? DiscoveryIntervalWithHooks
            : DiscoveryIntervalFallback;
    }

    internal static void Update()
    {
        if (!GalriBexRuntime.ModEnabled || !FusionSyncModule.NetworkActive) return;
        var now = GalriBexClock.Unscaled;
        if (now >= _nextDiscoveryAt)
        {
            // RegisterHooks can publish before Update runs. ResetDiscoveryBackoff owns
            // the hook-aware interval for that first scheduled discovery.
            if (_discoveryInterval <= 0f) ResetDiscoveryBackoff();
            _nextDiscoveryAt = now + _discoveryInterval;
            DiscoverActiveMagazines();
        }
        if (now < _nextRepairAt) return;
        _nextRepairAt = now + RepairInterval;

        RemoveBuffer.Clear();
        foreach (var pair in Tracked)
        {
            var tracked = pair.Value;
            var magazine = tracked?.Magazine;
            if (!magazine)
            {
                RemoveBuffer.Add(pair.Key);
                continue;
            }
            // Inactive or local magazines stay tracked but are not repaired.
            if (!magazine.gameObject.activeInHierarchy || !FusionSyncCompat.IsRemoteMagazine(magazine))
                continue;
            var restored = Repair(tracked);
            if (restored <= 0) continue;
            PerformanceDiagnostics.Increment("magazines.remote_renderers_restored", restored);
            // Logs only the first 12 restorations since the last scene reset.
            if (_repairLogCount++ < 12)
                MelonLogger.Msg($"[MagazineVisibility] Restored {restored} remote magazine renderer(s) on '{magazine.name}'");
        }
        foreach (var id in RemoveBuffer) Tracked.Remove(id);
        RemoveBuffer.Clear();
    }

    /// <summary>
    /// If any patch throws, _lifecycleHooksActive stays false and scanning keeps the faster
    /// fallback rate. Patches applied before the failure remain in place.
    /// </summary>
    private static void RegisterHooks()
    {
        if (_hookAttempted) return;
        _hookAttempted = true;
        try
        {
            var postfix = typeof(MagazineVisibilityModule).GetMethod(
                nameof(MagazineLifecyclePostfix),
                BindingFlags.Static | BindingFlags.NonPublic);
            if (postfix == null) throw new MissingMethodException("Magazine visibility postfix was not found");
            _harmony = new Harmony("GalriBex.FusionSync.MagazineVisibility");
            PatchLifecycle(nameof(Magazine.OnPoolInitialize), Type.EmptyTypes, postfix);
            PatchLifecycle("Claim", Type.EmptyTypes, postfix);
            PatchLifecycle(nameof(Magazine.OnEject), Type.EmptyTypes, postfix);
            PatchLifecycle(nameof(Magazine.OnInsert), Type.EmptyTypes, postfix);
            PatchLifecycle(nameof(Magazine.OnGrab), new[] { typeof(Hand) }, postfix);
            _lifecycleHooksActive = true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[MagazineVisibility] Lifecycle hooks unavailable; periodic repair remains active: " + ex.Message);
            PerformanceDiagnostics.Trace("magazine_visibility", "hook_failed", ex.Message);
        }
    }

    private static void PatchLifecycle(string name, Type[] parameters, MethodInfo postfix)
    {
        // Matches the exact parameter list, public or non-public, so a missing overload throws and
        // is caught by RegisterHooks.
        var method = typeof(Magazine).GetMethod(name,
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null,
            parameters,
            null);
        if (method == null) throw new MissingMethodException($"Magazine.{name} was not found");
        _harmony.Patch(method, postfix: new HarmonyMethod(postfix));
    }

    private static void MagazineLifecyclePostfix(Magazine __instance)
    {
        Capture(__instance);
        // Setting this to zero forces the next Update to repair, without waiting the 0.35 seconds.
        _nextRepairAt = 0f;
    }

    /// <summary>
    /// The scan starts at the resume index and wraps with a modulo. For example, with 100 new
    /// magazines and the index at 0, it captures entries 0 to 23, stores 24 and stops. A complete
    /// pass with no captures doubles the interval, for example 5, 10, 20, 40, 80, then 90 at the
    /// ceiling. An empty scene also counts as complete with no captures.
    /// </summary>
    private static void DiscoverActiveMagazines()
    {
        var elapsedMs = PerformanceDiagnostics.BeginAlways();
        var captured = 0;
        var finishedScan = true;
        try
        {
            var magazines = UnityEngine.Object.FindObjectsOfType<Magazine>();
            var count = magazines?.Length ?? 0;
            // Resets the index if the set of magazines shrank below it.
            if (_discoveryResumeIndex >= count) _discoveryResumeIndex = 0;
            var index = _discoveryResumeIndex;
            for (var checked_ = 0; checked_ < count; checked_++)
            {
                if (Capture(magazines[index])) captured++;
                index = (index + 1) % count;
                if (captured < MaxCapturesPerDiscovery) continue;
                _discoveryResumeIndex = index;
                finishedScan = false;
                break;
            }
            if (finishedScan) _discoveryResumeIndex = 0;
        }
        catch (Exception ex)
        {
            finishedScan = false;
            PerformanceDiagnostics.Trace("magazine_visibility", "discovery_failed", ex.Message);
        }
        finally
        {
            // A bounded pass is still incomplete. Keep the low baseline cadence
            // so the next pass resumes promptly instead of waiting through backoff.
            if (!finishedScan)
                ResetDiscoveryBackoff();
            else if (captured <= 0)
                _discoveryInterval = Mathf.Min(DiscoveryIntervalCeiling,
                    Mathf.Max(_discoveryInterval, DiscoveryIntervalFallback) * 2f);
            PerformanceDiagnostics.EndAlways("magazine_discovery", elapsedMs);
            PerformanceDiagnostics.Gauge("magazine_visibility.tracked", Tracked.Count);
            PerformanceDiagnostics.Gauge("magazine_visibility.discovery_interval", _discoveryInterval);
        }
    }

    /// <summary>
    /// Returns true only when a new or retried entry is stored, which is what the discovery cap
    /// counts. Magazines that already have renderers, or that have used up their attempts, are
    /// skipped. A different object found under the same ID starts again from zero attempts.
    /// </summary>
    private static bool Capture(Magazine magazine)
    {
        if (!magazine || Tracked.Count >= MaxTrackedMagazines) return false;
        int id;
        try { id = magazine.GetInstanceID(); }
        catch { return false; }
        var attempts = 0;
        if (Tracked.TryGetValue(id, out var existing) &&
            existing?.Magazine == magazine)
        {
            if (existing.BodyRenderers.Length > 0) return false;
            if (existing.CaptureAttempts >= MaxCaptureAttempts) return false;
            attempts = existing.CaptureAttempts;
        }
        try
        {
            var renderers = new List<Renderer>();
            foreach (var renderer in magazine.GetComponentsInChildren<Renderer>(true))
            {
                // Only renderers that are enabled at capture time are recorded, so one that is
                // already disabled is never restored.
                if (renderer && renderer.enabled && IsMagazineBodyRenderer(magazine, renderer))
                    renderers.Add(renderer);
            }
            Tracked[id] = new TrackedMagazine
            {
                Magazine = magazine,
                BodyRenderers = renderers.ToArray(),
                CaptureAttempts = attempts + 1
            };
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Excludes cartridge target subtrees, anything under a FirearmCartridge, and particle and
    /// trail renderers. Any exception also excludes the renderer.
    /// </summary>
    private static bool IsMagazineBodyRenderer(Magazine magazine, Renderer renderer)
    {
        try
        {
            var transform = renderer.transform;
            if (IsUnder(transform, magazine.firstCartridgeTarget) ||
                IsUnder(transform, magazine.secondCartridgeTarget) ||
                renderer.GetComponentInParent<FirearmCartridge>())
                return false;
            return renderer.TryCast<ParticleSystemRenderer>() == null &&
                   renderer.TryCast<TrailRenderer>() == null;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsUnder(Transform candidate, GameObject root)
    {
        if (!candidate || !root) return false;
        var rootTransform = root.transform;
        // Counts the root itself as well as any of its descendants.
        return candidate == rootTransform || candidate.IsChildOf(rootTransform);
    }

    private static int Repair(TrackedMagazine tracked)
    {
        var restored = 0;
        foreach (var renderer in tracked.BodyRenderers)
        {
            try
            {
                // Only disabled renderers on active objects are switched back on. Each renderer's
                // exceptions are ignored so that the rest still get repaired.
                if (!renderer || !renderer.gameObject.activeInHierarchy || renderer.enabled)
                    continue;
                renderer.enabled = true;
                restored++;
            }
            catch { }
        }
        return restored;
    }
}
