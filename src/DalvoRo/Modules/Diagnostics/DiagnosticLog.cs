/*
 * Formats, deduplicates and emits the mod's log lines through MelonLoader and
 * DiagnosticsTelemetry. Write builds a key from module, operation, code, severity and telemetry
 * scope. One limiter gates emission; a second counts only failures so that Recovered can report
 * them. Update and Shutdown turn held-back repeats into summary lines. Init should run first,
 * because before it Detailed reads false.
 */
using System;
using System.Threading;
using MelonLoader;

namespace DalvoRo.Modules.Diagnostics;

internal static class DiagnosticLog {
    private static MelonPreferences_Entry<bool> _detailed;
    private static long _nextFlush;
    private static readonly DiagnosticEventLimiter Limiter = new(256, 30_000);
    /// <summary>
    /// Records only ERROR and WARNING keys and is read back solely through Recover.
    /// </summary>
    private static readonly DiagnosticEventLimiter Failures = new(256, 30_000);

    internal static bool Detailed => _detailed?.Value == true;
    internal static string Correlation(string value) => DiagnosticPrivacy.Correlation(value);
    internal static string Safe(string value) => DiagnosticPrivacy.Redact(value);

    internal static void Init() {
        try {
            _detailed = MelonPreferences.CreateCategory("GalriBex_Diagnostics")
                .CreateEntry("DetailedLogging", false, "Detailed diagnostic logging",
                             "Enable additional state transitions for reproductions. Credentials remain redacted.");
        } catch (Exception ex) {
            // If preference creation fails, _detailed stays null and Detailed stays false.
            Failure("Diagnostics", "preferences", "DIAGNOSTIC_PREFERENCES_FAILED", "action=default_logging", ex);
        }
        // Logged after preference setup so the reported detailed flag reflects the loaded value.
        Info("Diagnostics", "initialize", "DIAGNOSTIC_LOG_READY",
            $"detailed={Detailed} repeat_window_seconds=30 session={DiagnosticsTelemetry.SessionId}");
        DependencyCompatibilityDiagnostics.Report();
    }

    internal static void Info(string module, string operation, string code, string context = null)
        => Write("INFO", module, operation, code, context, null);
    internal static void Warning(string module, string operation, string code, string context = null, Exception exception = null)
        => Write("WARNING", module, operation, code, context, exception);
    internal static void Failure(string module, string operation, string code, string context = null, Exception exception = null)
        => Write("ERROR", module, operation, code, context, exception);
    internal static void WarningLocal(string module, string operation, string code, string context = null, Exception exception = null)
        => Write("WARNING", module, operation, code, context, exception, telemetry: false);
    /// <summary>
    /// Dropped entirely unless detailed logging is on; it never reaches the limiters.
    /// </summary>
    internal static void Trace(string module, string operation, string code, string context = null)
    { if (Detailed) Write("TRACE", module, operation, code, context, null); }

    internal static void Recovered(string module, string operation, string code, string context = null) {
        // The trailing pipe limits the match to this exact module and operation across all codes
        // and severities. Draining them means a second call reports nothing until a new failure is
        // recorded.
        string prefix = module + "|" + operation + "|";
        if (!Failures.Recover(prefix, out long failures, out long suppressed)) return;
        Write("INFO", module, operation, code, $"outcome=recovered prior_failures={failures} suppressed={suppressed} {context}", null);
    }

    internal static void Update() {
        long now = Environment.TickCount64;
        // Runs Flush at most about once per second of TickCount64.
        if (now < Interlocked.Read(ref _nextFlush)) return;
        Interlocked.Exchange(ref _nextFlush, now + 1000);
        Flush(now);
    }

    /// <summary>
    /// A forced flush reports every pending backlog regardless of its window.
    /// </summary>
    internal static void Shutdown() => Flush(Environment.TickCount64, force: true);

    private static void Flush(long now, bool force = false) {
        foreach (var summary in Limiter.Flush(now, force)) {
            var parts = summary.Key.Split('|');
            // Reads severity and scope from the end of the split key, so pipes inside module,
            // operation or code do not shift them. Keys with fewer than five parts fall back to
            // WARNING with telemetry.
            string severity = parts.Length >= 5 ? parts[^2] : "WARNING";
            if (severity != "ERROR" && severity != "WARNING" && severity != "INFO" && severity != "TRACE") severity = "WARNING";
            bool telemetry = parts.Length < 5 || parts[^1] != "local";
            // Calls Emit directly so that summary lines bypass the limiter and are not
            // deduplicated themselves.
            Emit(severity, "Diagnostics", "deduplicate", "DIAGNOSTIC_REPEATS",
                 $"event={summary.Key} suppressed={summary.Suppressed} total={summary.Total} last_context={summary.Context}", null, 0, telemetry);
        }
    }

    private static void Write(string severity, string module, string operation, string code, string context, Exception exception, bool telemetry = true) {
        // Example key: Net|connect|TIMEOUT|WARNING|shared. WarningLocal produces a key ending in
        // local, so repeats of it are summarized without telemetry.
        string key = module + "|" + operation + "|" + code + "|" + severity + (telemetry ? "|shared" : "|local");
        long now = Environment.TickCount64;
        if (severity == "ERROR" || severity == "WARNING") Failures.Record(key, now, out _);
        if (!Limiter.Record(key, now, out long suppressed, context)) return;
        Emit(severity, module, operation, code, context, exception, suppressed, telemetry);
    }

    private static void Emit(string severity, string module, string operation, string code, string context, Exception exception, long suppressed, bool telemetry = true) {
        // The whole line, context included, is redacted before any sink sees it. The exception
        // text is redacted separately and appended on a new line.
        string message = Safe($"[GalriBex][{module}][{severity}] code={code} operation={operation} {context}" +
                       (suppressed > 0 ? $" suppressed={suppressed}" : ""));
        if (exception != null) message += Environment.NewLine + Safe(exception.ToString());
        // TRACE and INFO both go to Msg.
        if (severity == "ERROR") MelonLogger.Error(message);
        else if (severity == "WARNING") MelonLogger.Warning(message);
        else MelonLogger.Msg(message);
        if (telemetry) DiagnosticsTelemetry.Event(module, code, severity.ToLowerInvariant(), message);
    }
}
