/*
 * Runs before the native pool despawn of a Poolee and undoes this mod's per-object changes. Each
 * of the three cleanup calls, for grab-dot visibility, owned-renderer visibility and holster
 * loadout state, has its own try block, so an exception in one still lets the later ones run.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using DalvoRo.Modules.VisualFX;

namespace DalvoRo.Modules.Milsim
{
    /// Native poolee retirement hook. Loadout display visuals restore on despawn.
    [HarmonyPatch(typeof(Poolee), nameof(Poolee.OnDespawnEvent))]
    internal static class LoadoutDisplayDespawnPatch
    {
        private static void Prefix(Poolee __instance)
        {
            // The Unity bool check is false for both null and destroyed objects, so a Poolee that
            // is already gone is skipped. There is no ModEnabled check, so cleanup still runs
            // after the mod is switched off.
            try
            {
                if (__instance)
                    GrabDotVisibilityModule.RetirePooledObject(__instance.gameObject);
            }
            catch
            {
            }

            try
            {
                if (__instance)
                    OwnedRendererVisibility.RestorePooledObject(__instance.gameObject);
            }
            catch
            {
            }

            try
            {
                if (__instance)
                    MilsimLoadouts.OnHolsterItemDespawned(__instance.gameObject);
            }
            catch
            {
            }
        }
    }
}
