/*
 * Decides whether the local player may use the mod's features, and tracks which remote players are
 * blacklisted or flagged. It combines a versioned access list (blacklist, flagged, developer
 * whitelist, release stage) with signed account leases. Lists reach ApplyList from the on-disk
 * cache during Init or from a remote caller, and replace the id dictionaries only after every
 * check passes. Leases reach ApplyLease (this device), ApplyPresenceLease (connection proof) and
 * ObserveRemoteAccountProof (peers), and each is checked by ValidateLease for signature, expiry
 * and list version. Update reruns EvaluateLocalPlayer about once a second and, while unblocked,
 * sweeps the lobby every three seconds. ListVersion, the stored leases and the account binding
 * string are shared by all of these, and the public Version counter is bumped on each visible
 * change.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.CloudSync;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DalvoRo.Modules.Admin
{
    internal static class AccessControlModule
    {
        /// <summary>
        /// File name of the list cache inside the user-data subfolder that Init creates.
        /// </summary>
        private const string CacheFileName = "access-control.json";

        /// <summary>
        /// Platform id that IsDeveloperWhitelisted accepts alongside the list's developer entries.
        /// It still counts only while a current policy snapshot is applied.
        /// </summary>
        private const ulong OwnerPlatformId = 76561198827148087UL;
        /// <summary>
        /// Seconds between local re-evaluations in Update. Writing 0 to _nextLocalEvaluateAt makes
        /// the next Update evaluate at once, which several methods do after a state change.
        /// </summary>
        private const float LocalEvaluateIntervalSeconds = 1.0f;
        /// <summary>
        /// Seconds between lobby sweeps for flagged players. Sweeps only run while the local player
        /// is unblocked.
        /// </summary>
        private const float LobbySweepIntervalSeconds = 3.0f;
        /// <summary>
        /// Minimum seconds before the same flagged platform id is announced to the host again.
        /// </summary>
        private const float FlaggedReannounceSeconds = 300.0f;
        /// <summary>
        /// Cap on queued host warnings. AnnounceFlagged drops the oldest when the queue is full.
        /// </summary>
        private const int MaxPendingHostWarnings = 8;

        /// <summary>
        /// One row of the access list. Id is filled by Index from the parsed PlatformId and is left
        /// out of JSON, so the cache stores only the string form.
        /// </summary>
        internal sealed class AccessEntry
        {
            [JsonIgnore]
            internal ulong Id;

            [JsonPropertyName("platformId")]
            public string PlatformId { get; set; } = "";

            [JsonPropertyName("name")]
            public string Name { get; set; } = "";

            [JsonPropertyName("reason")]
            public string Reason { get; set; } = "";
        }

        /// <summary>
        /// Access list as it is serialized. ApplyList decides whether a received instance is
        /// accepted.
        /// </summary>
        internal sealed class AccessList
        {
            [JsonPropertyName("updatedAt")]
            public string UpdatedAt { get; set; } = "";

            [JsonPropertyName("releaseStage")]
            public string ReleaseStage { get; set; } = "private";

            [JsonPropertyName("blacklist")]
            public List<AccessEntry> Blacklist { get; set; } = new();

            [JsonPropertyName("flagged")]
            public List<AccessEntry> Flagged { get; set; } = new();

            [JsonPropertyName("devWhitelist")]
            public List<AccessEntry> DevWhitelist { get; set; } = new();

            public AccessList() { }

            /// <summary>
            /// Used by the JSON deserializer. A missing releaseStage is derived from released,
            /// giving "public" or "private". The list parameters are stored as given, so a document
            /// without one of the lists yields null there, and ApplyList rejects that.
            /// </summary>
            [JsonConstructor]
            public AccessList(int version, string updatedAt, bool released, string? releaseStage, List<AccessEntry>? blacklist, List<AccessEntry>? flagged, List<AccessEntry>? devWhitelist)
            {
                Version = version;
                UpdatedAt = updatedAt ?? "";
                Released = released;
                ReleaseStage = releaseStage ?? (released ? "public" : "private");
                Blacklist = blacklist!;
                Flagged = flagged!;
                DevWhitelist = devWhitelist!;
            }

            [JsonPropertyName("version")]
            public int Version { get; set; }

            [JsonPropertyName("released")]
            public bool Released { get; set; }
        }

        /// <summary>
        /// Feature flags of a lease. EarlyAccess is part of the signed input.
        /// </summary>
        internal sealed class AccessLeaseFeatures
        {
            [JsonPropertyName("earlyAccess")]
            public bool EarlyAccess { get; set; }
        }

        /// <summary>
        /// Signed access decision for one account and device. Schema 2 is bound to a platform id.
        /// Schema 3 adds account role, blacklist and flag bits and the presence binding, and
        /// BuildLeaseSigningInput covers all of these in the signature.
        /// </summary>
        internal sealed class AccessLease
        {
            [JsonPropertyName("schemaVersion")]
            public int SchemaVersion { get; set; }

            [JsonPropertyName("leaseId")]
            public string LeaseId { get; set; } = "";

            [JsonPropertyName("issuedAtUtc")]
            public string IssuedAtUtc { get; set; } = "";

            [JsonPropertyName("expiresAtUtc")]
            public string ExpiresAtUtc { get; set; } = "";

            [JsonPropertyName("accountId")]
            public string AccountId { get; set; } = "";

            [JsonPropertyName("accountName")]
            public string AccountName { get; set; } = "";

            [JsonPropertyName("deviceId")]
            public string DeviceId { get; set; } = "";

            [JsonPropertyName("platformId")]
            public string PlatformId { get; set; } = "";

            [JsonPropertyName("modVersion")]
            public string ModVersion { get; set; } = "";

            [JsonPropertyName("buildHash")]
            public string BuildHash { get; set; } = "";

            [JsonPropertyName("listVersion")]
            public int ListVersion { get; set; }

            [JsonPropertyName("released")]
            public bool Released { get; set; }

            [JsonPropertyName("releaseStage")]
            public string ReleaseStage { get; set; } = "private";

            [JsonPropertyName("plan")]
            public string Plan { get; set; } = "free";

            [JsonPropertyName("features")]
            public AccessLeaseFeatures Features { get; set; } = new();

            [JsonPropertyName("accessRole")]
            public string AccessRole { get; set; } = "";

            [JsonPropertyName("allowed")]
            public bool Allowed { get; set; }

            [JsonPropertyName("reason")]
            public string Reason { get; set; } = "";

            [JsonPropertyName("signatureAlgorithm")]
            public string SignatureAlgorithm { get; set; } = "";

            [JsonPropertyName("signature")]
            public string Signature { get; set; } = "";

            [JsonPropertyName("accountRole")]
            public string AccountRole { get; set; } = "user";

            [JsonPropertyName("accountBlacklisted")]
            public bool AccountBlacklisted { get; set; }

            [JsonPropertyName("accountFlagged")]
            public bool AccountFlagged { get; set; }

            [JsonPropertyName("accountFlagReason")]
            public string AccountFlagReason { get; set; } = "";

            /// <summary>
            /// When set, these mark a connection proof. ApplyLease refuses such leases, while
            /// ApplyPresenceLease and ObserveRemoteAccountProof require them to equal the current
            /// challenge and host.
            /// </summary>
            [JsonPropertyName("presenceChallenge")]
            public string PresenceChallenge { get; set; } = "";

            [JsonPropertyName("presenceHostId")]
            public string PresenceHostId { get; set; } = "";
        }

        /// <summary>
        /// Lookups keyed by parsed platform id. ApplyList replaces their contents wholesale after a
        /// list passes validation.
        /// </summary>
        private static readonly Dictionary<ulong, AccessEntry> BlacklistById = new();
        private static readonly Dictionary<ulong, AccessEntry> FlaggedById = new();
        private static readonly Dictionary<ulong, AccessEntry> DevWhitelistById = new();
        /// <summary>
        /// Unscaled time of the last announcement per flagged id. It is cleared on each scene so
        /// announcements may repeat there.
        /// </summary>
        private static readonly Dictionary<ulong, float> AnnouncedFlagged = new();

        /// <summary>
        /// Plain copies of the dictionary values, exposed read-only through Blacklist, Flagged and
        /// DevWhitelist and rebuilt after each applied list.
        /// </summary>
        private static readonly List<AccessEntry> BlacklistView = new();
        private static readonly List<AccessEntry> FlaggedView = new();
        private static readonly List<AccessEntry> DevWhitelistView = new();

        /// <summary>
        /// First-in, first-out queue of host warnings, drained by TryDequeueHostWarning.
        /// </summary>
        private static readonly List<string> PendingHostWarnings = new();

        /// <summary>
        /// Change counter bumped on Init, list applies, lease changes and block or unblock, so
        /// readers can tell when to refresh.
        /// </summary>
        internal static int Version { get; private set; }
        /// <summary>
        /// Highest list version known, either from an applied list or raised by a lease in
        /// ApplyLease. Any lease carrying a lower version fails ValidateLease.
        /// </summary>
        internal static int ListVersion { get; private set; }
        internal static bool Released { get; private set; }
        internal static string LastUpdatedAt { get; private set; } = "";
        internal static string ReleaseStage { get; private set; } = "private";
        internal static string Status { get; private set; } = "No access list loaded";
        internal static string LeaseStatus { get; private set; } = "Access lease not loaded";
        /// <summary>
        /// Round-trip ("O") UTC text of the current lease expiry, or empty while no lease is held.
        /// </summary>
        internal static string LeaseExpiresAtUtc
            => _currentLeaseExpiresAtUtc == default
                ? ""
                : _currentLeaseExpiresAtUtc.UtcDateTime.ToString("O");
        internal static string LeaseRole { get; private set; } = "";
        internal static string LeasePlan { get; private set; } = "free";
        /// <summary>
        /// Passes the local block state and whether any list version is known to
        /// AccessLaunchPolicy.AllowsPairing.
        /// </summary>
        internal static bool CanPairWhileLocked => AccessLaunchPolicy.AllowsPairing(LocalBlocked, ListVersion > 0, true);
        /// <summary>
        /// Starts true, so features stay locked until an evaluation unblocks them.
        /// </summary>
        internal static bool LocalBlocked { get; private set; } = true;
        internal static string LocalDecisionCode { get; private set; } = "ACCESS_INITIALIZING";
        internal static string LocalBlockReason { get; private set; } = "Waiting for GalriBex access list.";
        /// <summary>
        /// True if any of three sources says so: a list entry for the last evaluated id, a retained
        /// account restriction, or a currently valid local lease (denied ones included) with the
        /// blacklisted bit.
        /// </summary>
        internal static bool LocalPlayerBlacklisted
            => IsBlacklisted(_evaluatedPlatformId) || (LocalAccountRestriction?.AccountBlacklisted ?? false)
               || (ValidLocalAccountLease(true) && _currentLease!.AccountBlacklisted);
        /// <summary>
        /// "none" until a list is applied, then "cache" or "remote".
        /// </summary>
        private static string _listSource = "none";
        private static string _cachePath = null!;
        /// <summary>
        /// Unscaled times at which Update next runs each periodic check.
        /// </summary>
        private static float _nextLocalEvaluateAt;
        private static float _nextLobbySweepAt;
        /// <summary>
        /// Platform id used by the last evaluation. It is 0 when identity was unknown.
        /// </summary>
        private static ulong _evaluatedPlatformId;
        /// <summary>
        /// Version of the list actually loaded into the dictionaries. It can trail ListVersion
        /// after a lease reports a newer list.
        /// </summary>
        private static int _appliedListVersion;
        /// <summary>
        /// Canonical JSON of the last applied list, used to spot different content arriving under
        /// the same version.
        /// </summary>
        private static string _listFingerprint = "";
        /// <summary>
        /// Code of the last lease outcome. It goes into diagnostics and becomes the block code once
        /// an account refresh has waited too long.
        /// </summary>
        private static string _leaseFailureCode = "ACCESS_LEASE_PENDING";
        /// <summary>
        /// Account binding that was current when _localAccountRestriction was stored.
        /// </summary>
        private static string _localAccountRestrictionBinding = "";
        /// <summary>
        /// Lease applied for this device by ApplyLease.
        /// </summary>
        private static AccessLease? _currentLease;
        /// <summary>
        /// Connection-proof lease accepted by ApplyPresenceLease.
        /// </summary>
        private static AccessLease? _presenceLease;
        /// <summary>
        /// Denying lease kept while the same account stays paired. ClearLease leaves it in place,
        /// so the restriction outlives a lease clear.
        /// </summary>
        private static AccessLease? _localAccountRestriction;
        private static DateTimeOffset _currentLeaseExpiresAtUtc;
        private const float AccountRefreshPatienceSeconds = 20f;
        /// <summary>
        /// Unscaled time when waiting for an account answer began, or -1 when no wait is running.
        /// </summary>
        private static float _accountRefreshSince = -1f;
        /// <summary>
        /// Peer lease stored together with the connection object, challenge and host id it was
        /// checked against. TryGetBoundRemoteAccount discards it once those stop matching.
        /// </summary>
        private sealed class RemoteAccountGrant
        {
            internal AccessLease Lease = null!;
            internal object Connection = null!;
            internal string Challenge = "";
            internal string HostId = "";
        }

        /// <summary>
        /// Peer grants keyed by the peer's platform id.
        /// </summary>
        private static readonly Dictionary<ulong, RemoteAccountGrant> RemoteAccounts = new();
        private static AccessLease? LocalAccountRestriction
        {
            get
            {
                // The restriction applies only while paired under the binding it was stored with.
                // A schema 2 restriction must also name the platform id that currently resolves
                // locally.
                if (!GalriBexCloudSyncModule.IsPaired || _localAccountRestrictionBinding != CurrentAccountBinding ||
                    (_localAccountRestriction?.SchemaVersion == 2 &&
                     (!TryParsePlatformId(_localAccountRestriction!.PlatformId, out var bound) ||
                      !TryResolveLocalPlatformId(out var local) || bound != local)))
                    return null;
                return _localAccountRestriction;
            }
        }
        /// <summary>
        /// A lease that rules out list-based access: blacklisted, or denied with a role other than
        /// "private". A denied "private" lease still lets the list's release state or developer
        /// whitelist grant access.
        /// </summary>
        private static bool BlocksIndependentSteamGrant(AccessLease? lease) =>
            lease != null && (lease.AccountBlacklisted || (!lease.Allowed && lease.AccessRole != "private"));
        /// <summary>
        /// True only once a list is applied and no lease has reported a newer one. For example,
        /// with list 5 applied, a lease that raises ListVersion to 6 makes this false until list 6
        /// arrives.
        /// </summary>
        private static bool PolicySnapshotCurrent => _appliedListVersion > 0 && _appliedListVersion >= ListVersion;
        /// <summary>
        /// Auth identity and device id joined by "|". Leases stored under one binding are ignored
        /// once either part changes.
        /// </summary>
        private static string CurrentAccountBinding
            => $"{GalriBexCloudSyncModule.UpdateAuthIdentity}|{GalriBexCloudSyncModule.DeviceId}";
        private static string _localLeaseAuthIdentity = "";
        private static string _presenceLeaseAuthIdentity = "";
        /// <summary>
        /// Drops all stored peer grants, so peers must present proofs again.
        /// </summary>
        internal static void ResetRemoteAccountProofs() => RemoteAccounts.Clear();
        /// <summary>
        /// Revalidates the stored lease on each call (signature, expiry, list version) against the
        /// current binding, so an expired lease stops counting without an explicit clear.
        /// localAccount is true, so schema 3 skips the platform-id check, while schema 2 fails if
        /// no local id resolves.
        /// </summary>
        private static bool ValidLocalAccountLease(bool allowDenied = false)
        {
            if (_currentLease == null || _localLeaseAuthIdentity != CurrentAccountBinding)
                return false;
            TryResolveLocalPlatformId(out var platformId);
            return ValidateLease(_currentLease, platformId, null, null, null, false, false, out _, out _, allowDenied, true);
        }
        /// <summary>
        /// Empty unless the valid local lease is not blacklisted and is either allowed or a denied
        /// "private" lease that list-based access covers.
        /// </summary>
        internal static string LocalAccountId => ValidLocalAccountLease(true) && !_currentLease!.AccountBlacklisted &&
            (_currentLease.Allowed || LocalLegacyGrantCoversAccount()) ? _currentLease.AccountId : "";
        /// <summary>
        /// Role is taken only from an allowed schema 3 lease; in every other case it is "user".
        /// </summary>
        internal static string LocalAccountRole => ValidLocalAccountLease(false) && _currentLease!.SchemaVersion == 3
            ? _currentLease.AccountRole : "user";
        /// <summary>
        /// For the local id the answer comes from the local lease. Otherwise it needs a bound,
        /// revalidated and granting peer lease.
        /// </summary>
        internal static bool IsVerifiedAccountOwner(ulong platformId)
        {
            if (FusionSyncModule.TryGetLocalPlatformId(out var localPlatformId) && localPlatformId == platformId)
                return LocalAccountRole == "owner";
            return TryGetRemoteGrant(platformId, out var grant, false) &&
                   grant.Lease.AccountRole == "owner";
        }
        /// <summary>
        /// Returns false for id 0 or when neither the local lease nor a granting peer lease yields
        /// an account id.
        /// </summary>
        internal static bool TryGetVerifiedAccount(ulong platformId, out string accountId)
        {
            accountId = "";
            if (platformId == 0UL) return false;
            if (FusionSyncModule.TryGetLocalPlatformId(out var localPlatformId) && localPlatformId == platformId)
                accountId = LocalAccountId;
            else if (TryGetRemoteGrant(platformId, out var grant, false)) accountId = grant.Lease.AccountId;
            return !string.IsNullOrEmpty(accountId);
        }
        /// <summary>
        /// Checks that a stored grant still matches the proof binding the install module reports
        /// for this peer. The connection is compared by reference, and any mismatch evicts the
        /// entry.
        /// </summary>
        private static bool TryGetBoundRemoteAccount(ulong platformId, out RemoteAccountGrant grant)
        {
            if (!RemoteAccounts.TryGetValue(platformId, out grant)) return false;
            if (!GalriBexInstallModule.TryGetAccountProofBinding(platformId, out var challenge, out var hostId,
                    out var expectedConnection) || expectedConnection != grant.Connection ||
                challenge != grant.Challenge || hostId != grant.HostId)
            {
                RemoteAccounts.Remove(platformId);
                grant = null!;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Requires a bound grant whose lease still validates; allowDenied is true there, so only
        /// signature, expiry, list version and platform id are checked. Unless the caller allows
        /// denied leases, the grant must also be unblacklisted by both lease and list, and either
        /// allowed or a "private" lease covered by list access.
        /// </summary>
        private static bool TryGetRemoteGrant(ulong platformId, out RemoteAccountGrant grant,
            bool allowDenied = false)
        {
            if (!TryGetBoundRemoteAccount(platformId, out grant)) return false;
            if (!ValidateLease(grant.Lease, platformId, null, null, null, false, false,
                    out _, out _, allowDenied: true))
                return false;
            return allowDenied || (!grant.Lease.AccountBlacklisted && !IsBlacklistedPlatformOnly(platformId) &&
                   (grant.Lease.Allowed || (grant.Lease.AccessRole == "private" &&
                                            LegacyAccessAllowed(platformId))));
        }
        /// <summary>
        /// Handles a peer's proof. Only schema 3 leases whose presence fields equal the current
        /// binding are taken. The mod version must match modVersion, and the build hash is not
        /// checked because none is passed. Denied leases are still stored so their blacklist and
        /// flag bits apply, but true is returned only when the lease grants the current stage.
        /// </summary>
        internal static bool ObserveRemoteAccountProof(string? proof, ulong platformId, string? modVersion,
            out string status)
        {
            status = "account proof unavailable";
            if (!GalriBexInstallModule.TryGetAccountProofBinding(platformId, out var current, out var hostId,
                    out var connection)) return false;
            try
            {
                var lease = JsonSerializer.Deserialize<AccessLease>(proof ?? "");
                if (lease?.SchemaVersion != 3 || lease.PresenceChallenge != current ||
                    lease.PresenceHostId != hostId ||
                    !ValidateLease(lease, platformId, null, modVersion, null, false, true, out status,
                        out _, allowDenied: true))
                    return false;
                // With the same binding, a decision that IsOlderDecision ranks as older leaves the
                // stored grant untouched.
                if (RemoteAccounts.TryGetValue(platformId, out var existing) &&
                    existing.Connection == connection && existing.Challenge == current &&
                    existing.HostId == hostId && IsOlderDecision(lease, existing.Lease))
                {
                    status = "Account proof was superseded by a newer decision";
                    return false;
                }
                RemoteAccounts[platformId] = new RemoteAccountGrant
                {
                    Lease = lease, Connection = connection!, Challenge = current,
                    HostId = hostId
                };
                // Flagged peers are announced only when this player may manage hosting, or while
                // offline.
                if (lease.AccountFlagged && MilsimHostAccess())
                    AnnounceFlagged(platformId, lease.AccountName,
                        new AccessEntry { Name = lease.AccountName, Reason = lease.AccountFlagReason });
                return lease.Allowed && !lease.AccountBlacklisted && LeaseGrantsCurrentStage(lease);
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("Access", "verify_peer_proof", "ACCESS_PROOF_INVALID", null, e);
                return false;
            }
        }
        /// <summary>
        /// Accepts a connection-proof lease for this player. It must be schema 3, match the given
        /// challenge and host, and pass device, mod version and build-hash checks.
        /// </summary>
        internal static bool ApplyPresenceLease(AccessLease lease, string deviceId, string version,
            string hash, string challenge, string hostId, ulong platformId)
        {
            if (lease?.SchemaVersion == 3 && lease.PresenceChallenge == challenge &&
                lease.PresenceHostId == hostId &&
                ValidateLease(lease, platformId, deviceId, version, hash, true, true, out _, out _, allowDenied: true))
            {
                // Under the same binding and proof, an older decision is refused and the stored
                // one kept.
                if (_presenceLease != null && _presenceLeaseAuthIdentity == CurrentAccountBinding &&
                    _presenceLease.PresenceChallenge == challenge && _presenceLease.PresenceHostId == hostId &&
                    IsOlderDecision(lease, _presenceLease))
                    return false;
                _presenceLease = lease;
                _presenceLeaseAuthIdentity = CurrentAccountBinding;
                return true;
            }
            DiagnosticLog.Warning("Access", "verify_presence_proof", "ACCESS_PRESENCE_PROOF_INVALID",
                "retained_previous_proof=true retry_seconds=30", null);
            return false;
        }
        /// <summary>
        /// Returns true when the candidate should be rejected in favour of the previous decision.
        /// The lower list version loses first, then the earlier issue time, and an unparseable
        /// issue time always rejects. At an equal time, severity decides.
        /// </summary>
        private static bool IsOlderDecision(AccessLease candidate, AccessLease previous)
        {
            if (candidate.ListVersion != previous.ListVersion) return candidate.ListVersion < previous.ListVersion;
            if (!DateTimeOffset.TryParse(candidate.IssuedAtUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var candidateIssued) ||
                !DateTimeOffset.TryParse(previous.IssuedAtUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal, out var previousIssued))
                return true;
            if (candidateIssued != previousIssued)
                return candidateIssued < previousIssued;

            // Ranks 3 for blacklisted, 2 for a denial that blocks list access, 1 for other denials
            // and 0 for allowed. A lower-ranked candidate is rejected, so at the same time the
            // harsher decision wins; for example, a blacklisted previous (3) beats an allowed
            // candidate (0).
            static int Rank(AccessLease lease) => lease.AccountBlacklisted ? 3 :
                BlocksIndependentSteamGrant(lease) ? 2 : !lease.Allowed ? 1 : 0;
            var previousRank = Rank(previous);
            var candidateRank = Rank(candidate);
            if (previousRank != candidateRank)
                return candidateRank < previousRank;
            // Two denials with different roles at the same time and rank keep the previous one.
            if (!previous.Allowed && !candidate.Allowed &&
                candidate.AccessRole != previous.AccessRole)
                return true;
            // An identical allowed decision is accepted as a plain refresh.
            if (previous.Allowed && candidate.Allowed &&
                candidate.AccessRole == previous.AccessRole &&
                candidate.AccountRole == previous.AccountRole &&
                candidate.Plan == previous.Plan &&
                candidate.ReleaseStage == previous.ReleaseStage &&
                candidate.AccountId == previous.AccountId &&
                candidate.AccountBlacklisted == previous.AccountBlacklisted &&
                candidate.Features?.EarlyAccess == previous.Features?.EarlyAccess)
                return false;
            // Two allowed decisions that differ in any compared field keep the previous one. Any
            // other equal-rank pair is accepted.
            return previous.Allowed && candidate.Allowed;
        }
        /// <summary>
        /// List-based grant: it needs a current snapshot, a non-zero id that the list does not
        /// blacklist, and either a public release or a developer whitelist entry.
        /// </summary>
        private static bool LegacyAccessAllowed(ulong platformId) =>
            PolicySnapshotCurrent && platformId != 0UL && !IsBlacklistedPlatformOnly(platformId) &&
            (Released || IsDeveloperWhitelisted(platformId));
        /// <summary>
        /// True when the local lease is a "private" denial and list-based access grants the local
        /// platform id.
        /// </summary>
        private static bool LocalLegacyGrantCoversAccount() =>
            _currentLease?.AccessRole == "private" &&
            TryResolveLocalPlatformId(out var local) && LegacyAccessAllowed(local);
        /// <summary>
        /// True when access rests on the list rather than on the account: a valid, unblacklisted
        /// local lease that is denied but covered by list access.
        /// </summary>
        internal static bool UsesLegacySteamAccess =>
            ValidLocalAccountLease(true) && !_currentLease!.Allowed &&
            !_currentLease.AccountBlacklisted && LocalLegacyGrantCoversAccount();
        /// <summary>
        /// The lease must be allowed and not blacklisted. It must then match one case: a public
        /// list with a public lease, an account-dev lease, an owner or dev role, or early access on
        /// both sides with premium role, premium plan and the EarlyAccess feature.
        /// </summary>
        private static bool LeaseGrantsCurrentStage(AccessLease? lease)
        {
            return lease != null && lease.Allowed && !lease.AccountBlacklisted &&
                   ((Released && lease.ReleaseStage == "public") ||
                    IsAccountDevLease(lease) || lease.AccessRole == "owner" || lease.AccessRole == "dev" ||
                    (ReleaseStage == "early_access" && lease.ReleaseStage == "early_access" &&
                     lease.AccessRole == "premium" && lease.Plan == "premium" && lease.Features?.EarlyAccess == true));
        }

        /// <summary>
        /// List blacklist only; stored peer leases are not consulted.
        /// </summary>
        private static bool IsBlacklistedPlatformOnly(ulong platformId)
            => platformId != 0UL && BlacklistById.ContainsKey(platformId);

        /// <summary>
        /// Creates the cache folder and loads the cached list. If folder setup fails, the path
        /// stays null, and both LoadCache and WriteCache then do nothing.
        /// </summary>
        internal static void Init()
        {
            try
            {
                var dir = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex");
                Directory.CreateDirectory(dir);
                _cachePath = Path.Combine(dir, CacheFileName);
            }
            catch (Exception e)
            {
                _cachePath = null!;
                DiagnosticLog.Warning("Access", "initialize_cache", "ACCESS_CACHE_UNAVAILABLE",
                    "recovery=remote_fetch", e);
            }
            LoadCache();
            // Bumped even when no cache was loaded, so readers see initialization.
            Version++;
            MelonLogger.Msg($"[Access] Ready | {BlacklistById.Count} blacklisted | {FlaggedById.Count} flagged");
        }

        /// <summary>
        /// Forces both checks on the next Update and lets flagged players be announced again in the
        /// new scene.
        /// </summary>
        internal static void OnSceneReady()
        {
            _nextLocalEvaluateAt = 0f;
            _nextLobbySweepAt = 0f;
            AnnouncedFlagged.Clear();
        }

        /// <summary>
        /// The local check runs on its own schedule even while blocked. The lobby sweep is skipped
        /// while blocked, and its timer keeps its old value.
        /// </summary>
        internal static void Update()
        {
            var now = GalriBexClock.Unscaled;
            if (now >= _nextLocalEvaluateAt)
            {
                _nextLocalEvaluateAt = now + LocalEvaluateIntervalSeconds;
                EvaluateLocalPlayer();
            }

            if (LocalBlocked)
                return;

            if (now >= _nextLobbySweepAt)
            {
                _nextLobbySweepAt = now + LobbySweepIntervalSeconds;
                SweepLobbyForFlagged();
            }
        }

        /// <summary>
        /// One-shot flag. Block sets it only on a change from unblocked to blocked, and the first
        /// call afterwards returns true and resets it.
        /// </summary>
        internal static bool ConsumeBlockTeardown()
        {
            if (!_blockTeardownPending)
                return false;
            _blockTeardownPending = false;
            return true;
        }

        private static bool _blockTeardownPending;

        /// <summary>
        /// List entry, or a still-bound peer lease with the blacklisted bit. Peer leases were
        /// signature-checked when observed.
        /// </summary>
        internal static bool IsBlacklisted(ulong platformId)
            => IsBlacklistedPlatformOnly(platformId) ||
               (TryGetBoundRemoteAccount(platformId, out var account) && account.Lease.AccountBlacklisted);
        /// <summary>
        /// List entry, or a peer lease that still validates and carries the flag bit, even if it is
        /// denied.
        /// </summary>
        internal static bool IsFlagged(ulong platformId)
            => platformId != 0 && (FlaggedById.ContainsKey(platformId) ||
                (TryGetRemoteGrant(platformId, out var account, true) && account.Lease.AccountFlagged));
        /// <summary>
        /// Zero and blacklisted ids fail, and so does a bound peer lease that rules out list
        /// access. Otherwise a developer whitelist entry is enough. A current public snapshot also
        /// grants access if the peer has no bound lease or its lease still validates.
        /// </summary>
        internal static bool IsAllowedByPublicAccessList(ulong platformId)
        {
            if (platformId == 0UL || IsBlacklisted(platformId))
                return false;
            var bound = TryGetBoundRemoteAccount(platformId, out var account);
            if (bound && BlocksIndependentSteamGrant(account.Lease)) return false;
            return IsDeveloperWhitelisted(platformId) ||
                   (PolicySnapshotCurrent && Released &&
                    (!bound || TryGetRemoteGrant(platformId, out _, true)));
        }

        internal static bool TryGetFlagged(ulong platformId, out AccessEntry entry)
        {
            // List entries take precedence. A flagged peer lease yields a freshly built entry
            // carrying the account name and reason.
            if (FlaggedById.TryGetValue(platformId, out entry))
                return true;
            if (TryGetRemoteGrant(platformId, out var account, true) && account.Lease.AccountFlagged)
            {
                entry = new AccessEntry
                {
                    PlatformId = platformId.ToString(CultureInfo.InvariantCulture),
                    Name = account.Lease.AccountName,
                    Reason = account.Lease.AccountFlagReason
                };
                return true;
            }
            return false;
        }

        internal static bool TryGetLocalPlatformId(out ulong platformId)
            => TryResolveLocalPlatformId(out platformId);

        /// <summary>
        /// Prefers the presence lease when it belongs to the current binding, is still the current
        /// presence proof and validates for the local id. Otherwise it sends an allowed, valid
        /// schema 2 device lease, and returns empty in every other case, so a schema 3 device lease
        /// is never sent.
        /// </summary>
        internal static string CurrentLeaseProof()
        {
            if (_presenceLease != null && _presenceLeaseAuthIdentity == CurrentAccountBinding &&
                TryResolveLocalPlatformId(out var platformId) &&
                GalriBexCloudSyncModule.IsCurrentPresenceProof(
                    _presenceLease.PresenceChallenge, _presenceLease.PresenceHostId) &&
                ValidateLease(_presenceLease, platformId, null, null, null, false, false, out _, out _, allowDenied: true))
                return JsonSerializer.Serialize(_presenceLease);
            return _currentLease?.SchemaVersion != 2 || !ValidLocalAccountLease() ? ""
                : JsonSerializer.Serialize(_currentLease);
        }
        /// <summary>
        /// Checks a joining peer's proof. Denied leases fail here because allowDenied is not set.
        /// Schema 3 must also pass ObserveRemoteAccountProof, which records it, and then grant the
        /// current stage. Schema 2 must be an account-dev lease or match premium early access while
        /// the list is in early access.
        /// </summary>
        internal static bool TryValidateLeaseProof(string? proof, ulong expectedPlatformId, string? expectedModVersion, out string status)
        {
            status = "missing lease proof";
            if (string.IsNullOrWhiteSpace(proof) || expectedPlatformId == 0UL)
                return false;
            if (IsBlacklisted(expectedPlatformId))
            {
                status = "Steam account is blacklisted";
                return false;
            }

            try
            {
                var lease = JsonSerializer.Deserialize<AccessLease>(proof);
                if (!ValidateLease(lease, expectedPlatformId, null, expectedModVersion, null, false, true, out status, out _))
                    return false;
                if (lease!.SchemaVersion == 3)
                {
                    if (!ObserveRemoteAccountProof(proof, expectedPlatformId, expectedModVersion, out status))
                        return false;
                    return LeaseGrantsCurrentStage(lease);
                }
                if (IsAccountDevLease(lease))
                    return true;
                if (!string.Equals(ReleaseStage, "early_access", StringComparison.Ordinal) ||
                    !string.Equals(lease.ReleaseStage, "early_access", StringComparison.Ordinal) ||
                    !string.Equals(lease.AccessRole, "premium", StringComparison.Ordinal) ||
                    !string.Equals(lease.Plan, "premium", StringComparison.Ordinal) ||
                    lease.Features?.EarlyAccess != true)
                {
                    status = "lease does not grant account whitelist or Premium Early Access";
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                status = "Account proof was unreadable";
                DiagnosticLog.Warning("Access", "verify_peer_proof", "ACCESS_PROOF_UNREADABLE", null, e);
                return false;
            }
        }

        /// <summary>
        /// Drops the device and presence leases and resets lease-derived state. A stored
        /// restriction survives when the same binding is still paired, and the next Update
        /// re-evaluates.
        /// </summary>
        internal static void ClearLease(string reason)
        {
            if (!GalriBexCloudSyncModule.IsPaired || _localAccountRestrictionBinding != CurrentAccountBinding)
            {
                _localAccountRestriction = null;
                _localAccountRestrictionBinding = "";
            }
            _presenceLease = null;
            _currentLease = null;
            _localLeaseAuthIdentity = _presenceLeaseAuthIdentity = "";
            _currentLeaseExpiresAtUtc = default;
            LeaseRole = "";
            LeasePlan = "free";
            LeaseStatus = string.IsNullOrWhiteSpace(reason) ? "Access lease cleared" : Trim(reason, 160);
            Version++;
            _nextLocalEvaluateAt = 0f;
        }

        /// <summary>
        /// Records a failure for status and diagnostics but keeps any held lease.
        /// </summary>
        internal static void NoteLeaseUnavailable(string reason)
        {
            LeaseStatus = string.IsNullOrWhiteSpace(reason) ? "Access lease unavailable" : Trim(reason, 160);
            _leaseFailureCode = "ACCESS_REMOTE_UNAVAILABLE";
            _nextLocalEvaluateAt = 0f;
        }

        /// <summary>
        /// Applies a lease for this device. Schema 3 can be applied without a local platform id,
        /// because ValidateLease skips the platform check for local schema 3 leases, but schema 2
        /// needs one.
        /// </summary>
        internal static bool ApplyLease(AccessLease lease, string? expectedDeviceId, string? expectedModVersion, string? expectedBuildHash, out string result)
        {
            result = "Access lease rejected";
            TryResolveLocalPlatformId(out var localPlatformId);
            if (lease?.SchemaVersion != 3 && localPlatformId == 0UL)
            {
                NoteLeaseUnavailable("Pair your GalriBex account to continue; platform identity is unavailable");
                return false;
            }
            // Connection proofs carry presence fields and are refused here even when their
            // signature is valid.
            var hasPresenceProof = !string.IsNullOrEmpty(lease?.PresenceChallenge) ||
                                   !string.IsNullOrEmpty(lease?.PresenceHostId);
            // The device id, mod version and, when given, build hash must all match. Denied leases
            // pass validation here so their denial can be stored.
            var valid = ValidateLease(lease, localPlatformId, expectedDeviceId, expectedModVersion, expectedBuildHash, true, true, out var status, out var expiresAtUtc, allowDenied: true, localAccount: true);
            if (hasPresenceProof || !valid)
            {
                result = hasPresenceProof ? "A connection proof cannot authorize this device" : status;
                NoteLeaseUnavailable(result);
                _leaseFailureCode = hasPresenceProof ? "ACCESS_PROOF_WRONG_PURPOSE" : LeaseValidationCode(status);
                DiagnosticLog.Warning("Access", "verify_lease", _leaseFailureCode, $"source=remote retained_valid_lease={ValidLocalAccountLease(true)} retry_seconds=30 client_utc={DateTimeOffset.UtcNow:O}" + (expiresAtUtc == default ? "" : $" expiry_utc={expiresAtUtc:O}"), null);
                return false;
            }
            var restriction = LocalAccountRestriction;
            // A newer decision already held, either as the restriction or as the current lease
            // under the same binding, wins over this one.
            if ((restriction != null && IsOlderDecision(lease!, restriction)) ||
                (_currentLease != null && _localLeaseAuthIdentity == CurrentAccountBinding &&
                 IsOlderDecision(lease!, _currentLease)))
            {
                result = "Account decision was superseded by a newer signed decision";
                NoteLeaseUnavailable(result);
                _leaseFailureCode = "ACCESS_LEASE_SUPERSEDED";
                DiagnosticLog.Warning("Access", "verify_lease", _leaseFailureCode, "source=remote retained_current_decision=true retry_seconds=30", null);
                return false;
            }

            // The restriction is replaced on every accepted lease, so a newer allowed lease lifts
            // an earlier restriction.
            _localAccountRestriction = BlocksIndependentSteamGrant(lease) ? lease : null;
            _localAccountRestrictionBinding = CurrentAccountBinding;
            _currentLease = lease;
            _localLeaseAuthIdentity = CurrentAccountBinding;
            _currentLeaseExpiresAtUtc = expiresAtUtc;
            LeaseRole = Trim(lease!.AccessRole, 32);
            LeasePlan = string.Equals(lease.Plan, "premium", StringComparison.Ordinal) ? "premium" : "free";
            _leaseFailureCode = lease.Allowed && !lease.AccountBlacklisted ? "ACCESS_LEASE_VALID" : AccountDenialCode(lease);
            LeaseStatus = lease.Allowed && !lease.AccountBlacklisted
                ? $"Lease valid: {LeaseRole} until {_currentLeaseExpiresAtUtc.UtcDateTime:HH:mm:ss} UTC"
                : string.IsNullOrWhiteSpace(lease.Reason) ? "galribex.org denied account access" : Trim(lease.Reason, 160);
            // Raising ListVersion invalidates leases with older list versions and makes
            // PolicySnapshotCurrent false until a list of this version is applied.
            ListVersion = Math.Max(ListVersion, lease.ListVersion);
            Version++;
            _nextLocalEvaluateAt = 0f;

            result = lease.Allowed ? LeaseStatus : Trim(lease.Reason, 160);
            if (lease.Allowed && !lease.AccountBlacklisted)
            {
                DiagnosticLog.Recovered("Access", "verify_lease", "ACCESS_LEASE_VALID",
                    $"source=remote role={SafeRole(LeaseRole)} plan={LeasePlan} stage={SafeStage(lease.ReleaseStage)} list_version={lease.ListVersion} server_ref={ServerReference(lease)}");
                DiagnosticLog.Info("Access", "verify_lease", "ACCESS_LEASE_VALID",
                    $"source=remote role={SafeRole(LeaseRole)} plan={LeasePlan} stage={SafeStage(lease.ReleaseStage)} list_version={lease.ListVersion} server_ref={ServerReference(lease)}");
            }
            else
            {
                DiagnosticLog.Warning("Access", "verify_lease", _leaseFailureCode,
                    $"source=remote allowed=false stage={SafeStage(lease.ReleaseStage)} list_version={lease.ListVersion} server_ref={ServerReference(lease)}", null);
            }

            return lease.Allowed && !lease.AccountBlacklisted;
        }

        /// <summary>
        /// Maps values to fixed sets so logs only ever contain known role and stage words.
        /// </summary>
        private static string SafeRole(string role) => role is "account-dev" or "blacklisted" or "owner" or "dev" or "premium" or "private" or "public" or "outdated" ? role : "other";
        private static string SafeStage(string stage) => stage is "private" or "early_access" or "public" ? stage : "unknown";
        /// <summary>
        /// Passes only exactly 32 lowercase hex characters; anything else, such as uppercase hex or
        /// a shorter id, logs as "unavailable".
        /// </summary>
        private static string ServerReference(AccessLease? lease)
        {
            var value = lease?.LeaseId;
            if (value == null || value.Length != 32)
                return "unavailable";
            foreach (var character in value)
                if ((character < '0' || character > '9') && (character < 'a' || character > 'f'))
                    return "unavailable";
            return value;
        }

        /// <summary>
        /// The blacklisted bit wins first. Next, a reason starting with a known code in brackets
        /// returns that code; for example, "[ACCESS_ENTITLEMENT_INACTIVE] ..." yields
        /// ACCESS_ENTITLEMENT_INACTIVE. Otherwise the role picks the code.
        /// </summary>
        private static string AccountDenialCode(AccessLease lease)
        {
            if (lease?.AccountBlacklisted == true)
                return "ACCESS_ACCOUNT_BLACKLISTED";
            foreach (var code in new[] {
                "ACCESS_PAIRING_REQUIRED", "ACCESS_ENTITLEMENT_NOT_LINKED", "ACCESS_VERIFICATION_UNAVAILABLE",
                "ACCESS_ENTITLEMENT_CAMPAIGN_MISMATCH", "ACCESS_ENTITLEMENT_CHARGE_INELIGIBLE",
                "ACCESS_ENTITLEMENT_INACTIVE", "ACCESS_ENTITLEMENT_TIER_INELIGIBLE",
                "ACCESS_VERIFICATION_EXPIRED",
                "ACCESS_ENTITLEMENT_MISSING"})
            {
                if (lease?.Reason?.StartsWith("[" + code + "]", StringComparison.Ordinal) == true)
                    return code;
            }
            return lease?.AccessRole switch
            {
                "blacklisted" => "ACCESS_ACCOUNT_BLACKLISTED",
                "outdated" => "ACCESS_BUILD_OUTDATED",
                "private" when lease.ReleaseStage != "early_access" => "ACCESS_PRIVATE_NOT_WHITELISTED",
                "private" or "premium-required" or "premium_required" or "free" => "ACCESS_ENTITLEMENT_MISSING",
                _ => "ACCESS_REMOTE_DENIED"
            };
        }

        /// <summary>
        /// Matches the exact status texts ValidateLease produces, so changing any of those strings
        /// needs the same change here.
        /// </summary>
        private static string LeaseValidationCode(string status) => status switch
        {
            "Access lease signature is missing" => "ACCESS_LEASE_SIGNATURE_MISSING",
            "Access lease signature is invalid" => "ACCESS_LEASE_SIGNATURE_INVALID",
            "Access lease expired; reconnect to galribex.org" => "ACCESS_LEASE_EXPIRED",
            "Access lease was superseded; refreshing account access" => "ACCESS_LEASE_SUPERSEDED",
            "Access lease belongs to a different paired device" => "ACCESS_LEASE_DEVICE_MISMATCH",
            "Access lease belongs to a different multiplayer identity" => "ACCESS_LEASE_IDENTITY_MISMATCH",
            "Access lease belongs to a different mod version" => "ACCESS_LEASE_VERSION_MISMATCH",
            "Access lease belongs to a different build hash" => "ACCESS_LEASE_BUILD_MISMATCH",
            _ => "ACCESS_LEASE_INVALID"
        };

        /// <summary>
        /// Decides the local block state in a fixed order: a list blacklist entry first, then the
        /// paired-account path, then missing identity, and finally the release policy. Each branch
        /// calls Block only when the reason or code differs, so repeated evaluations do not
        /// re-notify.
        /// </summary>
        private static void EvaluateLocalPlayer()
        {
            var hasPlatformId = TryResolveLocalPlatformId(out var platformId);
            var accountValid = ValidLocalAccountLease(allowDenied: true);
            var developer = hasPlatformId && IsDeveloperWhitelisted(platformId);
            var accountRestriction = LocalAccountRestriction;
            var localBlacklisted = accountValid && _currentLease!.AccountBlacklisted;
            if (hasPlatformId && BlacklistById.TryGetValue(platformId, out var entry))
            {
                _evaluatedPlatformId = platformId;
                var reason = string.IsNullOrWhiteSpace(entry.Reason)
                    ? "This Steam account is blocked from GalriBex. Contact GalriBex support if this is incorrect."
                    : entry.Reason;
                if (!LocalBlocked || LocalBlockReason != reason || LocalDecisionCode != "ACCESS_STEAM_BLACKLISTED")
                    Block(new AccessEntry { Reason = reason }, "ACCESS_STEAM_BLACKLISTED");
                return;
            }

            // Account path: a stored restriction; or paired with no valid lease and no developer
            // whitelist entry; or a valid lease that is blacklisted or denied without list
            // coverage.
            if (accountRestriction != null || (GalriBexCloudSyncModule.IsPaired &&
                (!accountValid && !developer || (accountValid && (_currentLease!.AccountBlacklisted ||
                (!_currentLease.Allowed && !LocalLegacyGrantCoversAccount()))))))
            {
                // The wait timer starts when no lease has answered yet and resets once a lease or
                // restriction gives an answer.
                if (accountValid || accountRestriction != null)
                    _accountRefreshSince = -1f;
                else if (_accountRefreshSince < 0f)
                    _accountRefreshSince = GalriBexClock.Unscaled;
                // With the wait starting at 100 s, the wait counts as expired from just after 120
                // s, more than 20 s later, and the message changes to the connection hint.
                var accountRefreshExpired = _accountRefreshSince >= 0f &&
                                            GalriBexClock.Unscaled - _accountRefreshSince > AccountRefreshPatienceSeconds;
                var automaticReason = accountRestriction?.Reason ??
                    (accountValid ? _currentLease!.Reason
                        : accountRefreshExpired
                            ? "Can't reach galribex.org to confirm your account. Check your connection - your pairing is kept, so don't pair again."
                            : "Checking your GalriBex account with galribex.org. This takes a few seconds - you don't need to pair again.");
                var reason = automaticReason;
                // A restriction or valid lease explains itself. A held lease past its expiry
                // reports expiry. After the wait runs out the last lease failure code is used, and
                // before that the code is pending.
                var code = accountRestriction != null ? AccountDenialCode(accountRestriction) :
                    accountValid ? AccountDenialCode(_currentLease!) :
                    _currentLease != null && _localLeaseAuthIdentity == CurrentAccountBinding &&
                    DateTimeOffset.UtcNow >= _currentLeaseExpiresAtUtc ? "ACCESS_LEASE_EXPIRED" :
                    accountRefreshExpired ? _leaseFailureCode : "ACCESS_ACCOUNT_CHECK_PENDING";
                if (string.IsNullOrWhiteSpace(reason))
                    reason = "galribex.org denied account access. Contact GalriBex support.";
                _evaluatedPlatformId = platformId;
                if (!LocalBlocked || LocalBlockReason != reason || LocalDecisionCode != code)
                    Block(new AccessEntry { Reason = reason }, code);
                return;
            }
            _accountRefreshSince = -1f;
            // Reached only when no account path applied. With neither identity nor lease nothing
            // can be checked, so the player stays blocked.
            if (!hasPlatformId && !accountValid)
            {
                if (!LocalBlocked || LocalBlockReason != "Pair your GalriBex account to continue. Waiting for account or platform identity.")
                    Block(new AccessEntry { Reason = "Pair your GalriBex account to continue. Waiting for account or platform identity." }, "ACCESS_IDENTITY_PENDING");
                _evaluatedPlatformId = 0UL;
                return;
            }

            // platformId may be 0 here when only a valid lease exists. A blacklisted lease
            // overrides the list result and supplies its own reason.
            var blacklisted = BlacklistById.TryGetValue(platformId, out entry);
            if (accountValid && _currentLease!.AccountBlacklisted)
            {
                blacklisted = true;
                entry = new AccessEntry { Reason = _currentLease.Reason, Name = _currentLease.AccountName };
            }
            var earlyAllowed = string.Equals(ReleaseStage, "early_access", StringComparison.Ordinal);
            var premiumReason = "";
            // Premium early access is considered only before public release while the list is in
            // early access. Its failure reason feeds the block message.
            var premiumAllowed = !Released && earlyAllowed && HasValidPremiumLease(platformId, out premiumReason);
            var accountDeveloper = HasValidAccountDevLease(platformId);
            var verifiedPublicAccount = accountValid && _currentLease!.Allowed && Released && _currentLease.ReleaseStage == "public";
            // Public access counts when a current released snapshot meets a known id, or when a
            // valid allowed lease was issued for the public stage.
            var blocked = !AccessLaunchPolicy.AllowsFeatures(
                true, blacklisted, IsDeveloperWhitelisted(platformId),
                Released && PolicySnapshotCurrent && hasPlatformId || verifiedPublicAccount, earlyAllowed, premiumAllowed, accountDeveloper);
            // When blocked without a blacklist, the reason is the premium lease status in early
            // access or the private-stage message otherwise.
            if (blocked && !blacklisted)
                entry = new AccessEntry
                {
                    PlatformId = platformId.ToString(CultureInfo.InvariantCulture),
                    Reason = earlyAllowed
                        ? premiumReason
                        : "GalriBex is private. Pair this device, then ask an admin to whitelist your account on galribex.org.",
                    Id = platformId
                };
            var candidateReason = blocked ? entry?.Reason?.Trim() ?? "" : "";
            // Picks the code for the outcome: blacklisted first; for a block, a missing list, a
            // stale snapshot, missing pairing or the last lease code, or the private stage; when
            // allowed, whichever grant applied, in priority order.
            var candidateCode = blacklisted ? "ACCESS_ACCOUNT_BLACKLISTED" :
                blocked ? ListVersion <= 0 ? "ACCESS_LIST_UNAVAILABLE" :
                    !PolicySnapshotCurrent ? "ACCESS_POLICY_REFRESH_PENDING" :
                    earlyAllowed ? (!GalriBexCloudSyncModule.IsPaired ? "ACCESS_PAIRING_REQUIRED" : _leaseFailureCode) :
                    "ACCESS_PRIVATE_NOT_WHITELISTED" :
                developer ? "ACCESS_STEAM_DEVELOPER_ALLOWED" :
                premiumAllowed ? "ACCESS_EARLY_ACCESS_ALLOWED" :
                accountDeveloper ? "ACCESS_ACCOUNT_ALLOWED" : "ACCESS_PUBLIC_ALLOWED";
            // Nothing changed, so no notification or log is produced.
            if (blocked == LocalBlocked && platformId == _evaluatedPlatformId &&
                string.Equals(candidateReason, LocalBlockReason, StringComparison.Ordinal) &&
                string.Equals(candidateCode, LocalDecisionCode, StringComparison.Ordinal))
                return;

            _evaluatedPlatformId = platformId;
            if (blocked)
            {
                Block(entry, candidateCode);
            }
            else if (LocalBlocked)
            {
                Unblock(candidateCode);
            }
            else
            {
                // Already unblocked, but the grant reason changed; only the code and a log entry
                // are updated.
                LocalDecisionCode = candidateCode;
                DiagnosticLog.Info("Access", "evaluate", candidateCode, DecisionContext());
            }
        }

        private static bool TryResolveLocalPlatformId(out ulong platformId)
            => LocalIdentityResolver.TryGet(out platformId);

        /// <summary>
        /// Two optional queries are given to the resolver, the Fusion network identity and then the
        /// game's Steam identity. The warning callbacks log with the exception they receive.
        /// </summary>
        private static readonly PlatformIdentityResolver LocalIdentityResolver = new(
            new OptionalDependencyQuery<ulong>(QueryFusionPlatformId, e => DiagnosticLog.Warning(
                "Access", "resolve_identity", "ACCESS_FUSION_IDENTITY_UNAVAILABLE",
                "fallback=game_steam_or_account", e)),
            new OptionalDependencyQuery<ulong>(QueryGameSteamIdentity, e => DiagnosticLog.Warning(
                "Access", "resolve_identity", "ACCESS_STEAM_IDENTITY_UNAVAILABLE",
                "fallback=account_pairing", e)));

        private static readonly GameSteamIdentity GameIdentity = new(null);

        private static bool QueryGameSteamIdentity(out ulong platformId) => GameIdentity.TryGet(out platformId);

        /// <summary>
        /// Kept out of line so the reference to FusionSyncModule is resolved only when this method
        /// runs, within the optional query.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool QueryFusionPlatformId(out ulong platformId)
            => FusionSyncModule.TryGetLocalPlatformId(out platformId);

        /// <summary>
        /// Even the owner id counts only while a current policy snapshot is applied.
        /// </summary>
        internal static bool IsDeveloperWhitelisted(ulong platformId)
            => PolicySnapshotCurrent && platformId != 0 && (platformId == OwnerPlatformId || DevWhitelistById.ContainsKey(platformId));

        /// <summary>
        /// Account-dev needs that role, a positive all-digit account id and a device id.
        /// </summary>
        private static bool IsAccountDevLease(AccessLease? lease)
            => lease != null && string.Equals(lease.AccessRole, "account-dev", StringComparison.Ordinal) &&
               int.TryParse(lease.AccountId, NumberStyles.None, CultureInfo.InvariantCulture, out var accountId) &&
               accountId > 0 && !string.IsNullOrWhiteSpace(lease.DeviceId);

        /// <summary>
        /// Schema 2 leases must be account-dev; schema 3 leases must grant the current stage.
        /// </summary>
        private static bool HasValidAccountDevLease(ulong platformId)
            => ValidLocalAccountLease() &&
               (_currentLease!.SchemaVersion != 3
                   ? IsAccountDevLease(_currentLease)
                   : LeaseGrantsCurrentStage(_currentLease));

        /// <summary>
        /// Needs a valid allowed lease for early access with premium role, premium plan and the
        /// EarlyAccess feature. On failure the reason is the lease status, or a default text when
        /// that is blank.
        /// </summary>
        private static bool HasValidPremiumLease(ulong platformId, out string reason)
        {
            if (ValidLocalAccountLease() &&
                string.Equals(_currentLease!.ReleaseStage, "early_access", StringComparison.Ordinal) &&
                string.Equals(_currentLease.AccessRole, "premium", StringComparison.Ordinal) &&
                string.Equals(_currentLease.Plan, "premium", StringComparison.Ordinal) &&
                (_currentLease.Features?.EarlyAccess ?? false))
            {
                reason = "";
                return true;
            }
            reason = string.IsNullOrWhiteSpace(LeaseStatus) ? "GalriBex is in Patreon Early Access. Pair this device and link Premium, or wait for the public release." : LeaseStatus;
            return false;
        }

        /// <summary>
        /// Checks run in order and the first failure sets status. allowDenied lets denied or
        /// blacklisted leases through, so callers can store decisions. localAccount skips the
        /// platform-id check for schema 3.
        /// </summary>
        private static bool ValidateLease(AccessLease? lease, ulong expectedPlatformId, string? expectedDeviceId,
            string? expectedModVersion, string? expectedBuildHash, bool requireDevice, bool requireLocalBuild,
            out string status, out DateTimeOffset expiresAtUtc, bool allowDenied = false, bool localAccount = false)
        {
            expiresAtUtc = default;
            if (lease == null)
            {
                status = "Access lease was empty";
                return false;
            }
            if (lease.SchemaVersion is not (2 or 3))
            {
                status = $"Unsupported access lease schema {lease.SchemaVersion}";
                return false;
            }
            // The algorithm name must match exactly before any cryptographic work is done.
            if (!string.Equals(lease.SignatureAlgorithm, LeaseSignatureAlgorithm, StringComparison.Ordinal) ||
                string.IsNullOrWhiteSpace(lease.Signature))
            {
                status = "Access lease signature is missing";
                return false;
            }
            if (!VerifyLeaseSignature(lease))
            {
                status = "Access lease signature is invalid";
                return false;
            }
            if (!DateTimeOffset.TryParse(lease.ExpiresAtUtc, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out expiresAtUtc))
            {
                status = "Access lease expiry is invalid";
                return false;
            }
            if (DateTimeOffset.UtcNow >= expiresAtUtc)
            {
                status = "Access lease expired; reconnect to galribex.org";
                return false;
            }
            // A lease issued against an older list than the newest known one is refused.
            if (lease.ListVersion < ListVersion)
            {
                status = "Access lease was superseded; refreshing account access";
                return false;
            }

            // Schema 3 needs a positive all-digit account id, a device id and one of three account
            // roles.
            if (lease.SchemaVersion == 3 && (!int.TryParse(lease.AccountId, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var accountId) || accountId <= 0 ||
                string.IsNullOrWhiteSpace(lease.DeviceId) || lease.AccountRole is not ("user" or "admin" or "owner")))
            {
                status = "Account lease identity is invalid";
                return false;
            }
            // Schema 2 leases, and any lease not checked as the local account, must name the
            // expected non-zero platform id.
            if (lease.SchemaVersion == 2 || !localAccount)
            {
                if (!TryParsePlatformId(lease.PlatformId, out var leasePlatformId) ||
                    leasePlatformId != expectedPlatformId || expectedPlatformId == 0UL)
                {
                    status = "Access lease belongs to a different multiplayer identity";
                    return false;
                }
            }
            // Trim turns null into empty, so a null expected device matches only a lease with no
            // device id.
            if (requireDevice && !string.Equals(Trim(lease.DeviceId, 64), Trim(expectedDeviceId, 64), StringComparison.Ordinal))
            {
                status = "Access lease belongs to a different paired device";
                return false;
            }
            // Mod versions compare case-insensitively after trimming to 40 characters.
            if (requireLocalBuild && !string.Equals(Trim(lease.ModVersion, 40), Trim(expectedModVersion, 40), StringComparison.OrdinalIgnoreCase))
            {
                status = "Access lease belongs to a different mod version";
                return false;
            }
            // The build hash is checked only when the caller supplies one.
            if (requireLocalBuild && !string.IsNullOrWhiteSpace(expectedBuildHash) &&
                !string.Equals(Trim(lease.BuildHash, 96), Trim(expectedBuildHash, 96), StringComparison.OrdinalIgnoreCase))
            {
                status = "Access lease belongs to a different build hash";
                return false;
            }
            if (!allowDenied && (!lease.Allowed || lease.AccountBlacklisted))
            {
                status = string.IsNullOrWhiteSpace(lease.Reason) ? "galribex.org denied this access lease" : Trim(lease.Reason, 160);
                return false;
            }

            status = "Access lease valid";
            return true;
        }

        private const string LeaseSignatureAlgorithm = "ECDSA_P256_SHA256";
        private const string LeasePublicKeyPem =
            "-----BEGIN PUBLIC KEY-----\n" +
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEQyaZ+dvhdUr75a8R9Mf3G8Puy4H3\n" +
            "ZSO4koC3/HV4gig6+HlmyS/V0Argz6oUtCdrWi0UP+Y9uHGx9Sa/LZHwEA==\n" +
            "-----END PUBLIC KEY-----";

        /// <summary>
        /// Verifies a DER-encoded ECDSA signature with SHA-256 over the UTF-8 bytes of the signing
        /// input. Bad base64 or key import throws, which is logged and treated as invalid.
        /// </summary>
        private static bool VerifyLeaseSignature(AccessLease lease)
        {
            try
            {
                var signature = Convert.FromBase64String(lease.Signature ?? "");
                var payload = Encoding.UTF8.GetBytes(BuildLeaseSigningInput(lease));
                using var ecdsa = ECDsa.Create();
                ecdsa.ImportFromPem(LeasePublicKeyPem.AsSpan());
                return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("Access", "verify_signature", "ACCESS_SIGNATURE_CHECK_FAILED", null, e);
                return false;
            }
        }

        private static string BuildLeaseSigningInput(AccessLease lease)
        {
            // Fields are joined with newlines in a fixed order, with null values replaced by empty
            // strings or defaults. The signer must build the same text, so any change in order or
            // format breaks every lease.
            var value = string.Join('\n', new[]
            {
                lease.SchemaVersion == 3 ? "GalriBexLeaseV3" : "GalriBexLeaseV2",
                lease.SchemaVersion.ToString(CultureInfo.InvariantCulture), lease.LeaseId ?? "",
                lease.IssuedAtUtc ?? "", lease.ExpiresAtUtc ?? "", lease.AccountId ?? "",
                lease.AccountName ?? "", lease.DeviceId ?? "", lease.PlatformId ?? "",
                lease.ModVersion ?? "", lease.BuildHash ?? "",
                lease.ListVersion.ToString(CultureInfo.InvariantCulture),
                lease.Released ? "1" : "0", lease.ReleaseStage ?? "private", lease.Plan ?? "free",
                lease.Features?.EarlyAccess == true ? "1" : "0", lease.AccessRole ?? "",
                lease.Allowed ? "1" : "0", lease.Reason ?? ""
            });
            // Schema 3 appends six more fields, so its role, blacklist and flag bits and presence
            // binding are also signed.
            return lease.SchemaVersion != 3 ? value : value + "\n" + string.Join('\n', new[]
            {
                lease.AccountRole ?? "user", lease.AccountBlacklisted ? "1" : "0",
                lease.AccountFlagged ? "1" : "0", lease.AccountFlagReason ?? "",
                lease.PresenceChallenge ?? "", lease.PresenceHostId ?? ""
            });
        }

        /// <summary>
        /// One log line describing the decision state, shared by Block, Unblock and evaluation
        /// logs.
        /// </summary>
        private static string DecisionContext()
            => $"result={(LocalBlocked ? "locked" : "allowed")} stage={ReleaseStage} list_version={ListVersion} snapshot_version={_appliedListVersion} list_source={_listSource} paired={GalriBexCloudSyncModule.IsPaired} identity_known={_evaluatedPlatformId != 0UL} last_lease_result={_leaseFailureCode} server_ref={ServerReference(_currentLease)} client_utc={DateTimeOffset.UtcNow:O} lease_expiry_utc={LeaseExpiresAtUtc} recovery=automatic action=player_notified";

        /// <summary>
        /// Teardown is requested only on a change from unblocked to blocked; a changed reason while
        /// already blocked does not request it again.
        /// </summary>
        private static void Block(AccessEntry? entry, string code)
        {
            var wasBlocked = LocalBlocked;
            LocalBlocked = true;
            LocalBlockReason = string.IsNullOrWhiteSpace(entry?.Reason) ? "" : entry!.Reason!.Trim();
            LocalDecisionCode = code;
            Version++;
            GalriBexRuntime.NotifyAccessChanged();
            if (!wasBlocked)
                _blockTeardownPending = true;
            DiagnosticLog.Warning("Access", "evaluate", code, DecisionContext());
        }

        /// <summary>
        /// Clears the reason and notifies the runtime; the teardown flag is not touched.
        /// </summary>
        private static void Unblock(string code)
        {
            LocalBlocked = false;
            LocalBlockReason = "";
            LocalDecisionCode = code;
            Version++;
            GalriBexRuntime.NotifyAccessChanged();
            DiagnosticLog.Recovered("Access", "evaluate", code, DecisionContext());
            DiagnosticLog.Info("Access", "evaluate", code, DecisionContext());
        }

        /// <summary>
        /// Checks only the list's flagged entries; peer lease flags are announced in
        /// ObserveRemoteAccountProof.
        /// </summary>
        internal static void NotifyPeerSeen(ulong platformId, string displayName)
        {
            if (platformId == 0UL || !MilsimHostAccess())
                return;
            if (FlaggedById.TryGetValue(platformId, out var entry))
                AnnounceFlagged(platformId, displayName, entry);
        }

        /// <summary>
        /// Runs only when the list has flagged entries, a network session is active and this player
        /// may manage hosting. Fusion peers and lobby players are both scanned, and AnnounceFlagged
        /// suppresses duplicates.
        /// </summary>
        private static void SweepLobbyForFlagged()
        {
            if (FlaggedById.Count == 0)
                return;
            if (!FusionSyncModule.NetworkActive)
                return;
            if (!MilsimHostAccess())
                return;

            try
            {
                foreach (var peer in FusionSyncModule.Peers)
                {
                    if (peer == null || peer.IsLocal || peer.PlatformId == 0UL)
                        continue;
                    if (FlaggedById.TryGetValue(peer.PlatformId, out var entry))
                        AnnounceFlagged(peer.PlatformId, peer.DisplayName, entry);
                }

                foreach (var player in FusionSyncCompat.EnumerateLobbyPlayers())
                {
                    if (player.PlatformId == 0UL)
                        continue;
                    if (FlaggedById.TryGetValue(player.PlatformId, out var entry))
                        AnnounceFlagged(player.PlatformId, player.Username, entry);
                }
            }
            catch (Exception e)
            {
                DiagnosticLog.Warning("Access", "sweep_lobby", "ACCESS_FLAG_SWEEP_FAILED", "retry_seconds=3", e);
            }
        }

        /// <summary>
        /// Announces at most once per id every 300 seconds. The name falls back from the display
        /// name to the entry name to the numeric id. With eight warnings queued, a ninth evicts the
        /// oldest.
        /// </summary>
        private static void AnnounceFlagged(ulong platformId, string? displayName, AccessEntry? entry)
        {
            var now = GalriBexClock.Unscaled;
            if (AnnouncedFlagged.TryGetValue(platformId, out var last) && now - last < FlaggedReannounceSeconds)
                return;
            AnnouncedFlagged[platformId] = now;

            var name = string.IsNullOrWhiteSpace(displayName)
                ? (string.IsNullOrWhiteSpace(entry?.Name) ? platformId.ToString(CultureInfo.InvariantCulture) : entry!.Name)
                : displayName;
            var warning = $"Flagged user joined the server: {name}";
            if (PendingHostWarnings.Count >= MaxPendingHostWarnings)
                PendingHostWarnings.RemoveAt(0);
            PendingHostWarnings.Add(string.IsNullOrWhiteSpace(entry?.Reason) ? warning : $"{warning} ({entry!.Reason})");

            DiagnosticLog.Warning("Access", "flag_check", "ACCESS_FLAGGED_PEER_SEEN",
                $"peer={DiagnosticLog.Correlation(platformId.ToString(CultureInfo.InvariantCulture))} action=host_notified access_denied=false", null);
        }

        /// <summary>
        /// Returns queued warnings oldest first.
        /// </summary>
        internal static bool TryDequeueHostWarning(out string? warning)
        {
            if (PendingHostWarnings.Count == 0)
            {
                warning = null;
                return false;
            }
            warning = PendingHostWarnings[0];
            PendingHostWarnings.RemoveAt(0);
            return true;
        }

        /// <summary>
        /// Offline play always counts as host; online, it depends on MilsimModule.CanManage.
        /// </summary>
        private static bool MilsimHostAccess()
            => !FusionSyncModule.NetworkActive || MilsimModule.CanManage;

        /// <summary>
        /// Validates in stages before touching any state: shape and stage, version order,
        /// identifiers, then same-version conflicts. A rejected list leaves the previous
        /// dictionaries and versions in place.
        /// </summary>
        internal static bool ApplyList(AccessList list, string source, bool writeCache)
        {
            if (list == null || list.Version <= 0 ||
                list.Blacklist == null || list.Flagged == null || list.DevWhitelist == null ||
                list.ReleaseStage is not ("private" or "early_access" or "public"))
            {
                Status = "Access list was invalid; retaining the previous authorization state";
                DiagnosticLog.Warning("Access", "apply_list", "ACCESS_LIST_INVALID", $"source={(source == "cache" ? "cache" : "remote")} retained_version={ListVersion}", null);
                return false;
            }
            // An equal version passes here; it is accepted later only if its content is unchanged.
            if (list.Version < ListVersion)
            {
                Status = "Access list was superseded; retaining the newer authorization state";
                DiagnosticLog.Warning("Access", "apply_list", "ACCESS_LIST_SUPERSEDED", $"received_version={list.Version} retained_version={ListVersion}", null);
                return false;
            }

            var blacklist = new Dictionary<ulong, AccessEntry>();
            var flagged = new Dictionary<ulong, AccessEntry>();
            var devWhitelist = new Dictionary<ulong, AccessEntry>();
            var invalid = 0;
            invalid += Index(list.Blacklist, blacklist);
            invalid += Index(list.Flagged, flagged);
            invalid += Index(list.DevWhitelist, devWhitelist);
            if (invalid > 0)
            {
                Status = "Access list contains invalid identifiers; retaining the previous authorization state";
                DiagnosticLog.Warning("Access", "apply_list", "ACCESS_LIST_INVALID_IDENTIFIERS", $"invalid_entries={invalid} retained_version={ListVersion}", null);
                return false;
            }

            // AccessLaunchPolicy.IsPublicRelease combines the released flag and the stage into one
            // authoritative answer.
            var authoritativePublicRelease = AccessLaunchPolicy.IsPublicRelease(list.Released, list.ReleaseStage);
            // Entries are sorted by id, so the fingerprint ignores list order, and the stage is
            // part of it.
            var canonicalState = JsonSerializer.Serialize(new
            {
                stage = authoritativePublicRelease ? "public" : list.ReleaseStage,
                blacklist = blacklist.OrderBy(p => p.Key).Select(p => new { id = p.Key, Name = p.Value.Name, Reason = p.Value.Reason }),
                flagged = flagged.OrderBy(p => p.Key).Select(p => new { id = p.Key, Name = p.Value.Name, Reason = p.Value.Reason }),
                developers = devWhitelist.OrderBy(p => p.Key).Select(p => new { id = p.Key, Name = p.Value.Name, Reason = p.Value.Reason })
            });
            // The same version with different content is refused instead of replacing the applied
            // list.
            if (_appliedListVersion == list.Version && _listFingerprint != canonicalState)
            {
                Status = "Conflicting access list revision; retaining the previous authorization state";
                DiagnosticLog.Warning("Access", "apply_list", "ACCESS_LIST_REVISION_CONFLICT", $"list_version={list.Version} recovery=fetch_new_revision", null);
                return false;
            }

            // Commit point: every check has passed, so the dictionaries are replaced.
            BlacklistById.Clear();
            FlaggedById.Clear();
            DevWhitelistById.Clear();
            foreach (var item in blacklist)
                BlacklistById[item.Key] = item.Value;
            foreach (var item in flagged)
                FlaggedById[item.Key] = item.Value;
            foreach (var item in devWhitelist)
                DevWhitelistById[item.Key] = item.Value;
            RebuildViews();

            ListVersion = list.Version;
            _appliedListVersion = list.Version;
            _listFingerprint = canonicalState;
            LastUpdatedAt = list.UpdatedAt ?? "";
            Released = authoritativePublicRelease;
            // Normalized so a public release always reads "public" and any stage other than early
            // access reads "private".
            ReleaseStage = Released ? "public" : list.ReleaseStage == "early_access" ? "early_access" : "private";
            _listSource = source == "cache" ? "cache" : "remote";
            Version++;
            // Both timers are reset so the new list is evaluated and swept on the next Update.
            _nextLocalEvaluateAt = 0f;
            _nextLobbySweepAt = 0f;
            Status = $"{ReleaseStage} | {BlacklistById.Count} blacklisted, {FlaggedById.Count} flagged, {DevWhitelistById.Count} dev from {_listSource}";
            DiagnosticLog.Recovered("Access", "apply_list", "ACCESS_LIST_APPLIED", $"stage={ReleaseStage} list_version={ListVersion}");
            DiagnosticLog.Info("Access", "apply_list", "ACCESS_LIST_APPLIED",
                $"stage={ReleaseStage} source={_listSource} list_version={ListVersion} blacklisted={BlacklistById.Count} flagged={FlaggedById.Count} developers={DevWhitelistById.Count}");

            if (writeCache)
                WriteCache(list);
            return true;
        }

        /// <summary>
        /// Parses ids and counts entries that are null or have bad ids. It writes Id and trimmed
        /// Name and Reason back into each entry, and for duplicate ids the last entry wins.
        /// </summary>
        private static int Index(List<AccessEntry>? entries, Dictionary<ulong, AccessEntry> target)
        {
            var invalid = 0;
            foreach (var entry in entries ?? new List<AccessEntry>())
            {
                if (entry == null || !TryParsePlatformId(entry.PlatformId, out var id))
                {
                    invalid++;
                    continue;
                }
                entry.Id = id;
                entry.Name = Trim(entry.Name, 48);
                entry.Reason = Trim(entry.Reason, 160);
                target[id] = entry;
            }
            return invalid;
        }

        /// <summary>
        /// After trimming, only plain digits are accepted, and zero is rejected. For example, " 123
        /// " gives 123, while "-5", "1e3" and "0" fail.
        /// </summary>
        internal static bool TryParsePlatformId(string? value, out ulong platformId)
        {
            platformId = 0UL;
            return !string.IsNullOrWhiteSpace(value) &&
                   ulong.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out platformId) &&
                   platformId != 0UL;
        }

        /// <summary>
        /// Blank values become empty; others are trimmed and cut to max. For example, "  abcdef "
        /// with max 4 gives "abcd".
        /// </summary>
        private static string Trim(string? value, int max)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            value = value.Trim();
            return value.Length <= max ? value : value.Substring(0, max);
        }

        private static void RebuildViews()
        {
            BlacklistView.Clear();
            FlaggedView.Clear();
            DevWhitelistView.Clear();

            foreach (var e in BlacklistById.Values)
                BlacklistView.Add(e);
            foreach (var e in FlaggedById.Values)
                FlaggedView.Add(e);
            foreach (var e in DevWhitelistById.Values)
                DevWhitelistView.Add(e);
        }

        internal static IReadOnlyList<AccessEntry> Blacklist => BlacklistView;
        internal static IReadOnlyList<AccessEntry> Flagged => FlaggedView;
        internal static IReadOnlyList<AccessEntry> DevWhitelist => DevWhitelistView;

        /// <summary>
        /// Uses the applied version, not ListVersion. The entries are the same objects as in the
        /// views.
        /// </summary>
        internal static AccessList Snapshot()
        {
            var list = new AccessList { Version = _appliedListVersion, UpdatedAt = LastUpdatedAt, Released = Released, ReleaseStage = ReleaseStage };
            list.Blacklist.AddRange(BlacklistView);
            list.Flagged.AddRange(FlaggedView);
            list.DevWhitelist.AddRange(DevWhitelistView);
            return list;
        }

        /// <summary>
        /// Applies the cached list without rewriting it. ApplyList rejects null or stale content,
        /// and read or parse errors only update Status.
        /// </summary>
        private static void LoadCache()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_cachePath) || !File.Exists(_cachePath))
                {
                    Status = "No cached access list; waiting for the service";
                    return;
                }

                var json = File.ReadAllText(_cachePath);
                var list = JsonSerializer.Deserialize<AccessList>(json);
                ApplyList(list!, "cache", false);
            }
            catch (Exception e)
            {
                Status = "Cached access list unreadable; waiting for galribex.org";
                DiagnosticLog.Warning("Access", "load_cache", "ACCESS_CACHE_UNREADABLE", "recovery=remote_fetch", e);
            }
        }

        /// <summary>
        /// Writes to a temporary file, then moves it over the cache, so the cache file is replaced
        /// as a whole.
        /// </summary>
        private static void WriteCache(AccessList list)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_cachePath))
                    return;

                var tempPath = _cachePath + ".tmp";
                File.WriteAllText(tempPath, JsonSerializer.Serialize(list));
                File.Move(tempPath, _cachePath, true);
            }
            catch (Exception e)
            {
                // The already-applied remote snapshot remains in memory; do not discard it over cache I/O.
                DiagnosticLog.Warning("Access", "write_cache", "ACCESS_CACHE_WRITE_FAILED", "remote_state_retained=true", e);
            }
        }
    }
}
