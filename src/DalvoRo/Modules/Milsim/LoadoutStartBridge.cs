/*
 * Hooks pool activation and spawn-gun use. Before Poolee.OnSpawn, a recycled object gets the same
 * three-step cleanup that despawn performs, so leftover state from its previous use is removed
 * before reuse. After the spawn, and only while the mod is enabled, the new object is announced to
 * grab-dot visibility, loadouts, vehicle damage and drone hitboxes. A spawn-gun crate spawn alerts
 * the loadout module before the crate appears.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using DalvoRo.Modules.VisualFX;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    /// Native poolee activation hook.
    [HarmonyPatch(typeof(Poolee), nameof(Poolee.OnSpawn))]
    internal static class SpawnedPooleeCleanupPatch
    {
        /// <summary>
        /// Cleanup runs even when the mod is disabled. Each step is isolated in its own try block,
        /// as in the despawn patch.
        /// </summary>
        private static void Prefix(Poolee __instance)
        {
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

        /// <summary>
        /// This runs after OnSpawn has finished, so the listeners see the object in its activated
        /// state.
        /// </summary>
        private static void Postfix(Poolee __instance)
        {
            if (!GalriBexRuntime.ModEnabled)
                return;
            if (__instance)
                GrabDotVisibilityModule.OnPooledObjectSpawned(__instance.gameObject);
            // These three notifications receive `__instance` without the Unity liveness check used
            // on the line above.
            MilsimLoadouts.NotifyPooleeSpawned(__instance);
            VehicleDamageModule.NotifyPooleeSpawned(__instance);
            DroneHitboxModule.NotifyPooleeSpawned(__instance);
        }
    }

    [HarmonyPatch(typeof(Il2CppSLZ.Bonelab.SpawnGun), nameof(Il2CppSLZ.Bonelab.SpawnGun.SpawnCrate))]
    internal static class SpawnGunCleanupPatch
    {
        /// <summary>
        /// This Prefix runs before SpawnCrate, so the loadout module is told before the spawned
        /// crate's Poolee fires its own OnSpawn hooks.
        /// </summary>
        private static void Prefix()
        {
            if (!GalriBexRuntime.ModEnabled)
                return;
            MilsimLoadouts.NotifySpawnGunUsed();
        }
    }
}
