/*
 * Connects the mod's gameplay modules to LabFusion multiplayer. TryRegister installs the module
 * message handlers, the Fusion module, a Harmony prefix and finalizer around LabFusion's
 * player-damage message handler, and the local health event subscriptions. Most other methods are
 * guarded wrappers that read lobby, identity and entity state, send module messages, or act on
 * network entities. Almost all of them catch exceptions and report failure as false, a diagnostic
 * log entry, or both. Most send methods follow one routing pattern: the host relays to clients,
 * while a client sends both to the server and directly to the other clients.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Data;
using LabFusion.Entities;
using LabFusion.Marrow.Extenders;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.Representation;
using LabFusion.RPC;
using LabFusion.SDK.Modules;
using LabFusion.Senders;
using LabFusion.Utilities;
using MelonLoader;
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using UnityEngine;
using Steamworks;

namespace DalvoRo.Modules.FusionSync
{
    /// <summary>
    /// Holds only static state, so every value here is shared across the whole process and across
    /// all LabFusion sessions.
    /// </summary>
    internal static class FusionSyncFusionImpl
    {
        /// <summary>
        /// Becomes true only after every step of TryRegister has succeeded. An exception leaves it
        /// false, so a later call runs the sequence again. The existing-handler checks in that
        /// sequence keep a repeat call from registering the same handler or module twice.
        /// </summary>
        private static bool _registered;
        /// <summary>
        /// A non-null value means the damage-scope patch is installed. TryRegisterPlayerDamageScope
        /// checks it so the target method is never patched twice.
        /// </summary>
        private static Harmony _playerDamageScopeHarmony;
        /// <summary>
        /// Small id of the sender of the player-damage message that LabFusion is handling right
        /// now. It is set by the prefix and cleared by the finalizer, so it is null outside that
        /// handler.
        /// </summary>
        private static byte? _currentPlayerDamageSender;

        /// <summary>
        /// GalriBexClock time before which no new radio-failure telemetry event is emitted. It
        /// starts at 0, so the first failure is always reported.
        /// </summary>
        private static float _nextRadioSendWarningAt;
        /// <summary>
        /// Describes the voice size and target count of the last radio packet that was about to be
        /// relayed. Failure logs include it. It is updated only after input validation, so a
        /// failure before that point reports the previous packet's shape.
        /// </summary>
        private static string _lastRadioSendShape = "";

        /// <summary>
        /// Returns true at once when already registered. Any exception is logged as retry=scheduled
        /// and returns false, and the flag stays unset.
        /// </summary>
        internal static bool TryRegister()
        {
            if (_registered) return true;
            try
            {
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexFusionPresenceHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexFusionPresenceHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexFusionFastPresenceHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexFusionFastPresenceHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexRespawnBoundaryHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexRespawnBoundaryHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexCaptureStateHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexCaptureStateHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexMedicalTreatmentHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexMedicalTreatmentHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexMilsimStateHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexMilsimStateHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexMilsimRequestHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexMilsimRequestHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexKillConfirmedHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexKillConfirmedHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexVehicleDamageHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexVehicleDamageHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexSquadRadioVoiceHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexSquadRadioVoiceHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexPermissionChangeHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexPermissionChangeHandler>();
                if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexRespawnPresentationHandler)) == null)
                    ModuleMessageManager.RegisterHandler<GalriBexRespawnPresentationHandler>();
                if (!ModuleManager.Modules.Any(m => m.GetType() == typeof(GalriBexFusionSyncLabFusionModule)))
                    ModuleManager.RegisterModule<GalriBexFusionSyncLabFusionModule>();
                // This call catches its own errors. If it fails, registration still completes
                // without the scoped hook, and TryGetCurrentPlayerDamageAttacker then can never
                // report an attacker.
                TryRegisterPlayerDamageScope();
                // The subscriptions come before the flag is set, so the flag never reads true
                // without them.
                LocalHealth.OnAttackedByPlayer += OnLocalPlayerAttacked;
                LocalHealth.OnRespawn += OnLocalPlayerRespawn;
                _registered = true;
                MelonLogger.Msg("[FusionSync] Registered LabFusion module and presence handler");
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Failure("Fusion", "handlers.register", "FUSION_REGISTRATION_FAILED", "result=unavailable retry=scheduled", ex);
                return false;
            }
        }

        /// <summary>
        /// Decides whether a hit from another player reaches BulletFX and medical processing. When
        /// MilsimModule does not block the hit, both modules receive it. When it does block, the
        /// block stands only in three cases: spawn immunity is active, the reason mentions friendly
        /// fire, or the scoped damage sender resolves to this same attacker. Any other blocked hit
        /// is still applied. Example: a spawn-zone block with no immunity, no friendly fire and no
        /// matching scoped sender still calls both receivers.
        /// </summary>
        private static void OnLocalPlayerAttacked(Attack attack, PlayerDamageReceiver.BodyPart bodyPart, PlayerID attacker)
        {
            try {
                ulong attackerPlatformId = FusionPlatformIdReader.Get(attacker);
                // Fallback label used when the attacker is null or has no non-blank display name.
                string attackerName = "Unknown player";
                if (attacker != null && MetadataHelper.TryGetDisplayName(attacker, out string displayName) && !string.IsNullOrWhiteSpace(displayName)) attackerName = displayName;

                if (MilsimModule.ShouldBlockFusionPlayerDamage(attackerPlatformId, out string milsimBlockReason))
                {
                    bool immunityBlock = MilsimModule.LocalDamageImmunityActive;
                    // Friendly fire is recognised by a case-insensitive substring of the reason
                    // text. Changing the wording of MilsimModule's reasons changes which branch
                    // runs.
                    bool ffBlock = milsimBlockReason.IndexOf("friendly fire", StringComparison.OrdinalIgnoreCase) >= 0;
                    bool receivedFromBlockedAttacker = immunityBlock;
                    // The scoped check is skipped when immunity already decides the case. A
                    // platform id of 0 can still match an unresolved attacker id of 0.
                    if (!immunityBlock && FusionSyncCompat.TryGetCurrentPlayerDamageAttacker(out ulong scopedAttacker) && scopedAttacker == attackerPlatformId)
                        receivedFromBlockedAttacker = true;
                    if (!receivedFromBlockedAttacker && !ffBlock) {
                        // Preserve prediction, surgery, stamina, localized limb medical, and
                        // kill recognition for allowed PvP attackers even when the Fusion
                        // rep path did not assign this Marrow callback to the protected player.
                        BulletFXModule.ReceiveFusionHit(attack);
                        MedicalModule.ReceiveFusionPlayerDamage(attack, bodyPart, attackerPlatformId, attackerName);
                        return;
                    }
                    // Each blocked hit is recorded in exactly one category, checked in order:
                    // immunity, then friendly fire, then spawn zone. The spawn-zone case is
                    // reached only when the scoped sender matched the attacker.
                    if (immunityBlock) MilsimModule.RecordSpawnProtectedDamage(attackerName + " | " + milsimBlockReason);
                    else if (ffBlock) MilsimModule.RecordFriendlyFireBlocked(attackerName + " | " + milsimBlockReason);
                    else MilsimModule.RecordSpawnZoneDamageBlocked(attackerName + " | " + milsimBlockReason);
                    return;
                }
                BulletFXModule.ReceiveFusionHit(attack);
                MedicalModule.ReceiveFusionPlayerDamage(attack, bodyPart, attackerPlatformId, attackerName);
            } catch (Exception ex) {
                // An exception ends processing for this hit. It is logged once and not retried.
                DiagnosticLog.Failure("Fusion", "damage.receive", "FUSION_DAMAGE_EVENT_FAILED", "result=damage_processing_incomplete retry=none", ex);
            }
        }

        /// <summary>
        /// Wraps PlayerRepDamageMessage.OnHandleMessage so the sender of the damage message is
        /// known while the Marrow damage callbacks run inside it. The finalizer runs on both normal
        /// and exceptional exit, so the scope cannot stay set after the handler finishes.
        /// </summary>
        private static void TryRegisterPlayerDamageScope()
        {
            if (_playerDamageScopeHarmony != null) return;
            try
            {
                // DeclaredMethod searches only methods declared on that type with exactly this
                // parameter list.
                var method = AccessTools.DeclaredMethod(typeof(PlayerRepDamageMessage), "OnHandleMessage", new Type[] { typeof(ReceivedMessage) });
                var begin = typeof(FusionSyncFusionImpl).GetMethod(nameof(BeginPlayerDamageScope), BindingFlags.Static | BindingFlags.NonPublic);
                var end = typeof(FusionSyncFusionImpl).GetMethod(nameof(EndPlayerDamageScope), BindingFlags.Static | BindingFlags.NonPublic);
                // A missing target or missing patch method goes straight to the catch block, and
                // nothing is patched.
                if (method == null || begin == null || end == null)
                    throw new MissingMethodException("LabFusion player-damage scope target was not found");
                // The Harmony id names this patch owner, separate from any other Harmony instance
                // in the process.
                _playerDamageScopeHarmony = new Harmony("GalriBex.FusionSync.PlayerDamageScope");
                _playerDamageScopeHarmony.Patch(method, new HarmonyMethod(begin), null, null, new HarmonyMethod(end));
                MelonLogger.Msg("[FusionSync] Registered scoped Fusion player-damage hook");
            }
            catch (Exception ex)
            {
                // Resets the guard so a later call can try the install again, and clears any
                // half-set scope.
                _playerDamageScopeHarmony = null;
                _currentPlayerDamageSender = null;
                DiagnosticLog.Failure("Fusion", "damage_hook.install", "FUSION_DAMAGE_HOOK_UNAVAILABLE", "result=scoped_damage_unavailable retry=none", ex);
            }
        }

        /// <summary>
        /// Harmony prefix. __0 is Harmony's name for the patched method's first argument, the
        /// received message.
        /// </summary>
        private static void BeginPlayerDamageScope(ReceivedMessage __0) { _currentPlayerDamageSender = __0.Sender; }
        /// <summary>
        /// Harmony finalizer. Returning the incoming exception unchanged (null when there was none)
        /// keeps LabFusion's own error behaviour while still clearing the scope.
        /// </summary>
        private static Exception EndPlayerDamageScope(Exception __exception) { _currentPlayerDamageSender = null; return __exception; }

        /// <summary>
        /// Turns the scoped sender small id into a platform id. It returns false outside the damage
        /// handler, when the id is no longer registered or is invalid, or when the platform id
        /// reads as 0. Because the scope is cleared on exit, the answer is only meaningful during
        /// synchronous handling of a damage message.
        /// </summary>
        internal static bool TryGetCurrentPlayerDamageAttacker(out ulong platformId)
        {
            platformId = 0UL;
            try
            {
                if (!_currentPlayerDamageSender.HasValue) return false;
                byte smallId = _currentPlayerDamageSender.Value;
                if (!PlayerIDManager.HasPlayerID(smallId)) return false;
                PlayerID attacker = PlayerIDManager.GetPlayerID(smallId);
                if (PlayerID.IsNullOrInvalid(attacker)) return false;
                platformId = FusionPlatformIdReader.Get(attacker);
                return platformId != 0UL;
            }
            catch { platformId = 0UL; return false; }
        }

        /// <summary>
        /// Appends one entry per valid lobby player to target and never clears it first. It returns
        /// false as soon as any player has an unresolved platform id, and entries already appended
        /// stay in target, so a caller must treat false as an unusable roster.
        /// </summary>
        internal static bool CollectLobbyPlayers(List<FusionLobbyPlayer> target)
        {
            try
            {
                // The counter is an int because a byte counter would wrap from 255 to 0 and never
                // reach the exit condition.
                for (int smallId = 0; smallId <= byte.MaxValue; smallId++)
                {
                    if (!PlayerIDManager.HasPlayerID((byte)smallId)) continue;
                    PlayerID playerId = PlayerIDManager.GetPlayerID((byte)smallId);
                    if (PlayerID.IsNullOrInvalid(playerId)) continue;
                    ulong platformId = FusionPlatformIdReader.Get(playerId);
                    if (platformId == 0UL) return false;
                    string label = "";
                    // A failed name lookup keeps the player with an empty label and does not drop
                    // the entry.
                    try { if (!MetadataHelper.TryGetDisplayName(playerId, out label)) label = ""; }
                    catch { label = ""; }
                    target.Add(new FusionLobbyPlayer(platformId, (byte)smallId, label ?? "", playerId));
                }
                return true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("Fusion", "lobby.roster", "FUSION_ROSTER_READ_FAILED", "result=partial_roster_discarded retry=next_sweep", ex);
                return false;
            }
        }

        /// <summary>
        /// Returns false, with a count of 0, when there is no server or the count is not positive.
        /// </summary>
        internal static bool TryGetLobbyPlayerCount(out int playerCount)
        {
            playerCount = 0;
            try
            {
                if (!LabFusion.Network.NetworkInfo.HasServer) return false;
                playerCount = PlayerIDManager.PlayerCount;
                return playerCount > 0;
            }
            catch { playerCount = 0; return false; }
        }

        /// <summary>
        /// Forwards LabFusion's local respawn event to the lifecycle module. Errors are logged, not
        /// rethrown, so they never reach LabFusion's event invocation.
        /// </summary>
        private static void OnLocalPlayerRespawn()
        {
            try { PlayerLifecycleModule.SignalNativeRespawn(); }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "respawn.signal", "FUSION_RESPAWN_EVENT_FAILED", "result=lifecycle_signal_failed retry=none", ex); }
        }

        /// <summary>
        /// Both a network layer and an active server are required. Any exception counts as
        /// inactive.
        /// </summary>
        internal static bool IsNetworkActive() { try { return LabFusion.Network.NetworkInfo.HasLayer && LabFusion.Network.NetworkInfo.HasServer; } catch { return false; } }

        /// <summary>
        /// NoInlining keeps this method compiled separately from its callers, so the LabFusion
        /// types it touches are resolved only when it first runs.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryGetLocalIdentity(out FusionSyncIdentity identity)
        {
            identity = default;
            try
            {
                // Succeeds only when the local Fusion id is valid and its platform id is non-zero.
                PlayerID playerId = PlayerIDManager.LocalID;
                if (PlayerID.IsNullOrInvalid(playerId)) return false;
                ulong platformId = FusionPlatformIdReader.Get(playerId);
                if (platformId == 0UL) return false;
                string name = LocalPlayer.Username;
                // Falls back to the metadata display name only when the local username is blank.
                // The name can still end up blank if both sources are empty.
                if (string.IsNullOrWhiteSpace(name) && MetadataHelper.TryGetDisplayName(playerId, out string metadataName)) name = metadataName;
                // Either the id's own host flag or the network-wide host flag marks this player as
                // host.
                bool host = playerId.IsHost || NetworkInfo.IsHost;
                identity = new FusionSyncIdentity(name, platformId, playerId.SmallID, host);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the id from the Steam client, not from Fusion. It fails when the Steam client is
        /// not valid or reports 0.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static bool TryGetLocalPlatformId(out ulong platformId)
        {
            platformId = 0UL;
            try
            {
                if (!Steamworks.SteamClient.IsValid) return false;
                platformId = Steamworks.SteamClient.SteamId.Value;
                return platformId != 0UL;
            }
            catch { return false; }
        }

        /// <summary>
        /// Looks up a player's rig through their representation references. It fails on missing or
        /// invalid references.
        /// </summary>
        internal static bool TryGetRemoteRig(byte smallId, out RigManager rigManager)
        {
            rigManager = null;
            try
            {
                if (!PlayerRepUtilities.TryGetReferences(smallId, out RigRefs refs) || refs == null || !refs.IsValid) return false;
                rigManager = refs.RigManager;
                // The comparison with the local BoneLib rig keeps this method from ever returning
                // the local player as a remote rig.
                return rigManager != null && rigManager != BoneLib.Player.RigManager;
            }
            catch { rigManager = null; return false; }
        }


        /// <summary>
        /// Requires a local player rig. Grips are released only when entering ragdoll, and leaving
        /// ragdoll never touches grips.
        /// </summary>
        internal static bool TrySetLocalRagdoll(bool ragdolled)
        {
            try {
                if (!RigData.HasPlayer) return false;
                if (ragdolled) LocalPlayer.ReleaseGrips();
                LocalRagdoll.ToggleRagdoll(ragdolled);
                return true;
            }
            catch (Exception ex) {
                DiagnosticLog.Failure("Fusion", "ragdoll.apply", "FUSION_RAGDOLL_FAILED", "retry=none", ex);
                return false;
            }
        }

        /// <summary>Release local LabFusion grips.</summary>
        internal static bool TryReleaseLocalGrips()
        {
            try {
                if (!RigData.HasPlayer) return false;
                LocalPlayer.ReleaseGrips();
                return true;
            }
            catch (Exception ex) {
                DiagnosticLog.Failure("Fusion", "inventory.release_grips", "FUSION_GRIP_RELEASE_FAILED", "retry=none", ex);
                return false;
            }
        }

        /// <summary>Host-authoritative cleanup for Fusion-spawned props.</summary>
        internal static bool TryCleanupSpawnedItems()
        {
            // Runs only for the host of an active server. It despawns every pooled object through
            // PooleeUtilities.
            try { if (!NetworkInfo.HasServer || !NetworkInfo.IsHost) return false; PooleeUtilities.DespawnAll(); return true; }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "lobby.cleanup", "FUSION_LOBBY_CLEANUP_FAILED", "retry=none", ex); return false; }
        }

        internal static bool TrySetLocalFullHealth()
        {
            // Needs both a player rig and its health component before restoring health.
            try { if (!RigData.HasPlayer || RigData.Refs?.Health == null) return false; LocalHealth.SetFullHealth(); return true; }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "health.restore", "FUSION_HEALTH_RESTORE_FAILED", "retry=none", ex); return false; }
        }

        /// <summary>Host-only teleport of a remote rig. Rejects small-id 0 and
        /// non-finite or out-of-range coordinates.</summary>
        internal static bool TryTeleportRemotePlayer(byte smallId, Vector3 position)
        {
            try {
                // Only the host may teleport, and small id 0 is always refused.
                if (!NetworkInfo.IsHost || smallId == 0) return false;
                if (!IsFiniteTeleportCoordinate(position.x) || !IsFiniteTeleportCoordinate(position.y) || !IsFiniteTeleportCoordinate(position.z)) {
                    MelonLogger.Warning($"[FusionSync] Refused remote teleport to invalid position {position}");
                    return false;
                }
                // The checked position goes through LabFusion's player teleport sender to that
                // small id.
                PlayerSender.SendPlayerTeleport(smallId, position);
                return true;
            }
            catch (Exception ex) {
                DiagnosticLog.Failure("Fusion", "remote.teleport", "FUSION_TELEPORT_FAILED", "retry=none", ex);
                return false;
            }
        }

        /// <summary>
        /// Accepts finite values within ±4000 inclusive. Examples: 3999.5 passes, -4000.1 fails,
        /// NaN and infinity fail.
        /// </summary>
        private static bool IsFiniteTeleportCoordinate(float value) { return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= 4000f; }

        /// <summary>
        /// Builds the presence payload and attaches the local missing-avatar report before sending.
        /// The host sends reliably to all clients. A client sends reliably both to the server and
        /// to the other clients, so peers receive it without waiting for a host relay.
        /// </summary>
        internal static void SendPresence(string username, string modVersion, string levelName, string status, ulong platformId, byte smallId, bool isHost, string medicalState, float bloodLoss, float totalTrauma, float movementScalar, float handlingScalar, string medicalSummary, string regionData, float positionX, float positionY, float positionZ, bool hasPosition, string accessLeaseProof, int securityPolicyVersion, string securityPolicyDigest, string protectedExecutionState, string securityBootstrapVersion, string playerFlagCode, long sequence)
        {
            try
            {
                var data = GalriBexFusionPresenceData.Create(username, modVersion, levelName, status, platformId, smallId, isHost, medicalState, bloodLoss, totalTrauma, movementScalar, handlingScalar, medicalSummary, regionData, positionX, positionY, positionZ, hasPosition, accessLeaseProof, securityPolicyVersion, securityPolicyDigest, protectedExecutionState, securityBootstrapVersion, playerFlagCode, sequence);
                data.MissingAvatars = MilsimAvatarAvailability.LocalMissingReport();
                if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(data, CommonMessageRoutes.ReliableToClients);
                else {
                    MessageRelay.RelayModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(data, CommonMessageRoutes.ReliableToServer);
                    MessageRelay.RelayModule<GalriBexFusionPresenceHandler, GalriBexFusionPresenceData>(data, CommonMessageRoutes.ReliableToOtherClients);
                }
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "presence.send", "FUSION_MESSAGE_SEND_FAILED", "retry=next_heartbeat", ex); }
        }

        /// <summary>
        /// Same fan-out as full presence, but the host and client-to-client legs are unreliable
        /// while the client-to-server leg stays reliable. Callers own the data object, and it is
        /// sent as given.
        /// </summary>
        internal static void SendFastPresence(GalriBexFusionFastPresenceData data)
        {
            try
            {
                if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexFusionFastPresenceHandler, GalriBexFusionFastPresenceData>(data, CommonMessageRoutes.UnreliableToClients);
                else
                {
                    MessageRelay.RelayModule<GalriBexFusionFastPresenceHandler, GalriBexFusionFastPresenceData>(data, CommonMessageRoutes.ReliableToServer);
                    MessageRelay.RelayModule<GalriBexFusionFastPresenceHandler, GalriBexFusionFastPresenceData>(data, CommonMessageRoutes.UnreliableToOtherClients);
                }
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "fast_presence.send", "FUSION_MESSAGE_SEND_FAILED", "retry=next_presence", ex); }
        }

        /// <summary>
        /// A death sequence of 0 or below is refused before anything is sent. When the local
        /// position is known, a not-yet-completed presentation goes out first. If that presentation
        /// fails, it returns false on its own path and does not stop the boundary message.
        /// </summary>
        internal static bool SendRespawnBoundary(int deathSequence)
        {
            if (deathSequence <= 0) return false;
            try
            {
                if (FusionSyncModule.TryGetLocalPosition(out Vector3 localPosition)) SendRespawnPresentation(deathSequence, localPosition, false);
                // Protocol 30 is the same constant stamped on every message built in this class.
                var data = new GalriBexRespawnBoundaryData { Protocol = 30, DeathSequence = deathSequence };
                if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexRespawnBoundaryHandler, GalriBexRespawnBoundaryData>(data, CommonMessageRoutes.ReliableToClients);
                else
                {
                    MessageRelay.RelayModule<GalriBexRespawnBoundaryHandler, GalriBexRespawnBoundaryData>(data, CommonMessageRoutes.ReliableToServer);
                    MessageRelay.RelayModule<GalriBexRespawnBoundaryHandler, GalriBexRespawnBoundaryData>(data, CommonMessageRoutes.ReliableToOtherClients);
                }
                return true;
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "respawn_boundary.send", "FUSION_MESSAGE_SEND_FAILED", "retry=none", ex); return false; }
        }

        /// <summary>
        /// Marks the presentation for this death sequence as completed at the given position.
        /// </summary>
        internal static bool SendRespawnCompletion(int deathSequence, Vector3 position)
        {
            return SendRespawnPresentation(deathSequence, position, true);
        }

        /// <summary>
        /// Refuses non-positive sequences and positions that PlayerTeleportGateway rejects. This
        /// check is separate from IsFiniteTeleportCoordinate.
        /// </summary>
        private static bool SendRespawnPresentation(int deathSequence, Vector3 position, bool completed)
        {
            if (deathSequence <= 0 || !PlayerTeleportGateway.IsPlausible(position)) return false;
            try
            {
                var data = new GalriBexRespawnPresentationData { Protocol = 30, DeathSequence = deathSequence, Completed = completed, X = position.x, Y = position.y, Z = position.z };
                if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexRespawnPresentationHandler, GalriBexRespawnPresentationData>(data, CommonMessageRoutes.ReliableToClients);
                else
                {
                    MessageRelay.RelayModule<GalriBexRespawnPresentationHandler, GalriBexRespawnPresentationData>(data, CommonMessageRoutes.ReliableToServer);
                    MessageRelay.RelayModule<GalriBexRespawnPresentationHandler, GalriBexRespawnPresentationData>(data, CommonMessageRoutes.ReliableToOtherClients);
                }
                return true;
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "respawn_presentation.send", "FUSION_MESSAGE_SEND_FAILED", "retry=none", ex); return false; }
        }

        /// <summary>
        /// Host only, sent unreliably to clients. Null level names and payloads are sent as empty
        /// strings.
        /// </summary>
        internal static void SendCaptureState(string levelName, string payload)
        {
            try
            {
                if (!NetworkInfo.IsHost) return;
                var data = new GalriBexCaptureStateData { Protocol = 30, LevelName = levelName ?? string.Empty, Payload = payload ?? string.Empty };
                MessageRelay.RelayModule<GalriBexCaptureStateHandler, GalriBexCaptureStateData>(data, CommonMessageRoutes.UnreliableToClients);
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "capture_state.send", "FUSION_MESSAGE_SEND_FAILED", "retry=next_state", ex); }
        }

        /// <summary>
        /// Silently drops the event when the event id is blank or either platform id is 0. Null
        /// faction fields become empty strings.
        /// </summary>
        internal static void SendKillConfirmation(string eventId, ulong killerPlatformId, ulong victimPlatformId, string victimFactionId, string victimFactionName)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(eventId) || killerPlatformId == 0UL || victimPlatformId == 0UL) return;
                var data = new GalriBexKillConfirmedData
                {
                    Protocol = 30,
                    EventId = eventId,
                    KillerPlatformId = killerPlatformId,
                    VictimPlatformId = victimPlatformId,
                    VictimFactionId = victimFactionId ?? "",
                    VictimFactionName = victimFactionName ?? ""
                };
                if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexKillConfirmedHandler, GalriBexKillConfirmedData>(data, CommonMessageRoutes.ReliableToClients);
                else
                {
                    MessageRelay.RelayModule<GalriBexKillConfirmedHandler, GalriBexKillConfirmedData>(data, CommonMessageRoutes.ReliableToServer);
                    MessageRelay.RelayModule<GalriBexKillConfirmedHandler, GalriBexKillConfirmedData>(data, CommonMessageRoutes.ReliableToOtherClients);
                }
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "kill_confirmation.send", "FUSION_MESSAGE_SEND_FAILED", "retry=none", ex); }
        }

        /// <summary>
        /// The local identity fills the sender fields, and the send is skipped silently when it
        /// cannot be read. The request is stamped with the current GalriBexClock time.
        /// </summary>
        internal static void SendTreatmentRequest(long requestId, ulong targetPlatformId, byte targetSmallId, string targetName, string treatment, string region)
        {
            try
            {
                if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity local)) return;
                var data = GalriBexMedicalTreatmentData.Create(requestId, local.Username, local.PlatformId, local.SmallId, targetPlatformId, targetSmallId, targetName, treatment, region, GalriBexClock.Now);
                if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(data, CommonMessageRoutes.ReliableToClients);
                else
                {
                    MessageRelay.RelayModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(data, CommonMessageRoutes.ReliableToServer);
                    MessageRelay.RelayModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(data, CommonMessageRoutes.ReliableToOtherClients);
                }
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "medical_treatment.send", "FUSION_MESSAGE_SEND_FAILED", "result=request_not_sent retry=none", ex); }
        }

        /// <summary>
        /// The reply is derived from the original request, and this send needs no local identity
        /// lookup.
        /// </summary>
        internal static void SendTreatmentResult(GalriBexMedicalTreatmentData request, bool accepted, string message)
        {
            try
            {
                var data = GalriBexMedicalTreatmentData.CreateResult(request, accepted, message);
                if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(data, CommonMessageRoutes.ReliableToClients);
                else
                {
                    MessageRelay.RelayModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(data, CommonMessageRoutes.ReliableToServer);
                    MessageRelay.RelayModule<GalriBexMedicalTreatmentHandler, GalriBexMedicalTreatmentData>(data, CommonMessageRoutes.ReliableToOtherClients);
                }
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "medical_result.send", "FUSION_MESSAGE_SEND_FAILED", "retry=none", ex); }
        }

        /// <summary>
        /// MilsimStateTransport.Encode splits the payload into chunks, using the local platform id
        /// as input. Each chunk goes out as its own reliable message on the usual host or client
        /// routes. The counters record the chunk count and total characters, and a null chunk
        /// counts as 0 characters.
        /// </summary>
        internal static void SendMilsimState(string payload)
        {
            try
            {
                if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity local)) return;
                IReadOnlyList<string> chunks = MilsimStateTransport.Encode(payload, local.PlatformId);
                int wireCharacters = 0;
                foreach (string chunk in chunks)
                {
                    wireCharacters += chunk?.Length ?? 0;
                    GalriBexMilsimStateData data = GalriBexMilsimStateData.Create(local.Username, local.PlatformId, local.SmallId, chunk);
                    if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexMilsimStateHandler, GalriBexMilsimStateData>(data, CommonMessageRoutes.ReliableToClients);
                    else
                    {
                        MessageRelay.RelayModule<GalriBexMilsimStateHandler, GalriBexMilsimStateData>(data, CommonMessageRoutes.ReliableToServer);
                        MessageRelay.RelayModule<GalriBexMilsimStateHandler, GalriBexMilsimStateData>(data, CommonMessageRoutes.ReliableToOtherClients);
                    }
                }
                PerformanceDiagnostics.Increment("fusion.milsim_chunks_sent", chunks.Count);
                PerformanceDiagnostics.Increment("fusion.milsim_wire_characters_sent", wireCharacters);
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "match_state.send", "FUSION_MESSAGE_SEND_FAILED", "retry=next_state", ex); }
        }

        /// <summary>
        /// Requests go only to the server and are never fanned out to other clients.
        /// </summary>
        internal static void SendMilsimRequest(int kind, ulong targetPlatformId, string targetName, int valueA, int valueB, string stringValue)
        {
            try
            {
                if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity local)) return;
                var data = GalriBexMilsimRequestData.Create(kind, local.Username, local.PlatformId, local.SmallId, targetPlatformId, targetName, valueA, valueB, stringValue);
                MessageRelay.RelayModule<GalriBexMilsimRequestHandler, GalriBexMilsimRequestData>(data, CommonMessageRoutes.ReliableToServer);
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "match_request.send", "FUSION_MESSAGE_SEND_FAILED", "retry=none", ex); }
        }

        /// <summary>
        /// Host only, and a target platform id of 0 is ignored. The level is sent as its integer
        /// value.
        /// </summary>
        internal static void SendPermissionChange(ulong targetPlatformId, GalriBexPermissionLevel level, ulong issuerPlatformId, string reason)
        {
            try
            {
                if (!NetworkInfo.IsHost || targetPlatformId == 0UL) return;
                var data = new GalriBexPermissionChangeData { Protocol = 30, TargetPlatformId = targetPlatformId, PermissionLevel = (int)level, IssuerPlatformId = issuerPlatformId, Reason = reason ?? string.Empty };
                MessageRelay.RelayModule<GalriBexPermissionChangeHandler, GalriBexPermissionChangeData>(data, CommonMessageRoutes.ReliableToClients);
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "permissions.send", "FUSION_MESSAGE_SEND_FAILED", "retry=none", ex); }
        }

        /// <summary>
        /// Sends voice unreliably to an explicit list of small ids instead of a broadcast route.
        /// Empty voice, a null target array, a non-positive count or a missing local identity all
        /// return false before anything is built.
        /// </summary>
        internal static bool SendSquadRadioVoice(byte[] voiceBytes, int channelTeam, byte[] targetSmallIds, int targetCount, long sequence, ulong radioOwnerPlatformId = 0UL, byte radioOwnerSmallId = 0)
        {
            try
            {
                if (voiceBytes == null || voiceBytes.Length == 0 || targetSmallIds == null || targetCount <= 0) return false;
                if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity local)) return false;
                var data = new GalriBexSquadRadioVoiceData
                {
                    Protocol = 30,
                    SenderPlatformId = local.PlatformId,
                    SenderSmallId = local.SmallId,
                    ChannelTeam = channelTeam,
                    Sequence = sequence,
                    MatchId = MilsimModule.SessionMatchId,
                    RadioOwnerPlatformId = radioOwnerPlatformId,
                    RadioOwnerSmallId = radioOwnerSmallId,
                    VoiceBytes = voiceBytes
                };
                // Caps the target count at the array's length. Example: targetCount 5 with a
                // 3-byte array sends to 3 targets.
                int n = Math.Min(targetCount, targetSmallIds.Length);
                // Voice payloads larger than 65536 bytes are refused.
                if (n <= 0 || voiceBytes.Length > 65536) return false;
                // The targets are copied into an array of exactly n entries, so the route never
                // carries unused trailing ids.
                byte[] targets = new byte[n];
                Array.Copy(targetSmallIds, 0, targets, 0, n);
                _lastRadioSendShape = $"voice {voiceBytes.Length} B | targets {n}";
                MessageRoute route = new MessageRoute(new ArraySegment<byte>(targets, 0, n), NetworkChannel.Unreliable);
                MessageRelay.RelayModule<GalriBexSquadRadioVoiceHandler, GalriBexSquadRadioVoiceData>(data, route);
                return true;
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("squad_radio.voice_send_failed", 1);
                DiagnosticLog.Failure("Fusion", "squad_radio.send", "FUSION_RADIO_SEND_FAILED", $"{_lastRadioSendShape} retry=next_packet", ex);
                // The counter and the failure log run on every failure. The telemetry event is
                // limited to one per 10 seconds of GalriBexClock time.
                if (GalriBexClock.Now >= _nextRadioSendWarningAt) {
                    _nextRadioSendWarningAt = GalriBexClock.Now + 10f;
                    // Names the method of the innermost frame where the exception was thrown, or
                    // "?" when that frame cannot be read.
                    string origin = new StackTrace(ex, false).GetFrame(0)?.GetMethod()?.Name ?? "?";
                    DiagnosticsTelemetry.Event("fusion", "squad_radio_send_failed", "warning", $"{ex.GetType().Name}: {ex.Message} | {_lastRadioSendShape} | at {origin}");
                }
                return false;
            }
        }

        internal static void SendVehicleState(GalriBexVehicleDamageData data)
        {
            // Only the host sends vehicle state. On a client this does nothing and logs nothing.
            try { if (NetworkInfo.IsHost) MessageRelay.RelayModule<GalriBexVehicleDamageHandler, GalriBexVehicleDamageData>(data, CommonMessageRoutes.ReliableToClients); }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "vehicle_state.send", "FUSION_MESSAGE_SEND_FAILED", $"entity={data.EntityId} sequence={data.Sequence} retry=next_state", ex); }
        }

        /// <summary>
        /// Clears target first, then adds every registered, undestroyed entity with a positive id
        /// that has a PooleeExtender component. An exception clears the list again, so a caller
        /// sees either a full sweep or an empty list.
        /// </summary>
        internal static void CollectNetworkPoolees(List<(int entityId, Poolee poolee)> target)
        {
            target.Clear();
            try
            {
                foreach (var pair in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup)
                {
                    NetworkEntity entity = pair.Value;
                    if (entity == null || !entity.IsRegistered || entity.IsDestroyed || entity.ID <= 0) continue;
                    Poolee poolee = entity.GetExtender<PooleeExtender>()?.Component;
                    if (poolee != null) target.Add((entity.ID, poolee));
                }
            }
            catch { target.Clear(); }
        }

        /// <summary>
        /// Maps a pooled object to its network entity id through the PooleeExtender cache.
        /// Unregistered or destroyed entities, and ids of 0 or below, give false.
        /// </summary>
        internal static bool TryGetPooleeEntityId(Poolee poolee, out int entityId)
        {
            entityId = 0;
            try
            {
                if (poolee == null || !PooleeExtender.Cache.TryGet(poolee, out NetworkEntity entity) || entity == null || !entity.IsRegistered || entity.IsDestroyed) return false;
                entityId = entity.ID;
                return entityId > 0;
            }
            catch { entityId = 0; return false; }
        }


        /// <summary>
        /// The implicit Unity bool check on poolee also rejects destroyed objects. The entity must
        /// have an owner, and that owner must be the local player.
        /// </summary>
        internal static bool IsLocallyOwnedPoolee(Poolee poolee)
        {
            try
            { return poolee && PooleeExtender.Cache.TryGet(poolee, out NetworkEntity entity) && entity != null && entity.IsRegistered && !entity.IsDestroyed && entity.HasOwner && entity.IsOwner; }
            catch { return false; }
        }

        /// <summary>
        /// Unlike IsLocallyOwnedPoolee, this separates "unknown" (false) from "owned remotely"
        /// (true with locallyOwned false). It also requires the ID manager to map the entity's id
        /// back to the same instance, so a cached entity whose id now points elsewhere is rejected.
        /// </summary>
        internal static bool TryGetPooleeOwnership(Poolee poolee, out bool locallyOwned)
        {
            locallyOwned = false;
            try
            {
                if (!poolee || !PooleeExtender.Cache.TryGet(poolee, out NetworkEntity entity) || entity == null || !entity.IsRegistered || entity.IsDestroyed || !entity.HasOwner || NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(entity.ID) != entity) return false;
                locallyOwned = entity.IsOwner;
                return true;
            }
            catch { return false; }
        }

        internal static bool IsRemoteMagazine(Magazine magazine)
        {
            // True only for a magazine synced as a network entity that has an owner other than the
            // local player.
            try { return magazine && MagazineExtender.Cache.TryGet(magazine, out NetworkEntity entity) && entity != null && entity.HasOwner && !entity.IsOwner; }
            catch { return false; }
        }

        internal static bool NetworkDespawn(int entityId, bool despawnEffect)
        {
            // Accepts only 1 to 65535, because the id is narrowed to a ushort for the despawn
            // request.
            if (entityId <= 0 || entityId > ushort.MaxValue) return false;
            try { NetworkAssetSpawner.Despawn(new NetworkAssetSpawner.DespawnRequestInfo { EntityID = (ushort)entityId, DespawnEffect = despawnEffect }); return true; }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "entity.despawn", "FUSION_DESPAWN_FAILED", $"entity={entityId} retry=caller_policy", ex); return false; }
        }

        /// <summary>
        /// Builds a spawnable from the barcode, registers it, and passes the request and callbacks
        /// to FusionSpawnCompletionModule. True means only that the request was issued. Completion
        /// or failure arrives later through the callbacks.
        /// </summary>
        internal static bool NetworkSpawn(string barcode, Vector3 position, Quaternion rotation, Action<GameObject> onSpawned = null, Action<string> onFailed = null)
        {
            try
            {
                var spawnable = new Spawnable { crateRef = new Il2CppSLZ.Marrow.Warehouse.SpawnableCrateReference(barcode) };
                AssetSpawner.Register(spawnable);
                FusionSpawnCompletionModule.Spawn(new NetworkAssetSpawner.SpawnRequestInfo { Spawnable = spawnable, Position = position, Rotation = rotation, SpawnEffect = true }, barcode, onSpawned, onFailed);
                return true;
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "entity.spawn", "FUSION_SPAWN_FAILED", "asset=" + barcode + " result=request_not_issued retry=none", ex); return false; }
        }

        internal static bool TryGetLobbyName(out string lobbyName)
        {
            lobbyName = "";
            // The lobby name is trimmed, and a missing or blank name gives false.
            try { if (!IsNetworkActive()) return false; var info = LobbyInfoManager.LobbyInfo; lobbyName = info?.LobbyName?.Trim() ?? ""; return lobbyName.Length > 0; }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "lobby.name_read", "FUSION_LOBBY_NAME_FAILED", "result=name_unavailable retry=next_heartbeat", ex); return false; }
        }

        /// <summary>
        /// Finds the server code by reflection. It tries the static NetworkInfo property
        /// CurrentNetworkLayer, then Layer, and on the layer tries a ServerCode property, then a
        /// parameterless GetServerCode method. A non-string or blank result gives false.
        /// </summary>
        internal static bool TryGetServerCode(out string serverCode)
        {
            serverCode = "";
            try
            {
                if (!IsNetworkActive()) return false;
                object layer = typeof(NetworkInfo).GetProperty("CurrentNetworkLayer")?.GetValue(null)
                    ?? typeof(NetworkInfo).GetProperty("Layer")?.GetValue(null);
                if (layer == null) return false;
                Type type = layer.GetType();
                object value = type.GetProperty("ServerCode")?.GetValue(layer)
                    ?? type.GetMethod("GetServerCode", Type.EmptyTypes)?.Invoke(layer, null);
                serverCode = (value as string ?? "").Trim();
                return serverCode.Length > 0;
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "lobby.code_read", "FUSION_LOBBY_CODE_FAILED", "result=code_unavailable retry=manual", ex); return false; }
        }

        /// <summary>
        /// Trims the code and rejects it when empty. JoinServerByCode is found by reflection on
        /// NetworkHelper, and a warning with false is returned when that method does not exist.
        /// </summary>
        internal static bool TryJoinServerByCode(string serverCode)
        {
            try
            {
                serverCode = (serverCode ?? "").Trim();
                if (serverCode.Length == 0) return false;
                Type helper = typeof(NetworkInfo).Assembly.GetType("LabFusion.Network.NetworkHelper");
                MethodInfo join = helper?.GetMethod("JoinServerByCode", new Type[] { typeof(string) });
                if (join == null) { MelonLogger.Warning("[FusionSync] This LabFusion build has no JoinServerByCode"); return false; }
                join.Invoke(null, new object[] { serverCode });
                MelonLogger.Msg("[FusionSync] Joining Fusion server by code " + serverCode);
                return true;
            }
            catch (Exception ex) { DiagnosticLog.Failure("Fusion", "lobby.join", "FUSION_JOIN_FAILED", "result=join_not_started retry=manual", ex); return false; }
        }

        /// <summary>
        /// Host only. The player must still hold the small id with a valid identity, and the lobby
        /// host and the local player are refused. Every path sets result to a readable explanation.
        /// </summary>
        internal static bool TryKickLobbyPlayer(byte smallId, ulong platformId, string reason, out string result)
        {
            result = "No compatible LabFusion kick API was found";
            try
            {
                if (!NetworkInfo.IsHost) { result = "Only the Fusion lobby host can kick players"; return false; }
                if (!PlayerIDManager.HasPlayerID(smallId)) { result = "Player is no longer in the Fusion lobby"; return false; }
                PlayerID target = PlayerIDManager.GetPlayerID(smallId);
                if (PlayerID.IsNullOrInvalid(target)) { result = "Player identity changed before kick"; return false; }
                ulong resolved = FusionPlatformIdReader.Get(target);
                ulong localPlatform = FusionPlatformIdReader.Get(PlayerIDManager.LocalID);
                // Matching the local player by either small id or platform id refuses a target
                // that resolves to this same account.
                if (target.IsHost || smallId == PlayerIDManager.LocalID.SmallID || (resolved != 0UL && resolved == localPlatform)) { result = "Refusing to kick the lobby host/local player"; return false; }
                // A platform id of 0 on either side counts as a match. A real mismatch only warns,
                // and the kick still goes to whoever holds the small id now.
                bool exactPlatformMatch = platformId == 0UL || resolved == 0UL || resolved == platformId;
                if (!exactPlatformMatch) MelonLogger.Warning($"[FusionSync] Kick target platform mismatch: lobby small {smallId}, requested {platformId}, live {resolved}");
                NetworkHelper.KickUser(target);
                result = exactPlatformMatch ? "Kick sent through NetworkHelper.KickUser" : "Kick sent through NetworkHelper.KickUser using live lobby id";
                return true;
            }
            catch (Exception ex) { result = "Kick failed: " + ex.Message; DiagnosticLog.Failure("Fusion", "lobby.kick", "FUSION_KICK_FAILED", "retry=none", ex); }
            return false;
        }
    }
}
