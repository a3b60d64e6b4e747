/*
 * Applies match rules and answers join, kit and ticket checks for the milsim session, working on
 * shared static state such as _teams, _teamTokens and MilsimRules. Most setters run two ways. When
 * CanManage holds they change the value locally and then call MarkDirty. Otherwise, a co-host who
 * can edit server setup while networking is active sends the value to the host through
 * TryForwardCoHostRule, serialized with the invariant culture. The Cycle methods have no
 * forwarding step, so they only work where CanManage holds. The admission checks count roster
 * entries while leaving out the asking player, so re-picking the same slot never counts against
 * them.
 */
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using System;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    internal static bool SetArmsStaminaEnabled(bool value, out string result)
    {
        // The forward attempt only runs when CanManage is false, so the host always applies
        // changes directly. If forwarding is not possible, it returns false with an empty result,
        // and the next CanManage check then writes the refusal message.
        if (!CanManage &&
            TryForwardCoHostRule("arms_stamina", "Arm stamina", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        // The message reads Enabled back rather than echoing value, so it shows what
        // ArmsStaminaModule actually stored.
        ArmsStaminaModule.SetEnabled(value);
        result = "Arm stamina " + (ArmsStaminaModule.Enabled ? "enabled" : "disabled");
        MarkDirty();
        return true;
    }
    internal static bool SetArmsStaminaStrength(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("arms_stamina_strength", "Arm stamina strength", value, out result))
            return true;
        // CanSetNumericRule repeats the rights check and rejects NaN and infinity. Any range limit
        // is left to SetStrength, and the message reads the stored Strength with two decimals, so
        // 1.5 shows as "1.50x".
        if (!CanSetNumericRule(value, out result)) return false;
        ArmsStaminaModule.SetStrength(value);
        result = $"Arm stamina strength {ArmsStaminaModule.Strength:0.00}x";
        MarkDirty();
        return true;
    }
    internal static void NotifyLoadoutsChanged()
    {
        // Only the host marks state changed here; other machines ignore the notice.
        if (CanManage) MarkDirty();
    }
    /// <summary>
    /// After a content pack swap, this clears every kit pick that no longer names a preset for the
    /// entry's team, logs each one, and returns how many were cleared. Non-hosts get 0 and nothing
    /// changes. MarkDirty runs even when nothing was cleared.
    /// </summary>
    internal static int NotifyActivePackChanged(string packDisplayName)
    {
        if (!CanManage) return 0;
        var cleared = 0;
        foreach (var entry in _teams.Values)
        {
            // Null entries and entries with no kit are skipped, and kits that still exist for the
            // entry's team are kept.
            if (entry == null || string.IsNullOrWhiteSpace(entry.LoadoutName)) continue;
            if (MilsimLoadouts.HasPreset(entry.LoadoutName, entry.Team)) continue;
            DiagnosticsTelemetry.Event("milsim", "pack_swap_kit_cleared", "info",
                $"{entry.Name} ({entry.PlatformId}) lost kit {entry.LoadoutName}");
            entry.LoadoutName = "";
            cleared++;
        }
        DiagnosticsTelemetry.Event("milsim", "pack_swapped_mid_match", "info",
            $"{packDisplayName} | {cleared} kit pick(s) cleared | {_teams.Count} in roster");
        MarkDirty();
        return cleared;
    }

    /// <summary>
    /// This finds current using Mathf.Approximately and returns the following option, wrapping from
    /// the last back to the first. With options {0, 10, 20}, a current value of 20 gives 0. A value
    /// not in the list, such as 15 set by typing, also gives options[0]. The options array must be
    /// non-empty.
    /// </summary>
    private static float NextOption(float current, float[] options)
    {
        for (var i = 0; i < options.Length; i++)
            if (Mathf.Approximately(options[i], current))
                return options[(i + 1) % options.Length];
        return options[0];
    }

    /// <summary>
    /// This is the integer form of NextOption with exact equality. A value not in the list restarts
    /// at options[0].
    /// </summary>
    private static int NextIntOption(int current, int[] options)
    {
        for (var i = 0; i < options.Length; i++)
            if (options[i] == current) return options[(i + 1) % options.Length];
        return options[0];
    }

    internal static int GetTeamTokens(MilsimTeam team)
    {
        var index = (int)team;
        // Team values outside the token array, including negative ones, read as 0 instead of
        // throwing.
        return index >= 0 && index < _teamTokens.Length ? _teamTokens[index] : 0;
    }

    internal static bool CanAffordVehicleTickets(MilsimTeam team, int cost, out string result)
    {
        // The cost is clamped before any check, so 150 is checked as 99 and a negative cost
        // becomes 0, which is always affordable.
        cost = Mathf.Clamp(cost, 0, 99);
        // Vehicles are free outside a session or when tickets are off, and only then can a vehicle
        // have no team.
        if (cost <= 0 || !SessionActive || !MilsimRules.RespawnTokensEnabled)
        {
            result = "Ready";
            return true;
        }
        if (team == MilsimTeam.None)
        {
            result = "Choose a team for this vehicle";
            return false;
        }
        // Only this team's own tokens are compared, even though spending deducts from every team
        // on the same side.
        var tokens = GetTeamTokens(team);
        if (tokens < cost)
        {
            result = $"{team.DisplayName()} needs {cost} tickets but has {tokens}";
            return false;
        }
        result = "Ready";
        return true;
    }

    /// <summary>
    /// Only the host deducts. The cost comes off every team on the team's side and each is floored
    /// at 0. For example, with teams holding 5 and 2 and a cost of 3, they end at 2 and 0.
    /// Affordability is not checked here.
    /// </summary>
    internal static void SpendVehicleTickets(MilsimTeam team, int cost)
    {
        cost = Mathf.Clamp(cost, 0, 99);
        if (!CanManage || cost <= 0 || !SessionActive || !MilsimRules.RespawnTokensEnabled || team == MilsimTeam.None) return;
        var side = MilsimFactions.GetSide(team);
        foreach (var sideTeam in MilsimFactions.GetSideTeams(side))
            _teamTokens[(int)sideTeam] = Mathf.Max(0, _teamTokens[(int)sideTeam] - cost);
        // The log shows the given team's tokens after the deduction.
        DiagnosticsTelemetry.Event(
            "milsim",
            "vehicle_tickets_spent",
            "info",
            $"{MilsimFactions.GetSideDisplayName(side, false)} spent {cost}; {GetTeamTokens(team)} left");
        MarkDirty();
    }

    internal static bool SetRespawnTokensEnabled(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("respawn_tokens_enabled", "Side lives", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.RespawnTokensEnabled = value;
        // _pointTicketIncome is cleared on every toggle. Tokens are reset only when turning the
        // rule on during an active session, so turning it off mid-match leaves the current counts
        // untouched.
        _pointTicketIncome.Clear();
        if (value && SessionActive) ResetRespawnTokens();
        result = value
            ? $"Respawn tickets ON ({MilsimRules.RespawnTokensPerTeam}/side)"
            : "Respawn tickets OFF (unlimited)";
        MarkDirty();
        return true;
    }

    internal static bool CycleRespawnTokens(out string result)
    {
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        // This steps through RespawnTokenOptions. During a session the new count immediately
        // replaces each side's current tokens.
        MilsimRules.RespawnTokensPerTeam = NextIntOption(
            MilsimRules.RespawnTokensPerTeam, RespawnTokenOptions);
        if (SessionActive) ResetRespawnTokens();
        result = $"Respawn tickets: {MilsimRules.RespawnTokensPerTeam}/side";
        MarkDirty();
        return true;
    }

    internal static bool SetRespawnTokens(int value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("respawn_tokens", "Lives per side", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        // Typed values are clamped to 0 through 999, so 1500 becomes 999 and negative values
        // become 0.
        MilsimRules.RespawnTokensPerTeam = Mathf.Clamp(value, 0, 999);
        if (SessionActive) ResetRespawnTokens();
        result = $"Respawn tickets: {MilsimRules.RespawnTokensPerTeam}/side";
        MarkDirty();
        return true;
    }

    internal static bool CycleRespawnWave(out string result)
    {
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        // Cycled values come only from RespawnWaveOptions and are not clamped. The "0" format
        // rounds the shown seconds.
        MilsimRules.RespawnWaveSeconds = NextOption(MilsimRules.RespawnWaveSeconds, RespawnWaveOptions);
        result = MilsimRules.RespawnWaveSeconds <= 0f
            ? "Respawn waves disabled"
            : $"Respawn wave: every {MilsimRules.RespawnWaveSeconds:0}s";
        MarkDirty();
        return true;
    }

    internal static bool SetRespawnWave(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("respawn_wave", "Respawn wave", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // The upper bound is 300 s, and 0 turns waves off.
        MilsimRules.RespawnWaveSeconds = Mathf.Clamp(value, 0f, 300f);
        // Two optional decimals keep typed values readable: 12.5 shows as "12.5s" and 30 as "30s".
        result = MilsimRules.RespawnWaveSeconds <= 0f
            ? "Respawn waves disabled"
            : $"Respawn wave: every {MilsimRules.RespawnWaveSeconds:0.##}s";
        MarkDirty();
        return true;
    }

    internal static bool CycleSpawnEnemyRadius(out string result)
    {
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        // Zero or less turns the enemy-near-spawn check off, as the message below states.
        MilsimRules.SpawnEnemyRadius = NextOption(
            MilsimRules.SpawnEnemyRadius, SpawnEnemyRadiusOptions);
        result = MilsimRules.SpawnEnemyRadius <= 0f
            ? "Enemy spawn check disabled"
            : $"Avoid enemies within {MilsimRules.SpawnEnemyRadius:0}m of a spawn";
        MarkDirty();
        return true;
    }

    internal static bool SetSpawnEnemyRadius(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("spawn_enemy_radius", "Spawn enemy radius", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // Typed radii are clamped to 0 through 100 metres.
        MilsimRules.SpawnEnemyRadius = Mathf.Clamp(value, 0f, 100f);
        result = MilsimRules.SpawnEnemyRadius <= 0f
            ? "Enemy spawn check disabled"
            : $"Avoid enemies within {MilsimRules.SpawnEnemyRadius:0.##}m of a spawn";
        MarkDirty();
        return true;
    }

    internal static bool SetSpawnProtectionSeconds(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("spawn_protection", "Spawn protection", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // Typed protection times are clamped to 0 through 300 seconds, and 0 turns protection off.
        MilsimRules.SpawnProtectionSeconds = Mathf.Clamp(value, 0f, 300f);
        result = MilsimRules.SpawnProtectionSeconds <= 0f
            ? "Spawn damage protection disabled"
            : $"Spawn damage protection: {MilsimRules.SpawnProtectionSeconds:0.##}s";
        MarkDirty();
        return true;
    }

    internal static bool SetSpawnExclusionRadius(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("spawn_exclusion", "Spawn exclusion radius", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // Typed exclusion radii are clamped to 0 through 200 metres.
        MilsimRules.SpawnExclusionRadius = Mathf.Clamp(value, 0f, 200f);
        result = MilsimRules.SpawnExclusionRadius <= 0f
            ? "Enemy spawn exclusion zones disabled"
            : $"Enemy exclusion radius: {MilsimRules.SpawnExclusionRadius:0.##}m";
        MarkDirty();
        return true;
    }

    internal static bool SetSpawnTrespassGrace(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("spawn_trespass_grace", "Spawn-zone warning time", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // The upper bound is 60 s.
        MilsimRules.SpawnTrespassGraceSeconds = Mathf.Clamp(value, 0f, 60f);
        result = MilsimRules.SpawnTrespassGraceSeconds <= 0f
            ? "Spawn-zone trespassers are returned immediately"
            : $"Spawn-zone warning time: {MilsimRules.SpawnTrespassGraceSeconds:0.##}s";
        MarkDirty();
        return true;
    }

    internal static bool SetFriendlyFireEnabled(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("friendly_fire", "Friendly fire", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.FriendlyFireEnabled = value;
        result = value ? "Friendly fire ON" : "Friendly fire OFF";
        MarkDirty();
        return true;
    }

    internal static bool SetPregameDamageImmunity(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("pregame_immunity", "Pre-match damage immunity", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.PregameDamageImmunity = value;
        result = value ? "Pre-match damage immunity ON" : "Pre-match damage immunity OFF";
        MarkDirty();
        return true;
    }

    internal static bool SetTeamBalancingEnabled(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("team_balancing", "Team balancing", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.TeamBalancingEnabled = value;
        result = value
            ? $"Team balancing ON (max difference {MilsimRules.MaxTeamDifference})"
            : "Team balancing OFF";
        MarkDirty();
        return true;
    }

    internal static bool SetMaxTeamDifference(int value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("team_balance_max", "Team balance difference", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.MaxTeamDifference = MilsimTeamBalance.Clamp(value);
        result = $"Team balancing: max difference {MilsimRules.MaxTeamDifference}";
        MarkDirty();
        return true;
    }

    /// <summary>
    /// The cycle runs OFF, then on with max difference 1, then 2, then 3, then OFF. The
    /// non-short-circuit &amp; makes both setters run, so a co-host forwards both requests. The
    /// first setter's message is discarded.
    /// </summary>
    internal static bool CycleTeamBalancing(out string result)
    {
        if (!MilsimRules.TeamBalancingEnabled)
            return SetMaxTeamDifference(1, out _)
                   & SetTeamBalancingEnabled(true, out result);
        if (MilsimRules.MaxTeamDifference >= 3)
            return SetTeamBalancingEnabled(false, out result);
        return SetMaxTeamDifference(MilsimRules.MaxTeamDifference + 1, out result);
    }

    internal static bool SetAbandonedWeaponMinutes(int value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("abandoned_weapon_minutes", "Left gun cleanup", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        // AbandonedWeaponTracker normalizes the minutes, and a stored 0 means cleanup is off.
        MilsimRules.AbandonedWeaponMinutes = AbandonedWeaponTracker.NormalizeMinutes(value);
        result = MilsimRules.AbandonedWeaponMinutes == 0
            ? "Left gun cleanup OFF"
            : $"Left gun cleanup: {MilsimRules.AbandonedWeaponMinutes} min";
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Routing through the setter keeps normalization, the rights check and co-host forwarding in
    /// one place.
    /// </summary>
    internal static bool CycleAbandonedWeaponMinutes(out string result)
        => SetAbandonedWeaponMinutes(
            AbandonedWeaponTracker.NextMinutes(MilsimRules.AbandonedWeaponMinutes), out result);

    internal static string AbandonedWeaponLabel
        => MilsimRules.AbandonedWeaponMinutes > 0
            ? $"{MilsimRules.AbandonedWeaponMinutes} MIN"
            : "OFF";

    internal static string TeamBalancingLabel
        => MilsimRules.TeamBalancingEnabled
            ? $"MAX DIFF {MilsimRules.MaxTeamDifference}"
            : "OFF";

    internal static bool SetSquadRadioEnabled(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("squad_radio", "Squad radio", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.SquadRadioEnabled = value;
        result = value ? "Squad radio ON" : "Squad radio OFF";
        MarkDirty();
        return true;
    }

    internal static bool SetCodeModGateEnabled(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("code_mod_gate", "Code Mod Gate", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.CodeModGateEnabled = value;
        result = value ? "Code Mod Gate ON" : "Code Mod Gate OFF";
        MarkDirty();
        return true;
    }

    internal static bool SetPlayersFrozen(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("players_frozen", "Lobby freeze", value, out result))
            return true;
        if (!CanManage)
        {
            // Freezing uses its own refusal text. Otherwise it follows the same
            // forward-then-refuse order as the other setters.
            result = "Only the lobby host can freeze players";
            return false;
        }
        MilsimRules.PlayersFrozen = value;
        result = value ? "All players frozen - movement and punching disabled" : "Players unfrozen";
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Decides whether a roster entry counts toward team balance. Entries that cannot participate
    /// never count. The local player always counts, and offline everyone who can participate
    /// counts. Online, the entry must appear in a cached set of live lobby ids, refreshed at most
    /// once per second of GalriBexClock.Now.
    /// </summary>
    private static bool IsCountedForBalance(MilsimRosterEntry entry)
    {
        if (entry == null || !GalriBexInstallModule.CanParticipate(entry.PlatformId)) return false;
        var localId = GetLocalId();
        if (entry.PlatformId == localId || !FusionSyncModule.NetworkActive) return true;
        // The cache is shared across calls, so the many counts made during one join check
        // enumerate the lobby at most once.
        if (GalriBexClock.Now - _balanceLiveIdsAt >= 1f)
        {
            _balanceLiveIdsAt = GalriBexClock.Now;
            _balanceLiveIds.Clear();
            // If enumeration fails, _balanceLiveIdsKnown stays false and every participant counts,
            // so a failed lookup never drops players from balance. Ids of 0 are ignored.
            _balanceLiveIdsKnown = FusionSyncCompat.TryEnumerateLobbyPlayers(
                out var lobbyPlayers) && lobbyPlayers != null;
            if (_balanceLiveIdsKnown)
                foreach (var player in lobbyPlayers)
                    if (player.PlatformId != 0UL) _balanceLiveIds.Add(player.PlatformId);
        }
        return !_balanceLiveIdsKnown || _balanceLiveIds.Contains(entry.PlatformId);
    }

    /// <summary>
    /// Checks run in order: admission, active faction, team capacity, and then side balance.
    /// Balance is only checked before the session starts, when enforceBalance is set and balancing
    /// is on.
    /// </summary>
    private static bool CanJoinTeamSlot(
        ulong platformId, MilsimTeam team, bool enforceBalance, out string result)
    {
        if (!CheckPlayerAdmission(platformId, out result)) return false;
        if (team == MilsimTeam.None || !MilsimFactions.IsActive(team))
        {
            result = "That faction is not part of this match";
            return false;
        }
        var limit = MilsimFactions.GetTeamLimit(team);
        // Capacity counts everyone who can participate, leaving out the joiner. Unlike the balance
        // counts, it does not filter by live lobby membership. A limit of 0 or less means
        // unlimited.
        var count = _teams.Values.Count(entry =>
            GalriBexInstallModule.CanParticipate(entry.PlatformId) &&
            entry.PlatformId != platformId &&
            entry.Team == team);
        if (limit > 0 && count >= limit)
        {
            result = $"{team.DisplayName()} is full ({count}/{limit})";
            return false;
        }
        if (!SessionActive && enforceBalance && MilsimRules.TeamBalancingEnabled)
        {
            // For sides 1 and 2 only, this collects the active teams that still have room under
            // the balance-filtered count. A side whose teams are all full drops out, and balancing
            // then applies only if both sides remain.
            var activeSideTeams = MilsimFactions.ActiveTeams
                .Where(candidate =>
                {
                    var teamLimit = MilsimFactions.GetTeamLimit(candidate);
                    return teamLimit <= 0 || _teams.Values.Count(entry =>
                        IsCountedForBalance(entry) &&
                        entry.PlatformId != platformId &&
                        entry.Team == candidate) < teamLimit;
                })
                .GroupBy(candidate => MilsimFactions.GetSide(candidate))
                .Where(group => group.Key is 1 or 2)
                .ToDictionary(group => group.Key, group => group.ToArray());
            if (activeSideTeams.Count > 1)
            {
                // These are per-side counts without the joiner. existingSide is the joiner's
                // current side, or 0 when they have no active team, so MilsimTeamBalance.Allows
                // can take a side switch into account.
                var existingCounts = activeSideTeams.Keys.ToDictionary(side => side, side =>
                    _teams.Values.Count(entry =>
                        IsCountedForBalance(entry) &&
                        entry.PlatformId != platformId &&
                        MilsimFactions.GetSide(entry.Team) == side));
                var existingSide = _teams.TryGetValue(platformId, out var existing) &&
                                   MilsimFactions.IsActive(existing.Team)
                    ? MilsimFactions.GetSide(existing.Team)
                    : 0;
                if (!MilsimTeamBalance.Allows(existingCounts,
                        MilsimFactions.GetSide(team), existingSide,
                        MilsimRules.MaxTeamDifference, out var blockedSide))
                {
                    // The refusal lists the tags of the blocked side's open teams joined with "/".
                    var choices = string.Join("/", activeSideTeams[blockedSide]
                        .Select(candidate => candidate.Tag()));
                    result = $"Team balancing: join {choices} first";
                    return false;
                }
            }
        }
        result = "Ready";
        return true;
    }

    /// <summary>
    /// Enforces the per-team limit of a loadout preset. Names match case-insensitively, and the
    /// player's own entry is left out, so keeping the same kit never counts as an extra user.
    /// </summary>
    internal static bool CanUseLoadout(ulong platformId, MilsimTeam team, string loadoutName, out string result)
    {
        if (!CheckPlayerAdmission(platformId, out result)) return false;
        if (team == MilsimTeam.None)
        {
            result = "Choose a team before choosing a loadout";
            return false;
        }
        if (string.IsNullOrWhiteSpace(loadoutName))
        {
            result = "Choose a loadout first";
            return false;
        }
        var limit = MilsimLoadouts.GetPresetPlayerLimit(loadoutName, team);
        var count = _teams.Values.Count(entry =>
            GalriBexInstallModule.CanParticipate(entry.PlatformId) &&
            entry.PlatformId != platformId &&
            entry.Team == team &&
            string.Equals(entry.LoadoutName, loadoutName, StringComparison.OrdinalIgnoreCase));
        if (limit > 0 && count >= limit)
        {
            result = $"{loadoutName} is full for {team.DisplayName()} ({count}/{limit})";
            return false;
        }
        result = "Ready";
        return true;
    }

    /// <summary>
    /// Unlike CanUseLoadout, this count includes every participating entry, the asking player among
    /// them.
    /// </summary>
    internal static int GetLoadoutUserCount(MilsimTeam team, string loadoutName)
        => _teams.Values.Count(entry =>
               GalriBexInstallModule.CanParticipate(entry.PlatformId) &&
               entry.Team == team &&
               string.Equals(entry.LoadoutName, loadoutName, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Without a session or waves, this is the plain time left on the player's own timer. Otherwise
    /// the player respawns on the first wave boundary after the anchor that lands after their
    /// normal time. The anchor is set on the first call and persists across calls.
    /// </summary>
    internal static float GetRespawnWaveRemaining(float normalReadyAt, float now)
    {
        var wave = MilsimRules.RespawnWaveSeconds;
        if (!SessionActive || wave <= 0f) return Mathf.Max(0f, normalReadyAt - now);
        if (_respawnWaveAnchor < 0f) _respawnWaveAnchor = now;
        var elapsed = Mathf.Max(0f, normalReadyAt - _respawnWaveAnchor);
        // Example with anchor 100 and wave 30: a normal ready time of 145 gives ceil(45/30) = 2
        // and a wave at 160, so at now = 140 the remaining time is 20.
        var waveReadyAt = _respawnWaveAnchor + Mathf.Ceil(elapsed / wave) * wave;
        // If the timer ends exactly on a boundary, the player waits one more wave. A ready time of
        // 160 computes 160, which is below 160.01, so it becomes 190.
        if (waveReadyAt < normalReadyAt + 0.01f) waveReadyAt += wave;
        return Mathf.Max(0f, waveReadyAt - now);
    }

    internal static bool CycleIncapacitationTime(out string result)
    {
        if (!CanManage) { result = "Only the lobby host can change game rules"; return false; }
        // The Cycle medical setters have no forwarding. The message reads the value back from
        // MedicalModule, so any adjustment made there is what gets shown.
        MedicalModule.SetIncapacitatedSeconds(NextOption(MedicalModule.IncapacitatedSeconds, IncapTimeOptions));
        result = $"Incapacitation time: {MedicalModule.IncapacitatedSeconds:0}s";
        MarkDirty();
        return true;
    }

    internal static bool SetIncapacitationTime(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("incap_time", "Incapacitated time", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // Any range limit for the typed value is left to MedicalModule.SetIncapacitatedSeconds.
        MedicalModule.SetIncapacitatedSeconds(value);
        result = $"Incapacitation time: {MedicalModule.IncapacitatedSeconds:0.##}s";
        MarkDirty();
        return true;
    }

    internal static bool CycleDeathTime(out string result)
    {
        if (!CanManage) { result = "Only the lobby host can change game rules"; return false; }
        MedicalModule.SetDeadSeconds(NextOption(MedicalModule.DeadSeconds, DeadTimeOptions));
        result = $"Death time: {MedicalModule.DeadSeconds:0}s";
        MarkDirty();
        return true;
    }

    internal static bool SetDeathTime(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("death_time", "Death time", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // The typed death time goes to MedicalModule unclamped here, and the message shows
        // whatever it stored.
        MedicalModule.SetDeadSeconds(value);
        result = $"Death time: {MedicalModule.DeadSeconds:0.##}s";
        MarkDirty();
        return true;
    }

    internal static bool CycleBleedSpeed(out string result)
    {
        if (!CanManage) { result = "Only the lobby host can change game rules"; return false; }
        MedicalModule.SetBleedoutScale(NextOption(MedicalModule.BleedoutScale, BleedoutOptions));
        result = $"Bleed speed: {MedicalModule.BleedoutScale:0.0}x";
        MarkDirty();
        return true;
    }

    internal static bool SetBleedSpeed(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("bleed_speed", "Bleedout speed", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // The bleed scale is read back from MedicalModule, with up to two decimals.
        MedicalModule.SetBleedoutScale(value);
        result = $"Bleed speed: {MedicalModule.BleedoutScale:0.##}x";
        MarkDirty();
        return true;
    }

    internal static bool SetDeadBodiesEnabled(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("dead_bodies", "Dead bodies", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.DeadBodiesEnabled = value;
        result = value ? "Dead bodies ON" : "Dead bodies OFF";
        MarkDirty();
        return true;
    }

    internal static bool SetStaticWeaponVisualsEnabled(bool value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("static_weapon_visuals", "Static weapon models", value, out result))
            return true;
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.StaticWeaponVisualsEnabled = value;
        result = value ? "Static weapon models ON" : "Static weapon models OFF";
        // The rule value is stored before LoadoutStaticWeaponVisuals is told, so both hold the
        // same setting.
        LoadoutStaticWeaponVisuals.SetEnabled(value);
        MarkDirty();
        return true;
    }

    internal static bool CycleDeadBodyLifetime(out string result)
    {
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        MilsimRules.DeadBodyLifetime = NextOption(
            MilsimRules.DeadBodyLifetime, BodyLifetimeOptions);
        result = "Body time: " + DeadBodyLifetimeLabel;
        MarkDirty();
        return true;
    }

    internal static bool SetDeadBodyLifetime(float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule("dead_body_lifetime", "Corpse lifetime", value, out result))
            return true;
        if (!CanSetNumericRule(value, out result)) return false;
        // Zero or less is stored as exactly 0. Other values are clamped to 5 through 3600 seconds,
        // so 2 becomes 5 and 7200 becomes 3600.
        MilsimRules.DeadBodyLifetime = value <= 0f
            ? 0f
            : Mathf.Clamp(value, 5f, 3600f);
        result = "Body time: " + DeadBodyLifetimeLabel;
        MarkDirty();
        return true;
    }

    /// <summary>
    /// The rights check runs before the number check, so a non-host always gets the rights message.
    /// The empty result on success is always replaced by the caller.
    /// </summary>
    private static bool CanSetNumericRule(float value, out string result)
    {
        if (!CanManage)
        {
            result = "Only the lobby host can change game rules";
            return false;
        }
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            result = "Enter a valid number";
            return false;
        }
        result = "";
        return true;
    }

    /// <summary>
    /// The caller's key is forwarded as is, under the label "Locomotion". On the host,
    /// MovementController.ChangeSetting supplies the result, and this method calls no MarkDirty.
    /// </summary>
    internal static bool SetLocomotionRule(string key, float value, out string result)
    {
        if (!CanManage &&
            TryForwardCoHostRule(key, "Locomotion", value, out result))
            return true;
        return MovementController.ChangeSetting(key, value, out result);
    }


    /// <summary>
    /// Booleans travel as "1" or "0".
    /// </summary>
    private static bool TryForwardCoHostRule(
        string key, string label, bool value, out string result)
        => TryForwardCoHostRule(key, label, value ? "1" : "0", out result);

    /// <summary>
    /// Integers are written with the invariant culture, so the text does not depend on local number
    /// settings.
    /// </summary>
    private static bool TryForwardCoHostRule(
        string key, string label, int value, out string result)
        => TryForwardCoHostRule(key, label,
            value.ToString(CultureInfo.InvariantCulture), out result);

    private static bool TryForwardCoHostRule(
        string key, string label, float value, out string result)
    {
        // An invalid number returns true with an error message, so the calling setter stops here
        // and reports it instead of reaching its own checks.
        if (float.IsNaN(value) || float.IsInfinity(value))
        {
            result = "Enter a valid number";
            return true;
        }
        // The "R" round-trip format lets the host parse back the same float.
        return TryForwardCoHostRule(key, label,
            value.ToString("R", CultureInfo.InvariantCulture), out result);
    }

    private static bool TryForwardCoHostRule(
        string key, string label, string value, out string result)
    {
        // Forwarding needs server-setup rights and an active network. Otherwise it returns false
        // with an empty result, so the caller falls through to its own CanManage refusal.
        if (!CanEditServerSetup || !FusionSyncModule.NetworkActive)
        {
            result = "";
            return false;
        }
        // The request is sent as a GameRule request with its numeric and text arguments set to 0
        // and empty. The success message only confirms that the request was sent, not that the
        // host applied it.
        FusionSyncCompat.SendMilsimRequest(
            (int)MilsimRequestKind.GameRule, 0,
            "", 0, 0,
            Sanitize(key) + '\u001f' + Sanitize(value));
        result = label + " change sent to host";
        return true;
    }
}
