using GalriBex.Milsim;

namespace DalvoRo.Modules.Milsim;

internal static class WarVfxSurfacePolicy
{
    /// <summary>
    /// The first match wins in this order, so "steel_concrete" resolves to Metal. Null or unmatched
    /// names give Auto. Wood, flesh, rubber, plastic and glass give Metal, the surface on which the
    /// driver raises no ground dust.
    /// </summary>
    internal static WarVfxDriver.Surface Resolve(string name)
    {
        var n = (name ?? "").ToLowerInvariant();
        if (n.Contains("metal") || n.Contains("steel") || n.Contains("iron")) return WarVfxDriver.Surface.Metal;
        if (n.Contains("concrete") || n.Contains("cement") || n.Contains("brick") || n.Contains("stone")) return WarVfxDriver.Surface.Concrete;
        if (n.Contains("water")) return WarVfxDriver.Surface.Water;
        if (n.Contains("snow")) return WarVfxDriver.Surface.Snow;
        if (n.Contains("gravel") || n.Contains("asphalt")) return WarVfxDriver.Surface.Gravel;
        if (n.Contains("soil") || n.Contains("dirt") || n.Contains("sand") || n.Contains("mud")) return WarVfxDriver.Surface.Soil;
        return n.Contains("wood") || n.Contains("flesh") || n.Contains("rubber") || n.Contains("plastic")
            || n.Contains("glass") ? WarVfxDriver.Surface.Metal : WarVfxDriver.Surface.Auto;
    }
}
