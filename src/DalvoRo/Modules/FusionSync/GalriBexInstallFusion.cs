/*
 * Decides whether each player in a networked lobby has this mod installed, and on the host removes
 * players who fail that check while enforcement is on. Tick drives the process on every update. It
 * registers both message handlers, confirms the current connection generation and collects the
 * roster. On the host it challenges remote players, reconciles and enforces the ledger, and
 * publishes an admission list. On a client it sends up to three hellos. Receive and
 * ReceiveAdmission handle the incoming side. All state is static and tied to the current local and
 * host identity objects, so a change in either wipes it through ClearConnection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LabFusion.Network;
using LabFusion.Player;
using LabFusion.SDK.Modules;
using DalvoRo.Modules.Milsim;
using System.Runtime.CompilerServices;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.CloudSync;

namespace DalvoRo.Modules.FusionSync
{
    internal static class GalriBexInstallFusion
    {
        /// <summary>
        /// Identity objects from the last generation, compared by reference to detect that the
        /// session or host has changed.
        /// </summary>
        static object _local;
        static object _host;
        /// <summary>
        /// Clock time two units after a new generation starts; hellos and admission publishing wait
        /// until then.
        /// </summary>
        static double _readyAt;
        static double _nextSend;
        static bool _helloSent;
        /// <summary>
        /// Set only once a host admission list has been applied; until then a client falls back to
        /// its own rule.
        /// </summary>
        static bool _hostPolicyKnown;
        static bool _hostEnforcing;
        /// <summary>
        /// Capped at three; three hellos with no admission list reply flag a transport failure in
        /// Tick.
        /// </summary>
        static int _sendAttempts;

        /// <summary>
        /// The host uses its own rule. A client follows the host's advertised flag once known, and
        /// otherwise its local rule.
        /// </summary>
        internal static bool EnforcementActive
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => GalriBexRuntime.ModEnabled && NetworkInfo.HasServer &&
                   (NetworkInfo.IsHost ? MilsimRules.RequireGalriBexInstalled
                                      : _hostPolicyKnown ? _hostEnforcing : MilsimRules.RequireGalriBexInstalled);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool CanParticipate(ulong platformId)
        {
            // The generation check runs first so stale state is cleared even when enforcement is
            // off. With enforcement off everyone passes. A zero platform id or a missing
            // connection fails.
            bool connectionValid = EnsureConnectionGeneration(); if (!EnforcementActive) return true; if (!connectionValid || platformId == 0UL) return false;
            var player = FusionPlayerLookup.ByPlatformId(platformId);
            return !PlayerID.IsNullOrInvalid(player) && IsConnectionAdmitted(player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsConnectionAdmitted(PlayerID player)
        {
            // The player must still be the object registered at its SmallID, so a reused slot
            // cannot inherit another player's verification.
            bool connectionValid = EnsureConnectionGeneration(); if (!EnforcementActive) return true; if (!connectionValid || PlayerID.IsNullOrInvalid(player) || object.ReferenceEquals(PlayerIDManager.GetPlayerID(player.SmallID), player) == false) return false;
            var host = PlayerIDManager.GetHostID();
            if (!PlayerID.IsNullOrInvalid(host) && object.ReferenceEquals(player, host)) return true;
            ulong id = FusionPlatformIdReader.Get(player);
            // The host decides from its own ledger. Clients decide from the view mirrored from the
            // host's admission list.
            return NetworkInfo.IsHost ? GalriBexInstallModule.Ledger.IsVerified(id, player.SmallID, player)
                : GalriBexInstallModule.View.IsVerified(id, player.SmallID, player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ClearConnection()
        {
            // Resetting _publishedRevision to -1 makes the host publish again after reconnecting.
            _host = _local = null; LastRoster.Clear(); _helloSent = false; _sendAttempts = 0;
            _hostPolicyKnown = _hostEnforcing = false; _publishedRevision = -1; GalriBexInstallModule.Reset();
            GalriBexCloudSyncModule.ClearPresenceProofContext();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool TryGetAccountProofBinding(ulong platformId, out string challenge, out string hostId, out object connection)
        {
            // Outputs are assigned first so every false return leaves them defined.
            challenge = hostId = ""; connection = null;
            if (!EnsureConnectionGeneration() || !NetworkInfo.IsHost || platformId == 0UL) return false;
            var remote = FusionPlayerLookup.ByPlatformId(platformId);
            if (PlayerID.IsNullOrInvalid(remote) || remote.IsMe) return false;
            // The host binds a proof only for a remote player whose ledger entry holds this exact
            // connection object and platform id and is Verified.
            if (!GalriBexInstallModule.Ledger.Players.TryGetValue(remote.SmallID, out var entry)
                || !ReferenceEquals(entry.Connection, remote) || entry.PlatformId != platformId
                || entry.State != InstallVerification.Verified) return false;
            challenge = entry.Challenge;
            hostId = FusionPlatformIdReader.Get(PlayerIDManager.GetHostID())
                .ToString(System.Globalization.CultureInfo.InvariantCulture);
            connection = remote;
            // The string "0" means the host's platform id read as zero, so no binding is given.
            return hostId != "0";
        }

        /// <summary>
        /// Client-side match against the host id string, in the same invariant format used when
        /// requesting the presence proof in Receive.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static bool IsCurrentAccountProofHost(string hostId)
            => EnsureConnectionGeneration() && !NetworkInfo.IsHost
               && FusionPlatformIdReader.Get(PlayerIDManager.GetHostID())
                   .ToString(System.Globalization.CultureInfo.InvariantCulture) == hostId;

        /// <summary>
        /// Returns false when there is no layer, no server, or no valid local or host id. In those
        /// cases it clears only if something was stored. When either identity object differs, it
        /// starts a new generation with a two-unit ready delay.
        /// </summary>
        static bool EnsureConnectionGeneration()
        {
            if (!NetworkInfo.HasLayer || !NetworkInfo.HasServer)
            {
                if (_local != null || _host != null) ClearConnection();
                return false;
            }
            var local = PlayerIDManager.LocalID;
            var host = PlayerIDManager.GetHostID();
            if (PlayerID.IsNullOrInvalid(local) || PlayerID.IsNullOrInvalid(host))
            {
                if (_local != null || _host != null) ClearConnection();
                return false;
            }
            if (!ReferenceEquals(_local, local) || !ReferenceEquals(_host, host))
            {
                ClearConnection();
                _local = local;
                _host = host;
                _readyAt = GalriBexClock.Now + 2;
            }
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void PolicyChanged()
        {
            // Clients hold no ledger. They only learn the host policy from admission lists.
            if (NetworkInfo.IsHost)
                GalriBexInstallModule.Ledger.SetEnforcing(EnforcementActive, GalriBexClock.Now);
            // Marks the admission list as unpublished so the host's Tick sends it again.
            _publishedRevision = -1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void ObserveConnection(PlayerID player)
        {
            if (PlayerID.IsNullOrInvalid(player)) return;
            EnsureConnectionGeneration();
            // A new connection rotates the observer token and re-arms hellos, so clients resend
            // with a fresh token.
            ResetObserver();
            // Only the host records players, and it skips itself and the host slot.
            if (!NetworkInfo.IsHost || player.IsMe
                || ReferenceEquals(player, PlayerIDManager.GetHostID())) return;
            GalriBexInstallModule.Ledger.SetEnforcing(EnforcementActive, GalriBexClock.Now);
            ObserveSender(player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void RemoveConnection(PlayerID player)
        {
            if (player is null) return;
            GalriBexInstallModule.Ledger.RemoveConnection(player, GalriBexClock.Now);
            GalriBexInstallModule.View.RemoveConnection(player);
            // The observer resets only when the departing player was in the last roster, which
            // avoids repeated rotations on duplicate removals.
            if (LastRoster.Remove(player)) ResetObserver();
        }

        static void ResetObserver()
        {
            // LiveIdentity is passed as the resolver that the view uses to map slots to current
            // players.
            GalriBexInstallModule.View.RotateObserverToken(LiveIdentity);
            _helloSent = false;
            _sendAttempts = 0;
            _nextSend = 0;
        }

        /// <summary>
        /// Empty or invalid slots yield (0, null).
        /// </summary>
        static (ulong PlatformId, object LiveIdentity) LiveIdentity(byte small)
        {
            var player = PlayerIDManager.GetPlayerID(small);
            return PlayerID.IsNullOrInvalid(player)
                ? (0UL, null) : (FusionPlatformIdReader.Get(player), player);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Tick()
        {
            if (!NetworkInfo.HasLayer || !NetworkInfo.HasServer) { ClearConnection(); return; }
            // Handlers are registered lazily on each tick if missing, so they are restored after
            // re-registration.
            if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexHelloHandler)) == null)
                ModuleMessageManager.RegisterHandler<GalriBexHelloHandler>();
            if (ModuleMessageManager.GetHandlerByType(typeof(GalriBexAdmissionHandler)) == null)
                ModuleMessageManager.RegisterHandler<GalriBexAdmissionHandler>();
            if (!EnsureConnectionGeneration()) return;
            var local = PlayerIDManager.LocalID; var host = PlayerIDManager.GetHostID();
            double now = GalriBexClock.Now; Roster.Clear();
            if (!FusionSyncFusionImpl.CollectLobbyPlayers(Roster)) return;
            // The roster is compared by object reference, so a join, a leave or a replaced player
            // object counts as a change.
            var current = new HashSet<object>(Roster.Select(x => x.LiveIdentity), ReferenceEqualityComparer.Instance);
            if (!LastRoster.SetEquals(current)) { LastRoster.Clear(); LastRoster.UnionWith(current); ResetObserver(); }
            else if (!NetworkInfo.IsHost && GalriBexInstallModule.View.RetryUnresolved(LiveIdentity))
                MilsimStagingModule.RefreshAdmissionVisibility();
            if (NetworkInfo.IsHost)
            {
                var ledger = GalriBexInstallModule.Ledger; ledger.SetEnforcing(EnforcementActive, now);
                var present = new HashSet<byte>();
                foreach (var player in Roster)
                {
                    // The host never challenges itself or the host slot.
                    if (ReferenceEquals(player.LiveIdentity, local) || ReferenceEquals(player.LiveIdentity, host)) continue;
                    present.Add(player.SmallId);
                    var entry = ledger.Observe(player.PlatformId, player.SmallId, player.LiveIdentity, player.Username, now);
                    // A player is challenged no earlier than two units after first being seen,
                    // with at most three attempts. Example: first seen at 10, failing sends go out
                    // at 12, 14 and 18, then stop.
                    if (entry.State != InstallVerification.Rejected && !entry.ChallengeSent
                        && now >= entry.FirstSeenAt + 2 && now >= entry.NextChallengeAt
                        && entry.ChallengeAttempts < 3) TrySendChallenge(entry, now);
                }
                // Ledger entries whose slots are absent from the present set are handled by
                // Reconcile.
                ledger.Reconcile(present, now);
                ledger.Enforce(now, entry =>
                {
                    // Before kicking, the callback rechecks that the slot still holds the same
                    // connection and platform id. The returned text records the outcome.
                    var player = PlayerIDManager.GetPlayerID(entry.SmallId);
                    if (PlayerID.IsNullOrInvalid(player) || player.IsMe || player.IsHost
                        || !ReferenceEquals(player, entry.Connection)
                        || FusionPlatformIdReader.Get(player) != entry.PlatformId)
                        return "Identity changed or host exemption; kick canceled";
                    NetworkHelper.KickUser(player);
                    return "NetworkHelper.KickUser requested; awaiting roster departure";
                });
                // Publishing waits for the ready delay and happens only when the ledger revision
                // differs from the last fully sent one.
                if (now >= _readyAt && _publishedRevision != ledger.Revision)
                    PublishAdmission();
            }
            else if (!_helloSent && now >= _readyAt && now >= _nextSend && _sendAttempts < 3)
            {
                // Hellos are spaced 2 then 4 units apart. Example: with _readyAt at 5, they go out
                // at 5, 7 and 11. _helloSent is set only when an admission list is applied.
                _sendAttempts++; _nextSend = now + (_sendAttempts == 1 ? 2 : 4);
                SendHello("");
            }
            GalriBexInstallModule.SetStatus(NetworkInfo.IsHost);
            // On a client, three hellos without a reply count as failure. On the host, any entry
            // with three failed challenge sends counts as failure.
            if ((!NetworkInfo.IsHost && !_helloSent && _sendAttempts >= 3)
                || (NetworkInfo.IsHost && GalriBexInstallModule.Ledger.Players.Values.Any(
                    entry => !entry.ChallengeSent && entry.ChallengeAttempts >= 3)))
                GalriBexInstallModule.SetTransportFailure();
        }

        /// <summary>
        /// Receivers reject envelopes other than 2. Challenges carry an empty observer token, while
        /// hellos carry the client's current token.
        /// </summary>
        static GalriBexHelloData Packet(bool challenge, byte target, string nonce)
            => new GalriBexHelloData { Envelope = 2, GameplayProtocol = 30, ModVersion = FusionSyncModule.ModuleVersion, IsChallenge = challenge, TargetSmallId = target, Challenge = nonce, ObserverToken = challenge ? "" : GalriBexInstallModule.View.ObserverToken };

        static void TrySendChallenge(GalriBexPresenceLedger.Entry entry, double now)
        {
            // The attempt is counted before sending, so a throwing send still uses one of the
            // three tries.
            entry.ChallengeAttempts++;
            entry.NextChallengeAt = now + (entry.ChallengeAttempts == 1 ? 2.0 : 4.0);
            try
            {
                MessageRelay.RelayModule<GalriBexHelloHandler, GalriBexHelloData>(
                    Packet(true, entry.SmallId, entry.Challenge), new MessageRoute(entry.SmallId, NetworkChannel.Reliable));
                // Reached only if the relay call returns without throwing.
                entry.ChallengeSent = true;
            }
            catch (Exception exception)
            {
                entry.LastKickResult = "HELLO challenge transport failed";
                DiagnosticLog.Failure("Fusion", "admission.challenge_send", "ADMISSION_CHALLENGE_SEND_FAILED", $"slot={entry.SmallId} attempt={entry.ChallengeAttempts} result=challenge_not_sent retry=bounded_handshake", exception);
                GalriBexInstallModule.Log("galribex_handshake_send_failed", entry);
            }
        }

        /// <summary>
        /// An empty nonce announces the client. A non-empty nonce answers a host challenge.
        /// </summary>
        static void SendHello(string nonce) => MessageRelay.RelayModule<GalriBexHelloHandler, GalriBexHelloData>(
            Packet(false, 0, nonce), CommonMessageRoutes.ReliableToServer);

        internal static void Receive(ReceivedMessage received, GalriBexHelloData data)
        {
            // The message is dropped silently on a wrong envelope, oversized or null fields, a
            // blank version, or a sender that does not resolve to a live player.
            if (data.Envelope != 2 || data.Challenge == null
                || data.Challenge.Length > 32
                || data.ModVersion == null || data.ModVersion.Length > 64
                || string.IsNullOrWhiteSpace(data.ModVersion)
                || data.ObserverToken == null || data.ObserverToken.Length > 32
                || !FusionMessageIdentity.TryResolveLiveSender(received, out var sender)) return;
            if (data.IsChallenge)
            {
                // A client answers only challenges from the current host addressed to its own slot
                // with a valid token.
                if (NetworkInfo.IsHost || !ReferenceEquals(sender, PlayerIDManager.GetHostID())
                    || data.TargetSmallId != PlayerIDManager.LocalID.SmallID
                    || !GalriBexPresenceLedger.ValidToken(data.Challenge)) return;
                // A protocol or version mismatch is reported, but the client still answers.
                if (data.GameplayProtocol != 30
                    || !string.Equals(data.ModVersion, FusionSyncModule.ModuleVersion, StringComparison.Ordinal))
                    GalriBexInstallModule.ReportIncompatibleHost(data.ModVersion, data.GameplayProtocol);
                // The nonce is echoed back, and a presence proof is requested for the same nonce
                // and the host's platform id string.
                SendHello(data.Challenge);
                GalriBexCloudSyncModule.RequestPresenceProof(data.Challenge,
                    FusionPlatformIdReader.Get(sender).ToString(
                        System.Globalization.CultureInfo.InvariantCulture));
                return;
            }
            // Hellos are processed only by the host, from remote non-host players with a valid
            // observer token.
            if (!NetworkInfo.IsHost || sender.IsMe || sender.IsHost
                || !GalriBexPresenceLedger.ValidToken(data.ObserverToken)) return;
            var entry = ObserveSender(sender);
            // A plain hello refreshes a verified player's observer token only on a matching
            // protocol and version. Otherwise it may trigger a challenge under the same gating as
            // Tick.
            if (data.Challenge.Length == 0)
            {
                if (entry.State == InstallVerification.Verified)
                {
                    if (data.GameplayProtocol == 30
                        && data.ModVersion == FusionSyncModule.ModuleVersion)
                        GalriBexInstallModule.Ledger.RefreshObserver(entry.PlatformId, entry.SmallId, sender, data.ObserverToken);
                    return;
                }
                if (entry.State != InstallVerification.Rejected && entry.ChallengeAttempts < 3
                    && GalriBexClock.Now >= entry.FirstSeenAt + 2 && GalriBexClock.Now >= entry.NextChallengeAt)
                    TrySendChallenge(entry, GalriBexClock.Now);
                return;
            }
            // A non-empty challenge is a reply, and the ledger judges it against the nonce,
            // protocol and version.
            GalriBexInstallModule.Ledger.Verify(entry.PlatformId, entry.SmallId, sender,
                data.Challenge, data.GameplayProtocol, data.ModVersion, GalriBexClock.Now,
                data.ObserverToken);
            GalriBexInstallModule.SetStatus(true);
        }

        static GalriBexPresenceLedger.Entry ObserveSender(PlayerID sender)
        {
            string name = "";
            // Lookup exceptions are ignored, and a null name is stored as empty below.
            try { MetadataHelper.TryGetDisplayName(sender, out name); } catch { }
            return GalriBexInstallModule.Ledger.Observe(FusionPlatformIdReader.Get(sender), sender.SmallID, sender, name ?? "", GalriBexClock.Now);
        }

        /// <summary>
        /// The ledger revision last delivered to every verified observer. A value of -1 forces a
        /// send.
        /// </summary>
        static long _publishedRevision = -1;
        /// <summary>
        /// Reused buffer filled on each tick by CollectLobbyPlayers.
        /// </summary>
        static readonly List<FusionLobbyPlayer> Roster = new List<FusionLobbyPlayer>();
        /// <summary>
        /// Players from the previous tick, compared by reference identity.
        /// </summary>
        static readonly HashSet<object> LastRoster = new HashSet<object>(ReferenceEqualityComparer.Instance);

        static void PublishAdmission()
        {
            var ledger = GalriBexInstallModule.Ledger;
            // Rows are formatted as slot,platformId,state and joined by semicolons. Example:
            // "3,42,1;5,77,2".
            string rows = string.Join(";", ledger.Players.Values.Select(e => $"{e.SmallId},{e.PlatformId},{(byte)e.State}"));
            bool complete = true;
            // Each verified observer with a valid token receives the list tagged with its own
            // token.
            foreach (var observer in ledger.Players.Values)
                if (observer.State == InstallVerification.Verified && GalriBexPresenceLedger.ValidToken(observer.ObserverToken))
                    try
                    {
                        MessageRelay.RelayModule<GalriBexAdmissionHandler, GalriBexAdmissionData>(
                            new GalriBexAdmissionData { Protocol = 30, Revision = ledger.Revision, Players = rows, ObserverToken = observer.ObserverToken, Enforcing = ledger.Enforcing }, new MessageRoute(observer.SmallId, NetworkChannel.Reliable));
                    }
                    catch { complete = false; }
            // Any failed send leaves the revision unpublished, so the next tick resends to
            // everyone.
            if (complete) _publishedRevision = ledger.Revision;
        }

        internal static void ReceiveAdmission(ReceivedMessage received, GalriBexAdmissionData data)
        {
            // Only clients accept this message, and only with protocol 30, at most 7000
            // characters, from the current host.
            if (NetworkInfo.IsHost || data.Protocol != 30
                || data.Players == null || data.Players.Length > 7000
                || !FusionMessageIdentity.TryResolveLiveSender(received, out var sender)
                || !ReferenceEquals(sender, PlayerIDManager.GetHostID())) return;
            var parsed = new List<GalriBexAdmissionView.Item>();
            foreach (var raw in data.Players.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = raw.Split(',');
                // NumberStyles.None rejects signs and spaces. Any malformed row, a state above 2,
                // or more than 256 rows discards the whole list.
                if (p.Length != 3 || !byte.TryParse(p[0], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out byte small)
                    || !ulong.TryParse(p[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out ulong id)
                    || !byte.TryParse(p[2], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out byte state)
                    || state > 2 || parsed.Count >= 256) return;
                parsed.Add(new GalriBexAdmissionView.Item(id, small, (InstallVerification)state));
            }
            // The view decides whether the token and revision are accepted. If not, nothing below
            // changes.
            if (!GalriBexInstallModule.View.Apply(data.ObserverToken, data.Revision,
                parsed, LiveIdentity)) return;
            _hostPolicyKnown = true;
            _hostEnforcing = data.Enforcing;
            // An applied list also stops further hellos.
            _helloSent = true;
            MilsimStagingModule.RefreshAdmissionVisibility();
        }

        /// <summary>
        /// Messages routed here are accepted and ignored.
        /// </summary>
        internal static void LegacyPresence(ReceivedMessage received, int protocol, string version) { }
    }
}
