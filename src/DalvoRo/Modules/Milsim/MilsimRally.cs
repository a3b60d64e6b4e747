/*
 * Harmony hooks on the native Projectile type pass each newly created projectile and each hit
 * event to MilsimModule for rally handling. Any exception is caught and traced, so a failure in
 * the rally logic never propagates into the game's projectile code.
 */
using HarmonyLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Random = UnityEngine.Random;
using Vector3 = UnityEngine.Vector3;

namespace DalvoRo.Modules.Milsim;

// SetBulletObject exposes the created projectile and its aim transform;
// ExecuteEventCallback is the native hit edge. MilsimModule owns policy.
[HarmonyPatch(typeof(Projectile), nameof(Projectile.SetBulletObject))]
internal static class RallyProjectileCreatedPatch
{
    /// <summary>
    /// Harmony binds __1 to the second argument of SetBulletObject, which is the aim transform.
    /// </summary>
    private static void Postfix(Projectile __instance, Transform __1)
    {
        try
        {
            MilsimModule.RegisterRallyProjectile(__instance, __1);
        }
        catch (System.Exception ex)
        {
            PerformanceDiagnostics.Trace("rally", "projectile_failed", ex.Message);
        }
    }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.ExecuteEventCallback))]
internal static class RallyProjectileImpactPatch
{
    /// <summary>
    /// Runs as a prefix, so the rally check sees the projectile before the native hit callback
    /// executes.
    /// </summary>
    private static void Prefix(Projectile __instance)
    {
        try { MilsimModule.CheckRallyImpact(__instance); }
        catch (System.Exception ex) { PerformanceDiagnostics.Trace("rally", "impact_failed", ex.Message); }
    }
}
