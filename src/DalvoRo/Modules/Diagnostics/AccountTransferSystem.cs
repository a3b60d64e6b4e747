/*
 * Two diagnostics helpers driven by per-frame and per-physics-step calls. MemoryReclaimModule
 * stores a reclaim request with a reason and starts it from Update: a managed garbage collection,
 * then Unity's asynchronous unused-asset unload. Update polls that unload until it finishes and
 * then logs how much private memory changed. OutOfBoundsDiagnostics samples the local rig's
 * position and velocity four times a second and reports non-finite or extreme values. While the
 * player is down, its FixedUpdate scans the rig's bodies and transforms for non-finite values. It
 * adds the most recent explosion and a Harmony-traced LabFusion message as context.
 */
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;
using UnityEngine;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.PlayerLifecycle;

namespace DalvoRo.Modules.Diagnostics
{
    internal static class MemoryReclaimModule
    {
        /// <summary>
        /// RequestReclaim drops a request that arrives within this many seconds of the last pass
        /// start. The request is not kept for later. ForceReclaim clears the window.
        /// </summary>
        private const float MinimumSecondsBetweenPasses = 120f;

        internal static bool Enabled = true;
        internal static string LastResult { get; private set; } = "No reclaim pass yet";
        /// <summary>
        /// Negative when private memory grew during the pass.
        /// </summary>
        internal static long LastReclaimedMb { get; private set; }

        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static System.Diagnostics.Process _process;
        /// <summary>
        /// Non-null while an unload is in flight. Request and Force ignore calls during that time,
        /// so only one pass runs at once.
        /// </summary>
        private static AsyncOperation _running;
        /// <summary>
        /// Non-null means a pass is queued for Update to start. A later ordinary request replaces
        /// the reason of an earlier queued one.
        /// </summary>
        private static string _pendingReason;
        /// <summary>
        /// Set by ForceReclaim. It lets the pass start during a milsim session and stops ordinary
        /// requests from replacing the manual reason.
        /// </summary>
        private static bool _manualPending;
        private static string _runningReason;
        private static double _beforeMb;
        private static long _startedTicks;
        /// <summary>
        /// Starts far in the past, so an early request passes the throttle. For example, at clock
        /// 0, 0 - (-999) = 999, which is at least 120.
        /// </summary>
        private static float _lastPassAt = -999f;

        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_MemoryReclaim");
            _pEnabled = _prefs.CreateEntry("Enabled", true);
            Enabled = _pEnabled.Value;

            // If this fails, _process stays null, ReadPrivateMb returns 0, and CompletePass
            // reports the counters as unavailable.
            try { _process = System.Diagnostics.Process.GetCurrentProcess(); }
            catch { }

            MelonLogger.Msg($"[MemoryReclaim] Module initialized | enabled {Enabled}");
        }

        internal static void SavePrefs()
        {
            // Before Init there is no preference entry to write.
            if (_pEnabled == null) return;

            _pEnabled.Value = Enabled;
            _prefs?.SaveToFile(false);
        }

        internal static void RequestReclaim(string reason)
        {
            if (!Enabled || _running != null || _manualPending) return;

            // Example: last pass started at 100 s, now 150 s; 50 < 120, so the request is
            // discarded.
            if (GalriBexClock.Now - _lastPassAt < MinimumSecondsBetweenPasses) return;

            _pendingReason = string.IsNullOrWhiteSpace(reason) ? "unspecified" : reason;
        }

        internal static void ForceReclaim(string reason)
        {
            // Enabled is not checked here. A forced pass queued while disabled waits in Update
            // until the module is enabled.
            if (_running != null) return;

            _lastPassAt = -999f;
            _pendingReason = string.IsNullOrWhiteSpace(reason) ? "manual" : reason;
            _manualPending = true;
        }

        internal static void Update()
        {
            // The returned AsyncOperation is polled once per call. CompletePass runs on the first
            // call that sees isDone.
            if (_running != null)
            {
                if (!_running.isDone) return;

                _running = null;
                CompletePass();
                // Returning here keeps a new pass from starting in the same call that finished the
                // previous one.
                return;
            }

            if (_pendingReason == null || !Enabled) return;
            // Automatic passes wait while a milsim session is active. The reason stays queued, so
            // the pass starts once the session ends.
            if (MilsimModule.SessionActive && !_manualPending) return;

            BeginPass();
        }

        private static void BeginPass()
        {
            _runningReason = _pendingReason;
            _pendingReason = null;
            _manualPending = false;
            // The throttle is measured from the start of a pass, not from its end.
            _lastPassAt = GalriBexClock.Now;
            // The memory reading is taken before collecting, so CompletePass can compute the
            // difference.
            _beforeMb = ReadPrivateMb();
            _startedTicks = System.Diagnostics.Stopwatch.GetTimestamp();

            try
            {
                GC.Collect();
                GC.WaitForPendingFinalizers();
                // The managed collection and finalizers run first, so objects they release can be
                // unloaded too.
                _running = Resources.UnloadUnusedAssets();
            }
            catch (Exception e)
            {
                // The queued reason was already cleared, so a failed pass is not retried.
                // _lastPassAt was already set, so the throttle window still applies.
                _running = null;
                LastResult = $"Reclaim failed: {e.Message}";
                MelonLogger.Warning($"[MemoryReclaim] {LastResult}");
                DiagnosticsTelemetry.Event("runtime", "memory_reclaim_failed", "warning", e.Message);
            }
        }

        private static void CompletePass()
        {
            double afterMb = ReadPrivateMb();
            // Converts timestamp ticks to milliseconds. For example, 5,000,000 ticks at 10,000,000
            // Hz gives 500 ms.
            double elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - _startedTicks) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
            // Positive means memory was released.
            double delta = _beforeMb - afterMb;

            LastReclaimedMb = (long)Math.Round(delta);
            // A before reading of 0 means the counter could not be read. Example: 6144 MB to 5632
            // MB gives "6.0 GB -> 5.5 GB (+512 MB)".
            LastResult = _beforeMb > 0
                ? $"{_runningReason}: {_beforeMb / 1024.0:F1} GB -> {afterMb / 1024.0:F1} GB ({delta:+#;-#;0} MB) in {elapsedMs:F0} ms"
                : $"{_runningReason}: completed in {elapsedMs:F0} ms (process counters unavailable)";

            MelonLogger.Msg($"[MemoryReclaim] {LastResult}");
            DiagnosticsTelemetry.Event("runtime", "memory_reclaimed", "info", LastResult);
            PerformanceDiagnostics.Gauge("runtime.reclaimed_mb", delta);
            _runningReason = null;
        }

        private static double ReadPrivateMb()
        {
            try
            {
                if (_process == null) return 0;
                // Refresh is needed because Process caches its counters from the previous read.
                _process.Refresh();
                // 1048576 bytes per MiB.
                return _process.PrivateMemorySize64 / 1048576.0;
            }
            catch { return 0; }
        }
    }

    internal static class OutOfBoundsDiagnostics
    {
        /// <summary>
        /// Update takes a rig sample at most once every 0.25 s.
        /// </summary>
        private const float SampleIntervalSeconds = 0.25f;
        /// <summary>
        /// The same anomaly signature is not re-reported within this many seconds.
        /// </summary>
        private const float AnomalyRepeatSeconds = 5f;
        /// <summary>
        /// Failure telemetry from either sampling path is limited to one event per interval. The
        /// Nimbus handled/failed events have their own timer with the same interval.
        /// </summary>
        private const float FailureReportIntervalSeconds = 5f;
        /// <summary>
        /// An explosion or Nimbus event older than this is shown as "none in last 30s".
        /// </summary>
        private const float RecentContextSeconds = 30f;
        /// <summary>
        /// Any absolute coordinate above this counts as extreme.
        /// </summary>
        private const float ExtremePositionCoordinate = 4000f;
        /// <summary>
        /// Compared as a squared magnitude: 250 * 250 = 62500.
        /// </summary>
        private const float ExtremeVelocityMetersPerSecond = 250f;
        /// <summary>
        /// Scanning continues for this many seconds after the player leaves the down state.
        /// </summary>
        private const float DownScanTailSeconds = 3f;
        /// <summary>
        /// Transforms are scanned on steps 4, 8, 12 and so on of an episode.
        /// </summary>
        private const int TransformScanEveryNSteps = 4;
        /// <summary>
        /// After this many distinct offenders, the rest of the episode only counts steps.
        /// </summary>
        private const int MaxOffendersPerEpisode = 6;
        /// <summary>Rebuild the rig's Rigidbody/Transform arrays at most every N physics steps.</summary>
        private const int CacheRebuildEverySteps = 250;
        private static float _nextSampleAt;
        private static float _nextSampleFailureReportAt;
        private static float _nextNimbusPatchAt;
        private static float _nextNimbusReportAt;
        private static float _nextAnomalyAt;
        private static bool _nimbusPatchInstalled;
        /// <summary>
        /// Shutdown removes every patch registered under this Harmony id.
        /// </summary>
        private static readonly HarmonyLib.Harmony NimbusHarmony = new HarmonyLib.Harmony("galribex.diagnostics.nimbus_noclip");
        private static bool _hasRigSample;
        /// <summary>
        /// Stays true until a sample shows an anomaly. It keeps its last value when the rig is
        /// missing.
        /// </summary>
        private static bool _rigValuesPlausible = true;
        private static Vector3 _rigPosition;
        private static Vector3 _rigVelocity;
        private static string _ragdollState = "unknown";
        /// <summary>
        /// Cleared when a sample is plausible, so a new anomaly after recovery is reported at once.
        /// </summary>
        private static string _lastAnomalySignature = "";
        private static Vector3 _lastExplosionPosition;
        private static float _lastExplosionRadius;
        private static float _lastExplosionPower;
        /// <summary>
        /// -1 means no explosion since the last scene reset.
        /// </summary>
        private static float _lastExplosionAt = -1f;
        private static string _lastExplosionSource = "";
        private static string _lastExplosionType = "";
        private static float _lastNimbusAt = -1f;
        private static string _lastNimbusEvent = "none observed";

        /// <summary>Pooled copies of the two component queries, so the per-step walk allocates nothing.</summary>
        private static Rigidbody[] _scanBodies = Array.Empty<Rigidbody>();
        private static Transform[] _scanTransforms = Array.Empty<Transform>();
        /// <summary>
        /// Instance ID of the rig the cached arrays came from. 0 means there is no cache.
        /// </summary>
        private static int _scanCacheRigId;
        private static int _scanCacheAgeSteps;

        /// <summary>
        /// Clock time when the current down episode started, or -1.
        /// </summary>
        private static float _downSince = -1f;
        /// <summary>
        /// Last clock time the player was seen down. It drives the scan tail.
        /// </summary>
        private static float _lastDownAt = -1f;
        private static int _downStep;
        private static int _episodeOffenders;
        private static bool _episodeActive;
        /// <summary>
        /// Holds "path|field" keys, so each offender field is reported once per episode.
        /// </summary>
        private static readonly HashSet<string> _episodeReported = new HashSet<string>(StringComparer.Ordinal);

        internal static bool HasRigSample => _hasRigSample;
        internal static bool RigValuesPlausible => _rigValuesPlausible;
        internal static string RigPositionText => FormatVector(_rigPosition);
        internal static string RigVelocityText => FormatVector(_rigVelocity);
        internal static string RagdollState => _ragdollState;
        /// <summary>
        /// Recomputed on each read against the current clock.
        /// </summary>
        internal static string RecentExplosion => BuildRecentExplosionSummary();
        internal static string RecentNimbusEvent => BuildRecentNimbusSummary();

        internal static void Init()
        {
            _nextSampleAt = 0f;
            _nextNimbusPatchAt = 0f;
            _nextSampleFailureReportAt = 0f;
            _nextNimbusReportAt = 0f;
            // If the LabFusion type is not loaded yet, Update retries every 5 s.
            TryInstallNimbusPatch();
        }

        internal static void Shutdown()
        {
            try { NimbusHarmony.UnpatchSelf(); }
            catch { }
        }

        /// <summary>
        /// Clears sample and episode state for a new scene. The Harmony patch and its installed
        /// flag are kept.
        /// </summary>
        internal static void OnSceneReady()
        {
            _nextSampleAt = 0f;
            _nextAnomalyAt = 0f;
            _nextSampleFailureReportAt = 0f;
            _nextNimbusReportAt = 0f;
            _hasRigSample = false;
            _rigValuesPlausible = true;
            _lastAnomalySignature = "";
            // Explosion values stay in memory but are hidden because the time is reset.
            _lastExplosionAt = -1f;
            _lastNimbusAt = -1f;
            _lastNimbusEvent = "none observed";
            ResetDownScan();
        }

        /// <summary>
        /// Hunt for the local player rig component that turns finite down-state motion into non-finite values.
        /// While the player is down (and for a short tail afterwards) rigidbodies are checked every physics
        /// step and transforms every few steps. Each offender is reported once per episode with an 8-deep
        /// hierarchy path, the offending value and the active medical state. Only the local player rig is scanned.
        /// </summary>
        internal static void FixedUpdate()
        {
            try
            {
                string medicalState = MedicalEnumExtensions.DisplayName(MedicalModule.LocalProfile.State);
                // The same three display names count as down in Update.
                bool incapacitated = medicalState is "Incapacitated" or "Dead" or "Respawning";
                if (incapacitated) _lastDownAt = GalriBexClock.Now;

                // Example: the player left the down state at 10.0 s. At 12.5 s the scan continues
                // (2.5 ≤ 3); at 13.1 s the episode ends.
                if (!incapacitated && (_lastDownAt < 0f || GalriBexClock.Now - _lastDownAt > DownScanTailSeconds))
                {
                    if (_episodeActive) EndDownEpisode(medicalState);
                    return;
                }

                if (!_episodeActive)
                {
                    _episodeActive = true;
                    _downSince = GalriBexClock.Now;
                    _downStep = 0;
                    _episodeOffenders = 0;
                    _episodeReported.Clear();
                    DiagnosticsTelemetry.Event("diagnostics", "down_rig_scan_started", "info",
                        $"medical={medicalState} {PlayerRigLifecycleController.DescribeState()}");
                }
                _downStep++;
                // Steps are still counted after the cap, so the step counts in reports stay
                // accurate.
                if (_episodeOffenders >= MaxOffendersPerEpisode) return;

                PhysicsRig physicsRig = Player.PhysicsRig;
                // The bool cast is Unity's check for a destroyed native object, which a plain null
                // test does not catch.
                if (physicsRig == null || !(bool)(UnityEngine.Object)physicsRig) return;

                RefreshScanCache(physicsRig);

                for (int i = 0; i < _scanBodies.Length; i++)
                {
                    Rigidbody body = _scanBodies[i];
                    if (body == null || !(bool)(UnityEngine.Object)body) continue;
                    // The else-if chain reports at most one field per body per step.
                    if (!IsFinite(body.velocity)) ReportOffender(body.gameObject, "rigidbody.velocity", body.velocity, medicalState);
                    else if (!IsFinite(body.angularVelocity)) ReportOffender(body.gameObject, "rigidbody.angularVelocity", body.angularVelocity, medicalState);
                    else if (!IsFinite(body.position)) ReportOffender(body.gameObject, "rigidbody.position", body.position, medicalState);
                }

                // The step was incremented above, so the first transform scan happens on step 4.
                if (_downStep % TransformScanEveryNSteps != 0) return;
                for (int i = 0; i < _scanTransforms.Length; i++)
                {
                    Transform transform = _scanTransforms[i];
                    if (transform == null || !(bool)(UnityEngine.Object)transform) continue;
                    if (!IsFinite(transform.localPosition)) ReportOffender(transform.gameObject, "transform.localPosition", transform.localPosition, medicalState);
                    else if (!IsFinite(transform.position)) ReportOffender(transform.gameObject, "transform.position", transform.position, medicalState);
                }
            }
            catch (Exception ex)
            {
                // One throttle timer is shared with Update's sample failures.
                if (GalriBexClock.Now >= _nextSampleFailureReportAt)
                {
                    _nextSampleFailureReportAt = GalriBexClock.Now + FailureReportIntervalSeconds;
                    DiagnosticsTelemetry.Event("diagnostics", "down_rig_scan_failed", "warning", ex.Message);
                }
            }
        }

        private static void RefreshScanCache(PhysicsRig physicsRig)
        {
            int rigId = physicsRig.GetInstanceID();
            // The age is compared before it is incremented. After a rebuild, the cache is reused
            // for 250 calls and rebuilt on the next one. A different rig ID rebuilds at once.
            if (rigId == _scanCacheRigId && _scanCacheAgeSteps++ < CacheRebuildEverySteps) return;

            _scanCacheRigId = rigId;
            _scanCacheAgeSteps = 0;
            // The includeInactive flag of true also collects components on inactive children.
            // Copying to managed arrays lets the scan loops avoid an interop query on every step.
            _scanBodies = CopyToManaged(physicsRig.GetComponentsInChildren<Rigidbody>(true));
            _scanTransforms = CopyToManaged(physicsRig.GetComponentsInChildren<Transform>(true));
        }

        private static T[] CopyToManaged<T>(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppArrayBase<T> source)
        {
            // Null or empty input returns the shared empty array.
            if (source == null || source.Length == 0) return Array.Empty<T>();
            var result = new T[source.Length];
            for (int i = 0; i < source.Length; i++) result[i] = source[i];
            return result;
        }

        private static void ReportOffender(GameObject owner, string field, Vector3 value, string medicalState)
        {
            string path = BuildHierarchyPath(owner);
            string reportKey = path + "|" + field;
            // Add returns false for a key already seen in this episode.
            if (!_episodeReported.Add(reportKey)) return;

            _episodeOffenders++;
            // Time since the episode started. It is 0 if no episode start was recorded.
            float elapsed = _downSince < 0f ? 0f : GalriBexClock.Now - _downSince;
            string detail =
                $"order={_episodeOffenders} path={path} field={field} value={FormatVector(value)} " +
                $"step={_downStep} downFor={elapsed:0.00}s medical={medicalState} {PlayerRigLifecycleController.DescribeState()} " +
                $"recentExplosion={RecentExplosion} recentNimbus={RecentNimbusEvent}";
            DiagnosticsTelemetry.Event("diagnostics", "down_rig_non_finite", "error", detail);
            PerformanceDiagnostics.Increment("diagnostics.down_rig_non_finite", 1);
            MelonLogger.Error($"[Diagnostics] Down-rig non-finite value | {detail}");
        }

        private static void EndDownEpisode(string medicalState)
        {
            // The clean event is sent only when nothing was found. An episode with offenders ends
            // without a summary.
            if (_episodeOffenders == 0)
            {
                DiagnosticsTelemetry.Event("diagnostics", "down_rig_scan_clean", "info",
                    $"{_downStep} physics step(s) scanned | medical={medicalState} {PlayerRigLifecycleController.DescribeState()}");
            }
            ResetDownScan();
        }

        private static void ResetDownScan()
        {
            _episodeActive = false;
            _downStep = 0;
            _episodeOffenders = 0;
            _downSince = -1f;
            _lastDownAt = -1f;
            // The cache is cleared too, so the next episode rebuilds its arrays from the current
            // rig.
            _scanCacheRigId = 0;
            _scanCacheAgeSteps = 0;
            _scanBodies = Array.Empty<Rigidbody>();
            _scanTransforms = Array.Empty<Transform>();
            _episodeReported.Clear();
        }

        private static string BuildHierarchyPath(GameObject owner)
        {
            if (owner == null || !(bool)(UnityEngine.Object)owner) return "<destroyed>";
            try
            {
                string path = owner.name;
                Transform parent = owner.transform.parent;
                // Climbs at most 8 parents. For example, Hand under Body under Root gives
                // "Root/Body/Hand". Deeper ancestors are left off without any marker.
                for (int depth = 0; depth < 8 && parent != null && (bool)(UnityEngine.Object)parent; parent = parent.parent, depth++)
                    path = parent.name + "/" + path;
                return path;
            }
            catch { return "<unreadable>"; }
        }

        internal static void Update()
        {
            // The patch retry runs on every call, before the sample throttle.
            TryInstallNimbusPatch();
            if (GalriBexClock.Now < _nextSampleAt) return;
            _nextSampleAt = GalriBexClock.Now + SampleIntervalSeconds;

            try
            {
                RigManager rigManager = Player.RigManager;
                PhysicsRig physicsRig = Player.PhysicsRig;
                if (rigManager == null || physicsRig == null)
                {
                    // With no rig there is no sample. _rigValuesPlausible keeps its previous
                    // value.
                    _hasRigSample = false;
                    return;
                }

                _hasRigSample = true;
                _rigPosition = rigManager.transform.position;
                _rigVelocity = physicsRig.wholeBodyVelocity;

                string medicalState = MedicalEnumExtensions.DisplayName(MedicalModule.LocalProfile.State);
                _ragdollState = medicalState is "Incapacitated" or "Dead" or "Respawning"
                    ? $"expected ({medicalState})"
                    : $"not expected ({medicalState})";

                bool finitePosition = IsFinite(_rigPosition);
                bool finiteVelocity = IsFinite(_rigVelocity);
                // Extreme checks apply only to finite values. A non-finite value is already marked
                // implausible.
                bool extremePosition = finitePosition && HasExtremeCoordinate(_rigPosition);
                bool extremeVelocity = finiteVelocity && _rigVelocity.sqrMagnitude > ExtremeVelocityMetersPerSecond * ExtremeVelocityMetersPerSecond;
                _rigValuesPlausible = finitePosition && finiteVelocity && !extremePosition && !extremeVelocity;

                if (_rigValuesPlausible)
                {
                    _lastAnomalySignature = "";
                    return;
                }

                // The signature records which checks failed, e.g.
                // "fp=True|fv=False|ep=False|ev=False".
                string anomalySignature = $"fp={finitePosition}|fv={finiteVelocity}|ep={extremePosition}|ev={extremeVelocity}";
                // An identical anomaly is suppressed until 5 s have passed. A changed signature is
                // reported immediately.
                if (anomalySignature == _lastAnomalySignature && GalriBexClock.Now < _nextAnomalyAt) return;
                _lastAnomalySignature = anomalySignature;
                _nextAnomalyAt = GalriBexClock.Now + AnomalyRepeatSeconds;

                string detail =
                    $"position={RigPositionText} velocity={RigVelocityText} " +
                    $"finitePosition={finitePosition} finiteVelocity={finiteVelocity} " +
                    $"extremePosition={extremePosition} extremeVelocity={extremeVelocity} " +
                    $"medical={medicalState} ragdoll={_ragdollState} {PlayerRigLifecycleController.DescribeState()} " +
                    $"control={MedicalModule.GetGameplayControlLine()} " +
                    $"recentExplosion={RecentExplosion} recentNimbus={RecentNimbusEvent}";
                DiagnosticsTelemetry.Event("diagnostics", "rig_out_of_bounds_signal", "error", detail);
                PerformanceDiagnostics.Increment("diagnostics.rig_out_of_bounds_signal", 1);
                MelonLogger.Error($"[Diagnostics] Rig non-finite/extreme value detected | {detail}");
            }
            catch (Exception ex)
            {
                if (GalriBexClock.Now >= _nextSampleFailureReportAt)
                {
                    _nextSampleFailureReportAt = GalriBexClock.Now + FailureReportIntervalSeconds;
                    DiagnosticsTelemetry.Event("diagnostics", "rig_sample_failed", "warning", ex.Message);
                }
            }
        }

        internal static void NotifyExplosion(
            Vector3 position,
            float radius,
            float power,
            string sourceName,
            GalriBexWeaponType weaponType)
        {
            _lastExplosionAt = GalriBexClock.Now;
            _lastExplosionPosition = position;
            _lastExplosionRadius = radius;
            _lastExplosionPower = power;
            // Empty or whitespace names become "unknown". Other names are trimmed.
            _lastExplosionSource = string.IsNullOrWhiteSpace(sourceName) ? "unknown" : sourceName.Trim();
            _lastExplosionType = weaponType.ToString();
        }

        private static void TryInstallNimbusPatch()
        {
            // Each install attempt is at least 5 s after the previous one.
            if (_nimbusPatchInstalled || GalriBexClock.Now < _nextNimbusPatchAt) return;
            _nextNimbusPatchAt = GalriBexClock.Now + 5f;

            try
            {
                Type message = LoadedTypeLookup.Find("LabFusion.Marrow.Messages.NimbusGunNoClipMessage");
                MethodInfo handler = message == null ? null : AccessTools.Method(message, "OnHandleMessage");
                // If the type or method is missing, this returns without an event and tries again
                // later.
                if (handler == null) return;

                NimbusHarmony.Patch(
                    handler,
                    prefix: new HarmonyMethod(AccessTools.Method(typeof(OutOfBoundsDiagnostics), nameof(NimbusNoClipPrefix))),
                    finalizer: new HarmonyMethod(AccessTools.Method(typeof(OutOfBoundsDiagnostics), nameof(NimbusNoClipFinalizer))));

                // Set only after Patch succeeds. If Patch throws, the next attempt comes 5 s later
                // and each failure sends a warning.
                _nimbusPatchInstalled = true;
                DiagnosticsTelemetry.Event("diagnostics", "nimbus_noclip_trace_ready", "info", "LabFusion NimbusGunNoClipMessage receive path instrumented");
            }
            catch (Exception ex)
            {
                DiagnosticsTelemetry.Event("diagnostics", "nimbus_noclip_trace_failed", "warning", ex.Message);
            }
        }

        private static void NimbusNoClipPrefix()
        {
            // Runs before the original handler and records that a message arrived.
            _lastNimbusAt = GalriBexClock.Now;
            _lastNimbusEvent = "NimbusGunNoClipMessage received";
        }

        /// <summary>
        /// Harmony passes in the handler's exception, or null on success. Returning the same
        /// exception leaves the handler's outcome unchanged, since returning null would suppress
        /// it.
        /// </summary>
        private static Exception NimbusNoClipFinalizer(Exception __exception)
        {
            _lastNimbusAt = GalriBexClock.Now;
            _lastNimbusEvent = __exception == null
                ? "NimbusGunNoClipMessage handled"
                : $"NimbusGunNoClipMessage failed: {__exception.GetType().Name}: {__exception.Message}";

            // The event text is updated on every call, but telemetry is sent at most once per
            // interval.
            if (GalriBexClock.Now >= _nextNimbusReportAt)
            {
                _nextNimbusReportAt = GalriBexClock.Now + FailureReportIntervalSeconds;
                DiagnosticsTelemetry.Event(
                    "diagnostics",
                    __exception == null ? "nimbus_noclip_handled" : "nimbus_noclip_failed",
                    __exception == null ? "info" : "error",
                    _lastNimbusEvent);
            }

            return __exception;
        }

        private static string BuildRecentExplosionSummary()
        {
            if (_lastExplosionAt < 0f) return "none observed";
            // Clamps the age to 0 if the clock reads earlier than the stored time.
            float age = Mathf.Max(0f, GalriBexClock.Now - _lastExplosionAt);
            // Example: an explosion 31 s ago gives "none in last 30s".
            if (age > RecentContextSeconds) return $"none in last {RecentContextSeconds:0}s";

            return
                $"{age:0.00}s ago at {FormatVector(_lastExplosionPosition)} " +
                $"radius={_lastExplosionRadius:0.##} power={_lastExplosionPower:0.##} " +
                $"type={_lastExplosionType} source={_lastExplosionSource}";
        }

        private static string BuildRecentNimbusSummary()
        {
            if (_lastNimbusAt < 0f) return "none observed";
            float age = Mathf.Max(0f, GalriBexClock.Now - _lastNimbusAt);
            if (age > RecentContextSeconds) return $"none in last {RecentContextSeconds:0}s";
            return $"{age:0.00}s ago: {_lastNimbusEvent}";
        }

        private static bool IsFinite(Vector3 value) =>
            IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

        private static bool IsFinite(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value);

        private static bool HasExtremeCoordinate(Vector3 value) =>
            Mathf.Abs(value.x) > ExtremePositionCoordinate ||
            Mathf.Abs(value.y) > ExtremePositionCoordinate ||
            Mathf.Abs(value.z) > ExtremePositionCoordinate;

        private static string FormatVector(Vector3 value) =>
            $"({FormatFloat(value.x)},{FormatFloat(value.y)},{FormatFloat(value.z)})";

        /// <summary>
        /// NaN and the infinities get explicit names so offender reports show the exact non-finite
        /// kind.
        /// </summary>
        private static string FormatFloat(float value)
        {
            if (float.IsNaN(value)) return "NaN";
            if (float.IsPositiveInfinity(value)) return "+Infinity";
            if (float.IsNegativeInfinity(value)) return "-Infinity";
            // Invariant culture always uses a dot for decimals. "0.###" keeps up to three
            // decimals: 1.23456 gives "1.235".
            return value.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
