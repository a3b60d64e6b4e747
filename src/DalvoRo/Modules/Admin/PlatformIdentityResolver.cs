using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Admin
{
    /// <summary>
    /// Resolves the local platform id from its sources in order: the first source that answers
    /// with a non-zero id wins. Each source reports its own failures.
    /// </summary>
    internal sealed class PlatformIdentityResolver
    {
        private readonly OptionalDependencyQuery<ulong>[] _sources;

        internal PlatformIdentityResolver(params OptionalDependencyQuery<ulong>[] sources)
        {
            _sources = sources ?? System.Array.Empty<OptionalDependencyQuery<ulong>>();
        }

        internal bool TryGet(out ulong platformId)
        {
            foreach (var source in _sources)
                if (source != null && source.TryGet(out platformId) && platformId != 0)
                    return true;
            platformId = 0;
            return false;
        }
    }
}
