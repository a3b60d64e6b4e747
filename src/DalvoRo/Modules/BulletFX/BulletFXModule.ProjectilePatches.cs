/*
 * Hooks the game's Projectile and ImpactProperties methods through Harmony so that each bullet's
 * firing, per-frame travel and hits are passed on to the Milsim.WarTerrain* handlers and to
 * BulletFXModule. Firing and travel are reported in postfixes, after the game's own code has run.
 * Hits are reported in prefixes, before the game handles them. BulletImpactLedger is a separate
 * per-instance filter: when the same impact arrives once locally and once through Fusion within a
 * short window, it lets only the first report through.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace DalvoRo.Modules.BulletFX;

/// <summary>
/// Runs after SetBulletObject, so every handler receives the projectile with its bullet already
/// set, along with the transform it starts from.
/// </summary>
[HarmonyPatch(typeof(Projectile), nameof(Projectile.SetBulletObject))]
internal static class ClothProjectileFiredPatch
{
    public static void Postfix(Projectile __instance, UnityEngine.Transform startTransform)
    {
        Milsim.WarTerrainVfx.ProjectileFired(__instance, startTransform);
        Milsim.WarTerrainCloth.ProjectileFired(__instance, startTransform);
        Milsim.WarTerrainTrees.ProjectileFired(__instance, startTransform);
        Milsim.WarTerrainWalls.ProjectileFired(__instance, startTransform);
    }
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.ExecuteEventCallback))]
internal static class ClothProjectileImpactPatch
{
    /// <summary>
    /// As a prefix, the handlers see the projectile before ExecuteEventCallback acts on it.
    /// </summary>
    public static void Prefix(Projectile __instance, Il2CppSLZ.Marrow.Combat.IAttackReceiver handler)
    {
        // A null receiver is not treated as a hit. Only the travel step is reported, and none of
        // the impact handlers run.
        if (handler == null)
        {
            Milsim.WarTerrainVfx.ProjectileAdvanced(__instance);
            return;
        }
        // On a real hit the order is: contact, the per-system impact handlers, the Vfx impact, and
        // finally ProjectileResolved.
        BulletFXModule.ProjectileContact(__instance);
        Milsim.WarTerrainCloth.ProjectileImpact(__instance);
        Milsim.WarTerrainTrees.ProjectileImpact(__instance);
        Milsim.WarTerrainWalls.ProjectileImpact(__instance);
        // The Unity bool conversion is false for a destroyed object as well as for null, so no
        // attack is read from a dead projectile. The surface argument is null on this path, while
        // the surface patch passes its instance.
        Milsim.WarTerrainVfx.Impact(__instance ? __instance._attack : null, null);
        Milsim.WarTerrainVfx.ProjectileResolved(__instance);
    }
}

[HarmonyPatch(typeof(Projectile), "Update")]
internal static class ClothProjectileTravelPatch
{
    /// <summary>
    /// Walls gets no per-frame call; it hears only about firing and impact.
    /// </summary>
    private static void Postfix(Projectile __instance)
    {
        Milsim.WarTerrainVfx.ProjectileAdvanced(__instance);
        Milsim.WarTerrainCloth.ProjectileAdvanced(__instance);
        Milsim.WarTerrainTrees.ProjectileAdvanced(__instance);
    }
}

[HarmonyPatch(typeof(ImpactProperties), nameof(ImpactProperties.ReceiveAttack))]
internal static class ClothSurfaceImpactPatch
{
    /// <summary>
    /// __0 binds the first argument, the Attack, by position. This runs before the surface applies
    /// the attack.
    /// </summary>
    public static void Prefix(ImpactProperties __instance, Il2CppSLZ.Marrow.Combat.Attack __0)
    {
        Milsim.WarTerrainCloth.Impact(__0, -1f);
        Milsim.WarTerrainVfx.Impact(__0, __instance);
    }
}

/// <summary>
/// Collapses duplicate native/Fusion impact notifications.
/// An impact reported once locally and once through Fusion at nearly the same place,
/// direction and time is emitted only once; the short window still allows a later
/// impact elsewhere.
/// </summary>
internal sealed class BulletImpactLedger
{
    /// <summary>
    /// Entries older than this many seconds are purged and can no longer match.
    /// </summary>
    private const float Window = 0.35f;
    private readonly System.Collections.Generic.List<(float Time, System.Numerics.Vector3 Position, System.Numerics.Vector3 Direction, bool Fusion)> _entries = new();

    internal void Clear() => _entries.Clear();

    internal bool ShouldEmit(float now, System.Numerics.Vector3 position, System.Numerics.Vector3 direction,
        bool fusion)
    {
        // Non-finite input is never emitted or recorded.
        if (!float.IsFinite(now) || !Finite(position) || !Finite(direction)) return false;
        // Normalising lets the dot product below compare angles only. A near-zero direction is
        // left as is, so its dot with any entry is about 0 and it never matches.
        if (direction.LengthSquared() > 0.000001f) direction = System.Numerics.Vector3.Normalize(direction);

        // Walks backwards so RemoveAt does not skip entries. Entries stamped later than now, for
        // example after a clock reset, are purged as well.
        for (int i = _entries.Count - 1; i >= 0; i--)
        {
            var e = _entries[i];
            if (now < e.Time || now - e.Time > Window)
            {
                _entries.RemoveAt(i);
                continue;
            }

            // A match needs opposite sources, a distance of no more than 0.25 (compared squared,
            // 0.0625), and directions within about 25.8 degrees (cos 0.90). Example: local (0,0,0)
            // at t=1.0, then Fusion (0.1,0,0) at t=1.2 in the same direction gives distance² 0.01,
            // so the second report is dropped. Two local reports never collapse.
            if (e.Fusion != fusion &&
                System.Numerics.Vector3.DistanceSquared(position, e.Position) <= 0.25f * 0.25f &&
                System.Numerics.Vector3.Dot(direction, e.Direction) >= 0.90f)
            {
                // The matched entry is used up, so a third report at the same spot is emitted
                // again. The suppressed report itself is not recorded.
                _entries.RemoveAt(i);
                return false;
            }
        }

        // Caps the list at 128. Entries are appended, so index 0 is the oldest.
        if (_entries.Count >= 128) _entries.RemoveAt(0);
        _entries.Add((now, position, direction, fusion));
        return true;
    }

    private static bool Finite(System.Numerics.Vector3 v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
