/*
 * Keeps a bundled asset pack for the mod downloaded, verified and installed. Init runs at startup:
 * it loads the persisted failure state and the expected handheld digest, deletes leftover temp
 * files, recovers any interrupted install transaction and installs a package staged as
 * pending.json. Update is polled and, when a check is due, starts CheckAsync on a background task.
 * CheckAsync fetches release metadata, reuses a matching receipt or cached archive, and otherwise
 * downloads into a .part file; it then either records the pack as installed or stages it and
 * requires a restart. Errors pass through Failure, which persists failure.json, updates the public
 * status flags and sets the next check time.
 */
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.Diagnostics;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoRo.Modules.CloudSync;

internal static class GalriBexAssetModule
{
    /// <summary>
    /// Shared by every request. With ResponseHeadersRead this timeout bounds the wait for response
    /// headers, while body reads are bounded by the idle and total timeouts below.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    /// <summary>
    /// Applied to each body read in AssetDownloadTransfer, so a stalled stream fails even while the
    /// total budget remains.
    /// </summary>
    internal static TimeSpan DownloadIdleTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Feeds the CancellationTokenSource that covers the whole transfer, from sending the request
    /// to the last body read.
    /// </summary>
    internal static TimeSpan DownloadTotalTimeout = TimeSpan.FromMinutes(30);
    /// <summary>
    /// UTC time before which Update does nothing; DateTime.MinValue makes the next Update run at
    /// once.
    /// </summary>
    private static DateTime _nextCheck;
    /// <summary>
    /// Set by Update and cleared in CheckAsync's finally on a worker thread, so only one check runs
    /// at a time.
    /// </summary>
    private static volatile bool _busy;
    /// <summary>
    /// Marks a user-requested check; Update consumes it as CheckAsync's force flag, which bypasses
    /// terminal failures.
    /// </summary>
    private static volatile bool _manual;
    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _auto;
    /// <summary>
    /// Manifest of the last archive validated for install; RequiredPresent prefers it over the
    /// installed.json receipt.
    /// </summary>
    private static AssetPackManifest _candidateManifest;
    /// <summary>
    /// Handheld digest read from the embedded resource; release metadata and every accepted
    /// manifest must carry the same value.
    /// </summary>
    private static string _digest = "";
    /// <summary>
    /// Persisted as failure.json. Package holds either a package sha256 or one of the markers
    /// "recovery-state" and "pending-state".
    /// </summary>
    private static AssetFailureState _failure = new();
    private static string _operation = "startup";
    /// <summary>
    /// Captured when a failure is recorded, so the later recovery log names the step that failed
    /// rather than the current one.
    /// </summary>
    private static string _failedOperation;
    private static string Root => Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex");
    internal static string ContentModsDirectory { get; private set; }
    private static string Content => ContentModsDirectory;
    private static string ModVersion => typeof(Core).Assembly.GetName().Version.ToString();
    internal static bool Enabled = true;
    /// <summary>
    /// When set, it replaces the HttpClient call, and the cancellation token is not passed to it.
    /// </summary>
    internal static Func<HttpRequestMessage, Task<HttpResponseMessage>> TestSend = null;
    private static Task<HttpResponseMessage>
        Send(HttpRequestMessage request, CancellationToken cancellation) =>
            TestSend == null
                ? Http.SendAsync(request,
                    HttpCompletionOption.ResponseHeadersRead, cancellation)
                : TestSend(request);
    /// <summary>
    /// When set, it replaces UpdateManifestClient.FetchAsync in CheckAsync and receives the force
    /// flag.
    /// </summary>
    internal static Func<bool, Task<GalriBexUpdateManifest>> TestRelease = null;
    internal static string StatusLine { get; private set; } = "Checking GalriBex assets";
    internal static bool DownloadInProgress { get; private set; }
    internal static bool RestartRequired { get; private set; }
    internal static bool InstallationFailed { get; private set; }
    internal static bool InstallationNeedsDiskSpace { get; private set; }
    internal static int ProgressPercent { get; private set; }
    internal static int DownloadedMb { get; private set; }
    internal static int TotalMb { get; private set; }
    /// <summary>
    /// For example, 37, 12 and 32 give "37% (12/32 MB)".
    /// </summary>
    internal static string ProgressLabel => $"{ProgressPercent}% ({DownloadedMb}/{TotalMb} MB)";

    /// <summary>
    /// Startup path. It sets up the preferences, then recovers and applies staged work
    /// synchronously, and can block on retry sleeps. Any exception outside the inner handlers lands
    /// in the final catch and is recorded without a cache, so it is not written to disk.
    /// </summary>
    internal static void Init()
    {
        // The first automatic check waits 25 seconds after startup.
        _nextCheck = DateTime.UtcNow.AddSeconds(25);
        // The older category's value becomes the default for the new entry, so a previously saved
        // choice carries over; a value already saved under GalriBex_Assets takes precedence.
        bool flagsAuto = MelonPreferences.CreateCategory("GalriBex_FlagpoleAsset").CreateEntry("AutoDownload", true).Value;
        _prefs = MelonPreferences.CreateCategory("GalriBex_Assets");
        _auto = _prefs.CreateEntry("AutoDownload", flagsAuto);
        Enabled = _auto.Value;
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("GalriBex-Mod/" + ModVersion);
        AssetPackInstaller.Diagnostic = detail =>
            DiagnosticLog.Trace("Assets", "filesystem", "ASSET_FILESYSTEM_DETAIL", detail);
        try
        {
            string contentRoot = UnityEngine.Application.persistentDataPath;
            if (string.IsNullOrWhiteSpace(contentRoot))
            {
                throw new IOException("BONELAB content directory is unavailable");
            }
            ContentModsDirectory = Path.Combine(contentRoot, "Mods");
            using var stream = typeof(Core).Assembly.GetManifestResourceStream(
                "DalvoRo.Resources.handheld-assets.json");
            using var document = JsonDocument.Parse(stream!);
            // The digest read here is compared with release metadata, manifests and receipts
            // throughout the module.
            _digest = document.RootElement.GetProperty("assetDigest").GetString()!;
            using var cache = new CacheSession();
            if (cache.Fs.Exists(cache.Cache, "failure.json"))
            {
                _failure = cache.Read<AssetFailureState>("failure.json") ?? new AssetFailureState();
            }
            // When either policy resets the stored failure for this build or this startup, the
            // reset state is written back so retries begin again.
            if (AssetFailurePolicy.ResetForBuild(_failure, ModVersion) ||
                AssetFailurePolicy.ResetForStartup(_failure))
            {
                MelonLogger.Msg($"[GalriBexAssets] Retrying asset installation with GalriBex {ModVersion} after an earlier {_failure.Category} failure");
                cache.Write("failure.json", _failure);
            }
            // Deletes download parts and state temp files from earlier runs. The 32 hex characters
            // match Guid "N" names such as the one CheckAsync builds; a locked file is left in
            // place and only logged.
            foreach (string path in Directory.EnumerateFiles(cache.Cache.Path))
            {
                string item = Path.GetFileName(path);
                if (System.Text.RegularExpressions.Regex.IsMatch(item, "^(download-[a-f0-9]{32}\\.part|state-[a-f0-9]{32}\\.tmp)$"))
                {
                    try
                    {
                        cache.Fs.DeleteFile(cache.Cache, item);
                    }
                    catch (IOException error)
                    {
                        DiagnosticLog.Warning("Assets", "startup.cleanup", "ASSET_TEMP_CLEANUP_DEFERRED", "retry=next_startup reason=file_in_use", error);
                    }
                }
            }
            // A terminal recovery failure skips both recovery and the pending install.
            // Installation is only flagged as failed when the required content does not verify.
            if (_failure.Package == "recovery-state" && _failure.Terminal)
            {
                InstallationFailed = !RequiredPresent();
                StatusLine = AssetFailurePolicy.PublicMessage(_failure.Category);
                return;
            }
            // Retries recovery with a 250 ms × attempts sleep until it succeeds or Failure marks
            // the state terminal; the second attempt sleeps 500 ms.
            while (true)
            {
                try
                {
                    _operation = "transaction.recover";
                    AssetPackInstaller.Recover(Root, Content);
                    // Only a recovery-state failure is cleared here, so a failure stored for a
                    // specific package survives recovery.
                    if (_failure.Package == "recovery-state")
                    {
                        ClearFailure(cache, "transaction_recovered");
                    }
                    break;
                }
                catch (Exception error)
                {
                    Failure(error, "recovery-state", "", cache);
                    if (_failure.Terminal)
                    {
                        return;
                    }
                    Thread.Sleep(250 * _failure.Attempts);
                }
            }
            // A terminal failure to apply a pending package is not retried at startup.
            if (_failure.Package == "pending-state" && _failure.Terminal)
            {
                InstallationFailed = !RequiredPresent();
                StatusLine = AssetFailurePolicy.PublicMessage(_failure.Category);
            }
            else
            {
                try
                {
                    _operation = "package.install_pending";
                    ApplyPending(cache);
                }
                catch (Exception error)
                {
                    // A pending.json that cannot be read or is invalid is recorded under the
                    // "pending-state" marker, not a package hash.
                    Failure(error, "pending-state", "", cache);
                }
            }
            // Covers a terminal state reached in either the recovery or the pending step.
            if (_failure.Terminal)
            {
                InstallationFailed = !RequiredPresent();
            }
        }
        catch (Exception error)
        {
            Failure(error, _failure.Package, _failure.Version, null);
        }
    }

    internal static bool IsDiskFull(Exception error) =>
        AssetFailurePolicy.Category(error) == "disk_space";

    /// <summary>
    /// Saving with auto-download enabled also queues an immediate forced check.
    /// </summary>
    internal static void SavePrefs()
    {
        _auto.Value = Enabled;
        _prefs.SaveToFile(false);
        if (Enabled)
        {
            RequestCheck();
        }
    }

    /// <summary>
    /// The next Update starts a check unless the module is disabled, busy or waiting for a restart.
    /// </summary>
    internal static void RequestCheck()
    {
        _manual = true;
        _nextCheck = DateTime.MinValue;
    }

    /// <summary>
    /// Schedules a prompt, non-forced check; it is ignored while a restart is pending or the
    /// failure is terminal, so a terminal state is not re-run automatically.
    /// </summary>
    internal static void RequiredAssetsMissing()
    {
        if (!RestartRequired && !_failure.Terminal)
        {
            _nextCheck = DateTime.UtcNow;
        }
    }

    internal static void Update()
    {
        if (!Enabled || _busy || RestartRequired || DateTime.UtcNow < _nextCheck)
        {
            return;
        }
        // Reschedules for six hours before starting. A check that ends without Failure or a
        // context change keeps this cadence, while those paths overwrite it.
        _nextCheck = DateTime.UtcNow.AddHours(6);
        _busy = true;
        bool force = _manual;
        _manual = false;
        // The request context is captured on the calling thread and passed to the worker, which
        // compares it with the current one after each network step.
        UpdateRequestContext context = GalriBexCloudSyncModule.CaptureUpdateRequestContext();
        Task.Run(() => CheckAsync(force, context));
    }

    /// <summary>
    /// Returns true only when every file in the embedded list matches its size and SHA-256, and the
    /// bounded manifest also matches on disk. Any exception, such as a missing file, counts as not
    /// present.
    /// </summary>
    private static bool RequiredPresent()
    {
        try
        {
            using var fs = new AssetFileSystem();
            AssetFileSystem.Node content = fs.Root(Content, false);
            using var stream = typeof(Core).Assembly.GetManifestResourceStream(
                "DalvoRo.Resources.handheld-assets.json");
            using var document = JsonDocument.Parse(stream!);
            foreach (JsonElement element in document.RootElement.GetProperty("files").EnumerateArray())
            {
                // Paths in the embedded list are relative to GalriBex.HandheldFlags under the
                // content directory.
                string avatarPath = "GalriBex.HandheldFlags/" + element.GetProperty("path").GetString();
                using var actual = fs.File(content, avatarPath, false);
                using var hash = System.Security.Cryptography.SHA256.Create();
                // The comparison short-circuits, so the hash is computed only when the size
                // already matches.
                if (actual.Length != element.GetProperty("bytes").GetInt64() ||
                    Convert.ToHexString(hash.ComputeHash(actual)).ToLowerInvariant() !=
                    element.GetProperty("sha256").GetString())
                {
                    DiagnosticLog.Warning("Assets", "required_content.verify", "ASSET_REQUIRED_FILE_MISMATCH",
                        $"asset={avatarPath} reason={(actual.Length != element.GetProperty("bytes").GetInt64() ? "size_mismatch" : "sha256_mismatch")} expectedBytes={element.GetProperty("bytes").GetInt64()} actualBytes={actual.Length} recovery=existing_repair_policy");
                    return false;
                }
            }
            using var cache = new CacheSession();
            AssetPackManifest manifest = _candidateManifest;
            // A receipt is read only when no candidate manifest has been validated in this
            // session.
            if (manifest == null && cache.Fs.Exists(cache.Cache, "installed.json"))
            {
                manifest = cache.Read<AssetReceipt>("installed.json")?.Manifest;
            }
            // A manifest built for a different handheld digest cannot vouch for the current files.
            if (manifest?.Files == null || manifest.HandheldDigest != _digest)
            {
                return false;
            }
            // Limits verification to the handheld flag content and the flagpole bundle, so a
            // mismatch elsewhere in the pack does not count as missing required content.
            var bounded = new AssetPackManifest
            {
                Schema = 1,
                HandheldDigest = _digest,
                Files = manifest.Files.Where(f =>
                    f.Path.StartsWith("content/GalriBex.HandheldFlags/", StringComparison.Ordinal) ||
                    f.Path == "userdata/galribex_flagpole.bundle").ToList()
            };
            if (!bounded.Files.Any(f => f.Path == "userdata/galribex_flagpole.bundle"))
            {
                return false;
            }
            bool current = AssetPackInstaller.Matches(bounded, Root, Content, out string mismatch);
            if (!current)
            {
                DiagnosticLog.Warning("Assets", "required_content.verify", "ASSET_REQUIRED_FILE_MISMATCH",
                    $"reason={mismatch} recovery=existing_repair_policy");
            }
            return current;
        }
        catch (Exception error)
        {
            DiagnosticLog.Warning("Assets", "required_content.verify", "ASSET_REQUIRED_VERIFICATION_FAILED",
                "result=required_content_unavailable recovery=existing_repair_policy", error);
            return false;
        }
    }

    /// <summary>
    /// Opens the user root and its AssetDownloads cache directory for one operation; the owner must
    /// dispose it to release the file system handle.
    /// </summary>
    private sealed class CacheSession : IDisposable
    {
        internal readonly AssetFileSystem Fs = new();
        internal AssetFileSystem.Node User;
        internal AssetFileSystem.Node Cache;

        internal CacheSession()
        {
            try
            {
                User = Fs.Root(Root, true);
                Cache = Fs.Directory(User, "AssetDownloads", true, false);
            }
            catch
            {
                // If opening fails, the caller never receives an object to dispose, so the handle
                // is released before rethrowing.
                Fs.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Deserializes with the installer's JSON options. It can return null for a JSON null and
        /// throws JsonException on malformed content.
        /// </summary>
        internal T Read<T>(string name) => JsonSerializer.Deserialize<T>(Fs.Read(Cache, name, 1048576), AssetPackInstaller.Json);

        internal void Write(string name, object value) =>
            Fs.AtomicWrite(Cache, name, JsonSerializer.SerializeToUtf8Bytes(value, AssetPackInstaller.Json));

        public void Dispose() => Fs.Dispose();
    }
    /// <summary>
    /// Logs one failure with its category and retry decision. Detail then walks the exception tree,
    /// visiting aggregate inner exceptions and inner-exception chains recursively, to log any
    /// rejected or unavailable destination.
    /// </summary>
    private static void LogFailure(Exception error, string package, string version, bool recoverable)
    {
        string category = AssetFailurePolicy.Category(error);
        // The package argument is logged as sha256 even when it holds a marker such as
        // "recovery-state".
        string message = $"package=GalriBex.assets sha256={package} version={version} category={category} recoverable={recoverable} attempts={_failure.Attempts} retry={(recoverable ? "scheduled" : "stopped")} intendedUserRoot={Root} intendedContentRoot={Content}";
        DiagnosticLog.Failure("Assets", _operation, "ASSET_OPERATION_FAILED", message, error);
        void Detail(Exception e)
        {
            if (e is AssetDestinationException destination)
            {
                DiagnosticLog.Warning("Assets", "destination.validate", "ASSET_DESTINATION_REJECTED", $"root={destination.Root} destination={destination.Destination} component={destination.Component} link={destination.LinkType} resolvedTarget={destination.Target}");
            }
            else if (e.Data.Contains("component"))
            {
                DiagnosticLog.Warning("Assets", "destination.validate", "ASSET_DESTINATION_UNAVAILABLE", $"destination={e.Data["component"]} component={e.Data["component"]} win32={e.Data["win32"]} link=none resolvedTarget=unavailable");
            }
            if (e is AggregateException aggregate)
            {
                foreach (Exception inner in aggregate.InnerExceptions)
                {
                    Detail(inner);
                }
            }
            else if (e.InnerException != null)
            {
                Detail(e.InnerException);
            }
        }
        Detail(error);
        DiagnosticsTelemetry.Event("assets", category, recoverable ? "info" : "warning", "automaticRecovery=" + recoverable);
    }

    /// <summary>
    /// Records the error in the shared failure state and derives the status and next check from it.
    /// Recoverable failures retry after 5 minutes on the first attempt and 15 minutes after that;
    /// non-recoverable ones wait 6 hours. With a null cache the state is not persisted.
    /// </summary>
    private static void Failure(Exception error, string package, string version, CacheSession cache)
    {
        _failedOperation = _operation;
        bool recoverable = AssetFailurePolicy.Record(_failure, package ?? "", version, error);
        _failure.ModVersion = ModVersion;
        // A non-recoverable error only reports installation failure if the required content does
        // not already verify.
        InstallationFailed = !recoverable && !RequiredPresent();
        InstallationNeedsDiskSpace = IsDiskFull(error);
        StatusLine = recoverable
            ? "GalriBex assets need repair; automatic recovery will retry shortly"
            : AssetFailurePolicy.PublicMessage(_failure.Category);
        LogFailure(error, package, version, recoverable);
        _nextCheck = !recoverable
            ? DateTime.UtcNow.AddHours(6)
            : DateTime.UtcNow.AddMinutes(_failure.Attempts == 1 ? 5 : 15);
        cache?.Write("failure.json", _failure);
    }

    /// <summary>
    /// Shape of installed.json: the package hash together with the manifest that was installed or
    /// matched.
    /// </summary>
    private sealed class AssetReceipt
    {
        public string Sha256 { get; set; }
        public AssetPackManifest Manifest { get; set; }
    }

    /// <summary>
    /// Installs a package staged by CheckAsync. It runs at startup, before anything else has opened
    /// the content files.
    /// </summary>
    private static void ApplyPending(CacheSession cache)
    {
        if (!cache.Fs.Exists(cache.Cache, "pending.json"))
        {
            return;
        }
        var release = cache.Read<GalriBexUpdateManifest>("pending.json");
        if (release == null || !AssetPackInstaller.IsHash(release.AssetsSha256))
        {
            throw new InvalidDataException("Invalid pending assets");
        }
        // A package that already failed terminally is not retried; only the status is refreshed.
        if (_failure.Package == release.AssetsSha256 && _failure.Terminal)
        {
            InstallationFailed = !RequiredPresent();
            StatusLine = AssetFailurePolicy.PublicMessage(_failure.Category);
            return;
        }
        while (true)
        {
            try
            {
                // The same stream is validated and then installed, and the candidate manifest is
                // stored for RequiredPresent.
                using (var input = cache.Fs.File(cache.Cache, release.AssetsSha256 + ".zip", false))
                {
                    _operation = "package.validate_pending";
                    _candidateManifest = AssetPackInstaller.Validate(input, release.AssetsSha256, ModVersion, _digest);
                    // The version check applies only when pending.json recorded a version.
                    if (!string.IsNullOrEmpty(release.AssetsVersion) &&
                        _candidateManifest.Version != release.AssetsVersion)
                    {
                        throw new InvalidDataException("Pending asset version does not match the package");
                    }
                    _operation = "package.install_pending";
                    AssetPackManifest manifest = AssetPackInstaller.Install(input, release.AssetsSha256, ModVersion, _digest, Root, Content);
                    // The receipt is written before pending.json is removed. If that deletion
                    // throws, the loop records the failure and validates and installs again.
                    cache.Write("installed.json", new AssetReceipt { Sha256 = release.AssetsSha256, Manifest = manifest });
                    StatusLine = "GalriBex assets ready (" + manifest.Version + ")";
                }
                cache.Fs.DeleteFile(cache.Cache, "pending.json");
                ClearFailure(cache);
                DiagnosticLog.Info("Assets", "package.install_pending", "ASSET_INSTALL_COMPLETE", "package=GalriBex.assets sha256=" + release.AssetsSha256 + " version=" + release.AssetsVersion + " result=files_verified");
                // The archive is no longer needed once installed; if it cannot be deleted it stays
                // in the cache and the install still counts as complete.
                try { cache.Fs.DeleteFile(cache.Cache, release.AssetsSha256 + ".zip"); }
                catch (IOException error) { DiagnosticLog.Warning("Assets", "cache.cleanup", "ASSET_CACHE_CLEANUP_DEFERRED", "result=installed retry=next_startup", error); }
                catch (UnauthorizedAccessException error) { DiagnosticLog.Warning("Assets", "cache.cleanup", "ASSET_CACHE_CLEANUP_DEFERRED", "result=installed retry=next_startup", error); }
                break;
            }
            catch (Exception error)
            {
                Failure(error, release.AssetsSha256, release.AssetsVersion, cache);
                // A missing archive cannot appear by retrying, so the loop stops after recording
                // the failure.
                if (_failure.Terminal || error is FileNotFoundException or DirectoryNotFoundException)
                {
                    break;
                }
                Thread.Sleep(250 * _failure.Attempts);
            }
        }
    }

    /// <summary>
    /// Resets the failure state and flags and deletes failure.json. A null recoveryResult marks a
    /// manual retry reset: it logs a trace and keeps _failedOperation; any other value logs a
    /// recovery if a failure existed.
    /// </summary>
    private static void ClearFailure(CacheSession cache, string recoveryResult = "files_verified")
    {
        if (recoveryResult == null)
        {
            DiagnosticLog.Trace("Assets", "retry.reset", "ASSET_RETRY_STATE_RESET", "action=manual_retry verification=pending");
        }
        else
        {
            if (_failure.Attempts > 0 || _failedOperation != null)
            {
                DiagnosticLog.Recovered("Assets", _failedOperation ?? _operation, "ASSET_OPERATION_RECOVERED", $"attempts={_failure.Attempts} result={recoveryResult}");
            }
            _failedOperation = null;
        }
        _failure = new AssetFailureState();
        InstallationFailed = false;
        InstallationNeedsDiskSpace = false;
        if (cache.Fs.Exists(cache.Cache, "failure.json"))
        {
            cache.Fs.DeleteFile(cache.Cache, "failure.json");
        }
    }

    private static void CheckRelease(GalriBexUpdateManifest release)
    {
        if (release == null)
        {
            throw new HttpRequestException("Release metadata unavailable");
        }
        if (!AssetPackInstaller.IsHash(release.AssetsSha256) ||
            release.AssetsSize <= 0 || release.AssetsSize > 1024 * 1024 * 1024L ||
            !UpdateManifestClient.TryResolveDownloadUrl(release.AssetsUrl, out _) ||
            !Version.TryParse(release.AssetsVersion, out _))
        {
            throw new InvalidDataException("Invalid asset release metadata");
        }
        if (!Version.TryParse(release.AssetsMinModVersion, out Version required) ||
            new Version(ModVersion) < required ||
            release.AssetsHandheldDigest != _digest)
        {
            throw new InvalidDataException("Asset pack needs matching GalriBex code");
        }
    }

    /// <summary>
    /// Background check started by Update. Every exit path deletes the .part file, disposes the
    /// cache and clears _busy.
    /// </summary>
    private static async Task CheckAsync(bool force, UpdateRequestContext context = null)
    {
        context ??= GalriBexCloudSyncModule.CaptureUpdateRequestContext();
        CacheSession cache = null;
        // A random name per check, in the pattern Init's startup cleanup deletes.
        string part = "download-" + Guid.NewGuid().ToString("N") + ".part";
        GalriBexUpdateManifest release = null;
        try
        {
            cache = new CacheSession();
            // A terminal recovery failure stops automatic checks, but a forced check goes on.
            if (_failure.Package == "recovery-state" && _failure.Terminal && !force)
            {
                return;
            }
            _operation = "release.fetch";
            release = TestRelease != null
                ? await TestRelease(force).ConfigureAwait(false)
                : await UpdateManifestClient.FetchAsync(force, true, context).ConfigureAwait(false);
            if (!context.IsCurrent)
            {
                // A check dropped because the service, token or cloud generation changed runs
                // again at once under the current one.
                _manual |= force;
                _nextCheck = DateTime.UtcNow;
                return;
            }
            if (release == null)
            {
                throw new HttpRequestException("Release metadata unavailable");
            }
            // Not yet published is a status, not a failure, so the six-hour schedule from Update
            // stands.
            if (string.IsNullOrEmpty(release.AssetsUrl))
            {
                StatusLine = "GalriBex asset pack has not been published yet";
                return;
            }
            CheckRelease(release);
            if (_failure.Package == release.AssetsSha256 && _failure.Terminal && !force)
            {
                return;
            }
            if (force)
            {
                // A forced check discards the earlier failure state so attempt counting starts
                // over.
                ClearFailure(cache, null);
            }
            if (cache.Fs.Exists(cache.Cache, "installed.json"))
            {
                try
                {
                    var receipt = cache.Read<AssetReceipt>("installed.json");
                    // Skips the download when the receipt names this exact release and digest and
                    // its files still match on disk.
                    if (receipt?.Manifest != null && receipt.Sha256 == release.AssetsSha256 &&
                        receipt.Manifest.HandheldDigest == _digest &&
                        receipt.Manifest.Version == release.AssetsVersion &&
                        AssetPackInstaller.Matches(receipt.Manifest, Root, Content, out _))
                    {
                        StatusLine = "GalriBex assets ready (" + receipt.Manifest.Version + ")";
                        ClearFailure(cache);
                        return;
                    }
                }
                catch (JsonException error)
                {
                    // Only malformed JSON falls through to a fresh download; other read errors
                    // reach the outer catch.
                    DiagnosticLog.Warning("Assets", "receipt.read", "ASSET_RECEIPT_INVALID", "recovery=redownload_and_verify", error);
                }
            }

            string archiveName = release.AssetsSha256 + ".zip";
            bool cached = false;
            if (cache.Fs.Exists(cache.Cache, archiveName))
            {
                try
                {
                    using var input = cache.Fs.File(cache.Cache, archiveName, false);
                    AssetPackInstaller.Validate(input, release.AssetsSha256, ModVersion, _digest);
                    cached = true;
                }
                catch (InvalidDataException error)
                {
                    // A cached archive that fails validation is deleted and downloaded again;
                    // other exceptions propagate.
                    DiagnosticLog.Warning("Assets", "cache.verify", "ASSET_CACHED_ARCHIVE_INVALID", "sha256=" + release.AssetsSha256 + " recovery=redownload", error);
                    cache.Fs.DeleteFile(cache.Cache, archiveName);
                }
            }
            if (!cached)
            {
                _operation = "package.download";
                DiagnosticLog.Trace("Assets", _operation, "ASSET_DOWNLOAD_STARTED", $"package=GalriBex.assets sha256={release.AssetsSha256} version={release.AssetsVersion} expectedBytes={release.AssetsSize}");
                StatusLine = "Downloading GalriBex assets";
                DownloadInProgress = true;
                ProgressPercent = 0;
                DownloadedMb = 0;
                // Rounds up to whole megabytes with a minimum of 1. For example, 1,500,000 bytes
                // gives (1,500,000 + 1,048,575) / 1,048,576 = 2.
                TotalMb = (int)Math.Max(1, (release.AssetsSize + 1024 * 1024 - 1) / (1024 * 1024));
                // CheckRelease has already confirmed that this resolves, so the result is not
                // checked again.
                UpdateManifestClient.TryResolveDownloadUrl(release.AssetsUrl, out Uri url);
                using var transfer = new CancellationTokenSource(DownloadTotalTimeout);
                using (var transferRequest = new HttpRequestMessage(HttpMethod.Get, url))
                {
                    context.ApplyAuth(transferRequest);
                    HttpResponseMessage response = await Send(transferRequest, transfer.Token).ConfigureAwait(false);
                    // The context can change while waiting for headers; the response is dropped
                    // and the check reruns at once under the new context.
                    if (!context.IsCurrent)
                    {
                        response.Dispose();
                        _manual |= force;
                        _nextCheck = DateTime.UtcNow;
                        return;
                    }
                    // On a paired auth rejection, the error code is reported, public metadata is
                    // fetched and validated, and the download is retried without auth. The archive
                    // name and size follow the new release.
                    if (context.IsPaired && (response.StatusCode == HttpStatusCode.Unauthorized
                        || response.StatusCode == HttpStatusCode.Forbidden))
                    {
                        using (response)
                        {
                            string payloadCode = await AssetDownloadTransfer.ReadAuthErrorAsync(
                                response.Content, DownloadIdleTimeout, transfer.Token).ConfigureAwait(false);
                            GalriBexCloudSyncModule.HandleUpdateAuthRejected(
                                response, payloadCode, context);
                        }
                        release = await UpdateManifestClient.FetchPublicAsync(context).ConfigureAwait(false);
                        CheckRelease(release);
                        UpdateManifestClient.TryResolveDownloadUrl(release.AssetsUrl, out url);
                        archiveName = release.AssetsSha256 + ".zip";
                        TotalMb = (int)Math.Max(1, (release.AssetsSize + 1024 * 1024 - 1) / (1024 * 1024));
                        using var retryRequest = new HttpRequestMessage(HttpMethod.Get, url);
                        response = await Send(retryRequest, transfer.Token).ConfigureAwait(false);
                    }
                    using (response)
                    {
                        response.EnsureSuccessStatusCode();
                    // A declared Content-Length must equal the expected size; a missing length is
                    // allowed and checked while reading.
                    if (response.Content.Headers.ContentLength.HasValue &&
                        response.Content.Headers.ContentLength != release.AssetsSize)
                    {
                        throw new HttpRequestException("Asset download size changed");
                    }
                    using var source = await response.Content.ReadAsStreamAsync(transfer.Token).ConfigureAwait(false);
                    using var output = cache.Fs.File(cache.Cache, part, true);
                    var buffer = new byte[65536];
                    long written = 0;
                    int read;
                    while ((read = await AssetDownloadTransfer.ReadAsync(
                        source, buffer, DownloadIdleTimeout, transfer.Token).ConfigureAwait(false)) > 0)
                    {
                        written += read;
                        // Checked before writing, so at most AssetsSize bytes reach the .part
                        // file.
                        if (written > release.AssetsSize)
                        {
                            throw new InvalidDataException("Asset download exceeded expected size");
                        }
                        await output.WriteAsync(buffer.AsMemory(0, read), transfer.Token)
                            .ConfigureAwait(false);
                        DownloadedMb = (int)(written / 1048576);
                        // For example, 52,428,800 of 104,857,600 bytes gives 50.
                        ProgressPercent = (int)((written * 100L) / release.AssetsSize);
                    }
                    if (written != release.AssetsSize)
                    {
                        throw new HttpRequestException("Asset download was interrupted");
                    }
                    output.Flush(true);
                    _operation = "package.verify_download";
                    // Validates the written .part through the same handle before it is renamed.
                    AssetPackInstaller.Validate(output, release.AssetsSha256, ModVersion, _digest);
                    }
                }
                // The rename runs after the streams are closed, so only a fully validated download
                // gets the archive name.
                cache.Fs.MoveFile(cache.Cache, part, archiveName);
            }

            _operation = "package.verify_installation";
            AssetPackManifest manifest;
            using (var archive = cache.Fs.File(cache.Cache, archiveName, false))
            {
                // Validated again from the final file; this manifest becomes the candidate
                // RequiredPresent trusts.
                manifest = AssetPackInstaller.Validate(archive, release.AssetsSha256, ModVersion, _digest);
            }
            _candidateManifest = manifest;
            if (manifest.Version != release.AssetsVersion)
            {
                throw new InvalidDataException("Asset package version differs from release metadata");
            }
            // Files already on disk match, so no restart is needed and only the receipt is
            // recorded.
            if (AssetPackInstaller.Matches(manifest, Root, Content))
            {
                cache.Write("installed.json", new AssetReceipt { Sha256 = release.AssetsSha256, Manifest = manifest });
                ClearFailure(cache);
                StatusLine = "GalriBex assets ready (" + manifest.Version + ")";
            }
            else
            {
                // Destinations are checked now so problems surface before the restart; the install
                // itself happens in ApplyPending at the next startup.
                AssetPackInstaller.CheckDestinations(manifest, Root, Content);
                cache.Write("pending.json", release);
                ClearFailure(cache, "download_verified_restart_required");
                // Blocks further Update checks for the rest of this session.
                RestartRequired = true;
                StatusLine = "GalriBex assets downloaded — restart BONELAB to finish installation";
                DiagnosticsTelemetry.Event("assets", "download_ready", "info", release.AssetsVersion);
                DiagnosticLog.Info("Assets", "package.stage", "ASSET_DOWNLOAD_VERIFIED", "package=GalriBex.assets sha256=" + release.AssetsSha256 + " version=" + release.AssetsVersion + " result=restart_required");
            }
        }
        catch (Exception error)
        {
            try
            {
                // A failure without metadata keeps the previously recorded package identity.
                Failure(error, release?.AssetsSha256 ?? _failure.Package, release?.AssetsVersion, cache);
            }
            catch (Exception recordError)
            {
                // If recording the failure itself throws, for example while writing failure.json,
                // the status is set directly and the recording error is logged as non-recoverable.
                InstallationFailed = !RequiredPresent();
                StatusLine = AssetFailurePolicy.PublicMessage(AssetFailurePolicy.Category(error));
                LogFailure(recordError, "", "", false);
            }
        }
        finally
        {
            if (cache != null)
            {
                // Failure to delete the part is only logged; startup cleanup deletes files with
                // this name pattern.
                try { if (cache.Fs.Exists(cache.Cache, part)) { cache.Fs.DeleteFile(cache.Cache, part); } }
                catch (Exception error) { DiagnosticLog.Warning("Assets", "download.cleanup", "ASSET_TEMP_CLEANUP_DEFERRED", "retry=next_startup", error); }
                cache.Dispose();
            }
            DownloadInProgress = false;
            _busy = false;
        }
    }
}
