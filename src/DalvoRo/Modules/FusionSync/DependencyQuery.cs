namespace DalvoRo.Modules.FusionSync;

/// <summary>
/// Asks an optional provider for a value. False means the provider has none right now; an
/// exception means the provider failed, which OptionalDependencyQuery tells apart.
/// </summary>
internal delegate bool DependencyQuery<T>(out T value);
