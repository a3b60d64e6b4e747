/*
 * Removes abandoned pack weapons on the managing machine: Update allows one Sweep every 2 s, and
 * only while a networked milsim session is running with a positive abandonment limit; otherwise
 * tracking is cleared. Each sweep refreshes the active pack barcodes at most every 10 s and
 * gathers head positions of the local player and recently seen peers. It then records one
 * observation per active networked object with a pack barcode and a Gun, marked eligible when
 * nobody carries it and no head is near. AbandonedWeaponTracker returns the entries that stayed
 * idle long enough, and each one is despawned over the network and reported.
 */
using System.Collections.Generic;
using System.Linq;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    // A pack weapon lying on the ground with nobody carrying it or standing
    // near it is removed by the host after one continuous idle interval.
    internal static class MilsimAbandonedWeaponSweep
    {
        /// <summary>
        /// Holds idle timing across sweeps; it is cleared whenever sweeping is not allowed.
        /// </summary>
        private static readonly AbandonedWeaponTracker Tracker = new AbandonedWeaponTracker();
        /// <summary>
        /// Reused buffers, filled on each sweep, so a sweep does not allocate new lists.
        /// </summary>
        private static readonly List<(int Key, Il2CppSLZ.Marrow.Pool.Poolee Poolee)> Entities =
            new List<(int, Il2CppSLZ.Marrow.Pool.Poolee)>();
        private static readonly List<AbandonedWeaponTracker.Observation> Observations =
            new List<AbandonedWeaponTracker.Observation>();
        private static readonly List<Vector3> PlayerHeads = new List<Vector3>();
        // Empty until a loadout refresh supplies real barcodes; while empty the
        // sweep tracks nothing.
        private static HashSet<string> _packBarcodes =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private static float _nextBarcodeRefreshAt;
        private static float _nextSweepAt;
        private const float SweepIntervalSeconds = 2.0f;
        private const float BarcodeRefreshSeconds = 10.0f;
        // Players count a bit taller/wider — you don't have to be point-blank to
        // carry back what you dropped.
        private const float NearPlayerMeters = 2.0f;
        // Host-side count of weapons removed this session.
        internal static int DespawnedThisSession { get; private set; }

        /// <summary>
        /// Zeroing both timers makes the next allowed Update sweep and refresh barcodes at once.
        /// </summary>
        internal static void Reset(string reason)
        {
            if (Tracker.Count > 0)
                PerformanceDiagnostics.Trace("abandoned_weapons", "reset", $"{Tracker.Count} tracked | {reason}");
            Tracker.Clear();
            _nextSweepAt = _nextBarcodeRefreshAt = 0f;
            DespawnedThisSession = 0;
        }

        internal static void Update()
        {
            if (!GalriBexRuntime.ModEnabled || !MilsimModule.CanManage ||
                !MilsimModule.SessionActive || MilsimModule.GameOverActive ||
                !FusionSyncModule.NetworkActive)
            {
                if (Tracker.Count > 0) Tracker.Clear();
                return;
            }
            float limitMinutes = MilsimRules.AbandonedWeaponMinutes;
            // A limit of zero or less disables removal and drops all tracked state.
            if (limitMinutes <= 0)
            {
                if (Tracker.Count > 0) Tracker.Clear();
                return;
            }
            if (GalriBexClock.Now < _nextSweepAt) return;
            _nextSweepAt = GalriBexClock.Now + SweepIntervalSeconds;
            // A failing sweep is only traced; the timer is already advanced, so it retries 2 s
            // later.
            try { Sweep(); }
            catch (System.Exception ex)
            {
                PerformanceDiagnostics.Trace("abandoned_weapons", "sweep_failed", ex.Message);
            }
        }

        private static void Sweep()
        {
            if (GalriBexClock.Now >= _nextBarcodeRefreshAt)
            {
                _nextBarcodeRefreshAt = GalriBexClock.Now + BarcodeRefreshSeconds;
                _packBarcodes = MilsimLoadouts.GetActivePackItemBarcodes();
            }
            // With no pack barcodes nothing can qualify, so tracked state is dropped.
            if (_packBarcodes.Count == 0) { Tracker.Clear(); return; }
            CollectPlayerHeads();

            // The network entity enumeration is main-thread-only, so this sweep
            // runs from Update.
            FusionSyncCompat.CollectNetworkPoolees(Entities);
            Observations.Clear();
            foreach (var entry in Entities)
            {
                int key = entry.Key;
                var poolee = entry.Poolee;
                var go = poolee ? poolee.gameObject : null;
                if (!go || !go.activeInHierarchy) continue;
                // Normalized the same way as the loadout barcodes so the case-insensitive set
                // lookup matches.
                string barcode = MilsimLoadouts.NormalizeItemBarcode(poolee.SpawnableCrate?.Barcode?.ID ?? "");
                if (string.IsNullOrEmpty(barcode) || !_packBarcodes.Contains(barcode)) continue;
                // Only actual firearms count — SLZ spawns can carry packages,
                // crates, and synced cosmetic objects with a pack barcode.
                if (!go.GetComponentInChildren<Il2CppSLZ.Marrow.Gun>(true)) continue;
                Vector3 position = go.transform.position;
                // A weapon that is carried or near a head is still observed, as not eligible.
                bool eligible = !MilsimLoadouts.IsCarriedByAnyone(go) && !NearAnyPlayer(position);
                Observations.Add(new AbandonedWeaponTracker.Observation(
                    key, barcode, eligible, position.x, position.y, position.z));
            }

            float idleSeconds = AbandonedWeaponTracker.NormalizeMinutes(MilsimRules.AbandonedWeaponMinutes) * 60f;
            foreach (var despawn in Tracker.Sweep(Observations, GalriBexClock.Now, idleSeconds))
            {
                bool removed = FusionSyncCompat.NetworkDespawn(despawn.Id, true);
                // Only a successful first attempt increments the count, so a retried despawn is
                // never counted twice.
                if (removed && despawn.Attempt == 1) DespawnedThisSession++;
                DiagnosticsTelemetry.Event("milsim",
                    removed ? "abandoned_weapon_despawned" : "abandoned_weapon_despawn_failed",
                    removed ? "info" : "warning",
                    $"entity {despawn.Id} | {despawn.Barcode} | idle {despawn.IdleFor:0}s | attempt {despawn.Attempt}");
            }
        }

        /// <summary>
        /// A failure reading the local head is ignored; peers that are local, have no position, or
        /// were unseen longer than PeerTimeout are skipped.
        /// </summary>
        private static void CollectPlayerHeads()
        {
            PlayerHeads.Clear();
            try
            {
                var head = BoneLib.Player.Head;
                if (head) PlayerHeads.Add(head.position);
            }
            catch { }
            foreach (var peer in FusionSyncModule.Peers)
            {
                if (peer == null || peer.IsLocal || !peer.HasPosition) continue;
                if (GalriBexClock.Now - peer.LastSeenTime > FusionSyncModule.PeerTimeout) continue;
                PlayerHeads.Add(new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ));
            }
        }

        /// <summary>
        /// Nearness is a vertical cylinder: within 2 m horizontally and 2.5 m vertically. A weapon
        /// 1.5 m away and 2 m below a head is near; one 2.1 m away horizontally is not.
        /// </summary>
        private static bool NearAnyPlayer(Vector3 position)
        {
            foreach (var head in PlayerHeads)
            {
                float dx = head.x - position.x;
                float dz = head.z - position.z;
                float yGap = Mathf.Abs(head.y - position.y);
                if (dx * dx + dz * dz <= NearPlayerMeters * NearPlayerMeters && yGap <= 2.5f) return true;
            }
            return false;
        }

    }
}
