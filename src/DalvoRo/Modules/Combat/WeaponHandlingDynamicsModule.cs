/*
 * Installs one Harmony prefix on PhysHand.FixedUpdateArm so the medical and arm-stamina modules
 * can adjust a local hand's target position, rotation and grip before the original method runs.
 * Registration is tried once; a failure is logged, reported to telemetry and not retried.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using UnityEngine;

namespace DalvoRo.Modules.Combat;

internal static class WeaponHandlingDynamicsModule
{
    private static HarmonyLib.Harmony _harmony;
    private static bool _hookAttempted;
    private static bool _hookRegistered;

    internal static void Init()
    {
        TryRegisterHandlingHook("init");
    }

    /// <summary>
    /// Returns true once the patch is in place. _hookAttempted is set before patching, so after one
    /// failed try every later call returns false at once without patching again.
    /// </summary>
    internal static bool TryRegisterHandlingHook(string caller)
    {
        if (_hookRegistered) return true;
        if (_hookAttempted) return false;
        _hookAttempted = true;
        try
        {
            // Looks up the overload by its exact six-parameter signature; no other overload is
            // matched.
            MethodInfo target = typeof(PhysHand).GetMethod(
                "FixedUpdateArm",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                null,
                new Type[]
                {
                    typeof(Vector3), typeof(Quaternion), typeof(ConfigurableJoint),
                    typeof(float), typeof(bool), typeof(bool)
                },
                null);
            MethodInfo prefix = typeof(WeaponHandlingDynamicsModule).GetMethod(
                nameof(PhysHandFixedUpdateArmPrefix),
                BindingFlags.Static | BindingFlags.NonPublic);

            if (target == null || prefix == null)
                throw new MissingMethodException("PhysHand.FixedUpdateArm shared handling target was not found");

            _harmony = new HarmonyLib.Harmony("GalriBex.Combat.WeaponHandlingDynamics");
            _harmony.Patch(target, prefix: new HarmonyMethod(prefix));
            _hookRegistered = true;
            MelonLogger.Msg("[HandlingDynamics] Registered shared PhysHand controller (" +
                            (caller ?? "unknown") + ")");
        }
        catch (Exception e)
        {
            _hookRegistered = false;
            MelonLogger.Warning("[HandlingDynamics] Shared PhysHand controller unavailable: " + e.Message);
            DiagnosticsTelemetry.Event("combat", "handling_dynamics_hook_failed", "warning", e.Message);
        }
        return _hookRegistered;
    }

    /// <summary>
    /// Harmony binds these ref parameters by name to the original's arguments, so edits made here
    /// reach FixedUpdateArm. Medical runs before stamina, so the stamina step sees values medical
    /// has already changed. When TryGetLocalPhysHand returns false neither modifier runs. The
    /// method always returns true so the original still runs, and an exception keeps any edits
    /// already made.
    /// </summary>
    private static bool PhysHandFixedUpdateArmPrefix(
        PhysHand __instance,
        ref Vector3 targetLocalPos,
        ref Quaternion targetRotation,
        ref float gripInput)
    {
        if (!GalriBexRuntime.ModEnabled) return true;
        try
        {
            if (!MedicalModule.TryGetLocalPhysHand(__instance, out bool local)) return true;
            MedicalModule.ApplyLocalArmHandlingModifier(
                __instance, local, ref targetLocalPos, ref targetRotation, ref gripInput);
            ArmsStaminaModule.ApplyLocalArmFatigueModifier(
                __instance, local, ref targetLocalPos, ref targetRotation, ref gripInput);
        }
        catch { }
        return true;
    }
}
