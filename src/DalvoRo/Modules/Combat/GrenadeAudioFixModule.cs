/*
 * Watches pooled audio sources whose objects are named with the "AudioPlayer [" prefix and, while
 * one plays a short grenade collision clip, overrides its spatial settings and later puts back the
 * values it captured. Update rescans the scene audio source registry only when the registry's
 * version number changes, then checks every tracked source on each call. When a source begins
 * playing such a clip, its position is logged as a ground contact; HasRecentGroundContact lets
 * other code ask whether one lies near a point and is recent enough. OnSceneReady discards all
 * tracked state, and Init only logs.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using BoneLib;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.SoundFramework;
using Il2CppSLZ.Marrow;

namespace DalvoRo.Modules.Combat
{
    /// <summary>
    /// Localizes the pooled character AudioPlayers while they play a grenade
    /// collision clip: the voice is forced fully 3D with a linear rolloff, a short
    /// full-volume window and a limited audible range.  The original settings are
    /// restored once the clip stops, and recent collision positions are remembered.
    /// </summary>
    internal static class GrenadeAudioFixModule
    {
        /// <summary>
        /// Upper bound forced onto maxDistance while a source is corrected.
        /// </summary>
        private const float MaximumAudibleDistance = 18f;
        /// <summary>
        /// When the clip cache reaches this size it is emptied completely rather than trimmed.
        /// </summary>
        private const int MaxCachedClips = 256;
        /// <summary>
        /// The contact list holds at most 12 entries, dropping the oldest first.
        /// </summary>
        private const int MaxRecentContacts = 12;
        /// <summary>
        /// A contact counts as evidence for 8 seconds within 14 units of the queried position.
        /// </summary>
        private const float GroundContactEvidenceSeconds = 8f;
        private const float GroundContactEvidenceRadius = 14f;

        /// <summary>
        /// Keyed by AudioSource instance ID; entries are added by the rescan and removed only once
        /// their source is destroyed.
        /// </summary>
        private static readonly Dictionary<int, PooledAudioState> AudioPlayers = new Dictionary<int, PooledAudioState>();
        /// <summary>
        /// Holds keys of destroyed sources, because the dictionary cannot be changed during its
        /// foreach.
        /// </summary>
        private static readonly List<int> RemoveBuffer = new List<int>();
        private static readonly List<GrenadeGroundContact> RecentGroundContacts = new List<GrenadeGroundContact>(MaxRecentContacts);
        private static readonly Dictionary<int, bool> GrenadeClipCache = new Dictionary<int, bool>();
        /// <summary>
        /// Set to -1 so the next Update rescans whenever the registry reports any other version.
        /// </summary>
        private static int _seenRegistryVersion = -1;

        private readonly struct GrenadeGroundContact
        {
            internal readonly Vector3 Position;
            internal readonly float At;
            internal GrenadeGroundContact(Vector3 position, float at) { Position = position; At = at; }
        }

        /// <summary>
        /// While Corrected is true, the remaining fields hold the source's settings from before the
        /// override.
        /// </summary>
        private sealed class PooledAudioState
        {
            internal AudioSource Source;
            internal bool Corrected;
            internal float SpatialBlend;
            internal float MinDistance;
            internal float MaxDistance;
            internal float DopplerLevel;
            internal AudioRolloffMode RolloffMode;
        }

        internal static void Init()
        {
            MelonLogger.Msg("[GrenadeAudioFix] Module initialized");
        }

        internal static void OnSceneReady()
        {
            // Clears tracking without restoring any source that is currently corrected.
            AudioPlayers.Clear();
            RemoveBuffer.Clear();
            GrenadeClipCache.Clear();
            RecentGroundContacts.Clear();
            _seenRegistryVersion = -1;
        }

        internal static void Update()
        {
            if (_seenRegistryVersion != SceneAudioSourceRegistry.Version)
            {
                _seenRegistryVersion = SceneAudioSourceRegistry.Version;
                // Runs before the per-source pass, so sources added this call are checked at once.
                RefreshAudioPlayerPool();
            }
            UpdatePooledGrenadeCollisionAudio();
        }

        /// <summary>
        /// Only adds sources not yet tracked and never removes any; a failed scan is counted and
        /// traced instead of thrown.
        /// </summary>
        private static void RefreshAudioPlayerPool()
        {
            try
            {
                var sources = SceneAudioSourceRegistry.Sources;
                for (int i = 0; i < sources.Count; i++)
                {
                    var source = sources[i];
                    if (source == null || source.gameObject == null) continue;
                    if (!source.gameObject.name.StartsWith("AudioPlayer [", StringComparison.Ordinal)) continue;
                    int id = source.GetInstanceID();
                    if (AudioPlayers.ContainsKey(id)) continue;
                    AudioPlayers[id] = new PooledAudioState { Source = source };
                }
                PerformanceDiagnostics.Gauge("grenade_audio.pooled_players", AudioPlayers.Count);
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("grenade_audio.pool_scan_failures");
                PerformanceDiagnostics.Trace("grenade_audio", "pool_scan_failed", ex.Message);
            }
        }

        private static void UpdatePooledGrenadeCollisionAudio()
        {
            if (AudioPlayers.Count == 0) return;

            RemoveBuffer.Clear();

            foreach (var kvp in AudioPlayers)
            {
                var state = kvp.Value;
                var source = state != null ? state.Source : null;

                // Unity's null check is also true for a destroyed source, which is then dropped
                // below.
                if (source == null)
                {
                    RemoveBuffer.Add(kvp.Key);
                    continue;
                }

                bool isActive = source.isPlaying && IsGrenadeCollisionClip(source.clip);

                if (isActive)
                {
                    // Settings are captured and the contact recorded once per playback, at the
                    // source's position when the clip is first seen.
                    if (!state.Corrected)
                    {
                        state.SpatialBlend = source.spatialBlend;
                        state.MinDistance = source.minDistance;
                        state.MaxDistance = source.maxDistance;
                        state.DopplerLevel = source.dopplerLevel;
                        state.RolloffMode = source.rolloffMode;
                        state.Corrected = true;
                        RememberGroundContact(source.transform.position);
                        DiagnosticsTelemetry.Event("audio", "grenade_collision_localized", "info",
                            (source.clip != null ? source.clip.name : "grenade collision")
                            + " | " + source.gameObject.name);
                    }
                    // Reapplied on every call while the clip plays, so any setting that drifts
                    // back is clamped again.
                    ApplySpatialSettings(source);
                }
                else if (state.Corrected)
                {
                    // Restores the captured values once the clip stops or changes to a non-grenade
                    // clip.
                    source.spatialBlend = state.SpatialBlend;
                    source.minDistance = state.MinDistance;
                    source.maxDistance = state.MaxDistance;
                    source.dopplerLevel = state.DopplerLevel;
                    source.rolloffMode = state.RolloffMode;
                    state.Corrected = false;
                }
            }

            for (int i = 0; i < RemoveBuffer.Count; i++)
                AudioPlayers.Remove(RemoveBuffer[i]);
            RemoveBuffer.Clear();
        }

        /// <summary>
        /// Walks from newest to oldest, deleting expired entries, and stops at the first match, so
        /// older expired entries may survive until a later call. For example, a contact from time 5
        /// queried at time 14 is 9 s old and is removed.
        /// </summary>
        internal static bool HasRecentGroundContact(Vector3 explosionPosition)
        {
            float now = GalriBexClock.Now;
            float distanceSq = GroundContactEvidenceRadius * GroundContactEvidenceRadius;
            for (int i = RecentGroundContacts.Count - 1; i >= 0; i--)
            {
                GrenadeGroundContact contact = RecentGroundContacts[i];
                if (now - contact.At > GroundContactEvidenceSeconds)
                {
                    RecentGroundContacts.RemoveAt(i);
                    continue;
                }
                if ((contact.Position - explosionPosition).sqrMagnitude <= distanceSq) return true;
            }
            return false;
        }

        private static void RememberGroundContact(Vector3 position)
        {
            // Entries are appended in time order, so index 0 is the oldest.
            if (RecentGroundContacts.Count >= MaxRecentContacts) RecentGroundContacts.RemoveAt(0);
            RecentGroundContacts.Add(new GrenadeGroundContact(position, GalriBexClock.Now));
        }

        /// <summary>
        /// Reports whether any setting was written.
        /// </summary>
        private static bool ApplySpatialSettings(AudioSource source)
        {
            if (source == null) return false;
            bool changed = false;

            // A blend of 0.99 or more is left as is; anything lower becomes fully 3D.
            if (source.spatialBlend < 0.99f)
            {
                source.spatialBlend = 1f;
                changed = true;
            }

            if (source.rolloffMode != AudioRolloffMode.Linear)
            {
                source.rolloffMode = AudioRolloffMode.Linear;
                changed = true;
            }

            // Keep the full-volume window short before the linear rolloff begins.
            float minDistance = Mathf.Clamp(source.minDistance, 0.35f, 1.5f);
            if (Mathf.Abs(source.minDistance - minDistance) > 0.01f)
            {
                source.minDistance = minDistance;
                changed = true;
            }

            // A range of at most minDistance or over 18 is set to 18, e.g. 500 becomes 18 while 10
            // stays.
            if (source.maxDistance <= minDistance || source.maxDistance > MaximumAudibleDistance)
            {
                source.maxDistance = MaximumAudibleDistance;
                changed = true;
            }

            // Doppler is only lowered, never raised, e.g. 1 becomes 0.15 and 0.05 stays.
            if (source.dopplerLevel > 0.15f)
            {
                source.dopplerLevel = 0.15f;
                changed = true;
            }

            return changed;
        }

        /// <summary>
        /// Matches names that start with "grenade_collision_" and contain "_short", ignoring case,
        /// e.g. "Grenade_Collision_Dirt_Short2" matches and "grenade_collision_dirt" does not. Both
        /// positive and negative results are cached by clip instance ID.
        /// </summary>
        private static bool IsGrenadeCollisionClip(AudioClip clip)
        {
            if (clip == null) return false;

            int clipId = clip.GetInstanceID();
            if (GrenadeClipCache.TryGetValue(clipId, out bool cached))
                return cached;

            bool result = false;
            string name = clip.name;
            if (!string.IsNullOrWhiteSpace(name))
            {
                result = name.StartsWith("grenade_collision_", StringComparison.OrdinalIgnoreCase)
                    && name.IndexOf("_short", StringComparison.OrdinalIgnoreCase) >= 0;
            }

            if (GrenadeClipCache.Count >= MaxCachedClips)
                GrenadeClipCache.Clear();

            GrenadeClipCache[clipId] = result;
            return result;
        }
    }
}
