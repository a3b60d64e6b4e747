/*
 * Keeps the host-owned milsim roster: it decodes host rule changes, counts respawn tickets and
 * ends the match, builds the visible player list, and routes ready, team-lock, team-join, vehicle
 * and preset actions. On the host (CanManage) each action changes the shared static state directly
 * and calls MarkDirty. On a client the action goes out through FusionSyncCompat.SendMilsimRequest
 * with one of the op codes below. Team, loadout and ready choices are also held as timed local
 * intents until host state matches them. UpdateGameOver tears the session down six seconds after
 * TriggerGameOver, and UpdateLocalIntents confirms, expires or resends pending intents.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using MelonLoader;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Op numbers passed as the first argument of SendMilsimRequest to name the request kind.
    /// Whatever reads these requests must map the same numbers, so changing one value changes what
    /// the other side thinks was asked.
    /// </summary>
    private const int PresetUploadRequestOp = 5;
    private const int RespawnTokenSpentRequestOp = 8;
    private const int PresetRenameRequestOp = 9;
    private const int LoadoutLimitRequestOp = 10;
    private const int ReadyRequestOp = 12;
    private const int VehicleRequestOp = 13;
    private const int VehicleApproveRequestOp = 14;
    private const int VehicleDenyRequestOp = 15;
    private const int TeamLockRequestOp = 16;
    private const int TeamJoinApproveRequestOp = 18;
    private const int TeamJoinDenyRequestOp = 19;

    private static bool ApplyHostRuleRequest(string encoded, out string result)
    {
        result = "Invalid host rule request";
        // A null request becomes "", which splits into one part and so fails the two-part check
        // below.
        string[] parts = (encoded ?? "").Split('\u001f');
        if (parts.Length < 2)
        {
            return false;
        }

        string key = parts[0];
        string raw = parts[1];

        // Only the exact text "1" counts as on; "0", "true", "yes" or an empty value all switch
        // the rule off.
        bool ReadHostFlag() => raw == "1";
        // Invariant culture makes "2.5" parse the same on every machine locale. NumberStyles.Float
        // has no thousands separator, so "2,5" or "1,000" fails.
        bool TryReadHostFloat(out float value) =>
            float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        // NumberStyles.Integer rejects a decimal point, so "3.0" fails for integer rules.
        bool TryReadHostInt(out int value) =>
            int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

        switch (key)
        {
            case "locomotion_speed":
                // The && stops early: when the float does not parse, ChangeSetting is never called
                // and result keeps the default message.
                return TryReadHostFloat(out float movementSpeed) && MovementController.ChangeSetting(key, movementSpeed, out result);
            case "locomotion_weapon_stance":
                // Stance and grip are on/off switches carried through the float setting API as 1f
                // or 0f.
                return MovementController.ChangeSetting(key, ReadHostFlag() ? 1f : 0f, out result);
            case "locomotion_standing_grip":
                return MovementController.ChangeSetting(key, ReadHostFlag() ? 1f : 0f, out result);
            case "cleanup_on_start":
                return SetCleanupOnGameStart(ReadHostFlag(), out result);

            // Numeric rules parse first and return false on bad text. The named setter then
            // decides range and message.
            case "capture_hold":
                if (!TryReadHostFloat(out float hold))
                {
                    return false;
                }

                return SetCaptureHold(hold, out result);

            case "capture_ticket_reward":
                if (!TryReadHostFloat(out float reward))
                {
                    return false;
                }

                return SetCaptureTicketReward(reward, out result);

            case "capture_tickets_per_minute":
                if (!TryReadHostFloat(out float rate))
                {
                    return false;
                }

                return SetCaptureTicketsPerMinute(rate, out result);

            case "capture_radius":
                if (!TryReadHostFloat(out float radius))
                {
                    return false;
                }

                return SetCaptureRadius(radius, out result);

            case "respawn_delay":
                if (!TryReadHostFloat(out float delay))
                {
                    return false;
                }

                return SetRespawnDelay(delay, out result);

            case "dynamic_recoil":
                return SetRealisticRecoilEnabled(ReadHostFlag(), out result);
            case "recoil_strength":
                return TryReadHostFloat(out float recoilStrength) && SetRecoilStrength(recoilStrength, out result);
            case "arms_stamina":
                return SetArmsStaminaEnabled(ReadHostFlag(), out result);
            case "arms_stamina_strength":
                return TryReadHostFloat(out float armsStaminaStrength) && SetArmsStaminaStrength(armsStaminaStrength, out result);

            case "respawn_tokens_enabled":
                return SetRespawnTokensEnabled(ReadHostFlag(), out result);

            // Ticket counts must be whole numbers; a fractional value is rejected here rather than
            // rounded.
            case "respawn_tokens":
                if (!TryReadHostInt(out int tokens))
                {
                    return false;
                }

                return SetRespawnTokens(tokens, out result);

            case "respawn_wave":
                if (!TryReadHostFloat(out float wave))
                {
                    return false;
                }

                return SetRespawnWave(wave, out result);

            case "spawn_enemy_radius":
                if (!TryReadHostFloat(out float threatRadius))
                {
                    return false;
                }

                return SetSpawnEnemyRadius(threatRadius, out result);

            case "spawn_protection":
                if (!TryReadHostFloat(out float protection))
                {
                    return false;
                }

                return SetSpawnProtectionSeconds(protection, out result);

            case "spawn_exclusion":
                if (!TryReadHostFloat(out float exclusion))
                {
                    return false;
                }

                return SetSpawnExclusionRadius(exclusion, out result);

            case "spawn_trespass_grace":
                if (!TryReadHostFloat(out float trespassGrace))
                {
                    return false;
                }

                return SetSpawnTrespassGrace(trespassGrace, out result);

            case "friendly_fire":
                return SetFriendlyFireEnabled(ReadHostFlag(), out result);

            case "pregame_immunity":
                return SetPregameDamageImmunity(ReadHostFlag(), out result);

            case "team_balancing":
                return SetTeamBalancingEnabled(ReadHostFlag(), out result);

            case "team_balance_max":
                if (!TryReadHostInt(out int maxDifference))
                {
                    return false;
                }

                return SetMaxTeamDifference(maxDifference, out result);

            case "abandoned_weapon_minutes":
                if (!TryReadHostInt(out int abandonedMinutes))
                {
                    return false;
                }

                return SetAbandonedWeaponMinutes(abandonedMinutes, out result);

            case "squad_radio":
                return SetSquadRadioEnabled(ReadHostFlag(), out result);

            case "code_mod_gate":
                return SetCodeModGateEnabled(ReadHostFlag(), out result);

            case "players_frozen":
                return SetPlayersFrozen(ReadHostFlag(), out result);
            case "incap_time":
                return TryReadHostFloat(out float incapTime) && SetIncapacitationTime(incapTime, out result);
            case "death_time":
                return TryReadHostFloat(out float deathTime) && SetDeathTime(deathTime, out result);
            case "bleed_speed":
                return TryReadHostFloat(out float bleedSpeed) && SetBleedSpeed(bleedSpeed, out result);

            case "static_weapon_visuals":
                return SetStaticWeaponVisualsEnabled(ReadHostFlag(), out result);

            case "dead_bodies":
                return SetDeadBodiesEnabled(ReadHostFlag(), out result);

            case "dead_body_lifetime":
                if (!TryReadHostFloat(out float lifetime))
                {
                    return false;
                }

                return SetDeadBodyLifetime(lifetime, out result);

            case "require_galribex":
                return SetRequireGalriBexInstalled(ReadHostFlag(), out result);

            // Unknown keys replace the generic message so the caller can tell a bad key from a bad
            // value.
            default:
                result = "Unknown host rule";
                return false;
        }
    }

    /// <summary>
    /// Host-only. No body is touched here: the method only bumps _corpseClearToken and marks state
    /// dirty, so the changed counter is what signals the clear.
    /// </summary>
    internal static bool ClearAllCorpses(out string result)
    {
        if (!CanManage)
        {
            result = "Only the lobby host can clear bodies";
            return false;
        }
        _corpseClearToken++;
        result = "Cleared all bodies";
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Per-point ticket income is cleared, and every team slot gets the configured per-team count.
    /// A negative setting is clamped to 0.
    /// </summary>
    private static void ResetRespawnTokens()
    {
        _pointTicketIncome.Clear();
        int tokens = Mathf.Max(0, MilsimRules.RespawnTokensPerTeam);
        for (int i = 0; i < _teamTokens.Length; i++)
        {
            _teamTokens[i] = tokens;
        }
    }

    /// <summary>
    /// A _gameOverStopAt of -1 is the "no pending stop" value that UpdateGameOver checks before
    /// acting.
    /// </summary>
    private static void ClearGameOver()
    {
        GameOverActive = false;
        GameOverWinner = MilsimTeam.Unassigned;
        GameOverLoser = MilsimTeam.Unassigned;
        _gameOverStopAt = -1f;
    }

    /// <summary>
    /// Only runs when a session is active and tickets are on. The host charges the local team
    /// itself. A client sends op 8 with no player id, an empty name, a random id and the match id,
    /// so the host must work out the team from the sender.
    /// </summary>
    private static void ReportLocalRespawn()
    {
        if (!SessionActive || !MilsimRules.RespawnTokensEnabled)
        {
            return;
        }

        if (CanManage)
        {
            ProcessRespawnToken(GetLocalTeam());
            return;
        }

        // GetInt32 has an exclusive upper bound, so the id falls in 1..int.MaxValue-1 and is never
        // 0.
        int requestId = RandomNumberGenerator.GetInt32(1, int.MaxValue);
        FusionSyncCompat.SendMilsimRequest(RespawnTokenSpentRequestOp, 0,
            "", requestId, 0, SessionMatchId);
    }

    /// <summary>
    /// Host-side ticket spend for one respawn. Unassigned teams and an already running game over
    /// are ignored. One ticket is taken from every team on the spender's side, so allied teams stay
    /// in step. The side loses once its count reaches zero.
    /// </summary>
    private static void ProcessRespawnToken(MilsimTeam team)
    {
        if (!CanManage || !SessionActive || !MilsimRules.RespawnTokensEnabled)
        {
            return;
        }

        if (team == MilsimTeam.Unassigned || GameOverActive)
        {
            return;
        }

        // A team with no side (0), or whose side already has no tickets, ends the game straight
        // away instead of going negative.
        int side = MilsimFactions.GetSide(team);
        if (side == 0 || GetTeamTokens(team) <= 0)
        {
            TriggerGameOver(team);
            return;
        }

        foreach (MilsimTeam sideTeam in MilsimFactions.GetSideTeams(side))
        {
            // Clamped at 0 so an allied team that already reads 0 never drops below it.
            _teamTokens[(int)sideTeam] = Mathf.Max(0, _teamTokens[(int)sideTeam] - 1);
        }
        // The count logged is the value read after the decrement, i.e. the tickets still left.
        MatchRecordModule.RecordTicketChange(team, -1, GetTeamTokens(team), "respawn", 0);
        DiagnosticsTelemetry.Event("milsim", "respawn_token_spent", "info",
            $"{MilsimFactions.GetSideDisplayName(side)} tickets {GetTeamTokens(team)} left");
        MarkDirty();

        // Example: a side at 1 ticket respawns once, drops to 0, and the game ends on that same
        // respawn.
        if (GetTeamTokens(team) <= 0)
        {
            TriggerGameOver(team);
        }
    }

    /// <summary>
    /// Runs only once per match: later calls while GameOverActive is true return at once. It works
    /// out both sides, records the result, and sets a stop time that UpdateGameOver later acts on.
    /// </summary>
    private static void TriggerGameOver(MilsimTeam loser)
    {
        if (GameOverActive)
        {
            return;
        }

        int losingSide = MilsimFactions.GetSide(loser);
        // Sides 1 and 2 are opponents: a loser on side 2 makes side 1 the winner. Any other side
        // value gives winning side 0.
        int winningSide = losingSide == 1 ? 2 : losingSide == 2 ? 1 : 0;
        // Prefers a winning-side team that has at least one roster entry in _teams. If the search
        // yields Unassigned, it falls back to the side's first team.
        MilsimTeam winner = MilsimFactions.GetSideTeams(winningSide)
            .FirstOrDefault(team => _teams.Values.Any(entry => entry.Team == team));
        if (winner == MilsimTeam.Unassigned)
        {
            winner = MilsimFactions.GetFirstTeamOnSide(winningSide);
        }

        // The reported loser is always the losing side's first team when one exists, whichever
        // allied team spent the last ticket.
        MilsimTeam exhausted = MilsimFactions.GetFirstTeamOnSide(losingSide);
        if (exhausted != MilsimTeam.Unassigned)
        {
            loser = exhausted;
        }

        GameOverActive = true;
        GameOverLoser = loser;
        GameOverWinner = winner;
        // Leaves six seconds for players to see the result before UpdateGameOver resets the
        // session.
        _gameOverStopAt = GalriBexClock.Now + 6f;

        // When no winning team can be named, the message only says which side ran out of tickets.
        string result = winner == MilsimTeam.Unassigned
            ? "Game over - " + MilsimFactions.GetSideDisplayName(losingSide) + " out of tickets"
            : MilsimFactions.GetSideDisplayName(winningSide) + " wins - " +
              MilsimFactions.GetSideDisplayName(losingSide) + " out of tickets";
        MelonLogger.Msg("[Milsim] " + result);
        DiagnosticsTelemetry.Event("milsim", "game_over", "info", result);
        DiagnosticLog.Info("Match", "match.end", "MATCH_GAME_OVER",
            $"network={FusionSyncModule.NetworkActive} result={result}");
        MarkDirty();
    }

    /// <summary>
    /// Host-only. Does nothing until the stop time set by TriggerGameOver has passed. It then ends
    /// the session, clears requests, markers and ready flags, refills tickets, and hands off to the
    /// cleanup and reset routines. ClearGameOver sets the stop time back to -1, so this teardown
    /// runs once per game over.
    /// </summary>
    private static void UpdateGameOver()
    {
        if (!GameOverActive || !CanManage || _gameOverStopAt < 0f)
        {
            return;
        }

        if (GalriBexClock.Now < _gameOverStopAt)
        {
            return;
        }

        SessionActive = false;
        SessionMatchId = "";
        _respawnWaveAnchor = -1f;
        _vehicleRequests.Clear();
        _mapMarkers.Clear();
        _teamJoinRequests.Clear();
        // Ready flags are cleared, but team and loadout assignments in _teams are kept for the
        // next match.
        foreach (MilsimRosterEntry entry in _teams.Values)
        {
            entry.IsReady = false;
        }

        ResetRespawnTokens();
        ClearGameOver();
        CleanupAndReturnAfterSessionStop("game_over", true);
        ResetDeploymentSetupRuntime();
        ResetSessionRuntime("game_over", false);
        MatchRecordModule.OnMatchEnded("game_over");
        MemoryReclaimModule.RequestReclaim("match_end");
        DiagnosticsTelemetry.Event("milsim", "game_reset", "info", "Session stopped and reset after game over");
        MarkDirty();
    }

    /// <summary>
    /// Builds a fresh list in three passes: the local player first, then connected peers, then
    /// stored entries for players no longer connected. presentIds stops a player from appearing
    /// twice. Peers and stored entries that fail CanParticipate are left out. Each field is read
    /// through the getters below, which apply the same participation and zero-id rules.
    /// </summary>
    internal static List<MilsimRosterEntry> GetRoster()
    {
        List<MilsimRosterEntry> entries = new();
        ulong localId = GetLocalId();
        HashSet<ulong> presentIds = new();
        if (localId != 0UL)
        {
            presentIds.Add(localId);
        }

        // The local entry is always added, even when the local id is 0. In that case the getters
        // return Unassigned, "" and false.
        entries.Add(new MilsimRosterEntry
        {
            Name = GetLocalName(),
            PlatformId = localId,
            Team = GetTeam(localId),
            IsSquadLeader = IsSquadLeader(localId),
            LoadoutName = GetLoadout(localId),
            IsReady = IsReady(localId),
            IsLocal = true,
            FlagCode = PlayerFlags.LocalFlagCode
        });

        foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
        {
            if (peer.PlatformId == localId)
            {
                continue;
            }

            if (!GalriBexInstallModule.CanParticipate(peer.PlatformId))
            {
                continue;
            }

            // A zero id is never recorded, so several zero-id peers can all be listed, while
            // zero-id stored entries are skipped below.
            if (peer.PlatformId != 0UL)
            {
                presentIds.Add(peer.PlatformId);
            }

            entries.Add(new MilsimRosterEntry
            {
                Name = peer.DisplayName,
                PlatformId = peer.PlatformId,
                Team = GetTeam(peer.PlatformId),
                IsSquadLeader = IsSquadLeader(peer.PlatformId),
                LoadoutName = GetLoadout(peer.PlatformId),
                IsReady = IsReady(peer.PlatformId),
                IsLocal = false,
                FlagCode = PlayerFlags.GetFlagCode(peer.PlatformId)
            });
        }

        // Stored entries keep disconnected players visible with their saved name and assignment.
        foreach (MilsimRosterEntry stored in _teams.Values)
        {
            if (stored == null || stored.PlatformId == 0UL || presentIds.Contains(stored.PlatformId))
            {
                continue;
            }

            if (!GalriBexInstallModule.CanParticipate(stored.PlatformId))
            {
                continue;
            }

            presentIds.Add(stored.PlatformId);
            entries.Add(new MilsimRosterEntry
            {
                Name = stored.Name,
                PlatformId = stored.PlatformId,
                Team = GetTeam(stored.PlatformId),
                IsSquadLeader = IsSquadLeader(stored.PlatformId),
                LoadoutName = GetLoadout(stored.PlatformId),
                IsReady = IsReady(stored.PlatformId),
                IsLocal = false,
                FlagCode = PlayerFlags.GetFlagCode(stored.PlatformId)
            });
        }

        return entries;
    }

    /// <summary>
    /// Returns Unassigned for id 0, for a player who may not participate, and for anyone without a
    /// stored entry.
    /// </summary>
    internal static MilsimTeam GetTeam(ulong platformId)
    {
        if (platformId == 0UL || !GalriBexInstallModule.CanParticipate(platformId) ||
            !_teams.TryGetValue(platformId, out MilsimRosterEntry? entry))
        {
            return MilsimTeam.Unassigned;
        }

        return entry.Team;
    }

    internal static bool IsSquadLeader(ulong platformId)
    {
        return platformId != 0UL &&
               GalriBexInstallModule.CanParticipate(platformId) &&
               _teams.TryGetValue(platformId, out MilsimRosterEntry? entry) &&
               entry.IsSquadLeader;
    }

    /// <summary>
    /// With several leaders on one team, names are ordered by the default string comparer and the
    /// first non-blank one wins. Null or whitespace names are skipped, and "" means none was found.
    /// </summary>
    internal static string GetSquadLeaderName(MilsimTeam team)
    {
        if (team == MilsimTeam.Unassigned)
        {
            return "";
        }

        return _teams.Values
            .Where(entry => entry != null &&
                            entry.Team == team &&
                            entry.IsSquadLeader &&
                            GalriBexInstallModule.CanParticipate(entry.PlatformId))
            .OrderBy(entry => entry.Name)
            .Select(entry => entry.Name ?? "")
            .FirstOrDefault(name => !string.IsNullOrWhiteSpace(name)) ??
               "";
    }

    /// <summary>
    /// The local player being leader takes priority over the looked-up name. Otherwise it falls
    /// back to the name or to a "NONE" line naming the team.
    /// </summary>
    internal static string GetSquadLeaderStatusLine(MilsimTeam team)
    {
        if (team == MilsimTeam.Unassigned)
        {
            return "SL: none - choose a team";
        }

        string sl = GetSquadLeaderName(team);
        if (IsLocalSquadLeaderOf(team))
        {
            return "SL: YOU";
        }

        if (!string.IsNullOrWhiteSpace(sl))
        {
            return "SL: " + sl;
        }

        return "SL: NONE for " + team.DisplayName();
    }

    internal static string GetLoadout(ulong platformId)
    {
        if (platformId == 0UL ||
            !GalriBexInstallModule.CanParticipate(platformId) ||
            !_teams.TryGetValue(platformId, out MilsimRosterEntry? entry))
        {
            return "";
        }

        return entry.LoadoutName ?? "";
    }

    internal static bool IsReady(ulong platformId)
    {
        return platformId != 0UL &&
               GalriBexInstallModule.CanParticipate(platformId) &&
               _teams.TryGetValue(platformId, out MilsimRosterEntry? entry) &&
               entry.IsReady;
    }

    internal static bool IsLocalReady()
    {
        return IsReady(GetLocalId());
    }

    /// <summary>
    /// Builds the whole roster on each call, so disconnected stored players who are on a team and
    /// ready are counted too.
    /// </summary>
    internal static int GetReadyCount()
    {
        return GetRoster().Count(entry => entry.Team != MilsimTeam.Unassigned && entry.IsReady);
    }

    /// <summary>
    /// Outside a session, or inside the late-join flow, this sets the local ready flag. Readying
    /// needs a team, a loadout, a preset with at least one item for that team, and a CanUseLoadout
    /// pass. The host writes the entry directly. A client sends op 12 and holds a ready intent so
    /// the change shows at once and can be resent.
    /// </summary>
    internal static bool SetLocalReady(bool ready, out string result)
    {
        if (!CheckPlayerAdmission(GetLocalId(), out result))
        {
            return false;
        }

        // The late-join check is only made while a session runs. With no session, readiness can
        // always be changed here.
        bool lateJoinFlow = SessionActive && LocalMustStayInLateJoinFlow(out _);
        if (SessionActive && !lateJoinFlow)
        {
            result = "You are already deployed";
            return false;
        }

        ulong localId = GetLocalId();
        MilsimTeam localTeam = GetTeam(localId);
        if (ready)
        {
            if (localTeam == MilsimTeam.Unassigned)
            {
                result = "Choose a team first";
                return false;
            }

            string loadoutName = GetLoadout(localId);
            if (string.IsNullOrWhiteSpace(loadoutName))
            {
                result = "Choose a loadout first";
                return false;
            }

            if (MilsimLoadouts.GetPresetItemCount(loadoutName, localTeam) <= 0)
            {
                result = "Choose a loadout with saved gear first";
                return false;
            }

            if (!CanUseLoadout(localId, localTeam, loadoutName, out result))
            {
                return false;
            }
        }

        // Un-readying during late join also cancels any pending deployment before the change is
        // sent.
        if (!ready && lateJoinFlow)
        {
            CancelPendingLateJoinDeployment("Readiness cancelled. Ready again when you want to deploy.");
        }

        if (CanManage)
        {
            MilsimRosterEntry entry = EnsureEntry(localId, GetLocalName());
            entry.IsReady = ready;
            result = ready ? "You are ready" : "You are no longer ready";
            DiagnosticsTelemetry.Event("milsim", "ready_changed", "info", $"{entry.Name} -> {ready}");
            MarkDirty();
            // On the host, starting late-join deployment replaces the message. The method still
            // returns true whatever BeginLateJoinDeployment reports.
            if (ready && lateJoinFlow)
            {
                BeginLateJoinDeployment(out result);
            }
            return true;
        }

        FusionSyncCompat.SendMilsimRequest(
            ReadyRequestOp,
            localId,
            GetLocalName(),
            ready ? 1 : 0,
            0,
            "");
        // The intent lasts 12 seconds and is resent by UpdateLocalIntents until the host's roster
        // matches it.
        HoldLocalReadyIntent(ready);
        result = ready ? "Ready status sent to host" : "Readiness cancellation sent to host";
        // The client's message is only replaced when the pending deployment actually starts.
        if (ready && lateJoinFlow && BeginLateJoinDeployment(out string pendingResult))
        {
            result = pendingResult;
        }
        return true;
    }

    internal static bool IsLocalSquadLeader()
    {
        return IsSquadLeader(GetLocalId());
    }

    internal static bool IsTeamLocked(MilsimTeam team)
    {
        return team != MilsimTeam.Unassigned && _lockedTeams.Contains(team);
    }

    /// <summary>
    /// Only the squad leader of an active team may lock or unlock it. The host applies the lock
    /// itself. A client sends op 16 with the team in the first number and 1 or 0 for lock in the
    /// second.
    /// </summary>
    internal static bool SetLocalTeamLock(MilsimTeam team, bool locked, out string result)
    {
        if (team == MilsimTeam.Unassigned || !MilsimFactions.IsActive(team))
        {
            result = "Choose an active team first";
            return false;
        }

        if (!IsLocalSquadLeaderOf(team))
        {
            result = "Only that team's squad leader can lock or unlock it";
            return false;
        }

        if (CanManage)
        {
            return SetTeamLockInternal(team, locked, GetLocalId(), true, out result);
        }

        FusionSyncCompat.SendMilsimRequest(
            TeamLockRequestOp,
            0,
            "",
            (int)team,
            locked ? 1 : 0,
            "");
        result = locked ? team.DisplayName() + " lock request sent" : team.DisplayName() + " unlock request sent";
        return true;
    }

    /// <summary>
    /// While a loadout intent is still within its window (the end time counts), the pending choice
    /// is shown instead of the host-confirmed one, so the screen does not flicker back before the
    /// host answers.
    /// </summary>
    internal static string GetLocalLoadoutName()
    {
        if (_hasLocalLoadoutIntent && GalriBexClock.Now <= _localLoadoutIntentUntil)
        {
            return _localLoadoutIntent;
        }

        return GetLoadout(GetLocalId());
    }

    internal static bool CanSelectOwnLoadout()
    {
        return GetLocalTeam() != MilsimTeam.Unassigned;
    }

    /// <summary>
    /// Checks each pending intent against host-driven state. A match clears it quietly. One past
    /// its end time logs a warning, clears it and bumps StateVersion so views fall back to the
    /// confirmed value. With a local id of 0 nothing can be confirmed, so intents only expire.
    /// Loadout names compare without case.
    /// </summary>
    private static void UpdateLocalIntents()
    {
        ulong localId = GetLocalId();

        if (_hasLocalTeamIntent)
        {
            bool confirmed = localId != 0UL && GetTeam(localId) == _localTeamIntent;
            if (confirmed)
            {
                ClearLocalTeamIntent();
            }
            else if (GalriBexClock.Now > _localTeamIntentUntil)
            {
                DiagnosticsTelemetry.Event("milsim", "local_team_intent_expired", "warning",
                    "Host never confirmed " + _localTeamIntent.DisplayName());
                ClearLocalTeamIntent();
                StateVersion++;
            }
        }

        if (_hasLocalLoadoutIntent)
        {
            bool confirmed = localId != 0UL && string.Equals(GetLoadout(localId), _localLoadoutIntent, StringComparison.OrdinalIgnoreCase);
            if (confirmed)
            {
                ClearLocalLoadoutIntent();
            }
            else if (GalriBexClock.Now > _localLoadoutIntentUntil)
            {
                DiagnosticsTelemetry.Event("milsim", "local_loadout_intent_expired", "warning",
                    "Host never confirmed " + _localLoadoutIntent);
                ClearLocalLoadoutIntent();
                StateVersion++;
            }
        }

        if (!_hasLocalReadyIntent)
        {
            return;
        }

        bool readyConfirmed = localId != 0UL && IsReady(localId) == _localReadyIntent;
        if (readyConfirmed)
        {
            ClearLocalReadyIntent();
            return;
        }

        if (GalriBexClock.Now > _localReadyIntentUntil)
        {
            DiagnosticsTelemetry.Event("milsim", "local_ready_intent_expired", "warning",
                $"Host never confirmed ready={_localReadyIntent}");
            ClearLocalReadyIntent();
            StateVersion++;
            return;
        }

        // Only clients resend. The host applies ready changes directly and never holds an
        // unconfirmed intent. Resends are spaced LocalReadyRetrySeconds apart until the 12-second
        // window ends.
        if (!CanManage && localId != 0UL && GalriBexClock.Now >= _nextLocalReadyIntentSendAt)
        {
            FusionSyncCompat.SendMilsimRequest(
                ReadyRequestOp,
                localId,
                GetLocalName(),
                _localReadyIntent ? 1 : 0,
                0,
                "");
            _nextLocalReadyIntentSendAt = GalriBexClock.Now + LocalReadyRetrySeconds;
            PerformanceDiagnostics.Increment("milsim.ready_request_retry", 1L);
        }
    }

    /// <summary>
    /// A team intent waits six seconds for host confirmation.
    /// </summary>
    private static void HoldLocalTeamIntent(MilsimTeam team)
    {
        _hasLocalTeamIntent = true;
        _localTeamIntent = team;
        _localTeamIntentUntil = GalriBexClock.Now + 6f;
        // Picking a team starts a fresh loadout, so drop any pending loadout intent.
        ClearLocalLoadoutIntent();
        StateVersion++;
    }

    /// <summary>
    /// A null loadout name is stored as "", which still counts as a pending intent for six seconds.
    /// </summary>
    private static void HoldLocalLoadoutIntent(string? loadoutName)
    {
        _hasLocalLoadoutIntent = true;
        _localLoadoutIntent = loadoutName ?? "";
        _localLoadoutIntentUntil = GalriBexClock.Now + 6f;
        StateVersion++;
    }

    private static void HoldLocalReadyIntent(bool ready)
    {
        _hasLocalReadyIntent = true;
        _localReadyIntent = ready;
        _localReadyIntentUntil = GalriBexClock.Now + 12f;
        // The first resend is scheduled one retry interval after the request that SetLocalReady
        // has just sent.
        _nextLocalReadyIntentSendAt = GalriBexClock.Now + LocalReadyRetrySeconds;
        StateVersion++;
    }

    /// <summary>
    /// The Clear methods do not bump StateVersion; callers that need views to refresh do that
    /// themselves.
    /// </summary>
    private static void ClearLocalTeamIntent()
    {
        _hasLocalTeamIntent = false;
        _localTeamIntent = MilsimTeam.Unassigned;
        _localTeamIntentUntil = -1f;
    }

    private static void ClearLocalLoadoutIntent()
    {
        _hasLocalLoadoutIntent = false;
        _localLoadoutIntent = "";
        _localLoadoutIntentUntil = -1f;
    }

    private static void ClearLocalReadyIntent()
    {
        _hasLocalReadyIntent = false;
        _localReadyIntent = false;
        _localReadyIntentUntil = -1f;
        _nextLocalReadyIntentSendAt = -1f;
    }

    private static void ClearLocalIntents()
    {
        ClearLocalTeamIntent();
        ClearLocalLoadoutIntent();
        ClearLocalReadyIntent();
    }

    internal static ulong GetLocalPlatformId()
    {
        return GetLocalId();
    }

    /// <summary>
    /// Returns an empty list unless the local player leads their own team. Otherwise the team's
    /// pending requests come in id order, as a new list the caller may change.
    /// </summary>
    internal static List<MilsimTeamJoinRequest> GetTeamJoinRequestsForLocalReviewer()
    {
        MilsimTeam team = GetLocalTeam();
        if (team == MilsimTeam.Unassigned || !IsLocalSquadLeaderOf(team))
        {
            return new List<MilsimTeamJoinRequest>();
        }

        return _teamJoinRequests
            .Where(request => request != null && request.Team == team)
            .OrderBy(request => request.Id)
            .ToList();
    }

    internal static bool RequestJoinTeam(MilsimTeam team, out string result)
    {
        return JoinTeam(team, out result);
    }

    /// <summary>
    /// The request is looked up in the local _teamJoinRequests copy, so only requests already known
    /// here can be resolved. The host may resolve any team's request, while a client must lead the
    /// request's team. A client sends op 18 or 19 with the requester's id, name and the request id.
    /// </summary>
    internal static bool ResolveTeamJoinRequest(int requestId, bool approve, out string result)
    {
        MilsimTeamJoinRequest? request = _teamJoinRequests.FirstOrDefault(candidate => candidate != null && candidate.Id == requestId);
        if (request == null)
        {
            result = "That team join request is no longer pending";
            return false;
        }

        if (!CanManage && !IsLocalSquadLeaderOf(request.Team))
        {
            result = "Only that team's squad leader can review the request";
            return false;
        }

        if (CanManage)
        {
            return ResolveTeamJoinRequestInternal(requestId, GetLocalId(), approve, true, out result);
        }

        FusionSyncCompat.SendMilsimRequest(
            approve ? TeamJoinApproveRequestOp : TeamJoinDenyRequestOp,
            request.RequesterPlatformId,
            request.RequesterName,
            requestId,
            0,
            "");
        result = approve ? "Approval sent for " + request.RequesterName : "Denied " + request.RequesterName + "'s join request";
        return true;
    }

    internal static List<MilsimVehicleRequest> GetVehicleRequestsForLocalReviewer()
    {
        MilsimTeam team = GetLocalTeam();
        if (team == MilsimTeam.Unassigned || !IsLocalSquadLeaderOf(team))
        {
            return new List<MilsimVehicleRequest>();
        }

        return _vehicleRequests
            .Where(request => request != null && request.Team == team)
            .OrderBy(request => request.Id)
            .ToList();
    }

    /// <summary>
    /// Runs in order: a running match, the local player deployed, a team, a vehicle with a barcode
    /// on the team's faction list (compared without case), within 15 m of a usable spawn, and
    /// CanSpawnVehicleNow. The host queues the request itself. A client needs a named squad leader
    /// and sends op 13.
    /// </summary>
    internal static bool RequestVehicleSpawn(MilsimLoadouts.VehicleDefinition vehicle, out string result)
    {
        if (!SessionActive)
        {
            result = "Vehicle requests are available while a match is running";
            return false;
        }

        if (!IsLocalDeployed)
        {
            result = "Deploy before requesting a vehicle";
            return false;
        }

        MilsimTeam team = GetLocalTeam();
        if (team == MilsimTeam.Unassigned)
        {
            result = "Choose a team before requesting a vehicle";
            return false;
        }

        if (vehicle == null || string.IsNullOrWhiteSpace(vehicle.Barcode))
        {
            result = "Choose a configured team vehicle";
            return false;
        }

        // From here on the faction's own definition is used, so the name and barcode sent come
        // from configuration rather than the caller's object.
        MilsimLoadouts.VehicleDefinition? allowed = MilsimLoadouts.GetFactionVehicles(team)
            .FirstOrDefault(candidate => candidate != null &&
                                         string.Equals(candidate.Barcode, vehicle.Barcode, StringComparison.OrdinalIgnoreCase));
        if (allowed == null)
        {
            result = "That vehicle is not available to your team";
            return false;
        }

        if (!IsNearTeamSpawn(team))
        {
            result = $"Get within 15 m of a {team.DisplayName()} spawn to request a vehicle";
            return false;
        }

        if (!MilsimLoadouts.CanSpawnVehicleNow(team, allowed, out string vehicleDenial))
        {
            result = vehicleDenial;
            return false;
        }

        ulong localId = GetLocalId();
        if (CanManage)
        {
            return QueueVehicleRequest(localId, GetLocalName(), team, allowed, out result);
        }

        string sl = GetSquadLeaderName(team);
        if (string.IsNullOrWhiteSpace(sl))
        {
            result = team.DisplayName() + " has no squad leader - ask the host to appoint one";
            return false;
        }

        // The vehicle name goes in the name slot, the team in the first number and the barcode in
        // the string payload.
        FusionSyncCompat.SendMilsimRequest(
            VehicleRequestOp,
            0,
            allowed.Name,
            (int)team,
            0,
            allowed.Barcode);
        DiagnosticsTelemetry.Event("milsim", "vehicle_request_sent", "info",
            $"{GetLocalName()} | {team.DisplayName()} | {allowed.Name} | {GetSquadLeaderStatusLine(team)}");
        result = "Requested " + allowed.Name + " from SL " + sl;
        return true;
    }

    /// <summary>
    /// Passes when the local feet position is unknown. It checks spawns in the current scene that
    /// are neutral (Unassigned) or allied. It also passes when no such spawn exists at all.
    /// Example: the only allied spawn is 20 m away, 400 is more than 225, so the check fails.
    /// </summary>
    private static bool IsNearTeamSpawn(MilsimTeam team)
    {
        if (!TryGetLocalFeetPosition(out Vector3 localPosition))
        {
            return true;
        }

        // Squared distances avoid a square root: 15 m becomes 225.
        float maxDistanceSqr = 15f * 15f;
        bool foundAllowedSpawn = false;
        foreach (MilsimRespawnPoint point in _respawns)
        {
            if (point == null || point.LevelName != _currentScene)
            {
                continue;
            }

            if (point.Team != MilsimTeam.Unassigned && !MilsimFactions.AreAllied(point.Team, team))
            {
                continue;
            }

            foundAllowedSpawn = true;
            Vector3 spawnPosition = new Vector3(point.X, point.Y, point.Z);
            if ((spawnPosition - localPosition).sqrMagnitude <= maxDistanceSqr)
            {
                return true;
            }
        }

        return !foundAllowedSpawn;
    }

    /// <summary>
    /// Unlike team-join requests, the host must also lead the request's team to resolve a vehicle
    /// request. A client sends op 14 or 15 with the requester's id and name, the request id and the
    /// barcode.
    /// </summary>
    internal static bool ResolveVehicleRequest(int requestId, bool approve, out string result)
    {
        MilsimVehicleRequest? request = _vehicleRequests.FirstOrDefault(candidate => candidate != null && candidate.Id == requestId);
        if (request == null)
        {
            result = "That vehicle request is no longer pending";
            return false;
        }

        if (!IsLocalSquadLeaderOf(request.Team))
        {
            result = "Only that team's squad leader can review the request";
            return false;
        }

        if (CanManage)
        {
            return ResolveVehicleRequestInternal(requestId, GetLocalId(), approve, out result);
        }

        FusionSyncCompat.SendMilsimRequest(
            approve ? VehicleApproveRequestOp : VehicleDenyRequestOp,
            request.RequesterPlatformId,
            request.RequesterName,
            requestId,
            0,
            request.VehicleBarcode);
        result = approve
            ? "Approval sent for " + request.VehicleName
            : $"Denied {request.RequesterName}'s {request.VehicleName} request";
        return true;
    }

    internal static void SendPresetUpload(string presetName, MilsimTeam team, List<string> barcodes)
    {
        string payload = string.Join('\u001f'.ToString(), new[] { presetName }.Concat(barcodes));
        FusionSyncCompat.SendMilsimRequest(
            PresetUploadRequestOp,
            0,
            "",
            (int)team,
            0,
            payload);
    }

    /// <summary>
    /// The old name goes in the name slot and the new name in the string payload, with the team as
    /// the first number.
    /// </summary>
    internal static void SendPresetRename(string oldName, string newName, MilsimTeam team)
    {
        FusionSyncCompat.SendMilsimRequest(
            PresetRenameRequestOp,
            0,
            oldName,
            (int)team,
            0,
            newName);
    }

    /// <summary>
    /// The player limit is clamped to 0..64 before sending: 100 becomes 64 and -3 becomes 0.
    /// </summary>
    internal static void SendLoadoutLimit(string presetName, MilsimTeam team, int playerLimit)
    {
        FusionSyncCompat.SendMilsimRequest(
            LoadoutLimitRequestOp,
            0,
            "",
            (int)team,
            Mathf.Clamp(playerLimit, 0, 64),
            presetName);
    }
}
