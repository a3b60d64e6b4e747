/*
 * Starts and stops a match session, keeps the host's roster in step with the Fusion lobby, and
 * applies host rule changes, all through static state shared across this partial class.
 * SetSessionActive checks the mod is enabled, that the caller can manage the session and, on
 * start, that the match is ready. It then resets per-round subsystems and request queues and
 * branches into start work (cleanup, vehicles, deployment) or stop work (late-join reset, cleanup,
 * return to spawn, ResetSessionRuntime). UpdateHostLobbyRoster sweeps the lobby at most once per
 * second; ResolveConfirmedDepartures turns repeated absences into departures, and new or returning
 * peers pass through HandleLobbyRosterJoin and ResetRosterEntryForLobbyJoin. The rule setters
 * either forward the change to the host through TryForwardCoHostRule or clamp the value, store it
 * and call MarkDirty so it propagates.
 */
using System.Collections.Generic;
using System.Linq;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Corpses;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Platforms;
using DalvoRo.Modules.Slings;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimModule
    {
        // Returns false with a reason when the session cannot be changed.
        internal static bool SetSessionActive(bool active, out string result)
        {
            // Starting is meaningless while the mod is disabled, and stopping must always work, so enable the mod first.
            if (!GalriBexRuntime.ModEnabled)
            {
                // A blocked account cannot turn the mod on, so the call fails here before any
                // session or mod state changes.
                if (AccessControlModule.LocalBlocked)
                {
                    result = "GalriBex access is blocked for this account";
                    return false;
                }
                // The mod is enabled before the host check below, so a caller without host rights
                // leaves the mod enabled even though this call then returns false.
                GalriBexRuntime.SetModEnabled(true);
            }

            if (!CanManage)
            {
                result = "Only the lobby host can manage the session";
                return false;
            }

            // Starting an already-active session reports success without resetting anything;
            // stopping has no matching early-out, so stopping an inactive session still runs the
            // full reset below.
            if (active && SessionActive)
            {
                result = "Session already active";
                return true;
            }

            // Readiness is only checked when starting; on denial the readiness summary becomes the
            // caller's result and the onboarding prompts are armed again.
            if (active && !GetStartReadiness(out result))
            {
                RearmOnboardingPrompts();
                DiagnosticsTelemetry.Event("milsim", "game_start_denied", "warning", result);
                return false;
            }

            // Runs before the shared reset so that unready or unassigned players are already
            // recorded as late joiners when deployment begins.
            if (active)
                PrepareInitialDeploymentRoster();

            // A fresh match id is issued on start; on stop the id becomes an empty string.
            SessionMatchId = active ? MatchRecordModule.NewMatchId() : "";
            SessionActive = active;
            // Terrain and platform round state is reset on both start and stop, before the match
            // record is told the match began or ended.
            WarTerrainVfx.ResetRound();
            WarTerrainTrees.ResetRound();
            WarTerrainWalls.ResetRound();
            PlatformRegistry.ResetRound();
            if (active)
                MatchRecordModule.OnMatchStarted();
            else
                MatchRecordModule.OnMatchEnded("stopped");
            // Vehicle and team-join request ids restart at 1 on every start and stop, so ids are
            // only unique within one session.
            ResumeAutomaticDeployment();
            MilsimLoadouts.ResetVehicleSpawnCounts();
            _vehicleRequests.Clear();
            _nextVehicleRequestId = 1;
            _mapMarkers.Clear();
            _teamJoinRequests.Clear();
            _nextTeamJoinRequestId = 1;

            if (active)
            {
                // Start branch: cloth damage is cleared, players are unfrozen, spawn protection is
                // reset and the respawn wave timer is anchored at the current clock time.
                WarTerrainCloth.ClearDamage();
                MilsimRules.PlayersFrozen = false;
                ClearSpawnProtectionRuntime("game_start_reset");
                _respawnWaveAnchor = GalriBexClock.Now;
                CaptureMapReturnAnchor(false);
            }
            else
            {
                // A value of -1f marks each timer as unset; the stop branch clears these here and
                // ResetSessionRuntime clears most of them again.
                _respawnWaveAnchor = -1f;
                LateJoinPending = false;
                _lateJoinDeployAt = -1f;
                _lateJoinDeployDeadline = -1f;
                _lateJoinDeployRequestSent = false;
                _nextLateJoinDeployRequestAt = -1f;
                _pendingMatchDeploymentAt = -1f;
                _pendingFreshDeploymentLoadoutAt = -1f;
                _pendingFreshDeploymentLoadoutDeadline = -1f;
                _hasLastDeploymentDestination = false;
                ClearLocalIntents();
                _hostLateJoiners.Clear();
                DeactivateLateJoinHold("game_stopped");
                MedicalSupplyInventory.Clear();
                // Every roster entry loses its ready flag, so each player must ready up again
                // before the next start counts them as a deployment candidate.
                foreach (var entry in _teams.Values)
                    entry.IsReady = false;
                ClearSpawnProtectionRuntime("game_stopped");
                // Cleanup runs before ResetSessionRuntime; passing false there keeps objectives
                // and spawns, so the level layout survives a stop.
                CleanupAndReturnAfterSessionStop("manual_stop", true);
                ResetSessionRuntime("manual_stop", false);
            }

            result = active ? "Game started" : "Game stopped";
            DiagnosticsTelemetry.Event("milsim", active ? "game_started" : "game_stopped", "info", result);
            DiagnosticLog.Info("Match", active ? "match.start" : "match.stop", active ? "MATCH_STARTED" : "MATCH_STOPPED",
                $"network={FusionSyncModule.NetworkActive} result={result}");
            ClearGameOver();
            if (active)
                ResetRespawnTokens();
            MarkDirty();

            var cleanupRan = false;
            // A zero return from MilsimCleanup.Run counts as skipped; cleanupRan is passed to
            // BeginMatchDeployment and logged as a warning when false.
            if (active && StartCleanupEnabled)
            {
                cleanupRan = MilsimCleanup.Run(out var cleanupSummary) != 0;
                DiagnosticsTelemetry.Event(
                    "milsim",
                    "game_start_cleanup",
                    cleanupRan ? "info" : "warning",
                    $"{(cleanupRan ? "cleared before loadout issue" : "skipped")} | {cleanupSummary}");
            }

            // Vehicles and deployment start last, after every reset and the optional cleanup have
            // finished.
            if (active)
            {
                BeginInitialVehicles();
                BeginMatchDeployment(cleanupRan);
            }
            else
            {
                ResetDeploymentSetupRuntime();
            }
            return true;
        }

        /// <summary>
        /// Stop-time cleanup: the host clears spawned items, then the local player is returned
        /// to the map spawn.
        /// </summary>
        private static void CleanupAndReturnAfterSessionStop(string reason, bool runCleanup)
        {
            // The holster hook runs for every caller, host or not, before any cleanup.
            MilsimLoadouts.OnHolsterSessionStopped();

            // Only a manager runs the lobby-wide cleanup, and the loadout cleanup hook fires only
            // when Run reports a nonzero result.
            if (runCleanup && CanManage)
            {
                var cleared = MilsimCleanup.Run(out var cleanupSummary) != 0;
                DiagnosticsTelemetry.Event(
                    "milsim",
                    "game_stop_cleanup",
                    cleared ? "info" : "warning",
                    $"{reason} | {(cleared ? "cleared spawned items" : "cleanup skipped")} | {cleanupSummary}");
                if (cleared)
                    MilsimLoadouts.OnManualCleanup();
            }

            // The local player is returned to the map spawn whether or not cleanup ran or
            // succeeded.
            ReturnLocalPlayerToMapSpawn(reason);
        }

        /// <summary>
        /// Clears all per-match runtime state; level layout (objectives, spawns, crates, beacons,
        /// initial vehicles) is cleared only when clearLevelState is true. Counts are read first so
        /// the telemetry reports sizes from before any clearing.
        /// </summary>
        private static void ResetSessionRuntime(string reason, bool clearLevelState)
        {
            GunSlingModule.Clear();
            var pointCount = _points.Count;
            var respawnCount = _respawns.Count;
            _captures.Clear();
            _contestedPoints.Clear();
            _presenceBuffer.Clear();
            _pointTicketIncome.Clear();
            _vehicleRequests.Clear();
            _teamJoinRequests.Clear();
            _mapMarkers.Clear();
            _hostLateJoiners.Clear();
            _requestNotices.Clear();
            // Spawn id 0 together with the "Automatic" status means no spawn point is selected.
            _selectedLocalSpawnId = 0;
            SpawnSelectionStatus = "Automatic";
            _respawnWaveAnchor = -1f;
            _pendingLoadoutAt = -1f;
            _pendingMatchDeploymentAt = -1f;
            _pendingMatchDeploymentDeadline = -1f;
            _pendingFreshDeploymentLoadoutAt = -1f;
            _pendingFreshDeploymentLoadoutDeadline = -1f;
            _lateJoinDeployAt = -1f;
            _lateJoinDeployDeadline = -1f;
            _lateJoinDeployRequestSent = false;
            _nextLateJoinDeployRequestAt = -1f;
            _nextVehicleRequestId = 1;
            _nextTeamJoinRequestId = 1;
            _hasLastDeploymentDestination = false;
            LateJoinPending = false;
            DeactivateLateJoinHold(reason);
            ClearLocalIntents();
            ClearSpawnProtectionRuntime(reason);
            MilsimStagingModule.Reset(reason);
            RespawnVisibilityModule.ReleaseAll(reason);
            MilsimAvatarAvailability.OnSessionReset();
            MilsimAbandonedWeaponSweep.Reset(reason);
            // With level state cleared, objective and spawn ids restart at 1 and the active match
            // template selection is reset as well.
            if (clearLevelState)
            {
                MilsimSpawnCrates.Clear();
                MilsimBeacons.Reset();
                _initialVehicles.Clear();
                _points.Clear();
                _respawns.Clear();
                _nextPointId = 1;
                _nextRespawnId = 1;
                ResetActiveMatchTemplateSelection();
            }
            MarkDirty();
            DiagnosticsTelemetry.Event(
                "milsim",
                "session_runtime_reset",
                "info",
                $"{reason} | clear_level {clearLevelState} | objectives {pointCount} | spawns {respawnCount}");
        }

        /// <summary>
        /// Checks run in order and the first failing one decides the text; for example, rule on,
        /// network active and caller managing but compat not registered gives "unavailable".
        /// </summary>
        internal static string GetCleanupModeLine()
        {
            if (!MilsimRules.CleanupOnGameStart)
                return "off";

            if (!FusionSyncModule.NetworkActive)
                return "needs a Fusion lobby";

            if (!CanManage)
                return "host only";

            return FusionSyncCompat.IsRegistered ? "whole lobby" : "unavailable";
        }

        internal static bool SetCleanupOnGameStart(bool value, out string result)
        {
            // A non-manager first tries forwarding the change to the host; if forwarding fails,
            // the refusal below overwrites the result it produced.
            if (!CanManage && TryForwardCoHostRule("cleanup_on_start", "Map cleanup on start", value, out result))
                return true;

            if (!CanManage)
            {
                result = "Only the lobby host can change game rules";
                return false;
            }

            MilsimRules.CleanupOnGameStart = value;
            result = value ? "The map will be cleared when the game starts" : "Map cleanup on start disabled";
            MarkDirty();
            return true;
        }

        // Clears every spawned item for the whole lobby.
        internal static bool CleanupSpawnedItemsNow(out string result)
        {
            // A zero result from Run means nothing was cleared; the cleanup summary then becomes
            // the failure message and no loadout hook or telemetry fires.
            if (MilsimCleanup.Run(out var summary) == 0)
            {
                result = summary;
                return false;
            }

            MilsimLoadouts.OnManualCleanup();
            result = "Cleared every spawned item for the whole lobby";
            DiagnosticsTelemetry.Event("milsim", "manual_cleanup", "info", summary);
            return true;
        }

        /// <summary>
        /// Collects blockers, which fail the start, and warnings, which are appended to a ready
        /// summary. Deployment candidates are players with a team; in a networked lobby they must
        /// also be ready, while offline every assigned player counts.
        /// </summary>
        internal static bool GetStartReadiness(out string summary)
        {
            var blockers = new List<string>();
            ValidateInitialVehicleSetup(blockers);
            var warnings = new List<string>();
            if (MilsimBoneMenuPolicy.TryGetCompatibilityWarning(out var compatibilityWarning))
                warnings.Add(compatibilityWarning);
            var packChoice = MilsimLoadouts.GetActivePackChoice();
            // A pack with zero loadouts blocks the start; a pending pack update is only a warning.
            if (packChoice.LoadoutCount <= 0)
                blockers.Add("selected Loadout Pack has no loadouts");
            if (packChoice.HasPendingUpdate)
                warnings.Add($"{packChoice.DisplayName} has an update available");
            var roster = GetRoster();
            var assignedPlayers = roster
                .Where(player => player.Team != MilsimTeam.Unassigned)
                .ToList();
            var deploymentCandidates = FusionSyncModule.NetworkActive
                ? assignedPlayers.Where(player => player.IsReady).ToList()
                : assignedPlayers;
            if (FusionSyncModule.NetworkActive)
            {
                var unassigned = roster.Count(player => player.Team == MilsimTeam.Unassigned);
                if (unassigned > 0)
                    warnings.Add($"{unassigned} unassigned player{(unassigned == 1 ? "" : "s")} will choose after start");
                var unready = assignedPlayers.Count(player => !player.IsReady);
                if (unready > 0)
                    warnings.Add($"{unready} unready player{(unready == 1 ? "" : "s")} will choose after start");
                if (deploymentCandidates.Count == 0)
                    warnings.Add("no players will deploy until they finish team/loadout onboarding");
            }
            // An Unassigned-team spawn on the current scene serves every team, so if one exists no
            // team is blocked for lacking its own spawn.
            var hasTeamZeroSpawn = _respawns.Any(spawn => spawn.Team == MilsimTeam.Unassigned && spawn.LevelName == _currentScene);
            foreach (var team in deploymentCandidates.Select(player => player.Team).Distinct())
            {
                if (!hasTeamZeroSpawn && !_respawns.Any(spawn => spawn.Team == team && spawn.LevelName == _currentScene))
                    blockers.Add($"{team.DisplayName()} has no spawn");
            }
            // A blank loadout name and a loadout with zero preset items are counted together;
            // restriction failures add one blocker each. Example: three candidates, one blank and
            // one with zero items, give "2 empty loadouts".
            var loadoutIssues = 0;
            foreach (var player in deploymentCandidates)
            {
                var loadout = player.LoadoutName;
                if (string.IsNullOrWhiteSpace(loadout))
                {
                    loadoutIssues++;
                    continue;
                }
                if (MilsimLoadouts.GetPresetItemCount(loadout, player.Team) == 0)
                {
                    loadoutIssues++;
                    continue;
                }

                if (!CanUseLoadout(player.PlatformId, player.Team, loadout, out var restrictionReason))
                    blockers.Add(restrictionReason);
            }
            if (loadoutIssues > 0)
                blockers.Add($"{loadoutIssues} empty loadout{(loadoutIssues == 1 ? "" : "s")}");
            // Having no objectives on the current scene never blocks a start.
            if (!_points.Any(point => point.LevelName == _currentScene))
                warnings.Add("no objectives");
            if (blockers.Count > 0)
            {
                summary = "Cannot start: " + string.Join(" | ", blockers);
                return false;
            }

            // Example: four deploying players on two distinct teams give "Ready: 4 deploying
            // players / 2 teams", plus any warnings.
            var teams = deploymentCandidates.Select(player => player.Team).Distinct().Count();
            summary = $"Ready: {deploymentCandidates.Count} deploying player{(deploymentCandidates.Count == 1 ? "" : "s")} / {teams} team{(teams == 1 ? "" : "s")}";
            if (warnings.Count > 0)
                summary += " | Warning: " + string.Join(" | ", warnings);
            return true;
        }

        /// <summary>
        /// Builds the late-joiner set for a new match. Offline the set stays empty; networked, each
        /// roster entry with a nonzero id that is unready or has no team is added so it onboards
        /// after the start.
        /// </summary>
        private static void PrepareInitialDeploymentRoster()
        {
            _hostLateJoiners.Clear();
            if (!FusionSyncModule.NetworkActive)
                return;

            foreach (var entry in GetRoster())
            {
                if (entry == null || entry.PlatformId == 0UL)
                    continue;

                if (!entry.IsReady || entry.Team == MilsimTeam.Unassigned)
                    _hostLateJoiners.Add(entry.PlatformId);
            }

            DiagnosticsTelemetry.Event(
                "milsim",
                "initial_onboarding_roster",
                "info",
                $"{_hostLateJoiners.Count} player(s) will choose team/loadout after start");
        }

        /// <summary>
        /// Keeps the host's roster aligned with the Fusion lobby. Players missing for several sweeps
        /// are treated as departed; before a match, their roster entries are pruned.
        /// </summary>
        private static void UpdateHostLobbyRoster()
        {
            // When not managing or when the network is down, the start of the outage is recorded;
            // only after 12 continuous seconds are the known ids, absence tallies and build peer
            // ids forgotten, so short drops keep them.
            if (!CanManage || !FusionSyncModule.NetworkActive)
            {
                if (_lobbyRosterDownSince < 0f)
                    _lobbyRosterDownSince = GalriBexClock.Now;
                if (GalriBexClock.Now - _lobbyRosterDownSince >= 12f)
                {
                    if (_knownLobbyRosterIds.Count > 0) _knownLobbyRosterIds.Clear();
                    if (_lobbyRosterAbsence.Count > 0) _lobbyRosterAbsence.Clear();
                    if (_currentBuildPeerIds.Count > 0) _currentBuildPeerIds.Clear();
                }
                return;
            }

            _lobbyRosterDownSince = -1f;
            // Sweeps run at most once per second.
            if (GalriBexClock.Now < _nextLobbyRosterSweepAt)
                return;
            _nextLobbyRosterSweepAt = GalriBexClock.Now + 1f;
            // A failed or empty enumeration skips the whole sweep, so absence counts do not
            // advance and an empty list is never read as everyone leaving.
            if (!FusionSyncCompat.TryEnumerateLobbyPlayers(out var lobbyPlayers) ||
                   lobbyPlayers == null || lobbyPlayers.Count == 0)
            {
                PerformanceDiagnostics.Increment("milsim.lobby_roster_sweep_skipped", 1L);
                return;
            }

            // The local id is always treated as live even when the lobby list omits it.
            var localPlatformId = GetLocalId();
            _lobbyRosterLiveIds.Clear();
            if (localPlatformId != 0UL)
                _lobbyRosterLiveIds.Add(localPlatformId);
            foreach (var lobbyPlayer in lobbyPlayers)
            {
                if (lobbyPlayer.PlatformId == 0UL) continue;
                _lobbyRosterLiveIds.Add(lobbyPlayer.PlatformId);
                // Being seen again discards any absence tally, so a departure needs consecutive
                // missed sweeps.
                _lobbyRosterAbsence.Remove(lobbyPlayer.PlatformId);
                if (lobbyPlayer.PlatformId == localPlatformId) continue;
                // Join handling runs for an id seen for the first time, or for a known id that has
                // no roster entry; the local player never goes through it.
                if (_knownLobbyRosterIds.Add(lobbyPlayer.PlatformId) ||
                    !_teams.ContainsKey(lobbyPlayer.PlatformId))
                    HandleLobbyRosterJoin(lobbyPlayer.PlatformId, lobbyPlayer.Username);
            }
            // Host access is pruned to the raw live set, while the pregame roster prune below uses
            // the confirmed set, which still includes briefly missing players.
            MilsimHostAccessModule.PruneToLiveLobby(_lobbyRosterLiveIds);
            ResolveConfirmedDepartures();

            if (!SessionActive)
                PrunePregameRosterToLobby(_lobbyRosterConfirmedIds);
        }

        /// <summary>
        /// Confirmed ids are the live ids plus known or rostered ids that are missing but below the
        /// departure threshold. Departure needs both at least 3 missed sweeps and 6 seconds since
        /// first missing. Example: at one sweep per second, a player first missing at t=10 has 3
        /// sweeps at t=12 but only 2 seconds elapsed, and departs on the sweep at t=16.
        /// </summary>
        private static void ResolveConfirmedDepartures()
        {
            _lobbyRosterConfirmedIds.Clear();
            _lobbyRosterConfirmedIds.UnionWith(_lobbyRosterLiveIds);
            _lobbyRosterCandidateBuffer.Clear();
            foreach (var candidate in _knownLobbyRosterIds) _lobbyRosterCandidateBuffer.Add(candidate);
            foreach (var candidate in _teams.Keys) _lobbyRosterCandidateBuffer.Add(candidate);
            _lobbyRosterDepartureBuffer.Clear();
            foreach (var platformId in _lobbyRosterCandidateBuffer)
            {
                if (platformId == 0UL || _lobbyRosterLiveIds.Contains(platformId)) continue;
                if (!_lobbyRosterAbsence.TryGetValue(platformId, out var absence))
                {
                    absence = new RosterAbsence { FirstMissingAt = GalriBexClock.Now };
                    _lobbyRosterAbsence[platformId] = absence;
                }
                absence.Sweeps++;
                if (absence.Sweeps >= 3 &&
                    GalriBexClock.Now - absence.FirstMissingAt >= 6f)
                    _lobbyRosterDepartureBuffer.Add(platformId);
                else
                    _lobbyRosterConfirmedIds.Add(platformId);
            }
            _lobbyRosterCandidateBuffer.Clear();
            // Departed ids leave every tracking set before the departure handler runs; their
            // roster entries are not removed here.
            foreach (var platformId in _lobbyRosterDepartureBuffer)
            {
                _knownLobbyRosterIds.Remove(platformId);
                _lobbyRosterAbsence.Remove(platformId);
                _currentBuildPeerIds.Remove(platformId);
                HandleConfirmedLobbyDeparture(platformId);
            }
            _lobbyRosterDepartureBuffer.Clear();
        }

        /// <summary>
        /// Only acts during an active session and keeps the roster entry. Pending vehicle and
        /// team-join requests from the player are dropped; a departing leader loses the flag and a
        /// replacement is chosen from confirmed ids other than the departing one.
        /// </summary>
        private static void HandleConfirmedLobbyDeparture(ulong platformId)
        {
            if (!SessionActive || platformId == 0UL)
                return;
            if (!_teams.TryGetValue(platformId, out var player))
                return;
            var playerTeam = player.Team;
            var wasTeamLeader = player.IsSquadLeader;

            var removedRequest = _vehicleRequests.RemoveAll(request => request != null && request.RequesterPlatformId == platformId) > 0;
            removedRequest |= _teamJoinRequests.RemoveAll(request => request != null && request.RequesterPlatformId == platformId) > 0;

            if (wasTeamLeader)
            {
                player.IsSquadLeader = false;
                var hasReplacement = EnsureTeamHasLeader(playerTeam, _lobbyRosterConfirmedIds, platformId);
                DiagnosticsTelemetry.Event("milsim", "squad_leader_departed", "warning", $"{player.Name} ({platformId}) left {playerTeam.DisplayName()} | reassigned {hasReplacement}");
                MarkDirty();
                return;
            }

            // Without a leader change, state is marked dirty only when a request was actually
            // removed.
            if (removedRequest)
                MarkDirty();
        }

        /// <summary>
        /// Before a match, a joiner's entry is reset through the pregame path. During a match, a
        /// reconnecting player keeps their slot only if they are not already a late joiner and are
        /// ready on an active faction with a nonempty loadout they may use; every other joiner goes
        /// into late-join staging.
        /// </summary>
        private static void HandleLobbyRosterJoin(ulong platformId, string name)
        {
            if (platformId == 0UL || platformId == GetLocalId())
                return;

            if (!SessionActive)
            {
                ResetRosterEntryForLobbyJoin(platformId, name, "pregame_join");
                DiagnosticsTelemetry.Event("milsim", "pregame_lobby_peer_detected", "info", $"{name} ({platformId}) joined setup lobby");
                MarkDirty();
                return;
            }

            // True when the player has a roster entry and is not already waiting as a late joiner;
            // this is not a check of the ready flag.
            var existingReadyPlayer = _teams.TryGetValue(platformId, out var existingPlayer) && !_hostLateJoiners.Contains(platformId);
            var hasDeployableLoadout = existingReadyPlayer &&
                existingPlayer.IsReady && MilsimFactions.IsActive(existingPlayer.Team) &&
                !string.IsNullOrWhiteSpace(existingPlayer.LoadoutName) &&
                MilsimLoadouts.GetPresetItemCount(existingPlayer.LoadoutName, existingPlayer.Team) > 0 &&
                CanUseLoadout(platformId, existingPlayer.Team, existingPlayer.LoadoutName, out _);
            // Without a deployable loadout, a preserved ready-room assignment only refreshes the
            // name; otherwise the entry is wiped. Both cases still enter staging below.
            if (!hasDeployableLoadout && _teams.TryGetValue(platformId, out existingPlayer) &&
                PreserveReadyRoomAssignment(existingPlayer))
            {
                existingPlayer.Name = string.IsNullOrWhiteSpace(name) ? existingPlayer.Name : name;
            }
            else if (!hasDeployableLoadout)
            {
                ResetRosterEntryForLobbyJoin(platformId, name, "running_join_onboarding");
            }

            if (hasDeployableLoadout)
            {
                _hostLateJoiners.Remove(platformId);
                DiagnosticsTelemetry.Event("milsim", "deployed_reconnect_preserved", "info",
                    $"{name} ({platformId}) | {existingPlayer.Team.DisplayName()} | {existingPlayer.LoadoutName}");
            }
            else
            {
                _hostLateJoiners.Add(platformId);
                DiagnosticsTelemetry.Event("milsim", "late_join_staging_enter", "info", $"{name} ({platformId}) awaiting team/loadout/ready");
            }

            MarkDirty();
        }

        /// <summary>
        /// Creates a blank Unassigned entry when none exists, named "Player &lt;id&gt;" when no
        /// name is given. An existing entry is kept on a pregame reconnect when its ready-room
        /// assignment is preserved, or when a host assigned it within the grace window; otherwise
        /// it is cleared to Unassigned.
        /// </summary>
        private static void ResetRosterEntryForLobbyJoin(ulong platformId, string name, string reason)
        {
            if (platformId == 0UL)
                return;

            var created = !_teams.TryGetValue(platformId, out var player);
            if (created)
            {
                player = new MilsimRosterEntry
                {
                    Name = string.IsNullOrWhiteSpace(name) ? $"Player {platformId}" : name,
                    PlatformId = platformId,
                    Team = MilsimTeam.Unassigned,
                    IsSquadLeader = false,
                    LoadoutName = "",
                    IsReady = false,
                };
                _teams[platformId] = player;
                DiagnosticsTelemetry.Event("milsim", "roster_entry_created", "info", $"{player.Name} ({platformId}) | {reason}");
            }

            if (!created && reason == "pregame_join" && PreserveReadyRoomAssignment(player))
            {
                if (!string.IsNullOrWhiteSpace(name))
                    player.Name = name;
                DiagnosticsTelemetry.Event("milsim", "setup_reconnect_preserved", "info",
                    $"{player.Name} ({platformId}) | {player.Team.DisplayName()} | {player.LoadoutName}");
                return;
            }

            // The grace check is inclusive: an assignment made exactly LiveAssignmentGraceSeconds
            // ago is still kept, and a negative HostAssignedAt never qualifies.
            if (player.HostAssignedAt >= 0f &&
                GalriBexClock.Now - player.HostAssignedAt <= LiveAssignmentGraceSeconds)
            {
                if (!string.IsNullOrWhiteSpace(name))
                    player.Name = name;
                DiagnosticsTelemetry.Event("milsim", "roster_assignment_kept", "info",
                    $"{player.Name} ({platformId}) | {reason} | assigned {GalriBexClock.Now - player.HostAssignedAt:0.0}s ago");
                return;
            }

            var previousTeam = player.Team;
            // Computed before the wipe; a freshly created blank entry has no assignment, so it
            // produces no warning or MarkDirty here.
            var hadAssignment = previousTeam != MilsimTeam.Unassigned ||
                player.IsSquadLeader || player.IsReady || !string.IsNullOrWhiteSpace(player.LoadoutName);

            if (!string.IsNullOrWhiteSpace(name))
                player.Name = name;
            player.Team = MilsimTeam.Unassigned;
            player.IsSquadLeader = false;
            player.LoadoutName = "";
            player.IsReady = false;
            _vehicleRequests.RemoveAll(request => request != null && request.RequesterPlatformId == platformId);
            _teamJoinRequests.RemoveAll(request => request != null && request.RequesterPlatformId == platformId);
            _hostLateJoiners.Remove(platformId);
            // The team just left gets a leader chosen from the live ids, excluding this player.
            if (previousTeam != MilsimTeam.Unassigned)
                EnsureTeamHasLeader(previousTeam, _lobbyRosterLiveIds, platformId);

            if (!hadAssignment)
                return;

            DiagnosticsTelemetry.Event("milsim", "stale_roster_assignment_cleared", "warning",
                $"{player.Name} ({platformId}) | {reason} | was {previousTeam.DisplayName()}");
            MarkDirty();
        }

        /// <summary>
        /// Removes pregame roster entries for players who are no longer in the lobby, along with
        /// their pending requests, and keeps a leader on each team they left.
        /// </summary>
        private static void PrunePregameRosterToLobby(HashSet<ulong> liveIds)
        {
            // An empty live set prunes nothing, so a missing lobby list cannot wipe the roster.
            if (liveIds == null || liveIds.Count == 0 || _teams.Count == 0)
                return;

            // Stale ids are copied to a list first because entries are removed from _teams inside
            // the loop.
            var staleIds = _teams.Keys.Where(platformId => platformId != 0UL && !liveIds.Contains(platformId)).ToList();
            if (staleIds.Count == 0)
                return;

            foreach (var platformId in staleIds)
            {
                if (!_teams.TryGetValue(platformId, out var player))
                    continue;

                var oldTeam = player.Team;
                _teams.Remove(platformId);
                _vehicleRequests.RemoveAll(request => request != null && request.RequesterPlatformId == platformId);
                _teamJoinRequests.RemoveAll(request => request != null && request.RequesterPlatformId == platformId);
                _hostLateJoiners.Remove(platformId);

                // The leader check runs after the entry is removed, so the departed player cannot
                // be picked again.
                if (oldTeam != MilsimTeam.Unassigned)
                    EnsureTeamHasLeader(oldTeam, liveIds, platformId);

                DiagnosticsTelemetry.Event(
                    "milsim",
                    "stale_roster_entry_pruned",
                    "info",
                    $"{player.Name} ({platformId}) left pregame lobby");
            }

            MarkDirty();
        }

        /// <summary>
        /// The Cycle methods step to the next value in a fixed option list and, unlike the Set
        /// methods, never forward the change for a co-host.
        /// </summary>
        internal static bool CycleCaptureHold(out string result)
        {
            if (!CanManage)
            {
                result = "Only the lobby host can change game rules";
                return false;
            }

            MilsimRules.CaptureHoldSeconds = NextOption(MilsimRules.CaptureHoldSeconds, CaptureHoldOptions);
            result = $"Capture hold: {MilsimRules.CaptureHoldSeconds:0}s";
            MarkDirty();
            return true;
        }

        internal static bool CycleCaptureRadius(out string result)
        {
            if (!CanManage)
            {
                result = "Only the lobby host can change game rules";
                return false;
            }

            MilsimRules.CaptureRadius = NextOption(MilsimRules.CaptureRadius, CaptureRadiusOptions);
            result = $"Capture radius: {MilsimRules.CaptureRadius:0}m";
            MarkDirty();
            return true;
        }

        internal static bool CycleRespawnDelay(out string result)
        {
            if (!CanManage)
            {
                result = "Only the lobby host can change game rules";
                return false;
            }

            MilsimRules.RespawnDelaySeconds = NextOption(MilsimRules.RespawnDelaySeconds, RespawnDelayOptions);
            result = $"Respawn delay: {MilsimRules.RespawnDelaySeconds:0}s";
            MarkDirty();
            return true;
        }

        internal static bool SetCaptureHold(float value, out string result)
        {
            if (!CanManage && TryForwardCoHostRule("capture_hold", "Capture time", value, out result))
                return true;

            if (!CanSetNumericRule(value, out result))
                return false;

            // Values are clamped to 1–300 seconds after CanSetNumericRule passes; for example 500
            // is stored as 300 and reported as "Capture time: 300s", and 2.5 is reported as
            // "2.5s".
            MilsimRules.CaptureHoldSeconds = Mathf.Clamp(value, 1f, 300f);
            result = $"Capture time: {MilsimRules.CaptureHoldSeconds:0.##}s";
            MarkDirty();
            return true;
        }

        internal static bool SetCaptureRadius(float value, out string result)
        {
            if (!CanManage && TryForwardCoHostRule("capture_radius", "Capture radius", value, out result))
                return true;

            if (!CanSetNumericRule(value, out result))
                return false;

            // Clamped to 0.5–50 metres; for example 0.25 is stored as 0.5 and 80 as 50.
            MilsimRules.CaptureRadius = Mathf.Clamp(value, 0.5f, 50f);
            result = $"Capture radius: {MilsimRules.CaptureRadius:0.##}m";
            MarkDirty();
            return true;
        }

        internal static bool SetRespawnDelay(float value, out string result)
        {
            if (!CanManage && TryForwardCoHostRule("respawn_delay", "Respawn delay", value, out result))
                return true;

            if (!CanSetNumericRule(value, out result))
                return false;

            // Zero is allowed, meaning no respawn delay; values above 300 are stored as 300.
            MilsimRules.RespawnDelaySeconds = Mathf.Clamp(value, 0f, 300f);
            result = $"Respawn delay: {MilsimRules.RespawnDelaySeconds:0.##}s";
            MarkDirty();
            return true;
        }

        internal static void NotifyHostRulesChanged()
        {
            // Only a manager marks state dirty here, so a client's rule change is not pushed by
            // this call.
            if (CanManage)
                MarkDirty();
        }

        internal static bool SetRealisticRecoilEnabled(bool value, out string result)
        {
            if (!CanManage && TryForwardCoHostRule("dynamic_recoil", "Dynamic recoil", value, out result))
                return true;

            if (!CanManage)
            {
                result = "Only the lobby host can change game rules";
                return false;
            }

            RecoilDynamicsModule.SetEnabled(value);
            // The message reads Enabled back after the call, so it reports the state the recoil
            // module actually holds.
            result = "Dynamic recoil " + (RecoilDynamicsModule.Enabled ? "enabled" : "disabled");
            MarkDirty();
            return true;
        }

        internal static bool SetRecoilStrength(float value, out string result)
        {
            if (!CanManage && TryForwardCoHostRule("recoil_strength", "Recoil strength", value, out result))
                return true;

            if (!CanSetNumericRule(value, out result))
                return false;

            RecoilDynamicsModule.SetStrength(value);
            // No clamp is applied in this method; the message shows whatever Strength holds after
            // SetStrength, formatted to two decimals.
            result = $"Dynamic recoil strength {RecoilDynamicsModule.Strength:0.00}x";
            MarkDirty();
            return true;
        }
    }
}
