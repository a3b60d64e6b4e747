/*
 * Tracks named setters across repeated batches, each batch opened with Begin. Run applies a setter
 * once and then skips it while it stays applied. A failed setter waits one second before it is
 * retried, and a version change or force starts every setter over.
 */
namespace DalvoRo.Modules;

/// <summary>
/// Applies a batch of independent runtime state changes, then retries only
/// setters that failed without re-running successful feature changes.
/// </summary>
internal sealed class RuntimeSettingsRetryGate
{
    private readonly Dictionary<string, Step> _steps = new(StringComparer.Ordinal);
    private readonly Action<string, Exception>? _failed;
    private readonly Action<string>? _recovered;
    private readonly HashSet<string> _unrecovered = new(StringComparer.Ordinal);
    private int _version;
    private bool _started;
    private float _now;

    internal bool AllSucceeded { get; private set; }

    internal RuntimeSettingsRetryGate(
        Action<string, Exception>? failed,
        Action<string>? recovered)
    {
        _failed = failed;
        _recovered = recovered;
    }

    internal void Begin(int version, bool force, float now)
    {
        // A new state version or a forced pass drops all step records so every setter runs again;
        // otherwise applied steps stay skipped.
        if (!_started || force || _version != version)
        {
            _steps.Clear();
            _version = version;
            _started = true;
        }

        _now = now;
        AllSucceeded = true;
    }

    internal void Run(string name, Action apply)
    {
        if (!_steps.TryGetValue(name, out var step))
            _steps.Add(name, step = new Step());

        if (step.Applied)
            return;

        // Example: a failure at now 10 sets RetryAt to 11, so Run at 10.5 skips and clears
        // AllSucceeded, while Run at 11 retries.
        if (step.Failed && _now < step.RetryAt)
        {
            AllSucceeded = false;
            return;
        }

        try
        {
            apply();
        }
        catch (Exception ex)
        {
            AllSucceeded = false;
            step.Failed = true;
            _unrecovered.Add(name);
            step.RetryAt = _now + 1f;

            try
            { _failed?.Invoke(name, ex); }
            catch { /* Failure reporting must not escape the setter batch. */ }

            return;
        }

        step.Applied = true;

        // _unrecovered survives Begin resets, so a setter that failed under an older version still
        // reports recovery when it next succeeds.
        if (_unrecovered.Remove(name))
        {
            step.Failed = false;

            try
            { _recovered?.Invoke(name); }
            catch { /* Recovery logging is diagnostic only. */ }
        }
    }

    private sealed class Step
    {
        internal bool Applied;
        internal bool Failed;
        internal float RetryAt;
    }
}
