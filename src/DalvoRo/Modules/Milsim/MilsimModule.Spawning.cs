/*
 * Places the local player at Milsim spawn points and runs the timed steps around a deployment:
 * choosing a spawn, finding a clear landing position, teleporting, and queueing a loadout restore
 * afterward. Manual paths move the player directly through TeleportToSpawn. The lifecycle hooks
 * (started, placement, completed, aborted) let the game's own respawn flow ask for a validated
 * team spawn, and fall back to the native checkpoint when none is found. Static fields carry state
 * between calls: the selected spawn id, the last landing point and its origin, timers where -1
 * means disarmed, and an admission token that every lifecycle exit finishes or clears. Late-join
 * gating runs through all of it, refusing placement, holding back loadout side effects and showing
 * a hold overlay until the player is ready.
 */
using System;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimModule
    {
        /// <summary>
        /// Drops the local spawn choice when the selected respawn no longer passes CanSelectRespawn
        /// in selection mode, so placement falls back to automatic choice. An id of zero means
        /// nothing is selected, and then nothing is checked. StateVersion is bumped so anything
        /// watching the state sees the change.
        /// </summary>
        private static void ValidateSelectedLocalSpawn()
        {
            if (_selectedLocalSpawnId == 0) return;
            var selected = GetRespawn(_selectedLocalSpawnId);
            if (CanSelectRespawn(selected, out _, true))
                return;
            var previousId = _selectedLocalSpawnId;
            _selectedLocalSpawnId = 0;
            SpawnSelectionStatus = "Automatic";
            StateVersion++;
            DiagnosticsTelemetry.Event("milsim", "selected_spawn_invalidated", "info", previousId + " | team/level/availability changed");
        }

        internal static bool TeleportToTeamSpawn(out string result)
            => TeleportToTeamSpawn(out result, out _);

        /// <summary>
        /// Picks a spawn through ResolveLocalSpawn and hands it to TeleportToSpawn. The failure
        /// text names the team only when the player has one. placementUnavailable comes back true
        /// only when TeleportToSpawn finds no clear landing position.
        /// </summary>
        private static bool TeleportToTeamSpawn(out string result, out bool placementUnavailable)
        {
            placementUnavailable = false;
            var playerTeam = GetLocalTeam();
            var respawn = ResolveLocalSpawn();
            if (respawn == null)
            {
                result = playerTeam == MilsimTeam.Unassigned
                    ? "No respawn set for this level"
                    : "No " + playerTeam.DisplayName() + " respawn set for this level";
                return false;
            }

            return TeleportToSpawn(respawn, out result, out placementUnavailable);
        }

        /// <summary>
        /// A manual trip back to the team spawn. It is refused when no match is running or while
        /// the late-join flow holds the player. The current inventory is captured before the
        /// teleport, so the capture happens even if the move then fails.
        /// </summary>
        internal static bool ReturnToTeamSpawnWithLoadout(out string result)
        {
            if (!SessionActive)
            {
                result = "No match is running";
                return false;
            }
            if (LocalMustStayInLateJoinFlow(out var lateJoinReason))
            {
                result = lateJoinReason;
                return false;
            }

            MilsimLoadouts.CaptureCurrentInventoryForReturn();

            if (!TeleportToTeamSpawn(out result))
                return false;

            // Return travel is normal posture: no invulnerability and no momentum
            // suppression. Restore the latest validated loadout through the same
            // staged pipeline used after match respawns.
            _pendingLoadoutAt = GalriBexClock.Now + 0.35f;
            // The suffix is added after the telemetry event, so the log keeps the plain move
            // result.
            DiagnosticsTelemetry.Event("milsim", "manual_team_spawn_return", "info", result + "; issued loadout queued without spawn protection");
            result += " — loadout returning";
            return true;
        }

        internal static bool TeleportToSpawn(
            MilsimRespawnPoint spawn, out string result)
            => TeleportToSpawn(spawn, out result, out _);

        /// <summary>
        /// The checks run in a fixed order: late-join gate (skipped for an admitted deployment),
        /// null spawn, wrong level, team ownership (skipped for managers), rally preparation, then
        /// position and move. Every exit after the rally step calls FinishRallySpawn. It passes
        /// true only when a move to a rally point succeeded, so a prepared rally is never left
        /// open.
        /// </summary>
        private static bool TeleportToSpawn(
            MilsimRespawnPoint spawn, out string result,
            out bool placementUnavailable)
        {
            placementUnavailable = false;
            if (!_placingAdmittedDeployment &&
                LocalMustStayInLateJoinFlow(out result))
            {
                // The late-join reason written by LocalMustStayInLateJoinFlow is replaced with a
                // fixed prompt for the player.
                result = "Choose your team and loadout, then Deploy";
                return false;
            }
            if (spawn == null)
            {
                result = "No respawn selected";
                return false;
            }
            if (spawn.LevelName != _currentScene)
            {
                result = "That spawn is in " + spawn.LevelName;
                return false;
            }

            if (!CanManage)
            {
                var team = GetLocalTeam();
                // A spawn with no team is shared and open to anyone. Any other spawn must belong
                // to a team allied with the local team.
                if (spawn.Team != MilsimTeam.Unassigned && !MilsimFactions.AreAllied(spawn.Team, team))
                {
                    result = "That is the " + spawn.Team.DisplayName() + " spawn, not yours";
                    return false;
                }
            }

            // Explicit deploy takes precedence over
            // a local rally pick and must not negotiate or charge a rally.
            if (!_placingAdmittedDeployment && !PrepareRallySpawn(spawn))
            {
                result = RallyPlacementPending
                    ? "Waiting for rally spawn authorization; try again"
                    : "Rally unavailable";
                return false;
            }

            try
            {
                // A rally spawn may choose a new front. Resolve it first, then
                // atomically commit and validate the completed deployment.
                var destination = ResolveDeploymentPosition(spawn);
                // ResolveDeploymentPosition returns an all-NaN vector when no clear spot exists,
                // and this check rejects it. It also rejects any coordinate larger in size than
                // MaxDeploymentCoordinate.
                if (!IsPlausibleDeploymentPosition(destination))
                {
                    placementUnavailable = true;
                    result = "No clear landing position at " + GetSpawnName(spawn) +
                        "; select another spawn or clear the area";
                    MelonLogger.Warning("[Milsim] Refused deployment to " +
                        GetSpawnName(spawn) + ": no supported clear landing position");
                    DiagnosticsTelemetry.Event("milsim",
                        "deployment_rejected", "warning",
                        "spawn=" + spawn.Id + " | " + result);
                    PerformanceDiagnostics.Increment("milsim.deployment_rejected", 1);
                    FinishRallySpawn(false);
                    return false;
                }
                if (!PlayerTeleportGateway.TryMoveLocal(
                        destination,
                        PlayerTeleportReason.ManualSpawn, 0, out result))
                {
                    FinishRallySpawn(false);
                    return false;
                }

                // Stores the landing point and the spawn's horizontal origin, raised to the
                // landing height. TryGetLocalDeploymentSpread later uses their difference as the
                // outward direction.
                _lastDeploymentDestination = destination;
                _lastDeploymentOrigin = new Vector3(spawn.X, destination.y, spawn.Z);
                _hasLastDeploymentDestination = true;
                FinishRallySpawn(spawn.IsRally);
                result = "Moved to " + GetSpawnName(spawn) + " at " +
                    destination.x.ToString("0.00") + ", " +
                    destination.y.ToString("0.00") + ", " +
                    destination.z.ToString("0.00");
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from position resolution or the move releases the rally and turns
                // into a failure message instead of propagating.
                FinishRallySpawn(false);
                DiagnosticLog.Failure("Lifecycle", "deployment.place",
                    "DEPLOYMENT_PLACEMENT_FAILED",
                    "sessionActive=" + SessionActive +
                    " retry=manual", ex);
                result = "Player move failed: " + ex.Message;
                return false;
            }
        }

        private static Vector3 ResolveDeploymentPosition(MilsimRespawnPoint spawn)
            => ResolveDeploymentPosition(spawn, GetLocalTeam(), GetLocalId());

        /// <summary>
        /// Gives the flat direction from the spawn origin to the last landing point, but only while
        /// the player stands within 5 units of that point (25 squared). Example: origin (0,y,0) and
        /// landing (3,y,4) give outward (0.6, 0, 0.8). The slot is computed even when the method
        /// returns false.
        /// </summary>
        internal static bool TryGetLocalDeploymentSpread(
            Vector3 playerPosition, out Vector3 outward, out int slot)
        {
            outward = Vector3.zero;
            slot = ResolveDeploymentSlot(GetLocalTeam(), GetLocalId(), out _);
            if (!_hasLastDeploymentDestination ||
                (playerPosition - _lastDeploymentDestination).sqrMagnitude >
                    25f)
            {
                return false;
            }
            outward = _lastDeploymentDestination - _lastDeploymentOrigin;
            outward.y = 0f;
            // When the landing point sits on the origin (less than 0.1 units apart horizontally),
            // there is no usable direction, so the slot's fixed spread direction is used.
            if (outward.sqrMagnitude < 0.01f)
                outward = GetDeploymentSpreadDirection(slot);
            else
                outward.Normalize();
            return true;
        }

        /// <summary>
        /// Counts automatic deployments that start within 15 unscaled seconds of the previous
        /// start. A longer gap resets the count to 1. Example: starts at t=0, 10 and 20 give counts
        /// 1, 2 and 3, and the third is refused. The window runs from the previous start, not the
        /// first, so a long chain of quick starts keeps counting. Once suspended, it stays off
        /// until ResumeAutomaticDeployment runs.
        /// </summary>
        private static bool AllowAutomaticDeployment()
        {
            if (_autoDeploymentSuspended)
                return false;
            var now = GalriBexClock.Unscaled;
            if (_lastDeploymentStartedAtUnscaled >= 0f &&
                now - _lastDeploymentStartedAtUnscaled <= 15f)
                _rapidDeploymentCount++;
            else
                _rapidDeploymentCount = 1;
            _lastDeploymentStartedAtUnscaled = now;
            if (_rapidDeploymentCount < 3)
                return true;

            _autoDeploymentSuspended = true;
            // Disarms any queued match deployment so the suspension takes effect at once.
            _pendingMatchDeploymentAt = -1f;
            MelonLogger.Warning("[Milsim] Automatic deployment stood down after " +
                _rapidDeploymentCount + " placements in 15s - the level is reloading faster than a " +
                "deployment can settle. Use the respawn list to place yourself.");
            DiagnosticsTelemetry.Event("milsim", "auto_deployment_suspended", "warning",
                _rapidDeploymentCount + " deployments within 15s");
            PerformanceDiagnostics.Increment("milsim.auto_deployment_suspended", 1);
            return false;
        }

        /// <summary>
        /// Returns to the fresh state, so the next automatic deployment counts as the first one.
        /// </summary>
        private static void ResumeAutomaticDeployment()
        {
            _autoDeploymentSuspended = false;
            _rapidDeploymentCount = 0;
            _lastDeploymentStartedAtUnscaled = -1f;
        }

        private static bool IsPlausibleDeploymentPosition(Vector3 position)
        {
            return IsFiniteCoordinate(position.x) &&
                   IsFiniteCoordinate(position.y) &&
                   IsFiniteCoordinate(position.z);
        }

        /// <summary>
        /// NaN, infinity and values beyond MaxDeploymentCoordinate all fail. Example: with a limit
        /// of 10000, -10001 is rejected.
        /// </summary>
        private static bool IsFiniteCoordinate(float value)
        {
            return !float.IsNaN(value) &&
                   !float.IsInfinity(value) &&
                   Mathf.Abs(value) <= MaxDeploymentCoordinate;
        }

        /// <summary>
        /// Passes the spawn origin plus this player's slot and the team size to
        /// DeploymentPlacement.TryResolve, so teammates spread around one spawn. On failure it logs
        /// the reason and returns an all-NaN vector, which IsPlausibleDeploymentPosition treats as
        /// unusable.
        /// </summary>
        private static Vector3 ResolveDeploymentPosition(
            MilsimRespawnPoint spawn, MilsimTeam team, ulong platformId)
        {
            var origin = new Vector3(spawn.X, spawn.Y, spawn.Z);
            var slot = ResolveDeploymentSlot(team, platformId, out var count);
            if (DeploymentPlacement.TryResolve(origin, slot, count,
                    out var destination, out var failure))
                return destination;
            DiagnosticsTelemetry.Event("milsim", "spawn_clearance_failed", "warning",
                "spawn=" + spawn.Id + " origin=" + origin + " " + failure);
            return new Vector3(float.NaN, float.NaN, float.NaN);
        }

        /// <summary>
        /// The slot is the player's index in the team's roster, sorted by platform id, with zero
        /// ids left out, so the order depends only on roster ids. Example: team ids 30, 10 and 20
        /// sort to 10, 20, 30, and player 20 gets slot 1 with a count of 3. A player missing from
        /// the roster gets the id modulo 8 instead (id 21 gives slot 5), and the count may then be
        /// 0.
        /// </summary>
        private static int ResolveDeploymentSlot(
            MilsimTeam team, ulong platformId, out int memberCount)
        {
            var members = GetRoster()
                .Where(entry => entry.Team == team && entry.PlatformId != 0UL)
                .OrderBy(entry => entry.PlatformId)
                .ToList();
            memberCount = members.Count;
            var index = members.FindIndex(entry => entry.PlatformId == platformId);
            return index < 0 ? (int)(platformId % 8UL) : index;
        }

        private static Vector3 GetDeploymentSpreadDirection(int slot)
        {
            return DeploymentPlacement.Direction(slot);
        }

        /// <summary>
        /// Returns the first unused name of the form "&lt;team&gt; Spawn N", counting up from 1 and
        /// comparing without regard to case. Example: if "Shared Spawn 1" already exists, the
        /// result is "Shared Spawn 2".
        /// </summary>
        private static string BuildDefaultSpawnName(MilsimTeam team)
        {
            var teamName = team == MilsimTeam.Unassigned ? "Shared" : team.DisplayName();
            var index = 1;
            string result;
            do result = teamName + " Spawn " + index++;
            while (_respawns.Any(spawn => string.Equals(
                GetSpawnName(spawn), result, StringComparison.OrdinalIgnoreCase)));
            return result;
        }

        /// <summary>
        /// Rally points stay in the list only if they are operational, have spawns left, are not
        /// threatened for this team, and the rally skip window has passed. Ordinary spawns pass the
        /// filter even when threatened. forSelection uses the team being chosen in the UI instead
        /// of the current team.
        /// </summary>
        private static MilsimRespawnPoint ResolveLocalSpawn(bool forSelection = false)
        {
            var playerTeam = forSelection
                ? GetSelectedTeam()
                : GetLocalTeam();
            var localPlatformId = GetLocalId();
            var spawns = GetLocalSpawnChoices(forSelection)
                .Where(s => !s.IsRally ||
                    (s.RallyState == RallyDamageState.Operational &&
                     s.RallySpawnsRemaining > 0 &&
                     !IsSpawnThreatenedForTeam(s, playerTeam, localPlatformId) &&
                     GalriBexClock.Now >= _rallySkipUntil))
                .ToList();
            if (spawns.Count == 0)
                return null;
            var selected = spawns.FirstOrDefault(spawn => spawn.Id == _selectedLocalSpawnId);
            // A selected spawn that survived the filter and still passes CanSelectRespawn wins
            // outright.
            if (selected != null && CanSelectRespawn(selected, out _, forSelection))
            {
                SpawnSelectionStatus = GetSpawnName(selected);
                return selected;
            }
            // The stale selection id is cleared before the fallback search below.
            if (_selectedLocalSpawnId != 0)
            {
                DiagnosticsTelemetry.Event("milsim", "selected_spawn_invalidated", "info",
                    _selectedLocalSpawnId + " | revalidated before placement");
                _selectedLocalSpawnId = 0;
            }
            var safeSpawn = spawns.FirstOrDefault(spawn =>
                !IsSpawnThreatenedForTeam(spawn, playerTeam, localPlatformId));
            if (safeSpawn != null)
            {
                // The threat note appears only when the selected spawn was in the filtered list
                // but was passed over.
                SpawnSelectionStatus = selected == null
                    ? GetSpawnName(safeSpawn)
                    : GetSpawnName(safeSpawn) + " (selected spawn threatened)";
                return safeSpawn;
            }
            // When every candidate is threatened, the previous selection is still preferred over
            // the first spawn in list order.
            return selected ?? spawns[0];
        }

        internal static bool IsSpawnThreatened(MilsimRespawnPoint spawn) =>
            IsSpawnThreatenedForTeam(spawn, GetLocalTeam(), GetLocalId());

        internal static bool IsSelectedSpawnThreatened(MilsimRespawnPoint spawn) =>
            IsSpawnThreatenedForTeam(spawn, GetSelectedTeam(), GetLocalId());

        /// <summary>
        /// The radius is the override when it is zero or more, 4 for a rally point, and the rules
        /// radius otherwise. A radius of zero or less, a null spawn, or an unassigned team never
        /// counts as threatened. Distances are compared as squares in 3D. Example: a radius of 4
        /// gives 16, so an enemy offset by (3,0,3) has a squared distance of 18 and does not count.
        /// </summary>
        private static bool IsSpawnThreatenedForTeam(MilsimRespawnPoint spawn,
            MilsimTeam team, ulong ignoredPlatformId = 0,
            float radiusOverride = -1f)
        {
            float radius = radiusOverride >= 0f ? radiusOverride :
                spawn != null && spawn.IsRally ? 4f : MilsimRules.SpawnEnemyRadius;
            if (spawn == null || radius <= 0f)
                return false;
            if (team == MilsimTeam.Unassigned)
                return false;
            var radiusSq = radius * radius;
            var origin = new Vector3(spawn.X, spawn.Y, spawn.Z);

            var localTeam = GetLocalTeam();
            // The local player counts as a threat only when deployed, assigned, not excluded by
            // ignoredPlatformId, hostile to the team being checked, combat effective, and standing
            // within the radius.
            if (GetLocalId() != ignoredPlatformId && IsLocalDeployed &&
                localTeam != MilsimTeam.Unassigned &&
                !MilsimFactions.AreAllied(localTeam, team))
            {
                if (IsCombatEffective(MedicalModule.LocalProfile.State.ToString()) &&
                    TryGetLocalFeetPosition(out var localFeet) &&
                    (localFeet - origin).sqrMagnitude <= radiusSq)
                {
                    return true;
                }
            }

            var now = GalriBexClock.Now;
            foreach (var peer in FusionSyncModule.Peers)
            {
                // Peers are skipped when they have no position, are not deployed, are in another
                // level, are the excluded player, or were last seen longer ago than PeerTimeout.
                if (peer == null || !peer.HasPosition ||
                    !IsPlayerDeployed(peer.PlatformId) ||
                    peer.LevelName != spawn.LevelName)
                    continue;
                if (ignoredPlatformId != 0 && peer.PlatformId == ignoredPlatformId)
                    continue;
                if (now - peer.LastSeenTime > FusionSyncModule.PeerTimeout)
                    continue;
                var peerTeam = GetTeam(peer.PlatformId);
                // Unassigned peers, allied peers and peers that are not combat effective never
                // threaten a spawn.
                if (peerTeam == MilsimTeam.Unassigned ||
                    MilsimFactions.AreAllied(peerTeam, team) ||
                    !IsCombatEffective(peer.MedicalState))
                    continue;
                var enemy = new Vector3(
                    peer.PositionX, peer.PositionY, peer.PositionZ);
                if ((enemy - origin).sqrMagnitude <= radiusSq)
                    return true;
            }
            return false;
        }

        internal static void OnLifecycleRespawnStarted(int sequence)
        {
            // Sequences of zero or less are ignored. Clearing the token means placement must gain
            // a fresh admission for this respawn.
            if (sequence <= 0) return;
            _lifecycleAdmissionToken = 0;
            QueueSpawnProtectionForRespawn();
            DiagnosticsTelemetry.Event(
                "milsim",
                "lifecycle_respawn_opened",
                "info",
                "sequence " + sequence);
        }

        /// <summary>
        /// Returns true only when a validated team spawn is found. On false, destination may still
        /// hold the native checkpoint for the caller to use. Otherwise it stays all-NaN.
        /// </summary>
        internal static bool TryResolveLifecycleRespawnPlacement(out Vector3 destination,
            out string placementName, out string resolution)
        {
            // The pending flag is cleared first, so a true value after admission comes from this
            // call.
            RallyPlacementPending = false;
            destination = new Vector3(float.NaN, float.NaN, float.NaN);
            placementName = "native checkpoint";
            resolution = "no active Milsim team spawn";

            if (GalriBexRuntime.ModEnabled && SessionActive &&
                !LocalMustStayInLateJoinFlow(out _))
            {
                var admitted = TryAdmitLifecycleDeployment(
                    out var teamSpawn);
                // While rally validation is pending, this returns false before the checkpoint
                // fallback, leaving destination as all-NaN.
                if (RallyPlacementPending)
                {
                    resolution = "waiting for automatic spawn validation";
                    return false;
                }
                if (!admitted)
                    teamSpawn = null;
                if (teamSpawn != null)
                {
                    var terrestrial = ResolveDeploymentPosition(teamSpawn);
                    if (IsPlausibleDeploymentPosition(terrestrial))
                    {
                        destination = terrestrial;
                        placementName = GetSpawnName(teamSpawn);
                        resolution = "validated team spawn";
                        // Records the landing point the same way a manual deployment does, so the
                        // outward spread works after lifecycle respawns too.
                        _lastDeploymentDestination = destination;
                        _lastDeploymentOrigin = new Vector3(
                            teamSpawn.X, destination.y, teamSpawn.Z);
                        _hasLastDeploymentDestination = true;
                        return true;
                    }
                    resolution = GetSpawnName(teamSpawn) + " has an unusable position";
                }
                else
                {
                    resolution = "no valid team spawn in this level";
                }
            }
            else if (SessionActive && LocalMustStayInLateJoinFlow(out var lateJoinReason))
            {
                resolution = lateJoinReason;
            }

            // The game's native respawn flow already knows how to choose a safe
            // world checkpoint. Use it when no validated team spawn is available,
            // so a bad spawn never leaves the player with a half-done presentation.
            try
            {
                var rigManager = BoneLib.Player.RigManager;
                if (rigManager && IsPlausibleDeploymentPosition(rigManager.checkpointPosition))
                {
                    destination = rigManager.checkpointPosition;
                    // A checkpoint landing is not a team deployment, so the recorded landing point
                    // is dropped and TryGetLocalDeploymentSpread reports nothing.
                    _hasLastDeploymentDestination = false;
                }
                else
                {
                    resolution += "; native checkpoint unavailable";
                }
            }
            catch (Exception ex)
            {
                resolution += "; checkpoint read failed: " + ex.Message;
            }
            return false;
        }

        /// <summary>
        /// There are three outcomes. If the player is held in the late-join flow, the admission
        /// fails and side effects are suppressed. If the player was admitted but no team spawn was
        /// used, the admission fails and onboarding starts. Otherwise the rally is finished, the
        /// loadout is queued 0.7s later, and the admission finishes with the team-spawn result.
        /// With no token, the respawn is reported instead. On the last two paths the token always
        /// ends at zero.
        /// </summary>
        internal static void OnLifecycleRespawnCompleted(int sequence,
            bool teamSpawn, string placementResult)
        {
            if (LocalMustStayInLateJoinFlow(out var lateJoinReason))
            {
                if (_lifecycleAdmissionToken > 0)
                    RequestDeploymentFinish(_lifecycleAdmissionToken, false);
                _lifecycleAdmissionToken = 0;
                FinishRallySpawn(false);
                SuppressPendingSpawnSideEffects(lateJoinReason);
                return;
            }
            if (_lifecycleAdmissionToken > 0 && !teamSpawn)
            {
                RequestDeploymentFinish(_lifecycleAdmissionToken, false);
                _lifecycleAdmissionToken = 0;
                BeginLateJoinOnboarding(
                    "Spawn validation failed; select another spawn and Deploy");
                return;
            }
            FinishRallySpawn(teamSpawn);
            OnAutomaticRespawnTeleportCompleted();
            if (SessionActive)
                _pendingLoadoutAt = GalriBexClock.Now + 0.7f;
            if (_lifecycleAdmissionToken > 0)
                RequestDeploymentFinish(_lifecycleAdmissionToken, teamSpawn);
            else
                ReportLocalRespawn();
            _lifecycleAdmissionToken = 0;
            if (teamSpawn)
            {
                MelonLogger.Msg("[Milsim] " + placementResult);
                DiagnosticsTelemetry.Event("milsim", "team_respawn", "info",
                    "sequence " + sequence + " | " + placementResult + " (" + _currentScene + ")");
            }
            else
            {
                DiagnosticsTelemetry.Event("milsim", "checkpoint_respawn_fallback", "warning",
                    "sequence " + sequence + " | " + placementResult);
            }
            DiagnosticsTelemetry.Event("milsim", "lifecycle_respawn_closed", "info",
                "sequence " + sequence + " | " + placementResult);
        }

        /// <summary>
        /// Undoes everything a started respawn may have armed: the admission, the rally, the queued
        /// loadout and the queued spawn protection.
        /// </summary>
        internal static void OnLifecycleRespawnAborted(int sequence, string reason)
        {
            if (_lifecycleAdmissionToken > 0)
                RequestDeploymentFinish(_lifecycleAdmissionToken, false);
            _lifecycleAdmissionToken = 0;
            FinishRallySpawn(false);
            _pendingLoadoutAt = -1f;
            CancelQueuedSpawnProtection(reason);
            DiagnosticsTelemetry.Event(
                "milsim",
                "lifecycle_respawn_aborted",
                "warning",
                "sequence " + sequence + " | " + reason);
        }

        /// <summary>
        /// Setting these timers to -1 disarms the queued loadout and the fresh-deployment loadout,
        /// so neither fires while the player is held back.
        /// </summary>
        private static void SuppressPendingSpawnSideEffects(string reason)
        {
            _pendingLoadoutAt = -1f;
            _pendingFreshDeploymentLoadoutAt = -1f;
            _pendingFreshDeploymentLoadoutDeadline = -1f;
            DiagnosticsTelemetry.Event(
                "milsim",
                "late_join_spawn_side_effects_suppressed",
                "info",
                reason);
        }

        /// <summary>
        /// Polled each update. It first waits for the rig, avatar, head and physics rig, checking
        /// again every 0.25s. It then needs the avatar and rig instance ids to match the ones seen
        /// on the previous pass. Any change, including the first pass, records them and waits
        /// another 0.75s. Example: armed at t with everything ready means ids are recorded at t and
        /// checked again at t+0.75, and the restore runs only if they are unchanged.
        /// </summary>
        private static void UpdatePendingLoadout()
        {
            if (_pendingLoadoutAt < 0f || GalriBexClock.Now < _pendingLoadoutAt) return;

            if (SessionActive)
            {
                // Native checkpoint and team-spawn placement can arrive before
                // the avatar object finishes loading. This issued route must
                // converge after the delayed avatar appears.
                var rig = BoneLib.Player.RigManager;
                if (!rig || !rig.avatar || !BoneLib.Player.Head || !rig.physicsRig)
                {
                    _pendingLoadoutAt = GalriBexClock.Now + 0.25f;
                    return;
                }

                // Repair an avatar that rebuilt after the policy was armed before
                // fusing or stripping gear.
                MilsimAvatarWhitelist.EnforceNow("respawn");

                var avatarId = rig.avatar.GetInstanceID();
                var rigId = rig.GetInstanceID();
                if (_respawnLoadoutAvatar != avatarId || _respawnLoadoutRig != rigId)
                {
                    _respawnLoadoutAvatar = avatarId;
                    _respawnLoadoutRig = rigId;
                    _pendingLoadoutAt = GalriBexClock.Now +
                        0.75f;
                    return;
                }
                // The timer is disarmed before the late-join check, so a suppressed restore is not
                // retried.
                _pendingLoadoutAt = -1f;
                if (LocalMustStayInLateJoinFlow(out var lateJoinReason))
                {
                    DiagnosticsTelemetry.Event("milsim", "loadout_restore_suppressed", "info", lateJoinReason);
                    return;
                }
                MilsimLoadouts.OnRespawnedAtTeamSpawn();
            }
        }

        /// <summary>
        /// A delay of 0.75s after cleanup, or 0.1s otherwise, sets when the deployment fires, and
        /// the deadline is 5s after that. Example: Now=100 with afterCleanup gives 100.75 and
        /// 105.75. The call to AllowAutomaticDeployment comes before the onboarding check, so
        /// attempts that end in onboarding still count toward suspension.
        /// </summary>
        private static void BeginMatchDeployment(bool afterCleanup = false)
        {
            if (!SessionActive) return;
            if (!AllowAutomaticDeployment()) return;
            _lateJoinDeployAt = -1f;
            _lateJoinDeployDeadline = -1f;
            _nextLateJoinDeployRequestAt = -1f;
            if (LocalNeedsLateJoinOnboarding(out var reason))
            {
                BeginLateJoinOnboarding(reason);
                return;
            }

            LateJoinPending = false;
            DeactivateLateJoinHold("match_deployment_ready");
            _pendingFreshDeploymentLoadoutAt = -1f;
            _pendingFreshDeploymentLoadoutDeadline = -1f;
            _hasLastDeploymentDestination = false;
            var settle = afterCleanup ? 0.75f : 0.1f;
            _pendingMatchDeploymentAt = GalriBexClock.Now + settle;
            _pendingMatchDeploymentDeadline =
                GalriBexClock.Now + 5f + settle;
        }

        /// <summary>
        /// Disarms every pending deployment and loadout timer, empties the medical supply
        /// inventory, and shows the hold overlay.
        /// </summary>
        private static void BeginLateJoinOnboarding(string reason)
        {
            LateJoinPending = true;
            _pendingMatchDeploymentAt = -1f;
            _pendingFreshDeploymentLoadoutAt = -1f;
            _pendingFreshDeploymentLoadoutDeadline = -1f;
            _hasLastDeploymentDestination = false;
            _lateJoinDeployAt = -1f;
            _lateJoinDeployDeadline = -1f;
            _lateJoinDeployRequestSent = false;
            _nextLateJoinDeployRequestAt = -1f;
            SuppressPendingSpawnSideEffects(reason);
            MedicalSupplyInventory.Clear();
            ActivateLateJoinHold();
            StateVersion++;
            DiagnosticsTelemetry.Event("milsim", "late_join_prompt", "info", reason);
        }

        /// <summary>
        /// Polled each update. Onboarding starts here only when none is pending, no placed finish
        /// token exists, any finish token has not been used, no explicit deploy is scheduled, and
        /// the player still needs setup. ActivateLateJoinHold runs on every pending pass so the
        /// status line stays current.
        /// </summary>
        private static void UpdateLateJoinHold()
        {
            if (!GalriBexRuntime.ModEnabled || !SessionActive)
            {
                DeactivateLateJoinHold("inactive");
                return;
            }

            if (!LateJoinPending && _placedFinishToken <= 0 &&
                (_finishToken <= 0 || !_finishUsed) &&
                _lateJoinDeployAt < 0f &&
                LocalNeedsLateJoinOnboarding(out var reason))
            {
                BeginLateJoinOnboarding(reason);
            }

            if (!LateJoinPending)
            {
                DeactivateLateJoinHold("ready_or_deployed");
                return;
            }

            ActivateLateJoinHold();
        }


        /// <summary>
        /// The checks run in order and the first failure supplies the reason. The host late-joiner
        /// list is checked only during a session with a nonzero id. The team and loadout checks run
        /// regardless.
        /// </summary>
        private static bool LocalNeedsLateJoinOnboarding(out string reason)
        {
            var localId = GetLocalId();
            if (SessionActive && localId != 0 && _hostLateJoiners.Contains(localId))
            {
                reason = "Host is waiting for this player to finish team and loadout selection";
                return true;
            }
            var team = GetLocalTeam();
            if (team == MilsimTeam.Unassigned)
            {
                reason = "Running game detected while local player is unassigned";
                return true;
            }

            var loadout = GetLocalLoadoutName();
            if (string.IsNullOrWhiteSpace(loadout))
            {
                reason = "Running game detected while local player has no loadout selected";
                return true;
            }
            if (MilsimLoadouts.GetPresetItemCount(loadout, team) <= 0)
            {
                reason = "Running game detected while local player has an empty loadout";
                return true;
            }
            if (!CanUseLoadout(GetLocalId(), team, loadout, out var loadoutReason))
            {
                reason = "Running game detected while local loadout is unavailable: " + loadoutReason;
                return true;
            }
            reason = "";
            return false;
        }

        /// <summary>
        /// Applies the same tests to a remote requester without building reasons. It returns false
        /// when no session is active or the id is zero.
        /// </summary>
        private static bool RequesterNeedsOnboarding(ulong requesterId)
        {
            if (!SessionActive || requesterId == 0) return false;
            if (_hostLateJoiners.Contains(requesterId)) return true;

            var team = GetTeam(requesterId);
            if (team == MilsimTeam.Unassigned) return true;
            var loadout = GetLoadout(requesterId);
            if (string.IsNullOrWhiteSpace(loadout)) return true;
            if (MilsimLoadouts.GetPresetItemCount(loadout, team) <= 0) return true;
            return !CanUseLoadout(requesterId, team, loadout, out _);
        }

        /// <summary>
        /// A scheduled explicit deploy takes priority, then the onboarding flag, then a live
        /// readiness check that runs only during a session.
        /// </summary>
        private static bool LocalMustStayInLateJoinFlow(out string reason)
        {
            if (_lateJoinDeployAt >= 0f)
            {
                reason = "Explicit deployment is pending";
                return true;
            }
            if (LateJoinPending)
            {
                reason = "Late-join onboarding is active";
                return true;
            }
            if (SessionActive && LocalNeedsLateJoinOnboarding(out reason))
            {
                return true;
            }
            reason = "";
            return false;
        }

        // Treat the preparation stage as its own equipment lock.
        internal static bool LocalEquipmentPreparationBlocked =>
            SessionActive && (_finishToken <= 0 || !_finishUsed ||
                              !_hasLastDeploymentDestination) &&
            (IsLocalStaged || LocalMustStayInLateJoinFlow(out _));

        /// <summary>
        /// Polled each update. It keeps trying to capture the anchor until one is stored or the
        /// deadline passes. A deadline of -1 means no capture is waiting.
        /// </summary>
        private static void UpdateMapReturnAnchor()
        {
            if (_hasMapReturnPosition || _mapReturnCaptureDeadline < 0f)
                return;
            if (GalriBexClock.Now > _mapReturnCaptureDeadline)
            {
                _mapReturnCaptureDeadline = -1f;
                return;
            }

            CaptureMapReturnAnchor(overwrite: false);
        }

        /// <summary>
        /// When overwrite is false, an existing anchor is kept. If the feet position cannot be
        /// read, the deadline stays armed so UpdateMapReturnAnchor tries again.
        /// </summary>
        private static void CaptureMapReturnAnchor(bool overwrite)
        {
            if (!overwrite && _hasMapReturnPosition) return;
            if (!TryGetLocalFeetPosition(out var position))
                return;
            _mapReturnPosition = position;
            _hasMapReturnPosition = true;
            _mapReturnCaptureDeadline = -1f;
            DiagnosticsTelemetry.Event("milsim", "map_return_anchor_captured", "info",
                _currentScene + " | " + _mapReturnPosition.x.ToString("0.00") +
                "," + _mapReturnPosition.y.ToString("0.00") + "," +
                _mapReturnPosition.z.ToString("0.00"));
        }

        /// <summary>
        /// Recovery must succeed before any move. Without a captured anchor, health is restored but
        /// the player stays in place.
        /// </summary>
        private static void ReturnLocalPlayerToMapSpawn(string reason)
        {
            // Abort any live deployment presentation and restore Health before
            // returning the player to the waiting-room spawn.
            if (!PlayerLifecycleModule.TryRecoverForSessionExit(
                    reason, out var recoveryResult))
            {
                DiagnosticsTelemetry.Event("milsim", "map_return_failed", "warning",
                    reason + " | " + recoveryResult);
                return;
            }
            if (!_hasMapReturnPosition)
            {
                DiagnosticsTelemetry.Event("milsim", "map_return_skipped", "warning",
                    reason + " | no map return anchor captured; health restored");
                return;
            }
            // The player is lifted 0.15 units above the captured feet position.
            if (PlayerTeleportGateway.TryMoveLocal(
                    _mapReturnPosition + Vector3.up * 0.15f,
                    PlayerTeleportReason.SessionReturn, 0, out var moveResult))
            {
                DiagnosticsTelemetry.Event("milsim", "map_returned", "info", reason + " | " + moveResult);
                DiagnosticsTelemetry.Event("milsim", "world_spawn_return", "info",
                    reason + " | " + _currentScene + " | " +
                    _mapReturnPosition.x.ToString("0.00") + "," +
                    _mapReturnPosition.y.ToString("0.00") + "," +
                    _mapReturnPosition.z.ToString("0.00"));
            }
            else
            {
                DiagnosticsTelemetry.Event("milsim", "map_return_failed", "warning", reason + " | " + moveResult);
            }
        }

        // --- Late-join hold overlay -------------------------------------

        private static void ActivateLateJoinHold()
        {
            // Returns early when the overlay is already showing the same text, so polling every
            // update bumps StateVersion only when the text changes, such as when the countdown
            // digit ticks. The start event is logged only when the hold first turns on.
            var message = GetLateJoinHoldStatusLine();
            if (LateJoinHoldActive &&
                string.Equals(LateJoinHoldMessage, message, StringComparison.Ordinal))
                return;
            var wasActive = LateJoinHoldActive;
            LateJoinHoldActive = true;
            LateJoinHoldMessage = message;
            StateVersion++;
            if (!wasActive)
                DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("milsim", "late_join_hold_started", "info", message);
        }

        /// <summary>
        /// Does nothing when the hold is already off with no text. Otherwise it also resets the
        /// late-join deploy request state.
        /// </summary>
        private static void DeactivateLateJoinHold(string reason)
        {
            if (!LateJoinHoldActive && string.IsNullOrEmpty(LateJoinHoldMessage))
                return;
            LateJoinHoldActive = false;
            LateJoinHoldMessage = "";
            _lateJoinDeployRequestSent = false;
            _nextLateJoinDeployRequestAt = -1f;
            StateVersion++;
            DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("milsim",
                "late_join_hold_ended", "info", reason);
        }

        /// <summary>
        /// The countdown is rounded up, so 2.3 seconds left shows as 3. blocker is used only when
        /// readiness fails.
        /// </summary>
        private static string GetLateJoinHoldStatusLine()
        {
            if (LateJoinCountdownActive)
                return "<b>DEPLOYING IN " +
                    Mathf.CeilToInt(LateJoinCountdownRemaining) + "</b>  |  STAND BY";
            if (GetLateJoinDeploymentReadiness(out var blocker))
                return "<b>READY UP TO DEPLOY</b>  |  DEPLOYMENT STARTS AUTOMATICALLY";
            return "<b>SELECT A TEAM AND LOADOUT TO CONTINUE</b>  |  " + blocker.ToUpperInvariant();
        }

        /// <summary>
        /// Only managers handle this, and the zero id and the local player are ignored. Add returns
        /// false for an id already recorded, so each peer reaches HandleLobbyRosterJoin only once.
        /// </summary>
        internal static void OnCurrentGalriBexPeerDetected(ulong platformId, string name)
        {
            if (!CanManage || platformId == 0 || platformId == GetLocalId())
                return;
            if (!_currentBuildPeerIds.Add(platformId))
                return;
            HandleLobbyRosterJoin(platformId, name);
        }
    }

}
