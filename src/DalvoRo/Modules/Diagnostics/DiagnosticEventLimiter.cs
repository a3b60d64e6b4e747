/*
 * Rate-limits repeated events per string key and keeps counts of what it held back. Record decides
 * whether an occurrence passes. Flush later reports the backlog for quiet keys, and Recover drains
 * every key under a prefix. All three share one dictionary under a single lock, and callers pass
 * their own millisecond clock as now.
 */
using System;
using System.Collections.Generic;

namespace DalvoRo.Modules.Diagnostics;

internal sealed class DiagnosticEventLimiter {
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.Ordinal);
    private readonly int _capacity;
    private readonly long _interval;
    /// <summary>
    /// Suppressed counts carried over from evicted keys, reported once by Flush under a synthetic
    /// key.
    /// </summary>
    private long _evictedSuppressed;
    private readonly object _sync = new();

    internal DiagnosticEventLimiter(int capacity = 256, long intervalMilliseconds = 30_000) {
        _capacity = Math.Max(1, capacity);
        _interval = Math.Max(1, intervalMilliseconds);
    }

    /// <summary>
    /// Example with a 30,000 ms window: calls at 0, 10,000, 20,000 and 31,000 return true, false,
    /// false, then true with suppressed=2. The context always takes the latest value.
    /// </summary>
    internal bool Record(string key, long now, out long suppressed, string context = null) {
        lock (_sync) {
            if (!_entries.TryGetValue(key, out var entry)) {
                if (_entries.Count >= _capacity) {
                    string oldest = null;
                    long oldestTime = long.MaxValue;
                    // When full, evicts the key whose last emission is oldest, found by a linear
                    // scan, and keeps that key's pending suppressed count.
                    foreach (var item in _entries) if (item.Value.Last < oldestTime) { oldest = item.Key; oldestTime = item.Value.Last; }
                    _evictedSuppressed += _entries[oldest].Suppressed;
                    _entries.Remove(oldest);
                }
                _entries[key] = new() { Last = now, Total = 1, Context = BoundContext(context) };
                suppressed = 0;
                return true;
            }
            entry.Total++;
            entry.Context = BoundContext(context);
            // Last moves only when an event passes, so the window is measured from the last
            // emission, not the last call.
            if (now - entry.Last < _interval) { entry.Suppressed++; suppressed = 0; return false; }
            suppressed = entry.Suppressed;
            entry.Suppressed = 0;
            entry.Last = now;
            return true;
        }
    }

    internal readonly struct Summary {
        internal readonly string Key;
        internal readonly long Suppressed;
        internal readonly long Total;
        internal readonly string Context;

        internal Summary(string key, long suppressed, long total, string context = null) {
            Key = key; Suppressed = suppressed; Total = total; Context = context;
        }
    }

    /// <summary>
    /// Reports keys with a pending backlog whose window has elapsed, or all such keys when force is
    /// set. Resetting Last to now restarts their window.
    /// </summary>
    internal List<Summary> Flush(long now, bool force = false) {
        var summaries = new List<Summary>();
        lock (_sync) {
            foreach (var item in _entries) {
                if (item.Value.Suppressed <= 0) continue;
                if (!force && now - item.Value.Last < _interval) continue;
                summaries.Add(new Summary(item.Key, item.Value.Suppressed, item.Value.Total, item.Value.Context));
                item.Value.Suppressed = 0;
                item.Value.Last = now;
            }
            // Evicted counts have no Total of their own, so the suppressed count is reused as the
            // total.
            if (_evictedSuppressed > 0) { summaries.Add(new Summary("Diagnostics|deduplicate|DIAGNOSTIC_KEYS_EVICTED", _evictedSuppressed, _evictedSuppressed)); _evictedSuppressed = 0; }
        }
        return summaries;
    }

    /// <summary>
    /// Null stays null. Text over 2048 characters keeps its first 2048 plus a marker.
    /// </summary>
    private static string BoundContext(string context) => context?.Length > 2048 ? context.Substring(0, 2048) + " [context truncated]" : context;

    /// <summary>
    /// Sums and removes every key starting with operationPrefix. Any match yields true because new
    /// entries start with a Total of 1.
    /// </summary>
    internal bool Recover(string operationPrefix, out long total, out long suppressed) {
        total = 0; suppressed = 0;
        lock (_sync) {
            var keys = new List<string>();
            foreach (var item in _entries) {
                if (!item.Key.StartsWith(operationPrefix, StringComparison.Ordinal)) continue;
                total += item.Value.Total; suppressed += item.Value.Suppressed; keys.Add(item.Key);
            }
            foreach (string key in keys) _entries.Remove(key);
        }
        return total > 0;
    }

    private sealed class Entry { internal long Last, Suppressed, Total; internal string Context; }
}
