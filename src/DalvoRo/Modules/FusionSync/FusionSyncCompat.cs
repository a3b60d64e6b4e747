/*
 * Routes every call from the rest of the mod into the Fusion multiplayer layer through one static
 * gate, so game code never touches FusionSyncFusionImpl directly. Each entry point first checks
 * some mix of singleplayer or multiplayer mode, FusionSyncModule flags, assembly availability and
 * registration, and falls back to a neutral result (false, zero, empty string, empty list, or a
 * silent return) when any check fails. Availability comes from a throttled scan of loaded
 * assemblies that is cached once positive, and registration must succeed through TryRegister
 * before most calls go through. Identity, registration and network status reads go through
 * OptionalDependencyQuery wrappers whose callbacks log a warning with the exception they receive.
 * NoInlining keeps each reference to FusionSyncFusionImpl inside its own method, so a caller's JIT
 * compilation does not resolve Fusion types.
 */
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using UnityEngine;

namespace DalvoRo.Modules.FusionSync;

/// <summary>
/// Compatibility facade for the installed Fusion transport. One gate mediates every read and invocation so unavailable, singleplayer, or unregistered states cannot reach transport entry points.
/// </summary>
internal static class FusionSyncCompat
{
    // Delayed rescan interval while Fusion is not yet loaded. Once found, Fusion is
    // treated as present for the rest of the session (Fusion does not unload).
    private const int AvailabilityScanIntervalMs = 2000;

    // Cached once Fusion is detected.
    private static bool _labFusionLoaded;
    /// <summary>
    /// Tells apart "never scanned" from "scanned and not found", so the first IsAvailable read
    /// always scans regardless of the tick value.
    /// </summary>
    private static bool _scannedOnce;
    /// <summary>
    /// Environment.TickCount from the last failed scan, used only to throttle rescans while Fusion
    /// is still absent.
    /// </summary>
    private static int _lastAvailabilityScanTick;

    // Set only after FusionSyncFusionImpl.TryRegister confirms the dependency API.
    internal static bool IsRegistered { get; private set; }

    // Game identity access must remain outside the Fusion module type token.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool QueryLocalIdentity(out FusionSyncIdentity identity)
        => FusionSyncFusionImpl.TryGetLocalIdentity(out identity);

    // Transport identity access must remain outside the non-loadable assembly.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool QuerySteamPlatformId(out ulong platformId)
        => FusionSyncFusionImpl.TryGetLocalPlatformId(out platformId);

    // Fusion registration must remain outside the module initializer.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool QueryRegistration(out bool registered)
    {
        // The probe's return value equals the out value, so a registration that completes but
        // reports false still counts as a failed probe.
        registered = FusionSyncFusionImpl.TryRegister();
        return registered;
    }

    /// <summary>
    /// Unlike the registration probe, this one returns true whenever the call itself completes and
    /// reports the connection state only through the out value.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool QueryNetworkActive(out bool active)
    {
        active = FusionSyncFusionImpl.IsNetworkActive();
        return true;
    }

    /// <summary>
    /// True once the LabFusion assembly has been observed loaded. Before detection,
    /// rescans AppDomain.CurrentDomain assemblies at most once per scan interval. After
    /// detection the result is cached for the whole session.
    /// </summary>
    internal static bool IsAvailable
    {
        // Example: a scan at tick 10000 that finds nothing makes reads at 10500 and 11999 return
        // false without scanning; a read at 12000 or later rescans. The int subtraction stays
        // correct across TickCount wraparound because it runs unchecked.
        get
        {
            // A positive result is never cleared, so after the first hit no further scans happen.
            if (_labFusionLoaded) return true;
            int now = Environment.TickCount;
            if (_scannedOnce && (now - _lastAvailabilityScanTick) < AvailabilityScanIntervalMs)
                return false;
            _scannedOnce = true;
            _lastAvailabilityScanTick = now;
            // A negative result is stored too, but it only matters until the next allowed rescan.
            _labFusionLoaded = ScanForLabFusion();
            return _labFusionLoaded;
        }
    }

    private static bool ScanForLabFusion()
    {
        // Matching on the "LabFusion," prefix of FullName avoids loading or referencing any Fusion
        // type during detection.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly.FullName != null &&
                assembly.FullName.StartsWith("LabFusion,", StringComparison.Ordinal))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false without touching IsRegistered in singleplayer mode or while Fusion is absent,
    /// so a previous registration state stays as it was.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryRegister()
    {
        if (GalriBexRuntime.IsSingleplayerMode || !IsAvailable)
            return false;

        // Both the query succeeding and the reported value being true are required; either failing
        // leaves IsRegistered false.
        IsRegistered = RegistrationQuery.TryGet(out bool registered) && registered;
        return IsRegistered;
    }

    /// <summary>
    /// Network activity needs multiplayer mode as well as a live lobby connection.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool IsNetworkActive()
        => GalriBexRuntime.IsMultiplayerMode && IsLobbyConnected();

    /// <summary>
    /// Does not require registration, so connection state can be read before TryRegister has
    /// succeeded.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool IsLobbyConnected()
        => IsAvailable && NetworkQuery.TryGet(out bool connected) && connected;

    /// <summary>
    /// Requires availability only, not registration or multiplayer mode, so identity can be read as
    /// soon as the assembly is loaded.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetLocalIdentity(out FusionSyncIdentity identity)
    {
        // The out value is reset before the gate so callers get a default identity on every false
        // return.
        identity = default;
        if (!IsAvailable) return false;
        return LocalIdentityQuery.TryGet(out identity);
    }

    /// <summary>
    /// Follows the common gate order: multiplayer mode, availability, then registration, with
    /// short-circuiting so the implementation is reached only when all pass; playerCount stays 0
    /// otherwise.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetLobbyPlayerCount(out int playerCount)
    {
        playerCount = 0;
        return GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TryGetLobbyPlayerCount(out playerCount);
    }

    /// <summary>
    /// Goes through SteamPlatformQuery rather than calling the implementation directly, so a
    /// failing platform-id call is handled by the query's warning callback; platformId is 0 on
    /// failure.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetLocalPlatformId(out ulong platformId)
    {
        platformId = 0;
        if (!IsAvailable) return false;
        return SteamPlatformQuery.TryGet(out platformId);
    }

    /// <summary>
    /// rigManager is null whenever the gate fails or the lookup by smallId fails.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetRemoteRig(byte smallId, out RigManager? rigManager)
    {
        rigManager = null;
        return GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TryGetRemoteRig(smallId, out rigManager);
    }

    /// <summary>
    /// The ragdoll, grip release, cleanup and full-health calls share the plain
    /// multiplayer-and-registered gate and report false when skipped.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TrySetLocalRagdoll(bool ragdolled)
        => GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TrySetLocalRagdoll(ragdolled);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryReleaseLocalGrips()
        => GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TryReleaseLocalGrips();

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryCleanupSpawnedItems()
        => GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TryCleanupSpawnedItems();

    /// <summary>
    /// Respawn messages also require FusionSyncModule.NetworkSendReady, so they report false while
    /// sending is not ready even in a registered multiplayer session.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool SendRespawnBoundary(int deathSequence)
        => GalriBexRuntime.IsMultiplayerMode && FusionSyncModule.NetworkSendReady && IsAvailable && IsRegistered && FusionSyncFusionImpl.SendRespawnBoundary(deathSequence);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool SendRespawnCompletion(int deathSequence, Vector3 position)
        => GalriBexRuntime.IsMultiplayerMode && FusionSyncModule.NetworkSendReady && IsAvailable && IsRegistered && FusionSyncFusionImpl.SendRespawnCompletion(deathSequence, position);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TrySetLocalFullHealth()
        => GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TrySetLocalFullHealth();

    /// <summary>
    /// platformId is 0 when no attacker is reported or the gate fails.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetCurrentPlayerDamageAttacker(out ulong platformId)
    {
        platformId = 0;
        return GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TryGetCurrentPlayerDamageAttacker(out platformId);
    }

    /// <summary>
    /// Coordinates are validated before any gate, so a bad position is rejected even in a fully
    /// ready session.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryTeleportRemotePlayer(byte smallId, Vector3 position)
    {
        // Example: a position of (12, 4000.5, -3) fails on y because its magnitude exceeds 4000;
        // (NaN, 0, 0) fails on x.
        if (!IsFiniteTeleportCoordinate(position.x) || !IsFiniteTeleportCoordinate(position.y) || !IsFiniteTeleportCoordinate(position.z)) return false;
        return GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TryTeleportRemotePlayer(smallId, position);
    }

    /// <summary>
    /// Accepts only finite values within ±4000 inclusive, so exactly 4000 and -4000 pass.
    /// </summary>
    private static bool IsFiniteTeleportCoordinate(float value) => !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 4000f;

    /// <summary>
    /// Send methods that return void drop the message silently when ControlEnabled or
    /// NetworkSendReady is off, in singleplayer mode, or before availability and registration.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendPresence(string username, string modVersion, string levelName, string status, ulong platformId, byte smallId, bool isHost, string? medicalState, float bloodLoss, float totalTrauma, float movementScalar, float handlingScalar, string? medicalSummary, string regionData, float positionX, float positionY, float positionZ, bool hasPosition, string accessLeaseProof, int securityPolicyVersion, string securityPolicyDigest, string protectedExecutionState, string securityBootstrapVersion, string playerFlagCode, long sequence)
    {
        // Checking the module flags first means the assembly scan is not triggered at all while
        // control is disabled.
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered)
            return;
        FusionSyncFusionImpl.SendPresence(username, modVersion, levelName, status, platformId, smallId, isHost, medicalState, bloodLoss, totalTrauma, movementScalar, handlingScalar, medicalSummary, regionData, positionX, positionY, positionZ, hasPosition, accessLeaseProof, securityPolicyVersion, securityPolicyDigest, protectedExecutionState, securityBootstrapVersion, playerFlagCode, sequence);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendTreatmentRequest(long requestId, ulong targetPlatformId, byte targetSmallId, string targetName, string treatment, string region)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered)
            return;
        FusionSyncFusionImpl.SendTreatmentRequest(requestId, targetPlatformId, targetSmallId, targetName, treatment, region);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendFastPresence(GalriBexFusionFastPresenceData data)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendFastPresence(data);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendCaptureState(string levelName, string payload)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendCaptureState(levelName, payload);
    }
    /// <summary>
    /// Unlike most sends, this one does not check ControlEnabled, so kill confirmations still go
    /// out when that flag is off.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendKillConfirmation(string eventId, ulong killerPlatformId, ulong victimPlatformId, string victimFactionId, string victimFactionName)
    {
        if (!FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendKillConfirmation(eventId, killerPlatformId, victimPlatformId, victimFactionId, victimFactionName);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendTreatmentResult(GalriBexMedicalTreatmentData request, bool accepted, string message)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendTreatmentResult(request, accepted, message);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendMilsimState(string payload)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendMilsimState(payload);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendMilsimRequest(int kind, ulong targetPlatformId, string targetName, int valueA, int valueB, string stringValue)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendMilsimRequest(kind, targetPlatformId, targetName, valueA, valueB, stringValue);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendPermissionChange(ulong targetPlatformId, GalriBexPermissionLevel level, ulong issuerPlatformId, string reason)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendPermissionChange(targetPlatformId, level, issuerPlatformId, reason);
    }

    /// <summary>
    /// Also skips the ControlEnabled check, and returns false when gated so the caller can tell the
    /// voice packet was not sent.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool SendSquadRadioVoice(byte[] voiceBytes, int channelTeam, byte[]? targetSmallIds, int targetCount, long sequence, ulong radioOwnerPlatformId = 0, byte radioOwnerSmallId = 0)
    {
        if (!FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return false;
        return FusionSyncFusionImpl.SendSquadRadioVoice(voiceBytes, channelTeam, targetSmallIds, targetCount, sequence, radioOwnerPlatformId, radioOwnerSmallId);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void SendVehicleState(GalriBexVehicleDamageData data)
    {
        if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return;
        FusionSyncFusionImpl.SendVehicleState(data);
    }

    /// <summary>
    /// Fills a caller-owned list instead of allocating one.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static void CollectNetworkPoolees(List<(int EntityId, Poolee Poolee)> target)
    {
        // Clearing happens before the gate, so an unavailable or unregistered Fusion leaves the
        // caller with an empty list rather than stale entries.
        target.Clear();
        if (IsAvailable && IsRegistered) FusionSyncFusionImpl.CollectNetworkPoolees(target);
    }

    /// <summary>
    /// entityId is 0 whenever the gate fails or the poolee has no network entity.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetPooleeEntityId(Poolee poolee, out int entityId)
    {
        entityId = 0;
        return IsAvailable && IsRegistered && FusionSyncFusionImpl.TryGetPooleeEntityId(poolee, out entityId);
    }

    /// <summary>
    /// Ignores the success flag and returns the shared buffer, which is empty whenever the gate
    /// failed.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static IReadOnlyList<FusionLobbyPlayer> EnumerateLobbyPlayers()
    {
        TryEnumerateLobbyPlayers(out var players);
        return players;
    }

    /// <summary>
    /// players always points at the single static LobbyPlayerBuffer, so a later call clears and
    /// refills the same list a previous caller may still hold.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryEnumerateLobbyPlayers(out IReadOnlyList<FusionLobbyPlayer> players)
    {
        // Clearing first guarantees that a gated call hands back an empty list rather than the
        // previous lobby contents.
        LobbyPlayerBuffer.Clear();
        players = LobbyPlayerBuffer;
        if (GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered)
            return false;
        return FusionSyncFusionImpl.CollectLobbyPlayers(LobbyPlayerBuffer);
    }

    /// <summary>
    /// Each query pairs one NoInlining probe with a callback that logs a warning tagged "Fusion",
    /// an area name and a distinct code, passing along the exception it receives.
    /// </summary>
    private static readonly OptionalDependencyQuery<FusionSyncIdentity> LocalIdentityQuery = new OptionalDependencyQuery<FusionSyncIdentity>(
        QueryLocalIdentity,
        exception => DiagnosticLog.Warning("Fusion", "local_identity", "FUSION_IDENTITY_API_UNAVAILABLE", "action=try_authenticated_game_identity_or_signed_account_proof access=unchanged", exception),
        null);

    private static readonly OptionalDependencyQuery<ulong> SteamPlatformQuery = new OptionalDependencyQuery<ulong>(
        QuerySteamPlatformId,
        exception => DiagnosticLog.Warning("Fusion", "transport_identity", "FUSION_TRANSPORT_IDENTITY_UNAVAILABLE", "action=try_authenticated_game_identity_or_signed_account_proof access=unchanged", exception),
        null);

    /// <summary>
    /// Used only by TryRegister; its warning code is separate from the identity and network-status
    /// ones so registration failures can be told apart in the log.
    /// </summary>
    private static readonly OptionalDependencyQuery<bool> RegistrationQuery = new OptionalDependencyQuery<bool>(
        QueryRegistration,
        exception => DiagnosticLog.Warning("Fusion", "registration", "FUSION_REGISTRATION_API_UNAVAILABLE", "action=multiplayer_unavailable local_authorization=independent", exception),
        null);

    /// <summary>
    /// Backs IsLobbyConnected; a failure here makes the connection read as not connected.
    /// </summary>
    private static readonly OptionalDependencyQuery<bool> NetworkQuery = new OptionalDependencyQuery<bool>(
        QueryNetworkActive,
        exception => DiagnosticLog.Warning("Fusion", "network_status", "FUSION_NETWORK_STATUS_API_UNAVAILABLE", "action=connection_state_unknown local_authorization=independent", exception),
        null);

    /// <summary>
    /// Shared across calls by TryEnumerateLobbyPlayers and EnumerateLobbyPlayers, so the returned
    /// list is not a snapshot.
    /// </summary>
    private static readonly List<FusionLobbyPlayer> LobbyPlayerBuffer = [];

    /// <summary>
    /// When FusionSyncModule.NetworkActive is false every poolee counts as locally owned; otherwise
    /// ownership comes from Fusion and is false if the gate fails.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool IsLocallyOwnedPoolee(Poolee poolee)
        => !FusionSyncModule.NetworkActive || (IsAvailable && IsRegistered && FusionSyncFusionImpl.IsLocallyOwnedPoolee(poolee));

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetPooleeOwnership(Poolee poolee, out bool locallyOwned)
    {
        // Without an active network the answer is known up front: locallyOwned is true and the
        // method returns true without calling Fusion.
        locallyOwned = !FusionSyncModule.NetworkActive;
        // With an active network locallyOwned starts false, so a failed gate returns false with
        // locallyOwned false.
        return locallyOwned || (IsAvailable && IsRegistered && FusionSyncFusionImpl.TryGetPooleeOwnership(poolee, out locallyOwned));
    }

    /// <summary>
    /// Returns false outside multiplayer or before registration, so magazines then count as local.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool IsRemoteMagazine(Magazine magazine)
        => GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.IsRemoteMagazine(magazine);

    /// <summary>
    /// Despawn needs NetworkSendReady as well as the multiplayer and registration gate, and reports
    /// false if the request was not issued.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool NetworkDespawn(int entityId, bool despawnEffect)
        => GalriBexRuntime.IsMultiplayerMode && FusionSyncModule.NetworkSendReady && IsAvailable && IsRegistered && FusionSyncFusionImpl.NetworkDespawn(entityId, despawnEffect);

    /// <summary>
    /// Returns false when gated; the onSpawned and onFailed callbacks are then passed nowhere.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool NetworkSpawn(string barcode, Vector3 position, Quaternion rotation, Action<GameObject>? onSpawned = null, Action<string>? onFailed = null)
    {
        if (!FusionSyncModule.NetworkSendReady || GalriBexRuntime.IsSingleplayerMode || !IsAvailable || !IsRegistered) return false;
        return FusionSyncFusionImpl.NetworkSpawn(barcode, position, rotation, onSpawned, onFailed);
    }

    /// <summary>
    /// The lobby name, server code and join-by-code calls check availability but not registration,
    /// so they can run before TryRegister succeeds; the out strings are empty on failure.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetLobbyName(out string lobbyName)
    {
        lobbyName = "";
        return GalriBexRuntime.IsMultiplayerMode && IsAvailable && FusionSyncFusionImpl.TryGetLobbyName(out lobbyName);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryGetServerCode(out string serverCode)
    {
        serverCode = "";
        return GalriBexRuntime.IsMultiplayerMode && IsAvailable && FusionSyncFusionImpl.TryGetServerCode(out serverCode);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryJoinServerByCode(string serverCode)
        => GalriBexRuntime.IsMultiplayerMode && IsAvailable && FusionSyncFusionImpl.TryJoinServerByCode(serverCode);

    /// <summary>
    /// result starts as a fixed "LabFusion is not available" message, which is what the caller sees
    /// when any gate check fails before the implementation can overwrite it.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool TryKickLobbyPlayer(byte smallId, ulong platformId, string reason, out string result)
    {
        result = "LabFusion is not available";
        return GalriBexRuntime.IsMultiplayerMode && IsAvailable && IsRegistered && FusionSyncFusionImpl.TryKickLobbyPlayer(smallId, platformId, reason, out result);
    }
}
