/*
 * Muffles game audio after suppression or blasts by scaling AudioListener.volume, and can play a
 * generated ringing tone. Trigger and TriggerBlast start or extend an episode through Begin.
 * Update, called each frame, counts the episode down and blends the listener volume from
 * MuffleLevel back to full. SetMedicalMuffle applies a second, independent multiplier. Both kinds
 * of muffling scale _baseVolume, the captured unmuffled volume, and Reset writes it back.
 */
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.BulletFX;

internal static class SuppressionFX
{
    private static bool _active;
    private static float _timer;
    private static float _duration;
    private static float _strength;
    /// <summary>
    /// The listener volume without any muffling. It is captured when muffling first begins.
    /// </summary>
    private static float _baseVolume = 1f;
    private static float _lastTriggerTime = -999f;
    /// <summary>
    /// 1 means no medical muffle. Update keeps running while this differs from 1.
    /// </summary>
    private static float _medicalVolumeMultiplier = 1f;

    // Tinnitus ring: short generated carrier with a faint 6 Hz beat.
    private const int SampleRate = 44100;

    private static AudioClip? _ringClip;
    private static GameObject? _ringGO;
    private static AudioSource? _ringSrc;

    internal static void Trigger(float strength)
    {
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode ||
            !BulletFXModule.SuppressionEnabled)
            return;
        // The cooldown applies only to Trigger. TriggerBlast ignores it but still moves the
        // timestamp forward.
        if (GalriBexClock.Now - _lastTriggerTime < BulletFXModule.SuppressionCooldown) return;
        _lastTriggerTime = GalriBexClock.Now;
        Begin(strength, BulletFXModule.SuppressionDuration);
        MelonLogger.Msg($"[SoundEnhancer] Suppression triggered (strength {_strength:0.00}, " +
                        $"muffling {_baseVolume:0.00} -> {_baseVolume * BulletFXModule.MuffleLevel:0.00})");
    }

    internal static void TriggerBlast(float strength, float durationSeconds)
    {
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode ||
            !BulletFXModule.SuppressionEnabled)
            return;
        strength = Mathf.Clamp01(strength);
        durationSeconds = Mathf.Clamp(durationSeconds, 0.5f, 30f);
        // Ignored only if it is neither stronger nor longer than what remains. Example: active at
        // 0.6 with 3 s left. A blast of 0.4 for 2 s is dropped. A blast of 0.4 for 5 s goes
        // through, and Begin keeps the strength at 0.6.
        if (_active && strength <= _strength && durationSeconds <= _timer) return;
        _lastTriggerTime = GalriBexClock.Now;
        Begin(strength, durationSeconds);
    }

    private static void Begin(float strength, float duration)
    {
        // Merging with max means a running episode never becomes weaker or shorter.
        if (_active)
        {
            strength = Mathf.Max(strength, _strength);
            duration = Mathf.Max(duration, _timer);
        }

        _strength = Mathf.Clamp01(strength);
        _duration = Mathf.Max(0.1f, duration);
        _timer = _duration;
        if (!_active)
        {
            // Captured only when an episode starts, because later readings are already muffled.
            // The medical multiplier is divided out first: volume 0.3 under a 0.5 multiplier gives
            // a base of 0.6.
            _baseVolume = AudioListener.volume / Mathf.Max(_medicalVolumeMultiplier, 0.05f);
            _active = true;
        }

        if (BulletFXModule.TinnitusEnabled) StartRing();
    }

    internal static void Update()
    {
        if (!_active && Mathf.Approximately(_medicalVolumeMultiplier, 1f)) return;

        float mult = 1f;
        if (_active)
        {
            _timer -= GalriBexClock.Delta;
            if (_timer <= 0f)
            {
                EndSuppression();
            }
            else
            {
                float total = Mathf.Max(_duration, 0.1f);
                float phase = 1f - Mathf.Clamp01(_timer / total);
                // phase runs from 0 to 1 over the episode. Muffling stays full for the first 40%,
                // then smoothsteps back. Example with MuffleLevel 0.3 at phase 0.7: attack =
                // smoothstep(0.5) = 0.5, so mult = 0.65.
                float attack = phase < 0.40f ? 0f : Mathf.SmoothStep(0f, 1f, (phase - 0.40f) / 0.6f);
                mult = Mathf.Lerp(BulletFXModule.MuffleLevel, 1f, attack);

                if (_ringSrc != null)
                {
                    // The ring holds full volume for the first 35%, then falls as (1 − x)^1.5 to
                    // zero at the end. At phase 0.675, x = 0.5 and the envelope is about 0.35.
                    float ringEnv = phase < 0.35f ? 1f : Mathf.Pow(1f - (phase - 0.35f) / 0.65f, 1.5f);
                    _ringSrc.volume = BulletFXModule.TinnitusVolume * _strength * ringEnv;
                }
            }
        }

        // Also runs with only the medical muffle set; mult then stays 1.
        AudioListener.volume = _baseVolume * mult * _medicalVolumeMultiplier;
    }

    internal static void SetMedicalMuffle(bool active, float volumeMultiplier = 1f)
    {
        // Disabling the mod or entering cinematic mode forces the target back to 1.
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode) active = false;
        float target = active
            ? Mathf.Clamp(volumeMultiplier, 0.05f, 1f)
            : 1f;
        if (Mathf.Approximately(target, _medicalVolumeMultiplier)) return;

        // The base is recaptured only while no muffling of either kind is applied, so it is never
        // a reduced volume.
        if (Mathf.Approximately(_medicalVolumeMultiplier, 1f) && !_active)
            _baseVolume = AudioListener.volume;
        _medicalVolumeMultiplier = target;
        AudioListener.volume = _baseVolume * _medicalVolumeMultiplier;
    }

    internal static void Reset()
    {
        // The volume is restored only if something was scaling it. Strength and the trigger
        // timestamp are kept.
        if (_active || !Mathf.Approximately(_medicalVolumeMultiplier, 1f))
            AudioListener.volume = _baseVolume;
        _active = false;
        _timer = 0f;
        _duration = 0f;
        _medicalVolumeMultiplier = 1f;
        StopRing();
    }

    private static void EndSuppression()
    {
        _active = false;
        StopRing();
    }

    // ----- tinnitus ring (generated clip, 2D, immune to the listener volume) -----

    private static void StartRing()
    {
        try
        {
            // An existing source is reused: its volume is refreshed and it restarts if it had
            // stopped.
            if (_ringSrc != null && _ringGO != null)
            {
                _ringSrc.volume = BulletFXModule.TinnitusVolume * _strength;
                if (!_ringSrc.isPlaying) _ringSrc.Play();
                return;
            }

            StopRing();
            _ringGO = new GameObject("GalriBex_SoundEnhancer_Tinnitus");
            // Under Il2Cpp the component is added by Il2CppType and cast back to the typed
            // AudioSource.
            _ringSrc = _ringGO.AddComponent(Il2CppType.Of<AudioSource>())!.TryCast<AudioSource>()!;
            _ringSrc.clip = GetRingClip();
            _ringSrc.loop = true;
            _ringSrc.priority = 16;
            _ringSrc.spatialBlend = 0f;
            // The ring ignores listener volume, so the muffling in Update does not quiet it.
            // spatialBlend 0 makes it 2D.
            _ringSrc.ignoreListenerVolume = true;
            _ringSrc.dopplerLevel = 0f;
            _ringSrc.volume = BulletFXModule.TinnitusVolume * _strength;
            _ringSrc.Play();
        }
        catch (System.Exception e)
        {
            MelonLogger.Warning("[SoundEnhancer] Tinnitus playback failed: " + e.Message);
        }
    }

    private static void StopRing()
    {
        if (_ringGO != null) Object.Destroy(_ringGO);
        _ringGO = null;
        _ringSrc = null;
    }

    private static AudioClip GetRingClip()
    {
        // The clip is built once and cached. It holds exactly one second of samples: a 3800 Hz
        // sine multiplied by a gain swinging 0.7–1.0 at 6 Hz, then by 0.85. Both frequencies
        // complete whole cycles in one second, so the looped clip joins without a jump.
        if (_ringClip != null) return _ringClip;
        int n = SampleRate;
        var data = new float[n];
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)SampleRate;
            float tone = Mathf.Sin(2f * Mathf.PI * 3800f * t);
            float slowBeat = 0.85f + 0.15f * Mathf.Sin(2f * Mathf.PI * 6f * t);
            data[i] = tone * slowBeat * 0.85f;
        }

        _ringClip = AudioClip.Create("GalriBex_Tinnitus", n, 1, SampleRate, false);
        _ringClip.SetData(data, 0);
        _ringClip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _ringClip;
    }
}
