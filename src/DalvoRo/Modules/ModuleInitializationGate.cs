namespace DalvoRo.Modules;

/// <summary>
/// Runs each optional module initializer at most once. A module whose
/// initializer throws is reported and marked failed instead of cascading the
/// failure into the rest of initialization.
///
/// Dependents use dotted names ("UI.Metrics"); a dotted name is unavailable
/// when its root module failed.
/// </summary>
internal sealed class ModuleInitializationGate
{
    private readonly Action<string, Exception> _report;
    private readonly HashSet<string> _failed = new(StringComparer.Ordinal);
    private readonly HashSet<string> _attempted = new(StringComparer.Ordinal);

    internal ModuleInitializationGate(Action<string, Exception> report)
    {
        _report = report;
    }

    /// <summary>
    /// Only the text before the first dot is checked, so "UI.Metrics" is unavailable once "UI"
    /// failed. Names never attempted count as available.
    /// </summary>
    internal bool Available(string name)
    {
        var root = name.IndexOf('.');

        return !_failed.Contains(root < 0 ? name : name[..root]);
    }

    internal void Optional(string name, Action initialize)
    {
        // Add returns false for a name already seen, so a second call is ignored even after a
        // failure. A failed module is never retried.
        if (!_attempted.Add(name))
            return;

        try
        {
            initialize();
        }
        catch (Exception ex)
        {
            _failed.Add(name);

            try
            {
                // The module is marked failed before reporting, so a throwing sink cannot leave it
                // looking available.
                _report(name, ex);
            }
            catch
            {
                // A failing diagnostics sink must not take down initialization.
            }
        }
    }
}
