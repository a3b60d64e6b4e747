/*
 * Update runs only while both the runtime-wide switch and Enabled are on. Each time the registry
 * version changes, it adds matching scene sources to a dictionary keyed by instance ID, up to 384
 * entries. Every 0.25 s it also checks playing sources that are not tracked yet. Then, on every
 * call, LocalizeFoley walks the tracked set. It mutes casing audio and restores its volume
 * afterwards, and for playing foley it saves the original spatial settings once, applies tighter
 * ones, and puts the originals back when the sound stops. OnSceneReady resets the per-scene state,
 * and clip classifications are cached by clip instance ID.
 */
using System;
using System.Collections.Generic;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.SoundFramework
{
    // Localizes weapon foley (reload, handling and equip sounds). Matching AudioSources are
    // tracked, detected by clip and object-name vocabulary, and their spatial curve is tightened
    // while they play and restored afterwards. Shell-casing audio is muted.
    internal static class WeaponFoleyAudioModule
    {
        // Upper bound for the max distance of localized foley.
        private const float MaxAudibleDistance = 26f;
        /// <summary>
        /// When the tracked set is full, RefreshSources stops adding sources, and the fallback scan
        /// only applies settings without tracking the source.
        /// </summary>
        private const int MaxTrackedSources = 384;
        /// <summary>
        /// When the cache reaches this size it is emptied completely rather than trimmed one entry
        /// at a time.
        /// </summary>
        private const int MaxCachedClips = 512;
        private const int MaxVocabLogEntries = 80;
        private const float FallbackScanInterval = 0.25f;

        /// <summary>
        /// Checked together with GalriBexRuntime.ModEnabled at the top of Update.
        /// </summary>
        internal static bool Enabled = true;
        private static readonly Dictionary<int, SourceState> Sources = new();
        /// <summary>
        /// Shared by EvictPooledSources and LocalizeFoley to collect keys during enumeration,
        /// because a Dictionary cannot be modified while it is being enumerated.
        /// </summary>
        private static readonly List<int> RemoveBuffer = new();
        private static readonly Dictionary<int, bool> ClipCache = new();
        /// <summary>
        /// These log-once name sets are not cleared by OnSceneReady, so each name is logged at most
        /// once per session.
        /// </summary>
        private static readonly HashSet<string> LoggedLocalized = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> LoggedMutedCasings = new(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> LoggedVocabulary = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// -1 differs from the registry's starting version of 0 and its later values, so the next
        /// Update refreshes.
        /// </summary>
        private static int _seenRegistryVersion = -1;
        private static float _nextFallbackScanAt;

        /// <summary>
        /// Matched as ordinal substrings of the lower-cased clip name, and vetoed by ReportMarkers;
        /// short entries match inside longer words, for example "pin" inside "spinning".
        /// </summary>
        private static readonly string[] FoleyMarkers = {
            // reload, magazine and bolt actions
            "magazine", "_mag", "mag_", "reload", "slide", "bolt", "charging", "chargehandle", "charginghandle", "charging_handle",
            "rack", "cock", "insert", "eject", "release", "selector", "select", "boltcatch", "boltrelease",
            "bolt_release", "boltlock", "bolt_lock", "magrelease", "mag_release", "magdrop", "mag_drop",
            "magout", "magin", "magazineout", "magazinein", "clip_in", "clip_out",
            // handling (safety, chamber, casings)
            "foley", "handling", "safety", "chamber", "casing", "shell_", "ammo_", "gunhandling", "mech",
            // equip / holster / pickup / grenade-pin motions
            "draw", "draw_", "_draw", "bodyslot", "holster", "equip", "unequip", "pickup", "grab", "drop",
            "pin", "spoon", "lever", "latch", "trigger"
        };
        /// <summary>
        /// A match on the GameObject name makes the source AlwaysFoley, so it is localized whatever
        /// clip it plays.
        /// </summary>
        private static readonly string[] FoleyObjectMarkers = {
            // object names of weapon, grenade and equipment parts
            "pinsound", "pin", "spoon", "lever", "casing", "shell", "magazine", "mag", "bolt", "slide",
            "selector", "safety", "charge", "handle", "holster", "bodyslot", "grenadehandle"
        };
        private static readonly string[] ReportMarkers = { "fire", "shot", "gunshot", "report", "muzzle", "bang", "boom", "explos", "blast", "launch", "deton" };
        /// <summary>
        /// Matched against the composite clip, object and parent name built in IsShellCasingAudio.
        /// </summary>
        private static readonly string[] ShellCasingMarkers = {
            "casing", "shellcasing", "spentcasing", "brass", "brasscase", "casebounce", "case_bounce",
            "case drop", "case_drop", "casingdrop", "casing_drop", "cartridgecase", "cartridge_case"
        };
        /// <summary>
        /// Any of these words in the composite name vetoes the casing mute, for example a parent
        /// name containing "bolt" or "shotgun".
        /// </summary>
        private static readonly string[] NonCasingHandlingMarkers = {
            "gunshot", "shot", "fire", "report", "muzzle", "magazine", "reload", "slide", "bolt", "charging",
            "rack", "safety", "selector", "trigger", "insert", "ejectmag", "magdrop", "draw", "holster"
        };

        /// <summary>
        /// One entry per tracked source: the saved spatial fields are meaningful only while
        /// Corrected is true, and Volume only while CasingMuted is true.
        /// </summary>
        private sealed class SourceState
        {
            public AudioSource Source;
            public bool Corrected;
            public bool AlwaysFoley;
            public float SpatialBlend;
            public float MinDistance;
            public float MaxDistance;
            public float DopplerLevel;
            public AudioRolloffMode RolloffMode;
            // Weapon shell-casing mute state (only used for clips identified as casing by name).
            public bool CasingMuted;
            public float Volume;
        }

        internal static void Init()
        {
            MelonLogger.Msg("[FoleyAudio] Weapon foley localizer initialized");
        }

        /// <summary>
        /// Clears per-scene tracking and the clip cache, and forces a registry refresh on the next
        /// Update.
        /// </summary>
        internal static void OnSceneReady()
        {
            Sources.Clear();
            RemoveBuffer.Clear();
            ClipCache.Clear();
            _seenRegistryVersion = -1;
            _nextFallbackScanAt = 0f;
        }

        internal static void Update()
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled) return;

            if (_seenRegistryVersion != SceneAudioSourceRegistry.Version)
            {
                _seenRegistryVersion = SceneAudioSourceRegistry.Version;
                RefreshSources();
            }

            // Registry scans come only every 2 s, so this faster pass catches sounds that start
            // playing on sources the last scan did not track.
            if (GalriBexClock.Now >= _nextFallbackScanAt)
            {
                _nextFallbackScanAt = GalriBexClock.Now + FallbackScanInterval;
                ScanPlayingFallbackSources();
            }
            // Runs on every Update, so corrections are reapplied even if game code changes a
            // source's settings.
            LocalizeFoley();
        }

        private static void RefreshSources()
        {
            try
            {
                // Drop tracked sources that were destroyed or pooled away before picking up new ones.
                EvictPooledSources();

                IReadOnlyList<AudioSource> sceneSources = SceneAudioSourceRegistry.Sources;
                for (int i = 0; i < sceneSources.Count; i++)
                {
                    AudioSource source = sceneSources[i];
                    if (source == null) continue;
                    int id = source.GetInstanceID();
                    if (Sources.ContainsKey(id)) continue;

                    // Any one of the four tests qualifies the source; a source found only because
                    // a Gun component sits in its parents gets no spatial changes unless its clip
                    // later matches FoleyMarkers.
                    bool alwaysFoley = IsFoleyObjectName(source);
                    bool foleyClip = IsFoleyClip(source.clip);
                    bool shellCasing = IsShellCasingAudio(source, source.clip);
                    bool weaponOwned = source.GetComponentInParent<Il2CppSLZ.Marrow.Gun>() != null;
                    if (!alwaysFoley && !foleyClip && !shellCasing && !weaponOwned) continue;
                    // TrackSource returns false only at capacity, and every later source would
                    // fail too, so the loop stops.
                    if (!TrackSource(source, alwaysFoley)) break;
                }

                PerformanceDiagnostics.Gauge("foley_audio.tracked_sources", Sources.Count);
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("foley_audio.scan_failures");
                PerformanceDiagnostics.Trace("foley_audio", "scan_failed", ex.Message);
            }
        }

        private static bool TrackSource(AudioSource source, bool alwaysFoley)
        {
            // Returning true for null lets callers keep scanning instead of treating null as a
            // full set.
            if (source == null) return true;
            int id = source.GetInstanceID();
            if (Sources.TryGetValue(id, out SourceState existing))
            {
                // Re-tracking can turn AlwaysFoley on but never turns it off.
                existing.AlwaysFoley |= alwaysFoley;
                return true;
            }
            if (Sources.Count >= MaxTrackedSources)
            {
                PerformanceDiagnostics.Increment("foley_audio.capacity_reached");
                return false;
            }
            Sources[id] = new SourceState { Source = source, AlwaysFoley = alwaysFoley };
            return true;
        }

        // Safety net between registry rescans: picks up playing sources that are not yet tracked.
        // When the tracking capacity is reached, a foley clip still gets its spatial settings.
        private static void ScanPlayingFallbackSources()
        {
            try
            {
                IReadOnlyList<AudioSource> sceneSources = SceneAudioSourceRegistry.Sources;
                for (int i = 0; i < sceneSources.Count; i++)
                {
                    AudioSource source = sceneSources[i];
                    // Unlike RefreshSources, this pass ignores sources that are not playing and
                    // does not test for a Gun in the parents.
                    if (source == null || !source.isPlaying) continue;
                    int id = source.GetInstanceID();
                    if (Sources.ContainsKey(id)) continue;
                    bool named = IsFoleyObjectName(source);
                    bool foleyClip = IsFoleyClip(source.clip);
                    bool shellCasing = IsShellCasingAudio(source, source.clip);
                    if (!named && !foleyClip && !shellCasing) continue;
                    // If tracking failed because the set is full, a foley clip still gets the
                    // tight settings, but its originals are not saved and will not be restored.
                    if (TrackSource(source, named)) continue;
                    if (foleyClip) ApplySpatialSettings(source);
                    break;
                }
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("foley_audio.fallback_scan_failures");
                PerformanceDiagnostics.Trace("foley_audio", "fallback_scan_failed", ex.Message);
            }
        }

        // Removes tracked sources that were destroyed, and uncorrected sources whose object is
        // no longer active in the hierarchy, so a later reactivation re-registers cleanly.
        private static void EvictPooledSources()
        {
            if (Sources.Count == 0) return;
            RemoveBuffer.Clear();
            foreach (var kvp in Sources)
            {
                SourceState state = kvp.Value;
                AudioSource source = state?.Source;
                if (source == null)
                {
                    RemoveBuffer.Add(kvp.Key);
                    continue;
                }

                // Corrected sources stay tracked so their original settings can be restored.
                if (!state.Corrected && !source.gameObject.activeInHierarchy)
                    RemoveBuffer.Add(kvp.Key);
            }
            // Removal happens only after the enumeration above has finished.
            for (int i = 0; i < RemoveBuffer.Count; i++)
                Sources.Remove(RemoveBuffer[i]);
            if (RemoveBuffer.Count > 0)
                PerformanceDiagnostics.Increment("foley_audio.sources_evicted", RemoveBuffer.Count);
            RemoveBuffer.Clear();
        }

        private static void LocalizeFoley()
        {
            if (Sources.Count == 0) return;
            RemoveBuffer.Clear();

            foreach (var kvp in Sources)
            {
                SourceState state = kvp.Value;
                AudioSource source = state?.Source;
                if (source == null)
                {
                    RemoveBuffer.Add(kvp.Key);
                    continue;
                }
                // The casing check comes before the foley check, so a casing cue is muted and
                // never localized.
                if (source.isPlaying && IsShellCasingAudio(source, source.clip))
                {
                    if (!state.CasingMuted)
                    {
                        // The volume is saved only on the first muted frame; later frames just
                        // force it back to zero.
                        state.Volume = source.volume;
                        state.CasingMuted = true;
                        string name = source.clip?.name ?? source.gameObject?.name ?? "shell casing";
                        if (LoggedMutedCasings.Add(name))
                        {
                            MelonLogger.Msg("[FoleyAudio] Muting shell casing audio '" + name + "'");
                            DiagnosticsTelemetry.Event("audio", "shell_casing_muted", "info", name);
                        }
                    }
                    source.volume = 0f;
                    continue;
                }
                else if (state.CasingMuted)
                {
                    // Restores the saved volume once the source stops playing or no longer matches
                    // as casing audio.
                    source.volume = state.Volume;
                    state.CasingMuted = false;
                }
                
                // Restores the originals when playback stops, or when a source that is not
                // AlwaysFoley switches to a clip that does not match.
                if (!source.isPlaying || (!state.AlwaysFoley && !IsFoleyClip(source.clip)))
                {
                    if (state.Corrected)
                    {
                        source.spatialBlend = state.SpatialBlend;
                        source.minDistance = state.MinDistance;
                        source.maxDistance = state.MaxDistance;
                        source.dopplerLevel = state.DopplerLevel;
                        source.rolloffMode = state.RolloffMode;
                        state.Corrected = false;
                    }
                    continue;
                }

                // The originals are captured once per playing stretch, before ApplySpatialSettings
                // first runs, so a later restore returns the values from before any change.
                if (!state.Corrected)
                {
                    state.SpatialBlend = source.spatialBlend;
                    state.MinDistance = source.minDistance;
                    state.MaxDistance = source.maxDistance;
                    state.DopplerLevel = source.dopplerLevel;
                    state.RolloffMode = source.rolloffMode;
                    state.Corrected = true;

                    string name = source.clip?.name ?? "weapon foley";
                    if (LoggedLocalized.Add(name))
                    {
                        MelonLogger.Msg("[FoleyAudio] Localizing weapon foley '" + name + "'");
                        DiagnosticsTelemetry.Event("audio", "foley_localized", "info", name);
                    }
                }

                ApplySpatialSettings(source);
            }

            foreach (int id in RemoveBuffer) Sources.Remove(id);
            RemoveBuffer.Clear();
        }

        private static void ApplySpatialSettings(AudioSource source)
        {
            // Each property is written only if it differs. Example: minDistance 5 becomes 1.5 and
            // maxDistance 500 becomes 26. With minDistance 1.0, a maxDistance of 0.8 also becomes
            // 26 because it is at or below the minimum. Doppler is capped at 0.15.
            if (source.spatialBlend < 0.99f) source.spatialBlend = 1.0f;
            if (source.rolloffMode != AudioRolloffMode.Linear)
                source.rolloffMode = AudioRolloffMode.Linear;
            float minimum = Mathf.Clamp(source.minDistance, 0.5f, 1.5f);
            if (Mathf.Abs(source.minDistance - minimum) > 0.01f) source.minDistance = minimum;
            if (source.maxDistance <= minimum || source.maxDistance > MaxAudibleDistance)
                source.maxDistance = MaxAudibleDistance;
            if (source.dopplerLevel > 0.15f) source.dopplerLevel = 0.15f;
        }

        /// <summary>
        /// The result is cached by clip instance ID, including false for unnamed clips, so each
        /// clip's name is tested only once until the cache is cleared.
        /// </summary>
        private static bool IsFoleyClip(AudioClip clip)
        {
            if (clip == null) return false;
            int id = clip.GetInstanceID();
            if (ClipCache.TryGetValue(id, out bool cached)) return cached;

            bool isFoley = false;
            string raw = clip.name;
            if (!string.IsNullOrWhiteSpace(raw))
            {
                string name = raw.ToLowerInvariant();
                // Note: "clip" (structurally ANY clip) must NOT be a marker.
                isFoley = ContainsAny(name, FoleyMarkers) && !ContainsAny(name, ReportMarkers);

                // Short-circuit evaluation means a name is added and logged only while fewer than
                // 80 distinct unmatched names have been recorded.
                if (!isFoley && LoggedVocabulary.Count < MaxVocabLogEntries && LoggedVocabulary.Add(name))
                    MelonLogger.Msg("[FoleyAudio] Unmatched clip seen: '" + raw + "'");
            }

            if (ClipCache.Count >= MaxCachedClips) ClipCache.Clear();
            ClipCache[id] = isFoley;
            return isFoley;
        }

        private static bool IsFoleyObjectName(AudioSource source)
        {
            try
            {
                string raw = source.gameObject != null ? source.gameObject.name : null;
                if (string.IsNullOrWhiteSpace(raw)) return false;
                string name = raw.ToLowerInvariant();

                // The report veto is checked first, so an object name such as "muzzle_bolt" is
                // rejected even though it contains "bolt".
                if (ContainsAny(name, ReportMarkers)) return false;
                return ContainsAny(name, FoleyObjectMarkers);
            }
            catch { return false; }
        }

        // Identifies spent-casing audio from the clip name, the emitting GameObject name and the
        // parent GameObject name. Weapon handling or firing cues (magazine, bolt, gunshot) are
        // exempted even if a name contains a casing-like word, so gun mechanics are never silenced.
        private static bool IsShellCasingAudio(AudioSource source, AudioClip clip)
        {
            try
            {
                // Example: clip "Casing_Drop_01", object "Audio" and parent "Pistol" compose
                // "casing drop 01 audio pistol", which matches "casing" and hits no veto, so the
                // cue is treated as casing audio.
                string clipName   = clip != null ? clip.name : "";
                string objectName = source != null && source.gameObject != null ? source.gameObject.name : "";
                string parentName = "";
                if (source != null && source.transform != null && source.transform.parent != null)
                    parentName = source.transform.parent.name;

                // Compose a single searchable lower-cased string; collapse separators.
                string composite = (clipName + " " + objectName + " " + parentName).ToLowerInvariant()
                    .Replace('_', ' ')
                    .Replace('-', ' ');

                if (string.IsNullOrWhiteSpace(composite)) return false;

                if (!ContainsAny(composite, ShellCasingMarkers)) return false;

                return !ContainsAny(composite, NonCasingHandlingMarkers);
            }
            catch { return false; }
        }

        /// <summary>
        /// The comparison is ordinal, so callers lower-case the text first to match the lower-case
        /// marker lists.
        /// </summary>
        private static bool ContainsAny(string text, string[] markers)
        {
            for (int i = 0; i < markers.Length; i++)
                if (text.Contains(markers[i], StringComparison.Ordinal)) return true;
            return false;
        }
    }
}
