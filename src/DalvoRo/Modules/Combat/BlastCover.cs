/*
 * Suppresses the game's native blast damage to the local player and, for vehicle-shielded blasts,
 * applies a small randomized wound instead. RegisterVehicleShieldedBlast opens a short guard
 * window during which every native hit is vetoed. Outside that window, ShouldVetoNativeBlast reads
 * the exposure of the explosion module's current guard blast. Four Harmony prefixes call
 * ShouldVetoNativeBlast, then zero the damage or skip the kill call. Time-based cooldowns throttle
 * both the telemetry log and the occupant wound.
 */
using System;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow.Combat;
using UnityEngine;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using VD = DalvoRo.Modules.Milsim.VehicleDamageModule;

namespace DalvoRo.Modules.Combat;

internal static class BlastCover
{
    internal static bool Enabled = true;

    private const float OccupantWoundCooldown  = 0.6f;
    private const float VehicleGuardSeconds    = 0.4f;
    private const float CoverThreshold         = 0.01f;
    private const float NativeReplacementLogCooldown = 0.75f;
    private static float _nextOccupantWoundAt;
    private static float _vehicleGuardUntil;
    private static float _nextNativeReplacementLogAt;
    private static string _lastReason = "no blast vetoed yet";

    private static readonly MedicalBodyRegion[] OccupantRegions = new[]
    {
        MedicalBodyRegion.Chest, MedicalBodyRegion.LeftArm, MedicalBodyRegion.RightArm, MedicalBodyRegion.Abdomen
    };

    internal static string GetStatusLine() => _lastReason;

    internal static void Reset()
    {
        _nextOccupantWoundAt       = 0f;
        // A large negative value keeps the guard check false at any realistic clock time after a
        // reset.
        _vehicleGuardUntil         = -999f;
        _nextNativeReplacementLogAt = 0f;
        _lastReason                = "no blast vetoed yet";
    }

    internal static bool RegisterVehicleShieldedBlast(Vector3 origin, float radius)
    {
        if (!Enabled || !GalriBexRuntime.ModEnabled) return false;
        // Any exception returns false, so failures let native damage through and never open the
        // guard.
        try
        {
            if (!VD.TryGetLocalPlayerVehicleForBlast(origin, radius, out _)) return false;
            // Max keeps a longer window that is already open. For example, a guard ending at 10.3
            // and a new blast at 10.0 give 10.4, while a blast at 9.8 leaves 10.3.
            _vehicleGuardUntil = Mathf.Max(_vehicleGuardUntil, GalriBexClock.Now + VehicleGuardSeconds);
            _lastReason = "vehicle hull absorbed the blast";
            ApplyOccupantWound();
            return true;
        }
        catch { return false; }
    }

    internal static bool ShouldVetoNativeBlast(Attack attack = null)
    {
        if (!Enabled || !GalriBexRuntime.ModEnabled) return false;
        try
        {
            // Inside the guard window every native hit is vetoed, whatever the attack or exposure.
            if (GalriBexClock.Now <= _vehicleGuardUntil) return true;
            if (!ExplosionModule.TryGetGuardBlast(out _, out float exposure)) return false;

            // Exposure at or below 0.01 counts as full cover, so the hit is vetoed even for
            // attacks with a classified weapon or a proxy root.
            if (exposure <= CoverThreshold)
            {
                _lastReason = "full cover - native blast damage vetoed";
                LogNativeReplacement(_lastReason);
                return true;
            }

            // A partially exposed player only has the hit vetoed when it looks like a native blast
            // rather than a classified weapon hit.
            if (!IsLikelyNativeBlastHit(attack)) return false;
            _lastReason = $"GalriBex explosion model replaced native blast damage | exposure {exposure:0.00}";
            LogNativeReplacement(_lastReason);
            return true;
        }
        catch { return false; }
    }

    internal static bool IsLocalDamageReceiver(PlayerDamageReceiver receiver)
    {
        if (receiver == null) return false;
        try
        {
            RigManager local = Player.RigManager;
            if (local == null) return false;
            // The owner is found by walking up the hierarchy, so receivers on any child of the
            // local rig match.
            RigManager owner = receiver.GetComponentInParent<RigManager>();
            return owner != null && owner == local;
        }
        catch { return false; }
    }

    private static bool IsLikelyNativeBlastHit(Attack attack)
    {
        // A null attack, or an exception while inspecting one, is treated as a blast, which
        // favours vetoing.
        if (attack == null) return true;
        try { if (attack.proxy != null && attack.proxy.root != null) return false; } catch { return true; }

        try
        {
            if (MedicalDamageMapper.ClassifyWeapon(attack) != GalriBexWeaponType.Unknown)
                return false;
        }
        catch { return true; }

        return true;
    }

    private static void LogNativeReplacement(string reason)
    {
        if (GalriBexClock.Now < _nextNativeReplacementLogAt) return;
        // A log at 5.0 sets the next allowed log to 5.75. Earlier calls are dropped here, but the
        // veto still happens.
        _nextNativeReplacementLogAt = GalriBexClock.Now + NativeReplacementLogCooldown;
        DiagnosticsTelemetry.Event("combat", "native_blast_damage_replaced", "info", reason);
        PerformanceDiagnostics.Increment("explosions.native_blast_replaced", 1L);
    }

    private static void ApplyOccupantWound()
    {
        _lastReason = "vehicle hull absorbed the blast";
        if (GalriBexClock.Now < _nextOccupantWoundAt) return;
        // The cooldown is consumed before the immunity check, so an immune hit still blocks wounds
        // for 0.6 seconds.
        _nextOccupantWoundAt = GalriBexClock.Now + OccupantWoundCooldown;

        if (MilsimModule.LocalDamageImmunityActive) return;

        // The wound is 8 to 13 points, with the same value passed for both damage fields and one
        // of four random upper-body regions.
        float damage = UnityEngine.Random.Range(8f, 13f);
        MedicalModule.ApplyDamage(new MedicalDamagePacket(
            OccupantRegions[UnityEngine.Random.Range(0, OccupantRegions.Length)],
            damage, damage, "Vehicle hull spall", "Explosion", true,
            "shielded by the vehicle hull", GalriBexWeaponType.Unknown));
    }
}

// Prefix patches: zero damage to the local player when shielded

[HarmonyPatch(typeof(PlayerDamageReceiver), nameof(PlayerDamageReceiver.ReceiveAttack))]
internal static class BlastCoverDamageReceiverPatch
{
    private static void Prefix(PlayerDamageReceiver __instance, Attack __0)
    {
        // Only the local player's receiver is affected, and the Attack is modified in place before
        // the original method reads it.
        if (__0 == null || !BlastCover.IsLocalDamageReceiver(__instance)) return;
        if (BlastCover.ShouldVetoNativeBlast(__0)) __0.damage = 0f;
    }
}

[HarmonyPatch(typeof(Player_Health), nameof(Player_Health.OnReceivedDamage))]
internal static class BlastCoverHealthDamagePatch
{
    private static void Prefix(Player_Health __instance, Attack __0)
    {
        if (__0 == null || !MilsimModule.IsLocalPlayerHealth(__instance)) return;
        if (BlastCover.ShouldVetoNativeBlast(__0)) __0.damage = 0f;
    }
}

[HarmonyPatch(typeof(Player_Health), nameof(Player_Health.TAKEDAMAGE))]
internal static class BlastCoverTakeDamagePatch
{
    private static void Prefix(Player_Health __instance, ref float __0)
    {
        // No Attack is passed here, so IsLikelyNativeBlastHit sees null and any partial exposure
        // vetoes this damage.
        if (MilsimModule.IsLocalPlayerHealth(__instance) && BlastCover.ShouldVetoNativeBlast()) __0 = 0f;
    }
}

[HarmonyPatch(typeof(Player_Health), nameof(Player_Health.ApplyKillDamage))]
internal static class BlastCoverKillDamagePatch
{
    /// <summary>
    /// Returning false skips the original ApplyKillDamage, so the kill is blocked whenever the veto
    /// applies to the local player.
    /// </summary>
    private static bool Prefix(Player_Health __instance) =>
        !MilsimModule.IsLocalPlayerHealth(__instance) || !BlastCover.ShouldVetoNativeBlast();
}
