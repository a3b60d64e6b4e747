/*
 * Harmony postfix on pool spawns that despawns handheld flag cloth objects appearing locally while
 * no network session is connected, unless the local code announced them first. Expect reserves one
 * spawn and opens a 10-second window, Forget withdraws a reservation, and each matching spawn uses
 * up one reservation while the window is open.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    [HarmonyPatch(typeof(Poolee), nameof(Poolee.OnSpawnEvent))]
    internal static class HandheldLocalGuard
    {
        private static int _expected;
        private static float _expiresAt;
        /// <summary>
        /// Every call pushes the expiry forward, so all outstanding reservations run out 10 seconds
        /// after the most recent call.
        /// </summary>
        internal static void Expect()
        {
            _expected++;
            _expiresAt = Time.realtimeSinceStartup + 10f;
        }
        /// <summary>
        /// Withdraws an unused reservation and never lets the count go below zero.
        /// </summary>
        internal static void Forget()
        {
            if (_expected > 0)
                _expected--;
        }

        private static void Postfix(Poolee __instance)
        {
            if (!__instance || __instance.SpawnableCrate?.Barcode?.ID != "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1")
                return;
            // While connected, spawns are left to the network layer and no reservation is used.
            if (DalvoRo.Modules.FusionSync.HandheldNetwork.Connected)
                return;
            if (_expected > 0 && Time.realtimeSinceStartup <= _expiresAt)
            {
                _expected--;
                return;
            }
            MilsimHandheldFlags.CountRejected();
            // The despawn is queued through CompleteOnMain rather than done inside the spawn
            // event, and the callback checks the object still exists.
            MilsimHandheldFlags.CompleteOnMain(() =>
            {
                if (__instance)
                    __instance.Despawn();
            });
        }
    }
}
