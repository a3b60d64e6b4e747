namespace GalriBex.UI.Core.Statistics;

using System;
using System.Collections.Generic;

/// <summary>
/// Bounds repeated identical receive diagnostics. The first occurrence logs; later
/// occurrences inside the interval only count, and <see cref="TakeSuppressed"/> reports
/// and clears that count so nothing is lost silently.
/// </summary>
public sealed class DiagnosticThrottle
{
    private readonly Dictionary<string, double> _lastLoggedAt = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> _suppressed = new(StringComparer.Ordinal);

    public bool ShouldLog(string key, double nowSeconds, double minIntervalSeconds)
    {
        // A null key shares its bucket with the empty key.
        key ??= "";
        // The interval runs from the last logged occurrence, so suppressed calls never extend it.
        // With a 5 s interval: log at 0, suppress at 3 and 4, log again at 5.
        if (_lastLoggedAt.TryGetValue(key, out double last) && nowSeconds - last < minIntervalSeconds)
        {
            _suppressed.TryGetValue(key, out int count);
            _suppressed[key] = count + 1;
            return false;
        }

        _lastLoggedAt[key] = nowSeconds;
        return true;
    }

    public int TakeSuppressed(string key)
    {
        key ??= "";
        // Returns 0 when nothing was suppressed for the key.
        if (!_suppressed.TryGetValue(key, out int count))
            return 0;
        _suppressed.Remove(key);
        return count;
    }

    public void Reset()
    {
        _lastLoggedAt.Clear();
        _suppressed.Clear();
    }
}
