/*
 * Tracks the other players in a Fusion lobby who run this mod, and exchanges presence and medical
 * treatment messages with them. Update runs the schedule. It tears state down in singleplayer,
 * while disabled or on leaving a lobby. After a join or a roster change it holds sends for a short
 * window, then refreshes the local record, sends fast presence, checks for medical changes and
 * sends reliable heartbeats. Peer records live in one shared dictionary, and the local player's
 * own record is written through the same receive methods as remote ones. A treatment goes from
 * RequestTreatment on the caregiver to ReceiveTreatmentRequest on the patient, and the answer
 * comes back through ReceiveTreatmentResult; TreatmentLedger pairs requests with results and drops
 * duplicates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.FusionSync
{
    internal static class FusionSyncModule
    {
        /// <summary>
        /// Written into every fast presence packet and logged on lobby join next to the mod
        /// version.
        /// </summary>
        internal const int ProtocolVersion = 30;

        /// <summary>
        /// Points at the same object stored in _peers for this player. ReceivePresence and
        /// RebuildPeerViews set it; remote-peer clears keep it.
        /// </summary>
        private static FusionSyncPeer _localPeer;
        /// <summary>
        /// Set by Update while sync is turned off inside an active lobby. It keeps ControlEnabled
        /// false until the lobby is left, so turning Enabled back on mid-lobby does not resume sync
        /// until the next join.
        /// </summary>
        private static bool _disablePending;
        /// <summary>
        /// Makes the disabled-state teardown in Update run once per disable rather than every
        /// frame.
        /// </summary>
        private static bool _controlSuspended;
        /// <summary>
        /// Character caps enforced by BoundPresenceText. Longer reliable-presence text is
        /// truncated, while fast presence drops the whole packet when its status exceeds
        /// StatusMaxChars.
        /// </summary>
        private const int UsernameMaxChars = 128;
        private const int ModVersionMaxChars = 64;
        private const int LevelNameMaxChars = 256;
        private const int StatusMaxChars = 256;
        private const int MedicalStateMaxChars = 64;
        private const int MedicalSummaryMaxChars = 2048;
        private const int RegionDataMaxChars = 8192;
        private const int AccessLeaseProofMaxChars = 4096;
        private const int CodeModDigestMaxChars = 256;
        private const int CodeModStateMaxChars = 128;
        private const int CodeModDetailsMaxChars = 64;
        private const int PlayerFlagCodeMaxChars = 128;
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<bool> _pLogPeerChanges;
        private static MelonPreferences_Entry<float> _pHeartbeatInterval;
        private static MelonPreferences_Entry<float> _pPeerTimeout;
        /// <summary>
        /// Schedule times compared against GalriBexClock.Now. A value of 0 means the action is due
        /// at the next eligible Update.
        /// </summary>
        private static float _nextHeartbeatTime;
        private static float _nextRegisterAttemptTime;
        private static float _nextLocalRefreshTime;
        private static float _nextFastPresenceTime;
        private static float _nextMedicalChangeCheck;
        /// <summary>
        /// Network state seen on the previous Update, used to detect the join and leave edges.
        /// </summary>
        private static bool _wasNetworkActive;
        /// <summary>
        /// Hold applied to all outgoing presence after a join or a lobby player-count change. For
        /// example, joining at Now=100 allows sends from Now=102.
        /// </summary>
        private const float NetworkSendStabilizationSeconds = 2.0f;
        /// <summary>
        /// Holds remote peers and the local peer, keyed by GetPeerKey.
        /// </summary>
        private static readonly Dictionary<string, FusionSyncPeer> _peers = new Dictionary<string, FusionSyncPeer>();
        /// <summary>
        /// Reused scratch list so keys can be collected first and removed afterwards, outside the
        /// dictionary enumeration.
        /// </summary>
        private static readonly List<string> _removeBuffer = new List<string>();
        /// <summary>
        /// Sorted snapshot of remote peers. It is rebuilt only when a peer is added or removed, so
        /// later changes to IsHost or names do not reorder it until the next rebuild.
        /// </summary>
        private static FusionSyncPeer[] _remotePeerView = Array.Empty<FusionSyncPeer>();

        /// <summary>
        /// Runtime copies of the settings. Init loads them from MelonPreferences and SavePrefs
        /// writes them back.
        /// </summary>
        internal static bool Enabled = true;
        internal static bool LogPeerChanges = true;
        internal static float HeartbeatInterval = 5f;
        internal static float PeerTimeout = 20f;
        internal static string ModuleVersion => ModAutoUpdateModule.InstalledVersion;
        /// <summary>
        /// False both when the user disabled sync and while a disable is still waiting for the
        /// lobby to end.
        /// </summary>
        internal static bool ControlEnabled => Enabled && !_disablePending;
        /// <summary>
        /// Last treatment request id issued by this client; see RequestTreatment.
        /// </summary>
        private static long _treatmentSequence;
        /// <summary>
        /// Signature of the medical data in the last heartbeat. Update compares against it once a
        /// second to send a heartbeat early when the local medical state changes.
        /// </summary>
        private static string _lastReliableMedicalSignature = "";
        private static string _currentScene = "Unknown";
        /// <summary>
        /// A value of -1 means sends are not allowed. Otherwise it is the clock time from which
        /// NetworkSendReady becomes true.
        /// </summary>
        private static float _networkSendReadyAt = -1f;
        /// <summary>
        /// A value of -1 means no count has been read yet, so the first reading after a join only
        /// records the count and does not start another hold.
        /// </summary>
        private static int _lastLobbyPlayerCount = -1;
        private static readonly TreatmentLedger Treatments = new TreatmentLedger();
        private static readonly RequestSequenceLedger Requests = new RequestSequenceLedger();
        /// <summary>
        /// Both counters start at the current UTC tick count, so sequences sent after a restart
        /// normally exceed those sent before it.
        /// </summary>
        private static long _requestSequence = DateTime.UtcNow.Ticks;
        private static long _presenceSequence = DateTime.UtcNow.Ticks;

        /// <summary>
        /// Returns max(previous+1, current ticks), so ids strictly increase even if the clock
        /// stalls or steps back. For example, previous 1000 with clock 900 gives 1001.
        /// </summary>
        internal static long NextRequestSequence() => _requestSequence =
            Math.Max(_requestSequence + 1L, DateTime.UtcNow.Ticks);

        /// <summary>
        /// Accepts a session request only when this client can manage the session, sync is on, the
        /// lobby is active, and the request's match and level equal the current ones.
        /// Requests.Accept then rejects replays or older ids for that sender within that level and
        /// match.
        /// </summary>
        internal static bool AcceptMilsimRequest(GalriBexMilsimRequestData data)
        {
            if (!MilsimModule.CanManage || !ControlEnabled || !NetworkActive ||
                !string.Equals(data.MatchId, MilsimModule.SessionMatchId, StringComparison.Ordinal) ||
                !string.Equals(data.LevelId, MilsimModule.CurrentLevelBarcode, StringComparison.Ordinal))
            {
                PerformanceDiagnostics.Increment("fusion.request_context_rejected");
                return false;
            }
            // The scope key joins level and match, for example "L|M" for level "L" and match "M",
            // so request ids are tracked per level and match.
            bool accepted = Requests.Accept(data.LevelId + "|" + data.MatchId,
                data.PlatformId, data.RequestId);
            if (!accepted) PerformanceDiagnostics.Increment("fusion.request_duplicate_or_stale");
            return accepted;
        }

        /// <summary>
        /// Builds the ledger key from five fields. It must equal, field for field, the key that
        /// RequestTreatment registered, or ReceiveTreatmentResult will not find the pending entry.
        /// </summary>
        private static TreatmentLedger.Key TreatmentKey(GalriBexMedicalTreatmentData data) =>
            new TreatmentLedger.Key(data.RequestId, data.CaregiverPlatformId,
                data.TargetPlatformId, data.Treatment, data.Region);
        /// <summary>
        /// Text shown for the latest treatment outcome. TreatmentFeedbackVersion increases each
        /// time it or LastTreatmentAccepted changes, so readers can detect a new outcome.
        /// </summary>
        private static string _lastTreatmentFeedback = "";
        private static int _networkActiveFrame = -1;

        internal static IReadOnlyList<FusionSyncPeer> Peers => _remotePeerView;
        internal static FusionSyncPeer LocalPeer => _localPeer;
        internal static int TreatmentFeedbackVersion { get; private set; }
        internal static string LastTreatmentFeedback => _lastTreatmentFeedback;
        internal static bool LastTreatmentAccepted { get; private set; }
        internal static bool LastTreatmentWasCpr { get; private set; }

        /// <summary>
        /// Scans every peer linearly. Id 0 returns null at once because peers known only by slot
        /// carry platform id 0 and would otherwise match.
        /// </summary>
        internal static FusionSyncPeer GetPeerByPlatformId(ulong platformId)
        {
            if (platformId == 0)
                return null;

            foreach (var peer in _peers.Values)
            {
                if (peer != null && peer.PlatformId == platformId)
                    return peer;
            }

            return null;
        }
        internal static bool FusionAvailable => FusionSyncCompat.IsAvailable;
        internal static bool FusionRegistered => FusionSyncCompat.IsRegistered;
        /// <summary>
        /// True only after the stabilization hold set on join or roster change has passed; while
        /// not networked it is always false.
        /// </summary>
        internal static bool NetworkSendReady => NetworkActive &&
            _networkSendReadyAt >= 0f &&
            GalriBexClock.Now >= _networkSendReadyAt;
        /// <summary>
        /// Queries Fusion at most once per frame and reuses the answer for later reads in that
        /// frame. Singleplayer returns false without querying.
        /// </summary>
        internal static bool NetworkActive
        {
            get
            {
                if (GalriBexRuntime.IsSingleplayerMode) return false;
                int frame = GalriBexClock.Frame;
                if (_networkActiveFrame == frame) return _networkActiveCached;
                _networkActiveCached = FusionSyncCompat.IsNetworkActive();
                _networkActiveFrame = frame;
                return _networkActiveCached;
            }
        }
        private static bool _networkActiveCached;

        /// <summary>
        /// Prefers the full local identity. If that is missing or has id 0, it falls back to the
        /// separate platform-id lookup, and 0 still counts as failure.
        /// </summary>
        internal static bool TryGetLocalPlatformId(out ulong platformId)
        {
            platformId = 0;

            if (FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity identity) && identity.PlatformId != 0)
            {
                platformId = identity.PlatformId;
                return true;
            }

            return FusionSyncCompat.TryGetLocalPlatformId(out platformId) && platformId != 0;
        }

        /// <summary>
        /// Each preference entry is created with the current static value as its default and then
        /// read back, so saved values replace the defaults.
        /// </summary>
        internal static void Init()
        {
            _prefs               = MelonPreferences.CreateCategory("GalriBex_FusionSync");
            _pEnabled            = _prefs.CreateEntry("Enabled",           Enabled);
            _pLogPeerChanges     = _prefs.CreateEntry("LogPeerChanges",    LogPeerChanges);
            _pHeartbeatInterval  = _prefs.CreateEntry("HeartbeatInterval", HeartbeatInterval);
            _pPeerTimeout        = _prefs.CreateEntry("PeerTimeout",       PeerTimeout);

            Enabled           = _pEnabled.Value;
            LogPeerChanges    = _pLogPeerChanges.Value;
            HeartbeatInterval = _pHeartbeatInterval.Value;
            PeerTimeout       = _pPeerTimeout.Value;

            FusionSyncMenu.Setup();
            // A failed transport self test is logged, but initialization continues.
            if (!MilsimStateTransport.SelfTest(out string diagnosticResult))
                DiagnosticLog.Failure("Fusion", "transport.self_test",
                    "FUSION_TRANSPORT_SELF_TEST_FAILED",
                    $"reason={diagnosticResult} result=transport_unavailable retry=none");
            // Registration is attempted here only in multiplayer mode; otherwise Update retries
            // every two seconds once it runs past the singleplayer check.
            if (GalriBexRuntime.IsMultiplayerMode)
                TryRegisterFusion();
            MelonLogger.Msg("[FusionSync] Module initialized");
        }

        internal static void SavePrefs()
        {
            _pEnabled.Value           = Enabled;
            _pLogPeerChanges.Value    = LogPeerChanges;
            _pHeartbeatInterval.Value = HeartbeatInterval;
            _pPeerTimeout.Value       = PeerTimeout;
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// Zeroing the timers makes the local refresh, fast presence and medical check due at the
        /// next send-ready Update. Clearing the signature also makes that medical check see a
        /// change.
        /// </summary>
        internal static void OnSceneReady(string sceneName)
        {
            _currentScene = string.IsNullOrWhiteSpace(sceneName) ? "Unknown" : sceneName;
            _nextLocalRefreshTime = 0f;
            _nextFastPresenceTime = 0f;
            _nextMedicalChangeCheck = 0f;
            _lastReliableMedicalSignature = "";
            RequestHeartbeat();
            FusionSyncMenu.MarkDirty();
        }

        /// <summary>
        /// Acts only when the runtime has switched to singleplayer. It clears remote peers and
        /// session transport state and resets the lobby tracking so a later join is seen as a new
        /// edge.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.IsSingleplayerMode) return;
            if (_peers.Count > 0) ClearRemotePeers();
            MilsimStateTransport.Reset();
            MilsimHostAccessModule.ClearSession("singleplayer_mode");
            _wasNetworkActive = false;
            _networkSendReadyAt = -1f;
            _lastLobbyPlayerCount = -1;
            FusionSyncMenu.MarkDirty();
        }

        /// <summary>
        /// The steps run in a fixed order: singleplayer teardown, treatment expiry, pruning,
        /// disabled-state handling, registration retry, join/leave edges, roster hold, then
        /// scheduled sends. Nothing is sent until NetworkSendReady is true.
        /// </summary>
        internal static void Update()
        {
            if (GalriBexRuntime.IsSingleplayerMode)
            {
                // Tears down only when a session or peers existed, so staying in singleplayer does
                // no repeated work.
                if (_wasNetworkActive || Peers.Count > 0)
                {
                    ClearRemotePeers();
                    MilsimStateTransport.Reset();
                    MilsimHostAccessModule.ClearSession("singleplayer_mode");
                    MilsimModule.OnNetworkLost();
                    FusionSyncMenu.MarkDirty();
                }
                _wasNetworkActive = false;
                _networkSendReadyAt = -1f;
                _lastLobbyPlayerCount = -1;
                return;
            }

            // Pending treatments whose results never arrived are expired. The supply stays
            // consumed and is not refunded on this path.
            if (Treatments.Expire(GalriBexClock.Now) > 0)
            {
                _lastTreatmentFeedback = "Treatment outcome unknown (result timed out); supply retained as spent";
                LastTreatmentAccepted = false;
                TreatmentFeedbackVersion++;
            }

            // Pruning and the menu update run even while sync is disabled, so stale peers still
            // age out.
            PruneStalePeers();
            FusionSyncMenu.Update();

            if (!Enabled || _disablePending)
            {
                // Stays true while the lobby remains active. Once the lobby ends, the flag clears,
                // and the next Update with Enabled true resumes normally.
                _disablePending = NetworkActive;
                if (!_controlSuspended)
                {
                    _controlSuspended = true;
                    ClearRemotePeers();
                    MilsimStateTransport.Reset();
                    Treatments.Reset();
                    Requests.Reset();
                    // The chained assignment zeroes all three timers, so heartbeat, fast presence
                    // and medical checks are due as soon as sending resumes.
                    _nextMedicalChangeCheck = _nextFastPresenceTime = _nextHeartbeatTime = 0f;
                    _lastReliableMedicalSignature = "";
                }
                _wasNetworkActive = false;
                _networkSendReadyAt = -1f;
                _lastLobbyPlayerCount = -1;
                return;
            }
            _controlSuspended = false;

            if (GalriBexClock.Now >= _nextRegisterAttemptTime && !FusionSyncCompat.IsRegistered)
                TryRegisterFusion();

            bool networkActive = NetworkActive;
            // On leaving a lobby, all session state is dropped, including pending treatments and
            // request ids, so nothing carries into the next lobby.
            if (_wasNetworkActive && !networkActive)
            {
                DiagnosticLog.Info("Fusion", "lobby.leave", "FUSION_LOBBY_LEFT",
                    $"remotePeers={Peers.Count} result=session_reset");
                ClearRemotePeers();
                MilsimStateTransport.Reset();
                Treatments.Reset();
                Requests.Reset();
                MilsimModule.OnNetworkLost();
                FusionSyncMenu.MarkDirty();
                _networkSendReadyAt = -1f;
                _lastLobbyPlayerCount = -1;
            }
            // On joining, heartbeat, fast presence and local refresh are all pushed to the end of
            // the stabilization hold.
            if (!_wasNetworkActive && networkActive)
            {
                DiagnosticLog.Info("Fusion", "lobby.join", "FUSION_LOBBY_CONNECTED",
                    $"modVersion={ModuleVersion} protocol={ProtocolVersion} sendDelaySeconds={NetworkSendStabilizationSeconds}");
                _networkSendReadyAt = GalriBexClock.Now + NetworkSendStabilizationSeconds;
                _nextHeartbeatTime = _networkSendReadyAt;
                _nextFastPresenceTime = _networkSendReadyAt;
                _nextLocalRefreshTime = _networkSendReadyAt;
                _lastLobbyPlayerCount = -1;
            }
            _wasNetworkActive = networkActive;

            if (!networkActive)
                return;

            if (FusionSyncCompat.TryGetLobbyPlayerCount(out int players))
            {
                // A change in player count restarts the hold. For example, 3 to 4 players at
                // Now=50 delays all sends until Now=52; an unchanged count leaves the schedule
                // alone.
                if (_lastLobbyPlayerCount >= 0 && players != _lastLobbyPlayerCount)
                {
                    _networkSendReadyAt = GalriBexClock.Now + NetworkSendStabilizationSeconds;
                    _nextHeartbeatTime = _networkSendReadyAt;
                    _nextFastPresenceTime = _networkSendReadyAt;
                    _nextLocalRefreshTime = _networkSendReadyAt;
                    DiagnosticsTelemetry.Event("fusion", "roster_stabilizing", "info",
                        $"players {_lastLobbyPlayerCount} -> {players}; sends held {NetworkSendStabilizationSeconds:0.#}s");
                }
                _lastLobbyPlayerCount = players;
            }
            if (!NetworkSendReady) return;

            // Refreshes the local peer record every half second.
            if (GalriBexClock.Now >= _nextLocalRefreshTime)
            {
                _nextLocalRefreshTime = GalriBexClock.Now + 0.5f;
                RefreshLocalPeer();
            }

            // Fast presence is sent only while a session is active, at most every half second.
            if (MilsimModule.SessionActive && GalriBexClock.Now >= _nextFastPresenceTime)
                SendFastPresence();

            // Rebuilds the signature once a second. A difference zeroes the heartbeat timer, so
            // the heartbeat check below fires in the same Update.
            if (GalriBexClock.Now >= _nextMedicalChangeCheck)
            {
                _nextMedicalChangeCheck = GalriBexClock.Now + 1f;
                string signature = BuildReliableMedicalSignature(MedicalModule.LocalProfile);
                if (!string.Equals(signature, _lastReliableMedicalSignature, StringComparison.Ordinal))
                {
                    PerformanceDiagnostics.Increment("fusion.medical_change_detected");
                    PerformanceDiagnostics.Trace("fusion", "medical_detail_changed", $"signatureLength {signature.Length}");
                    _nextHeartbeatTime = 0f;
                }
            }

            if (GalriBexClock.Now >= _nextHeartbeatTime)
                SendHeartbeat();
        }

        /// <summary>
        /// Only marks the heartbeat due. The send happens at the next Update that reaches the
        /// heartbeat check with sends ready.
        /// </summary>
        internal static void RequestHeartbeat()
        {
            _nextHeartbeatTime = 0f;
        }

        internal static void LogRoster()
        {
            MelonLogger.Msg("[FusionSync] " + GetStatusLine());
            FusionSyncPeer local = LocalPeer;
            if (local != null)
                MelonLogger.Msg("[FusionSync] Local: " + FormatPeerDetails(local));
            IReadOnlyList<FusionSyncPeer> peers = Peers;
            if (peers.Count == 0)
            {
                MelonLogger.Msg("[FusionSync] No remote GalriBex peers seen yet.");
                return;
            }

            foreach (FusionSyncPeer peer in peers)
                MelonLogger.Msg("[FusionSync] Peer: " + FormatPeerDetails(peer));
        }

        /// <summary>
        /// Checks run in order of precedence: singleplayer, pending disable, disabled, Fusion
        /// missing, not registered, no lobby; only then is the peer count reported.
        /// </summary>
        internal static string GetStatusLine()
        {
            if (GalriBexRuntime.IsSingleplayerMode) return "Singleplayer mode";
            if (_disablePending) return "Sync disabled until lobby exit";
            if (!Enabled) return "Disabled";
            if (!FusionAvailable) return "LabFusion not installed or not loaded";
            if (!FusionRegistered) return "Waiting for LabFusion module registration";
            if (!NetworkActive) return "Waiting for a Fusion lobby";
            return $"{Peers.Count} GalriBex peer(s) detected";
        }

        internal static string FormatPeerDetails(FusionSyncPeer peer)
        {
            if (peer == null) return "Unknown peer";
            float age = Mathf.Max(0f, GalriBexClock.Now - peer.LastSeenTime);
            // Parses case-insensitively and also checks Enum.IsDefined, because a numeric string
            // such as "42" parses but names no member; such strings show as "unknown".
            string medicalState = Enum.TryParse<MedicalState>(peer.MedicalState, true, out MedicalState parsedMedicalState) &&
                Enum.IsDefined(typeof(MedicalState), parsedMedicalState)
                ? parsedMedicalState.ToString()
                : "unknown";
            string medical = $"medical {medicalState} | trauma {peer.TotalTrauma:0} | blood {peer.BloodLoss:0}% | move {peer.MovementScalar:0.00} | handling {peer.HandlingScalar:0.00}";
            return $"peer {DiagnosticLog.Correlation(peer.PlatformId.ToString())} | v{DiagnosticVersion(peer.ModVersion)} | slot {peer.SmallId} | {(peer.IsHost ? "host" : "client")} | {medical} | accessAllowed={peer.AccessAllowed} | securityPolicyVersion={peer.SecurityPolicyVersion} | seen {age:0}s ago";
        }

        /// <summary>
        /// Normalizes a version string for logs. For example, "1.2.3" stays "1.2.3", while
        /// "unknown" or an empty string becomes "invalid".
        /// </summary>
        private static string DiagnosticVersion(string value)
        {
            return Version.TryParse(value, out Version parsed) ? parsed.ToString() : "invalid";
        }

        /// <summary>
        /// A local patient is treated directly. A remote patient needs an active lobby, a local
        /// identity, a non-zero patient id and a patient life id in Guid "N" form (32 hex digits)
        /// from a reliable update. The request is registered as pending before the supply is
        /// consumed and the message is sent. A refund happens only when a rejection comes back in
        /// ReceiveTreatmentResult.
        /// </summary>
        internal static bool RequestTreatment(FusionSyncPeer patient, MedicalTreatmentType treatment,
            MedicalBodyRegion? region, out string result)
        {
            result = "No patient selected";
            if (!GalriBexRuntime.ModEnabled) { result = "GalriBex mod functionality is disabled"; return false; }
            if (patient == null)
            {
                DiagnosticsTelemetry.Event("fusion", "treatment_request_blocked", "warning", result);
                return false;
            }
            if (patient.IsLocal)
            {
                DiagnosticsTelemetry.Event("fusion", "treatment_request_local", "info",
                    $"{treatment.DisplayName()} | region {FormatRegion(region)}");
                return MedicalModule.ApplyTreatment(treatment, region, out result);
            }
            if (!ControlEnabled || !NetworkActive)
            {
                result = "Fusion lobby is not active";
                DiagnosticsTelemetry.Event("fusion", "treatment_request_blocked", "warning",
                    $"{treatment.DisplayName()} -> {FormatPeerDetails(patient)} | region {FormatRegion(region)} | {result}");
                return false;
            }
            if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity identity) ||
                patient.PlatformId == 0)
            {
                result = "Treatment identity unavailable";
                return false;
            }
            if (!Guid.TryParseExact(patient.MedicalLifeId, "N", out _))
            {
                result = "Patient medical state is not ready; wait for a reliable update";
                return false;
            }

            // Same scheme as NextRequestSequence: max(previous+1, UtcNow ticks), so ids strictly
            // increase within a run.
            long requestId = _treatmentSequence =
                Math.Max(_treatmentSequence + 1L, DateTime.UtcNow.Ticks);
            var key = new TreatmentLedger.Key(requestId, identity.PlatformId,
                patient.PlatformId, treatment.ToString(),
                region.HasValue ? region.Value.ToString() : "");
            // Fails when the ledger refuses a new pending entry. The user sees "Too many pending
            // treatments", and no supply is consumed.
            if (!Treatments.AddPending(key, GalriBexClock.Now))
            {
                result = "Too many pending treatments";
                return false;
            }
            if (!MedicalModule.TryConsumeTreatmentSupply(treatment, out result))
            {
                // Consume removes the pending entry just added, because no request will be sent
                // for it.
                Treatments.Consume(key, GalriBexClock.Now);
                return false;
            }
            try
            {
                FusionSyncCompat.SendTreatmentRequest(requestId, patient.PlatformId,
                    patient.SmallId, patient.DisplayName, treatment.ToString(),
                    region.HasValue ? region.Value.ToString() : "");
            }
            catch (Exception exception)
            {
                DiagnosticLog.Failure("Fusion", "medical_treatment.request",
                    "FUSION_TREATMENT_OUTCOME_UNKNOWN",
                    $"peer={DiagnosticLog.Correlation(patient.PlatformId.ToString())} slot={patient.SmallId} treatment={treatment} result=outcome_unknown retry=none",
                    exception);
                result = "Treatment outcome unknown: " + exception.Message;
                return false;
            }
            result = treatment.DisplayName() + " request sent to " + patient.DisplayName;
            DiagnosticsTelemetry.Event("fusion", "treatment_request_sent", "info",
                $"peer={DiagnosticLog.Correlation(patient.PlatformId.ToString())} slot={patient.SmallId} treatment={treatment} region={FormatRegion(region)} state={patient.MedicalState} seenSeconds={Mathf.Max(0f, GalriBexClock.Now - patient.LastSeenTime):0.0}");
            return true;
        }

        /// <summary>
        /// Returns "" when no peer matches both the platform id and the slot.
        /// </summary>
        internal static string GetTreatmentLifeId(ulong platformId, byte smallId)
        {
            return _peers.Values.FirstOrDefault(peer =>
                peer.PlatformId == platformId && peer.SmallId == smallId)?.MedicalLifeId ?? "";
        }

        /// <summary>
        /// Runs on the patient and also routes results to the caregiver path. The message is
        /// dropped unless sync is on, the lobby is active and both match and level equal the
        /// current ones. Requests for another target are only logged. Each accepted request is
        /// recorded in the ledger before any reply, so a repeated request gets the same answer.
        /// </summary>
        internal static void ReceiveTreatmentRequest(GalriBexMedicalTreatmentData data)
        {
            if (!GalriBexRuntime.ModEnabled || !ControlEnabled || !NetworkActive ||
                !string.Equals(data.MatchId, MilsimModule.SessionMatchId, StringComparison.Ordinal) ||
                !string.Equals(data.LevelId, MilsimModule.CurrentLevelBarcode, StringComparison.Ordinal))
                return;
            if (data.IsResult)
            {
                ReceiveTreatmentResult(data);
                return;
            }

            if (!IsLocalPeer(data.TargetPlatformId, data.TargetSmallId))
            {
                DiagnosticsTelemetry.Event("fusion", "treatment_request_ignored", "info",
                    $"not_local_target caregiver={DiagnosticLog.Correlation(data.CaregiverPlatformId.ToString())} caregiverSlot={data.CaregiverSmallId} target={DiagnosticLog.Correlation(data.TargetPlatformId.ToString())} targetSlot={data.TargetSmallId} treatment={data.Treatment} region={data.Region}");
                return;
            }

            if (!Enum.TryParse(data.Treatment, true, out MedicalTreatmentType treatment) ||
                !Enum.IsDefined(typeof(MedicalTreatmentType), treatment))
            {
                DiagnosticsTelemetry.Event("fusion", "treatment_request_invalid", "warning",
                    $"unknown_treatment={data.Treatment} peer={DiagnosticLog.Correlation(data.CaregiverPlatformId.ToString())} slot={data.CaregiverSmallId}");
                return;
            }

            MedicalBodyRegion? region = null;
            if (!string.IsNullOrWhiteSpace(data.Region))
            {
                if (!Enum.TryParse(data.Region, true, out MedicalBodyRegion parsedRegion) ||
                    !Enum.IsDefined(typeof(MedicalBodyRegion), parsedRegion))
                {
                    DiagnosticsTelemetry.Event("fusion", "treatment_request_invalid", "warning",
                        $"unknown_region={data.Region} treatment={data.Treatment} peer={DiagnosticLog.Correlation(data.CaregiverPlatformId.ToString())} slot={data.CaregiverSmallId}");
                    return;
                }
                region = parsedRegion;
            }
            // Begin returns false for a key it has already seen. A finished key replays its stored
            // result without applying the treatment again; without a stored result nothing is
            // sent.
            if (!Treatments.Begin(TreatmentKey(data), GalriBexClock.Now,
                    out TreatmentLedger.Result? replay))
            {
                if (replay.HasValue)
                    FusionSyncCompat.SendTreatmentResult(data, replay.Value.Accepted,
                        replay.Value.Message);
                return;
            }
            // The life id changes when the patient respawns or resets, so a request aimed at an
            // earlier life is rejected and recorded as rejected.
            if (!string.Equals(data.TargetLifeId, MedicalModule.TreatmentLifeId, StringComparison.Ordinal))
            {
                PerformanceDiagnostics.Increment("fusion.treatment_life_stale");
                Treatments.Complete(TreatmentKey(data), false,
                    "Treatment rejected: patient has respawned or medical state was reset",
                    GalriBexClock.Now);
                FusionSyncCompat.SendTreatmentResult(data, false,
                    "Treatment rejected: patient has respawned or medical state was reset");
                return;
            }

            // Overwrites the name carried in the message with the known peer's display name, or
            // "Player N" when that slot is unknown.
            data.CaregiverName = _peers.Values.FirstOrDefault(peer =>
                peer.PlatformId == data.CaregiverPlatformId &&
                peer.SmallId == data.CaregiverSmallId)?.DisplayName ??
                $"Player {data.CaregiverSmallId}";
            DiagnosticsTelemetry.Event("fusion", "treatment_request_received", "info",
                $"treatment={treatment} peer={DiagnosticLog.Correlation(data.CaregiverPlatformId.ToString())} slot={data.CaregiverSmallId} region={FormatRegion(region)} requestedAt={data.RequestedAt:0.00}");

            if (!ValidateIncomingTreatmentRange(data.CaregiverPlatformId,
                    data.CaregiverSmallId, out string denial))
            {
                string rejected = "Treatment rejected: " + denial;
                DiagnosticsTelemetry.Event("fusion", "remote_treatment_rejected", "warning",
                    $"reason={denial} peer={DiagnosticLog.Correlation(data.CaregiverPlatformId.ToString())} slot={data.CaregiverSmallId}");
                Treatments.Complete(TreatmentKey(data), false, rejected, GalriBexClock.Now);
                FusionSyncCompat.SendTreatmentResult(data, false, rejected);
                return;
            }

            bool accepted = MedicalModule.ApplyTreatmentFromRemote(
                Clean(data.CaregiverName, $"Player {data.CaregiverSmallId}"),
                data.CaregiverPlatformId, data.CaregiverSmallId, treatment, region, out string message);
            DiagnosticsTelemetry.Event("fusion", accepted ? "remote_treatment_received" : "remote_treatment_rejected",
                accepted ? "info" : "warning", $"peer={DiagnosticLog.Correlation(data.CaregiverPlatformId.ToString())} slot={data.CaregiverSmallId} treatment={treatment} region={FormatRegion(region)} accepted={accepted} resultEcho=true");
            Treatments.Complete(TreatmentKey(data), accepted, message, GalriBexClock.Now);
            FusionSyncCompat.SendTreatmentResult(data, accepted, message);
            // Pushes the changed medical state out with the next Update instead of waiting for the
            // interval.
            RequestHeartbeat();
        }

        /// <summary>
        /// Returns false with a reason at the first failed check: caregiver visible, able to treat,
        /// deployed during a session, has a position, recently seen, same level, and within range.
        /// Platform id 0 matches any remote peer with that slot.
        /// </summary>
        private static bool ValidateIncomingTreatmentRange(ulong platformId, byte smallId,
            out string denial)
        {
            denial = "caregiver is not visible";
            FusionSyncPeer caregiver = _peers.Values.FirstOrDefault(peer =>
                !peer.IsLocal &&
                (platformId == 0 || peer.PlatformId == platformId) &&
                peer.SmallId == smallId);
            if (caregiver == null) return false;
            if (!Enum.TryParse(caregiver.MedicalState, true, out MedicalState caregiverState) ||
                !caregiverState.CanTreatOthers())
            {
                denial = "caregiver is not alive";
                return false;
            }
            if (MilsimModule.SessionActive &&
                !MilsimModule.IsPlayerDeployed(platformId))
            {
                denial = "caregiver is not deployed";
                return false;
            }
            if (!caregiver.HasPosition)
            {
                denial = "caregiver position is unavailable";
                return false;
            }
            // Both the latest sighting from either channel and the latest reliable sighting must
            // be within min(PeerTimeout, 6) seconds. With PeerTimeout 20 the limit is 6s; with 4
            // it is 4s.
            if (Mathf.Max(0f, GalriBexClock.Now - caregiver.LastSeenTime) >
                    Mathf.Min(PeerTimeout, 6f) ||
                GalriBexClock.Now - caregiver.ReliableLastSeenTime >
                    Mathf.Min(PeerTimeout, 6f))
            {
                denial = "caregiver position is stale";
                return false;
            }
            // Compares the level name the peer last reported with this client's scene, using an
            // exact, case-sensitive match.
            if (!string.Equals(caregiver.LevelName, _currentScene, StringComparison.Ordinal))
            {
                denial = "caregiver is not in this level";
                return false;
            }
            if (!TryGetLocalPosition(out Vector3 local))
            {
                denial = "patient position is unavailable";
                return false;
            }
            var remote = new Vector3(caregiver.PositionX, caregiver.PositionY, caregiver.PositionZ);
            float distance = Vector3.Distance(local, remote);
            // Range is capped at 2 m even if TreatmentRangeMeters is larger. With a range of 3, a
            // distance of 1.8 m passes and 2.5 m is denied. A NaN distance is also denied.
            float maximum = Mathf.Min(2f, MedicalModule.TreatmentRangeMeters);
            if (!float.IsFinite(distance) || !float.IsFinite(maximum) ||
                distance > maximum)
            {
                denial = $"caregiver is too far away ({distance:0.0}m)";
                return false;
            }
            denial = "";
            return true;
        }
        /// <summary>
        /// Runs on the caregiver. Only a result whose key is still pending is applied, so a
        /// duplicate or late result after expiry changes nothing and refunds no supply twice.
        /// </summary>
        internal static void ReceiveTreatmentResult(GalriBexMedicalTreatmentData data)
        {
            if (!IsLocalPeer(data.CaregiverPlatformId, data.CaregiverSmallId))
            {
                DiagnosticsTelemetry.Event("fusion", "treatment_result_ignored", "info",
                    $"not local caregiver | caregiver {data.CaregiverName} ({data.CaregiverPlatformId}/{data.CaregiverSmallId}) | target {data.TargetName} ({data.TargetPlatformId}/{data.TargetSmallId}) | accepted {data.ResultAccepted}");
                return;
            }
            if (!Treatments.Consume(TreatmentKey(data), GalriBexClock.Now)) return;

            string target = Clean(data.TargetName, $"Player {data.TargetSmallId}");
            string message = string.IsNullOrWhiteSpace(data.ResultMessage)
                ? target + ": treatment result unknown"
                : target + ": " + data.ResultMessage;
            _lastTreatmentFeedback = message;
            LastTreatmentAccepted = data.ResultAccepted;
            // The treatment name is compared case-insensitively with "Revive".
            LastTreatmentWasCpr = string.Equals(data.Treatment, "Revive",
                StringComparison.OrdinalIgnoreCase);
            TreatmentFeedbackVersion++;
            // A rejected result refunds the supply consumed in RequestTreatment, provided the
            // treatment name parses.
            if (!data.ResultAccepted &&
                Enum.TryParse(data.Treatment, true, out MedicalTreatmentType refundTreatment))
            {
                MedicalModule.RefundTreatmentSupply(refundTreatment);
            }
            DiagnosticsTelemetry.Event("fusion",
                data.ResultAccepted ? "remote_treatment_confirmed" : "remote_treatment_failed",
                data.ResultAccepted ? "info" : "warning",
                $"{message} | treatment {data.Treatment} | region {data.Region} | requestedAt {data.RequestedAt:0.00}");
            FusionSyncMenu.MarkDirty();
        }

        /// <summary>
        /// Handles reliable presence from remote peers and from this client's own heartbeat and
        /// refresh. The whole packet is dropped when the sequence is not positive or a medical
        /// number is non-finite or out of range. Text is truncated to the caps. Identity, level and
        /// access fields are updated on every accepted packet. State and position are updated only
        /// when the sequence is newer than the last one from either channel.
        /// </summary>
        internal static void ReceivePresence(
            string username,
            string modVersion,
            string levelName,
            string status,
            ulong platformId,
            byte smallId,
            bool isHost,
            string medicalState = "",
            float bloodLoss = 0f,
            float totalTrauma = 0f,
            float movementScalar = 1f,
            float handlingScalar = 1f,
            string medicalSummary = "",
            string regionData = "",
            float positionX = 0f,
            float positionY = 0f,
            float positionZ = 0f,
            bool hasPosition = false,
            string accessLeaseProof = "",
            int securityPolicyVersion = 0,
            string securityPolicyDigest = "",
            string protectedExecutionState = "",
            string securityBootstrapVersion = "",
            string playerFlagCode = "",
            long sequence = 0,
            string medicalLifeId = "")
        {
            if (!GalriBexRuntime.ModEnabled || !ControlEnabled || sequence <= 0 || !float.IsFinite(bloodLoss) ||
                !float.IsFinite(totalTrauma) || !float.IsFinite(movementScalar) || !float.IsFinite(handlingScalar) ||
                bloodLoss < 0f || bloodLoss > 120f ||
                totalTrauma < 0f || totalTrauma > 100000f ||
                movementScalar < 0f || movementScalar > 1f ||
                handlingScalar < 0f || handlingScalar > 1f)
            {
                PerformanceDiagnostics.Increment("fusion.reliable_presence_rejected_invalid_core");
                return;
            }
            username = BoundPresenceText(username, UsernameMaxChars, "username");
            modVersion = BoundPresenceText(modVersion, ModVersionMaxChars, "mod_version");
            levelName = BoundPresenceText(levelName, LevelNameMaxChars, "level_name");
            status = BoundPresenceText(status, StatusMaxChars, "status");
            medicalState = BoundPresenceText(medicalState, MedicalStateMaxChars, "medical_state");
            medicalSummary = BoundPresenceText(medicalSummary, MedicalSummaryMaxChars, "medical_summary");
            regionData = BoundPresenceText(regionData, RegionDataMaxChars, "region_data");
            accessLeaseProof = BoundPresenceText(accessLeaseProof, AccessLeaseProofMaxChars, "access_lease");
            securityPolicyDigest = BoundPresenceText(securityPolicyDigest, CodeModDigestMaxChars, "code_mod_digest");
            protectedExecutionState = BoundPresenceText(protectedExecutionState, CodeModStateMaxChars, "code_mod_state");
            securityBootstrapVersion = BoundPresenceText(securityBootstrapVersion, CodeModDetailsMaxChars, "code_mod_details");
            playerFlagCode = BoundPresenceText(playerFlagCode, PlayerFlagCodeMaxChars, "player_flag");
            // An out-of-range or non-finite position is kept as "no position" with zero
            // coordinates, not rejected.
            hasPosition = hasPosition && ValidPosition(positionX, positionY, positionZ);
            if (!hasPosition) positionX = positionY = positionZ = 0f;

            string key = GetPeerKey(platformId, smallId);
            bool localPeer = IsLocalPeer(platformId, smallId);
            bool isNew = !_peers.TryGetValue(key, out FusionSyncPeer peer);
            string previousModVersion = isNew ? "" : peer.ModVersion;
            bool announceNewPeer = isNew && !localPeer;

            // A new peer is stored before the sequence check below runs.
            if (isNew)
            {
                peer = new FusionSyncPeer { Key = key };
                _peers[key] = peer;
            }

            // TryApply gets the sequence together with the summary and region data. When it
            // returns false, nothing below runs and the packet is counted as stale.
            if (!ReliableMedicalDetails.TryApply(peer, sequence, Clean(medicalSummary, ""), regionData))
            {
                PerformanceDiagnostics.Increment("fusion.reliable_identity_stale");
                return;
            }
            // The local record always takes this client's own life id. A remote id is kept only
            // when it parses as a 32-hex-digit "N" Guid; otherwise it is "", which makes
            // RequestTreatment refuse that patient.
            peer.MedicalLifeId = localPeer ? MedicalModule.TreatmentLifeId
                : Guid.TryParseExact(medicalLifeId, "N", out _) ? medicalLifeId : "";

            // Fast presence also advances PresenceSequence. A reliable packet older than the
            // latest fast one therefore still refreshes identity and access but does not overwrite
            // the newer state, status or position.
            bool acceptReliableMotion = sequence > peer.PresenceSequence;
            string normalizedModVersion = Clean(modVersion, "unknown");
            peer.Username = Clean(username, $"Player {smallId}");
            peer.ModVersion = normalizedModVersion;
            peer.LevelName = Clean(levelName, "Unknown");
            if (acceptReliableMotion) peer.Status = Clean(status, "Idle");
            peer.PlatformId = platformId;
            peer.SmallId = smallId;
            peer.IsHost = isHost;
            peer.IsLocal = localPeer;
            peer.LastSeenTime = GalriBexClock.Now;
            // Both times are set here. Fast presence sets only LastSeenTime, so
            // ReliableLastSeenTime measures the age of reliable data alone.
            peer.ReliableLastSeenTime = GalriBexClock.Now;

            if (acceptReliableMotion)
            {
                peer.PresenceSequence = sequence;
                peer.MedicalState = Clean(medicalState, "Unknown");
                peer.BloodLoss = Mathf.Clamp(bloodLoss, 0f, 120f);
                peer.TotalTrauma = Mathf.Max(0f, totalTrauma);
                peer.MovementScalar = Mathf.Clamp(movementScalar, 0f, 1f);
                peer.HandlingScalar = Mathf.Clamp(handlingScalar, 0f, 1f);
                peer.PositionX = positionX;
                peer.PositionY = positionY;
                peer.PositionZ = positionZ;
                peer.HasPosition = hasPosition;
            }

            if (!localPeer)
            {
                AccessControlModule.ObserveRemoteAccountProof(
                    accessLeaseProof, platformId, normalizedModVersion, out _);
            }
            // The local player is always allowed. A remote peer is allowed if on the public access
            // list, otherwise by a valid lease proof. A blacklisted peer not on the list skips the
            // proof check and stays denied with the list status.
            peer.AccessAllowed = localPeer || AccessControlModule.IsAllowedByPublicAccessList(platformId);
            peer.AccessStatus = peer.AccessAllowed ? "allowed by public access list" : "not allowed by public access list";
            if (!peer.AccessAllowed && !AccessControlModule.IsBlacklisted(platformId))
            {
                peer.AccessAllowed = AccessControlModule.TryValidateLeaseProof(
                    accessLeaseProof, platformId, normalizedModVersion, out string accessStatus);
                peer.AccessStatus = accessStatus;
            }
            peer.SecurityPolicyVersion = securityPolicyVersion;
            peer.SecurityPolicyDigest = Clean(securityPolicyDigest, "");
            peer.ProtectedExecutionState = Clean(protectedExecutionState, "");
            peer.SecurityBootstrapVersion = Clean(securityBootstrapVersion, "");
            peer.PlayerFlagCode = MilsimFlags.NormalizeCode(playerFlagCode);
            PlayerFlags.ReceiveRemoteFlag(platformId, smallId, peer.Username, peer.PlayerFlagCode);

            if (localPeer)
                _localPeer = peer;

            // The sorted views change only when a peer is added; updates to existing peers keep
            // the current order.
            if (isNew)
                RebuildPeerViews();

            if (announceNewPeer && LogPeerChanges)
                DiagnosticLog.Info("Fusion", "peer.discover", "FUSION_PEER_DETECTED", FormatPeerDetails(peer));

            // Logs a version match or mismatch when a remote peer first appears and whenever its
            // reported version changes; the comparison ignores case.
            if (!localPeer && (isNew || !string.Equals(previousModVersion, normalizedModVersion, StringComparison.OrdinalIgnoreCase)))
            {
                string setting = $"peer={DiagnosticLog.Correlation(platformId.ToString())} slot={smallId} localVersion={ModuleVersion} remoteVersion={DiagnosticVersion(normalizedModVersion)} accessAllowed={peer.AccessAllowed}";
                if (!string.Equals(normalizedModVersion, ModuleVersion, StringComparison.OrdinalIgnoreCase))
                    DiagnosticLog.Warning("Fusion", "peer.verify", "FUSION_PEER_VERSION_MISMATCH",
                        setting + " result=admission_required");
                else
                    DiagnosticLog.Trace("Fusion", "peer.verify", "FUSION_PEER_VERSION_MATCH", setting);
            }

            if (announceNewPeer)
                DiagnosticsTelemetry.Event("fusion", "peer_detected", "info", FormatPeerDetails(peer));
            if (announceNewPeer)
                MilsimModule.OnPeerDetectedDuringSession(platformId, peer.DisplayName);
            // Fires on first sighting or a version change, and only when the remote version equals
            // this client's version.
            if (!localPeer &&
                string.Equals(normalizedModVersion, ModuleVersion, StringComparison.OrdinalIgnoreCase) &&
                (isNew || !string.Equals(previousModVersion, normalizedModVersion, StringComparison.OrdinalIgnoreCase)))
            {
                MilsimModule.OnCurrentGalriBexPeerDetected(platformId, peer.DisplayName);
            }
            if (announceNewPeer)
                AccessControlModule.NotifyPeerSeen(platformId, peer.DisplayName);
            FusionSyncMenu.MarkDirty();
            PerformanceDiagnostics.Increment("fusion.reliable_presence_received");
        }

        /// <summary>
        /// Each coordinate must be finite and within ±1,000,000.
        /// </summary>
        private static bool ValidPosition(float x, float y, float z)
        {
            return float.IsFinite(x) && float.IsFinite(y) && float.IsFinite(z) &&
                Math.Abs(x) <= 1000000f && Math.Abs(y) <= 1000000f && Math.Abs(z) <= 1000000f;
        }

        /// <summary>
        /// Null or empty becomes "". Over-long text keeps its first maxChars characters and
        /// increments a per-field counter; for example, a 300-character status keeps 256.
        /// </summary>
        private static string BoundPresenceText(string value, int maxChars, string field)
        {
            if (string.IsNullOrEmpty(value)) return "";
            if (value.Length <= maxChars) return value;
            PerformanceDiagnostics.Increment("fusion.presence_text_truncated." + field);
            return value.Substring(0, maxChars);
        }

        /// <summary>
        /// Unlike reliable presence, this rejects a whole packet whose status is too long and never
        /// creates a peer: a peer first seen here is ignored until its reliable presence arrives. A
        /// packet must carry a sequence newer than any applied so far from either channel.
        /// </summary>
        internal static void ReceiveFastPresence(GalriBexFusionFastPresenceData data)
        {
            if (!GalriBexRuntime.ModEnabled || !ControlEnabled || data.Sequence <= 0 || data.Status?.Length > StatusMaxChars ||
                !float.IsFinite(data.BloodLoss) ||
                !float.IsFinite(data.TotalTrauma) ||
                !float.IsFinite(data.MovementScalar) ||
                !float.IsFinite(data.HandlingScalar) ||
                data.BloodLoss < 0f || data.BloodLoss > 120f ||
                data.TotalTrauma < 0f || data.TotalTrauma > 100000f ||
                data.MovementScalar < 0f || data.MovementScalar > 1f ||
                data.HandlingScalar < 0f || data.HandlingScalar > 1f)
                return;
            data.HasPosition = data.HasPosition && ValidPosition(data.PositionX, data.PositionY, data.PositionZ);
            if (!data.HasPosition) data.PositionX = data.PositionY = data.PositionZ = 0f;
            string key = GetPeerKey(data.PlatformId, data.SmallId);
            if (!_peers.TryGetValue(key, out FusionSyncPeer peer))
            {
                PerformanceDiagnostics.Increment("fusion.fast_presence_ignored_unknown");
                return;
            }
            if (data.Sequence <= peer.PresenceSequence)
            {
                PerformanceDiagnostics.Increment("fusion.fast_presence_ignored_stale");
                return;
            }

            peer.PresenceSequence = data.Sequence;
            peer.LastSeenTime = GalriBexClock.Now;
            peer.SmallId = data.SmallId;
            // The one status string feeds both Status and MedicalState. An empty or whitespace
            // status keeps the previous values.
            peer.Status = Clean(data.Status, peer.Status);
            peer.MedicalState = Clean(data.Status, peer.MedicalState);
            peer.BloodLoss = Mathf.Clamp(data.BloodLoss, 0f, 120f);
            peer.TotalTrauma = Mathf.Max(0f, data.TotalTrauma);
            peer.MovementScalar = Mathf.Clamp01(data.MovementScalar);
            peer.HandlingScalar = Mathf.Clamp01(data.HandlingScalar);
            peer.PositionX = data.PositionX;
            peer.PositionY = data.PositionY;
            peer.PositionZ = data.PositionZ;
            peer.HasPosition = data.HasPosition;
            // A non-finite heading keeps the previous heading. Otherwise it is wrapped into [0,
            // 360); for example, -90 becomes 270.
            if (!float.IsNaN(data.HeadingDegrees) && !float.IsInfinity(data.HeadingDegrees))
            {
                peer.HeadingDegrees = Mathf.Repeat(data.HeadingDegrees, 360f);
                peer.HasHeading = true;
            }
            PerformanceDiagnostics.Increment("fusion.fast_presence_received");
        }

        /// <summary>
        /// The next attempt time is set before any check, so failures are retried every two seconds
        /// at most.
        /// </summary>
        private static void TryRegisterFusion()
        {
            _nextRegisterAttemptTime = GalriBexClock.Now + 2f;

            if (!FusionSyncCompat.IsAvailable)
                return;

            if (FusionSyncCompat.TryRegister())
                RequestHeartbeat();
        }

        private static void SendHeartbeat()
        {
            // The interval is never below 5 seconds. A configured 2 gives 5, and 8 gives 8.
            float interval = Mathf.Max(1f, HeartbeatInterval);
            interval = Mathf.Max(interval, 5f);
            // The timer is set before the identity check, so a missing identity is retried one
            // interval later rather than every frame.
            _nextHeartbeatTime = GalriBexClock.Now + interval;

            if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity identity))
                return;

            MedicalProfile profile = MedicalModule.LocalProfile;
            string medicalState = profile.State.DisplayName();
            string medicalSummary = BuildMedicalSummary(profile);
            string regionData = BuildRegionData(profile);
            // Records exactly what this heartbeat carries, so Update's once-a-second check
            // compares against the last sent state.
            _lastReliableMedicalSignature = BuildReliableMedicalSignature(profile, medicalSummary, regionData);

            bool hasPosition = TryGetLocalPosition(out Vector3 localPosition);
            string leaseProof = AccessControlModule.CurrentLeaseProof();
            // This client always reports policy version 1, the same value RefreshLocalPeer writes.
            int localSecurityPolicyVersion = 1;
            string codeModDigest = BoundPresenceText(
                MilsimCodeModGate.StatusSignature, CodeModDigestMaxChars,
                "code_mod_digest");
            string codeModState = BoundPresenceText(
                MilsimCodeModGate.State, CodeModStateMaxChars, "code_mod_state");
            string codeModDetails = BoundPresenceText(
                MilsimCodeModGate.DetailsLine, CodeModDetailsMaxChars,
                "code_mod_details");
            long sequence = NextPresenceSequence();
            // Feeds the same values through ReceivePresence first, so the local record gets the
            // same sequence that peers receive.
            ReceivePresence(
                identity.Username, ModuleVersion, _currentScene, medicalState,
                identity.PlatformId, identity.SmallId, identity.IsHost,
                medicalState, profile.BloodLoss, profile.TotalTrauma,
                profile.MovementScalar, profile.HandlingScalar,
                medicalSummary, regionData,
                localPosition.x, localPosition.y, localPosition.z, hasPosition,
                leaseProof,
                localSecurityPolicyVersion,
                codeModDigest,
                codeModState,
                codeModDetails,
                PlayerFlags.LocalFlagCode, sequence, "");

            FusionSyncCompat.SendPresence(
                identity.Username, ModuleVersion, _currentScene, medicalState,
                identity.PlatformId, identity.SmallId, identity.IsHost,
                medicalState, profile.BloodLoss, profile.TotalTrauma,
                profile.MovementScalar, profile.HandlingScalar,
                medicalSummary, regionData,
                localPosition.x, localPosition.y, localPosition.z, hasPosition,
                leaseProof, 
                localSecurityPolicyVersion,
                codeModDigest,
                codeModState,
                codeModDetails,
                PlayerFlags.LocalFlagCode, sequence);
            PerformanceDiagnostics.Increment("fusion.reliable_presence_sent");
            PerformanceDiagnostics.Gauge("fusion.reliable_interval_seconds", interval);
            // Sums the lengths of the main text fields, counting null as 0.
            PerformanceDiagnostics.Gauge("fusion.reliable_text_chars",
                (identity.Username?.Length ?? 0) + (_currentScene?.Length ?? 0) + (medicalState?.Length ?? 0) +
                (medicalSummary?.Length ?? 0) + (regionData?.Length ?? 0) + (leaseProof?.Length ?? 0));
        }
        /// <summary>
        /// Sends movement and medical numbers without text blobs, then applies the same packet
        /// locally. The local record must already exist, or ReceiveFastPresence ignores it.
        /// </summary>
        private static void SendFastPresence()
        {
            _nextFastPresenceTime = GalriBexClock.Now + 0.5f;
            if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity identity)) return;
            MedicalProfile profile = MedicalModule.LocalProfile;
            bool hasPosition = TryGetLocalPosition(out Vector3 localPosition);
            var data = new GalriBexFusionFastPresenceData
            {
                Protocol = ProtocolVersion,
                Sequence = NextPresenceSequence(),
                PlatformId = identity.PlatformId,
                SmallId = identity.SmallId,
                Status = profile.State.DisplayName(),
                BloodLoss = profile.BloodLoss,
                TotalTrauma = profile.TotalTrauma,
                MovementScalar = profile.MovementScalar,
                HandlingScalar = profile.HandlingScalar,
                PositionX = localPosition.x,
                PositionY = localPosition.y,
                PositionZ = localPosition.z,
                HasPosition = hasPosition,
                HeadingDegrees = GetLocalHeadingDegrees()
            };

            FusionSyncCompat.SendFastPresence(data);
            ReceiveFastPresence(data);
            PerformanceDiagnostics.Increment("fusion.fast_presence_sent");
            // Rough size estimate: 62 plus 2 per status character; for example, a 10-character
            // status gives 82.
            PerformanceDiagnostics.Gauge("fusion.fast_estimated_bytes",
                62 + (data.Status?.Length ?? 0) * 2);
        }

        /// <summary>
        /// If the local record exists, it is updated directly from the medical profile without
        /// touching PresenceSequence, and an unavailable position leaves the old one. If not, the
        /// record is created through ReceivePresence with a new sequence and an empty lease proof.
        /// </summary>
        private static void RefreshLocalPeer()
        {
            if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity identity))
                return;

            string key = GetPeerKey(identity.PlatformId, identity.SmallId);

            if (_peers.TryGetValue(key, out FusionSyncPeer peer))
            {
                peer.Username = Clean(identity.Username, peer.Username);
                peer.IsHost   = identity.IsHost;
                peer.IsLocal  = true;
                peer.LastSeenTime = GalriBexClock.Now;
                MedicalProfile previousProfile = MedicalModule.LocalProfile;
                peer.Status = previousProfile.State.DisplayName();
                peer.MedicalState = previousProfile.State.DisplayName();
                peer.BloodLoss = previousProfile.BloodLoss;
                peer.TotalTrauma = previousProfile.TotalTrauma;
                peer.MovementScalar = previousProfile.MovementScalar;
                peer.HandlingScalar = previousProfile.HandlingScalar;
                peer.SecurityPolicyVersion = 1;
                peer.SecurityPolicyDigest = BoundPresenceText(
                    MilsimCodeModGate.StatusSignature, CodeModDigestMaxChars,
                    "code_mod_digest");
                peer.ProtectedExecutionState = BoundPresenceText(
                    MilsimCodeModGate.State, CodeModStateMaxChars, "code_mod_state");
                peer.SecurityBootstrapVersion = BoundPresenceText(
                    MilsimCodeModGate.DetailsLine, CodeModDetailsMaxChars,
                    "code_mod_details");
                if (TryGetLocalPosition(out Vector3 localPosition))
                {
                    peer.PositionX = localPosition.x;
                    peer.PositionY = localPosition.y;
                    peer.PositionZ = localPosition.z;
                    peer.HasPosition = true;
                }
                return;
            }

            MedicalProfile profile = MedicalModule.LocalProfile;
            bool hasPosition = TryGetLocalPosition(out Vector3 position);
            ReceivePresence(
                identity.Username, ModuleVersion, _currentScene, profile.State.DisplayName(),
                identity.PlatformId, identity.SmallId, identity.IsHost,
                profile.State.DisplayName(), profile.BloodLoss,
                profile.TotalTrauma, profile.MovementScalar,
                profile.HandlingScalar,
                BuildMedicalSummary(profile), BuildRegionData(profile),
                position.x, position.y, position.z, hasPosition,
                "",
                1,
                MilsimCodeModGate.StatusSignature,
                MilsimCodeModGate.State,
                MilsimCodeModGate.DetailsLine,
                PlayerFlags.LocalFlagCode, NextPresenceSequence(), "");
        }

        /// <summary>
        /// Shared by reliable and fast presence, so packets from both channels sort in one order.
        /// Each call returns max(previous+1, UtcNow ticks).
        /// </summary>
        private static long NextPresenceSequence()
        {
            long now = DateTime.UtcNow.Ticks;
            _presenceSequence = Math.Max(_presenceSequence + 1, now);
            return _presenceSequence;
        }

        /// <summary>
        /// Values are rounded for comparison, so changes below the shown precision do not trigger a
        /// heartbeat. For example, blood loss 12.31 and 12.34 both give "12.3".
        /// </summary>
        private static string BuildReliableMedicalSignature(MedicalProfile profile, string medicalSummary = null, string regionData = null)
        {
            if (medicalSummary == null) medicalSummary = BuildMedicalSummary(profile);
            if (regionData == null) regionData = BuildRegionData(profile);
            return $"{profile.State}|{profile.BloodLoss:0.0}|{profile.TotalTrauma:0.0}|{profile.MovementScalar:0.00}|{profile.HandlingScalar:0.00}|{medicalSummary}|{regionData}";
        }

        /// <summary>
        /// Uses the head position, otherwise the physics rig's feet. Any exception, or neither
        /// being present, returns false with a zero vector.
        /// </summary>
        internal static bool TryGetLocalPosition(out Vector3 position)
        {
            position = Vector3.zero;
            try
            {
                if (BoneLib.Player.Head != null)
                {
                    position = BoneLib.Player.Head.position;
                    return true;
                }

                RigManager rigManager = BoneLib.Player.RigManager;
                if (rigManager && rigManager.physicsRig && rigManager.physicsRig.feet)
                {
                    position = rigManager.physicsRig.feet.transform.position;
                    return true;
                }
            }
            catch
            {
                position = Vector3.zero;
            }
            return false;
        }

        /// <summary>
        /// Yaw of the camera's forward direction on the horizontal plane: 0 faces +Z and 90 faces
        /// +X. A nearly vertical view, with squared length 0.001 or less, or any exception, returns
        /// 0.
        /// </summary>
        private static float GetLocalHeadingDegrees()
        {
            try
            {
                Camera camera = GalriBexPlayer.MainCamera;
                if (camera)
                {
                    Vector3 forward = camera.transform.forward;
                    forward.y = 0f;
                    if (forward.sqrMagnitude > 0.001f)
                        return Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
                }
            }
            catch { }
            return 0f;
        }

        private static void PruneStalePeers()
        {
            if (_peers.Count == 0) return;
            // Never shorter than 5 seconds. A sighting from either channel keeps a peer alive, and
            // the local record is never pruned.
            float timeout = Mathf.Max(5f, PeerTimeout);
            _removeBuffer.Clear();

            foreach (var kvp in _peers)
            {
                if (!kvp.Value.IsLocal && GalriBexClock.Now - kvp.Value.LastSeenTime > timeout)
                    _removeBuffer.Add(kvp.Key);
            }

            if (_removeBuffer.Count == 0) return;

            foreach (string key in _removeBuffer)
            {
                if (_peers.TryGetValue(key, out FusionSyncPeer removedPeer))
                {
                    DiagnosticLog.Warning("Fusion", "peer.heartbeat", "FUSION_PEER_TIMED_OUT",
                        $"peer={DiagnosticLog.Correlation(removedPeer.PlatformId.ToString())} slot={removedPeer.SmallId} lastSeenSeconds={GalriBexClock.Now - removedPeer.LastSeenTime:0.0} timeoutSeconds={timeout} result=peer_state_removed retry=next_presence");
                    DiagnosticsTelemetry.Event("fusion", "peer_timed_out", "warning", FormatPeerDetails(removedPeer));
                    // Removed peers also drop their flag entry, and views are rebuilt once after
                    // all removals.
                    PlayerFlags.ForgetPeer(removedPeer.PlatformId);
                }
                _peers.Remove(key);
            }
            RebuildPeerViews();
            FusionSyncMenu.MarkDirty();
        }

        /// <summary>
        /// Removes every remote peer and keeps the local record, then rebuilds the views.
        /// </summary>
        private static void ClearRemotePeers()
        {
            _removeBuffer.Clear();
            foreach (var kvp in _peers)
            {
                if (!kvp.Value.IsLocal)
                    _removeBuffer.Add(kvp.Key);
            }

            foreach (string key in _removeBuffer)
            {
                if (_peers.TryGetValue(key, out FusionSyncPeer removedPeer))
                {
                    DiagnosticsTelemetry.Event("fusion", "peer_disconnected", "info", FormatPeerDetails(removedPeer));
                    PlayerFlags.ForgetPeer(removedPeer.PlatformId);
                }
                _peers.Remove(key);
            }
            RebuildPeerViews();
        }

        /// <summary>
        /// The host comes first, then peers by slot, then by display name.
        /// </summary>
        private static void RebuildPeerViews()
        {
            _localPeer = _peers.Values.FirstOrDefault(peer => peer.IsLocal);
            _remotePeerView = _peers.Values
                .Where(peer => !peer.IsLocal)
                .OrderByDescending(peer => peer.IsHost)
                .ThenBy(peer => peer.SmallId)
                .ThenBy(peer => peer.DisplayName)
                .ToArray();
        }

        /// <summary>
        /// Matches on a non-zero platform id or a non-zero slot. Either one is enough, and slot 0
        /// never matches by slot. Without a local identity it returns false.
        /// </summary>
        private static bool IsLocalPeer(ulong platformId, byte smallId)
        {
            if (!FusionSyncCompat.TryGetLocalIdentity(out FusionSyncIdentity identity))
                return false;

            return (platformId != 0 && platformId == identity.PlatformId) ||
                   (smallId != 0 && smallId == identity.SmallId);
        }

        /// <summary>
        /// Applied only when the peer is found under a non-zero platform id and its stored slot
        /// equals the given one.
        /// </summary>
        internal static void ReceiveMissingAvatars(ulong platformId, byte smallId,
            string report)
        {
            if (!GalriBexRuntime.ModEnabled || platformId == 0) return;
            if (!_peers.TryGetValue(GetPeerKey(platformId, smallId), out FusionSyncPeer peer) ||
                peer == null || peer.SmallId != smallId)
            {
                return;
            }
            peer.MissingAvatars = MilsimAvatarAvailability.ParseReport(report);
        }

        /// <summary>
        /// For example, platform id 42 gives "p:42", and id 0 with slot 3 gives "s:3". The same
        /// player seen with and without a platform id would get two separate records.
        /// </summary>
        private static string GetPeerKey(ulong platformId, byte smallId)
        {
            return platformId != 0 ? $"p:{platformId}" : $"s:{smallId}";
        }

        /// <summary>
        /// Null, empty or whitespace-only text gives the fallback; anything else is trimmed.
        /// </summary>
        private static string Clean(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        private static string FormatRegion(MedicalBodyRegion? region)
        {
            return region.HasValue ? region.Value.DisplayName() : "all/no region";
        }

        /// <summary>
        /// Lists up to three injured regions by descending trauma, each as "name
        /// trauma/injuryCount". It returns "Clear" when none are injured and "" for a null profile.
        /// </summary>
        private static string BuildMedicalSummary(MedicalProfile profile)
        {
            if (profile == null) return "";
            IEnumerable<string> injuredRegions = profile.BodyStatuses
                .Where(r => r.HasInjuries)
                .OrderByDescending(r => r.Trauma)
                .Take(3)
                .Select(r => $"{r.Region.DisplayName()} {r.Trauma:0}/{r.Injuries.Count}");
            string summary = string.Join(", ", injuredRegions);
            return string.IsNullOrWhiteSpace(summary) ? "Clear" : summary;
        }

        /// <summary>
        /// Encodes each injured region with invariant culture as
        /// "regionNumber:trauma:count:bleedRate", joined by "|". For example, region 2 with trauma
        /// 12.34, 2 injuries and bleed 0.5 gives "2:12.3:2:0.5". No injuries gives "".
        /// </summary>
        private static string BuildRegionData(MedicalProfile profile)
        {
            if (profile == null) return "";
            var culture = System.Globalization.CultureInfo.InvariantCulture;
            IEnumerable<string> encoded = profile.BodyStatuses
                .Where(r => r.HasInjuries)
                .Select(r => string.Format(culture, "{0}:{1:0.#}:{2}:{3:0.##}",
                    (int)r.Region, r.Trauma, r.Injuries.Count, r.ActiveBleedRate));
            return string.Join("|", encoded);
        }
    }
}
