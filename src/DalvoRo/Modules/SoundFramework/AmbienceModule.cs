/*
 * Generates looping wind and rain noise clips in code and plays them as two looping, non-spatial
 * AudioSources on one hidden root object. Init loads the stored flags and volumes and clamps the
 * volumes to 0–2. Each frame, Update decides whether each bed is needed. It then lazily builds the
 * root, clip and source, adjusts the volume, and starts playback once. When neither bed is needed,
 * or a scene becomes ready, the sources and root are destroyed. The generated clips are cached and
 * reused.
 */
using BoneLib;
using MelonLoader;
using UnityEngine;

namespace DalvoRo.Modules.SoundFramework;

internal static class AmbienceModule
{
  internal static bool Enabled = true;
  internal static float Volume = 1f;
  internal static bool RainEnabled = false;
  internal static float RainVolume = 1f;
  /// <summary>
  /// The base level is multiplied by the clamped user volume. For example, a wind Volume of 1.5
  /// plays at 0.14 × 1.5 = 0.21.
  /// </summary>
  private const float BaseWindVolume = 0.14f;
  private const float BaseRainVolume = 0.16f;

  private static MelonPreferences_Category? _prefs;
  private static MelonPreferences_Entry<bool>? _pEnabled;
  private static MelonPreferences_Entry<float>? _pVolume;
  private static MelonPreferences_Entry<bool>? _pRainEnabled;
  private static MelonPreferences_Entry<float>? _pRainVolume;

  private static AudioClip? _windClip;
  private static AudioClip? _rainClip;
  private static GameObject? _go;
  private static AudioSource? _windSource;
  private static AudioSource? _rainSource;
  private static bool _windStarted;
  private static bool _rainStarted;

  internal static void Init()
  {
    _prefs = MelonPreferences.CreateCategory("GalriBex_Ambience");
    _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
    _pVolume = _prefs.CreateEntry("Volume", Volume);
    _pRainEnabled = _prefs.CreateEntry("RainEnabled", RainEnabled);
    _pRainVolume = _prefs.CreateEntry("RainVolume", RainVolume);

    Enabled = _pEnabled.Value;
    // Clamping to 0–2 bounds a hand-edited preference; SavePrefs applies the same bounds when
    // writing.
    Volume = Mathf.Clamp(_pVolume.Value, 0f, 2f);
    RainEnabled = _pRainEnabled.Value;
    RainVolume = Mathf.Clamp(_pRainVolume.Value, 0f, 2f);

    MelonLogger.Msg($"[Ambience] Initialized | wind {Enabled} @ {Volume:0.00} | " +
                    $"rain {RainEnabled} @ {RainVolume:0.00}");
  }

  internal static void SavePrefs()
  {
    // Before Init the entries are null and nothing is saved. The remaining entries are created
    // together with this one, which is why they are dereferenced with !.
    if (_pEnabled == null) return;
    _pEnabled.Value = Enabled;
    _pVolume!.Value = Mathf.Clamp(Volume, 0f, 2f);
    _pRainEnabled!.Value = RainEnabled;
    _pRainVolume!.Value = Mathf.Clamp(RainVolume, 0f, 2f);
    _prefs!.SaveToFile(false);
  }

  internal static void SetEnabled(bool value)
  {
    Enabled = value;
    SavePrefs();
    // Only disabling acts immediately; enabling takes effect on the next Update.
    if (!value) StopWind();
  }

  internal static void SetRainEnabled(bool value)
  {
    RainEnabled = value;
    SavePrefs();
    if (!value) StopRain();
  }

  internal static void OnSceneReady()
  {
    // Stops the beds and destroys the root, then forgets references. The next Update builds a
    // fresh root and sources and plays them. Generated clips are kept.
    StopAll();
  }

  internal static void Update()
  {
    bool hasRig = false;
    // Reading RigManager may throw when no player exists, and that is treated the same as having
    // no rig.
    try { hasRig = Player.RigManager != null; }
    catch { }
    // A volume at or below 0.001 counts as silent, so the bed is stopped rather than played at
    // near-zero volume.
    bool needsWind = GalriBexRuntime.ModEnabled && Enabled && Volume > 0.001f && hasRig;
    bool needsRain = GalriBexRuntime.ModEnabled && RainEnabled && RainVolume > 0.001f && hasRig;
    if (!needsWind && !needsRain)
    {
      // StopAll destroys the root as well, so the next time a bed is needed everything is rebuilt.
      StopAll();
      return;
    }

    try
    {
      EnsureRoot();

      if (needsWind)
      {
        EnsureWindSource();
        if (_windSource != null)
        {
          float desired = BaseWindVolume * Mathf.Clamp(Volume, 0f, 2f);
          // The 0.001 tolerance avoids writing the volume on every frame.
          if (Mathf.Abs(_windSource.volume - desired) > 0.001f) _windSource.volume = desired;
          // The started flag makes Play run once per source. StopWind and StopAll clear it so that
          // a new source is started again.
          if (!_windStarted)
          {
            _windSource.Play();
            _windStarted = true;
            MelonLogger.Msg("[Ambience] Wind bed started");
          }
        }
      }
      else
      {
        StopWind();
      }

      if (needsRain)
      {
        EnsureRainSource();
        if (_rainSource != null)
        {
          float desired = BaseRainVolume * Mathf.Clamp(RainVolume, 0f, 2f);
          if (Mathf.Abs(_rainSource.volume - desired) > 0.001f) _rainSource.volume = desired;
          if (!_rainStarted)
          {
            _rainSource.Play();
            _rainStarted = true;
            MelonLogger.Msg("[Ambience] Rain bed started");
          }
        }
      }
      else
      {
        StopRain();
      }
    }
    catch (Exception e)
    {
      MelonLogger.Warning("[Ambience] Update failed: " + e.Message);
    }
  }

  private static void EnsureRoot()
  {
    if (_go != null) return;
    _go = new GameObject("GalriBex_Ambience");
    // HideAndDontSave keeps the object out of the scene hierarchy and out of saved scenes.
    _go.hideFlags = HideFlags.HideAndDontSave;
  }

  private static void EnsureWindSource()
  {
    if (_windSource != null) return;
    if (_windClip == null) _windClip = BuildWindClip();
    // If generation fails, no source is created and this bed stays silent. Because the clip is
    // still null, generation is retried on the next Update.
    if (_windClip == null) return;
    EnsureRoot();
    _windSource = CreateSource(_windClip, BaseWindVolume * Mathf.Clamp(Volume, 0f, 2f));
  }

  private static void EnsureRainSource()
  {
    if (_rainSource != null) return;
    if (_rainClip == null) _rainClip = BuildRainClip();
    if (_rainClip == null) return;
    EnsureRoot();
    _rainSource = CreateSource(_rainClip, BaseRainVolume * Mathf.Clamp(RainVolume, 0f, 2f));
  }

  private static AudioSource? CreateSource(AudioClip clip, float volume)
  {
    var source = _go!.AddComponent<AudioSource>();
    source.clip = clip;
    source.loop = true;
    // A spatial blend of 0 makes the sound 2D so it is heard the same wherever the listener is.
    // Doppler is turned off so movement does not change the pitch.
    source.spatialBlend = 0f;
    source.dopplerLevel = 0f;
    // In Unity a lower priority number means higher importance within the 0–256 range.
    source.priority = 24;
    source.volume = volume;
    return source;
  }

  private static void StopWind()
  {
    // Only the AudioSource component is destroyed; the root survives while the rain source still
    // uses it.
    try { if (_windSource != null) { _windSource.Stop(); UnityEngine.Object.Destroy(_windSource); } }
    catch { }
    _windSource = null;
    _windStarted = false;
    DestroyRootIfUnused();
  }

  private static void StopRain()
  {
    try { if (_rainSource != null) { _rainSource.Stop(); UnityEngine.Object.Destroy(_rainSource); } }
    catch { }
    _rainSource = null;
    _rainStarted = false;
    DestroyRootIfUnused();
  }

  private static void StopAll()
  {
    try
    {
      if (_windSource != null) _windSource.Stop();
      if (_rainSource != null) _rainSource.Stop();
      // Destroying the root also destroys both AudioSource components attached to it.
      if (_go != null) UnityEngine.Object.Destroy(_go);
    }
    catch { }
    _go = null;
    _windSource = null;
    _rainSource = null;
    _windStarted = false;
    _rainStarted = false;
  }

  private static void DestroyRootIfUnused()
  {
    // The root is destroyed only once neither bed holds a source.
    if (_windSource != null || _rainSource != null) return;
    if (_go == null) return;
    try { UnityEngine.Object.Destroy(_go); }
    catch { }
    _go = null;
  }

  private static AudioClip? BuildWindClip()
  {
    try
    {
      const int sampleRate = 44100;
      const int durationSamples = sampleRate * 12;
      // 22050 samples is an extra 0.5 s of tail generated past the loop length, used for the
      // crossfade.
      const int fadeSamples = 22050;
      int totalSamples = durationSamples + fadeSamples;
      var raw = new float[totalSamples];
      // A fixed seed makes the clip identical each time it is generated.
      var rng = new System.Random(20240722);

      float brown = 0f;
      float air = 0f;
      for (int i = 0; i < raw.Length; i++)
      {
        float white = (float)(rng.NextDouble() * 2.0 - 1.0);
        // Two chained one-pole low-pass filters: brown keeps 98.5% of its previous value, and air
        // smooths brown further, leaving a slow rumble.
        brown = brown * 0.985f + white * 0.015f;
        air = air * 0.92f + brown * 0.08f;
        raw[i] = air;
      }

      // Slow, low-pass air texture with gentle gust swells that complete
      // whole cycles over the loop length.
      float peak = 0.0001f;
      for (int i = 0; i < raw.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(raw[i]));
      // Scales the loudest sample to 0.90. Starting the peak at 0.0001 prevents a division by zero
      // if every sample were zero.
      float normalize = 0.90f / peak;
      for (int i = 0; i < raw.Length; i++)
      {
        float phase = i / (float)sampleRate / 12f;
        float swell = 0.5f * (Mathf.Sin(2f * Mathf.PI * 3f * phase) + 1f);
        float air2 = 0.5f * (Mathf.Sin(2f * Mathf.PI * 7f * phase + 1.3f) + 1f);
        // Phase runs from 0 to 1 across 12 s. The swell and air2 terms each range from 0 to 1, so
        // gust varies between 0.55 and 1.0.
        float gust = 0.55f + 0.45f * swell * air2;
        raw[i] *= normalize * gust;
      }

      // Loop seam: blend the extra tail into the start.
      var loop = new float[durationSamples];
      Array.Copy(raw, loop, durationSamples);
      for (int i = 0; i < fadeSamples; i++)
      {
        float f = i / (float)fadeSamples;
        // At i = 0 the sample is pure tail (f = 0), and by the end of the fade it is pure start.
        // Because the tail continues straight on from the loop's last sample, the wrap from end to
        // start has no jump.
        loop[i] = raw[i] * f + raw[durationSamples + i] * (1f - f);
      }

      // Creates a mono clip of 12 s at 44.1 kHz, which is 529200 samples.
      var clip = AudioClip.Create("GalriBex_WindBed", durationSamples, 1, sampleRate, stream: false);
      clip.SetData(loop, 0);
      return clip;
    }
    catch (Exception e)
    {
      MelonLogger.Warning("[Ambience] Wind clip generation failed: " + e.Message);
      return null;
    }
  }

  private static AudioClip? BuildRainClip()
  {
    try
    {
      const int sampleRate = 44100;
      const int durationSamples = sampleRate * 10;
      // 14700 samples is one third of a second at 44.1 kHz.
      const int fadeSamples = 14700;
      int totalSamples = durationSamples + fadeSamples;
      var raw = new float[totalSamples];
      var rng = new System.Random(20260725);

      float smooth = 0f;
      float lastWhite = 0f;
      for (int i = 0; i < raw.Length; i++)
      {
        float white = (float)(rng.NextDouble() * 2.0 - 1.0);
        smooth = smooth * 0.955f + white * 0.045f;
        // Subtracting 0.62 of the previous white sample boosts high frequencies, giving the hiss
        // layer.
        float hiss = white - lastWhite * 0.62f;
        lastWhite = white;
        float phase = i / (float)sampleRate / 10f;
        // The two sine terms run 2 and 5 whole cycles per 10 s, so the envelope stays between 0.56
        // and 1.0 and matches at the loop seam.
        float envelope = 0.78f + 0.12f * Mathf.Sin(2f * Mathf.PI * 2f * phase) +
                         0.10f * Mathf.Sin(2f * Mathf.PI * 5f * phase + 0.8f);
        raw[i] = (smooth * 0.72f + hiss * 0.18f) * envelope;
      }

      float peak = 0.0001f;
      for (int i = 0; i < raw.Length; i++) peak = Mathf.Max(peak, Mathf.Abs(raw[i]));
      float normalize = 0.82f / peak;

      var loop = new float[durationSamples];
      for (int i = 0; i < durationSamples; i++) loop[i] = raw[i] * normalize;

      // With 441000 + 14700 = 455700 total samples, a quarter is 113925, so xfade stays at 14700
      // here.
      int xfade = Mathf.Min(fadeSamples, totalSamples / 4);
      for (int i = 0; i < xfade; i++)
      {
        float f = i / (float)xfade;
        // The index totalSamples − xfade + i equals durationSamples + i, so this is the same
        // tail-into-start crossfade used for wind. Normalisation is applied after blending.
        loop[i] = (raw[i] * f + raw[totalSamples - xfade + i] * (1f - f)) * normalize;
      }

      var clip = AudioClip.Create("GalriBex_RainBed", durationSamples, 1, sampleRate, stream: false);
      clip.SetData(loop, 0);
      return clip;
    }
    catch (Exception e)
    {
      MelonLogger.Warning("[Ambience] Rain clip generation failed: " + e.Message);
      return null;
    }
  }
}
