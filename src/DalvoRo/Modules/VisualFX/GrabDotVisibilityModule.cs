/*
 * Hides pickup grab-dot renderers while the HideGrabDots preference and the master switch are both
 * on, and releases them when either turns off. Dots are found in three ways: Harmony postfixes on
 * InteractableIcon Awake and OnEnable, full sweeps of every loaded icon, and rechecks queued for
 * pooled spawns that are drained on the next Update. Each hidden renderer is recorded in Overrides
 * and held through OwnedRendererVisibility under one shared owner token. Reconcile passes reassert
 * entries that still qualify and release the rest, and GrabDotRendererTarget decides which
 * renderers qualify.
 */
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Interaction;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.VisualFX;

/// <summary>
/// Identifies only entities whose sole renderer is a pickup/grab marker.
/// Weapon slots, grips, guns, and generic interactables retain ownership of
/// their renderer state; never treat every InteractableIcon as disposable.
/// </summary>
internal static class GrabDotRendererTarget
{
    /// <summary>
    /// True only for a live, non-skinned renderer that is the icon's own iconRenderer and sits on
    /// the icon's transform or below it. Its GameObject must also carry no Gun, WeaponSlot, Grip,
    /// InteractableHost or Poolee component.
    /// </summary>
    internal static bool IsDedicated(InteractableIcon? icon, Renderer? renderer)
    {
        if (!icon || !renderer || icon.iconRenderer != renderer ||
            renderer.TryCast<SkinnedMeshRenderer>() != null)
        {
            return false;
        }

        var iconTransform = icon.transform;
        var rendererTransform = renderer.transform;

        if (rendererTransform != iconTransform && !rendererTransform.IsChildOf(iconTransform))
            return false;

        var owner = renderer.gameObject;

        return !owner.GetComponent<Gun>() &&
               !owner.GetComponent<WeaponSlot>() &&
               !owner.GetComponent<Grip>() &&
               !owner.GetComponent<InteractableHost>() &&
               !owner.GetComponent<Poolee>();
    }
}

internal static class GrabDotVisibilityModule
{
    private const float ReconcileIntervalSeconds = 2f;
    private const int MaxQueuedRechecks = 256;

    private static readonly List<InteractableIcon> PendingRecheck = new();
    /// <summary>
    /// Single token passed to every Acquire, Reassert and Release call, identifying this module's
    /// holds to OwnedRendererVisibility.
    /// </summary>
    private static readonly object VisibilityOwner = new();
    /// <summary>
    /// Keyed by renderer instance ID, so reapplying to the same renderer overwrites one entry
    /// rather than adding another.
    /// </summary>
    private static readonly Dictionary<int, (Renderer Renderer, InteractableIcon Icon)>
        Overrides = new();
    /// <summary>
    /// Scratch list of keys to drop, filled during enumeration and removed afterwards because
    /// Overrides cannot change while it is being iterated.
    /// </summary>
    private static readonly List<int> Retired = new();

    private static MelonPreferences_Category? _prefs;
    private static MelonPreferences_Entry<bool>? _pHideGrabDots;

    private static HarmonyLib.Harmony? _harmony;
    private static bool _hooksInstalled;
    private static float _nextReconcileAt;
    private static float _nextDiscoveryAt;

    private static void RestoreOverrides()
    {
        foreach (var item in Overrides)
        {
            OwnedRendererVisibility.Release(item.Value.Renderer, item.Key, VisibilityOwner);
        }
        Overrides.Clear();
    }

    private static bool OverrideRenderer(InteractableIcon icon, Renderer renderer)
    {
        if (!GrabDotRendererTarget.IsDedicated(icon, renderer))
            return false;

        var key = renderer.GetInstanceID();
        // Read before Acquire, so the result is true only when the renderer was not already
        // force-off; ApplyToLoadedIcons counts those as changed.
        var baseline = !renderer.forceRenderingOff;

        OwnedRendererVisibility.Acquire(renderer, VisibilityOwner);
        Overrides[key] = (renderer, icon);
        OwnedRendererVisibility.Reassert(renderer, VisibilityOwner);

        return baseline;
    }

    private static void ReconcileOverrides()
    {
        Retired.Clear();

        // Entries whose icon or renderer no longer qualifies, including destroyed ones, are
        // released; the rest are reasserted.
        foreach (var item in Overrides)
        {
            if (GrabDotRendererTarget.IsDedicated(item.Value.Icon, item.Value.Renderer))
            {
                OwnedRendererVisibility.Reassert(item.Value.Renderer, VisibilityOwner);
            }
            else
            {
                OwnedRendererVisibility.Release(item.Value.Renderer, item.Key, VisibilityOwner);
                Retired.Add(item.Key);
            }
        }

        foreach (var key in Retired)
            Overrides.Remove(key);
    }

    /// <summary>
    /// Pool Despawn can return an active pooled item before its dot renderer
    /// signals disablement. Retire every entry inside the exact clone, then let
    /// the reused clone's spawn/enable pass create a new forced entry.
    /// </summary>
    internal static void RetirePooledObject(GameObject? root)
    {
        if (!root) return;

        // Also retires entries whose renderer or icon was destroyed. IsChildOf counts root itself,
        // so components on the clone root match too.
        Retired.Clear();
        foreach (var item in Overrides)
        {
            var renderer = item.Value.Renderer;
            var icon = item.Value.Icon;
            if (!renderer || !icon ||
                renderer.transform.IsChildOf(root.transform) ||
                icon.transform.IsChildOf(root.transform))
            {
                OwnedRendererVisibility.Release(renderer, item.Key, VisibilityOwner);
                Retired.Add(item.Key);
            }
        }
        foreach (var key in Retired)
            Overrides.Remove(key);

        // Queued rechecks for dead icons or for icons inside the clone are dropped, so the drain
        // does not touch the despawned instance.
        PendingRecheck.RemoveAll(icon =>
            !icon || icon.transform.IsChildOf(root.transform));
    }

    internal static void OnPooledObjectSpawned(GameObject? root)
    {
        // Includes inactive children, and each icon is rechecked on the next Update rather than
        // hidden now.
        if (!ShouldHide || !root) return;
        try
        {
            foreach (var icon in root.GetComponentsInChildren<InteractableIcon>(true))
                QueueRecheck(icon);
        }
        catch (Exception ex)
        {
            PerformanceDiagnostics.Trace("grab_dots", "pool_requeue_failed", ex.Message);
        }
    }

    internal static bool HideGrabDots { get; private set; }
    /// <summary>
    /// Both the preference and the master switch, which itself honours access restrictions, must be
    /// on for dots to stay hidden.
    /// </summary>
    private static bool ShouldHide => HideGrabDots && GalriBexRuntime.ModEnabled;

    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_GrabDots");
        _pHideGrabDots = _prefs.CreateEntry("HideGrabDots", false);

        // Hooks go in before the sweep, so icons created after Init are caught by the postfix.
        HideGrabDots = _pHideGrabDots.Value;
        RegisterLifecycleHooks();
        ApplyToLoadedIcons();
        MelonLogger.Msg($"[GrabDots] Item grab dots {(HideGrabDots ? "hidden" : "visible")}");
    }

    internal static void SetHideGrabDots(bool value)
    {
        if (HideGrabDots == value)
            return;

        HideGrabDots = value;
        _pHideGrabDots!.Value = value;
        _prefs!.SaveToFile(false);
        ApplyToLoadedIcons();
        DiagnosticsTelemetry.Event(
            "visuals", "grab_dots_changed", "info", value ? "hidden" : "visible");

        MelonLogger.Msg($"[GrabDots] Item grab dots {(value ? "hidden" : "visible")}");
    }

    internal static void OnSceneReady()
    {
        ApplyToLoadedIcons();
    }

    /// <summary>
    /// Drops rechecks queued before the level change and re-sweeps every
    /// loaded icon once.
    /// </summary>
    internal static void OnLevelReady()
    {
        PendingRecheck.Clear();
        ApplyToLoadedIcons();
    }

    /// <summary>
    /// Restores every held dot when hiding no longer applies (for instance
    /// when the master switch goes off), and reapplies on re-enable.
    /// </summary>
    internal static void OnRuntimeSettingsChanged()
    {
        ApplyToLoadedIcons();
    }

    internal static void Update()
    {
        // Drains before the ShouldHide check, so the queue empties even when hiding is off.
        DrainPendingRechecks();

        if (!ShouldHide) return;
        if (GalriBexClock.Now < _nextReconcileAt) return;

        _nextReconcileAt = GalriBexClock.Now + ReconcileIntervalSeconds;
        // Without hooks, every 2 s pass is a full sweep; with hooks, a full sweep runs every 30 s
        // and cheaper reconcile passes fill the gaps. _nextDiscoveryAt starts at zero, so the
        // first pass sweeps.
        if (!_hooksInstalled || GalriBexClock.Now >= _nextDiscoveryAt)
        {
            _nextDiscoveryAt = GalriBexClock.Now + 30f;
            ApplyToLoadedIcons();
        }
        else ReconcileOverrides();
    }

    internal static void Shutdown()
    {
        RestoreOverrides();
        // Unpatch errors are swallowed, so shutdown still completes after the renderers are
        // released.
        try { _harmony?.UnpatchSelf(); } catch { }
    }

    private static void RegisterLifecycleHooks()
    {
        try
        {
            var postfix = typeof(GrabDotVisibilityModule).GetMethod(
                nameof(InteractableIconLifecyclePostfix),
                BindingFlags.Static | BindingFlags.NonPublic) ?? throw
                new MissingMethodException("Grab-dot lifecycle postfix was not found");
            _harmony = new HarmonyLib.Harmony("GalriBex.VisualFX.GrabDots");
            PatchLifecycle("Awake", postfix);
            PatchLifecycle("OnEnable", postfix);
            // Set only after both patches succeed. If either lookup throws, the flag stays false
            // and Update falls back to full sweeps, though a patch already applied to Awake stays
            // in place.
            _hooksInstalled = true;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning($"[GrabDots] Spawn hooks unavailable; loaded icons can still be changed: {ex.Message}");
            DiagnosticsTelemetry.Event("visuals", "grab_dot_hooks_failed", "warning", ex.Message);
        }
    }

    private static void PatchLifecycle(string methodName, MethodInfo postfix)
    {
        // Looks up only the parameterless overload, public or not.
        var method = typeof(InteractableIcon).GetMethod(
            methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null) ?? throw new MissingMethodException(
            $"InteractableIcon.{methodName} was not found");
        _harmony!.Patch(method, postfix: new HarmonyMethod(postfix));
    }

    private static void InteractableIconLifecyclePostfix(InteractableIcon __instance)
    {
        if (!ShouldHide) return;

        HideIcon(__instance);
        // The renderer may be set up after Awake/OnEnable; recheck this exact
        // instance once on the next update.
        QueueRecheck(__instance);
    }

    private static void QueueRecheck(InteractableIcon? icon)
    {
        // Beyond 256 queued icons, further requests are dropped until the next drain; periodic
        // sweeps still reach those icons.
        if (!icon || PendingRecheck.Count >= MaxQueuedRechecks) return;
        PendingRecheck.Add(icon);
    }

    private static void DrainPendingRechecks()
    {
        if (PendingRecheck.Count == 0) return;
        // Read once so every icon in this drain gets the same decision.
        var shouldHide = ShouldHide;
        for (var i = 0; i < PendingRecheck.Count; i++)
        {
            var icon = PendingRecheck[i];
            if (!icon) continue;

            // With hiding off, this call returns without touching the renderer; any held dot is
            // released by ApplyToLoadedIcons instead.
            try { SetRendererVisible(icon, !shouldHide); }
            catch (Exception ex)
            { PerformanceDiagnostics.Trace("grab_dots", "recheck_failed", ex.Message); }
        }
        PendingRecheck.Clear();
    }

    private static void ApplyToLoadedIcons()
    {
        // When hiding does not apply, every held renderer is released and no scan or gauges run.
        if (!ShouldHide)
        {
            RestoreOverrides();
            return;
        }

        // Reconciling first drops entries that no longer qualify before new ones are added.
        ReconcileOverrides();

        var changed = 0;
        var failures = 0;
        var scanned = 0;
        var started = PerformanceDiagnostics.BeginAlways();

        try
        {
            // FindObjectsOfTypeAll also returns inactive icons, so disabled objects are covered.
            Il2CppReferenceArray<Object> icons = Resources.FindObjectsOfTypeAll(Il2CppType.Of<InteractableIcon>());
            // This return still runs the finally timing but skips the gauges below.
            if (icons == null) return;

            var shouldHide = ShouldHide;
            for (int i = 0; i < icons.Length; i++)
            {
                var icon = icons[i]?.TryCast<InteractableIcon>();
                if (!icon) continue;
                scanned++;

                try
                {
                    if (SetRendererVisible(icon, !shouldHide)) changed++;
                }
                catch
                {
                    // One failing icon is counted and the sweep continues with the next.
                    failures++;
                }
            }
        }
        catch (Exception ex)
        {
            // A failure of the lookup itself counts once and is also sent as telemetry.
            failures++;
            DiagnosticsTelemetry.Event("visuals", "grab_dot_apply_failed", "warning", ex.Message);
        }
        finally
        {
            PerformanceDiagnostics.EndAlways("grab_dots_reconcile", started);
        }

        PerformanceDiagnostics.Gauge("grab_dots.loaded_icons_changed", changed);
        PerformanceDiagnostics.Gauge("grab_dots.loaded_icons_scanned", scanned);
        PerformanceDiagnostics.Gauge("grab_dots.apply_failures", failures);
        PerformanceDiagnostics.Gauge("grab_dots.lifecycle_hooks", _hooksInstalled ? 1 : 0);
    }

    private static void HideIcon(InteractableIcon icon)
    {
        try
        {
            SetRendererVisible(icon, false);
        }
        catch (Exception ex)
        {
            PerformanceDiagnostics.Trace("grab_dots", "spawn_hide_failed", ex.Message);
        }
    }

    private static bool SetRendererVisible(InteractableIcon icon, bool visible)
    {
        if (!icon) return false;
        // Showing is not done per icon; this branch returns false without changing the renderer.
        if (visible)
        {
            return false;
        }

        // Hiding goes through OverrideRenderer, which rejects renderers that are not dedicated
        // grab dots.
        return OverrideRenderer(icon, icon.iconRenderer);
    }
}
