/*
 * Keeps match settings as mutable static fields shared across the process, so any code can read or
 * change capture, respawn, spawn, damage, team-balance, cleanup and freeze settings at runtime.
 * The initializers only set the starting values.
 */
namespace DalvoRo.Modules.Milsim;

internal static class MilsimRules
{
    internal static float CaptureRadius = 10f;
    internal static int CaptureTicketReward = 0;
    internal static int CaptureTicketsPerMinute = 5;
    /// <summary>
    /// Values measured in seconds are floats, while CaptureTicketsPerMinute and
    /// AbandonedWeaponMinutes are whole-number rates and minutes.
    /// </summary>
    internal static float CaptureHoldSeconds = 30f;
    internal static float RespawnDelaySeconds = 0f;
    internal static bool RespawnTokensEnabled = false;
    internal static int RespawnTokensPerTeam = 30;
    internal static float RespawnWaveSeconds = 0f;
    internal static float SpawnProtectionSeconds = 15f;
    internal static float SpawnEnemyRadius = 10f;
    internal static float SpawnExclusionRadius = 25f;
    internal static float SpawnTrespassGraceSeconds = 10f;
    internal static bool FriendlyFireEnabled = true;
    internal static bool PregameDamageImmunity = true;
    internal static bool TeamBalancingEnabled = true;
    /// <summary>
    /// The default of 2 equals MilsimTeamBalance.DefaultDifference, and MilsimTeamBalance.Allows
    /// clamps whatever limit it receives to the range 1 to 3 before comparing.
    /// </summary>
    internal static int MaxTeamDifference = 2;
    internal static int AbandonedWeaponMinutes = 3;
    internal static bool SquadRadioEnabled = true;
    internal static bool RequireGalriBexInstalled = false;
    internal static bool CodeModGateEnabled = true;
    internal static bool DeadBodiesEnabled = true;
    internal static bool StaticWeaponVisualsEnabled = true;
    internal static float DeadBodyLifetime = 180f;
    internal static bool CleanupOnGameStart = true;
    internal static bool PlayersFrozen = false;
}
