/*
 * Processes milsim requests on the managing instance and runs the local player's timed deployment
 * steps. ReceiveRequest drops a request unless the mod is enabled, this instance can manage,
 * networking is active and the requester has a nonzero id that may participate. It then switches
 * on the request kind, checks Host Access, squad leadership or loadout-admin rights, and either
 * applies the change through the internal setters or sends a denial back. Changes go through
 * MarkDirty, which bumps StateVersion, clears the encoded-state cache and queues a template
 * autosave. Two polled timers treat a negative due time as idle: match deployment teleports the
 * local player, then queues a loadout issue that waits for the player to settle near the
 * destination.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.Attributes;
using MelonLoader;
using BoneLib;
using BoneLib.Notifications;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppTMPro;
using System.Text.Json;
using UnityEngine;
using GalriBex;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Bonelab;
using System.Collections.Concurrent;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Ignores the call when this instance cannot manage, no session is running, the id is zero or
    /// the id is the local player's. Otherwise the peer goes through the same roster-join handling
    /// as a lobby join.
    /// </summary>
    internal static void OnPeerDetectedDuringSession(ulong platformId, string name) {
        if (!CanManage || !SessionActive || platformId == 0 || platformId == GetLocalId()) return;
        HandleLobbyRosterJoin(platformId, name);
    }

    /// <summary>
    /// Polled each update. A negative due time means nothing is pending. Once the deadline passes
    /// or the session ends, the request is dropped. A non-permanent teleport failure retries after
    /// 0.1 s.
    /// </summary>
    private static void UpdateMatchDeployment() {
        // The first check means idle, and the second means the due time has not come yet. Both
        // return without touching any state.
        if (_pendingMatchDeploymentAt < 0 || GalriBexClock.Now < _pendingMatchDeploymentAt) return;
        if (!SessionActive || GalriBexClock.Now > _pendingMatchDeploymentDeadline) { _pendingMatchDeploymentAt = -1; return; }
        // An unassigned local player has no team spawn to go to, so the request is cleared with an
        // info event instead of being retried until the deadline.
        if (GetLocalTeam() == MilsimTeam.Unassigned) {
            _pendingMatchDeploymentAt = -1;
            Diagnostics.DiagnosticsTelemetry.Event("milsim", "game_start_deploy_skipped", "info", "Local player is unassigned; no team deployment");
            return;
        }
        // Only a permanent failure is logged. Transient failures reschedule without telemetry and
        // keep trying until the deadline check above drops them.
        if (!TeleportToTeamSpawn(out var message, out bool permanent)) {
            if (permanent) {
                _pendingMatchDeploymentAt = -1;
                Diagnostics.DiagnosticsTelemetry.Event("milsim", "game_start_deploy_failed", "warning", message);
            }
            else _pendingMatchDeploymentAt = GalriBexClock.Now + 0.1f;
            return;
        }
        // The pending time is cleared before the follow-up steps, so an exception in any of them
        // cannot cause a second teleport on the next poll.
        _pendingMatchDeploymentAt = -1;
        // The medical profile is reset and health restored before spawn protection and the avatar
        // check. The kit is only queued here, not issued straight away.
        MedicalModule.ResetLocalProfile("Fresh Milsim match deployment");
        RestoreLocalHealth();
        ActivateSpawnProtection("match_start");
        MilsimAvatarWhitelist.EnforceNow("game_start_deploy");
        QueueFreshDeploymentLoadout();
        Diagnostics.DiagnosticsTelemetry.Event("milsim", "game_start_deployed", "info", message);
    }

    /// <summary>
    /// Stores the current DeploymentIdentity so the delayed issue can tell whether the deployment
    /// it belongs to is still current. Example: queued at t=10 s, the first check is at 10.35 s and
    /// waiting for the player to settle stops at 12.5 s.
    /// </summary>
    private static void QueueFreshDeploymentLoadout(bool replaceIssued = false) {
        // True makes the later issue swap the kit in place through ChangeLocalKitInPlace. False
        // issues the match-start loadout through OnGameStarted.
        _replaceIssuedDeploymentKit = replaceIssued;
        _freshDeploymentIdentity = DeploymentIdentity();
        _pendingFreshDeploymentLoadoutAt = GalriBexClock.Now + 0.35f;
        _pendingFreshDeploymentLoadoutDeadline = GalriBexClock.Now + 2.5f;
    }

    private static void UpdatePendingFreshDeploymentLoadout() {
        if (_pendingFreshDeploymentLoadoutAt < 0 || GalriBexClock.Now < _pendingFreshDeploymentLoadoutAt) return;
        // Settled means the feet position is known and, if a destination was recorded, lies within
        // 3 m of it. Squared distances are compared against 9: feet 2.5 m away give 6.25 and count
        // as settled, while 4 m away gives 16 and does not.
        bool settled = TryGetLocalFeetPosition(out var feet) &&
            (!_hasLastDeploymentDestination || (feet - _lastDeploymentDestination).sqrMagnitude <= 3f * 3f);
        // While unsettled and before the deadline, the check repeats every 0.05 s. Once the
        // deadline passes, the kit is issued even if the player never settled.
        if (!settled && GalriBexClock.Now < _pendingFreshDeploymentLoadoutDeadline) { _pendingFreshDeploymentLoadoutAt = GalriBexClock.Now + 0.05f; return; }
        // Both timers are cleared before any kit call, so a throwing loadout call is not retried
        // on the next poll.
        _pendingFreshDeploymentLoadoutAt = -1;
        _pendingFreshDeploymentLoadoutDeadline = -1;
        if (SessionActive) {
            // If the deployment identity changed after queuing, this queued kit is dropped without
            // issuing anything.
            if (_freshDeploymentIdentity != DeploymentIdentity()) return;
            if (_replaceIssuedDeploymentKit) MilsimLoadouts.ChangeLocalKitInPlace("deployment", out _);
            else MilsimLoadouts.OnGameStarted();
            // The avatar whitelist is enforced a second time, after the kit has been handed out.
            MilsimAvatarWhitelist.EnforceNow("post_loadout_deploy");
        }
    }

    /// <summary>
    /// Caches the id per frame. The first call in a frame resolves it, and later calls in the same
    /// frame return the cached value.
    /// </summary>
    private static ulong GetLocalId(){
        int frame=GalriBexClock.Frame;
        if(_localIdFrame==frame)return _localIdCached;
        _localIdCached=ResolveLocalId();_localIdFrame=frame;return _localIdCached;
    }
    /// <summary>
    /// Prefers the local peer's PlatformId, then the FusionSync lookup, and falls back to 1. It
    /// never returns 0, which the rest of this code treats as an invalid id.
    /// </summary>
    private static ulong ResolveLocalId() {
        var peer = FusionSyncModule.LocalPeer; if (peer is not null && peer.PlatformId != 0) return peer.PlatformId;
        if (FusionSyncModule.TryGetLocalPlatformId(out var platformId) && platformId != 0) return platformId;
        return 1UL;
    }

    /// <summary>
    /// Returns the peer's DisplayName when the peer has a non-blank Username, and the literal "You"
    /// otherwise.
    /// </summary>
    internal static string GetLocalName() {
        var peer = FusionSyncModule.LocalPeer; if (peer is not null && !string.IsNullOrWhiteSpace(peer.Username)) return peer.DisplayName;
        return "You";
    }
    /// <summary>
    /// Uses the physics rig's feet when they exist, else the head position 1.5 m lower. Any
    /// exception gives false with a zero position.
    /// </summary>
    private static bool TryGetLocalFeetPosition(out Vector3 position) {
        position = Vector3.zero;
        try {
            var rig = BoneLib.Player.PhysicsRig;
            if (rig != null && rig.feet != null) { position = rig.feet.transform.position; return true; }
            var t = BoneLib.Player.Head;
            if (t != null) { position = t.position + Vector3.down * 1.5f; return true; }
        } catch { }
        return false;
    }

    /// <summary>
    /// Sends the same strength to each controller that exists. Exceptions are swallowed, so haptics
    /// can never break the caller.
    /// </summary>
    private static void PulseHaptics(float strength) {
        try {
            if (!BoneLib.Player.ControllersExist) return;
            BoneLib.Player.LeftController?.Haptic(strength);
            BoneLib.Player.RightController?.Haptic(strength);
        } catch { }
    }

    internal static void NotifyVehicleRosterChanged() { if (CanManage) MarkDirty(); }
    /// <summary>
    /// A managing instance marks state dirty so it gets rebuilt. Otherwise only StateVersion is
    /// bumped, so watchers of the version see a change without _dirty being set or the cache being
    /// cleared.
    /// </summary>
    internal static void NotifyPermissionStateChanged() { if (CanManage) MarkDirty(); else StateVersion++; }

    /// <summary>
    /// Setting the cache to null and its version to -1 forces the next encode to rebuild from
    /// current state, not serve stale bytes.
    /// </summary>
    internal static void MarkDirty() {
        _dirty = true; StateVersion++; _encodedStateCache = null; _encodedStateCacheVersion = -1;
        QueueMatchTemplateAutoSave();
    }

    /// <summary>
    /// The three ints and the string are reused per kind. For example, valueA is a team for
    /// JoinTeam, a marker kind for PlaceMapMarker and a death counter for Respawned. A kind with no
    /// matching case is ignored without a reply.
    /// </summary>
    internal static void ReceiveRequest(int kind, string requesterName, ulong requesterId, ulong targetId, string targetName, int valueA, int valueB, string stringValue) {
        if (!GalriBexRuntime.ModEnabled) return;
        if (!CanManage || !FusionSyncModule.NetworkActive || requesterId == 0 || !GalriBexInstallModule.CanParticipate(requesterId)) return;
        switch ((MilsimRequestKind)kind) {
            case MilsimRequestKind.MoveRespawn:
                string moveMessage = "Host Access and a valid current-level position required";
                // Short-circuits in order: Host Access, then position parse, then the move. If
                // either early check fails, moveMessage keeps its default text. targetId is cast
                // to int as the respawn id.
                bool moved = MilsimHostAccessModule.CanEditServerSetup(requesterId) && TryParseSetupPosition(stringValue, out var movedPosition, out var movedFacing) && MoveRespawnAt((int)targetId, movedPosition, movedFacing, valueB, out moveMessage);
                PushRequestNotice(requesterId, moveMessage, moved ? MilsimNoticeKind.Success : MilsimNoticeKind.Denied);
                break;
            case MilsimRequestKind.RallySpawn:
                // Applied only when the sent scene matches the current one and targetId fits in an
                // int. Otherwise the request is dropped without a notice.
                if (stringValue == _currentScene && targetId <= int.MaxValue) ApplyRallySpawn(requesterId, (int)targetId, valueA, valueB);
                break;
            case MilsimRequestKind.PlaceRally:
                bool rallySet = SetTeamRally(requesterId, valueA == 1, out var rallyMessage);
                PushRequestNotice(requesterId, rallyMessage, rallySet ? MilsimNoticeKind.Success : MilsimNoticeKind.Denied);
                break;
            case MilsimRequestKind.SetInitialVehicle:
                string vehicleMessage = "Host Access required"; bool vehicleSet = false;
                // Initial vehicles can only change before a session starts. A payload of 2048
                // characters or more is not parsed, and the reply keeps the default denial
                // message.
                if (MilsimHostAccessModule.CanEditServerSetup(requesterId) && !SessionActive) {
                    if ((stringValue?.Length ?? 0) < 2048) {
                        try { vehicleSet = ApplyInitialVehicle(System.Text.Json.JsonSerializer.Deserialize<InitialVehiclePlan>(stringValue), out vehicleMessage); }
                        catch (System.Text.Json.JsonException) { vehicleMessage = "Invalid initial vehicle setup"; }
                    }
                }
                PushRequestNotice(requesterId, vehicleMessage, vehicleSet ? MilsimNoticeKind.Success : MilsimNoticeKind.Denied);
                break;
            case MilsimRequestKind.JoinTeam: {
                var team = ParseTeamValue(valueA);
                // A team value that parses to Unassigned is refused here. Leaving a team uses
                // LeaveTeam instead.
                if (team == MilsimTeam.Unassigned) { DenyRequest(requesterName,"join team", "invalid team", requesterId); break; }
                if (!CanJoinTeamSlot(requesterId, team, true, out var joinReason)) { DenyRequest(requesterName, "join team", joinReason, requesterId); break; }
                SetTeamInternal(requesterId, requesterName, team);
                break;
            }
            case MilsimRequestKind.LeaveTeam:
                SetTeamInternal(requesterId, requesterName, MilsimTeam.Unassigned);
                break;
            case MilsimRequestKind.SetSquadLeader:
                // Host Access bypasses the leadership check. Otherwise the requester must be a
                // squad leader on the target's team.
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId) && !RequesterLeadsTarget(requesterId, targetId)) { DenyRequest(requesterName,"transfer leadership", "not the target's squad leader"); break; }
                if (!SetSquadLeaderInternal(targetId, targetName, out var squadReason)) DenyRequest(requesterName, "transfer leadership", squadReason);
                break;
            case MilsimRequestKind.SetLoadout:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId) && !RequesterLeadsTarget(requesterId, targetId)) { DenyRequest(requesterName,"set loadout", "not the target's squad leader"); break; }
                // Checks run in order: the preset must be available to the target's team, then
                // CanUseLoadout decides whether the target may take it, for example under
                // per-preset limits.
                if (!MilsimLoadouts.IsPresetAvailable(stringValue, GetTeam(targetId))) { DenyRequest(requesterName,"set loadout", "preset is not available to that team"); break; }
                if (!CanUseLoadout(targetId, GetTeam(targetId), stringValue, out var leaderLoadoutReason)) { DenyRequest(requesterName,"set loadout", leaderLoadoutReason); break; }
                SetLoadoutInternal(targetId, targetName, stringValue);
                break;
            case MilsimRequestKind.SetOwnLoadout: {
                var team = GetTeam(requesterId);
                if (team == MilsimTeam.Unassigned) { DenyRequest(requesterName, "select loadout", "choose a team first", requesterId); break; }
                if (!MilsimLoadouts.IsPresetAvailable(stringValue, team)) { DenyRequest(requesterName, "select loadout", "preset is not available to your team", requesterId); break; }
                if (!CanUseLoadout(requesterId, team, stringValue, out var ownLoadoutReason)) { DenyRequest(requesterName, "select loadout", ownLoadoutReason, requesterId); break; }
                SetLoadoutInternal(requesterId, requesterName, stringValue);
                break;
            }
            case MilsimRequestKind.SetReady:
                // Before a session anyone may change ready state. During a session, only players
                // who still need onboarding may.
                bool readyRequestAllowed = SessionActive && RequesterNeedsOnboarding(requesterId);
                if (SessionActive && !readyRequestAllowed) { DenyRequest(requesterName, "change ready status", "player is already deployed", requesterId); break; }
                bool desiredReady = valueA != 0; var requesterTeam = GetTeam(requesterId);
                // A missing loadout becomes "" so the item-count and usage checks below get a
                // non-null name.
                var loadout = GetLoadout(requesterId); if (string.IsNullOrWhiteSpace(loadout)) loadout = "";
                // The team, item-count and usage checks apply only when setting ready. Un-readying
                // skips them, so a player can always withdraw.
                if (desiredReady && requesterTeam == MilsimTeam.Unassigned) { DenyRequest(requesterName,"ready", "choose a team first", requesterId); break; }
                if (desiredReady && MilsimLoadouts.GetPresetItemCount(loadout,requesterTeam)<=0) { DenyRequest(requesterName,"ready", "choose a valid loadout first", requesterId); break; }
                if (desiredReady && !CanUseLoadout(requesterId, requesterTeam, loadout, out var readyLoadoutReason)) { DenyRequest(requesterName,"ready", readyLoadoutReason, requesterId); break; }
                var requesterEntry = EnsureEntry(requesterId, requesterName); requesterEntry.IsReady = desiredReady;
                Diagnostics.DiagnosticsTelemetry.Event("milsim", "ready_changed", "info", $"{requesterEntry.Name} -> {desiredReady}"); MarkDirty();
                break;
            case MilsimRequestKind.SetTeamLock: {
                var team = ParseTeamValue(valueA); bool locked = valueB != 0;
                // Host Access calls the lock setter with hostOverride, which skips the
                // squad-leader check. Either path reports its own failure text.
                if (MilsimHostAccessModule.CanEditServerSetup(requesterId)) { if (!SetTeamLockInternal(team, locked, requesterId, true, out var hostLockResult)) DenyRequest(requesterName, locked ? "lock team" : "unlock team", hostLockResult); break; }
                if (!SetTeamLockInternal(team, locked, requesterId, false, out var result)) DenyRequest(requesterName, locked ? "lock team" : "unlock team", result);
                break;
            }
            case MilsimRequestKind.SetPlayerTeam:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "assign player", "Host Access required", requesterId); break; }
                var assignedTeam = ParseTeamValue(valueA);
                if (targetId == 0) { DenyRequest(requesterName, "assign player", "invalid target", requesterId); break; }
                // The parsed team may be Unassigned, which removes the target from their team.
                SetTeamInternal(targetId, targetName, assignedTeam); break;
            case MilsimRequestKind.SetHostRule:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "change host rule", "Host Access required", requesterId); break; }
                if (!ApplyHostRuleRequest(stringValue, out var hostRuleMessage)) { DenyRequest(requesterName, "change host rule", hostRuleMessage, requesterId); break; }
                Diagnostics.DiagnosticsTelemetry.Event("milsim", "cohost_rule_applied", "info", requesterName + ": " + hostRuleMessage);
                break;
            case MilsimRequestKind.AddPoint:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "place objective", "Host Access required", requesterId); break; }
                if (!TryParseSetupPosition(stringValue, out var objectivePosition, out var objectiveRadius)) { DenyRequest(requesterName, "place objective", "Bad objective position", requesterId); break; }
                AddPointAt(objectivePosition, objectiveRadius, out _); break;
            case MilsimRequestKind.SetPointOwner:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "set objective owner", "Host Access required", requesterId); break; }
                // Points are looked up by id. A missing id gives null, and SetPointOwner receives
                // that null.
                var setPoint = _points.FirstOrDefault(candidate => candidate.Id == (int)targetId); var pointOwner = ParseTeamValue(valueA);
                if (!SetPointOwner(setPoint, pointOwner, out var setPointMessage)) DenyRequest(requesterName, "set objective owner", setPointMessage, requesterId);
                break;
            case MilsimRequestKind.RemovePoint:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "remove objective", "Host Access required", requesterId); break; }
                if (!RemovePoint(_points.FirstOrDefault(candidate => candidate.Id == (int)targetId), out var removePointMessage)) DenyRequest(requesterName, "remove objective", removePointMessage, requesterId);
                break;
            case MilsimRequestKind.AddRespawn:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "place spawn", "Host Access required", requesterId); break; }
                if (!TryParseSetupPosition(stringValue, out var spawnPosition, out var spawnFacing)) { DenyRequest(requesterName, "place spawn", "Bad spawn position", requesterId); break; }
                AddRespawnAt(ParseTeamValue(valueA), spawnPosition, spawnFacing, out _); break;
            case MilsimRequestKind.RemoveRespawn:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "remove spawn", "Host Access required", requesterId); break; }
                if (!RemoveRespawn(_respawns.FirstOrDefault(candidate => candidate.Id == (int)targetId), out var removeSpawnMessage)) DenyRequest(requesterName, "remove spawn", removeSpawnMessage, requesterId);
                break;
            case MilsimRequestKind.RenameRespawn:
                if (!MilsimHostAccessModule.CanEditServerSetup(requesterId)) { DenyRequest(requesterName, "rename spawn", "Host Access required", requesterId); break; }
                if (!RenameRespawn(_respawns.FirstOrDefault(candidate => candidate.Id == (int)targetId), stringValue, out var renameSpawnMessage)) DenyRequest(requesterName, "rename spawn", renameSpawnMessage, requesterId);
                break;
            case MilsimRequestKind.PlaceMapMarker: {
                var markerTeam = GetTeam(requesterId);
                if (markerTeam == MilsimTeam.Unassigned) { DenyRequest(requesterName, "place marker", "You are not on a team", requesterId); break; }
                // The payload is x, y and z joined by the U+001F separator, with an optional label
                // fourth, for example "12.5␟0␟-3␟label". Parsing uses the invariant culture, so
                // decimals must use a dot.
                var invariant = System.Globalization.CultureInfo.InvariantCulture; var parts = (stringValue ?? "").Split('\u001F');
                if (parts.Length < 3 ||
                    !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, invariant, out float rawMarkerX) ||
                    !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, invariant, out float rawMarkerY) ||
                    !float.TryParse(parts[2], System.Globalization.NumberStyles.Float, invariant, out float rawMarkerZ)) { DenyRequest(requesterName, "place marker", "Bad marker position", requesterId); break; }
                // An undefined marker kind falls back to Enemy rather than being refused.
                var markerKind = Enum.IsDefined(typeof(MilsimMarkerKind), valueA) ? (MilsimMarkerKind)valueA : MilsimMarkerKind.Enemy;
                // The marker's team comes from the requester's current team, never from the
                // payload.
                AddMapMarkerInternal(requesterId, requesterName, markerTeam, markerKind, new Vector3(rawMarkerX, rawMarkerY, rawMarkerZ), parts.Length >= 4 ? parts[3] : "");
                break;
            }
            case MilsimRequestKind.ClearMapMarkers:
                // Removes only markers the requester owns. State is marked dirty only when at
                // least one marker was removed.
                if (_mapMarkers.RemoveAll(marker => marker != null && marker.OwnerPlatformId == requesterId) > 0) MarkDirty();
                break;
            case MilsimRequestKind.RequestTeamJoin: {
                var team = ParseTeamValue(valueA);
                // Unlike JoinTeam, a refusal here goes back as a request notice rather than a
                // DenyRequest.
                if (CanJoinTeamSlot(requesterId, team, true, out var cooperativeReason)) SetTeamInternal(requesterId, requesterName, team);
                else PushRequestNotice(requesterId, cooperativeReason, MilsimNoticeKind.Denied);
                break;
            }
            case MilsimRequestKind.ApproveTeamJoin:
            case MilsimRequestKind.DenyTeamJoin: {
                // Approve and deny share one resolver, and the kind selects the decision. valueA
                // identifies the pending join request.
                bool approve = (MilsimRequestKind)kind == MilsimRequestKind.ApproveTeamJoin;
                if (!ResolveTeamJoinRequestInternal(valueA, requesterId, approve, false, out var joinDecisionMessage)) DenyRequest(requesterName, approve ? "approve team join" : "deny team join", joinDecisionMessage);
                break;
            }
            case MilsimRequestKind.RequestVehicleSpawn: {
                var currentTeam = GetTeam(requesterId); var team = ParseTeamValue(valueA);
                // Checks run in order: the match is running, the requester is deployed, the named
                // team is the requester's team, and the barcode is in that faction's pool
                // (case-insensitive). Only then is the vehicle request queued.
                if (!SessionActive) DenyRequest(requesterName,"request vehicle", "The match is not running", requesterId);
                else if (!IsPlayerDeployed(requesterId)) DenyRequest(requesterName,"request vehicle", "Deploy before requesting a vehicle", requesterId);
                else if (currentTeam == MilsimTeam.Unassigned || team != currentTeam) DenyRequest(requesterName,"request vehicle", "You are not on that team", requesterId);
                else if (MilsimLoadouts.GetFactionVehicles(currentTeam).FirstOrDefault(vehicle => vehicle != null && string.Equals(vehicle.Barcode, stringValue, StringComparison.OrdinalIgnoreCase)) is not MilsimLoadouts.VehicleDefinition selectedVehicle) DenyRequest(requesterName,"request vehicle", "That vehicle is not in your team pool", requesterId);
                else if (!QueueVehicleRequest(requesterId, requesterName, currentTeam, selectedVehicle, out var queueReason)) DenyRequest(requesterName,"request vehicle", queueReason, requesterId);
                break;
            }
            case MilsimRequestKind.ApproveVehicleSpawn:
            case MilsimRequestKind.DenyVehicleSpawn: {
                bool approve = (MilsimRequestKind)kind == MilsimRequestKind.ApproveVehicleSpawn;
                if (!ResolveVehicleRequestInternal(valueA, requesterId, approve, out var resolveReason)) DenyRequest(requesterName,approve ? "approve vehicle" : "deny vehicle", resolveReason);
                break;
            }
            case MilsimRequestKind.Deploy:
                AdmitDeployment(requesterId, valueA, valueB, stringValue);
                break;
            case MilsimRequestKind.DeployFinish:
                // Deployment finishes and rally damage are accepted only for the current
                // SessionMatchId. valueB of 1 is passed on as true.
                if (stringValue == SessionMatchId) FinishDeployment(requesterId, valueA, valueB == 1, true);
                break;
            case MilsimRequestKind.RallyDamage:
                if (stringValue == SessionMatchId) ApplyRallyDamage(requesterId, valueA, valueB);
                break;
            case MilsimRequestKind.DeployLateJoin:
                // This kind is always refused and points the requester to the current deployment
                // path.
                DenyRequest(requesterName, "deploy", "Use the current deployment interface; update GalriBex if needed", requesterId);
                break;
            case MilsimRequestKind.Respawned: {
                // A death event may be replayed by retry/reconnect logic. Only the first
                // respawn for a match consumes capacity.
                if (stringValue != SessionMatchId || valueA <= 0 || !_respawnHistory.TryCommit(requesterId, valueA)) break;
                if (!SessionActive) {
                    DenyRequest(requesterName,"respawn", "match is not running", requesterId);
                    break;
                }
                var respawnTeam = GetTeam(requesterId);
                if (respawnTeam == MilsimTeam.Unassigned) {
                    DenyRequest(requesterName,"respawn", "no team assigned", requesterId);
                    break;
                }
                // The team's ticket capacity is checked before ProcessRespawnToken spends a token
                // for that team.
                if (!CanAffordLateJoinTicket(respawnTeam, out var ticketMessage)) {
                    DenyRequest(requesterName,"respawn", ticketMessage, requesterId);
                    break;
                }
                ProcessRespawnToken(respawnTeam);
                break;
            }
            case MilsimRequestKind.UploadPreset: {
                if (!MilsimLoadouts.IsAdminId(requesterId)) { DenyRequest(requesterName, "upload loadout preset", "not a loadout admin"); break; }
                var presetTeam = ParseTeamValue(valueA);
                if (!MilsimLoadouts.CanAdminEditTeam(requesterId, presetTeam)) { DenyRequest(requesterName, "upload loadout preset", "not allowed to edit that team"); break; }
                // The payload is a preset name followed by item entries, all joined by U+001F.
                // Blank entries are dropped, so "Rifleman␟a␟␟b" stores two items under Rifleman.
                var presetParts = (stringValue ?? "").Split('\u001F');
                if (presetParts.Length < 2 || string.IsNullOrWhiteSpace(presetParts[0])) { DenyRequest(requesterName, "upload loadout preset", "malformed preset"); break; }
                var presetItems = presetParts.Skip(1).Where(item => !string.IsNullOrWhiteSpace(item)).ToList();
                if (!MilsimLoadouts.StorePreset(presetParts[0], presetTeam, presetItems)) { DenyRequest(requesterName, "upload loadout preset", MilsimLoadouts.LastResult, requesterId); break; }
                // Presets stored under Unassigned are labelled "Shared" in the log and telemetry.
                var uploadMessage = $"{(presetTeam == MilsimTeam.Unassigned ? "Shared" : MilsimExtensions.DisplayName(presetTeam))} preset {presetParts[0]} updated by {requesterName} ({presetItems.Count} item(s))";
                MelonLogger.Msg("[Milsim] " + uploadMessage);
                Diagnostics.DiagnosticsTelemetry.Event("milsim", "preset_uploaded", "info", uploadMessage);
                MarkDirty();
                break;
            }
            case MilsimRequestKind.SetLoadoutLimit: {
                if (!MilsimLoadouts.IsAdminId(requesterId)) { DenyRequest(requesterName, "set loadout limit", "not a loadout admin"); break; }
                var limitTeam = ParseTeamValue(valueA);
                if (!MilsimLoadouts.CanAdminEditTeam(requesterId, limitTeam)) { DenyRequest(requesterName, "set loadout limit", "not allowed to edit that team"); break; }
                // The player limit is clamped to 0..64 before storing, so 100 becomes 64 and -5
                // becomes 0.
                if (!MilsimLoadouts.SetPresetPlayerLimit(stringValue, limitTeam, Mathf.Clamp(valueB, 0, 64), out var limitMessage)) { DenyRequest(requesterName, "set loadout limit", limitMessage); break; }
                Diagnostics.DiagnosticsTelemetry.Event("milsim", "loadout_limit_set", "info", requesterName + ": " + limitMessage);
                break;
            }
            case MilsimRequestKind.RenamePreset: {
                if (!MilsimLoadouts.IsAdminId(requesterId)) { DenyRequest(requesterName, "rename loadout preset", "not a loadout admin"); break; }
                var renameTeam = ParseTeamValue(valueA);
                if (!MilsimLoadouts.CanAdminEditTeam(requesterId, renameTeam)) { DenyRequest(requesterName, "rename loadout preset", "not allowed to edit that team"); break; }
                // targetName carries the old preset name and stringValue the new one, which is
                // cleaned first. OnPresetRenamed runs only after the stored rename succeeds.
                var newPresetName = MilsimLoadouts.CleanPresetName(stringValue);
                if (!MilsimLoadouts.TryRenameStoredPreset(targetName, newPresetName, renameTeam, out var renamePresetMessage)) { DenyRequest(requesterName, "rename loadout preset", renamePresetMessage); break; }
                OnPresetRenamed(renameTeam, targetName, newPresetName);
                Diagnostics.DiagnosticsTelemetry.Event("milsim", "preset_renamed", "info", $"{requesterName}: {targetName} -> {newPresetName} ({MilsimExtensions.DisplayName(renameTeam)})");
                break;
            }
        }
    }

    /// <summary>
    /// False for a zero target or an unassigned target. Otherwise the requester must be on the
    /// target's team and be a squad leader.
    /// </summary>
    private static bool RequesterLeadsTarget(ulong requesterId, ulong targetId) { if (targetId == 0) return false; var team = GetTeam(targetId); return team != MilsimTeam.Unassigned && GetTeam(requesterId) == team && IsSquadLeader(requesterId); }
    private static bool RequesterLeadsTeam(ulong requesterId, MilsimTeam team) => requesterId != 0 && team != MilsimTeam.Unassigned && GetTeam(requesterId) == team && IsSquadLeader(requesterId);
    /// <summary>
    /// True only before a session, for a nonzero requester who has a team entry and is not marked
    /// ready.
    /// </summary>
    private static bool CanRequesterCorrectPregameTeam(ulong requesterId) => !SessionActive && requesterId != 0 && _teams.TryGetValue(requesterId, out var requester) && !requester.IsReady;
    /// <summary>
    /// Fails when the team is Unassigned or not an active faction. Without hostOverride, the
    /// requester must lead a squad on that team.
    /// </summary>
    private static bool SetTeamLockInternal(MilsimTeam team, bool locked, ulong requesterId, bool hostOverride, out string result) {
        if (team == MilsimTeam.Unassigned || !MilsimFactions.IsActive(team)) { result = "team is not active"; return false; }
        if (!hostOverride && !RequesterLeadsTeam(requesterId, team)) { result = "requester is not that team's squad leader"; return false; }
        // changed is false when the team was already in the requested state. The call still
        // succeeds, logs and marks dirty.
        bool changed = locked ? _lockedTeams.Add(team) : _lockedTeams.Remove(team);
        // Unlocking discards that team's pending join requests, since players can now join
        // directly.
        if (!locked) _teamJoinRequests.RemoveAll(request => request != null && request.Team == team);
        result = locked ? $"{MilsimExtensions.DisplayName(team)} locked" : $"{MilsimExtensions.DisplayName(team)} unlocked";
        Diagnostics.DiagnosticsTelemetry.Event("milsim", locked ? "team_locked" : "team_unlocked", "info", result + " | changed " + changed);
        MarkDirty(); return true;
    }

    internal static bool SetRequireGalriBexInstalled(bool value, out string result) {
        // A non-managing instance first tries to forward the change as a co-host rule. Only if
        // forwarding fails does it report that the host must change it.
        if (!CanManage && TryForwardCoHostRule("require_galribex", "Require GalriBex mod", value, out result)) return true;
        if (!CanManage) { result = "Only the lobby host can change game rules"; return false; }
        // The rule value is stored and then passed to GalriBexInstallModule so it can act on the
        // new setting.
        MilsimRules.RequireGalriBexInstalled = value; GalriBexInstallModule.RuleChanged(value);
        result = value ? "Non-GalriBex Fusion users will be removed by the host" : "Fusion users without GalriBex can stay";
        MarkDirty(); return true;
    }
}
