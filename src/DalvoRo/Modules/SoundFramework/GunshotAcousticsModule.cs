/*
 * Layers extra spatialized medium and far gunshot reports onto a gun's own shot once the listener
 * is far enough away. OnGunShot is the entry point per shot: it classifies the weapon, gates by
 * distance, skips weapons that already carry their own distance audio, and throttles rapid fire.
 * It then either renders at once (clip profile already cached) or queues a PendingShot for a later
 * frame. Update, called per frame, expires voices and drains that queue through Render, which
 * weights the two layers by distance and plays them via PlayLayer under global and per-shooter
 * voice budgets. All state is static and keyed by Unity instance IDs, and ClearRuntime resets it;
 * Init must run before SavePrefs or SetEnabled, which use the preference entries it creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.Audio;
using DalvoRo.Modules.Combat;
using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace DalvoRo.Modules.SoundFramework;

/// <summary>
/// Adds spatialized medium and far reports on top of BONELAB's native gunshot.
/// It listens after the native GunSFX play path has grafted the clip onto BoneAudio,
/// so every existing mod can continue editing the original clip independently.
/// Layer ownership by listener distance:
/// 0-42 m: native gunshot clip only. Medium: 42-205 m. Far: 82-325 m.
/// </summary>
internal static class GunshotAcousticsModule
{
    private const float MediumStartMeters = 42f;
    private const float MediumPeakMeters = 102f;
    private const float MediumEndMeters = 205f;
    private const float DistantStartMeters = 82f;
    private const float DistantPeakMeters = 202f;
    private const float StandardEndMeters = 325f;
    /// <summary>
    /// Layer weights below this are not played, so the quiet tails of each distance curve add no
    /// voices.
    /// </summary>
    private const float MinimumLayerWeight = 0.045f;
    /// <summary>
    /// Ceiling of the Hump curve, and also the cap for the combined weight of a rapid-fire cluster.
    /// </summary>
    private const float LayerCurvePeak = 0.82f;
    /// <summary>
    /// Caps that bound memory and audio load: queued shots, simultaneous added voices overall and
    /// per shooter, and entries in each per-weapon cache before it is wiped.
    /// </summary>
    private const int MaxPendingShots = 32;
    private const int MaxAddedVoices = 24;
    private const int MaxVoicesPerEmitter = 6;
    private const int MaxCachedWeapons = 128;
    /// <summary>
    /// Shots from one source closer together than 8 ms are dropped as duplicates; gaps under 0.22 s
    /// count as rapid fire, which is thinned to at most one layered shot per 0.085 s.
    /// </summary>
    private const float DuplicateWindowSeconds = 0.008f;
    private const float RapidFireWindowSeconds = 0.22f;
    private const float RapidLayerIntervalSeconds = 0.085f;
    private const float OcclusionProbeIntervalSeconds = 0.2f;
    private const float OccludedVolume = 0.58f;
    /// <summary>
    /// Semicolon-separated, lowercase substrings matched against pallet titles and crate barcodes;
    /// RebuildExclusions also accepts commas.
    /// </summary>
    private const string DefaultExcludedPacks = "squad weapon pack;examplecreator.squadweaponpack";

    internal static bool Enabled = true;
    internal static float LayerVolume = 1f;

    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _pEnabled;
    private static MelonPreferences_Entry<float> _pLayerVolume;
    private static MelonPreferences_Entry<string> _pExcludedPacks;
    /// <summary>
    /// One-shot log latches, reset by ClearRuntime so each scene can warn once again.
    /// </summary>
    private static bool _playbackFailureLogged;
    private static bool _missingMixerLogged;
    /// <summary>
    /// Rotating start index into a GunSFX's fire clip array, used only when no native clip could be
    /// read.
    /// </summary>
    private static int _fallbackClipCursor;

    /// <summary>
    /// Queue consumed by Update; entries wait here until their ReadyFrame is reached.
    /// </summary>
    private static readonly List<PendingShot> PendingShots = [];
    /// <summary>
    /// Bookkeeping for voices this module started, used only for budget counting; entries expire by
    /// time rather than by audio callbacks.
    /// </summary>
    private static readonly List<ActiveVoice> ActiveVoices = [];
    /// <summary>
    /// These caches store the source object beside each instance ID so a reused ID or destroyed
    /// object is detected by reference comparison.
    /// </summary>
    private static readonly Dictionary<int, CompatibilityState> CompatibilityCache = [];
    private static readonly Dictionary<int, FireClock> FireClocks = [];
    private static readonly Dictionary<int, OcclusionState> OcclusionCache = [];
    private static readonly HashSet<string> LoggedBypasses = new(StringComparer.OrdinalIgnoreCase);
    private static string _excludedPacks = DefaultExcludedPacks;
    private static string[] _exclusionEntries = Array.Empty<string>();
    private static string _lastStatus = "Waiting for a distant gunshot";

    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_GunshotAcoustics");
        _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
        _pLayerVolume = _prefs.CreateEntry("LayerVolume", LayerVolume);
        _pExcludedPacks = _prefs.CreateEntry("ExcludedPacks", DefaultExcludedPacks);
        Enabled = _pEnabled.Value;
        // Out-of-range stored volumes are clamped to 0..2 on load, and a null exclusion string
        // falls back to the default list.
        LayerVolume = Mathf.Clamp(_pLayerVolume.Value, 0f, 2f);
        _excludedPacks = _pExcludedPacks.Value ?? DefaultExcludedPacks;
        RebuildExclusions();
        MelonLogger.Msg($"[GunshotAcoustics] Initialized | enabled {Enabled} | layer volume {LayerVolume:0.0}");
    }

    internal static void SavePrefs()
    {
        _pEnabled.Value = Enabled;
        _pLayerVolume.Value = Mathf.Clamp(LayerVolume, 0f, 2f);
        _pExcludedPacks.Value = _excludedPacks;
        _prefs.SaveToFile(false);
    }

    internal static void SetEnabled(bool value)
    {
        // Setting the same value is a no-op, so no file write happens.
        if (Enabled == value) return;
        Enabled = value;
        SavePrefs();
        // Disabling drops queued shots and budgets but keeps derived clips, so re-enabling does
        // not rebuild profiles.
        if (!value) ClearRuntime(destroyClipCache: false);
        MelonLogger.Msg("[GunshotAcoustics] " + (value ? "Enabled" : "Disabled"));
    }

    internal static void OnSceneReady()
    {
        // A new scene invalidates cached objects, so derived clips are discarded too.
        ClearRuntime(destroyClipCache: true);
    }

    internal static void OnRuntimeSettingsChanged()
    {
        // Only the module-wide switch is checked here; the local Enabled flag is handled by
        // SetEnabled.
        if (!GalriBexRuntime.ModEnabled) ClearRuntime(destroyClipCache: false);
    }

    internal static void Shutdown()
    {
        ClearRuntime(destroyClipCache: true);
    }

    internal static string GetStatusLine()
    {
        return $"{_lastStatus}\n{ActiveVoices.Count}/{MaxAddedVoices} added voices | {DistanceClipFactory.CachedSetCount} clip profiles";
    }

    internal static void OnGunShot(GunSFX sfx)
    {
        // LayerVolume of zero or below disables layering entirely.
        if (!GalriBexRuntime.ModEnabled || !Enabled || LayerVolume <= 0f || sfx == null) return;
        try
        {
            Camera listener = GalriBexPlayer.MainCamera;
            if (listener == null) return;

            Gun gun = null;
            // Gun lookup failures are swallowed; classification then falls back to the GunSFX
            // itself.
            try { gun = sfx.GetComponentInParent<Gun>(); } catch { }
            GalriBexWeaponType weapon = gun != null
                ? WeaponClassifier.Classify(gun)
                : WeaponClassifier.Classify(sfx);

            // Explosive munitions have dedicated authored systems and hundreds of meters
            // of range. Generic small-arms report extension would obscure that logic.
            if (weapon is GalriBexWeaponType.GrenadeLauncher or GalriBexWeaponType.AntiTankLauncher)
                return;

            // Muzzle position comes from the gun's fire point when present, otherwise from the
            // GunSFX transform.
            Vector3 muzzle = ResolveMuzzlePosition(gun, sfx);
            bool suppressed = false;
            try { suppressed = gun != null && gun.isSilenced; } catch { }

            float distance = Vector3.Distance(listener.transform.position, muzzle);
            float maxDistance = GetMaximumDistance(weapon, suppressed);
            // Shots closer than 42 m are left to the native clip alone, and shots beyond the
            // weapon's range (capped at 220 m when suppressed) are ignored.
            if (distance < MediumStartMeters || distance > maxDistance) return;
            if (GetCompatibility(sfx, gun).Bypass) return;

            // The Gun rather than the GunSFX is the identity when present, so fire timing,
            // occlusion and voice budgets are shared per weapon.
            Component source = gun != null ? (Component)gun : sfx;
            int sourceId = source.GetInstanceID();
            float now = Time.realtimeSinceStartup;
            // A false return means a duplicate inside the 8 ms window; allowLayer false means a
            // rapid-fire shot inside the thinning interval.
            if (!TryRecordFire(source, sourceId, now, out bool rapidFire, out bool allowLayer)) return;
            if (!allowLayer) return;

            ManagedAudioPlayer nativePlayer = null;
            AudioClip nativeClip = null;
            try
            {
                // The native player and clip are captured now, while they still reflect this shot.
                nativePlayer = sfx._gunshotMap;
                nativeClip = nativePlayer?._clip;
            }
            catch { }

            PendingShot queued = new()
            {
                Sfx = sfx,
                Gun = gun,
                Source = source,
                Position = muzzle,
                ShooterId = sourceId,
                ReadyFrame = GalriBexClock.Frame + 1,
                CapturedAt = Time.realtimeSinceStartup,
                WeaponType = weapon,
                Suppressed = suppressed,
                RapidFire = rapidFire,
                NativePlayer = nativePlayer,
                SelectedClip = nativeClip
            };

            // Pool replays of an already profiled clip can safely use the same Runtime
            // callback turn as the native 3D player. The first read of a PCM clip remains
            // deferred so background native-clip churn cannot delay native audibility.
            if (nativeClip != null && DistanceClipFactory.IsCachedDerived(nativeClip, weapon, suppressed))
            {
                Render(queued);
                return;
            }

            // With the queue full the shot is dropped and counted rather than evicting older
            // shots.
            if (PendingShots.Count >= MaxPendingShots)
            {
                Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.pending_budget_skips");
                return;
            }

            PendingShots.Add(queued);
        }
        catch (Exception ex)
        {
            Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.capture_failures");
            MelonLogger.Warning("[GunshotAcoustics] Shot capture failed: " + ex.Message);
        }
    }

    internal static void Update()
    {
        // Voices are pruned even while disabled so the budget drains naturally.
        PruneVoices();
        if (!GalriBexRuntime.ModEnabled || !Enabled || LayerVolume <= 0f)
        {
            PendingShots.Clear();
            return;
        }

        DistanceClipFactory.Update();
        // Iterates backwards so RemoveAt does not shift unvisited entries; shots Render re-adds
        // land at the end, past the descending index, and wait for the next frame.
        for (int index = PendingShots.Count - 1; index >= 0; index--)
        {
            PendingShot shot = PendingShots[index];
            if (shot.ReadyFrame > GalriBexClock.Frame) continue;
            PendingShots.RemoveAt(index);
            Render(shot);
        }

        Diagnostics.PerformanceDiagnostics.Gauge("gunshot_acoustics.active_voices", ActiveVoices.Count);
        Diagnostics.PerformanceDiagnostics.Gauge("gunshot_acoustics.pending_shots", PendingShots.Count);
    }

    private static void Render(PendingShot shot)
    {
        if (shot == null || shot.Sfx == null || shot.Source == null) return;
        try
        {
            Camera listener = GalriBexPlayer.MainCamera;
            if (listener == null) return;

            // Distance is measured again because the listener may have moved since capture.
            float distance = Vector3.Distance(listener.transform.position, shot.Position);
            float maxDistance = GetMaximumDistance(shot.WeaponType, shot.Suppressed);
            if (distance < MediumStartMeters || distance > maxDistance) return;

            ManagedAudioPlayer nativePlayer = shot.NativePlayer;
            AudioClip nativeClip = shot.SelectedClip;
            if (nativeClip == null)
            {
                try
                {
                    nativePlayer = shot.Sfx._gunshotMap;
                    nativeClip = nativePlayer?._clip;
                }
                catch { }
            }

            // Clip overflow voices can enumerate before this queue drains. Fall back to
            // the same shot-scoped native fire list that GunSFX itself uses.
            if (nativeClip == null) nativeClip = SelectFallbackClip(shot.Sfx);
            if (nativeClip == null) return;

            DistanceClipFactory.DistanceClipSet clips = DistanceClipFactory.GetOrCreate(
                nativeClip,
                shot.WeaponType,
                shot.Suppressed);
            if (clips == null) return;

            // While the clip profile is still building, the shot is retried each frame for up to
            // 0.25 s after capture, provided the queue has room; after that it renders with
            // whatever the set holds.
            if (clips.BuildDeferred && Time.realtimeSinceStartup - shot.CapturedAt < 0.25f &&
                PendingShots.Count < MaxPendingShots)
            {
                shot.SelectedClip = nativeClip;
                shot.NativePlayer = nativePlayer;
                shot.ReadyFrame = GalriBexClock.Frame + 1;
                PendingShots.Add(shot);
                return;
            }

            // Layers go to the native player's mixer group, or Audio3dManager's gunshot group when
            // none is readable; without either, nothing plays.
            AudioMixerGroup mixer = ResolveMixer(nativePlayer);
            if (mixer == null)
            {
                if (!_missingMixerLogged)
                {
                    _missingMixerLogged = true;
                    MelonLogger.Warning("[GunshotAcoustics] BONELAB gunshot mixer is unavailable; layers are skipped");
                }
                return;
            }

            // Scales the distance so the weapon's maximum range maps to 325 m. Example: a rifle
            // (335 m) heard at 150 m gives matched 145.5, medium weight (1 - Smooth01(43.5/103)) *
            // 0.82 = 0.504, and distant weight Smooth01(63.5/120) * 0.82 = 0.446.
            float matched = distance * (StandardEndMeters / maxDistance);
            float mediumWeight = Hump(matched, MediumStartMeters, MediumPeakMeters, MediumEndMeters);
            float distantWeight = Hump(matched, DistantStartMeters, DistantPeakMeters, StandardEndMeters);
            // Fades both layers in over 42 to 54 m, so they do not start abruptly; at 48 m the
            // factor is 0.5.
            float rampIn = Smooth01((distance - MediumStartMeters) / 12f);
            mediumWeight *= rampIn;
            distantWeight *= rampIn;

            float profileGain = GetProfileGain(shot.WeaponType);
            float suppressedGain = shot.Suppressed ? 0.42f : 1f;
            float occlusionGain = IsOccluded(shot, listener.transform.position) ? OccludedVolume : 1f;
            float nativeVolume = ResolveNativeVolume(nativePlayer);
            // Example: layer volume 1, rifle gain 0.9, unsuppressed, unoccluded, native volume 1
            // gives 0.558; times the medium weight 0.504 the medium layer plays at about 0.281.
            float baseVolume = LayerVolume * 0.62f * profileGain * suppressedGain * occlusionGain * nativeVolume;
            float nativePitch = ResolveNativePitch(nativePlayer);

            void TryPlayMedium()
            {
                if (mediumWeight < MinimumLayerWeight) return;
                PlayLayer(clips.Medium, shot.Position, shot.ShooterId, mixer,
                    baseVolume * mediumWeight, nativePitch, distance);
            }

            void TryPlayDistant()
            {
                if (distantWeight < MinimumLayerWeight) return;
                PlayLayer(clips.Distant, shot.Position, shot.ShooterId, mixer,
                    baseVolume * distantWeight, nativePitch, distance);
            }

            // Sets that are not derived (unreadable clip or profile still deferred) produce no
            // layers; the reason is only counted.
            if (!clips.IsDerived)
            {
                Diagnostics.PerformanceDiagnostics.Increment(
                    clips.BuildDeferred ? "gunshot_acoustics.profile_deferred" : "gunshot_acoustics.unreadable_clip_skips");
                return;
            }

            if (shot.RapidFire)
            {
                // One layer carries the whole cluster and never exceeds the non-rapid
                // crossfade envelope, so concentrated volume remains bounded.
                bool distantDominant = distantWeight > mediumWeight;
                // Combines both weights as a vector length, then caps at 0.82. With 0.504 and
                // 0.446 this is 0.673, played on the medium clip because medium dominates.
                float weight = (float)Math.Sqrt(mediumWeight * mediumWeight + distantWeight * distantWeight);
                if (weight >= MinimumLayerWeight)
                {
                    PlayLayer(distantDominant ? clips.Distant : clips.Medium, shot.Position, shot.ShooterId,
                        mixer, baseVolume * Math.Min(weight, LayerCurvePeak), nativePitch, distance);
                }
            }
            else if (distantWeight > mediumWeight)
            {
                TryPlayDistant();
                TryPlayMedium();
            }
            else
            {
                TryPlayMedium();
                TryPlayDistant();
            }

            _lastStatus = $"{shot.WeaponType} at {distance:0} m | mid {mediumWeight:0.00} | far {distantWeight:0.00}";
            Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.rendered_shots");
        }
        catch (Exception ex)
        {
            Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.render_failures");
            if (!_playbackFailureLogged)
            {
                _playbackFailureLogged = true;
                MelonLogger.Warning($"[GunshotAcoustics] Distance render failed: {ex}");
            }
        }
    }

    private static void PlayLayer(
        AudioClip clip,
        Vector3 position,
        int shooterId,
        AudioMixerGroup mixer,
        float volume,
        float pitch,
        float listenerDistance)
    {
        // Volumes at or below 0.001 and exhausted budgets skip playback silently.
        if (clip == null || volume <= 0.001f || !HasVoiceBudget(shooterId)) return;

        float clampedPitch = Mathf.Clamp(pitch, 0.25f, 2f);
        // The 3D rolloff distance reaches 2 m past the listener, kept within 8..450 m; a listener
        // 150 m away gives 152 m.
        float maximum3dDistance = Mathf.Clamp(listenerDistance + 2f, 8f, 450f);
        try
        {
            Audio3dManager.PlayAtPoint(clip, position, mixer, Mathf.Clamp01(volume), clampedPitch, null,
                new Il2CppSystem.Nullable<float>(maximum3dDistance), new Il2CppSystem.Nullable<float>(1f));
            ActiveVoices.Add(new ActiveVoice
            {
                ShooterId = shooterId,
                ExpiresAt = Time.realtimeSinceStartup + (clip.length / Math.Max(0.1f, clampedPitch)) + 0.1f
            });
            Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.added_voices");
        }
        catch (Exception)
        {
            Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.playback_failures");
            // Rethrown so Render's handler counts it and logs the first failure; a layer that
            // throws stops any later layer for that shot.
            throw;
        }
    }

    private static bool HasVoiceBudget(int shooterId)
    {
        // Global cap of 24 is checked first, then a linear count of this shooter's voices against
        // 6.
        if (ActiveVoices.Count >= MaxAddedVoices)
        {
            Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.global_budget_skips");
            return false;
        }

        int shooterVoices = 0;
        for (int index = 0; index < ActiveVoices.Count; index++)
            if (ActiveVoices[index].ShooterId == shooterId) shooterVoices++;
        if (shooterVoices >= MaxVoicesPerEmitter)
        {
            Diagnostics.PerformanceDiagnostics.Increment("gunshot_acoustics.shooter_budget_skips");
            return false;
        }
        return true;
    }

    private static void PruneVoices()
    {
        float now = Time.realtimeSinceStartup;
        // Backwards iteration keeps RemoveAt from skipping entries.
        for (int index = ActiveVoices.Count - 1; index >= 0; index--)
            if (ActiveVoices[index].ExpiresAt <= now) ActiveVoices.RemoveAt(index);
    }

    private static bool TryRecordFire(Component source, int shooterId, float now, out bool rapidFire, out bool allowLayer)
    {
        rapidFire = false;
        allowLayer = true;
        // The stored source must match by reference, so a recycled instance ID starts a fresh
        // clock.
        if (FireClocks.TryGetValue(shooterId, out FireClock clock) &&
            clock.Source != null && ReferenceEquals(clock.Source, source))
        {
            float elapsed = now - clock.FiredAt;
            // Duplicates return before FiredAt is updated, so they do not extend the burst.
            if (elapsed < DuplicateWindowSeconds) return false;
            rapidFire = elapsed < RapidFireWindowSeconds;
            clock.FiredAt = now;
            // Example: shots at 0, 0.1, 0.15 and 0.2 s. The first is normal. At 0.1 s the shot is
            // rapid and allowed, with the next allowed at 0.185. The 0.15 s shot is blocked. The
            // 0.2 s shot is allowed again, with the next at 0.285.
            if (rapidFire)
            {
                if (now < clock.NextRapidLayerAt) allowLayer = false;
                else clock.NextRapidLayerAt = now + RapidLayerIntervalSeconds;
            }
            else
            {
                // A non-rapid shot reopens the gate immediately for the next burst.
                clock.NextRapidLayerAt = now;
            }
            return true;
        }

        // When full, the whole cache is wiped rather than evicting one entry, so every weapon's
        // timing restarts.
        if (FireClocks.Count >= MaxCachedWeapons) FireClocks.Clear();
        FireClocks[shooterId] = new FireClock
        {
            Source = source,
            FiredAt = now,
            NextRapidLayerAt = now
        };
        return true;
    }

    private static CompatibilityState GetCompatibility(GunSFX sfx, Gun gun)
    {
        int sourceId = sfx.GetInstanceID();
        if (CompatibilityCache.TryGetValue(sourceId, out CompatibilityState cached) &&
            cached.Source != null && ReferenceEquals(cached.Source, sfx))
        {
            return cached;
        }

        string palletTitle = null;
        string barcode = null;
        // The root widens to the pooled spawnable when one exists, so the name scan covers the
        // whole spawned object and not just the gun component.
        Transform root = gun != null ? gun.transform : sfx.transform;
        try
        {
            Poolee poolee = sfx.GetComponentInParent<Poolee>();
            if (poolee != null)
            {
                root = poolee.transform;
                Crate crate = poolee.SpawnableCrate;
                if (crate != null)
                {
                    barcode = crate.Barcode != null ? crate.Barcode.ID : null;
                    Pallet pallet = crate.Pallet;
                    if (pallet != null) palletTitle = pallet.Title;
                }
            }
        }
        catch { }

        // A gun is bypassed when its pallet title or barcode matches an exclusion entry, or when
        // its hierarchy already holds a distance audio system.
        bool bypass = MatchesExclusion(palletTitle) ||
                      MatchesExclusion(barcode) ||
                      ContainsExistingDistanceSystem(root);
        CompatibilityState state = new()
        {
            Source = sfx,
            Bypass = bypass,
            DisplayName = string.IsNullOrWhiteSpace(palletTitle)
                ? (string.IsNullOrWhiteSpace(barcode) ? root?.name ?? "unknown gun" : barcode)
                : palletTitle
        };

        if (CompatibilityCache.Count >= MaxCachedWeapons) CompatibilityCache.Clear();
        CompatibilityCache[sourceId] = state;
        // Each bypassed name is logged once per scene, since LoggedBypasses is cleared with the
        // runtime state.
        if (bypass && LoggedBypasses.Add(state.DisplayName))
            MelonLogger.Msg($"[GunshotAcoustics] Leaving \"{state.DisplayName}\" on its authored distance audio");
        return state;
    }

    private static bool ContainsExistingDistanceSystem(Transform root)
    {
        if (root == null) return false;
        try
        {
            // Inactive children are included, since authored rigs may keep their tiers disabled
            // until fired.
            Transform[] descendants = root.GetComponentsInChildren<Transform>(true);
            int mediumNames = 0;
            int distantNames = 0;
            bool containsRootSystem = false;
            bool containsCodeRig = false;
            foreach (Transform descendant in descendants)
            {
                if (descendant == null) continue;
                string name = descendant.name ?? "";
                if (name.IndexOf("Gunshot Audio System", StringComparison.OrdinalIgnoreCase) >= 0)
                    containsRootSystem = true;
                if (name.StartsWith("Medium Shot", StringComparison.OrdinalIgnoreCase)) mediumNames++;
                if (name.StartsWith("Distant Shot", StringComparison.OrdinalIgnoreCase)) distantNames++;

                if (name.Equals("Gunshot Clips", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("Logic YAY", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("FireDetection", StringComparison.OrdinalIgnoreCase))
                    containsCodeRig = true;
            }

            // Generic callback/telemetry mods frequently contain a medium clip while
            // remaining co-owners of guns. Bypass authored systems only when they provide
            // a distant tier together with a medium tier or the scripted rig names.
            bool authoredDistanceSystem =
                containsRootSystem ||
                (distantNames >= 2 && (mediumNames > 0 || containsCodeRig));
            return authoredDistanceSystem;
        }
        catch
        {
            // Any failure during the scan treats the gun as not authored, so layering proceeds.
            return false;
        }
    }

    private static bool IsOccluded(PendingShot shot, Vector3 listener)
    {
        if (shot == null || shot.Source == null) return false;
        float now = Time.realtimeSinceStartup;
        // Results are reused per shooter for 0.2 s, which limits raycasts during sustained fire.
        if (OcclusionCache.TryGetValue(shot.ShooterId, out OcclusionState cached) &&
            cached.Source != null && ReferenceEquals(cached.Source, shot.Source) &&
            now < cached.NextProbeAt)
        {
            return cached.Occluded;
        }

        bool occluded = false;
        try
        {
            Vector3 toSource = shot.Position - listener;
            float distance = toSource.magnitude;
            // Sources within 2.5 m are never treated as occluded.
            if (distance > 2.5f)
            {
                Vector3 direction = toSource / distance;
                // The ray starts 0.65 m toward the source and is distance - 1.5 long, so it ends
                // 0.85 m short of the muzzle and ignores the shooter's own geometry near the
                // barrel.
                Vector3 listenerEdge = listener + direction * 0.65f;
                float rayDistance = distance - 1.5f;
                if (rayDistance > 0.1f &&
                    Physics.Raycast(listenerEdge, direction, out RaycastHit hit, rayDistance,
                        ~(1 << 2), QueryTriggerInteraction.Ignore))
                {
                    // Hitting the local player's own rig does not count as occlusion.
                    occluded = !IsLocalPlayerPart(hit.transform);
                }
            }
        }
        catch
        {
            occluded = false;
        }

        if (OcclusionCache.Count >= MaxCachedWeapons) OcclusionCache.Clear();
        OcclusionCache[shot.ShooterId] = new OcclusionState
        {
            Source = shot.Source,
            NextProbeAt = now + OcclusionProbeIntervalSeconds,
            Occluded = occluded
        };
        return occluded;
    }

    private static bool IsLocalPlayerPart(Transform hit)
    {
        if (hit == null) return false;
        try
        {
            RigManager rig = Player.RigManager;
            // A hit counts as the local player's when its transform is under the RigManager's
            // transform.
            return rig != null && hit.IsChildOf(rig.transform);
        }
        catch
        {
            return false;
        }
    }

    private static Vector3 ResolveMuzzlePosition(Gun gun, GunSFX sfx)
    {
        try
        {
            if (gun != null && gun.firePointTransform != null)
                return gun.firePointTransform.position;
        }
        catch { }
        return sfx.transform.position;
    }

    private static AudioMixerGroup ResolveMixer(ManagedAudioPlayer nativePlayer)
    {
        try
        {
            AudioMixerGroup nativeMixer = nativePlayer?._mixerGroup;
            if (nativeMixer != null) return nativeMixer;
        }
        catch { }

        // Fallback when the native player exposes no mixer group; a failure here yields null, and
        // Render then skips the shot.
        try { return Audio3dManager.gunShot; }
        catch { return null; }
    }

    private static float ResolveNativePitch(ManagedAudioPlayer nativePlayer)
    {
        try
        {
            float pitch = nativePlayer?._pitch ?? 1f;
            // Pitches outside 0.25..2, or unreadable ones, fall back to 1.
            if (pitch >= 0.25f && pitch <= 2f) return pitch;
        }
        catch { }
        return 1f;
    }

    private static float ResolveNativeVolume(ManagedAudioPlayer nativePlayer)
    {
        try
        {
            if (nativePlayer != null)
            {
                float volume = nativePlayer._volume;
                // NaN or infinite volumes fall back to 1; other values are clamped to 0..1.5.
                if (!float.IsNaN(volume) && !float.IsInfinity(volume))
                    return Mathf.Clamp(volume, 0f, 1.5f);
            }
        }
        catch { }
        return 1f;
    }
    private static AudioClip SelectFallbackClip(GunSFX sfx)
    {
        try
        {
            Il2CppReferenceArray<AudioClip> clips = sfx.fire;
            if (clips == null || clips.Length == 0) return null;
            // The cursor advances on every call, so successive fallbacks rotate through the fire
            // array, skipping null entries.
            int start = Math.Abs(_fallbackClipCursor++);
            for (int probe = 0; probe < clips.Length; probe++)
            {
                AudioClip candidate = clips[(start + probe) % clips.Length];
                if (candidate != null) return candidate;
            }
        }
        catch { }
        return null;
    }

    private static float Hump(float distance, float start, float peak, float end)
    {
        // Rises from 0 at start to 0.82 at peak, falls back to 0 at end, and is 0 outside that
        // range; the Math.Max guards prevent division by zero.
        if (distance <= start || distance >= end) return 0f;
        if (distance <= peak)
            return Smooth01((distance - start) / Math.Max(0.01f, peak - start)) * LayerCurvePeak;
        return (1f - Smooth01((distance - peak) / Math.Max(0.01f, end - peak))) * LayerCurvePeak;
    }

    private static float Smooth01(float value)
    {
        float x = Mathf.Clamp01(value);
        // Smoothstep with clamped input, returning 0 at 0, 0.5 at 0.5 and 1 at 1.
        return x * x * (3f - 2f * x);
    }

    private static float GetMaximumDistance(GalriBexWeaponType weaponType, bool suppressed)
    {
        float meters = weaponType switch
        {
            GalriBexWeaponType.Handgun => 275f,
            GalriBexWeaponType.SubmachineGun => 295f,
            GalriBexWeaponType.SniperRifle => 400f,
            GalriBexWeaponType.Shotgun => 305f,
            GalriBexWeaponType.Rifle => 335f,
            _ => 310f
        };
        // Suppressed weapons are capped at 220 m regardless of type.
        return suppressed ? Math.Min(meters, 220f) : meters;
    }

    private static float GetProfileGain(GalriBexWeaponType weaponType)
    {
        return weaponType switch
        {
            GalriBexWeaponType.Handgun => 0.68f,
            GalriBexWeaponType.SubmachineGun => 0.74f,
            GalriBexWeaponType.SniperRifle => 1.08f,
            GalriBexWeaponType.Shotgun => 0.96f,
            GalriBexWeaponType.Rifle => 0.9f,
            _ => 0.78f
        };
    }

    private static bool MatchesExclusion(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        // Matching is case-insensitive substring containment, because entries are stored
        // lowercase.
        string lower = value.ToLowerInvariant();
        foreach (string entry in _exclusionEntries)
            if (lower.Contains(entry, StringComparison.Ordinal)) return true;
        return false;
    }

    private static void RebuildExclusions()
    {
        var parsed = new List<string>();
        // Splits on semicolons and commas, trims, lowercases and drops empty tokens.
        string[] tokens = (_excludedPacks ?? "").Split(';', ',');
        foreach (string token in tokens)
        {
            string normalized = token.Trim().ToLowerInvariant();
            if (normalized.Length > 0) parsed.Add(normalized);
        }
        _exclusionEntries = parsed.ToArray();
    }

    private static void ClearRuntime(bool destroyClipCache)
    {
        PendingShots.Clear();
        ActiveVoices.Clear();
        CompatibilityCache.Clear();
        FireClocks.Clear();
        OcclusionCache.Clear();
        LoggedBypasses.Clear();
        _playbackFailureLogged = false;
        _missingMixerLogged = false;
        _fallbackClipCursor = 0;
        _lastStatus = "Waiting for a distant gunshot";
        Diagnostics.PerformanceDiagnostics.Gauge("gunshot_acoustics.active_voices", 0);
        Diagnostics.PerformanceDiagnostics.Gauge("gunshot_acoustics.pending_shots", 0);
        // The derived clip cache is reset only when requested, since SetEnabled and settings
        // changes keep it.
        if (destroyClipCache) DistanceClipFactory.Reset();
    }

    /// <summary>
    /// A shot captured by OnGunShot; Render may update its clip, player and ReadyFrame when it
    /// requeues the shot.
    /// </summary>
    private sealed class PendingShot
    {
        internal GunSFX Sfx;
        internal Gun Gun;
        internal Component Source;
        internal Vector3 Position;
        internal int ShooterId;
        internal int ReadyFrame;
        internal float CapturedAt;
        internal GalriBexWeaponType WeaponType;
        internal bool Suppressed;
        internal bool RapidFire;
        internal ManagedAudioPlayer NativePlayer;
        internal AudioClip SelectedClip;
    }

    /// <summary>
    /// One started layer voice, counted for budgets until ExpiresAt passes.
    /// </summary>
    private sealed class ActiveVoice
    {
        internal int ShooterId;
        internal float ExpiresAt;
    }

    private sealed class CompatibilityState
    {
        internal GunSFX Source;
        internal bool Bypass;
        internal string DisplayName;
    }

    /// <summary>
    /// Per-source fire timing used by TryRecordFire for duplicate and rapid-fire decisions.
    /// </summary>
    private sealed class FireClock
    {
        internal Component Source;
        internal float FiredAt;
        internal float NextRapidLayerAt;
    }

    /// <summary>
    /// Cached raycast result for one shooter, reused until NextProbeAt.
    /// </summary>
    private sealed class OcclusionState
    {
        internal Component Source;
        internal float NextProbeAt;
        internal bool Occluded;
    }
}
