/*
 * Derives quieter, darker "medium" and "distant" versions of gunshot AudioClips and caches them
 * per clip, weapon type and suppression flag. GetOrCreate runs on the calling thread. It reads at
 * most one source clip per frame, stores a pending entry whose layers are still the source clip,
 * and hands the samples to a background Task. The Task converts the samples to mono, filters them,
 * adds early reflections and normalizes them, then puts the result in a concurrent queue. Update
 * takes results from that queue and turns them into new clips. Reset raises a generation counter
 * so that late results are discarded. The Cache dictionary is touched only by GetOrCreate, Update,
 * Reset and their helpers; background tasks use only the queue and interlocked counters.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.SoundFramework
{
    internal static class DistanceClipFactory
    {
        /// <summary>
        /// Upper bound on Cache entries; at this size GetOrCreate must evict an entry first or
        /// return an uncached fallback.
        /// </summary>
        private const int MaxCachedClipSets = 48;
        /// <summary>
        /// Builds allowed in flight at once; further requests get the source clip with
        /// BuildDeferred set and nothing cached, so a later call can try again.
        /// </summary>
        private const int MaxConcurrentBuilds = 2;
        /// <summary>
        /// Update handles at most this many finished builds per call, which bounds the main-thread
        /// clip creation done each frame.
        /// </summary>
        private const int MaxUploadsPerFrame = 1;
        /// <summary>
        /// Only this much of the source is read; at 48000 Hz that is 60000 frames per channel.
        /// </summary>
        private const float MaxSourceSeconds = 1.25f;
        /// <summary>
        /// Peaks below this count as silence, both in the mono source and in a finished layer.
        /// </summary>
        private const float MinimumReadablePeak = 0.0001f;
        private const float TwoPi = 6.2831855f;
        /// <summary>
        /// Derived entries used within this many seconds are protected from eviction and from
        /// replacement when their clip id no longer matches.
        /// </summary>
        private const float SafeEvictionAgeSeconds = 6f;

        /// <summary>
        /// Early reflections for the medium layer: delay in seconds and gain, with alternating
        /// sign. Only taps whose delay is at or below the profile's tail length are applied.
        /// </summary>
        private static readonly ReflectionTap[] MediumTaps =
        {
            new ReflectionTap(0.019f, 0.04f),
            new ReflectionTap(0.037f, -0.025f),
            new ReflectionTap(0.061f, 0.022f),
            new ReflectionTap(0.089f, -0.016f),
            new ReflectionTap(0.127f, 0.012f),
            new ReflectionTap(0.169f, -0.009f)
        };

        /// <summary>
        /// Distant reflections are more widely spaced and stronger, and extend to 0.371 s.
        /// </summary>
        private static readonly ReflectionTap[] DistantTaps =
        {
            new ReflectionTap(0.028f, 0.05f),
            new ReflectionTap(0.052f, -0.035f),
            new ReflectionTap(0.083f, 0.03f),
            new ReflectionTap(0.119f, -0.024f),
            new ReflectionTap(0.163f, 0.019f),
            new ReflectionTap(0.218f, -0.015f),
            new ReflectionTap(0.287f, 0.012f),
            new ReflectionTap(0.371f, -0.009f)
        };

        /// <summary>
        /// Main-thread map from clip, weapon and suppression to its layers. Entries in it are
        /// either pending (Building), derived, or a non-derived fallback.
        /// </summary>
        private static readonly Dictionary<CacheKey, CacheEntry> Cache = new();
        /// <summary>
        /// Handoff from background builds to Update. Each build enqueues exactly one result.
        /// </summary>
        private static readonly ConcurrentQueue<BuildResult> CompletedBuilds = new();
        /// <summary>
        /// Counts fallback warnings so WarnFallback logs at most three until Reset.
        /// </summary>
        private static int _fallbackWarnings;
        private static bool _firstDerivedLogged;
        /// <summary>
        /// Frame of the last GetData read. It limits source reads to one per frame; -1 means none
        /// yet.
        /// </summary>
        private static int _lastReadFrame = -1;
        /// <summary>
        /// Builds currently running, changed only through Interlocked.
        /// </summary>
        private static int _activeBuilds;
        /// <summary>
        /// Results queued but not yet dequeued. It feeds a diagnostics gauge only.
        /// </summary>
        private static int _completedBuildCount;
        /// <summary>
        /// Captured by each build. Reset increments it, so any result carrying an older value is
        /// ignored in Update.
        /// </summary>
        private static int _generation;

        /// <summary>
        /// Snapshot handed to callers. When IsDerived is false, all three clips are the source
        /// clip.
        /// </summary>
        internal sealed class DistanceClipSet
        {
            internal AudioClip Source;
            internal AudioClip Medium;
            internal AudioClip Distant;
            internal bool IsDerived;
            internal bool BuildDeferred;
        }

        internal static int CachedSetCount => Cache.Count;

        /// <summary>
        /// True only when the cache holds finished derived layers for this exact clip object and
        /// setting. Any exception, for example from GetInstanceID on a dead object, yields false.
        /// </summary>
        internal static bool IsCachedDerived(
            AudioClip source,
            GalriBexWeaponType weaponType,
            bool suppressed)
        {
            if (!source)
                return false;

            try
            {
                CacheKey key = new(source.GetInstanceID(), weaponType, suppressed);
                return Cache.TryGetValue(key, out CacheEntry entry) &&
                    entry.Source && entry.Source == source &&
                    entry.IsDerived;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the layers for source, or the source itself as every layer while a build is
        /// pending, deferred or failed. Returns null only for a missing source or a failing id
        /// lookup.
        /// </summary>
        internal static DistanceClipSet GetOrCreate(
            AudioClip source,
            GalriBexWeaponType weaponType,
            bool suppressed)
        {
            if (!source)
                return null;

            int instanceId;
            try { instanceId = source.GetInstanceID(); }
            catch { return null; }

            CacheKey key = new(instanceId, weaponType, suppressed);
            if (Cache.TryGetValue(key, out CacheEntry entry))
            {
                // The stored source is alive and is the same object, so the entry is current;
                // refreshing LastUsedAt keeps it from eviction.
                if (entry.Source && entry.Source == source)
                {
                    entry.LastUsedAt = Time.realtimeSinceStartup;
                    return ToResult(entry);
                }

                // The stored clip is gone or differs from source. Its derived layers stay until 6
                // s after their last use; meanwhile the caller gets the source clip, deferred.
                if (entry.IsDerived &&
                    entry.LastUsedAt > Time.realtimeSinceStartup - SafeEvictionAgeSeconds)
                {
                    return NativeFallback(source, deferred: true);
                }

                // Stale non-derived or long-unused entries are dropped so a fresh build can start
                // below.
                DestroyEntry(entry);
                Cache.Remove(key);
            }

            // If every entry is building or is a recently used derived set, nothing can be
            // evicted, and the caller gets an uncached fallback.
            if (Cache.Count >= MaxCachedClipSets && !EvictOldest())
                return NativeFallback(source, deferred: true);

            // A second request in the same frame, or a third concurrent build, is postponed rather
            // than queued. Nothing is cached, so the next call retries.
            if (_lastReadFrame == GalriBexClock.Frame ||
                Volatile.Read(ref _activeBuilds) >= MaxConcurrentBuilds)
            {
                return NativeFallback(source, deferred: true);
            }

            // The frame is claimed before reading, so even a failed read uses up this frame's
            // slot.
            _lastReadFrame = GalriBexClock.Frame;
            if (!TryReadSource(
                    source,
                    out float[] interleaved,
                    out int channels,
                    out int sampleRate,
                    out string error))
            {
                // An unreadable source is cached as a finished non-derived entry. Later calls then
                // return it directly instead of reading again until it is evicted or Reset.
                WarnFallback(source, error);
                CacheEntry fallbackEntry = new()
                {
                    Source = source,
                    Medium = source,
                    Distant = source,
                    IsDerived = false,
                    Building = false,
                    LastUsedAt = Time.realtimeSinceStartup
                };
                Cache[key] = fallbackEntry;
                return ToResult(fallbackEntry);
            }

            // The pending entry has Building set. Callers see BuildDeferred true and the source as
            // all three layers until Update replaces them.
            CacheEntry pending = new()
            {
                Source = source,
                Medium = source,
                Distant = source,
                IsDerived = false,
                Building = true,
                LastUsedAt = Time.realtimeSinceStartup
            };
            Cache[key] = pending;
            StartBuild(
                key,
                source,
                interleaved,
                channels,
                sampleRate,
                GetProfile(weaponType, suppressed));
            return ToResult(pending);
        }

        /// <summary>
        /// Call once per frame on the main thread. It finishes at most MaxUploadsPerFrame builds
        /// and then reports the active-build and queue gauges.
        /// </summary>
        internal static void Update()
        {
            int uploads = 0;
            while (uploads < MaxUploadsPerFrame &&
                   CompletedBuilds.TryDequeue(out BuildResult result))
            {
                // The counter drops for every dequeued result, including those discarded below.
                Interlocked.Decrement(ref _completedBuildCount);
                uploads++;
                PerformanceDiagnostics.RecordElapsedTicks(
                    "gunshot_profile_background_dsp",
                    result.ProcessingTicks);

                // Results are dropped if a Reset happened since the build started, if the entry
                // was removed, replaced or is no longer building, or if its source clip was
                // destroyed or changed.
                if (result.Generation != _generation ||
                    !Cache.TryGetValue(result.Key, out CacheEntry entry) ||
                    !entry.Building ||
                    !entry.Source ||
                    entry.Source != result.Source)
                {
                    continue;
                }

                // Building is cleared before the failure checks. A failed build therefore leaves a
                // non-derived entry holding the source clip, and that entry is not rebuilt until
                // it is removed.
                entry.Building = false;
                if (!string.IsNullOrWhiteSpace(result.Error) ||
                    result.Medium == null ||
                    result.Distant == null)
                {
                    WarnFallback(
                        entry.Source,
                        result.Error ?? "derived sample processing failed");
                    continue;
                }

                long uploadStarted = PerformanceDiagnostics.BeginAlways();
                AudioClip medium = null;
                AudioClip distant = null;
                try
                {
                    medium = CreateLayerClip(
                        entry.Source,
                        result.Medium,
                        result.SampleRate,
                        distant: false);
                    distant = CreateLayerClip(
                        entry.Source,
                        result.Distant,
                        result.SampleRate,
                        distant: true);

                    // The catch and finally below still run on this continue, so either clip that
                    // was created is destroyed.
                    if (!medium || !distant)
                    {
                        WarnFallback(entry.Source, "derived clip upload failed");
                        continue;
                    }

                    // Ownership moves to the entry; clearing the locals keeps finally from
                    // destroying the adopted clips.
                    entry.Medium = medium;
                    entry.Distant = distant;
                    entry.IsDerived = true;
                    medium = null;
                    distant = null;

                    if (!_firstDerivedLogged)
                    {
                        _firstDerivedLogged = true;
                        MelonLogger.Msg(
                            $"[GunshotAcoustics] Built distance layers from " +
                            $"\"{entry.Source.name}\"");
                    }
                }
                catch (Exception e)
                {
                    WarnFallback(entry.Source, e.Message);
                }
                finally
                {
                    // Destroys any clip that was created but not adopted, for example the medium
                    // clip when the distant upload failed or threw.
                    if (medium)
                        UnityEngine.Object.Destroy(medium);
                    if (distant)
                        UnityEngine.Object.Destroy(distant);
                    PerformanceDiagnostics.EndAlways(
                        "gunshot_profile_main_thread_upload",
                        uploadStarted);
                }
            }

            PerformanceDiagnostics.Gauge(
                "gunshot_acoustics.profile_builds_active",
                Volatile.Read(ref _activeBuilds));
            PerformanceDiagnostics.Gauge(
                "gunshot_acoustics.profile_upload_queue",
                Volatile.Read(ref _completedBuildCount));
        }

        /// <summary>
        /// The generation bump makes results from builds still running be discarded when they
        /// arrive. _activeBuilds is left alone because those tasks decrement it themselves. Only
        /// derived layers are destroyed; source clips are never destroyed here.
        /// </summary>
        internal static void Reset()
        {
            _generation++;
            foreach (CacheEntry entry in Cache.Values)
                DestroyEntry(entry);
            Cache.Clear();
            while (CompletedBuilds.TryDequeue(out _))
                Interlocked.Decrement(ref _completedBuildCount);
            _fallbackWarnings = 0;
            _firstDerivedLogged = false;
            _lastReadFrame = -1;
        }

        /// <summary>
        /// Runs the DSP on the thread pool using only the managed sample array and the profile.
        /// source is carried along only so Update can check identity.
        /// </summary>
        private static void StartBuild(
            CacheKey key,
            AudioClip source,
            float[] interleaved,
            int channels,
            int sampleRate,
            AcousticProfile profile)
        {
            // Captured before the task starts, so a Reset during the build marks its result as
            // stale.
            int generation = _generation;
            Interlocked.Increment(ref _activeBuilds);
            try
            {
                Task.Run(() =>
                {
                    long started = Stopwatch.GetTimestamp();
                    BuildResult result = new()
                    {
                        Key = key,
                        Source = source,
                        Generation = generation,
                        SampleRate = sampleRate
                    };

                    try
                    {
                        if (!TryConvertToMono(
                                interleaved,
                                channels,
                                sampleRate,
                                out float[] mono,
                                out float peak))
                        {
                            result.Error = "sample data is not readable";
                            // Returning from inside try still runs finally, which enqueues this
                            // error result.
                            return;
                        }

                        result.Medium = BuildLayerSamples(
                            mono,
                            sampleRate,
                            peak,
                            profile.MediumCutoffHz,
                            profile.MediumTailSeconds,
                            profile.Body,
                            distant: false);
                        result.Distant = BuildLayerSamples(
                            mono,
                            sampleRate,
                            peak,
                            profile.DistantCutoffHz,
                            profile.DistantTailSeconds,
                            profile.Body,
                            distant: true);

                        if (result.Medium == null || result.Distant == null)
                            result.Error = "derived sample processing failed";
                    }
                    catch (Exception e)
                    {
                        result.Error = e.Message;
                    }
                    finally
                    {
                        // Every path through the task ends here, so each build decrements the
                        // active count and enqueues exactly one result.
                        result.ProcessingTicks =
                            Stopwatch.GetTimestamp() - started;
                        Interlocked.Decrement(ref _activeBuilds);
                        Interlocked.Increment(ref _completedBuildCount);
                        CompletedBuilds.Enqueue(result);
                    }
                });
            }
            catch (Exception e)
            {
                // If scheduling itself throws, the counters are adjusted as if a build had
                // finished, and an error result is queued so Update clears the entry's Building
                // flag.
                Interlocked.Decrement(ref _activeBuilds);
                Interlocked.Increment(ref _completedBuildCount);
                CompletedBuilds.Enqueue(new BuildResult
                {
                    Key = key,
                    Source = source,
                    Generation = generation,
                    SampleRate = sampleRate,
                    Error = "background scheduling failed: " + e.Message
                });
            }
        }

        /// <summary>
        /// Main-thread read of at most MaxSourceSeconds of frames. It rejects clips below 8000 Hz
        /// or shorter than 64 frames, and clamps channels to at least 1.
        /// </summary>
        private static bool TryReadSource(
            AudioClip source,
            out float[] interleaved,
            out int channels,
            out int sampleRate,
            out string error)
        {
            interleaved = null;
            channels = Math.Max(1, source.channels);
            sampleRate = source.frequency;
            int totalSamples = source.samples;
            if (sampleRate < 8000 || totalSamples < 64)
            {
                error = "sample metadata is invalid";
                return false;
            }

            // For example, 44100 Hz gives 55125 frames. A 3 s stereo clip (132300 frames) is
            // truncated to 55125 frames, an array of 110250 floats.
            int maxSamples = Math.Max(
                64,
                (int)(sampleRate * MaxSourceSeconds));
            int sampleCount = Math.Min(totalSamples, maxSamples);
            interleaved = new float[sampleCount * channels];
            Il2CppStructArray<float> buffer = new(interleaved.Length);
            // GetData fills the Il2Cpp buffer from offset 0. Its values are copied into a plain
            // managed array so the background task never touches Il2Cpp objects.
            if (!source.GetData(buffer, 0))
            {
                interleaved = null;
                error = "sample data is not readable";
                return false;
            }

            for (int i = 0; i < interleaved.Length; i++)
                interleaved[i] = buffer[i];

            error = null;
            return true;
        }

        /// <summary>
        /// Averages the channels into mono, trims quiet lead-in and tail, and reports the peak. It
        /// fails on silence or when fewer than 64 samples remain.
        /// </summary>
        private static bool TryConvertToMono(
            float[] interleaved,
            int channels,
            int sampleRate,
            out float[] mono,
            out float peak)
        {
            int frames = interleaved.Length / channels;
            float[] channelPeaks = new float[channels];
            mono = new float[frames];
            peak = 0f;
            for (int i = 0; i < frames; i++)
            {
                int offset = i * channels;
                float sum = 0f;
                for (int c = 0; c < channels; c++)
                {
                    float value = interleaved[offset + c];
                    sum += value;
                    channelPeaks[c] = Math.Max(
                        channelPeaks[c],
                        Math.Abs(value));
                }

                sum /= channels;
                mono[i] = sum;
                peak = Math.Max(peak, Math.Abs(sum));
            }

            int dominant = 0;
            for (int i = 1; i < channels; i++)
            {
                if (channelPeaks[i] > channelPeaks[dominant])
                    dominant = i;
            }

            // If averaging cancels the channels, use the loudest channel alone. Example: left 0.8,
            // right -0.8 gives a mono peak of 0, which is below 0.25 × 0.8, so the left channel is
            // used.
            if (channels > 1 && peak < channelPeaks[dominant] * 0.25f)
            {
                peak = 0f;
                for (int i = 0; i < frames; i++)
                {
                    float value = interleaved[i * channels + dominant];
                    mono[i] = value;
                    peak = Math.Max(peak, Math.Abs(value));
                }
            }

            if (peak < MinimumReadablePeak)
                return false;

            // Trim threshold is 0.3% of the peak, but at least 0.0005; a peak of 0.5 gives 0.0015.
            float floor = Math.Max(0.0005f, peak * 0.003f);
            int start = 0;
            while (start < mono.Length && Math.Abs(mono[start]) < floor)
                start++;
            // The backward scan stops at start, so end is never before start.
            int end = mono.Length - 1;
            while (end > start && Math.Abs(mono[end]) < floor)
                end--;

            // Keeps 2 ms before the onset and 1/12 s after the last loud sample; at 48000 Hz that
            // is 96 and 4000 samples.
            int padding = sampleRate / 500;
            int firstSample = Math.Max(0, start - padding);
            int lastSample = Math.Min(
                mono.Length - 1,
                end + sampleRate / 12);
            int count = lastSample - firstSample + 1;
            if (count < 64)
                return false;
            if (firstSample > 0 || count < mono.Length)
            {
                float[] trimmed = new float[count];
                Array.Copy(mono, firstSample, trimmed, 0, count);
                mono = trimmed;
            }

            return true;
        }

        /// <summary>
        /// Builds one layer in four steps. First a DC-removing high-pass, a low-pass at the cutoff,
        /// an added 260 Hz body band and soft saturation. Then a 20 ms fade and early reflections
        /// from the first 0.14 s or 0.22 s. Last, a release fade and normalization relative to the
        /// source peak. Returns null if the result is silent.
        /// </summary>
        private static float[] BuildLayerSamples(
            float[] mono,
            int sampleRate,
            float sourcePeak,
            float cutoffHz,
            float tailSeconds,
            float body,
            bool distant)
        {
            // The cutoff is kept between 180 Hz and 42% of the sample rate. At 8000 Hz the limit
            // is 3360 Hz, so a 4800 Hz profile is lowered to it.
            float cutoff = Math.Max(
                180f,
                Math.Min(cutoffHz, sampleRate * 0.42f));
            // One-pole coefficient 1 − e^(−2π·fc/fs). For 1900 Hz at 48000 Hz it is 1 −
            // e^(−0.2487) ≈ 0.220.
            float alpha = 1f - (float)Math.Exp(
                -TwoPi * cutoff / sampleRate);
            float dcAlpha = 1f - (float)Math.Exp(
                -TwoPi * 35f / sampleRate);
            float bodyAlpha = 1f - (float)Math.Exp(
                -TwoPi * 260f / sampleRate);
            float[] shaped = new float[mono.Length];
            float low = 0f;
            float dark = 0f;
            float bodyState = 0f;

            for (int i = 0; i < mono.Length; i++)
            {
                float value = mono[i];
                // dark follows content below about 35 Hz; subtracting it removes DC offset before
                // the low-pass.
                dark += dcAlpha * (value - dark);
                float high = value - dark;
                low += alpha * (high - low);
                bodyState += bodyAlpha * (low - bodyState);
                // The body band is mixed in at 0.34 × body for the distant layer and 0.18 × body
                // for the medium layer, then scaled by 1.14 or 1.07.
                float media = low + bodyState * body *
                    (distant ? 0.34f : 0.18f);
                float distance = distant ? 1.14f : 1.07f;
                media *= distance;
                // Soft saturation x/(1+0.22|x|); an input of 1.0 becomes about 0.82.
                shaped[i] = media / (1f + 0.22f * Math.Abs(media));
            }

            // A 20 ms linear fade-out (at least 16 samples, at most the whole buffer) counted from
            // the end; the last sample becomes zero.
            int fade = Math.Min(shaped.Length, Math.Max(16, sampleRate / 50));
            for (int i = 0; i < fade; i++)
            {
                int index = shaped.Length - 1 - i;
                shaped[index] *= i / (float)fade;
            }

            // Only the first 0.22 s (distant) or 0.14 s (medium) of the shaped signal feeds the
            // reflections. The last 20 ms of that window fades out so reflections do not start
            // with a step.
            ReflectionTap[] taps = distant ? DistantTaps : MediumTaps;
            float dry = distant ? 0.78f : 0.88f;
            int sourceLength = Math.Min(
                shaped.Length,
                (int)(sampleRate * (distant ? 0.22f : 0.14f)));
            int sourceFade = Math.Min(
                sourceLength,
                Math.Max(16, sampleRate / 50));
            // Longest applied tap delay in samples. With a 0.46 s distant tail at 48000 Hz all
            // eight taps apply, giving 0.371 s, or 17808 samples.
            int reflectionDelay = 0;
            foreach (ReflectionTap tap in taps)
            {
                if (tap.DelaySeconds <= tailSeconds)
                    reflectionDelay = Math.Max(
                        reflectionDelay,
                        (int)(tap.DelaySeconds * sampleRate));
            }
            // The output is long enough for the dry signal and for the last reflection of the feed
            // window.
            int outputLength = Math.Max(
                shaped.Length,
                sourceLength + reflectionDelay);
            float[] output = new float[Math.Max(64, outputLength)];

            for (int i = 0; i < shaped.Length; i++)
            {
                float value = shaped[i];
                output[i] += value * dry;

                if (i >= sourceLength)
                    continue;

                float sourceFadeGain = 1f;
                if (i >= sourceLength - sourceFade)
                {
                    // Linear ramp from just under 1 down to 0 at sample sourceLength − 1.
                    sourceFadeGain = (sourceLength - 1 - i) /
                        (float)Math.Max(1, sourceFade);
                }

                foreach (ReflectionTap tap in taps)
                {
                    if (tap.DelaySeconds > tailSeconds)
                        continue;

                    int target = i + (int)(tap.DelaySeconds * sampleRate);
                    if (target >= output.Length)
                        continue;

                    output[target] += value *
                        tap.Gain *
                        sourceFadeGain;
                }
            }

            // A second 20 ms fade ends the extended buffer, reflections included, at zero.
            int releaseFade = Math.Min(
                output.Length,
                Math.Max(16, sampleRate / 50));
            for (int i = 0; i < releaseFade; i++)
            {
                int index = output.Length - 1 - i;
                output[index] *= i / (float)releaseFade;
            }

            float peak = 0f;
            for (int i = 0; i < output.Length; i++)
                peak = Math.Max(peak, Math.Abs(output[i]));
            if (peak < MinimumReadablePeak)
                return null;

            // The target peak is 0.9 or 0.96 of the source peak, never above 0.92, and the gain is
            // at most 2. Example: source peak 0.8 on the distant layer gives 0.72; a layer peak of
            // 0.5 gives gain 1.44, and the final curve maps 0.72 to about 0.68.
            float ceiling = Math.Min(
                0.92f,
                sourcePeak * (distant ? 0.9f : 0.96f));
            float distanceGain = Math.Min(2f, ceiling / peak);
            for (int i = 0; i < output.Length; i++)
            {
                float value = output[i] * distanceGain;
                output[i] = value / (1f + 0.08f * Math.Abs(value));
            }

            return output;
        }

        /// <summary>
        /// Creates a mono, non-streaming clip at the source rate, named after the source or
        /// "Gunshot". If SetData fails the clip is destroyed and null returned; DontSave keeps it
        /// out of saved scenes.
        /// </summary>
        private static AudioClip CreateLayerClip(
            AudioClip source,
            float[] output,
            int sampleRate,
            bool distant)
        {
            string suffix = distant ? "Distant" : "Medium";
            AudioClip clip = AudioClip.Create(
                (string.IsNullOrWhiteSpace(source.name)
                    ? "Gunshot"
                    : source.name) +
                    "_GalriBex_" +
                    suffix,
                output.Length,
                1,
                sampleRate,
                false);
            if (!clip)
                return null;
            if (!clip.SetData(new Il2CppStructArray<float>(output), 0))
            {
                UnityEngine.Object.Destroy(clip);
                return null;
            }

            clip.hideFlags = HideFlags.DontSave;
            return clip;
        }

        private static AcousticProfile GetProfile(
            GalriBexWeaponType weaponType,
            bool suppressed)
        {
            // Arguments: medium cutoff, distant cutoff, medium tail, distant tail and body.
            // Unlisted weapon types use the default row.
            AcousticProfile profile = weaponType switch
            {
                GalriBexWeaponType.Handgun =>
                    new AcousticProfile(4800f, 1900f, 0.16f, 0.34f, 0.10f),
                GalriBexWeaponType.SubmachineGun =>
                    new AcousticProfile(5200f, 2100f, 0.17f, 0.36f, 0.11f),
                GalriBexWeaponType.SniperRifle =>
                    new AcousticProfile(5600f, 2100f, 0.22f, 0.46f, 0.19f),
                GalriBexWeaponType.Shotgun =>
                    new AcousticProfile(4400f, 1750f, 0.21f, 0.43f, 0.22f),
                GalriBexWeaponType.Rifle =>
                    new AcousticProfile(6000f, 2450f, 0.20f, 0.42f, 0.16f),
                _ => new AcousticProfile(5400f, 2200f, 0.18f, 0.38f, 0.14f)
            };

            if (!suppressed)
                return profile;

            // Suppression caps the cutoffs and shortens tails and body; a suppressed rifle gets
            // 3400 Hz, 1450 Hz, 0.124 s, 0.2436 s and 0.104.
            return new AcousticProfile(
                Math.Min(profile.MediumCutoffHz, 3400f),
                Math.Min(profile.DistantCutoffHz, 1450f),
                profile.MediumTailSeconds * 0.62f,
                profile.DistantTailSeconds * 0.58f,
                profile.Body * 0.65f);
        }

        /// <summary>
        /// Picks the entry with the smallest LastUsedAt, skipping building entries and derived
        /// entries used within 6 s; non-derived entries can be evicted at any age. Returns false
        /// when none qualifies.
        /// </summary>
        private static bool EvictOldest()
        {
            bool found = false;
            CacheKey oldestKey = default;
            CacheEntry oldest = null;
            float oldestAge = Time.realtimeSinceStartup -
                SafeEvictionAgeSeconds;
            foreach (KeyValuePair<CacheKey, CacheEntry> pair in Cache)
            {
                if (pair.Value.Building ||
                    (pair.Value.IsDerived &&
                     pair.Value.LastUsedAt > oldestAge))
                {
                    continue;
                }

                if (!found || pair.Value.LastUsedAt < oldest.LastUsedAt)
                {
                    found = true;
                    oldestKey = pair.Key;
                    oldest = pair.Value;
                }
            }

            if (!found)
                return false;
            DestroyEntry(oldest);
            Cache.Remove(oldestKey);
            return true;
        }

        /// <summary>
        /// Only derived entries own their layer clips. The source clip is never destroyed, and the
        /// entry stays in Cache, so callers must remove it themselves.
        /// </summary>
        private static void DestroyEntry(CacheEntry entry)
        {
            if (entry == null || !entry.IsDerived)
                return;
            if (entry.Medium &&
                !ReferenceEquals(entry.Medium, entry.Source))
                UnityEngine.Object.Destroy(entry.Medium);
            if (entry.Distant &&
                !ReferenceEquals(entry.Distant, entry.Source))
                UnityEngine.Object.Destroy(entry.Distant);
        }

        /// <summary>
        /// The returned copy does not follow later changes to the entry; BuildDeferred mirrors
        /// Building at the time of the call.
        /// </summary>
        private static DistanceClipSet ToResult(CacheEntry entry) => new()
        {
            Source = entry.Source,
            Medium = entry.Medium,
            Distant = entry.Distant,
            IsDerived = entry.IsDerived,
            BuildDeferred = entry.Building
        };

        /// <summary>
        /// Uncached result that uses the source clip for every layer.
        /// </summary>
        private static DistanceClipSet NativeFallback(
            AudioClip source,
            bool deferred) => new()
        {
            Source = source,
            Medium = source,
            Distant = source,
            IsDerived = false,
            BuildDeferred = deferred
        };

        /// <summary>
        /// Logs at most three fallback warnings between Resets; later ones are counted out
        /// silently.
        /// </summary>
        private static void WarnFallback(AudioClip source, string reason)
        {
            if (_fallbackWarnings >= 3)
                return;
            _fallbackWarnings++;
            MelonLogger.Warning(
                $"[GunshotAcoustics] Using native-clip distance fallback for " +
                $"\"{source?.name ?? "unknown"}\": {reason}");
        }

        /// <summary>
        /// Medium and Distant refer to Source until Update installs the derived clips and sets
        /// IsDerived.
        /// </summary>
        private sealed class CacheEntry
        {
            internal AudioClip Source;
            internal AudioClip Medium;
            internal AudioClip Distant;
            internal bool IsDerived;
            internal bool Building;
            internal float LastUsedAt;
        }

        /// <summary>
        /// Filled on a background thread; the sample arrays are null when Error is set or when a
        /// layer turned out silent.
        /// </summary>
        private sealed class BuildResult
        {
            internal CacheKey Key;
            internal AudioClip Source;
            internal int Generation;
            internal int SampleRate;
            internal float[] Medium;
            internal float[] Distant;
            internal string Error;
            internal long ProcessingTicks;
        }

        /// <summary>
        /// Per-weapon filter and reverb settings used by BuildLayerSamples.
        /// </summary>
        private readonly struct AcousticProfile
        {
            internal readonly float MediumCutoffHz;
            internal readonly float DistantCutoffHz;
            internal readonly float MediumTailSeconds;
            internal readonly float DistantTailSeconds;
            internal readonly float Body;

            internal AcousticProfile(
                float mediumCutoffHz,
                float distantCutoffHz,
                float mediumTailSeconds,
                float distantTailSeconds,
                float body)
            {
                MediumCutoffHz = mediumCutoffHz;
                DistantCutoffHz = distantCutoffHz;
                MediumTailSeconds = mediumTailSeconds;
                DistantTailSeconds = distantTailSeconds;
                Body = body;
            }
        }

        private readonly struct ReflectionTap
        {
            internal readonly float DelaySeconds;
            internal readonly float Gain;

            internal ReflectionTap(float delaySeconds, float gain)
            {
                DelaySeconds = delaySeconds;
                Gain = gain;
            }
        }

        /// <summary>
        /// Equality covers all three fields, so one clip has separate entries for each weapon type
        /// and suppression state.
        /// </summary>
        private readonly struct CacheKey : IEquatable<CacheKey>
        {
            internal readonly int ClipId;
            internal readonly GalriBexWeaponType WeaponType;
            internal readonly bool Suppressed;

            internal CacheKey(
                int clipId,
                GalriBexWeaponType weaponType,
                bool suppressed)
            {
                ClipId = clipId;
                WeaponType = weaponType;
                Suppressed = suppressed;
            }

            public bool Equals(CacheKey other) =>
                ClipId == other.ClipId &&
                WeaponType == other.WeaponType &&
                Suppressed == other.Suppressed;

            public override bool Equals(object obj) =>
                obj is CacheKey other && Equals(other);

            public override int GetHashCode() =>
                ((ClipId * 397) ^ (int)WeaponType) * 397 ^
                (Suppressed ? 1 : 0);
        }
    }
}
