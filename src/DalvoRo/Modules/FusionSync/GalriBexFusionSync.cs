/*
 * Receives LabFusion module messages for kill confirmations, squad radio voice and vehicle damage
 * state, checks them, and hands them to the statistics, squad radio and vehicle damage modules.
 * Each handler reads its payload and drops it unless its protocol field equals 30. It then checks
 * who sent it through FusionMessageIdentity before forwarding. Identity checks build on each
 * other: a live sender, then an authoritative sender (sync control on, network active, connection
 * admitted), then the authoritative host. Any exception inside a handler is logged as a failure
 * and the message is discarded.
 */
using System;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.FusionSync;

public sealed class GalriBexKillConfirmedHandler : ModuleMessageHandler {
    protected override void OnHandleMessage(ReceivedMessage received) {
        try {
            var data = received.ReadData<GalriBexKillConfirmedData>();
            // Unlike the other handlers, a protocol mismatch here is recorded as a dropped
            // confirmation against the killer id carried in the payload, not only logged.
            if (data.Protocol != 30) {
                GameplayStatisticsModule.NoteKillConfirmationDropped(
                    GalriBex.UI.Core.Statistics.StatisticsIgnoreReason.ProtocolMismatch,
                    data.KillerPlatformId,
                    $"victim protocol {data.Protocol} | local {30} | event {data.EventId}");
                return;
            }

            // The out argument overwrites the payload's victim id with the resolved sender's
            // platform id, so the victim is always the peer that sent the message. On failure it
            // is left at 0. The killer id is still taken from the payload as sent.
            if (!FusionMessageIdentity.TryResolveAuthoritativeSender(
                    received,
                    out data.VictimPlatformId,
                    out _)) {
                DiagnosticLog.Warning(
                    "Fusion",
                    "kill_confirmation.receive",
                    "FUSION_VICTIM_UNRESOLVED",
                    $"senderSlot={received.Sender} result=message_discarded",
                    null);
                GameplayStatisticsModule.NoteKillConfirmationDropped(
                    GalriBex.UI.Core.Statistics.StatisticsIgnoreReason.UnresolvedSender,
                    data.KillerPlatformId,
                    "event " + data.EventId);
                return;
            }
            GameplayStatisticsModule.ReceiveKillConfirmation(
                data.EventId,
                data.KillerPlatformId,
                data.VictimPlatformId,
                data.VictimFactionId,
                data.VictimFactionName);
        }
        catch (Exception exception) {
            // This catch also covers failures inside ReadData, so a malformed payload is logged
            // and dropped rather than thrown to the caller.
            DiagnosticLog.Failure(
                "Fusion",
                "kill_confirmation.receive",
                "FUSION_MESSAGE_PROCESSING_FAILED",
                $"senderSlot={received.Sender} result=message_discarded retry=none",
                exception);
        }
    }
}

/// <summary>
/// Voice payload for squad radio. The order of the SerializeValue calls in Serialize is the wire
/// layout that both ends must share.
/// </summary>
public struct GalriBexSquadRadioVoiceData : INetSerializable {
    public int Protocol;
    public ulong SenderPlatformId;
    public byte SenderSmallId;
    public int ChannelTeam;
    public ulong RadioOwnerPlatformId;
    public byte RadioOwnerSmallId;
    public long Sequence;
    public string MatchId;
    public byte[] VoiceBytes;

    /// <summary>
    /// Returns null, so no size is reported before serialization.
    /// </summary>
    public int? GetSize() {
        return default;
    }

    /// <summary>
    /// The same method both writes and reads, depending on the serializer, so reordering, adding or
    /// removing a call changes the layout and breaks exchange with peers still using protocol 30.
    /// </summary>
    public void Serialize(INetSerializer serializer) {
        serializer.SerializeValue(ref Protocol);
        serializer.SerializeValue(ref SenderPlatformId);
        serializer.SerializeValue(ref SenderSmallId);
        serializer.SerializeValue(ref ChannelTeam);
        serializer.SerializeValue(ref RadioOwnerPlatformId);
        serializer.SerializeValue(ref RadioOwnerSmallId);
        serializer.SerializeValue(ref Sequence);
        serializer.SerializeValue(ref MatchId);
        serializer.SerializeValue(ref VoiceBytes);
    }
}

public sealed class GalriBexSquadRadioVoiceHandler : ModuleMessageHandler {
    protected override void OnHandleMessage(ReceivedMessage received) {
        try {
            var data = received.ReadData<GalriBexSquadRadioVoiceData>();
            if (data.Protocol != 30) {
                DiagnosticLog.Warning(
                    "Fusion",
                    GetType().Name + ".receive",
                    "FUSION_PROTOCOL_MISMATCH",
                    $"senderSlot={received.Sender} expected={30} actual={data.Protocol} result=message_discarded",
                    null);
                return;
            }

            // Rejected payloads are dropped without a log entry. Voice data must be 1 to 65536
            // bytes: 65536 passes, 65537 fails. Sequence must be positive, and the match id must
            // be 1 to 128 characters.
            if (data.VoiceBytes == null
                || data.VoiceBytes.Length == 0
                || data.VoiceBytes.Length > 65536
                || data.Sequence <= 0
                || string.IsNullOrEmpty(data.MatchId)
                || data.MatchId.Length > 128) {
                return;
            }

            // The sender id fields are overwritten with the resolved identity, so SquadRadioModule
            // sees the verified sender rather than the claimed one. The radio owner fields are
            // passed on exactly as received.
            if (!FusionMessageIdentity.TryResolveAuthoritativeSender(
                    received,
                    out data.SenderPlatformId,
                    out data.SenderSmallId)) {
                DiagnosticLog.Warning(
                    "Fusion",
                    "squad_radio.receive",
                    "FUSION_SENDER_UNRESOLVED",
                    $"senderSlot={received.Sender} result=message_discarded",
                    null);
                return;
            }
            SquadRadioModule.ReceiveRadioVoice(data);
        }
        catch (Exception exception) {
            // The retry value is only log text; this handler does not re-queue anything.
            DiagnosticLog.Failure("Fusion", "squad_radio.receive", "FUSION_MESSAGE_PROCESSING_FAILED", $"senderSlot={received.Sender} result=message_discarded retry=next_packet", exception);
        }
    }
}

public struct GalriBexVehicleDamageData : INetSerializable {
    /// <summary>
    /// The only Operation value the handler acts on. Messages with any other value are dropped
    /// silently after the protocol check.
    /// </summary>
    public const int StateOperation = 2;

    public int Protocol;
    public int Operation;
    public int EntityId;
    public int Sequence;
    public float HitX;
    public float HitY;
    public float HitZ;
    public string Barcode;
    public string DisplayName;
    public string Profile;
    public float Health;
    public float MaxHealth;
    public int Stage;
    public int AntiTankHitCount;
    public float WreckLifetime;
    public bool ExplodesOnDestroy;
    public bool TriggerDestructionEffects;

    public int? GetSize() {
        return default;
    }

    public void Serialize(INetSerializer serializer) {
        serializer.SerializeValue(ref Protocol);
        serializer.SerializeValue(ref Operation);
        serializer.SerializeValue(ref EntityId);
        serializer.SerializeValue(ref Sequence);
        serializer.SerializeValue(ref HitX);
        serializer.SerializeValue(ref HitY);
        serializer.SerializeValue(ref HitZ);
        serializer.SerializeValue(ref Barcode);
        serializer.SerializeValue(ref DisplayName);
        serializer.SerializeValue(ref Profile);
        serializer.SerializeValue(ref Health);
        serializer.SerializeValue(ref MaxHealth);
        serializer.SerializeValue(ref Stage);
        serializer.SerializeValue(ref AntiTankHitCount);
        serializer.SerializeValue(ref WreckLifetime);
        serializer.SerializeValue(ref ExplodesOnDestroy);
        serializer.SerializeValue(ref TriggerDestructionEffects);
    }
}

public sealed class GalriBexVehicleDamageHandler : ModuleMessageHandler {
    protected override void OnHandleMessage(ReceivedMessage received) {
        try {
            var data = received.ReadData<GalriBexVehicleDamageData>();
            if (data.Protocol != 30) {
                DiagnosticLog.Warning(
                    "Fusion",
                    GetType().Name + ".receive",
                    "FUSION_PROTOCOL_MISMATCH",
                    $"senderSlot={received.Sender} expected={30} actual={data.Protocol} result=message_discarded",
                    null);
                return;
            }

            if (data.Operation != GalriBexVehicleDamageData.StateOperation)
                return;
            // Vehicle state is accepted only from the host. Host verification runs the full
            // authoritative sender check first, so every sender gate applies here too.
            if (!FusionMessageIdentity.TryResolveAuthoritativeHost(received, out _, out _)) {
                DiagnosticLog.Warning("Fusion", "vehicle_state.receive", "FUSION_HOST_REQUIRED", $"senderSlot={received.Sender} result=message_discarded", null);
                return;
            }
            VehicleDamageModule.ReceiveNetworkState(data);
        }
        catch (Exception exception) {
            DiagnosticLog.Failure(
                "Fusion",
                "vehicle_state.receive",
                "FUSION_MESSAGE_PROCESSING_FAILED",
                $"senderSlot={received.Sender} result=message_discarded retry=next_state",
                exception);
        }
    }
}

/// <summary>
/// Resolves the Fusion sender slot of a received message into a verified identity. Each method
/// catches its own exceptions, logs them and returns false with its outputs reset.
/// </summary>
internal static class FusionMessageIdentity {
    /// <summary>
    /// Succeeds only when a server is running, the message has a sender slot, that slot maps to a
    /// valid PlayerID and its platform id is nonzero.
    /// </summary>
    internal static bool TryResolveLiveSender(
        ReceivedMessage received,
        out PlayerID playerId) {
        playerId = null;
        try {
            if (!NetworkInfo.HasServer ||
                !received.Sender.HasValue ||
                !PlayerIDManager.HasPlayerID(received.Sender.Value))
                return false;

            playerId = PlayerIDManager.GetPlayerID(received.Sender.Value);
            if (PlayerID.IsNullOrInvalid(playerId))
                return false;

            // If the platform id is 0, this returns false while playerId is still set, so callers
            // must check the return value, not the output.
            return FusionPlatformIdReader.Get(playerId) != 0;
        }
        catch (Exception exception) {
            DiagnosticLog.Warning(
                "Fusion",
                "sender.resolve_live",
                "FUSION_IDENTITY_LOOKUP_FAILED",
                $"senderSlot={received.Sender} result=identity_unresolved retry=next_message",
                exception);
            playerId = null;
            return false;
        }
    }

    /// <summary>
    /// Adds the module gates and connection admission on top of the live sender check. Both outputs
    /// stay 0 unless every check passes, and true always comes with a nonzero platform id.
    /// </summary>
    internal static bool TryResolveAuthoritativeSender(
        ReceivedMessage received,
        out ulong platformId,
        out byte smallId) {
        platformId = 0;
        smallId = 0;
        // Checked before the try block, so a disabled or inactive sync module rejects messages
        // without touching player lookups.
        if (!FusionSyncModule.ControlEnabled
            || !FusionSyncModule.NetworkActive)
            return false;

        try {
            if (!TryResolveLiveSender(received, out PlayerID playerId))
                return false;

            if (!GalriBexInstallModule.IsConnectionAdmitted(playerId))
                return false;

            platformId = FusionPlatformIdReader.Get(playerId);
            smallId = playerId.SmallID;
            return platformId != 0;
        }
        catch (Exception exception) {
            DiagnosticLog.Warning(
                "Fusion",
                "sender.verify",
                "FUSION_IDENTITY_VERIFICATION_FAILED",
                $"senderSlot={received.Sender} result=identity_unresolved retry=next_message",
                exception);
            platformId = 0;
            smallId = 0;
            return false;
        }
    }

    /// <summary>
    /// Both outputs are set only when the sender passes every host check. Any earlier exit leaves
    /// them at 0.
    /// </summary>
    internal static bool TryResolveAuthoritativeHost(
        ReceivedMessage received,
        out ulong platformId,
        out byte smallId) {
        platformId = 0;
        smallId = 0;
        try {
            if (!TryResolveAuthoritativeSender(received, out ulong senderPlatformId, out byte senderSmallId))
                return false;
            // The PlayerID is fetched again by the verified small id, so the host flag and the
            // comparisons below use the current registry entry.
            PlayerID sender = PlayerIDManager.GetPlayerID(senderSmallId);
            PlayerID host = PlayerIDManager.GetHostID();
            // All three must agree: the sender is flagged as host, its platform id matches the
            // host's platform id, and its small id matches the host's small id. A sender that
            // passes one check but not the others is rejected.
            if (PlayerID.IsNullOrInvalid(sender)
                || PlayerID.IsNullOrInvalid(host)
                || !sender.IsHost
                || senderPlatformId != FusionPlatformIdReader.Get(host)
                || sender.SmallID != host.SmallID)
                return false;
            platformId = senderPlatformId;
            smallId = senderSmallId;
            return true;
        }
        catch (Exception exception) {
            DiagnosticLog.Warning(
                "Fusion", "host.verify", "FUSION_HOST_VERIFICATION_FAILED",
                $"senderSlot={received.Sender} result=host_unresolved retry=next_message",
                exception);
            platformId = 0;
            smallId = 0;
            return false;
        }
    }
}
