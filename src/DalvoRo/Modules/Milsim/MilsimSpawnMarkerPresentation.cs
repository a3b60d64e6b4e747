/*
 * Runs the spawn-crate update, limiting any failures to one telemetry event and warning every five
 * seconds so match processing carries on. Harmony prefixes on four player damage entry points ask
 * MilsimModule whether local damage should be blocked. When it should, each prefix zeroes the
 * damage, or skips the original method in the case of ApplyKillDamage, and records which entry
 * point was stopped. Player_Health.OnReceivedDamage also blocks damage to the local player when
 * the Fusion spawn-zone check reports a spawn.
 */
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using System;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    internal static class MilsimSpawnMarkerPresentation
    {
        private static float _nextFailureReport;

        internal static void Update(string scene)
        {
            try { MilsimSpawnCrates.Update(scene); }
            catch (Exception ex)
            {
                // Exceptions inside the five-second window are swallowed without any report;
                // _nextFailureReport starts at 0, so the first fault reports once the clock has
                // passed zero.
                if (GalriBexClock.Now < _nextFailureReport) return;
                _nextFailureReport = GalriBexClock.Now + 5f;
                DiagnosticsTelemetry.Event("milsim", "spawn_marker_presentation_failed", "warning", ex.Message);
                MelonLogger.Warning("[Milsim] Spawn marker presentation unavailable; match processing continues: " + ex.Message);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Il2CppSLZ.Marrow.PlayerDamageReceiver), "ReceiveAttack")]
    internal static class SpawnProtectionDamageReceiverPatch
    {
        private static void Prefix(Il2CppSLZ.Marrow.PlayerDamageReceiver __instance,
            Il2CppSLZ.Marrow.Combat.Attack __0)
        {
            // Damage is zeroed on the Attack object instead of skipping ReceiveAttack, so the
            // original method still runs, just with zero damage.
            if (!MilsimModule.ShouldBlockLocalDamage(__instance) || __0 == null) return;
            __0.damage = 0f;
            MilsimModule.RecordSpawnProtectedDamage("PlayerDamageReceiver.ReceiveAttack");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Il2CppSLZ.Marrow.Player_Health), "OnReceivedDamage")]
    internal static class SpawnProtectionPlayerHealthDamagePatch
    {
        private static void Prefix(Il2CppSLZ.Marrow.Player_Health __instance,
            Il2CppSLZ.Marrow.Combat.Attack __0)
        {
            // A null attack returns before either check runs, so nothing is recorded for it.
            if (__0 == null) return;
            if (MilsimModule.ShouldBlockLocalDamage(__instance))
            {
                __0.damage = 0f;
                MilsimModule.RecordSpawnProtectedDamage("Player_Health.OnReceivedDamage");
                return;
            }
            // This check is reached only when spawn protection did not apply, and the spawn name
            // it returns is what gets recorded.
            if (MilsimModule.IsLocalPlayerHealth(__instance) &&
                MilsimModule.ShouldBlockCurrentFusionPlayerDamage(out string localSpawn))
            {
                __0.damage = 0f;
                MilsimModule.RecordSpawnZoneDamageBlocked(localSpawn);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Il2CppSLZ.Marrow.Player_Health), "TAKEDAMAGE")]
    internal static class SpawnProtectionTakeDamagePatch
    {
        private static void Prefix(Il2CppSLZ.Marrow.Player_Health __instance, ref float __0)
        {
            if (!MilsimModule.ShouldBlockLocalDamage(__instance)) return;
            // __0 is passed by ref, so setting it to 0 changes the damage that the original
            // TAKEDAMAGE receives.
            __0 = 0f;
            MilsimModule.RecordSpawnProtectedDamage("Player_Health.TAKEDAMAGE");
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Il2CppSLZ.Marrow.Player_Health), "ApplyKillDamage")]
    internal static class SpawnProtectionKillDamagePatch
    {
        private static bool Prefix(Il2CppSLZ.Marrow.Player_Health __instance)
        {
            if (!MilsimModule.ShouldBlockLocalDamage(__instance)) return true;
            MilsimModule.RecordSpawnProtectedDamage("Player_Health.ApplyKillDamage");
            // Returning false makes Harmony skip ApplyKillDamage entirely, while returning true
            // lets it run.
            return false;
        }
    }
}
