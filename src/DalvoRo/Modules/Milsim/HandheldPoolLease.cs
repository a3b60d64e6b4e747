/*
 * Tracks, per GameObject instance ID, a lease object whose Live flag turns false when that object
 * is returned to the pool. Code holding a lease can then tell whether a pooled object is still the
 * one it captured. The Harmony prefix on pool despawn also forwards handheld flag despawns to
 * MilsimHandheldFlags.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    [HarmonyPatch(typeof(Poolee), nameof(Poolee.OnDespawnEvent))]
    internal sealed class HandheldPoolLease
    {
        private static readonly Dictionary<int, HandheldPoolLease> Active = new Dictionary<int, HandheldPoolLease>();
        internal bool Live = true;

        /// <summary>
        /// Repeated captures of the same object return the same lease until it despawns. After that
        /// a capture creates a fresh lease.
        /// </summary>
        internal static HandheldPoolLease Capture(GameObject go)
        {
            int id = go.GetInstanceID();
            if (Active.TryGetValue(id, out HandheldPoolLease existing))
                return existing;
            HandheldPoolLease lease = new HandheldPoolLease();
            Active.Add(id, lease);
            return lease;
        }

        private static void Prefix(Poolee __instance)
        {
            // The flag notification runs first, before the lease for the object is removed and
            // marked dead.
            if (__instance?.SpawnableCrate?.Barcode?.ID == "GalriBex.HandheldFlags.Spawnable.FactionCloth.v1")
                MilsimHandheldFlags.OnNativeDespawn(__instance.gameObject);

            // Removing the entry means a later spawn of the same pooled object starts with a new,
            // live lease.
            if (__instance && Active.Remove(__instance.gameObject.GetInstanceID(), out HandheldPoolLease lease))
                lease.Live = false;
        }
    }
}
