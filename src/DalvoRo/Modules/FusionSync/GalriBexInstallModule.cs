/*
 * Tracks which players in a Fusion lobby have proven they run a compatible GalriBex build, and
 * reports that state to logs and status text. Two message handlers take in HELLO handshakes and
 * admission snapshots, discard oversized payloads and pass the decoded structs to
 * GalriBexInstallFusion. GalriBexInstallModule is the static front: it owns the presence ledger
 * and admission view, runs the periodic sweep, builds status lines, and wraps proof-binding
 * queries so that failures turn into a logged `false`. Ledger events come back through Log, which
 * turns event names and kick results into diagnostic codes and severities.
 */
using System;
using System.Globalization;
using System.Linq;
using Il2CppInterop.Runtime;
using LabFusion.Network;
using LabFusion.Network.Serialization;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using LabFusion.Utilities;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.FusionSync;

/// <summary>
/// Both ends read and write these fields in the order Serialize lists them, so adding or reordering
/// a field changes the wire format for every peer.
/// </summary>
public struct GalriBexHelloData : INetSerializable {
    public int Envelope;
    public int GameplayProtocol;
    public string ModVersion;
    public string Challenge;
    public bool IsChallenge; public byte TargetSmallId; public string ObserverToken;
    public int? GetSize() => default;
    public void Serialize(INetSerializer s) { s.SerializeValue(ref Envelope); s.SerializeValue(ref GameplayProtocol); s.SerializeValue(ref ModVersion); s.SerializeValue(ref Challenge); s.SerializeValue(ref IsChallenge); s.SerializeValue(ref TargetSmallId); s.SerializeValue(ref ObserverToken); }
}

public sealed class GalriBexHelloHandler : ModuleMessageHandler {
    protected override void OnHandleMessage(ReceivedMessage received) {
        try {
            // Payloads over 512 bytes are dropped before any decoding; a decode failure lands in
            // the catch and is logged, so no exception leaves the handler.
            if (received.Bytes == null || received.Bytes.Length > 512) return;
            GalriBexInstallFusion.Receive(received, received.ReadData<GalriBexHelloData>());
        } catch (Exception ex) { DiagnosticLog.Failure("Fusion", "admission.hello_receive", "ADMISSION_HELLO_INVALID", $"senderSlot={received.Sender} result=message_discarded retry=bounded_handshake", ex); }
    }
}

/// <summary>
/// Players is a single string for the whole roster, which is why this message gets the larger size
/// cap below.
/// </summary>
public struct GalriBexAdmissionData : INetSerializable {
    public int Protocol; public long Revision; public string ObserverToken; public string Players; public bool Enforcing;
    public int? GetSize() => default;
    public void Serialize(INetSerializer s) { s.SerializeValue(ref Protocol); s.SerializeValue(ref Revision); s.SerializeValue(ref ObserverToken); s.SerializeValue(ref Players); s.SerializeValue(ref Enforcing); }
}

public sealed class GalriBexAdmissionHandler : ModuleMessageHandler {
    protected override void OnHandleMessage(ReceivedMessage received) {
        try {
            // Admission snapshots may be up to 8192 bytes; larger or missing payloads are ignored
            // without a log entry.
            if (received.Bytes == null || received.Bytes.Length > 8192) return;
            GalriBexInstallFusion.ReceiveAdmission(received, received.ReadData<GalriBexAdmissionData>());
        } catch (Exception ex) { DiagnosticLog.Failure("Fusion", "admission.state_receive", "ADMISSION_STATE_INVALID", $"senderSlot={received.Sender} result=message_discarded retry=next_snapshot", ex); }
    }
}

internal static class GalriBexInstallModule {
    /// <summary>
    /// The 30 passed here is the same value logged as localProtocol in ReportIncompatibleHost.
    /// </summary>
    internal static readonly GalriBexPresenceLedger Ledger = new(30, FusionSyncModule.ModuleVersion);
    internal static readonly GalriBexAdmissionView View = new();
    internal static string Status { get; private set; } = "OFF";
    private static float _nextSweep;
    internal static string IncompatibleHostVersion { get; private set; } = "";
    /// <summary>
    /// Starting at -1000 keeps the notice inactive until the first report.
    /// </summary>
    internal static float IncompatibleHostNoticeAt { get; private set; } = -1000f;
    internal const float IncompatibleHostNoticeSeconds = 90f;
    /// <summary>
    /// Active only while a version is recorded and less than 90 seconds have passed since the last
    /// report; a report at Now = 100 shows until Now = 190.
    /// </summary>
    internal static bool IncompatibleHostNoticeActive => IncompatibleHostVersion.Length > 0 && GalriBexClock.Now - IncompatibleHostNoticeAt < IncompatibleHostNoticeSeconds;
    internal static string IncompatibleHostNoticeLine => $"<b>{"UPDATE GALRIBEX TO JOIN"}</b>  |  " + $"{"Server runs"} {IncompatibleHostVersion}, you have {FusionSyncModule.ModuleVersion}";
    /// <summary>
    /// Repeated reports of the same host version refresh the timestamp, which keeps the notice
    /// visible, but log only once per active window.
    /// </summary>
    internal static void ReportIncompatibleHost(string hostVersion, int hostProtocol) {
        // A parsable "1.2.3" is shown as "v1.2.3"; anything that fails to parse becomes "an
        // unknown version".
        string displayVersion = Version.TryParse(hostVersion, out var parsed) ? "v" + parsed : "an unknown version";
        // The duplicate check must run before the fields are overwritten, because it compares
        // against the previous report.
        bool duplicate = displayVersion == IncompatibleHostVersion && IncompatibleHostNoticeActive;
        IncompatibleHostVersion = displayVersion;
        IncompatibleHostNoticeAt = GalriBexClock.Now;
        if (duplicate) return;
        DiagnosticLog.Warning("Fusion", "admission.version", "ADMISSION_HOST_VERSION_MISMATCH", $"hostVersion={displayVersion} hostProtocol={hostProtocol} localVersion={FusionSyncModule.ModuleVersion} localProtocol={30} action=install_matching_version");
        Diagnostics.DiagnosticsTelemetry.Event("fusion", "incompatible_host_version", "warning", $"host {displayVersion} protocol {hostProtocol} | local v{FusionSyncModule.ModuleVersion} protocol {30}");
    }

    /// <summary>
    /// Wires the ledger's callbacks once: ledger events go to Log, and admission changes are
    /// forwarded to MilsimModule by platform ID.
    /// </summary>
    static GalriBexInstallModule() { Ledger.Emit = Log; Ledger.AdmissionChanged = (e, verified) => MilsimModule.OnPlayerAdmissionChanged(e.PlatformId, verified); }
    internal static bool TryGetAccountProofBinding(ulong platformId, out string challenge, out string hostId, out object? connection) {
        // The outputs are cleared first, so a thrown call still leaves empty strings and a null
        // connection behind the `false` result.
        challenge = hostId = ""; connection = null;
        try {
            return GalriBexInstallFusion.TryGetAccountProofBinding(platformId, out challenge, out hostId, out connection);
        } catch (Exception ex) {
            DiagnosticLog.Warning("Fusion", "admission.account_binding", "ADMISSION_ACCOUNT_BINDING_FAILED", "result=proof_binding_unavailable retry=next_request", ex);
            return false;
        }
    }
    internal static bool IsCurrentAccountProofHost(string hostId) {
        try { return GalriBexInstallFusion.IsCurrentAccountProofHost(hostId); }
        catch (Exception ex) {
            DiagnosticLog.Warning("Fusion", "admission.proof_host", "ADMISSION_PROOF_HOST_FAILED", "result=host_unverified retry=next_request", ex);
            return false;
        }
    }
    /// <summary>
    /// When the Fusion side is unavailable, every player may participate.
    /// </summary>
    internal static bool CanParticipate(ulong platformId)
        => !FusionSyncCompat.IsAvailable || GalriBexInstallFusion.CanParticipate(platformId);
    internal static bool IsQuarantined(ulong platformId) => !CanParticipate(platformId);
    /// <summary>
    /// Unlike its neighbours, this has no exception guard, so failures reach the caller.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal static bool IsConnectionAdmitted(PlayerID player) => GalriBexInstallFusion.IsConnectionAdmitted(player);
    /// <summary>
    /// The value argument is not used; it only signals a policy recheck, and only when Fusion is
    /// available.
    /// </summary>
    internal static void RuleChanged(bool value) {
        if (FusionSyncCompat.IsAvailable) GalriBexInstallFusion.PolicyChanged();
    }
    internal static void Update() {
        // Throttles the sweep to at most four runs per second.
        if (GalriBexClock.Now < _nextSweep) return;
        _nextSweep = GalriBexClock.Now + 0.25f;
        try {
            // Losing Fusion clears all admission state instead of ticking.
            if (!FusionSyncCompat.IsAvailable) { Reset(); return; }
            GalriBexInstallFusion.Tick();
            DiagnosticLog.Recovered("Fusion", "admission.update", "ADMISSION_VERIFICATION_RECOVERED", "result=checks_resumed");
        } catch (Exception ex) {
            Status = "Installation verification unavailable; checks will retry";
            DiagnosticLog.Failure("Fusion", "admission.update", "ADMISSION_VERIFICATION_FAILED", "result=verification_unavailable retry=next_sweep", ex);
        }
    }
    /// <summary>
    /// Clears the ledger, the view and remote account proofs together, so no verification carries
    /// over into a new session.
    /// </summary>
    internal static void Reset() {
        Ledger.Reset();
        View.Reset();
        AccessControlModule.ResetRemoteAccountProofs();
        Status = MilsimRules.RequireGalriBexInstalled ? "Needs a Fusion lobby hosted by you" : "OFF";
    }
    internal static void SetStatus(bool host) {
        // Rule on and hosting gives "ON | summary", rule on as a client defers to the lobby host,
        // and rule off still shows the ledger summary after "OFF".
        Status = MilsimRules.RequireGalriBexInstalled ? host ? "ON | " + Ledger.Summary : "ON | admission controlled by lobby host" : "OFF | " + Ledger.Summary;
        if (host && GalriBexInstallFusion.EnforcementActive && !FusionNativeAdmissionModule.GateReady) Status += " | native ingress protection unavailable";
    }
    internal static void SetTransportFailure() => Status = "HELLO transport unavailable; admission denied" + (!FusionNativeAdmissionModule.GateReady ? " | native ingress protection unavailable" : "");
    /// <summary>
    /// platformId 0 lists every ledger player sorted by slot; any other value filters to that
    /// player.
    /// </summary>
    internal static string PlayerStatus(ulong platformId = 0) => string.Join("\n", Ledger.Players.Values.Where(x => platformId is 0 || x.PlatformId == platformId).OrderBy(x => x.SmallId).Select(e => {
        // Remaining time is clamped at zero and rounded, so Deadline 40 at Now 32.4 prints
        // "UNVERIFIED (8s)".
        string state = e.State == InstallVerification.Unverified
            ? $"{"UNVERIFIED"} ({Math.Max(0d, e.Deadline - GalriBexClock.Now):0}{"s"})"
            : e.State == InstallVerification.Rejected
                ? $"{"REJECTED"} | {e.LastKickResult}"
                : $"{"GalriBex"} {e.Version} - {"VERIFIED"}";
        // A peer counts only if it was reliably seen after this entry first appeared, so a stale
        // peer from an earlier join with the same IDs is ignored.
        var peer = FusionSyncModule.Peers.FirstOrDefault(x => x.PlatformId == e.PlatformId && x.SmallId == e.SmallId && x.ReliableLastSeenTime >= e.FirstSeenAt);
        // Access is shown only for verified players; with no matching peer it reads "access
        // unknown".
        string access = e.State == InstallVerification.Verified ? peer == null ? " | " + "access unknown" : peer.AccessAllowed ? " | " + "access allowed" : " | " + "access denied" : "";
        // The username prefix is omitted when a single player was requested.
        return platformId == 0 ? e.Username + " - " + state + access : state + access;
    }));

    /// <summary>
    /// Maps ledger event names to action codes and known kick-result texts to short reason tags;
    /// unknown texts fall back to kick_not_confirmed or state_recorded.
    /// </summary>
    internal static void Log(string name, GalriBexPresenceLedger.Entry e) {
        string action = name switch {
            "galribex_handshake_received" => "ADMISSION_HELLO_RECEIVED",
            "galribex_identity_changed" => "ADMISSION_IDENTITY_CHANGED",
            "galribex_player_verified" => "ADMISSION_PLAYER_VERIFIED",
            "galribex_rejoin_verified" => "ADMISSION_REJOIN_VERIFIED",
            "galribex_handshake_rejected" => "ADMISSION_HELLO_REJECTED",
            "galribex_handshake_timeout" => "ADMISSION_HELLO_TIMEOUT",
            "galribex_handshake_send_failed" => "ADMISSION_HELLO_SEND_FAILED",
            "non_galribex_kick_requested" => "ADMISSION_KICK_REQUESTED",
            "non_galribex_kick_confirmed" => "ADMISSION_KICK_CONFIRMED",
            "non_galribex_kick_failed" => "ADMISSION_KICK_NOT_CONFIRMED",
            _ => "ADMISSION_STATE_CHANGED"
        };
        string reason = e.LastKickResult switch {
            "Verification deadline expired" => "deadline_expired",
            "Incompatible GalriBex protocol or version" => "version_or_protocol_mismatch",
            "No compatible GalriBex challenge response" => "no_compatible_response",
            "Verified current connection challenge" => "challenge_verified",
            "Identity changed or host exemption; kick canceled" => "connection_changed_or_exempt",
            "NetworkHelper.KickUser requested; awaiting roster departure" => "awaiting_departure",
            _ => e.KickFailed ? "kick_not_confirmed" : "state_recorded"
        };
        string prefix = $"peer={DiagnosticLog.Correlation(e.PlatformId.ToString(System.Globalization.CultureInfo.InvariantCulture))} slot={e.SmallId} version={(Version.TryParse(e.Version, out var version) ? version.ToString() : "unknown")} protocol={e.Protocol} state={e.State} elapsedSeconds={GalriBexClock.Now - e.FirstSeenAt:0.00} kickAttempts={e.KickAttempts} challengeAttempts={e.ChallengeAttempts} reason={reason}";
        // A kick request that carries an API exception is logged as a separate failure, in
        // addition to the state line below.
        if (name == "non_galribex_kick_requested" && e.LastFailure != null)
            DiagnosticLog.Failure("Fusion", "admission.kick", "ADMISSION_KICK_API_FAILED", prefix + " retry=bounded_ledger_policy", e.LastFailure);
        // Severity follows the event-name suffix, so non_galribex_kick_failed, timeouts and
        // rejections become warnings, HELLO receipt is traced and everything else is info.
        if (name.EndsWith("failed") || name.EndsWith("timeout") || name.EndsWith("rejected")) DiagnosticLog.Warning("Fusion", "admission.state", action, prefix);
        else if (name == "galribex_handshake_received") DiagnosticLog.Trace("Fusion", "admission.state", action, prefix);
        else DiagnosticLog.Info("Fusion", "admission.state", action, prefix);
    }
}
