using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Combat {
    // Forwards every gunshot to the weapon realism, acoustics and developer
    // simulation handlers.
    [HarmonyPatch(typeof(Il2CppSLZ.Marrow.GunSFX), "GunShot")]
    internal static class GunShotPatch
    {
        public static void Postfix(Il2CppSLZ.Marrow.GunSFX __instance)
        {
            // With the mod disabled, none of the three handlers see the shot.
            if (!GalriBexRuntime.ModEnabled) return;
            WeaponRealismModule.OnGunShot(__instance);
            DalvoRo.Modules.SoundFramework.GunshotAcousticsModule.OnGunShot(__instance);
            // Handlers run in this order, after the game's GunShot. Only the developer hook is
            // wrapped, and its exceptions are dropped here.
            try
            {
                DalvoRo.Modules.Developer.DeveloperSimulationModule.OnWeaponFired(__instance);
            }
            catch (Exception) { }
        }
    }

    // ────────────────────────────────────────────────────────────────────
    // MagazineHandlingModule — lets a magazine be ejected and re-inserted
    // WITH its rounds still in it.
    //
    // The ammo count is snapshotted before Magazine.OnEject / OnInsert runs
    // and restored right after it, if the game's own handling changed it;
    // the magazine's cartridge art is then refreshed. If hooking fails, the
    // game behaves exactly as it did before this module existed.
    // ────────────────────────────────────────────────────────────────────
    internal static class MagazineHandlingModule
    {
        internal static void Init()
        {
            try
            {
                var hi = new HarmonyLib.Harmony("GalriBex.Combat.MagazineHandling");
                // The same prefix and postfix pair goes on both methods, under one Harmony id.
                foreach (string name in new[] { "OnEject", "OnInsert" })
                {
                    hi.Patch(
                        typeof(Il2CppSLZ.Marrow.Magazine).GetMethod(name),
                        prefix: new HarmonyMethod(
                            typeof(MagazineHandlingModule).GetMethod("BeforeTransfer",
                                BindingFlags.NonPublic | BindingFlags.Static)),
                        postfix: new HarmonyMethod(
                            typeof(MagazineHandlingModule).GetMethod("AfterTransfer",
                                BindingFlags.NonPublic | BindingFlags.Static)));
                }
            }
            catch (Exception e)
            {
                // Logged and swallowed, so Init never throws.
                MelonLogger.Warning("[MagazineHandling] Native-round hooks unavailable: " + e.Message);
            }
        }

        // Remote Fusion magazines already carry their remote hand's rounds.
        // Restoring our own snapshot would clear or refill another client's
        // transfer.
        private static void BeforeTransfer(
            Il2CppSLZ.Marrow.Magazine __instance, out int __state)
        {
            // -1 tells AfterTransfer there is nothing to restore: the mod is disabled, there is no
            // magazine, the magazine is remote, there is no state, or the read failed.
            __state = -1;
            if (!GalriBexRuntime.ModEnabled || !__instance) return;
            if (FusionSyncModule.NetworkActive
                && FusionSyncCompat.IsRemoteMagazine(__instance)) return;
            // Harmony hands __state from this prefix to the postfix of the same call.
            try { __state = __instance.magazineState?.AmmoCount ?? -1; }
            catch { }
        }

        private static void AfterTransfer(
            Il2CppSLZ.Marrow.Magazine __instance, int __state)
        {
            // The decision was made in the prefix, so this skips on -1 even if the mod was toggled
            // in between.
            if (__state < 0 || !__instance) return;
            try
            {
                Il2CppSLZ.Marrow.MagazineState ms = __instance.magazineState;
                // SetCartridge runs only when the game's handling changed the count. The bullet
                // art refreshes either way.
                if (ms != null && ms.AmmoCount != __state)
                    ms.SetCartridge(__state);
                // Refresh the magazine's own cartridge visuals.
                __instance.CheckBulletArt();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[MagazineHandling] Round preservation failed: " + e.Message);
            }
        }

        internal static void OnSceneReady() { }
        internal static void Update() { }
    }
}
