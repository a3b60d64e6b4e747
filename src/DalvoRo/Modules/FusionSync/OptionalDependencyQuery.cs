/*
 * Wraps a probe delegate that returns a value through an out parameter. A false result just
 * returns false, and the probe runs again on the next call. An exception that looks like a missing
 * type, member or assembly disables the wrapper permanently. Any other exception blocks retries
 * for 1000 clock ticks. Only the first exception is passed to the report callback.
 */
using System;

namespace DalvoRo.Modules.FusionSync;

// Shares the expensive probe while keeping a missing optional provider and a
// transient probe fault distinguishable. Transient faults retry after one second.
internal sealed class OptionalDependencyQuery<T>
{
    private readonly DependencyQuery<T> _query;
    private readonly Action<Exception> _report;
    private readonly Func<int> _clock;
    private bool _incompatible;
    private bool _reported;
    private bool _retryPending;
    private int _lastFailureTick;

    internal OptionalDependencyQuery(DependencyQuery<T> query, Action<Exception> report, Func<int> clock = null)
    {
        _query = query;
        _report = report;
        // Defaults to Environment.TickCount milliseconds; the clock can be injected.
        _clock = clock ?? ReadTick;
    }

    private static int ReadTick() => Environment.TickCount;

    internal bool TryGet(out T value)
    {
        value = default;
        // Subtracting ints in the default unchecked context keeps the elapsed time correct across
        // TickCount wrap-around.
        if (_incompatible || _retryPending && _clock() - _lastFailureTick < 1000) return false;
        _retryPending = false;
        try
        {
            if (_query(out value)) return true;
            // Clears anything the probe wrote before returning false.
            value = default;
        }
        catch (Exception ex)
        {
            value = default;
            // Binary failures become permanent, and every other fault only arms the one-second
            // retry delay.
            _incompatible = IsBinaryFailure(ex);
            _retryPending = !_incompatible;
            _lastFailureTick = _clock();
            if (!_reported)
            {
                _reported = true;
                // Exceptions from the report callback are swallowed so reporting cannot break the
                // query.
                try { _report?.Invoke(ex); } catch { }
            }
        }
        return false;
    }

    private static bool IsBinaryFailure(Exception e)
    {
        if (e is MissingMemberException || e is TypeLoadException || e is System.IO.FileNotFoundException ||
            e is System.IO.FileLoadException || e is BadImageFormatException) return true;
        // Unwraps initializer and reflection wrappers recursively to find the real cause.
        return (e is TypeInitializationException || e is System.Reflection.TargetInvocationException) && e.InnerException != null &&
            IsBinaryFailure(e.InnerException);
    }
}
