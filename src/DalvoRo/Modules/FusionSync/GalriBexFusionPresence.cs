/*
 * Defines the payloads peers running this mod exchange as LabFusion module messages, most of them
 * paired with a handler that decodes the payload on arrival. Every handler reads its struct and
 * discards it unless Protocol equals 30, the value the Create factories stamp. Next it checks who
 * sent it: presence, fast presence, respawn, treatment and match-request messages take their
 * identity from the resolved sender, while capture, match-state and permission messages pass only
 * when resolved as coming from the host. Accepted data goes on to FusionSyncModule, MilsimModule,
 * CorpseModule or MilsimHostAccessModule. Any exception is logged and the message dropped.
 */
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.SDK.Messages;
using LabFusion.SDK.Modules;

namespace DalvoRo.Modules.FusionSync
{
    /// <summary>
    /// Full presence snapshot for one player: identity, level, status, medical condition, position
    /// and security fields, sent as one message.
    /// </summary>
    public struct GalriBexFusionPresenceData : INetSerializable
    {
        /// <summary>
        /// Every handler in this file drops a message whose Protocol is not 30, so peers stamping a
        /// different value ignore each other's messages of every kind here.
        /// </summary>
        public int Protocol;
        public long Sequence;
        public string Username;
        public string ModVersion;
        public string LevelName;
        public string Status;
        /// <summary>
        /// The sender's PlatformId and SmallId are not relied on: the handler overwrites both with
        /// the identity resolved from the received message before anything reads them.
        /// </summary>
        public ulong PlatformId;
        public byte SmallId;
        public bool IsHost;
        public string MedicalState;
        public string MedicalLifeId;
        public float BloodLoss;
        public float TotalTrauma;
        public float MovementScalar;
        public float HandlingScalar;
        public string MedicalSummary;
        public string RegionData;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public bool HasPosition;
        public string AccessLeaseProof;
        public int SecurityPolicyVersion;
        public string SecurityPolicyDigest;
        public string ProtectedExecutionState;
        public string SecurityBootstrapVersion;
        public string PlayerFlagCode;
        public string MissingAvatars;

        /// <summary>
        /// Builds a snapshot stamped with protocol 30, turning each null string parameter into an
        /// empty string. MedicalLifeId is read from MedicalModule.TreatmentLifeId rather than
        /// passed in, and MissingAvatars always starts empty, so a caller must set it on the
        /// returned copy for any to be sent.
        /// </summary>
        public static GalriBexFusionPresenceData Create(string username, string modVersion, string levelName, string status, ulong platformId, byte smallId, bool isHost, string medicalState, float bloodLoss, float totalTrauma, float movementScalar, float handlingScalar, string medicalSummary, string regionData, float positionX, float positionY, float positionZ, bool hasPosition, string accessLeaseProof, int securityPolicyVersion, string securityPolicyDigest, string protectedExecutionState, string securityBootstrapVersion, string playerFlagCode, long sequence)
        {
            return new GalriBexFusionPresenceData
            {
                Protocol = 30,
                Sequence = sequence,
                Username = username ?? string.Empty,
                ModVersion = modVersion ?? string.Empty,
                LevelName = levelName ?? string.Empty,
                Status = status ?? string.Empty,
                PlatformId = platformId,
                SmallId = smallId,
                IsHost = isHost,
                MedicalState = medicalState ?? string.Empty,
                MedicalLifeId = Medical.MedicalModule.TreatmentLifeId,
                BloodLoss = bloodLoss,
                TotalTrauma = totalTrauma,
                MovementScalar = movementScalar,
                HandlingScalar = handlingScalar,
                MedicalSummary = medicalSummary ?? string.Empty,
                RegionData = regionData ?? string.Empty,
                PositionX = positionX,
                PositionY = positionY,
                PositionZ = positionZ,
                HasPosition = hasPosition,
                AccessLeaseProof = accessLeaseProof ?? string.Empty,
                SecurityPolicyVersion = securityPolicyVersion,
                SecurityPolicyDigest = securityPolicyDigest ?? string.Empty,
                ProtectedExecutionState = protectedExecutionState ?? string.Empty,
                SecurityBootstrapVersion = securityBootstrapVersion ?? string.Empty,
                PlayerFlagCode = playerFlagCode ?? string.Empty,
                MissingAvatars = string.Empty
            };
        }

        /// <summary>
        /// Returns null to report no fixed encoded size, since the string fields make the length
        /// vary from message to message.
        /// </summary>
        public int? GetSize() => null;

        /// <summary>
        /// The same ref calls write the fields when sending and fill them when reading, so this
        /// order is the wire layout. Inserting, removing or reordering a line makes peers decode
        /// each other's fields into the wrong slots.
        /// </summary>
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref Username);
            serializer.SerializeValue(ref ModVersion);
            serializer.SerializeValue(ref LevelName);
            serializer.SerializeValue(ref Status);
            serializer.SerializeValue(ref PlatformId);
            serializer.SerializeValue(ref SmallId);
            serializer.SerializeValue(ref IsHost);
            serializer.SerializeValue(ref MedicalState);
            serializer.SerializeValue(ref MedicalLifeId);
            serializer.SerializeValue(ref BloodLoss);
            serializer.SerializeValue(ref TotalTrauma);
            serializer.SerializeValue(ref MovementScalar);
            serializer.SerializeValue(ref HandlingScalar);
            serializer.SerializeValue(ref MedicalSummary);
            serializer.SerializeValue(ref RegionData);
            serializer.SerializeValue(ref PositionX);
            serializer.SerializeValue(ref PositionY);
            serializer.SerializeValue(ref PositionZ);
            serializer.SerializeValue(ref HasPosition);
            serializer.SerializeValue(ref AccessLeaseProof);
            serializer.SerializeValue(ref SecurityPolicyVersion);
            serializer.SerializeValue(ref SecurityPolicyDigest);
            serializer.SerializeValue(ref ProtectedExecutionState);
            serializer.SerializeValue(ref SecurityBootstrapVersion);
            serializer.SerializeValue(ref PlayerFlagCode);
            serializer.SerializeValue(ref MissingAvatars);
        }
    }

    public sealed class GalriBexFusionPresenceHandler : ModuleMessageHandler
    {
        /// <summary>
        /// Decodes a full presence message, checks its protocol, replaces its identity with the
        /// resolved sender, then forwards it in two calls. Every rejection path returns before
        /// FusionSyncModule is touched.
        /// </summary>
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                GalriBexFusionPresenceData data = received.ReadData<GalriBexFusionPresenceData>();
                // The protocol check runs before identity resolution, so the mismatch log can
                // report the actual value sent.
                if (data.Protocol != 30)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", GetType().Name + ".receive", "FUSION_PROTOCOL_MISMATCH", "senderSlot=" + received.Sender + " expected=" + 30 + " actual=" + data.Protocol + " result=message_discarded");
                    return;
                }
                // The out arguments write straight into data.PlatformId and data.SmallId,
                // replacing whatever the payload claimed. If resolution fails, the message is
                // logged and dropped.
                if (!FusionMessageIdentity.TryResolveAuthoritativeSender(received, out data.PlatformId, out data.SmallId))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "presence.receive", "FUSION_SENDER_UNRESOLVED", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                // The host flag passed here comes from resolving the received message against the
                // host, not from data.IsHost. MedicalLifeId goes last, after Sequence.
                FusionSyncModule.ReceivePresence(data.Username, data.ModVersion, data.LevelName, data.Status, data.PlatformId, data.SmallId, FusionMessageIdentity.TryResolveAuthoritativeHost(received, out _, out _), data.MedicalState, data.BloodLoss, data.TotalTrauma, data.MovementScalar, data.HandlingScalar, data.MedicalSummary, data.RegionData, data.PositionX, data.PositionY, data.PositionZ, data.HasPosition, data.AccessLeaseProof, data.SecurityPolicyVersion, data.SecurityPolicyDigest, data.ProtectedExecutionState, data.SecurityBootstrapVersion, data.PlayerFlagCode, data.Sequence, data.MedicalLifeId);
                // Missing avatars are applied after presence, under the same resolved identity.
                FusionSyncModule.ReceiveMissingAvatars(data.PlatformId, data.SmallId, data.MissingAvatars);
            }
            catch (System.Exception ex)
            {
                // Any exception from reading or processing lands here and the message is dropped.
                // The retry tag is log text only, and nothing in this handler resends.
                Diagnostics.DiagnosticLog.Failure("Fusion", "presence.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=next_presence", ex);
            }
        }
    }

    /// <summary>
    /// Smaller presence update carrying status, medical scalars, position and heading. It has no
    /// names, level, medical summary or security fields, but it shares protocol 30 with the full
    /// snapshot.
    /// </summary>
    public struct GalriBexFusionFastPresenceData : INetSerializable
    {
        public int Protocol;
        public long Sequence;
        public ulong PlatformId;
        public byte SmallId;
        public string Status;
        public float BloodLoss;
        public float TotalTrauma;
        public float MovementScalar;
        public float HandlingScalar;
        public float PositionX;
        public float PositionY;
        public float PositionZ;
        public bool HasPosition;
        public float HeadingDegrees;

        public int? GetSize() => null;

        /// <summary>
        /// This field order is the wire layout for fast presence and is separate from the full
        /// presence layout. Both ends must list the fields in the same sequence.
        /// </summary>
        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref Sequence);
            serializer.SerializeValue(ref PlatformId);
            serializer.SerializeValue(ref SmallId);
            serializer.SerializeValue(ref Status);
            serializer.SerializeValue(ref BloodLoss);
            serializer.SerializeValue(ref TotalTrauma);
            serializer.SerializeValue(ref MovementScalar);
            serializer.SerializeValue(ref HandlingScalar);
            serializer.SerializeValue(ref PositionX);
            serializer.SerializeValue(ref PositionY);
            serializer.SerializeValue(ref PositionZ);
            serializer.SerializeValue(ref HasPosition);
            serializer.SerializeValue(ref HeadingDegrees);
        }
    }

    public sealed class GalriBexFusionFastPresenceHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                GalriBexFusionFastPresenceData fast = received.ReadData<GalriBexFusionFastPresenceData>();
                if (fast.Protocol != 30)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", GetType().Name + ".receive", "FUSION_PROTOCOL_MISMATCH", "senderSlot=" + received.Sender + " expected=" + 30 + " actual=" + fast.Protocol + " result=message_discarded");
                    return;
                }
                // As with full presence, the resolved sender's ids overwrite fast.PlatformId and
                // fast.SmallId before use.
                if (!FusionMessageIdentity.TryResolveAuthoritativeSender(received, out fast.PlatformId, out fast.SmallId))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "fast_presence.receive", "FUSION_SENDER_UNRESOLVED", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                // The whole struct, with its identity now replaced, is handed on in one call.
                FusionSyncModule.ReceiveFastPresence(fast);
            }
            catch (System.Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure("Fusion", "fast_presence.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=next_presence", ex);
            }
        }
    }

    /// <summary>
    /// Marks a remote player's respawn by a death sequence number.
    /// </summary>
    public struct GalriBexRespawnBoundaryData : INetSerializable
    {
        public int Protocol;
        public int DeathSequence;

        /// <summary>
        /// A fixed size of two 4-byte ints, 8 bytes, matching the two fields Serialize writes.
        /// </summary>
        public int? GetSize() => sizeof(int) * 2;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref DeathSequence);
        }
    }

    public sealed class GalriBexRespawnBoundaryHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                GalriBexRespawnBoundaryData boundary = received.ReadData<GalriBexRespawnBoundaryData>();
                // A wrong protocol or a DeathSequence of zero or below is dropped with no log
                // entry, unlike the other handlers. For example, DeathSequence 0 returns here, and
                // 1 continues.
                if (boundary.Protocol != 30 || boundary.DeathSequence <= 0) return;

                // The payload carries no identity, so platformId and smallId come only from
                // resolving the sender.
                if (!FusionMessageIdentity.TryResolveAuthoritativeSender(received, out var platformId, out var smallId))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "respawn_boundary.receive", "FUSION_SENDER_UNRESOLVED", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                // Only a positive DeathSequence from a resolved sender reaches the corpse queue.
                Corpses.CorpseModule.QueueRemoteRespawnBoundary(platformId, smallId, boundary.DeathSequence);
            }
            catch (System.Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure("Fusion", "respawn_boundary.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=none", ex);
            }
        }
    }

    /// <summary>
    /// Capture state for a level, with its payload as an opaque string.
    /// </summary>
    public struct GalriBexCaptureStateData : INetSerializable
    {
        public int Protocol;
        public string LevelName;
        public string Payload;

        public int? GetSize() => null;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref LevelName);
            serializer.SerializeValue(ref Payload);
        }
    }

    public sealed class GalriBexCaptureStateHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                GalriBexCaptureStateData data = received.ReadData<GalriBexCaptureStateData>();
                if (data.Protocol != 30)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", GetType().Name + ".receive", "FUSION_PROTOCOL_MISMATCH", "senderSlot=" + received.Sender + " expected=" + 30 + " actual=" + data.Protocol + " result=message_discarded");
                    return;
                }
                // Only a message resolved as coming from the host passes. The host ids are
                // discarded because ReceiveCaptureState takes only the level name and payload.
                if (!FusionMessageIdentity.TryResolveAuthoritativeHost(received, out _, out _))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "capture_state.receive", "FUSION_HOST_REQUIRED", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                Milsim.MilsimModule.ReceiveCaptureState(data.LevelName, data.Payload);
            }
            catch (System.Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure("Fusion", "capture_state.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=next_state", ex);
            }
        }
    }

    /// <summary>
    /// One struct serves both a caregiver's treatment request and the target's reply, told apart by
    /// IsResult. The handler checks size limits on its strings, and the reply echoes the request's
    /// RequestId, ids and identities.
    /// </summary>
    public struct GalriBexMedicalTreatmentData : INetSerializable
    {
        public int Protocol;
        public long RequestId;
        public string MatchId;
        public string LevelId;
        public string TargetLifeId;
        public string CaregiverName;
        public ulong CaregiverPlatformId;
        public byte CaregiverSmallId;
        public ulong TargetPlatformId;
        public byte TargetSmallId;
        public string TargetName;
        public string Treatment;
        public string Region;
        public float RequestedAt;
        public bool IsResult;
        public bool ResultAccepted;
        public string ResultMessage;

        /// <summary>
        /// Builds a request with IsResult false and an empty result. MatchId and LevelId come from
        /// MilsimModule and TargetLifeId from FusionSyncModule for the given target, so they
        /// reflect local state at the moment of the call.
        /// </summary>
        public static GalriBexMedicalTreatmentData Create(long requestId, string caregiverName, ulong caregiverPlatformId, byte caregiverSmallId, ulong targetPlatformId, byte targetSmallId, string targetName, string treatment, string region, float requestedAt)
        {
            return new GalriBexMedicalTreatmentData
            {
                Protocol = 30,
                RequestId = requestId,
                MatchId = Milsim.MilsimModule.SessionMatchId,
                LevelId = Milsim.MilsimModule.CurrentLevelBarcode,
                TargetLifeId = FusionSyncModule.GetTreatmentLifeId(targetPlatformId, targetSmallId),
                CaregiverName = caregiverName ?? string.Empty,
                CaregiverPlatformId = caregiverPlatformId,
                CaregiverSmallId = caregiverSmallId,
                TargetPlatformId = targetPlatformId,
                TargetSmallId = targetSmallId,
                TargetName = targetName ?? string.Empty,
                Treatment = treatment ?? string.Empty,
                Region = region ?? string.Empty,
                RequestedAt = requestedAt,
                IsResult = false,
                ResultAccepted = false,
                ResultMessage = string.Empty
            };
        }

        /// <summary>
        /// Builds the reply by copying every request field and setting IsResult true, with null
        /// strings turned into empty ones. The receiver can then match it by RequestId and
        /// TargetLifeId.
        /// </summary>
        public static GalriBexMedicalTreatmentData CreateResult(GalriBexMedicalTreatmentData request, bool accepted, string message)
        {
            return new GalriBexMedicalTreatmentData
            {
                Protocol = 30,
                RequestId = request.RequestId,
                MatchId = request.MatchId,
                LevelId = request.LevelId,
                TargetLifeId = request.TargetLifeId,
                CaregiverName = request.CaregiverName ?? string.Empty,
                CaregiverPlatformId = request.CaregiverPlatformId,
                CaregiverSmallId = request.CaregiverSmallId,
                TargetPlatformId = request.TargetPlatformId,
                TargetSmallId = request.TargetSmallId,
                TargetName = request.TargetName ?? string.Empty,
                Treatment = request.Treatment ?? string.Empty,
                Region = request.Region ?? string.Empty,
                RequestedAt = request.RequestedAt,
                IsResult = true,
                ResultAccepted = accepted,
                ResultMessage = message ?? string.Empty
            };
        }

        public int? GetSize() => null;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref RequestId);
            serializer.SerializeValue(ref MatchId);
            serializer.SerializeValue(ref LevelId);
            serializer.SerializeValue(ref TargetLifeId);
            serializer.SerializeValue(ref CaregiverName);
            serializer.SerializeValue(ref CaregiverPlatformId);
            serializer.SerializeValue(ref CaregiverSmallId);
            serializer.SerializeValue(ref TargetPlatformId);
            serializer.SerializeValue(ref TargetSmallId);
            serializer.SerializeValue(ref TargetName);
            serializer.SerializeValue(ref Treatment);
            serializer.SerializeValue(ref Region);
            serializer.SerializeValue(ref RequestedAt);
            serializer.SerializeValue(ref IsResult);
            serializer.SerializeValue(ref ResultAccepted);
            serializer.SerializeValue(ref ResultMessage);
        }
    }

    public sealed class GalriBexMedicalTreatmentHandler : ModuleMessageHandler
    {
        /// <summary>
        /// Validates a treatment request or result, fixes whose identity it carries, then passes it
        /// to FusionSyncModule.
        /// </summary>
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                GalriBexMedicalTreatmentData data = received.ReadData<GalriBexMedicalTreatmentData>();
                if (data.Protocol != 30)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", GetType().Name + ".receive", "FUSION_PROTOCOL_MISMATCH", "senderSlot=" + received.Sender + " expected=" + 30 + " actual=" + data.Protocol + " result=message_discarded");
                    return;
                }
                GalriBexMedicalTreatmentData incoming = data;
                // These stay 0 unless resolution runs. Resolution is the last condition in the
                // check below, so it runs only after every field check has passed.
                ulong senderPlatformId = 0;
                byte senderSmallId = 0;
                // Every rejection here is silent. Control and network must both be enabled.
                // TargetLifeId must parse as a Guid in N format, 32 hex digits without hyphens, so
                // a null or hyphenated id fails. A null string passes the length limits, because a
                // null ?.Length compares false. RequestId must be positive and RequestedAt finite,
                // so NaN or infinity drops the message.
                if (!FusionSyncModule.ControlEnabled || !FusionSyncModule.NetworkActive
                    || !System.Guid.TryParseExact(incoming.TargetLifeId, "N", out _)
                    || incoming.MatchId?.Length > 128 || incoming.LevelId?.Length > 512
                    || incoming.RequestId <= 0L || incoming.CaregiverName?.Length > 128
                    || incoming.TargetName?.Length > 128 || incoming.Treatment?.Length > 64
                    || incoming.Region?.Length > 64 || incoming.ResultMessage?.Length > 512
                    || !float.IsFinite(incoming.RequestedAt)
                    || !FusionMessageIdentity.TryResolveAuthoritativeSender(received, out senderPlatformId, out senderSmallId)) return;
                if (incoming.IsResult)
                {
                    // Accept only the final target result. Never rewrite result identity into a
                    // caregiver identity; that would turn a declining target into its own caregiver.
                    if (senderPlatformId != incoming.TargetPlatformId || senderSmallId != incoming.TargetSmallId) return;
                }
                else
                {
                    // For a request, the caregiver identity is the resolved sender, and the one in
                    // the payload is discarded.
                    incoming.CaregiverPlatformId = senderPlatformId;
                    incoming.CaregiverSmallId = senderSmallId;
                }
                // Requests and results both arrive here, and IsResult is the only field that tells
                // them apart.
                FusionSyncModule.ReceiveTreatmentRequest(incoming);
            }
            catch (System.Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure("Fusion", "medical_treatment.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=none", ex);
            }
        }
    }

    /// <summary>
    /// Match state from the host, with its payload as a string that the handler passes through
    /// MilsimStateTransport.
    /// </summary>
    public struct GalriBexMilsimStateData : INetSerializable
    {
        public int Protocol;
        public string HostName;
        public ulong HostPlatformId;
        public byte HostSmallId;
        public string Payload;

        /// <summary>
        /// Stamps protocol 30 and turns a null name or payload into an empty string.
        /// </summary>
        public static GalriBexMilsimStateData Create(string hostName, ulong hostPlatformId, byte hostSmallId, string payload)
        {
            return new GalriBexMilsimStateData { Protocol = 30, HostName = hostName ?? string.Empty, HostPlatformId = hostPlatformId, HostSmallId = hostSmallId, Payload = payload ?? string.Empty };
        }

        public int? GetSize() => null;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref HostName);
            serializer.SerializeValue(ref HostPlatformId);
            serializer.SerializeValue(ref HostSmallId);
            serializer.SerializeValue(ref Payload);
        }
    }

    public sealed class GalriBexMilsimStateHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            // Timing starts before decoding and ends in the finally block, so every path records
            // fusion_milsim_receive, including early returns and exceptions.
            long started = Diagnostics.PerformanceDiagnostics.BeginAlways();
            try
            {
                GalriBexMilsimStateData data = received.ReadData<GalriBexMilsimStateData>();
                if (data.Protocol != 30)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", GetType().Name + ".receive", "FUSION_PROTOCOL_MISMATCH", "senderSlot=" + received.Sender + " expected=" + 30 + " actual=" + data.Protocol + " result=message_discarded");
                    return;
                }
                // The resolved host ids overwrite the HostPlatformId and HostSmallId sent in the
                // payload, so TryAccept is keyed by the resolved host.
                if (!FusionMessageIdentity.TryResolveAuthoritativeHost(received, out data.HostPlatformId, out data.HostSmallId))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "match_state.receive", "FUSION_HOST_REQUIRED", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                // TryAccept outputs the payload that is actually applied, which need not be
                // data.Payload. A false result with a blank faultReason is dropped with no log at
                // all.
                if (MilsimStateTransport.TryAccept(data.HostPlatformId, data.Payload, out string payload, out string faultReason))
                {
                    // CommitAccepted runs only when ApplyRemoteState returns true, so a payload
                    // that TryAccept passed but the module refused is not committed.
                    if (Milsim.MilsimModule.ApplyRemoteState(data.HostName, payload))
                        MilsimStateTransport.CommitAccepted();
                }
                else if (!string.IsNullOrWhiteSpace(faultReason))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "match_state.reassemble", "FUSION_STATE_CHUNK_REJECTED", "senderSlot=" + received.Sender + " reason=" + faultReason + " result=chunk_discarded retry=next_state");
                    // Both stale reasons also raise an info telemetry event naming the host. Any
                    // other reason produces only the warning above.
                    if (string.Equals(faultReason, "EPOCH_STALE", System.StringComparison.Ordinal)
                        || string.Equals(faultReason, "REVISION_STALE", System.StringComparison.Ordinal))
                        Diagnostics.DiagnosticsTelemetry.Event("milsim", "stale_snapshot_rejected", "info", "host " + data.HostPlatformId + " | " + faultReason);
                }
            }
            catch (System.Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure("Fusion", "match_state.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=next_state", ex);
            }
            finally
            {
                Diagnostics.PerformanceDiagnostics.EndAlways("fusion_milsim_receive", started);
            }
        }
    }

    /// <summary>
    /// A player's match request, told apart by Kind, with two int values and a string value whose
    /// meaning depends on Kind.
    /// </summary>
    public struct GalriBexMilsimRequestData : INetSerializable
    {
        public int Protocol;
        public int Kind;
        public long RequestId;
        public string MatchId;
        public string LevelId;
        public string PlayerName;
        public ulong PlatformId;
        public byte SmallId;
        public ulong TargetPlatformId;
        public string TargetName;
        public int ValueA;
        public int ValueB;
        public string StringValue;

        /// <summary>
        /// Each call draws a new RequestId from FusionSyncModule.NextRequestSequence and stamps the
        /// current match and level ids. The PlatformId and SmallId given here are replaced on
        /// receipt.
        /// </summary>
        public static GalriBexMilsimRequestData Create(int kind, string playerName, ulong platformId, byte smallId, ulong targetPlatformId, string targetName, int valueA, int valueB, string stringValue)
        {
            return new GalriBexMilsimRequestData
            {
                Protocol = 30,
                Kind = kind,
                RequestId = FusionSyncModule.NextRequestSequence(),
                MatchId = Milsim.MilsimModule.SessionMatchId,
                LevelId = Milsim.MilsimModule.CurrentLevelBarcode,
                PlayerName = playerName ?? string.Empty,
                PlatformId = platformId,
                SmallId = smallId,
                TargetPlatformId = targetPlatformId,
                TargetName = targetName ?? string.Empty,
                ValueA = valueA,
                ValueB = valueB,
                StringValue = stringValue ?? string.Empty
            };
        }

        public int? GetSize() => null;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref Kind);
            serializer.SerializeValue(ref RequestId);
            serializer.SerializeValue(ref MatchId);
            serializer.SerializeValue(ref LevelId);
            serializer.SerializeValue(ref PlayerName);
            serializer.SerializeValue(ref PlatformId);
            serializer.SerializeValue(ref SmallId);
            serializer.SerializeValue(ref TargetPlatformId);
            serializer.SerializeValue(ref TargetName);
            serializer.SerializeValue(ref ValueA);
            serializer.SerializeValue(ref ValueB);
            serializer.SerializeValue(ref StringValue);
        }
    }

    public sealed class GalriBexMilsimRequestHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                GalriBexMilsimRequestData data = received.ReadData<GalriBexMilsimRequestData>();
                if (data.Protocol != 30)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", GetType().Name + ".receive", "FUSION_PROTOCOL_MISMATCH", "senderSlot=" + received.Sender + " expected=" + 30 + " actual=" + data.Protocol + " result=message_discarded");
                    return;
                }
                // The resolved sender overwrites data.PlatformId and data.SmallId, so every check
                // after this one sees the real sender.
                if (!FusionMessageIdentity.TryResolveAuthoritativeSender(received, out data.PlatformId, out data.SmallId))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "match_request.receive", "FUSION_SENDER_UNRESOLVED", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                // AcceptMilsimRequest sees the whole struct, including RequestId, MatchId, LevelId
                // and SmallId, none of which ReceiveRequest is given. A false result drops the
                // request with no log entry.
                if (!FusionSyncModule.AcceptMilsimRequest(data))
                    return;
                // Only the resolved PlatformId identifies the requester from here on.
                Milsim.MilsimModule.ReceiveRequest(data.Kind, data.PlayerName, data.PlatformId, data.TargetPlatformId, data.TargetName, data.ValueA, data.ValueB, data.StringValue);
            }
            catch (System.Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure("Fusion", "match_request.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=none", ex);
            }
        }
    }

    /// <summary>
    /// Sets the permission level of a target platform id, with an issuer and a reason.
    /// </summary>
    public struct GalriBexPermissionChangeData : INetSerializable
    {
        public int Protocol;
        public ulong TargetPlatformId;
        public int PermissionLevel;
        public ulong IssuerPlatformId;
        public string Reason;

        public int? GetSize() => null;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref TargetPlatformId);
            serializer.SerializeValue(ref PermissionLevel);
            serializer.SerializeValue(ref IssuerPlatformId);
            serializer.SerializeValue(ref Reason);
        }
    }

    public sealed class GalriBexPermissionChangeHandler : ModuleMessageHandler
    {
        protected override void OnHandleMessage(ReceivedMessage received)
        {
            try
            {
                GalriBexPermissionChangeData data = received.ReadData<GalriBexPermissionChangeData>();
                if (data.Protocol != 30)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", GetType().Name + ".receive", "FUSION_PROTOCOL_MISMATCH", "senderSlot=" + received.Sender + " expected=" + 30 + " actual=" + data.Protocol + " result=message_discarded");
                    return;
                }
                // Only a message resolved as coming from the host passes, and hostPlatformId is
                // kept for the issuer checks below.
                if (!FusionMessageIdentity.TryResolveAuthoritativeHost(received, out var hostPlatformId, out _))
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "host_access.receive", "FUSION_HOST_REQUIRED", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                // An IssuerPlatformId of 0 is accepted as unset. Any other value must equal the
                // resolved host: if the host resolves to 42, an issuer of 42 or 0 passes, and an
                // issuer of 7 is logged and dropped.
                if (data.IssuerPlatformId != 0 && data.IssuerPlatformId != hostPlatformId)
                {
                    Diagnostics.DiagnosticLog.Warning("Fusion", "host_access.receive", "FUSION_ISSUER_MISMATCH", "senderSlot=" + received.Sender + " result=message_discarded");
                    return;
                }
                // A PermissionLevel value that names no member of GalriBexPermissionLevel becomes
                // Guest, so an unknown number never becomes an undefined enum value.
                Milsim.GalriBexPermissionLevel level = System.Enum.IsDefined(typeof(Milsim.GalriBexPermissionLevel), data.PermissionLevel)
                    ? (Milsim.GalriBexPermissionLevel)data.PermissionLevel : Milsim.GalriBexPermissionLevel.Guest;
                // The issuer passed on is the resolved host, not the IssuerPlatformId from the
                // payload.
                Milsim.MilsimHostAccessModule.ReceivePermissionChange(
                    data.TargetPlatformId,
                    level,
                    hostPlatformId,
                    data.Reason);
            }
            catch (System.Exception ex)
            {
                Diagnostics.DiagnosticLog.Failure("Fusion", "host_access.receive", "FUSION_MESSAGE_PROCESSING_FAILED", "senderSlot=" + received.Sender + " result=message_discarded retry=none", ex);
            }
        }
    }

    /// <summary>
    /// Carries one kill: an event id, the killer's and victim's platform ids and the victim's
    /// faction id and name, serialized in that order.
    /// </summary>
    public struct GalriBexKillConfirmedData : INetSerializable
    {
        public int Protocol;
        public string EventId;
        public ulong KillerPlatformId;
        public ulong VictimPlatformId;
        public string VictimFactionId;
        public string VictimFactionName;

        public int? GetSize() => null;

        public void Serialize(INetSerializer serializer)
        {
            serializer.SerializeValue(ref Protocol);
            serializer.SerializeValue(ref EventId);
            serializer.SerializeValue(ref KillerPlatformId);
            serializer.SerializeValue(ref VictimPlatformId);
            serializer.SerializeValue(ref VictimFactionId);
            serializer.SerializeValue(ref VictimFactionName);
        }
    }
}
