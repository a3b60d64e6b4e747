/*
 * Queues and resolves player requests for a team-based match mode: requests to join locked teams,
 * vehicle requests that a squad leader approves, map markers and per-player overlay notices. It
 * also resets or applies session state when the network drops, when the lifecycle stops a match,
 * or when a host snapshot arrives. Requests, markers and notices are kept in shared lists, and
 * each list has its own id counter that wraps back to 1. A manage-capable machine (CanManage)
 * changes these lists directly and most changes end with MarkDirty. Other machines send network
 * requests and take their state from host snapshots in ApplyRemoteState. The Expire and Prune
 * methods trim the lists by age.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelonLoader;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Platforms;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Checks run in a fixed order and the first failure sets result: a nonzero requester, an
    /// active and locked team, a participating squad leader on that team, the slot gate, then no
    /// duplicate. Duplicates are keyed on requester plus team, so one player may have pending
    /// requests for different teams at the same time.
    /// </summary>
    private static bool AddTeamJoinRequest(ulong requesterId, string requesterName, MilsimTeam team, out string result)
    {
        if (requesterId == 0)
        { result = "missing requester identity"; return false; }
        if (team == MilsimTeam.Unassigned || !MilsimFactions.IsActive(team))
        { result = "team is not active"; return false; }
        // Only locked teams queue join requests; an unlocked team is refused here.
        if (!IsTeamLocked(team))
        { result = "team is not locked"; return false; }
        // A squad leader counts only if they pass the GalriBex participation check. Without such a
        // leader nobody but a host override could resolve the request.
        bool hasSquadLeader = _teams.Values.Any(entry =>
            GalriBexInstallModule.CanParticipate(entry.PlatformId) &&
            entry.Team == team &&
            entry.IsSquadLeader);
        if (!hasSquadLeader)
        { result = "team has no squad leader"; return false; }
        // The slot gate is checked here and again on approval, because slots can fill while the
        // request waits.
        if (!CanJoinTeamSlot(requesterId, team, true, out string gateReason))
        { result = gateReason; return false; }
        if (_teamJoinRequests.Any(request =>
                request != null &&
                request.RequesterPlatformId == requesterId &&
                request.Team == team))
        { result = "same request is already pending"; return false; }

        // Post-increment hands out the current value. If the counter overflows to int.MinValue it
        // is reset to 1, so later ids stay positive. For example, a counter at int.MaxValue gives
        // that id and then restarts at 1.
        int id = _nextTeamJoinRequestId++;
        if (_nextTeamJoinRequestId <= 0) _nextTeamJoinRequestId = 1;
        _teamJoinRequests.Add(new MilsimTeamJoinRequest
        {
            Id = id,
            RequesterPlatformId = requesterId,
            RequesterName = Sanitize(requesterName),
            Team = team
        });
        DiagnosticsTelemetry.Event("milsim", "team_join_request_created", "info",
            $"#{id} | {requesterName} -> {team.DisplayName()}");
        MarkDirty();
        result = "created";
        return true;
    }

    /// <summary>
    /// The lookup, reviewer and participation checks leave the request queued when they fail, so it
    /// can be resolved later. Every path after them removes the request. A denial returns true. An
    /// approval returns true when it assigns the player or finds them already on the team, and
    /// false when the assignment is refused.
    /// </summary>
    private static bool ResolveTeamJoinRequestInternal(
        int requestId,
        ulong reviewerId,
        bool approve,
        bool hostOverride,
        out string result)
    {
        MilsimTeamJoinRequest? request = _teamJoinRequests.FirstOrDefault(candidate =>
            candidate != null && candidate.Id == requestId);
        if (request == null)
        { result = "request is no longer pending"; return false; }
        // With hostOverride set, the squad-leader check is skipped, so a host can resolve requests
        // for any team.
        if (!hostOverride && !RequesterLeadsTeam(reviewerId, request.Team))
        { result = "requester is not that team's squad leader"; return false; }
        // The requester must still pass verification. On failure the request stays pending until
        // verification completes.
        if (!GalriBexInstallModule.CanParticipate(request.RequesterPlatformId))
        { result = "GalriBex verification is pending"; return false; }

        if (!approve)
        {
            _teamJoinRequests.Remove(request);
            result = $"Denied {request.RequesterName}'s join request";
            DiagnosticsTelemetry.Event("milsim", "team_join_request_denied", "info",
                $"#{request.Id} | {result}");
            MarkDirty();
            return true;
        }

        MilsimTeam currentTeam = GetTeam(request.RequesterPlatformId);
        // The player is already on the requested team, so the request is simply discarded and
        // counted as a success.
        if (currentTeam == request.Team)
        {
            _teamJoinRequests.Remove(request);
            result = $"{request.RequesterName} is already on {request.Team.DisplayName()}";
            MarkDirty();
            return true;
        }
        bool onboarding = RequesterNeedsOnboarding(request.RequesterPlatformId);
        // A player already on another team is moved only while onboarding or when a pregame
        // correction is allowed; otherwise the request is dropped.
        if (currentTeam != MilsimTeam.Unassigned &&
            !onboarding &&
            !CanRequesterCorrectPregameTeam(request.RequesterPlatformId))
        {
            _teamJoinRequests.Remove(request);
            result = $"{request.RequesterName} is already assigned elsewhere";
            MarkDirty();
            return false;
        }
        // This repeats the slot check made at creation time, because slots may have filled in the
        // meantime.
        if (!CanJoinTeamSlot(request.RequesterPlatformId, request.Team, true, out string gateReason))
        {
            _teamJoinRequests.Remove(request);
            result = gateReason;
            MarkDirty();
            return false;
        }

        // During a running session, approved players go into _hostLateJoiners before they are
        // assigned. Clients read this set in ApplyRemoteState to decide when to deploy.
        if (SessionActive) _hostLateJoiners.Add(request.RequesterPlatformId);
        SetTeamInternal(request.RequesterPlatformId, request.RequesterName, request.Team);
        _teamJoinRequests.Remove(request);
        result = $"Approved {request.RequesterName} for {request.Team.DisplayName()}";
        DiagnosticsTelemetry.Event("milsim", "team_join_request_approved", "info",
            $"#{request.Id} | {result}");
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Unlike join requests, this path does not check for a zero requester or an active team. It
    /// requires a participating squad leader and no pending request from the same player for the
    /// same barcode. The barcode match ignores case and does not consider the team.
    /// </summary>
    private static bool QueueVehicleRequest(
        ulong requesterId,
        string requesterName,
        MilsimTeam team,
        MilsimLoadouts.VehicleDefinition configured,
        out string result)
    {
        bool hasSquadLeader = _teams.Values.Any(entry =>
            GalriBexInstallModule.CanParticipate(entry.PlatformId) &&
            entry.Team == team &&
            entry.IsSquadLeader);
        if (!hasSquadLeader)
        {
            result = "Your team has no squad leader to approve it";
            return false;
        }
        if (_vehicleRequests.Any(request =>
                request.RequesterPlatformId == requesterId &&
                string.Equals(request.VehicleBarcode, configured.Barcode, StringComparison.OrdinalIgnoreCase)))
        {
            result = "You already have that request pending";
            return false;
        }
        int id = _nextVehicleRequestId++;
        if (_nextVehicleRequestId <= 0) _nextVehicleRequestId = 1;
        // CreatedAt stamps the clock time, and both expiry and approval measure against
        // VehicleRequestLifetime from this value.
        _vehicleRequests.Add(new MilsimVehicleRequest
        {
            Id = id,
            RequesterPlatformId = requesterId,
            RequesterName = Sanitize(requesterName),
            Team = team,
            VehicleBarcode = Sanitize(configured.Barcode),
            VehicleName = Sanitize(configured.Name),
            CreatedAt = GalriBexClock.Now
        });
        result = $"Requested {configured.Name} from SL {GetSquadLeaderName(team)}";
        DiagnosticsTelemetry.Event("milsim", "vehicle_request_created", "info",
            $"#{id} | {requesterName} | {team.DisplayName()} | {configured.Name} | SL {GetSquadLeaderName(team)}");
        MarkDirty();
        return true;
    }

    /// <summary>
    /// There is no host override here: the reviewer must be nonzero, on the request's team and a
    /// squad leader. Failures before the approve branch leave the request queued.
    /// </summary>
    private static bool ResolveVehicleRequestInternal(
        int requestId,
        ulong reviewerId,
        bool approve,
        out string result)
    {
        MilsimVehicleRequest? request = _vehicleRequests.FirstOrDefault(candidate =>
            candidate != null && candidate.Id == requestId);
        if (request == null)
        {
            result = "request is no longer pending";
            return false;
        }

        if (reviewerId == 0 ||
            GetTeam(reviewerId) != request.Team || !IsSquadLeader(reviewerId))
        {
            result = "requester is not that team's squad leader";
            return false;
        }

        if (!GalriBexInstallModule.CanParticipate(request.RequesterPlatformId))
        {
            result = "GalriBex verification is pending";
            return false;
        }

        if (!approve)
        {
            _vehicleRequests.Remove(request);
            result = $"Denied {request.RequesterName}'s {request.VehicleName} request";
            DiagnosticsTelemetry.Event("milsim", "vehicle_request_denied", "info",
                $"#{request.Id} | {result}");
            MarkDirty();
            return true;
        }

        // An approval is refused, and the request dropped, once the match has stopped or ended,
        // the requester is not deployed or has changed team, or the request has aged out. For
        // example, with CreatedAt 100 and Now 250, the age of 150 exceeds any lifetime below 150.
        if (!SessionActive || GameOverActive ||
            !IsPlayerDeployed(request.RequesterPlatformId) ||
            GetTeam(request.RequesterPlatformId) != request.Team ||
            GalriBexClock.Now - request.CreatedAt > VehicleRequestLifetime)
        {
            _vehicleRequests.Remove(request);
            result = "request is no longer valid for this deployment";
            MarkDirty();
            return false;
        }

        // The vehicle is looked up again in the team's current pool by barcode, so a vehicle
        // removed from the configuration since the request was made cannot be spawned.
        MilsimLoadouts.VehicleDefinition? configured =
            MilsimLoadouts.GetFactionVehicles(request.Team).FirstOrDefault(candidate =>
                candidate != null &&
                string.Equals(candidate.Barcode, request.VehicleBarcode, StringComparison.OrdinalIgnoreCase));
        if (configured == null)
        {
            _vehicleRequests.Remove(request);
            result = "requested vehicle is no longer in the team pool";
            MarkDirty();
            return false;
        }

        // A failed spawn keeps the request queued and skips MarkDirty, so the leader can try
        // again. In that case result holds the spawn's own failure message.
        if (!MilsimLoadouts.SpawnFactionVehicleForRequester(
                request.Team, configured, request.RequesterPlatformId, out result))
        {
            DiagnosticsTelemetry.Event("milsim", "vehicle_request_spawn_failed",
                "warning", $"#{request.Id} | {request.RequesterName} | {result}");
            return false;
        }

        _vehicleRequests.Remove(request);
        DiagnosticsTelemetry.Event("milsim", "vehicle_request_approved", "info",
            $"#{request.Id} | {request.RequesterName} | {result}");
        MarkDirty();
        return true;
    }

    /// <summary>Denied-request feedback routed through the overlay notice queue.</summary>
    private static void DenyRequest(string requesterName, string action, string reason,
                                    ulong requesterPlatformId = 0)
    {
        // With the default requesterPlatformId of 0, PushRequestNotice ignores the call, so only
        // the log line and the telemetry event are produced.
        string line = $"Denied {action} request from {requesterName}: {reason}";
        MelonLogger.Msg("[Milsim] " + line);
        DiagnosticsTelemetry.Event("milsim", "request_denied", "warning", line);
        PushRequestNotice(requesterPlatformId, reason, MilsimNoticeKind.Denied);
    }

    /// <summary>
    /// Queue an overlay notice for a player. Only a manage-capable machine queues
    /// notices; expired ones are dropped and the queue is capped.
    /// </summary>
    internal static void PushRequestNotice(ulong platformId, string text,
                                           MilsimNoticeKind kind = MilsimNoticeKind.Denied)
    {
        // Non-manage machines, platform id 0 and blank text are ignored without any change.
        if (!CanManage || platformId == 0 || string.IsNullOrWhiteSpace(text)) return;
        // Expired and null notices are purged first, so the cap below counts only live entries.
        _requestNotices.RemoveAll(notice =>
            notice == null ||
            GalriBexClock.Now - notice.CreatedAt > RequestNoticeLifetime);
        // The oldest inserted entries are removed from the front until there is room for one more.
        // If the cap were 4 and the list held 4, one is removed and the Add brings it back to 4.
        while (_requestNotices.Count >= MaxRequestNotices)
            _requestNotices.RemoveAt(0);
        int id = _nextRequestNoticeId++;
        if (_nextRequestNoticeId <= 0) _nextRequestNoticeId = 1;
        _requestNotices.Add(new MilsimRequestNotice
        {
            Id = id,
            PlatformId = platformId,
            Text = Sanitize(text),
            CreatedAt = GalriBexClock.Now,
            Kind = kind
        });
        // For a notice addressed to this machine, the watermark is raised to id - 1 so that this
        // notice is the next one dequeued, and older unseen local notices are skipped. For
        // example, a watermark of 3 and a new id of 7 give 6. Max keeps the watermark from moving
        // backward.
        if (platformId == GetLocalId())
            _lastSeenRequestNoticeId = Mathf.Max(_lastSeenRequestNoticeId, id - 1);
        MarkDirty();
    }

    /// <summary>Pop the next unseen notice addressed to the local machine.</summary>
    internal static bool TryDequeueLocalRequestNotice(out string text)
        => TryDequeueLocalRequestNotice(out text, out _);

    /// <summary>
    /// Notices are never removed here; only the watermark advances. Each call returns the lowest id
    /// above _lastSeenRequestNoticeId that is addressed to the local id, so every notice is shown
    /// once and in id order.
    /// </summary>
    internal static bool TryDequeueLocalRequestNotice(out string text,
                                                      out MilsimNoticeKind kind)
    {
        text = "";
        kind = MilsimNoticeKind.Denied;
        ulong local = GetLocalId();
        // With no local id, or an empty list, the call reports nothing and leaves text empty with
        // the Denied kind.
        if (local == 0 || _requestNotices.Count == 0) return false;
        MilsimRequestNotice? next = null;
        foreach (MilsimRequestNotice notice in _requestNotices)
        {
            if (notice == null || notice.PlatformId != local ||
                notice.Id <= _lastSeenRequestNoticeId) continue;
            if (next == null || notice.Id < next.Id) next = notice;
        }
        if (next == null) return false;
        _lastSeenRequestNoticeId = next.Id;
        text = next.Text;
        kind = next.Kind;
        return true;
    }

    /// <summary>
    /// This exposes the live marker list rather than a copy, so readers see later additions and
    /// removals.
    /// </summary>
    internal static IReadOnlyList<MilsimMapMarker> MapMarkers => _mapMarkers;

    /// <summary>
    /// A viewer sees markers from their own team or an allied team. An unassigned viewer and a null
    /// marker see nothing.
    /// </summary>
    internal static bool CanSeeMapMarker(MilsimMapMarker? marker, MilsimTeam viewerTeam)
    {
        if (marker == null || viewerTeam == MilsimTeam.Unassigned) return false;
        return marker.Team == viewerTeam || MilsimFactions.AreAllied(marker.Team, viewerTeam);
    }

    /// <summary>Place a marker at the local player's position.</summary>
    internal static bool PlaceMapMarker(MilsimMarkerKind kind, out string result)
    {
        // Fails early when the local position is not yet known; otherwise the explicit-position
        // overload does the work.
        if (!FusionSyncModule.TryGetLocalPosition(out Vector3 position))
        {
            result = "Your position is not available yet";
            return false;
        }
        return PlaceMapMarker(kind, position, out result);
    }

    /// <summary>Place a marker at an explicit world position.</summary>
    internal static bool PlaceMapMarker(MilsimMarkerKind kind, Vector3 position, out string result)
    {
        // The checks in order are: mod enabled, local team assigned, allowed kind, cooldown, then
        // finite coordinates.
        result = "";
        if (!GalriBexRuntime.ModEnabled)
        { result = "GalriBex is switched off"; return false; }
        MilsimTeam team = GetLocalTeam();
        if (team == MilsimTeam.Unassigned)
        { result = "Join a team before placing markers"; return false; }
        // Only these four kinds can be placed, and any other enum value is refused.
        if (kind != MilsimMarkerKind.Enemy &&
            kind != MilsimMarkerKind.Attack &&
            kind != MilsimMarkerKind.Defend &&
            kind != MilsimMarkerKind.Rally)
        { result = "Choose a valid marker type"; return false; }
        if (GalriBexClock.Now < _nextLocalMarkerAt)
        { result = "Marker placed too recently"; return false; }
        if (!IsFiniteMarkerPosition(position))
        { result = "Bad marker position"; return false; }
        // The 3-second cooldown starts before the host/client split, so a client send that then
        // fails the connection check still has to wait it out.
        _nextLocalMarkerAt = GalriBexClock.Now + 3f;
        // A manage-capable machine adds the marker itself. The level name is left null so that
        // AddMapMarkerInternal fills in the local peer's level.
        if (CanManage)
        {
            AddMapMarkerInternal(
                GetLocalPlatformId(),
                GetLocalName(),
                team,
                kind,
                position);
            result = kind.ToString().ToUpperInvariant() + " marker placed";
            return true;
        }
        // A client needs the sync layer to be present, registered and active before it sends.
        if (!FusionSyncCompat.IsAvailable || !FusionSyncCompat.IsRegistered || !FusionSyncCompat.IsNetworkActive())
        { result = "Marker sync is not connected"; return false; }
        // The request carries the local level name so the marker stays bound to its map.
        var invariant = CultureInfo.InvariantCulture;
        string levelName = Sanitize(FusionSyncModule.LocalPeer?.LevelName ?? "");
        // The kind goes in an integer slot. The string holds x, y and z formatted round-trip ("R")
        // in the invariant culture, so '.' is the decimal separator in every locale, joined by
        // U+001F and followed by the level name.
        FusionSyncCompat.SendMilsimRequest(
            (byte)MilsimNetOp.RequestMapMarker,
            0,
            "",
            (int)kind,
            0,
            position.x.ToString("R", invariant) + '\u001F' +
            position.y.ToString("R", invariant) + '\u001F' +
            position.z.ToString("R", invariant) + '\u001F' +
            levelName);
        // Success here only means the request was sent; the marker appears once a host snapshot
        // includes it.
        result = kind.ToString().ToUpperInvariant() + " sent - waiting for host sync";
        return true;
    }

    /// <summary>
    /// Any NaN or infinite axis rejects the position; for example (1, NaN, 2) fails.
    /// </summary>
    private static bool IsFiniteMarkerPosition(Vector3 position)
        => !float.IsNaN(position.x) && !float.IsInfinity(position.x)
        && !float.IsNaN(position.y) && !float.IsInfinity(position.y)
        && !float.IsNaN(position.z) && !float.IsInfinity(position.z);

    /// <summary>
    /// On a manage-capable machine, only markers owned by the local platform id are removed. The
    /// call returns false when there were none, and MarkDirty runs only when something was removed.
    /// </summary>
    internal static bool ClearOwnMapMarkers(out string result)
    {
        if (CanManage)
        {
            ulong localId = GetLocalPlatformId();
            int removed = _mapMarkers.RemoveAll(marker => marker != null && marker.OwnerPlatformId == localId);
            result = removed > 0 ? $"Cleared {removed} marker(s)" : "You have no markers placed";
            if (removed > 0) MarkDirty();
            return removed > 0;
        }
        if (!FusionSyncCompat.IsAvailable || !FusionSyncCompat.IsRegistered || !FusionSyncCompat.IsNetworkActive())
        { result = "Marker sync is not connected"; return false; }
        // A client sends the request with empty arguments; the host decides which markers belong
        // to the sender.
        FusionSyncCompat.SendMilsimRequest(
            (byte)MilsimNetOp.RequestClearMapMarkers, 0, "", 0, 0, "");
        result = "Marker clear requested";
        return true;
    }

    /// <summary>
    /// Markers for the unassigned team are dropped. Each team keeps at most 8 markers. Removing
    /// that team's oldest by CreatedAt makes room, and other teams' markers are never touched.
    /// </summary>
    private static void AddMapMarkerInternal(
        ulong ownerId, string ownerName, MilsimTeam team,
        MilsimMarkerKind kind, Vector3 position,
        string? levelName = null)
    {
        if (team == MilsimTeam.Unassigned) return;
        // Per-team cap — drop that team's oldest marker first.
        int teamMarkers = 0;
        for (int i = 0; i < _mapMarkers.Count; i++)
            if (_mapMarkers[i] != null && _mapMarkers[i].Team == team) teamMarkers++;
        // A team holding 8 markers loses its oldest one, which brings the count to 7, and the Add
        // below brings it back to 8. The break guards against a count with no matching entry.
        while (teamMarkers >= 8)
        {
            int oldest = -1;
            for (int i = 0; i < _mapMarkers.Count; i++)
            {
                var m = _mapMarkers[i];
                if (m == null || m.Team != team) continue;
                if (oldest < 0 || m.CreatedAt < _mapMarkers[oldest].CreatedAt) oldest = i;
            }
            if (oldest < 0) break;
            _mapMarkers.RemoveAt(oldest);
            teamMarkers--;
        }
        // Same wrap-to-1 rule as the request counters.
        int id = _nextMapMarkerId++;
        if (_nextMapMarkerId <= 0) _nextMapMarkerId = 1;
        _mapMarkers.Add(new MilsimMapMarker
        {
            Id = id,
            OwnerPlatformId = ownerId,
            OwnerName = Sanitize(ownerName),
            Team = team,
            Kind = kind,
            X = position.x,
            Y = position.y,
            Z = position.z,
            // Markers are map-bound: record which level this coordinate belongs to.
            LevelName = Sanitize(string.IsNullOrWhiteSpace(levelName)
                ? (FusionSyncModule.LocalPeer?.LevelName ?? "")
                : levelName!),
            CreatedAt = GalriBexClock.Now
        });
        DiagnosticsTelemetry.Event("milsim", "map_marker_placed", "info",
            $"#{id} | {ownerName} | {team.DisplayName()} | {kind}");
        MarkDirty();
    }

    /// <summary>
    /// Only the manage-capable machine expires markers; null entries and markers older than
    /// MapMarkerLifetime are removed.
    /// </summary>
    private static void ExpireStaleMapMarkers()
    {
        if (!CanManage || _mapMarkers.Count == 0) return;
        int removed = _mapMarkers.RemoveAll(marker =>
            marker == null ||
            GalriBexClock.Now - marker.CreatedAt > MapMarkerLifetime);
        if (removed > 0) MarkDirty();
    }

    private static void ExpireStaleVehicleRequests()
    {
        if (!CanManage || _vehicleRequests.Count == 0) return;
        bool changed = false;
        // The loop runs backward so that RemoveAt does not shift entries not yet visited.
        for (int i = _vehicleRequests.Count - 1; i >= 0; i--)
        {
            var request = _vehicleRequests[i];
            if (request == null ||
                GalriBexClock.Now - request.CreatedAt > VehicleRequestLifetime)
            {
                _vehicleRequests.RemoveAt(i);
                changed = true;
                if (request != null)
                {
                    // The requester gets an Info notice explaining the expiry; CanManage is
                    // already true here, so PushRequestNotice accepts it.
                    PushRequestNotice(request.RequesterPlatformId,
                        $"Your {request.VehicleName} request expired - no squad leader approved it. " +
                        "Request again if you still need it.",
                        MilsimNoticeKind.Info);
                    DiagnosticsTelemetry.Event("milsim", "vehicle_request_expired", "info",
                        $"#{request.Id} | {request.RequesterName} | {request.Team.DisplayName()} | {request.VehicleName}");
                }
            }
        }
        if (changed) MarkDirty();
    }

    /// <summary>
    /// Applies the same age rule as PushRequestNotice, and compares counts so that MarkDirty runs
    /// only when something was actually removed.
    /// </summary>
    private static void PruneRequestNotices()
    {
        if (!CanManage || _requestNotices.Count == 0) return;
        int before = _requestNotices.Count;
        _requestNotices.RemoveAll(notice =>
            notice == null || GalriBexClock.Now - notice.CreatedAt > RequestNoticeLifetime);
        if (_requestNotices.Count != before) MarkDirty();
    }

    /// <summary>
    /// Integers that are not defined members map to Unassigned instead of producing an undefined
    /// team value.
    /// </summary>
    private static MilsimTeam ParseTeamValue(int value)
        => Enum.IsDefined(typeof(MilsimTeam), value) ? (MilsimTeam)value : MilsimTeam.Unassigned;

    /// <summary>
    /// Resets every session and queue field, and also clears state kept between matches: locked
    /// teams, build peer ids and the inactive-session flag. Ready flags are cleared while team
    /// entries are kept.
    /// </summary>
    internal static void OnNetworkLost()
    {
        ResetDeploymentSetupRuntime();
        MatchRecordModule.OnMatchEnded("network_lost");
        MilsimLoadouts.OnNetworkLost();
        MilsimAvatarWhitelist.OnNetworkLost();
        MilsimBoneMenuPolicy.OnNetworkLost();
        MilsimHostAccessModule.ClearSession("network_lost");
        ClearSpawnProtectionRuntime("network_lost");
        ClearGameOver();
        SessionActive = false;
        SessionMatchId = "";
        _respawnWaveAnchor = -1f;
        _pendingLoadoutAt = -1f;
        _pendingMatchDeploymentAt = -1f;
        _pendingFreshDeploymentLoadoutAt = -1f;
        _pendingFreshDeploymentLoadoutDeadline = -1f;
        _hasLastDeploymentDestination = false;
        _lateJoinDeployAt = -1f;
        _lateJoinDeployDeadline = -1f;
        _lateJoinDeployRequestSent = false;
        _nextLateJoinDeployRequestAt = -1f;
        ClearLocalIntents();
        LateJoinPending = false;
        DeactivateLateJoinHold("network_lost");
        _hostLateJoiners.Clear();
        _vehicleRequests.Clear();
        _nextVehicleRequestId = 1;
        _mapMarkers.Clear();
        _teamJoinRequests.Clear();
        _nextTeamJoinRequestId = 1;
        _lockedTeams.Clear();
        _currentBuildPeerIds.Clear();
        foreach (var entry in _teams.Values) entry.IsReady = false;
        _observedInactiveRemoteSession = false;
        // Clearing the cached payload means the first snapshot after reconnecting is applied even
        // if it matches the last one.
        _lastAppliedPayload = null;
        ReturnLocalPlayerToMapSpawn("network_lost");
        ResetSessionRuntime("network_lost", false);
        // The local medical, weapon, recoil and stamina rules are restored once, and only if a
        // session had applied them.
        if (!_sessionMedicalRulesApplied) return;
        _sessionMedicalRulesApplied = false;
        MedicalModule.RestoreLocalMedicalRules();
        WeaponNormalizerModule.RestoreLocalRule();
        RecoilDynamicsModule.RestoreLocalRule();
        ArmsStaminaModule.RestoreLocalRule();
    }

    /// <summary>
    /// The match record is closed even when no session is active. Everything after the
    /// SessionActive check runs only for a live session, and locked teams are kept.
    /// </summary>
    internal static void StopSessionForLifecycle(string reason, string outcome)
    {
        MatchRecordModule.OnMatchEnded(outcome);
        if (!SessionActive) return;
        SessionActive = false;
        SessionMatchId = "";
        ClearGameOver();
        ClearSpawnProtectionRuntime(reason);
        _respawnWaveAnchor = -1f;
        _pendingLoadoutAt = -1f;
        _pendingMatchDeploymentAt = -1f;
        _pendingMatchDeploymentDeadline = -1f;
        _pendingFreshDeploymentLoadoutAt = -1f;
        _pendingFreshDeploymentLoadoutDeadline = -1f;
        _hasLastDeploymentDestination = false;
        _lateJoinDeployAt = -1f;
        _lateJoinDeployDeadline = -1f;
        _lateJoinDeployRequestSent = false;
        _nextLateJoinDeployRequestAt = -1f;
        LateJoinPending = false;
        DeactivateLateJoinHold(reason);
        ClearLocalIntents();
        _hostLateJoiners.Clear();
        _vehicleRequests.Clear();
        _nextVehicleRequestId = 1;
        _mapMarkers.Clear();
        _teamJoinRequests.Clear();
        _nextTeamJoinRequestId = 1;
        foreach (var entry in _teams.Values) entry.IsReady = false;
        ResetRespawnTokens();
        // Only the exact reasons "level_changed" and "level_rebuilt" count as a map transition for
        // ResetSessionRuntime.
        bool mapTransition =
            string.Equals(reason, "level_changed", StringComparison.Ordinal) ||
            string.Equals(reason, "level_rebuilt", StringComparison.Ordinal);
        ResetSessionRuntime(reason, mapTransition);
        DiagnosticsTelemetry.Event("milsim", "game_stopped_by_lifecycle", "info",
            $"{reason} | outcome {outcome}");
        if (CanManage) MarkDirty();
        if (!_sessionMedicalRulesApplied) return;
        _sessionMedicalRulesApplied = false;
        MedicalModule.RestoreLocalMedicalRules();
        WeaponNormalizerModule.RestoreLocalRule();
        RecoilDynamicsModule.RestoreLocalRule();
        ArmsStaminaModule.RestoreLocalRule();
    }

    /// <summary>
    /// Runs only on non-manage machines with the mod enabled. A host name longer than 128
    /// characters is refused before parsing, which is why rejectReason starts as "HOST_NAME_SIZE".
    /// </summary>
    internal static bool ApplyRemoteState(string? hostName, string? payload)
    {
        if (!GalriBexRuntime.ModEnabled) return false;
        if (CanManage) return false;
        string rejectReason = "HOST_NAME_SIZE";
        if (hostName?.Length > 128 || !TryParseSnapshot(payload, out DetachedSnapshot snapshot, out rejectReason))
        {
            // Rejection warnings are limited to one every 5 seconds so that a stream of bad
            // snapshots does not flood the log.
            if (GalriBexClock.Now >= _nextSnapshotRejection)
            {
                _nextSnapshotRejection = GalriBexClock.Now + 5f;
                MelonLogger.Warning("[Milsim] Rejected host snapshot: " + rejectReason +
                    ". Match status and teams are waiting for a valid host update.");
                DiagnosticsTelemetry.Event("milsim", "remote_state_rejected", "warning", rejectReason);
            }
            return false;
        }
        // An identical payload string is treated as already applied and is not committed again.
        if (payload == _lastAppliedPayload) return true;
        try
        {
            DiagnosticsTelemetry.Event("milsim", "remote_state_received", "info",
                $"host {HostName} | payload {payload?.Length ?? 0} chars");
            // These values are captured before Commit replaces session state, so the start, stop
            // and match-change transitions can be detected afterward.
            bool wasActive = SessionActive;
            string previousMatchId = SessionMatchId;
            bool lateJoinRequestSent = _lateJoinDeployRequestSent;
            snapshot.Commit();
            // Terrain cloth damage is cleared when a session starts or its match id changes; the
            // round resets below also cover a stop.
            if (SessionActive && (!wasActive || previousMatchId != SessionMatchId))
                WarTerrainCloth.ClearDamage();
            if (wasActive != SessionActive || previousMatchId != SessionMatchId)
            {
                WarTerrainVfx.ResetRound();
                WarTerrainTrees.ResetRound();
                WarTerrainWalls.ResetRound();
                PlatformRegistry.ResetRound();
            }
            HostName = hostName ?? "";
            _lastAppliedPayload = payload;
            // StateVersion goes up once for each snapshot that is actually committed.
            StateVersion++;
            DiagnosticsTelemetry.Event("milsim", "remote_state_applied", "info",
                $"host {HostName} | active {SessionActive} | teams {_teams.Count} | points {_points.Count} | respawns {_respawns.Count} | rules {FormatSyncedRules()}");
            if (!wasActive && SessionActive) MatchRecordModule.OnMatchStarted();
            else if (wasActive && !SessionActive) MatchRecordModule.OnMatchEnded(GameOverActive ? "game_over" : "stopped");
            // The host has dropped the local player from the late-join hold list: deploy now.
            if (lateJoinRequestSent && SessionActive && LateJoinPending &&
                !_hostLateJoiners.Contains(GetLocalId()))
            {
                _lateJoinDeployAt = GalriBexClock.Now;
                _lateJoinDeployDeadline = GalriBexClock.Now + 5f;
                DiagnosticsTelemetry.Event("milsim", "late_join_deploy_confirmed", "info",
                    "Host removed local player from the late-join hold list");
            }

            // This flag is true when a session becomes active without this client ever having seen
            // it inactive since the flag was last cleared, for example a reconnect into a running
            // match.
            bool reconnectedDeployed = !wasActive && SessionActive && !_observedInactiveRemoteSession;
            if (!SessionActive)
            {
                ClearSpawnProtectionRuntime("remote_game_stopped");
                // This flag is set whenever an inactive snapshot arrives, and OnNetworkLost clears
                // it.
                _observedInactiveRemoteSession = true;
                LateJoinPending = false;
                _lateJoinDeployAt = -1f;
                _lateJoinDeployDeadline = -1f;
                _lateJoinDeployRequestSent = false;
                _nextLateJoinDeployRequestAt = -1f;
                _pendingMatchDeploymentAt = -1f;
                _pendingFreshDeploymentLoadoutAt = -1f;
                _pendingFreshDeploymentLoadoutDeadline = -1f;
                _hasLastDeploymentDestination = false;
                DeactivateLateJoinHold("remote_game_stopped");
                MedicalSupplyInventory.Clear();
                // Only a session this client saw running sends it back to the map spawn.
                if (wasActive)
                {
                    ReturnLocalPlayerToMapSpawn("remote_game_stopped");
                    ResetSessionRuntime("remote_game_stopped", false);
                }
            }
            // At match start, late-join onboarding takes priority. Next, a reconnecting player
            // keeps their deployed state; otherwise normal match deployment begins.
            if (!wasActive && SessionActive)
            {
                _respawnWaveAnchor = GalriBexClock.Now;
                if (LocalNeedsLateJoinOnboarding(out string onboardingReason))
                    BeginLateJoinOnboarding(onboardingReason);
                else if (reconnectedDeployed)
                {
                    LateJoinPending = false;
                    DeactivateLateJoinHold("deployed_reconnect_preserved");
                    MilsimAvatarWhitelist.EnforceNow("deployed_reconnect");
                    DiagnosticsTelemetry.Event("milsim", "deployed_reconnect_preserved", "info",
                        "Host snapshot preserved local deployed state; skipped late-join staging");
                }
                else
                {
                    MilsimAvatarWhitelist.EnforceNow("game_start");
                    BeginMatchDeployment(false);
                }
            }
        }
        catch (System.Exception ex)
        {
            // The failure is logged and false is returned. If the throw came before
            // _lastAppliedPayload was set, the same payload is not skipped next time.
            DiagnosticLog.Failure(
                "Match",
                "state.apply_remote",
                "MATCH_REMOTE_STATE_FAILED",
                $"sessionActive={SessionActive} retry=next_snapshot",
                ex);
            DiagnosticsTelemetry.Event("milsim", "remote_state_failed", "warning", ex.Message);
            return false;
        }
        return true;
    }
}
