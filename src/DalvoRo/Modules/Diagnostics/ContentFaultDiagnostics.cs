/*
 * Wraps ObjectDestructible's Awake and TakeDamage in a Harmony finalizer that logs each distinct
 * faulting object once, with its spawn crate, hierarchy path and component state, and then hands
 * the original exception back unchanged so it still propagates. Init installs the patches and
 * OnSceneReady empties the dedup set, so the same object can be reported again in a new scene. The
 * set is capped, so once 64 distinct entries exist nothing more is reported until the next clear.
 */
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace DalvoRo.Modules.Diagnostics;

internal static class ContentFaultDiagnostics
{
    /// <summary>
    /// Dedup keys are the "crate | root/object | method" strings built in Finalizer.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> Reported = new();

    internal static void Init()
    {
        var harmony = new Harmony("GalriBex.ContentFaultDiagnostics");
        // Each method is looked up and patched on its own, so a missing method or a failed patch
        // still leaves the other one instrumented.
        foreach (var methodName in new[] { "Awake", "TakeDamage" })
        {
            var method = AccessTools.Method(typeof(ObjectDestructible), methodName);
            if (method is null) continue;
            try
            {
                harmony.Patch(method,
                    finalizer: new HarmonyMethod(typeof(ContentFaultDiagnostics), nameof(Finalizer)));
            }
            catch (System.Exception e)
            {
                DiagnosticLog.Warning("Content", "instrument_destructible", "CONTENT_FAULT_HOOK_FAILED", "method=" + methodName, e);
            }
        }
    }

    internal static void OnSceneReady() => Reported.Clear();

    static System.Exception? Finalizer(ObjectDestructible __instance, MethodBase __originalMethod, System.Exception? __exception)
    {
        // A null exception means the original method finished normally; a destroyed instance is
        // skipped because its components can no longer be queried.
        if (__exception is null || !__instance) return __exception;
        try
        {
            var poolee = __instance.GetComponentInParent<Poolee>();
            string sourceItem = poolee && poolee.SpawnableCrate ? poolee.SpawnableCrate.Barcode?.ID : "no crate";
            string component = $"{sourceItem} | {__instance.transform.root.name}/{__instance.name} | {__originalMethod.Name}";
            // Add returns false for a key already seen, and the Count check runs first, so a full
            // set stops new reports without growing; for example, the 65th distinct key is
            // dropped.
            if (Reported.Count < 64 && Reported.Add(component))
            {
                string detail = $"{component} | rigidbody={(__instance._rb ? "present" : "missing")} | spawnTarget={(__instance.spawnTarget ? "present" : "missing")} | {__exception.Message}";
                DiagnosticLog.Failure("Content", __originalMethod.Name, "CONTENT_DESTRUCTIBLE_NATIVE_FAULT", detail, __exception);
            }
        }
        catch (System.Exception e)
        {
            // A failure while describing the fault is logged on its own and never replaces the
            // exception that Finalizer returns.
            DiagnosticLog.Warning("Content", "describe_fault", "CONTENT_FAULT_CONTEXT_FAILED", "original_exception=preserved", e);
        }
        return __exception;
    }
}
