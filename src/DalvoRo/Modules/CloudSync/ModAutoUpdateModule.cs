/*
 * Keeps the mod's own DLL up to date from checks started by the repeatedly called Update method.
 * Update decides when a check is due: on the timer, on a manual request, when the updater is
 * turned on, or when the device token or service URL changes. It then runs CheckAndInstallAsync on
 * a worker task, with _busy allowing only one check at a time. That task fetches the manifest,
 * compares versions, and downloads to a .part file checked by size and SHA-256. It passes the
 * staged file back through _pendingInstall, and a later Update call swaps it into place and sets
 * the restart flags. Init is expected to run before Update, because it sets the updates folder
 * that staging paths are built from.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Background updater for the shipped GarsaNor.dll.
///
/// Stage the release outside Mods, retire the loaded DLL to a .old path, then move the staged DLL
/// into place. Remove retired builds on the next launch when their file locks have cleared.
/// </summary>
internal static class ModAutoUpdateModule {
    private const string TargetDllName = "GarsaNor.dll";
    private const string RetiredSuffix = ".old";
    /// <summary>
    /// The first check waits 20 seconds after Init. Later checks repeat every 6 hours after a
    /// result, every 20 minutes after a failure, and every 5 minutes when no DLL is offered.
    /// </summary>
    private const double InitialCheckDelaySeconds = 20.0;
    private const double CheckIntervalHours = 6.0;
    private const double RetryIntervalMinutes = 20.0;
    private const double UnavailableRetryMinutes = 5.0;
    /// <summary>
    /// Download size bounds are 131,072 bytes (128 KiB) to 134,217,728 bytes (128 MiB). Anything
    /// outside them is rejected or treated as truncated.
    /// </summary>
    private const long MinimumPlausibleBytes = 128L * 1024;
    private const long MaximumPlausibleBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Computed once from the loaded assembly. It therefore stays the pre-update version for the
    /// whole session, even after a new DLL has been swapped in.
    /// </summary>
    private static readonly string CurrentVersion = ResolveCurrentVersion();
    /// <summary>
    /// The timeout bounds each SendAsync. The response body is bounded separately by the idle and
    /// total download timeouts below.
    /// </summary>
    private static readonly HttpClient Http = new() {
        Timeout = TimeSpan.FromMinutes(5)
    };

    // Allow slow servers while still aborting silent stalls.
    internal static TimeSpan DownloadIdleTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Each DownloadAsync call, including the public-channel retry, gets its own
    /// CancellationTokenSource built from this total.
    /// </summary>
    internal static TimeSpan DownloadTotalTimeout = TimeSpan.FromMinutes(10);

    /// <summary>
    /// Set together with RestartRequired only after a successful file swap. It is cleared when a
    /// check finds nothing newer and no restart is pending.
    /// </summary>
    internal static bool UpdateReady { get; private set; }

    internal static bool RestartRequired { get; private set; }

    internal static string InstalledVersion => CurrentVersion;

    /// <summary>
    /// Once a build has been swapped in, later checks keep the restart status instead of
    /// overwriting it with "current" or "unavailable" text.
    /// </summary>
    internal static bool RestartPending => RestartRequired && UpdateReady;

    internal static string LatestVersion { get; private set; } = CurrentVersion;
    internal static string StatusLine { get; private set; } = $"GalriBex {CurrentVersion} is current";
    internal static string NoticeLine { get; private set; } = "";
    internal static string LatestNotes { get; private set; } = "";

    /// <summary>
    /// Hand-off from the worker task to Update. Because it is written and taken with
    /// Interlocked.Exchange, each staged build is applied at most once.
    /// </summary>
    private static PendingInstall _pendingInstall;
    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _pEnabled;
    private static DateTime _nextCheckAtUtc;
    /// <summary>
    /// Volatile because the worker task reads and writes these flags while Update runs on another
    /// thread.
    /// </summary>
    private static volatile bool _busy;
    private static volatile bool _manualCheckRequested;
    private static string _updateDirectory;
    /// <summary>
    /// Empty until the first swap in this process. After that it replaces CurrentVersion as the
    /// baseline for version comparisons.
    /// </summary>
    private static string _installedThisSession = "";
    /// <summary>
    /// Null until the first Update call, so the first call only records the token and URL and does
    /// not count as an identity change.
    /// </summary>
    private static string _observedDeviceToken;
    private static string _observedServiceUrl;
    private static bool _wasEnabled;

    /// <summary>
    /// SavePrefs mirrors this value into the preference. Update detects a false-to-true transition
    /// through _wasEnabled.
    /// </summary>
    internal static bool Enabled = true;

    /// <summary>
    /// The saved preference value overrides the default of true. The preference is then written
    /// back, so the entry exists on disk.
    /// </summary>
    internal static void Init() {
        _prefs = MelonPreferences.CreateCategory("GalriBex_AutoUpdate");
        _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
        Enabled = _pEnabled.Value;

        _updateDirectory = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Updates");
        // A failure here is ignored. DownloadAsync and ReserveRetiredPath try to create the folder
        // again before they use it.
        try { Directory.CreateDirectory(_updateDirectory); } catch { }

        ConfigureHttpClient();
        // Runs before any download, so retired builds from the previous session are removed once
        // their locks have cleared.
        SweepRetiredBuilds();
        SavePrefs();

        _nextCheckAtUtc = DateTime.UtcNow.AddSeconds(InitialCheckDelaySeconds);
        _wasEnabled = Enabled;
        MelonLogger.Msg($"[AutoUpdate] Module initialized | current {CurrentVersion} | enabled {Enabled}");
    }

    /// <summary>
    /// Applies a staged install first, so the file swap always happens on the thread that calls
    /// Update. It then decides whether to start a background check.
    /// </summary>
    internal static void Update() {
        ApplyPendingInstall();

        string observedDeviceToken = GalriBexCloudSyncModule.DeviceToken ?? "";
        string serviceUrl = GalriBexCloudSyncModule.ServiceUrl;
        // An identity change needs a previous observation. Either a different token (a null token
        // counts as "") or a different service URL qualifies.
        bool identityChanged = _observedDeviceToken != null &&
                               (!string.Equals(_observedDeviceToken, observedDeviceToken, StringComparison.Ordinal) ||
                                !string.Equals(_observedServiceUrl, serviceUrl, StringComparison.Ordinal));
        _observedDeviceToken = observedDeviceToken;
        _observedServiceUrl = serviceUrl;

        bool becameEnabled = Enabled && !_wasEnabled;
        _wasEnabled = Enabled;
        // A changed account, or switching the updater on, forces an immediate check with a forced
        // manifest refresh.
        if (Enabled && (identityChanged || becameEnabled)) RequestManualCheck();

        // When the updater is disabled, only an explicit request still runs a check: a manual
        // check, a notes refresh or an identity retry.
        if (!Enabled && !_manualCheckRequested) return;
        if (!_manualCheckRequested && DateTime.UtcNow < _nextCheckAtUtc) return;
        // The request flag is not cleared on this early return. A request that arrives during a
        // running check is therefore served on a later call.
        if (_busy) return;

        bool forceRefresh = _manualCheckRequested;
        _manualCheckRequested = false;
        _busy = true;
        // Captured on this thread. RetryForChangedIdentity can later use IsCurrent to discard
        // results that belong to an earlier identity.
        var context = GalriBexCloudSyncModule.CaptureUpdateRequestContext();
        // Fire-and-forget is acceptable here because CheckAndInstallAsync catches its own
        // exceptions and clears _busy in finally.
        _ = Task.Run(() => CheckAndInstallAsync(forceRefresh, context));
    }

    internal static void RequestManualCheck() {
        _manualCheckRequested = true;
        _nextCheckAtUtc = DateTime.UtcNow;
        StatusLine = "Checking for GalriBex update...";
    }

    /// <summary>
    /// Queues a check only when the updater is enabled, idle and has no cached notes. Unlike
    /// RequestManualCheck, it does nothing while a check is running.
    /// </summary>
    internal static void RequestNotesRefreshIfMissing() {
        if (!Enabled || _busy || !string.IsNullOrWhiteSpace(LatestNotes)) return;
        _manualCheckRequested = true;
        _nextCheckAtUtc = DateTime.UtcNow;
        StatusLine = "Loading current release notes...";
    }

    internal static void SavePrefs() {
        // Does nothing before Init, because the category and entry are created there.
        if (_prefs == null) return;
        _pEnabled.Value = Enabled;
        _prefs.SaveToFile(dontWarn: false);
    }

    /// <summary>
    /// Every exit path either sets the next check time or hands off a pending install. The finally
    /// block clears _busy so that Update can start another check.
    /// </summary>
    private static async Task CheckAndInstallAsync(bool forceRefresh, UpdateRequestContext context = null) {
        context ??= GalriBexCloudSyncModule.CaptureUpdateRequestContext();
        try {
            ReportCheck("check_started", forceRefresh ? "Refreshing release metadata" : "Checking release metadata");
            GalriBexUpdateManifest manifest = await UpdateManifestClient.FetchAsync(forceRefresh, whenNeeded: true, context).ConfigureAwait(false);
            // The manifest result is dropped if the identity changed while it was being fetched.
            if (RetryForChangedIdentity(context)) return;
            if (manifest == null) {
                StatusLine = string.IsNullOrWhiteSpace(UpdateManifestClient.LastError)
                    ? "Update check could not reach the GalriBex service"
                    : "Update check failed: " + UpdateManifestClient.LastError;
                ReportCheck("check_failed", StatusLine);
                ScheduleRetry();
                return;
            }

            string remoteVersion = CleanVersion(manifest.Version);
            string channelLabel = DescribeChannel(manifest);

            // Either condition means no DLL is offered to this identity. For example, a blank
            // manifest Version becomes "0.0.0" through CleanVersion.
            if (string.Equals(manifest.Channel, "assets", StringComparison.OrdinalIgnoreCase)
                || (remoteVersion == "0.0.0" && string.IsNullOrWhiteSpace(manifest.DllUrl))) {
                // Status is reset only when no swapped-in build is waiting for a restart.
                // Otherwise the restart message is restored.
                if (!RestartPending) {
                    UpdateReady = false;
                    LatestVersion = CurrentVersion;
                    LatestNotes = "";
                    NoticeLine = "";
                    StatusLine = GalriBexCloudSyncModule.IsPaired
                        ? "No GalriBex DLL is available for this paired account; check website access"
                        : "Pair this device with an eligible GalriBex account to receive restricted updates";
                } else {
                    RestoreRestartStatus();
                }
                ReportCheck("release_unavailable", RestartPending
                    ? "No DLL offered; keeping the installed update and restart notice"
                    : StatusLine);
                _nextCheckAtUtc = DateTime.UtcNow.AddMinutes(UnavailableRetryMinutes);
                return;
            }

            // Installing in this process may update the file name while leaving the old
            // assembly object in memory. The manifest is therefore not authoritative about
            // the loaded session: once this exact build is staged, never stage it again.
            if (string.Equals(remoteVersion, _installedThisSession, StringComparison.OrdinalIgnoreCase)) {
                LatestVersion = remoteVersion;
                LatestNotes = (manifest.Notes ?? "").Trim();
                RestoreRestartStatus();
                ReportCheck("restart_required", StatusLine);
                _nextCheckAtUtc = DateTime.UtcNow.AddHours(CheckIntervalHours);
                return;
            }

            // Example: loaded 1.2.0 and installed 1.3.0 this session. An offered 1.3.1 is compared
            // with 1.3.0 and is downloaded; an offered 1.2.5 is not.
            string earlierSessionInstall = string.IsNullOrWhiteSpace(_installedThisSession)
                ? CurrentVersion
                : _installedThisSession;
            if (!IsNewerVersion(remoteVersion, earlierSessionInstall)) {
                if (!RestartPending) {
                    LatestVersion = remoteVersion;
                    LatestNotes = (manifest.Notes ?? "").Trim();
                    UpdateReady = false;
                    NoticeLine = "";
                    StatusLine = channelLabel;
                } else {
                    RestoreRestartStatus();
                }
                ReportCheck("no_newer_release", $"Running {CurrentVersion}; offered {remoteVersion}; {channelLabel}");
                _nextCheckAtUtc = DateTime.UtcNow.AddHours(CheckIntervalHours);
                return;
            }

            LatestVersion = remoteVersion;
            LatestNotes = (manifest.Notes ?? "").Trim();

            // A published version without a resolvable URL is shown as available but not
            // downloadable, and it is retried in 20 minutes.
            if (!UpdateManifestClient.TryResolveDownloadUrl(manifest.DllUrl, out Uri dllUrl)) {
                StatusLine = "GalriBex " + LatestVersion + " is published but has no usable HTTPS download URL";
                NoticeLine = "<b>GALRIBEX " + LatestVersion + " AVAILABLE</b>  |  DOWNLOAD URL MISSING";
                ReportCheck("download_url_missing", StatusLine);
                ScheduleRetry();
                return;
            }

            // The name carries the version, for example TargetDllName + ".1.3.1.staged". Such a
            // file is swept at the next Init if it was never installed.
            string staged = Path.Combine(_updateDirectory, TargetDllName + "." + LatestVersion + ".staged");
            // DownloadAsync sets StatusLine itself on most failures, so only the event and the
            // retry time are handled here.
            bool downloaded = await DownloadAsync(dllUrl, staged, manifest.DllSha256, true, context, manifest.DllSize).ConfigureAwait(false);
            if (!downloaded) {
                ReportCheck("download_failed", StatusLine);
                ScheduleRetry();
                return;
            }
            // Checked again after the transfer, because the identity may have changed during a
            // long download. The staged file is then discarded.
            if (RetryForChangedIdentity(context)) {
                try { File.Delete(staged); } catch { }
                return;
            }

            // The main thread picks this up in Update() and performs the file swap.
            Interlocked.Exchange(ref _pendingInstall, new PendingInstall {
                Context = context,
                Path = staged,
                Version = LatestVersion,
                Notes = LatestNotes
            });
            // MaxValue stops timed checks until ApplyPendingInstall or a failure sets a new time.
            // Manual requests still get past it in Update.
            _nextCheckAtUtc = DateTime.MaxValue;
        }
        catch (Exception ex) {
            StatusLine = "Update check failed: " + Short(ex.Message);
            ReportCheck("check_failed", StatusLine);
            ScheduleRetry();
        }
        finally {
            _busy = false;
        }
    }

    /// <summary>
    /// Taking and clearing the slot in one atomic step means a build handed off by the worker is
    /// applied once.
    /// </summary>
    private static void ApplyPendingInstall() {
        PendingInstall pending = Interlocked.Exchange(ref _pendingInstall, null);
        if (pending == null) return;
        // A swap is not done for an identity that is no longer current, and the staged file is
        // deleted.
        if (RetryForChangedIdentity(pending.Context)) {
            try { File.Delete(pending.Path); } catch { }
            return;
        }

        if (!InstallStagedBuild(pending.Path, pending.Version)) {
            ReportCheck("install_failed", StatusLine);
            ScheduleRetry();
            return;
        }

        LatestVersion = pending.Version;
        LatestNotes = pending.Notes;
        RestartRequired = UpdateReady = true;
        // Recording this version makes later checks that offer the same build restore the restart
        // status instead of staging it again.
        _installedThisSession = pending.Version;
        RestoreRestartStatus();
        NoticeLine = $"<b>GALRIBEX {pending.Version} INSTALLED</b>  |  RESTART BONELAB TO FINISH";
        DiagnosticsTelemetry.Event("autoupdate", "update_installed", "info", StatusLine);
        _nextCheckAtUtc = DateTime.UtcNow.AddHours(CheckIntervalHours);
    }

    /// <summary>
    /// Returns true when the captured context is stale. MinValue plus the manual flag make the next
    /// Update start a forced check, even if the updater is disabled.
    /// </summary>
    private static bool RetryForChangedIdentity(UpdateRequestContext context) {
        if (context.IsCurrent) return false;
        StatusLine = "Update account changed; checking again...";
        _manualCheckRequested = true;
        _nextCheckAtUtc = DateTime.MinValue;
        ReportCheck("account_changed", "Discarded the previous account's update result; retrying");
        return true;
    }

    private static void RestoreRestartStatus() {
        StatusLine = "GalriBex " + _installedThisSession + " installed; restart BONELAB to load it";
    }

    private static void ReportCheck(string result, string detail) {
        string line = $"[AutoUpdate] {result} | running {CurrentVersion} | paired {GalriBexCloudSyncModule.IsPaired} | {detail}";
        // Only these four results are logged as warnings and sent with "warning" telemetry. All
        // other results use info.
        bool problem = result == "check_failed" || result == "download_failed" || result == "download_url_missing" || result == "install_failed";
        if (problem) MelonLogger.Warning(line);
        else MelonLogger.Msg(line);
        DiagnosticsTelemetry.Event("autoupdate", result, problem ? "warning" : "info", detail);
    }

    /// <summary>
    /// Streams the body into destination + ".part", checks size and SHA-256, then renames it onto
    /// destination. On 401 or 403 for a paired, authenticated request, it falls back once to the
    /// public manifest. The recursive call is unauthenticated, so it cannot take that branch again.
    /// </summary>
    private static async Task<bool> DownloadAsync(
        Uri url, string destination, string expectedSha256, bool authenticated = true,
        UpdateRequestContext context = null, long expectedSize = 0) {
        context ??= GalriBexCloudSyncModule.CaptureUpdateRequestContext();
        using var transfer = new CancellationTokenSource(DownloadTotalTimeout);
        string temp = destination + ".part";
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            using var request = new HttpRequestMessage(HttpMethod.Get, url);
            using HttpResponseMessage response = await SendUpdateRequestAsync(request, authenticated, context, transfer.Token).ConfigureAwait(false);
            // A response for a superseded identity is dropped without changing StatusLine.
            if (!context.IsCurrent) return false;
            if (authenticated && context.IsPaired
                              && (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
                                  || response.StatusCode == System.Net.HttpStatusCode.Forbidden)) {
                string reason = await AssetDownloadTransfer.ReadAuthErrorAsync(response.Content, DownloadIdleTimeout, transfer.Token).ConfigureAwait(false);
                GalriBexCloudSyncModule.HandleUpdateAuthRejected(response, reason, context);
                GalriBexUpdateManifest publicManifest = await UpdateManifestClient.FetchPublicAsync(context).ConfigureAwait(false);
                if (publicManifest != null
                    && UpdateManifestClient.TryResolveDownloadUrl(publicManifest.DllUrl, out Uri publicUrl)
                    && !string.IsNullOrWhiteSpace(publicManifest.DllSha256)) {
                    // The public channel is used only when it has a resolvable URL and a non-empty
                    // SHA-256. Its version is checked against the same session baseline as the
                    // main check.
                    StatusLine = "Account download unavailable - using public channel";
                    string candidate = CleanVersion(publicManifest.Version);
                    string loaded = string.IsNullOrWhiteSpace(_installedThisSession) ? CurrentVersion : _installedThisSession;
                    if (!IsNewerVersion(candidate, loaded)) {
                        if (RestartPending) RestoreRestartStatus();
                        else StatusLine = "No newer public GalriBex update is available";
                        return false;
                    }
                    LatestVersion = candidate;
                    LatestNotes = (publicManifest.Notes ?? "").Trim();
                    return await DownloadAsync(publicUrl, destination, publicManifest.DllSha256, false, context, publicManifest.DllSize)
                        .ConfigureAwait(false);
                }
                StatusLine = "No public update is available; check pairing and account access";
                return false;
            }
            if (!response.IsSuccessStatusCode) {
                StatusLine = $"GalriBex update download failed: HTTP {(int)response.StatusCode}";
                return false;
            }

            // A missing Content-Length counts as unknown (0). When both the header and the
            // manifest size are known they must match; for example, a header of 500000 against a
            // manifest size of 499999 is rejected before reading.
            long expected = response.Content.Headers.ContentLength ?? 0;
            if (expected > MaximumPlausibleBytes || expectedSize > MaximumPlausibleBytes
                || expectedSize > 0 && expected > 0 && expected != expectedSize) {
                StatusLine = "GalriBex update rejected: implausible size";
                return false;
            }

            using (Stream source = await response.Content.ReadAsStreamAsync(transfer.Token).ConfigureAwait(false))
            using (var file = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true)) {
                byte[] buffer = new byte[64 * 1024];
                long written = 0;
                int read;
                while ((read = await AssetDownloadTransfer.ReadAsync(source, buffer, DownloadIdleTimeout, transfer.Token).ConfigureAwait(false)) > 0) {
                    await file.WriteAsync(buffer, 0, read, transfer.Token).ConfigureAwait(false);
                    written += read;
                    // The ceiling is enforced while streaming, so a missing or wrong
                    // Content-Length cannot push the file past 128 MiB. The exception is handled
                    // by the catch below.
                    if (written > MaximumPlausibleBytes) throw new InvalidDataException("Update exceeded the size ceiling");
                }
                // Too small, or different from either known size: for example, 131,071 bytes
                // always fails the minimum.
                if (written < MinimumPlausibleBytes
                    || (expectedSize > 0 && written != expectedSize)
                    || (expected > 0 && written != expected)) {
                    StatusLine = "GalriBex update download was truncated";
                    return false;
                }
            }

            // The hash runs after the using block has closed the file, so the complete written
            // contents are checked.
            if (!UpdateManifestClient.MatchesSha256(temp, expectedSha256)) {
                StatusLine = "GalriBex update rejected: checksum mismatch";
                DiagnosticsTelemetry.Event("autoupdate", "checksum_mismatch", "warning", url.Host);
                return false;
            }

            // Replaces an earlier staged copy of the same version before the rename.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temp, destination);
            return true;
        }
        catch (Exception ex) {
            StatusLine = "GalriBex update download failed: " + Short(ex.Message);
            DiagnosticsTelemetry.Event("autoupdate", "download_failed", "warning", Short(ex.Message));
            return false;
        }
        finally {
            // Removes a partial or rejected .part file. After a successful Move the file no longer
            // exists and nothing is deleted.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>
    /// Renames the live DLL aside rather than overwriting it, then moves the staged file into the
    /// freed path. The caller sets the restart flags only when this returns true.
    /// </summary>
    private static bool InstallStagedBuild(string stagedPath, string version, string livePath = null) {
        livePath ??= ResolveLiveDllPath();
        if (string.IsNullOrWhiteSpace(livePath)) {
            StatusLine = "Update downloaded, but the live DLL path could not be resolved";
            NoticeLine = "<b>GALRIBEX UPDATE READY</b>  |  LIVE DLL PATH UNKNOWN";
            return false;
        }

        string retiredPath = null;
        try {
            if (File.Exists(livePath)) {
                retiredPath = ReserveRetiredPath(livePath, version);
                File.Move(livePath, retiredPath);
            }
            File.Move(stagedPath, livePath);
            MelonLogger.Msg("[AutoUpdate] Installed " + version + " to " + livePath);
            if (retiredPath != null) MelonLogger.Msg("[AutoUpdate] Previous build retired to " + retiredPath + "; removed on next launch");
            return true;
        }
        catch (Exception ex) {
            // Restores the old build only when the live path is empty, which means retiring
            // succeeded but moving the staged file failed.
            if (retiredPath != null && !File.Exists(livePath)) {
                try { File.Move(retiredPath, livePath); }
                catch (Exception restoreEx) {
                    MelonLogger.Error("[AutoUpdate] Could not restore the previous build from " + retiredPath + ": " + restoreEx.Message);
                }
            }
            StatusLine = "GalriBex update could not be installed: " + Short(ex.Message);
            NoticeLine = "<b>GALRIBEX UPDATE READY</b>  |  CLOSE BONELAB AND RETRY";
            DiagnosticsTelemetry.Event("autoupdate", "install_failed", "warning", StatusLine);
            return false;
        }
    }

    private static string DescribeChannel(GalriBexUpdateManifest manifest) {
        if (string.Equals(manifest?.Channel, "early_access", StringComparison.OrdinalIgnoreCase)) {
            long days = Math.Max(0L, manifest.PublicInSeconds);
            // PublicInSeconds becomes whole days rounded up, with a minimum of 1. For example,
            // 90000 s → ceiling(1.04) = 2 days, and 0 or a negative value → 1 day.
            long number = Math.Max(1L, (long)Math.Ceiling(days / 86400.0));
            return $"Premium · Early Access — public in {number} day{(number == 1 ? "" : "s")}";
        }
        if (UpdateManifestClient.LastFetchUsedPublicFallback) return "Account download unavailable — using public channel";
        if (!GalriBexCloudSyncModule.IsPaired &&
            string.Equals(DalvoRo.Modules.Admin.AccessControlModule.ReleaseStage, "early_access", StringComparison.Ordinal))
            return "Pair this device to receive Patreon Early Access";
        return "Public release";
    }

    private static async Task<HttpResponseMessage> SendUpdateRequestAsync(
        HttpRequestMessage request, bool authenticated, UpdateRequestContext context, CancellationToken cancellation) {
        if (authenticated) context.ApplyAuth(request);
        // ResponseHeadersRead returns once the headers arrive, so DownloadAsync can stream the
        // body under its idle timeout.
        return await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellation).ConfigureAwait(false);
    }

    // Prefer the user's Updates folder so retries cannot overwrite a loaded DLL's retired copy.
    // If that folder is on another volume than the mod, fall back to an in-place timestamped name.
    private static string ReserveRetiredPath(string livePath, string version) {
        // A UTC stamp to the second keeps retirements of the same version made in different
        // seconds apart.
        string stamp = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
        string preferred = Path.Combine(_updateDirectory, $"{TargetDllName}.{version}.{stamp}{RetiredSuffix}");
        string fallback = livePath + "." + stamp + RetiredSuffix;
        try {
            Directory.CreateDirectory(_updateDirectory);
            // Compares volume roots. Both paths on the same drive → preferred; a different drive
            // or any exception → fallback beside the live DLL.
            if (string.Equals(Path.GetPathRoot(Path.GetFullPath(preferred)), Path.GetPathRoot(Path.GetFullPath(livePath)), StringComparison.OrdinalIgnoreCase))
                return preferred;
        } catch { }
        return fallback;
    }

    private static void SweepRetiredBuilds() {
        int removed = 0;
        removed += SweepRetiredIn(_updateDirectory);
        try {
            string livePath = ResolveLiveDllPath();
            string liveDir = string.IsNullOrWhiteSpace(livePath) ? null : Path.GetDirectoryName(livePath);
            if (!string.IsNullOrWhiteSpace(liveDir)) removed += SweepRetiredIn(liveDir);
        } catch { }
        if (removed > 0) MelonLogger.Msg($"[AutoUpdate] Removed {removed} retired build file(s)");
    }

    private static int SweepRetiredIn(string directory) {
        if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory)) return 0;
        int removed = 0;
        try {
            // A .old file that is still locked throws and is left for a later launch. Only .old
            // deletions are counted.
            foreach (string path in Directory.GetFiles(directory, "*.old")) {
                try { File.Delete(path); removed++; }
                catch { /* still loaded; later launch */ }
            }
            // Leftover staged and partial downloads are cleared too, in both the updates folder
            // and the live DLL folder.
            foreach (string path in Directory.GetFiles(directory, "*.staged")) {
                try { File.Delete(path); } catch { }
            }
            foreach (string path in Directory.GetFiles(directory, "*.part")) {
                try { File.Delete(path); } catch { }
            }
        } catch { /* files still locked or permission denied*/ }
        return removed;
    }

    /// <summary>
    /// Prefers the path the assembly was loaded from. It falls back to Mods/TargetDllName under the
    /// game root, or to "", which InstallStagedBuild treats as unresolved.
    /// </summary>
    private static string ResolveLiveDllPath() {
        try {
            string location = typeof(Core).Assembly.Location;
            if (!string.IsNullOrWhiteSpace(location) && File.Exists(location)) return location;
        }
        catch { }
        try { return Path.Combine(MelonEnvironment.GameRootDirectory, "Mods", TargetDllName); }
        catch { return ""; }
    }

    private static void ConfigureHttpClient() {
        // The guard stops the User-Agent from being added twice to the shared client if Init runs
        // again.
        if (Http.DefaultRequestHeaders.UserAgent.Count == 0)
            Http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("GalriBex-Mod", CurrentVersion));
    }

    private static void ScheduleRetry() {
        _nextCheckAtUtc = DateTime.UtcNow.AddMinutes(RetryIntervalMinutes);
    }

    private static string ResolveCurrentVersion() {
        try {
            Version version = typeof(Core).Assembly.GetName().Version;
            if (version != null && version.Major > 0)
                return $"{version.Major}.{version.Minor}.{version.Build}";
        }
        catch { }
        return "0.0.0";
    }

    /// <summary>
    /// For example, " v1.4.2-beta " → "1.4.2" and "1.4.2+build" → "1.4.2". Blank → "0.0.0". A
    /// separator at index 0 is left in place.
    /// </summary>
    private static string CleanVersion(string value) {
        if (string.IsNullOrWhiteSpace(value)) return "0.0.0";
        value = value.Trim();
        if (value.StartsWith("v", StringComparison.OrdinalIgnoreCase)) value = value.Substring(1);
        int split = value.IndexOfAny(new[] { '-', '+', ' ' });
        if (split > 0) value = value.Substring(0, split);
        return value;
    }

    /// <summary>
    /// Compares numerically when both values parse, so 1.10.0 counts as newer than 1.9.3. Otherwise
    /// it compares the raw, uncleaned strings ordinally, ignoring case.
    /// </summary>
    private static bool IsNewerVersion(string candidate, string current) {
        if (Version.TryParse(CleanVersion(candidate), out Version candidateVersion)
            && Version.TryParse(CleanVersion(current), out Version currentVersion))
            return candidateVersion > currentVersion;
        return string.Compare(candidate, current, StringComparison.OrdinalIgnoreCase) > 0;
    }

    /// <summary>
    /// Trims, then cuts anything longer than 140 characters to its first 140 plus "...". Blank
    /// input gives "no details".
    /// </summary>
    private static string Short(string value) {
        if (string.IsNullOrWhiteSpace(value)) return "no details";
        value = value.Trim();
        return value.Length > 140 ? value.Substring(0, 140) + "..." : value;
    }

    /// <summary>
    /// Snapshot passed from the worker to Update. Its Context lets ApplyPendingInstall discard the
    /// install if the identity changed before the swap.
    /// </summary>
    private sealed class PendingInstall {
        internal UpdateRequestContext Context;
        internal string Path;
        internal string Version;
        internal string Notes;
    }
}
