/*
 * Collects diagnostics and stores them as files in a folder under the loader's user data
 * directory: an event log and a performance stream as JSON lines, plus a state snapshot and an
 * environment description that are rewritten whole. Callers format the text and hand it to
 * EnqueueWrite, which puts it on a shared concurrent queue. One background thread started by Init
 * drains that queue, merges runs of appends to the same file and retries failed appends. Init must
 * run first, since every entry point returns early until it sets _available; Update writes a
 * snapshot about once a second and Shutdown stops the writer.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.FusionSync;
using UnityEngine;
namespace DalvoRo.Modules.Diagnostics
{
    internal static class DiagnosticsTelemetry
    {
        /// <summary>
        /// The invariant culture keeps the decimal separator a '.' and digits plain whatever the
        /// player's locale is, which the hand-built JSON needs.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// This queue is the only hand-off between the threads that produce text and the single
        /// writer thread that consumes it.
        /// </summary>
        private static readonly ConcurrentQueue<PendingWrite> WriteQueue = new ConcurrentQueue<PendingWrite>();
        /// <summary>
        /// Auto-reset signal that wakes the writer when work is queued. The writer also wakes every
        /// 500 ms on its own, so a missed signal only delays a write.
        /// </summary>
        private static readonly AutoResetEvent WriteSignal = new AutoResetEvent(false);
        /// <summary>
        /// One unit of file output. Append entries go to the end of a JSON-lines file, and the
        /// other entries replace the whole file. Attempts counts the retries of a failed append and
        /// starts at zero.
        /// </summary>
        private sealed class PendingWrite
        {
            internal string Path { get; }
            internal string Content { get; }
            internal bool Append { get; }
            internal int Attempts { get; }
            internal PendingWrite(string path, string content, bool append, int attempts = 0)
            {
                Path = path;
                Content = content;
                Append = append;
                Attempts = attempts;
            }
        }
        /// <summary>
        /// Size limits checked only at Init. events.jsonl is archived once it reaches 10 MiB
        /// (10485760 bytes), and performance.jsonl once it reaches 64 MiB.
        /// </summary>
        private const long MaxEventBytes = 10L * 1024L * 1024L;
        private const long MaxPerformanceBytes = 64L * 1024L * 1024L;
        /// <summary>
        /// Number of newest archives PruneArchives keeps for each stream; older archives are
        /// deleted.
        /// </summary>
        private const int ArchiveRetention = 5;
        private static string _directory;
        private static string _eventsPath;
        private static string _performancePath;
        private static string _snapshotPath;
        private static string _environmentPath;
        private static string _scene = "Unknown";
        private static string _sessionId;
        /// <summary>
        /// Unscaled game time at which the next snapshot is due. Setting it to zero makes the next
        /// Update write a snapshot.
        /// </summary>
        private static float _nextSnapshotTime;
        /// <summary>
        /// Frame-time accumulators for the current one-second window, reset each time a snapshot is
        /// taken.
        /// </summary>
        private static float _frameTimeTotal;
        private static int _frameCount;
        private static float _averageFrameMs;
        /// <summary>
        /// Last medical state seen by Update, so a state_changed event is logged only when the
        /// display name differs.
        /// </summary>
        private static string _lastMedicalState = "Unknown";
        /// <summary>
        /// Gate for every entry point. It is set only after the paths and the writer thread exist,
        /// and cleared when setup or event formatting fails.
        /// </summary>
        private static bool _available;
        private static Thread _writerThread;
        /// <summary>
        /// Marked volatile so the writer thread sees the stop request from Shutdown instead of a
        /// cached value.
        /// </summary>
        private static volatile bool _writerRunning;
        /// <summary>
        /// Changed only on the writer thread; other threads read it through Volatile.Read.
        /// </summary>
        private static int _writerConsecutiveFailures;
        /// <summary>
        /// Approximate number of entries waiting in WriteQueue, kept with Interlocked so
        /// EnqueueWrite can cap the backlog without counting the queue.
        /// </summary>
        private static int _queuedWriteCount;
        /// <summary>
        /// Counts writes refused because the backlog was full; it is never reset.
        /// </summary>
        private static long _droppedWrites;

        internal static string DirectoryPath => _directory ?? "Unavailable";

        /// <summary>
        /// The writer can dequeue an entry before its producer has raised the counter, so the raw
        /// value can dip below zero for a moment; it is clamped here.
        /// </summary>
        internal static int QueueDepth => Math.Max(0, Volatile.Read(ref _queuedWriteCount));

        internal static long DroppedWrites => Interlocked.Read(ref _droppedWrites);

        internal static int WriterConsecutiveFailures => Volatile.Read(ref _writerConsecutiveFailures);

        /// <summary>
        /// Sets the paths and a new session id, archives oversized logs, then starts the writer.
        /// _available must be true before RefreshEnvironment and Event run, or they return without
        /// queuing anything. Any exception leaves diagnostics off and logs through the loader only.
        /// </summary>
        internal static void Init()
        {
            try
            {
                _directory = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Diagnostics");
                Directory.CreateDirectory(_directory);
                _eventsPath = Path.Combine(_directory, "events.jsonl");
                _performancePath = Path.Combine(_directory, "performance.jsonl");
                _snapshotPath = Path.Combine(_directory, "snapshot.json");
                _environmentPath = Path.Combine(_directory, "environment.json");
                // The "N" format gives 32 hex digits without hyphens. Every event and snapshot
                // carries this id, so lines from one run can be grouped.
                _sessionId = System.Guid.NewGuid().ToString("N");
                // Rotation runs before the writer thread exists, so no append has the live file
                // open while it is moved.
                RotateEventsIfNeeded();
                RotatePerformanceIfNeeded();
                _available = true;
                _writerRunning = true;
                // Running as a background thread means a stuck write cannot keep the process alive
                // at exit.
                _writerThread = new Thread(WriterLoop) { IsBackground = true, Name = "GalriBex Diagnostics Writer" };
                _writerThread.Start();
                // The forced refresh writes environment.json for this session and logs the
                // environment before the session_started event.
                RefreshEnvironment(force: true);
                Event("hub", "session_started", "info", "GalriBex diagnostics session started");
                MelonLogger.Msg("[Diagnostics] Telemetry: UserData/GalriBex/Diagnostics");
            }
            catch (Exception ex)
            {
                _available = false;
                DiagnosticLog.WarningLocal(
                    "Diagnostics",
                    "initialize_writer",
                    "DIAGNOSTIC_WRITER_UNAVAILABLE",
                    "result=loader_logging_only",
                    ex);
            }
        }

        /// <summary>
        /// Queues a final session_ended event, then clears _writerRunning and sets the signal.
        /// WriterLoop keeps draining until the queue is empty, so that event is still written if
        /// this happens within the one-second join. After the timeout Shutdown returns anyway and
        /// marks diagnostics unavailable, so later calls queue nothing.
        /// </summary>
        internal static void Shutdown()
        {
            if (!_available)
                return;
            Event("hub", "session_ended", "info", "GalriBex diagnostics session ended");
            _writerRunning = false;
            WriteSignal.Set();
            _writerThread?.Join(1000);
            _available = false;
        }

        /// <summary>
        /// Adds unscaled frame time on every call and, once per second, turns the total into an
        /// average in milliseconds. For example, 72 frames totalling 1.0 s give 1000 / 72 ≈ 13.889
        /// ms. It then logs any change in medical state and writes a snapshot. Unscaled time keeps
        /// the window at one real second when the game's time scale changes.
        /// </summary>
        internal static void Update()
        {
            if (!_available)
                return;
            _frameTimeTotal += Time.unscaledDeltaTime;
            _frameCount++;
            if (Time.unscaledTime < _nextSnapshotTime)
                return;
            if (_frameCount > 0)
                _averageFrameMs = (_frameTimeTotal * 1000f) / _frameCount;
            _frameTimeTotal = 0f;
            _frameCount = 0;
            // The next snapshot is due one real second from now.
            _nextSnapshotTime = Time.unscaledTime + 1f;

            // On the first tick after start this logs Unknown -> current state, unless the current
            // state's display name is also Unknown.
            var state = MedicalModule.LocalProfile.State.DisplayName();
            if (state != _lastMedicalState)
            {
                Event("medical", "state_changed", "info", $"Medical state: {_lastMedicalState} -> {state}");
                _lastMedicalState = state;
            }
            WriteSnapshot();
        }

        /// <summary>
        /// Stores the trimmed scene name, or Unknown for null or blank input. It forces an
        /// environment refresh so environment.json matches the new scene, logs scene_ready and
        /// zeroes the timer so the next Update writes a snapshot at once. There is no _available
        /// check here; the calls it makes return early on their own.
        /// </summary>
        internal static void OnSceneReady(string sceneName)
        {
            _scene = string.IsNullOrWhiteSpace(sceneName) ? "Unknown" : sceneName.Trim();
            RefreshEnvironment(force: true);
            Event("hub", "scene_ready", "info", $"Scene ready: {_scene}");
            _nextSnapshotTime = 0f;
        }

        /// <summary>
        /// A blank identity keeps the current scene name. Because the name is compared before and
        /// after, both a blank identity and the same level again are reported as
        /// playable_level_reloaded. For example, scene "Hub" with identity " Hub " trims to "Hub",
        /// which counts as a reload; any other name gives playable_level_ready.
        /// </summary>
        internal static void OnPlayableLevelReady(string levelIdentity)
        {
            var previous = _scene;
            _scene = string.IsNullOrWhiteSpace(levelIdentity) ? _scene : levelIdentity.Trim();
            var reload = string.Equals(previous, _scene, StringComparison.Ordinal);
            Event(
                "hub",
                reload ? "playable_level_reloaded" : "playable_level_ready",
                "info",
                (reload ? "Playable level reloaded: " : "Playable level ready: ") + _scene);
            _nextSnapshotTime = 0f;
        }

        /// <summary>
        /// Builds one JSON object on a single line, with a round-trip UTC timestamp, the session
        /// id, module, type, severity and the redacted message, and queues it as an append to
        /// events.jsonl. Escape stops quotes and line breaks from ending a string or splitting the
        /// line. If formatting or queuing throws, all diagnostics output is switched off for the
        /// rest of the run.
        /// </summary>
        internal static void Event(string module, string eventType, string severity, string message)
        {
            if (!_available)
                return;
            try
            {
                string line = "{"
                    + $"\"timestamp\":\"{DateTimeOffset.UtcNow:O}\","
                    + $"\"sessionId\":\"{Escape(_sessionId)}\",\"module\":\"{Escape(module)}\","
                    + $"\"type\":\"{Escape(eventType)}\",\"severity\":\"{Escape(severity)}\"," +
                    $"\"message\":\"{Escape(DiagnosticPrivacy.Redact(message))}\"" + "}";
                EnqueueWrite(_eventsPath, line + Environment.NewLine, append: true);
            }
            catch (Exception ex)
            {
                _available = false;
                DiagnosticLog.WarningLocal(
                    "Diagnostics",
                    "queue_event",
                    "DIAGNOSTIC_EVENT_WRITER_DISABLED",
                    "result=loader_logging_only",
                    ex);
            }
        }

        /// <summary>
        /// Callers pass JSON lines that are already formatted. The text is redacted but not escaped
        /// or checked, and no newline is added, so the caller's text decides the line breaks.
        /// </summary>
        internal static void PerformanceBatch(string jsonLines)
        {
            if (!_available || string.IsNullOrEmpty(jsonLines))
                return;
            EnqueueWrite(_performancePath, DiagnosticPrivacy.Redact(jsonLines), append: true);
        }

        internal static string SessionId => _sessionId ?? "";

        internal static string SceneName => _scene ?? "Unknown";

        /// <summary>
        /// Assembles one JSON object describing the state of each module and rewrites snapshot.json
        /// with it. Property, Number and the Append helpers each write a field and, when asked, a
        /// trailing comma, so field order matters: the last field of each nested object passes
        /// false. The top-level object ends with the regions array, closed by "]}". Any exception
        /// skips only this snapshot; the next one is tried a second later.
        /// </summary>
        private static void WriteSnapshot()
        {
            try
            {
                // The non-forced refresh runs first, so a changed environment is written and
                // logged before the snapshot embeds LatestJson.
                RefreshEnvironment(force: false);
                var medical = MedicalModule.LocalProfile;
                var regions = medical.BodyStatuses;
                var json = new StringBuilder(2048);
                json.Append('{');
                Property(json, "timestamp", DateTimeOffset.UtcNow.ToString("O"), true);
                Property(json, "sessionId", _sessionId, true);
                Property(json, "scene", _scene, true);
                // LatestJson is inserted raw, not quoted or escaped, so it must be a complete JSON
                // value for the snapshot to parse.
                json.Append("\"environment\":").Append(PcvrEnvironmentDiagnostics.LatestJson).Append(',');
                Property(json, "medicalState", medical.State.DisplayName(), true);
                Number(json, "bloodLoss", medical.BloodLoss, true);
                Number(json, "totalTrauma", medical.TotalTrauma, true);
                Number(json, "bleedRate", medical.TotalBleedRate, true);
                Number(json, "movementScalar", medical.MovementScalar, true);
                Number(json, "handlingScalar", medical.HandlingScalar, true);
                Number(json, "averageFrameMs", _averageFrameMs, true);
                Property(json, "lastMedicalEvent", medical.LastEvent, true);
                Property(json, "gameControl", MedicalModule.GetGameplayControlLine(), true);
                Property(json, "damageHook", MedicalModule.GetDamageHookLine(), true);
                Property(json, "lastDamage", MedicalModule.GetRealDamageLine(), true);
                AppendArmStamina(json);
                AppendRecoil(json);
                Property(json, "fusionStatus", FusionSyncModule.GetStatusLine(), true);
                json.Append("\"fusionPeerCount\":").Append(FusionSyncModule.Peers.Count).Append(',');
                // Booleans are written as bare true/false literals rather than through Property,
                // so they stay JSON booleans instead of strings.
                json.Append("\"isAdmin\":").Append(AdminControlModule.IsAdmin ? "true" : "false").Append(',');
                // Never record raw platform identifiers.
                json.Append("\"adminPlatformId\":0,");
                // The local platform id is formatted with the invariant culture and passed through
                // DiagnosticPrivacy.Correlation, so the snapshot holds only that derived
                // reference.
                Property(
                    json,
                    "adminReference",
                    DiagnosticPrivacy.Correlation(
                        AdminControlModule.LocalPlatformId.ToString(Invariant)),
                    true);
                Property(json, "adminStatus", AdminControlModule.Status, true);
                AppendAccess(json);
                json.Append("\"medicalEnabled\":").Append(MedicalModule.Enabled ? "true" : "false").Append(',');
                json.Append("\"realDamageIntake\":").Append(MedicalModule.RealDamageIntakeEnabled ? "true" : "false")
                    .Append(',');
                json.Append("\"logRealDamage\":").Append(MedicalModule.LogRealDamage ? "true" : "false").Append(',');
                json.Append("\"enforceDeath\":").Append(MedicalModule.EnforceMedicalDeath ? "true" : "false")
                    .Append(',');
                json.Append("\"enforceIncapacitation\":").Append(MedicalModule.EnforceIncapacitation ? "true" : "false")
                    .Append(',');
                json.Append("\"incapacitationMuffle\":").Append(MedicalModule.IncapacitationMuffle ? "true" : "false")
                    .Append(',');
                json.Append("\"enforceMovementPenalties\":")
                    .Append(MedicalModule.EnforceMovementPenalties ? "true" : "false").Append(',');
                json.Append("\"headshotsInstantKill\":")
                    .Append(MedicalModule.HeadshotsInstantKill ? "true" : "false").Append(',');
                json.Append("\"allowTreatAnyone\":").Append(MedicalModule.AllowTreatAnyone ? "true" : "false")
                    .Append(',');
                Number(json, "incapacitatedSeconds", MedicalModule.IncapacitatedSeconds, true);
                Number(json, "deadSeconds", MedicalModule.DeadSeconds, true);
                Number(json, "treatmentRangeMeters", MedicalModule.TreatmentRangeMeters, true);
                Number(json, "treatmentMoveCancelMeters", MedicalModule.TreatmentMoveCancelMeters, true);
                Number(json, "bleedoutScale", MedicalModule.BleedoutScale, true);
                AppendMilsim(json);
                AppendOutOfBounds(json);
                json.Append("\"regions\":[");
                // Writes one object per body region with trauma, bleed rate and wound count. The
                // comma goes before each element after the first, so the array never has a
                // trailing comma; an empty list gives [].
                for (int i = 0; i < regions.Count; i++)
                {
                    if (i > 0)
                        json.Append(',');
                    var region = regions[i];
                    json.Append('{');
                    Property(json, "name", region.Region.DisplayName(), true);
                    Number(json, "trauma", region.Trauma, true);
                    Number(json, "bleedRate", region.ActiveBleedRate, true);
                    json.Append("\"wounds\":").Append(region.Injuries.Count);
                    json.Append('}');
                }
                json.Append("]}");
                EnqueueWrite(_snapshotPath, json.ToString(), append: false);
            }
            catch (Exception ex)
            {
                DiagnosticLog.Warning("Diagnostics", "snapshot", "DIAGNOSTIC_SNAPSHOT_FAILED", "retry=next_snapshot",
                    ex);
            }
        }

        /// <summary>
        /// Does nothing unless diagnostics are on and PcvrEnvironmentDiagnostics.Refresh reports
        /// new data; force is passed through unchanged. When there is new data, the same JSON is
        /// written to environment.json and also logged as an event message, where it is redacted
        /// and escaped as a string.
        /// </summary>
        private static void RefreshEnvironment(bool force)
        {
            if (!_available || !PcvrEnvironmentDiagnostics.Refresh(force))
                return;

            EnqueueWrite(_environmentPath, PcvrEnvironmentDiagnostics.LatestJson, append: false);
            Event("diagnostics", "pcvr_environment", "info", PcvrEnvironmentDiagnostics.LatestJson);
        }

        /// <summary>
        /// Writes a nested armsStamina object. Enum values are written with ToString, so they
        /// appear as member names. status is the last inner field and passes false, and the closing
        /// "}," supplies the comma for the next top-level field.
        /// </summary>
        private static void AppendArmStamina(StringBuilder json)
        {
            json.Append("\"armsStamina\":{");
            json.Append("\"enabled\":").Append(ArmsStaminaModule.Enabled ? "true" : "false").Append(',');
            Number(json, "strength", ArmsStaminaModule.Strength, true);
            Property(json, "state", ArmsStaminaModule.State.ToString(), true);
            Property(json, "weaponClass", ArmsStaminaModule.ActiveWeaponType.ToString(), true);
            Number(json, "weaponLoad", ArmsStaminaModule.WeaponLoadMultiplier, true);
            Number(json, "aimScore01", ArmsStaminaModule.AimScore01, true);
            json.Append("\"ads\":").Append(ArmsStaminaModule.AdsLikeState ? "true" : "false").Append(',');
            Number(json, "armStamina01", ArmsStaminaModule.ArmStamina01, true);
            Number(json, "fatigue01", ArmsStaminaModule.Fatigue01, true);
            Number(json, "fatigueEffect01", ArmsStaminaModule.FatigueEffect01, true);
            Number(json, "support01", ArmsStaminaModule.Support01, true);
            Property(json, "supportType", ArmsStaminaModule.SupportType.ToString(), true);
            Number(json, "drainScalar", ArmsStaminaModule.DrainScalar, true);
            Number(json, "stabilityScalar", ArmsStaminaModule.StabilityScalar, true);
            Property(json, "status", ArmsStaminaModule.GetStatusLine(), false);
            json.Append("},");
        }

        /// <summary>
        /// Writes a nested recoil object in the same pattern. modelVersion is a constant literal
        /// here and is not read from the module.
        /// </summary>
        private static void AppendRecoil(StringBuilder json)
        {
            json.Append("\"recoil\":{");
            json.Append("\"enabled\":").Append(RecoilDynamicsModule.Enabled ? "true" : "false").Append(',');
            Number(json, "strength", RecoilDynamicsModule.Strength, true);
            json.Append("\"modelVersion\":").Append(5).Append(',');
            Property(json, "weapon", RecoilDynamicsModule.LastWeaponName, true);
            Property(json, "weaponClass", RecoilDynamicsModule.LastWeaponType.ToString(), true);
            Property(json, "ammoClass", RecoilDynamicsModule.LastAmmoClass.ToString(), true);
            Property(json, "variant", RecoilDynamicsModule.LastAmmoClass.ToString(), true);
            Property(json, "grip", RecoilDynamicsModule.LastGrip, true);
            Number(json, "baseImpulse", RecoilDynamicsModule.LastBaseImpulse, true);
            Number(json, "dynamicMultiplier", RecoilDynamicsModule.LastDynamicMultiplier, true);
            Number(json, "movement01", RecoilDynamicsModule.LastMovement01, true);
            Number(json, "encumbrance01", RecoilDynamicsModule.LastEncumbrance01, true);
            Number(json, "armControl", RecoilDynamicsModule.LastArmControl, true);
            Number(json, "fatigue01", RecoilDynamicsModule.LastFatigue01, true);
            Number(json, "support01", RecoilDynamicsModule.LastSupport01, true);
            Number(json, "burstHeat", RecoilDynamicsModule.LastBurstHeat, true);
            Property(json, "status", RecoilDynamicsModule.StatusLine, false);
            json.Append("},");
        }

        /// <summary>
        /// Writes the access-control summary with three entry lists. devWhitelist comes last
        /// without a comma, so the object closes cleanly before "},".
        /// </summary>
        private static void AppendAccess(StringBuilder json)
        {
            json.Append("\"access\":{");
            Property(json, "status", AccessControlModule.Status, true);
            json.Append("\"listVersion\":").Append(AccessControlModule.ListVersion).Append(',');
            json.Append("\"released\":").Append(AccessControlModule.Released ? "true" : "false").Append(',');
            json.Append("\"localBlocked\":").Append(AccessControlModule.LocalBlocked ? "true" : "false").Append(',');
            AppendAccessEntries(json, "blacklist", AccessControlModule.Blacklist, true);
            AppendAccessEntries(json, "flagged", AccessControlModule.Flagged, true);
            AppendAccessEntries(json, "devWhitelist", AccessControlModule.DevWhitelist, false);
            json.Append("},");
        }

        /// <summary>
        /// For each entry only a correlation value derived from the platform id is kept. name and
        /// reason are replaced with fixed placeholder text, so no entry's name or reason reaches
        /// the file. comma decides whether a comma follows the closing bracket.
        /// </summary>
        private static void AppendAccessEntries(
            StringBuilder json,
            string name,
            System.Collections.Generic.IReadOnlyList<AccessControlModule.AccessEntry> entries,
            bool comma)
        {
            json.Append('"').Append(name).Append("\":[");
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0)
                    json.Append(',');
                var entry = entries[i];
                json.Append('{');
                Property(json, "platformId", DiagnosticPrivacy.Correlation(entry.PlatformId), true);
                Property(json, "name", "[private]", true);
                Property(json, "reason", "[private; server-side review required]", false);
                json.Append('}');
            }

            json.Append(']');
            if (comma)
                json.Append(',');
        }

        /// <summary>
        /// Writes the milsim state. Team1 to Team3 map to the alpha, bravo and charlie keys. Points
        /// and respawns are written as counts only. Roster names pass through Correlation instead
        /// of appearing raw, and a null loadout becomes an empty string.
        /// </summary>
        private static void AppendMilsim(StringBuilder json)
        {
            json.Append("\"milsim\":{");
            json.Append("\"sessionActive\":").Append(MilsimModule.SessionActive ? "true" : "false").Append(',');
            json.Append("\"canManage\":").Append(MilsimModule.CanManage ? "true" : "false").Append(',');
            Property(json, "localTeam", MilsimModule.GetLocalTeam().DisplayName(), true);
            json.Append("\"localSquadLeader\":").Append(MilsimModule.IsLocalSquadLeader() ? "true" : "false")
                .Append(',');
            Property(json, "teamAlphaName", MilsimModule.GetTeamName(MilsimTeam.Team1), true);
            Property(json, "teamBravoName", MilsimModule.GetTeamName(MilsimTeam.Team2), true);
            Property(json, "teamCharlieName", MilsimModule.GetTeamName(MilsimTeam.Team3), true);
            Number(json, "captureRadius", MilsimModule.CaptureRadius, true);
            Number(json, "captureHold", MilsimModule.CaptureHoldSeconds, true);
            Number(json, "respawnDelay", MilsimRules.RespawnDelaySeconds, true);
            Number(json, "respawnWave", MilsimRules.RespawnWaveSeconds, true);
            Number(json, "spawnEnemyRadius", MilsimRules.SpawnEnemyRadius, true);
            Number(json, "spawnProtectionSeconds", MilsimRules.SpawnProtectionSeconds, true);
            Number(json, "spawnExclusionRadius", MilsimRules.SpawnExclusionRadius, true);
            Number(json, "spawnTrespassGraceSeconds", MilsimRules.SpawnTrespassGraceSeconds, true);
            json.Append("\"spawnProtectionActive\":").Append(MilsimModule.LocalSpawnProtectionActive ? "true" : "false")
                .Append(',');
            Number(json, "spawnProtectionRemaining", MilsimModule.LocalSpawnProtectionRemaining, true);
            json.Append("\"spawnZoneWarningActive\":").Append(MilsimModule.SpawnZoneWarningActive ? "true" : "false")
                .Append(',');
            Number(json, "spawnZoneWarningRemaining", MilsimModule.SpawnZoneWarningRemaining, true);
            json.Append("\"weaponNorm\":").Append(WeaponNormalizerModule.Enabled ? "true" : "false").Append(',');
            json.Append("\"tokensEnabled\":").Append(MilsimModule.RespawnTokensEnabled ? "true" : "false").Append(',');
            json.Append("\"tokensPerTeam\":").Append(MilsimModule.RespawnTokensPerTeam).Append(',');
            json.Append("\"tokensAlpha\":").Append(MilsimModule.GetTeamTokens(MilsimTeam.Team1)).Append(',');
            json.Append("\"tokensBravo\":").Append(MilsimModule.GetTeamTokens(MilsimTeam.Team2)).Append(',');
            json.Append("\"tokensCharlie\":").Append(MilsimModule.GetTeamTokens(MilsimTeam.Team3)).Append(',');
            json.Append("\"gameOverActive\":").Append(MilsimModule.GameOverActive ? "true" : "false").Append(',');
            Property(json, "gameOverWinner", MilsimModule.GameOverWinner.DisplayName(), true);
            Property(json, "gameOverLoser", MilsimModule.GameOverLoser.DisplayName(), true);
            json.Append("\"points\":").Append(MilsimModule.Points.Count).Append(',');
            json.Append("\"respawns\":").Append(MilsimModule.Respawns.Count).Append(',');
            json.Append("\"roster\":[");
            var roster = MilsimModule.GetRoster();
            for (int i = 0; i < roster.Count; i++)
            {
                if (i > 0)
                    json.Append(',');
                var entry = roster[i];
                json.Append('{');
                Property(json, "name", DiagnosticPrivacy.Correlation(entry.Name), true);
                Property(json, "team", entry.Team.DisplayName(), true);
                json.Append("\"squadLeader\":").Append(entry.IsSquadLeader ? "true" : "false").Append(',');
                json.Append("\"ready\":").Append(entry.IsReady ? "true" : "false").Append(',');
                json.Append("\"local\":").Append(entry.IsLocal ? "true" : "false").Append(',');
                Property(json, "loadout", entry.LoadoutName ?? "", false);
                json.Append('}');
            }

            json.Append("]},");
        }

        /// <summary>
        /// Copies ready-made text values from OutOfBoundsDiagnostics and repeats the current
        /// medical state, so both can be read side by side.
        /// </summary>
        private static void AppendOutOfBounds(StringBuilder json)
        {
            json.Append("\"outOfBounds\":{");
            json.Append("\"hasRigSample\":").Append(OutOfBoundsDiagnostics.HasRigSample ? "true" : "false")
                .Append(',');
            json.Append("\"valuesPlausible\":")
                .Append(OutOfBoundsDiagnostics.RigValuesPlausible ? "true" : "false").Append(',');
            Property(json, "rigPosition", OutOfBoundsDiagnostics.RigPositionText, true);
            Property(json, "rigVelocity", OutOfBoundsDiagnostics.RigVelocityText, true);
            Property(json, "ragdollState", OutOfBoundsDiagnostics.RagdollState, true);
            Property(json, "medicalState", MedicalModule.LocalProfile.State.DisplayName(), true);
            Property(json, "recentExplosion", OutOfBoundsDiagnostics.RecentExplosion, true);
            Property(json, "recentNimbusNoClip", OutOfBoundsDiagnostics.RecentNimbusEvent, false);
            json.Append("},");
        }

        /// <summary>
        /// Archives sit beside the live file and are named events.&lt;yyyyMMdd-HHmmss&gt;.jsonl;
        /// performance archives follow the same pattern.
        /// </summary>
        private static void RotateEventsIfNeeded()
        {
            TryRotate(_eventsPath, Path.Combine(_directory, "events"), MaxEventBytes);
        }

        private static void RotatePerformanceIfNeeded()
        {
            TryRotate(_performancePath, Path.Combine(_directory, "performance"), MaxPerformanceBytes);
        }

        /// <summary>
        /// Moves the live file to a timestamped archive only when it exists and has reached
        /// maxBytes; a smaller or missing file is left alone. An archive with the same per-second
        /// name is deleted first so the move does not fail. Only IOException is caught, which
        /// postpones rotation to the next launch; other exceptions reach Init's handler and turn
        /// diagnostics off.
        /// </summary>
        private static void TryRotate(string current, string archivePrefix, long maxBytes)
        {
            try
            {
                if (!File.Exists(current) || new FileInfo(current).Length < maxBytes)
                    return;
                string archive = $"{archivePrefix}.{DateTime.UtcNow:yyyyMMdd-HHmmss}.jsonl";
                if (File.Exists(archive))
                    File.Delete(archive);
                File.Move(current, archive);
                PruneArchives(archivePrefix);
            }
            catch (IOException ex)
            {
                DiagnosticLog.WarningLocal(
                    "Diagnostics",
                    "rotate",
                    "DIAGNOSTIC_ROTATION_POSTPONED",
                    "retry=next_launch",
                    ex);
            }
        }

        /// <summary>
        /// Lists the archives that match prefix.*.jsonl in the prefix's folder, sorts them newest
        /// first by last write time and deletes all but the first ArchiveRetention. For example, 7
        /// archives leave the 5 newest and delete the 2 oldest. A locked archive is skipped with a
        /// warning so the others are still tried.
        /// </summary>
        private static void PruneArchives(string archivePrefix)
        {
            try
            {
                var directory = Path.GetDirectoryName(archivePrefix);
                var prefix = Path.GetFileName(archivePrefix);
                if (string.IsNullOrEmpty(directory) || string.IsNullOrEmpty(prefix))
                    return;
                var files = new DirectoryInfo(directory).GetFiles(prefix + ".*.jsonl");
                if (files.Length <= ArchiveRetention)
                    return;
                Array.Sort(files, (a, b) => b.LastWriteTimeUtc.CompareTo(a.LastWriteTimeUtc));
                for (int i = ArchiveRetention; i < files.Length; i++)
                {
                    try
                    {
                        files[i].Delete();
                    }
                    catch (IOException cleanupEx)
                    {
                        DiagnosticLog.WarningLocal(
                            "Diagnostics",
                            "prune",
                            "DIAGNOSTIC_ARCHIVE_LOCKED",
                            "retry=next_launch",
                            cleanupEx);
                    }
                }
            }
            catch (Exception ex)
            {
                DiagnosticLog.WarningLocal(
                    "Diagnostics",
                    "prune",
                    "DIAGNOSTIC_PRUNE_FAILED",
                    "retry=next_launch",
                    ex);
            }
        }

        /// <summary>
        /// The cap of 200 is checked against the counter, not the queue, and applies to every kind
        /// of write, whether snapshot or append.
        /// </summary>
        private static void EnqueueWrite(string path, string content, bool append)
        {
            // Snapshots are idempotent, so a saturated backlog can safely
            // discard an intermediate write. Append streams keep strict order;
            // if they cannot fit, count the loss instead of reordering events.
            if (Volatile.Read(ref _queuedWriteCount) >= 200)
            {
                Interlocked.Increment(ref _droppedWrites);
                return;
            }

            EnqueuePending(new PendingWrite(path, content, append));
        }

        /// <summary>
        /// The counter is raised after the enqueue and the signal is set last, so the writer is
        /// woken only once the entry is visible. The retry path calls this directly and so bypasses
        /// the 200 cap.
        /// </summary>
        private static void EnqueuePending(PendingWrite pending)
        {
            WriteQueue.Enqueue(pending);
            Interlocked.Increment(ref _queuedWriteCount);
            WriteSignal.Set();
        }

        /// <summary>
        /// Runs on the writer thread. When the queue is empty it waits up to 500 ms for a signal.
        /// Replace-writes are done one at a time. An append pulls in the next appends for the same
        /// path while the batch is under 256 KiB (262144 characters), so one file open covers many
        /// lines. A success after failures logs a recovery and resets the failure count.
        /// </summary>
        private static void WriterLoop()
        {
            var batch = new StringBuilder(8192);
            // The second condition keeps the loop draining after Shutdown, so queued entries,
            // including the final event, are still written.
            while (_writerRunning || !WriteQueue.IsEmpty)
            {
                if (!WriteQueue.TryDequeue(out var pending))
                {
                    WriteSignal.WaitOne(500);
                    continue;
                }

                Interlocked.Decrement(ref _queuedWriteCount);
                try
                {
                    if (!pending.Append)
                    {
                        WriteTextShared(pending.Path, pending.Content, false);
                        if (_writerConsecutiveFailures > 0)
                            DiagnosticLog.Recovered("Diagnostics", "write", "DIAGNOSTIC_WRITE_RECOVERED",
                                "result=snapshot_write_completed");
                        _writerConsecutiveFailures = 0;
                        continue;
                    }

                    batch.Clear();
                    batch.Append(pending.Content);
                    var targetPath = pending.Path;

                    // Batch consecutive append writes for the same file so the
                    // worker does far fewer open/close cycles.
                    while (WriteQueue.TryPeek(out var next)
                           && next.Append
                           && string.Equals(next.Path, targetPath, StringComparison.Ordinal)
                           && batch.Length < 256 * 1024
                           && WriteQueue.TryDequeue(out var dequeued))
                    {
                        Interlocked.Decrement(ref _queuedWriteCount);
                        batch.Append(dequeued.Content);
                    }

                    WriteTextShared(targetPath, batch.ToString(), true);
                    if (_writerConsecutiveFailures > 0)
                        DiagnosticLog.Recovered("Diagnostics", "write", "DIAGNOSTIC_WRITE_RECOVERED",
                            "result=queued_write_completed");
                    _writerConsecutiveFailures = 0;
                }
                catch (Exception ex)
                {
                    _writerConsecutiveFailures++;
                    // Only appends are retried, and at most 12 times; a failed snapshot is dropped
                    // because the next one replaces it. The retry carries the whole batch text, so
                    // lines merged into the failed batch are retried together.
                    if (pending.Append && pending.Attempts < 12)
                    {
                        // Preserve ordered append streams across transient file
                        // conflicts. A short pause also prevents a locked file
                        // from turning the dedicated worker into a busy loop.
                        EnqueuePending(new PendingWrite(
                            pending.Path,
                            pending.Append && batch.Length > 0 ? batch.ToString() : pending.Content,
                            pending.Append,
                            pending.Attempts + 1));
                        // Reset clears any pending wake-up so the wait really pauses. The backoff
                        // grows by 100 ms per attempt: the first retry waits 100 ms and the
                        // twelfth 1200 ms, so the 2000 ms cap is never reached.
                        WriteSignal.Reset();
                        WriteSignal.WaitOne(Math.Min(2000, 100 * (pending.Attempts + 1)));
                    }

                    // The log label is retrying while retries remain, dropping_write_after_retries
                    // once an append already retried 12 times fails again, and
                    // skipping_stale_snapshot for a failed replace-write.
                    var recovery = pending.Append && pending.Attempts < 12
                        ? "retrying" : pending.Append ? "dropping_write_after_retries" : "skipping_stale_snapshot";
                    DiagnosticLog.WarningLocal(
                        "Diagnostics",
                        "write",
                        "DIAGNOSTIC_WRITE_FAILED",
                        $"action={recovery} consecutive={_writerConsecutiveFailures} attempt={pending.Attempts + 1}",
                        ex);
                }
            }
        }

        /// <summary>
        /// Append mode opens the file at its end or creates it; Create truncates and rewrites it,
        /// so a reader may briefly see it empty or partial. Sharing ReadWrite and Delete lets other
        /// readers keep the file open. The UTF-8 encoding has no byte-order mark, so appended
        /// chunks never put marker bytes in the middle of the file.
        /// </summary>
        private static void WriteTextShared(string path, string content, bool append)
        {
            var mode = append ? FileMode.Append : FileMode.Create;
            using var stream = new FileStream(
                path,
                mode,
                FileAccess.Write,
                FileShare.ReadWrite | FileShare.Delete,
                65536,
                FileOptions.SequentialScan);
            using var writer = new StreamWriter(stream, new UTF8Encoding(false));
            writer.Write(content);
        }

        /// <summary>
        /// Each string field is redacted and then escaped, including values already passed through
        /// Correlation; an empty value is written as "".
        /// </summary>
        private static void Property(StringBuilder json, string name, string value, bool comma)
        {
            json.Append('"').Append(name).Append("\":\"").Append(Escape(DiagnosticPrivacy.Redact(value))).Append('"');
            if (comma)
                json.Append(',');
        }

        /// <summary>
        /// Formats with at most three decimals, drops trailing zeros and uses the invariant
        /// culture. For example, 13.88889 becomes 13.889, 2.5 stays 2.5 and 3.0 becomes 3.
        /// </summary>
        private static void Number(StringBuilder json, string name, float value, bool comma)
        {
            json.Append('"').Append(name).Append("\":").Append(value.ToString("0.###", Invariant));
            if (comma)
                json.Append(',');
        }

        /// <summary>
        /// Handles only backslash, quote, CR, LF and tab; other control characters pass through
        /// unchanged. Backslashes are replaced first so the ones added by later replacements are
        /// not doubled. For example, a"b\c becomes a\"b\\c.
        /// </summary>
        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
                return "";
            return value.Replace("\\", "\\\\")
                .Replace("\"", "\\\"")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t");
        }
    }
}
