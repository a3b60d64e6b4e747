using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;


namespace DalvoRo.Modules.Diagnostics;

internal static class PcvrEnvironmentDiagnostics
{
    private const int RefreshIntervalMs = 10_000;
    private const string BuildConfiguration =
#if DEBUG
        "Debug";
#else
        "Release";
#endif

    internal static string LatestJson { get; private set; } = "{}";

    private static bool _captured;
    private static int _lastCaptureTick;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<Assembly, BinaryFingerprint> Fingerprints = new();

    internal static bool Refresh(bool force = false)
    {
        var now = Environment.TickCount;
        if (!force && _captured && unchecked(now - _lastCaptureTick) < RefreshIntervalMs) return false;
        _captured = true;
        _lastCaptureTick = now;

        try
        {
            string processPath = PcvrEnvironmentPolicy.ExecutableName(Environment.ProcessPath);
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            List<BinarySnapshot> pcvrFiles = new();
            foreach (string name in new[] { "GarsaNor", "Assembly-CSharp", "Il2CppSLZ.Marrow", "BoneLib", "LabFusion" })
            {
                Assembly? assembly = FindAssembly(assemblies, name);
                pcvrFiles.Add(assembly == null
                    ? new BinarySnapshot { name = name, hashState = "not-loaded" }
                    : Fingerprints.GetOrAdd(assembly, CreateFingerprint).Snapshot());
            }
            Assembly? labFusion = FindAssembly(assemblies, "LabFusion");
            Type? networkInfo = SafeType(labFusion, "LabFusion.Network.NetworkInfo");
            object? layer = ReadStatic(networkInfo, "CurrentNetworkLayer") ?? ReadStatic(networkInfo, "Layer");
            object? fusionPlayerId = ReadStatic(SafeType(labFusion, "LabFusion.Player.PlayerIDManager"), "LocalID");
            object? fusionPlatformId = ReadMember(fusionPlayerId, "PlatformID");
            bool localIdentityResolved = HasNumericIdentity(fusionPlatformId);
            string? stableAccountId = ReadStatic(typeof(Admin.AccessControlModule), "LocalAccountId") as string;
            string activeXrDevice = Read(Safe(() => UnityEngine.XR.XRSettings.loadedDeviceName));
            string activeRuntime = FindOpenXrRuntime(assemblies);
            object? stereoMode = ReadStatic(typeof(UnityEngine.XR.XRSettings), "stereoRenderingMode");
            string json = JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                capturedUtc = DateTimeOffset.UtcNow.ToString("O"),
                executable = processPath,
                storefront = PcvrEnvironmentPolicy.Storefront(processPath),
                storefrontSource = "process-executable; unknown names are not inferred from headset, install path or Steam availability",
                gameVersion = Read(Safe(() => UnityEngine.Application.version)),
                unityVersion = Read(Safe(() => UnityEngine.Application.unityVersion)),
                xrLoadedDevice = activeXrDevice,
                xrRuntime = activeRuntime != "unknown" ? activeRuntime : activeXrDevice,
                xrRuntimeSource = activeRuntime != "unknown"
                    ? "OpenXRRuntime.name"
                    : "XRSettings.loadedDeviceName; underlying OpenXR runtime may remain unknown",
                xrEnabled = Safe(() => UnityEngine.XR.XRSettings.enabled.ToString()),
                stereoMode = Read(stereoMode),
                gpu = Read(Safe(() => UnityEngine.SystemInfo.graphicsDeviceName)),
                graphicsApi = Read(Safe(() => UnityEngine.SystemInfo.graphicsDeviceType.ToString())),
                msaa = Safe(() => UnityEngine.QualitySettings.antiAliasing.ToString(CultureInfo.InvariantCulture)),
                fusionLayerType = layer == null ? "unknown" : PcvrEnvironmentPolicy.Clean(layer.GetType().FullName, 200),
                fusionLayerTitle = Read(ReadMember(layer, "Title")),
                fusionLayerPlatform = Read(ReadMember(layer, "Platform")),
                fusionServerActive = Read(ReadStatic(networkInfo, "HasServer")),
                fusionClientActive = Read(ReadStatic(networkInfo, "HasClient")),
                fusionIsHost = Read(ReadStatic(networkInfo, "IsHost")),
                transportIdentityReady = localIdentityResolved,
                accessIdentitySource = !string.IsNullOrWhiteSpace(stableAccountId)
                    ? "signed-account"
                    : localIdentityResolved
                        ? "fusion-player"
                        : "unresolved-or-legacy-fallback; not inferred",
                buildConfiguration = BuildConfiguration,
                binaries = pcvrFiles,
                limitations = "Environment evidence only. File hashes describe files read from disk at first capture, not a memory attestation or native/headset acceptance. Unknown and pending values are explicit. No usernames, account/device IDs or tokens included."
            });
            LatestJson = json;
        }
        catch (Exception exception)
        {
            LatestJson = JsonSerializer.Serialize(new
            {
                schemaVersion = 1,
                status = "capture-unavailable",
                errorType = exception.GetType().Name
            });
        }
        return true;
    }

    private static Assembly? FindAssembly(Assembly[] assemblies, string name) => assemblies.FirstOrDefault(assembly =>
        assembly.FullName?.StartsWith(name + ",", StringComparison.Ordinal) == true);

    private static BinaryFingerprint CreateFingerprint(Assembly assembly)
    {
        BinaryFingerprint fingerprint = new(assembly);
        _ = Task.Run(fingerprint.HashFile);
        return fingerprint;
    }

    private static Type? SafeType(Assembly? assembly, string type)
    {
        try
        {
            return assembly?.GetType(type, throwOnError: false);
        }
        catch
        {
            return null;
        }
    }

    private static object? ReadStatic(Type? type, string name)
    {
        try
        {
            return type?.GetProperty(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null)
                ?? type?.GetField(name, BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)?.GetValue(null);
        }
        catch
        {
            return null;
        }
    }

    private static object? ReadMember(object? instance, string name)
    {
        if (instance == null) return null;
        try
        {
            Type type = instance.GetType();
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance)
                ?? type.GetField(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(instance);
        }
        catch
        {
            return null;
        }
    }

    private static bool HasNumericIdentity(object? value)
    {
        if (value is ulong direct) return direct != 0;
        return ReadMember(value, "Value") is ulong nested && nested != 0;
    }

    private static string FindOpenXrRuntime(Assembly[] assemblies)
    {
        foreach (Assembly assembly in assemblies)
        {
            if (assembly.FullName?.IndexOf("OpenXR", StringComparison.OrdinalIgnoreCase) < 0) continue;
            object? runtime = ReadStatic(SafeType(assembly, "UnityEngine.XR.OpenXR.OpenXRRuntime"), "name")
                ?? ReadStatic(SafeType(assembly, "Il2CppUnityEngine.XR.OpenXR.OpenXRRuntime"), "name");
            if (runtime is string name && !string.IsNullOrWhiteSpace(name)) return PcvrEnvironmentPolicy.Clean(name, 200);
        }
        return "unknown";
    }

    private static string Safe(Func<string?> query)
    {
        try { return PcvrEnvironmentPolicy.Clean(query.Invoke(), 200); }
        catch { return "unknown"; }
    }

    private static string Read(object? value) => PcvrEnvironmentPolicy.Clean(value?.ToString(), 200);

    private sealed class BinarySnapshot
    {
        public string name { get; set; } = null!;
        public string assemblyVersion { get; set; } = "unknown";
        public string informationalVersion { get; set; } = "unknown";
        public string fileName { get; set; } = "unknown";
        public string fileSha256 { get; set; } = "";
        public string hashState { get; set; } = null!;
        public string hashCapturedUtc { get; set; } = "";
    }

    private sealed class BinaryFingerprint
    {
        private readonly string _path;
        private readonly string _name;
        private readonly string _version;
        private readonly string _informationalVersion;
        private readonly object _gate = new();
        private string _sha = "";
        private string _state = "pending";
        private string _capturedUtc = "";

        internal BinaryFingerprint(Assembly assembly)
        {
            _name = assembly.GetName().Name!;
            _version = assembly.GetName().Version?.ToString() ?? "unknown";
            try { _path = assembly.Location; } catch { _path = ""; }
            try { _informationalVersion = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "unknown"; }
            catch { _informationalVersion = "unknown"; }
        }

        internal void HashFile()
        {
            string sha = "";
            string state = "unavailable";
            try
            {
                using FileStream stream = new(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                using var sha256 = System.Security.Cryptography.SHA256.Create();
                sha = Convert.ToHexString(sha256.ComputeHash(stream));
                state = "complete";
            }
            catch
            {
                // Access failure remains explicitly unavailable.
            }
            lock (_gate)
            {
                _sha = sha;
                _state = state;
                _capturedUtc = DateTimeOffset.UtcNow.ToString("O");
            }
        }

        internal BinarySnapshot Snapshot()
        {
            lock (_gate)
            {
                return new BinarySnapshot
                {
                    name = _name,
                    assemblyVersion = _version,
                    informationalVersion = _informationalVersion,
                    fileName = PcvrEnvironmentPolicy.ExecutableName(_path),
                    fileSha256 = _sha,
                    hashState = _state,
                    hashCapturedUtc = _capturedUtc
                };
            }
        }
    }
}

internal static class PcvrEnvironmentPolicy
{
    internal static string ExecutableName(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return "unknown";
        string normalized = path.Trim().Replace('\\', '/');
        int slash = normalized.LastIndexOf('/');
        return Clean(slash >= 0 ? normalized[(slash + 1)..] : normalized, 200);
    }

    internal static string Storefront(string executable)
    {
        string name = ExecutableName(executable);
        if (string.Equals(name, "BONELAB_Steam_Windows64.exe", StringComparison.OrdinalIgnoreCase)) return "steam-pc";
        if (string.Equals(name, "BONELAB_Oculus_Windows64.exe", StringComparison.OrdinalIgnoreCase)) return "oculus-pc";
        return "unknown";
    }

    internal static string Clean(string? value, int maximum = 200)
    {
        if (string.IsNullOrWhiteSpace(value)) return "unknown";
        string trimmed = value.Trim();
        if (trimmed.Length > maximum) trimmed = trimmed[..maximum];
        for (int i = 0; i < trimmed.Length; i++)
        {
            if (char.IsControl(trimmed[i])) trimmed = trimmed[..i] + " " + trimmed[(i + 1)..];
        }
        return trimmed;
    }
}

/// <summary>Low-overhead, bounded telemetry for diagnosing hardware and scene-specific performance.
/// Module timing is sampled every 30 frames; all JSONL output is batched on the coalesced 2-second flush.</summary>
internal static class PerformanceDiagnostics
{
    private const float FlushIntervalSeconds = 2f;
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
    private static readonly Dictionary<string, TimingBucket> Timings = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, double> Gauges = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, long> Counters = new(StringComparer.Ordinal);
    private static readonly List<TraceEntry> Traces = new(256);
    private static readonly List<ModuleCost> LastCosts = new(48);
    private static int _frameIndex;
    private static bool _sampleFrame;
    private static float _nextFlushAt;
    private static float _intervalDeltaTotal;
    private static float _intervalWorstDelta;
    private static int _intervalFrames;
    private static int _intervalSpikeFrames;
    private static long _sequence;
    private static Process? _process;
    private static int _lastGen0Collections;
    private static int _lastGen1Collections;
    private static int _lastGen2Collections;
    private static long _lastAllocatedBytes;
    private static string _batchTimestamp = "";
    private static string _batchSession = "";
    private static string _batchScene = "";

    // Memory pressure warnings. Warn once at 12 GB, then again every additional 2 GB so
    // persistent growth stays visible without spamming the console.
    private const double MemoryWarnFirstMb = 12288d;
    private const double MemoryWarnStepMb = 2048d;
    private static double _nextMemoryWarningMb = MemoryWarnFirstMb;

    internal static void Init()
    {
        _nextFlushAt = UnityEngine.Time.unscaledTime + FlushIntervalSeconds;
        _process = Process.GetCurrentProcess();
        _lastGen0Collections = GC.CollectionCount(0);
        _lastGen1Collections = GC.CollectionCount(1);
        _lastGen2Collections = GC.CollectionCount(2);
        _lastAllocatedBytes = TryGetAllocatedBytes();
        Trace("performance", "initialized", "Performance diagnostics enabled; module timing sampled 1/30 frames; batches flush every 2s");
    }


    internal static void OnSceneReady(string sceneName)
    {
        Timings.Clear();
        Gauges.Clear();
        Counters.Clear();
        Traces.Clear();
        _intervalDeltaTotal = 0f;
        _intervalWorstDelta = 0f;
        _intervalFrames = 0;
        _intervalSpikeFrames = 0;
        _nextFlushAt = UnityEngine.Time.unscaledTime + FlushIntervalSeconds;
        Trace("scene", "ready", sceneName ?? "Unknown");
    }

    /// <summary>Resets the interval at the playable-level boundary and records a level-ready trace.</summary>
    internal static void OnPlayableLevelReady(string levelIdentity)
    {
        OnSceneReady(levelIdentity);
        Trace("level", "playable_ready", levelIdentity ?? "Unknown");
    }

    internal static void Shutdown()
    {
        Trace("performance", "shutdown", "Final performance batch");
        if (_intervalFrames > 0 || Traces.Count > 0 || Counters.Count > 0)
        {
            Flush();
        }

        _process?.Dispose();
        _process = null;
    }

    internal static void BeginFrame()
    {
        _frameIndex++;
        _sampleFrame = _frameIndex % 30 == 0;
        float delta = UnityEngine.Time.unscaledDeltaTime;
        _intervalDeltaTotal += delta;
        _intervalWorstDelta = UnityEngine.Mathf.Max(_intervalWorstDelta, delta);
        _intervalFrames++;
        if (delta >= 0.0222f) _intervalSpikeFrames++;
        if (delta >= 0.050f) Trace("frame", "large_spike", $"{delta * 1000f:0.00}ms");
    }

    internal static long BeginModule() =>
        _sampleFrame ? Stopwatch.GetTimestamp() : 0L;

    internal static void EndModule(string module, long startedAt)
    {
        if (startedAt == 0L)
        {
            return;
        }

        long elapsed = Stopwatch.GetTimestamp() - startedAt;
        RecordTiming(module, elapsed);
    }

    internal static long BeginAlways() => Stopwatch.GetTimestamp();

    internal static void EndAlways(string module, long startedAt)
    {
        if (startedAt == 0L) return;
        RecordTiming(module, Stopwatch.GetTimestamp() - startedAt);
    }

    internal static void RecordElapsedTicks(string module, long elapsedTicks)
    {
        if (elapsedTicks <= 0L) return;
        RecordTiming(module, elapsedTicks);
    }

    private static void RecordTiming(string module, long elapsed)
    {
        if (!Timings.TryGetValue(module, out TimingBucket? bucket))
        {
            bucket = new TimingBucket();
            Timings[module] = bucket;
        }

        bucket.Ticks += elapsed;
        bucket.MaxTicks = Math.Max(bucket.MaxTicks, elapsed);
        bucket.Samples++;
    }

    internal readonly struct ModuleCost
    {
        internal readonly string Module;
        internal readonly double AverageMs;
        internal readonly double MaxMs;
        internal ModuleCost(string module, double averageMs, double maxMs) { Module = module; AverageMs = averageMs; MaxMs = maxMs; }
    }

    internal static IReadOnlyList<ModuleCost> LastModuleCosts => LastCosts;

    /// <summary>Snapshots this interval's averages BEFORE the flush clears the buckets, so callers
    /// can name the modules costing the most right now, sorted by average cost.</summary>
    private static void CaptureModuleCostSnapshot(double tickToMs)
    {
        LastCosts.Clear();
        foreach (KeyValuePair<string, TimingBucket> pair in Timings)
        {
            TimingBucket bucket = pair.Value;
            if (bucket.Samples > 0) LastCosts.Add(new ModuleCost(pair.Key, bucket.Ticks * tickToMs / bucket.Samples, bucket.MaxTicks * tickToMs));
        }
        LastCosts.Sort(static (a, b) => b.AverageMs.CompareTo(a.AverageMs));
    }

    internal static void Gauge(string name, double value) => Gauges[name] = value;

    internal static void Increment(string name, long amount = 1)
    {
        Counters.TryGetValue(name, out long current);
        Counters[name] = current + amount;
    }

    internal static void Trace(string module, string type, string message)
    {
        if (Traces.Count >= 256)
        {
            Increment("trace_overflow");
            return;
        }
        Traces.Add(new TraceEntry(module ?? "unknown", type ?? "event", message ?? "", UnityEngine.Time.unscaledTime));
    }

    internal static void EndFrame()
    {
        // Do not read expensive Fusion or Milsim lookups on every frame. Gauges are
        // captured lazily at the same bounded 2s write boundary as the performance batch.
        if (UnityEngine.Time.unscaledTime < _nextFlushAt) return;
        Gauge("fusion.remote_peers", FusionSyncModule.Peers.Count);
        Gauge("fusion.network_active", FusionSyncModule.NetworkActive ? 1 : 0);
        Gauge("milsim.active", MilsimModule.SessionActive ? 1 : 0);
        Gauge("milsim.points", MilsimModule.Points.Count);
        Gauge("milsim.respawns", MilsimModule.Respawns.Count);
        Gauge("loadout.tracked_items", MilsimLoadouts.TrackedPersonalItemCount);
        Gauge("loadout.pending_spawns", MilsimLoadouts.PendingDeploymentSpawnCount);
        Flush();
        _nextFlushAt = UnityEngine.Time.unscaledTime + FlushIntervalSeconds;
    }

    private static void Flush()
    {
        long flushStarted = Stopwatch.GetTimestamp();
        try
        {
            _batchTimestamp = DateTimeOffset.UtcNow.ToString("O");
            _batchSession = Escape(DiagnosticsTelemetry.SessionId);
            _batchScene = Escape(DiagnosticsTelemetry.SceneName);
            StringBuilder batch = new(16 * 1024);
            float averageFrameMs = _intervalFrames > 0 ? _intervalDeltaTotal * 1000f / _intervalFrames : 0f;
            AppendMetric(batch, "frame.average_ms", averageFrameMs, "gauge");
            AppendMetric(batch, "frame.worst_ms", _intervalWorstDelta * 1000f, "gauge");
            AppendMetric(batch, "frame.fps_estimate", averageFrameMs > 0.001f ? 1000f / averageFrameMs : 0f, "gauge");
            AppendMetric(batch, "frame.frames", _intervalFrames, "counter");
            AppendMetric(batch, "frame.spike_frames", _intervalSpikeFrames, "counter");
            AppendMetric(batch, "runtime.managed_memory_mb", GC.GetTotalMemory(forceFullCollection: false) / 1048576.0, "gauge");
            try
            {
                _process?.Refresh();
                if (_process != null)
                {
                    double privateMb = _process.PrivateMemorySize64 / 1048576.0;
                    AppendMetric(batch, "runtime.process_private_mb", privateMb, "gauge");
                    AppendMetric(batch, "runtime.process_working_set_mb", _process.WorkingSet64 / 1048576.0, "gauge");
                    ReportMemoryPressure(privateMb);
                }
            }
            catch
            {
                // Process counters can be unavailable during shutdown or in restricted environments.
            }
            AppendCollectionDelta(batch, 0, ref _lastGen0Collections);
            AppendCollectionDelta(batch, 1, ref _lastGen1Collections);
            AppendCollectionDelta(batch, 2, ref _lastGen2Collections);
            long allocatedBytes = TryGetAllocatedBytes();
            if (allocatedBytes >= _lastAllocatedBytes && _lastAllocatedBytes > 0)
            {
                AppendMetric(batch, "runtime.allocated_mb", (allocatedBytes - _lastAllocatedBytes) / 1048576.0, "counter");
            }
            _lastAllocatedBytes = allocatedBytes;
            AppendMetric(batch, "diagnostics.queue_depth", DiagnosticsTelemetry.QueueDepth, "gauge");
            AppendMetric(batch, "diagnostics.dropped_writes", DiagnosticsTelemetry.DroppedWrites, "counter");
            AppendMetric(batch, "diagnostics.writer_failures", DiagnosticsTelemetry.WriterConsecutiveFailures, "gauge");

            double tickToMs = 1000d / Stopwatch.Frequency;
            CaptureModuleCostSnapshot(tickToMs);
            foreach (KeyValuePair<string, TimingBucket> pair in Timings)
            {
                TimingBucket bucket = pair.Value;
                double averageMs = bucket.Samples > 0 ? bucket.Ticks * tickToMs / bucket.Samples : 0d;
                AppendMetric(batch, "module." + pair.Key + ".average_ms", averageMs, "timing");
                AppendMetric(batch, "module." + pair.Key + ".max_ms", bucket.MaxTicks * tickToMs, "timing");
                AppendMetric(batch, "module." + pair.Key + ".samples", bucket.Samples, "counter");
            }
            foreach (KeyValuePair<string, double> gauge in Gauges)
            {
                AppendMetric(batch, gauge.Key, gauge.Value, "gauge");
            }
            foreach (KeyValuePair<string, long> counter in Counters)
            {
                AppendMetric(batch, counter.Key, counter.Value, "counter");
            }
            for (int i = 0; i < Traces.Count; i++)
            {
                AppendTrace(batch, Traces[i]);
            }
            double flushMs = (Stopwatch.GetTimestamp() - flushStarted) * 1000d / Stopwatch.Frequency;
            AppendMetric(batch, "diagnostics.flush_build_ms", flushMs, "timing");
            DiagnosticsTelemetry.PerformanceBatch(batch.ToString());
        }
        catch (Exception exception)
        {
            DiagnosticsTelemetry.Event("performance", "flush_failed", "warning", exception.Message);
        }
        finally
        {
            Timings.Clear();
            Counters.Clear();
            Traces.Clear();
            _intervalDeltaTotal = 0f;
            _intervalWorstDelta = 0f;
            _intervalFrames = 0;
            _intervalSpikeFrames = 0;
        }
    }

    /// <summary>Warns once when process private memory crosses 12 GB, then again every 2 GB.
    /// Also emits a structured telemetry event so sessions can be correlated after the fact.</summary>
    private static void ReportMemoryPressure(double privateMb)
    {
        if (privateMb < _nextMemoryWarningMb) return;
        _nextMemoryWarningMb = privateMb + MemoryWarnStepMb;
        string message = $"Game process is using {privateMb / 1024d:F1} GB of memory. " +
                         "Long sessions accumulate; expect stutter and avoid changing graphics settings at this point. " +
                         "Restarting BONELAB clears it.";
        DiagnosticsTelemetry.Event("runtime", "memory_pressure", "warning", message);
        MelonLogger.Warning("[Diagnostics] " + message);
    }

    private static void AppendCollectionDelta(StringBuilder output, int generation, ref int previous)
    {
        int current = GC.CollectionCount(generation);
        AppendMetric(output, $"runtime.gc_gen{generation}_collections", Math.Max(0, current - previous), "counter");
        previous = current;
    }

    private static long TryGetAllocatedBytes()
    {
        try { return GC.GetTotalAllocatedBytes(precise: false); }
        catch { return 0; }
    }

    private static void AppendMetric(StringBuilder output, string name, double value, string kind)
    {
        output.Append('{');
        Common(output, "metric", name);
        output.Append(",\"kind\":\"").Append(Escape(kind)).Append('"');
        output.Append(",\"value\":").Append(value.ToString("0.######", Invariant));
        output.Append('}').AppendLine();
    }

    private static void AppendTrace(StringBuilder output, TraceEntry trace)
    {
        output.Append('{');
        Common(output, trace.Module, trace.Type);
        output.Append(",\"kind\":\"trace\"");
        output.Append(",\"gameTime\":").Append(trace.At.ToString("0.###", Invariant));
        output.Append(",\"message\":\"").Append(Escape(trace.Message)).Append('"');
        output.Append('}').AppendLine();
    }

    private static void Common(StringBuilder output, string module, string type)
    {
        output.Append("\"timestamp\":\"").Append(_batchTimestamp).Append('"');
        output.Append(",\"sequence\":").Append(++_sequence);
        output.Append(",\"sessionId\":\"").Append(_batchSession).Append('"');
        output.Append(",\"scene\":\"").Append(_batchScene).Append('"');
        output.Append(",\"module\":\"").Append(Escape(module)).Append('"');
        output.Append(",\"type\":\"").Append(Escape(type)).Append('"');
    }

    private static string Escape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "\\r").Replace("\n", "\\n").Replace("\t", "\\t");
    }

    private sealed class TimingBucket
    {
        internal long Ticks;
        internal long MaxTicks;
        internal int Samples;
    }

    private readonly struct TraceEntry
    {
        internal readonly string Module;
        internal readonly string Type;
        internal readonly string Message;
        internal readonly float At;

        internal TraceEntry(string module, string type, string message, float at)
        {
            Module = module;
            Type = type;
            Message = message;
            At = at;
        }
    }
}

internal sealed class RecordWriteCoordinator
{
    private readonly object _lock = new();
    private readonly HashSet<string> _finalized = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Returns false when a partial writer is intentionally suppressed after Fusion already
    /// committed the authoritative final CSV for that immutable path.</summary>
    internal bool TryWrite(string path, bool final, Action write)
    {
        lock (_lock)
        {
            if (!final && _finalized.Contains(path)) return false;
            write();
            if (final) _finalized.Add(path);
            return true;
        }
    }
}
