using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.BulletFX;

/// <summary>
/// Near-miss whiz and bullet impact sounds for BulletFXModule. Both clips are generated once;
/// a small pool of 3D voices plays them at the point of the event. Voices are made on first use,
/// never during Init, and ResetRuntime drops them with the scene.
/// </summary>
internal static class AudioFX
{
    private const int SampleRate = 44100;
    /// <summary>
    /// When every voice is busy, the one closest to finishing is taken over.
    /// </summary>
    private const int MaxVoices = 8;
    private const float WhizSeconds = 0.24f;
    private const float ImpactSeconds = 0.16f;

    private sealed class Voice
    {
        internal GameObject Go;
        internal AudioSource Source;
        internal float BusyUntil;
    }

    private static readonly System.Collections.Generic.List<Voice> _voices = new(MaxVoices);
    private static AudioClip _whizClip;
    private static AudioClip _impactClip;
    private static bool _failureLogged;

    /// <summary>
    /// Stops and destroys every voice. The generated clips are kept.
    /// </summary>
    internal static void ResetRuntime()
    {
        foreach (Voice voice in _voices)
        {
            try
            {
                if (voice.Source != null) voice.Source.Stop();
                if (voice.Go != null) Object.Destroy(voice.Go);
            }
            catch { }
        }
        _voices.Clear();
        _failureLogged = false;
    }

    /// <summary>
    /// Stops voices whose sound has run out and forgets voices whose object is gone.
    /// </summary>
    internal static void Update()
    {
        if (_voices.Count == 0) return;
        float now = GalriBexClock.Now;
        for (int i = _voices.Count - 1; i >= 0; i--)
        {
            Voice voice = _voices[i];
            if (voice.Go == null || voice.Source == null)
            {
                _voices.RemoveAt(i);
                continue;
            }
            if (voice.BusyUntil > 0f && now >= voice.BusyUntil)
            {
                voice.BusyUntil = 0f;
                if (voice.Source.isPlaying) voice.Source.Stop();
            }
        }
    }

    /// <summary>
    /// Plays the whiz at the bullet path's closest point to the listener, at WhizVolume.
    /// </summary>
    internal static void PlayWhiz(Vector3 position)
    {
        float volume = Mathf.Clamp01(BulletFXModule.WhizVolume);
        if (volume <= 0f) return;
        // Slight pitch spread so a burst of near misses does not repeat one sound.
        float pitch = 0.92f + 0.16f * Hash01(position);
        if (Play(_whizClip ??= BuildWhizClip(), position, volume, pitch))
            Diagnostics.PerformanceDiagnostics.Increment("bulletfx.whiz_played");
    }

    /// <summary>
    /// Plays an impact at the hit point. Volume is ImpactVolume falling linearly to silence at
    /// FalloffDistance from the listener: at 12 m falloff a hit 3 m away plays at 75%.
    /// </summary>
    internal static void PlayImpact(Vector3 position, float distance)
    {
        float falloff = Mathf.Max(0.1f, BulletFXModule.FalloffDistance);
        if (!float.IsFinite(distance) || distance >= falloff) return;
        float volume = Mathf.Clamp01(BulletFXModule.ImpactVolume * (1f - Mathf.Max(0f, distance) / falloff));
        if (volume <= 0.001f) return;
        float pitch = 0.85f + 0.3f * Hash01(position);
        if (Play(_impactClip ??= BuildImpactClip(), position, volume, pitch))
            Diagnostics.PerformanceDiagnostics.Increment("bulletfx.impact_played");
    }

    private static bool Play(AudioClip clip, Vector3 position, float volume, float pitch)
    {
        if (clip == null) return false;
        try
        {
            Voice voice = TakeVoice();
            if (voice == null) return false;
            voice.Go.transform.position = position;
            voice.Source.Stop();
            voice.Source.clip = clip;
            voice.Source.volume = volume;
            voice.Source.pitch = pitch;
            voice.Source.Play();
            voice.BusyUntil = GalriBexClock.Now + clip.length / Mathf.Max(0.1f, pitch) + 0.05f;
            return true;
        }
        catch (System.Exception e)
        {
            if (!_failureLogged)
            {
                _failureLogged = true;
                MelonLogger.Warning("[SoundEnhancer] Bullet sound playback failed: " + e.Message);
            }
            return false;
        }
    }

    private static Voice TakeVoice()
    {
        Voice soonest = null;
        foreach (Voice voice in _voices)
        {
            if (voice.Go == null || voice.Source == null) continue;
            if (voice.BusyUntil <= 0f) return voice;
            if (soonest == null || voice.BusyUntil < soonest.BusyUntil) soonest = voice;
        }
        if (_voices.Count < MaxVoices) return CreateVoice();
        return soonest;
    }

    private static Voice CreateVoice()
    {
        var go = new GameObject("GalriBex_SoundEnhancer_Voice");
        var source = go.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = false;
        // Fully 3D with linear rolloff; the distance fade for impacts is already in the volume,
        // so the engine's own rolloff only covers the few metres around the listener.
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 1f;
        source.maxDistance = 60f;
        source.dopplerLevel = 0f;
        source.priority = 64;
        var voice = new Voice { Go = go, Source = source };
        _voices.Add(voice);
        return voice;
    }

    /// <summary>
    /// Band-limited noise under a swell-and-fade envelope with a falling tone, heard as a round
    /// passing close by.
    /// </summary>
    private static AudioClip BuildWhizClip()
    {
        int n = (int)(SampleRate * WhizSeconds);
        var data = new float[n];
        uint seed = 0x9E3779B9u;
        float low = 0f;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)n;
            // Rises over the first 40%, then falls away.
            float envelope = t < 0.4f ? t / 0.4f : Mathf.Pow(1f - (t - 0.4f) / 0.6f, 2f);
            low += (Noise(ref seed) - low) * 0.35f;
            float tone = Mathf.Sin(2f * Mathf.PI * Mathf.Lerp(2400f, 1500f, t) * (i / (float)SampleRate));
            data[i] = (low * 0.7f + tone * 0.3f) * envelope * 0.9f;
        }
        return CreateClip("GalriBex_BulletWhiz", data);
    }

    /// <summary>
    /// A sharp noise crack over a short low thump, decaying within about 0.1 s.
    /// </summary>
    private static AudioClip BuildImpactClip()
    {
        int n = (int)(SampleRate * ImpactSeconds);
        var data = new float[n];
        uint seed = 0x85EBCA6Bu;
        for (int i = 0; i < n; i++)
        {
            float seconds = i / (float)SampleRate;
            float crack = Noise(ref seed) * Mathf.Exp(-seconds * 55f);
            float thump = Mathf.Sin(2f * Mathf.PI * 140f * seconds) * Mathf.Exp(-seconds * 28f);
            data[i] = Mathf.Clamp(crack * 0.75f + thump * 0.5f, -1f, 1f);
        }
        return CreateClip("GalriBex_BulletImpact", data);
    }

    private static AudioClip CreateClip(string name, float[] data)
    {
        try
        {
            AudioClip clip = AudioClip.Create(name, data.Length, 1, SampleRate, false);
            clip.SetData(data, 0);
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("[SoundEnhancer] Bullet sound clip could not be built: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// xorshift32 noise in -1..1, so both clips come out the same on every run.
    /// </summary>
    private static float Noise(ref uint state)
    {
        state ^= state << 13; state ^= state >> 17; state ^= state << 5;
        return (state & 0xFFFFFF) / 8388608f - 1f;
    }

    private static float Hash01(Vector3 position)
    {
        int h = unchecked((int)(position.x * 73.1f) * 73856093 ^ (int)(position.y * 91.7f) * 19349663 ^ (int)(position.z * 37.3f) * 83492791);
        return (h & 0xFFFF) / 65535f;
    }
}
