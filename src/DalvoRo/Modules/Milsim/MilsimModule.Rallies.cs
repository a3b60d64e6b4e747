/*
 * Handles rally respawn points and local spawn protection. Shots from a gun held in a local hand
 * are tagged with a random token, so that a later impact on an enemy rally can be reported as
 * damage. Rally spawning is a reserve-then-finish handshake keyed by a random request token. A
 * managing peer applies it directly; any other peer sends it as a Fusion sync request. Spawn
 * protection is queued at respawn and activated once the player is alive, or after an 8-second
 * fallback. It ends on timer expiry, on a weapon shot or on moving more than 6 m horizontally.
 * Static fields shared across per-update and event callbacks carry all of this state.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using Il2CppInterop.Runtime.Injection;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using GalriBex.UI.Core;
using BoneLib;
using HarmonyLib;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Only roster entries whose team equals the rally's own team are notified; allied teams are
    /// not.
    /// </summary>
    private static void NotifyRallyDestroyed(MilsimRespawnPoint rally)
    {
        foreach (var receiver in _teams.Values.Where(t => t.Team == rally.Team))
            PushRequestNotice(receiver.PlatformId, "Rally destroyed", MilsimNoticeKind.Info);
    }
    /// <summary>
    /// Held accepts the attached object being inside the gun's hierarchy or containing it, so
    /// either hand may grip any child part. Expired entries are purged before the cap check. The
    /// 512 cap means that once the table is full, new shots go untracked until older ones pass
    /// their 10-second expiry.
    /// </summary>
    internal static void RegisterRallyProjectile(Projectile projectile, Transform emitting)
    {
        if (!GalriBexRuntime.ModEnabled || !SessionActive || !projectile || !emitting) return;
        var gun = emitting.GetComponentInParent<Gun>();
        bool Held(Hand hand) => hand && hand.m_CurrentAttachedGO &&
            (hand.m_CurrentAttachedGO.transform.IsChildOf(gun.transform) || gun.transform.IsChildOf(hand.m_CurrentAttachedGO.transform));
        var rig = Player.PhysicsRig;
        if (!gun || !rig || (!Held(rig.leftHand) && !Held(rig.rightHand))) return;
        foreach (var stale in RallyShots.Where(p => p.Value.Expires < GalriBexClock.Now).ToArray()) RallyShots.Remove(stale.Key);
        if (RallyShots.Count >= 512) return;
        RallyShots[projectile.GetInstanceID()] =
            new Shot { Token = RandomNumberGenerator.GetInt32(1, int.MaxValue), Expires = GalriBexClock.Now + 10f };
    }
    /// <summary>
    /// Projectiles never registered, or registered more than 10 seconds ago, are ignored.
    /// RallyAtContact returns 0 when nothing rally-related was hit. The registration token travels
    /// with the damage, through request code 35 on non-managing peers.
    /// </summary>
    internal static void CheckRallyImpact(Projectile projectile)
    {
        if (!SessionActive || !projectile || projectile._attack == null ||
            !RallyShots.TryGetValue(projectile.GetInstanceID(), out var shot) || shot.Expires < GalriBexClock.Now) return;
        int id = MilsimSpawnCrates.RallyAtContact(projectile._attack.origin); if (id == 0) return;
        if (CanManage) ApplyRallyDamage(GetLocalId(), id, shot.Token);
        else FusionSyncCompat.SendMilsimRequest(35, GetLocalId(), "", id, shot.Token, SessionMatchId);
    }
    /// <summary>
    /// True only while PrepareRallySpawn is waiting, under 4 seconds, for the manager to confirm a
    /// reservation.
    /// </summary>
    internal static bool RallyPlacementPending { get; private set; }
    /// <summary>
    /// With retainWreck the point stays in _respawns, disabled for 120 seconds. Otherwise it is
    /// removed, and a rally that was not in the list returns before the team's removal time is
    /// stamped or state is marked dirty.
    /// </summary>
    private static void RemoveTeamRally(MilsimRespawnPoint rally, bool retainWreck = false)
    {
        rally.RallyState = RallyDamageState.Destroyed; rally.RallyReservations.Clear();
        if (retainWreck) rally.DisabledUntil = GalriBexClock.Now + 120f;
        else if (!_respawns.Remove(rally)) return;
        _rallyRemovedAt[rally.Team] = GalriBexClock.Now;
        MarkDirty();
    }
    /// <summary>
    /// Drops local rally bookkeeping without notifying the manager, unlike FinishRallySpawn.
    /// </summary>
    private static void ResetRallySpawns()
    { _localRallyRequest = _localRallySpawn = 0; _rallySkipUntil = 0f; RallyPlacementPending = false; }
    /// <summary>
    /// A local request still unresolved after 8 seconds is released as unused (operation 2). The
    /// managing side then sweeps every 0.5 seconds. It treats reservations held by players who are
    /// neither local nor a peer seen within PeerTimeout as used (operation 1), so an absent
    /// player's slot is consumed rather than left blocked. The ToArray copies are needed because
    /// ApplyRallySpawn can clear reservations or remove the rally while the loops run.
    /// </summary>
    private static void UpdateRallyRequestTimeout()
    {
        UpdateDeploymentCompletions();
        if (_localRallyRequest != 0 && GalriBexClock.Now - _rallyRequestAt > 8f) FinishRallySpawn(false);
        if (!CanManage || !SessionActive || GalriBexClock.Now < _nextRallyReservationSweep) return;
        _nextRallyReservationSweep = GalriBexClock.Now + 0.5f;
        foreach (var spawn in _respawns.Where(s => s.IsRally).ToArray())
        {
            var reservations = spawn.RallyReservations.ToArray();
            for (int i = 0; i < reservations.Length; i++) {
                var reservation = reservations[i];
                if (reservation.Key != GetLocalId() && !FusionSyncModule.Peers.Any(p => p.PlatformId == reservation.Key &&
                    GalriBexClock.Now - p.LastSeenTime <= FusionSyncModule.PeerTimeout))
                    ApplyRallySpawn(reservation.Key, spawn.Id, reservation.Value, 1);
            }
        }
    }
    /// <summary>
    /// Operation 0 reserves, 1 finishes as used and 2 finishes as unused. Request code 33 carries
    /// the spawn id in the ulong player field.
    /// </summary>
    private static void RequestRallySpawn(int spawn, int request, int operation)
    {
        if (CanManage) ApplyRallySpawn(GetLocalId(), spawn, request, operation);
        else FusionSyncCompat.SendMilsimRequest(33, (ulong)spawn, "", request, operation, _currentScene);
    }
    /// <summary>
    /// Authoritative handler; non-positive tokens and rallies outside the current scene are
    /// ignored. A reservation needs an active allied rally and no game over. The team must be
    /// active, the requester must not need onboarding and no threat may be within 4 units. A remote
    /// requester must also be a recently seen peer with a position in this scene and access
    /// allowed. HasSeen drops a repeated token. The player's reservation on every rally is removed
    /// first, so each player holds at most one. Finishing removes the rally once Finish succeeds
    /// and no spawns remain.
    /// </summary>
    private static void ApplyRallySpawn(ulong player, int id, int request, int operation)
    {
        if (!SessionActive || request <= 0) return;
        var rally = GetRespawn(id); if (rally is not { IsRally: true } || rally.LevelName != _currentScene) return;
        if (operation == 0)
        {
            if (rally.RallyState != RallyDamageState.Active || !MilsimFactions.AreAllied(GetTeam(player), rally.Team)
                || GameOverActive || !MilsimFactions.IsActive(rally.Team) || RequesterNeedsOnboarding(player)
                || IsSpawnThreatenedForTeam(rally, rally.Team, 0, 4f)) return;
            if (player != GetLocalId() && !FusionSyncModule.Peers.Any(p => p.PlatformId == player && p.HasPosition &&
                p.LevelName == _currentScene && p.AccessAllowed && GalriBexClock.Now - p.LastSeenTime <= FusionSyncModule.PeerTimeout)) return;
            if (rally.RallyBudget.HasSeen(player, request)) return;
            foreach (var spawn in _respawns.Where(s => s.IsRally)) spawn.RallyReservations.Remove(player);
            if (!rally.RallyBudget.Reserve(player, request)) PushRequestNotice(player, "Rally spawn slots are in use", MilsimNoticeKind.Warning);
        }
        else if ((operation == 1 || operation == 2) && rally.RallyBudget.Finish(player, request, operation == 1) && rally.RallySpawnsRemaining <= 0)
        {
            RemoveTeamRally(rally);
            foreach (var receiver in _teams.Values.Where(t => t.Team == rally.Team))
                PushRequestNotice(receiver.PlatformId, "Rally exhausted — ready again in 180s", MilsimNoticeKind.Info);
        }
        MarkDirty();
    }
    /// <summary>
    /// Returns true when spawning may proceed: either the spawn is not a rally, after any rally
    /// request is released, or the manager's reservation matches the local token. A changed target
    /// or missing token releases the old request and sends a fresh reservation. Example: requested
    /// at t=10, no reservation by t=13 gives pending; at t=14.1 the request is released and rallies
    /// are skipped until t=19.1.
    /// </summary>
    private static bool PrepareRallySpawn(MilsimRespawnPoint spawn)
    {
        RallyPlacementPending = false; if (spawn == null || !spawn.IsRally) { FinishRallySpawn(false); return true; }
        if (spawn.RallyState != RallyDamageState.Active || GetRespawn(spawn.Id) == null || !MilsimFactions.AreAllied(spawn.Team, GetLocalTeam()) || !SessionActive || GameOverActive || spawn.RallySpawnsRemaining <= 0 || IsSpawnThreatened(spawn) || GalriBexClock.Now < _rallySkipUntil) return false;
        if (_localRallySpawn != spawn.Id || _localRallyRequest == 0)
        {
            FinishRallySpawn(false); _localRallySpawn = spawn.Id;
            _localRallyRequest = RandomNumberGenerator.GetInt32(1, int.MaxValue); _rallyRequestAt = GalriBexClock.Now;
            RequestRallySpawn(spawn.Id, _localRallyRequest, 0);
        }
        // Matching the token ensures a reservation left from an earlier request for this player
        // does not count.
        if (spawn.RallyReservations.TryGetValue(GetLocalId(), out int reserved) && reserved == _localRallyRequest) return true;
        if (GalriBexClock.Now - _rallyRequestAt < 4f) { RallyPlacementPending = true; return false; }
        FinishRallySpawn(false); _rallySkipUntil = GalriBexClock.Now + 5f; return false;
    }
    /// <summary>
    /// The send happens only when a request exists, but local state and the pending flag are
    /// cleared either way.
    /// </summary>
    private static void FinishRallySpawn(bool used)
    {
        if (_localRallyRequest != 0) RequestRallySpawn(_localRallySpawn, _localRallyRequest, used ? 1 : 2);
        _localRallyRequest = _localRallySpawn = 0; RallyPlacementPending = false;
    }
    /// <summary>
    /// Pairs are written as player:token with invariant culture, for example entries 7→42 and 9→5
    /// give "7:42,9:5".
    /// </summary>
    private static string EncodeRallyReservations(MilsimRespawnPoint spawn)
        => string.Join(",", spawn.RallyReservations.Select(p => p.Key.ToString(CultureInfo.InvariantCulture) + ":" + p.Value.ToString(CultureInfo.InvariantCulture)));
    /// <summary>
    /// Only the first 10 comma-separated entries are read. Entries that lack exactly one colon,
    /// fail to parse or have a non-positive token are skipped, and a repeated player keeps its last
    /// token. An empty string yields an empty dictionary.
    /// </summary>
    private static Dictionary<ulong, int> DecodeRallyReservations(string text)
    {
        var result = new Dictionary<ulong, int>();
        foreach (string entry in text.Split(',').Take(10)) {
            var parts = entry.Split(':');
            if (parts.Length == 2 && ulong.TryParse(parts[0], out ulong player) && int.TryParse(parts[1], out int request) && request > 0) result[player] = request;
        }
        return result;
    }
    /// <summary>
    /// False means the assignment is not kept (null entry or inactive team). Otherwise the team is
    /// kept, but the loadout and ready flag are cleared when the kit is unavailable, has no items
    /// or is not permitted.
    /// </summary>
    private static bool PreserveReadyRoomAssignment(MilsimRosterEntry entry)
    {
        if (entry == null || !MilsimFactions.IsActive(entry.Team)) return false;
        if (!MilsimLoadouts.IsPresetAvailable(entry.LoadoutName, entry.Team) || MilsimLoadouts.GetPresetItemCount(entry.LoadoutName, entry.Team) <= 0
            || !CanUseLoadout(entry.PlatformId, entry.Team, entry.LoadoutName, out _))
        { entry.LoadoutName = ""; entry.IsReady = false; }
        return true;
    }
    /// <summary>
    /// Builds the ready-room view from local state. Negative timers mean nothing is pending, and a
    /// zero finish token means no finish is in flight. Outside a session the view is relevant only
    /// while the player is not down and a match is being set up. Reason prefers the downed message,
    /// then any deployment failure, then the readiness text during a session.
    /// </summary>
    internal static ReadyRoomState ReadReadyRoomState()
    {
        ulong id = GetLocalId(); var team = GetTeam(id); string kit = GetLoadout(id);
        var medical = MedicalModule.LocalProfile.State;
        bool down = medical is MedicalState.Incapacitated or MedicalState.Dead or MedicalState.Respawning;
        bool pending = _hasLocalTeamIntent || _hasLocalLoadoutIntent || _hasLocalReadyIntent;
        bool deployable = GetSelectedDeploymentReadiness(out string readiness);
        bool confirmed = SessionActive && !LateJoinPending && !IsLocalStaged && _hasLastDeploymentDestination && _pendingMatchDeploymentAt < 0f
            && _lateJoinDeployAt < 0f && _finishToken == 0 && IsLocalDeployed;
        return new ReadyRoomState
        {
            Enabled = GalriBexRuntime.ModEnabled && !GameOverActive,
            Relevant = SessionActive ? IsLocalStaged || LateJoinPending || _pendingMatchDeploymentAt >= 0f || _finishToken > 0 : !down && IsMatchBeingSetUp(),
            Live = SessionActive,
            Onboarding = IsLocalStaged || LateJoinPending,
            Confirmed = confirmed,
            HasTeam = team != default && MilsimFactions.IsActive(team),
            HasKit = MilsimLoadouts.IsPresetAvailable(kit, team) && MilsimLoadouts.GetPresetItemCount(kit, team) > 0 && CanUseLoadout(id, team, kit, out _),
            Ready = IsReady(id),
            Pending = pending,
            Approval = _teamJoinRequests.Any(r => r.RequesterPlatformId == id),
            Countdown = LateJoinCountdownActive,
            Deploying = _lateJoinDeployAt >= 0f || _pendingMatchDeploymentAt >= 0f || _finishToken > 0,
            CanDeploy = deployable && !down,
            RecoveryRequired = SessionActive && !string.IsNullOrEmpty(_localDeploymentFailure),
            Reason = down ? "Waiting for respawn or recovery"
                : !string.IsNullOrEmpty(_localDeploymentFailure) ? _localDeploymentFailure
                : SessionActive ? readiness : "Choose team, loadout, then Ready"
        };
    }
    internal static MilsimTeam ReadyRoomTeam => GetTeam(GetLocalId());
    internal static string ReadyRoomKit => GetLoadout(GetLocalId());
    /// <summary>
    /// The third argument is true for non-managing peers.
    /// </summary>
    internal static bool ReadyRoomTeamAvailable(MilsimTeam team, out string reason)
        => CanJoinTeamSlot(GetLocalId(), team, !CanManage, out reason);
    /// <summary>
    /// Returns the local player's notice with the highest Id, or null when there is none.
    /// </summary>
    internal static MilsimRequestNotice ReadyRoomNotice
        => _requestNotices.Where(n => n != null && n.PlatformId == GetLocalId()).OrderByDescending(n => n.Id).FirstOrDefault();
    /// <summary>
    /// Parsing happens in two stages, wire format then record content. Only the four listed
    /// exception types become the DETACHED_RECORD_INVALID rejection; any other exception
    /// propagates.
    /// </summary>
    private static bool TryParseSnapshot(string payload, out DetachedSnapshot snapshot, out string rejection)
    {
        snapshot = null;
        if (!SnapshotWire.TryParse(payload, out var wire, out rejection)) return false;
        try { var parsed = new DetachedSnapshot(); parsed.Parse(wire); snapshot = parsed; return true; }
        catch (Exception ex) when (ex is FormatException or JsonException or ArgumentException or InvalidOperationException)
        { rejection = "DETACHED_RECORD_INVALID"; return false; }
    }
    /// <summary>
    /// An end time of -1 marks protection as off, so the future-time check also covers the reset
    /// state.
    /// </summary>
    internal static bool LocalSpawnProtectionActive =>
        GalriBexRuntime.ModEnabled && SessionActive && MilsimRules.SpawnProtectionSeconds > 0f && _spawnProtectionEndsAt > GalriBexClock.Now;
    /// <summary>
    /// Applies only before a session starts and while networking is active.
    /// </summary>
    internal static bool PregameDamageImmunityActive =>
        GalriBexRuntime.ModEnabled && MilsimRules.PregameDamageImmunity && !SessionActive && FusionSyncModule.NetworkActive;
    /// <summary>
    /// Staged players are immune as well, even without active spawn protection.
    /// </summary>
    internal static bool LocalDamageImmunityActive => LocalSpawnProtectionActive || PregameDamageImmunityActive || IsLocalStaged;
    internal static float LocalSpawnProtectionRemaining =>
        LocalSpawnProtectionActive ? Mathf.Max(0f, _spawnProtectionEndsAt - GalriBexClock.Now) : 0f;
    internal static bool SpawnZoneWarningActive =>
        GalriBexRuntime.ModEnabled && SessionActive && MilsimRules.SpawnExclusionRadius > 0f && _localSpawnZoneEnteredAt >= 0f;
    /// <summary>
    /// Counts down the trespass grace from zone entry; for example, 10 seconds of grace entered 3
    /// seconds ago gives 7, clamped at 0.
    /// </summary>
    internal static float SpawnZoneWarningRemaining =>
        SpawnZoneWarningActive ? Mathf.Max(0f, MilsimRules.SpawnTrespassGraceSeconds - (GalriBexClock.Now - _localSpawnZoneEnteredAt)) : 0f;
    /// <summary>
    /// Falls back to a generic label when the zone has no usable name.
    /// </summary>
    internal static string SpawnZoneWarningName => string.IsNullOrWhiteSpace(_localSpawnZoneName) ? "ENEMY SPAWN" : _localSpawnZoneName;
    /// <summary>
    /// Switching to singleplayer unfreezes players, clears host access and stops the session before
    /// clearing protection state.
    /// </summary>
    internal static void OnRuntimeSettingsChanged()
    {
        if (!GalriBexRuntime.ModEnabled) ClearSpawnProtectionRuntime("runtime_disabled");
        if (!GalriBexRuntime.IsSingleplayerMode) return;
        MilsimRules.PlayersFrozen = false;
        MilsimHostAccessModule.ClearSession("singleplayer_mode");
        StopSessionForLifecycle("singleplayer_mode", "singleplayer_mode");
        ClearSpawnProtectionRuntime("singleplayer_mode");
    }
    /// <summary>
    /// Runs each update. Both expiry and the host setting 0 seconds end protection, and
    /// EndSpawnProtection logs only if it was active. Host zone enforcement is throttled to once
    /// per 0.2 seconds and runs only on the managing side.
    /// </summary>
    private static void UpdateSpawnProtectionSystem()
    {
        if (!GalriBexRuntime.ModEnabled || !SessionActive) { ClearSpawnProtectionRuntime("inactive"); return; }
        if (_spawnProtectionEndsAt >= 0f && GalriBexClock.Now >= _spawnProtectionEndsAt) EndSpawnProtection("timer expired");
        if (MilsimRules.SpawnProtectionSeconds <= 0f) EndSpawnProtection("disabled by host");
        TryCompleteQueuedSpawnProtection();
        UpdateSpawnProtectionTravelLimit();
        UpdateLocalSpawnZoneWarning();
        if (!CanManage || GalriBexClock.Now < _nextSpawnZoneUpdateAt) return;
        _nextSpawnZoneUpdateAt = GalriBexClock.Now + 0.2f;
        UpdateHostSpawnZoneEnforcement();
    }
    /// <summary>
    /// Ends any current protection so the new spawn gets a full timer. Clearing the deployment
    /// destination forces the origin to be recorded afresh.
    /// </summary>
    private static void QueueSpawnProtectionForRespawn()
    {
        if (!SessionActive || _spawnProtectionQueuedForRespawn) return;
        if (LocalSpawnProtectionActive) EndSpawnProtection("new respawn started");
        _spawnProtectionQueuedForRespawn = true; _spawnProtectionQueuedAt = GalriBexClock.Now;
        _hasLastDeploymentDestination = false;
    }
    /// <summary>
    /// With medical enabled, activation waits until the player is alive unless the fallback is
    /// allowed.
    /// </summary>
    private static void CompleteQueuedSpawnProtection(string reason, bool allowNonAliveFallback = false)
    {
        if (!_spawnProtectionQueuedForRespawn) return;
        if (MedicalModule.Enabled && MedicalModule.LocalProfile.State != MedicalState.Alive && !allowNonAliveFallback) return;
        _spawnProtectionQueuedForRespawn = false; _spawnProtectionQueuedAt = -1f;
        ActivateSpawnProtection(reason);
    }
    /// <summary>
    /// Logs only when something was actually queued.
    /// </summary>
    private static void CancelQueuedSpawnProtection(string reason)
    {
        if (!_spawnProtectionQueuedForRespawn) return;
        _spawnProtectionQueuedForRespawn = false; _spawnProtectionQueuedAt = -1f;
        DiagnosticsTelemetry.Event("milsim", "spawn_protection_queue_cancelled", "warning", reason ?? "lifecycle aborted");
    }
    /// <summary>
    /// Moving the origin to the teleport destination makes the 6 m limit measure from where the
    /// player landed.
    /// </summary>
    private static void OnAutomaticRespawnTeleportCompleted()
    {
        if (LocalSpawnProtectionActive && _hasLastDeploymentDestination)
        { _spawnProtectionOrigin = _lastDeploymentDestination; _hasSpawnProtectionOrigin = true; }
        CompleteQueuedSpawnProtection("team_respawn");
    }
    /// <summary>
    /// Waits at least 0.1 seconds and until the lifecycle phase is back at its default. After 8
    /// seconds any state other than dead or respawning activates protection; for example, an
    /// incapacitated player at 8.2 seconds gets it.
    /// </summary>
    private static void TryCompleteQueuedSpawnProtection()
    {
        if (!_spawnProtectionQueuedForRespawn) return;
        float waited = Mathf.Max(0f, GalriBexClock.Now - _spawnProtectionQueuedAt);
        if (PlayerLifecycleModule.Phase != default || waited < 0.1f) return;
        var state = MedicalModule.LocalProfile.State;
        bool alive = !MedicalModule.Enabled || state == MedicalState.Alive;
        bool fallback = waited >= 8f && state != MedicalState.Dead && state != MedicalState.Respawning;
        if (alive || fallback) CompleteQueuedSpawnProtection("respawn_ready", fallback);
    }
    /// <summary>
    /// Duration is clamped to 0–300 seconds, so 500 becomes 300. The origin is the last deployment
    /// destination, else the current feet position. With neither, no origin is set and the travel
    /// limit is skipped. Health is restored when protection starts.
    /// </summary>
    private static void ActivateSpawnProtection(string reason)
    {
        _spawnProtectionQueuedForRespawn = false; _spawnProtectionQueuedAt = -1f; _blockedSpawnDamageCount = 0;
        float duration = Mathf.Clamp(MilsimRules.SpawnProtectionSeconds, 0f, 300f);
        if (!SessionActive || duration <= 0f)
        { _spawnProtectionEndsAt = _spawnProtectionStartedAt = -1f; _hasSpawnProtectionOrigin = false; return; }
        if (_hasLastDeploymentDestination) { _spawnProtectionOrigin = _lastDeploymentDestination; _hasSpawnProtectionOrigin = true; }
        else _hasSpawnProtectionOrigin = TryGetLocalFeetPosition(out _spawnProtectionOrigin);
        _spawnProtectionStartedAt = GalriBexClock.Now; _spawnProtectionEndsAt = GalriBexClock.Now + duration;
        RestoreLocalHealth();
        DiagnosticsTelemetry.Event("milsim", "spawn_protection_started", "info", $"{reason} | {duration:0.##}s | team {GetLocalTeam().DisplayName()}");
    }
    private static void EndSpawnProtection(string reason)
    {
        // The blocked count is read before the reset so the log reports it.
        bool wasActive = _spawnProtectionEndsAt >= 0f; int blocked = _blockedSpawnDamageCount;
        _spawnProtectionEndsAt = _spawnProtectionStartedAt = -1f; _hasSpawnProtectionOrigin = false;
        if (wasActive) DiagnosticsTelemetry.Event("milsim", "spawn_protection_ended", "info", $"{reason} | blocked {blocked} damage event(s)");
    }
    /// <summary>
    /// Skips the first 0.25 seconds and compares horizontal distance only. 36 is 6 squared; for
    /// example, dx 4 and dz 5 give 41, which ends protection.
    /// </summary>
    private static void UpdateSpawnProtectionTravelLimit()
    {
        if (!LocalSpawnProtectionActive || !_hasSpawnProtectionOrigin || GalriBexClock.Now - _spawnProtectionStartedAt < 0.25f
            || !TryGetLocalFeetPosition(out Vector3 feet)) return;
        float dx = feet.x - _spawnProtectionOrigin.x, dz = feet.z - _spawnProtectionOrigin.z;
        if (dx * dx + dz * dz > 36f) EndSpawnProtection("left 6m deployment area");
    }
    /// <summary>
    /// Resets protection, queue, zone-warning and violation state. Skipping the log for "inactive"
    /// avoids a log entry on every update, since UpdateSpawnProtectionSystem calls this each frame
    /// outside a session.
    /// </summary>
    private static void ClearSpawnProtectionRuntime(string reason)
    {
        bool hadState = _spawnProtectionEndsAt >= 0f || _spawnProtectionQueuedForRespawn || _localSpawnZoneEnteredAt >= 0f || SpawnZoneViolations.Count > 0;
        _spawnProtectionEndsAt = _spawnProtectionStartedAt = -1f;
        _spawnProtectionQueuedForRespawn = false; _spawnProtectionQueuedAt = -1f;
        _hasSpawnProtectionOrigin = false; _blockedSpawnDamageCount = 0;
        _nextBlockedDamageLogAt = _nextFriendlyFireLogAt = 0f;
        ClearLocalSpawnZoneWarning(false);
        SpawnZoneViolations.Clear(); SpawnZoneObservedPlayers.Clear(); SpawnZoneRemovalBuffer.Clear();
        _nextSpawnZoneUpdateAt = _nextLocalSpawnZoneCheckAt = 0f;
        _localSpawnZoneRelocationCooldownUntil = -1f;
        if (reason == "scene_ready" || reason == "runtime_disabled") _spawnZoneSceneReadyAt = GalriBexClock.Now;
        if (hadState && reason != "inactive") DiagnosticsTelemetry.Event("milsim", "spawn_protection_reset", "info", reason);
    }
    internal static bool ShouldBlockLocalDamage() => LocalDamageImmunityActive;
    /// <summary>
    /// Only guns held by the local rig count. Firing ends active protection, or forfeits queued
    /// protection once the player is alive. A queued protection for a player who is still down is
    /// kept.
    /// </summary>
    internal static void OnLocalWeaponFired(Gun gun)
    {
        if (!IsLocallyHeld(gun)) return;
        GameplayStatisticsModule.RecordLocalShot(gun);
        if (LocalSpawnProtectionActive) { EndSpawnProtection("local player fired a weapon"); return; }
        if (_spawnProtectionQueuedForRespawn && (!MedicalModule.Enabled || MedicalModule.LocalProfile.State == MedicalState.Alive))
        {
            _spawnProtectionQueuedForRespawn = false; _spawnProtectionQueuedAt = -1f;
            DiagnosticsTelemetry.Event("milsim", "spawn_protection_forfeited", "info", "local player fired before respawn protection activated");
        }
    }
    /// <summary>
    /// Checks whether any hand gripping the gun's host belongs to the local rig; exceptions yield
    /// false.
    /// </summary>
    private static bool IsLocallyHeld(Gun gun)
    {
        if (!gun) return false;
        try {
            var rig = Player.RigManager; var host = gun.host;
            if (!rig || !host) return false;
            int count = host.HandCount();
            for (int i = 0; i < count; i++) { var hand = host.GetHand(i); if (hand && hand.manager == rig) return true; }
        } catch { }
        return false;
    }
    /// <summary>
    /// Blocks only when the receiver's parent rig is the local rig; exceptions yield false.
    /// </summary>
    internal static bool ShouldBlockLocalDamage(PlayerDamageReceiver receiver)
    {
        if (!LocalDamageImmunityActive || !receiver) return false;
        try {
            var rig = Player.RigManager; if (!rig) return false;
            var owner = receiver.GetComponentInParent<RigManager>();
            return owner && owner == rig;
        } catch { return false; }
    }
    internal static bool ShouldBlockLocalDamage(Player_Health health) => LocalDamageImmunityActive && IsLocalPlayerHealth(health);
    /// <summary>
    /// Matches by identity against the local rig's health component; exceptions yield false.
    /// </summary>
    internal static bool IsLocalPlayerHealth(Player_Health health)
    {
        if (!health) return false;
        try { var rig = Player.RigManager; return rig && rig.health == health; }
        catch { return false; }
    }
}
