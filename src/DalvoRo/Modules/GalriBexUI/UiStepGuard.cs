/*
 * Runs one named UI step and absorbs any exception it throws. Every failure bumps a per-step
 * diagnostics counter, but the warning log and telemetry event are rate-limited per step name.
 */
using MelonLoader;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.GalriBexUI;

internal static class UiStepGuard
{
  private static readonly Dictionary<string, float> NextReportAt = new();
  private const float ReportIntervalSeconds = 10f;

  internal static void Run(string name, Action step)
  {
    try
    {
      step();
    }
    catch (Exception e)
    {
      Report(name, e);
    }
  }

  private static void Report(string name, Exception e)
  {
    PerformanceDiagnostics.Increment($"ui.step_failed.{name}");
    float now = GalriBexClock.Now;
    // Example: a first failure at time 3 logs and sets the next report time to 13, so failures
    // before 13 are only counted. The dictionary keeps one entry per distinct step name.
    if (NextReportAt.TryGetValue(name, out float next) && now < next) return;
    NextReportAt[name] = now + ReportIntervalSeconds;
    MelonLogger.Warning($"[GalriBexUI] UI step '{name}' threw and was skipped for this frame. {e}");
    DiagnosticsTelemetry.Event("ui", "ui_step_failed", "error", $"{name}: {e.GetType().Name}: {e.Message}");
  }
}
