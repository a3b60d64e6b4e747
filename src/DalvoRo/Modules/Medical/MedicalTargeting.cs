/*
 * Holds which patient the medical UI is aimed at (the local player under the "self" key, or a
 * nearby peer's key) and which body region, and reads vitals for either. Reading the patient
 * revalidates it: Clamp falls back to self once the peer is no longer nearby, and SelectionChanged
 * fires when the selection changes. Nearby patients are rebuilt at most once per frame from
 * FusionSync peers filtered by level, freshness and distance, sorted nearest first, and kept in
 * one shared list. Local vitals come from the local profile, while peer vitals are parsed from a
 * delimited region string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    /// <summary>Target selection and region vitals.</summary>
    internal static class MedicalTargeting
    {
        internal const string SelfKey = "self";

        private static string _patientKey = SelfKey;
        /// <summary>
        /// Index into MedicalRules.BodyRegions; 1 is Chest in that array's order.
        /// </summary>
        private static int _regionIndex = 1; // Chest

        /// <summary>
        /// Restores self and Chest without raising SelectionChanged.
        /// </summary>
        internal static void Reset()
        {
            _patientKey = SelfKey;
            _regionIndex = 1;
        }

        /// <summary>
        /// Each read runs Clamp, which can query nearby peers and raise SelectionChanged.
        /// </summary>
        internal static string PatientKey
        {
            get
            {
                Clamp();
                return _patientKey;
            }
        }

        internal static bool IsTreatingRemote => PatientKey != SelfKey;

        /// <summary>
        /// Clamps the stored index into the array's bounds and writes it back before indexing.
        /// </summary>
        internal static MedicalBodyRegion SelectedRegion
        {
            get
            {
                MedicalBodyRegion[] regions = MedicalRules.BodyRegions;
                if (regions == null || regions.Length == 0) return MedicalBodyRegion.Chest;
                _regionIndex = Mathf.Clamp(_regionIndex, 0, regions.Length - 1);
                return regions[_regionIndex];
            }
        }



        internal static event Action SelectionChanged;

        /// <summary>
        /// Regions not in the array, or the region already selected, change nothing and raise no
        /// event.
        /// </summary>
        internal static void SelectRegion(MedicalBodyRegion region)
        {
            int index = Array.IndexOf(MedicalRules.BodyRegions, region);
            if (index < 0 || index == _regionIndex) return;
            _regionIndex = index;
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Wraps around, so from RightLeg (index 6) the next region is Head (index 0); the event
        /// always fires.
        /// </summary>
        internal static void CycleRegion()
        {
            MedicalBodyRegion[] regions = MedicalRules.BodyRegions;
            if (regions == null || regions.Length == 0) return;
            _regionIndex = (_regionIndex + 1) % regions.Length;
            SelectionChanged?.Invoke();
        }

        /// <summary>
        /// Steps self → nearest peer → next farther peer → … → self. If the current peer has left
        /// the list, the selection returns to self. With two nearby peers A (nearer) and B,
        /// successive calls go self → A → B → self.
        /// </summary>
        internal static string CyclePatient()
        {
            List<FusionSyncPeer> patients = GetNearbyPatients();
            if (patients.Count == 0)
            {
                bool changed = _patientKey != SelfKey;
                _patientKey = SelfKey;
                if (changed) SelectionChanged?.Invoke();
                return "No teammate within reach";
            }

            int current = patients.FindIndex(peer => peer.Key == _patientKey);
            if (_patientKey == SelfKey) _patientKey = patients[0].Key;
            else if (current >= 0 && current + 1 < patients.Count) _patientKey = patients[current + 1].Key;
            else _patientKey = SelfKey;
            SelectionChanged?.Invoke();

            FusionSyncPeer selectedRemote = GetSelectedRemotePatient();
            return selectedRemote != null
                ? "Treating " + selectedRemote.DisplayName
                : "Treating yourself";
        }

        internal static FusionSyncPeer GetSelectedRemotePatient()
        {
            Clamp();
            if (_patientKey == SelfKey) return null;
            return GetNearbyPatients().FirstOrDefault(peer => peer.Key == _patientKey);
        }

        internal static string GetPatientLabel()
        {
            FusionSyncPeer remote = GetSelectedRemotePatient();
            return remote != null ? Shorten(remote.DisplayName, 14).ToUpperInvariant() : "YOU";
        }

        /// <summary>
        /// A blank key resets to self silently; a peer key that is no longer in the nearby list
        /// resets to self and raises SelectionChanged.
        /// </summary>
        internal static void Clamp()
        {
            if (string.IsNullOrWhiteSpace(_patientKey)) _patientKey = SelfKey;
            if (_patientKey == SelfKey) return;

            if (!GetNearbyPatients().Any(peer => peer.Key == _patientKey))
            {
                _patientKey = SelfKey;
                SelectionChanged?.Invoke();
            }
        }

        /// <summary>
        /// Never exceeds 2 meters whatever the module reports: a range of 4 gives 2, and 1.5 stays
        /// 1.5.
        /// </summary>
        internal static float AllowedRangeMeters => Mathf.Min(2f, MedicalModule.TreatmentRangeMeters);

        /// <summary>
        /// Shared result list returned to every caller and cleared on the next frame's rebuild, so
        /// callers must not keep or modify it across frames.
        /// </summary>
        private static readonly List<FusionSyncPeer> _nearby = new List<FusionSyncPeer>();
        private static int _nearbyFrame = -1;

        /// <summary>
        /// Returns the cached list if it was already built this frame; if the local position is
        /// unavailable, the frame caches an empty list.
        /// </summary>
        internal static List<FusionSyncPeer> GetNearbyPatients()
        {
            int frame = GalriBexClock.Frame;
            if (_nearbyFrame == frame) return _nearby;

            _nearbyFrame = frame;
            _nearby.Clear();

            if (!FusionSyncModule.TryGetLocalPosition(out Vector3 localPos)) return _nearby;
            float allowedRange = AllowedRangeMeters;
            float allowedRangeSqr = allowedRange * allowedRange;
            float now = GalriBexClock.Now;
            string localLevel = FusionSyncModule.LocalPeer?.LevelName ?? "";

            for (int index = 0; index < FusionSyncModule.Peers.Count; index++)
            {
                FusionSyncPeer peer = FusionSyncModule.Peers[index];
                if (peer == null || !peer.HasPosition) continue;
                // The level filter applies only when the local level name is known.
                if (!string.IsNullOrWhiteSpace(localLevel)
                    && !string.Equals(peer.LevelName, localLevel, StringComparison.Ordinal))
                {
                    continue;
                }

                // Drops peers not heard from within the peer timeout.
                if (now - peer.LastSeenTime > FusionSyncModule.PeerTimeout) continue;
                // Compares squared distances to skip the square root; with a 2 m range, anything
                // beyond 4 squared meters is excluded.
                if ((RemotePosition(peer) - localPos).sqrMagnitude > allowedRangeSqr) continue;
                _nearby.Add(peer);
            }

            _nearby.Sort((a, b) =>
            {
                float distanceA = (RemotePosition(a) - localPos).sqrMagnitude;
                float distanceB = (RemotePosition(b) - localPos).sqrMagnitude;
                return distanceA.CompareTo(distanceB);
            });
            return _nearby;
        }

        /// <summary>
        /// Repeats the level and distance checks for one peer but not the freshness check, and
        /// returns a user-facing reason; for example, a peer at 2.7 m reports "is too far away
        /// (2.7m)".
        /// </summary>
        internal static bool IsInTreatmentRange(FusionSyncPeer remote, out string result)
        {
            result = "";
            if (remote == null)
            {
                result = "No patient selected";
                return false;
            }
            if (!remote.HasPosition)
            {
                result = remote.DisplayName + " has no position data yet";
                return false;
            }
            if (!FusionSyncModule.TryGetLocalPosition(out Vector3 localPos))
            {
                result = "Local player position unavailable";
                return false;
            }

            string localLevel = FusionSyncModule.LocalPeer?.LevelName ?? "";
            if (!string.IsNullOrWhiteSpace(localLevel)
                && !string.Equals(remote.LevelName, localLevel, StringComparison.Ordinal))
            {
                result = remote.DisplayName + " is not in this level";
                return false;
            }

            float distance = Vector3.Distance(localPos, RemotePosition(remote));
            if (distance > AllowedRangeMeters)
            {
                result = $"{remote.DisplayName} is too far away ({distance:0.0}m)";
                return false;
            }

            result = "Ready";
            return true;
        }

        internal static Vector3 RemotePosition(FusionSyncPeer remote)
        {
            return new Vector3(remote.PositionX, remote.PositionY, remote.PositionZ);
        }

        /// <summary>
        /// Trauma at which displayed integrity reaches zero; for example, trauma 30 shows 0.75
        /// integrity.
        /// </summary>
        internal const float DisplayTraumaFull = 120f;

        /// <summary>
        /// Starts with integrity 1 and both paths mark the vital known, so a peer with no region
        /// data reads as undamaged. Peer data is split on '|' into "id:trauma:wounds:bleed"
        /// entries, where id is the region's enum value. The first matching entry wins, extra
        /// fields are ignored, and failed number parses leave 0.
        /// </summary>
        internal static MedicalRegionVital GetRegionVital(FusionSyncPeer remote, MedicalBodyRegion region)
        {
            var result = new MedicalRegionVital { Known = false, Integrity = 1f };

            if (remote == null)
            {
                MedicalProfile local = MedicalModule.LocalProfile;
                float trauma = local.GetTrauma(region);
                MedicalBodyStatus status = local.BodyStatuses.FirstOrDefault(entry => entry.Region == region);

                result.Known = true;
                result.Trauma = trauma;
                result.Wounds = status?.Injuries.Count ?? 0;
                result.Bleeding = status?.HasActiveBleeding ?? false;
                result.Integrity = Mathf.Clamp01(1f - trauma / DisplayTraumaFull);
                return result;
            }

            result.Known = true;
            if (string.IsNullOrWhiteSpace(remote.RegionData)) return result;

            var culture = CultureInfo.InvariantCulture;
            string[] entries = remote.RegionData.Split('|');
            for (int entryIndex = 0; entryIndex < entries.Length; entryIndex++)
            {
                string entry = entries[entryIndex];
                string[] parts = entry.Split(':');
                if (parts.Length < 4) continue;
                if (!int.TryParse(parts[0], NumberStyles.Integer, culture, out int id) || id != (int)region) continue;

                float.TryParse(parts[1], NumberStyles.Float, culture, out float trauma);
                int.TryParse(parts[2], NumberStyles.Integer, culture, out int wounds);
                float.TryParse(parts[3], NumberStyles.Float, culture, out float bleed);

                result.Trauma = trauma;
                result.Wounds = wounds;
                // A bleed rate above 0.01 counts as bleeding.
                result.Bleeding = bleed > 0.01f;
                result.Integrity = Mathf.Clamp01(1f - trauma / DisplayTraumaFull);
                return result;
            }

            return result;
        }

        internal static MedicalState GetPatientState(FusionSyncPeer remote)
        {
            if (remote == null) return MedicalModule.LocalProfile.State;
            // An empty or unparseable state string reads as Alive.
            return Enum.TryParse(remote.MedicalState, out MedicalState state) ? state : MedicalState.Alive;
        }

        internal static float GetPatientBloodLoss(FusionSyncPeer remote)
        {
            return remote != null ? remote.BloodLoss : MedicalModule.LocalProfile.BloodLoss;
        }

        internal static float GetPatientTrauma(FusionSyncPeer remote)
        {
            return remote != null ? remote.TotalTrauma : MedicalModule.LocalProfile.TotalTrauma;
        }

        /// <summary>
        /// For a peer, each region lookup re-parses the whole region string.
        /// </summary>
        internal static bool GetPatientBleeding(FusionSyncPeer remote)
        {
            if (remote == null) return MedicalModule.LocalProfile.HasActiveBleeding;

            foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
            {
                if (GetRegionVital(remote, region).Bleeding) return true;
            }

            return false;
        }

        /// <summary>
        /// Averages integrity over known regions and reports 0 when none are known; since
        /// GetRegionVital marks every region known, this averages all seven.
        /// </summary>
        internal static float GetOverallIntegrity(FusionSyncPeer remote, out bool known)
        {
            float sum = 0f;
            int count = 0;
            foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
            {
                MedicalRegionVital vital = GetRegionVital(remote, region);
                if (!vital.Known) continue;
                sum += vital.Integrity;
                count++;
            }

            known = count > 0;
            return known ? sum / count : 0f;
        }

        /// <summary>
        /// Trims and truncates to max characters including a trailing '.', so a 16-character name
        /// with max 14 keeps 13 characters plus '.'; a blank input gives an empty string.
        /// </summary>
        internal static string Shorten(string value, int max)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            value = value.Trim();
            return value.Length <= max ? value : value.Substring(0, Mathf.Max(1, max - 1)) + ".";
        }

    }
}
