/*
 * Connects the game to a website account. A short pairing code links the game to the account.
 * After pairing, the code keeps these in step with the website: loadout profiles, gameplay
 * statistics, discovered maps and their previews, match records, hosted-server listings, join
 * requests, loadout packs and access leases. The game loop calls Update and PumpAccessList; each
 * check compares a timer and a busy flag, then hands network work to the shared Operations queue.
 * Async bodies leave results in static fields that a later pump applies on the game loop. Init
 * must run before either pump because it creates the preference entries that SavePrefs writes.
 * Changing the service URL, device id, token or Enabled discards in-flight state at the next pump.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using BoneLib;
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.Admin;

namespace DalvoRo.Modules.CloudSync
{
    /// <summary>
    /// All state is static and shared between game-loop methods and async bodies passed to
    /// Operations.Run. Plain bool flags mark work in flight. Only the access results, the map cache
    /// and the auth-rejection queue rely on a lock or a concurrent collection.
    /// </summary>
    internal static class GalriBexCloudSyncModule
    {
        /// <summary>
        /// Maps a map id to the hash of the package JSON that the server permanently refused.
        /// UpdateMapDiscoverySync skips a pending map while its current package still hashes to
        /// that value, so the map is retried only after a new capture changes its content. Read and
        /// written under MapDiscoveryLock.
        /// </summary>
        private static readonly Dictionary<string, int> _rejectedMapPackages = new Dictionary<string, int>(StringComparer.Ordinal);
        // Cloud work survives scene teardown, but no late completion may
        // resurrect UI or apply data after this module asked it to stop.
        private static readonly CloudOperationQueue Operations = new CloudOperationQueue();
        /// <summary>
        /// Holds the ServiceUrl, DeviceId, DeviceToken and Enabled values seen at the last pump,
        /// joined with "|". The stored value starts empty and the built string always contains
        /// separators, so the first pump always runs InvalidateOperations.
        /// </summary>
        private static string _operationIdentity = "";
        /// <summary>
        /// Set once by Shutdown and never cleared. After that, both pumps and the pairing entry
        /// points return at once.
        /// </summary>
        private static bool _shuttingDown;
        /// <summary>
        /// Preference entries created in Init. SavePrefs copies the public fields below into them
        /// and writes the file, so calling SavePrefs before Init dereferences null entries.
        /// </summary>
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<bool> _pAutoPull;
        private static MelonPreferences_Entry<string> _pServiceUrl;
        private static MelonPreferences_Entry<string> _pDeviceId;
        private static MelonPreferences_Entry<string> _pDeviceToken;
        private static MelonPreferences_Entry<string> _pAccountName;

        /// <summary>
        /// Working values read by every request. Init replaces them with the stored preferences. An
        /// empty or whitespace DeviceToken is what IsPaired treats as unpaired.
        /// </summary>
        internal static bool Enabled = true;
        internal static bool AutoPullOnStart = true;
        internal static string ServiceUrl = "https://galribex.org";
        internal static string DeviceId = "";
        internal static string DeviceToken = "";
        internal static string AccountName = "";

        private static string _pairingCode = "";
        private static string _pairingUrl = "";
        /// <summary>
        /// Text appended at the end of both status screens; each operation overwrites it with its
        /// latest outcome.
        /// </summary>
        private static string _lastStatus = "Cloud sync ready";
        /// <summary>
        /// One client serves every request in the module. Its 12 second timeout applies on top of
        /// Operations.Token, which each send also passes.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(12),
        };
        /// <summary>
        /// Server revision the next push sends as expectedRevision. -1 means no known base:
        /// PushLoadouts then pulls first. It is reset to -1 on any identity change and on Unpair.
        /// </summary>
        private static long _profileRevision = -1;
        /// <summary>
        /// Shared by pairing requests and profile push/pull, so only one of those runs at a time.
        /// Both CanStartRequest and CanStartPairingRequest refuse while it is set.
        /// </summary>
        private static bool _busy;
        private static bool _autoPullAttempted;
        /// <summary>
        /// Set by QueueAutoPush and by a failed push. Update starts PushLoadouts once it is set and
        /// _nextAutoPushAtUtc has passed.
        /// </summary>
        private static bool _autoPushPending;
        /// <summary>
        /// True only while ImportCloudSnapshot runs. NotifyLocalLoadoutsChanged returns while it is
        /// set, so loadout changes caused by applying a pulled profile do not count as local edits
        /// and queue a push back.
        /// </summary>
        private static bool _applyingRemoteProfile;
        private static DateTime _nextAutoPushAtUtc = DateTime.MinValue;
        private static DateTime _nextAutoPullAtUtc = DateTime.MinValue;
        private const string DefaultServiceUrl = "https://galribex.org";
        private const string ProfileKind = "milsim-loadouts";
        private const int ProfileSchemaVersion = 3;
        /// <summary>
        /// Every QueueAutoPush moves the push deadline this far out. Edits at 0 s, 1 s and 2 s
        /// therefore give one upload at about 4.5 s.
        /// </summary>
        private const double AutoPushDebounceSeconds = 2.5;
        private const double AutoPullIntervalSeconds = 60;
        private const double PairingPollIntervalSeconds = 5;
        /// <summary>
        /// Counted from when a new code first appears. A refresh that returns the same code does
        /// not extend it.
        /// </summary>
        private const double PairingLifetimeMinutes = 10;
        /// <summary>
        /// An unapproved code is re-requested this often while polling continues. The status text
        /// promises the same 90 seconds.
        /// </summary>
        private const double PairingRefreshIntervalSeconds = 90;
        private const double PairingRateLimitRetrySeconds = 90;
        private const double HeartbeatIntervalSeconds = 15;
        private const double JoinPollIntervalSeconds = 15;
        private const double StatisticsPushIntervalSeconds = 15;
        private const double MatchUploadRetryIntervalSeconds = 45;
        private const double MatchHeartbeatIntervalSeconds = 45;
        private const double UnsavedMatchRetentionHours = 24;
        /// <summary>
        /// Minimum gap between map upload batches when the previous batch had no transient failure;
        /// failed batches use MapDiscoveryBackoffMinutes instead.
        /// </summary>
        private const double MapDiscoveryRetryIntervalSeconds = 30;
        /// <summary>
        /// Number of consecutive batches with a transient failure. It is reset to 0 by a clean
        /// batch and feeds MapDiscoveryBackoffMinutes.
        /// </summary>
        private static int _mapDiscoveryFailures;
        /// <summary>
        /// A map synced this long ago is uploaded again the next time its level loads.
        /// </summary>
        private const double MapDiscoveryRecentResyncMinutes = 45;
        private const double AuthRecoveryIntervalMinutes = 5;
        private const double PackAutoRefreshIntervalSeconds = 300;
        /// <summary>
        /// Guards _mapDiscoveryCache, its records and _rejectedMapPackages.
        /// MapDiscoveryPersistenceLock serialises file load and save. Both file methods take the
        /// persistence lock first and the discovery lock inside it; keep that order.
        /// </summary>
        private static readonly object MapDiscoveryLock = new object();
        private static readonly object MapDiscoveryPersistenceLock = new object();
        private static MapDiscoveryCache _mapDiscoveryCache = new MapDiscoveryCache();
        private static string _mapDiscoveryCachePath = "";

        /// <summary>
        /// Pairing clocks. Expiry ends the code, the poll time spaces approval checks, the refresh
        /// time triggers a new code, and retry-not-before holds all pairing calls after a 429.
        /// </summary>
        private static DateTime _pairingExpiresAtUtc = DateTime.MinValue;
        private static DateTime _nextPairingPollAtUtc = DateTime.MinValue;
        private static DateTime _pairingRefreshAtUtc = DateTime.MinValue;
        private static DateTime _pairingRetryNotBeforeUtc = DateTime.MinValue;
        private static bool _pairingPollActive;
        /// <summary>
        /// Set when the server rejects pairing in a way the player must fix. It stretches polling
        /// to 30 s and stops automatic code refresh and automatic restart.
        /// </summary>
        private static bool _pairingActionRequired;
        /// <summary>
        /// Earliest time UpdatePairing may start a code on its own for a locked client. A 429
        /// pushes it to the rate-limit end.
        /// </summary>
        private static DateTime _nextLaunchPairingAttemptAtUtc = DateTime.MinValue;
        /// <summary>
        /// Profile handed from the pull body to Update so the import runs on the game loop.
        /// </summary>
        private static CloudProfileEnvelope _pendingPulledProfile;
        /// <summary>
        /// Incremented on every local loadout change. A pull or push snapshots it and compares
        /// afterwards, so an edit made during the request is detected.
        /// </summary>
        private static long _localProfileGeneration;
        private static long _pendingProfileGeneration;
        /// <summary>
        /// Server copy kept while the player chooses between the local and website profiles. While
        /// it is set, push, auto-pull and auto-push stay off.
        /// </summary>
        private static ProfileSyncEnvelope _profileConflict;
        private static bool _profileDirty;
        /// <summary>
        /// Raw games JSON handed from UpdateCloudGamesRefresh to Update for import on the game
        /// loop.
        /// </summary>
        private static string _pendingCloudGamesJson;
        private static bool _gamesBusy;
        private static DateTime _nextGamesRefreshAtUtc = DateTime.MinValue;
        /// <summary>
        /// Statistics revision last accepted by the server. -1 forces the next push even if the
        /// module revision has not moved.
        /// </summary>
        private static int _lastStatisticsRevision = -1;
        /// <summary>
        /// Carries the HTTP status and raw body of a failed call. Catch filters can branch on
        /// Status, and callers can read an error code or a "latest" object from Body.
        /// </summary>
        private sealed class CloudApiException : InvalidOperationException
        {
            internal int Status;
            internal string Body;
            internal CloudApiException(int status, string body)
                : base("HTTP " + status + ": " + CloudErrorPolicy.Summary(body))
            {
                Status = status;
                Body = body;
            }
        }
        /// <summary>
        /// Set when the server says the device token never arrived. While it is set, Update runs
        /// only UpdateAuthenticationRecovery, and the pairing is kept.
        /// </summary>
        private static bool _authTransportFault;
        private static bool _authRecoveryBusy;
        private static DateTime _nextAuthRecoveryAtUtc = DateTime.MinValue;

        private static bool _heartbeatBusy;
        /// <summary>
        /// Remembers that the last heartbeat described a hosted lobby. It lets the stop request be
        /// sent exactly once after hosting ends, or at Shutdown.
        /// </summary>
        private static bool _wasHosting;
        private static DateTime _nextHeartbeatAtUtc = DateTime.MinValue;

        private static bool _joinPollBusy;
        private static DateTime _nextJoinPollAtUtc = DateTime.MinValue;
        /// <summary>
        /// A claimed website join request waiting for the player to accept or dismiss it. While it
        /// is set, no new claim is polled.
        /// </summary>
        private static PendingJoinRequest _pendingJoin;
        /// <summary>
        /// Outcome still owed to the server. UpdateJoinRequestPoll resends it until an
        /// acknowledgement succeeds or returns 409.
        /// </summary>
        private static JoinAckRequest _joinResolution;
        private static bool _joinDispatchBusy;
        private static bool _joinAckBusy;
        /// <summary>
        /// Starts at default(DateTime), so the first retry check passes at once.
        /// </summary>
        private static DateTime _nextJoinAckAt;

        private static bool _statisticsBusy;
        private static DateTime _nextStatisticsPushAtUtc = DateTime.MinValue;
        private static bool _statisticsResetBusy;
        private static DateTime _nextStatisticsResetPollAtUtc = DateTime.MinValue;
        /// <summary>
        /// End of the 60 second window in which the server's statistics epoch was last confirmed to
        /// match the local one. StatisticsEpochReady requires it.
        /// </summary>
        private static DateTime _statisticsVerifiedUntilUtc = DateTime.MinValue;
        private static bool _mapDiscoveryBusy;
        private static DateTime _nextMapDiscoverySyncAtUtc = DateTime.MinValue;
        /// <summary>
        /// Result text of the latest capture or upload, shown to the player and returned by
        /// RefreshCurrentMap.
        /// </summary>
        internal static string MapRefreshStatus { get; private set; } = "";
        private static bool _matchUploadBusy;
        private static DateTime _nextMatchUploadRetryAtUtc = DateTime.MinValue;
        private static DateTime _nextMatchHeartbeatAtUtc = DateTime.MinValue;
        private static bool _matchHeartbeatBusy;

        private static bool _packBusy;
        private static bool _basePackBusy;
        /// <summary>
        /// Cumulative count of failed pack downloads. It is never reset here, so later status lines
        /// keep showing earlier failures.
        /// </summary>
        private static int _packRefreshFailures;
        private static List<CloudPackInfo> _packListing = new List<CloudPackInfo>();
        private static string _packListStatus = "Website packs not loaded yet";
        private static DateTime _nextPackAutoRefreshAtUtc = DateTime.MinValue;
        private static DateTime _nextBasePackAutoRefreshAtUtc = DateTime.MinValue;

        private static bool _serverListBusy;
        private static List<CloudServerInfo> _serverListing = new List<CloudServerInfo>();
        private static string _serverListStatus = "Server browser not loaded yet";
        /// <summary>
        /// Five-second cooldown for the CHECK PAIRING button in both its paired and unpaired paths.
        /// </summary>
        private static DateTime _nextManualAccessCheckAtUtc = DateTime.MinValue;
        /// <summary>
        /// Set by a manual check on a paired device. DrainAccessResult then copies the lease
        /// outcome or error into _lastStatus and clears it.
        /// </summary>
        private static bool _manualAccessCheckPending;
        /// <summary>
        /// Last playable level reported, so RefreshCurrentMap can recapture it. _hasDiscoveryLevel
        /// separates "none yet" from a default struct.
        /// </summary>
        private static LevelInfo _discoveryLevel;
        private static bool _hasDiscoveryLevel;
        /// <summary>
        /// Makes the missing-token warning, telemetry event and status line appear once per fault,
        /// not on every failed call.
        /// </summary>
        private static bool _reportedMissingTokenTransport;
        /// <summary>
        /// Filled by HandleUpdateAuthRejected, which may run off the game loop, and emptied by
        /// DrainUpdateAuthRejections inside PumpOperations.
        /// </summary>
        private static readonly ConcurrentQueue<(UpdateRequestContext context, int status, string body)> UpdateAuthRejections =
            new ConcurrentQueue<(UpdateRequestContext context, int status, string body)>();
        /// <summary>
        /// Guards the pending access list, lease and presence fields below. Async bodies write them
        /// under this lock and DrainAccessResult takes and clears them.
        /// </summary>
        private static readonly object AccessResultLock = new object();
        private static AccessControlModule.AccessList _pendingAccessList;
        private static AccessControlModule.AccessLease _pendingAccessLease;
        private static string _pendingAccessLeaseIdentity;
        private static string _pendingAccessError;
        private static string _pendingAccessLeaseError;
        private static bool _accessBusy;
        private static bool _accessLeaseBusy;
        private static bool _accessReleaseBusy;
        private static DateTime _nextAccessPollAtUtc = DateTime.MinValue;
        private static DateTime _nextAccessLeasePollAtUtc = DateTime.MinValue;
        private const string AccessPath = "/api/galribex/milsim/access";
        private const string AccessLeasePath = "/api/galribex/milsim/access/lease";
        private const string AccessReleasePath = "/api/galribex/milsim/access/release";
        /// <summary>
        /// Normal list refresh period. LockedAccessPollSeconds replaces it while access is locked,
        /// so an unlock is noticed within 30 s.
        /// </summary>
        private const double AccessPollIntervalMinutes = 5;
        private const double LockedAccessPollSeconds = 30;
        private const double AccessRetryMinutes = 1;
        private const double AccessLeaseRefreshMinutes = 10;
        private const double AccessLeaseRetrySeconds = 30;
        /// <summary>
        /// Lowercase SHA-256 hex of the mod assembly, computed once by GetAssemblyHash and reused
        /// for every lease request.
        /// </summary>
        private static string _assemblyHash = "";
        internal static string AccessStatus { get; private set; } = "Access list not fetched yet";
        /// <summary>
        /// Presence challenge and host platform id from the current host. UpdatePresenceLeasePoll
        /// asks for a lease only while both are set and still current.
        /// </summary>
        private static string _presenceChallenge = "";
        private static string _presenceHostId = "";
        private static DateTime _nextPresenceProofAtUtc = DateTime.MinValue;
        private static bool _presenceProofBusy;
        private static AccessControlModule.AccessLease _pendingPresenceLease;
        private static string _pendingPresenceIdentity;
        /// <summary>
        /// Makes FlushPendingUploadsForQuit run only once, whether reached from a quit hook or from
        /// Shutdown.
        /// </summary>
        private static bool _quitFlushAttempted;

        /// <summary>
        /// Reply of the profile sync endpoint, also used to hold a conflicting server copy. Callers
        /// accept only SyncVersion 1.
        /// </summary>
        private sealed class ProfileSyncEnvelope
        {
            public int SyncVersion { get; set; }
            public CloudProfileEnvelope Profile { get; set; }
            public long Revision { get; set; }
            public string ContentHash { get; set; }
            public string SourceDeviceId { get; set; }
        }

        /// <summary>
        /// Statuses where sending the same map content again cannot succeed. 401, 403 and 429 are
        /// left out on purpose: they are handled as auth or rate-limit cases that end the batch.
        /// </summary>
        internal static bool IsPermanentMapRejection(int status)
        {
            return status == 400 || status == 404 || status == 409 ||
                status == 413 || status == 415 || status == 422;
        }

        /// <summary>
        /// Backoff minutes as 2^(min(failures,6)-1), floored at 1 and capped at 30. 0 or 1 failures
        /// give 1, 3 gives 4, 5 gives 16, and 6 or more give 30 instead of 32.
        /// </summary>
        internal static double MapDiscoveryBackoffMinutes(int failures)
        {
            return Math.Min(30, Math.Pow(2, Math.Max(0, Math.Min(failures, 6) - 1)));
        }

        /// <summary>
        /// Ordinal hash of the package JSON, used as a cheap content key in _rejectedMapPackages. A
        /// null record or null JSON hashes like the empty string.
        /// </summary>
        private static int MapPackageKey(MapDiscoveryRecord map)
        {
            return StringComparer.Ordinal.GetHashCode(map?.MapPackageJson ?? "");
        }

        /// <summary>
        /// Cancels queued work, then drops every result it could still deliver and clears the busy
        /// flags and timers. The next pump can then start fresh requests without waiting on
        /// discarded ones. Conflict state, auto-push intent and pairing-code state are kept.
        /// </summary>
        private static void InvalidateOperations()
        {
            Operations.Invalidate();
            // Pending access results are shared with async bodies, so they are cleared under the
            // same lock those bodies use.
            lock (AccessResultLock)
            {
                _pendingAccessList = null;
                _pendingAccessLease = null;
                _pendingAccessLeaseIdentity = null;
                _pendingAccessError = null;
                _pendingAccessLeaseError = null;
                _pendingPresenceLease = null;
                _pendingPresenceIdentity = null;
            }
            _accessBusy = _accessLeaseBusy = _presenceProofBusy = false;
            _nextAccessPollAtUtc = _nextAccessLeasePollAtUtc = _nextPresenceProofAtUtc = DateTime.MinValue;
            // A manual account check that was waiting on discarded requests would never report
            // back, so the player is told to press again.
            if (_manualAccessCheckPending)
                _lastStatus = "Account check cancelled - press CHECK PAIRING to retry";
            _manualAccessCheckPending = false;
            _busy = _authRecoveryBusy = _heartbeatBusy = _joinPollBusy = _statisticsBusy = false;
            _statisticsResetBusy = false;
            _statisticsVerifiedUntilUtc = _nextStatisticsResetPollAtUtc = DateTime.MinValue;
            _mapDiscoveryBusy = _matchUploadBusy = _matchHeartbeatBusy = false;
            _packBusy = _basePackBusy = _serverListBusy = false;
            _nextPackAutoRefreshAtUtc = _nextBasePackAutoRefreshAtUtc = DateTime.MinValue;
            _pendingPulledProfile = null;
            _pendingCloudGamesJson = null;
            _gamesBusy = false;
            _nextGamesRefreshAtUtc = DateTime.MinValue;
            _pendingJoin = null;
            _joinResolution = null;
            _joinDispatchBusy = _joinAckBusy = false;
        }

        internal static bool HasProfileConflict { get { return _profileConflict != null; } }

        /// <summary>
        /// Saves both copies as JSON side by side under UserData/GalriBex/ProfileConflicts. The
        /// stem is a UTC timestamp plus a GUID, so two conflicts in the same second get different
        /// names. Then it stores the server copy and stops auto-push until ResolveProfileConflict
        /// runs. A file write failure throws before _profileConflict is set.
        /// </summary>
        private static void RetainProfileConflict(ProfileSyncEnvelope server)
        {
            var directory = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "ProfileConflicts");
            Directory.CreateDirectory(directory);
            var stem = Path.Combine(directory, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(stem + ".local.json", JsonSerializer.Serialize(BuildProfileEnvelope(), JsonOptions));
            File.WriteAllText(stem + ".server.json", JsonSerializer.Serialize(server, JsonOptions));
            _profileConflict = server;
            _autoPushPending = false;
            _lastStatus = "Profile conflict: local and website copies kept. Choose which copy to use.";
        }

        /// <summary>
        /// Adopts the conflicting server revision as the base in both choices. Keeping local then
        /// pushes with that expectedRevision, so it replaces the server copy unless the server
        /// moved again. Taking the website copy imports it and clears the dirty and pending-push
        /// flags. It is ignored while a sync runs, so the base revision cannot change under it.
        /// </summary>
        internal static void ResolveProfileConflict(bool useLocal)
        {
            if (_profileConflict == null || _busy) return;
            var server = _profileConflict;
            _profileConflict = null;
            _profileRevision = server.Revision;
            if (useLocal) { PushLoadouts(); return; }
            ApplyPulledProfile(server.Profile);
            _profileDirty = false;
            _autoPushPending = false;
        }

        /// <summary>
        /// Reply of the statistics state endpoint. Only StatisticsEpoch is read.
        /// </summary>
        private sealed class StatisticsResetState
        {
            public int StatisticsEpoch { get; set; }
            public DateTime? CutoverUtc { get; set; }
        }

        /// <summary>
        /// Statistics push, match heartbeats and match retries all wait on this. It stays false
        /// while a local reset is pending or more than 60 s after the last successful epoch check.
        /// </summary>
        private static bool StatisticsEpochReady
        {
            get { return !Diagnostics.GameplayStatisticsModule.ResetPending && DateTime.UtcNow < _statisticsVerifiedUntilUtc; }
        }

        internal static bool IsBusy { get { return _busy; } }
        internal static bool IsPaired { get { return !string.IsNullOrWhiteSpace(DeviceToken); } }
        /// <summary>
        /// Trimmed service URL plus the first 16 hex characters of the token's SHA-256, or "public"
        /// when unpaired. Lease results are tagged with it, so a reply for an earlier pairing or
        /// service is not applied, and the token itself is not stored.
        /// </summary>
        internal static string UpdateAuthIdentity { get { return (ServiceUrl ?? "").TrimEnd('/') + "|" + (IsPaired ? ShortSha256Hex(DeviceToken) : "public"); } }
        internal static string PairingCode { get { return _pairingCode; } }
        internal static string PairingUrl { get { return _pairingUrl; } }
        internal static bool HasPendingJoin { get { return _pendingJoin != null; } }
        internal static string PendingJoinServerName { get { return _pendingJoin?.ServerName ?? ""; } }
        internal static IReadOnlyList<CloudPackInfo> PackListing { get { return _packListing; } }
        internal static string PackListStatus { get { return _packListStatus; } }
        internal static bool IsPackBusy { get { return _packBusy; } }
        internal static IReadOnlyList<CloudServerInfo> ServerListing { get { return _serverListing; } }
        internal static string ServerListStatus { get { return _serverListStatus; } }
        internal static bool IsServerListBusy { get { return _serverListBusy; } }

        /// <summary>
        /// Body of pairing/start. JsonPropertyName fixes each wire name independently of the naming
        /// policy. Capabilities lists feature tags for the server.
        /// </summary>
        private sealed class PairingStartRequest
        {
            [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
            [JsonPropertyName("previousPairingCode")] public string PreviousPairingCode { get; set; } = "";
            [JsonPropertyName("deviceName")] public string DeviceName { get; set; } = "";
            [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
            [JsonPropertyName("capabilities")] public List<string> Capabilities { get; set; } = new List<string>();
        }

        private sealed class PairingStartResponse
        {
            [JsonPropertyName("pairingCode")] public string PairingCode { get; set; } = "";
            [JsonPropertyName("pairingUrl")] public string PairingUrl { get; set; } = "";
        }

        private sealed class PairingCompleteRequest
        {
            [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
            [JsonPropertyName("pairingCode")] public string PairingCode { get; set; } = "";
        }

        /// <summary>
        /// An empty or missing deviceToken means the code is not approved yet, not that pairing
        /// failed.
        /// </summary>
        private sealed class PairingCompleteResponse
        {
            [JsonPropertyName("deviceToken")] public string DeviceToken { get; set; } = "";
            [JsonPropertyName("accountName")] public string AccountName { get; set; } = "";
        }

        /// <summary>
        /// Same shape for the ordinary lease and the presence proof. The presence fields stay empty
        /// for the ordinary lease.
        /// </summary>
        private sealed class AccessLeaseRequest
        {
            [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 3;
            [JsonPropertyName("presenceChallenge")] public string PresenceChallenge { get; set; } = "";
            [JsonPropertyName("presenceHostId")] public string PresenceHostId { get; set; } = "";
            [JsonPropertyName("platformId")] public string PlatformId { get; set; } = "";
            [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
            [JsonPropertyName("buildHash")] public string BuildHash { get; set; } = "";
        }

        private sealed class CloudProfileSaveResponse
        {
            [JsonPropertyName("saved")] public bool Saved { get; set; }
        }

        /// <summary>
        /// Built on the game loop from the statistics module before the request starts, so the
        /// uploaded numbers cannot shift mid-flight.
        /// </summary>
        private sealed class StatisticsPayload
        {
            [JsonPropertyName("statisticsEpoch")] public int StatisticsEpoch { get; set; }
            [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
            [JsonPropertyName("revision")] public int Revision { get; set; }
            [JsonPropertyName("kills")] public int Kills { get; set; }
            [JsonPropertyName("deaths")] public int Deaths { get; set; }
            [JsonPropertyName("shotsFired")] public int ShotsFired { get; set; }
            [JsonPropertyName("gamesPlayed")] public int GamesPlayed { get; set; }
            [JsonPropertyName("gamesWon")] public int GamesWon { get; set; }
            [JsonPropertyName("gamesLost")] public int GamesLost { get; set; }
            [JsonPropertyName("objectivesSecured")] public int ObjectivesSecured { get; set; }
            [JsonPropertyName("damageEventsTaken")] public int DamageEventsTaken { get; set; }
            [JsonPropertyName("totalSecondsPlayed")] public float TotalSecondsPlayed { get; set; }
            [JsonPropertyName("factionKills")] public List<Diagnostics.GameplayStatisticsModule.FactionKillRecord> FactionKills { get; set; } = new List<Diagnostics.GameplayStatisticsModule.FactionKillRecord>();
            [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
            [JsonPropertyName("updatedAtUtc")] public DateTime UpdatedAtUtc { get; set; }
        }

        /// <summary>
        /// Metadata may be replaced with null by the delivery callback when the server should get
        /// the discovery without its package.
        /// </summary>
        private sealed class MapDiscoveryRequest
        {
            [JsonPropertyName("mapId")] public string MapId { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("source")] public string Source { get; set; } = "unknown";
            [JsonPropertyName("clientVersion")] public string ClientVersion { get; set; } = "";
            [JsonPropertyName("discoveredAt")] public DateTime DiscoveredAt { get; set; }
            [JsonPropertyName("metadata")] public Diagnostics.MapAtlasPackage Metadata { get; set; }
        }

        /// <summary>
        /// On-disk shape of discovered-maps.json. ParseMapDiscoveryCache accepts only schemaVersion
        /// 1 with a maps array.
        /// </summary>
        private sealed class MapDiscoveryCache
        {
            [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 1;
            [JsonPropertyName("maps")] public List<MapDiscoveryRecord> Maps { get; set; } = new List<MapDiscoveryRecord>();
        }

        /// <summary>
        /// SyncedAtUtc is a round-trip "O" string read back by ShouldRefreshMapDiscovery.
        /// CaptureStatus "legacy" marks a record that never had a package, and anything but
        /// "success" triggers a recapture.
        /// </summary>
        private sealed class MapDiscoveryRecord
        {
            [JsonPropertyName("mapId")] public string MapId { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("source")] public string Source { get; set; } = "unknown";
            [JsonPropertyName("firstDiscoveredAtUtc")] public DateTime FirstDiscoveredAtUtc { get; set; }
            [JsonPropertyName("lastSeenAtUtc")] public DateTime LastSeenAtUtc { get; set; }
            [JsonPropertyName("clientVersion")] public string ClientVersion { get; set; } = "";
            [JsonPropertyName("syncPending")] public bool SyncPending { get; set; } = true;
            [JsonPropertyName("syncedAtUtc")] public string SyncedAtUtc { get; set; } = "";
            [JsonPropertyName("mapPackageJson")] public string MapPackageJson { get; set; } = "";
            [JsonPropertyName("mapFingerprint")] public string MapFingerprint { get; set; } = "";
            [JsonPropertyName("captureStatus")] public string CaptureStatus { get; set; } = "legacy";
        }

        /// <summary>
        /// Profile body exchanged with the website. ApplyPulledProfile accepts schemaVersion 1 to
        /// ProfileSchemaVersion and only the milsim-loadouts kind.
        /// </summary>
        internal sealed class CloudProfileEnvelope
        {
            [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; }
            [JsonPropertyName("profileKind")] public string ProfileKind { get; set; } = "";
            [JsonPropertyName("exportedAtUtc")] public DateTime ExportedAtUtc { get; set; }
            [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
            [JsonPropertyName("loadouts")] public Milsim.MilsimLoadouts.CloudLoadoutSnapshot Loadouts { get; set; }
        }

        /// <summary>
        /// SchemaVersion is set per send, 2 or 3 depending on
        /// AccessControlModule.UsesLegacySteamAccess.
        /// </summary>
        private sealed class ServerHeartbeatRequest
        {
            [JsonPropertyName("schemaVersion")] public int SchemaVersion { get; set; } = 3;
            [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
            [JsonPropertyName("hostPlatformId")] public string HostPlatformId { get; set; } = "";
            [JsonPropertyName("serverName")] public string ServerName { get; set; } = "";
            [JsonPropertyName("hostName")] public string HostName { get; set; } = "";
            [JsonPropertyName("levelName")] public string LevelName { get; set; } = "";
            [JsonPropertyName("playerCount")] public int PlayerCount { get; set; }
            [JsonPropertyName("gameStatus")] public string GameStatus { get; set; } = "lobby";
            [JsonPropertyName("joinCode")] public string JoinCode { get; set; } = "";
            [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
            [JsonPropertyName("factions")] public List<string> Factions { get; set; } = new List<string>();
        }

        private sealed class ServerStopRequest
        {
            [JsonPropertyName("deviceId")] public string DeviceId { get; set; } = "";
        }

        /// <summary>
        /// ClaimToken and the join-ack properties lack JsonPropertyName, so JsonOptions' camelCase
        /// policy names them claimToken and resolution.
        /// </summary>
        private sealed class PendingJoinRequest
        {
            [JsonPropertyName("pending")] public bool Pending { get; set; }
            [JsonPropertyName("requestId")] public long RequestId { get; set; }
            public string ClaimToken { get; set; } = "";
            [JsonPropertyName("serverName")] public string ServerName { get; set; } = "";
            [JsonPropertyName("joinCode")] public string JoinCode { get; set; } = "";
        }

        private sealed class JoinAckRequest
        {
            [JsonPropertyName("requestId")] public long RequestId { get; set; }
            public string Resolution { get; set; } = "";
            public string ClaimToken { get; set; } = "";
        }

        internal sealed class CloudServerInfo
        {
            [JsonPropertyName("serverName")] public string ServerName { get; set; } = "";
            [JsonPropertyName("hostName")] public string HostName { get; set; } = "";
            [JsonPropertyName("levelName")] public string LevelName { get; set; } = "";
            [JsonPropertyName("playerCount")] public int PlayerCount { get; set; }
            [JsonPropertyName("gameStatus")] public string GameStatus { get; set; } = "lobby";
            [JsonPropertyName("joinCode")] public string JoinCode { get; set; } = "";
            [JsonPropertyName("modVersion")] public string ModVersion { get; set; } = "";
            [JsonPropertyName("factions")] public List<string> Factions { get; set; } = new List<string>();
            [JsonPropertyName("lastSeenAt")] public string LastSeenAt { get; set; } = "";
        }

        private sealed class CloudServerListResponse
        {
            [JsonPropertyName("servers")] public List<CloudServerInfo> Servers { get; set; } = new List<CloudServerInfo>();
        }

        private sealed class CloudMatchListResponse
        {
            [JsonPropertyName("matches")] public List<CloudMatchInfo> Matches { get; set; } = new List<CloudMatchInfo>();
        }

        /// <summary>
        /// One inventory page. A non-empty NextCursor asks for the following page.
        /// </summary>
        private sealed class CloudMatchInventoryResponse
        {
            [JsonPropertyName("items")] public List<CloudMatchInfo> Items { get; set; } = new List<CloudMatchInfo>();
            [JsonPropertyName("nextCursor")] public string NextCursor { get; set; } = "";
        }

        /// <summary>
        /// A pack is identified by Id when positive, otherwise by Slug. Listing entries with
        /// neither are dropped.
        /// </summary>
        internal sealed class CloudPackInfo
        {
            [JsonPropertyName("id")] public long Id { get; set; }
            [JsonPropertyName("slug")] public string Slug { get; set; } = "";
            [JsonPropertyName("name")] public string Name { get; set; } = "";
            [JsonPropertyName("displayName")] public string DisplayName { get; set; } = "";
            [JsonPropertyName("revision")] public long Revision { get; set; }
            [JsonPropertyName("factionCount")] public int FactionCount { get; set; }
            [JsonPropertyName("loadoutCount")] public int LoadoutCount { get; set; }
            [JsonPropertyName("updatedAtUtc")] public string UpdatedAtUtc { get; set; } = "";
            [JsonPropertyName("mine")] public bool Mine { get; set; }
            [JsonPropertyName("editable")] public bool Editable { get; set; }
            [JsonPropertyName("subscribed")] public bool Subscribed { get; set; }
            [JsonPropertyName("ownerName")] public string OwnerName { get; set; } = "";
            [JsonPropertyName("visibility")] public string Visibility { get; set; } = "";
        }

        private sealed class CloudPackListResponse
        {
            [JsonPropertyName("packs")] public List<CloudPackInfo> Packs { get; set; } = new List<CloudPackInfo>();
        }

        /// <summary>
        /// Loads the stored preferences, replaces a blank service URL with the default and
        /// normalises it. Writes everything back, so normalised values and the resolved device id
        /// persist. Also prepares the community-flag service, map cache and any pending statistics
        /// reset before the first pump.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_CloudSync");
            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            _pAutoPull = _prefs.CreateEntry("AutoPullOnStart", AutoPullOnStart);
            _pServiceUrl = _prefs.CreateEntry("ServiceUrl", ServiceUrl);
            _pDeviceId = _prefs.CreateEntry("DeviceId", DeviceId);
            _pDeviceToken = _prefs.CreateEntry("DeviceToken", DeviceToken);
            _pAccountName = _prefs.CreateEntry("AccountName", AccountName);

            Enabled = _pEnabled.Value;
            AutoPullOnStart = _pAutoPull.Value;
            var configuredServiceUrl = string.IsNullOrWhiteSpace(_pServiceUrl.Value)
                ? DefaultServiceUrl
                : _pServiceUrl.Value.Trim();
            ServiceUrl = NormalizeServiceUrl(configuredServiceUrl);
            // The device id comes from DeviceIdentityStore, which gets the id file path and the
            // stored preference value. Its warnings are logged with the [CloudSync] prefix.
            DeviceId = DeviceIdentityStore.Resolve(
                Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "device-id.txt"),
                _pDeviceId.Value,
                message => MelonLogger.Warning("[CloudSync] " + message));
            DeviceToken = _pDeviceToken.Value ?? "";
            AccountName = _pAccountName.Value ?? "";
            UpdateManifestClient.Invalidate();
            // With auto-pull off, the first pull is treated as already done and the next one is
            // scheduled 60 s out. Update therefore only pulls on the regular interval.
            if (!AutoPullOnStart)
            {
                _autoPullAttempted = true;
                ScheduleNextAutoPull();
            }

            SavePrefs();
            Milsim.MilsimFlags.ConfigureCommunityService(ServiceUrl);
            LoadMapDiscoveryCache();
            ResumePendingStatisticsReset();
            // Compares against the configured text trimmed of trailing slashes, so only a real
            // host change is logged, such as the www-prefixed default host becoming the bare host.
            if (!string.Equals(ServiceUrl, configuredServiceUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase))
                MelonLogger.Msg("[CloudSync] Updated service URL to canonical host (" + ServiceUrl + ")");
            MelonLogger.Msg("[CloudSync] Module initialized (" + ServiceUrl + ")");
        }

        /// <summary>
        /// Pump for access and pairing. Unlike Update it keeps running while
        /// AccessControlModule.LocalBlocked is set, so a locked player can still be checked,
        /// unlocked and paired. PumpOperations runs first, so an identity change voids stale
        /// results before DrainAccessResult applies them.
        /// </summary>
        internal static void PumpAccessList()
        {
            if (_shuttingDown) return;
            PumpOperations();
            DrainAccessResult();
            UpdateAccessPoll();
            UpdateAccessLeasePoll();
            UpdatePresenceLeasePoll();
            UpdatePairing();
        }

        /// <summary>
        /// Detects identity changes, forwards queued update-auth rejections, then lets
        /// Operations.Drain deliver finished work. A changed token or URL resets the profile
        /// revision to -1, because a revision from another account or service is no valid base.
        /// </summary>
        private static void PumpOperations()
        {
            var identity = ServiceUrl + "|" + DeviceId + "|" + DeviceToken + "|" + Enabled;
            if (identity != _operationIdentity)
            {
                InvalidateOperations();
                _operationIdentity = identity;
                _profileRevision = -1;
            }
            // Rejections are handled before Drain, so a pairing dropped here is already gone when
            // queued completions run.
            DrainUpdateAuthRejections();
            if (!Operations.Drain())
            {
                // A leaked worker cannot be forcibly stopped, but its late
                // result is ignored and the queue returns to serial service.
                InvalidateOperations();
                _lastStatus = "Cloud completion limit reached; pending operations cancelled";
            }
        }

        /// <summary>
        /// Main game-loop pump. The steps run in this order: apply operation results, stop if
        /// access is locked, refresh the base pack and statistics epoch, and apply any pulled
        /// profile or games. During a token transport fault only the recovery probe runs. Otherwise
        /// the periodic uploads and polls run, followed by either a due auto-push or an auto-pull;
        /// a push that starts ends this call.
        /// </summary>
        internal static void Update()
        {
            if (_shuttingDown) return;
            PumpOperations();

            if (AccessControlModule.LocalBlocked) return;

            UpdateBasePackAutoRefresh();
            UpdateStatisticsReset();
            if (_pendingPulledProfile != null)
            {
                var pending = _pendingPulledProfile;
                _pendingPulledProfile = null;
                // Applies the pull only if nothing changed locally since it started. Example: the
                // pull snapshots generation 4, the player edits and the generation becomes 5, so
                // the server copy becomes a conflict and does not overwrite the edit.
                if (_localProfileGeneration == _pendingProfileGeneration && !_profileDirty && !_autoPushPending && !HasProfileConflict)
                    ApplyPulledProfile(pending);
                else RetainProfileConflict(new ProfileSyncEnvelope { SyncVersion = 1, Profile = pending, Revision = _profileRevision });
            }
            if (_pendingCloudGamesJson != null)
            {
                var json = _pendingCloudGamesJson;
                _pendingCloudGamesJson = null;
                ApplyPulledGames(json);
            }

            // Paired clients with a transport fault stop all background traffic here except the
            // five-minute probe, which is what clears the fault.
            if (Enabled && IsPaired && _authTransportFault)
            {
                UpdateAuthenticationRecovery();
                return;
            }

            UpdateServerHeartbeat();
            UpdateJoinRequestPoll();
            UpdateStatisticsPush();
            UpdateMapDiscoverySync();
            UpdateMatchUploadRetry();
            UpdateMatchHeartbeat();
            UpdatePackAutoRefresh();
            UpdateCloudGamesRefresh();

            // A due auto-push takes priority over pulling and needs a personal profile. The flag
            // is cleared first, so a failed push re-queues itself with a one-minute delay.
            if (Enabled &&
                IsPaired &&
                !_busy &&
                _autoPushPending && Milsim.MilsimLoadouts.UsesPersonalProfileSync &&
                DateTime.UtcNow >= _nextAutoPushAtUtc)
            {
                _autoPushPending = false;
                PushLoadouts();
                return;
            }

            if (!Enabled || _busy || !IsPaired || HasProfileConflict) return;

            // The first call after start or pairing pulls at once unless _autoPullAttempted was
            // preset. After that, a pull starts at most every 60 s.
            if (_autoPullAttempted && DateTime.UtcNow < _nextAutoPullAtUtc) return;

            _autoPullAttempted = true;
            ScheduleNextAutoPull();
            PullLoadouts(false);
        }

        /// <summary>
        /// Writes the current public fields to the preference file. Pairing success, Unpair and
        /// Init all call it, so the token survives restarts.
        /// </summary>
        internal static void SavePrefs()
        {
            _pEnabled.Value = Enabled;
            _pAutoPull.Value = AutoPullOnStart;
            _pServiceUrl.Value = ServiceUrl;
            _pDeviceId.Value = DeviceId;
            _pDeviceToken.Value = DeviceToken;
            _pAccountName.Value = AccountName;
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// Builds the Cloud Sync panel text for four states, checked in order: a pairing code in
        /// progress, unpaired, paired with a transport fault, and paired and healthy. The &lt;b&gt;
        /// tags are rich text for the in-game UI.
        /// </summary>
        internal static string GetStatusLine()
        {
            if (!IsPaired && !string.IsNullOrWhiteSpace(_pairingCode))
            {
                var pairingUrl = ResolvePairingUrl();
                return "<b>PAIR THIS GAME</b>\n" +
                       "1. On your phone or PC, open <b>" + pairingUrl + "</b>\n" +
                       "2. Log in or register\n" +
                       "3. Enter code <b>" + _pairingCode + "</b>\n" +
                       "4. Return to BONELAB - approval is checked automatically\n" +
                       (_pairingActionRequired ? "" : "Code refreshes automatically every 90 seconds.\n") +
                       "Pairing: " + (_busy ? "checking now" : "waiting for website approval") + "\n" +
                       _lastStatus;
            }

            if (!IsPaired)
            {
                return "<b>NOT PAIRED</b>\n" +
                       "Press PAIR THIS GAME below to create a code.\n" +
                       "Milsim loadouts and gameplay statistics sync with the website.";
            }

            if (_authTransportFault)
            {
                return "Paired with <b>" + Safe(AccountName, "GalriBex account") + "</b>\n" +
                       "Cloud requests paused while the website connection recovers.\n" +
                       "Your pairing and queued game changes are safe.\n" +
                       _lastStatus;
            }

            var syncState = _busy
                ? "Syncing now..."
                : _autoPushPending
                    ? "Game changes queued for upload"
                    : "Game changes sync automatically";

            return string.Concat("Paired with <b>", Safe(AccountName, "GalriBex account"), "</b>\n",
                syncState, "\nLoadouts and gameplay statistics sync automatically.\n", _lastStatus);
        }

        /// <summary>
        /// Runs from PumpAccessList. It expires the current code after its lifetime and polls
        /// approval when due. For players allowed to pair while locked, it also starts a new code
        /// on its own at most once a minute. A code expiring for a regular player just clears it,
        /// and a new one waits for the player.
        /// </summary>
        private static void UpdatePairing()
        {
            // Locked users must be able to start/retry their own pairing and
            // must not remain soft-locked until some unrelated sync is enabled.
            bool lockedPairingAllowed = AccessControlModule.CanPairWhileLocked;
            if (AccessControlModule.LocalBlocked && !lockedPairingAllowed) return;
            if ((!Enabled && !lockedPairingAllowed) || IsPaired || _busy) return;

            if (_pairingPollActive)
            {
                if (DateTime.UtcNow >= _pairingExpiresAtUtc)
                {
                    _pairingPollActive = false;
                    _pairingActionRequired = false;
                    _pairingCode = "";
                    _pairingUrl = "";
                    _lastStatus = lockedPairingAllowed
                        ? "Pairing code expired - requesting a new code"
                        : "Pairing code expired - request a new code";
                }
                else if (DateTime.UtcNow >= _nextPairingPollAtUtc)
                {
                    CheckPairingApproval(true);
                    return;
                }
            }

            if (lockedPairingAllowed && !_pairingPollActive &&
                !_pairingActionRequired &&
                DateTime.UtcNow >= _nextLaunchPairingAttemptAtUtc)
            {
                // Reuses the 60 second auto-pull interval as spacing, so a failing automatic start
                // cannot hammer the server.
                _nextLaunchPairingAttemptAtUtc = DateTime.UtcNow.AddSeconds(AutoPullIntervalSeconds);
                BeginPairing();
                return;
            }
        }

        /// <summary>
        /// Pairing is allowed when Enabled is set. A locked client may pair only if
        /// AccessControlModule.CanPairWhileLocked allows it, even when sync is disabled.
        /// </summary>
        private static bool CanStartPairingRequest()
        {
            if (_shuttingDown || _busy) return false;
            if (AccessControlModule.LocalBlocked) return AccessControlModule.CanPairWhileLocked;
            return Enabled;
        }

        /// <summary>
        /// Launch-screen variant of the status text. Paired clients see the account and lease
        /// state, clients with a code see the steps, and others see preparation or the
        /// action-required error.
        /// </summary>
        internal static string GetLaunchPairingStatus()
        {
            if (IsPaired)
                return "Paired with " + Safe(AccountName, "GalriBex account") + "\n" +
                    (AccessControlModule.ReleaseStage == "early_access" ? "Checking Early Access automatically.\n" : "Private builds require developer approval.\n") +
                    "Link your Patreon membership at galribex.org/account/redeem.\nTo change accounts, revoke this device on the website.\n" + _lastStatus + "\n" + AccessControlModule.LeaseStatus;

            if (!string.IsNullOrWhiteSpace(_pairingCode))
                return "Open " + ResolvePairingUrl() + " on your phone or PC.\n" +
                    "Sign in and enter code: " + _pairingCode + "\n" +
                    (_pairingActionRequired ? "" : "Code refreshes automatically every 90 seconds.\n") +
                    "After approving, press CHECK PAIRING or wait for the automatic check.\n" + _lastStatus;

            return _pairingActionRequired
                ? _lastStatus + "\nAfter correcting it, press CHECK PAIRING to retry."
                : "Preparing account pairing...\n" + _lastStatus;
        }

        /// <summary>
        /// Requests a pairing code without authentication. The current code is sent as
        /// PreviousPairingCode. When the server returns that same code, the expiry is not extended:
        /// a code refreshed every 90 s still expires 10 minutes after it first appeared. A 429
        /// blocks pairing calls for 90 s. Any other failure keeps the old code and makes the next
        /// waiting poll request a new one after 30 s.
        /// </summary>
        internal static void BeginPairing()
        {
            if (!CanStartPairingRequest()) return;
            if (IsPaired) return;
            if (DateTime.UtcNow < _pairingRetryNotBeforeUtc) return;

            _pairingActionRequired = false;
            _busy = true;
            _lastStatus = "Requesting pairing code...";

            Operations.Run(async () =>
            {
                try
                {
                    var response = await SendJsonAsync<PairingStartRequest, PairingStartResponse>(
                        HttpMethod.Post,
                        "/api/galribex/milsim/pairing/start",
                        new PairingStartRequest
                        {
                            DeviceId = DeviceId,
                            PreviousPairingCode = _pairingCode,
                            DeviceName = "GalriBex BONELAB",
                            ModVersion = GetModVersion(),
                            Capabilities = new List<string>
                            {
                                "milsim-loadouts-v1",
                                "milsim-loadouts-v3",
                                "milsim-server-browser-v1",
                                "milsim-packs-v1",
                                "milsim-statistics-v1",
                                "milsim-community-flags-v1",
                                "milsim-discovered-maps-v1",
                            },
                        },
                        false);

                    var code = response?.PairingCode ?? "";
                    if (string.IsNullOrWhiteSpace(code))
                        throw new InvalidOperationException("Website did not return a pairing code");
                    // Only a new code restarts the 10-minute expiry; the 90 s refresh clock
                    // restarts on every success.
                    var codeUnchanged = code == _pairingCode;
                    _pairingCode = code; _pairingUrl = response?.PairingUrl ?? ""; _pairingPollActive = true;
                    if (!codeUnchanged) _pairingExpiresAtUtc = DateTime.UtcNow.AddMinutes(PairingLifetimeMinutes);
                    _pairingRefreshAtUtc = DateTime.UtcNow.AddSeconds(PairingRefreshIntervalSeconds);
                    _pairingRetryNotBeforeUtc = DateTime.MinValue;
                    _lastStatus = "Pairing code ready - waiting for website approval";
                }
                catch (CloudApiException ex) when (ex.Status == 429)
                {
                    _pairingRetryNotBeforeUtc = DateTime.UtcNow.AddSeconds(PairingRateLimitRetrySeconds);
                    _nextLaunchPairingAttemptAtUtc = _pairingRetryNotBeforeUtc;
                    _lastStatus = "Pairing is busy - retrying automatically shortly";
                    Diagnostics.DiagnosticLog.Warning("Access", "start_pairing", "ACCESS_PAIRING_RATE_LIMITED", "http_status=429 retry_seconds=" + PairingRateLimitRetrySeconds, ex);
                }
                catch (Exception ex)
                {
                    _pairingRefreshAtUtc = DateTime.UtcNow.AddSeconds(30);
                    _lastStatus = "Pairing start failed: " + Short(ex.Message);
                    Diagnostics.DiagnosticLog.Warning("Access", "start_pairing", "ACCESS_PAIRING_START_FAILED", "retry_seconds=30 previous_code_retained=true", ex);
                }
                finally
                {
                    _busy = false;
                    if (_pairingPollActive) ScheduleNextPairingPoll();
                }
            });
        }

        /// <summary>
        /// Kept as a second entry point with the same behaviour as CheckPairing.
        /// </summary>
        internal static void CompletePairing() { CheckPairing(); }

        /// <summary>
        /// Handler for the CHECK PAIRING button, limited to once per 5 s. A paired device zeroes
        /// the access list and lease timers and polls both at once; DrainAccessResult reports the
        /// outcome through _manualAccessCheckPending. An unpaired device gets a new code if it has
        /// none or the code expired, otherwise an approval check.
        /// </summary>
        internal static void CheckPairing()
        {
            if (_shuttingDown || DateTime.UtcNow < _nextManualAccessCheckAtUtc) return;
            if (IsPaired)
            {
                if (_accessBusy || _accessLeaseBusy) return;
                _nextManualAccessCheckAtUtc = DateTime.UtcNow.AddSeconds(5);
                _nextAccessPollAtUtc = DateTime.MinValue;
                _nextAccessLeasePollAtUtc = DateTime.MinValue;
                _lastStatus = "Checking paired account and access...";
                _manualAccessCheckPending = true;
                UpdateAccessPoll();
                UpdateAccessLeasePoll();
                return;
            }

            if (!CanStartPairingRequest()) return;

            if (DateTime.UtcNow < _pairingRetryNotBeforeUtc)
            {
                _lastStatus = "Pairing is busy - retrying automatically shortly";
                return;
            }

            _nextManualAccessCheckAtUtc = DateTime.UtcNow.AddSeconds(5);
            if (string.IsNullOrWhiteSpace(_pairingCode) || DateTime.UtcNow >= _pairingExpiresAtUtc)
            {
                BeginPairing();
                return;
            }

            CheckPairingApproval(false);
        }

        /// <summary>
        /// Asks the server whether the current code was approved. No token yet means still waiting;
        /// once the 90 s refresh time passes, the finally block requests a fresh code. That happens
        /// only after _busy is cleared, because BeginPairing refuses while busy. Terminal failures
        /// are sorted by PairingFailurePolicy, and other errors leave polling running.
        /// </summary>
        private static void CheckPairingApproval(bool automatic)
        {
            if (DateTime.UtcNow < _pairingRetryNotBeforeUtc) return;
            if (automatic)
            {
                if (!CanStartPairingRequest() || IsPaired) return;
            }
            else if (!CanStartPairingRequest()) return;

            if (string.IsNullOrWhiteSpace(_pairingCode))
            {
                _lastStatus = "Start pairing first";
                _pairingPollActive = false;
                return;
            }

            _busy = true;
            if (!automatic)
                _lastStatus = "Checking pairing approval...";

            Operations.Run(async () =>
            {
                bool refreshCode = false;
                try
                {
                    var result = await SendJsonAsync<PairingCompleteRequest, PairingCompleteResponse>(
                        HttpMethod.Post,
                        "/api/galribex/milsim/pairing/complete",
                        new PairingCompleteRequest
                        {
                            DeviceId = DeviceId,
                            PairingCode = _pairingCode,
                        },
                        false);

                    if (result == null || string.IsNullOrWhiteSpace(result.DeviceToken))
                    {
                        _lastStatus = "Waiting for website approval - checking automatically";
                        refreshCode = !_pairingActionRequired && DateTime.UtcNow >= _pairingRefreshAtUtc;
                        return;
                    }

                    // On approval, stores the token and account and drops cached update and lease
                    // state. It clears the code, queues a push of local loadouts and re-marks
                    // every discovered map for upload to the new account. The token change also
                    // alters the operation identity, so the next pump resets the revision to -1
                    // and the queued push pulls first.
                    DeviceToken = result.DeviceToken.Trim();
                    AccountName = result.AccountName ?? "";
                    UpdateManifestClient.Invalidate();
                    AccessControlModule.ClearLease("Pairing changed; refreshing access lease");
                    _nextPresenceProofAtUtc = DateTime.MinValue;
                    _nextAccessLeasePollAtUtc = DateTime.MinValue;
                    ResetAuthenticationFault();
                    _pairingPollActive = false;
                    _pairingActionRequired = false;
                    _pairingCode = "";
                    _pairingUrl = "";
                    _autoPullAttempted = true;
                    ScheduleNextAutoPull();
                    QueueAutoPush("Pairing complete - syncing local loadouts");
                    MarkAllMapDiscoveriesPending();
                    QueueMapDiscoverySync("Pairing complete - syncing discovered maps");
                    SavePrefs();
                    _lastStatus = "Paired with " + Safe(AccountName, "GalriBex account");
                    Diagnostics.DiagnosticLog.Recovered("Access", "complete_pairing", "ACCESS_PAIRING_COMPLETED", "action=request_signed_entitlement");
                }
                catch (CloudApiException ex) when (ex.Status == 429)
                {
                    _pairingRetryNotBeforeUtc = DateTime.UtcNow.AddSeconds(PairingRateLimitRetrySeconds);
                    _lastStatus = "Pairing is busy - retrying automatically shortly";
                    Diagnostics.DiagnosticLog.Warning("Access", "complete_pairing", "ACCESS_PAIRING_RATE_LIMITED", "http_status=429 retry_seconds=" + PairingRateLimitRetrySeconds, ex);
                }
                catch (CloudApiException ex) when (PairingFailurePolicy.Terminal(ex.Status))
                {
                    var code = CloudErrorPolicy.Code(ex.Body);
                    var keepsPairingCode = code == "QUOTA_PAIRED_DEVICES";
                    _pairingPollActive = keepsPairingCode;
                    _pairingActionRequired = PairingFailurePolicy.RequiresAction(ex.Status, code);
                    if (!keepsPairingCode) { _pairingCode = ""; _pairingUrl = ""; }
                    _lastStatus = PairingFailurePolicy.Message(ex.Status, code);
                    Diagnostics.DiagnosticLog.Warning("Access", "complete_pairing", "ACCESS_PAIRING_ACTION_REQUIRED", "http_status=" + ex.Status + " recovery=player_action", ex);
                }
                catch (Exception ex)
                {
                    _lastStatus = (automatic ? "Pairing check will retry: " : "Pairing check failed: ") + Short(ex.Message);
                    Diagnostics.DiagnosticLog.Warning("Access", "check_pairing", "ACCESS_PAIRING_CHECK_FAILED", "recovery=automatic_poll", ex);
                }
                finally
                {
                    _busy = false;
                    if (refreshCode) BeginPairing();
                    else if (_pairingPollActive) ScheduleNextPairingPoll();
                }
            });
        }

        /// <summary>
        /// Uploads the local profile with PUT and the known revision as expectedRevision. Without a
        /// known revision it pulls instead, so the push can follow only once a base exists. Success
        /// clears _profileDirty only if no local edit happened during the upload. A 409 carrying
        /// "latest" becomes a conflict, and other failures re-queue the push one minute later while
        /// paired.
        /// </summary>
        internal static void PushLoadouts()
        {
            if (!Milsim.MilsimLoadouts.UsesPersonalProfileSync)
            {
                _lastStatus = "Website Packs refresh from their Pack source; personal profile kept separate";
                return;
            }
            if (HasProfileConflict) return;
            if (_profileRevision < 0)
            {
                // Without a valid base revision a new client must never create
                // its base. Pull first, then push only if no conflict arose.
                PullLoadouts(true);
                return;
            }
            if (!CanStartRequest("Push")) return;
            if (!RequirePairing()) return;

            var profile = BuildProfileEnvelope();
            var localGeneration = _localProfileGeneration;
            _busy = true;
            _lastStatus = "Pushing loadouts to website...";

            Operations.Run(async () =>
            {
                try
                {
                    var response = await SendJsonAsync<object, ProfileSyncEnvelope>(
                        HttpMethod.Put,
                        "/api/galribex/milsim/profile/sync",
                        new { profile = profile, expectedRevision = _profileRevision, mutationId = Guid.NewGuid().ToString("N") },
                        true);
                    if (response?.SyncVersion != 1) throw new InvalidOperationException("Unsupported profile sync response");
                    _profileRevision = response.Revision;
                    if (localGeneration == _localProfileGeneration) _profileDirty = false;
                    _lastStatus = "Pushed " + (profile.Loadouts?.Presets?.Count ?? 0) + " loadout preset(s)";
                    ScheduleNextAutoPull();
                }
                catch (CloudApiException ex) when (ex.Status == 409)
                {
                    using (var document = JsonDocument.Parse(ex.Body))
                    if (document.RootElement.TryGetProperty("latest", out var latest))
                        RetainProfileConflict(JsonSerializer.Deserialize<ProfileSyncEnvelope>(latest.GetRawText(), JsonOptions));
                    else _lastStatus = "Profile writer upgrade required";
                }
                catch (Exception ex)
                {
                    if (IsPaired) { _autoPushPending = true; _nextAutoPushAtUtc = DateTime.UtcNow.AddMinutes(1); }
                    _lastStatus = "Push failed: " + Short(ex.Message);
                    MelonLogger.Warning("[CloudSync] Push failed: " + ex);
                }
                finally { _busy = false; }
            });
        }

        /// <summary>
        /// Fetches the server profile. With refreshGames, the games timer is reset first, so the
        /// games list is re-requested too if its own checks allow. The local generation and dirty
        /// state are captured before the request. If either changed, a push was queued or a
        /// conflict exists when the reply lands, the server copy is retained as a conflict.
        /// Otherwise it is passed to Update.
        /// </summary>
        internal static void PullLoadouts(bool refreshGames = true)
        {
            if (refreshGames)
            {
                _nextGamesRefreshAtUtc = DateTime.MinValue;
                UpdateCloudGamesRefresh();
            }
            if (!Milsim.MilsimLoadouts.UsesPersonalProfileSync)
            {
                _lastStatus = "Refreshing website sources; personal profile kept separate";
                return;
            }
            if (!CanStartRequest("Pull")) return;
            if (!RequirePairing()) return;
            var localGeneration = _localProfileGeneration;
            var locallyDirty = _profileDirty || _autoPushPending;

            _busy = true;
            _lastStatus = "Pulling loadouts from website...";

            Operations.Run(async () =>
            {
                try
                {
                    var response = await SendJsonAsync<object, ProfileSyncEnvelope>(
                        HttpMethod.Get,
                        "/api/galribex/milsim/profile/sync",
                        null,
                        true);

                    if (response?.SyncVersion != 1 || response.Profile == null) throw new InvalidOperationException("Unsupported profile sync response");
                    if (locallyDirty || _autoPushPending || localGeneration != _localProfileGeneration || HasProfileConflict)
                        RetainProfileConflict(response);
                    else
                    {
                        _profileRevision = response.Revision;
                        _pendingProfileGeneration = localGeneration;
                        // The cloud loadout sink ends with the selector sync. Applying it
                        // from this async continuation would mutate Unity UI off-thread.
                        _pendingPulledProfile = response.Profile;
                    }
                    if (!HasProfileConflict) _lastStatus = "Cloud profile downloaded";
                    ScheduleNextAutoPull();
                }
                catch (Exception ex)
                {
                    _lastStatus = "Pull failed: " + Short(ex.Message);
                    MelonLogger.Warning("[CloudSync] Pull failed: " + ex);
                }
                finally { _busy = false; }
            });
        }

        /// <summary>
        /// Called whenever local loadouts change. The generation rises even when sync is off or
        /// unpaired, so a pull already in flight still notices the edit and keeps it as a conflict.
        /// </summary>
        internal static void NotifyLocalLoadoutsChanged()
        {
            if (_applyingRemoteProfile || !Milsim.MilsimLoadouts.UsesPersonalProfileSync) return;

            _localProfileGeneration++;
            _profileDirty = true;
            if (Enabled && IsPaired && !HasProfileConflict) QueueAutoPush("Loadouts changed");
        }

        /// <summary>
        /// Forgets the pairing locally only; no request tells the server. It clears the token,
        /// account, lease, conflict, pairing code and queued work, then saves the preferences so
        /// the token is gone after a restart.
        /// </summary>
        internal static void Unpair()
        {
            InvalidateOperations();
            _profileRevision = -1;
            _profileConflict = null;
            DeviceToken = "";
            _manualAccessCheckPending = false;
            _nextManualAccessCheckAtUtc = DateTime.MinValue;
            _pairingActionRequired = false;
            AccountName = "";
            UpdateManifestClient.Invalidate();
            AccessControlModule.ClearLease("Device unpaired; account access removed");
            _nextPresenceProofAtUtc = DateTime.MinValue;
            _nextAccessLeasePollAtUtc = DateTime.MinValue;
            _pairingPollActive = false;
            _pairingCode = "";
            _pairingUrl = "";
            _autoPullAttempted = false;
            _autoPushPending = false;
            _pendingCloudGamesJson = null;
            _pendingJoin = null;
            _wasHosting = false;
            _lastStatisticsRevision = -1;
            ResetAuthenticationFault();
            SavePrefs();
            _lastStatus = "Device unpaired locally";
        }

        /// <summary>
        /// Recaptures the current level on request, which fails when the remembered level is not
        /// the one loaded now. Success means the forced capture succeeded; a failed capture leaves
        /// the stored package untouched.
        /// </summary>
        internal static bool RefreshCurrentMap(out string result)
        {
            var levelBarcode = Milsim.MilsimModule.CurrentLevelBarcode;
            if (!_hasDiscoveryLevel || !IsUsableMapId(levelBarcode) || !string.Equals(_discoveryLevel.barcode, levelBarcode, StringComparison.Ordinal))
            {
                result = "No playable map is ready to capture";
                return false;
            }
            if (_mapDiscoveryBusy)
            {
                result = "Map upload is in progress; try again after it finishes";
                return false;
            }
            OnPlayableLevelReady(_discoveryLevel, true);
            result = MapRefreshStatus;
            return !result.StartsWith("Map capture failed", StringComparison.Ordinal);
        }

        /// <summary>
        /// Records a loaded level in the discovery cache, captures its map package when needed and
        /// queues an upload. The capture runs outside MapDiscoveryLock, and the record is looked up
        /// again afterwards because LoadMapDiscoveryCache may have replaced the list meanwhile. A
        /// forced capture that fails returns before saving, keeping the previous package and image.
        /// </summary>
        internal static void OnPlayableLevelReady(LevelInfo info, bool forceCapture = false)
        {
            _discoveryLevel = info;
            _hasDiscoveryLevel = true;

            var mapId = info.barcode?.Trim() ?? "";
            if (!IsUsableMapId(mapId))
            {
                if (!string.IsNullOrWhiteSpace(mapId))
                    MelonLogger.Warning("[GalriBex Maps] Skipping level with unusable barcode: " + Short(mapId));
                return;
            }

            var name = CleanMapName(info.title, mapId);
            var source = DetermineMapSource(mapId);
            var now = DateTime.UtcNow;
            bool inserted = false, changed = false, refreshCapture = false;
            string packageJson = "", fingerprint = "", captureStatus = "";

            lock (MapDiscoveryLock)
            {
                var record = _mapDiscoveryCache.Maps.FirstOrDefault(m =>
                    string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase));
                if (record == null)
                {
                    record = new MapDiscoveryRecord
                    {
                        MapId = mapId,
                        Name = name,
                        Source = source,
                        FirstDiscoveredAtUtc = now,
                        LastSeenAtUtc = now,
                        ClientVersion = GetModVersion(),
                        SyncPending = true,
                    };
                    _mapDiscoveryCache.Maps.Add(record);
                    inserted = true;
                    changed = true;
                    refreshCapture = true;
                }
                else
                {
                    record.Name = name;
                    record.Source = source;
                    record.LastSeenAtUtc = now;
                    record.ClientVersion = GetModVersion();
                    // Recaptures when forced, when no package is stored, or when the last capture
                    // did not report "success".
                    refreshCapture = forceCapture ||
                        string.IsNullOrWhiteSpace(record.MapPackageJson) ||
                        !string.Equals(record.CaptureStatus, "success", StringComparison.OrdinalIgnoreCase);
                    // Uploads again when already pending, never synced, synced 45 or more minutes
                    // ago, or freshly recaptured. Example: a successful capture synced 30 minutes
                    // ago is skipped; at 50 minutes it is re-sent.
                    var shouldSync = record.SyncPending ||
                        string.IsNullOrWhiteSpace(record.SyncedAtUtc) ||
                        ShouldRefreshMapDiscovery(record.SyncedAtUtc, now) ||
                        refreshCapture;
                    changed = shouldSync;
                    record.SyncPending = shouldSync;
                }
            }

            if (refreshCapture)
            {
                Diagnostics.MapAtlasCaptureModule.TryCaptureCurrentLevelPackage(
                    mapId,
                    name,
                    info.title?.Trim() ?? name,
                    mapId,
                    source,
                    out var package);
                // The package JSON comes from the capture module's last local package, while
                // fingerprint and status come from the returned package. A null package counts as
                // "failed".
                packageJson = Diagnostics.MapAtlasCaptureModule.LastLocalPackageJson;
                fingerprint = package?.MapFingerprint ?? "";
                captureStatus = package?.CaptureStatus ?? "failed";

                if (forceCapture && !string.Equals(captureStatus, "success", StringComparison.OrdinalIgnoreCase))
                {
                    MapRefreshStatus = "Map capture failed; kept the previous image";
                    return;
                }

                // An empty package leaves the stored record unchanged, so an earlier good capture
                // is not wiped.
                if (!string.IsNullOrWhiteSpace(packageJson))
                {
                    lock (MapDiscoveryLock)
                    {
                        var record = _mapDiscoveryCache.Maps.FirstOrDefault(m =>
                            string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase));
                        if (record != null)
                        {
                            record.MapPackageJson = packageJson;
                            record.MapFingerprint = fingerprint;
                            record.CaptureStatus = captureStatus;
                            record.SyncPending = true;
                            changed = true;
                        }
                    }
                }
            }
            // Saved even when nothing needs syncing, so LastSeenAtUtc and the refreshed name and
            // source persist.
            SaveMapDiscoveryCache();
            MapRefreshStatus = changed
                ? (IsPaired ? "Map captured; upload queued" : "Map captured locally; upload after pairing")
                : "Map already synced";
            if (inserted)
            {
                MelonLogger.Msg($"[GalriBex Maps] Discovered level: {name} ({mapId})");
                MelonLogger.Msg("[GalriBex Maps] Queued map discovery for cloud sync.");
            }
            else if (changed)
            {
                MelonLogger.Msg($"[GalriBex Maps] Map discovery still queued: {name} ({mapId})");
            }
            else
            {
                MelonLogger.Msg("[GalriBex Maps] Map already discovered; skipping upload.");
            }

            if (changed)
                QueueMapDiscoverySync("Map discovery queued");
        }

        /// <summary>
        /// A missing or unparsable timestamp counts as due. Parsing assumes and returns UTC,
        /// matching the "O" strings MarkMapDiscoverySynced writes.
        /// </summary>
        private static bool ShouldRefreshMapDiscovery(string syncedAtUtc, DateTime nowUtc)
        {
            if (string.IsNullOrWhiteSpace(syncedAtUtc)) return true;
            if (!DateTime.TryParse(
                syncedAtUtc,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                out var syncedUtc))
                return true;
            return nowUtc - syncedUtc >= TimeSpan.FromMinutes(MapDiscoveryRecentResyncMinutes);
        }

        /// <summary>
        /// Sends one authenticated profile GET every five minutes while the token transport fault
        /// lasts. If it succeeds, SendJsonAsync's success hook clears the fault, and the next pull
        /// is pushed 60 s out. A failed probe is dropped; the interval set before sending spaces
        /// the next one.
        /// </summary>
        private static void UpdateAuthenticationRecovery()
        {
            if (_authRecoveryBusy || DateTime.UtcNow < _nextAuthRecoveryAtUtc) return;
            _authRecoveryBusy = true;
            _nextAuthRecoveryAtUtc = DateTime.UtcNow.AddMinutes(AuthRecoveryIntervalMinutes);
            Operations.Run(async () =>
            {
                try
                {
                    await SendJsonAsync<object, CloudProfileEnvelope>(HttpMethod.Get, "/api/galribex/milsim/profile", null, true);
                    _lastStatus = "Cloud connection restored; automatic sync resumed";
                    _autoPullAttempted = true;
                    ScheduleNextAutoPull();
                }
                catch { }
                finally { _authRecoveryBusy = false; }
            });
        }

        /// <summary>
        /// Finishes a local statistics reset left pending in UserData, using the epoch and service
        /// it recorded. On failure it only logs, and UpdateStatisticsReset tries again every 30 s
        /// while ResetPending holds.
        /// </summary>
        private static void ResumePendingStatisticsReset()
        {
            try
            {
                var pending = Diagnostics.StatisticsResetStorage.ReadPending(MelonEnvironment.UserDataDirectory);
                if (pending != null) Diagnostics.GameplayStatisticsModule.ApplyStatisticsReset(pending.Epoch, pending.ServiceUrl);
            }
            catch (Exception ex) { MelonLogger.Warning("[Statistics] Local reset will retry: " + Short(ex.Message)); }
        }

        /// <summary>
        /// Every 30 s, reads the server's statistics epoch without authentication. It resets local
        /// statistics when the server moved to a new epoch. A matching epoch opens a 60 s window
        /// for statistics and match uploads. The service URL and operation generation are captured
        /// first, so a reply for an older identity is discarded.
        /// </summary>
        private static void UpdateStatisticsReset()
        {
            if (_statisticsResetBusy || DateTime.UtcNow < _nextStatisticsResetPollAtUtc) return;
            _nextStatisticsResetPollAtUtc = DateTime.UtcNow.AddSeconds(30);
            if (Diagnostics.GameplayStatisticsModule.ResetPending) ResumePendingStatisticsReset();
            // Locked or statistics-off clients must not keep polling the cloud.
            // The pending local marker will be recovered the next time the guard
            // allows statistics again; access polling remains separate.
            if (!Enabled || Diagnostics.GameplayStatisticsModule.ResetPending) return;
            _statisticsResetBusy = true;
            var ownerService = ServiceUrl; var ownerGeneration = Operations.Generation;
            Operations.Run(async () => {
                try {
                    var state = await SendJsonAsync<object, StatisticsResetState>(HttpMethod.Get, "/api/galribex/milsim/statistics/state", null, false);
                    if (ownerGeneration != Operations.Generation || ownerService != ServiceUrl) return;
                    if (state == null || state.StatisticsEpoch < 0) throw new InvalidDataException("Invalid reset state");
                    if (Diagnostics.StatisticsResetStorage.NeedsReset(state.StatisticsEpoch, ownerService, Diagnostics.GameplayStatisticsModule.StatisticsEpoch, Diagnostics.GameplayStatisticsModule.StatisticsService))
                    {
                        Diagnostics.GameplayStatisticsModule.ApplyStatisticsReset(state.StatisticsEpoch, ownerService);
                        // After a reset, the last pushed revision is forgotten and the statistics
                        // and match retry timers are zeroed, so the new epoch's numbers upload
                        // promptly.
                        _lastStatisticsRevision = -1; _nextStatisticsPushAtUtc = _nextMatchUploadRetryAtUtc = DateTime.MinValue;
                    }
                    // A down-level server must not authorize its older
                    // generation. Retry verification rather than uploading.
                    if (state.StatisticsEpoch != Diagnostics.GameplayStatisticsModule.StatisticsEpoch)
                        throw new InvalidDataException("Server statistics generation is older than this installation");
                    _statisticsVerifiedUntilUtc = DateTime.UtcNow.AddSeconds(AutoPullIntervalSeconds);
                } catch (Exception ex) { _statisticsVerifiedUntilUtc = DateTime.MinValue; _nextStatisticsResetPollAtUtc = DateTime.UtcNow.AddSeconds(30); MelonLogger.Warning("[Statistics] Reset-state check failed: " + Short(ex.Message)); }
                finally { _statisticsResetBusy = false; }
            });
        }

        /// <summary>
        /// Checks that a match record's statisticsEpoch equals the local epoch. A missing or
        /// non-integer property counts as 0, and malformed JSON counts as stale. Example: a record
        /// from epoch 2 is refused once the local epoch is 3.
        /// </summary>
        private static bool IsCurrentStatisticsRecord(string json)
        {
            // Do not let a draft from an older reset generation become authoritative.
            if (!StatisticsEpochReady) return false;
            try { using (var document = JsonDocument.Parse(json)) return (document.RootElement.TryGetProperty("statisticsEpoch", out var e) && e.TryGetInt32(out var value) ? value : 0) == Diagnostics.GameplayStatisticsModule.StatisticsEpoch; }
            catch { return false; }
        }

        /// <summary>
        /// Every 15 s, while the epoch is verified, uploads the statistics snapshot if its revision
        /// differs from the last accepted one. The revision is recorded only if no reset changed
        /// the epoch during the upload. A failure waits 60 s, and a 409 also closes the
        /// verification window so the epoch is rechecked before the next try.
        /// </summary>
        private static void UpdateStatisticsPush()
        {
            if (!Enabled || !IsPaired || _statisticsBusy || !StatisticsEpochReady || DateTime.UtcNow < _nextStatisticsPushAtUtc) return;
            var revision = Diagnostics.GameplayStatisticsModule.Revision;
            if (revision == _lastStatisticsRevision) return;

            var payload = new StatisticsPayload
            {
                SchemaVersion = 2,
                StatisticsEpoch = Diagnostics.GameplayStatisticsModule.StatisticsEpoch,
                Revision = Diagnostics.GameplayStatisticsModule.Revision,
                Kills = Diagnostics.GameplayStatisticsModule.Kills,
                Deaths = Diagnostics.GameplayStatisticsModule.Deaths,
                ShotsFired = Diagnostics.GameplayStatisticsModule.ShotsFired,
                GamesPlayed = Diagnostics.GameplayStatisticsModule.GamesPlayed,
                GamesWon = Diagnostics.GameplayStatisticsModule.GamesWon,
                GamesLost = Diagnostics.GameplayStatisticsModule.GamesLost,
                ObjectivesSecured = Diagnostics.GameplayStatisticsModule.ObjectivesSecured,
                DamageEventsTaken = Diagnostics.GameplayStatisticsModule.DamageEventsTaken,
                TotalSecondsPlayed = Diagnostics.GameplayStatisticsModule.TotalSecondsPlayed,
                FactionKills = Diagnostics.GameplayStatisticsModule.GetFactionKillRecords().ToList(),
                ModVersion = GetModVersion(),
                UpdatedAtUtc = DateTime.UtcNow,
            };

            _statisticsBusy = true;
            _nextStatisticsPushAtUtc = DateTime.UtcNow.AddSeconds(StatisticsPushIntervalSeconds);
            Operations.Run(async () =>
            {
                try
                {
                await SendJsonAsync<StatisticsPayload, object>(
                    HttpMethod.Put,
                    "/api/galribex/milsim/statistics",
                    payload,
                    true);
                if (payload.StatisticsEpoch == Diagnostics.GameplayStatisticsModule.StatisticsEpoch) _lastStatisticsRevision = payload.Revision;
                }
                catch (Exception ex)
                {
                    _nextStatisticsPushAtUtc = DateTime.UtcNow.AddSeconds(60);
                    if (ex is CloudApiException capiEx && capiEx.Status == 409) _statisticsVerifiedUntilUtc = _nextStatisticsResetPollAtUtc = DateTime.MinValue;
                    MelonLogger.Warning("[CloudSync] Statistics push failed: " + Short(ex.Message));
                }
                finally { _statisticsBusy = false; }
            });
        }

        /// <summary>
        /// Uploads up to five pending maps per batch, oldest discovery first. It skips maps whose
        /// current package matches one the server refused, and clones them under the lock so the
        /// network loop works on private copies. MapDiscoveryDelivery receives callbacks to post
        /// the discovery with or without metadata, render and upload the overview PNG, and classify
        /// permanent errors.
        /// </summary>
        private static void UpdateMapDiscoverySync()
        {
            if (!Enabled || !IsPaired || _mapDiscoveryBusy || _authTransportFault || DateTime.UtcNow < _nextMapDiscoverySyncAtUtc) return;

            List<MapDiscoveryRecord> pending;
            lock (MapDiscoveryLock)
            {
                pending = _mapDiscoveryCache.Maps
                    .Where(m => m != null && m.SyncPending && IsUsableMapId(m.MapId))
                    .Where(m => !_rejectedMapPackages.TryGetValue(m.MapId, out var rejectedKey) || rejectedKey != MapPackageKey(m))
                    .OrderBy(m => m.FirstDiscoveredAtUtc)
                    .Take(5)
                    .Select(CloneMapDiscoveryRecord)
                    .ToList();
            }

            if (pending.Count == 0) return;

            _mapDiscoveryBusy = true;
            _nextMapDiscoverySyncAtUtc = DateTime.UtcNow.AddSeconds(MapDiscoveryRetryIntervalSeconds);
            Operations.Run(async () =>
            {
                int synced = 0;
                int transientFailures = 0;
                string currentMapId = "none";
                try
                {
                    foreach (var map in pending)
                    {
                        currentMapId = map.MapId;
                        try
                        {
                            var payload = new MapDiscoveryRequest
                            {
                                MapId = map.MapId,
                                Name = map.Name,
                                Source = map.Source,
                                ClientVersion = map.ClientVersion,
                                DiscoveredAt = map.FirstDiscoveredAtUtc,
                                Metadata = DecodeMapPackage(map.MapPackageJson),
                            };
                            var metadata = payload.Metadata;
                            var delivery = await MapDiscoveryDelivery.SendAsync(
                                metadata != null,
                                string.Equals(metadata?.CaptureStatus, "success", StringComparison.OrdinalIgnoreCase),
                                async includeMetadata =>
                                {
                                    payload.Metadata = includeMetadata ? metadata : null;
                                    await SendJsonAsync<MapDiscoveryRequest, object>(
                                        HttpMethod.Post,
                                        "/api/galribex/milsim/maps/discover",
                                        payload,
                                        true);
                                },
                                () => { return Diagnostics.MapAtlasCaptureModule.OverviewPng(metadata); },
                                async overview => {
                                    using (var image = new ByteArrayContent(overview)) {
                                    image.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                                    await SendContentAsync(HttpMethod.Put, "/api/galribex/milsim/maps/" + Uri.EscapeDataString(map.MapId) + "/overview", image); } },
                                error => { return error is CloudApiException found && IsPermanentMapRejection(found.Status); });
                            // Passes the package JSON that was uploaded. If a newer capture
                            // replaced it meanwhile, the record stays pending for the next batch.
                            MarkMapDiscoverySynced(map.MapId, map.MapPackageJson, delivery.PreviewUploaded, delivery.PreviewIssue != null);
                            if (delivery.PreviewIssue != null)
                                Diagnostics.DiagnosticLog.Warning("Maps", "upload_discovery", "MAP_DISCOVERED_WITHOUT_PREVIEW",
                                    "asset=" + map.MapId + " reason=" + delivery.PreviewIssue + " result=map_discovered retry=recapture_or_refresh_map", delivery.Error);
                            synced++;
                        }
                        catch (CloudApiException ex) when (IsPermanentMapRejection(ex.Status))
                        {
                            lock (MapDiscoveryLock) _rejectedMapPackages[map.MapId] = MapPackageKey(map);
                            Diagnostics.DiagnosticLog.Warning("Maps", "upload_discovery", "MAP_UPLOAD_REJECTED",
                                "asset=" + map.MapId + " http_status=" + ex.Status + " package_chars=" + (map.MapPackageJson ?? "").Length + " retry=when_content_changes", ex);
                        }
                        catch (Exception ex) when (ex is not CloudApiException || ((CloudApiException)ex).Status is not 401 and not 403 and not 429)
                        {
                            transientFailures++;
                            Diagnostics.DiagnosticLog.Warning("Maps", "upload_discovery", "MAP_UPLOAD_DEFERRED",
                                "asset=" + map.MapId + " retry=bounded_batch_backoff result=other_maps_continue", ex);
                        }
                    }
                    // Example: two batches in a row with a transient failure give a count of 2 and
                    // a 2 minute wait. A clean batch resets the count.
                    _mapDiscoveryFailures = transientFailures == 0 ? 0 : _mapDiscoveryFailures + 1;
                    if (transientFailures > 0)
                    {
                        _nextMapDiscoverySyncAtUtc = DateTime.UtcNow.AddMinutes(MapDiscoveryBackoffMinutes(_mapDiscoveryFailures));
                        MapRefreshStatus = "Some map uploads are waiting for a retry";
                    }
                    if (synced > 0)
                    {
                        SaveMapDiscoveryCache();
                        if (transientFailures == 0)
                            Diagnostics.DiagnosticLog.Recovered("Maps", "upload_discovery", "MAP_UPLOAD_RECOVERED", "synced=" + synced);
                    }
                }
                catch (Exception ex)
                {
                    _mapDiscoveryFailures++;
                    _nextMapDiscoverySyncAtUtc = DateTime.UtcNow.AddMinutes(MapDiscoveryBackoffMinutes(_mapDiscoveryFailures));
                    MapRefreshStatus = "Map upload failed; retry queued: " + Short(ex.Message);
                    SaveMapDiscoveryCache();
                    Diagnostics.DiagnosticLog.Warning("Maps", "upload_discovery", "MAP_UPLOAD_FAILED",
                        "asset=" + currentMapId + " attempt=" + _mapDiscoveryFailures + " retry_minutes=" + MapDiscoveryBackoffMinutes(_mapDiscoveryFailures) + " pending=" + pending.Count, ex);
                }
                finally { _mapDiscoveryBusy = false; }
            });
        }

        /// <summary>
        /// Pulls the next batch forward to now for paired, enabled clients. A batch already running
        /// is not interrupted.
        /// </summary>
        private static void QueueMapDiscoverySync(string reason)
        {
            if (!Enabled || !IsPaired) return;
            _nextMapDiscoverySyncAtUtc = DateTime.UtcNow;
            if (!string.IsNullOrWhiteSpace(reason))
                MelonLogger.Msg("[GalriBex Maps] " + reason + ".");
        }

        /// <summary>
        /// Clears the pending flag only if the record still holds the uploaded package. When the
        /// preview could not be delivered, the capture status is set to "failed", which makes the
        /// next visit to that level recapture it.
        /// </summary>
        private static void MarkMapDiscoverySynced(string mapId, string packageJson, bool previewUploaded, bool previewNeedsCapture)
        {
            lock (MapDiscoveryLock)
            {
                var record = _mapDiscoveryCache.Maps.FirstOrDefault(m =>
                    string.Equals(m.MapId, mapId, StringComparison.OrdinalIgnoreCase));
                if (record != null)
                {
                    if (!string.Equals(record.MapPackageJson, packageJson, StringComparison.Ordinal)) return;
                    record.SyncPending = false;
                    if (previewNeedsCapture) record.CaptureStatus = "failed";    // a capture recovers the preview
                    MapRefreshStatus = previewUploaded
                        ? "Map image uploaded successfully"
                        : "Map discovered; preview unavailable. Refresh Website Map to retry the image";
                    record.SyncedAtUtc = DateTime.UtcNow.ToString("O");
                }
            }
        }

        /// <summary>
        /// Called after pairing so every usable map uploads again under the new account. Clearing
        /// SyncedAtUtc also triggers the never-synced path in OnPlayableLevelReady.
        /// </summary>
        private static void MarkAllMapDiscoveriesPending()
        {
            bool changed = false;
            lock (MapDiscoveryLock)
            {
                foreach (var record in _mapDiscoveryCache.Maps)
                {
                    if (record == null || !IsUsableMapId(record.MapId)) continue;
                    record.SyncPending = true;
                    record.SyncedAtUtc = "";
                    changed = true;
                }
            }
            if (changed) SaveMapDiscoveryCache();
        }

        /// <summary>
        /// Reads discovered-maps.json through MapDiscoveryCacheStore with ParseMapDiscoveryCache as
        /// the parser. Unusable ids are dropped and ids differing only in letter case are merged,
        /// keeping the record with the latest LastSeenAtUtc. Each survivor is normalised. On a null
        /// result or an error, the in-memory cache is left as it was.
        /// </summary>
        private static void LoadMapDiscoveryCache()
        {
            lock (MapDiscoveryPersistenceLock)
            {
                try
                {
                    var milsimDir = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim");
                    Directory.CreateDirectory(milsimDir);
                    _mapDiscoveryCachePath = Path.Combine(milsimDir, "discovered-maps.json");

                    var cache = MapDiscoveryCacheStore.Load(
                        _mapDiscoveryCachePath,
                        ParseMapDiscoveryCache,
                        message => MelonLogger.Warning("[GalriBex Maps] " + message));
                    if (cache?.Maps == null) return;

                    cache.Maps = cache.Maps
                        .Where(m => m != null && IsUsableMapId(m.MapId))
                        .GroupBy(m => m.MapId, StringComparer.OrdinalIgnoreCase)
                        .Select(g => NormalizeMapDiscoveryRecord(g.OrderByDescending(m => m.LastSeenAtUtc).First()))
                        .ToList();
                    lock (MapDiscoveryLock)
                        _mapDiscoveryCache = cache;
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[GalriBex Maps] Could not read local discovered map cache: " + Short(ex.Message));
                }
            }
        }

        /// <summary>
        /// Writes a snapshot of the cache. It sets the file path itself if loading never did, and
        /// clones the records under MapDiscoveryLock so serialisation happens outside it.
        /// Serialised text is passed to the store together with a check that re-parses it as a
        /// schema-1 cache. Errors are logged, not thrown.
        /// </summary>
        private static void SaveMapDiscoveryCache()
        {
            lock (MapDiscoveryPersistenceLock)
            {
                try
                {
                    if (string.IsNullOrWhiteSpace(_mapDiscoveryCachePath))
                    {
                        var milsimDir = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim");
                        Directory.CreateDirectory(milsimDir);
                        _mapDiscoveryCachePath = Path.Combine(milsimDir, "discovered-maps.json");
                    }

                    MapDiscoveryCache snapshot;
                    lock (MapDiscoveryLock)
                    {
                        snapshot = new MapDiscoveryCache
                        {
                            SchemaVersion = 1,
                            Maps = _mapDiscoveryCache.Maps
                                .Where(m => m != null && IsUsableMapId(m.MapId))
                                .Select(CloneMapDiscoveryRecord)
                                .ToList(),
                        };
                    }

                    MapDiscoveryCacheStore.Save(
                        _mapDiscoveryCachePath,
                        JsonSerializer.Serialize(snapshot, JsonOptions),
                        json => ParseMapDiscoveryCache(json) != null);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[GalriBex Maps] Could not write local discovered map cache: " + Short(ex.Message));
                }
            }
        }

        /// <summary>
        /// Validates the raw structure before deserialising. The DTO defaults to schemaVersion 1
        /// and an empty list, so a file such as "{}" would otherwise load as a valid empty cache.
        /// Both checks throw InvalidDataException instead of returning null.
        /// </summary>
        private static MapDiscoveryCache ParseMapDiscoveryCache(string json)
        {
            using (var root = JsonDocument.Parse(json))
            {
                if (root.RootElement.ValueKind != JsonValueKind.Object ||
                    !root.RootElement.TryGetProperty("schemaVersion", out var version) ||
                    version.ValueKind != JsonValueKind.Number ||
                    !version.TryGetInt32(out int schemaVersion) || schemaVersion != 1 ||
                    !root.RootElement.TryGetProperty("maps", out var maps) ||
                    maps.ValueKind != JsonValueKind.Array)
                    throw new InvalidDataException("Unsupported or incomplete discovered-map cache");
            }
            var cache = JsonSerializer.Deserialize<MapDiscoveryCache>(json, JsonOptions);
            if (cache?.SchemaVersion != 1 || cache.Maps == null)
                throw new InvalidDataException("Unsupported or incomplete discovered-map cache");
            return cache;
        }

        /// <summary>
        /// Fills gaps left by older files. A missing capture status becomes "legacy" when there is
        /// no package and "failed" when a package exists, so that map is recaptured. A record never
        /// synced is marked pending.
        /// </summary>
        private static MapDiscoveryRecord NormalizeMapDiscoveryRecord(MapDiscoveryRecord record)
        {
            record.MapId = record.MapId?.Trim() ?? "";
            record.Name = CleanMapName(record.Name, record.MapId);
            record.Source = NormalizeMapSource(record.Source);
            if (record.FirstDiscoveredAtUtc == default)
                record.FirstDiscoveredAtUtc = DateTime.UtcNow;
            if (record.LastSeenAtUtc == default)
                record.LastSeenAtUtc = record.FirstDiscoveredAtUtc;
            record.ClientVersion = string.IsNullOrWhiteSpace(record.ClientVersion)
                ? GetModVersion()
                : record.ClientVersion.Trim();
            record.MapFingerprint = record.MapFingerprint?.Trim() ?? "";
            record.CaptureStatus = string.IsNullOrWhiteSpace(record.CaptureStatus)
                ? (string.IsNullOrWhiteSpace(record.MapPackageJson) ? "legacy" : "failed")
                : record.CaptureStatus.Trim().ToLowerInvariant();
            record.SyncPending = record.SyncPending || string.IsNullOrWhiteSpace(record.SyncedAtUtc);
            return record;
        }

        /// <summary>
        /// Field-by-field copy; all fields are strings, value types or bools. Callers can read or
        /// serialise it outside MapDiscoveryLock while the original keeps changing.
        /// </summary>
        private static MapDiscoveryRecord CloneMapDiscoveryRecord(MapDiscoveryRecord record)
        {
            return new MapDiscoveryRecord
            {
                MapId = record.MapId,
                Name = record.Name,
                Source = record.Source,
                FirstDiscoveredAtUtc = record.FirstDiscoveredAtUtc,
                LastSeenAtUtc = record.LastSeenAtUtc,
                ClientVersion = record.ClientVersion,
                SyncPending = record.SyncPending,
                SyncedAtUtc = record.SyncedAtUtc,
                MapPackageJson = record.MapPackageJson,
                MapFingerprint = record.MapFingerprint,
                CaptureStatus = record.CaptureStatus,
            };
        }

        /// <summary>
        /// A blank or unreadable package yields null, and the map is then sent without metadata.
        /// </summary>
        private static Diagnostics.MapAtlasPackage DecodeMapPackage(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            try { return JsonSerializer.Deserialize<Diagnostics.MapAtlasPackage>(json, JsonOptions); }
            catch { return null; }
        }

        /// <summary>
        /// Accepts ids of 3 to 191 characters after trimming with no control characters. "ab"
        /// fails, as does any id containing a newline.
        /// </summary>
        private static bool IsUsableMapId(string mapId)
        {
            if (string.IsNullOrWhiteSpace(mapId)) return false;
            mapId = mapId.Trim();
            if (mapId.Length < 3 || mapId.Length > 191) return false;
            return mapId.All(c => !char.IsControl(c));
        }

        /// <summary>
        /// Removes control characters and falls back to the short id when the title is blank or
        /// becomes blank. The result is cut to 120 characters.
        /// </summary>
        private static string CleanMapName(string name, string mapId)
        {
            var clean = string.IsNullOrWhiteSpace(name) ? ShortMapId(mapId) : name.Trim();
            var sb = new StringBuilder(clean.Length);
            foreach (var c in clean)
                if (!char.IsControl(c)) sb.Append(c);
            clean = sb.ToString().Trim();
            if (string.IsNullOrWhiteSpace(clean)) clean = ShortMapId(mapId);
            return clean.Length > 120 ? clean.Substring(0, 120).Trim() : clean;
        }

        /// <summary>
        /// Returns the part after the last '/' or '.', e.g. "Pack.Level.Hub" gives "Hub". A
        /// trailing separator or none at all returns the whole trimmed id, and an empty id gives
        /// "Unknown level".
        /// </summary>
        private static string ShortMapId(string mapId)
        {
            mapId = mapId?.Trim() ?? "";
            if (mapId.Length == 0) return "Unknown level";
            var slash = Math.Max(mapId.LastIndexOf('/'), mapId.LastIndexOf('.'));
            if (slash < 0 || slash >= mapId.Length - 1) return mapId;
            return mapId.Substring(slash + 1);
        }

        /// <summary>
        /// Ids with the vanilla prefix checked here count as "vanilla"; every other id is
        /// "unknown". "modded" is never produced here, though NormalizeMapSource still accepts it
        /// from stored records.
        /// </summary>
        private static string DetermineMapSource(string mapId)
        {
            if (string.IsNullOrWhiteSpace(mapId)) return "unknown";
            var id = mapId.Trim();
            if (id.StartsWith("SLZ.", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("SLZ.BONELAB", StringComparison.OrdinalIgnoreCase))
                return "vanilla";
            return "unknown";
        }

        /// <summary>
        /// Lower-cases the stored source; any value other than vanilla, modded or unknown becomes
        /// "unknown".
        /// </summary>
        private static string NormalizeMapSource(string source)
        {
            source = source?.Trim().ToLowerInvariant() ?? "";
            return source == "vanilla" || source == "modded" || source == "unknown"
                ? source
                : "unknown";
        }

        /// <summary>
        /// Counts as hosting only while a network session is active and the local player can manage
        /// the match.
        /// </summary>
        private static bool IsHostingLobby()
        {
            return FusionSync.FusionSyncModule.NetworkActive && Milsim.MilsimModule.CanManage;
        }

        /// <summary>
        /// While hosting, posts a listing heartbeat every 15 s. After hosting ends, sends a single
        /// stop request and clears _wasHosting. The host name prefers the network username over the
        /// account name, and the platform id is sent as "0" when unknown. PlayerCount adds the host
        /// to the peers, so three peers report 4.
        /// </summary>
        private static void UpdateServerHeartbeat()
        {
            if (!Enabled || !IsPaired || _heartbeatBusy) return;

            if (!IsHostingLobby())
            {
                if (!_wasHosting) return;
                _wasHosting = false;
                _heartbeatBusy = true;
                Operations.Run(async () =>
                {
                    try
                    {
                        await SendJsonAsync<ServerStopRequest, object>(
                            HttpMethod.Post,
                            "/api/galribex/milsim/server/stop",
                            new ServerStopRequest { DeviceId = DeviceId },
                            true);
                    }
                    catch (Exception ex) { MelonLogger.Warning("[CloudSync] Server delist failed: " + Short(ex.Message)); }
                    finally { _heartbeatBusy = false; }
                });
                return;
            }
            if (DateTime.UtcNow < _nextHeartbeatAtUtc) return;

            _wasHosting = true;
            _nextHeartbeatAtUtc = DateTime.UtcNow.AddSeconds(HeartbeatIntervalSeconds);
            var hostName = AccountName;
            ulong hostPlatformId = 0;
            if (FusionSync.FusionSyncCompat.TryGetLocalIdentity(out var identity))
            {
                hostPlatformId = identity.PlatformId;
                if (!string.IsNullOrWhiteSpace(identity.Username)) hostName = identity.Username;
            }
            FusionSync.FusionSyncCompat.TryGetServerCode(out var joinCode);
            FusionSync.FusionSyncCompat.TryGetLobbyName(out var lobbyName);
            var heartbeat = new ServerHeartbeatRequest
            {
                SchemaVersion = Admin.AccessControlModule.UsesLegacySteamAccess ? 2 : 3,
                DeviceId = DeviceId,
                HostPlatformId = hostPlatformId.ToString(CultureInfo.InvariantCulture),
                ServerName = Safe(lobbyName, "Unnamed Fusion lobby"),
                HostName = Safe(hostName, "GalriBex host"),
                LevelName = Milsim.MilsimModule.CurrentSceneName,
                PlayerCount = FusionSync.FusionSyncModule.Peers.Count + 1,
                GameStatus = Milsim.MilsimModule.SessionActive ? "running" : "lobby",
                JoinCode = joinCode ?? "",
                ModVersion = GetModVersion(),
                Factions = Milsim.MilsimFactions.ActiveTeams
                    .Select(team => Milsim.MilsimFactions.GetDisplayName(team)).ToList(),
            };
            _heartbeatBusy = true;
            Operations.Run(async () =>
            {
                try
                {
                    await SendJsonAsync<ServerHeartbeatRequest, object>(
                        HttpMethod.Post,
                        "/api/galribex/milsim/server/heartbeat",
                        heartbeat,
                        true);
                }
                catch (Exception ex) { MelonLogger.Warning("[CloudSync] Server heartbeat failed: " + Short(ex.Message)); }
                finally { _heartbeatBusy = false; }
            });
        }

        /// <summary>
        /// Retries the owed join outcome every 5 s (a third of the poll interval). A new claim is
        /// polled every 15 s only while no claim, dispatch or outcome is outstanding and the game
        /// is not already in a network session.
        /// </summary>
        private static void UpdateJoinRequestPoll()
        {
            // A dispatch failure or lost acknowledgement may happen long after
            // the claim. Keep the exact account-owner token trying, but do not
            // double-dispatch: the server's 409 distinguishes settled claims.
            if (Enabled && IsPaired && _joinResolution != null && !_joinAckBusy && DateTime.UtcNow >= _nextJoinAckAt)
                AcknowledgeJoinRequest(_joinResolution);

            if (!Enabled ||
                !IsPaired ||
                _joinPollBusy ||
                _pendingJoin != null ||
                _joinDispatchBusy ||
                _joinResolution != null) return;
            if (FusionSync.FusionSyncModule.NetworkActive) return;
            if (DateTime.UtcNow < _nextJoinPollAtUtc) return;

            _nextJoinPollAtUtc = DateTime.UtcNow.AddSeconds(JoinPollIntervalSeconds);
            _joinPollBusy = true;
            Operations.Run(async () =>
            {
                try
                {
                    var pending = await SendJsonAsync<object, PendingJoinRequest>(
                        HttpMethod.Post,
                        "/api/galribex/milsim/join_request/claim",
                        null,
                        true);
                    if (pending != null && pending.Pending && !string.IsNullOrWhiteSpace(pending.JoinCode))
                    {
                        _pendingJoin = pending;
                        _lastStatus = "Website join request: " + Safe(pending.ServerName, "a milsim server");
                    }
                }
                catch (Exception ex) { MelonLogger.Warning("[CloudSync] Join request poll failed: " + Short(ex.Message)); }
                finally { _joinPollBusy = false; }
            });
        }

        /// <summary>
        /// Confirms the claim with the dispatch endpoint before joining by code. It then records
        /// "accepted" or "dispatch_failed" and acknowledges it. Returning true only means the check
        /// started; result holds progress text. If the dispatch call throws, the claim is dropped
        /// and no join is attempted.
        /// </summary>
        internal static bool AcceptPendingJoin(out string result)
        {
            var pending = _pendingJoin; if (pending == null || _joinDispatchBusy || _joinResolution != null) { result = "No available website join request"; return false; }
            _joinDispatchBusy = true; result = "Checking website join claim...";
            Operations.Run(async () =>
            {
                try
                {
                    await SendJsonAsync<object, object>(HttpMethod.Post, "/api/galribex/milsim/join_request/dispatch", new { requestId = pending.RequestId, claimToken = pending.ClaimToken }, true);
                    var ok = FusionSync.FusionSyncCompat.TryJoinServerByCode(pending.JoinCode);
                    _pendingJoin = null;
                    _joinResolution = new JoinAckRequest { RequestId = pending.RequestId, ClaimToken = pending.ClaimToken, Resolution = ok ? "accepted" : "dispatch_failed" };
                    _lastStatus = ok ? "Joining " + Safe(pending.ServerName, "the server") : "Join dispatch failed; website will receive the result";
                    AcknowledgeJoinRequest(_joinResolution);
                }
                catch (Exception ex) { _pendingJoin = null; _lastStatus = "Join claim failed: " + Short(ex.Message); }
                finally { _joinDispatchBusy = false; }
            });
            return true;
        }

        /// <summary>
        /// Records "declined" with the claim token and acknowledges it. The outcome is kept and
        /// retried by UpdateJoinRequestPoll until the server confirms it.
        /// </summary>
        internal static void DismissPendingJoin()
        {
            if (_pendingJoin == null || _joinDispatchBusy || _joinResolution != null) return;
            // The browser claim becomes expired. Acknowledging just the visible
            // request id could not stop redispatch if the acknowledgement races.
            _joinResolution = new JoinAckRequest { RequestId = _pendingJoin.RequestId, ClaimToken = _pendingJoin.ClaimToken, Resolution = "declined" };
            _pendingJoin = null;
            AcknowledgeJoinRequest(_joinResolution);
        }

        /// <summary>
        /// Loads public listings without authentication and keeps at most 16 servers that have a
        /// join code; null entries are skipped.
        /// </summary>
        internal static void RequestServerList()
        {
            if (!Enabled) { _serverListStatus = "Website sync is disabled"; return; }
            if (_serverListBusy) return;
            _serverListBusy = true;
            _serverListStatus = "Loading GalriBex servers...";

            Operations.Run(async () =>
            {
                try
                {
                    var response = await SendJsonAsync<object, CloudServerListResponse>(
                        HttpMethod.Get,
                        "/api/galribex/milsim/servers",
                        null,
                        false);
                    _serverListing = (response?.Servers ?? new List<CloudServerInfo>())
                        .Where(server => server != null)
                        .Where(server => !string.IsNullOrWhiteSpace(server.JoinCode))
                        .Take(16)
                        .ToList();

                    _serverListStatus = _serverListing.Count == 0
                        ? "No joinable GalriBex servers online"
                        : _serverListing.Count + " joinable server(s) online";
                }
                catch (Exception ex)
                {
                    _serverListStatus = "Server browser failed: " + Short(ex.Message);
                    MelonLogger.Warning("[CloudSync] Server browser failed: " + Short(ex.Message));
                }
                finally
                {
                    _serverListBusy = false;
                }
            });
        }

        /// <summary>
        /// Joins by code directly through the network layer, with no website request. It fails when
        /// the entry has no code or the join-by-code call reports failure.
        /// </summary>
        internal static bool JoinListedServer(CloudServerInfo server, out string result)
        {
            if (server == null || string.IsNullOrWhiteSpace(server.JoinCode))
            {
                result = "This server has no usable Fusion join code";
                return false;
            }

            if (!FusionSync.FusionSyncCompat.TryJoinServerByCode(server.JoinCode))
            {
                result = "Joining failed - this LabFusion build can't join by code";
                return false;
            }

            result = "Joining " + Safe(server.ServerName, "the server") + "...";
            return true;
        }

        /// <summary>
        /// Sends one outcome and blocks further retries for 5 s. On success it clears
        /// _joinResolution only if it is still the same object, so a newer outcome recorded
        /// meanwhile survives. A 409 means the server dropped the claim, so it is forgotten. Other
        /// errors keep it for retry.
        /// </summary>
        private static void AcknowledgeJoinRequest(JoinAckRequest resolution)
        {
            if (_joinAckBusy) return;
            _joinAckBusy = true;
            _nextJoinAckAt = DateTime.UtcNow.AddSeconds(JoinPollIntervalSeconds / 3.0);
            Operations.Run(async () =>
            {
            try
            {
                await SendJsonAsync<JoinAckRequest, object>(
                    HttpMethod.Post,
                    "/api/galribex/milsim/join_request/resolve",
                    resolution,
                    true);
                // Only clear the exact acknowledgement that reached the server.
                if (ReferenceEquals(_joinResolution, resolution)) _joinResolution = null;
            }
            catch (CloudApiException ex) when (ex.Status == 409)
            {
                // The server no longer has this claim: stop retaining it.
                _joinResolution = null;
                _lastStatus = "Website join claim changed; join will not be dispatched again";
            }
            catch (Exception)
            {
                _lastStatus = "Join outcome waiting for website acknowledgement; retrying";
            }
            finally { _joinAckBusy = false; }
            });
        }

        /// <summary>
        /// Refreshes the base pack unless told not to, then lists the account's packs. Each listed
        /// pack is downloaded in the same operation. The status line gains the number refreshed and
        /// the cumulative failure count.
        /// </summary>
        internal static void RequestPackList(bool refreshBase = true)
        {
            if (refreshBase) RequestBasePackRefresh();
            if (!Enabled || !IsPaired) { _packListStatus = "Pair this game to browse website packs"; return; }
            if (_packBusy) return;
            _packBusy = true;
            _packListStatus = "Loading website packs...";

            Operations.Run(async () =>
            {
                try
                {
                    var response = await SendJsonAsync<object, CloudPackListResponse>(
                        HttpMethod.Get,
                        "/api/galribex/milsim/packs",
                        null,
                        true);

                    _packListing = (response?.Packs ?? new List<CloudPackInfo>())
                        .Where(p => p != null && (p.Id > 0 || !string.IsNullOrWhiteSpace(p.Slug)))
                        .ToList();

                    _packListStatus = _packListing.Count == 0
                        ? "No subscribed website packs yet"
                        : _packListing.Count + " website pack(s) available";

                    var refreshed = await RefreshInstalledWebsitePacksAsync(_packListing);
                    if (refreshed > 0)
                        _packListStatus += " | downloaded/refreshed " + refreshed;
                    if (_packRefreshFailures > 0)
                        _packListStatus += " | " + _packRefreshFailures + " failed; retry on refresh";
                    MelonLogger.Msg("[CloudSync] Pack refresh complete | listed "
                        + _packListing.Count + " | refreshed " + refreshed + " | failed " + _packRefreshFailures);
                }
                catch (Exception ex)
                {
                    _packListStatus = "Pack list failed: " + Short(ex.Message);
                    Diagnostics.DiagnosticLog.Warning("CloudSync", "packs.refresh", "PACK_REFRESH_FAILED", "retry=next_refresh", ex);
                }
                finally
                {
                    _packBusy = false;
                }
            });
        }

        /// <summary>
        /// Every five minutes for paired clients. The base pack is skipped here because it runs on
        /// its own timer.
        /// </summary>
        private static void UpdatePackAutoRefresh()
        {
            if (!Enabled || !IsPaired || _packBusy) return;
            if (DateTime.UtcNow < _nextPackAutoRefreshAtUtc) return;
            _nextPackAutoRefreshAtUtc = DateTime.UtcNow.AddSeconds(PackAutoRefreshIntervalSeconds);
            RequestPackList(false);
        }

        /// <summary>
        /// Runs for unpaired clients too; the next time is set inside RequestBasePackRefresh only
        /// when a refresh starts.
        /// </summary>
        private static void UpdateBasePackAutoRefresh()
        {
            if (!Enabled || _basePackBusy || DateTime.UtcNow < _nextBasePackAutoRefreshAtUtc) return;
            RequestBasePackRefresh();
        }

        /// <summary>
        /// Downloads every listed pack by id, or by slug when the id is missing, and passes it to
        /// SaveDownloadedWebsitePack; the returned bool decides the count. A local match by id,
        /// slug or display name is used only to skip the system base pack. Errors increment
        /// _packRefreshFailures and move on. Only the first eight failures are logged, counted
        /// across all runs.
        /// </summary>
        private static async System.Threading.Tasks.Task<int> RefreshInstalledWebsitePacksAsync(
            IReadOnlyList<CloudPackInfo> packs)
        {
            int refreshed = 0;
            foreach (var pack in packs ?? new List<CloudPackInfo>())
            {
                if (pack.Id <= 0 && string.IsNullOrWhiteSpace(pack.Slug)) continue;

                var displayName = string.IsNullOrWhiteSpace(pack.DisplayName)
                    ? pack.Slug
                    : pack.DisplayName;
                var local = Milsim.MilsimLoadouts.PackChoices.FirstOrDefault(choice =>
                    (pack.Id > 0 && choice.PackId == pack.Id) ||
                    (!string.IsNullOrWhiteSpace(pack.Slug) &&
                     string.Equals(choice.Slug, pack.Slug, StringComparison.OrdinalIgnoreCase)) ||
                    string.Equals(choice.DisplayName, displayName, StringComparison.OrdinalIgnoreCase));

                if (local != null && local.Id == Milsim.MilsimLoadouts.SystemBasePackId) continue;

                try
                {
                    var rawPack = await GetRawAsync(pack.Id > 0
                        ? "/api/galribex/milsim/packs?id=" + pack.Id.ToString(CultureInfo.InvariantCulture)
                        : "/api/galribex/milsim/packs?slug=" + Uri.EscapeDataString(pack.Slug));

                    if (Milsim.MilsimLoadouts.SaveDownloadedWebsitePack(
                            pack.Id,
                            pack.Slug,
                            displayName,
                            pack.OwnerName,
                            pack.Revision,
                            pack.Mine,
                            pack.Subscribed,
                            pack.FactionCount,
                            pack.LoadoutCount,
                            pack.UpdatedAtUtc,
                            rawPack,
                            out _))
                        refreshed++;
                }
                catch (Exception ex)
                {
                    _packRefreshFailures++;
                    if (_packRefreshFailures > 8) continue;
                    Diagnostics.DiagnosticLog.Warning("CloudSync", "packs.refresh_installed", "PACK_ITEM_REFRESH_FAILED", "retry=next_refresh", ex);
                    continue;
                }
            }
            return refreshed;
        }

        /// <summary>
        /// Reads summary fields from a pack JSON. The id falls back from "packId" to "id", and the
        /// display name from "displayName" to "name". The loadout count is the length of
        /// loadouts.presets, and the faction count is the number of properties in
        /// loadouts.factionRegistry.pool. A non-object root leaves every output at its default;
        /// malformed JSON throws.
        /// </summary>
        private static void ExtractPackSummary(
            string json,
            out long packId,
            out string slug,
            out string displayName,
            out string ownerName,
            out long revision,
            out int factionCount,
            out int loadoutCount,
            out string updatedAtUtc)
        {
            packId = 0;
            slug = "";
            displayName = "";
            ownerName = "";
            revision = 0;
            factionCount = 0;
            loadoutCount = 0;
            updatedAtUtc = "";
            using (var document = JsonDocument.Parse(json))
            {
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return;

                packId = TryGetInt64(root, "packId");
                if (packId <= 0) packId = TryGetInt64(root, "id");
                slug = TryGetString(root, "slug");
                displayName = TryGetString(root, "displayName");
                if (string.IsNullOrWhiteSpace(displayName)) displayName = TryGetString(root, "name");
                ownerName = TryGetString(root, "ownerName");
                revision = TryGetInt64(root, "revision");
                updatedAtUtc = TryGetString(root, "updatedAtUtc");

                if (root.TryGetProperty("loadouts", out var loadouts) && loadouts.ValueKind == JsonValueKind.Object)
                {
                    if (loadouts.TryGetProperty("presets", out var presets) && presets.ValueKind == JsonValueKind.Array)
                        loadoutCount = presets.GetArrayLength();
                    if (loadouts.TryGetProperty("factionRegistry", out var registry) &&
                        registry.ValueKind == JsonValueKind.Object &&
                        registry.TryGetProperty("pool", out var pool) &&
                        pool.ValueKind == JsonValueKind.Object)
                        factionCount = pool.EnumerateObject().Count();
                }
            }
        }

        private static string TryGetString(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return "";
            return value.GetString() ?? "";
        }

        /// <summary>
        /// Accepts an integer number or a numeric string. "42" gives 42, while "4.2", true or a
        /// missing property give 0.
        /// </summary>
        private static long TryGetInt64(JsonElement root, string name)
        {
            if (!root.TryGetProperty(name, out var value)) return 0;
            if (value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out long number)) return number;
            if (value.ValueKind == JsonValueKind.String &&
                long.TryParse(value.GetString(), NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return number;
            return 0;
        }

        private static string NormalizePackKey(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return new string(value.Trim()
                .Where(c => char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_')
                .Select(char.ToLowerInvariant)
                .ToArray()).Trim();
        }

        /// <summary>
        /// Downloads one pack from the browser. When the slug is in the current listing, its id is
        /// used and its metadata is saved with it as a website pack. Otherwise the pack is saved
        /// plainly under the given display name, or the slug when that is blank.
        /// </summary>
        internal static void DownloadPack(string slug, string displayName)
        {
            if (!Enabled || !IsPaired || _packBusy || string.IsNullOrWhiteSpace(slug)) return;
            _packBusy = true;
            _packListStatus = "Downloading " + displayName + "...";

            Operations.Run(async () =>
            {
                try
                {
                    var info = _packListing.FirstOrDefault(p =>
                        string.Equals(p.Slug, slug, StringComparison.OrdinalIgnoreCase));

                    var path = info != null && info.Id > 0
                        ? "/api/galribex/milsim/packs?id=" + info.Id.ToString(CultureInfo.InvariantCulture)
                        : "/api/galribex/milsim/packs?slug=" + Uri.EscapeDataString(slug);

                    var rawPack = await GetRawAsync(path);

                    string message;
                    var displayNameForSave = string.IsNullOrWhiteSpace(displayName) ? slug : displayName;
                    var saved = info != null
                        ? Milsim.MilsimLoadouts.SaveDownloadedWebsitePack(
                            info.Id,
                            info.Slug,
                            displayNameForSave,
                            info.OwnerName,
                            info.Revision,
                            info.Mine,
                            info.Subscribed,
                            info.FactionCount,
                            info.LoadoutCount,
                            info.UpdatedAtUtc,
                            rawPack,
                            out message)
                        : Milsim.MilsimLoadouts.SaveDownloadedPack(
                            displayNameForSave,
                            rawPack,
                            out message);
                    _packListStatus = saved ? message + " - choose it under LOADOUT PACK" : message;
                }
                catch (Exception ex)
                {
                    _packListStatus = "Pack download failed: " + Short(ex.Message);
                }
                finally
                {
                    _packBusy = false;
                }
            });
        }

        /// <summary>
        /// Handles a 401 or 403 from an authenticated call. A missing-token reply marks a transport
        /// fault and keeps the pairing. Any other rejection is passed to CloudErrorPolicy, and only
        /// when it says so does Unpair run. It is reached from async bodies and from
        /// DrainUpdateAuthRejections.
        /// </summary>
        private static void DropPairingIfRejected(HttpResponseMessage response, string body)
        {
            // The mod only talks to galribex's /api/galribex/milsim endpoints, all of which
            // carry the device token, so any auth failure here means the pairing itself is dead.
            if (!IsPaired) return;
            if (response.StatusCode != HttpStatusCode.Unauthorized &&
                response.StatusCode != HttpStatusCode.Forbidden)
                return;

            // A rejection whose own body exposes the token reaching the server is a transport
            // fault (CGIPassAuth off), not a revoked pairing. Keep the pairing and queue the
            // next recovery check.
            var code = CloudErrorPolicy.Code(body);
            if (code == "AUTH_TOKEN_MISSING" || (!string.IsNullOrEmpty(body) &&
                body.IndexOf("missing device token", StringComparison.OrdinalIgnoreCase) >= 0))
            {
                _authTransportFault = true;
                // The first recovery probe waits the full five minutes; later ones follow the
                // interval set by UpdateAuthenticationRecovery.
                _nextAuthRecoveryAtUtc = DateTime.UtcNow.AddMinutes(AuthRecoveryIntervalMinutes);
                if (!_reportedMissingTokenTransport)
                {
                    _reportedMissingTokenTransport = true;
                    _lastStatus = "Website sign-in transport failed; retrying every 5 minutes";
                    Diagnostics.DiagnosticsTelemetry.Event("cloudsync", "auth_header_stripped", "warning",
                        "Server reported a missing device token although one was sent");
                    MelonLogger.Warning("[CloudSync] The server says the device token is missing, but the " +
                        "mod did send it. The Authorization header is being stripped before it reaches the " +
                        "site - on Apache/CGI this needs 'CGIPassAuth On', or an .htaccess rule forwarding " +
                        "Authorization to PHP. The pairing and queued changes have been kept. Background " +
                        "cloud traffic is paused and will retry once every five minutes; re-pairing will not " +
                        "help until the server is fixed.");
                }
                return;
            }
            // A 403 is a permission/credential failure (e.g. credential quota), not necessarily a
            // dead pairing; the error policy decides whether the pairing is cleared.
            if (!CloudErrorPolicy.ClearsPairing((int)response.StatusCode, code)) return;

            Unpair();
            _reportedMissingTokenTransport = false;
            // Replaces Unpair's own status, so the player sees why the pairing vanished.
            _lastStatus = "Sign-in expired - open Cloud Sync and pair this device again";
            Diagnostics.DiagnosticLog.Warning(
                "Access",
                "authenticate",
                "ACCESS_PAIRING_REVOKED",
                "http_status=" + (int)response.StatusCode + " action=pairing_cleared recovery=pair_again",
                null);
        }

        /// <summary>
        /// Adds the token as a Bearer Authorization header and also as X-Device-Token. Unpaired
        /// requests carry neither.
        /// </summary>
        internal static void ApplyDeviceAuth(HttpRequestMessage request)
        {
            if (!IsPaired) return;
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", DeviceToken);
            // Both channels carry the same token.
            request.Headers.TryAddWithoutValidation("X-Device-Token", DeviceToken);
        }

        /// <summary>
        /// Snapshot taken before an update-manifest request, so a later rejection can be matched to
        /// the URL, token and generation it was sent with.
        /// </summary>
        internal static UpdateRequestContext CaptureUpdateRequestContext()
        {
            return new UpdateRequestContext(ServiceUrl, DeviceToken, Operations.Generation);
        }

        /// <summary>
        /// True only while the operation generation, token and trimmed service URL all equal the
        /// captured ones; a changed pairing or any invalidation makes the context stale.
        /// </summary>
        internal static bool IsCurrentUpdateContext(UpdateRequestContext context)
        {
            return context != null &&
                context.Generation == Operations.Generation &&
                string.Equals(context.Token, DeviceToken ?? "", StringComparison.Ordinal) &&
                string.Equals(context.Root, (ServiceUrl ?? DefaultServiceUrl).TrimEnd('/'), StringComparison.Ordinal);
        }

        /// <summary>
        /// May be called off the game loop, so it only enqueues. Stale contexts are dropped, at
        /// most 8 rejections wait, and bodies over 64 KiB are replaced by an empty string.
        /// </summary>
        internal static void HandleUpdateAuthRejected(HttpResponseMessage response, string body, UpdateRequestContext context)
        {
            if (context == null || !context.IsCurrent || UpdateAuthRejections.Count >= 8) return;
            UpdateAuthRejections.Enqueue((context, (int)response.StatusCode, body != null && body.Length <= 65536 ? body : ""));
        }

        /// <summary>
        /// Runs on the game loop inside PumpOperations. It rebuilds a response carrying only the
        /// status for DropPairingIfRejected. Even when the pairing survives, the manifest cache and
        /// lease are cleared and the lease poll is made due at once.
        /// </summary>
        private static void DrainUpdateAuthRejections()
        {
            while (UpdateAuthRejections.TryDequeue(out var item))
            {
                if (!item.context.IsCurrent) continue;
                using (var response = new HttpResponseMessage((HttpStatusCode)item.status))
                    DropPairingIfRejected(response, item.body);
                UpdateManifestClient.Invalidate();
                AccessControlModule.ClearLease("Update authentication rejected; refreshing pairing state");
                _nextAccessLeasePollAtUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// BitConverter emits uppercase hex with dashes, which are stripped. The result is the
        /// first 16 characters, i.e. 64 bits of the hash.
        /// </summary>
        private static string ShortSha256Hex(string value)
        {
            using (var hash = SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(Encoding.UTF8.GetBytes(value ?? ""))).Replace("-", "").Substring(0, 16);
        }

        /// <summary>
        /// Any authenticated success ends a transport fault. Without a fault it does nothing, so
        /// the log and telemetry appear once per recovery.
        /// </summary>
        private static void MarkAuthenticatedRequestSucceeded()
        {
            if (!_authTransportFault) return;
            _authTransportFault = false;
            _reportedMissingTokenTransport = false;
            _nextAuthRecoveryAtUtc = DateTime.MinValue;
            Diagnostics.DiagnosticsTelemetry.Event("cloudsync", "auth_transport_recovered", "info",
                "Authenticated website request succeeded; background cloud traffic resumed");
            MelonLogger.Msg("[CloudSync] Website authentication recovered; automatic cloud traffic resumed.");
        }

        /// <summary>
        /// Silent reset used when the pairing itself changes; unlike
        /// MarkAuthenticatedRequestSucceeded it logs nothing and also clears the probe busy flag.
        /// </summary>
        private static void ResetAuthenticationFault()
        {
            _authTransportFault = false; _authRecoveryBusy = false;
            _reportedMissingTokenTransport = false; _nextAuthRecoveryAtUtc = DateTime.MinValue;
        }

        internal static bool AccessReleaseBusy
        {
            get { return _accessReleaseBusy; }
        }

        /// <summary>
        /// Posts an empty JSON object to the release endpoint. The returned access list goes
        /// through the same pending-list path as polls. A failure is prefixed "Release publish
        /// failed:" so DrainAccessResult shows it as is, not as a list fetch error.
        /// </summary>
        internal static void RequestAccessRelease()
        {
            if (_accessReleaseBusy)
            {
                AccessStatus = "Release publish already running";
                return;
            }

            if (!Enabled)
            {
                AccessStatus = "Release publish blocked: cloud sync disabled";
                return;
            }

            if (!IsPaired)
            {
                AccessStatus = "Release publish blocked: pair this device first";
                return;
            }

            _accessReleaseBusy = true;
            AccessStatus = "Publishing public GalriBex release...";

            Operations.Run(async () =>
            {
                try
                {
                    var list = await SendJsonAsync<object, AccessControlModule.AccessList>(
                        HttpMethod.Post,
                        AccessReleasePath,
                        new object(),
                        true);

                    lock (AccessResultLock)
                    {
                        _pendingAccessList = list;
                        _pendingAccessError = null;
                    }
                }
                catch (Exception ex)
                {
                    lock (AccessResultLock)
                    {
                        _pendingAccessList = null;
                        _pendingAccessError = "Release publish failed: " + ex.Message;
                    }
                }
                finally
                {
                    _accessReleaseBusy = false;
                }
            });
        }

        /// <summary>
        /// Makes sure a local base pack exists before asking the server, so a cached copy is
        /// available offline. It then downloads the latest base pack without authentication. The
        /// five-minute timer is set before the request, so a failure also waits five minutes. The
        /// pack status line is touched only when unpaired or when no website listing is on screen.
        /// </summary>
        internal static void RequestBasePackRefresh()
        {
            // Locked/saved-off clients must not download, save, or select
            // optional GalriBex content. Keep the clock/status stable.
            if (AccessControlModule.LocalBlocked || !Enabled || _basePackBusy) return;
            Milsim.MilsimLoadouts.EnsureSystemBasePackInstalled();
            _nextBasePackAutoRefreshAtUtc = DateTime.UtcNow.AddSeconds(PackAutoRefreshIntervalSeconds);
            _basePackBusy = true;

            Operations.Run(async () =>
            {
                try
                {
                    var basePackJson = await GetUnauthenticatedRawAsync("/api/galribex/milsim/base-pack");
                    ExtractPackSummary(
                        basePackJson,
                        out long remoteBasePackId,
                        out string remoteBaseSlug,
                        out string remoteBaseDisplayName,
                        out string remoteBaseOwnerName,
                        out long remoteBaseRevision,
                        out int remoteBaseFactionCount,
                        out int remoteBaseLoadoutCount,
                        out string remoteBaseUpdatedAtUtc);
                    if (Milsim.MilsimLoadouts.SaveDownloadedSystemBasePack(
                        remoteBasePackId,
                        remoteBaseSlug,
                        remoteBaseOwnerName,
                        remoteBaseRevision,
                        remoteBaseFactionCount,
                        remoteBaseLoadoutCount,
                        remoteBaseUpdatedAtUtc,
                        basePackJson,
                        out string saveMessage))
                    {
                        if (!IsPaired || (!_packBusy && _packListing.Count == 0))
                            _packListStatus = string.IsNullOrWhiteSpace(remoteBaseDisplayName)
                                ? saveMessage
                                : remoteBaseDisplayName + ": " + saveMessage;
                    }
                }
                catch (Exception ex)
                {
                    if (!IsPaired || (!_packBusy && _packListing.Count == 0))
                        _packListStatus = "GalriBex Base offline; cached Base remains available (" + Short(ex.Message) + ")";
                    Diagnostics.DiagnosticLog.Warning("CloudSync", "packs.refresh_base", "BASE_PACK_REFRESH_FAILED", "retry=next_refresh", ex);
                }
                finally
                {
                    _basePackBusy = false;
                }
            });
        }

        /// <summary>
        /// Fetches the public access list every five minutes, or every 30 s while locked; an
        /// earlier schedule is pulled in to 30 s as soon as a lock appears. The next time is set
        /// before sending, so a slow request does not start a second one. DrainAccessResult applies
        /// the outcome.
        /// </summary>
        private static void UpdateAccessPoll()
        {
            // Keep the access heartbeat alive while locked so a changed
            // access result can be recognized quickly.
            if (AccessControlModule.LocalBlocked &&
                _nextAccessPollAtUtc > DateTime.UtcNow.AddSeconds(LockedAccessPollSeconds))
                _nextAccessPollAtUtc = DateTime.UtcNow.AddSeconds(LockedAccessPollSeconds);
            if (_accessBusy || DateTime.UtcNow < _nextAccessPollAtUtc) return;

            _accessBusy = true;
            _nextAccessPollAtUtc = AccessControlModule.LocalBlocked
                ? DateTime.UtcNow.AddSeconds(LockedAccessPollSeconds)
                : DateTime.UtcNow.AddMinutes(AccessPollIntervalMinutes);

            Operations.Run(async () =>
            {
                try
                {
                    // List availability is independent of credentials and must
                    // remain anonymous. Signed account intent is fetched below.
                    Diagnostics.DiagnosticLog.Trace(
                        "Access", "fetch_list", "ACCESS_LIST_REQUEST", "timeout_seconds=12");
                    var list = JsonSerializer.Deserialize<AccessControlModule.AccessList>(
                        await GetUnauthenticatedRawAsync(AccessPath),
                        JsonOptions);

                    if (list == null)
                        throw new JsonException("Access list was empty");

                    lock (AccessResultLock)
                    {
                        _pendingAccessList = list;
                        _pendingAccessError = null;
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.DiagnosticLog.Warning("Access", "fetch_list",
                        ex is OperationCanceledException ? "ACCESS_LIST_TIMEOUT" : "ACCESS_LIST_REQUEST_FAILED",
                        "retained_previous_state=true retry_seconds=30", ex);
                    lock (AccessResultLock)
                    {
                        _pendingAccessList = null;
                        _pendingAccessError = ex.Message;
                    }
                }
                finally
                {
                    _accessBusy = false;
                }
            });
        }

        /// <summary>
        /// Requests a signed lease for the paired account every 10 minutes, or every 30 s while
        /// locked. Unpaired clients get an explanatory unavailable status every 30 s with no
        /// request. Results are tagged with the auth identity and device id captured here, so
        /// DrainAccessResult ignores them if the pairing changed.
        /// </summary>
        private static void UpdateAccessLeasePoll()
        {
            if (AccessControlModule.LocalBlocked &&
                _nextAccessLeasePollAtUtc > DateTime.UtcNow.AddSeconds(LockedAccessPollSeconds))
                _nextAccessLeasePollAtUtc = DateTime.UtcNow.AddSeconds(LockedAccessPollSeconds);
            if (_accessLeaseBusy || DateTime.UtcNow < _nextAccessLeasePollAtUtc) return;
            var early = string.Equals(AccessControlModule.ReleaseStage, "early_access", StringComparison.Ordinal);
            // The lease is account/entitlement state; an unpaired device never gets one.
            if (!IsPaired)
            {
                AccessControlModule.NoteLeaseUnavailable(early
                    ? "GalriBex is in Patreon Early Access. Pair this device and link Premium, or wait for the public release."
                    : "GalriBex is private. Pair this device and ask an admin to whitelist your account on galribex.org.");
                _nextAccessLeasePollAtUtc = DateTime.UtcNow.AddSeconds(LockedAccessPollSeconds);
                return;
            }

            ulong platformId;
            // A platform id of 0 means it is unknown and is sent as an empty string.
            AccessControlModule.TryGetLocalPlatformId(out platformId);
            _accessLeaseBusy = true;
            _nextAccessLeasePollAtUtc = AccessControlModule.LocalBlocked
                ? DateTime.UtcNow.AddSeconds(LockedAccessPollSeconds)
                : DateTime.UtcNow.AddMinutes(AccessLeaseRefreshMinutes);
            var modVersion = GetModVersion();
            var buildHash = GetAssemblyHash();
            var leaseIdentity = UpdateAuthIdentity + "|" + DeviceId;

            Operations.Run(async () =>
            {
                try
                {
                    Diagnostics.DiagnosticLog.Trace("Access", "fetch_lease", "ACCESS_LEASE_REQUEST", "paired=true identity_known=" + (platformId != 0) + " timeout_seconds=12");
                    var lease = await SendJsonAsync<AccessLeaseRequest, AccessControlModule.AccessLease>(
                        HttpMethod.Post,
                        AccessLeasePath,
                        new AccessLeaseRequest
                        {
                            SchemaVersion = 3,
                            PlatformId = platformId == 0 ? "" : platformId.ToString(CultureInfo.InvariantCulture),
                            ModVersion = modVersion,
                            BuildHash = buildHash,
                        },
                        true);

                    if (lease == null)
                        throw new JsonException("Access lease was empty");

                    lock (AccessResultLock)
                    {
                        _pendingAccessLease = lease;
                        _pendingAccessLeaseIdentity = leaseIdentity;
                        _pendingAccessLeaseError = null;
                    }
                }
                catch (Exception ex)
                {
                    Diagnostics.DiagnosticLog.Warning("Access", "fetch_lease", ex is OperationCanceledException ? "ACCESS_LEASE_TIMEOUT" : "ACCESS_LEASE_REQUEST_FAILED", "retained_previous_state=true retry_seconds=" + AccessLeaseRetrySeconds, ex);
                    lock (AccessResultLock)
                    {
                        _pendingAccessLease = null;
                        _pendingAccessLeaseIdentity = leaseIdentity;
                        _pendingAccessLeaseError = ex.Message;
                    }
                }
                finally
                {
                    _accessLeaseBusy = false;
                }
            });
        }

        internal static void ClearPresenceProofContext()
        {
            _presenceChallenge = _presenceHostId = "";
            _nextPresenceProofAtUtc = DateTime.MinValue;
        }

        /// <summary>
        /// A proof counts only while paired, for the exact stored challenge and host, and only if
        /// the install module confirms that host is the current proof host.
        /// </summary>
        internal static bool IsCurrentPresenceProof(string challenge, string hostId)
        {
            return IsPaired && !string.IsNullOrEmpty(challenge) && challenge == _presenceChallenge &&
                hostId == _presenceHostId && FusionSync.GalriBexInstallModule.IsCurrentAccountProofHost(hostId);
        }

        /// <summary>
        /// Accepts a valid challenge token and parseable host id. A repeat of the current pair is
        /// ignored; a new pair zeroes the timer so the next pump requests a lease for it.
        /// </summary>
        internal static void RequestPresenceProof(string challenge, string hostId)
        {
            if (!FusionSync.GalriBexPresenceLedger.ValidToken(challenge) ||
                !AccessControlModule.TryParsePlatformId(hostId, out _)) return;
            if (challenge == _presenceChallenge && hostId == _presenceHostId) return;
            _presenceChallenge = challenge; _presenceHostId = hostId;
            _nextPresenceProofAtUtc = DateTime.MinValue;
        }

        /// <summary>
        /// Requests a presence lease for the current challenge when due. The next try is scheduled
        /// 30 s out before sending. Success is tagged with the auth identity; failures are only
        /// logged and wait for that retry time.
        /// </summary>
        private static void UpdatePresenceLeasePoll()
        {
            ulong platformId;
            if (_presenceProofBusy || !IsCurrentPresenceProof(_presenceChallenge, _presenceHostId) ||
                DateTime.UtcNow < _nextPresenceProofAtUtc || !AccessControlModule.TryGetLocalPlatformId(out platformId)) return;
            var challenge = _presenceChallenge; var host = _presenceHostId;
            var auth = UpdateAuthIdentity + "|" + DeviceId;
            var version = GetModVersion();
            var hash = GetAssemblyHash();
            _presenceProofBusy = true; _nextPresenceProofAtUtc = DateTime.UtcNow.AddSeconds(AccessLeaseRetrySeconds);
            Operations.Run(async () =>
            {
                try
                {
                    var lease = await SendJsonAsync<AccessLeaseRequest, AccessControlModule.AccessLease>(HttpMethod.Post, AccessLeasePath,
                        new AccessLeaseRequest
                        {
                            SchemaVersion = 3,
                            PlatformId = platformId.ToString(CultureInfo.InvariantCulture),
                            PresenceChallenge = challenge,
                            PresenceHostId = host,
                            ModVersion = version,
                            BuildHash = hash,
                        }, true);
                    lock (AccessResultLock) { _pendingPresenceLease = lease; _pendingPresenceIdentity = auth; }
                }
                catch (Exception ex)
                {
                    Diagnostics.DiagnosticLog.Warning("Access", "fetch_presence_proof", "ACCESS_PRESENCE_PROOF_UNAVAILABLE", "retry_seconds=" + AccessLeaseRetrySeconds, ex);
                }
                finally { _presenceProofBusy = false; }
            });
        }

        /// <summary>
        /// Takes and clears every pending access result under the lock, then applies them on the
        /// game loop. It handles a list error, then the list, lease error, presence lease and
        /// finally the lease. Each lease result is applied only if it was requested under the
        /// current auth identity and device id.
        /// </summary>
        private static void DrainAccessResult()
        {
            AccessControlModule.AccessList list;
            AccessControlModule.AccessLease lease;
            string leaseIdentity;
            string error;
            string leaseError;

            lock (AccessResultLock)
            {
                list = _pendingAccessList;
                lease = _pendingAccessLease;
                leaseIdentity = _pendingAccessLeaseIdentity;
                error = _pendingAccessError;
                leaseError = _pendingAccessLeaseError;
                _pendingAccessList = null;
                _pendingAccessLease = null;
                _pendingAccessLeaseIdentity = null;
                _pendingAccessError = null;
                _pendingAccessLeaseError = null;
            }

            if (error != null)
            {
                AccessStatus = error.StartsWith("Release publish failed:", StringComparison.Ordinal)
                    ? Short(error)
                    : "Access list fetch failed: " + error;
                // A failed list fetch retries in 30 s, overriding the longer normal interval set
                // when the request started.
                _nextAccessPollAtUtc = DateTime.UtcNow.AddSeconds(30);
            }

            if (list != null)
            {
                int previousListVersion = AccessControlModule.ListVersion;
                string previousReleaseStage = AccessControlModule.ReleaseStage;
                if (AccessControlModule.ApplyList(list, "galribex.org", true))
                {
                    AccessStatus = AccessControlModule.Status;
                    // Drop cached access state on any version or stage change so
                    // the next request re-reads it.
                    if (previousListVersion != AccessControlModule.ListVersion ||
                        !string.Equals(previousReleaseStage, AccessControlModule.ReleaseStage, StringComparison.Ordinal))
                    {
                        UpdateManifestClient.Invalidate();
                        _nextAccessLeasePollAtUtc = DateTime.MinValue;
                        _nextPresenceProofAtUtc = DateTime.MinValue;
                    }
                }
                else
                {
                    AccessStatus = "Access list from galribex.org was rejected; keeping the cached list";
                    _nextAccessPollAtUtc = DateTime.UtcNow.AddSeconds(30);
                }
            }

            // Lease errors from an older pairing are ignored; current ones mark the lease
            // unavailable and retry in 30 s.
            if (leaseError != null && IsPaired && leaseIdentity == UpdateAuthIdentity + "|" + DeviceId)
            {
                AccessControlModule.NoteLeaseUnavailable("Access lease fetch failed: " + Short(leaseError));
                _nextAccessLeasePollAtUtc = DateTime.UtcNow.AddSeconds(AccessLeaseRetrySeconds);
                if (_manualAccessCheckPending)
                {
                    _lastStatus = "Account check failed: " + Short(leaseError);
                    _manualAccessCheckPending = false;
                }
            }

            AccessControlModule.AccessLease presenceLease;
            string presenceIdentity;
            lock (AccessResultLock)
            {
                presenceLease = _pendingPresenceLease;
                presenceIdentity = _pendingPresenceIdentity;
                _pendingPresenceLease = null;
                _pendingPresenceIdentity = null;
            }
            // An accepted presence lease is renewed in five minutes and a rejected one retried in
            // 30 s. The challenge must still match, so a reply for a replaced challenge is
            // dropped.
            if (presenceLease != null && presenceIdentity == UpdateAuthIdentity + "|" + DeviceId &&
                IsCurrentPresenceProof(presenceLease.PresenceChallenge, presenceLease.PresenceHostId) &&
                AccessControlModule.TryGetLocalPlatformId(out var localPresenceId))
                _nextPresenceProofAtUtc = AccessControlModule.ApplyPresenceLease(presenceLease, DeviceId, GetModVersion(), GetAssemblyHash(),
                    _presenceChallenge, _presenceHostId, localPresenceId) ? DateTime.UtcNow.AddMinutes(5) : DateTime.UtcNow.AddSeconds(AccessLeaseRetrySeconds);

            if (lease != null && IsPaired && string.Equals(leaseIdentity, UpdateAuthIdentity + "|" + DeviceId, StringComparison.Ordinal))
            {
                string leaseStatus;
                if (AccessControlModule.ApplyLease(
                    lease,
                    DeviceId,
                    GetModVersion(),
                    GetAssemblyHash(),
                    out leaseStatus))
                {
                    AccessStatus = AccessControlModule.LeaseStatus;
                }
                else
                {
                    AccessStatus = leaseStatus;
                    _nextAccessLeasePollAtUtc = DateTime.UtcNow.AddSeconds(AccessLeaseRetrySeconds);
                }

                // A lease that names a newer list version than the one just applied makes the next
                // pump fetch the list again.
                if (lease.ListVersion > (list?.Version ?? 0))
                    _nextAccessPollAtUtc = DateTime.MinValue;

                if (_manualAccessCheckPending)
                {
                    _lastStatus = AccessStatus;
                    _manualAccessCheckPending = false;
                }
            }
        }

        /// <summary>
        /// Plain GET with no token and no pairing handling. A non-success status throws
        /// CloudApiException with the body.
        /// </summary>
        private static async Task<string> GetUnauthenticatedRawAsync(string path)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, BuildUri(path)))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                using (var response = await Http.SendAsync(request, Operations.Token))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                        throw new CloudApiException((int)response.StatusCode, body);
                    return body;
                }
            }
        }

        /// <summary>
        /// Authenticated GET returning the body text. Rejections go through DropPairingIfRejected,
        /// and success clears any transport fault.
        /// </summary>
        private static async Task<string> GetRawAsync(string path)
        {
            using (var request = new HttpRequestMessage(HttpMethod.Get, BuildUri(path)))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                ApplyDeviceAuth(request);

                using (var response = await Http.SendAsync(request, Operations.Token))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        DropPairingIfRejected(response, body);
                        throw new CloudApiException((int)response.StatusCode, body);
                    }
                    MarkAuthenticatedRequestSucceeded();
                    return body;
                }
            }
        }

        /// <summary>
        /// Validates and imports a pulled profile on the game loop. A null profile, a schema
        /// outside 1 to ProfileSchemaVersion, or another profile kind only sets a status. The guard
        /// flag is reset in finally, so a throwing import cannot leave local edits ignored.
        /// </summary>
        private static void ApplyPulledProfile(CloudProfileEnvelope profile)
        {
            if (profile == null)
            {
                _lastStatus = "Cloud profile was empty";
                return;
            }

            if (profile.SchemaVersion < 1 || profile.SchemaVersion > ProfileSchemaVersion ||
                profile.ProfileKind != ProfileKind)
            {
                _lastStatus = "Unsupported cloud profile schema " + profile.SchemaVersion;
                return;
            }

            try
            {
                _applyingRemoteProfile = true;
                string message;
                if (Milsim.MilsimLoadouts.ImportCloudSnapshot(
                    profile.Loadouts,
                    out message))
                {
                    _lastStatus = "Pulled loadouts: " + message;
                }
                else
                {
                    _lastStatus = "Pull ignored: " + message;
                }
            }
            finally
            {
                _applyingRemoteProfile = false;
            }
        }

        /// <summary>
        /// Passes the raw games JSON to the match module and reports its message either way.
        /// </summary>
        private static void ApplyPulledGames(string json)
        {
            string message;
            if (Milsim.MilsimModule.ImportCloudMatchTemplates(json, out message))
            {
                _lastStatus = "Cloud sync complete: " + message;
            }
            else
            {
                _lastStatus = "Cloud games ignored: " + Short(message);
            }
        }

        /// <summary>
        /// Fetches the games list every 60 s when paired and healthy, and retries after 30 s on
        /// failure. The body is stored for Update to import on the game loop.
        /// </summary>
        private static void UpdateCloudGamesRefresh()
        {
            if (!Enabled || !IsPaired || _gamesBusy || _authTransportFault || DateTime.UtcNow < _nextGamesRefreshAtUtc) return;
            _gamesBusy = true;
            _nextGamesRefreshAtUtc = DateTime.UtcNow.AddSeconds(AutoPullIntervalSeconds);

            Operations.Run(async () =>
            {
                try
                {
                    var json = await GetRawAsync("/api/galribex/milsim/games");
                    _pendingCloudGamesJson = json;
                }
                catch (Exception ex)
                {
                    _nextGamesRefreshAtUtc = DateTime.UtcNow.AddSeconds(30);
                    Diagnostics.DiagnosticLog.Warning("CloudSync", "games.refresh", "GAMES_REFRESH_FAILED", "retry_seconds=30", ex);
                }
                finally
                {
                    _gamesBusy = false;
                }
            });
        }

        /// <summary>
        /// Gives queued work up to three seconds to finish before quitting. On timeout only a
        /// warning is logged, because the local match files and markers remain for the retry on
        /// next launch.
        /// </summary>
        internal static void FlushPendingUploadsForQuit()
        {
            if (_quitFlushAttempted) return;
            _quitFlushAttempted = true;
            if (!Operations.DrainUntilIdle(TimeSpan.FromSeconds(3)))
                MelonLogger.Warning("[CloudSync] Quit upload timed out; local records retained for retry");
        }

        /// <summary>
        /// Flushes uploads, stops both pumps and discards queued work. A hosted lobby is then
        /// delisted by sending the stop request directly instead of through the queue, waiting at
        /// most 1.5 s.
        /// </summary>
        internal static void Shutdown()
        {
            // Preserve finished match uploads before the start of MelonLoader's
            // normal, bounded cloud teardown; the later call is a no-op.
            FlushPendingUploadsForQuit();
            _shuttingDown = true;
            InvalidateOperations();
            if (!_wasHosting || !Enabled || !IsPaired) return;
            _wasHosting = false;
            try
            {
                var delist = SendJsonAsync<ServerStopRequest, object>(
                    HttpMethod.Post,
                    "/api/galribex/milsim/server/stop",
                    new ServerStopRequest { DeviceId = DeviceId },
                    true);
                // Observes the result only if the request finished first, so its exception reaches
                // the catch. A slow request is abandoned after 1.5 s.
                if (ReferenceEquals(Task.WhenAny(delist, Task.Delay(1500)).GetAwaiter().GetResult(), delist))
                    delist.GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CloudSync] Shutdown server delist failed: " + Short(ex.Message));
            }
        }

        /// <summary>
        /// Each call moves the deadline, so a burst of edits yields one upload 2.5 s after the
        /// last.
        /// </summary>
        private static void QueueAutoPush(string reason)
        {
            _autoPushPending = true;
            _nextAutoPushAtUtc = DateTime.UtcNow.AddSeconds(AutoPushDebounceSeconds);
            _lastStatus = reason + "; website upload queued";
        }

        private static void ScheduleNextAutoPull()
        {
            _nextAutoPullAtUtc = DateTime.UtcNow.AddSeconds(AutoPullIntervalSeconds);
        }

        /// <summary>
        /// Polls every 5 s, or every 30 s once player action is required, and never before a
        /// rate-limit pause ends. Example: after a 429, a poll due in 5 s is moved to the end of
        /// the 90 s pause.
        /// </summary>
        private static void ScheduleNextPairingPoll()
        {
            var now = DateTime.UtcNow;
            _nextPairingPollAtUtc = now.AddSeconds(
                _pairingActionRequired
                    ? 30
                    : PairingPollIntervalSeconds);
            if (_nextPairingPollAtUtc < _pairingRetryNotBeforeUtc)
                _nextPairingPollAtUtc = _pairingRetryNotBeforeUtc;
        }

        /// <summary>
        /// Snapshots the current loadouts with the schema version and kind that ApplyPulledProfile
        /// checks on the other end.
        /// </summary>
        private static CloudProfileEnvelope BuildProfileEnvelope()
        {
            return new CloudProfileEnvelope
            {
                SchemaVersion = 3,
                ProfileKind = ProfileKind,
                ExportedAtUtc = DateTime.UtcNow,
                ModVersion = GetModVersion(),
                Loadouts = Milsim.MilsimLoadouts.ExportCloudSnapshot(),
            };
        }

        /// <summary>
        /// Shared guard for push and pull that explains each refusal in _lastStatus. Pairing is
        /// checked separately by RequirePairing.
        /// </summary>
        private static bool CanStartRequest(string action)
        {
            if (AccessControlModule.LocalBlocked)
            {
                _lastStatus = action + " blocked: GalriBex access is locked";
                return false;
            }
            if (!Enabled) { _lastStatus = action + " blocked: cloud sync disabled"; return false; }
            if (_busy) { _lastStatus = action + " blocked: sync already running"; return false; }

            return true;
        }

        private static bool RequirePairing()
        {
            if (IsPaired) return true;

            _lastStatus = "Pair device before syncing";
            return false;
        }

        /// <summary>
        /// Sends a JSON request and deserialises the reply. A null payload sends no body, and an
        /// empty reply returns default(TResponse), so class results may be null. On a non-success
        /// status, authenticated calls first pass the reply to DropPairingIfRejected, then throw
        /// CloudApiException. A successful authenticated call clears any transport fault.
        /// </summary>
        private static async Task<TResponse> SendJsonAsync<TRequest, TResponse>(
            HttpMethod method,
            string path,
            TRequest payload,
            bool authenticated)
        {
            using (var request = new HttpRequestMessage(method, BuildUri(path)))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

                if (authenticated)
                    ApplyDeviceAuth(request);

                if (payload != null)
                {
                    var json = JsonSerializer.Serialize(payload, JsonOptions);
                    request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                }

                using (var response = await Http.SendAsync(request, Operations.Token))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        if (authenticated) DropPairingIfRejected(response, body);
                        throw new CloudApiException((int)response.StatusCode, body);
                    }
                    if (authenticated) MarkAuthenticatedRequestSucceeded();

                    if (string.IsNullOrWhiteSpace(body))
                        return default(TResponse);

                    return JsonSerializer.Deserialize<TResponse>(body, JsonOptions);
                }
            }
        }

        /// <summary>
        /// Uploads a finished or updated match record right away, then its map PNG only if the
        /// record succeeded. The record's write time is read before the upload and stored on the
        /// success marker. A later edit to match.json then shows as newer than the marker, and the
        /// retry pass re-sends it.
        /// </summary>
        internal static void UploadMatchRecord(string matchId, string recordJson, byte[] mapPng)
        {
            if (!Enabled || !IsPaired || !IsCurrentStatisticsRecord(recordJson) || string.IsNullOrWhiteSpace(matchId) || string.IsNullOrWhiteSpace(recordJson)) return;
            var dir = Path.Combine(MatchUploadRoot(), matchId);
            var recordPath = Path.Combine(dir, "match.json");
            var recordWrittenAt = File.Exists(recordPath) ? File.GetLastWriteTimeUtc(recordPath) : DateTime.UtcNow;

            Operations.Run(async () =>
            {
                try
                {
                    var content = AddRecordRevision(recordJson);
                    var body = await SendContentAsync(
                        HttpMethod.Put,
                        "/api/galribex/milsim/matches/" + matchId,
                        new StringContent(content, Encoding.UTF8, "application/json"));
                    MarkMatchUploadState(matchId, false, ParseMatchResponse(body), recordWrittenAt);
                    MelonLogger.Msg("[CloudSync] Match " + matchId + " record uploaded");
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[CloudSync] Match record upload failed: " + Short(ex.Message));
                    return;
                }

                if (mapPng == null || mapPng.Length == 0) return;

                try
                {
                    var bytes = new ByteArrayContent(mapPng);
                    bytes.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                    var mapBody = await SendContentAsync(
                        HttpMethod.Put,
                        "/api/galribex/milsim/matches/" + matchId + "/map",
                        bytes);
                    MarkMatchUploadState(matchId, true, ParseMatchResponse(mapBody));
                    MelonLogger.Msg("[CloudSync] Match " + matchId + " map uploaded (" + (mapPng.Length / 1024) + " KB)");
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[CloudSync] Match map upload failed: " + Short(ex.Message));
                }
            });
        }

        /// <summary>
        /// Tells the server every 45 s that the current match is still running. A 404 is ignored
        /// because the local match record, not the server, decides whether the match exists.
        /// </summary>
        private static void UpdateMatchHeartbeat()
        {
            if (!Enabled || !IsPaired || !StatisticsEpochReady || _matchHeartbeatBusy ||
                !Diagnostics.MatchRecordModule.MatchInProgress ||
                DateTime.UtcNow < _nextMatchHeartbeatAtUtc) return;
            var matchId = Diagnostics.MatchRecordModule.CurrentMatchId;
            _nextMatchHeartbeatAtUtc = DateTime.UtcNow.AddSeconds(MatchHeartbeatIntervalSeconds);
            _matchHeartbeatBusy = true;
            Operations.Run(async () =>
            {
                try
                {
                    await SendJsonAsync<object, object>(
                        HttpMethod.Post,
                        "/api/galribex/milsim/matches/" + matchId + "/heartbeat",
                        null,
                        true);
                }
                catch (CloudApiException ex) when (ex.Status == 404)
                {
                    // The local match record decides; remote inventory may be absent.
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[CloudSync] Match heartbeat failed: " + Short(ex.Message));
                }
                finally { _matchHeartbeatBusy = false; }
            });
        }

        /// <summary>
        /// Starts a retry pass every 45 s while statistics are verified; the time is set before the
        /// pass, so a slow pass does not overlap the next.
        /// </summary>
        private static void UpdateMatchUploadRetry()
        {
            if (!Enabled || !IsPaired || !StatisticsEpochReady || _matchUploadBusy ||
                DateTime.UtcNow < _nextMatchUploadRetryAtUtc) return;
            _nextMatchUploadRetryAtUtc = DateTime.UtcNow.AddSeconds(MatchUploadRetryIntervalSeconds);
            _matchUploadBusy = true;

            Operations.Run(async () =>
            {
                try
                {
                    await RetryPendingMatchUploadsAsync();
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[CloudSync] Match upload retry failed: " + Short(ex.Message));
                }
                finally { _matchUploadBusy = false; }
            });
        }

        /// <summary>
        /// Retries the 12 match folders whose names sort highest, plus any match the server still
        /// lists as unfinished. It compares local markers with the server inventory and uploads
        /// what is missing. If the epoch or write generation changed while the inventory loaded, it
        /// stops. Each candidate uploads its record before its map. At most three matches are
        /// completed per pass.
        /// </summary>
        private static async Task RetryPendingMatchUploadsAsync()
        {
            var ownerEpoch = Diagnostics.GameplayStatisticsModule.StatisticsEpoch;
            var ownerWriteGeneration = Diagnostics.StatisticsResetStorage.WriteGeneration;
            var root = MatchUploadRoot();
            if (!Directory.Exists(root)) return;
            var allDirectories = Directory.GetDirectories(root).ToList();
            var candidates = allDirectories
                .OrderByDescending(Path.GetFileName)
                .Take(12)
                .ToList();
            if (candidates.Count == 0) return;

            var remoteMatchStates = await TryGetRemoteMatchStatesAsync();
            if (!StatisticsEpochReady || ownerEpoch != Diagnostics.GameplayStatisticsModule.StatisticsEpoch ||
                ownerWriteGeneration != Diagnostics.StatisticsResetStorage.WriteGeneration) return;
            if (remoteMatchStates != null)
            {
                // A long in-progress match can be older than the local recency
                // window. The server is authoritative only for finalization, so
                // consider every unfinished website match no matter how old. Never
                // infer absence on those endpoints: inventories can fail or shed.
                var known = new HashSet<string>(candidates, StringComparer.OrdinalIgnoreCase);
                foreach (var directory in allDirectories)
                {
                    var id = Path.GetFileName(directory);
                    if (IsMatchIdForUpload(id) &&
                        remoteMatchStates.TryGetValue(id, out var remote) &&
                        !remote.IsFinished &&
                        known.Add(directory))
                        candidates.Add(directory);
                }
            }

            int synced = 0;
            foreach (var dir in candidates)
            {
                var matchId = Path.GetFileName(dir);
                if (!IsMatchIdForUpload(matchId)) continue;

                var recordPath = Path.Combine(dir, "match.json");
                var mapPath = Path.Combine(dir, "map.png");
                var recordMarker = MatchUploadMarkerPath(dir, false);
                var mapMarker = MatchUploadMarkerPath(dir, true);
                var hasRecord = File.Exists(recordPath);
                if (!hasRecord || !IsCurrentStatisticsRecord(File.ReadAllText(recordPath)))
                    continue;

                var hasMap = File.Exists(mapPath);
                var recordMarkerExists = File.Exists(recordMarker);
                // A record counts as finished when the literal "outcome":"in_progress" text is
                // absent. Formatting with spaces around the colon would not be recognised as in
                // progress.
                var recordFinished = hasRecord && IsFinishedMatchRecord(recordPath);
                // The marker's time equals the record's write time at the last upload, so any
                // later edit makes the record newer. The one-second slack absorbs file-system time
                // rounding.
                var recordChanged = hasRecord && recordMarkerExists &&
                    File.GetLastWriteTimeUtc(recordPath) > File.GetLastWriteTimeUtc(recordMarker).AddSeconds(1);
                bool needsRecord = MatchUploadPolicy.NeedsRecord(
                    hasRecord, recordMarkerExists, recordChanged, recordFinished, false, false);
                bool needsMap = hasRecord && hasMap && !File.Exists(mapMarker);

                // Reconcile with the server instead of trusting possibly stale
                // local markers. This recovers uploads missed by older clients,
                // deleted markers, or transient connectivity failures.
                if (hasRecord && remoteMatchStates != null && remoteMatchStates.TryGetValue(matchId, out var remote))
                {
                    var remoteFinished = remote.IsFinished;
                    needsRecord = MatchUploadPolicy.NeedsRecord(hasRecord, recordMarkerExists, recordChanged, recordFinished, true, remoteFinished);
                    // Never let a stale local marker hide a needed final report.
                    if (recordFinished && !remoteFinished)
                    {
                        needsRecord = true;
                        MelonLogger.Msg("[CloudSync] Website has unfinished match " + matchId + "; uploading local final record");
                    } else if (remoteFinished && !recordFinished) {
                        // A delayed older upload must never downgrade completed
                        // Standby/DNF stats back to a joinable call-in.
                        needsRecord = false;
                    }
                    // When the inventory is available it decides the map upload, whatever the
                    // local marker says; a map already on the server gets its marker written.
                    needsMap = hasMap && !remote.HasMap;
                    if (remote.HasMap) MarkMatchUploadState(matchId, true);
                    else if (hasMap) MelonLogger.Msg("[CloudSync] Website is missing match " + matchId + " map; uploading local image directly");
                }
                else if (hasRecord && remoteMatchStates != null && !remoteMatchStates.ContainsKey(matchId))
                {
                    // Missing from the last server accountability list can mean
                    // old, deleted, or not-yet-indexed. Records older than the
                    // housekeeping window are left alone.
                    if (File.GetLastWriteTimeUtc(recordPath) < DateTime.UtcNow.AddHours(-UnsavedMatchRetentionHours)) continue;
                    needsRecord = true;
                    needsMap = hasMap;
                    MelonLogger.Msg("[CloudSync] Website does not list match " + matchId + "; uploading local record and image");
                }
                if (!needsRecord && !needsMap) continue;
                var recordWrittenAt = File.GetLastWriteTimeUtc(recordPath);

                var record = File.ReadAllText(recordPath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(record)) continue;

                if (needsRecord)
                {
                    try
                    {
                        var content = AddRecordRevision(record);
                        var body = await SendContentAsync(
                            HttpMethod.Put,
                            "/api/galribex/milsim/matches/" + matchId,
                            new StringContent(content, Encoding.UTF8, "application/json"));
                        MarkMatchUploadState(matchId, false, ParseMatchResponse(body), recordWrittenAt);
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Warning("[CloudSync] Match " + matchId + " record retry failed: " + Short(ex.Message));
                        continue;
                    }
                }

                if (needsMap)
                {
                    try
                    {
                        var mapPng = File.ReadAllBytes(mapPath);
                        if (mapPng.Length > 0)
                        {
                            var bytes = new ByteArrayContent(mapPng);
                            bytes.Headers.ContentType = new MediaTypeHeaderValue("image/png");
                            var mapBody = await SendContentAsync(
                                HttpMethod.Put,
                                "/api/galribex/milsim/matches/" + matchId + "/map",
                                bytes);
                            MarkMatchUploadState(matchId, true, ParseMatchResponse(mapBody));
                        }
                    }
                    catch (Exception ex)
                    {
                        MelonLogger.Warning("[CloudSync] Match " + matchId + " map retry failed: " + Short(ex.Message));
                        continue;
                    }
                }

                synced++;
                if (synced >= 3) break;
            }

            if (synced > 0)
                MelonLogger.Msg("[CloudSync] Retried " + synced + " pending match upload(s)");
        }

        /// <summary>
        /// Reads the whole server match inventory in pages of 200, up to 32 pages (6400 matches).
        /// Null means the inventory is unknown, whether from a missing item list or any error.
        /// Callers then fall back to local markers and do not treat missing entries as absent.
        /// </summary>
        private static async Task<Dictionary<string, CloudMatchInfo>> TryGetRemoteMatchStatesAsync()
        {
            try
            {
                var states = new Dictionary<string, CloudMatchInfo>(StringComparer.OrdinalIgnoreCase);
                string cursor = "";
                for (int page = 0; page < 32; page++)
                {
                    var json = await GetRawAsync("/api/galribex/milsim/matches/inventory?limit=200" +
                        (cursor.Length == 0 ? "" : "&cursor=" + Uri.EscapeDataString(cursor)));
                    var response = JsonSerializer.Deserialize<CloudMatchInventoryResponse>(json, JsonOptions);
                    if (response?.Items == null) return null;
                    foreach (var match in response.Items)
                        if (match != null && !string.IsNullOrWhiteSpace(match.MatchId))
                            states[match.MatchId] = match;
                    if (string.IsNullOrWhiteSpace(response.NextCursor)) break;
                    cursor = response.NextCursor;
                }
                return states;
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[CloudSync] Could not verify website match images: " + Short(ex.Message));
                return null;
            }
        }

        private static string MatchUploadRoot()
        {
            return Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Matches");
        }

        /// <summary>
        /// Writes the upload marker for a record or map. Record markers store the server's
        /// revision, hash and index state when a reply was parsed, and map markers store a
        /// timestamp. For records, the marker's write time is set to the record's, which the change
        /// check in the retry pass relies on. Any error is swallowed.
        /// </summary>
        private static void MarkMatchUploadState(string matchId, bool map, CloudMatchInfo response = null, DateTime? recordWrittenAt = null)
        {
            try
            {
                var dir = Path.Combine(MatchUploadRoot(), matchId);
                if (!Directory.Exists(dir)) return;
                // Keep binary map markers as written. Record markers retain the server's
                // idempotency metadata so a restart distinguishes "unchanged successful"
                // from "locally changed again while its first attempt was in flight".
                var payload = response == null
                    ? DateTime.UtcNow.ToString("O")
                    : JsonSerializer.Serialize(new { uploadedAtUtc = DateTime.UtcNow, response.RecordRevision, response.ContentHash, response.IndexState }, JsonOptions);
                var markerPath = MatchUploadMarkerPath(dir, map);
                File.WriteAllText(markerPath, payload);
                // Preserve the record edit clock across a successful upload.
                if (!map && recordWrittenAt.HasValue)
                    File.SetLastWriteTimeUtc(markerPath, recordWrittenAt.Value);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Deleting the record marker makes the next retry pass treat the record as never uploaded.
        /// </summary>
        internal static void MarkMatchRecordNeedsUpload(string matchId)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(matchId)) return;
                var marker = MatchUploadMarkerPath(Path.Combine(MatchUploadRoot(), matchId), false);
                if (File.Exists(marker)) File.Delete(marker);
            }
            catch { }
        }

        private static string MatchUploadMarkerPath(string dir, bool map)
        {
            return Path.Combine(dir, map ? ".cloud-map-uploaded" : ".cloud-record-uploaded");
        }

        /// <summary>
        /// Adds a recordRevision property holding the current UTC ticks as the first field, e.g.
        /// {"a":1} becomes {"recordRevision":&lt;ticks&gt;,"a":1}. Text not starting with '{' is
        /// returned unchanged.
        /// </summary>
        private static string AddRecordRevision(string recordJson)
        {
            var trimmed = (recordJson ?? "").Trim();
            if (!trimmed.StartsWith("{", StringComparison.Ordinal)) return recordJson;
            return "{\"recordRevision\":" + DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "," + trimmed.Substring(1);
        }

        private static CloudMatchInfo ParseMatchResponse(string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return null;
            try { return JsonSerializer.Deserialize<CloudMatchInfo>(body, JsonOptions); }
            catch { return null; }
        }

        private static bool IsFinishedMatchRecord(string recordPath)
        {
            try
            {
                var json = File.ReadAllText(recordPath, Encoding.UTF8);
                return !string.IsNullOrWhiteSpace(json) &&
                    json.IndexOf("\"outcome\":\"in_progress\"", StringComparison.Ordinal) < 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Accepts exactly 22 characters: 8 digits, '-', 6 digits, '-', then 6 hex digits in either
        /// case, e.g. "12345678-123456-abcdef". Other folder names are skipped by the retry pass.
        /// </summary>
        private static bool IsMatchIdForUpload(string matchId)
        {
            if (string.IsNullOrWhiteSpace(matchId) || matchId.Length != 22) return false;
            for (int i = 0; i < matchId.Length; i++)
            {
                char c = matchId[i];
                if (i == 8 || i == 15) { if (c != '-') return false; continue; }
                if (i < 15 ? (c < '0' || c > '9') :
                    ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F')))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Authenticated send of prepared content that returns the reply body. Error handling
        /// matches SendJsonAsync.
        /// </summary>
        private static async Task<string> SendContentAsync(HttpMethod method, string path, HttpContent content)
        {
            using (var request = new HttpRequestMessage(method, BuildUri(path)))
            {
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
                ApplyDeviceAuth(request);
                request.Content = content;

                using (var response = await Http.SendAsync(request, Operations.Token))
                {
                    var body = await response.Content.ReadAsStringAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        DropPairingIfRejected(response, body);
                        throw new CloudApiException((int)response.StatusCode, body);
                    }
                    MarkAuthenticatedRequestSucceeded();
                    return body;
                }
            }
        }

        /// <summary>
        /// Gives the root a trailing slash and strips the leading slash from the path, so a root
        /// with a path segment keeps that segment instead of having it replaced by the relative URI
        /// rules.
        /// </summary>
        private static Uri BuildUri(string path)
        {
            var root = NormalizeServiceUrl(string.IsNullOrWhiteSpace(ServiceUrl) ? DefaultServiceUrl : ServiceUrl.Trim());
            if (!root.EndsWith("/", StringComparison.Ordinal)) root += "/";
            return new Uri(new Uri(root), path.TrimStart('/'));
        }

        /// <summary>
        /// Falls back to the default when blank, maps the www-prefixed form of the default host to
        /// the bare host, and drops trailing slashes. Other hosts pass through trimmed.
        /// </summary>
        private static string NormalizeServiceUrl(string value)
        {
            var url = string.IsNullOrWhiteSpace(value) ? DefaultServiceUrl : value.Trim();
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
                string.Equals(uri.Host, "www.galribex.org", StringComparison.OrdinalIgnoreCase))
                return new UriBuilder(uri) { Host = "galribex.org" }.Uri.AbsoluteUri.TrimEnd('/');
            return url.TrimEnd('/');
        }

        /// <summary>
        /// An absolute web (http or https) pairing URL is used as given. A relative one is resolved
        /// against the service root, also where a path beginning with "/" parses as a file address.
        /// No URL at all gives the default pairing page.
        /// </summary>
        private static string ResolvePairingUrl()
        {
            if (string.IsNullOrWhiteSpace(_pairingUrl))
                return BuildUri("/milsim/pair").AbsoluteUri;

            Uri absoluteUri;
            if (Uri.TryCreate(_pairingUrl.Trim(), UriKind.Absolute, out absoluteUri) &&
                (absoluteUri.Scheme == Uri.UriSchemeHttp || absoluteUri.Scheme == Uri.UriSchemeHttps))
                return absoluteUri.AbsoluteUri;

            return BuildUri(_pairingUrl.Trim()).AbsoluteUri;
        }

        /// <summary>
        /// Version of the assembly containing Core, or "unknown" when it is missing or unreadable.
        /// </summary>
        private static string GetModVersion()
        {
            try
            {
                return typeof(Core).Assembly.GetName().Version?.ToString() ?? "unknown";
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Hashes the mod assembly file once and caches the lowercase hex. A missing location or a
        /// read error returns an empty string without caching, so the next call tries again.
        /// </summary>
        private static string GetAssemblyHash()
        {
            if (!string.IsNullOrWhiteSpace(_assemblyHash))
                return _assemblyHash;

            try
            {
                var location = typeof(Core).Assembly.Location;
                if (string.IsNullOrWhiteSpace(location) || !File.Exists(location))
                    return "";

                using (var stream = File.OpenRead(location))
                using (var sha = SHA256.Create())
                {
                    _assemblyHash = BitConverter.ToString(sha.ComputeHash(stream))
                        .Replace("-", "")
                        .ToLowerInvariant();
                }
                return _assemblyHash;
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Trimmed value, or the fallback when the value is null or whitespace.
        /// </summary>
        private static string Safe(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Flattens line breaks and cuts to 160 characters plus "...", so a 200-character error
        /// message becomes 163 characters; blank input gives "no details".
        /// </summary>
        private static string Short(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "no details";
            value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            return value.Length > 160 ? value.Substring(0, 160) + "..." : value;
        }

        /// <summary>
        /// Declared last, but static initialisers run before any method can use it. Properties
        /// without JsonPropertyName are named in camelCase. Reading is case-sensitive by default,
        /// so server replies must use exactly those names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
        };
    }
}
