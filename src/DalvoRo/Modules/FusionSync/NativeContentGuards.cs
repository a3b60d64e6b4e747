/*
 * Harmony prefixes that skip three game update methods while the mod is enabled and the objects
 * those methods use are missing or destroyed; a prefix returning false skips the original. Missing
 * counts every skip under a per-component diagnostics counter and emits a warning telemetry event
 * at most once every 30 seconds per component name.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync;

internal static class NativeContentGuards
{
    /// <summary>
    /// Holds the next time a warning may be sent for each component name.
    /// </summary>
    private static readonly Dictionary<string, float> NextReport = new();

    internal static bool Missing(string component)
    {
        PerformanceDiagnostics.Increment("native_content." + component + ".not_ready");
        // Reports on the first miss, or once the 30-second window has passed.
        if (!NextReport.TryGetValue(component, out float next) || GalriBexClock.Now >= next)
        {
            NextReport[component] = GalriBexClock.Now + 30f;
            DiagnosticsTelemetry.Event("native_content", "references_not_ready", "warning", component);
        }
        // Always returns false so prefixes can return its result directly to skip the original
        // method.
        return false;
    }
}

[HarmonyPatch(typeof(GunTrigger), nameof(GunTrigger.Update))]
internal static class GunTriggerReadinessPatch
{
    private static bool Prefix(GunTrigger __instance)
    {
        // Unity's object-to-bool conversion also treats destroyed objects as missing. When the mod
        // is disabled the original always runs.
        return !GalriBexRuntime.ModEnabled || (__instance && __instance.gun && __instance.triggerGrip && __instance.triggerObj) ||
            NativeContentGuards.Missing("GunTrigger");
    }
}

[HarmonyPatch(typeof(Atv), nameof(Atv.UpdateSkid))]
internal static class AtvSkidReadinessPatch
{
    private static bool Prefix(Atv __instance)
    {
        return !GalriBexRuntime.ModEnabled || (__instance && __instance.skidPavement) ||
            NativeContentGuards.Missing("AtvSkid");
    }
}

[HarmonyPatch(typeof(Health), nameof(Health.UpdateArray))]
internal static class LocalHealthVisualReadinessPatch
{
    private static bool Prefix(Health __instance)
    {
        // Only the local player's health is guarded; other instances run unchanged.
        if (!GalriBexRuntime.ModEnabled || !PlayerLifecycle.PlayerHealthLifecycleController.IsLocal(__instance)) return true;
        if (__instance.Renderers == null || __instance.HitPos == null || __instance.CutPos == null) return NativeContentGuards.Missing("HealthVisualBuffers");
        // A single destroyed or null renderer is enough to skip the update.
        for (int i = 0; i < __instance.Renderers.Length; i++) if (!__instance.Renderers[i]) return NativeContentGuards.Missing("HealthVisualRenderer");
        return true;
    }
}
